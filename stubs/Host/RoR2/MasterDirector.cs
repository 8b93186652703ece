// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls: spawn cards, placement, the director core and the combat directors.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public bool sendOverNetwork;
        public HullClassification hullSize;
        public Navigation.MapNodeGroup.GraphType nodeGraphType;
        public Navigation.NodeFlags requiredFlags;
        public Navigation.NodeFlags forbiddenFlags;
        public int directorCreditCost;
        public bool occupyPosition;

        protected virtual Action<CharacterMaster> GetPreSpawnSetupCallback() => null;

        public partial struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public Vector3 position;
            public Quaternion rotation;
            public bool success;
        }

        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            var result = Spawn(position, rotation, spawnRequest);
            result.spawnRequest = spawnRequest;
            result.position = position;
            result.rotation = rotation;
            result.success = result.spawnedInstance;
            spawnRequest?.onSpawnedServer?.Invoke(result);
            return result;
        }

        protected virtual SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            return new SpawnResult { spawnedInstance = prefab ? Instantiate(prefab, position, rotation) : null };
        }
    }

    public partial class CharacterSpawnCard : SpawnCard
    {
        protected override SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            var master = new MasterSummon
            {
                masterPrefab = prefab,
                position = position,
                rotation = rotation,
                summonerBodyObject = spawnRequest?.summonerBodyObject,
                teamIndexOverride = spawnRequest?.teamIndexOverride,
                ignoreTeamMemberLimit = spawnRequest != null && spawnRequest.ignoreTeamMemberLimit,
                preSpawnSetupCallback = GetPreSpawnSetupCallback(),
            }.Perform();
            return new SpawnResult { spawnedInstance = master ? master.gameObject : null };
        }
    }

    public partial class MasterCopySpawnCard : CharacterSpawnCard
    {
        public int[] srcItemStacks;
        public int[] srcRentalItemStacks;
        public float[] srcTempItemRawValues;
        public EquipmentIndex srcEquipment = EquipmentIndex.None;
        public Action<CharacterMaster> onPreSpawnSetup;

        protected static void CopyDataFromMaster(MasterCopySpawnCard card, CharacterMaster srcMaster, bool copyInventory, bool copyMaster)
        {
            if (!card || !srcMaster) return;
            if (copyMaster) card.prefab = srcMaster.gameObject;
            if (!copyInventory || !srcMaster.inventory) return;
            card.srcItemStacks = srcMaster.inventory.HostGetStacks();
            card.srcRentalItemStacks = new int[card.srcItemStacks.Length];
            card.srcTempItemRawValues = new float[card.srcItemStacks.Length];
            card.srcEquipment = srcMaster.inventory.currentEquipmentIndex;
        }

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (!itemDef || (int)itemDef.itemIndex < 0) return;
            int index = (int)itemDef.itemIndex;
            srcItemStacks = srcItemStacks ?? new int[0];
            if (srcItemStacks.Length <= index) Array.Resize(ref srcItemStacks, index + 1);
            srcItemStacks[index] += count;
        }

        protected override Action<CharacterMaster> GetPreSpawnSetupCallback() => master =>
        {
            var inventory = master ? master.inventory : null;
            if (inventory && srcItemStacks != null)
            {
                for (int i = 0; i < srcItemStacks.Length; i++)
                    if (srcItemStacks[i] > 0) inventory.GiveItem((ItemIndex)i, srcItemStacks[i]);
                if (srcEquipment != EquipmentIndex.None) inventory.SetEquipmentIndex(srcEquipment);
            }
            onPreSpawnSetup?.Invoke(master);
        };
    }

    public partial class InteractableSpawnCard : SpawnCard
    {
        public bool orientToFloor;
    }

    public partial class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, NearestNode, Random }

        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public Vector3 position;
        public Quaternion rotation;
        public float minDistance;
        public float maxDistance;
        public bool preventOverhead;

        public Vector3 targetPosition => spawnOnTarget ? spawnOnTarget.position : position;
    }

    public partial class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public partial class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard, Close, Far }

        static DirectorCore current;

        /// <summary>
        /// The core is created on first access and kept across scene loads, unlike the game, where
        /// the director core is a component of the run's scene and this property can be null when
        /// no such object is live.
        /// </summary>
        public static DirectorCore instance
        {
            get
            {
                if (!current)
                {
                    var go = new GameObject("DirectorCore");
                    DontDestroyOnLoad(go);
                    current = go.AddComponent<DirectorCore>();
                }
                return current;
            }
        }

        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            var card = directorSpawnRequest?.spawnCard;
            if (!card || !card.prefab) return null;
            var rule = directorSpawnRequest.placementRule ?? new DirectorPlacementRule();
            if (!HostPlace(rule, directorSpawnRequest.rng, out var position)) return null;
            var rotation = rule.rotation;
            if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f)
            {
                // Faces away from the target, as the director would turn a spawn around the node.
                var away = position - rule.targetPosition;
                away.y = 0f;
                rotation = away.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(away.normalized) : Quaternion.identity;
            }
            var result = card.DoSpawn(position, rotation, directorSpawnRequest);
            return result.success ? result.spawnedInstance : null;
        }

        /// <summary>A spot for the rule on the ground: the target itself, or a point at min..max from it.</summary>
        internal static bool HostPlace(DirectorPlacementRule rule, Xoroshiro128Plus rng, out Vector3 position)
        {
            var target = rule.targetPosition;
            switch (rule.placementMode)
            {
                case DirectorPlacementRule.PlacementMode.Direct:
                    position = target;
                    return true;
                // The spot is a downward raycast against the world layer under the target, not the
                // nearest node of the stage's node graph as in the game, so hullSize,
                // nodeGraphType and the node flags on the card have no effect on placement here.
                case DirectorPlacementRule.PlacementMode.NearestNode:
                    position = Ground(target, out _);
                    return true;
            }
            // Random mode picks a point at most 60 units from the target, not a random node
            // anywhere on the stage as the game does; with 8 misses the target's own position
            // comes back with false, and TrySpawnObject then spawns nothing.
            float min = rule.placementMode == DirectorPlacementRule.PlacementMode.Random ? 0f : Mathf.Max(0f, rule.minDistance);
            float max = rule.placementMode == DirectorPlacementRule.PlacementMode.Random ? 60f : Mathf.Max(min, rule.maxDistance);
            for (int attempt = 0; attempt < 8; attempt++)
            {
                float angle = Range(rng, 0f, 360f);
                float distance = Range(rng, min, max);
                var spot = target + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                position = Ground(spot, out var found);
                if (found) return true;
            }
            position = target;
            return false;
        }

        // The world layer (11): the ground plane and level geometry.
        const int HostWorldMask = 1 << HostHitGeometry.WorldLayer;

        static float Range(Xoroshiro128Plus rng, float min, float max) => rng != null ? rng.RangeFloat(min, max) : UnityEngine.Random.Range(min, max);

        static Vector3 Ground(Vector3 p, out bool found)
        {
            found = Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out var hit, 60f, HostWorldMask);
            return found ? hit.point : p;
        }
    }

    public partial class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public int minimumStageCompletions;
        public bool preventOverhead;
        public DirectorCore.MonsterSpawnDistance spawnDistance;

        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;

        public SpawnCard GetSpawnCard() => spawnCard;

        public bool IsAvailable() => spawnCard && (!Run.instance || Run.instance.stageClearCount >= minimumStageCompletions);
    }

    public partial class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        readonly List<ChoiceInfo> choices = new List<ChoiceInfo>();

        public int Count => choices.Count;
        public float totalWeight { get; private set; }

        public void AddChoice(T value, float weight)
        {
            choices.Add(new ChoiceInfo { value = value, weight = weight });
            totalWeight += weight;
        }

        public ChoiceInfo GetChoice(int i) => choices[i];

        public T Evaluate(float normalizedIndex)
        {
            if (choices.Count == 0) return default;
            float at = Mathf.Clamp01(normalizedIndex) * totalWeight;
            foreach (var c in choices)
            {
                if (at < c.weight) return c.value;
                at -= c.weight;
            }
            return choices[choices.Count - 1].value;
        }
    }

    public partial struct RangeFloat
    {
        public float min;
        public float max;
    }

    public partial class CombatDirector : MonoBehaviour
    {
        [Serializable] public partial class OnSpawnedServer : UnityEngine.Events.UnityEvent<GameObject> { }
        [Serializable] public partial class OnSpawnedWithDirectorServer : UnityEngine.Events.UnityEvent<GameObject, CombatDirector> { }

        public static float baseEliteCostMultiplier = 6f;

        public string customName;
        public RangeFloat[] moneyWaveIntervals = new RangeFloat[0];
        public OnSpawnedServer onSpawnedServer = new OnSpawnedServer();
        public OnSpawnedWithDirectorServer onSpawnedWithDirectorServer = new OnSpawnedWithDirectorServer();
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool shouldSpawnOneWave;
        public bool targetPlayers = true;
        public GameObject currentSpawnTarget;
        public bool skipSpawnIfTooCheap = true;
        public bool resetMonsterCardIfFailed = true;
        public int maximumNumberToSpawnBeforeSkipping = 6;
        public bool ignoreTeamSizeLimit;
        public bool increaseSpawnDistanceOnFailure;
        public bool fallBackToStageMonsterCards = true;
        public GameObject spawnEffectPrefab;
        public float monsterCredit;
        public float creditMultiplier = 1f;
        /// <summary>Spawned monsters are the stage's boss (the teleporter's director).</summary>
        public bool HostSpawnsBosses;

        DirectorCard currentMonsterCard;
        DirectorCard overrideCard;
        int spawnedThisWave;
        float spawnTimer;
        float distanceBonus;
        bool manualWave;

        /// <summary>The console's director_combat_disable switch.</summary>
        public static bool HostCombatDisabled
        {
            get
            {
                var cv = Console.instance.FindConVar("director_combat_disable");
                return cv != null && cv.GetString() == "1";
            }
        }

        public void StartManualMonsterWave(float credit, DirectorCard card, float spawnInterval)
        {
            monsterCredit = credit;
            currentMonsterCard = card;
            spawnedThisWave = 0;
            manualWave = true;
            spawnTimer = 0f;
            enabled = true;
        }

        public void OverrideNextBossCard(DirectorCard card, bool forcePrimaryMonster = false) => overrideCard = card;

        /// <summary>Spends the credit on one wave of the override card, or of a card from the stage.</summary>
        internal void HostSpawnBossWave(float credit)
        {
            var card = overrideCard ?? PickCard(credit);
            overrideCard = null;
            if (card == null) return;
            StartManualMonsterWave(Mathf.Max(credit, card.cost), card, 0f);
            shouldSpawnOneWave = true;
        }

        void FixedUpdate()
        {
            if (HostCombatDisabled) return;
            float dt = Time.fixedDeltaTime;
            if (!manualWave)
            {
                float coefficient = Run.instance ? Run.instance.difficultyCoefficient : 1f;
                monsterCredit += dt * creditMultiplier * 0.75f * (1f + 0.4f * coefficient);
            }
            spawnTimer -= dt;
            if (spawnTimer > 0f) return;

            if (currentMonsterCard == null) currentMonsterCard = PickCard(monsterCredit);
            var card = currentMonsterCard;
            bool spent = card == null || monsterCredit < card.cost || spawnedThisWave >= maximumNumberToSpawnBeforeSkipping;
            if (!spent)
            {
                spawnTimer = manualWave ? 0.1f : 0.5f;
                if (TrySpawn(card))
                {
                    monsterCredit -= card.cost;
                    spawnedThisWave++;
                }
                else if (increaseSpawnDistanceOnFailure) distanceBonus += 5f;
                else if (resetMonsterCardIfFailed) currentMonsterCard = null;
                return;
            }
            // A wave is over: a one-wave director stops; otherwise the next wave waits a while.
            spawnedThisWave = 0;
            currentMonsterCard = null;
            if (manualWave || shouldSpawnOneWave)
            {
                manualWave = false;
                if (shouldSpawnOneWave) { enabled = false; return; }
            }
            spawnTimer = UnityEngine.Random.Range(4.5f, 9f);
        }

        DirectorCard PickCard(float credit)
        {
            var info = ClassicStageInfo.instance;
            var selection = info ? info.monsterSelection : null;
            if (selection == null || selection.Count == 0) return null;
            var affordable = new WeightedSelection<DirectorCard>();
            for (int i = 0; i < selection.Count; i++)
            {
                var c = selection.GetChoice(i);
                if (c.value == null || !c.value.IsAvailable() || c.value.cost > credit) continue;
                if (HostSpawnsBosses != (info.HostIsChampion(c.value))) continue;
                affordable.AddChoice(c.value, c.weight);
            }
            return affordable.Count > 0 ? affordable.Evaluate(UnityEngine.Random.value) : null;
        }

        GameObject SpawnTarget()
        {
            if (currentSpawnTarget) return currentSpawnTarget;
            if (!targetPlayers) return gameObject;
            var players = new List<GameObject>();
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var body = pcmc ? pcmc.body : null;
                if (body) players.Add(body.gameObject);
            }
            return players.Count > 0 ? players[UnityEngine.Random.Range(0, players.Count)] : null;
        }

        bool TrySpawn(DirectorCard card)
        {
            var target = SpawnTarget();
            if (!target) return false;
            float min = 25f, max = 40f;
            if (card.spawnDistance == DirectorCore.MonsterSpawnDistance.Close) { min = 8f; max = 20f; }
            else if (card.spawnDistance == DirectorCore.MonsterSpawnDistance.Far) { min = 70f; max = 120f; }
            if (HostSpawnsBosses) { min = 10f; max = 30f; }
            var request = new DirectorSpawnRequest(card.GetSpawnCard(), new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                spawnOnTarget = target.transform,
                minDistance = min + distanceBonus,
                maxDistance = max + distanceBonus,
            }, null)
            {
                teamIndexOverride = teamIndex,
                ignoreTeamMemberLimit = ignoreTeamSizeLimit,
            };
            var spawned = DirectorCore.instance.TrySpawnObject(request);
            if (!spawned) return false;
            var master = spawned.GetComponent<CharacterMaster>();
            if (master && HostSpawnsBosses)
            {
                master.isBoss = true;
                var body = master.GetBody();
                if (body) body.isBoss = true;
            }
            onSpawnedServer?.Invoke(spawned);
            onSpawnedWithDirectorServer?.Invoke(spawned, this);
            return true;
        }
    }

    public static partial class CombatShrineUtils
    {
        public partial struct CreateReasonableDirectorCardSpawnListArgs
        {
            public float availableCredit;
            public int maximumNumberToSpawnBeforeSkipping;
            public int minimumToSpawn;
        }

        /// <summary>The stage's monster cards that can be bought at least minimumToSpawn times with the credit.</summary>
        public static WeightedSelection<DirectorCard> CreateReasonableDirectorCardSpawnList(CreateReasonableDirectorCardSpawnListArgs args)
        {
            var pool = new WeightedSelection<DirectorCard>();
            var info = ClassicStageInfo.instance;
            var selection = info ? info.monsterSelection : null;
            if (selection == null) return pool;
            for (int i = 0; i < selection.Count; i++)
            {
                var c = selection.GetChoice(i);
                var card = c.value;
                if (card == null || !card.IsAvailable() || card.cost <= 0) continue;
                if (card.cost * Mathf.Max(1, args.minimumToSpawn) > args.availableCredit) continue;
                pool.AddChoice(card, c.weight);
            }
            return pool;
        }
    }

    public partial class SceneDirector : MonoBehaviour
    {
        /// <summary>
        /// Start raises this event and places nothing itself, unlike the game's scene director,
        /// which spends interactable and monster credit on the stage before raising it.
        /// </summary>
        public static event Action<SceneDirector> onPostPopulateSceneServer;

        // The stage's objects (teleporter) are placed by the run before this starts.
        void Start() => onPostPopulateSceneServer?.Invoke(this);
    }

    public partial class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }

        public WeightedSelection<DirectorCard> monsterSelection = new WeightedSelection<DirectorCard>();
        readonly HashSet<DirectorCard> champions = new HashSet<DirectorCard>();

        void Awake() => instance = this;

        void OnDestroy() { if (instance == this) instance = null; }

        public bool HostIsChampion(DirectorCard card) => champions.Contains(card);

        public void HostAddMonster(DirectorCard card, bool champion)
        {
            if (card == null) return;
            monsterSelection.AddChoice(card, card.selectionWeight);
            if (champion) champions.Add(card);
        }

        /// <summary>The host's own monsters of every stage, then those that mods add for this scene.</summary>
        internal void HostBuildMonsterCards(string sceneName)
        {
            // The pool is rebuilt from three fixed masters plus the mods' cards for the scene,
            // unlike the game, where a stage's monster cards come from that stage's own card
            // categories; a master that MasterCatalog cannot find is skipped.
            monsterSelection = new WeightedSelection<DirectorCard>();
            champions.Clear();
            Add("LemurianMaster", 11, false);
            Add("WispMaster", 10, false);
            Add("GolemMaster", 40, false);
            foreach (var holder in R2API.DirectorAPI.HostCardsForScene(sceneName))
                HostAddMonster(holder.Card, holder.MonsterCategory == R2API.DirectorAPI.MonsterCategory.Champions);
        }

        void Add(string masterName, int cost, bool champion)
        {
            var prefab = MasterCatalog.FindMasterPrefab(masterName);
            if (!prefab) return;
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "csc" + masterName.Replace("Master", "");
            card.prefab = prefab;
            card.directorCreditCost = cost;
            HostAddMonster(new DirectorCard { spawnCard = card, selectionWeight = 1 }, champion);
        }
    }
}
