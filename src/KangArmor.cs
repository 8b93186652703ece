using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace KangMod;

/// <summary>
/// Armor on Kang's model: the .kmsh pieces in the "armor" folder next to the mod are meshes
/// authored against Mage's bones and attached under a model root, bound to its bone
/// instances. While worn, Mage's cape is hidden.
/// </summary>
public static class KangArmor
{
    /// <summary>Stock Mage cape: hidden while the armor is worn.</summary>
    public const string MageSkirtPath = "MageCapeMesh";

    public const string MageBodyPath = "MageMesh";

    public static string BodyFile => Path.Combine(Dir, "body", "kang_body.kmsh");

    public static string VisorFile => Path.Combine(Dir, "visor", "kang_visor.kmsh");
    private static string VisorMask => Path.Combine(Dir, "visor", "kang_visor.png");

    private static string Dir => Path.Combine(Path.GetDirectoryName(typeof(KangArmor).Assembly.Location), "armor");

    public const string VisorName = "kang_visor";

    /// <summary>Vanilla Mercenary hologram material the visor material is copied from
    /// (see <see cref="VisorMaterial"/>).</summary>
    public const string VisorBaseKey = "RoR2/Base/Merc/matMercHologram.mat";

    /// <summary>Boost multiplier on the hologram (1 = vanilla), scaled by the power at apply time.</summary>
    private const float VisorBoost = 1.5f;
    /// <summary>
    /// Loaded on first use and shared by every visor material afterwards.
    /// </summary>
    private static Texture2D visorMask;

    /// <summary>
    /// Attaches every .kmsh piece of the armor folder under a character's model root, bound to
    /// its bone instances, plus the visor when a visor material is given and its file exists.
    /// Hides Mage's cape.
    /// </summary>
    public static Renderer[] Attach(Transform modelRoot, Material baseMaterial, Material visorMaterial = null)
    {
        // One material is shared by every piece but the visor. This throws before anything is
        // built when no base can be found.
        var mat = MakeMaterial(baseMaterial, Dir);
        // Inactive transforms are included so bones under disabled objects still resolve. They are
        // gathered once for all pieces.
        var all = modelRoot.GetComponentsInChildren<Transform>(true);
        var pieces = new System.Collections.Generic.List<Renderer>();
        try
        {
            // Only the top level of the folder is read, so files in the body and visor subfolders
            // are not attached here. Sorting gives a fixed order.
            foreach (var f in Directory.GetFiles(Dir, "*.kmsh").OrderBy(f => f))
                pieces.Add(Piece(f, modelRoot, all, mat));
        }
        catch
        {
            // a failing piece must not leave the pieces built before it behind
            DestroyPieces(pieces);
            throw;
        }
        // the visor is the only armor piece that needs its own material, built by the caller
        if (visorMaterial && File.Exists(VisorFile))
        {
            Renderer visor = null;
            try
            {
                // The visor file must name exactly one bone, because only single-bone pieces get
                // the MeshFilter read below. A skinned visor throws there and the catch drops it.
                visor = Piece(VisorFile, modelRoot, all, visorMaterial);
                // a translucent flat sheet over the face would throw a shadow across the skin
                visor.shadowCastingMode = ShadowCastingMode.Off;
                // copy UV0 into the second UV channel as well
                var vm = visor.GetComponent<MeshFilter>().sharedMesh;
                vm.uv2 = vm.uv;
                pieces.Add(visor);
            }
            catch (Exception e)
            {
                // a broken visor must not abort the armor set nor leave a half-bound GameObject
                if (visor)
                    UnityEngine.Object.DestroyImmediate(visor.gameObject);
                Debug.LogError($"[KangArmor] visor skipped on {modelRoot.name}: {e}");
            }
        }
        // The cape is hidden only after every piece is built, so a throwing piece leaves it shown.
        var cape = modelRoot.Find(MageSkirtPath);
        if (cape)
            cape.gameObject.SetActive(false);
        else
            Debug.LogWarning($"[KangArmor] MageCapeMesh not found under {modelRoot.name}: Mage's skirt will show under the cape");
        return pieces.ToArray();
    }

    /// <summary>
    /// Undoes <see cref="Attach"/>: the pieces are destroyed and Mage's cape shown again.
    /// No-op for null pieces.
    /// </summary>
    public static void Detach(Transform modelRoot, Renderer[] pieces)
    {
        if (pieces == null)
            return;
        DestroyPieces(pieces);
        // modelRoot may already be destroyed; the pieces are removed either way.
        var cape = modelRoot ? modelRoot.Find(MageSkirtPath) : null;
        if (cape)
            cape.gameObject.SetActive(true);
    }

    private static void DestroyPieces(System.Collections.Generic.IEnumerable<Renderer> pieces)
    {
        foreach (var piece in pieces)
            if (piece)
                UnityEngine.Object.DestroyImmediate(piece.gameObject);
    }

