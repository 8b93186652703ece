/*
 * Lets the player hold to aim at a point on the ground, then on release has a spawned ship fire a
 * timed volley of shells around that point. ShipBarrage recomputes the mark every frame and keeps
 * an indicator on it. The authority ends the state once the key is released after the minimum aim
 * time. OnExit takes one last reading of the mark and then either passes the point, the damage and
 * the authority flag to ShipBarrageVolley.Launch, or gives back a stock when no ground was found.
 * The volley runs on its own GameObject, so it keeps going after the state ends. Effects and
 * sounds play on every instance, but only the authority fires projectiles.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace KangMod
{
    // Secondary -- "Ship's Barrage": hold to mark a point, release and your ship fires a volley of quantum shells around it.
    //   With no ground under the mark the skill refunds its stock.
    public class ShipBarrage : BaseSkillState
    {
        /// <summary>
        /// With these values the volley fires shells 0.25s apart, so the last of the 6 goes out
        /// 1.25s after the first.
        /// </summary>
        public const int   Shells = 6;
        public const float ShellInterval = 0.25f;
        public const float DamageCoefficient = 3f;
        public const float ProcCoefficient = 1f;
        public const float BlastRadius = 5f;
        /// <summary>
        /// Outer radius of the scatter disc; the indicator is scaled to twice this, so it shows a
        /// 12m-wide disc.
        /// </summary>
        public const float ScatterRadius = 6f;
        /// <summary>
        /// Ground-search distance; the extra distance reported by the camera-adjusted aim ray is
        /// added on top.
        /// </summary>
        public const float Range = 60f;
        public const float Cooldown = 9f;
        /// <summary>
        /// Divided by attack speed on entry; at 2x attack speed, for example, a release only counts
        /// after 0.1s.
        /// </summary>
        public const float MinAimDuration = 0.2f;
        public const float ShellSpeed = 90f;

        private const string SoundCall = "Play_captain_R_confirmLocation";
        private const string SoundRift = "Play_item_use_gateway_create";

        /// <summary>
        /// Cached so the SkillDef is built once; later Create calls return it unchanged, whatever
        /// body they pass.
        /// </summary>
        private static SkillDef skill;

        private GameObject indicator;
        /// <summary>
        /// point and hasGround are rewritten by every UpdateMark, and OnExit decides its outcome
        /// from them.
        /// </summary>
        private Vector3 point;
        private bool hasGround;
        private float minDuration;

        public static SkillDef Create(GameObject body)
        {
            // ShipVisuals.Build runs before anything else so the indicator and shell prefabs exist
            // when the state needs them.
            if (skill) return skill;
            ShipVisuals.Build();

            // With no body or no SkillLocator, a null slot is passed to NewSkill.
            var loc = body ? body.GetComponent<SkillLocator>() : null;
            skill = Kang.NewSkill("KangShipBarrage", "KANG_SECONDARY_SHIPBARRAGE", typeof(ShipBarrage),
                "Weapon", loc ? loc.secondary : null);

            skill.baseRechargeInterval = Cooldown;
            skill.interruptPriority = InterruptPriority.Skill;
            skill.mustKeyPress = true;
            skill.isCombatSkill = true;
            skill.cancelSprintingOnActivation = true;
            // The cooldown starts only when the state ends, which is why the no-ground branch can
            // hand back a stock.
            skill.beginSkillCooldownOnSkillEnd = true;
            // If no icon is found, the icon NewSkill assigned is kept.
            skill.icon = KangIcons.Get("ShipsBarrage") ?? skill.icon;

            LanguageAPI.Add("KANG_SECONDARY_SHIPBARRAGE_NAME", "Ship's Barrage");
            LanguageAPI.Add("KANG_SECONDARY_SHIPBARRAGE_DESC",
                "Mark a point. Your ship fires <style=cIsDamage>6 quantum shells</style> around it over 1.5s, each dealing <style=cIsDamage>300% damage</style> in 5m.");
            return skill;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            minDuration = MinAimDuration / attackSpeedStat;
            // Only covers the opening; FixedUpdate renews aim mode every tick for as long as the
            // key is held.
            base.StartAimMode(minDuration + 2f, false);
            base.PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", minDuration, 0f);

            if (ShipVisuals.Indicator)
            {
                // Created at the origin; the UpdateMark call below moves it onto the mark straight
                // away.
                indicator = Object.Instantiate(ShipVisuals.Indicator);
                indicator.transform.localScale = Vector3.one * (ScatterRadius * 2f);
            }
            UpdateMark();
        }

        private void UpdateMark()
        {
            // The camera-adjusted ray starts away from the body, and the extra distance it reports
            // keeps the reach at Range.
            var ray = CameraRigController.ModifyAimRayIfApplicable(GetAimRay(), gameObject, out float extra);
            hasGround = ShipVisuals.FindGround(ray, Range + extra, out point);
            if (!indicator) return;
            // The indicator is hidden whenever there is no ground, but its position is still set
            // from point.
            indicator.SetActive(hasGround);
            indicator.transform.position = point;
        }

        public override void Update()
        {
            base.Update();
            UpdateMark();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            base.StartAimMode(1f, false);

            // Release -> fire at the marked point.
            if (base.isAuthority && fixedAge >= minDuration && !IsKeyDownAuthority())
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // A fresh reading at release makes the shot land where the player is aiming at that
            // moment; this is skipped while the machine is being destroyed.
            if (!outer.destroying) UpdateMark();
            if (indicator) Destroy(indicator);

            if (!outer.destroying)
            {
                if (hasGround)
                {
                    PlayAnimation("Gesture, Additive", "FireWall");
                    KangSfx.Play(SoundCall, gameObject, 1f);   // dropship sync
                    KangSfx.Play(SoundRift, gameObject, 1f);   // rift opens overhead
                    // The volley resolves with the SHIP, not with this cast.
                    ShipBarrageVolley.Launch(point, GetAimRay().direction, base.isAuthority, gameObject,
                                             damageStat * DamageCoefficient, GetSkillDamageSource());
                }
                else
                {
                    // No ground -> short buffer, and the skill refunds its stock.
                    base.PlayCrossfade("Gesture, Additive", "BufferEmpty", MinAimDuration);
                    // Only the authority gives the stock back, and only when the state has a skill
                    // slot.
                    if (base.isAuthority && activatorSkillSlot) activatorSkillSlot.AddOneStock();
                }
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only PrioritySkill or higher can interrupt the aim.
            return InterruptPriority.PrioritySkill;
        }
    }

    // The ship's shot: it arrives, charges its cannon, then pours its volley down on the mark.
    public class ShipBarrageVolley : MonoBehaviour
    {
        /// <summary>
        /// Delay before the first shell; the ship's Charge also fills over exactly this time.
        /// </summary>
        private const float FirstShot = 0.64000005f;
        private const string SoundLaunch = "Play_vagrant_attack1_shoot";

        private ShipVessel ship;
        private Vector3 point;
        /// <summary>
        /// One landing point per shell, all chosen once at launch.
        /// </summary>
        private Vector3[] targets;
        private bool authority;
        private GameObject owner;
        private float damage;
        private float age;
        private DamageSource source;
        /// <summary>
        /// Counts the shells fired so far and is also the index of the next target.
        /// </summary>
        private int fired;

        public static void Launch(Vector3 point, Vector3 facing, bool authority, GameObject owner,
                                  float damage, DamageSource source)
        {
            // An unparented object, so it outlives the caster's state and keeps running if the
            // owner is gone.
            var v = new GameObject("KangShipBarrage").AddComponent<ShipBarrageVolley>();
            // The ship is placed at the mark and turned to face the caster's aim direction.
            v.ship      = ShipVessel.Spawn(point, facing);
            v.point     = point;
            v.targets   = Scatter(point);
            v.authority = authority;
            v.owner     = owner;
            v.damage    = damage;
            v.source    = source;
        }

        // Spread over a disc of 1.5-6m, each dropped onto the ground below it where there is any.
        private static Vector3[] Scatter(Vector3 center)
        {
            // One slot per shell; Fire reads them by index.
            var p = new Vector3[ShipBarrage.Shells];
            float turn = UnityEngine.Random.value * 360f;
            for (int i = 0; i < p.Length; i++)
            {
                // Shells are spread evenly from a random starting angle, then jittered by ±20°;
                // for example, with turn at 100°, shell 2 lands between 200° and 240°.
                float a = (turn + i * 360f / p.Length + Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                float r = Random.Range(1.5f, ShipBarrage.ScatterRadius);
                var  pos = center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                // The cast starts 8m above the point and reaches 12m below it; if it hits nothing,
                // the flat point on the disc is kept.
                if (Physics.Raycast(pos + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 20f,
                                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    pos = hit.point;
                p[i] = pos;
            }
            return p;
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (ship) ship.Charge = Mathf.Clamp01(age / FirstShot);   // capacitor fills while it waits

            // The while loop fires every shell that is already due in this tick; shell k is due at
            // 0.64 + 0.25k s, so the sixth comes at 1.89s.
            while (fired < ShipBarrage.Shells && age >= FirstShot + fired * ShipBarrage.ShellInterval)
                Fire(fired++);

            // Ends at 0.64 + 5 × 0.25 + 0.25 = 2.14s, a quarter second after the last shell.
            if (fired >= ShipBarrage.Shells && age >= FirstShot + (ShipBarrage.Shells - 1) * ShipBarrage.ShellInterval + 0.25f)
            {
                if (ship) ship.Depart();   // fade clear of the cameras before the destroy
                Destroy(gameObject);
            }
        }

        private void Fire(int i)
        {
            // If the ship is gone, a size of 1 is used and the muzzle is placed at the hover
            // height above the mark.
            float size     = ship ? ship.Size : 1f;
            Vector3 muzzle = ship ? ship.Muzzle : point + Vector3.up * ShipVisuals.HoverHeight;
            // Each shell starts from a random point within 2 × size of the muzzle, aimed at its
            // own target.
            Vector3 origin = muzzle + Random.insideUnitSphere * (2f * size);   // the cannon spread, scaled to the hull
            var to         = targets[i] - origin;
            var rot        = Util.QuaternionSafeLookRotation(to);

            if (KangVfx.MuzzleFlash) EffectManager.SimpleEffect(KangVfx.MuzzleFlash, origin, rot, false);
            KangSfx.Play(SoundLaunch, ship ? ship.gameObject : gameObject, 1f);

            // The flash and sound above play on every instance; the projectile needs authority, a
            // live owner, the shell prefab and a ProjectileManager.
            if (!authority || !owner || !ShipVisuals.Shell || !ProjectileManager.instance) return;

            // If the owner has no CharacterBody, crit stays false; damage is already absolute and
            // is not scaled here.
            var body = owner.GetComponent<CharacterBody>();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = ShipVisuals.Shell,
                position         = origin,
                rotation         = rot,
                owner            = owner,
                damage           = damage,
                force            = 600f,
                crit             = body && body.RollCrit(),
                damageTypeOverride = new DamageTypeCombo
                {
                    damageType         = DamageType.Generic,
                    damageTypeExtended = DamageTypeExtended.Generic,
                    damageSource       = source,
                },
            });
        }
    }
}
