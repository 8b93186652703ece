/*
 * Writes diagnostic dumps of a character model to disk and builds a replacement skinned mesh from
 * a binary file. DumpRig walks every renderer under the model and collects one text line per
 * renderer, mesh and bone. It also writes readable skinned meshes as OBJ and material textures as
 * PNG, repeats the texture export for the first skin's materials, and writes rig.txt at the end.
 * Texture export goes through ReadBack, which copies any texture into a new CPU-side Texture2D
 * that its caller destroys. LoadKMesh reads vertex, index and bone data from the file, moves it
 * from model-root space into the target renderer's local space, and remaps the file's bone indices
 * onto the target's bone array.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace KangMod
{
    // Debug helpers: dump a model's rig, meshes and textures to a folder, and load an edited mesh back.
    public static class KangModel
    {
        /// <summary>
        /// Creates dir if needed; files are named after the mesh or texture, so two textures with
        /// the same name write to the same PNG and the last one wins. Inactive children are
        /// included.
        /// </summary>
        public static void DumpRig(Transform model, string dir)
        {
            Directory.CreateDirectory(dir);
            var tree = new StringBuilder();
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                var path = Util.BuildPrefabTransformPath(model, r.transform);
                tree.AppendLine($"renderer {path} {r.GetType().Name} mats={string.Join(",", r.sharedMaterials.Select(m => m ? m.name + "/" + m.shader.name : "null"))}");

                // Only skinned renderers that have a mesh get mesh, bone and texture output; other
                // renderers contribute just their renderer line.
                if (r is SkinnedMeshRenderer smr && smr.sharedMesh)
                {
                    var m = smr.sharedMesh;
                    tree.AppendLine($"  mesh {m.name} readable={m.isReadable} verts={m.vertexCount} sub={m.subMeshCount} root={(smr.rootBone ? smr.rootBone.name : "null")}");
                    var poses = m.bindposes;
                    for (int i = 0; i < smr.bones.Length; i++)
                    {
                        var b = smr.bones[i];
                        // A bone past the end of the bind pose array is listed with the identity
                        // matrix, so the listing never indexes out of range.
                        var bp = i < poses.Length ? poses[i] : Matrix4x4.identity;
                        // The Matrix4x4 indexer is column-major, so k = 0..15 prints the matrix
                        // column by column; "R" with the invariant culture keeps full precision
                        // and a '.' decimal separator.
                        tree.AppendLine($"  bone {i} {b.name} parent={(b.parent ? b.parent.name : "-")} bindpose={string.Join(" ", Enumerable.Range(0, 16).Select(k => bp[k].ToString("R", CultureInfo.InvariantCulture)))}");
                    }
                    // A mesh that isn't CPU-readable has no vertex data to read, so no OBJ is
                    // written for it.
                    if (m.isReadable) { File.WriteAllText(Path.Combine(dir, m.name + ".obj"), ToObj(m)); }
                    foreach (var mat in r.sharedMaterials)
                        if (mat && mat.mainTexture)
                            DumpTexture(mat.mainTexture, Path.Combine(dir, mat.mainTexture.name + ".png"));
                }
            }

            // Also dump the materials of the first skin and all their textures.
            var msc = model.GetComponent<ModelSkinController>();
            // The first skin's params may come from a blocking Addressables load through
            // GetParams; a model without a skin controller or skins gets null.
            var skinParams = msc && msc.skins != null && msc.skins.Length > 0 ? GetParams(msc.skins[0]) : null;
            if (skinParams)
                foreach (var ri in skinParams.rendererInfos)
                {
                    var mat = GetMaterial(ri);
                    if (!mat) { continue; }
                    tree.AppendLine("skin0 renderer " + (ri.renderer ? ri.renderer.name : "null")
                                  + " material " + DescribeMaterial(mat));
                    foreach (var prop in mat.GetTexturePropertyNames())
                    {
                        var t = mat.GetTexture(prop);
                        // Checks both a plain null reference and a destroyed Unity object before
                        // exporting.
                        if (t != null && t) { DumpTexture(t, Path.Combine(dir, t.name + ".png")); }
                    }
                }

            // rig.txt is written only once every renderer and skin material has been handled, so
            // an exception earlier leaves no rig.txt.
            File.WriteAllText(Path.Combine(dir, "rig.txt"), tree.ToString());
        }

        /// <summary>
        /// Returns one line: the name, shader and keywords, then name=value for each shader
        /// property. Color and Vector use their own getters, a texture prints as name(WxH) or "-",
        /// and any other property type is read with GetFloat.
        /// </summary>
        public static string DescribeMaterial(Material m)
        {
            var sh = m.shader;
            var sb = new StringBuilder($"{m.name} shader={sh.name} keywords=[{string.Join(" ", m.shaderKeywords)}]");
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                var p = sh.GetPropertyName(i);
                switch (sh.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Color: sb.Append($" {p}={m.GetColor(p)}"); break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector: sb.Append($" {p}={m.GetVector(p)}"); break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        var t = m.GetTexture(p);
                        sb.Append($" {p}={(t ? $"{t.name}({t.width}x{t.height})" : "-")}"); break;
                    default: sb.Append($" {p}={m.GetFloat(p)}"); break;
                }
            }
            return sb.ToString();
        }

        // Skin params and renderer materials may be given as addresses; fall back to the direct reference.
        public static SkinDefParams GetParams(SkinDef skin)
            => skin.skinDefParamsAddress != null && skin.skinDefParamsAddress.RuntimeKeyIsValid()
                ? Addressables.LoadAssetAsync<SkinDefParams>(skin.skinDefParamsAddress.RuntimeKey).WaitForCompletion()
                : skin.skinDefParams;

        /// <summary>
        /// Like GetParams, this prefers a valid address, which blocks until the load finishes, and
        /// otherwise returns the direct reference.
        /// </summary>
        public static Material GetMaterial(CharacterModel.RendererInfo ri)
            => ri.defaultMaterialAddress != null && ri.defaultMaterialAddress.RuntimeKeyIsValid()
                ? Addressables.LoadAssetAsync<Material>(ri.defaultMaterialAddress.RuntimeKey).WaitForCompletion()
                : ri.defaultMaterial;

        // GetPixels on a non-readable or compressed texture throws; go through a render texture and
        // an uncompressed copy instead.
        public static void DumpTexture(Texture tex, string file)
        {
            // The copy is destroyed after encoding, because ReadBack hands its caller ownership of
            // a new texture.
            var readable = ReadBack(tex);
            File.WriteAllBytes(file, readable.EncodeToPNG());
            UnityEngine.Object.Destroy(readable);
        }

        /// <summary>
        /// Returns width × height pixels taken from the uncompressed RGBA32 copy; the copy is
        /// destroyed before returning.
        /// </summary>
        public static Color32[] ReadPixels(Texture tex)
        {
            var r = ReadBack(tex);
            var px = r.GetPixels32();
            UnityEngine.Object.Destroy(r);
            return px;
        }

        private static Texture2D ReadBack(Texture tex)
        {
            // Blit samples the source on the GPU, so any format or compression ends up as plain
            // ARGB32 in the temporary target.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            // ReadPixels reads from RenderTexture.active, so the temporary target is made active
            // and the previous one is restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            readable.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return readable;
        }

        /// <summary>
        /// Writes one v line per vertex and one vt line per UV, then one f line per triangle from
        /// the concatenated triangle list; normals are not written. A triangle (0, 1, 2) becomes "f
        /// 1/1 2/2 3/3".
        /// </summary>
        private static string ToObj(Mesh m)
        {
            var sb = new StringBuilder();
            foreach (var v in m.vertices) { sb.AppendLine(FormattableString.Invariant($"v {v.x:R} {v.y:R} {v.z:R}")); }
            foreach (var u in m.uv) { sb.AppendLine(FormattableString.Invariant($"vt {u.x:R} {u.y:R}")); }
            var tris = m.triangles;
            for (int i = 0; i < tris.Length; i += 3)
                // OBJ is 1-indexed and the UVs share the vertex topology, so f shares its index.
                sb.AppendLine($"f {tris[i] + 1}/{tris[i] + 1} {tris[i + 1] + 1}/{tris[i + 1] + 1} {tris[i + 2] + 1}/{tris[i + 2] + 1}");
            return sb.ToString();
        }

        // Builds a skinned mesh for target from a KMSH file. Vertices, normals and bone bind poses in
        // the file are in model-root space; file bones are matched to target's bones by name.
        public static Mesh LoadKMesh(string file, SkinnedMeshRenderer target, Transform modelRoot)
        {
            // Disposing the reader also closes the file, whether the method returns or throws.
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                // The header must be the four characters KMSH followed by version 1; anything else
                // throws with the file path as the message.
                if (new string(reader.ReadChars(4)) != "KMSH" || reader.ReadInt32() != 1)
                    throw new InvalidDataException(file);
                int vertCount = reader.ReadInt32();
                int indexCount = reader.ReadInt32();
                int boneCount = reader.ReadInt32();

                var verts = new Vector3[vertCount];
                var normals = new Vector3[vertCount];
                var uvs = new Vector2[vertCount];
                var weights = new BoneWeight[vertCount];
                var fileBoneRefs = new int[vertCount * 4];
                // Each vertex record is 16 four-byte fields (64 bytes): position xyz, normal xyz,
                // uv, four int bone references into the file's bone table, and four float weights.
                for (int i = 0; i < vertCount; i++)
                {
                    verts[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    for (int j = 0; j < 4; j++) { fileBoneRefs[i * 4 + j] = reader.ReadInt32(); }
                    weights[i] = new BoneWeight
                    {
                        weight0 = reader.ReadSingle(),
                        weight1 = reader.ReadSingle(),
                        weight2 = reader.ReadSingle(),
                        weight3 = reader.ReadSingle(),
                    };
                }

                // The int32 index list follows the vertex records, and the bone table comes after
                // it, so the file reads vertices, then indices, then bones.
                var indices = new int[indexCount];
                for (int i = 0; i < indexCount; i++) { indices[i] = reader.ReadInt32(); }

                var bones = target.bones;
                if (bones == null || bones.Length == 0)
                    throw new InvalidDataException(target.name + " has no bones");

                // meshToRoot takes renderer-local coordinates into model-root space; its inverse
                // brings the file's root-space data into mesh space.
                var meshToRoot = modelRoot.worldToLocalMatrix * target.transform.localToWorldMatrix;
                var rootToMesh = meshToRoot.inverse;
                // Every target bone first gets a bind pose taken from its current transform, so
                // target bones that the file doesn't name still bind to their present pose; null
                // bones get identity.
                var bindposes = bones
                    .Select(t => t ? t.worldToLocalMatrix * target.transform.localToWorldMatrix : Matrix4x4.identity)
                    .ToArray();

                // File bone order -> index in target.bones.
                var boneMap = new int[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    // BinaryReader.ReadString expects a length-prefixed string.
                    string name = reader.ReadString();
                    var bind = new Matrix4x4();
                    // The indexer is column-major, so the file stores each bind pose's 16 floats
                    // column by column.
                    for (int k = 0; k < 16; k++) { bind[k] = reader.ReadSingle(); }
                    // If several target bones share a name, the first one matches.
                    boneMap[i] = Array.FindIndex(bones, t => t && t.name == name);
                    if (boneMap[i] < 0)
                        throw new InvalidDataException("bone '" + name + "' not on " + target.name);
                    // bind maps root space to bone space; multiplying by meshToRoot on the right
                    // makes it map mesh space to bone space, which is what Mesh.bindposes holds.
                    bindposes[boneMap[i]] = bind * meshToRoot;
                }

                for (int i = 0; i < vertCount; i++)
                {
                    // MultiplyPoint3x4 applies the translation to positions; MultiplyVector drops
                    // it for normals, and renormalising undoes any length change from scale.
                    verts[i] = rootToMesh.MultiplyPoint3x4(verts[i]);
                    normals[i] = rootToMesh.MultiplyVector(normals[i]).normalized;
                }

                for (int i = 0; i < vertCount; i++)
                {
                    // A file bone reference outside 0..boneCount-1 throws
                    // IndexOutOfRangeException, even when its weight is zero.
                    weights[i].boneIndex0 = boneMap[fileBoneRefs[i * 4]];
                    weights[i].boneIndex1 = boneMap[fileBoneRefs[i * 4 + 1]];
                    weights[i].boneIndex2 = boneMap[fileBoneRefs[i * 4 + 2]];
                    weights[i].boneIndex3 = boneMap[fileBoneRefs[i * 4 + 3]];
                }

                var mesh = new Mesh { name = "meshKang" };
                // A 16-bit index buffer can't address more than 65535 vertices, so larger meshes
                // switch to 32-bit indices.
                if (vertCount > 65535) { mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
                mesh.SetVertices(verts);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                // All indices go into submesh 0 as a triangle list.
                mesh.SetTriangles(indices, 0);
                mesh.boneWeights = weights;
                mesh.bindposes = bindposes;
                mesh.RecalculateBounds();
                // Tangents are computed from the normals and UVs, so they have to be set before
                // this call.
                mesh.RecalculateTangents();
                // Passing false keeps the CPU copy, so the mesh stays readable, for example by
                // DumpRig's OBJ export.
                mesh.UploadMeshData(false);
                return mesh;
            }
        }
    }
}
