/*
 * Runs one MonoBehaviour per editor or flight scene that ties the mod's UI together: it registers
 * the toolbar button, draws the floating panel on each OnGUI pass and drives an optional
 * sweep-selection controller from Update. Panel actions call the Request, Clear and Apply methods
 * here, which walk the scene parts through CamoNetCoverage and push parameters into each net's
 * part module and visual. Edits to the global defaults are batched: OnGlobalSettingsChanged only
 * sets a deadline, and Update later copies the defaults into every net that still follows them. A
 * scene change or destruction resets the selection, the current part and any pending settings
 * update.
 */
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace CamoNet
{
    /// <summary>
    /// Top-level singleton. Owns the ApplicationLauncher button, the global settings,
    /// the floating panel and the interactive (sweep-to-select) mode controller.
    /// Lives in the Editor scenes (VAB/SPH) and in Flight.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.FlightAndEditor, false)]
    public sealed class CamoNetAddon : MonoBehaviour
    {
        private const string ButtonTextureName = "CamoNetLauncherIcon";
        /// <summary>
        /// Seconds of quiet after the last global-settings edit before the defaults are pushed to
        /// the nets.
        /// </summary>
        private const float GlobalSettingsDebounce = 0.5f;

        /// <summary>
        /// Points to the newest addon; Awake replaces any earlier one and OnDestroy clears it only
        /// if it still points to itself.
        /// </summary>
        internal static CamoNetAddon Instance { get; private set; }

        internal CamoNetGlobalSettings Settings { get; private set; }
        internal CamoNetPanel Panel { get; private set; }
        internal string StatusMessage { get; set; }
        internal Part CurrentPart { get; set; }
        /// <summary>
        /// The current part is also cleared when a sweep selection starts, when the scene changes
        /// and on destroy.
        /// </summary>
        internal bool HasCurrentSelection { get { return CurrentPart != null; } }
        /// <summary>
        /// False whenever no selection controller exists, so callers need no null check of their
        /// own.
        /// </summary>
        internal bool HasSelectionCandidates
        {
            get { return selectionController != null && selectionController.HasCandidates; }
        }
        /// <summary>
        /// Does nothing outside selection mode.
        /// </summary>
        internal void CommitSelection()
        {
            if (selectionController != null) selectionController.Commit();
        }

        internal bool IsSelectionActive { get { return selectionController != null; } }
        /// <summary>
        /// Null means no selection mode is running, not a default purpose.
        /// </summary>
        internal CamoNetSelectionPurpose? ActiveSelectionPurpose
        {
            get
            {
                return selectionController == null
                    ? (CamoNetSelectionPurpose?)null
                    : selectionController.Purpose;
            }
        }

        internal GameScenes Scene { get { return HighLogic.LoadedScene; } }
        /// <summary>
        /// The toolbar button, the panel drawing and the button retry all depend on this check.
        /// </summary>
        internal bool IsSupportedScene
        {
            get
            {
                return HighLogic.LoadedScene == GameScenes.EDITOR ||
                       HighLogic.LoadedScene == GameScenes.FLIGHT;
            }
        }

        private ApplicationLauncherButton launcherButton;
        private Texture2D launcherIcon;
        /// <summary>
        /// Unscaled time before which Update will not try to register the button again.
        /// </summary>
        private float nextLauncherAttempt;
        private CamoNetSelectionController selectionController;
        /// <summary>
        /// Set by OnGlobalSettingsChanged and cleared once the defaults have been pushed, or
        /// dropped on scene change or destroy.
        /// </summary>
        private bool globalSettingsDirty;
        private float globalSettingsUpdateAt;

        private void Awake()
        {
            // Unity's Destroy takes effect at the end of the frame, so the old addon's OnDestroy
            // runs after Instance already points here and leaves it alone.
            if (Instance != null && Instance != this)
            {
                CamoNetLog.Warn("Replacing stale CamoNetAddon from the previous scene.");
                Destroy(Instance.gameObject);
            }
            Instance = this;
            Settings = CamoNetGlobalSettings.Instance;
            Panel = new CamoNetPanel(this);
            StatusMessage = string.Empty;

            // These handlers are removed in OnDestroy so the game events stop calling into a
            // destroyed addon.
            GameEvents.onGUIApplicationLauncherReady.Add(OnApplicationLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(OnApplicationLauncherDestroyed);
            GameEvents.onGameSceneLoadRequested.Add(OnGameSceneLoadRequested);

            CamoNetLog.Info(CamoNetInfo.DisplayName + " " + CamoNetInfo.Version + " addon ready (scene=" + HighLogic.LoadedScene + ").");
        }

        private void Start()
        {
            // Refreshed before the button is made and again when the launcher reports ready.
            CamoNetTextureLibrary.Refresh();
            CamoNetLog.Info("scene ready: scene=" + HighLogic.LoadedScene +
                ", editor=" + HighLogic.LoadedSceneIsEditor +
                ", flight=" + HighLogic.LoadedSceneIsFlight +
                ", launcherReady=" + ApplicationLauncher.Ready +
                ", launcherInstance=" + (ApplicationLauncher.Instance != null) + ".");
            EnsureLauncherButton();
            // Runs as a coroutine so it can wait one frame before scanning the parts.
            StartCoroutine(RestoreLoadedNetsAfterScene());
        }

        private System.Collections.IEnumerator RestoreLoadedNetsAfterScene()
        {
            // KSP restores persisted parts after the scene object appears. Wait one
            // frame, then catch any part whose PartModule.OnStart was deferred.
            yield return null;
            List<Part> parts = CamoNetCoverage.GetSceneParts();
            for (int i = 0; i < parts.Count; i++)
            {
                CamoNetPartModule module = CamoNetCoverage.GetModule(parts[i]);
                // Only enabled nets that still have no visual are restored; nets that already
                // built one are left alone.
                if (module != null && module.netEnabled && module.visual == null)
                {
                    module.ScheduleRestore();
                }
            }
        }

        private void OnGUI()
        {
            if (Panel != null && IsSupportedScene)
            {
                Panel.Draw();
            }
        }

        /// <summary>
        /// Order of work each frame: advance the selection, apply any due global settings, retry
        /// the button, then run the dynamic scheduler.
        /// </summary>
        private void Update()
        {
            if (selectionController != null) selectionController.Tick();
            UpdateGlobalSettingsDebounce();
            // Retries at most once per second while the button is missing, e.g. a failure at t=3.2
            // allows the next try at t=4.2.
            if (launcherButton == null && IsSupportedScene && Time.unscaledTime >= nextLauncherAttempt)
            {
                nextLauncherAttempt = Time.unscaledTime + 1f;
                EnsureLauncherButton();
            }
            CamoNetDynamicScheduler.Tick();
        }

        private void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(OnApplicationLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnApplicationLauncherDestroyed);
            GameEvents.onGameSceneLoadRequested.Remove(OnGameSceneLoadRequested);
            // Ends selection before the panel and button go, so the controller is disposed while
            // the addon is still whole.
            EndSelection();
            CurrentPart = null;
            globalSettingsDirty = false;
            RemoveLauncherButton();
            if (launcherIcon != null) { Destroy(launcherIcon); launcherIcon = null; }
            if (Panel != null) { Panel.Close(); Panel = null; }
            if (Instance == this) { Instance = null; }
        }

        // ---------- ApplicationLauncher ----------

        private void OnApplicationLauncherReady()
        {
            CamoNetTextureLibrary.Refresh();
            EnsureLauncherButton();
        }

        /// <summary>
        /// The launcher owns its buttons, so only the reference is dropped here; the next Update
        /// retry registers a new one.
        /// </summary>
        private void OnApplicationLauncherDestroyed()
        {
            launcherButton = null;
            if (Panel != null) Panel.Close();
        }

        /// <summary>
        /// Drops per-scene state so nothing carries into the next scene, including a settings push
        /// that has not yet fired.
        /// </summary>
        private void OnGameSceneLoadRequested(GameScenes scene)
        {
            EndSelection();
            CurrentPart = null;
            globalSettingsDirty = false;
            if (Panel != null) Panel.Close();
            if (launcherButton != null && ApplicationLauncher.Instance != null)
            {
                // Puts the button back to its off state so it does not stay pressed into the next
                // scene.
                launcherButton.SetFalse(false);
            }
        }

        private void EnsureLauncherButton()
        {
            if (launcherButton != null || !IsSupportedScene) return;
            // Returns quietly if the launcher is not ready; OnApplicationLauncherReady or the
            // Update retry will call again.
            if (!ApplicationLauncher.Ready || ApplicationLauncher.Instance == null) return;

            // The icon is built once and reused across re-registrations, and destroyed in
            // OnDestroy.
            if (launcherIcon == null) launcherIcon = CreateLauncherIcon();

            const ApplicationLauncher.AppScenes scenes =
                ApplicationLauncher.AppScenes.VAB |
                ApplicationLauncher.AppScenes.SPH |
                ApplicationLauncher.AppScenes.FLIGHT;

            // A throwing or null registration leaves launcherButton null, so the Update retry
            // tries again one second later.
            try
            {
                launcherButton = ApplicationLauncher.Instance.AddModApplication(
                    OnLauncherTrue,
                    OnLauncherFalse,
                    OnLauncherHover,
                    OnLauncherHoverOut,
                    OnLauncherEnable,
                    OnLauncherDisable,
                    scenes,
                    launcherIcon);
            }
            catch (System.Exception ex)
            {
                launcherButton = null;
                CamoNetLog.Exception("Failed to register ApplicationLauncher button.", ex);
                return;
            }

            if (launcherButton == null)
            {
                CamoNetLog.Warn("ApplicationLauncher did not create a button for CamoNet.");
                return;
            }

            // A new button starts off, matching the closed panel.
            launcherButton.SetFalse(false);
            CamoNetLog.Info("ApplicationLauncher button registered (VAB|SPH|FLIGHT).");
        }

        private void RemoveLauncherButton()
        {
            if (launcherButton == null) return;
            try
            {
                if (ApplicationLauncher.Instance != null)
                {
                    ApplicationLauncher.Instance.RemoveModApplication(launcherButton);
                }
            }
            catch (System.Exception ex)
            {
                CamoNetLog.Exception("Failed to remove ApplicationLauncher button.", ex);
            }
            // Cleared even when removal threw, so a failed removal is not retried.
            launcherButton = null;
        }

        private void OnLauncherTrue()
        {
            if (Panel != null) Panel.Open();
        }

        private void OnLauncherFalse()
        {
            if (Panel != null) Panel.Close();
        }

        private void OnLauncherHover() { }
        private void OnLauncherHoverOut() { }
        private void OnLauncherEnable() { }
        /// <summary>
        /// Closes the panel when the launcher disables the button; hover and enable need no action.
        /// </summary>
        private void OnLauncherDisable()
        {
            if (Panel != null) Panel.Close();
        }

        // ---------- selection mode control ----------

        internal void RequestSelection(CamoNetSelectionPurpose purpose)
        {
            // Sweep selection is limited to the editor; in flight only a status message is set.
            if (!HighLogic.LoadedSceneIsEditor)
            {
                StatusMessage = "扫过式选择只在 VAB / SPH 可用；飞行中请使用部件 PAW。";
                return;
            }
            // A second request while a selection runs only updates the status and keeps the
            // running controller.
            if (selectionController != null)
            {
                StatusMessage = "选择模式已经开启：按住空格扫过部件，松开提交，ESC 退出。";
                return;
            }
            // Closes the panel and resets the button before the controller starts, and clears the
            // current part.
            if (Panel != null) Panel.Close();
            if (launcherButton != null) launcherButton.SetFalse(false);
            CurrentPart = null;
            selectionController = new CamoNetSelectionController(this, purpose);
            // Any purpose other than Add gets the remove message.
            StatusMessage = purpose == CamoNetSelectionPurpose.Add
                ? "添加选择模式：按住空格扫过部件，松开提交；ESC 退出。"
                : "移除选择模式：按住空格扫过部件，松开提交；ESC 退出。";
            ScreenMessages.PostScreenMessage(
                "CamoNet 选择模式：空格加入部件，Enter 或面板“提交选择”应用；ESC 退出。",
                4f, ScreenMessageStyle.UPPER_CENTER);
            CamoNetLog.Info("selection mode started: " + purpose);
        }

        /// <summary>
        /// Safe to call when no selection runs; it returns before touching the status message.
        /// </summary>
        internal void EndSelection()
        {
            if (selectionController == null) return;
            selectionController.Dispose();
            selectionController = null;
            StatusMessage = "选择模式已退出。";
            CamoNetLog.Info("selection mode ended.");
        }

        /// <summary>
        /// The count comes from CamoNetCoverage and is shown both in the panel status and as an
        /// on-screen message.
        /// </summary>
        internal void RequestClearAll()
        {
            int removed = CamoNetCoverage.ClearAllInScene();
            StatusMessage = "清空全部：已移除 " + removed + " 个部件上的网。";
            ScreenMessages.PostScreenMessage(
                StatusMessage, 3f, ScreenMessageStyle.UPPER_CENTER);
            CamoNetLog.Info("clear-all removed " + removed + " net(s).");
        }

        internal void RequestRemoveCurrent()
        {
            if (CurrentPart == null)
            {
                StatusMessage = "当前没有选中的部件。";
                return;
            }
            // Falls back to the internal part name when the part has no partInfo.
            string title = CurrentPart.partInfo != null ? CurrentPart.partInfo.title : CurrentPart.partName;
            // Symmetry counterparts are passed to CamoNetCoverage too; a zero count selects the
            // "no net" message.
            int removed = CamoNetCoverage.RemoveNetWithSymmetry(CurrentPart);
            StatusMessage = removed > 0 ? "已移除「" + title + "」上的网。" : "「" + title + "」当前没有伪装网。";
            CamoNetLog.Info("remove-current part=" + title + ", removed=" + removed);
        }

        /// <summary>
        /// Forgets the current part only; its net is left in place.
        /// </summary>
        internal void ClearCurrentPart()
        {
            if (CurrentPart == null)
            {
                StatusMessage = "当前没有选中的部件。";
                return;
            }
            CurrentPart = null;
            StatusMessage = "已取消当前部件选择。";
            CamoNetLog.Info("current part selection cleared.");
        }

        /// <summary>
        /// Unlike the debounced update, this also overwrites nets edited on their own and makes
        /// them follow the defaults again.
        /// </summary>
        internal void ApplyGlobalToAll()
        {
            CamoNetParameters defaults = CamoNetGlobalSettings.Instance.Defaults;
            List<Part> all = CamoNetCoverage.GetSceneParts();
            int changed = 0;
            for (int i = 0; i < all.Count; i++)
            {
                CamoNetPartModule module = CamoNetCoverage.GetModule(all[i]);
                if (module == null || !module.netEnabled || module.parameters == null) continue;
                // CopyValuesFrom leaves Seed alone and clamps the result, so each net keeps its
                // own seed.
                module.parameters.CopyValuesFrom(defaults);
                module.useGlobalDefaults = true;
                if (module.visual != null) module.visual.ApplyParameters(module.parameters);
                // Syncs the module's fields and part action window state after the copy so they
                // show the new values.
                module.SyncFieldsFromParameters();
                module.RefreshPawState();
                changed++;
            }
            StatusMessage = "已把全局参数应用到 " + changed + " 个网。";
            ScreenMessages.PostScreenMessage(
                StatusMessage, 3f, ScreenMessageStyle.UPPER_CENTER);
            CamoNetLog.Info("apply-global updated " + changed + " net(s).");
        }

        /// <summary>
        /// Each call pushes the deadline forward: edits at t=10.0 and t=10.3 give a single push at
        /// t=10.8.
        /// </summary>
        internal void OnGlobalSettingsChanged()
        {
            globalSettingsDirty = true;
            globalSettingsUpdateAt = Time.unscaledTime + GlobalSettingsDebounce;
        }

        private void UpdateGlobalSettingsDebounce()
        {
            // Nothing happens until the deadline passes; the flag is cleared first so the push
            // runs once per burst of edits.
            if (!globalSettingsDirty || Time.unscaledTime < globalSettingsUpdateAt) return;
            globalSettingsDirty = false;
            int changed = 0;
            List<Part> parts = CamoNetCoverage.GetSceneParts();
            for (int i = 0; i < parts.Count; i++)
            {
                CamoNetPartModule module = CamoNetCoverage.GetModule(parts[i]);
                // Nets edited on their own no longer follow the defaults and keep their values.
                if (module == null || !module.netEnabled || module.parameters == null || !module.useGlobalDefaults) continue;
                CamoNetParameters defaults = CamoNetGlobalSettings.Instance.Defaults;
                module.parameters.CopyValuesFrom(defaults);
                module.useGlobalDefaults = true;
                if (module.visual != null) module.visual.ApplyParameters(module.parameters);
                // Here the module is told through OnNetParametersChangedExternally instead of the
                // field sync used by ApplyGlobalToAll.
                module.OnNetParametersChangedExternally();
                changed++;
            }
            if (changed > 0)
            {
                CamoNetLog.Info("global net settings applied after debounce: " + changed + " net(s).");
            }
        }

        /// <summary>
        /// Draws the 38×38 toolbar icon in code instead of loading a texture.
        /// </summary>
        private static Texture2D CreateLauncherIcon()
        {
            const int size = 38;
            Texture2D icon = new Texture2D(size, size, TextureFormat.RGBA32, false);
            icon.name = ButtonTextureName;
            icon.wrapMode = TextureWrapMode.Clamp;
            icon.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            Color32 transparent = new Color32(0, 0, 0, 0);
            // Camouflage-net icon: dark olive background with a lighter mesh/dot pattern.
            Color32 background = new Color32(52, 62, 38, 255);
            Color32 light = new Color32(85, 101, 54, 255);
            Color32 dot = new Color32(119, 136, 78, 255);
            Color32 edge = new Color32(36, 46, 28, 255);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Offsets are taken from 18.5, so the pixel centres of the 38-pixel grid sit
                    // around the middle.
                    float centerX = x - 18.5f;
                    float centerY = y - 18.5f;
                    // 324 is 18 squared; corner pixel (0,0) gives 18.5²+18.5² = 684.5, which is
                    // outside and stays transparent.
                    if (centerX * centerX + centerY * centerY > 324f)
                    {
                        pixels[y * size + x] = transparent; // circular mask (r=18)
                        continue;
                    }
                    Color32 value = background;
                    // The diagonal lines win over the light and dot fills, which are tested only
                    // in the order written.
                    if (((x + y) % 11) == 0 || ((x - y + size) % 13) == 0) value = edge;
                    else if (((x * 17 + y * 31) % 23) < 8) value = light;
                    else if (((x * 7 + y * 13) % 19) < 4) value = dot;
                    pixels[y * size + x] = value;
                }
            }
            icon.SetPixels32(pixels);
            icon.Apply(false, false);
            return icon;
        }
    }
}
