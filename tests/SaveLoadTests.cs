/*
 * Drives the example KSP host through editor commands, a craft save and scene loads to check that
 * nets, their parameters, hidden state and seeds come back in both the editor and flight. Other
 * tests read hand-written craft files from temporary paths, load a bare module node over a live
 * net, and rescale a part to see its net rebuilt to the new size. Each test starts its scene
 * through TestHost.Load, which first resets the global defaults.
 */
using System.IO;
using CamoNetExample;
using UnityEngine;
using Xunit;

namespace CamoNet.Tests
{
    /// <summary>Jobs 11 and 12 and the flight side: saved crafts bring their nets back, a rescaled part rebuilds.</summary>
    public class SaveLoadTests
    {
        /// <summary>
        /// Each call gets a unique file name, so craft files from different tests never collide.
        /// </summary>
        private static string TempCraft(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), "camonet-" + System.Guid.NewGuid().ToString("N") + ".craft");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ASavedCraftReloadsWithItsNetsInEditorAndFlight()
        {
            KspHost host = TestHost.Load(GameScenes.EDITOR);
            // ToggleAdjust is what leaves useGlobalDefaults false after the reload, so the tank
            // keeps its own density of 120.
            host.Execute("event standinTank ToggleCoverage");
            host.Execute("event standinTank ToggleAdjust");
            host.Execute("field standinTank uiDensity 120");
            host.Execute("event standinWing_4002 ToggleCoverage");
            // ToggleNet needs an existing net on standinWing_4003 to hide. The reload checks that
            // its surface piece exists but is inactive.
            host.Execute("event standinWing_4003 ToggleNet");
            // Toggling the gear on and then off leaves it uncovered. The saved text must show
            // coveragePreferenceSet = True, and the gear must reload without a net.
            host.Execute("event GearFixed ToggleCoverage");
            host.Execute("event GearFixed ToggleCoverage");
            // The seed is recorded now to prove the reload keeps it rather than drawing a new one.
            int seed = TestHost.Module("standinTank").parameters.Seed;
            string path = TempCraft(string.Empty);
            // Saving inside the debounce still writes the pending edit.
            host.Execute("save " + path);
            string saved = File.ReadAllText(path);
            Assert.Contains("coveragePreferenceSet = True", saved);
            Assert.Contains("netVisible = False", saved);
            Assert.Contains("density = 120", saved);

            // The same file loads first in the editor and then in flight. Two frames run each time
            // so the nets are built before the checks.
            foreach (GameScenes scene in new[] { GameScenes.EDITOR, GameScenes.FLIGHT })
            {
                host.LoadScene(scene, path);
                host.Frames(2);
                CamoNetPartModule tank = TestHost.Module("standinTank");
                Assert.True(tank.netEnabled);
                Assert.Equal(120f, tank.parameters.Density);
                Assert.Equal(seed, tank.parameters.Seed);
                Assert.False(tank.useGlobalDefaults);
                Assert.True(TestHost.NetPiece(tank.part, "CamoNet_Leaves").gameObject.activeInHierarchy);
                CamoNetPartModule hidden = TestHost.Module("standinWing_4003");
                Assert.False(TestHost.NetPiece(hidden.part, "CamoNet_Surface").gameObject.activeInHierarchy);
                // The hidden net's toggle label is the one for showing it again, so the label
                // follows the loaded visibility.
                Assert.Equal("显示伪装网", hidden.Events["ToggleNet"].guiName);
                Assert.False(TestHost.Module("GearFixed").netEnabled);
                Assert.Null(TestHost.NetPiece(TestHost.Part("GearFixed"), "CamoNet_Surface"));
            }
            Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
            // After the loop the flight scene holds all seven parts of the craft.
            Assert.Equal(7, CamoNetCoverage.GetSceneParts().Count);
        }

