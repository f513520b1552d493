/*
 * This part of the main view model handles the overlay and the capture area. It copies the current
 * logo, ticker and template properties onto a RecordingConfig and works out which screen rectangle
 * a preview covers. It shows, refreshes or stops the watermark overlay depending on whether there
 * is visible content, and lets the user pick a capture region or a logo image. It also finds and
 * plays sound files and keeps the dynamic template inside the recording area.
 * HandleWatermarkVisibility ties these together: when _activeRecordingConfig is null it builds a
 * config from GetPreviewRect, fills it with SyncConfigWithProperties, and passes it to
 * StartWatermark.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;

using Microsoft.Win32;
using NAudio.CoreAudioApi;
using PeltaTix.Models;
using PeltaTix.Services;
using System.Windows.Controls;
using PeltaTix.Helpers;
using PeltaTix.Views;

namespace PeltaTix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Mutates the config it is given rather than returning a new one, so passing the active
    /// recording config updates it in place with the current UI values. The ticker gradient is
    /// stored as a new list of plain colors taken from TickerGradientColors.
    /// </summary>
    private void SyncConfigWithProperties(RecordingConfig config)
    {
        // Watermark / Logo
        config.IsLogoEnabled = IsLogoEnabled;
        config.LogoImagePath = LogoImagePath;
        config.LogoPosition = LogoPosition;
        config.LogoAnimation = LogoAnimation;
        config.LogoX = LogoX;
        config.LogoY = LogoY;
        config.LogoSize = LogoSize;
        config.LogoOpacity = LogoOpacity;
        config.IsLogoShadowEnabled = IsLogoShadowEnabled;

        // Ticker
        config.IsTickerEnabled = IsTickerEnabled;
        config.TickerBadge = TickerBadge;
        config.TickerMain = TickerMain;
        
        // Gradient Colors
        config.TickerBackgroundColors = TickerGradientColors.Select(g => g.Color).ToList();
        
        config.TickerPosition = TickerPosition;
        config.TickerOpacity = TickerOpacity;
        config.TickerWidth = TickerWidth;
        config.TickerHeight = TickerHeight;
        config.TickerX = TickerX;
        config.TickerY = TickerY;
        config.TickerBorderColor = TickerBorderColor;
        config.TickerBorderThickness = TickerBorderThickness;
        config.IsTickerShadowEnabled = IsTickerShadowEnabled;
        config.TickerBadgeColor = TickerBadgeColor;
        config.TickerBadgeTextColor = TickerBadgeTextColor;
        config.TickerFontSize = TickerFontSize;
        config.TickerBadgeFontSize = TickerBadgeFontSize;
        config.TickerBadgeVerticalOffset = TickerBadgeVerticalOffset;
        config.TickerMainVerticalOffset = TickerMainVerticalOffset;
        config.TickerBadgeWidth = TickerBadgeWidth;
        config.TickerBadgeHeight = TickerBadgeHeight;
        config.TickerFontFamily = TickerFontFamily;
        config.TickerBadgeFontFamily = TickerBadgeFontFamily;
        config.TickerSpeed = TickerSpeed;
        config.TickerAnimation = TickerAnimation;
        config.TickerDirection = TickerDirection;
        config.BadgeAnimation = BadgeAnimation;

        // Dynamic Templates
        config.ActiveTemplate = ActiveTemplate;
        config.FootballTeamA = FootballTeamA;
        config.FootballTeamB = FootballTeamB;
        config.FootballScoreA = FootballScoreA;
        config.FootballScoreB = FootballScoreB;
        config.CricketRuns = CricketRuns;
        config.CricketWickets = CricketWickets;
        config.CricketOvers = CricketOvers;
        config.NewsHeadline = NewsHeadline;
        config.NewsSubHeader = NewsSubHeader;
        config.GameTitle = GameTitle;
        config.PlayerRank = PlayerRank;
        config.GameScore = GameScore;
        config.HostName = HostName;
        config.GuestName = GuestName;
        config.ShowTopic = ShowTopic;
        config.MarketAsset = MarketAsset;
        config.MarketPrice = MarketPrice;
        config.MarketChange = MarketChange;
        
        // Scale and position are copied as they stand; ClampTemplatePosition is the method that
        // pulls them back inside the recording area.
        config.TemplateScale = TemplateScale;
        config.TemplateX = TemplateX;
        config.TemplateY = TemplateY;
        
        // Template Customization
        config.FootballColorA = FootballColorA;
        config.FootballColorB = FootballColorB;
        config.CricketAccentColor = CricketAccentColor;
        config.NewsHeaderColor = NewsHeaderColor;
        config.GamingAccentColor = GamingAccentColor;
        config.GamingBgColor = GamingBgColor;
        config.TalkShowAccentColor = TalkShowAccentColor;
        config.TalkShowBgColor = TalkShowBgColor;
        config.MarketPriceColor = MarketPriceColor;
        config.CricketBgColor = CricketBgColor;
        config.FootballBgColor = FootballBgColor;
        config.NewsSubColor = NewsSubColor;
        config.MarketBgColor = MarketBgColor;

        config.TemplateWidthPercent = TemplateWidthPercent;
        config.TemplateHeightPercent = TemplateHeightPercent;
        config.TemplateWidthMode = TemplateWidthMode;
        config.TemplateTextColor = TemplateTextColor;
        config.TemplateAccentColor = TemplateAccentColor;
        config.NewsHeadlineTextColor = NewsHeadlineTextColor;
        config.FootballTeamTextColor = FootballTeamTextColor;
        config.CricketTextColor = CricketTextColor;
        config.GamingTextColor = GamingTextColor;
        config.TalkShowTextColor = TalkShowTextColor;
        config.MarketTextColor = MarketTextColor;
        config.TemplateBorderColor = TemplateBorderColor;
        config.TemplateBorderThickness = TemplateBorderThickness;
        config.TemplateCornerRadius = TemplateCornerRadius;
        config.TemplateFontFamily = TemplateFontFamily;
        config.TemplateFontSize = TemplateFontSize;
        config.TemplateWidth = TemplateWidth;
        config.TemplateHeight = TemplateHeight;
    }

    /// <summary>
    /// Checks the modes in a fixed order, and the first match decides. Full screen without taskbar
    /// uses the work area, full screen uses the primary screen size, and region mode uses
    /// CustomSelectedRect. Window mode uses the selected window's bounds, and anything else falls
    /// back to the primary screen.
    /// </summary>
    private Rect GetPreviewRect()
    {
        if (IsFullScreenNoTaskbar)
        {
            return new Rect(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        }
        else if (IsFullScreenMode)
        {
            return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        }
        else if (IsRegionMode)
        {
            // An empty region does not return here; it falls through to the window check and then
            // to the primary-screen fallback.
            if (!CustomSelectedRect.IsEmpty) return CustomSelectedRect;
        }
        // Window bounds are only used when a window handle is set; a zero handle falls through to
        // the full primary screen.
        if (IsWindowMode && SelectedWindow.Handle != IntPtr.Zero)
        {
            var rect = WindowHelper.GetWindowBounds(SelectedWindow.Handle);
            return new Rect(rect.Left, rect.Top, rect.Width, rect.Height);
        }
        return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
    }

    /// <summary>
    /// Does nothing unless the mode is Region and the rectangle is non-empty. Dispatcher.Invoke
    /// creates and shows the highlight window on the UI thread and waits for it, so a caller on
    /// another thread still gets a working window.
    /// </summary>
    private void StartRegionHighlight(RecordingConfig config)
    {
        if (config.Mode == RecordingMode.Region && !config.Rect.IsEmpty)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _regionHighlightOverlay = new RegionHighlightOverlay(config.Rect);
                _regionHighlightOverlay.Show();
            });
        }
    }

    /// <summary>
    /// Either creates the watermark overlay, refreshes the existing one, or stops it, based only on
    /// HasVisibleOverlayContent.
    /// </summary>
    private void HandleWatermarkVisibility()
    {
        bool shouldBeVisible = HasVisibleOverlayContent();

        if (shouldBeVisible)
        {
            if (_watermarkOverlay == null)
            {
                // Create a config for preview if not already recording
                var config = _activeRecordingConfig ?? new RecordingConfig { Rect = GetPreviewRect() };
                // While recording, this writes onto _activeRecordingConfig itself, so the active
                // config picks up the latest overlay settings before the watermark starts.
                SyncConfigWithProperties(config);
                StartWatermark(config);
            }
            else
            {
                // An overlay that already exists is refreshed in place instead of being recreated.
                UpdateWatermarkOverlay();
            }
        }
        else
        {
            StopWatermark();
        }
    }


    /// <summary>
    /// The main window is hidden while the modal SelectionWindow is open. The finally block
    /// restores its previous visibility even if the dialog throws.
    /// </summary>
    public void SelectRegion()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var mainWin = Application.Current.MainWindow;
            // Without a main window the selection is skipped entirely and CustomSelectedRect stays
            // unchanged.
            if (mainWin == null) return;

            var originalVisibility = mainWin.Visibility;
            mainWin.Visibility = Visibility.Hidden;

            try
            {
                var selection = new SelectionWindow();
                // ShowDialog returns a nullable bool; a cancelled or closed dialog gives false or
                // null and keeps the old region.
                if (selection.ShowDialog() == true)
                {
                    this.CustomSelectedRect = selection.SelectedRegion;
                    // The size is truncated, not rounded; a width of 1280.7 is shown as 1280.
                    StatusText = $"Area Set: {(int)CustomSelectedRect.Width}x{(int)CustomSelectedRect.Height}";
                }
            }
            finally
            {
                mainWin.Visibility = originalVisibility;
            }
        });
    }

    /// <summary>
    /// Cancelling the dialog leaves both the logo path and the enabled flag untouched.
    /// </summary>
    private void BrowseLogoImage()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Select Logo/Watermark Image"
        };

        if (dialog.ShowDialog() == true)
        {
            LogoImagePath = dialog.FileName;
            IsLogoEnabled = true; // Enable watermark when image is selected
        }
    }

    /// <summary>
    /// Assigns the backing fields directly instead of LogoX, LogoY and LogoPosition, so setter
    /// logic for those properties is skipped. The three notifications below keep bindings in step,
    /// and the overlay refresh and settings save then run once here.
    /// </summary>
    public void SetLogoCustomLayout(double x, double y)
    {
        _logoX = x;
        _logoY = y;
        _logoPosition = Models.LogoPosition.Custom;
        
        // Notify UI of property changes
        OnPropertyChanged(nameof(LogoX));
        OnPropertyChanged(nameof(LogoY));
        OnPropertyChanged(nameof(LogoPosition));

        // Ensure overlay refreshes immediately
        UpdateWatermarkOverlay();
        
        // Persist to settings
        RequestSaveSettings();
    }

    /// <summary>
    /// Tries each candidate location in order and returns the first file that exists, or null when
    /// none do. An error while checking one candidate just moves on to the next. The fourth
    /// candidate climbs three directories above the base directory.
    /// </summary>
    private string? ResolveSoundFilePath(string fileName)
    {
        var candidates = new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Sound", fileName),
            Path.Combine(AppContext.BaseDirectory, "Resources", "Sound", fileName),
            Path.Combine(Environment.CurrentDirectory, "Resources", "Sound", fileName),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Resources", "Sound", fileName),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sound", fileName),
        };

        foreach (var candidate in candidates)
        {
            try
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    private void PlaySound(string fileName, double volume = 1.0)
    {
        try
        {
            // Playback errors are swallowed, so a sound failure never breaks the caller. A sound
            // file that cannot be found is skipped.
            string? path = ResolveSoundFilePath(fileName);
            // The volume, 1.0 by default, is passed unchanged to SoundService.
            if (path != null) Helpers.SoundService.Instance.Play(path, volume);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Keeps the template's size, scale and position inside the recording area; it returns
    /// immediately while the template is being dragged. A zero area size falls back to the primary
    /// screen size. Width is resolved in this order: Full, Half, percent, fixed width, then 800.
    /// Height checks the fixed height before the percent, and falls back to 200.
    /// </summary>
    private void ClampTemplatePosition()
    {
        if (IsTemplateDragging) return;
        
        double areaW = RecordingAreaWidth > 0 ? RecordingAreaWidth : SystemParameters.PrimaryScreenWidth;
        double areaH = RecordingAreaHeight > 0 ? RecordingAreaHeight : SystemParameters.PrimaryScreenHeight;
        
        // 1. Calculate effective base dimensions (Logical size relative to area)
        double baseW = 0, baseH = 0;
        
        if (string.Equals(TemplateWidthMode, "Full", StringComparison.OrdinalIgnoreCase)) baseW = areaW;
        else if (string.Equals(TemplateWidthMode, "Half", StringComparison.OrdinalIgnoreCase)) baseW = areaW / 2.0;
        else if (TemplateWidthPercent > 0) baseW = areaW * (TemplateWidthPercent / 100.0);
        else if (TemplateWidth > 0) baseW = TemplateWidth;
        else baseW = 800; // Internal fallback
        
        if (TemplateHeight > 0) baseH = TemplateHeight;
        else if (TemplateHeightPercent > 0) baseH = areaH * (TemplateHeightPercent / 100.0);
        else baseH = 200; // Internal fallback

        // 2. Constrain base dimensions to area
        baseW = Math.Min(baseW, areaW);
        baseH = Math.Min(baseH, areaH);

        // 3. Constrain Scale
        double effScale = TemplateScale > 0 ? TemplateScale : 1.0;
        // Example: an area of 1920x1080 with Full width gives baseW 1920. With no height set,
        // baseH is 200. A scale of 1.5 makes 2880, which exceeds 1920, so effScale becomes 1.0.
        // Height 200 then fits, maxX is 0 and maxY is 880.
        if (baseW * effScale > areaW) 
        {
            effScale = areaW / baseW;
            // TemplateScale is stored rounded to two decimals, while the unrounded effScale is
            // kept for the position math. For example, 1920/2500 = 0.768 is stored as 0.77.
            TemplateScale = Math.Round(effScale, 2);
        }
        if (baseH * effScale > areaH)
        {
            double scaleForH = areaH / baseH;
            // The height check can only lower the scale further; it never raises a scale already
            // reduced for width.
            if (scaleForH < effScale)
            {
                effScale = scaleForH;
                TemplateScale = Math.Round(effScale, 2);
            }
        }

        double scaledW = baseW * effScale;
        double scaledH = baseH * effScale;

        // Math.Max keeps the bounds non-negative when the scaled template fills the area.
        double maxX = Math.Max(0, areaW - scaledW);
        double maxY = Math.Max(0, areaH - scaledH);

        // 4. Clamp Position
        if (TemplateX > maxX) TemplateX = maxX;
        if (TemplateY > maxY) TemplateY = maxY;
        // The negative checks run after the upper bounds, so when maxX is 0 any TemplateX ends at
        // 0.
        if (TemplateX < 0) TemplateX = 0;
        if (TemplateY < 0) TemplateY = 0;
    }
}
