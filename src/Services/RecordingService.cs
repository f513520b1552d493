using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PeltaTix.Helpers;
using PeltaTix.Models;

namespace PeltaTix.Services
{
    /// <summary>
    /// Records the screen the way streaming captures it: ffmpeg's gdigrab over the config's area,
    /// the microphone through dshow and system audio through a WASAPI loopback pipe. Each pause
    /// ends a segment and each resume starts one; stop joins them into the output file and, when
    /// auto-zoom zoomed in, renders the zoom onto it. RecordingFinished carries the saved path,
    /// RecordingFailed the reason.
    /// </summary>
    public class RecordingService : IDisposable
    {
        public event EventHandler<string>? RecordingFinished;
        public event EventHandler<string>? RecordingFailed;

        public bool IsRecording { get; private set; }
        public bool IsPaused { get; private set; }
        public AutoZoomEngine? AutoZoomEngine { get; private set; }
        /// <summary>Bytes recorded so far: the segments written and the one being written.</summary>
        public long RecordedBytes => _segments.Where(File.Exists).Sum(f => new FileInfo(f).Length);

        private RecordingConfig? _config;
        private string _outputPath = string.Empty;
        private string _segmentDir = string.Empty;
        private readonly List<string> _segments = new List<string>();
        private Process? _ffmpeg;
        private LoopbackAudioPipe? _systemAudio;
        private readonly ConcurrentQueue<string> _stderrTail = new ConcurrentQueue<string>();
        private readonly Stopwatch _recordedTime = new Stopwatch();
        private string _videoCodec = "libx264";
        private int _x, _y, _width, _height;
        private (bool Microphone, bool SystemAudio) _segmentAudio;
        private bool _segmentStarting, _pauseRequested;

        public RecordingService()
        {
            // The hardware encoder probe can take seconds on first use; it is done ahead of the
            // first recording.
            Task.Run(() => { try { FFmpegHelper.GetAvailableVideoEncoders(); } catch { } });
        }

