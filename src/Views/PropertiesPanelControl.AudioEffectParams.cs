/*
 * Connects the panel's audio controls to the timeline and to the loaded clip. Mixer handlers find
 * the timeline by walking up to the enclosing VideoEditorView, write volume, balance, mute or solo
 * for a track id taken from the control's Tag, then refresh the mixer UI and live playback audio.
 * Clip sliders and effect parameter controls write into _loadedClip, raise ClipPropertyChanged and
 * schedule an FX render. Every value-change and selection handler returns early while
 * _isUpdatingUI is set, so programmatic refreshes do not write back into the model. The effect
 * picker decides which parameter groups are shown, and the scope radio buttons choose between a
 * whole-clip effect and a region of the clip.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PeltaTix.Models;
using PeltaTix.Services;

namespace PeltaTix.Views;

public partial class PropertiesPanelControl : UserControl
{
    /// <summary>
    /// The slider's Tag names the track: "Master" sets MasterVolumeDb, and any other id goes to
    /// SetTrackVolume. The label shows a "+" only for non-negative values, then the value truncated
    /// toward zero, so 3.7 shows "+3 dB", -2.6 shows "-2 dB" and -0.4 shows "0 dB".
    /// </summary>
    private void TrackVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Set while the panel fills its controls from the model, so those programmatic value
        // changes are not written back to the timeline.
        if (_isUpdatingUI) return;
        if (sender is Slider slider && slider.Tag is string trackId)
        {
            // If the panel is not hosted inside a VideoEditorView, or that view has no timeline
            // yet, the handler does nothing.
            var editor = FindParent<VideoEditorView>(this);
            var timeline = editor?.TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                if (trackId == "Master")
                {
                    timeline.MasterVolumeDb = e.NewValue;
                    if (TxtVolMaster != null) TxtVolMaster.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                }
                else
                {
                    // An id other than the five with labels below still reaches the timeline, but
                    // no label text is updated for it.
                    timeline.SetTrackVolume(trackId, e.NewValue);
                    if (trackId == "V1" && TxtVolV1 != null) TxtVolV1.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                    else if (trackId == "V2" && TxtVolV2 != null) TxtVolV2.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                    else if (trackId == "A1" && TxtVolA1 != null) TxtVolA1.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                    else if (trackId == "A2" && TxtVolA2 != null) TxtVolA2.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                    else if (trackId == "A3" && TxtVolA3 != null) TxtVolA3.Text = $"{(e.NewValue >= 0 ? "+" : "")}{(int)e.NewValue} dB";
                }
                // Pushes the new mixer state into playback that is already running, so the change
                // is heard without restarting.
                editor?.UpdateLivePlaybackAudio();
            }
        }
    }

    /// <summary>
    /// Follows the same routing as the volume handler, but for pan; the label text is computed once
    /// and shared by whichever label matches the track id.
    /// </summary>
    private void TrackBal_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingUI) return;
        if (sender is Slider slider && slider.Tag is string trackId)
        {
            var editor = FindParent<VideoEditorView>(this);
            var timeline = editor?.TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                string balText = FormatBalanceText(e.NewValue);
                if (trackId == "Master")
                {
                    timeline.MasterBalance = e.NewValue;
                    if (TxtBalMaster != null) TxtBalMaster.Text = balText;
                }
                else
                {
                    timeline.SetTrackBalance(trackId, e.NewValue);
                    if (trackId == "V1" && TxtBalV1 != null) TxtBalV1.Text = balText;
                    else if (trackId == "V2" && TxtBalV2 != null) TxtBalV2.Text = balText;
                    else if (trackId == "A1" && TxtBalA1 != null) TxtBalA1.Text = balText;
                    else if (trackId == "A2" && TxtBalA2 != null) TxtBalA2.Text = balText;
                    else if (trackId == "A3" && TxtBalA3 != null) TxtBalA3.Text = balText;
                }
                editor?.UpdateLivePlaybackAudio();
            }
        }
    }

    /// <summary>
    /// Toggles mute by reading the current state and writing its opposite. A click has no
    /// _isUpdatingUI guard because it cannot come from a programmatic refresh.
    /// </summary>
    private void TrackMute_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string trackId)
        {
            var editor = FindParent<VideoEditorView>(this);
            var timeline = editor?.TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                if (trackId == "Master")
                {
                    timeline.MasterMuted = !timeline.MasterMuted;
                }
                else
                {
                    bool current = timeline.IsTrackMuted(trackId);
                    timeline.SetTrackMuted(trackId, !current);
                }
                // Refreshes the whole mixer because the button's look depends on the new muted
                // state, which this handler does not set on the button itself.
                UpdateAudioMixerUI();
                editor?.UpdateLivePlaybackAudio();
            }
        }
    }

    /// <summary>
    /// Toggles solo for the tagged track. It has no Master branch, so a "Master" tag is passed to
    /// the solo calls like any other track id.
    /// </summary>
    private void TrackSolo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string trackId)
        {
            var editor = FindParent<VideoEditorView>(this);
            var timeline = editor?.TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                bool current = timeline.IsTrackSolo(trackId);
                timeline.SetTrackSolo(trackId, !current);
                UpdateAudioMixerUI();
                editor?.UpdateLivePlaybackAudio();
                // The message is chosen from the state before the toggle: if solo was already on,
                // it has just been removed.
                SetStatusMessage(current ? $"Solo removed from {trackId}." : $"Solo activated on {trackId}.");
            }
        }
    }

    /// <summary>
    /// Opens the audio plugin tab and points it at the channel named in the button's Tag.
    /// </summary>
    private void BtnOpenTrackFx_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string trackId)
        {
            if (TabAudioPlugin != null)
            {
                // The tab is checked before the channel is selected, so the plugin view is showing
                // when its target changes.
                TabAudioPlugin.IsChecked = true;
            }
            SelectPluginTargetChannel(trackId);
        }
    }

    /// <summary>
    /// Applies a fixed volume set to the master and the five named tracks. Balance, mute and solo
    /// are left unchanged.
    /// </summary>
    private void CmbMixerPresets_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingUI) return;
        var editor = FindParent<VideoEditorView>(this);
        var timeline = editor?.TimelineTool?.InnerTimelineControl;
        if (timeline == null) return;

        // A missing combo box counts as index 0, the Flat preset. An index outside 0–4, such as -1
        // after the selection is cleared, changes no volumes but still refreshes the UI and shows
        // the status message.
        int presetIdx = CmbMixerPresets?.SelectedIndex ?? 0;
        switch (presetIdx)
        {
            case 0: // Flat
                timeline.MasterVolumeDb = 0;
                timeline.SetTrackVolume("V1", 0);
                timeline.SetTrackVolume("V2", 0);
                timeline.SetTrackVolume("A1", 0);
                timeline.SetTrackVolume("A2", 0);
                timeline.SetTrackVolume("A3", 0);
                break;
            case 1: // Vocal
                timeline.MasterVolumeDb = 0;
                timeline.SetTrackVolume("V1", -2);
                timeline.SetTrackVolume("V2", -4);
                timeline.SetTrackVolume("A1", 3);   // vocal boost
                timeline.SetTrackVolume("A2", -10); // music ducking
                timeline.SetTrackVolume("A3", -6);  // sfx ducking
                break;
            case 2: // Cinematic
                timeline.MasterVolumeDb = 1;
                timeline.SetTrackVolume("V1", 0);
                timeline.SetTrackVolume("V2", 0);
                timeline.SetTrackVolume("A1", 2);
                timeline.SetTrackVolume("A2", 3); // slight music boost
                timeline.SetTrackVolume("A3", 0);
                break;
            case 3: // Podcast
                timeline.MasterVolumeDb = 0;
                timeline.SetTrackVolume("V1", 0);
                timeline.SetTrackVolume("V2", 0);
                timeline.SetTrackVolume("A1", 1);
                timeline.SetTrackVolume("A2", -2);
                timeline.SetTrackVolume("A3", 2);
                break;
            case 4: // Game Trailer
                timeline.MasterVolumeDb = -3;
                timeline.SetTrackVolume("V1", -4);
                timeline.SetTrackVolume("V2", -4);
                timeline.SetTrackVolume("A1", 2);
                timeline.SetTrackVolume("A2", -12);
                timeline.SetTrackVolume("A3", -8);
                break;
        }
        UpdateAudioMixerUI();
        editor?.UpdateLivePlaybackAudio();
        // Falls back to "Mixer Preset" when the selected item is not a ComboBoxItem, so the
        // message is never blank.
        SetStatusMessage($"Applied mixer preset: {(CmbMixerPresets?.SelectedItem as ComboBoxItem)?.Content ?? "Mixer Preset"}");
    }

    private void BtnAddTrackFromMixer_Click(object sender, RoutedEventArgs e)
    {
        var editor = FindParent<VideoEditorView>(this);
        var timeline = editor?.TimelineTool?.InnerTimelineControl;
        if (timeline != null)
        {
            // Adds a track of kind "Audio" with no second argument, then refreshes the mixer so it
            // can show the new track. Live playback audio is not updated here.
            timeline.AddTrack("Audio", null);
            UpdateAudioMixerUI();
            SetStatusMessage("Added new Audio Track to timeline.");
        }
    }

    /// <summary>
    /// Returns master and the five named tracks to 0 dB, centre balance, unmuted and not soloed.
    /// </summary>
    private void BtnResetAudioMixer_Click(object sender, RoutedEventArgs e)
    {
        var editor = FindParent<VideoEditorView>(this);
        var timeline = editor?.TimelineTool?.InnerTimelineControl;
        if (timeline != null)
        {
            timeline.MasterVolumeDb = 0;
            timeline.MasterBalance = 0;
            timeline.MasterMuted = false;

            // Only these five ids are reset, so tracks with other ids keep their settings.
            foreach (var trackId in new[] { "V1", "V2", "A1", "A2", "A3" })
            {
                timeline.SetTrackVolume(trackId, 0);
                timeline.SetTrackBalance(trackId, 0);
                timeline.SetTrackMuted(trackId, false);
                timeline.SetTrackSolo(trackId, false);
            }

            if (CmbMixerPresets != null)
            {
                // If the index actually changes, WPF raises the preset selection handler, which is
                // not blocked here, and it applies Flat again with the same 0 dB volumes.
                CmbMixerPresets.SelectedIndex = 0;
            }

            UpdateAudioMixerUI();
            editor?.UpdateLivePlaybackAudio();
            SetStatusMessage("Audio Track Mixer reset to default (0 dB, Center).");
        }
    }

    /// <summary>
    /// The sender's identity decides which clip property changes. Volume shows as a truncated
    /// percent (85.9 gives "85%"), pan uses the shared balance text, and fades use one decimal
    /// (2.46 gives "2.5s").
    /// </summary>
    private void ClipAudio_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Needs a loaded clip because every branch writes to it.
        if (_isUpdatingUI || _loadedClip == null) return;
        var editor = FindParent<VideoEditorView>(this);

        if (sender == SliderClipVolume)
        {
            _loadedClip.Volume = e.NewValue;
            if (TxtClipVolume != null) TxtClipVolume.Text = $"{(int)e.NewValue}%";
        }
        else if (sender == SliderClipPan)
        {
            _loadedClip.AudioPan = e.NewValue;
            if (TxtClipPan != null) TxtClipPan.Text = FormatBalanceText(e.NewValue);
        }
        else if (sender == SliderClipFadeIn)
        {
            _loadedClip.FadeInDuration = e.NewValue;
            if (TxtClipFadeIn != null) TxtClipFadeIn.Text = $"{e.NewValue:F1}s";
        }
        else if (sender == SliderClipFadeOut)
        {
            _loadedClip.FadeOutDuration = e.NewValue;
            if (TxtClipFadeOut != null) TxtClipFadeOut.Text = $"{e.NewValue:F1}s";
        }

        // Raised after any sender, even one that matched no branch, so listeners always see the
        // clip after a slider event.
        ClipPropertyChanged?.Invoke(this, _loadedClip);
        editor?.UpdateLivePlaybackAudio();
    }

    /// <summary>
    /// A user change of effect only alters which parameter groups are visible. Nothing is written
    /// to the clip until a parameter handler runs.
    /// </summary>
    private void CmbAudioEffectSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingUI) return;

        UpdateAudioEffectControlVisibility();
    }

    /// <summary>
    /// All seven groups are collapsed first, then each one is shown on its own if the selected name
    /// contains one of its keywords or the loaded clip already has that block active, so several
    /// groups can be visible at once. Contains is case-sensitive, so "None (Bypass)" does not match
    /// "Pass".
    /// </summary>
    private void UpdateAudioEffectControlVisibility()
    {
        string effectName = (CmbAudioEffectSelect?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "None (Bypass)";

        if (BoxBassTrebleControls != null) BoxBassTrebleControls.Visibility = Visibility.Collapsed;
        if (BoxEqControls != null) BoxEqControls.Visibility = Visibility.Collapsed;
        if (BoxReverbControls != null) BoxReverbControls.Visibility = Visibility.Collapsed;
        if (BoxEchoControls != null) BoxEchoControls.Visibility = Visibility.Collapsed;
        if (BoxNoiseReductionControls != null) BoxNoiseReductionControls.Visibility = Visibility.Collapsed;
        if (BoxDynamicsControls != null) BoxDynamicsControls.Visibility = Visibility.Collapsed;
        if (BoxPitchControls != null) BoxPitchControls.Visibility = Visibility.Collapsed;

        // Map Equalizer checkbox
        if (effectName.Contains("Equalizer") || effectName.Contains("EQ") || (_loadedClip?.EqEnabled == true))
        {
            // A clip with EQ enabled keeps the EQ group visible even when the selected effect is
            // "None (Bypass)".
            if (BoxEqControls != null) BoxEqControls.Visibility = Visibility.Visible;
        }

        // Map Bass / Treble
        if (effectName.Contains("Bass") || effectName.Contains("Treble") || effectName.Contains("Pass") || (_loadedClip != null && (_loadedClip.BassBoost > 0.1 || _loadedClip.TrebleBoost > 0.1)))
        {
            if (BoxBassTrebleControls != null)
            {
                BoxBassTrebleControls.Visibility = Visibility.Visible;
                // The header shows the selected effect name, which may read "None (Bypass)" when
                // the group is shown only because the clip has a boost above 0.1.
                if (TxtBoostHeader != null) TxtBoostHeader.Text = effectName;
            }
        }

        // Map Reverb
        if (effectName.Contains("Reverb") || effectName.Contains("Chorus") || (_loadedClip?.ReverbEnabled == true))
        {
            if (BoxReverbControls != null)
            {
                BoxReverbControls.Visibility = Visibility.Visible;
                if (TxtReverbHeader != null) TxtReverbHeader.Text = effectName;
            }
        }

        // Map Echo / Delay
        if (effectName.Contains("Echo") || effectName.Contains("Delay") || (_loadedClip?.EchoEnabled == true))
        {
            if (BoxEchoControls != null) BoxEchoControls.Visibility = Visibility.Visible;
        }

        // Map Noise Reduction
        if (effectName.Contains("Noise") || effectName.Contains("Gate") || (_loadedClip?.NoiseReductionEnabled == true))
        {
            if (BoxNoiseReductionControls != null) BoxNoiseReductionControls.Visibility = Visibility.Visible;
        }

        // Map Compressor / Limiter / De-Esser
        if (effectName.Contains("Compressor") || effectName.Contains("Limiter") || effectName.Contains("De-Esser") || (_loadedClip?.CompEnabled == true))
        {
            if (BoxDynamicsControls != null) BoxDynamicsControls.Visibility = Visibility.Visible;
        }

        // Map Pitch Shift / Vocal Adjuster
        if (effectName.Contains("Pitch") || effectName.Contains("Vocal") || (_loadedClip != null && Math.Abs(_loadedClip.PitchShiftSemi) > 0.05))
        {
            // A clip's pitch shift counts as active only beyond ±0.05 semitones, so tiny slider
            // leftovers do not keep the group open.
            if (BoxPitchControls != null) BoxPitchControls.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Click-style overload, so checkboxes and buttons can share the same handler name as the
    /// sliders.
    /// </summary>
    private void AudioEffectParam_Changed(object sender, RoutedEventArgs e)
    {
        HandleAudioEffectParamChange();
    }

    /// <summary>
    /// Slider overload; both overloads end in the same method.
    /// </summary>
    private void AudioEffectParam_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        HandleAudioEffectParamChange();
    }

    /// <summary>
    /// Updates every value label first, so the text stays correct even with no clip loaded. It then
    /// copies all parameters into the clip, notifies listeners and playback, and schedules an FX
    /// render.
    /// </summary>
    private void HandleAudioEffectParamChange()
    {
        if (_isUpdatingUI) return;

        // Update slider value texts
        if (SliderAudioGain != null && TxtAudioGain != null) TxtAudioGain.Text = $"{(int)SliderAudioGain.Value} dB";
        if (SliderAudioFreq != null && TxtAudioFreq != null) TxtAudioFreq.Text = $"{(int)SliderAudioFreq.Value} Hz";
        if (SliderEqLow != null && TxtEqLow != null) TxtEqLow.Text = $"{(int)SliderEqLow.Value} dB";
        if (SliderEqMid != null && TxtEqMid != null) TxtEqMid.Text = $"{(int)SliderEqMid.Value} dB";
        if (SliderEqHigh != null && TxtEqHigh != null) TxtEqHigh.Text = $"{(int)SliderEqHigh.Value} dB";
        if (SliderReverbMix != null && TxtReverbMix != null) TxtReverbMix.Text = $"{(int)SliderReverbMix.Value}%";
        if (SliderReverbRoom != null && TxtReverbRoom != null) TxtReverbRoom.Text = $"{(int)SliderReverbRoom.Value}%";
        if (SliderEchoDelay != null && TxtEchoDelay != null) TxtEchoDelay.Text = $"{(int)SliderEchoDelay.Value} ms";
        // Decay uses two decimals and the ratio one, so a ratio of 4 shows "4.0:1".
        if (SliderEchoDecay != null && TxtEchoDecay != null) TxtEchoDecay.Text = $"{SliderEchoDecay.Value:F2}";
        if (SliderNoiseReduction != null && TxtNoiseReduction != null) TxtNoiseReduction.Text = $"{(int)SliderNoiseReduction.Value} dB";
        if (SliderDynThresh != null && TxtDynThresh != null) TxtDynThresh.Text = $"{(int)SliderDynThresh.Value} dB";
        if (SliderDynRatio != null && TxtDynRatio != null) TxtDynRatio.Text = $"{SliderDynRatio.Value:F1}:1";
        if (SliderPitchShift != null && TxtPitchShift != null) TxtPitchShift.Text = $"{(int)SliderPitchShift.Value} st";

        if (_loadedClip != null)
        {
            SyncEffectParamsToClip(_loadedClip);

            // Active keyframing on Pitch Shift
            if (SliderPitchShift != null)
            {
                // Pitch shift is the only effect parameter passed to the keyframe update.
                UpdateKeyframeIfActive("PitchShiftSemi", SliderPitchShift.Value);
            }

            var editor = FindParent<VideoEditorView>(this);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
            editor?.UpdateLivePlaybackAudio();

            // Render physical FX file in background
            ScheduleAudioFxRender(_loadedClip);
            
            // Update Active FX tab badge and tracking panel if it's open
            UpdateActiveFXTabBadge();
            // The active-FX list is rebuilt only while its tab is checked, so no work is done for
            // a hidden list.
            if (TabActiveFX != null && TabActiveFX.IsChecked == true)
            {
                UpdateActiveFXListUI();
            }
        }
    }

    /// <summary>
    /// Copies every effect control into the clip, including blocks that do not belong to the
    /// selected effect. A missing control leaves its property unchanged. It also sets the clip's
    /// effect scope.
    /// </summary>
    private void SyncEffectParamsToClip(TimelineClip clip)
    {
        string effectName = (CmbAudioEffectSelect?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "None (Bypass)";
        bool isEnabled = ChkAudioEffectEnable?.IsChecked == true;

        // Master enable
        clip.AudioEffectName = (isEnabled && effectName != "None (Bypass)") ? effectName : "None";

        // Per-block enables
        if (ChkEqEnable != null) clip.EqEnabled = ChkEqEnable.IsChecked == true;
        // EQ band values are stored even when EQ is disabled, so turning it back on restores them.
        if (SliderEqLow != null) clip.EqLow = SliderEqLow.Value;
        if (SliderEqMid != null) clip.EqMid = SliderEqMid.Value;
        if (SliderEqHigh != null) clip.EqHigh = SliderEqHigh.Value;

        // Only an explicit false clears the boosts. An indeterminate checkbox or a missing one
        // falls through to the slider branch.
        if (ChkBassTrebleEnable != null && ChkBassTrebleEnable.IsChecked == false)
        {
            clip.BassBoost = 0;
            clip.TrebleBoost = 0;
        }
        else
        {
            if (SliderAudioGain != null)
            {
                // One gain slider serves both boosts: the substring routes it to bass, treble or
                // both, and AudioEffectParam1 always receives it.
                if (effectName.Contains("Bass")) clip.BassBoost = SliderAudioGain.Value;
                if (effectName.Contains("Treble")) clip.TrebleBoost = SliderAudioGain.Value;
                clip.AudioEffectParam1 = SliderAudioGain.Value;
            }
        }
        if (SliderAudioFreq != null) clip.AudioEffectParam2 = SliderAudioFreq.Value;

        if (ChkReverbEnable != null) clip.ReverbEnabled = ChkReverbEnable.IsChecked == true;
        if (SliderReverbMix != null) clip.ReverbMix = SliderReverbMix.Value;
        if (SliderReverbRoom != null) clip.ReverbRoomSize = SliderReverbRoom.Value;

        if (ChkEchoEnable != null) clip.EchoEnabled = ChkEchoEnable.IsChecked == true;
        if (SliderEchoDelay != null) clip.EchoDelayMs = SliderEchoDelay.Value;
        if (SliderEchoDecay != null) clip.EchoDecay = SliderEchoDecay.Value;

        if (ChkNoiseReductionEnable != null) clip.NoiseReductionEnabled = ChkNoiseReductionEnable.IsChecked == true;
        if (SliderNoiseReduction != null) clip.NoiseReductionDb = SliderNoiseReduction.Value;

        if (ChkCompEnable != null) clip.CompEnabled = ChkCompEnable.IsChecked == true;
        if (SliderDynThresh != null) clip.CompThreshold = SliderDynThresh.Value;
        if (SliderDynRatio != null) clip.CompRatio = SliderDynRatio.Value;

        // As with the boosts, only an explicit false bypasses pitch. A null check state keeps the
        // slider value.
        if (ChkPitchEnable != null && ChkPitchEnable.IsChecked == false)
        {
            clip.PitchShiftSemi = 0; // Bypass
        }
        else if (SliderPitchShift != null)
        {
            clip.PitchShiftSemi = SliderPitchShift.Value;
        }

        // Apply Effect Scope to timeline clip
        if (RadioEffScopeRegion?.IsChecked == true)
        {
            // Region scope: start and end come from the text boxes, parsed with the invariant
            // culture, and the clip length or 3 s is used when parsing fails. With a 10 s clip,
            // start "2" and end "1" give end 5 and duration 3; start "9.95" and end "10" give
            // 0.05, which is raised to 0.1. A start past the clip end also ends at 0.1 after end
            // is clamped.
            double start = 0;
            double end = clip.DurationSeconds > 0 ? clip.DurationSeconds : 3.0;
            if (double.TryParse(TxtEffRegionStart?.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pS)) start = Math.Max(0, pS);
            if (double.TryParse(TxtEffRegionEnd?.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pE)) end = pE;
            if (end <= start) end = start + 3.0;
            if (clip.DurationSeconds > 0 && end > clip.DurationSeconds) end = clip.DurationSeconds;

            clip.AudioEffectStartOffset = start;
            clip.AudioEffectDuration = Math.Max(0.1, end - start);
        }
        else
        {
            clip.AudioEffectStartOffset = 0;
            // -1 is the sentinel for an effect that covers the whole clip.
            clip.AudioEffectDuration = -1; // Whole clip
        }

        // Update Active FX tab badge
        UpdateActiveFXTabBadge();
        // Here the list refresh depends on the panel's visibility rather than on the tab's checked
        // state, which HandleAudioEffectParamChange uses.
        if (PanelActiveFX != null && PanelActiveFX.Visibility == Visibility.Visible)
        {
            UpdateActiveFXListUI();
        }
    }

    /// <summary>
    /// The start and end inputs are shown only while region scope is chosen.
    /// </summary>
    private void UpdateEffScopeVisibility()
    {
        if (BoxEffRegionInputs != null)
        {
            BoxEffRegionInputs.Visibility = (RadioEffScopeRegion?.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Applies the same scope rules as SyncEffectParamsToClip to the loaded clip, then notifies
    /// listeners, updates playback and schedules a render. The two copies must stay in step.
    /// </summary>
    private void ApplyEffScopeToClip()
    {
        if (_loadedClip == null) return;

        if (RadioEffScopeRegion?.IsChecked == true)
        {
            double start = 0;
            double end = _loadedClip.DurationSeconds > 0 ? _loadedClip.DurationSeconds : 3.0;

            if (double.TryParse(TxtEffRegionStart?.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedStart))
                start = Math.Max(0, parsedStart);
            if (double.TryParse(TxtEffRegionEnd?.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedEnd))
                end = parsedEnd;

            if (end <= start) end = start + 3.0;
            if (_loadedClip.DurationSeconds > 0 && end > _loadedClip.DurationSeconds)
                end = _loadedClip.DurationSeconds;

            _loadedClip.AudioEffectStartOffset = start;
            _loadedClip.AudioEffectDuration = Math.Max(0.1, end - start);
        }
        else
        {
            _loadedClip.AudioEffectStartOffset = 0;
            _loadedClip.AudioEffectDuration = -1; // Whole clip
        }

        var editor = FindParent<VideoEditorView>(this);
        ClipPropertyChanged?.Invoke(this, _loadedClip);
        editor?.UpdateLivePlaybackAudio();

        ScheduleAudioFxRender(_loadedClip);
    }

    /// <summary>
    /// Visibility is updated before the scope is applied, so the region inputs appear even when no
    /// clip is loaded and the apply step returns early.
    /// </summary>
    private void EffScope_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingUI) return;
        UpdateEffScopeVisibility();
        ApplyEffScopeToClip();
    }
}
