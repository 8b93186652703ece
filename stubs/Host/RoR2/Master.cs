// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls: masters, their bodies, inventories, minion owners and deployables.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public UnityEvent onBodyDeath = new UnityEvent();
        /// <summary>The body it spawns is a boss (set by the teleporter's director).</summary>
        public bool isBoss;

        GameObject bodyInstanceObject;
        List<DeployableInfo> deployablesList;
        bool hadBody;
        bool bodyDied;
        bool trueKilled;
        float destroyTimer = -1f;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public bool hasBody => bodyInstanceObject;

        void Awake()
        {
            // Runtime state is never shared with the prefab this copy came from.
            onBodyDeath = new UnityEvent();
            deployablesList = null;
            bodyInstanceObject = null;
            if (!GetComponent<Inventory>()) gameObject.AddComponent<Inventory>();
            if (!GetComponent<MinionOwnership>()) gameObject.AddComponent<MinionOwnership>();
        }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }

        void OnDisable() => instancesList.Remove(this);

        void OnDestroy()
        {
            instancesList.Remove(this);
            if (deployablesList == null) return;
            // The owner's deployables go with it.
            foreach (var info in deployablesList.ToArray())
                if (info.deployable) HostUndeploy(info.deployable);
            deployablesList.Clear();
        }

        void FixedUpdate()
        {
            if (destroyTimer < 0f) return;
            destroyTimer -= Time.fixedDeltaTime;
            if (destroyTimer <= 0f) Destroy(gameObject);
        }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        public GameObject GetBodyObject() => bodyInstanceObject ? bodyInstanceObject : null;

        /// <summary>
        /// Extra-life items are never checked here: the master counts as out of lives as soon as
        /// its body has died, been destroyed or been true-killed, unlike the game, where a master
        /// that still holds an extra life is not out of lives.
        /// </summary>
        public bool IsDeadAndOutOfLivesServer() => trueKilled || bodyDied || (hadBody && !bodyInstanceObject);

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = Instantiate(bodyPrefab, position, rotation);
            bodyInstanceObject = go;
            hadBody = true;
            bodyDied = false;
            var body = go.GetComponent<CharacterBody>();
            // A master's body uses equipment and interactables.
            if (!go.GetComponent<EquipmentSlot>()) go.AddComponent<EquipmentSlot>();
            if (!go.GetComponent<Interactor>()) go.AddComponent<Interactor>();
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            if (body) body.HostLinkMaster(this);
            if (body && isBoss) body.isBoss = true;
            return body;
        }

        /// <summary>Called by the damage code when this master's body dies.</summary>
        public void HostOnBodyDeath(CharacterBody body)
        {
            if (!body || body.gameObject != bodyInstanceObject || bodyDied) return;
            bodyDied = true;
            onBodyDeath?.Invoke();
            // A player master stays for the run; any other master goes shortly after its body.
            if (!GetComponent<PlayerCharacterMasterController>() && destroyTimer < 0f) destroyTimer = 0.5f;
        }

        public void TrueKill()
        {
            if (trueKilled) return;
            trueKilled = true;
            var body = GetBody();
            if (body) HostOnBodyDeath(body);
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            if (!GetComponent<PlayerCharacterMasterController>()) Destroy(gameObject);
        }

        public ReadOnlyList<DeployableInfo> GetDeployables() => new ReadOnlyList<DeployableInfo>(deployablesList);

        public int GetDeployableCount(DeployableSlot slot)
        {
            if (deployablesList == null) return 0;
            int n = 0;
            foreach (var info in deployablesList) if (info.slot == slot) n++;
            return n;
        }

        public int GetDeployableSameSlotLimit(DeployableSlot slot)
        {
            switch (slot)
            {
                case DeployableSlot.EngiTurret: return 2;
                default: return R2API.DeployableAPI.HostGetMax(slot, this, 1);
            }
        }

        public void AddDeployable(Deployable deployable, DeployableSlot slot)
        {
            if (!deployable) return;
            deployablesList = deployablesList ?? new List<DeployableInfo>();
            deployable.ownerMaster = this;
            deployablesList.Add(new DeployableInfo { deployable = deployable, slot = slot });
            // Over the limit the oldest of that slot is undeployed.
            int limit = GetDeployableSameSlotLimit(slot);
            while (GetDeployableCount(slot) > limit)
            {
                var oldest = deployablesList.Find(i => i.slot == slot);
                RemoveDeployable(oldest.deployable);
                HostUndeploy(oldest.deployable);
            }
        }

        public void RemoveDeployable(Deployable deployable)
        {
            if (deployablesList == null) return;
            int i = deployablesList.FindIndex(d => d.deployable == (object)deployable);
            if (i < 0) return;
            deployablesList.RemoveAt(i);
            if (deployable) deployable.ownerMaster = null;
        }

        static void HostUndeploy(Deployable deployable)
        {
            if (!deployable) return;
            deployable.ownerMaster = null;
            if (deployable.onUndeploy != null) deployable.onUndeploy.Invoke();
            else Destroy(deployable.gameObject);
        }
    }

    public partial class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;
    }

    public partial struct DeployableInfo
    {
        public Deployable deployable;
        public DeployableSlot slot;
    }

    public partial class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
        public UnityEvent onUndeploy;

        void OnDestroy()
        {
            if (ownerMaster) ownerMaster.RemoveDeployable(this);
        }
    }

    public enum DeployableSlot { EngiTurret = 1 }

    public partial class Inventory : NetworkBehaviour
    {
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public bool equipmentDisabled;
        public event Action onInventoryChanged;

        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if ((int)itemIndex < 0 || count <= 0) return;
            permanent.TryGetValue(itemIndex, out var had);
            permanent[itemIndex] = had + count;
            if (had == 0) itemAcquisitionOrder.Add(itemIndex);
            HostChanged();
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (!permanent.TryGetValue(itemIndex, out var had) || count <= 0) return;
            int left = Math.Max(0, had - count);
            if (left == 0) { permanent.Remove(itemIndex); itemAcquisitionOrder.Remove(itemIndex); }
            else permanent[itemIndex] = left;
            HostChanged();
        }

        public int GetItemCountPermanent(ItemIndex itemIndex) => permanent.TryGetValue(itemIndex, out var n) ? n : 0;

        public int GetItemCountPermanent(ItemDef itemDef) => itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0;

        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex);

        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;

        public bool GetEquipmentDisabled() => equipmentDisabled;

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            if (currentEquipmentIndex == newEquipmentIndex) return;
            currentEquipmentIndex = newEquipmentIndex;
            HostChanged();
        }

        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
        {
            if (!other) return;
            foreach (var index in other.itemAcquisitionOrder.ToArray())
                if (filter == null || filter(index))
                    GiveItem(index, other.GetItemCountPermanent(index));
        }

        /// <summary>Permanent stacks as an array indexed by ItemIndex.</summary>
        public int[] HostGetStacks()
        {
            int size = 0;
            foreach (var index in permanent.Keys) size = Math.Max(size, (int)index + 1);
            var stacks = new int[size];
            foreach (var kv in permanent) stacks[(int)kv.Key] = kv.Value;
            return stacks;
        }

        void HostChanged()
        {
            onInventoryChanged?.Invoke();
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (body) body.HostOnInventoryChanged();
        }
    }

    public partial class EquipmentSlot : NetworkBehaviour
    {
        public float cooldownTimer;

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Inventory inventory { get { var b = characterBody; return b ? b.inventory : null; } }
        public EquipmentIndex equipmentIndex { get { var inv = inventory; return inv ? inv.currentEquipmentIndex : EquipmentIndex.None; } }

        void FixedUpdate()
        {
            if (cooldownTimer > 0f) cooldownTimer = Mathf.Max(0f, cooldownTimer - Time.fixedDeltaTime);
            var input = GetComponent<InputBankTest>();
            if (input && input.activateEquipment.justPressed) ExecuteIfReady();
        }

        public bool ExecuteIfReady()
        {
            if (cooldownTimer > 0f || equipmentIndex == EquipmentIndex.None) return false;
            if (inventory && inventory.GetEquipmentDisabled()) return false;
            var def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!def || !PerformEquipmentAction(def)) return false;
            cooldownTimer = def.cooldown;
            return true;
        }

        // The host's own equipment has no effect here; mods detour this method.
        private bool PerformEquipmentAction(EquipmentDef equipmentDef) => false;
    }

    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public bool ignoreTeamMemberLimit;
        public TeamIndex? teamIndexOverride;
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;
        public Action<CharacterMaster> preSpawnSetupCallback;

        /// <summary>
        /// ignoreTeamMemberLimit is stored but never read, so a summon is never refused for a full
        /// team, unlike the game, where Perform returns null when the team is at its member limit
        /// unless that flag is set.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return null;
            var summonerBody = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var summonerMaster = summonerBody ? summonerBody.master : null;
            var go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            else if (summonerMaster) master.teamIndex = summonerMaster.teamIndex;
            if (summonerMaster) master.minionOwnership.SetOwner(summonerMaster);
            if (inventoryToCopy) master.inventory.CopyItemsFrom(inventoryToCopy, inventoryItemCopyFilter);
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public partial class MasterSuicideOnTimer : MonoBehaviour
    {
        public float lifeTimer;
        public float timer;
        bool done;

        void FixedUpdate()
        {
            timer += Time.fixedDeltaTime;
            if (done || timer < lifeTimer) return;
            done = true;
            var master = GetComponent<CharacterMaster>();
            if (master) master.TrueKill();
        }
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        /// <summary>The local player's aim as the host sets it (zero keeps the body's current aim).</summary>
        public static Vector3 HostAim;

        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body { get { var m = master; return m ? m.GetBody() : null; } }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }

        void OnDisable() => instancesList.Remove(this);

        // Move and aim: WASD relative to the aim, the aim from HostAim.
        private void Update()
        {
            // The keys are read straight from UnityEngine.Input with fixed bindings, unlike the
            // game, which reads each local user's input through its own bound controls.
            var b = body;
            var input = b ? b.inputBank : null;
            if (!input) return;
            var aim = HostAim != Vector3.zero ? HostAim : input.aimDirection;
            if (aim == Vector3.zero) aim = b.transform.forward;
            input.aimDirection = aim.normalized;
            var forward = new Vector3(aim.x, 0f, aim.z);
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, forward);
            float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float y = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            input.moveVector = Vector3.ClampMagnitude(forward * y + right * x, 1f);
        }

        // Buttons: mouse 0/1, shift, R, space, ctrl, Q.
        private void FixedUpdate()
        {
            var b = body;
            var input = b ? b.inputBank : null;
            if (!input) return;
            input.skill1.PushState(Input.GetKey(KeyCode.Mouse0));
            input.skill2.PushState(Input.GetKey(KeyCode.Mouse1));
            input.skill3.PushState(Input.GetKey(KeyCode.LeftShift));
            input.skill4.PushState(Input.GetKey(KeyCode.R));
            input.jump.PushState(Input.GetKey(KeyCode.Space));
            input.sprint.PushState(Input.GetKey(KeyCode.LeftControl));
            input.activateEquipment.PushState(Input.GetKey(KeyCode.Q));
        }
    }

    public partial class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        static readonly List<NetworkUser> localPlayers = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList = localPlayers.AsReadOnly();

        public LocalUser localUser;
        public CharacterMaster master;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        SurvivorDef survivorPreference;

        void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
            if (localUser != null && !localPlayers.Contains(this)) localPlayers.Add(this);
        }

        void OnDisable() { instancesList.Remove(this); localPlayers.Remove(this); }

        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef)
        {
            survivorPreference = survivorDef;
            bodyIndexPreference = survivorDef && survivorDef.bodyPrefab ? BodyCatalog.FindBodyIndex(survivorDef.bodyPrefab) : BodyIndex.None;
        }

        public SurvivorDef GetSurvivorPreference() => survivorPreference;

        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        /// <summary>The local user of this process with its network user (made by the "host" command).</summary>
        internal static NetworkUser HostCreateLocal()
        {
            var go = new GameObject("NetworkUser");
            DontDestroyOnLoad(go);
            var user = go.AddComponent<NetworkUser>();
            user.localUser = LocalUserManager.HostAddLocalUser(user);
            if (!localPlayers.Contains(user)) localPlayers.Add(user);
            return user;
        }
    }

    public partial class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public bool isUIFocused;
        public CharacterBody cachedBody => currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null;
    }

    public static partial class LocalUserManager
    {
        static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;

        internal static LocalUser HostAddLocalUser(NetworkUser user)
        {
            var local = GetFirstLocalUser();
            if (local == null) { local = new LocalUser(); localUsersList.Add(local); }
            local.currentNetworkUser = user;
            return local;
        }
    }
}
