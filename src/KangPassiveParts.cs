using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    /// <summary>
    /// A passive's def in the KangPassive row: it only marks the choice and is never activated.
    /// </summary>
    public class KangPassiveSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill skillSlot) => false;
        public override bool CanExecute(GenericSkill skillSlot) => false;
    }

    /// <summary>
    /// On Kang's body: keeps the Dynasty count in step with his living variants on the server.
    /// </summary>
    public class KangPassiveController : MonoBehaviour
    {
        CharacterBody body;

        void Awake() => body = GetComponent<CharacterBody>();

        void FixedUpdate()
        {
            if (NetworkServer.active && body) KangPassives.UpdateDynastyServer(body);
        }
    }

    /// <summary>
    /// Temporal Strain's lock: entered through SetStateOnHurt as a custom state, so the duration
    /// arrives through SetCustomInfo. The body cannot act and counts as frozen, so the game
    /// executes it below 30% health.
    /// </summary>
    public class StrainLockState : BaseState, SetStateOnHurt.ICustomState
    {
        public static Material overlayMaterial;

        public float duration = KangPassives.StrainLockDuration;
        Animator modelAnimator;
        TemporaryOverlayInstance overlay;

        public void SetCustomInfo(SetStateOnHurt.CustomStateInfo info)
        {
            // A duration of zero or less keeps the default.
            if (info.duration > 0f) duration = info.duration;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            CharacterModel characterModel = model ? model.GetComponent<CharacterModel>() : null;
            if (characterModel && overlayMaterial)
            {
                overlay = TemporaryOverlayManager.AddOverlay(gameObject);
                overlay.duration = duration;
                overlay.originalMaterial = overlayMaterial;
                overlay.AddToCharacterModel(characterModel);
            }
            modelAnimator = GetModelAnimator();
            if (modelAnimator) modelAnimator.enabled = false;
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }
            if (characterDirection) characterDirection.moveVector = characterDirection.forward;
            if (healthComponent) healthComponent.isInFrozenState = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (modelAnimator) modelAnimator.enabled = true;
            KangVfx.RemoveOverlay(overlay);
            overlay = null;
            if (healthComponent) healthComponent.isInFrozenState = false;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(duration);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            duration = reader.ReadSingle();
        }
    }
}
