/*
 * Implements the timeline's clip-editing actions: clip duration, Ken Burns motion, rotation, text
 * placement and animation, volume, normalisation, pan, fades and audio effect presets. Most
 * mutating actions follow one order: return early on a null clip, call RaiseTimelineChanged before
 * any field changes, change the clip, call RedrawClips, find the enclosing VideoEditorView with
 * FindParent to refresh its preview and properties panel, then call FlushUndoState and set a
 * status message. The Focus methods only set SelectedClip and open a properties tab or panel, with
 * no undo step. The two audio effect methods also start an asynchronous render and reload the
 * processed audio on the UI thread when it finishes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PeltaTix;
using PeltaTix.Helpers;

namespace PeltaTix.Views;

/// <summary>
/// Host Controller for timeline editing operations.
/// </summary>
public partial class TimelineContainerControl : System.Windows.Controls.UserControl, ITimelineAudioContext
{
    /// <summary>
    /// Shows a modal dialog with a slider limited to 0.5–60 seconds. Only OK changes the clip,
    /// through SetClipDuration, so the dialog shares that method's undo and redraw path; Cancel
    /// leaves the clip untouched.
    /// </summary>
    public void PromptChangeClipDuration(TimelineClip clip)
    {
        if (clip == null) return;

        // The first letter of the track name picks the title word: a track starting with "P" gives
        // "Photo", one starting with "T" gives "Text", and any other gives "Clip".
        string clipType = clip.Track.StartsWith("P") ? "Photo" : (clip.Track.StartsWith("T") ? "Text" : "Clip");
        var win = CreateDarkDialog($"Change {clipType} Duration", 320, 160);

        var panel = new StackPanel { Margin = new Thickness(15) };
        var label = new TextBlock { Text = $"Duration: {clip.DurationSeconds:F1}s", Margin = new Thickness(0, 0, 0, 10), Foreground = System.Windows.Media.Brushes.White, FontSize = 12 };
        var slider = new Slider { Minimum = 0.5, Maximum = 60.0, Value = clip.DurationSeconds, Margin = new Thickness(0, 0, 0, 15) };
        // The label follows the slider live, so the user sees the value before committing it.
        slider.ValueChanged += (s, e) => label.Text = $"Duration: {slider.Value:F1}s";

        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var btnOk = new Button { Content = "OK", Width = 75, Height = 25, Margin = new Thickness(0, 0, 10, 0), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 48)), Foreground = System.Windows.Media.Brushes.White };
        var btnCancel = new Button { Content = "Cancel", Width = 75, Height = 25, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 48)), Foreground = System.Windows.Media.Brushes.White };

        // DialogResult is set before Close so that ShowDialog returns true for OK and false for
        // Cancel.
        btnOk.Click += (s, e) =>
        {
            SetClipDuration(clip, slider.Value);
            win.DialogResult = true; win.Close();
        };
        btnCancel.Click += (s, e) => { win.DialogResult = false; win.Close(); };

        btnPanel.Children.Add(btnOk); btnPanel.Children.Add(btnCancel);
        panel.Children.Add(label); panel.Children.Add(slider); panel.Children.Add(btnPanel);
        win.Content = panel; win.ShowDialog();
    }

    /// <summary>
    /// Durations of 0.05 seconds or less are ignored, and there is no upper bound here. Only
    /// DurationSeconds changes: keyframes placed earlier, such as Ken Burns end points, keep their
    /// old time offsets.
    /// </summary>
    public void SetClipDuration(TimelineClip clip, double newDuration)
    {
        if (clip == null || newDuration <= 0.05) return;
        // Called before the clip is modified and paired with FlushUndoState after it, the same
        // bracket every editing action in this class uses.
        RaiseTimelineChanged();

        clip.DurationSeconds = newDuration;
        RedrawClips();

        // The parent editor may be absent, so each refresh step is null-conditional and the clip
        // change still stands without it.
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PropertiesPanel?.SetClipInfo(clip.Name, $"{clip.Track} track • {clip.DurationSeconds:F1}s duration");
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage($"Set duration of '{clip.Name}' to {clip.DurationSeconds:F1}s.");
    }

    /// <summary>
    /// Replaces any Scale, TextPositionX and TextPositionY keyframes with a two-point animation
    /// from offset 0 to the clip's current duration. For example, ZoomIn on an 8 s clip gives Scale
    /// 100 at 0 s and 125 at 8 s. Both pans hold Scale at 115 and move TextPositionX between -60
    /// and 60.
    /// </summary>
    public void ApplyKenBurnsMotion(TimelineClip clip, string motionType)
    {
        if (clip == null) return;
        RaiseTimelineChanged();

        // Removing these three properties first stops a new preset from mixing with keyframes left
        // by an earlier one. TextPositionY keyframes are removed but no branch adds new ones.
        clip.Keyframes.RemoveAll(k => k.Property == "Scale" || k.Property == "TextPositionX" || k.Property == "TextPositionY");
        // The end keyframes are placed at the duration as it is at call time.
        double d = clip.DurationSeconds;

        if (motionType == "ZoomIn")
        {
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "Scale", Value = 100.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "Scale", Value = 125.0 });
        }
        else if (motionType == "ZoomOut")
        {
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "Scale", Value = 125.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "Scale", Value = 100.0 });
        }
        else if (motionType == "PanLeftToRight")
        {
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "Scale", Value = 115.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "TextPositionX", Value = -60.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "Scale", Value = 115.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "TextPositionX", Value = 60.0 });
        }
        else if (motionType == "PanRightToLeft")
        {
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "Scale", Value = 115.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "TextPositionX", Value = 60.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "Scale", Value = 115.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "TextPositionX", Value = -60.0 });
        }
        else
        {
            // Any unrecognised name, including "Static", leaves the clip with no motion keyframes
            // and resets the static scale and position.
            clip.Scale = 100.0; clip.TextPositionX = 0.0; clip.TextPositionY = 0.0;
        }

        RedrawClips();
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PreviewArea?.ForceRefreshRender();
        parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage(motionType == "Static" ? "Ken Burns motion cleared." : $"Ken Burns motion '{motionType}' applied to photo.");
    }

    public void RotateClip(TimelineClip clip, double deltaDegrees)
    {
        if (clip == null) return;
        RaiseTimelineChanged();
        // The C# remainder keeps the sign of the dividend, so the angle stays in the open range
        // -360 to 360: 350 + 20 gives 10, while 10 - 30 gives -20.
        clip.Rotation = (clip.Rotation + deltaDegrees) % 360.0;
        RedrawClips();
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PreviewArea?.ForceRefreshRender();
        parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage($"Rotated clip by {deltaDegrees:0}°. Current: {clip.Rotation:0}°.");
    }

    /// <summary>
    /// Only selects the clip and opens the transform controls. Each control is null-checked, so a
    /// missing tab or expander is skipped without failing.
    /// </summary>
    public void FocusTransformProperties(TimelineClip clip)
    {
        SelectedClip = clip;
        var parentEditor = FindParent<VideoEditorView>(this);
        if (parentEditor?.PropertiesPanel != null)
        {
            if (parentEditor.PropertiesPanel.TabController != null)
                parentEditor.PropertiesPanel.TabController.IsChecked = true;
            if (parentEditor.PropertiesPanel.VideoEffectsExpander != null)
            {
                parentEditor.PropertiesPanel.VideoEffectsExpander.Visibility = Visibility.Visible;
                parentEditor.PropertiesPanel.VideoEffectsExpander.IsExpanded = true;
            }
        }
    }

    public void FocusColorGrading(TimelineClip clip)
    {
        SelectedClip = clip;
        var parentEditor = FindParent<VideoEditorView>(this);
        // The Lumetri tab is made visible before it is checked, because it may start hidden.
        if (parentEditor?.PropertiesPanel != null && parentEditor.PropertiesPanel.TabLumetri != null)
        {
            parentEditor.PropertiesPanel.TabLumetri.Visibility = Visibility.Visible;
            parentEditor.PropertiesPanel.TabLumetri.IsChecked = true;
        }
    }

    public void FocusTextProperties(TimelineClip clip)
    {
        SelectedClip = clip;
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PropertiesPanel?.ShowTextEditPopup(clip);
    }

    /// <summary>
    /// Top and Bottom set only Y and keep the current X, while Left and Right set only X. Center
    /// sets both to 0, and Reset also restores scale to 100 and rotation to 0. Any other value
    /// changes nothing, yet still goes through redraw, undo flush and the status message.
    /// </summary>
    public void AlignTextClip(TimelineClip clip, string alignment)
    {
        if (clip == null) return;
        RaiseTimelineChanged();

        switch (alignment)
        {
            case "Top": clip.TextPositionY = -150.0; break;
            case "Center": clip.TextPositionX = 0.0; clip.TextPositionY = 0.0; break;
            case "Bottom": clip.TextPositionY = 150.0; break;
            case "Left": clip.TextPositionX = -200.0; break;
            case "Right": clip.TextPositionX = 200.0; break;
            case "Reset": clip.TextPositionX = 0.0; clip.TextPositionY = 0.0; clip.Scale = 100.0; clip.Rotation = 0.0; break;
        }

        RedrawClips();
        var parentEditor = FindParent<VideoEditorView>(this);
        // The overlay is rebuilt at the current playhead position, so the new placement shows
        // without moving the playhead.
        parentEditor?.PreviewArea?.SetTextOverlay(clip, _playheadSeconds);
        parentEditor?.PreviewArea?.ForceRefreshRender();
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage($"Aligned text to {alignment}.");
    }

    /// <summary>
    /// Each branch sets only the fields it names, so settings from an earlier preset stay in place.
    /// For example, Fade's out transition remains after switching to Typewriter. Only the fallback
    /// branch clears both transitions.
    /// </summary>
    public void SetTextAnimationPreset(TimelineClip clip, string animName)
    {
        if (clip == null) return;
        RaiseTimelineChanged();

        // IsAnimatedText is true for any name other than "None", including names that no branch
        // recognises.
        clip.IsAnimatedText = animName != "None";
        clip.TextLoopAnimation = animName;

        if (animName == "Typewriter")
        {
            clip.TransitionInType = "Typewriter";
            // The typewriter reveal takes half the clip but at most 2 s: a 3 s clip gets 1.5 s,
            // and a 10 s clip gets 2 s.
            clip.TransitionInDuration = Math.Min(2.0, clip.DurationSeconds / 2.0);
        }
        else if (animName == "Fade")
        {
            clip.TransitionInType = "Fade";
            clip.TransitionInDuration = 0.8;
            clip.TransitionOutType = "Fade";
            clip.TransitionOutDuration = 0.8;
        }
        else if (animName == "SlideUp")
        {
            clip.TransitionInType = "Slide";
            clip.TransitionInDuration = 0.6;
        }
        else if (animName == "Bounce")
        {
            clip.TextLoopAnimation = "Bounce";
            clip.TextLoopSpeed = 1.0;
        }
        else
        {
            clip.TransitionInType = "None";
            clip.TransitionOutType = "None";
            clip.TextLoopAnimation = "None";
        }

        RedrawClips();
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PreviewArea?.SetTextOverlay(clip, _playheadSeconds);
        parentEditor?.PreviewArea?.ForceRefreshRender();
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage($"Text animation '{animName}' applied.");
    }

    public void SetClipVolume(TimelineClip clip, double volumePercent)
    {
        if (clip == null) return;
        RaiseTimelineChanged();
        // The volume is clamped to 0–400 percent, so 450 is stored as 400 and -5 as 0.
        clip.Volume = Math.Clamp(volumePercent, 0.0, 400.0);
        RedrawClips();
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
        parentEditor?.UpdateLivePlaybackAudio();
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage($"Clip volume set to {clip.Volume:0}%.");
    }

    /// <summary>
    /// Sets Volume from the largest absolute value in RecordedPeaks and a target level in dB.
    /// </summary>
    public void NormalizeClipAudio(TimelineClip clip, double targetDb)
    {
        if (clip == null) return;
        RaiseTimelineChanged();

        double peak = 0.0;
        // With no recorded peaks, peak stays 0 and the fallback branch is used.
        if (clip.RecordedPeaks != null && clip.RecordedPeaks.Count > 0)
        {
            foreach (var p in clip.RecordedPeaks)
            {
                double absVal = Math.Abs(p.Value);
                if (absVal > peak) peak = absVal;
            }
        }

        double newVol;
        if (peak > 0.001)
        {
            // Converts dB to a linear amplitude. For example, -1 dB gives about 0.891, so a peak
            // of 0.5 gives a gain of about 1.78 and a volume of 178%.
            double linearTarget = Math.Pow(10.0, targetDb / 20.0);
            double gainFactor = linearTarget / peak;
            // The gain scales 100% rather than the current volume, so normalising again gives the
            // same result. The result is kept between 10% and 350%.
            newVol = Math.Clamp(100.0 * gainFactor, 10.0, 350.0);
        }
        else
        {
            // For silent or unmeasured audio, the target level alone sets the volume, kept between
            // 10% and 300%. For example, -6 dB gives about 50%.
            newVol = Math.Clamp(100.0 * Math.Pow(10.0, targetDb / 20.0), 10.0, 300.0);
        }

        clip.Volume = newVol;
        RedrawClips();
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
        parentEditor?.UpdateLivePlaybackAudio();
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage($"Normalized '{clip.Name}' to {targetDb:0.#} dB (Volume: {clip.Volume:0}%).");
    }

    public void SetClipPan(TimelineClip clip, double pan)
    {
        if (clip == null) return;
        RaiseTimelineChanged();
        // The pan is clamped to -100 (full left) through 100 (full right). The status text reports
        // -30 as "30% Left" and 0 as "Center".
        clip.AudioPan = Math.Clamp(pan, -100.0, 100.0);
        RedrawClips();
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
        parentEditor?.UpdateLivePlaybackAudio();
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage($"Clip panning set to {(clip.AudioPan == 0 ? "Center" : (clip.AudioPan < 0 ? $"{Math.Abs(clip.AudioPan):0}% Left" : $"{clip.AudioPan:0}% Right"))}.");
    }

    public void SetClipFades(TimelineClip clip, double fadeIn, double fadeOut)
    {
        if (clip == null) return;
        RaiseTimelineChanged();
        // Each fade is kept between 0 and half the clip's duration, so the two fades together
        // never exceed the clip. For example, on a 6 s clip a fade-in of 5 becomes 3 and a
        // fade-out of -1 becomes 0.
        clip.FadeInDuration = Math.Max(0.0, Math.Min(clip.DurationSeconds / 2.0, fadeIn));
        clip.FadeOutDuration = Math.Max(0.0, Math.Min(clip.DurationSeconds / 2.0, fadeOut));
        RedrawClips();
        var parentEditor = FindParent<VideoEditorView>(this);
        parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
        parentEditor?.UpdateLivePlaybackAudio();
        parentEditor?.FlushUndoState();
        parentEditor?.PropertiesPanel?.SetStatusMessage($"Audio fades applied: In {clip.FadeInDuration:F1}s, Out {clip.FadeOutDuration:F1}s.");
    }

    /// <summary>
    /// Preset names are matched without regard to case. The name and both parameters are stored
    /// before any matching, so an unrecognised name is saved with no other change. Presets only
    /// switch their own settings on, and only "None" switches the others off.
    /// </summary>
    public void ApplyAudioEffectPreset(TimelineClip clip, string effectName, double p1 = 0.0, double p2 = 0.0)
    {
        if (clip == null) return;
        RaiseTimelineChanged();
        clip.AudioEffectName = effectName;
        clip.AudioEffectParam1 = p1;
        clip.AudioEffectParam2 = p2;

        if (effectName.Equals("Vocal Clarity", StringComparison.OrdinalIgnoreCase))
        {
            clip.EqEnabled = true; clip.EqLow = -3.0; clip.EqMid = 3.5; clip.EqHigh = 2.0;
            clip.CompEnabled = true; clip.CompThreshold = -18.0; clip.CompRatio = 2.5;
        }
        else if (effectName.Equals("Noise Suppression", StringComparison.OrdinalIgnoreCase))
        {
            clip.NoiseReductionEnabled = true;
            // A parameter of zero or less selects the preset's default, here 20 dB. The later
            // branches use p1 and p2 the same way.
            clip.NoiseReductionDb = p1 > 0 ? p1 : 20.0;
        }
        else if (effectName.Equals("Bass Boost", StringComparison.OrdinalIgnoreCase))
        {
            clip.BassBoost = p1 > 0 ? p1 : 6.0;
            // The bass boost amount is copied into the low EQ band, so applying this preset
            // overwrites any earlier EqLow value.
            clip.EqEnabled = true; clip.EqLow = clip.BassBoost;
        }
        else if (effectName.Equals("Treble Boost", StringComparison.OrdinalIgnoreCase))
        {
            clip.TrebleBoost = p1 > 0 ? p1 : 6.0;
            clip.EqEnabled = true; clip.EqHigh = clip.TrebleBoost;
        }
        else if (effectName.Equals("Studio Reverb", StringComparison.OrdinalIgnoreCase))
        {
            clip.ReverbEnabled = true; clip.ReverbMix = p1 > 0 ? p1 : 35.0; clip.ReverbRoomSize = p2 > 0 ? p2 : 50.0;
        }
        else if (effectName.Equals("Cathedral Reverb", StringComparison.OrdinalIgnoreCase))
        {
            clip.ReverbEnabled = true; clip.ReverbMix = 60.0; clip.ReverbRoomSize = 85.0;
        }
        else if (effectName.Equals("Echo / Delay", StringComparison.OrdinalIgnoreCase))
        {
            clip.EchoEnabled = true; clip.EchoDelayMs = p1 > 0 ? p1 : 300.0; clip.EchoDecay = p2 > 0 ? p2 : 0.4;
        }
        else if (effectName.Equals("Compressor & Limiter", StringComparison.OrdinalIgnoreCase))
        {
            clip.CompEnabled = true; clip.CompThreshold = -20.0; clip.CompRatio = 4.0;
        }
        else if (effectName.Equals("Deep Voice", StringComparison.OrdinalIgnoreCase))
        {
            clip.PitchShiftSemi = -4.0;
        }
        else if (effectName.Equals("Helium Voice", StringComparison.OrdinalIgnoreCase))
        {
            clip.PitchShiftSemi = 5.0;
        }
        else if (effectName.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            // Writing the canonical name means "none" in any case is stored as "None". A duration
            // of -1 gives the effect scope shown as the entire clip by SetAudioEffectScope.
            clip.AudioEffectName = "None";
            clip.EqEnabled = clip.ReverbEnabled = clip.CompEnabled = clip.EchoEnabled = clip.NoiseReductionEnabled = false;
            clip.PitchShiftSemi = clip.BassBoost = clip.TrebleBoost = clip.NoiseReductionDb = clip.AudioEffectStartOffset = 0.0;
            clip.AudioEffectDuration = -1.0;
        }

        // The editor is looked up before rendering starts, so the completion callback reuses it
        // rather than searching again.
        var view = FindParent<VideoEditorView>(this);
        PeltaTix.Helpers.AudioEffectsEngine.RenderProcessedAudioAsync(clip, p =>
        {
            // Dispatcher.Invoke runs the reload on this control's UI thread. The callback argument
            // p is not used, so only completion matters here.
            this.Dispatcher.Invoke(() => { view?.ReloadProcessedAudio(clip); });
        });

        view?.PropertiesPanel?.RefreshKeyframedControlValues();
        view?.FlushUndoState();
        RedrawClips();
        view?.PropertiesPanel?.SetStatusMessage(effectName == "None" ? "Audio effects removed." : $"Audio effect '{effectName}' applied.");
    }

    /// <summary>
    /// Limits where in the clip the audio effect applies, then renders again as
    /// ApplyAudioEffectPreset does. The start is clamped at 0, while the duration is stored
    /// unchanged.
    /// </summary>
    public void SetAudioEffectScope(TimelineClip clip, double startOffset, double duration)
    {
        if (clip == null) return;
        RaiseTimelineChanged();
        clip.AudioEffectStartOffset = Math.Max(0.0, startOffset);
        clip.AudioEffectDuration = duration;

        var view = FindParent<VideoEditorView>(this);
        PeltaTix.Helpers.AudioEffectsEngine.RenderProcessedAudioAsync(clip, p =>
        {
            this.Dispatcher.Invoke(() => { view?.ReloadProcessedAudio(clip); });
        });

        view?.FlushUndoState();
        RedrawClips();
        view?.PropertiesPanel?.RefreshKeyframedControlValues();
        // A duration of zero or less is reported as the whole clip. Otherwise the range is built
        // from the start offset as passed, before clamping: a start of 2 and a duration of 3 show
        // "2.0s - 5.0s".
        string scopeStr = duration <= 0 ? "Entire Clip" : $"{startOffset:F1}s - {(startOffset + duration):F1}s";
        view?.PropertiesPanel?.SetStatusMessage($"Audio effect active region set to: {scopeStr}");
    }

    /// <summary>
    /// Selects the clip and hands it to the properties panel's audio view, with no undo step.
    /// </summary>
    public void FocusAudioEffectsPanel(TimelineClip clip)
    {
        SelectedClip = clip;
        FindParent<VideoEditorView>(this)?.PropertiesPanel?.ShowAudioProperties(clip);
    }

    /// <summary>
    /// Selects the clip and asks the properties panel to open its active-effects tab for it, with
    /// no undo step.
    /// </summary>
    public void FocusActiveFXPanel(TimelineClip clip)
    {
        SelectedClip = clip;
        FindParent<VideoEditorView>(this)?.PropertiesPanel?.FocusActiveFXTab(clip);
    }
}
