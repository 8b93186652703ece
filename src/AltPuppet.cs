/*
 * Targeting and damage helpers: FindEnemies returns living enemies in a cone around a direction,
 * Hit applies damage on the server and raises the on-hit events, and RollCrit rolls a crit for an
 * attacker object.
 */
namespace KangMod
{
    using System.Collections.Generic;
    using System.Linq;
    using RoR2;
    using UnityEngine;
    using UnityEngine.Networking;

    public static class AltPuppet
    {
        /// <summary>
        /// viewer must be non-null and have a teamComponent. A halfAngle below 180 sorts results by
        /// angle from the direction; 180 or more sorts them by distance.
        /// </summary>
        public static IEnumerable<HurtBox> FindEnemies(CharacterBody viewer, Vector3 origin, Vector3 direction, float range, float halfAngle)
        {
            var search = new BullseyeSearch
            {
                viewer = viewer,
                searchOrigin = origin,
                searchDirection = direction,
                maxDistanceFilter = range,
                maxAngleFilter = halfAngle,
                teamMaskFilter = TeamMask.GetEnemyTeams(viewer.teamComponent.teamIndex),
                filterByLoS = true,
                filterByDistinctEntity = true,
            };
            search.sortMode = halfAngle < 180f ? BullseyeSearch.SortMode.Angle : BullseyeSearch.SortMode.Distance;
            search.RefreshCandidates();
            // Keeps the viewer out of its own results.
            search.FilterOutGameObject(viewer.gameObject);
            // Where is lazy, so the alive check runs when the caller enumerates the results, not
            // when this method returns.
            return search.GetResults().Where(h => h.healthComponent && h.healthComponent.alive && h.healthComponent.body);
        }

        public static void Hit(HealthComponent victim, GameObject attacker, float damage, float procCoefficient, bool crit, RoR2.DamageSource source, Vector3 position)
        {
            // Does nothing on clients and on missing or dead victims.
            if (!NetworkServer.active || !victim || !victim.alive)
            {
                return;
            }

            var info = new RoR2.DamageInfo
            {
                attacker = attacker,
                inflictor = attacker,
                damage = damage,
                crit = crit,
                position = position,
                procCoefficient = procCoefficient,
                damageType = source,
                damageColorIndex = DamageColorIndex.Default,
            };
            victim.TakeDamage(info);
            // Both events are raised after TakeDamage, so the on-hit effects handled by
            // GlobalEventManager also run for this hit.
            GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
        }

        /// <summary>
        /// Whether an attacker would crit right now.
        /// </summary>
        public static bool RollCrit(GameObject attacker)
        {
            var body = attacker ? attacker.GetComponent<CharacterBody>() : null;
            // Returns false when the attacker is null or has no CharacterBody.
            return body && body.RollCrit();
        }
    }
}
