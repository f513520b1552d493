/*
 * Takes one screenshot for the main view model. It first chooses a capture config: the live
 * recording's area, a prepared config, a requested full-screen, region or window target, or the
 * primary screen as a fallback. Next it hides the main window by opacity and may run a
 * one-second-per-tick countdown that the user can cancel. It then asks the recording service to
 * write the image file. Once the file exists and is non-empty, it updates the last-capture
 * properties, may play a sound and copy to the clipboard, shows an overlay and refreshes the
 * library. The finally block closes any leftover countdown popup and restores the window's
 * opacity.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PeltaTix.Controls;
using PeltaTix.Models;
using PeltaTix.Services;
using PeltaTix.Views;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// A null targetMode reuses or prepares a config. Any other mode prepares a fresh config
        /// with argument true and then overrides Mode and Rect for that mode.
        /// </summary>
        public async Task TakeScreenshotAsync(RecordingMode? targetMode = null)
        {
            // A banned device gets a blocking error dialog and no capture. A null BanReason falls
            // back to the default reason text.
            if (IsDeviceBanned)
            {
                PXMessageBox.Show(
                    "Access Denied: This workstation has been blocked from using PX Recorder Pro by the administrator.\n\nReason: " + (BanReason ?? "Restricted by administrator."),
                    "Workstation Restricted",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            RecordingConfig? config = null;

            if (targetMode == null)
            {
                // While recording, this is the same instance as _activeRecordingConfig, so the
                // CaptureMouseCursor assignment further down also lands on the recording's config.
                if (IsRecording && _activeRecordingConfig != null)
                {
                    config = _activeRecordingConfig;
                }
                else
                {
                    config = await PrepareRecordingConfigAsync(false);
                }

                // A null config, or one with an empty or zero-width rect, falls back to the whole
                // primary screen instead of aborting.
                if (config == null || config.Rect.IsEmpty || config.Rect.Width <= 0)
                {
                    config = new RecordingConfig
                    {
                        Mode = RecordingMode.FullScreen,
                        Rect = PrimaryScreenPixelRect()
                    };
                }
            }
            else
            {
                config = await PrepareRecordingConfigAsync(true);
                if (config != null)
                {
                    if (targetMode == RecordingMode.FullScreen)
                    {
                        var screen = System.Windows.Forms.Screen.PrimaryScreen;
                        // If WinForms reports no primary screen, the size comes from
                        // SystemParameters and the origin is taken as 0,0.
                        int w = screen?.Bounds.Width ?? (int)SystemParameters.PrimaryScreenWidth;
                        int h = screen?.Bounds.Height ?? (int)SystemParameters.PrimaryScreenHeight;
                        int x = screen?.Bounds.X ?? 0;
                        int y = screen?.Bounds.Y ?? 0;
                        config.Mode = RecordingMode.FullScreen;
                        config.Rect = new Rect(x, y, w, h);
                    }
                    else if (targetMode == RecordingMode.Region)
                    {
                        bool selectionMade = false;
                        Rect selectedRegion = Rect.Empty;

                        // The selector runs modally on the UI thread. The captured locals are read
                        // only after the await completes.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            var selector = new RegionSelectionWindow();
                            selector.ShowDialog();
                            selectionMade = selector.SelectionMade;
                            selectedRegion = selector.SelectedRegion;
                        });

                        // A selection 2 units wide or high, or smaller, is treated as a cancel, so
                        // a plain click without dragging captures nothing.
                        if (!selectionMade || selectedRegion.IsEmpty || selectedRegion.Width <= 2 || selectedRegion.Height <= 2)
                        {
                            StatusText = "Selection Cancelled";
                            return;
                        }

                        // Converts the selection to device pixels with the main window's DPI
                        // transform. At 150% scaling M11 and M22 are 1.5, so a region at 100,50
                        // sized 200x100 becomes 150,75 sized 300x150. Both factors stay 1.0 when
                        // there is no main window or composition target.
                        double scaleX = 1.0;
                        double scaleY = 1.0;
                        var mainWin = Application.Current?.MainWindow;
                        if (mainWin != null)
                        {
                            var source = PresentationSource.FromVisual(mainWin);
                            if (source?.CompositionTarget != null)
                            {
                                scaleX = source.CompositionTarget.TransformToDevice.M11;
                                scaleY = source.CompositionTarget.TransformToDevice.M22;
                            }
                        }

                        config.Mode = RecordingMode.Region;
                        config.Rect = new Rect(
                            selectedRegion.X * scaleX,
                            selectedRegion.Y * scaleY,
                            selectedRegion.Width * scaleX,
                            selectedRegion.Height * scaleY
                        );
                    }
                    else if (targetMode == RecordingMode.Window)
                    {
                        bool selectionMade = false;
                        IntPtr windowHandle = IntPtr.Zero;
                        Rect selectedRegion = Rect.Empty;

                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            var picker = new WindowPicker();
                            picker.ShowDialog();
                            selectionMade = picker.SelectionMade;
                            windowHandle = picker.SelectedWindowHandle;
                            selectedRegion = picker.SelectedRegion;
                        });

                        if (!selectionMade)
                        {
                            StatusText = "Window capture cancelled.";
                            return;
                        }

                        // The picker's rect is used unscaled, and the window handle is stored on
                        // the config alongside it.
                        config.Mode = RecordingMode.Window;
                        config.WindowHandle = windowHandle;
                        config.Rect = selectedRegion;
                    }
                }
            }

            // A null config from the mode-specific path ends the call silently, with no status
            // change.
            if (config == null) return;

            config.CaptureMouseCursor = CaptureMouseCursor;

            string folder = RecordingOutputPath;
            // A blank output path defaults to a PX_Recordings folder under My Videos and is
            // written back to RecordingOutputPath.
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings");
                RecordingOutputPath = folder;
            }
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // The extension is the lowercased ScreenshotFormat, or png when that is null. The
            // timestamp is precise to the second, so two captures in the same second get the same
            // path.
            string ext = (ScreenshotFormat ?? "png").ToLower();
            string path = Path.Combine(folder, $"PX_Snap_{DateTime.Now:yyyyMMdd_HHmmss}.{ext}");

            var mainWindow = Application.Current?.MainWindow;
            double prevOpacity = 1.0;
            bool needsRestore = false;
            // The main window is hidden only when not recording and visible. needsRestore tells
            // the finally block to put back the original opacity.
            if (!IsRecording && mainWindow != null && mainWindow.IsVisible)
            {
                prevOpacity = mainWindow.Opacity;
                mainWindow.Opacity = 0;
                needsRestore = true;
            }

            PXMessageBox? countdownWin = null;

            try
            {
                if (ScreenshotDelaySeconds > 0)
                {
            // Only the popup's IsCancelled, checked after each one-second wait, sets this flag.
            bool wasCancelled = false;
            System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                // The popup is built on the UI thread with its buttons collapsed. It is centered,
                // topmost and has no owner.
                await dispatcher.InvokeAsync(() =>
                {
                    countdownWin = new PXMessageBox($"Capturing in {ScreenshotDelaySeconds}s...", "Snapshot in Progress", MessageBoxButton.OK, MessageBoxImage.Information);
                    countdownWin.ButtonPanel.Visibility = Visibility.Collapsed;
                    countdownWin.CenterOnScreen = true;
                    countdownWin.Topmost = true;
                    countdownWin.Owner = null;
                    countdownWin.Show();
                });
            }

            int sec = ScreenshotDelaySeconds;
            // Each pass updates the status and popup, beeps, waits a second and checks for cancel.
            // A delay of 3 shows 3, 2 and 1 and leaves the loop after about three seconds.
            while (sec > 0)
            {
                StatusText = $"Capturing in {sec}s...";
                if (dispatcher != null)
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        if (countdownWin != null)
                        {
                            countdownWin.UpdateMessage($"Capturing in {sec}s...");
                        }
                    });
                }

                if (wasCancelled)
                {
                    break;
                }

                try
                {
                    // A failure to play the beep is ignored so the countdown continues.
                    System.Media.SystemSounds.Beep.Play();
                }
                catch { }

                await Task.Delay(1000);

                if (countdownWin != null && countdownWin.IsCancelled)
                {
                    wasCancelled = true;
                    break;
                }

                sec--;
            }

            if (dispatcher != null)
            {
                // Nulling countdownWin here keeps the finally block from closing the popup a
                // second time.
                await dispatcher.InvokeAsync(() =>
                {
                    if (countdownWin != null)
                    {
                        countdownWin.Close();
                        countdownWin = null;
                    }
                });
            }

            // Returning inside the try still runs the finally block, so the main window's opacity
            // is restored after a cancel.
            if (wasCancelled)
            {
                StatusText = "Snapshot Cancelled";
                return;
            }

            // A short pause before grabbing pixels, after the popup has closed.
            await Task.Delay(120);
                }
                else if (needsRestore)
                {
                    // Without a countdown, the same 120 ms wait happens only when the main window
                    // was just hidden.
                    await Task.Delay(120);
                }

                StatusText = "Capturing...";
                await _recordingService.CaptureScreenshotAsync(path, config);

                // A missing or empty file counts as a failure, and the last-capture properties
                // keep their previous values.
                if (!File.Exists(path) || new FileInfo(path).Length == 0)
                {
                    StatusText = "Capture Error: File was not created.";
                    return;
                }

                StatusText = "Snapshot Saved!";
                LastCapturedScreenshotPath = path;
                LastCapturedScreenshotName = Path.GetFileName(path);
                LastCapturedScreenshotTime = DateTime.Now;

                try
                {
                    // OnLoad reads the whole image during EndInit. Freezing the bitmap makes it
                    // usable from any thread. A load failure leaves the previous thumbnail in
                    // place.
                    var bi = new System.Windows.Media.Imaging.BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(path, UriKind.Absolute);
                    bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    bi.Freeze();
                    LastCapturedScreenshotThumbnail = bi;
                }
                catch { }

                if (PlayCaptureSound)
                {
                    PlaySound("Camera Shutter Clicking Sound.wav", 1.0);
                }

                if (CopyToClipboard)
                {
                    // The file is reloaded synchronously on the UI thread for the clipboard, and
                    // any error there is swallowed.
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        try
                        {
                            if (File.Exists(path))
                            {
                                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                                bitmap.BeginInit();
                                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                bitmap.EndInit();
                                bitmap.Freeze();
                                Clipboard.SetImage(bitmap);
                            }
                        }
                        catch { }
                    });
                }

                // The overlay uses config.Rect, which for a region capture is already in device
                // pixels.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    var overlay = new CaptureOverlay();
                    overlay.ShowAt(config.Rect, Application.Current?.MainWindow);
                });

                RefreshLibrary();
            }
            catch (Exception ex)
            {
                // Any exception in the try block, including one from the service, is reported in
                // the status text rather than thrown to the caller.
                StatusText = $"Capture Error: {ex.Message}";
            }
            finally
            {
                // Still set only when an exception escaped while the countdown popup was open. The
                // normal path has already closed and cleared it.
                if (countdownWin != null)
                {
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        try { countdownWin.Close(); } catch { }
                    });
                }

                if (needsRestore && mainWindow != null)
                {
                    // The opacity is restored on the UI thread via the dispatcher.
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        mainWindow.Opacity = prevOpacity;
                    });
                }
            }
        }
    }
}
