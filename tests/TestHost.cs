using System;
using System.IO;
using System.Linq;
using CamoNet;
using CamoNetExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CamoNet.Tests
{
    /// <summary>
    /// One example host for the whole run (the stand-in's state is global, as Unity's is). Each
    /// test loads its scene afresh; the global defaults are reset with it.
    /// </summary>
    internal static class TestHost
    {
        private static KspHost host;
        internal static readonly StringWriter Output = new StringWriter();

        internal static string Root { get { return KspHost.FindRepoRoot(AppContext.BaseDirectory); } }
        internal static string DemoCraft { get { return Path.Combine(Root, "example", "demo.craft"); } }

        internal static KspHost Host
        {
            get { return host ?? (host = new KspHost(Root, Output)); }
        }

        /// <summary>Loads the demo craft (or another) in the scene and runs the frames KSP runs before a player acts.</summary>
        internal static KspHost Load(GameScenes scene, string craft = null)
        {
            CamoNetGlobalSettings.Instance.Defaults.CopyValuesFrom(CamoNetParameters.CreateDefault());
            CamoNetGlobalSettings.Instance.SelectionRadius = 1f;
            Host.LoadScene(scene, craft ?? DemoCraft);
            Host.Frames(3);
            return Host;
        }

        internal static Part Part(string key) { return Host.FindPart(key); }

        internal static CamoNetPartModule Module(string key) { return CamoNetCoverage.GetModule(Part(key)); }

        /// <summary>Everything Debug.Log and ScreenMessages print while the action runs.</summary>
        internal static string Log(Action action)
        {
            TextWriter previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }

        internal static MeshFilter NetPiece(Part part, string name)
        {
            return part.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == name && f.GetComponentInParent<Part>() == part);
        }
    }
}
