// Stand-in for the host (Kinematic Character Controller): not the real library. Written from the mod's calls.
// It moves nothing by itself: the game's CharacterMotor moves the body and asks this motor
// whether a forced unground is still running.

using UnityEngine;

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        private float ungroundUntil = float.NegativeInfinity;
        private CapsuleCollider capsule;

        public Vector3 BaseVelocity { get; set; }
        public Vector3 TransientPosition => transform.position;

        // The body's capsule collider (found on the body when not set).
        public CapsuleCollider Capsule
        {
            get => capsule ? capsule : (capsule = GetComponent<CapsuleCollider>());
            set => capsule = value;
        }

        // The capsule's present dimensions, 0 when the body has none.
        public float CurrentCapsuleRadius => Capsule ? Capsule.radius : 0f;
        public float CurrentCapsuleHeight => Capsule ? Capsule.height : 0f;
        public float CurrentCapsuleYOffset => Capsule ? Capsule.center.y : 0f;

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleCollider c = Capsule;
            if (!c) return;
            c.radius = radius;
            c.height = Mathf.Max(height, radius * 2f);
            c.center = new Vector3(0f, yOffset, 0f);
        }

        // Seconds left of the last ForceUnground: while above zero the body must not snap to the ground.
        public float HostUngroundTimer => Mathf.Max(0f, ungroundUntil - Time.time);

        public void ForceUnground(float time = 0.1f) => ungroundUntil = Time.time + time;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}
