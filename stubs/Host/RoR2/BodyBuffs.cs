// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Buff definitions, the buff catalogue and cleansing.

using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public partial class BuffDef : ScriptableObject
    {
        [System.Flags] public enum Flags { None = 0, ExcludeFromNoxiousThorns = 1, HideInHud = 2 }

        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool isCooldown;
        public bool ignoreGrowthNectar;
        public Sprite iconSprite;
        public Flags flags;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static partial class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();

        public static int buffCount => defs.Count;
        public static BuffDef[] buffDefs => defs.ToArray();

        public static BuffDef GetBuffDef(BuffIndex index)
        {
            int i = (int)index;
            return i >= 0 && i < defs.Count ? defs[i] : null;
        }

        public static BuffIndex FindBuffIndex(string name)
        {
            for (int i = 0; i < defs.Count; i++)
                if (defs[i] && defs[i].name == name) return (BuffIndex)i;
            return BuffIndex.None;
        }

        // Content registration (content helper): gives the def its index; a def already in keeps its index.
        public static BuffIndex HostRegister(BuffDef def)
        {
            if (def == null) return BuffIndex.None;
            int at = defs.IndexOf(def);
            if (at < 0) { at = defs.Count; defs.Add(def); }
            def.buffIndex = (BuffIndex)at;
            return def.buffIndex;
        }
    }

    public static partial class CleanseSystem
    {
        // Removes debuffs (and their timed stacks), and on request buffs, cooldown buffs and stuns.
        public static void CleanseBodyServer(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs,
            bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            if (!characterBody) return;
            for (int i = 0; i < BuffCatalog.buffCount; i++)
            {
                BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                if (!def || characterBody.GetBuffCount(def) <= 0) continue;
                bool remove = (def.isDebuff && removeDebuffs) || (def.isCooldown && removeCooldownBuffs)
                    || (!def.isDebuff && !def.isCooldown && removeBuffs);
                if (!remove) continue;
                characterBody.HostClearTimedBuffs(def.buffIndex);
                characterBody.SetBuffCount(def.buffIndex, 0);
            }
            if (removeStun)
            {
                SetStateOnHurt ssoh = characterBody.GetComponent<SetStateOnHurt>();
                if (ssoh) ssoh.Cleanse();
            }
        }
    }

    public partial class DotController : UnityEngine.Networking.NetworkBehaviour
    {
        public enum DotIndex { None = -1, Bleed = 0, Burn = 1, Helfire = 2, PercentBurn = 3, Poison = 4, Blight = 5, SuperBleed = 6, Count = 7 }
    }
}
