/*
 * Registers a loadout slot with three passive choices for the Kang body and applies the effects of
 * Strain and Dynasty through game events. Setup runs once on the inactive body clone. It creates
 * the skill defs and the family, attaches a GenericSkill slot and KangPassiveController, registers
 * buffs, an entity state and event hooks, and adds language tokens. Runtime code uses GetSelected
 * and IsSelected to find which def the slot holds and acts only for the matching passive. Strain
 * stacks a debuff on hits and at six stacks locks or slows the victim; Dynasty turns the number of
 * living deployables in registered slots into a damage buff and rewinds them with Kang.
 */
using BepInEx.Logging;
using EntityStates;
using HG;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace KangMod
{
    /// <summary>
    /// Kang's three passives, folded into one selectable loadout slot ("KangPassive").
    /// The passive skill defs are never activated; the slot just holds the family.
    /// </summary>
    public static class KangPassives
    {
        /// <summary>
        /// GetSelected finds the slot by comparing each GenericSkill's skillName with this value.
        /// </summary>
        public const string SlotName = "KangPassive";
        /// <summary>
        /// The three skill names below are what IsSelected compares against the selected def's
        /// skillName.
        /// </summary>
        public const string Remains = "KangPassiveRemains";
        public const string Strain = "KangPassiveStrain";
        public const string Dynasty = "KangPassiveDynasty";
        /// <summary>
        /// Set only after every check in Setup passes, so a call that fails validation can be made
        /// again.
        /// </summary>
        static bool setUp;

        /// <summary>
        /// Applied per Dynasty buff stack: three variants give damageMultAdd +0.24.
        /// </summary>
        public const float DynastyDamagePerVariant = 0.08f;
        /// <summary>
        /// Compared squared: a variant is teleported back only if it is more than 0.25 squared
        /// units (0.5 units) from its recorded position.
        /// </summary>
        const float VariantRewindMinDistance = 0.5f;
        public const int StrainMaxStacks = 6;
        public const float StrainStackDuration = 4f;
        public const float StrainLockDuration = 1.5f;
        public const float StrainImmuneDuration = 8f;
        public const float StrainBossSlowDuration = 3f;

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("KangPassives");
        /// <summary>
        /// Null if the private field can't be found; Setup then refuses to add the slot.
        /// </summary>
        static readonly FieldInfo familyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Deployable slots whose bodies count as variants; starts with EngiTurret and grows
        /// through RegisterVariantSlot.
        /// </summary>
        static readonly List<DeployableSlot> variantSlots = new List<DeployableSlot> { DeployableSlot.EngiTurret };
        /// <summary>
        /// Shared result buffer for CollectVariantsServer; every call clears it, so a caller must
        /// not keep the list across calls.
        /// </summary>
        static readonly List<CharacterBody> variantBuffer = new List<CharacterBody>();
        /// <summary>
        /// Looked up on the first Time-Lock and reused afterwards; it stays Invalid while the
        /// catalog lookup fails.
        /// </summary>
        static EntityStateIndex strainLockIndex = EntityStateIndex.Invalid;

        public static SkillFamily Family { get; private set; }
        public static SkillDef RemainsDef { get; private set; }
        public static SkillDef StrainDef { get; private set; }
        public static SkillDef DynastyDef { get; private set; }

        /// <summary>body must be the inactive PrefabAPI clone of the Kang body prefab.</summary>
        public static void Setup(GameObject body)
        {
            // The order matters: nothing is created until the body, its activity and the reflected
            // field are all checked.
            if (setUp) { Log.LogWarning("Setup called twice; ignored."); return; }
            if (!body || !body.GetComponent<CharacterBody>()) { Log.LogError("Setup needs the Kang body prefab."); return; }
            // A prefab clone made with InstantiateClone is inactive; a live body fails this check.
            if (body.activeInHierarchy) { Log.LogError("Setup needs the inactive PrefabAPI clone (InstantiateClone); passive row not added."); return; }
            if (familyField == null) { Log.LogError("GenericSkill._skillFamily not found; passive row not added."); return; }
            setUp = true;

            // --- defs ---
            // Own icons first; Engineer's skill icons as a fallback.
            RemainsDef = NewPassiveDef(Remains, "KANG_PASSIVE_REMAINS",
                KangIcons.Get("HeWhoRemains") ?? SkillIcon("RoR2/Base/Engi/EngiBodyPlaceBubbleShield.asset"));
            // Strain is the only passive whose loadout entry carries a keyword token.
            StrainDef = NewPassiveDef(Strain, "KANG_PASSIVE_STRAIN",
                KangIcons.Get("TemporalStrain") ?? SkillIcon("RoR2/Base/Engi/EngiBodyPlaceMine.asset"),
                "KANG_PASSIVE_STRAIN_KEYWORD");
            DynastyDef = NewPassiveDef(Dynasty, "KANG_PASSIVE_DYNASTY",
                KangIcons.Get("Dynasty") ?? SkillIcon("RoR2/Base/Engi/EngiBodyPlaceTurret.asset"));

            Family = ScriptableObject.CreateInstance<SkillFamily>();
            Family.name = "KangPassiveFamily";
            // Variant 0 is Remains, so it is the default; the array order below is also the
            // loadout order.
            Family.defaultVariantIndex = 0;
            Family.variants = Array.ConvertAll(new[] { RemainsDef, StrainDef, DynastyDef },
                d => new SkillFamily.Variant
                {
                    skillDef = d,
                    viewableNode = new RoR2.ViewablesCatalog.Node(d.skillNameToken, false, null),
                });
            ContentAddition.AddSkillFamily(Family);

            // --- the slot ---
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = SlotName;
            slot.loadoutTitleToken = "KANG_PASSIVE_TITLE";
            slot.hideInCharacterSelect = false;
            slot.hideInLoadoutSelect = false;
            // The family is written into the private field through reflection.
            familyField.SetValue(slot, Family);

            // --- components ---
            body.AddComponent<KangPassiveController>();

            // --- per-passive effects ---
            SetupStrain();
            SetupDynasty();

            AddTokens();
        }

        /// <summary>Which passive is selected on this body right now (no slot ⇒ false).</summary>
        public static bool IsSelected(CharacterBody b, string skillName)
        {
            // A body without the slot, or with no def selected, gives null and therefore false.
            var def = GetSelected(b);
            return def && def.skillName == skillName;
        }

        /// <summary>
        /// The selected skill def of the KangPassive slot: its baseSkill if set, else its skillDef.
        /// </summary>
        public static SkillDef GetSelected(CharacterBody b)
        {
            if (!b || !b.skillLocator) return null;
            var all = b.skillLocator.allSkills;
            if (all == null) return null;
            // The first skill named SlotName decides the result; its baseSkill takes precedence
            // over skillDef when both are set.
            for (int i = 0; i < all.Length; i++)
            {
                var s = all[i];
                if (!s || s.skillName != SlotName) continue;
                return s.baseSkill ? s.baseSkill : s.skillDef;
            }
            return null;
        }

        /// <summary>
        /// Builds a KangPassiveSkillDef whose activation state is Idle on the Body machine, with no
        /// cooldown or stock shown, and registers it. With no keywords, keywordTokens is an empty
        /// array.
        /// </summary>
        static SkillDef NewPassiveDef(string skillName, string token, Sprite icon, params string[] keywords)
        {
            var d = ScriptableObject.CreateInstance<KangPassiveSkillDef>();
            d.skillName = skillName;
            d.name = skillName;
            d.skillNameToken = token + "_NAME";
            d.skillDescriptionToken = token + "_DESC";
            d.keywordTokens = keywords;
            d.icon = icon;
            d.activationState = new SerializableEntityStateType(typeof(Idle)); // never activated
            d.activationStateMachineName = "Body";
            d.baseRechargeInterval = 0f;
            d.isCombatSkill = false;
            d.cancelSprintingOnActivation = false;
            d.hideStockCount = true;
            d.hideCooldown = true;
            ContentAddition.AddSkillDef(d);
            return d;
        }

        static Sprite SkillIcon(string key)
        {
            // Returns null when the load fails or yields no def, so the ?? fallbacks in Setup may
            // still end up with a null icon.
            var d = TryLoad<SkillDef>(key);
            return d ? d.icon : null;
        }

        /// <summary>
        /// A key the installed content doesn't have throws out of WaitForCompletion;
        /// log it and return null instead.
        /// </summary>
        internal static T TryLoad<T>(string key) where T : UnityEngine.Object
        {
            // WaitForCompletion blocks until the load finishes.
            try { return Addressables.LoadAssetAsync<T>(key).WaitForCompletion(); }
            catch (Exception e) { Log.LogWarning($"Could not load {key}: {e.Message}"); return null; }
        }

        static void AddTokens()
        {
            LanguageAPI.Add("KANG_PASSIVE_TITLE", "Passive");
            LanguageAPI.Add("KANG_PASSIVE_REMAINS_NAME", "He Who Remains");
            LanguageAPI.Add("KANG_PASSIVE_REMAINS_DESC",
                $"Once per stage, a killing blow instead <style=cIsUtility>rewinds</style> you to where you stood <style=cIsUtility>3 seconds ago</style>, restores the health you had then{(KangBalance.V2 ? " (up to <style=cIsHealing>50% of your maximum health</style>)" : "")}, and grants <style=cIsUtility>{(KangBalance.V2 ? "1" : "1.5")}s of invulnerability</style>.");
            LanguageAPI.Add("KANG_PASSIVE_STRAIN_NAME", "Temporal Strain");
            LanguageAPI.Add("KANG_PASSIVE_STRAIN_DESC",
                $"Your quantum attacks apply <style=cIsUtility>Strain</style>. At <style=cIsUtility>{StrainMaxStacks} stacks</style>, the enemy is <style=cIsUtility>Time-Locked</style> for <style=cIsUtility>{StrainLockDuration}s</style>: it cannot act and is <style=cIsHealth>executed below 30% health</style>. Bosses are <style=cIsUtility>slowed</style> instead.");
            LanguageAPI.Add("KANG_PASSIVE_STRAIN_KEYWORD",
                $"<style=cKeywordName>Time-Locked</style><style=cSub>Cannot move or act. Enemies below <style=cIsHealth>30% health</style> are <style=cIsHealth>executed</style>. Afterwards the enemy cannot gain Strain for {StrainImmuneDuration}s. Chance to apply Strain scales with the attack's proc coefficient.</style>");
            LanguageAPI.Add("KANG_PASSIVE_DYNASTY_NAME", "Dynasty");
            // DynastyDamagePerVariant * 100 formatted with "0" shows as 8.
            LanguageAPI.Add("KANG_PASSIVE_DYNASTY_DESC",
                $"Each active <style=cIsUtility>Council Variant</style> or <style=cIsUtility>Legion soldier</style> grants you <style=cIsDamage>+{DynastyDamagePerVariant * 100f:0}% damage</style>. When you <style=cIsUtility>Rewind</style>, they rewind with you and restore the health they had <style=cIsUtility>3 seconds ago</style>.");
        }

        // --- Dynasty ---

        public static BuffDef DynastyBuff { get; private set; }

        public static void RegisterVariantSlot(DeployableSlot slot)
        {
            // Registering a slot twice is ignored.
            if (!variantSlots.Contains(slot)) { variantSlots.Add(slot); }
        }

        static void SetupDynasty()
        {
            // The stack count equals the number of living variants counted by UpdateDynastyServer.
            DynastyBuff = ScriptableObject.CreateInstance<BuffDef>();
            DynastyBuff.name = "bdKangDynasty";
            DynastyBuff.iconSprite = TryLoad<Sprite>("RoR2/Base/WardOnLevel/texBuffWarbannerIcon.tif");
            DynastyBuff.buffColor = new Color(0.85f, 0.65f, 1f);
            DynastyBuff.canStack = true;
            DynastyBuff.isDebuff = false;
            DynastyBuff.ignoreGrowthNectar = true;
            ContentAddition.AddBuffDef(DynastyBuff);
            RecalculateStatsAPI.GetStatCoefficients += DynastyStats;
        }

        /// <summary>
        /// Runs for every body's stat recalculation; bodies without Dynasty stacks are left
        /// unchanged.
        /// </summary>
        static void DynastyStats(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!sender) return;
            int stacks = sender.GetBuffCount(DynastyBuff);
            if (stacks > 0) { args.damageMultAdd += DynastyDamagePerVariant * stacks; }
        }

        /// <summary>Server: rewinds Kang's variants to their oldest recorded position and health.</summary>
        public static void OnKangRewind(CharacterBody kang)
        {
            // Acts only on the server and only for a Kang body that has Dynasty selected.
            if (!NetworkServer.active || !kang || !IsSelected(kang, Dynasty)) return;
            var variants = CollectVariantsServer(kang);
            for (int i = 0; i < variants.Count; i++)
            {
                var v = variants[i];
                var history = v.GetComponent<TimeHistory>();
                // Variants without a TimeHistory, or with no recorded sample yet, are skipped.
                if (!history || !history.TryGetOldest(out Vector3 pos, out float health)) continue;
                if ((v.footPosition - pos).sqrMagnitude > VariantRewindMinDistance * VariantRewindMinDistance)
                    TeleportHelper.TeleportBody(v, pos, false);
                var hc = v.healthComponent;
                // Only heals up to the recorded health and never lowers it; the heal is flagged as
                // non-regenerative.
                if (health > hc.health) { hc.Heal(health - hc.health, default(ProcChainMask), true); }
            }
        }

        /// <summary>Living bodies of Kang's deployables in a variant slot; the list is reused.</summary>
        internal static List<CharacterBody> CollectVariantsServer(CharacterBody kang)
        {
            variantBuffer.Clear();
            var master = kang ? kang.master : null;
            if (!master) return variantBuffer;
            var deployables = master.GetDeployables();
            // With no master or no deployable list, the empty buffer is returned.
            if (!(bool)deployables) return variantBuffer;
            for (int i = 0; i < deployables.Count; i++)
            {
                var info = deployables[i];
                // Entries whose deployable is gone, or that sit in a slot not in variantSlots, are
                // skipped; the body must also be alive.
                if (!info.deployable || !variantSlots.Contains(info.slot)) continue;
                var variantMaster = info.deployable.GetComponent<CharacterMaster>();
                var variantBody = variantMaster ? variantMaster.GetBody() : null;
                if (variantBody && variantBody.healthComponent && variantBody.healthComponent.alive)
                    variantBuffer.Add(variantBody);
            }
            return variantBuffer;
        }

        /// <summary>
        /// kang must not be null, because GetBuffCount is called on it in every case. Each counted
        /// variant gets a TimeHistory so that OnKangRewind has past positions and health for it.
        /// </summary>
        internal static void UpdateDynastyServer(CharacterBody kang)
        {
            int count = 0;
            if (IsSelected(kang, Dynasty))
            {
                var variants = CollectVariantsServer(kang);
                count = variants.Count;
                for (int i = 0; i < count; i++)
                    if (!variants[i].GetComponent<TimeHistory>())
                        variants[i].gameObject.AddComponent<TimeHistory>();
            }
            // When Dynasty is not selected the count stays 0 and any leftover stacks are removed;
            // SetBuffCount is called only when the count changes.
            if (kang.GetBuffCount(DynastyBuff) != count) { kang.SetBuffCount(DynastyBuff.buffIndex, count); }
        }

        // --- Strain ---

        public static BuffDef StrainBuff { get; private set; }
        public static BuffDef StrainImmuneBuff { get; private set; }

        static void SetupStrain()
        {
            // The Strain and immunity buffs share one icon.
            var icon = TryLoad<Sprite>("RoR2/Base/Common/texBuffSlow50Icon.tif");

            StrainBuff = ScriptableObject.CreateInstance<BuffDef>();
            StrainBuff.name = "bdKangStrain";
            StrainBuff.iconSprite = icon;
            StrainBuff.buffColor = new Color(0.35f, 0.85f, 1f);
            StrainBuff.canStack = true;
            StrainBuff.isDebuff = true;
            ContentAddition.AddBuffDef(StrainBuff);

            StrainImmuneBuff = ScriptableObject.CreateInstance<BuffDef>();
            StrainImmuneBuff.name = "bdKangStrainImmune";
            StrainImmuneBuff.iconSprite = icon;
            StrainImmuneBuff.buffColor = Color.gray;
            StrainImmuneBuff.canStack = false;
            StrainImmuneBuff.isDebuff = false;
            StrainImmuneBuff.isHidden = true;
            StrainImmuneBuff.ignoreGrowthNectar = true;
            ContentAddition.AddBuffDef(StrainImmuneBuff);

            // Registering the state gives it an entity-state index, which TimeLockServer looks up
            // later.
            ContentAddition.AddEntityState<StrainLockState>(out _);
            var overlay = TryLoad<Material>("RoR2/Base/Common/VFX/matGhostEffect.mat");
            // The lock overlay falls back to a second material; it may still be null if neither
            // loads.
            if (!overlay) { overlay = TryLoad<Material>("RoR2/Base/Common/VFX/matIsFrozen.mat"); }
            StrainLockState.overlayMaterial = overlay;

            GlobalEventManager.onServerDamageDealt += OnServerDamageDealtStrain;
        }

        /// <summary>
        /// Runs on the server for each damage event. It ignores self-hits, dead victims, zero-proc
        /// hits, DoT ticks, hits with a non-empty proc chain, same-team hits, attackers without
        /// Strain and victims that are immune. It then rolls 100 × proc coefficient percent, using
        /// the attacker master's luck, so proc 0.5 gives a 50% chance.
        /// </summary>
        static void OnServerDamageDealtStrain(DamageReport report)
        {
            var attacker = report.attackerBody;
            var victim = report.victimBody;
            var info = report.damageInfo;
            if (!attacker || !victim || victim == attacker || info == null) return;
            if (!report.victim || !report.victim.alive) return;
            if (info.procCoefficient <= 0f || report.dotType != DotController.DotIndex.None) return;
            if (info.procChainMask.mask != 0) return;
            if (report.attackerTeamIndex == report.victimTeamIndex) return;
            if (!IsSelected(attacker, Strain)) return;
            if (victim.HasBuff(StrainImmuneBuff)) return;
            if (!Util.CheckRoll(100f * info.procCoefficient, report.attackerMaster)) return;

            // Each stack lasts 4 s and the count is capped at six.
            victim.AddTimedBuff(StrainBuff, StrainStackDuration, StrainMaxStacks);
            if (victim.GetBuffCount(StrainBuff) < StrainMaxStacks) return;

            // On reaching six stacks, the stacks are cleared and the victim is immune for 8 s
            // before the lock, so it can't gain Strain again right away.
            victim.ClearTimedBuffs(StrainBuff);
            victim.AddTimedBuff(StrainImmuneBuff, StrainImmuneDuration);
            TimeLockServer(victim, report);
        }

        // Bosses and bodies that can't be frozen are slowed instead of locked.
        static void TimeLockServer(CharacterBody victim, DamageReport report)
        {
            var ssoh = victim.GetComponent<SetStateOnHurt>();
            // The boss flag is taken from the report or from the body itself.
            bool boss = report.victimIsBoss || report.victimIsChampion || victim.isChampion;
            // The lock applies only to non-bosses whose SetStateOnHurt can freeze them and has a
            // target state machine.
            if (!boss && ssoh && ssoh.canBeFrozen && ssoh.targetStateMachine)
            {
                if (strainLockIndex == EntityStateIndex.Invalid)
                    strainLockIndex = EntityStateCatalog.GetStateIndex(typeof(StrainLockState));
                if (strainLockIndex != EntityStateIndex.Invalid)
                {
                    // Death interrupt priority lets the lock interrupt any current state; it lasts
                    // 1.5 s and credits the original attacker and inflictor.
                    ssoh.SetCustomState(strainLockIndex, InterruptPriority.Death, new SetStateOnHurt.CustomStateInfo
                    {
                        duration = StrainLockDuration,
                        attacker = report.attacker,
                        inflictor = report.damageInfo.inflictor,
                    });
                    return;
                }
            }
            // Bosses, bodies that can't be frozen, and any case where the state index can't be
            // found all get a 3 s Slow60 instead.
            victim.AddTimedBuff(RoR2Content.Buffs.Slow60, StrainBossSlowDuration);
        }
    }
}
