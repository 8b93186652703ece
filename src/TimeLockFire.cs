/*
 * Fires the time-lock orb. Every instance plays the right-palm animation, sound and flash. Only
 * the authority launches the projectile, and only when AltTimeLock.orbPrefab exists. The orb flies
 * along the aim ray with damage scaled by AltTimeLock.DamageCoefficient and a secondary-source
 * damage type that carries TimeLockDamage. The state holds for AltTimeLock.BaseFireDuration
 * divided by attack speed, then returns to main.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace KangMod
{
    public class TimeLockFire : BaseSkillState
    {
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();

            duration = AltTimeLock.BaseFireDuration / attackSpeedStat;
            Ray aim = GetAimRay();
            StartAimMode(aim, 2f, false);

            KangSfx.Play("Play_lunar_wisp_attack2_launch", gameObject, attackSpeedStat);
            PlayAnimation("Gesture Right, Additive", "FireGauntletRight", "FireGauntlet.playbackRate", duration, 0f);
            PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", duration, 0f);

            if (AltTimeLock.muzzleFlash)
                EffectManager.SimpleMuzzleFlash(AltTimeLock.muzzleFlash, gameObject, "MuzzleRight", false);

            if (!isAuthority || !AltTimeLock.orbPrefab)
                return;

            var combo = new DamageTypeCombo
            {
                damageType = DamageType.Generic,
                damageTypeExtended = DamageTypeExtended.Generic,
                damageSource = DamageSource.Secondary,
            };
            // The modded type is added to the combo that is passed as damageTypeOverride, so the
            // projectile's damage carries TimeLockDamage.
            DamageAPI.AddModdedDamageType(ref combo, AltTimeLock.TimeLockDamage);

            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = AltTimeLock.orbPrefab,
                position = aim.origin,
                rotation = Util.QuaternionSafeLookRotation(aim.direction),
                owner = gameObject,
                damage = damageStat * AltTimeLock.DamageCoefficient,
                force = 0f,
                crit = RollCrit(),
                damageTypeOverride = combo,
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Only the authority ends the state, which is the same instance that fired the
            // projectile.
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
