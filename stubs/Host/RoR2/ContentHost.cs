// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// The host's own content (the buffs and items the mod names) and the catalog build.

using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            /// <summary>
            /// These defs are created by the static initializer on first access and are readonly.
            /// In the game these fields stay null until content loading fills them.
            /// </summary>
            public static readonly BuffDef Slow60 = HostContent.Buff("bdSlow60", isDebuff: true);
            public static readonly BuffDef Slow80 = HostContent.Buff("bdSlow80", isDebuff: true);
            public static readonly BuffDef HiddenInvincibility = HostContent.Buff("bdHiddenInvincibility");
            public static readonly BuffDef DeathMark = HostContent.Buff("bdDeathMark", isDebuff: true);
            public static readonly BuffDef Cloak = HostContent.Buff("bdCloak");
        }

        public static partial class Items
        {
            public static readonly ItemDef Crowbar = HostContent.Item("Crowbar", ItemTier.Tier1, ItemTag.Damage);
            public static readonly ItemDef ArmorPlate = HostContent.Item("ArmorPlate", ItemTier.Tier1, ItemTag.Utility);
            public static readonly ItemDef NearbyDamageBonus = HostContent.Item("NearbyDamageBonus", ItemTier.Tier1, ItemTag.Damage);
            public static readonly ItemDef ExtraLife = HostContent.Item("ExtraLife", ItemTier.Tier3, ItemTag.Utility, ItemTag.CannotCopy);
            public static readonly ItemDef UseAmbientLevel = HostContent.Item("UseAmbientLevel", ItemTier.NoTier, ItemTag.CannotCopy);
            public static readonly ItemDef Ghost = HostContent.Item("Ghost", ItemTier.NoTier, ItemTag.CannotCopy);
        }
    }

    public static partial class DLC1Content
    {
        public static partial class Items
        {
            /// <summary>
            /// As with RoR2Content, these items exist from first access of the class rather than
            /// after the game's content load.
            /// </summary>
            public static readonly ItemDef FragileDamageBonus = HostContent.Item("FragileDamageBonus", ItemTier.Tier1, ItemTag.Damage);
            public static readonly ItemDef MoreMissile = HostContent.Item("MoreMissile", ItemTier.Tier3, ItemTag.Damage);
            public static readonly ItemDef ExtraLifeVoid = HostContent.Item("ExtraLifeVoid", ItemTier.VoidTier3, ItemTag.Utility, ItemTag.CannotCopy);
            public static readonly ItemDef GummyCloneIdentifier = HostContent.Item("GummyCloneIdentifier", ItemTier.NoTier, ItemTag.CannotCopy);
        }
    }

    public static partial class DLC2Content
    {
        public static partial class Buffs
        {
            public static readonly BuffDef lunarruin = HostContent.Buff("bdLunarRuin", isDebuff: true, canStack: true);
        }
    }

    public static partial class DLC4Content
    {
        public static partial class Buffs
        {
            public static readonly BuffDef DamageReduction = HostContent.Buff("bdDamageReduction");
        }
    }

    public static partial class HostContent
    {
        private static readonly List<BuffDef> hostBuffs = new List<BuffDef>();
        private static readonly List<ItemDef> hostItems = new List<ItemDef>();
        private static bool built;

        internal static BuffDef Buff(string name, bool isDebuff = false, bool canStack = false)
        {
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.isDebuff = isDebuff;
            b.canStack = canStack;
            hostBuffs.Add(b);
            BuffCatalog.HostRegister(b);
            return b;
        }

        internal static ItemDef Item(string name, ItemTier tier, params ItemTag[] tags)
        {
            ItemDef d = ScriptableObject.CreateInstance<ItemDef>();
            d.name = name;
            d.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            d.pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP";
            d.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
            d.tier = tier;
            d.tags = tags;
            d.hidden = tier == ItemTier.NoTier;
            hostItems.Add(d);
            return d;
        }

        // Touches the content classes so their defs exist and are registered.
        private static void TouchContent()
        {
            _ = RoR2Content.Buffs.Slow80;
            _ = RoR2Content.Items.Crowbar;
            _ = DLC1Content.Items.MoreMissile;
            _ = DLC2Content.Buffs.lunarruin;
            _ = DLC4Content.Buffs.DamageReduction;
        }

        // Before load the catalogs hold the host's own content.
        internal static void EnsureCatalogs()
        {
            if (!built) BuildCatalogs(false);
        }

        private static readonly string[] HostBodyKeys =
        {
            "RoR2/Base/Mage/MageBody.prefab", "RoR2/Base/Commando/CommandoBody.prefab",
        };

        private static readonly string[] HostMasterKeys =
        {
            HostData.LemurianMasterKey, HostData.WispMasterKey, HostData.GolemMasterKey,
            "RoR2/Base/Commando/CommandoMonsterMaster.prefab", "RoR2/Base/Mage/MageMonsterMaster.prefab",
        };

        private static readonly Type[] HostStateTypes =
        {
            typeof(Idle), typeof(GenericCharacterMain), typeof(FrozenState), typeof(StunState), typeof(ShockState),
            typeof(HurtState), typeof(EntityStates.Mage.MageCharacterMain), typeof(EntityStates.Mage.JetpackOn),
            typeof(EntityStates.GummyClone.GummyCloneSpawnState),
        };

        private static readonly List<SurvivorDef> hostSurvivors = new List<SurvivorDef>();
        private static readonly List<SkillDef> indexedSkills = new List<SkillDef>();
        private static readonly List<SkillFamily> indexedFamilies = new List<SkillFamily>();

        // Builds every catalog: the host's content first, then (with withPending) what the mod registered.
        internal static void BuildCatalogs(bool withPending)
        {
            built = true;
            TouchContent();
            var masters = HostMasterKeys.Select(k => (GameObject)HostData.HostLoad(k, typeof(GameObject))).ToList();
            var bodies = HostBodyKeys.Select(k => (GameObject)HostData.HostLoad(k, typeof(GameObject))).ToList();
            foreach (GameObject m in masters)
            {
                CharacterMaster master = m ? m.GetComponent<CharacterMaster>() : null;
                if (master && master.bodyPrefab) bodies.Add(master.bodyPrefab);
            }
            if (hostSurvivors.Count == 0)
            {
                hostSurvivors.Add(HostData.HostSurvivor("Commando", bodies[1], 1f));
                hostSurvivors.Add(HostData.HostSurvivor("Mage", bodies[0], 3f));
            }
            var survivors = new List<SurvivorDef>(hostSurvivors);
            var items = new List<ItemDef>(hostItems);
            var equipment = new List<EquipmentDef>();
            var states = new List<Type>(HostStateTypes);
            var skills = new List<SkillDef>();
            var families = new List<SkillFamily>();
            var buffs = new List<BuffDef>(hostBuffs);
            var projectiles = new List<GameObject>();
            var artifacts = new List<ArtifactDef>();
            var sounds = new List<NetworkSoundEventDef>();
            if (withPending)
            {
                bodies.AddRange(ContentAddition.HostPending.bodies);
                masters.AddRange(ContentAddition.HostPending.masters);
                survivors.AddRange(ContentAddition.HostPending.survivorDefs);
                items.AddRange(ContentAddition.HostPending.itemDefs);
                equipment.AddRange(ContentAddition.HostPending.equipmentDefs);
                states.AddRange(ContentAddition.HostPending.entityStates);
                skills.AddRange(ContentAddition.HostPending.skillDefs);
                families.AddRange(ContentAddition.HostPending.skillFamilies);
                buffs.AddRange(ContentAddition.HostPending.buffDefs);
                projectiles.AddRange(ContentAddition.HostPending.projectiles);
                artifacts.AddRange(ContentAddition.HostPending.artifactDefs);
                sounds.AddRange(ContentAddition.HostPending.networkSoundEventDefs);
            }
            foreach (BuffDef b in buffs) BuffCatalog.HostRegister(b);
            BodyCatalog.HostBuild(bodies);
            MasterCatalog.HostBuild(masters);
            SurvivorCatalog.HostBuild(survivors);
            ItemCatalog.HostBuild(items);
            EquipmentCatalog.HostBuild(equipment);
            EntityStateCatalog.HostBuild(states);
            ProjectileCatalog.HostBuild(projectiles);
            IndexSkills(skills, families);
            for (int i = 0; i < artifacts.Count; i++) if (artifacts[i]) artifacts[i].artifactIndex = i;
            for (int i = 0; i < sounds.Count; i++) if (sounds[i]) sounds[i].index = i;
            EntitySoundManager.HostRegister(sounds);
        }

        private static void IndexSkills(IEnumerable<SkillDef> defs, IEnumerable<SkillFamily> familyDefs)
        {
            indexedSkills.Clear();
            indexedFamilies.Clear();
            foreach (SkillFamily f in familyDefs)
            {
                if (!f || indexedFamilies.Contains(f)) continue;
                f.catalogIndex = indexedFamilies.Count;
                indexedFamilies.Add(f);
            }
            var all = defs.Concat(indexedFamilies.SelectMany(f => f.variants ?? Array.Empty<SkillFamily.Variant>()).Select(v => v.skillDef));
            foreach (SkillDef d in all)
            {
                if (!d || indexedSkills.Contains(d)) continue;
                d.skillIndex = indexedSkills.Count;
                indexedSkills.Add(d);
            }
        }
    }
}
