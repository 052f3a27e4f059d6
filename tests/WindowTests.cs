/*
 * Drives the CamoNet window through the test host's text commands and checks the global default
 * parameters, the per-net updates and the status messages that result. Each test opens the window
 * in the editor scene first, then issues set, type and click commands through Do, which fails at
 * once unless the recorder reports the command as done. Frame steps and timed waits let deferred
 * work finish before asserting. Several tests read values back through Control, which finds
 * recorded controls by kind and caption prefix.
 */
using System.Linq;
using CamoNetExample;
using UnityEngine;
using Xunit;

namespace CamoNet.Tests
{
    /// <summary>Jobs 6 and 8: the global defaults and the buttons of the CamoNet window.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Read through the singleton on every access, so each assertion sees whatever parameters
        /// object the settings hold at that moment.
        /// </summary>
        private static CamoNetParameters Defaults { get { return CamoNetGlobalSettings.Instance.Defaults; } }

        /// <summary>
        /// Runs one window command and requires the recorder's outcome to be "done"; commands
        /// expected to be refused go through the host directly instead.
        /// </summary>
        private static void Do(string command)
        {
            TestHost.Host.Execute(command);
            Assert.Equal("done", GUIRecorder.LastOutcome);
        }

        private static GUIControl Control(string kind, string caption)
        {
            // First matching control in the CamoNet window whose caption starts with the given
            // text, compared ordinally; a null caption counts as empty, and First throws if
            // nothing matches.
            return GUIRecorder.Controls.First(c => c.Window == "CamoNet" && c.Kind == kind && (c.Caption ?? string.Empty).StartsWith(caption, System.StringComparison.Ordinal));
        }

        [Fact]
        public void EveryGlobalSettingCanBeChangedFromTheWindow()
        {
            TestHost.OpenWindow(GameScenes.EDITOR);
            // The first set targets the selection radius on the settings object itself, not a
            // field of Defaults.
            Do("set 表面投影圆半径 2.5");
            // 123.4 is stored as 123 and 100.6 below as 101, so these fields keep whole numbers.
            Do("set 叶子密度 123.4");
            Do("set 叶片大小倍率 1.5");
            Do("set 网面透明度 0.25");
            Do("set 双面网 false");
            Do("set 主色 R 100.6");
            Do("set 主色 G 0");
            Do("set 色相 -90");
            Do("set 饱和度 2");
            Do("set 亮度 0.5");
            Do("set 对比度 1.5");
            // A typed value is checked alongside slider sets, so both input paths write the same
            // field.
            Do("type 主色 B 128");
            Do("click 叶子形状");
            Do("click 银杏");
            Do("click 叶片颜色：跟随网");
            Do("click 叶片颜色：自然绿");
            Do("click 秋黄");
            Do("click 选择贴图");
            Do("click Desert");
            // One frame lets the window redraw, so the recorded hex label and texture button show
            // the new values.
            TestHost.Host.Frames(1);

            Assert.Equal(2.5f, CamoNetGlobalSettings.Instance.SelectionRadius);
            Assert.Equal(123f, Defaults.Density);
            Assert.Equal(1.5f, Defaults.LeafScale);
            Assert.Equal(0.25f, Defaults.Alpha);
            Assert.False(Defaults.DoubleSided);
            Assert.Equal(101f, Defaults.BaseR);
            Assert.Equal(0f, Defaults.BaseG);
            Assert.Equal(128f, Defaults.BaseB);
            Assert.Equal(-90f, Defaults.Hue);
            Assert.Equal(2f, Defaults.Saturation);
            Assert.Equal(0.5f, Defaults.Brightness);
            Assert.Equal(1.5f, Defaults.Contrast);
            Assert.Equal(CamoNetLeafType.Ginkgo, Defaults.LeafType);
            Assert.True(Defaults.LeafOriginalColor);
            Assert.Equal(CamoNetLeafColor.AutumnYellow, Defaults.LeafColor);
            Assert.Equal("kspcamonet/textures/Desert", Defaults.TextureName);
            // The label must match the hex of AdjustedColor, the colour after hue, saturation,
            // brightness and contrast are applied to the base channels.
            Assert.Contains(GUIRecorder.Controls, c => c.Kind == "Label" && c.Text == CamoNetColorMath.ToHex(Defaults.AdjustedColor));
            Assert.Contains(GUIRecorder.Controls, c => c.Kind == "Button" && c.Text == "选择贴图： Desert");
        }

        [Fact]
        public void TypedNumbersParseClampOrAreIgnored()
        {
            TestHost.OpenWindow(GameScenes.EDITOR);
            // Text that does not parse leaves the value at 1, even after two more frames.
            Do("type 叶片大小倍率 abc");
            TestHost.Host.Frames(2);
            Assert.Equal(1f, Defaults.LeafScale);
            // 9 is above the allowed range and is clamped to 2.
            Do("type 叶片大小倍率 9");
            Assert.Equal(2f, Defaults.LeafScale);
            // The typed text stays in the focused field while the value is clamped.
            Assert.Equal("9", Control("TextField", "叶片大小倍率").Value);
            // 12.5 is accepted exactly when typed, although the slider for this field does not map
            // linearly.
            Do("type 贴图平铺 12.5");
            Assert.Equal(12.5f, Defaults.Tiling);
        }

        [Fact]
        public void TilingSliderMapsPiecewiseBothWays()
        {
            TestHost.OpenWindow(GameScenes.EDITOR);
            // Two slider positions pin the mapping: 0.4 gives 5.5 and 0.9 gives 30.
            Do("set 贴图平铺 0.4");
            Assert.Equal(5.5f, Defaults.Tiling, 3);
            Do("set 贴图平铺 0.9");
            Assert.Equal(30f, Defaults.Tiling, 3);
            // After five frames the value is unchanged and the slider still reads back 0.9, so
            // converting back to a slider position returns the same point.
            TestHost.Host.Frames(5);
            Assert.Equal(30f, Defaults.Tiling, 3);
            Assert.StartsWith("0.9 ", Control("Slider", "贴图平铺").Value);
        }

