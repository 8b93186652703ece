// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Projectiles: fired as live copies of their prefab; they fly, and their controller sweeps the
// path travelled each fixed step for hurt boxes of other teams and the world.

using System.Collections.Generic;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public partial class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
}

namespace RoR2.Projectile
{
    // What a projectile touched: a hurt box (hurtBox set) or the world.
    internal struct HostProjectileImpact
    {
        public HurtBox hurtBox;
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
    }

    internal interface IHostProjectileImpact
    {
        void HostOnImpact(HostProjectileImpact impact);
    }

    public partial class ProjectileController : MonoBehaviour
    {
        // Radius of the swept sphere when the projectile has no sphere collider of its own.
        public const float HostDefaultRadius = 0.5f;

        public GameObject owner;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public bool cannotBeDeleted;
        public bool allowPrediction = true;
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public string startSound;
        private LoopSoundDef flightSoundLoop;

        TeamFilter _teamFilter;
        Vector3 lastPosition;
        bool swept;
        bool touchedWorld;
        readonly HashSet<HealthComponent> touched = new HashSet<HealthComponent>();

        public TeamFilter teamFilter => _teamFilter ? _teamFilter : (_teamFilter = GetComponent<TeamFilter>() ?? gameObject.AddComponent<TeamFilter>());

        void Awake()
        {
            if (!GetComponent<TeamFilter>()) gameObject.AddComponent<TeamFilter>();
        }

        void OnEnable() => InstanceTracker.Add(this);
        void OnDisable() => InstanceTracker.Remove(this);

        void Start()
        {
            if (teamFilter.teamIndex == TeamIndex.None && owner) teamFilter.teamIndex = TeamComponent.GetObjectTeam(owner);
            lastPosition = transform.position;
            swept = true;
        }

        float HostRadius()
        {
            SphereCollider sphere = GetComponent<SphereCollider>();
            return sphere && sphere.radius > 0f ? sphere.radius : HostDefaultRadius;
        }

        /// <summary>
        /// Hits are found here by sweeping a sphere along the distance moved since the last fixed
        /// step, against live hurt boxes and the world layer, taking each health component at most
        /// once and the world once; the game's controller takes its hits from Unity collision and
        /// trigger messages on the projectile's colliders instead.
        /// </summary>
        void FixedUpdate()
        {
            Vector3 now = transform.position;
            if (!swept) { lastPosition = now; swept = true; }
            ProjectileStickOnImpact stick = GetComponent<ProjectileStickOnImpact>();
            if (stick && stick.stuck) { lastPosition = now; return; }

            Vector3 path = now - lastPosition;
            float length = path.magnitude;
            Vector3 direction = length > 1e-5f ? path / length : transform.forward;
            float radius = HostRadius();
            bool found = false;
            var impact = new HostProjectileImpact();
            float best = float.PositiveInfinity;

            GameObject ownerObject = owner;
            foreach (HurtBox hb in HostHitGeometry.LiveHurtBoxes())
            {
                HealthComponent hc = hb.healthComponent;
                if (touched.Contains(hc) || (ownerObject && hc.gameObject == ownerObject)) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(hc, teamFilter.teamIndex)) continue;
                Vector3 center = hb.transform.position;
                if (!HostHitGeometry.SweepSphere(lastPosition, direction, length, radius, center, HostHitGeometry.Radius(hb), out float d)) continue;
                if (d >= best) continue;
                best = d;
                Vector3 point = lastPosition + direction * d;
                Vector3 normal = point - center;
                impact = new HostProjectileImpact
                {
                    hurtBox = hb,
                    collider = hb.collider,
                    point = point,
                    normal = normal.sqrMagnitude > 0f ? normal.normalized : -direction,
                };
                found = true;
            }
            if (!touchedWorld)
            {
                int world = 1 << HostHitGeometry.WorldLayer;
                if (length > 1e-5f && Physics.SphereCast(lastPosition, radius, direction, out RaycastHit wh, length + 0.05f, world, QueryTriggerInteraction.Ignore))
                {
                    if (wh.distance < best)
                    {
                        impact = new HostProjectileImpact { collider = wh.collider, point = wh.point, normal = wh.normal };
                        found = true;
                    }
                }
                else if (!found && Physics.CheckSphere(now, radius + 0.05f, world, QueryTriggerInteraction.Ignore))
                {
                    impact = new HostProjectileImpact { collider = Physics.HostGround, point = now - Vector3.up * radius, normal = Vector3.up };
                    found = true;
                }
            }
            lastPosition = now;
            if (!found) return;
            if (impact.hurtBox) touched.Add(impact.hurtBox.healthComponent);
            else touchedWorld = true;
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
                if (b && b.enabled && b is IHostProjectileImpact receiver) receiver.HostOnImpact(impact);
            lastPosition = transform.position;
        }
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public partial class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    // Flies along its forward at desiredForwardSpeed: through its Rigidbody when it has one (the
    // engine's physics then moves it and applies gravity if useGravity), else by moving itself.
    // It is destroyed when lifetime runs out.
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool updateAfterFiring;
        public bool oscillate;

