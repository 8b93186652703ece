/*
 * Gives attackers carrying the item a proc-scaled chance on hit to freeze the victim, then deals a
 * share of the damage taken during the freeze again. The server's damage hook does two jobs on
 * every hit: it feeds damage into a freeze already running, then decides whether this hit starts a
 * new one. A new freeze adds the buff and stuns the victim. It also attaches a FrozenMomentState
 * holding the attacker and replay fraction, which counts down on the server. When the timer runs
 * out or the victim dies, the state removes itself, clears the buff and deals recorded damage
 * times the fraction. Every machine shows the overlay when the buff's first stack arrives.
 */
using System;
using R2API;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

namespace KangMod.TimeItems
{
    // A proc freezes the victim; a share of the damage it takes inside the window is dealt again when
    // the window closes.
    internal static class ItemsFrozenMoment
    {
        /// <summary>
        /// A percentage scaled by the hit's proc coefficient: a 0.5 coefficient gives a 2.5% roll.
        /// </summary>
        public const float Chance = 5f;
        /// <summary>
        /// Shared by the buff, the state's timer, the stun and the overlay, so all four end
        /// together.
        /// </summary>
        public const float Duration = 3f;
        public const float ReplayBase = 0.4f;
        public const float ReplayPerStack = 0.2f;

        private const string Token = "KANG_ITEM_FROZENMOMENT";
        public static ItemDef Def;
        public static BuffDef Buff;

        // 40% of the recorded damage, plus 20% for each further stack.
        public static float ReplayFor(int stack) => ReplayBase + ReplayPerStack * (stack - 1);

        /// <summary>
        /// Recording comes before every proc check, so hits that can't start a freeze, including
        /// other attackers' hits, still add to a running one.
        /// </summary>
        private static void OnDamageDealt(DamageReport report)
        {
            var victim = report.victimBody;
            if (!victim || !report.victim) return;

            if (victim.HasBuff(Buff) && victim.TryGetComponent(out FrozenMomentState state))
                state.Record(report.damageDealt);

            var info = report.damageInfo;
            var attacker = report.attackerBody;
            // Hits with zero proc coefficient never start a freeze, which also keeps the zero-proc
            // replay from starting a new one.
            if (info == null || info.rejected || info.procCoefficient <= 0f) return;
            if (!attacker || attacker == victim || report.attackerTeamIndex == report.victimTeamIndex) return;
            // A lingering state blocks a new freeze too: Destroy only takes effect at frame end,
            // so the component outlives the replay hit by a moment.
            if (!report.victim.alive || victim.HasBuff(Buff)
                || victim.GetComponent<FrozenMomentState>()) return;

            int stack = ItemsShared.Count(attacker, Def);
            // Luck comes from the attacker's master; a missing master is passed through as is.
            if (stack <= 0 || !Util.CheckRoll(Chance * info.procCoefficient, attacker.master)) return;

            victim.AddTimedBuff(Buff, Duration);
            // If the buff didn't take hold, nothing is attached and there is no stun.
            if (!victim.HasBuff(Buff)) return;

            // The fraction is fixed from the proccing attacker's stack at this moment; with three
            // stacks it is 0.8.
            victim.gameObject.AddComponent<FrozenMomentState>()
                  .Begin(attacker.gameObject, ReplayFor(stack), Duration);

            // Bodies without SetStateOnHurt still get the buff and the replay, just no stun.
            var hurt = victim.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.SetStun(Duration);
            ItemsShared.Fx(KangVfx.ChronoBlast, victim.corePosition, victim.radius);
        }

        [RoR2.SystemInitializer]
        internal static void Init()
        {
            // Tier2 is an addressable key for the item tier asset, resolved inside AddItem.
            Def = ItemsShared.AddItem("KangFrozenMoment", Token, ItemsShared.Tier2, "FrozenMoment", null, ItemTag.Damage);
            // Non-stacking debuff, not a cooldown.
            Buff = ItemsShared.AddBuff("bdKangFrozenMoment", "FrozenMoment", KangVfx.Cyan, false, true, false);
            ItemsShared.Lang(Token, "Frozen Moment",
                "Chance on hit to freeze an enemy in time. Damage it takes meanwhile strikes again.",
                $"<style=cIsUtility>{Chance:0}%</style> chance on hit to <style=cIsUtility>freeze</style> an enemy for <style=cIsUtility>{Duration:0}s</style>. When it thaws, <style=cIsDamage>{ReplayBase * 100f:0}%</style> <style=cStack>(+{ReplayPerStack * 100f:0}% per stack)</style> of the damage it took meanwhile is dealt again.",
                "A second that refused to pass.");
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;

            // Runs on every machine that sees the first stack of Buff arrive, and shows the overlay
            // for Duration seconds.
            CharacterBody.onBuffFirstStackGained += (body, buff) =>
            {
                if (buff == Buff)
                {
                    // Bodies without a model pass null to AddOverlay.
                    var model = body.modelLocator ? body.modelLocator.modelTransform : null;
                    KangVfx.AddOverlay(model ? model.GetComponent<CharacterModel>() : null, KangVfx.TimeLockOverlay, Duration, false);
                }
            };
        }
    }

    // Carried on the body rather than the buff so the accumulation is per contract and needs no
    // global registry of who is currently frozen.
    internal class FrozenMomentState : MonoBehaviour
    {
        private GameObject attacker;
        private float replayFraction;
        /// <summary>
        /// Seconds left; it starts at zero, so a state that never got Begin ends on its first
        /// FixedUpdate with nothing recorded.
        /// </summary>
        private float timer;
        private float recorded;
        /// <summary>
        /// Set before the replay is dealt, so the replay's own damage report reaching Record adds
        /// nothing, and the remaining FixedUpdates do nothing before Destroy lands.
        /// </summary>
        private bool done;

        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void Begin(GameObject attacker, float replayFraction, float duration)
        {
            this.attacker = attacker;
            this.replayFraction = replayFraction;
            timer = duration;
        }

        public void Record(float damage)
        {
            // Zero and negative amounts are ignored.
            if (!done && damage > 0f) recorded += damage;
        }
        
        private void FixedUpdate()
        {
            if (done) return;
            // Only the server resolves a freeze; on clients the component removes itself at once.
            if (!NetworkServer.active || !body) { done = true; Destroy(this); return; }

            timer -= Time.fixedDeltaTime;
            var hc = body.healthComponent;
            // A dead victim ends the window early instead of waiting out the timer.
            if (timer > 0f && hc && hc.alive) return;

            done = true;
            Destroy(this);
            body.ClearTimedBuffs(ItemsFrozenMoment.Buff);

            // Recorded 500 with a fraction of 0.6 gives a replay of 300.
            float replay = recorded * replayFraction;
            // Replays under one point are dropped, and so is everything recorded if the victim
            // died.
            if (!hc || !hc.alive || replay < 1f) return;

            hc.TakeDamage(new DamageInfo
            {
                // Deferred time, not new damage: no force, no proc, and past armor.
                damage = replay,
                attacker = attacker,
                inflictor = attacker,
                position = body.corePosition,
                procCoefficient = 0f,
                damageType = DamageType.BypassArmor,
                damageColorIndex = DamageColorIndex.Item
            });
            ItemsShared.Fx(KangVfx.BigExplosion, body.corePosition, 1f);
            KangSfx.PlayServer("Play_item_lunar_specialReplace_explode", body.gameObject);
        }
    }
}
