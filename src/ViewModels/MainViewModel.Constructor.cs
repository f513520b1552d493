/*
 * Holds the default settings and the start-up wiring of the main view model for recording, live
 * streaming, overlay templates, phone-camera pairing, the recordings library and hotkeys. The
 * constructor runs in a fixed order. It subscribes to the recording service, creates the timers
 * and binds every command. It then sets a default output path, sets up the library watcher and
 * loads settings. Device and font discovery run on a background task, and a property-change
 * handler keeps the overlay and saved settings up to date. License timers and checks start last,
 * followed by a library refresh. The handler ignores all changes until `_isInitialized` is set
 * near the end of the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using ZXing.Common;
using ZXing.QrCode;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Services;
using PeltaTix.Views;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The CommunityToolkit generator turns each `[ObservableProperty]` field into a public
        /// property that raises PropertyChanged (for example `_isTemplateLocked` becomes
        /// `IsTemplateLocked`). Set the property, not the field, or bindings and the change handler
        /// below will not see the update.
        /// </summary>
        [ObservableProperty]
        private bool _isTemplateLocked = true;
        /// <summary>
        /// Measures elapsed live-stream time; the telemetry timer tick formats `Elapsed` into
        /// `StreamDuration` once per second while streaming.
        /// </summary>
        private readonly Stopwatch _streamStopwatch = new Stopwatch();
        private string _recordingOutputPath = string.Empty;
        private string _statusText = "Ready";
        private bool _isFullScreenMode = true;
        private DateTime _latestSafeTime = DateTime.MinValue;
        private int _fixedSizeWidth = 1280;
        private int _fixedSizeHeight = 720;
        /// <summary>
        /// `Rect.Empty` means no custom area is selected; `ClearSelectionCommand` puts this value
        /// back.
        /// </summary>
        private Rect _customSelectedRect = Rect.Empty;
        private string _aiVideoApiKey = string.Empty;
        private string _aiAudioApiKey = string.Empty;
        private bool _isMicEnabled = true;
        private bool _isSystemAudioEnabled = true;
        private string _videoFormat = "MP4";
        private string _screenshotFormat = "PNG";
        private bool _showCountdown = true;
        private int _recordingFps = 60;
        private int _recordingBitrate = 8000;
        private bool _isHardwareEncodingEnabled = true;
        private bool _captureMouseCursor = true;
        /// <summary>
        /// The default platform and server URL go together; `ResetDefaultServerUrlCommand` restores
        /// the URL by calling `ApplyPlatformPreset` with the current platform.
        /// </summary>
        private string _streamPlatform = "YouTube";
        private string _streamServerUrl = "rtmp://a.rtmp.youtube.com/live2";
        private string _streamKey = string.Empty;
        /// <summary>
        /// These per-platform keys are plain auto-properties with no change notification, so
        /// writing one does not update bindings or reach the constructor's PropertyChanged handler.
        /// </summary>
        public string YouTubeStreamKey { get; set; } = string.Empty;
        public string FacebookStreamKey { get; set; } = string.Empty;
        public string TwitterStreamKey { get; set; } = string.Empty;
        public string TwitchStreamKey { get; set; } = string.Empty;
        public string TikTokStreamKey { get; set; } = string.Empty;
        public string KickStreamKey { get; set; } = string.Empty;
        public string LinkedInStreamKey { get; set; } = string.Empty;
        public string RumbleStreamKey { get; set; } = string.Empty;
        public string CustomStreamKey { get; set; } = string.Empty;
        public string CustomServerUrl { get; set; } = string.Empty;

        /// <summary>
        /// Holds a single entry, which matches the `_activeTemplate` default further down.
        /// </summary>
        public ObservableCollection<string> AvailableTemplates { get; } = new ObservableCollection<string>
        {
            "Premium Ticker"
        };

        public ObservableCollection<string> FontFamilies { get; } = new ObservableCollection<string>();

        /// <summary>
        /// A fixed list of point sizes offered for font pickers; a size outside this list can still
        /// be held by the size properties themselves.
        /// </summary>
        public double[] AvailableFontSizes { get; } = new double[] { 8, 10, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 60, 72 };

        private bool _copyToClipboard = true;
        private bool _playCaptureSound = true;
        private bool _playRecordingSound = true;
        private bool _isMouseClickSoundEnabled = true;
        private bool _isMouseClickVisualEnabled = true;
        /// <summary>
        /// A hex colour string, parsed wherever the click visual is drawn.
        /// </summary>
        private string _mouseClickColor = "#FFFF00";
        private double _mouseClickVolume = 100;
        private DateTime _lastVolumePreviewTime = DateTime.MinValue;
        /// <summary>
        /// Auto-zoom defaults. `SetAutoZoomPresetCommand` clamps preset factors to 1.15–1.80, and
        /// the default of 1.3 lies inside that range.
        /// </summary>
        private double _autoZoomFactor = 1.3;
        private double _autoZoomSpeed = 0.16;
        private double _autoZoomIdleResetSeconds = 2.5;
        private bool _autoZoomFollowCursor = true;
        private bool _autoZoomShowClickRipple = true;
        /// <summary>
        /// Starts empty and is filled by `InitializeAutoZoomEffects` near the end of the
        /// constructor.
        /// </summary>
        public ObservableCollection<AutoZoomEffectItem> AutoZoomEffects { get; } = new ObservableCollection<AutoZoomEffectItem>();

        private string _streamStatusText = "Ready to Stream";
        private Brush _streamStatusColor = Brushes.Gray;
        private string _driverStatus = "Not Installed";

        private bool _streamScreen = true;
        private ObservableCollection<string> _streamVideoPlaylist = new ObservableCollection<string>();
        private bool _isStreamLoop = true;

        private int _streamResolutionIndex = 2;
        private string _streamBitrate = "4500";
        private string _streamCustomFps = "30";
        private string _streamCustomWidth = "1920";
        private string _streamCustomHeight = "1080";
        private bool _isStreamZeroLatency = true;
        private bool _streamAudioEnabled = true;

        /// <summary>
        /// Display strings for the live stream panel, holding their offline values until telemetry
        /// replaces them.
        /// </summary>
        private string _streamLiveFps = "0 FPS";
        private string _streamLiveBitrate = "0 Kbps";
        private string _streamLiveDroppedFrames = "0 (0.0%)";
        private string _streamLiveDroppedPercent = "0.0%";
        private string _streamDuration = "00:00:00";
        private string _streamHealthStatus = "Offline";
        private Brush _streamHealthBrush = Brushes.Gray;
        private double _streamDesktopAudioVolume = 100;
        private double _streamMicVolume = 100;
        private int _noiseReductionLevel = 50;

        private string _licenseKey = string.Empty;
        private string _logoImagePath = string.Empty;
        private double _logoX = 0.95;
        private double _logoY = 0.05;
        private double _logoOpacity = 1.0;
        private BadgeAnimation _badgeAnimation = BadgeAnimation.Pulse;

        private string _tickerBadge = string.Empty;
        /// <summary>
        /// Every add, remove or replace in this collection triggers an overlay update and a
        /// settings save (see the CollectionChanged handler in the constructor).
        /// </summary>
        public ObservableCollection<GradientColorItem> TickerGradientColors { get; } = new ObservableCollection<GradientColorItem>();

        private string _tickerMain = string.Empty;
        private string _tickerFontFamily = "Segoe UI";
        private string _tickerBadgeFontFamily = "Segoe UI";
        private double _tickerOpacity = 1.0;
        private double _tickerSpeed = 1.0;
        private double _tickerWidth = 1920;
        private double _tickerHeight = 60;
        private TickerPosition _tickerPosition = TickerPosition.Custom;
        private double _tickerX = 0.5;
        private string _tickerBorderColor = "#FFFFFF";

        private bool _isTickerShadowEnabled = true;
        private string _tickerBadgeColor = "#B91C1C";
        private string _tickerBadgeTextColor = "#FFFFFF";
        private double _tickerFontSize = 20;
        private double _tickerBadgeFontSize = 18;
        private bool _isLogoShadowEnabled = true;
        private double _logoSize = 120;
        private double _toolbarX = -1;
        private double _toolbarY = -1;
        private double _webcamX = -1;
        private double _webcamY = -1;
        private double _webcamScale = 1.0;

        private string _themeName = "Dark";
        private string _activeLayoutMode = "Auto (dynamic)";
        /// <summary>
        /// The first entry matches the `_activeLayoutMode` default.
        /// </summary>
        public ObservableCollection<string> AvailableLayoutModes { get; } = new ObservableCollection<string>
        {
            "Auto (dynamic)",
            "Tiled (legacy)",
            "Spotlight",
            "Sidebar"
        };

        private bool _isMainPreviewEnabled = true;
        private bool _isCardPreviewsEnabled = true;

        private string _announcementText = "";
        private string _updateLatestVersion = "";
        private string _updateDownloadUrl = "";
        private string _updateReleaseNotes = "";
        private string _durationText = "00:00";
        private bool _isSidebarVisible = true;
        private bool _isDashboardVisible = true;
        private ObservableCollection<RecordedFile> _recordings = new ObservableCollection<RecordedFile>();
        private string _librarySearchQuery = string.Empty;
        private string _libraryFilterType = "All";

        private ObservableCollection<WindowHelper.WindowInfo> _availableWindows = new ObservableCollection<WindowHelper.WindowInfo>();
        private ObservableCollection<string> _availableCameras = new ObservableCollection<string>();
        public ObservableCollection<CameraSourceModel> MultiCameraSources { get; } = new ObservableCollection<CameraSourceModel>();
        private string _activeTemplate = "Premium Ticker";

        /// <summary>
        /// Text values for the scoreboard, news, gaming, talk-show and market templates. A change
        /// to any of them triggers only a settings save in the PropertyChanged handler, not a
        /// direct overlay rebuild.
        /// </summary>
        [ObservableProperty]
        private string _footballTeamA = "TEAM A";
        [ObservableProperty]
        private string _footballTeamB = "TEAM B";
        [ObservableProperty]
        private string _cricketRuns = "0";
        [ObservableProperty]
        private string _cricketWickets = "0";
        [ObservableProperty]
        private string _cricketOvers = "0.0";
        [ObservableProperty]
        private string _newsHeadline = "BREAKING NEWS";
        [ObservableProperty]
        private string _newsSubHeader = "EXCLUSIVE COVERAGE";
        [ObservableProperty]
        private string _gameTitle = "JALMEFEN GAMING";
        [ObservableProperty]
        private string _playerRank = "DIAMOND";
        [ObservableProperty]
        private string _gameScore = "0-0";
        [ObservableProperty]
        private string _hostName = "HOST NAME";
        [ObservableProperty]
        private string _guestName = "GUEST NAME";
        [ObservableProperty]
        private string _showTopic = "TODAY'S TOPIC";
        [ObservableProperty]
        private string _marketAsset = "BTC/USDT";
        [ObservableProperty]
        private string _marketPrice = "$0,000.00";
        [ObservableProperty]
        private string _marketChange = "+0.00%";

        /// <summary>
        /// Template placement and scale. A change to `TemplateScale` (when not dragging) makes the
        /// handler resync template sizes and clamp the position.
        /// </summary>
        [ObservableProperty]
        private double _templateScale = 1.0;
        [ObservableProperty]
        private double _templateX = -1;
        [ObservableProperty]
        private double _templateY = -1;

        /// <summary>
        /// Colour strings appear in both `#RRGGBB` and `#AARRGGBB` form; WPF colour parsing accepts
        /// either, and the leading byte of the eight-digit form is alpha.
        /// </summary>
        [ObservableProperty]
        private string _footballColorA = "#B91C1C";
        [ObservableProperty]
        private string _footballColorB = "#1E40AF";
        [ObservableProperty]
        private string _cricketAccentColor = "#FF00FF88";
        [ObservableProperty]
        private string _newsHeaderColor = "#FFB91C1C";
        [ObservableProperty]
        private string _gamingAccentColor = "#00FF99";
        [ObservableProperty]
        private string _gamingBgColor = "#FF000000";
        [ObservableProperty]
        private string _talkShowAccentColor = "#CC1B1B";
        [ObservableProperty]
        private string _talkShowBgColor = "#FF1A1A1A";
        [ObservableProperty]
        private string _marketPriceColor = "#CC1B1B";
        [ObservableProperty]
        private string _cricketBgColor = "#FF0F172A";
        [ObservableProperty]
        private string _footballBgColor = "#FF1F1F27";
        [ObservableProperty]
        private string _newsSubColor = "#FF1F2937";
        [ObservableProperty]
        private string _marketBgColor = "#FF000000";
        [ObservableProperty]
        private string _templateWidthMode = "Auto";
        [ObservableProperty]
        private string _templateTextColor = "#FFFFFF";
        [ObservableProperty]
        private string _templateAccentColor = "#7B61FF";
        [ObservableProperty]
        private string _newsHeadlineTextColor = "#FFFFFF";
        [ObservableProperty]
        private string _footballTeamTextColor = "#FFFFFF";
        [ObservableProperty]
        private string _cricketTextColor = "#FFFFFF";
        [ObservableProperty]
        private string _gamingTextColor = "#FFFFFF";
        [ObservableProperty]
        private string _talkShowTextColor = "#FFFFFF";
        [ObservableProperty]
        private string _marketTextColor = "#FFFFFF";
        [ObservableProperty]
        private string _templateBorderColor = "#FFFFFFFF";
        [ObservableProperty]
        private double _templateBorderThickness = 1.0;
        [ObservableProperty]
        private double _templateCornerRadius = 8.0;
        [ObservableProperty]
        private string _templateFontFamily = "Segoe UI";
        [ObservableProperty]
        private double _templateFontSize = 22.0;
        /// <summary>
        /// A change to width or height takes the same resync-and-clamp path in the handler as
        /// `TemplateScale`.
        /// </summary>
        [ObservableProperty]
        private double _templateWidth = -1;
        [ObservableProperty]
        private double _templateHeight = -1;
        [ObservableProperty]
        private double _recordingAreaWidth = 1920;
        [ObservableProperty]
        private double _recordingAreaHeight = 1080;
       [ObservableProperty]
    private string _templateTextAlignment = "Center";
        /// <summary>
        /// The alignment names offered for `TemplateTextAlignment`; its default "Center" is one of
        /// them.
        /// </summary>
        public ObservableCollection<string> TextAlignmentOptions { get; } = new ObservableCollection<string>
        {
            "Left",
            "Center",
            "Right"
        };

        public ObservableCollection<WifiNetworkInfo> WifiNetworks { get; } = new ObservableCollection<WifiNetworkInfo>();
        private ObservableCollection<string> _availableMicrophones = new ObservableCollection<string>();
        private string _phoneConnectionStatus = "No phone connected";
        private string _wifiPairingPayload = string.Empty;
        private string _wifiScannerStatus = "Wi-Fi scanner idle.";
        private string _phonePairingCode = string.Empty;
        /// <summary>
        /// Lock object shared by the code that reads and writes raw camera frames.
        /// </summary>
        private readonly object _rawFrameLock = new object();
        private double _webcamBrightness = 100;
        private double _webcamContrast = 100;
        private double _webcamSaturation = 100;
        private string _webcamBorderColor = string.Empty;
        private double _webcamBorderThickness = 3.5;
        private double _webcamGlowIntensity = 24;
        public ObservableCollection<string> AvailablePhoneSources { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Created together with the view model, so every instance owns its own tunnel service.
        /// </summary>
        private readonly PxTunnelService _tunnelService = new PxTunnelService();
        private string _tunnelStatusMessage = "Local Wi-Fi Only";

        /// <summary>
        /// Default hotkeys. Some share a key and differ only in modifiers: F9 versus Shift+F9, F12
        /// versus Shift+F12, Ctrl+M versus Ctrl+Shift+M. Any matching code must compare modifiers
        /// as well as the key. The canvas tool keys have no modifier fields, apart from undo.
        /// </summary>
        private Key _startStopKey = Key.F9;
        private Key _pauseResumeKey = Key.F10;
        private Key _stopRecordingKey = Key.F9;
        private ModifierKeys _stopRecordingModifiers = ModifierKeys.Shift;
        private Key _screenshotKey = Key.F12;
        private Key _regionScreenshotKey = Key.F12;
        private ModifierKeys _regionScreenshotModifiers = ModifierKeys.Shift;
        private Key _drawKey = Key.D;
        private ModifierKeys _drawModifiers = ModifierKeys.Control;
        private Key _webcamKey = Key.W;
        private ModifierKeys _webcamModifiers = ModifierKeys.Control;
        private Key _micKey = Key.M;
        private ModifierKeys _micModifiers = ModifierKeys.Control;
        private Key _systemAudioKey = Key.M;
        private ModifierKeys _systemAudioModifiers = ModifierKeys.Control | ModifierKeys.Shift;
        private Key _streamToggleKey = Key.L;
        private ModifierKeys _streamToggleModifiers = ModifierKeys.Control;
        private Key _mouseHighlightKey = Key.H;
        private ModifierKeys _mouseHighlightModifiers = ModifierKeys.Control;
        private Key _canvasPenKey = Key.P;
        private Key _canvasHighlighterKey = Key.H;
        private Key _canvasRectKey = Key.R;
        private Key _canvasCircleKey = Key.C;
        private Key _canvasArrowKey = Key.A;
        private Key _canvasLineKey = Key.L;
        private Key _canvasTextKey = Key.T;
        private Key _canvasEraserKey = Key.E;
        private Key _canvasCursorKey = Key.V;
        private Key _canvasColorKey = Key.Space;
        private Key _canvasUndoKey = Key.Z;
        private ModifierKeys _canvasUndoModifiers = ModifierKeys.Control;
        private Key _canvasClearKey = Key.Delete;
        /// <summary>
        /// A per-user folder under the roaming ApplicationData directory, combined with a fixed
        /// subfolder name.
        /// </summary>
        private string _appDataFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JALMEFEN Recoder");

        /// <summary>
        /// The order of the steps matters. Commands exist before `LoadSettings`, and
        /// `_isInitialized` is set only after all handlers and commands are in place, so changes
        /// raised while settings load or effects initialize do not start saves.
        /// </summary>
        public MainViewModel()
        {
            // Both handlers below use `Dispatcher.Invoke`, which runs the body on the UI thread
            // and blocks the raising thread until it finishes. The bodies touch bound properties
            // and the main window, which only the UI thread may change.
            _recordingService = new RecordingService();
            _recordingService.RecordingFinished += (s, path) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Completion tears down in this order: stop the timer, set the status, stop
                    // click feedback and region highlight, clear the recording flags, close the
                    // toolbar, then restore the window state saved in `_previousWindowState`. Only
                    // the file name is shown in the status, not the full path.
                    StopTimer(); StatusText = "Saved to " + System.IO.Path.GetFileName(path);
                    StopMouseFeedback(); StopRegionHighlight();
                    IsRecording = false; IsPaused = false;
                    CloseToolbar();
                    if (System.Windows.Application.Current.MainWindow != null)
                    {
                        System.Windows.Application.Current.MainWindow.WindowState = _previousWindowState;
                    }
                    // Only the success path refreshes the library, because the failure handler has
                    // no new file to list.
                    RefreshLibrary();
                });
            };
            // Mirrors the finished handler except that the status shows the error text and the
            // library is not refreshed.
            _recordingService.RecordingFailed += (s, err) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    StopTimer(); StatusText = "Error: " + err;
                    StopMouseFeedback(); StopRegionHighlight();
                    IsRecording = false; IsPaused = false;
                    CloseToolbar();
                    if (System.Windows.Application.Current.MainWindow != null)
                    {
                        System.Windows.Application.Current.MainWindow.WindowState = _previousWindowState;
                    }
                });
            };
            // The one-second recording timer; `Timer_Tick` is wired here and `StopTimer` is called
            // from both recording handlers.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;

            // Started right away and ticks every second for the whole life of the view model, so
            // the trial countdown properties refresh even when nothing is recording.
            _trialTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _trialTimer.Tick += (s, e) =>
            {
                // The trial state is captured before the notifications are raised and compared
                // afterwards. This detects the tick on which the trial changes state, so the
                // change is noticed within one second.
                bool wasActive = IsTrialActive;
                OnPropertyChanged(nameof(TrialStatusText));
                OnPropertyChanged(nameof(TrialTimeRemaining));
                OnPropertyChanged(nameof(IsTrialActive));
                OnPropertyChanged(nameof(ShouldShowTimeRemaining));
                OnPropertyChanged(nameof(ShowBuyProMenu));
                OnPropertyChanged(nameof(TimeRemainingTitle));
                OnPropertyChanged(nameof(TimeRemainingButtonText));
                OnPropertyChanged(nameof(IsProFeaturesEnabled));

                // Only a non-Pro user whose trial has just gone from active to inactive triggers
                // `UpdateProFeatures`. A trial becoming active, or any change under a Pro license,
                // only raises the notifications above.
                if (!IsProVersion && wasActive != IsTrialActive)
                {
                    if (!IsTrialActive)
                    {
                        UpdateProFeatures();
                    }
                }
            };
            _trialTimer.Start();

            StartStopCommand = new AsyncRelayCommand(StartStopRecording);

            // A null parameter, such as a binding with no item, is ignored and the current primary
            // camera is kept.
            SetAsPrimaryCameraCommand = new RelayCommand<CameraSourceModel>(cam =>
            {
                if (cam != null)
                {
                    PrimaryCamera = cam;
                }
            });
            PauseResumeCommand = new AsyncRelayCommand(PauseResumeRecording);
            PickColorCommand = new RelayCommand<string>(ExecutePickColor);

            PickGradientColorCommand = new RelayCommand<object>(PickGradientColor);
            AddGradientColorCommand = new RelayCommand(AddGradientColor);
            RemoveGradientColorCommand = new RelayCommand<object>(RemoveGradientColor);
            DismissLogoCommand = new RelayCommand(() => IsLogoEnabled = false);
            DismissTickerCommand = new RelayCommand(() => IsTickerEnabled = false);
            DismissWebcamCommand = new RelayCommand(() => IsWebcamEnabled = false);
            // Sets a session-only flag as well as hiding the banner. The flag is not written to
            // settings here, so the announcement can come back on the next start.
            DismissAnnouncementCommand = new RelayCommand(() =>
            {
                _isAnnouncementDismissedThisSession = true;
                HasAnnouncement = false;
            });
            // Builds an update result from the last known update fields. For each empty field it
            // uses a fixed fallback: the latest version becomes "Latest", and fixed text stands in
            // for the download URL and notes. `Mandatory` is always set to true for dialogs opened
            // this way.
            OpenUpdateDialogCommand = new RelayCommand(() =>
            {
                ShowUpdateModalOnce(new PeltaTix.Services.UpdateCheckResult
                {
                    HasUpdate = true,
                    CurrentVersion = PeltaTix.Services.UpdateService.CurrentVersion,
                    LatestVersion = !string.IsNullOrWhiteSpace(UpdateLatestVersion) ? UpdateLatestVersion : "Latest",
                    DownloadUrl = !string.IsNullOrWhiteSpace(UpdateDownloadUrl) ? UpdateDownloadUrl : "https://updates.example/downloads/Studio_Setup.exe",
                    ReleaseNotes = !string.IsNullOrWhiteSpace(UpdateReleaseNotes) ? UpdateReleaseNotes : "New DirectX 11 4K 60FPS screen capture engine, multi-camera phone webcam bridge, studio broadcast hub with Rumble & RTMP live streaming, and high-fidelity audio mixer.",
                    Mandatory = true
                });
            });
            // Gradient edits save at once through `SaveSettings`, while property edits go through
            // `RequestSaveSettings` in the handler below. This handler is not gated by
            // `_isInitialized`.
            TickerGradientColors.CollectionChanged += (s, e) =>
            {
                UpdateWatermarkOverlay();
                SaveSettings();
            };

            ToggleSidebarCommand = new RelayCommand(() => IsSidebarVisible = !IsSidebarVisible);
            NavigateToDashboardCommand = new RelayCommand(() => IsDashboardVisible = true);
            NavigateToWebcamCommand = new RelayCommand(() => IsWebcamVisible = true);
            NavigateToLibraryCommand = new RelayCommand(() => { IsLibraryVisible = true; RefreshLibrary(); });
            NavigateToSettingsCommand = new RelayCommand(() => IsSettingsVisible = true);

            // Streaming is gated: without Pro features the activation prompt is shown and the
            // stream view does not open.
            NavigateToStreamCommand = new RelayCommand(() => 
            { 
                if (!IsProFeaturesEnabled)
                {
                    PromptForProActivation();
                    return;
                }
                IsStreamVisible = true; 
            });

            // Opening the webcam view starts the mobile bridge server and shows the Wi-Fi scanner.
            // A network scan runs in the background only when no pairing QR image exists yet, and
            // cameras or microphones are refreshed only when their lists are empty.
            NavigateToWebcamCommand = new RelayCommand(() =>
            {
                IsWebcamVisible = true;
                StartMobileBridgeServer();
                IsWifiScannerVisible = true;
                if (WifiPairingQrImage == null) _ = RefreshWifiNetworksAsync();
                if (AvailableCameras.Count == 0) RefreshCameras();
                if (AvailableMicrophones.Count == 0) RefreshMicrophones();
            });

            NavigateToScreenshotCommand = new RelayCommand(() => IsScreenshotVisible = true);
            
            NavigateToVideoEditorCommand = new RelayCommand(() => IsVideoEditorVisible = true);

            EditRecordingInVideoEditorCommand = new RelayCommand<RecordedFile>(EditRecordingInVideoEditor);

            NavigateToAboutCommand = new RelayCommand(() => IsAboutVisible = true);
            NavigateToHelpCommand = new RelayCommand(() => IsHelpVisible = true);
            NavigateToBuyProCommand = new RelayCommand(() => IsBuyProVisible = true);

            // Opens the URL through the shell, so the default browser handles it. Null or empty
            // URLs are ignored, and launch failures are swallowed with no status message.
            OpenWebsiteCommand = new RelayCommand<string>(url =>
            {
                if (!string.IsNullOrEmpty(url))
                {
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                }
            });

            RefreshPhoneSourcesCommand = new RelayCommand(RefreshPhoneSources);
            RefreshWifiNetworksCommand = new AsyncRelayCommand(RefreshWifiNetworksAsync);
            ConnectViaWifiNetworkCommand = new RelayCommand<WifiNetworkInfo>(ConnectViaWifiNetwork);
            OpenWifiSettingsCommand = new RelayCommand(OpenWifiSettings);
            CopyPairingCodeCommand = new RelayCommand(CopyPairingCode);
            CopyPairingPayloadCommand = new RelayCommand(CopyPairingPayload);
            ConnectPhoneCommand = new RelayCommand<string>(ConnectPhone);
            DisconnectPhoneCommand = new RelayCommand(DisconnectPhone);
            OpenPhoneSetupGuideCommand = new RelayCommand<string>(OpenPhoneSetupGuide);
            ApplyColorPresetCommand = new RelayCommand<string>(ApplyColorCorrectionPreset);
            ResetColorCorrectionsCommand = new RelayCommand(ResetColorCorrections);
            // A null colour parameter becomes an empty string, which is the same value
            // `ResetBorderStylingCommand` and the field default use for no border colour.
            SelectBorderColorCommand = new RelayCommand<string>(color => WebcamBorderColor = color ?? string.Empty);
            // The reset values match the field defaults: empty colour, 3.5 thickness and 24 glow.
            ResetBorderStylingCommand = new RelayCommand(() =>
            {
                WebcamBorderColor = string.Empty;
                WebcamBorderThickness = 3.5;
                WebcamGlowIntensity = 24;
            });
            // `RawFrameCaptured` is a static event, so this subscription keeps the view model
            // reachable from the `CameraSourceModel` type until it is removed.
            CameraSourceModel.RawFrameCaptured += HandleRawCameraFrame;
            OpenDriverDownloadCommand = new RelayCommand(OpenPxWebcamDriverPage);

            TogglePhoneMicCommand = new RelayCommand(() => IsPhoneMicEnabled = !IsPhoneMicEnabled);
            RefreshCamerasCommand = new RelayCommand(RefreshCameras);
            RefreshMicrophonesCommand = new RelayCommand(RefreshMicrophones);
            InstallDriverCommand = new AsyncRelayCommand(InstallDriverAsync);
            OpenDriverFolderCommand = new RelayCommand(OpenDriverFolder);

            ToggleStreamDesktopAudioMuteCommand = new RelayCommand(() => IsStreamDesktopAudioMuted = !IsStreamDesktopAudioMuted);
            ToggleStreamMicMuteCommand = new RelayCommand(() => IsStreamMicMuted = !IsStreamMicMuted);

            // Each tick updates the stream duration and lets the meter peaks fall while streaming;
            // when not streaming the tick does nothing. A muted or disabled source drops its peak
            // to 0 at once. Otherwise the peak is multiplied by 0.75 each second, so a peak of 80
            // shows 60, then 45, then 33.75 unless new audio raises it again.
            _streamTelemetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
            _streamTelemetryTimer.Tick += (s, e) =>
            {
                if (IsStreaming)
                {
                    // Formats elapsed time with escaped colons, so 1 h 2 min 3 s appears as
                    // "01:02:03".
                    StreamDuration = _streamStopwatch.Elapsed.ToString(@"hh\:mm\:ss");
                    if (IsStreamMicMuted || !StreamAudioEnabled)
                    {
                        StreamMicPeak = 0;
                    }
                    else if (StreamMicPeak > 0)
                    {
                        StreamMicPeak = Math.Max(0, StreamMicPeak * 0.75);
                    }
                    if (IsStreamDesktopAudioMuted || !StreamDesktopAudio)
                    {
                        StreamDesktopAudioPeak = 0;
                    }
                    else
                    {
                        if (StreamDesktopAudioPeak > 0)
                        {
                            StreamDesktopAudioPeak = Math.Max(0, StreamDesktopAudioPeak * 0.75);
                        }
                    }
                }
            };

            StartStopStreamCommand = new AsyncRelayCommand(StartStopStreaming);
            // An empty or null platform is ignored, so the current platform and its preset stay in
            // place.
            SelectPlatformCommand = new RelayCommand<string>(platform =>
            {
                if (!string.IsNullOrEmpty(platform)) StreamPlatform = platform;
            });
            OpenPlatformDashboardCommand = new RelayCommand(() =>
            {
                if (!string.IsNullOrEmpty(PlatformDashboardUrl))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(PlatformDashboardUrl) { UseShellExecute = true });
                    }
                    catch { }
                }
            });
            // Replaces the stream key with trimmed clipboard text. Whitespace-only text is
            // ignored. Clipboard access can throw when another process holds the clipboard, and
            // such errors are swallowed, leaving the key unchanged.
            PasteStreamKeyCommand = new RelayCommand(() =>
            {
                try
                {
                    if (System.Windows.Clipboard.ContainsText())
                    {
                        string txt = System.Windows.Clipboard.GetText().Trim();
                        if (!string.IsNullOrEmpty(txt))
                        {
                            StreamKey = txt;
                        }
                    }
                }
                catch { }
            });
            ClearStreamKeyCommand = new RelayCommand(() => StreamKey = string.Empty);
            ResetDefaultServerUrlCommand = new RelayCommand(() => ApplyPlatformPreset(StreamPlatform));
            TestStreamConnectionCommand = new RelayCommand(() =>
            {
                if (string.IsNullOrWhiteSpace(StreamServerUrl))
                {
                    PeltaTix.Views.PXMessageBox.Show("Please enter a valid RTMP/RTMPS server URL.", "Connection Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrWhiteSpace(StreamKey))
                {
                    PeltaTix.Views.PXMessageBox.Show($"Please enter your {PlatformDisplayName} Stream Key / API Key.", "Connection Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                if (!StreamServerUrl.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) &&
                    !StreamServerUrl.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase))
                {
                    PeltaTix.Views.PXMessageBox.Show("Server URL must begin with rtmp:// or rtmps://", "Invalid Protocol", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The key is masked with at most 12 dots: a 40-character key shows 12 dots, a
                // 5-character key shows 5.
                PeltaTix.Views.PXMessageBox.Show($"Connection settings for {PlatformDisplayName} are valid and ready!\n\nEndpoint: {StreamServerUrl}\nStream Key: {new string('●', Math.Min(StreamKey.Length, 12))} (Configured)", "Stream Configuration Verified", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            PairPhoneCommand = new RelayCommand(ExecutePairPhone);
            // Parses the frame name case-insensitively into `WebcamFrameType`. A name that does
            // not parse leaves `SelectedFrameType` unchanged.
            SelectFrameTypeCommand = new RelayCommand<string>(shape =>
            {
                if (!string.IsNullOrEmpty(shape) && Enum.TryParse<WebcamFrameType>(shape, true, out var type))
                {
                    SelectedFrameType = type;
                }
            });
            // Copies the mobile server URL and reports it in the phone status. Any clipboard
            // failure is swallowed and the status is left as it was.
            CopyServerAddressCommand = new RelayCommand(() =>
            {
                try
                {
                    Clipboard.SetText(MobileServerUrl);
                    PhoneConnectionStatus = "Server URL copied: " + MobileServerUrl;
                }
                catch { }
            });
            // Runs `adb forward` to map local TCP port 8090 to port 8090 on the USB-connected
            // device, waiting up to 3 seconds. The status is set once the process has started and
            // the wait returns. If `adb` cannot be launched, for example when it is not on PATH,
            // `Process.Start` throws and the catch shows the fallback message.
            ExecuteAdbForwardCommand = new RelayCommand(() =>
            {
                try
                {
                    var psi = new ProcessStartInfo("adb", "forward tcp:8090 tcp:8090")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using (var p = Process.Start(psi))
                    {
                        if (p != null)
                        {
                            p.WaitForExit(3000);
                            PhoneConnectionStatus = "ADB Forward active! Port 8090 mapped through USB.";
                        }
                    }
                }
                catch
                {
                    PhoneConnectionStatus = "ADB command not found in PATH. Connect phone via Wi-Fi or install Android ADB.";
                }
            });
            InstallPhoneApkCommand = new RelayCommand(InstallPhoneApk);
            OpenApkFolderCommand = new RelayCommand(OpenApkFolder);
            AddStreamVideoCommand = new RelayCommand(ExecuteAddStreamVideo);
            RemoveStreamVideoCommand = new RelayCommand<string>(ExecuteRemoveStreamVideo);
            MoveUpStreamVideoCommand = new RelayCommand<string>(ExecuteMoveUpStreamVideo);
            MoveDownStreamVideoCommand = new RelayCommand<string>(ExecuteMoveDownStreamVideo);

            PlayRecordingCommand = new RelayCommand<RecordedFile>(PlayRecording);
            DeleteRecordingCommand = new RelayCommand<RecordedFile>(DeleteRecording);
            OpenInFolderCommand = new RelayCommand<RecordedFile>(OpenInFolder);
            RefreshLibraryCommand = new RelayCommand(RefreshLibrary);
            OpenOutputFolderCommand = new RelayCommand(OpenOutputFolder);
            // Empty filters are ignored so the library keeps its current filter.
            SelectFilterTypeCommand = new RelayCommand<string>(filter =>
            {
                if (!string.IsNullOrEmpty(filter)) LibraryFilterType = filter;
            });

            RefreshWindowsCommand = new RelayCommand(RefreshWindows);
            ToggleDrawingToolsCommand = new RelayCommand(ToggleDrawingTools);
            ToggleWebcamCommand = new RelayCommand(() => IsWebcamEnabled = !IsWebcamEnabled);

            SelectCustomFrameCommand = new RelayCommand(SelectCustomFrame);
            BrowseOutputFolderCommand = new RelayCommand(BrowseOutputFolder);

            // With no argument, `ExecuteCapture` uses its own default mode; the other three
            // commands pass an explicit `RecordingMode`.
            CaptureScreenshotCommand = new AsyncRelayCommand(() => ExecuteCapture());
            CaptureFullScreenCommand = new AsyncRelayCommand(() => ExecuteCapture(RecordingMode.FullScreen));
            CaptureRegionCommand = new AsyncRelayCommand(() => ExecuteCapture(RecordingMode.Region));
            CaptureWindowCommand = new AsyncRelayCommand(() => ExecuteCapture(RecordingMode.Window));

            SelectRegionCommand = new RelayCommand(SelectRegion);
            ResetTemplatePositionCommand = new RelayCommand(ResetTemplatePosition);
            ClearSelectionCommand = new RelayCommand(() => CustomSelectedRect = Rect.Empty);

            ActivateLicenseCommand = new RelayCommand(ExecuteActivateLicense);
            ResetHotkeysCommand = new RelayCommand(ResetHotkeysToDefaults);

            // Clears both the path and the thumbnail together so the preview never shows an image
            // for a path that is no longer held.
            ClearLastScreenshotCommand = new RelayCommand(() => { LastCapturedScreenshotPath = null; LastCapturedScreenshotThumbnail = null; });
            OpenLastScreenshotCommand = new RelayCommand(() =>
            {
                if (!string.IsNullOrEmpty(LastCapturedScreenshotPath) && File.Exists(LastCapturedScreenshotPath))
                {
                    try { Process.Start(new ProcessStartInfo { FileName = LastCapturedScreenshotPath, UseShellExecute = true }); } catch { }
                }
            });
            // Explorer's `/select,` argument opens the folder with the file highlighted. If the
            // file is missing or Explorer fails to start, the output folder opens instead.
            OpenLastScreenshotFolderCommand = new RelayCommand(() =>
            {
                if (!string.IsNullOrEmpty(LastCapturedScreenshotPath) && File.Exists(LastCapturedScreenshotPath))
                {
                    try { Process.Start("explorer.exe", $"/select,\"{LastCapturedScreenshotPath}\""); } catch { OpenOutputFolder(); }
                }
                else OpenOutputFolder();
            });

            // Resets the filter to "All" before showing the library so the last screenshot is not
            // hidden by a filter on another file type.
            ViewLastScreenshotInLibraryCommand = new RelayCommand(() =>
            {
                LibraryFilterType = "All";
                IsLibraryVisible = true;
                RefreshLibrary();
            });

            // The default path under the user's Videos folder is set before `LoadSettings`, so a
            // saved path loaded next replaces it.
            if (string.IsNullOrEmpty(RecordingOutputPath))
            {
                RecordingOutputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PX_Recordings");
            }
            SetupLibraryWatcher();
            LoadSettings();

            // Device and font discovery run off the UI thread. Window lists, phone sources and the
            // font collection are changed through the dispatcher, while cameras and microphones
            // refresh directly on the worker thread. `Application.Current?` skips the dispatcher
            // calls if there is no application object, and the outer catch swallows any failure so
            // start-up continues.
            Task.Run(() =>
            {
                try
                {
                    Application.Current?.Dispatcher.InvokeAsync(() => RefreshWindows());
                    RefreshCameras();
                    RefreshMicrophones();
                    Application.Current?.Dispatcher.InvokeAsync(() => RefreshPhoneSources());
                    try
                    {
                        // Font names are read and sorted on the worker thread; only the add loop
                        // runs on the UI thread, because `FontFamilies` is bound to the UI.
                        var fonts = System.Windows.Media.Fonts.SystemFontFamilies
                            .Select(f => f.Source)
                            .OrderBy(s => s)
                            .ToList();
                        Application.Current?.Dispatcher.InvokeAsync(() =>
                        {
                            foreach (var font in fonts)
                            {
                                // Skips names already present, so fonts added earlier are not
                                // listed twice.
                                if (!FontFamilies.Contains(font))
                                {
                                    FontFamilies.Add(font);
                                }
                            }
                        });
                    }
                    catch { }
                    StartMobileBridgeServer();
                }
                catch { }
            });

            // Returns early until `_isInitialized` is set near the end of the constructor, so
            // changes raised during start-up neither save nor rebuild the overlay.
            this.PropertyChanged += (s, e) =>
            {
                if (!_isInitialized) return;

                // Changes to these settings rebuild the watermark overlay and request a save.
                if (e.PropertyName == nameof(RecordingOutputPath) ||
                    e.PropertyName == nameof(StartMinimized) ||
                    e.PropertyName == nameof(ShowCountdown) ||
                    e.PropertyName == nameof(IsSystemAudioEnabled) ||
                    e.PropertyName == nameof(IsMicEnabled) ||
                    e.PropertyName == nameof(IsWebcamEnabled) ||
                    e.PropertyName == nameof(SelectedCamera) ||
                    e.PropertyName == nameof(SelectedMicrophone) ||
                    e.PropertyName == nameof(SelectedFrameType) ||
                    e.PropertyName == nameof(CustomFramePath) ||
                    e.PropertyName == nameof(WebcamBorderColor) ||
                    e.PropertyName == nameof(WebcamBorderThickness) ||
                    e.PropertyName == nameof(WebcamGlowIntensity) ||
                    e.PropertyName == nameof(ThemeName) ||
                    e.PropertyName == nameof(StreamServerUrl) ||
                    e.PropertyName == nameof(StreamResolutionIndex) ||
                    e.PropertyName == nameof(StreamBitrate) ||
                    e.PropertyName == nameof(StreamFpsIndex) ||
                    e.PropertyName == nameof(StreamCustomFps) ||
                    e.PropertyName == nameof(StreamCustomWidth) ||
                    e.PropertyName == nameof(StreamCustomHeight) ||
                    e.PropertyName == nameof(IsStreamZeroLatency) ||
                    e.PropertyName == nameof(StreamEncoderIndex) ||
                    e.PropertyName == nameof(StreamAudioBitrateIndex) ||
                    e.PropertyName == nameof(StreamScreen) ||
                    e.PropertyName == nameof(StreamCamera) ||
                    e.PropertyName == nameof(StreamDesktopAudio) ||
                    e.PropertyName == nameof(StreamAudioEnabled) ||
                    e.PropertyName == nameof(IsStreamVideoSource) ||
                    e.PropertyName == nameof(IsStreamLoop) ||
                    e.PropertyName == nameof(IsNoiseReductionEnabled) ||
                    e.PropertyName == nameof(NoiseReductionLevel) ||
                    e.PropertyName == nameof(IsLogoEnabled) ||
                    e.PropertyName == nameof(LogoImagePath) ||
                    e.PropertyName == nameof(LogoPosition) ||
                    e.PropertyName == nameof(LogoAnimation) ||
                    e.PropertyName == nameof(IsTickerEnabled) ||
                    e.PropertyName == nameof(TickerBadge) ||
                    e.PropertyName == nameof(TickerMain) ||
                    e.PropertyName == nameof(AiVideoApiKey) ||
                    e.PropertyName == nameof(AiAudioApiKey) ||
                    e.PropertyName == nameof(TickerFontFamily) ||
                    e.PropertyName == nameof(TickerBadgeFontFamily) ||
                    e.PropertyName == nameof(TickerPosition) ||
                    e.PropertyName == nameof(TickerSpeed) ||
                    e.PropertyName == nameof(TickerAnimation) ||
                    e.PropertyName == nameof(TickerDirection) ||
                    e.PropertyName == nameof(IsTickerShadowEnabled) ||
                    e.PropertyName == nameof(IsLogoShadowEnabled) ||
                    e.PropertyName == nameof(TickerBadgeVerticalOffset) ||
                    e.PropertyName == nameof(TickerMainVerticalOffset) ||
                    e.PropertyName == nameof(BadgeAnimation) ||
                    e.PropertyName == nameof(ActiveTemplate) ||
                    e.PropertyName == nameof(TemplateWidthPercent) ||
                    e.PropertyName == nameof(TemplateHeightPercent) ||
                    e.PropertyName == nameof(TemplateWidthMode))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
                else if (e.PropertyName == nameof(FootballTeamA) ||
                         e.PropertyName == nameof(FootballTeamB) ||
                         e.PropertyName == nameof(FootballScoreA) ||
                         e.PropertyName == nameof(FootballScoreB) ||
                         e.PropertyName == nameof(CricketRuns) ||
                         e.PropertyName == nameof(CricketWickets) ||
                         e.PropertyName == nameof(CricketOvers) ||
                         e.PropertyName == nameof(NewsHeadline) ||
                         e.PropertyName == nameof(NewsSubHeader) ||
                         e.PropertyName == nameof(GameTitle) ||
                         e.PropertyName == nameof(PlayerRank) ||
                         e.PropertyName == nameof(GameScore) ||
                         e.PropertyName == nameof(HostName) ||
                         e.PropertyName == nameof(GuestName) ||
                         e.PropertyName == nameof(ShowTopic) ||
                         e.PropertyName == nameof(MarketChange) ||
                         e.PropertyName == nameof(MarketAsset) ||
                         e.PropertyName == nameof(MarketPrice) ||
                         e.PropertyName == nameof(FootballColorA) ||
                         e.PropertyName == nameof(FootballColorB) ||
                         e.PropertyName == nameof(CricketAccentColor) ||
                         e.PropertyName == nameof(NewsHeaderColor) ||
                         e.PropertyName == nameof(GamingAccentColor) ||
                         e.PropertyName == nameof(TalkShowAccentColor) ||
                         e.PropertyName == nameof(MarketPriceColor) ||
                         e.PropertyName == nameof(FootballBgColor) ||
                         e.PropertyName == nameof(CricketBgColor) ||
                         e.PropertyName == nameof(GamingBgColor) ||
                         e.PropertyName == nameof(TalkShowBgColor) ||
                         e.PropertyName == nameof(MarketBgColor) ||
                         e.PropertyName == nameof(NewsSubColor) ||
                         e.PropertyName == nameof(TemplateTextColor) ||
                         e.PropertyName == nameof(TemplateAccentColor) ||
                         e.PropertyName == nameof(NewsHeadlineTextColor) ||
                         e.PropertyName == nameof(FootballTeamTextColor) ||
                         e.PropertyName == nameof(CricketTextColor) ||
                         e.PropertyName == nameof(GamingTextColor) ||
                         e.PropertyName == nameof(TalkShowTextColor) ||
                         e.PropertyName == nameof(MarketTextColor) ||
                         e.PropertyName == nameof(TemplateBorderColor) ||
                         e.PropertyName == nameof(TemplateBorderThickness) ||
                         e.PropertyName == nameof(TemplateCornerRadius) ||
                         e.PropertyName == nameof(TemplateFontFamily) ||
                         e.PropertyName == nameof(TemplateFontSize) ||
                         e.PropertyName == nameof(TemplateX) ||
                         e.PropertyName == nameof(TemplateY) ||
                         e.PropertyName == nameof(TemplateWidth) ||
                         e.PropertyName == nameof(TemplateHeight) ||
                         e.PropertyName == nameof(TemplateScale) ||
                         e.PropertyName == nameof(LogoY) ||
                         e.PropertyName == nameof(ToolbarX) ||
                         e.PropertyName == nameof(ToolbarY) ||
                         e.PropertyName == nameof(WebcamX) ||
                         e.PropertyName == nameof(WebcamY) ||
                         e.PropertyName == nameof(WebcamScale) ||
                         e.PropertyName == nameof(LogoSize) ||
                         e.PropertyName == nameof(LogoOpacity) ||
                         e.PropertyName == nameof(TickerHeight) ||
                         e.PropertyName == nameof(TickerOpacity) ||
                         e.PropertyName == nameof(TickerBorderColor) ||
                         e.PropertyName == nameof(TickerBorderThickness))
                {
                    // While a template is being dragged, size changes skip the resync and clamp,
                    // but the save is still requested. After the drag, a size change syncs the
                    // overlay's template sizes first and then clamps the position, so the clamp
                    // uses the new size.
                    if (!IsTemplateDragging)
                    {
                        if (e.PropertyName == nameof(TemplateWidth) || e.PropertyName == nameof(TemplateHeight) || e.PropertyName == nameof(TemplateScale))
                        {
                            _watermarkOverlay?.SyncTemplateSizes();
                            ClampTemplatePosition();
                        }
                    }
                    RequestSaveSettings();
                }
            };

            BrowseLogoImageCommand = new RelayCommand(BrowseLogoImage);
            // `Enum.TryParse` here is case-sensitive. Null or unknown names leave `LogoPosition`
            // unchanged, while a numeric string such as "3" also parses to the matching underlying
            // value.
            SetLogoPositionCommand = new RelayCommand<string>(pos =>
            {
                if (Enum.TryParse<LogoPosition>(pos, out var p)) LogoPosition = p;
            });
            ResetTemplatePositionCommand = new RelayCommand(ResetTemplatePosition);
            // Fills `AutoZoomEffects` before its selection command exists; this runs while
            // `_isInitialized` is still false, so it raises no saves.
            InitializeAutoZoomEffects();
            SelectAutoZoomEffectCommand = new RelayCommand<object>(SelectAutoZoomEffect);
            // The parameter is parsed with the invariant culture, so "1.5" reads the same on any
            // locale. The result is clamped: "2" becomes 1.80 and "1.0" becomes 1.15. Unparsable
            // or null parameters are ignored.
            SetAutoZoomPresetCommand = new RelayCommand<object>(param =>
            {
                if (param != null && double.TryParse(param.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                {
                    AutoZoomFactor = Math.Clamp(val, 1.15, 1.80);
                }
            });
            CloseTemplateCommand = new RelayCommand(CloseTemplate);

            // From here on the PropertyChanged handler acts on changes.
            _isInitialized = true;

            // `UpdateSafeTimeAsync` is started without being awaited, so the constructor goes
            // straight on to `ProtectTime` with the current clock.
            UpdateSafeTimeAsync();
            PeltaTix.Helpers.LicenseManager.ProtectTime(DateTime.Now);

            // Every minute, calls `ProtectTime` with the current time and re-raises the trial
            // status and Pro-features notifications.
            _antiTamperTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _antiTamperTimer.Tick += (s, e) =>
            {
                PeltaTix.Helpers.LicenseManager.ProtectTime(DateTime.Now);
                OnPropertyChanged(nameof(TrialStatusText));
                OnPropertyChanged(nameof(IsProFeaturesEnabled));
            };
            _antiTamperTimer.Start();

            // Repeats the online license check every 12 hours with the argument `false`.
            _onlineCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(12) };
            _onlineCheckTimer.Tick += async (s, e) =>
            {
                await CheckLicenseOnlineAsync(false);
            };
            _onlineCheckTimer.Start();

            // Sends a heartbeat every 10 minutes with the hardware id, Pro flag, license key, a
            // zero and the status "active", then hands the response to `ProcessHeartbeatResponse`.
            // Network or parsing errors are swallowed, so a failed heartbeat only skips that
            // interval.
            _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            _heartbeatTimer.Tick += async (s, e) =>
            {
                try
                {
                    string hwid = HardwareIdHelper.GetHardwareId();
                    var response = await OnlineLicenseService.SendHeartbeatAsync(
                        hwid,
                        IsProVersion,
                        LicenseKey,
                        0,
                        "active");
                    ProcessHeartbeatResponse(response);
                }
                catch { }
            };
            _heartbeatTimer.Start();

            // An immediate online check with `false` is started without being awaited. A second
            // check with the method's default argument runs on a worker thread after a 3-second
            // delay, following `WindowHelper.ApplyIcon`.
            _ = CheckLicenseOnlineAsync(false);
            Task.Run(async () =>
            {
                WindowHelper.ApplyIcon();
                await Task.Delay(3000);
                _ = CheckLicenseOnlineAsync();
            });

            // Fills the library list once the output path and settings are in place.
            RefreshLibrary();
        }
    }
}
