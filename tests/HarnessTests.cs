/*
 * Drives the developer harness and the dump helpers end to end inside a test run. One test writes
 * a harness config, lets Init read it, spawns a Kang body for the harness to take, and waits for
 * the harness's log summary. The other dumps a rig and the body list to disk under a German
 * locale, then reads the files back.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using Xunit;

namespace KangMod.Tests
{
    /// <summary>The developer harness and DevTools.</summary>
    public class HarnessTests
    {
        [Fact]
        public void AnimScenarioRunsToItsSummary()
        {
            // A run is up first, so the body the harness takes is the one spawned below.
            Arena.Kang();
            // The config must exist before Init reads it: SkillTest on with Scenario anim picks
            // the scenario whose summary line is awaited below.
            string cfg = Path.Combine(Game.Root, "harness.cfg");
            File.WriteAllText(cfg, "[Harness]\nSkillTest = true\nScenario = anim\n");
            DevHarness.Init(new ConfigFile(cfg, true), BepInEx.Logging.Logger.CreateLogSource("HarnessTest"));
            // The harness takes the next Kang body that starts in a run.
            Arena.Kang();
            // Waits up to 300 s of simulated time; if no summary is logged by then, the Last call
            // below throws.
            HostLoop.RunUntil(() => Game.Log.Any(l => l.StartsWith("[Harness] SUMMARY anim")), 300f);
            string summary = Game.Log.Last(l => l.StartsWith("[Harness] SUMMARY anim"));
            Assert.StartsWith("[Harness] SUMMARY anim 11/11 PASS", summary);
            Assert.Contains(Game.Log, l => l.StartsWith("[Harness] CHECK anim blink_remains PASS"));
            Arena.Run(1f);
        }

        [Fact]
        public void DevToolsDumpTheRigAndTheBodies()
        {
            Game.Start();
            string dir = Path.Combine(Game.Root, "dump");
            Directory.CreateDirectory(dir);
            // A comma-decimal locale still writes OBJ numbers with a point.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 0.9 as "0,9", so the OBJ checks below pass only if the dump formats
            // numbers without the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { DevTools.DumpRigOf("RoR2/Base/Mage/MageBody.prefab", dir); }
            finally { CultureInfo.CurrentCulture = culture; }
            string bones = File.ReadAllText(Path.Combine(dir, "bones_modelspace.txt"));
            Assert.Contains("chest", bones);
            Assert.Contains("v 0.9 0 0", File.ReadAllText(Path.Combine(dir, "MageMesh.obj")));
            Assert.Contains("v 0.9 0 0", File.ReadAllText(Path.Combine(dir, "baked_MageMesh.obj")));
            // The body dump writes one text file per body, named after the body, into its own
            // subfolder.
            DevTools.DumpBodies(Path.Combine(dir, "bodies"));
            string[] files = Directory.GetFiles(Path.Combine(dir, "bodies"), "*.txt");
            Assert.Contains(files, f => Path.GetFileName(f) == "MageBody.txt");
            Assert.Contains("hp=", File.ReadAllText(files.First(f => Path.GetFileName(f) == "MageBody.txt")));
        }
    }
}
