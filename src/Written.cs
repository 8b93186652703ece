/*
 * Defines the primary skill and its hold state: while the key is held, the state paints marks on
 * the aimed enemy at an attack-speed-scaled rate, and on release hands the collected targets to
 * the strike state. Create builds the skill definition, registers the strike state and strings,
 * and stores the definition in a static field that Holds compares against. Marks are counted per
 * hurtbox, so painting one enemy several times adds several entries but only one indicator.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KangMod
{
    /// <summary>
    /// Primary skill: hold to mark the enemies in his sights, release to strike every mark.
    /// </summary>
    public static class Written
    {
        /// <summary>
        /// Cap on entries held at once; repeated marks on one enemy each count toward it.
        /// </summary>
        public const int MaxMarks = 6;
        /// <summary>One mark every 120 ms, scaled by attack speed.</summary>
        public const float PaintInterval = 0.12f;
        public const float StrikeInterval = 0.05f;
        public const float DamageCoefficient = 1f;
        public const float ProcCoefficient = 0.7f;
        public const float Force = 100f;
        public const float StrikeDistance = 3f;
        public const float MinDuration = 0.3f;
        public const float GhostDuration = 0.5f;

        /// <summary>
        /// Set by Create and read by Holds.
        /// </summary>
        static SkillDef def;

        public static SkillDef Create(GameObject body)
        {
            def = Kang.NewSkill("KangWritten", "KANG_PRIMARY_WRITTEN", typeof(WrittenPaint),
                "Weapon", body.GetComponent<SkillLocator>().primary);
            ContentAddition.AddEntityState(typeof(WrittenStrike), out _);

            // With no cooldown and mustKeyPress off, a held button can start the skill again
            // without a fresh press.
            def.baseRechargeInterval = 0f;
            def.interruptPriority = InterruptPriority.Any;
            def.mustKeyPress = false;
            def.cancelSprintingOnActivation = true;
            // Falls back to the icon already on the definition when the named icon is missing.
            def.icon = KangIcons.Get("CouncilWrit") ?? def.icon;
            def.keywordTokens = new[] { "KANG_CONQUERED_KEYWORD" };

            LanguageAPI.Add("KANG_PRIMARY_WRITTEN_NAME", "Already Written");
            LanguageAPI.Add("KANG_PRIMARY_WRITTEN_DESC",
                $"Hold to <style=cIsUtility>mark</style> the enemies in your sights, up to {Written.MaxMarks} times. " +
                $"Release: every mark <style=cIsUtility>has already been struck</style> for " +
                $"<style=cIsDamage>{100 * Written.DamageCoefficient:0}% damage</style>. " +
                "Strikes on <style=cIsUtility>Conquered</style> enemies are always <style=cIsDamage>critical</style>.");
            return def;
        }

        /// <summary>
        /// True only while the slot exists and still holds this skill, so painting ends if the
        /// skill is swapped out.
        /// </summary>
        internal static bool Holds(GenericSkill slot) => slot && slot.skillDef == def;
    }

    /// <summary>
    /// While held, keeps a sticky indicator on the aimed enemy and the crosshair overridden, and
    /// paints a mark at a fixed interval until the mark cap is reached.
    /// </summary>
    public class WrittenPaint : BaseSkillState
    {
        /// <summary>
        /// One entry per mark: an enemy painted three times appears three times in the list handed
        /// to WrittenStrike.
        /// </summary>
        readonly List<HurtBox> targets = new List<HurtBox>();
        /// <summary>
        /// One indicator per distinct hurtbox, whose count tracks how many entries in targets point
        /// at it.
        /// </summary>
        readonly Dictionary<HurtBox, DecreePaint.Mark> marks = new Dictionary<HurtBox, DecreePaint.Mark>();
        Indicator sticky;
        CrosshairUtils.OverrideRequest crosshair;
        float stopwatch;

        public override void OnEnter()
        {
            base.OnEnter();
            // Starting at a full interval lets the first paint land on the first tick an enemy is
            // aimed at.
            stopwatch = Written.PaintInterval / attackSpeedStat;

            // Only the authority gets the sticky indicator; FixedUpdate returns before touching it
            // elsewhere.
            if (isAuthority)
            {
                sticky = new Indicator(gameObject, Decree.StickyIndicator);
            }
            PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", 0.3f);
            if (Decree.Crosshair) crosshair = CrosshairUtils.RequestOverrideForBody(characterBody, Decree.Crosshair, CrosshairUtils.OverridePriority.Skill);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.SetAimTimer(3f);
            if (!isAuthority) return;

            // Walking backwards allows removal in place; each dead or destroyed target drops one
            // entry and one count from its mark, and the indicator goes when the count hits zero.
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                var hb = targets[i];
                if (hb && hb.healthComponent && hb.healthComponent.alive) continue;
                targets.RemoveAt(i);
                if (marks.TryGetValue(hb, out var mark) && --mark.count == 0) { mark.active = false; marks.Remove(hb); }
            }

            var aim = GetAimRay();
            var aimed = AltPuppet.FindEnemies(characterBody, aim.origin, aim.direction, 150f, 10f)
                .FirstOrDefault();

            float interval = Written.PaintInterval / attackSpeedStat;
            stopwatch += GetDeltaTime();
            // With nothing aimed or the cap reached, the stopwatch is held at one interval so the
            // next paint fires at once rather than in a burst; otherwise the remainder carries
            // over. At attack speed 2 the interval is 0.06 s.
            if (!aimed || targets.Count >= Written.MaxMarks) stopwatch = Mathf.Min(stopwatch, interval);
            else if (stopwatch >= interval)
            {
                stopwatch -= interval;
                Paint(aimed);
            }

            // Releasing the key or losing the skill ends painting: with no marks it returns to the
            // main state, otherwise the target list itself goes to WrittenStrike with a random
            // start angle.
            if (!IsKeyDownAuthority() || !Written.Holds(activatorSkillSlot))
            {
                if (targets.Count == 0) outer.SetNextStateToMain();
                else outer.SetNextState(new WrittenStrike
                {
                    targets = targets,
                    startAngle = Random.Range(0f, 360f),
                });
                return;
            }

            // The sticky indicator follows the aimed enemy only while another mark can still be
            // added.
            sticky.targetTransform = aimed && targets.Count < Written.MaxMarks ? aimed.transform : null;
            sticky.active = sticky.targetTransform;
        }

        void Paint(HurtBox hb)
        {
            KangSfx.Play("Play_captain_R_confirmLocation", gameObject);
            targets.Add(hb);
            if (!marks.TryGetValue(hb, out var mark))
                marks[hb] = mark = new DecreePaint.Mark(gameObject, Decree.LockIndicator) { targetTransform = hb.transform, active = true };
            mark.count++;
        }

        public override void OnExit()
        {
            // All indicators are switched off however the state ends; sticky is null off the
            // authority, hence the check.
            foreach (var m in marks.Values) m.active = false;
            if (sticky != null) sticky.active = false;
            crosshair?.Dispose();
            if (!outer.destroying) PlayCrossfade("Gesture, Additive", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
