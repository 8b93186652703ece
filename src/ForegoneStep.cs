/*
 * Runs a short dash skill that hides the body, disables its hurtboxes, slides it sideways and then
 * fires one bullet. On entry the authority picks the start point and direction, and
 * OnSerialize/OnDeserialize carry both to other peers. FixedUpdate moves the body through root
 * motion until StepDuration has passed, then fires through Bolt and returns to the main state. The
 * invisibility and hurtbox counters raised in OnEnter are lowered in OnExit, which also plays the
 * release effects.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    // Foregone step: Kang vanishes (model hidden, hurtboxes off), opens a time
    // door ward where he stood, slides along his move input (else a random
    // side-step off his aim) for 0.12s, then fires one heavy bullet along his
    // aim. The visible release, sound and animation play on exit.
    public class ForegoneStep : BaseSkillState
    {
        /// <summary>
        /// Read from Foregone.Trace on every access, so each Trace?.Invoke below does nothing while
        /// that delegate is null.
        /// </summary>
        private static System.Action<string> Trace => Foregone.Trace;

        Vector3 start;
        Vector3 dir;                 // move input, else a side-step off the aim × random sign
        CharacterModel model;
        HurtBoxGroup hurtboxes;
        /// <summary>
        /// Set only by FireBolt, so on the authority OnExit can tell a finished step from one cut
        /// short.
        /// </summary>
        bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                start = characterBody.corePosition;
                dir = PickDirection();
                // Clears existing momentum so the step's root motion is the only horizontal
                // movement.
                if (characterMotor) characterMotor.velocity = Vector3.zero;
            }
            var mt = GetModelTransform();
            if (mt)
            {
                model = mt.GetComponent<CharacterModel>();
                hurtboxes = mt.GetComponent<HurtBoxGroup>();
            }
            KangSfx.Play("Play_imp_attack_blink", gameObject);
            if (model) KangVfx.SpawnAfterimage(model, null, 1, 0.6f);
            // These are counters rather than flags, so each increment here needs exactly one
            // decrement in OnExit, or the body stays hidden or unhittable.
            if (model) model.invisibilityCount++;
            if (hurtboxes) hurtboxes.hurtBoxesDeactivatorCounter++;   // can't hit him, at all
            // The ward opens at start, which on a non-authority server is only filled in by
            // OnDeserialize.
            if (NetworkServer.active) TimeDoorWard.Open(start, GetTeam());
            Trace?.Invoke($"enter auth={isAuthority} pos={characterBody.footPosition:F1} dir={dir:F2} " +
                          $"stock={(activatorSkillSlot ? activatorSkillSlot.stock : -1)} hurtboxes={(bool)hurtboxes}");
        }

        // The move input, projected level, else a random strafe perpendicular
        // to the aim.
        Vector3 PickDirection()
        {
            var move = inputBank ? inputBank.moveVector : Vector3.zero;
            move.y = 0;
            // A squared threshold of 0.01 ignores input shorter than 0.1.
            if (move.sqrMagnitude >= 0.01f) return move.normalized;
            // Up crossed with the aim gives a horizontal vector perpendicular to it; aiming
            // straight up or down makes it near zero, hence the fallback to transform.right.
            var level = Vector3.Cross(Vector3.up, inputBank ? inputBank.aimDirection : transform.forward);
            level.y = 0;
            if (level.sqrMagnitude < 0.0001f) level = transform.right;
            // The random sign picks the left or right side.
            return level.normalized * (Random.value < 0.5f ? -1 : 1);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Trace?.Invoke($"tick age={fixedAge:0.000} pos={characterBody.footPosition:F1} " +
                          $"stock={(activatorSkillSlot ? activatorSkillSlot.stock : -1)}");
            if (!isAuthority) return;
            // About 7m over the 0.12s window.
            if (characterMotor)
            {
                // Keeps vertical velocity so gravity still applies, and zeroes horizontal velocity
                // so only root motion moves him sideways.
                characterMotor.velocity = new Vector3(0, characterMotor.velocity.y, 0);
                // Speed is StepDistance/StepDuration per second, scaled by the tick length; the
                // tick that reaches the duration still moves before firing, so the total can
                // exceed StepDistance by one tick.
                characterMotor.rootMotion += dir * ((Foregone.StepDistance / Foregone.StepDuration) * GetDeltaTime());
            }
            // Only the authority fires and ends the state; other peers follow its state change.
            if (fixedAge >= Foregone.StepDuration) { FireBolt(); outer.SetNextStateToMain(); }
        }

        void FireBolt()
        {
            fired = true;
            var ray = GetAimRay();
            // The bullet deals 4.5 times the damage stat, with crit rolled once per bolt.
            var attack = Bolt(gameObject, ray, damageStat * 4.5f, RollCrit());
            if (Trace != null)
            {
                Trace.Invoke($"bolt origin={ray.origin:F1} dir={ray.direction:F2}");
                var orig = attack.hitCallback;
                // Wraps the existing hit callback to log each hit, then returns that callback's
                // own result, so hit handling is unchanged.
                attack.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
                {
                    Trace.Invoke($"bolt hit {(h.hitHurtBox && h.hitHurtBox.healthComponent ? h.hitHurtBox.healthComponent.name : (h.collider ? h.collider.name : "-"))} at {h.point:F1}");
                    return orig(b, ref h);
                };
            }
            attack.Fire();
        }

        /// <summary>
        /// The pruning bolt along the ray, carrying PruneDamage; the caller fires it. Prune's own
        /// skill fires the same bolt.
        /// </summary>
        internal static BulletAttack Bolt(GameObject owner, Ray ray, float damage, bool crit)
        {
            var attack = new BulletAttack
            {
                owner = owner,
                weapon = owner,
                origin = ray.origin,
                aimVector = ray.direction,
                maxDistance = 60f,
                radius = 0.6f,
                smartCollision = true,
                damage = damage,
                procCoefficient = 1f,
                force = 1000f,
                isCrit = crit,
                falloffModel = BulletAttack.FalloffModel.None,
                damageType = new DamageTypeCombo
                {
                    damageType = DamageType.Generic,
                    damageTypeExtended = DamageTypeExtended.Generic,
                    damageSource = DamageSource.Secondary,
                },
                muzzleName = "MuzzleRight",
                tracerEffectPrefab = Prune.tracer,
                hitEffectPrefab = Prune.impact,
            };
            DamageAPI.AddModdedDamageType(attack, Prune.PruneDamage);
            return attack;
        }

        public override void OnExit()
        {
            Trace?.Invoke($"exit age={fixedAge:0.000} destroying={outer.destroying} pos={characterBody.footPosition:F1} " +
                          $"stock={(activatorSkillSlot ? activatorSkillSlot.stock : -1)}");
            // Non-authority peers never see fired, so they always play the release; the authority
            // skips it when interrupted before firing, and nothing plays while the machine is
            // being destroyed.
            if (!outer.destroying && (fired || !isAuthority))
            {
                KangVfx.AddOverlay(model, KangVfx.RewindAfterimage, 0.3f, true);       // the release — rewind, let go
                KangSfx.Play("Play_huntress_R_snipe_shoot", gameObject, attackSpeedStat);
                PlayCrossfade("Gesture, Additive", "Cast1Right", "FireGauntlet.playbackRate", 0.3f, 0.05f);
                if (Prune.muzzleFlash) EffectManager.SimpleMuzzleFlash(Prune.muzzleFlash, gameObject, "MuzzleRight", false);
                StartAimMode(2f, false);
                GetComponent<KangSeq>()?.Play("ForegoneStep");
            }
            // Undone whether or not the bolt fired, matching the increments in OnEnter.
            if (model) model.invisibilityCount--;
            if (hurtboxes) hurtboxes.hurtBoxesDeactivatorCounter--;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order must match the read order in OnDeserialize.
            writer.Write(start);
            writer.Write(dir);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            start = reader.ReadVector3();
            dir = reader.ReadVector3();
        }
    }
}
