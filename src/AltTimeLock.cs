/*
 * Secondary skill that fires a chrono-orb projectile, paired with a server hook that locks victims
 * hit by damage carrying a reserved modded damage type. The hook passes those victims to
 * TimeLockedState.Apply with LockDuration and BacklashFraction. Create triggers a one-time Init
 * that sets up the lock state, reserves the damage type, builds the orb, subscribes the hook and
 * adds the text. BuildOrb clones a lightning-bolt projectile, strips its other hit components and
 * sets up a tinted ghost and an impact blast. RecolorMaterial, Keep and Ramp recolour materials
 * toward a tint.
 */
namespace KangMod
{
    using System;
    using System.Linq;
    using EntityStates;
    using R2API;
    using RoR2;
    using RoR2.Skills;
    using UnityEngine;
    using UnityEngine.AddressableAssets;
    using UnityEngine.Networking;

    public static class AltTimeLock
    {
        public const float DamageCoefficient = 3.0f;
        public const float ProcCoefficient = 1.0f;
        public const float BlastRadius = 8f;
        public const float LockDuration = 2.5f;
        /// <summary>
        /// For example, if 1000 damage is stored, a fraction of 0.30 gives a 300 backlash.
        /// </summary>
        public const float BacklashFraction = 0.30f;
        public const float Cooldown = 10f;
        public const float BaseFireDuration = 0.5f;

        /// <summary>
        /// This tint is applied to the orb ghost and blended 60% toward white for its second
        /// colour.
        /// </summary>
        public static readonly Color ChronoTint = new Color(0.35f, 0.90f, 1.0f, 1.0f);

        /// <summary>
        /// Stays at its default until Init reserves it, so the hook's type check relies on Init
        /// having run first.
        /// </summary>
        public static DamageAPI.ModdedDamageType TimeLockDamage { get; private set; }
        internal static GameObject orbPrefab;
        internal static GameObject muzzleFlash;
        static bool initialized;

        public static SkillDef Create(GameObject body)
        {
            // Init is guarded, so calling Create more than once is harmless.
            Init();
            var locator = body ? body.GetComponent<SkillLocator>() : null;
            var def = Kang.NewSkill("KangTimeLock", "KANG_SECONDARY_TIMELOCK",
                                    typeof(TimeLockFire), "Weapon",
                                    locator ? locator.secondary : null, null);
            def.baseRechargeInterval = Cooldown;
            def.interruptPriority = InterruptPriority.Skill;
            def.mustKeyPress = false;
            def.cancelSprintingOnActivation = true;
            def.isCombatSkill = true;
            // The keyword token is registered in Init below.
            def.keywordTokens = new[] { "KANG_SECONDARY_TIMELOCK_KEYWORD" };
            return def;
        }

        static void Init()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            // TimeLockedState is set up before anything that can apply a lock.
            TimeLockedState.Init();
            TimeLockDamage = DamageAPI.ReserveDamageType();
            KangVfx.Init();
            muzzleFlash = KangVfx.MuzzleFlash;
            orbPrefab = BuildOrb();

            // Subscribed once, thanks to the initialized guard.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;

            LanguageAPI.Add("KANG_SECONDARY_TIMELOCK_NAME", "Time-Lock");
            LanguageAPI.Add("KANG_SECONDARY_TIMELOCK_DESC",
                "Launch a chrono-orb for <style=cIsDamage>300% damage</style>. Enemies within 8m are " +
                "<style=cIsUtility>Time-Locked</style> for 2.5s and <style=cIsHealth>executed below 30% health</style>. " +
                "When the lock ends, they suffer <style=cIsDamage>30% of " +
                (KangBalance.V2 ? "the damage you and your summons dealt to them" : "all damage dealt to them") + "</style> again.");
            LanguageAPI.Add("KANG_SECONDARY_TIMELOCK_KEYWORD",
                "<style=cKeywordName>Time-Locked</style><style=cSub>Cannot move or act, and is " +
                "<style=cIsHealth>executed below 30% health</style>. Bosses and enemies that cannot be frozen are " +
                "<style=cIsUtility>slowed by 60%</style> instead, but still suffer the backlash.</style>");
        }

        internal static GameObject Load(string key)
        {
            // Blocks until the asset has loaded.
            return Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
        }

