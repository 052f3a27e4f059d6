/*
 * Drives the camouflage net module through its part action window in an editor scene that each
 * test first sets up with TestHost.Load. Buttons are pressed as host "event" commands, sliders are
 * set with "field" commands, and time is moved on with Frames or "wait". The tests then check the
 * net's mesh pieces, material, module flags, button labels and the captured log. The last tests
 * call the static coverage, capture, envelope and leaf builders directly to check symmetry
 * grouping, which meshes are captured, and how leaves follow density, seed and leaf type.
 */
using System.Collections.Generic;
using System.Linq;
using CamoNetExample;
using UnityEngine;
using Xunit;

namespace CamoNet.Tests
{
    /// <summary>Jobs 2-5: cover, hide, adjust and apply to symmetry from a part's PAW.</summary>
    public class PawTests
    {
        /// <summary>
        /// Builds the text command "event &lt;part&gt; &lt;eventName&gt;" and runs it on the shared
        /// TestHost.Host, so a press takes the same command route as the "field" and "wait"
        /// commands used below.
        /// </summary>
        private static void Press(string part, string eventName)
        {
            TestHost.Host.Execute("event " + part + " " + eventName);
        }

        [Fact]
        public void CoveringAPartCoversItsSymmetryGroupAndPressingAgainRemovesIt()
        {
            KspHost host = TestHost.Load(GameScenes.EDITOR);
            // Only wing 4002 is pressed, yet the log counts two parts and the loop checks 4003 as
            // well, so coverage spreads to the symmetry counterpart.
            string log = TestHost.Log(() => Press("standinWing_4002", "ToggleCoverage"));
            Assert.Contains("[screen] CamoNet：已为 2 个对称部件覆盖网。", log);
            foreach (string id in new[] { "standinWing_4002", "standinWing_4003" })
            {
                Part part = TestHost.Part(id);
                MeshFilter surface = TestHost.NetPiece(part, "CamoNet_Surface");
                MeshFilter leaves = TestHost.NetPiece(part, "CamoNet_Leaves");
                // Both pieces must really be built: the surface needs triangles and the leaves
                // need vertices.
                Assert.True(surface.sharedMesh.triangles.Length > 0);
                Assert.True(leaves.sharedMesh.vertexCount > 0);
                Material material = surface.GetComponent<MeshRenderer>().sharedMaterial;
                Assert.Equal("KSP/Alpha/Translucent", material.shader.name);
                Assert.Equal(0.5f, material.color.a);
                // Density 50 is the same value the adjust test finds before any slider edit.
                Assert.Equal(50f, TestHost.Module(id).parameters.Density);
                // The net lies just outside the part: the envelope's clearance is 0.002.
                Bounds net = surface.GetComponent<MeshRenderer>().bounds, own = host.PartBounds(part);
                // With a clearance of 0.002 the gap on each side is about 0.002, and the range
                // allows 0.0005 either way. Checking +x at the top and -y at the bottom shows the
                // net grows outward on opposite faces.
                Assert.InRange(net.max.x - own.max.x, 0.0015f, 0.0025f);
                Assert.InRange(own.min.y - net.min.y, 0.0015f, 0.0025f);
            }
            CamoNetPartModule module = TestHost.Module("standinWing_4002");
            // Later, the hide test switches this visual off and finds the surface inactive in the
            // hierarchy.
            Assert.Equal("CamoNet_Dynamic", module.visual.name);
            // After covering, the coverage button's label swaps to its remove wording, and the
            // hide and adjust buttons become active.
            Assert.Equal("移除覆盖伪装网", module.Events["ToggleCoverage"].guiName);
            Assert.True(module.Events["ToggleNet"].active);
            Assert.True(module.Events["ToggleAdjust"].active);

            // This time the other wing is pressed, and the net goes from both, so removal also
            // follows symmetry and clears 4002's netEnabled.
            log = TestHost.Log(() => Press("standinWing_4003", "ToggleCoverage"));
            Assert.Contains("[screen] CamoNet：已移除 2 个对称部件的网。", log);
            Assert.Null(TestHost.NetPiece(TestHost.Part("standinWing_4002"), "CamoNet_Surface"));
            Assert.False(module.netEnabled);
            Assert.Equal("添加覆盖伪装网", module.Events["ToggleCoverage"].guiName);

            // A net of two renderer pieces keeps both pieces out of the part's highlight list.
            Press("standinSolarPanel", "ToggleCoverage");
            // Two frames pass before HighlightRenderer is read, so the list is checked after the
            // host's frame updates and not straight after the press.
            host.Frames(2);
            Assert.Equal(new[] { "Hinge", "Panel" }, TestHost.Part("standinSolarPanel").HighlightRenderer.Select(r => r.name));
        }

