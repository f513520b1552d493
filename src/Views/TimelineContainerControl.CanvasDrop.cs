/*
 * Handles two timeline edits: copying a video clip's audio into a grouped clip on track A1, and
 * acting on whatever is dropped onto a track canvas. ExtractAudioFromClip runs FFmpeg behind a
 * loading overlay, guarded by the _isExtractingAudio flag. On success it adds the audio clip,
 * links it to the video through a shared GroupId and mutes the video. OnTimelineCanvasDrop finds
 * the canvas's track, refuses locked tracks, then tries animated text templates, effects, filters,
 * transitions and file paths in that order; the first branch with a usable payload handles the
 * drop and returns. Drop X positions become seconds by dividing by _pixelsPerSecond * _zoomLevel.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;

namespace PeltaTix.Views
{
    /// <summary>
    /// Interactive timeline container with draggable clips on video, audio and text tracks.
    /// </summary>
    public partial class TimelineContainerControl : System.Windows.Controls.UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Drag states for clip interaction: no drag, moving a whole clip, or trimming its left or
        /// right edge.
        /// </summary>
        private enum ClipDragMode { None, Move, TrimLeft, TrimRight }

        #region Audio Clip Editing

        /// <summary>
        /// Extracts audio track from selected video clip using FFmpeg and adds it as an independent audio track (A1).
        /// </summary>
        private async void ExtractAudioFromClip(TimelineClip clip)
        {
            // An empty path or a missing file ends the method silently, with no status message and
            // no overlay.
            if (!string.IsNullOrEmpty(clip.FilePath) && System.IO.File.Exists(clip.FilePath))
            {
                var view = FindParent<VideoEditorView>(this);
                // Because the method is async void, a second call can arrive while the first is
                // still awaiting FFmpeg; the flag turns it away with a status message.
                if (_isExtractingAudio)
                {
                    view?.PropertiesPanel?.SetStatusMessage("Audio extraction is already running...");
                    return;
                }

                view?.PropertiesPanel?.SetStatusMessage("Extracting audio from video...");
                _isExtractingAudio = true;
                // Prefers the full source length over the trimmed timeline length, and falls back
                // to DurationSeconds when OriginalDuration is zero or negative.
                var extractionDuration = clip.OriginalDuration > 0 ? clip.OriginalDuration : clip.DurationSeconds;
                ShowAudioExtractionLoading(System.IO.Path.GetFileName(clip.FilePath));

                try
                {
                    // Extract audio to mp3
                    string outDir = System.IO.Path.GetDirectoryName(clip.FilePath) ?? System.IO.Path.GetTempPath();
                    string baseName = System.IO.Path.GetFileNameWithoutExtension(clip.FilePath);
                    // For example, "Intro.mp4" yields "Intro_Audio.mp3" in the same folder.
                    string outputPath = System.IO.Path.Combine(outDir, baseName + "_Audio.mp3");
                    string? tempAudioPath = null;

                    try
                    {
                        // Percent reports drive the loading overlay's bar and the status line.
                        var progress = new Progress<double>(p => ReportAudioExtractionProgress(view, p));
                        // Exceptions from the helper are swallowed here, so any extraction failure
                        // reaches the size check below rather than the outer catch.
                        tempAudioPath = await PeltaTix.Helpers.FFmpegHelper.ExtractAudioAsync(clip.FilePath, outputPath, progress, extractionDuration);
                    }
                    catch { }

                    // Output of 100 bytes or less counts as a failure, such as a video with no
                    // audio stream. The leftover file is deleted before the method reports the
                    // error.
                    if (tempAudioPath == null || !File.Exists(tempAudioPath) || new FileInfo(tempAudioPath).Length <= 100)
                    {
                        if (tempAudioPath != null && System.IO.File.Exists(tempAudioPath))
                        {
                            try { System.IO.File.Delete(tempAudioPath); } catch { }
                        }
                        HideAudioExtractionLoading();
                        _isExtractingAudio = false;
                        view?.PropertiesPanel?.SetStatusMessage("Failed to extract audio from video clip (no audio track or extraction error).");
                        return;
                    }

                    if (File.Exists(tempAudioPath))
                    {
                        // Raised before any clip is added or changed, so listeners are notified
                        // ahead of the mutation.
                        RaiseTimelineChanged();
                        // Create a new audio track (A1) and a new audio clip
                        string audioTrack = "A1";
                        var audioBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 74, 42));
                        var audioAcc = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(63, 173, 91));

                        // The audio clip copies the video's start, length, source offset and speed
                        // so both play in step on the timeline.
                        double audioDur = clip.DurationSeconds;
                        // An existing group is reused so the audio joins it; a new GUID is created
                        // only when the video had no group.
                        var groupId = string.IsNullOrEmpty(clip.GroupId) ? Guid.NewGuid().ToString() : clip.GroupId;
                        clip.GroupId = groupId;

                        var audioClip = new TimelineClip
                        {
                            Name = System.IO.Path.GetFileName(tempAudioPath),
                            StartSeconds = clip.StartSeconds,
                            DurationSeconds = audioDur,
                            OriginalDuration = clip.OriginalDuration,
                            SourceStartSeconds = clip.SourceStartSeconds,
                            Speed = clip.Speed,
                            FilePath = tempAudioPath,
                            Track = audioTrack,
                            Background = audioBg,
                            Accent = audioAcc,
                            IsEnabled = true,
                            GroupId = groupId
                        };

                        _clips.Add(audioClip);
                        // The new audio clip becomes the primary selection, while the video clip
                        // is added to the multi-selection only if it is not already there.
                        SelectedClip = audioClip;
                        if (!_selectedClips.Contains(clip)) _selectedClips.Add(clip);
                        // Not awaited, so peak extraction continues in the background after the
                        // clip is drawn.
                        EnsurePeaksExtractedAsync(audioClip);

                        // Mute the original video clip's embedded volume
                        clip.Volume = 0;
                        RedrawClips();

                        view?.PropertiesPanel?.SetStatusMessage("Audio extracted and added to timeline track (A1). Original video muted. Clips grouped.");
                    }
                    else
                    {
                        PXMessageBox.Show("Failed to extract audio from video.", "Extraction Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        view?.PropertiesPanel?.SetStatusMessage("Audio extraction failed.");
                    }
                    tempAudioPath = null;
                }
                catch (Exception ex)
                {
                    // Catches failures after extraction, such as errors while building or adding
                    // the clip. The user sees a message box in addition to the status line.
                    PXMessageBox.Show($"Error extracting audio: {ex.Message}", "Extraction Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    view?.PropertiesPanel?.SetStatusMessage("Audio extraction failed.");
                }
                finally
                {
                    // Runs on every exit, including the early failure return, so the flag and
                    // overlay never stay set.
                    _isExtractingAudio = false;
                    HideAudioExtractionLoading();
                }
            }
        }

        #endregion

        #region Clip Drag and Drop

        /// <summary>
        /// Only the file-path branch awaits anything. Every other branch completes synchronously
        /// and sets e.Handled before returning.
        /// </summary>
        private async void OnTimelineCanvasDrop(object sender, DragEventArgs e)
        {
            if (sender is System.Windows.Controls.Canvas canvas)
            {
                // Reverse lookup from canvas to track name. If no entry matches, the default pair
                // has a null key and the drop is treated as landing on V1.
                var trackPair = _trackCanvases.FirstOrDefault(x => x.Value == canvas);
                string trackName = trackPair.Key ?? "V1";

                // On a locked track the drop is marked handled with no effect, so none of the
                // branches below run.
                if (IsTrackLocked(trackName))
                {
                    e.Effects = System.Windows.DragDropEffects.None;
                    e.Handled = true;
                    FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage($"Track {trackName} is locked!");
                    return;
                }

                if (e.Data.GetDataPresent("AnimatedTextTemplate"))
                {
                    var template = e.Data.GetData("AnimatedTextTemplate") as AnimatedTextTemplate;
                    if (template != null)
                    {
                        var dropPos = e.GetPosition(canvas);
                        double posPixelsPerSec = _pixelsPerSecond * _zoomLevel;
                        // For example, 100 px/s at zoom 2 gives 200 px/s, so a drop at X=500
                        // starts at 2.5 s. Negative positions are clamped to 0.
                        double startSec = System.Math.Max(0, dropPos.X / posPixelsPerSec);

                        // Text clips land only on tracks whose names start with "T". A drop on any
                        // other track redirects to the first text track, or "T1" when none exist.
                        string targetTrack = trackName.StartsWith("T") ? trackName : (_textTracks.Count > 0 ? _textTracks[0] : "T1");
                        if (!_textTracks.Contains(targetTrack))
                        {
                            // If the chosen track is not registered, a text track is added and the
                            // first text track is used instead.
                            AddTrack("Text");
                            targetTrack = _textTracks.Count > 0 ? _textTracks[0] : "T1";
                        }

                        double duration = 4.0;
                        // A template duration such as "2.5s" is parsed with invariant culture to
                        // 2.5. An empty, unparsable, zero or negative value keeps the 4-second
                        // default.
                        if (!string.IsNullOrEmpty(template.Duration) && double.TryParse(template.Duration.Replace("s", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) && d > 0)
                        {
                            duration = d;
                        }

                        // The returned start, not the raw drop point, is used for the clip, the
                        // playhead and the preview overlay.
                        double adjustedStart = FindNonOverlappingStart(targetTrack, startSec, duration, null);

                        // Newlines in the preview text are flattened for the clip name. Bold is
                        // set for the Bold, Black and ExtraBold weights. Lower Third and Caption
                        // templates are placed 120 units down from centre.
                        var clip = new TimelineClip
                        {
                            Name = template.PreviewText.Replace("\n", " "),
                            StartSeconds = adjustedStart,
                            DurationSeconds = duration,
                            OriginalDuration = duration,
                            Track = targetTrack,
                            TextFontFamily = "Segoe UI",
                            TextFontSize = 36,
                            TextColor = template.Accent,
                            TextOpacity = 100,
                            TextBold = (template.FontWeight == "Bold" || template.FontWeight == "Black" || template.FontWeight == "ExtraBold"),
                            TextItalic = (template.FontStyle == "Italic"),
                            TransitionInType = template.TransitionIn,
                            TransitionInDuration = 0.8,
                            TransitionOutType = "None",
                            TransitionOutDuration = 0,
                            IsAnimatedText = true,
                            IsEnabled = true,
                            TextAlignment = "Center",
                            TextVerticalAlignment = "VCenter",
                            TextPositionX = 0,
                            TextPositionY = (template.Category == "Lower Third" || template.Category == "Caption") ? 120 : 0
                        };

                        _clips.Add(clip);
                        // The inserted text clip replaces any existing selection.
                        _selectedClips.Clear();
                        _selectedClips.Add(clip);
                        SelectedClip = clip;
                        SetPlayheadSeconds(adjustedStart);
                        RedrawClips();

                        var view = FindParent<VideoEditorView>(this);
                        if (view != null)
                        {
                            // Properties are loaded first, then the preview overlay is placed at
                            // the clip's start, then the edit popup opens.
                            view.PropertiesPanel?.LoadClipProperties(clip);
                            view.PreviewArea?.SetTextOverlay(clip, adjustedStart);
                            view.PropertiesPanel?.ShowTextEditPopup(clip);
                            view.PropertiesPanel?.SetStatusMessage($"Inserted '{template.Name}' on {targetTrack}. Double-click to edit.");
                        }

                        e.Handled = true;
                        return;
                    }
                }

                if (e.Data.GetDataPresent("VideoEditorEffect"))
                {
                    string effectName = e.Data.GetData("VideoEditorEffect") as string ?? "";
                    if (!string.IsNullOrEmpty(effectName))
                    {
                        var dropPos = e.GetPosition(canvas);
                        double posPixelsPerSec = _pixelsPerSecond * _zoomLevel;
                        double clickSec = dropPos.X / posPixelsPerSec;

                        // The hit test is inclusive at both edges, so for a clip spanning 2–5 s a
                        // drop at exactly 5.0 s still hits it. With no hit, the current
                        // SelectedClip is used even if it sits on another track.
                        var targetClip = _clips.FirstOrDefault(c => c.Track == trackName && clickSec >= c.StartSeconds && clickSec <= c.StartSeconds + c.DurationSeconds)
                                         ?? SelectedClip;

                        if (targetClip != null)
                        {
                            ApplyEffectToClip(targetClip, effectName, true);
                        }

                        e.Handled = true;
                        return;
                    }
                }

                if (e.Data.GetDataPresent("VideoEditorFilter"))
                {
                    string filterName = e.Data.GetData("VideoEditorFilter") as string ?? "";
                    if (!string.IsNullOrEmpty(filterName))
                    {
                        var dropPos = e.GetPosition(canvas);
                        double posPixelsPerSec = _pixelsPerSecond * _zoomLevel;
                        double clickSec = dropPos.X / posPixelsPerSec;

                        var targetClip = _clips.FirstOrDefault(c => c.Track == trackName && clickSec >= c.StartSeconds && clickSec <= c.StartSeconds + c.DurationSeconds)
                                         ?? SelectedClip;

                        if (targetClip != null)
                        {
                            RaiseTimelineChanged();
                            var view = FindParent<VideoEditorView>(this);
                            // The filter preset is applied at full strength through the properties
                            // panel. If no editor view is found, only the change notification is
                            // raised.
                            view?.PropertiesPanel?.ApplyFilterPresetByName(targetClip, filterName, 1.0);
                        }

                        e.Handled = true;
                        return;
                    }
                }

                if (e.Data.GetDataPresent("VideoEditorTransition"))
                {
                    string transitionName = e.Data.GetData("VideoEditorTransition") as string ?? "";
                    if (!string.IsNullOrEmpty(transitionName))
                    {
                        var dropPos = e.GetPosition(canvas);
                        double posPixelsPerSec = _pixelsPerSecond * _zoomLevel;
                        double clickSec = dropPos.X / posPixelsPerSec;

                        var hitClip = _clips.FirstOrDefault(c => c.Track == trackName && clickSec >= c.StartSeconds && clickSec <= c.StartSeconds + c.DurationSeconds);
                        var targetClip = hitClip ?? SelectedClip;

                        if (targetClip != null)
                        {
                            RaiseTimelineChanged();
                            // For a clip spanning 4–10 s, a drop at 6 s lies 2 s in, less than
                            // half of 6, so it sets the In transition; a drop at 8 s sets Out.
                            // Falling back to SelectedClip always sets In.
                            bool dropInFirstHalf = hitClip != null ? (clickSec - hitClip.StartSeconds < hitClip.DurationSeconds / 2.0) : true;
                            // Capped at one second and at half the clip length, so a 1.2 s clip
                            // gets 0.6 s.
                            double defaultDur = Math.Min(1.0, targetClip.DurationSeconds / 2.0);
                            
                            if (dropInFirstHalf)
                            {
                                targetClip.TransitionInType = transitionName;
                                targetClip.TransitionInDuration = defaultDur;
                            }
                            else
                            {
                                targetClip.TransitionOutType = transitionName;
                                targetClip.TransitionOutDuration = defaultDur;
                            }
                            RedrawClips();
                            // Called after the redraw so the freshly drawn transition is the one
                            // selected.
                            SelectTransition(targetClip, dropInFirstHalf ? "In" : "Out");
                            FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage($"Transition '{transitionName}' applied to {(dropInFirstHalf ? "start (In)" : "end (Out)")} of clip '{targetClip.Name}'.");
                        }

                        e.Handled = true;
                        return;
                    }
                }

                // Reached for any other payload or an empty format string. The drop time here is
                // not clamped, and the event is marked handled only when at least one path is
                // found.
                var paths = GetDragFilePaths(e.Data);
                if (paths.Count > 0)
                {
                    var dropPos = e.GetPosition(canvas);
                    double posPixelsPerSec = _pixelsPerSecond * _zoomLevel;
                    double sec = dropPos.X / posPixelsPerSec;

                    await AddMediaBatchToTimelineAsync(paths, sec, trackName);
                    e.Handled = true;
                }
            }
        }

        #endregion
    }
}
