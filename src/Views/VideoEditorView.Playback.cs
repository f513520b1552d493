/*
 * Turns a timeline into intermediate export files and drives the live preview while the playhead
 * moves. RenderTimelineExportSegmentsAsync first bakes each clip's grading into a LUT file, then
 * walks the clips in order and emits black gaps, clip segments and transitions in the order they
 * must be joined. RenderAnimatedTextClipToVideoAsync pipes rendered text frames into ffmpeg to
 * build a transparent clip. For playback, PreviewArea_PlaybackStateChanged starts or stops the
 * timer, the tick advances the playhead by wall-clock time, and Timeline_PlayheadMoved updates
 * each track's preview, the text overlay and a pool of MediaPlayers for audio. These methods share
 * _lastPlaybackTickTime, _isTimelinePlaybackMode, the clip caches and the per-key audio
 * dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PeltaTix.Controls;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Thin wrappers over SupportedVideoFormats; the export code uses them to choose between
        /// the audio, video, image and plain-colour render paths.
        /// </summary>
        private static bool IsVideoFile(string filePath) => SupportedVideoFormats.IsVideoFile(filePath);
        private static bool IsImageFile(string filePath) => SupportedVideoFormats.IsImageFile(filePath);
        private static bool IsAudioFile(string filePath) => SupportedVideoFormats.IsAudioFile(filePath);

        /// <summary>
        /// Returns the path of the finished .mov, or null when no ffmpeg path is found, the process
        /// cannot start or the output file is absent after ffmpeg exits. The file name carries the
        /// zero-padded index, so index 7 gives text_anim_007.mov in tempDir.
        /// </summary>
        private async Task<string?> RenderAnimatedTextClipToVideoAsync(
            TimelineClip clip,
            int width,
            int height,
            string tempDir,
            int index,
            int targetFps = 30)
        {
            var ffmpegPath = FFmpegHelper.GetFFmpegPath();
            if (ffmpegPath == null) return null;

            var outMovPath = Path.Combine(tempDir, $"text_anim_{index:D3}.mov");
            // The frame rate is held to 24..60, so a requested 30 stays 30 and 120 becomes 60.
            int fps = Math.Clamp(targetFps, 24, 60);
            // A zero or negative clip duration is raised to 0.1 s, so ffmpeg always receives at
            // least some frames.
            double duration = Math.Max(0.1, clip.DurationSeconds);
            int totalFrames = (int)Math.Max(1, Math.Round(duration * fps));

            // 1. re-calculer le texte final applique sur le clip (case)
            string fullText = clip.Name ?? "";
            // "TT" gives upper case and "tt" lower case; "Tt" lowers first so title casing is not
            // blocked by existing capitals ("hELLO wORLD" becomes "Hello World"). Any other value
            // leaves the text as typed.
            if (clip.TextCase == "TT") fullText = fullText.ToUpper();
            else if (clip.TextCase == "tt") fullText = fullText.ToLower();
            else if (clip.TextCase == "Tt") fullText = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(fullText.ToLower());

            // 2. segmentation grapheme correcte : un caractere affiche peut regrouper plusieurs
            // points de code (emoji ZWJ comme famille, drapeaux, modificateurs teint de peau).
            // Decouper par char casserait ces emoji en caracteres separes.
            List<string> elements = new List<string>();
            // Each element is one displayed grapheme, so the list can be shorter than
            // fullText.Length when emoji or combining marks are present.
            var textElementEnumerator = System.Globalization.StringInfo.GetTextElementEnumerator(fullText);
            while (textElementEnumerator.MoveNext())
            {
                elements.Add(textElementEnumerator.GetTextElement());
            }
            // Text sizes are scaled against an 800 px reference width, so a 1920 px export gives
            // 2.4.
            double scaleFactor = width / 800.0;

            // WPF's Pbgra32 frames carry premultiplied alpha, so unpremultiply turns them into the
            // straight alpha that PNG stores.
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-hide_banner -y -f rawvideo -pix_fmt bgra -s {width}x{height} -r {fps} -i - -vf unpremultiply=inplace=1 -c:v png -pix_fmt rgba \"{outMovPath}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };

            // The process is disposed when the method returns; a null from Process.Start ends the
            // render with no output.
            using var proc = Process.Start(startInfo);
            if (proc == null) return null;
            // stderr is drained in the background so ffmpeg's progress lines cannot fill the pipe
            // and stall it while frames are still being written.
            _ = proc.StandardError.ReadToEndAsync();

            // Frames are written as raw bytes to the underlying stream, bypassing the text
            // writer's encoding.
            var inStream = proc.StandardInput.BaseStream;

            // Preallocate pixel buffer
            var pixelBuffer = new byte[width * height * 4];
            // One BGRA pixel takes 4 bytes, so a 1920 px row is 7680 bytes and the buffer above
            // holds exactly one frame.
            int stride = width * 4;

            // Render the frames on the UI thread with the full text renderer (styles, transitions,
            // typewriter, loop animations and keyframes), written straight into ffmpeg's stdin.
            await Dispatcher.InvokeAsync(() => GenerateTextDynamicFrames(clip, scaleFactor, fullText, elements, width, height, duration, fps, pixelBuffer, stride, inStream));

            // Closing stdin tells ffmpeg the input has ended so it can finish the file and exit.
            // Errors here are swallowed; whether the render worked is decided only by the file
            // check below.
            try
            {
                inStream.Flush();
                proc.StandardInput.Close();
                await proc.WaitForExitAsync();
            }
            catch { }

            // A missing file means ffmpeg failed, and the caller gets null.
            return File.Exists(outMovPath) ? outMovPath : null;
        }

        /// <summary>
        /// Returns the intermediate files in the order they must be joined: for each usable clip an
        /// optional black gap, the clip's segment, then its transition into the next clip, and
        /// finally a black tail up to timelineDuration. Any failed gap, clip or tail render throws
        /// InvalidOperationException with the helper's details. Progress goes from 0 to 100, with
        /// each clip owning an equal share.
        /// </summary>
        private async Task<List<string>> RenderTimelineExportSegmentsAsync(
            List<TimelineClip> exportClips,
            string tempDir,
            double timelineDuration,
            int? selectedWidth,
            int? selectedHeight,
            IProgress<double>? progress,
            int targetFps = 60,
            int intermediateCrf = 6,
            int audioBitrate = 320,
            ITimelineAudioContext? audioContext = null)
        {
            var segmentFiles = new List<string>();
            // Timeline end of the last rendered clip; gaps and the final tail are measured from
            // it.
            double lastEnd = 0.0;
            // Durations and fade-outs shortened for transitions below are changed on the items of
            // this cloned list.
            var clonedClips = exportClips.Select(c => c.Clone()).ToList();
            // Seconds before clip i that the transition rendered from clip i-1 already fills.
            double[] consumedOverlap = new double[clonedClips.Count];

            // Colour grading baked into one LUT file per clip, generated before the clips render
            // so a transition can grade both of its sides.
            var lutPaths = new string?[clonedClips.Count];
            // All LUTs are built before any clip renders, because a transition at index i needs
            // the LUT of clip i + 1 as well as its own.
            for (int index = 0; index < clonedClips.Count; index++)
            {
                var clip = clonedClips[index];
                string? lutPath = null;
                try
                {
                    // A LUT is made only when some grading value is off neutral: wheel values must
                    // differ from 0 by more than 0.0001, the others by more than 0.01, and
                    // saturation is neutral at 100 rather than 0.
                    if (clip.HslEnabled || clip.CurvesAllEnabled
                        || Math.Abs(clip.WheelIntensity) > 0.0001 || Math.Abs(clip.WheelShadowsR) > 0.0001
                        || Math.Abs(clip.WheelMidR) > 0.0001 || Math.Abs(clip.WheelTintR) > 0.0001
                        || Math.Abs(clip.Temp) > 0.01 || Math.Abs(clip.Tint) > 0.01 || Math.Abs(clip.Exposure) > 0.01
                        || Math.Abs(clip.Contrast) > 0.01 || Math.Abs(clip.Saturation - 100.0) > 0.01 || Math.Abs(clip.Vibrance) > 0.01
                        || Math.Abs(clip.Sharpness) > 0.01 || Math.Abs(clip.Vignette) > 0.01 || Math.Abs(clip.Highlights) > 0.01
                        || Math.Abs(clip.Shadows) > 0.01 || Math.Abs(clip.Whites) > 0.01 || Math.Abs(clip.Blacks) > 0.01
                        || Math.Abs(clip.Brilliance) > 0.01 || Math.Abs(clip.Sharpen) > 0.01 || Math.Abs(clip.Clarity) > 0.01
                        || Math.Abs(clip.Particles) > 0.01 || Math.Abs(clip.Fade) > 0.01)
                    {
                        lutPath = Path.Combine(tempDir, $"lut_{index:D3}.cube");
                        // Eight HSL colour bands per array, in the order the clip's numbered
                        // properties give them.
                        double[] hslHues = { clip.HslHue0, clip.HslHue1, clip.HslHue2, clip.HslHue3, clip.HslHue4, clip.HslHue5, clip.HslHue6, clip.HslHue7 };
                        double[] hslSats = { clip.HslSat0, clip.HslSat1, clip.HslSat2, clip.HslSat3, clip.HslSat4, clip.HslSat5, clip.HslSat6, clip.HslSat7 };
                        double[] hslBrights = { clip.HslBright0, clip.HslBright1, clip.HslBright2, clip.HslBright3, clip.HslBright4, clip.HslBright5, clip.HslBright6, clip.HslBright7 };
                        FFmpegHelper.GenerateLutFile(hslHues, hslSats, hslBrights,
                            clip.CurvesAllEnabled, clip.CurvesLumaEnabled, clip.CurvesRedEnabled,
                            clip.CurveLumaStart, clip.CurveLumaEnd, clip.CurveRedStart, clip.CurveRedEnd,
                            clip.WheelIntensity,
                            clip.WheelShadowsR, clip.WheelShadowsG, clip.WheelShadowsB, clip.WheelShadowsLuma,
                            clip.WheelMidR, clip.WheelMidG, clip.WheelMidB, clip.WheelMidLuma,
                            clip.WheelTintR, clip.WheelTintG, clip.WheelTintB, clip.WheelTintLuma,
                            clip.WheelOffsetR, clip.WheelOffsetG, clip.WheelOffsetB, clip.WheelOffsetLuma,
                            clip.Temp, clip.Tint, clip.Exposure, clip.Contrast, clip.Saturation, clip.Vibrance,
                            clip.Highlights, clip.Shadows, clip.Whites, clip.Blacks, clip.Brilliance, clip.Clarity,
                            clip.Sharpen, clip.Fade, lutPath);
                    }
                }
                catch
                {
                    // A failed LUT build leaves that clip ungraded instead of stopping the export.
                    lutPath = null;
                }
                lutPaths[index] = lutPath;
            }

            for (int index = 0; index < clonedClips.Count; index++)
            {
                var clip = clonedClips[index];
                // Progress callbacks run later on the UI thread, so they read this copy rather
                // than the loop variable, which has moved on by then.
                int clipIndex = index;
                // A skipped clip produces no file and leaves lastEnd unchanged, so its time
                // becomes part of the next gap or the tail.
                if (!clip.IsEnabled || string.IsNullOrWhiteSpace(clip.FilePath) || clip.DurationSeconds <= 0) continue;

                // Black gap before the clip
                double gap = clip.StartSeconds - lastEnd;
                // Gaps of 10 ms or less are ignored. A clip whose lead-in is already covered by
                // the previous transition gets no gap. Example: previous clip ends at 4.0 s and
                // this one starts at 5.5 s, so a 1.5 s black segment is rendered.
                if (gap > 0.01 && consumedOverlap[index] <= 0.0001)
                {
                    string gapPath = Path.Combine(tempDir, $"gap_{index:D3}.mp4");
                    // The clip's local percent maps into its share of the total: clip 2 of 4 at 50
                    // % reports (2 + 0.5) / 4 × 100 = 62.5. Missing export sizes default to
                    // 1920×1080.
                    var gapResult = await FFmpegHelper.RenderColorSegmentAsync(gapPath, gap, "black", null, 0.0,
                        selectedWidth ?? 1920, selectedHeight ?? 1080, null, null,
                        new Progress<double>(pct => progress?.Report((clipIndex + pct / 100.0) / Math.Max(1, exportClips.Count) * 100.0)),
                        intermediateCrf, "fast", targetFps, audioBitrate, null, 1.0);
                    if (!gapResult.Success)
                        throw new InvalidOperationException(gapResult.Details);
                    segmentFiles.Add(gapPath);
                }

                string segmentPath = Path.Combine(tempDir, $"segment_{index:D3}.mp4");
                var clipProgress = new Progress<double>(pct => progress?.Report((clipIndex + pct / 100.0) / Math.Max(1, exportClips.Count) * 100.0));
                FFmpegHelper.FFmpegResult? result = null;
                string inputPath = clip.FilePath;
                bool isFreeze = clip.IsFreezeFrame;
                // A freeze frame is rendered from a PNG grabbed at FreezeFrameTime; if the grab
                // fails, inputPath stays the clip's own file.
                if (isFreeze)
                {
                    string freezePath = Path.Combine(tempDir, $"freeze_{index:D3}.png");
                    if (await FFmpegHelper.GenerateThumbnailAtTimeAsync(inputPath, freezePath, clip.FreezeFrameTime, selectedWidth ?? 1920) != null && File.Exists(freezePath))
                    {
                        inputPath = freezePath;
                    }
                }

                // Transition towards the next adjacent clip
                string? pendingTransitionPath = null;
                // Transitions are only built towards the following clip in list order, and never
                // out of a freeze frame.
                if (index + 1 < clonedClips.Count && !isFreeze)
                {
                    var next = clonedClips[index + 1];
                    bool nextHasTransitionIn = !string.IsNullOrWhiteSpace(next.TransitionInType) && next.TransitionInType != "None";
                    // The next clip's transition-in, when set to something other than "None",
                    // takes priority over this clip's transition-out type and duration.
                    string transitionType = nextHasTransitionIn ? next.TransitionInType : clip.TransitionOutType;
                    double transitionDuration = nextHasTransitionIn ? next.TransitionInDuration : clip.TransitionOutDuration;
                    // Clips count as adjacent when the next one starts within 50 ms of this clip's
                    // end.
                    bool isAdjacent = Math.Abs(next.StartSeconds - (clip.StartSeconds + clip.DurationSeconds)) < 0.05;
                    bool nextUsable = next.IsEnabled && !next.IsFreezeFrame && !string.IsNullOrWhiteSpace(next.FilePath) && next.DurationSeconds > 0.05;

                    if (nextUsable && isAdjacent && !string.IsNullOrWhiteSpace(transitionType) && transitionType != "None" && transitionDuration > 0.01
                        && (IsVideoFile(clip.FilePath) || IsImageFile(clip.FilePath))
                        && (IsVideoFile(next.FilePath) || IsImageFile(next.FilePath)))
                    {
                        // The overlap is capped at 90 % of the shorter clip: a 2 s transition
                        // between clips of 3 s and 1 s uses min(2, 0.9) = 0.9 s, and anything at
                        // 0.05 s or less is dropped.
                        double transitionOverlap = Math.Min(transitionDuration, Math.Min(clip.DurationSeconds, next.DurationSeconds) * 0.9);
                        if (transitionOverlap > 0.05)
                        {
                            string transitionPath = Path.Combine(tempDir, $"transition_{index:D3}.mp4");
                            double clipSpeed = clip.Speed > 0 ? clip.Speed : 1.0;
                            // The outgoing side starts where the shortened clip would end in
                            // source time. With source start 10, duration 5, overlap 1 and speed 2
                            // it reads from 10 + 4 × 2 = 18.
                            double outSourceStart = clip.SourceStartSeconds + (clip.DurationSeconds - transitionOverlap) * clipSpeed;
                            string clipFilters = BuildClipFilters(clip, selectedWidth, selectedHeight, 0.0, false, true);
                            string nextFilters = BuildClipFilters(next, selectedWidth, selectedHeight, 0.0, false, true);
                            var transitionResult = await FFmpegHelper.RenderTransitionSegmentAsync(clip.FilePath, next.FilePath, outSourceStart, next.SourceStartSeconds,
                                transitionOverlap, transitionPath, selectedWidth, selectedHeight, lutPaths[index], transitionType, clipProgress,
                                intermediateCrf, "fast", targetFps, audioBitrate, clipFilters, nextFilters, lutPaths[index + 1]);
                            if (transitionResult.Success && File.Exists(transitionPath))
                            {
                                pendingTransitionPath = transitionPath;
                                // The transition takes this clip's last overlap seconds, and the
                                // next clip still renders whole from its own start, so the export
                                // keeps the timeline's length and clip positions. This clip is
                                // shortened and the next one marked as consumed only when the
                                // transition file exists. Otherwise both clips render in full,
                                // back to back.
                                consumedOverlap[index + 1] = transitionOverlap;
                                clip.DurationSeconds -= transitionOverlap;
                                // The fade-out is cut so it never runs longer than the clip's new,
                                // shorter duration.
                                clip.FadeOutDuration = Math.Min(clip.FadeOutDuration, clip.DurationSeconds);
                            }
                        }
                    }
                }

                // Filters are built from the clip as it stands after the transition step, so a
                // shortened duration is what they see.
                string videoFilters = BuildClipFilters(clip, selectedWidth, selectedHeight, 0.0, false, true);
                string audioFilters = BuildAudioClipFilters(clip, audioContext, true);
                double speedFactor = clip.Speed > 0 ? clip.Speed : 1.0;

                string? lutPath = lutPaths[index];

                // Audio clips render a black picture carrying the sound. Both the possibly
                // replaced input path and the original file are tested.
                if (IsAudioFile(inputPath) || IsAudioFile(clip.FilePath))
                {
                    result = await FFmpegHelper.RenderColorSegmentAsync(segmentPath, clip.DurationSeconds, "black", inputPath, clip.SourceStartSeconds,
                        selectedWidth ?? 1920, selectedHeight ?? 1080, lutPath, videoFilters, clipProgress,
                        intermediateCrf, "fast", targetFps, audioBitrate, audioFilters, speedFactor);
                }
                else if (IsVideoFile(clip.FilePath) || IsImageFile(clip.FilePath))
                {
                    // A video freeze frame falls to the image branch, which renders the PNG
                    // grabbed earlier.
                    if (IsVideoFile(clip.FilePath) && !isFreeze)
                    {
                        result = await FFmpegHelper.RenderVideoSegmentAsync(inputPath, segmentPath, clip.SourceStartSeconds, clip.DurationSeconds, null, 0.0,
                            selectedWidth, selectedHeight, lutPath, videoFilters, speedFactor, clipProgress, audioFilters,
                            intermediateCrf, "fast", targetFps, audioBitrate);
                    }
                    else
                    {
                        result = await FFmpegHelper.RenderImageSegmentAsync(inputPath, segmentPath, clip.DurationSeconds, null, 0.0,
                            selectedWidth, selectedHeight, lutPath, videoFilters, speedFactor, clipProgress, audioFilters,
                            intermediateCrf, "fast", targetFps, audioBitrate);
                    }
                }
                else
                {
                    // Files of no recognised kind become a black segment with the LUT and filters
                    // applied, using fixed CRF 14, 60 fps and 320 kbps instead of the method's
                    // parameters.
                    result = await FFmpegHelper.RenderColorSegmentAsync(segmentPath, clip.DurationSeconds, "black", null, 0.0,
                        selectedWidth ?? 1920, selectedHeight ?? 1080, lutPath, videoFilters, clipProgress,
                        14, "fast", 60, 320, null, 1.0);
                }

                // A failed render stops the export. A successful render whose file is missing is
                // left out of the list without an error.
                if (result != null && !result.Success)
                    throw new InvalidOperationException(result.Details);
                if (result != null && result.Success && File.Exists(segmentPath))
                    segmentFiles.Add(segmentPath);
                // The transition is added after this clip's segment, giving the order clip,
                // transition, next clip.
                if (pendingTransitionPath != null)
                    segmentFiles.Add(pendingTransitionPath);

                // The shortened duration is used here. Example: a 0–5 s clip with a 1 s overlap
                // leaves lastEnd at 4, and the next clip at 5 s sees a 1 s gap. consumedOverlap
                // stops that gap being rendered, because the transition file already fills that
                // second.
                lastEnd = clip.StartSeconds + clip.DurationSeconds;
            }

            // Black tail up to the end of the timeline
            double tail = Math.Max(0, timelineDuration - lastEnd);
            // Example: a 30 s timeline whose last clip ends at 27 s gets a 3 s black tail. Any
            // progress from it reports 100.
            if (tail > 0.01)
            {
                string tailPath = Path.Combine(tempDir, "tail.mp4");
                var tailResult = await FFmpegHelper.RenderColorSegmentAsync(tailPath, tail, "black", null, 0.0,
                    selectedWidth ?? 1920, selectedHeight ?? 1080, null, null,
                    new Progress<double>(_ => progress?.Report(100.0)),
                    14, "fast", 60, 320, null, 1.0);
                if (!tailResult.Success)
                    throw new InvalidOperationException(tailResult.Details);
                segmentFiles.Add(tailPath);
            }

            // Empty when every clip was skipped and there is no tail.
            return segmentFiles;
        }

        /// <summary>
        /// Advances the playhead by real elapsed time since the last tick, capped at 0.1 s so a
        /// stalled UI thread cannot make it jump far. The step is scaled by the speed of
        /// _activePlaybackClip, so at speed 2 a 50 ms tick moves it 0.1 s.
        /// </summary>
        private void TimelinePlaybackTimer_Tick(object? sender, EventArgs e)
        {
            if (TimelineTool?.InnerTimelineControl == null) return;
            TimelineContainerControl timeline = TimelineTool.InnerTimelineControl;
            double elapsedReal = Math.Clamp((DateTime.Now - _lastPlaybackTickTime).TotalSeconds, 0, 0.1);
            _lastPlaybackTickTime = DateTime.Now;
            double speedMult = 1.0;
            if (_activePlaybackClip != null)
            {
                speedMult = _activePlaybackClip.Speed;
            }
            double nextPlayhead = timeline.PlayheadSeconds + (elapsedReal * speedMult);
            double maxDuration = GetTimelineMaxDuration();
            // An empty timeline has nothing to play, so playback is paused.
            if (maxDuration <= 0)
            {
                PreviewArea?.PausePlayback();
                return;
            }
            // At the end the playhead either wraps to 0 and every player is sought back to the
            // start when looping, or it stops exactly at maxDuration and playback pauses.
            if (nextPlayhead >= maxDuration)
            {
                if (PreviewArea != null && PreviewArea.IsLooping)
                {
                    nextPlayhead = 0;
                    if (PreviewArea.Player.Source != null)
                    {
                        PreviewArea.Player.Position = System.TimeSpan.Zero;
                    }
                    PreviewArea.SeekAllTrackPlayers(System.TimeSpan.Zero);
                }
                else
                {
                    nextPlayhead = maxDuration;
                    PreviewArea?.PausePlayback();
                }
            }
            // The playhead moves first and is then redrawn quickly, without a full timeline
            // redraw.
            timeline.SetPlayheadSeconds(nextPlayhead);
            timeline.FastRedrawPlayhead();
        }

        private void Timeline_PlayheadMoved(object sender, double playheadSeconds)
        {
            if (PreviewArea == null) return;

            // wasPlaying is true only on the first call after _isTimelinePlaybackMode was false.
            // The audio sync below uses it to force a seek.
            bool wasPlaying = !_isTimelinePlaybackMode;
            _isTimelinePlaybackMode = true;

            TimelineContainerControl? timeline = TimelineTool?.InnerTimelineControl;
            if (timeline == null) return;

            double maxDur = GetTimelineMaxDuration();
            PreviewArea.UpdateTimelineTimecode(playheadSeconds, maxDur);

            bool isPlaying = PreviewArea.IsPlaying;

            // The caches are rebuilt from scratch on every call. V1, V2, P1 and T1 are seeded with
            // null entries so those tracks are always visited and a track with no clip under the
            // playhead is cleared.
            _trackClipsCache.Clear();
            _trackClipsCache["V1"] = null!;
            _trackClipsCache["V2"] = null!;
            _trackClipsCache["P1"] = null!;
            _trackClipsCache["T1"] = null!;
            _audioClipsCache.Clear();
            _activeClipsAtPlayhead.Clear();

            GatherActiveClipsRecursive(timeline.ClipsList, playheadSeconds, timeline, _activeClipsAtPlayhead);

            for (int i = 0; i < _activeClipsAtPlayhead.Count; i++)
            {
                var c = _activeClipsAtPlayhead[i];
                // Keyframed properties are set to their values at the playhead before anything
                // below reads the clip.
                c.ApplyInterpolatedKeyframes(playheadSeconds);
                var t = c.Track;
                // The first letter of the track routes the clip: V, P and T are visual and A is
                // audio. A later clip on the same track replaces an earlier one. Visual clips with
                // active audio effects are also put in the audio cache under the track id plus
                // "_FX", and their sound then comes from a pooled MediaPlayer.
                if (t.Length > 0 && (t[0] == 'V' || t[0] == 'P' || t[0] == 'T'))
                {
                    _trackClipsCache[t] = c;
                    if ((t[0] == 'V' || t[0] == 'P') && AudioEffectsEngine.HasActiveAudioEffects(c))
                        _audioClipsCache[t + "_FX"] = c;
                }
                else if (t.Length > 0 && t[0] == 'A')
                {
                    _audioClipsCache[t] = c;
                }
            }

            // During playback the keyframe diamonds and value boxes are refreshed at most
            // every 120 ms instead of on every playhead tick, so the UI thread does not stall.
            if (!isPlaying || (DateTime.UtcNow - _lastKeyframeUIRefresh).TotalMilliseconds >= 120)
            {
                _lastKeyframeUIRefresh = DateTime.UtcNow;
                PropertiesPanel?.RefreshKeyframedControlValues();
                PropertiesPanel?.RefreshAllKeyframeButtons();
            }

            // The main player is stopped and emptied so only the per-track players show media in
            // timeline mode.
            if (PreviewArea.Player != null && PreviewArea.Player.Source != null)
            {
                PreviewArea.Player.Pause();
                PreviewArea.Player.Source = null;
            }


            // Tracks that had a clip on the previous call are added too, so a track whose clip has
            // just ended receives a null update and clears its preview.
            var renderIds = new List<string>(TrackIds);
            foreach (var key in _trackClipsCache.Keys)
            {
                if ((key.StartsWith("V") || key.StartsWith("P")) && !renderIds.Contains(key))
                    renderIds.Add(key);
            }
            foreach (var staleId in _activeVisualTrackIds)
            {
                if (!renderIds.Contains(staleId))
                    renderIds.Add(staleId);
            }
            _activeVisualTrackIds.Clear();
            for (int i = 0; i < renderIds.Count; i++)
            {
                string trackId = renderIds[i];
                TimelineClip? visualClip = _trackClipsCache.TryGetValue(trackId, out var vc) ? vc : null;
                if (visualClip != null)
                    _activeVisualTrackIds.Add(trackId);
                bool isAudioActive = visualClip != null && AudioEffectsEngine.HasActiveAudioEffects(visualClip);
                // Precedence gives (timeline mute or disabled clip) OR isAudioActive, so a clip
                // with audio effects is always muted in its visual player, and its sound comes
                // from the "_FX" audio entry instead.
                bool isTrackMuted = timeline != null && (timeline.IsTrackMuted(trackId) || (visualClip != null && !visualClip.IsEnabled))
                    || isAudioActive;
                PreviewArea.UpdateTrackClip(trackId, visualClip, playheadSeconds, isPlaying, wasPlaying, isTrackMuted);
            }

            TimelineClip? visualFilterClip = GetActiveVisualClipForFilters(timeline, playheadSeconds);
            PreviewArea.ApplyClipFilters(visualFilterClip, playheadSeconds);

            // 2. Text Overlay (T1, T2, ... text tracks)
            TimelineClip? textClip = null;
            // A selected text clip wins when it covers the playhead (both ends inclusive), its
            // track is not muted and it is enabled.
            if (timeline?.SelectedClip != null && timeline.SelectedClip.Track.StartsWith("T") &&
                playheadSeconds >= timeline.SelectedClip.StartSeconds &&
                playheadSeconds <= timeline.SelectedClip.StartSeconds + timeline.SelectedClip.DurationSeconds &&
                !timeline.IsTrackMuted(timeline.SelectedClip.Track) &&
                timeline.SelectedClip.IsEnabled)
            {
                textClip = timeline.SelectedClip;
            }
            if (textClip == null)
            {
                // Otherwise text tracks are tried by key length and then alphabetically, so T2
                // comes before T10, and the first enabled clip on an unmuted track is shown.
                foreach (var kvp in _trackClipsCache.Where(k => k.Key.StartsWith("T")).OrderBy(k => k.Key.Length).ThenBy(k => k.Key))
                {
                    if (kvp.Value != null && !(timeline != null && timeline.IsTrackMuted(kvp.Key)) && kvp.Value.IsEnabled)
                    {
                        textClip = kvp.Value;
                        break;
                    }
                }
            }
            PreviewArea.SetTextOverlay(textClip, playheadSeconds);

            // 3. Audio Tracks
            foreach (var kvp in _audioClipsCache)
            {
                string clipTrackKey = kvp.Key;
                TimelineClip clip = kvp.Value;

                string? filePath = clip.FilePath;

                // Only clips whose file exists on disk get a player update.
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    if (AudioEffectsEngine.HasActiveAudioEffects(clip))
                    {
                        // An already processed file replaces the source. When it is missing,
                        // rendering starts in the background and the unprocessed file plays until
                        // the callback reloads the clip on the UI thread.
                        string processedPath = AudioEffectsEngine.GetProcessedAudioPath(clip);
                        if (!string.IsNullOrEmpty(processedPath) && File.Exists(processedPath))
                        {
                            filePath = processedPath;
                        }
                        else
                        {
                            AudioEffectsEngine.RenderProcessedAudioAsync(clip, (path) =>
                            {
                                Dispatcher.InvokeAsync(() =>
                                {
                                    ReloadProcessedAudio(clip);
                                });
                            });
                        }
                    }

                    // Players are created on demand, one per cache key, and reused across calls.
                    // Their failure events are handled and ignored.
                    if (!_audioPlayerPool.TryGetValue(clipTrackKey, out MediaPlayer? player))
                    {
                        player = new MediaPlayer();
                        player.MediaFailed += (s2, e2) => { };
                        _audioPlayerPool[clipTrackKey] = player;
                        _lastAudioClip[clipTrackKey] = null!;
                        _audioPlayingStates[clipTrackKey] = false;
                    }

                    // The file is reopened only when the local path changes, compared without
                    // case. Clearing the last clip forces the seek below.
                    if (player.Source == null || !player.Source.LocalPath.Equals(new Uri(filePath).LocalPath, StringComparison.OrdinalIgnoreCase))
                    {
                        player.Open(new Uri(filePath));
                        player.Pause();
                        _lastAudioClip[clipTrackKey] = null!;
                    }

                    string trackId = clip?.Track ?? clipTrackKey;
                    // Track mute, master mute, a disabled clip and a clip mute all silence the
                    // player. If any track is soloed, every non-solo track is silenced too.
                    bool isMuted = (timeline != null && (timeline.IsTrackMuted(trackId) || timeline.MasterMuted)) || clip == null || !clip.IsEnabled || clip.IsMuted;
                    if (timeline != null && timeline.HasAnySoloTrack() && !timeline.IsTrackSolo(trackId))
                    {
                        isMuted = true;
                    }

                    // Both values are in timeline seconds relative to the clip: time since it
                    // began and time left before it ends.
                    double timeToStart = clip != null ? (playheadSeconds - clip.StartSeconds) : 0;
                    double timeToEnd = clip != null ? (clip.StartSeconds + clip.DurationSeconds - playheadSeconds) : 0;

                    // Volume is a percentage, read from keyframes at the clip-local time when any
                    // exist, otherwise the static value; 100 maps to 1.0.
                    double clipVolume = clip != null && clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Volume")
                        ? clip.GetInterpolatedValue(timeToStart, "Volume", clip.Volume)
                        : (clip?.Volume ?? 100.0);
                    double clipVolLinear = clipVolume / 100.0;

                    double trackDb = timeline != null ? timeline.GetTrackVolume(trackId) : 0.0;
                    // Decibels become a gain factor via 10^(dB/20): 0 dB gives 1.0 and -6 dB gives
                    // about 0.501.
                    double trackVolLinear = Math.Pow(10.0, trackDb / 20.0);
                    double masterDb = timeline != null ? timeline.MasterVolumeDb : 0.0;
                    double masterVolLinear = Math.Pow(10.0, masterDb / 20.0);

                    double trackBal = timeline != null ? timeline.GetTrackBalance(trackId) : 0.0;
                    double masterBal = timeline != null ? timeline.MasterBalance : 0.0;
                    double clipPan = clip != null && clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "AudioPan")
                        ? clip.GetInterpolatedValue(timeToStart, "AudioPan", clip.AudioPan)
                        : (clip?.AudioPan ?? 0.0);
                    // Track, clip and master balance add up in ±100 units and are clamped to
                    // MediaPlayer's -1..1 range: 60 + 70 gives 1.3, which is clamped to 1.0.
                    double combinedBalance = trackBal + clipPan + masterBal;
                    double normalizedBalance = Math.Clamp(combinedBalance / 100.0, -1.0, 1.0);

                    double fadeMultiplier = 1.0;
                    // Fades multiply: 0.5 s into a 2 s fade-in gives 0.25, and during an
                    // overlapping fade-out that factor is scaled again.
                    if (clip != null && clip.FadeInDuration > 0 && timeToStart < clip.FadeInDuration)
                        fadeMultiplier *= Math.Max(0, Math.Min(1.0, timeToStart / clip.FadeInDuration));
                    if (clip != null && clip.FadeOutDuration > 0 && timeToEnd < clip.FadeOutDuration)
                        fadeMultiplier *= Math.Max(0, Math.Min(1.0, timeToEnd / clip.FadeOutDuration));

                    // All gains multiply together and the product is clamped to 0..1; a muted
                    // player gets 0 whatever the gains.
                    player.Volume = isMuted ? 0.0 : Math.Clamp(clipVolLinear * fadeMultiplier * trackVolLinear * masterVolLinear * (PreviewArea?.MasterVolumeFactor ?? 1.0), 0.0, 1.0);
                    player.Balance = normalizedBalance;
                    player.SpeedRatio = clip != null ? clip.Speed : 1.0;

                    // Source position equals source start plus timeline time into the clip times
                    // speed: start 10, 3 s in, speed 1.5 gives 14.5.
                    double targetSourcePos = clip != null ? (clip.SourceStartSeconds + (playheadSeconds - clip.StartSeconds) * clip.Speed) : 0.0;
                    // When paused, seeks are throttled to one per 100 ms unless the player is more
                    // than 0.5 s off. A key with no recorded seek yields the default DateTime, so
                    // the first seek always goes through.
                    if (!isPlaying)
                    {
                        DateTime now = DateTime.Now;
                        _lastAudioSeekTime.TryGetValue(clipTrackKey, out DateTime lastSeekTime);
                        double diffSeconds = Math.Abs(player.Position.TotalSeconds - targetSourcePos);
                        if ((now - lastSeekTime).TotalMilliseconds >= 100 || diffSeconds > 0.5)
                        {
                            player.Position = TimeSpan.FromSeconds(targetSourcePos);
                            _lastAudioSeekTime[clipTrackKey] = now;
                        }
                    }
                    else
                    {
                        // During playback a seek is made only on drift over 0.15 s, on the first
                        // call back in timeline mode or when a different clip took over the key,
                        // so steady playback is not interrupted.
                        if (Math.Abs(player.Position.TotalSeconds - targetSourcePos) > 0.15 || wasPlaying || _lastAudioClip[clipTrackKey] != clip)
                        {
                            player.Position = TimeSpan.FromSeconds(targetSourcePos);
                        }
                    }

                    // Play and Pause are called only when the stored state for the key changes.
                    bool prevPlaying = _audioPlayingStates.TryGetValue(clipTrackKey, out bool ps) && ps;
                    if (isPlaying)
                    {
                        if (!prevPlaying)
                        {
                            player.Play();
                            _audioPlayingStates[clipTrackKey] = true;
                        }
                    }
                    else
                    {
                        if (prevPlaying)
                        {
                            try { player.Pause(); } catch { }
                            _audioPlayingStates[clipTrackKey] = false;
                        }
                    }
                    // Recorded so the next call can tell whether this key's clip changed.
                    _lastAudioClip[clipTrackKey] = clip!;
                }
            }
            // Stop inactive
            if (_audioPlayerPool.Count > 0)
            {
                // Players whose key has no clip this time are stopped and their state reset. The
                // keys are copied first, so the loop does not walk the live key collection.
                var activeInPool = new List<string>(_audioPlayerPool.Keys);
                for (int i = 0; i < activeInPool.Count; i++)
                {
                    string key = activeInPool[i];
                    if (!_audioClipsCache.ContainsKey(key))
                    {
                        _audioPlayerPool[key].Stop();
                        _lastAudioClip[key] = null!;
                        _audioPlayingStates[key] = false;
                    }
                }
            }

            // Timecode Update
            int totalSeconds = (int)playheadSeconds;
            // The timecode counts 60 frames per second and wraps hours at 24: 3725.5 s becomes
            // 01:02:05:30.
            int frames = (int)((playheadSeconds - totalSeconds) * 60);
            int minutes = (totalSeconds / 60) % 60;
            int seconds = totalSeconds % 60;
            int hours = totalSeconds / 3600;
            string timecode = $"{hours % 24:D2}:{minutes:D2}:{seconds:D2}:{frames:D2}";
            PreviewArea?.UpdateTimeText(timecode);
            PropertiesPanel?.OnPlayheadMoved();
        }

        /// <summary>
        /// On start, a playhead within 50 ms of the end is rewound to 0. The tick time is reset so
        /// the first tick measures from now rather than from when playback paused. Every pooled
        /// player is then played or paused to match.
        /// </summary>
        private void PreviewArea_PlaybackStateChanged(object? sender, bool isPlaying)
        {
            if (isPlaying)
            {
                if (TimelineTool?.InnerTimelineControl != null)
                {
                    TimelineContainerControl timeline = TimelineTool.InnerTimelineControl;
                    double maxDur = GetTimelineMaxDuration();
                    if (maxDur > 0 && timeline.PlayheadSeconds >= maxDur - 0.05)
                    {
                        timeline.SetPlayheadSeconds(0.0);
                    }
                }
                _lastPlaybackTickTime = DateTime.Now;
                _timelinePlaybackTimer?.Start();
            }
            else
            {
                _timelinePlaybackTimer?.Stop();
            }

            foreach (var kvp in _audioPlayerPool)
            {
                string key = kvp.Key;
                if (isPlaying)
                {
                    kvp.Value.Play();
                    _audioPlayingStates[key] = true;
                }
                else
                {
                    kvp.Value.Pause();
                    _audioPlayingStates[key] = false;
                }
            }

            // The timeline's play button is kept in step with the preview state.
            TimelineTool?.InnerTimelineControl?.UpdatePlaybackButtonState(isPlaying);
        }

        /// <summary>
        /// Maps the player's position back onto the timeline, but only in timeline mode and while
        /// the playback timer is not running, so the two never both drive the playhead.
        /// </summary>
        private void PreviewArea_PositionChanged(object? sender, TimeSpan position)
        {
            if (!_isTimelinePlaybackMode) return;
            if (_timelinePlaybackTimer != null && _timelinePlaybackTimer.IsEnabled) return;
            if (TimelineTool?.InnerTimelineControl == null) return;
            TimelineContainerControl timeline = TimelineTool.InnerTimelineControl;
            double currentTimeline = timeline.PlayheadSeconds;
            TimelineClip? activeClip = GetClipAtTime(currentTimeline);
            // A freeze frame moves the playhead on by a fixed 0.033 s each time the position
            // changes.
            if (activeClip != null && activeClip.IsFreezeFrame)
            {
                timeline.SetPlayheadSeconds(currentTimeline + 0.033);
                return;
            }
            if (activeClip != null)
            {
                double clipPosSec = position.TotalSeconds;
                // Timeline time equals clip start plus source offset divided by speed: start 5,
                // source start 10, position 14 and speed 2 give 7. The result is clamped to the
                // clip's end, and with no clip the position is used directly as timeline time.
                double mappedTimelineSec = activeClip.StartSeconds + (clipPosSec - activeClip.SourceStartSeconds) / activeClip.Speed;
                if (mappedTimelineSec >= activeClip.StartSeconds + activeClip.DurationSeconds)
                {
                    mappedTimelineSec = activeClip.StartSeconds + activeClip.DurationSeconds;
                }
                timeline.SetPlayheadSeconds(mappedTimelineSec);
            }
            else
            {
                timeline.SetPlayheadSeconds(position.TotalSeconds);
            }
        }
    }
}