        public async Task StartRecordingAsync(string outputPath, RecordingConfig config)
        {
            if (IsRecording) return;
            if (FFmpegHelper.GetFFmpegPath() == null)
            {
                Fail("FFmpeg was not found. Install FFmpeg or place ffmpeg.exe in the application folder.");
                return;
            }

            _config = config;
            _outputPath = outputPath;
            _segments.Clear();
            _segmentDir = Path.Combine(Path.GetTempPath(), "PeltaTix", "rec_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_segmentDir);

            (_x, _y, _width, _height) = GetCaptureArea(config);
            // yuv420p needs even sides.
            _width -= _width % 2;
            _height -= _height % 2;
            if (_width < 2 || _height < 2)
            {
                Fail("The capture area is empty.");
                return;
            }

            _videoCodec = config.IsHardwareEncodingEnabled ? await Task.Run(PickHardwareEncoder) : "libx264";

            _recordedTime.Reset();
            string? error = await StartSegmentAsync();
            if (error != null)
            {
                Fail(error);
                return;
            }

            IsRecording = true;
            IsPaused = false;

            AutoZoomEngine = new AutoZoomEngine(_x, _y, _width, _height, () => _recordedTime.Elapsed.TotalSeconds)
            {
                IsEnabled = config.IsRecordlyAutoZoomEnabled,
                // The click visual already draws a ripple at every click.
                ShowClickRipple = config.AutoZoomShowClickRipple && !config.IsMouseClickVisualEnabled
            };
            AutoZoomEngine.UpdateConfig(config.AutoZoomFactor, config.AutoZoomSpeed, config.AutoZoomIdleResetSeconds, config.AutoZoomFollowCursor, config.AutoZoomEffect);
            AutoZoomEngine.Start();
        }

        public async Task PauseRecordingAsync()
        {
            if (!IsRecording) return;
            if (IsPaused)
            {
                // A Pause that comes while a segment starts takes effect once it runs.
                if (_segmentStarting) _pauseRequested = true;
                return;
            }
            IsPaused = true;
            _recordedTime.Stop();
            await StopSegmentAsync();
        }

        public async Task ResumeRecordingAsync()
        {
            if (!IsRecording || !IsPaused) return;
            // A Resume made while a segment starts starts no second capture; it withdraws a Pause
            // made meanwhile.
            if (_segmentStarting)
            {
                _pauseRequested = false;
                return;
            }
            _segmentStarting = true;
            string? error = await StartSegmentAsync();
            bool pause = _pauseRequested;
            _segmentStarting = _pauseRequested = false;
            if (error != null)
            {
                // What was recorded before the pause is still saved.
                await StopRecordingAsync();
                return;
            }
            if (!IsRecording)
            {
                // Stop came while this segment was starting: its capture is ended and not kept.
                string started = _segments[^1];
                await StopSegmentAsync();
                try { File.Delete(started); } catch { }
                return;
            }
            IsPaused = false;
            if (pause) await PauseRecordingAsync();
            // An audio change made while this segment was starting is applied now.
            else if (_segmentAudio != (_config!.RecordMicrophone, _config.RecordSystemAudio)) await RestartSegmentAsync();
        }

        /// <summary>Ends the segment and starts the next; a Pause made meanwhile waits for it.</summary>
        private async Task RestartSegmentAsync()
        {
            _segmentStarting = true;
            await PauseRecordingAsync();
            _segmentStarting = false;
            await ResumeRecordingAsync();
        }

        public async Task StopRecordingAsync()
        {
            if (!IsRecording) return;
            IsRecording = false;
            _recordedTime.Stop();
            var engine = AutoZoomEngine;
            engine?.Stop();
            if (!IsPaused) await StopSegmentAsync();
            IsPaused = false;

            var segments = _segments.Where(f => File.Exists(f) && new FileInfo(f).Length > 0).ToList();
            if (segments.Count == 0)
            {
                Fail("No video was recorded. " + StderrSummary());
                return;
            }

            bool zoom = engine != null && engine.HasZoom;
            string joined = zoom ? Path.Combine(_segmentDir, "joined" + Path.GetExtension(_outputPath)) : _outputPath;
            var result = await FFmpegHelper.ConcatSegmentsAsync(segments, joined, fps: _config?.FrameRate ?? 60);
            if (!result.Success)
            {
                Fail("Joining the recorded parts failed; they are kept in " + _segmentDir + ". " + result.Details, keepSegments: true);
                return;
            }

            if (zoom)
            {
                var zoomed = await AutoZoomEngine.ApplyAsync(joined, _outputPath, engine!.Keyframes, _width, _height, _config?.FrameRate ?? 60);
                if (!zoomed.Success)
                {
                    // The recording is kept without the zoom rather than lost.
                    File.Copy(joined, _outputPath, true);
                }
            }

            CleanupSegments();
            AutoZoomEngine = null;
            RecordingFinished?.Invoke(this, _outputPath);
        }

        /// <summary>
        /// A change of the microphone or system-audio choice while recording ends the segment and
        /// starts the next one with the new audio; while paused, or while a segment is starting,
        /// the resume takes it.
        /// </summary>
        public async Task SetAudioAsync(bool microphone, bool systemAudio)
        {
            if (!IsRecording || (_config!.RecordMicrophone == microphone && _config.RecordSystemAudio == systemAudio)) return;
            _config.RecordMicrophone = microphone;
            _config.RecordSystemAudio = systemAudio;
            if (IsPaused) return;
            await RestartSegmentAsync();
        }

        public void SetAutoZoomEnabled(bool enabled)
        {
            if (AutoZoomEngine != null) AutoZoomEngine.IsEnabled = enabled;
        }

        /// <summary>
        /// Saves one frame of the config's area (or its window's current bounds) as an image; the
        /// format follows the path's extension. Throws when ffmpeg is missing or fails.
        /// </summary>
        public async Task CaptureScreenshotAsync(string path, RecordingConfig config)
        {
            string? ffmpegPath = FFmpegHelper.GetFFmpegPath();
            if (ffmpegPath == null) throw new InvalidOperationException("FFmpeg was not found.");

            var (x, y, w, h) = GetCaptureArea(config);
            if (w < 1 || h < 1) throw new InvalidOperationException("The capture area is empty.");
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string quality = ext == ".jpg" || ext == ".jpeg" ? "-q:v 2 " : "";

            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-hide_banner -loglevel error -y -f gdigrab -draw_mouse {(config.CaptureMouseCursor ? 1 : 0)} -offset_x {x} -offset_y {y} -video_size {w}x{h} -i desktop -frames:v 1 -update 1 {quality}\"{path}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("FFmpeg could not be started.");
            string errorOutput = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorOutput) ? "FFmpeg could not capture the screen." : errorOutput.Trim());
        }

