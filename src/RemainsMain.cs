using EntityStates;
using RoR2;
using UnityEngine;

namespace KangMod
{
    // The Remains' walking state: the first jump is ordinary; every later one blinks up to 7 m along the move
    // input (or the aim), stopped short by walls, with a small upward push.
    public class RemainsMain : GenericCharacterMain
    {
        protected override bool TryPerformJump(float horizontalBonus, float verticalBonus)
        {
            // The first jump is ordinary; every later one is the blink.
            if (characterMotor.jumpCount >= 1)
            {
                Vector3 dir = inputBank.moveVector;
                // Falls back from move input to flattened aim to facing, so the direction is never
                // zero before Normalize.
                if (dir.sqrMagnitude < 0.01f)
                    dir = inputBank.aimDirection;
                dir.y = 0;
                if (dir.sqrMagnitude < 0.0001f)
                    dir = transform.forward;
                dir.Normalize();

                Transform model = GetModelTransform();
                KangVfx.SpawnAfterimage(model ? model.GetComponent<CharacterModel>() : null, null, 1, 0.4f);
                GameObject blink = KangVfx.AirBlink ? KangVfx.AirBlink : KangVfx.Impact;
                if (blink)
                    EffectManager.SpawnEffect(blink, new EffectData { origin = characterBody.corePosition }, transmit: true);
                if (!KangVfx.AirBlink)
                    KangSfx.Play("Play_imp_overlord_teleport_end", gameObject);

                Vector3 from = characterBody.corePosition;
                const float BlinkRadius = 0.5f;
                const float VerticalDash = 0.5f;
                // A 0.5 m sphere stops the blink at a wall. For example, a wall 4 m away gives a 4
                // m blink instead of 7 m.
                float blinkLength = Physics.SphereCast(from, BlinkRadius, dir, out var blinkHit, KangForms.AirBlinkDistance,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? blinkHit.distance
                    : KangForms.AirBlinkDistance;
                characterMotor.rootMotion += dir * blinkLength;

                // Cut the fall and spend the jump.
                characterMotor.velocity = dir * moveSpeedStat + Vector3.up * (characterBody.jumpPower * VerticalDash);
                // Counted here because this path skips the base jump that would count it.
                characterMotor.jumpCount++;
                characterBody.TriggerJumpEventGlobally();
                return true;
            }
            return base.TryPerformJump(horizontalBonus, verticalBonus);
        }
    }
}
