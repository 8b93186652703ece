/*
 * Builds a utility skill with two charges that blinks the body about 25 m with no hurtboxes.
 * Create loads and tints the Void blink muzzle flash as the door effect and registers the
 * SkillDef. In TimeDoorBlink, the authority picks the start point and direction, which are
 * serialized to the other copies. Every copy hides the model, disables hurtboxes and shows the
 * door and afterimage. The server also opens a TimeDoorWard at the start that deletes enemy
 * projectiles for a second. Each physics step the authority adds root motion along the direction.
 * OnExit undoes the hiding, shows the exit door and leaves the body moving at its move speed.
 */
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
    /// <summary>Utility: short time-door blink with a 2-charge stock. Details on <see cref="TimeDoorBlink"/>.</summary>
    public static class TimeDoor
    {
        public const float Distance = 25f;
        public const float BlinkDuration = 0.2f;
        public const float MaxPitch = 0.35f;    // ~20 degrees
        public const float EraseRadius = 6f;
        public const float DoorLinger = 1f;
        public const float Cooldown = 6f;
        public const int Charges = 2;

        // The doors are the Void blink muzzle flash, tinted amber and gold.
        internal const string EnterSound = "Play_imp_attack_blink";
        internal const string ExitSound = "Play_imp_overlord_teleport_end";

        /// <summary>
        /// Stays null if the Addressables load fails. SpawnDoor then shows nothing.
        /// </summary>
        internal static GameObject doorEffect;

        private static Color Amber => KangVfx.Amber;
        private static Color Gold => KangVfx.Gold;

        public static SkillDef Create(GameObject body)
        {
            GameObject entry = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab").WaitForCompletion();
            if (entry)
            {
                doorEffect = PrefabAPI.InstantiateClone(entry, "KangTimeDoorEffect", false);
                // Logs whatever KangVfx.Tint returns for the cloned effect.
                Debug.Log($"[Kang] TimeDoor door <- RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab: {KangVfx.Tint(doorEffect, Amber, Gold)}");
                ContentAddition.AddEffect(doorEffect);
            }
            else
            {
                Debug.LogError("[Kang] TimeDoor: failed to load RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab, the doors will be invisible");
            }

            SkillDef def = Kang.NewSkill("KangTimeDoor", "KANG_UTILITY_TIMEDOOR",
                typeof(TimeDoorBlink), "Body", body.GetComponent<SkillLocator>().utility);
            def.baseRechargeInterval = Cooldown;
            // Up to two blinks can be stored. Each recharges on the 6 s interval.
            def.baseMaxStock = Charges;
            def.interruptPriority = InterruptPriority.Skill;
            def.isCombatSkill = false;
            def.mustKeyPress = true;
            // Using the blink does not end a sprint.
            def.cancelSprintingOnActivation = false;
            def.icon = KangIcons.Get("TimeDoor") ?? def.icon;

            LanguageAPI.Add("KANG_UTILITY_TIMEDOOR_NAME", "Time Door");
            LanguageAPI.Add("KANG_UTILITY_TIMEDOOR_DESC",
                $"<style=cIsUtility>Blink</style> up to {Distance:0}m through a time door in the direction you are moving, " +
                "<style=cIsUtility>intangible</style> on the way. Enemy projectiles near the door you left are <style=cIsUtility>erased</style>. " +
                $"Hold up to <style=cIsUtility>{Charges}</style> charges.");

            return def;
        }

        internal static void SpawnDoor(Vector3 pos, Vector3 dir)
        {
            if (doorEffect)
            {
                // Spawned locally and not sent over the network. Every copy of the blink state
                // runs this itself.
                EffectManager.SpawnEffect(doorEffect,
                    new EffectData { origin = pos, rotation = Util.QuaternionSafeLookRotation(dir) }, false);
            }
        }
    }

    /// <summary>
    /// A short blink: he vanishes, loses his hurtboxes, and is carried along the chosen direction
    /// before reappearing. Enemy projectiles near the start point are erased for a second.
    /// </summary>
    public class TimeDoorBlink : BaseSkillState
    {
        /// <summary>
        /// Radius of the sphere cast that ClearDistance uses to place the afterimage.
        /// </summary>
        const float stepRadius = 0.5f;
        const float stepLength = TimeDoor.Distance;
        /// <summary>
        /// The blink covers the full Distance in this time, about 125 m/s at 25 m over 0.2 s.
        /// </summary>
        const float duration = TimeDoor.BlinkDuration;

        Vector3 start;
        Vector3 direction;
        CharacterModel model;
        HurtBoxGroup hurtboxes;

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority chooses these. Other copies receive them through OnDeserialize.
            if (isAuthority)
            {
                start = characterBody.corePosition;
                direction = PickDirection();
            }
            var modelTransform = GetModelTransform();
            if (modelTransform)
            {
                model = modelTransform.GetComponent<CharacterModel>();
                hurtboxes = modelTransform.GetComponent<HurtBoxGroup>();
            }

            KangSfx.Play(TimeDoor.EnterSound, gameObject);
            PlayCrossfade("Gesture, Additive", "Cast1Left", "FireGauntlet.playbackRate", 0.4f, 0.05f);
            TimeDoor.SpawnDoor(start, direction);
            if (model)
            {
                // The afterimage is placed where the path first meets terrain, or at the full 25 m
                // if nothing blocks it.
                KangVfx.SpawnAfterimage(model, model.transform.position + direction * ClearDistance());
            }

            // These counters are raised here and lowered in OnExit, so every OnEnter must be
            // matched by an OnExit.
            if (model) model.invisibilityCount++;
            if (hurtboxes) hurtboxes.hurtBoxesDeactivatorCounter++;

            // The erase field runs only on the server.
            if (NetworkServer.active) TimeDoorWard.Open(start, GetTeam());
        }

        /// <summary>
        /// Horizontal move heading (falling back to aim, then facing), tilted up or down by the
        /// aim's vertical component, clamped to 0.35.
        /// </summary>
        Vector3 PickDirection()
        {
            // Without an input bank, the aim falls back to the transform's forward and the move
            // heading is zero.
            var eyes = inputBank ? inputBank.aimDirection : transform.forward;
            var heading = inputBank ? inputBank.moveVector : Vector3.zero;
            heading.y = 0f;
            // Move input shorter than 0.1 counts as none, so the blink goes where the body aims
            // instead.
            if (heading.sqrMagnitude < 0.01f)
            {
                heading = eyes;
                heading.y = 0f;
            }
            // If the aim is straight up or down, its flat part is near zero, so the facing
            // direction is used.
            if (heading.sqrMagnitude < 1e-4f)
            {
                heading = characterDirection ? characterDirection.forward : transform.forward;
                heading.y = 0f;
            }

            // The flat heading is tilted by the aim's height, clamped. For example, aim y = 0.6
            // clamps to 0.35, and normalising the heading plus 0.35 up gives about 19 degrees of
            // climb.
            return (heading.normalized + Vector3.up * Mathf.Clamp(eyes.y, -TimeDoor.MaxPitch, TimeDoor.MaxPitch)).normalized;
        }

        /// <summary>How far along the path nothing solid stands, up to the full stride.</summary>
        float ClearDistance()
        {
            // This is only used to place the afterimage. The movement itself does not stop at the
            // hit.
            return Physics.SphereCast(start, stepRadius, direction, out var hit, stepLength,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.distance : stepLength;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            if (characterMotor)
            {
                // Upward blinks leave the ground so the motor does not hold the body to it.
                if (direction.y > 0.05f) characterMotor.Motor.ForceUnground();
                // The stride is carried by root motion; velocity is held at zero for its length.
                characterMotor.velocity = Vector3.zero;
                // Each step adds the speed times that step's delta time, which over 0.2 s sums to
                // 25 m.
                characterMotor.rootMotion += direction * (stepLength / duration * GetDeltaTime());
            }

            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The exit door, sound, overlay and arrival sequence are skipped when the state
            // machine is being torn down.
            if (!outer.destroying)
            {
                KangSfx.Play(TimeDoor.ExitSound, gameObject);
                TimeDoor.SpawnDoor(characterBody.corePosition, direction);
                KangVfx.AddOverlay(model, KangVfx.RewindAfterimage, 0.5f, true);
                GetComponent<KangSeq>()?.Play("TimeDoorArrival");
            }

            if (model) model.invisibilityCount--;
            if (hurtboxes) hurtboxes.hurtBoxesDeactivatorCounter--;

            if (isAuthority && characterMotor)
            {
                // The body keeps moving along the blink direction at its move speed after arrival.
                characterMotor.velocity = direction * moveSpeedStat;
                characterMotor.disableAirControlUntilCollision = false;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        /// <summary>
        /// The start and direction are written so non-authority copies place the entry door and
        /// afterimage where the authority chose.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(start);
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            start = reader.ReadVector3();
            direction = reader.ReadVector3();
        }
    }

    /// <summary>
    /// A server-side field that, for one second, erases every deletable enemy projectile within
    /// its radius.
    /// </summary>
    public class TimeDoorWard : MonoBehaviour
    {
        TeamIndex team;
        float timeLeft;

        public static void Open(Vector3 position, TeamIndex team)
        {
            if (!NetworkServer.active) return;

            // A plain scene object, not networked. It exists only on the server.
            var ward = new GameObject("KangTimeDoorWard") { transform = { position = position } }.AddComponent<TimeDoorWard>();
            ward.team = team;
            ward.timeLeft = TimeDoor.DoorLinger;
            // Erases once at once, so projectiles near the door are removed in the step the blink
            // starts.
            ward.Erase();
        }

        void FixedUpdate()
        {
            Erase();
            timeLeft -= Time.fixedDeltaTime;
            // Erases every physics step until DoorLinger (1 s) has run down, then removes the
            // whole ward object.
            if (timeLeft <= 0f) Destroy(gameObject);
        }

        const float EraseRadius = TimeDoor.EraseRadius;

        void Erase()
        {
            var centre = transform.position;
            foreach (var projectile in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                // Skips projectiles marked as undeletable, projectiles with no team, and
                // projectiles of the ward's own team.
                if (projectile.cannotBeDeleted || !projectile.teamFilter || projectile.teamFilter.teamIndex == team) continue;
                var at = projectile.transform.position;
                // Compares squared distances: anything 6 m or more from the centre (36 squared) is
                // kept.
                if ((at - centre).sqrMagnitude >= EraseRadius * EraseRadius) continue;

                if (KangVfx.Impact) EffectManager.SpawnEffect(KangVfx.Impact, new EffectData { origin = at }, true);
                Destroy(projectile.gameObject);
            }
        }
    }

}
