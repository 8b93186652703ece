/*
 * On enable and disable the component plays hover start and stop sounds, and on enable it also
 * walks up to the owning CharacterBody and may trigger that body's sequencer cue, rate-limited per
 * component instance.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    public class KangJetHum : MonoBehaviour
    {
        // Minimum time between two HoverStart cues.
        private const float HoverStartGap = 2f;
        /// <summary>
        /// Starts far in the past so the very first enable always passes the gap check.
        /// </summary>
        private float lastHoverStart = -100f;

        void OnEnable()
        {
            KangSfx.Play(KangSfx.Hover.Start, gameObject, 1f);

            // Plays HoverStart only when the sequencer is idle and no pose is active.
            CharacterModel model = GetComponentInParent<CharacterModel>();
            // Each lookup falls through to null when the model or body is missing, which skips the
            // cue.
            CharacterBody body = model ? model.body : null;
            KangSeq seq = body ? body.GetComponent<KangSeq>() : null;
            KangAnim anim = body ? body.GetComponent<KangAnim>() : null;
            if (seq && !seq.Busy
                && !(anim && anim.Posing)
                && Time.time - lastHoverStart > HoverStartGap)
            {
                lastHoverStart = Time.time;
                seq.Play("HoverStart", 1f);
            }
        }

        void OnDisable()
        {
            KangSfx.Play(KangSfx.Hover.Stop, gameObject, 1f);
        }
    }
}
