/*
 * Declares leaf shapes, leaf colors, a three-way dynamic mode, and a struct of integer counters
 * for a mesh build, from source vertices and triangles through welding, contact-triangle removal
 * and loop capping to the final triangle count.
 */
using KSP.UI.Screens;
using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// Each member has an explicit value, so reordering the members does not change their integers.
    /// </summary>
    internal enum CamoNetLeafType
    {
        Broadleaf = 0,
        GrassBlade = 1,
        PineNeedle = 2,
        Fern = 3,
        Round = 4,
        Willow = 5,
        Oak = 6,
        CamoStrip = 7,
        Palm = 8,
        Moss = 9,
        Ginkgo = 10,
        Maple = 11
    }

    internal enum CamoNetLeafColor
    {
        NaturalGreen = 0,
        DeepGreen = 1,
        GrayGreen = 2,
        DryYellow = 3,
        AutumnYellow = 4,
        AutumnRed = 5
    }

    internal struct CamoNetBuildStats
    {
        internal int SourceVertices;
        internal int WeldedVertices;
        internal int SourceTriangles;
        internal int ContactTrianglesRemoved;
        internal int BoundaryLoops;
        internal int CappedLoops;
        internal int ConnectedOpenings;
        internal int FinalTriangles;
    }

    internal enum CamoNetDynamicMode
    {
        None = 0,
        Incremental = 1,
        Rebuild = 2
    }
}
