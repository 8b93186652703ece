using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace KangMod
{
    public static class KangIdentity
    {
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource(nameof(KangIdentity));

        // Palm sigils: a small disk at each of his muzzles.
        private const float PalmRadius = 0.09f;
        private const float PalmWidth = 0.012f;

        // Boot rings: shown while the 'JetOn' child is active.
        private const float JetRadius = 0.14f;
        private const float JetWidth = 0.018f;

        // How far below each foot, along the model's up, the boot ring hangs.
        private const float BootDrop = 0.08f;

        /// <summary>
        /// Palm sigils go on both the body prefab's model and the display model. Boot rings and jet
        /// changes go on the body prefab's model only.
        /// </summary>
        public static void Setup(GameObject body, GameObject display)
        {
            // Palm sigils on the body prefab's model and on the displayed one.
            var sourceModel = body.GetComponent<ModelLocator>().modelTransform;
            var displayModel = display.GetComponentInChildren<CharacterModel>(true).transform;
            int palms = 0;
            // Up to 4: two models times two hands. Fewer when a muzzle is not found or the sigil
            // material is not loaded yet.
            foreach (var root in new[] { sourceModel, displayModel })
                foreach (var hand in new[] { "MuzzleLeft", "MuzzleRight" })
                    if (KangSigil.Attach(Find(root, hand), PalmRadius, PalmWidth, Vector3.zero, Quaternion.identity))
                        palms++;

            display.AddComponent<KangLobbyHands>();
            KangLobbyPose.Learn(sourceModel, display);
            log.LogInfo($"[KangIdentity] palm sigils={palms}/4, jets={Jets(sourceModel)}");
        }

        private static string Jets(
            Transform model)
        {
            var locator = model.GetComponent<ChildLocator>();
            var jet = locator ? locator.FindChild("JetOn") : null;
            if (!jet)
                return "no JetOn child";
            int akEvents = 0;
            // Matched by type name.
            foreach (var behaviour in jet.GetComponents<MonoBehaviour>())
                if (behaviour && behaviour.GetType().Name == "AkEvent")
                {
                    Object.DestroyImmediate(behaviour);
                    akEvents++;
                }
            int visuals = 0;
            // The jet's own visuals are switched off.
            foreach (Transform child in jet)
            {
                child.gameObject.SetActive(false);
                visuals++;
            }
            int boots = 0;
            // A ring under each foot, lying flat with the model, shown while the jet is on.
            foreach (var bone in new[] { "FootL", "FootR" })
            {
                var foot = locator.FindChild(bone);
                if (!foot)
                    continue;
                // Computed in world space, then brought into the foot's local space, so the ring
                // hangs BootDrop below the foot along the model's up whatever way the bone is
                // oriented.
                var drop = foot.InverseTransformPoint(foot.position - model.up * BootDrop);
                // The local rotation that makes the ring's world rotation match the model's.
                var flat = Quaternion.Inverse(foot.rotation) * model.rotation;
                if (KangSigil.Attach(foot, JetRadius, JetWidth, drop, flat))
                {
                    // Attach parents its new object last, so the foot's last child is the ring
                    // just added.
                    foot.GetChild(foot.childCount - 1).GetComponent<KangSigil>().showWith = jet.gameObject;
                    boots++;
                }
            }
            jet.gameObject.AddComponent<KangJetHum>();
            return $"akEvents removed={akEvents}, back visuals off={visuals}, boot sigils={boots}";
        }

        private static Transform Find(Transform t, string name)
        {
            // Depth-first. Returns the root itself when it matches, and null for a null root.
            if (!t || t.name == name)
                return t;
            foreach (Transform child in t)
            {
                var found = Find(child, name);
                if (found)
                    return found;
            }
            return null;
        }
    }
}
