// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// The catalogs: each assigns indices to the host's own content and the mod's registered content.

using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public static partial class BodyCatalog
    {
        private static readonly List<GameObject> bodies = new List<GameObject>();

        internal static void HostBuild(IEnumerable<GameObject> prefabs)
        {
            bodies.Clear();
            foreach (GameObject p in prefabs)
            {
                if (!p || bodies.Contains(p) || bodies.Any(b => b.name == p.name)) continue;
                CharacterBody body = p.GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)bodies.Count;
                bodies.Add(p);
            }
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            // A lookup made before HostLoad builds the host's own content first, so it can find a
            // body before load. In the game this catalog stays empty until its initializer runs
            // during load.
            HostContent.EnsureCatalogs();
            int i = bodies.FindIndex(b => b && b.name == bodyName);
            return i < 0 ? BodyIndex.None : (BodyIndex)i;
        }

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
            => (int)bodyIndex >= 0 && (int)bodyIndex < bodies.Count ? bodies[(int)bodyIndex] : null;

        public static string GetBodyName(BodyIndex bodyIndex)
        {
            GameObject p = GetBodyPrefab(bodyIndex);
            return p ? p.name : null;
        }
    }

    public static partial class SurvivorCatalog
    {
        private static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors;

        internal static void HostBuild(IEnumerable<SurvivorDef> defs)
        {
            survivors.Clear();
            foreach (SurvivorDef d in defs)
            {
                if (!d || survivors.Contains(d)) continue;
                if (string.IsNullOrEmpty(d.cachedName)) d.cachedName = d.name;
                d.survivorIndex = (SurvivorIndex)survivors.Count;
                survivors.Add(d);
            }
            survivors.Sort((a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition));
            for (int i = 0; i < survivors.Count; i++) survivors[i].survivorIndex = (SurvivorIndex)i;
        }

        public static SurvivorDef FindSurvivorDef(string cachedName) => survivors.Find(s => s.cachedName == cachedName);
    }

    public static partial class MasterCatalog
    {
        private static readonly List<GameObject> masters = new List<GameObject>();

        internal static void HostBuild(IEnumerable<GameObject> prefabs)
        {
            masters.Clear();
            foreach (GameObject p in prefabs)
                if (p && !masters.Contains(p) && !masters.Any(m => m.name == p.name)) masters.Add(p);
        }

        public static GameObject FindMasterPrefab(string name)
        {
            HostContent.EnsureCatalogs();
            return masters.Find(m => m && m.name == name);
        }
    }

    public static partial class ItemCatalog
    {
        private static readonly List<ItemDef> items = new List<ItemDef>();

        public static int itemCount { get { HostContent.EnsureCatalogs(); return items.Count; } }
        public static IEnumerable<ItemDef> allItemDefs { get { HostContent.EnsureCatalogs(); return items; } }

        internal static void HostBuild(IEnumerable<ItemDef> defs)
        {
            items.Clear();
            foreach (ItemDef d in defs)
            {
                if (!d || items.Contains(d)) continue;
                d.itemIndex = (ItemIndex)items.Count;
                items.Add(d);
            }
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            HostContent.EnsureCatalogs();
            return (int)itemIndex >= 0 && (int)itemIndex < items.Count ? items[(int)itemIndex] : null;
        }

        public static ItemIndex FindItemIndex(string itemName)
        {
            HostContent.EnsureCatalogs();
            ItemDef d = items.Find(i => i.name == itemName);
            return d ? d.itemIndex : ItemIndex.None;
        }
    }

    public static partial class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> equipment = new List<EquipmentDef>();

        internal static void HostBuild(IEnumerable<EquipmentDef> defs)
        {
            equipment.Clear();
            foreach (EquipmentDef d in defs)
            {
                if (!d || equipment.Contains(d)) continue;
                d.equipmentIndex = (EquipmentIndex)equipment.Count;
                equipment.Add(d);
            }
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
            => (int)equipmentIndex >= 0 && (int)equipmentIndex < equipment.Count ? equipment[(int)equipmentIndex] : null;

        public static EquipmentIndex FindEquipmentIndex(string equipmentName)
        {
            EquipmentDef d = equipment.Find(e => e.name == equipmentName);
            return d ? d.equipmentIndex : EquipmentIndex.None;
        }
    }

    public static partial class EntityStateCatalog
    {
        private static readonly List<Type> stateTypes = new List<Type>();

        internal static void HostBuild(IEnumerable<Type> types)
        {
            stateTypes.Clear();
            foreach (Type t in types)
                if (t != null && typeof(EntityState).IsAssignableFrom(t) && !stateTypes.Contains(t)) stateTypes.Add(t);
        }

        public static EntityStateIndex GetStateIndex(Type entityStateType)
        {
            int i = stateTypes.IndexOf(entityStateType);
            return i < 0 ? EntityStateIndex.Invalid : (EntityStateIndex)i;
        }

        public static Type GetStateType(EntityStateIndex entityStateIndex)
            => (int)entityStateIndex >= 0 && (int)entityStateIndex < stateTypes.Count ? stateTypes[(int)entityStateIndex] : null;

        public static EntityState InstantiateState(EntityStateIndex entityStateIndex) => InstantiateState(GetStateType(entityStateIndex));

        public static EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || stateType.IsAbstract || !typeof(EntityState).IsAssignableFrom(stateType)) return null;
            return (EntityState)Activator.CreateInstance(stateType);
        }

        public static EntityState InstantiateState(SerializableEntityStateType serializableStateType)
            => InstantiateState(serializableStateType.stateType);

        // Finds a state type by its full or assembly-qualified name in the loaded assemblies.
        internal static Type HostFindType(string typeName)
        {
            Type t = Type.GetType(typeName, false);
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = asm.GetType(typeName, false);
                if (t != null) return t;
            }
            return null;
        }
    }

    public static partial class ProjectileCatalog
    {
        private static readonly List<GameObject> projectiles = new List<GameObject>();

        internal static void HostBuild(IEnumerable<GameObject> prefabs)
        {
            projectiles.Clear();
            foreach (GameObject p in prefabs)
                if (p && !projectiles.Contains(p)) projectiles.Add(p);
        }

        public static int GetProjectileIndex(GameObject projectileObject) => projectiles.IndexOf(projectileObject);
    }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node parent { get; private set; }
            public readonly List<Node> children = new List<Node>();

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
                parent?.children.Add(this);
            }
        }
    }

    public static partial class RoR2Application
    {
        public static event Action onLoad;
        public static event Action onFixedUpdate;
        public static bool loadFinished { get; private set; }
        /// <summary>
        /// The seed is a fixed constant, so this stub gives the same random sequence on every run,
        /// unlike the game, whose application generator is seeded from the clock.
        /// </summary>
        public static Xoroshiro128Plus rng = new Xoroshiro128Plus(0x5eed5eedUL);

        // Builds every catalog from the host's content plus the mod's registered content, then raises onLoad.
        public static void HostLoad()
        {
            if (!HostDriver.instance)
            {
                var driver = new GameObject("RoR2Application");
                UnityEngine.Object.DontDestroyOnLoad(driver);
                HostDriver.instance = driver.AddComponent<HostDriver>();
            }
            if (loadFinished) return;
            HostContent.BuildCatalogs(true);
            loadFinished = true;
            if (onLoad == null) return;
            foreach (Action a in onLoad.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Lives on the application object and raises onFixedUpdate each fixed step.
        public partial class HostDriver : MonoBehaviour
        {
            internal static HostDriver instance;

            private void FixedUpdate()
            {
                if (onFixedUpdate == null) return;
                foreach (Action a in onFixedUpdate.GetInvocationList())
                {
                    try { a(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
