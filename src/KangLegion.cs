/*
 * Defines the Conqueror's Legion special and the soldiers it calls. Legion.Create runs once at
 * setup: it registers a deployable slot sized to the squad, builds the soldier body, master and
 * spawn card through LegionSoldier, and returns the skill. Casting enters LegionSummon, whose
 * server side calls Legion.SummonServer; each spawn request ends in OnSpawnedServer, which ties
 * the soldier to the owner's slot and to a 25 second suicide timer. LegionSpawnCard strips the
 * ambient-level item before each soldier spawns, and LegionRifle is the soldiers' primary,
 * alternating muzzles through its step.
 */
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EntityStates;

namespace KangMod
{
    /// <summary>
    /// Conqueror's Legion — the headline special. Calls a squad of "Legion Soldiers": custom
    /// commando-bodies that fire a rifle for 100% damage and have 60% of his health.
    /// They are registered as deployables (capped at the squad size) and fade after 25s.
    /// </summary>
    public static class Legion
    {
        public const float Lifetime = 25f;
        public const float Cooldown = 35f;
        public const float HealthFraction = 0.6f;

        /// <summary>
        /// Either 4 or 3, as returned by KangBalance.Pick; it is read on every use, so the slot
        /// limit and the spawn loop see the current value.
        /// </summary>
        public static int SoldierCount => KangBalance.Pick(4, 3);
        public static int SlotLimit => SoldierCount;
        public static SkillDef Skill { get; private set; }
        public static DeployableSlot Slot { get; private set; }

        public static SkillDef Create(GameObject body)
        {
            // Guards against repeated setup: a second call returns the first SkillDef without
            // registering another slot or building the soldier prefabs again.
            if (Skill) return Skill;

            // The slot limit ignores the count multiplier passed in, so the cap is always exactly
            // SoldierCount.
            Slot = DeployableAPI.RegisterDeployableSlot((master, countMultiplier) => SlotLimit);
            KangPassives.RegisterVariantSlot(Slot);
            // Must run before any cast, since SummonServer bails out while LegionSoldier.Card is
            // still null.
            LegionSoldier.Build(body.GetComponent<CharacterBody>());

            var def = Kang.NewSkill("KangLegion", "KANG_SPECIAL_LEGION", typeof(LegionSummon), "Weapon", body.GetComponent<SkillLocator>().special, null);
            def.baseRechargeInterval = Cooldown;
            def.interruptPriority = InterruptPriority.PrioritySkill;
            def.mustKeyPress = true;
            def.cancelSprintingOnActivation = true;
            def.icon = KangIcons.Get("ConquerorsLegion") ?? def.icon;
            Skill = def;

            LanguageAPI.Add("KANG_SPECIAL_LEGION_NAME", "Conqueror's Legion");
            // SoldierCount is interpolated once, when Create runs, so the shown number is the
            // value at that moment.
            LanguageAPI.Add("KANG_SPECIAL_LEGION_DESC",
                $"Call <style=cIsUtility>{SoldierCount} soldiers</style> of your army through a fracture for <style=cIsUtility>25 seconds</style>. " +
                "They fire quantum rifles for <style=cIsDamage>100% damage</style> and have <style=cIsHealing>60% of your base health</style>. " +
                "Soldiers do not carry your items.");
            return def;
        }

        /// <summary>Server: spawns the squad around the summoner.</summary>
        internal static void SummonServer(CharacterBody summoner)
        {
            var owner = summoner ? summoner.master : null;
            // Clients, a summoner without a master, a missing director and an unbuilt card all end
            // here with nothing spawned.
            if (!NetworkServer.active || !owner || !DirectorCore.instance || !LegionSoldier.Card) return;

            int spawned = 0;
            // One spawn attempt per soldier; each soldier gets up to two placements, so a full
            // failure costs at most 2 × SoldierCount requests.
            for (int i = 0; i < SoldierCount; i++)
            {
                // Try a close ring around the summoner first, then fall back to
                // spawning directly at the summoner's feet.
                var nearby = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    spawnOnTarget = summoner.transform,
                    minDistance = 3f,
                    maxDistance = 12f
                };
                var underfoot = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Direct,
                    position = summoner.footPosition
                };
                // The || short-circuits, so the underfoot rule is tried only when the ring
                // placement failed; spawned counts soldiers, not attempts.
                if (TrySpawn(summoner, owner, nearby) || TrySpawn(summoner, owner, underfoot)) spawned++;
            }

