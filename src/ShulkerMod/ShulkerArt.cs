using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ShulkerMod
{
    /// <summary>
    /// Sprites for the custom art set, loaded when the mod starts. PNG files in the art folder
    /// replace the placeholder art the mod draws itself.
    /// </summary>
    internal static class ShulkerArt
    {
        public static Sprite   ShellBase;          // Lower shell half.
        public static Sprite   ShellLid;           // Upper shell half.
        public static Sprite   Head;               // Head inside the shell.
        public static Sprite  Pupils;              // Pupils layer. Null when not in art folder.
        /// <summary>
        /// Only valid after Load, which always leaves at least one frame in BulletFrames.
        /// </summary>
        public static Sprite  Bullet => BulletFrames[0];   // First bullet flight frame.
        public static Sprite[] BulletFrames;       // Flight frames of the bullet; Bullet is the first one.
        public static Sprite[] TrailFrames;        // Trail sprites shown behind the bullet.
        /// <summary>A game object already on screen, to lend its sorting layer and material from.</summary>
        public static SpriteRenderer WorldStyle;

        /// <summary>
        /// Height of the first opaque pixel in the middle column of the shell base, in world units,
        /// counted off the pixels when loaded.
        /// </summary>
        public static float BaseInset { get; private set; }

        /// <summary>
        /// Copies material, layer and mask interaction from another renderer and resets the tint
        /// to white, so the sprite shows its own colors.
        /// </summary>
        public static void MatchStyle(SpriteRenderer sr, SpriteRenderer like)
        {
            // A null renderer on either side leaves everything unchanged.
            if (sr == null || like == null) return;
            if (like.sharedMaterial != null) sr.sharedMaterial = like.sharedMaterial;
            sr.gameObject.layer    = like.gameObject.layer;
            sr.maskInteraction     = like.maskInteraction;
            // White is the neutral tint, so a tint left over from the lending renderer is not
            // carried over.
            sr.color               = Color.white;
        }

        /// <summary>
        /// Reads the art folder. The shell base sets the pixels per unit for the shell and the head.
        /// Parts whose file is missing keep the plain placeholder drawn by the mod itself.
        /// </summary>
        public static void Load(string pluginDir)
        {
            string dir = Path.Combine(pluginDir, "art");
            var shell = LoadTex(dir, "shell_base.png");
            bool customShell = shell != null;
            // Pixels per unit equal the shell width, so the shell is always one world unit wide.
            // The placeholder is 16 px at 16 ppu, also one unit. The lid and head reuse this ppu,
            // so their sizes follow the shell's resolution.
            float ppu = shell != null ? shell.width : 16f;
            shell = shell ?? Placeholder(PlaceholderPart.Base);

            // Count the transparent pixels from the bottom of the middle column.
            Color32[] px = shell.GetPixels32();
            // GetPixels32 starts at the bottom row. With a 32 px shell and 4 clear rows in its
            // middle column, BaseInset is 4 / 32 = 0.125 units.
            int cx = shell.width / 2, inset = 0;
            while (inset < shell.height && px[inset * shell.width + cx].a < 128) inset++;
            // If the whole column is clear, the inset is 0 rather than the full height.
            BaseInset = inset < shell.height ? inset / ppu : 0f;
            // ShellSprite destroys the texture it is given, so the pixels must be read before this
            // call.
            ShellBase = ShellSprite(shell, ppu);
            ShellLid  = ShellSprite(LoadTex(dir, "shell_lid.png") ?? Placeholder(PlaceholderPart.Lid), ppu);
            Head      = MakeSprite(LoadTex(dir, "head.png") ?? Placeholder(PlaceholderPart.Head), ppu);
            var pupil = LoadTex(dir, "pupils.png");
            // Pupils have no placeholder. Their own width sets the ppu, so they are one unit wide
            // at any resolution.
            Pupils    = pupil != null ? MakeSprite(pupil, pupil.width) : null;

            // Bullet art is one file per flight frame, up to eight, with a single bullet picture
            // as the fallback.
            var bullets = new List<Sprite>();
            // Numbering stops at the first missing file, so frames after a gap are ignored.
            for (int i = 1; i <= 8; i++)
            {
                var t = LoadTex(dir, $"bullet_{i}.png");
                if (t == null) break;
                // At ppu = width × 1.35, a frame is 1 / 1.35 ≈ 0.74 units wide whatever its pixel
                // size.
                bullets.Add(MakeSprite(t, t.width * 1.35f));
            }
            // This fallback guarantees BulletFrames is never empty.
            if (bullets.Count == 0)
            {
                var one = LoadTex(dir, "bullet.png") ?? Placeholder(PlaceholderPart.Bullet);
                bullets.Add(MakeSprite(one, one.width * 1.35f));
            }
            BulletFrames = bullets.ToArray();

            // Trail sprites come from numbered files, with a particle picture or a plain white
            // square as the fallback.
            var trails = new List<Sprite>();
            // Counts down, so the highest-numbered trail comes first. A missing number is skipped
            // rather than ending the loop.
            for (int i = 3; i >= 1; i--)
            {
                var t = LoadTex(dir, $"trail_{i}.png");
                // Each trail sprite is 1 / 3.6 ≈ 0.28 units wide.
                if (t != null) trails.Add(MakeSprite(t, t.width * 3.6f));
            }
            if (trails.Count == 0)
            {
                var one = LoadTex(dir, "particle.png") ?? Solid(2, 2, Color.white);
                // One twelfth of a unit wide, for example 2 px at 24 ppu.
                trails.Add(MakeSprite(one, one.width * 12f));
            }
            TrailFrames = trails.ToArray();
            Plugin.Log.LogInfo($"Art: {(customShell ? "custom" : "placeholder")} shell, {BulletFrames.Length} bullet frames, "
                             + $"{TrailFrames.Length} trail sizes, pupils={Pupils != null}, folder {dir}");
        }

        /// Reads a PNG from a folder, null when absent or unreadable, filtering set to trilinear.
        private static Texture2D LoadTex(string dir, string file)
        {
            string path = Path.Combine(dir, file);
            if (!File.Exists(path)) return null;
            // LoadImage replaces the 2×2 size with the picture's own size.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path)))
            {
                Plugin.Log.LogWarning($"Could not read {path}");
                Object.Destroy(t);
                return null;
            }
            // Copy the decoded picture into a texture with mipmaps.
            var tex = new Texture2D(t.width, t.height, TextureFormat.RGBA32, true);
            tex.SetPixels32(t.GetPixels32());
            // Builds the mipmaps and keeps the texture readable, which the shell's GetPixels32 in
            // Load relies on.
            tex.Apply(true);
            Object.Destroy(t);
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 2;
            // Clamp keeps filtering from pulling in pixels from the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// <summary>
        /// Pads the shell picture with a transparent border of 16 pixels on every side and makes a
        /// sprite of it.
        /// </summary>
        private static Sprite ShellSprite(Texture2D source, float ppu)
        {
            var pad = new Texture2D(source.width + 32, source.height + 32, TextureFormat.RGBA32, true);
            // A new Color32 array is all zeros, which is fully transparent, so the padding starts
            // clear.
            pad.SetPixels32(new Color32[pad.width * pad.height]);
            pad.SetPixels32(16, 16, source.width, source.height, source.GetPixels32());
            pad.wrapMode = TextureWrapMode.Clamp;
            pad.filterMode = FilterMode.Trilinear;
            pad.Apply(true);
            Object.Destroy(source);
            // The ppu is unchanged, so the shell keeps its scale. Because the padding is even on
            // all sides, the center pivot stays on the shell's center.
            return MakeSprite(pad, ppu);
        }

        private static Sprite MakeSprite(Texture2D t, float ppu)
        {
            // FullRect keeps the quad covering the whole texture, including transparent padding.
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect);
        }

        private enum PlaceholderPart { Base, Lid, Head, Bullet }

        /// <summary>
        /// Plain art drawn in code, used as the fallback for missing parts.
        /// </summary>
        private static Texture2D Placeholder(PlaceholderPart part)
        {
            Color body  = new Color(0.55f, 0.36f, 0.60f);
            Color shade = new Color(0.35f, 0.20f, 0.40f);
            Color gold  = new Color(0.95f, 0.90f, 0.60f);
            Color[] px  = new Color[256];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    Color c = Color.clear;
                    switch (part)
                    {
                        case PlaceholderPart.Base:
                            // The base fills the lower 8 rows and the lid the upper 8. Drawn at
                            // the same spot, the two halves make one 16×16 block.
                            if (y < 8) c = (y == 7 || x == 0 || x == 15) ? shade : body;
                            break;
                        case PlaceholderPart.Lid:
                            if (y >= 8) c = (y == 8 || x == 0 || x == 15 || y == 15) ? shade : body;
                            break;
                        case PlaceholderPart.Head:
                            // An 8×8 block with two black pixels in row 10.
                            if (x >= 4 && x < 12 && y >= 5 && y < 13) c = (x == 6 || x == 9) && y == 10 ? Color.black : gold;
                            break;
                        case PlaceholderPart.Bullet:
                            float dx = x - 7.5f, dy = y - 7.5f;
                            // A disc of radius 6 around the center, with a white core of radius 3.
                            if (dx * dx + dy * dy < 36f) c = dx * dx + dy * dy < 9f ? Color.white : new Color(0.95f, 0.85f, 0.55f);
                            break;
                    }
                    px[y * 16 + x] = c;
                }
            }
            // Point filtering keeps the 16 px art sharp when scaled up.
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private static Texture2D Solid(int w, int h, Color c)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var px = new List<Color>();
            for (int i = 0; i < w * h; i++) px.Add(c);
            tex.SetPixels(px.ToArray());
            tex.Apply();
            return tex;
        }
    }
}
