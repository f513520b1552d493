/*
 * Backs the recordings library and the recording session of the main view model. A file system
 * watcher on the output folder feeds a debounce timer, which moves to the dispatcher and rebuilds
 * the Recordings collection from several folders. Image thumbnails load at once, while video
 * details and thumbnails load in the background through FFmpegHelper. Library commands open, edit,
 * delete or reveal a listed file through the shell. StartStopRecording prepares a config, can
 * count down and minimize the main window, and starts the recording service. It then starts
 * overlays, the elapsed-time timer and a floating toolbar whose events route back into the same
 * commands, and color picker helpers convert between hex strings and a Windows Forms color dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Views;
using Microsoft.Win32;
using System.Windows.Controls;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {

        /// <summary>
        /// Lets the user pick an image file and switches the frame type to Custom. The explicit
        /// OnPropertyChanged calls raise notifications for both properties before UpdateWebcamFrame
        /// rebuilds the frame from them. Cancelling the dialog changes nothing.
        /// </summary>
        private void SelectCustomFrame()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "PNG & Image Files|*.png;*.jpg;*.jpeg;*.bmp|All Files|*.*",
                Title = "Select Custom Webcam Frame"
            };

            if (dialog.ShowDialog() == true)
            {
                CustomFramePath = dialog.FileName;
                SelectedFrameType = WebcamFrameType.Custom;
                OnPropertyChanged(nameof(CustomFramePath));
                OnPropertyChanged(nameof(SelectedFrameType));
                UpdateWebcamFrame();
            }
        }

        /// <summary>
        /// Opens a folder picker that starts at the current output path and stores the chosen
        /// folder only when the user confirms; cancelling keeps the old path.
        /// </summary>
        private void BrowseOutputFolder()
        {
            OpenFolderDialog dialog = new OpenFolderDialog
            {
                Title = "Select Recording Output Folder",
                InitialDirectory = RecordingOutputPath
            };

            if (dialog.ShowDialog() == true)
            {
                RecordingOutputPath = dialog.FolderName;
            }
        }

        /// <summary>
        /// Rebuilds AvailableWindows from the currently open windows and tries to keep the same
        /// window selected, matching by handle.
        /// </summary>
        private void RefreshWindows()
        {
            try
            {
                // The handle is captured before the list is cleared so the old selection can be
                // found again in the new list.
                var selectedHandle = SelectedWindow.Handle;
                AvailableWindows.Clear();
                var windows = WindowHelper.GetOpenWindows();
                WindowHelper.WindowInfo match = default;
                foreach (var w in windows)
                {
                    AvailableWindows.Add(w);
                    if (w.Handle == selectedHandle)
                    {
                        match = w;
                    }
                }
                // A default WindowInfo has a zero handle, so a zero handle here means no open
                // window matched and the first window is chosen instead. If no windows were found
                // at all, the previous selection stays as it was. Any exception leaves the list in
                // whatever state it had reached.
                if (match.Handle != IntPtr.Zero)
                {
                    SelectedWindow = match;
                }
                else if (AvailableWindows.Count > 0)
                {
                    SelectedWindow = AvailableWindows[0];
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the watcher on the recordings folder so that file changes there refresh the
        /// library. Any earlier watcher is disposed first, so at most one watcher reports events. A
        /// swallowed failure can leave no watcher running.
        /// </summary>
        private void SetupLibraryWatcher()
        {
            try
            {
                _libraryWatcher?.Dispose();
                _libraryWatcher = null;

                var outputPath = RecordingOutputPath;
                // A blank output path falls back to a PX_Recordings folder under the user's Videos
                // folder, the same fallback OpenOutputFolder uses.
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings");
                }

                // FileSystemWatcher needs an existing directory, so the folder is created before
                // the watcher is built.
                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }

                // Subdirectories are included so files written into Screenshots or Recordings
                // subfolders also trigger a refresh.
                _libraryWatcher = new FileSystemWatcher(outputPath)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true
                };

                // Watcher events arrive on background threads, often several per file write. Each
                // kind of event therefore only restarts the debounce timer and never touches the
                // collection directly.
                FileSystemEventHandler onChanged = (s, e) =>
                {
                    DebounceRefreshLibrary();
                };

                RenamedEventHandler onRenamed = (s, e) =>
                {
                    DebounceRefreshLibrary();
                };

                _libraryWatcher.Created += onChanged;
                _libraryWatcher.Deleted += onChanged;
                _libraryWatcher.Changed += onChanged;
                _libraryWatcher.Renamed += onRenamed;
            }
            catch { }
        }

        /// <summary>
        /// Merges bursts of watcher events into a single refresh. Each call disposes the pending
        /// one-shot timer and starts a new 500 ms one, so the refresh runs 500 ms after the last
        /// event. For example, events at 0, 200 and 400 ms lead to one refresh at about 900 ms.
        /// </summary>
        private void DebounceRefreshLibrary()
        {
            _libraryDebounceTimer?.Dispose();
            _libraryDebounceTimer = new System.Threading.Timer(_ =>
            {
                // The timer callback runs on a thread-pool thread, so RefreshLibrary is invoked
                // through the WPF dispatcher. If Application.Current or its dispatcher is null,
                // nothing happens.
                System.Windows.Application.Current?.Dispatcher?.Invoke(() => RefreshLibrary());
            }, null, 500, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Rebuilds the Recordings collection from every known recordings folder, newest first,
        /// then reapplies the library filter. It is async void and catches everything, so callers
        /// cannot await it, and a failure before the dispatcher step leaves the current list in
        /// place.
        /// </summary>
        private async void RefreshLibrary()
        {
            // This pause comes on top of the 500 ms debounce, so a scan triggered by the watcher
            // starts roughly 650 ms after the last event.
            await Task.Delay(150);
            try
            {
                // Folders are stored as full paths compared without case. The same directory
                // reached by two routes, such as an output path that already is the Videos
                // PX_Recordings folder, is therefore scanned once.
                var foldersToScan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (!string.IsNullOrWhiteSpace(RecordingOutputPath) && Directory.Exists(RecordingOutputPath))
                {
                    foldersToScan.Add(Path.GetFullPath(RecordingOutputPath));
                    // Screenshots and Recordings subfolders of the output path are added as their
                    // own scan roots when they exist.
                    var ss = Path.Combine(RecordingOutputPath, "Screenshots");
                    if (Directory.Exists(ss)) foldersToScan.Add(Path.GetFullPath(ss));
                    var rec = Path.Combine(RecordingOutputPath, "Recordings");
                    if (Directory.Exists(rec)) foldersToScan.Add(Path.GetFullPath(rec));
                }

                // Besides the configured output path, fixed folders under the user's Videos and
                // Pictures folders are scanned whenever they exist, even when the output path
                // points elsewhere.
                var legacyVideosPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings");
                if (Directory.Exists(legacyVideosPath)) foldersToScan.Add(Path.GetFullPath(legacyVideosPath));

                var legacyPicturesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PX_Recordings");
                if (Directory.Exists(legacyPicturesPath)) foldersToScan.Add(Path.GetFullPath(legacyPicturesPath));

                var oldScreenshotsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PeltaTix");
                if (Directory.Exists(oldScreenshotsPath)) foldersToScan.Add(Path.GetFullPath(oldScreenshotsPath));

                // Only files whose extension is in the video or image list are kept, compared
                // without case so .MP4 and .mp4 both match.
                var allowedExtensions = new HashSet<string>(SupportedVideoFormats.VideoExtensions.Concat(SupportedVideoFormats.ImageExtensions), StringComparer.OrdinalIgnoreCase);
                var foundFiles = new List<FileInfo>();
                // knownPaths keeps a file from being listed twice. A Screenshots folder is reached
                // both as a subfolder of the output path and as a scan root, and HashSet.Add
                // returns false the second time.
                var knownPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var folderPath in foldersToScan)
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(folderPath);
                        if (!dirInfo.Exists) continue;

                        // Each root is read only one level deep: its own files here, then the
                        // direct files of each immediate subfolder below. Deeper files are not
                        // listed, even though the watcher reports changes to them.
                        foreach (var file in dirInfo.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly))
                        {
                            if (allowedExtensions.Contains(file.Extension) && knownPaths.Add(file.FullName))
                            {
                                foundFiles.Add(file);
                            }
                        }

                        foreach (var subDir in dirInfo.EnumerateDirectories())
                        {
                            // Each subfolder has its own catch, so an unreadable subfolder skips
                            // only itself; the outer catch does the same for a whole root.
                            try
                            {
                                foreach (var file in subDir.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly))
                                {
                                    if (allowedExtensions.Contains(file.Extension) && knownPaths.Add(file.FullName))
                                    {
                                        foundFiles.Add(file);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // Newest files first
                var sortedFiles = foundFiles
                    .OrderByDescending(f => f.CreationTime)
                    .ToList();

                // The collection is bound to the UI, so it is cleared and refilled on the
                // dispatcher. The await keeps this method running until the rebuild has finished.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        Recordings.Clear();
                        foreach (var file in sortedFiles)
                        {
                            // Each file is wrapped separately, so a file that throws is skipped
                            // while the rest are still listed.
                            try
                            {
                                string path = file.FullName;
                                bool isVideo = SupportedVideoFormats.IsVideoFile(path);
                                // FileSize uses KB below 1 MiB and MB from there: 524288 bytes
                                // gives 512.0 KB and 5242880 bytes gives 5.00 MB. Videos start
                                // with a Loading... duration until their details arrive, and
                                // images show Picture.
                                var recFile = new RecordedFile
                                {
                                    FilePath = path,
                                    FileName = file.Name,
                                    CreationTime = file.CreationTime,
                                    FileSize = file.Length < 1024 * 1024 ? $"{file.Length / 1024.0:F1} KB" : $"{file.Length / (1024.0 * 1024.0):F2} MB",
                                    Duration = isVideo ? "Loading..." : "Picture"
                                };

                                if (!isVideo)
                                {
                                    // Instantly load image thumbnail
                                    try
                                    {
                                        // The image is decoded at a width of 160 pixels to keep
                                        // memory small. OnLoad reads the whole file during EndInit
                                        // so the file is not held open, and Freeze makes the
                                        // bitmap readable from other threads.
                                        var bitmap = new BitmapImage();
                                        bitmap.BeginInit();
                                        bitmap.UriSource = new Uri(path, UriKind.Absolute);
                                        bitmap.DecodePixelWidth = 160;
                                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                        bitmap.EndInit();
                                        bitmap.Freeze();
                                        recFile.Thumbnail = bitmap;
                                        recFile.Resolution = $"{bitmap.PixelWidth} × {bitmap.PixelHeight}";
                                    }
                                    catch { }
                                }
                                else
                                {
                                    // Video details are fetched without awaiting so the list
                                    // appears at once; each call fills in its own RecordedFile
                                    // later.
                                    _ = LoadVideoDetailsAsync(recFile);
                                }

                                Recordings.Add(recFile);
                            }
                            catch { }
                        }

                        // The filter runs after the full rebuild so the filtered view reflects the
                        // new contents.
                        ApplyLibraryFilter();
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Fills in a video's duration, resolution, frame rate, codec and bitrate from
        /// FFmpegHelper, then loads a thumbnail. The thumbnail is generated through FFmpeg only if
        /// no cached image exists yet. A failure leaves the remaining fields as they were, so
        /// Duration can stay at Loading....
        /// </summary>
        private async Task LoadVideoDetailsAsync(RecordedFile file)
        {
            try
            {
                // 1. Fetch video info
                var info = await FFmpegHelper.GetVideoInfoAsync(file.FilePath);
                file.Duration = info.Duration;
                file.Resolution = info.Resolution;
                file.FrameRate = info.FPS;
                file.Codec = info.Codec;
                file.Bitrate = info.Bitrate;

                // 2. Generate thumbnail asynchronously
                string thumbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder", "Thumbnails");
                // Thumbnails are cached in a Thumbnails folder under the user's roaming
                // application data, which is created on first use.
                if (!Directory.Exists(thumbFolder))
                {
                    Directory.CreateDirectory(thumbFolder);
                }

                // Make filename unique using a hash of full path to prevent filename collisions
                uint hash = 2166136261;
                // The cache name appends a 32-bit FNV-1a hash of the lowercased full path,
                // wrapping on overflow through unchecked. As a result, clip.mp4 in two different
                // folders gets two thumbnails, while the same path in any letter case maps to one.
                foreach (char ch in file.FilePath.ToLowerInvariant())
                {
                    hash = unchecked((hash ^ ch) * 16777619);
                }
                // X8 always gives eight uppercase, zero-padded hex digits, so the name is the
                // video's base name, an underscore, eight hex digits and .jpg.
                string pathHash = hash.ToString("X8");
                string thumbPath = Path.Combine(thumbFolder, Path.GetFileNameWithoutExtension(file.FilePath) + "_" + pathHash + ".jpg");

                // An existing cached file is reused as it is, so FFmpeg runs only for videos that
                // have no thumbnail yet.
                if (!File.Exists(thumbPath))
                {
                    await FFmpegHelper.GenerateThumbnailAsync(file.FilePath, thumbPath);
                }

                // This second check covers a generation that produced no file without throwing; in
                // that case the entry keeps no thumbnail.
                if (File.Exists(thumbPath))
                {
                    // The bitmap is created and assigned on the dispatcher, and nothing is done if
                    // the application has no dispatcher.
                    if (System.Windows.Application.Current?.Dispatcher != null)
                    {
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.UriSource = new Uri(thumbPath);
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.DecodePixelWidth = 160; // Limit decode width to thumbnail decode scale
                                bitmap.EndInit();
                                bitmap.Freeze(); // Allows background thread read-only access
                                file.Thumbnail = bitmap;
                            }
                            catch { }
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the file with the program the shell associates with its extension; a missing file
        /// or a launch failure does nothing.
        /// </summary>
        private void PlayRecording(RecordedFile? file)
        {
            if (file != null && File.Exists(file.FilePath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = file.FilePath,
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Shows the video editor panel and hands the path to the main window's editor. If the main
        /// window is not a MainWindow or has no editor, only the visibility flag changes.
        /// </summary>
        private void EditRecordingInVideoEditor(RecordedFile? file)
        {
            if (file != null && File.Exists(file.FilePath))
            {
                IsVideoEditorVisible = true;
                var mainWindow = Application.Current.MainWindow as MainWindow;
                mainWindow?.VideoEditor?.OpenMediaInEditor(file.FilePath);
            }
        }

        /// <summary>
        /// Asks for confirmation, then sends the file to the Recycle Bin and falls back to a
        /// permanent delete if that throws. The entry leaves Recordings only after one of the two
        /// succeeds. If the fallback also fails, a warning shows the error and the entry stays.
        /// When the file lies in the watched folder, the watcher also sees the deletion and
        /// schedules a rebuild.
        /// </summary>
        private void DeleteRecording(RecordedFile? file)
        {
            if (file != null && File.Exists(file.FilePath))
            {
                var result = PXMessageBox.Show(
                    "Are you sure you want to delete '" + file.FileName + "'?",
                    "Delete Recording",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Any answer other than Yes cancels the delete, including closing the box.
                if (result != MessageBoxResult.Yes) return;

                try
                {
                    // Move to Recycle Bin instead of permanent delete
                    try
                    {
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file.FilePath,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    }
                    catch
                    {
                        // Fallback to direct delete if recycle bin move fails
                        File.Delete(file.FilePath);
                    }
                    Recordings.Remove(file);
                }
                catch (Exception ex)
                {
                    PXMessageBox.Show("Unable to delete file: " + ex.Message, "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Opens the output folder in Explorer. When the configured path is blank or missing, it
        /// falls back to the PX_Recordings folder under Videos and creates it if needed. The path
        /// is quoted so a folder with spaces passes as one argument.
        /// </summary>
        private void OpenOutputFolder()
        {
            try
            {
                var configuredPath = RecordingOutputPath;
                if (string.IsNullOrWhiteSpace(configuredPath) || !Directory.Exists(configuredPath))
                {
                    configuredPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings");
                    if (!Directory.Exists(configuredPath))
                    {
                        Directory.CreateDirectory(configuredPath);
                    }
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{configuredPath}\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Reveals a file in Explorer with the file selected through the /select switch. When the
        /// file no longer exists but its folder does, that folder is opened instead; otherwise
        /// nothing happens.
        /// </summary>
        private void OpenInFolder(RecordedFile? file)
        {
            if (file == null) return;
            try
            {
                var folder = Path.GetDirectoryName(file.FilePath);
                if (File.Exists(file.FilePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{file.FilePath}\"",
                        UseShellExecute = true
                    });
                }
                else if (folder != null && Directory.Exists(folder))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{folder}\"",
                        UseShellExecute = true
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Updates the elapsed time in the view and on the toolbar while recording and not paused.
        /// Elapsed time is wall time since start minus all paused time. For example, a start at
        /// 10:00:00 checked at 10:05:30 with 30 s paused gives five minutes, shown as 05:00. From
        /// one hour on, hh:mm:ss is used.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (IsRecording && !IsPaused)
            {
                var elapsed = DateTime.Now - _recordingStartTime - _totalPausedDuration;
                string timeText = elapsed.TotalHours >= 1 ? elapsed.ToString(@"hh\:mm\:ss") : elapsed.ToString(@"mm\:ss");
                DurationText = timeText;
                _toolbarWindow?.UpdateTimer(timeText);
            }
        }

        /// <summary>
        /// Stops the tick and resets only DurationText; the toolbar text is not touched here.
        /// </summary>
        private void StopTimer()
        {
            _timer.Stop();
            DurationText = "00:00";
        }
        /// <summary>
        /// Toggles between stopping and starting a recording. _isStartingRecording blocks a second
        /// call while a start is in progress, such as during the countdown. It is cleared in
        /// finally, so an early return or exception never leaves it set.
        /// </summary>
        private async Task StartStopRecording()
        {
            if (_isStartingRecording) return;

            if (IsRecording)
            {
                // STOP RECORDING
                if (PlayRecordingSound)
                {
                    PlaySound("Video Ending Sound.wav");
                }
                // The service is stopped first, then mouse feedback, region highlight and timer,
                // then the state flags, so the UI shows Stopped only after StopRecordingAsync has
                // completed.
                await _recordingService.StopRecordingAsync();
                StopMouseFeedback();
                StopRegionHighlight();
                StopTimer();
                IsRecording = false;
                IsPaused = false;
                StatusText = "Stopped";

                CloseToolbar();

                if (System.Windows.Application.Current.MainWindow != null)
                {
                    // Restores the window state that was saved when the window was minimized for
                    // recording.
                    System.Windows.Application.Current.MainWindow.WindowState = _previousWindowState;
                }
            }
            else
            {
                // START RECORDING

                if (IsDeviceBanned)
                {
                    // A banned device gets an error box and no recording. This check runs before
                    // the start guard is set, so nothing needs resetting.
                    PXMessageBox.Show(
                        $"Access Denied: This workstation has been blocked from using PX Recorder Pro by the administrator.\n\nReason: {BanReason ?? "Restricted by administrator."}",
                        "Workstation Restricted",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return;
                }

                _isStartingRecording = true;
                try
                {
                    // 1. Play start recording sound
                    if (PlayRecordingSound)
                    {
                        PlaySound("Video Starting Sound.wav");
                    }

                    // A null config aborts the start after the start sound has already played; the
                    // finally block still clears the guard.
                    var config = await PrepareRecordingConfigAsync(false);
                    if (config == null) return;

                    // 4. Construct output file path
                    string outputFolder = RecordingOutputPath;
                    if (!Directory.Exists(outputFolder))
                    {
                        Directory.CreateDirectory(outputFolder);
                    }

                    // The extension is VideoFormat lowercased, defaulting to mp4 when unset, and
                    // the file name carries a yyyyMMdd_HHmmss timestamp.
                    string ext = (VideoFormat ?? "mp4").ToLower();
                    string outputPath = Path.Combine(outputFolder, $"PX_Rec_{DateTime.Now:yyyyMMdd_HHmmss}.{ext}");

                    // 5. Countdown if enabled
                    if (ShowCountdown)
                    {
                        // Counts down 3, 2, 1 with a one-second wait each, which delays the start
                        // by about three seconds.
                        for (int i = 3; i > 0; i--)
                        {
                            StatusText = $"Starting in {i}...";
                            await Task.Delay(1000);
                        }
                    }

                    StatusText = "Recording...";

                    // 6. Minimize PX Recorder BEFORE starting the capture
                    if (StartMinimized)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            var window = System.Windows.Application.Current.MainWindow;
                            if (window != null)
                            {
                                // The current state is saved for the later restore. An already
                                // minimized window is saved as Normal so that restoring it on stop
                                // makes it visible.
                                _previousWindowState = window.WindowState;
                                if (_previousWindowState == System.Windows.WindowState.Minimized)
                                {
                                    _previousWindowState = System.Windows.WindowState.Normal;
                                }
                                window.WindowState = System.Windows.WindowState.Minimized;
                            }
                        });
                    }

                    // 7. Start recording
                    _activeRecordingConfig = config;
                    // The config is stored before starting. The service's IsRecording is then
                    // checked to catch a start that failed without throwing.
                    await _recordingService.StartRecordingAsync(outputPath, config);
                    if (!_recordingService.IsRecording)
                    {
                        // Failed to start, restore window immediately
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (System.Windows.Application.Current.MainWindow != null)
                            {
                                // On failure the window is restored, and the method returns before
                                // any overlay, timer or toolbar is started.
                                System.Windows.Application.Current.MainWindow.WindowState = _previousWindowState;
                            }
                        });
                        return;
                    }

                    // 8. Start feedback and highlight overlays
                    StartMouseFeedback();
                    // Overlays start only once the capture is running, and they receive the same
                    // config used for it.
                    StartRegionHighlight(config);
                    StartWatermark(config);

                    // 9. Update state and show toolbar
                    IsRecording = true;
                    IsPaused = false;
                    // The timing fields are reset together so Timer_Tick measures from this
                    // session's start with no pause time carried over.
                    _recordingStartTime = DateTime.Now;
                    _totalPausedDuration = TimeSpan.Zero;
                    _pauseStartTime = null;

                    _timer.Start();
                    // The toolbar is given the output path of this recording.
                    ShowToolbar(outputPath);
                }
                finally
                {
                    _isStartingRecording = false;
                }
            }
        }

        /// <summary>What the recording toolbar shows as the size recorded so far.</summary>
        public long RecordedBytes => _recordingService.RecordedBytes;

        /// <summary>
        /// Shows the floating recording toolbar on the dispatcher, creating it and wiring its
        /// events on first use. Toolbar buttons route to the same commands and properties as the
        /// main window, so Stop on the toolbar goes through StartStopRecording and its guard. Each
        /// call copies the current mute, mic, mouse feedback and auto zoom states and the path onto
        /// the toolbar, then resets its timer and pause display.
        /// </summary>
        private void ShowToolbar(string path)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (_toolbarWindow == null)
                {
                    _toolbarWindow = new PeltaTix.Views.RecordingToolbar();
                    _toolbarWindow.StopRequested += (s, e) => StartStopCommand.Execute(null);
                    _toolbarWindow.PauseResumeRequested += (s, e) => PauseResumeCommand.Execute(null);
                    _toolbarWindow.WebcamToggleRequested += (s, e) => IsWebcamEnabled = !IsWebcamEnabled;
                    _toolbarWindow.ScreenshotRequested += (s, e) => CaptureScreenshotCommand.Execute(null);
                    _toolbarWindow.FullScreenScreenshotRequested += (s, e) => CaptureFullScreenCommand.Execute(null);
                    _toolbarWindow.RegionScreenshotRequested += (s, e) => CaptureRegionCommand.Execute(null);
                    _toolbarWindow.MicToggleRequested += (s, e) => IsMicEnabled = !IsMicEnabled;
                    _toolbarWindow.SoundToggleRequested += (s, e) =>
                    {
                        // Toggling sound keeps PlayCaptureSound equal to PlayRecordingSound, so
                        // screenshot sounds follow the recording sound.
                        PlayRecordingSound = !PlayRecordingSound;
                        PlayCaptureSound = PlayRecordingSound;
                        _toolbarWindow.SetSoundMuted(!PlayRecordingSound);
                    };
                    _toolbarWindow.MouseFeedbackToggleRequested += (s, e) =>
                    {
                        // The visual click effect is tied to the click sound. Feedback is always
                        // stopped, then restarted only while a recording is live and not paused,
                        // so the new setting takes effect at once.
                        IsMouseClickSoundEnabled = !IsMouseClickSoundEnabled;
                        IsMouseClickVisualEnabled = IsMouseClickSoundEnabled;
                        _toolbarWindow.SetMouseFeedbackEnabled(IsMouseClickSoundEnabled);
                        StopMouseFeedback();
                        if (IsRecording && !IsPaused)
                        {
                            StartMouseFeedback();
                        }
                    };
                    _toolbarWindow.AutoZoomToggleRequested += (s, e) =>
                    {
                        IsRecordlyAutoZoomEnabled = !IsRecordlyAutoZoomEnabled;
                    };

                    _toolbarWindow.DrawingToggleRequested += (s, e) => ToggleDrawingTools();

                    _toolbarWindow.DataContext = this;
                }

                _toolbarWindow.SetSoundMuted(!PlayRecordingSound);
                _toolbarWindow.SetMicMuted(!IsMicEnabled);
                _toolbarWindow.SetMouseFeedbackEnabled(IsMouseClickSoundEnabled);
                _toolbarWindow.SetAutoZoomEnabled(IsRecordlyAutoZoomEnabled);
                _toolbarWindow.SetFilePath(path);
                
                // Keep toolbar above webcam overlay
                _toolbarWindow.Topmost = true;
                
                // A negative coordinate counts as no saved position, so the toolbar is centered
                // unless both values are zero or more.
                if (ToolbarX >= 0 && ToolbarY >= 0)
                {
                    _toolbarWindow.Left = ToolbarX;
                    _toolbarWindow.Top = ToolbarY;
                    _toolbarWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                }
                else
                {
                    _toolbarWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                }

                _toolbarWindow.Show();
                _toolbarWindow.Activate();

                _toolbarWindow.UpdateTimer("00:00");
                _toolbarWindow.SetPaused(false);
            });
        }

        /// <summary>
        /// Creates the overlay controls window once and starts a timer that keeps its controls
        /// aligned with the watermark and webcam windows. The 33 ms interval gives about 30 updates
        /// per second. Later calls do nothing while the window exists.
        /// </summary>
        private void StartControlOverlay()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (_overlayControlsWindow == null)
                {
                    _overlayControlsWindow = new OverlayControlsWindow();
                    _overlayControlsWindow.DataContext = this;
                    _overlayControlsWindow.Show();

                    _controlSyncSyncTimer = new System.Windows.Threading.DispatcherTimer();
                    _controlSyncSyncTimer.Interval = TimeSpan.FromMilliseconds(33);
                    _controlSyncSyncTimer.Tick += (s, e) => SyncControlPositions();
                    _controlSyncSyncTimer.Start();
                }
            });
        }

        /// <summary>
        /// Re-asserts the controls window as topmost on every tick, then passes the watermark
        /// overlay, its logo and ticker borders, and the webcam window and frame to
        /// UpdatePositions. Any overlay that is absent is passed as null.
        /// </summary>
        private void SyncControlPositions()
        {
            if (_overlayControlsWindow == null) return;
            var hOwner = new System.Windows.Interop.WindowInteropHelper(_overlayControlsWindow).Handle;
            PeltaTix.Helpers.WindowHelper.SetWindowPos(hOwner, PeltaTix.Helpers.WindowHelper.HWND_TOPMOST, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
            _overlayControlsWindow.UpdatePositions(
                _watermarkOverlay,
                _watermarkOverlay?.LogoImageBorder,
                _watermarkOverlay,
                _watermarkOverlay?.TickerBorder,
                _webcamWindow,
                _webcamWindow?.FrameContainer
            );
        }

        /// <summary>
        /// Tears down the timer and the controls window only when logo, ticker and webcam are all
        /// off; while any of them is on, nothing changes. Both fields are set to null so
        /// StartControlOverlay can build them again later.
        /// </summary>
        private void UpdateControlOverlayState()
        {
            if (!IsLogoEnabled && !IsTickerEnabled && !IsWebcamEnabled)
            {
                _controlSyncSyncTimer?.Stop();
                _controlSyncSyncTimer = null;
                _overlayControlsWindow?.Close();
                _overlayControlsWindow = null;
            }
        }

        /// <summary>
        /// Closes the toolbar and clears the field so the next ShowToolbar builds a fresh window
        /// and wires its events again.
        /// </summary>
        private void CloseToolbar()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _toolbarWindow?.Close();
                _toolbarWindow = null;
            });
        }

        // ===== TICKER SETTINGS METHODS =====

        private void ExecutePickColor(string propertyName)
        {
            // Opens a color dialog for the color property named by propertyName, preselects its
            // current value and writes the choice back as #AARRGGBB. A name missing from both
            // switches leaves the dialog without a preset and the choice unused.
            if (string.IsNullOrEmpty(propertyName)) return;

            using var colorDialog = new System.Windows.Forms.ColorDialog();
            colorDialog.AllowFullOpen = true;
            colorDialog.AnyColor = true;

            // Pre-select match
            try
            {
                string currentHex = "";
                // The two switches must list the same names; a name present only here would preset
                // the dialog but never save the result.
                switch (propertyName)
                {
                    case "TickerBadgeColor": currentHex = TickerBadgeColor; break;
                    case "TickerBadgeTextColor": currentHex = TickerBadgeTextColor; break;
                    case "TickerBorderColor": currentHex = TickerBorderColor; break;

                    case "FootballColorA": currentHex = FootballColorA; break;
                    case "FootballColorB": currentHex = FootballColorB; break;
                    case "FootballBgColor": currentHex = FootballBgColor; break;
                    case "FootballTeamTextColor": currentHex = FootballTeamTextColor; break;

                    case "CricketAccentColor": currentHex = CricketAccentColor; break;
                    case "CricketBgColor": currentHex = CricketBgColor; break;
                    case "CricketTextColor": currentHex = CricketTextColor; break;

                    case "NewsHeaderColor": currentHex = NewsHeaderColor; break;
                    case "NewsSubColor": currentHex = NewsSubColor; break;
                    case "NewsHeadlineTextColor": currentHex = NewsHeadlineTextColor; break;

                    case "GamingAccentColor": currentHex = GamingAccentColor; break;
                    case "GamingBgColor": currentHex = GamingBgColor; break;
                    case "GamingTextColor": currentHex = GamingTextColor; break;

                    case "TalkShowAccentColor": currentHex = TalkShowAccentColor; break;
                    case "TalkShowBgColor": currentHex = TalkShowBgColor; break;
                    case "TalkShowTextColor": currentHex = TalkShowTextColor; break;

                    case "MarketPriceColor": currentHex = MarketPriceColor; break;
                    case "MarketBgColor": currentHex = MarketBgColor; break;
                    case "MarketTextColor": currentHex = MarketTextColor; break;

                    case "TemplateTextColor": currentHex = TemplateTextColor; break;
                    case "TemplateAccentColor": currentHex = TemplateAccentColor; break;
                    case "TemplateBorderColor": currentHex = TemplateBorderColor; break;
                }

                if (!string.IsNullOrEmpty(currentHex))
                {
                    // The WPF ColorConverter parses the stored hex or color name. An unparseable
                    // value throws and is swallowed, which leaves the dialog's default color.
                    var mediaColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(currentHex);
                    colorDialog.Color = System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
                }
            }
            catch { }

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Each channel is written as two uppercase hex digits, giving nine characters; for
                // example, A 255, R 255, G 128, B 0 gives #FFFF8000.
                string hex = $"#{colorDialog.Color.A:X2}{colorDialog.Color.R:X2}{colorDialog.Color.G:X2}{colorDialog.Color.B:X2}";
                switch (propertyName)
                {
                    case "TickerBadgeColor": TickerBadgeColor = hex; break;
                    case "TickerBadgeTextColor": TickerBadgeTextColor = hex; break;
                    case "TickerBorderColor": TickerBorderColor = hex; break;

                    case "FootballColorA": FootballColorA = hex; break;
                    case "FootballColorB": FootballColorB = hex; break;
                    case "FootballBgColor": FootballBgColor = hex; break;
                    case "FootballTeamTextColor": FootballTeamTextColor = hex; break;

                    case "CricketAccentColor": CricketAccentColor = hex; break;
                    case "CricketBgColor": CricketBgColor = hex; break;
                    case "CricketTextColor": CricketTextColor = hex; break;

                    case "NewsHeaderColor": NewsHeaderColor = hex; break;
                    case "NewsSubColor": NewsSubColor = hex; break;
                    case "NewsHeadlineTextColor": NewsHeadlineTextColor = hex; break;

                    case "GamingAccentColor": GamingAccentColor = hex; break;
                    case "GamingBgColor": GamingBgColor = hex; break;
                    case "GamingTextColor": GamingTextColor = hex; break;

                    case "TalkShowAccentColor": TalkShowAccentColor = hex; break;
                    case "TalkShowBgColor": TalkShowBgColor = hex; break;
                    case "TalkShowTextColor": TalkShowTextColor = hex; break;

                    case "MarketPriceColor": MarketPriceColor = hex; break;
                    case "MarketBgColor": MarketBgColor = hex; break;
                    case "MarketTextColor": MarketTextColor = hex; break;

                    case "TemplateTextColor": TemplateTextColor = hex; break;
                    case "TemplateAccentColor": TemplateAccentColor = hex; break;
                    case "TemplateBorderColor": TemplateBorderColor = hex; break;
                }
            }
        }


        /// <summary>
        /// Picks a color for one gradient stop. The parameter must be a GradientColorItem, and the
        /// new #AARRGGBB value is written onto that item. The watermark is then redrawn and
        /// settings saved immediately.
        /// </summary>
        private void PickGradientColor(object? parameter)
        {
            if (parameter is not GradientColorItem item) return;

            using var colorDialog = new System.Windows.Forms.ColorDialog();
            colorDialog.FullOpen = true;

            // Pre-select the current item color
            try
            {
                var mediaColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(item.Color);
                colorDialog.Color = System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
            }
            catch { }

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                item.Color = $"#{colorDialog.Color.A:X2}{colorDialog.Color.R:X2}{colorDialog.Color.G:X2}{colorDialog.Color.B:X2}";
                UpdateWatermarkOverlay();
                SaveSettings();
            }
        }
    }
}
