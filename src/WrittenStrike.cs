using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    // Strikes the targets it was handed, in order, as its own cast. The aim is already the player's;
    // this state never asks for one.
    public class WrittenStrike : BaseSkillState
    {
        internal List<HurtBox> targets;
        internal float startAngle;
        private int index;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            targets ??= new List<HurtBox>();
            // Fifty milliseconds a mark, floored so a few targets still read as a performance rather
            // than a twitch. Attack speed shortens the floor.
            duration = Mathf.Max(Written.MinDuration / attackSpeedStat, targets.Count * Written.StrikeInterval);
            // Duration worked example: 10 marks at attack speed 1 give max(0.3, 0.5) = 0.5 s; 3
            // marks give max(0.3, 0.15) = 0.3 s.
            KangSfx.Play("Play_imp_overlord_teleport_start", gameObject);
            PlayAnimation("Gesture Right, Additive", "FireGauntletRight", "FireGauntlet.playbackRate", duration);
            var seq = GetComponent<KangSeq>();
            if (seq) seq.Play("WrittenRelease", attackSpeedStat);
            characterBody.SetAimTimer(2f);
        }

        public override void FixedUpdate()
        {
            // Strike i falls due at i × 0.05 s. The loop catches up on every strike already due,
            // so a long frame never skips one. Only the authority ends the state, and only once
            // every strike has landed and the full duration has passed.
            base.FixedUpdate();
            while (index < targets.Count && fixedAge >= index * Written.StrikeInterval) Strike(targets[index], index++);
            if (isAuthority && index >= targets.Count && fixedAge >= duration) outer.SetNextStateToMain();
        }

        // A cancel mid-performance lands the strikes already owed rather than silently dropping them.
        public override void OnExit()
        {
            // Only non-authority copies land the remainder here, and they get only the ghost,
            // tracer and sound because Strike returns before the bullet. Skipped while the state
            // machine is being destroyed.
            while (!isAuthority && !outer.destroying && targets != null && index < targets.Count)
                Strike(targets[index], index++);
            base.OnExit();
        }

        // The mark is reached before it is struck; the blow lands where she already is, through cover,
        // wall and angle, and restores nothing.
        private void Strike(HurtBox hb, int i)
        {
            if (!hb || !hb.healthComponent || !hb.healthComponent.alive) return;
            var hc = hb.healthComponent;
            var body = hc.body;
            var core = hb.transform.position;

            // Where the strike originates, and where the body appears to be coming from.
            var dir = Quaternion.AngleAxis(startAngle + i * 137.5f, Vector3.up) * Vector3.forward;
            // Successive strikes step 137.5° round the mark: strike 0 at startAngle, 1 at +137.5°,
            // 2 at +275°. startAngle is serialized, so every machine places the ghosts alike. The
            // ghost stands 3 m beyond the body's radius and half a metre up.
            var from = core + dir * (Written.StrikeDistance + (body ? body.radius : 0f)) + Vector3.up * 0.5f;

            Ghost(from, core);

            if (KangVfx.TemporalTracer)
                EffectManager.SpawnEffect(KangVfx.TemporalTracer,
                    new EffectData { origin = core, start = from }, false);
            KangSfx.Play("Play_imp_attack_blink", hc.gameObject);
            // Only the authority fires the bullet; other machines stop after the visuals and
            // sound.
            if (!isAuthority) return;

            // A bullet ray from the ghost to the victim only: filterCallback lets it hit that one
            // target and nothing else.
            var bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = from,
                aimVector = (core - from).normalized,
                maxDistance = Vector3.Distance(from, core) + 2f,
                radius = 0.3f,
                smartCollision = true,
                hitMask = LayerIndex.entityPrecise.mask,
                damage = damageStat * Written.DamageCoefficient,
                procCoefficient = Written.ProcCoefficient,
                force = Written.Force,
                isCrit = (body && body.HasBuff(AltVolley.Conquered)) || RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                allowTrajectoryAimAssist = false,
                damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Primary },
                hitEffectPrefab = KangVfx.TemporalImpact,
                filterCallback = (BulletAttack b, ref BulletAttack.BulletHit h) => h.hitHurtBox && h.hitHurtBox.healthComponent == hc
            };
            // The ray reaches 2 m past the core. It is always a crit on a body carrying
            // AltVolley.Conquered, and otherwise the usual roll.
            bullet.Fire();
        }

        // The body that was there when the mark was laid, held still and turned to face its mark.
        private void Ghost(Vector3 from, Vector3 core)
        {
            var model = GetModelTransform();
            var ghost = KangVfx.SpawnAfterimage(model ? model.GetComponent<CharacterModel>() : null, null, 1, Written.GhostDuration);
            if (!ghost) return;
            var flat = core - from;
            flat.y = 0f;
            var fwd = model.forward;
            fwd.y = 0f;
            // The yaw-only turn from the model's current facing to the ghost-to-mark direction;
            // both vectors are flattened first.
            var look = Util.QuaternionSafeLookRotation(flat) * Quaternion.Inverse(Util.QuaternionSafeLookRotation(fwd));
            ghost.transform.SetPositionAndRotation(from - look * characterBody.aimOrigin, look);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(startAngle);
            // The count goes as a single byte. OnDeserialize must read in this order: angle,
            // count, then one reference per target.
            writer.Write((byte)targets.Count);
            foreach (var hb in targets) writer.Write(HurtBoxReference.FromHurtBox(hb));
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            startAngle = reader.ReadSingle();
            int n = reader.ReadByte();
            // Entries may fail to resolve; Strike skips any that are missing or dead.
            targets = new List<HurtBox>(n);
            for (int i = 0; i < n; i++) targets.Add(reader.ReadHurtBoxReference().ResolveHurtBox());
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
