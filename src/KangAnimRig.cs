using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KangMod;

/// <summary>
/// Small runtime rig: rotation math applied to bone transforms on top of their current pose.
/// Rotate(bone, delta) adds a world-space rotation to whatever the bone already holds;
/// Part() scales a rotation from 0 (none) to 1 (full).
/// TwoBone, OrientHand and Fingers build on these helpers.
/// </summary>
public static class KangAnimRig
{
    /// <summary>Minimum rotation that points "from" towards "to" (identity for parallel vectors).</summary>
    public static Quaternion Toward(Vector3 from, Vector3 to, float deg)
    {
        // Turns by deg about from×to and does not stop at "to", so a deg larger than the angle
        // between them overshoots. Opposite vectors also give identity.
        var axis = Vector3.Cross(from, to);
        return axis.sqrMagnitude < 1e-12f || deg == 0 ? Quaternion.identity : Quaternion.AngleAxis(deg, axis.normalized);
    }

    /// <summary>Rotates the transform by "delta" in world space, keeping the current position.</summary>
    public static void Rotate(Transform t, Quaternion q)
    {
        if (t)
            t.rotation = q * t.rotation;
    }

    /// <summary>Fraction of the rotation: 0 = identity (rest pose), 1 = full.</summary>
    public static Quaternion Part(Quaternion q, float w) => Quaternion.Slerp(Quaternion.identity, q, w);

