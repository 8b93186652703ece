/*
 * Adds a run artifact that, on the server, places a free shrine beside a charged Teleporter and,
 * when that shrine is used, arms the next stage as a deeper variant that spawns extra monster
 * waves. Four global hooks drive the flow. The Teleporter charge hook spawns the shrine, and its
 * purchase raises pendingDepth. The next scene's population moves pendingDepth into depth and
 * binds it to the new Stage. The fixed-update hook counts down timers and runs one wave at a time
 * through a short-lived CombatDirector, dropping rolled items when a wave is cleared. All static
 * fields are shared run state, reset at run start or when the populate or charge hook sees a
 * different Run.instance.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace KangMod
{
    /* ================================================================= *
     *  Artifact of the Sacred Timeline.
     *
     *  When a Teleporter is charged, a Nexus Branch Point shrine appears
     *  nearby. Activating it does not move you anywhere yet: it makes
     *  the NEXT stage a Variant, one depth deeper than the current one
     *  (up to MaxDepth). In a Variant, Incursions (waves of enemies)
     *  breach the branch, each repelled wave drops items, and the
     *  Teleporter boss yields bonus rewards. One branch point is offered
     *  per stage.
     *
     *  The Branch Point is a clone of the Shrine of Order with its
     *  holograms and restack behaviour removed; a CombatDirector spawns
     *  the waves, and vanilla item tier droptables supply the rewards.
     *
     *  Run state is validated against Run.instance on every hook, so a
     *  run that was not seen starting still gets a fresh state.
     * ================================================================= */
    public static class RunModsSacredTimeline
    {
        // ---------- tuning ---------------------------------------------

        private const int MaxDepth = 3;                              // nested branches per timeline
        /// <summary>
        /// Used both as the spawn-list size limit and as the wave director's cap before skipping,
        /// so a single wave never asks for more than six spawns.
        /// </summary>
        private const int MaxPerWave = 6;                            // Incursion spawn cap
        /// <summary>
        /// Seconds of fixed time, counted down only while the run stopwatch is running, before the
        /// first wave of a variant stage.
        /// </summary>
        private const float FirstWaveDelay = 45f;                    // after the branch scene populates
        private const float WaveInterval = 70f;
        /// <summary>
        /// Wait after a wave could not start or produced no monsters; each such case also adds one
        /// to failedWaves.
        /// </summary>
        private const float WaveRetryDelay = 12f;
        /// <summary>
        /// Once failedWaves reaches this, OnFixedUpdate stops starting waves until the next stage
        /// resets the count.
        /// </summary>
        private const int MaxFailedWaves = 3;                        // stop retrying per stage
        /// <summary>
        /// After this many seconds a wave stops counting as spawning even if its director is still
        /// enabled, and the director is destroyed.
        /// </summary>
        private const float WaveSpawnTimeout = 20f;
        /// <summary>
        /// A wave still alive after this many seconds is dropped from tracking without rewards; its
        /// monsters stay in the world.
        /// </summary>
        private const float WaveAbandonTime = 240f;
        /// <summary>
        /// Base credit per wave before difficulty, depth and wave-number scaling in TryStartWave.
        /// </summary>
        private const float WaveBaseCredit = 100f;

        /// <summary>
        /// Used to recolor the shrine symbol and as the color of the activation effect.
        /// </summary>
        private static readonly Color BranchTint = new Color(0.72f, 0.42f, 1f);

        /* ---------- loot tiers ----------------------------------------
         * Tier odds for each reward of a repelled wave, by variant
         * depth: Common, Uncommon, Legendary. */
        private static readonly float[][] TierWeights =
        {
            new float[] { 0.7f, 0.27f, 0.03f },                      // depth 1
            new float[] { 0.5f, 0.42f, 0.08f },                      // depth 2
            new float[] { 0.35f, 0.5f, 0.15f },                      // depth 3
        };
        /// <summary>
        /// Indexed like the TierWeights columns: 0 Common, 1 Uncommon, 2 Legendary; loaded in Init,
        /// and a slot left null is skipped by RollPickup.
        /// </summary>
        private static readonly PickupDropTable[] tierTables = new PickupDropTable[3];

        // ---------- state ----------------------------------------------

        public static ArtifactDef Artifact { get; private set; }
        /// <summary>
        /// False until Init has created the artifact and while no RunArtifactManager exists, so
        /// every hook can test it safely outside a run.
        /// </summary>
        public static bool IsEnabled => Artifact && RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(Artifact);

        /// <summary>
        /// Stays null if CreateBranchPoint bails out, which makes OnTeleporterCharged do nothing.
        /// </summary>
        private static InteractableSpawnCard branchPointCard;
        private static GameObject shrineUseEffect, waveSpawnEffect;

        /// <summary>
        /// Compared with Run.instance by EnsureRun; a mismatch wipes all state below.
        /// </summary>
        private static Run trackedRun;                               // Run.instance currently being timelined
        /// <summary>
        /// Only raised by a purchase and only cleared by a populate that finds a Teleporter, so a
        /// scene without one carries the armed depth forward.
        /// </summary>
        private static int pendingDepth;                             // armed by activation, consumed next scene
        private static int lastStageDepth;                           // last populated scene's depth, to detect the prune
        /// <summary>
        /// Ties depth to one Stage object, so IsVariantStage turns false on any later stage even
        /// before depth is overwritten.
        /// </summary>
        private static Stage timelineStage;                          // stage instance the variant is bound to
        private static int depth;                                    // 0 = normal timeline
        /// <summary>
        /// Set before the spawn attempt, so a stage whose placement fails has still used its single
        /// offer.
        /// </summary>
        private static Stage branchPointStage;                       // one offer per stage visit

        /// <summary>
        /// Cached per stage and cleared at each populate; StageRng rebuilds it on demand.
        /// </summary>
        private static Xoroshiro128Plus rng;

        private static float waveTimer;
        /// <summary>
        /// wavesStarted counts toward the 2 + depth wave budget of a variant stage; failedWaves
        /// counts starts that were refused or produced nothing.
        /// </summary>
        private static int wavesStarted, failedWaves;
        /// <summary>
        /// Tracks the single active wave: its director object, the player it was called around, and
        /// every monster master the director reported spawning.
        /// </summary>
        private sealed class Incursion
        {
            public GameObject root;
            public CombatDirector director;
            public CharacterBody target;                             // where the wave is called around
            /// <summary>
            /// Seconds since the wave started, advanced in UpdateWave.
            /// </summary>
            public float age;
            public bool spawningDone;
            /// <summary>
            /// Set once any living member has a body; lastPosition then holds the last such body's
            /// core position and becomes the drop origin.
            /// </summary>
            public bool hasLastPosition;
            public Vector3 lastPosition;
            public readonly List<CharacterMaster> members = new List<CharacterMaster>();
        }

        /// <summary>
        /// At most one wave exists at a time; OnFixedUpdate only counts down to the next wave while
        /// this is null.
        /// </summary>
        private static Incursion activeWave;

        /// <summary>
        /// Objects to remove with NetworkServer.Destroy once Time.fixedTime reaches the paired
        /// time, processed in OnFixedUpdate.
        /// </summary>
        private static readonly List<(GameObject obj, float at)> pendingDestroy = new List<(GameObject, float)>();
        private const float BranchPointLingerSeconds = 1.2f;

        /// <summary>
        /// True only when a depth was consumed at this stage's populate and the current Stage is
        /// still that same one.
        /// </summary>
        private static bool IsVariantStage => depth > 0 && timelineStage && timelineStage == Stage.instance;

        // ---------- setup ----------------------------------------------

        internal static void Init()
        {
            // Tokens are registered first so the names assigned below resolve when shown.
            AddTokens();

            Artifact = ScriptableObject.CreateInstance<ArtifactDef>();
            Artifact.cachedName = "KangArtifactSacredTimeline";
            Artifact.nameToken = "KANG_ARTIFACT_SACREDTIMELINE_NAME";
            Artifact.descriptionToken = "KANG_ARTIFACT_SACREDTIMELINE_DESC";
            Artifact.smallIconSelectedSprite = RunMods.Icon("ArtifactSacredTimeline");
            Artifact.smallIconDeselectedSprite = RunMods.Icon("ArtifactSacredTimelineOff");
            // A rejection is only logged; the rest of setup and the hooks still go ahead.
            if (!R2API.ContentAddition.AddArtifactDef(Artifact))
                RunMods.Log.LogError("[SacredTimeline] ContentAddition rejected the ArtifactDef");

            // Loaded synchronously with WaitForCompletion, so Init blocks until each asset is
            // ready; a missing effect is skipped at use.
            shrineUseEffect = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Common/VFX/ShrineUseEffect.prefab").WaitForCompletion();
            waveSpawnEffect = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/ShrineCombat/CombatShrineSpawnEffect.prefab").WaitForCompletion();
            // Vanilla white, green and red item droptables, placed in the order TierWeights uses.
            tierTables[0] = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<PickupDropTable>(
                "RoR2/Base/Common/dtTier1Item.asset").WaitForCompletion();
            tierTables[1] = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<PickupDropTable>(
                "RoR2/Base/Common/dtTier2Item.asset").WaitForCompletion();
            tierTables[2] = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<PickupDropTable>(
                "RoR2/Base/Common/dtTier3Item.asset").WaitForCompletion();

            CreateBranchPoint();

            // Every handler below returns at once when NetworkServer is not active, so clients
            // keep no timeline state.
            Run.onRunStartGlobal += OnRunStart;
            SceneDirector.onPostPopulateSceneServer += OnPostPopulateSceneServer;
            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
            RoR2Application.onFixedUpdate += OnFixedUpdate;
        }

        /// <summary>
        /// Builds the branch point prefab and spawn card once; on either failure path it logs and
        /// returns, leaving branchPointCard null so no shrine is ever offered.
        /// </summary>
        private static void CreateBranchPoint()
        {
            var shrine = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/ShrineRestack/ShrineRestack.prefab").WaitForCompletion();
            if (!shrine)
            {
                RunMods.Log.LogError("[SacredTimeline] Shrine of Order prefab not found; Branch Points disabled");
                return;
            }

            // Clone of the Shrine of Order: its restack behaviour and holograms
            // are removed, and the purchase is relabeled and made free.
            var go = R2API.PrefabAPI.InstantiateClone(shrine, "KangNexusBranchPoint", true);

            var restack = go.GetComponent<ShrineRestackBehavior>();
            // The symbol reference is read before the restack component is destroyed, since it is
            // only reachable through that component.
            Transform symbol = restack ? restack.symbolTransform : null;
            // DestroyImmediate is used because this is a prefab clone with no frame loop to run a
            // deferred Destroy.
            if (restack) Object.DestroyImmediate(restack);

            foreach (var holo in go.GetComponentsInChildren<RoR2.Hologram.HologramProjector>(true))
                Object.DestroyImmediate(holo);

            var purchase = go.GetComponent<PurchaseInteraction>();
            if (!purchase)
            {
                RunMods.Log.LogError("[SacredTimeline] cloned shrine has no PurchaseInteraction; Branch Points disabled");
                return;
            }
            purchase.displayNameToken = "KANG_SACRED_BRANCH_NAME";
            purchase.contextToken = "KANG_SACRED_BRANCH_CONTEXT";
            purchase.costType = CostTypeIndex.None;
            purchase.cost = 0;
            purchase.solitudeCost = 0;
            purchase.automaticallyScaleCostWithDifficulty = false;
            purchase.setUnavailableOnTeleporterActivated = false;
            purchase.isShrine = false;
            purchase.isGoldShrine = false;
            purchase.saleStarCompatible = false;
            purchase.requiredUnlockable = "";
            purchase.purchaseStatNames = Array.Empty<string>();
            purchase.available = true;
            // Fresh empty events drop any listeners copied from the source shrine;
            // OnTeleporterCharged adds its own listener to each spawned copy.
            purchase.onPurchase = new PurchaseEvent();
            purchase.onDetailedPurchaseServer = new DetailedPurchaseEvent();

            // Child display-name providers are renamed too, so every hover text shows the branch
            // point name.
            foreach (var name in go.GetComponentsInChildren<GenericDisplayNameProvider>(true))
                name.displayToken = "KANG_SACRED_BRANCH_NAME";

            if (symbol) TintSymbol(symbol);

            branchPointCard = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            branchPointCard.name = "iscKangNexusBranchPoint";
            branchPointCard.prefab = go;
            branchPointCard.sendOverNetwork = true;
            branchPointCard.hullSize = HullClassification.Golem;
            branchPointCard.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
            branchPointCard.requiredFlags = RoR2.Navigation.NodeFlags.None;
            branchPointCard.forbiddenFlags = RoR2.Navigation.NodeFlags.NoShrineSpawn;
            // Zero cost and no required node flags let the spawn go through as long as a ground
            // node free of the NoShrineSpawn flag fits a Golem-size hull.
            branchPointCard.directorCreditCost = 0;
            branchPointCard.occupyPosition = true;
            branchPointCard.orientToFloor = true;

            RunMods.Log.LogInfo($"[SacredTimeline] Branch Point prefab ready (symbol tinted: {(bool)symbol}). {DescribeHierarchy(go.transform)}");
        }

        /// <summary>
        /// Each renderer gets its own copy of its material, so the source shrine's shared material
        /// stays untouched; _TintColor is preferred over _Color, and a material with neither is
        /// still swapped for an untinted copy.
        /// </summary>
        private static void TintSymbol(Transform symbol)
        {
            foreach (var r in symbol.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.sharedMaterial) continue;
                var m = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + " (KangBranch)" };
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", BranchTint);
                else if (m.HasProperty("_Color")) m.SetColor("_Color", BranchTint);
                r.sharedMaterial = m;
            }
        }

        /// <summary>
        /// Lists only the root's own components and direct child names, for the setup log line.
        /// </summary>
        private static string DescribeHierarchy(Transform root)
        {
            var sb = new System.Text.StringBuilder("Components:");
            foreach (var c in root.GetComponents<Component>()) sb.Append(' ').Append(c ? c.GetType().Name : "null");
            sb.Append(" | Children:");
            for (int i = 0; i < root.childCount; i++) sb.Append(' ').Append(root.GetChild(i).name);
            return sb.ToString();
        }

        // ---------- run / stage lifecycle ------------------------------

        private static void OnRunStart(Run run)
        {
            if (!NetworkServer.active) return;
            ResetRunState(run);
        }

        // Validate against the actual run instead of relying on the run start hook alone.
        private static void EnsureRun()
        {
            // Also covers the case of no run, where Run.instance is null and a tracked run from
            // before is cleared.
            if (trackedRun != Run.instance) ResetRunState(Run.instance);
        }

        /// <summary>
        /// Clears every per-run field and destroys any active wave director; spawned monsters are
        /// left alone.
        /// </summary>
        private static void ResetRunState(Run run)
        {
            trackedRun = run;
            lastStageDepth = pendingDepth = depth = 0;
            branchPointStage = null;
            timelineStage = null;
            rng = null;
            CleanupWave();
            pendingDestroy.Clear();
        }

        /// <summary>
        /// Seed is the run seed XORed with (stageClearCount + 1) times the constant, since
        /// multiplication binds tighter than ^; with no run it returns a new generator seeded with
        /// zero that is not cached.
        /// </summary>
        private static Xoroshiro128Plus StageRng()
        {
            if (rng == null && RoR2.Run.instance)
                rng = new Xoroshiro128Plus(RoR2.Run.instance.seed ^ ((ulong)RoR2.Run.instance.stageClearCount + 1UL) * 11400714819323198485UL);
            return rng ?? new Xoroshiro128Plus(0UL);
        }

        private static void OnPostPopulateSceneServer(SceneDirector director)
        {
            // Order matters: the run check must run before IsEnabled and the Teleporter test, or a
            // stale run's pendingDepth could be consumed by a new run.
            if (!NetworkServer.active || !RoR2.Run.instance) return;
            EnsureRun();
            if (!IsEnabled) return;
            var tp = TeleporterInteraction.instance;
            if (!tp) return;

            // New stage: consume the armed branch, bind the loop to this stage.
            rng = null;
            // A wave from the previous stage is discarded before the new stage binds, so it cannot
            // carry over into this one.
            CleanupWave();
            timelineStage = RoR2.Stage.instance;
            // Example: a shrine used on a normal stage armed 1, so this stage has depth 1, allows
            // 2 + 1 = 3 waves and gives the boss 1 extra reward.
            depth = pendingDepth;
            pendingDepth = 0;

            waveTimer = FirstWaveDelay;
            wavesStarted = failedWaves = 0;

            if (depth > 0)
            {
                // Deeper variants give the Teleporter boss more bonus rewards.
                var bg = tp.bossGroup;
                // Added on top of whatever bonus count the boss group already has.
                if (bg) bg.bonusRewardCount += depth;
                RunMods.Broadcast("KANG_SACRED_VARIANT_BEGIN", depth.ToString(), (2 + depth).ToString());
            }
            else if (lastStageDepth > 0)
                RunMods.Broadcast("KANG_SACRED_VARIANT_PRUNED");
            // Remembered so the next populate can tell that a variant has just ended and announce
            // it.
            lastStageDepth = depth;
        }

        private static void OnTeleporterCharged(TeleporterInteraction tp)
        {
            if (!NetworkServer.active || !RoR2.Run.instance || !tp) return;
            EnsureRun();
            if (!IsEnabled || !branchPointCard || !DirectorCore.instance) return;

            var stage = RoR2.Stage.instance;
            // Allows one offer per stage even if the charge event fires again.
            if (!stage || branchPointStage == stage) return;
            branchPointStage = stage;

            GameObject spawned = null;
            // Tries a ring of 8 to 30 units from the Teleporter first, then widens it to 60 before
            // giving up.
            foreach (float maxDistance in new[] { 30f, 60f })
            {
                var placement = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    spawnOnTarget = tp.transform,
                    minDistance = 8f,
                    maxDistance = maxDistance,
                };
                var request = new DirectorSpawnRequest(branchPointCard, placement, StageRng());
                spawned = DirectorCore.instance.TrySpawnObject(request);
                if (spawned) break;
            }

            if (!spawned)
            {
                RunMods.Log.LogWarning("[SacredTimeline] no room for a Nexus Branch Point near the Teleporter");
                return;
            }

            var purchase = spawned.GetComponent<PurchaseInteraction>();
            // The lambda captures this copy's PurchaseInteraction; the activator body may be null
            // when the context is.
            purchase.onDetailedPurchaseServer.AddListener((context, results) => OnBranchPurchased(purchase, context?.activatorBody));

            RunMods.Broadcast("KANG_SACRED_BRANCH_APPEAR");
        }

        private static void OnBranchPurchased(PurchaseInteraction purchase, CharacterBody activator)
        {
            // The availability check makes a repeated purchase event do nothing once the first has
            // turned the shrine off.
            if (!NetworkServer.active || !purchase || !purchase.available) return;

            // The shrine vanishes on use. The next stage becomes one variant
            // deeper than this one, to the hard cap.
            purchase.SetAvailable(false);
            // Example: on a depth-2 variant this gives min(3, 3) = 3; on depth 3 it stays 3; on a
            // normal stage, or after leaving the bound stage, it gives 1.
            int branch = Mathf.Min(MaxDepth, (IsVariantStage ? depth : 0) + 1);
            // Max keeps the deepest value armed this stage rather than the last one.
            pendingDepth = Mathf.Max(pendingDepth, branch);
            RunMods.BroadcastSubject(activator, "KANG_SACRED_BRANCH_USE", pendingDepth.ToString());

            // The last argument sends the effect to clients as well.
            if (shrineUseEffect)
                EffectManager.SpawnEffect(shrineUseEffect,
                    new EffectData { origin = purchase.transform.position, rotation = Quaternion.identity, scale = 1.5f, color = BranchTint }, true);

            // Remove the used shrine from the server shortly after.
            pendingDestroy.Add((purchase.gameObject, Time.fixedTime + BranchPointLingerSeconds));
        }

        // ---------- incursions -----------------------------------------

        private static void OnFixedUpdate()
        {
            if (!NetworkServer.active) return;

            // Walks backward so RemoveAt does not skip the next entry; entries whose object is
            // already gone are simply dropped.
            for (int i = pendingDestroy.Count - 1; i >= 0; i--)
            {
                var (obj, at) = pendingDestroy[i];
                if (!obj || Time.fixedTime >= at)
                {
                    if (obj) NetworkServer.Destroy(obj);
                    pendingDestroy.RemoveAt(i);
                }
            }

            // Leaving a variant stage, or the artifact turning off, destroys any wave director
            // still running.
            if (!RoR2.Run.instance || !IsEnabled || !IsVariantStage)
            {
                if (activeWave != null) CleanupWave();
                return;
            }

            float dt = Time.fixedDeltaTime;
            // While a wave is active no countdown runs; the next wave's timer is set only when
            // UpdateWave ends this one.
            if (activeWave != null) { UpdateWave(activeWave, dt); return; }

            var tp = TeleporterInteraction.instance;
            // No new waves once the Teleporter is charged, the stage's 2 + depth waves have
            // started, or three starts have failed.
            if ((tp && tp.isCharged) || wavesStarted >= 2 + depth || failedWaves >= MaxFailedWaves) return;
            if (RoR2.Run.instance.isRunStopwatchPaused) return;

            waveTimer -= dt;
            if (waveTimer > 0f) return;

            if (!TryStartWave())
            {
                // Pool momentarily empty or everyone is down: back off instead of flaring every frame.
                failedWaves++;
                waveTimer = WaveRetryDelay;
            }
        }

        private static bool TryStartWave()
        {
            // Each early false below is counted as a failed wave by OnFixedUpdate and retried
            // after WaveRetryDelay.
            var info = RoR2.ClassicStageInfo.instance;
            if (!info || info.monsterSelection == null || info.monsterSelection.Count == 0 || !DirectorCore.instance) return false;

            var target = PickTarget();
            if (!target) return false;

            var random = StageRng();
            // Example: difficulty 2, depth 2 and one wave already started gives 100 × 2 × 1.4 ×
            // 1.15 = 322 credit.
            float credit = WaveBaseCredit * RoR2.Run.instance.difficultyCoefficient * (1f + 0.4f * (depth - 1)) * (1f + 0.15f * wavesStarted);
            var pool = CombatShrineUtils.CreateReasonableDirectorCardSpawnList(new CombatShrineUtils.CreateReasonableDirectorCardSpawnListArgs
            {
                availableCredit = credit / CombatDirector.baseEliteCostMultiplier,
                maximumNumberToSpawnBeforeSkipping = MaxPerWave,
                minimumToSpawn = 2,
            });
            if (pool.Count == 0) return false;

            // One monster card is chosen per wave by weighted draw, and the director spends the
            // whole credit on that card.
            var card = pool.Evaluate(random.nextNormalizedFloat);
            if (card == null || !card.IsAvailable()) return false;

            // A dedicated director, set up while inactive, that spawns one wave around the target.
            var go = new GameObject("KangIncursionDirector");
            go.SetActive(false);
            var director = go.AddComponent<CombatDirector>();
            director.customName = "KangIncursion";
            director.moneyWaveIntervals = Array.Empty<RangeFloat>();
            director.onSpawnedServer = new CombatDirector.OnSpawnedServer();
            director.onSpawnedWithDirectorServer = new CombatDirector.OnSpawnedWithDirectorServer();
            director.teamIndex = TeamIndex.Monster;
            director.shouldSpawnOneWave = true;
            director.targetPlayers = false; // the wave is called around the picked player
            director.currentSpawnTarget = target.gameObject;
            director.skipSpawnIfTooCheap = false;
            director.resetMonsterCardIfFailed = false;
            director.maximumNumberToSpawnBeforeSkipping = MaxPerWave;
            director.ignoreTeamSizeLimit = true;
            director.increaseSpawnDistanceOnFailure = true;
            director.fallBackToStageMonsterCards = true;
            director.spawnEffectPrefab = waveSpawnEffect;

            var wave = new Incursion { root = go, director = director, target = target };
            // The listener is attached before activation and captures this wave, so every master
            // spawned is recorded as a member.
            director.onSpawnedServer.AddListener(spawned =>
            {
                var spawnedMaster = spawned ? spawned.GetComponent<CharacterMaster>() : null;
                if (spawnedMaster) wave.members.Add(spawnedMaster);
            });
            go.SetActive(true);
            director.StartManualMonsterWave(credit, card, 0f);

            activeWave = wave;
            // Counted as soon as the wave starts; UpdateWave takes it back if the wave never
            // spawned anything.
            wavesStarted++;

            // Resolves the chosen card's body name for the announcement, falling back to a generic
            // token when the prefab chain has no body.
            var master = card.GetSpawnCard().prefab ? card.GetSpawnCard().prefab.GetComponent<CharacterMaster>() : null;
            var body = master && master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            RunMods.BroadcastSubject(target, "KANG_SACRED_INCURSION", body ? body.baseNameToken : "KANG_SACRED_INCURSION_FALLBACK");
            return true;
        }

        /// <summary>
        /// Only player bodies that are currently alive qualify; with none it returns null and the
        /// wave start fails.
        /// </summary>
        private static CharacterBody PickTarget()
        {
            var candidates = new List<CharacterBody>();
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var body = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive) candidates.Add(body);
            }
            return candidates.Count > 0 ? candidates[StageRng().RangeInt(0, candidates.Count)] : null;
        }

        private static void UpdateWave(Incursion wave, float dt)
        {
            wave.age += dt;

            // The director finishes quickly; the wave is "spawning" until it is spent or times out.
            if (!wave.spawningDone && (!wave.director || !wave.director.enabled || wave.age > WaveSpawnTimeout))
            {
                wave.spawningDone = true;
                DestroyDirector(wave);
            }

            int alive = 0;
            foreach (var master in wave.members)
            {
                // Masters that are destroyed or dead with no lives left are not counted, so
                // revived members keep the wave open.
                if (!master || master.IsDeadAndOutOfLivesServer()) continue;
                alive++;
                var b = master.GetBody();
                if (b) { wave.lastPosition = b.corePosition; wave.hasLastPosition = true; }
            }

            // A wave ends only after spawning is over, so members that have not spawned yet cannot
            // make it look cleared.
            if (wave.spawningDone && alive == 0)
            {
                if (wave.members.Count > 0)
                {
                    DropRewards(wave);
                    // The message switches to the final one when this wave used up the stage's 2 +
                    // depth budget.
                    RunMods.Broadcast(wavesStarted >= 2 + depth ? "KANG_SACRED_REPELLED_LAST" : "KANG_SACRED_REPELLED");
                    waveTimer = WaveInterval;
                }
                else
                {
                    // Nothing ever answered (nowhere to stand, no credit): revert the pre-count.
                    wavesStarted--;
                    failedWaves++;
                    waveTimer = WaveRetryDelay;
                }
                activeWave = null;
                return;
            }

            if (wave.age > WaveAbandonTime) // a wave that is never cleared is abandoned
            {
                // wavesStarted keeps this wave, so an abandoned wave still uses up one of the
                // stage's waves.
                activeWave = null;
                waveTimer = WaveInterval;
            }
        }

        // One drop per participant at the field of battle, in the depth's tier weights.
        private static void DropRewards(Incursion wave)
        {
            // Falls back to the target's current position, then to the world origin, when no
            // member body was ever seen; raised 1.5 units so droplets start above the ground.
            var origin = (wave.hasLastPosition ? wave.lastPosition : (wave.target ? wave.target.corePosition : Vector3.zero)) + Vector3.up * 1.5f;
            var random = StageRng();
            // At least one drop even with no participating players.
            int drops = Mathf.Max(1, RoR2.Run.instance.participatingPlayerCount);
            // Example: 4 players gives a 90-degree step, so the four droplets fan out evenly from
            // a random starting yaw.
            var step = Quaternion.AngleAxis(360f / drops, Vector3.up); // ring spacing between drops
            var velocity = Quaternion.AngleAxis(random.RangeFloat(0f, 360f), Vector3.up) * (Vector3.up * 30f + Vector3.forward * 5f);
            // Depth is clamped into 1..MaxDepth so it always picks a valid row of TierWeights.
            var weights = TierWeights[Mathf.Clamp(depth, 1, MaxDepth) - 1];
            for (int i = 0; i < drops; i++)
            {
                var pickup = RollPickup(random, weights);
                if (pickup.isValid) PickupDropletController.CreatePickupDroplet(pickup, origin, velocity, false);
                velocity = step * velocity;
            }
        }

        /// <summary>
        /// Picks the starting tier from one roll against cumulative weights, then falls back to
        /// lower tiers when a table is missing or yields nothing, returning none only if all fail.
        /// </summary>
        private static UniquePickup RollPickup(Xoroshiro128Plus random, IReadOnlyList<float> weights)
        {
            float roll = random.nextNormalizedFloat;
            // Example with depth 1 weights: roll 0.5 gives Common, 0.8 gives Uncommon (below
            // 0.97), 0.99 gives Legendary.
            int start = roll < weights[0] ? 0 : roll < weights[0] + weights[1] ? 1 : 2;
            for (int tier = start; tier >= 0; tier--)
            {
                var table = tierTables[tier];
                if (!table) continue;
                var picked = table.GeneratePickup(random);
                if (picked.isValid) return picked;
            }
            return UniquePickup.none;
        }

        private static void DestroyDirector(Incursion wave)
        {
            // Object.Destroy takes effect at frame end, so zeroing credit first leaves the
            // director nothing to spend in the meantime.
            if (wave.director) wave.director.monsterCredit = 0f; // no leftover credit
            if (wave.root) Object.Destroy(wave.root);
            wave.director = null;
            wave.root = null;
        }

        /// <summary>
        /// Removes only the director; monsters already spawned by the wave stay in the world,
        /// untracked.
        /// </summary>
        private static void CleanupWave()
        {
            if (activeWave != null) DestroyDirector(activeWave);
            activeWave = null;
        }

        // ---------- tokens -----------------------------------------------

        private static void AddTokens()
        {
            R2API.LanguageAPI.Add("KANG_ARTIFACT_SACREDTIMELINE_NAME", "Artifact of the Sacred Timeline");
            R2API.LanguageAPI.Add("KANG_ARTIFACT_SACREDTIMELINE_DESC",
                "Charged Teleporters reveal a <style=cIsUtility>Nexus Branch Point</style>. Branch the timeline to make the next stage a <style=cIsHealth>Variant</style>: elite <style=cIsHealth>Incursions</style> erupt, each one repelled drops <style=cIsUtility>an item</style>, and the Teleporter boss yields <style=cIsUtility>extra rewards</style>. Branch again to go deeper.");

            R2API.LanguageAPI.Add("KANG_SACRED_BRANCH_NAME", "Nexus Branch Point");
            R2API.LanguageAPI.Add("KANG_SACRED_BRANCH_CONTEXT", "Branch the timeline");
            R2API.LanguageAPI.Add("KANG_SACRED_BRANCH_APPEAR", "<style=cWorldEvent>The timeline frays... a Nexus Branch Point has appeared.</style>");
            R2API.LanguageAPI.Add("KANG_SACRED_BRANCH_USE", "<style=cShrine>{0} branched the Sacred Timeline. The next stage is a Variant (depth {1}).</style>");
            R2API.LanguageAPI.Add("KANG_SACRED_BRANCH_USE_2P", "<style=cShrine>You branched the Sacred Timeline. The next stage is a Variant (depth {1}).</style>");
            R2API.LanguageAPI.Add("KANG_SACRED_VARIANT_BEGIN", "<style=cWorldEvent>Variant timeline, depth {0}. {1} Incursions will breach this branch, and the Teleporter guardian carries extra spoils.</style>");
            R2API.LanguageAPI.Add("KANG_SACRED_VARIANT_PRUNED", "<style=cWorldEvent>The variant has been pruned. The Sacred Timeline holds.</style>");
            R2API.LanguageAPI.Add("KANG_SACRED_INCURSION", "<style=cWorldEvent>An Incursion erupts around {0}! Variant {1}s breach the timeline.</style>");
            R2API.LanguageAPI.Add("KANG_SACRED_INCURSION_2P", "<style=cWorldEvent>An Incursion erupts around you! Variant {1}s breach the timeline.</style>");
            R2API.LanguageAPI.Add("KANG_SACRED_INCURSION_FALLBACK", "monster");
            R2API.LanguageAPI.Add("KANG_SACRED_REPELLED", "<style=cIsUtility>Incursion repelled. The branch yields its spoils.</style>");
            R2API.LanguageAPI.Add("KANG_SACRED_REPELLED_LAST", "<style=cIsUtility>The last Incursion is repelled. This branch is spent.</style>");
        }
    }
}