    /// <summary>
    /// A fresh copy of the armor material (matMage base with Kang's palette), owned by the caller.
    /// </summary>
    public static Material PaletteMaterial() => MakeMaterial(null, Dir);

    private static Renderer Piece(string file, Transform modelRoot, Transform[] all, Material mat)
    {
        var k = Read(file);
        // Bones match by exact name, and the first hit wins when names repeat. A missing bone
        // throws before any GameObject is created.
        var bones = k.bones.Select(n => all.FirstOrDefault(t => t.name == n) ??
                                        throw new InvalidDataException($"{file}: bone '{n}' not found under {modelRoot.name}")).ToArray();
        if (bones.Length == 0 || k.pos.Length == 0)
            throw new InvalidDataException($"{file}: no bones or no vertices");

        // Same layer as the model root, so camera culling masks treat the pieces like the model.
        var go = new GameObject(Path.GetFileNameWithoutExtension(file)) { layer = modelRoot.gameObject.layer };
        try
        {
            return Build(go, modelRoot, k, bones, mat);
        }
        catch
        {
            // a piece that throws after AddComponent must not leave an orphan under the skeleton
            UnityEngine.Object.DestroyImmediate(go);
            throw;
        }
    }

    private static Renderer Build(GameObject go, Transform modelRoot, KMesh k, Transform[] bones, Material mat)
    {
        var mesh = new Mesh { name = go.name };
        if (k.pos.Length > 65535)
            mesh.indexFormat = IndexFormat.UInt32;
        Renderer r;
        if (bones.Length == 1) // single bone: static mesh parented to the bone
        {
            // vertices and normals are moved into the bone's space with its bind pose
            var bp = k.bindposes[0];
            // The bind pose maps mesh space into the bone's space, so baking it and parenting with
            // an identity local transform puts the vertices where skinning would. Weights are
            // ignored here.
            mesh.SetVertices(k.pos.Select(p => bp.MultiplyPoint3x4(p)).ToList());
            mesh.SetNormals(k.nrm.Select(n => bp.MultiplyVector(n).normalized).ToList());
            mesh.SetUVs(0, k.uv);
            mesh.SetTriangles(k.tris, 0);
            mesh.RecalculateBounds();
            go.transform.SetParent(bones[0], false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            r = go.AddComponent<MeshRenderer>();
        }
        else // several bones: skinned mesh with the file's weights and bind poses
        {
            mesh.SetVertices(k.pos);
            mesh.SetNormals(k.nrm);
            mesh.SetUVs(0, k.uv);
            mesh.SetTriangles(k.tris, 0);
            // Weight indices point into the file's bone list, which bones keeps in the same order.
            mesh.boneWeights = k.weights;
            mesh.bindposes = k.bindposes;
            mesh.RecalculateBounds();
            go.transform.SetParent(modelRoot, false);
            var s = go.AddComponent<SkinnedMeshRenderer>();
            s.bones = bones;
            // The fixed bounds below, size 4, reach 2 units each way around this root bone.
            s.rootBone = bones[0];
            s.sharedMesh = mesh;
            // generous fixed bounds, so posed bones do not get the piece culled
            s.localBounds = new Bounds(Vector3.zero, Vector3.one * 4f);
            r = s;
        }
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.On;
        SelfCheck(modelRoot, go.name, k, bones);
        return r;
    }

    /// <summary>
    /// Visor material: a copy of <see cref="VisorBaseKey"/> with the visor mask and a ramp from
    /// glow to core. Falls back to an opaque emissive armor material when the base is missing
    /// or lacks the remap properties.
    /// </summary>
    public static Material VisorMaterial(string id, Color glow, Color core, float power)
    {
        if (!visorMask)
            visorMask = LoadTexture(VisorMask, true);
        var mask = visorMask;

        var baseMat = Addressables.LoadAssetAsync<Material>(VisorBaseKey).WaitForCompletion();
        Material mat;
        if (baseMat && baseMat.HasProperty("_RemapTex") && baseMat.HasProperty("_MainTex"))
        {
            mat = new Material(baseMat) { name = "matKangVisor" + id };
            mat.SetTexture("_MainTex", mask);
            mat.SetTextureScale("_MainTex", Vector2.one);
            mat.SetTextureOffset("_MainTex", Vector2.zero);
            mat.SetTexture("_RemapTex", KangVfx.Ramp(glow, core));
            mat.SetColor("_TintColor", Color.white);
            // Power 2 gives a boost of 3.
            mat.SetFloat("_Boost", VisorBoost * power);
        }
        else
        {
            Debug.LogWarning("[KangArmor] " + VisorBaseKey + " missing or not Cloud Remap: visor falls back to opaque emissive");
            mat = MakeMaterial(null, Dir);
            mat.name = "matKangVisorOpaque" + id;
            mat.mainTexture = mask;
            mat.SetColor(RoR2.CommonShaderProperties._Color, glow * 0.35f);
            if (mat.HasProperty("_EmTex"))
                mat.SetTexture("_EmTex", mask);
            // Power 1 gives emission at twice the glow. Alpha is forced to 1.
            var ec = glow * (2f * power);
            ec.a = 1f;
            mat.SetColor(RoR2.CommonShaderProperties._EmColor, ec);
        }
        return mat;
    }

    private static void SelfCheck(Transform modelRoot, string name, KMesh k, Transform[] bones)
    {
        // k.pos is never empty here, because Piece rejects vertex-free files before Build.
        var centroid = k.pos.Aggregate(Vector3.zero, (a, p) => a + p) / k.pos.Length;
        // The point goes through the bind pose, then the bone's current transform, then back into
        // modelRoot space. In rest pose this returns the centroid, so the worst distance over all
        // bones shows a bind-pose mismatch; above 3 cm it warns.
        var worst = bones.Select((b, i) => Vector3.Distance(modelRoot.InverseTransformPoint(b.TransformPoint(k.bindposes[i].MultiplyPoint3x4(centroid))), centroid)).Max();
        var msg = $"[KangArmor] {name}: {k.tris.Length / 3} tris on {string.Join(",", k.bones)}, rest-pose offset {worst * 100f:F1} cm";
        if (worst > 0.03f)
            Debug.LogWarning(msg + " (expected ~0 in rest pose: check modelRoot / bone scale)");
        else
            Debug.Log(msg);
    }

    private static Material MakeMaterial(Material baseMaterial, string dir)
    {
        // Mage's stock body material when no base is given
        var armorBase = !baseMaterial ? Addressables.LoadAssetAsync<Material>("RoR2/Base/Mage/matMage.mat").WaitForCompletion() : baseMaterial;
        if (!armorBase)
            throw new InvalidDataException("matMage not found: pass a base material");
        var m = new Material(armorBase) { name = "matKangArmor" };
        m.mainTexture = LoadTexture(Path.Combine(dir, "kang_palette.png"), false);
        m.SetColor(RoR2.CommonShaderProperties._Color, Color.white);
        if (m.HasProperty("_EmTex"))
            m.SetTexture("_EmTex", LoadTexture(Path.Combine(dir, "kang_palette_em.png"), false));
        m.SetColor(RoR2.CommonShaderProperties._EmColor, Color.white);
        if (m.HasProperty("_NormalTex"))
            m.SetTexture("_NormalTex", null);
        // limb removal off
        m.DisableKeyword("LIMBREMOVAL");
        if (m.HasProperty("_LimbRemovalOn"))
            m.SetFloat("_LimbRemovalOn", 0f);
        return m;
    }

    private static Texture2D LoadTexture(string file, bool smooth)
    {
        // The 2×2 size is a placeholder, since LoadImage resizes to the file. mipChain follows
        // smooth, so point-filtered textures carry no mipmaps.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, smooth);
        t.LoadImage(File.ReadAllBytes(file));
        t.filterMode = smooth ? FilterMode.Trilinear : FilterMode.Point;
        // Clamp, never Repeat: filtering must not sample across the texture's edges
        t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    private struct KMesh
    {
        public Vector3[] pos, nrm;
        public Vector2[] uv;
        public BoneWeight[] weights;
        public int[] tris;
        public string[] bones;
        public Matrix4x4[] bindposes;
    }

    private static KMesh Read(string file)
    {
        using var br = new BinaryReader(File.OpenRead(file));
        // The file is rejected unless it starts with four header characters and the format number
        // 1. A truncated file throws from the reader.
        if (new string(br.ReadChars(4)) != "KMSH" || br.ReadInt32() != 1)
            throw new InvalidDataException(file);
        int nv = br.ReadInt32(), ni = br.ReadInt32(), nb = br.ReadInt32();
        // Per vertex the file holds 8 floats, 4 int indices and 4 float weights, 64 bytes in all.
        // Weights are read even for single-bone pieces.
        var k = new KMesh { pos = new Vector3[nv], nrm = new Vector3[nv], uv = new Vector2[nv], weights = new BoneWeight[nv], tris = new int[ni], bones = new string[nb], bindposes = new Matrix4x4[nb] };
        for (int i = 0; i < nv; i++)
        {
            k.pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            k.nrm[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            k.uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
            k.weights[i] = new BoneWeight { boneIndex0 = br.ReadInt32(), boneIndex1 = br.ReadInt32(), boneIndex2 = br.ReadInt32(), boneIndex3 = br.ReadInt32(), weight0 = br.ReadSingle(), weight1 = br.ReadSingle(), weight2 = br.ReadSingle(), weight3 = br.ReadSingle() };
        }
        for (int i = 0; i < ni; i++) k.tris[i] = br.ReadInt32();
        for (int b = 0; b < nb; b++)
        {
            k.bones[b] = br.ReadString();
            var m = new Matrix4x4();
            // Unity's single-index Matrix4x4 indexer is column-major, so the file stores each bind
            // pose column by column.
            for (int i = 0; i < 16; i++) m[i] = br.ReadSingle();
            k.bindposes[b] = m;
        }
        return k;
    }
}
