using System;
using System.Collections;
using System.Linq;
using RoR2;
using UnityEngine;

namespace KangMod
{
    public static partial class DevHarness
    {
        // The "anim" scenario: burst frames of the idle fidgets, run, sprint, jump and landing in
        // each form, the Remains blink and both form swaps, each checked against the clip it plays.
        static IEnumerator Anim(CharacterBody kang)
        {
            driven = kang.inputBank;
            var seq = kang.GetComponent<KangSeq>();
            var anim = kang.GetComponent<KangAnim>();
            if (!Check("anim", "rig", seq && anim && anim.enabled, $"seq={(bool)seq} anim={(bool)anim}"))
                yield break;
            yield return RestoreConqueror(kang);
            yield return Land(kang);

            // Idle: standing still and free of skills, a Conqueror fidget comes within 16 s.
            yield return Idle(seq, KangAnim.Fidgets[0]);
            yield return Burst("idle_conqueror", seq);
            Check("anim", "fidget_conqueror", burstClips.Any(c => KangAnim.Fidgets[0].Contains(c)), string.Join(",", burstClips));

            // Run, then sprint, away from the arena.
            var from = kang.footPosition;
            wantMove = -arenaFwd;
            yield return Burst("run", seq);
            wantSprint = true;
            yield return Burst("sprint", seq);
            wantSprint = false;
            wantMove = Vector3.zero;
            Check("anim", "run", Vector3.Distance(from, kang.footPosition) > 5f, $"moved={Vector3.Distance(from, kang.footPosition):0.0}m");

            // Jump and land as the Conqueror.
            yield return Land(kang);
            yield return Jump();
            yield return Burst("jump_conqueror", seq, 20);
            Check("anim", "jump_conqueror", burstClips.Contains("JumpConqueror"), string.Join(",", burstClips));
            Check("anim", "land_conqueror", burstClips.Contains("LandLight"), string.Join(",", burstClips));

            // Into He Who Remains.
            yield return WaitSwapReady(kang);
            KangForms.RequestSwap(kang);
            yield return Burst("swap_remains", seq);
            Check("anim", "swap_remains", burstClips.Contains("SwapRemains"), $"{string.Join(",", burstClips)} {FormName(kang)}");
            yield return Land(kang);

            // The Remains jump, its blink jump and the heavier landing.
            yield return Jump();
            yield return new WaitForSeconds(0.25f);
            wantMove = ClearSide(kang);
            yield return Jump();
            yield return Burst("blink_remains", seq, 20);
            wantMove = Vector3.zero;
            Check("anim", "blink_remains", burstClips.Contains("BlinkArrive"), string.Join(",", burstClips));
            Check("anim", "land_remains", burstClips.Contains("LandRemains"), string.Join(",", burstClips));

            // A Remains fidget.
            yield return Land(kang);
            yield return Idle(seq, KangAnim.Fidgets[1]);
            yield return Burst("idle_remains", seq);
            Check("anim", "fidget_remains", burstClips.Any(c => KangAnim.Fidgets[1].Contains(c)), string.Join(",", burstClips));

            // Back to the Conqueror.
            yield return WaitSwapReady(kang);
            KangForms.RequestSwap(kang);
            yield return Burst("swap_conqueror", seq);
            Check("anim", "swap_conqueror", burstClips.Contains("SwapConqueror"), $"{string.Join(",", burstClips)} {FormName(kang)}");
            yield return Land(kang);
        }

        // Holds the jump button for two fixed steps.
        static IEnumerator Jump()
        {
            wantJump = true;
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            wantJump = false;
        }

        // Waits, standing still, until one of the fidgets starts, 16 s at most.
        static IEnumerator Idle(KangSeq seq, string[] fidgets)
        {
            wantMove = Vector3.zero;
            var t0 = Time.time;
            while (Time.time - t0 < 16f && !(seq && fidgets.Contains(seq.Current)))
                yield return null;
        }
    }
}
