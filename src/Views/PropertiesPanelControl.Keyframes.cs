/*
 * Keeps the properties panel's sliders and value labels in step with a clip whose keyframed values
 * change as the playhead moves, and sends keyframe button clicks to the timeline control.
 * OnPlayheadMoved first calls RefreshKeyframedControlValues to copy the clip's current values into
 * the controls. It then redraws each keyframe button collected earlier by CacheKeyframeButtons
 * through UpdateButtonKeyframeVisualState. The three click handlers turn a button's Tag into a
 * property name, adding the selected HSL slot index for HSL tags, and find the timeline through
 * the enclosing VideoEditorView. The HSL helpers pick one of eight hue/saturation/brightness slots
 * using HslSelectedIndex.
 */
using Microsoft.Win32;
using PeltaTix.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        #region Helpers: Update Control Values for Animation

        /// <summary>
        /// Copies every keyframe-driven value of _loadedClip into its slider and label. Each pair
        /// is written only when the slider differs from the clip value, and its label is rewritten
        /// only in that same branch. So a label changed elsewhere while its slider already matches
        /// keeps its text. A control that is null is skipped without error.
        /// </summary>
        public void RefreshKeyframedControlValues()
        {
            // Clips with no keyframes return here with nothing refreshed, so static values must be
            // pushed to the controls by other code.
            if (_loadedClip == null || _loadedClip.Keyframes == null || _loadedClip.Keyframes.Count == 0) return;

            // The flag stays raised for every slider and label write below and is lowered in the
            // finally block, so an exception partway through cannot leave it set.
            _isUpdatingUI = true;
            try
            {
                // Audio
                if (AudioVolumeSlider != null && AudioVolumeSlider.Value != _loadedClip.Volume)
                {
                    // Volume is compared exactly and shown truncated to an integer, so 72.9
                    // displays as "72%".
                    AudioVolumeSlider.Value = _loadedClip.Volume;
                    if (AudioVolumeText != null) AudioVolumeText.Text = $"{(int)_loadedClip.Volume}%";
                }
                if (AudioPanSlider != null && AudioPanSlider.Value != _loadedClip.AudioPan)
                {
                    AudioPanSlider.Value = _loadedClip.AudioPan;
                    if (AudioPanText != null)
                    {
                        int pan = (int)_loadedClip.AudioPan;
                        // The cast truncates toward zero, so -25.4 gives "L 25%", 40 gives "R
                        // 40%", and -0.7 becomes 0 and shows "Center".
                        AudioPanText.Text = pan == 0 ? "Center" : (pan < 0 ? $"L {Math.Abs(pan)}%" : $"R {pan}%");
                    }
                }
                if (AudioSpeedSlider != null && Math.Abs(AudioSpeedSlider.Value - _loadedClip.Speed) > 0.01)
                {
                    // Speed uses a 0.01 tolerance rather than exact equality, so a clip speed of
                    // 1.005 leaves a slider at 1.0 untouched. When it is written, the label shows
                    // one decimal, such as "1.5x".
                    AudioSpeedSlider.Value = _loadedClip.Speed;
                    if (AudioSpeedText != null) AudioSpeedText.Text = $"{_loadedClip.Speed:F1}x";
                }
                // Fades use a looser 0.05-second tolerance, so interpolated changes smaller than
                // that do not move the slider or relabel it.
                if (AudioFadeInSlider != null && Math.Abs(AudioFadeInSlider.Value - _loadedClip.FadeInDuration) > 0.05)
                {
                    AudioFadeInSlider.Value = _loadedClip.FadeInDuration;
                    if (AudioFadeInText != null) AudioFadeInText.Text = $"{_loadedClip.FadeInDuration:F1}s";
                }
                if (AudioFadeOutSlider != null && Math.Abs(AudioFadeOutSlider.Value - _loadedClip.FadeOutDuration) > 0.05)
                {
                    AudioFadeOutSlider.Value = _loadedClip.FadeOutDuration;
                    if (AudioFadeOutText != null) AudioFadeOutText.Text = $"{_loadedClip.FadeOutDuration:F1}s";
                }

                // Audio EQ
                if (SliderClipEqLow != null && Math.Abs(SliderClipEqLow.Value - _loadedClip.EqLow) > 0.1)
                {
                    // EQ bands use a 0.1 dB tolerance, and the label truncates, so -3.8 shows "-3
                    // dB".
                    SliderClipEqLow.Value = _loadedClip.EqLow;
                    if (TxtClipEqLow != null) TxtClipEqLow.Text = $"{(int)_loadedClip.EqLow} dB";
                }
                if (SliderClipEqMid != null && Math.Abs(SliderClipEqMid.Value - _loadedClip.EqMid) > 0.1)
                {
                    SliderClipEqMid.Value = _loadedClip.EqMid;
                    if (TxtClipEqMid != null) TxtClipEqMid.Text = $"{(int)_loadedClip.EqMid} dB";
                }
                if (SliderClipEqHigh != null && Math.Abs(SliderClipEqHigh.Value - _loadedClip.EqHigh) > 0.1)
                {
                    SliderClipEqHigh.Value = _loadedClip.EqHigh;
                    if (TxtClipEqHigh != null) TxtClipEqHigh.Text = $"{(int)_loadedClip.EqHigh} dB";
                }

                // Audio Effects
                if (SliderClipDenoise != null && Math.Abs(SliderClipDenoise.Value - _loadedClip.NoiseReductionDb) > 0.1)
                {
                    SliderClipDenoise.Value = _loadedClip.NoiseReductionDb;
                    // A positive reduction is labelled as a negative gain, so 12.6 shows "-12 dB",
                    // while zero or below shows "Off".
                    if (TxtClipDenoise != null) TxtClipDenoise.Text = _loadedClip.NoiseReductionDb > 0 ? $"-{(int)_loadedClip.NoiseReductionDb} dB" : "Off";
                }
                if (SliderClipCompressor != null)
                {
                    // The compressor slider is a derived 0–100 strength, not a stored property.
                    // When the threshold is more than 0.1 from zero, strength = (ratio − 1) / 6 ×
                    // 100, so a ratio of 4 gives 50 and a ratio of 7 gives 100. A threshold near
                    // zero forces 0, labelled "Off".
                    double compStrength = Math.Abs(_loadedClip.CompThreshold) > 0.1 ? ((_loadedClip.CompRatio - 1.0) / 6.0) * 100.0 : 0;
                    // The derived strength is rewritten only when it is more than one point away
                    // from the slider, which absorbs rounding in the formula above.
                    if (Math.Abs(SliderClipCompressor.Value - compStrength) > 1.0)
                    {
                        SliderClipCompressor.Value = compStrength;
                        if (TxtClipCompressor != null) TxtClipCompressor.Text = compStrength > 0 ? $"{(int)compStrength}%" : "Off";
                    }
                }
                // Reverb mix uses a half-point tolerance; 0 or below is labelled "Off".
                if (SliderClipReverb != null && Math.Abs(SliderClipReverb.Value - _loadedClip.ReverbMix) > 0.5)
                {
                    SliderClipReverb.Value = _loadedClip.ReverbMix;
                    if (TxtClipReverb != null) TxtClipReverb.Text = _loadedClip.ReverbMix > 0 ? $"{(int)_loadedClip.ReverbMix}%" : "Off";
                }
                // PitchShiftSemi drives two separate sliders, here and in the plugin block below,
                // and each is checked on its own so both end up showing the same value.
                if (SliderPitchShift != null && Math.Abs(SliderPitchShift.Value - _loadedClip.PitchShiftSemi) > 0.1)
                {
                    SliderPitchShift.Value = _loadedClip.PitchShiftSemi;
                    if (TxtPitchShift != null) TxtPitchShift.Text = $"{(int)_loadedClip.PitchShiftSemi} st";
                }
                // The plugin pitch slider mirrors the same clip property as SliderPitchShift, with
                // the same 0.1 tolerance and truncated "st" label.
                if (SliderPluginPitchSemi != null && Math.Abs(SliderPluginPitchSemi.Value - _loadedClip.PitchShiftSemi) > 0.1)
                {
                    SliderPluginPitchSemi.Value = _loadedClip.PitchShiftSemi;
                    if (TxtPluginPitchSemi != null) TxtPluginPitchSemi.Text = $"{(int)_loadedClip.PitchShiftSemi} st";
                }

                // Transform
                if (ScaleSlider != null && ScaleSlider.Value != _loadedClip.Scale)
                {
                    // The transform, color, effect and text sliders from here on use exact
                    // inequality, so any interpolated difference, however small, causes a write.
                    ScaleSlider.Value = _loadedClip.Scale;
                    if (ScaleText != null) ScaleText.Text = $"{(int)_loadedClip.Scale}";
                }
                if (RotationSlider != null && RotationSlider.Value != _loadedClip.Rotation)
                {
                    RotationSlider.Value = _loadedClip.Rotation;
                    if (RotationText != null) RotationText.Text = $"{(int)_loadedClip.Rotation}°";
                }
                if (OpacitySlider != null && OpacitySlider.Value != _loadedClip.Opacity)
                {
                    OpacitySlider.Value = _loadedClip.Opacity;
                    if (OpacityText != null) OpacityText.Text = $"{(int)_loadedClip.Opacity}%";
                }

                // Color
                if (TempSlider != null && TempSlider.Value != _loadedClip.Temp)
                {
                    TempSlider.Value = _loadedClip.Temp;
                    if (TempText != null) TempText.Text = $"{(int)_loadedClip.Temp}";
                }
                if (TintSlider != null && TintSlider.Value != _loadedClip.Tint)
                {
                    TintSlider.Value = _loadedClip.Tint;
                    if (TintText != null) TintText.Text = $"{(int)_loadedClip.Tint}";
                }
                if (ExposureSlider != null && ExposureSlider.Value != _loadedClip.Exposure)
                {
                    ExposureSlider.Value = _loadedClip.Exposure;
                    // Exposure is the only color value labelled with one decimal; the others are
                    // truncated to integers.
                    if (ExposureText != null) ExposureText.Text = $"{_loadedClip.Exposure:F1}";
                }
                if (ContrastSlider != null && ContrastSlider.Value != _loadedClip.Contrast)
                {
                    ContrastSlider.Value = _loadedClip.Contrast;
                    if (ContrastText != null) ContrastText.Text = $"{(int)_loadedClip.Contrast}";
                }
                if (SaturationSlider != null && SaturationSlider.Value != _loadedClip.Saturation)
                {
                    SaturationSlider.Value = _loadedClip.Saturation;
                    if (SaturationText != null) SaturationText.Text = $"{(int)_loadedClip.Saturation}";
                }
                if (VignetteSlider != null && VignetteSlider.Value != _loadedClip.Vignette)
                {
                    VignetteSlider.Value = _loadedClip.Vignette;
                    if (VignetteText != null) VignetteText.Text = $"{(int)_loadedClip.Vignette}";
                }

                // Highlights, Shadows, Whites, Blacks
                if (HighlightsSlider != null && HighlightsSlider.Value != _loadedClip.Highlights)
                {
                    HighlightsSlider.Value = _loadedClip.Highlights;
                    if (HighlightsText != null) HighlightsText.Text = $"{(int)_loadedClip.Highlights}";
                }
                if (ShadowsSlider != null && ShadowsSlider.Value != _loadedClip.Shadows)
                {
                    ShadowsSlider.Value = _loadedClip.Shadows;
                    if (ShadowsText != null) ShadowsText.Text = $"{(int)_loadedClip.Shadows}";
                }
                if (WhitesSlider != null && WhitesSlider.Value != _loadedClip.Whites)
                {
                    WhitesSlider.Value = _loadedClip.Whites;
                    if (WhitesText != null) WhitesText.Text = $"{(int)_loadedClip.Whites}";
                }
                if (BlacksSlider != null && BlacksSlider.Value != _loadedClip.Blacks)
                {
                    BlacksSlider.Value = _loadedClip.Blacks;
                    if (BlacksText != null) BlacksText.Text = $"{(int)_loadedClip.Blacks}";
                }

                // Brilliance, Sharpen, Clarity
                if (BrillianceSlider != null && BrillianceSlider.Value != _loadedClip.Brilliance)
                {
                    BrillianceSlider.Value = _loadedClip.Brilliance;
                    if (BrillianceText != null) BrillianceText.Text = $"{(int)_loadedClip.Brilliance}";
                }
                if (SharpenSlider != null && SharpenSlider.Value != _loadedClip.Sharpen)
                {
                    SharpenSlider.Value = _loadedClip.Sharpen;
                    if (SharpenText != null) SharpenText.Text = $"{(int)_loadedClip.Sharpen}";
                }
                if (ClaritySlider != null && ClaritySlider.Value != _loadedClip.Clarity)
                {
                    ClaritySlider.Value = _loadedClip.Clarity;
                    if (ClarityText != null) ClarityText.Text = $"{(int)_loadedClip.Clarity}";
                }

                // Effects
                if (ParticlesSlider != null && ParticlesSlider.Value != _loadedClip.Particles)
                {
                    ParticlesSlider.Value = _loadedClip.Particles;
                    if (ParticlesText != null) ParticlesText.Text = $"{(int)_loadedClip.Particles}";
                }
                if (FadeSlider != null && FadeSlider.Value != _loadedClip.Fade)
                {
                    FadeSlider.Value = _loadedClip.Fade;
                    if (FadeText != null) FadeText.Text = $"{(int)_loadedClip.Fade}";
                }
                if (WheelIntensitySlider != null && WheelIntensitySlider.Value != _loadedClip.WheelIntensity)
                {
                    WheelIntensitySlider.Value = _loadedClip.WheelIntensity;
                    if (WheelIntensityText != null) WheelIntensityText.Text = $"{(int)_loadedClip.WheelIntensity}";
                }

                // Text
                if (TextFontSizeSlider != null && TextFontSizeSlider.Value != _loadedClip.TextFontSize)
                {
                    TextFontSizeSlider.Value = _loadedClip.TextFontSize;
                    if (TextFontSizeText != null) TextFontSizeText.Text = $"{(int)_loadedClip.TextFontSize}";
                }
                // The text scale slider shows the same Scale property as ScaleSlider above, but
                // its label adds a percent sign.
                if (TextScaleSlider != null && TextScaleSlider.Value != _loadedClip.Scale)
                {
                    TextScaleSlider.Value = _loadedClip.Scale;
                    if (TextScaleText != null) TextScaleText.Text = $"{(int)_loadedClip.Scale}%";
                }
                if (TextRotationSlider != null && TextRotationSlider.Value != _loadedClip.TextRotation)
                {
                    TextRotationSlider.Value = _loadedClip.TextRotation;
                    // Text rotation keeps two decimals in its label, unlike the integer rotation
                    // label used in the transform block.
                    if (TextRotationText != null) TextRotationText.Text = $"{_loadedClip.TextRotation:F2}°";
                }
                if (TextOpacitySlider != null && TextOpacitySlider.Value != _loadedClip.TextOpacity)
                {
                    TextOpacitySlider.Value = _loadedClip.TextOpacity;
                    if (TextOpacityText != null) TextOpacityText.Text = $"{(int)_loadedClip.TextOpacity}%";
                }
                if (TextStrokeThicknessSlider != null && TextStrokeThicknessSlider.Value != _loadedClip.TextStrokeThickness)
                {
                    TextStrokeThicknessSlider.Value = _loadedClip.TextStrokeThickness;
                    if (TextStrokeThicknessText != null) TextStrokeThicknessText.Text = $"{(int)_loadedClip.TextStrokeThickness}";
                }
                if (TextBackgroundOpacitySlider != null && TextBackgroundOpacitySlider.Value != _loadedClip.TextBackgroundOpacity)
                {
                    TextBackgroundOpacitySlider.Value = _loadedClip.TextBackgroundOpacity;
                    if (TextBackgroundOpacityText != null) TextBackgroundOpacityText.Text = $"{(int)_loadedClip.TextBackgroundOpacity}%";
                }
                if (TextGlowRadiusSlider != null && TextGlowRadiusSlider.Value != _loadedClip.TextGlowRadius)
                {
                    TextGlowRadiusSlider.Value = _loadedClip.TextGlowRadius;
                    if (TextGlowRadiusText != null) TextGlowRadiusText.Text = $"{(int)_loadedClip.TextGlowRadius}";
                }
                if (TextShadowBlurSlider != null && TextShadowBlurSlider.Value != _loadedClip.TextShadowBlur)
                {
                    TextShadowBlurSlider.Value = _loadedClip.TextShadowBlur;
                    if (TextShadowBlurText != null) TextShadowBlurText.Text = $"{(int)_loadedClip.TextShadowBlur}";
                }
                if (TextShadowDepthSlider != null && TextShadowDepthSlider.Value != _loadedClip.TextShadowDepth)
                {
                    TextShadowDepthSlider.Value = _loadedClip.TextShadowDepth;
                    if (TextShadowDepthText != null) TextShadowDepthText.Text = $"{(int)_loadedClip.TextShadowDepth}";
                }
                if (TextShadowDirectionSlider != null && TextShadowDirectionSlider.Value != _loadedClip.TextShadowDirection)
                {
                    TextShadowDirectionSlider.Value = _loadedClip.TextShadowDirection;
                    if (TextShadowDirectionText != null) TextShadowDirectionText.Text = $"{(int)_loadedClip.TextShadowDirection}°";
                }
                if (TextCurveAmountSlider != null && TextCurveAmountSlider.Value != _loadedClip.TextCurveAmount)
                {
                    TextCurveAmountSlider.Value = _loadedClip.TextCurveAmount;
                    if (TextCurveAmountText != null) TextCurveAmountText.Text = $"{(int)_loadedClip.TextCurveAmount}";
                }

                // The position boxes are compared as truncated integer strings, so 12.9 and 12.2
                // both read "12". A change that stays within the same integer leaves the box
                // untouched.
                if (TxtTextPosX != null && TxtTextPosX.Text != $"{(int)_loadedClip.TextPositionX}") TxtTextPosX.Text = $"{(int)_loadedClip.TextPositionX}";
                if (TxtTextPosY != null && TxtTextPosY.Text != $"{(int)_loadedClip.TextPositionY}") TxtTextPosY.Text = $"{(int)_loadedClip.TextPositionY}";

                // HSL
                int selIdx = _loadedClip.HslSelectedIndex;
                // Only the selected slot's three values are shown. For example, index 2 reads
                // HslHue2, HslSat2 and HslBright2. An index outside 0–7 matches no case, leaves
                // all three at zero, and moves the sliders to 0.
                double h = 0, s = 0, b = 0;
                switch (selIdx)
                {
                    case 0: h = _loadedClip.HslHue0; s = _loadedClip.HslSat0; b = _loadedClip.HslBright0; break;
                    case 1: h = _loadedClip.HslHue1; s = _loadedClip.HslSat1; b = _loadedClip.HslBright1; break;
                    case 2: h = _loadedClip.HslHue2; s = _loadedClip.HslSat2; b = _loadedClip.HslBright2; break;
                    case 3: h = _loadedClip.HslHue3; s = _loadedClip.HslSat3; b = _loadedClip.HslBright3; break;
                    case 4: h = _loadedClip.HslHue4; s = _loadedClip.HslSat4; b = _loadedClip.HslBright4; break;
                    case 5: h = _loadedClip.HslHue5; s = _loadedClip.HslSat5; b = _loadedClip.HslBright5; break;
                    case 6: h = _loadedClip.HslHue6; s = _loadedClip.HslSat6; b = _loadedClip.HslBright6; break;
                    case 7: h = _loadedClip.HslHue7; s = _loadedClip.HslSat7; b = _loadedClip.HslBright7; break;
                }

                // The HSL sliders are shared by all eight slots, so this comparison is against
                // whichever slot the switch above picked.
                if (HslHueSlider != null && HslHueSlider.Value != h)
                {
                    HslHueSlider.Value = h;
                    if (HslHueText != null) HslHueText.Text = $"{(int)h}";
                }
                if (HslSatSlider != null && HslSatSlider.Value != s)
                {
                    HslSatSlider.Value = s;
                    if (HslSatText != null) HslSatText.Text = $"{(int)s}";
                }
                if (HslBrightSlider != null && HslBrightSlider.Value != b)
                {
                    HslBrightSlider.Value = b;
                    if (HslBrightText != null) HslBrightText.Text = $"{(int)b}";
                }
            }
            finally
            {
                // Runs even if a setter throws, so later code never sees the flag stuck at true.
                _isUpdatingUI = false;
            }
        }

        /// <summary>
        /// Refreshes the panel for the clip's values at the new playhead, then redraws every cached
        /// keyframe button. Buttons are still redrawn when the refresh returns early because the
        /// clip has no keyframes.
        /// </summary>
        public void OnPlayheadMoved()
        {
            if (_loadedClip == null) return;
            RefreshKeyframedControlValues();

            // The cache stays null until CacheKeyframeButtons has run, and in that case only the
            // slider refresh happens.
            if (_cachedKeyframeButtons != null)
            {
                for (int i = 0; i < _cachedKeyframeButtons.Count; i++)
                {
                    Button btn = _cachedKeyframeButtons[i];
                    // The raw Tag is passed without an HSL slot index, matching what
                    // KeyframeButton_Click passes for the same button.
                    string actualPropName = btn.Tag as string;
                    if (actualPropName != null)
                    {
                        UpdateButtonKeyframeVisualState(btn, _loadedClip, actualPropName);
                    }
                }
            }
        }

        /// <summary>
        /// A fresh list is created on each call, so rescanning after the layout changes replaces
        /// the old entries rather than adding duplicates.
        /// </summary>
        private void CacheKeyframeButtons()
        {
            _cachedKeyframeButtons = new List<Button>();
            FindKeyframeButtons(this);
        }

        /// <summary>
        /// Depth-first walk of the visual tree below parent that fills _cachedKeyframeButtons in
        /// visit order. The list must already exist, which CacheKeyframeButtons guarantees.
        /// </summary>
        private void FindKeyframeButtons(DependencyObject parent)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // A Button whose Tag is null, empty or not a string is treated like any other
                // element, and its children are still searched.
                if (child is Button btn)
                {
                    string tag = btn.Tag as string;
                    if (!string.IsNullOrEmpty(tag))
                    {
                        string content = btn.Content?.ToString() ?? "";
                        // Only buttons showing the hollow or filled diamond glyph are collected. A
                        // tagged button with other content, such as a previous or next arrow, is
                        // passed over.
                        if (content == "◇" || content == "◆")
                        {
                            _cachedKeyframeButtons.Add(btn);
                        }
                        // Any button with a non-empty string Tag ends the descent here, whether or
                        // not it was collected, so keyframe buttons nested inside it would never
                        // be found.
                        continue; // Tagged buttons are not searched further
                    }
                }
                // Elements that are not tagged buttons are recursed into, so every other branch of
                // the tree is searched.
                FindKeyframeButtons(child);
            }
        }

        #endregion

        #region Keyframe Buttons Event Handlers

        /// <summary>
        /// Toggles a keyframe at the playhead for the property named by the button's Tag. It then
        /// redraws that button and raises ClipPropertyChanged. The redraw and the event happen only
        /// when a timeline control was found.
        /// </summary>
        private void KeyframeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null || !(sender is Button btn)) return;

            string rawTag = btn.Tag as string ?? "";
            if (string.IsNullOrEmpty(rawTag)) return;

            string actualPropName = rawTag;
            // HSL tags are shared by all eight color slots, so the selected index is appended to
            // reach the per-slot property. With slot 3 selected, "HslHue" becomes "HslHue3", the
            // same name RefreshKeyframedControlValues reads.
            if (rawTag == "HslHue" || rawTag == "HslSat" || rawTag == "HslBright")
            {
                actualPropName = rawTag + _loadedClip.HslSelectedIndex.ToString();
            }

            // If the panel is not inside a VideoEditorView, or any link in the chain down to the
            // inner timeline is null, the click does nothing.
            var videoEditorView = FindParent<VideoEditorView>(this);
            var timelineControl = videoEditorView?.TimelineTool?.InnerTimelineControl;
            if (timelineControl != null)
            {
                timelineControl.ToggleKeyframeAtPlayhead(_loadedClip, actualPropName);
                
                // The redraw uses the raw tag, as OnPlayheadMoved does, while the toggle above
                // used the slot-specific name.
                UpdateButtonKeyframeVisualState(btn, _loadedClip, rawTag);
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        /// <summary>
        /// Resolves the property name the same way as KeyframeButton_Click and asks the timeline
        /// for the previous keyframe of that property. Unlike the toggle, it neither redraws the
        /// button nor raises ClipPropertyChanged.
        /// </summary>
        private void PrevKeyframeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null || !(sender is Button btn)) return;

            string rawTag = btn.Tag as string ?? "";
            if (string.IsNullOrEmpty(rawTag)) return;

            string actualPropName = rawTag;
            if (rawTag == "HslHue" || rawTag == "HslSat" || rawTag == "HslBright")
            {
                actualPropName = rawTag + _loadedClip.HslSelectedIndex.ToString();
            }

            var videoEditorView = FindParent<VideoEditorView>(this);
            var timelineControl = videoEditorView?.TimelineTool?.InnerTimelineControl;
            if (timelineControl != null)
            {
                // Passes the slot-specific name, so for HSL tags only keyframes of the selected
                // color slot are considered.
                timelineControl.GotoPrevKeyframe(_loadedClip, actualPropName);
            }
        }

        /// <summary>
        /// Mirror of PrevKeyframeButton_Click for the next keyframe, with the same name resolution
        /// and no event raised.
        /// </summary>
        private void NextKeyframeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null || !(sender is Button btn)) return;

            string rawTag = btn.Tag as string ?? "";
            if (string.IsNullOrEmpty(rawTag)) return;

            string actualPropName = rawTag;
            if (rawTag == "HslHue" || rawTag == "HslSat" || rawTag == "HslBright")
            {
                actualPropName = rawTag + _loadedClip.HslSelectedIndex.ToString();
            }

            var videoEditorView = FindParent<VideoEditorView>(this);
            var timelineControl = videoEditorView?.TimelineTool?.InnerTimelineControl;
            if (timelineControl != null)
            {
                // As with the previous-keyframe call, the outcome is left entirely to the timeline
                // control.
                timelineControl.GotoNextKeyframe(_loadedClip, actualPropName);
            }
        }

        #endregion

        #region HSL Selection & Sliders

        /// <summary>
        /// Gives the circle at index a white 1.5-pixel border and removes the border from the rest.
        /// An index outside 0–7 clears all eight, and a null circle is skipped without affecting
        /// the others.
        /// </summary>
        private void HighlightHslCircle(int index)
        {
            Button[] circles = { HslCircle0, HslCircle1, HslCircle2, HslCircle3, HslCircle4, HslCircle5, HslCircle6, HslCircle7 };
            for (int i = 0; i < circles.Length; i++)
            {
                if (circles[i] != null)
                {
                    if (i == index)
                    {
                        circles[i].BorderBrush = System.Windows.Media.Brushes.White;
                        circles[i].BorderThickness = new Thickness(1.5);
                    }
                    else
                    {
                        circles[i].BorderBrush = System.Windows.Media.Brushes.Transparent;
                        circles[i].BorderThickness = new Thickness(0);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the selected slot's hue, saturation and brightness into the shared HSL sliders and
        /// labels, for example when the user picks a different circle. clip must not be null
        /// because it is read directly. An out-of-range index loads zeros, as in
        /// RefreshKeyframedControlValues.
        /// </summary>
        private void LoadSelectedHslColorProperties(TimelineClip clip)
        {
            // Returns only if a slider is missing. A missing label is handled separately below by
            // skipping just that label.
            if (HslHueSlider == null || HslSatSlider == null || HslBrightSlider == null) return;
            double h = 0, s = 0, b = 0;
            switch (clip.HslSelectedIndex)
            {
                case 0: h = clip.HslHue0; s = clip.HslSat0; b = clip.HslBright0; break;
                case 1: h = clip.HslHue1; s = clip.HslSat1; b = clip.HslBright1; break;
                case 2: h = clip.HslHue2; s = clip.HslSat2; b = clip.HslBright2; break;
                case 3: h = clip.HslHue3; s = clip.HslSat3; b = clip.HslBright3; break;
                case 4: h = clip.HslHue4; s = clip.HslSat4; b = clip.HslBright4; break;
                case 5: h = clip.HslHue5; s = clip.HslSat5; b = clip.HslBright5; break;
                case 6: h = clip.HslHue6; s = clip.HslSat6; b = clip.HslBright6; break;
                case 7: h = clip.HslHue7; s = clip.HslSat7; b = clip.HslBright7; break;
            }
            // Unlike the refresh, these writes are unconditional and do not touch _isUpdatingUI,
            // so the caller decides whether they run with that flag raised.
            HslHueSlider.Value = h;
            HslSatSlider.Value = s;
            HslBrightSlider.Value = b;
            // Labels truncate toward zero, so a saturation of -12.7 shows "-12".
            if (HslHueText != null) HslHueText.Text = $"{(int)h}";
            if (HslSatText != null) HslSatText.Text = $"{(int)s}";
            if (HslBrightText != null) HslBrightText.Text = $"{(int)b}";
        }

        #endregion
    }
}
