using R2API;
using RoR2;
using UnityEngine;

namespace KangMod
{
	public static partial class AltCouncil
	{
		/// <summary>
		/// The item stamped on each Council Variant so it can be told apart; its tokens are the
		/// KANG_SPECIAL_COUNCIL_MARKER_* ones that Create adds.
		/// </summary>
		private static ItemDef CreateMarker()
		{
			var def = ScriptableObject.CreateInstance<ItemDef>();
			def.name = "KangCouncilMarker";
			def.nameToken = "KANG_SPECIAL_COUNCIL_MARKER_NAME";
			def.pickupToken = "KANG_SPECIAL_COUNCIL_MARKER_PICKUP";
			def.descriptionToken = "KANG_SPECIAL_COUNCIL_MARKER_DESC";
			def.loreToken = "KANG_SPECIAL_COUNCIL_MARKER_LORE";
			def.tags = new[] { ItemTag.CannotCopy };
			def.canRemove = false;
			ContentAddition.AddItemDef(def);
			return def;
		}
	}
}
