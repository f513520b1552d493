/*
 * Holds one recording or screenshot's settings as plain auto-properties with no checks of their
 * own, so out-of-range values are stored exactly as given. Properties without an initializer take
 * their type's default. Enum choices start at their first member, such as FullScreen, Ring and
 * SmoothSpring. Most smart-template strings start null rather than empty. The auto-zoom defaults
 * equal AutoZoomEngine's own starting factor, speed and idle time.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PeltaTix.Models
{
    /// <summary>
    /// Everything one recording or screenshot needs: the capture area, audio, mouse feedback,
    /// auto-zoom and the branding overlay shown over the area.
    /// </summary>
    public class RecordingConfig
    {
        // Capture
        public RecordingMode Mode { get; set; }
        /// <summary>
        /// Starts as a zero-size Rect at 0,0, which is not Rect.Empty.
        /// </summary>
        public Rect Rect { get; set; }
        public IntPtr WindowHandle { get; set; }
        public int FrameRate { get; set; } = 60;
        public int VideoBitrate { get; set; } = 8000;
        public bool IsHardwareEncodingEnabled { get; set; }
        public bool CaptureMouseCursor { get; set; } = true;

        // Audio
        public bool RecordSystemAudio { get; set; }
        public bool RecordMicrophone { get; set; }
        public string SelectedMicrophone { get; set; } = string.Empty;
        public bool IsNoiseReductionEnabled { get; set; }
        /// <summary>
        /// Starts at 50; nothing in this class bounds it.
        /// </summary>
        public int NoiseReductionLevel { get; set; } = 50;
        public bool RecordWebcam { get; set; }

        // Mouse clicks
        public bool IsMouseClickSoundEnabled { get; set; }
        public double MouseClickVolume { get; set; } = 100;
        public bool IsMouseClickVisualEnabled { get; set; }
        /// <summary>
        /// A colour in #RRGGBB hex string form.
        /// </summary>
        public string MouseClickColor { get; set; } = "#FFFF00";
        public MouseClickStyle MouseClickStyle { get; set; }

        // Auto-zoom
        public bool IsRecordlyAutoZoomEnabled { get; set; }
        /// <summary>
        /// Zoom reached after a click inside the area. AutoZoomEngine.UpdateConfig raises anything
        /// below 1.0 to 1.0. At 1.3 the zoompan view shows 1/1.3, about 77 %, of the captured width
        /// and height.
        /// </summary>
        public double AutoZoomFactor { get; set; } = 1.3;
        /// <summary>
        /// In the engine this is the share of the remaining distance to the cursor covered per 1/60
        /// s, clamped to 0.01..1. It also times zoom changes as 0.12 / speed seconds, clamped to
        /// 0.15..3, so 0.16 gives 0.75 s before the effect's multiplier.
        /// </summary>
        public double AutoZoomSpeed { get; set; } = 0.16;
        /// <summary>
        /// Seconds without clicks or cursor movement before the engine zooms back out to 1.0;
        /// UpdateConfig raises it to at least 0.1.
        /// </summary>
        public double AutoZoomIdleResetSeconds { get; set; } = 2.5;
        /// <summary>
        /// When false, the zoomed view stays aimed at the last click instead of tracking the
        /// cursor.
        /// </summary>
        public bool AutoZoomFollowCursor { get; set; } = true;
        public bool AutoZoomShowClickRipple { get; set; } = true;
        /// <summary>
        /// The effect scales the transition time as well as its curve; at the default speed,
        /// CinematicGlide gives 1.4 × 0.75 s = 1.05 s.
        /// </summary>
        public AutoZoomEffect AutoZoomEffect { get; set; }

        // Logo
        public bool IsLogoEnabled { get; set; }
        public string LogoImagePath { get; set; } = string.Empty;
        public LogoPosition LogoPosition { get; set; }
        public LogoAnimation LogoAnimation { get; set; }
        public double LogoX { get; set; }
        public double LogoY { get; set; }
        public double LogoOpacity { get; set; } = 1.0;
        public double LogoSize { get; set; } = 120;
        public bool IsLogoShadowEnabled { get; set; }

        // Ticker
        public bool IsTickerEnabled { get; set; }
        public string TickerBadge { get; set; } = string.Empty;
        public string TickerMain { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<string> TickerBackgroundColors { get; set; } = new List<string>();
        public string TickerFontFamily { get; set; } = "Segoe UI";
        public string TickerBadgeFontFamily { get; set; } = "Segoe UI";
        public double TickerOpacity { get; set; } = 1.0;
        /// <summary>
        /// Bottom and, below, RTL are the defaults for position and direction, being each enum's
        /// first member.
        /// </summary>
        public TickerPosition TickerPosition { get; set; }
        public double TickerSpeed { get; set; } = 1.0;
        public TickerAnimation TickerAnimation { get; set; }
        public TickerDirection TickerDirection { get; set; }
        public double TickerWidth { get; set; }
        public double TickerHeight { get; set; }
        public double TickerX { get; set; }
        public double TickerY { get; set; }
        /// <summary>
        /// Colour strings in the ticker group start empty, unlike the template colours further
        /// down, which start null.
        /// </summary>
        public string TickerBorderColor { get; set; } = string.Empty;
        public double TickerBorderThickness { get; set; }
        public bool IsTickerShadowEnabled { get; set; }
        public string TickerBadgeColor { get; set; } = string.Empty;
        public string TickerBadgeTextColor { get; set; } = string.Empty;
        public double TickerFontSize { get; set; } = 20;
        public double TickerBadgeFontSize { get; set; } = 18;
        public double TickerBadgeWidth { get; set; }
        public double TickerBadgeHeight { get; set; }
        public double TickerBadgeVerticalOffset { get; set; }
        public double TickerMainVerticalOffset { get; set; }
        public BadgeAnimation BadgeAnimation { get; set; }

        // Smart templates
        public string ActiveTemplate { get; set; } = string.Empty;
        /// <summary>
        /// From here the template strings have no initializer and so start null, so readers must
        /// allow for null; the integer scores start at 0.
        /// </summary>
        public string FootballTeamA { get; set; }
        public string FootballTeamB { get; set; }
        public int FootballScoreA { get; set; }
        public int FootballScoreB { get; set; }
        public string CricketRuns { get; set; }
        public string CricketWickets { get; set; }
        public string CricketOvers { get; set; }
        public string NewsHeadline { get; set; }
        public string NewsSubHeader { get; set; }
        public string GameTitle { get; set; }
        public string PlayerRank { get; set; }
        public string GameScore { get; set; }
        public string HostName { get; set; }
        public string GuestName { get; set; }
        public string ShowTopic { get; set; }
        public string MarketAsset { get; set; }
        public string MarketPrice { get; set; }
        public string MarketChange { get; set; }
        public string FootballColorA { get; set; }
        public string FootballColorB { get; set; }
        public string FootballBgColor { get; set; }
        public string FootballTeamTextColor { get; set; }
        public string CricketAccentColor { get; set; }
        public string CricketBgColor { get; set; }
        public string CricketTextColor { get; set; }
        public string NewsHeaderColor { get; set; }
        public string NewsSubColor { get; set; }
        public string NewsHeadlineTextColor { get; set; }
        public string GamingAccentColor { get; set; }
        public string GamingBgColor { get; set; }
        public string GamingTextColor { get; set; }
        public string TalkShowAccentColor { get; set; }
        public string TalkShowBgColor { get; set; }
        public string TalkShowTextColor { get; set; }
        public string MarketPriceColor { get; set; }
        public string MarketBgColor { get; set; }
        public string MarketTextColor { get; set; }
        public double TemplateScale { get; set; } = 1.0;
        /// <summary>
        /// TemplateX, TemplateY, TemplateWidth and TemplateHeight start at -1 instead of 0. The
        /// percent sizes, border, corner radius and font size start at 0.
        /// </summary>
        public double TemplateX { get; set; } = -1;
        public double TemplateY { get; set; } = -1;
        public double TemplateWidthPercent { get; set; }
        public double TemplateHeightPercent { get; set; }
        /// <summary>
        /// A plain string, "Auto" by default; this class does not limit it to known modes.
        /// </summary>
        public string TemplateWidthMode { get; set; } = "Auto";
        public string TemplateTextColor { get; set; }
        public string TemplateAccentColor { get; set; }
        public string TemplateBorderColor { get; set; }
        public double TemplateBorderThickness { get; set; }
        public double TemplateCornerRadius { get; set; }
        public string TemplateFontFamily { get; set; }
        public double TemplateFontSize { get; set; }
        public double TemplateWidth { get; set; } = -1;
        public double TemplateHeight { get; set; } = -1;
    }
}
