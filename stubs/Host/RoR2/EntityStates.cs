// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Entity states: the state objects that EntityStateMachine enters, runs and leaves.

using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += GetDeltaTime(); }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { }
        public virtual void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        /// <summary>
        /// Always true in this stub. In the game it depends on whether this client has network
        /// authority over the object, so code guarded by it runs here even where the game would
        /// skip it.
        /// </summary>
        protected bool isAuthority => true;

        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected Rigidbody rigidbody => GetComponent<Rigidbody>();
        protected RigidbodyMotor rigidbodyMotor => GetComponent<RigidbodyMotor>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();
        protected TeamComponent teamComponent => GetComponent<TeamComponent>();

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        protected bool TryGetComponent<T>(out T component) where T : Component
        {
            component = GetComponent<T>();
            return component;
        }

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        protected float GetDeltaTime() => Time.deltaTime;

        protected TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;

        protected Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        protected ChildLocator GetModelChildLocator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        protected Transform FindModelChild(string childName)
        {
            ChildLocator locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }

        protected void PlayAnimation(string layerName, string animationStateName)
            => PlayAnimationOnAnimator(GetModelAnimator(), layerName, animationStateName, null, 0f);

        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f)
            => PlayAnimationOnAnimator(GetModelAnimator(), layerName, animationStateName, playbackRateParam, duration);

        /// <summary>
        /// crossfadeDuration is ignored here and only the target state is recorded. The game
        /// crossfades into the state over that time.
        /// </summary>
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
            => PlayAnimationOnAnimator(GetModelAnimator(), layerName, animationStateName, null, 0f);

        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
            => PlayAnimationOnAnimator(GetModelAnimator(), layerName, animationStateName, playbackRateParam, duration);

        // No animation runs on the stand-in: the animator only records what each layer was told to play.
        protected static void PlayAnimationOnAnimator(Animator animator, string layerName, string animationStateName, string playbackRateParam, float duration)
        {
            if (!animator) return;
            animator.HostLayerStates[layerName] = animationStateName;
            // The rate is stored as 1 / duration, as if every clip lasted one second. The game
            // plays the state, reads the clip's length and sets the rate to length / duration, so
            // the values here differ for any clip that is not one second long. For example, a
            // duration of 0.5 gives 2 here.
            if (!string.IsNullOrEmpty(playbackRateParam))
                animator.HostFloats[playbackRateParam] = duration > 0f ? 1f / duration : 1f;
        }

        protected Ray GetAimRay()
        {
            if (inputBank) return inputBank.GetAimRay();
            return transform ? new Ray(transform.position, transform.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        protected void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);

        // Turns the body to face the aim, flattened on the ground plane.
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            // duration and snap are ignored here: the turn is always immediate and no aim timer
            // starts. In the game the body's aim timer is set for duration, and the facing snaps
            // at once only when snap is true.
            CharacterDirection direction = characterDirection;
            if (!direction) return;
            Vector3 flat = aimRay.direction;
            flat.y = 0f;
            if (flat.sqrMagnitude > 1e-6f) direction.forward = flat.normalized;
        }

        // Camera kick; there is no camera on the stand-in.
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public partial class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat;
        protected float critStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }

        protected bool isGrounded => characterMotor && characterMotor.isGrounded;

        protected bool RollCrit() => UnityEngine.Random.value * 100f < (characterBody ? characterBody.crit : critStat);

        protected void SmallHop(CharacterMotor motor, float hopVelocity)
        {
            if (!motor) return;
            motor.Motor.ForceUnground();
            Vector3 v = motor.velocity;
            v.y = hopVelocity;
            motor.velocity = v;
        }
    }

    public partial class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        // True while the input button of the slot that started this state is held.
        protected bool IsKeyDownAuthority()
        {
            InputBankTest bank = inputBank;
            SkillLocator locator = skillLocator;
            if (!bank || !locator || !activatorSkillSlot) return false;
            switch (locator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return bank.skill1.down;
                case SkillSlot.Secondary: return bank.skill2.down;
                case SkillSlot.Utility: return bank.skill3.down;
                case SkillSlot.Special: return bank.skill4.down;
                default: return false;
            }
        }

        protected DamageSource GetSkillDamageSource()
        {
            SkillLocator locator = skillLocator;
            switch (locator && activatorSkillSlot ? locator.FindSkillSlot(activatorSkillSlot) : SkillSlot.None)
            {
                case SkillSlot.Secondary: return DamageSource.Secondary;
                case SkillSlot.Utility: return DamageSource.Utility;
                case SkillSlot.Special: return DamageSource.Special;
                default: return DamageSource.Primary;
            }
        }
    }

    // The main state of the "Body" machine: reads the input bank each step, moves, jumps and
    // performs the skills whose buttons are held.
    public partial class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest bank = inputBank;
            if (!isAuthority || !bank) return;

            Vector3 move = bank.moveVector;
            if (characterMotor) characterMotor.moveDirection = move;
            if (characterDirection) characterDirection.moveVector = move;

            // Sprint starts on a press of the sprint button and stops when the body stops moving.
            CharacterBody body = characterBody;
            if (body)
            {
                if (bank.sprint.justPressed && move.sqrMagnitude > 0.01f) body.isSprinting = true;
                else if (move.sqrMagnitude <= 0.01f) body.isSprinting = false;
            }

            if (bank.jump.justPressed) TryPerformJump(0f, 0f);

            SkillLocator locator = skillLocator;
            if (!locator) return;
            PerformSkill(locator.primary, bank.skill1);
            PerformSkill(locator.secondary, bank.skill2);
            PerformSkill(locator.utility, bank.skill3);
            PerformSkill(locator.special, bank.skill4);
        }

        static void PerformSkill(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef || !button.down) return;
            if (skill.skillDef.mustKeyPress && !button.justPressed) return;
            skill.ExecuteIfReady();
        }

        // A ground or air jump while jumps are left: vertical speed becomes the body's jump power.
        protected virtual bool TryPerformJump(float horizontalBonus, float verticalBonus)
        {
            CharacterMotor motor = characterMotor;
            CharacterBody body = characterBody;
            if (!motor || !body || motor.jumpCount >= body.maxJumpCount) return false;
            Vector3 move = inputBank ? inputBank.moveVector : Vector3.zero;
            Vector3 v = motor.velocity;
            if (horizontalBonus != 0f && move.sqrMagnitude > 0f)
            {
                Vector3 push = move.normalized * (body.moveSpeed * (1f + horizontalBonus));
                v.x = push.x;
                v.z = push.z;
            }
            v.y = body.jumpPower + verticalBonus;
            motor.velocity = v;
            motor.Motor.ForceUnground();
            motor.jumpCount++;
            body.TriggerJumpEventGlobally();
            return true;
        }
    }

    public partial class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    // Holds the body still for its duration, then returns the machine to its main state.
    public abstract partial class HostTimedHoldState : BaseState
    {
        protected abstract float HostDuration { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= HostDuration) outer.SetNextStateToMain();
        }
    }

    // A monster's arrival: 2 s before it moves or attacks.
    public partial class HostMonsterSpawnState : HostTimedHoldState
    {
        protected override float HostDuration => 2f;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public partial class FrozenState : HostTimedHoldState
    {
        public float freezeDuration = 2f;
        protected override float HostDuration => freezeDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            if (healthComponent) healthComponent.isInFrozenState = true;
        }

        public override void OnExit()
        {
            if (healthComponent) healthComponent.isInFrozenState = false;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public partial class StunState : HostTimedHoldState
    {
        public float stunDuration = 1f;
        protected override float HostDuration => stunDuration;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }

    public partial class ShockState : HostTimedHoldState
    {
        public float shockDuration = 5f;
        protected override float HostDuration => shockDuration;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }

    public partial class HurtState : HostTimedHoldState
    {
        public float duration = 0.3f;
        protected override float HostDuration => duration;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }

    public partial struct SerializableEntityStateType
    {
        private Type type;
        private string name;

        public SerializableEntityStateType(Type stateType)
        {
            type = stateType;
            name = stateType != null ? stateType.AssemblyQualifiedName : "";
        }

        public SerializableEntityStateType(string typeName)
        {
            type = null;
            name = typeName ?? "";
        }

        public Type stateType
        {
            get
            {
                if (type == null && !string.IsNullOrEmpty(name)) type = EntityStateCatalog.HostFindType(name);
                return type != null && typeof(EntityState).IsAssignableFrom(type) ? type : null;
            }
            set { type = value; name = value != null ? value.AssemblyQualifiedName : ""; }
        }

        public string typeName
        {
            get => name ?? "";
            set { name = value ?? ""; type = null; }
        }
    }

    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }
}

