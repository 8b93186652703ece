// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Objects, game objects, components and behaviours, with the engine's destroyed-object semantics.

using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        static int hostNextId;
        int hostId = ++hostNextId;
        string hostName;
        internal bool hostDestroyed;

        public string name { get => HostGetName(); set => HostSetName(value); }
        internal virtual string HostGetName() => hostName;
        internal virtual void HostSetName(string value) => hostName = value;

        public int GetInstanceID() => hostId;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.hostDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => hostId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            HostLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            // The allowDestroyingAssets argument is ignored here, so any object is destroyed.
            // Unity refuses to destroy an asset unless the argument is true, and logs an error
            // instead.
            obj.HostDestroyNow();
        }

        // Plain data objects (materials, meshes, scriptable objects) just become destroyed.
        internal virtual void HostDestroyNow() => hostDestroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // When the target is a child, this stub marks its root. Unity's DontDestroyOnLoad
            // works only on root game objects: it warns and leaves a child in its scene.
            if (go) go.transform.root.gameObject.hostDontDestroy = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in HostLoop.LiveObjects())
            {
                if (go is T g) found.Add(g);
                foreach (var c in go.hostComponents)
                    if (c is T t && !c.hostDestroyed) found.Add(t);
            }
            return found.ToArray();
        }

        internal Object HostMemberwiseClone()
        {
            var copy = (Object)MemberwiseClone();
            copy.hostId = ++hostNextId;
            copy.hostDestroyed = false;
            return copy;
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> hostComponents = new List<Component>();
        readonly Transform hostTransform;
        bool hostActiveSelf = true;
        bool hostPrefab;
        internal bool hostSuspended;    // being built by Instantiate: no lifecycle yet
        internal bool hostLive;         // last lifecycle state delivered (Awake/OnEnable done)
        internal bool hostDontDestroy;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            hostTransform = new Transform();
            hostTransform.hostGameObject = this;
            hostComponents.Add(hostTransform);
            HostLoop.Register(this);
            // Objects made while the host builds an asset get no lifecycle until it is done.
            if (hostAssetScope > 0) { hostSuspended = true; hostAssetBuilt.Add(this); }
        }

        internal static int hostAssetScope;
        internal static readonly List<GameObject> hostAssetBuilt = new List<GameObject>();

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => hostTransform;
        /// <summary>
        /// Any int is stored as the layer here. Unity accepts only layers 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// This stub keeps any string as a tag, and CompareTag only compares strings. Unity rejects
        /// a tag that is not defined in the project's tag list: it throws on set and logs an error
        /// on compare.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;

        // Prefab objects (and their children) get no Update/Start/coroutines; components added to
        // them get no Awake/OnEnable until the prefab is instantiated.
        public bool HostIsPrefab
        {
            get => hostPrefab;
            set { if (hostPrefab == value) return; hostPrefab = value; HostLoop.SyncTree(this); }
        }

        // A loaded asset is a prefab that no Instantiate made: it belongs to no scene.
        internal bool hostCloned;

        public SceneManagement.Scene scene
        {
            get
            {
                GameObject root = transform.root.gameObject;
                return root.hostPrefab && !root.hostCloned ? default : SceneManagement.SceneManager.GetActiveScene();
            }
        }

        public bool activeSelf => hostActiveSelf;
        // A prefab is in no scene, so it and its children are never active in a hierarchy.
        public bool activeInHierarchy => hostActiveSelf && !hostPrefab && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Active along its own parent chain, prefab or not: what the component searches look at.
        internal bool HostActiveChain => hostActiveSelf && (transform.parent == null || transform.parent.gameObject.HostActiveChain);

        public void SetActive(bool value)
        {
            if (hostActiveSelf == value) return;
            hostActiveSelf = value;
            HostLoop.SyncTree(this);
        }

        internal bool HostInPrefab
        {
            get
            {
                for (Transform t = transform; t != null; t = t.hostParent)
                    if (t.gameObject.hostPrefab || t.gameObject.hostSuspended) return true;
                return false;
            }
        }

        // Live: receives the lifecycle (not destroyed, active in the hierarchy, not a prefab).
        internal bool HostIsLive => !hostDestroyed && activeInHierarchy && !HostInPrefab;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException($"AddComponent: {componentType} is not a concrete Component type");
            // This stub does not look at [RequireComponent] or [DisallowMultipleComponent]. Unity
            // adds the required components first and refuses a second copy of a disallowed one.
            var c = HostCreateComponent(componentType);
            HostAttach(c);
            if (c is MonoBehaviour mb) HostLoop.Sync(mb);
            return c;
        }

        internal static Component HostCreateComponent(Type type)
        {
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return (Component)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            }
        }

        internal void HostAttach(Component c)
        {
            c.hostGameObject = this;
            hostComponents.Add(c);
            HostLoop.ComponentAdded(c);
        }

        public T GetComponent<T>()
        {
            foreach (var c in hostComponents)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in hostComponents)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (var c in hostComponents)
                for (var t = c.GetType(); t != null; t = t.BaseType)
                    if (t.Name == type) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in hostComponents)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || HostActiveChain) CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            if (includeInactive || HostActiveChain) CollectInChildren(this, includeInactive, result);
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            foreach (var c in go.hostComponents)
                if (c is T t) list.Add(t);
            foreach (var child in go.transform.hostChildren.ToArray())
                if (includeInactive || child.gameObject.hostActiveSelf)
                    CollectInChildren(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.hostParent)
            {
                if (!includeInactive && !t.gameObject.HostActiveChain) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (var go in HostLoop.LiveObjects())
                if (go.name == name) return go;
            return null;
        }

        internal override void HostDestroyNow()
        {
            if (hostDestroyed) return;
            // deliver OnDisable to everything still live, then OnDestroy, children first
            hostActiveSelf = false;
            HostLoop.SyncTree(this);
            DestroyTree(this);
            transform.HostDetachFromParent();
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.hostChildren.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go.hostComponents.ToArray()) c.HostFinish();
            go.hostComponents.Clear();
            go.hostDestroyed = true;
        }
    }

    public partial class Component : Object
    {
        internal GameObject hostGameObject;

        public GameObject gameObject => hostGameObject;
        public Transform transform => hostGameObject?.transform;
        public string tag { get => hostGameObject.tag; set => hostGameObject.tag = value; }
        public bool CompareTag(string t) => hostGameObject.tag == t;

        internal override string HostGetName() => hostGameObject?.name;
        internal override void HostSetName(string value) { if (hostGameObject != null) hostGameObject.name = value; }

        public T GetComponent<T>() => hostGameObject.GetComponent<T>();
        public Component GetComponent(Type type) => hostGameObject.GetComponent(type);
        public Component GetComponent(string type) => hostGameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => hostGameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => hostGameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => hostGameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => hostGameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => hostGameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => hostGameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => hostGameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => hostGameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => hostGameObject.GetComponentInParent<T>(includeInactive);

        internal override void HostDestroyNow()
        {
            if (hostDestroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                mb.hostDestroying = true;
                HostLoop.Sync(mb);
            }
            HostFinish();
            hostGameObject?.hostComponents.Remove(this);
        }

        // OnDestroy (for behaviours that woke up), then destroyed.
        internal void HostFinish()
        {
            if (hostDestroyed) return;
            if (this is MonoBehaviour mb)
            {
                HostLoop.StopCoroutinesOf(mb);
                if (mb.hostAwoken) HostLoop.Invoke(mb, HostLoop.Methods(mb).OnDestroy);
            }
            hostDestroyed = true;
            HostLoop.ComponentRemoved(this);
        }
    }

    public partial class Behaviour : Component
    {
        internal bool hostEnabled = true;

        public bool enabled
        {
            get => hostEnabled;
            set
            {
                if (hostEnabled == value) return;
                hostEnabled = value;
                if (this is MonoBehaviour mb) HostLoop.Sync(mb);
            }
        }

        public bool isActiveAndEnabled => hostEnabled && hostGameObject != null && hostGameObject.HostIsLive;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool hostAwoken, hostEnabledCalled, hostStarted, hostDestroying;
        internal long hostSeq;

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (hostGameObject == null || !hostGameObject.HostIsLive)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return HostLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.hostDone = true;
        }

        public void StopAllCoroutines() => HostLoop.StopCoroutinesOf(this);

        public static void print(object message) => Debug.Log(message);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so;
            try { so = (ScriptableObject)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { so = (ScriptableObject)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type); }
            so.name = "";
            HostLoop.InvokeByName(so, "Awake");
            HostLoop.InvokeByName(so, "OnEnable");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
