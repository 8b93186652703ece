/*
 * Builds, once, the prefabs the ship ability needs: the ship, a tinted ground indicator, the
 * portal effect, the shell explosion and the shell projectile, then logs which of them exist. Each
 * builder returns null when its source asset is missing or registration fails, and
 * ShipVessel.Spawn and OpenPortal check for that before using Ship or Portal. Explosion has to be
 * built before Shell, because the shell's impact effects are taken from it. The raycast helpers
 * place a ship: FindGround picks the ground point and SkyHeight the headroom above it, which
 * ShipVessel.Spawn turns into hover height and size.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace KangMod;

// Builds the ship, its ground indicator, the portal it comes through, the
// shell explosion and the shell projectile.
public static class ShipVisuals
{
    /// <summary>
    /// Height used when nothing overhead blocks. ShipVessel.Spawn divides the sky height by it and
    /// clamps the result to 0.35..1, so a 20 m sky height gives size 0.5.
    /// </summary>
    public const float HoverHeight = 40f;
    /// <summary>
    /// World length that BuildHull scales the hull's longer horizontal extent to.
    /// </summary>
    public const float ShipLength = 26f;
    /// <summary>
    /// Portal scale at ship size 1; OpenPortal multiplies it by the vessel's size.
    /// </summary>
    public const float PortalScale = 4.5f;
    public const string ShellImpactSound = "Play_item_use_meteor_impact";

    private const string ShipKey = "RoR2/Base/shipgraveyard/FighterShip.prefab";
    private const string ShipMeshKey = "RoR2/Base/shipgraveyard/shipgraveyard fighter ship.fbx";

    public static GameObject Ship;
    public static GameObject Indicator;
    public static GameObject Portal;
    public static GameObject Explosion;
    public static GameObject Shell;

    /// <summary>
    /// Set before any builder runs, so later Build calls return at once even if a builder produced
    /// null.
    /// </summary>
    private static bool built;

    private static readonly Color HullShade = new Color(0.5f, 0.45f, 0.62f, 1f);
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    internal static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("KangShip");

    public static void Build()
    {
        if (built)
        {
            return;
        }

        built = true;
        // Runs first because the builders read KangVfx assets such as RiftOpen, BigExplosion and
        // RewindAfterimage.
        KangVfx.Init();

        Ship = BuildShip();
        Indicator = TintedClone("RoR2/Base/Vagrant/VagrantNovaAreaIndicator.prefab", "KangShipIndicator");
        Portal = BuildPortal();
        Explosion = BuildExplosion();
        // Must follow BuildExplosion, since BuildShell assigns Explosion to the impact effects.
        Shell = BuildShell();

        // The bool casts use Unity's object test, so each entry logs whether that prefab was
        // built.
        Log.LogInfo(string.Format("[KangShip] ship={0} indicator={1} portal={2} explosion={3} shell={4}",
            (bool)Ship, (bool)Indicator, (bool)Portal, (bool)Explosion, (bool)Shell));
    }

    // The world point under the aim, or straight below its far end.
    public static bool FindGround(Ray aim, float range, out Vector3 point)
    {
        // First try: the aim ray itself, against world geometry only, ignoring triggers.
        if (Physics.Raycast(aim, out RaycastHit hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            return true;
        }

        // On a miss, drop a 200 unit ray from the ray's far end. If that misses too, the method
        // returns false with point left at the far end.
        point = aim.GetPoint(range);

        if (!Physics.Raycast(point, Vector3.down, out hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        point = hit.point;
        return true;
    }

    // How high the ship can hover above the ground before a ceiling.
    public static float SkyHeight(Vector3 ground)
    {
        // Casts upward from one unit above the ground point, no farther than HoverHeight, so open
        // sky yields the full height.
        if (!Physics.Raycast(ground + Vector3.up, Vector3.up, out RaycastHit hit, HoverHeight, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            return HoverHeight;
        }

        // Keeps 5 m of clearance under a ceiling, with a 6 m floor: a hit 30 m up gives 25, a hit
        // 8 m up gives 6.
        return Mathf.Max(6f, hit.distance - 5f);
    }

    public static void OpenPortal(Vector3 pos, float size)
    {
        if (!Portal)
        {
            return;
        }

        // The portal faces down and scales with the ship. The false argument spawns the effect
        // only on this machine, without transmitting it.
        EffectManager.SpawnEffect(Portal, new EffectData
        {
            origin = pos,
            rotation = Util.QuaternionSafeLookRotation(Vector3.down),
            scale = PortalScale * size
        }, false);
    }

    private static GameObject BuildShip()
    {
        GameObject temp = new GameObject("KangShip");
        // The empty object is cloned into a non-networked prefab, and the temporary original is
        // then destroyed.
        GameObject prefab = PrefabAPI.InstantiateClone(temp, "KangShip", false);
        Object.Destroy(temp);

        ShipVessel vessel = prefab.AddComponent<ShipVessel>();
        List<Renderer> glow = new List<Renderer>();

        // Tries the full prefab first, then the bare mesh. key follows whichever source loaded and
        // is used only in log lines.
        GameObject src = KangPassives.TryLoad<GameObject>(ShipKey);
        string key = ShipKey;

        if (!src)
        {
            src = KangPassives.TryLoad<GameObject>(ShipMeshKey);
            key = ShipMeshKey;
        }

        // Core depth when no hull is built; BuildHull's return value replaces it.
        float underside = 4f;

        if (src)
        {
            underside = BuildHull(prefab.transform, src, glow, key);
        }
        else
        {
            Log.LogError("[KangShip] no hull source loaded; the ship is only its core, beam and portal");
        }

        Transform core = new GameObject("Core").transform;
        core.SetParent(prefab.transform, false);
        // Placing the core at the hull's underside puts ShipVessel.Muzzle, and so the shell
        // origin, at the bottom of the ship.
        core.localPosition = Vector3.down * underside;

        Light light = core.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = KangVfx.Magenta;
        light.range = 30f;
        // Starts dark; ShipVessel.Update sets intensity, range and colour every frame from charge
        // and size.
        light.intensity = 0f;
        light.shadows = LightShadows.None;

        Renderer orb = Part(core, "Orb", SphereMesh(), KangVfx.RewindAfterimage);

        if (orb)
        {
            // In the glow list the orb's alpha follows the same ramp that ShipVessel.Update writes
            // to the hull shells.
            glow.Add(orb);
        }

        // These references point into the prefab's own children. Instantiate remaps them to each
        // copy's children.
        vessel.core = core;
        vessel.coreLight = light;
        vessel.coreOrb = orb ? orb.transform : null;
        vessel.glow = glow.ToArray();
        return prefab;
    }

    // Copies the source's meshes under a "Hull" child, laid flat and scaled to
    // ShipLength, each with a glow shell. Returns the depth of its underside.
    private static float BuildHull(Transform root, GameObject src, List<Renderer> glow, string key)
    {
        // Lower levels of detail would double the hull.
        HashSet<Renderer> skip = new HashSet<Renderer>();

        foreach (LODGroup group in src.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods = group.GetLODs();

            // Starting at 1 keeps LOD 0, the most detailed level, and skips every other level.
            for (int i = 1; i < lods.Length; i++)
            {
                foreach (Renderer r in lods[i].renderers)
                {
                    if (r)
                    {
                        skip.Add(r);
                    }
                }
            }
        }

        List<(Mesh mesh, Matrix4x4 local, Material[] mats)> parts = new List<(Mesh mesh, Matrix4x4 local, Material[] mats)>();
        Matrix4x4 toSrc = src.transform.worldToLocalMatrix;
        Bounds bounds = default;
        bool any = false;

        foreach (MeshRenderer mr in src.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (skip.Contains(mr) || !mr.enabled || !mr.TryGetComponent(out MeshFilter mf) || !mf.sharedMesh)
            {
                continue;
            }

            // Maps the renderer's space into the source root's space by way of world space. This
            // matrix places each part and its bounds.
            Matrix4x4 local = toSrc * mr.transform.localToWorldMatrix;
            parts.Add((mf.sharedMesh, local, mr.sharedMaterials));

            Bounds mb = mf.sharedMesh.bounds;

            // The three low bits of c pick each axis's sign, so c = 5 is the corner at +x, -y, +z.
            // Transforming all eight corners bounds rotated parts correctly.
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = local.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, new Vector3(
                    (c & 1) == 0 ? -1f : 1f,
                    (c & 2) == 0 ? -1f : 1f,
                    (c & 4) == 0 ? -1f : 1f)));

                // The first corner seeds the box, since encapsulating into a default Bounds would
                // drag the origin in.
                if (!any)
                {
                    bounds = new Bounds(corner, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(corner);
                }
            }
        }

        if (!any)
        {
            Log.LogError("[KangShip] " + key + " has no mesh renderers");
            // Same fallback depth that BuildShip uses without a hull.
            return 4f;
        }

        // Lay the thinnest axis vertical and the longer horizontal one along z.
        Vector3 size = bounds.size;
        // Example: size (2, 10, 30) has x thinnest, so it is turned 90° about z. Its extent
        // becomes (10, 2, 30), which needs no yaw, and scale is 26 / 30 ≈ 0.867. Since every turn
        // is a multiple of 90°, the absolute rotated size gives the new axis extents.
        Quaternion rot = size.x <= size.y && size.x <= size.z
            ? Quaternion.Euler(0f, 0f, 90f)
            : size.z < size.y ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
        Vector3 extent = Abs(rot * size);

        if (extent.x > extent.z)
        {
            // A 90° yaw swaps x and z so the longer horizontal extent lies along z.
            rot = Quaternion.Euler(0f, 90f, 0f) * rot;
            extent = Abs(rot * size);
        }

        float scale = ShipLength / Mathf.Max(0.01f, extent.z);

        Transform hull = new GameObject("Hull").transform;
        hull.SetParent(root, false);
        hull.localRotation = rot;
        hull.localScale = Vector3.one * scale;
        // Shifts the hull so that the centre of the scaled, rotated bounds sits on the root's
        // origin.
        hull.localPosition = -(rot * (bounds.center * scale));

        // Shared by all parts, so each source material is tinted only once.
        Dictionary<Material, Material> cache = new Dictionary<Material, Material>();

        foreach ((Mesh mesh, Matrix4x4 local, Material[] mats) in parts)
        {
            GameObject part = new GameObject(mesh.name);
            part.transform.SetParent(hull, false);
            // Splits the part matrix into position, rotation and lossy scale under the scaled,
            // rotated Hull.
            part.transform.localPosition = (Vector3)local.GetColumn(3);
            part.transform.localRotation = local.rotation;
            part.transform.localScale = local.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            Material[] tinted = new Material[mats.Length];

            for (int i = 0; i < tinted.Length; i++)
            {
                tinted[i] = HullMaterial(mats[i], cache);
            }

            renderer.sharedMaterials = tinted;

            Renderer shell = Part(part.transform, "Glow", mesh, KangVfx.RewindAfterimage);

            if (shell)
            {
                // The glow copy uses the same mesh, scaled by 1.02 about the part's origin, and
                // joins the alpha ramp.
                shell.transform.localScale = Vector3.one * 1.02f;
                glow.Add(shell);
            }
        }

        // The hull is centred on the root, so its underside lies half the vertical extent below.
        // In the example above that is 2 × 0.867 × 0.5 ≈ 0.87 m.
        float underside = extent.y * scale * 0.5f;
        Log.LogInfo(string.Format("[KangShip] hull={0} parts={1} size={2} scale={3:0.###} underside={4:0.##}m",
            key, parts.Count, size, scale, underside));
        return underside;
    }

    private static Vector3 Abs(Vector3 v)
    {
        return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    }

    private static Material HullMaterial(Material src, Dictionary<Material, Material> cache)
    {
        if (!src)
        {
            // A null source slot stays null in the tinted array.
            return null;
        }

        if (cache.TryGetValue(src, out Material mat))
        {
            return mat;
        }

        mat = new Material(KangVfx.TintMaterial(src, KangVfx.Magenta, KangVfx.Cyan))
        {
            name = src.name + "KangShip"
        };

        if (mat.HasProperty(ColorId))
        {
            // Multiplying by HullShade, whose channels are all below 1, darkens the tinted colour
            // and shifts it toward violet.
            mat.SetColor(ColorId, mat.GetColor(ColorId) * HullShade);
        }

        return cache[src] = mat;
    }

    private static Renderer Part(Transform parent, string name, Mesh mesh, Material mat)
    {
        // Callers check for null, so a missing mesh or material leaves out that part without an
        // error.
        if (!mesh || !mat)
        {
            return null;
        }

        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;

        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        // One slot per submesh, and at least one, all filled with the same material.
        Material[] mats = new Material[Mathf.Max(1, mesh.subMeshCount)];

        for (int i = 0; i < mats.Length; i++)
        {
            mats[i] = mat;
        }

        renderer.sharedMaterials = mats;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private static Mesh SphereMesh()
    {
        // The primitive only lends its built-in sphere mesh. The GameObject is destroyed, and the
        // mesh reference is kept.
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Mesh mesh = sphere.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(sphere);
        return mesh;
    }

    private static GameObject TintedClone(string key, string name)
    {
        GameObject src = KangPassives.TryLoad<GameObject>(key);

        if (!src)
        {
            return null;
        }

        // Non-networked clone, tinted in place so the source asset is left unchanged.
        GameObject clone = PrefabAPI.InstantiateClone(src, name, false);
        KangVfx.Tint(clone, KangVfx.Magenta, KangVfx.Cyan);
        return clone;
    }

    private static GameObject BuildPortal()
    {
        if (!KangVfx.RiftOpen)
        {
            return null;
        }

        GameObject portal = PrefabAPI.InstantiateClone(KangVfx.RiftOpen, "KangShipPortal", false);

        EffectComponent effect = portal.GetComponent<EffectComponent>();
        // applyScale lets OpenPortal's EffectData.scale take effect. Hierarchy scaling below makes
        // the particles follow that transform scale.
        effect.applyScale = true;
        effect.soundName = "";

        foreach (ParticleSystem ps in portal.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        // On failed registration the builder returns null, and OpenPortal then does nothing.
        if (!ContentAddition.AddEffect(portal))
        {
            return null;
        }

        return portal;
    }

    private static GameObject BuildExplosion()
    {
        if (!KangVfx.BigExplosion)
        {
            return null;
        }

        GameObject explosion = PrefabAPI.InstantiateClone(KangVfx.BigExplosion, "KangShipExplosion", false);
        // The explosion carries the impact sound, so each shell hit plays it.
        explosion.GetComponent<EffectComponent>().soundName = ShellImpactSound;

        if (!ContentAddition.AddEffect(explosion))
        {
            return null;
        }

        return explosion;
    }

    private static GameObject BuildShell()
    {
        GameObject src = KangPassives.TryLoad<GameObject>("RoR2/Base/Mage/MageLightningboltBasic.prefab");

        if (!src)
        {
            Log.LogError("[KangShip] shell source missing; Ship's Barrage fires nothing");
            return null;
        }

        // Networked clone, since it is registered as a projectile below.
        GameObject shell = PrefabAPI.InstantiateClone(src, "KangShipShell", true);

        // The next five loops strip the source's single-target, overlap, beam, steering and
        // target-finding behaviour, so only the impact explosion set up below acts.
        foreach (ProjectileSingleTargetImpact c in shell.GetComponents<ProjectileSingleTargetImpact>())
        {
            Object.DestroyImmediate(c);
        }

        foreach (ProjectileOverlapAttack c in shell.GetComponents<ProjectileOverlapAttack>())
        {
            Object.DestroyImmediate(c);
        }

        foreach (ProjectileProximityBeamController c in shell.GetComponents<ProjectileProximityBeamController>())
        {
            Object.DestroyImmediate(c);
        }

        foreach (ProjectileSteerTowardTarget c in shell.GetComponents<ProjectileSteerTowardTarget>())
        {
            Object.DestroyImmediate(c);
        }

        foreach (ProjectileDirectionalTargetFinder c in shell.GetComponents<ProjectileDirectionalTargetFinder>())
        {
            Object.DestroyImmediate(c);
        }

        ProjectileImpactExplosion impact = shell.GetComponent<ProjectileImpactExplosion>();

        if (!impact)
        {
            impact = shell.AddComponent<ProjectileImpactExplosion>();
        }

        // A 5 m blast at full damage with no falloff that never hits its owner. It explodes on the
        // first enemy or world contact, or expires after 3 s.
        impact.blastRadius = 5f;
        impact.blastDamageCoefficient = 1f;
        impact.blastProcCoefficient = 1f;
        impact.falloffModel = BlastAttack.FalloffModel.None;
        impact.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
        impact.destroyOnEnemy = true;
        impact.destroyOnWorld = true;
        impact.impactOnWorld = true;
        impact.timerAfterImpact = false;
        impact.lifetime = 3f;
        impact.fireChildren = false;
        impact.childrenCount = 0;
        impact.applyDot = false;

        if (impact.timedDebuffs != null)
        {
            impact.timedDebuffs.Clear();
        }

        // Both effects are Explosion, which is null if BuildExplosion failed.
        impact.impactEffect = Explosion;
        impact.explosionEffect = Explosion;
        impact.expiredEffect = null;

        ProjectileSimple simple = shell.GetComponent<ProjectileSimple>();

        if (simple)
        {
            // Straight flight at 90 units per second, with oscillation off.
            simple.desiredForwardSpeed = 90f;
            simple.lifetime = 4f;
            simple.oscillate = false;
        }

        ProjectileController controller = shell.GetComponent<ProjectileController>();
        controller.procCoefficient = 1f;
        KangVfx.SetFlightLoop(controller, "Play_item_void_missle_fly_loop", "Stop_item_void_missle_fly_loop");

        GameObject ghostSrc = KangPassives.TryLoad<GameObject>("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterSmallGhost.prefab");

        if (ghostSrc)
        {
            // The ghost is replaced by a tinted clone. If the ghost source is missing, the
            // source's own ghost stays.
            GameObject ghost = PrefabAPI.InstantiateClone(ghostSrc, "KangShipShellGhost", false);
            KangVfx.Tint(ghost, KangVfx.Magenta, KangVfx.Cyan);
            controller.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
            controller.ghostPrefab = ghost;
        }

        // Registered even when parts above fell back, so Ship's Barrage still has a shell to fire.
        ContentAddition.AddProjectile(shell);
        return shell;
    }
}
