/*
 * Restores the main view model's saved state from a JSON settings file and switches the
 * application's colour theme at run time. LoadSettings reads the file into an AppSettings object
 * and copies each field onto a view-model property, using built-in defaults where the stored value
 * is missing, zero or out of range. It also registers change handlers on the ticker gradient
 * colours, works out whether the Pro features stay unlocked, and fills the phone bridge's list of
 * authorized devices. ApplyTheme loads a theme resource dictionary and updates the application's
 * brushes in place where it can. It then swaps the dictionary into the merged set and tells
 * listeners that the theme changed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PeltaTix.Models;
using PeltaTix.Helpers;
using PeltaTix.Services;
using PeltaTix.Views;
using System.Windows.Threading;

namespace PeltaTix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
        /// <summary>
        /// Reads _settingsFile and copies the stored values onto this view model's properties, in
        /// the order the dependent steps need. When the file is missing, it only records the
        /// install date and the last known time. The whole body sits inside a catch-all, so a read
        /// error or bad JSON ends the load silently. Any properties assigned before the failure
        /// keep their new values, and the rest keep whatever they held before.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsFile))
                {
                    var json = File.ReadAllText(_settingsFile);
                    // A file holding the JSON literal null deserializes to null, which the check
                    // below skips. In that case nothing is loaded, and the install date is not set
                    // either.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    
                    if (settings != null)
                    {
                        // Text settings are only taken when non-empty, so an empty or missing
                        // field keeps the property's current value instead of blanking it.
                        if (!string.IsNullOrEmpty(settings.RecordingOutputPath)) RecordingOutputPath = settings.RecordingOutputPath;
                        if (!string.IsNullOrEmpty(settings.VideoFormat)) VideoFormat = settings.VideoFormat;
                        if (!string.IsNullOrEmpty(settings.ScreenshotFormat)) ScreenshotFormat = settings.ScreenshotFormat;
                        // Zero or negative values count as unset. A stored 0 fps becomes 60, and a
                        // bitrate of -1 becomes 8000.
                        RecordingFps = settings.RecordingFps > 0 ? settings.RecordingFps : 60;
                        RecordingBitrate = settings.RecordingBitrate > 0 ? settings.RecordingBitrate : 8000;
                        IsHardwareEncodingEnabled = settings.IsHardwareEncodingEnabled;
                        CaptureMouseCursor = settings.CaptureMouseCursor;
                        ScreenshotDelaySeconds = settings.ScreenshotDelaySeconds;
                        StartMinimized = settings.StartMinimized;
                        
                        ShowCountdown = settings.ShowCountdown;
                        CaptureToolbar = settings.CaptureToolbar;
                        CaptureDrawingTools = settings.CaptureDrawingTools;
                        IsSystemAudioEnabled = settings.IsSystemAudioEnabled;
                        IsMicEnabled = settings.IsMicEnabled;
                        // Webcam will start unchecked but remember device
                        if (!string.IsNullOrEmpty(settings.SelectedCamera)) SelectedCamera = settings.SelectedCamera;
                        if (!string.IsNullOrEmpty(settings.SelectedMicrophone)) SelectedMicrophone = settings.SelectedMicrophone;
                        SelectedFrameType = settings.SelectedFrameType;
                        if (!string.IsNullOrEmpty(settings.CustomFramePath)) CustomFramePath = settings.CustomFramePath;
                        if (settings.WebcamBorderColor != null) WebcamBorderColor = settings.WebcamBorderColor;
                        if (settings.WebcamBorderThickness >= 0) WebcamBorderThickness = settings.WebcamBorderThickness;
                        if (settings.WebcamGlowIntensity >= 0) WebcamGlowIntensity = settings.WebcamGlowIntensity;
// The stored name passes through NormalizeThemeName before assignment, so ThemeName holds the same
// normalized form that ApplyTheme uses.
if (!string.IsNullOrEmpty(settings.ThemeName)) ThemeName = NormalizeThemeName(settings.ThemeName);
                        
                        // Streaming
                        // 1. Load platform keys
                        if (!string.IsNullOrEmpty(settings.StreamPlatform)) _streamPlatform = settings.StreamPlatform;
                        // A missing key becomes an empty string rather than null, so the key
                        // properties never hold null after a load.
                        YouTubeStreamKey = settings.YouTubeStreamKey ?? "";
                        FacebookStreamKey = settings.FacebookStreamKey ?? "";
                        TwitterStreamKey = settings.TwitterStreamKey ?? "";
                        TwitchStreamKey = settings.TwitchStreamKey ?? "";
                        TikTokStreamKey = settings.TikTokStreamKey ?? "";
                        KickStreamKey = settings.KickStreamKey ?? "";
                        LinkedInStreamKey = settings.LinkedInStreamKey ?? "";
                        RumbleStreamKey = settings.RumbleStreamKey ?? "";
                        CustomStreamKey = settings.CustomStreamKey ?? "";
                        CustomServerUrl = settings.CustomServerUrl ?? "";
                        
                        // 2. Load active stream key and server URL
                        //    Saved server URL overrides preset (preserves user addition)
                        if (!string.IsNullOrEmpty(settings.StreamKey)) _streamKey = settings.StreamKey;
                        if (!string.IsNullOrEmpty(settings.StreamServerUrl))
                        {
                            _streamServerUrl = settings.StreamServerUrl;
                        }
                        else
                        {
                            // No saved URL — fall back to preset
                            ApplyPlatformPreset(_streamPlatform);
                        }
// Index-type settings are copied as stored, with no range check here.
StreamResolutionIndex = settings.StreamResolutionIndex;
                        if (!string.IsNullOrEmpty(settings.StreamBitrate)) StreamBitrate = settings.StreamBitrate;
                        StreamScreen = settings.StreamScreen;
                        StreamCamera = settings.StreamCamera;
                        StreamDesktopAudio = settings.StreamDesktopAudio;
                        if (!string.IsNullOrEmpty(settings.AiVideoApiKey)) AiVideoApiKey = settings.AiVideoApiKey;
                        if (!string.IsNullOrEmpty(settings.AiAudioApiKey)) AiAudioApiKey = settings.AiAudioApiKey;

                        StreamAudioEnabled = settings.StreamAudioEnabled;
                        StreamFpsIndex = settings.StreamFpsIndex;
                        if (!string.IsNullOrEmpty(settings.StreamCustomFps)) StreamCustomFps = settings.StreamCustomFps;
                        if (!string.IsNullOrEmpty(settings.StreamCustomWidth)) StreamCustomWidth = settings.StreamCustomWidth;
                        if (!string.IsNullOrEmpty(settings.StreamCustomHeight)) StreamCustomHeight = settings.StreamCustomHeight;
                        IsStreamZeroLatency = settings.IsStreamZeroLatency;
                        StreamEncoderIndex = settings.StreamEncoderIndex;
                        StreamAudioBitrateIndex = settings.StreamAudioBitrateIndex;
                        
                        IsStreamVideoSource = settings.IsStreamVideoSource;
                        if (settings.StreamVideoPlaylist != null)
                        {
                            // A saved playlist fully replaces the current one. A missing playlist
                            // (null) leaves the current entries alone, while an empty saved list
                            // clears them.
                            StreamVideoPlaylist.Clear();
                            foreach (var v in settings.StreamVideoPlaylist) StreamVideoPlaylist.Add(v);
                        }
                        IsStreamLoop = settings.IsStreamLoop;
                        IsStreamRandom = settings.IsStreamRandom;
                        
                        StreamDesktopAudioVolume = settings.StreamDesktopAudioVolume;
                        StreamMicVolume = settings.StreamMicVolume;
                        IsStreamDesktopAudioMuted = settings.IsStreamDesktopAudioMuted;
                        IsStreamMicMuted = settings.IsStreamMicMuted;
                        IsRecordStreamToDiskEnabled = settings.IsRecordStreamToDiskEnabled;
                        IsNoiseReductionEnabled = settings.IsNoiseReductionEnabled;
                        NoiseReductionLevel = settings.NoiseReductionLevel;
                        
                        CopyToClipboard = settings.CopyToClipboard;
                        PlayCaptureSound = settings.PlayCaptureSound;
                        PlayCaptureSound = settings.PlayCaptureSound;
                        PlayRecordingSound = settings.PlayRecordingSound;
                        IsMouseClickSoundEnabled = settings.IsMouseClickSoundEnabled;
                        IsMouseClickVisualEnabled = settings.IsMouseClickVisualEnabled;
                        if (!string.IsNullOrEmpty(settings.MouseClickColor)) MouseClickColor = settings.MouseClickColor;
                        MouseClickStyle = settings.MouseClickStyle;
                        // Positive volumes are kept, zero stays 0 (muted), and anything negative
                        // falls back to 100. For example, -5 loads as 100, and 0 loads as 0.
                        MouseClickVolume = settings.MouseClickVolume > 0 ? settings.MouseClickVolume : settings.MouseClickVolume == 0 ? 0 : 100;

                        // Recordly Auto Zoom
                        IsRecordlyAutoZoomEnabled = settings.IsRecordlyAutoZoomEnabled;
                        // The zoom factor must be above 1.0 to be accepted. A stored 1.0 or 0
                        // becomes 1.75, and a stored speed or idle time of 0 becomes 0.15 or 2.5
                        // seconds.
                        AutoZoomFactor = settings.AutoZoomFactor > 1.0 ? settings.AutoZoomFactor : 1.75;
                        AutoZoomSpeed = settings.AutoZoomSpeed > 0 ? settings.AutoZoomSpeed : 0.15;
                        AutoZoomIdleResetSeconds = settings.AutoZoomIdleResetSeconds > 0 ? settings.AutoZoomIdleResetSeconds : 2.5;
                        AutoZoomFollowCursor = settings.AutoZoomFollowCursor;
                        AutoZoomShowClickRipple = settings.AutoZoomShowClickRipple;
                        SelectedAutoZoomEffect = settings.AutoZoomEffect;

                        // Watermark
                        if (!string.IsNullOrEmpty(settings.LogoImagePath)) LogoImagePath = settings.LogoImagePath;
                        LogoPosition = settings.LogoPosition;
                        LogoAnimation = settings.LogoAnimation;
                        // Zero is read as unset for these fractions, so a stored 0 for X becomes
                        // 0.95 and a stored 0 for Y becomes 0.05. Opacity 0 likewise loads as 1.0.
                        LogoX = settings.LogoX != 0 ? settings.LogoX : 0.95;
                        LogoY = settings.LogoY != 0 ? settings.LogoY : 0.05;
                        LogoOpacity = settings.LogoOpacity != 0 ? settings.LogoOpacity : 1.0;
                        
                        if (!string.IsNullOrEmpty(settings.TickerBadge)) TickerBadge = settings.TickerBadge;
                        if (!string.IsNullOrEmpty(settings.TickerMain)) TickerMain = settings.TickerMain;
                        
                        // Load gradient colors W/ Fallback for old configs
                        if (settings.TickerBackgroundColors != null && settings.TickerBackgroundColors.Any())
                        {
                            // A non-empty saved list replaces the current colours. Each new item
                            // gets a PropertyChanged handler so that editing a colour redraws the
                            // watermark overlay and asks for the settings to be saved.
                            TickerGradientColors.Clear();
                            foreach (var c in settings.TickerBackgroundColors) 
                            {
                                var item = new GradientColorItem(c);
                                item.PropertyChanged += (s, e) => 
                                {
                                    UpdateWatermarkOverlay();
                                    RequestSaveSettings();
                                };
                                TickerGradientColors.Add(item);
                            }
                        }
                        else if (TickerGradientColors.Count == 0) 
                        {
                             // The two default colours are added only when the collection is still
                             // empty, so running the load again does not stack extra defaults.
                             // Their handlers save by calling SaveSettings directly.
                             var i1 = new GradientColorItem("#CC1B1B"); // 80% Red
                             var i2 = new GradientColorItem("#B91C1C");
                             i1.PropertyChanged += (s,e) => { UpdateWatermarkOverlay(); SaveSettings(); };
                             i2.PropertyChanged += (s,e) => { UpdateWatermarkOverlay(); SaveSettings(); };
                             TickerGradientColors.Add(i1);
                             TickerGradientColors.Add(i2);
                        }
                        
                        if (!string.IsNullOrEmpty(settings.TickerFontFamily)) TickerFontFamily = settings.TickerFontFamily;
                        if (!string.IsNullOrEmpty(settings.TickerBadgeFontFamily)) TickerBadgeFontFamily = settings.TickerBadgeFontFamily;
                        // For these ticker values zero means unset. For example, a stored height 0
                        // becomes 50, width 0 becomes 600, and X/Y 0 become 0.5 and 0.95.
                        TickerOpacity = settings.TickerOpacity != 0 ? settings.TickerOpacity : 1.0;
                        TickerPosition = settings.TickerPosition;
                        TickerSpeed = settings.TickerSpeed != 0 ? settings.TickerSpeed : 1.0;
                        TickerAnimation = settings.TickerAnimation;
                        TickerDirection = settings.TickerDirection;
                        TickerHeight = settings.TickerHeight != 0 ? settings.TickerHeight : 50;
                        TickerWidth = settings.TickerWidth != 0 ? settings.TickerWidth : 600;
                        TickerX = settings.TickerX != 0 ? settings.TickerX : 0.5;
                        TickerY = settings.TickerY != 0 ? settings.TickerY : 0.95;
                        
                        if (!string.IsNullOrEmpty(settings.TickerBorderColor)) TickerBorderColor = settings.TickerBorderColor;
                        TickerBorderThickness = settings.TickerBorderThickness;
                        IsTickerShadowEnabled = settings.IsTickerShadowEnabled;
                        
                        if (!string.IsNullOrEmpty(settings.TickerBadgeColor)) TickerBadgeColor = settings.TickerBadgeColor;
                        if (!string.IsNullOrEmpty(settings.TickerBadgeTextColor)) TickerBadgeTextColor = settings.TickerBadgeTextColor;
                        TickerFontSize = settings.TickerFontSize != 0 ? settings.TickerFontSize : 20;
                        // The badge font size needs to be positive, so 0 or a negative size gives
                        // 18. The main font size only replaces exactly 0, with 20.
                        TickerBadgeFontSize = settings.TickerBadgeFontSize > 0 ? settings.TickerBadgeFontSize : 18;
                        TickerBadgeVerticalOffset = settings.TickerBadgeVerticalOffset; // Default 0
                        TickerMainVerticalOffset = settings.TickerMainVerticalOffset;   // Default 0
                        TickerBadgeWidth = settings.TickerBadgeWidth; // Default 0 (Auto)
                        TickerBadgeHeight = settings.TickerBadgeHeight; // Default 0 (Auto)
                        BadgeAnimation = settings.BadgeAnimation;
                        IsLogoShadowEnabled = settings.IsLogoShadowEnabled;
                        LogoSize = settings.LogoSize != 0 ? settings.LogoSize : 120;
                        
                        // Templates
                        FootballTeamA = settings.FootballTeamA; FootballTeamB = settings.FootballTeamB; FootballScoreA = settings.FootballScoreA; FootballScoreB = settings.FootballScoreB;
                        CricketRuns = settings.CricketRuns; CricketWickets = settings.CricketWickets; CricketOvers = settings.CricketOvers;
                        NewsHeadline = settings.NewsHeadline; NewsSubHeader = settings.NewsSubHeader;
                        GameTitle = settings.GameTitle; PlayerRank = settings.PlayerRank; GameScore = settings.GameScore;
                        HostName = settings.HostName; GuestName = settings.GuestName; ShowTopic = settings.ShowTopic;
                        MarketAsset = settings.MarketAsset; MarketPrice = settings.MarketPrice; MarketChange = settings.MarketChange;

                        // A scale of 0 or below becomes 1.0. Template X and Y are copied as
                        // stored, including 0.
                        TemplateScale = settings.TemplateScale > 0 ? settings.TemplateScale : 1.0;
                        TemplateX = settings.TemplateX; TemplateY = settings.TemplateY;
                        if (!string.IsNullOrEmpty(settings.FootballColorA)) FootballColorA = settings.FootballColorA;
                        if (!string.IsNullOrEmpty(settings.FootballColorB)) FootballColorB = settings.FootballColorB;
                        if (!string.IsNullOrEmpty(settings.FootballBgColor)) FootballBgColor = settings.FootballBgColor;
                        if (!string.IsNullOrEmpty(settings.FootballTeamTextColor)) FootballTeamTextColor = settings.FootballTeamTextColor;
                        if (!string.IsNullOrEmpty(settings.CricketAccentColor)) CricketAccentColor = settings.CricketAccentColor;
                        if (!string.IsNullOrEmpty(settings.CricketBgColor)) CricketBgColor = settings.CricketBgColor;
                        if (!string.IsNullOrEmpty(settings.CricketTextColor)) CricketTextColor = settings.CricketTextColor;
                        if (!string.IsNullOrEmpty(settings.NewsHeaderColor)) NewsHeaderColor = settings.NewsHeaderColor;
                        if (!string.IsNullOrEmpty(settings.NewsSubColor)) NewsSubColor = settings.NewsSubColor;
                        if (!string.IsNullOrEmpty(settings.NewsHeadlineTextColor)) NewsHeadlineTextColor = settings.NewsHeadlineTextColor;
                        if (!string.IsNullOrEmpty(settings.GamingAccentColor)) GamingAccentColor = settings.GamingAccentColor;
                        if (!string.IsNullOrEmpty(settings.GamingBgColor)) GamingBgColor = settings.GamingBgColor;
                        if (!string.IsNullOrEmpty(settings.GamingTextColor)) GamingTextColor = settings.GamingTextColor;
                        if (!string.IsNullOrEmpty(settings.TalkShowAccentColor)) TalkShowAccentColor = settings.TalkShowAccentColor;
                        if (!string.IsNullOrEmpty(settings.TalkShowBgColor)) TalkShowBgColor = settings.TalkShowBgColor;
                        if (!string.IsNullOrEmpty(settings.TalkShowTextColor)) TalkShowTextColor = settings.TalkShowTextColor;
                        if (!string.IsNullOrEmpty(settings.MarketPriceColor)) MarketPriceColor = settings.MarketPriceColor;
                        if (!string.IsNullOrEmpty(settings.MarketBgColor)) MarketBgColor = settings.MarketBgColor;
                        if (!string.IsNullOrEmpty(settings.MarketTextColor)) MarketTextColor = settings.MarketTextColor;
                        TemplateWidthPercent = settings.TemplateWidthPercent; TemplateHeightPercent = settings.TemplateHeightPercent;
                        if (!string.IsNullOrEmpty(settings.TemplateWidthMode)) TemplateWidthMode = settings.TemplateWidthMode;
                        if (!string.IsNullOrEmpty(settings.TemplateTextColor)) TemplateTextColor = settings.TemplateTextColor;
                        if (!string.IsNullOrEmpty(settings.TemplateAccentColor)) TemplateAccentColor = settings.TemplateAccentColor;
                        if (!string.IsNullOrEmpty(settings.TemplateBorderColor)) TemplateBorderColor = settings.TemplateBorderColor;
                        // A border thickness, corner radius or font size of 0 or less falls back
                        // to 1, 8 or 22 respectively.
                        TemplateBorderThickness = settings.TemplateBorderThickness > 0 ? settings.TemplateBorderThickness : 1;
                        TemplateCornerRadius = settings.TemplateCornerRadius > 0 ? settings.TemplateCornerRadius : 8;
                        if (!string.IsNullOrEmpty(settings.TemplateFontFamily)) TemplateFontFamily = settings.TemplateFontFamily;
                        TemplateFontSize = settings.TemplateFontSize > 0 ? settings.TemplateFontSize : 22;
                        TemplateWidth = settings.TemplateWidth; TemplateHeight = settings.TemplateHeight;
                        // Runs only after every template size, mode and style value is assigned,
                        // so it works on the loaded values. ActiveTemplate is set after it, and
                        // only when the stored name has visible characters.
                        NormalizeTemplateStudioSettings();
                        if (!string.IsNullOrWhiteSpace(settings.ActiveTemplate)) ActiveTemplate = settings.ActiveTemplate;

                        // Keyboard Shortcuts
                        StartStopKey = settings.StartStopKey; StartStopModifiers = settings.StartStopModifiers;
                        PauseResumeKey = settings.PauseResumeKey; PauseResumeModifiers = settings.PauseResumeModifiers;
                        StopRecordingKey = settings.StopRecordingKey; StopRecordingModifiers = settings.StopRecordingModifiers;
                        ScreenshotKey = settings.ScreenshotKey; ScreenshotModifiers = settings.ScreenshotModifiers;
                        RegionScreenshotKey = settings.RegionScreenshotKey; RegionScreenshotModifiers = settings.RegionScreenshotModifiers;
                        DrawKey = settings.DrawKey; DrawModifiers = settings.DrawModifiers;
                        WebcamKey = settings.WebcamKey; WebcamModifiers = settings.WebcamModifiers;
                        MicKey = settings.MicKey; MicModifiers = settings.MicModifiers;
                        SystemAudioKey = settings.SystemAudioKey; SystemAudioModifiers = settings.SystemAudioModifiers;
                        StreamToggleKey = settings.StreamToggleKey; StreamToggleModifiers = settings.StreamToggleModifiers;
                        MouseHighlightKey = settings.MouseHighlightKey; MouseHighlightModifiers = settings.MouseHighlightModifiers;
                        CanvasPenKey = settings.CanvasPenKey; CanvasPenModifiers = settings.CanvasPenModifiers;
                        CanvasHighlighterKey = settings.CanvasHighlighterKey; CanvasHighlighterModifiers = settings.CanvasHighlighterModifiers;
                        CanvasRectKey = settings.CanvasRectKey; CanvasRectModifiers = settings.CanvasRectModifiers;
                        CanvasCircleKey = settings.CanvasCircleKey; CanvasCircleModifiers = settings.CanvasCircleModifiers;
                        CanvasArrowKey = settings.CanvasArrowKey; CanvasArrowModifiers = settings.CanvasArrowModifiers;
                        CanvasLineKey = settings.CanvasLineKey; CanvasLineModifiers = settings.CanvasLineModifiers;
                        CanvasTextKey = settings.CanvasTextKey; CanvasTextModifiers = settings.CanvasTextModifiers;
                        CanvasEraserKey = settings.CanvasEraserKey; CanvasEraserModifiers = settings.CanvasEraserModifiers;
                        CanvasCursorKey = settings.CanvasCursorKey; CanvasCursorModifiers = settings.CanvasCursorModifiers;
                        CanvasColorKey = settings.CanvasColorKey; CanvasColorModifiers = settings.CanvasColorModifiers;
                        CanvasUndoKey = settings.CanvasUndoKey; CanvasUndoModifiers = settings.CanvasUndoModifiers;
                        CanvasClearKey = settings.CanvasClearKey; CanvasClearModifiers = settings.CanvasClearModifiers;

                        // Trial & License
                        IsDeviceBanned = settings.IsDeviceBanned;
                        BanReason = settings.BanReason;
                        // IsProVersion is first taken as stored. The expiry check below may then
                        // turn it off before UpdateProFeatures runs.
                        IsProVersion = settings.IsProVersion;
                         if (!string.IsNullOrEmpty(settings.LicenseKey)) LicenseKey = settings.LicenseKey;
                         LicenseExpiryDate = settings.LicenseExpiryDate;
                         LastLicenseCheckDate = settings.LastLicenseCheckDate;
                        
                        // Trial, Tampering & Toolbar
                        InstallDate = settings.InstallDate;
                        LastKnownTime = settings.LastKnownTime;
                        
                        ToolbarX = settings.ToolbarX;
                        ToolbarY = settings.ToolbarY;
                        WebcamX = settings.WebcamX;
                        WebcamY = settings.WebcamY;
                        // The webcam scale must be above 0.5. A stored 0.5 or 0 loads as 1.5.
                        WebcamScale = settings.WebcamScale > 0.5 ? settings.WebcamScale : 1.5;
                         
                         // Set Defaults if null
                         if (!InstallDate.HasValue)
                         {
                             // A settings file that lacks an install date gets the current time
                             // for both InstallDate and LastKnownTime, just as on a first run.
                             InstallDate = DateTime.Now;
                             LastKnownTime = DateTime.Now;
                         }

                        if (LicenseExpiryDate.HasValue)
                        {
                            // Check Expiry
                            if (LicenseExpiryDate.Value.ToUniversalTime() < DateTime.UtcNow) 
                            {
                                IsProVersion = false;
                            }
                        }
                        // Called after the ban, Pro, expiry and install fields are final, so the
                        // lock state is worked out from the loaded values.
                        UpdateProFeatures(); // Apply Lock
                        
                        // Phone Link
                        if (!string.IsNullOrEmpty(settings.PhonePairingCode))
                        {
                            PhonePairingCode = settings.PhonePairingCode;
                        }
                        if (settings.AuthorizedPhoneDevices != null && settings.AuthorizedPhoneDevices.Count > 0)
                        {
                            // The bridge server is created only when there are saved devices, and
                            // an existing instance is reused.
                            if (_mobileBridgeServer == null)
                            {
                                _mobileBridgeServer = new PxStudioServer();
                            }
                            foreach (var dId in settings.AuthorizedPhoneDevices)
                            {
                                // Null, empty or whitespace device IDs are skipped.
                                if (!string.IsNullOrWhiteSpace(dId))
                                {
                                    _mobileBridgeServer.AuthorizedDevices.Add(dId);
                                }
                            }
                        }
                    }


                }
                else
                {
                    // A first run, with no settings file: the trial starts now.
                    InstallDate = DateTime.Now;
                    LastKnownTime = DateTime.Now;
                }
            }
            catch { }
        }

    /// <summary>
    /// Switches the application's colours to the theme file for the given name. For example, if the
    /// name normalizes to "Dark", it loads Resources/Themes/DarkTheme.xaml. Any exception,
    /// including a missing theme file, is caught, and the theme stays as it was.
    /// </summary>
    private void ApplyTheme(string themeName)
    {
        try
        {
            string normalizedThemeName = NormalizeThemeName(themeName);

            ResourceDictionary dict = new ResourceDictionary();
            // Setting Source loads the XAML at once, so a bad name fails here, before any
            // application resource is touched.
            dict.Source = new Uri($"Resources/Themes/{normalizedThemeName}Theme.xaml", UriKind.Relative);
            
            // Without a running application there is nothing to update. The loaded dictionary is
            // then dropped and no event is raised.
            if (Application.Current?.Resources == null) return;

            ResourceDictionary appResources = Application.Current.Resources;
            var mergedDictionaries = appResources.MergedDictionaries;

            // Update existing brush colors in place where possible
            foreach (var key in dict.Keys)
            {
                 if (dict[key] is SolidColorBrush sourceBrush)
                 {
                     // Try to find existing brush to update color
                     if (appResources[key] is SolidColorBrush targetBrush && !targetBrush.IsFrozen)
                     {
                         targetBrush.Color = sourceBrush.Color;
                     }
                     else 
                     {
                         // If not found or frozen, just set the key (fallback)
                         appResources[key] = new SolidColorBrush(sourceBrush.Color);
                     }
                 }
                 else if (dict[key] is Color sourceColor)
                 {
                     // Colour resources are replaced outright. Other resource types are not copied
                     // here and are reached through the merged dictionary below.
                     appResources[key] = sourceColor;
                 }
            }
            
            // Replace the current theme dictionary, or add it if none is merged
            bool found = false;
            for (int i = 0; i < mergedDictionaries.Count; i++)
            {
                // Only the first merged dictionary loaded from the themes folder is replaced, and
                // at the same index. This keeps its place in the merged order relative to the
                // other dictionaries.
                if (mergedDictionaries[i].Source != null && mergedDictionaries[i].Source.OriginalString.Contains("Resources/Themes/"))
                {
                    mergedDictionaries.RemoveAt(i);
                    mergedDictionaries.Insert(i, dict);
                    found = true;
                    break;
                }
            }
            // When no theme dictionary is merged yet, it goes in first. Dictionaries merged later
            // still win when they share keys with it.
            if (!found) mergedDictionaries.Insert(0, dict);
            
            // Receives the normalized name, not the raw argument, so handlers see the same name
            // that chose the file.
            ThemeChanged?.Invoke(normalizedThemeName);
            
            // EffectiveBorderBrush is re-raised so that bindings to it read the new theme's brush.
            OnPropertyChanged(nameof(EffectiveBorderBrush));
            
            // Refresh webcam frame when it follows the theme
            if (string.IsNullOrEmpty(WebcamBorderColor) || WebcamBorderColor.Equals("Theme", StringComparison.OrdinalIgnoreCase))
            {
                 // The webcam frame is redrawn only when its border colour is empty or "Theme"
                 // (any letter case). A fixed border colour does not depend on the theme.
                 UpdateWebcamFrame();
            }
        }
        catch (Exception)
        {
            // Silently fail theme switch
        }
    }
}
