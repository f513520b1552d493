/*
 * Decides which property panel of the editor's side panel is visible, from a remembered workspace
 * name and a set of checked tab toggles. SelectSubTab turns a loose, case-insensitive tab name
 * into one checked toggle, with the workspace redirecting some names. SwitchWorkspace stores the
 * workspace and then calls SelectSubTab. Both of them, and the toggles' change handler, end in
 * RefreshPanelVisibilities, which collapses every panel and shows only the one for the winning
 * tab. The remaining methods copy values between the panel's controls and the shared _loadedClip,
 * and the colour reset pushes its result on to the preview, the timeline and ClipPropertyChanged
 * subscribers.
 */
using System;
using System.Linq;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The editor workspace the panel is showing (Filters, Graphics, Text, Captions, Effects,
        /// Transitions, Audio). The editor opens on Filters.
        /// </summary>
        private string _currentWorkspace = "Filters";

        /// <summary>
        /// subTabName must not be null, because it is lower-cased before any matching. An unknown
        /// name checks no toggle, but the panels are still refreshed.
        /// </summary>
        public void SelectSubTab(string subTabName)
        {
            // Before the XAML tab toggles exist this returns at once, so nothing is selected and
            // no refresh runs.
            if (TabLumetri == null || TabAudio == null || TabEffectControls == null || TabEffects == null || TabTransitions == null || TabController == null || TabTemplate == null || TabColorWheel == null)
            {
                return;
            }
            // Matching is case-insensitive, so "Effects" and "effects" take the same case.
            switch (subTabName.ToLowerInvariant())
            {
                case "controller": case "captions":
                    this.TabController.IsChecked = true;
                    break;
                // The workspace decides which toggle these names check. In Filters they open the
                // Lumetri tab instead. In Effects only "control" and "effects" check anything, so
                // "effectcontrols" leaves the toggles as they were there.
                case "effectcontrols": case "effect controller": case "effects": case "control":
                    if (_currentWorkspace == "Filters") TabLumetri.IsChecked = true;
                    else if (_currentWorkspace == "Graphics") this.TabEffectControls.IsChecked = true;
                    else if (_currentWorkspace == "Effects")
                    {
                        if (subTabName.ToLowerInvariant() == "control") this.TabEffectControls.IsChecked = true;
                        else if (subTabName.ToLowerInvariant() == "effects") this.TabEffects.IsChecked = true;
                    }
                    else if (_currentWorkspace == "Transitions") this.TabEffectControls.IsChecked = true;
                    else this.TabEffectControls.IsChecked = true;
                    break;
                // These names open the Lumetri tab in every workspace.
                case "lumetri": case "filters": case "lumetricolor": case "lumetri color": case "filter":
                    TabLumetri.IsChecked = true;
                    break;
                case "colorwheel": case "color wheel": case "wheel":
                    // In the Filters workspace the colour wheel is redirected to the Lumetri tab.
                    if (_currentWorkspace == "Filters") TabLumetri.IsChecked = true;
                    else this.TabColorWheel.IsChecked = true;
                    break;
                case "template":
                    // As with the wheel, Filters redirects the template name to the Lumetri tab.
                    if (_currentWorkspace == "Filters") TabLumetri.IsChecked = true;
                    else this.TabTemplate.IsChecked = true;
                    break;
                case "color":
                    this.TabTemplate.IsChecked = true;
                    break;
                // Every audio alias ends on the single audio toggle.
                case "activefx": case "audioeffects": case "audio effects": case "audio mixer": case "audioplugin": case "audio": case "audioproperties": case "audio properties": case "audioinfo":
                    if (TabAudio != null) this.TabAudio.IsChecked = true;
                    break;
                case "transitions":
                    this.TabTransitions.IsChecked = true;
                    break;
            }
            // The refresh runs even when no case matched, so the panels always re-sync with
            // whichever toggles are already checked.
            RefreshPanelVisibilities();
            // The width is recomputed at Loaded priority, after layout has measured the newly
            // shown panel. The fallback of 320 covers ActualWidth still being 0 before the first
            // layout.
            base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() => { UpdateResponsiveCardWidth(base.ActualWidth > 0 ? base.ActualWidth : 320); }));
        }

        /// <summary>
        /// Called by the editor when its workspace changes: remembers the workspace and opens the tab
        /// that workspace works in.
        /// </summary>
        public void SwitchWorkspace(string workspace)
        {
            // The workspace is stored before SelectSubTab, because SelectSubTab and
            // RefreshPanelVisibilities both read it to redirect tabs.
            _currentWorkspace = workspace;
            // Unlike SelectSubTab, this comparison is case-sensitive, and an unknown workspace
            // only refreshes. Text and Captions both check the controller tab, and
            // RefreshPanelVisibilities later tells them apart.
            switch (workspace)
            {
                case "Filters": SelectSubTab("lumetri"); break;
                case "Graphics": SelectSubTab("template"); break;
                case "Text": case "Captions": SelectSubTab("controller"); break;
                case "Effects": SelectSubTab("effects"); break;
                case "Transitions": SelectSubTab("transitions"); break;
                case "Audio": SelectSubTab("audio"); break;
                default: RefreshPanelVisibilities(); break;
            }
        }

        /// <summary>
        /// Keeps the panels in step when the user clicks a tab toggle.
        /// </summary>
        private void RightTab_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            RefreshPanelVisibilities();
        }

        /// <summary>
        /// Works in two passes: it collapses every known panel, then picks one active tab and shows
        /// its panel(s). If any of the first five core panels is missing it returns before changing
        /// anything.
        /// </summary>
        private void RefreshPanelVisibilities()
        {
            if (PanelEffectControls == null || PanelLumetriColor == null || PanelInfo == null || PanelEffects == null || PanelTransitions == null)
                return;
            this.PanelEffectControls.Visibility = System.Windows.Visibility.Collapsed;
            this.PanelLumetriColor.Visibility = System.Windows.Visibility.Collapsed;
            this.PanelInfo.Visibility = System.Windows.Visibility.Collapsed;
            this.PanelEffects.Visibility = System.Windows.Visibility.Collapsed;
            this.PanelTransitions.Visibility = System.Windows.Visibility.Collapsed;
            
            if (PanelTextProperties != null) this.PanelTextProperties.Visibility = System.Windows.Visibility.Collapsed;
            if (PanelAudioPlugin != null) this.PanelAudioPlugin.Visibility = System.Windows.Visibility.Collapsed;
            if (PanelAudioEffects != null) this.PanelAudioEffects.Visibility = System.Windows.Visibility.Collapsed;
            if (PanelActiveFX != null) this.PanelActiveFX.Visibility = System.Windows.Visibility.Collapsed;
            if (PanelCaptions != null) this.PanelCaptions.Visibility = System.Windows.Visibility.Collapsed;
            if (PanelCaptionsStyle != null) this.PanelCaptionsStyle.Visibility = System.Windows.Visibility.Collapsed;
            if (PanelGraphicsTemplates != null) this.PanelGraphicsTemplates.Visibility = System.Windows.Visibility.Collapsed;
            this.PanelEffectControls.Visibility = System.Windows.Visibility.Collapsed;
            this.PanelLumetriColor.Visibility = System.Windows.Visibility.Collapsed;
            if (SubPanelColorWheel != null) this.SubPanelColorWheel.Visibility = System.Windows.Visibility.Collapsed;

            // With no toggle checked, the default is LumetriColor in Filters and EffectControls
            // elsewhere. The checks below run in priority order, so the first checked toggle wins.
            // In Filters, the effect-controls and template toggles are ignored. For example, in
            // Filters with only TabTemplate checked, activeTab stays "LumetriColor".
            string activeTab = _currentWorkspace == "Filters" ? "LumetriColor" : "EffectControls";
            if (TabController != null && TabController.IsChecked == true) activeTab = "Controller";
            else if (TabEffectControls != null && TabEffectControls.IsChecked == true && _currentWorkspace != "Filters") activeTab = "EffectControls";
            else if (TabLumetri != null && TabLumetri.IsChecked == true) activeTab = "LumetriColor";
            else if (TabColorWheel != null && TabColorWheel.IsChecked == true) activeTab = "ColorWheel";
            else if (TabAudio != null && TabAudio.IsChecked == true) activeTab = "AudioProperties";
            else if (TabAudioEffects != null && TabAudioEffects.IsChecked == true) activeTab = "AudioEffects";
            else if (TabAudioPlugin != null && TabAudioPlugin.IsChecked == true) activeTab = "AudioPlugin";
            else if (TabActiveFX != null && TabActiveFX.IsChecked == true) activeTab = "ActiveFX";
            else if (TabEffects != null && TabEffects.IsChecked == true) activeTab = "Effects";
            else if (TabTransitions != null && TabTransitions.IsChecked == true) activeTab = "Transitions";
            else if (TabTemplate != null && TabTemplate.IsChecked == true && _currentWorkspace != "Filters") activeTab = "Template";

            switch (activeTab)
            {
                case "Controller":
                    // Text properties show for a loaded clip whose track name starts with "T", or
                    // for the Text workspace. If PanelTextProperties is missing, control falls
                    // through to the captions and effect-controls fallbacks.
                    if ((_loadedClip != null && _loadedClip.Track.StartsWith("T")) || _currentWorkspace == "Text")
                    {
                        if (PanelTextProperties != null)
                        {
                            PanelTextProperties.Visibility = System.Windows.Visibility.Visible;
                            if (PanelEffectControls != null) PanelEffectControls.Visibility = System.Windows.Visibility.Collapsed;
                            if (TextSubTabsContainer != null) TextSubTabsContainer.Visibility = System.Windows.Visibility.Visible;
                            // The Anim sub-tab swaps the animation sub-panel in for the text
                            // sub-panel. Any other state shows the text sub-panel.
                            if (TextSubTab_Anim != null && TextSubTab_Anim.IsChecked == true)
                            {
                                if (SubPanelText != null) SubPanelText.Visibility = System.Windows.Visibility.Collapsed;
                                if (SubPanelAnim != null) SubPanelAnim.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                if (SubPanelText != null) SubPanelText.Visibility = System.Windows.Visibility.Visible;
                                if (SubPanelAnim != null) SubPanelAnim.Visibility = System.Windows.Visibility.Collapsed;
                            }
                            // This break leaves the switch, so the captions and effect-controls
                            // fallbacks below are skipped.
                            break;
                        }
                    }
                    // The Captions workspace shows the captions panel. Every other case falls back
                    // to effect controls.
                    if (_currentWorkspace == "Captions" && PanelCaptions != null)
                    {
                        PanelCaptions.Visibility = System.Windows.Visibility.Visible;
                        break;
                    }
                    if (PanelEffectControls != null)
                    {
                        PanelEffectControls.Visibility = System.Windows.Visibility.Visible;
                    }
                    break;
                case "EffectControls":
                    if (PanelEffectControls != null)
                    {
                        PanelEffectControls.Visibility = System.Windows.Visibility.Visible;
                    }
                    break;
                case "LumetriColor":
                    // Lumetri always opens on the presets sub-panel, with the basic, HSL, curves
                    // and wheel sub-panels collapsed.
                    this.PanelLumetriColor.Visibility = System.Windows.Visibility.Visible;
                    if (SubPanelPresets != null) this.SubPanelPresets.Visibility = System.Windows.Visibility.Visible;
                    if (SubPanelBasic != null) this.SubPanelBasic.Visibility = System.Windows.Visibility.Collapsed;
                    if (SubPanelHsl != null) this.SubPanelHsl.Visibility = System.Windows.Visibility.Collapsed;
                    if (SubPanelCurves != null) this.SubPanelCurves.Visibility = System.Windows.Visibility.Collapsed;
                    if (SubPanelColorWheel != null) this.SubPanelColorWheel.Visibility = System.Windows.Visibility.Collapsed;
                    UpdateResponsiveCardWidth(base.ActualWidth > 0 ? base.ActualWidth : 320);
                    break;
                case "ColorWheel":
                    // In Filters the wheel tab shows the presets view just like Lumetri, and the
                    // wheel itself stays collapsed.
                    if (_currentWorkspace == "Filters")
                    {
                        if (PanelLumetriColor != null) this.PanelLumetriColor.Visibility = System.Windows.Visibility.Visible;
                        if (SubPanelPresets != null) this.SubPanelPresets.Visibility = System.Windows.Visibility.Visible;
                        if (SubPanelColorWheel != null) this.SubPanelColorWheel.Visibility = System.Windows.Visibility.Collapsed;
                        UpdateResponsiveCardWidth(base.ActualWidth > 0 ? base.ActualWidth : 320);
                    }
                    else
                    {
                        if (PanelLumetriColor != null) this.PanelLumetriColor.Visibility = System.Windows.Visibility.Visible;
                        if (SubPanelPresets != null) this.SubPanelPresets.Visibility = System.Windows.Visibility.Collapsed;
                        if (SubPanelBasic != null) this.SubPanelBasic.Visibility = System.Windows.Visibility.Collapsed;
                        if (SubPanelHsl != null) this.SubPanelHsl.Visibility = System.Windows.Visibility.Collapsed;
                        if (SubPanelCurves != null) this.SubPanelCurves.Visibility = System.Windows.Visibility.Collapsed;
                        if (SubPanelColorWheel != null) this.SubPanelColorWheel.Visibility = System.Windows.Visibility.Visible;
                        
                        // Without a loaded clip on a V or P track, a clip is picked from the
                        // timeline. The selected clip is used if it is on V or P. Otherwise it is
                        // the first V/P clip whose span contains the playhead, both ends
                        // inclusive: playhead 12 falls inside start 10, duration 5, which covers
                        // 10 to 15. Failing that, it is the first V/P clip at all. The result
                        // replaces _loadedClip and may be null.
                        if (_loadedClip == null || (!_loadedClip.Track.StartsWith("V") && !_loadedClip.Track.StartsWith("P")))
                        {
                            VideoEditorView editor = FindParent<VideoEditorView>(this);
                            TimelineContainerControl timeline = editor?.TimelineTool?.InnerTimelineControl;
                            _loadedClip = timeline?.SelectedClip?.Track.StartsWith("V") == true || timeline?.SelectedClip?.Track.StartsWith("P") == true 
                                          ? timeline.SelectedClip 
                                          : timeline?.Clips?.FirstOrDefault(c => (c.Track.StartsWith("V") || c.Track.StartsWith("P")) && timeline.PlayheadSeconds >= c.StartSeconds && timeline.PlayheadSeconds <= c.StartSeconds + c.DurationSeconds) 
                                            ?? timeline?.Clips?.FirstOrDefault(c => c.Track.StartsWith("V") || c.Track.StartsWith("P"));
                        }
                        
                        // The wheel controls load from the clip. The intensity label is truncated
                        // by the int cast, so 87.6 shows "87". The wheel bitmaps are rendered even
                        // when no clip was found.
                        if (_loadedClip != null)
                        {
                            UpdateWheelThumbs(_loadedClip);
                            UpdateWheelTexts(_loadedClip);
                            if (WheelIntensitySlider != null)
                                WheelIntensitySlider.Value = _loadedClip.WheelIntensity;
                            if (WheelIntensityText != null)
                                WheelIntensityText.Text = $"{(int)_loadedClip.WheelIntensity}";
                        }
                        RenderColorWheelBitmaps();
                    }
                    break;
                case "AudioMixer":
                case "AudioEffects":
                case "AudioProperties":
                case "AudioPlugin":
                case "ActiveFX":
                    // All audio tabs share the effect-controls panel, with the audio expander
                    // shown and forced open.
                    if (PanelEffectControls != null)
                    {
                        this.PanelEffectControls.Visibility = System.Windows.Visibility.Visible;
                    }
                    if (AudioPropertiesExpander != null)
                    {
                        this.AudioPropertiesExpander.Visibility = System.Windows.Visibility.Visible;
                        this.AudioPropertiesExpander.IsExpanded = true;
                    }
                    // The effect, plug-in and active FX tabs add their own panel below it.
                    System.Windows.FrameworkElement audioTabPanel = activeTab == "AudioEffects" ? PanelAudioEffects : activeTab == "AudioPlugin" ? PanelAudioPlugin : activeTab == "ActiveFX" ? PanelActiveFX : null;
                    if (audioTabPanel != null) audioTabPanel.Visibility = System.Windows.Visibility.Visible;
                    break;
                case "Info":
                    this.PanelInfo.Visibility = System.Windows.Visibility.Visible;
                    UpdateInfoPanel();
                    break;
                case "Effects":
                    // The card list is rebuilt before its panel becomes visible, so stale cards
                    // are never shown.
                    RefreshEffectCards();
                    this.PanelEffects.Visibility = System.Windows.Visibility.Visible;
                    break;
                case "Transitions":
                    RefreshTransitionCards();
                    this.PanelTransitions.Visibility = System.Windows.Visibility.Visible;
                    break;
                case "Template":
                    // Text and Graphics rebuild the template cards before showing them. Captions
                    // shows the caption style panel instead. Any other workspace shows the
                    // template panel without rebuilding it.
                    if (_currentWorkspace == "Text" && PanelGraphicsTemplates != null)
                    {
                        RefreshTemplateCards();
                        this.PanelGraphicsTemplates.Visibility = System.Windows.Visibility.Visible;
                    }
                    else if (_currentWorkspace == "Graphics" && PanelGraphicsTemplates != null)
                    {
                        RefreshTemplateCards();
                        this.PanelGraphicsTemplates.Visibility = System.Windows.Visibility.Visible;
                    }
                    else if (_currentWorkspace == "Captions" && PanelCaptionsStyle != null)
                    {
                        this.PanelCaptionsStyle.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        if (PanelGraphicsTemplates != null) this.PanelGraphicsTemplates.Visibility = System.Windows.Visibility.Visible;
                    }
                    break;
            }

            // The width is set now for the current size, and again after layout so it matches the
            // measured width of the panel just shown.
            UpdateResponsiveCardWidth(base.ActualWidth > 0 ? base.ActualWidth : 320);
            base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() => {
                UpdateResponsiveCardWidth(base.ActualWidth > 0 ? base.ActualWidth : 320);
            }));
        }

        /// <summary>
        /// Puts the tool name on the badge and a suffixed label in the info area, so "Select"
        /// becomes "Select Tool".
        /// </summary>
        public void ShowPropertiesForTool(string toolName)
        {
            this.ActiveToolBadge.Text = toolName;
            this.InfoTool.Text = toolName + " Tool";
        }

        public void SetActiveTool(string toolName)
        {
            this.ActiveToolBadge.Text = toolName;
            this.InfoTool.Text = toolName + " Tool";
        }

        /// <summary>
        /// In this file it is raised only by the colour reset, carrying the clip that was reset.
        /// </summary>
        public event System.EventHandler<TimelineClip> ClipPropertyChanged;

        /// <summary>
        /// Fills the header's clip name and info lines.
        /// </summary>
        public void SetClipInfo(string name, string info)
        {
            this.ClipNameText.Text = name;
            this.ClipInfoText.Text = info;
        }

        /// <summary>
        /// Focusing and then selecting all means typing replaces the whole text. Nothing happens if
        /// the box does not exist yet.
        /// </summary>
        public void FocusTextEditor()
        {
            if (TextContentBox != null)
            {
                this.TextContentBox.Focus();
                this.TextContentBox.SelectAll();
            }
        }

        /// <summary>
        /// The boxes show whole pixels truncated toward zero (120.9 shows "120", -3.7 shows "-3"),
        /// while the clip keeps the full-precision values. The clip is updated only when one is
        /// loaded.
        /// </summary>
        public void SyncTextPosition(double posX, double posY)
        {
            if (TxtTextPosX != null)
            {
                this.TxtTextPosX.Text = $"{(int)posX}";
            }
            if (TxtTextPosY != null)
            {
                this.TxtTextPosY.Text = $"{(int)posY}";
            }
            if (_loadedClip != null)
            {
                _loadedClip.TextPositionX = posX;
                _loadedClip.TextPositionY = posY;
            }
        }

        /// <summary>
        /// The slider is written only when it differs by more than 0.1, and _isUpdatingUI is raised
        /// around that write. For example, slider 100 and scale 100.05 leave the slider alone, and
        /// the label reads "100%".
        /// </summary>
        public void SyncTextScale(double scale)
        {
            if (TextScaleSlider != null && Math.Abs(TextScaleSlider.Value - scale) > 0.1)
            {
                this._isUpdatingUI = true;
                this.TextScaleSlider.Value = scale;
                this._isUpdatingUI = false;
            }
            if (TextScaleText != null)
            {
                this.TextScaleText.Text = $"{(int)scale}%";
            }
            if (_loadedClip != null)
            {
                _loadedClip.Scale = scale;
            }
        }

        /// <summary>
        /// Writes the message directly into the status text.
        /// </summary>
        public void SetStatusMessage(string message)
        {
            this.StatusText.Text = message;
        }

        /// <summary>
        /// Writes the title and subtitle into the same header fields that SetClipInfo uses.
        /// </summary>
        public void SetInspectorSummary(string title, string subtitle, string details, string badges)
        {
            this.ClipNameText.Text = title;
            this.ClipInfoText.Text = subtitle;
        }

        /// <summary>
        /// Routes through SetStatusMessage, so both methods write the same status text.
        /// </summary>
        public void SetInspectorStatus(string status)
        {
            SetStatusMessage(status);
        }

        /// <summary>
        /// Resets all colour grading on one clip: the loaded clip, or failing that the timeline
        /// selection. With neither, it returns without changes. The chosen clip becomes
        /// _loadedClip.
        /// </summary>
        private void ResetColorControls_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            VideoEditorView editor = FindParent<VideoEditorView>(this);
            TimelineContainerControl timeline = editor?.TimelineTool?.InnerTimelineControl;
            TimelineClip clip = _loadedClip ?? timeline?.SelectedClip;
            if (clip == null)
            {
                return;
            }

            _loadedClip = clip;
            // _isUpdatingUI stays raised while values change. It is lowered before
            // LoadClipProperties copies the reset values back into the controls.
            this._isUpdatingUI = true;

            // Neutral values are zero for the adjustments, 100 for saturation, and "None" for the
            // effect name.
            clip.Temp = 0;
            clip.Tint = 0;
            clip.Exposure = 0;
            clip.Contrast = 0;
            clip.Saturation = 100;
            clip.Vignette = 0;
            clip.Highlights = 0;
            clip.Shadows = 0;
            clip.Whites = 0;
            clip.Blacks = 0;
            clip.Brilliance = 0;
            clip.Sharpen = 0;
            clip.Clarity = 0;
            clip.Particles = 0;
            clip.Fade = 0;
            clip.EffectName = "None";

            if (clip.Keyframes != null)
            {
                // Keyframes for these adjustments are removed so animation cannot reapply the old
                // values. Keyframes for other properties stay.
                clip.Keyframes.RemoveAll(k =>
                    k.Property == "Temp" || k.Property == "Tint" || k.Property == "Exposure" ||
                    k.Property == "Contrast" || k.Property == "Saturation" || k.Property == "Highlights" ||
                    k.Property == "Shadows" || k.Property == "Whites" || k.Property == "Blacks" ||
                    k.Property == "Brilliance" || k.Property == "Clarity" || k.Property == "Sharpen" ||
                    k.Property == "Fade" || k.Property == "Vignette");
            }

            clip.HslEnabled = false;
            // Hue, saturation and brightness are zeroed for all eight HSL ranges, numbered 0 to 7.
            clip.HslHue0 = clip.HslHue1 = clip.HslHue2 = clip.HslHue3 = clip.HslHue4 = clip.HslHue5 = clip.HslHue6 = clip.HslHue7 = 0;
            clip.HslSat0 = clip.HslSat1 = clip.HslSat2 = clip.HslSat3 = clip.HslSat4 = clip.HslSat5 = clip.HslSat6 = clip.HslSat7 = 0;
            clip.HslBright0 = clip.HslBright1 = clip.HslBright2 = clip.HslBright3 = clip.HslBright4 = clip.HslBright5 = clip.HslBright6 = clip.HslBright7 = 0;

            clip.CurvesAllEnabled = false;
            clip.CurvesLumaEnabled = false;
            clip.CurvesRedEnabled = false;
            // Curves are turned off, and each curve's endpoints go back to 0 and 100.
            clip.CurveLumaStart = 0; clip.CurveLumaEnd = 100;
            clip.CurveRedStart = 0; clip.CurveRedEnd = 100;

            // The wheels return to intensity 100 in Primary mode, with all four wheels' RGB and
            // luma at zero.
            clip.WheelIntensity = 100;
            clip.WheelMode = "Primary";
            clip.WheelShadowsR = clip.WheelShadowsG = clip.WheelShadowsB = clip.WheelShadowsLuma = 0;
            clip.WheelMidR = clip.WheelMidG = clip.WheelMidB = clip.WheelMidLuma = 0;
            clip.WheelTintR = clip.WheelTintG = clip.WheelTintB = clip.WheelTintLuma = 0;
            clip.WheelOffsetR = clip.WheelOffsetG = clip.WheelOffsetB = clip.WheelOffsetLuma = 0;

            // Clears the preset choice so no preset card stays highlighted, and puts the intensity
            // slider back to 100%.
            _selectedFilterPreset = null;
            if (_allFilterPresets != null)
            {
                foreach (var p in _allFilterPresets)
                {
                    p.IsSelected = false;
                }
            }
            if (FilterIntensitySlider != null)
            {
                FilterIntensitySlider.Value = 100;
                if (TxtFilterIntensity != null) TxtFilterIntensity.Text = "100%";
            }

            this._isUpdatingUI = false;

            // Reloads every control from the reset clip.
            LoadClipProperties(clip);

            if (editor != null)
            {
                // Filters are applied at the playhead time, or at the clip's start when there is
                // no timeline. Rendering, the live preview, the timeline label and the event then
                // follow, in that order, after the clip is fully reset.
                editor.PreviewArea?.ApplyClipFilters(clip, timeline?.PlayheadSeconds ?? clip.StartSeconds);
            }

            editor?.PreviewArea?.ForceRefreshRender();
            editor?.UpdateLivePreviewAtPlayhead();

            timeline?.UpdateClipVisualLabel(clip);
            this.ClipPropertyChanged?.Invoke(this, clip);
        }

        /// <summary>
        /// Properties load only for a non-null clip. The audio toggle is preferred, with the
        /// effect-controls toggle as a fallback, and the refresh runs explicitly afterwards.
        /// </summary>
        public void ShowAudioProperties(TimelineClip clip)
        {
            if (clip != null)
            {
                LoadClipProperties(clip);
            }

            if (TabAudio != null)
            {
                TabAudio.Visibility = System.Windows.Visibility.Visible;
                // Makes sure the audio toggle is visible and labelled "Audio" before it is
                // checked.
                TabAudio.Content = "Audio";
                TabAudio.IsChecked = true;
            }
            else if (TabEffectControls != null)
            {
                TabEffectControls.Visibility = System.Windows.Visibility.Visible;
                TabEffectControls.IsChecked = true;
            }

            if (AudioPropertiesExpander != null)
            {
                AudioPropertiesExpander.Visibility = System.Windows.Visibility.Visible;
                AudioPropertiesExpander.IsExpanded = true;
            }

            RefreshPanelVisibilities();
            // When the clip is null, the message names "Audio" instead.
            SetStatusMessage("Audio properties loaded for '" + (clip?.Name ?? "Audio") + "'.");
        }
    }
}
