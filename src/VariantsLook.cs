/*
 * Builds purple-and-cyan variants of a character model by copying its materials and repainting
 * their textures, then installs the result as the body's only skin. RecolorBody resolves each
 * renderer's material and hands it to Recolor, which picks one of three treatments and calls
 * SetRepainted for texture properties. SetRepainted calls Repaint, which reads pixels back through
 * the GPU and shifts them with Hue or Ramp. Copied materials and textures sit in two static caches
 * keyed by source object, so bodies sharing assets share the copies and each source is processed
 * once.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace KangMod
{
    /// <summary>
    /// Warnings from the recolouring share this single named log source.
    /// </summary>
    internal static class VariantsLog
    {
        static readonly BepInEx.Logging.ManualLogSource source = BepInEx.Logging.Logger.CreateLogSource("KangMod.Variants");
        public static void Warn(string s) => source.LogWarning(s);
    }

    /// <summary>
    /// Recolours a body's materials, textures and lights toward purple and cyan hues.
    /// </summary>
    internal static class VariantsLook
    {
        public static readonly Color Purple = new Color(0.55f, 0.2f, 1f);
        /// <summary>
        /// Multiplied component-wise onto the purple-hued _Color of band materials, so red is
        /// scaled to 0.78 and green to 0.66 while blue and alpha are kept.
        /// </summary>
        static readonly Color PlateTint = new Color(0.78f, 0.66f, 1f);
        /// <summary>
        /// Hues are on Unity's 0–1 HSV scale.
        /// </summary>
        const float PurpleHue = 0.75f;
        const float CyanHue = 0.52f;

        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int ColorProp = Shader.PropertyToID("_Color");
        static readonly int EmColor = Shader.PropertyToID("_EmColor");
        static readonly int EmTex = Shader.PropertyToID("_EmTex");
        static readonly int TintColor = Shader.PropertyToID("_TintColor");
        static readonly int RemapTex = Shader.PropertyToID("_RemapTex");
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Keyed by source material, so every renderer sharing a material gets the same copy.
        /// </summary>
        static readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
        /// <summary>
        /// Keyed by source texture and repaint mode (0 purple, 1 cyan, 2 ramp); a failed or skipped
        /// repaint is stored as null so it is not retried.
        /// </summary>
        static readonly Dictionary<(Texture, int), Texture2D> textures = new Dictionary<(Texture, int), Texture2D>();

        /// <summary>Textures larger than this are scaled down when repainted.</summary>
        const int MaxTextureSize = 2048;

        /// <summary>
        /// Recolours one body's prefab and replaces its skin table with a single skin on the
        /// recoloured renderers and lights.
        /// </summary>
        public static void RecolorBody(GameObject bodyPrefab, SkinDef vanillaDefaultSkin, string skinName, string skinToken)
        {
            var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            var model = modelLocator ? modelLocator.modelTransform : null;
            var characterModel = model ? model.GetComponent<CharacterModel>() : null;
            // Without a CharacterModel nothing is changed and the body keeps its existing look.
            if (!characterModel)
            {
                VariantsLog.Warn("Variant body has no CharacterModel; keeping Engi's look.");
                return;
            }

            // ToArray copies the infos so entries can be edited; a renderer with no resolvable
            // material stays in this array unchanged but is left out of keep, which later becomes
            // the skin's renderer list.
            var renderers = characterModel.baseRendererInfos.ToArray();
            var keep = new List<CharacterModel.RendererInfo>();
            for (int i = 0; i < renderers.Length; i++)
            {
                var material = ResolveMaterial(renderers[i]);
                if (!material) { VariantsLog.Warn($"No material found for renderer {i}; Engi's default skin colours it."); continue; }
                renderers[i].defaultMaterial = Recolor(material);
                // Cleared so the info refers to the recoloured copy alone rather than also to the
                // source asset's address.
                renderers[i].defaultMaterialAddress = null;
                keep.Add(renderers[i]);
            }
            characterModel.baseRendererInfos = renderers;

            // Hue only: the lights keep their intensity and range.
            var lights = model.GetComponentsInChildren<Light>(true).Select(l => new CharacterModel.LightInfo(l)).ToArray();
            for (int i = 0; i < lights.Length; i++)
            {
                // Both the stored default colour and the live Light component get the cyan hue.
                lights[i].defaultColor = Hue(lights[i].defaultColor, CyanHue);
                lights[i].light.color = lights[i].defaultColor;
            }
            // Each existing light info is swapped for its recoloured counterpart by matching
            // Light; an info with no match yields a default LightInfo whose null light is filtered
            // out, so base order is kept and unmatched entries are dropped.
            characterModel.baseLightInfos = characterModel.baseLightInfos
                .Select(info => lights.FirstOrDefault(l => l.light == info.light))
                .Where(l => l.light)
                .ToArray();

            var controller = model.GetComponent<ModelSkinController>();
            // Without a skin controller the base infos stay recoloured but no skin is built.
            if (!controller) return;

            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.name = $"{skinName}_params";
            skinParams.rendererInfos = keep.ToArray();
            skinParams.lightReplacements = lights.ToArray();

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = skinName;
            skin.nameToken = skinToken;
            skin.rootObject = model.gameObject;
            skin.skinDefParams = skinParams;
            // A given vanilla default skin becomes the only base skin; otherwise the base list is
            // empty, and any skins the controller had are replaced by this single one.
            skin.baseSkins = vanillaDefaultSkin ? new[] { vanillaDefaultSkin } : System.Array.Empty<SkinDef>();
            controller.skins = new[] { skin };
        }

        /// <summary>A renderer may reference an Addressables asset instead of assigning a material.</summary>
        static Material ResolveMaterial(CharacterModel.RendererInfo info)
        {
            // Lookup order: an assigned material, then the Addressables key loaded synchronously
            // with WaitForCompletion, then the renderer's shared material; null when all three are
            // missing.
            if (info.defaultMaterial) return info.defaultMaterial;
            if (info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid())
            {
                var loaded = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey).WaitForCompletion();
                if (loaded) return loaded;
            }
            return info.renderer ? info.renderer.sharedMaterial : null;
        }

        /// <summary>
        /// A ramp counts only when _RemapTex exists and has a texture assigned.
        /// </summary>
        static bool HasRamp(Material m) => m && m.HasProperty(RemapTex) && m.GetTexture(RemapTex);

        static Material Recolor(Material src)
        {
            if (materials.TryGetValue(src, out var recolored)) return recolored;

            // The source material is never edited; all changes go on the instantiated copy.
            var m = Object.Instantiate(src);
            m.name = src.name + "KangVariant";

            bool ramp = HasRamp(src);

            // Chosen when there is no ramp but an _EmColor: the base colour is pushed to purple
            // and scaled by PlateTint, the emission colour to cyan, and the main and emission
            // textures are repainted in modes 0 and 1.
            if (!ramp && m.HasProperty(EmColor)) // band case
            {
                if (m.HasProperty(ColorProp))
                    m.SetColor(ColorProp, Hue(m.GetColor(ColorProp), PurpleHue) * PlateTint);
                m.SetColor(EmColor, Hue(m.GetColor(EmColor), CyanHue));
                SetRepainted(m, MainTex, 0);
                SetRepainted(m, EmTex, 1);
            }
            else
            {
                // Flat colours take the cyan hue; on ramp materials they are whitened instead and
                // the ramp itself is repainted.
                foreach (int id in new[] { TintColor, ColorProp, EmissionColor })
                {
                    if (m.HasProperty(id)) m.SetColor(id, ramp ? Whiten(m.GetColor(id)) : Hue(m.GetColor(id), CyanHue));
                }
                // Materials with neither a ramp nor _EmColor only get their flat colours hued; no
                // texture is touched.
                if (ramp)
                {
                    SetRepainted(m, RemapTex, 2);
                }
            }

            materials[src] = m;
            return m;
        }

        /// <summary>
        /// Replaces a texture property with a repainted copy, cached per source texture and mode.
        /// </summary>
        static void SetRepainted(Material m, int property, int mode)
        {
            // Missing properties and empty texture slots are left alone.
            if (!m.HasProperty(property)) return;
            var source = m.GetTexture(property);
            if (!source) return;

            // The key includes the mode, so one texture used as both main and emission map gets
            // two separate copies.
            if (!textures.TryGetValue((source, mode), out var repainted))
            {
                // Any exception is logged and cached as null, leaving the material's original
                // texture in place.
                try { repainted = Repaint(source, mode); }
                catch (System.Exception e)
                {
                    VariantsLog.Warn($"Texture {source.name} not repainted: {e.Message}");
                    repainted = null;
                }
                textures[(source, mode)] = repainted;
            }
            if (repainted) m.SetTexture(property, repainted);
        }

        static Texture2D Repaint(Texture src, int mode)
        {
            // With no graphics device nothing can be blitted, so null is returned and the original
            // texture stays.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;

            // The longer side is capped at MaxTextureSize keeping aspect: a 4096×1024 source gives
            // scale 0.5 and a 2048×512 copy, while 1024×512 keeps scale 1; the Max(1, …) guards
            // keep at least one pixel per side.
            float scale = Mathf.Min(1f, MaxTextureSize / (float)Mathf.Max(src.width, src.height));
            int w = Mathf.Max(1, Mathf.RoundToInt(src.width * scale));
            int h = Mathf.Max(1, Mathf.RoundToInt(src.height * scale));
            // Mipmaps follow the source except in ramp mode 2, which is built without them.
            bool mipmaps = mode != 2 && src.mipmapCount > 1;

            // The source may be non-readable or compressed, so it is blitted to a render texture
            // and read back from there.
            var temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previously active render texture is saved and restored in the finally block, and
            // the temporary released, even if reading fails.
            var prior = RenderTexture.active;
            Texture2D o;
            try
            {
                Graphics.Blit(src, temp);
                RenderTexture.active = temp;
                o = new Texture2D(w, h, TextureFormat.RGBA32, mipmaps)
                {
                    name = src.name + "KangVariant",
                    wrapMode = src.wrapMode,
                    filterMode = src.filterMode,
                    anisoLevel = src.anisoLevel,
                };
                // ReadPixels copies from the active render texture, which is why temp is made
                // active first.
                o.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = prior;
                RenderTexture.ReleaseTemporary(temp);
            }

            var pixels = o.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // In modes 0 and 1 near-grey pixels, whose channels span at most 2 of 255, are
                // kept so whites, greys and blacks keep their tone; mode 2 recolours every pixel.
                if (mode != 2 && Mathf.Max(p.r, Mathf.Max(p.g, p.b)) - Mathf.Min(p.r, Mathf.Min(p.g, p.b)) <= 2) continue;

                Color c = p;
                // For ramps u is the pixel's column centre: pixels are stored row by row, so i % w
                // is the column; with w = 256, column 0 gives u ≈ 0.002 and column 255 gives u ≈
                // 0.998.
                c = mode switch
                {
                    1 => Hue(c, CyanHue),
                    0 => Hue(c, PurpleHue),
                    _ => Ramp(c, (i % w + 0.5f) / w),
                };
                pixels[i] = c;
            }
            o.SetPixels32(pixels);
            // Mipmaps are rebuilt from the edited pixels and the CPU copy is released, so the
            // result can no longer be read back.
            o.Apply(mipmaps, true);
            return o;
        }

        static Color Hue(Color c, float hue)
        {
            // Only saturation and value are carried over; alpha is copied back since HSV carries
            // none, and the true flag leaves values above 1 unclamped.
            Color.RGBToHSV(c, out _, out float s, out float v);
            var o = Color.HSVToRGB(hue, s, v, true);
            o.a = c.a;
            return o;
        }

        /// <summary>Cyan hue with the saturation cut to a fifth and the value kept.</summary>
        static Color Whiten(Color c)
        {
            Color.RGBToHSV(c, out _, out float s, out float v);
            var o = Color.HSVToRGB(CyanHue, s * 0.2f, v, true);
            o.a = c.a;
            return o;
        }

        /// <summary>
        /// The hue runs from purple to cyan along the U axis; saturation is lifted to a floor
        /// that falls off toward the cyan end, and value is kept.
        /// </summary>
        static Color Ramp(Color c, float u)
        {
            Color.RGBToHSV(c, out _, out float s, out float v);
            // At u = 0 the floor is 0.85; at u = 0.5 it is 0.6375 with hue 0.635; at u = 1 it is
            // 0, so the source saturation stands.
            s = Mathf.Max(s, 0.85f * (1f - u * u));
            var o = Color.HSVToRGB(Mathf.Lerp(PurpleHue, CyanHue, u), s, v, true);
            o.a = c.a;
            return o;
        }
    }
}
