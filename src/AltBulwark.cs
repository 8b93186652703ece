using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace KangMod
{
	/// <summary>
	/// Quantum Bulwark: a shield that erases enemy projectiles outright and redirects
	/// up to 10 of them back at their shooter, for 100% damage each.
	/// </summary>
	public static class AltBulwark
	{
		/// <summary>
		/// Runs once at setup. It blocks on the Addressables load, so the shell's static mesh,
		/// radius and materials exist before any cast.
		/// </summary>
		public static SkillDef Create(GameObject body)
		{
			// Bubble shield mesh with the largest extent wins; its materials are tinted.
			var bubble = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBubbleShield.prefab")
				.WaitForCompletion()
				.GetComponentsInChildren<MeshFilter>(true)
				.Where(f => f.sharedMesh && f.GetComponent<MeshRenderer>())
				.OrderByDescending(f => MaxExtent(f.sharedMesh))
				.FirstOrDefault();
			// When no usable mesh is found, shellMesh stays null. Refresh then never builds a
			// shell, but the field still erases projectiles.
			if (bubble)
			{
				BulwarkField.shellMesh = bubble.sharedMesh;
				// Floored because Refresh divides EraseRadius by this. A zero-size mesh would
				// otherwise give an infinite scale.
				BulwarkField.shellRadius = Mathf.Max(0.01f, MaxExtent(bubble.sharedMesh));
				BulwarkField.shellMaterials = bubble.GetComponent<MeshRenderer>().sharedMaterials
					.Where(m => m)
					.Select(m => KangVfx.TintMaterial(m, KangVfx.Magenta, KangVfx.Cyan))
					.ToArray();
				Debug.Log($"[Kang] Bulwark shell <- {bubble.name} mesh={bubble.sharedMesh.name} r={BulwarkField.shellRadius:0.##} mats={BulwarkField.shellMaterials.Length}");
			}
			else
				Debug.LogWarning("[Kang] Bulwark: no mesh in EngiBubbleShield.prefab, the shell will be invisible");
			var skill = Kang.NewSkill("KangQuantumBulwark", "KANG_UTILITY_BULWARK",
				typeof(QuantumBulwark), "Body", body.GetComponent<SkillLocator>().utility, null);
			skill.baseRechargeInterval = 12f;
			skill.interruptPriority = EntityStates.InterruptPriority.Skill;
			// Keeps the default icon when no icon is registered under this name.
			skill.icon = KangIcons.Get("QuantumBulwark") ?? skill.icon;
			LanguageAPI.Add("KANG_UTILITY_BULWARK_NAME", "Quantum Bulwark");
			LanguageAPI.Add("KANG_UTILITY_BULWARK_DESC",
				"Gain a <style=cIsHealing>barrier</style> worth <style=cIsHealing>30% of your max health</style> and knock back " +
				"nearby enemies for <style=cIsDamage>200% damage</style>. For 2.5s, enemy projectiles that " +
				"reach you are <style=cIsUtility>absorbed</style> and <style=cIsUtility>redirected</style> at their shooter for " +
				"<style=cIsDamage>100% damage</style> each, up to 10 times.");
			return skill;
		}

		/// <summary>
		/// Largest half-size on any axis, used as the mesh's radius. Extents (2, 3, 1) give 3.
		/// </summary>
		private static float MaxExtent(Mesh m)
		{
			var e = m.bounds.extents;
			return Mathf.Max(e.x, Mathf.Max(e.y, e.z));
		}
	}

	/// <summary>
	/// The shield burst: barrier paid onto the caster, a detonation, and the shell that
	/// stays up for <see cref="BulwarkField"/>'s duration.
	/// </summary>
	public class QuantumBulwark : BaseSkillState
	{
		private const float BarrierFraction = .30f;
		private const float PulseDamage = 2f;
		private const float PulseRadius = 8f;
		private const float PulseForce = 1900f;
		private const float PulseLift = 600f;
		private const float PulseEffectScale = 1f;

		/// <summary>
		/// Runs on every peer. The field is set up everywhere, the barrier only on the server, and
		/// the blast only on the authority, so each happens once.
		/// </summary>
		public override void OnEnter()
		{
			base.OnEnter();
			KangSfx.Play("Play_lunar_golem_attack2_shieldActivate", gameObject);
			KangSfx.Play("Play_lunar_golem_attack1_explode", gameObject);
			GetComponent<KangSeq>()?.Play("BulwarkBurst", 1f);
			GameFeel.Kick(characterBody, 0.8f);
			// The field runs on every client so the shell shows; re-entry just refreshes it.
			if (!TryGetComponent(out BulwarkField field))
				field = gameObject.AddComponent<BulwarkField>();
			field.Refresh();
			// fullCombinedHealth includes shield. 200 health plus 50 shield gives a 75 barrier.
			if (NetworkServer.active)
				healthComponent.AddBarrier(healthComponent.fullCombinedHealth * BarrierFraction);
			// Everything below runs on the authority only, so the blast and its effect fire once
			// per cast.
			if (!isAuthority)
				return;
			// Shockwave: knockback plus damage.
			new BlastAttack
			{
				attacker = gameObject,
				inflictor = gameObject,
				teamIndex = GetTeam(),
				position = characterBody.corePosition,
				radius = PulseRadius,
				baseDamage = damageStat * PulseDamage,
				procCoefficient = 1f,
				crit = RollCrit(),
				baseForce = PulseForce,
				bonusForce = Vector3.up * PulseLift,
				damageType = DamageSource.Utility,
				falloffModel = BlastAttack.FalloffModel.None,
				attackerFiltering = AttackerFiltering.NeverHitSelf,
			}.Fire();
			if (KangVfx.BigExplosion)
				EffectManager.SpawnEffect(KangVfx.BigExplosion,
					new EffectData { origin = characterBody.corePosition, scale = PulseEffectScale }, true);
			// The state ends on the frame it starts. The lasting shield is the BulwarkField, not
			// this state.
			outer.SetNextStateToMain();
		}
	}

	/// <summary>
	/// The projectile shield itself: hostile projectiles in range are erased and
	/// redirected at their owner for <see cref="RedirectDamage"/>. Erasure runs on the server.
	/// </summary>
	public class BulwarkField : MonoBehaviour
	{
		private const float Duration = 2.5f;
		private const float EraseRadius = 3.5f;
		private const float RedirectDamage = 1f;
		private const int MaxRedirects = 10;
		/// <summary>
		/// Shared by every field. Each EraseProjectiles call fills it and clears it before
		/// returning, so no field sees another's entries. Projectiles are collected first and
		/// handled after the tracker's list has been walked.
		/// </summary>
		private static readonly System.Collections.Generic.List<ProjectileController> caught
			= new System.Collections.Generic.List<ProjectileController>();
		// Shell resources, baked by AltBulwark.Create once.
		internal static Mesh shellMesh;
		internal static Material[] shellMaterials;
		internal static float shellRadius = 1f;

		private CharacterBody body;
		private GameObject shell;
		private float timeLeft;
		private int redirectsLeft;

		private void Awake()
		{
			body = GetComponent<CharacterBody>();
		}

		/// <summary>
		/// Re-entering mid-shield refreshes rather than stacking: one 10-redirect budget,
		/// one shell, a full window from the latest cast.
		/// </summary>
		public void Refresh()
		{
			// Timer and budget both reset in full. A recast mid-shield gives 2.5s and 10 redirects
			// from that moment, and nothing stacks.
			timeLeft = Duration;
			redirectsLeft = MaxRedirects;
			// At most one shell per field, and none when no mesh was found.
			if (shell || !shellMesh)
				return;
			// The shell is scaled out to match EraseRadius.
			shell = new GameObject("KangBulwarkShell");
			shell.AddComponent<MeshFilter>().sharedMesh = shellMesh;
			shell.AddComponent<MeshRenderer>().sharedMaterials = shellMaterials;
			shell.transform.SetParent(transform, false);
			// Placed at the core, then kept at that offset from the parent as the body moves.
			shell.transform.position = body ? body.corePosition : transform.position;
			// Scales the mesh's largest extent to EraseRadius. A shellRadius of 5 gives a scale of
			// 0.7, so the shell reaches 3.5.
			shell.transform.localScale = Vector3.one * (EraseRadius / shellRadius);
		}

		private void FixedUpdate()
		{
			// The countdown runs on every peer, so clients drop the shell when the server stops
			// erasing.
			timeLeft -= Time.fixedDeltaTime;
			// Ends on timeout, on a missing body or health component, or on death. A later cast
			// adds a fresh component.
			if (timeLeft <= 0f || !body || !body.healthComponent || !body.healthComponent.alive)
			{
				// Only this component is removed, not the GameObject, so OnDestroy has to remove
				// the shell itself.
				Destroy(this);
				return;
			}
			if (NetworkServer.active)
				EraseProjectiles();
		}

		/// <summary>
		/// Hostile projectiles inside the shell are erased on the spot and, while charges
		/// remain, re-emitted as bullets at their owner. Non-hostile projectiles (yours,
		/// an ally's) are never touched.
		/// </summary>
		private void EraseProjectiles()
		{
			var center = body.corePosition;
			var team = body.teamComponent.teamIndex;
			foreach (var projectile in InstanceTracker.GetInstancesList<ProjectileController>())
			{
				// Skips undeletable projectiles, projectiles with no team filter, and any on the
				// caster's team. The check is strict, so a projectile exactly 3.5 away is left
				// alone.
				if (!projectile.cannotBeDeleted && projectile.teamFilter && projectile.teamFilter.teamIndex != team && (projectile.transform.position - center).sqrMagnitude < EraseRadius * EraseRadius)
					caught.Add(projectile);
			}
			foreach (var projectile in caught)
			{
				if (KangVfx.Impact)
					EffectManager.SpawnEffect(KangVfx.Impact,
						new EffectData { origin = projectile.transform.position }, true);
				// A charge is spent only when a bullet was actually fired. At 0 charges,
				// projectiles are still erased but nothing is sent back.
				if (redirectsLeft > 0 && Redirect(projectile.owner))
					redirectsLeft--;
				// Erased whether or not it was redirected.
				Destroy(projectile.gameObject);
			}
			caught.Clear();
		}

		/// <summary>
		/// Fires a straight bullet at the shooter.
		/// </summary>
		private bool Redirect(GameObject shooter)
		{
			// A missing, bodiless or dead shooter gets no bullet, and no charge is spent.
			var target = shooter ? shooter.GetComponent<CharacterBody>() : null;
			if (!target || !target.healthComponent || !target.healthComponent.alive)
				return false;
			var from = body.corePosition;
			var to = target.corePosition - from;
			new BulletAttack
			{
				owner = gameObject,
				weapon = gameObject,
				origin = from,
				aimVector = to.normalized,
				maxDistance = to.magnitude + 2f,
				radius = .3f,
				smartCollision = true,
				damage = body.damage * RedirectDamage,
				procCoefficient = 1f,
				force = 200f,
				isCrit = body.RollCrit(),
				damageType = DamageSource.Utility,
				tracerEffectPrefab = KangVfx.Tracer,
				hitEffectPrefab = KangVfx.Impact,
			}.Fire();
			return true;
		}

		private void OnDestroy()
		{
			if (shell)
				Destroy(shell);
		}
	}
}
