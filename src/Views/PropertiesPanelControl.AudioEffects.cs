/*
 * Drives the audio effect and plugin controls of the properties panel for the clip held in
 * _loadedClip. The region buttons and text boxes turn the timeline playhead into clip-relative
 * seconds and pass the scope on through ApplyEffScopeToClip. The apply and audition buttons hand
 * the clip to AudioEffectsEngine and then refresh playback in the parent VideoEditorView. The two
 * loader methods copy clip values into the controls while _isUpdatingUI is set, so handlers that
 * check the flag do nothing, and then run the change handler once with the flag cleared.
 * Per-channel plugin slot lists are kept in the static _trackPluginChains map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ImagingPixelFormat = System.Windows.Media.PixelFormat;
using Microsoft.Win32;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    /// <summary>
    /// Context-sensitive Properties Panel showing editable parameters for the selected timeline clip.
    /// </summary>
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Typing in either region box reapplies the scope only in region mode. The handler also
        /// skips changes made by code while _isUpdatingUI is set, and does nothing when no clip is
        /// loaded.
        /// </summary>
        private void EffRegion_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (RadioEffScopeRegion?.IsChecked == true)
            {
                ApplyEffScopeToClip();
            }
        }

        /// <summary>
        /// Turns the playhead into seconds from the clip start and clamps the result to
        /// 0..DurationSeconds. The upper clamp applies only when the duration is positive. Example:
        /// a clip starting at 10 s with a 5 s duration gives 2.50 for a playhead at 12.5, 5.00 for
        /// a playhead at 17, and 0.00 for a playhead at 8.
        /// </summary>
        private void BtnSetEffStartToPlayhead_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null)
            {
                SetStatusMessage("Please select a clip first.");
                return;
            }

            double playhead = GetPlayheadSeconds();
            double relativeStart = playhead - _loadedClip.StartSeconds;
            if (relativeStart < 0) relativeStart = 0;
            if (_loadedClip.DurationSeconds > 0 && relativeStart > _loadedClip.DurationSeconds) relativeStart = _loadedClip.DurationSeconds;

            // Writing Text raises TextChanged, so if region mode is already on,
            // EffRegion_TextChanged applies the scope here as well.
            if (TxtEffRegionStart != null)
                TxtEffRegionStart.Text = relativeStart.ToString("F2", CultureInfo.InvariantCulture);

            // Region mode is turned on before the explicit ApplyEffScopeToClip call below. That
            // way the new boundary is applied even when the panel was in whole-clip mode.
            if (RadioEffScopeRegion != null && RadioEffScopeRegion.IsChecked != true)
            {
                RadioEffScopeRegion.IsChecked = true;
            }

            ApplyEffScopeToClip();
            SetStatusMessage($"Effect start region set to playhead ({relativeStart:F2}s).");
        }

        /// <summary>
        /// Mirrors the start button for the region end, with the same clamp to 0..DurationSeconds.
        /// The end is not checked against the current start value.
        /// </summary>
        private void BtnSetEffEndToPlayhead_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null)
            {
                SetStatusMessage("Please select a clip first.");
                return;
            }

            double playhead = GetPlayheadSeconds();
            double relativeEnd = playhead - _loadedClip.StartSeconds;
            if (relativeEnd < 0) relativeEnd = 0;
            if (_loadedClip.DurationSeconds > 0 && relativeEnd > _loadedClip.DurationSeconds) relativeEnd = _loadedClip.DurationSeconds;

            if (TxtEffRegionEnd != null)
                TxtEffRegionEnd.Text = relativeEnd.ToString("F2", CultureInfo.InvariantCulture);

            if (RadioEffScopeRegion != null && RadioEffScopeRegion.IsChecked != true)
            {
                RadioEffScopeRegion.IsChecked = true;
            }

            ApplyEffScopeToClip();
            SetStatusMessage($"Effect end region set to playhead ({relativeEnd:F2}s).");
        }

        /// <summary>
        /// The button's Tag picks the preset. "Full", in any case, selects the whole clip. A Tag
        /// that parses as an invariant-culture number is the region length in seconds. Any other
        /// Tag does nothing once a clip is loaded.
        /// </summary>
        private void BtnEffRegionPreset_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            string tag = btn.Tag?.ToString() ?? "";

            if (_loadedClip == null)
            {
                SetStatusMessage("Please select a clip first.");
                return;
            }

            if (tag.Equals("Full", StringComparison.OrdinalIgnoreCase))
            {
                if (RadioEffScopeFull != null) RadioEffScopeFull.IsChecked = true;
                if (TxtEffRegionStart != null) TxtEffRegionStart.Text = "0.00";
                if (TxtEffRegionEnd != null) TxtEffRegionEnd.Text = _loadedClip.DurationSeconds.ToString("F2", CultureInfo.InvariantCulture);

                _loadedClip.AudioEffectStartOffset = 0;
                // A duration of -1 marks the whole clip. UpdateAudioEffectsUI shows region mode
                // only for a positive duration, so this reloads as full scope.
                _loadedClip.AudioEffectDuration = -1;
                UpdateEffScopeVisibility();
                SetStatusMessage("Effect scope set to whole clip.");
            }
            else if (double.TryParse(tag, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double offsetSec))
            {
                // Unlike the single-boundary buttons, a playhead at or past the clip end resets
                // the start to 0 instead of clamping it. With a zero duration the start is
                // therefore always 0.
                double playhead = GetPlayheadSeconds();
                double relativeStart = playhead - _loadedClip.StartSeconds;
                if (relativeStart < 0) relativeStart = 0;
                if (relativeStart >= _loadedClip.DurationSeconds) relativeStart = 0;

                // Example: a clip starting at 10 s, 8 s long, playhead at 13 and Tag "3" gives a
                // region from 3.00 to 6.00. Tag "10" gives a region from 3.00 to 8.00, because the
                // end is clamped to the duration.
                double relativeEnd = relativeStart + offsetSec;
                if (_loadedClip.DurationSeconds > 0 && relativeEnd > _loadedClip.DurationSeconds)
                {
                    relativeEnd = _loadedClip.DurationSeconds;
                }

                if (TxtEffRegionStart != null) TxtEffRegionStart.Text = relativeStart.ToString("F2", CultureInfo.InvariantCulture);
                if (TxtEffRegionEnd != null) TxtEffRegionEnd.Text = relativeEnd.ToString("F2", CultureInfo.InvariantCulture);

                if (RadioEffScopeRegion != null) RadioEffScopeRegion.IsChecked = true;
                ApplyEffScopeToClip();
                SetStatusMessage($"Applied +{offsetSec:F1}s effect region from {relativeStart:F2}s to {relativeEnd:F2}s.");
            }
        }

        /// <summary>
        /// Pushes the panel's settings onto the clip and raises ClipPropertyChanged. It then awaits
        /// a render of the processed audio and refreshes the player. Whether or not a file was
        /// produced, or the render failed, the view is told to update playback.
        /// </summary>
        private async void BtnApplyAudioEffectToClip_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null)
            {
                SetStatusMessage("Please select a clip on the timeline first.");
                return;
            }

            SyncEffectParamsToClip(_loadedClip);
            // The view is found before the await, so the same instance is used once the render
            // finishes.
            VideoEditorView view = FindParent<VideoEditorView>(this);

            ClipPropertyChanged?.Invoke(this, _loadedClip);
            SetStatusMessage($"Processing '{_loadedClip.AudioEffectName}' audio effect for '{_loadedClip.Name}'...");

            // The clip is captured because _loadedClip can change while the render is awaited. The
            // reload and status text must refer to the clip that was actually rendered.
            var renderClip = _loadedClip;
            try
            {
                string processedPath = await AudioEffectsEngine.RenderProcessedAudioAsync(renderClip, null);
                if (!string.IsNullOrEmpty(processedPath))
                {
                    // Immediately reload processed audio cache to active player
                    view?.ReloadProcessedAudio(renderClip);
                    SetStatusMessage($"Applied '{renderClip.AudioEffectName}' to '{renderClip.Name}'. Sound is ready in player!");
                }
                else
                {
                    // No processed file was produced; refresh live playback instead
                    view?.UpdateLivePlaybackAudio();
                    SetStatusMessage($"Applied '{renderClip.AudioEffectName}' to '{renderClip.Name}'.");
                }
            }
            catch (Exception ex)
            {
                // On failure the live playback is still refreshed, so the player follows the
                // clip's current settings. The exception text is shown in the status bar.
                view?.UpdateLivePlaybackAudio();
                SetStatusMessage("Applied effect (Error generating cache: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Plays a snippet of the loaded clip from offset 0 with the current effect settings. As in
        /// the apply handler, the clip is captured before the await so the status message names the
        /// auditioned clip.
        /// </summary>
        private async void BtnAuditionAudioEffect_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null)
            {
                SetStatusMessage("Please select an audio/video clip on the timeline first.");
                return;
            }

            SyncEffectParamsToClip(_loadedClip);
            SetStatusMessage("Auditioning '" + _loadedClip.AudioEffectName + "' effect...");

            var auditionClip = _loadedClip;
            try
            {
                await AudioEffectsEngine.AuditionClipAsync(auditionClip, 0d, null);
                SetStatusMessage("Playing audition snippet for '" + auditionClip.AudioEffectName + "'...");
            }
            catch (Exception ex)
            {
                SetStatusMessage("Audition error: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the effect audition, this works without a loaded clip. It falls back to the
        /// timeline's selected clip, and then to the first clip in ClipsList whose Track name
        /// starts with "A" or "V" (case-sensitive).
        /// </summary>
        private async void BtnAuditionVst_Click(object sender, RoutedEventArgs e)
        {
            TimelineClip targetClip = _loadedClip;
            VideoEditorView view = FindParent<VideoEditorView>(this);

            if (targetClip == null)
            {
                // fallback: use the selected timeline clip, otherwise the first audio or video clip
                if (view?.TimelineTool?.InnerTimelineControl != null)
                {
                    var selected = view.TimelineTool.InnerTimelineControl.SelectedClip
                                   ?? view.TimelineTool.InnerTimelineControl.ClipsList.FirstOrDefault(c => c.Track.StartsWith("A") || c.Track.StartsWith("V"));

                    targetClip = selected;
                }
            }

            if (targetClip == null)
            {
                SetStatusMessage("Please select or add a clip to audition VST plugins.");
                return;
            }

            // The channel name is used only in the status text here. The audition itself receives
            // just the clip.
            string targetChannel = GetCurrentPluginTargetName();
            SetStatusMessage("Auditioning VST rack on channel '" + targetChannel + "'...");

            try
            {
                await AudioEffectsEngine.AuditionClipAsync(targetClip, 0d, null);
                SetStatusMessage("Playing VST audition snippet for '" + targetClip.Name + "'...");
            }
            catch (Exception ex)
            {
                SetStatusMessage("VST audition error: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores the fixed default control values while _isUpdatingUI is set, so each slider and
        /// checkbox change is ignored by handlers that check the flag. The finally block clears the
        /// flag even if a setter throws. The visibility updates and the parameter-change handler
        /// then run once, with the final values.
        /// </summary>
        private void BtnResetAudioEffect_Click(object sender, RoutedEventArgs e)
        {
            _isUpdatingUI = true;
            try
            {
                if (CmbAudioEffectSelect != null) CmbAudioEffectSelect.SelectedIndex = 0;
                if (ChkAudioEffectEnable != null) ChkAudioEffectEnable.IsChecked = false;
                if (SliderAudioGain != null) SliderAudioGain.Value = 6;
                if (SliderAudioFreq != null) SliderAudioFreq.Value = 120;
                if (SliderEqLow != null) SliderEqLow.Value = 0;
                if (SliderEqMid != null) SliderEqMid.Value = 0;
                if (SliderEqHigh != null) SliderEqHigh.Value = 0;
                if (SliderReverbMix != null) SliderReverbMix.Value = 30;
                if (SliderReverbRoom != null) SliderReverbRoom.Value = 50;
                if (SliderDynThresh != null) SliderDynThresh.Value = -20;
                if (SliderDynRatio != null) SliderDynRatio.Value = 4;
                if (SliderPitchShift != null) SliderPitchShift.Value = 0;

                if (RadioEffScopeFull != null) RadioEffScopeFull.IsChecked = true;
                if (TxtEffRegionStart != null) TxtEffRegionStart.Text = "0.0";
                if (TxtEffRegionEnd != null) TxtEffRegionEnd.Text = "3.0";
            }
            finally
            {
                _isUpdatingUI = false;
            }
            UpdateAudioEffectControlVisibility();
            UpdateEffScopeVisibility();
            HandleAudioEffectParamChange();
            SetStatusMessage("Audio effect parameters reset to defaults.");
        }

        /// <summary>
        /// Checkbox events (RoutedEventArgs) and slider value events
        /// (RoutedPropertyChangedEventArgs&lt;double&gt;) share one handler through these two
        /// overloads.
        /// </summary>
        private void PluginParam_Changed(object sender, RoutedEventArgs e)
        {
            HandlePluginParamChange();
        }

        private void PluginParam_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            HandlePluginParamChange();
        }

        /// <summary>
        /// Refreshes the value labels and then, when a clip is loaded, writes every plugin control
        /// back onto it. It then announces the change, refreshes live audio and schedules a
        /// background render. It returns at once while _isUpdatingUI is set, which lets the loader
        /// methods set controls without one commit per slider.
        /// </summary>
        private void HandlePluginParamChange()
        {
            if (_isUpdatingUI) return;

            // Update live text labels
            if (SliderPluginEqLow != null && TxtPluginEqLow != null)
                TxtPluginEqLow.Text = $"{(int)SliderPluginEqLow.Value} dB";
            if (SliderPluginEqMid != null && TxtPluginEqMid != null)
                TxtPluginEqMid.Text = $"{(int)SliderPluginEqMid.Value} dB";
            if (SliderPluginEqHigh != null && TxtPluginEqHigh != null)
                TxtPluginEqHigh.Text = $"{(int)SliderPluginEqHigh.Value} dB";

            if (SliderPluginReverbMix != null && TxtPluginReverbMix != null)
                TxtPluginReverbMix.Text = $"{(int)SliderPluginReverbMix.Value}%";
            if (SliderPluginReverbRoom != null && TxtPluginReverbRoom != null)
                TxtPluginReverbRoom.Text = $"{(int)SliderPluginReverbRoom.Value}%";

            if (SliderPluginCompThresh != null && TxtPluginCompThresh != null)
                TxtPluginCompThresh.Text = $"{(int)SliderPluginCompThresh.Value} dB";
            if (SliderPluginCompRatio != null && TxtPluginCompRatio != null)
                TxtPluginCompRatio.Text = $"{SliderPluginCompRatio.Value:F1}:1";

            if (SliderPluginPitchSemi != null && TxtPluginPitchSemi != null)
                TxtPluginPitchSemi.Text = $"{(int)SliderPluginPitchSemi.Value} st";

            if (_loadedClip != null)
            {
                // A missing checkbox reads as unchecked, so the matching effect is written as
                // disabled.
                _loadedClip.EqEnabled = ChkPluginEqEnable?.IsChecked == true;
                if (SliderPluginEqLow != null) _loadedClip.EqLow = SliderPluginEqLow.Value;
                if (SliderPluginEqMid != null) _loadedClip.EqMid = SliderPluginEqMid.Value;
                if (SliderPluginEqHigh != null) _loadedClip.EqHigh = SliderPluginEqHigh.Value;

                _loadedClip.ReverbEnabled = ChkPluginReverbEnable?.IsChecked == true;
                if (SliderPluginReverbMix != null) _loadedClip.ReverbMix = SliderPluginReverbMix.Value;
                if (SliderPluginReverbRoom != null) _loadedClip.ReverbRoomSize = SliderPluginReverbRoom.Value;

                _loadedClip.CompEnabled = ChkPluginCompEnable?.IsChecked == true;
                if (SliderPluginCompThresh != null) _loadedClip.CompThreshold = SliderPluginCompThresh.Value;
                if (SliderPluginCompRatio != null) _loadedClip.CompRatio = SliderPluginCompRatio.Value;

                // Pitch is stored only while its checkbox is on, and only then is an active
                // keyframe updated. When it is off, the clip's shift is forced to 0 whatever the
                // slider shows.
                if (ChkPluginPitchEnable?.IsChecked == true && SliderPluginPitchSemi != null)
                {
                    _loadedClip.PitchShiftSemi = SliderPluginPitchSemi.Value;
                    UpdateKeyframeIfActive("PitchShiftSemi", SliderPluginPitchSemi.Value);
                }
                else
                {
                    _loadedClip.PitchShiftSemi = 0.0;
                }

                VideoEditorView view = FindParent<VideoEditorView>(this);
                // Commit value changes to the backing clip
                ClipPropertyChanged?.Invoke(this, _loadedClip);
                if (view != null)
                {
                    view.UpdateLivePlaybackAudio();
                }

                // The render is scheduled after ClipPropertyChanged so it works from the committed
                // clip values. The FX list is rebuilt only when its tab is showing, but the badge
                // is updated every time.
                ScheduleAudioFxRender(_loadedClip);
                UpdateActiveFXTabBadge();
                if (TabActiveFX?.IsChecked == true)
                {
                    UpdateActiveFXListUI(); // Refresh the active FX list when its tab is shown
                }
            }
        }


        /// <summary>
        /// Loads the clip's effect state into the effect controls under the _isUpdatingUI guard. A
        /// call made while the guard is already set returns without touching anything, including
        /// the trailing refresh calls.
        /// </summary>
        private void UpdateAudioEffectsUI()
        {
            if (_isUpdatingUI) return;
            _isUpdatingUI = true;
            try
            {
                if (_loadedClip != null)
                {
                    if (TxtAudioEffectTarget != null)
                    {
                        TxtAudioEffectTarget.Text = $"Target: {_loadedClip.Name} ({_loadedClip.Track})";
                    }

                    string effName = _loadedClip.AudioEffectName;
                    // An empty name is searched as "None (Bypass)".
                    if (string.IsNullOrEmpty(effName))
                    {
                        effName = "None (Bypass)";
                    }

                    if (CmbAudioEffectSelect != null)
                    {
                        // The first item whose text contains the name, or is contained in it, is
                        // selected. So an item "None" also matches "None (Bypass)". If nothing
                        // matches, the previous selection stays.
                        for (int i = 0; i < CmbAudioEffectSelect.Items.Count; i++)
                        {
                            if (CmbAudioEffectSelect.Items[i] is ComboBoxItem item)
                            {
                                if (item.Content?.ToString()?.Contains(effName) == true || effName.Contains(item.Content?.ToString() ?? ""))
                                {
                                    CmbAudioEffectSelect.SelectedIndex = i;
                                    break;
                                }
                            }
                        }
                    }

                    if (ChkAudioEffectEnable != null)
                    {
                        ChkAudioEffectEnable.IsChecked = !string.IsNullOrEmpty(_loadedClip.AudioEffectName) && !_loadedClip.AudioEffectName.Equals("None", StringComparison.OrdinalIgnoreCase);
                    }

                    if (ChkEqEnable != null) ChkEqEnable.IsChecked = _loadedClip.EqEnabled;
                    if (SliderEqLow != null) SliderEqLow.Value = _loadedClip.EqLow;
                    if (SliderEqMid != null) SliderEqMid.Value = _loadedClip.EqMid;
                    if (SliderEqHigh != null) SliderEqHigh.Value = _loadedClip.EqHigh;

                    // Bass and treble share one slider, which shows the larger of the two.
                    // Example: bass 3 and treble 5 give slider 5 with the box checked. Both at or
                    // below 0.1 leave it unchecked.
                    if (ChkBassTrebleEnable != null) ChkBassTrebleEnable.IsChecked = (_loadedClip.BassBoost > 0.1 || _loadedClip.TrebleBoost > 0.1);
                    if (SliderAudioGain != null) SliderAudioGain.Value = Math.Max(_loadedClip.BassBoost, _loadedClip.TrebleBoost);

                    if (ChkReverbEnable != null) ChkReverbEnable.IsChecked = _loadedClip.ReverbEnabled;
                    if (SliderReverbMix != null) SliderReverbMix.Value = _loadedClip.ReverbMix;
                    if (SliderReverbRoom != null) SliderReverbRoom.Value = _loadedClip.ReverbRoomSize;

                    if (ChkEchoEnable != null) ChkEchoEnable.IsChecked = _loadedClip.EchoEnabled;
                    if (SliderEchoDelay != null) SliderEchoDelay.Value = _loadedClip.EchoDelayMs;
                    if (SliderEchoDecay != null) SliderEchoDecay.Value = _loadedClip.EchoDecay;

                    if (ChkNoiseReductionEnable != null) ChkNoiseReductionEnable.IsChecked = _loadedClip.NoiseReductionEnabled;
                    if (SliderNoiseReduction != null) SliderNoiseReduction.Value = _loadedClip.NoiseReductionDb;

                    if (ChkCompEnable != null) ChkCompEnable.IsChecked = _loadedClip.CompEnabled;
                    if (SliderDynThresh != null) SliderDynThresh.Value = _loadedClip.CompThreshold;
                    if (SliderDynRatio != null) SliderDynRatio.Value = _loadedClip.CompRatio;

                    // Shifts of 0.05 semitones or less count as off here. The plugin loader uses
                    // 0.01.
                    if (ChkPitchEnable != null) ChkPitchEnable.IsChecked = (Math.Abs(_loadedClip.PitchShiftSemi) > 0.05);
                    if (SliderPitchShift != null) SliderPitchShift.Value = _loadedClip.PitchShiftSemi;

                    // Load effect scope region boundaries from loaded clip state
                    if (_loadedClip.AudioEffectDuration > 0 && _loadedClip.AudioEffectDuration < _loadedClip.DurationSeconds - 0.05)
                    {
                        if (RadioEffScopeRegion != null) RadioEffScopeRegion.IsChecked = true;
                        if (TxtEffRegionStart != null) TxtEffRegionStart.Text = _loadedClip.AudioEffectStartOffset.ToString("F2", CultureInfo.InvariantCulture);
                        if (TxtEffRegionEnd != null) TxtEffRegionEnd.Text = (_loadedClip.AudioEffectStartOffset + _loadedClip.AudioEffectDuration).ToString("F2", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        if (RadioEffScopeFull != null) RadioEffScopeFull.IsChecked = true;
                        if (TxtEffRegionStart != null) TxtEffRegionStart.Text = "0.00";
                        // A clip without a positive duration gets a 3 s end in the box, so the
                        // region fields never show 0–0.
                        double fallbackDuration = _loadedClip.DurationSeconds > 0 ? _loadedClip.DurationSeconds : 3.0;
                        if (TxtEffRegionEnd != null) TxtEffRegionEnd.Text = fallbackDuration.ToString("F2", CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    if (TxtAudioEffectTarget != null)
                    {
                        TxtAudioEffectTarget.Text = "Target: Select a clip to configure";
                    }
                }
            }
            finally
            {
                _isUpdatingUI = false;
            }

            // These run after the flag is cleared, so the change handler sees the freshly loaded
            // values. They run even when no clip is loaded.
            UpdateAudioEffectControlVisibility();
            UpdateEffScopeVisibility();
            HandleAudioEffectParamChange();
        }

        /// <summary>
        /// Copies the clip's values into the plugin controls and rebuilds the slot rack, all inside
        /// the guard. HandlePluginParamChange then runs once, so merely loading commits the clip,
        /// raises ClipPropertyChanged and schedules a render. A WPF Slider coerces Value into its
        /// Minimum–Maximum range, so an out-of-range clip value is written back clamped. A pitch of
        /// 0.005 leaves the box unchecked and is written back as 0.
        /// </summary>
        private void UpdateAudioPluginUI()
        {
            if (_isUpdatingUI) return;
            _isUpdatingUI = true;
            try
            {
                if (_loadedClip != null)
                {
                    if (ChkPluginEqEnable != null) ChkPluginEqEnable.IsChecked = _loadedClip.EqEnabled;
                    if (SliderPluginEqLow != null) SliderPluginEqLow.Value = _loadedClip.EqLow;
                    if (SliderPluginEqMid != null) SliderPluginEqMid.Value = _loadedClip.EqMid;
                    if (SliderPluginEqHigh != null) SliderPluginEqHigh.Value = _loadedClip.EqHigh;

                    if (ChkPluginReverbEnable != null) ChkPluginReverbEnable.IsChecked = _loadedClip.ReverbEnabled;
                    if (SliderPluginReverbMix != null) SliderPluginReverbMix.Value = _loadedClip.ReverbMix;
                    if (SliderPluginReverbRoom != null) SliderPluginReverbRoom.Value = _loadedClip.ReverbRoomSize;

                    if (ChkPluginCompEnable != null) ChkPluginCompEnable.IsChecked = _loadedClip.CompEnabled;
                    if (SliderPluginCompThresh != null) SliderPluginCompThresh.Value = _loadedClip.CompThreshold;
                    if (SliderPluginCompRatio != null) SliderPluginCompRatio.Value = _loadedClip.CompRatio;

                    if (ChkPluginPitchEnable != null) ChkPluginPitchEnable.IsChecked = Math.Abs(_loadedClip.PitchShiftSemi) > 0.01;
                    if (SliderPluginPitchSemi != null) SliderPluginPitchSemi.Value = _loadedClip.PitchShiftSemi;
                }
                // The rack is rebuilt inside the guard, so controls it sets do not trigger plugin
                // commits before the single call below.
                RenderPluginSlotsRack();
            }
            finally
            {
                _isUpdatingUI = false;
            }

            HandlePluginParamChange();
        }

        // Helper to retrieve cached plugin slots list for a track
        public static List<AudioPluginSlotItem> GetTrackPluginSlots(string trackId)
        {
            if (string.IsNullOrWhiteSpace(trackId)) return null;
            // Keys are scanned one by one, so the match ignores case whatever comparer the map was
            // built with. If keys differ only by case, the first one in enumeration order wins.
            foreach (var kvp in _trackPluginChains)
            {
                // The id must equal a channel key, ignoring case. A blank id or no hit returns
                // null. The list returned is the stored one, so changes to it change the cached
                // chain.
                if (string.Equals(kvp.Key, trackId, StringComparison.OrdinalIgnoreCase))
                {
                    return kvp.Value;
                }
            }
            return null;
        }

        // Helper to retrieve or create plugin slots list
        private List<AudioPluginSlotItem> GetOrCreateTrackSlots(string targetChannel)
        {
            // A blank channel name falls back to "Master Bus", so every caller gets a list.
            if (string.IsNullOrWhiteSpace(targetChannel)) targetChannel = "Master Bus";
            // This lookup uses the map's own key comparison, whereas GetTrackPluginSlots compares
            // keys ignoring case.
            if (!_trackPluginChains.TryGetValue(targetChannel, out var slots))
            {
                slots = new List<AudioPluginSlotItem>();
                // A new chain always has eight disabled "(None)" native slots, numbered 1 to 8
                // with DryWet at 100.
                for (int i = 1; i <= 8; i++)
                {
                    slots.Add(new AudioPluginSlotItem
                    {
                        SlotNumber = i,
                        PluginName = "(None)",
                        PluginType = "Native",
                        IsEnabled = false,
                        DryWet = 100
                    });
                }
                // The list is stored under the key exactly as passed before it is returned. Later
                // calls and GetTrackPluginSlots then hand back this same list, so edits to its
                // slots persist in the chain.
                _trackPluginChains[targetChannel] = slots;
            }
            return slots;
        }
    }
}
