using RoR2;

namespace KangMod.TimeItems
{
    // Stolen Second: a Tier 1 item with its tokens and icon; KangItems lists it with its catalog index.
    internal static class ItemsStolenSecond
    {
        private const string Token = "KANG_ITEM_STOLENSECOND";
        public static ItemDef Def;

        internal static void Init()
        {
            Def = ItemsShared.AddItem("KangStolenSecond", Token, ItemsShared.Tier1, "StolenSecond", null);
            ItemsShared.Lang(Token, "Stolen Second", "A second taken from another timeline.",
                "A second taken from another timeline.", "It was never yours, and it is already spent.");
        }
    }
}
