using System;
using R2API;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod.TimeItems
{
    // The Council's Writ. A kill may raise a ghost of the victim that fights for the owner for a while;
    // each ghost adds a Burden stack that curses the owner until it runs out.
    internal static class ItemsCouncilWrit
    {
        public const float Chance = 20f;
        public const int DurationPerStack = 12;
        public const int BaseCap = 4;
        public const int CapPerStack = 2;
        // Curse per Burden stack.
        public const float CursePerBurden = 0.25f;

        private const string Token = "KANG_ITEM_COUNCILWRIT";
        public static ItemDef Def;
        public static BuffDef Burden;

        /// <summary>
        /// One stack allows 4 ghosts at once, three stacks allow 8.
        /// </summary>
        public static int CapFor(int stack) => BaseCap + CapPerStack * (stack - 1);

        private static void OnKill(DamageReport report)
        {
            var owner = report.attackerBody;
            var killed = report.victimBody;
            int stack = ItemsShared.Count(owner, Def);
            // No ghost for an owner without the item, for a missing victim, for a self-kill, or
            // from a victim that is itself a ghost.
            if (stack <= 0 || !killed || killed == owner || killed.IsGhost()) return;

            // Capped per stack, and rolled with the owner's luck.
            if (owner.GetBuffCount(Burden) >= CapFor(stack) || !Util.CheckRoll(Chance, owner.master)) return;

            // Two stacks give a 24 s ghost and a 24 s Burden stack.
            int duration = DurationPerStack * stack;
            // The ghost is the game's own TryToCreateGhost.
            var ghost = Util.TryToCreateGhost(killed, owner, duration);
            if (!ghost) return;

            owner.AddTimedBuff(Burden, duration);

            // A ghost that dies early hands back one Burden stack; otherwise the stack runs out with
            // the ghost's duration.
            float until = Time.fixedTime + duration - 0.2f;
            // The 0.2 s margin keeps a ghost dying just as its time runs out from taking a stack
            // the timer is already removing. RemoveOldestTimedBuff takes the oldest stack, which
            // is not necessarily this ghost's.
            if (ghost.master)
                ghost.master.onBodyDeath.AddListener(() =>
                {
                    if (owner && Time.fixedTime < until) owner.RemoveOldestTimedBuff(Burden);
                });

            if (KangVfx.RiftOpen)
                EffectManager.SpawnEffect(KangVfx.RiftOpen,
                    new EffectData { origin = ghost.footPosition, rotation = Util.QuaternionSafeLookRotation(Vector3.up) }, true);
            KangSfx.PlayServer("Play_item_use_gummyClone_spawn", ghost.gameObject);
        }

        // Each Burden stack adds a flat share of curse.
        [RoR2.SystemInitializer(new[] { typeof(BuffCatalog) })]
        internal static void Init()
        {
            Def = ItemsShared.AddItem("KangCouncilWrit", Token, ItemsShared.Lunar, "CouncilWrit", null, ItemTag.Damage);
            Burden = ItemsShared.AddBuff("bdKangBurden", "CouncilWrit", KangVfx.Violet, true, true, false);
            ItemsShared.Lang(Token, "Council's Writ",
                "Raise the fallen to fight for you... <style=cDeath>BUT each one is a burden.</style>",
                $"On kill, <style=cIsUtility>{Chance:0}%</style> chance to raise a <style=cIsUtility>ghost</style> of the victim for <style=cIsUtility>{DurationPerStack}s</style> <style=cStack>(+{DurationPerStack}s per stack)</style>, up to <style=cIsUtility>{BaseCap}</style> <style=cStack>(+{CapPerStack} per stack)</style> at once. Each ghost adds a <style=cDeath>Burden</style> that curses <style=cIsHealth>{CursePerBurden * 100f:0}%</style> of your maximum health while it lasts.",
                "Signed by every Kang who ever ruled, and binding on all of them.");
            GlobalEventManager.onCharacterDeathGlobal += OnKill;

            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                int stacks = body.GetBuffCount(Burden);
                // Two Burden stacks add 0.5 curse.
                if (stacks > 0) args.baseCurseAdd += CursePerBurden * stacks;
            };
        }
    }

    internal static class GhostBodies
    {
        /// <summary>A ghost (as raised by the Writ) carries the game's Ghost item.</summary>
        public static bool IsGhost(this CharacterBody body)
            => body && body.inventory && body.inventory.GetItemCountPermanent(RoR2Content.Items.Ghost) > 0;
    }
}
