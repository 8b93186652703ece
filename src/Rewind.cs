/*
 * Builds the utility SkillDef from the prefab's current utility skill, plus the state that moves
 * the body. The state asks the body's TimeHistory for its oldest stored foot position. On the
 * authority it then zeroes velocity, leaves an afterimage, teleports and spawns a blink effect. On
 * the server it always calls KangPassives.OnKangRewind, even when nothing moved.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    /// <summary>
    /// Rewind (utility): Kang returns to the oldest point his TimeHistory holds, a few seconds
    /// back. With Dynasty selected his variants rewind with him.
    /// </summary>
    public static class KangRewind
    {
        public const float Cooldown = 8f;

        public static SkillDef Create(GameObject body)
        {
            SkillDef def = Kang.NewSkill("KangRewind", "KANG_UTILITY_REWIND", typeof(Rewind), "Body",
                body.GetComponent<SkillLocator>().utility);
            def.baseRechargeInterval = Cooldown;
            def.interruptPriority = InterruptPriority.Skill;
            def.mustKeyPress = true;
            def.cancelSprintingOnActivation = false;
            def.isCombatSkill = false;
            def.icon = KangIcons.Get("Rewind") ?? def.icon;
            LanguageAPI.Add("KANG_UTILITY_REWIND_NAME", "Rewind");
            LanguageAPI.Add("KANG_UTILITY_REWIND_DESC",
                $"<style=cIsUtility>Rewind</style> to where you stood up to <style=cIsUtility>{TimeHistory.Window:0} seconds ago</style>.");
            return def;
        }
    }

    public class Rewind : BaseSkillState
    {
        const float Duration = 0.3f;

        public override void OnEnter()
        {
            base.OnEnter();
            KangSfx.Play(KangSfx.Rewind.Start, gameObject);
            TimeHistory history = GetComponent<TimeHistory>();
            // With no TimeHistory, or nothing stored in it, the body stays put but the state still
            // lasts its full Duration.
            if (isAuthority && history && history.TryGetOldest(out Vector3 foot, out _))
            {
                Transform model = GetModelTransform();
                // The afterimage is spawned before the teleport, so it marks the spot left behind.
                KangVfx.SpawnAfterimage(model ? model.GetComponent<CharacterModel>() : null, null, 1, 0.4f);
                // Zeroing velocity first keeps falling or dash speed from carrying over to the
                // arrival point.
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                TeleportHelper.TeleportBody(characterBody, foot, false);
                if (KangVfx.AirBlink)
                    EffectManager.SpawnEffect(KangVfx.AirBlink, new EffectData { origin = characterBody.corePosition }, true);
            }
            if (NetworkServer.active) KangPassives.OnKangRewind(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Only PrioritySkill or higher can cut the 0.3 s short, so ordinary Skill-priority
        /// activations wait it out.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
