// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Util, teleports, trajectories, missiles, instance lists, camera rigs and server sounds.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public static partial class Util
    {
        // No audio in the host: nothing plays, so the id is 0.
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;

        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => 0;

        // True with the given chance in percent (0 never, 100 always).
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            return UnityEngine.Random.Range(0f, 100f) < percentChance;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        // One process is the host: every live object has authority.
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject;

        // A random direction between minSpread and maxSpread degrees off aimDirection.
        public static Vector3 ApplySpread(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale,
            float spreadPitchScale, float bonusYaw = 0f, float bonusPitch = 0f)
        {
            Vector3 forward = aimDirection.sqrMagnitude > 0f ? aimDirection.normalized : Vector3.forward;
            Vector3 up = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.999f ? Vector3.forward : Vector3.up;
            Vector3 right = Vector3.Cross(up, forward).normalized;
            up = Vector3.Cross(forward, right);
            float angle = UnityEngine.Random.Range(minSpread, maxSpread);
            float roll = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float yaw = Mathf.Cos(roll) * angle * spreadYawScale + bonusYaw;
            float pitch = Mathf.Sin(roll) * angle * spreadPitchScale + bonusPitch;
            Quaternion turn = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(-pitch, right);
            return turn * forward;
        }

        // The path of names from root (left out unless includeRoot) down to transform; null when
        // transform is not under root.
        public static string BuildPrefabTransformPath(Transform root, Transform transform, bool appendCloneSuffix = false, bool includeRoot = false)
        {
            if (!root || !transform) return null;
            var names = new List<string>();
            Transform t = transform;
            while (t && t != root)
            {
                names.Add(t.name);
                t = t.parent;
            }
            if (!t) return null;
            if (includeRoot) names.Add(appendCloneSuffix ? root.name + "(Clone)" : root.name);
            names.Reverse();
            return string.Join("/", names);
        }

        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance,
            LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => HostCharacterCast(bodyObject, ray, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CharacterSpherecast(GameObject bodyObject, Ray ray, float radius, out RaycastHit hitInfo,
            float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => HostCharacterCast(bodyObject, ray, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // The nearest of the world hit and the hurt-box hits, the character's own hurt boxes left out.
        static bool HostCharacterCast(GameObject bodyObject, Ray ray, float radius, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction qti)
        {
            Vector3 direction = ray.direction.normalized;
            bool found = HostHitGeometry.World(ray.origin, direction, radius, maxDistance, layerMask, qti, out hitInfo);
            if (found && hitInfo.collider && bodyObject && hitInfo.collider.transform.IsChildOf(bodyObject.transform))
                found = false;
            if ((layerMask & (1 << HostHitGeometry.HurtBoxLayer)) == 0) return found;
            foreach (HurtBox hb in HostHitGeometry.LiveHurtBoxes())
            {
                if (bodyObject && hb.healthComponent && hb.healthComponent.gameObject == bodyObject) continue;
                Vector3 center = hb.transform.position;
                if (!HostHitGeometry.SweepSphere(ray.origin, direction, maxDistance, radius, center, HostHitGeometry.Radius(hb), out float d))
                    continue;
                if (found && hitInfo.distance <= d) continue;
                Vector3 point = ray.origin + direction * d;
                Vector3 normal = point - center;
                hitInfo = new RaycastHit
                {
                    point = point,
                    normal = normal.sqrMagnitude > 0f ? normal.normalized : -direction,
                    distance = d,
                    collider = hb.collider,
                };
                found = true;
            }
            return found;
        }

        // Elite status rides on the elite's equipment (its aspect): the target inventory takes the
        // source inventory's equipment.
        public static void CopyEliteStatus(GameObject sourceInventoryObject, GameObject targetInventoryObject)
        {
            Inventory from = sourceInventoryObject ? sourceInventoryObject.GetComponent<Inventory>() : null;
            Inventory to = targetInventoryObject ? targetInventoryObject.GetComponent<Inventory>() : null;
            if (!from || !to || from.currentEquipmentIndex == EquipmentIndex.None) return;
            to.SetEquipmentIndex(from.currentEquipmentIndex);
        }

        // A copy of the target's master (its items too) on the owner's team where the target
        // stood, living `duration` seconds; null when the target has no master to copy.
        public static CharacterBody TryToCreateGhost(CharacterBody targetBody, CharacterBody ownerBody, int duration)
        {
            if (!targetBody || !ownerBody || !targetBody.master) return null;
            string name = targetBody.master.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) name = name.Substring(0, clone);
            GameObject prefab = MasterCatalog.FindMasterPrefab(name.Trim());
            if (!prefab) return null;
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = prefab,
                position = targetBody.footPosition,
                rotation = targetBody.transform.rotation,
                summonerBodyObject = ownerBody.gameObject,
                ignoreTeamMemberLimit = true,
                teamIndexOverride = ownerBody.teamComponent ? ownerBody.teamComponent.teamIndex : TeamIndex.Player,
                inventoryToCopy = targetBody.inventory,
                preSpawnSetupCallback = m =>
                {
                    // A ghost carries the Ghost item.
                    if (m.inventory) m.inventory.GiveItem(RoR2Content.Items.Ghost);
                    m.gameObject.AddComponent<MasterSuicideOnTimer>().lifeTimer = duration;
                },
            }.Perform();
            return master ? master.GetBody() : null;
        }
    }

    public static partial class TeleportHelper
    {
        public partial struct TeleportBodyArgs
        {
            public CharacterBody body;
            public Vector3 targetPosition;
        }

        // Moves the body so its foot position lands on targetFootPosition; its velocity is kept.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            if (!body) return;
            Vector3 position = body.transform.position + (targetFootPosition - body.footPosition);
            CharacterMotor motor = body.characterMotor;
            if (motor && motor.Motor) motor.Motor.SetPosition(position);
            else body.transform.position = position;
        }
    }

    public static partial class Trajectory
    {
        // Launch velocity that covers the horizontal distance (clamped to [minXZDistance,
        // maxXZDistance]) at horizontalSpeed and meets the target's height under gravity (the y
        // acceleration, negative downwards): t = distance / speed, vy = dy / t − gravity·t / 2.
        public static Vector3 CalculateInitialVelocityFromHSpeed(Vector3 startPosition, Vector3 targetPosition,
            float horizontalSpeed, float gravity, float minXZDistance = 0f, float maxXZDistance = float.PositiveInfinity)
        {
            Vector3 delta = targetPosition - startPosition;
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            float distance = Mathf.Clamp(flat.magnitude, minXZDistance, maxXZDistance);
            Vector3 flatDirection = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            if (horizontalSpeed <= 0f || distance <= 0f) return flatDirection * Mathf.Max(0f, horizontalSpeed);
            float time = distance / horizontalSpeed;
            float vy = delta.y / time - 0.5f * gravity * time;
            return flatDirection * horizontalSpeed + Vector3.up * vy;
        }
    }

    public static partial class MissileUtils
    {
        // Each stack past the first adds half the base damage (1, 1.5, 2 ... from one stack on; 1 with none).
        public static float GetMoreMissileDamageMultiplier(int itemCount)
            => itemCount <= 1 ? 1f : 1f + 0.5f * (itemCount - 1);
    }

    public static partial class InstanceTracker
    {
        static class Lists<T> where T : MonoBehaviour
        {
            public static readonly List<T> list = new List<T>();
        }

        public static void Add<T>(T instance) where T : MonoBehaviour
        {
            if (instance && !Lists<T>.list.Contains(instance)) Lists<T>.list.Add(instance);
        }

        public static void Remove<T>(T instance) where T : MonoBehaviour => Lists<T>.list.Remove(instance);

        public static List<T> GetInstancesList<T>() where T : MonoBehaviour => Lists<T>.list;
    }

    public partial class EntitySoundManager
    {
        static readonly HashSet<string> networked = new HashSet<string>();

        /// <summary>What the server sent to the clients: (event, object). No audio plays in the host.</summary>
        public static readonly List<(string sound, GameObject source)> HostSent = new List<(string, GameObject)>();

        internal static void HostRegister(IEnumerable<NetworkSoundEventDef> defs)
        {
            foreach (var d in defs) if (d && !string.IsNullOrEmpty(d.eventName)) networked.Add(d.eventName);
        }

        // Only a registered network sound event is sent to the clients.
        public static void EmitSoundServer(string soundString, GameObject gameObject)
        {
            if (networked.Contains(soundString)) HostSent.Add((soundString, gameObject));
        }
    }

    // No camera renders in the host: no rig is ever made, and the aim ray is used as it is.
    public partial class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject target;
        public Camera sceneCam;
        public CameraModes.CameraModeBase cameraMode;

        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            extraRaycastDistance = 0f;
            return originalAimRay;
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }
}

namespace RoR2.CameraModes
{
    public abstract partial class CameraModeBase
    {
        // The per-rig state of the mode; no rig exists in the host, so there is none.
        public virtual object DebugGetInstanceData(CameraRigController cameraRigController) => null;
    }
}
