// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// BlastAttack: every body whose hurt-box sphere reaches into the blast sphere takes the damage once.

using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }

        public partial struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }

        public partial struct BlastAttackDamageInfo
        {
            public GameObject attacker;
            public GameObject inflictor;
            public bool crit;
            public float damage;
            public DamageColorIndex damageColorIndex;
            public DamageTypeCombo damageType;
            public Vector3 force;
            public Vector3 position;
            public ProcChainMask procChainMask;
            public float procCoefficient;
            public HealthComponent hitHealthComponent;
            public bool canRejectForce;
        }

        public partial struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public delegate void ModifyOutgoingBlastInfo(ref BlastAttackDamageInfo info, HitPoint hitPoint);

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public LoSType losType;
        public bool canRejectForce = true;
        public PhysForceFlags physForceFlags;
        public ModifyOutgoingBlastInfo modifyOutgoingBlastInfoCallback;

        // Damage and force multiplier by distance from the centre (d / radius = x): None 1;
        // Linear 1 − 0.75·x (0.25 at the edge); SweetSpot 1 within the inner quarter, 0.5 beyond.
        public static float HostFalloff(FalloffModel model, float distance, float radius)
        {
            float x = radius > 0f ? Mathf.Clamp01(distance / radius) : 0f;
            switch (model)
            {
                case FalloffModel.Linear: return 1f - 0.75f * x;
                case FalloffModel.SweetSpot: return x <= 0.25f ? 1f : 0.5f;
                default: return 1f;
            }
        }

        public Result Fire()
        {
            var points = new List<HitPoint>();
            foreach (HurtBox hb in HostHitGeometry.LiveHurtBoxes())
            {
                HealthComponent hc = hb.healthComponent;
                bool self = attacker && hc.gameObject == attacker;
                if (self && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                bool forcedSelf = self && (attackerFiltering == AttackerFiltering.AlwaysHitSelf || attackerFiltering == AttackerFiltering.AlwaysHit);
                if (!forcedSelf && !FriendlyFireManager.ShouldSplashHitProceed(hc, teamIndex)) continue;

                // Each hurt box counts as a sphere around its transform, and distance is measured
                // to that sphere's surface. RoR2 instead overlaps the blast sphere with the actual
                // colliders through Unity physics and keeps the nearest hurt box per body.
                Vector3 center = hb.transform.position;
                Vector3 offset = center - position;
                float distance = Mathf.Max(0f, offset.magnitude - HostHitGeometry.Radius(hb));
                if (distance > radius) continue;
                if (losType == LoSType.NearestHit && HostHitGeometry.Blocked(position, center)) continue;
                points.Add(new HitPoint
                {
                    hurtBox = hb,
                    hitPosition = center,
                    hitNormal = offset.sqrMagnitude > 0f ? -offset.normalized : Vector3.up,
                    distanceSqr = distance * distance,
                });
            }
            points.Sort((a, b) => a.distanceSqr.CompareTo(b.distanceSqr));

            foreach (HitPoint hp in points)
            {
                HealthComponent hc = hp.hurtBox ? hp.hurtBox.healthComponent : null;
                if (!hc) continue;
                float falloff = HostFalloff(falloffModel, Mathf.Sqrt(hp.distanceSqr), radius);
                Vector3 away = hp.hitPosition - position;
                away = away.sqrMagnitude > 0f ? away.normalized : Vector3.up;
                var blast = new BlastAttackDamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    crit = crit,
                    damage = baseDamage * falloff,
                    damageColorIndex = damageColorIndex,
                    damageType = damageType,
                    force = away * (baseForce * falloff) + bonusForce,
                    position = hp.hitPosition,
                    procChainMask = procChainMask,
                    procCoefficient = procCoefficient,
                    hitHealthComponent = hc,
                    canRejectForce = canRejectForce,
                };
                modifyOutgoingBlastInfoCallback?.Invoke(ref blast, hp);
                var info = new DamageInfo
                {
                    attacker = blast.attacker,
                    inflictor = blast.inflictor,
                    crit = blast.crit,
                    damage = blast.damage,
                    damageColorIndex = blast.damageColorIndex,
                    damageType = blast.damageType,
                    force = blast.force,
                    position = blast.position,
                    procChainMask = blast.procChainMask,
                    procCoefficient = blast.procCoefficient,
                    canRejectForce = blast.canRejectForce,
                };
                R2API.DamageAPI.HostCopyModdedDamageTypes(this, info);
                GlobalEventManager.HostStrike(info, hc);
            }
            return new Result { hitCount = points.Count, hitPoints = points.ToArray() };
        }
    }
}
