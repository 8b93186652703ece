using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace KangMod
{

/// <summary>
/// Borrows vanilla Void Survivor / Nullifier / Engi / Merc effects and materials and
/// re-dresses them in the Kang colours. Every clone is made with InstantiateClone, so
/// the vanilla assets are never edited.
///
/// Colour reaches a particle system through several modules, line and trail renderers
/// through their gradients, lights through their colour, and a material through both
/// its colour properties and the _RemapTex ramp (TintMaterial).
/// </summary>
public static class KangVfx
{
    public static GameObject MuzzleFlash, Tracer, Impact, SmallExplosion, BigExplosion, RiftOpen;
    public static GameObject TemporalMuzzleFlash, TemporalTracer, TemporalImpact;
    public static GameObject AirBlink, ChronoBlast, Shockwave, BeamLine;
    public static Material TimeLockOverlay, RewindAfterimage;

    public static readonly Color Magenta = new Color(0.78f, 0.22f, 1f);
    public static readonly Color Cyan = new Color(0.25f, 0.9f, 1f);
    public static readonly Color Amber = new Color(1f, 0.50f, 0.08f);
    public static readonly Color Gold = new Color(1f, 0.82f, 0.40f);
    public static readonly Color Violet = new Color(0.5f, 0.15f, 1f);

    private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("KangVfx");
    private static bool initialized;

    // ProjectileController keeps its flight loop sound in a private field
    private static readonly FieldInfo flightLoopField = typeof(ProjectileController).GetField(
        "flightSoundLoop", BindingFlags.NonPublic | BindingFlags.Instance);

    // Void-family shaders take their colour from the _RemapTex ramp; the others from
    // these colour properties.
    private static readonly int RemapTex = Shader.PropertyToID("_RemapTex");
    private static readonly int[] ColorProps =
    {
        Shader.PropertyToID("_TintColor"),
        Shader.PropertyToID("_Color"),
        Shader.PropertyToID("_EmColor"),
        Shader.PropertyToID("_RimColor"),
        Shader.PropertyToID("_EmissionColor"),
    };
    private static readonly Dictionary<(Color, Color), Texture2D> ramps = new();

    // in-memory ramped copy per (source material, c1, c2), shared by every effect that
    // uses that source.
    private static readonly Dictionary<(Material, Color, Color), Material> mats = new();

    public static void Init()
    {
        // Init runs once; a second call would clone and register every effect again under the same
        // names.
        if (initialized) return;
        initialized = true;

        MuzzleFlash = Effect(nameof(MuzzleFlash), "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab");
        Tracer = Effect(nameof(Tracer), "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab");
        // Impact must be built before the blink below, which clones the already-tinted Impact
        // under its own name, so Impact keeps its original sound.
        Impact = Effect(nameof(Impact), "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab");
        // the blink: the beam impact with the Imp Overlord end-of-teleport sound
        AirBlink = WithSound(Impact, "KangVfxAirBlink", KangSfx.Rewind.End);
        SmallExplosion = Effect(nameof(SmallExplosion), "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosionSmall.prefab");
        BigExplosion = Effect(nameof(BigExplosion), "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab");
        RiftOpen = Effect(nameof(RiftOpen), "RoR2/Base/Nullifier/NullifierSpawnEffect.prefab");

        // Same sources as the three above but in the Amber/Gold palette. TintMaterial caches per
        // palette, so these get their own material copies rather than sharing the magenta ones.
        TemporalMuzzleFlash = Effect(nameof(TemporalMuzzleFlash), "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab", Amber, Gold);
        TemporalTracer = Effect(nameof(TemporalTracer), "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab", Amber, Gold);
        TemporalImpact = Effect(nameof(TemporalImpact), "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab", Amber, Gold);
        // the blaster explosion in cyan, with the Nullifier root sound
        ChronoBlast = WithSound(Clone(nameof(ChronoBlast), "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab", Cyan, Color.Lerp(Cyan, Color.white, 0.6f)), null, KangSfx.TemporalStrain.Lock);

        Shockwave = Effect(nameof(Shockwave), "RoR2/Base/FallBoots/BootShockwave.prefab");
        // Cloned and tinted but never passed to Register, so it gets no VFXAttributes and is not
        // added as an effect.
        BeamLine = Clone(nameof(BeamLine), "RoR2/Base/Engi/LaserEngiTurret.prefab");

        TimeLockOverlay = Mat(nameof(TimeLockOverlay), "RoR2/Base/Merc/matMercEnergized.mat");
        RewindAfterimage = Mat(nameof(RewindAfterimage), "RoR2/Base/Common/VFX/matGhostEffect.mat");
    }

    private static GameObject Clone(string field, string key) => Clone(field, key, Magenta, Cyan);

    private static GameObject Clone(string field, string key, Color c1, Color c2)
    {
        // WaitForCompletion blocks until the asset is loaded, so Init finishes synchronously.
        var src = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
        if (!src)
        {
            log.LogError($"[KangVfx] {field}: failed to load {key}");
            return null;
        }
        var go = PrefabAPI.InstantiateClone(src, "KangVfx" + field, false);
        // Tint runs while this log message is built, so removing the line also removes the
        // recolouring.
        log.LogInfo($"[KangVfx] {field} <- {key}: {Tint(go, c1, c2)}");
        return go;
    }

    private static GameObject Effect(string field, string key) => Effect(field, key, Magenta, Cyan);

    public static GameObject Effect(string field, string key, Color c1, Color c2) =>
        Register(field, Clone(field, key, c1, c2));

    /// <summary>Sets the effect's sound. With name!=null a further clone is made under
    /// that name and added as an effect (null if rejected); otherwise fx itself is
    /// registered.</summary>
    public static GameObject WithSound(GameObject fx, string name, string sound)
    {
        if (!fx) return null;
        var go = name != null ? PrefabAPI.InstantiateClone(fx, name, false) : fx;
        var fc = go.GetComponent<EffectComponent>();
        if (fc != null) fc.soundName = sound;
        // The named clone skips Register. It gets no VFXAttributes of its own, and a rejection
        // returns null without logging.
        return name != null ? (ContentAddition.AddEffect(go) ? go : null) : Register(fx.name, go);
    }

    /// <summary>Sets the flight loop sound on a ProjectileController; a null start
    /// clears it.</summary>
    public static void SetFlightLoop(ProjectileController pc, string start, string stop)
    {
        if (!pc) return;
        LoopSoundDef l = null;
        if (start != null)
        {
            l = ScriptableObject.CreateInstance<LoopSoundDef>();
            l.name = "lsdKang" + start;
            l.startSoundName = start;
            l.stopSoundName = stop;
        }
        // If the private field was not found, this does nothing. A null l clears the loop. Each
        // call with a start sound creates a new LoopSoundDef.
        flightLoopField?.SetValue(pc, l);
    }

    private static GameObject Register(string field, GameObject go)
    {
        if (!go) return null;
        // An existing VFXAttributes on the source is kept as it is.
        if (!go.GetComponent<VFXAttributes>())
        {
            var a = go.AddComponent<VFXAttributes>();
            a.vfxPriority = VFXAttributes.VFXPriority.Always;
            a.vfxIntensity = VFXAttributes.VFXIntensity.Low;
        }
        // A rejected effect is still returned and assigned.
        if (!ContentAddition.AddEffect(go))
            log.LogError($"[KangVfx] {field}: ContentAddition.AddEffect rejected it");
        return go;
    }

    private static Material Mat(string field, string key)
    {
        var src = Addressables.LoadAssetAsync<Material>(key).WaitForCompletion();
        if (!src)
        {
            log.LogError($"[KangVfx] {field}: failed to load {key}");
            return null;
        }
        // mat may be the cached copy that Tint also hands to effects using this source with the
        // same palette, so the rename below applies to them too.
        var mat = TintMaterial(src, Magenta, Cyan);
        // never edit the vanilla material in place
        if (mat == src) mat = new Material(src);
        mat.name = "matKangVfx" + field;
        log.LogInfo($"[KangVfx] {field} <- {key}: shader={mat.shader.name}");
        return mat;
    }

    /// <summary>Overlays mat on the model and returns the handle. With a positive
    /// duration the overlay fades (or holds) and removes itself at the end.</summary>
    public static TemporaryOverlayInstance AddOverlay(CharacterModel model, Material mat, float duration, bool fadeOut = true)
    {
        if (!model || !mat) return null;
        var o = TemporaryOverlayManager.AddOverlay(model.gameObject);
        o.originalMaterial = mat;
        // With duration <= 0 the overlay has no end and stays until RemoveOverlay.
        if (duration > 0f)
        {
            o.duration = duration;
            o.animateShaderAlpha = true;
            // Curve values are alpha over normalised time: EaseInOut goes 1 to 0, Constant holds 1
            // until the overlay is destroyed.
            o.alphaCurve = fadeOut ? AnimationCurve.EaseInOut(0f, 1f, 1f, 0f) : AnimationCurve.Constant(0f, 1f, 1f);
            o.destroyComponentOnEnd = true;
        }
        o.AddToCharacterModel(model);
        return o;
    }

    /// <summary>Removes through the manager when AddToCharacterModel ran (managerIndex >=
    /// 0); falls back to Destroy() otherwise.</summary>
    public static void RemoveOverlay(TemporaryOverlayInstance o)
    {
        if (o == null) return;
        if (o.managerIndex >= 0) TemporaryOverlayManager.RemoveOverlay(o.managerIndex);
        else o.Destroy();
    }

    /// <summary>After-image of the model's visible renderers: skinned meshes are baked,
    /// plain meshes shared. copies > 1 lays a trail towards trailTo, fading along it.
    /// The fade is local, not networked.</summary>
    public static GameObject SpawnAfterimage(CharacterModel model, Vector3? trailTo = null, int copies = 1, float duration = 0.6f)
    {
        // Returns null when there is nothing to copy or no after-image material.
        if (!model || !RewindAfterimage || copies < 1 || model.baseRendererInfos == null) return null;

        var meshes = new List<(Mesh mesh, Vector3 pos, Quaternion rot, Vector3 scale, int subs)>();
        var owned = new List<Mesh>();
        foreach (var info in model.baseRendererInfos)
        {
            var r = info.renderer;
            // Disabled or inactive renderers are left out of the after-image.
            if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;

            var tr = r.transform;
            if (r is SkinnedMeshRenderer smr && smr.sharedMesh)
            {
                var m = new Mesh { name = "KangAfterimage" };
                smr.BakeMesh(m);
                // Only baked meshes are owned and destroyed with the after-image; MeshFilter
                // meshes stay shared with the model.
                owned.Add(m);
                meshes.Add((m, tr.position, tr.rotation, Vector3.one, m.subMeshCount));
            }
            else if (r is MeshRenderer && r.TryGetComponent<MeshFilter>(out var mf) && mf.sharedMesh)
            {
                meshes.Add((mf.sharedMesh, tr.position, tr.rotation, tr.lossyScale, mf.sharedMesh.subMeshCount));
            }
        }
        if (meshes.Count == 0) return null;

        // The root has no parent and sits at the origin; the ghost placement below relies on that.
        var root = new GameObject("KangAfterimage");
        var from = model.transform.position;
        // Example: copies = 4 and trailTo 8 m away gives a 2 m step, so copies at 0, 2, 4 and 6 m.
        // The last copy stops one step short of trailTo.
        var step = ((trailTo ?? from) - from) / copies;   // no trailTo = no trail
        var list = new List<Renderer>();
        var strengths = new List<float>();
        for (var k = 0; k < copies; k++)
        {
            // Strength falls linearly from the model's position. For copies = 4: 1, 0.77, 0.53,
            // 0.3. A single copy gets full strength.
            var t = copies == 1 ? 1f : Mathf.Lerp(1f, 0.3f, k / (copies - 1f));
            foreach (var (mesh, pos, rot, scale, subs) in meshes)
            {
                var go = new GameObject("ghost");
                go.transform.SetParent(root.transform, false);     // baked coords are world-space
                go.transform.SetPositionAndRotation(pos + step * k, rot);
                go.transform.localScale = scale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                // At least one slot, so a mesh reporting zero submeshes still gets the material.
                var mats = new Material[Mathf.Max(1, subs)];
                for (var s = 0; s < mats.Length; s++) mats[s] = RewindAfterimage;
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                list.Add(mr);
                // strengths is kept index-aligned with list; KangAfterimage reads strength[i] for
                // renderers[i].
                strengths.Add(t);
            }
        }
        var ag = root.AddComponent<KangAfterimage>();
        // The 0.05 s floor keeps age / duration in KangAfterimage finite.
        ag.duration = Mathf.Max(0.05f, duration);
        ag.renderers = list.ToArray();
        ag.strength = strengths.ToArray();
        ag.ownedMeshes = owned.ToArray();
        return root;
    }

    /// <summary>Returns a summary. Refuses objects not made through InstantiateClone
    /// (no valid scene).</summary>
    public static string Tint(GameObject clone, Color c1, Color c2)
    {
        if (!clone) return "null";
        if (!clone.scene.IsValid())
        {
            log.LogError($"Tint({clone.name}): not a clone, refusing to edit a vanilla asset. Use InstantiateClone first.");
            return "refused";
        }
        int nMat = 0, nPs = 0, nLine = 0, nLight = 0;
        var untouched = new HashSet<string>();
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
        {
            var ms = r.sharedMaterials;
            for (var i = 0; i < ms.Length; i++)
            {
                var ramped = TintMaterial(ms[i], c1, c2);
                // Null materials pass through unchanged and are not counted. The shader names of
                // kept materials feed the summary.
                if (ramped != ms[i]) nMat++;
                else if (ramped) untouched.Add(ramped.shader.name);
                ms[i] = ramped;
            }
            r.sharedMaterials = ms;
        }
        foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Start colour is always shifted; the other modules only when enabled.
            var m = ps.main; m.startColor = Shift(m.startColor, c1, c2);
            var l = ps.colorOverLifetime; if (l.enabled) l.color = Shift(l.color, c1, c2);
            var v = ps.colorBySpeed; if (v.enabled) v.color = Shift(v.color, c1, c2);
            var t = ps.trails; if (t.enabled) { t.colorOverLifetime = Shift(t.colorOverLifetime, c1, c2); t.colorOverTrail = Shift(t.colorOverTrail, c1, c2); }
            nPs++;
        }
        foreach (var lr in clone.GetComponentsInChildren<LineRenderer>(true)) { lr.colorGradient = Shift(lr.colorGradient, c1, c2); nLine++; }
        foreach (var tr in clone.GetComponentsInChildren<TrailRenderer>(true)) { tr.colorGradient = Shift(tr.colorGradient, c1, c2); nLine++; }
        foreach (var lt in clone.GetComponentsInChildren<Light>(true)) { lt.color = Shift(lt.color, c1, c2); nLight++; }
        return $"materials={nMat} particles={nPs} lines={nLine} lights={nLight}"
             + (untouched.Count > 0 ? " untouched-shaders=[" + string.Join(", ", untouched) + "]" : "");
    }

    /// <summary>Ramped per-instance copy of a source material (void-family _RemapTex),
    /// or the source unchanged if it has neither ramp nor palette property. Null stays
    /// null.</summary>
    public static Material TintMaterial(Material m, Color c1, Color c2)
    {
        if (!m) return m;
        // Unchanged results are cached too, so a material without palette properties is checked
        // only once per palette.
        if (mats.TryGetValue((m, c1, c2), out var cached)) return cached;
        var hasRamp = m.HasProperty(RemapTex);
        var touches = hasRamp;
        foreach (var p in ColorProps) touches |= m.HasProperty(p);
        if (!touches) return mats[(m, c1, c2)] = m;
        var c = new Material(m) { name = m.name + "Kang" };
        // The ramp texture is shared by every material tinted with the same palette.
        if (hasRamp) c.SetTexture(RemapTex, Ramp(c1, c2));
        foreach (var p in ColorProps)
            if (c.HasProperty(p)) c.SetColor(p, Shift(c.GetColor(p), c1, c2));
        return mats[(m, c1, c2)] = c;
    }

    /// <summary>The colour ramp the void shaders sample (black -> c1 -> full -> c2 ->
    /// highlight); cached, persistent.</summary>
    public static Texture2D Ramp(Color c1, Color c2)
    {
        if (ramps.TryGetValue((c1, c2), out var t)) return t;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.black, 0f), new GradientColorKey(c1 * 0.45f, 0.22f),
                    new GradientColorKey(c1, 0.5f), new GradientColorKey(c2, 0.78f),
                    new GradientColorKey(Color.Lerp(c2, Color.white, 0.7f), 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(1f, 1f) });
        t = new Texture2D(256, 16, TextureFormat.RGBA32, false) { name = "texRampKang_" + ColorUtility.ToHtmlStringRGB(c1) + "_" + ColorUtility.ToHtmlStringRGB(c2) };
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        // 4096 = 256 columns x 16 identical rows.
        var px = new Color[4096];
        for (var x = 0; x < 256; x++)
        {
            // Dividing by 255 makes the first column sample 0 and the last sample 1.
            var col = g.Evaluate(x / 255f);
            for (var y = 0; y < 16; y++) px[y * 256 + x] = col;
        }
        t.SetPixels(px);
        // Uploads without mipmaps and drops the CPU copy, so the texture can no longer be written.
        // Cached ramps are never rewritten.
        t.Apply(false, true);
        // Keeps the cached ramp across scene loads, since the materials using it are cached for
        // the whole session.
        Object.DontDestroyOnLoad(t);
        return ramps[(c1, c2)] = t;
    }

    /// <summary>Green-to-blue hues take c2's hue, all others c1's; saturation is capped
    /// at the palette colour's, value and alpha are kept. Grey-ish and black colours are
    /// left alone.</summary>
    public static Color Shift(Color c, Color c1, Color c2)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        // Near-grey (saturation below 0.15) and black colours carry no usable hue, so they keep
        // their original colour.
        if (s < 0.15f || v <= 0f) return c;
        // Hue runs 0 to 1. Green (0.33) and blue (0.67) take c2; red (0), yellow (0.17 is the
        // edge) and magenta (0.83) take c1.
        Color.RGBToHSV(h is >= 0.17f and < 0.7f ? c2 : c1, out var th, out var ts, out _);
        // Example: saturation 0.9 shifted towards Cyan, whose saturation is 0.75, gives 0.75. hdr
        // = true lets a value above 1 from an HDR colour survive.
        var r = Color.HSVToRGB(th, Mathf.Min(s, ts), v, true);
        r.a = c.a;
        return r;
    }

    private static Gradient Shift(Gradient g, Color c1, Color c2)
    {
        if (g == null) return null;
        var keys = g.colorKeys;
        for (var i = 0; i < keys.Length; i++) keys[i].color = Shift(keys[i].color, c1, c2);
        // Blend mode and alpha keys are carried over; only colour keys change.
        var n = new Gradient { mode = g.mode };
        n.SetKeys(keys, g.alphaKeys);
        return n;
    }

    private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient g, Color c1, Color c2)
    {
        switch (g.mode)
        {
            case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Shift(g.color, c1, c2));
            case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Shift(g.colorMin, c1, c2), Shift(g.colorMax, c1, c2));
            case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Shift(g.gradientMin, c1, c2), Shift(g.gradientMax, c1, c2));
            // Covers the single-gradient and random-colour modes. The mode is set again because
            // this constructor makes a plain gradient.
            default: return new ParticleSystem.MinMaxGradient(Shift(g.gradient, c1, c2)) { mode = g.mode };
        }
    }
}

