// Stand-in for the host (the modding library, R2API): not the real library.
// Written from the mod's calls: stat hooks, deployable slots and difficulties added by mods.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static partial class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        // What the handlers add; the body's RecalculateStats applies it.
        public partial class StatHookEventArgs
        {
            public float damageMultAdd;
            public float damageTotalMult = 1f;
            public float attackSpeedMultAdd;
            public float attackSpeedTotalMult = 1f;
            public float moveSpeedMultAdd;
            public float moveSpeedTotalMult = 1f;
            public float baseCurseAdd;
            public readonly SkillStatArgs allSkills = new SkillStatArgs();
        }

        public partial class SkillStatArgs
        {
            // Added to the cooldown speed: 0.2 makes a cooldown recharge 1.2 times as fast.
            public float cooldownReductionMultAdd;
        }

        // For the body helper: raises GetStatCoefficients for the body, each handler on its own.
        public static StatHookEventArgs HostCollect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            var handlers = GetStatCoefficients;
            if (handlers == null)
                return args;
            foreach (StatHookEventHandler handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(body, args);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return args;
        }
    }

    public static partial class DeployableAPI
    {
        private static readonly Dictionary<DeployableSlot, Func<CharacterMaster, int, int>> slots = new Dictionary<DeployableSlot, Func<CharacterMaster, int, int>>();

        // getMax(master, deployableCountMultiplier) gives how many deployables of the slot a master may have.
        public static DeployableSlot RegisterDeployableSlot(Func<CharacterMaster, int, int> getMax)
        {
            if (getMax == null)
                throw new ArgumentNullException(nameof(getMax));
            int first = Enum.GetValues(typeof(DeployableSlot)).Cast<int>().DefaultIfEmpty(-1).Max() + 1;
            var slot = (DeployableSlot)(first + slots.Count);
            slots[slot] = getMax;
            return slot;
        }

        // For the master helper: the limit of a slot registered here (0 for any other slot).
        public static int HostGetMax(DeployableSlot slot, CharacterMaster master, int multiplier)
            => slots.TryGetValue(slot, out var getMax) ? getMax(master, multiplier) : 0;
    }

    public static partial class DifficultyAPI
    {
        // Difficulties added by mods, by the index they were given.
        public static readonly Dictionary<DifficultyIndex, DifficultyDef> HostDifficulties = new Dictionary<DifficultyIndex, DifficultyDef>();

        public static DifficultyIndex AddDifficulty(DifficultyDef difficultyDef) => AddDifficulty(difficultyDef, null);

        public static DifficultyIndex AddDifficulty(DifficultyDef difficultyDef, Sprite difficultyIcon)
        {
            if (difficultyDef == null)
                return DifficultyIndex.Invalid;
            if (difficultyIcon)
                difficultyDef.foundIconSprite = difficultyIcon;
            int first = Enum.GetValues(typeof(DifficultyIndex)).Cast<int>().Max() + 1;
            var index = (DifficultyIndex)(first + HostDifficulties.Count);
            HostDifficulties[index] = difficultyDef;
            return index;
        }
    }
}