        /// <summary>
        /// A window is captured at its current bounds, the other modes at the config's rectangle,
        /// both in physical pixels.
        /// </summary>
        private static (int X, int Y, int Width, int Height) GetCaptureArea(RecordingConfig config)
        {
            if (config.WindowHandle != IntPtr.Zero)
            {
                var r = WindowHelper.GetWindowBounds(config.WindowHandle);
                if (r.Width > 0 && r.Height > 0) return (r.Left, r.Top, r.Width, r.Height);
            }
            var rect = config.Rect;
            if (rect.IsEmpty) return (0, 0, 0, 0);
            return ((int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Round(rect.Width), (int)Math.Round(rect.Height));
        }

        private static string PickHardwareEncoder()
        {
            var available = FFmpegHelper.GetAvailableVideoEncoders();
            foreach (var encoder in new[] { "h264_nvenc", "h264_amf", "h264_qsv", "h264_mf" })
            {
                if (available.Contains(encoder)) return encoder;
            }
            return "libx264";
        }

        /// <summary>
        /// Starts ffmpeg on the next segment file. Returns null once it is running, else the reason
        /// it did not start.
        /// </summary>
        private async Task<string?> StartSegmentAsync()
        {
            var config = _config!;
            string? ffmpegPath = FFmpegHelper.GetFFmpegPath();
            if (ffmpegPath == null) return "FFmpeg was not found.";

            // A window may have moved while paused: it is followed, at the first segment's size so
            // the parts can be joined.
            if (config.WindowHandle != IntPtr.Zero && _segments.Count > 0)
            {
                var (wx, wy, _, _) = GetCaptureArea(config);
                _x = wx;
                _y = wy;
            }

            string segmentPath = Path.Combine(_segmentDir, $"seg{_segments.Count}{Path.GetExtension(_outputPath)}");

            string? systemAudioInput = null;
            _segmentAudio = (config.RecordMicrophone, config.RecordSystemAudio);
            if (config.RecordSystemAudio)
            {
                _systemAudio = LoopbackAudioPipe.TryCreate();
                systemAudioInput = _systemAudio?.InputArgs;
            }

            while (_stderrTail.TryDequeue(out _)) { }
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = BuildArguments(config, systemAudioInput, segmentPath),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };

            Process process;
            try
            {
                process = Process.Start(startInfo) ?? throw new InvalidOperationException("FFmpeg could not be started.");
            }
            catch (Exception ex)
            {
                ReleaseSystemAudio();
                return ex.Message;
            }
            process.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                _stderrTail.Enqueue(e.Data);
                while (_stderrTail.Count > 20 && _stderrTail.TryDequeue(out _)) { }
            };
            process.BeginErrorReadLine();
            _systemAudio?.Start();
            // The recorded-time clock runs with the segment, so auto-zoom times match the video.
            _recordedTime.Start();

            // Bad devices or arguments end ffmpeg within a moment.
            await Task.WhenAny(process.WaitForExitAsync(), Task.Delay(1500));
            if (process.HasExited)
            {
                _recordedTime.Stop();
                process.Dispose();
                ReleaseSystemAudio();
                return "FFmpeg could not start recording. " + StderrSummary();
            }

