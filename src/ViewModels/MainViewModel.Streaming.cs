/*
 * Drives live streaming and a few related controls of the main view model. It builds one FFmpeg
 * command line from the current settings, starts it through StartStreamProcess, tears it down
 * again, and turns FFmpeg progress lines into the telemetry shown in the UI. StartStopStreaming
 * toggles between the two states; on start it calls StartStreamingSessionAsync, which picks audio
 * sources (pipes first, then capture devices), a base video input, overlay cameras, an encoder and
 * the outputs, tracking FFmpeg input indices as it appends each -i. Stopping clears the shared
 * process, pipe and capture fields at once and releases them on a background task, and
 * _isStoppingStream blocks a new start until that task ends. _streamRetryCount is shared with the
 * reconnect path: a fresh start zeroes it, a reconnect leaves it alone, and
 * ParseStreamTelemetryLine zeroes it once frames flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Management;

using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PeltaTix.Models;
using Size = System.Windows.Size;
using PeltaTix.Services;
using PeltaTix.Helpers;
using PeltaTix.Views;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Appends a colour stop that copies the last stop's colour, or #000000 when the list is
        /// empty, so a new stop continues from the end of the existing gradient. Each new item gets
        /// a PropertyChanged handler that refreshes the watermark overlay and saves settings on
        /// every edit of that item.
        /// </summary>
        private void AddGradientColor()
        {
            var lastColor = TickerGradientColors.LastOrDefault()?.Color ?? "#000000";
            var newItem = new GradientColorItem(lastColor);
            newItem.PropertyChanged += (s, e) => {
                UpdateWatermarkOverlay();
                SaveSettings();
            };
            TickerGradientColors.Add(newItem);
        }

        /// <summary>
        /// Removes a colour stop only while more than one exists, so the gradient never becomes
        /// empty; with one left, that item is recoloured instead. A parameter that is not a
        /// GradientColorItem is ignored.
        /// </summary>
        private void RemoveGradientColor(object? parameter)
        {
            if (parameter is GradientColorItem item)
            {
                if (TickerGradientColors.Count > 1)
                {
                    TickerGradientColors.Remove(item);
                }
                else
                {
                    item.Color = "#CC1B1B"; // Reset to default if only one remains
                    UpdateWatermarkOverlay();
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Toggles pause for an active recording and does nothing when not recording. Pause time
        /// accumulates in _totalPausedDuration: pausing stamps _pauseStartTime and resuming adds
        /// the elapsed span, e.g. a pause at 10:00:00 resumed at 10:00:45 adds 45 s.
        /// </summary>
        private async Task PauseResumeRecording()
        {
            if (!IsRecording) return;

            if (IsPaused)
            {
                // The service call is awaited before any state changes, so IsPaused and the status
                // text flip only after the call returns without throwing.
                await _recordingService.ResumeRecordingAsync();
                // Without a recorded pause start, resuming adds nothing to the paused total.
                if (_pauseStartTime.HasValue)
                {
                    _totalPausedDuration += DateTime.Now - _pauseStartTime.Value;
                    _pauseStartTime = null;
                }
                IsPaused = false;
                StatusText = "Recording...";
            }
            else
            {
                await _recordingService.PauseRecordingAsync();
                _pauseStartTime = DateTime.Now;
                IsPaused = true;
                StatusText = "Paused";
            }
        }



        /// <summary>
        /// Starts or stops the stream depending on IsStreaming. A start request made while a
        /// previous stop is still cleaning up returns without effect.
        /// </summary>
        private async Task StartStopStreaming()
        {
            if (IsStreaming)
            {
                // Stop Streaming
                _isStoppingStream = true;
                // The retry counter stays at 5 while the stop runs and is set back to 0 in the
                // cleanup task's finally, together with _isStoppingStream.
                _streamRetryCount = 5;

                // State and telemetry are reset on the calling thread right away, before any slow
                // teardown, so the UI shows the stream as stopped immediately.
                IsStreaming = false;
                StreamStatusText = "Stream Stopped";
                StreamStatusColor = Brushes.Gray;
                ResetStreamTelemetry();
                _streamDesktopAudioPipeConnected = false;
                _streamMicAudioPipeConnected = false;

                // Take ownership of resources and clear class members instantly
                var proc = _ffmpegProcess;
                // Each field is copied to a local and nulled before the background task runs. The
                // task then owns these objects, and a later start sees empty fields rather than
                // handles that are being disposed.
                _ffmpegProcess = null;

                var desktopCapture = _streamDesktopAudioCapture;
                _streamDesktopAudioCapture = null;
                var desktopPipe = _streamDesktopAudioPipe;
                _streamDesktopAudioPipe = null;
                _streamDesktopAudioPipeName = null;

                var micCapture = _streamMicAudioCapture;
                _streamMicAudioCapture = null;
                var micPipe = _streamMicAudioPipe;
                _streamMicAudioPipe = null;
                _streamMicAudioPipeName = null;

                // Clean up streams and processes on background thread to prevent UI freezing
                _ = Task.Run(() =>
                {
                    try
                    {
                        // The pipes are disposed before FFmpeg is told to quit; each step has its
                        // own try, so one failure does not skip the next.
                        try { desktopPipe?.Dispose(); } catch { }
                        try { micPipe?.Dispose(); } catch { }

                        if (proc != null)
                        {
                            // Turning off EnableRaisingEvents keeps the Exited event from firing
                            // for this deliberate stop, and CancelErrorRead ends the asynchronous
                            // stderr read.
                            try { proc.EnableRaisingEvents = false; } catch { }
                            try { proc.CancelErrorRead(); } catch { }

                            if (!proc.HasExited)
                            {
                                // 'q' on stdin asks FFmpeg to finish, so the recorded file gets
                                // its trailer. It gets 10 s before Kill(true) ends it along with
                                // its child processes.
                                try { proc.StandardInput.Write('q'); proc.StandardInput.Close(); } catch { }
                                try
                                {
                                    if (!proc.WaitForExit(10000))
                                    {
                                        proc.Kill(true);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        // The finally runs even when the shutdown steps throw, so the process
                        // handle and both capture devices are released and the stopping flag is
                        // cleared in every case.
                        try { proc?.Dispose(); } catch { }

                        if (desktopCapture != null)
                        {
                            // Handlers are detached before StopRecording, so stopping the capture
                            // does not call this view model's DataAvailable or RecordingStopped
                            // handlers.
                            try { desktopCapture.DataAvailable -= StreamDesktopAudioCapture_DataAvailable; } catch { }
                            try { desktopCapture.RecordingStopped -= StreamDesktopAudioCapture_RecordingStopped; } catch { }
                            try { desktopCapture.StopRecording(); } catch { }
                            try { desktopCapture.Dispose(); } catch { }
                        }

                        if (micCapture != null)
                        {
                            try { micCapture.DataAvailable -= StreamMicAudioCapture_DataAvailable; } catch { }
                            try { micCapture.RecordingStopped -= StreamMicAudioCapture_RecordingStopped; } catch { }
                            try { micCapture.StopRecording(); } catch { }
                            try { micCapture.Dispose(); } catch { }
                        }

                        // Clearing _isStoppingStream last re-enables starting; until this point
                        // StartStopStreaming ignores start requests.
                        _streamRetryCount = 0;
                        _isStoppingStream = false;
                    }
                });
                return;
            }

            // Prevent races while a previous process is shutting down
            if (_isStoppingStream) return;

            // A blocked workstation gets an error dialog showing BanReason, or a default reason
            // when it is null, and no session is started.
            if (IsDeviceBanned)
            {
                PeltaTix.Views.PXMessageBox.Show(
                    "Access Denied: This workstation has been blocked from using PX Recorder Pro by the administrator.\n\nReason: " + (BanReason ?? "Restricted by administrator."),
                    "Workstation Restricted",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return;
            }

            // Start Streaming Session
            _isStoppingStream = false;
            // A fresh start zeroes the retry counter and passes isReconnect false, so validation
            // problems are shown in dialogs.
            _streamRetryCount = 0;
            await StartStreamingSessionAsync(false);
        }

        /// <summary>
        /// Builds and launches one FFmpeg process for the stream. With isReconnect true, validation
        /// failures return silently, the start log is not rewritten, the retry counter is left
        /// alone and any hardware encoder is replaced by libx264. The outer try covers preparing
        /// the inputs; the inner try covers only starting the process.
        /// </summary>
        private async Task StartStreamingSessionAsync(bool isReconnect = false)
        {
            try
            {
                var key = (StreamKey ?? string.Empty).Trim();
                var baseUrl = (StreamServerUrl ?? string.Empty).Trim();

                // A server URL is always required; the key may be empty only for the Custom
                // platform, where the URL is then used as it is.
                if (string.IsNullOrEmpty(baseUrl) || (string.IsNullOrEmpty(key) && _streamPlatform != "Custom"))
                {
                    if (!isReconnect)
                    {
                        StreamStatusText = "Error: Missing URL or Key";
                        StreamStatusColor = Brushes.Red;
                        PeltaTix.Views.PXMessageBox.Show($"Please enter both Stream Server URL and Stream Key for {PlatformDisplayName}.", "Missing Configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return;
                }

                // The FFmpeg path must resolve before anything else is prepared. On a fresh start
                // the user may open the download page through the shell, and a failed launch is
                // ignored.
                if (string.IsNullOrEmpty(FFmpegHelper.GetFFmpegPath()))
                {
                    if (!isReconnect)
                    {
                        StreamStatusText = "Error: FFmpeg missing";
                        StreamStatusColor = Brushes.Red;
                        if (PeltaTix.Views.PXMessageBox.Show(
                            "FFmpeg is not installed or not found.\n\nPlease install FFmpeg and add it to your system PATH, or place ffmpeg.exe in the application folder.\n\nWould you like to open the FFmpeg download page?",
                            "FFmpeg Required",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Error) == MessageBoxResult.Yes)
                        {
                            try
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://ffmpeg.org/download.html") { UseShellExecute = true });
                            }
                            catch { }
                        }
                    }
                    return;
                }

                var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var logPath = Path.Combine(desktopDir, "px_stream_error_log.txt");
                // The desktop log is overwritten only on a fresh start, so later reconnect
                // attempts append their warnings to the same file.
                if (!isReconnect)
                {
                    try { File.WriteAllText(logPath, $"PX Recorder - Stream Start Log [{DateTime.Now}]\n" + "================================================\n"); } catch { }
                }

                // Joins URL and key with exactly one slash: a base ending in '/' gets the key
                // appended directly, otherwise a slash is inserted, e.g. base .../app and key abc
                // give .../app/abc. An empty key leaves the base unchanged.
                var fullUrl = string.IsNullOrEmpty(key) ? baseUrl
                    : (baseUrl.EndsWith("/") ? baseUrl + key : baseUrl + "/" + key);

                int bitrate = 4500;
                // A non-numeric StreamBitrate falls back to 4500; the value is used in kbps for
                // -b:v, -maxrate and -bufsize.
                if (!int.TryParse(StreamBitrate, out bitrate))
                    bitrate = 4500;

                var streamWarnings = new List<string>();

                string micInput = "";
                string desktopAudioInput = "";
                int audioSourceCount = 0;

                // Device names are read once here and reused for both microphone and camera
                // resolution below.
                var availableMicrophones = GetAudioInputDeviceNames();
                var availableCameras = GetVideoDeviceNames();

                // ─────────── Audio Pipes ───────────
                if (StreamAudioEnabled)
                {
                    // A pipe is preferred; Item1 holds the FFmpeg input arguments for it, and an
                    // empty value means no pipe, so the code falls back to a DirectShow microphone
                    // opened by name.
                    var micPipeInput = await PrepareMicAudioPipeAsync();
                    if (!string.IsNullOrEmpty(micPipeInput.Item1))
                    {
                        micInput = micPipeInput.Item1;
                        audioSourceCount++;
                    }
                    else
                    {
                        var micName = ResolvePreferredMicrophoneName(availableMicrophones);
                        if (!string.IsNullOrEmpty(micName))
                        {
                            // The resolved device name is written back to SelectedMicrophone when
                            // it differs, ignoring case.
                            if (!string.Equals(SelectedMicrophone, micName, StringComparison.OrdinalIgnoreCase))
                            {
                                SelectedMicrophone = micName;
                            }

                            // Double quotes in the device name are backslash-escaped because the
                            // name sits inside the quoted audio="..." argument.
                            var safeMic = micName.Replace("\"", "\\\"");
                            micInput = $"-f dshow -rtbufsize 512M -i audio=\"{safeMic}\"";
                            audioSourceCount++;
                        }
                        else
                        {
                            streamWarnings.Add("No valid microphone device found. Continuing without microphone audio.");
                        }
                    }
                }

                // Desktop audio has no device fallback: without a pipe it is only recorded as a
                // warning.
                if (StreamDesktopAudio)
                {
                    var desktopPipeInput = await PrepareDesktopAudioPipeAsync();
                    if (!string.IsNullOrEmpty(desktopPipeInput.Item1))
                    {
                        desktopAudioInput = desktopPipeInput.Item1;
                        audioSourceCount++;
                    }
                    else
                    {
                        streamWarnings.Add("Desktop audio is unavailable on this PC right now. Continuing without desktop audio.");
                    }
                }

                // ─────────── Camera Overlay ───────────
                var streamingCameras = MultiCameraSources
                    .Where(c => c.IsStreamEnabled && IsUsableStreamingCamera(c, availableCameras))
                    .ToList();

                // A mobile source counts when it is online or a phone is connected, and finding
                // one starts the mobile bridge server before FFmpeg is launched.
                var mobileSource = MultiCameraSources.FirstOrDefault(c => c.Type == CameraSourceType.Mobile && (c.IsOnline || HasConnectedPhone));
                if (mobileSource != null)
                    StartMobileBridgeServer();

                // ─── RESILIENT FALLBACK ───
                var preferredCameraName = ResolvePreferredCameraName(availableCameras);
                PeltaTix.Models.CameraSourceModel? preferredCamera = !string.IsNullOrEmpty(preferredCameraName)
                    ? MultiCameraSources.FirstOrDefault(c => string.Equals(c.Name, preferredCameraName, StringComparison.OrdinalIgnoreCase))
                    : null;
                
                // When the preferred name matches no configured source, a new local-hardware model
                // is created for that name, typed Preset when the name contains the preset camera
                // text and Local otherwise.
                if (preferredCamera == null && !string.IsNullOrEmpty(preferredCameraName))
                {
                    preferredCamera = new PeltaTix.Models.CameraSourceModel
                    {
                        Name = preferredCameraName,
                        SourceType = "Local Hardware",
                        Type = preferredCameraName.Contains("PX Studio Camera", StringComparison.OrdinalIgnoreCase) ? CameraSourceType.Preset : CameraSourceType.Local,
                        IsOnline = true
                    };
                }

                // A mobile primary camera, or a selected camera whose name contains Mobile or
                // Phone, lets the mobile source replace the resolved camera whenever one exists.
                if (PrimaryCamera?.Type == CameraSourceType.Mobile || 
                    (!string.IsNullOrEmpty(SelectedCamera) && (SelectedCamera.Contains("Mobile", StringComparison.OrdinalIgnoreCase) || SelectedCamera.Contains("Phone", StringComparison.OrdinalIgnoreCase))))
                {
                    if (mobileSource != null) preferredCamera = mobileSource;
                }

                if (preferredCamera == null)
                {
                    if (mobileSource != null)
                        preferredCamera = mobileSource;
                }
                // ──────────────────────────

                if (StreamCamera && streamingCameras.Count == 0 && preferredCamera != null)
                {
                    // With the overlay camera enabled and no source flagged for streaming, the
                    // preferred camera is used. This list's first entry may then become the base
                    // video below.
                    streamingCameras.Add(preferredCamera);
                }
                else if (StreamCamera && streamingCameras.Count == 0)
                {
                    streamWarnings.Add("Overlay camera is enabled, but no valid camera source is available.");
                }
                // When any camera will feed the stream, an enabled webcam preview is switched off
                // and a one-second pause passes before FFmpeg is started.
                if (IsWebcamEnabled)
                {
                    if (StreamCamera || streamingCameras.Count > 0)
                    {
                        IsWebcamEnabled = false;
                        await Task.Delay(1000);
                    }
                }
                var inputArgs = new System.Text.StringBuilder();
                var filterComplex = new System.Text.StringBuilder();
                int inputIdx = 0;

                string streamRes = "1280:720";
                // Maps the resolution index to a W:H pair for the scale filter. Index 5 uses the
                // custom fields only when both parse as positive integers, e.g. 2560 and 1440 give
                // 2560:1440; any failure, or an unknown index, keeps 1280:720.
                switch (StreamResolutionIndex)
                {
                    case 0: streamRes = "7680:4320"; break;
                    case 1: streamRes = "3840:2160"; break;
                    case 2: streamRes = "1920:1080"; break;
                    case 3: streamRes = "1280:720"; break;
                    case 4: streamRes = "854:480"; break;
                    case 5:
                        if (int.TryParse(StreamCustomWidth, out int customW) && int.TryParse(StreamCustomHeight, out int customH) && customW > 0 && customH > 0)
                            streamRes = $"{customW}:{customH}";
                        else
                            streamRes = "1280:720";
                        break;
                }

                int streamFps = 30;
                // Auto picks 60 fps for indices 3 and 4 (1280:720 and 854:480) and 30 for the
                // rest, custom resolution included. A custom FPS must be a positive integer, and
                // an unknown index keeps 30.
                switch (StreamFpsIndex)
                {
                    case 0: // Auto (based on resolution)
                        if (StreamResolutionIndex == 3 || StreamResolutionIndex == 4)
                            streamFps = 60; // 720p and 480p default to 60fps
                        else
                            streamFps = 30; // 8K, 4K, 1080p default to 30fps
                        break;
                    case 1: streamFps = 60; break; // 60 fps
                    case 2: streamFps = 50; break; // 50 fps
                    case 3: streamFps = 30; break; // 30 fps
                    case 4: streamFps = 25; break; // 25 fps
                    case 5: streamFps = 24; break; // 24 fps
                    case 6: streamFps = 15; break; // 15 fps
                    case 7: // Custom
                        if (int.TryParse(StreamCustomFps, out int customFps) && customFps > 0)
                            streamFps = customFps;
                        else
                            streamFps = 30;
                        break;
                }

                // 1. Base Video Source
                if (IsStreamVideoSource && StreamVideoPlaylist.Count > 0)
                {
                    // The playlist goes to a fixed file under the application data folder and is
                    // rewritten on every start.
                    var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder");
                    var playlistPath = Path.Combine(appDataPath, "playlist.txt");
                    Directory.CreateDirectory(appDataPath);

                    if (StreamVideoPlaylist.Count > 0)
                    {
                        using (var sw = new System.IO.StreamWriter(playlistPath))
                        {
                            foreach (var path in StreamVideoPlaylist)
                            {
                                // Single quotes in a path are written as '\'' to fit the concat
                                // demuxer's quoting, so a'b.mp4 becomes file 'a'\''b.mp4'.
                                sw.WriteLine($"file '{path.Replace("'", @"'\''")}'");
                            }
                        }
                        // -stream_loop -1 repeats the playlist without end, -re reads it at its
                        // native rate, and -safe 0 lets the list hold absolute paths.
                        string loopFlag = IsStreamLoop ? "-stream_loop -1 " : "";
                        inputArgs.Append($"-re {loopFlag}-f concat -safe 0 -i \"{playlistPath}\" ");
                        filterComplex.Append($"[0:v]scale={streamRes}[bg];");
                        inputIdx++;
                    }
                }
                else if (StreamScreen)
                {
                    // -thread_queue_size for resilience
                    inputArgs.Append($"-thread_queue_size 1024 -f gdigrab -rtbufsize 1024M -framerate {streamFps} -draw_mouse 1 -i desktop ");
                    // fast_bilinear trades scaling quality for speed; the playlist chain uses the
                    // default scaler instead.
                    filterComplex.Append($"[0:v]scale={streamRes}:flags=fast_bilinear[bg];"); 
                    inputIdx++;
                }
                else if (streamingCameras.Count > 0)
                {
                    // The first streaming camera becomes the base video source
                    var primaryCam = streamingCameras[0];
                    // Mobile sources and http or rtsp URLs are read as MJPEG; anything else is
                    // opened as a DirectShow video device by name, using Webcam when the name is
                    // null.
                    if (primaryCam.Type == CameraSourceType.Mobile || (!string.IsNullOrWhiteSpace(primaryCam.StreamUrl) && (primaryCam.StreamUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) || primaryCam.StreamUrl.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase))))
                    {
                        var primaryUrl = primaryCam.StreamUrl;
                        // A mobile source with no URL, or with a URL containing Phone, is pointed
                        // at the fixed loopback URL on port 8090.
                        if (primaryCam.Type == CameraSourceType.Mobile && (string.IsNullOrWhiteSpace(primaryUrl) || primaryUrl.Contains("Phone")))
                        {
                            primaryUrl = "http://127.0.0.1:8090/video";
                        }
                        inputArgs.Append($"-thread_queue_size 1024 -f mjpeg -i \"{primaryUrl.Replace("\"", "\\\"")}\" ");
                    }
                    else
                    {
                        var safeName = (primaryCam.Name ?? "Webcam").Replace("\"", "\\\"");
                        inputArgs.Append($"-thread_queue_size 1024 -f dshow -rtbufsize 1G -i video=\"{safeName}\" ");
                    }
                    filterComplex.Append($"[0:v]scale={streamRes}:flags=fast_bilinear[bg];");
                    inputIdx++;

                    // Remove the primary camera from overlay list to avoid duplicate rendering
                    streamingCameras.RemoveAt(0);
                }
                else // Black background fallback
                {
                    // The lavfi color source takes its size as WxH, so 1920:1080 becomes
                    // 1920x1080; a value without exactly one colon falls back to 1280x720.
                    var resParts = streamRes.Split(':');
                    string blackRes = "1280x720";
                    if (resParts.Length == 2)
                    {
                        blackRes = resParts[0] + "x" + resParts[1];
                    }
                    // -re paces the generated black frames in real time.
                    inputArgs.Append($"-re -f lavfi -i color=c=black:s={blackRes} ");
                    // Optimization: skip redundant scaling for black background
                    filterComplex.Append("[0:v]copy[bg];");
                    inputIdx++;
                }

                // Whichever base video won is FFmpeg input 0 and is labelled [bg]. Audio inputs
                // follow, each taking the next index, e.g. screen at 0, mic at 1 and desktop audio
                // at 2, with overlay cameras starting at 3.
                int videoIdx = inputIdx;
                int micIdx = -1;
                int desktopIdx = -1;

                if (!string.IsNullOrEmpty(micInput))
                {
                    micIdx = inputIdx;
                    inputArgs.Append($"-thread_queue_size 1024 {micInput} ");
                    inputIdx++;
                }

                if (!string.IsNullOrEmpty(desktopAudioInput))
                {
                    desktopIdx = inputIdx;
                    inputArgs.Append($"-thread_queue_size 1024 {desktopAudioInput} ");
                    inputIdx++;
                }

                // With no audio source, a silent 44.1 kHz stereo anullsrc input is added and
                // videoIdx is moved to it, so the fallback branch below reads its audio as
                // [videoIdx:a]. audioSourceCount becomes 1 to match.
                if (audioSourceCount == 0)
                {
                    inputArgs.Append("-f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100 ");
                    videoIdx = inputIdx;
                    inputIdx++;
                    audioSourceCount = 1;
                }

                // Volumes are percentages turned into factors and clamped to 0..2, e.g. 150 gives
                // 1.50 and 250 gives 2.00; a muted source gets 0.00.
                var micVolume = IsStreamMicMuted ? 0.0 : Math.Clamp(StreamMicVolume / 100.0, 0.0, 2.0);
                var desktopVolume = IsStreamDesktopAudioMuted ? 0.0 : Math.Clamp(StreamDesktopAudioVolume / 100.0, 0.0, 2.0);
                var audioMixFilter = "";
                
                // A pipe input passes through unchanged with acopy, since its samples already carry
                // the volume and mute; the volume filter applies only to other inputs.
                string micFilter = _streamMicAudioPipe != null ? "acopy" : $"volume={micVolume:0.00}";
                string desktopFilter = _streamDesktopAudioPipe != null ? "acopy" : $"volume={desktopVolume:0.00}";

                // Two sources are mixed with amix over the longer input. Each branch ends in
                // aresample=async=1000, which stretches or squeezes the audio to follow its
                // timestamps, and labels the result [outa]. Each string starts with ';' because it
                // is appended after the video chain.
                if (micIdx >= 0 && desktopIdx >= 0)
                {
                    audioMixFilter = $";[{micIdx}:a]{micFilter}[amic];[{desktopIdx}:a]{desktopFilter}[adesk];[amic][adesk]amix=inputs=2:duration=longest:dropout_transition=2,aresample=async=1000[outa]";
                }
                else if (micIdx >= 0)
                {
                    audioMixFilter = $";[{micIdx}:a]{micFilter},aresample=async=1000[outa]";
                }
                else if (desktopIdx >= 0)
                {
                    audioMixFilter = $";[{desktopIdx}:a]{desktopFilter},aresample=async=1000[outa]";
                }
                else
                {
                    audioMixFilter = $";[{videoIdx}:a]acopy,aresample=async=1000[outa]";
                }

                string videoOutputTag = "bg";

                // ─────────── Camera Overlay ───────────
                // Always ensure at least one camera source is available for overlay if enabled,
                // unless a camera already is the base video.
                if (StreamCamera && streamingCameras.Count == 0 && preferredCamera != null && (StreamScreen || IsStreamVideoSource && StreamVideoPlaylist.Count > 0))
                {
                    streamingCameras.Add(preferredCamera);
                }

                // overlayIdx is the index of the first camera input. BuildCameraOverlayLayout gets
                // it together with the camera count and returns the label that the final video
                // chain ends in.
                int overlayIdx = inputIdx;
                foreach (var cam in streamingCameras)
                {
                    // Overlay cameras become inputs the same way as a camera base source, one
                    // index each, in list order.
                    if (cam.Type == CameraSourceType.Mobile || (!string.IsNullOrWhiteSpace(cam.StreamUrl) && (cam.StreamUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) || cam.StreamUrl.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase))))
                    {
                        var url = cam.StreamUrl;
                        if (cam.Type == CameraSourceType.Mobile && (string.IsNullOrWhiteSpace(url) || url.Contains("Phone")))
                        {
                            url = "http://127.0.0.1:8090/video";
                        }
                        inputArgs.Append($"-thread_queue_size 1024 -f mjpeg -i \"{url.Replace("\"", "\\\"")}\" ");
                    }
                    else
                    {
                        var safeName = (cam.Name ?? "Webcam").Replace("\"", "\\\"");
                        inputArgs.Append($"-thread_queue_size 1024 -f dshow -rtbufsize 1G -i video=\"{safeName}\" ");
                    }
                    inputIdx++;
                }

                videoOutputTag = BuildCameraOverlayLayout(filterComplex, videoOutputTag, overlayIdx, streamingCameras.Count);



                // ─────────── Encoder Selection ───────────
                // Dynamically pick the best available hardware encoder at stream-time
                // instead of relying on cached recording encoder.
                string videoCodec = "libx264";
                var availableEncoders = FFmpegHelper.GetAvailableVideoEncoders();

                // Auto takes the first available of h264_nvenc, h264_amf, h264_qsv and h264_mf,
                // else libx264. An explicit hardware choice falls back to libx264 when its encoder
                // is missing; the AMF choice tries h264_mf first. An unknown index keeps libx264.
                switch (StreamEncoderIndex)
                {
                    case 0: // Auto — prefer NVENC > AMF > QSV > MF > libx264
                        if (availableEncoders.Contains("h264_nvenc"))       videoCodec = "h264_nvenc";
                        else if (availableEncoders.Contains("h264_amf"))    videoCodec = "h264_amf";
                        else if (availableEncoders.Contains("h264_qsv"))    videoCodec = "h264_qsv";
                        else if (availableEncoders.Contains("h264_mf"))     videoCodec = "h264_mf";
                        else videoCodec = "libx264";
                        break;
                    case 1: // Software
                        videoCodec = "libx264";
                        break;
                    case 2: // NVENC — verify availability at runtime
                        videoCodec = availableEncoders.Contains("h264_nvenc") ? "h264_nvenc" : "libx264";
                        break;
                    case 3: // QSV — Intel Quick Sync
                        videoCodec = availableEncoders.Contains("h264_qsv") ? "h264_qsv" : "libx264";
                        break;
                    case 4: // AMF — AMD, fall back to MF then libx264
                        videoCodec = availableEncoders.Contains("h264_amf") ? "h264_amf"
                                    : availableEncoders.Contains("h264_mf") ? "h264_mf" : "libx264";
                        break;
                }

                // On reconnect attempts, fall back to hardware-free libx264 to dodge
                // driver crashes from NVENC/QSV/AMF buffer exhaustion during retries.
                if (isReconnect && videoCodec != "libx264")
                {
                    videoCodec = "libx264";
                }

                string audioBitrate = "128k";
                // Indices 0 to 3 give 128k up to 320k; any other index keeps 128k.
                switch (StreamAudioBitrateIndex)
                {
                    case 0: audioBitrate = "128k"; break;
                    case 1: audioBitrate = "192k"; break;
                    case 2: audioBitrate = "256k"; break;
                    case 3: audioBitrate = "320k"; break;
                }


                // ─────────── Encoder-specific Preset Tuning ───────────
                string encoderSpeedArgs;
                // Speed options depend on the chosen encoder; each string ends with a space
                // because it is spliced in directly before -b:v.
                if (videoCodec == "h264_nvenc")
                {
                    // Ultra-low-latency tuning when zero latency is requested, low-latency otherwise
                    encoderSpeedArgs = IsStreamZeroLatency
                        ? "-preset p1 -tune ull "
                        : "-preset p4 -tune ll ";
                }
                else if (videoCodec == "h264_qsv")
                {
                    encoderSpeedArgs = "-preset veryfast ";
                }
                else if (videoCodec == "h264_amf")
                {
                    // Speed-oriented quality with constant bitrate rate control
                    encoderSpeedArgs = "-quality speed -rc cbr ";
                }
                else if (videoCodec == "h264_mf")
                {
                    // Windows Media Foundation hardware capture optimizations
                    encoderSpeedArgs = "-scenario live_streaming ";
                }
                else // libx264 & others
                {
                    var zeroLatencyTune = IsStreamZeroLatency ? "-tune zerolatency " : "";
                    encoderSpeedArgs = $"-preset ultrafast {zeroLatencyTune}";
                }

                // maxrate equals the bitrate and the buffer is twice it, e.g. 4500 gives -bufsize
                // 9000k. The GOP and minimum keyframe interval are two seconds of frames (30 fps
                // gives 60), and -sc_threshold 0 stops scene-cut keyframes, so keyframes stay on
                // that interval. Output is FLV to the full URL, with its quotes escaped.
                string videoEncodeArgs = $"-c:v {videoCodec} -pix_fmt yuv420p {encoderSpeedArgs}" +
                                         $"-b:v {bitrate}k -maxrate {bitrate}k -bufsize {bitrate * 2}k -r {streamFps} -g {streamFps * 2} -keyint_min {streamFps * 2} -sc_threshold 0 " +
                                         $"-c:a aac -b:a {audioBitrate} -ac 2 -ar 44100 -flvflags no_duration_filesize -f flv \"{fullUrl.Replace("\"", "\\\"")}\"";

                // Both stay empty without disk recording, so the command then carries only the
                // stream output.
                string localRecordArgs = "", localRecordSplit = "";
                if (IsRecordStreamToDiskEnabled)
                {
                    // An empty or nonexistent output path falls back to a recordings folder under
                    // the user's Videos folder, which is created when missing.
                    var outputDir = RecordingOutputPath;
                    if (string.IsNullOrWhiteSpace(outputDir) || !Directory.Exists(outputDir))
                    {
                        outputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings");
                        if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
                    }
                    // The timestamp in the file name, to the second, keeps successive sessions
                    // from reusing a name.
                    string streamFileName = $"PX_LiveStream_{DateTime.Now:yyyyMMdd_HHmmss}.mp4";
                    string streamOutputPath = Path.Combine(outputDir, streamFileName);
                    // split/asplit give [outv]/[outa] again for the stream and [recv]/[reca] for
                    // the file, which is encoded like the stream (filtered output cannot be
                    // stream-copied). -y keeps FFmpeg from stopping at its overwrite prompt.
                    localRecordSplit = ";[outv]split[outv][recv];[outa]asplit[outa][reca]";
                    // The file output reuses the stream's codec, speed options, bitrate and frame
                    // rate, but leaves out maxrate, bufsize and the keyframe settings.
                    localRecordArgs = $" -y -map \"[recv]\" -map \"[reca]\" -c:v {videoCodec} -pix_fmt yuv420p {encoderSpeedArgs}-b:v {bitrate}k -r {streamFps} -c:a aac -b:a {audioBitrate} -ac 2 -ar 44100 \"{streamOutputPath}\"";
                }

                // The last video label is copied to [outv], so the outputs map fixed labels
                // whatever the overlay layout returns.
                string finalArgs = $"{inputArgs}-filter_complex \"{filterComplex}[{videoOutputTag}]copy[outv]{audioMixFilter}{localRecordSplit}\" -map \"[outv]\" -map \"[outa]\" {videoEncodeArgs}{localRecordArgs}";

                // The command is composed as all inputs, then one filter graph holding the video
                // chain, the copy to [outv], the audio chain and the optional split, then the
                // mappings and stream encoder options, then the optional file output.
                try
                {
                    // Warnings gathered above go to the log but do not stop the stream.
                    if (streamWarnings.Count > 0)
                    {
                        try { File.AppendAllText(logPath, "Warnings:\n - " + string.Join("\n - ", streamWarnings) + "\n\n"); } catch { }
                    }

                    // Reset auto-reconnect counter on a *fresh* start only. During a reconnect
                    // StartStreamingSessionAsync is re-invoked by the retry loop and must leave
                    // the budget alone (otherwise the cap is unreachable).
                    if (!isReconnect)
                        _streamRetryCount = 0;

                    // IsStreaming is set only after StartStreamProcess returns without throwing;
                    // watermark visibility is then updated for stream mode.
                    StartStreamProcess(finalArgs, logPath);
                    IsStreaming = true;
                    HandleWatermarkVisibility(); // Apply visibility rules for stream mode
                }
                catch (Exception ex)
                {
                    // A failed process start stops both audio streaming paths, so the pipes and
                    // captures prepared above are not left running, then reports to the user and
                    // the log. This inner catch shows its dialog even on a reconnect.
                    StopDesktopAudioStreaming();
                    StopMicAudioStreaming();
                    StreamStatusText = "Start Failed";
                    StreamStatusColor = Brushes.Red;
                    
                    var errMsg = $"Streaming failed: {ex.Message}\n\n" +
                                 $"Please ensure FFmpeg is installed and available.\n" +
                                 $"You can download FFmpeg from: https://ffmpeg.org/download.html\n" +
                                 $"Or place ffmpeg.exe in the application folder.";
                    
                    PeltaTix.Views.PXMessageBox.Show(errMsg, "Streaming Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    try { File.AppendAllText(logPath, "\nERR: " + ex.Message + "\n"); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Failures while building the session also stop audio streaming; on a reconnect
                // the dialog is skipped, leaving only the status text.
                StopDesktopAudioStreaming();
                StopMicAudioStreaming();
                StreamStatusText = "Start Failed";
                StreamStatusColor = Brushes.Red;
                if (!isReconnect)
                    PeltaTix.Views.PXMessageBox.Show("Failed to initialize broadcast session: " + ex.Message, "Streaming Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns every live stream readout to its idle value and stops the stopwatch and the
        /// telemetry timer. Any exception is swallowed, so the stop path continues.
        /// </summary>
        private void ResetStreamTelemetry()
        {
            try
            {
                _streamStopwatch.Reset();
                _streamTelemetryTimer?.Stop();
                StreamDuration = "00:00:00";
                StreamLiveFps = "0 FPS";
                StreamLiveBitrate = "0 Kbps";
                StreamLiveDroppedFrames = "0 (0.0%)";
                StreamLiveDroppedPercent = "0.0%";
                StreamHealthStatus = "Offline";
                StreamHealthBrush = Brushes.Gray;
                StreamDesktopAudioPeak = 0;
                StreamMicPeak = 0;
            }
            catch { }
        }

        /// <summary>
        /// Parses one FFmpeg progress line into FPS, bitrate, dropped frames and health, each taken
        /// from group 1 of its regex and parsed with invariant culture. Lines without frame=, fps=
        /// or bitrate= are ignored, and a field that does not match leaves its property unchanged.
        /// </summary>
        private void ParseStreamTelemetryLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            if (!line.Contains("frame=") && !line.Contains("fps=") && !line.Contains("bitrate=")) return;

            try
            {
                var fpsMatch = _streamFpsRegex.Match(line);
                string? newFps = null;
                if (fpsMatch.Success && double.TryParse(fpsMatch.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fpsVal))
                {
                    newFps = $"{fpsVal:0.#} FPS";
                }

                var btMatch = _streamBitrateRegex.Match(line);
                string? newBitrate = null;
                if (btMatch.Success && double.TryParse(btMatch.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var btVal))
                {
                    // Values of 1000 or more show no decimals and smaller ones show one, e.g.
                    // 4496.3 gives 4496 Kbps and 812.46 gives 812.5 Kbps.
                    newBitrate = btVal >= 1000 ? $"{btVal:0} Kbps" : $"{btVal:0.0} Kbps";
                }

                var dropMatch = _streamDropRegex.Match(line);
                var frameMatch = _streamFrameRegex.Match(line);
                string? newDrop = null;
                string? newDropPct = null;
                if (dropMatch.Success && int.TryParse(dropMatch.Groups[1].Value, out var droppedVal))
                {
                    int totalFrames = 0;
                    if (frameMatch.Success) int.TryParse(frameMatch.Groups[1].Value, out totalFrames);
                    // The drop percentage is taken over encoded plus dropped frames, e.g. 970
                    // frames and 30 drops give 3.0%. Without a frame count, any drops give 100%,
                    // and 0 frames with 0 drops give 0.
                    double dropPct = (totalFrames + droppedVal) > 0 ? (droppedVal * 100.0) / (totalFrames + droppedVal) : 0;
                    newDrop = $"{droppedVal} ({dropPct:0.0}%)";
                    newDropPct = $"{dropPct:0.0}%";
                }

                var speedMatch = _streamSpeedRegex.Match(line);
                string? newHealth = null;
                Brush? newHealthBrush = null;
                if (speedMatch.Success && double.TryParse(speedMatch.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var speedVal))
                {
                    // Encoding speed relative to real time sets health: 0.98 or more is Optimal,
                    // 0.88 up to 0.98 is Fair, and anything below is Congested; e.g. 0.93 gives
                    // Fair (0.93x) in yellow.
                    if (speedVal >= 0.98) { newHealth = $"Optimal ({speedVal:0.00}x)"; newHealthBrush = Brushes.LimeGreen; }
                    else if (speedVal >= 0.88) { newHealth = $"Fair ({speedVal:0.00}x)"; newHealthBrush = Brushes.Yellow; }
                    else { newHealth = $"Congested ({speedVal:0.00}x)"; newHealthBrush = Brushes.Red; }
                }

                // Dispatch UI updates in a single call to the dispatcher
                if (newFps != null || newBitrate != null || newDrop != null || newHealth != null)
                {
                    // All changed properties are set in one BeginInvoke on the UI dispatcher; the
                    // update is skipped when Application.Current or its dispatcher is null.
                    Application.Current?.Dispatcher?.BeginInvoke(() =>
                    {
                        if (newFps != null) StreamLiveFps = newFps;
                        if (newBitrate != null) StreamLiveBitrate = newBitrate;
                        if (newDrop != null) StreamLiveDroppedFrames = newDrop;
                        if (newDropPct != null) StreamLiveDroppedPercent = newDropPct;
                        if (newHealth != null)
                        {
                            StreamHealthStatus = newHealth;
                            if (newHealthBrush != null) StreamHealthBrush = newHealthBrush;
                        }
                    });
                }

                // Reset retry count once stream is stable
                if (frameMatch.Success && int.TryParse(frameMatch.Groups[1].Value, out var fVal) && fVal > 15)
                {
                    // Once the frame counter passes 15 while a retry count is pending, the counter
                    // is zeroed and the status shows live again, so later reconnects count from
                    // zero.
                    if (_streamRetryCount > 0)
                    {
                        _streamRetryCount = 0;
                        Application.Current?.Dispatcher?.BeginInvoke(() =>
                        {
                            StreamStatusText = "Live (Streaming)";
                            StreamStatusColor = Brushes.LimeGreen;
                        });
                    }
                }
            }
            catch { }
        }
    }
}
