/*
 * Tests the secondary skills. Each test spawns Kang and a golem through Arena, installs a skill
 * with SetBaseSkill on the secondary slot or with Arena.Equip on slot 1, fires it, and checks
 * damage, buffs, body states, position or stock. BodyState reads the golem's "Body" state machine,
 * so crowd-control effects can be checked by state type. PruneAt sets up one isolated prune, which
 * lets PruneLinesAndRefundRules probe the kill line at several health fractions, with and without
 * Conquered.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace KangMod.Tests
{
    /// <summary>The secondaries, Foregone and Prune.</summary>
    public class SecondaryTests
    {
        static EntityState BodyState(CharacterBody b) => EntityStateMachine.FindByCustomName(b.gameObject, "Body").state;

        [Fact]
        public void ForegoneStepsAsideThenFiresAPruningBolt()
        {
            CharacterBody kang = Arena.Kang();
            GenericSkill secondary = kang.skillLocator.secondary;
            secondary.SetBaseSkill(Foregone.def);
            // Filling the stock first makes the later check for exactly one spent charge exact.
            secondary.stock = secondary.maxStock;
            // Foregone.Charges must match the slot's max stock once the skill is installed.
            Assert.Equal(Foregone.Charges, secondary.maxStock);
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 14));
            Arena.Aim(kang, golem);
            Vector3 start = kang.footPosition;
            // The step follows the move input: forward, so the bolt still meets the golem.
            Input.HostPress(KeyCode.W);
            Arena.Press(1);
            Input.HostRelease(KeyCode.W);
            Arena.Run(0.6f);
            // Only horizontal distance is counted, so any vertical movement from the step stays
            // out of the 5 to 8 m window.
            float moved = Vector3.ProjectOnPlane(kang.footPosition - start, Vector3.up).magnitude;
            Assert.InRange(moved, 5f, 8f);
            // The pruning bolt must deal 4.4x to 9.1x of Kang's damage, yet the golem must survive
            // it.
            Assert.InRange(Arena.Lost(golem), kang.damage * 4.4f, kang.damage * 9.1f);
            Assert.True(golem.healthComponent.alive);
            Assert.Equal(Foregone.Charges - 1, secondary.stock);
        }

        /// <summary>Prune at the golem left at the given health fraction; returns (dead, refunded, tally gained).</summary>
        static (bool dead, bool refunded, bool tallied) PruneAt(float fraction, bool conquered)
        {
            CharacterBody kang = Arena.Kang();
            GenericSkill secondary = kang.skillLocator.secondary;
            secondary.SetBaseSkill(Prune.def);
            secondary.stock = secondary.maxStock;
            // Turning off crit means the bolt deals exactly its coefficient, so the health setup
            // below is accurate.
            kang.baseCrit = 0f;
            kang.RecalculateStats();
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 14));
            if (conquered) golem.AddTimedBuff(AltVolley.Conquered, 10f);
            // The bolt itself takes 450% off first.
            golem.healthComponent.Networkhealth = golem.healthComponent.fullHealth * fraction + kang.damage * Prune.DamageCoefficient;
            // The tally is read before the press, so the result can test for a gain of exactly one
            // stack.
            int tally = kang.GetBuffCount(Prune.tally);
            Arena.Aim(kang, golem);
            Arena.Press(1);
            Arena.Run(0.8f);
            // "!golem" also counts a destroyed Unity object, because Unity makes a destroyed
            // object compare as null. A refund means the stock is back at max.
            return (!golem || !golem.healthComponent.alive, secondary.stock == secondary.maxStock, kang.GetBuffCount(Prune.tally) == tally + 1);
        }

        [Fact]
        public void PruneLinesAndRefundRules()
        {
            // Below 25%: erased, a charge back and a tally stack.
            Assert.Equal((true, true, true), PruneAt(0.2f, false));
            // The prune shows its ring, and the kill adds no generic burst to the bolt's heavy-hit one.
            string[] fx = Object.FindObjectsOfType<EffectComponent>().Select(e => e.name).ToArray();
            // FindObjectsOfType collects every live effect from the prune just run. Exactly one of
            // each name prefix must be present.
            Assert.Equal(1, fx.Count(n => n.StartsWith(KangVfx.Shockwave.name)));
            Assert.Equal(1, fx.Count(n => n.StartsWith(KangVfx.SmallExplosion.name)));
            // Above 25%: the enemy lives and nothing comes back.
            Assert.Equal((false, false, false), PruneAt(0.35f, false));
            // Conquered raises the line to 45%.
            Assert.Equal((true, true, true), PruneAt(0.35f, true));
            // At 0.5 the golem is above the 45% Conquered line, so it survives and nothing is
            // refunded or tallied.
            Assert.Equal((false, false, false), PruneAt(0.5f, true));
            // Bosses are never pruned.
            CharacterBody boss = Arena.Enemy("GolemBody", new Vector3(0, 0, 14));
            boss.isBoss = true;
            // A threshold of zero means no health fraction can ever fall below it.
            Assert.Equal(0f, Prune.ThresholdFor(boss));
        }

        [Fact]
        public void TimeLockLocksTheEnemyAndEchoesDamageTaken()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 1, "KangTimeLock");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 12));
            Arena.Aim(kang, golem);
            Arena.Press(1);
            // This waits up to 2 s for the golem's body machine to enter the lock.
            Arena.RunUntil(() => BodyState(golem) is TimeLockedState, 2f);
            Assert.IsType<TimeLockedState>(BodyState(golem));
            float hit = Arena.Lost(golem);
            Assert.True(hit >= kang.damage * 2.9f, $"orb {hit}");
            // 100 damage taken while locked comes back as 30 more at the end.
            golem.healthComponent.TakeDamage(new DamageInfo { damage = 100f, attacker = kang.gameObject, position = golem.corePosition, procCoefficient = 0f });
            float locked = Arena.Lost(golem);
            // The 2.8 s wait lets the lock run out and release its echo.
            Arena.Run(2.8f);
            Assert.IsNotType<TimeLockedState>(BodyState(golem));
            // The echo of the 100 taken is 30, checked as 29 to 31.
            Assert.InRange(Arena.Lost(golem) - locked, 29f, 31f);
        }

        [Fact]
        public void ChronoShearSnapsWhenTheThreadedEnemyMoves()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 1, "KangChronoShear");
            // With crit off, the tag and the snap each equal their coefficient times kang.damage,
            // within 0.5.
            kang.baseCrit = 0f;
            kang.RecalculateStats();
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 12));
            Arena.Aim(kang, golem);
            Arena.Press(1);
            Arena.Run(0.5f);
            float tag = Arena.Lost(golem);
            Assert.Equal(kang.damage * ChronoShear.TagCoefficient, tag, 0.5f);
            Assert.True(golem.HasBuff(ChronoShear.Thread));
            // Moving the golem 4 m sideways without any action from Kang is what must snap the
            // thread.
            TeleportHelper.TeleportBody(golem, golem.footPosition + new Vector3(4, 0, 0), false);
            Arena.Run(0.5f);
            // The snap is measured as the loss beyond the tag, and the thread buff must then be
            // gone.
            Assert.Equal(kang.damage * ChronoShear.SnapCoefficient, Arena.Lost(golem) - tag, 0.5f);
            Assert.False(golem.HasBuff(ChronoShear.Thread));
        }

        [Fact]
        public void TimeCellAnchorsPullsBackAndHits()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 1, "KangTimeCell");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 12));
            // The anchor is recorded where the golem stands before it is tagged.
            Vector3 anchor = golem.footPosition;
            Arena.Aim(kang, golem);
            Arena.Press(1);
            Arena.Run(0.3f);
            float tag = Arena.Lost(golem);
            Assert.True(tag > 0f);
            // The golem is displaced 6 m. After 1.2 s it must be back within 1 m of the anchor and
            // have lost more health.
            TeleportHelper.TeleportBody(golem, anchor + new Vector3(6, 0, 0), false);
            Arena.Run(1.2f);
            Assert.True(Vector3.Distance(golem.footPosition, anchor) < 1f, $"at {golem.footPosition}");
            Assert.True(Arena.Lost(golem) > tag);
        }

        [Fact]
        public void SingularityPullsThenCollapses()
        {
            // Health the golem lost, in multiples of Kang's damage.
            float Collapse(bool early)
            {
                CharacterBody kang = Arena.Kang();
                Arena.Equip(kang, 1, "KangSingularity");
                kang.baseCrit = 0f;
                kang.RecalculateStats();
                // Thrown at the ground before a golem 20 m away: it sticks there and pulls the golem in.
                CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 20));
                // The aim point is 2 m in front of the golem, on Kang's side.
                Vector3 aim = golem.footPosition + new Vector3(0, 0, -2);
                Arena.Aim(kang, aim);
                Arena.Press(1);
                Arena.Run(1.2f);
                // The well is the single SingularityWell whose projectile owner is this Kang.
                // Single throws if there are none or several.
                Transform well = Object.FindObjectsOfType<SingularityWell>().Single(w => w.GetComponent<ProjectileController>().owner == kang.gameObject).transform;
                // The well must sit within 3 m of the aim point, and the golem within 1.5 m of the
                // well, which shows the golem was pulled in.
                Assert.True(Vector3.Distance(well.position, aim) < 3f && Vector3.Distance(well.position, golem.footPosition) < 1.5f,
                    $"well {well.position} golem {golem.footPosition}");
                if (early) Arena.Press(1);
                Arena.Run(3f);
                return Arena.Lost(golem) / kang.damage;
            }
            float full = Collapse(false);
            // A full collapse must reach at least 90% of the skill's coefficient.
            Assert.True(full >= Singularity.DamageCoefficient * 0.9f, $"full {full}");
            // Pressed again, it collapses early for less.
            float early = Collapse(true);
            Assert.True(early > 0f && early < full, $"early {early} full {full}");
        }

        [Fact]
        public void ShipsBarrageShellsTheMarkAndRefundsWithoutGround()
        {
            CharacterBody kang = Arena.Kang();
            // Equip returns the slot, which is kept for the stock checks below.
            GenericSkill secondary = Arena.Equip(kang, 1, "KangShipBarrage");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 14));
            // Kang aims at the golem's feet, so the ground beneath the golem is the target.
            Arena.Aim(kang, golem.footPosition);
            Arena.Press(1, 0.5f);
            Arena.Run(4f);
            Assert.True(Arena.Lost(golem) >= kang.damage * ShipBarrage.DamageCoefficient, $"lost {Arena.Lost(golem)}");

            // Aimed past the edge of the stage: no ground, no mark, the stock comes back.
            secondary.stock = secondary.maxStock;
            // Kang is moved to x = 990 and then aims 100 m further along x. The test expects no
            // ground there.
            TeleportHelper.TeleportBody(kang, new Vector3(990f, 0f, 0f), false);
            Arena.Run(0.3f);
            Arena.Aim(kang, kang.corePosition + new Vector3(100f, 0f, 0f));
            Arena.Press(1, 0.5f);
            Arena.Run(1f);
            Assert.Equal(secondary.maxStock, secondary.stock);
        }
    }
}
