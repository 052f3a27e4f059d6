/*
 * Checks the pure rules beneath every net without loading a scene: CamoNetColorMath's hue,
 * saturation, brightness and contrast adjustment and its hex output, the ranges
 * CamoNetParameters.Clamp enforces, and CamoNetPersistence saving and loading through ConfigNode
 * text. Only the persistence tests build modules, on inactive GameObjects. The last test switches
 * the thread culture and restores it in a finally block, so a failed assert cannot leave the comma
 * culture behind.
 */
using System.Globalization;
using System.Threading;
using UnityEngine;
using Xunit;

namespace CamoNet.Tests
{
    /// <summary>The rules every net rests on: colour adjustment, parameter ranges, saved data.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Float checks allow 0.01 either side, since the colour maths works through several
        /// floating-point steps.
        /// </summary>
        private static void Near(float expected, float actual)
        {
            Assert.InRange(actual, expected - 0.01f, expected + 0.01f);
        }

        [Fact]
        public void HueTurnsAndWrapsAround()
        {
            Color red = new Color(1f, 0f, 0f, 0.3f);
            // A 120-degree turn moves pure red to pure green, and alpha passes through untouched,
            // so 0.3 stays 0.3.
            Color green = CamoNetColorMath.Adjust(red, 120f, 1f, 1f, 1f);
            Near(0f, green.r); Near(1f, green.g); Near(0f, green.b);
            Near(0.3f, green.a);
            // Turns of +180 and -180 degrees land on the same hue, so wrapping must make both
            // results equal.
            Color plus = CamoNetColorMath.Adjust(new Color(0.2f, 0.6f, 0.4f), 180f, 1f, 1f, 1f);
            Color minus = CamoNetColorMath.Adjust(new Color(0.2f, 0.6f, 0.4f), -180f, 1f, 1f, 1f);
            Near(plus.r, minus.r); Near(plus.g, minus.g); Near(plus.b, minus.b);
        }

        [Fact]
        public void SaturationBrightnessAndContrastScaleAndClamp()
        {
            // Saturation 0 removes all colour and leaves three equal channels.
            Color grey = CamoNetColorMath.Adjust(new Color(0.9f, 0.2f, 0.1f), 0f, 0f, 1f, 1f);
            Near(grey.r, grey.g); Near(grey.g, grey.b);
            // Contrast 0 flattens every channel onto 0.5, the pivot of the contrast step.
            Color flat = CamoNetColorMath.Adjust(new Color(0.9f, 0.2f, 0.1f), 0f, 1f, 1f, 0f);
            Near(0.5f, flat.r); Near(0.5f, flat.b);
            // Contrast 2 doubles each channel's distance from 0.5: 0.75 gives 1, 0.25 gives 0, and
            // 0.5 stays where it is.
            Color steep = CamoNetColorMath.Adjust(new Color(0.75f, 0.25f, 0.5f), 0f, 1f, 1f, 2f);
            Near(1f, steep.r); Near(0f, steep.g); Near(0.5f, steep.b);
            // Brightness 3 multiplies each channel: 0.6 gives 1.8 and clamps to 1, 0.3 gives 0.9,
            // and 0.1 gives 0.3.
            Color bright = CamoNetColorMath.Adjust(new Color(0.6f, 0.3f, 0.1f), 0f, 1f, 3f, 1f);
            Near(1f, bright.r); Near(0.9f, bright.g); Near(0.3f, bright.b);
            // Half intensity is expected as 80 in hex, so 0.5 × 255 = 127.5 comes out as 128.
            Assert.Equal("#FF8000", CamoNetColorMath.ToHex(new Color(1f, 0.5f, 0f)));
        }

        [Fact]
        public void ClampPullsEveryFieldIntoRange()
        {
            // Every field starts outside its range, including a null name and the enum value 42,
            // which no leaf type has.
            var p = new CamoNetParameters
            {
                TextureName = null, Density = 900f, LeafScale = 0.1f, Alpha = -1f, Tiling = 0f,
                LeafType = (CamoNetLeafType)42, LeafColor = CamoNetLeafColor.DryYellow,
                BaseR = 300f, BaseG = -5f, Hue = 400f, Saturation = 9f, Brightness = -1f, Contrast = 5f
            };
            p.Clamp();
            Assert.Equal(string.Empty, p.TextureName);
            // The expected values show the bounds: density 900 falls to 600, leaf scale 0.1 rises
            // to 0.5, alpha -1 rises to 0, and tiling 0 rises to 1.
            Assert.Equal(600f, p.Density); Assert.Equal(0.5f, p.LeafScale); Assert.Equal(0f, p.Alpha); Assert.Equal(1f, p.Tiling);
            // An unknown leaf type falls back to Broadleaf, and DryYellow survives because
            // Broadleaf allows it.
            Assert.Equal(CamoNetLeafType.Broadleaf, p.LeafType);
            Assert.Equal(CamoNetLeafColor.DryYellow, p.LeafColor);
            // Colour channels clamp into 0 to 255, hue 400 falls to 180, saturation 9 to 3,
            // brightness -1 rises to 0, and contrast 5 falls to 2.
            Assert.Equal(255f, p.BaseR); Assert.Equal(0f, p.BaseG); Assert.Equal(180f, p.Hue);
            Assert.Equal(3f, p.Saturation); Assert.Equal(0f, p.Brightness); Assert.Equal(2f, p.Contrast);
            // A colour the type does not allow falls back to the first allowed one.
            p.LeafType = CamoNetLeafType.Ginkgo;
            p.Clamp();
            Assert.Equal(CamoNetLeafColor.NaturalGreen, p.LeafColor);
        }

