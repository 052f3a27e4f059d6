using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// One usable net texture. Name is its path under GameData, such as
    /// "KSPCamoNet/Textures/Woodland"; DisplayName is the part after the texture folder.
    /// </summary>
    internal sealed class CamoNetTextureEntry
    {
        internal string Name;
        internal string DisplayName;
        internal Texture2D Texture;
    }
}
