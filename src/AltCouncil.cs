/*
 * Adds a summon skill that spawns temporary AI copies of the caster, called Variants, and tells
 * them apart by a marker item. Create builds the marker item, a deployable slot, the AI master and
 * the skill def once, then returns the cached def on later calls. It also hooks stat recalculation
 * so marked bodies deal half damage. Marker and Gummy clone indices are read after the game loads;
 * until then IsCouncilClone is false and CanSummon allows summoning. AltCouncilSkillDef makes
 * readiness depend on CanSummon, and AltCouncilSummon plays the gesture and calls
 * AltCouncilSpawn.SummonServer on the server.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EntityStates;

namespace KangMod
{
	public static partial class AltCouncil
	{
		public const int CloneCount = 3;
		public const int SlotLimit = 3;
		public const float Lifetime = 12f;
		public const float DamageMultiplier = 0.5f;
		public const float Cooldown = 40f;
		public static ItemDef MarkerItem { get; private set; }
		public static DeployableSlot Slot { get; private set; }
		public static GameObject AiMaster { get; private set; }
		public static SkillDef Skill { get; private set; }

		public static SkillDef Create(GameObject body)
		{
			// Returning the cached def keeps a second call from registering another deployable
			// slot, another master and a second copy of the stat hook.
			if (Skill)
				return Skill;
			var locator = body.GetComponent<SkillLocator>();
			MarkerItem = CreateMarker();
			// The limit is the constant SlotLimit whatever the master or count multiplier passed
			// in; AltCouncilSpawn puts every spawned Variant in this slot.
			Slot = DeployableAPI.RegisterDeployableSlot((master, countMultiplier) => SlotLimit);
			KangPassives.RegisterVariantSlot(Slot);
			AiMaster = AltCouncilMaster.Create(body);
			// The hook runs for every body that recalculates stats and filters by the marker
			// inside ApplyDamagePenalty.
			RecalculateStatsAPI.GetStatCoefficients += ApplyDamagePenalty;
			// Item indices are only final once the game has loaded.
			RoR2Application.onLoad += () =>
			{
				// Until this runs markerIndex is None, so IsCouncilClone returns false for every
				// inventory.
				markerIndex = MarkerItem.itemIndex;
				// Without the DLC item, gummyIndex stays None and CanSummon skips the Gummy check.
				gummyIndex = DLC1Content.Items.GummyCloneIdentifier
					? DLC1Content.Items.GummyCloneIdentifier.itemIndex
					: ItemIndex.None;
			};
			// A custom SkillDef instance is passed so its IsReady override applies; a body without
			// a SkillLocator gets a null family slot.
			var skill = Kang.NewSkill("KangCouncil", "KANG_SPECIAL_COUNCIL", typeof(AltCouncilSummon), "Weapon",
				locator ? locator.special : null, ScriptableObject.CreateInstance<AltCouncilSkillDef>());
			skill.baseRechargeInterval = Cooldown;
			skill.interruptPriority = EntityStates.InterruptPriority.PrioritySkill;
			skill.mustKeyPress = true;
			skill.cancelSprintingOnActivation = true;
			skill.isCombatSkill = true;
			Skill = skill;
			LanguageAPI.Add("KANG_SPECIAL_COUNCIL_NAME", "Council of Kangs");
			LanguageAPI.Add("KANG_SPECIAL_COUNCIL_DESC", "Summon <style=cIsUtility>3 Variants of yourself</style> from collapsing timelines for 12 seconds. They fight with your skills and <style=cIsUtility>carry your items</style>, but deal <style=cIsDamage>50% damage</style>.");
			LanguageAPI.Add("KANG_SPECIAL_COUNCIL_MARKER_NAME", "Council Variant");
			LanguageAPI.Add("KANG_SPECIAL_COUNCIL_MARKER_PICKUP", "Marks a temporary Variant summoned by Council of Kangs.");
			LanguageAPI.Add("KANG_SPECIAL_COUNCIL_MARKER_DESC", "Marks a temporary Variant summoned by Council of Kangs. It deals 50% damage and cannot call a council of its own.");
			LanguageAPI.Add("KANG_SPECIAL_COUNCIL_MARKER_LORE", "A Kang from a timeline that is already ending.");
			return skill;
		}

		private static ItemIndex markerIndex = ItemIndex.None;
		private static ItemIndex gummyIndex = ItemIndex.None;
		internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("KangMod.Council");

		public static bool IsCouncilClone(CharacterBody body)
		{
			return body && IsCouncilClone(body.inventory);
		}

		public static bool IsCouncilClone(Inventory inventory)
		{
			// Only permanent item counts are checked.
			return inventory && markerIndex != ItemIndex.None && inventory.GetItemCountPermanent(markerIndex) > 0;
		}

		/// <summary>
		/// A Variant cannot summon another. Gummy clones are summoner copies, not
		/// Variants, so they simply never summon.
		/// </summary>
		internal static bool CanSummon(CharacterBody body)
		{
			var inventory = body ? body.inventory : null;
			if (!inventory)
				return true; // inventory not built yet
			if (IsCouncilClone(inventory))
				return false;
			// A normal caster holding neither item gets true; a Gummy clone has one or more Gummy
			// identifiers and gets false.
			return gummyIndex == ItemIndex.None || inventory.GetItemCountPermanent(gummyIndex) <= 0;
		}

		private static void ApplyDamagePenalty(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
		{
			// The total damage multiplier is scaled by 0.5, so a Variant with the caster's stats
			// and items deals half the caster's damage.
			if (IsCouncilClone(body))
				args.damageTotalMult *= DamageMultiplier;
		}
	}

	public class AltCouncilSkillDef : SkillDef
	{
		public override bool IsReady(GenericSkill skillSlot)
		{
			// Both the usual cooldown and stock checks and CanSummon must pass, so a Variant using
			// the same body never has the skill ready.
			return base.IsReady(skillSlot) && AltCouncil.CanSummon(skillSlot.characterBody);
		}
	}

	/// <summary>
	/// Cast state for the council: a brief canned summon gesture, with the clones spawned
	/// the moment it begins (server only).
	/// </summary>
	public class AltCouncilSummon : BaseSkillState
	{
		private const float BaseDuration = 0.5f;
		private float duration;

		public override void OnEnter()
		{
			base.OnEnter();
			// Attack speed shortens the cast: at an attack speed of 2 the duration is 0.25s.
			duration = BaseDuration / attackSpeedStat;
			PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", duration);
			// Ritual opens the moment the spell is cast: animation and cast sound.
			KangSfx.Play("Play_item_use_gateway_create", gameObject);
			// Clones spawn at once on cast, not when the state ends; SummonServer repeats the
			// server and CanSummon checks itself.
			if (NetworkServer.active)
				AltCouncilSpawn.SummonServer(characterBody);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// Only the authority moves the state machine on, once the scaled duration has passed.
			if (isAuthority && fixedAge >= duration)
				outer.SetNextStateToMain();
		}

		public override void OnExit()
		{
			// The closing gesture plays however the state is left, including when it is
			// interrupted.
			PlayAnimation("Gesture, Additive", "FireWall");
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			// Only skills with Skill priority or higher can cut this cast short.
			return InterruptPriority.Skill;
		}
	}
}
