// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Lines, trails, particles, lights, animators: their settings as plain data, nothing is drawn.

using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        // Replaced on every change, never written in place, so a member-wise clone keeps its own.
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => points.Length;
            set
            {
                var a = new Vector3[Math.Max(0, value)];
                Array.Copy(points, a, Math.Min(points.Length, a.Length));
                points = a;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length)
                throw new ArgumentOutOfRangeException(nameof(index), $"LineRenderer.SetPosition: {index} of {points.Length}");
            var a = (Vector3[])points.Clone();
            a[index] = position;
            points = a;
        }

        public Vector3 GetPosition(int index) => points[index];

        public void SetPositions(Vector3[] positions)
        {
            var a = (Vector3[])points.Clone();
            Array.Copy(positions, a, Math.Min(positions.Length, a.Length));
            points = a;
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Length);
            Array.Copy(points, positions, n);
            return n;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        /// <summary>
        /// Always 0 because the trail lays down no points here. In Unity this counts the points the
        /// trail has recorded while moving.
        /// </summary>
        public int positionCount => 0;
        /// <summary>
        /// Does nothing, since there are never points to remove.
        /// </summary>
        public void Clear() { }
    }

    public partial class ParticleSystemRenderer : Renderer { }

    public partial class ParticleSystem : Component
    {
        private MinMaxGradient startColorValue = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        private ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        private bool overLifetimeOn, bySpeedOn, trailsOn;
        private MinMaxGradient overLifetime = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        private MinMaxGradient bySpeed = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        private MinMaxGradient trailColorOverLifetime = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        private MinMaxGradient trailColorOverTrail = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);

        // Modules are views onto their particle system: setting a field changes the system.
        public partial struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColorValue; set => ps.startColorValue = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.scaling; set => ps.scaling = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.overLifetimeOn; set => ps.overLifetimeOn = value; }
            public MinMaxGradient color { get => ps.overLifetime; set => ps.overLifetime = value; }
        }

        public partial struct ColorBySpeedModule
        {
            private readonly ParticleSystem ps;
            internal ColorBySpeedModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.bySpeedOn; set => ps.bySpeedOn = value; }
            public MinMaxGradient color { get => ps.bySpeed; set => ps.bySpeed = value; }
        }

        public partial struct TrailModule
        {
            private readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.trailsOn; set => ps.trailsOn = value; }
            public MinMaxGradient colorOverLifetime { get => ps.trailColorOverLifetime; set => ps.trailColorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => ps.trailColorOverTrail; set => ps.trailColorOverTrail = value; }
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public partial class Camera : Behaviour { }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public partial class AnimationClip : Object { }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
    }

    // Parameter and layer values kept in tables; no animation plays.
    public partial class Animator : Behaviour
    {
        // A member-wise clone (Instantiate) shares these tables until it first touches them; the
        // owner check gives it its own copies then.
        private Dictionary<int, float> floatsField = new Dictionary<int, float>();
        private Dictionary<int, int> intsField = new Dictionary<int, int>();
        private Dictionary<int, bool> boolsField = new Dictionary<int, bool>();
        private HashSet<int> triggersField = new HashSet<int>();
        private Dictionary<int, float> layerWeightsField = new Dictionary<int, float>();
        private Dictionary<int, int> currentStateField = new Dictionary<int, int>();
        // Held weakly so the engine's copy, which remaps references to copied components, keeps
        // pointing at the original.
        private WeakReference owner;

        private void Own()
        {
            if (owner != null && ReferenceEquals(owner.Target, this)) return;
            floatsField = new Dictionary<int, float>(floatsField);
            intsField = new Dictionary<int, int>(intsField);
            boolsField = new Dictionary<int, bool>(boolsField);
            triggersField = new HashSet<int>(triggersField);
            layerWeightsField = new Dictionary<int, float>(layerWeightsField);
            currentStateField = new Dictionary<int, int>(currentStateField);
            owner = new WeakReference(this);
        }

        private Dictionary<int, float> floats { get { Own(); return floatsField; } }
        private Dictionary<int, int> ints { get { Own(); return intsField; } }
        private Dictionary<int, bool> bools { get { Own(); return boolsField; } }
        private HashSet<int> triggers { get { Own(); return triggersField; } }
        private Dictionary<int, float> layerWeights { get { Own(); return layerWeightsField; } }
        public Dictionary<int, int> HostCurrentState { get { Own(); return currentStateField; } }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Fixed at false. Unity returns true when the animator uses a humanoid avatar.
        /// </summary>
        public bool isHuman => false;
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public List<string> HostLayers { get; set; } = new List<string> { "Base Layer" };

        public int layerCount => HostLayers.Count;
        /// <summary>
        /// Always an empty array, whatever the controller. Unity lists the parameters defined by
        /// the assigned controller.
        /// </summary>
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            // Stable across runs: FNV-1a over the UTF-16 characters.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public string GetLayerName(int layerIndex) => layerIndex >= 0 && layerIndex < HostLayers.Count ? HostLayers[layerIndex] : null;
        public int GetLayerIndex(string layerName) => HostLayers.IndexOf(layerName);
        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        /// <summary>
        /// Always false. Unity looks the state up in the controller's layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => false;

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => floats[id] = value;
        /// <summary>
        /// The damping arguments are ignored and the value is set at once. In Unity the value moves
        /// toward the target over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => ints.TryGetValue(StringToHash(name), out int v) ? v : 0;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => bools.TryGetValue(StringToHash(name), out bool v) && v;
        public bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;
        /// <summary>
        /// A trigger stays set until ResetTrigger, because no transitions run to consume it. In
        /// Unity a transition clears the trigger when it fires.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);

        /// <summary>
        /// normalizedTime is ignored, and layer -1 is stored as layer 0. In Unity, -1 plays the
        /// first state of that name found on any layer.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => HostCurrentState[Math.Max(0, layer)] = StringToHash(stateName);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => HostCurrentState[Math.Max(0, layer)] = stateNameHash;
        /// <summary>
        /// There is no blend: the target state is recorded at once. In Unity the crossfade runs
        /// over the given duration.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1) => Play(stateName, layer);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1) => Play(stateName, layer);

        /// <summary>
        /// Update and Rebind do nothing here. In Unity, Update advances the state machine by
        /// deltaTime and Rebind rebinds animated properties.
        /// </summary>
        public void Update(float deltaTime) { }
        public void Rebind() { }
    }
}