        [Fact]
        public void APartWithNoReadableMeshIsRefused()
        {
            TestHost.Load(GameScenes.EDITOR);
            // The refusal message names the part by its title, and the module stays without a net.
            string log = TestHost.Log(() => Press("standinSealedBox", "ToggleCoverage"));
            Assert.Contains("[screen] CamoNet：无法为「Stand-in Sealed Box」覆盖网。", log);
            Assert.False(TestHost.Module("standinSealedBox").netEnabled);
        }

        [Fact]
        public void HideAndShowTheNet()
        {
            TestHost.Load(GameScenes.EDITOR);
            Press("standinTank", "ToggleCoverage");
            Press("standinTank", "ToggleNet");
            CamoNetPartModule module = TestHost.Module("standinTank");
            // The surface child is checked with activeInHierarchy while the visual is checked with
            // activeSelf, which shows that hiding switches off the parent object.
            Assert.False(TestHost.NetPiece(module.part, "CamoNet_Surface").gameObject.activeInHierarchy);
            Assert.False(module.visual.gameObject.activeSelf);
            Assert.Equal("显示伪装网", module.Events["ToggleNet"].guiName);
            Press("standinTank", "ToggleNet");
            Assert.True(TestHost.NetPiece(module.part, "CamoNet_Leaves").gameObject.activeInHierarchy);
            Assert.Equal("隐藏伪装网", module.Events["ToggleNet"].guiName);
        }

        [Fact]
        public void AdjustShowsTheSlidersAndAChangeReachesTheNetAfterHalfASecond()
        {
            KspHost host = TestHost.Load(GameScenes.EDITOR);
            Press("standinTank", "ToggleCoverage");
            CamoNetPartModule module = TestHost.Module("standinTank");
            // The sliders stay hidden after covering and appear only once ToggleAdjust is pressed.
            Assert.False(module.Fields["uiDensity"].guiActiveEditor);
            Press("standinTank", "ToggleAdjust");
            foreach (string field in new[] { "uiDensity", "uiLeafScale", "uiAlpha", "uiTiling", "uiDoubleSided", "uiBaseR", "uiBaseG", "uiBaseB", "uiHue", "uiSaturation", "uiBrightness", "uiContrast" })
            {
                Assert.True(module.Fields[field].guiActiveEditor, field);
            }
            Assert.True(module.Events["CycleTexture"].active);
            Assert.True(module.Events["CycleLeafType"].active);
            Assert.True(module.Events["CycleLeafColorMode"].active);
            int leavesBefore = TestHost.NetPiece(module.part, "CamoNet_Leaves").sharedMesh.vertexCount;

            // The two edits are 10 frames apart. Density stays at 50 because neither edit has
            // waited half a second. The later wait of 0.3 s passes both marks, and Assert.Single
            // shows both edits arrive in one application.
            host.Execute("field standinTank uiDensity 150");
            host.Frames(10);
            host.Execute("field standinTank uiAlpha 0.8");
            host.Frames(20);
            // 0.42 s after the first change, 0.22 s after the second: nothing applied yet.
            Assert.Equal(50f, module.parameters.Density);
            string log = TestHost.Log(() => host.Execute("wait 0.3"));
            Assert.Contains("per-net PAW parameters applied for 'standinTank': density=150", log);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "per-net PAW parameters applied"));
            Assert.Equal(0.8f, TestHost.NetPiece(module.part, "CamoNet_Surface").GetComponent<MeshRenderer>().sharedMaterial.color.a, 3);
            // Density goes from 50 to 150, three times as much, so the leaves are only required to
            // more than double, which leaves room for random placement.
            Assert.True(TestHost.NetPiece(module.part, "CamoNet_Leaves").sharedMesh.vertexCount > leavesBefore * 2);
            // A slider edit takes the net off the global defaults.
            Assert.False(module.useGlobalDefaults);

