// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Movement and input: CharacterMotor (velocity, gravity, the ground), CharacterDirection, RigidbodyMotor, InputBankTest.

using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterMotor : UnityEngine.Networking.NetworkBehaviour
    {
        public Vector3 velocity;
        public Vector3 moveDirection;
        public Vector3 rootMotion;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool useGravity = true;
        public bool isFlying;
        public int jumpCount;
        public bool disableAirControlUntilCollision;
        public float walkSpeedPenaltyCoefficient = 1f;
        public bool isGrounded { get; private set; }

        const float GroundSkin = 0.05f;
        const float StepUp = 0.5f;
        const int WorldMask = 1 << HostHitGeometry.WorldLayer;

        KinematicCharacterMotor _motor;
        public KinematicCharacterMotor Motor => _motor ? _motor : (_motor = GetComponent<KinematicCharacterMotor>());

        CharacterBody _body;
        CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        public float walkSpeed => (body ? body.moveSpeed : 7f) * walkSpeedPenaltyCoefficient;

        // From the kinematic motor's capsule: the body's transform sits at the capsule centre.
        internal float HostHalfHeight => Motor && Motor.CurrentCapsuleHeight > 0f ? Motor.CurrentCapsuleHeight * 0.5f : 1f;
        internal float HostRadius => Motor && Motor.CurrentCapsuleRadius > 0f ? Motor.CurrentCapsuleRadius : 0.5f;

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            Vector3 dv = force / Mathf.Max(1f, mass);
            if (!alwaysApply && dv.sqrMagnitude < 0.0001f) return;
            if (isGrounded && dv.y > 0f)
            {
                isGrounded = false;
                if (Motor) Motor.ForceUnground(0.1f);
            }
            velocity += dv;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        /// <summary>
        /// The game's motor moves through the kinematic character controller with full capsule
        /// collision. This stub moves the transform itself: it only snaps the feet onto the world
        /// layer found by a downward ray, treats y = 0 as ground where that ray finds nothing, and
        /// never stops the body against walls.
        /// </summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;

            Vector3 move = moveDirection;
            if (!isFlying) move.y = 0f;
            Vector3 target = move * walkSpeed;
            float accel = (body ? body.acceleration : 80f) * dt;

            if (isFlying)
            {
                velocity = Vector3.MoveTowards(velocity, target, accel);
            }
            else
            {
                Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
                if (isGrounded) flat = Vector3.MoveTowards(flat, target, accel);
                else if (!disableAirControlUntilCollision) flat = Vector3.MoveTowards(flat, target, accel * airControl);
                velocity = new Vector3(flat.x, velocity.y, flat.z);
                if (useGravity && !isGrounded) velocity += Physics.gravity * dt;
                if (isGrounded && velocity.y < 0f) velocity.y = 0f;
            }

            Vector3 start = transform.position;
            Vector3 pos = start + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;

            float half = HostHalfHeight;
            float foot = pos.y - half;
            bool ungroundForced = Motor && Motor.HostUngroundTimer > 0f;
            bool wasGrounded = isGrounded;

            float groundY;
            bool hasGround = HostFindGround(pos, Mathf.Max(start.y, pos.y) - half + StepUp, out groundY);
            if (!hasGround && foot < 0f) { hasGround = true; groundY = 0f; }

            if (hasGround && foot <= groundY + GroundSkin && (!ungroundForced || foot < groundY) && (velocity.y <= 0f || foot < groundY))
            {
                pos.y = Mathf.Max(pos.y, groundY + half);
                if (ungroundForced && foot < groundY)
                {
                    // Pushed into the ground while forced off it: stay on top, keep falling state.
                    if (velocity.y < 0f) velocity.y = 0f;
                    isGrounded = false;
                }
                else
                {
                    if (velocity.y < 0f) velocity.y = 0f;
                    isGrounded = !isFlying;
                    if (isGrounded && !wasGrounded)
                    {
                        jumpCount = 0;
                        disableAirControlUntilCollision = false;
                    }
                }
            }
            else
            {
                isGrounded = false;
            }
            transform.position = pos;
        }

        // Ground under a point: the world layer below (from a step above the foot), or none.
        static bool HostFindGround(Vector3 pos, float fromY, out float groundY)
        {
            Vector3 origin = new Vector3(pos.x, fromY, pos.z);
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 1000f, WorldMask, QueryTriggerInteraction.Ignore))
            {
                groundY = hit.point.y;
                return true;
            }
            groundY = 0f;
            return false;
        }
    }

    public partial class CharacterDirection : UnityEngine.Networking.NetworkBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 720f;
        public float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                HostApply();
            }
        }

        void Start()
        {
            Transform t = targetTransform ? targetTransform : transform;
            Vector3 f = t.forward;
            if (f.x != 0f || f.z != 0f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }

        // Turns toward moveVector at turnSpeed degrees a second.
        void FixedUpdate()
        {
            Vector3 m = new Vector3(moveVector.x, 0f, moveVector.z);
            if (m.sqrMagnitude < 1e-6f) return;
            float want = Mathf.Atan2(m.x, m.z) * Mathf.Rad2Deg;
            yaw = Mathf.MoveTowardsAngle(yaw, want, turnSpeed * Time.fixedDeltaTime);
            HostApply();
        }

        void HostApply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    public partial class RigidbodyMotor : MonoBehaviour
    {
        public Vector3 moveVector;
        public Rigidbody rigid;

        CharacterBody _body;
        CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        void Awake() { if (!rigid) rigid = GetComponent<Rigidbody>(); }

        // Flying bodies move straight along moveVector at their move speed.
        void FixedUpdate()
        {
            // The rigid body is never pushed here: the stub moves the transform directly at move
            // speed. The game's motor drives the Rigidbody with forces instead.
            if (moveVector.sqrMagnitude < 1e-6f) return;
            Vector3 dir = moveVector.sqrMagnitude > 1f ? moveVector.normalized : moveVector;
            transform.position += dir * ((body ? body.moveSpeed : 7f) * Time.fixedDeltaTime);
        }
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        Vector3 _aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, activateEquipment, interact;

        CharacterBody _body;
        CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set { if (value.sqrMagnitude > 1e-8f) _aimDirection = value.normalized; }
        }

        public Vector3 aimOrigin => body ? body.aimOrigin : transform.position;

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
