/*
 * Builds Kang's look on the stock Mage body: armour pieces on both the body model and a cloned
 * lobby display, an optional replacement body mesh, and one SkinDef per palette. Setup drives
 * everything. It attaches armour, then recolours each distinct Mage renderer material once per
 * palette, caching by source material. It then assembles per-palette renderer infos, hands the
 * same skin array to both skin controllers, and tints the jets and portrait with palette 0.
 * Recolouring sends each texel to its nearest stock swatch, then to that swatch's palette roles,
 * or falls back to a luminance ramp. SelfCheck exercises these rules and throws on the first
 * mismatch.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using R2API;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace KangMod;

/// <summary>
/// Kang's look on the stock Mage body: armour pieces, an optional replacement body mesh and visor,
/// and one swatch-recoloured skin per palette.
/// </summary>
public static class KangLook
{
    /// <summary>
    /// Extra emission multiplier used only by Recolour; armour materials scale their glow by
    /// glowPower alone.
    /// </summary>
    const float GlowBoost = 1.5f;
    /// <summary>
    /// Squared RGB distance limit for swatch matching: a texel 18 off in every channel still
    /// matches (3 × 324 = 972), while one 19 off in every channel (1083) does not.
    /// </summary>
    const int SwatchTolerance = 972;

    /// <summary>
    /// Palette 0's glow doubles as the body colour set in Setup.
    /// </summary>
    public static Color Signature => Palettes[0].glow;

    /// <summary>
    /// One colour scheme; every colour is built from a packed 0xRRGGBB value, and glowPower scales
    /// emission strength.
    /// </summary>
    public struct Palette
    {
        public string id;
        public string name;
        public Color primary;
        public Color secondary;
        public Color dark;
        public Color glow;
        public float glowPower;

        public Palette(string id, string name, uint primary, uint secondary, uint dark, uint glow, float glowPower = 1f)
        {
            this.id = id;
            this.name = name;
            this.primary = Hex(primary);
            this.secondary = Hex(secondary);
            this.dark = Hex(dark);
            this.glow = Hex(glow);
            this.glowPower = glowPower;
        }
    }

    /// <summary>
    /// Order matters: index i selects the renderer-info list, the material in every per-palette
    /// array and the skin. Index 0 also supplies the prefab's armour materials, the jet tint, the
    /// portrait and Signature.
    /// </summary>
    public static readonly Palette[] Palettes = {
        new("Conqueror", "Conqueror", 0x2A9D8Fu, 0xD4A455u, 0x1C3A37u, 0x38C8FFu),
        new("HeWhoRemains", "He Who Remains", 0x8A5DB5u, 0xF0E6CCu, 0x3B2752u, 0xFFE2A0u),
        new("Centurion", "Centurion", 0xC8323Au, 0xD8DCE4u, 0x3D1C1Fu, 0xFF6A2Au),
        new("Pharaoh", "Pharaoh", 0xE3BC5Eu, 0x3563D1u, 0x232A4Au, 0x3FF0D8u),
        new("Chronarch", "Chronarch", 0xB4B4AEu, 0xF2ECDCu, 0x45453Fu, 0xA6FFB0u),
        new("Exile", "Exile", 0x4F8A80u, 0x8C8272u, 0x2A302Eu, 0x38B6FFu, 0.45f),
    };

    /// <summary>
    /// When false, AttachArmor returns empty piece arrays and no armour is added anywhere.
    /// </summary>
    static readonly bool ArmorFitsRig = true;

    /// <summary>
    /// Returns the cloned display. The body prefab is modified in place: its skins, body colour and
    /// portrait are replaced.
    /// </summary>
    public static GameObject Setup(GameObject body, GameObject baseDisplay)
    {
        ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("KangLook");
        Stopwatch watch = Stopwatch.StartNew();
        Transform model = body.GetComponent<ModelLocator>().modelTransform;
        // Loaded synchronously; its renderer paths are relative to its own rootObject and are
        // resolved against this body's model below.
        SkinDef mageSkin = Addressables.LoadAssetAsync<SkinDef>("RoR2/Base/Mage/skinMageDefault.asset").WaitForCompletion();
        SkinDefParams mageParams = KangModel.GetParams(mageSkin);
        // The lobby copy is cloned without network registration, so armour and skins must be
        // attached to it separately.
        GameObject display = PrefabAPI.InstantiateClone(baseDisplay, "KangDisplay", false);
        CharacterModel displayModel = display.GetComponentInChildren<CharacterModel>();
        // armorMats always has one slot per palette (all null when no armour was attached);
        // visorMats stays null when the visor is off or failed.
        var (armor, displayArmor, armorMats, visorMats) = AttachArmor(model, displayModel.transform, log);
        Transform meshTransform = model.Find(KangArmor.MageBodyPath);
        SkinnedMeshRenderer bodyRenderer = meshTransform ? meshTransform.GetComponent<SkinnedMeshRenderer>() : null;
        Mesh bodyMesh = LoadBody(bodyRenderer, model, log);
        // The Kang body mesh reuses the armour materials when armour loaded, otherwise the
        // standalone palette material. If neither is available the mesh is dropped, and the body
        // renderer falls through to the ordinary recolour path below.
        Material[] bodyMats = !bodyMesh ? null : armorMats[0] ? armorMats : BodyMaterials(log);
        if (bodyMats == null)
            bodyMesh = null;

        // Jets are tinted once with palette 0, so other skins keep these jet colours.
        foreach (Transform t in new[] { model, displayModel.transform })
        {
            ChildLocator locator = t.GetComponent<ChildLocator>();
            Transform jets = locator ? locator.FindChild("JetOn") : null;
            if (jets)
                log.LogInfo($"[KangLook] jets on {t.name}: {KangVfx.Tint(jets.gameObject, Palettes[0].glow, JetCore(Palettes[0]))}");
        }

        var infos = new List<CharacterModel.RendererInfo>[Palettes.Length];
        for (int i = 0; i < infos.Length; i++)
            infos[i] = new List<CharacterModel.RendererInfo>();

        // Materials shared by several renderers are recoloured only once; the count also feeds the
        // summary log.
        var recoloured = new Dictionary<Material, Material[]>();
        foreach (CharacterModel.RendererInfo info in mageParams.rendererInfos)
        {
            if (!info.renderer)
                continue;
            string path = Util.BuildPrefabTransformPath(mageSkin.rootObject.transform, info.renderer.transform, false, false);
            Transform target = model.Find(path);
            Renderer renderer = target ? target.GetComponent<Renderer>() : null;
            Material mat = KangModel.GetMaterial(info);
            if (!renderer || !mat)
            {
                log.LogWarning($"[KangLook] skipped renderer '{path}' (renderer={(bool)renderer}, material={(bool)mat})");
                continue;
            }
            Material[] mats;
            // The Kang body mesh is textured by the armour palette card, so it takes those
            // materials instead of a swatch recolour.
            if (bodyMesh && renderer == bodyRenderer)
                mats = bodyMats;
            else if (!recoloured.TryGetValue(mat, out mats))
                recoloured[mat] = mats = Recolour(mat, log);
            // Null means Recolour found no main texture; such renderers get no entry in these
            // skins.
            if (mats == null)
                continue;
            for (int i = 0; i < Palettes.Length; i++)
            {
                // RendererInfo is a struct, so each palette edits its own copy. The address is
                // cleared because the material is a generated one with no asset address.
                CharacterModel.RendererInfo skinned = info;
                skinned.renderer = renderer;
                skinned.defaultMaterial = mats[i];
                skinned.defaultMaterialAddress = null;
                infos[i].Add(skinned);
            }
        }

        // Template for armour entries; if no skinned renderer exists, Array.Find yields a default
        // struct.
        CharacterModel.RendererInfo meshInfo = Array.Find(mageParams.rendererInfos, ri => ri.renderer is SkinnedMeshRenderer);
        // Armour entries follow the Mage renderers in every palette's list.
        for (int i = 0; i < infos.Length; i++)
        {
            foreach (Renderer piece in armor)
                infos[i].Add(ArmorInfo(piece, i));
        }
        // The prefabs themselves show palette 0's armour until a skin is applied.
        AddToPrefab(model.GetComponent<CharacterModel>(), armor);
        AddToPrefab(displayModel, displayArmor);

        // The stock cape is hidden in every skin, but only when armour was actually attached.
        Transform cape = armor.Length != 0 ? model.Find("MageCapeMesh") : null;
        SkinDefParams.GameObjectActivation[] activations = cape
            ? new[] { new SkinDefParams.GameObjectActivation { gameObject = cape.gameObject, shouldActivate = false } }
            : Array.Empty<SkinDefParams.GameObjectActivation>();

        var skins = new SkinDef[Palettes.Length];
        for (int i = 0; i < skins.Length; i++)
        {
            Palette p = Palettes[i];
            string token = "KANG_SKIN_" + p.id.ToUpperInvariant() + "_NAME";
            skins[i] = R2API.Skins.CreateNewSkinDef(new SkinDefParamsInfo
            {
                Name = "skinKang" + p.id,
                NameToken = token,
                Icon = R2API.Skins.CreateSkinIcon(p.primary, p.glow, p.dark, p.secondary),
                RootObject = model.gameObject,
                BaseSkins = new[] { mageSkin },
                RendererInfos = infos[i].ToArray(),
                MeshReplacements = bodyMesh
                    ? new[] { new SkinDefParams.MeshReplacement { renderer = bodyRenderer, mesh = bodyMesh } }
                    : Array.Empty<SkinDefParams.MeshReplacement>(),
                GameObjectActivations = activations,
            });
            LanguageAPI.Add(token, p.name);
        }

        // The body's skin list is replaced outright. The display gets the same array, and a
        // controller is added if the clone has none.
        model.GetComponent<ModelSkinController>().skins = skins;
        ModelSkinController displaySkins = displayModel.GetComponent<ModelSkinController>();
        if (!displaySkins)
            displaySkins = displayModel.gameObject.AddComponent<ModelSkinController>();
        displaySkins.skins = skins;

        CharacterSelectSurvivorPreviewDisplayController preview = display.GetComponent<CharacterSelectSurvivorPreviewDisplayController>();
        if (preview)
        {
            preview.bodyPrefab = body;
            // Emptied so the preview never runs responses aimed at the original Mage display.
            preview.skillChangeResponses = Array.Empty<CharacterSelectSurvivorPreviewDisplayController.SkillChangeResponse>();
            preview.skinChangeResponses = Array.Empty<CharacterSelectSurvivorPreviewDisplayController.SkinChangeResponse>();
        }

        CharacterBody characterBody = body.GetComponent<CharacterBody>();
        characterBody.bodyColor = Signature;
        if (characterBody.portraitIcon)
        {
            try
            {
                // The portrait is remapped with palette 0 into a texture matching the old one's
                // size and sampling. Any failure, such as an unreadable texture, leaves the
                // original icon in place.
                characterBody.portraitIcon = ToTexture(Remap(KangModel.ReadPixels(characterBody.portraitIcon), Palettes[0]), characterBody.portraitIcon, "texKangIcon", false);
            }
            catch (Exception ex)
            {
                log.LogWarning("[KangLook] portrait kept Artificer's: " + ex.Message);
            }
        }

        log.LogInfo($"[KangLook] {skins.Length} skins from {recoloured.Count} Mage material(s), renderers/skin={infos[0].Count} (armour {armor.Length}, body {(bodyMesh ? "Kang" : "Artificer")}), {watch.ElapsedMilliseconds} ms");
        return display;

        // Captures meshInfo, armorMats and visorMats from Setup. Pieces are told apart by name:
        // the visor gets its own material, casts no shadow and ignores overlays.
        CharacterModel.RendererInfo ArmorInfo(Renderer r, int palette)
        {
            CharacterModel.RendererInfo info = meshInfo;
            info.renderer = r;
            info.defaultMaterial = armorMats[palette];
            info.defaultMaterialAddress = null;
            info.defaultShadowCastingMode = ShadowCastingMode.On;
            info.ignoreOverlays = false;
            if (r.name == KangArmor.VisorName)
            {
                info.defaultMaterial = visorMats[palette];
                info.defaultShadowCastingMode = ShadowCastingMode.Off;
                info.ignoreOverlays = true;
            }
            return info;
        }

        // Appends palette-0 armour only when the prefab already lists renderers; an empty list is
        // left alone, and the armour then appears only through the skins.
        void AddToPrefab(CharacterModel cm, Renderer[] pieces)
        {
            if (pieces.Length == 0)
                return;
            if (cm.baseRendererInfos != null && cm.baseRendererInfos.Length != 0)
            {
                cm.baseRendererInfos = cm.baseRendererInfos.Concat(pieces.Select(r => ArmorInfo(r, 0))).ToArray();
                return;
            }
            log.LogInfo($"[KangLook] {cm.name} has no prefab renderer infos; its armour comes with the skin");
        }
    }

    /// <summary>
    /// Any exception detaches whatever was attached on both models and returns the same empty
    /// result as the disabled case.
    /// </summary>
    static (Renderer[] pieces, Renderer[] displayPieces, Material[] armorMats, Material[] visorMats) AttachArmor(Transform model, Transform displayModel, ManualLogSource log)
    {
        if (!ArmorFitsRig)
        {
            log.LogInfo("[KangLook] armour skipped: armor/*.kmsh is fitted to Engi's rig; waiting for the MageArmature refit");
            return (Array.Empty<Renderer>(), Array.Empty<Renderer>(), new Material[Palettes.Length], null);
        }
        Renderer[] pieces = null;
        Renderer[] displayPieces = null;
        try
        {
            Material[] visor = null;
            if (!VisorEnabled())
            {
                log.LogInfo("[KangLook] visor off ([Look] Visor = false)");
            }
            else if (!File.Exists(KangArmor.VisorFile))
            {
                log.LogWarning("[KangLook] visor skipped: " + KangArmor.VisorFile + " missing");
            }
            else
            {
                try
                {
                    // One visor material per palette, each glowing with that palette's glow, jet
                    // core and glowPower.
                    visor = Array.ConvertAll(Palettes, p => KangArmor.VisorMaterial(p.id, p.glow, JetCore(p), p.glowPower));
                    log.LogInfo("[KangLook] visor: " + KangModel.DescribeMaterial(visor[0]));
                }
                catch (Exception ex)
                {
                    visor = null;
                    log.LogError("[KangLook] visor skipped: " + ex.Message);
                }
            }
            // Both models are fitted with palette 0's visor material; other palettes swap in
            // theirs through ArmorInfo.
            pieces = KangArmor.Attach(model, null, visor != null ? visor[0] : null);
            displayPieces = KangArmor.Attach(displayModel, null, visor != null ? visor[0] : null);
            // Each body piece must sit at the same index and transform path on the display,
            // otherwise a warning is logged.
            for (int i = 0; i < pieces.Length; i++)
            {
                string path = Util.BuildPrefabTransformPath(model, pieces[i].transform, false, false);
                Transform match = displayModel.Find(path);
                if (!match || i >= displayPieces.Length || match.GetComponent<Renderer>() != displayPieces[i])
                    log.LogWarning("[KangLook] armour '" + path + "' is not on the same path on the display model: the lobby won't show it");
            }
            // All armour palette materials derive from the first piece's shared material.
            return (pieces, displayPieces, pieces.Length != 0 ? ArmorMaterials(pieces[0].sharedMaterial) : new Material[Palettes.Length], visor);
        }
        catch (Exception ex)
        {
            KangArmor.Detach(model, pieces);
            KangArmor.Detach(displayModel, displayPieces);
            log.LogError($"[KangLook] armour skipped: {ex}");
            return (Array.Empty<Renderer>(), Array.Empty<Renderer>(), new Material[Palettes.Length], null);
        }
    }

    /// <summary>
    /// Defaults to enabled when the plugin component cannot be found; otherwise it reads, creating
    /// if needed, the Look/Visor config entry.
    /// </summary>
    static bool VisorEnabled()
    {
        GameObject mgr = Chainloader.ManagerObject;
        Plugin plugin = mgr ? mgr.GetComponent<Plugin>() : null;
        return !plugin || plugin.Config.Bind("Look", "Visor", true,
            "Kang's glowing energy faceplate across the helmet's face opening " +
            "(tinted by the skin's glow colour).").Value;
    }

    /// <summary>
    /// Ten-colour palette card laid out by index. Index 3 is the plain glow, index 8 is the fixed
    /// skin tone shared by every palette, and the others are shaded roles. Shades above 1 are
    /// clamped when converted to Color32.
    /// </summary>
    public static Color32[] ArmorTexels(Palette p) => new[]
    {
        Shade(p.primary, 0.85f), Shade(p.secondary, 1f), Shade(p.dark, 1f), Shade(p.glow, 1f),
        Shade(p.primary, 0.5f), Shade(p.secondary, 0.5f), Shade(p.primary, 1.2f), Shade(p.secondary, 0.65f),
        Skin, Shade(p.dark, 1.3f),
    };

    /// <summary>
    /// Returns null when the renderer is missing, the file is absent or loading throws, so callers
    /// can treat null as keeping Artificer's body.
    /// </summary>
    static Mesh LoadBody(SkinnedMeshRenderer smr, Transform model, ManualLogSource log)
    {
        if (!smr || !File.Exists(KangArmor.BodyFile))
        {
            log.LogWarning($"[KangLook] Artificer's body kept: {(smr ? KangArmor.BodyFile + " missing" : "MageMesh renderer not found")}");
            return null;
        }
        try
        {
            // The mesh is built against this renderer and model, so its skinning matches the Mage
            // rig.
            Mesh mesh = KangModel.LoadKMesh(KangArmor.BodyFile, smr, model);
            log.LogInfo($"[KangLook] body: {mesh.vertexCount} verts, {mesh.triangles.Length / 3} tris, bounds {mesh.bounds.size}");
            return mesh;
        }
        catch (Exception ex)
        {
            log.LogError($"[KangLook] Artificer's body kept, Kang's failed to load: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Null on failure; Setup then drops the Kang body mesh.
    /// </summary>
    static Material[] BodyMaterials(ManualLogSource log)
    {
        try
        {
            return ArmorMaterials(KangArmor.PaletteMaterial());
        }
        catch (Exception ex)
        {
            log.LogError("[KangLook] Artificer's body kept, armour palette failed to load: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Scales RGB by k and forces full opacity.
    /// </summary>
    static Color32 Shade(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);

    /// <summary>
    /// Index 0 is the authored material itself. The others are copies whose main texture is rebuilt
    /// from ArmorTexels at the authored texture's size. SetPixels32 needs one colour per texel, so
    /// the authored texture must hold exactly ten texels.
    /// </summary>
    static Material[] ArmorMaterials(Material authored)
    {
        var mats = new Material[Palettes.Length];
        mats[0] = authored;
        // The emission mask is the authored emission texture reduced to its brightest channel. It
        // is shared by palettes 1 onward, each tinted with glow × glowPower.
        Texture em = authored.HasProperty("_EmTex") ? authored.GetTexture("_EmTex") : null;
        Texture2D mask = em ? ToTexture(Grey(KangModel.ReadPixels(em)), em, "texKangArmorEmMask", false) : null;
        for (int i = 1; i < mats.Length; i++)
        {
            Palette p = Palettes[i];
            Material m = mats[i] = new Material(authored) { name = "matKangArmor" + p.id };
            m.mainTexture = ToTexture(ArmorTexels(p), authored.mainTexture, "texKangArmor" + p.id, false);
            if (mask)
            {
                m.SetTexture("_EmTex", mask);
                Color glow = p.glow * p.glowPower;
                glow.a = 1f;
                m.SetColor(CommonShaderProperties._EmColor, glow);
            }
        }
        return mats;
    }

    /// <summary>
    /// Glow moved 40% toward white. Conqueror's glow (0.22, 0.78, 1.0) becomes about (0.53, 0.87,
    /// 1.0).
    /// </summary>
    static Color JetCore(Palette p) => Color.Lerp(p.glow, Color.white, 0.4f);

    /// <summary>
    /// Takes one of three paths. Materials with _RemapTex get a KangVfx tint per palette. Readable
    /// main textures are swatch-remapped. Unreadable ones only get _Color set to the primary.
    /// Returns null when there is no main texture.
    /// </summary>
    static Material[] Recolour(Material src, ManualLogSource log)
    {
        if (src.HasProperty("_RemapTex"))
            return Array.ConvertAll(Palettes, p => KangVfx.TintMaterial(src, p.glow, JetCore(p)));

        Texture tex = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
        if (!tex)
            return null;
        log.LogInfo("[KangLook] source " + KangModel.DescribeMaterial(src));
        // With mip streaming active, the pixels read back may come from a reduced mip level.
        if (tex is Texture2D streamed && streamed.streamingMipmaps && QualitySettings.streamingMipmapsActive)
            log.LogWarning($"[KangLook] {tex.name} is mip-streamed (loaded mip {streamed.loadedMipmapLevel}); recolour may be blurry");

        Color32[] px = null;
        try
        {
            px = KangModel.ReadPixels(tex);
        }
        catch (Exception ex)
        {
            log.LogWarning("[KangLook] can't read " + tex.name + ", tint only: " + ex.Message);
        }

        Texture emission = null;
        // The emission mask is built once and shared by all palettes; only the emission colour
        // differs.
        if (px != null && src.HasProperty("_EmTex"))
        {
            Color32[] mask = GlowMask(px);
            if (mask != null)
                emission = ToTexture(mask, tex, "texKangEmission", true);
        }

        var mats = new Material[Palettes.Length];
        for (int i = 0; i < mats.Length; i++)
        {
            Palette p = Palettes[i];
            Material m = mats[i] = new Material(src) { name = "matKang" + p.id };
            if (px != null)
            {
                // _Color is reset to white so the remapped texture shows its colours unaltered.
                m.SetTexture("_MainTex", ToTexture(Remap(px, p), tex, "texKang" + p.id + "Diffuse", true));
                if (m.HasProperty("_Color"))
                    m.SetColor(CommonShaderProperties._Color, Color.white);
            }
            else if (m.HasProperty("_Color"))
            {
                m.SetColor(CommonShaderProperties._Color, p.primary);
            }
            if (emission && m.HasProperty("_EmColor"))
            {
                m.SetTexture("_EmTex", emission);
                // For Exile the multiplier is 1.5 × 0.45 = 0.675, against 1.5 for palettes with
                // the default glowPower.
                Color glow = p.glow * (GlowBoost * p.glowPower);
                glow.a = 1f;
                m.SetColor(CommonShaderProperties._EmColor, glow);
            }
        }
        return mats;
    }

    /// <summary>
    /// Fixed tone for palette-card index 8, identical in every palette.
    /// </summary>
    static readonly Color32 Skin = new(0x9C, 0x6A, 0x4E, 255);

    // Remap pixel -> target stock swatch -> Palette role (primary/secondary/dark), g marks the glow mask
    static readonly (uint rgb, float p, float s, float d, float g)[] Swatches = {
        (0xFFFFFF, 1.15f, 0, 0, 0),
        (0xDCDCDC, 1,     0, 0, 0), (0xDEDEDE, 1, 0, 0, 0), (0xCECFCE, 0.95f, 0, 0, 0), (0xCBD0D1, 0.9f, 0, 0, 0),
        (0xB2B5C6, .7f,   0, 0, 0), (0xB5B2C6, .7f, 0, 0, 0),
        (0x898D55, 0,  .85f,0,0), (0x8C8E52,0,.85f,0,0),
        (0xCBB66E, 0,  1.15f,0,1), (0xCEB66B,0, 1.15f,0,1), (0xC4B684,0,1.15f,0,1),
        (0x736229, 0,  .6f, 0,0),  (0x736129,0,.6f,0,0), (0x736121,0,.6f,0,0),
        (0x605D3F, 0,  .45f,.55f,0), (0x635D42,0,.45f,.55f,0),
        (0x575E76,.3f,0,.7f,0),   (0x5A5D73,.3f,0,.7f,0),
        (0x212418,0,   0,1,0),     (0x36372E,0,0,1,0), (0x393831,0,0,1,0), (0x212429,0,0,.8f,0),
    };

    /// <summary>Nearest swatch by RGB distance; -1 when nothing is close enough (never remapped).</summary>
    static int NearestSwatch(Color32 c)
    {
        // Starts at the tolerance, so only swatches within it can win, and the limit itself is
        // accepted.
        int best = -1;
        int bd = SwatchTolerance;
        for (int i = 0; i < Swatches.Length; i++)
        {
            uint v = Swatches[i].rgb;
            int r = c.r - (int)(v >> 16 & 255);
            int g = c.g - (int)(v >> 8 & 255);
            int b = c.b - (int)(v & 255);
            int d = r * r + g * g + b * b;
            // Because the test is <=, an exact tie goes to the later swatch in the table.
            if (d <= bd) { best = i; bd = d; }
        }
        return best;
    }

    /// <summary>RGB from the palette by each texel's nearest stock swatch; alpha survives.</summary>
    public static Color32[] Remap(Color32[] src, Palette p)
    {
        // Results are cached by RGB only, so each distinct colour is matched once, while every
        // texel keeps its own alpha.
        var done = new Dictionary<int, Color32>();
        var outp = new Color32[src.Length];
        for (int i = 0; i < src.Length; i++)
        {
            Color32 s = src[i];
            int key = s.r << 16 | s.g << 8 | s.b;
            if (!done.TryGetValue(key, out Color32 rgb))
            {
                int sw = NearestSwatch(s);
                Color c;
                if (sw >= 0)
                {
                    var (_, wp, ws, wd, _) = Swatches[sw];
                    // Weighted mix of palette roles; 0xCBB66E has weights (0, 1.15, 0), giving
                    // secondary × 1.15, and values over 1 are clamped on conversion to Color32.
                    c = p.primary * wp + p.secondary * ws + p.dark * wd;
                }
                else
                {
                    // The weights 77/150/29 sum to 256, so dividing by 255 × 256 gives 0 to 1. For
                    // (128, 20, 200): 18656 / 65280 ≈ 0.286, which lands in the first band near
                    // full dark.
                    float lum = (s.r * 77 + s.g * 150 + s.b * 29) / 65280f;
                    c = lum < 0.3f ? Color.Lerp(p.dark * 0.6f, p.dark, lum / 0.3f)
                      : lum < 0.6f ? Color.Lerp(p.dark, p.secondary, (lum - 0.3f) / 0.3f)
                      : Color.Lerp(p.secondary, p.primary * 1.1f, (lum - 0.6f) / 0.4f);
                }
                c.a = 1f;
                done[key] = rgb = c;
            }
            outp[i] = new Color32(rgb.r, rgb.g, rgb.b, s.a);
        }
        return outp;
    }

    /// <summary>
    /// A texel is white when its nearest swatch has g = 1 and black otherwise. Returns null when
    /// nothing lights, so no emission is added.
    /// </summary>
    static Color32[] GlowMask(Color32[] src)
    {
        var m = new Color32[src.Length];
        bool any = false;
        for (int i = 0; i < src.Length; i++)
        {
            int sw = NearestSwatch(src[i]);
            byte v = (byte)(sw < 0 ? 0 : Swatches[sw].g * 255f);
            any |= v > 0;
            m[i] = new Color32(v, v, v, 255);
        }
        return any ? m : null;
    }

    /// <summary>
    /// Rewrites the array in place to its brightest channel, keeping alpha.
    /// </summary>
    static Color32[] Grey(Color32[] px)
    {
        for (int i = 0; i < px.Length; i++)
        {
            byte m = Math.Max(px[i].r, Math.Max(px[i].g, px[i].b));
            px[i] = new Color32(m, m, m, px[i].a);
        }
        return px;
    }

    /// <summary>
    /// Copies wrap, filter and aniso settings from like. Compression is attempted only with mips
    /// and both sides divisible by 4. The final Apply releases the CPU copy, so the result cannot
    /// be read back.
    /// </summary>
    static Texture2D ToTexture(Color32[] px, Texture like, string name, bool mips)
    {
        var t = new Texture2D(like.width, like.height, TextureFormat.RGBA32, mips) { name = name };
        t.wrapMode = like.wrapMode;
        t.filterMode = like.filterMode;
        t.anisoLevel = like.anisoLevel;
        t.SetPixels32(px);
        t.Apply(mips);
        if (mips && like.width % 4 == 0 && like.height % 4 == 0)
            t.Compress(false);
        t.Apply(false, true);
        return t;
    }

    /// <summary>
    /// For example, 0x2A9D8F gives (42, 157, 143) / 255.
    /// </summary>
    static Color Hex(uint rgb) => new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

    /// <summary>
    /// Throws on the first failed expectation. It checks each palette's brightness, the remap of
    /// known stock texels, the armour card and the glow mask.
    /// </summary>
    public static void SelfCheck()
    {
        foreach (var p in Palettes)
        {
            Expect(Lum(p.primary) >= 0.30f, $"{p.id} primary is bright enough (not the near-black Engi look)", p.primary);
            Expect(Lum(p.dark) >= 0.07f, $"{p.id} dark is not black", p.dark);
            var px = new Color32[]
            {
                new(220, 220, 220, 200), // sleeve/panel near-white -> primary
                new(33, 36, 24, 255),    // near-black outline/undersuit -> dark
                new(203, 182, 110, 0),   // the gold trim texel -> bright secondary
                new(255, 255, 255, 255), // white helmet -> highlighted primary
                new(128, 20, 200, 255),  // not a stock colour at all -> luminance fallback, still opaque
            };
            var m = Remap(px, p);
            Expect(Near(m[0], p.primary, 2) && m[0].a == 200, $"{p.id} main plate -> primary, alpha kept", m[0]);
            Expect(Near(m[1], p.dark, 2), $"{p.id} undersuit -> dark", m[1]);
            // (203, 182, 110) is exactly swatch 0xCBB66E, so alpha 0 must survive the remap.
            Expect(Near(m[2], p.secondary * 1.15f, 2) && m[2].a == 0, $"{p.id} gold trim -> bright secondary", m[2]);
            Expect(Near(m[3], p.primary * 1.15f, 2), $"{p.id} helmet -> highlighted primary", m[3]);
            Expect(m[4].r + m[4].g + m[4].b > 30, $"{p.id} unknown colour -> luminance fallback, not black", m[4]);
            Color32[] card = ArmorTexels(p);
            Expect(card.Length == 10 && Array.TrueForAll(card, c => c.a == 255), $"{p.id} armour palette is 10 opaque texels", card[0]);
            Expect(card[8].Equals(Skin), $"{p.id} skin texel is the same in every palette", card[8]);
            Expect(Near(card[3], p.glow, 1), $"{p.id} armour glow texel = palette glow", card[3]);
        }
        var ga = GlowMask(new[] { new Color32(203, 182, 110, 0), new Color32(220, 220, 220, 255) });
        Expect(ga != null && ga[0].r == 255 && ga[1].r == 0, "emission mask lights the gold trim only", ga?[0] ?? default);
        Expect(GlowMask(new[] { new Color32(220, 220, 220, 255) }) == null, "no glowing swatch -> no mask", default);
    }

    /// <summary>
    /// Perceived-brightness weighting used for the palette brightness checks.
    /// </summary>
    static float Lum(Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;

    /// <summary>
    /// Converts b to Color32, which clamps, then compares each RGB channel within tol; alpha is
    /// ignored.
    /// </summary>
    static bool Near(Color32 a, Color b, int tol = 1)
    {
        var c = (Color32)b;
        return Math.Abs(a.r - c.r) <= tol && Math.Abs(a.g - c.g) <= tol && Math.Abs(a.b - c.b) <= tol;
    }

    static void Expect(bool ok, string what, Color32 got)
    {
        if (!ok) throw new Exception($"KangLook.SelfCheck failed: {what} (got {got})");
    }
}
