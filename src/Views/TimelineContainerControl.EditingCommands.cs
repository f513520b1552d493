/*
 * Timeline editing commands for the control: ripple trims at the playhead, speed changes, closing
 * gaps, selecting a whole track, jumping between cut points, inserting color mattes, resetting
 * clip settings, copy/cut/paste, and zoom with a fixed anchor. They share the control's clip list,
 * selection, playhead and zoom fields. Most commands that change clips call RaiseTimelineChanged
 * before the first change, then RedrawClips, then post a status line through the parent
 * VideoEditorView's properties panel. Zoom changes go through SetZoomLevel, which clamps the
 * level, scrolls to keep an anchor time at the same screen pixel, and then calls RefreshZoom to
 * redraw the ruler, markers and clips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using NAudio.Wave;
using PeltaTix.Models;
using PeltaTix.Services;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        #region Advanced Editing Commands

        /// <summary>
        /// Removes the part of a clip before the playhead and pulls later clips left by the same
        /// amount. Example: a clip at 10s lasting 8s at speed 2, with the playhead at 13s, gives
        /// diff 3. SourceStartSeconds grows by 6 and the duration becomes 5. The clip stays at 10s,
        /// the playhead returns to 10s, and a later clip at 20s on that track moves to 17s.
        /// </summary>
        public void RippleTrimStartToPlayhead()
        {
            TimelineClip target = null;
            // The selected clip is used only if the playhead is more than 20ms inside both of its
            // edges and its track is unlocked.
            if (_selectedClip != null && !IsTrackLocked(_selectedClip.Track) &&
                _playheadSeconds > _selectedClip.StartSeconds + 0.02 &&
                _playheadSeconds < _selectedClip.StartSeconds + _selectedClip.DurationSeconds - 0.02)
            {
                target = _selectedClip;
            }
            else
            {
                // Otherwise the unlocked clip under the playhead with the greatest Track string in
                // descending order is chosen. Track names are compared as strings, not as numbers.
                target = _clips.Where(c => !IsTrackLocked(c.Track) &&
                                           _playheadSeconds > c.StartSeconds + 0.02 &&
                                           _playheadSeconds < c.StartSeconds + c.DurationSeconds - 0.02)
                               .OrderByDescending(c => c.Track).FirstOrDefault();
            }

            if (target == null)
            {
                var ed = FindParent<VideoEditorView>(this);
                ed?.PropertiesPanel?.SetStatusMessage("Ripple trim: Playhead is not positioned inside an unlocked clip.");
                return;
            }

            // This runs only once a target exists, so a failed lookup leaves the timeline-changed
            // notification unraised.
            RaiseTimelineChanged();

            double diffSeconds = _playheadSeconds - target.StartSeconds;
            // The selection test makes diff greater than 0.02 for the target itself, so this check
            // is only a guard.
            if (diffSeconds <= 0) return;

            var targets = new List<TimelineClip> { target };
            // Clips sharing the target's GroupId are trimmed by the same amount, even when the
            // playhead is not inside them.
            if (!string.IsNullOrEmpty(target.GroupId))
            {
                var mergedClips = _clips.Where(c => c.GroupId == target.GroupId && !targets.Contains(c)).ToList();
                targets.AddRange(mergedClips);
            }

            foreach (var t in targets)
            {
                // The source offset advances in source time, which is timeline seconds times
                // speed. A speed of zero or less counts as 1.
                t.SourceStartSeconds += diffSeconds * (t.Speed > 0 ? t.Speed : 1.0);
                // A group member shorter than the trim is clamped to 0.05s instead of being
                // removed.
                t.DurationSeconds = Math.Max(0.05, t.DurationSeconds - diffSeconds);
            }

            var tracksToShift = targets.Select(t => t.Track).Distinct().ToList();
            foreach (var track in tracksToShift)
            {
                // Every affected track uses the primary target's start as its threshold. A start
                // trim does not move the target, so this start is still the original one.
                var downstreamClips = _clips.Where(c => c.Track == track && !targets.Contains(c) && c.StartSeconds > target.StartSeconds + 0.001).ToList();
                foreach (var dsClip in downstreamClips)
                {
                    // Shifted clips are clamped at 0 and never go negative.
                    dsClip.StartSeconds = Math.Max(0, dsClip.StartSeconds - diffSeconds);
                }
            }

            // After the trim, the target's first frame is the source point that used to sit under
            // the playhead.
            SetPlayheadSeconds(target.StartSeconds);
            RedrawClips();

            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage($"Ripple trimmed start by {diffSeconds:F2}s (Q).");
        }

        /// <summary>
        /// Removes the part of a clip after the playhead and pulls later clips left. Example: a
        /// clip at 10s lasting 8s ends at 18s. With the playhead at 15s, diff is 3 and the duration
        /// becomes 5. Clips on the track starting at 17.999s or later move left by 3s. The target
        /// is chosen the same way as in the start trim.
        /// </summary>
        public void RippleTrimEndToPlayhead()
        {
            TimelineClip target = null;
            if (_selectedClip != null && !IsTrackLocked(_selectedClip.Track) &&
                _playheadSeconds > _selectedClip.StartSeconds + 0.02 &&
                _playheadSeconds < _selectedClip.StartSeconds + _selectedClip.DurationSeconds - 0.02)
            {
                target = _selectedClip;
            }
            else
            {
                target = _clips.Where(c => !IsTrackLocked(c.Track) &&
                                           _playheadSeconds > c.StartSeconds + 0.02 &&
                                           _playheadSeconds < c.StartSeconds + c.DurationSeconds - 0.02)
                               .OrderByDescending(c => c.Track).FirstOrDefault();
            }

            if (target == null)
            {
                var ed = FindParent<VideoEditorView>(this);
                ed?.PropertiesPanel?.SetStatusMessage("Ripple trim: Playhead is not positioned inside an unlocked clip.");
                return;
            }

            RaiseTimelineChanged();

            // The end is captured before the duration changes, because it sets both the trim
            // amount and the downstream threshold.
            double targetEnd = target.StartSeconds + target.DurationSeconds;
            double diffSeconds = targetEnd - _playheadSeconds;
            if (diffSeconds <= 0) return;

            var targets = new List<TimelineClip> { target };
            if (!string.IsNullOrEmpty(target.GroupId))
            {
                var mergedClips = _clips.Where(c => c.GroupId == target.GroupId && !targets.Contains(c)).ToList();
                targets.AddRange(mergedClips);
            }

            foreach (var t in targets)
            {
                // Each group member is cut so it ends at the playhead from its own start. Members
                // that start after the playhead fall to the 0.05s minimum.
                t.DurationSeconds = Math.Max(0.05, _playheadSeconds - t.StartSeconds);
            }

            var tracksToShift = targets.Select(t => t.Track).Distinct().ToList();
            foreach (var track in tracksToShift)
            {
                // Downstream clips are those starting at or after the primary target's old end,
                // with 1ms of tolerance.
                var downstreamClips = _clips.Where(c => c.Track == track && !targets.Contains(c) && c.StartSeconds >= targetEnd - 0.001).ToList();
                foreach (var dsClip in downstreamClips)
                {
                    dsClip.StartSeconds = Math.Max(0, dsClip.StartSeconds - diffSeconds);
                }
            }

            // The playhead is not moved here, so it sits at the new end of the clip.
            RedrawClips();

            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage($"Ripple trimmed end by {diffSeconds:F2}s (W).");
        }

        /// <summary>
        /// Uses the selected clip whatever its track lock state. Failing that, it uses the first
        /// unlocked clip in list order whose span contains the playhead, edges included.
        /// </summary>
        public void PromptSpeedSelectedClip()
        {
            var target = _selectedClip ?? _clips.FirstOrDefault(c => _playheadSeconds >= c.StartSeconds &&
                                                                   _playheadSeconds <= c.StartSeconds + c.DurationSeconds &&
                                                                   !IsTrackLocked(c.Track));
            if (target != null)
            {
                PromptSpeedCurve(target);
                RedrawClips();
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.RefreshKeyframedControlValues();
                // The undo state is flushed after the prompt, whatever was chosen in it.
                editor?.FlushUndoState();
            }
        }

        /// <summary>
        /// Changes playback speed while keeping the same stretch of source media. The duration is
        /// rescaled by old speed over new speed. Example: a 10s clip at 1x set to 2x becomes 5s
        /// long. Requests of 0.05x or less are ignored before anything is raised.
        /// </summary>
        public void SetClipSpeed(TimelineClip clip, double newSpeed)
        {
            if (newSpeed <= 0.05) return;
            RaiseTimelineChanged();

            // A stored speed of zero or less counts as 1x in the rescale.
            double oldSpeed = clip.Speed > 0 ? clip.Speed : 1.0;
            // Near-equal speeds leave the duration untouched, which avoids floating-point drift on
            // repeated sets.
            if (Math.Abs(newSpeed - oldSpeed) > 0.0001)
            {
                clip.DurationSeconds = (clip.DurationSeconds * oldSpeed) / newSpeed;
            }
            clip.Speed = newSpeed;

            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.RefreshKeyframedControlValues();
            editor?.PropertiesPanel?.SetStatusMessage($"Clip speed set to {newSpeed:F2}x.");
        }

        /// <summary>
        /// Closes the empty gap around a clicked time on one track by pulling the clip after it,
        /// and everything later, back to the end of the clip before it. Example: clips at 0–4s and
        /// 7–9s with a click at 5s give a 3s gap, so the second clip moves to 4s.
        /// </summary>
        public void CloseGapAt(string trackName, double clickSeconds)
        {
            var trackClips = _clips.Where(c => c.Track == trackName).OrderBy(c => c.StartSeconds).ToList();
            TimelineClip clipBefore = null;
            TimelineClip clipAfter = null;

            foreach (var c in trackClips)
            {
                // A clip ending by the click plus 50ms counts as before. Clips that straddle the
                // click match neither branch and are skipped.
                if (c.StartSeconds + c.DurationSeconds <= clickSeconds + 0.05)
                {
                    clipBefore = c;
                }
                else if (c.StartSeconds >= clickSeconds - 0.05)
                {
                    clipAfter = c;
                    break;
                }
            }

            // With no clip before the click, the gap runs from time 0.
            double gapStart = clipBefore != null ? clipBefore.StartSeconds + clipBefore.DurationSeconds : 0;
            if (clipAfter != null)
            {
                double gapEnd = clipAfter.StartSeconds;
                // Gaps of 10ms or less are ignored, and nothing is raised or redrawn.
                if (gapEnd > gapStart + 0.01)
                {
                    double gapDur = gapEnd - gapStart;
                    RaiseTimelineChanged();
                    // Only this track's clips at or after clipAfter shift. Other tracks keep their
                    // positions, so cross-track sync can change.
                    foreach (var c in trackClips.Where(c => c.StartSeconds >= clipAfter.StartSeconds))
                    {
                        c.StartSeconds = Math.Max(0, c.StartSeconds - gapDur);
                    }
                    RedrawClips();
                    var editor = FindParent<VideoEditorView>(this);
                    editor?.PropertiesPanel?.SetStatusMessage($"Ripple deleted {gapDur:F2}s gap on {trackName}.");
                }
            }
        }

        /// <summary>
        /// Replaces the selection with every clip on the track, locked tracks included. The primary
        /// selection becomes the first of them in clip-list order, or null if the track is empty.
        /// The timeline-changed notification is not raised.
        /// </summary>
        public void SelectAllClipsOnTrack(string trackName)
        {
            _selectedClips.Clear();
            var trackClips = _clips.Where(c => c.Track == trackName).ToList();
            foreach (var c in trackClips) _selectedClips.Add(c);
            SelectedClip = _selectedClips.FirstOrDefault();
            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage($"Selected {trackClips.Count} clip(s) on {trackName}.");
        }

        /// <summary>
        /// Picks the zoom that fits the whole sequence in the viewport. Example: a 1060px viewport
        /// leaves 1000px after the 60px margin. With a 50s sequence and 100 base pixels per second,
        /// the zoom is 1000 / (50 × 100) = 0.2, before clamping to the allowed range.
        /// </summary>
        public void ZoomToFitSequence()
        {
            if (MainScrollViewer == null) return;
            double maxSec = 0;
            foreach (var c in _clips)
            {
                double end = c.StartSeconds + c.DurationSeconds;
                if (end > maxSec) maxSec = end;
            }
            // An empty or very short sequence (0.5s or less) is fitted as 10s instead.
            if (maxSec <= 0.5) maxSec = 10.0;

            // A viewer that is not laid out yet (100px or narrower) is treated as 800px wide.
            double viewportW = MainScrollViewer.ActualWidth > 100 ? MainScrollViewer.ActualWidth - 60 : 800;
            double requiredZoom = viewportW / (maxSec * _pixelsPerSecond);
            requiredZoom = Math.Max(GetMinimumZoomLevel(), Math.Min(MaxZoomLevel, requiredZoom));

            // Anchoring time 0 at pixel 0, plus the explicit scroll, shows the sequence from its
            // start.
            SetZoomLevel(requiredZoom, 0, 0);
            MainScrollViewer.ScrollToHorizontalOffset(0);

            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage($"Zoomed to fit entire sequence ({maxSec:F1}s).");
        }

        /// <summary>
        /// Moves the playhead to the latest cut before it. Cuts are time 0 plus the start and end
        /// of every clip on an unlocked track. The HashSet merges only exactly equal times.
        /// </summary>
        public void GotoPreviousCutPoint()
        {
            var cuts = new HashSet<double> { 0 };
            foreach (var c in _clips)
            {
                if (!IsTrackLocked(c.Track))
                {
                    cuts.Add(c.StartSeconds);
                    cuts.Add(c.StartSeconds + c.DurationSeconds);
                }
            }
            var sortedCuts = cuts.OrderBy(p => p).ToList();
            double current = _playheadSeconds;
            double? prevCut = null;
            for (int i = sortedCuts.Count - 1; i >= 0; i--)
            {
                // Cuts within 50ms behind the playhead are skipped, so pressing this repeatedly
                // keeps stepping back instead of sticking on the current cut.
                if (sortedCuts[i] < current - 0.05)
                {
                    prevCut = sortedCuts[i];
                    break;
                }
            }
            if (prevCut.HasValue)
            {
                SetPlayheadSeconds(prevCut.Value);
            }
            else
            {
                // Since 0 is always a cut, this branch is reached only when the playhead is within
                // 50ms of the start.
                SetPlayheadSeconds(0);
            }
        }

        /// <summary>
        /// Moves the playhead to the first cut more than 50ms ahead. Time 0 is not a candidate
        /// here. When no cut lies ahead, the playhead stays where it is.
        /// </summary>
        public void GotoNextCutPoint()
        {
            var cuts = new HashSet<double>();
            foreach (var c in _clips)
            {
                if (!IsTrackLocked(c.Track))
                {
                    cuts.Add(c.StartSeconds);
                    cuts.Add(c.StartSeconds + c.DurationSeconds);
                }
            }
            var sortedCuts = cuts.OrderBy(p => p).ToList();
            double current = _playheadSeconds;
            double? nextCut = null;
            for (int i = 0; i < sortedCuts.Count; i++)
            {
                if (sortedCuts[i] > current + 0.05)
                {
                    nextCut = sortedCuts[i];
                    break;
                }
            }
            if (nextCut.HasValue)
            {
                SetPlayheadSeconds(nextCut.Value);
            }
        }

        /// <summary>
        /// Inserts a solid-color still as a clip. The color's 1920×1080 PNG is cached in the temp
        /// folder under a name built from its red, green and blue bytes, and is reused while the
        /// file exists. Any exception ends the method without a status message.
        /// </summary>
        public void InsertColorMatte(string trackName, double startSeconds, System.Windows.Media.Color color, string name = "Color Matte")
        {
            try
            {
                string cacheDir = Path.Combine(Path.GetTempPath(), "PeltaTix_Mattes");
                if (!Directory.Exists(cacheDir)) Directory.CreateDirectory(cacheDir);
                
                string colorPng = $"matte_{color.R:X2}{color.G:X2}{color.B:X2}.png";
                string pngPath = Path.Combine(cacheDir, colorPng);
                if (!File.Exists(pngPath))
                {
                    // At 96 DPI, device-independent units equal pixels, so the rectangle fills the
                    // bitmap exactly.
                    var rtb = new RenderTargetBitmap(1920, 1080, 96, 96, PixelFormats.Pbgra32);
                    var dv = new DrawingVisual();
                    using (var dc = dv.RenderOpen())
                    {
                        dc.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, 1920, 1080));
                    }
                    rtb.Render(dv);
                    
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(rtb));
                    using (var fileStream = File.Create(pngPath))
                    {
                        encoder.Save(fileStream);
                    }
                }
                
                // Without a track name, the clip goes on the first picture track, or on "P1" when
                // there are no picture tracks.
                string assignedTrack = !string.IsNullOrEmpty(trackName) ? trackName : (_pictureTracks.Count > 0 ? _pictureTracks[0] : "P1");
                AddMediaToTrackAt(pngPath, assignedTrack, startSeconds);
                
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.SetStatusMessage($"Inserted {name} at {startSeconds:F2}s.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns scale to 100 and position, rotation and mirroring to neutral. It then re-selects
        /// the clip in the preview, forces a render, and syncs the panel's position fields to 0,0
        /// so they match.
        /// </summary>
        public void ResetClipTransforms(TimelineClip clip)
        {
            RaiseTimelineChanged();
            clip.Scale = 100.0;
            clip.TextPositionX = 0;
            clip.TextPositionY = 0;
            clip.Rotation = 0;
            clip.TextRotation = 0;
            clip.IsMirrored = false;
            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PreviewArea?.SetSelectedClip(clip);
            editor?.PreviewArea?.ForceRefreshRender();
            editor?.PropertiesPanel?.SyncTextPosition(0, 0);
            editor?.PropertiesPanel?.RefreshKeyframedControlValues();
            editor?.PropertiesPanel?.SetStatusMessage("Reset transforms for '" + clip.Name + "'.");
        }

        /// <summary>
        /// Sets every grading value to neutral. Most are 0, but Saturation and WheelIntensity are
        /// 100. The filters are then reapplied at the current playhead so the preview shows the
        /// reset frame.
        /// </summary>
        public void ResetClipColor(TimelineClip clip)
        {
            RaiseTimelineChanged();
            clip.Temp = 0.0;
            clip.Tint = 0.0;
            clip.Exposure = 0.0;
            clip.Contrast = 0.0;
            clip.Saturation = 100.0;
            clip.Vibrance = 0.0;
            clip.Sharpness = 0.0;
            clip.Vignette = 0.0;
            clip.Highlights = 0.0;
            clip.Shadows = 0.0;
            clip.Whites = 0.0;
            clip.Blacks = 0.0;
            clip.Brilliance = 0.0;
            clip.Sharpen = 0.0;
            clip.Clarity = 0.0;
            clip.Fade = 0.0;
            clip.WheelIntensity = 100.0;
            clip.WheelShadowsR = 0.0; clip.WheelShadowsG = 0.0; clip.WheelShadowsB = 0.0; clip.WheelShadowsLuma = 0.0;
            clip.WheelMidR = 0.0; clip.WheelMidG = 0.0; clip.WheelMidB = 0.0; clip.WheelMidLuma = 0.0;
            clip.WheelTintR = 0.0; clip.WheelTintG = 0.0; clip.WheelTintB = 0.0; clip.WheelTintLuma = 0.0;
            clip.WheelOffsetR = 0.0; clip.WheelOffsetG = 0.0; clip.WheelOffsetB = 0.0; clip.WheelOffsetLuma = 0.0;
            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PreviewArea?.ApplyClipFilters(clip, _playheadSeconds);
            editor?.PreviewArea?.ForceRefreshRender();
            editor?.PropertiesPanel?.RefreshKeyframedControlValues();
            editor?.PropertiesPanel?.SetStatusMessage("Reset color grading for '" + clip.Name + "'.");
        }

        /// <summary>
        /// Toggles mirroring, so calling it twice restores the original orientation.
        /// </summary>
        public void FlipClipHorizontal(TimelineClip clip)
        {
            RaiseTimelineChanged();
            clip.IsMirrored = !clip.IsMirrored;
            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PreviewArea?.ForceRefreshRender();
            editor?.PropertiesPanel?.SetStatusMessage($"Clip '{clip.Name}' {(clip.IsMirrored ? "mirrored (flipped horizontally)" : "normal orientation")}.");
        }

        /// <summary>
        /// Sets only the in side or only the out side, leaving the other transition as it was.
        /// </summary>
        public void AddTransitionToClip(TimelineClip clip, string type, bool isIn, double duration = 1.0)
        {
            RaiseTimelineChanged();
            if (isIn)
            {
                clip.TransitionInType = type;
                clip.TransitionInDuration = duration;
            }
            else
            {
                clip.TransitionOutType = type;
                clip.TransitionOutDuration = duration;
            }
            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage($"Added {type} {(isIn ? "In" : "Out")} transition ({duration}s).");
        }

        /// <summary>
        /// Clearing uses the "None" type with zero duration on both sides.
        /// </summary>
        public void ClearClipTransitions(TimelineClip clip)
        {
            RaiseTimelineChanged();
            clip.TransitionInType = "None";
            clip.TransitionInDuration = 0.0;
            clip.TransitionOutType = "None";
            clip.TransitionOutDuration = 0.0;
            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage("Transitions cleared on '" + clip.Name + "'.");
        }

        public void ClearClipKeyframes(TimelineClip clip)
        {
            RaiseTimelineChanged();
            clip.Keyframes.Clear();
            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.RefreshAllKeyframeButtons();
            editor?.PropertiesPanel?.SetStatusMessage("Cleared all keyframes on '" + clip.Name + "'.");
        }

        #endregion

        #region Clip Operations and Clipboard

        /// <summary>
        /// A null source gives a new default clip, so callers never receive null.
        /// </summary>
        private TimelineClip CloneTimelineClip(TimelineClip source)
        {
            if (source == null) return new TimelineClip();
            return source.Clone();
        }

        /// <summary>
        /// Fills the clipboard with clones of the selection. With several clips, all of them are
        /// cloned and the first clone is also kept as the single clipboard clip. With one clip, its
        /// clone fills both. With nothing selected, the list ends empty while _clipboardClip keeps
        /// its earlier value.
        /// </summary>
        private void BtnTimelineCopy_Click(object sender, RoutedEventArgs e)
        {
            _clipboardClips.Clear();
            if (_selectedClips.Count > 1)
            {
                foreach (var c in _selectedClips)
                {
                    _clipboardClips.Add(CloneTimelineClip(c));
                }
                _clipboardClip = _clipboardClips.FirstOrDefault();
                
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.SetStatusMessage($"Copied {_clipboardClips.Count} clips to clipboard.");
            }
            else if (_selectedClip != null)
            {
                _clipboardClip = CloneTimelineClip(_selectedClip);
                _clipboardClips.Add(_clipboardClip);
                
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.SetStatusMessage($"Copied clip '{_clipboardClip.Name}'.");
            }
        }

        /// <summary>
        /// Copies and then deletes. The copy must run first, because deleting removes the selection
        /// it reads.
        /// </summary>
        private void CutSelectedClip()
        {
            if (_selectedClip != null || _selectedClips.Count > 0)
            {
                BtnTimelineCopy_Click(this, new RoutedEventArgs());
                DeleteSelectedClip();
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.SetStatusMessage("Cut: Clip(s) copied to clipboard and removed.");
            }
        }

        /// <summary>
        /// A multi-clip paste keeps each clip's original track and its offset from the earliest
        /// clipboard clip. Overlap is not checked. A single-clip paste lands at the playhead on the
        /// clip's own track, moved by FindNonOverlappingStart. Clipboard entries are cloned again
        /// each time, so the clipboard can be pasted repeatedly.
        /// </summary>
        private void BtnTimelinePaste_Click(object sender, RoutedEventArgs e)
        {
            if (_clipboardClips.Count > 1)
            {
                RaiseTimelineChanged();
                _selectedClips.Clear();
                
                // Keep relative timing of clipboard clips
                double minStart = _clipboardClips.Min(c => c.StartSeconds);
                
                foreach (var c in _clipboardClips)
                {
                    var clone = CloneTimelineClip(c);
                    clone.Name = c.Name + " - Copy";
                    // Example: clipboard clips at 5s and 8s pasted with the playhead at 20s land
                    // at 20s and 23s.
                    clone.StartSeconds = _playheadSeconds + (c.StartSeconds - minStart);
                    _clips.Add(clone);
                    _selectedClips.Add(clone);
                }
                // The last pasted clip becomes the primary selection, and all pasted clips stay
                // selected.
                SelectedClip = _selectedClips.LastOrDefault();
                RedrawClips();
                
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.SetStatusMessage($"Pasted {_clipboardClips.Count} clips at {FormatSeconds(_playheadSeconds)}.");
            }
            else if (_clipboardClip != null)
            {
                RaiseTimelineChanged();
                var clone = CloneTimelineClip(_clipboardClip);
                clone.Name = _clipboardClip.Name + " - Copy";
                clone.StartSeconds = _playheadSeconds;
                
                clone.StartSeconds = FindNonOverlappingStart(clone.Track, clone.StartSeconds, clone.DurationSeconds, null);
                
                _clips.Add(clone);
                _selectedClips.Clear();
                _selectedClips.Add(clone);
                SelectedClip = clone;
                RedrawClips();
                
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.SetStatusMessage($"Pasted clip '{clone.Name}' at {FormatSeconds(clone.StartSeconds)}.");
            }
        }

        /// <summary>
        /// Pastes only the single clipboard clip, which after a multi-clip copy is the first copied
        /// clip. The paste goes onto the given track, and the multi-selection list is not reset.
        /// </summary>
        public void PasteClipAt(string trackName, double clickSeconds)
        {
            if (_clipboardClip != null)
            {
                RaiseTimelineChanged();
                var clone = CloneTimelineClip(_clipboardClip);
                clone.Name = _clipboardClip.Name + " - Copy";
                clone.StartSeconds = clickSeconds;
                clone.Track = trackName;
                
                clone.StartSeconds = FindNonOverlappingStart(clone.Track, clone.StartSeconds, clone.DurationSeconds, null);
                
                _clips.Add(clone);
                SelectedClip = clone;
                RedrawClips();
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.SetStatusMessage($"Pasted clip '{clone.Name}' on {trackName} at {FormatSeconds(clone.StartSeconds)}.");
            }
        }

        public void CopySelectedClipsToClipboard()
        {
            BtnTimelineCopy_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// True when either the list or the single clipboard clip holds something, so a stale
        /// single clip still counts.
        /// </summary>
        public bool HasClipboardClips => _clipboardClips.Count > 0 || _clipboardClip != null;

        public void PasteClipboardClips()
        {
            BtnTimelinePaste_Click(this, new RoutedEventArgs());
        }

        private void BtnTimelineSnap_Click(object sender, RoutedEventArgs e)
        {
            ToggleSnapping();
        }

        private void BtnTimelineFreeze_Click(object sender, RoutedEventArgs e)
        {
            FreezeSelectedClipAtPlayhead();
        }

        private void BtnTimelineMute_Click(object sender, RoutedEventArgs e)
        {
            ToggleSelectedClipEnabled();
            UpdateTimelineMuteIcon();
        }

        public void UpdateTimelineMuteIcon()
        {
        }

        #endregion

        #region Zoom Mechanisms

        /// <summary>
        /// Refreshes everything that depends on the zoom level. The percentage is truncated, so a
        /// zoom of 0.999 shows 99%. The ruler and markers are flagged dirty so they redraw at the
        /// new scale.
        /// </summary>
        private void RefreshZoom()
        {
            UpdateZoomSliderBounds(coerceCurrentZoom: false);
            if (ZoomText != null)
            {
                ZoomText.Text = $"{((int)(_zoomLevel * 100))}%";
            }
            _rulerVisualDirty = true;
            DrawRuler();
            // Marker x positions scale with the zoom too.
            _markersVisualDirty = true;
            DrawMarkers();
            RedrawClips();
            ResetScrollBarThumbSize();
        }

        /// <summary>
        /// Multiplies the zoom while keeping an anchor fixed on screen. The anchor is the playhead
        /// if it is visible, otherwise the time at the viewport's center. Without a scroll viewer,
        /// the zoom changes with no anchor.
        /// </summary>
        public void ZoomByFactor(double factor)
        {
            if (MainScrollViewer == null)
            {
                SetZoomLevel(_zoomLevel * factor);
                return;
            }

            double currentPixelsPerSecond = _pixelsPerSecond * _zoomLevel;
            double playheadPixel = _playheadSeconds * currentPixelsPerSecond;
            double playheadScreenX = playheadPixel - MainScrollViewer.HorizontalOffset;

            if (playheadScreenX >= 0 && playheadScreenX <= MainScrollViewer.ActualWidth)
            {
                SetZoomLevel(_zoomLevel * factor, _playheadSeconds, playheadScreenX);
            }
            else
            {
                double viewportCenter = MainScrollViewer.ActualWidth > 0 ? MainScrollViewer.ActualWidth / 2.0 : 0.0;
                double centerSeconds = (MainScrollViewer.HorizontalOffset + viewportCenter) / currentPixelsPerSecond;
                SetZoomLevel(_zoomLevel * factor, centerSeconds, viewportCenter);
            }
        }

        /// <summary>
        /// Clamps the zoom and scrolls so the anchor time stays at the same viewport pixel.
        /// Example: with 100 base pixels per second, going from zoom 1 to 2 with 10s at pixel 300
        /// gives an offset of 10 × 200 − 300 = 1700. That offset is then clamped to between 0 and
        /// the content width minus the viewport.
        /// </summary>
        public void SetZoomLevel(double requestedZoom, double? anchorSeconds = null, double? anchorViewportPixel = null)
        {
            double coercedZoom = Math.Max(GetMinimumZoomLevel(), Math.Min(MaxZoomLevel, requestedZoom));
            double previousZoom = _zoomLevel;
            // An unchanged level still resyncs the slider, but skips the relayout and scrolling.
            if (Math.Abs(coercedZoom - previousZoom) < 0.000001)
            {
                UpdateZoomSliderBounds(coerceCurrentZoom: false);
                return;
            }

            double oldPixelsPerSecond = _pixelsPerSecond * previousZoom;
            // The default anchor must be found with the old scale, before _zoomLevel changes.
            // Otherwise the playhead's screen position would be computed wrongly.
            if (MainScrollViewer != null && !anchorSeconds.HasValue)
            {
                double playheadPixel = _playheadSeconds * oldPixelsPerSecond;
                double playheadScreenX = playheadPixel - MainScrollViewer.HorizontalOffset;

                if (playheadScreenX >= 0 && playheadScreenX <= MainScrollViewer.ActualWidth)
                {
                    anchorSeconds = _playheadSeconds;
                    anchorViewportPixel = playheadScreenX;
                }
                else
                {
                    double viewportCenter = MainScrollViewer.ActualWidth > 0 ? MainScrollViewer.ActualWidth / 2.0 : 0.0;
                    anchorViewportPixel = viewportCenter;
                    anchorSeconds = (MainScrollViewer.HorizontalOffset + viewportCenter) / oldPixelsPerSecond;
                }
            }

            _zoomLevel = coercedZoom;
            UpdateZoomSliderBounds(coerceCurrentZoom: false);

            // The width is recalculated after the level changes, so the scroll clamp below uses
            // the new content width.
            double newWidth = CalculateTimelineWidth();
            UpdateOverlayCanvasWidths(newWidth);

            if (MainScrollViewer != null && anchorSeconds.HasValue)
            {
                double newPixelsPerSecond = _pixelsPerSecond * _zoomLevel;
                // When an anchor time comes without a pixel, it is placed at the viewport's
                // center.
                double viewportPixel = anchorViewportPixel ?? (MainScrollViewer.ActualWidth / 2.0);
                double targetHorizontalOffset = (anchorSeconds.Value * newPixelsPerSecond) - viewportPixel;
                double maximumHorizontalOffset = Math.Max(0.0, newWidth - MainScrollViewer.ActualWidth);
                MainScrollViewer.ScrollToHorizontalOffset(Math.Max(0.0, Math.Min(maximumHorizontalOffset, targetHorizontalOffset)));
            }

            RefreshZoom();
        }

        /// <summary>
        /// Syncs the slider's range and value with the zoom. Only coerceCurrentZoom can raise
        /// _zoomLevel to the minimum. The slider value itself is always clamped into range, and
        /// _isUpdatingZoomSlider is set for the duration of these writes.
        /// </summary>
        private void UpdateZoomSliderBounds(bool coerceCurrentZoom)
        {
            if (Zoom == null)
            {
                return;
            }

            double minZoom = GetMinimumZoomLevel();
            _isUpdatingZoomSlider = true;
            Zoom.Minimum = minZoom;
            Zoom.Maximum = MaxZoomLevel;
            if (coerceCurrentZoom && _zoomLevel < minZoom)
            {
                _zoomLevel = minZoom;
            }
            Zoom.Value = Math.Max(minZoom, Math.Min(MaxZoomLevel, _zoomLevel));
            _isUpdatingZoomSlider = false;
        }

        /// <summary>
        /// Returns the latest clip end across all clips, locked tracks included, or 0 when there
        /// are none.
        /// </summary>
        private double GetTimelineContentEndSeconds()
        {
            double maxEnd = 0;
            foreach (var clip in _clips)
            {
                double clipEnd = clip.StartSeconds + clip.DurationSeconds;
                if (clipEnd > maxEnd)
                {
                    maxEnd = clipEnd;
                }
            }
            return maxEnd;
        }

        #endregion
    }
}