            // Closing and reopening the panel inside the half second keeps the edit.
            host.Execute("field standinTank uiDensity 200");
            // Pressing twice closes the panel and reopens it while the density edit is still
            // pending. After 0.6 s both the parameters and the slider read 200.
            Press("standinTank", "ToggleAdjust");
            Press("standinTank", "ToggleAdjust");
            host.Execute("wait 0.6");
            Assert.Equal(200f, module.parameters.Density);
            Assert.Equal(200f, module.uiDensity);
        }

        [Fact]
        public void TextureLeafTypeAndLeafColourButtonsCycle()
        {
            TestHost.Load(GameScenes.EDITOR);
            Press("standinTank", "ToggleCoverage");
            Press("standinTank", "ToggleAdjust");
            CamoNetPartModule module = TestHost.Module("standinTank");
            var names = new List<string>();
            // Twelve presses record twelve distinct labels, so the leaf-type cycle has at least
            // twelve entries.
            for (int i = 0; i < 12; i++)
            {
                names.Add(module.Events["CycleLeafType"].guiName);
                Press("standinTank", "CycleLeafType");
            }
            Assert.Equal(12, names.Distinct().Count());
            Assert.Equal("叶子类型：阔叶", module.Events["CycleLeafType"].guiName);

            // The leaf colour button stays inactive until the colour mode is switched away from
            // its first setting.
            Assert.False(module.Events["CycleLeafColor"].active);
            Press("standinTank", "CycleLeafColorMode");
            Assert.Equal("叶片颜色模式：叶片原色", module.Events["CycleLeafColorMode"].guiName);
            Assert.True(module.Events["CycleLeafColor"].active);
            // Each type has its own number of colours: 2, 3 and 4. Six presses are more than the
            // largest count, so every cycle wraps and the set holds each colour once.
            foreach (var expected in new[] { new { Type = CamoNetLeafType.Ginkgo, Colours = 2 }, new { Type = CamoNetLeafType.Maple, Colours = 3 }, new { Type = CamoNetLeafType.Fern, Colours = 4 } })
            {
                while (module.parameters.LeafType != expected.Type) Press("standinTank", "CycleLeafType");
                var seen = new HashSet<string>();
                for (int i = 0; i < 6; i++)
                {
                    Press("standinTank", "CycleLeafColor");
                    seen.Add(module.Events["CycleLeafColor"].guiName);
                }
                Assert.Equal(expected.Colours, seen.Count);
            }

            Assert.Equal("贴图：无（纯色）", module.Events["CycleTexture"].guiName);
            Press("standinTank", "CycleTexture");
            // The label changes at once, but TextureName only takes the full library path after
            // the 0.6 s wait.
            Assert.Equal("贴图：alpine", module.Events["CycleTexture"].guiName);
            TestHost.Host.Execute("wait 0.6");
            Assert.Equal("KSPCamoNet/Textures/alpine", module.parameters.TextureName);
            // The cycle is the library entries plus "none". After the first press selects entry 0,
            // Count more presses pass through the rest of the entries and land on none again.
            for (int i = 0; i < CamoNetTextureLibrary.Entries.Count; i++) Press("standinTank", "CycleTexture");
            Assert.Equal("贴图：无（纯色）", module.Events["CycleTexture"].guiName);
        }

        [Fact]
        public void ApplyToSymmetryCopiesValuesAndSeedAndCoversCounterpartsWithoutANet()
        {
            KspHost host = TestHost.Load(GameScenes.EDITOR);
            Press("standinWing_4002", "ToggleCoverage");
            Press("standinWing_4002", "ToggleAdjust");
            host.Execute("field standinWing_4002 uiDensity 90");
            host.Execute("field standinWing_4002 uiBaseG 12");
            // ApplyToSymmetry is pressed with no wait after the slider edits, yet the copy gets 90
            // and 12, so applying uses the pending slider values.
            string log = TestHost.Log(() => Press("standinWing_4002", "ApplyToSymmetry"));
            Assert.Contains("[screen] CamoNet：已把当前网参数应用到 1 个对称部件。", log);
            CamoNetParameters source = TestHost.Module("standinWing_4002").parameters;
            CamoNetParameters copy = TestHost.Module("standinWing_4003").parameters;
            Assert.Equal(90f, copy.Density);
            Assert.Equal(12f, copy.BaseG);
            // The seed is copied too, which is why both leaf meshes end up with the same vertex
            // count.
            Assert.Equal(source.Seed, copy.Seed);
            Assert.False(TestHost.Module("standinWing_4003").useGlobalDefaults);
            Assert.Equal(TestHost.NetPiece(TestHost.Part("standinWing_4002"), "CamoNet_Leaves").sharedMesh.vertexCount,
                TestHost.NetPiece(TestHost.Part("standinWing_4003"), "CamoNet_Leaves").sharedMesh.vertexCount);

            // The counterpart without a net gets one and is counted as new.
            CamoNetCoverage.RemoveNet(TestHost.Part("standinWing_4003"));
            log = TestHost.Log(() => Press("standinWing_4002", "ApplyToSymmetry"));
            Assert.Contains("已把当前网参数应用到 1 个对称部件（其中 1 个新建网）。", log);
            Assert.Equal(90f, TestHost.Module("standinWing_4003").parameters.Density);
        }

        [Fact]
        public void SymmetryGroupsCountEachPartOnce()
        {
            TestHost.Load(GameScenes.EDITOR);
            Part left = TestHost.Part("standinWing_4002"), right = TestHost.Part("standinWing_4003");
            // Right is added a second time and left is added to its own list, but the group still
            // holds each part once, in order.
            left.symmetryCounterparts.Add(right);
            left.symmetryCounterparts.Add(left);
            var group = new List<Part>();
            CamoNetCoverage.AddSymmetryGroup(left, group);
            Assert.Equal(new[] { left, right }, group);
            Assert.Equal(2, CamoNetCoverage.AddNetWithSymmetry(left));
            // Left's call covers both parts, so the call for right finds nothing left to cover and
            // returns 0.
            Assert.Equal(0, CamoNetCoverage.AddNetWithSymmetry(right));
        }

        [Fact]
        public void CaptureLeavesOutChildPartsSeeThroughMeshesAndGearOutsideBase()
        {
            TestHost.Load(GameScenes.EDITOR);
            Part cockpit = TestHost.Part("standinCockpit");
            CamoNetPartMesh mesh = CamoNetPartMesh.Capture(cockpit, cockpit.transform);
            // Only Hull is captured, so child parts and see-through meshes are left out of the
            // cockpit's 12 triangles.
            Assert.Equal(new[] { "Hull" }, mesh.Sources.Select(s => s.Filter.name));
            Assert.Equal(12, mesh.TriangleCount);

            Part gear = TestHost.Part("GearFixed");
            // For the gear, only the mesh named Base is taken.
            Assert.Equal(new[] { "Base" }, CamoNetPartMesh.Capture(gear, gear.transform).Sources.Select(s => s.Filter.name));
            // With no Base, the allowlist gives nothing and the capture retries with every mesh.
            gear.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "Base").gameObject.name = "Hub";
            string log = TestHost.Log(() => mesh = CamoNetPartMesh.Capture(gear, gear.transform));
            Assert.Contains("has no Base mesh; using all non-solid meshes.", log);
            // After the rename, the fallback takes all three meshes.
            Assert.Equal(3, mesh.Sources.Count);

            Part tank = TestHost.Part("standinTank");
            Assert.Single(CamoNetPartMesh.Capture(tank, tank.transform).Sources);
            tank.GetComponentInChildren<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Particles/Additive"));
            // Once its only mesh uses an additive particle shader, the tank has nothing left to
            // capture and Capture returns null.
            Assert.Null(CamoNetPartMesh.Capture(tank, tank.transform));
        }

        [Fact]
        public void LeafCountFollowsDensityAndTheSeedFixesThePattern()
        {
            TestHost.Load(GameScenes.EDITOR);
            Part tank = TestHost.Part("standinTank");
            // The envelope uses a clearance of 0.002 on every axis with an identity matrix, the
            // same clearance the first test measures.
            CamoNetMeshData surface = CamoNetEnvelopeBuilder.BuildRendererData(CamoNetPartMesh.Capture(tank, tank.transform), Vector3.one * 0.002f, Matrix4x4.identity);
            var p = new CamoNetParameters { Density = 50f, Seed = 5 };
            CamoNetLeafMeshData a = CamoNetLeafBuilder.Build(surface, p, null);
            CamoNetLeafMeshData again = CamoNetLeafBuilder.Build(surface, p, null);
            // Building twice with the same seed gives identical vertices, and changing only the
            // seed changes them.
            Assert.Equal(a.Vertices, again.Vertices);
            p.Seed = 6;
            Assert.NotEqual(a.Vertices, CamoNetLeafBuilder.Build(surface, p, null).Vertices);
            p.Density = 200f;
            int dense = CamoNetLeafBuilder.Build(surface, p, null).LeafStarts.Length;
            // Worked example: going from density 50 to 200 is four times as much, so if a has 100
            // leaves, dense must fall between 300 and 500.
            Assert.InRange(dense, a.LeafStarts.Length * 3, a.LeafStarts.Length * 5);

            // Every corner of a tilted leaf, of any shape, stays at least 0.004 above a flat net.
            var flat = new CamoNetMeshData { Vertices = new[] { Vector3.zero, Vector3.right * 2f, new Vector3(2f, 2f, 0f), Vector3.up * 2f }, Normals = Enumerable.Repeat(Vector3.forward, 4).ToArray(), Triangles = new[] { 0, 1, 2, 0, 2, 3 } };
            foreach (CamoNetLeafType type in System.Enum.GetValues(typeof(CamoNetLeafType)))
            {
                p.LeafType = type;
                // Every leaf type is tried. The lower bound of 0.00399 gives float rounding a
                // little slack, and the upper bound of 1 stops leaves from flying far off.
                Assert.InRange(CamoNetLeafBuilder.Build(flat, p, null).Vertices.Min(v => v.z), 0.00399f, 1f);
            }
        }
    }
}
