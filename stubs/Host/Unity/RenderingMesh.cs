// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Meshes hold real vertex data; renderers hold their materials and settings, nothing is drawn.

using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        // Arrays are replaced, never written in place, so a member-wise clone of a mesh cannot
        // change the original's data.
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Color[] cols = new Color[0];
        private Vector2[][] uvs = new Vector2[8][];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] binds = new Matrix4x4[0];

        public Mesh()
        {
            name = "";
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set => SetVertices(value ?? new Vector3[0]);
        }

        public Vector3[] normals
        {
            get => (Vector3[])norms.Clone();
            set => norms = Checked(value, "normals");
        }

        public Vector4[] tangents
        {
            get => (Vector4[])tans.Clone();
            set => tans = Checked(value, "tangents");
        }

        public Color[] colors
        {
            get => (Color[])cols.Clone();
            set => cols = Checked(value, "colors");
        }

        public Vector2[] uv { get => GetUV(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUVs(1, value); }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])weights.Clone();
            set => weights = Checked(value, "boneWeights");
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])binds.Clone();
            set => binds = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone();
        }

        private T[] Checked<T>(IList<T> value, string what)
        {
            if (value == null || value.Count == 0) return new T[0];
            // A length mismatch throws here. Unity instead logs an error and leaves the mesh's
            // data unchanged.
            if (value.Count != verts.Length)
                throw new ArgumentException($"Mesh.{what}: {value.Count} given for {verts.Length} vertices");
            var a = new T[value.Count];
            value.CopyTo(a, 0);
            return a;
        }

        private Vector2[] GetUV(int channel) => uvs[channel] == null ? new Vector2[0] : (Vector2[])uvs[channel].Clone();

        public void SetVertices(IList<Vector3> inVertices)
        {
            var a = new Vector3[inVertices.Count];
            inVertices.CopyTo(a, 0);
            int old = verts.Length;
            verts = a;
            if (a.Length != old)
            {
                // Per-vertex data of another length no longer fits.
                if (norms.Length != a.Length) norms = new Vector3[0];
                if (tans.Length != a.Length) tans = new Vector4[0];
                if (cols.Length != a.Length) cols = new Color[0];
                if (weights.Length != a.Length) weights = new BoneWeight[0];
                var u = (Vector2[][])uvs.Clone();
                for (int i = 0; i < u.Length; i++)
                    if (u[i] != null && u[i].Length != a.Length) u[i] = null;
                uvs = u;
            }
            RecalculateBounds();
        }

        public void SetNormals(IList<Vector3> inNormals) => norms = Checked(inNormals, "normals");
        public void SetTangents(IList<Vector4> inTangents) => tans = Checked(inTangents, "tangents");
        public void SetColors(IList<Color> inColors) => cols = Checked(inColors, "colors");
        public void SetUVs(int channel, IList<Vector2> inUVs)
        {
            var u = (Vector2[][])uvs.Clone();
            u[channel] = inUVs == null || inUVs.Count == 0 ? null : Checked(inUVs, "uv" + channel);
            uvs = u;
        }

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(verts); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(norms); }
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); if (uvs[channel] != null) into.AddRange(uvs[channel]); }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                var list = new List<int[]>(subMeshes);
                while (list.Count < value) list.Add(new int[0]);
                if (list.Count > value) list.RemoveRange(value, list.Count - value);
                subMeshes = list;
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { new int[0] };
                SetTriangles(value ?? new int[0], 0);
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
                throw new IndexOutOfRangeException($"Mesh.GetTriangles: submesh {submesh} of {subMeshes.Count}");
            return (int[])subMeshes[submesh].Clone();
        }

        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        public void SetTriangles(IList<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Mesh.SetTriangles: negative submesh");
            if (triangles.Count % 3 != 0)
                throw new ArgumentException("Mesh.SetTriangles: the index count must be a multiple of 3");
            // An out-of-range index throws here. Unity logs an error and does not assign the
            // triangles.
            foreach (int i in triangles)
                if (i < 0 || i >= verts.Length)
                    throw new ArgumentException($"Mesh.SetTriangles: index {i} is out of bounds for {verts.Length} vertices");
            if (indexFormat == IndexFormat.UInt16 && verts.Length > 65536)
                throw new ArgumentException("Mesh.SetTriangles: 16-bit indices cannot address the vertices; set indexFormat to UInt32");
            if (submesh >= subMeshes.Count) subMeshCount = submesh + 1;
            var a = new int[triangles.Count];
            triangles.CopyTo(a, 0);
            var list = new List<int[]>(subMeshes);
            list[submesh] = a;
            subMeshes = list;
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored and every attribute is reset. In Unity, true keeps the
        /// vertex attribute layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            tans = new Vector4[0];
            cols = new Color[0];
            uvs = new Vector2[8][];
            subMeshes = new List<int[]> { new int[0] };
            weights = new BoneWeight[0];
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Vector3 a = verts[tris[t]], b = verts[tris[t + 1]], c = verts[tris[t + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[t]] += f; n[tris[t + 1]] += f; n[tris[t + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Per-triangle UV gradients summed per vertex, made orthogonal to the normal.
        public void RecalculateTangents()
        {
            var uv0 = uvs[0];
            if (uv0 == null || norms.Length != verts.Length) { tans = new Vector4[0]; return; }
            var tan = new Vector3[verts.Length];
            var bit = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                    Vector3 e1 = verts[i1] - verts[i0], e2 = verts[i2] - verts[i0];
                    float du1 = uv0[i1].x - uv0[i0].x, dv1 = uv0[i1].y - uv0[i0].y;
                    float du2 = uv0[i2].x - uv0[i0].x, dv2 = uv0[i2].y - uv0[i0].y;
                    float det = du1 * dv2 - du2 * dv1;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 sdir = (e1 * dv2 - e2 * dv1) * r;
                    Vector3 tdir = (e2 * du1 - e1 * du2) * r;
                    tan[i0] += sdir; tan[i1] += sdir; tan[i2] += sdir;
                    bit[i0] += tdir; bit[i1] += tdir; bit[i2] += tdir;
                }
            var o = new Vector4[verts.Length];
            for (int i = 0; i < o.Length; i++)
            {
                Vector3 nn = norms[i];
                Vector3 tt = (tan[i] - nn * Vector3.Dot(nn, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(nn, tt), bit[i]) < 0f ? -1f : 1f;
                o[i] = new Vector4(tt.x, tt.y, tt.z, w);
            }
            tans = o;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes here: every getter still returns the data. In Unity a mesh
            // marked no longer readable gives no vertex data to scripts.
            if (markNoLongerReadable) isReadable = false;
        }

        public void MarkDynamic() { }

        internal Mesh HostCopy()
        {
            return new Mesh
            {
                name = name,
                verts = verts, norms = norms, tans = tans, cols = cols,
                uvs = (Vector2[][])uvs.Clone(),
                subMeshes = new List<int[]>(subMeshes),
                weights = weights, binds = binds,
                indexFormat = indexFormat, isReadable = isReadable, bounds = bounds,
            };
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // Unity gives the filter its own copy the first time `mesh` is read.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh && !ownsMesh)
                {
                    var copy = sharedMesh.HostCopy();
                    copy.name = sharedMesh.name + " Instance";
                    sharedMesh = copy;
                    ownsMesh = true;
                }
                return sharedMesh;
            }
            set { sharedMesh = value; ownsMesh = true; }
        }

        private bool ownsMesh;
    }

    public partial class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private HashSet<Material> instances = new HashSet<Material>();
        private WeakReference instancesOwner;
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        /// <summary>
        /// Always false because nothing is drawn. Unity returns true while any camera sees the
        /// renderer.
        /// </summary>
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                var a = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1];
                a[0] = value;
                mats = a;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Reading `material` gives this renderer its own copy of the shared material, as Unity does.
        public Material material
        {
            get
            {
                var a = materials;
                return a.Length > 0 ? a[0] : null;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                var a = (Material[])mats.Clone();
                for (int i = 0; i < a.Length; i++)
                {
                    if (!a[i] || (instancesOwner != null && ReferenceEquals(instancesOwner.Target, this) && instances.Contains(a[i]))) continue;
                    var copy = new Material(a[i]) { name = a[i].name + " (Instance)" };
                    // Instances made for another renderer (this one's original, before a copy) do not count.
                    if (instancesOwner == null || !ReferenceEquals(instancesOwner.Target, this))
                    {
                        instances = new HashSet<Material>();
                        instancesOwner = new WeakReference(this);
                    }
                    instances = new HashSet<Material>(instances) { copy };
                    a[i] = copy;
                }
                mats = a;
                return (Material[])a.Clone();
            }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties is null) { block = null; return; }
            block = block ?? new MaterialPropertyBlock();
            block.HostCopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.HostCopyFrom(block);
        public bool HasPropertyBlock() => block != null && !block.isEmpty;

        // World-space box around what the renderer shows.
        public Bounds bounds
        {
            get
            {
                Bounds local = HostLocalBounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int k = 0; k < 8; k++)
                {
                    Vector3 p = m.MultiplyPoint3x4(c + new Vector3((k & 1) != 0 ? e.x : -e.x, (k & 2) != 0 ? e.y : -e.y, (k & 4) != 0 ? e.z : -e.z));
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal virtual Bounds HostLocalBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf && mf.sharedMesh ? mf.sharedMesh.bounds : default;
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = new Transform[0];
        private Bounds? local;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Bounds localBounds
        {
            get => local ?? (sharedMesh ? sharedMesh.bounds : default);
            set => local = value;
        }

        internal override Bounds HostLocalBounds() => localBounds;

        // The current pose in this renderer's local space: linear blend skinning with the mesh's
        // bind poses and the bones' present transforms (a mesh with no weights is copied as is).
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// useScale is ignored, and the renderer's full world-to-local matrix is always applied. In
        /// Unity this flag controls whether the renderer's scale is applied to the baked mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh is null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = sharedMesh;
            mesh.Clear();
            if (!src) return;
            Vector3[] v = src.vertices, n = src.normals;
            BoneWeight[] w = src.boneWeights;
            Matrix4x4[] bind = src.bindposes;
            if (w.Length == v.Length && bind.Length > 0 && boneList.Length > 0)
            {
                Matrix4x4 toLocal = transform.worldToLocalMatrix;
                var skin = new Matrix4x4[boneList.Length];
                for (int b = 0; b < skin.Length; b++)
                    skin[b] = boneList[b] && b < bind.Length ? toLocal * boneList[b].localToWorldMatrix * bind[b] : Matrix4x4.identity;
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight bw = w[i];
                    Vector3 p = Vector3.zero, q = Vector3.zero;
                    void Add(int index, float weight)
                    {
                        if (weight == 0f || index < 0 || index >= skin.Length) return;
                        p += skin[index].MultiplyPoint3x4(v[i]) * weight;
                        if (n.Length == v.Length) q += skin[index].MultiplyVector(n[i]) * weight;
                    }
                    Add(bw.boneIndex0, bw.weight0);
                    Add(bw.boneIndex1, bw.weight1);
                    Add(bw.boneIndex2, bw.weight2);
                    Add(bw.boneIndex3, bw.weight3);
                    v[i] = p;
                    if (n.Length == v.Length) n[i] = q.normalized;
                }
            }
            mesh.indexFormat = src.indexFormat;
            mesh.SetVertices(v);
            if (n.Length == v.Length) mesh.SetNormals(n);
            mesh.uv = src.uv;
            mesh.uv2 = src.uv2;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s, false);
            mesh.RecalculateBounds();
        }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public int lodCount => lods.Length;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = value == null ? new LOD[0] : (LOD[])value.Clone();
        /// <summary>
        /// Does nothing; this group keeps no size or reference point. Unity recomputes both from
        /// its renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }
}
