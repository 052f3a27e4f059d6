using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// Colour adjustments shared by the net material and the leaves, and the hex text of the
    /// window's preview.
    /// </summary>
    internal static class CamoNetColorMath
    {
        /// <summary>
        /// Turns the hue by hue degrees (-180..180), then scales saturation around the colour's
        /// grey, brightness as a factor and contrast around mid-grey; 1 leaves each unchanged.
        /// Channels end clamped to 0..1 and alpha is kept. Example: saturation 0 gives grey.
        /// </summary>
        internal static Color Adjust(Color color, float hue, float saturation, float brightness, float contrast)
        {
            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);
            // The hue wraps, so -180 and 180 give the same colour.
            h = Mathf.Repeat(h + hue / 360f, 1f);
            Color result = Color.HSVToRGB(h, s, v);
            float grey = result.r * 0.299f + result.g * 0.587f + result.b * 0.114f;
            result.r = ((grey + (result.r - grey) * saturation) * brightness - 0.5f) * contrast + 0.5f;
            result.g = ((grey + (result.g - grey) * saturation) * brightness - 0.5f) * contrast + 0.5f;
            result.b = ((grey + (result.b - grey) * saturation) * brightness - 0.5f) * contrast + 0.5f;
            return new Color(Mathf.Clamp01(result.r), Mathf.Clamp01(result.g), Mathf.Clamp01(result.b), color.a);
        }

        /// <summary>
        /// "#RRGGBB" of the clamped colour, alpha left out. Example: pure red gives "#FF0000".
        /// </summary>
        internal static string ToHex(Color color)
        {
            Color32 c = color;
            return "#" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}
