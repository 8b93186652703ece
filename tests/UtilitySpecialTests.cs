/*
 * Tests the utility and special skills, plus the TimeHistory component. Each test equips a skill
 * on slot 2 or 3 through Arena, fires it, and checks movement, barrier, body states, damage or
 * deployed minions. Deployed collects the bodies of Kang's live deployables in one slot, so the
 * summon tests can count and inspect them. BodyState reads the "Body" state machine, so freeze
 * effects are checked by state type.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace KangMod.Tests
{
    /// <summary>Utilities and specials, Rewind and the time history.</summary>
    public class UtilitySpecialTests
    {
        static EntityState BodyState(CharacterBody b) => EntityStateMachine.FindByCustomName(b.gameObject, "Body").state;

        static List<CharacterBody> Deployed(CharacterBody kang, DeployableSlot slot)
        {
            var bodies = new List<CharacterBody>();
            // The truthiness check skips entries whose deployable object has been destroyed.
            foreach (DeployableInfo info in kang.master.GetDeployables())
                if (info.slot == slot && info.deployable)
                    bodies.Add(info.deployable.GetComponent<CharacterMaster>().GetBody());
            return bodies;
        }

        [Fact]
        public void TimeDoorBlinks25MetresWithTwoCharges()
        {
            CharacterBody kang = Arena.Kang();
            GenericSkill utility = Arena.Equip(kang, 2, "KangTimeDoor");
            Assert.Equal(2, utility.maxStock);
            // The aim point is 50 m ahead, beyond the blink range, so the full distance is used.
            // The accepted band is 22 to 27 m.
            Arena.Aim(kang, new Vector3(0, 1, 50));
            Vector3 start = kang.footPosition;
            Arena.Press(2);
            Arena.Run(0.4f);
            Assert.InRange(Vector3.Distance(start, kang.footPosition), 22f, 27f);
            Assert.Equal(1, utility.stock);
        }

        [Fact]
        public void QuantumBulwarkShieldsAndShoves()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 2, "KangQuantumBulwark");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 4));
            Arena.Aim(kang, golem);
            Arena.Press(2);
            Arena.Run(0.3f);
            // The barrier must be at least a quarter of full combined health.
            Assert.True(kang.healthComponent.barrier >= kang.healthComponent.fullCombinedHealth * 0.25f, $"barrier {kang.healthComponent.barrier}");
            Assert.True(Arena.Lost(golem) >= kang.damage * 1.9f, $"lost {Arena.Lost(golem)}");
            // The golem started at z = 4, so being past 4.5 shows it was shoved away from Kang.
            Assert.True(golem.footPosition.z > 4.5f, $"golem at {golem.footPosition}");
        }

        [Fact]
        public void RewindReturnsKangToWhereHeStood()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 2, "KangRewind");
            Vector3 start = kang.footPosition;
            Input.HostPress(KeyCode.W);
            Arena.Run(2f);
            Input.HostRelease(KeyCode.W);
            // A short pause after releasing W comes before the walked distance is measured.
            Arena.Run(0.2f);
            float away = Vector3.Distance(start, kang.footPosition);
            Assert.True(away > 5f, $"walked {away}");
            Arena.Press(2);
            Arena.Run(0.4f);
            // Kang only has to end at least 3 m closer to the start than where he stopped, not
            // exactly on it. The message dumps his state and skill for diagnosis.
            Assert.True(Vector3.Distance(start, kang.footPosition) < away - 3f, $"at {kang.footPosition} away {away} start {start} state {BodyState(kang)} stock {kang.skillLocator.utility.stock} def {kang.skillLocator.utility.skillDef.skillName}");
        }

        [Fact]
        public void TimeHistoryKeepsTheOldestPointOfTheLastThreeSeconds()
        {
            CharacterBody kang = Arena.Kang();
            // Regen is zeroed so health stays at the 50 set below, and the recorded value can be
            // compared exactly.
            kang.baseRegen = 0f;
            kang.levelRegen = 0f;
            kang.RecalculateStats();
            TimeHistory history = kang.GetComponent<TimeHistory>();
            // Even at spawn the history already holds an entry, at full health.
            Assert.True(history.TryGetOldest(out _, out float full));
            Assert.Equal(kang.healthComponent.fullHealth, full);
            kang.healthComponent.Networkhealth = 50f;
            Input.HostPress(KeyCode.W);
            // Five seconds of walking is longer than the three-second window, so the oldest entry
            // must come from after health was set to 50.
            Arena.Run(5f);
            Input.HostRelease(KeyCode.W);
            // After five seconds of walking the oldest entry is about three seconds back.
            Assert.True(history.TryGetOldest(out Vector3 foot, out float health));
            Assert.Equal(50f, health);
            float back = Vector3.Distance(foot, kang.footPosition);
            // At a steady walk, three seconds back is 3 x moveSpeed. The accepted band is 2.7x to
            // 3.1x.
            Assert.InRange(back, kang.moveSpeed * 2.7f, kang.moveSpeed * 3.1f);
        }

        [Fact]
        public void EndOfTimeFreezesEnemiesAndRepeatsDamage()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 3, "KangEndOfTime");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 10));
            Arena.Aim(kang, golem);
            Arena.Press(3);
            Arena.RunUntil(() => BodyState(golem) is EndOfTimeFrozenState, 1.5f);
            Assert.IsType<EndOfTimeFrozenState>(BodyState(golem));
            float before = Arena.Lost(golem);
            // With procCoefficient 0, only this 100 and its repeat count toward the loss.
            golem.healthComponent.TakeDamage(new DamageInfo { damage = 100f, attacker = kang.gameObject, position = golem.corePosition, procCoefficient = 0f });
            Arena.Run(4.5f);
            Assert.IsNotType<EndOfTimeFrozenState>(BodyState(golem));
            // The 100 plus a repeat of 25 gives 125 lost, checked as 124 to 126.
            Assert.InRange(Arena.Lost(golem) - before, 124f, 126f);
        }

        [Fact]
        public void CouncilSummonsThreeVariantsWithKangsItems()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 3, "KangCouncil");
            // The items are given before the press, so the summoned variants are built from this
            // inventory.
            kang.inventory.GiveItem(RoR2Content.Items.Crowbar, 2);
            kang.inventory.GiveItem(RoR2Content.Items.ExtraLife, 1);
            Arena.Press(3);
            Arena.Run(0.5f);
            List<CharacterBody> variants = Deployed(kang, AltCouncil.Slot);
            Assert.Equal(3, variants.Count);
            foreach (CharacterBody v in variants)
            {
                Assert.Equal(2, v.inventory.GetItemCountPermanent(RoR2Content.Items.Crowbar));
                // Crowbars carry over to the variants, but ExtraLife does not.
                Assert.Equal(0, v.inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife));
                Assert.True(AltCouncil.IsCouncilClone(v));
                Assert.False(AltCouncil.CanSummon(v));
                Assert.Equal(kang.damage * AltCouncil.DamageMultiplier, v.damage, 0.01f);
            }
            // Variants cannot summon, while Kang still can.
            Assert.True(AltCouncil.CanSummon(kang));
            // After the lifetime plus one second, no variant may remain deployed.
            Arena.Run(AltCouncil.Lifetime + 1f);
            Assert.Empty(Deployed(kang, AltCouncil.Slot));
        }

        [Fact]
        public void LegionCallsSoldiersThatFireTheRifle()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 3, "KangLegion");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 15));
            Arena.Aim(kang, golem);
            Arena.Press(3);
            Arena.Run(4f);
            List<CharacterBody> soldiers = Deployed(kang, Legion.Slot);
            // The soldier count is checked against both the constant and the literal 3.
            Assert.Equal(Legion.SoldierCount, soldiers.Count);
            Assert.Equal(3, soldiers.Count);
            // Soldier health is a fraction of Kang's base max health.
            Assert.Equal(kang.baseMaxHealth * Legion.HealthFraction, soldiers[0].baseMaxHealth, 0.01f);
            Assert.Equal("KangLegionRifle", soldiers[0].skillLocator.primary.skillDef.skillName);
            Assert.True(Arena.Lost(golem) > 0f);
        }

        [Fact]
        public void VesselLanceBlastsThePointAfterTheWindUp()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 3, "KangVesselLance");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 15));
            // Health is raised to 5000 and refilled so the golem survives the whole blast and all
            // of the damage is counted.
            golem.baseMaxHealth = 5000f;
            golem.RecalculateStats();
            golem.healthComponent.Networkhealth = golem.healthComponent.fullHealth;
            Arena.Aim(kang, golem.footPosition);
            Arena.Press(3);
            Arena.Run(0.8f);
            // No damage may land during the 0.8 s wind-up.
            Assert.Equal(0f, Arena.Lost(golem));
            Arena.Run(4f);
            // The total must reach six times the coefficient times Kang's damage.
            Assert.True(Arena.Lost(golem) >= kang.damage * ShipVesselLance.DamageCoefficient * 6f, $"lost {Arena.Lost(golem)}");
        }
    }
}
