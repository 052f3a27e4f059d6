/*
 * Writes a net's settings into a CamoNetData child of a part's ConfigNode and reads them back.
 * Save removes the child when the net is disabled or has no parameters. Load starts from default
 * parameters, overrides each key that is present, clamps the result, and only then assigns it to
 * the module. Floats are written in round-trip form with the invariant culture.
 */
using System.Globalization;
using UnityEngine;

namespace CamoNet
{
    internal static class CamoNetPersistence
    {
        internal const string DataNodeName = "CamoNetData";

        internal static void Save(CamoNetPartModule module, ConfigNode node)
        {
            if (module == null || node == null) return;
            // Removing the node makes a later Load return false, so the module keeps its current
            // state.
            if (!module.netEnabled || module.parameters == null) { node.RemoveNode(DataNodeName); return; }
            var data = node.GetNode(DataNodeName) ?? node.AddNode(DataNodeName);
            // AddValue appends values, so clearing first keeps one value per key across repeated
            // saves.
            data.ClearValues();
            data.AddValue("version", CamoNetInfo.DataVersion);
            data.AddValue("enabled", true);
            data.AddValue("useGlobalDefaults", module.useGlobalDefaults);
            SaveParameters(data, module.parameters);
        }

        internal static bool Load(CamoNetPartModule module, ConfigNode node)
        {
            if (module == null || node == null) return false;
            var data = node.GetNode(DataNodeName);
            if (data == null) return false;
            // A missing version is treated as the current one. A newer version still loads on a
            // best-effort basis.
            int version = ReadInt(data, "version", CamoNetInfo.DataVersion);
            if (version > CamoNetInfo.DataVersion) CamoNetLog.Warn("Net data version " + version + " is newer than this build supports (" + CamoNetInfo.DataVersion + "); known fields will be read.");
            // An explicit false returns without touching the module.
            if (!ReadBool(data, "enabled", true)) return false;
            var p = CamoNetParameters.CreateDefault();
            p.TextureName = data.GetValue("texture") ?? string.Empty;
            p.Density = ReadFloat(data, "density", p.Density); p.LeafScale = ReadFloat(data, "leafScale", p.LeafScale);
            p.Alpha = ReadFloat(data, "alpha", p.Alpha); p.Tiling = ReadFloat(data, "tiling", p.Tiling);
            // These fallbacks are fixed values rather than values from CreateDefault.
            p.DoubleSided = ReadBool(data, "doubleSided", true);
            p.LeafType = (CamoNetLeafType)ReadInt(data, "leafType", 0);
            p.LeafOriginalColor = ReadBool(data, "leafOriginalColor", false);
            p.LeafColor = (CamoNetLeafColor)ReadInt(data, "leafColor", 0);
            p.Seed = ReadInt(data, "seed", p.Seed);
            p.BaseR = ReadFloat(data, "baseR", p.BaseR); p.BaseG = ReadFloat(data, "baseG", p.BaseG); p.BaseB = ReadFloat(data, "baseB", p.BaseB);
            p.Hue = ReadFloat(data, "hue", p.Hue); p.Saturation = ReadFloat(data, "saturation", p.Saturation);
            p.Brightness = ReadFloat(data, "brightness", p.Brightness); p.Contrast = ReadFloat(data, "contrast", p.Contrast);
            // Seed 0 is replaced with 1 after clamping.
            p.Clamp(); if (p.Seed == 0) p.Seed = 1;
            // The module is changed only after every field has been parsed.
            module.netEnabled = true; module.useGlobalDefaults = ReadBool(data, "useGlobalDefaults", true); module.parameters = p;
            return true;
        }

        private static void SaveParameters(ConfigNode data, CamoNetParameters p)
        {
            data.AddValue("texture", p.TextureName ?? string.Empty); data.AddValue("density", Float(p.Density));
            data.AddValue("leafScale", Float(p.LeafScale)); data.AddValue("alpha", Float(p.Alpha)); data.AddValue("tiling", Float(p.Tiling));
            data.AddValue("doubleSided", p.DoubleSided); data.AddValue("leafType", (int)p.LeafType);
            data.AddValue("leafOriginalColor", p.LeafOriginalColor); data.AddValue("leafColor", (int)p.LeafColor); data.AddValue("seed", p.Seed);
            data.AddValue("baseR", Float(p.BaseR)); data.AddValue("baseG", Float(p.BaseG)); data.AddValue("baseB", Float(p.BaseB));
            data.AddValue("hue", Float(p.Hue)); data.AddValue("saturation", Float(p.Saturation));
            data.AddValue("brightness", Float(p.Brightness)); data.AddValue("contrast", Float(p.Contrast));
        }

        /// <summary>
        /// "R" keeps enough digits that reloading the text yields the same float.
        /// </summary>
        private static string Float(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        private static float ReadFloat(ConfigNode node, string key, float fallback)
        {
            string text = node.GetValue(key); if (string.IsNullOrEmpty(text)) return fallback;
            float value;
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            // The second parse uses the current culture, which accepts a value such as "0,5"
            // written under a comma-decimal locale.
            if (float.TryParse(text, out value)) return value;
            CamoNetLog.Warn("Could not parse float '" + key + "' from net ConfigNode."); return fallback;
        }
        /// <summary>
        /// Returns the fallback when the value is missing or not an integer.
        /// </summary>
        private static int ReadInt(ConfigNode node, string key, int fallback) { string t = node.GetValue(key); int v; return !string.IsNullOrEmpty(t) && int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback; }
        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case, and "1" or "0" are also accepted. A
        /// missing key or any other text gives the fallback.
        /// </summary>
        private static bool ReadBool(ConfigNode node, string key, bool fallback) { string t = node.GetValue(key); bool v; return !string.IsNullOrEmpty(t) && bool.TryParse(t, out v) ? v : (t == "1" ? true : (t == "0" ? false : fallback)); }
    }
}
