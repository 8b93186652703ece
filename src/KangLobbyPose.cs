/*
 * Adds a small fixed rotation offset to four bones of a lobby display model every frame, on top of
 * whatever rotation other code has set. Learn copies bone names from the body model into a static
 * table and adds the component to the display. Start then resolves those names to bones on the
 * display. LateUpdate undoes its previous write before it applies the offset again, so the offset
 * never builds up.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace KangMod
{
    /// <summary>
    /// The high execution order makes LateUpdate run after default-order scripts, so the offset
    /// sits on top of their rotations.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class KangLobbyPose : MonoBehaviour
    {
        private static readonly (string, Vector3)[] Pose =
        {
            ("Chest",     new Vector3(-4f,  0f,   0f)),
            ("Head",      new Vector3(-4f,  0f,   0f)),
            ("UpperArmR", new Vector3( 0f,  0f,   8f)),
            ("UpperArmL", new Vector3( 0f,  0f,  -8f)),
        };

        private readonly Transform[] bones = new Transform[Pose.Length];
        private readonly Quaternion[] source = new Quaternion[Pose.Length];
        private readonly Quaternion[] written = new Quaternion[Pose.Length];
        /// <summary>
        /// Static, so names learned once are shared by every instance, and each call to Learn
        /// overwrites them.
        /// </summary>
        private static readonly string[] names = new string[Pose.Length];
        private Transform model;
        private bool hasWritten;

        // Records the bone names behind the body model's ChildLocator entries and
        // attaches the pose to the lobby display; the bones themselves are found
        // by name on the display's own model at Start.
        public static void Learn(Transform bodyModel, GameObject display)
        {
            ChildLocator locator = bodyModel.GetComponent<ChildLocator>();
            for (int i = 0; i < Pose.Length; i++)
            {
                Transform t = locator ? locator.FindChild(Pose[i].Item1) : null;
                names[i] = t ? t.name : null;
            }
            display.AddComponent<KangLobbyPose>();
        }

        private void Start()
        {
            CharacterModel model = GetComponentInChildren<CharacterModel>(true);
            this.model = model ? model.transform : null;

            int found = 0;
            if (this.model)
            {
                Transform[] all = this.model.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] == null || bones[i]) continue;
                    foreach (Transform t in all)
                        if (t.name == names[i]) { bones[i] = t; found++; break; }
                }
            }

            Debug.Log($"[KangIdentity] lobby pose bones={found}/{names.Length}");
            // When no bones are found, LateUpdate never runs, which also keeps it away from a null
            // model.
            if (found == 0) enabled = false;
        }

        // Exact component comparison, so only an untouched rotation counts as our own write.
        private static bool SameBits(Quaternion a, Quaternion b)
            => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

        private void LateUpdate()
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones[i]) continue;
                // If the bone still holds exactly what was written last frame, nothing else has
                // set it, so the pre-offset rotation comes back instead of a second offset being
                // stacked on top. For example, Chest at -4° twice would become -8°.
                if (hasWritten && SameBits(bones[i].localRotation, written[i]))
                    bones[i].localRotation = source[i];
                source[i] = bones[i].localRotation;
            }

            Quaternion twist = model.rotation;
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones[i]) continue;
                KangAnimRig.Rotate(bones[i], twist * Quaternion.Euler(Pose[i].Item2) * Quaternion.Inverse(twist));
                written[i] = bones[i].localRotation;
            }
            hasWritten = true;
        }
    }
}
