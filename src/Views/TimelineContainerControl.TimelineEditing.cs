/*
 * Implements the timeline's clip-editing commands: split at the playhead, delete, insert a freeze
 * frame and select all, plus the field-by-field conversion between live TimelineClip objects and
 * TimelineClipData records. Every command works on the shared state `_clips`, `_selectedClips`,
 * `_selectedClip` and `_playheadSeconds`. Commands that change clips call RaiseTimelineChanged
 * before they alter any clip or the list. Feedback is written to the PropertiesPanel of the
 * enclosing VideoEditorView, which is found with FindParent; if no such parent or panel exists,
 * nothing is shown. ToClipData and FromClipData mirror each other, and GetClips uses ToClipData to
 * copy out the whole timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NAudio.Wave;
using PeltaTix.Models;

namespace PeltaTix.Views;

public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
{
    /// <summary>
    /// Splits one or more clips at the playhead and selects the new right halves. Targets are
    /// chosen in priority order: multi-selected clips under the playhead, then the single selected
    /// clip, then the clip on the highest track number under the playhead. Group members of the
    /// targets are then added. Each candidate must lie on an unlocked track, and the playhead must
    /// be more than 0.05 s inside both of its edges.
    /// </summary>
    public void SplitClipAtPlayhead()
    {
        var targets = new List<TimelineClip>();
        if (_selectedClips.Count > 0)
        {
            // The 0.05 s margin means a clip starting at 10 s and lasting 5 s qualifies only while
            // the playhead is strictly between 10.05 and 14.95, so neither half can be a sliver.
            targets = _selectedClips.Where(c =>
                _playheadSeconds > c.StartSeconds + 0.05 &&
                _playheadSeconds < (c.StartSeconds + c.DurationSeconds) - 0.05 &&
                !IsTrackLocked(c.Track)
            ).ToList();
        }

        // This is reached only when no multi-selected clip qualified, including when the
        // multi-selection is empty.
        if (targets.Count == 0 && _selectedClip != null)
        {
            if (_playheadSeconds > _selectedClip.StartSeconds + 0.05 &&
                _playheadSeconds < (_selectedClip.StartSeconds + _selectedClip.DurationSeconds) - 0.05 &&
                !IsTrackLocked(_selectedClip.Track))
            {
                targets.Add(_selectedClip);
            }
        }

        if (targets.Count == 0)
        {
            // When several clips on different tracks cover the playhead, OrderByDescending on
            // Track picks the one with the largest track number.
            var topClip = _clips.Where(c =>
                _playheadSeconds > c.StartSeconds + 0.05 &&
                _playheadSeconds < (c.StartSeconds + c.DurationSeconds) - 0.05 &&
                !IsTrackLocked(c.Track)
            ).OrderByDescending(c => c.Track).FirstOrDefault();

            if (topClip != null)
            {
                targets.Add(topClip);
            }
        }

        // Nothing has been changed yet at this point, so returning here raises no timeline-changed
        // notification.
        if (targets.Count == 0)
        {
            var editorView = FindParent<Views.VideoEditorView>(this);
            editorView?.PropertiesPanel?.SetStatusMessage("Cannot split: Playhead is not positioned over an unlocked clip.");
            return;
        }

        // The list starts as a copy of the targets. The Contains test therefore skips clips that
        // are already chosen, and because the list grows inside the loop, a group reached from two
        // targets adds its members only once. Linked clips must pass the same margin and lock
        // tests, so a locked group member is left whole.
        var allTargets = new List<TimelineClip>(targets);
        foreach (var t in targets)
        {
            if (!string.IsNullOrEmpty(t.GroupId))
            {
                var linkedClips = _clips.Where(c => c.GroupId == t.GroupId &&
                                                    _playheadSeconds > c.StartSeconds + 0.05 &&
                                                    _playheadSeconds < (c.StartSeconds + c.DurationSeconds) - 0.05 &&
                                                    !IsTrackLocked(c.Track) &&
                                                    !allTargets.Contains(c));
                allTargets.AddRange(linkedClips);
            }
        }

        // Raised after the targets are known and before SplitSingleClip mutates any clip.
        RaiseTimelineChanged();

        // Each old group id gets two fresh ids: one shared by all left halves and one shared by
        // all right halves. For example, a video and an audio clip in group g become two left
        // pieces linked by id A and two right pieces linked by id B, and the two sides are no
        // longer linked across the cut.
        var mapping = new Dictionary<string, string>();
        var rightMapping = new Dictionary<string, string>();
        foreach (var c in allTargets)
        {
            if (!string.IsNullOrEmpty(c.GroupId) && !mapping.ContainsKey(c.GroupId))
            {
                mapping[c.GroupId] = Guid.NewGuid().ToString();
                rightMapping[c.GroupId] = Guid.NewGuid().ToString();
            }
        }

        var newRightClips = new List<TimelineClip>();
        // The original clip object becomes the left half in place. Only the returned right halves
        // are appended to `_clips`.
        foreach (var target in allTargets)
        {
            string? newLeftGroupId = (!string.IsNullOrEmpty(target.GroupId) && mapping.TryGetValue(target.GroupId, out var nlid)) ? nlid : null;
            string? newRightGroupId = (!string.IsNullOrEmpty(target.GroupId) && rightMapping.TryGetValue(target.GroupId, out var nrid)) ? nrid : null;

            var rightHalf = SplitSingleClip(target, _playheadSeconds, newLeftGroupId, newRightGroupId);
            if (rightHalf != null)
            {
                newRightClips.Add(rightHalf);
                _clips.Add(rightHalf);
            }
        }

        if (newRightClips.Count > 0)
        {
            // The selection is replaced by all new right halves. SelectedClip is set through its
            // property to the last one, and the redraw follows so the new clips appear.
            _selectedClips.Clear();
            foreach (var c in newRightClips)
            {
                _selectedClips.Add(c);
            }
            
            SelectedClip = newRightClips.Last();
            RedrawClips();
            
            var editorView = FindParent<Views.VideoEditorView>(this);
            // The count reports every clip that was split, including linked group members.
            editorView?.PropertiesPanel?.SetStatusMessage($"Split {allTargets.Count} clip(s) at playhead position {FormatSeconds(_playheadSeconds)}.");
        }
    }

    /// <summary>
    /// Turns clipToSplit into the left half by shortening it, and returns a new clone holding the
    /// right half. Returns null, and changes nothing, when splitSec is within 0.05 s of either
    /// edge. Example: a clip at 10 s lasting 5 s split at 12 s gives a 2 s left half and a right
    /// half starting at 12 s lasting 3 s.
    /// </summary>
    private TimelineClip? SplitSingleClip(TimelineClip clipToSplit, double splitSec, string? newLeftGroupId = null, string? newRightGroupId = null)
    {
        double clipStart = clipToSplit.StartSeconds;
        double clipEnd = clipToSplit.StartSeconds + clipToSplit.DurationSeconds;

        if (splitSec <= clipStart + 0.05 || splitSec >= clipEnd - 0.05)
        {
            return null;
        }

        double leftDur = splitSec - clipStart;
        double rightDur = clipEnd - splitSec;

        // The durations are checked again after they are computed, with the same 0.05 s threshold.
        if (leftDur <= 0.05 || rightDur <= 0.05)
        {
            return null;
        }

        clipToSplit.DurationSeconds = leftDur;

        // The clone is taken after the left duration is set, so every field not reassigned below,
        // such as the incoming and outgoing transitions and the effect, starts out equal to the
        // left half's.
        var rightHalf = clipToSplit.Clone();
        rightHalf.StartSeconds = splitSec;
        rightHalf.DurationSeconds = rightDur;
        // Timeline seconds are scaled by Speed to get source seconds. With a source start of 4,
        // leftDur 2 and Speed 1.5, the right half starts reading the source at 4 + 2 × 1.5 = 7.
        rightHalf.SourceStartSeconds = clipToSplit.SourceStartSeconds + leftDur * clipToSplit.Speed;
        
        // The cut gets no transition: the left half loses its outgoing transition and the right
        // half its incoming one. The left half keeps the original incoming transition, and the
        // right half keeps the original outgoing one through the clone.
        rightHalf.VisualBorder = null;
        clipToSplit.TransitionOutType = "None";
        clipToSplit.TransitionOutDuration = 0.0;
        rightHalf.TransitionInType = "None";
        rightHalf.TransitionInDuration = 0.0;

        // An effect goes only to the half where it starts. Example with leftDur 2: an effect at
        // offset 3 moves to the right half at offset 1 and is cleared on the left, with
        // EffectDuration set to -1. An effect at offset 1 stays on the left half and is cleared on
        // the right.
        if (!string.IsNullOrEmpty(clipToSplit.EffectName))
        {
            if (clipToSplit.EffectStartOffset >= leftDur)
            {
                rightHalf.EffectStartOffset = Math.Max(0, clipToSplit.EffectStartOffset - leftDur);
                clipToSplit.EffectName = "";
                clipToSplit.EffectStartOffset = 0.0;
                clipToSplit.EffectDuration = -1.0;
            }
            else
            {
                rightHalf.EffectName = "";
                rightHalf.EffectStartOffset = 0.0;
                rightHalf.EffectDuration = -1.0;
                // A positive effect duration that runs past the cut is trimmed to end at the cut,
                // with a floor of 0.5 s. For example, offset 1 and duration 3 with leftDur 2
                // become duration 1. Non-positive durations are left as they are.
                if (clipToSplit.EffectDuration > 0 && clipToSplit.EffectStartOffset + clipToSplit.EffectDuration > leftDur)
                {
                    clipToSplit.EffectDuration = Math.Max(0.5, leftDur - clipToSplit.EffectStartOffset);
                }
            }
        }

        // The keyframes are copied first so that both lists can be cleared and refilled. After
        // that, the right half holds only the rebased keyframes, whatever the clone copied.
        var oldKeyframes = clipToSplit.Keyframes.ToList();
        clipToSplit.Keyframes.Clear();
        rightHalf.Keyframes.Clear();

        foreach (var kf in oldKeyframes)
        {
            // Keyframes before the cut stay on the left half as the same objects. A keyframe
            // exactly at leftDur goes to the right half at offset 0.
            if (kf.TimeOffset < leftDur)
            {
                clipToSplit.Keyframes.Add(kf);
            }
            else
            {
                // Right-side keyframes are new objects with TimeOffset rebased by leftDur. For
                // example, with leftDur 2, a keyframe at 2.5 becomes one at 0.5.
                rightHalf.Keyframes.Add(new ClipKeyframe
                {
                    Property = kf.Property,
                    Value = kf.Value,
                    TimeOffset = kf.TimeOffset - leftDur
                });
            }
        }

        // Group ids are replaced only when new ones are given. An ungrouped clip keeps its empty
        // or null GroupId on both halves.
        if (!string.IsNullOrEmpty(newLeftGroupId))
        {
            clipToSplit.GroupId = newLeftGroupId;
        }
        if (!string.IsNullOrEmpty(newRightGroupId))
        {
            rightHalf.GroupId = newRightGroupId;
        }

        return rightHalf;
    }

    /// <summary>
    /// Deletes clips by one of two paths. A non-empty multi-selection removes the selection, the
    /// single selected clip and every clip that shares a group with any of them, skipping clips on
    /// locked tracks. Otherwise only the single selected clip is removed, and the method refuses
    /// with a message if its track is locked.
    /// </summary>
    public void DeleteSelectedClip()
    {
        if (_selectedClips.Count > 0)
        {
            // Raised before any removal, even if every chosen clip turns out to be locked.
            RaiseTimelineChanged();
            
            int deletedCount = 0;
            string firstDeletedName = "";

            // The selection is copied because `_selectedClips` is modified while this list is
            // walked.
            var clipsToDelete = new List<TimelineClip>(_selectedClips);
            if (_selectedClip != null && !clipsToDelete.Contains(_selectedClip))
            {
                clipsToDelete.Add(_selectedClip);
            }

            var groupClips = new List<TimelineClip>();
            foreach (var c in clipsToDelete)
            {
                if (!string.IsNullOrEmpty(c.GroupId))
                {
                    // Checking groupClips as well stops members of a group from being added twice
                    // when two selected clips share that group.
                    var linked = _clips.Where(m => m.GroupId == c.GroupId && !clipsToDelete.Contains(m) && !groupClips.Contains(m));
                    groupClips.AddRange(linked);
                }
            }
            clipsToDelete.AddRange(groupClips);

            foreach (var c in clipsToDelete)
            {
                // Clips on locked tracks are skipped without a message. They still leave the
                // selection because of the Clear below.
                if (!IsTrackLocked(c.Track))
                {
                    _clips.Remove(c);
                    _selectedClips.Remove(c);
                    // This name is overwritten on each removal and is shown only when exactly one
                    // clip was removed, so it is that clip's name.
                    firstDeletedName = c.Name;
                    deletedCount++;
                }
            }

            // The selection is cleared both through the field and through the property. When no
            // clip could be removed, no status message follows.
            _selectedClip = null;
            _selectedClips.Clear();
            SelectedClip = null;
            RedrawClips();
            
            var editorView = FindParent<Views.VideoEditorView>(this);
            if (deletedCount > 1)
            {
                editorView?.PropertiesPanel?.SetStatusMessage($"Removed {deletedCount} clips.");
            }
            else if (deletedCount == 1)
            {
                editorView?.PropertiesPanel?.SetStatusMessage($"Removed clip '{firstDeletedName}'.");
            }
        }
        else if (_selectedClip != null)
        {
            if (IsTrackLocked(_selectedClip.Track))
            {
                var editorView2 = FindParent<Views.VideoEditorView>(this);
                editorView2?.PropertiesPanel?.SetStatusMessage($"Track {_selectedClip.Track} is locked!");
                return;
            }

            // Unlike the multi-selection path, this removes only the one clip, and its group
            // members stay on the timeline.
            RaiseTimelineChanged();
            string clipName = _selectedClip.Name;
            _clips.Remove(_selectedClip);

            SelectedClip = null;
            
            var editorView = FindParent<Views.VideoEditorView>(this);
            editorView?.PropertiesPanel?.SetStatusMessage($"Removed clip '{clipName}'.");
        }
    }

    /// <summary>
    /// Inserts a 3-second freeze frame at the playhead and pushes later clips 3 s to the right. The
    /// clip under the playhead is shortened to end at the playhead, followed by a freeze clip and
    /// then a new clip holding the rest of the original. The playhead must be strictly inside the
    /// target clip, with no 0.05 s margin as splitting uses.
    /// </summary>
    public void FreezeSelectedClipAtPlayhead()
    {
        TimelineClip? targetClip = null;
        if (_selectedClip != null && _playheadSeconds > _selectedClip.StartSeconds && _playheadSeconds < (_selectedClip.StartSeconds + _selectedClip.DurationSeconds) && !IsTrackLocked(_selectedClip.Track))
        {
            targetClip = _selectedClip;
        }
        else
        {
            // The fallback picks the clip with the highest track number that covers the playhead,
            // on an unlocked track, whether or not it is selected.
            targetClip = _clips.Where(c =>
                _playheadSeconds > c.StartSeconds &&
                _playheadSeconds < (c.StartSeconds + c.DurationSeconds) &&
                !IsTrackLocked(c.Track)
            ).OrderByDescending(c => c.Track).FirstOrDefault();
        }

        if (targetClip == null)
        {
            var editorView = FindParent<Views.VideoEditorView>(this);
            editorView?.PropertiesPanel?.SetStatusMessage("Cannot freeze: Playhead is not positioned over an unlocked clip.");
            return;
        }

        if (IsTrackLocked(targetClip.Track))
        {
            var editorView2 = FindParent<Views.VideoEditorView>(this);
            editorView2?.PropertiesPanel?.SetStatusMessage($"Track {targetClip.Track} is locked!");
            return;
        }

        double freezeTime = _playheadSeconds;
        double clipStart = targetClip.StartSeconds;
        double clipDur = targetClip.DurationSeconds;
        double clipEnd = clipStart + clipDur;

        // The target already meets this strict-interior test. The else branch gives a separate
        // message for when it does not.
        if (freezeTime > clipStart && freezeTime < clipEnd)
        {
            RaiseTimelineChanged();

            double oldClipEnd = clipEnd;
            double leftDur = freezeTime - clipStart;
            double rightDur = oldClipEnd - freezeTime;
            
            // This gives the source position under the playhead. For example, a source start of 4,
            // a playhead 2 s into the clip and Speed 2 give 8. If the target is itself a freeze
            // frame, its existing FreezeFrameTime is kept instead, so freezing a freeze shows the
            // same frame.
            double oldSourceOffset = targetClip.SourceStartSeconds + (freezeTime - clipStart) * targetClip.Speed;
            double exactFreezeTime = targetClip.IsFreezeFrame ? targetClip.FreezeFrameTime : oldSourceOffset;

            targetClip.DurationSeconds = leftDur;

            // Every other clip on every track that starts at or after the freeze point, with a
            // 0.01 s tolerance, moves 3 s later. Clips on other tracks that start before the
            // freeze point and span it are not moved.
            foreach (var c in _clips)
            {
                if (c != targetClip && c.StartSeconds >= freezeTime - 0.01)
                {
                    c.StartSeconds += 3.0;
                }
            }

            // These fixed colours mark the freeze clip on the timeline.
            var freezeBg = new SolidColorBrush(Color.FromRgb(122, 58, 138)); // A vivid magenta/violet
            var freezeAccent = new SolidColorBrush(Color.FromRgb(158, 90, 174));

            // The freeze clip copies only the listed properties: colour grade, transform, speed
            // and mirroring. Keyframes, effects, audio settings, transitions and GroupId are not
            // set here, so they take TimelineClip's defaults.
            var freezeClip = new TimelineClip
            {
                Name = "Freeze_" + targetClip.Name,
                StartSeconds = freezeTime,
                DurationSeconds = 3.0,
                OriginalDuration = 3.0,
                SourceStartSeconds = targetClip.SourceStartSeconds + leftDur * targetClip.Speed,
                FilePath = targetClip.FilePath,
                Track = targetClip.Track,
                Background = freezeBg,
                Accent = freezeAccent,
                Temp = targetClip.Temp,
                Tint = targetClip.Tint,
                Exposure = targetClip.Exposure,
                Contrast = targetClip.Contrast,
                Saturation = targetClip.Saturation,
                Vibrance = targetClip.Vibrance,
                Sharpness = targetClip.Sharpness,
                Vignette = targetClip.Vignette,
                Scale = targetClip.Scale,
                Rotation = targetClip.Rotation,
                Opacity = targetClip.Opacity,
                Speed = targetClip.Speed,
                IsFreezeFrame = true,
                FreezeFrameTime = exactFreezeTime,
                IsMirrored = targetClip.IsMirrored
            };

            // The right half is built fresh rather than cloned, so it carries only the listed
            // properties. It starts after the 3 s gap and reads the source from the same point as
            // the freeze clip, so playback resumes at the frozen frame.
            var rightHalf = new TimelineClip
            {
                Name = targetClip.Name,
                StartSeconds = freezeTime + 3.0,
                DurationSeconds = rightDur,
                OriginalDuration = targetClip.OriginalDuration,
                SourceStartSeconds = targetClip.SourceStartSeconds + leftDur * targetClip.Speed,
                FilePath = targetClip.FilePath,
                Track = targetClip.Track,
                Background = targetClip.Background,
                Accent = targetClip.Accent,
                Temp = targetClip.Temp,
                Tint = targetClip.Tint,
                Exposure = targetClip.Exposure,
                Contrast = targetClip.Contrast,
                Saturation = targetClip.Saturation,
                Vibrance = targetClip.Vibrance,
                Sharpness = targetClip.Sharpness,
                Vignette = targetClip.Vignette,
                Scale = targetClip.Scale,
                Rotation = targetClip.Rotation,
                Opacity = targetClip.Opacity,
                Speed = targetClip.Speed,
                IsFreezeFrame = targetClip.IsFreezeFrame,
                FreezeFrameTime = targetClip.FreezeFrameTime,
                IsMirrored = targetClip.IsMirrored
            };

            // Both new clips are appended to the end of `_clips`. The freeze clip becomes the
            // selection.
            _clips.Add(freezeClip);
            _clips.Add(rightHalf);

            SelectedClip = freezeClip;
            
            var editorView3 = FindParent<Views.VideoEditorView>(this);
            editorView3?.PropertiesPanel?.SetStatusMessage($"Created 3-second freeze frame at {FormatSeconds(freezeTime)} and shifted timeline.");
        }
        else
        {
            var editorView4 = FindParent<Views.VideoEditorView>(this);
            editorView4?.PropertiesPanel?.SetStatusMessage("Cannot freeze: Playhead is not inside the clip.");
        }
    }

    /// <summary>
    /// Selects every clip. Does nothing when the timeline is empty. The field `_selectedClip` is
    /// set directly to the last clip, and SelectedClipChanged is raised here by hand after the
    /// redraw.
    /// </summary>
    public void SelectAllClips()
    {
        if (_clips.Count > 0)
        {
            _selectedClips.Clear();
            _selectedClips.AddRange(_clips);
            _selectedClip = _clips.LastOrDefault();
            RedrawClips();
            SelectedClipChanged?.Invoke(this, _selectedClip);
            var editorView = FindParent<Views.VideoEditorView>(this);
            editorView?.PropertiesPanel?.SetStatusMessage($"Selected all {_clips.Count} clips.");
        }
    }

    /// <summary>
    /// A UI event handler that runs the same select-all command.
    /// </summary>
    private void SelectAllClips_Click(object sender, RoutedEventArgs e)
    {
        SelectAllClips();
    }

    /// <summary>
    /// Copies a live clip into a TimelineClipData record. A null clip gives a default record. The
    /// Background and Accent brushes are not part of the record. RecordedPeaks is copied into a new
    /// list. Keyframes are rebuilt as new ClipKeyframe objects, so edits to the record's keyframes
    /// do not touch the clip's. Compound clips are converted recursively, and a null CompoundClips
    /// stays null.
    /// </summary>
    public static TimelineClipData ToClipData(TimelineClip? clip)
    {
        if (clip == null) return new TimelineClipData();
        return new TimelineClipData
        {
            Name = clip.Name,
            StartSeconds = clip.StartSeconds,
            DurationSeconds = clip.DurationSeconds,
            OriginalDuration = clip.OriginalDuration,
            SourceStartSeconds = clip.SourceStartSeconds,
            FilePath = clip.FilePath,
            Track = clip.Track,
            IsEnabled = clip.IsEnabled,
            GroupId = clip.GroupId,
            IsMirrored = clip.IsMirrored,
            IsAnimatedText = clip.IsAnimatedText,

            Volume = clip.Volume,
            AudioPan = clip.AudioPan,
            AudioEffectName = clip.AudioEffectName,
            AudioEffectParam1 = clip.AudioEffectParam1,
            AudioEffectParam2 = clip.AudioEffectParam2,
            AudioEffectParam3 = clip.AudioEffectParam3,

            EqEnabled = clip.EqEnabled,
            EqLow = clip.EqLow,
            EqMid = clip.EqMid,
            EqHigh = clip.EqHigh,
            ReverbEnabled = clip.ReverbEnabled,
            ReverbMix = clip.ReverbMix,
            ReverbRoomSize = clip.ReverbRoomSize,
            CompEnabled = clip.CompEnabled,
            CompThreshold = clip.CompThreshold,
            CompRatio = clip.CompRatio,
            PitchShiftSemi = clip.PitchShiftSemi,
            BassBoost = clip.BassBoost,
            TrebleBoost = clip.TrebleBoost,
            EchoEnabled = clip.EchoEnabled,
            EchoDelayMs = clip.EchoDelayMs,
            EchoDecay = clip.EchoDecay,
            NoiseReductionEnabled = clip.NoiseReductionEnabled,
            NoiseReductionDb = clip.NoiseReductionDb,
            FadeInDuration = clip.FadeInDuration,
            FadeOutDuration = clip.FadeOutDuration,
            SpeedCurveType = clip.SpeedCurveType,

            TransitionInType = clip.TransitionInType,
            TransitionInDuration = clip.TransitionInDuration,
            TransitionOutType = clip.TransitionOutType,
            TransitionOutDuration = clip.TransitionOutDuration,

            EffectName = clip.EffectName,
            EffectStartOffset = clip.EffectStartOffset,
            EffectDuration = clip.EffectDuration,

            AudioEffectStartOffset = clip.AudioEffectStartOffset,
            AudioEffectDuration = clip.AudioEffectDuration,

            Temp = clip.Temp,
            Tint = clip.Tint,
            Exposure = clip.Exposure,
            Contrast = clip.Contrast,
            Saturation = clip.Saturation,
            Vibrance = clip.Vibrance,
            Sharpness = clip.Sharpness,
            Vignette = clip.Vignette,
            Highlights = clip.Highlights,
            Shadows = clip.Shadows,
            Whites = clip.Whites,
            Blacks = clip.Blacks,
            Brilliance = clip.Brilliance,
            Sharpen = clip.Sharpen,
            Clarity = clip.Clarity,
            Particles = clip.Particles,
            Fade = clip.Fade,
            Scale = clip.Scale,
            Rotation = clip.Rotation,
            Opacity = clip.Opacity,
            Speed = clip.Speed,
            IsFreezeFrame = clip.IsFreezeFrame,
            FreezeFrameTime = clip.FreezeFrameTime,
            RecordedPeaks = clip.RecordedPeaks != null ? new List<AudioPeak>(clip.RecordedPeaks) : new List<AudioPeak>(),
            HslEnabled = clip.HslEnabled,
            HslSelectedIndex = clip.HslSelectedIndex,
            HslHue0 = clip.HslHue0, HslHue1 = clip.HslHue1, HslHue2 = clip.HslHue2, HslHue3 = clip.HslHue3,
            HslHue4 = clip.HslHue4, HslHue5 = clip.HslHue5, HslHue6 = clip.HslHue6, HslHue7 = clip.HslHue7,
            HslSat0 = clip.HslSat0, HslSat1 = clip.HslSat1, HslSat2 = clip.HslSat2, HslSat3 = clip.HslSat3,
            HslSat4 = clip.HslSat4, HslSat5 = clip.HslSat5, HslSat6 = clip.HslSat6, HslSat7 = clip.HslSat7,
            HslBright0 = clip.HslBright0, HslBright1 = clip.HslBright1, HslBright2 = clip.HslBright2, HslBright3 = clip.HslBright3,
            HslBright4 = clip.HslBright4, HslBright5 = clip.HslBright5, HslBright6 = clip.HslBright6, HslBright7 = clip.HslBright7,
            CurvesAllEnabled = clip.CurvesAllEnabled,
            CurvesLumaEnabled = clip.CurvesLumaEnabled,
            CurvesRedEnabled = clip.CurvesRedEnabled,
            CurveLumaStart = clip.CurveLumaStart, CurveLumaEnd = clip.CurveLumaEnd,
            CurveRedStart = clip.CurveRedStart, CurveRedEnd = clip.CurveRedEnd,
            WheelIntensity = clip.WheelIntensity,
            WheelMode = clip.WheelMode,
            WheelShadowsR = clip.WheelShadowsR, WheelShadowsG = clip.WheelShadowsG, WheelShadowsB = clip.WheelShadowsB, WheelShadowsLuma = clip.WheelShadowsLuma,
            WheelMidR = clip.WheelMidR, WheelMidG = clip.WheelMidG, WheelMidB = clip.WheelMidB, WheelMidLuma = clip.WheelMidLuma,
            WheelTintR = clip.WheelTintR, WheelTintG = clip.WheelTintG, WheelTintB = clip.WheelTintB, WheelTintLuma = clip.WheelTintLuma,
            WheelOffsetR = clip.WheelOffsetR, WheelOffsetG = clip.WheelOffsetG, WheelOffsetB = clip.WheelOffsetB, WheelOffsetLuma = clip.WheelOffsetLuma,
            TextFontFamily = clip.TextFontFamily,
            TextFontSize = clip.TextFontSize,
            TextBold = clip.TextBold,
            TextItalic = clip.TextItalic,
            TextUnderline = clip.TextUnderline,
            TextCase = clip.TextCase,
            TextColor = clip.TextColor,
            TextCharSpacing = clip.TextCharSpacing,
            TextLineSpacing = clip.TextLineSpacing,
            TextAlignment = clip.TextAlignment,
            TextVerticalAlignment = clip.TextVerticalAlignment,
            TextPresetStyle = clip.TextPresetStyle,
            UniformScale = clip.UniformScale,
            TextPositionX = clip.TextPositionX,
            TextPositionY = clip.TextPositionY,
            TextRotation = clip.TextRotation,
            TextBlend = clip.TextBlend,
            TextOpacity = clip.TextOpacity,
            TextStroke = clip.TextStroke,
            TextStrokeColor = clip.TextStrokeColor,
            TextStrokeThickness = clip.TextStrokeThickness,
            TextBackground = clip.TextBackground,
            TextBackgroundColor = clip.TextBackgroundColor,
            TextBackgroundOpacity = clip.TextBackgroundOpacity,
            TextGlow = clip.TextGlow,
            TextGlowColor = clip.TextGlowColor,
            TextGlowRadius = clip.TextGlowRadius,
            TextShadow = clip.TextShadow,
            TextShadowColor = clip.TextShadowColor,
            TextShadowBlur = clip.TextShadowBlur,
            TextShadowDepth = clip.TextShadowDepth,
            TextShadowDirection = clip.TextShadowDirection,
            TextShadowOpacity = clip.TextShadowOpacity,
            TextCurve = clip.TextCurve,
            TextCurveAmount = clip.TextCurveAmount,
            TextLoopAnimation = clip.TextLoopAnimation,
            TextLoopSpeed = clip.TextLoopSpeed,
            TextLoopIntensity = clip.TextLoopIntensity,
            TextAnimationEasing = clip.TextAnimationEasing,
            Keyframes = clip.Keyframes != null 
                ? clip.Keyframes.Select(k => new ClipKeyframe { TimeOffset = k.TimeOffset, Value = k.Value, Property = k.Property }).ToList() 
                : new List<ClipKeyframe>(),
            CompoundClips = clip.CompoundClips != null 
                ? clip.CompoundClips.Select(c => ToClipData(c)).ToList() 
                : null
        };
    }

    /// <summary>
    /// The inverse of ToClipData. The caller-supplied background and accent brushes are applied to
    /// this clip and, through the recursion, to every nested compound clip. A null record gives a
    /// default TimelineClip.
    /// </summary>
    public static TimelineClip FromClipData(TimelineClipData? data, SolidColorBrush bgBrush, SolidColorBrush accentBrush)
    {
        if (data == null) return new TimelineClip();
        return new TimelineClip
        {
            Name = data.Name,
            StartSeconds = data.StartSeconds,
            DurationSeconds = data.DurationSeconds,
            OriginalDuration = data.OriginalDuration > 0 ? data.OriginalDuration : data.DurationSeconds,
            SourceStartSeconds = data.SourceStartSeconds,
            FilePath = data.FilePath,
            Track = data.Track,
            Background = bgBrush,
            Accent = accentBrush,
            IsEnabled = data.IsEnabled,
            GroupId = data.GroupId,
            IsMirrored = data.IsMirrored,
            IsAnimatedText = data.IsAnimatedText,

            Volume = data.Volume,
            AudioPan = data.AudioPan,
            AudioEffectName = data.AudioEffectName,
            AudioEffectParam1 = data.AudioEffectParam1,
            AudioEffectParam2 = data.AudioEffectParam2,
            AudioEffectParam3 = data.AudioEffectParam3,

            EqEnabled = data.EqEnabled,
            EqLow = data.EqLow,
            EqMid = data.EqMid,
            EqHigh = data.EqHigh,
            ReverbEnabled = data.ReverbEnabled,
            ReverbMix = data.ReverbMix,
            ReverbRoomSize = data.ReverbRoomSize,
            CompEnabled = data.CompEnabled,
            CompThreshold = data.CompThreshold,
            CompRatio = data.CompRatio,
            PitchShiftSemi = data.PitchShiftSemi,
            BassBoost = data.BassBoost,
            TrebleBoost = data.TrebleBoost,
            EchoEnabled = data.EchoEnabled,
            EchoDelayMs = data.EchoDelayMs,
            EchoDecay = data.EchoDecay,
            NoiseReductionEnabled = data.NoiseReductionEnabled,
            NoiseReductionDb = data.NoiseReductionDb,
            FadeInDuration = data.FadeInDuration,
            FadeOutDuration = data.FadeOutDuration,
            SpeedCurveType = data.SpeedCurveType,

            TransitionInType = data.TransitionInType,
            TransitionInDuration = data.TransitionInDuration,
            TransitionOutType = data.TransitionOutType,
            TransitionOutDuration = data.TransitionOutDuration,

            EffectName = data.EffectName,
            EffectStartOffset = data.EffectStartOffset,
            EffectDuration = data.EffectDuration,

            AudioEffectStartOffset = data.AudioEffectStartOffset,
            AudioEffectDuration = data.AudioEffectDuration,

            Temp = data.Temp,
            Tint = data.Tint,
            Exposure = data.Exposure,
            Contrast = data.Contrast,
            Saturation = data.Saturation,
            Vibrance = data.Vibrance,
            Sharpness = data.Sharpness,
            Vignette = data.Vignette,
            Highlights = data.Highlights,
            Shadows = data.Shadows,
            Whites = data.Whites,
            Blacks = data.Blacks,
            Brilliance = data.Brilliance,
            Sharpen = data.Sharpen,
            Clarity = data.Clarity,
            Particles = data.Particles,
            Fade = data.Fade,
            Scale = data.Scale,
            Rotation = data.Rotation,
            Opacity = data.Opacity,
            Speed = data.Speed,
            IsFreezeFrame = data.IsFreezeFrame,
            FreezeFrameTime = data.FreezeFrameTime,
            RecordedPeaks = data.RecordedPeaks != null ? new List<AudioPeak>(data.RecordedPeaks) : new List<AudioPeak>(),
            HslEnabled = data.HslEnabled,
            HslSelectedIndex = data.HslSelectedIndex,
            HslHue0 = data.HslHue0, HslHue1 = data.HslHue1, HslHue2 = data.HslHue2, HslHue3 = data.HslHue3,
            HslHue4 = data.HslHue4, HslHue5 = data.HslHue5, HslHue6 = data.HslHue6, HslHue7 = data.HslHue7,
            HslSat0 = data.HslSat0, HslSat1 = data.HslSat1, HslSat2 = data.HslSat2, HslSat3 = data.HslSat3,
            HslSat4 = data.HslSat4, HslSat5 = data.HslSat5, HslSat6 = data.HslSat6, HslSat7 = data.HslSat7,
            HslBright0 = data.HslBright0, HslBright1 = data.HslBright1, HslBright2 = data.HslBright2, HslBright3 = data.HslBright3,
            HslBright4 = data.HslBright4, HslBright5 = data.HslBright5, HslBright6 = data.HslBright6, HslBright7 = data.HslBright7,
            CurvesAllEnabled = data.CurvesAllEnabled,
            CurvesLumaEnabled = data.CurvesLumaEnabled,
            CurvesRedEnabled = data.CurvesRedEnabled,
            CurveLumaStart = data.CurveLumaStart, CurveLumaEnd = data.CurveLumaEnd,
            CurveRedStart = data.CurveRedStart, CurveRedEnd = data.CurveRedEnd,
            WheelIntensity = data.WheelIntensity,
            WheelMode = data.WheelMode,
            WheelShadowsR = data.WheelShadowsR, WheelShadowsG = data.WheelShadowsG, WheelShadowsB = data.WheelShadowsB, WheelShadowsLuma = data.WheelShadowsLuma,
            WheelMidR = data.WheelMidR, WheelMidG = data.WheelMidG, WheelMidB = data.WheelMidB, WheelMidLuma = data.WheelMidLuma,
            WheelTintR = data.WheelTintR, WheelTintG = data.WheelTintG, WheelTintB = data.WheelTintB, WheelTintLuma = data.WheelTintLuma,
            WheelOffsetR = data.WheelOffsetR, WheelOffsetG = data.WheelOffsetG, WheelOffsetB = data.WheelOffsetB, WheelOffsetLuma = data.WheelOffsetLuma,
            TextFontFamily = data.TextFontFamily,
            TextFontSize = data.TextFontSize,
            TextBold = data.TextBold,
            TextItalic = data.TextItalic,
            TextUnderline = data.TextUnderline,
            TextCase = data.TextCase,
            TextColor = data.TextColor,
            TextCharSpacing = data.TextCharSpacing,
            TextLineSpacing = data.TextLineSpacing,
            TextAlignment = data.TextAlignment,
            TextVerticalAlignment = data.TextVerticalAlignment,
            TextPresetStyle = data.TextPresetStyle,
            UniformScale = data.UniformScale,
            TextPositionX = data.TextPositionX,
            TextPositionY = data.TextPositionY,
            TextRotation = data.TextRotation,
            TextBlend = data.TextBlend,
            TextOpacity = data.TextOpacity,
            TextStroke = data.TextStroke,
            TextStrokeColor = data.TextStrokeColor,
            TextStrokeThickness = data.TextStrokeThickness,
            TextBackground = data.TextBackground,
            TextBackgroundColor = data.TextBackgroundColor,
            TextBackgroundOpacity = data.TextBackgroundOpacity,
            TextGlow = data.TextGlow,
            TextGlowColor = data.TextGlowColor,
            TextGlowRadius = data.TextGlowRadius,
            TextShadow = data.TextShadow,
            TextShadowColor = data.TextShadowColor,
            TextShadowBlur = data.TextShadowBlur,
            TextShadowDepth = data.TextShadowDepth,
            TextShadowDirection = data.TextShadowDirection,
            TextShadowOpacity = data.TextShadowOpacity,
            TextCurve = data.TextCurve,
            TextCurveAmount = data.TextCurveAmount,
            TextLoopAnimation = data.TextLoopAnimation,
            TextLoopSpeed = data.TextLoopSpeed,
            TextLoopIntensity = data.TextLoopIntensity,
            TextAnimationEasing = data.TextAnimationEasing,
            Keyframes = data.Keyframes != null 
                ? data.Keyframes.Select(k => new ClipKeyframe { TimeOffset = k.TimeOffset, Value = k.Value, Property = k.Property }).ToList() 
                : new List<ClipKeyframe>(),
            CompoundClips = data.CompoundClips != null 
                ? data.CompoundClips.Select(c => FromClipData(c, bgBrush, accentBrush)).ToList() 
                : null
        };
    }

    /// <summary>
    /// Returns a new list of new data records, one per clip in `_clips` order. Changing the
    /// returned records does not change the timeline's clip objects.
    /// </summary>
    public List<TimelineClipData> GetClips()
    {
        return _clips.Select(c => ToClipData(c)).ToList();
    }
}
