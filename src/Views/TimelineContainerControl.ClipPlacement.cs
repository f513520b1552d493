/*
 * Handles clip placement on the timeline: pasting, duplicating, grouping and splitting clips,
 * turning drops on track canvases into new clips or clip edits, and opening per-clip tool dialogs.
 * Drops pass through TrackCanvas_DragOver, which decides whether a drop is allowed, and then
 * TrackCanvas_Drop, which checks for text templates, effects, filters, transitions and files in
 * that order. Every placement path shares the _clips list and the selection fields, and uses
 * FindNonOverlappingStart or InsertMediaWithSmartRipple to turn a wanted start time into a free
 * slot. Those two helpers may move other clips to the right to make room, so callers read their
 * result only after any ripple has been applied. Edit methods raise RaiseTimelineChanged before
 * they mutate clips and call RedrawClips afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Pastes a new clip built from copied data at the playhead. A locked target track stops
        /// the paste and only posts a status message.
        /// </summary>
        public void PasteClip(TimelineClipData clipData)
        {
            VideoEditorView? parentEditor = FindParent<VideoEditorView>(this);
            if (IsTrackLocked(clipData.Track))
            {
                parentEditor?.PropertiesPanel?.SetStatusMessage($"Track {clipData.Track} is locked!");
                return;
            }

            RaiseTimelineChanged();
            // The blue pair is the fallback for any file that is neither audio nor image; audio
            // and image files replace it with their own pair of brushes.
            var defBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x5A, 0xA0));
            var delBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x7E, 0xC7));
            string filePath = clipData.FilePath;
            if (SupportedVideoFormats.IsAudioFile(filePath))
            {
                defBrush = new SolidColorBrush(Color.FromRgb(0x1A, 0x4A, 0x2A));
                delBrush = new SolidColorBrush(Color.FromRgb(0x3F, 0xAD, 0x5B));
            }
            else if (SupportedVideoFormats.IsImageFile(filePath))
            {
                defBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x60, 0x20));
                delBrush = new SolidColorBrush(Color.FromRgb(0x5A, 0x90, 0x40));
            }

            TimelineClip clip = FromClipData(clipData, defBrush, delBrush);
            clip.Name = clipData.Name + " Copy";
            // The playhead is only the wanted start. The next line resolves it to a free slot,
            // which can ripple later clips on the track. The field is set directly here, whereas
            // DuplicateClip goes through the SelectedClip property.
            clip.StartSeconds = _playheadSeconds;
            clip.StartSeconds = FindNonOverlappingStart(clip.Track, clip.StartSeconds, clip.DurationSeconds, null);
            _clips.Add(clip);
            _selectedClip = clip;
            RedrawClips();
        }

        /// <summary>
        /// Flips the enabled flag of the single selected clip and reports the new state. It does
        /// nothing when no clip is selected.
        /// </summary>
        public void ToggleSelectedClipEnabled()
        {
            if (_selectedClip != null)
            {
                RaiseTimelineChanged();
                _selectedClip.IsEnabled = !_selectedClip.IsEnabled;
                RedrawClips();
                VideoEditorView? parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.SetStatusMessage(_selectedClip.IsEnabled ? "Clip enabled." : "Clip disabled.");
            }
        }

        /// <summary>
        /// Gives clips a fresh GUID as their shared GroupId, replacing any group they were in
        /// before. With several clips selected, exactly those clips are grouped.
        /// </summary>
        public void GroupSelectedClips()
        {
            if (_selectedClip == null) return;
            RaiseTimelineChanged();

            string groupId = Guid.NewGuid().ToString();
            if (_selectedClips.Count > 1)
            {
                foreach (var c in _selectedClips)
                    c.GroupId = groupId;
            }
            else
            {
                _selectedClip.GroupId = groupId;
                foreach (var other in _clips)
                {
                    if (other != _selectedClip && Math.Abs(other.StartSeconds - _selectedClip.StartSeconds) < 0.2)
                        other.GroupId = groupId;
                }
            }
            RedrawClips();
            FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Clips grouped.");
        }

        /// <summary>
        /// Clears the GroupId of every clip that shares the selected clip's group, so the whole
        /// group dissolves and not just the selected member.
        /// </summary>
        public void UngroupSelectedClips()
        {
            if (_selectedClip == null || string.IsNullOrEmpty(_selectedClip.GroupId)) return;
            RaiseTimelineChanged();

            string groupId = _selectedClip.GroupId;
            foreach (var clip in _clips)
            {
                if (clip.GroupId == groupId)
                    clip.GroupId = null;
            }
            RedrawClips();
            FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Clips ungrouped.");
        }

        /// <summary>
        /// A group counts as active only when at least two clips carry its id. A lone clip left
        /// with an old id is treated as ungrouped when drop targets are chosen.
        /// </summary>
        private bool IsClipInActiveGroup(TimelineClip clip)
        {
            return !string.IsNullOrEmpty(clip.GroupId) && _clips.Count(c => c.GroupId == clip.GroupId) > 1;
        }

        /// <summary>
        /// Truncates to whole seconds and adds an hour field only when needed. For example, 3725.9
        /// gives h=1, m=2, s=5, which yields "1:02:05", while 65 gives "01:05".
        /// </summary>
        private static string FormatSeconds(double sec)
        {
            int h = (int)(sec / 3600);
            int m = (int)((sec % 3600) / 60);
            int s = (int)(sec % 60);
            
            if (h > 0)
            {
                return $"{h}:{m:D2}:{s:D2}";
            }
            return $"{m:D2}:{s:D2}";
        }

        /// <summary>
        /// Sets the drag cursor effect. It starts at None, so any case not matched below rejects
        /// the drop.
        /// </summary>
        private void TrackCanvas_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (sender is Canvas canvas)
            {
                // Finds the track name by searching the name-to-canvas map for this canvas. An
                // unknown canvas gives an empty name and leaves the effect at None.
                string track = _trackCanvases.FirstOrDefault(x => x.Value == canvas).Key ?? "";
                if (!string.IsNullOrEmpty(track))
                {
                    if (IsTrackLocked(track))
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;
                        return;
                    }

                    // Text templates, effects, filters and transitions are accepted on any
                    // unlocked track, without checking the track kind.
                    if (e.Data!.GetDataPresent("AnimatedTextTemplate") || 
                        e.Data.GetDataPresent("VideoEditorEffect") || 
                        e.Data.GetDataPresent("VideoEditorFilter") || 
                        e.Data.GetDataPresent("VideoEditorTransition"))
                    {
                        e.Effects = DragDropEffects.Copy;
                        e.Handled = true;
                        return;
                    }

                    // The first letter of the track name sets its kind: A for audio, V for video,
                    // P for images. Only the first dragged path is checked against that kind.
                    bool isAudioTrack = track.StartsWith("A");
                    bool isVideoTrack = track.StartsWith("V");
                    bool isImageTrack = track.StartsWith("P");

                    string? dragFilePath = GetDragFilePath(e.Data!);
                    if (dragFilePath != null)
                    {
                        bool isAudioFile = SupportedVideoFormats.IsAudioFile(dragFilePath);
                        bool isVideoFile = SupportedVideoFormats.IsVideoFile(dragFilePath);
                        bool isImageFile = SupportedVideoFormats.IsImageFile(dragFilePath);

                        if ((isAudioTrack && isAudioFile) ||
                            (isVideoTrack && isVideoFile) ||
                            (isImageTrack && isImageFile))
                        {
                            e.Effects = DragDropEffects.Copy;
                        }
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Handles a drop by payload type. Only the first matching type is acted on, in the order
        /// text template, effect, filter, transition, files.
        /// </summary>
        private async void TrackCanvas_Drop(object sender, DragEventArgs e)
        {
            if (sender is not Canvas canvas) return;
            string track = _trackCanvases.FirstOrDefault(x => x.Value == canvas).Key ?? "";
            // The lock check runs only when the canvas maps to a known track name.
            if (!string.IsNullOrEmpty(track))
            {
                if (IsTrackLocked(track))
                {
                    FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage($"Track {track} is locked!");
                    e.Handled = true;
                    return;
                }
            }
            if (e.Data!.GetDataPresent("AnimatedTextTemplate"))
            {
                if (e.Data.GetData("AnimatedTextTemplate") is AnimatedTextTemplate template)
                {
                    // The drop X is in pixels, and dividing by the zoomed pixels per second turns
                    // it into seconds, floored at 0.
                    double startSec = Math.Max(0, e.GetPosition(canvas).X / (_pixelsPerSecond * _zoomLevel));
                    // A dropped text template always becomes a 5-second clip named "Caption". It
                    // uses the track's colour and the template's entry transition and preview
                    // text.
                    CreateTextClip("Caption", _trackColors[track], startSec, 5.0, template.TransitionIn, "None", template.PreviewText, track);
                }
                return;
            }

            if (e.Data.GetDataPresent("VideoEditorEffect"))
            {
                if (e.Data.GetData("VideoEditorEffect") is string effect)
                {
                    double targetTime = Math.Max(0, e.GetPosition(canvas).X / (_pixelsPerSecond * _zoomLevel));
                    TimelineClip? targetClip = null;
                    // A 10-pixel snap distance expressed in seconds. At 50 px/s this is 0.2 s.
                    double tolerance = 10.0 / (_pixelsPerSecond * _zoomLevel);
                    var trackClips = _clips.Where(c => c.Track == track);
                    
                    var containingClips = trackClips.Where(c => targetTime >= c.StartSeconds - 0.01 && targetTime < c.EndSeconds + 0.01).ToList();
                    // A grouped clip under the drop point wins over an ungrouped one. The 0.01 s
                    // slack on each side lets a drop exactly on a clip edge still count as inside
                    // it.
                    var containingClip = containingClips.FirstOrDefault(clip => IsClipInActiveGroup(clip)) ?? containingClips.FirstOrDefault();
                    if (containingClip != null)
                    {
                        targetClip = containingClip;
                    }
                    else
                    {
                        // When no clip contains the drop point, a clip whose start or end lies
                        // within the 10-pixel tolerance is used instead.
                        var closestClips = trackClips
                            .Where(c => Math.Abs(targetTime - c.StartSeconds) < tolerance || Math.Abs(targetTime - c.EndSeconds) < tolerance)
                            .ToList();
                        targetClip = closestClips.FirstOrDefault(clip => IsClipInActiveGroup(clip)) ?? closestClips.FirstOrDefault();
                    }
                    
                    if (targetClip != null)
                    {
                        // The effect goes to the clip's start when the drop is within 0.2 s of the
                        // start or in its first half, and to its end otherwise. For example, with
                        // a clip spanning 10–16 s, a drop at 14 s is past the 13 s midpoint, so
                        // the effect goes to the end.
                        ApplyEffectToClip(targetClip, effect, Math.Abs(targetTime - targetClip.StartSeconds) < 0.2 || targetTime < targetClip.StartSeconds + targetClip.DurationSeconds / 2.0);
                    }
                }
                return;
            }

            if (e.Data.GetDataPresent("VideoEditorFilter"))
            {
                if (e.Data.GetData("VideoEditorFilter") is string filter)
                {
                    // Targets a clip with the same rules as for effects: a containing clip first,
                    // then a nearby edge, preferring grouped clips.
                    double targetTime = Math.Max(0, e.GetPosition(canvas).X / (_pixelsPerSecond * _zoomLevel));
                    TimelineClip? targetClip = null;
                    double tolerance = 10.0 / (_pixelsPerSecond * _zoomLevel);
                    var trackClips = _clips.Where(c => c.Track == track);
                    
                    var containingClips = trackClips.Where(c => targetTime >= c.StartSeconds - 0.01 && targetTime < c.EndSeconds + 0.01).ToList();
                    var containingClip = containingClips.FirstOrDefault(clip => IsClipInActiveGroup(clip)) ?? containingClips.FirstOrDefault();
                    if (containingClip != null)
                    {
                        targetClip = containingClip;
                    }
                    else
                    {
                        var closestClips = trackClips
                            .Where(c => Math.Abs(targetTime - c.StartSeconds) < tolerance || Math.Abs(targetTime - c.EndSeconds) < tolerance)
                            .ToList();
                        targetClip = closestClips.FirstOrDefault(clip => IsClipInActiveGroup(clip)) ?? closestClips.FirstOrDefault();
                    }
                    
                    if (targetClip != null)
                    {
                        // A filter-preset card is applied through the properties panel.
                        RaiseTimelineChanged();
                        FindParent<VideoEditorView>(this)?.PropertiesPanel?.ApplyFilterPresetByName(targetClip, filter);
                    }
                }
                return;
            }

            if (e.Data.GetDataPresent("VideoEditorTransition"))
            {
                if (e.Data.GetData("VideoEditorTransition") is string transition)
                {
                    double targetTime = Math.Max(0, e.GetPosition(canvas).X / (_pixelsPerSecond * _zoomLevel));
                    // At least two video tracks are made to exist before the transition is placed.
                    // The drop is dropped silently if the text after the track's first letter is
                    // not a number.
                    EnsureVideoTrackCount(2);
                    int trackIdx1;
                    if (!int.TryParse(track.Substring(1), out trackIdx1))
                        return;
                        // c1 is a clip ending within 0.2 s of the drop point, and c2 a different
                        // clip starting within 0.2 s of it. Each lookup prefers a grouped clip.
                        var query = _clips.Where(cj => cj.Track == track && Math.Abs(cj.EndSeconds - targetTime) < 0.2);
                    TimelineClip? c1 = query.FirstOrDefault(cj => IsClipInActiveGroup(cj)) ?? query.FirstOrDefault();
                    var query2 = _clips.Where(cj => cj.Track == track && Math.Abs(cj.StartSeconds - targetTime) < 0.2 && cj != c1);
                    TimelineClip? c2 = query2.FirstOrDefault(cj => IsClipInActiveGroup(cj)) ?? query2.FirstOrDefault();
                    if (c1 != null || c2 != null)
                    {
                        // The outgoing clip c1 takes priority. Its transition is set on its end;
                        // only when there is no c1 does c2 get a transition at its start.
                        TimelineClip? target = c1 ?? c2;
                        TimelineClip? adjacent = (target == c1) ? c2 : c1;
                        
                        // The length defaults to 1 s. With a neighbour on the other side, it
                        // becomes the shorter of the two clip lengths, capped at 5 s. For example,
                        // clips of 8 s and 3 s give 3 s, and two 10-second clips give 5 s.
                        double dur = 1.0;
                        if (adjacent != null)
                        {
                            dur = Math.Min(Math.Min(target!.DurationSeconds, adjacent.DurationSeconds), 5.0);
                        }
                        
                        if (target == c1)
                        {
                            target!.TransitionOutType = transition;
                            target.TransitionOutDuration = dur;
                        }
                        else
                        {
                            target!.TransitionInType = transition;
                            target.TransitionInDuration = dur;
                        }
                        
                        RaiseTimelineChanged();
                        RedrawClips();
                        FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage(
                            $"Transition '{transition}' applied to the {(target == c1 ? "end" : "start")} of the clip.");
                    }
                }
                return;
            }

            // From here on, the drop is treated as files or links. Holding Shift asks
            // StartIngestAsync for ripple insertion. The event is marked handled before the await,
            // because the handler returns to WPF at the first await.
            var files = GetDragFilePaths(e.Data);
            if (files.Count == 0) return;

            double startSeconds = Math.Max(0, e.GetPosition(canvas).X / (_pixelsPerSecond * _zoomLevel));
            // Indexes the canvas map with the track name found earlier, so this path relies on the
            // drop target being a known track.
            var track3 = _trackCanvases[track];
            e.Handled = true;

            bool insertRipple = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            await StartIngestAsync(files, track3, startSeconds, insertRipple);
        }

        /// <summary>
        /// Collects the dropped file paths that exist on disk. Only when there are none does it
        /// fall back to dropped text, accepted if it names an existing file or starts with "http".
        /// If neither source yields anything, the list is empty, never null.
        /// </summary>
        private System.Collections.Generic.List<string> GetDragFilePaths(IDataObject data)
        {
            var paths = new System.Collections.Generic.List<string>();
            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = data.GetData(DataFormats.FileDrop) as string[];
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
                            paths.Add(file);
                    }
                }
            }

            if (paths.Count == 0 && data.GetDataPresent(DataFormats.Text))
            {
                string text = data.GetData(DataFormats.Text) as string ?? "";
                if (!string.IsNullOrWhiteSpace(text))
                {
                    if (File.Exists(text) || text.StartsWith("http"))
                        paths.Add(text);
                }
            }
            return paths;
        }

        /// <summary>
        /// Returns the first path from GetDragFilePaths, or null when there is none. DragOver uses
        /// this to test the file kind.
        /// </summary>
        private string? GetDragFilePath(IDataObject data)
        {
            var paths = GetDragFilePaths(data);
            return paths.Count > 0 ? paths[0] : null;
        }

        /// <summary>
        /// Limits a dragged clip's new start so it does not overlap other clips on its track. The
        /// start is floored at 0 both at first and after each adjustment.
        /// </summary>
        private double ClampMoveToNeighbors(TimelineClip clip, double desiredStart)
        {
            double clampedStart = Math.Max(0, desiredStart);
            double duration = clip.DurationSeconds;
            foreach (var other in _clips)
            {
                if (other == clip || other.Track != clip.Track) continue;
                // When both clips are part of the current multi-selection, they move together, so
                // they are not treated as obstacles to each other.
                if (_selectedClips.Contains(other) && _selectedClips.Contains(clip)) continue;

                double otherStart = other.StartSeconds;
                double otherEnd = otherStart + other.DurationSeconds;

                if (clampedStart < otherEnd && clampedStart + duration > otherStart)
                {
                    // The side is chosen from where the clip sits now, not where it was dragged. A
                    // clip currently left of the obstacle stops against its start, one currently
                    // to the right stops at its end, and otherwise the midpoints decide. For
                    // example, a 2 s clip at 1 s dragged to 4 s against an obstacle spanning 5–8 s
                    // is clamped to 3 s.
                    if (clip.StartSeconds + duration <= otherStart + 0.001)
                        clampedStart = otherStart - duration;
                    else if (clip.StartSeconds >= otherEnd - 0.001)
                        clampedStart = otherEnd;
                    else
                        clampedStart = clampedStart + duration / 2 < (otherStart + otherEnd) / 2 ? otherStart - duration : otherEnd;

                    if (clampedStart < 0)
                        clampedStart = 0;
                }
            }

            return clampedStart;
        }

        /// <summary>
        /// Resolves a wanted start to a slot on the track, ignoring clipToIgnore. A duration of
        /// 0.001 s or less is treated as 0.1 s. A start that overlaps nothing is returned
        /// unchanged, with 0.05 s of overlap at either edge allowed.
        /// </summary>
        private double FindNonOverlappingStart(string track, double desiredStart, double duration, TimelineClip? clipToIgnore)
        {
            if (duration <= 0.001) duration = 0.1;
            desiredStart = Math.Max(0, desiredStart);
            var trackClips = _clips
                .Where(c => c.Track == track && c != clipToIgnore)
                .OrderBy(c => c.StartSeconds)
                .ToList();

            if (trackClips.Count == 0)
                return desiredStart;

            double desiredEnd = desiredStart + duration;

            bool hasOverlap = trackClips.Any(c => (desiredStart < c.StartSeconds + c.DurationSeconds - 0.05) && (desiredEnd > c.StartSeconds + 0.05));
            if (!hasOverlap)
                return desiredStart;

            // Scan for free slots in gaps
            var gaps = new System.Collections.Generic.List<(double Start, double End)>();
            if (trackClips[0].StartSeconds > 0.05)
                gaps.Add((0, trackClips[0].StartSeconds));

            for (int i = 0; i < trackClips.Count - 1; i++)
            {
                double gapStart = trackClips[i].StartSeconds + trackClips[i].DurationSeconds;
                double gapEnd = trackClips[i + 1].StartSeconds;
                if (gapEnd - gapStart > 0.05)
                    gaps.Add((gapStart, gapEnd));
            }

            double lastEnd = trackClips.Last().StartSeconds + trackClips.Last().DurationSeconds;
            gaps.Add((lastEnd, double.MaxValue));

            // Find the gap containing desiredStart
            var fit = gaps.FirstOrDefault(g => desiredStart >= g.Start - 0.5 && desiredStart <= g.End + 0.5);
            if (gaps.Contains(fit) && fit.End < double.MaxValue)
            {
                double gapWidth = Math.Max(0, fit.End - fit.Start);
                // If the clip fits in the gap, with 0.25 s of slack, it is placed as close to the
                // wanted start as the gap allows. For example, with clips spanning 0–4 s and 6–10
                // s, a wanted start of 5 s and a duration of 2 s, the result is max(4, min(5, 4))
                // = 4.
                if (duration <= gapWidth + 0.25)
                {
                    double snapped = Math.Max(fit.Start, Math.Min(desiredStart, fit.End - duration));
                    return Math.Max(0, snapped);
                }
                else
                {
                    // If the clip does not fit, every clip from the gap's end onward moves right
                    // by the shortfall, and the clip is placed at the gap's start. For example, a
                    // duration of 3 s in the 2 s gap above moves the clip at 6 s to 7 s and
                    // returns 4. Each moved clip's group members on any track move too, each only
                    // once.
                    double shiftRight = duration - gapWidth;
                    var moved = new System.Collections.Generic.HashSet<TimelineClip>();
                    foreach (var c in trackClips)
                    {
                        if (c.StartSeconds >= fit.End - 0.05)
                        {
                            if (moved.Add(c))
                                c.StartSeconds += shiftRight;
                            if (!string.IsNullOrEmpty(c.GroupId))
                            {
                                foreach (var other in _clips)
                                {
                                    if (other != c && other.GroupId == c.GroupId && moved.Add(other))
                                        other.StartSeconds += shiftRight;
                                }
                            }
                        }
                    }
                    return fit.Start;
                }
            }

            // Desired start is beyond all clips or at the end
            var sufficientGaps = gaps.Where(g => g.End - g.Start >= duration - 0.05).ToList();
            if (sufficientGaps.Count > 0)
            {
                var closest = sufficientGaps.OrderBy(g => Math.Min(Math.Abs(desiredStart - g.Start), Math.Abs(desiredStart - (g.End - duration)))).First();
                if (closest.End == double.MaxValue)
                {
                    return closest.Start;
                }
                double snapped = Math.Max(closest.Start, Math.Min(desiredStart, closest.End - duration));
                return Math.Max(0, snapped);
            }

            return Math.Max(0, lastEnd);
        }

        /// <summary>
        /// Finds where to insert new media of a given length on the track, shifting existing clips
        /// right when needed. A duration of 0.05 s or less becomes 1 s. Unlike
        /// FindNonOverlappingStart, its shifts stay on this track and ignore groups.
        /// </summary>
        public double InsertMediaWithSmartRipple(string track, double desiredStart, double duration)
        {
            if (duration <= 0.05) duration = 1.0;
            desiredStart = Math.Max(0, desiredStart);

            var trackClips = _clips
                .Where(c => c.Track == track)
                .OrderBy(c => c.StartSeconds)
                .ToList();

            if (trackClips.Count == 0)
                return desiredStart;

            double desiredEnd = desiredStart + duration;

            bool hasOverlap = trackClips.Any(c => (desiredStart < c.StartSeconds + c.DurationSeconds - 0.05) && (desiredEnd > c.StartSeconds + 0.05));
            if (!hasOverlap)
                return desiredStart;

            // 1. Check if it falls inside a gap between two clips
            for (int i = 0; i < trackClips.Count - 1; i++)
            {
                double prevEnd = trackClips[i].StartSeconds + trackClips[i].DurationSeconds;
                double nextStart = trackClips[i + 1].StartSeconds;

                if (desiredStart >= prevEnd - 0.25 && desiredStart <= nextStart + 0.25)
                {
                    double gapWidth = Math.Max(0, nextStart - prevEnd);
                    if (duration <= gapWidth + 0.05)
                    {
                        return Math.Max(prevEnd, Math.Min(desiredStart, nextStart - duration));
                    }
                    else
                    {
                        double shiftRight = duration - gapWidth;
                        for (int j = i + 1; j < trackClips.Count; j++)
                        {
                            trackClips[j].StartSeconds += shiftRight;
                        }
                        return prevEnd;
                    }
                }
            }

            // 2. If it is at the very beginning or inside the very first clip
            if (desiredStart <= trackClips[0].StartSeconds + 0.25)
            {
                double shiftRight = duration - trackClips[0].StartSeconds;
                if (shiftRight > 0)
                {
                    foreach (var c in trackClips)
                        c.StartSeconds += shiftRight;
                }
                return 0;
            }

            // 3. If it falls inside a clip in the middle, insert right after that clip
            var cutClip = trackClips.FirstOrDefault(c => desiredStart > c.StartSeconds + 0.25 && desiredStart < c.StartSeconds + c.DurationSeconds - 0.25);
            if (cutClip != null)
            {
                double cutTime = cutClip.StartSeconds + cutClip.DurationSeconds;
                
                // Push all subsequent clips to the right by the inserting duration
                var subsequentClips = trackClips.Where(c => c.StartSeconds >= cutTime - 0.05).ToList();
                foreach (var c in subsequentClips)
                {
                    c.StartSeconds += duration;
                }
                return cutTime;
            }

            // Last resort
            return FindNonOverlappingStart(track, desiredStart, duration, null);
        }

        /// <summary>
        /// Sets the clip's effect over a window of up to 10 s, at the clip's start or end. For
        /// example, a 25 s clip dropped on its end gets offset 15 and duration 10, while a 6 s clip
        /// gets offset 0 and duration 6 on either side.
        /// </summary>
        public void ApplyEffectToClip(TimelineClip clip, string effectName, bool isLeftDropped = true)
        {
            RaiseTimelineChanged();
            clip.EffectName = effectName;
            
            double applyDuration = Math.Min(10.0, clip.DurationSeconds);
            
            if (isLeftDropped)
            {
                clip.EffectStartOffset = 0;
                clip.EffectDuration = applyDuration;
            }
            else
            {
                clip.EffectStartOffset = Math.Max(0, clip.DurationSeconds - applyDuration);
                clip.EffectDuration = applyDuration;
            }
            
            RedrawClips();
            FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage(
                $"Effect '{effectName}' applied to {(isLeftDropped ? "start" : "end")} of clip.");
        }

        /// <summary>
        /// Places a copy of the clip right after the original's end, resolved through
        /// FindNonOverlappingStart, which can ripple later clips. The copy becomes the selected
        /// clip. A locked track refuses the copy.
        /// </summary>
        public void DuplicateClip(TimelineClip clip)
        {
            VideoEditorView? parentEditor = FindParent<VideoEditorView>(this);

            if (IsTrackLocked(clip.Track))
            {
                parentEditor?.PropertiesPanel?.SetStatusMessage($"Track {clip.Track} is locked!");
                return;
            }

            RaiseTimelineChanged();
            double newStart = FindNonOverlappingStart(clip.Track, clip.StartSeconds + clip.DurationSeconds, clip.DurationSeconds, null);
            TimelineClip dup = clip.Clone();
            dup.Name = clip.Name + " Copy";
            dup.StartSeconds = newStart;
            // The duplicate gets its own visual border, never the original's.
            dup.VisualBorder = null;
            _clips.Add(dup);
            SelectedClip = dup;
            RedrawClips();
            parentEditor?.PropertiesPanel?.SetStatusMessage("Clip duplicated.");
        }

        /// <summary>
        /// Builds an owned tool window centred over the control's window. Because SizeToContent is
        /// Height, the height passed in is replaced by the content's height and only the width
        /// stays fixed.
        /// </summary>
        private Window CreateDarkDialog(string title, double width, double height)
        {
            var win = new Window
            {
                Title = title,
                Width = width,
                Height = height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                Foreground = Brushes.White,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                SizeToContent = SizeToContent.Height
            };
            return win;
        }

        /// <summary>
        /// Shows a modal volume slider from 0 to 200 that relabels itself as it moves. Only OK
        /// writes the value to the clip; Cancel and closing the window leave it unchanged.
        /// </summary>
        public void PromptAdjustVolume(TimelineClip clip)
        {
            var win = CreateDarkDialog("Adjust Volume", 300, 150);
            var root = new StackPanel { Margin = new Thickness(15) };

            var label = new TextBlock
            {
                Text = $"Volume: {clip.Volume:F0}%",
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = Brushes.White,
                FontSize = 12
            };

            var slider = new Slider
            {
                Minimum = 0,
                Maximum = 200,
                Value = clip.Volume,
                Margin = new Thickness(0, 0, 0, 15)
            };

            slider.ValueChanged += (s, e) =>
            {
                label.Text = $"Volume: {slider.Value:F0}%";
            };

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var okBtn = new Button { Content = "OK", Width = 75, Height = 25, Margin = new Thickness(0, 0, 10, 0), Background = new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x30)), Foreground = Brushes.White };
            var cancelBtn = new Button { Content = "Cancel", Width = 75, Height = 25, Background = new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x30)), Foreground = Brushes.White };

            okBtn.Click += (s, e) =>
            {
                RaiseTimelineChanged();
                clip.Volume = slider.Value;
                win.DialogResult = true;
                win.Close();
            };
            cancelBtn.Click += (s, e) =>
            {
                win.DialogResult = false;
                win.Close();
            };

            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);

            root.Children.Add(label);
            root.Children.Add(slider);
            root.Children.Add(btnPanel);

            win.Content = root;
            win.ShowDialog();
        }

        /// <summary>
        /// Splits the clip into two equal halves at its midpoint. Clips under 1 s are refused with
        /// a message, while a locked track returns with no message.
        /// </summary>
        public void SplitSelectedClipScenes(TimelineClip clip)
        {
            if (clip == null) return;
            if (IsTrackLocked(clip.Track)) return;

            double startSec = clip.StartSeconds;
            double dur = clip.DurationSeconds;

            if (dur < 1.0)
            {
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Clip is too short to split scenes.");
                return;
            }

            double splitPoint = dur / 2.0;
            double exactPoint = startSec + splitPoint;

            RaiseTimelineChanged();

            // The clip is shortened before cloning, so the second half inherits every other
            // setting from the first.
            clip.DurationSeconds = splitPoint;
            
            TimelineClip part2 = clip.Clone();
            part2.Name = clip.Name + " - Part 2";
            part2.StartSeconds = exactPoint;
            part2.DurationSeconds = splitPoint;
            // The source offset grows by the timeline length times Speed. For example, a 10 s clip
            // at speed 2 with source start 3 gives two 5 s halves, and the second reads from
            // source time 13.
            part2.SourceStartSeconds = clip.SourceStartSeconds + (splitPoint * clip.Speed);
            part2.VisualBorder = null;

            clip.Name = clip.Name + " - Part 1";

            _clips.Add(part2);
            RedrawClips();
            FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Split at midpoint: clip split into Part 1 and Part 2. (Automatic scene detection is not available in this build.)");
        }

        /// <summary>
        /// Opens the modal Edit tool for the clip. Its callback raises the change notification,
        /// redraws and reports status; it edits no clip fields itself.
        /// </summary>
        public void PromptEditClip(TimelineClip clip)
        {
            var win = Window.GetWindow(this);
            var dialog = new VideoToolWindow("Edit", clip, (VideoToolWindow win) =>
            {
                RaiseTimelineChanged();
                RedrawClips();
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Clip properties updated.");
            })
            {
                Owner = win
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the SplitScenes tool, whose callback runs the midpoint split of
        /// SplitSelectedClipScenes on the same clip.
        /// </summary>
        public void PromptSplitScenes(TimelineClip clip)
        {
            var win = Window.GetWindow(this);
            var dialog = new VideoToolWindow("SplitScenes", clip, (VideoToolWindow win) =>
            {
                SplitSelectedClipScenes(clip);
            })
            {
                Owner = win
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the Transcript tool; its callback only posts a status message.
        /// </summary>
        public void PromptTranscript(TimelineClip clip)
        {
            var win = Window.GetWindow(this);
            var dialog = new VideoToolWindow("Transcript", clip, (VideoToolWindow win) =>
            {
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Transcript script updated.");
            })
            {
                Owner = win
            };
            dialog.ShowDialog();
        }

        /// <summary>Captions are generated in the editor's Captions workspace, with the clip selected.</summary>
        public void PromptGenerateCaptions(TimelineClip clip)
        {
            // Selects the clip when one is given, then switches the enclosing editor to its
            // Captions workspace.
            if (clip != null) SelectedClip = clip;
            var editor = FindParent<VideoEditorView>(this);
            editor?.SwitchToWorkspace("Captions");
            editor?.PropertiesPanel?.SetStatusMessage("Captions workspace: choose the engine and language, then Generate Captions.");
        }

        /// <summary>
        /// Opens the RemoveBg tool; its callback only posts a status message and changes no clip.
        /// </summary>
        public void PromptRemoveBackground(TimelineClip clip)
        {
            var win = Window.GetWindow(this);
            var dialog = new VideoToolWindow("RemoveBg", clip, (VideoToolWindow win) =>
            {
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Background removal is not available in this build (no AI model included). No changes were made.");
            })
            {
                Owner = win
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// The callback multiplies the volume by 1.25 and caps it at 100. For example, 60 becomes
        /// 75 and 90 becomes 100. Values already above 100 from the 0–200 volume slider are lowered
        /// to 100.
        /// </summary>
        public void PromptEnhanceAudio(TimelineClip clip)
        {
            var win = Window.GetWindow(this);
            var dialog = new VideoToolWindow("EnhanceAudio", clip, (VideoToolWindow win) =>
            {
                RaiseTimelineChanged();
                clip.Volume = Math.Min(100, clip.Volume * 1.25);
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Audio boost applied: clip volume increased by 25%.");
            })
            {
                Owner = win
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the EnhanceVisuals tool; its callback only posts a status message and changes no
        /// clip.
        /// </summary>
        public void PromptEnhanceVisuals(TimelineClip clip)
        {
            var win = Window.GetWindow(this);
            var dialog = new VideoToolWindow("EnhanceVisuals", clip, (VideoToolWindow win) =>
            {
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Visual enhancement is not available in this build. No changes were made.");
            })
            {
                Owner = win
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the AdjustColor tool. Its callback raises the change notification and redraws, but
        /// sets no clip fields itself.
        /// </summary>
        public void PromptAdjustColor(TimelineClip clip)
        {
            var win = Window.GetWindow(this);
            var dialog = new VideoToolWindow("AdjustColor", clip, (VideoToolWindow win) =>
            {
                RaiseTimelineChanged();
                RedrawClips();
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Color adjustments applied successfully.");
            })
            {
                Owner = win
            };
            dialog.ShowDialog();
        }
    }
}
