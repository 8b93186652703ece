/*
 * Implements a special skill that stops enemies around its user for a few seconds and then repays
 * part of the damage dealt to them. Casting runs EndOfTimeCast, which on the server spawns an
 * EndOfTimeField at the caster. While the field lives, its reach grows; it freezes ordinary
 * enemies through their SetStateOnHurt, slows the rest, halts enemy projectiles, and feeds the
 * caster's damage events into an EndOfTimeBacklash ledger. At the end time, Resume pays out the
 * backlash, releases frozen enemies, destroys held projectiles and removes the field.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    public static class EndOfTime
    {
        /// <summary>
        /// Radius, Duration and BacklashFraction drive the field; the description text below
        /// repeats them as literals, so a change here needs a matching text change.
        /// </summary>
        public const float Radius = 30f;
        public const float Duration = 4f;
        public const float BacklashFraction = 0.25f;
        public const float Cooldown = 45f;

        public const string SoundStop = "Play_item_lunar_use_utilityReplacement_start";
        public const string SoundStopLoop = "Stop_item_lunar_use_utilityReplacement_loop";
        public const string SoundResume = "Play_item_lunar_use_utilityReplacement_end";
        public const string SoundBacklash = "Play_item_lunar_specialReplace_explode";

        /// <summary>
        /// Cached result; later Create calls return it without building visuals or registering the
        /// state again.
        /// </summary>
        static SkillDef skill;

        public static SkillDef Create(GameObject body)
        {
            if (skill) return skill;
            EndOfTimeVisuals.Build();
            // Registers the frozen state so EntityStateCatalog can give it an index, which
            // EndOfTimeField looks up while its cached index is still Invalid.
            ContentAddition.AddEntityState<EndOfTimeFrozenState>(out _);
            var locator = body ? body.GetComponent<SkillLocator>() : null;
            // Activation runs EndOfTimeCast on the Weapon state machine; the body's special slot
            // is passed when a SkillLocator exists, otherwise null.
            skill = Kang.NewSkill("KangEndOfTime", "KANG_SPECIAL_ENDOFTIME", typeof(EndOfTimeCast), "Weapon", locator ? locator.special : null);
            skill.baseRechargeInterval = Cooldown;
            skill.interruptPriority = InterruptPriority.PrioritySkill;
            skill.isCombatSkill = true;
            skill.mustKeyPress = true;
            // With this false, the 45 s cooldown starts on activation rather than when the cast
            // state ends.
            skill.beginSkillCooldownOnSkillEnd = false;
            skill.cancelSprintingOnActivation = false;
            skill.canceledFromSprinting = false;
            LanguageAPI.Add("KANG_SPECIAL_ENDOFTIME_NAME", "End of Time");
            LanguageAPI.Add("KANG_SPECIAL_ENDOFTIME_DESC",
                "<style=cIsUtility>Stop time</style> within <style=cIsUtility>30m</style> for <style=cIsUtility>4 seconds</style>. Enemies are <style=cIsUtility>frozen</style> and <style=cIsHealth>executed below 30% health</style>; bosses are <style=cIsUtility>slowed by 80%</style>. Enemy projectiles <style=cIsUtility>halt and shatter</style>. When time resumes, <style=cIsDamage>25%</style> of all damage you dealt to them <style=cIsDamage>strikes again</style>.");
            return skill;
        }

        /// <summary>
        /// When true, targets that are only slowed, such as bosses, are also added to the backlash
        /// ledger; when false, only frozen targets are added.
        /// </summary>
        public static bool BacklashOnSlowedTargets = true;

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("KangEndOfTime");
    }

    public class EndOfTimeCast : BaseSkillState
    {
        /// <summary>
        /// Length of the cast state only; the field runs for EndOfTime.Duration independently of
        /// it.
        /// </summary>
        const float CastDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(1f, false);
            PlayAnimation("Gesture, Additive", "FireWall");
            // Only the server creates the field; elsewhere the cast just aims and plays the
            // gesture.
            if (NetworkServer.active) EndOfTimeField.Begin(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The authority returns the machine to its main state once the cast time has passed.
            if (isAuthority && fixedAge >= CastDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Per-cast damage ledger. Track must register a victim before Record adds to it, and a single
    /// Release pays out and closes the ledger.
    /// </summary>
    public class EndOfTimeBacklash
    {
        const int MaxEffects = 24;
        const int MaxSoundEffects = 3;
        readonly GameObject owner;
        /// <summary>
        /// Sum of the damage the owner dealt to each tracked victim while the field ran.
        /// </summary>
        readonly Dictionary<HealthComponent, float> ledger = new Dictionary<HealthComponent, float>();
        /// <summary>
        /// Set false by Release; after that, Track and Record do nothing.
        /// </summary>
        bool open = true;

        public EndOfTimeBacklash(GameObject owner) => this.owner = owner;

        public void Track(HealthComponent victim)
        {
            // A victim that is already present is not added again, so its running sum is never
            // reset.
            if (open && victim && !ledger.ContainsKey(victim)) ledger.Add(victim, 0f);
        }

        public void Record(DamageReport report)
        {
            // Only hits whose attacker is exactly the owner object count; damage that reports any
            // other attacker is left out.
            if (!open || !owner || report == null || report.attacker != owner || !report.victim) return;
            // Untracked victims are ignored, so only bodies the field caught build up a sum.
            if (ledger.TryGetValue(report.victim, out var sum)) ledger[report.victim] = sum + report.damageDealt;
        }

        public float Release()
        {
            // Off the server, the ledger closes without dealing damage and returns 0.
            if (!open || !NetworkServer.active) { open = false; return 0f; }
            // Closed before any damage is dealt, so the backlash hits below cannot add to the sums
            // being paid out when they come back through Record.
            open = false;
            float total = 0f;
            int given = 0;
            foreach (var pair in ledger)
            {
                var victim = pair.Key;
                // Destroyed or dead victims, and victims with no recorded damage, get nothing.
                if (!victim || !victim.alive || pair.Value <= 0f) continue;
                // e.g. 400 recorded damage at a fraction of 0.25 deals 100.
                float amount = pair.Value * EndOfTime.BacklashFraction;
                var position = victim.body ? victim.body.corePosition : victim.transform.position;
                // The hit bypasses armor and block and has a proc coefficient of 0, so it does not
                // set off on-hit item effects.
                victim.TakeDamage(new DamageInfo
                {
                    attacker = owner ? owner : null,
                    inflictor = owner ? owner : null,
                    damage = amount,
                    crit = false,
                    position = position,
                    force = Vector3.zero,
                    procCoefficient = 0f,
                    damageType = new DamageTypeCombo
                    {
                        damageType = DamageType.BypassArmor | DamageType.BypassBlock,
                        damageTypeExtended = (DamageTypeExtended)262144
                    },
                    damageColorIndex = (DamageColorIndex)15
                });
                total += amount;
                // The first three paid victims get the effect with sound and later ones get the
                // silent effect; effects stop after 24, but every victim still takes the damage.
                var effect = given < MaxSoundEffects ? EndOfTimeVisuals.BacklashEffect : EndOfTimeVisuals.BacklashEffectSilent;
                if (effect && given < MaxEffects)
                    EffectManager.SpawnEffect(effect, new EffectData { origin = position, scale = victim.body ? Mathf.Clamp(victim.body.radius, 1f, 3f) : 1f }, true);
                given++;
            }
            ledger.Clear();
            // Sum of all backlash amounts dealt; Resume prints it in its log line.
            return total;
        }
    }

    public class EndOfTimeField : MonoBehaviour
    {
        /// <summary>
        /// After the sweep, enemies are rescanned every 0.1 s. RetryInterval spaces out freeze
        /// attempts on one body. StateGrace makes the frozen state outlast the field by half a
        /// second, so it is still active when Resume runs.
        /// </summary>
        const float ScanInterval = 0.1f;
        const float RetryInterval = 0.25f;
        const float StateGrace = 0.5f;
        // The sweep reaches 30 m in this long.
        const float SweepTime = 0.35f;
        /// <summary>
        /// At most 128 projectiles are held frozen; any further ones are destroyed at once and
        /// counted in erasedShots.
        /// </summary>
        const int MaxFrozenProjectiles = 128;
        const int MaxShatterEffects = 24;

        /// <summary>
        /// Shared by all fields; it is looked up in Begin while still Invalid.
        /// </summary>
        static EntityStateIndex frozenIndex = EntityStateIndex.Invalid;

        /// <summary>
        /// Per-body record made the first time the body comes within reach; freezable is decided
        /// then and never rechecked.
        /// </summary>
        class Target
        {
            public CharacterBody body;
            public SetStateOnHurt ssoh;
            public bool freezable;
            /// <summary>
            /// Negative infinity lets the first freeze attempt pass the retry throttle.
            /// </summary>
            public float lastTry = float.NegativeInfinity;
        }

        readonly Dictionary<CharacterBody, Target> targets = new Dictionary<CharacterBody, Target>();
        /// <summary>
        /// frozenSet marks every projectile already handled, erased ones included, so none is
        /// caught twice; frozenShots keeps only those held for Resume to shatter.
        /// </summary>
        readonly HashSet<ProjectileController> frozenSet = new HashSet<ProjectileController>();
        readonly List<ProjectileController> frozenShots = new List<ProjectileController>();
        GameObject ownerObject;
        TeamIndex team;
        Vector3 center;
        float startTime, endTime, scanTimer;
        bool subscribed, resolved;
        EndOfTimeBacklash backlash;
        int erasedShots;

        public static void Begin(CharacterBody owner)
        {
            // Server only. The center is fixed at the caster's core position at cast time and does
            // not follow the caster.
            if (!NetworkServer.active || !owner) return;
            if (frozenIndex == EntityStateIndex.Invalid) frozenIndex = EntityStateCatalog.GetStateIndex(typeof(EndOfTimeFrozenState));
            var go = new GameObject("KangEndOfTimeField") { transform = { position = owner.corePosition } };
            var field = go.AddComponent<EndOfTimeField>();
            field.ownerObject = owner.gameObject;
            // A caster without a TeamComponent is treated as the player team.
            field.team = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player;
            field.center = owner.corePosition;
            field.startTime = Time.fixedTime;
            field.endTime = Time.fixedTime + EndOfTime.Duration;
            field.backlash = new EndOfTimeBacklash(owner.gameObject);
            // Removed in Unsubscribe, which both Resume and OnDestroy call, so a destroyed field
            // leaves no handler behind.
            GlobalEventManager.onServerDamageDealt += field.OnServerDamageDealt;
            field.subscribed = true;
            // The dome effect gets the radius as scale, the duration in genericFloat and the team
            // index plus one in genericUInt.
            if (EndOfTimeVisuals.DomeEffect)
                EffectManager.SpawnEffect(EndOfTimeVisuals.DomeEffect, new EffectData
                {
                    origin = field.center,
                    scale = EndOfTime.Radius,
                    genericFloat = EndOfTime.Duration,
                    genericUInt = (uint)field.team + 1u
                }, true);
        }

        /// <summary>
        /// Grows from 0 to Radius over SweepTime, then stays at Radius. e.g. at 0.175 s, t is 0.5
        /// and reach is 30 × (1 − 0.125) = 26.25 m.
        /// </summary>
        float Reach(float now)
        {
            // cubic ease-out to the full radius
            float t = Mathf.Clamp01((now - startTime) / SweepTime);
            return EndOfTime.Radius * (1f - (1f - t) * (1f - t) * (1f - t));
        }

        void OnServerDamageDealt(DamageReport report) => backlash?.Record(report);

        void FixedUpdate()
        {
            // Off the server the field removes itself, and OnDestroy drops its damage
            // subscription.
            if (!NetworkServer.active) { Destroy(gameObject); return; }
            float now = Time.fixedTime;
            if (now >= endTime) { Resume(); return; }
            scanTimer -= Time.fixedDeltaTime;
            // Enemies are scanned every tick during the sweep plus one extra tick, so a scan
            // happens at full reach; after that they are scanned every ScanInterval. Projectiles
            // are checked every tick.
            if (now - startTime < SweepTime + Time.fixedDeltaTime || scanTimer <= 0f) { scanTimer = ScanInterval; CatchEnemies(now); }
            CatchProjectiles(now);
        }

        void CatchEnemies(float now)
        {
            float remaining = endTime - now;
            float reach = Reach(now);
            // Walks every team from Neutral up to Count and skips the caster's team and Neutral,
            // so any other team counts as an enemy.
            for (var enemyTeam = TeamIndex.Neutral; enemyTeam < TeamIndex.Count; enemyTeam++)
            {
                if (enemyTeam == team || enemyTeam == TeamIndex.Neutral) continue;
                var members = TeamComponent.GetTeamMembers(enemyTeam);
                for (int i = 0; i < members.Count; i++)
                {
                    var body = members[i] ? members[i].body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    // Adding the body radius catches large bodies once their edge, not just their
                    // core, is inside reach; comparing squared distances avoids a square root.
                    var bodyReach = reach + body.radius;
                    if ((body.corePosition - center).sqrMagnitude > bodyReach * bodyReach) continue;
                    Affect(body, now, remaining);
                }
            }
        }

        void Affect(CharacterBody body, float now, float remaining)
        {
            if (!targets.TryGetValue(body, out var t))
            {
                var ssoh = body.GetComponent<SetStateOnHurt>();
                // Champions, bosses and player-controlled bodies are only slowed, as is any body
                // whose SetStateOnHurt is missing, lacks a state machine or cannot be frozen.
                t = new Target
                {
                    body = body,
                    ssoh = ssoh,
                    freezable = !body.isChampion && !body.isBoss && !body.isPlayerControlled && ssoh
                                && ssoh.targetStateMachine && ssoh.canBeFrozen && frozenIndex != EntityStateIndex.Invalid
                };
                targets.Add(body, t);
                if (t.freezable || EndOfTime.BacklashOnSlowedTargets) backlash.Track(body.healthComponent);
            }

            if (!t.freezable)
            {
                // The slow is given once for the time left; with 0.05 s or less remaining, no buff
                // is added.
                if (!body.HasBuff(RoR2Content.Buffs.Slow80) && remaining > 0.05f)
                    body.AddTimedBuff(RoR2Content.Buffs.Slow80, remaining);
                return;
            }
            var machine = t.ssoh ? t.ssoh.targetStateMachine : null;
            if (!machine) return;
            // Already frozen: if the state belongs to another field that ends sooner, or to no
            // field, this field takes it over and extends it to its own end plus grace. A state
            // this field already owns is left as it is.
            if (machine.state is EndOfTimeFrozenState frozen)
            {
                var owner = frozen.source ? frozen.source.GetComponent<EndOfTimeField>() : null;
                if (owner != this && (!owner || owner.endTime < endTime))
                {
                    frozen.source = gameObject;
                    frozen.Extend(remaining + StateGrace);
                }
                return;
            }
            // Freeze attempts on one body are at least 0.25 s apart and are not started with less
            // than 0.1 s left.
            if (now - t.lastTry < RetryInterval || remaining < ScanInterval) return;
            t.lastTry = now;
            // Requests the frozen state at Death priority, for the time left plus grace, e.g. 3.2
            // s left gives 3.7 s.
            t.ssoh.SetCustomState(frozenIndex, InterruptPriority.Death,
                new SetStateOnHurt.CustomStateInfo { duration = remaining + StateGrace, attacker = ownerObject, inflictor = gameObject });
        }

        void CatchProjectiles(float now)
        {
            var all = InstanceTracker.GetInstancesList<ProjectileController>();
            float reach = Reach(now);
            float reachSq = reach * reach;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var pc = all[i];
                // Projectiles flagged cannotBeDeleted or lacking a team filter are never touched,
                // and the caster's own team's shots are left alone.
                if (!pc || pc.cannotBeDeleted || frozenSet.Contains(pc)) continue;
                var filter = pc.teamFilter;
                if (!filter || filter.teamIndex == team) continue;
                if ((pc.transform.position - center).sqrMagnitude > reachSq) continue;
                // Marked as handled before the cap check, so an erased projectile is not looked at
                // again.
                frozenSet.Add(pc);
                if (frozenShots.Count >= MaxFrozenProjectiles) { erasedShots++; Destroy(pc.gameObject); continue; }
                Freeze(pc);
                frozenShots.Add(pc);
            }
        }

        /// <summary>
        /// Holds a projectile in place without destroying it. It turns off the colliders and
        /// disables every MonoBehaviour from the RoR2.Projectile namespace and any
        /// EntityStateMachine, while NetworkBehaviours stay on. Its rigidbody is stopped and made
        /// kinematic.
        /// </summary>
        static void Freeze(ProjectileController pc)
        {
            var go = pc.gameObject;
            foreach (var collider in go.GetComponentsInChildren<Collider>()) collider.enabled = false;
            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>())
            {
                if (!behaviour || behaviour is NetworkBehaviour) continue;
                if (behaviour.GetType().Namespace == "RoR2.Projectile" || behaviour is EntityStateMachine) behaviour.enabled = false;
            }
            var rb = go.GetComponent<Rigidbody>();
            if (rb)
            {
                // Velocities are cleared only while the body is still dynamic; it is then made
                // kinematic so physics no longer moves it.
                if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                rb.isKinematic = true;
            }
        }

        void Resume()
        {
            // Prevents a second call from paying the backlash or shattering projectiles twice.
            if (resolved) return;
            resolved = true;
            // Unsubscribed before the payout, so the field stops passing damage events into the
            // ledger.
            Unsubscribe();
            float backlashTotal = backlash.Release();

            int released = 0, slowed = 0;
            foreach (var t in targets.Values)
            {
                // Slowed targets are only counted; their timed Slow80 buff runs out on its own.
                if (!t.freezable) { slowed++; continue; }
                released++;
                var machine = t.ssoh ? t.ssoh.targetStateMachine : null;
                if (!machine) continue;
                // A frozen state is ended only if this field still owns it and this side has
                // effective authority over the body; a state taken over by a later field keeps
                // running.
                if (machine.state is EndOfTimeFrozenState frozen && frozen.source == gameObject && Util.HasEffectiveAuthority(machine.gameObject))
                    machine.SetNextStateToMain();
            }

            int shattered = 0;
            foreach (var pc in frozenShots)
            {
                if (!pc) continue;
                // Shatter effects stop after 24, but every held projectile is still destroyed.
                if (shattered < MaxShatterEffects && EndOfTimeVisuals.ShatterEffect)
                    EffectManager.SpawnEffect(EndOfTimeVisuals.ShatterEffect, new EffectData { origin = pc.transform.position, scale = 1.5f }, true);
                shattered++;
                Destroy(pc.gameObject);
            }

            EndOfTime.Log.LogInfo($"[EndOfTime] time resumed: frozen={released} slowed={slowed} projectiles={shattered}+{erasedShots} erased, backlash={backlashTotal:0} damage");
            Destroy(gameObject);
        }

        void Unsubscribe()
        {
            if (!subscribed) return;
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
            subscribed = false;
        }

        void OnDestroy() => Unsubscribe();
    }
}
