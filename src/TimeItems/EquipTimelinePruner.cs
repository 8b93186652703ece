/*
 * Adds an equipment that, on activation, damages every enemy within a fixed radius and marks
 * weaker ones for erasure. Init builds and registers the EquipmentDef and its strings, then
 * detours EquipmentSlot.PerformEquipmentAction so this equipment runs Fire and every other
 * equipment falls through to the game's handler. Fire runs only on the server. It gathers one hurt
 * box per enemy body around the user, makes a single crit roll, and hits each target with its own
 * DamageInfo. It then raises the hit events, plays up to twelve impact effects and finishes with
 * one shockwave.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod.TimeItems
{
    internal static class EquipTimelinePruner
    {
        /// <summary>
        /// Used both as the sphere search radius and as the scale of the final shockwave, so the
        /// visual matches the reach.
        /// </summary>
        public const float Radius = 35f;
        /// <summary>
        /// Multiplies the user's damage stat: a body with 12 damage deals 36 to each target.
        /// </summary>
        public const float DamageCoefficient = 3f;
        public const float ProcCoefficient = 0.5f;
        public const float CooldownSeconds = 45f;

        /// <summary>
        /// Suffixes appended here must match the keys ItemsShared.Lang builds from the same prefix,
        /// or the strings won't resolve.
        /// </summary>
        private const string Token = "KANG_EQUIP_TIMELINEPRUNER";
        /// <summary>
        /// Set once by Init; the detour compares each activated equipment against it by reference.
        /// </summary>
        public static EquipmentDef Def;

        public static void Init()
        {
            Def = ScriptableObject.CreateInstance<EquipmentDef>();
            Def.name = "KangTimelinePruner";
            Def.nameToken = Token + "_NAME";
            Def.pickupToken = Token + "_PICKUP";
            Def.descriptionToken = Token + "_DESC";
            Def.loreToken = Token + "_LORE";
            Def.pickupIconSprite = ItemsShared.Icon("TimelinePruner");
            Def.pickupModelPrefab = ItemsShared.Pickup("RoR2/Base/Lightning/PickupCapacitor.prefab",
                "KangTimelinePrunerPickup", KangVfx.Amber, KangVfx.Gold);
            Def.cooldown = CooldownSeconds;
            Def.canDrop = true;
            Def.enigmaCompatible = true;
            ContentAddition.AddEquipmentDef(Def);

            ItemsShared.Lang(Token, "Timeline Pruner",
                "Prune the timeline around you. Weakened enemies are erased from existence.",
                $"<style=cIsDamage>Prune</style> the timeline around you, dealing <style=cIsDamage>300% damage</style> to all enemies within <style=cIsDamage>35m</style>. Non-boss enemies left at <style=cIsHealth>25% health</style> or lower are <style=cIsDamage>erased from existence</style>.",
                "Standard-issue pruning baton. Reset charge: one branch.\n\nOperating note scratched into the grip: \"It doesn't kill them. It makes sure they were never here. Try not to think about the difference.\"");

            // The replacement is static, so it takes the original method as a delegate followed by
            // the slot instance and the equipment.
            performHook = new MonoMod.RuntimeDetour.Hook(
                typeof(EquipmentSlot).GetMethod("PerformEquipmentAction",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic),
                typeof(EquipTimelinePruner).GetMethod("PerformEquipmentAction",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
        }

        private static MonoMod.RuntimeDetour.Hook performHook;

        private static bool PerformEquipmentAction(
            System.Func<EquipmentSlot, EquipmentDef, bool> orig, EquipmentSlot self, EquipmentDef equipmentDef)
        {
            // Any other equipment goes straight to the game's own handler, unchanged.
            if (equipmentDef != Def) return orig(self, equipmentDef);
            return Fire(self.characterBody);
        }

        /// <summary>
        /// One search object is shared by every activation; its candidates are cleared right after
        /// the hurt boxes are taken out.
        /// </summary>
        private static readonly SphereSearch search = new SphereSearch();

        private static bool Fire(CharacterBody body)
        {
            // Returning false reports the activation as not performed, which is what clients and a
            // missing body get.
            if (!NetworkServer.active || !body) return false;
            if (body.inventory && body.inventory.GetEquipmentDisabled()) return false;

            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            Vector3 origin = body.corePosition;

            search.origin = origin;
            search.radius = Radius;
            search.mask = LayerIndex.entityPrecise.mask;
            search.queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
            // Keeping one hurt box per entity means a body with several hurt boxes is hit once,
            // not once per box.
            var hurtBoxes = search.RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team))
                .FilterCandidatesByDistinctHurtBoxEntities()
                .GetHurtBoxes();
            search.ClearCandidates();

            // One roll for the whole pruning.
            bool crit = body.RollCrit();
            var gem = GlobalEventManager.instance;
            int impactEffects = 0;
            foreach (var hb in hurtBoxes)
            {
                var hc = hb ? hb.healthComponent : null;
                // Skips destroyed boxes, dead targets and the user's own health component.
                if (!hc || !hc.alive || hc == body.healthComponent) continue;

                // Bosses and champions take plain damage. Every other body with a CharacterBody
                // takes Prune's damage type, which erases it when left at 25% health or lower.
                bool standard = hc.body && !hc.body.isBoss && !hc.body.isChampion;
                var damageInfo = new DamageInfo
                {
                    attacker = body.gameObject,
                    inflictor = body.gameObject,
                    damage = body.damage * DamageCoefficient,
                    crit = crit,
                    position = hb.transform.position,
                    procCoefficient = ProcCoefficient,
                    damageColorIndex = DamageColorIndex.Item,
                    damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Hazard)
                };
                if (standard) damageInfo.AddModdedDamageType(Prune.PruneDamage);
                hc.TakeDamage(damageInfo);
                // TakeDamage alone doesn't run the attacker's on-hit effects, so they are raised
                // here, and only for hits that weren't rejected.
                if (gem && !damageInfo.rejected)
                {
                    gem.OnHitEnemy(damageInfo, hc.gameObject);
                    gem.OnHitAll(damageInfo, hc.gameObject);
                }
                // Post-increment lets the first twelve targets (counts 0 to 11) each get an impact
                // effect; later targets get none.
                if (impactEffects++ < 12) ItemsShared.Fx(KangVfx.TemporalImpact, damageInfo.position, 1f);
            }

            ItemsShared.Fx(KangVfx.Shockwave, origin, Radius);
            return true;
        }
    }
}
