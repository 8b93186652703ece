/*
 * Each LateUpdate refills one reused list with every VFXAttributes under the display, inactive
 * ones included, and deactivates those still active; the logged name set is static, so a name is
 * logged once across all instances.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace KangMod
{
    // Hides the Artificer's hand effects on the lobby display every frame, logging each effect name once.
    public class KangLobbyHands : MonoBehaviour
    {
        private readonly List<VFXAttributes> found = new List<VFXAttributes>();
        private static readonly HashSet<string> logged = new HashSet<string>();

        private void LateUpdate()
        {
            GetComponentsInChildren(true, found);
            foreach (var vfx in found)
            {
                if (!vfx.gameObject.activeSelf)
                    continue;
                vfx.gameObject.SetActive(false);
                if (logged.Add(vfx.name))
                    Debug.Log($"[KangIdentity] lobby: hid Artificer hand effect '{vfx.name}' (parent '{vfx.transform.parent?.name}')");
            }
        }
    }
}
