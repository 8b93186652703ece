// Stand-in for the host (the game, its loader and modding library): not the real library.
// Written from the mod's calls; members enter as the mod uses them.
// The host's data by key (what Addressables serves): plain objects built on first load, with the
// components and child names the mod looks for. Art is a blank placeholder.

using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static partial class HostData
    {
        /// <summary>
        /// Serves host data by key the way Addressables does, building each object on first
        /// request. Builders maps every known key to a function that constructs a plain object.
        /// HostLoad runs that function once, marks a GameObject result as a prefab and caches it.
        /// It also turns a texture key into a Sprite, or a model key into its first mesh, when that
        /// type is asked. Loads can nest, because a body loads its material while it is being
        /// built. Each nested load raises GameObject.hostAssetScope. Only when the outermost load
        /// returns are the objects in GameObject.hostAssetBuilt unsuspended and their root trees
        /// synced, so a nested asset is released together with the one that needed it.
        /// </summary>
        public const string LemurianMasterKey = "RoR2/Base/Lemurian/LemurianMaster.prefab";
        public const string WispMasterKey = "RoR2/Base/Wisp/WispMaster.prefab";
        public const string GolemMasterKey = "RoR2/Base/Golem/GolemMaster.prefab";

        private static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();
        private static Dictionary<string, Func<UnityEngine.Object>> builderTable;
        private static Dictionary<string, Func<UnityEngine.Object>> builders => builderTable ?? (builderTable = Builders());

        public static bool HostKnows(string key) => key != null && builders.ContainsKey(key);

        // The object for key, built once and cached. An unknown key throws, as an invalid key does.
        public static UnityEngine.Object HostLoad(string key, Type type)
        {
            if (!HostKnows(key)) throw new KeyNotFoundException("InvalidKeyException: no host data for key '" + key + "'");
            if (!cache.TryGetValue(key, out UnityEngine.Object obj) || !obj)
            {
                GameObject.hostAssetScope++;
                try { obj = builders[key](); }
                finally { GameObject.hostAssetScope--; }
                if (obj is GameObject go) go.HostIsPrefab = true;
                if (GameObject.hostAssetScope == 0)
                {
                    var built = new List<GameObject>(GameObject.hostAssetBuilt);
                    GameObject.hostAssetBuilt.Clear();
                    foreach (GameObject g in built) g.hostSuspended = false;
                    foreach (GameObject g in built) if (g && g.transform.parent == null) HostLoop.SyncTree(g);
                }
                cache[key] = obj;
            }
            if (type == null || type.IsInstanceOfType(obj)) return obj;
            // A sprite asked of a texture key, a mesh of a model file.
            if (type == typeof(Sprite) && obj is Texture2D tex) return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            if (type == typeof(Mesh) && obj is GameObject model)
            {
                MeshFilter filter = model.GetComponentInChildren<MeshFilter>();
                return filter ? filter.sharedMesh : null;
            }
            throw new InvalidCastException("InvalidKeyException: '" + key + "' holds a " + obj.GetType().Name + ", not a " + type.Name);
        }

        private static Dictionary<string, Func<UnityEngine.Object>> Builders()
        {
            var b = new Dictionary<string, Func<UnityEngine.Object>>();

            // Bodies, displays, skins and masters.
            foreach (BodySpec spec in BodySpecs)
            {
                BodySpec s = spec;
                b[s.key] = () => BuildBody(s);
            }
            b["RoR2/Base/Mage/MageDisplay.prefab"] = () => BuildDisplay("MageDisplay", "RoR2/Base/Mage/MageBody.prefab");
            b["RoR2/Base/Mage/skinMageDefault.asset"] = () => SkinOf("RoR2/Base/Mage/MageBody.prefab");
            b["RoR2/Base/Commando/skinCommandoDefault.asset"] = () => SkinOf("RoR2/Base/Commando/CommandoBody.prefab");
            b["RoR2/Base/Mage/MageMonsterMaster.prefab"] = () => BuildMaster("MageMonsterMaster", "RoR2/Base/Mage/MageBody.prefab", 30f);
            b["RoR2/Base/Commando/CommandoMonsterMaster.prefab"] = () => BuildMaster("CommandoMonsterMaster", "RoR2/Base/Commando/CommandoBody.prefab", 40f);
            b[LemurianMasterKey] = () => BuildMaster("LemurianMaster", "RoR2/Base/Lemurian/LemurianBody.prefab", 5f);
            b[WispMasterKey] = () => BuildMaster("WispMaster", "RoR2/Base/Wisp/WispBody.prefab", 25f);
            b[GolemMasterKey] = () => BuildMaster("GolemMaster", "RoR2/Base/Golem/GolemBody.prefab", 6f);

            // Projectiles.
            b["RoR2/Base/Blackhole/GravSphere.prefab"] = () => BuildProjectile("GravSphere", 0.5f, 10f, 6f, ProjectileKind.Pull);
            b["RoR2/Base/Engi/EngiHarpoon.prefab"] = () => BuildProjectile("EngiHarpoon", 0.5f, 60f, 8f, ProjectileKind.Homing);
            b["RoR2/Base/Mage/MageLightningboltBasic.prefab"] = () => BuildProjectile("MageLightningboltBasic", 0.3f, 80f, 4f, ProjectileKind.Explode);
            b["RoR2/Base/Brother/LunarShardProjectile.prefab"] = () => BuildProjectile("LunarShardProjectile", 0.3f, 60f, 6f, ProjectileKind.HomingExplode);

            // Projectile ghosts and plain visuals.
            foreach (string key in new[]
            {
                "RoR2/Base/Engi/EngiHarpoonGhost.prefab", "RoR2/Base/LunarWisp/LunarWispTrackingBombGhost.prefab",
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallGhost.prefab", "RoR2/Base/Engi/EngiPaintingIndicator.prefab",
                "RoR2/Base/Engi/EngiMissileTrackingIndicator.prefab", "RoR2/Base/Engi/EngiPaintCrosshair.prefab",
                "RoR2/Base/Vagrant/VagrantNovaAreaIndicator.prefab", "RoR2/Base/Lightning/PickupCapacitor.prefab",
                "RoR2/Base/Engi/LaserEngiTurret.prefab",
            })
            {
                string k = key;
                b[k] = () => BuildVisual(NameOf(k), k.EndsWith("LaserEngiTurret.prefab"));
            }
            {
                // The tracking indicator's numbered dots: an origin and a template to copy.
                Func<UnityEngine.Object> plain = b["RoR2/Base/Engi/EngiMissileTrackingIndicator.prefab"];
                b["RoR2/Base/Engi/EngiMissileTrackingIndicator.prefab"] = () =>
                {
                    GameObject root = (GameObject)plain();
                    GameObject origin = Child(root, "DotOrigin", Vector3.zero);
                    GameObject dot = Child(origin, "DotTemplate", Vector3.up * 0.5f);
                    dot.AddComponent<MeshFilter>().sharedMesh = Octahedron("DotTemplateMesh", 0.1f);
                    dot.AddComponent<MeshRenderer>().sharedMaterial = BuildMaterial("matDotTemplate", true);
                    return root;
                };
            }
            b["RoR2/Base/Engi/EngiBubbleShield.prefab"] = () => BuildMeshObject("EngiBubbleShield", 10f);
            b["RoR2/Base/shipgraveyard/FighterShip.prefab"] = () => BuildMeshObject("FighterShip", 12f);
            b["RoR2/Base/shipgraveyard/shipgraveyard fighter ship.fbx"] = () => BuildMeshObject("shipgraveyard fighter ship", 12f);
            b["RoR2/Base/ShrineRestack/ShrineRestack.prefab"] = BuildShrineRestack;

            // Effects.
            foreach (string key in new[]
            {
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab", "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosionSmall.prefab",
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab", "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab",
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab", "RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab",
                "RoR2/Base/LunarSkillReplacements/LunarDetonatorConsume.prefab", "RoR2/Base/LunarSkillReplacements/MuzzleflashLunarSecondary.prefab",
                "RoR2/Base/LunarSkillReplacements/LunarSecondaryExplosion.prefab", "RoR2/Base/Engi/TracerEngiTurret.prefab",
                "RoR2/Base/Common/VFX/OmniImpactVFXFrozen.prefab", "RoR2/Base/Common/VFX/IceCullExplosion.prefab",
                "RoR2/Base/Common/VFX/ShrineUseEffect.prefab", "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab",
                "RoR2/Base/SlowOnHit/SlowDownTime.prefab", "RoR2/Base/ShrineCombat/CombatShrineSpawnEffect.prefab",
                "RoR2/Base/Nullifier/NullifierSpawnEffect.prefab", "RoR2/Base/Imp/ImpBlinkEffect.prefab",
                "RoR2/Base/FallBoots/BootShockwave.prefab", "RoR2/Base/Brother/MuzzleflashLunarShard.prefab",
                "RoR2/Base/Bear/BearProc.prefab",
            })
            {
                string k = key;
                b[k] = () => BuildEffect(NameOf(k));
            }

            // Materials.
            foreach (string key in new[]
            {
                "RoR2/Base/Common/VFX/matGhostEffect.mat", "RoR2/Base/Common/VFX/matIsFrozen.mat", "RoR2/Base/Merc/matMercHologram.mat",
                "RoR2/Base/Merc/matMercEnergized.mat", "RoR2/Base/Mage/matMage.mat", "RoR2/Base/SlowOnHit/matBaubleTimestopSphere.mat",
                "RoR2/Base/SlowOnHit/matBaubleTimestopDistortion.mat",
            })
            {
                string k = key;
                b[k] = () => BuildMaterial(NameOf(k), k.Contains("/VFX/") || k.Contains("Hologram") || k.Contains("Energized") || k.Contains("Timestop"));
            }

            // Textures and icons.
            foreach (string key in new[]
            {
                "RoR2/Base/WardOnLevel/texBuffWarbannerIcon.tif", "RoR2/Base/Common/texBuffSlow50Icon.tif",
                "RoR2/Base/Common/MiscIcons/texMysteryIcon.png", "RoR2/Base/AttackSpeedOnCrit/texBuffAttackSpeedOnCritIcon.tif",
            })
            {
                string k = key;
                b[k] = () => BuildTexture(NameOf(k));
            }

            // Definitions.
            b["RoR2/Base/Common/Tier1Def.asset"] = () => TierDef("Tier1Def", ItemTier.Tier1);
            b["RoR2/Base/Common/Tier2Def.asset"] = () => TierDef("Tier2Def", ItemTier.Tier2);
            b["RoR2/Base/Common/Tier3Def.asset"] = () => TierDef("Tier3Def", ItemTier.Tier3);
            b["RoR2/Base/Common/LunarTierDef.asset"] = () => TierDef("LunarTierDef", ItemTier.Lunar);
            b["RoR2/Base/Common/dtTier1Item.asset"] = () => DropTable("dtTier1Item", ItemTier.Tier1);
            b["RoR2/Base/Common/dtTier2Item.asset"] = () => DropTable("dtTier2Item", ItemTier.Tier2);
            b["RoR2/Base/Common/dtTier3Item.asset"] = () => DropTable("dtTier3Item", ItemTier.Tier3);
            b["RoR2/Base/Nullifier/bdNullified.asset"] = () => HostBuff("bdNullified", true);
            b["RoR2/Base/Merc/bdMercExpose.asset"] = () => HostBuff("bdMercExpose", true);
            b["RoR2/Base/Engi/EngiBodyPlaceTurret.asset"] = () => PlainSkill("EngiBodyPlaceTurret", 30f);
            b["RoR2/Base/Engi/EngiBodyPlaceMine.asset"] = () => PlainSkill("EngiBodyPlaceMine", 8f);
            b["RoR2/Base/Engi/EngiBodyPlaceBubbleShield.asset"] = () => PlainSkill("EngiBodyPlaceBubbleShield", 25f);
            b["RoR2/Base/title/PostProcessing/ppLocalTonic.asset"] = () => Named(ScriptableObject.CreateInstance<ScriptableObject>(), "ppLocalTonic");
            return b;
        }

        private static string NameOf(string key)
        {
            string file = key.Substring(key.LastIndexOf('/') + 1);
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        private static T Named<T>(T obj, string name) where T : UnityEngine.Object
        {
            obj.name = name;
            return obj;
        }

        // ---- art placeholders --------------------------------------------------------------

        private static Material BuildMaterial(string name, bool vfx)
            => Named(new Material(Shader.Find(vfx ? "Hopoo Games/FX/Cloud Remap" : "Hopoo Games/Deferred/Standard")), name);

        private static Texture2D BuildTexture(string name) => Named(new Texture2D(4, 4), name);

        // An octahedron of the given radius: enough shape for extents and bounds.
        private static Mesh Octahedron(string name, float radius)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = new[]
            {
                Vector3.right * radius, Vector3.left * radius, Vector3.up * radius,
                Vector3.down * radius, Vector3.forward * radius, Vector3.back * radius,
            };
            mesh.triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 4, 3, 0, 1, 3, 4, 5, 3, 1, 0, 3, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static GameObject BuildMeshObject(string name, float radius)
        {
            GameObject root = new GameObject(name);
            GameObject mesh = Child(root, name + "Mesh", Vector3.zero);
            mesh.AddComponent<MeshFilter>().sharedMesh = Octahedron(name + "Mesh", radius);
            mesh.AddComponent<MeshRenderer>().sharedMaterials = new[] { BuildMaterial("mat" + name, false) };
            return root;
        }

        private static GameObject BuildVisual(string name, bool line)
        {
            GameObject root = new GameObject(name);
            if (line)
            {
                LineRenderer lr = Child(root, "Laser", Vector3.zero).AddComponent<LineRenderer>();
                lr.sharedMaterial = BuildMaterial("mat" + name, true);
                Child(root, "LaserEnd", Vector3.forward);
                return root;
            }
            GameObject mesh = Child(root, "Mesh", Vector3.zero);
            mesh.AddComponent<MeshFilter>().sharedMesh = Octahedron(name + "Mesh", 0.5f);
            mesh.AddComponent<MeshRenderer>().sharedMaterial = BuildMaterial("mat" + name, true);
            GameObject particles = Child(root, "Particles", Vector3.zero);
            particles.AddComponent<ParticleSystem>();
            ParticleSystemRenderer pr = particles.GetComponent<ParticleSystemRenderer>();
            if (!pr) pr = particles.AddComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = BuildMaterial("mat" + name + "Particles", true);
            return root;
        }

        private static GameObject BuildEffect(string name)
        {
            GameObject root = BuildVisual(name, false);
            root.AddComponent<EffectComponent>();
            root.AddComponent<VFXAttributes>();
            return root;
        }

        // ---- definitions -------------------------------------------------------------------

        private static ItemTierDef TierDef(string name, ItemTier tier)
        {
            ItemTierDef d = Named(ScriptableObject.CreateInstance<ItemTierDef>(), name);
            d.tier = tier;
            return d;
        }

        private static PickupDropTable DropTable(string name, ItemTier tier)
        {
            PickupDropTable d = Named(ScriptableObject.CreateInstance<PickupDropTable>(), name);
            d.HostTier = tier;
            return d;
        }

        private static BuffDef HostBuff(string name, bool isDebuff)
        {
            BuffDef d = Named(ScriptableObject.CreateInstance<BuffDef>(), name);
            d.isDebuff = isDebuff;
            // Loading a buff def here also registers it with BuffCatalog; in the game the catalog
            // is filled from content at startup, not by loading an asset.
            BuffCatalog.HostRegister(d);
            return d;
        }

        private static SkillDef PlainSkill(string name, float recharge, string machine = "Weapon")
        {
            SkillDef d = Named(ScriptableObject.CreateInstance<SkillDef>(), name);
            d.skillName = name;
            d.skillNameToken = name.ToUpperInvariant() + "_NAME";
            d.skillDescriptionToken = name.ToUpperInvariant() + "_DESCRIPTION";
            d.activationStateMachineName = machine;
            // Every skill def made here runs HostSkillState, one bullet along the aim, rather than
            // the game's own entity state for that skill.
            d.activationState = new SerializableEntityStateType(typeof(HostSkillState));
            d.baseRechargeInterval = recharge;
            // A held button does not restart the running attack.
            d.interruptPriority = InterruptPriority.Any;
            return d;
        }

        internal static SurvivorDef HostSurvivor(string name, GameObject bodyPrefab, float sort)
        {
            SurvivorDef d = Named(ScriptableObject.CreateInstance<SurvivorDef>(), name);
            d.cachedName = name;
            d.bodyPrefab = bodyPrefab;
            d.displayNameToken = name.ToUpperInvariant() + "_BODY_NAME";
            d.descriptionToken = name.ToUpperInvariant() + "_DESCRIPTION";
            d.desiredSortPosition = sort;
            d.primaryColor = Color.white;
            // Only the Mage survivor gets a display prefab in this stub, while the game's survivor
            // defs each carry their own.
            if (name == "Mage") d.displayPrefab = (GameObject)HostLoad("RoR2/Base/Mage/MageDisplay.prefab", typeof(GameObject));
            return d;
        }
    }
}

namespace EntityStates
{
    // What the host's own skills do: one shot along the aim (100% damage), then a short busy time
    // on their machine and back to main.
    public partial class HostSkillState : BaseSkillState
    {
        public static float baseDuration = 0.5f;
        public static float range = 60f;

        public override void OnEnter()
        {
            base.OnEnter();
            Ray aim = GetAimRay();
            StartAimMode(aim);
            if (!characterBody) return;
            new RoR2.BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                damage = damageStat,
                isCrit = RollCrit(),
                radius = 0.5f,
                maxDistance = range,
                smartCollision = true,
            }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= baseDuration / Mathf.Max(0.1f, attackSpeedStat)) outer.SetNextStateToMain();
        }
    }
}
