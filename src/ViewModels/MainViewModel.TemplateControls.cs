/*
 * Commands behind the template controls: step buttons for football, cricket and gaming scores each
 * change one value and then call UpdateActiveTemplates so the overlays show it, and nudge commands
 * move the template in steps of 0.02. Cricket values are held as text, so their commands parse,
 * adjust and reformat them. Background helpers send a heartbeat that may fall back to an update
 * check and show its result on the UI thread, and wait for audio pipe clients before starting
 * capture. A webcam handler stores each raw frame, applies the colour settings and hands a frozen
 * image to the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Services;
using PeltaTix.Views;
using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Generates TemplateShadowBlur with change notification; it starts at 15.
        /// </summary>
        [ObservableProperty]
        private int _templateShadowBlur = 15;

        /// <summary>
        /// Generates TemplateShadowDepth with change notification; it starts at 5.
        /// </summary>
        [ObservableProperty]
        private int _templateShadowDepth = 5;

        /// <summary>
        /// Changes to TemplateX also raise TemplatePositionX, so bindings to the position property
        /// refresh.
        /// </summary>
        partial void OnTemplateXChanged(double value) => OnPropertyChanged(nameof(TemplatePositionX));

        partial void OnTemplateYChanged(double value) => OnPropertyChanged(nameof(TemplatePositionY));
        /// <summary>
        /// A resize of the recording area runs ClampTemplatePosition again against the new width or
        /// height.
        /// </summary>
        partial void OnRecordingAreaWidthChanged(double value) => ClampTemplatePosition();
        partial void OnRecordingAreaHeightChanged(double value) => ClampTemplatePosition();

        [RelayCommand]
        private void IncrementFootballScoreA()
        {
            // There is no upper bound on the score.
            FootballScoreA++;
            UpdateActiveTemplates();
        }

        [RelayCommand]
        private void DecrementFootballScoreA()
        {
            // The guard keeps the score at zero or above; at zero nothing changes and the
            // templates are not refreshed.
            if (FootballScoreA > 0)
            {
                FootballScoreA--;
                UpdateActiveTemplates();
            }
        }

        [RelayCommand]
        private void IncrementFootballScoreB()
        {
            FootballScoreB++;
            UpdateActiveTemplates();
        }

        [RelayCommand]
        private void DecrementFootballScoreB()
        {
            if (FootballScoreB > 0)
            {
                FootballScoreB--;
                UpdateActiveTemplates();
            }
        }

        [RelayCommand]
        private void IncrementCricketRuns()
        {
            // Text that is not a number counts as zero, so "abc" becomes "1" and "12" becomes
            // "13".
            CricketRuns = (ParseScore(CricketRuns) + 1).ToString();
            UpdateActiveTemplates();
        }

        [RelayCommand]
        private void DecrementCricketRuns()
        {
            // At "0" or at non-numeric text nothing happens.
            if (ParseScore(CricketRuns) > 0)
            {
                CricketRuns = (ParseScore(CricketRuns) - 1).ToString();
                UpdateActiveTemplates();
            }
        }

        [RelayCommand]
        private void IncrementCricketWickets()
        {
            CricketWickets = (ParseScore(CricketWickets) + 1).ToString();
            UpdateActiveTemplates();
        }

        [RelayCommand]
        private void DecrementCricketWickets()
        {
            if (ParseScore(CricketWickets) > 0)
            {
                CricketWickets = (ParseScore(CricketWickets) - 1).ToString();
                UpdateActiveTemplates();
            }
        }

        [RelayCommand]
        private void IncrementCricketOvers()
        {
            // Overs are kept as text with one decimal, so repeated 0.1 steps leave no residue.
            CricketOvers = FormatOvers(ParseOvers(CricketOvers) + 0.1);
            UpdateActiveTemplates();
        }

        [RelayCommand]
        private void DecrementCricketOvers()
        {
            // "0.1" steps down to "0.0"; below 0.1 the command does nothing.
            if (ParseOvers(CricketOvers) >= 0.1)
            {
                CricketOvers = FormatOvers(ParseOvers(CricketOvers) - 0.1);
                UpdateActiveTemplates();
            }
        }

        // The cricket values are text (they are typed in and saved as text); anything that is
        // not a number counts as zero.
        private static int ParseScore(string value) => int.TryParse(value, out int n) ? n : 0;

        /// <summary>
        /// The invariant culture makes "2.5" parse with a dot whatever the system's decimal
        /// separator; text that cannot be parsed gives 0.
        /// </summary>
        private static double ParseOvers(string value) =>
            double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : 0;

        /// <summary>
        /// One decimal place rounds away double residue, so 0.1 + 0.2 is shown as "0.3". There is
        /// no rollover at six balls: "0.9" steps to "1.0".
        /// </summary>
        private static string FormatOvers(double value) => value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        [RelayCommand]
        private void IncrementGamingScoreA()
        {
            GamingScoreA++;
            UpdateActiveTemplates();
        }

        [RelayCommand]
        private void DecrementGamingScoreA()
        {
            if (GamingScoreA > 0)
            {
                GamingScoreA--;
                UpdateActiveTemplates();
            }
        }

        [RelayCommand]
        private void IncrementGamingScoreB()
        {
            GamingScoreB++;
            UpdateActiveTemplates();
        }

        [RelayCommand]
        private void DecrementGamingScoreB()
        {
            if (GamingScoreB > 0)
            {
                GamingScoreB--;
                UpdateActiveTemplates();
            }
        }

        /// <summary>
        /// The position runs from 0 to 1 in steps of 0.02 and is clamped at the edges, so 0.01
        /// moved up becomes 0.0; up lowers Y and down raises it.
        /// </summary>
        [RelayCommand]
        private void MoveTemplateUp() => TemplatePositionY = Math.Max(0.0, TemplatePositionY - 0.02);

        [RelayCommand]
        private void MoveTemplateDown() => TemplatePositionY = Math.Min(1.0, TemplatePositionY + 0.02);

        [RelayCommand]
        private void MoveTemplateLeft() => TemplatePositionX = Math.Max(0.0, TemplatePositionX - 0.02);

        [RelayCommand]
        private void MoveTemplateRight() => TemplatePositionX = Math.Min(1.0, TemplatePositionX + 0.02);


        /// <summary>
        /// Static, so the flag and its lock are shared by every MainViewModel instance.
        /// </summary>
        private static bool _driverLoaded = false;
        private static readonly object _driverLoadLock = new object();
        /// <summary>
        /// The first group captures the number, so "fps= 29.97" yields "29.97".
        /// </summary>
        private static readonly Regex _streamFpsRegex = new Regex(@"fps=\s*([\d\.]+)", RegexOptions.Compiled);
        /// <summary>
        /// Matches only when the value is followed by "kbits/s".
        /// </summary>
        private static readonly Regex _streamBitrateRegex = new Regex(@"bitrate=\s*([\d\.]+)kbits/s", RegexOptions.Compiled);
        private static readonly Regex _streamDropRegex = new Regex(@"drop=\s*(\d+)", RegexOptions.Compiled);
        private static readonly Regex _streamFrameRegex = new Regex(@"frame=\s*(\d+)", RegexOptions.Compiled);
        private static readonly Regex _streamSpeedRegex = new Regex(@"speed=\s*([\d\.]+)x", RegexOptions.Compiled);

        /// <summary>
        /// Static reference to an update window, shared across instances, with a lock object paired
        /// with it.
        /// </summary>
        private static UpdateWindow? _activeUpdateWindow = null;
        private static readonly object _updateWindowLock = new object();

        private async Task CheckHeartbeatAndUpdatesAsync()
        {
            try
            {
                // The heartbeat carries the hardware id, the pro flag and the license key, and its
                // response is handled before anything else.
                var heartbeatResponse = await OnlineLicenseService.SendHeartbeatAsync(HardwareIdHelper.GetHardwareId(), IsProVersion, LicenseKey);
                ProcessHeartbeatResponse(heartbeatResponse);
                // The separate update check runs only when the heartbeat returned null.
                if (heartbeatResponse is null)
                {
                    var upd = await UpdateService.CheckForUpdatesAsync();
                    if (upd != null && upd.HasUpdate)
                    {
                        // Invoke runs the bound property changes and the modal on the UI thread.
                        // Any exception in the heartbeat or the update check is caught and ends
                        // the method silently.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            HasUpdateAvailable = true;
                            UpdateLatestVersion = upd.LatestVersion;
                            UpdateDownloadUrl = upd.DownloadUrl;
                            UpdateReleaseNotes = upd.ReleaseNotes;

                            ShowUpdateModalOnce(upd);
                        });
                    }
                }
            }
            catch { }
        }

        private async Task WaitForDesktopAudioPipeAsync()
        {
            try
            {
                // Capture starts only after a client connects to the pipe, and the connected flag
                // is set before recording begins.
                if (_streamDesktopAudioPipe != null)
                {
                    await _streamDesktopAudioPipe.WaitForConnectionAsync();
                    _streamDesktopAudioPipeConnected = true;
                    _streamDesktopAudioCapture?.StartRecording();
                }
            }
            catch
            {
                // A failed desktop pipe stops desktop and mic streaming, while a failed mic pipe
                // stops only the mic.
                StopDesktopAudioStreaming();
                StopMicAudioStreaming();
            }
        }

        private async Task WaitForMicAudioPipeAsync()
        {
            try
            {
                if (_streamMicAudioPipe != null)
                {
                    await _streamMicAudioPipe.WaitForConnectionAsync();
                    _streamMicAudioPipeConnected = true;
                    _streamMicAudioCapture?.StartRecording();
                }
            }
            catch
            {
                StopMicAudioStreaming();
            }
        }

        void ProcessWebcamFrame(CameraSourceModel cam, Bitmap rawBmp)
        {
            // The method takes ownership of rawBmp and disposes it when done.
            using (rawBmp)
            {
                // The stored raw frame is swapped under the lock. It holds a clone because rawBmp
                // is disposed at the end of the method, and the previous frame is disposed first.
                lock (_rawFrameLock)
                {
                    _latestRawFrame?.Dispose();
                    _latestRawFrame = (Bitmap)rawBmp.Clone();
                }

                // A second clone takes the colour matrix and LUT, leaving the stored raw frame
                // unchanged.
                using var colorBmp = (Bitmap)rawBmp.Clone();
                WebcamColorHelper.ApplyColorMatrix(colorBmp, WebcamBrightness, WebcamContrast, WebcamSaturation, WebcamTemperature);
                WebcamColorHelper.ApplyLut(colorBmp, _webcamLut);

                // A frozen bitmap source can be passed from this thread to the UI thread.
                var frame = WebcamColorHelper.CreateFrozenBitmapSource(colorBmp);
                // BeginInvoke at Render priority queues the update without blocking the capture
                // thread.
                Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
                {
                    // The studio preview takes this frame when the camera is the primary one, when
                    // there is no primary, or when the primary is not a Mobile camera.
                    if (cam == PrimaryCamera || PrimaryCamera == null || PrimaryCamera.Type != CameraSourceType.Mobile)
                    {
                        StudioWebcamPreview = frame;
                        _webcamWindow?.SetLiveFrame(frame);
                    }

                    // Every camera gets its own LiveFrame, whichever one feeds the preview.
                    cam.LiveFrame = frame;
                }));
            }
        }
    }
}
