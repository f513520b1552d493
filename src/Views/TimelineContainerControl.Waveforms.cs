/*
 * Draws audio waveforms for timeline clips and handles mouse input on the timeline canvas. Peak
 * lists hold the largest absolute sample in each 10 ms bucket. They are read with NAudio, or with
 * an FFmpeg child process when NAudio yields nothing. The async path caches results in
 * _audioPeaksCache, keeps one stored task per path in _extractingPeaksTasks, and limits concurrent
 * work with _peakExtractionSemaphore. EnsurePeaksExtractedAsync puts the peaks on the clip, and
 * UpdateClipWaveformOnly draws them on the clip's waveform canvas through DrawRealtimeWaveform,
 * which renders only the part near the visible scroll range. The mouse handlers switch on
 * ActiveTool and the drag, pan and selection flags, capturing the mouse on MainScrollViewer on
 * press and releasing it on release.
 */
using PeltaTix.Models;
using PeltaTix.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfBrush = System.Windows.Media.Brush;
using WpfVisibility = System.Windows.Visibility;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfColor = System.Windows.Media.Color;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : System.Windows.Controls.UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Rebuilds the canvas from scratch on every call. Volume is a percentage, speed scales
        /// source time to canvas time, and sourceStart is the source second shown at canvas x = 0.
        /// Passing a clip turns on viewport culling, keyframed volume and fades. Without a clip,
        /// the whole canvas width is drawn at a flat volume.
        /// </summary>
        private void DrawRealtimeWaveform(Canvas canvas, List<AudioPeak> peaks, double canvasWidth, double height, double volume = 100.0, double speed = 1.0, double sourceStart = 0.0, TimelineClip clip = null)
        {
            canvas.Children.Clear();
            // The canvas is cleared before this check, so empty peaks or a canvas too small to
            // draw on leaves the canvas blank.
            if (peaks == null || peaks.Count == 0 || canvasWidth <= 2.0 || height <= 4.0) return;
            double centerY = height / 2.0;
            // The percentage becomes a multiplier: 150 gives 1.5, and negative values clamp to 0.
            double volumeRatio = Math.Max(0, volume / 100.0);
            double pps = _pixelsPerSecond * _zoomLevel;
            // A speed near zero would blow up the source-to-canvas time mapping, so it falls back
            // to normal speed.
            if (speed <= 0.001) speed = 1.0;

            // Viewport virtualization: only draw the region currently visible in the main scroll viewer
            double scrollOffset = MainScrollViewer?.HorizontalOffset ?? 0.0;
            // Uses 1200 px when the scroll viewer is missing or has not been measured yet.
            double viewportWidth = MainScrollViewer != null && MainScrollViewer.ActualWidth > 0.0 ? MainScrollViewer.ActualWidth : 1200.0;
            double visibleStartX = scrollOffset;
            double visibleEndX = scrollOffset + viewportWidth;
            // The clip's left edge in scroll-content pixels, used to turn the viewport range into
            // canvas-local x.
            double clipScreenX = clip != null ? clip.StartSeconds * pps : 0.0;
            // Example: pps 100, clip start 10 s gives clipScreenX 1000. With scroll offset 1500
            // and viewport 800, drawMinX = max(0, 1500 - 350 - 1000) = 150 and drawMaxX =
            // min(canvasWidth, 2300 + 350 - 1000) = 1650. The 350 px margin pre-draws some of the
            // area just off screen.
            double drawMinX = clip != null ? Math.Max(0.0, visibleStartX - 350.0 - clipScreenX) : 0.0;
            double drawMaxX = clip != null ? Math.Min(canvasWidth, visibleEndX + 350.0 - clipScreenX) : canvasWidth;
            // The clip lies wholly outside the padded viewport, so the canvas stays cleared.
            if (drawMinX >= drawMaxX && clip != null) return;

            // Starting at 0.01 keeps the normalising divisor above zero, and stops near-silent
            // audio from being stretched to full height.
            float maxPeakValue = 0.01f;
            for (int i = 0; i < peaks.Count; i++)
            {
                float val = peaks[i].Value;
                if (val > maxPeakValue) maxPeakValue = val;
            }
            // Average peak spacing, taken as the last peak's time divided by the count. For
            // example, 1000 peaks with the last at 9.99 s gives 0.00999 s.
            double peaksInterval = peaks.Count > 1 ? peaks[peaks.Count - 1].TimeSeconds / peaks.Count : 0.005;
            if (peaksInterval <= 0.0001) peaksInterval = 0.005;
            // Despite its name, this is the on-screen pixel distance between consecutive peaks.
            // Example: interval 0.01 s, speed 1 and pps 100 give 1.0; at pps 300 it is 3.0.
            double secondsPerPixel = peaksInterval / speed * pps;

            var barDrawData = new List<(double X, double Y1, double Y2)>();
            var areaTopPoints = new List<Point>();
            var areaBottomPoints = new List<Point>();

            // Below 1.5 px per peak, several peaks share a pixel. So the max of each 1.2 px column
            // is drawn, together with a filled envelope. Otherwise, each peak gets its own bar.
            if (secondsPerPixel < 1.5)
            {
                double colWidth = 1.2;
                // Estimates the first peak at drawMinX, backs up two entries so nothing on the
                // edge is missed, and clamps the result into the list.
                int peakIdx = Math.Clamp((int)Math.Floor((sourceStart + drawMinX / pps * speed) / peaksInterval) - 2, 0, peaks.Count - 1);
                for (double x = drawMinX; x <= drawMaxX; x += colWidth)
                {
                    // Maps the column's canvas span back to source seconds: sourceStart + x / pps
                    // * speed.
                    double sourceXStart = sourceStart + x / pps * speed;
                    double sourceXEnd = sourceStart + (x + colWidth) / pps * speed;
                    while (peakIdx < peaks.Count && peaks[peakIdx].TimeSeconds < sourceXStart) peakIdx++;
                    float columnPeak = 0;
                    // Scans ahead with a separate index so the next column can start from the same
                    // peakIdx without rescanning.
                    int lookAheadIdx = peakIdx;
                    while (lookAheadIdx < peaks.Count && peaks[lookAheadIdx].TimeSeconds <= sourceXEnd)
                    {
                        if (peaks[lookAheadIdx].Value > columnPeak) columnPeak = peaks[lookAheadIdx].Value;
                        lookAheadIdx++;
                    }
                    // Columns at or below 0.002 are skipped, which leaves gaps in the bars and the
                    // envelope.
                    if (columnPeak > 0.002f)
                    {
                        double volumeMultiplier = volumeRatio;
                        if (clip != null)
                        {
                            // Time in seconds from the clip's left edge, as shown on the timeline.
                            double clipTimeSec = x / pps;
                            // When Volume keyframes exist, the interpolated keyframe value
                            // replaces the flat volume ratio. The fades are then applied on top as
                            // linear ramps. Example: a 2 s fade-in at 0.5 s gives a factor of
                            // 0.25.
                            if (clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Volume")) volumeMultiplier = Math.Max(0, clip.GetInterpolatedValue(clipTimeSec, "Volume", clip.Volume) / 100.0);
                            if (clip.FadeInDuration > 0.01 && clipTimeSec < clip.FadeInDuration) volumeMultiplier *= Math.Clamp(clipTimeSec / clip.FadeInDuration, 0.0, 1.0);
                            // Example: a 10 s clip with a 2 s fade-out at 9 s has 1 s remaining,
                            // giving a factor of 0.5.
                            double timeRemaining = clip.DurationSeconds - clipTimeSec;
                            if (clip.FadeOutDuration > 0.01 && timeRemaining < clip.FadeOutDuration) volumeMultiplier *= Math.Clamp(timeRemaining / clip.FadeOutDuration, 0.0, 1.0);
                        }
                        // Amplitude is the half-height from centre: the column peak relative to
                        // the loudest peak, times 0.9 of the canvas height, times the volume
                        // factor.
                        double amplitude = (columnPeak / maxPeakValue) * (height * 0.90 * volumeMultiplier);
                        // Bars under 0.8 px are dropped entirely in this mode.
                        if (amplitude >= 0.8)
                        {
                            barDrawData.Add((x, centerY - amplitude, centerY + amplitude));
                            areaTopPoints.Add(new Point(x, centerY - amplitude));
                            areaBottomPoints.Add(new Point(x, centerY + amplitude));
                        }
                    }
                }
            }
            else
            {
                // Same start estimate as the column mode, but here each peak becomes its own bar.
                int startPeakIdx = Math.Clamp((int)Math.Floor((sourceStart + drawMinX / pps * speed) / peaksInterval) - 2, 0, peaks.Count - 1);
                for (int i = startPeakIdx; i < peaks.Count; i++)
                {
                    var p = peaks[i];
                    // Converts source time to clip time. Example: sourceStart 5 s, a peak at 7 s
                    // and speed 2 give 1 s, so xPos equals pps.
                    double timeInClip = (p.TimeSeconds - sourceStart) / speed;
                    double xPos = timeInClip * pps;
                    // The 2 px tolerance keeps bars whose stroke reaches into the range. Break,
                    // rather than continue, is used because later peaks only move further right.
                    if (xPos < drawMinX - 2.0) continue;
                    if (xPos > drawMaxX + 2.0) break;
                    double volumeMultiplier = volumeRatio;
                    if (clip != null)
                    {
                        double clipTimeSec = timeInClip;
                        if (clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Volume")) volumeMultiplier = Math.Max(0, clip.GetInterpolatedValue(clipTimeSec, "Volume", clip.Volume) / 100.0);
                        if (clip.FadeInDuration > 0.01 && clipTimeSec < clip.FadeInDuration) volumeMultiplier *= Math.Clamp(clipTimeSec / clip.FadeInDuration, 0.0, 1.0);
                        double timeRemaining = clip.DurationSeconds - clipTimeSec;
                        if (clip.FadeOutDuration > 0.01 && timeRemaining < clip.FadeOutDuration) volumeMultiplier *= Math.Clamp(timeRemaining / clip.FadeOutDuration, 0.0, 1.0);
                    }
                    double scaledAmp = (p.Value / maxPeakValue) * (height * 0.90 * volumeMultiplier);
                    // Unlike the column mode, silent or tiny peaks still draw a 0.5 px stub, so
                    // the bar rhythm stays continuous.
                    if (p.Value <= 0.002f || scaledAmp < 0.8) scaledAmp = 0.5;
                    barDrawData.Add((xPos, centerY - scaledAmp, centerY + scaledAmp));
                    areaTopPoints.Add(new Point(xPos, centerY - scaledAmp));
                    areaBottomPoints.Add(new Point(xPos, centerY + scaledAmp));
                }
            }

            // Draw the baseline through the vertical centre of the drawn range
            if (drawMaxX > drawMinX)
            {
                // One line across the drawn range. It is frozen because it is never modified after
                // creation.
                var baseGeo = new StreamGeometry();
                using (var ctx = baseGeo.Open()) { ctx.BeginFigure(new Point(drawMinX, centerY), false, false); ctx.LineTo(new Point(drawMaxX, centerY), true, false); }
                baseGeo.Freeze();
                var baseLinePath = new Path { Data = baseGeo, Stroke = WaveformBaselineBrush, StrokeThickness = 1.0, IsHitTestVisible = false };
                canvas.Children.Add(baseLinePath);
            }

            // Fill the area between the top and bottom envelopes for zoomed-in waveforms
            if (secondsPerPixel < 1.5 && areaTopPoints.Count > 1 && areaBottomPoints.Count > 1)
            {
                var fillGeo = new StreamGeometry();
                using (var ctx = fillGeo.Open())
                {
                    // A closed polygon made of the top points left to right, then the bottom
                    // points right to left. The segments are not stroked, so only the fill shows.
                    ctx.BeginFigure(areaTopPoints[0], true, true);
                    for (int i = 1; i < areaTopPoints.Count; i++) ctx.LineTo(areaTopPoints[i], false, false);
                    for (int i = areaBottomPoints.Count - 1; i >= 0; i--) ctx.LineTo(areaBottomPoints[i], false, false);
                }
                fillGeo.Freeze();
                var fillPath = new Path { Data = fillGeo, Fill = WaveformFillBrush, IsHitTestVisible = false };
                canvas.Children.Add(fillPath);
            }

            // Render vertical bars with rounded line caps
            if (barDrawData.Count > 0)
            {
                // In per-peak mode, bar width grows with spacing at about half the gap, clamped to
                // 1.4–3.0 px. Example: 4 px spacing gives 2.08.
                double thickness = secondsPerPixel < 1.5 ? 1.2 : Math.Max(1.4, Math.Min(3.0, secondsPerPixel * 0.52));
                // All bars are separate open figures in one geometry, so the whole set is a single
                // Path element instead of one element per bar.
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    foreach (var bar in barDrawData)
                    {
                        double x = bar.X;
                        double y1 = bar.Y1;
                        double y2 = bar.Y2;
                        ctx.BeginFigure(new Point(x, y1), false, false);
                        ctx.LineTo(new Point(x, y2), true, false);
                    }
                }
                geometry.Freeze();
                var barsPath = new Path
                {
                    Data = geometry,
                    Stroke = WaveformBarBrush,
                    StrokeThickness = thickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false
                };
                // Aliased edges keep the thin vertical strokes crisp instead of blurred across
                // pixels.
                RenderOptions.SetEdgeMode(barsPath, System.Windows.Media.EdgeMode.Aliased);
                canvas.Children.Add(barsPath);
            }
        }

        /// <summary>
        /// Decodes the file with NAudio, which hands back interleaved float samples for all
        /// channels. Each peak covers sampleRate × channels / 100 samples. For example, 44100 Hz
        /// stereo gives 882 samples per peak, which is 10 ms of frames. Any exception yields an
        /// empty list, which then triggers the FFmpeg fallback.
        /// </summary>
        private static List<AudioPeak> ExtractPeaksFromAudioFile(string filePath)
        {
            var peaks = new List<AudioPeak>();
            // A missing or empty path returns an empty list without trying FFmpeg.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return peaks;
            try
            {
                using (var reader = new NAudio.Wave.AudioFileReader(filePath))
                {
                    // Files that report no duration produce no peaks here, leaving the FFmpeg
                    // fallback to try.
                    if (reader.TotalTime.TotalSeconds > 0.0)
                    {
                        int peaksPerSecond = 100;
                        int sampleRate = reader.WaveFormat.SampleRate;
                        int channels = reader.WaveFormat.Channels;
                        int samplesPerPeak = Math.Max(1, sampleRate * channels / peaksPerSecond);
                        float[] buffer = new float[16384];
                        double peakInterval = 1.0 / peaksPerSecond;
                        int peakIndex = 0;
                        float currentMax = 0f;
                        int sampleCount = 0;
                        int read;
                        // The buffer is reused for each read; only the first `read` entries are
                        // valid on each pass.
                        while ((read = reader.Read(buffer.AsSpan())) > 0)
                        {
                            for (int i = 0; i < read; i++)
                            {
                                float sample = Math.Abs(buffer[i]);
                                if (sample > currentMax) currentMax = sample;
                                sampleCount++;
                                if (sampleCount >= samplesPerPeak)
                                {
                                    // Timestamps come from the bucket index (index × 0.01 s), not
                                    // from the reader position.
                                    peaks.Add(new AudioPeak { Value = currentMax, TimeSeconds = peakIndex * peakInterval });
                                    peakIndex++;
                                    currentMax = 0f;
                                    sampleCount = 0;
                                }
                            }
                        }
                        // Flushes a final partial bucket so the tail of the audio is not lost.
                        if (sampleCount > 0)
                            peaks.Add(new AudioPeak { Value = currentMax, TimeSeconds = peakIndex * peakInterval });
                    }
                }
            }
            catch (Exception) { }

            // Fall back to FFmpeg for containers NAudio cannot read
            if (peaks.Count == 0) peaks = ExtractPeaksWithFFmpeg(filePath);
            return peaks;
        }

        /// <summary>
        /// Runs ffmpeg to decode only the audio stream: video, subtitle and data streams are
        /// disabled, and the audio is downmixed to mono, resampled to 8000 Hz, and written as raw
        /// little-endian 32-bit floats to stdout. The same 10 ms max-abs bucketing is then applied.
        /// </summary>
        private static List<AudioPeak> ExtractPeaksWithFFmpeg(string filePath)
        {
            var peaks = new List<AudioPeak>();
            string ffmpegPath = PeltaTix.Helpers.FFmpegHelper.GetFFmpegPath();
            // Returns empty when GetFFmpegPath gives null or the file is gone.
            if (ffmpegPath == null || !System.IO.File.Exists(filePath)) return peaks;
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = false
                };
                // ArgumentList passes each item as a separate argument, so a file path with spaces
                // needs no manual quoting.
                foreach (string arg in new[] { "-threads", "0", "-vn", "-sn", "-dn", "-i", filePath, "-ac", "1", "-ar", "8000", "-f", "f32le", "pipe:1" })
                    startInfo.ArgumentList.Add(arg);

                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    // Process.Start can return null; in that case nothing was started.
                    if (process == null) return peaks;
                    try
                    {
                        // Lowering priority can throw, for example if the process has already
                        // exited, and that failure is ignored.
                        process.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
                    }
                    catch { }

                    using (var output = process.StandardOutput.BaseStream)
                    {
                        int peaksPerSecond = 100;
                        // 80 mono samples at 8 kHz make one 10 ms peak, matching the NAudio path's
                        // rate.
                        int samplesPerPeak = 8000 / peaksPerSecond;
                        double peakInterval = 1.0 / peaksPerSecond;
                        // The 65536-byte buffer equals 16384 floats, so a full buffer always fits
                        // in sampleBuffer.
                        byte[] byteBuffer = new byte[65536];
                        float[] sampleBuffer = new float[16384];
                        int peakIndex = 0;
                        float currentMax = 0f;
                        int sampleCount = 0;
                        int leftover = 0;
                        while (true)
                        {
                            // New data is written after any leftover bytes from the previous read,
                            // so split floats get rejoined.
                            int bytesRead = output.Read(byteBuffer, leftover, byteBuffer.Length - leftover);
                            if (bytesRead <= 0) break;
                            bytesRead += leftover;
                            // Example: 2 leftover bytes plus 10 new bytes make 12 bytes, which is
                            // 3 floats with 0 left over. Had the total been 14, the last 2 bytes
                            // would be moved to the front for the next read.
                            int samplesRead = bytesRead / 4;
                            Buffer.BlockCopy(byteBuffer, 0, sampleBuffer, 0, samplesRead * 4);
                            leftover = bytesRead % 4;
                            if (leftover > 0) Buffer.BlockCopy(byteBuffer, samplesRead * 4, byteBuffer, 0, leftover);
                            for (int i = 0; i < samplesRead; i++)
                            {
                                float sample = Math.Abs(sampleBuffer[i]);
                                if (sample > currentMax) currentMax = sample;
                                sampleCount++;
                                if (sampleCount >= samplesPerPeak)
                                {
                                    peaks.Add(new AudioPeak { Value = currentMax, TimeSeconds = peakIndex * peakInterval });
                                    peakIndex++;
                                    currentMax = 0f;
                                    sampleCount = 0;
                                }
                            }
                        }
                        if (sampleCount > 0)
                            peaks.Add(new AudioPeak { Value = currentMax, TimeSeconds = peakIndex * peakInterval });
                        // Waits up to 30 s for ffmpeg to exit once stdout has ended.
                        process.WaitForExit(30000);
                    }
                }
            }
            catch (Exception) { }
            return peaks;
        }

        /// <summary>
        /// Returns cached non-empty peaks immediately. Otherwise, callers for the same path share
        /// the task stored by GetOrAdd. The semaphore bounds how many extractions run at once, and
        /// Task.Run keeps decoding off the calling thread. Only non-empty results go into the
        /// cache.
        /// </summary>
        private async Task<List<AudioPeak>> ExtractPeaksFromAudioFileAsync(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return new List<AudioPeak>();
            if (_audioPeaksCache.TryGetValue(filePath, out var cached) && cached != null && cached.Count > 0) return cached;

            return await _extractingPeaksTasks.GetOrAdd(filePath, async path =>
            {
                await _peakExtractionSemaphore.WaitAsync();
                try
                {
                    var peaks = await Task.Run(() => ExtractPeaksFromAudioFile(path));
                    if (peaks != null && peaks.Count > 0) _audioPeaksCache[path] = peaks;
                    return peaks ?? new List<AudioPeak>();
                }
                finally
                {
                    // Released in finally, so a throwing extraction does not keep a semaphore
                    // slot.
                    _peakExtractionSemaphore.Release();
                }
            });
        }

        /// <summary>
        /// Fire-and-forget peak loading for one clip, with all failures swallowed. Clips that
        /// already have peaks are left alone. A cache hit redraws right away; otherwise the redraw
        /// runs on the control's dispatcher after extraction.
        /// </summary>
        public async void EnsurePeaksExtractedAsync(TimelineClip clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.FilePath) || !System.IO.File.Exists(clip.FilePath)) return;
            if (clip.RecordedPeaks != null && clip.RecordedPeaks.Count > 0) return;

            if (_audioPeaksCache.TryGetValue(clip.FilePath, out var cached) && cached != null && cached.Count > 0)
            {
                clip.RecordedPeaks = cached;
                UpdateClipWaveformOnly(clip);
                return;
            }

            try
            {
                var peaks = await ExtractPeaksFromAudioFileAsync(clip.FilePath);
                if (peaks != null && peaks.Count > 0)
                {
                    clip.RecordedPeaks = peaks;
                    await Dispatcher.InvokeAsync(() => UpdateClipWaveformOnly(clip));
                }
            }
            catch { }
        }

        /// <summary>
        /// Redraws only the waveform. It follows VisualBorder's root Grid to its first child Grid
        /// and then that Grid's first child Grid. If that structure or the peaks are missing, it
        /// falls back to RedrawClips, which rebuilds all clips.
        /// </summary>
        private void UpdateClipWaveformOnly(TimelineClip clip)
        {
            if (clip.VisualBorder?.Child is Grid rootGrid)
            {
                var contentGrid = rootGrid.Children.OfType<Grid>().FirstOrDefault();
                if (contentGrid != null)
                {
                    var waveformGrid = contentGrid.Children.OfType<Grid>().FirstOrDefault();
                    if (waveformGrid != null && clip.RecordedPeaks != null && clip.RecordedPeaks.Count > 0)
                    {
                        double pps = _pixelsPerSecond * _zoomLevel;
                        // Canvas width is the clip's pixel width minus 6, with a 64 px minimum.
                        // Example: 2 s at 100 pps gives 194.
                        double waveWidth = Math.Max(clip.DurationSeconds * pps - 6.0, 64.0);
                        // Uses 36 px when the border has no explicit height.
                        double clipHeight = clip.VisualBorder.Height > 0.0 ? clip.VisualBorder.Height : 36.0;
                        var waveCanvas = waveformGrid.Children.OfType<Canvas>().FirstOrDefault();
                        if (waveCanvas == null)
                        {
                            // Replace the static thumbnail with a live waveform canvas
                            var thumbnailImage = waveformGrid.Children.OfType<Image>().FirstOrDefault();
                            if (thumbnailImage != null) waveformGrid.Children.Remove(thumbnailImage);
                            waveCanvas = new Canvas
                            {
                                Width = waveWidth,
                                Height = Math.Max(10.0, clipHeight - 2.0),
                                HorizontalAlignment = HorizontalAlignment.Left,
                                VerticalAlignment = VerticalAlignment.Center
                            };
                            // Inserting at index 0 places the canvas beneath the grid's other
                            // children in drawing order.
                            waveformGrid.Children.Insert(0, waveCanvas);
                        }
                        else
                        {
                            waveCanvas.Width = waveWidth;
                            waveCanvas.Height = Math.Max(10.0, clipHeight - 2.0);
                        }
                        DrawRealtimeWaveform(waveCanvas, clip.RecordedPeaks, waveWidth, waveCanvas.Height, clip.Volume, clip.Speed, clip.SourceStartSeconds, clip);
                        return;
                    }
                }
            }
            RedrawClips();
        }

        /// <summary>
        /// Shows the overlay in determinate mode starting at 0%, with the file name in the detail
        /// text.
        /// </summary>
        private void ShowAudioExtractionLoading(string fileName)
        {
            AudioExtractionOverlay.Visibility = Visibility.Visible;
            AudioExtractionProgressBar.IsIndeterminate = false;
            AudioExtractionProgressBar.Value = 0;
            AudioExtractionPercentText.Text = "0%";
            AudioExtractionTitleText.Text = "Extracting audio...";
            AudioExtractionDetailText.Text = $"Working on {fileName}. Large videos can take a little time.";
        }

        private void UpdateAudioExtractionLoading(double percent)
        {
            // Out-of-range progress is clamped. The text rounds, so 42.7 shows as "43%". Only a
            // clamped value of 100 switches the detail message.
            double clamped = Math.Clamp(percent, 0, 100);
            AudioExtractionProgressBar.Value = clamped;
            AudioExtractionPercentText.Text = $"{clamped:0}%";
            if (clamped >= 100)
                AudioExtractionDetailText.Text = "Finishing up and adding the audio to the timeline...";
        }

        /// <summary>
        /// Resets the bar and text so the next showing starts from 0%.
        /// </summary>
        private void HideAudioExtractionLoading()
        {
            AudioExtractionOverlay.Visibility = Visibility.Collapsed;
            AudioExtractionProgressBar.Value = 0;
            AudioExtractionPercentText.Text = "0%";
        }

        /// <summary>
        /// Positions are taken relative to RulerCanvas, so the x passed to SetPlayheadAt is in
        /// ruler coordinates.
        /// </summary>
        private void Ruler_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(RulerCanvas);
            SetPlayheadAt(pos.X);
        }

        private void TrackCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Timeline_MouseDown(sender, e);
        }

        /// <summary>
        /// Any press first clears the transition selection, then acts according to ActiveTool. Hand
        /// starts a pan from the current mouse x and scroll offset. Razor only moves the playhead
        /// here. Select moves the playhead and starts a marquee. Other tool values leave the event
        /// unhandled.
        /// </summary>
        private void Timeline_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DeselectTransition();

            if (ActiveTool == "Hand")
            {
                _isPanning = true;
                _panStartMouseX = e.GetPosition(this).X;
                _panStartScrollOffset = MainScrollViewer.HorizontalOffset;
                // Capturing on the scroll viewer keeps move and up events arriving while the
                // pointer leaves the track area.
                MainScrollViewer.CaptureMouse();
                e.Handled = true;
            }
            else if (ActiveTool == "Razor")
            {
                var posRazor = e.GetPosition(RulerCanvas);
                SetPlayheadAt(posRazor.X);
                e.Handled = true;
            }
            else if (ActiveTool == "Select")
            {
                var posSelect = e.GetPosition(RulerCanvas);
                SetPlayheadAt(posSelect.X);

                _isSelecting = true;
                // The marquee origin is in TracksCanvasGrid coordinates, the same space the
                // SelectionBox is placed in.
                _selectionStartPoint = e.GetPosition(TracksCanvasGrid);
                MainScrollViewer.CaptureMouse();

                // Clear existing selection if Ctrl is not held
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    _selectedClips.Clear();
                    SelectedClip = null;
                }

                Canvas.SetLeft(SelectionBox, _selectionStartPoint.X);
                Canvas.SetTop(SelectionBox, _selectionStartPoint.Y);
                SelectionBox.Width = 0;
                SelectionBox.Height = 0;
                // The box starts hidden at zero size and only appears once the drag passes the
                // move threshold.
                SelectionBox.Visibility = Visibility.Collapsed;

                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles only the first active mode, checked in this order: clip drag, middle-button pan,
        /// hand pan, marquee. A clip drag whose left button is found released is finalized here,
        /// covering a missed button-up.
        /// </summary>
        private void Timeline_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingClip)
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    var pos = e.GetPosition(MainScrollViewer);
                    UpdateClipDragPosition(pos);
                    CheckAutoScroll(pos);
                    e.Handled = true;
                }
                else
                {
                    FinalizeClipDrag(e.GetPosition(MainScrollViewer), null, false);
                    e.Handled = true;
                }
            }
            else if (_isMiddleButtonPanning && e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed && MainScrollViewer != null)
            {
                // Offset = start offset - mouse delta, so dragging right scrolls left. Example:
                // start offset 500 and a +120 px move give 380.
                double dx = e.GetPosition(this).X - _middlePanStartPoint.X;
                MainScrollViewer?.ScrollToHorizontalOffset(_middlePanStartOffset - dx);
                e.Handled = true;
            }
            else if (_isPanning && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && MainScrollViewer != null)
            {
                double dx = e.GetPosition(this).X - _panStartMouseX;
                MainScrollViewer?.ScrollToHorizontalOffset(_panStartScrollOffset - dx);
                e.Handled = true;
            }
            else if (_isSelecting && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                var pos = e.GetPosition(TracksCanvasGrid);
                // Normalises the rectangle so dragging up or left still yields positive width and
                // height.
                double x = Math.Min(_selectionStartPoint.X, pos.X);
                double y = Math.Min(_selectionStartPoint.Y, pos.Y);
                double width = Math.Abs(_selectionStartPoint.X - pos.X);
                double height = Math.Abs(_selectionStartPoint.Y - pos.Y);

                // Movements of 3 px or less count as a click, so no box is shown and the selection
                // is not changed.
                if (width > 3.0 || height > 3.0)
                {
                    SelectionBox.Visibility = Visibility.Visible;
                    Canvas.SetLeft(SelectionBox, x);
                    Canvas.SetTop(SelectionBox, y);
                    SelectionBox.Width = width;
                    SelectionBox.Height = height;

                    UpdateSelectionFromMarquee(x, y, width, height);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends whichever mode is active, in the same priority as the move handler. With no mode
        /// active, it stops playhead dragging and hides the snap guide.
        /// </summary>
        private void Timeline_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isDraggingClip)
            {
                FinalizeClipDrag(e.GetPosition(MainScrollViewer), null, false);
                e.Handled = true;
            }
            else if (_isMiddleButtonPanning)
            {
                _isMiddleButtonPanning = false;
                MainScrollViewer?.ReleaseMouseCapture();
                // Middle-button panning is the only mode here that resets the cursor.
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                e.Handled = true;
            }
            else if (_isPanning)
            {
                _isPanning = false;
                MainScrollViewer.ReleaseMouseCapture();
                e.Handled = true;
            }
            else if (_isSelecting)
            {
                _isSelecting = false;
                SelectionBox.Visibility = Visibility.Collapsed;
                MainScrollViewer.ReleaseMouseCapture();
                e.Handled = true;
            }
            else
            {
                _isDraggingPlayhead = false;
                HideSnapGuide();
            }
        }

        /// <summary>
        /// A preview (tunnelling) handler, so clip-drag updates run on the scroll viewer before any
        /// handler on elements inside it. Marking the event handled stops later handlers that are
        /// not registered for handled events.
        /// </summary>
        private void MainScrollViewer_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingClip)
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    var pos = e.GetPosition(MainScrollViewer);
                    UpdateClipDragPosition(pos);
                    CheckAutoScroll(pos);
                    e.Handled = true;
                }
                else
                {
                    // Left button is no longer pressed, finalize the drag
                    FinalizeClipDrag(e.GetPosition(MainScrollViewer), null, false);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Ends a clip drag at the tunnelling stage, so the drop is applied before elements under
        /// the pointer handle the release.
        /// </summary>
        private void MainScrollViewer_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isDraggingClip)
            {
                FinalizeClipDrag(e.GetPosition(MainScrollViewer), null, false);
                e.Handled = true;
            }
        }
    }
}
