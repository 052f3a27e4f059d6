/*
 * Exercises sweep selection through the example host's mouse, key and toolbar commands. In the
 * editor, a window button starts a selection with a purpose. Space sweeps the parts under the
 * pointer into candidates, Enter commits them together with their symmetry counterparts, and
 * Escape leaves the mode. The radius test moves a part and changes the global selection radius to
 * show which neighbours of the nearest hit join it. In flight, the same button and call only give
 * a message.
 */
using CamoNetExample;
using UnityEngine;
using Xunit;

namespace CamoNet.Tests
{
    /// <summary>Job 7: sweep selection in the editor, a message only in flight.</summary>
    public class SelectionTests
    {
        private static KspHost StartSelection(string button)
        {
            // Clicking the window button must report the outcome "done", which proves the
            // selection actually started.
            KspHost host = TestHost.OpenWindow(GameScenes.EDITOR);
            host.Execute("click " + button);
            Assert.Equal("done", GUIRecorder.LastOutcome);
            return host;
        }

        /// <summary>Points at the part, taps Space over it and commits with Enter.</summary>
        private static void SweepAndCommit(KspHost host, string part)
        {
            host.Execute("hover " + part);
            host.Execute("key Space tap");
            host.Execute("key Return tap");
        }

        [Fact]
        public void SweepingWithSpaceAndPressingEnterCoversThePartsAndTheirCounterparts()
        {
            KspHost host = StartSelection("开始覆盖");
            Assert.Equal(CamoNetSelectionPurpose.Add, CamoNetAddon.Instance.ActiveSelectionPurpose);
            // Holding Space across two frames over each part sweeps both into candidates. Nothing
            // is covered until the commit.
            host.Execute("hover standinTank");
            host.Execute("key Space down");
            host.Frames(2);
            host.Execute("hover standinWing_4003");
            host.Frames(2);
            host.Execute("key Space up");
            host.Frames(1);
            Assert.True(CamoNetAddon.Instance.HasSelectionCandidates);
            // Candidates are highlighted but carry no net yet.
            Assert.True(TestHost.Part("standinWing_4003").HighlightActive);
            Assert.False(TestHost.Module("standinTank").netEnabled);
            host.Execute("toolbar");
            host.Frames(1);
            // The window's commit button is enabled once there are candidates.
            Assert.Contains(GUIRecorder.Controls, c => c.Text == "提交选择 (Enter)" && c.Enabled);

            string log = TestHost.Log(() => host.Execute("key Return tap"));
            // Two swept parts give three changes because standinWing_4003's counterpart
            // standinWing_4002 is covered too. The cockpit was never swept and stays bare.
            Assert.Contains("selection committed: purpose=Add, parts=2, changed=3.", log);
            Assert.True(TestHost.Module("standinTank").netEnabled);
            Assert.True(TestHost.Module("standinWing_4002").netEnabled);
            Assert.True(TestHost.Module("standinWing_4003").netEnabled);
            Assert.False(TestHost.Module("standinCockpit").netEnabled);
            Assert.False(TestHost.Part("standinWing_4003").HighlightActive);
            // After the commit the highlight goes and the last swept part becomes the current
            // part. The mode stays active with its candidates cleared, ready for another sweep.
            Assert.Same(TestHost.Part("standinWing_4003"), CamoNetAddon.Instance.CurrentPart);
            Assert.Contains("3", CamoNetAddon.Instance.StatusMessage);
            Assert.Contains(GUIRecorder.Controls, c => c.Text == "当前选中部件：Stand-in Elevon");
            Assert.True(CamoNetAddon.Instance.IsSelectionActive);
            Assert.False(CamoNetAddon.Instance.HasSelectionCandidates);

            // Escape ends the mode and leaves an exit message as the status.
            host.Execute("key Escape tap");
            Assert.False(CamoNetAddon.Instance.IsSelectionActive);
            Assert.Equal("选择模式已退出。", CamoNetAddon.Instance.StatusMessage);
        }

        [Fact]
        public void RemovePurposeRemovesTheNetsOfTheSweptParts()
        {
            KspHost host = StartSelection("移除覆盖");
            // The nets are added directly through the coverage call, so only the sweep exercises
            // the remove purpose.
            CamoNetCoverage.AddNetWithSymmetry(TestHost.Part("standinWing_4002"));
            CamoNetCoverage.AddNetWithSymmetry(TestHost.Part("standinTank"));
            // Sweeping one elevon removes the nets of both halves, while the tank, which was not
            // swept, keeps its net.
            SweepAndCommit(host, "standinWing_4002");
            Assert.False(TestHost.Module("standinWing_4002").netEnabled);
            Assert.False(TestHost.Module("standinWing_4003").netEnabled);
            Assert.True(TestHost.Module("standinTank").netEnabled);
        }

        [Fact]
        public void TheRadiusDecidesWhichNeighboursJoinTheNearestHit()
        {
            KspHost host = StartSelection("开始覆盖");
            // The mouse over empty space takes nothing.
            host.Execute("mouse 5 5");
            // A tap with the pointer over empty space adds no candidate.
            host.Execute("key Space tap");
            Assert.False(CamoNetAddon.Instance.HasSelectionCandidates);

            // A ray through the tank hits its front face first; the elevons lie about 1.7 m from that point,
            // the cockpit and the gear 2 m or more, and the solar panel moved behind the tank 3 m.
            TestHost.Part("standinSolarPanel").transform.position = new Vector3(0f, 0f, 2.5f);
            // With the radius of 1 set by TestHost.Load, only the tank is taken, because the
            // elevons at about 1.7 m lie outside it.
            SweepAndCommit(host, "standinTank");
            Assert.True(TestHost.Module("standinTank").netEnabled);
            Assert.False(TestHost.Module("standinWing_4002").netEnabled);
            Assert.False(TestHost.Module("GearFixed").netEnabled);
            Assert.False(TestHost.Module("standinSolarPanel").netEnabled);

            // A radius of 1.9 reaches the elevons at 1.7 m but not the cockpit at 2 m or more.
            CamoNetGlobalSettings.Instance.SelectionRadius = 1.9f;
            SweepAndCommit(host, "standinTank");
            Assert.True(TestHost.Module("standinWing_4002").netEnabled);
            Assert.True(TestHost.Module("standinWing_4003").netEnabled);
            Assert.False(TestHost.Module("standinCockpit").netEnabled);
        }

        [Fact]
        public void FlightOffersOnlyAMessage()
        {
            KspHost host = TestHost.OpenWindow(GameScenes.FLIGHT);
            host.Execute("click 开始覆盖");
            // In flight the button is drawn disabled, and its hint text sends the player to the
            // part window.
            Assert.Equal("disabled", GUIRecorder.LastOutcome);
            Assert.Contains(GUIRecorder.Controls, c => c.Text == "飞行场景不提供扫过式选择；请点击部件，在 PAW 中覆盖/移除和调整。");
            // Calling RequestSelection directly is refused too: it only sets a status message, and
            // no selection starts.
            CamoNetAddon.Instance.RequestSelection(CamoNetSelectionPurpose.Add);
            Assert.Equal("扫过式选择只在 VAB / SPH 可用；飞行中请使用部件 PAW。", CamoNetAddon.Instance.StatusMessage);
            Assert.False(CamoNetAddon.Instance.IsSelectionActive);
        }
    }
}
