/*
 * Registers the Heat Death difficulty and two stacking buffs, then runs a per-stage countdown on
 * the server. The stat hook slows every enemy and adds speed for each Entropy stack it carries.
 * OnFixedUpdate advances the stage clock, works out the Entropy level once borrowed time runs out,
 * and writes buff counts onto bodies on a short timer. OnBodyStartGlobal gives newly started
 * enemies the current level at once. All three handlers share the static clock fields and do
 * nothing unless this difficulty is the selected one.
 */
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using RoR2;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace KangMod
{
    // "Heat Death": a difficulty where time runs dry.
    // Enemy movement/attack speed are slightly lower, but each Teleporter stage only grants
    // borrowed time: once it runs out, enemy speed rises (stacking) every minute until the
    // Teleporter is fully charged.
    public static class RunModsHeatDeath
    {
        public const float ScalingValue = 3.5f;

        private const float EnemyMoveMult = 0.85f;
        private const float EnemyAttackSpeedMult = 0.9f;

        // Each Teleporter stage grants this long before the cracks show.
        private const float BorrowedSeconds = 300f;
        // While entropy ticks, every minute adds one stack of "Entropy" to every player and enemy
        // (state lives on the server, buffs replicate to clients).
        private const float EntropyInterval = 60f;
        private const int MaxEntropy = 10;
        private const float EntropyPerStack = 0.1f; // +10% enemy move + attack speed per stack
        private const float BuffRefreshInterval = 0.5f; // reapply so late joiners see the state

        /// <summary>
        /// Stays Invalid until DifficultyAPI accepts the definition; IsActive then stays false and
        /// every hook returns early.
        /// </summary>
        public static DifficultyIndex Index { get; private set; } = DifficultyIndex.Invalid;
        public static BuffDef BorrowedTimeBuff { get; private set; }
        public static BuffDef EntropyBuff { get; private set; }
        public static bool IsActive => Index != DifficultyIndex.Invalid &&
                                       Run.instance && Run.instance.selectedDifficulty == Index;

        /// <summary>
        /// Per-stage clock state, written only by the server in OnFixedUpdate and reset together
        /// whenever Stage.instance differs from trackedStage.
        /// </summary>
        private static Stage trackedStage;
        private static bool clockStarted;
        /// <summary>
        /// Once true, the stage clock freezes and the Entropy level can no longer change for this
        /// stage.
        /// </summary>
        private static bool anchored;
        private static bool warned;
        private static float stageTime;
        /// <summary>
        /// Counts down in fixed steps; setting it to 0 makes the buff refresh run on the same tick.
        /// </summary>
        private static float refreshTimer;
        /// <summary>
        /// Current Entropy level, 0 before expiry and capped at MaxEntropy.
        /// </summary>
        private static int entropy;

        public static readonly Color DifficultyColor = new Color(0.62f, 0.36f, 1f);

        internal static void Init()
        {
            AddTokens();

            Index = DifficultyAPI.AddDifficulty(new DifficultyDef(
                ScalingValue,
                "KANG_DIFFICULTY_HEATDEATH_NAME",
                "Textures/DifficultyIcons/texDifficultyHardIcon",
                "KANG_DIFFICULTY_HEATDEATH_DESC",
                DifficultyColor,
                "hd",
                true), RunMods.Icon("DifficultyHeatDeath"));
            // On rejection the buffs and hooks below are still registered, but IsActive keeps them
            // from acting.
            if (Index == DifficultyIndex.Invalid)
            {
                RunMods.Log.LogError("[HeatDeath] DifficultyAPI rejected the difficulty (added after the catalog?)");
            }

            BorrowedTimeBuff = NewBuff("KangBorrowedTime", "BuffBorrowedTime", new Color(1f, 0.78f, 0.32f));
            EntropyBuff = NewBuff("KangEntropy", "BuffEntropy", new Color(0.78f, 0.45f, 1f));

            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            CharacterBody.onBodyStartGlobal += OnBodyStartGlobal;
            RoR2Application.onFixedUpdate += OnFixedUpdate;
        }

        private static BuffDef NewBuff(string name, string icon, Color color)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = RunMods.Icon(icon);
            buff.buffColor = color;
            // Stacking is required because the counts carry values: minutes left on Borrowed Time,
            // levels on Entropy.
            buff.canStack = true;
            buff.isDebuff = false;
            buff.ignoreGrowthNectar = true;
            buff.flags = BuffDef.Flags.ExcludeFromNoxiousThorns;
            ContentAddition.AddBuffDef(buff);
            return buff;
        }

        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Players also carry Entropy stacks from RefreshBuffs, but this team check leaves
            // their stats unchanged.
            if (!IsActive || !body.teamComponent || !RunMods.IsEnemyTeam(body.teamComponent.teamIndex))
            {
                return;
            }

            args.moveSpeedTotalMult *= EnemyMoveMult;
            args.attackSpeedTotalMult *= EnemyAttackSpeedMult;

            // Each stack adds 0.1 to the additive multipliers on top of the flat slowdown. At 3
            // stacks, an enemy with no other modifiers ends near (1 + 0.3) × 0.85 ≈ 1.1 times
            // normal movement speed.
            int stacks = body.GetBuffCount(EntropyBuff);
            args.moveSpeedMultAdd += EntropyPerStack * stacks;
            args.attackSpeedMultAdd += EntropyPerStack * stacks;
        }

        // Enemies that spawn after the clock broke join the decay as soon as they start.
        private static void OnBodyStartGlobal(CharacterBody body)
        {
            // The stage check skips enemies that start on a new stage before OnFixedUpdate has
            // reset the clock and the stale level.
            if (!NetworkServer.active || entropy <= 0 || !IsActive || Stage.instance != trackedStage)
            {
                return;
            }

            if (body.teamComponent && RunMods.IsEnemyTeam(body.teamComponent.teamIndex))
            {
                // SetBuffCount writes an absolute count, so the later periodic refresh does not
                // add to it.
                body.SetBuffCount(EntropyBuff.buffIndex, entropy);
            }
        }

        private static void OnFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive || Run.instance is InfiniteTowerRun)
            {
                return;
            }

            Stage stage = Stage.instance;
            if (!stage)
            {
                return;
            }

            if (stage != trackedStage)
            {
                trackedStage = stage;
                // A new stage restarts everything, including the start broadcast and the warning.
                warned = anchored = clockStarted = false;
                stageTime = refreshTimer = 0f;
                entropy = 0;
            }

            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            if (!teleporter)
            {
                return; // stages without a Teleporter have no clock
            }

            if (!clockStarted)
            {
                clockStarted = true;
                // 300 / 60 rounds to 5, which fills the {0} minutes of the stage message.
                RunMods.Broadcast("KANG_HEATDEATH_STAGE", Mathf.RoundToInt(BorrowedSeconds / 60f).ToString());
            }

            // Anchoring is checked before the pause test, so a charged Teleporter ends the decay.
            if (!anchored && teleporter.isCharged)
            {
                anchored = true;
                // The late message applies when Entropy had already begun before the charge
                // finished.
                RunMods.Broadcast(entropy > 0 ? "KANG_HEATDEATH_ANCHORED_LATE" : "KANG_HEATDEATH_ANCHORED");
                refreshTimer = 0f; // push the frozen state to clients now
            }
            if (!anchored && !Run.instance.isRunStopwatchPaused)
            {
                // Time only accrues while the run stopwatch runs and the Teleporter is unanchored.
                stageTime += Time.fixedDeltaTime;
            }

            // Goes negative once borrowed time is spent, and stays fixed after anchoring because
            // stageTime stops.
            float remaining = BorrowedSeconds - stageTime;
            if (!anchored)
            {
                if (!warned && remaining <= EntropyInterval)
                {
                    warned = true;
                    // warned is set even if time is already up, so the warning is never sent after
                    // expiry.
                    if (remaining > 0f)
                    {
                        RunMods.Broadcast("KANG_HEATDEATH_WARNING");
                    }
                }

                // The first stack comes at expiry and one more after each full minute. remaining
                // −1 gives 1 + 0 = 1, −60 gives 1 + 1 = 2, −540 gives 10, and anything later is
                // capped at 10.
                int target = remaining > 0f
                    ? 0
                    : Mathf.Min(MaxEntropy, 1 + Mathf.FloorToInt((-remaining) / EntropyInterval));
                if (target != entropy)
                {
                    int previous = entropy;
                    entropy = target;
                    // The level only rises while unanchored, so previous is 0 only on the first
                    // step after expiry, and reaching the cap is announced once.
                    if (previous == 0)
                    {
                        RunMods.Broadcast("KANG_HEATDEATH_EXPIRED");
                    }
                    else if (entropy == MaxEntropy)
                    {
                        RunMods.Broadcast("KANG_HEATDEATH_MAX");
                    }
                    // Push the new level to bodies on this tick rather than waiting up to half a
                    // second.
                    refreshTimer = 0f;
                }
            }

            // Keep every body's buff counts in sync on a cheap timer (server side only).
            refreshTimer -= Time.fixedDeltaTime;
            if (refreshTimer <= 0f)
            {
                refreshTimer = BuffRefreshInterval;
                // Minutes left round up: 299 s gives 5, 61 s gives 2, 60 s gives 1. Anchored or
                // expired stages give 0, which clears the Borrowed Time stacks.
                RefreshBuffs(anchored || remaining <= 0f ? 0 : Mathf.CeilToInt(remaining / EntropyInterval));
            }
        }

        /// <summary>
        /// Enemy-team bodies get only Entropy, and player-controlled Player-team bodies get both
        /// buffs. Other bodies, such as Player-team bodies that are not player-controlled, are left
        /// as they are.
        /// </summary>
        private static void RefreshBuffs(int minutesLeft)
        {
            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (!body || !body.teamComponent)
                {
                    continue;
                }

                TeamIndex team = body.teamComponent.teamIndex;
                if (RunMods.IsEnemyTeam(team))
                {
                    body.SetBuffCount(EntropyBuff.buffIndex, entropy);
                }
                else if (team == TeamIndex.Player && body.isPlayerControlled)
                {
                    body.SetBuffCount(BorrowedTimeBuff.buffIndex, minutesLeft);
                    body.SetBuffCount(EntropyBuff.buffIndex, entropy);
                }
            }
        }

        private static void AddTokens()
        {
            // Tokens used by the difficulty definition and the chat broadcasts;
            // KANG_HEATDEATH_STAGE fills {0} with the minutes.
            LanguageAPI.Add("KANG_DIFFICULTY_HEATDEATH_NAME", "Heat Death");
            LanguageAPI.Add("KANG_DIFFICULTY_HEATDEATH_DESC",
                "He Who Remains has let go of the timeline. Time runs thick here, but it is running out." +
                "<style=cStack>" +
                "\n\n>Player Health Regeneration: <style=cIsHealth>-40%</style>" +
                "\n>Difficulty Scaling: <style=cIsHealth>+75%</style>" +
                "\n>Enemy Speed: <style=cIsHealing>-15%</style> movement, <style=cIsHealing>-10%</style> attack" +
                "\n>Borrowed Time: each Teleporter stage grants <style=cIsUtility>5 minutes</style>. " +
                "Once it runs out, enemies gain <style=cIsHealth>+10% speed</style> every minute " +
                "(up to 10 times) until the Teleporter is fully charged.</style>");
            LanguageAPI.Add("KANG_HEATDEATH_STAGE",
                "<style=cWorldEvent>Borrowed Time: {0} minutes before the heat death of this timeline.</style>");
            LanguageAPI.Add("KANG_HEATDEATH_WARNING",
                "<style=cIsHealth>One minute of borrowed time remains.</style>");
            LanguageAPI.Add("KANG_HEATDEATH_EXPIRED",
                "<style=cIsHealth>Borrowed time has run out. Entropy takes hold...</style>");
            LanguageAPI.Add("KANG_HEATDEATH_MAX", "<style=cIsHealth>Entropy is absolute.</style>");
            LanguageAPI.Add("KANG_HEATDEATH_ANCHORED",
                "<style=cIsUtility>The Teleporter anchors this moment. The clock stops.</style>");
            LanguageAPI.Add("KANG_HEATDEATH_ANCHORED_LATE",
                "<style=cIsUtility>The Teleporter anchors this moment. Entropy stops growing.</style>");
        }
    }
}
