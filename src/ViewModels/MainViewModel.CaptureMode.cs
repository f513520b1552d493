/*
 * Applies a chosen capture mode, feeds phone and webcam frames into the camera sources and
 * preview, reacts to the streaming process and maps hotkey ids to commands. Picking a window runs
 * a modal selector while the main window is hidden. It then shows a highlight overlay and the
 * recording toolbar, and with a screenshot delay it runs a countdown before capturing, copying the
 * image to the clipboard and putting it first in Recordings. Picking a region shows a border
 * window whose bounds are mirrored into the SelectedRegion values. Fullscreen closes both
 * overlays, which are otherwise created once and reused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using System.Net.Sockets;
using AForge.Video.DirectShow;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PeltaTix.Models;
using PeltaTix.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PeltaTix.Helpers;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Each branch works on the UI through Application.Current. The window and region pickers
        /// block on a modal dialog inside Dispatcher.Invoke, so the method does not go on until the
        /// user confirms or dismisses the selector.
        /// </summary>
        public async Task ApplyCaptureModeAsync(RecordingMode? targetMode = null)
        {
            // When no mode is passed, the current mode is applied again. The PickWindow branch
            // and the region branch below both check the resolved value.
            targetMode = targetMode ?? CaptureMode.Value;
            if (targetMode == RecordingMode.PickWindow)
            {
                // These locals are written inside the dispatcher delegate and read after it
                // returns. Invoke is synchronous, so the values are set by the time the
                // selectionMade check runs.
                IntPtr windowHandle = IntPtr.Zero;
                Rect selectedRegion = default(Rect);
                bool selectionMade = false;
                Application.Current.Dispatcher.Invoke(delegate
                {
                    Window owner = Application.Current.MainWindow;
                    // The main window's visibility is saved so it does not cover the screen while
                    // the user picks a target. The finally block restores it even if the selector
                    // throws.
                    Visibility vis = owner?.Visibility ?? Visibility.Visible;
                    if (owner != null)
                    {
                        owner.Visibility = Visibility.Hidden;
                    }
                    try
                    {
                        var selector = new SelectionWindow { IsWindowPicker = true };
                        // ShowDialog returns true only on a confirmed pick. Closing or cancelling
                        // the selector leaves selectionMade false.
                        if (selector.ShowDialog() == true)
                        {
                            windowHandle = selector.SelectedWindowHandle;
                            selectedRegion = selector.SelectedRegion;
                            selectionMade = true;
                        }
                    }
                    finally
                    {
                        if (owner != null)
                        {
                            owner.Visibility = vis;
                        }
                    }
                });
                if (!selectionMade)
                {
                    // A dismissed picker drops back to Fullscreen and returns without showing the
                    // highlight overlay or the toolbar.
                    CaptureMode = RecordingMode.Fullscreen;
                    return;
                }
                double toolbarX = App.Current.MainWindow.Left;
                // The toolbar goes at the main window's left edge, with its top 2 units above the
                // main window's bottom edge. For example, Top 100 and Height 60 give a toolbar Top
                // of 158.
                double toolbarY = App.Current.MainWindow.Top + App.Current.MainWindow.Height - 2.0;
                // The highlight overlay is created on first use and reused afterwards. Only the
                // Fullscreen branch closes it and clears the field.
                if (this._windowHighlightWindow == null)
                {
                    this._windowHighlightWindow = new PeltaTix.Views.WindowHighlightWindow();
                }
                this._windowHighlightWindow.Show(selectedRegion);
                CaptureMode = targetMode.Value;
                if (this._toolbarWindow == null)
                {
                    // Owner is set only when the toolbar is created. A reused toolbar keeps the
                    // owner it was given then.
                    this._toolbarWindow = new RecordingToolbar();
                    this._toolbarWindow.Owner = App.Current.MainWindow;
                }
                this._toolbarWindow.Left = toolbarX;
                this._toolbarWindow.Top = toolbarY;
                this._toolbarWindow.Show();
                this._toolbarWindow.SetMode(CaptureMode.Value);
                // With no delay the method ends after showing the overlay and toolbar. A positive
                // delay starts the timed screenshot below.
                int delay = ScreenshotDelaySeconds;
                if (delay > 0)
                {
                    Window mainWindow = Application.Current.MainWindow;
                    // Opacity is saved before the main window is faded, minimized and hidden, so
                    // it stays out of the screenshot. The finally block puts the saved opacity
                    // back.
                    double prevOpacity = mainWindow?.Opacity ?? 1.0;
                    if (mainWindow != null)
                    {
                        mainWindow.Opacity = 0.0;
                        mainWindow.WindowState = WindowState.Minimized;
                        mainWindow.Hide();
                    }
                    string logPath = Path.Combine(AppContext.BaseDirectory, "stream_telemetry.log");
                    // Telemetry writes are best effort. A failed append is swallowed so logging
                    // never stops the countdown.
                    try
                    {
                        File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] [Screenshot / Pre-Snap] Main workspace hidden, starting {delay}-second countdown...\n");
                    }
                    catch
                    {
                    }
                    SnapshotCountdownWindow countdownWin = null;
                    string path = null;
                    try
                    {
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            // The countdown window is built from ScreenshotDelaySeconds read again
                            // here, while the loop below counts from the delay value captured
                            // earlier.
                            countdownWin = new SnapshotCountdownWindow(ScreenshotDelaySeconds);
                            countdownWin.Show();
                        });
                        bool wasCancelled = false;
                        // Counts down one second per step. A delay of 3 shows 3, 2 and 1, each for
                        // about a second, then 0 for 300 ms before capturing. Cancellation is
                        // checked only at the start of each step, so a cancel takes effect within
                        // about a second.
                        for (int sec = delay; sec > 0; sec--)
                        {
                            Application.Current.Dispatcher.Invoke(delegate
                            {
                                if (countdownWin != null)
                                {
                                    if (countdownWin.IsCancelled)
                                    {
                                        wasCancelled = true;
                                        return;
                                    }
                                    countdownWin.UpdateCount(sec);
                                }
                            });
                            if (wasCancelled)
                            {
                                break;
                            }
                            // Task.Delay keeps the wait asynchronous instead of blocking, so the
                            // countdown window stays responsive and its cancel button can be used.
                            await Task.Delay(1000);
                        }
                        if (!wasCancelled)
                        {
                            if (countdownWin != null)
                            {
                                countdownWin.UpdateCount(0);
                                // The short pause keeps the final 0 visible. Closing the countdown
                                // window before capturing keeps it out of the screenshot.
                                await Task.Delay(300);
                                Application.Current.Dispatcher.Invoke(delegate
                                {
                                    try
                                    {
                                        countdownWin.Close();
                                    }
                                    catch
                                    {
                                    }
                                });
                            }
                            try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] [Screenshot / Pre-Snap] Countdown complete, capturing screenshot...\n"); } catch { }
                            // CaptureScreenshotAsync yields the saved file path, or null or empty
                            // when capture failed. In that case the clipboard and library steps
                            // are skipped.
                            path = await CaptureScreenshotAsync();
                            try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] [Screenshot / Post-Snap] Screenshot captured to path: {(path ?? "FAILED/NULL")}\n"); } catch { }
                            if (!string.IsNullOrEmpty(path))
                            {
                                Application.Current.Dispatcher.Invoke(delegate
                                {
                                    try
                                    {
                                        BitmapImage bmp = new BitmapImage();
                                        bmp.BeginInit();
                                        bmp.UriSource = new Uri(path, UriKind.Absolute);
                                        // OnLoad reads the whole image during EndInit, so the file
                                        // is not held open afterwards. Freeze makes the bitmap
                                        // read-only so the clipboard can use it across threads.
                                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                                        bmp.EndInit();
                                        bmp.Freeze();
                                        Clipboard.SetImage(bmp);
                                    }
                                    catch
                                    {
                                    }
                                });
                                Application.Current.Dispatcher.Invoke(delegate
                                {
                                    try
                                    {
                                        FileInfo fi = new FileInfo(path);
                                        // The file is checked again before a library entry is
                                        // made. Nothing is added if the path no longer exists.
                                        if (fi.Exists)
                                        {
                                            RecordedFile h = new RecordedFile
                                            {
                                                FilePath = path,
                                                FileName = Path.GetFileName(path),
                                                CreationTime = fi.CreationTime
                                            };
                                            // Sizes of 1 MiB (1048576 bytes) or more are shown in
                                            // MB with two decimals, smaller ones in KB with one
                                            // decimal. For example, 2,500,000 bytes give 2.38 MB
                                            // and 500,000 bytes give 488.3 KB.
                                            h.FileSize = ((fi.Length >= 1048576L) ? string.Format("{0:F2} MB", fi.Length / 1048576.0) : string.Format("{0:F1} KB", fi.Length / 1024.0));
                                            h.Duration = "Picture";
                                            try
                                            {
                                                BitmapImage thumb = new BitmapImage();
                                                thumb.BeginInit();
                                                thumb.UriSource = new Uri(path, UriKind.Absolute);
                                                // DecodePixelWidth decodes straight to 160 pixels
                                                // wide, keeping the aspect ratio, which keeps the
                                                // thumbnail small in memory.
                                                thumb.DecodePixelWidth = 160;
                                                thumb.CacheOption = BitmapCacheOption.OnLoad;
                                                thumb.EndInit();
                                                thumb.Freeze();
                                                h.Thumbnail = thumb;
                                                h.Resolution = $"{thumb.PixelWidth} × {thumb.PixelHeight}";
                                            }
                                            catch
                                            {
                                            }
                                            // Any existing entry for the same path, compared
                                            // without regard to case, is removed before the new
                                            // one is inserted at index 0. The library therefore
                                            // never lists a file twice, and the newest capture is
                                            // first.
                                            RecordedFile r = Recordings.FirstOrDefault((RecordedFile rec) => string.Equals(rec.FilePath, path, StringComparison.OrdinalIgnoreCase));
                                            if (r != null)
                                            {
                                                Recordings.Remove(r);
                                            }
                                            Recordings.Insert(0, h);
                                            // The filter is applied again so the new entry shows
                                            // up in the filtered library view.
                                            ApplyLibraryFilter();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                });
                            }
                        }
                        else
                        {
                            // This append has no local catch. A failure here falls through to the
                            // outer catch below, and the finally block still restores the main
                            // window.
                            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] [Screenshot / Pre-Snap] Countdown snapshot cancelled manually.\n");
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The countdown window may already be closed on the success path, so this
                        // second Close is wrapped in try and the field is cleared.
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            try
                            {
                                countdownWin?.Close();
                                countdownWin = null;
                            }
                            catch
                            {
                            }
                        });
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            try
                            {
                                mainWindow.Opacity = prevOpacity;
                            }
                            catch
                            {
                            }
                        });
                        // The main window is always shown again in Normal state and activated,
                        // whether the countdown finished, was cancelled or threw.
                        if (Application.Current.MainWindow != null)
                        {
                            Application.Current.MainWindow.Show();
                            Application.Current.MainWindow.WindowState = WindowState.Normal;
                            Application.Current.MainWindow.Activate();
                        }
                    }
                }
                return;
            }
            // Unlike the window picker, the region branch goes on without a selection. The toolbar
            // is shown either way, and only the border window depends on selectionMade.
            if (targetMode == RecordingMode.PickRegion)
            {
                Rect selectedRegion = default(Rect);
                bool selectionMade = false;
                Application.Current.Dispatcher.Invoke(delegate
                {
                    Window owner = Application.Current.MainWindow;
                    Visibility vis = owner?.Visibility ?? Visibility.Visible;
                    if (owner != null)
                    {
                        owner.Visibility = Visibility.Hidden;
                    }
                    try
                    {
                        SelectionWindow selector = new SelectionWindow();
                        if (selector.ShowDialog() == true)
                        {
                            selectedRegion = selector.SelectedRegion;
                            selectionMade = true;
                        }
                    }
                    finally
                    {
                        if (owner != null)
                        {
                            owner.Visibility = vis;
                        }
                    }
                });
                Window mainWindow = Application.Current.MainWindow;
                double toolbarX = mainWindow?.Left ?? 500.0;
                // The toolbar sits 8 units below the main window's bottom edge, or at 500, 500
                // when there is no main window. For example, Top 100 and Height 60 give 168.
                double toolbarY = ((mainWindow != null) ? mainWindow.Top : 500.0) + ((mainWindow != null) ? mainWindow.Height : 0.0) + 8.0;
                if (selectionMade)
                {
                    // The border window and its RegionChanged handler are created only once, so
                    // later picks reuse the same handler instead of subscribing again.
                    if (this._regionBorderWindow == null)
                    {
                        this._regionBorderWindow = new PeltaTix.Views.RegionBorderWindow();
                        this._regionBorderWindow.RegionChanged += delegate
                        {
                            // Changes are mirrored only while the border is visible. The casts
                            // drop fractions toward zero, so an X of 10.7 is stored as 10.
                            if (this._regionBorderWindow.Visibility == Visibility.Visible)
                            {
                                Rect r = this._regionBorderWindow.SelectedRegion;
                                this.SelectedRegionX = (int)r.X;
                                this.SelectedRegionY = (int)r.Y;
                                this.SelectedRegionWidth = (int)r.Width;
                                this.SelectedRegionHeight = (int)r.Height;
                            }
                        };
                    }
                    // The new selection is applied by moving and resizing the existing border
                    // window to the chosen rectangle.
                    this._regionBorderWindow.Left = selectedRegion.X;
                    this._regionBorderWindow.Top = selectedRegion.Y;
                    this._regionBorderWindow.Width = selectedRegion.Width;
                    this._regionBorderWindow.Height = selectedRegion.Height;
                    this._regionBorderWindow.Show();
                }
                // Both branches place, show and set the mode of the toolbar in the same way. Only
                // a new toolbar also gets the main window as its Owner.
                if (this._toolbarWindow == null)
                {
                    this._toolbarWindow = new RecordingToolbar();
                    this._toolbarWindow.Owner = Application.Current.MainWindow;
                    this._toolbarWindow.Left = toolbarX;
                    this._toolbarWindow.Top = toolbarY;
                    this._toolbarWindow.Show();
                    this._toolbarWindow.SetMode(CaptureMode.Value);
                }
                else
                {
                    this._toolbarWindow.Left = toolbarX;
                    this._toolbarWindow.Top = toolbarY;
                    this._toolbarWindow.Show();
                    this._toolbarWindow.SetMode(CaptureMode.Value);
                }
            }
            else if (targetMode == RecordingMode.Fullscreen)
            {
                // Fullscreen needs no overlay. Each overlay is closed on its own dispatcher and
                // its field cleared, so the next pick creates a fresh one. The toolbar is left as
                // it is.
                if (this._windowHighlightWindow != null)
                {
                    this._windowHighlightWindow.Dispatcher.Invoke(delegate
                    {
                        this._windowHighlightWindow.Close();
                        this._windowHighlightWindow = null;
                    });
                }
                if (this._regionBorderWindow != null)
                {
                    this._regionBorderWindow.Dispatcher.Invoke(delegate
                    {
                        PeltaTix.Views.RegionBorderWindow regionBorderWindow = this._regionBorderWindow;
                        if (regionBorderWindow != null)
                        {
                            regionBorderWindow.Close();
                        }
                        this._regionBorderWindow = null;
                    });
                }
            }
        }

        /// <summary>
        /// Routes a frame from one phone to its camera source, creating or renaming the source when
        /// needed, and then updates selection, preview and connection status.
        /// </summary>
        private void ApplyMobileBridgeFrame(string deviceId, BitmapSource frame)
        {
            // A source matches this device by IpAddress, or by the device-specific name built from
            // the base Mobile Bridge name and the deviceId in parentheses.
            CameraSourceModel source = MultiCameraSources.FirstOrDefault((CameraSourceModel c) => c.Type == CameraSourceType.Mobile && (c.IpAddress == deviceId || c.Name == "PX Studio Camera (Mobile Bridge) (" + deviceId + ")"));
            // This is taken before any change, so it is true both for a newly found device and for
            // a known source that had gone offline.
            bool wasOffline = source == null || !source.IsOnline;
            if (source == null)
            {
                // With no match, an unclaimed mobile entry is looked for: one with no IP or with
                // the local machine's IP. It is reused only if it still carries the bare base
                // name.
                CameraSourceModel placeholder = MultiCameraSources.FirstOrDefault((CameraSourceModel c) => c.Type == CameraSourceType.Mobile && (string.IsNullOrEmpty(c.IpAddress) || c.IpAddress == NetworkHelper.GetLocalIPAddress()));
                if (placeholder != null && placeholder.Name == "PX Studio Camera (Mobile Bridge)")
                {
                    source = placeholder;
                    source.Name = "PX Studio Camera (Mobile Bridge) (" + deviceId + ")";
                    source.IpAddress = deviceId;
                    source.IsOnline = true;
                    source.IsActive = true;
                    source.IsStreamEnabled = true;
                    source.LiveFrame = frame;
                    // The bare name is replaced at the same index in AvailableCameras, so the
                    // camera list keeps its order. The device name is appended only when the bare
                    // name is absent and the device name is not already listed.
                    int index = AvailableCameras.IndexOf("PX Studio Camera (Mobile Bridge)");
                    if (index >= 0)
                    {
                        AvailableCameras[index] = source.Name;
                    }
                    else if (!AvailableCameras.Contains(source.Name))
                    {
                        AvailableCameras.Add(source.Name);
                    }
                }
                else
                {
                    // A second phone, or one arriving with no placeholder, gets a new source on
                    // port 8090, and its name is added to AvailableCameras once.
                    source = new CameraSourceModel
                    {
                        Name = "PX Studio Camera (Mobile Bridge) (" + deviceId + ")",
                        SourceType = "Mobile Bridge",
                        Type = CameraSourceType.Mobile,
                        IsOnline = true,
                        IsActive = true,
                        IsStreamEnabled = true,
                        IpAddress = deviceId,
                        Port = 8090,
                        LiveFrame = frame
                    };
                    MultiCameraSources.Add(source);
                    if (!AvailableCameras.Contains(source.Name))
                    {
                        AvailableCameras.Add(source.Name);
                    }
                }
            }
            else
            {
                source.IsOnline = true;
                source.IsActive = true;
                source.IsStreamEnabled = true;
                source.LiveFrame = frame;
            }
            // The first Virtual source, if any, gets every mobile frame too and is marked online
            // and active.
            CameraSourceModel virtualSource = MultiCameraSources.FirstOrDefault((CameraSourceModel c) => c.Type == CameraSourceType.Virtual);
            if (virtualSource != null)
            {
                virtualSource.LiveFrame = frame;
                virtualSource.IsOnline = true;
                virtualSource.IsActive = true;
            }
            // Only the mobile source that sent this frame gets it (set above), so with several
            // phones each mobile tile shows its own device.
            // This is captured before the flag is set, so it is true only for the first frame
            // since IsPhoneConnected was last false.
            bool firstConnection = !IsPhoneConnected;
            IsPhoneConnected = true;
            // The active camera switches to this phone on the first phone frame, when this source
            // was new or offline, when nothing is selected, or when the bare placeholder name is
            // still selected. A frame from an already online phone leaves another chosen camera
            // alone.
            if (firstConnection | wasOffline || string.IsNullOrEmpty(SelectedCamera) || SelectedCamera == "PX Studio Camera (Mobile Bridge)")
            {
                SelectedCamera = source.Name;
                PrimaryCamera = source;
                IsWebcamVisible = true;
                IsWebcamEnabled = true;
                if (_wifiPairingWindow != null && _wifiPairingWindow.IsVisible)
                {
                    WifiScannerStatus = "✓ Phone camera connected successfully (" + deviceId + ")! Stream is live.";
                    // When the pairing window is open it shows success and closes about a second
                    // later. The continuation goes back through the dispatcher, and
                    // Application.Current is null-checked in case the app is shutting down.
                    Task.Delay(1000).ContinueWith(delegate(Task _)
                    {
                        Application.Current?.Dispatcher.Invoke(() => CloseWifiPairingWindow());
                    });
                }
            }
            // Another phone's frame does not replace the preview of a primary phone.
            if (source == PrimaryCamera || PrimaryCamera?.Type != CameraSourceType.Mobile)
            {
                StudioWebcamPreview = frame;
                _webcamWindow?.SetLiveFrame(frame);
            }
            // The status counts online mobile sources, so two live phones give "Connected: 2
            // phone(s)".
            int connectedPhones = MultiCameraSources.Count((CameraSourceModel c) => c.Type == CameraSourceType.Mobile && c.IsOnline);
            PhoneConnectionStatus = $"Connected: {connectedPhones} phone(s). Active: {SelectedCamera}";
            // This raises a change notification for HasConnectedPhone so bindings read its value
            // again.
            OnPropertyChanged("HasConnectedPhone");
        }

        /// <summary>
        /// Shows a local webcam frame in the studio preview, on the primary camera source when
        /// there is one, and in the webcam window if it is open.
        /// </summary>
        private void ApplyWebcamFrame(BitmapSource frame)
        {
            StudioWebcamPreview = frame;
            if (PrimaryCamera != null)
            {
                PrimaryCamera.LiveFrame = frame;
            }
            _webcamWindow?.SetLiveFrame(frame);
        }

        /// <summary>
        /// Runs when the streaming process exits. A deliberate stop, or streaming already being
        /// off, ends it here. Otherwise the audio feeds are stopped and a restart is tried after 3
        /// seconds, up to five times.
        /// </summary>
        private async void OnStreamProcessExited(object sender, EventArgs e)
        {
            const int maxRetries = 5;
            if (_isStoppingStream || !IsStreaming)
            {
                return;
            }
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // The flags are checked again on the dispatcher because a stop may have started
                // between the exit event and this delegate running.
                if (_isStoppingStream || !IsStreaming)
                {
                    return;
                }
                StopDesktopAudioStreaming();
                StopMicAudioStreaming();
                // Checked once more after the audio feeds are torn down, so a stop started
                // meanwhile is not followed by a restart.
                if (!IsStreaming || _isStoppingStream)
                {
                    return;
                }
                // The counter rises by one per exit. With maxRetries 5, exits one to five each try
                // a reconnect, and the sixth marks the connection as lost.
                if (_streamRetryCount < maxRetries)
                {
                    _streamRetryCount++;
                    StreamStatusText = $"Reconnecting (Attempt {_streamRetryCount}/{maxRetries})...";
                    StreamStatusColor = Brushes.Orange;
                    StreamHealthStatus = "Reconnecting...";
                    StreamHealthBrush = Brushes.Orange;
                    await Task.Delay(3000);
                    // The 3-second wait can overlap a user stop, so the flags are checked before
                    // restarting.
                    if (IsStreaming && !_isStoppingStream)
                    {
                        await StartStreamingSessionAsync(true);
                    }
                }
                else
                {
                    // After the last attempt, streaming is turned off and the telemetry is reset
                    // instead of trying again.
                    IsStreaming = false;
                    StreamStatusText = "Connection Lost (Failed)";
                    StreamStatusColor = Brushes.Red;
                    ResetStreamTelemetry();
                }
            });
        }

        /// <summary>
        /// Handles each output line from the streaming process by appending it to the log file and
        /// passing it to the telemetry parser.
        /// </summary>
        private void OnStreamProcessDataReceived(string logPath, DataReceivedEventArgs e)
        {
            // Null or empty lines are skipped, which also covers the null sent when the output
            // stream closes.
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }
            try
            {
                // A failed log write is swallowed so the line still reaches the telemetry parser.
                File.AppendAllText(logPath, e.Data + "\n");
            }
            catch
            {
            }
            ParseStreamTelemetryLine(e.Data);
        }

        /// <summary>
        /// Maps a hotkey id to an action. Ids outside 1 to 11 fall through the switch and do
        /// nothing.
        /// </summary>
        private void ExecuteHotkeyAction(int id)
        {
            switch (id)
            {
                case 1:
                    StartStopCommand.Execute(null);
                    break;
                case 2:
                    PauseResumeCommand.Execute(null);
                    break;
                case 3:
                    ToggleDrawingToolsCommand.Execute(null);
                    break;
                case 4:
                    CaptureScreenshotCommand.Execute(null);
                    break;
                case 5:
                    ToggleWebcamCommand.Execute(null);
                    break;
                case 6:
                    IsMicEnabled = !IsMicEnabled;
                    break;
                case 7:
                    // This id only stops: StartStopCommand runs only while recording, so pressing
                    // it while idle does not start a recording.
                    if (IsRecording)
                    {
                        StartStopCommand.Execute(null);
                    }
                    break;
                case 8:
                    CaptureRegionCommand.Execute(null);
                    break;
                case 9:
                    IsSystemAudioEnabled = !IsSystemAudioEnabled;
                    break;
                case 10:
                    StartStopStreamCommand.Execute(null);
                    break;
                case 11:
                    IsMouseClickVisualEnabled = !IsMouseClickVisualEnabled;
                    // Click sound always follows the visual setting, so one hotkey turns both on
                    // or both off, and the toolbar is told the new state.
                    IsMouseClickSoundEnabled = IsMouseClickVisualEnabled;
                    _toolbarWindow?.SetMouseFeedbackEnabled(IsMouseClickSoundEnabled);
                    break;
            }
        }
    }
}
