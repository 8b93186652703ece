/*
 * Runs one volley each time the state is entered. Animations, sound and muzzle flashes play on
 * every instance, but only the authority fires two bullets along the shared aim ray. The step
 * injected by SteppedSkillDef picks the mode. On step 3 of each four, the bullets hit harder,
 * carry ConqueredDamage and record the first impact, and Pull then launches enemies around that
 * point toward it with a zero-damage blast. The step is serialized so every instance plays the
 * same variant, and the state returns to main after a duration scaled by attack speed.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    // Twin lances; every fourth step converges on the first hit and pulls nearby enemies toward it.
    public class QuantumVolley : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        private const float BaseDuration = 0.4f;
        private const float Range = 60f;
        private const float LanceDamage = 0.9f;
        private const float LanceProc = 0.7f;
        private const float LanceForce = 75f;
        private const float ConvergeDamage = 2.5f;
        private const float PullRadius = 5f;
        private const float PullLift = 7f;
        private const float CommonMass = 100f;

        /// <summary>
        /// The left palm fires first, so on a converging volley the left bullet's first hit fixes
        /// the pull point.
        /// </summary>
        private static readonly string[] Palms = { "MuzzleLeft", "MuzzleRight" };

        private int step;
        private float duration;

        /// <summary>
        /// Receives the current step from SteppedSkillDef, which cycles 0 to 3 because stepCount is
        /// 4.
        /// </summary>
        void SteppedSkillDef.IStepSetter.SetStep(int i) { step = i; }

        private bool Converges => step % 4 == 3;

        public override void OnEnter()
        {
            base.OnEnter();

            // At attack speed 2 a volley lasts 0.2 s. FixedUpdate ends the state once fixedAge
            // reaches this value.
            duration = BaseDuration / attackSpeedStat;
            Ray aim = GetAimRay();
            StartAimMode(aim, 2f, false);

            PlayAnimation("Gesture Left, Additive", "FireGauntletLeft", "FireGauntlet.playbackRate", duration, 0f);
            PlayAnimation("Gesture Right, Additive", "FireGauntletRight", "FireGauntlet.playbackRate", duration, 0f);
            PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", duration, 0f);

            KangSfx.Play(
                Converges ? KangSfx.Volley.Converge : KangSfx.Volley.Fire,
                gameObject, attackSpeedStat);
            GetComponent<KangSeq>()?.Play(Converges ? "VolleyConverge" : "Volley", attackSpeedStat);

            if (KangVfx.MuzzleFlash)
            {
                foreach (string muzzle in Palms)
                    EffectManager.SimpleMuzzleFlash(KangVfx.MuzzleFlash, gameObject, muzzle, false);
            }

            AddRecoil(-0.5f, -1f, -0.3f, 0.3f);
            if (Converges)
                GameFeel.Kick(characterBody, 0.6f);

            // The effects above run on every instance, but bullets are fired only on the
            // authority, so each volley is fired once.
            if (isAuthority)
                Fire(aim);
        }

        private void Fire(Ray aim)
        {
            // The mode is cached once so both bullets and the pull agree on it. A single crit roll
            // is shared by both lances.
            bool converge = Converges;
            bool crit = RollCrit();

            // The first hit of a converging volley sets the pull point.
            Vector3? hitPoint = null;
            float hitDistance = 0f;

            foreach (string muzzle in Palms)
            {
                // Plain lances deal 90% each, 180% in total. Converging lances split 250% across
                // the two palms, 125% each.
                var bullet = new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aim.origin,
                    aimVector = aim.direction,
                    maxDistance = Range,
                    radius = 0.5f,
                    smartCollision = true,
                    damage = damageStat * (converge ? ConvergeDamage / Palms.Length : LanceDamage),
                    procCoefficient = LanceProc,
                    force = LanceForce,
                    isCrit = crit,
                    damageType = new DamageTypeCombo
                    {
                        damageType = DamageType.Generic,
                        damageSource = DamageSource.Primary,
                    },
                    muzzleName = muzzle,
                    tracerEffectPrefab = KangVfx.Tracer,
                    hitEffectPrefab = KangVfx.Impact,
                };

                if (!converge)
                {
                    // Plain lances are stopped only by world geometry, so they pierce enemies.
                    bullet.stopperMask = LayerIndex.world.mask;
                }
                else
                {
                    // The second converging bullet is capped just past the first hit's distance,
                    // so it ends where the first one struck. If the first bullet hit nothing, no
                    // cap is applied.
                    if (hitPoint.HasValue)
                        bullet.maxDistance = hitDistance + 0.1f;

                    // Only the first hit across both bullets is recorded. Every hit still goes
                    // through the default callback for normal damage.
                    bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
                    {
                        if (!hitPoint.HasValue)
                        {
                            hitPoint = hit.point;
                            hitDistance = hit.distance;
                        }
                        return BulletAttack.defaultHitCallback(b, ref hit);
                    };

                    DamageAPI.AddModdedDamageType(bullet, AltVolley.ConqueredDamage);
                }

                bullet.Fire();
            }

            // Only converging volleys can set hitPoint, and only when a lance hit something. A
            // miss or a plain volley never pulls.
            if (hitPoint.HasValue)
                Pull(hitPoint.Value);
        }

        private void Pull(Vector3 at)
        {
            // With a gravity y of -30, airTime is 14 / 30 ≈ 0.47 s. The Max(1, …) keeps the
            // divisor at least 1 when gravity is weak, zero or upward.
            float airTime = 14f / Mathf.Max(1f, -Physics.gravity.y);

            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = at,
                radius = PullRadius,
                baseDamage = 0f,
                procCoefficient = 0f,
                crit = false,
                damageType = new DamageTypeCombo
                {
                    damageType = DamageType.Silent,
                    damageSource = DamageSource.Primary,
                },
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                physForceFlags = (PhysForceFlags)67,
                modifyOutgoingBlastInfoCallback = (ref BlastAttack.BlastAttackDamageInfo info, BlastAttack.HitPoint hp) =>
                {
                    // Each hit gets a horizontal push proportional to its offset from the impact,
                    // plus a fixed upward part, scaled by CommonMass. For example, an enemy 3
                    // units away with an airTime of 0.47 gets about (6.4 lateral + 7 up) × 100.
                    Vector3 lateral = at - hp.hitPosition;
                    lateral.y = 0f;
                    info.force = (lateral/airTime + Vector3.up * PullLift) * CommonMass;
                },
            }.Fire();

            // The transmit flag is true, so this effect is sent out to other clients even though
            // only the authority runs Pull.
            if (KangVfx.SmallExplosion)
                EffectManager.SpawnEffect(KangVfx.SmallExplosion, new EffectData { origin = at }, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step is written so that remote copies of this state choose the same plain or
            // converging sound and sequence.
            writer.Write(step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadInt32();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Skill priority means only interrupts at skill level or higher can cut a volley
            // short.
            return InterruptPriority.Skill;
        }
    }
}
