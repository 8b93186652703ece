using EntityStates;
using RoR2;
using UnityEngine.Networking;

namespace KangMod
{
    // The special skill. The server applies the Foreseen buff; the state
    // plays a short gesture and returns to main after 0.3s.
    public class ForeseenCast : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Gesture, Additive", "FireWall");
            // The server alone applies the buff. The state's own timing does not shorten it.
            if (NetworkServer.active) characterBody.AddTimedBuff(Foreknowledge.Foreseen, Foreknowledge.UltDuration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The authority ends the state after 0.3s.
            if (isAuthority && fixedAge >= 0.3f) outer.SetNextStateToMain();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
