// Stand-in for the host (the modding library, R2API): not the real library.
// Written from the mod's calls: modded damage types, carried in DamageTypeCombo so they follow a
// damage type from an attack or projectile to the DamageInfo it deals.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static partial class DamageAPI
    {
        public enum ModdedDamageType { }

        private static int reserved;

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)(++reserved);

        public static void AddModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType type)
        {
            if (combo.HostModdedDamageTypes != null && combo.HostModdedDamageTypes.Contains((int)type))
                return;
            // Copy on write: copies of the struct made earlier keep their own set.
            var set = combo.HostModdedDamageTypes == null ? new HashSet<int>() : new HashSet<int>(combo.HostModdedDamageTypes);
            set.Add((int)type);
            combo.HostModdedDamageTypes = set;
        }

        public static bool RemoveModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType type)
        {
            if (combo.HostModdedDamageTypes == null || !combo.HostModdedDamageTypes.Contains((int)type))
                return false;
            var set = new HashSet<int>(combo.HostModdedDamageTypes);
            set.Remove((int)type);
            combo.HostModdedDamageTypes = set;
            return true;
        }

        public static bool HasModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType type)
            => combo.HostModdedDamageTypes != null && combo.HostModdedDamageTypes.Contains((int)type);

        public static void AddModdedDamageType(this DamageInfo info, ModdedDamageType type)
        {
            var combo = info.damageType;
            AddModdedDamageType(ref combo, type);
            info.damageType = combo;
        }

        public static bool HasModdedDamageType(this DamageInfo info, ModdedDamageType type)
        {
            var combo = info.damageType;
            return HasModdedDamageType(ref combo, type);
        }

        public static bool RemoveModdedDamageType(this DamageInfo info, ModdedDamageType type)
        {
            var combo = info.damageType;
            bool removed = RemoveModdedDamageType(ref combo, type);
            info.damageType = combo;
            return removed;
        }

        public static void AddModdedDamageType(this BulletAttack attack, ModdedDamageType type)
            => (attack.HostModdedDamageTypes ??= new HashSet<int>()).Add((int)type);

        public static void AddModdedDamageType(this BlastAttack attack, ModdedDamageType type)
            => (attack.HostModdedDamageTypes ??= new HashSet<int>()).Add((int)type);

        // For the attack helpers: the modded types of a BulletAttack, BlastAttack, DamageInfo or
        // DamageTypeCombo join those of the DamageInfo built from it. (Types added to a
        // DamageTypeCombo travel inside it wherever the combo is copied.)
        public static void HostCopyModdedDamageTypes(object from, DamageInfo to)
        {
            if (to == null)
                return;
            HashSet<int> source;
            switch (from)
            {
                case BulletAttack b: source = b.HostModdedDamageTypes; break;
                case BlastAttack b: source = b.HostModdedDamageTypes; break;
                case DamageInfo d: source = d.damageType.HostModdedDamageTypes; break;
                case DamageTypeCombo c: source = c.HostModdedDamageTypes; break;
                default: source = null; break;
            }
            if (source == null)
                return;
            var combo = to.damageType;
            foreach (int t in source)
                AddModdedDamageType(ref combo, (ModdedDamageType)t);
            to.damageType = combo;
        }
    }
}

namespace RoR2
{
    public partial struct DamageTypeCombo
    {
        // R2API's modded damage types on this damage type (never changed in place, replaced on change).
        public HashSet<int> HostModdedDamageTypes;
    }

    public partial class BulletAttack
    {
        // R2API's modded damage types given to this attack; its hits' DamageInfo gets them.
        public HashSet<int> HostModdedDamageTypes;
    }

    public partial class BlastAttack
    {
        // R2API's modded damage types given to this attack; its hits' DamageInfo gets them.
        public HashSet<int> HostModdedDamageTypes;
    }
}
