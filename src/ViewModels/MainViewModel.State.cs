using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Services;
using PeltaTix.Views;
using PeltaTix.Views.Annotations;
using Rect = System.Windows.Rect;

namespace PeltaTix.ViewModels
{
    /// <summary>
    /// The view model's state: the backing fields of the hand-written properties, the capture
    /// mode flags, and the timers, windows, processes and pipes it keeps between calls.
    /// </summary>
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        // Pages
        private bool _isWebcamVisible;
        private bool _isLibraryVisible;
        private bool _isSettingsVisible;
        private bool _isStreamVisible;
        private bool _isScreenshotVisible;
        private bool _isAboutVisible;
        private bool _isHelpVisible;
        private bool _isBuyProVisible;
        private bool _isVideoEditorVisible;
        private bool _hasUpdateAvailable;
        private bool _hasAnnouncement;
        private bool _isAnnouncementDismissedThisSession;

        // Recording
        [ObservableProperty]
        private bool _isRecording;
        private bool _isPaused;
        private bool _isStartingRecording;
        private DateTime _recordingStartTime;
        private DateTime? _pauseStartTime;
        private TimeSpan _totalPausedDuration;
        private WindowState _previousWindowState = WindowState.Normal;
        private RecordingService _recordingService;
        private RecordingConfig? _activeRecordingConfig;
        private DispatcherTimer? _timer;
        private WindowHelper.WindowInfo _selectedWindow;
        private bool _isNoiseReductionEnabled;
        private string? _selectedMicrophone;

        /// <summary>
        /// The capture area: one of these flags is set, full screen by default.
        /// </summary>
        [ObservableProperty]
        private bool _isFullScreenNoTaskbar;
        [ObservableProperty]
        private bool _isRegionMode;
        [ObservableProperty]
        private bool _isWindowMode;
        [ObservableProperty]
        private bool _isFixedSizeMode;
        /// <summary>
        /// The mode the capture windows last applied (ApplyCaptureModeAsync).
        /// </summary>
        [ObservableProperty]
        private RecordingMode? _captureMode = RecordingMode.FullScreen;
        /// <summary>
        /// The region under the border window, in its own units, as the user moves it.
        /// </summary>
        [ObservableProperty]
        private int _selectedRegionX;
        [ObservableProperty]
        private int _selectedRegionY;
        [ObservableProperty]
        private int _selectedRegionWidth;
        [ObservableProperty]
        private int _selectedRegionHeight;

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        public string RecordingOutputPath
        {
            get => _recordingOutputPath;
            set { if (SetProperty(ref _recordingOutputPath, value)) SetupLibraryWatcher(); }
        }

        public bool IsFullScreenMode
        {
            get => _isFullScreenMode;
            set => SetProperty(ref _isFullScreenMode, value);
        }

        public int FixedSizeWidth
        {
            get => _fixedSizeWidth;
            set => SetProperty(ref _fixedSizeWidth, value);
        }

        public int FixedSizeHeight
        {
            get => _fixedSizeHeight;
            set => SetProperty(ref _fixedSizeHeight, value);
        }

        /// <summary>
        /// A region chosen earlier, reused by region mode; Rect.Empty when none.
        /// </summary>
        public Rect CustomSelectedRect
        {
            get => _customSelectedRect;
            set => SetProperty(ref _customSelectedRect, value);
        }

        // Capture windows
        private RecordingToolbar? _toolbarWindow;
        private RegionHighlightOverlay? _regionHighlightOverlay;
        private RegionBorderWindow? _regionBorderWindow;
        private WindowHighlightWindow? _windowHighlightWindow;
        private AnnotationWindow? _drawingWindow;
        private MouseHookHelper? _mouseHook;
        private GlobalHotkeyHelper? _hotkeyHelper;
        private bool _captureToolbar;
        private bool _captureDrawingTools;
        private bool _startMinimized;
        private MouseClickStyle _mouseClickStyle;
        private bool _isRecordlyAutoZoomEnabled;
        private AutoZoomEffect _selectedAutoZoomEffect;

        // Screenshots
        private int _screenshotDelaySeconds;
        private string? _lastCapturedScreenshotPath;
        private BitmapImage? _lastCapturedScreenshotThumbnail;
        private string? _lastCapturedScreenshotName;
        private DateTime? _lastCapturedScreenshotTime;

        // Hotkeys (no modifier unless set)
        private ModifierKeys _startStopModifiers;
        private ModifierKeys _pauseResumeModifiers;
        private ModifierKeys _screenshotModifiers;
        private ModifierKeys _canvasPenModifiers;
        private ModifierKeys _canvasHighlighterModifiers;
        private ModifierKeys _canvasRectModifiers;
        private ModifierKeys _canvasCircleModifiers;
        private ModifierKeys _canvasArrowModifiers;
        private ModifierKeys _canvasLineModifiers;
        private ModifierKeys _canvasTextModifiers;
        private ModifierKeys _canvasEraserModifiers;
        private ModifierKeys _canvasCursorModifiers;
        private ModifierKeys _canvasColorModifiers;
        private ModifierKeys _canvasClearModifiers;

        // Overlays: logo, ticker, templates
        private WatermarkOverlay? _watermarkOverlay;
        private OverlayControlsWindow? _overlayControlsWindow;
        private DispatcherTimer? _overlayRefreshTimer;
        private EventHandler? _overlayRefreshHandler;
        private DispatcherTimer? _controlSyncSyncTimer;
        private bool _isUpdatingOverlay;
        private bool _isLogoEnabled;
        private LogoPosition _logoPosition;
        private LogoAnimation _logoAnimation;
        private bool _isTickerEnabled = true;
        private TickerAnimation _tickerAnimation;
        private TickerDirection _tickerDirection;
        private double _tickerY = 0.95;
        private double _tickerBorderThickness;
        private double _tickerBadgeVerticalOffset;
        private double _tickerMainVerticalOffset;
        private double _tickerBadgeWidth;
        private double _tickerBadgeHeight;
        [ObservableProperty]
        private int _footballScoreA;
        [ObservableProperty]
        private int _footballScoreB;
        [ObservableProperty]
        private int _gamingScoreA;
        [ObservableProperty]
        private int _gamingScoreB;

