/*
 * Get turns a name into a sprite from a PNG in the icons folder beside the assembly, built as a
 * mipmapped, clamped, bilinear texture wrapped in a centred sprite at 100 pixels per unit, and
 * stores the outcome under that name.
 */
using System;
using UnityEngine;

namespace KangMod
{
    // PNGs beside the mod's assembly, loaded on demand. Each image is loaded once and cached, misses included.
    public static class KangIcons
    {
        // The `icons` folder beside the mod's assembly.
        private const string ProgramSpritesFolder = "icons";
        /// <summary>
        /// Resolved on the first load; with no assembly directory it falls back to a relative icons
        /// path.
        /// </summary>
        private static string folder;
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> cache = new System.Collections.Generic.Dictionary<string, Sprite>();

        public static Sprite Get(string name)
        {
            // Null or empty names return null and are never cached.
            if (string.IsNullOrEmpty(name)) return null;
            Sprite sprite;
            // A cached null also returns here, so a missing or broken icon is looked up once.
            if (cache.TryGetValue(name, out sprite))
                return sprite;

            try
            {
                folder ??= System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(KangIcons).Assembly.Location) ?? "", ProgramSpritesFolder);
                string path = System.IO.Path.Combine(folder, name + ".png");
                if (System.IO.File.Exists(path))
                {
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "texKang" + name };
                    if (ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path), true))
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                        sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100);
                        sprite.name = "Kang" + name;
                    }
                    else
                    {
                        // A file that fails to decode leaves sprite null, and that null is cached.
                        UnityEngine.Object.Destroy(tex);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[KangIcons] could not load icon '" + name + "': " + e.Message);
                sprite = null;
            }
            cache[name] = sprite;
            return sprite;
        }
    }
}