        [Fact]
        public void ChangingTheLeafShapeNormalisesTheLeafColour()
        {
            TestHost.OpenWindow(GameScenes.EDITOR);
            // Starts from a colour that the chosen shape does not offer, with original colour
            // switched on.
            Defaults.LeafColor = CamoNetLeafColor.GrayGreen;
            Defaults.LeafOriginalColor = true;
            Do("click 叶子形状");
            Do("click 枫叶");
            // Picking a new shape resets the unsupported colour to natural green.
            Assert.Equal(CamoNetLeafColor.NaturalGreen, Defaults.LeafColor);
            TestHost.Host.Frames(1);
            Do("click 叶片颜色：自然绿");
            TestHost.Host.Frames(1);
            // After the colour menu opens, only three colour cells are offered for this shape.
            Assert.Equal(new[] { "自然绿", "秋黄", "秋红" }, GUIRecorder.Controls.Where(c => c.Kind == "Cell").Select(c => c.Text));
        }

        [Fact]
        public void ABurstOfChangesReachesTheFollowingNetsOnceHalfASecondAfterTheLast()
        {
            KspHost host = TestHost.OpenWindow(GameScenes.EDITOR);
            CamoNetCoverage.AddNetWithSymmetry(TestHost.Part("standinTank"));
            CamoNetCoverage.AddNetWithSymmetry(TestHost.Part("standinCockpit"));
            // Toggling adjust and editing density, then waiting 0.6 s, takes the cockpit net off
            // the global defaults.
            host.Execute("event standinCockpit ToggleAdjust");
            host.Execute("field standinCockpit uiDensity 77");
            host.Execute("wait 0.6");
            Assert.False(TestHost.Module("standinCockpit").useGlobalDefaults);

            // Two changes 35 frames apart form one burst, and the tank still has density 50 until
            // the 0.4 s wait.
            host.Execute("set 叶子密度 300");
            host.Frames(15);
            host.Execute("set 网面透明度 0.9");
            host.Frames(20);
            Assert.Equal(50f, TestHost.Module("standinTank").parameters.Density);
            string log = TestHost.Log(() => host.Execute("wait 0.4"));
            // Exactly one apply message is logged, covering one net, since the cockpit no longer
            // follows the defaults.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "global net settings applied after debounce: 1 net\\(s\\)"));
            Assert.Equal(300f, TestHost.Module("standinTank").parameters.Density);
            Assert.Equal(0.9f, TestHost.NetPiece(TestHost.Part("standinTank"), "CamoNet_Surface").GetComponent<MeshRenderer>().sharedMaterial.color.a, 3);
            // The edited net keeps its own values.
            Assert.Equal(77f, TestHost.Module("standinCockpit").parameters.Density);

            // 应用全局到所有网 overwrites every net and makes it follow the defaults again.
            log = TestHost.Log(() => Do("click 应用全局到所有网"));
            Assert.Contains("已把全局参数应用到 2 个网。", log);
            Assert.Equal(300f, TestHost.Module("standinCockpit").parameters.Density);
            Assert.True(TestHost.Module("standinCockpit").useGlobalDefaults);
        }

        [Fact]
        public void ClearAllAndTheCurrentPartButtons()
        {
            KspHost host = TestHost.OpenWindow(GameScenes.EDITOR);
            // With no current part both buttons are disabled, and a click on one is reported as
            // disabled, not done.
            Assert.False(Control("Button", "移除当前选中部件的网").Enabled);
            Assert.False(Control("Button", "取消选择部件").Enabled);
            host.Execute("click 移除当前选中部件的网");
            Assert.Equal("disabled", GUIRecorder.LastOutcome);
            // Calling the addon directly bypasses the disabled button and only sets a status
            // message.
            CamoNetAddon.Instance.RequestRemoveCurrent();
            Assert.Equal("当前没有选中的部件。", CamoNetAddon.Instance.StatusMessage);
            CamoNetAddon.Instance.ClearCurrentPart();
            Assert.Equal("当前没有选中的部件。", CamoNetAddon.Instance.StatusMessage);

            CamoNetCoverage.AddNetWithSymmetry(TestHost.Part("standinWing_4002"));
            CamoNetCoverage.AddNetWithSymmetry(TestHost.Part("standinTank"));
            // The current part is 4003, while the net was added with symmetry on 4002; removing
            // through 4003 disables 4002's net.
            CamoNetAddon.Instance.CurrentPart = TestHost.Part("standinWing_4003");
            host.Frames(1);
            Do("click 移除当前选中部件的网");
            Assert.Equal("已移除「Stand-in Elevon」上的网。", CamoNetAddon.Instance.StatusMessage);
            Assert.False(TestHost.Module("standinWing_4002").netEnabled);
            // A second removal finds no net and reports that instead.
            Do("click 移除当前选中部件的网");
            Assert.Equal("「Stand-in Elevon」当前没有伪装网。", CamoNetAddon.Instance.StatusMessage);
            Do("click 取消选择部件");
            Assert.Null(CamoNetAddon.Instance.CurrentPart);
            Assert.Equal("已取消当前部件选择。", CamoNetAddon.Instance.StatusMessage);

            string log = TestHost.Log(() => Do("click 清空全部伪装网"));
            // Only the tank still has a net, so clearing everything reports one part.
            Assert.Contains("[screen] 清空全部：已移除 1 个部件上的网。", log);
            Assert.False(TestHost.Module("standinTank").netEnabled);
        }
    }
}
