/*
 * Turns the view model's live properties into two kinds of snapshot and runs the overlays used
 * during capture. SaveSettings copies almost every bound property into an AppSettings object and
 * writes it as JSON, first to a temporary file that then replaces the settings file.
 * PrepareRecordingConfigAsync copies the capture-related properties into a RecordingConfig and,
 * depending on which mode flag is set, fills config.Rect in device pixels. Depending on the mode
 * it may restore a window or ask the user to draw a region, and it returns null when no target can
 * be found. Mouse click feedback runs through one MouseHookHelper held in _mouseHook, and the
 * watermark overlay is built on the UI dispatcher from a config's pixel rectangle converted back
 * to logical units.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Services;
using PeltaTix.Views;
using System.Windows.Interop;
using MediaColor = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Any exception, whether from building the object or from the file calls, is caught and
        /// discarded, so the caller gets no signal and the previous settings file stays as it was.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                // Collections are copied with ToList, so the saved object holds its own lists
                // rather than the live ones. Ticker gradient entries are reduced to their Color
                // values. AuthorizedPhoneDevices comes from _mobileBridgeServer when one exists
                // and is otherwise an empty list. LastKnownTime is taken from SafeNow at the
                // moment of saving, not from a bound property.
                var settings = new AppSettings
                {
                    RecordingOutputPath = RecordingOutputPath,
                    VideoFormat = VideoFormat,
                    ScreenshotFormat = ScreenshotFormat,
                    RecordingFps = RecordingFps,
                    RecordingBitrate = RecordingBitrate,
                    IsHardwareEncodingEnabled = IsHardwareEncodingEnabled,
                    CaptureMouseCursor = CaptureMouseCursor,
                    ScreenshotDelaySeconds = ScreenshotDelaySeconds,
                    StartMinimized = StartMinimized,
                    ShowCountdown = ShowCountdown,
                    CaptureToolbar = CaptureToolbar,
                    CaptureDrawingTools = CaptureDrawingTools,
                    IsSystemAudioEnabled = IsSystemAudioEnabled,
                    IsMicEnabled = IsMicEnabled,
                    IsWebcamEnabled = IsWebcamEnabled,
                    SelectedCamera = SelectedCamera,
                    SelectedMicrophone = SelectedMicrophone,
                    SelectedFrameType = SelectedFrameType,
                    CustomFramePath = CustomFramePath,
                    WebcamBorderColor = WebcamBorderColor,
                    WebcamBorderThickness = WebcamBorderThickness,
                    WebcamGlowIntensity = WebcamGlowIntensity,
                    ThemeName = ThemeName,
                    StreamPlatform = StreamPlatform,
                    StreamServerUrl = StreamServerUrl,
                    StreamKey = StreamKey,
                    YouTubeStreamKey = YouTubeStreamKey,
                    FacebookStreamKey = FacebookStreamKey,
                    TwitterStreamKey = TwitterStreamKey,
                    TwitchStreamKey = TwitchStreamKey,
                    TikTokStreamKey = TikTokStreamKey,
                    KickStreamKey = KickStreamKey,
                    LinkedInStreamKey = LinkedInStreamKey,
                    RumbleStreamKey = RumbleStreamKey,
                    CustomStreamKey = CustomStreamKey,
                    CustomServerUrl = CustomServerUrl,
                    StreamResolutionIndex = StreamResolutionIndex,
                    StreamBitrate = StreamBitrate,
                    StreamScreen = StreamScreen,
                    StreamCamera = StreamCamera,
                    StreamDesktopAudio = StreamDesktopAudio,
                    StreamAudioEnabled = StreamAudioEnabled,
                    StreamFpsIndex = StreamFpsIndex,
                    StreamCustomFps = StreamCustomFps,
                    StreamCustomWidth = StreamCustomWidth,
                    StreamCustomHeight = StreamCustomHeight,
                    IsStreamZeroLatency = IsStreamZeroLatency,
                    StreamEncoderIndex = StreamEncoderIndex,
                    StreamAudioBitrateIndex = StreamAudioBitrateIndex,
                    IsStreamVideoSource = IsStreamVideoSource,
                    StreamVideoPlaylist = StreamVideoPlaylist.ToList(),
                    IsStreamLoop = IsStreamLoop,
                    IsStreamRandom = IsStreamRandom,
                    StreamDesktopAudioVolume = StreamDesktopAudioVolume,
                    StreamMicVolume = StreamMicVolume,
                    IsStreamDesktopAudioMuted = IsStreamDesktopAudioMuted,
                    IsStreamMicMuted = IsStreamMicMuted,
                    IsRecordStreamToDiskEnabled = IsRecordStreamToDiskEnabled,
                    IsNoiseReductionEnabled = IsNoiseReductionEnabled,
                    NoiseReductionLevel = NoiseReductionLevel,
                    CopyToClipboard = CopyToClipboard,
                    PlayCaptureSound = PlayCaptureSound,
                    PlayRecordingSound = PlayRecordingSound,
                    IsMouseClickSoundEnabled = IsMouseClickSoundEnabled,
                    IsMouseClickVisualEnabled = IsMouseClickVisualEnabled,
                    MouseClickColor = MouseClickColor,
                    MouseClickStyle = MouseClickStyle,
                    MouseClickVolume = MouseClickVolume,
                    IsRecordlyAutoZoomEnabled = IsRecordlyAutoZoomEnabled,
                    AutoZoomFactor = AutoZoomFactor,
                    AutoZoomSpeed = AutoZoomSpeed,
                    AutoZoomIdleResetSeconds = AutoZoomIdleResetSeconds,
                    AutoZoomFollowCursor = AutoZoomFollowCursor,
                    AutoZoomShowClickRipple = AutoZoomShowClickRipple,
                    AutoZoomEffect = SelectedAutoZoomEffect,
                    IsLogoEnabled = IsLogoEnabled,
                    LogoImagePath = LogoImagePath,
                    LogoPosition = LogoPosition,
                    LogoAnimation = LogoAnimation,
                    LogoX = LogoX,
                    LogoY = LogoY,
                    LogoOpacity = LogoOpacity,
                    IsTickerEnabled = IsTickerEnabled,
                    TickerBadge = TickerBadge,
                    TickerMain = TickerMain,
                    TickerBackgroundColors = TickerGradientColors.Select(g => g.Color).ToList(),
                    TickerFontFamily = TickerFontFamily,
                    TickerBadgeFontFamily = TickerBadgeFontFamily,
                    TickerOpacity = TickerOpacity,
                    TickerPosition = TickerPosition,
                    TickerSpeed = TickerSpeed,
                    TickerDirection = TickerDirection,
                    TickerWidth = TickerWidth,
                    TickerHeight = TickerHeight,
                    TickerX = TickerX,
                    TickerY = TickerY,
                    TickerBorderColor = TickerBorderColor,
                    TickerBorderThickness = TickerBorderThickness,
                    IsTickerShadowEnabled = IsTickerShadowEnabled,
                    TickerBadgeColor = TickerBadgeColor,
                    TickerBadgeTextColor = TickerBadgeTextColor,
                    TickerFontSize = TickerFontSize,
                    TickerBadgeFontSize = TickerBadgeFontSize,
                    TickerBadgeVerticalOffset = TickerBadgeVerticalOffset,
                    TickerMainVerticalOffset = TickerMainVerticalOffset,
                    TickerBadgeWidth = TickerBadgeWidth,
                    TickerBadgeHeight = TickerBadgeHeight,
                    IsLogoShadowEnabled = IsLogoShadowEnabled,
                    LogoSize = LogoSize,
                    BadgeAnimation = BadgeAnimation,
                    // Hotkeys
                    StartStopKey = StartStopKey,
                    StartStopModifiers = StartStopModifiers,
                    PauseResumeKey = PauseResumeKey,
                    PauseResumeModifiers = PauseResumeModifiers,
                    StopRecordingKey = StopRecordingKey,
                    StopRecordingModifiers = StopRecordingModifiers,
                    ScreenshotKey = ScreenshotKey,
                    ScreenshotModifiers = ScreenshotModifiers,
                    RegionScreenshotKey = RegionScreenshotKey,
                    RegionScreenshotModifiers = RegionScreenshotModifiers,
                    DrawKey = DrawKey,
                    DrawModifiers = DrawModifiers,
                    WebcamKey = WebcamKey,
                    WebcamModifiers = WebcamModifiers,
                    MicKey = MicKey,
                    MicModifiers = MicModifiers,
                    SystemAudioKey = SystemAudioKey,
                    SystemAudioModifiers = SystemAudioModifiers,
                    StreamToggleKey = StreamToggleKey,
                    StreamToggleModifiers = StreamToggleModifiers,
                    MouseHighlightKey = MouseHighlightKey,
                    MouseHighlightModifiers = MouseHighlightModifiers,
                    // Drawing tools
                    CanvasPenKey = CanvasPenKey,
                    CanvasPenModifiers = CanvasPenModifiers,
                    CanvasHighlighterKey = CanvasHighlighterKey,
                    CanvasHighlighterModifiers = CanvasHighlighterModifiers,
                    CanvasRectKey = CanvasRectKey,
                    CanvasRectModifiers = CanvasRectModifiers,
                    CanvasCircleKey = CanvasCircleKey,
                    CanvasCircleModifiers = CanvasCircleModifiers,
                    CanvasArrowKey = CanvasArrowKey,
                    CanvasArrowModifiers = CanvasArrowModifiers,
                    CanvasLineKey = CanvasLineKey,
                    CanvasLineModifiers = CanvasLineModifiers,
                    CanvasTextKey = CanvasTextKey,
                    CanvasTextModifiers = CanvasTextModifiers,
                    CanvasEraserKey = CanvasEraserKey,
                    CanvasEraserModifiers = CanvasEraserModifiers,
                    CanvasCursorKey = CanvasCursorKey,
                    CanvasCursorModifiers = CanvasCursorModifiers,
                    CanvasColorKey = CanvasColorKey,
                    CanvasColorModifiers = CanvasColorModifiers,
                    CanvasUndoKey = CanvasUndoKey,
                    CanvasUndoModifiers = CanvasUndoModifiers,
                    CanvasClearKey = CanvasClearKey,
                    CanvasClearModifiers = CanvasClearModifiers,
                    IsDeviceBanned = IsDeviceBanned,
                    BanReason = BanReason,
                    IsProVersion = IsProVersion,
                    LicenseKey = LicenseKey,
                    LicenseExpiryDate = LicenseExpiryDate,
                    LastLicenseCheckDate = LastLicenseCheckDate,
                    InstallDate = InstallDate,
                    LastKnownTime = SafeNow,
                    ToolbarX = ToolbarX,
                    ToolbarY = ToolbarY,
                    WebcamX = WebcamX,
                    WebcamY = WebcamY,
                    WebcamScale = WebcamScale,
                    AiVideoApiKey = AiVideoApiKey,
                    AiAudioApiKey = AiAudioApiKey,
                    // Smart Templates
                    ActiveTemplate = ActiveTemplate,
                    FootballTeamA = FootballTeamA,
                    FootballTeamB = FootballTeamB,
                    FootballScoreA = FootballScoreA,
                    FootballScoreB = FootballScoreB,
                    CricketRuns = CricketRuns,
                    CricketWickets = CricketWickets,
                    CricketOvers = CricketOvers,
                    NewsHeadline = NewsHeadline,
                    NewsSubHeader = NewsSubHeader,
                    GameTitle = GameTitle,
                    PlayerRank = PlayerRank,
                    GameScore = GameScore,
                    HostName = HostName,
                    GuestName = GuestName,
                    ShowTopic = ShowTopic,
                    MarketAsset = MarketAsset,
                    MarketPrice = MarketPrice,
                    MarketChange = MarketChange,
                    TemplateScale = TemplateScale,
                    TemplateX = TemplateX,
                    TemplateY = TemplateY,
                    FootballColorA = FootballColorA,
                    FootballColorB = FootballColorB,
                    FootballBgColor = FootballBgColor,
                    FootballTeamTextColor = FootballTeamTextColor,
                    CricketAccentColor = CricketAccentColor,
                    CricketBgColor = CricketBgColor,
                    CricketTextColor = CricketTextColor,
                    NewsHeaderColor = NewsHeaderColor,
                    NewsSubColor = NewsSubColor,
                    NewsHeadlineTextColor = NewsHeadlineTextColor,
                    GamingAccentColor = GamingAccentColor,
                    GamingBgColor = GamingBgColor,
                    GamingTextColor = GamingTextColor,
                    TalkShowAccentColor = TalkShowAccentColor,
                    TalkShowBgColor = TalkShowBgColor,
                    TalkShowTextColor = TalkShowTextColor,
                    MarketPriceColor = MarketPriceColor,
                    MarketBgColor = MarketBgColor,
                    MarketTextColor = MarketTextColor,
                    TemplateWidthPercent = TemplateWidthPercent,
                    TemplateHeightPercent = TemplateHeightPercent,
                    TemplateWidthMode = TemplateWidthMode,
                    TemplateTextColor = TemplateTextColor,
                    TemplateAccentColor = TemplateAccentColor,
                    TemplateBorderColor = TemplateBorderColor,
                    TemplateBorderThickness = TemplateBorderThickness,
                    TemplateCornerRadius = TemplateCornerRadius,
                    TemplateFontFamily = TemplateFontFamily,
                    TemplateFontSize = TemplateFontSize,
                    TemplateWidth = TemplateWidth,
                    TemplateHeight = TemplateHeight,
                    PhonePairingCode = PhonePairingCode,
                    AuthorizedPhoneDevices = _mobileBridgeServer?.AuthorizedDevices.ToList() ?? new List<string>()
                };

                // The folder is created first because File.WriteAllText does not create missing
                // directories and would throw.
                if (!Directory.Exists(_appDataFolder)) Directory.CreateDirectory(_appDataFolder);
                var json = JsonSerializer.Serialize(settings);
                // The full JSON goes to a sibling .tmp file and is then moved over the real file
                // with overwrite. If writing stops halfway, only the temporary file is damaged and
                // the last complete settings file survives.
                var tmpFile = _settingsFile + ".tmp";
                File.WriteAllText(tmpFile, json);
                File.Move(tmpFile, _settingsFile, overwrite: true);
            }
            catch { }
        }
        /// <summary>
        /// Returns null in only two cases: window mode with no selected handle, or region and
        /// fixed-size mode when no region is chosen. Both cases set StatusText first, and callers
        /// must treat null as "do not start". The method is async because restoring a minimized
        /// window waits half a second before its bounds are read.
        /// </summary>
        private async Task<RecordingConfig?> PrepareRecordingConfigAsync(bool skipModeSetup = false)
        {
            // FrameRate and VideoBitrate fall back to 60 and 8000 when the stored values are zero
            // or negative; for example, RecordingFps 0 becomes 60 while 30 stays 30. Mode is
            // picked from the first true flag in the order FullScreen, FullScreenNoTaskbar,
            // Window, and any other combination maps to Region. The mode branches below may then
            // overwrite it.
            var config = new RecordingConfig
            {
                RecordSystemAudio = IsSystemAudioEnabled,
                RecordMicrophone = IsMicEnabled,
                SelectedMicrophone = SelectedMicrophone ?? "",
                RecordWebcam = IsWebcamEnabled,
                Mode = IsFullScreenMode ? RecordingMode.FullScreen : (IsFullScreenNoTaskbar ? RecordingMode.FullScreenNoTaskbar : (IsWindowMode ? RecordingMode.Window : (IsFixedSizeMode ? RecordingMode.Region : RecordingMode.Region))),
                IsNoiseReductionEnabled = IsNoiseReductionEnabled,
                NoiseReductionLevel = NoiseReductionLevel,
                IsMouseClickSoundEnabled = IsMouseClickSoundEnabled,
                MouseClickVolume = MouseClickVolume,
                IsMouseClickVisualEnabled = IsMouseClickVisualEnabled,
                MouseClickColor = MouseClickColor,
                MouseClickStyle = MouseClickStyle,
                IsRecordlyAutoZoomEnabled = IsRecordlyAutoZoomEnabled,
                AutoZoomFactor = AutoZoomFactor,
                AutoZoomSpeed = AutoZoomSpeed,
                AutoZoomIdleResetSeconds = AutoZoomIdleResetSeconds,
                AutoZoomFollowCursor = AutoZoomFollowCursor,
                AutoZoomShowClickRipple = AutoZoomShowClickRipple,
                AutoZoomEffect = SelectedAutoZoomEffect,
                FrameRate = RecordingFps > 0 ? RecordingFps : 60,
                VideoBitrate = RecordingBitrate > 0 ? RecordingBitrate : 8000,
                IsHardwareEncodingEnabled = IsHardwareEncodingEnabled,
                CaptureMouseCursor = CaptureMouseCursor,
                IsLogoEnabled = IsLogoEnabled,
                LogoImagePath = LogoImagePath,
                LogoPosition = LogoPosition,
                LogoAnimation = LogoAnimation,
                LogoX = LogoX,
                LogoY = LogoY,
                LogoOpacity = LogoOpacity,
                IsTickerEnabled = IsTickerEnabled,
                TickerBadge = TickerBadge,
                TickerMain = TickerMain,
                TickerBackgroundColors = TickerGradientColors.Select(g => g.Color).ToList(),
                TickerFontFamily = TickerFontFamily,
                TickerBadgeFontFamily = TickerBadgeFontFamily,
                TickerOpacity = TickerOpacity,
                TickerPosition = TickerPosition,
                TickerSpeed = TickerSpeed,
                TickerAnimation = TickerAnimation,
                TickerDirection = TickerDirection,
                TickerWidth = TickerWidth,
                TickerHeight = TickerHeight,
                TickerX = TickerX,
                TickerY = TickerY,
                TickerBorderColor = TickerBorderColor,
                TickerBorderThickness = TickerBorderThickness,
                IsTickerShadowEnabled = IsTickerShadowEnabled,
                TickerBadgeColor = TickerBadgeColor,
                TickerBadgeTextColor = TickerBadgeTextColor,
                TickerFontSize = TickerFontSize,
                TickerBadgeFontSize = TickerBadgeFontSize,
                IsLogoShadowEnabled = IsLogoShadowEnabled,
                LogoSize = LogoSize,
                BadgeAnimation = BadgeAnimation,
                // Smart Templates
                ActiveTemplate = ActiveTemplate,
                FootballTeamA = FootballTeamA,
                FootballTeamB = FootballTeamB,
                FootballScoreA = FootballScoreA,
                FootballScoreB = FootballScoreB,
                CricketRuns = CricketRuns,
                CricketWickets = CricketWickets,
                CricketOvers = CricketOvers,
                NewsHeadline = NewsHeadline,
                NewsSubHeader = NewsSubHeader,
                GameTitle = GameTitle,
                PlayerRank = PlayerRank,
                GameScore = GameScore,
                HostName = HostName,
                GuestName = GuestName,
                ShowTopic = ShowTopic,
                MarketAsset = MarketAsset,
                MarketPrice = MarketPrice,
                MarketChange = MarketChange,
                FootballColorA = FootballColorA,
                FootballColorB = FootballColorB,
                FootballBgColor = FootballBgColor,
                FootballTeamTextColor = FootballTeamTextColor,
                CricketAccentColor = CricketAccentColor,
                CricketBgColor = CricketBgColor,
                CricketTextColor = CricketTextColor,
                NewsHeaderColor = NewsHeaderColor,
                NewsSubColor = NewsSubColor,
                NewsHeadlineTextColor = NewsHeadlineTextColor,
                GamingAccentColor = GamingAccentColor,
                GamingBgColor = GamingBgColor,
                GamingTextColor = GamingTextColor,
                TalkShowAccentColor = TalkShowAccentColor,
                TalkShowBgColor = TalkShowBgColor,
                TalkShowTextColor = TalkShowTextColor,
                MarketPriceColor = MarketPriceColor,
                MarketBgColor = MarketBgColor,
                MarketTextColor = MarketTextColor,
                TemplateScale = TemplateScale,
                TemplateX = TemplateX,
                TemplateY = TemplateY,
                TemplateWidthPercent = TemplateWidthPercent,
                TemplateHeightPercent = TemplateHeightPercent,
                TemplateWidthMode = TemplateWidthMode,
                TemplateTextColor = TemplateTextColor,
                TemplateAccentColor = TemplateAccentColor,
                TemplateBorderColor = TemplateBorderColor,
                TemplateBorderThickness = TemplateBorderThickness,
                TemplateCornerRadius = TemplateCornerRadius,
                TemplateFontFamily = TemplateFontFamily,
                TemplateFontSize = TemplateFontSize,
                TemplateWidth = TemplateWidth,
                TemplateHeight = TemplateHeight
            };

            // With skipModeSetup no rectangle is computed here and the empty-rectangle fallback at
            // the end is skipped too. Config.Rect therefore stays whatever the new RecordingConfig
            // holds, and no window is restored and no selection dialog opens.
            if (skipModeSetup)
            {
                return config;
            }

            // The branches are tested in this order, so when several mode flags are true the
            // earliest one decides how the rectangle is built.
            if (IsFullScreenMode)
            {
                // SystemParameters.PrimaryScreenWidth gives DIPs, but ScreenRecorderLib needs physical pixels
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                // These start out in DIPs and stay that way if the main window has no presentation
                // source.
                double screenHeight = SystemParameters.PrimaryScreenHeight;

                // Get DPI scaling factors
                var mainWindow = System.Windows.Application.Current?.MainWindow;
                var source = mainWindow != null ? PresentationSource.FromVisual(mainWindow) : null;
                // M11 and M22 of TransformToDevice are the horizontal and vertical scale factors.
                // At 150 percent scaling, a 1280 by 720 DIP screen becomes 1920 by 1080 pixels.
                if (source?.CompositionTarget != null)
                {
                    double dpiX = source.CompositionTarget.TransformToDevice.M11;
                    double dpiY = source.CompositionTarget.TransformToDevice.M22;
                    screenWidth = SystemParameters.PrimaryScreenWidth * dpiX;
                    screenHeight = SystemParameters.PrimaryScreenHeight * dpiY;
                }

                // The origin is fixed at 0,0, so this covers the primary screen only.
                config.Rect = new Rect(0, 0, screenWidth, screenHeight);
            }
            else if (IsWindowMode)
            {
                // A zero handle means no window has been chosen. Returning null here stops the
                // recording from starting, and the status line tells the user why.
                if (SelectedWindow.Handle == IntPtr.Zero)
                {
                    StatusText = "Please select a window.";
                    return null;
                }
                config.WindowHandle = SelectedWindow.Handle;

                // A minimized window is restored first, and the half-second wait lets the bounds
                // below be read after the restore rather than from the minimized state.
                if (WindowHelper.IsMinimized(SelectedWindow.Handle))
                {
                    WindowHelper.RestoreWindow(SelectedWindow.Handle);
                    await Task.Delay(500); // Wait for animation
                }

                // The bounds from WindowHelper go into config.Rect as they are, with no DPI
                // scaling in this branch.
                var windowRect = WindowHelper.GetWindowBounds(SelectedWindow.Handle);
                config.Rect = new Rect(windowRect.Left, windowRect.Top, windowRect.Width, windowRect.Height);
            }
            else if (IsRegionMode || IsFixedSizeMode)
            {
                // selectionMade records whether any source has produced a region; selectedRegion
                // stays Rect.Empty until one does.
                bool selectionMade = false;
                Rect selectedRegion = Rect.Empty;

                // Only free region mode may reuse a preset CustomSelectedRect. Fixed-size mode
                // always opens the selection window.
                if (IsRegionMode)
                {
                    // Check if we have a pre-set custom region
                    if (!CustomSelectedRect.IsEmpty)
                    {
                        selectedRegion = CustomSelectedRect;
                        selectionMade = true;
                    }
                }

                // Dispatcher.Invoke runs synchronously on the UI thread, so the modal dialog
                // blocks until the user is done. The locals set inside the lambda can then be read
                // right after it.
                if (!selectionMade)
                {
                    // Hide main window during selection
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (System.Windows.Application.Current.MainWindow != null)
                        {
                            var mainWindow = System.Windows.Application.Current.MainWindow;
                            var originalVisibility = mainWindow.Visibility;
                            // The main window is hidden while the user selects, and the finally
                            // block restores its earlier visibility even if the dialog throws.
                            mainWindow.Visibility = System.Windows.Visibility.Hidden;

                            try
                            {
                                var selectionWindow = new SelectionWindow();
                                // In fixed-size mode the selection window is limited to a
                                // FixedSizeWidth by FixedSizeHeight rectangle.
                                if (IsFixedSizeMode)
                                {
                                    selectionWindow.IsFixedSize = true;
                                    selectionWindow.FixedSize = new Size(FixedSizeWidth, FixedSizeHeight);
                                }

                                // ShowDialog returns a nullable bool, and only an explicit true
                                // counts as a selection; closing or cancelling leaves
                                // selectionMade false.
                                if (selectionWindow.ShowDialog() == true)
                                {
                                    selectedRegion = selectionWindow.SelectedRegion;
                                    selectionMade = true;
                                }
                            }
                            finally
                            {
                                mainWindow.Visibility = originalVisibility;
                            }
                        }
                    });
                }

                // This also catches the case where there is no main window: the dialog never opens
                // and the method returns null.
                if (!selectionMade)
                {
                    StatusText = "Selection Cancelled";
                    return null;
                }

                // Apply DPI scaling to the selected region
                var mainWindow2 = System.Windows.Application.Current?.MainWindow;
                var source2 = mainWindow2 != null ? PresentationSource.FromVisual(mainWindow2) : null;
                // The selection is in DIPs, and both origin and size are scaled to pixels. At 125
                // percent, a region at 100,80 with size 800 by 600 becomes 125,100 with size 1000
                // by 750. A preset CustomSelectedRect goes through the same scaling, so it is
                // treated as DIPs too.
                if (source2?.CompositionTarget != null)
                {
                    double dpiX = source2.CompositionTarget.TransformToDevice.M11;
                    double dpiY = source2.CompositionTarget.TransformToDevice.M22;
                    selectedRegion = new Rect(
                        selectedRegion.X * dpiX,
                        selectedRegion.Y * dpiY,
                        selectedRegion.Width * dpiX,
                        selectedRegion.Height * dpiY
                    );
                }

                config.Rect = selectedRegion;
                // Mode is set to Region for both free and fixed-size selection.
                config.Mode = RecordingMode.Region;
            }
            else if (IsFullScreenNoTaskbar)
            {
                config.Mode = RecordingMode.FullScreenNoTaskbar;
                // Capture full screen excluding taskbar; WorkArea is in DIPs and is scaled to
                // physical pixels like the branches above.
                var mainWindow3 = System.Windows.Application.Current?.MainWindow;
                var source3 = mainWindow3 != null ? PresentationSource.FromVisual(mainWindow3) : null;
                // Rect.Transform scales both the position and the size of the work area. Without a
                // presentation source, Matrix.Identity leaves the work area in DIPs.
                config.Rect = Rect.Transform(SystemParameters.WorkArea, source3?.CompositionTarget?.TransformToDevice ?? Matrix.Identity);
            }

            // This catches Rect.Empty and a default zero rectangle, for example when no mode flag
            // matched. It falls back to the primary screen size in pixels. A rectangle with only one
            // non-positive side is passed on as it is.
            if (config.Rect.IsEmpty || (config.Rect.Width <= 0 && config.Rect.Height <= 0))
            {
                // Both a selected rectangle and a computed screen rectangle skip this when they
                // have at least one positive side.
                config.Rect = PrimaryScreenPixelRect();
            }

            return config;
        }

        /// <summary>
        /// The primary screen's size in device pixels at origin 0,0, with WPF's primary-screen
        /// size when no primary screen is reported.
        /// </summary>
        private static Rect PrimaryScreenPixelRect() => new Rect(0, 0,
            System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Width ?? (int)SystemParameters.PrimaryScreenWidth,
            System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Height ?? (int)SystemParameters.PrimaryScreenHeight);


        /// <summary>
        /// No target mode is passed, so ExecuteCapture alone decides what the screenshot covers.
        /// </summary>
        private async Task CaptureScreenshot()
        {
            await ExecuteCapture(targetMode: null);
        }

        /// <summary>
        /// If neither sound nor visual feedback is enabled, any running hook is removed. Otherwise
        /// an existing hook is kept as it is, so calling this twice never installs a second hook.
        /// </summary>
        private void StartMouseFeedback()
        {
            bool anyEnabled = IsMouseClickSoundEnabled || IsMouseClickVisualEnabled;
            if (!anyEnabled)
            {
                StopMouseFeedback();
                return;
            }

            // If already active, skip re-creating
            if (_mouseHook != null) return;

            // One handler is attached and reads the feedback flags, volume, color and style at the
            // moment of each click. Changing those settings while the hook runs takes effect on
            // the next click without rebuilding the hook.
            _mouseHook = new MouseHookHelper();
            _mouseHook.MouseClicked += (s, p) =>
            {
                // Feedback is held back only while a recording is paused, and a volume of 0 turns
                // off the sound. When recording, the block below applies the same rule with the
                // pause state alone deciding.
                bool playSound = IsMouseClickSoundEnabled && MouseClickVolume > 0 && (!IsRecording || !IsPaused);
                bool showVisual = IsMouseClickVisualEnabled && (!IsRecording || !IsPaused);

                if (IsRecording)
                {
                    playSound = IsMouseClickSoundEnabled && MouseClickVolume > 0 && !IsPaused;
                    showVisual = IsMouseClickVisualEnabled && !IsPaused;
                }

                if (playSound)
                {
                    // The volume is divided by 100 before it is passed on, so 75 becomes 0.75.
                    PlaySound("Mouse Click.wav", MouseClickVolume / 100.0);
                }

                // The overlay window is created through BeginInvoke, which queues the work on the
                // UI dispatcher without making the hook callback wait for it.
                if (showVisual)
                {
                    // Invoke on UI thread
                    System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        // Any exception while building or showing the overlay is dropped, so a
                        // failure on one click does not reach the dispatcher.
                        try
                        {
                            // Each click gets its own overlay window, set up with the current
                            // color and style before it is placed.
                            var overlay = new PeltaTix.Views.MouseClickOverlay();
                            overlay.SetColor(MouseClickColor);
                            overlay.SetStyle(MouseClickStyle);

                            // Convert device pixels to logical units
                            var window = System.Windows.Application.Current?.MainWindow;
                            var source = window != null ? PresentationSource.FromVisual(window) : null;
                            // Click points are in device pixels and are divided by the scale to
                            // get logical units. At 150 percent, a click at 900,600 is placed at
                            // 600,400; without a source the raw point is used.
                            if (source?.CompositionTarget != null)
                            {
                                double scaleX = source.CompositionTarget.TransformToDevice.M11;
                                double scaleY = source.CompositionTarget.TransformToDevice.M22;
                                overlay.MoveTo(p.X / scaleX, p.Y / scaleY);
                            }
                            else
                            {
                                overlay.MoveTo(p.X, p.Y);
                            }
                            overlay.Show();
                        }
                        catch { }
                    }));
                }
            };
            // Start is called only after the handler is attached, so no click arrives before there
            // is a subscriber.
            _mouseHook.Start();
        }

        /// <summary>
        /// Stops and disposes the hook, then clears the field so the next StartMouseFeedback builds
        /// a new one. It does nothing when no hook exists.
        /// </summary>
        private void StopMouseFeedback()
        {
            if (_mouseHook != null)
            {
                _mouseHook.Stop();
                _mouseHook.Dispose();
                _mouseHook = null;
            }
        }

        /// <summary>
        /// Unlike StartMouseFeedback, this always tears down the hook and builds it again, so it
        /// picks up a fresh hook after settings change. No hook is started while a recording is
        /// paused.
        /// </summary>
        private void UpdateMouseFeedback()
        {
            StopMouseFeedback();
            
            if (IsMouseClickSoundEnabled || IsMouseClickVisualEnabled)
            {
                // If recording and paused, don't start
                if (!IsRecording || !IsPaused)
                {
                    StartMouseFeedback();
                }
            }
            // Sync button visual state on toolbar
            _toolbarWindow?.SetMouseFeedbackEnabled(IsMouseClickSoundEnabled || IsMouseClickVisualEnabled);
        }


        /// <summary>
        /// Closes the highlight overlay and drops the reference; nothing happens when none is open.
        /// </summary>
        private void StopRegionHighlight()
        {
            _regionHighlightOverlay?.Close();
            _regionHighlightOverlay = null;
        }

        /// <summary>
        /// Does nothing when HasVisibleOverlayContent reports nothing to show. The work runs
        /// synchronously on the UI dispatcher, so the overlay exists by the time this returns.
        /// </summary>
        private void StartWatermark(RecordingConfig config)
        {
            if (!HasVisibleOverlayContent())
            {
                return;
            }

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // An existing overlay is only refreshed through UpdateWatermarkOverlay; it is
                    // not placed again from this config's rectangle, and StartControlOverlay is
                    // not called again.
                    if (_watermarkOverlay != null)
                    {
                        UpdateWatermarkOverlay();
                        return;
                    }

                    _watermarkOverlay = new WatermarkOverlay();
                    // With the view model as DataContext, overlay bindings read the same
                    // properties the main window edits.
                    _watermarkOverlay.DataContext = this; // Bind to ViewModel

                    // Convert Device pixels to Logical units for WPF Window
                    double x = config.Rect.X;
                    double y = config.Rect.Y;
                    double w = config.Rect.Width;
                    double h = config.Rect.Height;

                    // Use MainWindow's VisualTreeHelper to get DPI safely
                    // PresentationSource might be null if called from thread context or early init
                    DpiScale dpi;
                    var mainWindow = System.Windows.Application.Current?.MainWindow;
                    if (mainWindow != null)
                    {
                        // Without a main window the scale falls back to 1.0, which leaves the
                        // pixel values unchanged.
                        dpi = VisualTreeHelper.GetDpi(mainWindow);
                    }
                    else
                    {
                        dpi = new DpiScale(1.0, 1.0);
                    }

                    double scaleX = dpi.DpiScaleX;
                    double scaleY = dpi.DpiScaleY;

                    // This reverses the pixel scaling done in PrepareRecordingConfigAsync. A
                    // 0,0,1920,1080 rectangle at scale 1.5 becomes 0,0,1280,720 in logical units.
                    double logicalX = x / scaleX;
                    double logicalY = y / scaleY;
                    double logicalW = w / scaleX;
                    double logicalH = h / scaleY;

                    _watermarkOverlay.UpdateConfig(config, logicalX, logicalY, logicalW, logicalH);
                    _watermarkOverlay.Show();
                    // The floating control overlay starts only when a new watermark overlay is
                    // created here.
                    StartControlOverlay(); // Show floating control buttons
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Hide and Close are each wrapped on their own, so Close is still tried if Hide throws,
        /// and the reference is cleared either way. UpdateControlOverlayState runs even when no
        /// overlay existed.
        /// </summary>
        private void StopWatermark()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (_watermarkOverlay != null)
                {
                    try { _watermarkOverlay.Hide(); } catch { }
                    try { _watermarkOverlay.Close(); } catch { }
                    _watermarkOverlay = null;
                }

                UpdateControlOverlayState(); // Update button icons
            });
        }
    }
}