        [Fact]
        public void CoveragePreferenceDecidesWhetherASavedNetComesBack()
        {
            string data = "CamoNetData\n{\nversion = 1\nenabled = True\ndensity = 40\n}\n";
            // The craft text is patched with Replace rather than string.Format because its braces
            // would be read as format items.
            string craft = "PART\n{\npart = standinTank_1\nMODULE\n{\nname = CamoNetPartModule\nallowCoverage = False\ncoveragePreferenceSet = {0}\n" + data + "}\n}\n";
            KspHost host = TestHost.Load(GameScenes.EDITOR, TempCraft(craft.Replace("{0}", "True")));
            // With the preference set, the saved allowCoverage = False is respected and the saved
            // net stays off.
            Assert.False(TestHost.Module("standinTank").netEnabled);
            Assert.False(TestHost.Module("standinTank").allowCoverage);

            host = TestHost.Load(GameScenes.EDITOR, TempCraft(craft.Replace("{0}", "False")));
            // Without the preference, the saved false does not hold: coverage is allowed again and
            // the net returns with its density of 40.
            Assert.True(TestHost.Module("standinTank").allowCoverage);
            Assert.True(TestHost.Module("standinTank").netEnabled);
            Assert.Equal(40f, TestHost.Module("standinTank").parameters.Density);
            Assert.NotNull(TestHost.NetPiece(TestHost.Part("standinTank"), "CamoNet_Surface"));
        }

        [Fact]
        public void LoadingANodeClearsWhatTheModuleHeldBefore()
        {
            KspHost host = TestHost.Load(GameScenes.EDITOR);
            host.Execute("event standinTank ToggleCoverage");
            CamoNetPartModule module = TestHost.Module("standinTank");
            // An empty MODULE node has no data node, so loading it must drop the live net. The
            // frame lets the destroyed mesh objects go away.
            module.OnLoad(new ConfigNode("MODULE"));
            host.Frames(1);
            Assert.False(module.netEnabled);
            Assert.Null(module.parameters);
            Assert.Null(module.visual);
            Assert.Null(TestHost.NetPiece(module.part, "CamoNet_Surface"));
        }

        [Fact]
        public void ARescaledPartRebuildsItsNet()
        {
            KspHost host = TestHost.Load(GameScenes.FLIGHT);
            host.Execute("event standinTank ToggleCoverage");
            CamoNetPartModule module = TestHost.Module("standinTank");
            CamoNetVisual old = module.visual;
            host.Execute("scale standinTank 2,2,2");
            // Rebuilds are delayed, so the wait of 0.52 s lets the host notice the new scale and
            // log the rebuild.
            string log = TestHost.Log(() => host.Execute("wait 0.52"));
            Assert.Contains("source scale changed; rebuilding net for 'standinTank'.", log);
            // old == null uses Unity's equality, which is true for a destroyed object, so the old
            // visual was destroyed rather than reused.
            Assert.True(old == null);
            Assert.NotNull(module.visual);
            Bounds net = TestHost.NetPiece(module.part, "CamoNet_Surface").GetComponent<MeshRenderer>().bounds;
            Bounds part = host.PartBounds(module.part);
            // The rebuilt surface sits within 1 cm above the part's top and within 1 cm outside
            // its lowest x, and after the 2× scale the part's top is at 2.
            Assert.InRange(net.max.y - part.max.y, 0f, 0.01f);
            Assert.InRange(part.min.x - net.min.x, 0f, 0.01f);
            Assert.Equal(2f, part.max.y, 3);

            // A net loaded hidden and shown after a rescale is rebuilt too.
            host.Execute("event standinTank ToggleNet");
            string path = TempCraft(string.Empty);
            host.Execute("save " + path);
            host.LoadScene(GameScenes.FLIGHT, path);
            host.Frames(2);
            // The rescale happens while the net is hidden. Only showing it again must trigger the
            // rebuild, which the log captured around the toggle shows.
            host.Execute("scale standinTank 3,3,3");
            host.Execute("wait 0.52");
            log = TestHost.Log(() => { host.Execute("event standinTank ToggleNet"); host.Execute("wait 0.52"); });
            Assert.Contains("source scale changed; rebuilding net for 'standinTank'.", log);
        }
    }
}
