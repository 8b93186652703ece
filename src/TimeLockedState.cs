/*
 * Implements a freeze-like custom hurt state and the server-side entry points that apply it. Init
 * registers the state, tints the ghost overlay, builds the TimeLocked buff and starts
 * TimeLockBacklash; it is guarded so repeat calls do nothing. Apply is the usual entry point.
 * TryLock pushes this state through the victim's SetStateOnHurt, which hands the duration and
 * attacker to SetCustomInfo, and victims that cannot be locked get a slow instead. While the state
 * is active it halts the animator, velocity and movement and flags the health component as frozen,
 * then undoes all of this on exit.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace KangMod
{
    public class TimeLockedState : BaseState, SetStateOnHurt.ICustomState
    {
        public const float DefaultDuration = 2.5f;

        public static Material overlayMaterial;
        public static GameObject lockEffectPrefab;
        public static BuffDef lockedBuff;

        private static bool initialized;
        private static EntityStateIndex stateIndex = EntityStateIndex.Invalid;

        /// <summary>
        /// This default is used when SetCustomInfo receives no positive duration.
        /// </summary>
        public float lockDuration = DefaultDuration;
        public GameObject attacker;

        private Animator modelAnimator;
        private TemporaryOverlayInstance overlay;

        public static void Init()
        {
            if (initialized) return;
            initialized = true;

            ContentAddition.AddEntityState(typeof(TimeLockedState), out _);

            // If the material fails to load, overlayMaterial stays null and OnEnter skips the
            // overlay.
            var overlay = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGhostEffect.mat").WaitForCompletion();
            overlayMaterial = overlay
                ? AltTimeLock.RecolorMaterial(overlay, AltTimeLock.ChronoTint)
                : null;

            // KangVfx.Init runs before ChronoBlast is read for the lock effect.
            KangVfx.Init();
            lockEffectPrefab = KangVfx.ChronoBlast;

            var nullified = Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/Nullifier/bdNullified.asset")
                .WaitForCompletion();

            lockedBuff = ScriptableObject.CreateInstance<BuffDef>();
            lockedBuff.name = "bdKangTimeLocked";
            lockedBuff.iconSprite = nullified ? nullified.iconSprite : null;
            lockedBuff.buffColor = AltTimeLock.ChronoTint;
            lockedBuff.canStack = false;
            lockedBuff.isDebuff = true;
            lockedBuff.flags = BuffDef.Flags.ExcludeFromNoxiousThorns;
            ContentAddition.AddBuffDef(lockedBuff);

            TimeLockBacklash.Init();
        }

        public static EntityStateIndex StateIndex
        {
            get
            {
                // The index is looked up on first read and cached. An Invalid result is not kept
                // and is retried on the next read.
                if (stateIndex == EntityStateIndex.Invalid)
                    stateIndex = EntityStateCatalog.GetStateIndex(typeof(TimeLockedState));
                return stateIndex;
            }
        }

        // Champions and bosses are immune.
        public static bool CanLock(CharacterBody victim)
        {
            // A missing victim returns false. Beyond excluding champions and bosses, the victim
            // needs a SetStateOnHurt that can be frozen and has a target state machine.
            if (!victim || victim.isChampion || victim.isBoss)
                return false;
            var setStateOnHurt = victim.GetComponent<SetStateOnHurt>();
            return setStateOnHurt
                && setStateOnHurt.canBeFrozen
                && setStateOnHurt.targetStateMachine;
        }

        // Locks via SetStateOnHurt; requires canBeFrozen.
        public static bool TryLock(CharacterBody victim, GameObject attacker, float duration)
        {
            if (!NetworkServer.active || !CanLock(victim) || StateIndex == EntityStateIndex.Invalid)
                return false;

            var setStateOnHurt = victim.GetComponent<SetStateOnHurt>();
            // The lock is refused when the victim's current state cannot be interrupted at Death
            // priority.
            if (!setStateOnHurt.targetStateMachine.CanInterruptState(InterruptPriority.Death))
                return false;

            var info = new SetStateOnHurt.CustomStateInfo
            {
                duration = duration,
                attacker = attacker,
            };

            // The custom state info carries the duration and attacker into SetCustomInfo on the
            // new state.
            setStateOnHurt.SetCustomState(StateIndex, InterruptPriority.Death, info);
            return true;
        }

        // Falls back to a heavy slow when the state cannot be entered. The lock buff is our own — the vanilla
        // Nullified buff is NOT applied.
        // backlashFraction > 0 also starts TimeLockBacklash.
        public static bool Apply(CharacterBody victim, GameObject attacker, float duration,
            float backlashFraction = 0f, DamageInfo excludeFromBacklash = null)
        {
            // Runs only on the server. Missing or dead victims get no buff, and the call returns
            // false.
            if (!NetworkServer.active || !victim || !victim.healthComponent || !victim.healthComponent.alive)
                return false;

            bool locked = TryLock(victim, attacker, duration);
            // For example, a boss cannot be locked, so it gets Slow60 for the full duration
            // instead, plus the lock buff below, and the call returns false.
            if (!locked && RoR2Content.Buffs.Slow60)
                victim.AddTimedBuff(RoR2Content.Buffs.Slow60, duration);

            if (lockedBuff)
                victim.AddTimedBuff(lockedBuff, duration);

            // Backlash starts whether or not the lock took hold. excludeFromBacklash is passed
            // through unchanged.
            if (backlashFraction > 0f)
                TimeLockBacklash.Begin(victim, attacker, duration, backlashFraction, excludeFromBacklash);

            return locked;
        }

        public void SetCustomInfo(SetStateOnHurt.CustomStateInfo info)
        {
            // A zero or negative duration leaves lockDuration as it is, 2.5 s by default.
            if (info.duration > 0f)
                lockDuration = info.duration;
            attacker = info.attacker;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            var model = GetModelTransform();
            if (model && overlayMaterial)
            {
                var characterModel = model.GetComponent<CharacterModel>();
                if (characterModel)
                {
                    overlay = TemporaryOverlayManager.AddOverlay(gameObject);
                    // The overlay lasts lockDuration, the same span as the state.
                    overlay.duration = lockDuration;
                    overlay.originalMaterial = overlayMaterial;
                    overlay.AddToCharacterModel(characterModel);
                }
            }

            modelAnimator = GetModelAnimator();
            // Disabling the animator holds the current pose until OnExit re-enables it.
            if (modelAnimator)
                modelAnimator.enabled = false;

            SpawnLockEffect();

            // Kinematic bodies are left alone. Other bodies lose their velocity and motor input so
            // they stop in place.
            if (rigidbody && !rigidbody.isKinematic)
            {
                rigidbody.velocity = Vector3.zero;
                if (rigidbodyMotor)
                    rigidbodyMotor.moveVector = Vector3.zero;
            }

            // The health component is marked frozen for the state's span, and OnExit clears the
            // flag.
            healthComponent.isInFrozenState = true;

            if (characterDirection)
                characterDirection.moveVector = characterDirection.forward;
        }

        public override void OnExit()
        {
            if (modelAnimator)
                modelAnimator.enabled = true;

            if (overlay != null)
            {
                // An overlay still registered with the manager is removed by its index; otherwise
                // it is destroyed directly.
                if (overlay.managerIndex >= 0)
                    TemporaryOverlayManager.RemoveOverlay(overlay.managerIndex);
                else
                    overlay.Destroy();
                overlay = null;
            }

            // The lock effect plays again on exit, so it marks both the start and the end of the
            // lock.
            SpawnLockEffect();

            healthComponent.isInFrozenState = false;
            base.OnExit();
        }

        private void SpawnLockEffect()
        {
            if (!lockEffectPrefab || !characterBody)
                return;

            // transmit is false, so each instance that runs the state spawns this effect locally.
            EffectManager.SpawnEffect(lockEffectPrefab, new EffectData
            {
                origin = characterBody.corePosition,
                scale = characterBody.radius,
            }, transmit: false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Only the authority ends the lock, once lockDuration has passed.
            if (isAuthority && fixedAge >= lockDuration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Death priority means only interrupts at that level can end the lock early.
            return InterruptPriority.Death;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // lockDuration is written so remote copies use the duration set by SetCustomInfo
            // rather than the default.
            writer.Write(lockDuration);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            lockDuration = reader.ReadSingle();
        }
    }
}
