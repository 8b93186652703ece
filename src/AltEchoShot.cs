/*
 * Defines a two-step primary skill that fires a hitscan shot at once and an echo shot later.
 * Create builds the shared effects once and registers a SteppedSkillDef, whose state EchoShotFire
 * alternates left and right muzzles by step. On the authority, EchoShotFire fires the bullet and
 * passes the aim ray and echo damage to EchoShotEchoes. That component is added to the body on
 * first use and queues each echo with a fire time one second ahead. On each physics tick it fires
 * the echoes that are due, from the stored origin toward whatever the body is aiming at then, and
 * it spawns the flash and tracer.
 */
namespace KangMod
{
    using System.Collections.Generic;
    using EntityStates;
    using R2API;
    using RoR2;
    using RoR2.Skills;
    using UnityEngine;
    using UnityEngine.Networking;

    public static class AltEchoShot
    {
        /// <summary>
        /// BaseDuration is divided by attack speed, so at attack speed 1.5 a step lasts 0.4s.
        /// </summary>
        public const float BaseDuration = 0.6f;
        /// <summary>
        /// Damage coefficients multiply damageStat: at damageStat 12 the shot deals 24 and the echo
        /// 9.6.
        /// </summary>
        public const float DamageCoefficient = 2.0f;
        public const float ProcCoefficient = 1.0f;
        public const float Force = 200f;
        /// <summary>
        /// Seconds added to Time.fixedTime when an echo is queued.
        /// </summary>
        public const float EchoDelay = 1f;
        public const float EchoDamageCoefficient = 0.8f;
        public const float EchoProcCoefficient = 0.5f;
        public const float EchoForce = 100f;
        /// <summary>
        /// Caps both bullets and the raycast that picks the echo's target point.
        /// </summary>
        public const float Range = 200f;
        public const float BulletRadius = 0.3f;

        /// <summary>
        /// These effect prefabs are filled once by BuildAssets and stay null until Create has run;
        /// several uses null-check them.
        /// </summary>
        internal static GameObject shotTracer;
        internal static GameObject echoTracer;
        internal static GameObject hitEffect;
        internal static GameObject muzzleFlash;
        internal static GameObject echoFlash;

        /// <summary>
        /// Guards BuildAssets so repeated Create calls reuse the same effects.
        /// </summary>
        static bool assetsBuilt;

        /// <summary>
        /// body may be null, in which case no primary skill slot is passed to Kang.NewSkill.
        /// </summary>
        public static SkillDef Create(GameObject body)
        {
            BuildAssets();
            var locator = body ? body.GetComponent<SkillLocator>() : null;
            var skill = UnityEngine.ScriptableObject.CreateInstance<RoR2.Skills.SteppedSkillDef>();
            // The two steps match EchoShotFire's step 0 (left muzzle) and step 1 (right muzzle).
            skill.stepCount = 2;
            skill.stepGraceDuration = 0.1f;
            var def = Kang.NewSkill("KangEchoShot", "KANG_PRIMARY_ECHO", typeof(EchoShotFire), "Weapon",
                                    locator ? locator.primary : null, skill);
            // Zero recharge with mustKeyPress false lets the skill refire for as long as the key
            // is held.
            def.baseRechargeInterval = 0f;
            def.interruptPriority = InterruptPriority.Any;
            def.mustKeyPress = false;
            def.cancelSprintingOnActivation = true;
            def.isCombatSkill = true;

            // These tokens are the prefix given to NewSkill plus _NAME and _DESC; the 200% and 80%
            // figures mirror DamageCoefficient and EchoDamageCoefficient.
            LanguageAPI.Add("KANG_PRIMARY_ECHO_NAME", "Echo Shot");
            LanguageAPI.Add("KANG_PRIMARY_ECHO_DESC",
                "Fire a quantum shot for <style=cIsDamage>200% damage</style>. One second later, an " +
                "<style=cIsUtility>echo</style> fires from where you stood at what you are aiming at now, " +
                "for <style=cIsDamage>80%</style>.");
            return def;
        }

