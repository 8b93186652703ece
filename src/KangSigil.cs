/*
 * Attach hangs a sigil object under a bone: two hexagon LineRenderers and a point light, with
 * materials taken from the beam line's renderer and a tinted copy, both kept in statics after the
 * first success. Each Update hides it or spins and pulses it, and twice a second Apply switches
 * material and light color to the body's current form.
 */
using UnityEngine;
using RoR2;

namespace KangMod
{
    // A glowing, spinning hexagon sigil attached to a bone of his model.
    public class KangSigil : MonoBehaviour
    {
        public UnityEngine.LineRenderer outer;
        public UnityEngine.LineRenderer inner;
        public Light glow;
        public float width;
        public GameObject showWith;
        private CharacterModel model;
        private bool formRemains;
        private const float Spin = 110f;
        private const float Pulse = 0.25f;

        // The Conqueror's material, taken from the beam line, and the Remains' tinted copy.
        private static Material conqueror, remains;

        // Adds a sigil under parent; false when there is no parent or the source material is not loaded yet.
        public static bool Attach(Transform parent, float radius, float width, Vector3 localPos,
            Quaternion localRot)
        {
            if (!parent)
                return false;
            // If the beam line isn't loaded yet, nothing is created and the materials stay unset,
            // so a later Attach can try again.
            if (!conqueror)
            {
                var source = KangVfx.BeamLine ? KangVfx.BeamLine.GetComponentInChildren<LineRenderer>(true) : null;
                if (!source || !source.sharedMaterial)
                    return false; // data not loaded yet
                conqueror = source.sharedMaterial;
                remains = KangVfx.TintMaterial(conqueror, KangVfx.Amber, KangVfx.Gold);
            }
            var go = new GameObject("KangSigil");
            go.transform.SetParent(parent, worldPositionStays: false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            var sigil = go.AddComponent<KangSigil>();
            sigil.width = width;
            sigil.outer = Hex(go.transform, "Outer", radius, width);
            sigil.inner = Hex(go.transform, "Inner", radius * 0.55f, width * 0.8f);
            var lamp = new GameObject("Glow").AddComponent<Light>();
            lamp.transform.SetParent(go.transform, false);
            lamp.type = LightType.Point;
            // Light range scales with the ring: the 0.09 palm radius gives 1.08 and the 0.14 boot
            // radius gives 1.68.
            lamp.range = radius * 12f;
            lamp.intensity = 1.5f;
            lamp.shadows = LightShadows.None;
            sigil.glow = lamp;
            // Starts in the Conqueror look, matching formRemains' default of false; Update's form
            // check switches it if needed.
            sigil.Apply(false);
            return true;
        }

        // A hexagon loop on the local XZ plane.
        private static LineRenderer Hex(Transform parent, string name, float radius, float width)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, worldPositionStays: false);
            var line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = 6;
            for (int i = 0; i < 6; i++)
            {
                // Angles step by 60 degrees, so six points at the radius, with loop set, close the
                // hexagon.
                float a = i * Mathf.PI / 3f;
                line.SetPosition(i, new Vector3(Mathf.Cos(a),  0, Mathf.Sin(a)) * radius);
            }
            line.widthMultiplier = width;
            line.numCornerVertices = 1;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// With no CharacterModel above, the sigil counts as visible and its form check reads
        /// false.
        /// </summary>
        private void Awake() => model = GetComponentInParent<CharacterModel>();

        private void Update()
        {
            // Hidden while his model is at Weak visibility or less, and while showWith is inactive.
            bool on = (!model
                    || model.visibility > CharacterModel.VisibilityLevel.Weak)
                    && (!showWith || showWith.activeInHierarchy);
            // outer.enabled stands for the current on state, so the three renderers are switched
            // only when it changes.
            if (on != outer.enabled)
                inner.enabled = outer.enabled = glow.enabled = on;
            if (!on)
                return;

            // Spin and breath.
            float t = Time.time;
            outer.transform.localRotation = Quaternion.Euler(0f, t * Spin, 0f);
            inner.transform.localRotation = Quaternion.Euler(t * -Spin * 1.6f, 0f, 30f);
            const float speed = 5;
            // breath runs from 0.75 to 1.25; the inner ring uses 2 minus breath, so at the peak
            // outer is 1.25 times width while inner is 0.75 times 0.8 width.
            float breath = 1f + Pulse * Mathf.Sin(t * speed);
            outer.widthMultiplier = width * breath;
            inner.widthMultiplier = width * 0.8f * (2f - breath);

            if (t < nextFormCheck)
                return;
            // The form check is throttled to every 0.5 s and, coming after the early return, runs
            // only while the sigil is shown; nextFormCheck starts at 0, so the first shown frame
            // checks at once.
            nextFormCheck = t + 0.5f;
            bool r = model && model.body && KangForms.IsRemains(model.body);
            if (r != formRemains)
                Apply(r);
        }

        private float nextFormCheck;

        private void Apply(bool r)
        {
            formRemains = r;
            outer.sharedMaterial = inner.sharedMaterial = r ? remains : conqueror;
            glow.color = r ? KangVfx.Gold : KangVfx.Cyan;
        }
    }
}
