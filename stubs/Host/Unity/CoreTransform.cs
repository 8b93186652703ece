// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Transform: a parent/child hierarchy with real local-to-world maths.

using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores each transform's local position, rotation and scale plus a parent and child list, and
    /// derives world values by composing up the parent chain. World and inverse matrices are cached
    /// against one static counter that every local edit or re-parent bumps, so a single change
    /// anywhere makes every cached matrix recompute on its next read. SetParent captures the world
    /// pose first and, when world position stays, writes it back in the new parent's space; a
    /// parent inside the transform's own subtree is refused with a logged error. Find follows a
    /// '/'-separated path of child names.
    /// </summary>
    public enum Space { World = 0, Self = 1 }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform hostParent;
        internal readonly List<Transform> hostChildren = new List<Transform>();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        // World matrices are cached until any transform anywhere changes.
        static int epoch;
        int l2wEpoch = -1, w2lEpoch = -1;
        Matrix4x4 l2w, w2l;

        internal Transform() { }

        public Vector3 localPosition { get => lp; set { lp = value; epoch++; } }
        public Quaternion localRotation { get => lr; set { lr = Quaternion.Normalize(value); epoch++; } }
        public Vector3 localScale { get => ls; set { ls = value; epoch++; } }

        public Transform parent { get => hostParent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.hostParent != null) t = t.hostParent; return t; } }
        public int childCount => hostChildren.Count;
        public Transform GetChild(int index) => hostChildren[index];

        public Vector3 position
        {
            get => hostParent == null ? lp : hostParent.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => localPosition = hostParent == null ? value : hostParent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => hostParent == null ? lr : Quaternion.Normalize(hostParent.rotation * lr);
            set => localRotation = hostParent == null ? value : Quaternion.Inverse(hostParent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => hostParent == null ? ls : Vector3.Scale(hostParent.lossyScale, ls);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (l2wEpoch == epoch) return l2w;
                var local = Matrix4x4.TRS(lp, lr, ls);
                l2w = hostParent == null ? local : hostParent.localToWorldMatrix * local;
                l2wEpoch = epoch;
                return l2w;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                if (w2lEpoch == epoch) return w2l;
                w2l = localToWorldMatrix.inverse;
                w2lEpoch = epoch;
                return w2l;
            }
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q;
            else rotation = q * rotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == hostParent) return;
            for (var t = p; t != null; t = t.hostParent)
            {
                if (t == this)
                {
                    Debug.LogError($"SetParent: '{name}' cannot be parented under its own child");
                    return;
                }
            }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            HostDetachFromParent();
            if (p != null)
            {
                hostParent = p;
                p.hostChildren.Add(this);
                epoch++;
            }
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (p != null)
                {
                    Vector3 ps = p.lossyScale;
                    localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
                else localScale = ws;
            }
            if (gameObject != null) HostLoop.SyncTree(gameObject);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void HostDetachFromParent()
        {
            hostParent?.hostChildren.Remove(this);
            hostParent = null;
            epoch++;
        }

        // Internal re-parenting without lifecycle or position changes (used while cloning).
        internal void HostAttachTo(Transform p)
        {
            HostDetachFromParent();
            hostParent = p;
            p?.hostChildren.Add(this);
            epoch++;
        }

        // Path of child names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.hostChildren)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.hostParent)
                if (t == p) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => hostChildren.ToArray().GetEnumerator();
    }
}
