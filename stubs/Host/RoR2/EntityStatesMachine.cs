// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// The state machines that run entity states on an object.

using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }
        public bool destroying { get; private set; }

        private void Awake()
        {
            // A copy of a prefab starts without the prefab's runtime state.
            state = null;
            nextState = null;
            destroying = false;
        }

        private void Start()
        {
            if (state != null) return;
            EntityState initial = nextState ?? EntityStateCatalog.InstantiateState(initialStateType.stateType)
                ?? EntityStateCatalog.InstantiateState(mainStateType.stateType) ?? new Idle();
            SetState(initial);
        }

        // Leaves the current state and enters newState now. Exceptions of either are logged.
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            EntityState old = state;
            if (old != null)
            {
                try { old.OnExit(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            state = newState;
            try { newState.OnEnter(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Applied at this machine's next FixedUpdate, before the state runs.
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType) ?? new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public bool HasPendingState() => nextState != null;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private void FixedUpdate()
        {
            if (state == null) Start();
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            state?.Update();
        }

        private void OnDestroy()
        {
            destroying = true;
            if (state == null) return;
            try { state.OnExit(); }
            catch (Exception e) { Debug.LogException(e); }
            state = null;
        }
    }

    public partial class NetworkStateMachine : UnityEngine.Networking.NetworkBehaviour
    {
        // The machines whose states are synced (no network here: only kept). The mod appends by reflection.
        private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();

        internal void HostSetMachines(EntityStateMachine[] machines) => stateMachines = machines ?? Array.Empty<EntityStateMachine>();
    }
}
