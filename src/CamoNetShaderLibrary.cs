using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// The plug-in's own shaders, looked up by name. Either is null when KSP has no such shader
    /// loaded, and CamoNetVisual then takes its fallback shaders.
    /// </summary>
    internal static class CamoNetShaderLibrary
    {
        internal const string SurfaceShaderName = "CamoNet/Surface";
        internal const string LeafShaderName = "CamoNet/Leaf";

        internal static Shader GetSurfaceShader()
        {
            return Shader.Find(SurfaceShaderName);
        }

        internal static Shader GetLeafShader()
        {
            return Shader.Find(LeafShaderName);
        }
    }
}
