/*
 * Sets up a reserved modded damage type, a stacking tally buff and a server damage hook, then
 * builds the secondary skill whose state fires the bolt. Every damage event passes through
 * OnServerDamageDealt. A marked hit that leaves an enemy non-boss under its threshold sets off a
 * second, lethal marked blow from the same attacker. After that blow the attacker gets one tally
 * stack, and one stock back if its secondary slot holds Prune or Foregone. PruneBolt runs on every
 * copy of the body, but only the authority fires.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    /// <summary>
    /// Prune: hits that carry PruneDamage erase non-boss enemies left below 25% health (45% if
    /// Conquered), add a tally stack to the attacker and refund a charge of the Prune or
    /// Foregone skill that fired them. Also the He Who Remains secondary "KangPrune", a pruning
    /// bolt.
    /// </summary>
    public static class Prune
    {
        /// <summary>
        /// Compared with combinedHealthFraction by strict less-than. For 400 full combined health,
        /// 99 left gives 0.2475 and is pruned, while exactly 100 gives 0.25 and is not.
        /// </summary>
        public const float Threshold = 0.25f;
        public const float DamageCoefficient = 4.5f;
        public const float Cooldown = 5f;
        public const int Charges = 2;

        public static DamageAPI.ModdedDamageType PruneDamage { get; private set; }
        public static GameObject tracer, impact, muzzleFlash;
        public static BuffDef tally;
        internal static SkillDef def;

        /// <summary>Call once, after KangVfx.Init and AltVolley.Create.</summary>
        public static SkillDef Create(GameObject body)
        {
            // The type is reserved before the hook is subscribed, so the hook never tests an unset
            // type. Calling Create again would reserve a second type and run the hook twice per
            // hit.
            PruneDamage = DamageAPI.ReserveDamageType();
            tracer = KangVfx.TemporalTracer;
            impact = KangVfx.TemporalImpact;
            muzzleFlash = KangVfx.TemporalMuzzleFlash;

            tally = ScriptableObject.CreateInstance<BuffDef>();
            tally.name = "bdKangPruneTally";
            tally.buffColor = KangVfx.Cyan;
            // Each AddBuff in the hook adds one stack, so the stack count rises by one per prune.
            tally.canStack = true;
            tally.isDebuff = false;
            tally.iconSprite = KangIcons.Get("Prune");
            ContentAddition.AddBuffDef(tally);

            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;

            def = Kang.NewSkill("KangPrune", "KANG_SECONDARY_PRUNE", typeof(PruneBolt), "Weapon");
            def.baseRechargeInterval = Cooldown;
            def.baseMaxStock = Charges;
            def.interruptPriority = InterruptPriority.Skill;
            def.mustKeyPress = true;
            def.isCombatSkill = true;
            def.icon = KangIcons.Get("Prune") ?? def.icon;
            def.keywordTokens = new[] { AltVolley.ConqueredKeyword };
            LanguageAPI.Add("KANG_SECONDARY_PRUNE_NAME", "Prune");
            LanguageAPI.Add("KANG_SECONDARY_PRUNE_DESC",
                $"Fire a pruning bolt for <style=cIsDamage>{DamageCoefficient * 100f:0}% damage</style>. " +
                $"Non-boss enemies left below <style=cIsHealth>{Threshold * 100f:0}% health</style> (<style=cIsHealth>{AltVolley.ConqueredThreshold * 100f:0}%</style> if <style=cIsUtility>Conquered</style>) are <style=cIsHealth>pruned</style>, which <style=cIsUtility>refunds a charge</style>. " +
                $"Hold up to <style=cIsUtility>{Charges}</style> charges.");
            return def;
        }

        /// <summary>The health fraction below which a hit prunes this victim; 0 for bosses.</summary>
        public static float ThresholdFor(CharacterBody victim)
        {
            // A health fraction is never below 0, so returning 0 means the hook's test can never
            // prune bosses, champions or a missing body.
            if (!victim || victim.isBoss || victim.isChampion) return 0f;
            // The first test keeps HasBuff from being asked about an unset AltVolley.Conquered; in
            // that case the plain 25% applies.
            return AltVolley.Conquered && victim.HasBuff(AltVolley.Conquered) ? AltVolley.ConqueredThreshold : Threshold;
        }

        static void OnServerDamageDealt(DamageReport report)
        {
            DamageInfo info = report.damageInfo;
            if (!NetworkServer.active || info == null || !DamageAPI.HasModdedDamageType(info, PruneDamage)) return;
            HealthComponent victim = report.victim;
            CharacterBody victimBody = report.victimBody;
            // Hits between members of one team are skipped, so a marked hit never erases an ally.
            if (!victim || !victim.alive || !victimBody || report.attackerTeamIndex == report.victimTeamIndex) return;
            if (victim.combinedHealthFraction >= ThresholdFor(victimBody)) return;

            GameFeel.OnPruned(victimBody);
            // The erasing blow carries PruneDamage and VoidDeath, so GameFeel gives it no generic
            // kill burst; it kills, and the rule returns above for a dead victim.
            var erase = new DamageInfo
            {
                attacker = info.attacker,
                inflictor = info.inflictor,
                damage = victim.fullCombinedHealth * 2f,
                position = victimBody.corePosition,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Void,
                damageType = DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection | DamageType.VoidDeath,
            };
            // For 400 full combined health the blow deals 800. A procCoefficient of 0 keeps on-hit
            // item effects from triggering off it.
            erase.AddModdedDamageType(PruneDamage);
            // The kill is credited to the original hit's attacker and inflictor, copied into the
            // blow above.
            victim.TakeDamage(erase);

            CharacterBody attacker = report.attackerBody;
            // A hit with no attacker body still erases the victim but gives no tally and no
            // refund.
            if (!attacker) return;
            attacker.AddBuff(tally);
            GameFeel.OnPruneTally(attacker);
            // The refund looks only at what the secondary slot holds, not at which skill made the
            // marked hit. So any marked hit by this attacker refunds that slot when it holds Prune
            // or Foregone.
            GenericSkill secondary = attacker.skillLocator ? attacker.skillLocator.secondary : null;
            if (secondary && (secondary.skillDef == def || secondary.skillDef == Foregone.def))
                secondary.AddOneStock();
        }
    }

    /// <summary>The Prune skill's state: one heavy pruning bolt along the aim.</summary>
    public class PruneBolt : BaseSkillState
    {
        const float BaseDuration = 0.35f;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Scales with attack speed: at 1.4 the state lasts 0.35 / 1.4 = 0.25 s.
            duration = BaseDuration / attackSpeedStat;
            KangSfx.Play("Play_huntress_R_snipe_shoot", gameObject, attackSpeedStat);
            PlayCrossfade("Gesture, Additive", "Cast1Right", "FireGauntlet.playbackRate", duration, 0.05f);
            if (Prune.muzzleFlash) EffectManager.SimpleMuzzleFlash(Prune.muzzleFlash, gameObject, "MuzzleRight", false);
            StartAimMode(2f, false);
            // The sound, animation and muzzle flash above run on every copy of the state. Only the
            // authority builds and fires the bolt, with damageStat times 4.5 and its own crit
            // roll.
            if (!isAuthority) return;
            ForegoneStep.Bolt(gameObject, GetAimRay(), damageStat * Prune.DamageCoefficient, RollCrit()).Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// An incoming state of Skill priority or higher may replace this one before its duration
        /// ends.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
