/*
 * Tests Kang's two forms and the selectable passives by driving the arena through simulated key
 * presses, forced skill slots and direct hits. Each test reads a value before acting, such as move
 * speed, damage, attack speed, a lost-health total or a shot counter, and compares it with the
 * value after a swap, hit or skill use. Swap holds the form key for one short step and then lets
 * 0.5 s pass so the form change can settle. Passives are chosen by replacing the base skill of the
 * slot named KangPassives.SlotName.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace KangMod.Tests
{
    /// <summary>The forms and the passives.</summary>
    public class FormPassiveTests
    {
        /// <summary>
        /// Returns the current state of the machine with that custom name. A missing machine makes
        /// FindByCustomName give nothing, and reading state on it throws.
        /// </summary>
        static EntityState State(CharacterBody b, string machine) => EntityStateMachine.FindByCustomName(b.gameObject, machine).state;

        static void Swap()
        {
            Input.HostPress(KangForms.SwapKey);
            Arena.Run(0.05f);
            Input.HostRelease(KangForms.SwapKey);
            Arena.Run(0.5f);
        }

        /// <summary>
        /// Array.Find yields null when no slot has that name, so Choose would then fail on
        /// SetBaseSkill.
        /// </summary>
        static GenericSkill PassiveSlot(CharacterBody kang)
            => Array.Find(kang.GetComponents<GenericSkill>(), g => g.skillName == KangPassives.SlotName);

        static void Choose(CharacterBody kang, SkillDef passive) => PassiveSlot(kang).SetBaseSkill(passive);

        // Five times full health past one-shot protection.
        static void Lethal(CharacterBody victim)
            => Arena.Hit(victim, null, victim.healthComponent.fullCombinedHealth * 5f, 0f, DamageType.BypassOneShotProtection);

        [Fact]
        public void ChangeTheScriptSwapsFormsAndBack()
        {
            CharacterBody kang = Arena.Kang();
            SkillLocator sl = kang.skillLocator;
            // The Conqueror skill defs, move speed and damage are captured before any swap, so the
            // later checks compare restored values against these originals and not against buffed
            // ones.
            SkillDef primary = sl.primary.skillDef, secondary = sl.secondary.skillDef, utility = sl.utility.skillDef;
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 5));
            float speed = kang.moveSpeed;
            Assert.IsType<ConquerorForm>(State(kang, KangForms.MachineName));
            // The swap button sits on the HUD.
            Assert.Contains(HUD.readOnlyInstanceList, h => h.GetComponent<KangSwapHud>());

            Swap();
            Assert.IsType<RemainsForm>(State(kang, KangForms.MachineName));
            Assert.True(KangForms.IsRemains(kang));
            Assert.True(golem.HasBuff(RoR2Content.Buffs.Slow80));
            for (int i = 0; i < 4; i++)
                Assert.Equal(KangForms.RemainsRow(kang, i).baseSkill, Arena.Slot(kang, i).skillDef);
            Assert.Equal(speed * (1f + KangForms.RemainsMoveSpeed), kang.moveSpeed, 0.01f);

            // The second jump blinks up to 7 m.
            Input.HostPress(KeyCode.Space); Arena.Run(0.05f); Input.HostRelease(KeyCode.Space);
            // The height is read 0.2 s after the first jump. Being above 0.5 shows the body is
            // airborne, so the next Space press is the mid-air jump that blinks.
            Arena.Run(0.2f);
            float y = kang.footPosition.y;
            Vector3 before = kang.footPosition;
            Input.HostPress(KeyCode.W); Input.HostPress(KeyCode.Space); Arena.Run(0.05f); Input.HostRelease(KeyCode.Space);
            Input.HostRelease(KeyCode.W);
            Assert.True(y > 0.5f && Vector3.Distance(before, kang.footPosition) > 5f, $"jump y {y} blink {Vector3.Distance(before, kang.footPosition)}");
            Arena.Run(2f);

            // Back to the Conqueror after the cooldown: the blast, the launch and Dominion.
            TeleportHelper.TeleportBody(kang, golem.footPosition + new Vector3(0, 0, -3), false);
            Arena.Run(4f);
            // Arena.Lost is read as a running total, so the burst is measured as the difference
            // from this baseline. The 0.99 factor in the check allows for float rounding.
            float lostBefore = Arena.Lost(golem);
            float damage = kang.damage;
            Swap();
            Assert.IsType<ConquerorForm>(State(kang, KangForms.MachineName));
            Assert.Equal(primary, sl.primary.skillDef);
            Assert.Equal(secondary, sl.secondary.skillDef);
            Assert.Equal(utility, sl.utility.skillDef);
            Assert.True(Arena.Lost(golem) - lostBefore >= damage * KangForms.ConquerorBurstDamage * 0.99f, $"burst {Arena.Lost(golem) - lostBefore}");
            Assert.True(kang.footPosition.y > 1f);
            Assert.True(kang.HasBuff(KangForms.Dominion));
            Assert.Equal(damage * (1f + KangForms.DominionDamage), kang.damage, 0.01f);
        }

        [Fact]
        public void SwapWaitsForItsCooldown()
        {
            CharacterBody kang = Arena.Kang();
            Swap();
            Assert.True(KangForms.IsRemains(kang));
            // This second press comes within the cooldown and must be ignored. Each Swap already
            // spends 0.55 s, so running SwapCooldown more makes the third press arrive after the
            // cooldown has ended.
            Swap();
            Assert.True(KangForms.IsRemains(kang));
            Arena.Run(KangForms.SwapCooldown);
            Swap();
            Assert.False(KangForms.IsRemains(kang));
        }

        [Fact]
        public void HeWhoRemainsUndoesOneLethalHitAStage()
        {
            CharacterBody kang = Arena.Kang();
            Assert.True(KangPassives.IsSelected(kang, KangPassives.Remains));
            Vector3 start = kang.footPosition;
            // Walking for 2 s moves the body away from start. Landing back within 1 m of it after
            // the lethal hit shows the position was rewound.
            Input.HostPress(KeyCode.W); Arena.Run(2f); Input.HostRelease(KeyCode.W);
            Lethal(kang);
            Assert.True(kang.healthComponent.alive);
            // The health of 3 s ago (full), capped at half under V2.
            Assert.Equal(kang.healthComponent.fullHealth * 0.5f, kang.healthComponent.health, 1f);
            Assert.True(kang.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Arena.Run(0.1f);
            Assert.True(Vector3.Distance(start, kang.footPosition) < 1f, $"at {kang.footPosition}");

            // Once a stage: the next lethal hit kills.
            Arena.Run(1.5f);
            Lethal(kang);
            Assert.False(kang.healthComponent.alive);

            // A new stage gives the charge back.
            RoR2.Run.instance.AdvanceStage("golemplains");
            Arena.Run(0.2f);
            // The stage change gives Kang a new body, so it is fetched again from the first
            // player's master.
            CharacterBody next = PlayerCharacterMasterController.instances[0].master.GetBody();
            Lethal(next);
            Assert.True(next.healthComponent.alive);
        }

        [Fact]
        public void TemporalStrainLocksAtSixStacksThenImmunity()
        {
            CharacterBody kang = Arena.Kang();
            Choose(kang, KangPassives.StrainDef);
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 10));
            // With six as the maximum, five hits leave five stacks and no lock. The sixth hit
            // below reaches the maximum and starts the lock after one short step.
            for (int i = 0; i < KangPassives.StrainMaxStacks - 1; i++) Arena.Hit(golem, kang, 1f);
            Assert.Equal(KangPassives.StrainMaxStacks - 1, golem.GetBuffCount(KangPassives.StrainBuff));
            Assert.IsNotType<StrainLockState>(State(golem, "Body"));
            Arena.Hit(golem, kang, 1f);
            Arena.Run(0.05f);
            Assert.IsType<StrainLockState>(State(golem, "Body"));
            Assert.True(golem.HasBuff(KangPassives.StrainImmuneBuff));
            Arena.Run(KangPassives.StrainLockDuration + 0.2f);
            Assert.IsNotType<StrainLockState>(State(golem, "Body"));
            // Immune: hits add no Strain until the immunity ends.
            Arena.Hit(golem, kang, 1f);
            // Zero stacks here shows both that immunity blocks new Strain and that reaching the
            // lock cleared the earlier stacks.
            Assert.Equal(0, golem.GetBuffCount(KangPassives.StrainBuff));
            Arena.Run(KangPassives.StrainImmuneDuration);
            Arena.Hit(golem, kang, 1f);
            Assert.Equal(1, golem.GetBuffCount(KangPassives.StrainBuff));
        }

        [Fact]
        public void DynastyCountsLivingVariants()
        {
            CharacterBody kang = Arena.Kang();
            Choose(kang, KangPassives.DynastyDef);
            float damage = kang.damage;
            Arena.Equip(kang, 3, "KangLegion");
            Arena.Press(3);
            Arena.Run(1f);
            Assert.Equal(Legion.SoldierCount, kang.GetBuffCount(KangPassives.DynastyBuff));
            // The damage bonus is linear in the number of living variants: base damage × (1 +
            // DynastyDamagePerVariant × SoldierCount).
            Assert.Equal(damage * (1f + KangPassives.DynastyDamagePerVariant * Legion.SoldierCount), kang.damage, 0.01f);
        }

        [Fact]
        public void ForeknowledgeRejectsABigHitThenRests()
        {
            CharacterBody kang = Arena.Kang();
            Choose(kang, Foreknowledge.CreatePassiveDef());
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 10));
            Vector3 start = kang.footPosition;
            // The hit is 30% of full combined health, which counts as a big hit here. The same hit
            // is used twice so that only Foreknowledge's rest period separates being rejected from
            // landing.
            float big = kang.healthComponent.fullCombinedHealth * 0.3f;
            Arena.Hit(kang, golem, big);
            Assert.Equal(0f, Arena.Lost(kang), 0.01f);
            Arena.Run(0.2f);
            Assert.True(Vector3.Distance(start, kang.footPosition) > 3f, $"at {kang.footPosition}");
            Arena.Hit(kang, golem, big);
            Assert.True(Arena.Lost(kang) > 0f);
        }

        [Fact]
        public void ForeknowledgeIsForcedOnInRemains()
        {
            CharacterBody kang = Arena.Kang();
            Assert.False(Foreknowledge.IsActive(kang));
            Swap();
            Assert.True(Foreknowledge.IsActive(kang));
        }

        [Fact]
        public void ForeseenRejectsHitsWithAFlinch()
        {
            CharacterBody kang = Arena.Kang();
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 10));
            Swap();
            Assert.Equal("KangForeseen", kang.skillLocator.special.skillDef.skillName);
            // Setting stock to 1 lets the special fire at once, whatever charge it had after the
            // swap.
            kang.skillLocator.special.stock = 1;
            Arena.Press(3);
            Arena.Run(0.3f);
            Assert.True(kang.HasBuff(Foreknowledge.Foreseen));
            // Three hits spaced 1 s apart, all with no health lost, show that Foreseen rejects
            // every hit for its duration and not just the first.
            for (int i = 0; i < 3; i++) { Arena.Hit(kang, golem, 5f); Arena.Run(1f); }
            Assert.Equal(0f, Arena.Lost(kang), 0.01f);
            Arena.Run(Foreknowledge.UltDuration);
            Assert.False(kang.HasBuff(Foreknowledge.Foreseen));
        }

        [Fact]
        public void CoreLinkKillsChargeAttackSpeed()
        {
            CharacterBody kang = Arena.Kang();
            // The loadout's passive row offers all five; Core Link is picked from it.
            SkillFamily.Variant[] row = PassiveSlot(kang).skillFamily.variants;
            Assert.Equal(new[] { KangPassives.Remains, KangPassives.Strain, KangPassives.Dynasty, CoreLink.SkillName, Foreknowledge.SkillName },
                Array.ConvertAll(row, v => v.skillDef.skillName));
            // Index 3 is Core Link because the order of the row was just checked.
            Choose(kang, row[3].skillDef);
            float speed = kang.attackSpeed;
            for (int i = 0; i < 2; i++)
            {
                CharacterBody lemurian = Arena.Enemy("LemurianBody", new Vector3(i * 3, 0, 10));
                // Each hit of 10000 is meant to kill a lemurian, so two kills should give two
                // charge stacks.
                Arena.Hit(lemurian, kang, 10000f);
            }
            Arena.Run(0.1f);
            Assert.Equal(2, kang.GetBuffCount(CoreLink.ChargeBuff));
            Assert.Equal(speed * (1f + 2 * CoreLink.AttackSpeedPerStack), kang.attackSpeed, 0.01f);
            Arena.Run(CoreLink.StackDuration + 0.2f);
            Assert.Equal(0, kang.GetBuffCount(CoreLink.ChargeBuff));
        }

        [Fact]
        public void ConvergenceGhostsRepeatEachSkillUse()
        {
            CharacterBody kang = Arena.Kang();
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 12));
            Swap();
            GenericSkill row = KangForms.RemainsRow(kang, 3);
            row.SetBaseSkill(Array.Find(row.skillFamily.variants, v => v.skillDef.skillName == "KangConvergence").skillDef);
            // SetBaseSkill alone only changes the Remains row. Refresh for slot 3 copies the
            // chosen skill into the live special slot that Arena.Press(3) uses.
            kang.GetComponent<KangFormController>().Refresh(kang.skillLocator, 3);
            kang.skillLocator.special.stock = 1;
            Arena.Press(3);
            Arena.Run(0.5f);
            // ShotsFired is a counter that keeps growing across uses, so the check looks at the
            // increase from this baseline. The primary use should add exactly two shots.
            int shots = Convergence.ShotsFired;
            Arena.Aim(kang, golem);
            Arena.Press(0);
            Arena.Run(1f);
            Assert.Equal(shots + 2, Convergence.ShotsFired);
        }
    }
}
