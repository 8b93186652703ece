/*
 * Spawns Variants on the server. SummonServer checks the caster, seeds an RNG and takes the
 * caster's flattened aim yaw, then tries one ring spot per clone. SpawnOne builds a spawn card
 * copied from the owner, stamps the marker and falls back from the ring spot to a spot near the
 * caster, then to the caster's feet. OnSpawnedServer ties each new master to the owner's
 * deployable slot, gives it a lifetime timer, opens a rift effect and puts the body into the Gummy
 * clone spawn state.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace KangMod
{
	internal static class AltCouncilSpawn
	{
		private const float RingRadius = 3f;
		private const float MaxDrop = 3f;

		internal static void SummonServer(CharacterBody summoner)
		{
			if (!NetworkServer.active)
				return;
			var owner = summoner ? summoner.master : null;
			if (!owner || !AltCouncil.AiMaster || !DirectorCore.instance || !Run.instance)
				return;
			if (!AltCouncil.CanSummon(summoner))
				return;
			// The run seed is mixed with the whole seconds of run time, so casts at different
			// seconds draw different placement randomness.
			var rng = new Xoroshiro128Plus(Run.instance.seed + (ulong)Run.instance.fixedTime);
			// Three positions on a ring around the caster, all facing the aim direction.
			var forward = Vector3.ProjectOnPlane(summoner.inputBank ? summoner.inputBank.aimDirection : summoner.transform.forward, Vector3.up);
			// Aiming almost straight up or down flattens to near zero, so the body's forward is
			// used instead.
			if (forward.sqrMagnitude < .01f)
				forward = summoner.transform.forward;
			var yaw = Quaternion.LookRotation(forward.normalized).eulerAngles.y;
			var facing = Quaternion.Euler(0f, yaw, 0f);
			var spawned = 0;
			for (var i = 0; i < AltCouncil.CloneCount; i++)
			{
				// With yaw 0 the angles are 90, 180 and 270: right, behind and left, which leaves
				// the front clear.
				var angle = yaw + 90f * (i + 1);
				if (SpawnOne(summoner, owner, RingSpot(summoner, angle), facing, rng))
					spawned++;
			}
			if (spawned < AltCouncil.CloneCount)
				AltCouncil.Log.LogWarning($"Council of Kangs spawned {spawned}/{AltCouncil.CloneCount} Variants (no valid ground near the caster).");
		}

		/// <summary>
		/// A ring point on the ground near the caster, or null when the ring sits over a
		/// cliff or void. Blocked directions are pulled in to the wall.
		/// </summary>
		private static Vector3? RingSpot(CharacterBody summoner, float angle)
		{
			var origin = summoner.corePosition;
			var horizontal = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
			var distance = RingRadius;
			// The wall hit pulls the point back by the 0.5 sphere radius; a wall at 2 units puts
			// it at 1.5.
			if (Physics.SphereCast(origin, .5f, horizontal, out var wall, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
				distance = Mathf.Max(0f, wall.distance - .5f);
			var probe = origin + horizontal * distance + Vector3.up;
			// With the probe 2 units above the feet, dropMax is 2 + 3 = 5, so ground up to 3 units
			// below the caster's feet is accepted.
			var dropMax = probe.y - summoner.footPosition.y + MaxDrop;
			if (Physics.Raycast(probe, Vector3.down, out var ground, dropMax, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
				return ground.point;
			return null; // cliff edge or void
		}

		private static bool SpawnOne(CharacterBody summoner, CharacterMaster owner, Vector3? spot, Quaternion facing, Xoroshiro128Plus rng)
		{
			var card = AltCouncilSpawnCard.FromOwner(owner, AltCouncil.AiMaster);
			if (!card)
				return false;
			try
			{
				// Stamps the Variant marker, so Variants can be told apart from Gummy Clones.
				card.GiveItem(AltCouncil.MarkerItem);
				// A null ring spot skips direct placement and goes straight to the approximate
				// rule.
				if (spot != null && TrySpawn(card, Direct(spot.Value, facing), summoner, owner, rng))
					return true;
				var placement = new DirectorPlacementRule
				{
					placementMode = DirectorPlacementRule.PlacementMode.Approximate,
					spawnOnTarget = summoner.transform,
					minDistance = 2f,
					maxDistance = 12f,
				};
				if (TrySpawn(card, placement, summoner, owner, rng))
					return true;
				return TrySpawn(card, Direct(summoner.footPosition, facing), summoner, owner, rng);
			}
			finally
			{
				// The card is discarded after each clone's attempts, whether one of them worked or
				// not.
				Object.Destroy(card);
			}
		}

		private static DirectorPlacementRule Direct(Vector3 position, Quaternion rotation)
		{
			return new DirectorPlacementRule
			{
				placementMode = DirectorPlacementRule.PlacementMode.Direct,
				position = position,
				rotation = rotation,
			};
		}

		private static bool TrySpawn(SpawnCard card, DirectorPlacementRule rule, CharacterBody summoner, CharacterMaster owner, Xoroshiro128Plus rng)
		{
			var request = new DirectorSpawnRequest(card, rule, rng)
			{
				teamIndexOverride = owner.teamIndex,
				ignoreTeamMemberLimit = true,
				summonerBodyObject = summoner.gameObject,
			};
			request.onSpawnedServer += (result) => OnSpawnedServer(result, owner);
			// A spawn counts as done when the director returns an object.
			return DirectorCore.instance.TrySpawnObject(request) != null;
		}

		private static void OnSpawnedServer(SpawnCard.SpawnResult result, CharacterMaster owner)
		{
			if (!result.success || !result.spawnedInstance)
				return;
			var master = result.spawnedInstance.GetComponent<CharacterMaster>();
			if (!master)
				return;
			var deployable = result.spawnedInstance.AddComponent<Deployable>();
			// Undeploying the clone kills it.
			deployable.onUndeploy ??= new UnityEvent();
			// When the owner's slot undeploys this clone, its master is killed outright.
			deployable.onUndeploy.AddListener(master.TrueKill);
			if (owner)
				owner.AddDeployable(deployable, AltCouncil.Slot);
			// The timer ends the Variant after Lifetime seconds even if it is never undeployed.
			result.spawnedInstance.AddComponent<MasterSuicideOnTimer>().lifeTimer = AltCouncil.Lifetime;
			var body = master.GetBodyObject();
			if (!body)
				return;
			var cb = body.GetComponent<CharacterBody>();
			// Visual only: a rift opens at the clone's feet.
			if (cb && KangVfx.RiftOpen)
				EffectManager.SpawnEffect(KangVfx.RiftOpen,
					new EffectData { origin = cb.footPosition, rotation = Util.QuaternionSafeLookRotation(Vector3.up) }, true);
			// Only the first state machine named Body is switched to the spawn state.
			foreach (var sm in body.GetComponents<EntityStateMachine>())
			{
				if (sm.customName != "Body")
					continue;
				sm.SetState(new EntityStates.GummyClone.GummyCloneSpawnState());
				break;
			}
		}
	}
}
