// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Effects: spawned as live copies of their prefab; indicators: a live copy shown while active.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color color = Color.white;
        public Vector3 start;
        public float genericFloat;
        public uint genericUInt;
    }

    public partial class EffectComponent : MonoBehaviour
    {
        // Seconds a spawned effect made only of host parts lives. An effect that carries one of
        // the mod's own components is left to that component to end.
        public const float HostLifetime = 2f;

        public EffectData effectData;
        public bool applyScale;
        public string soundName;

        void Start()
        {
            if (applyScale && effectData != null)
                transform.localScale = Vector3.one * effectData.scale;
            System.Reflection.Assembly host = typeof(EffectComponent).Assembly;
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true))
                if (b && b.GetType().Assembly != host) return;
            Destroy(gameObject, HostLifetime);
        }
    }

    public static partial class EffectManager
    {
        /// <summary>
        /// The transmit argument is ignored and the effect is only spawned locally. In the game,
        /// passing true also sends the effect to the other peers.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            GameObject go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent ec = go.GetComponent<EffectComponent>();
            if (!ec) ec = go.AddComponent<EffectComponent>();
            ec.effectData = effectData;
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = Util.QuaternionSafeLookRotation(normal) }, transmit);

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!effectPrefab || !obj) return;
            Transform muzzle = HostFindMuzzle(obj, muzzleName);
            Transform at = muzzle ? muzzle : obj.transform;
            SpawnEffect(effectPrefab, new EffectData { origin = at.position, rotation = at.rotation }, transmit);
        }

        // The named child of the object's model (its ChildLocator), or null.
        public static Transform HostFindMuzzle(GameObject obj, string muzzleName)
        {
            if (!obj || string.IsNullOrEmpty(muzzleName)) return null;
            ModelLocator locator = obj.GetComponent<ModelLocator>();
            Transform model = locator && locator.modelTransform ? locator.modelTransform : obj.transform;
            ChildLocator children = model.GetComponent<ChildLocator>();
            return children ? children.FindChild(muzzleName) : null;
        }
    }

    public partial class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    public partial class ObjectScaleCurve : MonoBehaviour
    {
        public float timeMax = 5f;
    }

    public partial class LightIntensityCurve : MonoBehaviour
    {
        public float timeMax = 5f;
    }

    public partial class TetherVfxOrigin : MonoBehaviour
    {
        public GameObject tetherPrefab;
    }

    // While active, a live copy of the visualizer prefab follows the target transform; it is
    // destroyed when the indicator goes inactive. The host updates active visualizers each frame.
    public partial class Indicator
    {
        static readonly List<Indicator> shown = new List<Indicator>();
        static HostIndicatorUpdater updater;

        bool isActive;
        readonly List<Renderer> visualizerRenderers = new List<Renderer>();

        public GameObject owner;
        public GameObject visualizerPrefab;
        public Transform targetTransform;
        public Transform visualizerTransform { get; private set; }
        public bool hasVisualizer => visualizerTransform;

        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
            this.owner = owner;
            this.visualizerPrefab = visualizerPrefab;
        }

        public bool active
        {
            get => isActive;
            set
            {
                if (isActive == value) return;
                isActive = value;
                if (value) Show();
                else Hide();
            }
        }

        void Show()
        {
            if (visualizerPrefab)
            {
                GameObject instance = UnityEngine.Object.Instantiate(visualizerPrefab);
                visualizerTransform = instance.transform;
                visualizerRenderers.Clear();
                FindRenderers(visualizerTransform);
            }
            shown.Add(this);
            if (!updater) updater = new GameObject("IndicatorManager").AddComponent<HostIndicatorUpdater>();
        }

        void Hide()
        {
            shown.Remove(this);
            if (visualizerTransform) UnityEngine.Object.Destroy(visualizerTransform.gameObject);
            visualizerTransform = null;
            visualizerRenderers.Clear();
        }

        public virtual void UpdateVisualizer()
        {
            if (targetTransform) visualizerTransform.position = targetTransform.position;
        }

        public void FindRenderers(Transform root)
        {
            if (root) visualizerRenderers.AddRange(root.GetComponentsInChildren<Renderer>(true));
        }

        internal partial class HostIndicatorUpdater : MonoBehaviour
        {
            void LateUpdate()
            {
                foreach (Indicator indicator in shown.ToArray())
                {
                    if (!indicator.hasVisualizer) continue;
                    try { indicator.UpdateVisualizer(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
