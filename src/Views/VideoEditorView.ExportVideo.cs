/*
 * Exports the editor's timeline to a single video file by running FFmpeg in stages. The click
 * handler collects export settings and an output path on the UI thread, snapshots the visible
 * clips and the audio state, and then hands the work to a background task. That task renders the
 * primary track, or a black background if there is none, into an intermediate base video in a
 * temporary folder. It then composites text, video and image overlays and mixes audio onto that
 * base in one FFmpeg filter graph, writing to the chosen path. Progress, completion and errors
 * return to the export overlay through the Dispatcher, and the temporary folder is deleted whether
 * or not the encode succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using PeltaTix.Helpers;
using PeltaTix.Controls;

namespace PeltaTix.Views
{
    public partial class VideoEditorView
    {
        /// <summary>
        /// Runs the whole export: it validates the timeline, shows two dialogs and then starts an
        /// unawaited background task. The handler returns as soon as that task is queued.
        /// Cancelling either dialog exits before any overlay or timer is created.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // Restore keyframed clips' base values before exporting.
            RestoreKeyframeBaseValuesForAllClips();

            // The timeline's furthest content end is used here as a gate. It is also the second
            // fallback for the export length and the duration shown when the export completes.
            double activeDuration = GetTimelineMaxDuration();

            if (activeDuration <= 0)
            {
                PXMessageBox.Show("There is no active content on the timeline to export.", "Export Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Show Export Resolution Configuration Window
            var resWindow = new ExportResolutionWindow(ProjectWidth, ProjectHeight, ProjectAspectName);
            // Setting Owner ties the modal dialog to the editor's window, so the dialog stays
            // above it.
            resWindow.Owner = Window.GetWindow(this);
            bool? resResult = resWindow.ShowDialog();
            
            // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or null)
            // both abort the export.
            if (resResult != true)
            {
                return; // User cancelled export configuration
            }

            // A null width or height from the dialog falls back to the project's own dimensions.
            // The CRF, preset, fps and audio bitrate have no fallback and are taken as the dialog
            // reports them.
            int selectedWidth = resWindow.SelectedWidth ?? ProjectWidth;
            int selectedHeight = resWindow.SelectedHeight ?? ProjectHeight;
            int selectedCrf = resWindow.SelectedCrf;
            string selectedPreset = resWindow.SelectedPreset;
            int selectedFps = resWindow.SelectedFps;
            int selectedAudioBitrate = resWindow.SelectedAudioBitrateKbps;

            // Every filter entry only shapes the dialog. The final encode further down always uses
            // libx264 and AAC, and FFmpeg chooses the container from the extension of the saved
            // path. DefaultExt supplies ".mp4" when the user types a name with no extension.
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Export Video",
                Filter = "MPEG-4 Video (*.mp4)|*.mp4|" +
                         "AVCHD Video (*.mts;*.m2ts)|*.mts;*.m2ts|" +
                         "XAVC S Video (*.mp4)|*.mp4|" +
                         "H.264 Video (*.mp4)|*.mp4|" +
                         "MP4 Video (*.mp4)|*.mp4|" +
                         "AVI Video (*.avi)|*.avi|" +
                         "MOV Video (*.mov)|*.mov|" +
                         "All Files (*.*)|*.*",
                DefaultExt = ".mp4",
                FileName = "Exported_Video"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // outputPath is captured here and used by the background task both as the FFmpeg
                // target and in the completion message.
                string outputPath = saveFileDialog.FileName;
                string fileName = System.IO.Path.GetFileName(outputPath);
                PropertiesPanel?.SetStatusMessage($"Export started: {fileName}");
                
                // exportLeft is the timeline offset that is subtracted from every clip start
                // below. It is fixed at 0.0 here, so clip offsets equal their StartSeconds clamped
                // at zero. It appears in the elapsed text only when positive.
                double exportLeft = 0.0;
                
                // Show Export Progress Overlay
                ShowExportOverlay(fileName, exportLeft);
                
                // The elapsed clock uses wall time from this moment, so the dialogs above are not
                // counted.
                DateTime exportStartTime = DateTime.Now;
                var elapsedTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                // The tick runs on the UI thread once per second. For example, 125 elapsed seconds
                // gives 125/60 = 2 and 125 % 60 = 5, so the text reads "Elapsed: 2m 5s". Below 60
                // seconds it shows whole seconds only.
                elapsedTimer.Tick += (ts, te) =>
                {
                    var elapsed = (DateTime.Now - exportStartTime).TotalSeconds;
                    if (ExportOverlayElapsed != null)
                    {
                        string baseMsg = elapsed < 60 
                            ? $"Elapsed: {(int)elapsed}s" 
                            : $"Elapsed: {(int)(elapsed / 60)}m {(int)(elapsed % 60)}s";
                        // The start offset is appended only when exportLeft is positive, so with
                        // the current 0.0 only the elapsed text is shown.
                        ExportOverlayElapsed.Text = exportLeft > 0 
                            ? $"{baseMsg} • Start: {exportLeft:F2}s" 
                            : baseMsg;
                    }
                };
                // The timer keeps ticking until one of the final Dispatcher callbacks stops it, on
                // success or on exception.
                elapsedTimer.Start();
                
                // Progress on the export overlay's progress bar
                double progressTrackWidth = 348.0;
                // The progress handler is called with percentages from the FFmpeg rendering
                // helpers on the background path, and it marshals each update onto the UI thread
                // via BeginInvoke. The fill width is a share of a fixed 348-unit track: 50% gives
                // 174. The thresholds pick the label, so 60% shows "Encoding...", 90% shows
                // "Finishing up..." and 100% or more shows "Finalizing...".
                var progress = new Progress<double>(pct =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ExportOverlayPercent != null)
                        {
                            // Casting to int truncates, so 99.9 shows as "99%".
                            ExportOverlayPercent.Text = $"{(int)pct}%";
                        }
                        if (ExportProgressFill != null)
                        {
                            ExportProgressFill.Width = (progressTrackWidth * pct / 100.0);
                        }
                        if (ExportOverlayStatus != null)
                        {
                            if (pct >= 100.0)
                                ExportOverlayStatus.Text = "Finalizing...";
                            else if (pct > 80)
                                ExportOverlayStatus.Text = "Finishing up...";
                            else if (pct > 50)
                                ExportOverlayStatus.Text = "Encoding...";
                            else
                                ExportOverlayStatus.Text = "Processing frames...";
                        }
                    }));
                });

                // The clip data comes from the inner timeline control, and the export stops here
                // if it is null.
                var timeline = TimelineTool?.InnerTimelineControl;
                if (timeline == null) return;

                // Hidden tracks are dropped, and each remaining clip is passed through Clone()
                // into a list built here on the UI thread. The background task reads only this
                // list, so later edits to the live timeline do not change the clip set being
                // exported.
                var clipsSnapshot = FlattenClips(timeline.ClipsList)
                    .Where(c => !timeline.IsTrackHidden(c.Track))
                    .Select(c => c.Clone())
                    .ToList();
                // The audio snapshot covers every known track ID plus the tracks of the snapshot
                // clips. It is queried later for track mute state and passed to the audio clip
                // filter builder.
                var audioSnapshot = timeline.CreateAudioSnapshot(TrackIds.Concat(clipsSnapshot.Select(c => c.Track)));

                // Everything from here runs on a thread-pool thread. UI elements are touched only
                // through Dispatcher.Invoke or BeginInvoke, and any exception inside is turned
                // into an error dialog by the outer catch.
                Task.Run(async () =>
                {
                    try
                    {
                        List<TimelineClip> allClips = clipsSnapshot;
                        // allValidClips also includes clips without a file path, such as text
                        // clips. It is used only to measure the total timeline length.
                        List<TimelineClip> allValidClips = allClips.Where(c => c.IsEnabled && c.DurationSeconds > 0).ToList();
                        
                        // The primary track is chosen in a fixed order: V1 first, then the first
                        // P-prefixed track found in clip order, then the first V-prefixed track. A
                        // candidate clip must be enabled, have a non-blank file path and have a
                        // positive duration. For example, with usable clips only on V2 and P1, P1
                        // wins. When nothing qualifies, primaryTrack stays null and the base
                        // becomes a black background.
                        string? primaryTrack = null;
                        if (allClips.Any(c => c.IsEnabled && !string.IsNullOrWhiteSpace(c.FilePath) && c.DurationSeconds > 0 && c.Track == "V1"))
                        {
                            primaryTrack = "V1";
                        }
                        else if (allClips.Any(c => c.IsEnabled && !string.IsNullOrWhiteSpace(c.FilePath) && c.DurationSeconds > 0 && (c.Track == "P1" || c.Track.StartsWith("P"))))
                        {
                            primaryTrack = allClips.First(c => c.IsEnabled && !string.IsNullOrWhiteSpace(c.FilePath) && c.DurationSeconds > 0 && (c.Track == "P1" || c.Track.StartsWith("P"))).Track;
                        }
                        else if (allClips.Any(c => c.IsEnabled && !string.IsNullOrWhiteSpace(c.FilePath) && c.DurationSeconds > 0 && c.Track.StartsWith("V")))
                        {
                            primaryTrack = allClips.First(c => c.IsEnabled && !string.IsNullOrWhiteSpace(c.FilePath) && c.DurationSeconds > 0 && c.Track.StartsWith("V")).Track;
                        }

                        // Base clips are every usable clip on the primary track, sorted by start.
                        // These form the backbone that is rendered segment by segment.
                        var baseClips = primaryTrack != null 
                            ? allClips
                                .Where(c => c.IsEnabled && !string.IsNullOrWhiteSpace(c.FilePath) && c.DurationSeconds > 0 && c.Track == primaryTrack)
                                .OrderBy(c => c.StartSeconds)
                                .ToList()
                            : new List<TimelineClip>();

                        // The export length is the furthest clip end. For example, a clip starting
                        // at 4 s with a 6 s duration gives 10 s. If no valid clip exists, the
                        // gated activeDuration is used, and 5.0 s is the last resort.
                        double totalTimelineDuration = allValidClips.Count > 0 ? allValidClips.Max(c => c.StartSeconds + c.DurationSeconds) : 0;
                        if (totalTimelineDuration <= 0) totalTimelineDuration = activeDuration;
                        if (totalTimelineDuration <= 0) totalTimelineDuration = 5.0;

                        // Every other enabled clip with a positive duration becomes a candidate
                        // overlay or audio source, sorted by start. A file path is not required
                        // here, because text clips get one later. Membership is checked against
                        // baseClips with List.Contains.
                        var remainingClips = allClips
                            .Where(c => c.IsEnabled && c.DurationSeconds > 0 && !baseClips.Contains(c))
                            .OrderBy(c => c.StartSeconds)
                            .ToList();

                        // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each export
                        // its own temporary folder, so concurrent or leftover exports do not share
                        // intermediate files.
                        string tempDir = Path.Combine(Path.GetTempPath(), $"px_export_{Guid.NewGuid():N}");
                        Directory.CreateDirectory(tempDir);

                        try
                        {
                            // base_video.mp4 is input [0] of the final composite, or it is copied
                            // straight to the output when nothing is layered on it.
                            string baseVideoPath = Path.Combine(tempDir, "base_video.mp4");

                            FFmpegHelper.FFmpegResult result;
                            // With no base clips, a black segment of the full timeline length is
                            // rendered at the chosen size. It uses the user's CRF only when this
                            // file will be copied as the final output, meaning no other clips
                            // exist. Otherwise it uses CRF 6, a near-lossless x264 setting for an
                            // intermediate that is re-encoded later.
                            if (baseClips.Count == 0)
                            {
                                var baseResult = await FFmpegHelper.RenderColorSegmentAsync(
                                    baseVideoPath, totalTimelineDuration, "black", null, 0.0,
                                    selectedWidth, selectedHeight, null, null,
                                    progress, crf: remainingClips.Count == 0 ? selectedCrf : 6, preset: selectedPreset,
                                    fps: selectedFps, audioBitrateKbps: selectedAudioBitrate,
                                    speed: 1.0);

                                if (!baseResult.Success)
                                    throw new InvalidOperationException("Failed to render base video background: " + baseResult.Details);
                                // The color render reports its own result. After its failure
                                // check, result is set to success so the shared check below
                                // passes.
                                result = FFmpegHelper.FFmpegResult.CreateSuccess();
                            }
                            else
                            {
                                // Each base clip is rendered into one or more segment files under
                                // tempDir, with progress reported to the overlay. The user's CRF
                                // is used only when a single base clip and no overlays mean the
                                // segment will be copied to the output as is. Otherwise CRF 6
                                // keeps the intermediate close to lossless.
                                var segmentPaths = await RenderTimelineExportSegmentsAsync(
                                    baseClips,
                                    tempDir,
                                    totalTimelineDuration,
                                    selectedWidth,
                                    selectedHeight,
                                    progress,
                                    selectedFps,
                                    intermediateCrf: remainingClips.Count == 0 && baseClips.Count == 1 ? selectedCrf : 6,
                                    audioBitrate: selectedAudioBitrate,
                                    audioContext: audioSnapshot);

                                // A single segment is copied into place with overwrite, and no
                                // re-encode is needed.
                                if (segmentPaths.Count == 1)
                                {
                                    File.Copy(segmentPaths[0], baseVideoPath, true);
                                    result = FFmpegHelper.FFmpegResult.CreateSuccess();
                                }
                                else
                                {
                                    // Several segments are joined into the base video. The user's
                                    // CRF and preset apply only when this join is the final
                                    // encode. Otherwise CRF 6 with the "fast" preset is used,
                                    // because the composite re-encodes the result again.
                                    result = await FFmpegHelper.ConcatSegmentsAsync(
                                        segmentPaths,
                                        baseVideoPath,
                                        remainingClips.Count == 0 ? selectedCrf : 6,
                                        remainingClips.Count == 0 ? selectedPreset : "fast",
                                        selectedFps,
                                        selectedAudioBitrate,
                                        selectedWidth,
                                        selectedHeight);
                                }
                            }
                            // The file-existence check also catches a copy or concat that reported
                            // success but left no base video. The exception is surfaced by the
                            // outer catch.
                            if (!result.Success || !File.Exists(baseVideoPath))
                                throw new InvalidOperationException("Failed to concatenate primary video segments: " + result.Details);

                            // 3. Process overlay clips
                            var overlayClips = new List<TimelineClip>();
                            // audioClips gathers A-track files and any overlay video that has an
                            // audio stream. These are all mixed over the base audio later.
                            var audioClips = new List<TimelineClip>();

                            // Clips are sorted into groups by the first letter of the track ID: A
                            // for audio, T for text, V or P for visual overlays. Clips on tracks
                            // with any other prefix are not exported, and A or V/P clips without a
                            // file path are skipped.
                            for (int i = 0; i < remainingClips.Count; i++)
                            {
                                var clip = remainingClips[i];
                                if (clip.Track.StartsWith("A"))
                                {
                                    if (!string.IsNullOrWhiteSpace(clip.FilePath))
                                    {
                                        audioClips.Add(clip);
                                    }
                                }
                                else if (clip.Track.StartsWith("T"))
                                {
                                    // Because && binds tighter than ||, each transition test is
                                    // one self-contained condition. A transition counts only when
                                    // it is named, is not "None" and lasts over 0.01 s. Any one of
                                    // the five conditions marks the text as animated.
                                    bool hasTextAnim = !string.IsNullOrEmpty(clip.TransitionInType) && clip.TransitionInType != "None" && clip.TransitionInDuration > 0.01 ||
                                                       !string.IsNullOrEmpty(clip.TransitionOutType) && clip.TransitionOutType != "None" && clip.TransitionOutDuration > 0.01 ||
                                                       (!string.IsNullOrEmpty(clip.TextLoopAnimation) && clip.TextLoopAnimation != "None") ||
                                                       (clip.Keyframes != null && clip.Keyframes.Any(k => k.Property.StartsWith("Text") || k.Property == "Scale" || k.Property == "Opacity" || k.Property.StartsWith("Position"))) ||
                                                       clip.IsAnimatedText;

                                    // The text clip is cloned again so its FilePath can be
                                    // redirected to a rendered file without changing the snapshot
                                    // clip.
                                    var textExportClip = clip.Clone();
                                    if (hasTextAnim)
                                    {
                                        // An animated text clip is rendered to its own video in
                                        // tempDir, keyed by index i. If no file comes back, it
                                        // falls back to a static PNG so the text still appears,
                                        // without motion.
                                        string? animatedTextPath = await RenderAnimatedTextClipToVideoAsync(textExportClip, selectedWidth, selectedHeight, tempDir, i, selectedFps);
                                        if (!string.IsNullOrEmpty(animatedTextPath) && File.Exists(animatedTextPath))
                                        {
                                            textExportClip.FilePath = animatedTextPath;
                                        }
                                        else
                                        {
                                            // The index i is zero-padded to three digits, so clip
                                            // 7 writes text_overlay_007.png. This keeps one file
                                            // per remaining clip.
                                            string staticTextPath = Path.Combine(tempDir, $"text_overlay_{i:D3}.png");
                                            // GenerateTextPngLayer is run synchronously on the UI
                                            // thread. This worker waits on Invoke until it
                                            // returns, so the PNG path is set only after the call
                                            // completes.
                                            Dispatcher.Invoke(() => GenerateTextPngLayer(textExportClip, selectedWidth, selectedHeight, staticTextPath));
                                            textExportClip.FilePath = staticTextPath;
                                        }
                                    }
                                    else
                                    {
                                        // A full-frame (W x H) PNG with the clip's styles, as the overlay below expects.
                                        string staticTextPath = Path.Combine(tempDir, $"text_overlay_{i:D3}.png");
                                        // A static text clip becomes a full-frame PNG, which is
                                        // why text overlays are placed at 0,0 and are not rescaled
                                        // in the filter graph.
                                        Dispatcher.Invoke(() => GenerateTextPngLayer(textExportClip, selectedWidth, selectedHeight, staticTextPath));
                                        textExportClip.FilePath = staticTextPath;
                                    }
                                    overlayClips.Add(textExportClip);
                                }
                                else if (clip.Track.StartsWith("V") || clip.Track.StartsWith("P"))
                                {
                                    // Visual overlays without a file are dropped. Only video files
                                    // are probed for audio, so image overlays never join the audio
                                    // mix.
                                    if (!string.IsNullOrWhiteSpace(clip.FilePath))
                                    {
                                        overlayClips.Add(clip);
                                        if (IsVideoFile(clip.FilePath) && await FFmpegHelper.HasAudioAsync(clip.FilePath))
                                        {
                                            audioClips.Add(clip);
                                        }
                                    }
                                }
                            }

                            // Overlay ordering by track, then by start time.
                            overlayClips = overlayClips
                                .OrderBy(c => TrackPriority(c.Track))
                                .ThenBy(c => c.StartSeconds)
                                .ToList();

                            // With nothing to layer or mix, the base video is already final and is
                            // copied to the output. This is the case the earlier CRF choices
                            // selected the user's quality for.
                            if (overlayClips.Count == 0 && audioClips.Count == 0)
                            {
                                File.Copy(baseVideoPath, outputPath, true);
                            }
                            else
                            {
                                // FFmpeg is located only at this point, so a missing binary fails
                                // the export after the base render, and the error is reported
                                // through the outer catch.
                                string? ffmpegPath = FFmpegHelper.GetFFmpegPath();
                                if (ffmpegPath == null) throw new InvalidOperationException("FFmpeg not found.");

                                // [0] = base_video.mp4
                                string args = $"-i \"{baseVideoPath}\"";
                                // Input numbering follows the order the -i arguments are appended:
                                // the base is 0, overlays take 1 to N in overlay order, and audio
                                // clips follow after the last overlay index.
                                int inputFileIdx = 1;
                                var filterParts = new List<string>();
                                var audioMixParts = new List<string>();

                                // vCurrent always names the latest composite. Each overlay step
                                // reads it and replaces it with its own output label, so the
                                // overlays stack in list order.
                                string vCurrent = "[0:v]";
                                int overlayStep = 0;

                                var aMixed = new List<string>();
                                // Base audio [0:a] is referenced only when base clips exist, so a
                                // black background contributes no audio input.
                                if (baseClips.Count > 0)
                                {
                                    aMixed.Add("[0:a]");
                                }

                                // Every number written into the FFmpeg arguments uses
                                // InvariantCulture, so the decimal separator is always '.'. For
                                // example, 12.5 stays "12.5" and never becomes "12,5".
                                string tDur = totalTimelineDuration.ToString(CultureInfo.InvariantCulture);

                                if (baseClips.Count > 0)
                                {
                                    // A muted primary track is silenced with volume=0 rather than
                                    // removed, so the base stream still exists. apad with
                                    // whole_dur extends it to the full timeline length for the
                                    // mix, and aMixed[0] then refers to the padded [basea].
                                    string mute = primaryTrack != null && audioSnapshot.IsTrackMuted(primaryTrack) ? "volume=0," : "";
                                    audioMixParts.Add($"[0:a]aformat=sample_rates=48000:channel_layouts=stereo,{mute}apad=whole_dur={tDur}[basea]");
                                    aMixed[0] = "[basea]";
                                }

                                int W = selectedWidth;
                                int H = selectedHeight;

                                for (int i = 0; i < overlayClips.Count; i++)
                                {
                                    var clip = overlayClips[i];
                                    // Each overlay takes the next input index, and that index must
                                    // match the order in which its -i is appended to args.
                                    int ovrInputIndex = inputFileIdx++;

                                    if (IsVideoFile(clip.FilePath))
                                    {
                                        // Input options placed before -i apply to that file only.
                                        // Rendered text video starts at 0, while other clips seek
                                        // to their source start. The read length is duration times
                                        // speed: a 4 s clip at 2x reads 8 s of source, and a speed
                                        // of 0 or below is treated as 1.
                                        double srcStart = clip.Track.StartsWith("T") ? 0.0 : clip.SourceStartSeconds;
                                        args += $" -ss {srcStart.ToString(CultureInfo.InvariantCulture)} -t {(clip.DurationSeconds * (clip.Speed > 0 ? clip.Speed : 1.0)).ToString(CultureInfo.InvariantCulture)} -i \"{clip.FilePath}\""; 
                                    }
                                    else
                                    {
                                        // Images and PNG text are looped as a still stream at the
                                        // export frame rate. They are cut to length later by trim
                                        // in the filter graph.
                                        args += $" -loop 1 -framerate {selectedFps} -i \"{clip.FilePath}\"";
                                    }

                                    string iStr = $"[{ovrInputIndex}:v]";
                                    string currentOvrLabel = $"ovr_scale_{i}";
                                    // The overlay window runs from offsetOvr to offsetOvr plus
                                    // duration. For example, a clip at 3.5 s lasting 2 s is drawn
                                    // from 3.5 to 5.5 s. Starts before exportLeft clamp to 0.
                                    double offsetOvr = Math.Max(0, clip.StartSeconds - exportLeft);
                                    double endOvr = offsetOvr + clip.DurationSeconds;

                                    string startStr = offsetOvr.ToString(CultureInfo.InvariantCulture);
                                    string endStr = endOvr.ToString(CultureInfo.InvariantCulture);
                                    string durStr = clip.DurationSeconds.ToString(CultureInfo.InvariantCulture);

                                    // 4. Scaling and speed
                                    string tOvrExpr = $"(t-{startStr})";

                                    // Text frames are only converted to RGBA, set to the export
                                    // fps, trimmed to the clip duration and rebased to start at
                                    // zero.
                                    if (clip.Track.StartsWith("T"))
                                    {
                                        // Text clip: PNG is already sized to exactly W x H. 
                                        // Do NOT apply zoom, crop, align, fps, perspective, or any stretching that would breathe letters.
                                        filterParts.Add($"{iStr}format=rgba,fps={selectedFps},trim=duration={durStr},setpts=PTS-STARTPTS[{currentOvrLabel}]");
                                    }
                                    else
                                    {
                                        // Speed is applied by trimming duration times speed of
                                        // source and dividing timestamps by speed. For example, 8
                                        // s trimmed at 2x plays in 4 s. Scaling fits the frame
                                        // inside W by H, rounds the size to even numbers and pads
                                        // it centred on a transparent canvas. With a 1440x1080
                                        // source at 1920x1080, the pad x is trunc(480/4)*2 = 240.
                                        string speedRate = (clip.Speed > 0 ? clip.Speed : 1.0).ToString(CultureInfo.InvariantCulture);
                                        string speedTrim = (clip.DurationSeconds * (clip.Speed > 0 ? clip.Speed : 1.0)).ToString(CultureInfo.InvariantCulture);
                                        string preScale = $"{iStr}scale={W}:{H}:force_original_aspect_ratio=decrease:flags=lanczos,scale=trunc(iw/2)*2:trunc(ih/2)*2,pad={W}:{H}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black@0,setsar=1,fps={selectedFps},{(IsImageFile(clip.FilePath) ? "format=rgba" : "format=rgba")},trim=duration={speedTrim},setpts=(PTS-STARTPTS)/{speedRate}[{currentOvrLabel}]";
                                        filterParts.Add(preScale);
                                    }

                                    // Per-clip color grading LUT step (HSL + Curves + HSL Secondary + Color Wheels + Primaries)
                                    string labelAfterOvrLut = $"[{currentOvrLabel}]";
                                    // The LUT step is added only when some setting differs from
                                    // neutral, using a 0.0001 tolerance for the wheel values and
                                    // 0.01 for the others. Saturation's neutral value is 100, and
                                    // the other listed values are neutral at 0.
                                    if (clip.HslEnabled || clip.CurvesAllEnabled || 
                                        Math.Abs(clip.WheelIntensity) > 0.0001 || Math.Abs(clip.WheelShadowsR) > 0.0001 || Math.Abs(clip.WheelMidR) > 0.0001 || Math.Abs(clip.WheelTintR) > 0.0001 ||
                                        Math.Abs(clip.Temp) > 0.01 || Math.Abs(clip.Tint) > 0.01 || Math.Abs(clip.Exposure) > 0.01 || Math.Abs(clip.Contrast) > 0.01 || Math.Abs(clip.Saturation - 100) > 0.01 || Math.Abs(clip.Vibrance) > 0.01 || 
                                        Math.Abs(clip.Sharpness) > 0.01 || Math.Abs(clip.Vignette) > 0.01 || Math.Abs(clip.Highlights) > 0.01 || Math.Abs(clip.Shadows) > 0.01 || Math.Abs(clip.Whites) > 0.01 || Math.Abs(clip.Blacks) > 0.01 || Math.Abs(clip.Brilliance) > 0.01 || Math.Abs(clip.Sharpen) > 0.01 || Math.Abs(clip.Clarity) > 0.01 || Math.Abs(clip.Particles) > 0.01 || Math.Abs(clip.Fade) > 0.01)
                                    {
                                        // Any exception while generating or locating the LUT is
                                        // swallowed. In that case labelAfterOvrLut keeps the
                                        // previous label and the chain continues without the LUT.
                                        try
                                        {
                                            string ovrTempDir = tempDir;
                                            // The index i keeps LUT files distinct per overlay,
                                            // for example lut_ovr_003.cube.
                                            string ovrLutPath = System.IO.Path.Combine(ovrTempDir, $"lut_ovr_{i:D3}.cube");
                                            var ovrHue = new double[] { clip.HslHue0, clip.HslHue1, clip.HslHue2, clip.HslHue3, clip.HslHue4, clip.HslHue5, clip.HslHue6, clip.HslHue7 };
                                            var ovrSat = new double[] { clip.HslSat0, clip.HslSat1, clip.HslSat2, clip.HslSat3, clip.HslSat4, clip.HslSat5, clip.HslSat6, clip.HslSat7 };
                                            var ovrBright = new double[] { clip.HslBright0, clip.HslBright1, clip.HslBright2, clip.HslBright3, clip.HslBright4, clip.HslBright5, clip.HslBright6, clip.HslBright7 };
                                            FFmpegHelper.GenerateLutFile(
                                                ovrHue, ovrSat, ovrBright,
                                                clip.CurvesAllEnabled, clip.CurvesLumaEnabled, clip.CurvesRedEnabled,
                                                clip.CurveLumaStart, clip.CurveLumaEnd, clip.CurveRedStart, clip.CurveRedEnd,
                                                clip.WheelIntensity, clip.WheelShadowsR, clip.WheelShadowsG, clip.WheelShadowsB, clip.WheelShadowsLuma, clip.WheelMidR, clip.WheelMidG, clip.WheelMidB, clip.WheelMidLuma, clip.WheelTintR, clip.WheelTintG, clip.WheelTintB, clip.WheelTintLuma, clip.WheelOffsetR, clip.WheelOffsetG, clip.WheelOffsetB, clip.WheelOffsetLuma,
                                                clip.Temp, clip.Tint, clip.Exposure, clip.Contrast, clip.Saturation, clip.Vibrance, clip.Highlights, clip.Shadows, clip.Whites, clip.Blacks, clip.Brilliance, clip.Clarity, clip.Sharpen, clip.Fade,
                                                ovrLutPath);
                                            if (System.IO.File.Exists(ovrLutPath))
                                            {
                                                // The LUT path is rewritten for FFmpeg's filter
                                                // syntax. Backslashes become slashes and each colon
                                                // is escaped, so C:\Temp\x.cube becomes
                                                // C\:/Temp/x.cube.
                                                string ovrLutFfmpeg = ovrLutPath.Replace("\\", "/").Replace(":", "\\:");
                                                string lutLabel = $"ovr_lut_{i}";
                                                filterParts.Add($"{labelAfterOvrLut}lut3d='{ovrLutFfmpeg}'[{lutLabel}]");
                                                labelAfterOvrLut = $"[{lutLabel}]";
                                            }
                                        }
                                        catch { }
                                    }

                                    // Text clips skip BuildClipFilters, keeping their full-frame
                                    // PNG or rendered video untouched.
                                    if (!clip.Track.StartsWith("T"))
                                    {
                                        // When BuildClipFilters returns a non-empty filter string,
                                        // it is added as its own step and the chain label moves on
                                        // to ovr_filt_i.
                                        string ovrGradeFilters = BuildClipFilters(clip, selectedWidth, selectedHeight, 0, true, false);
                                        if (!string.IsNullOrEmpty(ovrGradeFilters))
                                        {
                                            string gradeLabel = $"ovr_filt_{i}";
                                            filterParts.Add($"{labelAfterOvrLut}{ovrGradeFilters}[{gradeLabel}]");
                                            labelAfterOvrLut = $"[{gradeLabel}]";
                                        }
                                    }

                                    // 5. Shift frames so that Frame 0 occurs at global offset startStr (Timeline Alignment)
                                    string timedOvrLabel = $"ovr_timed_{i}";
                                    // Rebasing the timestamps to start at startStr, divided by the
                                    // timebase TB, places this overlay's first frame at its
                                    // timeline offset. For example, a clip at 3.5 s has its first
                                    // frame at t = 3.5.
                                    filterParts.Add($"{labelAfterOvrLut}setpts=PTS-STARTPTS+{startStr}/TB[{timedOvrLabel}]");

                                    string vCurrentInput = $"[{timedOvrLabel}]";
                                    string oLabel = $"v_ovr_{i}";

                                    // By default the overlay is centred. Text is pinned to the
                                    // top-left because its frame is already output-sized.
                                    string posX = "(W-w)/2";
                                    string posY = "(H-h)/2";
                                    if (clip.Track.StartsWith("T"))
                                    {
                                        posX = "0";
                                        posY = "0";
                                    }
                                    else
                                    {
                                        double px = clip.TextPositionX;
                                        double py = clip.TextPositionY;
                                        // The position is built as FFmpeg expressions that
                                        // evaluate keyframes against time since the clip started.
                                        // Offsets are scaled by W/800 on both axes, so an offset
                                        // of 100 at 1920 wide moves the overlay 240 px.
                                        string dynX = BuildFFmpegKeyframeExpression(clip.Keyframes, "PositionX", px, 1.0, tOvrExpr, "TextPositionX");
                                        string dynY = BuildFFmpegKeyframeExpression(clip.Keyframes, "PositionY", py, 1.0, tOvrExpr, "TextPositionY");
                                        posX = $"((W-w)/2 + ({dynX}) * W / 800)";
                                        posY = $"((H-h)/2 + ({dynY}) * W / 800)";
                                    }

                                    // Overlay Transitions
                                    if (!clip.Track.StartsWith("T"))
                                    {
                                        // The in-transition alters only position here, and only
                                        // for transition specs that move position. Other
                                        // transition kinds add nothing in this composite step.
                                        if (TransitionEngine.IsActive(clip.TransitionInType, clip.TransitionInDuration))
                                        {
                                            var spec = TransitionEngine.Resolve(clip.TransitionInType);
                                            if (spec.MovesPosition)
                                            {
                                                string dStr = clip.TransitionInDuration.ToString(CultureInfo.InvariantCulture);
                                                // The in-transition ratio climbs from 0 to 1 over
                                                // the transition duration, clamped outside it. prog
                                                // = 1 - eased runs from 1 to 0, so the overlay
                                                // starts a full travel away and settles at rest. For
                                                // example, DirX -1 with travel 1 starts one frame
                                                // width to the left.
                                                string tRatio = $"max(0, min(1.0, (t - {startStr})/{dStr}))";
                                                string eased = TransitionEasing.ToFFmpeg(spec.Easing, tRatio);
                                                string prog = "(1.0 - " + eased + ")";
                                                // A travel of 0.001 or less is replaced by 1.0,
                                                // meaning one full frame width or height.
                                                double travel = spec.Travel <= 0.001 ? 1.0 : spec.Travel;
                                                if (spec.DirX != 0.0)
                                                {
                                                    string dxStr = spec.DirX.ToString(CultureInfo.InvariantCulture);
                                                    posX = $"({posX} + ({dxStr}) * {prog} * W * {travel.ToString(CultureInfo.InvariantCulture)})";
                                                }
                                                if (spec.DirY != 0.0)
                                                {
                                                    string dyStr = spec.DirY.ToString(CultureInfo.InvariantCulture);
                                                    posY = $"({posY} + ({dyStr}) * {prog} * H * {travel.ToString(CultureInfo.InvariantCulture)})";
                                                }
                                            }
                                        }

                                        // The out-transition starts its duration before the
                                        // overlay's end. With the end at 10 s and a 1 s
                                        // transition, it runs from 9 s to 10 s. eased grows from 0
                                        // to 1 and is subtracted, so the overlay leaves in the
                                        // direction opposite to DirX and DirY.
                                        if (TransitionEngine.IsActive(clip.TransitionOutType, clip.TransitionOutDuration))
                                        {
                                            var spec2 = TransitionEngine.Resolve(clip.TransitionOutType);
                                            if (spec2.MovesPosition)
                                            {
                                                string dStr = clip.TransitionOutDuration.ToString(CultureInfo.InvariantCulture);
                                                string startOut = (endOvr - clip.TransitionOutDuration).ToString(CultureInfo.InvariantCulture);
                                                string tRatio = $"max(0, min(1.0, (t - {startOut})/{dStr}))";
                                                string eased = TransitionEasing.ToFFmpeg(spec2.Easing, tRatio);
                                                double travel = spec2.Travel <= 0.001 ? 1.0 : spec2.Travel;
                                                if (spec2.DirX != 0.0)
                                                {
                                                    string dxStr = spec2.DirX.ToString(CultureInfo.InvariantCulture);
                                                    posX = $"({posX} - ({dxStr}) * {eased} * W * {travel.ToString(CultureInfo.InvariantCulture)})";
                                                }
                                                if (spec2.DirY != 0.0)
                                                {
                                                    string dyStr = spec2.DirY.ToString(CultureInfo.InvariantCulture);
                                                    posY = $"({posY} - ({dyStr}) * {eased} * H * {travel.ToString(CultureInfo.InvariantCulture)})";
                                                }
                                            }
                                        }
                                        // enable limits drawing to the clip's time window.
                                        // eof_action=pass lets the composite below show through
                                        // once this overlay's input has ended. format=yuv420
                                        // blends in the base's own YUV, so frames outside the
                                        // window keep their colours.
                                        filterParts.Add($"{vCurrent}{vCurrentInput}overlay={posX}:{posY}:enable='between(t,{startStr},{endStr})':eof_action=pass:format=yuv420[{oLabel}]");
                                        // From here on, the next overlay or the final map reads
                                        // this composite.
                                        vCurrent = $"[{oLabel}]";
                                    }
                                    else
                                    {
                                        // Text overlays use the same timed overlay but with no
                                        // position transitions, because their animation is already
                                        // in the rendered text video or PNG.
                                        filterParts.Add($"{vCurrent}{vCurrentInput}overlay={posX}:{posY}:enable='between(t,{startStr},{endStr})':eof_action=pass:format=yuv420[{oLabel}]");
                                        vCurrent = $"[{oLabel}]";
                                    }

                                    // overlayStep counts overlays added to the graph. It decides
                                    // whether the final video map uses the composite label or the
                                    // raw base stream.
                                    overlayStep++;
                                }

                                // Audio overlay filters
                                int audioStartIdx = inputFileIdx;
                                for (int i = 0; i < audioClips.Count; i++)
                                {
                                    var clip = audioClips[i];
                                    int audioInputIndex = audioStartIdx + i;
                                    // An overlay video that has audio is opened a second time here
                                    // as its own audio input, with the same seek and the same
                                    // speed-scaled length as its video.
                                    args += $" -ss {clip.SourceStartSeconds.ToString(CultureInfo.InvariantCulture)} -t {(clip.DurationSeconds * (clip.Speed > 0 ? clip.Speed : 1.0)).ToString(CultureInfo.InvariantCulture)} -i \"{clip.FilePath}\"";
                                    
                                    string aLabel = $"aud_delay_{i}";
                                    // Clip starts become milliseconds for adelay, applied to both
                                    // stereo channels. For example, a start of 2.25 s becomes
                                    // adelay=2250|2250. Offsets of 0.1 ms or less add no delay.
                                    double offsetMs = Math.Max(0, clip.StartSeconds - exportLeft) * 1000;
                                    string delayStr = offsetMs > 0.1 ? $",adelay={(int)offsetMs}|{(int)offsetMs}" : "";
                                    string audioGrading = BuildAudioClipFilters(clip, audioSnapshot, isPrimarySegment: false);
                                    string gradingStr = string.IsNullOrEmpty(audioGrading) ? "" : "," + audioGrading;
                                    string speedStr = BuildAtempoChain(clip.Speed);
                                    string speedFilterStr = string.IsNullOrEmpty(speedStr) ? "" : "," + speedStr;
                                    
                                    // The filter order is aformat to 48 kHz stereo, then the
                                    // atempo speed chain, then grading, then delay. Because the
                                    // delay comes last, the timeline offset is not affected by the
                                    // speed change.
                                    audioMixParts.Add($"[{audioInputIndex}:a]aformat=sample_rates=48000:channel_layouts=stereo{speedFilterStr}{gradingStr}{delayStr}[{aLabel}]");
                                    aMixed.Add($"[{aLabel}]");
                                }

                                // Without overlays the base video stream is mapped directly,
                                // because no composite label exists.
                                string mapV = overlayStep > 0 ? $"-map \"{vCurrent}\"" : "-map 0:v";
                                // This is the audio map used when no audio filters are built: base
                                // audio when base clips exist, otherwise no audio track.
                                string mapA = baseClips.Count > 0 ? "-map 0:a" : "-an";

                                // Optimized MP4 encoding settings for high quality and sharp overlays
                                string videoProfile = W >= 3840 || H >= 2160 ? "-profile:v high -level 5.1" : "-profile:v high -level 4.2";
                                string encodingTune = "-tune film";
                                string advanced_x264 = "-x264-params bframes=4:b-adapt=2:ref=5:me=umh:subme=8:rc-lookahead=60:qcomp=0.75:aq-mode=3:aq-strength=1.1";
                                // The final encode is always libx264 yuv420p with BT.709 tags in
                                // TV range plus 48 kHz stereo AAC at the chosen bitrate.
                                // +faststart moves the MP4 index to the front of the file.
                                string optSettings = $"-c:v libx264 -crf {selectedCrf} -preset {selectedPreset} {videoProfile} {encodingTune} {advanced_x264} -sws_flags lanczos+accurate_rnd+full_chroma_int+full_chroma_inp -pix_fmt yuv420p -colorspace bt709 -color_primaries bt709 -color_trc bt709 -color_range tv -movflags +faststart -c:a aac -b:a {selectedAudioBitrate}k -ar 48000 -ac 2";

                                if (audioMixParts.Count > 0)
                                {
                                    string finalAname = "aout";
                                    // Several audio sources are mixed with normalize=0, so each
                                    // input keeps its level instead of being divided by the input
                                    // count. The result is trimmed to the timeline length and
                                    // peak-limited at 0.99.
                                    if (aMixed.Count > 1)
                                    {
                                        audioMixParts.Add($"{string.Join("", aMixed)}amix=inputs={aMixed.Count}:duration=longest:dropout_transition=0:normalize=0,atrim=duration={tDur},alimiter=limit=0.99[{finalAname}]");
                                        mapA = $"-map \"[{finalAname}]\"";
                                    }
                                    else if (aMixed.Count == 1)
                                    {
                                        // Only one audio stream
                                        audioMixParts.Add($"{aMixed[0]}aformat=sample_rates=48000:channel_layouts=stereo,atrim=duration={tDur}[{finalAname}]");
                                        // A single source, such as base audio alone or one clip
                                        // without base, is reformatted and trimmed to the timeline
                                        // length without a mix.
                                        mapA = $"-map \"[{finalAname}]\"";
                                    }
                                    else
                                    {
                                        mapA = "-an";
                                    }
                                }

                                // Video steps come before audio steps, joined with ';' into one
                                // filter_complex graph.
                                string filterComplexStr = string.Join(";", filterParts.Concat(audioMixParts));
                                string finalArgs = args;
                                if (!string.IsNullOrEmpty(filterComplexStr))
                                {
                                    finalArgs += $" -filter_complex \"{filterComplexStr}\"";
                                }

                                // -t caps the output at the timeline length, and -y overwrites an
                                // existing file at the chosen path.
                                finalArgs += $" {mapV} {mapA} {optSettings} -t {totalTimelineDuration.ToString(CultureInfo.InvariantCulture)} \"{outputPath}\" -y";

                                // Only stderr is redirected, because that is where FFmpeg writes
                                // its log. That log is the text attached to a failure.
                                var startInfo = new ProcessStartInfo
                                {
                                    FileName = ffmpegPath,
                                    Arguments = finalArgs,
                                    CreateNoWindow = true,
                                    UseShellExecute = false,
                                    RedirectStandardError = true
                                };

                                string err = "";
                                using (var process = Process.Start(startInfo))
                                {
                                    if (process != null)
                                    {
                                        // Stderr is read to the end before waiting for exit, so a
                                        // full pipe cannot stall FFmpeg while this code waits.
                                        err = await process.StandardError.ReadToEndAsync();
                                        await process.WaitForExitAsync();
                                        // A non-zero exit code becomes an exception carrying the
                                        // FFmpeg log, and the outer catch shows it.
                                        if (process.ExitCode != 0)
                                            throw new InvalidOperationException("FFmpeg multitrack mix failed: " + err);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // 4. Clean temp
                            try
                            {
                                // This cleanup runs after success or failure. Every delete error
                                // is swallowed, so the export's own outcome or exception is what
                                // reaches the user.
                                if (Directory.Exists(tempDir))
                                {
                                    foreach (string f in Directory.GetFiles(tempDir))
                                    {
                                        try { File.Delete(f); } catch { }
                                    }
                                    Directory.Delete(tempDir, true);
                                }
                            }
                            catch { }
                        }

                        // Final stage commit to UI thread
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // This callback runs on the UI thread once the background work has
                            // finished without an exception, and it first stops the elapsed clock.
                            elapsedTimer.Stop();
                            var result = FFmpegHelper.FFmpegResult.CreateSuccess(); // Always success if no exception thrown
                            if (result.Success)
                            {
                                // The reported length is activeDuration, taken before the dialogs,
                                // not the totalTimelineDuration used for encoding.
                                PropertiesPanel?.SetStatusMessage($"Export completed! Saved {activeDuration:F1}s video to {System.IO.Path.GetFileName(outputPath)}");
                                ExportOverlayFileName.Text = System.IO.Path.GetFileName(outputPath);
                                ExportOverlayStatus.Text = "Completed";
                                ExportOverlayPercent.Text = "100%";
                                ExportOverlayElapsed.Text = $"Duration: {activeDuration:F1}s • Start: {exportLeft:F2}s";
                                if (ExportProgressFill != null)
                                {
                                    // The fill is stretched to the width of its parent element, or
                                    // to 400 when the parent is not a FrameworkElement.
                                    ExportProgressFill.Width = (ExportProgressFill.Parent as FrameworkElement)?.ActualWidth ?? 400; // Full width
                                }
                                // Auto hide after 3 seconds
                                ExportOverlay.Visibility = Visibility.Visible;
                                // The completion state stays visible for 3 seconds. The timer
                                // stops itself on its first tick, so the overlay is hidden only
                                // once.
                                var closeTimer = new System.Windows.Threading.DispatcherTimer
                                {
                                    Interval = TimeSpan.FromSeconds(3)
                                };
                                closeTimer.Tick += (os, oe) =>
                                {
                                    closeTimer.Stop();
                                    HideExportOverlay();
                                };
                                closeTimer.Start();
                            }
                            else
                            {
                                HideExportOverlay();
                                PropertiesPanel?.SetStatusMessage("Export failed: " + result.Details);
                                PXMessageBox.Show("Export failed:\n" + result.Details, "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the background work is reported on the UI thread. The
                        // clock is stopped, the overlay is hidden and the message is shown in both
                        // the status bar and a dialog.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            elapsedTimer.Stop();
                            HideExportOverlay();
                            PropertiesPanel?.SetStatusMessage("Export error: " + ex.Message);
                            PXMessageBox.Show("An unexpected error occurred during export:\n" + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }));
                    }
                });
            }
        }
    }
}
