// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Textures hold real pixels (row 0 is the bottom row, as in Unity); PNG/JPG through StbImageSharp.

using System;
using System.IO;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        // Pixels, width * height, bottom row first. A member-wise clone shares the array until it
        // first touches it; the owner check gives it its own copy then.
        private Color[] pixels = new Color[0];
        private object pixelOwner;
        private int w, h;

        public virtual int width { get => w; set => HostResize(value, h); }
        public virtual int height { get => h; set => HostResize(w, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
        public virtual bool isReadable { get; protected set; } = true;

        internal Color[] HostPixels
        {
            get
            {
                if (!ReferenceEquals(pixelOwner, this))
                {
                    pixels = (Color[])pixels.Clone();
                    pixelOwner = this;
                }
                return pixels;
            }
        }

        internal void HostResize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size must not be negative");
            w = width;
            h = height;
            pixels = new Color[width * height];
            pixelOwner = this;
        }

        internal void HostSetPixels(Color[] source, int width, int height)
        {
            w = width;
            h = height;
            pixels = source;
            pixelOwner = this;
        }

        internal static int HostMipCount(int width, int height, bool mipChain)
        {
            if (!mipChain) return 1;
            int n = 1, s = Math.Max(width, height);
            while (s > 1) { s >>= 1; n++; }
            return n;
        }

        // Bilinear sample at normalised (u, v), edges clamped; used where a copy changes size.
        internal Color HostSample(float u, float v)
        {
            var px = HostPixels;
            if (w == 0 || h == 0) return new Color(0f, 0f, 0f, 0f);
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color At(int i, int j) => px[Mathf.Clamp(j, 0, h - 1) * w + Mathf.Clamp(i, 0, w - 1)];
            Color a = Lerp(At(x0, y0), At(x0 + 1, y0), fx);
            Color b = Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx);
            return Lerp(a, b, fy);
        }

        private static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        internal void HostCheckReadable()
        {
            if (!isReadable)
                throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D white;

        private Texture2D() : this(0, 0, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            name = "";
            format = textureFormat;
            this.mipChain = mipChain;
            HostResize(width, height);
            mipmapCount = HostMipCount(width, height, mipChain);
        }

        private bool mipChain;

        public TextureFormat format { get; private set; }
        public bool streamingMipmaps { get; set; }
        public int loadedMipmapLevel => 0;
        public int requestedMipmapLevel { get; set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var px = white.HostPixels;
                    for (int i = 0; i < px.Length; i++) px[i] = new Color(1f, 1f, 1f, 1f);
                }
                return white;
            }
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            return y * width + x;
        }

        public Color GetPixel(int x, int y)
        {
            HostCheckReadable();
            return width == 0 || height == 0 ? new Color(0f, 0f, 0f, 0f) : HostPixels[Index(x, y)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            HostCheckReadable();
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            HostPixels[y * width + x] = color;
        }

        public Color GetPixelBilinear(float u, float v)
        {
            HostCheckReadable();
            return HostSample(u, v);
        }

        public Color[] GetPixels()
        {
            HostCheckReadable();
            return (Color[])HostPixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            HostCheckReadable();
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException($"Texture2D.SetPixels: {colors?.Length ?? 0} pixels given, {width * height} needed");
            Array.Copy(colors, HostPixels, colors.Length);
        }

        public Color32[] GetPixels32()
        {
            HostCheckReadable();
            var px = HostPixels;
            var o = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) o[i] = px[i];
            return o;
        }

        public void SetPixels32(Color32[] colors)
        {
            HostCheckReadable();
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException($"Texture2D.SetPixels32: {colors?.Length ?? 0} pixels given, {width * height} needed");
            var px = HostPixels;
            for (int i = 0; i < px.Length; i++) px[i] = colors[i];
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// Only the readability flag changes here, and updateMipmaps is ignored. Unity would upload
        /// the pixels to the GPU and rebuild the mip levels when asked.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            HostCheckReadable();
            if (makeNoLongerReadable) isReadable = false;
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        public bool Reinitialize(int width, int height)
        {
            HostCheckReadable();
            HostResize(width, height);
            mipmapCount = HostMipCount(width, height, mipChain);
            return true;
        }

        /// <summary>
        /// An empty body that leaves the pixels and format as they are, whereas Unity compresses
        /// the texture and changes its format.
        /// </summary>
        public void Compress(bool highQuality) { }

        // Copies from RenderTexture.active (the screen when none: the host shows nothing, so black).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            HostCheckReadable();
            RenderTexture from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            var dst = HostPixels;
            Color[] src = from ? from.HostPixels : null;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    int rx = sx + x, ry = sy + y;
                    bool inside = from && rx >= 0 && ry >= 0 && rx < from.width && ry < from.height;
                    dst[dy * width + dx] = inside ? src[ry * from.width + rx] : new Color(0f, 0f, 0f, 1f);
                }
        }

        internal bool HostLoad(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try
            {
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Data == null) return false;
            int iw = img.Width, ih = img.Height;
            var px = new Color[iw * ih];
            // The file's first row is the top row; Unity's first row is the bottom one.
            for (int y = 0; y < ih; y++)
                for (int x = 0; x < iw; x++)
                {
                    int s = ((ih - 1 - y) * iw + x) * 4;
                    px[y * iw + x] = new Color(img.Data[s] / 255f, img.Data[s + 1] / 255f, img.Data[s + 2] / 255f, img.Data[s + 3] / 255f);
                }
            HostSetPixels(px, iw, ih);
            mipmapCount = HostMipCount(iw, ih, mipChain);
            isReadable = !markNonReadable;
            return true;
        }

        internal byte[] HostEncodePng()
        {
            HostCheckReadable();
            int iw = width, ih = height;
            var px = HostPixels;
            var data = new byte[iw * ih * 4];
            for (int y = 0; y < ih; y++)
                for (int x = 0; x < iw; x++)
                {
                    Color32 c = px[y * iw + x];
                    int d = ((ih - 1 - y) * iw + x) * 4;
                    data[d] = c.r; data[d + 1] = c.g; data[d + 2] = c.b; data[d + 3] = c.a;
                }
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(data, iw, ih, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            name = "";
            this.depth = depth;
            this.format = format;
            HostResize(width, height);
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        /// <summary>
        /// Every call builds a new texture and ignores readWrite, whereas Unity may hand back a
        /// pooled temporary of matching size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp) Destroy(temp);
        }

        /// <summary>
        /// Create always reports true and Release frees nothing, because the pixels already exist
        /// from the constructor. Unity creates and frees the GPU resource in these calls.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            // The pivot is given normalised and kept in pixels, as Unity reports it.
            return new Sprite
            {
                name = "",
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    public static partial class Graphics
    {
        // Copies the source into the destination, resampled to the destination's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            Texture to = dest ? dest : null;
            if (!source || to is null) return;
            HostCopyScaled(source, to);
        }

        /// <summary>
        /// The material is ignored, so the pixels are only copied or resampled. Unity draws the
        /// source through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (!src || !dst) return;
            if (src.width != dst.width || src.height != dst.height)
                throw new ArgumentException("Graphics.CopyTexture: source and destination sizes differ");
            Array.Copy(src.HostPixels, dst.HostPixels, src.HostPixels.Length);
        }

        private static void HostCopyScaled(Texture source, Texture dest)
        {
            var dst = dest.HostPixels;
            int dw = dest.width, dh = dest.height;
            if (source.width == dw && source.height == dh)
            {
                Array.Copy(source.HostPixels, dst, dst.Length);
                return;
            }
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                    dst[y * dw + x] = source.HostSample((x + 0.5f) / dw, (y + 0.5f) / dh);
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            return tex.HostLoad(data, markNonReadable);
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            return tex.HostEncodePng();
        }
    }
}