            // Example: with a squad of 4 where one soldier fails both placements, spawned is 3 and
            // the warning reads 3/4.
            if (spawned < SoldierCount)
                Debug.LogWarning($"[Kang] Conqueror's Legion spawned {spawned}/{SoldierCount} soldiers.");
        }

        private static bool TrySpawn(CharacterBody summoner, CharacterMaster owner, DirectorPlacementRule rule)
        {
            // RoR2Application.rng picks the approximate ring position; ignoreTeamMemberLimit keeps
            // a crowded player team from blocking the squad.
            var request = new DirectorSpawnRequest(LegionSoldier.Card, rule, RoR2Application.rng)
            {
                summonerBodyObject = summoner.gameObject,
                teamIndexOverride = owner.teamIndex,
                ignoreTeamMemberLimit = true
            };
            // The lambda captures owner so the callback can register the soldier in that master's
            // deployable slot.
            request.onSpawnedServer += result => OnSpawnedServer(result, owner);
            return DirectorCore.instance.TrySpawnObject(request);
        }

        private static void OnSpawnedServer(SpawnCard.SpawnResult result, CharacterMaster owner)
        {
            // Failed placements also raise this callback, so both the success flag and the
            // instance are checked before any component is added.
            if (!result.success || !result.spawnedInstance) return;
            var soldier = result.spawnedInstance.GetComponent<CharacterMaster>();
            if (!soldier) return;

            // Registering with the owner's deployable slot enforces the squad cap.
            var deployable = result.spawnedInstance.AddComponent<Deployable>();
            // A freshly added Deployable may carry no event, so one is created before the listener
            // is attached.
            deployable.onUndeploy = deployable.onUndeploy ?? new UnityEngine.Events.UnityEvent();
            // When the soldier is removed from the slot, TrueKill makes sure it dies rather than
            // lingering outside the cap.
            deployable.onUndeploy.AddListener(soldier.TrueKill);
            if (owner) owner.AddDeployable(deployable, Slot);

            // The fracture closes behind them.
            result.spawnedInstance.AddComponent<MasterSuicideOnTimer>().lifeTimer = Lifetime;

            var body = soldier.GetBody();
            // The rift effect is skipped if the body has not spawned or the effect asset is
            // missing; the final true transmits it to clients.
            if (body && KangVfx.RiftOpen)
                EffectManager.SpawnEffect(KangVfx.RiftOpen, new EffectData
                {
                    origin = body.footPosition,
                    rotation = Util.QuaternionSafeLookRotation(Vector3.up)
                }, true);
        }
    }

    /// <summary>Minimal cast — plays the gesture, then the summon happens on the server.</summary>
    public class LegionSummon : BaseSkillState
    {
        private const float BaseDuration = 0.5f;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed shortens the cast: at attack speed 2 the 0.5s base becomes 0.25s.
            duration = BaseDuration / attackSpeedStat;
            PlayAnimation("Gesture, Additive", "PrepWall", "PrepWall.playbackRate", duration);
            KangSfx.Play("Play_item_use_gateway_create", gameObject);

            // Only the server spawns; the authority client still plays the gesture and sound
            // locally.
            if (NetworkServer.active) Legion.SummonServer(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, and the change is synchronised from there.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            PlayAnimation("Gesture, Additive", "FireWall");
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>
    /// The 100%-damage / 60%-HP soldier, cloned from the Commando with a purple recolour,
    /// a ConquerorsLegion icon, its own rifle and its own AI.
    /// </summary>
    internal static class LegionSoldier
    {
        internal static GameObject Body;
        internal static GameObject Master;
        internal static CharacterSpawnCard Card;

        internal static void Build(CharacterBody kang)
        {
            // The clone is registered for networking (the true argument), which the spawned
            // soldiers need for replication.
            var bodyPrefab = PrefabAPI.InstantiateClone(
                Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab"), "KangLegionSoldierBody", true);

            var soldier = bodyPrefab.GetComponent<CharacterBody>();
            soldier.baseNameToken = "KANG_LEGION_SOLDIER_NAME";
            soldier.subtitleNameToken = "KANG_LEGION_SOLDIER_SUBTITLE";
            soldier.bodyColor = VariantsLook.Purple;
            soldier.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            // The soldier's health scales off Kang's own stats: a base of 110 would give 66 at
            // 0.6, and per-level health scales the same way.
            soldier.baseMaxHealth = kang.baseMaxHealth * Legion.HealthFraction;
            soldier.levelMaxHealth = kang.levelMaxHealth * Legion.HealthFraction;
            soldier.baseDamage = kang.baseDamage;
            soldier.levelDamage = kang.levelDamage;

            var icon = KangIcons.Get("ConquerorsLegion");
            if (icon) soldier.portraitIcon = icon.texture;

            // Skip the spawn state: the body machine starts directly in its main state.
            foreach (var esm in bodyPrefab.GetComponents<EntityStateMachine>())
                if (esm.customName == "Body") esm.initialStateType = esm.mainStateType;

            VariantsLook.RecolorBody(bodyPrefab, Load<SkinDef>("RoR2/Base/Commando/skinCommandoDefault.asset"),
                "skinKangLegionSoldier", "DEFAULT_SKIN");

            // Soldiers fire the quantum rifle; the AI holds the button.
            var rifle = (SteppedSkillDef)Kang.NewSkill("KangLegionRifle", "KANG_LEGION_SOLDIER_RIFLE", typeof(LegionRifle), "Weapon", null, ScriptableObject.CreateInstance<SteppedSkillDef>());
            rifle.stepCount = 2;
            rifle.baseRechargeInterval = 0f;
            rifle.mustKeyPress = false;
            rifle.interruptPriority = InterruptPriority.Any;
            Kang.SetFamily(bodyPrefab.GetComponent<SkillLocator>().primary, "KangLegionSoldierPrimaryFamily", rifle);

            Body = bodyPrefab;
            var master = PrefabAPI.InstantiateClone(
                Load<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab"), "KangLegionSoldierMaster", true);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            // DestroyImmediate removes the Commando drivers at once, so they cannot sit alongside
            // the drivers added next.
            foreach (var d in master.GetComponents<RoR2.CharacterAI.AISkillDriver>()) Object.DestroyImmediate(d);
            AddDrivers(master);
            Master = master;

            // Body and master are registered as content, alongside the card built below that
            // spawns them.
            ContentAddition.AddBody(Body);
            ContentAddition.AddMaster(Master);

            var card = ScriptableObject.CreateInstance<LegionSpawnCard>();
            card.name = "cscKangLegionSoldier";
            card.prefab = Master;
            card.sendOverNetwork = true;
            card.hullSize = HullClassification.Human;
            card.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
            card.requiredFlags = RoR2.Navigation.NodeFlags.None;
            card.forbiddenFlags = RoR2.Navigation.NodeFlags.NoCharacterSpawn;
            // A zero credit cost and occupyPosition false keep soldiers from spending director
            // credits or reserving the node they land on.
            card.directorCreditCost = 0;
            card.occupyPosition = false;
            Card = card;

            LanguageAPI.Add("KANG_LEGION_SOLDIER_NAME", "Legion Soldier");
            LanguageAPI.Add("KANG_LEGION_SOLDIER_SUBTITLE", "Army of the Conqueror");
        }

        /// <summary>
        /// Blocks until the addressable asset is loaded, so Build returns only with fully loaded
        /// prefabs.
        /// </summary>
        private static T Load<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        /// <summary>
        /// The AI tries the drivers in the order they are added and uses the first that fits.
        /// Example: with no enemy and the leader 30m away, LeashToLeader (needs 60m) and every
        /// enemy driver are skipped, so ReturnToLeader runs; at 10m WaitNearLeader runs.
        /// </summary>
        private static void AddDrivers(GameObject m)
        {
            var follow = Driver(m, "LeashToLeader", SkillSlot.None, RoR2.CharacterAI.AISkillDriver.TargetType.CurrentLeader,
                RoR2.CharacterAI.AISkillDriver.MovementType.ChaseMoveTarget, RoR2.CharacterAI.AISkillDriver.AimType.AtMoveTarget,
                minDistance: 60f, maxDistance: float.PositiveInfinity);
            follow.shouldSprint = true;
            // Once chosen, the leash driver is kept for 3 seconds so the soldier commits to
            // catching up.
            follow.driverUpdateTimerOverride = 3f;

            // Strafe while firing inside 35m, advance while firing out to 60m.
            var strafe = Driver(m, "RifleStrafe", SkillSlot.Primary, RoR2.CharacterAI.AISkillDriver.TargetType.CurrentEnemy,
                RoR2.CharacterAI.AISkillDriver.MovementType.StrafeMovetarget, RoR2.CharacterAI.AISkillDriver.AimType.AtCurrentEnemy,
                minDistance: 0f, maxDistance: 35f);
            var advance = Driver(m, "RifleAdvance", SkillSlot.Primary, RoR2.CharacterAI.AISkillDriver.TargetType.CurrentEnemy,
                RoR2.CharacterAI.AISkillDriver.MovementType.ChaseMoveTarget, RoR2.CharacterAI.AISkillDriver.AimType.AtCurrentEnemy,
                minDistance: 35f, maxDistance: 60f);
            // Both rifle drivers need line of sight and aim confirmation, and they hold the button
            // rather than tap it, so the rifle skill repeats.
            foreach (var d in new[] { strafe, advance })
            {
                d.selectionRequiresTargetLoS = true;
                d.activationRequiresAimConfirmation = true;
                d.buttonPressType = RoR2.CharacterAI.AISkillDriver.ButtonPressType.Hold;
            }

            // ChaseEnemy has no line-of-sight requirement, so whenever an enemy is targeted but
            // not visible, the soldier closes in instead of regrouping.
            var chase = Driver(m, "ChaseEnemy", SkillSlot.None, RoR2.CharacterAI.AISkillDriver.TargetType.CurrentEnemy,
                RoR2.CharacterAI.AISkillDriver.MovementType.ChaseMoveTarget, RoR2.CharacterAI.AISkillDriver.AimType.AtMoveTarget,
                minDistance: 0f, maxDistance: float.PositiveInfinity);
            chase.shouldSprint = true;

            // Reunion: leader out of range and none of the above wants to move.
            var regroup = Driver(m, "ReturnToLeader", SkillSlot.None, RoR2.CharacterAI.AISkillDriver.TargetType.CurrentLeader,
                RoR2.CharacterAI.AISkillDriver.MovementType.ChaseMoveTarget, RoR2.CharacterAI.AISkillDriver.AimType.AtMoveTarget,
                minDistance: 15f, maxDistance: float.PositiveInfinity);
            regroup.shouldSprint = true;

            // Standing near the leader.
            Driver(m, "WaitNearLeader", SkillSlot.None, RoR2.CharacterAI.AISkillDriver.TargetType.CurrentLeader,
                RoR2.CharacterAI.AISkillDriver.MovementType.Stop, RoR2.CharacterAI.AISkillDriver.AimType.AtCurrentLeader);
        }

        /// <summary>
        /// minDistance and maxDistance default to the full range, 0 to infinity.
        /// </summary>
        private static RoR2.CharacterAI.AISkillDriver Driver(GameObject m, string name, SkillSlot slot,
            RoR2.CharacterAI.AISkillDriver.TargetType target, RoR2.CharacterAI.AISkillDriver.MovementType move,
            RoR2.CharacterAI.AISkillDriver.AimType aim,
            float minDistance = 0f, float maxDistance = float.PositiveInfinity)
        {
            var d = m.AddComponent<RoR2.CharacterAI.AISkillDriver>();
            d.customName = name;
            d.skillSlot = slot;
            d.moveTargetType = target;
            d.movementType = move;
            d.aimType = aim;
            d.minDistance = minDistance;
            d.maxDistance = maxDistance;
            return d;
        }
    }

    /// <summary>Strips the ambient-level item so soldiers use the team level.</summary>
    internal class LegionSpawnCard : CharacterSpawnCard
    {
        /// <summary>
        /// This setup runs on the master before its body spawns, so the level source is settled
        /// first.
        /// </summary>
        protected override System.Action<CharacterMaster> GetPreSpawnSetupCallback() => UseTeamLevel;

        private static void UseTeamLevel(CharacterMaster spawned)
        {
            var inv = spawned ? spawned.inventory : null;
            var ambientLevel = RoR2Content.Items.UseAmbientLevel;
            if (!inv || !ambientLevel) return;
            // The whole permanent stack is removed in one call; a count of 0 leaves the inventory
            // untouched.
            int n = inv.GetItemCountPermanent(ambientLevel.itemIndex);
            if (n > 0) inv.RemoveItemPermanent(ambientLevel.itemIndex, n);
        }
    }

    /// <summary>Soldier rifle: alternating-muzzle shots, no charge/cancel mechanics.</summary>
    public class LegionRifle : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        private const float BaseDuration = 0.5f;
        private const float DamageCoefficient = 1f;
        private const float Force = 100f;
        private const float MaxSpread = 1.5f;
        private int step;
        private float duration;

        /// <summary>
        /// Set by SteppedSkillDef before OnEnter, so the muzzle choice below sees the current step.
        /// </summary>
        public void SetStep(int i) => step = i;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = BaseDuration / attackSpeedStat;

            var aim = GetAimRay();
            StartAimMode(aim, 2f);

            // Even steps fire from the left and odd from the right; with two steps this alternates
            // every shot.
            bool left = step % 2 == 0;
            string muzzle = left ? "MuzzleLeft" : "MuzzleRight";
            PlayAnimation(left ? "Gesture Additive, Left" : "Gesture Additive, Right",
                          left ? "FirePistol, Left" : "FirePistol, Right");
            KangSfx.Play("Play_lunar_wisp_attack1_shoot_bullet", gameObject, attackSpeedStat);

            if (KangVfx.MuzzleFlash)
                EffectManager.SimpleMuzzleFlash(KangVfx.MuzzleFlash, gameObject, muzzle, false);
            // Flash, animation and sound play on every machine, but only the authority fires the
            // bullet, so each shot deals damage once.
            if (!isAuthority) return;
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                minSpread = 0f,
                maxSpread = MaxSpread,
                damage = damageStat * DamageCoefficient,
                procCoefficient = 1f,
                force = Force,
                tracerEffectPrefab = KangVfx.Tracer,
                hitEffectPrefab = KangVfx.Impact,
                muzzleName = muzzle,
                isCrit = RollCrit(),
                radius = 0.1f,
                smartCollision = true,
                damageType = DamageSource.Primary
            }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // step is sent to other machines so they pick the same muzzle and animation as the
            // authority.
            writer.Write(step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // Reads back the single int written by OnSerialize, in the same order.
            step = reader.ReadInt32();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
