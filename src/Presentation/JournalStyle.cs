/*
 * Draws a 640x560 leather-bordered parchment page once, caches it as a sprite, and places it on a
 * panel's existing Image. Generate sorts each pixel by its distance to the nearest edge. Pixels
 * within 16 px become dark leather with a dashed stitch line, and the rest become Perlin-textured
 * paper that darkens toward the border. The fixed seed sets the noise offsets and the speckle
 * draws, so each build of the page matches the last. GetSprite must run before Apply can show
 * anything, and Apply calls it for you.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using WhisperOfTheWorld.Core;

namespace WhisperOfTheWorld.Presentation
{
    /// <summary>
    /// Procedural aged-parchment panel. The texture and sprite are built once,
    /// deterministically, and kept loaded; only the background Image is
    /// changed; no GameObjects, transforms or UI structure are added.
    /// </summary>
    internal static class JournalStyle
    {
        /// <summary>
        /// FadedHex is Faded in hex for rich-text markup: 86, 66, 46 are 0x56, 0x42, 0x2e.
        /// </summary>
        public static readonly Color Title = new Color32(110, 36, 14, 255);
        public static readonly Color Heading = new Color32(92, 52, 20, 255);
        public static readonly Color Ink = new Color32(48, 33, 20, 255);
        public static readonly Color Faded = new Color32(86, 66, 46, 255);
        public static readonly Color Done = new Color32(46, 92, 38, 255);
        public const string FadedHex = "#56422e";
        public const string WatchHex = "#2a5580";
        public const string MarkerHex = "#8a2f10";

        private const int Width = 640;
        private const int Height = 560;
        /// <summary>
        /// Border width in pixels. The edge-shade band at 14 and the stitch line at 8 both lie
        /// inside it.
        /// </summary>
        private const int Leather = 16;
        private const int Seed = 7417;

        private static Sprite sprite;

        /// <summary>
        /// A null panel or a panel without an Image is left alone. Any exception is logged rather
        /// than thrown.
        /// </summary>
        public static void Apply(GameObject panel)
        {
            if (panel == null)
            {
                return;
            }

            try
            {
                Image image = panel.GetComponent<Image>();
                if (image == null)
                {
                    return;
                }

                // Use the default UI material and a neutral colour so the
                // generated image is shown as the page.
                image.sprite = GetSprite();
                image.material = null;
                // With Simple and preserveAspect off, the whole page, border included, stretches
                // to the panel's rect, so the border scales with the panel.
                image.type = Image.Type.Simple;
                image.color = Color.white;
                image.pixelsPerUnitMultiplier = 1f;
                image.preserveAspect = false;
            }
            catch (Exception ex)
            {
                Log.Error("Journal style could not be applied", ex);
            }
        }

        /// <summary>
        /// DontUnloadUnusedAsset keeps unused-asset cleanup from destroying the cached sprite.
        /// Apply(false, true) skips mipmaps and drops the CPU copy, so the texture cannot be edited
        /// after this.
        /// </summary>
        private static Sprite GetSprite()
        {
            if (sprite != null)
            {
                return sprite;
            }

            Texture2D texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            texture.name = "WotW_JournalPage";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.SetPixels32(Generate());
            texture.Apply(false, true);

            sprite = Sprite.Create(texture, new Rect(0f, 0f, Width, Height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "WotW_JournalPage";
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        private static Color32[] Generate()
        {
            // Row-major from the bottom row, the layout SetPixels32 expects.
            Color32[] pixels = new Color32[Width * Height];
            System.Random random = new System.Random(Seed);
            float ox = (float)random.NextDouble() * 100f;
            float oy = (float)random.NextDouble() * 100f;
            Color dark = new Color(0.27f, 0.16f, 0.09f);
            Color paper = new Color(0.96f, 0.89f, 0.73f);
            Color stitch = new Color(0.72f, 0.58f, 0.36f);

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Distance to the nearest edge. For example, x=5, y=300 gives min(5, 634, 300,
                    // 259) = 5, which falls in the leather.
                    int edge = Math.Min(Math.Min(x, Width - 1 - x), Math.Min(y, Height - 1 - y));
                    float grain = UnityEngine.Mathf.PerlinNoise(ox + x * 0.35f, oy + y * 0.35f);
                    Color c;

                    if (edge < Leather)
                    {
                        float large = UnityEngine.Mathf.PerlinNoise(ox + x * 0.08f, oy + y * 0.08f);
                        c = dark * (0.75f + 0.35f * grain + 0.15f * large);
                        if (edge < 2) c *= 0.55f;
                        else if (edge >= 14) c *= 0.70f;

                        int stitchLine = 8;
                        // Picks the coordinate running along the nearest edge: y on the side
                        // edges, x on the top and bottom. Modulo 10 below 6 gives 6 px dashes with
                        // 4 px gaps.
                        int alongBorder = x == edge || Width - 1 - x == edge ? y : x;
                        if (edge == stitchLine && (alongBorder % 10) < 6)
                        {
                            c = stitch * (0.85f + 0.2f * grain);
                        }
                    }
                    else
                    {
                        // Zero at the first paper pixel inside the leather.
                        int depth = edge - Leather;
                        // Gentle linen fibres plus a few organic fold gradients.
                        float pulp = UnityEngine.Mathf.PerlinNoise(ox + x * 0.012f, oy + y * 0.012f);
                        float fold = UnityEngine.Mathf.PerlinNoise(oy + x * 0.03f, ox + y * 0.03f);
                        float finePaper = UnityEngine.Mathf.PerlinNoise(ox + x * 0.9f, oy + y * 0.15f);

                        // Keep even the paper's lightest fibre patches a touch aged.
                        float value = 0.93f + 0.05f * pulp + 0.03f * finePaper - 0.04f * UnityEngine.Mathf.Max(0f, fold - 0.65f) * 3f;
                        c = paper * value;

                        // Shading derived only from distance to the border.
                        float t = UnityEngine.Mathf.Clamp01(depth / 46f);
                        float wobble = 0.12f * (UnityEngine.Mathf.PerlinNoise(ox + x * 0.05f, oy + y * 0.05f) - 0.5f);
                        float shadow = 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01(t + wobble));
                        c = Color.Lerp(c, new Color(0.55f, 0.36f, 0.18f), shadow * 0.55f);
                        if (depth < 3) c *= 0.8f;

                        // One draw per paper pixel in scan order, so resizing the page or changing
                        // the loop moves every speck. Across 608 × 528 paper pixels this gives
                        // about 190 specks.
                        if (random.NextDouble() < 0.0006)
                        {
                            c *= 0.75f;
                        }
                    }

                    // Color times float also scales alpha, so alpha is reset to keep the page
                    // opaque.
                    c.a = 1f;
                    pixels[y * Width + x] = c;
                }
            }

            return pixels;
        }
    }
}
