using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace KangMod
{
    /// <summary>
    /// Procedural motions for Kang: short authored clips keyed by BONE NAME (found in the
    /// body's RoR2.ChildLocator) → eased local-euler offsets layered over the animated pose.
    /// Two slots let a new clip crossfade in while the previous one fades out.
    /// </summary>
    public class KangSeq : MonoBehaviour
    {
        // ---- clip library ---------------------------------------------------------------
        public enum Ease { Lin, Smooth, In, Out, Back }

        /// <summary>
        /// t is in seconds of clip time, which is scaled by the Play speed, and eul is in degrees.
        /// The ease belongs to the key: it shapes the segment that arrives at this key.
        /// </summary>
        public struct Key { public float t; public Vector3 eul; public Ease ease; }

        public class Clip
        {
            /// <summary>
            /// Defaults for clips that set nothing. All times are in clip seconds.
            /// </summary>
            public float dur = 0.4f, blendIn = 0.06f, blendOut = 0.12f;
            // bone → keys (eased local euler offset). Built once at load.
            internal Track[] tracks;
            private List<(string bone, List<Key> keys)> build
                = new List<(string, List<Key>)>();

            /// <summary>Key a bone at time t (seconds) with a local-euler offset. Chainable;
            /// keys are sorted and the track INCLUDES an implicit t=0 zero so bones ease in.</summary>
            public Clip K(string bone, float t, Vector3 eul, Ease e = Ease.Smooth)
            {
                // A linear search is fine at build time. A bone keyed again appends to its
                // existing track.
                int i = build.FindIndex(x => x.bone == bone);
                if (i < 0) { build.Add((bone, new List<Key>())); i = build.Count - 1; }
                build[i].keys.Add(new Key { t = t, eul = eul, ease = e });
                return this;
            }
            internal Clip Freeze()
            {
                tracks = new Track[build.Count];
                for (int i = 0; i < build.Count; i++)
                {
                    // List.Sort is not stable, so keys with equal times on one bone keep no
                    // defined order.
                    build[i].keys.Sort((a, b) => a.t.CompareTo(b.t));
                    // Tracks are created in the order each bone was first keyed.
                    tracks[i] = new Track { bone = build[i].bone, keys = build[i].keys.ToArray() };
                }
                // K must not be called after Freeze, because build is null from here on and K
                // would throw NullReferenceException. Freezing the same clip twice throws for the
                // same reason.
                build = null;
                return this;
            }
        }
        /// <summary>
        /// After Freeze, keys are sorted by t and shared by every KangSeq that plays the clip.
        /// </summary>
        internal class Track { public string bone; public Key[] keys; }

        /// <summary>
        /// Static, so one library is shared by every KangSeq.
        /// </summary>
        private static readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();
        /// <summary>
        /// These are the only bone names looked up. A clip keying any other name never moves
        /// anything.
        /// </summary>
        private static readonly string[] BoneKeys =
        {
            "Pelvis","Stomach","Chest","Head","ThighL","ThighR","FootL","FootR",
            "ClavicleL","ClavicleR","UpperArmL","UpperArmR","LowerArmL","LowerArmR","HandL","HandR"
        };

        // 2-slot blender: a NEW clip no longer kills the old one — the old fades out while the
        // new fades in, so sequential motions read as ONE body.
        private class Slot
        {
            /// <summary>
            /// The number of valid entries at the front of resolved.
            /// </summary>
            public int count;
            public Clip clip;
            public string name;
            public float age, speed = 1f;
            /// <summary>
            /// fade is the seconds left, counting down from fadeTotal, and zero means not fading.
            /// The weight is multiplied by fade / fadeTotal.
            /// </summary>
            public float fade, fadeTotal;          // fade-out when pre-empted or stopped
            /// <summary>
            /// Sized to match the 16 entries of BoneKeys. Entries past count hold stale data from
            /// an earlier clip and are never read.
            /// </summary>
            public readonly Resolved[] resolved = new Resolved[16];   // allocation-free hot path
        }

        // bone key → transform in this body's ChildLocator (built ONCE, never
        // GetComponentsInChildren per frame).
        private readonly Dictionary<string, Transform> byKey = new Dictionary<string, Transform>();
        /// <summary>
        /// Play swaps these two references, so each Slot object alternates between the current and
        /// old role.
        /// </summary>
        private Slot cur = new Slot(), old = new Slot();
        // Crossfade on pre-empt (clip→clip).
        internal static float CrossFade = 0.10f;
        /// <summary>
        /// The fade-out length for Stop. It is also used as a key time in several clips.
        /// </summary>
        private const float StopFade = 0.08f;
        private Transform model;

        // ---- public API -------------------------------------------------------------------

        public bool Busy => cur.clip != null;
        /// <summary>
        /// Only the current slot is reported here. A clip fading out in the old slot counts neither
        /// here nor in Busy.
        /// </summary>
        public string Current => cur.clip != null ? cur.name : null;

        /// <summary>Fade out a SPECIFIC clip by name — but only if it's still the active one,
        /// so ending one motion never kills a clip that was started after it.</summary>
        public void Stop(string name)
        {
            // The fade check makes repeated Stop calls no-ops instead of restarting the fade. A
            // clip already moved to the old slot is never touched here.
            if (cur.clip != null && cur.name == name && cur.fade <= 0f)
                cur.fade = cur.fadeTotal = StopFade;
        }

        public void Play(string name, float speed = 1f)
        {
            // An unknown name is ignored and the current clip keeps playing.
            if (!Clips.TryGetValue(name, out Clip c)) return;
            // Preempting a mid-flight clip: it moves to the old slot and fades out over
            // CrossFade (or sooner, if it was already fading faster).
            if (cur.clip != null && CrossFade > 0f)
            {
                // Only two slots exist. After the swap, cur is the former old slot, and any clip
                // still fading there is overwritten below and vanishes at once.
                var t = old; old = cur; cur = t;
                // A clip already fading out keeps its remaining fade if that is no longer than
                // CrossFade; a clip at full weight gets CrossFade. Example: a clip stopped 0.03 s
                // ago keeps its last 0.05 s of StopFade, while one not fading fades over 0.10 s.
                if (old.fade <= 0f || old.fade > CrossFade) old.fade = old.fadeTotal = CrossFade;
            }
            cur.clip = c; cur.age = 0f;
            // Speed is floored at 0.1 so a zero or negative value cannot stall or reverse clip
            // time.
            cur.speed = Mathf.Max(0.1f, speed);
            // Slot objects are reused, so every field Eval reads must be reset here for the new
            // clip.
            cur.name = name; cur.fade = cur.fadeTotal = 0f;
            cur.count = 0;
            // Bones are resolved to transforms once per Play so Eval does no dictionary lookups. A
            // track whose bone is not in BoneKeys, or was not found at Start, is skipped. If
            // nothing resolves, the clip still runs to its end and keeps Busy true while moving
            // nothing. At most 16 bones can resolve, so the length guard only matters if BoneKeys
            // grows past resolved.
            for (int i = 0; i < c.tracks.Length && cur.count < cur.resolved.Length; i++)
                if (byKey.TryGetValue(c.tracks[i].bone, out Transform tr) && tr != null)
                    cur.resolved[cur.count++] = new Resolved { tr = tr, keys = c.tracks[i].keys };
        }

        // ---- runtime ----------------------------------------------------------------------

        private struct Resolved { public Transform tr; public Key[] keys; }

        void Start()
        {
            var ml = GetComponent<ModelLocator>();
            // Unity's implicit bool check also treats a destroyed ModelLocator as missing.
            model = ml ? ml.modelTransform : null;
            var chl = model ? model.GetComponent<ChildLocator>() : null;
            // Without a ChildLocator, byKey stays empty and every Play resolves no bones.
            if (!chl) return;
            foreach (string key in BoneKeys)
            {
                var tr = chl.FindChild(key);
                // Only bones the locator actually has are stored; missing ones are simply absent
                // from the dictionary.
                if (tr) byKey[key] = tr;
            }
        }

        // Driven after the animator: the old slot is evaluated first, then the current one,
        // so both layer on the same bone frame in a fixed order.
        internal void Apply(float dt)
        {
            if (!model) return;
            if (old.clip != null) Eval(old, dt);
            if (cur.clip != null) Eval(cur, dt);
        }
        private void Eval(Slot s, float dt)
        {
            // Clip time advances by dt times speed, but the fade below counts down in raw dt. A
            // fade therefore lasts the same real time at any playback speed. At speed 2, a 0.4 s
            // clip ends after 0.2 s of dt.
            s.age += dt * s.speed;
            Clip c = s.clip; float dur = c.dur;
            if (s.age >= dur) { s.clip = null; return; }
            // The weight is the lower of the blend-in and blend-out ramps. For Volley (dur 0.4,
            // blendIn 0.03, blendOut 0.10), age 0.015 gives 0.5, age 0.2 gives 1, and age 0.35
            // gives min(1, 0.05/0.10) = 0.5. The 0.01 floor keeps a zero blend time from dividing
            // by zero.
            float k = Mathf.Min(Mathf.Clamp01(s.age / Mathf.Max(0.01f, c.blendIn)),
                                Mathf.Clamp01((dur - s.age) / Mathf.Max(0.01f, c.blendOut)));
            if (s.fade > 0f)
            {
                s.fade -= dt;
                // A fade that runs out ends the clip even before its duration.
                if (s.fade <= 0f) { s.clip = null; return; }
                // Example: a StopFade of 0.08 with 0.04 left halves the weight.
                k *= s.fade / s.fadeTotal;     // linear fade-out
            }
            // The weight is zero only at age 0, for instance with a zero dt on the first frame;
            // nothing is applied then.
            if (k <= 0f) return;

            // Computed once per slot per frame rather than once per bone.
            Quaternion inv = Quaternion.Inverse(model.rotation);
            var res = s.resolved;
            for (int i = 0; i < s.count; i++)
            {
                Key[] keys = res[i].keys;
                // This default covers an age past the last key, which holds that key's offset.
                Vector3 eul = keys[keys.Length - 1].eul;
                for (int ki = 0; ki < keys.Length; ki++)
                {
                    // This finds the first key at or after the current age and eases from the
                    // previous key toward it. Before the first key, the start is a zero offset at
                    // t=0. Past the last key nothing matches and the last key's offset holds.
                    if (s.age <= keys[ki].t)
                    {
                        float t0 = ki == 0 ? 0f : keys[ki - 1].t;
                        Vector3 e0 = ki == 0 ? Vector3.zero : keys[ki - 1].eul;
                        // When this key shares its time with the previous key (or a first key sits
                        // at t=0), the span is zero. lin = 1 then jumps straight to this key
                        // instead of dividing by zero.
                        float lin = keys[ki].t > t0 ? (s.age - t0) / (keys[ki].t - t0) : 1f;
                        // Lin skips the call, although ApplyEase returns t for it anyway.
                        float u = keys[ki].ease == Ease.Lin ? lin : ApplyEase(keys[ki].ease, lin);
                        eul = Vector3.LerpUnclamped(e0, keys[ki].eul, u);
                        break;
                    }
                }
                // A bone at an exact zero offset, such as a track held at a zero last key, gets no
                // rotation at all.
                if (eul.sqrMagnitude <= 0f) continue;
                // Placing the euler rotation between model.rotation and its inverse turns an
                // offset in body-local axes into a world-space rotation. The weight scales the
                // angles before Quaternion.Euler, so k = 0.5 on (-10, 0, 0) gives a 5 degree
                // pitch.
                KangAnimRig.Rotate(res[i].tr, model.rotation * Quaternion.Euler(eul * k) * inv);
            }
        }

        /// <summary>
        /// Every curve maps 0 to 0 and 1 to 1. At 0.5, Smooth gives 0.5, In gives 0.125 and Out
        /// gives 0.875.
        /// </summary>
        private static float ApplyEase(Ease e, float t)
        {
            switch (e)
            {
                case Ease.Smooth: return t * t * (3f - 2f * t);
                case Ease.In: return t * t * t;
                case Ease.Out: return 1f - Mathf.Pow(1f - t, 3f);
                // This curve overshoots before settling. It is 0 at t=0 and 1 at t=1 but peaks
                // near 1.10 around t≈0.58, so a Back key swings about 10% past its target.
                case Ease.Back: return 1f + 2.7f * Mathf.Pow(t - 1f, 3f) + 1.7f * Mathf.Pow(t - 1f, 2f);
                default: return t;
            }
        }

        /// <summary>
        /// Shorthand that keeps the clip tables short.
        /// </summary>
        private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        // ---- the clip library (all eased, local-euler degrees, body-local axes: X pitch,
        //      Y yaw, Z roll). Author new motions by adding to BuildClips — keys sort
        //      automatically. ---------------------------------------------------------------

        static KangSeq()
        {
            // A static constructor runs before the first instance is created or any static member
            // is used, so Clips is filled before any Play.
            BuildClips();
        }

        private static void Add(string name, Clip c)
        {
            // A clip added under an existing name replaces the earlier one.
            Clips[name] = c.Freeze();
        }

        /// <summary>
        /// Several clips use StopFade (0.08 s) as a key time, so changing StopFade also shifts
        /// those keys. Keys at t = 0 start a bone at that offset instead of easing from zero, while
        /// the blend-in ramp still brings it in from zero weight. A track whose last key comes
        /// before dur holds that last offset until the clip ends.
        /// </summary>
        private static void BuildClips()
        {
            // VOLLEY — punch arms draw back, snap forward.
            Add("Volley", new Clip { dur = 0.4f, blendIn = 0.03f, blendOut = 0.10f }
                .K("Chest", 0.05f, V(-5, 0, 0), Ease.Out).K("Chest", 0.4f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.05f, V(3, 0, 0), Ease.Out).K("Head", 0.4f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.05f, V(-10, 0, 0), Ease.Out).K("UpperArmR", 0.22f, V(2, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.40f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.07f, V(-10, 0, 0), Ease.Out).K("UpperArmL", 0.24f, V(2, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.40f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmR", 0.05f, V(-8, 0, 0), Ease.Out).K("LowerArmR", 0.40f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmL", 0.07f, V(-8, 0, 0), Ease.Out).K("LowerArmL", 0.40f, V(0, 0, 0), Ease.Smooth));

            // VOLLEY_CONVERGE — both arms thrust TOGETHER.
            Add("VolleyConverge", new Clip { dur = 0.4f, blendIn = 0.03f, blendOut = 0.10f }
                .K("Chest", 0.06f, V(-7, 0, 0), Ease.Out).K("Chest", 0.4f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.06f, V(4, 0, 0), Ease.Out).K("Head", 0.4f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.06f, V(-14, -6, 0), Ease.Out).K("UpperArmR", 0.24f, V(2, -2, 0), Ease.Smooth)
                .K("UpperArmR", 0.40f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.06f, V(-14, 6, 0), Ease.Out).K("UpperArmL", 0.24f, V(2, 2, 0), Ease.Smooth)
                .K("UpperArmL", 0.40f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmR", 0.06f, V(-12, 0, 0), Ease.Out).K("LowerArmR", 0.40f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmL", 0.06f, V(-12, 0, 0), Ease.Out).K("LowerArmL", 0.40f, V(0, 0, 0), Ease.Smooth));

            // SWAP_CONQUEROR — hands fire FORWARD, then sweep up-and-BACK and crash down so the
            // torso LAYS BACK and everything kicks out.
            Add("SwapConqueror", new Clip { dur = 0.75f, blendIn = 0.03f, blendOut = 0.22f }
                // both arms: fire down-forward, whip back overhead, hold back, crash down
                .K("UpperArmR", StopFade, V(10, 0, -8), Ease.Out).K("UpperArmR", 0.22f, V(-15, 0, 72), Ease.Back)
                .K("UpperArmR", 0.42f, V(-10, 0, 62), Ease.Smooth).K("UpperArmR", 0.75f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", StopFade, V(10, 0, 8), Ease.Out).K("UpperArmL", 0.22f, V(-15, 0, -72), Ease.Back)
                .K("UpperArmL", 0.42f, V(-10, 0, -62), Ease.Smooth).K("UpperArmL", 0.75f, V(0, 0, 0), Ease.Smooth)
                // lay the torso back on the WHIP, hold, settle — the whole body sells it
                .K("Chest", StopFade, V(10, 0, 0), Ease.Out).K("Chest", 0.22f, V(-12, 0, 0), Ease.Back)
                .K("Chest", 0.42f, V(-8, 0, 0), Ease.Smooth).K("Chest", 0.75f, V(0, 0, 0), Ease.Smooth)
                .K("Head", StopFade, V(5, 0, 0), Ease.Out).K("Head", 0.22f, V(-9, 0, 0), Ease.Out)
                .K("Head", 0.42f, V(-6, 0, 0), Ease.Smooth).K("Head", 0.75f, V(0, 0, 0), Ease.Smooth)
                // widen the stance and pitch the legs with the torso so they SWEEP with the
                // swap. Holds, then settles.
                .K("ThighR", StopFade, V(-10, 0, 0), Ease.Out).K("ThighR", 0.22f, V(-4, 0, 8), Ease.Smooth)
                .K("ThighR", 0.42f, V(-4, 0, 8), Ease.Smooth).K("ThighR", 0.75f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", StopFade, V(-10, 0, 0), Ease.Out).K("ThighL", 0.22f, V(-4, 0, -8), Ease.Smooth)
                .K("ThighL", 0.42f, V(-4, 0, -8), Ease.Smooth).K("ThighL", 0.75f, V(0, 0, 0), Ease.Smooth));

            // SWAP_REMAINS — wind-up BACK and forward crash.
            Add("SwapRemains", new Clip { dur = 0.65f, blendIn = 0.04f, blendOut = 0.20f }
                .K("UpperArmR", 0.12f, V(-6, 0, 20), Ease.Out).K("UpperArmR", 0.22f, V(4, 0, -4), Ease.Back)
                .K("UpperArmR", 0.65f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.12f, V(-6, 0, -20), Ease.Out).K("UpperArmL", 0.22f, V(4, 0, 4), Ease.Back)
                .K("UpperArmL", 0.65f, V(0, 0, 0), Ease.Smooth)
                .K("ClavicleR", 0.12f, V(0, 0, 6), Ease.Out).K("ClavicleR", 0.22f, V(0, 0, 0), Ease.In)
                .K("ClavicleL", 0.12f, V(0, 0, -6), Ease.Out).K("ClavicleL", 0.22f, V(0, 0, 0), Ease.In)
                .K("Stomach", 0.12f, V(-2, 0, 0), Ease.Out).K("Stomach", 0.22f, V(2, 0, 0), Ease.In)
                .K("Stomach", 0.65f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.12f, V(-4, 0, 0), Ease.Out).K("Chest", 0.22f, V(5, 0, 0), Ease.In)
                .K("Chest", 0.40f, V(-1, 0, 0), Ease.Smooth).K("Chest", 0.65f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.12f, V(-3, 0, 0), Ease.Out).K("Head", 0.22f, V(8, 0, 0), Ease.In)
                .K("Head", 0.40f, V(-2, 0, 0), Ease.Smooth).K("Head", 0.65f, V(0, 0, 0), Ease.Smooth));

            // SWAP_REMAINS_DIVE — wind-up back, LUNGE forward to ground with a brief leg skid.
            Add("SwapRemainsDive", new Clip { dur = 0.60f, blendIn = 0.03f, blendOut = 0.20f }
                // lunge forward: both thighs swing so the body crashes low,
                // torso pitched further forward
                .K("ThighR", StopFade, V(-14, 0, 0), Ease.Out).K("ThighR", 0.16f, V(6, 0, 0), Ease.Back)
                .K("ThighR", 0.60f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", StopFade, V(-14, 0, 0), Ease.Out).K("ThighL", 0.16f, V(6, 0, 0), Ease.Back)
                .K("ThighL", 0.60f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", StopFade, V(8, 0, 0), Ease.Out).K("Chest", 0.16f, V(14, 0, 0), Ease.Back)
                .K("Chest", 0.45f, V(12, 0, 0), Ease.Smooth).K("Chest", 0.60f, V(0, 0, 0), Ease.Smooth)
                .K("Head", StopFade, V(4, 0, 0), Ease.Out).K("Head", 0.16f, V(-10, 0, 0), Ease.Back)
                .K("Head", 0.45f, V(-9, 0, 0), Ease.Smooth).K("Head", 0.60f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.16f, V(10, 0, 0), Ease.Back).K("UpperArmR", 0.60f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.16f, V(10, 0, 0), Ease.Back).K("UpperArmL", 0.60f, V(0, 0, 0), Ease.Smooth));

            // ForeseenFlinch — a quick recoil of stomach, chest and head.
            Add("ForeseenFlinch", new Clip { dur = 0.30f, blendIn = 0.02f, blendOut = 0.1f }
                .K("Stomach", 0.06f, V(-3, 0, 0), Ease.Out).K("Stomach", 0.30f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.06f, V(-8, 4, 0), Ease.Out).K("Chest", 0.30f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.06f, V(-4, -6, 0), Ease.Out).K("Head", 0.30f, V(0, 0, 0), Ease.Smooth));

            // TimeDoorArrival — a backward lean absorbed into a clean landing.
            Add("TimeDoorArrival", new Clip { dur = 0.35f, blendIn = 0.03f, blendOut = 0.1f }
                .K("Stomach", 0f, V(5, 0, 0), Ease.Smooth).K("Stomach", 0.15f, V(-1, 0, 0), Ease.Out)
                .K("Stomach", 0.35f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0f, V(10, 0, 0), Ease.Smooth).K("Chest", 0.15f, V(-3, 0, 0), Ease.Out)
                .K("Chest", 0.35f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0f, V(-6, 0, 0), Ease.Smooth).K("Head", 0.15f, V(2, 0, 0), Ease.Out)
                .K("Head", 0.35f, V(0, 0, 0), Ease.Smooth));

            // ForegoneStep — one timed jab; the body ends exactly where it started.
            Add("ForegoneStep", new Clip { dur = 0.30f, blendIn = 0.02f, blendOut = 0.1f }
                .K("Chest", 0f, V(6, 0, 0), Ease.Smooth).K("Chest", StopFade, V(-5, 0, 0), Ease.Out)
                .K("Chest", 0.30f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.06f, V(-12, 0, 0), Ease.Out).K("UpperArmR", 0.30f, V(0, 0, 0), Ease.Smooth)
                .K("Head", StopFade, V(3, 0, 0), Ease.Out).K("Head", 0.30f, V(0, 0, 0), Ease.Smooth));

            // DescentSlam — a downward strike: chest drops far, head snaps forward, arms
            // extend down and out, then a heavy recovery.
            Add("DescentSlam", new Clip { dur = 0.45f, blendIn = 0.02f, blendOut = 0.15f }
                .K("Chest", 0.05f, V(12, 0, 0), Ease.Out).K("Chest", 0.20f, V(-4, 0, 0), Ease.Smooth)
                .K("Chest", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.05f, V(-8, 0, 0), Ease.Out).K("Head", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.05f, V(0, 0, 25), Ease.Out).K("UpperArmR", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.05f, V(0, 0, -25), Ease.Out).K("UpperArmL", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("ThighR", 0.05f, V(-10, 0, 0), Ease.Out).K("ThighR", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.05f, V(-10, 0, 0), Ease.Out).K("ThighL", 0.45f, V(0, 0, 0), Ease.Smooth));

            // BulwarkBurst — plant, torso releases FORWARD, arms flare, legs widen, settle.
            Add("BulwarkBurst", new Clip { dur = 0.50f, blendIn = 0.02f, blendOut = 0.15f }
                .K("Chest", 0.05f, V(6, 0, 0), Ease.Out).K("Chest", 0.18f, V(-6, 0, 0), Ease.Back)
                .K("Chest", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.05f, V(-3, 0, 0), Ease.Out).K("Head", 0.18f, V(3, 0, 0), Ease.Smooth)
                .K("Head", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.05f, V(4, 0, 0), Ease.Out).K("UpperArmR", 0.18f, V(-6, 8, 0), Ease.Back)
                .K("UpperArmR", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.05f, V(4, 0, 0), Ease.Out).K("UpperArmL", 0.18f, V(-6, -8, 0), Ease.Back)
                .K("UpperArmL", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("ThighR", 0.05f, V(-5, 0, 4), Ease.Out).K("ThighR", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.05f, V(-5, 0, -4), Ease.Out).K("ThighL", 0.50f, V(0, 0, 0), Ease.Smooth));

            // WrittenRelease — one clean jab, then a small held flourish with the head turned.
            Add("WrittenRelease", new Clip { dur = 0.45f, blendIn = 0.03f, blendOut = 0.15f }
                .K("UpperArmR", StopFade, V(-6, 0, 0), Ease.Out).K("UpperArmR", 0.25f, V(3, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", StopFade, V(-3, -4, 0), Ease.Out).K("Chest", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.12f, V(5, 3, 0), Ease.Out).K("Head", 0.30f, V(-2, 0, 0), Ease.Smooth)
                .K("Head", 0.45f, V(0, 0, 0), Ease.Smooth));

            // BeamBrace — crouch, chest dips, both arms raise, weight shift.
            Add("BeamBrace", new Clip { dur = 0.50f, blendIn = 0.02f, blendOut = 0.20f }
                .K("Chest", 0.06f, V(-6, 0, 0), Ease.Out).K("Chest", 0.22f, V(4, 0, 0), Ease.Smooth)
                .K("Chest", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.06f, V(4, 0, 0), Ease.Out).K("Head", 0.22f, V(-2, 0, 0), Ease.Smooth)
                .K("Head", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.06f, V(-8, 0, 0), Ease.Out).K("UpperArmR", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.06f, V(-8, 0, 0), Ease.Out).K("UpperArmL", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("ThighR", StopFade, V(-4, 0, 6), Ease.Out).K("ThighR", 0.30f, V(-2, 0, 4), Ease.Smooth)
                .K("ThighR", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", StopFade, V(4, 0, -6), Ease.Out).K("ThighL", 0.30f, V(2, 0, -4), Ease.Smooth)
                .K("ThighL", 0.50f, V(0, 0, 0), Ease.Smooth));

            // ECHO_LEFT / ECHO_RIGHT — a quieter, one-sided jab of the left / right arm,
            // mirror images of each other.
            Add("EchoLeft", new Clip { dur = 0.35f, blendIn = 0.02f, blendOut = 0.12f }
                .K("UpperArmL", 0.04f, V(-9, 0, 0), Ease.Out).K("UpperArmL", 0.14f, V(2, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.35f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmL", 0.04f, V(-6, 0, 0), Ease.Out).K("LowerArmL", 0.35f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.05f, V(-2, -4, 0), Ease.Out).K("Chest", 0.35f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.05f, V(1, 3, 0), Ease.Out).K("Head", 0.35f, V(0, 0, 0), Ease.Smooth));
            // A mirror of EchoLeft: R bones replace L bones, and the Y of Chest and Head is
            // negated.
            Add("EchoRight", new Clip { dur = 0.35f, blendIn = 0.02f, blendOut = 0.12f }
                .K("UpperArmR", 0.04f, V(-9, 0, 0), Ease.Out).K("UpperArmR", 0.14f, V(2, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.35f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmR", 0.04f, V(-6, 0, 0), Ease.Out).K("LowerArmR", 0.35f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.05f, V(-2, 4, 0), Ease.Out).K("Chest", 0.35f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.05f, V(1, -3, 0), Ease.Out).K("Head", 0.35f, V(0, 0, 0), Ease.Smooth));

            // HOVER_START — legs curl up under, torso lifts, arms flare, head tilts down.
            Add("HoverStart", new Clip { dur = 0.5f, blendIn = 0.04f, blendOut = 0.20f }
                .K("ThighR", 0.12f, V(-10, 0, 5), Ease.Out).K("ThighR", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.12f, V(-10, 0, -5), Ease.Out).K("ThighL", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.12f, V(-5, 0, 0), Ease.Out).K("Chest", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.12f, V(-4, 0, 0), Ease.Out).K("Head", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.15f, V(0, 0, 12), Ease.Back).K("UpperArmR", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.15f, V(0, 0, -12), Ease.Back).K("UpperArmL", 0.50f, V(0, 0, 0), Ease.Smooth));

            // LAUNCH_LAND — landing from a self-launch: knee-bend recovery, chest dips, head
            // absorbs. Slightly heavier than LandLight.
            Add("LaunchLand", new Clip { dur = 0.45f, blendIn = 0.02f, blendOut = 0.15f }
                .K("Chest", 0.05f, V(10, 0, 0), Ease.Out).K("Chest", 0.20f, V(-3, 0, 0), Ease.Smooth)
                .K("Chest", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.05f, V(-7, 0, 0), Ease.Out).K("Head", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("ThighR", 0.05f, V(-8, 0, 4), Ease.Out).K("ThighR", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.05f, V(-8, 0, -4), Ease.Out).K("ThighL", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.05f, V(0, 0, 15), Ease.Out).K("UpperArmR", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.05f, V(0, 0, -15), Ease.Out).K("UpperArmL", 0.45f, V(0, 0, 0), Ease.Smooth));

            // FlexFist — a slow, DELIBERATE body toggle: longer flex-in of the right forearm,
            // a breath held at full flex, slower release back down.
            Add("FlexFist", new Clip { dur = 2.0f, blendIn = 0.10f, blendOut = 0.40f }
                .K("UpperArmR", 0.45f, V(-12, 0, -6), Ease.Smooth).K("UpperArmR", 1.45f, V(-12, 0, -6), Ease.Smooth)
                .K("UpperArmR", 2.0f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmR", 0.45f, V(-70, 0, 0), Ease.Out).K("LowerArmR", 0.75f, V(-76, 0, 0), Ease.Smooth)
                .K("LowerArmR", 0.95f, V(-68, 0, 0), Ease.Smooth).K("LowerArmR", 1.15f, V(-76, 0, 0), Ease.Smooth)
                .K("LowerArmR", 1.45f, V(-70, 0, 0), Ease.Smooth)
                .K("LowerArmR", 2.0f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.45f, V(0, 6, 0), Ease.Smooth).K("Chest", 1.45f, V(0, 6, 0), Ease.Smooth).K("Chest", 2.0f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.5f, V(12, 10, 0), Ease.Smooth).K("Head", 1.45f, V(12, 10, 0), Ease.Smooth)
                .K("Head", 2.0f, V(0, 0, 0), Ease.Smooth));

            // LookDown — a longer body toggle with a look AWAY (side-glance) in the middle
            // instead of a one-direction nod: down → hold → glance aside → settle.
            Add("LookDown", new Clip { dur = 2.2f, blendIn = 0.10f, blendOut = 0.40f }
                .K("Head", 0.6f, V(18, -6, 0), Ease.Smooth).K("Head", 1.2f, V(18, 6, 0), Ease.Smooth)
                .K("Head", 1.6f, V(16, 4, 0), Ease.Smooth).K("Head", 2.2f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.6f, V(4, 0, 0), Ease.Smooth).K("Chest", 1.6f, V(4, 0, 0), Ease.Smooth)
                .K("Chest", 2.2f, V(0, 0, 0), Ease.Smooth));

            // ShoulderRoll — an actual shoulder ROLL: the right clavicle circles up, over and
            // down; head dips in.
            Add("ShoulderRoll", new Clip { dur = 1.6f, blendIn = 0.08f, blendOut = 0.30f }
                .K("ClavicleR", 0.25f, V(0, -8, 4), Ease.Smooth).K("ClavicleR", 0.55f, V(0, 0, 12), Ease.Smooth)
                .K("ClavicleR", 0.85f, V(0, 10, 6), Ease.Smooth).K("ClavicleR", 1.15f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.55f, V(0, 0, 6), Ease.Smooth).K("Head", 1.2f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.55f, V(0, -3, 0), Ease.Smooth).K("Chest", 1.2f, V(0, 0, 0), Ease.Smooth));

            // GloveTug — a gentle, DELIBERATE body toggle: slow settle to the glove, a held
            // moment, then a relaxed wrist-turn and a wide return.
            Add("GloveTug", new Clip { dur = 1.8f, blendIn = 0.1f, blendOut = 0.30f }
                .K("UpperArmR", 0.35f, V(0, 0, 6), Ease.Smooth).K("UpperArmR", 0.5f, V(0, 0, 2), Ease.Smooth)
                .K("UpperArmR", 0.75f, V(0, 0, 7), Ease.Smooth).K("UpperArmR", 1f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmR", 0.35f, V(0, 0, 8), Ease.Smooth).K("LowerArmR", 0.5f, V(0, 0, 2), Ease.Smooth)
                .K("LowerArmR", 0.75f, V(0, 0, 9), Ease.Smooth).K("LowerArmR", 1f, V(0, 0, 0), Ease.Smooth)
                .K("HandL", 0.4f, V(-15, 0, 0), Ease.Smooth).K("HandL", 0.9f, V(-15, 0, 0), Ease.Smooth)
                .K("HandL", 1.1f, V(0, 0, 6), Ease.Smooth).K("HandL", 1.25f, V(0, 0, -6), Ease.Smooth)
                .K("HandL", 1.4f, V(0, 0, 0), Ease.Smooth)
                .K("ClavicleR", 0.4f, V(0, 4, 0), Ease.Smooth).K("ClavicleR", 1f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.4f, V(0, -3, 0), Ease.Smooth).K("Chest", 1.1f, V(0, 0, 0), Ease.Smooth));


            // ListenTilt — head tilts to one side, holds, returns.
            Add("ListenTilt", new Clip { dur = 2.4f, blendIn = 0.1f, blendOut = 0.4f }
                .K("Head", 0.5f, V(-3, 8, -12), Ease.Smooth).K("Head", 1.6f, V(-3, 8, -12), Ease.Smooth)
                .K("Head", 1.85f, V(4, 2, -4), Ease.Smooth).K("Head", 2.4f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.5f, V(0, 3, 0), Ease.Smooth).K("Chest", 1.6f, V(0, 3, 0), Ease.Smooth)
                .K("Chest", 2.4f, V(0, 0, 0), Ease.Smooth));

            // WatchCheck — left forearm lifts, head wobbles, returns.
            Add("WatchCheck", new Clip { dur = 2.0f, blendIn = 0.1f, blendOut = 0.4f }
                .K("UpperArmL", 0.45f, V(-45, 0, 0), Ease.Out).K("UpperArmL", 1.35f, V(-45, 0, 0), Ease.Smooth)
                .K("UpperArmL", 2.0f, V(0, 0, 0), Ease.Smooth)
                .K("LowerArmL", 0.45f, V(-75, 25, 0), Ease.Out).K("LowerArmL", 1.35f, V(-75, 25, 0), Ease.Smooth)
                .K("LowerArmL", 2.0f, V(0, 0, 0), Ease.Smooth)
                .K("HandL", 0.5f, V(-10, 0, 0), Ease.Smooth).K("HandL", 1.35f, V(-10, 0, 0), Ease.Smooth)
                .K("HandL", 2.0f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.55f, V(16, -8, 0), Ease.Smooth).K("Head", 1.05f, V(16, -8, 0), Ease.Smooth)
                .K("Head", 1.2f, V(22, -8, 0), Ease.Smooth).K("Head", 1.35f, V(14, -6, 0), Ease.Smooth)
                .K("Head", 2.0f, V(0, 0, 0), Ease.Smooth));

            // JUMP_CONQUEROR — airborne pose: legs swing, head down, chest dipped, arms flared
            // out for balance.
            Add("JumpConqueror", new Clip { dur = 0.45f, blendIn = 0.02f, blendOut = 0.2f }
                .K("ThighR", 0.12f, V(-18, 0, 0), Ease.Out).K("ThighR", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.12f, V(6, 0, 0), Ease.Out).K("ThighL", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.12f, V(-6, 0, 0), Ease.Back).K("Chest", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.12f, V(-4, 0, 0), Ease.Out).K("Head", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmR", 0.12f, V(0, 0, 14), Ease.Back).K("UpperArmR", 0.45f, V(0, 0, 0), Ease.Smooth)
                .K("UpperArmL", 0.12f, V(0, 0, -14), Ease.Back).K("UpperArmL", 0.45f, V(0, 0, 0), Ease.Smooth));
            // JUMP_REMAINS — a tighter airborne crouch: both thighs up, chest slightly forward.
            Add("JumpRemains", new Clip { dur = 0.4f, blendIn = 0.02f, blendOut = 0.18f }
                .K("ThighR", 0.1f, V(-12, 0, 0), Ease.Out).K("ThighR", 0.4f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.1f, V(-6, 0, 0), Ease.Out).K("ThighL", 0.4f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.1f, V(2, 0, 0), Ease.Out).K("Chest", 0.4f, V(0, 0, 0), Ease.Smooth));

            // BLINK_ARRIVE — landing flourish after a blink: a quick body-rock (chest
            // counter-rotates, pelvis set), a softened hip-set via thigh compression, head dip
            // and recover.
            Add("BlinkArrive", new Clip { dur = 0.32f, blendIn = 0.02f, blendOut = 0.12f }
                .K("Chest", 0.0f, V(-4, 6, 0), Ease.Smooth).K("Chest", 0.12f, V(2, -2, 0), Ease.Out).K("Chest", 0.32f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.0f, V(3, -6, 0), Ease.Smooth).K("Head", 0.12f, V(-1, 2, 0), Ease.Out).K("Head", 0.32f, V(0, 0, 0), Ease.Smooth)
                .K("Pelvis", 0.0f, V(0, -5, 0), Ease.Smooth).K("Pelvis", 0.14f, V(0, 2, 0), Ease.Smooth).K("Pelvis", 0.32f, V(0, 0, 0), Ease.Smooth)
                .K("ThighR", 0.06f, V(-10, 0, 3), Ease.Out).K("ThighR", 0.32f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.06f, V(-7, 0, -3), Ease.Out).K("ThighL", 0.32f, V(0, 0, 0), Ease.Smooth));

            // LAND_LIGHT — soft impact: small chest compress, slight knee dip.
            Add("LandLight", new Clip { dur = 0.3f, blendIn = 0.02f, blendOut = 0.15f }
                .K("Stomach", 0.05f, V(2, 0, 0), Ease.Out).K("Stomach", 0.30f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.05f, V(5, 0, 0), Ease.Out).K("Chest", 0.30f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.05f, V(-4, 0, 0), Ease.Out).K("Head", 0.30f, V(0, 0, 0), Ease.Smooth)
                .K("ThighR", 0.05f, V(-5, 0, 0), Ease.Out).K("ThighR", 0.30f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.05f, V(-5, 0, 0), Ease.Out).K("ThighL", 0.30f, V(0, 0, 0), Ease.Smooth));
            // LAND_REMAINS — heavier ground-impact: chest pushes forward, knees drive, head ducks.
            Add("LandRemains", new Clip { dur = 0.5f, blendIn = 0.02f, blendOut = 0.18f }
                .K("Stomach", 0.06f, V(5, 0, 0), Ease.Out).K("Stomach", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("Chest", 0.06f, V(8, 0, 0), Ease.Out).K("Chest", 0.22f, V(-2, 0, 0), Ease.Smooth).K("Chest", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("Head", 0.06f, V(-9, 0, 0), Ease.Out).K("Head", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("ThighR", 0.06f, V(-12, 0, 3), Ease.Out).K("ThighR", 0.50f, V(0, 0, 0), Ease.Smooth)
                .K("ThighL", 0.06f, V(-6, 0, -3), Ease.Out).K("ThighL", 0.50f, V(0, 0, 0), Ease.Smooth));
        }
    }
}
