/*
 * Holds one net's visual settings as public fields with defaults, plus bounds for each numeric
 * one. Clone copies every field, while CopyValuesFrom copies all but Seed and then calls Clamp, so
 * copied values always end inside the bounds. Clamp runs the leaf-color normalization after the
 * leaf type is made valid, and the color properties turn the 0-255 base channels and adjustments
 * into a Unity Color.
 */
using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// All visual parameters of a camouflage net. A single instance represents the
    /// global default set; each net carries its own independent instance.
    /// </summary>
    internal sealed class CamoNetParameters
    {
        internal const float MinAlpha = 0f, MaxAlpha = 1f;
        internal const float MinDensity = 0f, MaxDensity = 600f;
        internal const float MinLeafScale = 0.5f, MaxLeafScale = 2f;
        internal const float MinTiling = 1f, MaxTiling = 50f;
        internal const float MinHue = -180f, MaxHue = 180f;
        internal const float MinSaturation = 0f, MaxSaturation = 3f;
        internal const float MinBrightness = 0f, MaxBrightness = 3f;
        internal const float MinContrast = 0f, MaxContrast = 2f;

        internal static CamoNetParameters CreateDefault()
        {
            return new CamoNetParameters();
        }

        /// <summary>
        /// Unlike CopyValuesFrom, this copies Seed and does not clamp.
        /// </summary>
        internal CamoNetParameters Clone()
        {
            return new CamoNetParameters
            {
                TextureName = TextureName,
                Density = Density,
                LeafScale = LeafScale,
                Alpha = Alpha,
                Tiling = Tiling,
                DoubleSided = DoubleSided,
                LeafType = LeafType,
                LeafOriginalColor = LeafOriginalColor,
                LeafColor = LeafColor,
                Seed = Seed,
                BaseR = BaseR,
                BaseG = BaseG,
                BaseB = BaseB,
                Hue = Hue,
                Saturation = Saturation,
                Brightness = Brightness,
                Contrast = Contrast
            };
        }

        internal void Clamp()
        {
            // Turns a null texture name into an empty one so later code can rely on a string.
            if (TextureName == null) TextureName = string.Empty;
            Density = Mathf.Clamp(Density, MinDensity, MaxDensity);
            LeafScale = Mathf.Clamp(LeafScale, MinLeafScale, MaxLeafScale);
            Alpha = Mathf.Clamp(Alpha, MinAlpha, MaxAlpha);
            Tiling = Mathf.Clamp(Tiling, MinTiling, MaxTiling);
            // Leaf types outside Broadleaf..Maple fall back to Broadleaf.
            if (LeafType < CamoNetLeafType.Broadleaf || LeafType > CamoNetLeafType.Maple) LeafType = CamoNetLeafType.Broadleaf;
            // Runs after the leaf type check, so the palette sees a valid type.
            CamoNetLeafPalette.NormalizeColor(this);
            // Base channels use a 0-255 scale and are divided by 255 in BaseColor.
            BaseR = Mathf.Clamp(BaseR, 0f, 255f);
            BaseG = Mathf.Clamp(BaseG, 0f, 255f);
            BaseB = Mathf.Clamp(BaseB, 0f, 255f);
            Hue = Mathf.Clamp(Hue, MinHue, MaxHue);
            Saturation = Mathf.Clamp(Saturation, MinSaturation, MaxSaturation);
            Brightness = Mathf.Clamp(Brightness, MinBrightness, MaxBrightness);
            Contrast = Mathf.Clamp(Contrast, MinContrast, MaxContrast);
        }

        internal void CopyValuesFrom(CamoNetParameters other)
        {
            // A null source leaves every value unchanged and skips Clamp.
            if (other == null) return;
            TextureName = other.TextureName;
            Density = other.Density;
            LeafScale = other.LeafScale;
            Alpha = other.Alpha;
            Tiling = other.Tiling;
            DoubleSided = other.DoubleSided;
            LeafType = other.LeafType;
            LeafOriginalColor = other.LeafOriginalColor;
            LeafColor = other.LeafColor;
            BaseR = other.BaseR; BaseG = other.BaseG; BaseB = other.BaseB;
            Hue = other.Hue;
            Saturation = other.Saturation;
            Brightness = other.Brightness;
            Contrast = other.Contrast;
            // Clamping after the copy means a copied value out of range is fixed here, e.g.
            // Density 900 becomes 600.
            Clamp();
        }

        internal Color BaseColor
        {
            get
            {
                // Maps 0-255 channels to 0-1, e.g. BaseR 128 gives 0.502; alpha is always 1.
                return new Color(BaseR / 255f, BaseG / 255f, BaseB / 255f, 1f);
            }
        }

        internal static string LeafTypeName(CamoNetLeafType type)
        {
            return CamoNetLeafPalette.Name(type);
        }

        internal static CamoNetLeafType NextLeafType(CamoNetLeafType type)
        {
            return CamoNetLeafPalette.Next(type);
        }

        internal Color AdjustedColor
        {
            get
            {
                // Computed on each read from the base color and the four adjustment values,
                // nothing cached.
                return CamoNetColorMath.Adjust(BaseColor, Hue, Saturation, Brightness, Contrast);
            }
        }

        internal string TextureName = string.Empty;
        internal float Density = 50f;
        internal float LeafScale = 1f;
        internal float Alpha = 0.5f;
        internal float Tiling = 1f;
        internal bool DoubleSided = true;
        internal CamoNetLeafType LeafType;
        internal bool LeafOriginalColor;
        internal CamoNetLeafColor LeafColor;
        /// <summary>
        /// Not copied by CopyValuesFrom, so pushing defaults keeps each net's own seed.
        /// </summary>
        internal int Seed = 1;

        /// <summary>
        /// All three channels at 255 make the default base color white.
        /// </summary>
        internal float BaseR = 255f;
        internal float BaseG = 255f;
        internal float BaseB = 255f;
        internal float Hue = 0f;
        internal float Saturation = 1f;
        internal float Brightness = 1f;
        internal float Contrast = 1f;
    }
}
