using BepInEx;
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
            AltEchoShot.Create(body);
            KangBeam.Create(body);
            Written.Create(body);
            Decree.Create(body);

            // Secondaries. Foregone and Prune are He Who Remains skills: Foregone is made before
            // Singularity installs the Conqueror's secondary family, which it then leads.
            Foregone.Create(body);
            Prune.Create(body);
            Singularity.Setup(body);
            Descent.Create(body);
            AltTimeLock.Create(body);
            ChronoShear.Create(body);
            TimeCell.Create(body);
            ShipBarrage.Create(body);

            // Utilities.
            TimeDoor.Create(body);
            AltBulwark.Create(body);
            KangRewind.Create(body);

            // Specials.
            EndOfTime.Create(body);
            AltCouncil.Create(body);
            Legion.Create(body);
            ShipVesselLance.Create(body);

            GameObject display = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageDisplay.prefab").WaitForCompletion();
            Kang.CreateSurvivor(body, display);
        }
    }
}
