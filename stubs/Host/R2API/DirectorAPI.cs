// Stand-in for the host (the modding library, R2API): not the real library.
// Written from the mod's calls: monster cards added to the stages a predicate picks.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static partial class DirectorAPI
    {
        // One bit per stage the stand-in knows (the stand-in's own numbering); Custom is any other scene.
        [Flags]
        public enum Stage : long
        {
            Custom = 1L << 0,
            TitanicPlains = 1L << 1,
            DistantRoost = 1L << 2,
            SiphonedForest = 1L << 3,
            AbandonedAqueduct = 1L << 4,
            WetlandAspect = 1L << 5,
            AphelianSanctuary = 1L << 6,
            RallypointDelta = 1L << 7,
            ScorchedAcres = 1L << 8,
            SulfurPools = 1L << 9,
            AbyssalDepths = 1L << 10,
            SirensCall = 1L << 11,
            SunderedGrove = 1L << 12,
            SkyMeadow = 1L << 13,
            Commencement = 1L << 14,
        }

        private static readonly Dictionary<string, Stage> sceneStages = new Dictionary<string, Stage>(StringComparer.OrdinalIgnoreCase)
        {
            ["golemplains"] = Stage.TitanicPlains,
            ["golemplains2"] = Stage.TitanicPlains,
            ["blackbeach"] = Stage.DistantRoost,
            ["blackbeach2"] = Stage.DistantRoost,
            ["snowyforest"] = Stage.SiphonedForest,
            ["goolake"] = Stage.AbandonedAqueduct,
            ["foggyswamp"] = Stage.WetlandAspect,
            ["ancientloft"] = Stage.AphelianSanctuary,
            ["frozenwall"] = Stage.RallypointDelta,
            ["wispgraveyard"] = Stage.ScorchedAcres,
            ["sulfurpools"] = Stage.SulfurPools,
            ["dampcavesimple"] = Stage.AbyssalDepths,
            ["shipgraveyard"] = Stage.SirensCall,
            ["rootjungle"] = Stage.SunderedGrove,
            ["skymeadow"] = Stage.SkyMeadow,
            ["moon2"] = Stage.Commencement,
        };

        public enum MonsterCategory { BasicMonsters, Minibosses, Champions }

        public partial class DirectorCardHolder
        {
            public DirectorCard Card { get; set; }
            public MonsterCategory MonsterCategory { get; set; }
        }

        public partial struct StageInfo
        {
            public Stage stage;
            public string CustomStageName;

            public StageInfo(Stage stage, string customStageName)
            {
                this.stage = stage;
                CustomStageName = customStageName ?? "";
            }

            // True when this stage is one of the flags, or the custom scene named.
            public bool CheckStage(Stage stage, string customStageName = "")
                => (this.stage & stage) != 0
                   && (this.stage != Stage.Custom || string.IsNullOrEmpty(customStageName) || customStageName == CustomStageName);

            public static StageInfo HostFromScene(string sceneName)
                => sceneStages.TryGetValue(sceneName ?? "", out var s) ? new StageInfo(s, "") : new StageInfo(Stage.Custom, sceneName);
        }

        public partial class HostMonsterEntry
        {
            public DirectorCardHolder Holder;
            public Predicate<StageInfo> Where;
        }

        // Every card the mod added, with the predicate that picks its stages; the director reads it.
        public static readonly List<HostMonsterEntry> HostMonsterCards = new List<HostMonsterEntry>();

        // For the director: the cards whose predicate takes this scene (a failing predicate is logged, the card left out).
        public static List<DirectorCardHolder> HostCardsForScene(string sceneName)
        {
            var info = StageInfo.HostFromScene(sceneName);
            var cards = new List<DirectorCardHolder>();
            foreach (var entry in HostMonsterCards)
            {
                try
                {
                    if (entry.Where == null || entry.Where(info))
                    {
                        cards.Add(entry.Holder);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return cards;
        }

        public static partial class Helpers
        {
            // The stand-in has no monster families, so addToFamilies has nothing to add the card to.
            public static void AddNewMonsterToStagesWhere(DirectorCardHolder monsterCard, bool addToFamilies, Predicate<StageInfo> predicate)
            {
                if (monsterCard?.Card == null)
                    throw new ArgumentNullException(nameof(monsterCard));
                HostMonsterCards.Add(new HostMonsterEntry { Holder = monsterCard, Where = predicate });
            }
        }
    }
}
