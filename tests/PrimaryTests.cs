/*
 * Tests the primary skills, plus Decree and Descent, by spawning Kang and golem targets through
 * Arena, aiming, pressing skill slots and advancing simulated time. Each test then checks the
 * health the target lost and whether it carries the Conquered buff. Every test builds its own Kang
 * and targets from scratch. Damage bounds are written as multiples of kang.damage, so they follow
 * Kang's stats rather than fixed numbers.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace KangMod.Tests
{
    /// <summary>The primaries, Conqueror's Decree and Conqueror's Descent.</summary>
    public class PrimaryTests
    {
        [Fact]
        public void QuantumVolleyHitsAndFourthVolleyConquers()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 0, "KangQuantumVolley");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 12));
            Arena.Aim(kang, golem);
            // Three volleys half a second apart must already hurt the golem but leave it unmarked,
            // which pins the mark to the fourth volley.
            for (int i = 0; i < 3; i++) { Arena.Press(0); Arena.Run(0.5f); }
            Assert.True(Arena.Lost(golem) > 0f);
            Assert.False(golem.HasBuff(AltVolley.Conquered));
            Arena.Press(0);
            Arena.Run(0.5f);
            Assert.True(golem.HasBuff(AltVolley.Conquered));
            // The mark lasts 6 s.
            Arena.Run(6.2f);
            // The 0.2 s past the 6 s mark gives the timed buff room to expire on a frame boundary.
            Assert.False(golem.HasBuff(AltVolley.Conquered));
        }

        [Fact]
        public void EchoShotEchoesOneSecondLater()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 0, "KangEchoShot");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 12));
            Arena.Aim(kang, golem);
            Arena.Press(0);
            Arena.Run(0.4f);
            // This is read at 0.4 s, before the echo a second after the shot can land, so it holds
            // the shot alone.
            float shot = Arena.Lost(golem);
            Arena.Run(1.0f);
            // The echo is isolated by subtracting the shot's loss from the total after another
            // second.
            float echo = Arena.Lost(golem) - shot;
            // The shot and the echo are checked against separate bands, each a multiple of
            // kang.damage.
            Assert.InRange(shot, kang.damage * 1.9f, kang.damage * 4.1f);
            Assert.InRange(echo, kang.damage * 0.75f, kang.damage * 1.65f);
        }

        [Fact]
        public void BeamRampsToConqueredAndResetsOnANewTarget()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 0, "KangBeam");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 12));
            CharacterBody other = Arena.Enemy("GolemBody", new Vector3(12, 0, 0));
            Arena.Aim(kang, golem);
            Input.HostPress(KeyCode.Mouse0);
            // Holding the beam for 2.6 s on one target is expected to ramp it all the way to
            // Conquered.
            Arena.Run(2.6f);
            Assert.True(golem.HasBuff(AltVolley.Conquered));
            // Full ramp: a tick deals 0.55 x 2.2 of damage; a new target starts again at 0.55.
            Arena.Aim(kang, other);
            // In 0.15 s on the new target, a reset ramp lands about 0.55x, inside the 0.5x to
            // 1.15x band. A carried-over full-ramp tick of 0.55 x 2.2 = 1.21x would exceed the
            // upper bound.
            Arena.Run(0.15f);
            float first = Arena.Lost(other);
            Input.HostRelease(KeyCode.Mouse0);
            Assert.InRange(first, kang.damage * 0.5f, kang.damage * 1.15f);
            // A fresh target must start without the mark, even though the previous one was
            // conquered.
            Assert.False(other.HasBuff(AltVolley.Conquered));
        }

        [Fact]
        public void AlreadyWrittenMarksWhatTheAimCrossesThenStrikesEach()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 0, "KangWritten");
            CharacterBody left = Arena.Enemy("GolemBody", new Vector3(-4f, 0, 14));
            CharacterBody right = Arena.Enemy("GolemBody", new Vector3(4f, 0, 14));
            // During a single held press the aim sweeps from the left golem to the right one, so
            // both should be crossed and marked.
            Arena.Aim(kang, left);
            Input.HostPress(KeyCode.Mouse0);
            Arena.Run(0.3f);
            Arena.Aim(kang, right);
            Arena.Run(0.3f);
            Input.HostRelease(KeyCode.Mouse0);
            // The strikes come after release, so the test waits 1.5 s before reading the damage.
            Arena.Run(1.5f);
            // The failure message prints both losses, so it is clear which golem went untouched.
            Assert.True(Arena.Lost(left) > 0f && Arena.Lost(right) > 0f, $"left {Arena.Lost(left)} right {Arena.Lost(right)}");
        }

        [Fact]
        public void AlreadyWrittenIsAlwaysCriticalOnConquered()
        {
            // The same hold paints the same number of marks; Kang's own crit chance is off.
            float Strike(bool conquered)
            {
                CharacterBody kang = Arena.Kang();
                Arena.Equip(kang, 0, "KangWritten");
                // With base crit at zero, any crit on a conquered target can only come from the
                // skill itself.
                kang.baseCrit = 0f;
                kang.RecalculateStats();
                CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 14));
                // A 10 s Conquered buff outlasts the roughly 1.8 s of pressing and waiting inside
                // Strike.
                if (conquered) golem.AddTimedBuff(AltVolley.Conquered, 10f);
                Arena.Aim(kang, golem);
                Arena.Press(0, 0.3f);
                Arena.Run(1.5f);
                return Arena.Lost(golem);
            }
            float plain = Strike(false), crit = Strike(true);
            Assert.True(plain > 0f);
            // A crit doubles damage, so the conquered run must come to exactly twice the plain
            // run, within 0.01.
            Assert.Equal(plain * 2f, crit, 0.01f);
        }

        [Fact]
        public void DecreeMarksThenMissilesConquer()
        {
            CharacterBody kang = Arena.Kang();
            // Decree is equipped on slot 2 for this test.
            Arena.Equip(kang, 2, "KangDecree");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 15));
            Arena.Aim(kang, golem);
            Arena.Press(2, 1.2f);
            Arena.Run(3f);
            // The missiles must deal at least 3.9x Kang's damage within the 3 s wait.
            Assert.True(Arena.Lost(golem) >= kang.damage * 3.9f, $"lost {Arena.Lost(golem)}");
            Assert.True(golem.HasBuff(AltVolley.Conquered));
        }

        [Fact]
        public void DescentOnTheGroundSlamsLaunchesAndConquers()
        {
            CharacterBody kang = Arena.Kang();
            Arena.Equip(kang, 1, "KangDescent");
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 3));
            Arena.Aim(kang, golem);
            // Read on the ground: airborne, Dominion adds 30%.
            float damage = kang.damage;
            Arena.Press(1);
            float top = 0f;
            // Half a second passes in 1/60 s steps while Kang's highest foot position is tracked.
            // The launch must lift him more than 1 m.
            for (int i = 0; i < 30; i++) { Arena.Run(1f / 60f); top = Mathf.Max(top, kang.footPosition.y); }
            Assert.True(Arena.Lost(golem) >= damage * 2.9f, $"lost {Arena.Lost(golem)}");
            Assert.True(golem.HasBuff(AltVolley.Conquered));
            Assert.True(top > 1f, $"top {top}");
        }
    }
}
