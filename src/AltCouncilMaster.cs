/*
 * Builds the AI master prefab that drives Variants. It clones the mage monster master, points it
 * at the caster's body prefab, removes the inherited skill drivers, adds new ones and registers
 * the master as content. The AI takes the first driver whose conditions hold, so the order of the
 * calls in AddDrivers is the order of priority, from leashing back to a distant leader down to
 * waiting beside it.
 */
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace KangMod
{
	internal static class AltCouncilMaster
	{
		internal static GameObject Create(GameObject body)
		{
			// Passing true registers the clone as a networked prefab so clients can spawn it.
			var master = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageMonsterMaster.prefab").WaitForCompletion(), "KangMonsterMaster", true);
			master.GetComponent<CharacterMaster>().bodyPrefab = body;
			// DestroyImmediate removes the old drivers at once, so only the new ones appear in
			// component order.
			foreach (var driver in master.GetComponents<AISkillDriver>())
				Object.DestroyImmediate(driver);
			AddDrivers(master);
			ContentAddition.AddMaster(master);
			return master;
		}

		private static void AddDrivers(GameObject m)
		{
			// With a minimum distance of 60 this only matches when the leader is over 60 units
			// away, and it outranks combat so a stray Variant returns first; the 3s override keeps
			// it on this driver for that long.
			var leash = Driver(m, "LeashToLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtMoveTarget, 60f);
			leash.shouldSprint = true;
			leash.driverUpdateTimerOverride = 3f;
			// Fires the utility only when health is at or below 40% and damage was taken within
			// the last 1.5s.
			var defend = Driver(m, "UtilityWhenHurt", SkillSlot.Utility, AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.StrafeMovetarget, AISkillDriver.AimType.AtCurrentEnemy);
			defend.requireSkillReady = true;
			defend.maxUserHealthFraction = .4f;
			defend.maxUserTimeSinceDamaged = 1.5f;
			defend.noRepeat = true;
			// Secondary is used within 35 units with line of sight, only when ready and the aim
			// has been confirmed.
			var secondary = Driver(m, "Secondary", SkillSlot.Secondary, AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.StrafeMovetarget, AISkillDriver.AimType.AtCurrentEnemy, maxDistance: 35f);
			secondary.requireSkillReady = true;
			secondary.selectionRequiresTargetLoS = true;
			secondary.activationRequiresAimConfirmation = true;
			secondary.buttonPressType = AISkillDriver.ButtonPressType.TapContinuous;
			secondary.noRepeat = true;
			// Within 25 units the Variant strafes and holds primary.
			var primaryStrafe = Driver(m, "PrimaryStrafe", SkillSlot.Primary, AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.StrafeMovetarget, AISkillDriver.AimType.AtCurrentEnemy, maxDistance: 25f);
			primaryStrafe.selectionRequiresTargetLoS = true;
			primaryStrafe.activationRequiresAimConfirmation = true;
			primaryStrafe.buttonPressType = AISkillDriver.ButtonPressType.Hold;
			// Between 25 and 45 units it closes in while still holding primary.
			var primaryChase = Driver(m, "PrimaryChase", SkillSlot.Primary, AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtCurrentEnemy, 25f, 45f);
			primaryChase.selectionRequiresTargetLoS = true;
			primaryChase.activationRequiresAimConfirmation = true;
			primaryChase.buttonPressType = AISkillDriver.ButtonPressType.Hold;
			// Without distance bounds this catches any enemy left, in practice those beyond 45
			// units or out of sight, and sprints toward them.
			var chase = Driver(m, "ChaseEnemy", SkillSlot.None, AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtMoveTarget);
			chase.shouldSprint = true;
			// With no enemy it sprints back once over 15 units from the leader.
			var catchUp = Driver(m, "ReturnToLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, AISkillDriver.MovementType.ChaseMoveTarget, AISkillDriver.AimType.AtMoveTarget, 15f);
			catchUp.shouldSprint = true;
			// The last fallback: stop and face the leader.
			Driver(m, "WaitNearLeader", SkillSlot.None, AISkillDriver.TargetType.CurrentLeader, AISkillDriver.MovementType.Stop, AISkillDriver.AimType.AtCurrentLeader);
		}

		/// <summary>
		/// By default the distance window is 0 to infinity, so the driver matches at any range.
		/// </summary>
		private static AISkillDriver Driver(GameObject m, string name, SkillSlot slot, AISkillDriver.TargetType target, AISkillDriver.MovementType move, AISkillDriver.AimType aim, float minDistance = 0f, float maxDistance = float.PositiveInfinity)
		{
			var driver = m.AddComponent<AISkillDriver>();
			driver.customName = name;
			driver.skillSlot = slot;
			driver.moveTargetType = target;
			driver.movementType = move;
			driver.aimType = aim;
			driver.minDistance = minDistance;
			driver.maxDistance = maxDistance;
			return driver;
		}
	}
}
