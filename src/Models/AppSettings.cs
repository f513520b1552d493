/*
 * Holds user preferences as one flat, mutable object covering recording, webcam, streaming,
 * broadcast overlays, hotkeys, licensing, template layout and phone pairing. Each property is an
 * auto-property, and most have an initializer, so a newly constructed instance carries the
 * defaults shown here until code assigns over them one at a time. No property validates or clamps
 * its value, and none raises change notifications, so range checks and UI refresh are left to the
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace PeltaTix.Models
{
    /// <summary>
    /// Strings mostly start as string.Empty, but SelectedCamera, SelectedMicrophone,
    /// CustomFramePath and BanReason have no initializer and start as null, so code that reads
    /// those four must handle null as well as empty.
    /// </summary>
    public class AppSettings
    {
        // Recording Settings
        public string RecordingOutputPath { get; set; } = string.Empty;
        /// <summary>
        /// Formats are free text rather than an enum, so nothing here limits them to known values;
        /// the defaults are the uppercase strings MP4 and PNG.
        /// </summary>
        public string VideoFormat { get; set; } = "MP4";
        public string ScreenshotFormat { get; set; } = "PNG";
        /// <summary>
        /// Delay, frame rate and bitrate are plain ints with no range check, so 0 or negative
        /// values pass through this class unchanged.
        /// </summary>
        public int ScreenshotDelaySeconds { get; set; } = 0;
        public int RecordingFps { get; set; } = 60;
        public int RecordingBitrate { get; set; } = 8000;
        public bool IsHardwareEncodingEnabled { get; set; } = true;
        public bool CaptureMouseCursor { get; set; } = true;
        public bool ShowCountdown { get; set; } = true;
        public bool IsSystemAudioEnabled { get; set; } = true;
        public bool IsMicEnabled { get; set; } = true;
        public bool CaptureToolbar { get; set; } = false;
        public bool CaptureDrawingTools { get; set; } = false;
        public bool StartMinimized { get; set; } = false;
        public bool IsWebcamEnabled { get; set; } = false;
        public bool StreamCamera { get; set; } = false;
        public bool StreamDesktopAudio { get; set; } = false;

        // Webcam Settings
        public string SelectedCamera { get; set; }
        public string SelectedMicrophone { get; set; }
        public string WebcamBorderColor { get; set; } = string.Empty;
        public double WebcamBorderThickness { get; set; } = 3.5;
        public double WebcamGlowIntensity { get; set; } = 24;

        // Screenshot Settings
        public bool CopyToClipboard { get; set; } = true;
        public bool PlayCaptureSound { get; set; } = true;

        // App Settings
        public bool PlayRecordingSound { get; set; } = true;
        public string ThemeName { get; set; } = "Dark";

        // --- Streaming Settings (User's Live Stream Studio) ---
        public string StreamPlatform { get; set; } = "YouTube";
        /// <summary>
        /// StreamServerUrl and StreamKey sit beside the per-platform keys below, and this class
        /// does not tie them together, so whatever handles the chosen platform decides which values
        /// are read.
        /// </summary>
        public string StreamServerUrl { get; set; } = string.Empty;
        public string StreamKey { get; set; } = string.Empty;

        /// <summary>
        /// There is one key slot per platform, plus CustomStreamKey and CustomServerUrl; each
        /// starts empty, so an unconfigured platform reads as string.Empty rather than null.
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
        /// StreamAudioBitrateIndex has no initializer and so starts at 0, the same as
        /// StreamFpsIndex and StreamEncoderIndex, while StreamResolutionIndex starts at 2.
        /// </summary>
        public int StreamResolutionIndex { get; set; } = 2;
        public int StreamFpsIndex { get; set; } = 0;
        public int StreamEncoderIndex { get; set; } = 0;
        public int StreamAudioBitrateIndex { get; set; }
        /// <summary>
        /// The stream bitrate is stored as text rather than a number, so a value such as 4500 has
        /// to be parsed by whatever uses it, and non-numeric text can be stored.
        /// </summary>
        public string StreamBitrate { get; set; } = "4500";

        public bool StreamScreen { get; set; } = true;
        public bool StreamAudioEnabled { get; set; } = true;

        /// <summary>
        /// Custom frame rate, width and height are also strings, defaulting to 30, 1920 and 1080;
        /// nothing here checks that they parse as numbers.
        /// </summary>
        public string StreamCustomFps { get; set; } = "30";
        public string StreamCustomWidth { get; set; } = "1920";
        public string StreamCustomHeight { get; set; } = "1080";

        public bool IsStreamZeroLatency { get; set; } = true;
        /// <summary>
        /// Each instance gets its own new list, so adding to one AppSettings playlist never changes
        /// another's, though the setter still accepts null or a shared list.
        /// </summary>
        public List<string> StreamVideoPlaylist { get; set; } = new List<string>();
        public bool IsStreamLoop { get; set; } = true;
        public bool IsStreamVideoSource { get; set; } = false;
        public bool IsStreamRandom { get; set; } = false;

        /// <summary>
        /// Volumes default to 100 and are doubles with no clamp, so values above 100 or below 0 are
        /// stored unchanged; the muted flags are separate properties, so muting leaves the stored
        /// volume as it was.
        /// </summary>
        public double StreamDesktopAudioVolume { get; set; } = 100;
        public double StreamMicVolume { get; set; } = 100;
        public bool IsStreamDesktopAudioMuted { get; set; } = false;
        public bool IsStreamMicMuted { get; set; } = false;
        public bool IsRecordStreamToDiskEnabled { get; set; } = false;

        public bool IsNoiseReductionEnabled { get; set; } = false;
        /// <summary>
        /// NoiseReductionLevel defaults to 50 and, like the volumes, has no range check.
        /// </summary>
        public int NoiseReductionLevel { get; set; } = 50;

        /// <summary>
        /// MouseClickStyle has no initializer, so it starts at the enum's zero value; the same
        /// holds for AutoZoomEffect, TickerAnimation, TickerDirection, LogoPosition, LogoAnimation
        /// and SelectedFrameType, whereas TickerPosition and BadgeAnimation are given explicit
        /// defaults.
        /// </summary>
        public MouseClickStyle MouseClickStyle { get; set; }
        public bool IsMouseClickSoundEnabled { get; set; } = true;
        public bool IsMouseClickVisualEnabled { get; set; } = true;
        /// <summary>
        /// Like the other colors in this class, MouseClickColor is a string in hex form, and
        /// nothing checks that it parses.
        /// </summary>
        public string MouseClickColor { get; set; } = "#FFFF00";
        public double MouseClickVolume { get; set; } = 100;

        public double AutoZoomFactor { get; set; } = 1.3;
        public double AutoZoomSpeed { get; set; } = 0.16;
        public double AutoZoomIdleResetSeconds { get; set; } = 2.5;
        public bool AutoZoomFollowCursor { get; set; } = true;
        public bool AutoZoomShowClickRipple { get; set; } = true;
        /// <summary>
        /// IsRecordlyAutoZoomEnabled holds the actual flag; IsAutoZoomEnabled has no storage of its
        /// own.
        /// </summary>
        public bool IsRecordlyAutoZoomEnabled { get; set; } = false;
        /// <summary>
        /// This property is an alias for IsRecordlyAutoZoomEnabled: setting either name changes
        /// both, so anything that assigns both names in turn ends with whichever value was assigned
        /// last.
        /// </summary>
        public bool IsAutoZoomEnabled { get => IsRecordlyAutoZoomEnabled; set => IsRecordlyAutoZoomEnabled = value; }
        public AutoZoomEffect AutoZoomEffect { get; set; }


        // --- BROADCAST STUDIO SETTINGS ---
        public bool IsLogoEnabled { get; set; } = false;
        public string LogoImagePath { get; set; } = string.Empty;
        public double LogoX { get; set; } = 0.95;
        public double LogoY { get; set; } = 0.05;
        public double LogoOpacity { get; set; } = 1.0;

        public bool IsTickerEnabled { get; set; } = true;
        public string TickerBadge { get; set; } = "BREAKING NEWS";
        /// <summary>
        /// The default ticker text mixes plain words with a [COLOR:Yellow]...[/COLOR] tag pair
        /// around one segment, so this string can carry inline markup as well as display text.
        /// </summary>
        public string TickerMain { get; set; } = "Latest Update: New broadcast templates added! • [COLOR:Yellow]Build 10.0[/COLOR] is now live • Enjoy premium effects and smooth news scrolling.";

        /// <summary>
        /// Two background colors are given by default, in a list created per instance; the count is
        /// not fixed, so an empty or single-item list can be assigned.
        /// </summary>
        public List<string> TickerBackgroundColors { get; set; } = new List<string> { "#CC1B1B", "#B91C1C" };
        public string TickerFontFamily { get; set; } = "Segoe UI";
        public string TickerBadgeFontFamily { get; set; } = "Segoe UI";
        public double TickerOpacity { get; set; } = 1.0;
        public TickerPosition TickerPosition { get; set; } = TickerPosition.Bottom;
        public double TickerSpeed { get; set; } = 1.0;
        public double TickerWidth { get; set; } = 600;
        public double TickerHeight { get; set; } = 50;
        public double TickerX { get; set; } = 0.5;
        public double TickerY { get; set; } = 0.95;
        public string TickerBorderColor { get; set; } = "#FFFFFF";
        public bool IsTickerShadowEnabled { get; set; } = true;
        public TickerAnimation TickerAnimation { get; set; }
        public TickerDirection TickerDirection { get; set; }
        /// <summary>
        /// TickerBorderThickness, the badge vertical offset and the badge width and height have no
        /// initializer and start at 0, the same value TickerMainVerticalOffset sets explicitly.
        /// </summary>
        public double TickerBorderThickness { get; set; }
        public double TickerBadgeVerticalOffset { get; set; }
        public double TickerMainVerticalOffset { get; set; } = 0;
        public double TickerBadgeWidth { get; set; }
        public double TickerBadgeHeight { get; set; }

        public string TickerBadgeColor { get; set; } = "#B91C1C";
        public string TickerBadgeTextColor { get; set; } = "#FFFFFF";
        public double TickerFontSize { get; set; } = 20;
        public double TickerBadgeFontSize { get; set; } = 18;
        public BadgeAnimation BadgeAnimation { get; set; } = BadgeAnimation.Pulse;

        public LogoPosition LogoPosition { get; set; }
        public LogoAnimation LogoAnimation { get; set; }
        public bool IsLogoShadowEnabled { get; set; } = true;
        public double LogoSize { get; set; } = 120.0;

        public WebcamFrameType SelectedFrameType { get; set; }
        public string CustomFramePath { get; set; }

        // --- CHANGEABLE HOTKEYS ---
        public Key StartStopKey { get; set; } = Key.F9;
        /// <summary>
        /// Each hotkey pairs a WPF Key with ModifierKeys, and a modifier property with no
        /// initializer starts at ModifierKeys.None. Some pairs share a key and differ only in
        /// modifiers: F9 alone is StartStopKey while Shift+F9 is StopRecordingKey, and F12 alone is
        /// ScreenshotKey while Shift+F12 is RegionScreenshotKey.
        /// </summary>
        public ModifierKeys StartStopModifiers { get; set; }
        public Key PauseResumeKey { get; set; } = Key.F10;
        public ModifierKeys PauseResumeModifiers { get; set; }
        public Key StopRecordingKey { get; set; } = Key.F9;
        public ModifierKeys StopRecordingModifiers { get; set; } = ModifierKeys.Shift;
        public Key ScreenshotKey { get; set; } = Key.F12;
        public ModifierKeys ScreenshotModifiers { get; set; }
        public Key RegionScreenshotKey { get; set; } = Key.F12;
        public ModifierKeys RegionScreenshotModifiers { get; set; } = ModifierKeys.Shift;
        public Key DrawKey { get; set; } = Key.D;
        public ModifierKeys DrawModifiers { get; set; } = ModifierKeys.Control;
        public Key WebcamKey { get; set; } = Key.W;
        public ModifierKeys WebcamModifiers { get; set; } = ModifierKeys.Control;
        public Key MicKey { get; set; } = Key.M;
        public ModifierKeys MicModifiers { get; set; } = ModifierKeys.Control;
        /// <summary>
        /// SystemAudioKey reuses M with Control plus Shift, so only the added Shift keeps it
        /// distinct from MicKey's Control+M.
        /// </summary>
        public Key SystemAudioKey { get; set; } = Key.M;
        public ModifierKeys SystemAudioModifiers { get; set; } = ModifierKeys.Control | ModifierKeys.Shift;
        public Key StreamToggleKey { get; set; } = Key.L;
        public ModifierKeys StreamToggleModifiers { get; set; } = ModifierKeys.Control;
        public Key MouseHighlightKey { get; set; } = Key.H;
        public ModifierKeys MouseHighlightModifiers { get; set; } = ModifierKeys.Control;

        // Canvas Hotkeys (Customizable toolbar shortcuts)
        public Key CanvasPenKey { get; set; } = Key.P;
        /// <summary>
        /// Canvas shortcuts default to bare keys with ModifierKeys.None, so CanvasHighlighterKey H
        /// and CanvasLineKey L share keys with the Control+H and Control+L defaults of
        /// MouseHighlightKey and StreamToggleKey and differ only in modifiers. Nothing here detects
        /// duplicates, so two actions can be given the same key and modifiers.
        /// </summary>
        public ModifierKeys CanvasPenModifiers { get; set; }
        public Key CanvasHighlighterKey { get; set; } = Key.H;
        public ModifierKeys CanvasHighlighterModifiers { get; set; }
        public Key CanvasRectKey { get; set; } = Key.R;
        public ModifierKeys CanvasRectModifiers { get; set; }
        public Key CanvasCircleKey { get; set; } = Key.C;
        public ModifierKeys CanvasCircleModifiers { get; set; }
        public Key CanvasArrowKey { get; set; } = Key.A;
        public ModifierKeys CanvasArrowModifiers { get; set; }
        public Key CanvasLineKey { get; set; } = Key.L;
        public ModifierKeys CanvasLineModifiers { get; set; }
        public Key CanvasTextKey { get; set; } = Key.T;
        public ModifierKeys CanvasTextModifiers { get; set; }
        public Key CanvasEraserKey { get; set; } = Key.E;
        public ModifierKeys CanvasEraserModifiers { get; set; }
        public Key CanvasCursorKey { get; set; } = Key.V;
        public ModifierKeys CanvasCursorModifiers { get; set; }
        public Key CanvasColorKey { get; set; } = Key.Space;
        public ModifierKeys CanvasColorModifiers { get; set; }
        /// <summary>
        /// CanvasUndoKey is the only canvas shortcut with a modifier by default, Control+Z.
        /// </summary>
        public Key CanvasUndoKey { get; set; } = Key.Z;
        public ModifierKeys CanvasUndoModifiers { get; set; } = ModifierKeys.Control;
        public Key CanvasClearKey { get; set; } = Key.Delete;
        public ModifierKeys CanvasClearModifiers { get; set; }

        // --- LICENSE & SUBSCRIPTION preferences ---
        public string LicenseKey { get; set; } = string.Empty;
        /// <summary>
        /// IsProVersion, the license dates and the ban fields are independent settable values, and
        /// nothing in this class derives one from LicenseKey or from each other; every date is
        /// nullable and starts null, so readers must handle a missing value before comparing.
        /// </summary>
        public bool IsProVersion { get; set; } = false;
        public DateTime? LicenseExpiryDate { get; set; } = null;
        public DateTime? LastLicenseCheckDate { get; set; } = null;
        public DateTime? InstallDate { get; set; } = null;
        public DateTime? LastKnownTime { get; set; } = null;
        public bool IsDeviceBanned { get; set; } = false;
        public string BanReason { get; set; }

        // --- GRAPHICS & TEMPLATES MANAGEMENT ---
        public double ToolbarX { get; set; } = -1;
        /// <summary>
        /// Toolbar and webcam coordinates start at -1 rather than 0, so a stored 0 can be told
        /// apart from the untouched default.
        /// </summary>
        public double ToolbarY { get; set; } = -1;
        public double WebcamX { get; set; } = -1;
        public double WebcamY { get; set; } = -1;
        public double WebcamScale { get; set; } = 1.0;

        public string AiVideoApiKey { get; set; } = string.Empty;
        public string AiAudioApiKey { get; set; } = string.Empty;
        /// <summary>
        /// ActiveTemplate is free text, and nothing here ties it to the template field groups
        /// below, which all keep their values whichever template is active.
        /// </summary>
        public string ActiveTemplate { get; set; } = "Premium Ticker";

        public string FootballTeamA { get; set; } = "TEAM A";
        public string FootballTeamB { get; set; } = "TEAM B";
        /// <summary>
        /// Football scores are ints, while the cricket figures below are strings, so overs such as
        /// 0.0 are kept as unchecked text.
        /// </summary>
        public int FootballScoreA { get; set; } = 0;
        public int FootballScoreB { get; set; } = 0;

        public string CricketRuns { get; set; } = "0";
        public string CricketWickets { get; set; } = "0";
        public string CricketOvers { get; set; } = "0.0";

        public string NewsHeadline { get; set; } = "BREAKING NEWS";
        public string NewsSubHeader { get; set; } = "EXCLUSIVE COVERAGE";

        public string GameTitle { get; set; } = "PX GAMING";
        public string PlayerRank { get; set; } = "DIAMOND";
        public string GameScore { get; set; } = "0-0";

        public string HostName { get; set; } = "HOST NAME";
        public string GuestName { get; set; } = "GUEST NAME";
        public string ShowTopic { get; set; } = "TODAY'S TOPIC";

        public string MarketAsset { get; set; } = "BTC/USDT";
        /// <summary>
        /// Market values are display strings, so the price and change keep whatever formatting is
        /// assigned, including the currency sign and percent sign in the defaults.
        /// </summary>
        public string MarketPrice { get; set; } = "$0,000.00";
        public string MarketChange { get; set; } = "+0.00%";

        public double TemplateScale { get; set; } = 1.0;
        /// <summary>
        /// TemplateX and TemplateY start at -1 like the toolbar coordinates, while
        /// TemplateWidthPercent and TemplateHeightPercent have no initializer and start at 0.
        /// </summary>
        public double TemplateX { get; set; } = -1;
        public double TemplateY { get; set; } = -1;

        public double TemplateWidthPercent { get; set; }
        public double TemplateHeightPercent { get; set; }

        // --- PHONE PAIRING & CONTROLLER ---
        public string PhonePairingCode { get; set; } = string.Empty;
        /// <summary>
        /// Each instance starts with its own empty list of authorized devices, and nothing here
        /// links that list to PhonePairingCode.
        /// </summary>
        public List<string> AuthorizedPhoneDevices { get; set; } = new List<string>();

        // --- SPORTS TEMPLATE PUBLIC THEMING ---
        public string FootballColorA { get; set; } = "#B91C1C";
        public string FootballColorB { get; set; } = "#1E40AF";
        /// <summary>
        /// Eight-digit colors such as #EE1F1F27 carry a leading alpha byte in the #AARRGGBB form,
        /// and six-digit ones such as #FFFFFF carry none; each theme group below mixes both forms.
        /// </summary>
        public string FootballBgColor { get; set; } = "#EE1F1F27";
        public string FootballTeamTextColor { get; set; } = "#FFFFFF";

        public string CricketAccentColor { get; set; } = "#FF00FF88";
        public string CricketBgColor { get; set; } = "#DD0F172A";
        public string CricketTextColor { get; set; } = "#FFFFFF";

        public string NewsHeaderColor { get; set; } = "#EEB91C1C";
        public string NewsSubColor { get; set; } = "#CC1F2937";
        public string NewsHeadlineTextColor { get; set; } = "#FFFFFF";

        public string GamingAccentColor { get; set; } = "#00FF99";
        public string GamingBgColor { get; set; } = "#CC000000";
        public string GamingTextColor { get; set; } = "#FFFFFF";

        public string TalkShowAccentColor { get; set; } = "#CC1B1B";
        public string TalkShowBgColor { get; set; } = "#DD1A1A1A";
        public string TalkShowTextColor { get; set; } = "#FFFFFF";

        public string MarketPriceColor { get; set; } = "#CC1B1B";
        public string MarketBgColor { get; set; } = "#CC000000";
        public string MarketTextColor { get; set; } = "#FFFFFF";

        // --- CUSTOMIZABLE TEMPLATE SIZE, STYLE & POSITION ---
        public string TemplateWidthMode { get; set; } = "Auto";
        public string TemplateTextColor { get; set; } = "#FFFFFF";
        public string TemplateAccentColor { get; set; } = "#7B61FF";
        public string TemplateBorderColor { get; set; } = "#40FFFFFF";
        public double TemplateBorderThickness { get; set; } = 1.0;
        public double TemplateCornerRadius { get; set; } = 8.0;
        public string TemplateFontFamily { get; set; } = "Segoe UI";
        public double TemplateFontSize { get; set; } = 24.0;
        /// <summary>
        /// TemplateWidth and TemplateHeight start at -1 while TemplateWidthMode is the text Auto;
        /// the class does not keep these in step, so setting a width leaves the mode unchanged.
        /// </summary>
        public double TemplateWidth { get; set; } = -1;
        public double TemplateHeight { get; set; } = -1;
    }
}
