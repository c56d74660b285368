// Plain stand-in for the Unity engine's textures, sprites and sprite renderers: pixels are kept
// in memory (bottom row first, as in the engine) so they can be read back; nothing is drawn.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// mipChain is ignored here and only one level of pixels is kept; a Unity texture made with
    /// mipChain true also holds smaller mipmap levels.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    public class Texture2D : Object
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size must not be negative.");
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        /// <summary>A copy of the pixels, bottom row first.</summary>
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, width, height, colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("Texture2D.SetPixels32: the block lies outside the texture.");
            if (colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Texture2D.SetPixels32: fewer colors than pixels in the block.");
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            var c32 = new Color32[colors.Length];
            for (int i = 0; i < colors.Length; i++) c32[i] = colors[i];
            SetPixels32(c32);
        }

        /// <summary>
        /// Apply does nothing here, because the pixels are only kept in memory. In Unity, Apply
        /// uploads the changed pixels to the graphics card, and they are not drawn until it is
        /// called.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }

        internal void Replace(int w, int h, Color32[] px) { width = w; height = h; pixels = px; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG (or JPG) bytes into the texture, which takes the picture's size.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img?.Data == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            // The decoder gives the top row first; the engine keeps the bottom row first.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Replace(w, h, px);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Local bounds in world units, with the pivot at the origin.</summary>
        public Bounds bounds { get; private set; }

        /// <summary>
        /// extrude and meshType are ignored here and no mesh is built; in Unity they shape the mesh
        /// generated for the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            float w = rect.width, h = rect.height;
            return new Sprite
            {
                texture = texture, pixelsPerUnit = pixelsPerUnit,
                bounds = new Bounds(new Vector3((0.5f - pivot.x) * w / pixelsPerUnit, (0.5f - pivot.y) * h / pixelsPerUnit, 0f),
                                    new Vector3(w / pixelsPerUnit, h / pixelsPerUnit, 0f)),
            };
        }
    }

    public sealed class Material : Object { }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material m_SharedMaterial;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private int m_SortingOrder;

        private static readonly object LayerLock = new object();
        private static readonly List<string> LayerNames = new List<string> { "Default" };

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_SharedMaterial; set => m_SharedMaterial = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public int sortingLayerID { get => m_SortingLayerID; set => m_SortingLayerID = value; }

        /// <summary>
        /// Name of the sorting layer, kept in step with sortingLayerID through a table shared by all
        /// renderers: "Default" is 0 and a name not seen before gets the next id.
        /// </summary>
        public string sortingLayerName
        {
            get { lock (LayerLock) return m_SortingLayerID >= 0 && m_SortingLayerID < LayerNames.Count ? LayerNames[m_SortingLayerID] : ""; }
            set
            {
                string name = value ?? "Default";
                lock (LayerLock)
                {
                    int id = LayerNames.IndexOf(name);
                    if (id < 0) { id = LayerNames.Count; LayerNames.Add(name); }
                    m_SortingLayerID = id;
                }
            }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private SpriteMaskInteraction m_MaskInteraction;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public SpriteMaskInteraction maskInteraction { get => m_MaskInteraction; set => m_MaskInteraction = value; }
    }

    public sealed class Animator : Behaviour { }
}
