/*
 * Starts and watches an external FFmpeg streaming process, keeps the stream's video playlist, and
 * holds every user-configurable keyboard shortcut. When the stream process exits while streaming
 * is still wanted, the Exited handler schedules up to three delayed attempts to rebuild the
 * session through StartStreamingSessionAsync, and it shares _streamRetryCount with
 * StartStreamProcess to tell a fresh start from a reconnect. Playlist commands edit
 * StreamVideoPlaylist in place and persist each change with SaveSettings. Changing any of the
 * eleven application shortcuts re-registers all global hotkeys through UpdateHotkeys, which does
 * nothing until InitializeHotkeys has created the helper. The canvas shortcuts are only saved and
 * displayed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Diagnostics;
using System.Text.Json;
using System.Collections.Generic;
using Forms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using WpfCursor = System.Windows.Input.Cursors;
using FormsCursor = System.Windows.Forms.Cursors;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;

using PeltaTix.Helpers;


namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Replaces any running stream process with a new FFmpeg process for finalArgs, then wires
        /// the exit handler that drives reconnects and the stderr handler that feeds logging and
        /// telemetry. It also sets the live status text. If starting fails on a first attempt
        /// (_streamRetryCount is 0), the exception is rethrown to the caller. If it fails during a
        /// reconnect, the stream is marked as failed and the exception is absorbed.
        /// </summary>
        private void StartStreamProcess(string finalArgs, string logPath)
        {
            try
            {
                // The old process is torn down before a new one is created, so only one stream
                // process is referenced at a time. Every step is wrapped because the process may
                // already have exited or been disposed.
                if (_ffmpegProcess != null)
                {
                    try {
                        // Raising events is switched off before the kill, so the old process's
                        // exit is not handled as a lost connection, which would start another
                        // reconnect. Kill(true) also ends any child processes.
                        _ffmpegProcess.EnableRaisingEvents = false;
                        if (!_ffmpegProcess.HasExited) _ffmpegProcess.Kill(true);
                    } catch {}
                    try { _ffmpegProcess.Dispose(); } catch {}
                    _ffmpegProcess = null;
                }

                _ffmpegProcess = new Process();
                // If the helper returns null, the bare name "ffmpeg" is used and is looked up on
                // the system PATH.
                _ffmpegProcess.StartInfo.FileName = FFmpegHelper.GetFFmpegPath() ?? "ffmpeg";
                _ffmpegProcess.StartInfo.Arguments = finalArgs;
                // Stream redirection requires UseShellExecute to be false. FFmpeg writes its
                // progress and log lines to stderr, which is why stderr is the redirected output.
                _ffmpegProcess.StartInfo.UseShellExecute = false;
                _ffmpegProcess.StartInfo.CreateNoWindow = true;
                _ffmpegProcess.StartInfo.RedirectStandardError = true;
                _ffmpegProcess.StartInfo.RedirectStandardInput = true;
                // Without this, the Exited handler below would never be raised.
                _ffmpegProcess.EnableRaisingEvents = true;

                // Exited is raised off the UI thread, so the handler marshals onto the dispatcher
                // before touching bound properties and brushes.
                _ffmpegProcess.Exited += (s, ev) => {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        // Unexpected exits trigger automatic multi-stage recovery
                        if (IsStreaming && MultiStageReconnectEnabled && _streamRetryCount < 3) {
                            // The delay grows linearly with the attempt number: attempt 1 waits 5
                            // s, attempt 2 waits 10 s, and attempt 3 waits 15 s. After the third
                            // attempt the count is 3, so the next exit falls through to the
                            // offline branch below.
                            _streamRetryCount++;
                            int delaySeconds = _streamRetryCount * 5;
                            StreamStatusText = $"Connection Lost. Reconnecting ({_streamRetryCount}/3) in {delaySeconds}s...";
                            StreamHealthStatus = "Recovering...";
                            StreamHealthBrush = System.Windows.Media.Brushes.Orange;
                            StreamStatusColor = System.Windows.Media.Brushes.Orange;

                            // Each retry gets its own one-shot timer. Its Tick runs on the UI
                            // thread and stops the timer first, so it fires only once.
                            var t = new System.Windows.Threading.DispatcherTimer();
                            t.Interval = TimeSpan.FromSeconds(delaySeconds);
                            t.Tick += (sender, args) => {
                                t.Stop();
                                // If a stop was requested while waiting, the reconnect is
                                // abandoned and the status set by the stop path is left unchanged.
                                if (_isStoppingStream) return;
                                try {
                                    // The session is built again, so a reconnect reuses the
                                    // stream settings with fresh audio pipes and a new file.
                                    _ = StartStreamingSessionAsync(true);
                                } catch (Exception ex) {
                                    // This catch only sees exceptions thrown synchronously before
                                    // the session task's first await. Faults that surface later
                                    // inside the discarded task do not reach it.
                                    LogService.LogError("Stream reconnection failed on retry " + _streamRetryCount, ex);
                                    // Forcing the count to 3 makes any later exit take the
                                    // "Connection Failed" branch instead of retrying again.
                                    _streamRetryCount = 3; // Abort directly
                                    IsStreaming = false;
                                    StreamStatusText = "Reconnect Failed";
                                    StreamStatusColor = System.Windows.Media.Brushes.Red;
                                    ResetStreamTelemetry();
                                }
                            };
                            t.Start();
                        } else {
                            // Permanently stopped or normal exit
                            IsStreaming = false;
                            // A count of 3 or more means the retries were used up. A lower count
                            // covers a normal exit, a user stop (IsStreaming false) or reconnect
                            // being disabled.
                            if (_streamRetryCount >= 3) {
                                StreamStatusText = "Offline (Connection Failed)";
                                StreamStatusColor = System.Windows.Media.Brushes.Red;
                            } else {
                                StreamStatusText = "Offline";
                                StreamStatusColor = System.Windows.Media.Brushes.Red;
                            }
                            ResetStreamTelemetry();
                        }
                    });
                };

                // This runs on a background reader thread. ev.Data is null when stderr closes, so
                // only non-empty lines are logged, but the event is still passed on.
                _ffmpegProcess.ErrorDataReceived += (s, ev) => {
                    if (!string.IsNullOrEmpty(ev.Data))
                    {
                        LogService.LogInfo("FFmpeg Stream: " + ev.Data);
                    }
                    // The stream log and the live telemetry (fps, bitrate, dropped frames).
                    OnStreamProcessDataReceived(logPath, ev);
                };

                // BeginErrorReadLine must come after Start. Without it no ErrorDataReceived events
                // are raised and the redirected stderr is never drained.
                _ffmpegProcess.Start();
                _ffmpegProcess.BeginErrorReadLine();

                // The stopwatch restarts on every start and every reconnect, so the elapsed time
                // counts from the latest process launch. The telemetry timer may be null, in which
                // case it is simply not started.
                _streamStopwatch.Restart();
                _streamTelemetryTimer?.Start();

                StreamHealthStatus = "Optimal (Live)";
                StreamHealthBrush = System.Windows.Media.Brushes.LimeGreen;

                // The count is not reset here. Any start that follows at least one retry is
                // labelled "Reconnected".
                if (_streamRetryCount == 0)
                {
                    StreamStatusText = "Live (Streaming)";
                    StreamStatusColor = System.Windows.Media.Brushes.LimeGreen;
                }
                else
                {
                    StreamStatusText = "Live (Reconnected)";
                    StreamStatusColor = System.Windows.Media.Brushes.LimeGreen;
                }
            }
            catch (Exception)
            {
                // Telemetry is cleared whenever the start fails. The two branches that follow
                // differ only in who is told about the failure.
                ResetStreamTelemetry();
                // During a reconnect there is no caller waiting on the result, so the failure is
                // shown in the UI instead of being thrown.
                if (_streamRetryCount > 0)
                {
                    IsStreaming = false;
                    StreamStatusText = "Reconnect Failed";
                    StreamStatusColor = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    // On a first start, `throw;` rethrows with the original stack so the caller
                    // that began streaming can handle the error.
                    throw;
                }
            }
        }

        // =======================================================================
        // Playlist Commands (Add, Remove, Move)
        // =======================================================================
        private void ExecuteAddStreamVideo()
        {
            // Several files can be picked at once. A file already in the playlist is skipped by
            // default string equality, which compares the exact path text.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = SupportedVideoFormats.VideoOnlyFilter,
                Multiselect = true
            };
            // ShowDialog returns a nullable bool, so the comparison with true treats both cancel
            // and null as "do nothing". Nothing is saved in that case.
            if (dialog.ShowDialog() == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    if (!StreamVideoPlaylist.Contains(file))
                    {
                        StreamVideoPlaylist.Add(file);
                    }
                }
                // Settings are saved once after the loop, even if every chosen file was already
                // listed.
                SaveSettings();
            }
        }

        /// <summary>
        /// A null or unknown path is ignored, and settings are written only when something was
        /// actually removed.
        /// </summary>
        private void ExecuteRemoveStreamVideo(string filePath)
        {
            if (filePath != null)
            {
                if (StreamVideoPlaylist.Contains(filePath))
                {
                    StreamVideoPlaylist.Remove(filePath);
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// IndexOf finds the first matching entry. An index of 0 (already first) or -1 (not found)
        /// is ignored. Example: with [a, b, c], moving up "c" gives index 2, then Move(2, 1),
        /// giving [a, c, b].
        /// </summary>
        private void ExecuteMoveUpStreamVideo(string filePath)
        {
            if (filePath != null)
            {
                int idx = StreamVideoPlaylist.IndexOf(filePath);
                if (idx > 0)
                {
                    StreamVideoPlaylist.Move(idx, idx - 1);
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// The item must be found and must not already be last. Example: with [a, b, c], moving
        /// down "a" gives index 0, which is below 2, then Move(0, 1), giving [b, a, c]. Moving down
        /// "c" (index 2) does nothing.
        /// </summary>
        private void ExecuteMoveDownStreamVideo(string filePath)
        {
            if (filePath != null)
            {
                int idx = StreamVideoPlaylist.IndexOf(filePath);
                if (idx >= 0 && idx < StreamVideoPlaylist.Count - 1)
                {
                    StreamVideoPlaylist.Move(idx, idx + 1);
                    SaveSettings();
                }
            }
        }

        // =======================================================================
        // Custom Shortcut Helpers
        // =======================================================================
        public static string FormatShortcut(ModifierKeys modifiers, Key key)
        {
            // A key of None shows "None" whatever the modifiers are. Otherwise the modifiers are
            // listed in the fixed order Ctrl, Shift, Alt, Win, followed by the key's enum name.
            // Example: Control|Shift with Key.M gives "Ctrl + Shift + M". Digit keys show their
            // enum names, such as "D1".
            if (key == Key.None) return "None";
            var parts = new System.Collections.Generic.List<string>();
            if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control) parts.Add("Ctrl");
            if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) parts.Add("Shift");
            if ((modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) parts.Add("Alt");
            if ((modifiers & ModifierKeys.Windows) == ModifierKeys.Windows) parts.Add("Win");
            parts.Add(key.ToString());
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// This is the pattern shared by every application shortcut below. SetProperty returns true
        /// only when the value really changes, so re-registration, notification and saving are
        /// skipped for repeated values. The display text is a computed property, so it needs its
        /// own change notification.
        /// </summary>
        public Key StartStopKey
        {
            get => _startStopKey;
            set
            {
                if (SetProperty(ref _startStopKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(StartStopShortcutText));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Setting the key and the modifiers separately re-registers all hotkeys twice. In between,
        /// the pair briefly combines the new value with the old other half.
        /// </summary>
        public ModifierKeys StartStopModifiers
        {
            get => _startStopModifiers;
            set
            {
                if (SetProperty(ref _startStopModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(StartStopShortcutText));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// This is computed on each read and has no backing field. It relies on both setters above
        /// to announce its change.
        /// </summary>
        public string StartStopShortcutText => FormatShortcut(StartStopModifiers, StartStopKey);

        public Key PauseResumeKey
        {
            get => _pauseResumeKey;
            set
            {
                if (SetProperty(ref _pauseResumeKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(PauseResumeShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys PauseResumeModifiers
        {
            get => _pauseResumeModifiers;
            set
            {
                if (SetProperty(ref _pauseResumeModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(PauseResumeShortcutText));
                    SaveSettings();
                }
            }
        }

        public string PauseResumeShortcutText => FormatShortcut(PauseResumeModifiers, PauseResumeKey);

        /// <summary>
        /// The key alone is not unique: the defaults give this shortcut the same key as start/stop
        /// (F9), and only the Shift modifier tells them apart.
        /// </summary>
        public Key StopRecordingKey
        {
            get => _stopRecordingKey;
            set
            {
                if (SetProperty(ref _stopRecordingKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(StopRecordingShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys StopRecordingModifiers
        {
            get => _stopRecordingModifiers;
            set
            {
                if (SetProperty(ref _stopRecordingModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(StopRecordingShortcutText));
                    SaveSettings();
                }
            }
        }

        public string StopRecordingShortcutText => FormatShortcut(StopRecordingModifiers, StopRecordingKey);

        public Key ScreenshotKey
        {
            get => _screenshotKey;
            set
            {
                if (SetProperty(ref _screenshotKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(ScreenshotShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys ScreenshotModifiers
        {
            get => _screenshotModifiers;
            set
            {
                if (SetProperty(ref _screenshotModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(ScreenshotShortcutText));
                    SaveSettings();
                }
            }
        }

        public string ScreenshotShortcutText => FormatShortcut(ScreenshotModifiers, ScreenshotKey);

        /// <summary>
        /// This shares F12 with the plain screenshot shortcut by default, and Shift is what
        /// separates them.
        /// </summary>
        public Key RegionScreenshotKey
        {
            get => _regionScreenshotKey;
            set
            {
                if (SetProperty(ref _regionScreenshotKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(RegionScreenshotShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys RegionScreenshotModifiers
        {
            get => _regionScreenshotModifiers;
            set
            {
                if (SetProperty(ref _regionScreenshotModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(RegionScreenshotShortcutText));
                    SaveSettings();
                }
            }
        }

        public string RegionScreenshotShortcutText => FormatShortcut(RegionScreenshotModifiers, RegionScreenshotKey);

        public Key DrawKey
        {
            get => _drawKey;
            set
            {
                if (SetProperty(ref _drawKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(DrawShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys DrawModifiers
        {
            get => _drawModifiers;
            set
            {
                if (SetProperty(ref _drawModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(DrawShortcutText));
                    SaveSettings();
                }
            }
        }

        public string DrawShortcutText => FormatShortcut(DrawModifiers, DrawKey);

        public Key WebcamKey
        {
            get => _webcamKey;
            set
            {
                if (SetProperty(ref _webcamKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(WebcamShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys WebcamModifiers
        {
            get => _webcamModifiers;
            set
            {
                if (SetProperty(ref _webcamModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(WebcamShortcutText));
                    SaveSettings();
                }
            }
        }

        public string WebcamShortcutText => FormatShortcut(WebcamModifiers, WebcamKey);

        public Key MicKey
        {
            get => _micKey;
            set
            {
                if (SetProperty(ref _micKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(MicShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys MicModifiers
        {
            get => _micModifiers;
            set
            {
                if (SetProperty(ref _micModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(MicShortcutText));
                    SaveSettings();
                }
            }
        }

        public string MicShortcutText => FormatShortcut(MicModifiers, MicKey);

        /// <summary>
        /// By default this uses the same M key as the mic shortcut and is distinguished by the
        /// extra Shift.
        /// </summary>
        public Key SystemAudioKey
        {
            get => _systemAudioKey;
            set
            {
                if (SetProperty(ref _systemAudioKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(SystemAudioShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys SystemAudioModifiers
        {
            get => _systemAudioModifiers;
            set
            {
                if (SetProperty(ref _systemAudioModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(SystemAudioShortcutText));
                    SaveSettings();
                }
            }
        }

        public string SystemAudioShortcutText => FormatShortcut(SystemAudioModifiers, SystemAudioKey);

        /// <summary>
        /// The stream toggle and the mouse highlight below are the last two of the eleven shortcuts
        /// registered in UpdateHotkeys.
        /// </summary>
        public Key StreamToggleKey
        {
            get => _streamToggleKey;
            set
            {
                if (SetProperty(ref _streamToggleKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(StreamShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys StreamToggleModifiers
        {
            get => _streamToggleModifiers;
            set
            {
                if (SetProperty(ref _streamToggleModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(StreamShortcutText));
                    SaveSettings();
                }
            }
        }

        public string StreamShortcutText => FormatShortcut(StreamToggleModifiers, StreamToggleKey);

        public Key MouseHighlightKey
        {
            get => _mouseHighlightKey;
            set
            {
                if (SetProperty(ref _mouseHighlightKey, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(MouseHighlightShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys MouseHighlightModifiers
        {
            get => _mouseHighlightModifiers;
            set
            {
                if (SetProperty(ref _mouseHighlightModifiers, value))
                {
                    UpdateHotkeys();
                    OnPropertyChanged(nameof(MouseHighlightShortcutText));
                    SaveSettings();
                }
            }
        }

        public string MouseHighlightShortcutText => FormatShortcut(MouseHighlightModifiers, MouseHighlightKey);

        /// <summary>
        /// Canvas shortcuts start here. Their setters do not call UpdateHotkeys, so none of them is
        /// registered as a global hotkey. A change is only shown and saved.
        /// </summary>
        public Key CanvasPenKey
        {
            get => _canvasPenKey;
            set
            {
                if (SetProperty(ref _canvasPenKey, value))
                {
                    OnPropertyChanged(nameof(CanvasPenShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasPenModifiers
        {
            get => _canvasPenModifiers;
            set
            {
                if (SetProperty(ref _canvasPenModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasPenShortcutText));
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// The same formatting is used here as for the global shortcuts, so canvas and global
        /// bindings read alike in the UI.
        /// </summary>
        public string CanvasPenShortcutText => FormatShortcut(CanvasPenModifiers, CanvasPenKey);

        public Key CanvasHighlighterKey
        {
            get => _canvasHighlighterKey;
            set
            {
                if (SetProperty(ref _canvasHighlighterKey, value))
                {
                    OnPropertyChanged(nameof(CanvasHighlighterShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasHighlighterModifiers
        {
            get => _canvasHighlighterModifiers;
            set
            {
                if (SetProperty(ref _canvasHighlighterModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasHighlighterShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasHighlighterShortcutText => FormatShortcut(CanvasHighlighterModifiers, CanvasHighlighterKey);

        public Key CanvasRectKey
        {
            get => _canvasRectKey;
            set
            {
                if (SetProperty(ref _canvasRectKey, value))
                {
                    OnPropertyChanged(nameof(CanvasRectShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasRectModifiers
        {
            get => _canvasRectModifiers;
            set
            {
                if (SetProperty(ref _canvasRectModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasRectShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasRectShortcutText => FormatShortcut(CanvasRectModifiers, CanvasRectKey);

        public Key CanvasCircleKey
        {
            get => _canvasCircleKey;
            set
            {
                if (SetProperty(ref _canvasCircleKey, value))
                {
                    OnPropertyChanged(nameof(CanvasCircleShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasCircleModifiers
        {
            get => _canvasCircleModifiers;
            set
            {
                if (SetProperty(ref _canvasCircleModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasCircleShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasCircleShortcutText => FormatShortcut(CanvasCircleModifiers, CanvasCircleKey);

        public Key CanvasArrowKey
        {
            get => _canvasArrowKey;
            set
            {
                if (SetProperty(ref _canvasArrowKey, value))
                {
                    OnPropertyChanged(nameof(CanvasArrowShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasArrowModifiers
        {
            get => _canvasArrowModifiers;
            set
            {
                if (SetProperty(ref _canvasArrowModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasArrowShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasArrowShortcutText => FormatShortcut(CanvasArrowModifiers, CanvasArrowKey);

        public Key CanvasLineKey
        {
            get => _canvasLineKey;
            set
            {
                if (SetProperty(ref _canvasLineKey, value))
                {
                    OnPropertyChanged(nameof(CanvasLineShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasLineModifiers
        {
            get => _canvasLineModifiers;
            set
            {
                if (SetProperty(ref _canvasLineModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasLineShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasLineShortcutText => FormatShortcut(CanvasLineModifiers, CanvasLineKey);

        public Key CanvasTextKey
        {
            get => _canvasTextKey;
            set
            {
                if (SetProperty(ref _canvasTextKey, value))
                {
                    OnPropertyChanged(nameof(CanvasTextShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasTextModifiers
        {
            get => _canvasTextModifiers;
            set
            {
                if (SetProperty(ref _canvasTextModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasTextShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasTextShortcutText => FormatShortcut(CanvasTextModifiers, CanvasTextKey);

        public Key CanvasEraserKey
        {
            get => _canvasEraserKey;
            set
            {
                if (SetProperty(ref _canvasEraserKey, value))
                {
                    OnPropertyChanged(nameof(CanvasEraserShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasEraserModifiers
        {
            get => _canvasEraserModifiers;
            set
            {
                if (SetProperty(ref _canvasEraserModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasEraserShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasEraserShortcutText => FormatShortcut(CanvasEraserModifiers, CanvasEraserKey);

        public Key CanvasCursorKey
        {
            get => _canvasCursorKey;
            set
            {
                if (SetProperty(ref _canvasCursorKey, value))
                {
                    OnPropertyChanged(nameof(CanvasCursorShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasCursorModifiers
        {
            get => _canvasCursorModifiers;
            set
            {
                if (SetProperty(ref _canvasCursorModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasCursorShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasCursorShortcutText => FormatShortcut(CanvasCursorModifiers, CanvasCursorKey);

        /// <summary>
        /// Like every shortcut, this stores a single key plus modifiers. FormatShortcut shows its
        /// default as "Space".
        /// </summary>
        public Key CanvasColorKey
        {
            get => _canvasColorKey;
            set
            {
                if (SetProperty(ref _canvasColorKey, value))
                {
                    OnPropertyChanged(nameof(CanvasColorShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasColorModifiers
        {
            get => _canvasColorModifiers;
            set
            {
                if (SetProperty(ref _canvasColorModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasColorShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasColorShortcutText => FormatShortcut(CanvasColorModifiers, CanvasColorKey);

        public Key CanvasUndoKey
        {
            get => _canvasUndoKey;
            set
            {
                if (SetProperty(ref _canvasUndoKey, value))
                {
                    OnPropertyChanged(nameof(CanvasUndoShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasUndoModifiers
        {
            get => _canvasUndoModifiers;
            set
            {
                if (SetProperty(ref _canvasUndoModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasUndoShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasUndoShortcutText => FormatShortcut(CanvasUndoModifiers, CanvasUndoKey);

        /// <summary>
        /// The default Delete with no modifiers is set in ResetHotkeysToDefaults below.
        /// </summary>
        public Key CanvasClearKey
        {
            get => _canvasClearKey;
            set
            {
                if (SetProperty(ref _canvasClearKey, value))
                {
                    OnPropertyChanged(nameof(CanvasClearShortcutText));
                    SaveSettings();
                }
            }
        }

        public ModifierKeys CanvasClearModifiers
        {
            get => _canvasClearModifiers;
            set
            {
                if (SetProperty(ref _canvasClearModifiers, value))
                {
                    OnPropertyChanged(nameof(CanvasClearShortcutText));
                    SaveSettings();
                }
            }
        }

        public string CanvasClearShortcutText => FormatShortcut(CanvasClearModifiers, CanvasClearKey);

        /// <summary>
        /// Every assignment goes through its property setter. So each changed value triggers
        /// notification and a save, and each changed application shortcut re-registers all global
        /// hotkeys; canvas shortcuts are never registered. Values that already match the defaults
        /// cause no work. Several defaults share a key and differ only by modifiers (F9, F12, M).
        /// Because the key is assigned before its modifiers, a pair can briefly match another
        /// shortcut while the reset is in progress.
        /// </summary>
        public void ResetHotkeysToDefaults()
        {
            StartStopKey = Key.F9;
            StartStopModifiers = ModifierKeys.None;

            PauseResumeKey = Key.F10;
            PauseResumeModifiers = ModifierKeys.None;

            StopRecordingKey = Key.F9;
            StopRecordingModifiers = ModifierKeys.Shift;

            ScreenshotKey = Key.F12;
            ScreenshotModifiers = ModifierKeys.None;

            RegionScreenshotKey = Key.F12;
            RegionScreenshotModifiers = ModifierKeys.Shift;

            DrawKey = Key.D;
            DrawModifiers = ModifierKeys.Control;

            WebcamKey = Key.W;
            WebcamModifiers = ModifierKeys.Control;

            MicKey = Key.M;
            MicModifiers = ModifierKeys.Control;

            SystemAudioKey = Key.M;
            SystemAudioModifiers = ModifierKeys.Control | ModifierKeys.Shift;

            StreamToggleKey = Key.L;
            StreamToggleModifiers = ModifierKeys.Control;

            MouseHighlightKey = Key.H;
            MouseHighlightModifiers = ModifierKeys.Control;

            // Drawing Canvas Defaults
            CanvasPenKey = Key.P;
            // From here on the defaults are single unmodified keys, apart from Ctrl+Z for undo.
            // They are not registered globally, so H here does not clash with the global Ctrl+H.
            CanvasPenModifiers = ModifierKeys.None;

            CanvasHighlighterKey = Key.H;
            CanvasHighlighterModifiers = ModifierKeys.None;

            CanvasRectKey = Key.R;
            CanvasRectModifiers = ModifierKeys.None;

            CanvasCircleKey = Key.C;
            CanvasCircleModifiers = ModifierKeys.None;

            CanvasArrowKey = Key.A;
            CanvasArrowModifiers = ModifierKeys.None;

            CanvasLineKey = Key.L;
            CanvasLineModifiers = ModifierKeys.None;

            CanvasTextKey = Key.T;
            CanvasTextModifiers = ModifierKeys.None;

            CanvasEraserKey = Key.E;
            CanvasEraserModifiers = ModifierKeys.None;

            CanvasCursorKey = Key.V;
            CanvasCursorModifiers = ModifierKeys.None;

            CanvasColorKey = Key.Space;
            CanvasColorModifiers = ModifierKeys.None;

            CanvasUndoKey = Key.Z;
            CanvasUndoModifiers = ModifierKeys.Control;

            CanvasClearKey = Key.Delete;
            CanvasClearModifiers = ModifierKeys.None;

            // This final save covers the case where every value already matched its default, so no
            // setter saved anything.
            SaveSettings();

            // The message is set after saving, whether or not any value actually changed.
            StatusText = "All hotkeys reset to default!";
        }

        /// <summary>
        /// This must run with a window before any global hotkey works. Until the helper exists,
        /// UpdateHotkeys returns at once, so shortcut changes made earlier are applied here by the
        /// UpdateHotkeys call. Any failure in construction, subscription or the first registration
        /// is swallowed, so hotkeys may silently stay inactive.
        /// </summary>
        public void InitializeHotkeys(Window window)
        {
            try
            {
                _hotkeyHelper = new Helpers.GlobalHotkeyHelper(window);
                _hotkeyHelper.HotkeyPressed += OnHotkeyPressed;
                UpdateHotkeys();
            }
            catch { }
        }

        /// <summary>
        /// The helper is set to null after disposal, so later shortcut changes find no helper and
        /// UpdateHotkeys returns early. The null-conditional call makes repeated cleanup harmless.
        /// </summary>
        public void CleanupHotkeys()
        {
            _hotkeyHelper?.Dispose();
            _hotkeyHelper = null;
        }

        /// <summary>
        /// The id is the number given to Register in UpdateHotkeys. Invoke runs the action
        /// synchronously on the UI thread, because the action touches UI state.
        /// </summary>
        private void OnHotkeyPressed(object? sender, int id)
        {
            Application.Current.Dispatcher.Invoke(() => ExecuteHotkeyAction(id));
        }

        /// <summary>
        /// This clears and re-registers every global hotkey from the current property values.
        /// Unregistering ids 1 to 11 first frees combinations that may now belong to a different
        /// id. MaxHotkeyId has to grow if a new id is added, or that id would never be released
        /// before it is registered again.
        /// </summary>
        private void UpdateHotkeys()
        {
            if (_hotkeyHelper == null) return;
            try
            {
                // This equals the highest id registered below. Ids 1 to 11 map one-to-one onto the
                // eleven application shortcuts.
                const int MaxHotkeyId = 11;
                for (int i = 1; i <= MaxHotkeyId; i++)
                {
                    _hotkeyHelper.Unregister(i);
                }

                // These ids must match the cases in ExecuteHotkeyAction. If any call throws, the catch
                // skips the rest of the list without reporting it.
                _hotkeyHelper.Register(1, StartStopKey, StartStopModifiers);
                _hotkeyHelper.Register(2, PauseResumeKey, PauseResumeModifiers);
                _hotkeyHelper.Register(3, DrawKey, DrawModifiers);
                _hotkeyHelper.Register(4, ScreenshotKey, ScreenshotModifiers);
                _hotkeyHelper.Register(5, WebcamKey, WebcamModifiers);
                _hotkeyHelper.Register(6, MicKey, MicModifiers);
                _hotkeyHelper.Register(7, StopRecordingKey, StopRecordingModifiers);
                _hotkeyHelper.Register(8, RegionScreenshotKey, RegionScreenshotModifiers);
                _hotkeyHelper.Register(9, SystemAudioKey, SystemAudioModifiers);
                _hotkeyHelper.Register(10, StreamToggleKey, StreamToggleModifiers);
                _hotkeyHelper.Register(11, MouseHighlightKey, MouseHighlightModifiers);
            }
            catch { }
        }

        /// <summary>
        /// The path is rebuilt from _appDataFolder on every read, so it follows any change to that
        /// folder.
        /// </summary>
        private string _settingsFile => System.IO.Path.Combine(_appDataFolder, "settings.json");
    }
}
