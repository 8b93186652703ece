/*
 * Adds a passive that grants a stacking, timed buff on kills and turns each stack into attack
 * speed and cooldown speed. Init creates the buff and registers the kill and stat hooks.
 * CreatePassiveDef builds the passive SkillDef, and OnKillServer checks its name through
 * KangPassives.IsSelected before granting a stack.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace KangMod
{
    public static class CoreLink
    {
        public const string SkillName = "KangPassiveCoreLink";
        public const int MaxStacks = 10;
        public const float StackDuration = 6f;
        public const float AttackSpeedPerStack = 0.04f;     // +40% at max
        public const float CooldownSpeedPerStack = 0.04f;   // +40% at max

        public static BuffDef ChargeBuff { get; private set; }
        private static SkillDef def;
        private static bool initialized;

        /// <summary>
        /// Because of the initialized guard, the buff and both hooks are created once however many
        /// times Init is called.
        /// </summary>
        public static void Init()
        {
            if (initialized)
                return;
            initialized = true;
            KangVfx.Init();

            ChargeBuff = ScriptableObject.CreateInstance<BuffDef>();
            ChargeBuff.name = "bdKangCoreCharge";
            ChargeBuff.iconSprite = KangPassives.TryLoad<Sprite>("RoR2/Base/AttackSpeedOnCrit/texBuffAttackSpeedOnCritIcon.tif");
            ChargeBuff.buffColor = KangVfx.Cyan;
            ChargeBuff.canStack = true;
            ChargeBuff.isDebuff = false;
            ContentAddition.AddBuffDef(ChargeBuff);

            RecalculateStatsAPI.GetStatCoefficients += Stats;
            GlobalEventManager.onDeathProcServer += OnKillServer;

            LanguageAPI.Add("KANG_PASSIVE_CORELINK_NAME", "Core Link");
            LanguageAPI.Add("KANG_PASSIVE_CORELINK_DESC",
                $"Your armour draws on your ship's core. Kills grant <style=cIsUtility>Core Charge</style> for {StackDuration:0}s (max {MaxStacks}). " +
                $"Each stack grants <style=cIsDamage>+{AttackSpeedPerStack * 100f:0}% attack speed</style> and <style=cIsUtility>+{CooldownSpeedPerStack * 100f:0}% cooldown speed</style>.");
        }

        public static SkillDef CreatePassiveDef()
        {
            Init();
            // The SkillDef is built and registered once; later calls return the cached one.
            if (def)
                return def;
            KangPassiveSkillDef passive = ScriptableObject.CreateInstance<KangPassiveSkillDef>();
            passive.skillName = SkillName;
            passive.name = SkillName;
            passive.skillNameToken = "KANG_PASSIVE_CORELINK_NAME";
            passive.skillDescriptionToken = "KANG_PASSIVE_CORELINK_DESC";
            passive.icon = KangIcons.Get("CoreLink");
            // Activating the passive does nothing. It runs Idle on the Body machine and shows no
            // cooldown or stock.
            passive.activationState = new SerializableEntityStateType(typeof(Idle));
            passive.activationStateMachineName = "Body";
            passive.baseRechargeInterval = 0f;
            passive.isCombatSkill = false;
            passive.cancelSprintingOnActivation = false;
            passive.hideStockCount = true;
            passive.hideCooldown = true;
            ContentAddition.AddSkillDef(passive);
            def = passive;
            return passive;
        }

        private static void OnKillServer(DamageReport report)
        {
            CharacterBody attacker = report.attackerBody;
            // Self-kills and kills of the attacker's own team grant nothing.
            if (!attacker || report.victimBody == attacker || report.attackerTeamIndex == report.victimTeamIndex)
                return;
            if (!KangPassives.IsSelected(attacker, SkillName))
                return;
            // Each kill adds a stack lasting StackDuration, up to MaxStacks.
            attacker.AddTimedBuff(ChargeBuff, StackDuration, MaxStacks);
            if (KangVfx.MuzzleFlash)
                EffectManager.SimpleMuzzleFlash(KangVfx.MuzzleFlash, attacker.gameObject, "MuzzleCenter", true);
        }

        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body)
                return;
            int stacks = body.GetBuffCount(ChargeBuff);
            if (stacks <= 0)
                return;
            // Stacks add linearly. Seven stacks give +0.28 to both multipliers, and ten give the
            // +0.4 maximum.
            args.attackSpeedMultAdd += AttackSpeedPerStack * stacks;
            args.allSkills.cooldownReductionMultAdd += CooldownSpeedPerStack * stacks;
        }
    }
}
