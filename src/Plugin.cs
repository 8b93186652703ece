using System.Linq;
using BepInEx;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace KangMod
{
    /// <summary>
    /// The BepInEx plug-in: its Awake builds the survivor and joins each part of the mod.
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.kangmod.kang";
        public const string Name = "KangMod";
        public const string Version = "1.0.0";

        void Awake()
        {
            // The balance preset comes first: descriptions format its values.
            KangBalance.Init(Config, Logger);
            KangVfx.Init();

            GameObject body = Kang.CreateBody();

            // Primaries. AltVolley always runs: Beam, Written, Decree and Chrono Shear use its
            // Conquered damage type, buff and keyword.
            AltVolley.Create(body);
            SkillDef echo = AltEchoShot.Create(body);
            KangBeam.Create(body);
            SkillDef written = Written.Create(body);

            // Secondaries. Foregone and Prune are He Who Remains skills: Foregone is made before
            // Singularity installs the Conqueror's secondary family, which it then leads.
            SkillDef foregone = Foregone.Create(body);
            SkillDef prune = Prune.Create(body);
            Singularity.Setup(body);
            Descent.Create(body);
            AltTimeLock.Create(body);
            ChronoShear.Create(body);
            TimeCell.Create(body);
            ShipBarrage.Create(body);

            // Utilities, led by Conqueror's Decree.
            Decree.Create(body);
            SkillDef door = TimeDoor.Create(body);
            AltBulwark.Create(body);
            SkillDef rewind = KangRewind.Create(body);

            // Specials, led by Conqueror's Legion.
            Legion.Create(body);
            SkillDef endOfTime = EndOfTime.Create(body);
            SkillDef council = AltCouncil.Create(body);
            ShipVesselLance.Create(body);
            SkillDef foreseen = Foreknowledge.CreateUltimate(body);
            SkillDef convergence = Convergence.Create(body);

            // Forms: He Who Remains swaps the four skills to these rows, each led by its default.
            KangForms.AddRows(body,
                new[] { echo, written },
                new[] { prune, foregone },
                new[] { door, rewind },
                new[] { foreseen, endOfTime, council, convergence });
            KangForms.Setup(body);
            // Foreknowledge is forced on while Kang is He Who Remains.
            Foreknowledge.ActiveWhen = KangForms.IsRemains;

            // Passives.
            Passive.Setup(body);
            KangPassives.Setup(body);
            // The row also offers Core Link and Foreknowledge. Building their defs runs their Init,
            // so Core Link's buff and kill hook are content registered before the game loads.
            KangPassives.Family.variants = KangPassives.Family.variants
                .Append(Kang.Variant(CoreLink.CreatePassiveDef()))
                .Append(Kang.Variant(Foreknowledge.CreatePassiveDef())).ToArray();

            // Items, equipment and run modifiers.
            KangItems.Init();
            RunMods.Init();

            // The boss and its Pruned Variants.
            KangBoss.Init(Config);

            // The look: skins, armour and the lobby display; identity, animation, game feel, sound.
            GameObject mageDisplay = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageDisplay.prefab").WaitForCompletion();
            GameObject display = KangLook.Setup(body, mageDisplay);
            KangIdentity.Setup(body, display);
            KangAnim.Setup(body, Config);
            GameFeel.Init(Config);
            KangSfx.RegisterNetworked();

            Kang.CreateSurvivor(body, display);

            // The developer harness: off unless [Harness] AutoRun or SkillTest is set.
            DevHarness.Init(Config, Logger);
        }
    }
}
