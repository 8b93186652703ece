/*
 * Drives the mod's four items, its equipment and two run modifiers through the Arena test world,
 * asserting on health lost, buffs, positions, cooldowns, chat and log lines. Each test spawns Kang
 * and his targets, advances simulated time with Arena.Run and reads state back. The run-modifier
 * tests change the live run and undo their difficulty, artifact and convar changes in finally
 * blocks, so later tests start from a plain run. NoRemains swaps the passive slot so that only the
 * item under test can answer a lethal hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KangMod.TimeItems;
using RoR2;
using UnityEngine;
using Xunit;

namespace KangMod.Tests
{
    /// <summary>Items, the equipment and the run modifiers.</summary>
    public class ItemRunTests
    {
        // He Who Remains would also answer a lethal blow: Strain keeps the items alone.
        static void NoRemains(CharacterBody kang)
            => Array.Find(kang.GetComponents<GenericSkill>(), g => g.skillName == KangPassives.SlotName).SetBaseSkill(KangPassives.StrainDef);

        [Fact]
        public void ItemsAndEquipmentAreListedWithTheirCatalogIndices()
        {
            Game.Start();
            // Startup logs one line listing every def as name=index/…; Last throws if that line
            // was never logged.
            string line = Game.Log.Last(l => l.StartsWith("[KangCheck] items"));
            foreach (var def in new[] { ItemsStolenSecond.Def, ItemsFrozenMoment.Def, ItemsHourglass.Def, ItemsCouncilWrit.Def })
            {
                Assert.NotEqual(ItemIndex.None, def.itemIndex);
                Assert.Contains($"{def.name}={def.itemIndex}/", line);
                // A token that comes back unchanged from the lookup has no language string
                // registered.
                Assert.NotEqual(def.nameToken, Language.GetString(def.nameToken));
            }
            // The equipment is matched by its index alone, without the trailing slash the items
            // carry.
            Assert.Contains($"KangTimelinePruner={EquipTimelinePruner.Def.equipmentIndex}", line);
        }

        [Fact]
        public void FrozenMomentFreezesAndReplaysPartOfTheDamage()
        {
            CharacterBody kang = Arena.Kang();
            kang.inventory.GiveItem(ItemsFrozenMoment.Def, 2);
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 10));
            // Raising base health needs RecalculateStats and then a refill to the new full health,
            // so the many hits below never kill the golem.
            golem.baseMaxHealth = 100000f;
            golem.RecalculateStats();
            golem.healthComponent.Networkhealth = golem.healthComponent.fullHealth;
            // 5% a proc-1 hit: hit until it freezes.
            for (int i = 0; i < 400 && !golem.HasBuff(ItemsFrozenMoment.Buff); i++) Arena.Hit(golem, kang, 1f);
            // At 5% a hit, 400 tries leave only a tiny chance of never freezing.
            Assert.True(golem.HasBuff(ItemsFrozenMoment.Buff));
            // The stun is checked a little after the buff lands, hence the short run first.
            Arena.Run(0.05f);
            Assert.IsType<StunState>(EntityStateMachine.FindByCustomName(golem.gameObject, "Body").state);
            // A baseline, so only damage from here on is counted.
            float before = Arena.Lost(golem);
            Arena.Hit(golem, kang, 100f, 0f);
            // Runs past the freeze's end so the damage stored while frozen is replayed.
            Arena.Run(ItemsFrozenMoment.Duration + 0.2f);
            Assert.False(golem.HasBuff(ItemsFrozenMoment.Buff));
            // Two stacks replay 40% + 20% of the 100 taken while frozen.
            Assert.Equal(100f + 60f, Arena.Lost(golem) - before, 0.5f);
        }

        [Fact]
        public void HourglassRewindsALethalBlowThenRestsByStack()
        {
            CharacterBody kang = Arena.Kang();
            NoRemains(kang);
            kang.inventory.GiveItem(ItemsHourglass.Def, 1);
            // Half a second of standing lets the hourglass start recording before Kang moves.
            Arena.Run(0.5f);
            Vector3 start = kang.footPosition;
            // Walking forward for 2 s moves Kang off his start, so a rewind back near it can be
            // measured.
            Input.HostPress(KeyCode.W); Arena.Run(2f); Input.HostRelease(KeyCode.W);
            // Health drops to 30% only after the walk, so full health is still the best value
            // inside the last 4 s.
            kang.healthComponent.Networkhealth = kang.healthComponent.fullHealth * 0.3f;
            // The slow is there to show that the rewind clears debuffs.
            kang.AddTimedBuff(RoR2Content.Buffs.Slow80, 10f);
            Arena.Run(0.2f);
            // Five times full combined health with BypassOneShotProtection is lethal even from
            // full health.
            Arena.Hit(kang, null, kang.healthComponent.fullCombinedHealth * 5f, 0f, DamageType.BypassOneShotProtection);
            Arena.Run(0.1f);
            Assert.True(kang.healthComponent.alive);
            // The best health of the last 4 s was full.
            Assert.Equal(kang.healthComponent.fullHealth, kang.healthComponent.health, 1f);
            // After the rewind Kang is briefly invincible, has lost the slow, stands within 3 m of
            // where the walk began and carries the hourglass cooldown.
            Assert.True(kang.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.False(kang.HasBuff(RoR2Content.Buffs.Slow80));
            Assert.True(Vector3.Distance(start, kang.footPosition) < 3f, $"at {kang.footPosition}");
            Assert.True(kang.HasBuff(ItemsHourglass.Cooldown));
            // The cooldown shrinks with stacks: 120 s at one stack, 90 s at two.
            Assert.Equal(120f, ItemsHourglass.CooldownFor(1));
            Assert.Equal(90f, ItemsHourglass.CooldownFor(2));
            // Resting: the next lethal blow kills.
            Arena.Run(1.5f);
            Arena.Hit(kang, null, kang.healthComponent.fullCombinedHealth * 5f, 0f, DamageType.BypassOneShotProtection);
            // 1.5 s later the cooldown buff is still up, so this second lethal hit goes through.
            Assert.False(kang.healthComponent.alive);

            // Low for the whole 4 s: it still restores at least half.
            kang = Arena.Kang();
            NoRemains(kang);
            kang.inventory.GiveItem(ItemsHourglass.Def, 1);
            // Held at 20% for 4.5 s, longer than the 4 s window, the best recorded health is 20%,
            // so the restore floor decides the result, checked to within 2 health.
            kang.healthComponent.Networkhealth = kang.healthComponent.fullHealth * 0.2f;
            Arena.Run(4.5f);
            Arena.Hit(kang, null, kang.healthComponent.fullCombinedHealth * 5f, 0f, DamageType.BypassOneShotProtection);
            Arena.Run(0.1f);
            Assert.True(kang.healthComponent.alive);
            Assert.Equal(kang.healthComponent.fullHealth * ItemsHourglass.MinRestoreFraction, kang.healthComponent.health, 2f);
        }

        [Fact]
        public void CouncilsWritRaisesGhostsUpToTheCap()
        {
            CharacterBody kang = Arena.Kang();
            kang.inventory.GiveItem(ItemsCouncilWrit.Def, 1);
            var lemurians = new List<CharacterBody>();
            // 80 lemurians in rows of ten: x is i % 10 and z is 20 + i / 10, so i = 23 stands at
            // (3, 0, 22); far more kills than the cap allows ghosts.
            for (int i = 0; i < 80; i++)
                lemurians.Add(Arena.Monster("LemurianMaster", new Vector3(i % 10, 0, 20 + i / 10), false));
            Arena.Run(2.05f);
            foreach (CharacterBody lemurian in lemurians) Arena.Hit(lemurian, kang, 100000f);
            Arena.Run(0.1f);
            // One Burden stack per ghost, so the buff count must equal the cap for one stack.
            Assert.Equal(ItemsCouncilWrit.CapFor(1), kang.GetBuffCount(ItemsCouncilWrit.Burden));
            List<CharacterBody> ghosts = CharacterBody.readOnlyInstancesList.Where(b => b && b.IsGhost()).ToList();
            Assert.Equal(ItemsCouncilWrit.CapFor(1), ghosts.Count);
            // Ghosts fight on Kang's team, not the monsters'.
            Assert.All(ghosts, g => Assert.Equal(TeamIndex.Player, g.teamComponent.teamIndex));
            // The cap grows with stacks: CapFor(2) is 6.
            Assert.Equal(6, ItemsCouncilWrit.CapFor(2));
            // Ghosts and their burden last 12 s a stack.
            Arena.Run(ItemsCouncilWrit.DurationPerStack + 1f);
            // With one stack, 12 s plus a one-second margin clears every Burden stack.
            Assert.Equal(0, kang.GetBuffCount(ItemsCouncilWrit.Burden));
        }

        [Fact]
        public void TimelinePrunerHitsEveryEnemyWithin35Metres()
        {
            CharacterBody kang = Arena.Kang();
            kang.inventory.SetEquipmentIndex(EquipTimelinePruner.Def.equipmentIndex);
            // Crit is zeroed so the hit deals exactly damage × DamageCoefficient, which the near
            // check below relies on.
            kang.baseCrit = 0f;
            kang.RecalculateStats();
            CharacterBody near = Arena.Enemy("GolemBody", new Vector3(20, 0, 10));
            // far stands 50 m out along z, beyond the 35 m radius, so it must lose nothing.
            CharacterBody far = Arena.Enemy("GolemBody", new Vector3(0, 0, 50));
            // Left at 15% by the hit: a non-boss is erased, a boss is not.
            CharacterBody weak = Arena.Enemy("GolemBody", new Vector3(-20, 0, 10));
            CharacterBody boss = Arena.Enemy("GolemBody", new Vector3(0, 0, 20));
            boss.isBoss = true;
            foreach (CharacterBody b in new[] { weak, boss })
                b.healthComponent.Networkhealth = b.healthComponent.fullHealth * 0.15f + kang.damage * EquipTimelinePruner.DamageCoefficient;
            // Q fires the equipment; the key is released after one short step.
            Input.HostPress(KeyCode.Q); Arena.Run(0.05f); Input.HostRelease(KeyCode.Q);
            Arena.Run(0.2f);
            Assert.Equal(kang.damage * EquipTimelinePruner.DamageCoefficient, Arena.Lost(near), 0.5f);
            Assert.Equal(0f, Arena.Lost(far));
            // The erased golem may already be destroyed, so a destroyed object counts as well as a
            // dead one.
            Assert.True(!weak || !weak.healthComponent.alive);
            Assert.Equal(boss.healthComponent.fullHealth * 0.15f, boss.healthComponent.health, 0.5f);
            // About 0.25 s after use, the remaining cooldown must lie between 40 and 45 s.
            Assert.InRange(kang.equipmentSlot.cooldownTimer, 40f, 45f);
        }

        [Fact]
        public void HeatDeathSlowsEnemiesThenEntropyUntilTheTeleporterCharges()
        {
            Arena.EndRun();
            Arena.Kang();
            RoR2.Run run = RoR2.Run.instance;
            DifficultyIndex previous = run.selectedDifficulty;
            // The difficulty is set on the live run, and AdvanceStage below starts a stage under
            // it.
            run.selectedDifficulty = RunModsHeatDeath.Index;
            try
            {
                run.AdvanceStage("golemplains");
                Arena.Run(0.2f);
                CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 20));
                // Heat Death scales enemy move speed by 0.85 and attack speed by 0.9.
                Assert.Equal(golem.baseMoveSpeed * 0.85f, golem.moveSpeed, 0.01f);
                Assert.Equal(golem.baseAttackSpeed * 0.9f, golem.attackSpeed, 0.01f);
                // Players see the minutes left and the Entropy stacks on their HUD.
                Assert.Equal(BuffDef.Flags.None, (RunModsHeatDeath.BorrowedTimeBuff.flags | RunModsHeatDeath.EntropyBuff.flags) & BuffDef.Flags.HideInHud);
                // Five minutes of borrowed time, then one Entropy stack a minute.
                Arena.Run(296f);
                // About 296 s into the stage, still within the five minutes: no Entropy yet.
                Assert.Equal(0, golem.GetBuffCount(RunModsHeatDeath.EntropyBuff));
                Arena.Run(65f);
                // About 361 s in, stacks have landed at 300 s and 360 s, giving two.
                Assert.Equal(2, golem.GetBuffCount(RunModsHeatDeath.EntropyBuff));
                // With two stacks the move-speed scale becomes 0.85 × 1.2 of base.
                Assert.Equal(golem.baseMoveSpeed * (0.85f * 1.2f), golem.moveSpeed, 0.05f);
                // A charged teleporter stops the clock.
                TeleporterInteraction.instance.HostCharge(1f);
                // 130 s would add two more stacks if the clock were still running; the count stays
                // at two.
                Arena.Run(130f);
                Assert.Equal(2, golem.GetBuffCount(RunModsHeatDeath.EntropyBuff));
            }
            finally
            {
                // The old difficulty is restored and the run ended even if an assert failed.
                run.selectedDifficulty = previous;
                Arena.EndRun();
            }
        }

        [Fact]
        public void SacredTimelineBranchesIntoDeeperVariantsUpToThree()
        {
            Arena.EndRun();
            Arena.Kang();
            RoR2.Run run = RoR2.Run.instance;
            RunArtifactManager.instance.SetArtifactEnabledServer(RunModsSacredTimeline.Artifact, true);
            try
            {
                run.AdvanceStage("golemplains");
                // Four branches: depth 4 is clamped to 3, so the fourth message repeats the
                // third-variant text.
                for (int depth = 1; depth <= 4; depth++)
                {
                    Arena.Run(0.2f);
                    TeleporterInteraction.instance.HostCharge(1f);
                    Arena.Run(0.2f);
                    // The branch is found by its name token and used through the host player's own
                    // Interactor.
                    PurchaseInteraction branch = UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>()
                        .First(p => p.displayNameToken == "KANG_SACRED_BRANCH_NAME");
                    branch.OnInteractionBegin(PlayerCharacterMasterController.instances[0].master.GetBody().GetComponent<Interactor>());
                    run.AdvanceStage("golemplains");
                    Arena.Run(0.2f);
                    // The message takes the clamped depth and depth + 2; depth 4 gives "3" and
                    // "5".
                    string begin = Language.GetStringFormatted("KANG_SACRED_VARIANT_BEGIN", Math.Min(depth, 3).ToString(), (2 + Math.Min(depth, 3)).ToString());
                    // The newest chat line sharing the message's first eight characters must be
                    // exactly this message.
                    Assert.Equal(begin, Chat.readOnlyLog.Last(l => l.StartsWith(begin.Substring(0, 8))));
                }
                // An Incursion wave comes (its director needs combat on); repelling it drops rewards.
                RoR2.Console.instance.FindConVar("director_combat_disable").SetString("0");
                // Kang must live to be the wave's target.
                PlayerCharacterMasterController.instances[0].master.GetBody().healthComponent.godMode = true;
                int drops = 0;
                // Counts every droplet that lands on the host once the wave is beaten.
                PickupDropletController.HostOnDropletLanded += (p, at) => drops++;
                // 50 s lets the Incursion director send its wave.
                Arena.Run(50f);
                List<CharacterMaster> wave = CharacterMaster.readOnlyInstancesList.Where(m => m && m.teamIndex == TeamIndex.Monster && m.GetBody()).ToList();
                Assert.NotEmpty(wave);
                // 1e6 damage from Kang kills every monster in the wave.
                foreach (CharacterMaster m in wave) Arena.Hit(m.GetBody(), PlayerCharacterMasterController.instances[0].master.GetBody(), 1e6f);
                Arena.Run(10f);
                Assert.True(drops > 0);
            }
            finally
            {
                // Combat is switched back off and the artifact disabled before the run ends,
                // whatever the result.
                RoR2.Console.instance.FindConVar("director_combat_disable").SetString("1");
                RunArtifactManager.instance.SetArtifactEnabledServer(RunModsSacredTimeline.Artifact, false);
                Arena.EndRun();
            }
        }
    }
}
