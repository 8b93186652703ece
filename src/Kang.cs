/*
 * Sets up a time-stop ability's visuals and frozen state, plus the survivor body, skill
 * registration and one secondary skill, for a Risk of Rain 2 mod. EndOfTimeVisuals.Build runs its
 * work once. It loads game materials and effect prefabs through Addressables, tints them cyan, and
 * registers the dome, shatter, freeze and backlash effects, with an optional post-processing
 * volume built through reflection. A spawned dome reads its radius, duration and team from
 * EffectData. Each frame it animates its shell, wave and screen weight, and it overlays enemies
 * inside it that carry Slow80. EndOfTimeFrozenState pins its body in place on the authority,
 * collects the velocity pushed into it and releases that velocity on exit. Kang.NewSkill and
 * SetFamily build the skill defs and families that CreateBody and Foregone.Create use to fill the
 * cloned body's slots.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using EntityStates;
using RoR2.Projectile;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace KangMod
{
    /// <summary>
    /// A custom hurt state that ends on its own once fixedAge reaches duration.
    /// GetMinimumInterruptPriority returns Death, so only a Death-priority state can cut it short.
    /// </summary>
    public class EndOfTimeFrozenState : BaseState, SetStateOnHurt.ICustomState
    {
        /// <summary>
        /// The 4-second default stays when SetCustomInfo receives a non-positive duration. On
        /// clients OnDeserialize overwrites it.
        /// </summary>
        public float duration = 4f;
        /// <summary>
        /// Caps the length of storedVelocity. For example, two 30 m/s hits in the same direction
        /// sum to 60 and are clamped to 40.
        /// </summary>
        const float MaxStoredSpeed = 40f;
        /// <summary>
        /// Only a per-tick velocity faster than 1.5 m/s is collected. Store compares squared
        /// lengths, so the limit is 2.25.
        /// </summary>
        const float ImpulseThreshold = 1.5f;

        public GameObject source;
        /// <summary>
        /// OnEnter disables it to hold the model's pose, and OnExit re-enables it.
        /// </summary>
        Behaviour modelAnimator;
        TemporaryOverlayInstance overlay;
        /// <summary>
        /// The authority captures this on entry, and FixedUpdate snaps a character motor back to it
        /// every tick.
        /// </summary>
        Vector3 pinnedPosition;
        Vector3 storedVelocity;

        public void SetCustomInfo(SetStateOnHurt.CustomStateInfo info)
        {
            if (info.duration > 0f) duration = info.duration;
            source = info.inflictor;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // The overlay is added only when both a CharacterModel and FrozenOverlay exist. It
            // lasts the duration known at entry.
            Transform model = GetModelTransform();
            CharacterModel characterModel = model ? model.GetComponent<CharacterModel>() : null;
            if (characterModel && EndOfTimeVisuals.FrozenOverlay)
            {
                overlay = TemporaryOverlayManager.AddOverlay(gameObject);
                overlay.duration = duration;
                overlay.originalMaterial = EndOfTimeVisuals.FrozenOverlay;
                overlay.AddToCharacterModel(characterModel);
            }
            modelAnimator = model ? model.GetComponent("Animator") as Behaviour : null;
            if (modelAnimator) modelAnimator.enabled = false;

            if (characterBody && EndOfTimeVisuals.FreezeEffect)
            {
                EffectManager.SpawnEffect(EndOfTimeVisuals.FreezeEffect,
                    new EffectData { origin = characterBody.corePosition, scale = characterBody.radius }, false);
            }
            // This runs on every peer, before the authority check, so every copy marks the health
            // component as frozen. OnExit clears it.
            if (healthComponent) healthComponent.isInFrozenState = true;

            // Only the authority changes movement, because it owns the body's motion. Visual
            // changes above apply everywhere.
            if (!isAuthority) return;

            pinnedPosition = transform.position;
            // Pointing the move vector at the current facing stops the body from turning.
            if (characterDirection) characterDirection.moveVector = characterDirection.forward;
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
            }
            if (rigidbodyMotor) rigidbodyMotor.moveVector = Vector3.zero;
            // Kinematic rigidbodies are skipped here and in later steps, since writing their
            // velocity has no effect.
            if (rigidbody && !rigidbody.isKinematic)
            {
                rigidbody.velocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            if (characterMotor)
            {
                // Velocity is read before being zeroed, so whatever knockback was added since the
                // last tick is collected. A 20 m/s shove stores 20, and the body still does not
                // move.
                Store(characterMotor.velocity);
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
                // Teleporting back to pinnedPosition every tick cancels any displacement the motor
                // applied since the last tick.
                characterMotor.Motor.SetPosition(pinnedPosition, true);
            }
            else if (rigidbody && !rigidbody.isKinematic)
            {
                Store(rigidbody.velocity);
                rigidbody.velocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
                if (rigidbodyMotor) rigidbodyMotor.moveVector = Vector3.zero;
            }

            // The check uses the current duration, so a call to Extend while frozen delays the
            // return to the main state.
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Extend never shortens the freeze. With duration 4 and fixedAge 3, Extend(2) gives 5,
        /// while Extend(0.5) leaves 4.
        /// </summary>
        public void Extend(float timeLeft)
        {
            duration = Mathf.Max(duration, fixedAge + timeLeft);
        }

        void Store(Vector3 v)
        {
            // A velocity of (1,1,0) has squared length 2, below 2.25, and is ignored. A velocity
            // of (0,10,0) gives 100 and is added.
            if (v.sqrMagnitude > ImpulseThreshold * ImpulseThreshold)
                storedVelocity = Vector3.ClampMagnitude(storedVelocity + v, MaxStoredSpeed);
        }

        public override void OnExit()
        {
            // Animator, overlay and frozen flag are restored on every peer. Only the authority
            // releases stored velocity below.
            if (modelAnimator) modelAnimator.enabled = true;
            KangVfx.RemoveOverlay(overlay);
            overlay = null;
            if (healthComponent) healthComponent.isInFrozenState = false;

            // The release threshold is a speed above 1 m/s, since 1 squared is 1.
            if (isAuthority && storedVelocity.sqrMagnitude > 1f)
            {
                if (characterMotor)
                {
                    // An upward release first ungrounds the motor for 0.1 s, so grounding does not
                    // immediately cancel the launch.
                    if (storedVelocity.y > 0f) characterMotor.Motor.ForceUnground(0.1f);
                    characterMotor.velocity = storedVelocity;
                }
                else if (rigidbody && !rigidbody.isKinematic)
                {
                    rigidbody.velocity = storedVelocity;
                }
            }
            base.OnExit();
        }

        /// <summary>
        /// Only duration is synced beyond base data. OnDeserialize must read it in the same
        /// position.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(duration);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            duration = reader.ReadSingle();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Shared assets built once by Build. Any field stays null when its load fails, and the code
    /// that uses these fields checks them first.
    /// </summary>
    public static class EndOfTimeVisuals
    {
        /// <summary>
        /// Recolour tints every material with this colour, and CloneEffect gives it to every light.
        /// </summary>
        public static readonly Color TimeCyan = new Color(0.22f, 0.71f, 1f);

        public static GameObject DomeEffect;
        public static GameObject ShatterEffect;
        public static GameObject FreezeEffect;
        public static GameObject BacklashEffect;
        public static GameObject BacklashEffectSilent;
        public static Material FrozenOverlay;

        /// <summary>
        /// Build sets this flag before doing any work, so a Build that throws partway is not run
        /// again.
        /// </summary>
        static bool built;

        public static void Build()
        {
            if (built) return;
            built = true;

            Material shell = Recolour(
                LoadMat("RoR2/Base/SlowOnHit/matBaubleTimestopSphere.mat"),
                TimeCyan, "matKangEndOfTimeShell");
            Material wave0 = LoadMat("RoR2/Base/SlowOnHit/matBaubleTimestopDistortion.mat");
            // The distortion material is copied without a tint, unlike the shell.
            Material wave = wave0 ? new Material(wave0) { name = "matKangEndOfTimeWave" } : null;

            // Setting _Cull to 0 turns face culling off, so the sphere's surface still shows from
            // inside the dome.
            foreach (Material m in new[] { shell, wave })
                if (m && m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);

            // The ghost material is used when it loads. The frozen material is tried only if the
            // first load yields null.
            FrozenOverlay = Recolour(
                LoadMat("RoR2/Base/Common/VFX/matGhostEffect.mat") ??
                LoadMat("RoR2/Base/Common/VFX/matIsFrozen.mat"),
                TimeCyan, "matKangTimeStopped");

            // A null sound keeps the prefab's own sound for the shatter. An empty string silences
            // the freeze variant.
            ShatterEffect = CloneEffect("RoR2/Base/Common/VFX/OmniImpactVFXFrozen.prefab", "KangEndOfTimeShatter", null);
            FreezeEffect = CloneEffect("RoR2/Base/Common/VFX/OmniImpactVFXFrozen.prefab", "KangEndOfTimeFreeze", "");

            // CloneEffect returns null when the prefab is missing or lacks an EffectComponent,
            // which lets the ice explosion serve as fallback.
            BacklashEffect = CloneEffect("RoR2/Base/LunarSkillReplacements/LunarDetonatorConsume.prefab",
                                         "KangEndOfTimeBacklash", EndOfTime.SoundBacklash)
                          ?? CloneEffect("RoR2/Base/Common/VFX/IceCullExplosion.prefab",
                                         "KangEndOfTimeBacklash", EndOfTime.SoundBacklash);
            BacklashEffectSilent = CloneEffect("RoR2/Base/LunarSkillReplacements/LunarDetonatorConsume.prefab",
                                               "KangEndOfTimeBacklashSilent", "")
                                ?? CloneEffect("RoR2/Base/Common/VFX/IceCullExplosion.prefab",
                                               "KangEndOfTimeBacklashSilent", "");

            // The dome is built after the shell and wave materials exist, because its renderers
            // take them.
            DomeEffect = BuildDome(shell, wave);

            EndOfTime.Log.LogInfo($"[EndOfTime] visuals: dome={(bool)DomeEffect} shell={(bool)shell} wave={(bool)wave} overlay={(bool)FrozenOverlay} " +
                                  $"shatter={(bool)ShatterEffect} backlash={(bool)BacklashEffect} screen={ScreenVolume.Ready}");
        }

        /// <summary>
        /// A scene object is created, cloned into a prefab through PrefabAPI, and the scene copy is
        /// then destroyed. Its components are added to the clone.
        /// </summary>
        static GameObject BuildDome(Material shellMat, Material waveMat)
        {
            GameObject template = new GameObject("KangEndOfTimeDome");
            GameObject go = PrefabAPI.InstantiateClone(template, "KangEndOfTimeDome", false);
            UnityEngine.Object.Destroy(template);

            EffectComponent effect = go.AddComponent<EffectComponent>();
            // The dome sizes its own parts from EffectData.scale in EndOfTimeDome, so the effect
            // system must not scale the root.
            effect.applyScale = false;
            effect.soundName = "";
            VFXAttributes attrs = go.AddComponent<VFXAttributes>();
            attrs.vfxPriority = VFXAttributes.VFXPriority.Always;
            attrs.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            // With pooling off, every spawn is a new instance whose Start reads that spawn's
            // EffectData.
            attrs.DoNotPool = true;

            EndOfTimeDome controller = go.AddComponent<EndOfTimeDome>();

            // meshRadius records the mesh's own radius so that Size can convert world radii into
            // local scale.
            Mesh mesh = SphereMesh(out float meshRadius);
            controller.meshRadius = meshRadius;
            // Part returns null when mesh or material is missing, and Size then skips that
            // renderer.
            controller.shell = Part(go.transform, "Shell", mesh, shellMat);
            controller.wave = Part(go.transform, "Wave", mesh, waveMat);

            // The screen child sits on the post-process layer with a trigger sphere. Start resizes
            // the sphere to the spawn radius, and the volume starts at weight 0.
            if (ScreenVolume.Ready)
            {
                GameObject screen = new GameObject("Screen");
                screen.transform.SetParent(go.transform, false);
                screen.layer = LayerIndex.postProcess.intVal;
                SphereCollider sc = screen.AddComponent<SphereCollider>();
                sc.isTrigger = true;
                sc.radius = EndOfTime.Radius;
                controller.volumeCollider = sc;
                controller.volume = ScreenVolume.Add(screen);
            }

            ContentAddition.AddEffect(go);
            return go;
        }

        /// <summary>
        /// Builds a child with the shared mesh and material. Shadows are off, so the transparent
        /// shell neither casts nor receives them.
        /// </summary>
        static Renderer Part(Transform parent, string name, Mesh mesh, Material mat)
        {
            if (!mesh || !mat) return null;
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        /// <summary>
        /// Takes the first mesh in the time-slow prefab whose name contains "sphere" and whose x
        /// extent exceeds 0.01, and reports that extent as its radius. Otherwise it uses Unity's
        /// primitive sphere, which has a radius of 0.5.
        /// </summary>
        static Mesh SphereMesh(out float radius)
        {
            GameObject mark = LoadPrefab("RoR2/Base/SlowOnHit/SlowDownTime.prefab");
            if (mark)
            {
                foreach (MeshFilter mf in mark.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh m = mf.sharedMesh;
                    if (m && m.name.ToLowerInvariant().Contains("sphere") && m.bounds.extents.x > 0.01f)
                    {
                        radius = m.bounds.extents.x;
                        return m;
                    }
                }
            }
            GameObject prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh mesh = prim.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(prim);
            radius = 0.5f;
            return mesh;
        }

        /// <summary>
        /// Clones an effect prefab under a new name, tints its materials and lights, and optionally
        /// replaces its sound. It returns null when the template is unusable, so callers can chain
        /// ?? alternatives.
        /// </summary>
        static GameObject CloneEffect(string key, string name, string sound)
        {
            GameObject template = LoadPrefab(key);
            if (!template || !template.GetComponent<EffectComponent>()) return null;

            GameObject go = PrefabAPI.InstantiateClone(template, name, false);

            // Each distinct source material is tinted once, and every renderer that used it shares
            // the same copy.
            Dictionary<Material, Material> map = new Dictionary<Material, Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a copy of the array, so the edited array must be
                // assigned back.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    if (!map.TryGetValue(mats[i], out Material m))
                        map[mats[i]] = m = Recolour(mats[i], TimeCyan, mats[i].name + "KangTime");
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }

            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = TimeCyan;

            if (sound != null)
                go.GetComponent<EffectComponent>().soundName = sound;

            ContentAddition.AddEffect(go);
            return go;
        }

        /// <summary>
        /// Copies the material and tints each of the three colour properties it has, keeping
        /// brightness and alpha. (0.5,0.2,0.1,0.8) has a maximum channel of 0.5 and becomes
        /// (0.11,0.355,0.5,0.8). A black colour gets the full tint.
        /// </summary>
        static Material Recolour(Material src, Color tint, string name)
        {
            if (!src) return null;
            Material m = new Material(src) { name = name };
            foreach (string prop in new[] { "_TintColor", "_Color", "_EmColor" })
            {
                if (!m.HasProperty(prop)) continue;
                Color c = m.GetColor(prop);
                float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                Color nc = tint * (lum > 0.001f ? lum : 1f);
                nc.a = c.a;
                m.SetColor(prop, nc);
            }
            return m;
        }

        static Material LoadMat(string key) => Load<Material>(key);
        static GameObject LoadPrefab(string key) => Load<GameObject>(key);

        /// <summary>
        /// Loads synchronously. Any exception is logged and turned into null, so one missing asset
        /// does not stop Build.
        /// </summary>
        static T Load<T>(string key) where T : UnityEngine.Object
        {
            try { return Addressables.LoadAssetAsync<T>(key).WaitForCompletion(); }
            catch (Exception e)
            {
                EndOfTime.Log.LogWarning($"[EndOfTime] could not load {key}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Post-processing types are found by assembly-qualified name at run time, so this code has
        /// no compile-time reference to that package. The static constructor runs Init once, and
        /// any exception leaves Ready false.
        /// </summary>
        internal static class ScreenVolume
        {
            const string NS = "UnityEngine.Rendering.PostProcessing.";
            const string ASM = ", Unity.Postprocessing.Runtime";

            static Type volumeType;
            static ScriptableObject profile;
            public static FieldInfo Weight;

            /// <summary>
            /// All three must be set. BuildDome checks Ready before calling Add, which depends on
            /// volumeType and profile.
            /// </summary>
            public static bool Ready => profile && volumeType != null && Weight != null;

            static ScreenVolume()
            {
                try { Init(); }
                catch (Exception e) { profile = null; EndOfTime.Log.LogWarning($"[EndOfTime] screen effect disabled: {e.Message}"); }
            }

            static Type T(string n) => Type.GetType(NS + n + ASM);

            static void Init()
            {
                volumeType = T("PostProcessVolume");
                Type profileType = T("PostProcessProfile");
                Type cgT = T("ColorGrading"), vigT = T("Vignette"), caT = T("ChromaticAberration");
                // When any type is missing, Init returns before Weight and profile are set, so
                // Ready stays false.
                if (volumeType == null || profileType == null || cgT == null || vigT == null || caT == null) return;

                Weight = volumeType.GetField("weight");
                FieldInfo settingsField = profileType.GetField("settings");

                profile = ScriptableObject.CreateInstance(profileType);
                profile.name = "ppKangEndOfTime";
                // This list belongs to the new profile, so adding to it changes the profile
                // directly.
                IList settings = (IList)settingsField.GetValue(profile);

                // Copies colour grading, vignette and chromatic aberration from a game profile.
                // SetAllOverridesTo(false, true) clears every parameter override except enabled,
                // so only the values set below take effect.
                ScriptableObject tonic = Load<ScriptableObject>("RoR2/Base/title/PostProcessing/ppLocalTonic.asset");
                if (tonic && profileType.IsInstanceOfType(tonic))
                {
                    foreach (object o in (IList)settingsField.GetValue(tonic))
                    {
                        if (o is ScriptableObject eff && eff && (cgT.IsInstanceOfType(eff) || vigT.IsInstanceOfType(eff) || caT.IsInstanceOfType(eff)))
                        {
                            ScriptableObject copy = UnityEngine.Object.Instantiate(eff);
                            copy.name = eff.name + "KangTime";
                            copy.GetType().GetMethod("SetAllOverridesTo")?.Invoke(copy, new object[] { false, true });
                            settings.Add(copy);
                        }
                    }
                }

                // Reuses a copied effect when one exists, otherwise adds a fresh one. Each Set
                // then overrides one parameter.
                object cg = GetOrAdd(profileType, settings, cgT);
                Set(cg, "enabled", true);
                Set(cg, "saturation", -65f);
                Set(cg, "contrast", 15f);
                Set(cg, "temperature", -25f);
                Set(cg, "colorFilter", new Color(0.8f, 0.93f, 1.12f));
                Set(cg, "postExposure", -0.15f);

                object vg = GetOrAdd(profileType, settings, vigT);
                Set(vg, "enabled", true);
                Set(vg, "color", new Color(0.02f, 0.06f, 0.14f));
                Set(vg, "intensity", 0.38f);
                Set(vg, "smoothness", 0.5f);

                object ca = GetOrAdd(profileType, settings, caT);
                Set(ca, "enabled", true);
                Set(ca, "intensity", 0.35f);
            }

            /// <summary>
            /// Returns the first entry of type t. When there is none, it calls the profile's
            /// AddSettings(Type) and returns the new settings.
            /// </summary>
            static object GetOrAdd(Type tProfile, IList settings, Type t)
            {
                foreach (object o in settings) if (t.IsInstanceOfType(o)) return o;
                return tProfile.GetMethod("AddSettings", new[] { typeof(Type) }).Invoke(profile, new object[] { t });
            }

            /// <summary>
            /// Does nothing when the object, field or Override method is missing, so an absent
            /// parameter is skipped without an error.
            /// </summary>
            static void Set(object settings, string field, object value)
            {
                object param = settings?.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance)?.GetValue(settings);
                param?.GetType().GetMethod("Override")?.Invoke(param, new[] { value });
            }

            /// <summary>
            /// Makes a local volume with a 4 m blend distance and priority 80, starting at weight
            /// 0. The dome then raises the weight.
            /// </summary>
            public static Component Add(GameObject go)
            {
                Component vol = go.AddComponent(volumeType);
                volumeType.GetField("sharedProfile").SetValue(vol, profile);
                volumeType.GetField("isGlobal").SetValue(vol, false);
                volumeType.GetField("blendDistance").SetValue(vol, 4f);
                volumeType.GetField("priority").SetValue(vol, 80f);
                Weight.SetValue(vol, 0f);
                return vol;
            }
        }
    }

    /// <summary>
    /// Timeline for a 6 s duration: the shell grows over 0.35 s and the wave over 0.5 s. At 6 s the
    /// dome resumes, the shell collapses over 0.3 s and the screen fades over 0.4 s. The object is
    /// destroyed at 8.5 s.
    /// </summary>
    public class EndOfTimeDome : MonoBehaviour
    {
        const float GrowTime = 0.35f;
        const float WaveTime = 0.50f;
        const float CollapseTime = 0.30f;
        const float FadeIn = 0.20f;
        const float FadeOut = 0.40f;
        const float Linger = 2.50f;

        public Renderer shell;
        public Renderer wave;
        public SphereCollider volumeCollider;
        public Component volume;
        public float meshRadius = 0.5f;

        float radius = EndOfTime.Radius;
        float duration = EndOfTime.Duration;
        /// <summary>
        /// appliedWeight starts at -1, which no computed weight equals, so the first Apply always
        /// writes the volume weight.
        /// </summary>
        float age, scanTimer, appliedWeight = -1f;
        bool resumed;
        TeamIndex team = TeamIndex.Player;
        /// <summary>
        /// Holds the overlay given to each enemy body. Entries are removed when the body leaves the
        /// dome or loses Slow80, on Resume and on destroy.
        /// </summary>
        readonly Dictionary<CharacterBody, TemporaryOverlayInstance> slowed = new Dictionary<CharacterBody, TemporaryOverlayInstance>();
        /// <summary>
        /// A static scratch list shared by every dome. OverlaySlowed clears it before each use.
        /// </summary>
        static readonly List<CharacterBody> drop = new List<CharacterBody>();

        void Start()
        {
            EffectComponent ec = GetComponent<EffectComponent>();
            EffectData d = ec ? ec.effectData : null;
            if (d != null)
            {
                if (d.scale > 0.01f) radius = d.scale;
                if (d.genericFloat > 0f) duration = d.genericFloat;
                // genericUInt carries the team index plus one, so 2 gives index 1 and 0 gives -1,
                // which is TeamIndex.None.
                team = (TeamIndex)(sbyte)(d.genericUInt - 1u);
            }
            if (volumeCollider) volumeCollider.radius = radius;

            Util.PlaySound(EndOfTime.SoundStop, gameObject);
            // Applying at age 0 sizes the parts before the first frame. The shell starts at radius
            // 0 and is hidden.
            Apply();
        }

        void Update()
        {
            age += Time.deltaTime;

            if (!resumed && age >= duration) Resume();

            // scanTimer starts at 0, so the first Update scans at once and then every 0.25 s until
            // Resume.
            if (!resumed && (scanTimer -= Time.deltaTime) <= 0f)
            {
                scanTimer = 0.25f;
                OverlaySlowed();
            }

            Apply();

            if (age >= duration + Linger)
                UnityEngine.Object.Destroy(gameObject);
        }

        void Apply()
        {
            float r, scale, w;
            if (!resumed)
            {
                // Cubic ease-out. At age 0.175 (half of GrowTime) g is 1 - 0.5³ = 0.875. The sine
                // adds a ±1.2% pulse.
                float g = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / GrowTime), 3f);
                r = radius * g * (1f + 0.012f * Mathf.Sin(age * 5f));
                // The wave grows to 1.1 × radius over 0.5 s and then hides. At age 0.25 it is 1.1
                // × 0.75 = 0.825 × radius.
                scale = age < WaveTime ? radius * 1.1f * (1f - Mathf.Pow(1f - age / WaveTime, 2f)) : 0f;
                w = Mathf.Clamp01(age / FadeIn);
            }
            else
            {
                float t = age - duration;
                // t counts from resume. At t = 0.15 the shell is 1 - 0.5² = 0.75 of radius, and it
                // reaches 0 at 0.3 s.
                r = radius * (1f - Mathf.Pow(Mathf.Clamp01(t / CollapseTime), 2f));
                // The wave shrinks linearly from 1.1 × radius to 0 over 0.35 s.
                scale = t < CollapseTime + 0.05f ? radius * 1.1f * (1f - Mathf.Clamp01(t / (CollapseTime + 0.05f))) : 0f;
                w = 1f - Mathf.Clamp01(t / FadeOut);
            }

            Size(shell, r);
            Size(wave, scale);

            // The weight is set through reflection only when it changes, so the volume is not
            // touched while the weight is steady.
            if (w != appliedWeight && volume && EndOfTimeVisuals.ScreenVolume.Weight != null)
            {
                appliedWeight = w;
                EndOfTimeVisuals.ScreenVolume.Weight.SetValue(volume, w);
            }
        }

        /// <summary>
        /// Hides a renderer below 0.05 world units and otherwise scales it by world radius over
        /// mesh radius. A radius of 20 on a 0.5 mesh gives a scale of 40.
        /// </summary>
        void Size(Renderer r, float worldRadius)
        {
            if (!r) return;
            bool on = worldRadius > 0.05f;
            if (r.enabled != on) r.enabled = on;
            if (on) r.transform.localScale = Vector3.one * (worldRadius / meshRadius);
        }

        /// <summary>
        /// Runs once, from Update, when age reaches duration. It plays the stop and resume sounds
        /// and removes every enemy overlay.
        /// </summary>
        void Resume()
        {
            resumed = true;
            Util.PlaySound(EndOfTime.SoundStopLoop, gameObject);
            Util.PlaySound(EndOfTime.SoundResume, gameObject);
            foreach (TemporaryOverlayInstance o in slowed.Values) KangVfx.RemoveOverlay(o);
            slowed.Clear();
        }

        /// <summary>
        /// First removes overlays from bodies that are gone, outside the dome or no longer slowed.
        /// Then it overlays newly qualifying enemies for the time remaining.
        /// </summary>
        void OverlaySlowed()
        {
            Material mat = EndOfTimeVisuals.FrozenOverlay;
            if (!mat) return;

            drop.Clear();
            foreach (var kv in slowed)
                if (!InsideAndSlowed(kv.Key)) drop.Add(kv.Key);
            foreach (CharacterBody b in drop)
            {
                KangVfx.RemoveOverlay(slowed[b]);
                slowed.Remove(b);
            }

            float remaining = duration - age;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || slowed.ContainsKey(body) || !body.teamComponent) continue;
                TeamIndex ti = body.teamComponent.teamIndex;
                // Bodies on the dome's team and neutral bodies are skipped.
                if (ti == team || ti == TeamIndex.Neutral) continue;
                if (!InsideAndSlowed(body)) continue;

                SetStateOnHurt sh = body.GetComponent<SetStateOnHurt>();
                // Bodies already in the frozen state already carry that state's own overlay, so
                // they are not overlaid again.
                if (sh && sh.targetStateMachine && sh.targetStateMachine.state is EndOfTimeFrozenState) continue;

                Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                CharacterModel cm = model ? model.GetComponent<CharacterModel>() : null;
                if (!cm) continue;

                TemporaryOverlayInstance o = TemporaryOverlayManager.AddOverlay(body.gameObject);
                o.duration = remaining;
                o.originalMaterial = mat;
                o.AddToCharacterModel(cm);
                slowed[body] = o;
            }
        }

        /// <summary>
        /// A body counts when it has Slow80 and its core lies within radius plus its own radius.
        /// With 20 and 2 the limit is 22, compared against a squared distance of 484.
        /// </summary>
        bool InsideAndSlowed(CharacterBody body)
        {
            if (!body || !body.HasBuff(RoR2Content.Buffs.Slow80)) return false;
            float inner = radius + body.radius;
            return (body.corePosition - transform.position).sqrMagnitude <= inner * inner;
        }

        void OnDestroy()
        {
            foreach (TemporaryOverlayInstance o in slowed.Values) KangVfx.RemoveOverlay(o);
            slowed.Clear();
        }
    }

    /// <summary>
    /// The survivor: body "KangBody" cloned from the host's Artificer body, its display, the
    /// survivor def and the four slot families that NewSkill fills.
    /// </summary>
    public static class Kang
    {
        public const string BodyName = "KangBody";
        /// <summary>
        /// Lets SetFamily assign a slot's family through the non-public backing field.
        /// </summary>
        static readonly FieldInfo familyField = typeof(GenericSkill)
            .GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Fills the def passed in (a new SkillDef when null) and returns it. Tokens are
        /// token_NAME and token_DESC; the activation state is registered; with a slot, the def is
        /// added as a variant of that slot's family.
        /// </summary>
        public static SkillDef NewSkill(string skillName, string token, Type state, string machine, GenericSkill slot = null, SkillDef def = null)
        {
            // A def that is passed in is reused and renamed. Otherwise a new one is created.
            if (!def) def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = skillName;
            def.name = skillName;
            def.skillNameToken = token + "_NAME";
            def.skillDescriptionToken = token + "_DESC";
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            ContentAddition.AddEntityState(state, out _);
            ContentAddition.AddSkillDef(def);
            // A slot with no family gets a new one holding this def. Otherwise the def is appended
            // to a new variants array, so variant order follows call order.
            if (slot)
            {
                SkillFamily family = slot.skillFamily;
                if (!family) SetFamily(slot, slot.skillName + "Family", def);
                else family.variants = family.variants.Append(Variant(def)).ToArray();
            }
            return def;
        }

        /// <summary>Installs a new family holding def on the slot.</summary>
        public static void SetFamily(GenericSkill slot, string familyName, SkillDef def)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = familyName;
            // A null def gives an empty family, which CreateBody uses to prepare each slot.
            family.variants = def ? new[] { Variant(def) } : new SkillFamily.Variant[0];
            ContentAddition.AddSkillFamily(family);
            familyField.SetValue(slot, family);
        }

        internal static SkillFamily.Variant Variant(SkillDef def) => new SkillFamily.Variant
        {
            skillDef = def,
            viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false)
        };

        /// <summary>
        /// Clones the host's Artificer body as KangBody, keeping its stats, and gives each of
        /// the four slots an empty family for NewSkill to fill.
        /// </summary>
        public static GameObject CreateBody()
        {
            // The load blocks until the prefab is available.
            GameObject mage = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageBody.prefab").WaitForCompletion();
            // The body is cloned as a networked prefab.
            GameObject body = PrefabAPI.InstantiateClone(mage, BodyName, true);
            CharacterBody cb = body.GetComponent<CharacterBody>();
            cb.baseNameToken = "KANG_NAME";
            cb.subtitleNameToken = "KANG_SUBTITLE";
            cb.bodyColor = KangVfx.Violet;
            body.AddComponent<TimeHistory>();

            SkillLocator locator = body.GetComponent<SkillLocator>();
            // Empty families make every skill added later through NewSkill become a variant rather
            // than replace an existing one.
            SetFamily(locator.primary, "KangPrimaryFamily", null);
            SetFamily(locator.secondary, "KangSecondaryFamily", null);
            SetFamily(locator.utility, "KangUtilityFamily", null);
            SetFamily(locator.special, "KangSpecialFamily", null);

            ContentAddition.AddBody(body);
            return body;
        }

        /// <summary>Registers survivor "Kang" with its body and display.</summary>
        public static SurvivorDef CreateSurvivor(GameObject body, GameObject display)
        {
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Kang";
            survivor.name = "Kang";
            survivor.bodyPrefab = body;
            survivor.displayPrefab = display;
            survivor.displayNameToken = "KANG_NAME";
            survivor.descriptionToken = "KANG_DESCRIPTION";
            survivor.primaryColor = KangVfx.Violet;
            // desiredSortPosition controls where the survivor appears in the selection order.
            survivor.desiredSortPosition = 100f;

            LanguageAPI.Add("KANG_NAME", "Kang");
            LanguageAPI.Add("KANG_SUBTITLE", "The Conqueror");
            LanguageAPI.Add("KANG_DESCRIPTION",
                "Kang bends time: he conquers with quantum weapons, or becomes He Who Remains and rewrites what has already happened.");
            ContentAddition.AddSurvivorDef(survivor);
            return survivor;
        }
    }

    public static class Foregone
    {
        /// <summary>
        /// StepDistance and Charges also feed the description text, so a change to either updates
        /// the tooltip.
        /// </summary>
        public const float StepDistance = 7f;
        public const float StepDuration = 0.12f;
        public const float Cooldown = 5f;
        public const int Charges = 2;

        internal static SkillDef def;
        internal static Action<string> Trace;

        public static SkillDef Create(GameObject body)
        {
            // The step runs on the "Body" state machine. Because CreateBody left the secondary
            // slot with an empty family, this def is appended as a variant.
            def = Kang.NewSkill("KangForegone", "KANG_SECONDARY_FOREGONE", typeof(ForegoneStep),
                "Body", body.GetComponent<SkillLocator>().secondary, null);

            def.baseRechargeInterval = Cooldown;
            def.baseMaxStock = Charges;
            def.interruptPriority = InterruptPriority.Skill;
            def.mustKeyPress = true;
            def.cancelSprintingOnActivation = false;
            def.isCombatSkill = true;
            // When KangIcons.Get returns null, the def keeps its current icon.
            def.icon = KangIcons.Get("Prune") ?? def.icon;
            def.keywordTokens = new[] { "KANG_CONQUERED_KEYWORD" };

            LanguageAPI.Add("KANG_SECONDARY_FOREGONE_NAME", "Foregone");
            // The :0 format prints the distance as a whole number, so 7f appears as "7m".
            LanguageAPI.Add("KANG_SECONDARY_FOREGONE_DESC",
                $"<style=cIsUtility>Step {StepDistance:0}m</style> out of the way, <style=cIsUtility>intangible</style>. Enemy projectiles near where you stood are <style=cIsUtility>erased</style>. " +
                $"Then fire a pruning bolt for <style=cIsDamage>{450f:0}% damage</style>. " +
                $"Non-boss enemies left below <style=cIsHealth>{25f:0}% health</style> (<style=cIsHealth>{45f:0}%</style> if <style=cIsUtility>Conquered</style>) are <style=cIsHealth>pruned</style>, which <style=cIsUtility>refunds a charge</style>. " +
                $"Hold up to <style=cIsUtility>{Charges}</style> charges.");

            return def;
        }
    }
}
