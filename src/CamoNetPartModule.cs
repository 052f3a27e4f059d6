/*
 * Gives one part a camouflage net that the player can add, hide and tune from the part action
 * window, in flight and in the editor. Slider edits land in the ui* fields. Each frame they are
 * compared with the last* snapshots, and once a 0.5 second unscaled-time debounce expires they are
 * written into the part's CamoNetParameters and pushed to the visual. CamoNetCoverage adds,
 * removes and restores the net. No code here sets netEnabled to true; the module only reads it as
 * the record of whether a net exists. Loading clears runtime state, OnStart schedules a restore
 * one frame later, and RefreshPaw must follow any state change so labels and field visibility stay
 * current.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CamoNet
{
    [KSPModule("CamoNet")]
    public sealed class CamoNetPartModule : PartModule
    {
        /// <summary>
        /// Delay between the latest detected edit and writing it to parameters. It is measured on
        /// Time.unscaledTime, so it still runs out while the game's time scale is zero or warped.
        /// </summary>
        private const float UiApplyDebounceSeconds = 0.5f;
        /// <summary>
        /// Tolerance for float comparisons in Changed and ParsePrecision. A difference of 0.0001 or
        /// less counts as no change, so tiny slider jitter never marks the panel dirty.
        /// </summary>
        private const float Epsilon = 0.0001f;

        internal bool HasNet { get { return netEnabled; } }

        /// <summary>
        /// True while this part carries a net. Most events, and Update, return early while it is
        /// false. In this class it is only ever cleared, in OnLoad.
        /// </summary>
        internal bool netEnabled;
        /// <summary>
        /// Per-part net settings; may be null. When null, SyncFieldsFromParameters shows the global
        /// defaults and ApplyUiToParameters drops pending edits.
        /// </summary>
        internal CamoNetParameters parameters;
        /// <summary>
        /// Rendered net; null until a net is created or restored. OnLoad destroys its GameObject,
        /// and ScheduleRestore only starts while it is null.
        /// </summary>
        internal CamoNetVisual visual;
        internal CamoNetDynamicController dynamicController;
        /// <summary>
        /// Starts true and is cleared by any user edit, by leaf cycling, and on siblings that
        /// receive ApplyToSymmetry.
        /// </summary>
        internal bool useGlobalDefaults = true;
        /// <summary>
        /// Set while a RestoreAfterLoad coroutine is waiting, so a second call to ScheduleRestore
        /// in the same frame does not start another.
        /// </summary>
        private bool restoreScheduled;
        internal bool parentedRendererVisual;
        /// <summary>
        /// Whether the tuning controls are shown. Slider polling only happens while this is true,
        /// and every tuning event needs it.
        /// </summary>
        private bool adjustOpen;
        /// <summary>
        /// Together with uiApplyAt, this is the debounce. Each edit sets it and pushes uiApplyAt
        /// 0.5 s ahead, so a dragged slider is applied once, 0.5 s after it stops moving.
        /// </summary>
        private bool uiDirty;
        private float uiApplyAt;
        /// <summary>
        /// Texture picked by CycleTexture. It is held here and only reaches parameters.TextureName
        /// in ApplyUiToParameters.
        /// </summary>
        private string pendingTextureName = string.Empty;
        /// <summary>
        /// Snapshots of the ui* values last seen. PollFieldChanges compares against them.
        /// SyncFieldsFromParameters resets them so its own writes are not taken as user edits.
        /// </summary>
        private float lastDensity;
        private float lastLeafScale;
        private float lastAlpha;
        private float lastTiling;
        private bool lastDoubleSided;
        private float lastBaseR;
        private float lastBaseG;
        private float lastBaseB;
        private float lastHue;
        private float lastSaturation;
        private float lastBrightness;
        private float lastContrast;
        /// <summary>
        /// Whether the text-input panel is treated as open. While it is, ApplyUiToParameters leaves
        /// the input strings alone and Update parses them each frame.
        /// </summary>
        private bool preciseOpen;
        /// <summary>
        /// Text last seen in each input field. ParsePrecision compares them ordinally, so unchanged
        /// text is not parsed again every frame.
        /// </summary>
        private string lastDensityInput = string.Empty;
        private string lastLeafScaleInput = string.Empty;
        private string lastAlphaInput = string.Empty;
        private string lastTilingInput = string.Empty;
        private string lastBaseRInput = string.Empty;
        private string lastBaseGInput = string.Empty;
        private string lastBaseBInput = string.Empty;
        private string lastHueInput = string.Empty;
        private string lastSaturationInput = string.Empty;
        private string lastBrightnessInput = string.Empty;
        private string lastContrastInput = string.Empty;

        #region 编辑器 UI 字段（通过 PAW 控制）

        // [UI_FloatRange] 参数用于编辑器 PAW 滑块的最小值/最大值/步长。
        // 带 *affectSymCounterparts = UI_Scene.None* 标签的字段始终保持逐零件独立。

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "叶子密度")]
        [UI_FloatRange(minValue = CamoNetParameters.MinDensity, maxValue = CamoNetParameters.MaxDensity, stepIncrement = 1f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiDensity = 50f;

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "叶片大小倍率")]
        [UI_FloatRange(minValue = CamoNetParameters.MinLeafScale, maxValue = CamoNetParameters.MaxLeafScale, stepIncrement = 0.05f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiLeafScale = 1f;

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "网面透明度")]
        [UI_FloatRange(minValue = CamoNetParameters.MinAlpha, maxValue = CamoNetParameters.MaxAlpha, stepIncrement = 0.01f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiAlpha = 0.5f;

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "平铺 (m/循环)")]
        [UI_FloatRange(minValue = CamoNetParameters.MinTiling, maxValue = CamoNetParameters.MaxTiling, stepIncrement = 0.05f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiTiling = 1f;

        /// <summary>
        /// A plain toggle with no range attribute. PollFieldChanges compares it exactly rather than
        /// with Epsilon.
        /// </summary>
        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "双面网（关闭=单面）")]
        public bool uiDoubleSided = true;

        /// <summary>
        /// The three base colour channels run 0 to 255. PollPrecisionInputs repeats the same bounds
        /// as literals.
        /// </summary>
        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "主色 R")]
        [UI_FloatRange(minValue = 0f, maxValue = 255f, stepIncrement = 1f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiBaseR = 255f;

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "主色 G")]
        [UI_FloatRange(minValue = 0f, maxValue = 255f, stepIncrement = 1f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiBaseG = 255f;

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "主色 B")]
        [UI_FloatRange(minValue = 0f, maxValue = 255f, stepIncrement = 1f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiBaseB = 255f;

        /// <summary>
        /// No initializer, so the hue starts at 0 until SyncFieldsFromParameters fills it.
        /// </summary>
        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "色相 (°)")]
        [UI_FloatRange(minValue = CamoNetParameters.MinHue, maxValue = CamoNetParameters.MaxHue, stepIncrement = 1f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiHue;

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "饱和度")]
        [UI_FloatRange(minValue = CamoNetParameters.MinSaturation, maxValue = CamoNetParameters.MaxSaturation, stepIncrement = 0.05f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiSaturation = 1f;

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "亮度")]
        [UI_FloatRange(minValue = CamoNetParameters.MinBrightness, maxValue = CamoNetParameters.MaxBrightness, stepIncrement = 0.05f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiBrightness = 1f;

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "对比度")]
        [UI_FloatRange(minValue = CamoNetParameters.MinContrast, maxValue = CamoNetParameters.MaxContrast, stepIncrement = 0.05f,
            scene = UI_Scene.All, affectSymCounterparts = UI_Scene.None)]
        public float uiContrast = 1f;

        // 精确输入字段：以文本形式输入数值。
        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "密度（精确）")]
        public string inputDensity = "50";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "叶片倍率（精确）")]
        public string inputLeafScale = "1.0";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "透明度（精确）")]
        public string inputAlpha = "0.5";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "平铺（精确）")]
        public string inputTiling = "1.0";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "主色 R（精确）")]
        public string inputBaseR = "255";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "主色 G（精确）")]
        public string inputBaseG = "255";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "主色 B（精确）")]
        public string inputBaseB = "255";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "色相（精确）")]
        public string inputHue = "0";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "饱和度（精确）")]
        public string inputSaturation = "1.0";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "亮度（精确）")]
        public string inputBrightness = "1.0";

        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false,
            guiName = "对比度（精确）")]
        public string inputContrast = "1.0";

        /// <summary>
        /// Saved with the part. When false, OnStart removes an existing net, ScheduleRestore
        /// refuses to restore one, and the tuning controls stay hidden.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = false, guiActiveEditor = false)]
        public bool allowCoverage = true;

        /// <summary>
        /// Becomes true the first time the player uses ToggleCoverage. Until then, OnStart forces
        /// allowCoverage back to true on every start.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = false, guiActiveEditor = false)]
        public bool coveragePreferenceSet;

        /// <summary>
        /// Saved with the part and flipped by ToggleNet. It hides the net without removing it and
        /// picks the label of the hide/show button.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = false, guiActiveEditor = false)]
        public bool netVisible = true;

        #endregion

        /// <summary>
        /// Internal entry point so other modules' code, such as ApplyToSymmetry running on a
        /// sibling, can rebuild this module's window.
        /// </summary>
        internal void RefreshPawState()
        {
            RefreshPaw();
        }

        #region PAW 事件

        /// <summary>
        /// Removes the net from this part and its symmetry counterparts if one exists, and adds it
        /// otherwise. Counts come from CamoNetCoverage, and a zero result on add produces the
        /// failure message.
        /// </summary>
        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "添加覆盖伪装网")]
        public void ToggleCoverage()
        {
            if (part == null || (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor))
            {
                return;
            }

            // Records an explicit player choice, so OnStart stops forcing allowCoverage back on.
            coveragePreferenceSet = true;

            if (netEnabled)
            {
                int removed = CamoNetCoverage.RemoveNetWithSymmetry(part);
                adjustOpen = false;
                preciseOpen = false;
                // Removing clears uiDirty without applying, so any slider edit still waiting for
                // the debounce is dropped together with the net.
                uiDirty = false;
                if (removed > 0)
                {
                    ScreenMessages.PostScreenMessage("CamoNet：已移除 " + removed + " 个对称部件的网。",
                        3f, ScreenMessageStyle.UPPER_CENTER);
                }
            }
            else
            {
                // Re-enabled before adding, so a part whose coverage was switched off can be
                // covered again from this button.
                allowCoverage = true;
                int added = CamoNetCoverage.AddNetWithSymmetry(part);
                if (added > 0)
                {
                    ScreenMessages.PostScreenMessage("CamoNet：已为 " + added + " 个对称部件覆盖网。",
                        3f, ScreenMessageStyle.UPPER_CENTER);
                }
                else
                {
                    ScreenMessages.PostScreenMessage("CamoNet：无法为「" + PartTitle() + "」覆盖网。",
                        4f, ScreenMessageStyle.UPPER_CENTER);
                }
            }

            RefreshPaw();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "隐藏伪装网")]
        public void ToggleNet()
        {
            // Only changes visibility. parameters and netEnabled are untouched, and the new state
            // is persisted through netVisible.
            if (part == null || !(HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor) || !netEnabled)
            {
                return;
            }

            netVisible = !netVisible;
            if (visual != null)
            {
                visual.SetVisible(netVisible);
            }
            RefreshPaw();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "调整")]
        public void ToggleAdjust()
        {
            if (!(HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor) || !netEnabled)
            {
                return;
            }

            // Closing polls once more so a change made this frame is marked dirty. That edit is
            // still applied after the panel closes, because Update checks the debounce regardless
            // of adjustOpen.
            if (adjustOpen)
            {
                // 收起前确认编辑器字段最后一次修改已读取。
                PollFieldChanges();
            }

            adjustOpen = !adjustOpen;
            if (adjustOpen)
            {
                // An edit still waiting for the debounce is applied first, so it is not lost.
                if (uiDirty)
                {
                    ApplyUiToParameters();
                }
                // Re-reads every field from parameters. This also resets the snapshots and clears
                // uiDirty, which is why a pending edit is applied first.
                SyncFieldsFromParameters();
            }
            else
            {
                // Closing the tuning panel also closes the text-input panel, so its parsing stops.
                preciseOpen = false;
            }
            RefreshPaw();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "精确输入")]
        public void TogglePrecise()
        {
            if (!(HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor) || !netEnabled || !adjustOpen)
            {
                return;
            }

            // Closing parses the text once more so the last typed value is captured; opening seeds
            // the text from the current slider values.
            if (preciseOpen)
            {
                PollPrecisionInputs();
            }

            preciseOpen = !preciseOpen;
            if (preciseOpen)
            {
                SyncPrecisionInputs();
            }

            RefreshPaw();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "贴图")]
        public void CycleTexture()
        {
            if (!(HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor) || !netEnabled || !adjustOpen)
            {
                return;
            }

            // Choice list: the empty name first, then each library entry in order.
            List<string> choices = new List<string>();
            choices.Add(string.Empty);
            for (int i = 0; i < CamoNetTextureLibrary.Entries.Count; i++)
            {
                choices.Add(CamoNetTextureLibrary.Entries[i].Name);
            }

            // For example, with two library entries A and B the choices are "", A, B. From "" the
            // next is A; from B, (2+1)%3=0 wraps back to "". A pending name no longer in the
            // library gives -1 and jumps to index 0.
            int current = choices.IndexOf(pendingTextureName);
            int next = current < 0 ? 0 : (current + 1) % choices.Count;
            string nextName = choices[next];
            // With an empty library the only choice is "" and (0+1)%1=0, so nothing changes and no
            // edit is marked.
            if (string.Equals(nextName, pendingTextureName))
            {
                return;
            }

            pendingTextureName = nextName;
            // A texture change goes through the same debounce as slider edits instead of being
            // applied at once.
            MarkUiDirty();
            RefreshPaw();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "应用到对称部件")]
        public void ApplyToSymmetry()
        {
            // Runs only in the editor, even though the event is flagged for flight too.
            if (part == null || !netEnabled || parameters == null || !HighLogic.LoadedSceneIsEditor)
            {
                return;
            }

            // 在写入对称部件前，先把当前面板上未应用的编辑读入源头。
            PollFieldChanges();
            if (uiDirty)
            {
                ApplyUiToParameters();
            }

            List<Part> group = new List<Part>();
            CamoNetCoverage.AddSymmetryGroup(part, group);
            // The loop skips this part itself, so a group of one or fewer leaves nothing to copy
            // to.
            if (group.Count <= 1)
            {
                ScreenMessages.PostScreenMessage("CamoNet：当前部件没有对称对应部件。",
                    3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }

            int applied = 0;
            int createdNew = 0;
            for (int i = 0; i < group.Count; i++)
            {
                Part sibling = group[i];
                if (sibling == null || sibling == part)
                {
                    continue;
                }

                CamoNetPartModule module = CamoNetCoverage.GetModule(sibling);
                if (module == null)
                {
                    continue;
                }

                if (!module.netEnabled)
                {
                    // A counterpart without a net gets one only if it allows coverage and AddNet
                    // succeeds; otherwise it is skipped and not counted.
                    if (!module.allowCoverage || !CamoNetCoverage.AddNet(sibling))
                    {
                        continue; // 被禁用或没有渲染目标。
                    }
                    createdNew++;
                }

                // A counterpart with no parameters gets its own clone; otherwise values are copied
                // into its existing object, so it never shares this part's instance.
                if (module.parameters == null)
                {
                    module.parameters = parameters.Clone();
                }
                else
                {
                    module.parameters.CopyValuesFrom(parameters);
                }
                // Seed is assigned explicitly after copying, so every counterpart ends up with
                // this part's seed.
                module.parameters.Seed = parameters.Seed;
                module.parameters.Clamp();
                module.useGlobalDefaults = false;
                if (module.visual != null)
                {
                    module.visual.ApplyPartParameters(module.parameters);
                }
                // Re-syncing the counterpart's fields updates its panel and snapshots, so its next
                // poll does not treat the copied values as its own edits.
                module.SyncFieldsFromParameters();
                module.RefreshPawState();
                applied++;
            }

            string msg = "CamoNet：已把当前网参数应用到 " + applied + " 个对称部件";
            if (createdNew > 0)
            {
                msg += "（其中 " + createdNew + " 个新建网）";
            }
            msg += "。";
            ScreenMessages.PostScreenMessage(msg, 3f, ScreenMessageStyle.UPPER_CENTER);
            CamoNetLog.Info(msg);
            RefreshPaw();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "叶子类型")]
        public void CycleLeafType()
        {
            if (!(HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor) || !netEnabled || !adjustOpen || parameters == null)
            {
                return;
            }

            // Polling first records slider moves from this frame as pending. They are not applied
            // here, so the visual is refreshed from parameters now and the slider edits follow
            // after the debounce.
            PollFieldChanges();
            parameters.LeafType = CamoNetParameters.NextLeafType(parameters.LeafType);
            useGlobalDefaults = false;
            if (visual != null)
            {
                visual.ApplyPartParameters(parameters);
            }
            RefreshPaw();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "叶片颜色模式")]
        public void CycleLeafColorMode()
        {
            if (!(HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor) || !netEnabled || !adjustOpen || parameters == null)
            {
                return;
            }

            PollFieldChanges();
            parameters.LeafOriginalColor = !parameters.LeafOriginalColor;
            useGlobalDefaults = false;
            if (visual != null)
            {
                visual.ApplyPartParameters(parameters);
            }
            RefreshPaw();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "叶片颜色")]
        public void CycleLeafColor()
        {
            // The colour cycle only works in the leaf-original-colour mode, and the palette it
            // steps through depends on the current leaf type.
            if (!(HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor) || !netEnabled || !adjustOpen || parameters == null || !parameters.LeafOriginalColor)
            {
                return;
            }

            PollFieldChanges();
            parameters.LeafColor = CamoNetLeafPalette.NextColor(parameters.LeafType, parameters.LeafColor);
            useGlobalDefaults = false;
            if (visual != null)
            {
                visual.ApplyPartParameters(parameters);
            }
            RefreshPaw();
        }
        #endregion

        #region 生命周期与持久化

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // 将每次加载都当作全新的初始化处理，清除可能残留的旧状态。
            // OnStart 中安排的恢复再负责重新创建网。
            netEnabled = false;
            // Every load starts from a blank slate. netEnabled, parameters and the saved settings
            // come back only through CamoNetPersistence.Load, which runs last.
            useGlobalDefaults = true;
            parameters = null;
            dynamicController = null;
            restoreScheduled = false;
            adjustOpen = false;
            preciseOpen = false;
            uiDirty = false;
            if (visual != null)
            {
                // The old visual's GameObject is destroyed and the reference cleared, so
                // ScheduleRestore can later build a fresh one.
                UnityEngine.Object.Destroy(visual.gameObject);
                visual = null;
            }
            CamoNetPersistence.Load(this, node);
        }

        public override void OnSave(ConfigNode node)
        {
            // 编辑已写入 uiXxx 字段但去抖延迟尚未结束，即保存时进行落盘，
            // 防止草稿丢失。
            if (uiDirty)
            {
                ApplyUiToParameters();
            }
            base.OnSave(node);
            CamoNetPersistence.Save(this, node);
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // 场景开始时重置面板展开状态。
            adjustOpen = false;
            preciseOpen = false;
            // 尚未由玩家设置过覆盖偏好时，始终允许覆盖。
            if (!coveragePreferenceSet && !allowCoverage)
            {
                allowCoverage = true;
            }
            // Runs after the preference check, so it only removes a net the player explicitly
            // disallowed.
            if (!allowCoverage && netEnabled)
            {
                CamoNetCoverage.RemoveNet(part);
            }
            SyncFieldsFromParameters();
            RefreshPaw();
            // Restore comes last, after the fields and window reflect the loaded state.
            ScheduleRestore();
        }

        internal void ScheduleRestore()
        {
            // Nothing to do without a loaded net, when coverage is disallowed, when a visual
            // already exists, or when a restore is already queued.
            if (!netEnabled || !allowCoverage || visual != null || restoreScheduled)
            {
                return;
            }
            restoreScheduled = true;
            StartCoroutine(RestoreAfterLoad());
        }

        private IEnumerator RestoreAfterLoad()
        {
            // 延迟到下一帧再恢复网。
            yield return null;
            // Cleared before the checks, so a later ScheduleRestore can queue again even if this
            // run skips the restore.
            restoreScheduled = false;
            // this != null uses Unity's overloaded equality, which is false once the component was
            // destroyed during the one-frame wait.
            if (this != null && netEnabled && visual == null)
            {
                CamoNetCoverage.RestoreNet(this);
                SyncFieldsFromParameters();
                RefreshPaw();
            }
        }

        private void Update()
        {
            // 每帧比较滑块字段值以处理 PAW 绑定值的变化；
            // 仅在飞行或编辑器场景且已覆盖网时运行。
            if (!(HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor) || !netEnabled)
            {
                return;
            }

            // Slider and text polling run only while their panels are open.
            if (adjustOpen)
            {
                PollFieldChanges();
                if (preciseOpen)
                {
                    PollPrecisionInputs();
                }
            }

            // The debounced apply is not tied to adjustOpen, so an edit made just before closing
            // the panel still lands.
            if (uiDirty && Time.unscaledTime >= uiApplyAt)
            {
                ApplyUiToParameters();
            }
        }

        // 直接比较逐帧值与上一次应用的值。
        private void PollFieldChanges()
        {
            // Each line uses |= with Changed on the right, so every field is checked and every
            // snapshot updated, even after one change is found.
            bool changed = false;
            changed |= Changed(uiDensity, ref lastDensity);
            changed |= Changed(uiLeafScale, ref lastLeafScale);
            changed |= Changed(uiAlpha, ref lastAlpha);
            changed |= Changed(uiTiling, ref lastTiling);
            if (uiDoubleSided != lastDoubleSided)
            {
                lastDoubleSided = uiDoubleSided;
                changed = true;
            }
            changed |= Changed(uiBaseR, ref lastBaseR);
            changed |= Changed(uiBaseG, ref lastBaseG);
            changed |= Changed(uiBaseB, ref lastBaseB);
            changed |= Changed(uiHue, ref lastHue);
            changed |= Changed(uiSaturation, ref lastSaturation);
            changed |= Changed(uiBrightness, ref lastBrightness);
            changed |= Changed(uiContrast, ref lastContrast);

            if (changed)
            {
                MarkUiDirty();
            }
        }

        private void MarkUiDirty()
        {
            // Any edit detaches the part from the global defaults at once, before the debounce has
            // applied anything.
            useGlobalDefaults = false;
            uiDirty = true;
            // Pushed forward on every call, so continuous edits keep postponing the apply.
            uiApplyAt = Time.unscaledTime + UiApplyDebounceSeconds;
        }

        #endregion

        #region 内部实现

        private void PollPrecisionInputs()
        {
            bool changed = false;
            // Without parameters the text is not parsed at all, and its last* values stay as they
            // were.
            if (parameters == null)
            {
                return;
            }

            // A parsed value is written straight into the matching ui* field. The debounce then
            // carries it to parameters like a slider edit.
            changed |= ParsePrecision(inputDensity, ref lastDensityInput, ref uiDensity, CamoNetParameters.MinDensity, CamoNetParameters.MaxDensity);
            changed |= ParsePrecision(inputLeafScale, ref lastLeafScaleInput, ref uiLeafScale, CamoNetParameters.MinLeafScale, CamoNetParameters.MaxLeafScale);
            changed |= ParsePrecision(inputAlpha, ref lastAlphaInput, ref uiAlpha, CamoNetParameters.MinAlpha, CamoNetParameters.MaxAlpha);
            changed |= ParsePrecision(inputTiling, ref lastTilingInput, ref uiTiling, CamoNetParameters.MinTiling, CamoNetParameters.MaxTiling);
            changed |= ParsePrecision(inputBaseR, ref lastBaseRInput, ref uiBaseR, 0f, 255f);
            changed |= ParsePrecision(inputBaseG, ref lastBaseGInput, ref uiBaseG, 0f, 255f);
            changed |= ParsePrecision(inputBaseB, ref lastBaseBInput, ref uiBaseB, 0f, 255f);
            changed |= ParsePrecision(inputHue, ref lastHueInput, ref uiHue, CamoNetParameters.MinHue, CamoNetParameters.MaxHue);
            changed |= ParsePrecision(inputSaturation, ref lastSaturationInput, ref uiSaturation, CamoNetParameters.MinSaturation, CamoNetParameters.MaxSaturation);
            changed |= ParsePrecision(inputBrightness, ref lastBrightnessInput, ref uiBrightness, CamoNetParameters.MinBrightness, CamoNetParameters.MaxBrightness);
            changed |= ParsePrecision(inputContrast, ref lastContrastInput, ref uiContrast, CamoNetParameters.MinContrast, CamoNetParameters.MaxContrast);

            if (changed)
            {
                MarkUiDirty();
            }
        }

        private static bool ParsePrecision(string text, ref string last, ref float value, float min, float max)
        {
            // Same text as last time means no work. A null text compared with an empty last is not
            // equal, so it is handled once as empty.
            if (string.Equals(text, last, System.StringComparison.Ordinal))
            {
                return false;
            }
            // The text is remembered before parsing, so an unparsable string is not retried every
            // frame; only a new edit is parsed again.
            last = text ?? string.Empty;

            float parsed;
            // Tries the invariant culture first, then the current culture. "1.5" parses
            // everywhere. "1,5" fails the invariant attempt, because NumberStyles.Float has no
            // thousands separator, but parses as 1.5 in a comma-decimal culture.
            if (!float.TryParse(last, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed) &&
                !float.TryParse(last, NumberStyles.Float,
                    CultureInfo.CurrentCulture, out parsed))
            {
                return false;
            }

            // Out-of-range input is clamped rather than rejected. For example, "300" for a colour
            // channel becomes 255.
            parsed = Mathf.Clamp(parsed, min, max);
            // A value within Epsilon of the current one counts as no edit, so retyping the same
            // number does not start the debounce.
            if (Mathf.Abs(parsed - value) <= Epsilon)
            {
                return false;
            }

            value = parsed;
            return true;
        }

        private void SyncPrecisionInputs()
        {
            // Text is rebuilt from the ui* fields, not from parameters.
            inputDensity = FormatPrecision(uiDensity);
            inputLeafScale = FormatPrecision(uiLeafScale);
            inputAlpha = FormatPrecision(uiAlpha);
            inputTiling = FormatPrecision(uiTiling);
            inputBaseR = FormatPrecision(uiBaseR);
            inputBaseG = FormatPrecision(uiBaseG);
            inputBaseB = FormatPrecision(uiBaseB);
            inputHue = FormatPrecision(uiHue);
            inputSaturation = FormatPrecision(uiSaturation);
            inputBrightness = FormatPrecision(uiBrightness);
            inputContrast = FormatPrecision(uiContrast);

            // The remembered text is set to the freshly formatted strings, so ParsePrecision does
            // not mistake this write for typing.
            lastDensityInput = inputDensity;
            lastLeafScaleInput = inputLeafScale;
            lastAlphaInput = inputAlpha;
            lastTilingInput = inputTiling;
            lastBaseRInput = inputBaseR;
            lastBaseGInput = inputBaseG;
            lastBaseBInput = inputBaseB;
            lastHueInput = inputHue;
            lastSaturationInput = inputSaturation;
            lastBrightnessInput = inputBrightness;
            lastContrastInput = inputContrast;
        }

        private static string FormatPrecision(float value)
        {
            // 短格式展示，最多保留 3 位小数。
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool Changed(float value, ref float last)
        {
            // The snapshot only moves on a real change, so a value creeping by less than Epsilon
            // per frame is still caught once the total drift exceeds it.
            if (Mathf.Abs(value - last) <= Epsilon)
            {
                return false;
            }
            last = value;
            return true;
        }

        private void ApplyUiToParameters()
        {
            // With no parameters to write into, the pending edit is dropped rather than retried.
            if (parameters == null)
            {
                uiDirty = false;
                return;
            }

            // 将编辑器 UI 写回逐零件的 parameters。
            parameters.TextureName = pendingTextureName ?? string.Empty;
            parameters.Density = uiDensity;
            parameters.LeafScale = uiLeafScale;
            parameters.Alpha = uiAlpha;
            parameters.Tiling = uiTiling;
            parameters.DoubleSided = uiDoubleSided;
            parameters.BaseR = uiBaseR;
            parameters.BaseG = uiBaseG;
            parameters.BaseB = uiBaseB;
            parameters.Hue = uiHue;
            parameters.Saturation = uiSaturation;
            parameters.Brightness = uiBrightness;
            parameters.Contrast = uiContrast;
            // Parameters are clamped after being copied, so out-of-range slider values never reach
            // the visual. The ui* fields themselves are left as they were.
            parameters.Clamp();
            useGlobalDefaults = false;
            uiDirty = false;
            // While the text panel is open, the strings the player is typing are not overwritten.
            if (!preciseOpen)
            {
                SyncPrecisionInputs();
            }

            if (visual != null)
            {
                visual.ApplyPartParameters(parameters);
            }

            // Logs every applied edit with the part name and the main values.
            CamoNetLog.Info("per-net PAW parameters applied for '" + part.partName + "': density="
                + parameters.Density.ToString("0") + ", leafScale=" + parameters.LeafScale.ToString("0.00")
                + ", alpha=" + parameters.Alpha.ToString("0.00") + ", tiling=" + parameters.Tiling.ToString("0.00")
                + ", texture='" + parameters.TextureName + "'.");
        }

        internal void SyncFieldsFromParameters()
        {
            // Falls back to the global defaults when this part has no parameters, so the panel
            // always has values to show.
            CamoNetParameters src = parameters ?? CamoNetGlobalSettings.Instance.Defaults;
            uiDensity = src.Density;
            uiLeafScale = src.LeafScale;
            uiAlpha = src.Alpha;
            uiTiling = src.Tiling;
            uiDoubleSided = src.DoubleSided;
            uiBaseR = src.BaseR;
            uiBaseG = src.BaseG;
            uiBaseB = src.BaseB;
            uiHue = src.Hue;
            uiSaturation = src.Saturation;
            uiBrightness = src.Brightness;
            uiContrast = src.Contrast;

            // Resetting the pending texture here means an unapplied texture choice is lost, like
            // the slider edits, once uiDirty is cleared below.
            pendingTextureName = src.TextureName ?? string.Empty;
            lastDensity = uiDensity;
            lastLeafScale = uiLeafScale;
            lastAlpha = uiAlpha;
            lastTiling = uiTiling;
            lastDoubleSided = uiDoubleSided;
            lastBaseR = uiBaseR;
            lastBaseG = uiBaseG;
            lastBaseB = uiBaseB;
            lastHue = uiHue;
            lastSaturation = uiSaturation;
            lastBrightness = uiBrightness;
            lastContrast = uiContrast;
            SyncPrecisionInputs();
            // Clears any pending edit. ToggleAdjust applies a pending edit before calling this.
            uiDirty = false;
        }

        internal void OnNetParametersChangedExternally()
        {
            // Skipped while the player has an unapplied edit, so outside changes do not overwrite
            // it; the debounced apply later writes the player's values over the outside change.
            if (!uiDirty)
            {
                SyncFieldsFromParameters();
                RefreshPaw();
            }
        }

        internal void OnNetRemoved()
        {
            // Resets the panels and drops any pending edit once the net is gone. It does not touch
            // parameters or netVisible.
            adjustOpen = false;
            preciseOpen = false;
            uiDirty = false;
            parentedRendererVisual = false;
            RefreshPaw();
        }

        private void RefreshPaw()
        {
            if (part == null)
            {
                return;
            }

            bool flight = HighLogic.LoadedSceneIsFlight;
            bool editor = HighLogic.LoadedSceneIsEditor;
            // The tuning controls need a supported scene, a net, coverage allowed and the adjust
            // panel open. Each tuning button and slider below uses this flag.
            bool paramsShown = (flight || editor) && netEnabled && allowCoverage && adjustOpen;

            BaseEvent tog = Events["ToggleCoverage"];
            if (tog != null)
            {
                tog.guiName = netEnabled ? "移除覆盖伪装网" : "添加覆盖伪装网";
                tog.active = flight || editor;
            }

            BaseEvent net = Events["ToggleNet"];
            if (net != null)
            {
                net.guiName = netVisible ? "隐藏伪装网" : "显示伪装网";
                net.active = (flight || editor) && netEnabled;
            }

            BaseEvent adj = Events["ToggleAdjust"];
            if (adj != null)
            {
                adj.guiName = adjustOpen ? "收起调整" : "调整";
                adj.active = (flight || editor) && netEnabled;
            }

            BaseEvent tex = Events["CycleTexture"];
            if (tex != null)
            {
                tex.guiName = "贴图：" + TextureDisplayName(pendingTextureName);
                tex.active = paramsShown;
            }

            BaseEvent shape = Events["CycleLeafType"];
            if (shape != null)
            {
                // Labels fall back to Broadleaf and NaturalGreen when parameters are null.
                shape.guiName = "叶子类型：" + CamoNetParameters.LeafTypeName(parameters == null ? CamoNetLeafType.Broadleaf : parameters.LeafType);
                shape.active = paramsShown;
            }

            BaseEvent colorMode = Events["CycleLeafColorMode"];
            if (colorMode != null)
            {
                colorMode.guiName = parameters != null && parameters.LeafOriginalColor ? "叶片颜色模式：叶片原色" : "叶片颜色模式：跟随网";
                colorMode.active = paramsShown;
            }

            BaseEvent color = Events["CycleLeafColor"];
            if (color != null)
            {
                color.guiName = "叶片颜色：" + CamoNetLeafPalette.ColorName(parameters == null ? CamoNetLeafColor.NaturalGreen : parameters.LeafColor);
                // The colour button also needs the leaf-original-colour mode, matching the guard
                // in CycleLeafColor.
                color.active = paramsShown && parameters != null && parameters.LeafOriginalColor;
            }

            BaseEvent apply = Events["ApplyToSymmetry"];
            if (apply != null)
            {
                // Shown only when the part has symmetry counterparts; the event itself also
                // requires the editor.
                apply.active = paramsShown && part.symmetryCounterparts != null
                    && part.symmetryCounterparts.Count > 0;
            }

            BaseEvent precise = Events["TogglePrecise"];
            if (precise != null)
            {
                // 精确输入按钮保持隐藏。
                precise.active = false;
            }

            SetFieldActive("uiDensity", paramsShown);
            SetFieldActive("uiLeafScale", paramsShown);
            SetFieldActive("uiAlpha", paramsShown);
            SetFieldActive("uiTiling", paramsShown);
            SetFieldActive("uiDoubleSided", paramsShown);
            SetFieldActive("uiBaseR", paramsShown);
            SetFieldActive("uiBaseG", paramsShown);
            SetFieldActive("uiBaseB", paramsShown);
            SetFieldActive("uiHue", paramsShown);
            SetFieldActive("uiSaturation", paramsShown);
            SetFieldActive("uiBrightness", paramsShown);
            SetFieldActive("uiContrast", paramsShown);
            // The text-input fields are kept hidden in every state.
            SetFieldActive("inputDensity", false);
            SetFieldActive("inputLeafScale", false);
            SetFieldActive("inputAlpha", false);
            SetFieldActive("inputTiling", false);
            SetFieldActive("inputBaseR", false);
            SetFieldActive("inputBaseG", false);
            SetFieldActive("inputBaseB", false);
            SetFieldActive("inputHue", false);
            SetFieldActive("inputSaturation", false);
            SetFieldActive("inputBrightness", false);
            SetFieldActive("inputContrast", false);
            // Asks the game to redraw the part's window, so the new labels and active flags appear
            // at once.
            MonoUtilities.RefreshPartContextWindow(part);
        }

        /// <summary>
        /// Sets both the flight and editor visibility flags together, so a field shows or hides the
        /// same way in either scene. An unknown field name is ignored.
        /// </summary>
        private void SetFieldActive(string name, bool active)
        {
            BaseField field = Fields[name];
            if (field == null)
            {
                return;
            }
            field.guiActive = active;
            field.guiActiveEditor = active;
        }

        /// <summary>
        /// Empty names get the no-texture label. A name found in the library shows its display
        /// name, otherwise the raw name. Anything over 30 characters is cut to 29 plus an ellipsis,
        /// so a 35-character name shows as 30.
        /// </summary>
        private static string TextureDisplayName(string textureName)
        {
            if (string.IsNullOrEmpty(textureName))
            {
                return "无（纯色）";
            }
            CamoNetTextureEntry entry = CamoNetTextureLibrary.Find(textureName);
            string name = entry != null ? entry.DisplayName : textureName;
            if (name.Length > 30)
            {
                name = name.Substring(0, 29) + "…";
            }
            return name;
        }

        /// <summary>
        /// Used in the failure message. It prefers the part's display title and falls back to its
        /// internal name, or "?" when there is no part.
        /// </summary>
        private string PartTitle()
        {
            if (part == null)
            {
                return "?";
            }
            return part.partInfo == null ? part.partName : part.partInfo.title;
        }

        #endregion
    }
}
