/*
 * Reads six cosmetic toggles from config, builds three tinted effect prefabs by cloning
 * addressable assets, and then listens for client damage notifications and server death events.
 * Hits by a player-team Kang body can spawn a crit flash and, when heavy, a small explosion with a
 * camera kick. Kills can spawn a burst sized by the victim type. Other code calls OnConquered,
 * OnPruned and OnPruneTally directly. The throttle timestamps and the kill counter are static, so
 * every Kang body shares them.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;

namespace KangMod
{
    /// <summary>
    /// PERFORMANCE: hit flash, kill pop, Conquered cue, Prune cue, kick. Nothing changes a number.
    /// </summary>
    public static class GameFeel
    {
        /// <summary>
        /// Source prefabs that MakeEffect clones and tints.
        /// </summary>
        private const string ImpactKey = "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab";
        private const string SmallBlastKey = "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosionSmall.prefab";

        /// <summary>
        /// A hit is heavy when its non-crit damage is at least this multiple of the attacker's
        /// damage stat; the two gaps are the minimum seconds between crit flashes and between heavy
        /// bursts.
        /// </summary>
        private const float HeavyMultiple = 3f;
        private const float CritGap = 0.05f;
        private const float HeavyGap = 0.1f;
        /// <summary>
        /// At most four kill bursts spawn within each 0.25 s window.
        /// </summary>
        private const float KillWindow = 0.25f;
        private const int KillsPerWindow = 4;

        /// <summary>
        /// These defaults hold only until Init overwrites them with the bound config values.
        /// </summary>
        public static bool HitFlash = true;
        public static bool KillPop = true;
        public static bool ConqueredCue = true;
        public static bool PruneCue = true;
        public static bool CameraKick = true;
        public static bool SwapCue = true;

        private static GameObject critFlash, killTemporal, conqueredMark;
        private static float lastCrit, lastHeavy, killWindowStart;
        private static int killsInWindow;
        /// <summary>
        /// The value -1 means the index has not been looked up yet. IsKang retries the lookup on
        /// each call while it still reads -1.
        /// </summary>
        private static BodyIndex kang = (BodyIndex)(-1);

        public static void Init(ConfigFile cfg)
        {
            HitFlash = cfg.Bind("GameFeel", "HitFlash", true,
                "Gold flash on Kang's crits, extra burst + thud on heavy hits (>= 300%). Cosmetic.").Value;
            KillPop = cfg.Bind("GameFeel", "KillPop", true,
                "Burst + sound when Kang kills (bigger for elites/bosses; amber in He Who Remains). Cosmetic.").Value;
            ConqueredCue = cfg.Bind("GameFeel", "ConqueredCue", true,
                "Magenta flash + lock sound when an enemy becomes Conquered. Cosmetic.").Value;
            PruneCue = cfg.Bind("GameFeel", "PruneCue", true,
                "Ring at a pruned enemy, flash on Kang and a camera kick when Prune/Foregone executes. Cosmetic.").Value;
            CameraKick = cfg.Bind("GameFeel", "CameraKick", true,
                "Short camera kick on heavy hits (Descent slam, Singularity detonate, swap, converging volley, heavy hits). Cosmetic.").Value;
            SwapCue = cfg.Bind("GameFeel", "SwapCue", true,
                "Extra shockwave ring and camera kick when changing form. Cosmetic.").Value;

            // Runs before the clones below are tinted with KangVfx colours.
            KangVfx.Init();
            critFlash = MakeEffect("FeelCrit", ImpactKey, KangVfx.Gold, Color.white, null);
            killTemporal = MakeEffect("FeelKillTemporal", SmallBlastKey, KangVfx.Amber, KangVfx.Gold, null);
            conqueredMark = MakeEffect("FeelConquered", ImpactKey, KangVfx.Magenta, Color.white,
                "Play_captain_R_confirmLocation");

            // The bool casts use Unity's object truthiness, so each shows whether that effect was
            // built.
            Debug.Log($"[GameFeel] init hit={HitFlash} kill={KillPop} conquered={ConqueredCue} " +
                $"prune={PruneCue} kick={CameraKick} swap={SwapCue} fx crit={(bool)critFlash} killAmber={(bool)killTemporal} mark={(bool)conqueredMark}");

            // Damage is handled on clients, and deaths only on the server, which is why the kill
            // burst is spawned with network transmit.
            GlobalEventManager.onClientDamageNotified += OnClientDamage;
            GlobalEventManager.onCharacterDeathServer += OnDeath;
        }

        /// <summary>
        /// Loads the asset synchronously and clones it as a non-networked prefab. It sets the sound
        /// only when one is given and adds low-intensity, always-shown VFXAttributes only if none
        /// exist. It returns null if loading or effect registration fails, and callers then skip
        /// spawning.
        /// </summary>
        private static GameObject MakeEffect(string name, string key, Color a, Color b, string sound)
        {
            GameObject src = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            if (!src) { Debug.LogError($"[GameFeel] {name}: failed to load {key}"); return null; }
            GameObject g = PrefabAPI.InstantiateClone(src, "KangVfx" + name, false);
            KangVfx.Tint(g, a, b);
            EffectComponent ec = g.GetComponent<EffectComponent>();
            if (ec && sound != null) ec.soundName = sound;
            if (!g.GetComponent<VFXAttributes>())
            {
                VFXAttributes attrs = g.AddComponent<VFXAttributes>();
                attrs.vfxPriority = VFXAttributes.VFXPriority.Always;
                attrs.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            }
            return ContentAddition.AddEffect(g) ? g : null;
        }

        private static bool IsKang(CharacterBody b)
        {
            if (!b) return false;
            if ((int)kang == -1) kang = BodyCatalog.FindBodyIndex("KangBody");
            // The team check means a KangBody on a non-player team is not treated as Kang.
            return b.bodyIndex == kang && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player;
        }

        public static void Kick(CharacterBody body, float strength)
        {
            // Only the owning client's player-controlled body recoils. For example, strength 0.6
            // passes -0.6, -0.9, -0.24 and 0.24.
            if (!CameraKick || !body || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            CameraTargetParams camera = body.GetComponent<CameraTargetParams>();
            if (camera) camera.AddRecoil(-1f * strength, -1.5f * strength, -0.4f * strength, 0.4f * strength);
        }

        private static void OnClientDamage(DamageDealtMessage msg)
        {
            if (!HitFlash || msg == null || !msg.attacker || msg.damage <= 0f) return;
            CharacterBody attacker = msg.attacker.GetComponent<CharacterBody>();
            if (!IsKang(attacker)) return;

            float now = Time.time;
            // Crit flashes are spaced at least 0.05 s apart, so a multi-hit burst yields only one
            // flash per gap.
            if (msg.crit && critFlash && now - lastCrit >= CritGap)
            {
                lastCrit = now;
                EffectManager.SpawnEffect(critFlash, new EffectData { origin = msg.position, scale = 1f }, false);
            }
            // Halving crit damage estimates the pre-crit hit. With a damage stat of 12, a crit of
            // 80 gives 40, which is at least 36, so it counts as heavy. Mathf.Max(1, ...) keeps a
            // stat below 1 from lowering the threshold under 3.
            float baseDamage = msg.damage / (msg.crit ? 2f : 1f);
            if (baseDamage >= HeavyMultiple * Mathf.Max(1f, attacker.damage) && now - lastHeavy >= HeavyGap)
            {
                lastHeavy = now;
                if (KangVfx.SmallExplosion)
                    EffectManager.SpawnEffect(KangVfx.SmallExplosion, new EffectData { origin = msg.position }, false);
                Kick(attacker, 0.6f);
            }
        }

        private static void OnDeath(DamageReport report)
        {
            if (!KillPop || report == null || !report.victimBody || !IsKang(report.attackerBody)) return;
            // Prune/Foregone kills have their own payoff effect; do not stack a generic burst on top.
            if (report.damageInfo != null && DamageAPI.HasModdedDamageType(report.damageInfo, Prune.PruneDamage)
                && (report.damageInfo.damageType.damageType & DamageType.VoidDeath) != 0) return;

            float now = Time.time;
            // The window restarts only once more than 0.25 s has passed since it began, not since
            // the last kill. The pre-increment lets kills one to four through and drops the fifth
            // and later kills.
            if (now - killWindowStart > KillWindow) { killWindowStart = now; killsInWindow = 0; }
            if (++killsInWindow > KillsPerWindow) return;

            CharacterBody victim = report.victimBody;
            bool big = victim.isElite || victim.isChampion || victim.isBoss;
            bool remains = KangForms.IsRemains(report.attackerBody);
            // Elite, champion or boss victims take the big burst first. Otherwise a Remains-form
            // Kang gets the amber burst, and everything else gets the small one.
            GameObject fx = big ? KangVfx.BigExplosion : remains ? killTemporal : KangVfx.SmallExplosion;
            if (fx)
                EffectManager.SpawnEffect(fx, new EffectData { origin = victim.corePosition, scale = big ? 1f : victim.radius }, true);
        }

        public static void OnConquered(CharacterBody victim)
        {
            // Runs only on the server and transmits the effect, scaled to at least 1.
            if (!ConqueredCue || !victim || !conqueredMark || !NetworkServer.active) return;
            EffectManager.SpawnEffect(conqueredMark,
                new EffectData { origin = victim.corePosition, scale = Mathf.Max(1f, victim.radius) }, true);
        }

        public static void OnPruned(CharacterBody victim)
        {
            if (!PruneCue || !victim || !KangVfx.Shockwave || !NetworkServer.active) return;
            // The ring scale is twice the victim radius with a floor of 3. A radius of 1 gives 3,
            // and a radius of 4 gives 8.
            EffectManager.SpawnEffect(KangVfx.Shockwave,
                new EffectData { origin = victim.footPosition, scale = Mathf.Max(3f, victim.radius * 2f) }, true);
        }

        public static void OnPruneTally(CharacterBody kangBody)
        {
            // Has no server check, so the overlay and kick act on whichever side calls it. When
            // the model is missing, AddOverlay receives null.
            if (!PruneCue || !kangBody) return;
            Transform modelT = kangBody.modelLocator ? kangBody.modelLocator.modelTransform : null;
            KangVfx.AddOverlay(modelT ? modelT.GetComponent<CharacterModel>() : null, KangVfx.RewindAfterimage, 0.35f, true);
            Kick(kangBody, 0.8f);
        }
    }
}
