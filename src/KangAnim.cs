/*
 * Layers procedural bone rotations over the body's animated pose on every LateUpdate. Setup reads
 * the config into shared statics and adds this component together with KangSeq. Start resolves the
 * rig bones through the model's ChildLocator and disables the component when any required bone is
 * absent. Each frame restores the Animator pose on bones it did not rewrite and snapshots that
 * pose. It then latches skill poses from the Weapon and Body state machines through Track and
 * SkillPose and eases a set of scalar weights. Sway damping, stance, spine, per-arm IK, persona
 * idle, moves, lean, glitch and the sequence clips follow in that order, each layered on the one
 * before, and the final rotations are stored for the next frame's comparison.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;

namespace KangMod
{
    // Procedural-animation layer over Artificer's animations for Kang: hip and shoulder sway damped, skill poses, idle stances per form,
    // locomotion lean and a glitch layer (Artificer's own animations show for skill states Kang has no pose for).
    [DefaultExecutionOrder(10000)]
    public partial class KangAnim : MonoBehaviour, IEventSystemHandler, ITeleportHandler
    {
        /// <summary>
        /// Set from the Dev/AnimDebug config entry; gates the Start logs, the per-change status
        /// line and the one-time log for each unknown state type.
        /// </summary>
        static bool debug;
        /// <summary>
        /// Two rows of three clip names each; static and internal, so every instance shares them.
        /// </summary>
        internal static readonly string[][] Fidgets = new string[][]
        {
            new string[] { "FlexFist", "LookDown", "ShoulderRoll" },
            new string[] { "GloveTug", "ListenTilt", "WatchCheck" },
        };
        // Set by Setup from the config file.
        static float hipDamp = .75f;
        /// <summary>
        /// Seconds for an arm goal weight to travel from 0 to 1, and the SmoothDamp time for lean,
        /// chin and upright; Setup floors it at 0.02 so the pace dt / k stays finite.
        /// </summary>
        static float blendTime = .15f;
        /// <summary>
        /// Metres behind the pelvis, along the model's back, where the Back goal puts the hands.
        /// </summary>
        static float backDistance = .2f;
        /// <summary>
        /// Hold time of the Command poses and base length of the Throw arc, which is divided by
        /// attack speed: at attackSpeed 2 the throw finishes in 0.3 s.
        /// </summary>
        const float SingularityDuration = .6f;
        /// <summary>
        /// Degrees each leg tips outward when stance reaches 1.
        /// </summary>
        const float StanceDeg = 7f;

        // Transform slots of the Artificer doll, addressed by their ChildLocator names.
        Transform model;
        /// <summary>
        /// neck stays null unless a distinct bone sits between chest and head; Spine then falls
        /// back to the head.
        /// </summary>
        Transform pelvis, stomach, chest, neck, head, thighL, thighR, calfL, calfR, footL, footR;
        // Arms of which any subset can be animated.
        class Arm
        {
            /// <summary>
            /// clavicle may be null and is skipped wherever it is used; upper, lower and hand are
            /// required by MakeArm.
            /// </summary>
            public Transform clavicle, upper, lower, hand;
            /// <summary>
            /// May be null; the tracked list is built without finger bones in that case.
            /// </summary>
            public KangAnimRig.Hand fingers;
            /// <summary>
            /// side is +1 for the right arm and -1 for the left and flips the sideways term in
            /// every goal; length is upper-to-lower plus lower-to-hand distance measured in Start,
            /// and it scales IK reach.
            /// </summary>
            public float side, length;
            /// <summary>
            /// One eased weight per Goal, indexed by the enum value; the update loops start at
            /// index 1, so the None slot is never moved.
            /// </summary>
            public readonly float[] w = new float[(int)Goal.Count];
        }
        /// <summary>
        /// Index 0 is the right arm and index 1 the left; pose.r and pose.l map onto them in that
        /// order.
        /// </summary>
        Arm[] arms;

        /// <summary>
        /// Order matters: ApplyArm scales Back and every goal after it (up to Count) by idleScale
        /// as idle poses, and Count sizes the weight arrays.
        /// </summary>
        enum Goal
        {
            /// <summary>
            /// Zero, so a pose side left at None reads as free and LateUpdate swaps in the form's
            /// idle goal.
            /// </summary>
            None,
            Aim,
            Palm,
            Palms,
            Sky,
            Throw,
            Command,
            Halt,
            Claw,
            Gather,
            /// <summary>
            /// Idle goal for the Remains form.
            /// </summary>
            Back,
            /// <summary>
            /// Idle goal for the Conqueror form, also read by Persona and Lean to scale the fist
            /// swagger.
            /// </summary>
            Fist,
            /// <summary>
            /// Sentinel bound only, never a target.
            /// </summary>
            Count,
        }

        /// <summary>
        /// Every bone this script restores and snapshots; source and written are parallel arrays
        /// with the same indexing.
        /// </summary>
        Transform[] tracked;
        // Transforms touched by the glitch layer, and how far they may move while it runs (degrees).
        Transform[] glitchBones;
        // Artificers own pose, written every frame before this script runs.
        Quaternion[] source;
        // What was written last LateUpdate, so that an animation playing again in between can be told from ours.
        Quaternion[] written;
        /// <summary>
        /// Rotation each glitch bone is pulled toward until the next sample, parallel to
        /// glitchBones.
        /// </summary>
        Quaternion[] held;
        /// <summary>
        /// Each component of a sampled Euler offset spans plus or minus this many degrees.
        /// </summary>
        float[] jitter;
        /// <summary>
        /// False until the first LateUpdate finishes, so the restore step never compares against an
        /// unfilled written array.
        /// </summary>
        bool hasWritten;
        /// <summary>
        /// Cached in Start; the state machines may be null and every use checks them.
        /// </summary>
        CharacterBody body;
        HealthComponent health;
        CharacterMotor motor;
        EntityStateMachine weaponMachine, bodyMachine, formMachine;

        // Choreographed keyframe sequences playing above the procedural poses, and the drifts fed into them.
        KangSeq seq;
        /// <summary>
        /// 1 when nothing is posed or yielded and 0 otherwise, eased over 0.25 s; it scales both
        /// Persona and Lean.
        /// </summary>
        float persona, personaVel;
        // 1 Conqueror .. 0 Remains; SmoothDamped so a form change eases the drift in instead of popping.
        float conq, conqVel;
        // Hover-launch landing, and the form change that launched it.
        EntityState lastForm;
        /// <summary>
        /// awaitLand is armed on a Remains-to-Conqueror change; wasAir records that the body has
        /// since left the ground.
        /// </summary>
        bool awaitLand;
        bool wasAir;
        /// <summary>
        /// Deadline for getting airborne; once wasAir is set the wait has no timeout.
        /// </summary>
        float awaitLandUntil;
        /// <summary>
        /// Horizontal speed is measured from this; OnTeleport overwrites it so the jump is not read
        /// as a burst of speed.
        /// </summary>
        Vector3 lastPos;
        /// <summary>
        /// aimPoint lies 30 m along the aim ray, and arm goals aim from each shoulder at it, so
        /// both hands converge on one spot.
        /// </summary>
        Vector3 aimDir, aimPoint;
        /// <summary>
        /// speed is smoothed horizontal metres per second; move eases toward 1 above 1.5 m/s and
        /// toward 0 below it.
        /// </summary>
        float speed, move, moveVel;
        /// <summary>
        /// Each eased value is paired with the velocity its SmoothDamp carries between frames.
        /// </summary>
        float lean, leanVel, chin, chinVel, upright, uprightVel, stance, stanceVel, breath, breathVel;
        // Weight of the idle arm poses (Back, Fist), eased down while Conqueror moves.
        float idleScale = 1f, idleScaleVel;
        /// <summary>
        /// glitch is the 0..1 strength; nextSample is the time of the next resample and is reset to
        /// 0 while the glitch is off.
        /// </summary>
        float glitch, nextSample;
        /// <summary>
        /// Latch start time of the last arm pose, kept after the pose ends so a fading pose is
        /// still evaluated at its own age.
        /// </summary>
        float armsStart;
        bool armsPush;

        /// <summary>
        /// True while a skill pose or glitch runs, or while Artificer's animation is yielded to.
        /// </summary>
        internal bool Posing { get; private set; }

        /// <summary>
        /// runW and fallW are the run and fall weights Lean applies; vy is the vertical speed Lean
        /// reads for the fall weight.
        /// </summary>
        float vy, lastY, peakY, fallSpeed, airT, stillT, runW, runWVel, fallW, fallWVel;
        /// <summary>
        /// Horizontal position with the model's up component removed, seeded in Start.
        /// </summary>
        Vector3 lastHPos;
        bool air, jumped;
        /// <summary>
        /// Last debug status, so a line is logged only when the status text changes.
        /// </summary>
        string lastLog;
        // OnTeleport fires before the new position lands, so keep our own copy instead of reading transform.position at that point.
        public void OnTeleport(Vector3 oldPosition, Vector3 newPosition)
        {
            // Keeps glitching true for 0.45 s after any teleport.
            teleportGlitchUntil = Time.time + .45f;
            // The next speed sample then measures from the arrival point.
            lastPos = newPosition;
        }

        float teleportGlitchUntil;
        // One latch per state machine (Weapon, Body): the pose last latched and until when it is held.
        class Latch
        {
            /// <summary>
            /// seen is compared by reference, so re-entering a state of the same type as a new
            /// instance still counts as a change; state is the instance that set the pose.
            /// </summary>
            public EntityState seen, state;
            /// <summary>
            /// A copy that Track may edit in place, as it does for Decree's alternating palms.
            /// </summary>
            public Pose pose;
            /// <summary>
            /// until is refreshed to now + hold while the posing state runs and ends the latch once
            /// passed.
            /// </summary>
            public float start, until;
            /// <summary>
            /// unknown: the current state has no pose and is not the machine's main state.
            /// </summary>
            public bool on, unknown;
        }
        /// <summary>
        /// Where both latches carry an arm goal, the weapon latch wins.
        /// </summary>
        readonly Latch weaponLatch = new Latch(), bodyLatch = new Latch();
        /// <summary>
        /// Each unknown state type is logged once per component.
        /// </summary>
        readonly HashSet<Type> reported = new HashSet<Type>();
        /// <summary>
        /// Drives the glitch samples.
        /// </summary>
        readonly System.Random rng = new System.Random();
        string fidget;
        int lastFidget = -1;
        float fidgetAt = 10f, blinkClipAt = -1f;
        Vector3 lastAim;
        /// <summary>
        /// One log source shared by all instances.
        /// </summary>
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("KangAnim");
        /// <summary>
        /// Reflection handle on EchoShotFire's private instance field step; when it is null,
        /// SkillPose picks the right palm.
        /// </summary>
        static readonly FieldInfo echoStep = typeof(EchoShotFire).GetField("step", BindingFlags.Instance | BindingFlags.NonPublic);
        // Per skill state: a named pose, how long it is held once it stops being set, and whether one palm or both are in play. Checked in order, so subclasses before their parent.
        struct Pose
        {
            /// <summary>
            /// Shown only in the debug status line.
            /// </summary>
            public string name;
            /// <summary>
            /// Goals for the right and left arm.
            /// </summary>
            public Goal r, l;
            /// <summary>
            /// lean and chin are degrees handed to Spine; hold is how long the latch stays on after
            /// the state leaves.
            /// </summary>
            public float lean, chin, hold;
            // Turns the glitch layer on while latched.
            public bool glitch;
            // Both palms push out from close in at the start of the pose.
            public bool push;
        }
        // A hand pose as the combat rig reads it, already in Artificers vocabulary: aim direction and how far, the elbow pole, palm facing and finger direction in world space, and how closed the hand is.
        struct Target
        {
            /// <summary>
            /// dir is normalized by T; pole, palm and fingers are passed as given, and several
            /// goals leave fingers at zero.
            /// </summary>
            public Vector3 dir, pole, palm, fingers;
            /// <summary>
            /// reach is a fraction of arm length; curl and spread are averaged into Fingers; shrug
            /// is the clavicle raise in degrees.
            /// </summary>
            public float reach, curl, spread, shrug;
        }
        /// <summary>
        /// Defaults: 0.1 s hold, no glitch, no push.
        /// </summary>
        static Pose P(string name, Goal r = Goal.None, Goal l = Goal.None, float lean = 0, float chin = 0, float hold = .1f, bool glitch = false, bool push = false)
        {
            return new Pose { name = name, r = r, l = l, lean = lean, chin = chin, hold = hold, glitch = glitch, push = push };
        }
        /// <summary>
        /// Returns null for any state not listed, which Track records as unknown unless it is the
        /// machine's main state.
        /// </summary>
        Pose? SkillPose(EntityState s)
        {
            switch (s)
            {
                case QuantumVolley: return P("Volley: both palms", Goal.Palms, Goal.Palms, 4, 0, .1f);
                case AnnihilationBeam: return P("Beam: both palms", Goal.Palms, Goal.Palms, 4, 0, .15f);
                // Track calls SkillPose only when the state instance changes, so step is read once
                // per Echo shot: 0 gives the left palm, any other value the right.
                case EchoShotFire e: return echoStep != null && (int)echoStep.GetValue(e) == 0 ? P("Echo: left palm", Goal.None, Goal.Palm, 2, 0, .1f) : P("Echo: right palm", Goal.Palm, Goal.None, 2, 0, .1f);
                case TimeLockFire: return P("TimeLock: palm", Goal.Palm, Goal.None, 3, 0, .1f);
                case TimeCellFire: return P("TimeCell: palm", Goal.Palm, Goal.None, 3, 0, .1f);
                case ShearFire: return P("ChronoShear: palm", Goal.Palm, Goal.None, 3, 0, .1f);
                case ThrowSingularity: return P("Singularity: raise and throw", Goal.Throw, Goal.None, 0, 0, .15f);
                case DetonateSingularity: return P("Detonate: clench", Goal.Claw, Goal.None, 0, 0, .25f);
                // Both summons hold their pose for 0.6 s after the state ends.
                case AltCouncilSummon: return P("Council: command", Goal.Command, Goal.None, -4, 9, SingularityDuration);
                case LegionSummon: return P("Legion: command", Goal.Command, Goal.None, -4, 9, SingularityDuration);
                case ShipBarrage: return P("Barrage: hand to the sky", Goal.Sky, Goal.None, -2, 5, .3f);
                case ShipVesselLance: return P("Lance: hand to the sky", Goal.Sky, Goal.None, -3, 6, .3f);
                case EndOfTimeCast: return P("End of Time: halt", Goal.Halt, Goal.None, 0, 6, .5f);
                case ForeseenCast: return P("Foreseen: unyielding", Goal.Halt, Goal.None, 0, 6, .3f);
                case ConvergenceCast: return P("Convergence: summon", Goal.Halt, Goal.None, 0, 6, .3f);
                case DecreePaint: return P("Decree: mark", Goal.Aim, Goal.None, -2, 5, .1f);
                // Track rewrites r and l every frame while this state runs, so the values here
                // only seed the first frame.
                case DecreeFire: return P("Decree: alternating palm", Goal.Palm, Goal.None, 4, 0, .2f);
                case WrittenPaint: return P("Written: mark", Goal.Aim, Goal.None, 0, 4, .1f);
                case WrittenStrike: return P("Written: it is done", Goal.Halt, Goal.None, 0, 6, .2f);
                // These three set no arm goal, so they never become the posed latch; they only
                // switch the glitch layer on.
                case Rewind: return P("Rewind: glitch", Goal.None, Goal.None, 0, 0, .45f, true);
                case TimeDoorBlink: return P("Time Door: glitch", Goal.None, Goal.None, 0, 0, .3f, true);
                case ForegoneStep: return P("Foregone: glitch", Goal.None, Goal.None, 0, 0, .20f, true);
                // DescentDive also cancels the hover-launch landing wait in LateUpdate.
                case DescentDive: return P("Descent: fists", Goal.Fist, Goal.Fist, 6, 0, .3f);
                case QuantumBulwark: return P("Bulwark: both palms", Goal.Palms, Goal.Palms, 3, 0, .5f);
                default: return null;
            }
        }
        static Target T(Vector3 dir, float reach, Vector3 pole, Vector3 palm, Vector3 fingers, float curl, float spread, float shrug = 0)
        {
            return new Target { dir = dir.normalized, reach = reach, pole = pole, palm = palm, fingers = fingers, curl = curl, spread = spread, shrug = shrug };
        }
        /// <summary>
        /// The values are statics, so every body shares the settings from the last call; both
        /// components are added only when Enabled is true, which lets Start find KangSeq with
        /// GetComponent.
        /// </summary>
        public static void Setup(GameObject body, ConfigFile cfg)
        {
            debug = cfg.Bind("Dev", "AnimDebug", false, "Log Kang's active procedural pose (KangAnim) whenever it changes, and skill states it has no pose for").Value;
            // 0 leaves the sway untouched and 1 fully levels the hips.
            hipDamp = Mathf.Clamp01(cfg.Bind("Anim", "HipSwayDamp", .75f, "0 = Artificer's hip/shoulder sway as animated, 1 = hips held level").Value);
            blendTime = Mathf.Max(.02f, cfg.Bind("Anim", "BlendTime", .15f, "Seconds to blend into / out of a pose").Value);
            backDistance = cfg.Bind("Anim", "HandsBehindBackDistance", .2f, "He Who Remains: how far behind the hips (m) the clasped hands sit; raise it if they clip the cape").Value;
            // Clamped to 0..0.5 s.
            KangSeq.CrossFade = Mathf.Clamp(cfg.Bind("Anim", "ClipCrossFade", .1f, "Seconds a cut-off sequence clip keeps fading out under the new one (0 = old snap)").Value, 0f, .5f);
            if (cfg.Bind("Anim", "Enabled", true, "Kang's procedural poses over Artificer's animations (off = Artificer's animations as-is)").Value)
            {
                body.AddComponent<KangAnim>();
                body.AddComponent<KangSeq>();
            }
        }
        public static bool SelfCheck()
        {
            return KangAnimRig.SelfCheck();
        }
        /// <summary>
        /// After this runs, LateUpdate can rely on every required bone being present, because the
        /// component disables itself otherwise.
        /// </summary>
        void Start()
        {
            if (debug) Log.LogInfo("[KangAnim] Start on " + name);
            body = GetComponent<CharacterBody>();
            health = GetComponent<HealthComponent>();
            motor = GetComponent<CharacterMotor>();
            weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            formMachine = EntityStateMachine.FindByCustomName(gameObject, "KangForm");
            var modelLocator = GetComponent<ModelLocator>();
            model = modelLocator ? modelLocator.modelTransform : null;
            var cl = model ? model.GetComponent<ChildLocator>() : null;
            Transform F(string key) { return cl ? cl.FindChild(key) : null; }
            pelvis = F("Pelvis"); stomach = F("Stomach"); chest = F("Chest"); head = F("Head");
            thighL = F("ThighL"); thighR = F("ThighR"); calfL = F("CalfL"); calfR = F("CalfR"); footL = F("FootL"); footR = F("FootR");
            // Only a bone between chest and head counts as the neck; when the head hangs straight
            // from the chest, neck stays null.
            neck = head && head.parent != chest ? head.parent : null;
            arms = new[]
            {
                MakeArm(F("ClavicleR"), F("UpperArmR"), F("LowerArmR"), F("HandR"), 1),
                MakeArm(F("ClavicleL"), F("UpperArmL"), F("LowerArmL"), F("HandL"), -1),
            };
            // Clavicles, neck and fingers are optional; the body, trunk and leg bones and both
            // arms are required.
            if (!body || !pelvis || !stomach || !chest || !head || !thighL || !thighR || !calfL || !calfR || !footL || !footR || arms[0] == null || arms[1] == null)
            {
                Log.LogWarning("[KangAnim] " + name + ": rig is missing ChildLocator bones, Artificer's animations stay as-is");
                enabled = false;
                return;
            }
            // Calves are found but not tracked here.
            var t = new List<Transform> { pelvis, thighL, thighR, footL, footR, stomach, chest, head };
            if (neck) t.Add(neck);
            foreach (var a in arms)
            {
                if (a.clavicle) t.Add(a.clavicle);
                t.Add(a.upper); t.Add(a.lower); t.Add(a.hand);
                if (a.fingers != null) t.AddRange(a.fingers.All());
            }
            tracked = t.ToArray();
            source = new Quaternion[tracked.Length];
            written = new Quaternion[tracked.Length];
            // Upper arms jitter hardest, the trunk least.
            var gb = new List<(Transform t, float r)> { (stomach, 4), (chest, 6), (head, 10) };
            if (neck) gb.Add((neck, 4));
            foreach (var a in arms)
            {
                if (a.clavicle) gb.Add((a.clavicle, 4));
                gb.Add((a.upper, 14)); gb.Add((a.lower, 10)); gb.Add((a.hand, 12));
            }
            // glitchBones and jitter come from the same list, so their indices line up.
            glitchBones = gb.ConvertAll(x => x.t).ToArray();
            jitter = gb.ConvertAll(x => x.r).ToArray();
            held = new Quaternion[glitchBones.Length];
            // Baselines for speed and vertical tracking, so the first frame does not see a jump
            // from the origin.
            lastPos = transform.position;
            lastY = Vector3.Dot(transform.position, model.up);
            lastHPos = Vector3.ProjectOnPlane(transform.position, model.up);
            // May be null; every later use checks seq first.
            seq = GetComponent<KangSeq>();
            if (debug) Log.LogInfo(string.Format("[KangAnim] {0}: ready, arm {1:F2} m, fingers R={2} L={3}, neck={4}, form machine={5}", name, arms[0].length, arms[0].fingers?.fingers.Length ?? 0, arms[1].fingers?.fingers.Length ?? 0, (bool)neck, (bool)formMachine));
        }

        /// <summary>
        /// Returns null when upper, lower or hand is missing, which Start treats as a missing rig.
        /// Length is taken from the current pose, e.g. 0.30 m plus 0.25 m gives 0.55 m.
        /// </summary>
        static Arm MakeArm(Transform clavicle, Transform upper, Transform lower, Transform hand, float side)
        {
            if (!upper || !lower || !hand) return null;
            return new Arm
            {
                clavicle = clavicle, upper = upper, lower = lower, hand = hand,
                side = side, fingers = KangAnimRig.FindHand(hand),
                length = Vector3.Distance(upper.position, lower.position) + Vector3.Distance(lower.position, hand.position),
            };
        }

        // LateUpdate: after the Animator has written this frame's pose, so what gets read/written here is what's actually on screen.
        void LateUpdate()
        {
            // After death the component turns itself off, so the dead body keeps Artificer's
            // animation.
            if (!model) return;
            if (!health || !health.alive) { enabled = false; return; }
            // Bones still holding exactly what was written last frame were not animated again: put their source pose back before sampling.
            if (hasWritten)
                for (int i = 0; i < tracked.Length; i++)
                    if (SameBits(tracked[i].localRotation, written[i])) tracked[i].localRotation = source[i];
            for (int i = 0; i < tracked.Length; i++) source[i] = tracked[i].localRotation;
            float dt = Time.deltaTime, now = Time.time;
            Vector3 up = model.up;
            Vector3 fw = model.forward;
            Vector3 right = model.right;
            // With no input bank, the ray starts at the model and points along its forward.
            Ray aimRay = body.inputBank ? body.inputBank.GetAimRay() : new Ray(model.position, fw);
            aimDir = aimRay.direction;
            aimPoint = aimRay.GetPoint(30);
            Vector3 position = transform.position;
            if (dt > 0)
            {
                // Samples of 60 m/s or more are dropped; others are eased with rate 8, so at 60
                // fps each frame moves about 12.5% of the way (1 - e^(-8/60)).
                float s = Vector3.ProjectOnPlane(position - lastPos, up).magnitude / dt;
                if (s < 60) speed = Mathf.Lerp(speed, s, 1f - Mathf.Exp(-dt * 8));
            }
            lastPos = position;

            // The form machine's state is preferred; KangForms is asked only when that machine is
            // missing.
            bool remains = formMachine ? formMachine.state is RemainsForm : KangForms.IsRemains(body);
            // A body without a motor counts as grounded.
            bool grounded = !motor || motor.isGrounded;

            // Weapon Idle and Body GenericCharacterMain are the main states and are never reported
            // as unknown.
            Track(weaponLatch, weaponMachine, now, s => s is EntityStates.Idle);
            Track(bodyLatch, bodyMachine, now, s => s is GenericCharacterMain);
            // A latch holding only a glitch pose has no arm goals, so it is never chosen here.
            Latch posed = weaponLatch.on && (weaponLatch.pose.r != 0 || weaponLatch.pose.l != 0) ? weaponLatch : (bodyLatch.on && (bodyLatch.pose.r != 0 || bodyLatch.pose.l != 0) ? bodyLatch : null);
            if (posed != null) { armsStart = posed.start; armsPush = posed.pose.push; }
            bool glitching = weaponLatch.on && weaponLatch.pose.glitch || bodyLatch.on && bodyLatch.pose.glitch || now < teleportGlitchUntil;
            // Artificer's own committed animation already holds the pose over a skill state it has no pose for: Kang's pose stays off its arms.
            bool yield = weaponLatch.unknown && !weaponLatch.on || bodyLatch.unknown && !bodyLatch.on;
            bool posing = posed != null || glitching;
            Goal idle = yield ? Goal.None : remains ? Goal.Back : Goal.Fist;
            Posing = posing || yield;
            // The hover-launch landing: a Remains to Conqueror change waits for the body to go airborne and land, then plays the landing clip.
            var formNow = formMachine ? formMachine.state : null;
            // A change back to Remains while airborne during the SwapRemains clip switches it to
            // the dive clip.
            if (!ReferenceEquals(formNow, lastForm) && formNow is RemainsForm && lastForm is ConquerorForm && !grounded && seq && seq.Current == "SwapRemains")
                seq.Play("SwapRemainsDive", 1);
            if (!ReferenceEquals(formNow, lastForm))
            {
                // Only a Remains-to-Conqueror change arms the landing wait; any other change
                // clears it.
                awaitLand = lastForm is RemainsForm && formNow is ConquerorForm;
                wasAir = false;
                lastForm = formNow;
                awaitLandUntil = now + 4f;
            }
            // Gives up if the body never leaves the ground within 4 s.
            if (awaitLand && !wasAir && now > awaitLandUntil) awaitLand = false;
            if (bodyMachine && bodyMachine.state is DescentDive) awaitLand = false;
            if (awaitLand && !grounded) wasAir = true;
            else if (awaitLand && wasAir)
            {
                awaitLand = false;
                // The landing clip plays only when no clip is running or the running clip is one
                // of OwnClip's list, so other clips are not cut off.
                if (seq && OwnClip(seq.Current)) seq.Play("LaunchLand", 1);
            }
            if (dt > 0)
            {
                float k = blendTime;
                move = Mathf.SmoothDamp(move, speed > 1.5f ? 1 : 0, ref moveVel, .2f, float.PositiveInfinity, dt);
                // A skill pose brings its own lean and chin; otherwise they follow the idle of the form.
                float targetLean = posed != null ? posed.pose.lean : yield || remains ? 0 : -3 * (1 - move);
                float targetChin = posed != null ? posed.pose.chin : yield ? 0 : remains ? 3 : 4 - 2 * move;
                lean = Mathf.SmoothDamp(lean, targetLean, ref leanVel, k, float.PositiveInfinity, dt);
                chin = Mathf.SmoothDamp(chin, targetChin, ref chinVel, k, float.PositiveInfinity, dt);
                upright = Mathf.SmoothDamp(upright, remains && !yield ? .6f : 0, ref uprightVel, k, float.PositiveInfinity, dt);
                // The widened stance appears only for a grounded Conqueror and fades out as he
                // moves.
                stance = Mathf.SmoothDamp(stance, !remains && !yield && grounded ? 1 - move : 0, ref stanceVel, .3f, float.PositiveInfinity, dt);
                breath = Mathf.SmoothDamp(breath, posing || yield ? 0 : 1 - move, ref breathVel, .3f, float.PositiveInfinity, dt);
                // A moving Conqueror's idle arm poses fall to 30% weight; Remains keeps them at
                // full weight.
                idleScale = Mathf.SmoothDamp(idleScale, remains ? 1f : 1 - .7f * move, ref idleScaleVel, .2f, float.PositiveInfinity, dt);
                // Linear at 20 per second, so full strength in 50 ms.
                glitch = Mathf.MoveTowards(glitch, glitching ? 1 : 0, dt / .05f);
                persona = Mathf.SmoothDamp(persona, posing || yield ? 0 : 1, ref personaVel, .25f, float.PositiveInfinity, dt);
                conq = Mathf.SmoothDamp(conq, remains ? 0 : 1, ref conqVel, .3f, float.PositiveInfinity, dt);
                bool inspect = posed == null && seq && seq.Current == "WatchCheck";
                for (int a = 0; a < 2; a++)
                {
                    Goal want = posed == null ? Goal.None : a == 0 ? posed.pose.r : posed.pose.l;
                    if (want == 0) want = idle;
                    // While WatchCheck plays, the left arm is left to the clip.
                    if (inspect && a == 1) want = Goal.None;
                    // Throw snaps in within 0.05 s; other goals take blendTime, e.g. at k = 0.15
                    // and 60 fps each frame moves about 0.11.
                    float pace = dt / (want == Goal.Throw ? .05f : k);
                    for (int i = 1; i < (int)Goal.Count; i++)
                        arms[a].w[i] = Mathf.MoveTowards(arms[a].w[i], i == (int)want ? 1 : 0, pace);
                }
            }

            // Order matters: each layer reads bone positions left by the earlier ones, so the arm
            // IK starts from the already leaned spine.
            DampSway(up);
            Stance(right);
            Spine(up, fw, now);
            foreach (var a in arms) ApplyArm(a, up, fw, right, now);
            Persona(up, fw, right, now);
            Moves(up, dt, remains, grounded, posing || yield);
            Lean(fw, dt, grounded);
            Glitch(now);
            if (seq) seq.Apply(dt);

            // Remember what was written, to tell next frame which bones the Animator wrote again.
            for (int i = 0; i < tracked.Length; i++) written[i] = tracked[i].localRotation;
            hasWritten = true;
            if (debug)
            {
                string status = "pose=" + (posed != null ? posed.pose.name : "-") + (glitching ? " +glitch" : "") + " idle=" + (yield ? "off(Artificer)" : remains ? "HeWhoRemains" : "Conqueror") + (move > .5f ? "/moving" : "") + " weapon=" + weaponMachine?.state?.GetType().Name + " body=" + bodyMachine?.state?.GetType().Name;
                if (status != lastLog)
                {
                    lastLog = status;
                    Log.LogInfo("[KangAnim] " + name + ": " + status);
                }
            }
        }

        /// <summary>
        /// Plain float equality with no tolerance, so any value the Animator writes differently
        /// counts as new.
        /// </summary>
        static bool SameBits(Quaternion a, Quaternion b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        /// <summary>
        /// A pose is latched only on entering a posed state; entering an unposed state does not
        /// clear it. While the posing state runs, until is refreshed to now + hold, and after it
        /// leaves the latch stays on until that time, e.g. Rewind keeps glitching 0.45 s after its
        /// state ends.
        /// </summary>
        void Track(Latch l, EntityStateMachine m, float now, Func<EntityState, bool> isMain)
        {
            var s = m ? m.state : null;
            if (!ReferenceEquals(s, l.seen))
            {
                l.seen = s;
                var posed = s == null ? null : SkillPose(s);
                if (posed != null) { l.pose = posed.Value; l.state = s; l.start = now; l.on = true; }
                l.unknown = s != null && posed == null && !isMain(s);
                if (debug && l.unknown && reported.Add(s.GetType()))
                    Log.LogInfo("[KangAnim] no pose for " + m.customName + " state " + s.GetType().FullName + ": Artificer's animation shows");
            }
            // Decree's marks alternate palms while the same state runs.
            if (l.on && ReferenceEquals(s, l.state) && s is DecreeFire)
            {
                // Slot index is floor((now - start) * attackSpeed / 0.15): at attackSpeed 1 the
                // right palm leads for 0–0.15 s and the left for 0.15–0.3 s, then they repeat.
                bool odd = (int)((now - l.start) * body.attackSpeed / .15f) % 2 == 1;
                l.pose.r = odd ? Goal.None : Goal.Palm;
                l.pose.l = odd ? Goal.Palm : Goal.None;
            }
            if (!l.on) return;
            // Reached every frame the latched state persists.
            if (ReferenceEquals(s, l.state)) { l.until = now + l.pose.hold; return; }
            if (now >= l.until) l.on = false;
        }
        // Hip and shoulder sway damped toward level by hipDamp.
        void DampSway(Vector3 up)
        {
            // The pelvis turns by hipDamp of the rotation that levels the thigh-to-thigh line, and
            // the thighs take the inverse so the legs do not swing with it; the chest gets half
            // the damping, e.g. 0.75 removes 75% of the hip tilt and 37.5% of the shoulder tilt.
            if (hipDamp <= 0) return;
            var across = thighL.position - thighR.position;
            var flat = KangAnimRig.Part(Quaternion.FromToRotation(across, Vector3.ProjectOnPlane(across, up)), hipDamp);
            KangAnimRig.Rotate(pelvis, flat);
            var undo = Quaternion.Inverse(flat);
            KangAnimRig.Rotate(thighL, undo);
            KangAnimRig.Rotate(thighR, undo);
            var shoulders = arms[1].upper.position - arms[0].upper.position;
            KangAnimRig.Rotate(chest, KangAnimRig.Part(Quaternion.FromToRotation(shoulders, Vector3.ProjectOnPlane(shoulders, up)), hipDamp * .5f));
        }
        void Stance(Vector3 right)
        {
            if (stance <= 0.001f) return;
            Spread(thighR, calfR, footR, right);
            Spread(thighL, calfL, footL, -right);
        }

        void Spread(Transform thigh, Transform calf, Transform foot, Vector3 outward)
        {
            // Tips the thigh outward by up to StanceDeg, while the inverse on the foot keeps it in
            // its prior orientation.
            var spread = KangAnimRig.Toward(calf.position - thigh.position, outward, StanceDeg * stance);
            KangAnimRig.Rotate(thigh, spread);
            KangAnimRig.Rotate(foot, Quaternion.Inverse(spread));
        }

        void Spine(Vector3 up, Vector3 fw, float now)
        {
            var top = neck ? neck : head;
            if (upright > .001f)
            {
                // Stands the trunk up, tilted with a quarter of the aim pitch.
                var target = Quaternion.AngleAxis(-Mathf.Asin(Mathf.Clamp(Vector3.Dot(aimDir, up), -1, 1)) * Mathf.Rad2Deg * .25f, Vector3.Cross(up, fw)) * up;
                // Turns the stomach by upright's share (0.6 in Remains) of the rotation aligning
                // stomach-to-head with the target, and gives the top bone the inverse.
                var part = KangAnimRig.Part(Quaternion.FromToRotation(head.position - stomach.position, target), upright);
                KangAnimRig.Rotate(stomach, part);
                KangAnimRig.Rotate(top, Quaternion.Inverse(part));
            }
            // Breathing is a 0.2 Hz wave from 0 to 1.2 degrees subtracted from lean, e.g. a
            // Conqueror at rest drifts between -3 and -4.2 degrees.
            float drift = lean - breath * 1.2f * (.5f + .5f * Mathf.Sin(now * Mathf.PI * 2 * .2f));
            if (Mathf.Abs(drift) > .01f)
            {
                // Stomach and chest both tilt; the head takes most of it back, so it stays near level while the trunk leans or breathes.
                var tilt = KangAnimRig.Toward(up, fw, drift * .5f);
                KangAnimRig.Rotate(stomach, tilt);
                KangAnimRig.Rotate(chest, tilt);
                // Stomach and chest each take the tilt, so the top bone undoes 70% of the doubled
                // tilt.
                KangAnimRig.Rotate(top, KangAnimRig.Part(Quaternion.Inverse(tilt * tilt), .7f));
            }
            if (Mathf.Abs(chin) > .01f) KangAnimRig.Rotate(head, KangAnimRig.Toward(fw, up, chin));
        }

        void ApplyArm(Arm a, Vector3 up, Vector3 fw, Vector3 right, float now)
        {
            // Goals sharing an arm are blended by their weight.
            Target tgt = default;
            float wAim = 0, wHand = 0, wCurl = 0, wSpread = 0, wShrug = 0;
            for (int i = (int)Goal.Aim; i < (int)Goal.Count; i++)
            {
                float v = a.w[i];
                if (v <= 0) continue;
                // Smoothstep of the linear weight: 0.25 becomes about 0.16, while 0.5 stays 0.5.
                v *= v * (3 - 2 * v);
                float u = v * (i >= (int)Goal.Back ? idleScale : 1); // idle poses are scaled by idleScale
                var e = Eval((Goal)i, a, up, fw, right, now - armsStart);
                // Hand weight uses the unscaled v, so curl and spread stay full while idleScale
                // shrinks the arm pose.
                wHand += v; wCurl += v * e.curl; wSpread += v * e.spread;
                if (u <= 0) continue;
                wShrug += u * e.shrug;
                // The first goal is taken whole; each later one is blended in by its share, e.g.
                // weights 0.6 then 0.4 give frac 0.4.
                if (wAim <= 0) tgt = e;
                else
                {
                    float frac = u / (wAim + u);
                    tgt.dir = Vector3.Slerp(tgt.dir, e.dir, frac);
                    tgt.reach = Mathf.Lerp(tgt.reach, e.reach, frac);
                    tgt.pole = Vector3.Slerp(tgt.pole, e.pole, frac);
                    tgt.palm = Vector3.Slerp(tgt.palm, e.palm, frac);
                    tgt.fingers = Vector3.Lerp(tgt.fingers, e.fingers, frac);
                }
                wAim += u;
            }
            // Weights are capped at 1, so overlapping goals never push past the full IK pose.
            float aimWeight = Mathf.Min(1, wAim), handWeight = Mathf.Min(1, wHand);
            if (aimWeight > 0)
            {
                if (a.clavicle && wShrug > 0)
                    KangAnimRig.Rotate(a.clavicle, KangAnimRig.Toward(a.upper.position - a.clavicle.position, up, wShrug));
                var srcUpper = a.upper.localRotation;
                var srcLower = a.lower.localRotation;
                // Solves the full IK first, then slerps back from Artificer's rotations by aimWeight,
                // so a partial weight leaves the arm partway between the two poses.
                KangAnimRig.TwoBone(a.upper, a.lower, a.hand, a.upper.position + tgt.dir * tgt.reach * a.length, tgt.pole);
                a.upper.localRotation = Quaternion.Slerp(srcUpper, a.upper.localRotation, aimWeight);
                a.lower.localRotation = Quaternion.Slerp(srcLower, a.lower.localRotation, aimWeight);
                KangAnimRig.OrientHand(a.fingers, a.side, a.hand.position - a.lower.position, tgt.palm, tgt.fingers, aimWeight);
            }
            // Dividing by at least 1 lets partial weight scale the hand down, e.g. one goal at
            // weight 0.5 with curl 85 gives 42.5.
            if (handWeight > 0) KangAnimRig.Fingers(a.fingers, a.side, handWeight, wCurl / Mathf.Max(1, wHand), wSpread / Mathf.Max(1, wHand));
        }

        Target Eval(Goal g, Arm a, Vector3 up, Vector3 fw, Vector3 right, float age)
        {
            // Points outward on this arm's side, so the same goal mirrors between the two arms.
            var sd = right * a.side;
            var aim = (aimPoint - a.upper.position).normalized;
            switch (g)
            {
                case Goal.Aim:
                    return T(aim, .97f, -up + sd * .4f, aim, Vector3.Slerp(up, aim, .35f), 25, 14);
                case Goal.Palm:
                    return T(aim + up * .05f, .93f, -up + sd * .5f, aim, up, 8, 10);
                case Goal.Palms:
                    // With push, reach grows from 0.55 to 0.92 over the first 0.12 s (Lerp clamps
                    // afterwards); otherwise it stays at 0.9.
                    return T(aim - sd * .25f, armsPush ? Mathf.Lerp(.55f, .92f, age / .12f) : .9f, -up + sd * .8f, aim, up, 8, 10);
                case Goal.Sky:
                    return T(up + fw * .12f + sd * .12f, .98f, sd + fw * .3f, fw + up * .3f, Vector3.zero, 10, 16, 14);
                case Goal.Halt:
                    return T(aim, .95f, -up + sd * .5f, aim, up, 0, 4);
                case Goal.Claw:
                    return T(aim + up * .4f + sd * .15f, .88f, sd - up * .3f, -up + aim * .25f, Vector3.zero, 45, 18);
                case Goal.Gather:
                    return T(up * .85f + fw * .35f + sd * .3f, .9f, sd - fw * .2f, -sd, Vector3.zero, 30, 14, 10);
                case Goal.Fist:
                    return T(-up * .93f + sd * .3f + fw * .05f, .93f, -fw + sd * .2f, -sd, Vector3.zero, 85, 0);
                case Goal.Back:
                {
                    // Aims at a point 0.1 m above the pelvis, backDistance behind it and 0.05 m
                    // outward; reach is capped at 0.98 so the arm never locks straight.
                    var aimRemains = pelvis.position + up * .1f - fw * backDistance + sd * .05f - a.upper.position;
                    return T(aimRemains, Mathf.Min(.98f, aimRemains.magnitude / a.length), sd - fw * .7f - up * .2f, -fw, Vector3.zero, 35, 0);
                }
                case Goal.Throw:
                {
                    // Progress through the throw in 0..1, faster with attack speed.
                    float p = Mathf.Clamp01(age * body.attackSpeed / SingularityDuration);
                    var wind = (up * .9f - fw * .4f + sd * .35f).normalized;
                    var lift = (aim + up * .25f).normalized;
                    var drop = (aim - up * .55f).normalized;
                    // The first 25% moves linearly from wind to lift, and the rest eases out
                    // cubically from lift to drop, e.g. p 0.625 gives z 0.875.
                    float z = p < .25f ? p / .25f : 1 - Mathf.Pow(1 - (p - .25f) / .75f, 3);
                    return T(p < .25f ? Vector3.Slerp(wind, lift, z) : Vector3.Slerp(lift, drop, z), .95f, -up + sd * .6f, p < .25f ? fw : -up + aim * .3f, Vector3.zero, 12, 12, p < .25f ? 8 : 0);
                }
                case Goal.Command:
                {
                    // The hand sweeps from across the body to open over 0.4 s.
                    float z = Mathf.SmoothStep(0, 1, age / .4f);
                    var quiet = (fw * .7f - sd * .45f + up * .05f).normalized;
                    var open = (fw * .7f + sd * .55f + up * .3f).normalized;
                    return T(Vector3.Slerp(quiet, open, z), .96f, -up - fw * .2f + sd * .3f, -up, Vector3.zero, 5, 0);
                }
                default:
                    return default;
            }
        }
        void Persona(Vector3 up, Vector3 fw, Vector3 right, float now)
        {
            if (persona <= 0.001f) return;
            // cw carries the Conqueror share and rw the Remains share; both vanish as persona goes
            // to 0.
            float cw = persona * conq, rw = persona * (1 - conq);
            // Both cross-fade with conq: the Conqueror swagger rides chest, head and fists; the Remains glance and foot roll ride head and ankles.
            float still = 1 - move;
            if (cw > 0.001f)
            {
                float swing = .5f + .5f * Mathf.Sin(now * Mathf.PI * 2 * .2f);
                // A slow 0.1 Hz roll about forward, fading out as he moves.
                KangAnimRig.Rotate(chest, KangAnimRig.Toward(up, fw, -2 * cw) * Quaternion.AngleAxis(Mathf.Sin(now * Mathf.PI * 2 * .1f) * cw * still, fw));
                KangAnimRig.Rotate(head, KangAnimRig.Toward(fw, up, 1.5f * cw));
                foreach (var b in arms)
                {
                    float fistWeight = b.w[(int)Goal.Fist];
                    // Smoothstepped fist weight times cw, so the swagger shows only while the Fist
                    // idle holds that arm.
                    fistWeight = fistWeight * fistWeight * (3 - 2 * fistWeight) * cw;
                    if (fistWeight <= 0.001f) continue;
                    if (b.clavicle) KangAnimRig.Rotate(b.clavicle, KangAnimRig.Toward(b.upper.position - b.clavicle.position, up, 2.5f * swing * still * fistWeight));
                    // The upper arm swings outward by 6 degrees standing, down to 3 moving.
                    KangAnimRig.Rotate(b.upper, KangAnimRig.Toward(b.lower.position - b.upper.position, right * b.side, Mathf.Lerp(6f, 3f, move) * fistWeight));
                }
            }
            if (rw > 0.001f)
            {
                // Six-second cycle; the glance fills the first 2.2 s and flips direction every
                // other cycle, peaking at 7 degrees of roll and 5 of yaw, halved at full move.
                float twitch = Mathf.Repeat(now, 6f);
                if (twitch < 2.2f)
                {
                    float w = Mathf.Sin(twitch / 2.2f * Mathf.PI);
                    float glance = w * w * (((int)(now / 6f) & 1) == 0 ? 1f : -1f) * rw * (1 - .5f * move);
                    KangAnimRig.Rotate(head, Quaternion.AngleAxis(7 * glance, fw) * Quaternion.AngleAxis(5 * glance, up));
                }
                if (move > 0.001f)
                {
                    // The foot roll of up to 4 degrees grows with move.
                    var w = KangAnimRig.Toward(fw, -up, 4 * rw * move);
                    KangAnimRig.Rotate(footL, w);
                    KangAnimRig.Rotate(footR, w);
                }
            }
        }

        static bool OwnClip(string c)
        {
            // null counts as well, meaning no clip is playing.
            return c == null || c == "JumpConqueror" || c == "JumpRemains" || c == "SwapRemainsDive" || c == "HoverStart" || c == "LandLight" || c == "BlinkArrive";
        }
        void Lean(Vector3 fw, float dt, bool grounded)
        {
            if (dt > 0)
            {
                bool diving = seq && seq.Current == "SwapRemainsDive";
                runW = Mathf.SmoothDamp(runW, grounded ? move : 0, ref runWVel, .15f, float.PositiveInfinity, dt);
                // Fall weight starts at a downward speed of 4 m/s and is full at 12, e.g. vy -8
                // gives 0.5; it is zero while the dive clip plays.
                fallW = Mathf.SmoothDamp(fallW, grounded || diving ? 0 : Mathf.Clamp01((-vy - 4) / 8), ref fallWVel, .15f, float.PositiveInfinity, dt);
            }
            // Scaled by persona, so both run and fall leans vanish during poses.
            float runK = runW * persona, fallK = fallW * persona;
            if (runK > 0.001f)
            {
                // 0 at 8.5 m/s, 1 at 10.5 m/s.
                float sprint = Mathf.Clamp01((speed - 8.5f) / 2);
                // stride: how far the right foot is ahead of the left, -1..1.
                float stride = Mathf.Clamp(Vector3.Dot(footR.position - footL.position, fw) / .5f, -1, 1);
                float cw = conq * runK;
                // Euler y in the model frame turns the chest about up with the stride: 4 degrees
                // per full stride for Conqueror, 3 for Remains; the head takes it back.
                float push = stride * (4 * cw + 3 * (1 - conq) * runK);
                float back = cw * (5 + 4 * sprint);
                D(chest, new Vector3(back, push, 0));
                D(head, new Vector3(-.7f * back, -push, 0));
                // Euler z rolls each upper arm outward by 6 to 10 degrees, only as far as the Fist
                // idle holds it.
                foreach (var a in arms) D(a.upper, new Vector3(0, 0, a.side * (6 + 4 * sprint) * FistW(a) * cw));
            }
            if (fallK > 0.001f)
            {
                float cw = conq * fallK, rw = (1 - conq) * fallK;
                // Conqueror and Remains pitch the trunk and legs in opposite proportions as they
                // cross-fade.
                D(chest, new Vector3(-4 * cw + 2 * rw, 0, 0));
                D(head, new Vector3(-3 * cw + 6 * rw, 0, 0));
                D(thighR, new Vector3(-10 * cw - 6 * rw, 0, 0));
                D(thighL, new Vector3(4 * cw - 6 * rw, 0, 0));
                foreach (var a in arms) D(a.upper, new Vector3(0, 0, a.side * 12 * FistW(a) * cw));
            }
        }
        static float FistW(Arm a)
        {
            float v = a.w[(int)Goal.Fist];
            return v * v * (3 - 2 * v);
        }

        // Rotates a bone by Euler angles given in the model's frame.
        void D(Transform t, Vector3 euler)
        {
            if (euler.sqrMagnitude > 0)
            {
                // Conjugating by the model rotation turns the model-frame Euler rotation into a
                // world rotation for Rotate.
                KangAnimRig.Rotate(t, model.rotation * Quaternion.Euler(euler) * Quaternion.Inverse(model.rotation));
            }
        }
        // Random bone offsets re-sampled every 40-110 ms and held in between; the strength fades in and out over 50 ms.
        void Glitch(float now)
        {
            // Resetting nextSample makes the next glitch sample on its first frame.
            if (glitch <= 0.001f) { nextSample = 0; return; }
            if (now >= nextSample)
            {
                // Next sample in 40–110 ms.
                nextSample = now + .04f + (float)rng.NextDouble() * .07f;
                for (int i = 0; i < glitchBones.Length; i++)
                {
                    var eul = (new Vector3((float)rng.NextDouble() - .5f, (float)rng.NextDouble() - .5f, (float)rng.NextDouble() - .5f)) * (2 * jitter[i]);
                    // Offsets are taken from the bone's current rotation, which already includes
                    // this frame's earlier layers.
                    held[i] = glitchBones[i].localRotation * Quaternion.Euler(eul);
                }
            }
            for (int i = 0; i < glitchBones.Length; i++)
                glitchBones[i].localRotation = Quaternion.Slerp(glitchBones[i].localRotation, held[i], glitch);
        }
    }
}
