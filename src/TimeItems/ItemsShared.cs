/*
 * Holds the helpers the time items share: blocking addressable loads, icon lookup with a fallback,
 * and pickup model cloning with recolouring. It also creates and registers ItemDefs and BuffDefs
 * through R2API ContentAddition, adds their language strings, counts items and spawns networked
 * effects. AddItem and Lang append the same four token suffixes, so one prefix links a def to its
 * strings.
 */
using System;
using BepInEx.Logging;
using EntityStates;
using HG;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace KangMod.TimeItems
{
    // Shared loading, registration and feedback for the time-theme items.
    internal static class ItemsShared
    {
        /// <summary>
        /// Reports icons that fell back to the mystery icon.
        /// </summary>
        public static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("KangMod.Items");

        /// <summary>
        /// Addressable keys for item tier assets, passed to AddItem as tierKey.
        /// </summary>
        public const string Tier1 = "RoR2/Base/Common/Tier1Def.asset";
        public const string Tier2 = "RoR2/Base/Common/Tier2Def.asset";
        public const string Tier3 = "RoR2/Base/Common/Tier3Def.asset";
        public const string Lunar = "RoR2/Base/Common/LunarTierDef.asset";

        private const string MysteryIcon = "RoR2/Base/Common/MiscIcons/texMysteryIcon.png";

        // Synchronous.
        public static T Load<T>(string key) where T : UnityEngine.Object
        {
            // WaitForCompletion blocks the calling thread until the asset has loaded.
            return Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
        }

        // Our sprite from icons/, or the RoR2 mystery icon. Never null.
        public static Sprite Icon(string name)
        {
            // Any falsy result from KangIcons triggers the fallback below.
            var sprite = KangIcons.Get(name);
            if (sprite) return sprite;
            Log.LogWarning($"[KangItems] icons/{name}.png missing, using the mystery icon");
            return Load<Sprite>(MysteryIcon);
        }

        // A stock pickup model cloned and tinted, then each material's colour multiplied by the base
        // tint mixed 35% toward white.
        public static GameObject Pickup(string key, string name, Color overlayBase, Color overlayDetail)
        {
            // The clone is registered without network registration, as a pickup display model.
            var pickup = PrefabAPI.InstantiateClone(Load<GameObject>(key), name, false);
            KangVfx.Tint(pickup, overlayBase, overlayDetail);

            // Lerp moves the base 35% toward white: a base of (1, 0.5, 0) gives (1, 0.675, 0.35).
            var detail = Color.Lerp(overlayBase, Color.white, 0.35f);
            foreach (var renderer in pickup.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are recoloured; particle and other
                // renderers keep their materials.
                if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
                var mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    // Materials without a _Color property are left as they are.
                    if (!m || !m.HasProperty(ColorId)) continue;
                    var c = m.GetColor(ColorId);
                    mats[i] = new Material(m) { name = m.name + "_" + name };   // never mutate the stock asset
                    // The channels multiply and alpha is kept: a colour of (0.8, 0.8, 0.8) with
                    // the detail above becomes (0.8, 0.54, 0.28).
                    mats[i].SetColor(ColorId, new Color(c.r * detail.r, c.g * detail.g, c.b * detail.b, c.a));
                }
                // The sharedMaterials getter returns a copy of the array, so edits only take
                // effect once it is assigned back.
                renderer.sharedMaterials = mats;
            }
            return pickup;
        }

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// The tier is set through the private _itemTierDef field, using reflection.
        /// </summary>
        private static readonly System.Reflection.FieldInfo tierDefField = typeof(ItemDef).GetField(
            "_itemTierDef", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        public static ItemDef AddItem(string name, string token, string tierKey, string icon, GameObject model,
            params ItemTag[] tags)
        {
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.nameToken = token + "_NAME";
            def.pickupToken = token + "_PICKUP";
            def.descriptionToken = token + "_DESC";
            def.loreToken = token + "_LORE";
            // Loads the tier asset synchronously and stores it in the private field.
            tierDefField.SetValue(def, Load<ItemTierDef>(tierKey));
            def.pickupIconSprite = Icon(icon);
            def.pickupModelPrefab = model;
            def.tags = tags;
            def.canRemove = true;
            ContentAddition.AddItemDef(def);
            return def;
        }

        public static BuffDef AddBuff(string name, string icon, Color color, bool canStack, bool isDebuff, bool isCooldown)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.iconSprite = Icon(icon);
            def.buffColor = color;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            def.isCooldown = isCooldown;
            ContentAddition.AddBuffDef(def);
            return def;
        }

        public static void Lang(string token, string name, string pickup, string desc, string lore)
        {
            LanguageAPI.Add(token + "_NAME", name);
            LanguageAPI.Add(token + "_PICKUP", pickup);
            LanguageAPI.Add(token + "_DESC", desc);
            LanguageAPI.Add(token + "_LORE", lore);
        }

        /// <summary>
        /// Counts are zero when there is no body or inventory.
        /// </summary>
        public static int Count(CharacterBody body, ItemDef def)
        {
            return (body && body.inventory) ? body.inventory.GetItemCountEffective(def) : 0;
        }

        public static void Fx(GameObject prefab, Vector3 origin, float scale)
        {
            // Null prefabs are skipped; the final true sends the effect to clients as well.
            if (prefab) EffectManager.SpawnEffect(prefab, new EffectData { origin = origin, scale = scale }, true);
        }
    }
}