            _segments.Add(segmentPath);
            _ffmpeg = process;
            process.EnableRaisingEvents = true;
            process.Exited += OnFfmpegExited;
            if (process.HasExited) OnFfmpegExited(process, EventArgs.Empty);
            return null;
        }

        private string BuildArguments(RecordingConfig config, string? systemAudioInput, string outputPath)
        {
            int fps = config.FrameRate > 0 ? config.FrameRate : 60;
            int bitrate = config.VideoBitrate > 0 ? config.VideoBitrate : 8000;
            var args = new System.Text.StringBuilder("-hide_banner -y ");
            args.Append($"-thread_queue_size 1024 -f gdigrab -rtbufsize 1024M -framerate {fps} -draw_mouse {(config.CaptureMouseCursor ? 1 : 0)} ");
            args.Append($"-offset_x {_x} -offset_y {_y} -video_size {_width}x{_height} -i desktop ");

            int input = 1, micIdx = -1, systemIdx = -1;
            if (config.RecordMicrophone && !string.IsNullOrWhiteSpace(config.SelectedMicrophone))
            {
                micIdx = input++;
                args.Append($"-thread_queue_size 1024 -f dshow -rtbufsize 512M -i audio=\"{config.SelectedMicrophone.Replace("\"", "\\\"")}\" ");
            }
            if (!string.IsNullOrEmpty(systemAudioInput))
            {
                systemIdx = input++;
                args.Append($"-thread_queue_size 1024 {systemAudioInput} ");
            }
            // afftdn takes the reduction in dB: level 50 gives 20 dB.
            string micFilter = micIdx >= 0 && config.IsNoiseReductionEnabled
                ? $"afftdn=nr={Math.Clamp(config.NoiseReductionLevel * 0.4, 1, 97).ToString(System.Globalization.CultureInfo.InvariantCulture)},"
                : "";
            if (micIdx < 0 && systemIdx < 0)
            {
                // Every part needs an audio track to be joined, so a silent one stands in.
                args.Append("-f lavfi -i anullsrc=channel_layout=stereo:sample_rate=48000 ");
                micIdx = input++;
            }
            string audioGraph;
            if (micIdx >= 0 && systemIdx >= 0)
                audioGraph = $"[{micIdx}:a]{micFilter}aresample=48000[am];[{systemIdx}:a]aresample=48000[as];[am][as]amix=inputs=2:duration=longest:dropout_transition=2,aresample=async=1000[aout]";
            else
                audioGraph = $"[{(micIdx >= 0 ? micIdx : systemIdx)}:a]{micFilter}aresample=48000,aresample=async=1000[aout]";
            args.Append($"-filter_complex \"{audioGraph}\" -map 0:v -map \"[aout]\" ");

            string speed = _videoCodec switch
            {
                "h264_nvenc" => "-preset p4 ",
                "h264_qsv" => "-preset veryfast ",
                "h264_amf" => "-quality speed ",
                "h264_mf" => "",
                _ => "-preset ultrafast "
            };
            args.Append($"-c:v {_videoCodec} {speed}-pix_fmt yuv420p -b:v {bitrate}k -maxrate {bitrate}k -bufsize {bitrate * 2}k -r {fps} ");
            args.Append($"-c:a aac -b:a 192k -ar 48000 -ac 2 \"{outputPath}\"");
            return args.ToString();
        }

        /// <summary>
        /// Asks ffmpeg to finish the current segment ('q' on stdin) so the file is closed properly.
        /// </summary>
        private async Task StopSegmentAsync()
        {
            var process = _ffmpeg;
            _ffmpeg = null;
            if (process != null)
            {
                process.Exited -= OnFfmpegExited;
                try
                {
                    process.StandardInput.Write("q");
                    process.StandardInput.Flush();
                    process.StandardInput.Close();
                }
                catch { }
                await Task.WhenAny(process.WaitForExitAsync(), Task.Delay(10000));
                if (!process.HasExited)
                {
                    try { process.Kill(true); } catch { }
                }
                process.Dispose();
            }
            ReleaseSystemAudio();
        }

        private void OnFfmpegExited(object? sender, EventArgs e)
        {
            if (sender != _ffmpeg || !IsRecording) return;
            _ffmpeg = null;
            Fail("Recording stopped unexpectedly. " + StderrSummary());
        }

        private string StderrSummary() => string.Join(" ", _stderrTail.ToArray().TakeLast(3));

        private void Fail(string reason, bool keepSegments = false)
        {
            var process = _ffmpeg;
            _ffmpeg = null;
            if (process != null)
            {
                process.Exited -= OnFfmpegExited;
                try { if (!process.HasExited) process.Kill(true); } catch { }
                process.Dispose();
            }
            ReleaseSystemAudio();
            AutoZoomEngine?.Stop();
            AutoZoomEngine = null;
            _recordedTime.Reset();
            IsRecording = false;
            IsPaused = false;
            if (!keepSegments) CleanupSegments();
            RecordingFailed?.Invoke(this, reason);
        }

        private void ReleaseSystemAudio()
        {
            _systemAudio?.Dispose();
            _systemAudio = null;
        }

        private void CleanupSegments()
        {
            try
            {
                if (!string.IsNullOrEmpty(_segmentDir) && Directory.Exists(_segmentDir)) Directory.Delete(_segmentDir, true);
            }
            catch { }
        }

        /// <summary>
        /// Ends a running capture without saving; the app is closing.
        /// </summary>
        public void Dispose()
        {
            var process = _ffmpeg;
            _ffmpeg = null;
            if (process != null)
            {
                process.Exited -= OnFfmpegExited;
                try
                {
                    process.StandardInput.Write("q");
                    process.StandardInput.Close();
                    if (!process.WaitForExit(3000)) process.Kill(true);
                }
                catch { }
                process.Dispose();
            }
            ReleaseSystemAudio();
            AutoZoomEngine?.Stop();
            AutoZoomEngine = null;
            IsRecording = false;
        }

        /// <summary>
        /// System audio as streaming takes it: WASAPI loopback written to a named pipe that ffmpeg
        /// reads as raw PCM. Loopback delivers nothing while the system is silent, so the gaps are
        /// filled with silence to keep the audio in step with the video.
        /// </summary>
        private sealed class LoopbackAudioPipe : IDisposable
        {
            private readonly WasapiLoopbackCapture _capture;
            private readonly NamedPipeServerStream _pipe;
            private readonly Stopwatch _clock = new Stopwatch();
            private readonly Timer _silenceTimer;
            private readonly object _lock = new object();
            private long _written;
            private bool _connected;

            public string InputArgs { get; }

            private LoopbackAudioPipe()
            {
                _capture = new WasapiLoopbackCapture();
                var format = _capture.WaveFormat;
                string name = "px_rec_desktop_audio_" + Guid.NewGuid().ToString("N");
                _pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // The shared-mode mix format is 32-bit float on current Windows.
                string codec = format.BitsPerSample == 32 ? "f32le" : format.BitsPerSample == 24 ? "s24le" : "s16le";
                InputArgs = $"-f {codec} -ar {format.SampleRate} -ac {format.Channels} -i \"\\\\.\\pipe\\{name}\"";
                _capture.DataAvailable += (s, e) => Write(e.Buffer, e.BytesRecorded);
                _silenceTimer = new Timer(_ => FillSilence(), null, Timeout.Infinite, Timeout.Infinite);
            }

            /// <summary>Null when there is no playback device.</summary>
            public static LoopbackAudioPipe? TryCreate()
            {
                try
                {
                    using (var enumerator = new MMDeviceEnumerator())
                    {
                        if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return null;
                    }
                    return new LoopbackAudioPipe();
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>Capture begins once ffmpeg has opened the pipe.</summary>
            public void Start()
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _pipe.WaitForConnectionAsync();
                        lock (_lock)
                        {
                            _connected = true;
                            _clock.Start();
                        }
                        _capture.StartRecording();
                        _silenceTimer.Change(100, 100);
                    }
                    catch { }
                });
            }

            private void Write(byte[] buffer, int count)
            {
                lock (_lock)
                {
                    if (!_connected || count <= 0) return;
                    try
                    {
                        _pipe.Write(buffer, 0, count);
                        _written += count;
                    }
                    catch
                    {
                        _connected = false;
                    }
                }
            }

            /// <summary>
            /// Tops the stream up with zeros to 200 ms behind real time, which leaves room for the
            /// next captured buffer.
            /// </summary>
            private void FillSilence()
            {
                var format = _capture.WaveFormat;
                lock (_lock)
                {
                    long expected = (long)((_clock.Elapsed.TotalSeconds - 0.2) * format.AverageBytesPerSecond);
                    expected -= expected % format.BlockAlign;
                    long missing = expected - _written;
                    if (missing > 0) Write(new byte[missing], (int)missing);
                }
            }

            public void Dispose()
            {
                _silenceTimer.Dispose();
                lock (_lock) _connected = false;
                try { _capture.StopRecording(); } catch { }
                try { _capture.Dispose(); } catch { }
                try { _pipe.Dispose(); } catch { }
            }
        }
    }
}