    /// <summary>
    /// Two-bone IK (thigh-shin-foot, upper-arm-forearm-hand...): rotates a and b so that c
    /// lands on "target", keeping the bend between a and b on the "poleDir" side. The bone
    /// lengths are measured in the current pose, so it works for any rig.
    /// </summary>
    public static void TwoBone(Transform a, Transform b, Transform c, Vector3 target, Vector3 poleDir)
    {
        var A = a.position;
        var B = b.position;
        var C = c.position;
        var l1 = (B - A).magnitude;
        var l2 = (C - B).magnitude;
        if (l1 < 1e-4f || l2 < 1e-4f)
            return;

        var to = target - A;
        // Keeps the distance 1 mm inside what the bones can span: with l1 = 0.30 and l2 = 0.25
        // that is 0.051 to 0.549. A farther target leaves the chain almost straight and aimed at
        // it.
        var d = Mathf.Clamp(to.magnitude, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
        var ab = A - B;   // joint -> root
        var cb = C - B;   // joint -> tip
        // interior angle at the joint for the wanted root-tip distance (law of cosines)
        var angle = Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - d * d) / (2f * l1 * l2), -1f, 1f)) * Mathf.Rad2Deg;

        // A straight chain has no bend plane, so this falls back to the pole, then to a world axis
        // off the upper bone.
        var bendAxis = Vector3.Cross(ab, cb);
        if (bendAxis.sqrMagnitude < 1e-10f)
            bendAxis = Vector3.Cross(ab, poleDir);
        if (bendAxis.sqrMagnitude < 1e-10f)
            bendAxis = Vector3.Cross(ab, Mathf.Abs(ab.normalized.x) < 0.9f ? Vector3.right : Vector3.forward);

        // b must turn before a, because this rotation moves c and the next line reads c.position
        // again.
        b.rotation = Quaternion.AngleAxis(angle - Vector3.Angle(ab, cb), bendAxis.normalized) * b.rotation;
        a.rotation = Quaternion.FromToRotation(c.position - A, to) * a.rotation;

        // Twisting about the root-target axis keeps the tip on that axis while it swings the
        // middle joint toward the pole side.
        var axis = to.normalized;
        var cur = Vector3.ProjectOnPlane(b.position - A, axis);
        var want = Vector3.ProjectOnPlane(poleDir, axis);
        if (cur.sqrMagnitude > 1e-10f && want.sqrMagnitude > 1e-10f)
            a.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(cur, want, axis), axis) * a.rotation;
    }

    /// <summary>
    /// Derives the chains of a hand from the rig itself, so the same code fits any skeleton:
    /// bones are recognized by the name prefix (finger*/thumb*) and each chain follows its own
    /// children. Finger chains are ordered by distance to the thumb, [0] nearest.
    /// null = no thumb or fewer than two fingers.
    /// </summary>
    public static Hand FindHand(Transform hand)
    {
        var fingers = new List<Transform[]>();
        Transform[] thumb = null;
        // Only direct children start chains. With several thumb children the last one wins.
        foreach (Transform bone in hand)
        {
            var prefix = bone.name.StartsWith("thumb") ? "thumb" : bone.name.StartsWith("finger") ? "finger" : null;
            if (prefix is null)
                continue;
            var chain = new List<Transform>();
            for (var t = bone; t; t = FirstChild(t, prefix))
                chain.Add(t);
            if (prefix == "thumb")
                thumb = chain.ToArray();
            else
                fingers.Add(chain.ToArray());
        }
        if (thumb is null || fingers.Count < 2)
            return null;
        fingers.Sort((x, y) =>
            Vector3.Distance(x[0].position, thumb[0].position).CompareTo(Vector3.Distance(y[0].position, thumb[0].position)));
        return new Hand { hand = hand, fingers = fingers.ToArray(), thumb = thumb };
    }

    private static Transform FirstChild(Transform t, string prefix)
    {
        foreach (Transform c in t)
            if (c.name.StartsWith(prefix))
                return c;
        return null;
    }

    public class Hand
    {
        public Transform hand;

        /// <summary>Finger chains ordered by distance to the thumb: [0] = nearest.</summary>
        public Transform[][] fingers;
        public Transform[] thumb;
        public Transform[] Middle => fingers[(fingers.Length - 1) / 2];

        public IEnumerable<Transform> All()
        {
            foreach (var f in fingers)
                foreach (var b in f)
                    yield return b;
            foreach (var b in thumb)
                yield return b;
        }
    }

    /// <summary>
    /// Palm normal of a hand: cross of the middle finger and thumb directions, signed by "side".
    /// Axis-free (cross of two vectors on the plane).
    /// </summary>
    public static Vector3 Palm(Hand h, float side)
    {
        var heel = h.hand.position;
        var a = h.Middle[0].position - heel;
        var b = h.thumb[0].position - heel;
        // side only flips the sign, which mirrors left and right hands. The length is not
        // normalized.
        return side * Vector3.Cross(a, b);
    }

    /// <summary>
    /// Orients a hand bone by two directions: palm (the palm normal should point there) and
    /// fingers (the fingers should point there; the forearm direction if zero). No axis
    /// constants from the model are used.
    /// </summary>
    public static void OrientHand(Hand h, float side, Vector3 forearm, Vector3 palm, Vector3 fingers, float w)
    {
        if (h is null || w <= 0f)
            return;
        // no wanted palm direction: nothing to look along
        if (palm.sqrMagnitude < 1e-8f)
            return;
        var cur = Palm(h, side);
        var curAim = h.Middle[0].position - h.hand.position;
        if (cur.sqrMagnitude < 1e-12f)
            return;
        var aimTo = fingers.sqrMagnitude > 1e-8f ? fingers : forearm;
        // LookRotation needs an up vector off the forward one. The fallbacks run fingers, forearm,
        // current finger aim, then any axis perpendicular to palm. Parallel also counts a zero
        // vector.
        if (Parallel(palm, aimTo))
            aimTo = Parallel(palm, forearm) ? Parallel(palm, curAim) ? Vector3.Cross(palm, Mathf.Abs(palm.normalized.x) < 0.9f ? Vector3.right : Vector3.forward) : curAim : forearm;

        var q = Quaternion.LookRotation(palm, aimTo) * Quaternion.Inverse(Quaternion.LookRotation(cur, curAim));
        Rotate(h.hand, Part(q, w));
    }

    private static bool Parallel(Vector3 a, Vector3 b)
        => b.sqrMagnitude < 1e-8f || Mathf.Abs(Vector3.Dot(a.normalized, b.normalized)) > 0.95f;

    /// <summary>
    /// Straightens the finger chains along the hand's long axis, fans them by "spread" and
    /// curls them toward the palm; the thumb curls half as much.
    /// </summary>
    public static void Fingers(Hand h, float side, float w, float curl, float spread)
    {
        if (h is null || w <= 0f)
            return;
        var axis = h.Middle[0].position - h.hand.position;
        // thumb side, perpendicular to the hand's long axis
        var thumb = Vector3.ProjectOnPlane(h.thumb[0].position - h.hand.position, axis);
        var palm = Palm(h, side);
        var n = h.fingers.Length;
        // The fan goes from +spread on the finger nearest the thumb to -spread on the farthest, so
        // 4 fingers get 1, 1/3, -1/3 and -1.
        for (var i = 0; i < n; i++)
            Chain(h.fingers[i], axis, straightenBase: true, palm, thumb, w, curl, spread * Mathf.Lerp(1f, -1f, (float)i / (n - 1)));
        // the thumb keeps its base direction and curls half as much
        Chain(h.thumb, axis, straightenBase: false, palm, thumb, w, curl * 0.5f, 0f);
    }

    private static void Chain(Transform[] seg, Vector3 axis, bool straightenBase, Vector3 palm, Vector3 thumbSide, float w, float curl, float fan)
    {
        // Each segment is aligned with its parent's already curled direction before its own curl,
        // so the bend adds up along the chain.
        for (var k = 0; k < seg.Length; k++)
        {
            // base straightened onto the planned axis (thumb skips it)
            if (k > 0 | straightenBase)
                Rotate(seg[k], Part(Quaternion.FromToRotation(Dir(seg, k), k == 0 ? axis : Dir(seg, k - 1)), w));
            // fan the base segment toward the thumb side
            if (k == 0 && fan != 0f)
                Rotate(seg[k], Toward(Dir(seg, 0), thumbSide, fan));
            // curl toward the palm, the base segment a little less
            Rotate(seg[k], Toward(Dir(seg, k), palm, k == 0 ? curl * 0.8f : curl));
        }
    }

    /// <summary>
    /// The tip segment has no child, so it continues the previous joint's direction, or its
    /// parent's for a one-bone chain.
    /// </summary>
    private static Vector3 Dir(Transform[] seg, int k)
        => k + 1 < seg.Length ? seg[k + 1].position - seg[k].position : seg[k].position - (k > 0 ? seg[k - 1].position : seg[k].parent.position);

    // --- self-test -----------------------------------------------------------------------

    /// <summary>
    /// Throwaway scene with a three-bone chain: checks for two targets that TwoBone puts the
    /// tip on the target and the middle joint on the pole side, and that Toward rotates up
    /// onto forward.
    /// </summary>
    public static bool SelfCheck()
    {
        var root = new GameObject("kangIkUpper").transform;
        try
        {
            var lower = new GameObject("kangIkLower").transform;
            lower.SetParent(root, false);
            lower.localPosition = new Vector3(0f, -0.30f, 0f);
            var hand = new GameObject("kangIkHand").transform;
            hand.SetParent(lower, false);
            hand.localPosition = new Vector3(0f, -0.25f, 0f);
            var ok = true;
            // Reach is 0.549 and the targets lie about 0.374 and 0.335 away. The chain starts
            // straight and along the first pole, so that call takes the last bend-axis fallback.
            // The second call starts from the pose left by the first.
            foreach (var (target, pole) in new[]
                     {
                         (new Vector3(0.2f, 0.1f, 0.30f), Vector3.down),
                         (new Vector3(-0.1f, -0.2f, -0.25f), Vector3.right),
                     })
            {
                TwoBone(root, lower, hand, root.position + target, pole);
                var axis = target.normalized;
                ok &= Vector3.Distance(hand.position, root.position + target) < 5e-3f &&
                      Vector3.Dot(Vector3.ProjectOnPlane(lower.position - root.position, axis),
                                  Vector3.ProjectOnPlane(pole, axis)) > 0f;
            }
            // rotating up by 90 degrees toward forward must give forward
            ok &= Vector3.Angle(Toward(Vector3.up, Vector3.forward, 90) * Vector3.up, Vector3.forward) < 0.5f;
            return ok;
        }
        finally
        {
            Object.Destroy(root.gameObject);
        }
    }
}
