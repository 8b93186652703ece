// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// SetStateOnHurt: puts a body's state machine into frozen, stunned or a custom state.

using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class SetStateOnHurt : UnityEngine.Networking.NetworkBehaviour
    {
        public interface ICustomState { void SetCustomInfo(CustomStateInfo info); }

        public partial class CustomStateInfo
        {
            public float duration;
            public GameObject attacker;
            public GameObject inflictor;
        }

        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = System.Array.Empty<EntityStateMachine>();
        public bool canBeFrozen = true;
        public bool canBeStunned = true;
        public bool canBeHitStunned = true;

        void Awake()
        {
            if (!targetStateMachine) targetStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        public void SetFrozen(float duration)
        {
            if (!canBeFrozen || !targetStateMachine) return;
            if (targetStateMachine.SetInterruptState(new FrozenState { freezeDuration = duration }, InterruptPriority.Frozen))
                IdleOthers();
        }

        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine) return;
            if (targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun))
                IdleOthers();
        }

        // The state registered at stateIndex, given the info when it takes custom info.
        public void SetCustomState(EntityStateIndex stateIndex, InterruptPriority interruptPriority, CustomStateInfo info)
        {
            if (!targetStateMachine) return;
            EntityState state = EntityStateCatalog.InstantiateState(stateIndex);
            if (state == null) return;
            if (state is ICustomState custom) custom.SetCustomInfo(info ?? new CustomStateInfo());
            if (targetStateMachine.SetInterruptState(state, interruptPriority)) IdleOthers();
        }

        // Ends a frozen or stunned state early.
        public void Cleanse()
        {
            if (!targetStateMachine) return;
            EntityState current = targetStateMachine.state;
            if (current is FrozenState || current is StunState || current is ShockState)
                targetStateMachine.SetNextStateToMain();
        }

        void IdleOthers()
        {
            foreach (EntityStateMachine m in idleStateMachine)
                if (m && m != targetStateMachine) m.SetNextState(new Idle());
        }
    }
}