        static GameObject BuildOrb()
        {
            var prefab = Load("RoR2/Base/Mage/MageLightningboltBasic.prefab");
            // The clone is edited rather than the base game's projectile.
            var orb = PrefabAPI.InstantiateClone(prefab, "KangTimeLockOrb");

            // These hit and beam components are removed so the orb's damage comes from the impact
            // explosion configured below.
            foreach (var leftover in orb.GetComponents<RoR2.Projectile.ProjectileSingleTargetImpact>())
            {
                UnityEngine.Object.DestroyImmediate(leftover);
            }

            foreach (var leftover in orb.GetComponents<RoR2.Projectile.ProjectileOverlapAttack>())
            {
                UnityEngine.Object.DestroyImmediate(leftover);
            }

            foreach (var leftover in orb.GetComponents<RoR2.Projectile.ProjectileProximityBeamController>())
            {
                UnityEngine.Object.DestroyImmediate(leftover);
            }

            var impact = orb.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();
            if (!impact)
            {
                // The 3s lifetime applies only to a newly added explosion; an existing one keeps
                // its own.
                impact = orb.AddComponent<RoR2.Projectile.ProjectileImpactExplosion>();
                impact.lifetime = 3f;
            }

            impact.impactEffect = KangVfx.ChronoBlast;
            impact.blastRadius = BlastRadius;
            // A coefficient of 1 with no falloff gives every target in the 8m radius the
            // projectile's full damage.
            impact.blastDamageCoefficient = 1f;
            impact.blastProcCoefficient = ProcCoefficient;
            impact.falloffModel = BlastAttack.FalloffModel.None;
            // The orb detonates and is removed on contact with an enemy or with the world.
            impact.destroyOnEnemy = true;
            impact.destroyOnWorld = true;
            impact.impactOnWorld = true;
            impact.fireChildren = false;
            impact.childrenCount = 0;
            impact.applyDot = false;
            // timedDebuffs may be null, hence the null-conditional.
            impact.timedDebuffs?.Clear();

            var controller = orb.GetComponent<RoR2.Projectile.ProjectileController>();
            // GetComponent is used without a null check, so the cloned prefab must already have a
            // ProjectileController.
            controller.procCoefficient = ProcCoefficient;
            // It hums while it travels, and the hum stops when it lands.
            KangVfx.SetFlightLoop(controller, "Play_lunar_wisp_attack2_aliveLoop", "Stop_lunar_wisp_attack2_aliveLoop");

            // The wisp's tracking bomb is recoloured into an orb of chronometric particles.
            var ghostPrefab = Load("RoR2/Base/LunarWisp/LunarWispTrackingBombGhost.prefab");
            if (ghostPrefab)
            {
                // The ghost is cloned with network registration off, since ghosts are only
                // visuals.
                ghostPrefab = PrefabAPI.InstantiateClone(ghostPrefab, "KangTimeLockOrbGhost", false);
                KangVfx.Tint(ghostPrefab, ChronoTint, Color.Lerp(ChronoTint, Color.white, 0.6f));
                controller.ghostPrefabAddress = new AssetReferenceT<GameObject>(string.Empty);
                controller.ghostPrefab = ghostPrefab;
            }

            // Registers the orb as a projectile with the game's content.
            ContentAddition.AddProjectile(orb);

            // Logs the orb's components, lifetime, effect and ghost so the built prefab can be
            // inspected.
            UnityEngine.Debug.Log("[KangAlt] TimeLock orb: components=[" +
                string.Join(",", orb.GetComponents<UnityEngine.Component>().Select(c => c.GetType().Name)) + "] " +
                $"lifetime={impact.lifetime} impactEffect={(impact.impactEffect ? impact.impactEffect.name : "none")} ghost={(ghostPrefab ? ghostPrefab.name : "none")}");
            return orb;
        }

        static void OnServerDamageDealt(DamageReport report)
        {
            var info = report.damageInfo;
            // Damage without the reserved type returns early.
            if (info == null || !DamageAPI.HasModdedDamageType(info, TimeLockDamage))
            {
                return;
            }

            var victim = report.victimBody;
            // Victims already dead after this hit are not locked.
            if (!victim || !report.victim || !report.victim.alive)
            {
                return;
            }

            // The damage info that carried the type is passed along with the attacker.
            TimeLockedState.Apply(victim, report.attacker, LockDuration, BacklashFraction, info);
        }

        /// <summary>
        /// A copy of the material tinted towards the given colour, keeping its own brightness.
        /// </summary>
        internal static Material RecolorMaterial(Material source, Color tint)
        {
            // Constructing from source copies the material, so the shared original is left
            // unchanged.
            var material = new Material(source)
            {
                name = source.name + " (Kang)",
            };

            // Only colour properties the shader actually has are changed.
            foreach (var property in new[] { "_TintColor", "_Color" })
            {
                if (material.HasProperty(property))
                {
                    material.SetColor(property, Keep(material.GetColor(property), tint));
                }
            }

            // The remap ramp would otherwise paint the whole thing in its original colours no matter what the tint says.
            if (material.HasProperty("_RemapTex") && material.GetTexture("_RemapTex"))
            {
                material.SetTexture("_RemapTex", Ramp(tint));
            }

            return material;
        }

        /// <summary>
        /// The hue from the tint, the brightness from the original.
        /// </summary>
        static Color Keep(Color original, Color tint)
        {
            // Strength is at least 1. An original maximum of 2.5 with tint (0.35, 0.9, 1) gives
            // (0.875, 2.25, 2.5); a maximum of 0.4 leaves the tint as is. Alpha is the product of
            // both.
            var strength = Mathf.Max(1f, original.maxColorComponent);
            return new Color(tint.r * strength, tint.g * strength, tint.b * strength, original.a * tint.a);
        }

        /// <summary>
        /// A translation ramp that runs shadow to tint to white-hot.
        /// </summary>
        static Texture2D Ramp(Color tint)
        {
            const int size = 256;
            // Clamp stops the ramp's ends from wrapping into each other under bilinear sampling.
            var texture = new Texture2D(size, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };

            var pixels = new Color[size];
            var hot = new Color(tint.r, tint.g, tint.b, 1f);
            for (var i = 0; i < size; i++)
            {
                // t runs from 0 to 1. The first half fades transparent black to the tint and the
                // second half fades the tint to white; i = 64 gives t ≈ 0.25, halfway to the tint.
                var t = i / (float)(size - 1);
                pixels[i] = t < 0.5f
                    ? Color.Lerp(new Color(0f, 0f, 0f, 0f), hot, t * 2f)
                    : Color.Lerp(hot, Color.white, (t - 0.5f) * 2f);
            }

            texture.SetPixels(pixels);
            // No mipmaps are updated, and the pixel copy is released after upload, so the texture
            // cannot be read back.
            texture.Apply(false, true);
            return texture;
        }
    }
}
