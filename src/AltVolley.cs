/*
 * Sets up the alternate primary. Create reserves a modded damage type, builds and registers a
 * non-stacking Conquered debuff, subscribes a server damage hook, and configures a four-step
 * SteppedSkillDef that runs QuantumVolley. QuantumVolley tags only its converging lances with
 * ConqueredDamage, and the hook turns each such hit on an enemy into a timed Conquered buff.
 * Create must run before any volley fires, because both the damage type and the buff are unset
 * until then.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace KangMod
{
    // Alternate PRIMARY: QuantumVolley. Twin lances from both palms; every fourth volley converges,
    // pulls nearby enemies and leaves its target Conquered.
    public static class AltVolley
    {
        public const float ConqueredDuration = 6f;
        public const float ConqueredThreshold = 0.45f;
        public const string ConqueredKeyword = "KANG_CONQUERED_KEYWORD";

        public static BuffDef Conquered { get; private set; }

        public static DamageAPI.ModdedDamageType ConqueredDamage { get; private set; }

        public static RoR2.Skills.SkillDef Create(GameObject body)
        {
            // Until this runs, ConqueredDamage holds its default value. QuantumVolley reads it
            // when it tags converging lances.
            ConqueredDamage = R2API.DamageAPI.ReserveDamageType();

            var merc = Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/Merc/bdMercExpose.asset").WaitForCompletion();
            Conquered = ScriptableObject.CreateInstance<BuffDef>();
            Conquered.name = "bdKangConquered";
            // The buff borrows the Merc Expose icon when that asset loads; if it does not load,
            // the buff has no icon.
            Conquered.iconSprite = merc ? merc.iconSprite : null;
            Conquered.buffColor = KangVfx.Magenta;
            Conquered.canStack = false;
            Conquered.isDebuff = true;
            Conquered.flags = BuffDef.Flags.ExcludeFromNoxiousThorns;
            R2API.ContentAddition.AddBuffDef(Conquered);

            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;

            var skillDef = (SteppedSkillDef)Kang.NewSkill(
                "KangQuantumVolley", "KANG_PRIMARY_VOLLEY",
                typeof(QuantumVolley), "Weapon",
                body.GetComponent<SkillLocator>().primary,
                ScriptableObject.CreateInstance<SteppedSkillDef>());

            // Four steps pair with QuantumVolley's step % 4 == 3 check. Steps 0, 1 and 2 are plain
            // volleys, and step 3 converges.
            skillDef.stepCount = 4;
            skillDef.stepGraceDuration = 2f; // chain endures a brief pause but still lapses while actually idle
            // With no cooldown and mustKeyPress off, holding the button keeps firing as fast as
            // each volley's state duration allows.
            skillDef.baseRechargeInterval = 0f;
            skillDef.interruptPriority = InterruptPriority.Any;
            skillDef.mustKeyPress = false;
            skillDef.cancelSprintingOnActivation = true;
            // If KangIcons returns null, the icon the skill already has is kept.
            skillDef.icon = KangIcons.Get("QuantumVolley") ?? skillDef.icon;
            skillDef.keywordTokens = new[] { ConqueredKeyword };
            LanguageAPI.Add("KANG_PRIMARY_VOLLEY_NAME", "Quantum Volley");
            LanguageAPI.Add("KANG_PRIMARY_VOLLEY_DESC",
                "Fire twin <style=cIsDamage>quantum lances</style> from both palms for <style=cIsDamage>2×90% damage</style>, piercing enemies. Every fourth volley <style=cIsUtility>converges</style> on the first enemy it hits for <style=cIsDamage>250%</style> and drags nearby enemies toward the impact, leaving its target <style=cIsUtility>Conquered</style>.");
            // With the current constants the text reads 6s and 45% health. The duration is
            // formatted with no decimals, and the threshold is scaled by 100 before formatting.
            LanguageAPI.Add(ConqueredKeyword,
                $"<style=cKeywordName>Conquered</style><style=cSub>Marked for {ConqueredDuration:0}s. <style=cIsUtility>Prune</style> and <style=cIsUtility>Foregone</style> erase Conquered non-boss enemies left below <style=cIsHealth>{ConqueredThreshold * 100f:0}% health</style>. <style=cIsUtility>Already Written</style> strikes on them are always <style=cIsDamage>critical</style>.</style>");
            return skillDef;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // Only hits that carry ConqueredDamage and land on a victim body count. Zero-proc hits
            // and hits on the attacker's own team are dropped next.
            if (report.damageInfo == null || !report.victimBody || !DamageAPI.HasModdedDamageType(report.damageInfo, ConqueredDamage))
                return;
            if (report.damageInfo.procCoefficient <= 0f || report.attackerTeamIndex == report.victimTeamIndex)
                return;

            // This is checked before the buff is added, so GameFeel.OnConquered fires only when
            // the target was not already Conquered. Both converging lances can hit the same enemy;
            // the second hit only re-adds the timed buff.
            bool wasFree = !report.victimBody.HasBuff(Conquered);
            report.victimBody.AddTimedBuff(Conquered, ConqueredDuration);
            if (wasFree)
                GameFeel.OnConquered(report.victimBody);
        }
    }
}
