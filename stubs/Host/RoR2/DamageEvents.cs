// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// The global damage/death events and the team rule for hits.

using System;
using UnityEngine;

namespace RoR2
{
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onCharacterDeathServer;
        public static event Action<DamageReport> onDeathProcServer;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        static GlobalEventManager _instance;

        // Made on first use: a live object that stays for the session.
        public static GlobalEventManager instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("GlobalEventManager");
                    _instance = go.AddComponent<GlobalEventManager>();
                }
                return _instance;
            }
        }

        // The on-hit step for enemies: the damage type's status effects (freeze, stun) reach the victim.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || !victim || damageInfo.rejected || damageInfo.procCoefficient <= 0f) return;
            DamageType t = damageInfo.damageType.damageType;
            SetStateOnHurt ssoh = victim.GetComponent<SetStateOnHurt>();
            if (ssoh)
            {
                if ((t & DamageType.Freeze2s) != 0) ssoh.SetFrozen(2f * damageInfo.procCoefficient);
                if ((t & DamageType.Stun1s) != 0) ssoh.SetStun(1f);
            }
        }

        // The on-hit step for anything struck: nothing in the host beyond the enemy step.
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }

        // A host attack's blow on one body: the damage, then the on-hit steps unless it was rejected.
        internal static void HostStrike(DamageInfo info, HealthComponent hc)
        {
            hc.TakeDamage(info);
            if (info.rejected) return;
            instance.OnHitEnemy(info, hc.gameObject);
            instance.OnHitAll(info, hc.gameObject);
        }

        internal static void HostServerDamageDealt(DamageReport report)
        {
            onServerDamageDealt?.Invoke(report);
            var msg = new DamageDealtMessage
            {
                victim = report.victim ? report.victim.gameObject : null,
                attacker = report.attacker,
                damage = report.damageDealt,
                crit = report.damageInfo.crit,
                position = report.damageInfo.position,
                damageColorIndex = report.damageInfo.damageColorIndex,
                damageType = report.damageInfo.damageType
            };
            onClientDamageNotified?.Invoke(msg);
        }

        internal static void HostCharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
            onCharacterDeathServer?.Invoke(report);
            onDeathProcServer?.Invoke(report);
        }
    }

    public static partial class FriendlyFireManager
    {
        // Different teams hit each other; the same team does not (a team of None hits and is hit by all).
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim) return false;
            TeamIndex victimTeam = TeamComponent.GetObjectTeam(victim.gameObject);
            return victimTeam == TeamIndex.None || attackerTeamIndex == TeamIndex.None || victimTeam != attackerTeamIndex;
        }

        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
            => ShouldDirectHitProceed(victim, attackerTeamIndex);
    }
}
