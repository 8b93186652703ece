/*
 * Builds and runs a lobbed secondary skill whose projectile sticks where it lands, pulls nearby
 * bodies in, then explodes. Setup must run first. It clones the GravSphere projectile and
 * recolours it, builds the collapse explosion and the muzzle flash, and registers a
 * SingularitySkillDef, and its projectilePrefab is then fired by ThrowSingularity. On each
 * projectile, SingularityWell notices the stick, turns on the RadialForce and records when the
 * pull began. While the owner has a well alive, SingularitySkillDef reports ready only if one is
 * pulling, and using it enters DetonateSingularity. On the server that calls CollapseEarly, which
 * scales the blast down and makes it go off at once.
 */
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace KangMod
{
    public static class Singularity
    {
        public const float BlastRadius = 10f;
        public const float PullRadius = 12f;
        public const float PullDuration = 1.5f;
        /// <summary>
        /// Fraction of the blast damage an early collapse deals at the first instant of the pull.
        /// CollapseEarly lerps it up to the full 1 over PullDuration.
        /// </summary>
        public const float EarlyDamage = 0.5f;
        private const float Cooldown = 7f;
        private const float MaxLifetime = 6f;
        /// <summary>
        /// The sign of this RadialForce magnitude sets the direction of the pull. Only bodies
        /// within PullRadius feel it, and the force is applied only after SingularityWell enables
        /// the component.
        /// </summary>
        private const float PullForce = -1500f;
        private const float PullDamping = 0.5f;
        /// <summary>
        /// Written to _RimColor by Recolor, only on copied materials that have that property.
        /// </summary>
        private static readonly Color Rim = new Color(0.3f, 0.9f, 1f, 0f);

        /// <summary>
        /// Assigned in Setup and read by ThrowSingularity.Fire when it launches a projectile, so it
        /// stays null until Setup has run.
        /// </summary>
        public static GameObject projectilePrefab;

        private static Color Glow => KangVfx.Violet;
        /// <summary>
        /// Used both for the fired projectile's damage and for the tooltip text. The tooltip string
        /// is built once in Setup with whichever value Pick returns then.
        /// </summary>
        public static float DamageCoefficient => KangBalance.Pick(7f, 8f);

        public static void Setup(GameObject body)
        {
            // The body must carry a SkillLocator with a secondary slot, or this line throws before
            // anything is registered.
            GenericSkill skill = body.GetComponent<SkillLocator>().secondary;

            // KangVfx is initialised before its Ramp textures are requested.
            KangVfx.Init();
            Texture2D galaxy = KangVfx.Ramp(KangVfx.Violet, KangVfx.Magenta);
            Texture2D spark = KangVfx.Ramp(KangVfx.Violet, KangVfx.Cyan);

            // The collapse effect is built first because the projectile's explosion refers to it
            // as both its impact and its explosion effect.
            projectilePrefab = CreateProjectile(galaxy, spark, CreateCollapseEffect(galaxy));
            ThrowSingularity.muzzleFlash = KangVfx.Effect("SingularityMuzzle",
                "RoR2/Base/LunarSkillReplacements/MuzzleflashLunarSecondary.prefab",
                KangVfx.Violet, KangVfx.Cyan);

            // Passing a SingularitySkillDef instance makes the slot use the overridden IsReady,
            // CanExecute and OnExecute below instead of a plain SkillDef.
            SkillDef def = Kang.NewSkill("KangSingularity", "KANG_SECONDARY_SINGULARITY",
                typeof(ThrowSingularity), "Weapon", skill, ScriptableObject.CreateInstance<SingularitySkillDef>());
            def.baseRechargeInterval = Cooldown;
            def.interruptPriority = InterruptPriority.Skill;
            // An early collapse needs a fresh key press, so holding the key from the throw does
            // not fire the detonation at once.
            def.mustKeyPress = true;

            // DetonateSingularity is never the skill's activation state; OnExecute creates it
            // directly, so it is registered as an entity state here on its own.
            ContentAddition.AddEntityState(typeof(DetonateSingularity), out _);
            Kang.SetFamily(skill, "KangSecondaryFamily", def);

            LanguageAPI.Add("KANG_SECONDARY_SINGULARITY_NAME", "Singularity");
            // The 12m, 1.5 seconds and 50% are written into the text as literals. If PullRadius,
            // PullDuration or EarlyDamage change, this text must be edited to match.
            LanguageAPI.Add("KANG_SECONDARY_SINGULARITY_DESC",
                $"Lob an unstable quantum singularity. On landing it <style=cIsUtility>pulls in</style> enemies within " +
                $"12m for 1.5 seconds, then collapses for <style=cIsDamage>{DamageCoefficient * 100f:0}% damage</style>. " +
                $"Press again while it pulls to <style=cIsUtility>collapse it early</style> for 50% of that damage, rising to 100% over the pull.");

            // KangCheck: resolve against the final catalog, not the raw index on the transform.
            RoR2Application.onLoad += () => Debug.Log($"[KangCheck] singularity projectileIndex={ProjectileCatalog.GetProjectileIndex(projectilePrefab)}");
        }

        // Blocking Addressables lookup.
        private static T Load<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        // ---- projectile ---------------------------------------------------------------

        private static GameObject CreateProjectile(Texture galaxyRamp, Texture sparkRamp, GameObject collapseEffect)
        {
            // Start from GravSphere's projectile: its ProjectileController and authored colliders.
            GameObject prefab = Load<GameObject>("RoR2/Base/Blackhole/GravSphere.prefab");
            // Everything below edits this clone, never the loaded GravSphere asset.
            GameObject clone = prefab.InstantiateClone("KangSingularityProjectile");

            ProjectileController controller = clone.GetComponent<ProjectileController>();
            // Turns off client-side prediction for this projectile.
            controller.allowPrediction = false;

            Rigidbody rb = clone.GetComponent<Rigidbody>();
            // Gravity is on so the projectile follows the arc that ThrowSingularity computes from
            // Physics.gravity.y.
            rb.useGravity = true;
            clone.layer = LayerIndex.projectile.intVal;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

            RadialForce radial = clone.GetComponent<RadialForce>();
            radial.radius = PullRadius;
            radial.forceMagnitude = PullForce;
            radial.damping = PullDamping;
            // Starts off. SingularityWell.FixedUpdate enables it once the projectile has stuck, so
            // nothing is pulled while it is in flight.
            radial.enabled = false;

            ProjectileStickOnImpact stick = clone.AddComponent<ProjectileStickOnImpact>();
            // Both flags are false, so the projectile sticks to characters as well as to terrain.
            stick.ignoreCharacters = false;
            stick.ignoreWorld = false;
            stick.alignNormals = false;
            stick.stickSoundString = "";
            // These are filled with empty values because a component added at runtime starts with
            // them unassigned.
            stick.stickParticleSystem = new ParticleSystem[0];
            stick.stickEvent = new UnityEngine.Events.UnityEvent();
            stick.detachEvent = new UnityEngine.Events.UnityEvent();

            ProjectileImpactExplosion explosion = clone.AddComponent<ProjectileImpactExplosion>();
            explosion.lifetime = MaxLifetime;
            // With timerAfterImpact set, the countdown is switched to lifetimeAfterImpact at the
            // first impact. For example, landing 2 s after the throw collapses it at about 3.5 s.
            // If it never lands, it goes off at MaxLifetime.
            explosion.timerAfterImpact = true;
            explosion.lifetimeAfterImpact = PullDuration;
            explosion.impactOnWorld = true;
            explosion.destroyOnEnemy = false;
            // Nothing the projectile touches destroys it, so it can sit and pull until the timer
            // runs out.
            explosion.destroyOnWorld = false;
            explosion.blastRadius = BlastRadius;
            // A full 1 means the blast deals all of the damage the projectile was fired with
            // (damageStat times DamageCoefficient). CollapseEarly lowers this on early detonation.
            explosion.blastDamageCoefficient = 1f;
            explosion.blastProcCoefficient = 1f;
            // No falloff: every target inside BlastRadius takes the same damage.
            explosion.falloffModel = BlastAttack.FalloffModel.None;
            explosion.explosionEffect = collapseEffect;
            explosion.impactEffect = collapseEffect;
            explosion.explosionSoundString = "";
            explosion.timedDebuffs = new List<ProjectileExplosion.TimedDebuffInfo>();

            // SingularityWell fetches the stick, RadialForce and ProjectileController components
            // in Awake, so every projectile instance needs all three.
            clone.AddComponent<SingularityWell>();

            // The scale and light curves are stretched to the full lifetime so the visuals do not
            // finish before a late collapse.
            foreach (ObjectScaleCurve curve in clone.GetComponentsInChildren<ObjectScaleCurve>(true))
            {
                curve.timeMax = MaxLifetime;
            }
            foreach (LightIntensityCurve curve in clone.GetComponentsInChildren<LightIntensityCurve>(true))
            {
                curve.timeMax = MaxLifetime;
            }

            // The tether prefab is shared, so clone and repaint it separately.
            TetherVfxOrigin tether = clone.GetComponent<TetherVfxOrigin>();
            // The clone gets its own tether, so repainting it leaves the GravSphere's tether
            // untouched.
            tether.tetherPrefab = tether.tetherPrefab.InstantiateClone("KangSingularityTether", false);

            Recolor(tether.tetherPrefab, _ => galaxyRamp);
            // Galaxy materials are matched by name prefix and the tracer by exact name. Any other
            // material gets null, so it keeps its texture but is still copied and still gets the
            // rim colour.
            Recolor(clone, mat => mat switch
            {
                _ when mat.StartsWith("matBlackholeGalaxy") => galaxyRamp,
                "matTracerBright" => sparkRamp,
                _ => null
            });

            ContentAddition.AddProjectile(clone);
            return clone;
        }

        // Collapse explosion: a recoloured lunar secondary explosion without its chunks.
        private static GameObject CreateCollapseEffect(Texture ramp)
        {
            GameObject prefab = Load<GameObject>("RoR2/Base/LunarSkillReplacements/LunarSecondaryExplosion.prefab");
            GameObject clone = prefab.InstantiateClone("KangSingularityCollapse", false);

            // The child is looked up by name. If the prefab has no such child, the explosion keeps
            // all its parts.
            Transform chunks = clone.transform.Find("Chunks, Billboards");
            if (chunks)
            {
                chunks.gameObject.SetActive(false);
            }

            Recolor(clone, _ => ramp);
            clone.GetComponent<EffectComponent>().soundName = "Play_nullifier_death_vortex_explode";
            ContentAddition.AddEffect(clone);
            return clone;
        }

        // ---- recolouring --------------------------------------------------------------

        // Swap the _RemapTex palette on every matching renderer. Each material is copied once,
        // so the original materials stay untouched.
        private static void Recolor(GameObject root, System.Func<string, Texture> rampFor)
        {
            // Maps each original material to its single copy, so renderers that share a material
            // also share one replacement.
            Dictionary<Material, Material> replacements = new Dictionary<Material, Material>();

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // The array is edited locally and only takes effect when it is assigned back to
                // the renderer after the loop.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = materials[i];
                    // Null slots and materials without _RemapTex keep the original material in
                    // their slot.
                    if (!source || !source.HasProperty("_RemapTex"))
                    {
                        continue;
                    }
                    if (!replacements.TryGetValue(source, out Material copy))
                    {
                        copy = new Material(source) { name = source.name + "Kang" };
                        // rampFor receives the original material's name, not the copy's suffixed
                        // one. A null result leaves the copied _RemapTex as it was.
                        Texture ramp = rampFor(source.name);
                        if (ramp)
                        {
                            copy.SetTexture("_RemapTex", ramp);
                        }
                        if (copy.HasProperty("_RimColor"))
                        {
                            copy.SetColor("_RimColor", Rim);
                        }
                        replacements[source] = copy;
                    }
                    materials[i] = copy;
                }
                renderer.sharedMaterials = materials;
            }

            // Every light under the root gets the glow colour, whatever rampFor returns.
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = Glow;
            }
        }

    }

    /// <summary>Pull well registry: a body may have several in flight, all resolved owner-scoped.</summary>
    public class SingularityWell : MonoBehaviour
    {
        private ProjectileStickOnImpact stick;
        private RadialForce force;
        private ProjectileController controller;
        /// <summary>
        /// True only after the projectile has stuck and the pull has begun. Live and CollapseEarly
        /// read it.
        /// </summary>
        private bool pulling;
        /// <summary>
        /// Time.fixedTime at the moment the pull began. CollapseEarly measures the elapsed pull
        /// from it.
        /// </summary>
        private float pullStart;

        private void Awake()
        {
            stick = GetComponent<ProjectileStickOnImpact>();
            force = GetComponent<RadialForce>();
            controller = GetComponent<ProjectileController>();
            // Registers each well so Live and CollapseEarly can scan all wells. OnDestroy removes
            // it again.
            InstanceTracker.Add(this);
        }

        private void OnDestroy()
        {
            InstanceTracker.Remove(this);
        }

        // Start pulling once the projectile has stuck.
        private void FixedUpdate()
        {
            // Polls every physics step until the stick component reports a contact.
            if (!stick.stuck)
            {
                return;
            }
            force.enabled = true;
            pulling = true;
            pullStart = Time.fixedTime;
            // Disabling the behaviour stops further FixedUpdate calls, so the pull setup and
            // pullStart happen exactly once per projectile.
            enabled = false;
        }

        /// <summary>True when the body has a singularity in flight; <paramref name="pulling"/> when one has landed and is pulling.</summary>
        public static bool Live(CharacterBody body, out bool pulling)
        {
            pulling = false;
            // Non-player bodies never count as having a live singularity, so their skill always
            // uses the base SkillDef rules.
            if (!body || !body.isPlayerControlled)
            {
                return false;
            }
            bool any = false;
            // Scans every registered well. The result is true if the body owns at least one, and
            // pulling is true if any of those has landed.
            foreach (SingularityWell well in InstanceTracker.GetInstancesList<SingularityWell>())
            {
                if (well.controller.owner == body.gameObject)
                {
                    any = true;
                    pulling |= well.pulling;
                }
            }
            return any;
        }

        public static void CollapseEarly(GameObject owner)
        {
            foreach (SingularityWell well in InstanceTracker.GetInstancesList<SingularityWell>())
            {
                // Wells still in flight, and wells owned by other bodies, are left alone.
                if (!well.pulling || well.controller.owner != owner)
                {
                    continue;
                }
                ProjectileImpactExplosion ex = well.GetComponent<ProjectileImpactExplosion>();
                // Mathf.Lerp clamps its fraction to 0 to 1. For example, 0.75 s into the 1.5 s
                // pull gives a fraction of 0.5 and a coefficient of 0.75. Any time past the pull
                // gives 1.
                ex.blastDamageCoefficient = Mathf.Lerp(Singularity.EarlyDamage, 1f, (Time.fixedTime - well.pullStart) / Singularity.PullDuration);
                // Dropping the post-impact timer to zero makes the explosion fire on its next
                // timer check instead of waiting out the pull.
                ex.lifetimeAfterImpact = 0f;
            }
        }
    }

    /// <summary>
    /// Secondary re-skinned while a singularity is in flight: Ready and executable while one is
    /// pulling, pressing detonates it early before the 1.5 s pull ends.
    /// </summary>
    public class SingularitySkillDef : SkillDef
    {
        /// <summary>
        /// With no live singularity the normal cooldown and stock decide readiness. With one alive,
        /// the skill is ready exactly while a landed one is pulling, so it is not ready while one
        /// is still in the air.
        /// </summary>
        public override bool IsReady(GenericSkill slot)
        {
            if (!SingularityWell.Live(slot.characterBody, out bool pulling))
            {
                return base.IsReady(slot);
            }
            return pulling;
        }

        public override bool CanExecute(GenericSkill slot)
        {
            bool pulling;
            if (!SingularityWell.Live(slot.characterBody, out pulling))
            {
                return base.CanExecute(slot);
            }
            // It also needs a state machine with no queued state that can be interrupted at this
            // def's priority.
            return pulling && slot.stateMachine && !slot.stateMachine.HasPendingState()
                && slot.stateMachine.CanInterruptState(interruptPriority);
        }

        public override void OnExecute(GenericSkill slot)
        {
            if (!SingularityWell.Live(slot.characterBody, out bool pulling))
            {
                // Without a live singularity this is the ordinary throw, which uses a stock and
                // starts ThrowSingularity.
                base.OnExecute(slot);
            }
            else if (pulling)
            {
                // The detonation path never calls the base, so it uses no stock and leaves the
                // cooldown alone. If a singularity is live but not yet pulling, nothing happens.
                slot.stateMachine.SetInterruptState(new DetonateSingularity(), interruptPriority);
            }
        }
    }

    public class DetonateSingularity : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Only the server changes the explosions. Clients just play the kick.
            if (NetworkServer.active)
            {
                SingularityWell.CollapseEarly(gameObject);
            }
            GameFeel.Kick(characterBody, 1.2f);
            if (isAuthority)
            {
                // The state lasts a single step. The authority sends the machine back to its main
                // state right away.
                outer.SetNextStateToMain();
            }
        }
    }
}
