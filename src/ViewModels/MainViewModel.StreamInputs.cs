/*
 * Drives the studio's tab switching, library filtering, device discovery and the audio feeds for
 * live streaming. The tab visibility setters form a mutually exclusive group: turning one on turns
 * the rest off, and the webcam tab also starts the mobile bridge and may enable the primary system
 * camera. Camera and microphone names come from DirectShow, narrowed to those an ffmpeg dshow
 * listing also reports, and the preferred device is chosen from that list. Desktop loopback and
 * microphone audio are each captured with WASAPI and written into a newly named outbound pipe. The
 * prepare methods return the ffmpeg input arguments for that pipe, and capture starts only once
 * ffmpeg connects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Data;
using AForge.Video.DirectShow;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PeltaTix.Helpers;
using PeltaTix.Models;
using Whisper.net;
using System.Windows.Interop;
using System.Drawing.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PeltaTix.ViewModels;
public partial class MainViewModel : ObservableObject, IDisposable
{
public bool HasUpdateAvailable { get => _hasUpdateAvailable; set => SetProperty(ref _hasUpdateAvailable, value); }
public string? UpdateLatestVersion { get => _updateLatestVersion; set => SetProperty(ref _updateLatestVersion, value); }
public string? UpdateDownloadUrl { get => _updateDownloadUrl; set => SetProperty(ref _updateDownloadUrl, value); }
public string? UpdateReleaseNotes { get => _updateReleaseNotes; set => SetProperty(ref _updateReleaseNotes, value); }
public ICommand DismissAnnouncementCommand { get; }
public ICommand OpenUpdateDialogCommand { get; }

/// <summary>
/// Debounces saving. The timer is created on the first call, and every call restarts its 500 ms
/// interval, so SaveSettings runs once, 500 ms after the last call in a burst. For example, three
/// calls 100 ms apart give one save about 500 ms after the third. The Tick handler stops the timer
/// so it does not fire again.
/// </summary>
public void RequestSaveSettings()
{
if (_saveDebounceTimer == null)
{
_saveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
_saveDebounceTimer.Tick += (s, e) => { _saveDebounceTimer.Stop(); SaveSettings(); };
}
_saveDebounceTimer.Stop();
_saveDebounceTimer.Start();
}
public string DurationText { get => _durationText; set => SetProperty(ref _durationText, value); }
/// <summary>
/// The button text and icon depend on this flag, so change notifications for them are raised on
/// every set, and the state is pushed to the toolbar window if one is open.
/// </summary>
public bool IsPaused
{
get => _isPaused;
set
{
SetProperty(ref _isPaused, value);
OnPropertyChanged(nameof(PauseResumeButtonText));
OnPropertyChanged(nameof(PauseResumeButtonIcon));
_toolbarWindow?.SetPaused(value);
}
}

public bool IsSidebarVisible { get => _isSidebarVisible; set => SetProperty(ref _isSidebarVisible, value); }
public ICommand ToggleSidebarCommand { get; }

/// <summary>
/// The others are cleared only when this value actually changes to true. Setting false clears
/// nothing, so no tab may be visible. Clearing a sibling passes false, so its own setter does not
/// clear the others again.
/// </summary>
public bool IsDashboardVisible
{
get => _isDashboardVisible;
set
{
if (SetProperty(ref _isDashboardVisible, value) && value)
{
IsLibraryVisible = false;
IsWebcamVisible = false;
IsSettingsVisible = false;
IsStreamVisible = false;
IsScreenshotVisible = false;
IsAboutVisible = false;
IsHelpVisible = false;
IsBuyProVisible = false;
IsVideoEditorVisible = false;
}
}
}
/// <summary>
/// Besides clearing the other tabs, opening this tab starts the mobile bridge, shows the Wi-Fi
/// scanner and lazily fills the device lists. Closing it may turn off the PC camera.
/// </summary>
public bool IsWebcamVisible
{
get => _isWebcamVisible;
set
{
if (SetProperty(ref _isWebcamVisible, value) && value)
{
IsDashboardVisible = false;
IsLibraryVisible = false;
IsSettingsVisible = false;
IsStreamVisible = false;
IsScreenshotVisible = false;
IsAboutVisible = false;
IsHelpVisible = false;
IsBuyProVisible = false;
IsVideoEditorVisible = false;

                    // Start mobile bridge server
                    StartMobileBridgeServer();

                    // Trigger Wi-Fi scan automatically
                    IsWifiScannerVisible = true;
                    // The Wi-Fi scan runs only while no pairing QR image exists yet, so reopening
                    // the tab keeps the existing code.
                    if (WifiPairingQrImage == null)
                    {
                        RefreshWifiNetworksAsync();
                    }

                    if (AvailableCameras.Count == 0)
                    {
                        RefreshCameras();
                    }
                    if (AvailableMicrophones.Count == 0)
                    {
                        RefreshMicrophones();
                    }
                    // The primary system camera is switched on here only when no separate webcam
                    // window is open.
                    if (_webcamWindow == null && PrimaryCamera != null && PrimaryCamera.Type == CameraSourceType.System)
                    {
                        PrimaryCamera.IsStreamEnabled = true;
                    }
                    OnPropertyChanged(nameof(MobileServerUrl));
                    OnPropertyChanged(nameof(StudioWebcamPreview));
                    // Returning here skips the close branch below, which must only run when the
                    // value is false.
                    return;
                }

                // Disable PC camera upon tab close
                if (!value && _webcamWindow == null && !IsRecording && !IsStreaming && PrimaryCamera != null && PrimaryCamera.Type == CameraSourceType.System)
                {
                    // The camera stays on if a webcam window, a recording or a stream still uses
                    // it.
                    PrimaryCamera.IsStreamEnabled = false;
                }
            }
        }

public bool IsLibraryVisible
{
get => _isLibraryVisible;
set
{
if (SetProperty(ref _isLibraryVisible, value) && value)
{
IsDashboardVisible = false;
IsWebcamVisible = false;
IsSettingsVisible = false;
IsStreamVisible = false;
IsScreenshotVisible = false;
IsAboutVisible = false;
IsHelpVisible = false;
IsBuyProVisible = false;
IsVideoEditorVisible = false;
// The library is reloaded every time the tab is opened, not only the first time.
RefreshLibrary();
}
}
}
public bool IsSettingsVisible
{
get => _isSettingsVisible;
set
{
if (SetProperty(ref _isSettingsVisible, value) && value)
{
IsDashboardVisible = false;
IsLibraryVisible = false;
IsWebcamVisible = false;
IsStreamVisible = false;
IsScreenshotVisible = false;
IsAboutVisible = false;
IsHelpVisible = false;
IsBuyProVisible = false;
IsVideoEditorVisible = false;
}
}
}
public bool IsStreamVisible
{
get => _isStreamVisible;
set
{
if (SetProperty(ref _isStreamVisible, value) && value)
{
IsDashboardVisible = false;
IsSettingsVisible = false;
IsLibraryVisible = false;
IsWebcamVisible = false;
IsScreenshotVisible = false;
IsAboutVisible = false;
IsHelpVisible = false;
IsBuyProVisible = false;
IsVideoEditorVisible = false;
}
}
}
public bool IsScreenshotVisible
{
get => _isScreenshotVisible;
set
{
if (SetProperty(ref _isScreenshotVisible, value) && value)
{
IsDashboardVisible = false;
IsSettingsVisible = false;
IsLibraryVisible = false;
IsStreamVisible = false;
IsWebcamVisible = false;
IsAboutVisible = false;
IsHelpVisible = false;
IsBuyProVisible = false;
IsVideoEditorVisible = false;
}
}
}
public bool IsAboutVisible
{
get => _isAboutVisible;
set
{
if (SetProperty(ref _isAboutVisible, value) && value)
{
IsDashboardVisible = false;
IsSettingsVisible = false;
IsLibraryVisible = false;
IsStreamVisible = false;
IsScreenshotVisible = false;
IsWebcamVisible = false;
IsHelpVisible = false;
IsBuyProVisible = false;
IsVideoEditorVisible = false;
}
}
}
public bool IsHelpVisible
{
get => _isHelpVisible;
set
{
if (SetProperty(ref _isHelpVisible, value) && value)
{
IsDashboardVisible = false;
IsSettingsVisible = false;
IsLibraryVisible = false;
IsStreamVisible = false;
IsScreenshotVisible = false;
IsAboutVisible = false;
IsWebcamVisible = false;
IsBuyProVisible = false;
IsVideoEditorVisible = false;
}
}
}
public bool IsBuyProVisible
{
get => _isBuyProVisible;
set
{
if (SetProperty(ref _isBuyProVisible, value) && value)
{
IsDashboardVisible = false;
IsSettingsVisible = false;
IsLibraryVisible = false;
IsStreamVisible = false;
IsScreenshotVisible = false;
IsAboutVisible = false;
IsHelpVisible = false;
IsWebcamVisible = false;
IsVideoEditorVisible = false;
}
}
}

public ObservableCollection<RecordedFile> Recordings { get => _recordings; set => SetProperty(ref _recordings, value); }

public string? LibrarySearchQuery
{
get => _librarySearchQuery;
set { if (SetProperty(ref _librarySearchQuery, value)) ApplyLibraryFilter(); }
}

public string? LibraryFilterType
{
get => _libraryFilterType;
set { if (SetProperty(ref _libraryFilterType, value)) ApplyLibraryFilter(); }
}

/// <summary>
/// Puts a predicate on the default collection view of Recordings and refreshes it. The predicate
/// reads the fields at evaluation time, so Refresh alone applies new values. "Videos" keeps only
/// videos, "Screenshots" keeps only non-videos, and any other type keeps all. A blank query passes
/// everything; otherwise FileName must contain it, ignoring case. For example, "Videos" with query
/// "demo" keeps a video named Demo_01.mp4. The default view belongs to a collection, so a replaced
/// Recordings collection needs this call again. Exceptions are swallowed.
/// </summary>
public void ApplyLibraryFilter()
{
try
{
var view = System.Windows.Data.CollectionViewSource.GetDefaultView(Recordings);
if (view != null)
{
view.Filter = item =>
{
if (item is not RecordedFile file) return false;

if (string.Equals(_libraryFilterType, "Videos", StringComparison.OrdinalIgnoreCase) && !file.IsVideo)
return false;
if (string.Equals(_libraryFilterType, "Screenshots", StringComparison.OrdinalIgnoreCase) && file.IsVideo)
return false;

return string.IsNullOrWhiteSpace(_librarySearchQuery) ||
(file.FileName != null && file.FileName.Contains(_librarySearchQuery, StringComparison.OrdinalIgnoreCase));
};
view.Refresh();
}
}
catch { }
}

public ObservableCollection<WindowHelper.WindowInfo> AvailableWindows { get => _availableWindows; set => SetProperty(ref _availableWindows, value); }
public WindowHelper.WindowInfo SelectedWindow { get => _selectedWindow; set => SetProperty(ref _selectedWindow, value); }
public ObservableCollection<string> AvailableCameras { get => _availableCameras; set => SetProperty(ref _availableCameras, value); }
public bool HasOnlineCameras => MultiCameraSources.Any(c => c.IsOnline);

/// <summary>
/// Runs ffmpeg's dshow device listing and sorts the quoted names into video and audio sets,
/// ignoring case. If ffmpeg is missing, fails to start or throws, both sets come back empty.
/// </summary>
private static (HashSet<string> VideoDevices, HashSet<string> AudioDevices) GetFfmpegDshowDevices()
{
var video = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
var audio = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

try
{
var ffmpeg = FFmpegHelper.GetFFmpegPath();
if (string.IsNullOrWhiteSpace(ffmpeg))
return (video, audio);

using var proc = Process.Start(new ProcessStartInfo
{
FileName = ffmpeg,
Arguments = "-hide_banner -list_devices true -f dshow -i dummy",
UseShellExecute = false,
CreateNoWindow = true,
RedirectStandardError = true,
RedirectStandardOutput = true
});

if (proc == null)
return (video, audio);

// ffmpeg prints the device list on standard error. The output is read to the end before waiting,
// and the wait is capped at three seconds.
var output = proc.StandardError.ReadToEnd();
proc.WaitForExit(3000);

foreach (var line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
{
var start = line.IndexOf('"');
// The name is the text between the first and last quote on the line, so a line like "USB Cam"
// (video) gives USB Cam. A quoted line that has neither the video nor the audio marker is ignored.
var end = line.LastIndexOf('"');
if (start < 0 || end <= start)
continue;

var name = line.Substring(start + 1, end - start - 1);
if (line.Contains("(video)", StringComparison.OrdinalIgnoreCase))
video.Add(name);
else if (line.Contains("(audio)", StringComparison.OrdinalIgnoreCase))
audio.Add(name);
}
}
catch { }

return (video, audio);
}

/// <summary>
/// Lists DirectShow video inputs that ffmpeg also reports. An empty ffmpeg set turns the filter
/// off, so all DirectShow devices are returned when ffmpeg lists nothing. Each call starts an
/// ffmpeg process.
/// </summary>
private static List<string> GetVideoDeviceNames()
{
var names = new List<string>();
var ffmpegDevices = GetFfmpegDshowDevices().VideoDevices;
try
{
foreach (FilterInfo device in new FilterInfoCollection(FilterCategory.VideoInputDevice))
{
if (ffmpegDevices.Count == 0 || ffmpegDevices.Contains(device.Name))
names.Add(device.Name);
}
}
catch { }

return names;
}

/// <summary>
/// Works like the video list but uses audio inputs and the ffmpeg audio set.
/// </summary>
private static List<string> GetAudioInputDeviceNames()
{
var names = new List<string>();
var ffmpegDevices = GetFfmpegDshowDevices().AudioDevices;
try
{
foreach (FilterInfo device in new FilterInfoCollection(FilterCategory.AudioInputDevice))
{
if (ffmpegDevices.Count == 0 || ffmpegDevices.Contains(device.Name))
names.Add(device.Name);
}
}
catch { }

return names;
}

/// <summary>
/// Returns false for a null or blank name. Otherwise the match is exact but ignores case.
/// </summary>
private static bool ContainsDeviceName(IEnumerable<string> deviceNames, string? deviceName)
{
if (string.IsNullOrWhiteSpace(deviceName))
return false;

return deviceNames.Any(name => string.Equals(name, deviceName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Picks a camera in this order: the saved selection, then a name containing the studio camera
/// marker, then the first device. It returns null for an empty list. The saved selection is
/// returned with the device's own casing, e.g. "usb cam" against ["Integrated", "USB Cam"] gives
/// "USB Cam".
/// </summary>
private string? ResolvePreferredCameraName(IEnumerable<string>? availableCameraNames = null)
{
var names = availableCameraNames != null ? availableCameraNames.ToList() : GetVideoDeviceNames();
if (names.Count == 0)
return null;

if (ContainsDeviceName(names, SelectedCamera))
return names.First(name => string.Equals(name, SelectedCamera, StringComparison.OrdinalIgnoreCase));

return names.FirstOrDefault(name => name.Contains("PX Studio Camera", StringComparison.OrdinalIgnoreCase)) ?? names[0];
}

/// <summary>
/// Follows the same order as the camera choice, using the selected microphone and the studio
/// microphone marker.
/// </summary>
private string? ResolvePreferredMicrophoneName(IEnumerable<string>? availableMicrophones = null)
{
var names = availableMicrophones != null ? availableMicrophones.ToList() : GetAudioInputDeviceNames();
if (names.Count == 0)
return null;

if (ContainsDeviceName(names, SelectedMicrophone))
return names.First(name => string.Equals(name, SelectedMicrophone, StringComparison.OrdinalIgnoreCase));

return names.FirstOrDefault(name => name.Contains("PX Studio Microphone", StringComparison.OrdinalIgnoreCase)) ?? names[0];
}

/// <summary>
/// True only if a default multimedia playback endpoint can be obtained. Any exception counts as
/// none.
/// </summary>
private static bool HasDefaultDesktopAudioEndpoint()
{
try
{
using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
using var endpoint = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
return endpoint != null;
}
catch
{
return false;
}
}

/// <summary>
/// A mobile camera must be online or have a connected phone, and it also needs a stream URL or a
/// running bridge server. Any other camera must appear by name in the current video device list.
/// </summary>
private bool IsUsableStreamingCamera(CameraSourceModel? camera, IEnumerable<string>? availableCameraNames = null)
{
if (camera == null)
return false;

if (camera.Type == CameraSourceType.Mobile)
{
if (!camera.IsOnline && !HasConnectedPhone)
return false;

return !string.IsNullOrWhiteSpace(camera.StreamUrl) || (_mobileBridgeServer?.IsRunning ?? false);
}

var names = availableCameraNames != null ? availableCameraNames.ToList() : GetVideoDeviceNames();
return ContainsDeviceName(names, camera.Name);
}

/// <summary>
/// Appends one scale step and one overlay step per camera to the filtergraph, chaining each overlay
/// onto the previous label, and returns the last label. With zero cameras, the background label
/// comes back unchanged. A single camera is scaled to 360 wide, while several are scaled to 320,
/// with an even height that keeps the aspect ratio. x is measured from the right edge. From three
/// cameras on, positions follow a two-column grid that moves down 190 pixels per group of four. For
/// example, camera 3 gets overlay=x=W-w-360:y=210.
/// </summary>
private static string BuildCameraOverlayLayout(StringBuilder filters, string backgroundLabel, int firstCameraInputIndex, int cameraCount)
{
if (cameraCount <= 0)
return backgroundLabel;

var currentBg = backgroundLabel;
var permX = new[] { 20.0 };
var permY = new[] { 20.0 };
var twoX = new[] { 20.0, 20.0 };
var twoY = new[] { 20.0, 210.0 };
var gridX = new[] { 20.0, 360.0, 20.0, 360.0 };
var gridY = new[] { 20.0, 20.0, 210.0, 210.0 };

for (int idx = 0; idx < cameraCount; idx++)
{
var inputIdx = firstCameraInputIndex + idx;
var fgLabel = $"fg{idx}";
var ovlLabel = $"ovl{idx}";
var scale = cameraCount == 1 ? "scale=360:-2" : "scale=320:-2";
filters.Append($"[{inputIdx}:v]{scale}[{fgLabel}];");

double xPos;
double yPos;
if (cameraCount == 1)
{
xPos = permX[0];
yPos = permY[0];
}
else if (cameraCount == 2)
{
xPos = twoX[idx];
yPos = twoY[idx];
}
else
{
var gridIdx = idx % 4;
xPos = gridX[gridIdx];
yPos = gridY[gridIdx] + (idx / 4) * 190;
}

filters.Append($"[{currentBg}][{fgLabel}]overlay=x=W-w-{xPos}:y={yPos}[{ovlLabel}];");
currentBg = ovlLabel;
}

return currentBg;
}

/// <summary>
/// Yielding first makes the rest run as a continuation after the caller resumes. Any earlier
/// desktop pipe and capture are torn down, because they share the same fields. An empty argument
/// with zeros means there is no playback endpoint or setup failed.
/// </summary>
private async Task<(string audioInputArg, int channels, int sampleRate, int bitsPerSample)> PrepareDesktopAudioPipeAsync()
{
await Task.Yield();
StopDesktopAudioStreaming();

// Check if a default playback endpoint exists
if (!HasDefaultDesktopAudioEndpoint())
{
    return (string.Empty, 0, 0, 0);
}

try
{
    _streamDesktopAudioCapture = new WasapiLoopbackCapture();
    var waveFormat = _streamDesktopAudioCapture.WaveFormat;

    // A GUID makes each pipe name unique, so a pipe from an earlier session cannot collide with
    // this one.
    _streamDesktopAudioPipeName = $"px_stream_desktop_audio_{Guid.NewGuid():N}";
    _streamDesktopAudioPipeConnected = false;

    _streamDesktopAudioPipe = new NamedPipeServerStream(
        _streamDesktopAudioPipeName,
        PipeDirection.Out,
        1,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous);

    _streamDesktopAudioCapture.DataAvailable += StreamDesktopAudioCapture_DataAvailable;
    _streamDesktopAudioCapture.RecordingStopped += StreamDesktopAudioCapture_RecordingStopped;

    // Waits for ffmpeg to open the pipe on a background task and only then starts recording, so no
    // audio is captured before a reader exists.
    _ = Task.Run(async () =>
    {
        try
        {
            if (_streamDesktopAudioPipe != null)
            {
                await _streamDesktopAudioPipe.WaitForConnectionAsync();
                _streamDesktopAudioPipeConnected = true;
                _streamDesktopAudioCapture?.StartRecording();
            }
        }
        catch
        {
        }
    });

    var audioPipePath = @"\\.\pipe\" + _streamDesktopAudioPipeName;
    // Float capture is passed on as raw f32le and anything else as s16le, with bits per sample
    // falling back to 32 or 16. A 48000 Hz stereo float format gives "-f f32le -ar 48000 -ac 2 -i"
    // followed by the quoted pipe path.
    var codecName = waveFormat.Encoding == WaveFormatEncoding.IeeeFloat ? "f32le" : "s16le";
    var bitsPerSample = waveFormat.BitsPerSample > 0 ? waveFormat.BitsPerSample : (codecName == "f32le" ? 32 : 16);
    return ($"-f {codecName} -ar {waveFormat.SampleRate} -ac {waveFormat.Channels} -i \"{audioPipePath}\"", waveFormat.Channels, waveFormat.SampleRate, bitsPerSample);
}
catch
{
    StopDesktopAudioStreaming();
    return (string.Empty, 0, 0, 0);
}
}

/// <summary>
/// Applies the volume gain to the buffer in place, tracks the peak level and writes the bytes to
/// the pipe. Data is dropped unless the pipe is connected and streaming is active and not stopping.
/// </summary>
private void StreamDesktopAudioCapture_DataAvailable(object? sender, WaveInEventArgs e)
{
try
{
if (!_streamDesktopAudioPipeConnected || _streamDesktopAudioPipe == null || !_streamDesktopAudioPipe.IsConnected || _isStoppingStream || !IsStreaming)
return;

// The volume percent becomes a gain from 0 to 2: 150 gives 1.5, 300 is clamped to 2.0, and mute
// gives 0.
float desktopVolume = IsStreamDesktopAudioMuted ? 0f : (float)Math.Clamp(StreamDesktopAudioVolume / 100.0, 0.0, 2.0);
float currentPeak = 0f;

        if (_streamDesktopAudioCapture is NAudio.CoreAudioApi.WasapiCapture wc && wc.WaveFormat.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat)
        {
            // Float samples are 4 bytes each and are scaled without clamping. A trailing partial
            // sample is left untouched.
            for (int i = 0; i <= e.BytesRecorded - 4; i += 4)
            {
                float sampleF = BitConverter.ToSingle(e.Buffer, i) * desktopVolume;
                var vb = BitConverter.GetBytes(sampleF);
                e.Buffer[i] = vb[0];
                e.Buffer[i + 1] = vb[1];
                e.Buffer[i + 2] = vb[2];
                e.Buffer[i + 3] = vb[3];
                float absVal = Math.Abs(sampleF);
                if (absVal > currentPeak) currentPeak = absVal;
            }
        }
        else
        {
            // The non-float path reads 16-bit little-endian samples and clamps after scaling. For
            // example, 20000 at gain 2 gives 40000, which becomes 32767. The peak is normalized by
            // 32768.
            for (int i = 0; i <= e.BytesRecorded - 2; i += 2)
            {
                short sample = (short)(e.Buffer[i + 1] << 8 | e.Buffer[i]);
                sample = (short)Math.Clamp((int)(sample * desktopVolume), short.MinValue, short.MaxValue);
                e.Buffer[i] = (byte)(sample & 0xFF);
                e.Buffer[i + 1] = (byte)((sample >> 8) & 0xFF);
                float absVal = Math.Abs((int)sample) / 32768f;
                if (absVal > currentPeak) currentPeak = absVal;
            }
        }

        _streamDesktopAudioPipe.Write(e.Buffer, 0, e.BytesRecorded);
        _streamDesktopAudioPipe.Flush();

        double peakVal = Math.Min(1.0, currentPeak);
        if (IsStreaming && !_isStoppingStream)
        {
            // The peak is set on the UI thread and checked again there, because the stream may
            // have stopped before the posted call runs.
            Application.Current?.Dispatcher?.BeginInvoke(() =>
            {
                if (IsStreaming && !_isStoppingStream)
                {
                    StreamDesktopAudioPeak = peakVal;
                }
            });
        }
    }
    catch
    {
        // A failed write marks the pipe disconnected, so later callbacks stop writing.
        _streamDesktopAudioPipeConnected = false;
    }
}

/// <summary>
/// When capture stops, the connected flag is cleared so that no further writes are attempted.
/// </summary>
private void StreamDesktopAudioCapture_RecordingStopped(object? sender, StoppedEventArgs e)
{
    _streamDesktopAudioPipeConnected = false;
}

/// <summary>
/// Clearing the flag first makes callbacks already running skip the pipe. Calling this again is
/// harmless, since cleared fields are skipped.
/// </summary>
private void StopDesktopAudioStreaming()
{
    _streamDesktopAudioPipeConnected = false;
    _streamDesktopAudioPipeName = null;

    try
    {
        if (_streamDesktopAudioPipe != null)
        {
            try { _streamDesktopAudioPipe.Dispose(); } catch { }
            _streamDesktopAudioPipe = null;
        }
    }
    catch { }

    try
    {
        if (_streamDesktopAudioCapture != null)
        {
            var cap = _streamDesktopAudioCapture;
            // The field is cleared before the capture stops, so the connection task's
            // StartRecording call finds null. Disposal runs on a pool thread so that this method
            // does not wait for it.
            _streamDesktopAudioCapture = null;
            cap.DataAvailable -= StreamDesktopAudioCapture_DataAvailable;
            cap.RecordingStopped -= StreamDesktopAudioCapture_RecordingStopped;
            
            try { cap.StopRecording(); } catch { }
            
            _ = Task.Run(() =>
            {
                try { cap.Dispose(); } catch { }
            });
        }
    }
    catch { }
}

/// <summary>
/// Mirrors the desktop pipe setup, but for a capture endpoint. It takes the first active endpoint
/// whose friendly name contains the selection, or is contained in it. Otherwise it falls back to
/// the default communications endpoint, then the multimedia one.
/// </summary>
private async Task<(string audioInputArg, int channels, int sampleRate, int bitsPerSample)> PrepareMicAudioPipeAsync()
{
await Task.Yield();
StopMicAudioStreaming();

try
{
using var enumerator = new MMDeviceEnumerator();
MMDevice? device = null;

if (!string.IsNullOrEmpty(SelectedMicrophone))
{
try
{
device = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
.FirstOrDefault(d => d.FriendlyName.Contains(SelectedMicrophone, StringComparison.OrdinalIgnoreCase) ||
SelectedMicrophone.Contains(d.FriendlyName, StringComparison.OrdinalIgnoreCase));
}
catch { }
}

if (device == null)
{
try
{
device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications) ??
enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Multimedia);
}
catch { }
}

// With no device, nothing is created and the empty result is returned.
if (device == null)
{
return (string.Empty, 0, 0, 0);
}

_streamMicAudioCapture = new NAudio.CoreAudioApi.WasapiCapture(device);
var waveFormat = _streamMicAudioCapture.WaveFormat;

_streamMicAudioPipeName = $"px_stream_mic_audio_{Guid.NewGuid():N}";
_streamMicAudioPipeConnected = false;

_streamMicAudioPipe = new NamedPipeServerStream(
_streamMicAudioPipeName,
PipeDirection.Out,
1,
PipeTransmissionMode.Byte,
PipeOptions.Asynchronous);

_streamMicAudioCapture.DataAvailable += StreamMicAudioCapture_DataAvailable;
_streamMicAudioCapture.RecordingStopped += StreamMicAudioCapture_RecordingStopped;

_ = Task.Run(async () =>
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
}
});

var audioPipePath = @"\\.\pipe\" + _streamMicAudioPipeName;
var codecName = waveFormat.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat ? "f32le" : "s16le";
var bitsPerSample = waveFormat.BitsPerSample > 0 ? waveFormat.BitsPerSample : (codecName == "f32le" ? 32 : 16);
return ($"-f {codecName} -ar {waveFormat.SampleRate} -ac {waveFormat.Channels} -i \"{audioPipePath}\"", waveFormat.Channels, waveFormat.SampleRate, bitsPerSample);
}
catch
{
// A failure in setup releases whatever part of the capture and pipe was already created.
StopMicAudioStreaming();
return (string.Empty, 0, 0, 0);
}
}
}
