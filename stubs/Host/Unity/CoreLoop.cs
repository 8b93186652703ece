// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// The frame loop: lifecycle messages found by reflection, execution order, coroutines, deferred Destroy.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour hostOwner;
        internal readonly Stack<IEnumerator> hostStack = new Stack<IEnumerator>();
        internal HostLoop.Wait hostWait;
        internal double hostUntil;
        internal int hostFrame;
        internal Coroutine hostAwait;
        internal bool hostDone;

        internal Coroutine() { }
    }

    public partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float hostSeconds;
        public WaitForSeconds(float seconds) { hostSeconds = seconds; }
    }

    public partial class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float hostSeconds;
        public WaitForSecondsRealtime(float time) { hostSeconds = time; }
    }

    public partial class WaitForFixedUpdate : YieldInstruction { }
    public partial class WaitForEndOfFrame : YieldInstruction { }

    public static partial class HostLoop
    {
        internal enum Wait { Frame, Seconds, Realtime, Fixed, EndOfFrame, Coroutine }

        internal sealed class MessageTable
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;
            public int Order;
        }

        public const float FrameSeconds = 1f / 60f;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();   // by execution order, then creation
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> destroyQueue = new List<(Object, double)>();
        static readonly Dictionary<Type, MessageTable> tables = new Dictionary<Type, MessageTable>();
        static long seq;
        static double fixedAccumulator;
        internal static bool inFixedStep;
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> rigidbodies = new List<Rigidbody>();

        // ---- the frame ----

        public static void Frame()
        {
            // Every frame advances the clock by exactly FrameSeconds (1/60 s of unscaled time,
            // times timeScale for scaled time), whereas Unity measures how long each real frame
            // took.
            Time.HostBeginFrame(FrameSeconds);
            RunPendingStarts();
            fixedAccumulator += Time.deltaTime;
            // Fixed steps catch up with no limit per frame, whereas Unity caps the catch-up
            // through Time.maximumDeltaTime. With both the frame and the fixed step at their
            // default of 1/60 s, this runs one fixed step per frame. A fixedDeltaTime of 0 or less
            // skips fixed steps entirely.
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime - 1e-6)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.HostFixedStep();
                inFixedStep = true;
                try
                {
                    Pass(t => t.FixedUpdate);
                    Physics.HostStep(Time.fixedDeltaTime);
                    ResumeCoroutines(Wait.Fixed);
                }
                finally { inFixedStep = false; }
                RunPendingStarts();
            }
            RunPendingStarts();
            Pass(t => t.Update);
            ResumeCoroutines(Wait.Frame);
            Pass(t => t.LateUpdate);
            // Nothing is rendered here, so WaitForEndOfFrame coroutines resume straight after
            // LateUpdate, whereas Unity resumes them after the frame has been rendered.
            ResumeCoroutines(Wait.EndOfFrame);
            RunDestroyQueue(false);
            Input.HostEndFrame();
            Compact();
        }

        public static void RunFor(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / FrameSeconds - 1e-4);
            for (int i = 0; i < frames; i++) Frame();
        }

        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            double start = Time.unscaledTimeAsDouble;
            while (!done())
            {
                if (Time.unscaledTimeAsDouble - start >= maxSeconds - 1e-6) return done();
                Frame();
            }
            return true;
        }

        // Destroys every live object (not prefabs/assets, not DontDestroyOnLoad) and pending work.
        public static void Reset()
        {
            foreach (var go in objects.ToArray())
            {
                if (go.hostDestroyed || go.transform.hostParent != null) continue;
                if (go.hostDontDestroy || go.HostIsPrefab) continue;
                go.HostDestroyNow();
            }
            RunDestroyQueue(true);
            foreach (var c in coroutines) if (!c.hostOwner) c.hostDone = true;
            Input.HostReset();
            Compact();
        }

        // ---- registry ----

        internal static void Register(GameObject go) => objects.Add(go);

        internal static IEnumerable<GameObject> LiveObjects()
        {
            foreach (var go in objects.ToArray())
                if (go.HostIsLive) yield return go;
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.hostSeq = ++seq;
                int order = Methods(mb).Order;
                int i = behaviours.Count;
                while (i > 0 && Methods(behaviours[i - 1]).Order > order) i--;
                behaviours.Insert(i, mb);
                pendingStart.Add(mb);
            }
            else if (c is Collider col) colliders.Add(col);
            else if (c is Rigidbody rb) rigidbodies.Add(rb);
        }

        internal static void ComponentRemoved(Component c)
        {
            if (c is Collider col) colliders.Remove(col);
            else if (c is Rigidbody rb) rigidbodies.Remove(rb);
        }

        static void Compact()
        {
            objects.RemoveAll(o => o.hostDestroyed);
            behaviours.RemoveAll(b => b.hostDestroyed);
            pendingStart.RemoveAll(b => b.hostDestroyed || b.hostStarted);
            coroutines.RemoveAll(c => c.hostDone);
        }

        // ---- lifecycle ----

        internal static MessageTable Methods(MonoBehaviour mb)
        {
            var type = mb.GetType();
            if (tables.TryGetValue(type, out var t)) return t;
            t = new MessageTable
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), FixedUpdate = Find(type, "FixedUpdate"), LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
            };
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            t.Order = attr?.order ?? 0;
            tables[type] = t;
            return t;
        }

        static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static object Invoke(object target, MethodInfo m)
        {
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        internal static void InvokeByName(object target, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo m = null;
            for (var t = target.GetType(); t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, flags | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Invoke(target, m);
        }

        // Brings one behaviour's Awake/OnEnable/OnDisable in line with its object's state.
        internal static void Sync(MonoBehaviour mb)
        {
            if (mb.hostDestroyed || mb.hostGameObject == null) return;
            var t = Methods(mb);
            bool live = !mb.hostDestroying && mb.hostGameObject.HostIsLive;
            if (live && !mb.hostAwoken)
            {
                mb.hostAwoken = true;
                Invoke(mb, t.Awake);
                if (mb.hostDestroyed) return;
                live = !mb.hostDestroying && mb.hostGameObject.HostIsLive;
            }
            bool want = live && mb.hostEnabled;
            if (want && !mb.hostEnabledCalled)
            {
                mb.hostEnabledCalled = true;
                Invoke(mb, t.OnEnable);
            }
            else if (!want && mb.hostEnabledCalled)
            {
                mb.hostEnabledCalled = false;
                Invoke(mb, t.OnDisable);
            }
            if (!live) StopCoroutinesOf(mb);
        }

        // Re-syncs every behaviour under go (after SetActive, SetParent, prefab flag...).
        internal static void SyncTree(GameObject go)
        {
            bool live = go.HostIsLive;
            if (live != go.hostLive || !live)
            {
                go.hostLive = live;
                foreach (var c in go.hostComponents.ToArray())
                    if (c is MonoBehaviour mb && mb.hostGameObject == go) Sync(mb);
            }
            else
            {
                foreach (var c in go.hostComponents.ToArray())
                    if (c is MonoBehaviour mb && mb.hostGameObject == go && (!mb.hostAwoken || mb.hostEnabledCalled != mb.hostEnabled)) Sync(mb);
            }
            foreach (var child in go.transform.hostChildren.ToArray()) SyncTree(child.gameObject);
        }

        static bool Runnable(MonoBehaviour mb) =>
            !mb.hostDestroyed && mb.hostStarted && mb.hostEnabled && mb.hostGameObject != null && mb.hostGameObject.HostIsLive;

        static void RunPendingStarts()
        {
            if (pendingStart.Count == 0) return;
            foreach (var mb in pendingStart.ToArray())
            {
                if (mb.hostDestroyed || mb.hostStarted) continue;
                if (!mb.hostAwoken || !mb.hostEnabled || !mb.hostGameObject.HostIsLive) continue;
                mb.hostStarted = true;
                pendingStart.Remove(mb);
                var r = Invoke(mb, Methods(mb).Start);
                if (r is IEnumerator e && !mb.hostDestroyed && mb.hostGameObject.HostIsLive) StartCoroutine(mb, e);
            }
        }

        static void Pass(Func<MessageTable, MethodInfo> pick)
        {
            foreach (var mb in behaviours.ToArray())
            {
                var m = pick(Methods(mb));
                if (m == null || !Runnable(mb)) continue;
                Invoke(mb, m);
            }
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            double at = delay > 0f ? Time.timeAsDouble + delay : double.NegativeInfinity;
            destroyQueue.Add((obj, at));
        }

        static void RunDestroyQueue(bool all)
        {
            if (destroyQueue.Count == 0) return;
            double now = Time.timeAsDouble + 1e-6;
            var due = destroyQueue.Where(d => all || d.at <= now).ToList();
            destroyQueue.RemoveAll(d => all || d.at <= now);
            foreach (var (obj, _) in due)
            {
                if (!obj) continue;
                try { obj.HostDestroyNow(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { hostOwner = owner };
            c.hostStack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutinesOf(MonoBehaviour mb)
        {
            foreach (var c in coroutines)
                if (c.hostOwner == (object)mb) c.hostDone = true;
        }

        static void ResumeCoroutines(Wait phase)
        {
            if (coroutines.Count == 0) return;
            foreach (var c in coroutines.ToArray())
            {
                if (c.hostDone) continue;
                var owner = c.hostOwner;
                if (owner.hostDestroyed || owner.hostGameObject == null || !owner.hostGameObject.HostIsLive)
                {
                    c.hostDone = true;
                    continue;
                }
                if (Ready(c, phase)) Step(c);
            }
        }

        static bool Ready(Coroutine c, Wait phase)
        {
            switch (c.hostWait)
            {
                case Wait.Fixed: return phase == Wait.Fixed;
                case Wait.EndOfFrame: return phase == Wait.EndOfFrame;
                case Wait.Frame: return phase == Wait.Frame && Time.frameCount > c.hostFrame;
                case Wait.Seconds: return phase == Wait.Frame && Time.frameCount > c.hostFrame && Time.timeAsDouble + 1e-6 >= c.hostUntil;
                case Wait.Realtime: return phase == Wait.Frame && Time.frameCount > c.hostFrame && Time.unscaledTimeAsDouble + 1e-6 >= c.hostUntil;
                case Wait.Coroutine: return phase == Wait.Frame && (c.hostAwait == null || c.hostAwait.hostDone);
            }
            return false;
        }

        static void Step(Coroutine c)
        {
            while (!c.hostDone)
            {
                if (c.hostStack.Count == 0) { c.hostDone = true; return; }
                var top = c.hostStack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.hostDone = true;
                    return;
                }
                if (c.hostDone) return;
                if (!moved) { c.hostStack.Pop(); continue; }
                c.hostFrame = Time.frameCount;
                switch (top.Current)
                {
                    case null: c.hostWait = Wait.Frame; return;
                    case WaitForSeconds w: c.hostWait = Wait.Seconds; c.hostUntil = Time.timeAsDouble + w.hostSeconds; return;
                    case WaitForSecondsRealtime w: c.hostWait = Wait.Realtime; c.hostUntil = Time.unscaledTimeAsDouble + w.hostSeconds; return;
                    case WaitForFixedUpdate _: c.hostWait = Wait.Fixed; return;
                    case WaitForEndOfFrame _: c.hostWait = Wait.EndOfFrame; return;
                    case Coroutine other:
                        if (other.hostDone) continue;
                        c.hostWait = Wait.Coroutine; c.hostAwait = other; return;
                    case IEnumerator nested: c.hostStack.Push(nested); continue;
                    default: c.hostWait = Wait.Frame; return;
                }
            }
        }
    }
}
