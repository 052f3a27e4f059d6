/*
 * Turns leaf-type and leaf-color enum values into display names, cycles through them, limits which
 * colors each leaf type may use, and picks a slightly randomized shade for a color. NormalizeColor
 * and NextColor both build on AllowedColors. A color that a type does not allow is therefore reset
 * to that type's first allowed color, either directly or when cycling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    internal static class CamoNetLeafPalette
    {
        /// <summary>
        /// Display names indexed by the CamoNetLeafType integer value. Next wraps modulo this
        /// array's length, so it assumes the enum values run from 0 to 11 in this order.
        /// </summary>
        private static readonly string[] TypeNames = { "阔叶", "草叶", "松针", "蕨类", "圆叶", "柳叶", "橡叶", "布条", "棕榈", "苔藓", "银杏", "枫叶" };
        /// <summary>
        /// Each palette holds a few close shades of one color, and GetColor picks one of them at
        /// random.
        /// </summary>
        private static readonly Color[] NaturalGreen = { new Color(0.31f, 0.48f, 0.23f), new Color(0.35f, 0.52f, 0.26f), new Color(0.28f, 0.44f, 0.21f), new Color(0.38f, 0.55f, 0.29f) };
        private static readonly Color[] DeepGreen = { new Color(0.18f, 0.33f, 0.17f), new Color(0.21f, 0.37f, 0.19f), new Color(0.16f, 0.30f, 0.16f) };
        private static readonly Color[] GrayGreen = { new Color(0.42f, 0.48f, 0.38f), new Color(0.46f, 0.52f, 0.41f), new Color(0.38f, 0.45f, 0.35f) };
        private static readonly Color[] DryYellow = { new Color(0.60f, 0.55f, 0.29f), new Color(0.65f, 0.59f, 0.32f), new Color(0.55f, 0.50f, 0.26f) };
        private static readonly Color[] AutumnYellow = { new Color(0.84f, 0.65f, 0.18f), new Color(0.88f, 0.70f, 0.22f), new Color(0.80f, 0.60f, 0.16f) };
        private static readonly Color[] AutumnRed = { new Color(0.71f, 0.27f, 0.18f), new Color(0.76f, 0.31f, 0.20f), new Color(0.65f, 0.23f, 0.16f) };

        internal static string Name(CamoNetLeafType type)
        {
            int index = (int)type;
            // Out-of-range values, such as a cast from -1 or 12, fall back to the first name
            // instead of throwing.
            return index >= 0 && index < TypeNames.Length ? TypeNames[index] : TypeNames[0];
        }

        internal static CamoNetLeafType Next(CamoNetLeafType type)
        {
            // Cycles with wrap-around, so the last type (index 11) goes back to index 0.
            return (CamoNetLeafType)(((int)type + 1) % TypeNames.Length);
        }

        internal static string ColorName(CamoNetLeafColor color)
        {
            switch (color)
            {
                case CamoNetLeafColor.DeepGreen: return "深绿";
                case CamoNetLeafColor.GrayGreen: return "灰绿";
                case CamoNetLeafColor.DryYellow: return "枯黄";
                case CamoNetLeafColor.AutumnYellow: return "秋黄";
                case CamoNetLeafColor.AutumnRed: return "秋红";
                default: return "自然绿";
            }
        }

        /// <summary>
        /// Builds a new list on every call, so callers may change it. Ginkgo gets two colors, Maple
        /// three, and every other type four. NaturalGreen is first in all three lists, which makes
        /// it the fallback used by NormalizeColor.
        /// </summary>
        internal static List<CamoNetLeafColor> AllowedColors(CamoNetLeafType type)
        {
            List<CamoNetLeafColor> colors = new List<CamoNetLeafColor>();
            if (type == CamoNetLeafType.Ginkgo)
            {
                colors.Add(CamoNetLeafColor.NaturalGreen);
                colors.Add(CamoNetLeafColor.AutumnYellow);
            }
            else if (type == CamoNetLeafType.Maple)
            {
                colors.Add(CamoNetLeafColor.NaturalGreen);
                colors.Add(CamoNetLeafColor.AutumnYellow);
                colors.Add(CamoNetLeafColor.AutumnRed);
            }
            else
            {
                colors.Add(CamoNetLeafColor.NaturalGreen);
                colors.Add(CamoNetLeafColor.DeepGreen);
                colors.Add(CamoNetLeafColor.GrayGreen);
                colors.Add(CamoNetLeafColor.DryYellow);
            }
            return colors;
        }

        internal static void NormalizeColor(CamoNetParameters parameters)
        {
            List<CamoNetLeafColor> colors = AllowedColors(parameters.LeafType);
            // Changes the passed parameters in place, and only when the current color is not
            // allowed for the leaf type.
            if (!colors.Contains(parameters.LeafColor)) parameters.LeafColor = colors[0];
        }

        internal static CamoNetLeafColor NextColor(CamoNetLeafType type, CamoNetLeafColor current)
        {
            List<CamoNetLeafColor> colors = AllowedColors(type);
            // An unlisted current color gives an index of -1, and (-1 + 1) % Count selects the
            // first allowed color, so cycling also repairs an invalid color.
            int index = colors.IndexOf(current);
            return colors[(index + 1) % colors.Count];
        }

        internal static Color GetColor(CamoNetLeafColor color, System.Random random)
        {
            Color[] palette;
            switch (color)
            {
                case CamoNetLeafColor.DeepGreen: palette = DeepGreen; break;
                case CamoNetLeafColor.GrayGreen: palette = GrayGreen; break;
                case CamoNetLeafColor.DryYellow: palette = DryYellow; break;
                case CamoNetLeafColor.AutumnYellow: palette = AutumnYellow; break;
                case CamoNetLeafColor.AutumnRed: palette = AutumnRed; break;
                default: palette = NaturalGreen; break;
            }
            Color c = palette[random.Next(palette.Length)];
            // The factor lies in [0.94, 1.06) and scales r, g and b equally, which changes
            // brightness but keeps the hue. For example, a 0.31 channel times 1.06 gives 0.3286.
            // Alpha is always set to 1.
            float variation = 0.94f + (float)random.NextDouble() * 0.12f;
            return new Color(c.r * variation, c.g * variation, c.b * variation, 1f);
        }
    }
}
