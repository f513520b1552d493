/*
 * Computes the timeline's zoom floor and canvas width, then redraws clip visuals on each track
 * canvas, reusing an existing clip border when its parent, height and transition layout still fit
 * and rebuilding it otherwise, and hiding clips far outside the viewport. Media import probes
 * durations concurrently, picks a track for each file, places the clips one after another through
 * InsertMediaWithSmartRipple, then selects them and calls RedrawClips. Playhead navigation covers
 * start, end, keyframes and markers. Markers are kept in _markers and drawn into one cached
 * DrawingVisual, which is re-rendered only while _markersVisualDirty is set, so every change to
 * _markers sets that flag before calling DrawMarkers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SysPath = System.IO.Path;
using PeltaTix.Helpers;
using System.Text.Json;
using PeltaTix.ViewModels;
using Microsoft.Win32;
using System.Windows.Threading;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Returns the zoom at which all content fits the usable viewport width, clamped to between
        /// AbsoluteMinZoomLevel and 1.0. For example, with 120 s of content, 10 px/s and 1000 px
        /// usable, it returns 1000 / 1200 ≈ 0.83; 10 s of content gives 10, which is capped to 1.0.
        /// </summary>
        private double GetMinimumZoomLevel()
        {
            double contentEnd = GetTimelineContentEndSeconds();
            // An empty timeline returns a fixed 0.02, which is not clamped by
            // AbsoluteMinZoomLevel.
            if (contentEnd <= 0.0)
            {
                return 0.02;
            }

            double viewportWidth = MainScrollViewer?.ActualWidth ?? ActualWidth;
            // The 100 px floor keeps the result positive when the viewer is not laid out yet
            // (ActualWidth 0) or is narrower than the padding.
            viewportWidth = Math.Max(100.0, viewportWidth - TimelineFitPaddingPixels);

            double minZoom = viewportWidth / (contentEnd * _pixelsPerSecond);
            return Math.Max(AbsoluteMinZoomLevel, Math.Min(1.0, minZoom));
        }

        private bool IsAtMinimumZoom()
        {
            // The 0.0001 tolerance absorbs floating-point error, so a zoom set from
            // GetMinimumZoomLevel still counts as the minimum.
            return _zoomLevel <= GetMinimumZoomLevel() + 0.0001;
        }

        /// <summary>
        /// Gives the ruler, selection, playhead and track grid the same width, so pixel positions
        /// line up across layers; any canvas that does not exist yet is skipped.
        /// </summary>
        private void UpdateOverlayCanvasWidths(double canvasWidth)
        {
            if (RulerCanvas != null) RulerCanvas.Width = canvasWidth;
            if (SelectionOverlayCanvas != null) SelectionOverlayCanvas.Width = canvasWidth;
            if (PlayheadCanvas != null) PlayheadCanvas.Width = canvasWidth;
            if (TracksCanvasGrid != null) TracksCanvasGrid.Width = canvasWidth;
        }

        /// <summary>
        /// Timeline width in pixels. An empty timeline spans 300 s. Otherwise a trailing margin of
        /// 5% of the content, clamped to 5–300 s, is added unless the zoom is at its minimum. For
        /// example, 60 s gives 3 s, raised to 5 s, so 65 s; 2000 s gives 100 s.
        /// </summary>
        private double CalculateTimelineWidth()
        {
            double contentEndSeconds = GetTimelineContentEndSeconds();
            double timelineSeconds;
            if (contentEndSeconds <= 0.0)
            {
                timelineSeconds = 300.0;
            }
            else
            {
                double trailingSeconds = IsAtMinimumZoom()
                    ? 0.0
                    : Math.Min(300.0, Math.Max(5.0, contentEndSeconds * 0.05));
                timelineSeconds = contentEndSeconds + trailingSeconds;
            }

            // When zoomed in, the width also reaches 300 s past the right edge of the view, so the
            // user can keep scrolling beyond the content.
            if (MainScrollViewer != null && !IsAtMinimumZoom())
            {
                // Dynamically engage a 300-second trailing buffer once user zooms into the timeline
                double currentPps = _pixelsPerSecond * _zoomLevel;
                double currentViewWidthSec = MainScrollViewer.ActualWidth / currentPps;
                double currentScrollOffsetSec = MainScrollViewer.HorizontalOffset / currentPps;
                double viewingEdgeSec = currentScrollOffsetSec + currentViewWidthSec + 300.0;
                if (viewingEdgeSec > timelineSeconds)
                {
                    timelineSeconds = viewingEdgeSec;
                }
            }

            double viewportAwareSeconds = timelineSeconds;
            double pps = _pixelsPerSecond * _zoomLevel;
            // The result is never narrower than the viewer, or 3000 px when there is no viewer, so
            // the tracks always fill the visible area.
            return Math.Max(viewportAwareSeconds * pps + TimelineFitPaddingPixels, MainScrollViewer?.ActualWidth ?? 3000.0);
        }

        /// <summary>
        /// Maps each track key to its canvas height. An unset WPF Height is NaN, and so is any
        /// value that is not positive; these fail the &gt; 0 test and fall back to 40.
        /// </summary>
        private Dictionary<string, double> GetTrackHeightDictionary()
        {
            var heights = new Dictionary<string, double>();
            foreach (var kvp in _trackCanvases)
            {
                heights[kvp.Key] = kvp.Value.Height > 0 ? kvp.Value.Height : 40.0;
            }
            return heights;
        }

        private double GetMainScrollViewerOffsetX()
        {
            return MainScrollViewer?.HorizontalOffset ?? 0.0;
        }

        /// <summary>
        /// Full relayout of all clips. It does nothing while no track canvases exist. Max duration
        /// and zoom bounds are refreshed first, and the width is then computed from whatever
        /// _zoomLevel they leave.
        /// </summary>
        public void RedrawClips()
        {
            if (_trackCanvases.Count == 0) return;
            InvalidateMaxContentDuration();
            UpdateZoomSliderBounds(true);
            double timelineWidth = CalculateTimelineWidth();
            double pixelsPerSecond = _pixelsPerSecond * _zoomLevel;

            // Update all children widths
            UpdateOverlayCanvasWidths(timelineWidth);
            
            double viewportOffsetX = MainScrollViewer?.HorizontalOffset ?? 0.0;
            double viewportWidth = MainScrollViewer != null && MainScrollViewer.ActualWidth > 0.0 ? MainScrollViewer.ActualWidth : 1200.0;
            // Clips are culled against the viewport widened on each side by the larger of 1200 px
            // and 1.5 viewports. For example, offset 5000 and width 1000 give a 1500 px buffer, so
            // the band is 3500–7500 px.
            double vizBuffer = Math.Max(1200.0, viewportWidth * 1.5);
            double vizLeftEdge = Math.Max(0.0, viewportOffsetX - vizBuffer);
            double vizRightEdge = viewportOffsetX + viewportWidth + vizBuffer;
            
            foreach (var kvp in _trackCanvases)
            {
                var track = kvp.Value;
                track.Width = timelineWidth;
                
                // Filter alignment lines instead of clearing all children
                for (int i = track.Children.Count - 1; i >= 0; i--)
                {
                    // Only Line children whose Y1 lies within 2 px of the track's bottom (Height −
                    // 1, or 39 when Height is unset) are removed; other lines stay. The loop runs
                    // backwards so RemoveAt does not shift unvisited indices.
                    if (track.Children[i] is Line line)
                    {
                        // Remove alignment line from previous render cycle
                        // Lines near the bottom edge of the track (Y1 == track.Height - 1) are treated as alignment lines
                        if (Math.Abs(line.Y1 - (track.Height > 0 ? track.Height - 1.0 : 39.0)) < 2.0)
                        {
                            track.Children.RemoveAt(i);
                        }
                    }
                }
            }

            // This first pass sets visibility only; the loop below repeats the test and brings
            // dragged clips back into view.
            foreach (var clip in _clips)
            {
                double left = clip.StartSeconds * pixelsPerSecond;
                double width = clip.DurationSeconds * pixelsPerSecond;

                // Fast horizontal culling mark
                bool withinHorizonBounds = (left + width >= vizLeftEdge && left <= vizRightEdge);
                if (clip.VisualBorder != null)
                {
                    clip.VisualBorder.Visibility = withinHorizonBounds ? Visibility.Visible : Visibility.Hidden;
                }
            }

            // Prune stale/deleted clip visuals from all track canvases
            var activeBorders = new HashSet<Border>(_clips.Where(c => c.VisualBorder != null).Select(c => c.VisualBorder!));
            // Removes any Border on a track canvas that no longer belongs to a clip in _clips,
            // such as the visual of a deleted clip. It iterates backwards for the same index
            // reason.
            foreach (var kvp in _trackCanvases)
            {
                var canvas = kvp.Value;
                for (int i = canvas.Children.Count - 1; i >= 0; i--)
                {
                    if (canvas.Children[i] is Border border && !activeBorders.Contains(border))
                    {
                        canvas.Children.RemoveAt(i);
                    }
                }
            }

            // Reset here; in this method only the reuse branch below increments it.
            _clipCount = 0;

            foreach (var clip in _clips)
            {
                Canvas? trackCanvas = null;
                // A clip whose Track has no canvas is skipped, and its visual is left as it is.
                if (_trackCanvases.TryGetValue(clip.Track, out var cvs))
                {
                    trackCanvas = cvs;
                }

                if (trackCanvas != null)
                {
                    double left = clip.StartSeconds * pixelsPerSecond;
                    double width = clip.DurationSeconds * pixelsPerSecond;
                    double trackHeight = trackCanvas.Height > 0 ? trackCanvas.Height : 40.0;
                    // The border is 4 px shorter than the track (2 px top and bottom), with a
                    // minimum of 16, and 2 px narrower, with a minimum of 4 so very short clips
                    // stay visible. For example, 0.1 s at 20 px/s gives 2 px, raised to 4.
                    double actualClipHeight = Math.Max(trackHeight - 4, 16.0);
                    double clipWidth = Math.Max(width - 2, 4.0);

                    bool isSelectedClip = _selectedClips.Contains(clip) || _selectedClip == clip;
                    // Selected clips being dragged are exempt from culling, so a clip dragged far
                    // away keeps its visual.
                    bool isDragTarget = _isDraggingClip && (_selectedClips.Contains(clip) || _selectedClip == clip);

                    // Hide and skip far off-screen clips unless they are being actively dragged
                    bool withinHorizonBounds = (left + width >= vizLeftEdge && left <= vizRightEdge);
                    // Off-screen clips are only hidden: their border stays on the canvas and is
                    // not rebuilt, and a clip with no border gets none until it comes into range.
                    if (!withinHorizonBounds && !isDragTarget)
                    {
                        if (clip.VisualBorder != null)
                        {
                            clip.VisualBorder.Visibility = Visibility.Hidden;
                        }
                    }
                    else
                    {
                        if (clip.VisualBorder != null)
                        {
                            clip.VisualBorder.Visibility = Visibility.Visible;
                        }

                    // Determine if the clip requires structural visual changes to its transition borders
                    bool shouldHaveTransIn = clip.TransitionInDuration > 0 && clip.TransitionInType != "None" && !IsTextClip(clip);
                    bool shouldHaveTransOut = clip.TransitionOutDuration > 0 && clip.TransitionOutType != "None" && !IsTextClip(clip);

                    bool transitionsLayoutMatch = true;
                    // Compares the Tag-marked transition borders in the clip's Grid with the ones
                    // the clip now needs; a border without a Grid child counts as matching.
                    if (clip.VisualBorder?.Child is Grid grid)
                    {
                        bool currentHasTransIn = grid.Children.OfType<Border>().Any(b => b.Tag as string == "TransBorderIn");
                        bool currentHasTransOut = grid.Children.OfType<Border>().Any(b => b.Tag as string == "TransBorderOut");

                        if (currentHasTransIn != shouldHaveTransIn || currentHasTransOut != shouldHaveTransOut)
                        {
                            // A mismatch forces the rebuild branch. Reuse also needs the border to
                            // sit on this track's canvas, so a clip moved to another track is
                            // rebuilt, and its height to equal trackHeight − 4 within 0.1, so a
                            // track height change is rebuilt.
                            transitionsLayoutMatch = false;
                        }
                    }

                    // Retain the original border if its layout is correctly parented, has the same height, and transition sets match!
                    if (transitionsLayoutMatch &&
                        clip.VisualBorder != null && 
                        clip.VisualBorder.Parent == trackCanvas &&
                        Math.Abs(clip.VisualBorder.Height - (trackHeight - 4.0)) < 0.1)
                    {
                        // Update layout properties cheaply WITHOUT recreating the border & children!
                        Canvas.SetLeft(clip.VisualBorder, left + 1.0);
                        // The +1 left and 2 top offsets centre the border, which is 2 px narrower
                        // and 4 px shorter than its slot.
                        Canvas.SetTop(clip.VisualBorder, 2.0);
                        clip.VisualBorder.Width = clipWidth;
                        // Child layout and keyframe dots depend on the new width and zoom, so they
                        // are refreshed even when the border itself is kept.
                        UpdateClipChildrenLayout(clip, clipWidth, trackHeight);

                        if (clip.VisualBorder.Child is Grid gridCtrl)
                        {
                            RedrawKeyframeDots(clip, gridCtrl, clipWidth, trackHeight, pixelsPerSecond);
                        }
                        
                        // Selection shows as a 2 px border; a disabled clip is drawn at 0.4
                        // opacity.
                        clip.VisualBorder.BorderThickness = isSelectedClip ? new Thickness(2.0) : new Thickness(1.0);
                        clip.VisualBorder.Opacity = clip.IsEnabled ? 1.0 : 0.4;
                        // The cursor follows ActiveTool: cross for Razor, hand for Hand, and a
                        // horizontal resize arrow for anything else.
                        clip.VisualBorder.Cursor = ActiveTool == "Razor" ? Cursors.Cross : (ActiveTool == "Hand" ? Cursors.Hand : Cursors.SizeWE);

                        // Update nested display texts
                        var textBlock = FindVisualTextBlock(clip.VisualBorder);
                        if (textBlock != null) textBlock.Text = clip.Name;

                        // Refresh border brush highlight or colors
                        string resKey = "VideoClipAccentBrush";
                        // The accent key comes from the track name: prefix A, then P or exactly
                        // "V2", then T, and video otherwise. SetResourceReference keeps the brush
                        // bound to the resource, so a replaced resource updates the border.
                        if (clip.Track.StartsWith("A")) resKey = "AudioClipAccentBrush";
                        else if (clip.Track.StartsWith("P") || clip.Track == "V2") resKey = "ImageClipAccentBrush";
                        else if (clip.Track.StartsWith("T")) resKey = "TextClipAccentBrush";

                        if (isSelectedClip)
                        {
                            clip.VisualBorder.SetResourceReference(Border.BorderBrushProperty, "ClipSelectedBorderBrush");
                        }
                        else
                        {
                            clip.VisualBorder.SetResourceReference(Border.BorderBrushProperty, resKey);
                        }
                        _clipCount++;
                    }
                    else
                    {
                        // Remove old/mismatched border before drawing a completely new one
                        if (clip.VisualBorder != null && clip.VisualBorder.Parent is Canvas oldParent)
                        {
                            oldParent.Children.Remove(clip.VisualBorder);
                        }
                        clip.VisualBorder = null;

                        // Redraw fresh clip visual
                        DrawClipVisual(clip);
                        }
                    }
                }
            }

            // Ruler and playhead are drawn after the canvas widths have been updated.
            DrawRuler();
            UpdatePlayheadPosition();

            // Reopen the transition controller if a transition is currently selected
            if (_selectedTransitionClip != null && !string.IsNullOrEmpty(_selectedTransitionType))
            {
                ShowTransitionControllerPanel(_selectedTransitionClip, _selectedTransitionType);
            }
        }

        /// <summary>
        /// Moves only the playhead, with no clip layout.
        /// </summary>
        public void FastRedrawPlayhead()
        {
            UpdatePlayheadPosition();
        }

        public void AddMediaToTimeline(string filePath)
        {
            // Imports at the playhead with default track routing; the returned task is not
            // awaited.
            _ = AddMediaBatchToTimelineAsync(new[] { filePath }, _playheadSeconds);
        }

        public async void AddMediaToTimelineAt(string filePath, double startSec, List<AudioPeak>? peaks = null)
        {
            // The branch with peaks places a recorded audio file on A1. Without peaks it falls
            // through to the normal batch import.
            if (peaks != null && peaks.Count > 0)
            {
                RaiseTimelineChanged();

                string trackName = "A1";
                var bgBrush = new SolidColorBrush(Color.FromRgb(26, 74, 42));
                var accentBrush = new SolidColorBrush(Color.FromRgb(63, 173, 91));

                double duration = 5.0;
                // The duration stays at 5 s when the probe returns zero or less.
                double probedDuration = await FFmpegHelper.GetDurationSecondsAsync(filePath);
                if (probedDuration > 0.0)
                {
                    duration = probedDuration;
                }

                // Apply Smart Multi-Track Ripple overlap-shifting to make room for recorded audio
                double placementTime = InsertMediaWithSmartRipple(trackName, startSec, duration);

                var clip = new TimelineClip
                {
                    Name = SysPath.GetFileName(filePath),
                    StartSeconds = placementTime,
                    DurationSeconds = duration,
                    OriginalDuration = duration,
                    FilePath = filePath,
                    Track = trackName,
                    Background = bgBrush,
                    Accent = accentBrush,
                    RecordedPeaks = new List<AudioPeak>(peaks)
                };

                _clips.Add(clip);

                SelectedClip = clip;
                RedrawClips();
            }
            else
            {
                await AddMediaBatchToTimelineAsync(new[] { filePath }, startSec);
            }
        }

        /// <summary>
        /// Imports files in order from one placement cursor, on tracks chosen by file kind and
        /// targetTrack.
        /// </summary>
        public async Task AddMediaBatchToTimelineAsync(IEnumerable<string> filePaths, double? startSec = null, string? targetTrack = null)
        {
            // Blank paths and missing files are dropped; if none remain, nothing happens.
            var validPaths = filePaths.Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f)).ToList();
            if (validPaths.Count == 0) return;

            // Automatically synchronize project canvas resolution to the first imported video's aspect ratio
            var parentView = FindParent<VideoEditorView>(this);
            // Runs once per parent view. The flag is set before the probe starts, so a second
            // import cannot start another probe. The probe runs on the thread pool and falls back
            // to the first path when no video is present.
            if (parentView != null && !parentView.HasPromptedCanvasAspectRatio && validPaths.Count > 0)
            {
                parentView.HasPromptedCanvasAspectRatio = true;
                string? firstVideo = validPaths.FirstOrDefault(f => SupportedVideoFormats.IsVideoFile(f)) ?? validPaths[0];
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var (_, resolution, _, _, _) = await FFmpegHelper.GetVideoInfoAsync(firstVideo);
                        if (!string.IsNullOrEmpty(resolution) && resolution.Contains('x'))
                        {
                            // Expects a "WxH" resolution. Portrait sizes get the 9:16 label and
                            // everything else, square included, the 16:9 label, while the exact
                            // pixel size is always passed. Dispatcher.Invoke applies it on the UI
                            // thread, and any failure is swallowed.
                            var parts = resolution.Split('x');
                            if (int.TryParse(parts[0], out int vw) && int.TryParse(parts[1], out int vh) && vw > 0 && vh > 0)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    string ratioStr = vw < vh ? "9:16 (Shorts/Reels)" : "16:9 (Standard)";
                                    parentView.SetProjectCanvasResolution(vw, vh, ratioStr);
                                });
                            }
                        }
                    }
                    catch { }
                });
            }

            double currentPlacementSec = startSec ?? _playheadSeconds;

            var newClips = new List<TimelineClip>();

            // Concurrently probe all video/audio durations to avoid blocking the main thread on FFmpeg
            var clipInfos = await Task.WhenAll(validPaths.Select(async filePath =>
            {
                // Images last 5 s; video and audio use the probed length, or 10 s when the probe
                // returns zero or less. Task.WhenAll keeps results in input order, so clips are
                // placed in path order.
                bool isVideo = SupportedVideoFormats.IsVideoFile(filePath);
                bool isAudio = SupportedVideoFormats.IsAudioFile(filePath);
                bool isImage = SupportedVideoFormats.IsImageFile(filePath);

                double duration = 5.0;
                if (isVideo || isAudio)
                {
                    double probedDuration = await FFmpegHelper.GetDurationSecondsAsync(filePath);
                    duration = probedDuration > 0 ? probedDuration : 10.0;
                }

                return (filePath, duration, isVideo, isAudio, isImage);
            }));

            foreach (var info in clipInfos.ToList())
            {
                // With no target, audio goes to A1, images to P1 and everything else to V1. A
                // target is kept unless the kind clashes: audio aimed at a V, P or T track goes to
                // A1, and video or image aimed at an A track goes to V1 or P1.
                string trackName = targetTrack ?? "V1";
                if (string.IsNullOrEmpty(targetTrack))
                {
                    if (info.isAudio)
                        trackName = "A1";
                    else if (info.isImage)
                        trackName = "P1";
                    else
                        trackName = "V1";
                }
                else
                {
                    if (info.isAudio && (targetTrack.StartsWith("V") || targetTrack.StartsWith("P") || targetTrack.StartsWith("T")))
                    {
                        trackName = "A1";
                    }
                    else if ((info.isVideo || info.isImage) && targetTrack.StartsWith("A"))
                    {
                        trackName = info.isVideo ? "V1" : "P1";
                    }
                }

                // The brush pair follows the final track prefix: A and P each have their own pair,
                // and all other tracks use the default.
                var bgBrush = new SolidColorBrush(Color.FromRgb(42, 90, 160));
                var accentBrush = new SolidColorBrush(Color.FromRgb(74, 126, 199));

                if (trackName.StartsWith("A"))
                {
                    bgBrush = new SolidColorBrush(Color.FromRgb(26, 74, 42));
                    accentBrush = new SolidColorBrush(Color.FromRgb(63, 173, 91));
                }
                else if (trackName.StartsWith("P"))
                {
                    bgBrush = new SolidColorBrush(Color.FromRgb(58, 96, 32));
                    accentBrush = new SolidColorBrush(Color.FromRgb(90, 144, 64));
                }

                // Apply Smart Multi-Track Ripple overlap-shifting
                double placementTime = InsertMediaWithSmartRipple(trackName, currentPlacementSec, info.duration);

                var clip = new TimelineClip
                {
                    Name = SysPath.GetFileName(info.filePath),
                    StartSeconds = placementTime,
                    DurationSeconds = info.duration,
                    OriginalDuration = info.duration,
                    FilePath = info.filePath,
                    Track = trackName,
                    Background = bgBrush,
                    Accent = accentBrush,
                    IsEnabled = true,
                    TransitionInType = "None",
                    TransitionInDuration = 0.0,
                    TransitionOutType = "None",
                    TransitionOutDuration = 0.0,
                    EffectName = "None",
                    EffectStartOffset = 0.0,
                    EffectDuration = -1.0
                };

                newClips.Add(clip);
                _clips.Add(clip);
                // Each clip starts where the previous one ended. For example, clips of 4, 10 and 5
                // s from 2 s land at 2, 6 and 16 s if the ripple returns the requested times.
                currentPlacementSec = placementTime + info.duration;
                if (info.isVideo)
                {
                    // Start generating a viewing proxy in the background
                    FFmpegHelper.GetOrCreateProxyForFileAsync(info.filePath);
                }
                // Extract waveform peaks for imported audio files in the background
                else if (info.isAudio)
                {
                    EnsurePeaksExtractedAsync(clip);
                }
            }

            if (newClips.Count > 0)
            {
                // The whole imported batch becomes the selection, with the last clip as primary.
                // The field is assigned directly, so the change event is raised here by hand.
                _selectedClips.Clear();
                foreach (var c in newClips) _selectedClips.Add(c);
                _selectedClip = newClips.Last();
                SelectedClipChanged?.Invoke(this, _selectedClip);
                RaiseTimelineChanged();
                RedrawClips();

                // Show success message in properties panel
                var parentView2 = FindParent<VideoEditorView>(this);
                if (parentView2 != null)
                {
                    parentView2.PropertiesPanel?.SetStatusMessage($"Successfully added {newClips.Count} clip(s) to timeline.");
                    parentView2.PropertiesPanel?.LoadClipProperties(_selectedClip);
                }
            }
        }

        private void AddTrack_Click(object sender, RoutedEventArgs e)
        {
            PromptAddTrack();
        }

        public void GotoStart()
        {
            _playheadSeconds = 0.0;
            UpdatePlayheadPosition();
            PlayheadMoved?.Invoke(this, _playheadSeconds);
            // Assumes MainScrollViewer exists.
            MainScrollViewer.ScrollToLeftEnd();
        }

        private void GotoStart_Click(object sender, RoutedEventArgs e)
        {
            GotoStart();
        }

        public void GotoEnd()
        {
            // The end is the latest clip end, or 0 when there are no clips.
            double end = 0.0;
            foreach (var clip in _clips)
            {
                double s = clip.StartSeconds + clip.DurationSeconds;
                if (s > end)
                    end = s;
            }

            _playheadSeconds = end;
            UpdatePlayheadPosition();
            PlayheadMoved?.Invoke(this, _playheadSeconds);

            // Auto-scroll to timeline end
            double pxPerSec = _pixelsPerSecond * _zoomLevel;
            // Centres the end in the view. For example, 100 s at 50 px/s is 5000 px; with a 1200
            // px viewer the offset is 4400.
            double targetX = (end * pxPerSec) - (MainScrollViewer.ActualWidth / 2.0);
            MainScrollViewer.ScrollToHorizontalOffset(targetX);
        }

        private void GotoEnd_Click(object sender, RoutedEventArgs e)
        {
            GotoEnd();
        }

        public void AddMarker_Click(object sender, RoutedEventArgs e)
        {
            AddMarkerAtCurrentPlayhead();
        }

        /// <summary>
        /// Toggles a marker at the playhead. The first marker within 0.15 s is removed; otherwise a
        /// new one is added. For example, with a marker at 10.0, the playhead at 10.1 removes it
        /// and at 10.2 adds another.
        /// </summary>
        public void AddMarkerAtCurrentPlayhead()
        {
            double markerTime = _playheadSeconds;

            // Check if there is an existing marker within 0.15s of playhead
            int existingIndex = _markers.FindIndex(m => Math.Abs(m - markerTime) < 0.15);
            if (existingIndex >= 0)
            {
                // Toggle mode: remove the existing marker
                RaiseTimelineChanged();

                _markers.RemoveAt(existingIndex);
                _markersVisualDirty = true;
                DrawMarkers();

                var parentRemove = FindParent<VideoEditorView>(this);
                parentRemove?.PropertiesPanel?.SetStatusMessage($"Marker removed at {FormatSeconds(markerTime)}.");
            }
            else
            {
                RaiseTimelineChanged();

                _markers.Add(markerTime);
                // Sorting keeps _markers ascending, which sets the M-label order and lets
                // GotoNextMarker scan for the first later marker.
                _markers.Sort();
                _markersVisualDirty = true;
                DrawMarkers();

                var parent = FindParent<VideoEditorView>(this);
                parent?.PropertiesPanel?.SetStatusMessage($"Marker added at {FormatSeconds(markerTime)}.");
            }
        }

        public void DrawMarkers()
        {
            // Needs the playhead layer's elements, so it does nothing before they exist.
            if (PlayheadCanvas == null || PlayheadLine == null || PlayheadHead == null || WorkAreaBar == null)
                return;

            if (_markers.Count == 0)
            {
                // An empty list hides the host but keeps it, so the visual is reused when markers
                // return.
                if (_markersVisualHost != null)
                    _markersVisualHost.Visibility = Visibility.Hidden;
                return;
            }

            // The visual and its host are created once. A new visual is marked dirty so it is
            // drawn the first time.
            if (_markersDrawingVisual == null)
            {
                _markersDrawingVisual = new DrawingVisual();
                _markersVisualHost = new VisualHost(_markersDrawingVisual);
                _markersVisualDirty = true;
            }

            if (_markersVisualHost != null)
            {
                _markersVisualHost.Visibility = Visibility.Visible;
                if (!PlayheadCanvas.Children.Contains(_markersVisualHost))
                {
                    PlayheadCanvas.Children.Add(_markersVisualHost);
                }
            }

            // RenderOpen replaces the visual's whole previous content, so it re-renders only when
            // markers or zoom have changed.
            if (_markersVisualDirty)
            {
                using (DrawingContext dc = _markersDrawingVisual.RenderOpen())
                {
                    var dashedPen = new Pen(new SolidColorBrush(Color.FromRgb(224, 123, 57)), 1.0)
                    {
                        DashStyle = new DashStyle(new double[] { 4, 4 }, 0)
                    };

                    var markerBrush = new SolidColorBrush(Color.FromRgb(224, 123, 57)); // warm amber marker
                    var textBrush = new SolidColorBrush(Colors.White);
                    var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

                    double totalHeight = PlayheadTotalHeight;

                    int markerIndex = 1;
                    foreach (double t in _markers)
                    {
                        // Marker x depends on the current zoom; RefreshZoom raises
                        // _markersVisualDirty so a zoom change redraws them.
                        double x = t * _pixelsPerSecond * _zoomLevel;

                        // Draw dashed vertical line
                        dc.DrawLine(dashedPen, new Point(x, 0), new Point(x, totalHeight));

                        // Labels are M1, M2 and so on in list order, so numbers shift when an
                        // earlier marker is added or removed.
                        string label = $"M{markerIndex++}";
                        var formattedText = new FormattedText(
                            label,
                            System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            typeface,
                            8.0,
                            textBrush,
                            96.0);

                        // The label box starts 1 px right of the line and pads the text by 4 × 2
                        // px; the text is drawn 3 px in and 1 px down, inside the box.
                        dc.DrawRoundedRectangle(markerBrush, null, new Rect(x + 1, 0, formattedText.Width + 4, formattedText.Height + 2), 2.0, 2.0);
                        dc.DrawText(formattedText, new Point(x + 3, 1.0));
                    }
                    _markersVisualDirty = false;
                }
            }
        }

        public void GotoPrevKeyframe(TimelineClip clip, string property)
        {
            if (clip == null || clip.Keyframes == null || clip.Keyframes.Count == 0) return;

            // Keyframe offsets are relative to the clip start. An empty property matches every
            // property, and the 0.05 s margin skips a keyframe at the playhead. For example, a
            // clip at 10 s and playhead 12.5 give offset 2.5; with keyframes at 1.0, 2.48 and 3.0,
            // 2.48 fails < 2.45, so the playhead moves to 11.0.
            double currentOffset = _playheadSeconds - clip.StartSeconds;
            var prevKf = clip.Keyframes
                .Where(k => (string.IsNullOrEmpty(property) || k.Property == property) && k.TimeOffset < currentOffset - 0.05)
                .OrderByDescending(k => k.TimeOffset)
                .FirstOrDefault();

            if (prevKf != null)
            {
                SetPlayheadSeconds(clip.StartSeconds + prevKf.TimeOffset);
            }
        }

        public void GotoNextKeyframe(TimelineClip clip, string property)
        {
            if (clip == null || clip.Keyframes == null || clip.Keyframes.Count == 0) return;

            // Mirrors GotoPrevKeyframe: the nearest keyframe more than 0.05 s after the playhead.
            // Nothing moves when there is none.
            double currentOffset = _playheadSeconds - clip.StartSeconds;
            var nextKf = clip.Keyframes
                .Where(k => (string.IsNullOrEmpty(property) || k.Property == property) && k.TimeOffset > currentOffset + 0.05)
                .OrderBy(k => k.TimeOffset)
                .FirstOrDefault();

            if (nextKf != null)
            {
                SetPlayheadSeconds(clip.StartSeconds + nextKf.TimeOffset);
            }
        }

        public void GotoNextMarker()
        {
            // Takes the first marker more than 0.01 s after the playhead, which is the nearest one
            // only while _markers is ascending.
            foreach (var markerTime in _markers)
            {
                if (markerTime > _playheadSeconds + 0.01)
                {
                    SetPlayheadSeconds(markerTime);
                    return;
                }
            }

            // Wrap around to first marker if we reached the end
            if (_markers.Count > 0)
            {
                // Past the last marker it wraps to the first; with no markers, nothing happens.
                SetPlayheadSeconds(_markers[0]);
            }
        }

        public void ClearAllMarkers()
        {
            if (_markers.Count > 0)
            {
                RaiseTimelineChanged();
                _markers.Clear();
                _markersVisualDirty = true;
                DrawMarkers();
            }
            // The status message is shown even when there were no markers to clear.
            var parent = FindParent<VideoEditorView>(this);
            parent?.PropertiesPanel?.SetStatusMessage("Cleared all markers.");
        }

        public List<double> GetMarkers()
        {
            // Returns a copy, so callers cannot change _markers.
            return new List<double>(_markers);
        }

        public void LoadMarkers(List<double>? markers)
        {
            // Replaces all markers; null leaves the list empty. The list is taken as given,
            // without sorting.
            _markers.Clear();
            if (markers != null)
            {
                _markers.AddRange(markers);
            }
            _markersVisualDirty = true;
            DrawMarkers();
        }
    }
}
