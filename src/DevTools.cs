/*
 * Writes diagnostic dumps of character assets to a folder on disk. DumpRigOf loads one body
 * prefab, hands its model to KangModel.DumpRig, then applies the first skin to a throwaway copy of
 * the model. From that copy it exports textures, bakes each skinned renderer to an OBJ and lists
 * every bone in model space. DumpBodies walks the fixed key list and writes one text report per
 * prefab: stats, state machines, default skills, child locator entries and which probe animator
 * states each layer holds. Every asset load blocks with WaitForCompletion, and both model copies
 * are destroyed in finally blocks.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace KangMod
{
    public static class DevTools
    {
        /// <summary>
        /// Addressable keys of the body prefabs that DumpBodies reports on; it writes one file for
        /// each key that loads.
        /// </summary>
        static readonly string[] BaseKeys =
        {
            @"RoR2/Base/Engi/EngiBody.prefab", @"RoR2/Base/Mage/MageBody.prefab",
            @"RoR2/Base/Captain/CaptainBody.prefab", @"RoR2/Base/Commando/CommandoBody.prefab",
            @"RoR2/Base/Loader/LoaderBody.prefab", @"RoR2/Base/Treebot/TreebotBody.prefab",
            @"RoR2/DLC1/Railgunner/RailgunnerBody.prefab", @"RoR2/DLC2/Seeker/SeekerBody.prefab",
            @"RoR2/DLC2/FalseSon/FalseSonBody.prefab", @"RoR2/DLC2/Chef/ChefBody.prefab"
        };
        /// <summary>
        /// Animator state names that are looked up by hash in every layer; a layer's line lists
        /// only the names it actually has.
        /// </summary>
        static readonly string[] ProbeStates =
        {
            "Cast1Left", "Cast1Right", "FireGauntletLeft", "FireGauntletRight", "HoldGauntletsUp",
            "PrepFlamethrower", "Flamethrower", "ExitFlamethrower", "ChargeNovaBomb", "FireNovaBomb",
            "PrepWall", "FireWall", "FlyUp", "PrepTurret", "PlaceTurret", "PrepHarpoons", "IdleHarpoons",
            "ChargeGrenades", "FireMineRight", "PrepSupplyDrop", "PrepSupplyDropLoop", "CallSupplyDrop",
            "PrepAirstrike", "CallAirstrike1", "FireTazer", "ChargeCaptainShotgun", "FireCaptainShotgun",
            "PalmBlastPrep", "PalmBlastLoop", "PalmBlastFinish", "UnseenHandPrep", "UnseenHandFinish",
            "LaserChargeIntro", "FireLaserLoop", "RaiseGauntlets", "FireLunarSpike", "ThrowGrenade", "ThrowMine",
        };

        /// <summary>
        /// Does not create dir itself, so the folder must already exist before the OBJ, PNG and
        /// bones_modelspace.txt files are written.
        /// </summary>
        public static void DumpRigOf(string bodyKey, string dir)
        {
            // Blocking load; the body must carry a ModelLocator with a model transform, because
            // the result is used without a check.
            var body = Addressables.LoadAssetAsync<GameObject>(bodyKey).WaitForCompletion();
            var modelTransform = body.GetComponent<ModelLocator>().modelTransform;
            KangModel.DumpRig(modelTransform, dir);

            // The skin swap below changes sharedMesh on renderers, so it is done on an instance
            // and never on the loaded prefab.
            var clone = Object.Instantiate(modelTransform.gameObject);
            try
            {
                var text = new StringBuilder();
                // Only the first skin is read. Its params are used directly when assigned,
                // otherwise they are loaded from the address stored on the skin.
                var skinDef = clone.GetComponentInChildren<ModelSkinController>().skins[0];
                var skinParams = skinDef.skinDefParams ? skinDef.skinDefParams : Addressables.LoadAssetAsync<SkinDefParams>(skinDef.skinDefParamsAddress.RuntimeKey).WaitForCompletion();
                foreach (var mr in skinParams.meshReplacements)
                {
                    var mesh = mr.mesh ? mr.mesh : Addressables.LoadAssetAsync<Mesh>(mr.meshAddress.RuntimeKey).WaitForCompletion();
                    // Renderers are matched by name, inactive ones included; the found flag in the
                    // log line shows whether a replacement had a target.
                    var smr = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == mr.renderer.name);
                    text.AppendLine($"meshReplacement {mr.renderer.name} -> {(mesh ? mesh.name : "null")} readable={mesh && mesh.isReadable} found={(bool)smr}");
                    if (smr && mesh) smr.sharedMesh = mesh;
                }
                foreach (var info in skinParams.rendererInfos)
                {
                    // Falls back to the material address only when it is set and its runtime key
                    // is valid; renderer entries with no material are skipped.
                    var material = info.defaultMaterial ? info.defaultMaterial : info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey).WaitForCompletion() : null;
                    if (!material) continue;
                    text.AppendLine($"material {(info.renderer ? info.renderer.name : "?")} {material.name} shader={material.shader.name} props={string.Join(",", material.GetTexturePropertyNames())}");
                    foreach (var prop in material.GetTexturePropertyNames())
                    {
                        var texture = material.GetTexture(prop);
                        // The file name is the material name joined to the property name, e.g.
                        // material mat with _MainTex gives mat_MainTex.png.
                        if (texture) KangModel.DumpTexture(texture, Path.Combine(dir, material.name + prop + ".png"));
                    }
                }
                foreach (var smr in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // BakeMesh snapshots the renderer's current pose into a temporary mesh, which
                    // is destroyed once its OBJ text and vertex count are taken.
                    var mesh = new Mesh();
                    smr.BakeMesh(mesh);
                    File.WriteAllText(Path.Combine(dir, "baked_" + smr.name + ".obj"), Obj(mesh, smr.transform, clone.transform));
                    text.AppendLine($"smr {smr.name} verts={mesh.vertexCount} bones={smr.bones.Length}");
                    Object.Destroy(mesh);
                    foreach (var bone in smr.bones)
                    {
                        // Bone matrix relative to the clone root. The 16 values go through the
                        // single-index accessor, which runs column by column. Round-trip format
                        // and invariant culture let them parse back exactly on any locale.
                        var model = clone.transform.worldToLocalMatrix * bone.localToWorldMatrix;
                        text.AppendLine("  bone " + bone.name + " parent=" + (bone.parent ? bone.parent.name : "-") + " model=" + string.Join(" ", Enumerable.Range(0, 16).Select(k => model[k].ToString("R", CultureInfo.InvariantCulture))));
                    }
                }
                File.WriteAllText(Path.Combine(dir, "bones_modelspace.txt"), text.ToString());
            }
            finally
            {
                Object.Destroy(clone);
            }
        }

        /// <summary>
        /// Creates dir, then writes dir/prefabName.txt for each key; a key that fails to load is
        /// released and skipped.
        /// </summary>
        public static void DumpBodies(string dir)
        {
            Directory.CreateDirectory(dir);
            foreach (var key in BaseKeys)
            {
                var handle = Addressables.LoadAssetAsync<GameObject>(key);
                var prefab = handle.WaitForCompletion();
                if (!prefab) { Addressables.Release(handle); continue; }
                var text = new StringBuilder();
                var body = prefab.GetComponent<CharacterBody>();
                var capsule = prefab.GetComponent<CapsuleCollider>();
                text.AppendLine($"body {prefab.name} hp={body.baseMaxHealth} dmg={body.baseDamage} speed={body.baseMoveSpeed} capsule h={(capsule ? capsule.height : 0f)} r={(capsule ? capsule.radius : 0f)}");
                text.AppendLine("components " + string.Join(",", prefab.GetComponents<Component>().Select(c => c.GetType().Name)));
                foreach (var machine in prefab.GetComponents<EntityStateMachine>()) text.AppendLine("esm " + machine.customName + " main=" + machine.mainStateType.typeName + " initial=" + machine.initialStateType.typeName);
                foreach (var skill in prefab.GetComponents<GenericSkill>())
                {
                    // The default skill is the family's first variant; a missing or empty family
                    // prints dashes.
                    var variant = skill.skillFamily && skill.skillFamily.variants.Length > 0 ? skill.skillFamily.variants[0].skillDef : null;
                    text.AppendLine("skill " + skill.skillName + " default=" + (variant ? variant.skillName : "-") + " state=" + (variant ? variant.activationState.typeName : "-") + " esm=" + (variant ? variant.activationStateMachineName : "-"));
                }
                var model = prefab.GetComponent<ModelLocator>().modelTransform;
                text.AppendLine($"model {model.name} localScale={model.localScale}");
                var clone = Object.Instantiate(model.gameObject);
                try
                {
                    var transform = clone.transform;
                    var locator = clone.GetComponent<ChildLocator>();
                    // The loop condition also covers a model without a ChildLocator. The y value
                    // is the child's height in the model's local space, to two decimals.
                    for (int i = 0; locator && i < locator.Count; i++)
                    {
                        var child = locator.FindChild(i);
                        text.AppendLine($"child {locator.FindChildName(i)} -> {(child ? Util.BuildPrefabTransformPath(transform, child) : "null")} y={(child ? transform.InverseTransformPoint(child.position).y : 0f):F2}");
                    }
                    var anim = clone.GetComponent<Animator>();
                    if (anim && anim.runtimeAnimatorController)
                    {
                        // A zero-length update ticks the animator once before its layers, states
                        // and parameters are read.
                        anim.Update(0f);
                        text.AppendLine($"animator {anim.runtimeAnimatorController.name} human={anim.isHuman} clips={anim.runtimeAnimatorController.animationClips.Length}");
                        for (int l = 0; l < anim.layerCount; l++) text.AppendLine($"layer {l} '{anim.GetLayerName(l)}' has={string.Join(",", ProbeStates.Where(s => anim.HasState(l, Animator.StringToHash(s))))}");
                        text.AppendLine("params " + string.Join(",", anim.parameters.Select(p => p.name)));
                    }
                }
                finally
                {
                    Object.Destroy(clone);
                }
                File.WriteAllText(Path.Combine(dir, prefab.name + ".txt"), text.ToString());
                Addressables.Release(handle);
            }
        }

        /// <summary>
        /// Builds Wavefront OBJ text for a mesh given in renderer space, moving each vertex into
        /// root space with root.worldToLocal times renderer.localToWorld. Vertices and UVs share
        /// indices, so each face uses the same number for v and vt, shifted to OBJ's 1-based
        /// counting: triangle 0,1,2 becomes f 1/1 2/2 3/3. Each submesh becomes its own group,
        /// named subN.
        /// </summary>
        static string Obj(Mesh mesh, Transform renderer, Transform root)
        {
            var m = root.worldToLocalMatrix * renderer.localToWorldMatrix;
            var text = new StringBuilder();
            foreach (var v in mesh.vertices) { var p = m.MultiplyPoint3x4(v); text.AppendLine(System.FormattableString.Invariant($"v {p.x:R} {p.y:R} {p.z:R}")); }
            foreach (var uv in mesh.uv) text.AppendLine(System.FormattableString.Invariant($"vt {uv.x:R} {uv.y:R}"));
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                text.AppendLine($"g sub{sub}");
                var triangles = mesh.GetTriangles(sub);
                for (int i = 0; i < triangles.Length; i += 3) text.AppendLine($"f {triangles[i] + 1}/{triangles[i] + 1} {triangles[i + 1] + 1}/{triangles[i + 1] + 1} {triangles[i + 2] + 1}/{triangles[i + 2] + 1}");
            }
            return text.ToString();
        }
    }
}
