// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Instantiate: a deep copy of a game object tree (fields copied by reflection, references inside
// the copied tree remapped to the copies), or a field copy of a data object.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object =>
            (T)HostClone(original, null, false, null, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)HostClone(original, parent, false, null, null, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)HostClone(original, parent, instantiateInWorldSpace, null, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)HostClone(original, null, false, position, rotation, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)HostClone(original, parent, false, position, rotation, false);

        // A deep copy that stays a prefab (no Awake/OnEnable), for the host's prefab tools.
        public static GameObject HostInstantiatePrefab(GameObject original) =>
            (GameObject)HostClone(original, null, false, null, null, true);

        static Object HostClone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, bool asPrefab)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = original.HostMemberwiseClone();
                var map = new Dictionary<Object, Object>(RefComparer.Instance);
                for (var t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, CopyValue(f.GetValue(copy), map, 0));
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var objects = new Dictionary<Object, Object>(RefComparer.Instance);
            var built = new List<GameObject>();
            GameObject root = CloneTree(src, objects, built);
            root.name = src.name + "(Clone)";
            root.hostCloned = true;

            foreach (var pair in objects)
                if (pair.Key is Component from && !(from is Transform))
                    CopyComponent(from, (Component)pair.Value, objects);

            Transform rt = root.transform;
            if (parent != null)
            {
                if (worldSpace)
                {
                    Vector3 wp = src.transform.position;
                    Quaternion wr = src.transform.rotation;
                    rt.HostAttachTo(parent);
                    rt.position = wp;
                    rt.rotation = wr;
                }
                else rt.HostAttachTo(parent);
            }
            else if (src.transform.hostParent != null)
            {
                // a copy of a child object starts where the original is in the world
                rt.position = src.transform.position;
                rt.rotation = src.transform.rotation;
            }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;

            if (asPrefab) root.HostIsPrefab = true;
            foreach (var go in built) go.hostSuspended = false;
            HostLoop.SyncTree(root);

            if (original is Component c) return objects[c];
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<GameObject> built)
        {
            var go = new GameObject(src.name) { hostSuspended = true };
            built.Add(go);
            go.layer = src.layer;
            go.tag = src.tag;
            go.HostSetActiveSilently(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            Transform srcTransform = src.transform, copyTransform = go.transform;
            copyTransform.localPosition = srcTransform.localPosition;
            copyTransform.localRotation = srcTransform.localRotation;
            copyTransform.localScale = srcTransform.localScale;
            foreach (var c in src.hostComponents)
            {
                if (c is Transform || c.hostDestroyed) continue;
                var copy = GameObject.HostCreateComponent(c.GetType());
                go.HostAttach(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.hostChildren)
            {
                var cc = CloneTree(child.gameObject, map, built);
                cc.transform.HostAttachTo(copyTransform);
            }
            return go;
        }

        static void CopyComponent(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).hostEnabled = b.hostEnabled;
            // This stub copies every instance field below the engine base types, private and
            // [NonSerialized] ones included, and skips only readonly ones. Unity's Instantiate
            // carries over only serialized fields, so other fields in its copy keep their initial
            // values, delegates included.
            for (var t = from.GetType(); t != null && !IsCoreBase(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    // A readonly field is never serialized: the copy keeps its own initial value.
                    if (!f.IsInitOnly) f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        static bool IsCoreBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour);

        // References to engine objects are remapped (or kept); arrays, lists, dictionaries, structs
        // and [Serializable] classes are copied; anything else is shared.
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type || depth > 8) return v;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                var et = t.GetElementType();
                if (!et.IsPrimitive && !et.IsEnum && et != typeof(string) && copy.Rank == 1)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsValueType)
            {
                if (!HasReferences(t)) return v;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(v, CopyValue(f.GetValue(v), map, depth + 1));
                return v;
            }
            if (t.IsGenericType)
            {
                var def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var item in (IList)v) list.Add(CopyValue(item, map, depth + 1));
                    return list;
                }
                // Unity does not serialize dictionaries or hash sets, so its Instantiate leaves
                // such fields at their initial values. This stub copies their entries instead.
                if (def == typeof(Dictionary<,>))
                {
                    var dict = (IDictionary)Activator.CreateInstance(t);
                    foreach (DictionaryEntry e in (IDictionary)v) dict[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
                    return dict;
                }
                if (def == typeof(HashSet<>))
                {
                    var set = Activator.CreateInstance(t);
                    var add = t.GetMethod("Add");
                    foreach (var item in (IEnumerable)v) add.Invoke(set, new[] { CopyValue(item, map, depth + 1) });
                    return set;
                }
            }
            if (t.IsSerializable && t.Assembly != typeof(object).Assembly)
            {
                var copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
                for (var bt = t; bt != null; bt = bt.BaseType)
                    foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
                return copy;
            }
            return v;
        }

        static readonly Dictionary<Type, bool> refCache = new Dictionary<Type, bool>();

        static bool HasReferences(Type t)
        {
            if (refCache.TryGetValue(t, out bool r)) return r;
            refCache[t] = false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum) continue;
                if (!ft.IsValueType || HasReferences(ft)) { r = true; break; }
            }
            refCache[t] = r;
            return r;
        }

        sealed class RefComparer : IEqualityComparer<Object>
        {
            public static readonly RefComparer Instance = new RefComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }
    }

    public partial class GameObject
    {
        internal void HostSetActiveSilently(bool value) => hostActiveSelf = value;

        static readonly Dictionary<PrimitiveType, Mesh> builtinMeshes = new Dictionary<PrimitiveType, Mesh>();

        // A game object holding a MeshFilter with the shared blank mesh named like the primitive
        // (bounds extents 0.5), a MeshRenderer and the matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!builtinMeshes.TryGetValue(type, out Mesh mesh) || !mesh)
            {
                mesh = new Mesh { name = type.ToString() };
                // Every primitive gets unit-cube bounds here. Unity's capsule and cylinder are two
                // units tall, and its plane is flat and ten units wide.
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one);
                builtinMeshes[type] = mesh;
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // In this stub the cylinder, plane and quad get a box collider. Unity gives its
                // cylinder a capsule collider and its plane and quad a mesh collider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }
}
