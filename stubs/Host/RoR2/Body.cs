// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// CharacterBody: links to its parts, positions, flags and the body lists/events. Stats and buffs are in BodyStats.cs.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : UnityEngine.Networking.NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1u << 0, Mechanical = 1u << 1, Masterless = 1u << 2, ImmuneToGoo = 1u << 3,
            IgnoreItemUpdates = 1u << 4, Void = 1u << 5, ImmuneToExecutes = 1u << 6, SprintAnyDirection = 1u << 7,
            ResistantToAOE = 1u << 8, HasBackstabPassive = 1u << 9, HasBackstabImmunity = 1u << 10,
            OverheatImmune = 1u << 11, Ungrabbable = 1u << 12, ImmuneToVoidDeath = 1u << 13, ImmuneToLava = 1u << 14
        }

        public partial class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;
        public event Action<GenericSkill> onSkillActivatedAuthority;

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public HullClassification hullClassification;
        public bool isChampion;
        public float visionDistance = float.PositiveInfinity;
        public GameObject currentVehicle;
        public HurtBox mainHurtBox;
        public HurtBoxGroup hurtBoxGroup;
        public Transform aimOriginTransform;
        public Transform coreTransform;
        public bool isSprinting;
        public float aimTimer;

        GameObject _masterObject;
        CharacterMaster _master;

        public GameObject masterObject
        {
            get => _masterObject;
            set { _masterObject = value; _master = value ? value.GetComponent<CharacterMaster>() : null; statsDirty = true; }
        }

        public CharacterMaster master => _master ? _master : null;

        // The master helper links a spawned body to its master.
        public void HostLinkMaster(CharacterMaster newMaster)
        {
            masterObject = newMaster ? newMaster.gameObject : null;
            if (newMaster && !teamComponent) gameObject.AddComponent<TeamComponent>();
            if (newMaster && teamComponent) teamComponent.teamIndex = newMaster.teamIndex;
        }
        public Inventory inventory => master ? master.inventory : null;

        HealthComponent _healthComponent;
        TeamComponent _teamComponent;
        InputBankTest _inputBank;
        CharacterMotor _characterMotor;
        CharacterDirection _characterDirection;
        SkillLocator _skillLocator;
        ModelLocator _modelLocator;
        EquipmentSlot _equipmentSlot;

        // Found on first use, so parts added after the body still link.
        public HealthComponent healthComponent => _healthComponent ? _healthComponent : (_healthComponent = GetComponent<HealthComponent>());
        public TeamComponent teamComponent => _teamComponent ? _teamComponent : (_teamComponent = GetComponent<TeamComponent>());
        public InputBankTest inputBank => _inputBank ? _inputBank : (_inputBank = GetComponent<InputBankTest>());
        public CharacterMotor characterMotor => _characterMotor ? _characterMotor : (_characterMotor = GetComponent<CharacterMotor>());
        public CharacterDirection characterDirection => _characterDirection ? _characterDirection : (_characterDirection = GetComponent<CharacterDirection>());
        public SkillLocator skillLocator => _skillLocator ? _skillLocator : (_skillLocator = GetComponent<SkillLocator>());
        public ModelLocator modelLocator => _modelLocator ? _modelLocator : (_modelLocator = GetComponent<ModelLocator>());
        public EquipmentSlot equipmentSlot => _equipmentSlot ? _equipmentSlot : (_equipmentSlot = GetComponent<EquipmentSlot>());

        /// <summary>
        /// This is always true in this stub. In the game it depends on whether the local peer has
        /// authority over the body's network object.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        public bool isBoss { get; set; }
        public bool isElite => HostEliteBuffCount() > 0;
        public bool isFlying => !characterMotor || characterMotor.isFlying;

        public float radius => characterMotor ? characterMotor.HostRadius : 1f;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition
        {
            get
            {
                Vector3 p = transform.position;
                if (characterMotor) p.y -= characterMotor.HostHalfHeight;
                return p;
            }
        }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        public void Awake()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.HostFillToFull();
        }

        public void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        public void OnDisable()
        {
            instancesList.Remove(this);
        }

        public void Start()
        {
            RecalculateStats();
            if (healthComponent && !healthComponent.hostFilled) healthComponent.HostFillToFull();
            onBodyStartGlobal?.Invoke(this);
        }

        public void OnDestroy()
        {
            instancesList.Remove(this);
        }

        public void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (aimTimer > 0f) aimTimer = Mathf.Max(0f, aimTimer - dt);
            HostTickTimedBuffs(dt);
            if (statsDirty) RecalculateStats();
        }

        public void SetAimTimer(float duration) { aimTimer = duration; }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        /// <summary>
        /// This rolls against crit alone, with no luck from the master. The game instead rolls
        /// through its luck-aware roll helper with the body's master.
        /// </summary>
        public bool RollCrit() => crit > 0f && UnityEngine.Random.value * 100f < crit;

        // Inventory changes (master helper calls this): item behaviours and stats follow.
        public void HostOnInventoryChanged()
        {
            statsDirty = true;
            onBodyInventoryChangedGlobal?.Invoke(this);
        }

        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            T behavior = GetComponent<T>();
            if (stack > 0)
            {
                if (!behavior)
                {
                    behavior = gameObject.AddComponent<T>();
                    behavior.body = this;
                    behavior.stack = stack;
                    behavior.enabled = true;
                }
                else behavior.stack = stack;
                return behavior;
            }
            if (behavior) Destroy(behavior);
            return null;
        }

        public void TriggerJumpEventGlobally() { }
        // One process is every peer: the "owner's" teleport runs here at once.
        public void CallRpcTeleportWithLocalAuthority(TeleportHelper.TeleportBodyArgs args)
            => TeleportHelper.TeleportBody(args.body ? args.body : this, args.targetPosition, false);

    }
}