        private static CamoNetPartModule NewModule()
        {
            // Inactive, so the module never runs a frame of its own.
            var go = new GameObject("PersistenceProbe");
            go.SetActive(false);
            return go.AddComponent<CamoNetPartModule>();
        }

        [Fact]
        public void SavedNetReadsBackThroughConfigNodeText()
        {
            CamoNetPartModule source = NewModule();
            source.netEnabled = true;
            source.useGlobalDefaults = false;
            // Many fields hold non-default values, including a negative hue and a fractional
            // tiling, so a field that is dropped or misparsed shows up.
            source.parameters = new CamoNetParameters { TextureName = "KSPCamoNet/Textures/Woodland", Density = 123f, Alpha = 0.1f, Tiling = 7.25f, DoubleSided = false, LeafType = CamoNetLeafType.Maple, LeafOriginalColor = true, LeafColor = CamoNetLeafColor.AutumnRed, Seed = 777, BaseR = 10f, Hue = -33.5f };
            var node = new ConfigNode("MODULE");
            CamoNetPersistence.Save(source, node);
            // Saving twice into the same node must replace the data node rather than add a second
            // one, which the Single check below proves.
            CamoNetPersistence.Save(source, node);
            // Wrapping the node's text in a MODULE block and parsing it proves the data survives
            // the text form, not only the in-memory node.
            ConfigNode parsed = ConfigNode.Parse("MODULE\n{\n" + node + "}\n").GetNode("MODULE");
            Assert.Single(parsed.GetNodes(CamoNetPersistence.DataNodeName));

            CamoNetPartModule target = NewModule();
            // Load returns true when it read a net.
            Assert.True(CamoNetPersistence.Load(target, parsed));
            CamoNetParameters p = target.parameters;
            Assert.True(target.netEnabled);
            Assert.False(target.useGlobalDefaults);
            Assert.Equal("KSPCamoNet/Textures/Woodland", p.TextureName);
            Assert.Equal(123f, p.Density); Assert.Equal(0.1f, p.Alpha); Assert.Equal(7.25f, p.Tiling);
            Assert.False(p.DoubleSided);
            Assert.Equal(CamoNetLeafType.Maple, p.LeafType);
            Assert.True(p.LeafOriginalColor);
            Assert.Equal(CamoNetLeafColor.AutumnRed, p.LeafColor);
            Assert.Equal(777, p.Seed); Assert.Equal(10f, p.BaseR); Assert.Equal(-33.5f, p.Hue);

            // A removed net leaves no data node, and a part without one loads no net.
            source.netEnabled = false;
            // Saving a disabled net removes the data node that the earlier save left.
            CamoNetPersistence.Save(source, node);
            Assert.Null(node.GetNode(CamoNetPersistence.DataNodeName));
            Assert.False(CamoNetPersistence.Load(NewModule(), node));
        }

        [Fact]
        public void LoadReadsLocaleCommasNewerVersionsAndFixesBadValues()
        {
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            // Under de-DE a comma is the decimal mark, and the test expects "alpha = 0,25" below
            // to read as 0.25.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The data node carries a newer version, an unknown key and out-of-range values:
                // density 5000 is above the 600 cap, and seed is 0.
                ConfigNode root = ConfigNode.Parse("MODULE\n{\n CamoNetData\n {\n  version = 7\n  futureKey = 1\n  alpha = 0,25\n  density = 5000\n  seed = 0\n  leafType = 11\n  leafColor = 1\n  doubleSided = 0\n }\n}\n");
                CamoNetPartModule module = NewModule();
                // A newer version still loads (Load returns true) and only logs a warning.
                string log = TestHost.Log(() => Assert.True(CamoNetPersistence.Load(module, root.GetNode("MODULE"))));
                Assert.Contains("Net data version 7 is newer", log);
                Assert.Equal(0.25f, module.parameters.Alpha);
                // Density 5000 clamps to 600, and seed 0 becomes 1.
                Assert.Equal(600f, module.parameters.Density);
                Assert.Equal(1, module.parameters.Seed);
                Assert.False(module.parameters.DoubleSided);
                // Deep green is not a maple colour, so loading normalises it.
                Assert.Equal(CamoNetLeafColor.NaturalGreen, module.parameters.LeafColor);
                // The node holds no useGlobalDefaults key, so the module keeps using the global
                // settings.
                Assert.True(module.useGlobalDefaults);

                ConfigNode disabled = ConfigNode.Parse("CamoNetData\n{\n enabled = False\n}\n");
                // A data node with enabled = False loads no net even though the node exists.
                Assert.False(CamoNetPersistence.Load(NewModule(), disabled));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }
    }
}
