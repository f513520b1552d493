/*
 * Applies edits from the clip property controls of the properties panel to the loaded clip. Each
 * slider, checkbox, combo box and button handler writes the new value into _loadedClip, refreshes
 * the matching text label, and where a keyframe name applies passes the value to
 * UpdateKeyframeIfActive. Most handlers then raise ClipPropertyChanged with the clip, and the EQ
 * and dynamics handlers also call ScheduleAudioFxRender. The shared _isUpdatingUI flag guards
 * against re-entry: handlers return early while it is set, and code that sets control values
 * itself raises it first, so a mirrored control's handler does not apply the same change again.
 * Spin buttons and reset buttons only move a slider, so that slider's own ValueChanged handler
 * does the model update.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PeltaTix.Helpers;
using PeltaTix.Models;
using Microsoft.Win32;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Dispatches on which slider raised the event; each branch writes one clip property,
        /// formats its label and picks the keyframe name. ClipPropertyChanged is raised after the
        /// if-chain whatever the sender, even one that matched no branch.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns while controls are being filled from the model, or when no clip is loaded,
            // so programmatic slider updates never write back into the clip.
            if (_isUpdatingUI || _loadedClip == null) return;
            string? activeKeyframeName = null;

            if (sender == ScaleSlider)
            {
                _loadedClip.Scale = e.NewValue;
                // The label truncates toward zero, so 99.9 shows as "99"; the clip keeps the full
                // double.
                if (ScaleText != null) ScaleText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Scale";
            }
            else if (sender == RotationSlider)
            {
                _loadedClip.Rotation = e.NewValue;
                if (RotationText != null) RotationText.Text = $"{(int)e.NewValue}°";
                activeKeyframeName = "Rotation";
            }
            else if (sender == OpacitySlider)
            {
                _loadedClip.Opacity = e.NewValue;
                if (OpacityText != null) OpacityText.Text = $"{(int)e.NewValue}%";
                activeKeyframeName = "Opacity";
            }
            else if (sender == SpeedSlider)
            {
                // Duration is kept in source time: the current duration times the old speed gives
                // the untouched length, which is then divided by the new speed. Example: 10 s at
                // speed 1.0, slider moved to 2.0, gives raw 10 and a new duration of 5 s. Raw must
                // be read before Speed is overwritten.
                double rawDuration = _loadedClip.DurationSeconds * _loadedClip.Speed;
                _loadedClip.Speed = e.NewValue;
                _loadedClip.DurationSeconds = rawDuration / e.NewValue;
                if (SpeedText != null) SpeedText.Text = $"{e.NewValue:F1}x";

                if (AudioSpeedSlider != null)
                {
                    // Raising the flag makes AudioSlider_ValueChanged return at its guard when
                    // AudioSpeedSlider.Value changes, so the duration is not recomputed and the
                    // event is not raised twice.
                    _isUpdatingUI = true;
                    AudioSpeedSlider.Value = e.NewValue;
                    if (AudioSpeedText != null) AudioSpeedText.Text = $"{e.NewValue:F1}x";
                    _isUpdatingUI = false;
                }
            }
            else if (sender == TempSlider)
            {
                _loadedClip.Temp = e.NewValue;
                if (TempText != null) TempText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Temp";
            }
            else if (sender == TintSlider)
            {
                _loadedClip.Tint = e.NewValue;
                if (TintText != null) TintText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Tint";
            }
            else if (sender == ExposureSlider)
            {
                _loadedClip.Exposure = e.NewValue;
                // Exposure is shown with one decimal, while the other colour labels are whole
                // numbers.
                if (ExposureText != null) ExposureText.Text = $"{e.NewValue:F1}";
                activeKeyframeName = "Exposure";
            }
            else if (sender == ContrastSlider)
            {
                _loadedClip.Contrast = e.NewValue;
                if (ContrastText != null) ContrastText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Contrast";
            }
            else if (sender == SaturationSlider)
            {
                _loadedClip.Saturation = e.NewValue;
                if (SaturationText != null) SaturationText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Saturation";
            }
            else if (sender == VignetteSlider)
            {
                _loadedClip.Vignette = e.NewValue;
                if (VignetteText != null) VignetteText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Vignette";
            }
            else if (sender == HighlightsSlider)
            {
                _loadedClip.Highlights = e.NewValue;
                if (HighlightsText != null) HighlightsText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Highlights";
            }
            else if (sender == ShadowsSlider)
            {
                _loadedClip.Shadows = e.NewValue;
                if (ShadowsText != null) ShadowsText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Shadows";
            }
            else if (sender == WhitesSlider)
            {
                _loadedClip.Whites = e.NewValue;
                if (WhitesText != null) WhitesText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Whites";
            }
            else if (sender == BlacksSlider)
            {
                _loadedClip.Blacks = e.NewValue;
                if (BlacksText != null) BlacksText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Blacks";
            }
            else if (sender == BrillianceSlider)
            {
                _loadedClip.Brilliance = e.NewValue;
                if (BrillianceText != null) BrillianceText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Brilliance";
            }
            else if (sender == SharpenSlider)
            {
                _loadedClip.Sharpen = e.NewValue;
                if (SharpenText != null) SharpenText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Sharpen";
            }
            else if (sender == ClaritySlider)
            {
                _loadedClip.Clarity = e.NewValue;
                if (ClarityText != null) ClarityText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Clarity";
            }
            else if (sender == ParticlesSlider)
            {
                _loadedClip.Particles = e.NewValue;
                if (ParticlesText != null) ParticlesText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Particles";
            }
            else if (sender == FadeSlider)
            {
                _loadedClip.Fade = e.NewValue;
                if (FadeText != null) FadeText.Text = $"{(int)e.NewValue}";
                activeKeyframeName = "Fade";
            }

            // Only branches that set a name touch keyframes; the speed branch leaves it null.
            if (activeKeyframeName != null)
            {
                UpdateKeyframeIfActive(activeKeyframeName, e.NewValue);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Handles volume, audio speed and fade sliders in the audio tab, using the same guard and
        /// ending with one ClipPropertyChanged.
        /// </summary>
        private void AudioSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == AudioVolumeSlider)
            {
                _loadedClip.Volume = e.NewValue;
                if (AudioVolumeText != null)
                {
                    double volPct = e.NewValue;
                    // A volume at or near zero has no finite decibel value, since Log10 of zero is
                    // negative infinity, so a fixed label is shown instead.
                    if (volPct <= 0.001)
                    {
                        AudioVolumeText.Text = "0% (-∞ dB)";
                    }
                    else
                    {
                        // Converts the percent to a gain ratio and then to decibels. Example: 50%
                        // gives 20 · log10(0.5) ≈ -6.0 dB, and 200% gives about +6.0 dB. The
                        // format string adds an explicit sign for positive and negative values.
                        double db = 20.0 * Math.Log10(volPct / 100.0);
                        AudioVolumeText.Text = $"{(int)volPct}% ({db:+0.0;-0.0;0.0} dB)";
                    }
                }
                UpdateKeyframeIfActive("Volume", e.NewValue);

                // Volume changes are pushed to the live playback audio and the timeline clips are
                // redrawn at once, in addition to the ClipPropertyChanged event below.
                var editor = FindParent<VideoEditorView>(this);
                editor?.UpdateLivePlaybackAudio();
                editor?.TimelineTool?.InnerTimelineControl?.RedrawClips();
            }
            else if (sender == AudioSpeedSlider)
            {
                // Same source-time duration rescale as the video speed slider; the two sliders
                // mirror each other under the _isUpdatingUI guard.
                double rawDuration = _loadedClip.DurationSeconds * _loadedClip.Speed;
                _loadedClip.Speed = e.NewValue;
                _loadedClip.DurationSeconds = rawDuration / e.NewValue;
                if (AudioSpeedText != null) AudioSpeedText.Text = $"{e.NewValue:F1}x";

                if (SpeedSlider != null)
                {
                    _isUpdatingUI = true;
                    SpeedSlider.Value = e.NewValue;
                    if (SpeedText != null) SpeedText.Text = $"{e.NewValue:F1}x";
                    _isUpdatingUI = false;
                }

                // Both keyframe names are updated because the audio and video speed sliders write
                // the same Speed property.
                UpdateKeyframeIfActive("AudioSpeed", e.NewValue);
                UpdateKeyframeIfActive("Speed", e.NewValue);
            }
            else if (sender == AudioFadeInSlider)
            {
                // Fade lengths are stored in seconds and shown with one decimal, e.g. 1.25 shows
                // as "1.3s".
                _loadedClip.FadeInDuration = e.NewValue;
                if (AudioFadeInText != null) AudioFadeInText.Text = $"{e.NewValue:F1}s";
                UpdateKeyframeIfActive("FadeInDuration", e.NewValue);
            }
            else if (sender == AudioFadeOutSlider)
            {
                _loadedClip.FadeOutDuration = e.NewValue;
                if (AudioFadeOutText != null) AudioFadeOutText.Text = $"{e.NewValue:F1}s";
                UpdateKeyframeIfActive("FadeOutDuration", e.NewValue);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Writes the stereo pan; negative values are shown as left and positive as right.
        /// </summary>
        private void AudioPanSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            _loadedClip.AudioPan = e.NewValue;
            if (AudioPanText != null)
            {
                // The label uses the truncated integer, so any value between -1 and 1 exclusive
                // shows "Center" although the clip keeps the exact value.
                int val = (int)e.NewValue;
                if (val == 0)
                    AudioPanText.Text = "Center";
                else if (val < 0)
                    AudioPanText.Text = $"L {Math.Abs(val)}%";
                else
                    AudioPanText.Text = $"R {val}%";
            }
            UpdateKeyframeIfActive("AudioPan", e.NewValue);

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void BtnResetAudioVolume_Click(object sender, RoutedEventArgs e)
        {
            // Only moves the slider; AudioSlider_ValueChanged then stores the volume, updates the
            // label and playback. If nothing changes, for example when the slider is already at
            // 100, no ValueChanged is raised.
            if (AudioVolumeSlider != null) AudioVolumeSlider.Value = 100.0;
        }

        private void BtnResetAudioPan_Click(object sender, RoutedEventArgs e)
        {
            // Moves the pan slider back to zero so AudioPanSlider_ValueChanged applies and labels
            // the change.
            if (AudioPanSlider != null) AudioPanSlider.Value = 0.0;
        }

        private void ChkClipMute_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            // A null checkbox or an indeterminate state counts as not muted, since only a true
            // IsChecked mutes.
            _loadedClip.IsMuted = ChkClipMute?.IsChecked == true;
            var editor = FindParent<VideoEditorView>(this);
            // Like a volume change, muting refreshes live playback and redraws the timeline clips
            // straight away.
            editor?.UpdateLivePlaybackAudio();
            editor?.TimelineTool?.InnerTimelineControl?.RedrawClips();
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void ClipEq_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            // Toggling EQ only flips the flag; the band gains stay as they are, and the audio
            // effects render is rescheduled.
            _loadedClip.EqEnabled = ChkClipEqEnable?.IsChecked == true;
            ClipPropertyChanged?.Invoke(this, _loadedClip);
            ScheduleAudioFxRender(_loadedClip);
        }

        /// <summary>
        /// Maps the chosen preset label to three band gains in dB and writes them to both the clip
        /// and the EQ controls.
        /// </summary>
        private void CmbClipEqPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (CmbClipEqPreset?.SelectedItem is not ComboBoxItem item) return;

            // A non-string item content becomes an empty string, which matches no branch and so
            // applies all zeros with EQ enabled.
            string preset = item.Content as string ?? "";
            double low = 0, mid = 0, high = 0;
            bool isEnabled = true;

            // Labels are matched by prefix or substring in this order, so the first matching
            // branch wins. Flat is the only preset that also turns EQ off.
            if (preset.StartsWith("Flat"))
            {
                low = 0; mid = 0; high = 0;
                isEnabled = false;
            }
            else if (preset.Contains("Voice Clarity"))
            {
                low = -3; mid = 3; high = 2;
            }
            else if (preset.Contains("Bass Boost"))
            {
                low = 6.0; mid = 0; high = 0;
            }
            else if (preset.Contains("Treble Boost"))
            {
                low = 0; mid = 0; high = 6.0;
            }
            else if (preset.Contains("Acoustic Warmth"))
            {
                low = 3; mid = 2; high = -1;
            }
            else if (preset.Contains("Bright Vocal"))
            {
                low = 0; mid = 2; high = 5;
            }
            else if (preset.Contains("Radio"))
            {
                low = -12; mid = 6; high = -10;
            }

            // Held up while the checkbox and sliders are set, so ClipEq_Changed and
            // ClipEqSlider_ValueChanged return early; otherwise each slider would record a
            // keyframe and re-enable EQ even for the Flat preset.
            _isUpdatingUI = true;
            _loadedClip.EqEnabled = isEnabled;
            _loadedClip.EqLow = low;
            _loadedClip.EqMid = mid;
            _loadedClip.EqHigh = high;

            if (ChkClipEqEnable != null) ChkClipEqEnable.IsChecked = isEnabled;
            if (SliderClipEqLow != null) SliderClipEqLow.Value = low;
            if (SliderClipEqMid != null) SliderClipEqMid.Value = mid;
            if (SliderClipEqHigh != null) SliderClipEqHigh.Value = high;

            // Non-negative gains get a leading "+" and are truncated, e.g. -12 shows as "-12 dB"
            // and 6.0 as "+6 dB".
            if (TxtClipEqLow != null) TxtClipEqLow.Text = $"{(low >= 0 ? "+" : "")}{(int)low} dB";
            if (TxtClipEqMid != null) TxtClipEqMid.Text = $"{(mid >= 0 ? "+" : "")}{(int)mid} dB";
            if (TxtClipEqHigh != null) TxtClipEqHigh.Text = $"{(high >= 0 ? "+" : "")}{(int)high} dB";
            _isUpdatingUI = false;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
            ScheduleAudioFxRender(_loadedClip);
        }

        /// <summary>
        /// Writes one EQ band gain, records its keyframe, and turns EQ on once any band moves away
        /// from zero.
        /// </summary>
        private void ClipEqSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == SliderClipEqLow)
            {
                _loadedClip.EqLow = e.NewValue;
                if (TxtClipEqLow != null) TxtClipEqLow.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                UpdateKeyframeIfActive("EqLow", e.NewValue);
            }
            else if (sender == SliderClipEqMid)
            {
                _loadedClip.EqMid = e.NewValue;
                if (TxtClipEqMid != null) TxtClipEqMid.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                UpdateKeyframeIfActive("EqMid", e.NewValue);
            }
            else if (sender == SliderClipEqHigh)
            {
                _loadedClip.EqHigh = e.NewValue;
                if (TxtClipEqHigh != null) TxtClipEqHigh.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                UpdateKeyframeIfActive("EqHigh", e.NewValue);
            }

            // A band counts as active beyond ±0.1 dB. EQ is switched on automatically here but
            // never switched off, so returning all bands to 0 leaves it enabled.
            if (Math.Abs(_loadedClip.EqLow) > 0.1 || Math.Abs(_loadedClip.EqMid) > 0.1 || Math.Abs(_loadedClip.EqHigh) > 0.1)
            {
                _loadedClip.EqEnabled = true;
                if (ChkClipEqEnable != null && ChkClipEqEnable.IsChecked != true)
                {
                    // Setting the checkbox raises its change event; the flag stops ClipEq_Changed
                    // from raising ClipPropertyChanged and scheduling a render a second time.
                    _isUpdatingUI = true;
                    ChkClipEqEnable.IsChecked = true;
                    _isUpdatingUI = false;
                }
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
            ScheduleAudioFxRender(_loadedClip);
        }

        /// <summary>
        /// Handles denoise, compressor and reverb, each driven by one 0–100 style slider where 0
        /// shows "Off".
        /// </summary>
        private void ClipDynamicsSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == SliderClipDenoise)
            {
                _loadedClip.NoiseReductionDb = e.NewValue;
                // The amount is shown as a reduction in dB, so 12 shows as "-12 dB" and 0 as
                // "Off".
                if (TxtClipDenoise != null) TxtClipDenoise.Text = e.NewValue > 0 ? $"-{(int)e.NewValue} dB" : "Off";
                // Both keyframe names are updated for the same value.
                UpdateKeyframeIfActive("Denoise", e.NewValue);
                UpdateKeyframeIfActive("NoiseReductionDb", e.NewValue);
            }
            else if (sender == SliderClipCompressor)
            {
                bool isEnabled = e.NewValue > 0;
                _loadedClip.CompEnabled = isEnabled;
                // One slider value sets both compressor parameters. The threshold is -(value/100 ·
                // 40) dB with a floor of 5 dB below zero, and the ratio is 2 + value/100 · 6.
                // Example: 50 gives threshold -20 dB and ratio 5.0; 10 gives -5 dB, since 4 is
                // raised to 5, and ratio 2.6. At 0 the compressor is off with threshold 0 and
                // ratio 1.0.
                _loadedClip.CompThreshold = isEnabled ? -Math.Max(5.0, (e.NewValue / 100.0) * 40.0) : 0.0;
                _loadedClip.CompRatio = isEnabled ? (2.0 + (e.NewValue / 100.0) * 6.0) : 1.0;
                if (TxtClipCompressor != null) TxtClipCompressor.Text = isEnabled ? $"{(int)e.NewValue}%" : "Off";
                UpdateKeyframeIfActive("Compressor", e.NewValue);
                // The derived threshold, not the slider value, is stored under the CompThreshold
                // keyframe.
                UpdateKeyframeIfActive("CompThreshold", _loadedClip.CompThreshold);
            }
            else if (sender == SliderClipReverb)
            {
                bool isEnabled = e.NewValue > 0;
                _loadedClip.ReverbEnabled = isEnabled;
                // The slider value is used directly as the reverb mix; any value above zero
                // enables reverb.
                _loadedClip.ReverbMix = e.NewValue;
                if (TxtClipReverb != null) TxtClipReverb.Text = isEnabled ? $"{(int)e.NewValue}%" : "Off";
                UpdateKeyframeIfActive("ReverbMix", e.NewValue);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
            ScheduleAudioFxRender(_loadedClip);
        }

        /// <summary>
        /// Toggles live audition of the loaded clip through AudioEffectsEngine, so a second click
        /// while auditioning stops playback instead of starting it.
        /// </summary>
        private async void BtnClipAuditionSound_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null)
            {
                SetStatusMessage("Please select an audio or video clip first.");
                return;
            }

            // Stopping resets the flag and the button to its idle caption and brush before
            // returning.
            if (_isAuditioningClip)
            {
                AudioEffectsEngine.StopAudition();
                _isAuditioningClip = false;
                if (BtnClipAuditionSound != null)
                {
                    BtnClipAuditionSound.Content = "▶ Audition Sound";
                    BtnClipAuditionSound.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(46, 125, 50));
                }
                SetStatusMessage("Audition stopped.");
                return;
            }

            // The flag is set before the await so a click during playback takes the stop branch
            // above.
            _isAuditioningClip = true;
            if (BtnClipAuditionSound != null)
            {
                BtnClipAuditionSound.Content = "⏹ Stop Audition";
                BtnClipAuditionSound.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(198, 40, 40));
            }
            SetStatusMessage($"Auditioning live sound for '{_loadedClip.Name}'...");

            var editor = FindParent<VideoEditorView>(this);
            double clipOffset = 0;
            if (editor?.TimelineTool?.InnerTimelineControl != null)
            {
                double playhead = editor.TimelineTool.InnerTimelineControl.PlayheadSeconds;
                // The offset is used only when the playhead lies within the clip, both ends
                // included; otherwise it stays 0.
                if (playhead >= _loadedClip.StartSeconds && playhead <= _loadedClip.StartSeconds + _loadedClip.DurationSeconds)
                {
                    // Playhead time into the clip, scaled by speed, plus the source start.
                    // Example: source start 2 s, clip start 10 s, playhead 13 s, speed 2.0 gives
                    // 2 + 3 · 2 = 8.
                    clipOffset = _loadedClip.SourceStartSeconds + (playhead - _loadedClip.StartSeconds) * _loadedClip.Speed;
                }
            }

            // The callback reports playback state; when it reports stopped, the flag and the
            // button return to the idle state, as in the stop branch.
            await AudioEffectsEngine.AuditionClipAsync(_loadedClip, clipOffset, (isPlaying) =>
            {
                if (!isPlaying && BtnClipAuditionSound != null)
                {
                    _isAuditioningClip = false;
                    BtnClipAuditionSound.Content = "▶ Audition Sound";
                    BtnClipAuditionSound.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(46, 125, 50));
                }
            });
        }

        /// <summary>
        /// Checks the audio tab and calls RefreshPanelVisibilities so the matching panels are
        /// shown.
        /// </summary>
        private void BtnOpenTrackMixer_Click(object sender, RoutedEventArgs e)
        {
            if (TabAudio != null)
            {
                TabAudio.IsChecked = true;
                RefreshPanelVisibilities();
            }
        }

        /// <summary>
        /// Spin button Tags take the form "Name|increment", e.g. "Exposure|0.1" or "PosX|-1"; the
        /// increment is parsed with the invariant culture, and any other Tag shape is ignored.
        /// </summary>
        private void SpinButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RepeatButton btn && btn.Tag is string tagStr)
            {
                var parts = tagStr.Split('|');
                if (parts.Length == 2)
                {
                    string sliderName = parts[0];
                    if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Any, 
                        System.Globalization.CultureInfo.InvariantCulture, out double incr)) return;

                    Slider? targetSlider = null;

                    switch (sliderName)
                    {
                        case "Temp": targetSlider = TempSlider; break;
                        case "Tint": targetSlider = TintSlider; break;
                        case "Saturation": targetSlider = SaturationSlider; break;
                        case "Exposure": targetSlider = ExposureSlider; break;
                        case "Contrast": targetSlider = ContrastSlider; break;
                        case "Highlights": targetSlider = HighlightsSlider; break;
                        case "Shadows": targetSlider = ShadowsSlider; break;
                        case "Whites": targetSlider = WhitesSlider; break;
                        case "Blacks": targetSlider = BlacksSlider; break;
                        case "Brilliance": targetSlider = BrillianceSlider; break;
                        case "Sharpen": targetSlider = SharpenSlider; break;
                        case "Clarity": targetSlider = ClaritySlider; break;
                        case "Particles": targetSlider = ParticlesSlider; break;
                        case "Fade": targetSlider = FadeSlider; break;
                        case "Vignette": targetSlider = VignetteSlider; break;
                        case "FontSize": targetSlider = TextFontSizeSlider; break;
                        // Character spacing has no slider here, so it is changed on the clip
                        // directly and kept within -10 to 50.
                        case "CharSpacing":
                            if (_loadedClip != null)
                            {
                                _loadedClip.TextCharSpacing = Math.Clamp(_loadedClip.TextCharSpacing + incr, -10.0, 50.0);
                                if (TxtCharSpacing != null) TxtCharSpacing.Text = $"{(int)_loadedClip.TextCharSpacing}";
                                ClipPropertyChanged?.Invoke(this, _loadedClip);
                            }
                            break;
                        // Line spacing is kept within -20 to 50; like character spacing, no
                        // keyframe is updated.
                        case "LineSpacing":
                            if (_loadedClip != null)
                            {
                                _loadedClip.TextLineSpacing = Math.Clamp(_loadedClip.TextLineSpacing + incr, -20.0, 50.0);
                                if (TxtLineSpacing != null) TxtLineSpacing.Text = $"{(int)_loadedClip.TextLineSpacing}";
                                ClipPropertyChanged?.Invoke(this, _loadedClip);
                            }
                            break;
                        case "Scale":
                            // For clips whose Track begins with "T" the text panel's scale slider
                            // is used, and the clip panel's slider for any other track; rotation
                            // and opacity below follow the same rule.
                            targetSlider = (_loadedClip != null && _loadedClip.Track.StartsWith("T")) ? TextScaleSlider : ScaleSlider;
                            break;
                        case "Rotation":
                            targetSlider = (_loadedClip != null && _loadedClip.Track.StartsWith("T")) ? TextRotationSlider : RotationSlider;
                            break;
                        case "Opacity":
                            targetSlider = (_loadedClip != null && _loadedClip.Track.StartsWith("T")) ? TextOpacitySlider : OpacitySlider;
                            break;
                        case "StrokeThickness": targetSlider = TextStrokeThicknessSlider; break;
                        case "BgOpacity": targetSlider = TextBackgroundOpacitySlider; break;
                        case "GlowRadius": targetSlider = TextGlowRadiusSlider; break;
                        case "ShadowBlur": targetSlider = TextShadowBlurSlider; break;
                        case "ShadowDepth": targetSlider = TextShadowDepthSlider; break;
                        case "ShadowDir": targetSlider = TextShadowDirectionSlider; break;
                        case "CurveAmount": targetSlider = TextCurveAmountSlider; break;
                        // Text position is changed directly with no range limit and records a
                        // keyframe, unlike the two spacing cases.
                        case "PosX":
                            if (_loadedClip != null)
                            {
                                _loadedClip.TextPositionX += incr;
                                if (TxtTextPosX != null) TxtTextPosX.Text = $"{(int)_loadedClip.TextPositionX}";
                                UpdateKeyframeIfActive("TextPositionX", _loadedClip.TextPositionX);
                                ClipPropertyChanged?.Invoke(this, _loadedClip);
                            }
                            break;
                        case "PosY":
                            if (_loadedClip != null)
                            {
                                _loadedClip.TextPositionY += incr;
                                if (TxtTextPosY != null) TxtTextPosY.Text = $"{(int)_loadedClip.TextPositionY}";
                                UpdateKeyframeIfActive("TextPositionY", _loadedClip.TextPositionY);
                                ClipPropertyChanged?.Invoke(this, _loadedClip);
                            }
                            break;
                    }

                    if (targetSlider != null)
                    {
                        // The new value is clamped to the slider's own range; assigning it fires
                        // that slider's ValueChanged handler, which updates the clip, the label
                        // and the keyframe.
                        targetSlider.Value = Math.Max(targetSlider.Minimum, Math.Min(targetSlider.Maximum, targetSlider.Value + incr));
                    }
                }
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Forwards the click to ExportRequested listeners with the original event arguments.
            ExportRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Shows exactly one colour sub-panel by first collapsing all five and then showing the one
        /// named by the radio button's Tag. An unknown tag leaves them all collapsed.
        /// </summary>
        private void ColorSubTab_Checked(object sender, RoutedEventArgs e)
        {
            // Returns while the basic or colour wheel panel does not exist yet, since both are
            // used below without further null checks.
            if (SubPanelBasic == null || SubPanelColorWheel == null) return;
            
            if (sender is RadioButton rb && rb.Tag is string tag)
            {
                if (SubPanelPresets != null) SubPanelPresets.Visibility = Visibility.Collapsed;
                SubPanelBasic.Visibility = Visibility.Collapsed;
                if (SubPanelHsl != null) SubPanelHsl.Visibility = Visibility.Collapsed;
                if (SubPanelCurves != null) SubPanelCurves.Visibility = Visibility.Collapsed;
                SubPanelColorWheel.Visibility = Visibility.Collapsed;

                if (tag == "Presets")
                {
                    if (SubPanelPresets != null)
                    {
                        SubPanelPresets.Visibility = Visibility.Visible;
                    }

                    // Synchronize responsive preset card scaling immediately and post-layout
                    double currentWidth = ActualWidth > 0 ? ActualWidth : 320;
                    // Width falls back to 320 when the control has not been measured yet. The
                    // second call runs at Loaded priority, after layout, when ActualWidth reflects
                    // the newly shown panel.
                    UpdateResponsiveCardWidth(currentWidth);
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                    {
                        double postLayoutWidth = ActualWidth > 0 ? ActualWidth : 320;
                        UpdateResponsiveCardWidth(postLayoutWidth);
                    }));
                }
                else if (tag == "Basic")
                {
                    SubPanelBasic.Visibility = Visibility.Visible;
                }
                else if (tag == "Hsl" && SubPanelHsl != null)
                {
                    SubPanelHsl.Visibility = Visibility.Visible;
                }
                else if (tag == "Curves" && SubPanelCurves != null)
                {
                    SubPanelCurves.Visibility = Visibility.Visible;
                }
                else if (tag == "ColorWheel")
                {
                    SubPanelColorWheel.Visibility = Visibility.Visible;
                    // The colour wheel bitmaps are rendered each time this tab is selected.
                    RenderColorWheelBitmaps();
                }
            }
        }

        private void HslEnabled_Click(object sender, RoutedEventArgs e)
        {
            // Only the enabled flag changes; the 24 HSL values stay on the clip.
            if (_isUpdatingUI || _loadedClip == null) return;
            if (HslEnabledCheck != null)
            {
                _loadedClip.HslEnabled = HslEnabledCheck.IsChecked == true;
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        private void HslReset_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null) return;
            // Reset all 24 HSL values to 0
            _loadedClip.HslHue0 = 0; _loadedClip.HslHue1 = 0; _loadedClip.HslHue2 = 0; _loadedClip.HslHue3 = 0;
            _loadedClip.HslHue4 = 0; _loadedClip.HslHue5 = 0; _loadedClip.HslHue6 = 0; _loadedClip.HslHue7 = 0;

            _loadedClip.HslSat0 = 0; _loadedClip.HslSat1 = 0; _loadedClip.HslSat2 = 0; _loadedClip.HslSat3 = 0;
            _loadedClip.HslSat4 = 0; _loadedClip.HslSat5 = 0; _loadedClip.HslSat6 = 0; _loadedClip.HslSat7 = 0;

            _loadedClip.HslBright0 = 0; _loadedClip.HslBright1 = 0; _loadedClip.HslBright2 = 0; _loadedClip.HslBright3 = 0;
            _loadedClip.HslBright4 = 0; _loadedClip.HslBright5 = 0; _loadedClip.HslBright6 = 0; _loadedClip.HslBright7 = 0;

            // Refresh sliders for currently selected color circle
            LoadSelectedHslColorProperties(_loadedClip);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void HslCircle_Click(object sender, RoutedEventArgs e)
        {
            // Selects one HSL colour circle by the integer in the button's Tag, highlights it and
            // loads its values into the controls. A non-numeric Tag does nothing.
            if (_loadedClip == null) return;
            if (sender is Button btn && btn.Tag is string tag)
            {
                if (int.TryParse(tag, out int index))
                {
                    _loadedClip.HslSelectedIndex = index;
                    HighlightHslCircle(index);

                    // Update sliders and text boxes to match selected color
                    _isUpdatingUI = true;
                    // try/finally clears the flag even if loading throws, so later handlers are
                    // not left ignoring user edits.
                    try
                    {
                        LoadSelectedHslColorProperties(_loadedClip);
                    }
                    finally
                    {
                        _isUpdatingUI = false;
                    }

                    // Keyframe buttons are refreshed after the flag is cleared, because the newly
                    // selected colour changes which properties those buttons show.
                    RefreshAllKeyframeButtons();
                }
            }
        }
    }
}
