/*
 * Draws the CamoNet settings window with Unity IMGUI and edits the global default net parameters
 * in place. Each pass builds the window, with selection-mode buttons that forward to the addon,
 * sliders paired with editable number fields, and drop-down lists for texture, leaf shape and leaf
 * colour. Edits made in one pass are collected into a single flag, clamped once and reported to
 * the addon. Base RGB can also be picked through a copy of KSP's own colour picker, a uGUI object
 * created on the main canvas. That picker's listener writes straight into the same defaults and is
 * torn down when the panel closes or the picker window goes inactive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using KSP.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CamoNet
{
    internal sealed class CamoNetPanel
    {
        /// <summary>
        /// Fixed id passed to GUI.Window, which uses it to keep this window's identity and drag
        /// state across passes.
        /// </summary>
        private const int WindowId = 13241857;
        private const float PreferredWidth = 440f;
        private const float PreferredHeight = 720f;

        private readonly CamoNetAddon addon;
        /// <summary>
        /// Raw text of each number field, keyed by control name, so half-typed input survives
        /// between passes while that field has focus.
        /// </summary>
        private readonly Dictionary<string, string> numberText = new Dictionary<string, string>();
        private Rect windowRect;
        private Vector2 scrollPosition;
        private Vector2 textureScrollPosition;
        private bool textureListOpen;
        private GUIStyle sectionStyle;
        private GUIStyle noteStyle;
        private GUIStyle statusStyle;
        private GUIStyle numberStyle;
        /// <summary>
        /// The three colour-picker fields are either all set or all null. Draw and the toggle
        /// button test colorPickerWindow to decide whether a picker is open.
        /// </summary>
        private GameObject colorPickerWindow;
        private UIPartActionColorPicker colorPickerItem;
        private ColorPicker colorPicker;
        private bool leafTypeMenuOpen;
        private bool leafColorMenuOpen;
        private Vector2 panelScroll;

        internal bool IsOpen { get; private set; }

        internal CamoNetPanel(CamoNetAddon addon)
        {
            this.addon = addon;
            // Starts near the right edge with a 24 px margin and 80 px from the top. Height is
            // capped at the preferred 720 or the screen height minus 100, whichever is smaller.
            windowRect = new Rect(Screen.width - PreferredWidth - 24f, 80f, PreferredWidth, Mathf.Min(PreferredHeight, Screen.height - 100f));
        }

        internal void Open()
        {
            IsOpen = true;
            // Re-fits the stored rect in case the screen size changed while the panel was closed.
            ClampWindow();
        }

        internal void Close()
        {
            IsOpen = false;
            textureListOpen = false;
            // Destroys any open native picker so it cannot keep writing defaults while the panel
            // is hidden.
            CloseNativeColorPicker();
        }

        /// <summary>
        /// Uses GUI calls, so it only works when run from an IMGUI OnGUI pass.
        /// </summary>
        internal void Draw()
        {
            if (!IsOpen)
            {
                return;
            }

            // The KSP skin is swapped in only for this window and restored afterwards, so other
            // IMGUI drawing keeps its own skin.
            GUISkin previousSkin = GUI.skin;
            if (HighLogic.Skin != null)
            {
                GUI.skin = HighLogic.Skin;
            }
            // Styles are built after the skin swap, so they copy the KSP skin when it exists.
            EnsureStyles();
            ClampWindow();
            // A picker window that went inactive outside this code is destroyed and its references
            // cleared, which also switches the toggle button back to its open label.
            if (colorPickerWindow != null && !colorPickerWindow.activeInHierarchy)
            {
                CloseNativeColorPicker();
            }
            windowRect = GUI.Window(WindowId, windowRect, DrawWindow, "CamoNet");
            GUI.skin = previousSkin;
        }

        private void EnsureStyles()
        {
            // Styles are built once and cached. A later change of GUI.skin is not picked up.
            if (sectionStyle != null)
            {
                return;
            }
            sectionStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                fontSize = Mathf.Max(12, GUI.skin.label.fontSize),
                wordWrap = false
            };
            noteStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(10, GUI.skin.label.fontSize - 2),
                wordWrap = true
            };
            // Keeps the skin's label colour but sets alpha to 0.82 so notes look dimmer. Status
            // text copies the note style with an amber colour.
            noteStyle.normal.textColor = new Color(noteStyle.normal.textColor.r, noteStyle.normal.textColor.g, noteStyle.normal.textColor.b, 0.82f);
            statusStyle = new GUIStyle(noteStyle);
            statusStyle.normal.textColor = new Color(1f, 0.82f, 0.35f, 0.95f);
            numberStyle = new GUIStyle(GUI.skin.textField)
            {
                alignment = TextAnchor.MiddleRight,
                fontSize = Mathf.Max(10, GUI.skin.textField.fontSize - 1)
            };
        }

        private void ClampWindow()
        {
            // Width is the preferred 440 unless the screen is narrow, but never below 360. For a
            // 1920 px screen it is min(440, 1880) = 440; for a 380 px screen it is min(440,
            // max(360, 340)) = 360. Height follows the same pattern with 720 and an 80 px margin.
            windowRect.width = Mathf.Min(PreferredWidth, Mathf.Max(360f, Screen.width - 40f));
            windowRect.height = Mathf.Min(PreferredHeight, Mathf.Max(360f, Screen.height - 80f));
            // Position is clamped so the whole window stays on screen. The max with 0 keeps the
            // clamp range valid when the window is wider or taller than the screen.
            windowRect.x = Mathf.Clamp(windowRect.x, 0f, Mathf.Max(0f, Screen.width - windowRect.width));
            windowRect.y = Mathf.Clamp(windowRect.y, 0f, Mathf.Max(0f, Screen.height - windowRect.height));
        }

        private void DrawWindow(int id)
        {
            // The vertical scrollbar is always shown, so the layout width does not jump when
            // content grows.
            scrollPosition = GUILayout.BeginScrollView(scrollPosition, false, true);
            DrawContent();
            GUILayout.EndScrollView();
            // Only the top 24 px strip drags the window. It is called after the content so the
            // buttons inside still receive their clicks.
            GUI.DragWindow(new Rect(0f, 0f, windowRect.width, 24f));
        }

        private void DrawContent()
        {
            CamoNetGlobalSettings settings = CamoNetGlobalSettings.Instance;
            CamoNetParameters defaults = settings.Defaults;
            // Collects every edit made in this pass, so settings.Clamp and OnGlobalSettingsChanged
            // run at most once per pass, at the end.
            bool changed = false;

            GUILayout.Label("全局默认参数", sectionStyle);
            GUILayout.Label("全局参数会通过 0.5 秒 debounce 应用到仍跟随全局默认的网；单网参数可在编辑器/飞行右键 PAW 中调整。", noteStyle);
            GUILayout.Space(4f);

            bool inEditor = HighLogic.LoadedSceneIsEditor;
            // GUI.enabled is global IMGUI state. It is saved here and restored after each group of
            // conditionally disabled buttons.
            bool previousEnabled = GUI.enabled;
            if (addon.IsSelectionActive)
            {
                // Commit is greyed out when there are no candidates. Exit selection is always
                // clickable.
                GUI.enabled = addon.HasSelectionCandidates;
                if (GUILayout.Button("提交选择 (Enter)", GUILayout.Height(30f))) { addon.CommitSelection(); }
                GUI.enabled = true;
                if (GUILayout.Button("退出选择模式 (ESC)", GUILayout.Height(30f))) { addon.EndSelection(); }
            }
            // Sweep selection can only start in the editor, and only when no selection is already
            // running.
            GUI.enabled = inEditor && !addon.IsSelectionActive;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("开始覆盖", GUILayout.Height(28f))) { addon.RequestSelection(CamoNetSelectionPurpose.Add); }
            if (GUILayout.Button("移除覆盖", GUILayout.Height(28f))) { addon.RequestSelection(CamoNetSelectionPurpose.Remove); }
            GUILayout.EndHorizontal();
            GUI.enabled = previousEnabled;
            if (GUILayout.Button("清空全部伪装网", GUILayout.Height(26f))) { addon.RequestClearAll(); }
            if (GUILayout.Button("应用全局到所有网", GUILayout.Height(28f))) { addon.ApplyGlobalToAll(); }
            // These two buttons act on the part chosen in the addon and are disabled when there is
            // none.
            GUI.enabled = addon.HasCurrentSelection;
            if (GUILayout.Button("移除当前选中部件的网", GUILayout.Height(26f))) { addon.RequestRemoveCurrent(); }
            if (GUILayout.Button("取消选择部件", GUILayout.Height(26f))) { addon.ClearCurrentPart(); }
            GUI.enabled = previousEnabled;
            if (!inEditor)
            {
                GUILayout.Label("飞行场景不提供扫过式选择；请点击部件，在 PAW 中覆盖/移除和调整。", noteStyle);
            }
            if (addon.IsSelectionActive)
            {
                GUILayout.Label("选择模式进行中：空格单击或按住扫过加入部件；Enter 或“提交选择”应用；ESC 退出。 右键相机操作保持原生行为。", statusStyle);
            }
            if (addon.CurrentPart != null)
            {
                // Uses the part's display title when partInfo exists and falls back to partName
                // otherwise.
                string partTitle = addon.CurrentPart.partInfo != null ? addon.CurrentPart.partInfo.title : addon.CurrentPart.partName;
                GUILayout.Label("当前选中部件：" + Shorten(partTitle, 36), noteStyle);
            }
            if (!string.IsNullOrEmpty(addon.StatusMessage))
            {
                GUILayout.Label(addon.StatusMessage, statusStyle);
            }

            GUILayout.Space(6f);
            GUILayout.Label("选择", sectionStyle);
            float selectionRadius = SliderRow("表面投影圆半径 (m)", settings.SelectionRadius, CamoNetGlobalSettings.MinSelectionRadius, CamoNetGlobalSettings.MaxSelectionRadius, "0.00");
            // Every slider compares the new value against the stored one with a small tolerance.
            // This keeps float noise from marking the settings as changed on every pass.
            if (Mathf.Abs(selectionRadius - settings.SelectionRadius) > 0.0001f) { settings.SelectionRadius = selectionRadius; changed = true; }

            GUILayout.Space(6f);
            GUILayout.Label("网面", sectionStyle);
            DrawTexturePicker(defaults, ref changed);
            float density = SliderRow("叶子密度 (片/㎡)", defaults.Density, CamoNetParameters.MinDensity, CamoNetParameters.MaxDensity, "0");
            // Density is stored as a whole number. Rounding before the comparison means sub-unit
            // slider jitter does not count as a change.
            density = Mathf.Round(density);
            if (Mathf.Abs(density - defaults.Density) > 0.001f) { defaults.Density = density; changed = true; }
            float leafScale = SliderRow("叶片大小倍率", defaults.LeafScale, CamoNetParameters.MinLeafScale, CamoNetParameters.MaxLeafScale, "0.00");
            if (Mathf.Abs(leafScale - defaults.LeafScale) > 0.0001f) { defaults.LeafScale = leafScale; changed = true; }
            DrawLeafTypePicker(defaults, ref changed);
            if (GUILayout.Button(defaults.LeafOriginalColor ? "叶片颜色：叶片原色" : "叶片颜色：跟随网", GUILayout.Height(26f)))
            {
                defaults.LeafOriginalColor = !defaults.LeafOriginalColor;
                changed = true;
            }
            // The leaf colour list is shown only while leaves use their own colour rather than the
            // net's.
            if (defaults.LeafOriginalColor)
            {
                DrawLeafColorPicker(defaults, ref changed);
            }
            float alpha = SliderRow("网面透明度", defaults.Alpha, CamoNetParameters.MinAlpha, CamoNetParameters.MaxAlpha, "0.00");
            if (Mathf.Abs(alpha - defaults.Alpha) > 0.0001f) { defaults.Alpha = alpha; changed = true; }
            float tiling = TilingSliderRow("贴图平铺 (m/循环)", defaults.Tiling);
            if (Mathf.Abs(tiling - defaults.Tiling) > 0.0001f) { defaults.Tiling = tiling; changed = true; }
            bool doubleSided = GUILayout.Toggle(defaults.DoubleSided, "双面网（关闭后为单面）");
            if (doubleSided != defaults.DoubleSided) { defaults.DoubleSided = doubleSided; changed = true; }

            GUILayout.Space(6f);
            GUILayout.Label("颜色", sectionStyle);
            GUILayout.Label("主色 RGB 三个滑块决定基础色；色相/饱和度/亮度/对比度在其后叠加。", noteStyle);
            // The base RGB fields are passed by ref, so the helper writes into defaults directly
            // and only sets changed when the rounded value differs.
            DrawColorSlider("主色 R", ref defaults.BaseR, ref changed);
            DrawColorSlider("主色 G", ref defaults.BaseG, ref changed);
            DrawColorSlider("主色 B", ref defaults.BaseB, ref changed);
            GUILayout.BeginHorizontal();
            GUILayout.Label("最终颜色预览", GUILayout.Width(178f));
            // The preview and hex text show AdjustedColor, the base colour after the hue,
            // saturation, brightness and contrast adjustments.
            DrawSolidRect(GUILayoutUtility.GetRect(64f, 26f), defaults.AdjustedColor);
            GUILayout.Label(CamoNetColorMath.ToHex(defaults.AdjustedColor), GUILayout.Width(64f));
            GUILayout.EndHorizontal();
            GUILayout.Label("色块只是预览；取色器使用 KSP 原版颜色选择窗口。", noteStyle);
            if (GUILayout.Button(colorPickerWindow != null ? "关闭 KSP 取色器" : "打开 KSP 取色器", GUILayout.Height(26f)))
            {
                if (colorPickerWindow != null)
                {
                    CloseNativeColorPicker();
                }
                else
                {
                    OpenNativeColorPicker(defaults);
                }
            }
            DrawAdjustmentSlider("色相 (°)", ref defaults.Hue, CamoNetParameters.MinHue, CamoNetParameters.MaxHue, "0.0", ref changed);
            DrawAdjustmentSlider("饱和度", ref defaults.Saturation, CamoNetParameters.MinSaturation, CamoNetParameters.MaxSaturation, "0.00", ref changed);
            DrawAdjustmentSlider("亮度", ref defaults.Brightness, CamoNetParameters.MinBrightness, CamoNetParameters.MaxBrightness, "0.00", ref changed);
            DrawAdjustmentSlider("对比度", ref defaults.Contrast, CamoNetParameters.MinContrast, CamoNetParameters.MaxContrast, "0.00", ref changed);

            GUILayout.Space(8f);
            GUILayout.Label("当前里程碑只记录覆盖状态与参数快照，不生成网面几何；几何、材质与持久化将在后续里程碑接入。", noteStyle);
            // Clamp runs before the addon is notified, so listeners never see out-of-range values
            // typed into the number fields.
            if (changed)
            {
                settings.Clamp();
                addon.OnGlobalSettingsChanged();
            }
        }

        private void DrawLeafTypePicker(CamoNetParameters defaults, ref bool changed)
        {
            // The arrow in the button text shows whether the drop-down is open, and a click
            // toggles it.
            if (GUILayout.Button("叶子形状：" + CamoNetParameters.LeafTypeName(defaults.LeafType) + (leafTypeMenuOpen ? " ▲" : " ▼"), GUILayout.Height(26f)))
            {
                leafTypeMenuOpen = !leafTypeMenuOpen;
            }
            if (!leafTypeMenuOpen) { return; }
            // Builds labels for leaf-type enum values 0 to 11 by casting the index. The grid index
            // is cast back to the enum the same way.
            string[] labels = new string[12];
            for (int i = 0; i < labels.Length; i++) { labels[i] = CamoNetParameters.LeafTypeName((CamoNetLeafType)i); }
            int selected = GUILayout.SelectionGrid((int)defaults.LeafType, labels, 3);
            if (selected != (int)defaults.LeafType)
            {
                defaults.LeafType = (CamoNetLeafType)selected;
                // NormalizeColor runs right after the type changes, before DrawLeafColorPicker
                // builds its allowed list from the new type.
                CamoNetLeafPalette.NormalizeColor(defaults);
                // The menu closes on a pick. Clicking the already selected entry leaves it open.
                leafTypeMenuOpen = false;
                changed = true;
            }
        }

        private void DrawLeafColorPicker(CamoNetParameters defaults, ref bool changed)
        {
            List<CamoNetLeafColor> allowed = CamoNetLeafPalette.AllowedColors(defaults.LeafType);
            if (GUILayout.Button("叶片颜色：" + CamoNetLeafPalette.ColorName(defaults.LeafColor) + (leafColorMenuOpen ? " ▲" : " ▼"), GUILayout.Height(26f)))
            {
                leafColorMenuOpen = !leafColorMenuOpen;
            }
            if (!leafColorMenuOpen) { return; }
            string[] labels = new string[allowed.Count];
            for (int i = 0; i < labels.Length; i++) { labels[i] = CamoNetLeafPalette.ColorName(allowed[i]); }
            // IndexOf returns -1 when the current colour is not in the allowed list, so the grid
            // starts with nothing selected. The range check below guards against that index.
            int selected = GUILayout.SelectionGrid(allowed.IndexOf(defaults.LeafColor), labels, 2);
            if (selected >= 0 && selected < allowed.Count && allowed[selected] != defaults.LeafColor)
            {
                defaults.LeafColor = allowed[selected];
                leafColorMenuOpen = false;
                changed = true;
            }
        }

        private void DrawTexturePicker(CamoNetParameters defaults, ref bool changed)
        {
            string selectedName = defaults.TextureName;
            CamoNetTextureEntry selectedEntry = CamoNetTextureLibrary.Find(selectedName);
            string label;
            // The label has three cases: an empty name means a plain colour, a known name shows
            // its display name, and an unknown name shows the raw name with a not-found suffix.
            if (string.IsNullOrEmpty(selectedName))
            {
                label = "无（纯色）";
            }
            else if (selectedEntry != null)
            {
                label = Shorten(selectedEntry.DisplayName, 30);
            }
            else
            {
                label = Shorten(selectedName + "（未找到）", 30);
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("选择贴图： " + label, GUILayout.Height(26f)))
            {
                textureListOpen = !textureListOpen;
            }
            // When no texture is found for the name, including the plain-colour case, the preview
            // falls back to a swatch of the adjusted colour.
            Texture2D previewTexture = CamoNetTextureLibrary.GetTexture(selectedName);
            Rect previewRect = GUILayoutUtility.GetRect(32f, 32f);
            if (previewTexture != null)
            {
                GUI.DrawTexture(previewRect, previewTexture, ScaleMode.ScaleToFit, true);
            }
            else
            {
                DrawSolidRect(previewRect, defaults.AdjustedColor);
            }
            GUILayout.EndHorizontal();

            if (textureListOpen)
            {
                textureScrollPosition = GUILayout.BeginScrollView(textureScrollPosition, false, true, GUILayout.Height(116f));
                if (GUILayout.Button("无（纯色）"))
                {
                    // Picking the plain-colour entry sets TextureName to the empty string. It
                    // counts as a change only if a texture was set before.
                    if (!string.IsNullOrEmpty(defaults.TextureName))
                    {
                        defaults.TextureName = string.Empty;
                        changed = true;
                    }
                    textureListOpen = false;
                }
                for (int i = 0; i < CamoNetTextureLibrary.Entries.Count; i++)
                {
                    CamoNetTextureEntry entry = CamoNetTextureLibrary.Entries[i];
                    if (GUILayout.Button(Shorten(entry.DisplayName, 44)))
                    {
                        // string.Equals compares ordinally and case-sensitively, so re-picking the
                        // current entry only closes the list.
                        if (!string.Equals(defaults.TextureName, entry.Name))
                        {
                            defaults.TextureName = entry.Name;
                            changed = true;
                        }
                        textureListOpen = false;
                    }
                }
                if (CamoNetTextureLibrary.Entries.Count == 0)
                {
                    GUILayout.Label("没有找到贴图。请把图片放入 GameData/KSPCamoNet/Textures/ 后重启 KSP。", noteStyle);
                }
                GUILayout.EndScrollView();
            }
            GUILayout.Label("贴图在启动时扫描，不支持运行中热加载；默认不选择任何贴图。", noteStyle);
        }

        private void DrawColorSlider(string label, ref float value, ref bool changed)
        {
            // Base channels use a 0 to 255 scale and are rounded to whole numbers, matching the
            // "0" display format.
            float updated = SliderRow(label, value, 0f, 255f, "0");
            updated = Mathf.Round(updated);
            if (Mathf.Abs(updated - value) > 0.001f) { value = updated; changed = true; }
        }

        private void DrawAdjustmentSlider(string label, ref float value, float min, float max, string format, ref bool changed)
        {
            float updated = SliderRow(label, value, min, max, format);
            if (Mathf.Abs(updated - value) > 0.0001f) { value = updated; changed = true; }
        }

        private float TilingSliderRow(string label, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(178f));
            // The slider moves along a 0 to 1 position rather than the tiling value, so the
            // mapping below gives the short-tile range most of the track. The number field still
            // edits the real value within MinTiling and MaxTiling.
            float slider = GUILayout.HorizontalSlider(TilingToSlider(value), 0f, 1f, GUILayout.Width(140f));
            float actual = SliderToTiling(slider);
            actual = EditableNumber(label, actual, CamoNetParameters.MinTiling, CamoNetParameters.MaxTiling, "0.00");
            GUILayout.EndHorizontal();
            return actual;
        }

        /// <summary>
        /// Maps 1 to 10 onto the first 80% of the track and 10 to 50 onto the last 20%. For
        /// example, 5.5 becomes 4.5 / 9 * 0.8 = 0.4, and 30 becomes 0.8 + 20 / 40 * 0.2 = 0.9.
        /// </summary>
        private static float TilingToSlider(float value)
        {
            value = Mathf.Clamp(value, CamoNetParameters.MinTiling, CamoNetParameters.MaxTiling);
            if (value <= 10f)
            {
                return (value - 1f) / 9f * 0.8f;
            }
            return 0.8f + (value - 10f) / (50f - 10f) * 0.2f;
        }

        /// <summary>
        /// Inverse of TilingToSlider. Position 0.4 gives 1 + 0.5 * 9 = 5.5, and 0.9 gives 10 + 0.5
        /// * 40 = 30.
        /// </summary>
        private static float SliderToTiling(float position)
        {
            position = Mathf.Clamp01(position);
            if (position <= 0.8f)
            {
                return 1f + position / 0.8f * 9f;
            }
            return 10f + (position - 0.8f) / 0.2f * 40f;
        }

        /// <summary>
        /// Returns the slider value unless the number field next to it has focus, in which case the
        /// typed and clamped value takes over.
        /// </summary>
        private float SliderRow(string label, float value, float min, float max, string format)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(178f));
            float slider = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(140f));
            slider = EditableNumber(label, slider, min, max, format);
            GUILayout.EndHorizontal();
            return slider;
        }

        private float EditableNumber(string label, float value, float min, float max, string format)
        {
            // The control name comes from the label, so each row needs a unique label. Rows with
            // the same label would share focus and edit buffer.
            string controlName = "CamoNetNum_" + label;
            bool focused = GUI.GetNameOfFocusedControl() == controlName;
            string text;
            // Without focus the text is refreshed from the value on every pass, so slider moves
            // show up at once. The focused branch keeps the user's raw text instead.
            if (!focused)
            {
                text = value.ToString(format, CultureInfo.CurrentCulture);
                numberText[controlName] = text;
            }
            else if (!numberText.TryGetValue(controlName, out text))
            {
                text = value.ToString(format, CultureInfo.CurrentCulture);
                numberText[controlName] = text;
            }
            GUI.SetNextControlName(controlName);
            string current = GUILayout.TextField(text, numberStyle, GUILayout.Width(60f));
            // While the field lacks focus, any text change is ignored and the incoming value
            // passes through.
            if (!focused)
            {
                return value;
            }
            numberText[controlName] = current;
            float parsed;
            // Invariant culture is tried first, then the current culture. In a comma-decimal
            // locale, "0,5" fails the invariant parse (Float style has no thousands separator) and
            // then parses as 0.5 under the current culture.
            if (float.TryParse(current, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                float.TryParse(current, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
            {
                return Mathf.Clamp(parsed, min, max);
            }
            // Unparseable text such as "-" or "" keeps the slider value, while the buffer keeps
            // the typed text so editing can continue.
            return value;
        }

        private void OpenNativeColorPicker(CamoNetParameters defaults)
        {
            // Any existing picker is torn down first, so at most one copy lives on the canvas.
            CloseNativeColorPicker();
            GameObject prefab = FindColorPickerPrefab();
            if (prefab == null)
            {
                addon.StatusMessage = "无法找到 KSP 原版颜色选择器 prefab。";
                CamoNetLog.Warn("Could not find UIPartActionColorPicker prefab.");
                return;
            }

            UIMasterController uiController = UIMasterController.Instance;
            // The picker is a uGUI object and must sit under KSP's main canvas. Without it,
            // nothing is created and a status message is shown.
            Transform parent = uiController != null && uiController.mainCanvas != null ? uiController.mainCanvas.transform : null;
            if (parent == null)
            {
                addon.StatusMessage = "KSP 主 Canvas 不可用，无法打开取色器。";
                return;
            }

            GameObject pickerGo = UnityEngine.Object.Instantiate(prefab, parent, false);
            pickerGo.name = "CamoNet_ColorPicker";
            pickerGo.SetActive(true);
            colorPickerItem = pickerGo.GetComponent<UIPartActionColorPicker>();
            if (colorPickerItem != null)
            {
                // The window and the picker are first read from the part-action item. The two
                // checks below fall back to a ColorPicker found anywhere in the copy, including
                // inactive children.
                colorPickerWindow = colorPickerItem.colorSelectWindow;
                colorPicker = colorPickerItem.colorPicker;
            }
            if (colorPicker == null)
            {
                colorPicker = pickerGo.GetComponentInChildren<ColorPicker>(true);
            }
            if (colorPickerWindow == null && colorPicker != null)
            {
                colorPickerWindow = colorPicker.gameObject;
            }
            // If either the window or the picker is still missing, the whole copy is destroyed and
            // all three references are reset.
            if (colorPickerWindow == null || colorPicker == null)
            {
                UnityEngine.Object.Destroy(pickerGo);
                colorPickerItem = null;
                colorPicker = null;
                colorPickerWindow = null;
                addon.StatusMessage = "取色器 prefab 结构不完整。";
                return;
            }
            // When the select window is a separate object from the item, the picker is moved under
            // the window, the window is lifted onto the canvas, and the item itself is hidden.
            // Only the window is then shown.
            if (colorPickerItem != null && colorPickerWindow != colorPickerItem.gameObject)
            {
                if (colorPicker != null && !colorPicker.transform.IsChildOf(colorPickerWindow.transform))
                {
                    colorPicker.transform.SetParent(colorPickerWindow.transform, false);
                }
                colorPickerWindow.transform.SetParent(parent, false);
                colorPickerItem.gameObject.SetActive(false);
            }
            colorPickerWindow.SetActive(true);
            if (colorPickerItem != null)
            {
                colorPickerItem.showingColorSelectWindow = true;
            }
            PositionNativeColorPicker();
            // Seeds the picker with the current base colour, converting the 0 to 255 channels to 0
            // to 1 and clamping them. For example, BaseR = 128 becomes about 0.502.
            colorPicker.CurrentColor = new Color(
                Mathf.Clamp01(defaults.BaseR / 255f),
                Mathf.Clamp01(defaults.BaseG / 255f),
                Mathf.Clamp01(defaults.BaseB / 255f),
                1f);
            // The listener is attached only after the initial colour is set.
            // CloseNativeColorPicker removes the same delegate.
            colorPicker.onValueChanged.AddListener(OnNativeColorChanged);
        }

        private void PositionNativeColorPicker()
        {
            if (colorPickerWindow == null) { return; }
            UIMasterController uiController = UIMasterController.Instance;
            Canvas canvas = uiController != null ? uiController.mainCanvas : null;
            if (canvas == null) { return; }
            RectTransform canvasRect = canvas.GetComponent<RectTransform>();
            RectTransform pickerRect = colorPickerWindow.GetComponent<RectTransform>();
            if (canvasRect == null || pickerRect == null) { return; }

            // IMGUI measures y from the top of the screen and screen points measure it from the
            // bottom, so y is flipped. A window centred at y = 440 on a 1080 px screen maps to
            // 640.
            Vector2 screenPoint = new Vector2(windowRect.center.x, Screen.height - windowRect.center.y);
            // For a ScreenSpaceOverlay canvas, Unity's conversion takes a null camera; other modes
            // use the canvas camera.
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 localPoint;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, camera, out localPoint))
            {
                return;
            }
            // Reparents to the canvas root with centred anchors and pivot, so anchoredPosition is
            // the converted point. It is placed last among its siblings.
            pickerRect.SetParent(canvasRect, false);
            pickerRect.anchorMin = new Vector2(0.5f, 0.5f);
            pickerRect.anchorMax = new Vector2(0.5f, 0.5f);
            pickerRect.pivot = new Vector2(0.5f, 0.5f);
            pickerRect.anchoredPosition = localPoint;
            pickerRect.SetAsLastSibling();

            Canvas localCanvas = colorPickerWindow.GetComponent<Canvas>();
            if (localCanvas == null)
            {
                localCanvas = colorPickerWindow.AddComponent<Canvas>();
            }
            // A nested Canvas with overrideSorting and order 5000 draws the picker above other
            // canvas content. It needs its own GraphicRaycaster to receive clicks.
            localCanvas.overrideSorting = true;
            localCanvas.sortingOrder = 5000;
            if (colorPickerWindow.GetComponent<GraphicRaycaster>() == null)
            {
                colorPickerWindow.AddComponent<GraphicRaycaster>();
            }
        }

        private void CloseNativeColorPicker()
        {
            if (colorPicker != null)
            {
                colorPicker.onValueChanged.RemoveListener(OnNativeColorChanged);
            }
            // References are copied before destruction. The item is destroyed separately only when
            // it is a different object from the window, so the same object is never destroyed
            // twice.
            GameObject window = colorPickerWindow;
            GameObject item = colorPickerItem != null ? colorPickerItem.gameObject : null;
            if (window != null)
            {
                UnityEngine.Object.Destroy(window);
            }
            if (item != null && item != window)
            {
                UnityEngine.Object.Destroy(item);
            }
            // With nothing open, the method only resets these three fields.
            colorPickerItem = null;
            colorPicker = null;
            colorPickerWindow = null;
        }

        private void OnNativeColorChanged(Color color)
        {
            // Reads Defaults from the settings singleton on each callback instead of keeping a
            // captured reference.
            CamoNetParameters defaults = CamoNetGlobalSettings.Instance.Defaults;
            // Channels are scaled to 0 to 255 without rounding, unlike the slider path, so
            // picker-set values can be fractional.
            defaults.BaseR = Mathf.Clamp(color.r * 255f, 0f, 255f);
            defaults.BaseG = Mathf.Clamp(color.g * 255f, 0f, 255f);
            defaults.BaseB = Mathf.Clamp(color.b * 255f, 0f, 255f);
            // Clamps only the parameters, unlike DrawContent, which clamps the whole settings
            // object before notifying.
            defaults.Clamp();
            addon.OnGlobalSettingsChanged();
        }

        private static GameObject FindColorPickerPrefab()
        {
            // Searches in three steps and returns the first match. It first reads
            // UIPartActionController's private fieldPrefabs list by reflection and looks for a
            // UIPartActionColorPicker there.
            UIPartActionController actionController = UIPartActionController.Instance;
            if (actionController != null)
            {
                FieldInfo prefabsField = typeof(UIPartActionController).GetField("fieldPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);
                if (prefabsField != null)
                {
                    IList values = prefabsField.GetValue(actionController) as IList;
                    if (values != null)
                    {
                        for (int i = 0; i < values.Count; i++)
                        {
                            UIPartActionColorPicker picker = values[i] as UIPartActionColorPicker;
                            if (picker != null && picker.gameObject != null) { return picker.gameObject; }
                        }
                    }
                }
            }

            // The second step looks through all loaded UIPartActionColorPicker objects;
            // FindObjectsOfTypeAll also includes inactive ones and assets. The count is logged.
            UIPartActionColorPicker[] allPickers = Resources.FindObjectsOfTypeAll<UIPartActionColorPicker>();
            CamoNetLog.Info("color picker search: loaded UIPartActionColorPicker=" + allPickers.Length + ".");
            for (int i = 0; i < allPickers.Length; i++)
            {
                if (allPickers[i] != null && allPickers[i].gameObject != null) { return allPickers[i].gameObject; }
            }

            // The last step accepts a bare ColorPicker object. That object has no item component,
            // so OpenNativeColorPicker finds the picker by searching children and uses the
            // picker's own object as the window.
            ColorPicker[] allColorPickers = Resources.FindObjectsOfTypeAll<ColorPicker>();
            CamoNetLog.Info("color picker search: loaded ColorPicker=" + allColorPickers.Length + ".");
            for (int i = 0; i < allColorPickers.Length; i++)
            {
                if (allColorPickers[i] != null && allColorPickers[i].gameObject != null) { return allColorPickers[i].gameObject; }
            }
            return null;
        }

        private static void DrawSolidRect(Rect rect, Color color)
        {
            // Tints the built-in white texture with GUI.color to draw a flat swatch, then restores
            // the previous colour so later controls are not tinted.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private static string Shorten(string text, int maxCharacters)
        {
            // Null, empty and short strings are returned unchanged. A 40-character title with a
            // limit of 36 becomes its first 35 characters plus an ellipsis, exactly 36 characters.
            if (string.IsNullOrEmpty(text) || text.Length <= maxCharacters)
            {
                return text;
            }
            return text.Substring(0, maxCharacters - 1) + "…";
        }
    }
}
