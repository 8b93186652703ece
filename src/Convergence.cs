/*
 * Adds a special skill that grants a timed buff. While the buff lasts, each primary, secondary or
 * utility use is repeated as extra shots from two spots beside the owner. ConvergenceCast adds the
 * buff on the server. Gaining its first stack adds or reuses a ConvergenceGhosts component and
 * calls Begin, which subscribes to skill activations on the authority and shows afterimages. Each
 * qualifying use queues two delayed copies. FixedUpdate fires them through Fire, which aims from
 * Spot at whatever the owner's aim hits when the copy fires.
 */
using EntityStates;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    public static class Convergence
    {
        public const float Duration = 8f;
        public const float Cooldown = 35f;
        /// <summary>
        /// These are the delays after a skill use at which ghost 0 and ghost 1 fire. Delay0 also
        /// sets how long ConvergenceCast lasts.
        /// </summary>
        public const float Delay0 = 0.3f;
        public const float Delay1 = 0.6f;
        /// <summary>
        /// Each slot's multiplier applies to the owner's damage stat. With 12 damage, a secondary
        /// copy deals 12 * 1.8 = 21.6.
        /// </summary>
        public const float PrimaryCoeff = 0.8f;
        public const float SecondaryCoeff = 1.8f;
        public const float UtilityCoeff = 1f;
        public const float ProcCoefficient = 0.5f;
        public const float Force = 100f;
        public const float Range = 200f;
        public const float BulletRadius = 0.3f;
        /// <summary>
        /// Side is how far each ghost stands sideways from the core, and Back how far behind it,
        /// both measured along the flattened aim.
        /// </summary>
        public const float Side = 2.2f;
        public const float Back = 1f;

        public static BuffDef Buff { get; private set; }
        internal static int ShotsFired;
        /// <summary>
        /// The effects come from AltEchoShot and may be null, so Fire checks each one before
        /// spawning it.
        /// </summary>
        private static GameObject tracer => AltEchoShot.echoTracer;
        private static GameObject flash => AltEchoShot.echoFlash;

        public static SkillDef Create(GameObject body)
        {
            KangVfx.Init();
            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "bdKangConvergence";
            Buff.iconSprite = KangIcons.Get("CouncilOfKangs");
            Buff.buffColor = KangVfx.Gold;
            Buff.canStack = false;
            ContentAddition.AddBuffDef(Buff);

            SkillDef def = Kang.NewSkill(
                "KangConvergence", "KANG_SPECIAL_CONVERGENCE", typeof(ConvergenceCast),
                "Weapon", body.GetComponent<SkillLocator>().special, null);
            def.baseRechargeInterval = Cooldown;
            def.interruptPriority = InterruptPriority.Skill;
            def.mustKeyPress = true;
            def.isCombatSkill = false;
            def.icon = KangIcons.Get("CouncilOfKangs") ?? def.icon;

            LanguageAPI.Add("KANG_SPECIAL_CONVERGENCE_NAME", "Variant Convergence");
            LanguageAPI.Add("KANG_SPECIAL_CONVERGENCE_DESC",
                $"Two <style=cIsUtility>Variants</style> of you stand at your shoulders for <style=cIsUtility>{Duration:0} seconds</style>. " +
                $"Every <style=cIsUtility>primary, secondary or utility</style> you use, they repeat {Delay0:0.0}s and {Delay1:0.0}s later from where they stand, at what you aim at then, for <style=cIsDamage>40%</style> of its damage. Ends if you leave He Who Remains.");

            // Buff gained: the ghosts appear and begin
            CharacterBody.onBuffFirstStackGained += (b, d) =>
            {
                // Reusing the component on later casts keeps one queue per body. Begin guards its
                // own subscription.
                if (d != Buff || !b)
                    return;
                ConvergenceGhosts squad = b.GetComponent<ConvergenceGhosts>();
                if (!squad)
                    squad = b.gameObject.AddComponent<ConvergenceGhosts>();
                squad.Begin();
            };
            return def;
        }

        // Where a ghost stands: just off your shoulder, level with your core,
        // pulled in short of any wall between it and your core
        internal static Vector3 Spot(CharacterBody b, int i)
        {
            // Only the horizontal part of the aim is used. Aiming straight up or down leaves
            // almost nothing, so the body's facing is used instead.
            Vector3 fwd = b.inputBank ? b.inputBank.aimDirection : b.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = b.transform.forward;
            fwd.Normalize();
            // In Unity's left-handed space, Cross(up, fwd) points right of fwd. Example: with the
            // core at (0,1,0) and fwd (0,0,1), ghost 0 stands at (-2.2,1,-1) and ghost 1 at
            // (2.2,1,-1).
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 core = b.corePosition;
            Vector3 to = core + right * (i == 0 ? -Side : Side) - fwd * Back;
            Vector3 d = to - core;
            // The spot is about 2.42m from the core (the root of 2.2 squared plus 1 squared). A
            // wall hit at 1.5m pulls it in to 1.1m, and a hit closer than 0.4m leaves it at the
            // core.
            if (Physics.Raycast(core, d.normalized, out RaycastHit hit, d.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                to = core + d.normalized * Mathf.Max(0f, hit.distance - 0.4f);
            return to;
        }

        // Fires from the ghost's spot toward what the aim hits; the tracer
        // ends where the bullet stopped
        internal static void Fire(CharacterBody b, int i, float damage)
        {
            // Copies still queued are dropped once the owner is dead or gone.
            if (!b || !b.healthComponent || !b.healthComponent.alive)
                return;
            Vector3 from = Spot(b, i);
            Ray aim = b.inputBank ? b.inputBank.GetAimRay() : new Ray(b.corePosition, b.transform.forward);
            // The target is the first world or precise hurtbox point along the owner's aim within
            // Range, skipping the owner's own colliders. If nothing is hit, the point at full
            // range is used. Each ghost's shot converges on that point.
            Vector3 stop = Util.CharacterRaycast(b.gameObject, aim, out RaycastHit rh, Range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)
                ? rh.point
                : aim.GetPoint(Range);
            Vector3 dir = stop - from;
            // If the spot is within 0.1m of the target point, the direction would be unstable, so
            // the owner's aim direction is used.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : aim.direction;
            // end starts at the full-range point, so a shot that stops on nothing draws its tracer
            // the whole 200m.
            Vector3 end = from + dir * Range;
            BulletAttack.HitCallback cb = delegate (BulletAttack ba, ref BulletAttack.BulletHit hit)
            {
                // The default callback applies the hit and returns whether the bullet goes on;
                // false means it stopped here.
                bool r = BulletAttack.defaultHitCallback(ba, ref hit);
                if (!r)
                    end = hit.point;
                return r;
            };
            new BulletAttack
            {
                owner = b.gameObject,
                weapon = b.gameObject,
                origin = from,
                aimVector = dir,
                maxDistance = Range,
                radius = BulletRadius,
                smartCollision = true,
                damage = damage,
                procCoefficient = ProcCoefficient,
                force = Force,
                isCrit = b.RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Special },
                hitEffectPrefab = AltEchoShot.hitEffect,
                allowTrajectoryAimAssist = false,
                hitCallback = cb,
            }.Fire();
            ShotsFired++;
            if (flash)
                EffectManager.SpawnEffect(flash, new EffectData { origin = from, rotation = Util.QuaternionSafeLookRotation(dir) }, true);
            if (tracer)
                EffectManager.SpawnEffect(tracer, new EffectData { origin = end, start = from }, true);
        }
    }

    public class ConvergenceCast : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Gesture, Additive", "FireWall");
            KangSfx.Play("Play_imp_overlord_teleport_start", this.gameObject, 1f);
            // Only the server adds the buff. Setting up the ghosts follows from the buff handler
            // in Convergence.Create.
            if (NetworkServer.active)
                base.characterBody.AddTimedBuff(Convergence.Buff, Convergence.Duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority && base.fixedAge >= Convergence.Delay0)
                this.outer.SetNextStateToMain();
        }

        /// <summary>
        /// Interrupting the 0.3s cast needs PrioritySkill or higher.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // While the buff lasts, every primary, secondary or utility used is
    // repeated by the two ghosts, Delay0 and Delay1 later, on the client
    // with authority over the body
    public class ConvergenceGhosts : MonoBehaviour
    {
        /// <summary>
        /// Afterimages refresh every 0.3s and each lasts 0.4s, so consecutive ones overlap by 0.1s.
        /// </summary>
        private const float GhostEvery = 0.3f;
        private const float GhostLife = 0.4f;

        /// <summary>
        /// A queued repeat holds its due time, the ghost that fires it, and its damage, fixed at
        /// the moment of the skill use.
        /// </summary>
        private struct Copy { public float time; public int ghost; public float damage; }
        private readonly List<Copy> pending = new List<Copy>();
        private CharacterBody body;
        private CharacterModel model;
        /// <summary>
        /// This flag stops OnSkill being subscribed twice when Begin runs again on a later cast.
        /// </summary>
        private bool hooked;
        private float nextGhost;

        private void Awake() => this.body = GetComponent<CharacterBody>();

        internal void Begin()
        {
            // Resetting nextGhost lets Update spawn afterimages on the next frame. The opening
            // pair below lasts 0.8s instead.
            this.nextGhost = 0f;
            if (!this.model && this.body && this.body.modelLocator && this.body.modelLocator.modelTransform)
                this.model = this.body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            if (!this.hooked && this.body)
            {
                this.body.onSkillActivatedAuthority += OnSkill;
                this.hooked = true;
            }
            for (int i = 0; i < 2; i++)
                Ghost(i, 0.8f);
        }

        private void OnDestroy()
        {
            if (this.hooked && this.body)
                this.body.onSkillActivatedAuthority -= OnSkill;
        }

        private void OnSkill(GenericSkill skill)
        {
            // The buff is checked only at activation, so copies already queued still fire after it
            // ends.
            if (!this.body || !this.body.HasBuff(Convergence.Buff) || !skill || !skill.skillDef)
                return;
            SkillLocator loc = body.skillLocator;
            // Special and any other slot map to 0 and are dropped, so the special itself is never
            // repeated.
            float coeff =
                skill == loc.primary ? Convergence.PrimaryCoeff :
                skill == loc.secondary ? Convergence.SecondaryCoeff :
                skill == loc.utility ? Convergence.UtilityCoeff :
                0f;
            if (coeff <= 0f)
                return;
            float damage = body.damage * coeff;
            // Example: a primary at fixedTime 5.0 with 12 damage queues ghost 0 at 5.3 and ghost 1
            // at 5.6, each for 9.6.
            this.pending.Add(new Copy { time = Time.fixedTime + Convergence.Delay0, ghost = 0, damage = damage });
            this.pending.Add(new Copy { time = Time.fixedTime + Convergence.Delay1, ghost = 1, damage = damage });
        }

        private void FixedUpdate()
        {
            if (this.pending.Count == 0)
                return;
            // Without effective authority the queue is discarded, not fired, so only the body's
            // authority shoots copies.
            if (!this.body || !Util.HasEffectiveAuthority(this.gameObject))
            {
                this.pending.Clear();
                return;
            }
            // Walking backwards keeps indices valid after RemoveAt. Every copy that is due fires
            // in the same step.
            for (int i = this.pending.Count - 1; i >= 0; i--)
            {
                if (Time.fixedTime < this.pending[i].time)
                    continue;
                Copy c = this.pending[i];
                this.pending.RemoveAt(i);
                Convergence.Fire(this.body, c.ghost, c.damage);
            }
        }

        private void Update()
        {
            // This uses frame time, not fixed time. While the buff lasts, two afterimages spawn
            // every GhostEvery seconds.
            if (!this.body || !this.body.HasBuff(Convergence.Buff) || Time.time < this.nextGhost)
                return;
            this.nextGhost = Time.time + GhostEvery;
            Ghost(0, GhostLife);
            Ghost(1, GhostLife);
        }

        private void Ghost(int i, float life)
        {
            // The model is looked up only in Begin; if none is found there, no afterimages appear.
            if (!this.model || !this.body)
                return;
            GameObject g = KangVfx.SpawnAfterimage(this.model, null, 1, life);
            if (g)
                g.transform.position = Convergence.Spot(this.body, i) - this.body.corePosition;
        }
    }
}