/// <summary>Fades an after-image's renderers through _ExternalAlpha (one shared
/// property block) over duration, then destroys itself and the meshes it baked.</summary>
public class KangAfterimage : MonoBehaviour
{
    internal Renderer[] renderers;
    internal float[] strength;
    internal Mesh[] ownedMeshes;
    public float duration = 0.6f;
    private MaterialPropertyBlock mpb;
    private float age;
    private static readonly int ExternalAlpha = Shader.PropertyToID("_ExternalAlpha");

    private void Update()
    {
        mpb ??= new MaterialPropertyBlock();
        age += Time.deltaTime;
        var a = 1f - Mathf.Clamp01(age / duration);
        // Squared fade: at half the duration alpha is 0.25, so most of the fading happens early.
        a *= a;
        for (var i = 0; i < renderers.Length; i++)
        {
            // One block is reused for all renderers; SetPropertyBlock copies its values, so each
            // renderer keeps its own strength.
            mpb.SetFloat(ExternalAlpha, a * strength[i]);
            renderers[i].SetPropertyBlock(mpb);
        }
        // Destroying the object triggers OnDestroy, which frees the baked meshes.
        if (age >= duration) Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (ownedMeshes == null) return;
        foreach (var m in ownedMeshes) if (m) Destroy(m);
    }
}
}
