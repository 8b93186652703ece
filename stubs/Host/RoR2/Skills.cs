// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Skill definitions and families.

using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool resetCooldownTimerOnUse;
        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool mustKeyPress;
        public bool attackSpeedBuffsRestockSpeed;
        public bool hideStockCount;
        public bool hideCooldown;
        public int skillIndex { get; set; } = -1;

        public class BaseSkillInstanceData { }

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        // Enters the activation state on the slot's machine, then pays the stock.
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            EntityState state = InstantiateNextState(skillSlot);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            if (machine && state != null) machine.SetInterruptState(state, interruptPriority);
            CharacterBody body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            // This stub raises only the body's authority event, with no authority check. Nothing
            // here reads isCombatSkill, unlike the game, whose body also resets its out-of-combat
            // timer when a combat skill activates.
            if (body) body.HostOnSkillActivated(skillSlot);
        }

        /// <summary>
        /// Empty in this stub. In the game, SkillDef runs the slot's recharge from this method and
        /// skips it while beginSkillCooldownOnSkillEnd holds the activation state. Here
        /// GenericSkill.FixedUpdate does that itself, so an override that never calls base still
        /// recharges.
        /// </summary>
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) { }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
            => EntityStateCatalog.InstantiateState(activationState.stateType);

        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;
    }

    public partial class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;
        public bool resetStepsOnIdle = true;

        public class InstanceData : BaseSkillInstanceData
        {
            public int step;
            public float sinceLastUse;
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = base.InstantiateNextState(skillSlot);
            InstanceData data = skillSlot.skillInstanceData as InstanceData;
            if (data == null) return state;
            if (state is IStepSetter setter) setter.SetStep(data.step);
            data.step = stepCount > 0 ? (data.step + 1) % stepCount : 0;
            data.sinceLastUse = 0f;
            return state;
        }

        // Steps fall back to the first when the slot sits unused past the grace time.
        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
            if (!(skillSlot.skillInstanceData is InstanceData data)) return;
            EntityStateMachine machine = skillSlot.stateMachine;
            bool idle = !machine || machine.state == null || machine.state.GetType() != activationState.stateType;
            if (!idle) { data.sinceLastUse = 0f; return; }
            data.sinceLastUse += deltaTime;
            if (resetStepsOnIdle && data.sinceLastUse > stepGraceDuration) data.step = 0;
        }
    }

    public partial class SkillFamily : ScriptableObject
    {
        public partial struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public int catalogIndex { get; set; } = -1;

        public SkillDef defaultSkillDef
            => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public partial class CharacterBody
    {
        // Raised when a skill slot of this body executes (stand-in; the game does this inside the body).
        internal void HostOnSkillActivated(GenericSkill skill) => onSkillActivatedAuthority?.Invoke(skill);
    }
}
