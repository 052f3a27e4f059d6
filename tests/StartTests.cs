/*
 * Checks the addon's start-up in the example host: its log lines, the module on every part of the
 * demo craft, and the toolbar button with its icon and scenes. It then checks that the toolbar
 * toggles the window, that a scene change closes it, and that the button is registered again once
 * the launcher is destroyed and becomes ready.
 */
using System.Linq;
using CamoNetExample;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace CamoNet.Tests
{
    /// <summary>Job 1: the addon starts in the editor and in flight, with its toolbar button and window.</summary>
    public class StartTests
    {
        private static ApplicationLauncherButton Button()
        {
            // Single with a non-null filter demands exactly one live button, so a duplicate
            // registration fails the test.
            return ApplicationLauncher.Instance.Buttons.Single(b => b != null);
        }

        [Fact]
        public void HostStartsTheAddonAndGivesEveryPartTheModule()
        {
            KspHost host = null;
            // The host is assigned inside the lambda so the start-up log is captured while it
            // loads.
            string log = TestHost.Log(() => host = TestHost.Load(GameScenes.EDITOR));
            Assert.Contains("[CamoNet] CamoNet 0.1.0 addon ready (scene=EDITOR).", log);
            Assert.Contains("[CamoNet] ApplicationLauncher button registered (VAB|SPH|FLIGHT).", log);
            Assert.Contains("scene ready: scene=EDITOR", log);
            Assert.Same(host.Addon, CamoNetAddon.Instance);
            Assert.Equal(7, host.Parts.Count);
            // All seven parts get the module, and each offers the add-coverage label before any
            // net exists.
            Assert.All(host.Parts, p => Assert.NotNull(CamoNetCoverage.GetModule(p)));
            Assert.All(host.Parts, p => Assert.Equal("添加覆盖伪装网", CamoNetCoverage.GetModule(p).Events["ToggleCoverage"].guiName));
            Texture icon = Button().Icon;
            Assert.Equal(38, icon.width);
            Assert.Equal(38, icon.height);
            Assert.Equal(ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.FLIGHT, Button().VisibleInScenes);
        }

        [Fact]
        public void ToolbarOpensAndClosesTheWindowAndASceneChangeClosesIt()
        {
            KspHost host = TestHost.Load(GameScenes.FLIGHT);
            host.Execute("toolbar");
            host.Frames(1);
            Assert.True(CamoNetAddon.Instance.Panel.IsOpen);
            Assert.Contains(GUIRecorder.Controls, c => c.Window == "CamoNet" && c.Text == "清空全部伪装网");
            host.Execute("toolbar");
            host.Frames(1);
            Assert.DoesNotContain(GUIRecorder.Controls, c => c.Window == "CamoNet");

            host.Execute("toolbar");
            CamoNetAddon old = CamoNetAddon.Instance;
            host.LoadScene(GameScenes.EDITOR, TestHost.DemoCraft);
            // The old addon's panel must be closed, or gone, as soon as the scene changes, before
            // any frame runs.
            Assert.False(old.Panel != null && old.Panel.IsOpen);
            host.Frames(2);
            Assert.False(Button().IsOn);
            Assert.False(CamoNetAddon.Instance.Panel.IsOpen);
        }

        [Fact]
        public void ButtonComesBackWhenTheLauncherIsReadyAgain()
        {
            KspHost host = TestHost.Load(GameScenes.EDITOR);
            host.Execute("toolbar");
            // Simulates the launcher going away: the open window must close at once, and the
            // button is removed by hand.
            ApplicationLauncher.Ready = false;
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            Assert.False(CamoNetAddon.Instance.Panel.IsOpen);
            ApplicationLauncher.Instance.RemoveModApplication(Button());
            host.Frames(1);
            Assert.Empty(ApplicationLauncher.Instance.Buttons);
            ApplicationLauncher.Ready = true;
            // Sixty frames give the addon time to see the launcher ready again, and it must then
            // register exactly one button.
            string log = TestHost.Log(() => host.Frames(60));
            Assert.Contains("ApplicationLauncher button registered", log);
            Assert.Single(ApplicationLauncher.Instance.Buttons);
        }
    }
}
