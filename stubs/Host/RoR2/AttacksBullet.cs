// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// BulletAttack: rays (or spheres of `radius`) against hurt-box spheres and the world.

using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public partial struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            // The body hit; null for the world.
            public GameObject entityObject;
            public bool isSniperHit;
            // The layer of what was hit (world 11, hurt boxes 22): the stopper mask is tested on it.
            public int HostLayer;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;
        public static readonly FilterCallback defaultFilterCallback = DefaultFilterCallbackImplementation;

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float damage = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public float force;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public bool isCrit;
        public float radius;
        public float maxDistance = 200f;
        public bool smartCollision;
        public bool sniper;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public LayerMask hitMask = LayerIndex.CommonMasks.bullet;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public bool HitEffectNormal = true;
        public string muzzleName = "";
        public bool allowTrajectoryAimAssist = true;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public HitCallback hitCallback = defaultHitCallback;
        public FilterCallback filterCallback = defaultFilterCallback;

        // Damage multiplier by distance: None 1; DefaultBullet 1 up to 25 m, then down linearly to
        // 0.5 at 60 m and beyond; Buckshot 1 up to 25 m, then down to 0.25 at 60 m.
        public static float HostFalloff(FalloffModel model, float distance)
        {
            float t = Mathf.Clamp01((distance - 25f) / 35f);
            switch (model)
            {
                case FalloffModel.DefaultBullet: return Mathf.Lerp(1f, 0.5f, t);
                case FalloffModel.Buckshot: return Mathf.Lerp(1f, 0.25f, t);
                default: return 1f;
            }
        }

        public void Fire()
        {
            Vector3 aim = aimVector.sqrMagnitude > 0f ? aimVector.normalized : Vector3.forward;
            uint count = bulletCount == 0 ? 1u : bulletCount;
            for (uint i = 0; i < count; i++)
            {
                // Spread uses fixed yaw and pitch scales of 1 here. RoR2's BulletAttack takes them
                // from its spreadYawScale and spreadPitchScale fields, which this stub lacks.
                Vector3 direction = maxSpread > 0f ? Util.ApplySpread(aim, minSpread, maxSpread, 1f, 1f) : aim;
                FireSingle(direction);
            }
        }

        void FireSingle(Vector3 direction)
        {
            var hits = new List<BulletHit>();
            int hitLayers = hitMask;
            if ((hitLayers & (1 << HostHitGeometry.HurtBoxLayer)) != 0)
            {
                foreach (HurtBox hb in HostHitGeometry.LiveHurtBoxes())
                {
                    Vector3 center = hb.transform.position;
                    // Hurt boxes are swept as spheres around their transforms, with no real
                    // colliders involved. RoR2's BulletAttack casts against the actual hurt-box
                    // colliders with Unity physics, so hits on long or flat hurt boxes can land at
                    // other distances here.
                    if (!HostHitGeometry.SweepSphere(origin, direction, maxDistance, radius, center, HostHitGeometry.Radius(hb), out float d))
                        continue;
                    Vector3 along = origin + direction * d;
                    Vector3 normal = along - center;
                    hits.Add(new BulletHit
                    {
                        direction = direction,
                        point = along,
                        surfaceNormal = normal.sqrMagnitude > 0f ? normal.normalized : -direction,
                        distance = d,
                        collider = hb.collider,
                        hitHurtBox = hb,
                        entityObject = hb.healthComponent ? hb.healthComponent.gameObject : hb.gameObject,
                        isSniperHit = sniper && hb.isSniperTarget,
                        HostLayer = HostHitGeometry.HurtBoxLayer,
                    });
                }
            }
            if (HostHitGeometry.World(origin, direction, radius, maxDistance, hitLayers, queryTriggerInteraction, out RaycastHit wh))
            {
                hits.Add(new BulletHit
                {
                    direction = direction,
                    point = wh.point,
                    surfaceNormal = wh.normal,
                    distance = wh.distance,
                    collider = wh.collider,
                    HostLayer = wh.collider ? wh.collider.gameObject.layer : HostHitGeometry.WorldLayer,
                });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));

            Vector3 end = origin + direction * maxDistance;
            FilterCallback filter = filterCallback ?? defaultFilterCallback;
            HitCallback onHit = hitCallback ?? defaultHitCallback;
            for (int i = 0; i < hits.Count; i++)
            {
                BulletHit hit = hits[i];
                if (!filter(this, ref hit)) continue;
                if (!onHit(this, ref hit))
                {
                    end = hit.point;
                    break;
                }
            }

            if (tracerEffectPrefab)
                EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = HostMuzzlePosition() }, true);
        }

        Vector3 HostMuzzlePosition()
        {
            if (!string.IsNullOrEmpty(muzzleName))
            {
                Transform muzzle = EffectManager.HostFindMuzzle(weapon ? weapon : owner, muzzleName);
                if (muzzle) return muzzle.position;
            }
            return origin;
        }

        // Skips the shooter and bodies its team may not hit directly.
        public static bool DefaultFilterCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            if (hitInfo.entityObject && (hitInfo.entityObject == bulletAttack.owner || hitInfo.entityObject == bulletAttack.weapon))
                return false;
            HurtBox hb = hitInfo.hitHurtBox;
            if (hb && hb.healthComponent)
                return FriendlyFireManager.ShouldDirectHitProceed(hb.healthComponent, TeamComponent.GetObjectTeam(bulletAttack.owner));
            return true;
        }

        // Deals the damage to a hit hurt box and reports whether the bullet goes on (false: what it
        // hit is in the stopper mask, so the bullet ends there).
        public static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            if (bulletAttack.hitEffectPrefab)
            {
                Vector3 normal = bulletAttack.HitEffectNormal ? hitInfo.surfaceNormal : -hitInfo.direction;
                EffectManager.SimpleImpactEffect(bulletAttack.hitEffectPrefab, hitInfo.point, normal, true);
            }
            HurtBox hb = hitInfo.hitHurtBox;
            HealthComponent hc = hb ? hb.healthComponent : null;
            if (hc && FriendlyFireManager.ShouldDirectHitProceed(hc, TeamComponent.GetObjectTeam(bulletAttack.owner)))
            {
                float falloff = HostFalloff(bulletAttack.falloffModel, hitInfo.distance);
                var info = new DamageInfo
                {
                    damage = bulletAttack.damage * falloff,
                    crit = bulletAttack.isCrit,
                    attacker = bulletAttack.owner,
                    inflictor = bulletAttack.weapon,
                    position = hitInfo.point,
                    force = hitInfo.direction * (bulletAttack.force * falloff),
                    procChainMask = bulletAttack.procChainMask,
                    procCoefficient = bulletAttack.procCoefficient,
                    damageType = bulletAttack.damageType,
                    damageColorIndex = bulletAttack.damageColorIndex,
                };
                R2API.DamageAPI.HostCopyModdedDamageTypes(bulletAttack, info);
                GlobalEventManager.HostStrike(info, hc);
            }
            return (bulletAttack.stopperMask & (1 << hitInfo.HostLayer)) == 0;
        }
    }
}
