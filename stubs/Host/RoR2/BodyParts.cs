// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Teams, the model and its parts (locators, hurt boxes, overlays), and small body components.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }
    public enum BodyIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum HullClassification { Human = 0, Golem = 1, BeetleQueen = 2, Count = 3 }

    public partial struct TeamMask
    {
        public byte a;

        public static readonly TeamMask none = default;
        public static TeamMask all => AllExcept(TeamIndex.None);

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        public void AddTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a |= (byte)(1 << (int)teamIndex); }
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex); }

        public static TeamMask AllExcept(TeamIndex teamIndex)
        {
            var m = new TeamMask();
            for (TeamIndex t = 0; t < TeamIndex.Count; t++) if (t != teamIndex) m.AddTeam(t);
            return m;
        }

        // Every team but the given one and Neutral.
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var m = AllExcept(teamIndex);
            m.RemoveTeam(TeamIndex.Neutral);
            return m;
        }
    }

    public partial class TeamComponent : UnityEngine.Networking.NetworkBehaviour
    {
        static readonly List<TeamComponent>[] members = NewMemberLists();
        static readonly ReadOnlyCollection<TeamComponent>[] readOnlyMembers = ReadOnly(members);
        static readonly ReadOnlyCollection<TeamComponent> noMembers = new ReadOnlyCollection<TeamComponent>(new List<TeamComponent>());

        TeamIndex _teamIndex = TeamIndex.None;
        bool listed;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                Unlist();
                _teamIndex = value;
                if (isActiveAndEnabled) List();
            }
        }

        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        static List<TeamComponent>[] NewMemberLists()
        {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
            return lists;
        }

        static ReadOnlyCollection<TeamComponent>[] ReadOnly(List<TeamComponent>[] lists)
        {
            var r = new ReadOnlyCollection<TeamComponent>[lists.Length];
            for (int i = 0; i < lists.Length; i++) r[i] = new ReadOnlyCollection<TeamComponent>(lists[i]);
            return r;
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
            => teamIndex >= 0 && teamIndex < TeamIndex.Count ? readOnlyMembers[(int)teamIndex] : noMembers;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject) return TeamIndex.None;
            TeamComponent tc = gameObject.GetComponent<TeamComponent>();
            return tc ? tc.teamIndex : TeamIndex.None;
        }

        void List()
        {
            if (listed || _teamIndex < 0 || _teamIndex >= TeamIndex.Count) return;
            members[(int)_teamIndex].Add(this);
            listed = true;
        }

        void Unlist()
        {
            if (!listed) return;
            if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count) members[(int)_teamIndex].Remove(this);
            listed = false;
        }

        void OnEnable() => List();
        void OnDisable() => Unlist();
        void OnDestroy() => Unlist();
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public partial class CharacterModel : MonoBehaviour
    {
        public enum VisibilityLevel { Invisible = 0, Cloaked = 1, Weak = 2, Revealed = 3, Visible = 4 }

        [Serializable]
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        [Serializable]
        public partial struct LightInfo
        {
            public Light light;
            public Color defaultColor;

            public LightInfo(Light light)
            {
                this.light = light;
                defaultColor = light ? light.color : Color.white;
            }
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
        public int invisibilityCount;
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();

        // Invisible while invisibilityCount is above zero, cloaked under the Cloak buff, otherwise visible.
        public VisibilityLevel visibility
            => invisibilityCount > 0 ? VisibilityLevel.Invisible
            : body && RoR2Content.Buffs.Cloak && body.HasBuff(RoR2Content.Buffs.Cloak) ? VisibilityLevel.Cloaked
            : VisibilityLevel.Visible;

        void Awake()
        {
            if (!body)
            {
                CharacterBody found = GetComponentInParent<CharacterBody>();
                if (found) body = found;
            }
        }

        // Each listed renderer shows its listed material.
        void LateUpdate()
        {
            // Only the default materials are put back each frame. Temporary overlays and the
            // visibility level never change what is drawn here. The game's character model, by
            // contrast, adds overlay materials to its renderers and hides or cloaks them by
            // visibility.
            foreach (RendererInfo info in baseRendererInfos)
                if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
        }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public bool isSniperTarget;
        public Collider collider;

        public TeamIndex teamIndex => healthComponent ? TeamComponent.GetObjectTeam(healthComponent.gameObject) : TeamIndex.None;

        void Awake()
        {
            if (!collider) collider = GetComponent<Collider>();
            if (!hurtBoxGroup) hurtBoxGroup = GetComponentInParent<HurtBoxGroup>();
            if (!healthComponent)
            {
                CharacterModel model = GetComponentInParent<CharacterModel>();
                if (model && model.body) healthComponent = model.body.healthComponent;
                if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>();
            }
        }
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        int deactivators;

        // Above zero, every hurt box is off (its collider disabled), so no attack can find it.
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivators;
            set
            {
                bool wasOn = deactivators <= 0;
                deactivators = value;
                bool on = deactivators <= 0;
                if (wasOn == on) return;
                foreach (HurtBox hb in hurtBoxes)
                {
                    if (!hb) continue;
                    hb.enabled = on;
                    if (hb.collider) hb.collider.enabled = on;
                }
            }
        }
    }

    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public partial struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int Count => transformPairs.Length;

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++)
                if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));

        public Transform FindChild(int childIndex)
        {
            if (childIndex < 0 || childIndex >= transformPairs.Length) return null;
            Transform t = transformPairs[childIndex].transform;
            return t ? t : null;
        }

        public string FindChildName(int childIndex)
            => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].name : null;
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();

        // When the body starts, its skin is applied to the model: skin 0, as nothing here picks another.
        void Start()
        {
            CharacterModel model = GetComponent<CharacterModel>();
            if (model && model.body && skins.Length > 0 && skins[0]) skins[0].Apply(gameObject);
        }
    }

    public partial class CameraTargetParams : MonoBehaviour
    {
        // No camera in the host: the kick is accepted and does nothing.
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStates.SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        // On death: the death state on the body's machine when one is set, else the body object goes.
        internal void HostOnDeath()
        {
            EntityStateMachine machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            Type stateType = deathState.stateType;
            if (machine && stateType != null)
            {
                foreach (EntityStateMachine idle in idleStateMachine)
                    if (idle) idle.SetNextState(new EntityStates.Idle());
                machine.SetState(EntityStateCatalog.InstantiateState(stateType));
                return;
            }
            Destroy(gameObject);
        }
    }

    public partial class GenericDisplayNameProvider : MonoBehaviour
    {
        public string displayToken;
    }

    public partial class DeathRewards : MonoBehaviour
    {
    }

    public partial class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public float duration;
        public float stopwatch;
        public Material originalMaterial;
        public Material materialInstance;
        public bool animateShaderAlpha;
        public AnimationCurve alphaCurve;
        public bool destroyComponentOnEnd;
        public int managerIndex = -1;
        public CharacterModel assignedCharacterModel;
        public bool destroyed;

        public TemporaryOverlayInstance(GameObject gameObject) { this.gameObject = gameObject; }

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            if (!characterModel || destroyed) return;
            if (assignedCharacterModel && assignedCharacterModel != characterModel) RemoveFromCharacterModel();
            assignedCharacterModel = characterModel;
            if (originalMaterial && !materialInstance) materialInstance = new Material(originalMaterial);
            if (!characterModel.temporaryOverlays.Contains(this)) characterModel.temporaryOverlays.Add(this);
        }

        public void RemoveFromCharacterModel()
        {
            if (assignedCharacterModel) assignedCharacterModel.temporaryOverlays.Remove(this);
            assignedCharacterModel = null;
        }

        public void Destroy()
        {
            if (destroyed) return;
            destroyed = true;
            RemoveFromCharacterModel();
            TemporaryOverlayManager.HostForget(this);
        }

        // Advances the overlay; at the end of its duration it removes itself if asked to.
        internal void HostTick(float dt)
        {
            if (destroyed) return;
            if (!gameObject) { Destroy(); return; }
            stopwatch += dt;
            if (animateShaderAlpha && alphaCurve != null && materialInstance && duration > 0f)
                materialInstance.SetFloat("_ExternalAlpha", alphaCurve.Evaluate(stopwatch / duration));
            if (duration > 0f && stopwatch >= duration && destroyComponentOnEnd) Destroy();
        }
    }

    public static partial class TemporaryOverlayManager
    {
        static readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();
        static HostOverlayTicker ticker;

        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject)
        {
            var o = new TemporaryOverlayInstance(gameObject);
            int free = overlays.IndexOf(null);
            if (free < 0) { free = overlays.Count; overlays.Add(o); }
            else overlays[free] = o;
            o.managerIndex = free;
            if (!ticker)
            {
                var go = new GameObject("TemporaryOverlayManager");
                ticker = go.AddComponent<HostOverlayTicker>();
            }
            return o;
        }

        public static void RemoveOverlay(int index)
        {
            if (index < 0 || index >= overlays.Count || overlays[index] == null) return;
            overlays[index].Destroy();
        }

        internal static void HostForget(TemporaryOverlayInstance o)
        {
            int i = o.managerIndex;
            if (i >= 0 && i < overlays.Count && overlays[i] == o) overlays[i] = null;
            o.managerIndex = -1;
        }

        internal static void HostTickAll(float dt)
        {
            foreach (TemporaryOverlayInstance o in overlays.ToArray()) o?.HostTick(dt);
        }

        internal partial class HostOverlayTicker : MonoBehaviour
        {
            void Update() => HostTickAll(Time.deltaTime);
        }
    }

    // A small fast PRNG (xoroshiro128+), seeded through splitmix64.
    public partial class Xoroshiro128Plus
    {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }

        public void ResetSeed(ulong seed)
        {
            ulong x = seed;
            s0 = SplitMix(ref x);
            s1 = SplitMix(ref x);
            if (s0 == 0 && s1 == 0) s1 = 1;
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong Next()
        {
            ulong a = s0, b = s1;
            ulong result = a + b;
            b ^= a;
            s0 = ((a << 24) | (a >> 40)) ^ b ^ (b << 16);
            s1 = (b << 37) | (b >> 27);
            return result;
        }

        // In [0, 1).
        public float nextNormalizedFloat => (float)((Next() >> 40) * (1.0 / (1UL << 24)));

        public float RangeFloat(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat;

        public int RangeInt(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            ulong span = (ulong)((long)maxExclusive - minInclusive);
            return (int)(minInclusive + (long)(Next() % span));
        }
    }
}

namespace RoR2
{
    // A hurt box as sent over the network: in the single host process, the hurt box's own object.
    public partial struct HurtBoxReference
    {
        public GameObject hurtBoxObject;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox)
            => new HurtBoxReference { hurtBoxObject = hurtBox ? hurtBox.gameObject : null };

        public HurtBox ResolveHurtBox() => hurtBoxObject ? hurtBoxObject.GetComponent<HurtBox>() : null;
    }

    public static partial class NetworkExtensions
    {
        /// <summary>
        /// Only the hurt box's object is written, with no index of the hurt box within its body.
        /// The game's reference sends the body's root object and an index into its hurt box group
        /// instead. Reading gives back just the object, and ResolveHurtBox then takes the first
        /// HurtBox component found on it.
        /// </summary>
        public static void Write(this UnityEngine.Networking.NetworkWriter writer, HurtBoxReference hurtBoxReference)
            => writer.Write(hurtBoxReference.hurtBoxObject);

        public static HurtBoxReference ReadHurtBoxReference(this UnityEngine.Networking.NetworkReader reader)
            => new HurtBoxReference { hurtBoxObject = reader.ReadGameObject() };
    }
}
