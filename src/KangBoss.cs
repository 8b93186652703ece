/*
 * Builds a boss and a summoned minion from clones of the Mage body and monster master, and defines
 * the entity states their skills run. `Init` is called with a config file. It loads shared effect
 * and projectile prefabs into static fields, clones and retunes the two bodies and masters through
 * the helper methods, and registers them as content. It then hooks the stage director and the
 * teleporter so the boss card can appear. The skill states read the static prefab fields at run
 * time and skip an effect whose load left it null. `BossSummon` spawns minions through
 * `MinionCard`, and `VariantTether` on the minion master ends each one when its summoner or
 * lifetime is gone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using DS = R2API.DirectorAPI.Stage;

namespace KangMod
{
    /// <summary>
    /// Kang Variant: the Mage re-tinted and boss-armored. Also builds the Pruned Variant
    /// summoned by his Summon skill.
    /// </summary>
    public static class KangBoss
    {
        /// <summary>
        /// Stage mask given to `CheckStage` in the director predicate below; only matching stages
        /// get the natural boss card.
        /// </summary>
        const DS Stages = (DS)134365664L;

        // Director credit cost of the boss card.
        const int CreditCost = 600;

        // The boss card only enters the pool after this many completed stages.
        const int MinStageCompletions = 2;

        /// <summary>
        /// Set once by `Init` and null until it has run.
        /// </summary>
        public static GameObject BossBody;
        public static GameObject BossMaster;
        public static GameObject MinionBody;
        public static GameObject MinionMaster;
        /// <summary>
        /// Zero-cost card used only by `BossSummon` to spawn minions directly.
        /// </summary>
        internal static CharacterSpawnCard MinionCard;

        /// <summary>
        /// Loaded in `Init`; each state that uses one checks it first and skips that effect or shot
        /// when it is null.
        /// </summary>
        internal static GameObject ShardProjectile;
        internal static GameObject ShardMuzzleFlash;
        internal static GameObject NovaIndicator;
        internal static GameObject NovaExplosion;
        internal static GameObject BlinkEffect;

        public static void Init(ConfigFile cfg)
        {
            // Both settings are kept as entries and their `.Value` is read when the lambdas below
            // run, not copied here.
            var enabled = cfg.Bind("Boss", "Enabled", true,
                "Kang Variant can appear as the teleporter boss (stage 3+, on some stages). Host-side setting.");
            var force = cfg.Bind("Boss", "DevForceTeleporterBoss", false,
                "DEV: every teleporter event spawns a single scaled Kang Variant, on any stage, even when Enabled is false. Host-side setting.");

            // Moon Brother's lunar shard and its muzzle flash.
            ShardProjectile = Load("RoR2/Base/Brother/LunarShardProjectile.prefab");
            ShardMuzzleFlash = Load("RoR2/Base/Brother/MuzzleflashLunarShard.prefab");
            // Vagrant / common VFX.
            NovaIndicator = Load("RoR2/Base/Vagrant/VagrantNovaAreaIndicator.prefab");
            NovaExplosion = Load("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab");
            BlinkEffect = Load("RoR2/Base/Imp/ImpBlinkEffect.prefab");

            // Templates only: `InstantiateClone` makes new prefabs from them, and the changes
            // below go to those copies.
            var baseBody = Load("RoR2/Base/Mage/MageBody.prefab");
            var baseMaster = Load("RoR2/Base/Mage/MageMonsterMaster.prefab");
            var baseSkin = Addressables.LoadAssetAsync<SkinDef>("RoR2/Base/Mage/skinMageDefault.asset").WaitForCompletion();

            // Registered so it can be named as the Body machine's initial state in `MakeBody`.
            ContentAddition.AddEntityState(typeof(BossSpawnState), out _);

            // Boss: a shard burst, an area blast, a rewind and a summon.
            var bodyComp = MakeBody(baseBody, baseSkin, "KangVariantBossBody", "KANG_VARIANT_BOSS",
                1.3f, BossTint, BossGlow);
            bodyComp.isChampion = true;
            bodyComp.baseMaxHealth = 2400f;
            bodyComp.baseDamage = 16f;
            bodyComp.baseArmor = 20f;
            bodyComp.baseMoveSpeed = 8f;
            bodyComp.baseRegen = 0f;
            // Recomputes the per-level stat gains from the base values just set, so it must come
            // after them.
            bodyComp.PerformAutoCalculateLevelStats();
            bodyComp.GetComponent<CharacterMotor>().mass = 900f;
            // The clone may lack `SetStateOnHurt`, so the hit-stun change is applied only when it
            // is there.
            if (bodyComp.TryGetComponent<SetStateOnHurt>(out var hurt))
                hurt.canBeHitStunned = false;
            BossBody = bodyComp.gameObject;

            // One skill per slot.
            var bossSkills = BossBody.GetComponent<SkillLocator>();
            // Slot by slot, the boss gets one skill per family: primary, secondary, utility and
            // special.
            Kang.SetFamily(bossSkills.primary, "KangVariantPrimaryFamily",
                Skill("KangVariantBarrage", typeof(BossBarrage), "Weapon", 2.5f, InterruptPriority.Skill));
            Kang.SetFamily(bossSkills.secondary, "KangVariantSecondaryFamily",
                Skill("KangVariantRupture", typeof(BossRupture), "Weapon", 8f, InterruptPriority.PrioritySkill));
            // Runs on the "Body" machine, unlike the other three skills, which use "Weapon".
            var rewind = Skill("KangVariantRewind", typeof(BossRewind), "Body", 18f, InterruptPriority.Skill);
            rewind.isCombatSkill = false;
            Kang.SetFamily(bossSkills.utility, "KangVariantUtilityFamily", rewind);
            Kang.SetFamily(bossSkills.special, "KangVariantSpecialFamily",
                Skill("KangVariantSummon", typeof(BossSummon), "Weapon", 35f, InterruptPriority.PrioritySkill));

            // Pruned Variant: the same shell in its own colors, at base scale.
            var minionComp = MakeBody(baseBody, baseSkin, "KangVariantMinionBody", "KANG_VARIANT_MINION",
                1f, MinionTint, MinionGlow);
            minionComp.baseMaxHealth = 380f;
            minionComp.baseDamage = 10f;
            minionComp.baseArmor = 0f;
            minionComp.baseMoveSpeed = 9f;
            minionComp.baseRegen = 0f;
            // Same ordering rule as for the boss: base stats first, then the per-level
            // recalculation.
            minionComp.PerformAutoCalculateLevelStats();
            MinionBody = minionComp.gameObject;

            // The minion shares the boss's skill families, slot by slot.
            var minionSkills = MinionBody.GetComponent<SkillLocator>();
            // Pairs each boss slot with the matching minion slot.
            foreach (var (from, to) in new[]
            {
                (bossSkills.primary, minionSkills.primary),
                (bossSkills.secondary, minionSkills.secondary),
                (bossSkills.utility, minionSkills.utility),
                (bossSkills.special, minionSkills.special),
            })
            {
                // Writes the private backing field by reflection, so each minion slot uses the
                // boss's `SkillFamily` objects rather than copies. `familyField` is found by name;
                // if `GetField` finds nothing it returns null and this call throws.
                familyField.SetValue(to, from.skillFamily);
            }

            // Boss master: rewinds when hurt, summons below 85% health, blasts close targets,
            // and fires the barrage at range.
            BossMaster = MakeMaster(baseMaster, "KangVariantBossMaster", BossBody);
            var bRewind = Driver(BossMaster, "Rewind", SkillSlot.Utility, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget);
            bRewind.maxUserHealthFraction = 0.6f;
            // Rewind needs both 60% health or less and damage taken within the last 1.5 s.
            bRewind.maxUserTimeSinceDamaged = 1.5f;
            var bSummon = Driver(BossMaster, "SummonVariants", SkillSlot.Special, 90f, AISkillDriver.MovementType.Stop);
            bSummon.maxUserHealthFraction = 0.85f;
            // Keeps the summon driver for 1.6 s, the length of `BossSummon` at attack speed 1.
            bSummon.driverUpdateTimerOverride = 1.6f;
            Driver(BossMaster, "Rupture", SkillSlot.Secondary, 11f,
                AISkillDriver.MovementType.Stop).driverUpdateTimerOverride = 1.4f;
            var bBarrage = Driver(BossMaster, "Barrage", SkillSlot.Primary, 70f, AISkillDriver.MovementType.StrafeMovetarget);
            bBarrage.selectionRequiresTargetLoS = true;
            // The barrage needs line of sight to be chosen and confirmed aim before it fires.
            bBarrage.activationRequiresAimConfirmation = true;
            // Adds the chase and strafe drivers last, so they act only when no skill driver
            // matches.
            Movement(BossMaster, 25f);

            // Pruned master: barrage only, tethered to its summoner.
            MinionMaster = MakeMaster(baseMaster, "KangVariantMinionMaster", MinionBody);
            var mBarrage = Driver(MinionMaster, "Barrage", SkillSlot.Primary, 60f, AISkillDriver.MovementType.StrafeMovetarget);
            mBarrage.selectionRequiresTargetLoS = true;
            mBarrage.activationRequiresAimConfirmation = true;
            Movement(MinionMaster, 15f);
            // Only the minion master gets the tether, so summoned variants die with their
            // summoner.
            MinionMaster.AddComponent<VariantTether>();

            ContentAddition.AddBody(BossBody);
            ContentAddition.AddBody(MinionBody);
            ContentAddition.AddMaster(BossMaster);
            ContentAddition.AddMaster(MinionMaster);

            // Cost 0 because `BossSummon` spawns it directly instead of buying it from a director
            // budget.
            MinionCard = Card("cscKangVariantMinion", MinionMaster, cost: 0);
            var bossCard = Card("cscKangVariantBoss", BossMaster, cost: CreditCost);

            // The natural card waits for `MinStageCompletions`. The forced card has no stage
            // minimum, so the dev override works from the first stage.
            var natural = new DirectorCard { spawnCard = bossCard, selectionWeight = 1, minimumStageCompletions = MinStageCompletions, spawnDistance = DirectorCore.MonsterSpawnDistance.Standard };
            var forced = new DirectorCard { spawnCard = bossCard, selectionWeight = 1, spawnDistance = DirectorCore.MonsterSpawnDistance.Standard };

            RoR2Application.onLoad += () =>
            {
                // Deferred to `onLoad` so the card joins stage pools after game content is loaded,
                // gated by the config entry and the stage mask.
                DirectorAPI.Helpers.AddNewMonsterToStagesWhere(
                    new DirectorAPI.DirectorCardHolder { Card = natural, MonsterCategory = DirectorAPI.MonsterCategory.Champions },
                    addToFamilies: false,
                    predicate: stageInfo => enabled.Value && stageInfo.CheckStage(Stages));
            };
            TeleporterInteraction.onTeleporterBeginChargingGlobal += tp =>
            {
                // Only the server overrides the boss director, and only while the dev setting is
                // on; it ignores `Enabled`.
                if (NetworkServer.active && force.Value && tp.bossDirector)
                    tp.bossDirector.OverrideNextBossCard(forced, forcePrimaryMonster: true);
            };

            // Keys match the tokens `MakeBody` builds from "KANG_VARIANT_BOSS" and
            // "KANG_VARIANT_MINION" plus `_NAME` and `_SUBTITLE`.
            LanguageAPI.Add("KANG_VARIANT_BOSS_NAME", "Kang Variant");
            LanguageAPI.Add("KANG_VARIANT_BOSS_SUBTITLE", "He Who Remains");
            LanguageAPI.Add("KANG_VARIANT_MINION_NAME", "Pruned Variant");
            LanguageAPI.Add("KANG_VARIANT_MINION_SUBTITLE", "Lesser Kang");
        }

        /// <summary>
        /// Blocks until the addressable asset loads and returns it.
        /// </summary>
        static GameObject Load(string key) =>
            Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();

        /// <summary>
        /// The skill's token is its name in upper case, and `mustKeyPress` is off so an AI holding
        /// the button keeps firing each time the cooldown ends.
        /// </summary>
        static SkillDef Skill(string name, Type state, string machine, float cooldown,
            InterruptPriority priority)
        {
            // AI-driven skills must not demand a fresh key press.
            var def = Kang.NewSkill(name, name.ToUpperInvariant(), state, machine);
            def.baseRechargeInterval = cooldown;
            def.interruptPriority = priority;
            def.mustKeyPress = false;
            return def;
        }

        static CharacterBody MakeBody(GameObject baseBody, SkinDef baseSkin, string name,
            string token, float scale, Color tint, Color glow)
        {
            // A networked clone, so it can be spawned and synced in multiplayer.
            var body = PrefabAPI.InstantiateClone(baseBody, name, registerNetwork: true);
            var bodyComp = body.GetComponent<CharacterBody>();
            bodyComp.baseNameToken = token + "_NAME";
            bodyComp.subtitleNameToken = token + "_SUBTITLE";
            bodyComp.bodyColor = tint;
            bodyComp.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            // `BossRewind` reads this history to find where to return and how much to heal; both
            // bodies get it.
            body.AddComponent<TimeHistory>();
            // Added only when the clone has none, so the body never ends up with two.
            if (!body.GetComponent<DeathRewards>()) body.AddComponent<DeathRewards>();

            // The Body machine starts in the spawn state.
            foreach (var machine in body.GetComponents<EntityStateMachine>())
                if (machine.customName == "Body")
                    machine.initialStateType = new SerializableEntityStateType(typeof(BossSpawnState));

            // Read before `Scale` runs; `Tint` then copies materials onto the renderers under this
            // transform.
            var model = body.GetComponent<ModelLocator>().modelTransform;
            // At scale 1 nothing is resized, so the capsule and model base stay as cloned.
            if (scale != 1f)
                Scale(body, scale);
            Tint(model, baseSkin, name, tint, glow);
            return bodyComp;
        }

        /// <summary>
        /// Scales a body's model and capsule together, and shifts the model base by the change
        /// in the capsule's bottom.
        /// </summary>
        static void Scale(GameObject body, float s)
        {
            var locator = body.GetComponent<ModelLocator>();
            // The model's scale is multiplied, so it grows relative to its cloned size.
            locator.modelTransform.localScale *= s;

            var motor = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            // Assigns the body's collider first, so the resize below acts on that capsule.
            motor.Capsule = body.GetComponent<CapsuleCollider>();
            float height = motor.CurrentCapsuleHeight;
            float yOffset = motor.CurrentCapsuleYOffset;
            // Radius, height and offset all scale by `s`, keeping the capsule's shape.
            motor.SetCapsuleDimensions(motor.CurrentCapsuleRadius * s, height * s, yOffset * s);

            // The capsule bottom sits at yOffset − height/2 and scales to s times that. Example:
            // height 2, offset 0, s 1.3 moves the bottom from −1 to −1.3, so the model base shifts
            // by 0.3 × −1 = −0.3 to stay on the ground.
            if (locator.modelBaseTransform)
                locator.modelBaseTransform.localPosition +=
                    Vector3.up * ((s - 1f) * (yOffset - height * 0.5f));
        }

        /// <summary>
        /// Gives the instance its own tint and glow: every renderer of the base skin that the model
        /// has gets a cloned material with the tint, and the glow where the material carries an
        /// emission texture. The result is a new SkinDef based on the base skin and set as the
        /// model's only skin.
        /// </summary>
        static void Tint(Transform model, SkinDef baseSkin, string name, Color tint, Color glow)
        {
            // Renderer entries from the base skin drive the loop; each is matched to the clone by
            // transform path.
            var baseParams = KangModel.GetParams(baseSkin);
            var root = baseSkin.rootObject.transform;
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var info in baseParams.rendererInfos)
            {
                // Uses the direct material if set, otherwise loads it from a valid address,
                // otherwise null.
                var src = info.defaultMaterial
                    ? info.defaultMaterial
                    : info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid()
                        ? Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey).WaitForCompletion()
                        : null;
                // The path is relative to the base skin's root; the clone keeps the Mage
                // hierarchy, so the same path finds the matching renderer under `model`.
                var path = info.renderer
                    ? Util.BuildPrefabTransformPath(root, info.renderer.transform)
                    : string.Empty;
                var found = info.renderer ? model.Find(path) : null;
                var renderer = found ? found.GetComponent<Renderer>() : null;
                if (!src || !renderer)
                    continue; // a part this model lacks is left out
                // A new material copied from the source, so tinting it leaves the shared Mage
                // material unchanged.
                var mat = new Material(src) { name = src.name + "_" + name };
                if (mat.HasProperty(CommonShaderProperties._Color))
                    mat.SetColor(CommonShaderProperties._Color, tint);
                // Glow is set only when the material has both emission properties and an emission
                // texture is assigned.
                if (mat.HasProperty(CommonShaderProperties._EmColor)
                    && mat.HasProperty("_EmTex") && mat.GetTexture("_EmTex"))
                    mat.SetColor(CommonShaderProperties._EmColor, glow);
                var kept = info; // RendererInfo is a struct; the copy is retargeted
                kept.renderer = renderer;
                kept.defaultMaterial = mat;
                // With the address cleared, the entry refers only to the cloned material.
                kept.defaultMaterialAddress = null;
                infos.Add(kept);
            }

            var localParams = ScriptableObject.CreateInstance<SkinDefParams>();
            localParams.name = "skin" + name + "_params";
            localParams.rendererInfos = infos.ToArray();

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name;
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model.gameObject;
            // `baseSkins` points at the Mage default, while `skinDefParams` holds the retargeted
            // renderers.
            skin.baseSkins = new[] { baseSkin };
            skin.skinDefParams = localParams;

            // Replaces the skin list, so the clone can only use this tinted skin.
            model.GetComponent<ModelSkinController>().skins = new[] { skin };
        }

        static GameObject MakeMaster(GameObject baseMaster, string name, GameObject body)
        {
            var master = PrefabAPI.InstantiateClone(baseMaster, name, registerNetwork: true);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            // Removes the Mage AI drivers so only those added by `Driver` decide behavior. The
            // immediate destroy keeps them from lingering on the prefab.
            foreach (var driver in master.GetComponents<AISkillDriver>())
                UnityEngine.Object.DestroyImmediate(driver);
            return master;
        }

        static AISkillDriver Driver(GameObject master, string name, SkillSlot slot,
            float maxDistance, AISkillDriver.MovementType move, float minDistance = 0f)
        {
            var d = master.AddComponent<AISkillDriver>();
            d.customName = name;
            d.skillSlot = slot;
            // Movement-only drivers (`SkillSlot.None`) have no skill to wait on.
            d.requireSkillReady = slot != SkillSlot.None;
            d.minDistance = minDistance;
            d.maxDistance = maxDistance;
            d.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            d.movementType = move;
            d.aimType = AISkillDriver.AimType.AtMoveTarget;
            // Hold keeps the button down while the driver is active, which the non-key-press
            // skills need to repeat.
            d.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            return d;
        }

        static void Movement(GameObject master, float chaseBeyond)
        {
            // Chases only when the target is farther than `chaseBeyond`, sprinting and facing the
            // way it moves.
            var chase = Driver(master, "Chase", SkillSlot.None, float.PositiveInfinity,
                AISkillDriver.MovementType.ChaseMoveTarget, minDistance: chaseBeyond);
            chase.shouldSprint = true;
            chase.aimType = AISkillDriver.AimType.MoveDirection;
            // No range limits, so it catches every case the earlier drivers pass over.
            Driver(master, "Strafe", SkillSlot.None, float.PositiveInfinity, AISkillDriver.MovementType.StrafeMovetarget);
        }

        static CharacterSpawnCard Card(string name, GameObject master, int cost)
        {
            var c = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            c.name = name;
            c.prefab = master;
            c.sendOverNetwork = true;
            // Human hull on ground nodes, avoiding nodes flagged `NoCharacterSpawn`.
            c.hullSize = HullClassification.Human;
            c.nodeGraphType = MapNodeGroup.GraphType.Ground;
            c.requiredFlags = NodeFlags.None;
            c.forbiddenFlags = NodeFlags.NoCharacterSpawn;
            c.directorCreditCost = cost;
            c.occupyPosition = false;
            return c;
        }

        /// <summary>
        /// Glow colors go above 1 in some channels, a range an emission color can use.
        /// </summary>
        static readonly Color BossTint = new Color(0.35f, 0.90f, 0.55f);
        static readonly Color BossGlow = new Color(1.40f, 0.95f, 0.25f);
        static readonly Color MinionTint = new Color(0.65f, 0.45f, 1.00f);
        static readonly Color MinionGlow = new Color(0.30f, 0.85f, 1.40f);

        /// <summary>
        /// Looked up once and used in `Init` to share skill families between bodies.
        /// </summary>
        static readonly FieldInfo familyField =
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance);
    }

    /// <summary>The boss barrage: a burst of lunar shards, alternating from the left muzzle to the right.</summary>
    public class BossBarrage : BaseSkillState
    {
        /// <summary>
        /// Tuning for one barrage: shot count, total length, firing span, damage per shard and
        /// spread cone.
        /// </summary>
        const int Shots = 6;
        const float BaseDuration = 1.4f;
        // The span over which all shots are fired.
        const float FireWindow = 0.75f;
        const float DamageCoefficient = 0.6f;
        const float MaxSpread = 6f;

        float duration, interval, shotTimer;
        int fired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Both timings shrink with attack speed. At speed 1 the state lasts 1.4 s and shots
            // are 0.75/6 = 0.125 s apart; at speed 1.5 they are about 0.083 s apart.
            duration = BaseDuration / attackSpeedStat;
            interval = FireWindow / attackSpeedStat / Shots;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // `shotTimer` starts at 0, so the first shot fires on the first tick.
            shotTimer -= Time.fixedDeltaTime;
            // A loop rather than a single check: if the interval is shorter than a fixed step,
            // several shots fire in one tick so the burst stays on schedule.
            while (fired < Shots && shotTimer <= 0f)
            {
                Fire();
                shotTimer += interval;
            }
            // Ends only when all shots are out and the full duration has passed; the authority
            // alone changes state.
            if (isAuthority && fired >= Shots && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        void Fire()
        {
            // Post-increment makes shots 0, 2 and 4 left and 1, 3 and 5 right.
            bool left = fired++ % 2 == 0;
            string muzzle = left ? "MuzzleLeft" : "MuzzleRight";
            // The gesture clips play over two shot intervals.
            float gesture = interval * 2f;
            PlayAnimation(left ? "Gesture Left, Additive" : "Gesture Right, Additive",
                left ? "FireGauntletLeft" : "FireGauntletRight", "FireGauntlet.playbackRate", gesture);
            PlayAnimation("Gesture, Additive", "HoldGauntletsUp", "FireGauntlet.playbackRate", gesture);
            // Muzzle flashes are local, with no transmit, since every machine running this state
            // calls `Fire`.
            if (KangBoss.ShardMuzzleFlash)
                EffectManager.SimpleMuzzleFlash(KangBoss.ShardMuzzleFlash, gameObject, muzzle, transmit: false);
            // Past this point only the authority fires, so each shard is spawned once.
            if (!isAuthority || !KangBoss.ShardProjectile) return;

            var aim = GetAimRay();
            var origin = FindModelChild(muzzle);
            // Spreads the aim by up to `MaxSpread` degrees off the aim ray.
            var dir = Util.ApplySpread(aim.direction, 0f, MaxSpread, 1f, 1f, 0f, 0f);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = KangBoss.ShardProjectile,
                position = origin ? origin.position : aim.origin,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = gameObject,
                damage = damageStat * DamageCoefficient,
                crit = RollCrit(),
                force = 0f,
            });
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>The boss's blast: a charge tell, then a burst around him that needs line of sight.</summary>
    public class BossRupture : BaseSkillState
    {
        const float BaseWindup = 1.2f;
        const float Recovery = 0.4f;
        const float Radius = 12f;
        const float DamageCoefficient = 5f;
        const float Force = 3000f;

        float windup;
        bool detonated;
        GameObject indicator;

        public override void OnEnter()
        {
            base.OnEnter();
            // Windup scales with attack speed but `Recovery` does not. At speed 2 the blast comes
            // at 0.6 s and the state ends at 1.0 s.
            windup = BaseWindup / attackSpeedStat;
            PlayAnimation("Gesture, Additive", "ChargeNovaBomb", "ChargeNovaBomb.playbackRate", windup);
            // The Brother's pre-whoosh doubles as the telegraph.
            Util.PlaySound("Play_moonBrother_phaseJump_land_preWhoosh", gameObject);
            if (KangBoss.NovaIndicator)
            {
                // Spawned locally on each machine running the state, not networked.
                indicator = UnityEngine.Object.Instantiate(KangBoss.NovaIndicator, transform.position, Quaternion.identity);
                // Scaled to the blast diameter, 2 × 12 = 24.
                indicator.transform.localScale = Vector3.one * Radius * 2f;
                // Follows him through the charge.
                indicator.transform.parent = transform;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // `detonated` makes the blast happen once, even though the state keeps ticking through
            // recovery.
            if (!detonated && fixedAge >= windup)
                Detonate();
            if (isAuthority && fixedAge >= windup + Recovery)
                outer.SetNextStateToMain();
        }

        void Detonate()
        {
            detonated = true;
            ClearIndicator();
            PlayAnimation("Gesture, Additive", "FireWall");
            // Only the authority deals damage. The explosion effect is transmitted so others see
            // it.
            if (!isAuthority) return;

            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = transform.position,
                radius = Radius,
                baseDamage = damageStat * DamageCoefficient,
                baseForce = Force,
                bonusForce = Vector3.up * 1200f,
                procCoefficient = 1f,
                crit = RollCrit(),
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                losType = BlastAttack.LoSType.NearestHit,
            }.Fire();
            if (KangBoss.NovaExplosion)
                EffectManager.SpawnEffect(KangBoss.NovaExplosion,
                    new EffectData { origin = transform.position, scale = Radius }, transmit: true);
        }

        /// <summary>
        /// Safe to call twice; `Detonate` and `OnExit` both call it, so the indicator is removed
        /// even when the state is cut short.
        /// </summary>
        void ClearIndicator()
        {
            if (indicator) Destroy(indicator);
            indicator = null;
        }

        public override void OnExit()
        {
            ClearIndicator();
            // If the state ends before the blast, the charge gesture is replaced with an empty
            // one.
            if (!detonated) PlayAnimation("Gesture, Additive", "Empty");
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>The boss rewinds to his oldest recorded position and heals part of the health lost since then.</summary>
    public class BossRewind : BaseSkillState
    {
        /// <summary>
        /// One of two heal fractions, chosen by `KangBalance.Pick`.
        /// </summary>
        static float HealFraction => KangBalance.Pick(0.5f, 0.25f);

        public override void OnEnter()
        {
            base.OnEnter();
            var history = GetComponent<TimeHistory>();
            // With no `TimeHistory`, or no oldest entry, nothing happens and the state simply
            // ends.
            if (history && history.TryGetOldest(out var pos, out var hp))
            {
                Util.PlaySound("Play_item_proc_teleportOnLowHealth", gameObject);
                if (isAuthority)
                {
                    // Blink effects mark both the start point and the destination, raised by the
                    // body radius.
                    Blink(characterBody.corePosition);
                    TeleportHelper.TeleportBody(characterBody, pos, false);
                    Blink(pos + Vector3.up * characterBody.radius);
                }
                // The heal runs on the server, only when health at the recorded moment was higher.
                // Example: recorded 2000, now 1200, fraction 0.5 heals (2000 − 1200) × 0.5 = 400.
                if (NetworkServer.active && hp > healthComponent.health)
                    healthComponent.Heal((hp - healthComponent.health) * HealFraction,
                        default(ProcChainMask), nonRegen: true);
            }
            // An instant state: everything happens on entry and it ends at once.
            if (isAuthority) outer.SetNextStateToMain();
        }

        static void Blink(Vector3 at)
        {
            if (KangBoss.BlinkEffect)
                EffectManager.SpawnEffect(KangBoss.BlinkEffect,
                    new EffectData { origin = at, scale = 2f }, transmit: true);
        }
    }

    /// <summary>The summon: two Pruned Variants spawned near the boss.</summary>
    public class BossSummon : BaseSkillState
    {
        const int Count = 2;
        const float BaseDuration = 1.6f;
        const float SummonAt = 0.8f;

        float duration, summonTime;
        bool summoned;

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 1, the minions appear at 0.8 s and the state ends at 1.6 s.
            duration = BaseDuration / attackSpeedStat;
            summonTime = SummonAt / attackSpeedStat;
            PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", summonTime);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // `summoned` keeps the summon to a single trigger per use.
            if (!summoned && fixedAge >= summonTime)
            {
                summoned = true;
                PlayAnimation("Gesture, Additive", "FireWall");
                Util.PlaySound("Play_item_proc_ghostOnKill", gameObject);
                // Visuals and sound play everywhere, but only the server spawns.
                if (NetworkServer.active) Summon();
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        void Summon()
        {
            // Without a director instance or card, nothing is spawned.
            if (!DirectorCore.instance || !KangBoss.MinionCard) return;
            for (int i = 0; i < Count; i++)
            {
                // Each of the `Count` requests tries to place a minion 4–14 m from the boss; a
                // failed attempt is simply skipped.
                var request = new DirectorSpawnRequest(KangBoss.MinionCard,
                    new DirectorPlacementRule
                    {
                        placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                        minDistance = 4f,
                        maxDistance = 14f,
                        spawnOnTarget = transform,
                    }, RoR2Application.rng)
                {
                    // Links the spawn to its summoner; `VariantTether` reads the owner through
                    // `minionOwnership` and kills the minion when there is none.
                    summonerBodyObject = gameObject,
                    onSpawnedServer = result =>
                    {
                        // The adds inherit the summoner's elite status.
                        if (result.success && result.spawnedInstance && characterBody && characterBody.inventory)
                            Util.CopyEliteStatus(characterBody.inventory.gameObject, result.spawnedInstance);
                    },
                };
                DirectorCore.instance.TrySpawnObject(request);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>The spawn state: a blink effect and a sound, then a short pause.</summary>
    public class BossSpawnState : BaseState
    {
        const float Duration = 1.2f;

        public override void OnEnter()
        {
            base.OnEnter();
            // A local effect, not transmitted, since each machine enters this state itself.
            if (KangBoss.BlinkEffect)
                EffectManager.SpawnEffect(KangBoss.BlinkEffect,
                    new EffectData { origin = characterBody.corePosition, scale = 3f }, transmit: false);
            Util.PlaySound("Play_item_proc_teleportOnLowHealth", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The authority ends the pause after 1.2 s, and the Body machine then goes to its main
            // state.
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }

    /// <summary>Kills an added variant when its lifetime runs out or its summoner is gone or dead.</summary>
    public class VariantTether : MonoBehaviour
    {
        const float Lifetime = 25f;

        CharacterMaster master;
        float age;

        /// <summary>
        /// Cached once; every tick reads the owner through it.
        /// </summary>
        void Awake() => master = GetComponent<CharacterMaster>();

        void FixedUpdate()
        {
            // Only the server counts age or kills.
            if (!NetworkServer.active) return;
            age += Time.fixedDeltaTime;
            var owner = master.minionOwnership.ownerMaster;
            // A missing owner master gives a null body, which counts as gone.
            var body = owner ? owner.GetBody() : null;
            // Lives on only while under 25 s old and the summoner's body is alive; any failed
            // condition kills it.
            if (age < Lifetime && body && body.healthComponent.alive)
                return;
            master.TrueKill();
            // Disabled after the kill so `TrueKill` is not repeated on later ticks.
            enabled = false;
        }
    }
}
