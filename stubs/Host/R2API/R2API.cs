// Stand-in for the host (the modding library, R2API): not the real library.
// Written from the mod's calls: language tokens, prefab clones, content registration and skins.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static partial class LanguageAPI
    {
        public static void Add(string key, string value) => Language.HostSetString(key, value);

        // Only the language the host runs in keeps the text.
        public static void Add(string key, string value, string language)
        {
            // R2API keeps text given for any other language and uses it once the game switches to
            // that language; this stub discards it.
            if (string.IsNullOrEmpty(language) || language == Language.currentLanguageName)
                Language.HostSetString(key, value);
        }
    }

    public static partial class PrefabAPI
    {
        // A renamed deep copy that is itself a prefab: it does not run until instantiated.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g)
                throw new ArgumentNullException(nameof(g));
            GameObject clone = UnityEngine.Object.HostInstantiatePrefab(g);
            clone.name = nameToSet;
            if (registerNetwork && !HostNetworkPrefabs.Contains(clone))
                HostNetworkPrefabs.Add(clone);
            return clone;
        }

        // Clones made with registerNetwork, as the network would spawn them.
        public static readonly List<GameObject> HostNetworkPrefabs = new List<GameObject>();
    }

    public static partial class ContentAddition
    {
        internal static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("R2API");

        // What the mod registered, read by RoR2Application.HostLoad to build the catalogs.
        public static class HostPending
        {
            public static readonly List<GameObject> bodies = new List<GameObject>();
            public static readonly List<GameObject> masters = new List<GameObject>();
            public static readonly List<GameObject> projectiles = new List<GameObject>();
            public static readonly List<GameObject> effects = new List<GameObject>();
            public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
            public static readonly List<SkillDef> skillDefs = new List<SkillDef>();
            public static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
            public static readonly List<Type> entityStates = new List<Type>();
            public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
            public static readonly List<ItemDef> itemDefs = new List<ItemDef>();
            public static readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();
            public static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();
            public static readonly List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();
        }

        /// <summary>
        /// This stub checks only for null and repeats. R2API's AddBody also refuses a prefab with
        /// no CharacterBody, and its AddMaster and AddProjectile refuse prefabs without a
        /// CharacterMaster or a ProjectileController.
        /// </summary>
        public static bool AddBody(GameObject bodyPrefab) => Add(HostPending.bodies, bodyPrefab, "body");
        public static bool AddMaster(GameObject masterPrefab) => Add(HostPending.masters, masterPrefab, "master");
        public static bool AddProjectile(GameObject projectilePrefab) => Add(HostPending.projectiles, projectilePrefab, "projectile");
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(HostPending.survivorDefs, survivorDef, "survivor");
        public static bool AddSkillDef(SkillDef skillDef) => Add(HostPending.skillDefs, skillDef, "skill def");
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(HostPending.skillFamilies, skillFamily, "skill family");
        public static bool AddBuffDef(BuffDef buffDef) => Add(HostPending.buffDefs, buffDef, "buff");
        public static bool AddItemDef(ItemDef itemDef) => Add(HostPending.itemDefs, itemDef, "item");
        public static bool AddEquipmentDef(EquipmentDef equipmentDef) => Add(HostPending.equipmentDefs, equipmentDef, "equipment");
        public static bool AddArtifactDef(ArtifactDef artifactDef) => Add(HostPending.artifactDefs, artifactDef, "artifact");
        public static bool AddNetworkSoundEventDef(NetworkSoundEventDef networkSoundEventDef) => Add(HostPending.networkSoundEventDefs, networkSoundEventDef, "network sound event");

        // An effect prefab needs an EffectComponent, as the effect manager spawns it through one.
        public static bool AddEffect(GameObject effect)
        {
            if (effect && !effect.GetComponent<EffectComponent>())
            {
                log.LogError($"Effect {effect.name} has no EffectComponent and was not added");
                return false;
            }
            return Add(HostPending.effects, effect, "effect");
        }

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
            => AddEntityState(typeof(T), out wasAdded);

        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = false;
            if (entityStateType == null || entityStateType.IsAbstract || !typeof(EntityState).IsAssignableFrom(entityStateType))
            {
                log.LogError($"{entityStateType} is not a concrete entity state and was not added");
                return new SerializableEntityStateType(entityStateType);
            }
            if (!HostPending.entityStates.Contains(entityStateType))
            {
                HostPending.entityStates.Add(entityStateType);
                wasAdded = true;
            }
            return new SerializableEntityStateType(entityStateType);
        }

        private static bool Add<T>(List<T> list, T content, string kind) where T : UnityEngine.Object
        {
            if (!content)
            {
                log.LogError($"A null {kind} was not added");
                return false;
            }
            if (list.Contains(content))
            {
                log.LogWarning($"The {kind} {content.name} was already added");
                return false;
            }
            list.Add(content);
            return true;
        }
    }

    public static partial class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo skin)
        {
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.name = skin.Name + "_params";
            skinParams.rendererInfos = skin.RendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
            skinParams.meshReplacements = skin.MeshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>();
            skinParams.gameObjectActivations = skin.GameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>();

            var def = ScriptableObject.CreateInstance<SkinDef>();
            def.name = skin.Name;
            def.nameToken = skin.NameToken;
            def.icon = skin.Icon;
            def.rootObject = skin.RootObject;
            def.baseSkins = skin.BaseSkins ?? Array.Empty<SkinDef>();
            def.skinDefParams = skinParams;
            return def;
        }

        // A blank 2x2 icon whose four pixels are the four colours.
        public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            // R2API draws each colour into its own part of a larger icon. This fills a 2x2 texture
            // instead, and SetPixels fills rows from the bottom, so top lands bottom-left, right
            // bottom-right, bottom top-left and left top-right.
            var tex = new Texture2D(2, 2);
            tex.SetPixels(new[] { top, right, bottom, left });
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
        }
    }
}

namespace R2API.ContentManagement
{
    // The mod only names this namespace in a using line.
    internal static class HostNamespace { }
}
