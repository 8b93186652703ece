// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Materials and shaders: named property tables only, nothing is drawn.

using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // The properties every host shader declares: the ones the mod reads on stock materials.
        internal static readonly (string name, ShaderPropertyType type)[] HostCommonProperties =
        {
            ("_Color", ShaderPropertyType.Color),
            ("_TintColor", ShaderPropertyType.Color),
            ("_EmColor", ShaderPropertyType.Color),
            ("_MainTex", ShaderPropertyType.Texture),
            ("_EmTex", ShaderPropertyType.Texture),
            ("_NormalTex", ShaderPropertyType.Texture),
            ("_RemapTex", ShaderPropertyType.Texture),
            ("_EmPower", ShaderPropertyType.Float),
            ("_Cull", ShaderPropertyType.Float),
            ("_ExternalAlpha", ShaderPropertyType.Float),
        };

        /// <summary>
        /// Every shader in this stub lists the same ten properties whatever its name. So property
        /// counts, names and indices do not describe a real shader as they do in Unity.
        /// </summary>
        private readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>(HostCommonProperties);

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name ?? "", out int id))
                {
                    id = idNames.Count + 1;
                    ids[name ?? ""] = id;
                    idNames.Add(name ?? "");
                }
                return id;
            }
        }

        internal static string HostIdToName(int id)
        {
            lock (ids)
                return id > 0 && id <= idNames.Count ? idNames[id - 1] : "";
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity's Find returns null for a name it cannot find. This stub makes and caches a
            // shader for any non-empty name, so a null check after Find never fires for such a
            // name here.
            if (!found.TryGetValue(name, out Shader s) || !s)
                found[name] = s = new Shader { name = name };
            return s;
        }

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].name;
        public int GetPropertyNameId(int index) => PropertyToID(properties[index].name);
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        public int FindPropertyIndex(string name) => properties.FindIndex(p => p.name == name);

        internal bool HostHas(string name) => FindPropertyIndex(name) >= 0;
    }

    public partial class Material : Object
    {
        // Property values by name. A copy made by a plain member-wise clone shares these tables
        // until it first touches them; the owner check gives it its own copy then.
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();
        private object owner;
        private Shader shaderField;

        // For a host copy made without a constructor argument.
        private Material() : this((Shader)null) { }

        public Material(Shader shader)
        {
            owner = this;
            // A material always has a shader; without one it gets the engine's error shader.
            this.shader = shader ?? Shader.Find("Hidden/InternalErrorShader");
            name = "";
        }

        public Material(Material source)
        {
            owner = this;
            if (source is null) throw new System.ArgumentNullException(nameof(source));
            source.Own();
            shaderField = source.shaderField;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            renderQueue = source.renderQueue;
            name = source.name;
        }

        private void Own()
        {
            if (ReferenceEquals(owner, this)) return;
            values = new Dictionary<string, object>(values);
            keywords = new HashSet<string>(keywords);
            owner = this;
        }

        private Dictionary<string, object> Values { get { Own(); return values; } }

        public Shader shader
        {
            get => shaderField;
            set
            {
                shaderField = value;
                if (value is null) return;
                // Properties the shader declares start at their defaults, as a new material does.
                foreach (var (n, t) in value.HostPropertyList())
                    if (!Values.ContainsKey(n)) Values[n] = Default(n, t);
            }
        }

        private static object Default(string name, ShaderPropertyType type)
        {
            switch (type)
            {
                case ShaderPropertyType.Color: return name == "_EmColor" ? new Color(0f, 0f, 0f, 1f) : new Color(1f, 1f, 1f, 1f);
                case ShaderPropertyType.Vector: return new Vector4(0f, 0f, 0f, 0f);
                case ShaderPropertyType.Texture: return null;
                default: return name == "_Cull" ? 2f : name == "_ExternalAlpha" ? 1f : 0f;
            }
        }

        /// <summary>
        /// In Unity, a material that keeps the default queue reports its shader's own queue. Here
        /// the getter gives -1 until a value is set.
        /// </summary>
        public int renderQueue { get; set; } = -1;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        /// <summary>
        /// Unity's HasProperty asks the material's shader. This one checks the value table, so any
        /// name once set through SetColor, SetFloat and the like reports true.
        /// </summary>
        public bool HasProperty(string name) => name != null && Values.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.HostIdToName(nameID));

        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.HostIdToName(nameID), value);
        public Color GetColor(string name) => Values.TryGetValue(name, out object v) && v is Color c ? c : v is Vector4 q ? new Color(q.x, q.y, q.z, q.w) : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(int nameID) => GetColor(Shader.HostIdToName(nameID));

        public void SetVector(string name, Vector4 value) => Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.HostIdToName(nameID), value);
        public Vector4 GetVector(string name) => Values.TryGetValue(name, out object v) && v is Vector4 q ? q : v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : new Vector4(0f, 0f, 0f, 0f);
        public Vector4 GetVector(int nameID) => GetVector(Shader.HostIdToName(nameID));

        public void SetFloat(string name, float value) => Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.HostIdToName(nameID), value);
        public float GetFloat(string name) => Values.TryGetValue(name, out object v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.HostIdToName(nameID));

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetTexture(string name, Texture value) => Values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.HostIdToName(nameID), value);
        public Texture GetTexture(string name) => Values.TryGetValue(name, out object v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.HostIdToName(nameID));

        public void SetTextureScale(string name, Vector2 value) => Values[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => Values[name + "_ST.offset"] = value;
        public Vector2 GetTextureScale(string name) => Values.TryGetValue(name + "_ST.scale", out object v) && v is Vector2 s ? s : new Vector2(1f, 1f);
        public Vector2 GetTextureOffset(string name) => Values.TryGetValue(name + "_ST.offset", out object v) && v is Vector2 s ? s : new Vector2(0f, 0f);

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (shaderField is object)
                foreach (var (n, t) in shaderField.HostPropertyList())
                    if (t == ShaderPropertyType.Texture) names.Add(n);
            foreach (var kv in Values)
                if (kv.Value is Texture && !names.Contains(kv.Key)) names.Add(kv.Key);
            return names.ToArray();
        }

        public string[] shaderKeywords
        {
            get { Own(); var a = new string[keywords.Count]; keywords.CopyTo(a); return a; }
            set { Own(); keywords = new HashSet<string>(value ?? new string[0]); }
        }

        public void EnableKeyword(string keyword) { Own(); keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { Own(); keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { Own(); return keywords.Contains(keyword); }

        public void CopyPropertiesFromMaterial(Material source)
        {
            if (source is null) return;
            source.Own();
            foreach (var kv in source.values) Values[kv.Key] = kv.Value;
        }
    }

    public partial class Shader
    {
        internal List<(string name, ShaderPropertyType type)> HostPropertyList() => properties;
    }

    // Values a renderer draws with on top of its materials; stored only.
    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> HostValues = new Dictionary<int, object>();

        public bool isEmpty => HostValues.Count == 0;
        public void Clear() => HostValues.Clear();

        public void SetFloat(int nameID, float value) => HostValues[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => HostValues.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => HostValues[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => HostValues.TryGetValue(nameID, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => HostValues[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => HostValues.TryGetValue(nameID, out object v) && v is Vector4 q ? q : new Vector4(0f, 0f, 0f, 0f);

        public void SetTexture(int nameID, Texture value) => HostValues[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => HostValues.TryGetValue(nameID, out object v) ? v as Texture : null;

        internal void HostCopyFrom(MaterialPropertyBlock other)
        {
            HostValues.Clear();
            if (other is null) return;
            foreach (var kv in other.HostValues) HostValues[kv.Key] = kv.Value;
        }
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    // The host has no graphics device, as a dedicated server has none.
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Vulkan = 21 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}
