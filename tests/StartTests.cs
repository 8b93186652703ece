/*
 * Checks start-up. Game.Start must load the plug-in, and the survivor catalog, body catalog and
 * language table must all resolve Kang. KangBalance.Init reads the Balance preset from a config
 * file. The preset test writes its configs into a fresh temporary directory. Its finally block
 * re-initialises from a new file, which the second case shows leaves V2 on for later tests.
 */
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using Xunit;

namespace KangMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsPluginAndRegistersKang()
        {
            Game.Start();
            Assert.NotNull(Game.Plugin);
            SurvivorDef kang = SurvivorCatalog.FindSurvivorDef("Kang");
            Assert.NotNull(kang);
            Assert.Equal("KangBody", kang.bodyPrefab.name);
            Assert.Equal(kang.bodyPrefab, BodyCatalog.FindBodyPrefab("KangBody"));
            Assert.Equal("Kang", Language.GetString(kang.displayNameToken));
            // The preset was read from the plug-in's config, where V2 is the default.
            Assert.True(KangBalance.V2);
        }

        [Fact]
        public void PresetOptionDecidesV2()
        {
            // A GUID-named directory means separate runs never share config files.
            string dir = Path.Combine(Path.GetTempPath(), "kangmod-preset-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var log = Logger.CreateLogSource("PresetTest");
            try
            {
                string current = Path.Combine(dir, "current.cfg");
                File.WriteAllText(current, "[Balance]\nPreset = Current\n");
                KangBalance.Init(new ConfigFile(current, true), log);
                Assert.False(KangBalance.V2);
                // Pick returns its first argument while V2 is off and its second while V2 is on.
                Assert.Equal(1f, KangBalance.Pick(1f, 2f));

                // A file without the key takes the default, V2, and writes it out.
                string fresh = Path.Combine(dir, "fresh.cfg");
                KangBalance.Init(new ConfigFile(fresh, true), log);
                Assert.True(KangBalance.V2);
                Assert.Equal(2f, KangBalance.Pick(1f, 2f));
                // Besides taking the default, ConfigFile writes the missing key back to the file.
                Assert.Contains("Preset = V2", File.ReadAllText(fresh));
            }
            finally
            {
                // restore.cfg is new and has no key, so KangBalance returns to the V2 default
                // whatever the test left behind.
                KangBalance.Init(new ConfigFile(Path.Combine(dir, "restore.cfg"), true), log);
            }
        }
    }
}
