/*
 * Holds one shared set of default net parameters and the sweep selection radius, kept inside fixed
 * bounds by Clamp.
 */
using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// Persistent "default" parameter set edited from the floating panel.
    /// New nets adopt these values.
    /// </summary>
    internal sealed class CamoNetGlobalSettings
    {
        /// <summary>
        /// Created once per process and never replaced, so its defaults persist across scene
        /// changes.
        /// </summary>
        internal static readonly CamoNetGlobalSettings Instance = new CamoNetGlobalSettings();
        internal const float MinSelectionRadius = 0.1f;
        internal const float MaxSelectionRadius = 5f;

        private CamoNetGlobalSettings()
        {
            Defaults = CamoNetParameters.CreateDefault();
            SelectionRadius = 1f;
        }

        internal CamoNetParameters Defaults { get; private set; }
        internal float SelectionRadius { get; set; }

        /// <summary>
        /// Bounds the radius, e.g. 7 becomes 5 and 0 becomes 0.1, then clamps the default
        /// parameters.
        /// </summary>
        internal void Clamp()
        {
            SelectionRadius = Mathf.Clamp(SelectionRadius, MinSelectionRadius, MaxSelectionRadius);
            Defaults.Clamp();
        }
    }
}
