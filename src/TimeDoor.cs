using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace KangMod
{
    /// <summary>Utility: short time-door blink with a 2-charge stock. Details on <see cref="TimeDoorBlink"/>.</summary>
    public static class TimeDoor
    {
        public const float Distance = 25f;
        public const float BlinkDuration = 0.2f;
        public const float MaxPitch = 0.35f;    // ~20 degrees
        public const float EraseRadius = 6f;
        public const float DoorLinger = 1f;
        public const float Cooldown = 6f;
        public const int Charges = 2;

        // The doors are the Void blink muzzle flash, tinted amber and gold.
        internal const string EnterSound = "Play_imp_attack_blink";
        internal const string ExitSound = "Play_imp_overlord_teleport_end";

        internal static GameObject doorEffect;

        private static Color Amber => KangVfx.Amber;
        private static Color Gold => KangVfx.Gold;

        public static SkillDef Create(GameObject body)
        {
            GameObject entry = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab").WaitForCompletion();
            // If the load fails, doorEffect stays null and SpawnDoor does nothing.
            if (entry)
            {
                doorEffect = PrefabAPI.InstantiateClone(entry, "KangTimeDoorEffect", false);
                Debug.Log($"[Kang] TimeDoor door <- RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab: {KangVfx.Tint(doorEffect, Amber, Gold)}");
                ContentAddition.AddEffect(doorEffect);
            }
            else
            {
                Debug.LogError("[Kang] TimeDoor: failed to load RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab, the doors will be invisible");
            }

            SkillDef def = Kang.NewSkill("KangTimeDoor", "KANG_UTILITY_TIMEDOOR",
                typeof(TimeDoorBlink), "Body", body.GetComponent<SkillLocator>().utility);
            def.baseRechargeInterval = Cooldown;
            // Matches Charges, which the description prints.
            def.baseMaxStock = 2;
            def.interruptPriority = InterruptPriority.Skill;
            def.isCombatSkill = false;
            // Each blink needs its own press, so holding the key does not spend both charges back
            // to back.
            def.mustKeyPress = true;
            def.cancelSprintingOnActivation = false;
            def.icon = KangIcons.Get("TimeDoor") ?? def.icon;

            LanguageAPI.Add("KANG_UTILITY_TIMEDOOR_NAME", "Time Door");
            LanguageAPI.Add("KANG_UTILITY_TIMEDOOR_DESC",
                $"<style=cIsUtility>Blink</style> up to {Distance:0}m through a time door in the direction you are moving, " +
                "<style=cIsUtility>intangible</style> on the way. Enemy projectiles near the door you left are <style=cIsUtility>erased</style>. " +
                $"Hold up to <style=cIsUtility>{Charges}</style> charges.");

            return def;
        }

        /// <summary>
        /// Doors are spawned without network transmission, so each peer that calls this shows its
        /// own copy.
        /// </summary>
        internal static void SpawnDoor(Vector3 pos, Vector3 dir)
        {
            if (doorEffect)
            {
                EffectManager.SpawnEffect(doorEffect,
                    new EffectData { origin = pos, rotation = Util.QuaternionSafeLookRotation(dir) }, false);
            }
        }
    }
}