        // Webcam and phone
        private WebcamWindow? _webcamWindow;
        private WifiPairingWindow? _wifiPairingWindow;
        private PxStudioServer? _mobileBridgeServer;
        private Bitmap? _latestRawFrame;
        private bool _isWebcamEnabled;
        private string? _selectedCamera;
        private CameraSourceModel? _primaryCamera;
        private WebcamFrameType _selectedFrameType;
        private string? _customFramePath;
        private double _webcamTemperature;
        private WebcamLutPreset _webcamLut = WebcamLutPreset.CreateIdentity();
        private ImageSource? _studioWebcamPreview;
        private ImageSource? _wifiPairingQrImage;
        private bool _isWifiScannerVisible;
        private WifiNetworkInfo? _selectedWifiNetwork;
        private string? _selectedPhoneSource;
        private bool _isPhoneConnected;
        private bool _isPhoneMicEnabled;
        private bool _isGlobalInternetTunnelEnabled;
        private bool _isTunnelConnecting;
        private string? _globalTunnelUrl;
        private bool _isDriverInstalled;
        private bool _isDriverInstalling;

        // Streaming
        private Process? _ffmpegProcess;
        private DispatcherTimer? _streamTelemetryTimer;
        private bool _isStreaming;
        private bool _isStoppingStream;
        /// <summary>
        /// A stream whose ffmpeg exits unexpectedly is restarted up to three times.
        /// </summary>
        public bool MultiStageReconnectEnabled { get; set; } = true;
        private int _streamRetryCount;
        private bool _isStreamVideoSource;
        private bool _isStreamRandom;
        private bool _streamCamera;
        private bool _streamDesktopAudio;
        private int _streamFpsIndex;
        private int _streamEncoderIndex;
        private int _streamAudioBitrateIndex;
        private bool _isStreamDesktopAudioMuted;
        private bool _isStreamMicMuted;
        private bool _isRecordStreamToDiskEnabled;
        private double _streamDesktopAudioPeak;
        private double _streamMicPeak;
        private WasapiLoopbackCapture? _streamDesktopAudioCapture;
        private NamedPipeServerStream? _streamDesktopAudioPipe;
        private string? _streamDesktopAudioPipeName;
        private bool _streamDesktopAudioPipeConnected;
        private WasapiCapture? _streamMicAudioCapture;
        private NamedPipeServerStream? _streamMicAudioPipe;
        private string? _streamMicAudioPipeName;
        private bool _streamMicAudioPipeConnected;

        // Library
        private FileSystemWatcher? _libraryWatcher;
        private System.Threading.Timer? _libraryDebounceTimer;

        // Settings, licence and trial
        private bool _isInitialized;
        private DispatcherTimer? _saveDebounceTimer;
        private DispatcherTimer? _trialTimer;
        private DispatcherTimer? _antiTamperTimer;
        private DispatcherTimer? _onlineCheckTimer;
        private DispatcherTimer? _heartbeatTimer;
        private bool _isProVersion;
        private DateTime? _licenseExpiryDate;
        private DateTime? _lastLicenseCheckDate;
        private DateTime? _installDate;
        private DateTime? _lastKnownTime;
        private bool _isDeviceBanned;
        private string _banReason;

        /// <summary>
        /// The trial and licence clock: the system time, but never earlier than the latest time
        /// seen, in this run or in an earlier one (LastKnownTime), moved on by the time that really
        /// passed (LicenseManager.ProtectTime), so setting the clock back gains nothing.
        /// </summary>
        public DateTime SafeNow
        {
            get
            {
                DateTime now = LicenseManager.ProtectTime(DateTime.Now);
                return now > _latestSafeTime ? now : _latestSafeTime;
            }
        }

        /// <summary>
        /// Run once the settings are loaded: the time saved by the last run becomes the floor of
        /// this run's clock, from which it goes on counting, and the current safe time is saved in its place.
        /// </summary>
        private Task UpdateSafeTimeAsync()
        {
            if (LastKnownTime.HasValue && LastKnownTime.Value > _latestSafeTime)
            {
                _latestSafeTime = LicenseManager.ProtectTime(LastKnownTime.Value);
            }
            LastKnownTime = SafeNow;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The capture commands: a screenshot of the current area, or of the full screen, a region
        /// or a window.
        /// </summary>
        private Task ExecuteCapture(RecordingMode? targetMode = null) => TakeScreenshotAsync(targetMode);

        /// <summary>
        /// Saves one still of the current capture area to the output folder and gives its path, or
        /// null when nothing was saved.
        /// </summary>
        private async Task<string?> CaptureScreenshotAsync()
        {
            var config = await PrepareRecordingConfigAsync();
            if (config == null) return null;
            string folder = string.IsNullOrWhiteSpace(RecordingOutputPath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings")
                : RecordingOutputPath;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, $"PX_Snap_{DateTime.Now:yyyyMMdd_HHmmss}.{(ScreenshotFormat ?? "png").ToLower()}");
            await _recordingService.CaptureScreenshotAsync(path, config);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// A scoreboard value changed: the overlay is redrawn with it.
        /// </summary>
        private void UpdateActiveTemplates() => UpdateWatermarkOverlay();
    }
}
