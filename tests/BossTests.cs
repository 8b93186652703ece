/*
 * Tests the boss by spawning copies of its master from the catalog as a Monster-team character,
 * then stepping the arena and checking entity-state type names, minion counts, health changes and
 * the director card. SpawnBoss decides whether the boss AI picks skills itself. Tests that switch
 * the AI off force one state with SetInterruptState at Death priority, so nothing else can take
 * its place. Two tests re-run KangBalance.Init or change a config entry and undo it in finally, so
 * later tests see the V2 preset and the force flag off.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace KangMod.Tests
{
    /// <summary>The Kang Variant boss and its Pruned Variants.</summary>
    public class BossTests
    {
        /// <summary>
        /// The team is set before SpawnBody so the new body starts on the Monster team. With ai
        /// false the boss stays idle unless a test forces a state on it.
        /// </summary>
        static CharacterMaster SpawnBoss(Vector3 at, bool ai)
        {
            GameObject go = Object.Instantiate(MasterCatalog.FindMasterPrefab("KangVariantBossMaster"));
            CharacterMaster master = go.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            go.GetComponent<BaseAI>().enabled = ai;
            master.SpawnBody(at, Quaternion.identity);
            return master;
        }

        /// <summary>
        /// Matches by prefix because Unity names an instantiated copy after its prefab with a
        /// suffix. Masters without a body are dropped, so minions whose body is gone no longer
        /// count.
        /// </summary>
        static List<CharacterMaster> Minions() => CharacterMaster.readOnlyInstancesList
            .Where(m => m && m.name.StartsWith("KangVariantMinionMaster") && m.GetBody()).ToList();

        /// <summary>
        /// Deals exactly the gap between current health and the target fraction, with BypassArmor
        /// so armour does not shrink it. For example, fullHealth 1000 and health 1000 with
        /// toFraction 0.8 gives 200 damage, leaving 800. It assumes health is still above the
        /// target.
        /// </summary>
        static void Hurt(CharacterBody body, float toFraction)
        {
            HealthComponent hc = body.healthComponent;
            hc.TakeDamage(new DamageInfo { damage = hc.health - hc.fullHealth * toFraction, position = body.corePosition, damageType = DamageType.BypassArmor });
        }

        [Fact]
        public void KangVariantUsesEachSkillAsItsDriversAllow()
        {
            CharacterBody kang = Arena.Kang();
            kang.healthComponent.godMode = true;
            CharacterMaster boss = SpawnBoss(new Vector3(0, 0, 25), true);
            CharacterBody body = boss.GetBody();
            Assert.True(body.isChampion);
            var seen = new HashSet<string>();
            // Records the state type of every state machine after each 1/60 s step. The set
            // therefore keeps even states that last one frame, and the later Contains checks pass
            // if the state was ever entered. Stops early once the body is destroyed.
            void Watch(float seconds)
            {
                for (float t = 0; t < seconds; t += 1f / 60f)
                {
                    Arena.Run(1f / 60f);
                    if (!body) return;
                    foreach (EntityStateMachine m in body.GetComponents<EntityStateMachine>())
                        if (m.state != null) seen.Add(m.state.GetType().Name);
                }
            }
            // At range: the barrage.
            Watch(4f);
            Assert.Contains("BossBarrage", seen);
            // Below 85%: two Pruned Variants.
            Hurt(body, 0.8f);
            Watch(3f);
            Assert.Contains("BossSummon", seen);
            Assert.Equal(2, Minions().Count);
            Assert.Equal(380f, Minions()[0].GetBody().baseMaxHealth);
            // Close: the rupture.
            TeleportHelper.TeleportBody(body, kang.footPosition + new Vector3(0, 0, 6), false);
            Watch(4f);
            Assert.Contains("BossRupture", seen);
            // Below 60% and just hit: the rewind.
            Hurt(body, 0.5f);
            Watch(0.5f);
            Assert.Contains("BossRewind", seen);
        }

        /// <summary>
        /// Returns the share of the lost 40% that the rewind gives back. For example, fullHealth
        /// 1000 is set to 600, and after the rewind health is 800, so (800 − 600) / 400 = 0.5. The
        /// AI is off so that only the forced state changes health.
        /// </summary>
        static float RewindHeal()
        {
            Arena.Kang();
            CharacterMaster boss = SpawnBoss(new Vector3(0, 0, 25), false);
            CharacterBody body = boss.GetBody();
            // Past the 1.2 s arrival, which nothing interrupts.
            Arena.Run(1.5f);
            HealthComponent hc = body.healthComponent;
            hc.Networkhealth = hc.fullHealth * 0.6f;
            EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetInterruptState(new BossRewind(), InterruptPriority.Death);
            Arena.Run(0.1f);
            return (hc.health - hc.fullHealth * 0.6f) / (hc.fullHealth * 0.4f);
        }

        [Fact]
        public void BossRewindHealsAShareOfTheLossByPreset()
        {
            Game.Start();
            var log = BepInEx.Logging.Logger.CreateLogSource("BossTest");
            string cfg = Path.Combine(Game.Root, "boss-preset.cfg");
            try
            {
                // A new ConfigFile is read and Init is re-run after each write, so the preset in
                // the file is the one in force for the next RewindHeal. The expected heal shares
                // are checked to two decimal places.
                File.WriteAllText(cfg, "[Balance]\nPreset = Current\n");
                KangBalance.Init(new ConfigFile(cfg, true), log);
                Assert.Equal(0.5f, RewindHeal(), 2);
                File.WriteAllText(cfg, "[Balance]\nPreset = V2\n");
                KangBalance.Init(new ConfigFile(cfg, true), log);
                Assert.Equal(0.25f, RewindHeal(), 2);
            }
            finally
            {
                File.WriteAllText(cfg, "[Balance]\nPreset = V2\n");
                KangBalance.Init(new ConfigFile(cfg, true), log);
            }
        }

        [Fact]
        public void PrunedVariantsDieWithTheirOwner()
        {
            CharacterBody kang = Arena.Kang();
            kang.healthComponent.godMode = true;
            CharacterMaster boss = SpawnBoss(new Vector3(0, 0, 25), false);
            Arena.Run(1.5f);
            // Summon is forced on the Weapon machine, and the 2 s run that follows lets both
            // minions appear before their owner is killed.
            EntityStateMachine.FindByCustomName(boss.GetBody().gameObject, "Weapon").SetInterruptState(new BossSummon(), InterruptPriority.Death);
            Arena.Run(2f);
            Assert.Equal(2, Minions().Count);
            boss.TrueKill();
            Arena.Run(1f);
            Assert.Empty(Minions());
        }

        [Fact]
        public void BossCardKeepsToItsStagesFromStageThree()
        {
            Game.Start();
            DirectorCard Card(string scene) => DirectorAPI.HostCardsForScene(scene)
                .Select(h => h.Card).FirstOrDefault(c => c.spawnCard.name == "cscKangVariantBoss");
            Assert.Null(Card("golemplains"));
            DirectorCard card = Card("frozenwall");
            Assert.NotNull(card);
            // Two completed stages means the card first applies on the third stage, which is why
            // it is absent from golemplains.
            Assert.Equal(2, card.minimumStageCompletions);
            // The forced boss comes from the teleporter on any stage.
            ConfigEntry<bool> force = Game.Plugin.Config.Bind("Boss", "DevForceTeleporterBoss", false, "");
            CharacterBody kang = Arena.Kang();
            kang.healthComponent.godMode = true;
            // The combat director is switched on for this test only. The finally block turns it
            // off again and ends the run, so later tests start without director spawns.
            RoR2.Console.instance.FindConVar("director_combat_disable").SetString("0");
            try
            {
                force.Value = true;
                TeleporterInteraction.instance.OnInteractionBegin(kang.GetComponent<Interactor>());
                Arena.Run(2f);
                Assert.Contains(CharacterBody.readOnlyInstancesList, b => b && b.name.StartsWith("KangVariantBossBody"));
            }
            finally
            {
                force.Value = false;
                RoR2.Console.instance.FindConVar("director_combat_disable").SetString("1");
                Arena.EndRun();
            }
        }
    }
}
