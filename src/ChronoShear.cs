/*
 * Adds a secondary skill whose shot tags an enemy, then hits the enemy again if it moves or acts
 * before the tag runs out. ShearFire fires a bullet that carries the reserved ShearDamage type. On
 * the server, the damage hook recognises that type and calls ShearThread.Begin. Begin records the
 * victim's foot position and the current state of each of its state machines. ShearThread then
 * checks these every fixed step and calls Snap when the victim strays or enters a new action
 * state; otherwise it removes itself when time runs out.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    public static class ChronoShear
    {
        /// <summary>
        /// Both coefficients multiply the attacker's damage stat. With 20 damage, the shot hits for
        /// 64 and the snap for 84.
        /// </summary>
        public const float TagCoefficient = 3.2f;
        public const float SnapCoefficient = 4.2f;
        public const float ProcCoefficient = 1f;
        public const float Range = 60f;
        public const float BulletRadius = 0.6f;
        public const float ThreadDuration = 3f;
        /// <summary>
        /// SnapDistance is compared squared against the offset from the anchor, so 3m becomes 9.
        /// Grace is the time after a tag before any check runs.
        /// </summary>
        public const float SnapDistance = 3f;
        public const float Grace = 0.25f;
        public const float Cooldown = 7f;
        public const float BaseDuration = 0.4f;

        public static DamageAPI.ModdedDamageType ShearDamage { get; private set; }
        public static BuffDef Thread { get; private set; }
        internal static int Snaps;
        internal static SkillDef def;

        /// <summary>
        /// This must run before any shot is fired. It fills ShearDamage and Thread, which
        /// ShearFire, the hook and ShearThread all read, and it subscribes the two handlers that
        /// drive the mechanic.
        /// </summary>
        public static SkillDef Create(GameObject body)
        {
            ShearDamage = DamageAPI.ReserveDamageType();
            Thread = ScriptableObject.CreateInstance<BuffDef>();
            Thread.name = "bdKangSeveredFate";
            Thread.iconSprite = KangIcons.Get("Prune");
            Thread.buffColor = KangVfx.Amber;
            Thread.canStack = false;
            Thread.isDebuff = true;
            Thread.flags = BuffDef.Flags.ExcludeFromNoxiousThorns;
            ContentAddition.AddBuffDef(Thread);

            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            CharacterBody.onBuffFirstStackGained += OnBuffGained;

            def = Kang.NewSkill(
                "KangChronoShear", "KANG_SECONDARY_CHRONOSHEAR", typeof(ShearFire),
                "Weapon", body.GetComponent<SkillLocator>().secondary, null);

            def.baseRechargeInterval = Cooldown;
            def.interruptPriority = InterruptPriority.Skill;
            def.mustKeyPress = false;
            def.cancelSprintingOnActivation = true;
            def.isCombatSkill = true;
            def.icon = KangIcons.Get("Prune") ?? def.icon;
            def.keywordTokens = new[] { "KANG_SECONDARY_CHRONOSHEAR_KEYWORD", "KANG_CONQUERED_KEYWORD" };

            LanguageAPI.Add("KANG_SECONDARY_CHRONOSHEAR_NAME", "Chrono-Shear");
            LanguageAPI.Add("KANG_SECONDARY_CHRONOSHEAR_DESC",
                $"Fire a shear for <style=cIsDamage>{TagCoefficient * 100f:0}% damage</style> that ties a <style=cIsUtility>Severed Fate</style> to the enemy for {ThreadDuration:0}s. " +
                $"If it moves more than {SnapDistance:0}m or starts an attack, the thread snaps for <style=cIsDamage>{SnapCoefficient * 100f:0}% damage</style> and can <style=cIsHealth>prune</style> it. Pruning <style=cIsUtility>refunds</style> this skill.");
            LanguageAPI.Add("KANG_SECONDARY_CHRONOSHEAR_KEYWORD",
                "<style=cKeywordName>Severed Fate</style><style=cSub>The snap prunes like Prune: non-boss enemies left below <style=cIsHealth>25% health</style> (45% if Conquered) are erased. Shearing a threaded enemy again ties a new thread where it stands.</style>");
            return def;
        }

        /// <summary>
        /// Only hits that carry ShearDamage with a positive proc coefficient, on a living victim of
        /// another team, start or restart a thread.
        /// </summary>
        private static void OnServerDamageDealt(DamageReport report)
        {
            DamageInfo info = report.damageInfo;
            if (info == null || !DamageAPI.HasModdedDamageType(info, ShearDamage) || info.procCoefficient <= 0f)
                return;
            if (!report.victimBody || !report.attackerBody || !report.victim || !report.victim.alive)
                return;
            if (report.attackerTeamIndex == report.victimTeamIndex)
                return;
            ShearThread.Begin(report.victimBody, report.attackerBody);
        }

        /// <summary>
        /// When a body gains its first stack of the thread debuff, a time-lock overlay is put on
        /// its model for ThreadDuration. If the body has no model, null is passed on.
        /// </summary>
        private static void OnBuffGained(CharacterBody body, BuffDef bd)
        {
            if (bd != Thread || !body)
                return;
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            KangVfx.AddOverlay(model ? model.GetComponent<CharacterModel>() : null, KangVfx.TimeLockOverlay, ThreadDuration, true);
        }
    }

    public class ShearFire : BaseSkillState
    {
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed shortens the state. At 2.0 attack speed it lasts 0.4 / 2 = 0.2s, and
            // both gestures are scaled to that duration.
            this.duration = ChronoShear.BaseDuration / this.attackSpeedStat;
            Ray aimRay = base.GetAimRay();
            base.StartAimMode(aimRay, 2f, false);
            KangSfx.Play("Play_huntress_R_snipe_shoot", this.gameObject, this.attackSpeedStat);
            base.PlayAnimation("Gesture Right, Additive", "FireGauntletRight", "FireGauntlet.playbackRate", this.duration, 0f);
            base.PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", this.duration, 0f);
            if (KangVfx.TemporalMuzzleFlash)
                EffectManager.SimpleMuzzleFlash(KangVfx.TemporalMuzzleFlash, this.gameObject, "MuzzleRight", false);
            base.AddRecoil(-0.8f, -1.2f, -0.3f, 0.3f);

            // Sound, animation and flash play on every instance, but only the authority fires the
            // bullet, so each hit registers once.
            if (!base.isAuthority)
                return;
            DamageTypeCombo dt = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Secondary };
            DamageAPI.AddModdedDamageType(ref dt, ChronoShear.ShearDamage);
            new BulletAttack
            {
                owner = this.gameObject,
                weapon = this.gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                maxDistance = ChronoShear.Range,
                radius = ChronoShear.BulletRadius,
                smartCollision = true,
                damage = this.damageStat * ChronoShear.TagCoefficient,
                procCoefficient = ChronoShear.ProcCoefficient,
                force = 0f,
                isCrit = base.RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                damageType = dt,
                muzzleName = "MuzzleRight",
                tracerEffectPrefab = KangVfx.TemporalTracer,
                hitEffectPrefab = KangVfx.TemporalImpact,
            }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority && base.fixedAge >= this.duration)
                this.outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // Component on the tagged enemy, runs on the server only
    public class ShearThread : MonoBehaviour
    {
        private CharacterBody victim;
        private GameObject attacker;
        private Vector3 anchor;
        /// <summary>
        /// Damage is a snapshot of attacker damage times SnapCoefficient, taken at tag time. Stat
        /// changes after the tag do not alter the snap.
        /// </summary>
        private float damage;
        private float start;
        private float end;
        /// <summary>
        /// machines and atTag are parallel. atTag[i] is the state that machines[i] held when
        /// tagged. Begin rebuilds both together, storing null for a missing machine, so the indices
        /// always line up.
        /// </summary>
        private EntityStateMachine[] machines;
        private readonly System.Collections.Generic.List<EntityState> atTag = new System.Collections.Generic.List<EntityState>();
        internal static System.Action<string> Trace;

        /// <summary>
        /// An existing component is reused. A second shear overwrites the anchor, damage, timer and
        /// baseline states and restarts the debuff; it does not add a second thread.
        /// </summary>
        public static void Begin(CharacterBody victim, CharacterBody attacker)
        {
            if (!NetworkServer.active || !victim || !attacker)
                return;
            ShearThread thread = victim.GetComponent<ShearThread>();
            if (!thread)
                thread = victim.gameObject.AddComponent<ShearThread>();
            thread.victim = victim;
            thread.attacker = attacker.gameObject;
            thread.anchor = victim.footPosition;
            thread.damage = attacker.damage * ChronoShear.SnapCoefficient;
            thread.start = Time.fixedTime;
            thread.end = thread.start + ChronoShear.ThreadDuration;
            thread.machines = victim.GetComponents<EntityStateMachine>();
            thread.atTag.Clear();
            foreach (EntityStateMachine machine in thread.machines)
                thread.atTag.Add(machine ? machine.state : null);
            // Clearing before adding gives a re-tag the full ThreadDuration instead of the old
            // timer.
            victim.ClearTimedBuffs(ChronoShear.Thread);
            victim.AddTimedBuff(ChronoShear.Thread, ChronoShear.ThreadDuration);
        }

        private void FixedUpdate()
        {
            // The component removes itself off the server, when the victim is gone or dead, or
            // when the time runs out. The debuff was given the same length at the same moment.
            if (!NetworkServer.active || !victim || !victim.healthComponent || !victim.healthComponent.alive || Time.fixedTime >= this.end)
            {
                Destroy(this);
                return;
            }
            // Example: with a tag at fixedTime 10.0, the first check runs at 10.25.
            if (Time.fixedTime - this.start < ChronoShear.Grace)
                return;
            string why = null;
            // Example: with the anchor at (0,0,0) and the victim at (2,0,2), the squared offset is
            // 8, under 9, so nothing happens. At (2,0,2.3) it is 9.29 and the thread snaps.
            if ((victim.footPosition - this.anchor).sqrMagnitude > ChronoShear.SnapDistance * ChronoShear.SnapDistance)
                why = "moved";
            else
            {
                for (int i = 0; i < this.machines.Length; i++)
                {
                    EntityStateMachine machine = this.machines[i];
                    // A machine counts only if it has left the exact state instance it held at tag
                    // time and is not in its main state. An attack already running when tagged
                    // does not snap the thread, and neither does a return to the normal state.
                    if (!machine || machine.state == null || machine.state == this.atTag[i] || machine.IsInMainState())
                        continue;
                    if (IsAction(machine.state))
                    {
                        why = "acted:" + machine.customName + ":" + machine.state.GetType().Name;
                        break;
                    }
                }
            }
            if (why != null)
                Snap(why);
        }

        // States the enemy enters on its own don't snap it
        private static bool IsAction(EntityState s)
        {
            // Besides the five reaction and idle states listed, any state type declared in
            // ChronoShear's own assembly is excluded. Every other state type counts as an action.
            if (s is HurtState || s is StunState || s is FrozenState || s is ShockState || s is Idle)
                return false;
            return s.GetType().Assembly != typeof(ChronoShear).Assembly;
        }

        private void Snap(string why)
        {
            // The health component is read before the component destroys itself. Damage comes from
            // the tag-time snapshot, but crit is rolled now.
            HealthComponent hc = this.victim.healthComponent;
            Vector3 at = this.victim.corePosition;
            DamageInfo info = new DamageInfo
            {
                attacker = this.attacker,
                inflictor = this.attacker,
                damage = this.damage,
                crit = AltPuppet.RollCrit(this.attacker),
                position = at,
                procCoefficient = ChronoShear.ProcCoefficient,
                damageColorIndex = DamageColorIndex.Default,
                damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Secondary },
            };
            // The snap carries Prune's damage type and not ShearDamage, so the server hook never
            // re-tags the victim from its own snap.
            DamageAPI.AddModdedDamageType(info, Prune.PruneDamage);
            this.victim.ClearTimedBuffs(ChronoShear.Thread);
            if (KangVfx.TemporalImpact)
                EffectManager.SimpleImpactEffect(KangVfx.TemporalImpact, at, Vector3.up, true);
            if (KangVfx.SmallExplosion)
                EffectManager.SpawnEffect(KangVfx.SmallExplosion, new EffectData { origin = at }, true);
            KangSfx.PlayServer("Play_imp_overlord_teleport_end", this.victim.gameObject);
            ChronoShear.Snaps++;
            Trace?.Invoke($"snap {why} victim={victim.name} dmg={damage:0}");
            // Destroy only takes effect later in the frame, so disabling first stops any further
            // FixedUpdate on this component; each thread snaps at most once.
            this.enabled = false;
            Destroy(this);
            // TakeDamage applies only the hit. The two GlobalEventManager calls then run on-hit
            // and on-hit-all item effects, as a normal attack hit would.
            hc.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, this.victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, this.victim.gameObject);
        }
    }
}
