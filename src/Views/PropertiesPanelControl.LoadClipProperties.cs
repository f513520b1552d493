/*
 * Fills the properties panel from one timeline clip. It picks which clip to show and sorts it as
 * text, audio, image or video from its track letter and file path. It then chooses which tabs and
 * expanders to show and copies each clip setting into its slider, check box, combo or label. All
 * of those writes run inside a try with _isUpdatingUI raised, and the finally lowers the flag even
 * when a write throws. A null clip takes a shorter path that resets labels, hides both expanders
 * and clears the preset selection. Both paths store the shown clip in _loadedClip first and end
 * with the shared audio, transition and visibility refresh helpers, which run after the flag is
 * down.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Accepts null to mean no selection. The clip passed in may be swapped for another before
        /// it is stored, so callers cannot assume _loadedClip ends up equal to the argument.
        /// </summary>
        public void LoadClipProperties(TimelineClip? clip)
        {
            // In the Filters workspace, a clip on a track whose name starts with "A" is replaced
            // by a clip from a "V" or "P" track. If no such clip exists, the audio clip stays.
            if (_currentWorkspace == "Filters" && clip != null && clip.Track.StartsWith("A"))
            {
                // Walks up to the hosting editor view to reach the timeline. Any null link along
                // the chain leaves timeline null, and both searches then yield null.
                VideoEditorView? editorView = FindParent<VideoEditorView>(this);
                TimelineContainerControl? timeline = editorView?.TimelineTool?.InnerTimelineControl;
                // Prefers the first visual clip covering the playhead, and both ends count. At
                // playhead 12.0, a clip starting at 10.0 and lasting 5.0 spans 10.0 to 15.0 and
                // matches, as would one that starts exactly at 12.0.
                TimelineClip? playingVisualClip = timeline?.ClipsList?.FirstOrDefault(c =>
                    (c.Track.StartsWith("V") || c.Track.StartsWith("P")) &&
                    timeline.PlayheadSeconds >= c.StartSeconds &&
                    timeline.PlayheadSeconds <= (c.StartSeconds + c.DurationSeconds));
                
                // With no visual clip under the playhead, this falls back to the first visual clip
                // in list order, wherever it sits in time.
                if (playingVisualClip == null)
                {
                    playingVisualClip = timeline?.ClipsList?.FirstOrDefault(c => c.Track.StartsWith("V") || c.Track.StartsWith("P"));
                }
                
                if (playingVisualClip != null)
                {
                    clip = playingVisualClip;
                }
            }

            // Stored before the null check, so a null argument also clears the loaded clip.
            _loadedClip = clip;

            if (clip == null)
            {
                // Raised only around the direct control writes, and lowered again before the
                // refresh helpers below run.
                _isUpdatingUI = true;
                ClipNameText.Text = "No Clip Selected";
                ClipInfoText.Text = "Select a clip in the timeline";

                // Expanders, like most controls in this method, are only touched when they are not
                // null.
                if (VideoEffectsExpander != null)
                {
                    VideoEffectsExpander.Visibility = Visibility.Collapsed;
                }

                if (AudioPropertiesExpander != null)
                {
                    AudioPropertiesExpander.Visibility = Visibility.Collapsed;
                }

                // No clip means no active filter preset: the stored preset is dropped and every
                // preset item is unmarked.
                _selectedFilterPreset = null;
                if (_allFilterPresets != null)
                {
                    foreach (FilterPresetItem p in _allFilterPresets)
                    {
                        p.IsSelected = false;
                    }
                }

                // Intensity goes back to 100 with a matching label, the same values the clip path
                // sets further down.
                if (FilterIntensitySlider != null)
                {
                    FilterIntensitySlider.Value = 100;
                }

                if (TxtFilterIntensity != null)
                {
                    TxtFilterIntensity.Text = "100%";
                }

                _isUpdatingUI = false;

                // These helpers run after the flag is lowered and before the early return, with
                // _loadedClip already null.
                UpdateAudioMixerUI();
                UpdateAudioEffectsUI();
                UpdateAudioPluginUI();
                UpdateActiveTransitionControlsUI();
                RefreshTransitionCards();
                RefreshPanelVisibilities();
                return;
            }

            // The flag stays up from here to the finally block. An exception thrown by any write
            // is swallowed by the catch, and the remaining writes in the block are skipped.
            _isUpdatingUI = true;
            try
            {
                ClipNameText.Text = clip.Name;
                // Duration is shown with one decimal, so a clip of 12.34 seconds reads "12.3s
                // duration".
                ClipInfoText.Text = $"{clip.Track} track • {clip.DurationSeconds:F1}s duration";

                // Classification is ordered: text wins over everything, then audio, then image,
                // and whatever is left is video. A clip on a "V" track whose file path is an audio
                // file counts as audio. A clip on a "P" track counts as image unless it is text or
                // audio.
                bool isText = clip.Track.StartsWith("T") || clip.IsAnimatedText;
                bool isAudio = !isText && (clip.Track.StartsWith("A") || (!string.IsNullOrEmpty(clip.FilePath) && SupportedVideoFormats.IsAudioFile(clip.FilePath)));
                bool isImage = !isText && !isAudio && (clip.Track.StartsWith("P") || (!string.IsNullOrEmpty(clip.FilePath) && SupportedVideoFormats.IsImageFile(clip.FilePath)));
                bool isVideo = !isText && !isAudio && !isImage;

                // Video effects apply to every kind except audio. Audio properties apply only to
                // audio and video clips.
                bool showVideoEffects = isVideo || isImage || isText;
                bool showAudioProps = isAudio || isVideo;

                // Per-kind tab and panel setup. Video clips take none of these branches and keep
                // whatever tab is already checked.
                if (isText)
                {
                    if (TabController != null)
                    {
                        // Text clips switch to the controller tab, show the text panel, and hide
                        // the effect panel and the audio expander.
                        TabController.IsChecked = true;
                    }

                    if (PanelTextProperties != null)
                    {
                        PanelTextProperties.Visibility = Visibility.Visible;
                    }

                    if (PanelEffectControls != null)
                    {
                        PanelEffectControls.Visibility = Visibility.Collapsed;
                    }

                    if (AudioPropertiesExpander != null)
                    {
                        AudioPropertiesExpander.Visibility = Visibility.Collapsed;
                    }
                }
                else if (isAudio)
                {
                    // Audio clips reveal all four audio-related tabs.
                    if (TabAudioEffects != null)
                    {
                        TabAudioEffects.Visibility = Visibility.Visible;
                    }

                    if (TabAudio != null)
                    {
                        TabAudio.Visibility = Visibility.Visible;
                    }

                    if (TabAudioPlugin != null)
                    {
                        TabAudioPlugin.Visibility = Visibility.Visible;
                    }

                    if (TabEffectControls != null)
                    {
                        TabEffectControls.Visibility = Visibility.Visible;
                    }

                    // A default is chosen only when all four tabs exist and none of them is
                    // checked, so a tab the user already picked is kept across clip changes.
                    if (TabAudioEffects != null && TabAudioEffects.IsChecked != true &&
                        TabAudio != null && TabAudio.IsChecked != true &&
                        TabAudioPlugin != null && TabAudioPlugin.IsChecked != true &&
                        TabEffectControls != null && TabEffectControls.IsChecked != true)
                    {
                        if (TabAudioEffects != null)
                        {
                            TabAudioEffects.IsChecked = true;
                        }
                        else if (TabEffectControls != null)
                        {
                            TabEffectControls.IsChecked = true;
                        }
                    }

                    // This collapse is followed by the shared visibility step below, which gives
                    // the same result for audio.
                    if (VideoEffectsExpander != null)
                    {
                        VideoEffectsExpander.Visibility = Visibility.Collapsed;
                    }
                }
                else if (isImage)
                {
                    // Image clips show and open the video effects expander and hide audio
                    // properties.
                    if (VideoEffectsExpander != null)
                    {
                        VideoEffectsExpander.Visibility = Visibility.Visible;
                        VideoEffectsExpander.IsExpanded = true;
                    }

                    if (AudioPropertiesExpander != null)
                    {
                        AudioPropertiesExpander.Visibility = Visibility.Collapsed;
                    }

                    // If any of the three audio tabs is checked for an image clip, the selection
                    // moves to the controller tab.
                    if ((TabAudio != null && TabAudio.IsChecked == true) || 
                        (TabAudioEffects != null && TabAudioEffects.IsChecked == true) || 
                        (TabAudioPlugin != null && TabAudioPlugin.IsChecked == true))
                    {
                        if (TabController != null)
                        {
                            TabController.IsChecked = true;
                        }
                    }
                }

                // These shared assignments run after the per-kind branches. They decide the final
                // visibility of both expanders, replacing whatever a branch set.
                if (VideoEffectsExpander != null)
                {
                    VideoEffectsExpander.Visibility = showVideoEffects ? Visibility.Visible : Visibility.Collapsed;
                }

                if (AudioPropertiesExpander != null)
                {
                    AudioPropertiesExpander.Visibility = showAudioProps ? Visibility.Visible : Visibility.Collapsed;
                    // Only audio clips force the audio expander open. For video clips it keeps its
                    // current expanded state.
                    if (isAudio)
                    {
                        AudioPropertiesExpander.IsExpanded = true;
                    }
                }

                // The active effects tab follows the same rule as the audio properties expander.
                if (TabActiveFX != null)
                {
                    TabActiveFX.Visibility = showAudioProps ? Visibility.Visible : Visibility.Collapsed;
                }

                if (AudioVolumeSlider != null)
                {
                    AudioVolumeSlider.Value = clip.Volume;
                }

                if (AudioVolumeText != null)
                {
                    // Volume is a percentage, and 100 maps to 0 dB. At 0.001 or below, the fixed
                    // "-∞ dB" label is used instead of taking the logarithm.
                    double linear = clip.Volume;
                    if (linear <= 0.001)
                    {
                        AudioVolumeText.Text = "0% (-∞ dB)";
                    }
                    else
                    {
                        // For example, 50 gives 20·log10(0.5) ≈ -6.0 dB, shown as "50% (-6.0 dB)".
                        // 200 shows "+6.0 dB" and 100 shows "0.0 dB". The percentage is truncated,
                        // so 49.9 shows 49%.
                        double db = 20.0 * Math.Log10(linear / 100.0);
                        AudioVolumeText.Text = $"{(int)linear}% ({db:+0.0;-0.0;0.0} dB)";
                    }
                }

                if (ChkClipMute != null)
                {
                    ChkClipMute.IsChecked = clip.IsMuted;
                }

                if (AudioPanSlider != null)
                {
                    AudioPanSlider.Value = clip.AudioPan;
                }

                if (AudioPanText != null)
                {
                    // Pan is truncated toward zero before it is labelled. -25.7 becomes "L 25%",
                    // 40.2 becomes "R 40%", and anything strictly between -1 and 1 reads "Center".
                    int panInt = (int)clip.AudioPan;
                    AudioPanText.Text = panInt == 0 ? "Center" : (panInt > 0 ? $"R {panInt}%" : $"L {Math.Abs(panInt)}%");
                }

                // The audio speed slider and the visual speed slider further down both read the
                // same clip Speed value.
                if (AudioSpeedSlider != null)
                {
                    AudioSpeedSlider.Value = clip.Speed;
                }

                if (AudioSpeedText != null)
                {
                    AudioSpeedText.Text = $"{clip.Speed:F1}x";
                }

                if (AudioFadeInSlider != null)
                {
                    // Fade length is capped at half the clip duration or 10 seconds, whichever is
                    // smaller. A 6-second clip allows 3.0 and a 30-second clip allows 10.0.
                    // Maximum is set before Value, so WPF coerces the value against the new range.
                    // A stored fade above the cap leaves the slider at the cap, while the label
                    // prints the stored number.
                    AudioFadeInSlider.Maximum = Math.Min(10.0, clip.DurationSeconds / 2.0);
                    AudioFadeInSlider.Value = clip.FadeInDuration;
                }

                if (AudioFadeInText != null)
                {
                    AudioFadeInText.Text = $"{clip.FadeInDuration:F1}s";
                }

                if (AudioFadeOutSlider != null)
                {
                    // Fade out gets the same cap as fade in, applied on its own.
                    AudioFadeOutSlider.Maximum = Math.Min(10.0, clip.DurationSeconds / 2.0);
                    AudioFadeOutSlider.Value = clip.FadeOutDuration;
                }

                if (AudioFadeOutText != null)
                {
                    AudioFadeOutText.Text = $"{clip.FadeOutDuration:F1}s";
                }

                if (ChkClipEqEnable != null)
                {
                    ChkClipEqEnable.IsChecked = clip.EqEnabled;
                }

                if (SliderClipEqLow != null)
                {
                    SliderClipEqLow.Value = clip.EqLow;
                }

                if (TxtClipEqLow != null)
                {
                    // The label adds a plus sign for zero and positive gains and truncates toward
                    // zero. 3.7 reads "+3 dB" and -4.6 reads "-4 dB". -0.5 reads "0 dB", because
                    // the sign test uses the raw value while the number is truncated.
                    TxtClipEqLow.Text = $"{(clip.EqLow >= 0 ? "+" : "")}{(int)clip.EqLow} dB";
                }

                if (SliderClipEqMid != null)
                {
                    SliderClipEqMid.Value = clip.EqMid;
                }

                if (TxtClipEqMid != null)
                {
                    TxtClipEqMid.Text = $"{(clip.EqMid >= 0 ? "+" : "")}{(int)clip.EqMid} dB";
                }

                if (SliderClipEqHigh != null)
                {
                    SliderClipEqHigh.Value = clip.EqHigh;
                }

                if (TxtClipEqHigh != null)
                {
                    TxtClipEqHigh.Text = $"{(clip.EqHigh >= 0 ? "+" : "")}{(int)clip.EqHigh} dB";
                }

                if (SliderClipDenoise != null)
                {
                    // Zero or negative reduction is shown as off: the slider sits at 0 and the
                    // label reads "Off". A value of 6.8 shows "-6 dB".
                    SliderClipDenoise.Value = clip.NoiseReductionDb > 0 ? clip.NoiseReductionDb : 0;
                }

                if (TxtClipDenoise != null)
                {
                    TxtClipDenoise.Text = clip.NoiseReductionDb > 0 ? $"-{(int)clip.NoiseReductionDb} dB" : "Off";
                }

                if (SliderClipCompressor != null)
                {
                    // While enabled, the compressor slider shows threshold depth as a percentage
                    // of 40 dB, held between 10 and 100. A threshold of -20 gives 50%, -2 gives 5
                    // clamped to 10, and -60 gives 150 clamped to 100. When disabled it reads 0
                    // and "Off", whatever the threshold.
                    double normalized = clip.CompEnabled ? Math.Clamp((-clip.CompThreshold / 40.0) * 100.0, 10.0, 100.0) : 0;
                    SliderClipCompressor.Value = normalized;
                    if (TxtClipCompressor != null)
                    {
                        TxtClipCompressor.Text = clip.CompEnabled ? $"{(int)normalized}%" : "Off";
                    }
                }

                if (SliderClipReverb != null)
                {
                    // Reverb likewise shows 0 and "Off" when disabled, whatever mix is stored.
                    SliderClipReverb.Value = clip.ReverbEnabled ? clip.ReverbMix : 0.0;
                    if (TxtClipReverb != null)
                    {
                        TxtClipReverb.Text = clip.ReverbEnabled ? $"{(int)clip.ReverbMix}%" : "Off";
                    }
                }

                // The transform and grading sliders take the clip values directly. The labels
                // below truncate them to whole numbers, except exposure and speed, which are
                // rounded to one decimal.
                if (ScaleSlider != null)
                {
                    ScaleSlider.Value = clip.Scale;
                }

                if (RotationSlider != null)
                {
                    RotationSlider.Value = clip.Rotation;
                }

                if (OpacitySlider != null)
                {
                    OpacitySlider.Value = clip.Opacity;
                }

                if (SpeedSlider != null)
                {
                    SpeedSlider.Value = clip.Speed;
                }

                if (TempSlider != null)
                {
                    TempSlider.Value = clip.Temp;
                }

                if (TintSlider != null)
                {
                    TintSlider.Value = clip.Tint;
                }

                if (ExposureSlider != null)
                {
                    ExposureSlider.Value = clip.Exposure;
                }

                if (ContrastSlider != null)
                {
                    ContrastSlider.Value = clip.Contrast;
                }

                if (SaturationSlider != null)
                {
                    SaturationSlider.Value = clip.Saturation;
                }

                if (VignetteSlider != null)
                {
                    VignetteSlider.Value = clip.Vignette;
                }

                if (HighlightsSlider != null)
                {
                    HighlightsSlider.Value = clip.Highlights;
                }

                if (ShadowsSlider != null)
                {
                    ShadowsSlider.Value = clip.Shadows;
                }

                if (WhitesSlider != null)
                {
                    WhitesSlider.Value = clip.Whites;
                }

                if (BlacksSlider != null)
                {
                    BlacksSlider.Value = clip.Blacks;
                }

                if (BrillianceSlider != null)
                {
                    BrillianceSlider.Value = clip.Brilliance;
                }

                if (SharpenSlider != null)
                {
                    SharpenSlider.Value = clip.Sharpen;
                }

                if (ClaritySlider != null)
                {
                    ClaritySlider.Value = clip.Clarity;
                }

                if (ParticlesSlider != null)
                {
                    ParticlesSlider.Value = clip.Particles;
                }

                if (FadeSlider != null)
                {
                    FadeSlider.Value = clip.Fade;
                }

                if (ScaleText != null)
                {
                    ScaleText.Text = $"{(int)clip.Scale}";
                }

                if (RotationText != null)
                {
                    RotationText.Text = $"{(int)clip.Rotation}°";
                }

                if (OpacityText != null)
                {
                    OpacityText.Text = $"{(int)clip.Opacity}%";
                }

                if (SpeedText != null)
                {
                    SpeedText.Text = $"{clip.Speed:F1}x";
                }

                if (TempText != null)
                {
                    TempText.Text = $"{(int)clip.Temp}";
                }

                if (TintText != null)
                {
                    TintText.Text = $"{(int)clip.Tint}";
                }

                if (ExposureText != null)
                {
                    ExposureText.Text = $"{clip.Exposure:F1}";
                }

                if (ContrastText != null)
                {
                    ContrastText.Text = $"{(int)clip.Contrast}";
                }

                if (SaturationText != null)
                {
                    SaturationText.Text = $"{(int)clip.Saturation}";
                }

                if (VignetteText != null)
                {
                    VignetteText.Text = $"{(int)clip.Vignette}";
                }

                if (HighlightsText != null)
                {
                    HighlightsText.Text = $"{(int)clip.Highlights}";
                }

                if (ShadowsText != null)
                {
                    ShadowsText.Text = $"{(int)clip.Shadows}";
                }

                if (WhitesText != null)
                {
                    WhitesText.Text = $"{(int)clip.Whites}";
                }

                if (BlacksText != null)
                {
                    BlacksText.Text = $"{(int)clip.Blacks}";
                }

                if (BrillianceText != null)
                {
                    BrillianceText.Text = $"{(int)clip.Brilliance}";
                }

                if (SharpenText != null)
                {
                    SharpenText.Text = $"{(int)clip.Sharpen}";
                }

                if (ClarityText != null)
                {
                    ClarityText.Text = $"{(int)clip.Clarity}";
                }

                if (ParticlesText != null)
                {
                    ParticlesText.Text = $"{(int)clip.Particles}";
                }

                if (FadeText != null)
                {
                    FadeText.Text = $"{(int)clip.Fade}";
                }

                // Match active preset
                FilterPresetItem? matchedPreset = null;
                // Finds the first preset in list order whose grading values all lie within
                // tolerance of the clip's. Temp, tint, contrast, saturation and vignette must be
                // under 2.0 apart, and exposure under 0.1. Presets whose name contains "Neutral"
                // or "Original" are never matched. With a null or empty list, the stored preset is
                // left unchanged.
                if (_allFilterPresets != null && _allFilterPresets.Count > 0)
                {
                    foreach (FilterPresetItem p in _allFilterPresets)
                    {
                        // As an example, clip temp 10 against preset temp 11.5 differ by 1.5 and
                        // pass. Exposure 0.5 against 0.62 differ by 0.12, so that preset fails.
                        if (!p.Name.Contains("Neutral") && !p.Name.Contains("Original") &&
                            Math.Abs(clip.Temp - p.Temp) < 2.0 &&
                            Math.Abs(clip.Tint - p.Tint) < 2.0 &&
                            Math.Abs(clip.Exposure - p.Exposure) < 0.1 &&
                            Math.Abs(clip.Contrast - p.Contrast) < 2.0 &&
                            Math.Abs(clip.Saturation - p.Saturation) < 2.0 &&
                            Math.Abs(clip.Vignette - p.Vignette) < 2.0)
                        {
                            matchedPreset = p;
                            break;
                        }
                    }

                    _selectedFilterPreset = matchedPreset;

                    // Marks the match and clears every other item. With no match, all items are
                    // cleared and the stored preset becomes null.
                    foreach (FilterPresetItem p in _allFilterPresets)
                    {
                        p.IsSelected = (p == matchedPreset);
                    }
                }

                // Intensity is not read from the clip; it resets to 100 on each load.
                if (FilterIntensitySlider != null)
                {
                    FilterIntensitySlider.Value = 100;
                    if (TxtFilterIntensity != null)
                    {
                        TxtFilterIntensity.Text = "100%";
                    }
                }
                if (HslEnabledCheck != null)
                {
                    HslEnabledCheck.IsChecked = clip.HslEnabled;
                }
                // The HSL circle highlight and the per-color controls are filled by helpers that
                // receive the clip's selected index and the clip itself.
                HighlightHslCircle(clip.HslSelectedIndex);
                LoadSelectedHslColorProperties(clip);

                // Curves properties
                if (CurvesAllCheck != null)
                {
                    CurvesAllCheck.IsChecked = clip.CurvesAllEnabled;
                }

                if (CurvesLumaCheck != null)
                {
                    CurvesLumaCheck.IsChecked = clip.CurvesLumaEnabled;
                }

                if (CurvesRedCheck != null)
                {
                    CurvesRedCheck.IsChecked = clip.CurvesRedEnabled;
                }

                // Curve drawing is handed the clip after the three enable boxes have been set.
                UpdateCurvesVisuals(clip);
                
                // Color Wheels properties
                if (WheelModeCombo != null)
                {
                    _isUpdatingUI = true;
                    // Only the exact string "Log" selects index 1. Null or any other mode falls
                    // back to index 0.
                    WheelModeCombo.SelectedIndex = (clip.WheelMode != null && clip.WheelMode == "Log") ? 1 : 0;
                }

                if (WheelIntensitySlider != null)
                {
                    WheelIntensitySlider.Value = clip.WheelIntensity;
                }

                if (WheelIntensityText != null)
                {
                    WheelIntensityText.Text = $"{(int)clip.WheelIntensity}";
                }

                if (WheelShadowsLumaSlider != null)
                {
                    WheelShadowsLumaSlider.Value = clip.WheelShadowsLuma;
                }

                if (WheelMidLumaSlider != null)
                {
                    WheelMidLumaSlider.Value = clip.WheelMidLuma;
                }

                if (WheelTintLumaSlider != null)
                {
                    WheelTintLumaSlider.Value = clip.WheelTintLuma;
                }

                if (WheelOffsetLumaSlider != null)
                {
                    WheelOffsetLumaSlider.Value = clip.WheelOffsetLuma;
                }

                // The wheel thumbs and wheel labels are placed from the clip by these two helpers,
                // after the luma sliders are set.
                UpdateWheelThumbs(clip);
                UpdateWheelTexts(clip);

                if (TextContentBox != null)
                {
                    // The text content box shows the clip's Name, the same value as the header
                    // label.
                    TextContentBox.Text = clip.Name;
                }

                if (CboFontFamily != null)
                {
                    bool foundMatch = false;
                    // Matches the stored family against item captions while ignoring case, so
                    // "serif" selects an item captioned "Serif".
                    foreach (ComboBoxItem cbi in CboFontFamily.Items)
                    {
                        if (cbi.Content != null && string.Equals(cbi.Content.ToString(), clip.TextFontFamily, StringComparison.OrdinalIgnoreCase))
                        {
                            CboFontFamily.SelectedItem = cbi;
                            foundMatch = true;
                            break;
                        }
                    }

                    // An unknown family is added as a new item and selected, so a later load finds
                    // it in the loop above instead of adding it again. An empty family or "System"
                    // is never added and leaves the previous selection in place.
                    if (!foundMatch && !string.IsNullOrEmpty(clip.TextFontFamily) && clip.TextFontFamily != "System")
                    {
                        var cbi = new ComboBoxItem { Content = clip.TextFontFamily };
                        CboFontFamily.Items.Add(cbi);
                        CboFontFamily.SelectedItem = cbi;
                    }
                }

                if (TextFontSizeSlider != null)
                {
                    TextFontSizeSlider.Value = clip.TextFontSize;
                }

                if (TextFontSizeText != null)
                {
                    TextFontSizeText.Text = $"{(int)clip.TextFontSize}";
                }

                if (BtnBold != null)
                {
                    BtnBold.IsChecked = clip.TextBold;
                }

                if (BtnUnderline != null)
                {
                    BtnUnderline.IsChecked = clip.TextUnderline;
                }

                if (BtnItalic != null)
                {
                    BtnItalic.IsChecked = clip.TextItalic;
                }

                if (BtnCaseUpper != null)
                {
                    // The case buttons compare the exact, case-sensitive codes "TT", "tt" and
                    // "Tt". Any other value, null included, leaves all three unchecked.
                    BtnCaseUpper.IsChecked = (clip.TextCase == "TT");
                }

                if (BtnCaseLower != null)
                {
                    BtnCaseLower.IsChecked = (clip.TextCase == "tt");
                }

                if (BtnCaseTitle != null)
                {
                    BtnCaseTitle.IsChecked = (clip.TextCase == "Tt");
                }

                if (CboTextColor != null)
                {
                    // Colors are looked up by exact key. With no match, FirstOrDefault returns the
                    // element type's default, which becomes the selection.
                    CboTextColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == clip.TextColor);
                }

                if (TxtCharSpacing != null)
                {
                    TxtCharSpacing.Text = $"{(int)clip.TextCharSpacing}";
                }

                if (TxtLineSpacing != null)
                {
                    TxtLineSpacing.Text = $"{(int)clip.TextLineSpacing}";
                }

                if (BtnAlignLeft != null)
                {
                    // Each alignment button is checked only on an exact name, so an unknown value
                    // unchecks the whole group. Vertical centering uses "VCenter", not "Center".
                    BtnAlignLeft.IsChecked = (clip.TextAlignment == "Left");
                }

                if (BtnAlignCenter != null)
                {
                    BtnAlignCenter.IsChecked = (clip.TextAlignment == "Center");
                }

                if (BtnAlignRight != null)
                {
                    BtnAlignRight.IsChecked = (clip.TextAlignment == "Right");
                }

                if (BtnAlignTop != null)
                {
                    BtnAlignTop.IsChecked = (clip.TextVerticalAlignment == "Top");
                }

                if (BtnAlignVCenter != null)
                {
                    BtnAlignVCenter.IsChecked = (clip.TextVerticalAlignment == "VCenter");
                }

                if (BtnAlignBottom != null)
                {
                    BtnAlignBottom.IsChecked = (clip.TextVerticalAlignment == "Bottom");
                }

                if (TextScaleSlider != null)
                {
                    // The text scale controls read the same clip Scale as the visual scale slider
                    // above.
                    TextScaleSlider.Value = clip.Scale;
                }

                if (TextScaleText != null)
                {
                    TextScaleText.Text = $"{(int)clip.Scale}%";
                }

                if (ChkUniformScale != null)
                {
                    ChkUniformScale.IsChecked = clip.UniformScale;
                }

                if (TxtTextPosX != null)
                {
                    TxtTextPosX.Text = $"{(int)clip.TextPositionX}";
                }

                if (TxtTextPosY != null)
                {
                    TxtTextPosY.Text = $"{(int)clip.TextPositionY}";
                }

                if (TextRotationSlider != null)
                {
                    TextRotationSlider.Value = clip.TextRotation;
                }

                if (TextRotationText != null)
                {
                    // Text rotation is shown with two decimals, unlike the whole-degree visual
                    // rotation label.
                    TextRotationText.Text = $"{clip.TextRotation:F2}°";
                }

                if (ChkBlend != null)
                {
                    ChkBlend.IsChecked = clip.TextBlend;
                }

                if (TextOpacitySlider != null)
                {
                    TextOpacitySlider.Value = clip.TextOpacity;
                }

                if (TextOpacityText != null)
                {
                    TextOpacityText.Text = $"{(int)clip.TextOpacity}%";
                }

                if (ChkStroke != null)
                {
                    ChkStroke.IsChecked = clip.TextStroke;
                }

                if (CboStrokeColor != null)
                {
                    CboStrokeColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == clip.TextStrokeColor);
                }

                if (TextStrokeThicknessSlider != null)
                {
                    TextStrokeThicknessSlider.Value = clip.TextStrokeThickness;
                }

                if (TextStrokeThicknessText != null)
                {
                    TextStrokeThicknessText.Text = $"{(int)clip.TextStrokeThickness}";
                }

                if (ChkBackground != null)
                {
                    ChkBackground.IsChecked = clip.TextBackground;
                }

                if (CboBackgroundColor != null)
                {
                    CboBackgroundColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == clip.TextBackgroundColor);
                }

                if (TextBackgroundOpacitySlider != null)
                {
                    TextBackgroundOpacitySlider.Value = clip.TextBackgroundOpacity;
                }

                if (TextBackgroundOpacityText != null)
                {
                    TextBackgroundOpacityText.Text = $"{(int)clip.TextBackgroundOpacity}%";
                }

                if (ChkGlow != null)
                {
                    ChkGlow.IsChecked = clip.TextGlow;
                }

                if (CboGlowColor != null)
                {
                    CboGlowColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == clip.TextGlowColor);
                }

                if (TextGlowRadiusSlider != null)
                {
                    TextGlowRadiusSlider.Value = clip.TextGlowRadius;
                }

                if (TextGlowRadiusText != null)
                {
                    TextGlowRadiusText.Text = $"{(int)clip.TextGlowRadius}";
                }

                if (ChkShadow != null)
                {
                    ChkShadow.IsChecked = clip.TextShadow;
                }

                if (CboShadowColor != null)
                {
                    CboShadowColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == clip.TextShadowColor);
                }

                if (TextShadowBlurSlider != null)
                {
                    TextShadowBlurSlider.Value = clip.TextShadowBlur;
                }

                if (TextShadowBlurText != null)
                {
                    TextShadowBlurText.Text = $"{(int)clip.TextShadowBlur}";
                }

                if (TextShadowDepthSlider != null)
                {
                    TextShadowDepthSlider.Value = clip.TextShadowDepth;
                }

                if (TextShadowDepthText != null)
                {
                    TextShadowDepthText.Text = $"{(int)clip.TextShadowDepth}";
                }

                if (TextShadowDirectionSlider != null)
                {
                    TextShadowDirectionSlider.Value = clip.TextShadowDirection;
                }

                if (TextShadowDirectionText != null)
                {
                    TextShadowDirectionText.Text = $"{(int)clip.TextShadowDirection}°";
                }

                if (ChkCurve != null)
                {
                    ChkCurve.IsChecked = clip.TextCurve;
                }

                if (TextCurveAmountSlider != null)
                {
                    TextCurveAmountSlider.Value = clip.TextCurveAmount;
                }

                if (!string.IsNullOrEmpty(clip.TextPresetStyle) && TxtActivePresetName != null)
                {
                    // Style tags are compared while ignoring case. An unknown tag, or no tag at
                    // all, shows the fixed default caption.
                    var matchedTextPreset = _allTextPresets.FirstOrDefault(x => x.Tag.Equals(clip.TextPresetStyle, StringComparison.OrdinalIgnoreCase));
                    TxtActivePresetName.Text = matchedTextPreset != null ? matchedTextPreset.Name : "32 Pro Styles";
                }
                else if (TxtActivePresetName != null)
                {
                    TxtActivePresetName.Text = "32 Pro Styles";
                }

                if (TextCurveAmountText != null)
                {
                    TextCurveAmountText.Text = $"{(int)clip.TextCurveAmount}";
                }

                // Text animation controls are filled last inside the guarded block, so an earlier
                // exception skips them.
                UpdateActiveTextAnimControlsUI(clip);
            }
            catch (Exception)
            {
                // Safety catch
            }
            finally
            {
                // Runs after both success and failure, so the flag never stays raised and the
                // helpers below always see it down.
                _isUpdatingUI = false;
            }

            // These refresh helpers sit outside the try, so they still run after a swallowed
            // exception, even if some controls still show values from the previous clip.
            UpdateAudioMixerUI();
            UpdateAudioEffectsUI();
            UpdateAudioPluginUI();
            // The badge is always refreshed, but the active effects list is rebuilt only while its
            // tab is checked.
            UpdateActiveFXTabBadge();
            if (TabActiveFX != null && TabActiveFX.IsChecked == true)
            {
                UpdateActiveFXListUI();
            }
            UpdateActiveTransitionControlsUI();
            RefreshTransitionCards();
            RefreshPanelVisibilities();
            // Keyframe buttons are cached last, after the panel visibility refresh has run.
            CacheKeyframeButtons();
        }
    }
}