namespace EntityStates.Mage
{
    // The Mage's "Body" main state: holding jump while falling lights the jetpack on the "Jet" machine.
    public partial class MageCharacterMain : EntityStates.GenericCharacterMain
    {
        private EntityStateMachine jetpackStateMachine;

        public override void OnEnter()
        {
            base.OnEnter();
            jetpackStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Jet");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !jetpackStateMachine || !inputBank || !characterMotor) return;
            bool hover = inputBank.jump.down && !characterMotor.isGrounded && characterMotor.velocity.y < 0f;
            if (hover && !(jetpackStateMachine.state is JetpackOn) && !jetpackStateMachine.HasPendingState()) jetpackStateMachine.SetNextState(new JetpackOn());
        }
    }

    // Hover: the fall is held to a slow sink while jump is held in the air; the model's "JetOn"
    // child is shown while it lasts.
    public partial class JetpackOn : EntityStates.BaseState
    {
        public static float hoverVelocity = -1f;
        public static float hoverAcceleration = 60f;
        Transform jetOn;

        public override void OnEnter()
        {
            base.OnEnter();
            jetOn = FindModelChild("JetOn");
            if (jetOn) jetOn.gameObject.SetActive(true);
        }

        public override void OnExit()
        {
            if (jetOn) jetOn.gameObject.SetActive(false);
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            CharacterMotor motor = characterMotor;
            if (!motor) { outer.SetNextStateToMain(); return; }
            Vector3 v = motor.velocity;
            if (v.y < hoverVelocity) v.y = Mathf.MoveTowards(v.y, hoverVelocity, hoverAcceleration * GetDeltaTime());
            motor.velocity = v;
            if (!inputBank || !inputBank.jump.down || motor.isGrounded) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}

namespace EntityStates.GummyClone
{
    // A summoned clone's short arrival: it stands still for a moment, then walks.
    public partial class GummyCloneSpawnState : EntityStates.HostTimedHoldState
    {
        public static float duration = 1f;
        protected override float HostDuration => duration;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace UnityEngine
{
    public partial class Animator
    {
        public readonly System.Collections.Generic.Dictionary<string, string> HostLayerStates = new System.Collections.Generic.Dictionary<string, string>();
        public readonly System.Collections.Generic.Dictionary<string, float> HostFloats = new System.Collections.Generic.Dictionary<string, float>();
    }
}
