/*
 * Holds fixed names, version values and folder paths as constants in a static class that keeps no
 * state.
 */
namespace CamoNet
{
    internal static class CamoNetInfo
    {
        internal const string AssemblyName = "KSPCamoNet";
        internal const string DisplayName = "CamoNet";
        internal const string Version = "0.1.0";
        internal const int DataVersion = 1;
        internal const string TextureRoot = "KSPCamoNet/Textures";
        internal const string ModRoot = "KSPCamoNet";
    }
}
