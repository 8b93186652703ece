// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// Host data: character bodies (with their model rig), displays, skins, masters, projectiles, the shrine.

using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Hologram;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static partial class HostData
    {
        /// <summary>
        /// Builds the bodies, models, displays, skins, masters, projectiles and shrine that
        /// HostData.Builders serves by key. BuildBody turns a BodySpec into a body with stats,
        /// state machines and four skills. It attaches a model from BuildModel, which hangs the
        /// shared Rig, two skinned renderers, one hurtbox and a default skin. BuildBody stores that
        /// skin in skins, so SkinOf loads the body first and then reads it back. BuildDisplay and
        /// BuildMaster also go through HostLoad for their body, so each body is built and cached
        /// once. Per-level stats are fixed shares of the base: a 110-health body gains 33 health
        /// per level, and a 12-damage body gains 2.4 damage.
        /// </summary>
        private sealed class BodySpec
        {
            public string key, name, token;
            public float health, regen, damage, speed, armor, jump = 15f;
            public int jumps = 1;
            public bool jet, flying, monster;
            public float height = 1.8f, radius = 0.5f;
        }

        private static readonly BodySpec[] BodySpecs =
        {
            new BodySpec { key = "RoR2/Base/Mage/MageBody.prefab", name = "MageBody", token = "MAGE_BODY_NAME", health = 110f, regen = 1f, damage = 12f, speed = 7f, jet = true },
            new BodySpec { key = "RoR2/Base/Commando/CommandoBody.prefab", name = "CommandoBody", token = "COMMANDO_BODY_NAME", health = 110f, regen = 1f, damage = 12f, speed = 7f },
            new BodySpec { key = "RoR2/Base/Engi/EngiBody.prefab", name = "EngiBody", token = "ENGI_BODY_NAME", health = 130f, regen = 1f, damage = 14f, speed = 7f },
            new BodySpec { key = "RoR2/Base/Captain/CaptainBody.prefab", name = "CaptainBody", token = "CAPTAIN_BODY_NAME", health = 110f, regen = 1f, damage = 12f, speed = 7f },
            new BodySpec { key = "RoR2/Base/Loader/LoaderBody.prefab", name = "LoaderBody", token = "LOADER_BODY_NAME", health = 160f, regen = 2.5f, damage = 12f, speed = 7f },
            new BodySpec { key = "RoR2/Base/Treebot/TreebotBody.prefab", name = "TreebotBody", token = "TREEBOT_BODY_NAME", health = 200f, regen = 1f, damage = 12f, speed = 7f },
            new BodySpec { key = "RoR2/DLC1/Railgunner/RailgunnerBody.prefab", name = "RailgunnerBody", token = "RAILGUNNER_BODY_NAME", health = 110f, regen = 1f, damage = 12f, speed = 7f },
            new BodySpec { key = "RoR2/DLC2/Seeker/SeekerBody.prefab", name = "SeekerBody", token = "SEEKER_BODY_NAME", health = 110f, regen = 1f, damage = 12f, speed = 7f },
            new BodySpec { key = "RoR2/DLC2/FalseSon/FalseSonBody.prefab", name = "FalseSonBody", token = "FALSESON_BODY_NAME", health = 200f, regen = 2.5f, damage = 12f, speed = 7f },
            new BodySpec { key = "RoR2/DLC2/Chef/ChefBody.prefab", name = "ChefBody", token = "CHEF_BODY_NAME", health = 180f, regen = 1f, damage = 12f, speed = 7f },
            new BodySpec { key = "RoR2/Base/Lemurian/LemurianBody.prefab", name = "LemurianBody", token = "LEMURIAN_BODY_NAME", health = 80f, regen = 0f, damage = 11f, speed = 6f, monster = true, armor = 0f },
            new BodySpec { key = "RoR2/Base/Wisp/WispBody.prefab", name = "WispBody", token = "WISP_BODY_NAME", health = 35f, regen = 0f, damage = 3.5f, speed = 7f, monster = true, flying = true, height = 1f, radius = 0.5f },
            new BodySpec { key = "RoR2/Base/Golem/GolemBody.prefab", name = "GolemBody", token = "GOLEM_BODY_NAME", health = 480f, regen = 0f, damage = 15f, speed = 6f, monster = true, armor = 20f, height = 4f, radius = 1f },
        };

        // The rig of the model: bone name, parent bone, local position, ChildLocator name (or null).
        private static readonly (string bone, string parent, Vector3 pos, string child)[] Rig =
        {
            ("ROOT", null, Vector3.zero, "Base"),
            ("base", "ROOT", new Vector3(0f, 0.95f, 0f), "Pelvis"),
            ("stomach", "base", new Vector3(0f, 0.15f, 0f), "Stomach"),
            ("chest", "stomach", new Vector3(0f, 0.2f, 0f), "Chest"),
            ("neck", "chest", new Vector3(0f, 0.2f, 0f), null),
            ("head", "neck", new Vector3(0f, 0.1f, 0f), "Head"),
            ("clavicle.l", "chest", new Vector3(-0.08f, 0.15f, 0f), "ClavicleL"),
            ("upper_arm.l", "clavicle.l", new Vector3(-0.12f, 0f, 0f), "UpperArmL"),
            ("lower_arm.l", "upper_arm.l", new Vector3(-0.25f, 0f, 0f), "LowerArmL"),
            ("hand.l", "lower_arm.l", new Vector3(-0.23f, 0f, 0f), "HandL"),
            ("clavicle.r", "chest", new Vector3(0.08f, 0.15f, 0f), "ClavicleR"),
            ("upper_arm.r", "clavicle.r", new Vector3(0.12f, 0f, 0f), "UpperArmR"),
            ("lower_arm.r", "upper_arm.r", new Vector3(0.25f, 0f, 0f), "LowerArmR"),
            ("hand.r", "lower_arm.r", new Vector3(0.23f, 0f, 0f), "HandR"),
            ("thigh.l", "base", new Vector3(-0.1f, -0.05f, 0f), "ThighL"),
            ("calf.l", "thigh.l", new Vector3(0f, -0.42f, 0f), "CalfL"),
            ("foot.l", "calf.l", new Vector3(0f, -0.4f, 0f), "FootL"),
            ("thigh.r", "base", new Vector3(0.1f, -0.05f, 0f), "ThighR"),
            ("calf.r", "thigh.r", new Vector3(0f, -0.42f, 0f), "CalfR"),
            ("foot.r", "calf.r", new Vector3(0f, -0.4f, 0f), "FootR"),
            ("MuzzleLeft", "hand.l", new Vector3(-0.1f, 0f, 0.05f), "MuzzleLeft"),
            ("MuzzleRight", "hand.r", new Vector3(0.1f, 0f, 0.05f), "MuzzleRight"),
            ("MuzzleBetween", "chest", new Vector3(0f, 0.1f, 0.5f), "MuzzleBetween"),
            ("JetOn", "chest", new Vector3(0f, 0.05f, -0.2f), "JetOn"),
        };

        private static readonly Dictionary<string, SkinDef> skins = new Dictionary<string, SkinDef>();

        private static SkinDef SkinOf(string bodyKey)
        {
            HostLoad(bodyKey, typeof(GameObject));
            return skins[bodyKey];
        }

        private static GameObject BuildBody(BodySpec s)
        {
            GameObject body = new GameObject(s.name);
            body.layer = s.monster ? LayerIndex.enemyBody.intVal : LayerIndex.playerBody.intVal;
            CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = s.radius;
            capsule.height = s.height;

            CharacterBody cb = body.AddComponent<CharacterBody>();
            cb.baseNameToken = s.token;
            cb.baseMaxHealth = s.health;
            // levelMaxHealth is 30% of base health, levelRegen 20% of base regen and levelDamage
            // 20% of base damage. For the Golem that gives 144 health and 3 damage per level.
            cb.levelMaxHealth = s.health * 0.3f;
            cb.baseRegen = s.regen;
            cb.levelRegen = s.regen * 0.2f;
            cb.baseDamage = s.damage;
            cb.levelDamage = s.damage * 0.2f;
            cb.baseMoveSpeed = s.speed;
            cb.baseAttackSpeed = 1f;
            cb.baseCrit = 1f;
            cb.baseArmor = s.armor;
            cb.baseJumpPower = s.jump;
            cb.baseJumpCount = s.jumps;
            cb.baseAcceleration = 80f;
            cb.sprintingSpeedMultiplier = 1.45f;
            // Only a body taller than 3 gets the Golem hull; in BodySpecs that is only the Golem,
            // at height 4.
            cb.hullClassification = s.height > 3f ? HullClassification.Golem : HullClassification.Human;
            GameObject aimOrigin = Child(body, "AimOrigin", new Vector3(0f, s.height * 0.3f, 0f));
            cb.aimOriginTransform = aimOrigin.transform;

            body.AddComponent<HealthComponent>();
            body.AddComponent<TeamComponent>();
            body.AddComponent<InputBankTest>();
            if (s.flying)
            {
                Rigidbody rb = body.AddComponent<Rigidbody>();
                rb.useGravity = false;
                body.AddComponent<RigidbodyMotor>();
            }
            else
            {
                body.AddComponent<KinematicCharacterMotor>();
                body.AddComponent<CharacterMotor>();
            }
            body.AddComponent<CharacterDirection>();
            body.AddComponent<CameraTargetParams>();
            body.AddComponent<GenericDisplayNameProvider>().displayToken = s.token;
            body.AddComponent<DeathRewards>();

            // State machines: Body walks, Weapon holds skills, Jet the Mage's hover.
            EntityStateMachine bodyMachine = Machine(body, "Body", s.jet ? typeof(EntityStates.Mage.MageCharacterMain) : typeof(GenericCharacterMain));
            // A monster arrives first: it cannot move or attack until its spawn is over.
            if (s.monster) bodyMachine.initialStateType = new SerializableEntityStateType(typeof(HostMonsterSpawnState));
            EntityStateMachine weapon = Machine(body, "Weapon", typeof(Idle));
            var machines = new List<EntityStateMachine> { bodyMachine, weapon };
            if (s.jet) machines.Add(Machine(body, "Jet", typeof(Idle)));
            body.AddComponent<NetworkStateMachine>().HostSetMachines(machines.ToArray());

            SetStateOnHurt hurt = body.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weapon };
            hurt.canBeFrozen = true;
            hurt.canBeStunned = true;
            hurt.canBeHitStunned = s.monster;

            CharacterDeathBehavior death = body.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.idleStateMachine = new[] { weapon };

            // Skills: one host family per slot, each with a plain skill def.
            SkillLocator locator = body.AddComponent<SkillLocator>();
            string prefix = s.name.Replace("Body", "");
            // A monster's attack comes every 2 s; a survivor's primary has no cooldown.
            locator.primary = Skill(body, prefix + "Primary", s.monster ? 2f : 0f, weapon.customName);
            locator.secondary = Skill(body, prefix + "Secondary", 5f, weapon.customName);
            locator.utility = Skill(body, prefix + "Utility", 8f, "Body");
            locator.special = Skill(body, prefix + "Special", 12f, weapon.customName);

            // Model.
            GameObject modelBase = Child(body, "ModelBase", new Vector3(0f, -s.height * 0.5f, 0f));
            GameObject model = BuildModel(s, modelBase, out SkinDef skin);
            model.GetComponent<CharacterModel>().body = cb;
            skins[s.key] = skin;
            ModelLocator ml = body.AddComponent<ModelLocator>();
            ml.modelBaseTransform = modelBase.transform;
            ml.modelTransform = model.transform;
            HurtBoxGroup group = model.GetComponent<HurtBoxGroup>();
            foreach (HurtBox hb in group.hurtBoxes) hb.healthComponent = body.GetComponent<HealthComponent>();
            return body;
        }

        private static EntityStateMachine Machine(GameObject body, string name, Type main)
        {
            EntityStateMachine m = body.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = new SerializableEntityStateType(main);
            m.mainStateType = new SerializableEntityStateType(main);
            return m;
        }

        private static readonly System.Reflection.FieldInfo familyField =
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        private static GenericSkill Skill(GameObject body, string name, float recharge, string machine)
        {
            SkillDef def = PlainSkill(name, recharge, machine);
            SkillFamily family = Named(ScriptableObject.CreateInstance<SkillFamily>(), name + "Family");
            // Each family holds a single variant, so no slot offers the alternative skills the
            // game's survivors can choose from.
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false) } };
            GenericSkill skill = body.AddComponent<GenericSkill>();
            skill.skillName = name;
            familyField.SetValue(skill, family);
            return skill;
        }

        // The model: renderers with blank materials, the rig with its ChildLocator names, a hurtbox
        // and a default skin.
        private static GameObject BuildModel(BodySpec s, GameObject parent, out SkinDef skin)
        {
            string mdl = "mdl" + s.name.Replace("Body", "");
            GameObject model = Child(parent, mdl, Vector3.zero);
            // The model is scaled to the body's height against a 1.8 base. The Golem's 4 gives
            // about 2.22, and the Wisp's 1 about 0.56.
            float scale = s.height / 1.8f;
            model.transform.localScale = new Vector3(scale, scale, scale);

            var bones = new Dictionary<string, Transform>();
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var (bone, parentBone, pos, child) in Rig)
            {
                GameObject go = Child(parentBone == null ? model : bones[parentBone].gameObject, bone, pos);
                bones[bone] = go.transform;
                if (child != null) pairs.Add(new ChildLocator.NameTransformPair { name = child, transform = go.transform });
            }
            // The jet is shown only while the body hovers (JetpackOn).
            bones["JetOn"].gameObject.SetActive(false);
            foreach (string side in new[] { "l", "r" })
            {
                Transform hand = bones["hand." + side];
                float dir = side == "l" ? -1f : 1f;
                Chain(hand, "thumb", new Vector3(dir * 0.03f, 0f, 0.04f));
                Chain(hand, "finger1", new Vector3(dir * 0.08f, 0f, 0.02f));
                Chain(hand, "finger2", new Vector3(dir * 0.08f, 0f, -0.01f));
            }
            ChildLocator locator = model.AddComponent<ChildLocator>();
            locator.transformPairs = pairs.ToArray();

            // Every body, survivor or monster, uses the Mage's material and octahedron meshes
            // here, not the game's own model and materials for that body.
            Material mat = (Material)HostLoad("RoR2/Base/Mage/matMage.mat", typeof(Material));
            string meshName = s.name.Replace("Body", "") + "Mesh";
            var boneArray = new List<Transform>(bones.Values).ToArray();
            SkinnedMeshRenderer main = Child(model, meshName, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            main.sharedMesh = Octahedron(meshName, 0.9f);
            main.bones = boneArray;
            main.rootBone = bones["ROOT"];
            main.sharedMaterial = mat;
            SkinnedMeshRenderer cape = Child(model, s.name.Replace("Body", "") + "CapeMesh", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            cape.sharedMesh = Octahedron(s.name.Replace("Body", "") + "CapeMesh", 0.5f);
            cape.bones = boneArray;
            cape.rootBone = bones["ROOT"];
            cape.sharedMaterial = mat;

            CharacterModel cm = model.AddComponent<CharacterModel>();
            cm.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = main, defaultMaterial = mat },
                new CharacterModel.RendererInfo { renderer = cape, defaultMaterial = mat },
            };
            cm.baseLightInfos = Array.Empty<CharacterModel.LightInfo>();

            // One hurtbox: a capsule over the whole body, on the precise-entity layer.
            GameObject hurtObject = Child(model, "MainHurtbox", new Vector3(0f, 0.9f, 0f));
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            CapsuleCollider hurtCollider = hurtObject.AddComponent<CapsuleCollider>();
            hurtCollider.radius = 0.5f;
            hurtCollider.height = 1.8f;
            HurtBox hurtBox = hurtObject.AddComponent<HurtBox>();
            hurtBox.isBullseye = true;
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            hurtBox.hurtBoxGroup = group;

            model.AddComponent<Animator>();

            SkinDefParams p = Named(ScriptableObject.CreateInstance<SkinDefParams>(), "skin" + s.name.Replace("Body", "") + "Default_params");
            p.rendererInfos = (CharacterModel.RendererInfo[])cm.baseRendererInfos.Clone();
            skin = Named(ScriptableObject.CreateInstance<SkinDef>(), "skin" + s.name.Replace("Body", "") + "Default");
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model;
            skin.skinDefParams = p;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }

        private static void Chain(Transform hand, string prefix, Vector3 step)
        {
            Transform parent = hand;
            for (int i = 1; i <= 2; i++)
            {
                GameObject bone = new GameObject(prefix + "." + i + (hand.name.EndsWith(".l") ? ".l" : ".r"));
                bone.transform.SetParent(parent, false);
                bone.transform.localPosition = step;
                parent = bone.transform;
            }
        }

        private static GameObject BuildDisplay(string name, string bodyKey)
        {
            GameObject bodyPrefab = (GameObject)HostLoad(bodyKey, typeof(GameObject));
            BodySpec spec = Array.Find(BodySpecs, x => x.key == bodyKey);
            GameObject display = new GameObject(name);
            BuildModel(spec, display, out _);
            display.AddComponent<CharacterSelectSurvivorPreviewDisplayController>().bodyPrefab = bodyPrefab;
            return display;
        }

        // A monster master: the body to spawn, an inventory, an AI that chases and uses the primary.
        private static GameObject BuildMaster(string name, string bodyKey, float attackRange)
        {
            GameObject master = new GameObject(name);
            CharacterMaster cm = master.AddComponent<CharacterMaster>();
            cm.bodyPrefab = (GameObject)HostLoad(bodyKey, typeof(GameObject));
            cm.teamIndex = TeamIndex.Monster;
            master.AddComponent<Inventory>();
            BaseAI ai = master.AddComponent<BaseAI>();
            ai.fullVision = true;
            // Only two drivers are added: shoot with the primary within attackRange, and chase
            // beyond it. Most of the game's monster masters carry more drivers than this.
            Driver(master, "Shoot", SkillSlot.Primary, 0f, attackRange, AISkillDriver.MovementType.StrafeMovetarget);
            Driver(master, "Chase", SkillSlot.None, attackRange, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget);
            return master;
        }

        private static void Driver(GameObject master, string name, SkillSlot slot, float min, float max, AISkillDriver.MovementType movement)
        {
            AISkillDriver d = master.AddComponent<AISkillDriver>();
            d.customName = name;
            d.skillSlot = slot;
            d.minDistance = min;
            d.maxDistance = max;
            d.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            d.movementType = movement;
            d.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            d.selectionRequiresTargetLoS = false;
            d.requireSkillReady = slot != SkillSlot.None;
        }

        private enum ProjectileKind { Pull, Homing, Explode, HomingExplode }

        // A projectile that flies straight at its speed, with what each kind needs on impact.
        private static GameObject BuildProjectile(string name, float radius, float speed, float lifetime, ProjectileKind kind)
        {
            GameObject p = new GameObject(name);
            p.layer = LayerIndex.projectile.intVal;
            Rigidbody rb = p.AddComponent<Rigidbody>();
            rb.useGravity = false;
            p.AddComponent<SphereCollider>().radius = radius;
            ProjectileController controller = p.AddComponent<ProjectileController>();
            p.AddComponent<ProjectileDamage>();
            ProjectileSimple simple = p.AddComponent<ProjectileSimple>();
            controller.procCoefficient = 1f;
            simple.desiredForwardSpeed = speed;
            simple.lifetime = lifetime;
            switch (kind)
            {
                case ProjectileKind.Pull:
                    RadialForce force = p.AddComponent<RadialForce>();
                    force.radius = 10f;
                    TetherVfxOrigin tether = p.AddComponent<TetherVfxOrigin>();
                    tether.tetherPrefab = BuildVisual(name + "Tether", true);
                    tether.tetherPrefab.HostIsPrefab = true;
                    break;
                case ProjectileKind.Homing:
                    p.AddComponent<ProjectileSingleTargetImpact>();
                    Homing(p);
                    break;
                case ProjectileKind.Explode:
                    Explosion(p, 3f, lifetime);
                    p.AddComponent<ProjectileProximityBeamController>();
                    break;
                case ProjectileKind.HomingExplode:
                    Explosion(p, 2f, lifetime);
                    Homing(p);
                    break;
            }
            return p;
        }

        private static void Homing(GameObject p)
        {
            p.AddComponent<ProjectileTargetComponent>();
            p.AddComponent<ProjectileDirectionalTargetFinder>();
            p.AddComponent<ProjectileSteerTowardTarget>();
        }

        private static void Explosion(GameObject p, float radius, float lifetime)
        {
            ProjectileImpactExplosion e = p.AddComponent<ProjectileImpactExplosion>();
            e.blastRadius = radius;
            e.blastDamageCoefficient = 1f;
            e.blastProcCoefficient = 1f;
            e.lifetime = lifetime;
            e.destroyOnEnemy = true;
            e.destroyOnWorld = true;
            e.impactOnWorld = true;
        }

        // The Shrine of Order: a purchasable shrine with its restack behaviour, symbol and hologram.
        private static GameObject BuildShrineRestack()
        {
            GameObject shrine = BuildMeshObject("ShrineRestack", 1.5f);
            shrine.AddComponent<BoxCollider>();
            PurchaseInteraction purchase = shrine.AddComponent<PurchaseInteraction>();
            purchase.displayNameToken = "SHRINE_RESTACK_NAME";
            purchase.contextToken = "SHRINE_RESTACK_CONTEXT";
            purchase.costType = CostTypeIndex.LunarCoin;
            purchase.cost = 1;
            purchase.available = true;
            purchase.isShrine = true;
            ShrineRestackBehavior restack = shrine.AddComponent<ShrineRestackBehavior>();
            GameObject symbol = Child(shrine, "Symbol", new Vector3(0f, 4f, 0f));
            symbol.AddComponent<MeshFilter>().sharedMesh = Octahedron("ShrineSymbol", 0.5f);
            symbol.AddComponent<MeshRenderer>().sharedMaterial = BuildMaterial("matShrineSymbol", true);
            restack.symbolTransform = symbol.transform;
            Child(shrine, "Hologram", new Vector3(0f, 2f, 0f)).AddComponent<HologramProjector>();
            shrine.AddComponent<GenericDisplayNameProvider>().displayToken = "SHRINE_RESTACK_NAME";
            return shrine;
        }
    }
}
