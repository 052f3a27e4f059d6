/*
 * Shared fixture for all the test classes. It lazily creates one example KSP host, writes small
 * single-colour PNG textures into a temporary GameData folder and loads them. It then offers
 * helpers to load a scene with fresh global defaults, open the window, find parts, modules and net
 * meshes, and capture console output. Because the host and Unity's objects are global, the
 * assembly attribute runs the tests one at a time.
 */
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
        /// <summary>
        /// The writer handed to the host when it is created.
        /// </summary>
        internal static readonly StringWriter Output = new StringWriter();

        internal static string Root { get { return KspHost.FindRepoRoot(AppContext.BaseDirectory); } }
        internal static string DemoCraft { get { return Path.Combine(Root, "example", "demo.craft"); } }

        /// <summary>A player's GameData with net textures: each PNG is one colour.</summary>
        internal static readonly string TextureGameData = Path.Combine(Path.GetTempPath(), "camonet-tests-" + Guid.NewGuid().ToString("N"), "GameData");

        /// <summary>
        /// The host is created on first use, and the textures are written and loaded only then, so
        /// every later call returns the same host and texture set.
        /// </summary>
        internal static KspHost Host
        {
            get
            {
                if (host != null) return host;
                host = new KspHost(Root, Output);
                // Red and RED differ only in case, and one folder is written in lower case, to
                // test name matching without case. Other/Blue lies outside the textures folder.
                WritePng("KSPCamoNet/Textures/Red", 255, 0, 0);
                WritePng("KSPCamoNet/Textures/RED", 200, 0, 0);
                WritePng("KSPCamoNet/Textures/alpine", 240, 240, 250);
                WritePng("kspcamonet/textures/Desert", 200, 170, 110);
                WritePng("KSPCamoNet/Other/Blue", 0, 0, 255);
                GameDatabase.Instance.LoadTextures(TextureGameData);
                return host;
            }
        }

        /// <summary>An 8x4 PNG of one colour (8-bit RGBA, stored zlib blocks).</summary>
        private static void WritePng(string name, byte r, byte g, byte b)
        {
            string path = Path.Combine(TextureGameData, name + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var raw = new MemoryStream();
            // Each of the 4 rows starts with filter byte 0 (no filter), followed by 8 RGBA pixels
            // of the colour.
            for (int y = 0; y < 4; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < 8; x++) raw.Write(new byte[] { r, g, b, 255 }, 0, 4);
            }
            var packed = new MemoryStream();
            // The stream is left open so that packed can still be read after the compressor
            // flushes on dispose.
            using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            // The chunks follow the fixed signature in the order PNG needs: header, image data,
            // end.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, 8, 0, 0, 0, 4, 8, 6, 0, 0, 0 });
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            File.WriteAllBytes(path, png.ToArray());
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            // The CRC covers the type name and the data but not the length.
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // A bitwise CRC-32, with all bits inverted at the start and the end, as each PNG chunk
            // needs.
            uint crc = 0xffffffff;
            foreach (byte value in body)
            {
                crc ^= value;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
            }
            // PNG stores the length and the CRC big-endian.
            WriteBigEndian(png, (uint)data.Length);
            png.Write(body, 0, body.Length);
            WriteBigEndian(png, crc ^ 0xffffffff);
        }

        private static void WriteBigEndian(Stream s, uint value)
        {
            s.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        /// <summary>Loads the demo craft (or another) in the scene and runs the frames KSP runs before a player acts.</summary>
        internal static KspHost Load(GameScenes scene, string craft = null)
        {
            // Resetting the global defaults and the radius here keeps one test's changes from
            // reaching the next.
            CamoNetGlobalSettings.Instance.Defaults.CopyValuesFrom(CamoNetParameters.CreateDefault());
            CamoNetGlobalSettings.Instance.SelectionRadius = 1f;
            Host.LoadScene(scene, craft ?? DemoCraft);
            // Three frames run so the addon and the modules are ready before a test acts.
            Host.Frames(3);
            return Host;
        }

        /// <summary>Loads the scene and opens the CamoNet window from the toolbar.</summary>
        internal static KspHost OpenWindow(GameScenes scene)
        {
            KspHost loaded = Load(scene);
            loaded.Execute("toolbar");
            loaded.Frames(1);
            return loaded;
        }

        internal static Part Part(string key) { return Host.FindPart(key); }

        internal static CamoNetPartModule Module(string key) { return CamoNetCoverage.GetModule(Part(key)); }

        /// <summary>Everything Debug.Log and ScreenMessages print while the action runs.</summary>
        internal static string Log(Action action)
        {
            TextWriter previous = Console.Out;
            var writer = new StringWriter();
            // Swapping Console.Out captures output for the action only, and finally restores it
            // even if an assert throws.
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }

        internal static MeshFilter NetPiece(Part part, string name)
        {
            // Inactive children are searched too, and the nearest Part above the mesh must be this
            // part, so a child part's net pieces are not taken.
            return part.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == name && f.GetComponentInParent<Part>() == part);
        }
    }
}
