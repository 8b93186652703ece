/*
 * Builds a spawn card that puts a copy of a living owner's inventory onto a separate AI master
 * prefab, then clears the items that must not carry over. FromOwner checks its inputs, fills the
 * card from the owner with CopyDataFromMaster, swaps in the AI prefab and strips stacks, in that
 * order. UseOwnerLevel is attached as the pre-spawn hook, so it runs on the spawned master during
 * spawn setup.
 */
namespace KangMod
{
    using RoR2;

    class AltCouncilSpawnCard : MasterCopySpawnCard
    {
        internal static AltCouncilSpawnCard FromOwner(CharacterMaster owner, UnityEngine.GameObject aiMasterPrefab)
        {
            // Returns null when the owner is missing or bodiless or the prefab is absent, so
            // callers must handle a null card.
            if (!owner || !owner.GetBody() || !aiMasterPrefab)
            {
                return null;
            }

            var card = UnityEngine.ScriptableObject.CreateInstance<AltCouncilSpawnCard>();
            card.onPreSpawnSetup = UseOwnerLevel;
            // Only inventory data is copied here (copyMaster is false); the prefab is set on the
            // next line to the AI master.
            CopyDataFromMaster(card, owner, copyInventory: true, copyMaster: false);
            card.prefab = aiMasterPrefab;
            // Stripping must come after the copy because it edits the stack arrays that the copy
            // just filled.
            card.StripItems();
            return card;
        }

        /// <summary>
        /// Zeroes a slot in the permanent, rental and temporary arrays when the item has no
        /// definition, is tagged CannotCopy, or is either extra-life item. For example, slot 5 with
        /// stack 0 and rental 2 counts as held and gets checked.
        /// </summary>
        void StripItems()
        {
            if (this.srcItemStacks == null)
            {
                return;
            }

            // ItemIndex.None stands in when the def is not loaded, so that comparison never
            // matches a held slot.
            var lostExtraLife = RoR2Content.Items.ExtraLife ? RoR2Content.Items.ExtraLife.itemIndex : ItemIndex.None;
            var lostExtraLifeVoid = DLC1Content.Items.ExtraLifeVoid ? DLC1Content.Items.ExtraLifeVoid.itemIndex : ItemIndex.None;

            for (var index = 0; index < this.srcItemStacks.Length; index++)
            {
                // The rental and temporary arrays may be null or shorter than srcItemStacks, so
                // each one is bounds-checked before it is read.
                var held = this.srcItemStacks[index] != 0 ||
                           this.srcRentalItemStacks != null && index < this.srcRentalItemStacks.Length && this.srcRentalItemStacks[index] != 0 ||
                           this.srcTempItemRawValues != null && index < this.srcTempItemRawValues.Length && this.srcTempItemRawValues[index] != 0f;
                if (!held)
                {
                    continue;
                }

                var itemIndex = (ItemIndex)index;
                var item = ItemCatalog.GetItemDef(itemIndex);
                if (item && !item.ContainsTag(ItemTag.CannotCopy) && itemIndex != lostExtraLife && itemIndex != lostExtraLifeVoid)
                {
                    continue;
                }

                this.srcItemStacks[index] = 0;
                if (this.srcRentalItemStacks != null && index < this.srcRentalItemStacks.Length)
                {
                    this.srcRentalItemStacks[index] = 0;
                }

                if (this.srcTempItemRawValues != null && index < this.srcTempItemRawValues.Length)
                {
                    this.srcTempItemRawValues[index] = 0f;
                }
            }
        }

        /// <summary>
        /// Removes every permanent UseAmbientLevel stack from the spawned inventory; it does
        /// nothing without an inventory or without that item def.
        /// </summary>
        static void UseOwnerLevel(CharacterMaster spawned)
        {
            var inventory = spawned ? spawned.inventory : null;
            var ambientLevel = RoR2Content.Items.UseAmbientLevel;
            if (!inventory || !ambientLevel)
            {
                return;
            }

            var count = inventory.GetItemCountPermanent(ambientLevel.itemIndex);
            if (count > 0)
            {
                inventory.RemoveItemPermanent(ambientLevel.itemIndex, count);
            }
        }
    }
}
