/*
 * Returns a texture's color at a UV coordinate, using wrapped nearest-pixel lookup on a CPU copy
 * of its pixels that is cached by instance ID. Readable textures are copied directly. Non-readable
 * ones are blitted into a temporary render texture capped at 256 pixels per side and read back. A
 * failed or empty read caches a single white pixel, so that texture is never read again and always
 * samples as white. Nothing in this file removes entries from the cache.
 */
namespace CamoNet
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    internal static class CamoNetTextureSampler
    {
        /// <summary>
        /// Keyed by Unity instance ID, so each texture object is read at most once per session.
        /// </summary>
        private static readonly Dictionary<int, SampledTexture> Cache = new Dictionary<int, SampledTexture>();

        internal static Color Sample(Texture2D texture, Vector2 uv)
        {
            if (texture == null)
            {
                return Color.white;
            }
            SampledTexture sampled = Get(texture);
            if (sampled == null || sampled.Width <= 0 || sampled.Height <= 0)
            {
                return Color.white;
            }
            // Keeps only the fractional part, which makes UVs tile: (1.25, -0.25) becomes (0.25,
            // 0.75). On a 256x128 copy that gives pixel x=64, y=96.
            float u = uv.x - Mathf.Floor(uv.x);
            float v = uv.y - Mathf.Floor(uv.y);
            // The clamp guards against a u just below 1 rounding up to exactly Width after
            // multiplication.
            int x = Mathf.Clamp((int)(u * sampled.Width), 0, sampled.Width - 1);
            int y = Mathf.Clamp((int)(v * sampled.Height), 0, sampled.Height - 1);
            return sampled.Pixels[(y * sampled.Width) + x];
        }

        private static SampledTexture Get(Texture2D texture)
        {
            int id = texture.GetInstanceID();
            SampledTexture sampled;
            if (Cache.TryGetValue(id, out sampled))
            {
                return sampled;
            }
            Color32[] pixels = null;
            int width = texture.width;
            int height = texture.height;
            try
            {
                if (texture.isReadable)
                {
                    pixels = texture.GetPixels32();
                }
                else
                {
                    // A 1024x512 texture is read back as 256x256. The cached Width and Height
                    // describe that smaller copy, so UVs still cover the whole image.
                    int readWidth = Mathf.Clamp(width, 1, MaxReadbackDimension);
                    int readHeight = Mathf.Clamp(height, 1, MaxReadbackDimension);
                    RenderTexture temp = RenderTexture.GetTemporary(readWidth, readHeight, 0);
                    // The previous active target is saved so the finally block can restore it.
                    RenderTexture previous = RenderTexture.active;
                    try
                    {
                        Graphics.Blit(texture, temp);
                        RenderTexture.active = temp;
                        Texture2D readback = new Texture2D(readWidth, readHeight, TextureFormat.RGBA32, false);
                        readback.hideFlags = HideFlags.DontSave;
                        readback.ReadPixels(new Rect(0f, 0f, readWidth, readHeight), 0, 0);
                        readback.Apply(false, false);
                        pixels = readback.GetPixels32();
                        width = readWidth;
                        height = readHeight;
                        UnityEngine.Object.Destroy(readback);
                    }
                    finally
                    {
                        // Runs even if the blit or readback throws, so the temporary texture is
                        // always released and the active target restored.
                        RenderTexture.active = previous;
                        RenderTexture.ReleaseTemporary(temp);
                    }
                }
            }
            catch (Exception ex)
            {
                CamoNetLog.Warn("Could not sample texture '" + texture.name + "': " + ex.Message);
                // The first failing call returns null, and Sample turns that into white. Later
                // calls hit the cached white pixel instead of retrying.
                CacheWhite(texture);
                return null;
            }
            // An empty readback is cached as 1x1 white, so sampling returns white without indexing
            // an empty array.
            if (pixels == null || pixels.Length == 0)
            {
                Cache[id] = new SampledTexture
                {
                    Pixels = new Color32[] { new Color32(255, 255, 255, 255) },
                    Width = 1,
                    Height = 1
                };
                return Cache[id];
            }
            sampled = new SampledTexture
            {
                Pixels = pixels,
                Width = width,
                Height = height
            };
            Cache[id] = sampled;
            CamoNetLog.Info("leaf texture sampled: '" + texture.name + "' " + width + "x" + height +
                " (readable=" + texture.isReadable + ").");
            return sampled;
        }

        private static void CacheWhite(Texture2D texture)
        {
            if (texture == null)
            {
                return;
            }
            Cache[texture.GetInstanceID()] = new SampledTexture
            {
                Pixels = new Color32[] { new Color32(255, 255, 255, 255) },
                Width = 1,
                Height = 1
            };
        }

        private const int MaxReadbackDimension = 256;

        /// <summary>
        /// Pixels are stored row by row, Width entries per row, which matches the y * Width + x
        /// indexing in Sample.
        /// </summary>
        private sealed class SampledTexture
        {
            internal Color32[] Pixels;
            internal int Width;
            internal int Height;
        }
    }
}
