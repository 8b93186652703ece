/*
 * Registers four items and one equipment, guarded so repeat calls do nothing, with KangVfx
 * initialised first. Once the game finishes loading, it logs each definition's catalog index and
 * tier so registration can be checked.
 */
using RoR2;
using KangMod.TimeItems;

namespace KangMod
{
    public static class KangItems
    {
        private static bool initialised;

        public static void Init()
        {
            if (initialised) return;
            initialised = true;

            KangVfx.Init();
            ItemsStolenSecond.Init();
            ItemsFrozenMoment.Init();
            ItemsHourglass.Init();
            ItemsCouncilWrit.Init();
            EquipTimelinePruner.Init();
            ItemsShared.Log.LogInfo("[KangItems] registered 4 items + 1 equipment");

            // Deferred to onLoad so that the item and equipment catalogs can resolve the names.
            RoR2Application.onLoad += () =>
            {
                string pruner = EquipTimelinePruner.Def.name;
                ItemsShared.Log.LogInfo("[KangCheck] items " + Describe(ItemsStolenSecond.Def) + " " + Describe(ItemsFrozenMoment.Def) + " "
                    + Describe(ItemsHourglass.Def) + " "
                    + $"{Describe(ItemsCouncilWrit.Def)} equipment {pruner}={EquipmentCatalog.FindEquipmentIndex(pruner)}");
            };
        }

        /// <summary>
        /// Formats an item as name=catalogIndex/tier.
        /// </summary>
        internal static string Describe(ItemDef d)
        {
            return $"{d.name}={ItemCatalog.FindItemIndex(d.name)}/{d.tier}";
        }
    }
}
