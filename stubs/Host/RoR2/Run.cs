// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls: the run, its stages, the teleporter and the interactables on a stage.

using System;
using System.Collections.Generic;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public ulong seed;
        public int stageClearCount;
        public bool isRunStopwatchPaused;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public float fixedTime;
        public float difficultyCoefficient = 1f;
        public Xoroshiro128Plus runRNG;
        public Xoroshiro128Plus stageRng;
        float runStopwatch;
        readonly List<GameObject> stageObjects = new List<GameObject>();

        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;

        public float GetRunStopwatch() => runStopwatch;

        void Awake()
        {
            instance = this;
            seed = (ulong)DateTime.UtcNow.Ticks;
        }

        // The run ends: its stage, the players' masters and bodies and the monsters go with it.
        void OnDestroy()
        {
            if (instance != this) return;
            instance = null;
            foreach (var old in stageObjects) if (old) Destroy(old);
            foreach (var master in new List<CharacterMaster>(CharacterMaster.readOnlyInstancesList))
            {
                if (!master) continue;
                var body = master.GetBodyObject();
                if (body) Destroy(body);
                Destroy(master.gameObject);
            }
            onRunDestroyGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (!isRunStopwatchPaused) runStopwatch += Time.fixedDeltaTime;
            // Players add a share, time adds 0.1012 per minute (the middle difficulty), stages multiply.
            float players = 1f + 0.3f * Mathf.Max(0, participatingPlayerCount - 1);
            // selectedDifficulty is never read, so every difficulty scales at this one rate; in
            // the game the time term depends on the chosen difficulty.
            difficultyCoefficient = (players + 0.1012f * runStopwatch / 60f) * Mathf.Pow(1.15f, stageClearCount);
        }

        /// <summary>Makes the run with one player master per network user, then its first stage.</summary>
        internal static Run HostLaunch(string sceneName)
        {
            var go = new GameObject("ClassicRun");
            DontDestroyOnLoad(go);
            var run = go.AddComponent<Run>();
            go.AddComponent<RunArtifactManager>();
            run.runRNG = new Xoroshiro128Plus(run.seed);
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                var masterObject = new GameObject("PlayerMaster");
                DontDestroyOnLoad(masterObject);
                var master = masterObject.AddComponent<CharacterMaster>();
                masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
                master.teamIndex = TeamIndex.Player;
                var survivor = user.GetSurvivorPreference();
                master.bodyPrefab = survivor && survivor.bodyPrefab ? survivor.bodyPrefab : BodyCatalog.FindBodyPrefab("CommandoBody");
                user.master = master;
            }
            onRunStartGlobal?.Invoke(run);
            run.HostStartStage(sceneName);
            return run;
        }

        public void AdvanceStage(string sceneName)
        {
            stageClearCount++;
            HostStartStage(sceneName);
        }

        /// <summary>Loads the stage scene and lays out its objects: stage, teleporter, directors, the players.</summary>
        void HostStartStage(string sceneName)
        {
            // The last stage's scene goes: its objects, its monsters and its interactables.
            foreach (var old in stageObjects) if (old) Destroy(old);
            stageObjects.Clear();
            foreach (var master in new List<CharacterMaster>(CharacterMaster.readOnlyInstancesList))
                if (master && master.teamIndex != TeamIndex.Player) master.TrueKill();
            foreach (var purchase in FindObjectsOfType<PurchaseInteraction>()) Destroy(purchase.gameObject);
            foreach (var droplet in FindObjectsOfType<PickupDropletController>()) Destroy(droplet.gameObject);
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var oldBody = pcmc.master ? pcmc.master.GetBodyObject() : null;
                if (oldBody) Destroy(oldBody);
            }
            UnityEngine.SceneManagement.SceneManager.HostSetActiveScene(sceneName);
            stageRng = new Xoroshiro128Plus(seed ^ (ulong)(stageClearCount + 1) * 0x9E3779B97F4A7C15UL);

            var stageObject = new GameObject("Stage");
            stageObjects.Add(stageObject);
            var stage = stageObject.AddComponent<Stage>();
            stage.sceneName = sceneName;
            stage.entryTime = runStopwatch;
            stageObject.AddComponent<ClassicStageInfo>().HostBuildMonsterCards(sceneName);

            var teleporter = new GameObject("Teleporter");
            stageObjects.Add(teleporter);
            teleporter.transform.position = new Vector3(0f, 0f, 60f);
            teleporter.AddComponent<TeleporterInteraction>();

            var director = new GameObject("Director");
            stageObjects.Add(director);
            director.AddComponent<SceneDirector>();
            director.AddComponent<CombatDirector>().customName = "Director";

            int i = 0;
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var master = pcmc.master;
                if (!master) continue;
                master.SpawnBody(new Vector3(2f * i++, 0f, 0f), Quaternion.identity);
                if (pcmc.networkUser && pcmc.networkUser.localUser != null) UI.HUD.HostCreate(master, pcmc.networkUser.localUser);
            }
        }
    }

    public partial class InfiniteTowerRun : Run { }

    public partial class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;

        public string sceneName;
        public float entryTime;

        void Awake() => instance = this;

        void Start() => onStageStartGlobal?.Invoke(this);

        void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class BossGroup : MonoBehaviour
    {
        public int bonusRewardCount;
    }

    public partial class TeleporterInteraction : NetworkBehaviour
    {
        public enum ActivationState { Idle, IdleToCharging, Charging, Charged, Finished }

        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public ActivationState activationState;
        public float chargeFraction;
        public float chargeDuration = 90f;
        public float holdoutRadius = 60f;
        public CombatDirector bossDirector;
        public BossGroup bossGroup;

        public bool isIdle => activationState == ActivationState.Idle;
        public bool isCharging => activationState == ActivationState.Charging;
        public bool isCharged => activationState >= ActivationState.Charged;

        void Awake()
        {
            instance = this;
            bossGroup = gameObject.AddComponent<BossGroup>();
            bossDirector = gameObject.AddComponent<CombatDirector>();
            bossDirector.customName = "Boss";
            bossDirector.HostSpawnsBosses = true;
            bossDirector.shouldSpawnOneWave = true;
            bossDirector.targetPlayers = false;
            bossDirector.enabled = false;
        }

        void OnDestroy() { if (instance == this) instance = null; }

        public void OnInteractionBegin(Interactor activator)
        {
            if (!isIdle) return;
            activationState = ActivationState.Charging;
            onTeleporterBeginChargingGlobal?.Invoke(this);
            float coefficient = Run.instance ? Run.instance.difficultyCoefficient : 1f;
            bossDirector.HostSpawnBossWave(600f * coefficient);
        }

        void FixedUpdate()
        {
            if (!isCharging) return;
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var body = pcmc ? pcmc.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if ((body.transform.position - transform.position).sqrMagnitude > holdoutRadius * holdoutRadius) continue;
                HostCharge(chargeFraction + Time.fixedDeltaTime / chargeDuration);
                break;
            }
        }

        /// <summary>Sets the charge; at 1 the teleporter is charged.</summary>
        public void HostCharge(float fraction)
        {
            if (isCharged) return;
            if (isIdle) activationState = ActivationState.Charging;
            chargeFraction = Mathf.Clamp01(fraction);
            if (chargeFraction < 1f) return;
            activationState = ActivationState.Charged;
            onTeleporterChargedGlobal?.Invoke(this);
        }
    }

    public partial class Interactor : NetworkBehaviour { }

    // Serializable, so a copied interactable gets its own event, as a copied Unity event does.
    [Serializable] public partial class PurchaseEvent : UnityEngine.Events.UnityEvent<Interactor> { }

    [Serializable] public partial class DetailedPurchaseEvent : UnityEngine.Events.UnityEvent<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> { }

    public partial class CostTypeDef
    {
        public partial class PayCostContext
        {
            public Interactor activator;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public PurchaseInteraction purchaseInteraction;
            public int cost;
        }

        public partial class PayCostResults { }
    }

    public partial class PurchaseInteraction : NetworkBehaviour
    {
        public string displayNameToken;
        public string contextToken;
        public CostTypeIndex costType;
        public int cost;
        public int solitudeCost;
        public bool automaticallyScaleCostWithDifficulty;
        public bool setUnavailableOnTeleporterActivated;
        public bool isShrine;
        public bool isGoldShrine;
        public bool saleStarCompatible;
        public string requiredUnlockable;
        public string[] purchaseStatNames;
        public bool available = true;
        public PurchaseEvent onPurchase = new PurchaseEvent();
        public DetailedPurchaseEvent onDetailedPurchaseServer = new DetailedPurchaseEvent();

        public void SetAvailable(bool newAvailable) => available = newAvailable;

        public void OnInteractionBegin(Interactor activator)
        {
            if (!available) return;
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var context = new CostTypeDef.PayCostContext
            {
                activator = activator,
                activatorBody = body,
                activatorMaster = body ? body.master : null,
                purchaseInteraction = this,
                cost = cost,
            };
            // Nothing is checked or paid here, so the purchase goes ahead whatever the cost and
            // cost type. The game's interaction first checks that the activator can afford the
            // cost, then takes it.
            onDetailedPurchaseServer?.Invoke(context, new CostTypeDef.PayCostResults());
            onPurchase?.Invoke(activator);
        }
    }

    public partial class ShrineRestackBehavior : NetworkBehaviour
    {
        public Transform symbolTransform;
    }

    public partial class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }

        public string gameModeName = "ClassicRun";

        void Awake() => instance = this;

        void OnDestroy() { if (instance == this) instance = null; }

        public void StartLaunch()
        {
            var scene = Console.instance.FindConVar("run_scene_override").GetString();
            // gameModeName is ignored: a classic Run is always launched, whatever game mode was
            // set.
            Run.HostLaunch(string.IsNullOrEmpty(scene) ? "golemplains" : scene);
            Destroy(gameObject);
        }
    }

    public partial class RunArtifactManager : NetworkBehaviour
    {
        public static RunArtifactManager instance { get; private set; }

        readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        void Awake() => instance = this;

        void OnDestroy() { if (instance == this) instance = null; }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && enabledArtifacts.Contains(artifactDef);

        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (!artifactDef || IsArtifactEnabled(artifactDef) == newEnabled) return;
            // No artifact enabled or disabled event is raised, unlike the game's manager, whose
            // static events let other code react to the change.
            if (newEnabled) enabledArtifacts.Add(artifactDef);
            else enabledArtifacts.Remove(artifactDef);
        }
    }

    public partial class ChatMessageBase
    {
        public virtual string ConstructChatString() => "";
    }

    public static partial class Chat
    {
        public partial class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                return Language.GetStringFormatted(baseToken, (object[])(paramTokens ?? new string[0]));
            }
        }

        public partial class SubjectFormatChatMessage : SimpleChatMessage
        {
            public CharacterBody subjectAsCharacterBody;

            public override string ConstructChatString()
            {
                var subject = subjectAsCharacterBody ? subjectAsCharacterBody.GetDisplayName() : "?";
                var args = new List<object> { subject };
                if (paramTokens != null) args.AddRange(paramTokens);
                return Language.GetStringFormatted(baseToken, args.ToArray());
            }
        }

        static readonly List<string> log = new List<string>();
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> readOnlyLog = log.AsReadOnly();

        public static void AddMessage(string message)
        {
            log.Add(message);
            Debug.Log("[Chat] " + message);
        }

        public static void SendBroadcastChat(ChatMessageBase message)
        {
            // The message is only logged on this machine, not sent to the clients as the game's
            // broadcast is.
            if (message != null) AddMessage(message.ConstructChatString());
        }
    }

    public partial class PickupDropletController : NetworkBehaviour
    {
        public static event Action<UniquePickup, Vector3> HostOnDropletLanded;

        public UniquePickup pickup;
        public Vector3 velocity;

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isTemporary)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            var droplet = go.AddComponent<PickupDropletController>();
            droplet.pickup = pickup;
            droplet.velocity = velocity;
        }

        void FixedUpdate()
        {
            velocity += Physics.gravity * Time.fixedDeltaTime;
            var next = transform.position + velocity * Time.fixedDeltaTime;
            if (next.y > 0f) { transform.position = next; return; }
            next.y = 0f;
            transform.position = next;
            // The item goes to the nearest living player.
            CharacterMaster nearest = null;
            float best = float.PositiveInfinity;
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var body = pcmc ? pcmc.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                float sqr = (body.transform.position - next).sqrMagnitude;
                if (sqr < best) { best = sqr; nearest = pcmc.master; }
            }
            // The item goes straight into the nearest living player's inventory and the droplet is
            // removed. In the game, a landing droplet leaves a pickup in the world that a player
            // has to collect.
            if (nearest && pickup.isValid) nearest.inventory.GiveItem(pickup.HostItemIndex, 1);
            Debug.Log($"[Host] pickup droplet {pickup.HostItemIndex} landed at {next}, given to {(nearest ? nearest.name : "nobody")}");
            HostOnDropletLanded?.Invoke(pickup, next);
            Destroy(gameObject);
        }
    }

    public interface ITeleportHandler
    {
        void OnTeleport(Vector3 oldPosition, Vector3 newPosition);
    }
}

