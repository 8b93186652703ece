// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Layers, shader ids, and the geometry every attack uses to find hurt boxes.

using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial struct LayerIndex
    {
        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex ui = new LayerIndex(5);
        public static readonly LayerIndex postProcess = new LayerIndex(8);
        public static readonly LayerIndex playerBody = new LayerIndex(9);
        public static readonly LayerIndex enemyBody = new LayerIndex(10);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex ragdoll = new LayerIndex(12);
        public static readonly LayerIndex debris = new LayerIndex(13);
        public static readonly LayerIndex projectile = new LayerIndex(14);
        public static readonly LayerIndex projectileWorldOnly = new LayerIndex(15);
        public static readonly LayerIndex triggerZone = new LayerIndex(16);
        public static readonly LayerIndex pickups = new LayerIndex(20);
        public static readonly LayerIndex entityPrecise = new LayerIndex(22);
        public static readonly LayerIndex fakeActor = new LayerIndex(24);
        public static readonly LayerIndex noCollision = new LayerIndex(26);
        public static readonly LayerIndex collideWithCharacterHullOnly = new LayerIndex(27);

        public readonly int intVal;

        public LayerIndex(int intVal) { this.intVal = intVal; }

        public LayerMask mask => 1 << intVal;

        public static class CommonMasks
        {
            // What a bullet hits and what stops it: the world and precise hurt boxes.
            public static readonly LayerMask bullet = (1 << world.intVal) | (1 << entityPrecise.intVal);
        }
    }

    public static partial class CommonShaderProperties
    {
        public static readonly int _Color = Shader.PropertyToID("_Color");
        public static readonly int _EmColor = Shader.PropertyToID("_EmColor");
    }

    // Hurt boxes as spheres: the attacks find their targets with this plain geometry. Each live
    // body offers its main hurt box (or its first one) while that hurt box is on; its sphere sits
    // at the hurt box's position with the hurt box's sphere collider radius, else the body radius.
    internal static class HostHitGeometry
    {
        public const int WorldLayer = 11;
        public const int HurtBoxLayer = 22;

        public static List<HurtBox> LiveHurtBoxes()
        {
            var list = new List<HurtBox>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                HurtBox hb = HurtBoxOf(body);
                if (hb) list.Add(hb);
            }
            return list;
        }

        public static HurtBox HurtBoxOf(CharacterBody body)
        {
            if (!body || !body.isActiveAndEnabled) return null;
            HealthComponent hc = body.healthComponent;
            if (!hc || !hc.alive) return null;
            HurtBox hb = body.mainHurtBox ? body.mainHurtBox : body.GetComponentInChildren<HurtBox>();
            if (!hb || !hb.isActiveAndEnabled) return null;
            if (hb.hurtBoxGroup && hb.hurtBoxGroup.hurtBoxesDeactivatorCounter > 0) return null;
            if (!hb.healthComponent) hb.healthComponent = hc;
            return hb;
        }

        public static float Radius(HurtBox hb)
        {
            Collider c = hb.collider ? hb.collider : hb.GetComponent<Collider>();
            if (c is SphereCollider sphere && sphere.radius > 0f)
            {
                Vector3 s = hb.transform.lossyScale;
                return sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
            CharacterBody body = hb.healthComponent ? hb.healthComponent.body : null;
            return body ? Mathf.Max(0.3f, body.radius) : 1f;
        }

        // First distance along the ray (direction normalized) at which a sphere of castRadius
        // swept from origin touches the sphere (center, radius); false when it never does within
        // maxDistance. Starting inside counts as a touch at 0.
        public static bool SweepSphere(Vector3 origin, Vector3 direction, float maxDistance, float castRadius,
            Vector3 center, float radius, out float distance)
        {
            distance = 0f;
            float r = radius + Mathf.Max(0f, castRadius);
            Vector3 m = origin - center;
            float c = Vector3.Dot(m, m) - r * r;
            if (c <= 0f) return true;
            float b = Vector3.Dot(m, direction);
            if (b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            distance = -b - Mathf.Sqrt(disc);
            return distance <= maxDistance;
        }

        // The world: the ground plane and world colliders, through the engine's Physics.
        public static bool World(Vector3 origin, Vector3 direction, float castRadius, float maxDistance, int layerMask,
            QueryTriggerInteraction qti, out RaycastHit hit)
        {
            int worldMask = layerMask & ~(1 << HurtBoxLayer);
            hit = default;
            if (worldMask == 0 || maxDistance <= 0f) return false;
            return castRadius > 0f
                ? Physics.SphereCast(origin, castRadius, direction, out hit, maxDistance, worldMask, qti)
                : Physics.Raycast(origin, direction, out hit, maxDistance, worldMask, qti);
        }

        public static bool Blocked(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float length = d.magnitude;
            if (length < 0.01f) return false;
            return Physics.Raycast(from, d / length, out RaycastHit _, length, 1 << WorldLayer, QueryTriggerInteraction.Ignore);
        }
    }
}