        static void BuildAssets()
        {
            if (assetsBuilt)
            {
                return;
            }

            assetsBuilt = true;
            KangVfx.Init();
            shotTracer = KangVfx.Effect("EchoShotTracer", "RoR2/Base/Engi/TracerEngiTurret.prefab",
                                        KangVfx.Amber, KangVfx.Gold);
            echoTracer = KangVfx.Effect("EchoShotEchoTracer", "RoR2/Base/Engi/TracerEngiTurret.prefab",
                                        KangVfx.Gold, Color.white);
            hitEffect = KangVfx.TemporalImpact;
            muzzleFlash = KangVfx.TemporalMuzzleFlash;
            // The echo's flash is the muzzle flash with a sound attached, so the delayed shot can
            // be heard.
            echoFlash = KangVfx.WithSound(KangVfx.TemporalMuzzleFlash, "KangEchoShotEchoFlash",
                                          KangSfx.EchoShot.Echo);
        }

    }

    /// <summary>
    /// One firing step. SteppedSkillDef sets the step through SetStep, and the step is serialized
    /// so remote copies play the same side.
    /// </summary>
    public class EchoShotFire : EntityStates.BaseSkillState, RoR2.Skills.SteppedSkillDef.IStepSetter
    {
        int step;
        float duration;

