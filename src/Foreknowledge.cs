using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace KangMod
{
    // The passive: every Cooldown seconds, the next incoming hit whose
    // estimated damage exceeds HealthThreshold of max health is rejected
    // outright and Kang blinks BlinkDistance metres sideways off his aim.
    // The special, Foreseen, rejects every dodgeable hit while its buff lasts.
    public static class Foreknowledge
    {
        public const string SkillName = "KangPassiveForeknowledge";
        public const float Cooldown = 8f;
        public const float HealthThreshold = 0.1f;   // of max
        public const float BlinkDistance = 6f;
        public const float UltDuration = 10f;
        public const float UltCooldown = 45f;

        private static GameObject dodgeEffect;

        public static BuffDef OffScript { get; private set; }

        // An extra condition under which the passive is active; null means
        // only the selected passive counts. For Foreseen, false passes hits through.
        public static Func<CharacterBody, bool> ActiveWhen;

        // Foreseen: the timed whole-body overlay. Flinch: a short hidden buff
        // marking each hit Foreseen rejected.
        public static BuffDef Foreseen { get; private set; }
        internal static BuffDef Flinch { get; private set; }
        internal const float FlinchTime = 0.3f;

        private static readonly Dictionary<CharacterBody, TemporaryOverlayInstance> foreseenOverlays
            = new Dictionary<CharacterBody, TemporaryOverlayInstance>();

        static BodyIndex kangIndex = BodyIndex.None;

        private static bool initialized;

        public static SkillDef CreateUltimate(GameObject body)
        {
            // Init comes first so the hooks that react to Foreseen and Flinch are registered.
            Init();
            Foreseen = ScriptableObject.CreateInstance<BuffDef>();
            Foreseen.name = "bdKangForeseen";
            Foreseen.iconSprite = KangIcons.Get("Foreknowledge");
            Foreseen.buffColor = KangVfx.Cyan;
            Foreseen.canStack = false;
            ContentAddition.AddBuffDef(Foreseen);

            Flinch = ScriptableObject.CreateInstance<BuffDef>();
            Flinch.name = "bdKangForeseenFlinch";
            Flinch.canStack = false;
            Flinch.isHidden = true;
            Flinch.ignoreGrowthNectar = true;
            ContentAddition.AddBuffDef(Flinch);

            // BearProc's effect marks each hit Foreseen rejects.
            dodgeEffect = KangPassives.TryLoad<GameObject>("RoR2/Base/Bear/BearProc.prefab");

            var skillDef = Kang.NewSkill("KangForeseen", "KANG_SPECIAL_FORESEEN", typeof(ForeseenCast),
                "Weapon", body.GetComponent<SkillLocator>().special);
            skillDef.baseRechargeInterval = UltCooldown;
            skillDef.interruptPriority = InterruptPriority.Skill;
            skillDef.mustKeyPress = true;
            skillDef.isCombatSkill = false;
            skillDef.icon = KangIcons.Get("Foreknowledge") ?? skillDef.icon;
            LanguageAPI.Add("KANG_SPECIAL_FORESEEN_NAME", "Foreseen");
            LanguageAPI.Add("KANG_SPECIAL_FORESEEN_DESC",
                $"He has already read this page. For <style=cIsUtility>{UltDuration:0} seconds</style>, every attack against you is <style=cIsUtility>foreseen</style>: hits deal <style=cIsUtility>no damage</style> while you remain He Who Remains.");
            return skillDef;
        }

        // Plays the dodge effect at the hit, facing along its force.
        internal static void DodgePop(DamageInfo info)
        {
            // If the effect failed to load, rejected hits show no pop.
            if (!dodgeEffect) return;
            EffectManager.SpawnEffect(dodgeEffect, new EffectData
            {
                origin = info.position,
                rotation = Util.QuaternionSafeLookRotation(info.force != Vector3.zero ? info.force : Vector3.up),
            }, true);
        }

        public static SkillDef CreatePassiveDef()
        {
            Init();
            // Repeat calls return the def registered the first time.
            if (passiveDef) return passiveDef;
            var def = ScriptableObject.CreateInstance<KangPassiveSkillDef>();
            def.skillName = SkillName;
            def.name = SkillName;
            def.skillNameToken = "KANG_PASSIVE_FOREKNOWLEDGE_NAME";
            def.skillDescriptionToken = "KANG_PASSIVE_FOREKNOWLEDGE_DESC";
            def.keywordTokens = Array.Empty<string>();
            def.icon = KangIcons.Get("Foreknowledge");
            def.activationState = new SerializableEntityStateType(typeof(EntityStates.Idle));
            def.activationStateMachineName = "Body";
            def.baseRechargeInterval = 0f;
            def.isCombatSkill = false;
            def.cancelSprintingOnActivation = false;
            def.hideStockCount = true;
            def.hideCooldown = true;
            ContentAddition.AddSkillDef(def);
            passiveDef = def;
            return def;
        }

        private static SkillDef passiveDef;

        // Idempotent: registers the cooldown buff, the body hooks and the
        // passive's text once.
        public static void Init()
        {
            if (initialized) return;
            // The flag is set before the work, so a reentrant call cannot register the hooks
            // twice.
            initialized = true;
            OffScript = ScriptableObject.CreateInstance<BuffDef>();
            OffScript.name = "bdKangOffScript";
            OffScript.iconSprite = KangIcons.Get("Foreknowledge");
            OffScript.buffColor = new Color(0.6f, 0.55f, 0.65f);
            OffScript.canStack = false;
            OffScript.isDebuff = false;
            OffScript.isCooldown = true;
            OffScript.ignoreGrowthNectar = true;
            ContentAddition.AddBuffDef(OffScript);

            // When Foreseen ends, tear down this body's overlay.
            CharacterBody.onBuffFinalStackLost += (body, def) =>
            {
                // Only Foreseen has a tracked overlay. Bodies without an entry are ignored.
                if (def != Foreseen || !body || !foreseenOverlays.TryGetValue(body, out var ov)) return;
                KangVfx.RemoveOverlay(ov);
                foreseenOverlays.Remove(body);
            };

            CharacterBody.onBodyStartGlobal += OnBodyStart;
            CharacterBody.onBuffFirstStackGained += OnBuffGained;

            LanguageAPI.Add("KANG_PASSIVE_FOREKNOWLEDGE_NAME", "Foreknowledge");
            LanguageAPI.Add("KANG_PASSIVE_FOREKNOWLEDGE_DESC",
                $"Every <style=cIsUtility>{Cooldown:0}s</style>, the next hit that would deal more than <style=cIsHealth>{HealthThreshold * 100f:0}% of your max health</style> is <style=cIsUtility>foreseen</style>: you take <style=cIsUtility>no damage</style> and <style=cIsUtility>blink {BlinkDistance:0}m</style> out of its way.");
        }

        public static bool IsActive(CharacterBody b)
            => b && (KangPassives.IsSelected(b, SkillName) || (ActiveWhen != null && ActiveWhen(b)));

        // Dodgeable at all: someone else's damage with an amount, excluding
        // goo, falls and out-of-bounds damage.
        internal static bool Dodgeable(CharacterBody body, DamageInfo info)
            => info.damage > 0f
            && info.attacker != body.gameObject
            && (ulong)(info.damageType & (DamageType.ClayGoo | DamageType.FallDamage | DamageType.OutOfBounds)) == 0ul;

        // A dodgeable hit whose estimated damage exceeds the threshold share
        // of full combined health.
        internal static bool Foreseeable(CharacterBody body, DamageInfo info)
            => Dodgeable(body, info)
               && IncomingDamage(body, info) > HealthThreshold * body.healthComponent.fullCombinedHealth;

        /// <summary>
        /// Estimates what the hit would deal after the attacker's items, crits and the target's
        /// armour. Multipliers come first, then the armour curve, then the flat plate reduction.
        /// </summary>
        private static float IncomingDamage(CharacterBody body, DamageInfo info)
        {
            var hc = body.healthComponent;
            var damage = info.damage;
            // Unmodified hits are taken at face value.
            if ((info.damageType.damageTypeExtended & DamageTypeExtended.NoModification) != 0)
                return damage;
            // Each Lunar Ruin stack adds 10%, so 3 stacks give ×1.3. Hits from the
            // Meatball proc skip this.
            int ruinStacks = body.GetBuffCount(DLC2Content.Buffs.lunarruin);
            if (ruinStacks > 0 && !info.procChainMask.HasProc(ProcType.Meatball))
                damage *= 1f + 0.1f * ruinStacks;
            var attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            var inv = attacker && attacker.master ? attacker.master.inventory : null;
            if (inv)
            {
                // The attacker's damage items: Crowbar against a healthy
                // target, Focus Crystal within 13m, Delicate Watch.
                if (hc.combinedHealth >= hc.fullCombinedHealth * 0.9f)
                    damage *= 1f + 0.75f * inv.GetItemCountEffective(RoR2Content.Items.Crowbar);
                if ((attacker.corePosition - info.position).sqrMagnitude <= 13f * 13f)
                    damage *= 1f + 0.2f * inv.GetItemCountEffective(RoR2Content.Items.NearbyDamageBonus);
                damage *= 1f + 0.2f * inv.GetItemCountEffective(DLC1Content.Items.FragileDamageBonus);
            }
            if (info.crit)
                damage *= attacker ? attacker.critMultiplier : 2f;
            if ((ulong)(info.damageType & DamageType.WeakPointHit) != 0ul)
                damage *= 1.5f;
            if (body.HasBuff(RoR2Content.Buffs.DeathMark))
                damage *= 1.5f;
            if (body.HasBuff(DLC4Content.Buffs.DamageReduction))
                damage *= 0.1f;
            if ((ulong)(info.damageType & DamageType.BypassArmor) == 0ul)
            {
                // The armour curve, floored at 1.
                float armor = body.armor;
                // Example: 100 damage against 50 armour gives 100 × 100/150 ≈ 66.7. Against −50
                // armour the factor is 2 − 100/150 ≈ 1.33, giving about 133.
                damage = Mathf.Max(1f, damage * (armor >= 0f
                    ? 100f / (100f + armor) : 2f - 100f / (100f - armor)));
                int plates = body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.ArmorPlate) : 0;
                if (plates > 0)
                    damage = Mathf.Max(1f, damage - 5f * plates);   // Armor Plate's flat 5, after the curve
            }
            return damage;
        }

        private static void OnBodyStart(CharacterBody body)
        {
            // Receivers are added only on the server and only to bodies that have a health
            // component.
            if (!NetworkServer.active || !body || !body.healthComponent) return;
            // The index is looked up until it is found and then cached.
            if (kangIndex == BodyIndex.None)
                kangIndex = BodyCatalog.FindBodyIndex("KangBody");
            if (body.bodyIndex != kangIndex) return;
            body.healthComponent.AddOnIncomingDamageServerReceiver(
                body.gameObject.AddComponent<ForeknowledgeReceiver>());
        }

        private static void OnBuffGained(CharacterBody body, BuffDef def)
        {
            // Flinch is checked first because it is null until CreateUltimate runs.
            if (body && Flinch && def == Flinch)
            {
                body.GetComponent<KangSeq>()?.Play("ForeseenFlinch");
                return;
            }
            if (!body || (def != OffScript && def != Foreseen)) return;
            var mt = body.modelLocator ? body.modelLocator.modelTransform : null;
            var cm = mt ? mt.GetComponent<CharacterModel>() : null;
            if (def == Foreseen)
            {
                // Destroyed bodies compare as false. Their keys are copied before removal so the
                // loop does not change the dictionary it walks.
                foreach (var dead in new List<CharacterBody>(foreseenOverlays.Keys))
                    if (!dead) foreseenOverlays.Remove(dead);   // prune destroyed bodies
                // The overlay has no timed fade. It stays until Foreseen's last stack is lost and
                // the handler in Init removes it.
                foreseenOverlays[body] = KangVfx.AddOverlay(cm, KangVfx.RewindAfterimage, 0f, true);
                KangSfx.Play("Play_imp_overlord_teleport_start", body.gameObject);
                return;
            }
            // Gaining OffScript means the passive just dodged. Every peer plays the visuals, and
            // only the authority moves the body.
            KangVfx.SpawnAfterimage(cm, null, 1, 0.7f);
            KangVfx.AddOverlay(cm, KangVfx.RewindAfterimage, 0.4f, true);
            KangSfx.Play("Play_imp_overlord_teleport_start", body.gameObject);
            if (body.hasEffectiveAuthority) Blink(body);
        }

        // Sideways off the aim: toward the strafe input, else a random side.
        private static void Blink(CharacterBody body)
        {
            var motor = body.characterMotor;
            if (!motor) return;
            var input = body.inputBank;
            var side = Vector3.Cross(Vector3.up, input ? input.aimDirection : body.transform.forward);
            side.y = 0;
            if (side.sqrMagnitude < 0.0001f) side = body.transform.right;
            side.Normalize();
            // The strafe input projected onto the side axis picks the direction. A projection
            // under 0.1 counts as no input and picks a side at random.
            float sign = input ? Vector3.Dot(input.moveVector, side) : 0f;
            if (Mathf.Abs(sign) < 0.1f)
                sign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // The whole 6m is added as root motion in one step.
            motor.rootMotion += side * (Mathf.Sign(sign) * BlinkDistance);
        }
    }

    // Server-side receiver on Kang's own HealthComponent: rejects hits while
    // Foreseen is up, and otherwise applies the passive's cooldown-gated dodge.
    public class ForeknowledgeReceiver : MonoBehaviour, IOnIncomingDamageServerReceiver
    {
        CharacterBody body;

        void Awake() => body = GetComponent<CharacterBody>();


        public void OnIncomingDamageServer(DamageInfo info)
        {
            // Hits already rejected by another receiver are left alone.
            if (info.rejected || !body) return;

            // Foreseen: every dodgeable hit is rejected, with a flinch.
            if (Foreknowledge.Foreseen && body.HasBuff(Foreknowledge.Foreseen))
            {
                // With no ActiveWhen, Foreseen always rejects. If ActiveWhen is false, the hit
                // falls through to the passive check.
                if (Foreknowledge.ActiveWhen?.Invoke(body) ?? true)
                {
                    // Non-dodgeable hits end here and do not reach the passive.
                    if (!Foreknowledge.Dodgeable(body, info)) return;
                    info.rejected = true;
                    Foreknowledge.DodgePop(info);
                    if (Foreknowledge.Flinch)
                        body.AddTimedBuff(Foreknowledge.Flinch, Foreknowledge.FlinchTime);
                    return;
                }
            }

            // The passive is on cooldown while OffScript is up.
            if (body.HasBuff(Foreknowledge.OffScript)) return;
            if (!Foreknowledge.IsActive(body) || !Foreknowledge.Foreseeable(body, info)) return;

            // Erase the hit outright and start the cooldown; gaining the buff
            // triggers the blink.
            info.rejected = true;
            // Gaining OffScript sets off OnBuffGained, which does the blink. The buff also blocks
            // the passive until it expires 8s later.
            body.AddTimedBuff(Foreknowledge.OffScript, Foreknowledge.Cooldown);
        }
    }
}
