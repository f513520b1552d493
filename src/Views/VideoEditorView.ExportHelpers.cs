/*
 * Supporting code for the video editor's export and playback. It shows and hides the export
 * progress overlay, sets up the preview playback timer and finds which leaf clips lie under the
 * playhead. It also turns clip data into FFmpeg filter text: keyframe curves become nested if/lt
 * expressions, speed becomes a chain of atempo stages, and per-clip gain, pan, fades and effects
 * become one comma-joined audio filter chain. Numbers are formatted with the invariant culture so
 * a comma never appears as a decimal mark inside FFmpeg's comma-separated syntax.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using PeltaTix.Helpers;
using PeltaTix.Models;

using CommunityToolkit.Mvvm.Messaging;
using NAudio.Wave;
using PeltaTix;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {

        
        #region Project Helpers
        
        private void ShowExportOverlay(string fileName, double? startSeconds = null)
        {
            // Every overlay element is null-checked on its own, so a missing child element skips
            // only its own reset and the overlay can still be shown.
            if (ExportOverlay == null) return;

            if (ExportOverlayFileName != null)
            {
                ExportOverlayFileName.Text = fileName;
            }

            if (ExportOverlayPercent != null)
            {
                ExportOverlayPercent.Text = "0%";
            }

            if (ExportOverlayStatus != null)
            {
                ExportOverlayStatus.Text = "Processing frames...";
            }

            if (ExportOverlayElapsed != null)
            {
                // With a start time the elapsed label shows it instead, such as "Start: 12.50s"
                // for 12.5.
                if (startSeconds.HasValue)
                {
                    ExportOverlayElapsed.Text = $"Start: {startSeconds.Value:F2}s";
                }
                else
                {
                    ExportOverlayElapsed.Text = "Elapsed: 0s";
                }
            }

            if (ExportProgressFill != null)
            {
                ExportProgressFill.Width = 0;
            }

            ExportOverlay.Visibility = Visibility.Visible;
        }

        private void HideExportOverlay()
        {
            if (ExportOverlay != null)
            {
                ExportOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void InitializeTimelinePlaybackTimer()
        {
            // The handler is attached only when the timer is first created, so repeated calls
            // never subscribe Tick twice.
            if (_timelinePlaybackTimer == null)
            {
                // Poll at roughly 30 FPS for smooth audio/video previewing
                _timelinePlaybackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
                _timelinePlaybackTimer.Tick += TimelinePlaybackTimer_Tick;
            }
        }

        public double GetTimelineMaxDuration()
        {
            var timeline = TimelineTool?.InnerTimelineControl;
            // Returns 0 when the timeline tool or its inner control is absent, so callers see an
            // empty timeline rather than a null error.
            if (timeline == null) return 0;
            return timeline.GetMaxContentEndSeconds();
        }

        private static void GatherActiveClipsRecursive(IEnumerable<TimelineClip> clips, double playheadSeconds, TimelineContainerControl timeline, List<TimelineClip> result)
        {
            foreach (var c in clips)
            {
                // A disabled clip, or one on a hidden track, is skipped together with all of its
                // nested clips.
                if (!c.IsEnabled || timeline.IsTrackHidden(c.Track)) continue;

                // A compound clip is never added itself; only its leaf clips are tested against
                // the same playhead value.
                if (c.CompoundClips != null && c.CompoundClips.Count > 0)
                {
                    GatherActiveClipsRecursive(c.CompoundClips, playheadSeconds, timeline, result);
                }
                else if (playheadSeconds >= c.StartSeconds && playheadSeconds < c.StartSeconds + c.DurationSeconds)
                {
                    result.Add(c);
                }
            }
        }

        // ── FFmpeg Filter String Helpers ─────────────────────────────────────────
        /// <summary>
        /// Compiles the keyframes of one property into a runtime FFmpeg mathematical expression with linear interpolation.
        /// Values are multiplied by the given scale; before the first keyframe the first value is held,
        /// after the last keyframe the last value is held.
        /// </summary>
        public static string BuildFFmpegKeyframeExpression(List<ClipKeyframe> keyframes, string propertyName, double defaultValue, double scaleMultiplier = 1.0, string timeVarName = "t", string altPropertyName = null)
        {
            // With no keyframes, or none for this property, the result is a constant, which is the
            // default value times the scale.
            if (keyframes == null || keyframes.Count == 0)
            {
                return (defaultValue * scaleMultiplier).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Keyframes stored under the alternate name are merged with the primary ones into a
            // single curve, sorted by time.
            List<ClipKeyframe> propKeyframes = keyframes
                .Where(k => k.Property == propertyName || (altPropertyName != null && k.Property == altPropertyName))
                .OrderBy(k => k.TimeOffset)
                .ToList();

            if (propKeyframes.Count == 0)
            {
                return (defaultValue * scaleMultiplier).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (propKeyframes.Count == 1)
            {
                return (propKeyframes[0].Value * scaleMultiplier).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Build a nested if(lt(t, t1), val1 + (t - t0) * slope, if(lt(t, t2), ..., final_val))
            double lastValue = propKeyframes[^1].Value * scaleMultiplier;
            string expression = lastValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The expression is built from the last segment back to the first, so each segment's
            // else branch holds all later segments. For keyframes (1s, 0) and (3s, 100) with scale
            // 0.01, the result is if(lt(t,1),0,if(lt(t,3),0+(t-1)*1/2,1)).
            for (int i = propKeyframes.Count - 2; i >= 0; i--)
            {
                var cur = propKeyframes[i];
                var next = propKeyframes[i + 1];

                double t0 = cur.TimeOffset;
                double t1 = next.TimeOffset;
                double v0 = cur.Value * scaleMultiplier;
                double v1 = next.Value * scaleMultiplier;

                double dt = t1 - t0;
                // Keyframes at the same time would divide by zero, so the gap is floored at 1 ms.
                if (dt < 0.001) dt = 0.001;

                string t0Str = t0.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string v0Str = v0.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string valDiff = (v1 - v0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                string dtStr = dt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string t1Str = t1.ToString(System.Globalization.CultureInfo.InvariantCulture);

                string segmentExpr = $"{v0Str}+({timeVarName}-{t0Str})*{valDiff}/{dtStr}";

                expression = $"if(lt({timeVarName},{t1Str}),{segmentExpr},{expression})";
            }

            // Wrap first keyframe clamping
            double firstValue = (propKeyframes[0].Value * scaleMultiplier);
            string firstT = propKeyframes[0].TimeOffset.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string firstVal = firstValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            expression = $"if(lt({timeVarName},{firstT}),{firstVal},{expression})";

            return expression;
        }

        public static string BuildAtempoChain(double speed)
        {
            // An empty string means no tempo filter is needed: speeds that are zero or negative,
            // or within 0.001 of 1.0, are returned this way, and callers must allow for it.
            if (speed <= 0 || Math.Abs(speed - 1.0) < 0.001) return "";
            List<string> filters = new List<string>();
            double s = speed;
            // The speed is split into factors that each stay within 0.5 to 2.0. Speed 5 gives
            // atempo=2.0,atempo=2.0,atempo=1.25, and speed 0.2 gives
            // atempo=0.5,atempo=0.5,atempo=0.8.
            while (s > 2.0)
            {
                filters.Add("atempo=2.0");
                s /= 2.0;
            }
            while (s < 0.5)
            {
                filters.Add("atempo=0.5");
                s /= 0.5;
            }
            filters.Add("atempo=" + s.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return string.Join(",", filters);
        }

        /// <summary>
        /// Compiles a clip's audio properties (gain, panning, fade curves, effects) into an FFmpeg filter string.
        /// Supports audio keyframes for volume, and calculates stereo balance/pan via time interpolation.
        /// </summary>
        public static string BuildAudioClipFilters(TimelineClip clip, ITimelineAudioContext timeline, bool isPrimarySegment)
        {
            var audioFilters = new List<string>();

            // Track and master levels are in dB and become linear gains by 10^(dB/20), so -6 dB
            // gives about 0.5. With no timeline both stay at 0 dB, a gain of 1.
            double trackVol = timeline != null ? timeline.GetTrackVolume(clip.Track) : 0.0;
            double globalVol = timeline != null ? timeline.MasterVolumeDb : 0.0;
            double trackMult = Math.Pow(10.0, trackVol / 20.0);
            double globalMult = Math.Pow(10.0, globalVol / 20.0);

            // Muting here needs a timeline. With a null timeline even a disabled clip is not
            // silenced by this check.
            bool isMuted = timeline != null && (timeline.IsTrackMuted(clip.Track) || !clip.IsEnabled || timeline.MasterMuted);
            // If any track is soloed, every clip on a track that is not soloed is silenced.
            if (timeline != null && timeline.HasAnySoloTrack() && !timeline.IsTrackSolo(clip.Track))
            {
                isMuted = true;
            }

            // A silenced clip returns a bare volume=0 filter, with no pan, fade or effect filters.
            if (isMuted)
            {
                audioFilters.Add("volume=0:eval=frame");
                return string.Join(",", audioFilters);
            }
            else
            {
                // Clip volume is a percentage: 80 becomes a factor of 0.8.
                double clipVolMult = (clip.IsMuted ? 0.0 : clip.Volume) / 100.0;
                double finalClipMult = (clipVolMult * trackMult) * globalMult;

                bool hasVolKeyframes = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Volume");
                // The keyframed path folds the percentage-to-factor step (0.01) and both track and
                // master gains into the scale. A muted clip skips it and gets a constant volume of
                // 0. eval=frame makes FFmpeg recompute the volume every frame.
                if (hasVolKeyframes && !clip.IsMuted)
                {
                    // Build a dynamic interpolated volume expression using FFmpeg's math a+b*t
                    string volExpr = BuildFFmpegKeyframeExpression(clip.Keyframes, "Volume", clip.Volume, 0.01 * trackMult * globalMult, "t");
                    audioFilters.Add("volume='" + volExpr + "':eval=frame");
                }
                else
                {
                    audioFilters.Add("volume=" + finalClipMult.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ":eval=frame");
                }
            }

            // Audio Pan / Stereo balance filter
            double trackBal = timeline != null ? timeline.GetTrackBalance(clip.Track) : 0.0;
            double globalBal = timeline != null ? timeline.MasterBalance : 0.0;

            bool hasPanKeyframes = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "AudioPan");
            if (hasPanKeyframes && clip.Keyframes.Where(k => k.Property == "AudioPan").OrderBy(k => k.TimeOffset).Count() > 0)
            {
                // Compile a piecewise sampled pan, one balance filter per time slice
                double duration = clip.DurationSeconds;
                // Slices last at least 0.1s and are never more than 40 for long clips. A 10s clip
                // gets 0.25s slices and a 2s clip gets 0.1s slices. Each slice samples the
                // clip-relative pan at its start, beginning at t=0.
                double sampleInterval = Math.Max(0.1, duration / 40.0);
                double t = 0.0;
                while (t < duration)
                {
                    double tNext = Math.Min(duration, t + sampleInterval);
                    double panVal = clip.GetInterpolatedValue(t, "AudioPan", clip.AudioPan);
                    double combinedPan = panVal + trackBal + globalBal;
                    // Pan values are added on a -100..100 scale and then clamped. A clip at 30, a
                    // track at 50 and a master at 40 give 1.2, which clamps to 1.0.
                    combinedPan = Math.Clamp(combinedPan / 100.0, -1.0, 1.0);

                    // Slices that are almost centred add no filter, so the audio plays unpanned
                    // during them.
                    if (Math.Abs(combinedPan) > 0.01)
                    {
                        string tStr = t.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                        string tNextStr = tNext.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                        audioFilters.Add($"stereotools=balance_out={combinedPan.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}:enable='between(t,{tStr},{tNextStr})'");
                    }

                    t += sampleInterval;
                }
            }
            else
            {
                double panVal = clip.AudioPan;
                double combinedPan = trackBal + panVal + globalBal;
                combinedPan = Math.Clamp(combinedPan / 100.0, -1.0, 1.0);
                if (Math.Abs(combinedPan) > 0.01)
                {
                    audioFilters.Add("stereotools=balance_out=" + combinedPan.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // Audio Fade In/Out filters
            if (clip.FadeInDuration > 0.05)
            {
                string fadeInDurStr = clip.FadeInDuration.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                audioFilters.Add("afade=t=in:ss=0:d=" + fadeInDurStr);
            }
            // A fade-out is added only when the clip is longer than the fade. It starts at
            // duration minus fade length, so a 10s clip with a 2s fade starts fading at 8s.
            if (clip.FadeOutDuration > 0.05 && clip.DurationSeconds > clip.FadeOutDuration)
            {
                double st = clip.DurationSeconds - clip.FadeOutDuration;
                string stStr = st.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                string fadeOutDurStr = clip.FadeOutDuration.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                audioFilters.Add("afade=t=out:st=" + stStr + ":d=" + fadeOutDurStr);
            }

            // Dynamic Audio Effects (Distortion, Delay, Flanger, Chorus, Phaser, Reverb, Pitch Shifter)
            if (PeltaTix.Helpers.AudioEffectsEngine.HasActiveAudioEffects(clip))
            {
                string audioGraph = PeltaTix.Helpers.AudioEffectsEngine.BuildAudioFilterGraph(clip);
                // An empty graph is skipped so the join never yields an empty filter between two
                // commas.
                if (!string.IsNullOrEmpty(audioGraph))
                {
                    audioFilters.Add(audioGraph);
                }
            }

            // The filters are joined with commas, which FFmpeg applies one after another in list
            // order.
            return string.Join(",", audioFilters);
        }
        #endregion

    }
}