        public void SetStep(int i)
        {
            this.step = i;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // At attack speed 2 this gives 0.6 / 2 = 0.3s.
            this.duration = AltEchoShot.BaseDuration / this.attackSpeedStat;
            var muzzle = this.step == 0 ? "MuzzleLeft" : "MuzzleRight";
            // The aim is read once, and both the bullet and the scheduled echo use this same ray.
            var aim = this.GetAimRay();
            this.StartAimMode(aim, 2f);

            KangSfx.Play(KangSfx.EchoShot.Fire, this.gameObject, this.attackSpeedStat);
            this.PlayAnimation(
                this.step == 0 ? "Gesture Left, Additive" : "Gesture Right, Additive",
                this.step == 0 ? "FireGauntletLeft" : "FireGauntletRight",
                "FireGauntlet.playbackRate", this.duration, 0f);
            this.PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", this.duration, 0f);

            // KangSeq is optional; the null-conditional skips it on bodies that lack one.
            this.GetComponent<KangSeq>()?.Play(this.step == 0 ? "EchoLeft" : "EchoRight", this.attackSpeedStat);
            if (AltEchoShot.muzzleFlash)
            {
                EffectManager.SimpleMuzzleFlash(AltEchoShot.muzzleFlash, this.gameObject, muzzle, false);
            }

            this.AddRecoil(-0.4f, -0.8f, -0.3f, 0.3f);

            // Sound, animation and flash run on every copy, but only the authority fires the
            // bullet and schedules the echo, so each hit is dealt once.
            if (!this.isAuthority)
            {
                return;
            }

            new BulletAttack
            {
                owner = this.gameObject,
                weapon = this.gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                maxDistance = AltEchoShot.Range,
                radius = AltEchoShot.BulletRadius,
                smartCollision = true,
                damage = this.damageStat * AltEchoShot.DamageCoefficient,
                procCoefficient = AltEchoShot.ProcCoefficient,
                force = AltEchoShot.Force,
                isCrit = this.RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                damageType = new RoR2.DamageTypeCombo { damageType = RoR2.DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = RoR2.DamageSource.Primary },
                muzzleName = muzzle,
                tracerEffectPrefab = AltEchoShot.shotTracer,
                hitEffectPrefab = AltEchoShot.hitEffect,
            }.Fire();

            // Echo damage is computed now from the current damageStat, so stat changes during the
            // one-second delay do not affect it.
            EchoShotEchoes.Schedule(this.characterBody, aim, this.damageStat * AltEchoShot.EchoDamageCoefficient);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority leaves the state, once fixedAge reaches the attack-speed-scaled
            // duration.
            if (this.isAuthority && this.fixedAge >= this.duration)
            {
                this.outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Only Skill priority or higher can interrupt a step before it finishes.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step is sent as a single byte, which holds both step values 0 and 1.
            writer.Write((byte)this.step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            this.step = reader.ReadByte();
        }
    }

    /// <summary>
    /// Holds echoes between their first shot and their arrival, and fires them on the authority.
    /// </summary>
    public class EchoShotEchoes : MonoBehaviour
    {
        /// <summary>
        /// Each entry's time is the current fixedTime plus a constant delay, so times never
        /// decrease along the queue and checking only the head is enough.
        /// </summary>
        readonly Queue<Echo> pending = new Queue<Echo>();
        CharacterBody body;

        struct Echo
        {
            public float time;
            public Vector3 origin;
            public Vector3 direction;
            public float damage;
        }

        /// <summary>
        /// Does nothing off the body's effective authority; the holder component is added on first
        /// use and then reused.
        /// </summary>
        public static void Schedule(CharacterBody body, Ray aim, float damage)
        {
            if (!body || !Util.HasEffectiveAuthority(body.gameObject))
            {
                return;
            }

            var holder = body.GetComponent<EchoShotEchoes>();
            if (!holder)
            {
                holder = body.gameObject.AddComponent<EchoShotEchoes>();
            }

            holder.pending.Enqueue(new Echo
            {
                time = Time.fixedTime + AltEchoShot.EchoDelay,
                origin = aim.origin,
                direction = aim.direction,
                damage = damage,
            });
        }

        /// <summary>
        /// The body is cached once; the component always sits on the body's own object.
        /// </summary>
        void Awake()
        {
            this.body = this.GetComponent<CharacterBody>();
        }

        void FixedUpdate()
        {
            if (this.pending.Count == 0)
            {
                return;
            }

            // Without a body or authority the pending echoes are dropped, not held for later.
            if (!this.body || !Util.HasEffectiveAuthority(this.gameObject))
            {
                this.pending.Clear();
                return;
            }

            // Drains every echo that is due this tick. Shots 0.3s apart become due 0.3s apart and
            // fire on separate ticks.
            while (this.pending.Count > 0 && Time.fixedTime >= this.pending.Peek().time)
            {
                var echo = this.pending.Dequeue();
                // An echo is dequeued even when the body is dead, so it is discarded rather than
                // delayed.
                if (this.body.healthComponent && this.body.healthComponent.alive)
                {
                    this.Fire(echo);
                }
            }
        }

        void Fire(Echo e)
        {
            // Aims with the current aim ray when there is an input bank and falls back to the
            // stored ray otherwise; the raycast checks world and precise entity layers up to
            // Range.
            var actualAim = this.body.inputBank ? this.body.inputBank.GetAimRay() : new Ray(e.origin, e.direction);
            var hit = Util.CharacterRaycast(this.gameObject, actualAim, out var hitInfo, AltEchoShot.Range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            var target = hit ? hitInfo.point : actualAim.GetPoint(AltEchoShot.Range);
            var direction = (target - e.origin);
            // When the target is within 0.1m of the origin (squared 0.01), the direction would be
            // unstable, so the stored direction is used instead.
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : e.direction;

            // The beam runs to whatever it struck, and the tracer follows it there.
            var end = e.origin + direction * AltEchoShot.Range;
            // end starts at full range and is moved by the hit callback below.
            var bullet = new BulletAttack
            {
                owner = this.gameObject,
                weapon = this.gameObject,
                origin = e.origin,
                aimVector = direction,
                maxDistance = AltEchoShot.Range,
                radius = AltEchoShot.BulletRadius,
                smartCollision = true,
                damage = e.damage,
                procCoefficient = AltEchoShot.EchoProcCoefficient,
                force = AltEchoShot.EchoForce,
                isCrit = this.body.RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                damageType = new RoR2.DamageTypeCombo { damageType = RoR2.DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = RoR2.DamageSource.Primary },
                hitEffectPrefab = AltEchoShot.hitEffect,
                allowTrajectoryAimAssist = false,
                hitCallback = (BulletAttack attack, ref BulletAttack.BulletHit bulletHit) =>
                {
                    // A false result from the default handling is taken as the point where the
                    // bullet stopped, and the tracer end is moved there.
                    var result = BulletAttack.defaultHitCallback(attack, ref bulletHit);
                    if (!result)
                    {
                        end = bulletHit.point;
                    }

                    return result;
                },
            };
            // end is read after Fire, so the tracer uses whatever point the callback recorded.
            bullet.Fire();

            if (AltEchoShot.echoFlash)
            {
                // Effects are transmitted because only the authority reaches this code, and other
                // clients need to see them.
                EffectManager.SpawnEffect(AltEchoShot.echoFlash, new EffectData
                {
                    origin = e.origin,
                    rotation = Util.QuaternionSafeLookRotation(direction),
                }, true);
            }

            if (AltEchoShot.echoTracer)
            {
                // For the tracer, start is the echo origin and origin is the endpoint.
                EffectManager.SpawnEffect(AltEchoShot.echoTracer, new EffectData
                {
                    origin = end,
                    start = e.origin,
                }, true);
            }
        }
    }
}
