/*
 * Builds a secondary skill that tags an enemy with a hitscan bolt and traps it in a four-second
 * loop. Create registers the SkillDef and runs a one-time Init, which reserves a modded damage
 * type, makes a debuff and hooks server damage events and buff gains. TimeCellFire fires a
 * BulletAttack marked with that damage type. When such a hit lands on a living target,
 * OnServerDamageDealt calls TimeCellLoop.Begin. Begin adds or resets a component on the victim,
 * applies the timed debuff (which brings the overlay on every client) and starts the backlash. The
 * component then pulls the victim back to where it was tagged and hits it once a second until its
 * ticks run out.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KangMod
{
    /// <summary>
    /// Secondary: fire a time-tag that traps an enemy in a time loop. Once a second it is snapped
    /// back to where it was caught (bosses exempt) and takes a hit.
    /// </summary>
    public static class TimeCell
    {
        public const float TagCoefficient = 1.5f;
        public const float TickCoefficient = 1.5f;
        public const float ProcCoefficient = 1f;
        /// <summary>
        /// With TickInterval 1 this gives 4 / 1 = 4 snap-and-hit ticks per loop.
        /// </summary>
        public const float LoopDuration = 4f;
        public const float TickInterval = 1f;           // one snap-back + hit per second
        public const float BacklashFraction = 0.25f;    // of the damage the victim took during the loop
        public const float Cooldown = 9f;
        /// <summary>
        /// Maximum reach in metres of the tag bolt.
        /// </summary>
        public const float Range = 40f;
        public const float TagRadius = 1f;
        public const float BaseCastDuration = 0.4f;

        public static DamageAPI.ModdedDamageType TimeCellDamage { get; private set; }
        public static BuffDef CellBuff { get; private set; }

        /// <summary>
        /// Guards Init, so calling Create more than once does not reserve a second damage type,
        /// register a second buff or subscribe the handlers twice.
        /// </summary>
        private static bool initialized;

        /// <summary>Cooldown and keywords ride in the SkillDef, the state just fires the bolt.</summary>
        public static SkillDef Create(GameObject body)
        {
            Init();

            // A null body, or one without a SkillLocator, passes a null slot to NewSkill.
            SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
            SkillDef def = Kang.NewSkill("KangTimeCell", "KANG_SECONDARY_TIMECELL", typeof(TimeCellFire),
                "Weapon", locator ? locator.secondary : null);
            def.baseRechargeInterval = Cooldown;
            def.interruptPriority = InterruptPriority.Skill;
            // Holding the key re-fires the tag whenever the cooldown allows.
            def.mustKeyPress = false;
            def.cancelSprintingOnActivation = true;
            def.isCombatSkill = true;
            def.keywordTokens = new[] { "KANG_SECONDARY_TIMECELL_KEYWORD" };
            // Keeps the def's existing icon when no TimeCell icon is found.
            def.icon = KangIcons.Get("TimeCell") ?? def.icon;
            return def;
        }

        private static void Init()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;

            // This damage type is the only thing that ties a hit to this skill.
            // OnServerDamageDealt checks for it.
            TimeCellDamage = DamageAPI.ReserveDamageType();

            CellBuff = ScriptableObject.CreateInstance<BuffDef>();
            CellBuff.name = "bdKangTimeCell";
            CellBuff.iconSprite = KangIcons.Get("TimeCell");
            CellBuff.buffColor = Color.white;
            CellBuff.canStack = false;
            CellBuff.isDebuff = true;
            CellBuff.flags = BuffDef.Flags.ExcludeFromNoxiousThorns;
            ContentAddition.AddBuffDef(CellBuff);

            // Damage events are handled on the server. The buff hook is what carries the visual
            // lock to other machines.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            CharacterBody.onBuffFirstStackGained += OnBuffGained;

            LanguageAPI.Add("KANG_SECONDARY_TIMECELL_NAME", "Time Cell");
            // The numbers are read from the constants above. The backlash wording depends on
            // KangBalance.V2 at the moment Init runs.
            LanguageAPI.Add("KANG_SECONDARY_TIMECELL_DESC", string.Format(
                "Fire a time-tag for <style=cIsDamage>{0:0}% damage</style> that traps an enemy in a " +
                "<style=cIsUtility>time loop</style> for {1:0}s. Every second it is <style=cIsUtility>snapped back</style> to where it was caught " +
                "and takes <style=cIsDamage>{2:0}% damage</style>. When the loop ends, it suffers " +
                "<style=cIsDamage>{3:0}% of {4}</style> during the loop.",
                TagCoefficient * 100f, LoopDuration, TickCoefficient * 100f, BacklashFraction * 100f,
                KangBalance.V2 ? "the damage you and your summons dealt to it" : "all damage it took"));
            LanguageAPI.Add("KANG_SECONDARY_TIMECELL_KEYWORD",
                "<style=cKeywordName>Time Loop</style><style=cSub>" +
                "Bosses are not snapped back, but still take the loop damage and the backlash. " +
                "Tagging a looped enemy again restarts its loop from where it stands.</style>");
        }

        // The bolt hitting a living enemy starts the loop.
        private static void OnServerDamageDealt(DamageReport report)
        {
            DamageInfo info = report.damageInfo;
            // Ignores every hit that lacks the Time Cell damage type, including the loop's own
            // tick hits, which are dealt through AltPuppet.
            if (info == null || !DamageAPI.HasModdedDamageType(info, TimeCellDamage))
            {
                return;
            }
            // A tag that kills its target, or one without both bodies, starts no loop.
            if (!report.victimBody || !report.attackerBody || !report.victim || !report.victim.alive)
            {
                return;
            }
            TimeCellLoop.Begin(report.victimBody, report.attackerBody, info);
        }

        // Lock overlay arrives with the buff on every client.
        private static void OnBuffGained(CharacterBody body, BuffDef def)
        {
            if (def != CellBuff || !body)
            {
                return;
            }
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            // The overlay always lasts the full LoopDuration from when the buff is first gained.
            KangVfx.AddOverlay(model ? model.GetComponent<CharacterModel>() : null,
                KangVfx.TimeLockOverlay, LoopDuration);
        }
    }

    public class TimeCellFire : BaseSkillState
    {
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // For example, attack speed 2 gives a 0.2 s cast.
            duration = TimeCell.BaseCastDuration / attackSpeedStat;

            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 2f);
            KangSfx.Play("Play_item_proc_slowOnHitChains", gameObject, attackSpeedStat);
            PlayAnimation("Gesture Right, Additive", "FireGauntletRight", "FireGauntlet.playbackRate", duration);
            PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", duration);
            if (KangVfx.TemporalMuzzleFlash)
            {
                EffectManager.SimpleMuzzleFlash(KangVfx.TemporalMuzzleFlash, gameObject, "MuzzleRight", false);
            }

            // Sound, animation and muzzle flash play on every copy of the state. Only the
            // authority fires the bolt.
            if (!isAuthority)
            {
                return;
            }

            DamageTypeCombo type = new DamageTypeCombo
            {
                damageType = DamageType.Generic,
                damageTypeExtended = DamageTypeExtended.Generic,
                damageSource = DamageSource.Secondary,
            };
            // Adds the modded marker to the combo by reference, so the bullet's damage carries
            // both the Secondary source and the Time Cell tag.
            DamageAPI.AddModdedDamageType(ref type, TimeCell.TimeCellDamage);

            // A single bullet 1 m wide, reaching 40 m, with zero force so the hit itself does not
            // shove the victim.
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                maxDistance = TimeCell.Range,
                radius = TimeCell.TagRadius,
                smartCollision = true,
                damage = damageStat * TimeCell.TagCoefficient,
                procCoefficient = TimeCell.ProcCoefficient,
                force = 0f,
                isCrit = RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                damageType = type,
                muzzleName = "MuzzleRight",
                tracerEffectPrefab = KangVfx.TemporalTracer,
                hitEffectPrefab = KangVfx.TemporalImpact,
            }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The skill state ends after the attack-speed-scaled cast time, whether or not the
            // bolt hit.
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }

    /// <summary>Holds the time loop: once a second drag back, then tick.</summary>
    public class TimeCellLoop : MonoBehaviour
    {
        private const float MinSnapSqr = 0.25f;     // no effect or visible yank under half a metre of drift

        /// <summary>
        /// The loop state below is rewritten on every tag by Begin and read each physics step on
        /// the server.
        /// </summary>
        private CharacterBody victim;
        private GameObject attacker;
        private Vector3 anchor;
        private float tickDamage;
        private float nextTick;
        private int ticksLeft;

        /// <summary>First hit starts the loop, anything after it restarts it, wherever the target stands.</summary>
        public static void Begin(CharacterBody victim, CharacterBody attacker, DamageInfo tag)
        {
            if (!NetworkServer.active || !victim || !attacker)
            {
                return;
            }

            // At most one loop component per victim. A new tag resets the anchor, ticks and timer
            // on the existing one instead of stacking a second loop.
            TimeCellLoop loop = victim.GetComponent<TimeCellLoop>();
            if (!loop)
            {
                loop = victim.gameObject.AddComponent<TimeCellLoop>();
            }
            loop.victim = victim;
            loop.attacker = attacker.gameObject;
            loop.anchor = victim.footPosition;
            // Each tick is worth roughly what the tag was, read at tag time.
            loop.tickDamage = attacker.damage * TimeCell.TickCoefficient;
            // 4 / 1 rounds to 4 ticks.
            loop.ticksLeft = Mathf.RoundToInt(TimeCell.LoopDuration / TimeCell.TickInterval);
            // The first tick comes one interval after the tag.
            loop.nextTick = Time.fixedTime + TimeCell.TickInterval;

            // Timed so a vanished body cannot strand the marker on a corpse.
            victim.AddTimedBuff(TimeCell.CellBuff, TimeCell.LoopDuration);

            // The backlash runs 0.1 s past the loop, so it outlasts the fourth tick at 4 s.
            TimeLockBacklash.Begin(victim, attacker.gameObject, TimeCell.LoopDuration + 0.1f,
                TimeCell.BacklashFraction, tag);

            if (KangVfx.RiftOpen)
            {
                EffectManager.SpawnEffect(KangVfx.RiftOpen,
                    new EffectData { origin = loop.anchor, rotation = Util.QuaternionSafeLookRotation(Vector3.up) }, true);
            }
        }

        private void FixedUpdate()
        {
            // The loop ends itself once the victim is gone or dead, and off the server.
            if (!NetworkServer.active || !victim || !victim.healthComponent || !victim.healthComponent.alive)
            {
                Destroy(this);
                return;
            }
            if (Time.fixedTime < nextTick)
            {
                return;
            }
            // Adding the interval to the previous deadline, rather than to now, keeps ticks on a
            // fixed one-second schedule.
            nextTick += TimeCell.TickInterval;

            // The snap-back comes before the hit, so the tick damage and its effect land at the
            // anchor.
            SnapBack();

            Vector3 tickAt = victim.corePosition;
            AltPuppet.Hit(victim.healthComponent, attacker, tickDamage, TimeCell.ProcCoefficient,
                AltPuppet.RollCrit(attacker), DamageSource.Secondary, tickAt);
            if (KangVfx.SmallExplosion)
            {
                EffectManager.SpawnEffect(KangVfx.SmallExplosion, new EffectData { origin = tickAt }, true);
            }

            // Counted down after each hit. The fourth tick removes the component.
            if (--ticksLeft <= 0)
            {
                Destroy(this);
            }
        }

        private void SnapBack()
        {
            // Bosses and champions are never moved, but FixedUpdate still hits them every tick.
            if (victim.isChampion || victim.isBoss)
            {
                return;
            }
            if ((victim.footPosition - anchor).sqrMagnitude < MinSnapSqr)
            {
                return;
            }

            if (KangVfx.TemporalImpact)
            {
                EffectManager.SimpleImpactEffect(KangVfx.TemporalImpact, victim.corePosition, Vector3.up, true);
            }

            // Teleport directly where this side has authority over the body, otherwise ask the
            // owning client to do it.
            if (Util.HasEffectiveAuthority(victim.gameObject))
            {
                TeleportHelper.TeleportBody(victim, anchor, false);
            }
            else
            {
                victim.CallRpcTeleportWithLocalAuthority(new TeleportHelper.TeleportBodyArgs
                {
                    body = victim,
                    targetPosition = anchor
                });
            }
            // The sound plays only when a snap-back actually happened, since the early returns
            // above skip it.
            KangSfx.PlayServer("Play_imp_overlord_teleport_end", victim.gameObject);
        }
    }
}
