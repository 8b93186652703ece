// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Content definitions: survivors, items, equipment, artifacts, skins, difficulties, pickups.

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum SurvivorIndex { None = -1 }

    public partial class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
    }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }

    public enum ItemTag
    {
        Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, AIBlacklist, BrotherBlacklist,
        CannotCopy, CannotSteal, CannotDuplicate, WorldUnique, HoldoutZoneRelated, InteractableRelated, ObliterationRelated,
        OnStageBeginEffect, Count
    }

    public partial class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
    }

    public partial class ItemDef : ScriptableObject
    {
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        [Obsolete] public ItemTier deprecatedTier = ItemTier.NoTier;
        private ItemTierDef _itemTierDef;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public bool canRemove = true;
        public bool hidden;
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;

#pragma warning disable 612
        public ItemTier tier
        {
            get => _itemTierDef ? _itemTierDef.tier : deprecatedTier;
            set { deprecatedTier = value; _itemTierDef = null; }
        }
#pragma warning restore 612

        public bool ContainsTag(ItemTag tag) => tags != null && Array.IndexOf(tags, tag) >= 0;
    }

    public enum EquipmentIndex { None = -1 }

    public partial class EquipmentDef : ScriptableObject
    {
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public float cooldown = 60f;
        public bool canDrop = true;
        public bool enigmaCompatible = true;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
    }

    public partial class ArtifactDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public string descriptionToken;
        public Sprite smallIconSelectedSprite;
        public Sprite smallIconDeselectedSprite;
        public int artifactIndex { get; set; } = -1;
    }

    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public int index { get; set; } = -1;
    }

    public partial class SkinDefParams : ScriptableObject
    {
        public partial struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public partial struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }

        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public CharacterModel.LightInfo[] lightReplacements = Array.Empty<CharacterModel.LightInfo>();
    }

    public partial struct SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
    }

    public partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;

        // Applies the base skins first, then this skin's materials, activations and meshes, matching
        // each renderer or object by its path under the skin's root.
        public void Apply(GameObject model)
        {
            if (!model) return;
            foreach (SkinDef b in baseSkins ?? Array.Empty<SkinDef>())
                if (b && b != this) b.Apply(model);
            // Only a skinDefParams already assigned is used. skinDefParamsAddress is never loaded
            // and lightReplacements are never applied, whereas the game can load the params from
            // the address and also swaps the model's lights.
            SkinDefParams p = skinDefParams;
            if (!p) return;
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            foreach (CharacterModel.RendererInfo info in p.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
            {
                Renderer target = Match(model, info.renderer);
                if (!target) continue;
                if (info.defaultMaterial) target.sharedMaterial = info.defaultMaterial;
                if (!characterModel || characterModel.baseRendererInfos == null) continue;
                for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
                {
                    if (characterModel.baseRendererInfos[i].renderer != target) continue;
                    CharacterModel.RendererInfo copy = info;
                    copy.renderer = target;
                    characterModel.baseRendererInfos[i] = copy;
                }
            }
            foreach (SkinDefParams.GameObjectActivation a in p.gameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>())
            {
                Transform t = a.gameObject ? Match(model, a.gameObject.transform) : null;
                if (t) t.gameObject.SetActive(a.shouldActivate);
            }
            foreach (SkinDefParams.MeshReplacement m in p.meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
            {
                Renderer target = Match(model, m.renderer);
                if (!target || !m.mesh) continue;
                if (target is SkinnedMeshRenderer smr) smr.sharedMesh = m.mesh;
                else if (target.GetComponent<MeshFilter>() is MeshFilter filter && filter) filter.sharedMesh = m.mesh;
            }
        }

        private T Match<T>(GameObject model, T original) where T : Component
        {
            if (!original) return null;
            if (original.transform.IsChildOf(model.transform)) return original;
            string path = rootObject ? HostPath(rootObject.transform, original.transform) : null;
            Transform found = path == null ? null : path.Length == 0 ? model.transform : model.transform.Find(path);
            return found ? found.GetComponent<T>() : null;
        }

        private static string HostPath(Transform root, Transform t)
        {
            var parts = new List<string>();
            for (Transform x = t; x; x = x.parent)
            {
                if (x == root) { parts.Reverse(); return string.Join("/", parts); }
                parts.Add(x.name);
            }
            return null;
        }
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Count = 11 }

    public partial class DifficultyDef
    {
        public readonly float scalingValue;
        public readonly string nameToken;
        public readonly string iconPath;
        public readonly string descriptionToken;
        public readonly Color color;
        public readonly string serverTag;
        public readonly bool countsAsHardMode;
        public Sprite foundIconSprite;

        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue;
            this.nameToken = nameToken;
            this.iconPath = iconPath;
            this.descriptionToken = descriptionToken;
            this.color = color;
            this.serverTag = serverTag;
            this.countsAsHardMode = countsAsHardMode;
        }
    }

    public enum EntityStateIndex { Invalid = -1 }

    public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin, WhiteItem, GreenItem, RedItem, Equipment, VolatileBattery, LunarItemOrEquipment, BossItem, ArtifactShellKillerItem, TreasureCacheItem, Count }

    // One pickup: an item (the only kind the stand-in drops).
    public partial struct UniquePickup
    {
        public ItemIndex HostItemIndex;

        public static readonly UniquePickup none = new UniquePickup { HostItemIndex = ItemIndex.None };

        public UniquePickup(ItemIndex itemIndex) { HostItemIndex = itemIndex; }

        public bool isValid => HostItemIndex != ItemIndex.None && ItemCatalog.GetItemDef(HostItemIndex);
    }

    // Picks an item of its tier from the item catalog (hidden items left out).
    public partial class PickupDropTable : ScriptableObject
    {
        public ItemTier HostTier;

        public UniquePickup GeneratePickup(Xoroshiro128Plus rng)
        {
            // Every visible item of HostTier is equally likely, drawn from the whole catalog
            // whether unlocked or not. The game's drop tables pick from the run's available drops
            // with weights per tier. For example, with four matching items a normalized float of
            // 0.6 gives index (int)(0.6 × 4) = 2.
            var pool = new List<ItemDef>();
            foreach (ItemDef d in ItemCatalog.allItemDefs)
                if (d && !d.hidden && d.tier == HostTier) pool.Add(d);
            if (pool.Count == 0) return UniquePickup.none;
            int i = Mathf.Min(pool.Count - 1, (int)(rng.nextNormalizedFloat * pool.Count));
            return new UniquePickup(pool[i].itemIndex);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class SystemInitializerAttribute : Attribute
    {
        public Type[] dependencies;
        public SystemInitializerAttribute(params Type[] dependencies) { this.dependencies = dependencies; }
    }

    public partial class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        [Serializable] public partial struct SkillChangeResponse { }
        [Serializable] public partial struct SkinChangeResponse { }

        public GameObject bodyPrefab;
        public SkillChangeResponse[] skillChangeResponses = Array.Empty<SkillChangeResponse>();
        public SkinChangeResponse[] skinChangeResponses = Array.Empty<SkinChangeResponse>();
    }

    public static partial class Language
    {
        /// <summary>
        /// Holds only the texts set through HostSetString, so GetString returns every other token
        /// unchanged. The game instead loads its tokens from its language files.
        /// </summary>
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>
        /// Always "en" here, whereas the game reports the language the player has chosen.
        /// </summary>
        public static string currentLanguageName => "en";

        // The token itself when no text is set for it.
        public static string GetString(string token)
            => token != null && strings.TryGetValue(token, out string text) ? text : token;

        public static string GetStringFormatted(string token, params object[] args)
        {
            try { return string.Format(GetString(token), args); }
            catch (FormatException) { return GetString(token); }
        }

        public static void HostSetString(string token, string text)
        {
            if (token != null) strings[token] = text ?? "";
        }
    }
}

namespace RoR2.ContentManagement
{
    public partial class ContentPack { }
}

namespace RoR2.Hologram
{
    public partial class HologramProjector : UnityEngine.MonoBehaviour { }
}
