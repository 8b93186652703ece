/*
 * Builds two skills for one character: a utility that marks enemies while its key is held and then
 * fires homing missiles at the marks, and a secondary that either dives from the air or stomps on
 * the ground and sets off a blast. Decree and Descent each build their SkillDef, prefabs and text
 * in Create. Create must run before any of their states start, and before Refund or Holds are
 * called. DecreePaint spends one stock per mark and then hands its target list to DecreeFire.
 * DecreeFire launches one missile per interval and refunds a stock for each entry it cannot fire.
 * DescentDive works out the dive on the authority and serializes it so other peers can play
 * matching impact visuals.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace KangMod
{
    // <summary>Conqueror's Decree: point and let go, 4 speed gauntlets hit your ordered marks.</summary>
    public static class Decree
    {
        /// <summary>
        /// Used as the maximum stock, and also caps the marks, because each mark deducts one stock:
        /// four enemies once each, or one enemy four times.
        /// </summary>
        public const int Stocks = 4;
        public const float Recharge = 3f;          // seconds per stock
        public const float DamageCoefficient = 4f; // 400% per gauntlet
        public const float ProcCoefficient = 1f;
        public const float FireInterval = 0.15f;   // seconds between speed gauntlets
        /// <summary>
        /// DecreePaint divides this by attack speed, so at 2x attack speed the same enemy gains a
        /// stack about every 0.2 s.
        /// </summary>
        public const float StackInterval = 0.4f;   // base seconds to stack the same mark again
        /// <summary>
        /// MaxAngle and MaxDistance go to AltPuppet.FindEnemies, and only the first enemy it
        /// returns counts as aimed.
        /// </summary>
        public const float MaxAngle = 10f;
        public const float MaxDistance = 150f;

        internal const string SoundLock = "Play_captain_R_confirmLocation";
        internal const string SoundFire = "Play_item_void_missle_fire";
        internal static GameObject Missile;     // cloned Engi harpoon, heat-seeking
        internal static GameObject Crosshair;   // Engi's paint reticle
        internal static GameObject StickyIndicator;  // Engi's painting indicator
        internal static GameObject LockIndicator;    // Engi's missile-tracking indicator

        /// <summary>
        /// Kept so Holds can tell whether a slot still carries this exact skill.
        /// </summary>
        private static SkillDef def;

        public static SkillDef Create(GameObject body)
        {
            // These reticle and indicator prefabs are read by DecreePaint, so they must be loaded
            // here before the skill can first be used.
            Crosshair = AltTimeLock.Load("RoR2/Base/Engi/EngiPaintCrosshair.prefab");
            StickyIndicator = AltTimeLock.Load("RoR2/Base/Engi/EngiPaintingIndicator.prefab");
            LockIndicator = AltTimeLock.Load("RoR2/Base/Engi/EngiMissileTrackingIndicator.prefab");
            Missile = BuildMissile();

            def = Kang.NewSkill("KangDecree", "KANG_UTILITY_DECREE", typeof(DecreePaint), "Weapon",
                body.GetComponent<SkillLocator>().utility, null);
            // DecreeFire is never the skill's activation state, so it is registered here
            // separately before DecreePaint switches to it.
            ContentAddition.AddEntityState(typeof(DecreeFire), out _);

            def.baseMaxStock = Stocks;
            def.baseRechargeInterval = Recharge;
            // Activating the skill takes no stock; DecreePaint deducts one per mark, and both
            // states return unfired ones through Refund.
            def.stockToConsume = 0;
            def.beginSkillCooldownOnSkillEnd = true;
            def.interruptPriority = InterruptPriority.PrioritySkill;
            def.mustKeyPress = true;
            def.cancelSprintingOnActivation = true;
            def.canceledFromSprinting = true;
            // Keeps the icon NewSkill gave if KangIcons has none by this name.
            def.icon = KangIcons.Get("ShipsBarrage") ?? def.icon;
            def.keywordTokens = new[] { "KANG_CONQUERED_KEYWORD" };
            LanguageAPI.Add("KANG_UTILITY_DECREE_NAME", "Conqueror's Decree");
            LanguageAPI.Add("KANG_UTILITY_DECREE_DESC",
                "Hold to <style=cIsUtility>mark</style> the enemies in your sights, release to launch a " +
                $"<style=cIsDamage>heat-seeking quantum missile</style> at each mark for <style=cIsDamage>{DamageCoefficient * 100:0}% damage</style>, " +
                $"leaving it <style=cIsUtility>Conquered</style>. Hold up to {Stocks} marks.");
            return def;
        }

        private static GameObject BuildMissile()
        {
            // The clone is registered for networking (last argument true), because projectiles are
            // spawned across the network.
            var m = PrefabAPI.InstantiateClone(AltTimeLock.Load("RoR2/Base/Engi/EngiHarpoon.prefab"), "KangDecreeMissile", true);
            ProjectileController ctrl = m.GetComponent<ProjectileController>();
            ctrl.procCoefficient = ProcCoefficient;
            // Components are matched by type name, so the sound components are removed without
            // referencing their type; startSound below supplies the firing sound instead.
            foreach (var b in m.GetComponents<MonoBehaviour>()) // drop Wwise events
                if (b && b.GetType().Name == "AkEvent") Object.DestroyImmediate(b);
            ctrl.startSound = SoundFire;
            // The harpoon's own impact effect stays unless the small explosion loaded.
            if (KangVfx.SmallExplosion)
                m.GetComponent<ProjectileSingleTargetImpact>().impactEffect = KangVfx.SmallExplosion;
            // Recolour the harpoon's ghost so the missile reads as its own
            GameObject ghost = AltTimeLock.Load("RoR2/Base/Engi/EngiHarpoonGhost.prefab");
            if (ghost)
            {
                // The ghost is purely visual, so this clone is not registered for networking.
                ghost = PrefabAPI.InstantiateClone(ghost, "KangDecreeMissileGhost", false);
                Debug.Log("[Kang] Decree missile ghost: " + KangVfx.Tint(ghost, KangVfx.Magenta, KangVfx.Cyan));
                // ghostPrefabAddress holds its own cached asset reference — it out-prioritises
                // ghostPrefab and would give the harpoon back via the addressables
                ctrl.ghostPrefabAddress = new UnityEngine.AddressableAssets.AssetReferenceT<GameObject>("");
                ctrl.ghostPrefab = ghost;
            }
            ContentAddition.AddProjectile(m);
            return m;
        }

        /// <summary>
        /// Gives back one stock, but only while the slot still holds this skill, so a swapped-out
        /// slot gains nothing.
        /// </summary>
        internal static void Refund(GenericSkill slot)
        {
            if (Holds(slot)) slot.AddOneStock();
        }

        internal static bool Holds(GenericSkill slot)
        {
            return slot && slot.skillDef == def;
        }
    }

    /// <summary>
    /// Hold-to-mark entity state. Point at enemies with the Engi reticle (stack the same one to
    /// stack the mark); the HUD shows your marks in priority order, and releasing fires a
    /// speed-gauntlet missile at each. Every stock is spent on aiming, so there's no locking
    /// enemies you don't meant to hit.
    /// </summary>
    public class DecreePaint : BaseSkillState
    {
        /// <summary>
        /// count holds how many times this enemy is marked, which is also how many of its entries
        /// sit in targets.
        /// </summary>
        internal class Mark : Indicator // the numbered sticky on each marked enemy
        {
            public int count;

            public Mark(GameObject owner, GameObject prefab) : base(owner, prefab) { }

            public override void UpdateVisualizer()
            {
                base.UpdateVisualizer();
                Transform origin = visualizerTransform.Find("DotOrigin");
                // Dots are copied from the prefab's template until there are as many as count;
                // this loop only ever adds dots.
                for (int i = origin.childCount; i < count; i++) // one dot per stack
                    FindRenderers(Object.Instantiate(
                        visualizerPrefab.transform.Find("DotOrigin/DotTemplate").gameObject, origin).transform);
                // The dots are spread evenly round the circle: with 3 dots, step is 120 and start
                // is 180, giving 180, 300 and 420 degrees; with 2, they sit at 90 and 270.
                float step = 360f / origin.childCount;
                float start = (origin.childCount - 1) * 90f;
                for (int i = 0; i < origin.childCount; i++)
                {
                    Transform dot = origin.GetChild(i);
                    dot.gameObject.SetActive(true);
                    dot.localRotation = Quaternion.Euler(0f, 0f, start + i * step);
                }
            }
        }

        /// <summary>
        /// One entry per stock spent, in the order painted, which is also the firing order. The
        /// same HurtBox can appear several times.
        /// </summary>
        private readonly List<HurtBox> targets = new List<HurtBox>(); // authority only
        /// <summary>
        /// One indicator per distinct HurtBox; it is removed once its count falls back to zero.
        /// </summary>
        private readonly Dictionary<HurtBox, Mark> marks = new Dictionary<HurtBox, Mark>(); // authority only
        private Indicator sticky;
        private RoR2.UI.CrosshairUtils.OverrideRequest crosshair;
        /// <summary>
        /// The enemy aimed at last tick; when this changes, the stack timer restarts and the sticky
        /// reticle moves.
        /// </summary>
        private HealthComponent highlighted;
        private float stackStopwatch;
        /// <summary>
        /// Set just before handing over to DecreeFire, so OnExit does not refund stocks that
        /// DecreeFire now answers for.
        /// </summary>
        private bool firing;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                // Only the authority creates the sticky reticle; FixedUpdate reads it only after
                // its own authority check.
                sticky = new Indicator(gameObject, Decree.StickyIndicator);
            }
            PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", 0.3f);
            if (Decree.Crosshair)
                crosshair = RoR2.UI.CrosshairUtils.RequestOverrideForBody(characterBody, Decree.Crosshair, RoR2.UI.CrosshairUtils.OverridePriority.PrioritySkill);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Keeps the character in its aiming pose on every peer for as long as the state runs.
            characterBody.SetAimTimer(3f);
            if (!isAuthority) return;

            // Walks backwards so RemoveAt does not skip entries. Each dead or destroyed target
            // gives back its stock and lowers its mark's count, and the mark is hidden once the
            // count reaches zero.
            for (int i = targets.Count - 1; i >= 0; i--) // stocks were already spent while aiming
            {
                HurtBox hb = targets[i];
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive)
                {
                    targets.RemoveAt(i);
                    if (marks.TryGetValue(hb, out Mark mark) && --mark.count == 0)
                    {
                        mark.active = false;
                        marks.Remove(hb);
                    }
                    Decree.Refund(activatorSkillSlot);
                }
            }

            Ray aim = GetAimRay();
            HurtBox aimed = AltPuppet.FindEnemies(characterBody, aim.origin, aim.direction,
                Decree.MaxDistance, Decree.MaxAngle).FirstOrDefault();
            HealthComponent aimedHealth = aimed ? aimed.healthComponent : null;

            // Letting go of the key, or the slot no longer holding Decree, ends painting: with no
            // marks it goes straight back to main, otherwise it fires.
            if (!IsKeyDownAuthority() || !Decree.Holds(activatorSkillSlot))
            {
                if (targets.Count == 0) { outer.SetNextStateToMain(); return; }
                firing = true;
                // The list itself is passed on, not copied, so DecreeFire fires exactly what was
                // painted, in order.
                outer.SetNextState(new DecreeFire { targets = targets, activatorSkillSlot = activatorSkillSlot });
                return;
            }

            // The check below runs before highlighted is updated, so a newly aimed enemy is
            // painted at once. Holding on the same enemy paints again only once the timer passes
            // StackInterval / attack speed (over 0.4 s at speed 1). Nothing is painted when no
            // stock is left.
            if (aimed)
            {
                stackStopwatch += GetDeltaTime();
                if (aimedHealth != highlighted || stackStopwatch > Decree.StackInterval / attackSpeedStat)
                {
                    stackStopwatch = 0f;
                    if (activatorSkillSlot.stock > 0) Paint(aimed);
                }
            }
            // Aiming at nothing also counts as a change, which sets highlighted to null and hides
            // the reticle.
            if (aimedHealth != highlighted)
            {
                highlighted = aimedHealth;
                // The sticky reticle follows the aimed enemy only while a stock is left to spend
                // on it.
                sticky.targetTransform = aimed && activatorSkillSlot.stock > 0 ? aimed.transform : null;
                stackStopwatch = 0f;
            }
            // Shown exactly when it has a target, through Unity's object-to-bool conversion.
            sticky.active = sticky.targetTransform;
        }

        /// <summary>
        /// Callers check stock first. Each call adds one entry to targets, creates or reuses that
        /// enemy's indicator, raises its count and deducts one stock.
        /// </summary>
        private void Paint(HurtBox hb)
        {
            KangSfx.Play(Decree.SoundLock, gameObject, 1.0f);
            targets.Add(hb);
            if (!marks.TryGetValue(hb, out Mark mark))
            {
                marks[hb] = mark = new Mark(gameObject, Decree.LockIndicator)
                { targetTransform = hb.transform, active = true };
            }
            mark.count++;
            activatorSkillSlot.DeductStock(1);
        }

        /// <summary>
        /// If painting ends any way other than by firing, each entry in targets returns one stock.
        /// Refunds are skipped while the state machine is being destroyed.
        /// </summary>
        public override void OnExit()
        {
            if (isAuthority && !outer.destroying && !firing)
                for (int i = 0; i < targets.Count; i++)
                    Decree.Refund(activatorSkillSlot);
            foreach (Mark mark in marks.Values) mark.active = false;
            if (sticky != null) sticky.active = false;
            crosshair?.Dispose();
            if (!outer.destroying)
                PlayCrossfade("Gesture, Additive", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }

    /// <summary>
    /// Fires one missile per mark at a fixed interval scaled by attack speed, skipping and
    /// refunding marks that died. Authority-only; the list is handed over via properties.
    /// </summary>
    public class DecreeFire : BaseSkillState
    {
        /// <summary>
        /// Set by DecreePaint before this state enters. It may repeat a HurtBox, once per stack.
        /// </summary>
        public List<HurtBox> targets;

        /// <summary>
        /// Entries before index have already been fired or refunded; OnExit refunds everything from
        /// index onward.
        /// </summary>
        private int index;
        private float interval;
        private float stopwatch;

        public override void OnExit()
        {
            // An interrupted volley returns a stock for each missile not yet fired. After a normal
            // finish index equals Count, so nothing is refunded.
            if (isAuthority && targets != null && !outer.destroying)
                for (int i = index; i < targets.Count; i++) Decree.Refund(activatorSkillSlot);
            base.OnExit();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: at 1.5 attack speed, 0.15 / 1.5 gives one missile every 0.1 s.
            interval = Decree.FireInterval / attackSpeedStat;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            stopwatch += GetDeltaTime();
            // The interval is subtracted rather than the timer being reset, so leftover time
            // carries over. Still, at most one missile fires per tick, and the first fires one
            // interval after entering.
            if (stopwatch < interval) return;
            stopwatch -= interval;

            // Dead or missing targets are refunded and skipped within the same tick, so they cost
            // no interval before the next live one fires.
            while (index < targets.Count)
            {
                HurtBox hb = targets[index++];
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive)
                {
                    Decree.Refund(activatorSkillSlot);
                    continue;
                }
                // index has already been advanced, so the first missile goes right (index 1), the
                // second left, and so on in turn.
                Launch(hb, index % 2 == 0);
                break;
            }
            // Returns to main once the last entry is fired or skipped.
            if (index >= targets.Count) outer.SetNextStateToMain();
        }

        private void Launch(HurtBox hb, bool left)
        {
            // The gauntlet gesture's playback length is set to the firing interval.
            PlayAnimation(left ? "Gesture Left, Additive" : "Gesture Right, Additive", left ? "FireGauntletLeft" : "FireGauntletRight", "FireGauntlet.playbackRate", interval);
            if (KangVfx.MuzzleFlash)
                EffectManager.SimpleMuzzleFlash(KangVfx.MuzzleFlash, gameObject, left ? "MuzzleLeft" : "MuzzleRight", true);
            DamageTypeCombo damageType = new DamageTypeCombo
            {
                damageType = DamageType.Generic,
                damageTypeExtended = DamageTypeExtended.Generic,
                damageSource = DamageSource.Utility
            };
            DamageAPI.AddModdedDamageType(ref damageType, AltVolley.ConqueredDamage);
            // With any MoreMissile items, every missile's damage takes MissileUtils' multiplier
            // for that count, and two extra missiles are fired below.
            int moreMissiles = characterBody.inventory ? characterBody.inventory.GetItemCountEffective(DLC1Content.Items.MoreMissile) : 0;
            // Damage is damageStat times 4, times the item multiplier. Every missile carries the
            // Conquered modded damage type and the Utility damage source.
            var fire = new FireProjectileInfo
            {
                projectilePrefab = Decree.Missile,
                position = inputBank.aimOrigin,
                rotation = Util.QuaternionSafeLookRotation(Vector3.up), // retargets each frame while homing
                target = hb.gameObject,
                owner = gameObject,
                damage = damageStat * Decree.DamageCoefficient * MissileUtils.GetMoreMissileDamageMultiplier(moreMissiles),
                force = 0f,
                crit = RollCrit(),
                damageTypeOverride = damageType
            };
            ProjectileManager.instance.FireProjectile(fire);
            // Runs only for sign -1 and 1. The up vector is turned 45 degrees each way about the
            // aim direction, and the same info (same target and damage) is reused.
            for (int sign = -1; moreMissiles > 0 && sign <= 1; sign += 2) // two extra missiles fanned to the sides
            {
                fire.rotation = Util.QuaternionSafeLookRotation(Quaternion.AngleAxis(45f * sign, inputBank.aimDirection) * Vector3.up);
                ProjectileManager.instance.FireProjectile(fire);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }

    // <summary>Kang's Descent: an aerial dive that detonates on landing.</summary>
    public static class Descent
    {
        /// <summary>
        /// 450% damage for an airborne dive, 300% for a grounded stomp, both dealt in Radius.
        /// </summary>
        public const float AirDamage = 4.5f;
        public const float GroundDamage = 3f;
        public const float ProcCoefficient = 1f;
        public const float Radius = 8f;
        public const float Range = 60f;
        /// <summary>
        /// The dive direction's y is capped at -0.35 before renormalizing. Aiming flat, (1,0,0)
        /// becomes about (0.944,-0.330,0).
        /// </summary>
        public const float MinDown = 0.35f; // even aiming straight ahead, the dive points at the ground
        /// <summary>
        /// At the fixed dive speed of 55, this caps a dive at about 66 units of travel.
        /// </summary>
        public const float MaxDive = 1.2f;  // and detonates after this many seconds of flight at most
        /// <summary>
        /// Upward speed after an air impact; a grounded stomp uses 28 instead.
        /// </summary>
        public const float BounceSpeed = 22f;
        public const float Force = 1200f;
        public const float Lift = 300f;
        public const float Cooldown = 6f;

        internal static SkillDef def;

        public static SkillDef Create(GameObject body)
        {
            // Runs on the "Body" state machine, not the weapon one that Decree uses.
            def = Kang.NewSkill("KangDescent", "KANG_SECONDARY_DESCENT", typeof(DescentDive), "Body",
                body.GetComponent<SkillLocator>().secondary, null);
            def.baseRechargeInterval = Cooldown;
            def.interruptPriority = InterruptPriority.Skill;
            def.mustKeyPress = true;
            def.cancelSprintingOnActivation = false;
            def.isCombatSkill = true;
            def.icon = KangIcons.Get("QuantumArmour") ?? def.icon;
            def.keywordTokens = new[] { "KANG_CONQUERED_KEYWORD" };
            LanguageAPI.Add("KANG_SECONDARY_DESCENT_NAME", "Conqueror's Descent");
            LanguageAPI.Add("KANG_SECONDARY_DESCENT_DESC",
                $"<style=cIsUtility>Airborne:</style> dive where you aim and slam down for <style=cIsDamage>{AirDamage * 100:0}% damage</style> in {Radius:0}m, then <style=cIsUtility>bounce back up</style>. " +
                $"<style=cIsUtility>Grounded:</style> slam for <style=cIsDamage>{GroundDamage * 100:0}% damage</style> and <style=cIsUtility>launch skyward</style>. Every enemy hit is <style=cIsUtility>Conquered</style>.");
            return def;
        }
    }

    /// <summary>The dive itself. Multiplayer-safe: clients suppress their own aerial dive and
    /// watch the one being simulated, then detonate the same burst visuals on impact.</summary>
    public class DescentDive : BaseSkillState
    {
        /// <summary>
        /// air and dir are decided on the authority and sent to other peers by OnSerialize. damage
        /// is fixed at entry.
        /// </summary>
        private bool air;
        private bool landed;
        private Vector3 dir;
        private float damage;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                // Without a character motor, the skill always takes the grounded path.
                air = characterMotor && !characterMotor.isGrounded;
                damage = damageStat;
                if (air)
                {
                    Ray aim = GetAimRay();
                    // Aims at the world surface under the crosshair within Range, or at the point
                    // Range along the ray if nothing is hit.
                    Vector3 aimedAt = Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, Descent.Range,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : aim.GetPoint(Descent.Range);
                    dir = (aimedAt - characterBody.corePosition).normalized;
                    dir.y = Mathf.Min(dir.y, -Descent.MinDown); // always bottoms out into the ground
                    dir.Normalize();
                }
            }
            PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", 0.3f);
            // On non-authority peers, air comes from OnDeserialize, so the dive sound and
            // afterimage match the authority's choice.
            if (air)
            {
                KangSfx.Play("Play_moonBrother_spawn_preWhoosh", gameObject, 1.0f);
                Transform m = GetModelTransform();
                KangVfx.SpawnAfterimage(m ? m.GetComponent<CharacterModel>() : null, null, 1, 0.5f); // afterimage plasma
            }
            else
            {
                // A grounded stomp lands at once; FixedUpdate then sees landed and returns to
                // main.
                Impact(); // grounded: stomp where you stand
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
            {
                // non-authority: detonate locally once the dive touches down
                if (air && !landed && characterMotor && characterMotor.isGrounded) Impact();
                return;
            }
            if (!landed && characterMotor)
            {
                // Velocity is set every tick, so the body moves at a steady 55 along dir for the
                // whole dive.
                characterMotor.velocity = dir * 55f;
                // Detonates either on touching ground or when MaxDive runs out, even in mid-air.
                if (characterMotor.isGrounded || fixedAge >= Descent.MaxDive) Impact();
            }
            // Leaves on the tick the impact happens.
            if (landed) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Every peer that calls this plays the effects, sound, animation and camera kick. Only the
        /// authority deals the blast and sets the bounce.
        /// </summary>
        private void Impact()
        {
            landed = true;
            Vector3 point = characterBody.footPosition;
            if (KangVfx.BigExplosion) EffectManager.SpawnEffect(KangVfx.BigExplosion, new EffectData { origin = point, scale = 1f }, false);
            if (KangVfx.Shockwave) EffectManager.SpawnEffect(KangVfx.Shockwave, new EffectData { origin = point, scale = Descent.Radius }, false);
            KangSfx.Play("Play_lunar_golem_attack1_explode", gameObject, 1.0f);
            this.PlayAnimation("Gesture, Additive", "FireWall");
            GetComponent<KangSeq>()?.Play("DescentSlam", 1f);
            GameFeel.Kick(characterBody, 1.6f);
            if (!isAuthority) return;
            DamageTypeCombo damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Secondary };
            DamageAPI.AddModdedDamageType(ref damageType, AltVolley.ConqueredDamage);
            // Deals no falloff across the radius, never hits the user, and carries the Conquered
            // damage type. Damage is the entry damageStat times 4.5 (air) or 3 (ground).
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = point,
                radius = Descent.Radius,
                baseDamage = damage * (air ? Descent.AirDamage : Descent.GroundDamage),
                procCoefficient = Descent.ProcCoefficient,
                crit = RollCrit(),
                baseForce = Descent.Force,
                bonusForce = Vector3.up * Descent.Lift,
                damageType = damageType,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            if (!characterMotor) return;
            // Briefly stops the motor from snapping back to ground, so the upward velocity below
            // can take effect.
            characterMotor.Motor.ForceUnground(0.1f);
            Vector3 v = characterMotor.velocity;
            // Keeps 30% of horizontal speed, so 40 becomes 12. Vertical speed is set to 22 after a
            // dive or 28 after a stomp.
            characterMotor.velocity = new Vector3(v.x * 0.3f, air ? Descent.BounceSpeed : 28f, v.z * 0.3f); // you bounce up after diving down to the ground
        }

        /// <summary>
        /// Covers a non-authority peer whose copy of the state ends before it saw the landing: it
        /// plays the impact only if the body is within 3 m of ground (cast from 0.5 m above the
        /// feet), or at once if this was a grounded stomp.
        /// </summary>
        public override void OnExit()
        {
            // predicted client saw the server yank the state mid-dive: stand in for it
            if (!isAuthority && !landed && !outer.destroying)
            {
                bool nearGround = air
                    ? Physics.Raycast(characterBody.footPosition + Vector3.up * 0.5f, Vector3.down,
                        3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) // close to the ground
                    : true; // grounded: detonate now
                if (nearGround) Impact();
            }
            // An authority cut off mid-dive stops dead instead of keeping the 55-speed dive
            // velocity.
            if (isAuthority && !landed && characterMotor) characterMotor.velocity = Vector3.zero;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        /// <summary>
        /// air is written before dir, and OnDeserialize must read them back in the same order.
        /// </summary>
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(air);
            writer.Write(dir);
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            air = reader.ReadBoolean();
            dir = reader.ReadVector3();
        }
    }
}
