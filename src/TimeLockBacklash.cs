/*
 * Server-side component on a victim that sums the damage dealt to it during a timed window and,
 * when the window ends, deals a fraction of that sum back as one hit. A static dictionary maps
 * each armed HealthComponent to its component, so the single global damage hook can find it. Begin
 * creates or extends and registers the component, FixedUpdate releases it once the end time
 * passes, and OnDestroy unregisters it. With KangBalance.V2 on, only damage from the locking
 * attacker or its minions counts.
 */
namespace KangMod
{
    using System.Collections.Generic;
    using RoR2;
    using UnityEngine;
    using UnityEngine.Networking;

    /// <summary>
    /// One piece of work per target: it counts the damage that lands while a lock is on,
    /// then repeats a share of it at the end.
    /// Nothing here knows about any skill.
    /// </summary>
    public class TimeLockBacklash : MonoBehaviour
    {
        /// <summary>
        /// One entry per victim; the latest Begin overwrites it.
        /// </summary>
        static readonly Dictionary<HealthComponent, TimeLockBacklash> armed = new Dictionary<HealthComponent, TimeLockBacklash>();
        static bool initialized;

        HealthComponent victim;
        GameObject attacker;
        CharacterMaster lockerMaster;
        float fraction;
        float endTime;
        float stored;
        DamageInfo exclude;
        bool released;

        public static void Init()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        /// <summary>
        /// Restarts the window if the victim is already armed, so two locks never double up.
        /// </summary>
        public static TimeLockBacklash Begin(CharacterBody victimBody, GameObject attacker, float duration, float fraction, DamageInfo exclude = null)
        {
            // Returns null on clients and for victims without a body or health component.
            if (!NetworkServer.active || !victimBody || !victimBody.healthComponent)
            {
                return null;
            }

            Init();
            var backlash = victimBody.GetComponent<TimeLockBacklash>();
            // A released component is already being destroyed, so a fresh one takes over.
            if (!backlash || backlash.released)
            {
                backlash = victimBody.gameObject.AddComponent<TimeLockBacklash>();
            }

            backlash.victim = victimBody.healthComponent;
            // A null attacker keeps the previous attacker and master.
            if (attacker)
            {
                backlash.attacker = attacker;
                var body = attacker.GetComponent<CharacterBody>();
                backlash.lockerMaster = body ? body.master : null;
            }

            // Merging keeps the larger fraction and the later end, and stored damage carries over.
            // A 2.5s lock at t=10 followed by a 1s lock at t=11 still ends at 12.5.
            backlash.fraction = Mathf.Max(backlash.fraction, fraction);
            backlash.endTime = Mathf.Max(backlash.endTime, Time.fixedTime + duration);
            // Replaced rather than merged, so only the latest starting hit is excluded.
            backlash.exclude = exclude;
            armed[backlash.victim] = backlash;
            return backlash;
        }

        static void OnServerDamageDealt(DamageReport report)
        {
            if (armed.Count == 0 || !report.victim)
            {
                return;
            }

            if (!armed.TryGetValue(report.victim, out var backlash) || !backlash || backlash.released)
            {
                return;
            }

            // The hit that started the lock is not counted.
            if (ReferenceEquals(report.damageInfo, backlash.exclude))
            {
                return;
            }

            // With V2 off, every damage report counts.
            if (!KangBalance.V2 || backlash.FromLocker(report))
            {
                backlash.stored += report.damageDealt;
            }
        }

        bool FromLocker(DamageReport report)
        {
            if (!attacker)
            {
                return false;
            }

            // A hit counts when it comes from the attacker itself or from a minion whose owner
            // master is the locker's master.
            if (report.attacker == attacker)
            {
                return true;
            }

            var owner = report.attackerMaster;
            return lockerMaster && owner && owner.minionOwnership && owner.minionOwnership.ownerMaster == lockerMaster;
        }

        void FixedUpdate()
        {
            // The component does nothing on clients and removes itself there.
            if (!NetworkServer.active)
            {
                Destroy(this);
                return;
            }

            if (!released && Time.fixedTime >= endTime)
            {
                Release();
            }
        }

        void Release()
        {
            released = true;
            // For example, 500 stored damage at fraction 0.3 gives 150.
            var total = stored * fraction;
            // No hit is dealt if the victim died or nothing was stored.
            if (victim && victim.alive && total > 0f)
            {
                var position = victim.body ? victim.body.corePosition : victim.transform.position;
                // A proc coefficient of 0 keeps item procs from triggering; the hit bypasses armor
                // and one-shot protection and carries no force or crit.
                victim.TakeDamage(new DamageInfo
                {
                    damage = total,
                    attacker = attacker,
                    inflictor = attacker,
                    position = position,
                    force = Vector3.zero,
                    crit = false,
                    procCoefficient = 0f,
                    procChainMask = default,
                    damageType = new DamageTypeCombo
                    {
                        damageType = DamageType.BypassArmor | DamageType.BypassOneShotProtection,
                        damageTypeExtended = (DamageTypeExtended)262144,
                    },
                    damageColorIndex = (DamageColorIndex)15,
                });

                // The lock point collapsing in, so the delayed hit is visible.
                if (TimeLockedState.lockEffectPrefab)
                {
                    EffectManager.SpawnEffect(TimeLockedState.lockEffectPrefab, new EffectData
                    {
                        origin = position,
                        scale = victim.body ? victim.body.radius * 2f : 2f,
                    }, true);
                }
            }

            // The component is destroyed whether or not damage was dealt, and OnDestroy removes
            // its entry.
            Destroy(this);
        }

        void OnDestroy()
        {
            // The cast to object is a plain reference check, so the entry is still removed after
            // the victim is destroyed. Only an entry that still points to this instance is
            // removed, so a newer component for the same victim stays registered.
            if ((object)victim != null && armed.TryGetValue(victim, out var registered) && ReferenceEquals(registered, this))
            {
                armed.Remove(victim);
            }
        }
    }
}
