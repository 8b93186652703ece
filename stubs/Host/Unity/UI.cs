// Stand-in for the host (Unity engine: scenes, events, UI, TextMesh Pro): not the real library.
// Written from the mod's calls. Scenes are names only; UI elements hold their values, nothing is drawn.

using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene : IEquatable<Scene>
    {
        private readonly int handle;
        private readonly string sceneName;

        internal Scene(int handle, string name)
        {
            this.handle = handle;
            sceneName = name;
        }

        // A default Scene is the "no scene" of a prefab: not valid.
        public string name => sceneName;
        public int buildIndex => handle == 0 ? -1 : handle - 1;
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => sceneName ?? "";
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static partial class SceneManager
    {
        // The game starts in its splash scene; the run helper moves on from there.
        private static Scene active = new Scene(1, "splash");
        private static int nextHandle = 2;

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        // The run helper moves the host between scenes with this: it makes a new active scene and
        // raises the engine's events, each handler's exception logged and not passed on.
        public static Scene HostSetActiveScene(string name)
        {
            Scene old = active;
            active = new Scene(nextHandle++, name ?? "");
            Raise(activeSceneChanged, h => h(old, active));
            Raise(sceneLoaded, h => h(active, LoadSceneMode.Single));
            return active;
        }

        private static void Raise<TDelegate>(TDelegate handlers, Action<TDelegate> call) where TDelegate : Delegate
        {
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList())
            {
                try { call((TDelegate)d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    // Listeners run in the order added; one listener's exception is logged and the rest still run.
    public abstract partial class UnityEventBase
    {
        private List<Delegate> listeners = new List<Delegate>();

        protected void HostAdd(Delegate d) { if (d != null) listeners = new List<Delegate>(listeners) { d }; }

        protected void HostRemove(Delegate d)
        {
            var copy = new List<Delegate>(listeners);
            int i = copy.LastIndexOf(d);
            if (i >= 0) { copy.RemoveAt(i); listeners = copy; }
        }

        public void RemoveAllListeners() => listeners = new List<Delegate>();

        protected void HostInvoke(Action<Delegate> call)
        {
            foreach (Delegate d in listeners)
            {
                try { call(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => HostAdd(call);
        public void RemoveListener(UnityAction call) => HostRemove(call);
        public void Invoke() => HostInvoke(d => ((UnityAction)d)());
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => HostAdd(call);
        public void RemoveListener(UnityAction<T0> call) => HostRemove(call);
        public void Invoke(T0 arg0) => HostInvoke(d => ((UnityAction<T0>)d)(arg0));
    }

    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => HostAdd(call);
        public void RemoveListener(UnityAction<T0, T1> call) => HostRemove(call);
        public void Invoke(T0 arg0, T1 arg1) => HostInvoke(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
    }

    public partial class Image : Graphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }
}

namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableWordWrapping { get; set; } = true;
    }
}
