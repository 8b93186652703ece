/*
 * Channels a beam from a summoned ship onto a ground point that follows the player's aim. OnEnter
 * takes the first mark, spawns the ship, indicator and beam line, and slows the caster.
 * FixedUpdate moves point toward the current aim at a capped speed, starts the beam after WindUp,
 * and runs damage ticks on a timer. Update moves the ship, indicator and beam visuals to point
 * every frame. point and firing are shared by all of these steps. Only the authority deals damage
 * and ends the state; OnExit restores movement, stops sounds, destroys the visuals and sends the
 * ship away.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace KangMod
{
    // Special -- "Vessel Lance": the ship's core beam comes down on the aimed ground; after a 1s charge a 6m
    //   quantum column strikes 12 times over 3s while drifting after your aim; you move at 0.5x.
    public class ShipVesselLance : BaseSkillState
    {
        public const float WindUp = 1f;
        public const float BeamDuration = 3f;
        public const float TickInterval = 0.25f;
        public const float DamageCoefficient = 2f;
        public const float ProcCoefficient = 0.5f;
        public const float Radius = 6f;
        public const float Range = 80f;
        public const float FollowSpeed = 12f;
        public const float MoveSpeedCoefficient = 0.5f;
        /// <summary>
        /// This is read once, in Create, and because the SkillDef is cached, the value from that
        /// first call is the one that stays.
        /// </summary>
        public static float Cooldown => KangBalance.Pick(30f, 18f);

        /// <summary>
        /// 12 ticks at 0.25s covers the 3s BeamDuration.
        /// </summary>
        private const int Ticks = 12;
        /// <summary>
        /// Widths are in metres only after widthPerMetre normalisation in OnEnter.
        /// </summary>
        private const float AimWidth = 0.3f;     // the marking line thrown from the ship before firing
        private const float BeamWidth = 4f;

        private const string SoundCall = "Play_captain_R_confirmLocation";   // dropship whine syncs the approach
        private const string SoundCharge = "Play_voidRaid_superLaser_chargeUp";
        private const string SoundFire = "Play_voidRaid_superLaser_start";
        private const string SoundEnd = "Play_voidRaid_superLaser_end";
        private const string SoundLoop = "Play_voidRaid_superLaser_beam_loop";
        private const string SoundLoopStop = "Stop_voidRaid_superLaser_beam_loop";
        private const string SoundRift = "Play_item_use_gateway_create";

        private static SkillDef skill;

        private Vector3 point;
        private int ticks;
        private float tickTimer;
        private float width;
        /// <summary>
        /// Stays at 1 if the beam has no LineRenderer or its curve peaks near zero.
        /// </summary>
        private float widthPerMetre = 1f;
        private bool firing;

        private ShipVessel ship;
        private GameObject beam;
        private GameObject indicator;
        private GameObject loopSource;    // positional anchor for the looping hum
        private Transform beamEnd;        // anchors the loop at the column
        private LineRenderer line;

        public static SkillDef Create(GameObject body)
        {
            if (skill) return skill;
            ShipVisuals.Build();

            var loc = body ? body.GetComponent<SkillLocator>() : null;
            skill = Kang.NewSkill("KangVesselLance", "KANG_SPECIAL_VESSELLANCE", typeof(ShipVesselLance),
                "Weapon", loc ? loc.special : null);

            skill.baseRechargeInterval = Cooldown;
            // A cast of this skill is itself a PrioritySkill-level action.
            skill.interruptPriority = InterruptPriority.PrioritySkill;
            skill.mustKeyPress = true;
            skill.isCombatSkill = true;
            skill.cancelSprintingOnActivation = true;
            // Sprinting does not cancel the channel, though starting it cancels sprint.
            skill.canceledFromSprinting = false;
            skill.icon = KangIcons.Get("VesselLance") ?? skill.icon;

            LanguageAPI.Add("KANG_SPECIAL_VESSELLANCE_NAME", "Vessel Lance");
            LanguageAPI.Add("KANG_SPECIAL_VESSELLANCE_DESC",
                "Call your ship's core beam down on a target area. After <style=cIsUtility>1s</style>, a 6m quantum column strikes for <style=cIsDamage>200% damage</style> 4 times per second for 3s, following your aim. You move at <style=cIsUtility>50% speed</style> while directing it.");
            return skill;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // 1 + 3 + 0.5 = 4.5s, long enough to cover the whole channel.
            base.StartAimMode(WindUp + BeamDuration + 0.5f, false);
            base.PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", WindUp + BeamDuration, 0f);
            // The caster walks at half speed until OnExit sets the coefficient back to 1.
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = MoveSpeedCoefficient;

            // The result is ignored, so the skill goes ahead even without ground, using whatever
            // point FindGround produced.
            Target(out point);

            // The ship must exist before the beam is made, because Muzzle reads its position.
            ship = ShipVessel.Spawn(point, GetAimRay().direction);

            if (ShipVisuals.Indicator)
            {
                indicator = Object.Instantiate(ShipVisuals.Indicator, point, Quaternion.identity);
                indicator.transform.localScale = Vector3.one * (Radius * 2f);
            }

            if (KangVfx.BeamLine)
            {
                beam = Object.Instantiate(KangVfx.BeamLine, Muzzle(), Quaternion.identity);
                var locator = beam.GetComponent<ChildLocator>();
                beamEnd = locator ? locator.FindChild("LaserEnd") : null;
                line = beam.GetComponentInChildren<LineRenderer>();
                if (line)
                {
                    // Normalise whatever width/curve the source beam uses: at widthMultiplier 1
                    // we're exactly one metre wide at its point of girth.
                    float ceiling = 0f;
                    // Finds the peak of the source width curve; a peak of 0.5, for example, gives
                    // widthPerMetre 2, so the 4m width becomes multiplier 8 and renders 4m at its
                    // widest.
                    foreach (var key in line.widthCurve.keys) ceiling = Mathf.Max(ceiling, key.value);
                    widthPerMetre = ceiling > 0.0001f ? 1f / ceiling : 1f;
                }
                width = AimWidth;
                UpdateBeam();
            }

            // The hum plays at the column's end when the beam has a LaserEnd child, and on the
            // caster otherwise.
            loopSource = beamEnd ? beamEnd.gameObject : gameObject;
            KangSfx.Play(SoundCall, gameObject, 1f);     // the dropship's voice: the ship is coming
            KangSfx.Play(SoundRift, gameObject, 1f);     // and its rift is opening overhead NOW,
            KangSfx.Play(SoundCharge, gameObject, 1f);   // while the column still only marks the mark
        }

        private bool Target(out Vector3 p)
        {
            var ray = CameraRigController.ModifyAimRayIfApplicable(GetAimRay(), gameObject, out float extra);
            // This is the same ground search ShipBarrage uses, so both skills share Range plus the
            // camera's extra distance.
            return ShipVisuals.FindGround(ray, Range + extra, out p);
        }

        private Vector3 Muzzle()
        {
            return ship ? ship.Muzzle : point + Vector3.up * ShipVisuals.HoverHeight;   // no ship -> fall back
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The ship drifts toward where you're looking, never streaking.
            if (Target(out var marked))
                point = Vector3.MoveTowards(point, marked, FollowSpeed * Time.fixedDeltaTime);

            if (!firing && fixedAge >= WindUp) BeginBeam();

            if (firing)
            {
                tickTimer -= Time.fixedDeltaTime;
                // The loop catches up if a frame spans more than one interval, and stops at 12
                // ticks.
                while (tickTimer <= 0f && ticks < Ticks)
                {
                    tickTimer += TickInterval;
                    ticks++;
                    Tick();
                }
            }

            // Before firing, this goes from 0 to 1 over WindUp; it is held at 1 once BeginBeam has
            // run in the same tick.
            if (ship) ship.Charge = firing ? 1f : fixedAge / WindUp;   // capacitor fills over the charge-up

            // The 12th tick lands about 3.75s in, so the end is set by the 4s time check.
            if (base.isAuthority && ticks >= Ticks && fixedAge >= WindUp + BeamDuration)
                outer.SetNextStateToMain();
        }

        private void BeginBeam()
        {
            firing = true;
            // A timer of zero makes the first damage tick happen in the same FixedUpdate that
            // starts the beam.
            tickTimer = 0f;
            // Opening flash over the whole column.
            if (ShipVisuals.Explosion)
                EffectManager.SpawnEffect(ShipVisuals.Explosion,
                    new EffectData { origin = point, scale = Radius }, false);
            KangSfx.Play(SoundFire, gameObject, 1f);
            // The loop sound plays on loopSource, and OnExit stops it on the same object.
            KangSfx.Play(SoundLoop, loopSource, 1f);
        }

        // Every 0.25s while it channels: one shimmer inside the column lets the eye FOLLOW the strikes,
        // plus the damage itself.
        private void Tick()
        {
            if (KangVfx.SmallExplosion)
            {
                // The offset lies within 3.6m, and its height is folded upward and squashed to at
                // most 1.44m.
                var jitter = Random.insideUnitSphere * (Radius * 0.6f);
                jitter.y = Mathf.Abs(jitter.y) * 0.4f;
                EffectManager.SpawnEffect(KangVfx.SmallExplosion,
                    new EffectData { origin = point + jitter }, false);
            }

            // Effects play on every instance, but damage comes only from the authority.
            if (!base.isAuthority) return;

            // With no falloff, each tick does the full 200% anywhere in the 6m radius and pushes
            // targets downward.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = point,
                radius = Radius,
                baseDamage = damageStat * DamageCoefficient,
                procCoefficient = ProcCoefficient,
                crit = RollCrit(),
                damageType = GetSkillDamageSource(),
                baseForce = 200f,
                bonusForce = Vector3.down * 300f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
        }

        public override void Update()
        {
            base.Update();
            // point only changes in FixedUpdate; this per-frame step keeps the visuals moving
            // smoothly after it.
            if (ship) ship.Follow(point);
            if (indicator) indicator.transform.position = point;
            UpdateBeam();
        }

        private void UpdateBeam()
        {
            if (!beam) return;
            // The beam runs from the ship's muzzle down to the mark.
            beam.transform.position = Muzzle();
            if (beamEnd) beamEnd.position = point;
            if (!line) return;

            // Thrown beam: thin marking line -> the column proper, with living width through the channel.
            float target = firing ? BeamWidth * (1f + 0.12f * Mathf.Sin(base.age * 40f)) : AimWidth;
            // Width changes by up to 32m per second, so the widening from 0.3m to 4m takes about
            // 0.12s.
            width = Mathf.MoveTowards(width, target, 32f * Time.deltaTime);
            line.widthMultiplier = widthPerMetre * width;
        }

        public override void OnExit()
        {
            // Reset regardless of whether a character motor was slowed on entry.
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 1f;
            // The stop and end sounds only play if the beam ever started.
            if (firing)
            {
                KangSfx.Play(SoundLoopStop, loopSource, 1f);
                KangSfx.Play(SoundEnd, gameObject, 1f);
            }
            if (beam) Destroy(beam);
            if (indicator) Destroy(indicator);
            // The ship departs rather than being destroyed outright.
            if (ship) ship.Depart();
            // The animation reset is skipped while the state machine is being torn down.
            if (!outer.destroying) base.PlayCrossfade("Gesture, Additive", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