        float age;
        Vector3 velocity;

        internal Vector3 HostVelocity
        {
            get
            {
                Rigidbody rb = GetComponent<Rigidbody>();
                return rb ? rb.velocity : velocity;
            }
            set
            {
                Rigidbody rb = GetComponent<Rigidbody>();
                if (rb) rb.velocity = value;
                else velocity = value;
            }
        }

        void Start()
        {
            HostVelocity = transform.forward * desiredForwardSpeed;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            age += dt;
            if (lifetime > 0f && age >= lifetime)
            {
                Destroy(gameObject);
                return;
            }
            ProjectileStickOnImpact stick = GetComponent<ProjectileStickOnImpact>();
            if (stick && stick.stuck) return;
            if (updateAfterFiring) HostVelocity = transform.forward * desiredForwardSpeed;
            if (!GetComponent<Rigidbody>()) transform.position += velocity * dt;
        }
    }

    public partial class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager _instance;

        public static ProjectileManager instance
        {
            get
            {
                if (!_instance) _instance = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                return _instance;
            }
        }

        /// <summary>
        /// This only instantiates the prefab on this machine and copies the fields shown. The
        /// game's manager fires through the server and spawns the projectile on the network, and
        /// sends a request to the server when called on a client.
        /// </summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            GameObject prefab = fireProjectileInfo.projectilePrefab;
            if (!prefab) return;
            GameObject go = Instantiate(prefab, fireProjectileInfo.position, fireProjectileInfo.rotation);

            ProjectileController controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = fireProjectileInfo.owner;
                controller.teamFilter.teamIndex = TeamComponent.GetObjectTeam(fireProjectileInfo.owner);
            }

            ProjectileDamage damage = go.GetComponent<ProjectileDamage>();
            if (!damage) damage = go.AddComponent<ProjectileDamage>();
            damage.damage = fireProjectileInfo.damage;
            damage.force = fireProjectileInfo.force;
            damage.crit = fireProjectileInfo.crit;
            damage.damageColorIndex = fireProjectileInfo.damageColorIndex;
            if (fireProjectileInfo.damageTypeOverride.HasValue) damage.damageType = fireProjectileInfo.damageTypeOverride.Value;

            if (fireProjectileInfo.target)
            {
                ProjectileTargetComponent target = go.GetComponent<ProjectileTargetComponent>();
                if (target) target.target = fireProjectileInfo.target.transform;
            }

            if (fireProjectileInfo.HostUseSpeedOverride)
            {
                ProjectileSimple simple = go.GetComponent<ProjectileSimple>();
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (simple) simple.desiredForwardSpeed = fireProjectileInfo.speedOverride;
                else if (rb) rb.velocity = go.transform.forward * fireProjectileInfo.speedOverride;
            }
        }
    }

    public partial struct FireProjectileInfo
    {
        float _speedOverride;

        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;

        // Set when speedOverride was given.
        public bool HostUseSpeedOverride { get; private set; }

        public float speedOverride
        {
            get => _speedOverride;
            set { _speedOverride = value; HostUseSpeedOverride = true; }
        }
    }
}