namespace RoR2.ConVar
{
    public partial class BaseConVar
    {
        public readonly string name;
        string value;

        public BaseConVar(string name, string defaultValue) { this.name = name; value = defaultValue; }

        public void SetString(string newValue) => value = newValue;
        public string GetString() => value;
    }
}

namespace RoR2
{
    public partial class Console : MonoBehaviour
    {
        static Console current;
        readonly Dictionary<string, BaseConVar> convars = new Dictionary<string, BaseConVar>();

        public static Console instance
        {
            get
            {
                if (!current)
                {
                    var go = new GameObject("Console");
                    DontDestroyOnLoad(go);
                    current = go.AddComponent<Console>();
                    current.HostRegister();
                }
                return current;
            }
        }

        void HostRegister()
        {
            foreach (var (name, value) in new[] { ("run_scene_override", ""), ("stage1_pod", "1"), ("director_combat_disable", "0") })
                convars[name] = new BaseConVar(name, value);
        }

        public BaseConVar FindConVar(string name) => name != null && convars.TryGetValue(name, out var cv) ? cv : null;

        /// <summary>Runs ';'-separated commands: transition_command "...", gamemode, host, or "convar value".</summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return;
            cmd = cmd.Trim();
            if (cmd.StartsWith("transition_command"))
                cmd = cmd.Substring("transition_command".Length).Trim().Trim('"');
            // Only the gamemode and host commands and the three convars registered above are
            // known; any other command name is logged as unknown and does nothing.
            foreach (var part in cmd.Split(';'))
            {
                var words = part.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                var arg = words.Length > 1 ? words[1].Trim().Trim('"') : "";
                switch (words[0])
                {
                    case "gamemode": gameMode = arg; break;
                    case "host": HostLobby(); break;
                    default:
                        var cv = FindConVar(words[0]);
                        if (cv != null && words.Length > 1) cv.SetString(arg);
                        else Debug.LogWarning("[Console] unknown command " + words[0]);
                        break;
                }
            }
        }

        string gameMode = "ClassicRun";

        void HostLobby()
        {
            if (NetworkUser.readOnlyLocalPlayersList.Count == 0) NetworkUser.HostCreateLocal();
            if (PreGameController.instance) return;
            var go = new GameObject("PreGameController");
            DontDestroyOnLoad(go);
            go.AddComponent<PreGameController>().gameModeName = gameMode;
        }
    }

    public static partial class HostGame
    {
        /// <summary>Shows the title screen: the active scene becomes "title".</summary>
        public static void ShowTitle() => UnityEngine.SceneManagement.SceneManager.HostSetActiveScene("title");
    }
}
