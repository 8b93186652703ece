/*
 * Fires the Singularity projectile as an arcing lob. Entering the state sets its length from
 * attack speed, plays the animation, sound, muzzle flash and recoil on every copy, and only the
 * authority calls Fire. Fire aims at the first world or precise hurtbox hit along the aim ray
 * within 70 m, or the ray's end point if there is none. It computes the launch velocity for a
 * fixed horizontal speed under gravity and spawns Singularity.projectilePrefab through
 * ProjectileManager. FixedUpdate hands control back to the main state when the time is up.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace KangMod
{
    public class ThrowSingularity : BaseSkillState
    {
        public static GameObject muzzleFlash;

        private const float BaseDuration = 0.6f;
        private const float HorizontalSpeed = 35f;
        private const float MaxRange = 70f;
        private const float MinRange = 4f;

        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Faster attacks shorten the state. For example, attack speed 1.5 gives 0.6 / 1.5 =
            // 0.4 s.
            duration = BaseDuration / attackSpeedStat;
            StartAimMode(duration + 1f);
            PlayAnimation("Gesture, Additive", "FireNovaBomb", "FireNovaBomb.playbackRate", duration);
            KangSfx.Play("Play_item_lunar_secondaryReplace_throw", gameObject, 1f);
            if (muzzleFlash)
            {
                EffectManager.SimpleMuzzleFlash(muzzleFlash, gameObject, "MuzzleRight", false);
            }
            AddRecoil(-1f, -2f, -0.5f, 0.5f);

            // Only the authority fires, so exactly one projectile is spawned per throw.
            if (isAuthority)
            {
                Fire();
            }
        }

        private void Fire()
        {
            Ray aimRay = GetAimRay();
            Transform muzzle = FindModelChild("MuzzleBetween");
            // Falls back to the aim origin when the model has no such child.
            Vector3 firePos = muzzle ? muzzle.position : aimRay.origin;

            // With no hit within MaxRange, the lob aims at the point 70 m along the ray.
            Vector3 target = Util.CharacterRaycast(gameObject, aimRay, out RaycastHit hit, MaxRange,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)
                ? hit.point : aimRay.GetPoint(MaxRange);
            // Horizontal speed is fixed at 35, so farther targets get longer, higher arcs. The
            // same gravity the projectile's rigidbody uses shapes the curve.
            Vector3 velocity = Trajectory.CalculateInitialVelocityFromHSpeed(
                firePos, target, HorizontalSpeed, Physics.gravity.y, MinRange, float.PositiveInfinity);

            // The rotation gives the launch direction and speedOverride the speed, which together
            // reproduce the computed velocity.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = Singularity.projectilePrefab,
                position = firePos,
                rotation = Util.QuaternionSafeLookRotation(velocity),
                speedOverride = velocity.magnitude,
                owner = gameObject,
                damage = damageStat * Singularity.DamageCoefficient,
                crit = RollCrit(),
                damageTypeOverride = (DamageTypeCombo)DamageSource.Secondary,
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
