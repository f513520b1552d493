/*
 * Holds the bindable state for stream audio, licensing and trial status, the logo and ticker
 * overlays, the theme and the preview toggles, and exposes the command properties. Most setters go
 * through SetProperty, and only when the value really changes do they request a settings save,
 * refresh the watermark overlay, or both. Licence and trial values such as IsProFeaturesEnabled,
 * ShowBuyProMenu and TrialStatusText have no backing field and are computed on every read, so the
 * setters they depend on raise change notifications for them by hand. Pro-only toggles refuse to
 * turn on without entitlement, and UpdateProFeatures switches them off when entitlement is lost.
 * Time checks read SafeNow, and some also read DateTime.UtcNow.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PeltaTix.Models;
using PeltaTix.Helpers;
using PeltaTix.Services;
using System.IO.Pipes;
using System.Text.Json;
using NAudio.Wave;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// SetProperty returns false when the new value equals the stored one, so assigning the
        /// same value again does not trigger a save.
        /// </summary>
        public bool IsStreamDesktopAudioMuted
        {
            get => _isStreamDesktopAudioMuted;
            set { if (SetProperty(ref _isStreamDesktopAudioMuted, value)) RequestSaveSettings(); }
        }
        public double StreamMicVolume
        {
            get => _streamMicVolume;
            set { if (SetProperty(ref _streamMicVolume, value)) RequestSaveSettings(); }
        }
        public bool IsStreamMicMuted
        {
            get => _isStreamMicMuted;
            set { if (SetProperty(ref _isStreamMicMuted, value)) RequestSaveSettings(); }
        }
        /// <summary>
        /// Peak meters only raise PropertyChanged and are never saved here, unlike the volume and
        /// mute settings around them.
        /// </summary>
        public double StreamDesktopAudioPeak
        {
            get => _streamDesktopAudioPeak;
            set => SetProperty(ref _streamDesktopAudioPeak, value);
        }
        public double StreamMicPeak
        {
            get => _streamMicPeak;
            set => SetProperty(ref _streamMicPeak, value);
        }

        /// <summary>
        /// Persisted on change like the other stream audio options.
        /// </summary>
        public bool IsRecordStreamToDiskEnabled
        {
            get => _isRecordStreamToDiskEnabled;
            set
            {
                if (SetProperty(ref _isRecordStreamToDiskEnabled, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        /// <summary>
        /// Get-only command properties can be assigned only in a constructor or initializer, so
        /// these command instances stay fixed for the life of the view model.
        /// </summary>
        public ICommand ToggleStreamDesktopAudioMuteCommand { get; }
        public ICommand ToggleStreamMicMuteCommand { get; }

        /// <summary>
        /// Neither the noise reduction flag nor NoiseReductionLevel requests a save in its setter.
        /// </summary>
        public bool IsNoiseReductionEnabled
        {
            get => _isNoiseReductionEnabled;
            set => SetProperty(ref _isNoiseReductionEnabled, value);
        }

        public ICommand NavigateToScreenshotCommand { get; }
        public ICommand NavigateToVideoEditorCommand { get; }
        public ICommand EditRecordingInVideoEditorCommand { get; }
        public ICommand NavigateToAboutCommand { get; }
        public ICommand NavigateToHelpCommand { get; }
        public ICommand NavigateToBuyProCommand { get; }
        public ICommand OpenWebsiteCommand { get; }

        public ICommand AddStreamVideoCommand { get; }
        public ICommand RemoveStreamVideoCommand { get; }
        public ICommand MoveUpStreamVideoCommand { get; }
        public ICommand MoveDownStreamVideoCommand { get; }

        public int NoiseReductionLevel
        {
            get => _noiseReductionLevel;
            set => SetProperty(ref _noiseReductionLevel, value);
        }

        /// <summary>
        /// The Pro flag feeds the computed IsProFeaturesEnabled and ShowBuyProMenu, so both are
        /// re-announced after a change. UpdateProFeatures then runs and switches off Pro-only
        /// overlays if entitlement is now false.
        /// </summary>
        public bool IsProVersion
        {
            get => _isProVersion;
            set
            {
                if (SetProperty(ref _isProVersion, value))
                {
                    RequestSaveSettings();
                    OnPropertyChanged(nameof(IsProFeaturesEnabled));
                    OnPropertyChanged(nameof(ShowBuyProMenu));
                    UpdateProFeatures();
                }
            }
        }

        public string LicenseKey
        {
            get => _licenseKey;
            set { if (SetProperty(ref _licenseKey, value)) RequestSaveSettings(); }
        }

        /// <summary>
        /// Persisted on change. No other member shown reads it.
        /// </summary>
        public DateTime? LastKnownTime
        {
            get => _lastKnownTime;
            set { if (SetProperty(ref _lastKnownTime, value)) RequestSaveSettings(); }
        }

        /// <summary>
        /// The expiry date decides whether the licence counts as lifetime in ShowBuyProMenu, so
        /// that menu flag is re-announced after a save.
        /// </summary>
        public DateTime? LicenseExpiryDate
        {
            get => _licenseExpiryDate;
            set { if (SetProperty(ref _licenseExpiryDate, value)) { RequestSaveSettings(); OnPropertyChanged(nameof(ShowBuyProMenu)); } }
        }

        public DateTime? LastLicenseCheckDate
        {
            get => _lastLicenseCheckDate;
            set { if (SetProperty(ref _lastLicenseCheckDate, value)) RequestSaveSettings(); }
        }

        /// <summary>
        /// The install date anchors the 15-day trial. A change saves settings, re-announces every
        /// trial-derived property, and re-checks Pro features so overlays are revoked if the trial
        /// no longer covers them.
        /// </summary>
        public DateTime? InstallDate
        {
            get => _installDate;
            set
            {
                if (SetProperty(ref _installDate, value))
                {
                    RequestSaveSettings();
                    OnPropertyChanged(nameof(IsTrialActive));
                    OnPropertyChanged(nameof(IsProFeaturesEnabled));
                    OnPropertyChanged(nameof(TrialTimeRemaining));
                    OnPropertyChanged(nameof(TrialStatusText));
                    UpdateProFeatures();
                }
            }
        }

        /// <summary>
        /// Calls HardwareIdHelper.GetHardwareId on every read. Nothing is cached in this class.
        /// </summary>
        public string HardwareId => PeltaTix.Helpers.HardwareIdHelper.GetHardwareId();

        /// <summary>
        /// Persists the ban flag and asks bound views to re-read IsProFeaturesEnabled and
        /// IsProVersion.
        /// </summary>
        public bool IsDeviceBanned
        {
            get => _isDeviceBanned;
            set
            {
                if (SetProperty(ref _isDeviceBanned, value))
                {
                    RequestSaveSettings();
                    OnPropertyChanged(nameof(IsProFeaturesEnabled));
                    OnPropertyChanged(nameof(IsProVersion));
                }
            }
        }

        /// <summary>
        /// The ban reason is only held for binding and is not saved by this setter.
        /// </summary>
        public string BanReason
        {
            get => _banReason;
            set => SetProperty(ref _banReason, value);
        }

        /// <summary>
        /// The trial is active while the days since install, measured against SafeNow, fall between
        /// 0 and 15 inclusive. Installed 10 days ago gives 10, so true. 16 days gives false. An
        /// install date later than SafeNow gives a negative count, so false. No install date also
        /// gives false.
        /// </summary>
        public bool IsTrialActive
        {
            get
            {
                if (InstallDate.HasValue)
                {
                    var days = (SafeNow - InstallDate.Value).TotalDays;
                    return days >= 0 && days <= 15;
                }
                return false;
            }
        }

        /// <summary>
        /// With IsProVersion set and an expiry date present, the later of DateTime.UtcNow and
        /// SafeNow (in UTC) is compared against the expiry, so whichever clock is further ahead
        /// decides. For example, with expiry at 12:00 UTC, UtcNow at 11:00 and SafeNow at 12:30,
        /// the effective time is 12:30 and the result is false. An expired Pro licence returns
        /// false here and does not fall back to the trial. The trial is used only when IsProVersion
        /// is off or no expiry date is set.
        /// </summary>
        public bool IsProFeaturesEnabled
        {
            get
            {
                if (IsProVersion && LicenseExpiryDate.HasValue)
                {
                    var utcNow = DateTime.UtcNow;
                    // ToUniversalTime treats a DateTime whose Kind is Unspecified as local time,
                    // so a stored expiry without a kind is shifted by the machine's UTC offset.
                    var licUtc = LicenseExpiryDate.Value.ToUniversalTime();
                    var safeNowUtc = SafeNow.ToUniversalTime();
                    var effectiveNow = safeNowUtc > utcNow ? safeNowUtc : utcNow;
                    return effectiveNow < licUtc;
                }
                
                return IsTrialActive;
            }
        }

        /// <summary>
        /// Counts down to 15 days after install using SafeNow and clamps at zero. For example,
        /// installed 3.5 days ago gives 11.5 days, and installed 20 days ago gives TimeSpan.Zero.
        /// </summary>
        public TimeSpan TrialTimeRemaining
        {
            get
            {
                if (InstallDate.HasValue)
                {
                    var timeLeft = InstallDate.Value.AddDays(15) - SafeNow;
                    return timeLeft.TotalSeconds > 0 ? timeLeft : TimeSpan.Zero;
                }
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// SafeNow is read once into now, so every calculation below uses the same instant.
        /// </summary>
        public string TrialStatusText
        {
            get
            {
                var now = SafeNow;
                // The licence branch uses the same later-of-two-clocks rule as
                // IsProFeaturesEnabled, so the text and the feature gate agree on expiry.
                if (IsProVersion && LicenseExpiryDate.HasValue)
                {
                    var utcNow = DateTime.UtcNow;
                    var licUtc = LicenseExpiryDate.Value.ToUniversalTime();
                    var safeNowUtc = now.ToUniversalTime();
                    var effectiveNow = safeNowUtc > utcNow ? safeNowUtc : utcNow;
                    
                    var timeLeft = licUtc - effectiveNow;
                    if (timeLeft.TotalSeconds <= 0) return "LICENSE EXPIRED";
                    // Days come from TotalDays and the clock part from the Hours/Minutes/Seconds
                    // components. For example, 2 days 3 h 4 min 5 s renders as "2 Days 03:04:05",
                    // and 5 h 6 min 7 s renders as "05:06:07".
                    if (timeLeft.TotalDays >= 1)
                        return $"{Math.Floor(timeLeft.TotalDays)} Days {timeLeft.Hours:D2}:{timeLeft.Minutes:D2}:{timeLeft.Seconds:D2}";
                    return $"{timeLeft.Hours:D2}:{timeLeft.Minutes:D2}:{timeLeft.Seconds:D2}";
                }
                
                // IsTrialActive allows up to 15 days, so timeLeft here is never negative. At
                // exactly 15 days it is zero and the text reads TRIAL EXPIRED.
                if (IsTrialActive && InstallDate.HasValue)
                {
                    var timeLeft = InstallDate.Value.AddDays(15) - now;
                    if (timeLeft.TotalSeconds <= 0) return "TRIAL EXPIRED";
                    
                    if (timeLeft.TotalDays >= 1)
                        return $"{Math.Floor(timeLeft.TotalDays)} Days {timeLeft.Hours:D2}:{timeLeft.Minutes:D2}:{timeLeft.Seconds:D2}";
                    
                    return $"{timeLeft.Hours:D2}:{timeLeft.Minutes:D2}:{timeLeft.Seconds:D2}";
                }
                return "TRIAL EXPIRED";
            }
        }

        /// <summary>
        /// Only DateTime.UtcNow is used here, not SafeNow. A licence ending more than 30000 days
        /// from now hides the section. Any nearer or already-passed expiry, and the trial case,
        /// shows it.
        /// </summary>
        public bool ShouldShowTimeRemaining
        {
            get
            {
                if (IsProVersion && LicenseExpiryDate.HasValue)
                {
                    var utcNow = DateTime.UtcNow;
                    var licUtc = LicenseExpiryDate.Value.ToUniversalTime();
                    var diff = licUtc - utcNow;
                    
                    if (diff.TotalDays > 30000)
                        return false; // Lifetime (Hide entire section)
                    
                    return true;
                }
                
                return true; // Trial (Show section)
            }
        }

        /// <summary>
        /// Uses the same 30000-day test as ShouldShowTimeRemaining, so the Buy Pro menu and the
        /// time-remaining section hide together for a lifetime licence.
        /// </summary>
        public bool ShowBuyProMenu
        {
            get
            {
                if (IsProVersion && LicenseExpiryDate.HasValue)
                {
                    var utcNow = DateTime.UtcNow;
                    var licUtc = LicenseExpiryDate.Value.ToUniversalTime();
                    var diff = licUtc - utcNow;
                    
                    if (diff.TotalDays > 30000)
                        return false; // Unlimited/Lifetime
                    
                    return true;
                }
                
                return true; // Trial
            }
        }

        /// <summary>
        /// The licence title appears only while the licence still has time left by DateTime.UtcNow.
        /// An expired licence, or Pro without an expiry date, falls through to the trial title.
        /// </summary>
        public string TimeRemainingTitle
        {
            get
            {
                if (IsProVersion && LicenseExpiryDate.HasValue)
                {
                    var utcNow = DateTime.UtcNow;
                    var licUtc = LicenseExpiryDate.Value.ToUniversalTime();
                    var timeLeft = licUtc - utcNow;
                    
                    if (timeLeft.TotalSeconds > 0)
                        return "LICENSE TIME REMAINING";
                }
                
                return "TRIAL TIME REMAINING";
            }
        }

        /// <summary>
        /// Depends only on IsProVersion, not on whether the licence has expired.
        /// </summary>
        public string TimeRemainingButtonText
        {
            get
            {
                if (IsProVersion)
                {
                    return "Renew License";
                }
                return "Activate Pro Now";
            }
        }

        /// <summary>
        /// Only revokes and never re-enables anything. Assigning false to the toggles passes their
        /// Pro gate, because the gate only stops true. Called from the IsProVersion and InstallDate
        /// setters.
        /// </summary>
        private void UpdateProFeatures()
        {
            if (!IsProFeaturesEnabled)
            {
                // Revoke Pro-only visibility in runtime state
                IsLogoEnabled = false;
                IsTickerEnabled = false;
                IsWebcamEnabled = false;

                // Any exception from Close is swallowed, and the reference is cleared either way
                // so the closed window is not reused.
                if (_drawingWindow != null)
                {
                    try { _drawingWindow.Close(); } catch { }
                    _drawingWindow = null;
                }
            }
        }

        /// <summary>
        /// Turning the logo on without entitlement prompts for activation and raises
        /// PropertyChanged with the stored value unchanged, so a two-way-bound toggle reads false
        /// again. Turning it off is always allowed. This toggle is not saved here.
        /// </summary>
        public bool IsLogoEnabled
        {
            get => _isLogoEnabled;
            set
            {
                if (value && !IsProFeaturesEnabled)
                {
                    PromptForProActivation();
                    OnPropertyChanged(nameof(IsLogoEnabled)); // Restore toggle visually
                    return;
                }

                if (SetProperty(ref _isLogoEnabled, value))
                {
                    HandleWatermarkVisibility();
                }
            }
        }
        /// <summary>
        /// The logo path, position, animation, coordinates and opacity refresh the overlay but do
        /// not request a save. LogoSize and IsLogoShadowEnabled further down do both.
        /// </summary>
        public string LogoImagePath
        {
            get => _logoImagePath;
            set
            {
                if (SetProperty(ref _logoImagePath, value))
                {
                    UpdateWatermarkOverlay();
                }
            }
        }
        public LogoPosition LogoPosition
        {
            get => _logoPosition;
            set
            {
                if (SetProperty(ref _logoPosition, value))
                {
                    UpdateWatermarkOverlay();
                }
            }
        }
        public LogoAnimation LogoAnimation
        {
            get => _logoAnimation;
            set
            {
                if (SetProperty(ref _logoAnimation, value))
                {
                    UpdateWatermarkOverlay();
                }
            }
        }
        public double LogoX
        {
            get => _logoX;
            set
            {
                if (SetProperty(ref _logoX, value))
                {
                    UpdateWatermarkOverlay();
                }
            }
        }
        public double LogoY
        {
            get => _logoY;
            set
            {
                if (SetProperty(ref _logoY, value))
                {
                    UpdateWatermarkOverlay();
                }
            }
        }
        public double LogoOpacity
        {
            get => _logoOpacity;
            set
            {
                if (SetProperty(ref _logoOpacity, value))
                {
                    UpdateWatermarkOverlay();
                }
            }
        }

        /// <summary>
        /// Unlike the logo placement properties, the badge animation is also persisted.
        /// </summary>
        public BadgeAnimation BadgeAnimation
        {
            get => _badgeAnimation;
            set
            {
                if (SetProperty(ref _badgeAnimation, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        /// <summary>
        /// Enum.GetValues builds a new array on each read. The available-values properties are
        /// intended as item sources for the enum pickers.
        /// </summary>
        public Array AvailableBadgeAnimations => Enum.GetValues(typeof(BadgeAnimation));

        /// <summary>
        /// The Pro gate works as it does for IsLogoEnabled. Enabling the ticker writes
        /// _activeTemplate directly, bypassing any ActiveTemplate setter logic, and raises the
        /// notification by hand. The overlay is refreshed before HandleWatermarkVisibility runs,
        /// and the settings are saved last.
        /// </summary>
        public bool IsTickerEnabled
        {
            get => _isTickerEnabled;
            set
            {
                if (value && !IsProFeaturesEnabled)
                {
                    PromptForProActivation();
                    OnPropertyChanged(nameof(IsTickerEnabled)); // Restore toggle visually
                    return;
                }

                if (SetProperty(ref _isTickerEnabled, value))
                {
                    if (value)
                    {
                        _activeTemplate = "Premium Ticker";
                        OnPropertyChanged(nameof(ActiveTemplate));
                    }
                    OnPropertyChanged(nameof(IsTickerVisible));
                    OnPropertyChanged(nameof(IsTemplateStudioEnabled));
                    UpdateWatermarkOverlay();
                    HandleWatermarkVisibility();
                    RequestSaveSettings();
                }
            }
        }
        public string TickerBadge
        {
            get => _tickerBadge;
            set
            {
                if (SetProperty(ref _tickerBadge, value))
                {
                    UpdateWatermarkOverlay();
                }
            }
        }

        /// <summary>
        /// The preset name is matched case-insensitively, so "Breaking" becomes "breaking" and
        /// selects the first case. Null or whitespace returns without doing anything. An unknown
        /// name changes no value, but the overlay is still refreshed and settings saved.
        /// </summary>
        [RelayCommand]
        public void ApplyTickerPreset(string preset)
        {
            if (string.IsNullOrWhiteSpace(preset)) return;
            switch (preset.ToLowerInvariant())
            {
                case "breaking":
                    // Each assignment goes through its property setter, so the overlay refreshes
                    // once per property. TickerMain's setter does not save, which leaves the final
                    // RequestSaveSettings to persist the new text.
                    TickerBadge = "BREAKING NEWS";
                    TickerBadgeColor = "#B91C1C";
                    TickerBadgeTextColor = "#FFFFFF";
                    TickerMain = "[B]ALERT:[/B] Global live broadcast active; [TIME] Market rallies with strong momentum; Weather: Clear skies ahead; Ultra-smooth 60 FPS recording stream enabled";
                    // The gradient list is cleared before two new stops are added, so every preset
                    // leaves exactly two gradient colours.
                    TickerGradientColors.Clear();
                    TickerGradientColors.Add(new GradientColorItem("#B91C1C"));
                    TickerGradientColors.Add(new GradientColorItem("#7F1D1D"));
                    break;
                case "announcement":
                    TickerBadge = "ANNOUNCEMENT";
                    TickerBadgeColor = "#7B61FF";
                    TickerBadgeTextColor = "#FFFFFF";
                    TickerMain = "[B]WELCOME:[/B] Thanks for tuning in today; [TIME] Join our community and subscribe for more updates; Special giveaway happening this week!";
                    TickerGradientColors.Clear();
                    TickerGradientColors.Add(new GradientColorItem("#4338CA"));
                    TickerGradientColors.Add(new GradientColorItem("#6D28D9"));
                    break;
                case "live":
                    TickerBadge = "LIVE UPDATE";
                    TickerBadgeColor = "#00D4FF";
                    TickerBadgeTextColor = "#0F172A";
                    TickerMain = "[B]SYSTEM READY:[/B] Audio & video bitrates calibrated; [TIME] Zero dropped frames detected; Low-latency streaming active";
                    TickerGradientColors.Clear();
                    TickerGradientColors.Add(new GradientColorItem("#0F172A"));
                    TickerGradientColors.Add(new GradientColorItem("#1E293B"));
                    break;
                case "gaming":
                    TickerBadge = "GAMING LIVE";
                    TickerBadgeColor = "#10B981";
                    TickerBadgeTextColor = "#000000";
                    TickerMain = "[B]MATCH TIME:[/B] Finals championship round; [TIME] Type !discord in chat to join squad; High score leaderboard active";
                    TickerGradientColors.Clear();
                    TickerGradientColors.Add(new GradientColorItem("#064E3B"));
                    TickerGradientColors.Add(new GradientColorItem("#047857"));
                    break;
            }
            UpdateWatermarkOverlay();
            RequestSaveSettings();
        }

        /// <summary>
        /// The main ticker text refreshes the overlay but does not request a save, unlike the other
        /// ticker appearance settings.
        /// </summary>
        public string TickerMain
        {
            get => _tickerMain;
            set
            {
                if (SetProperty(ref _tickerMain, value))
                {
                    UpdateWatermarkOverlay();
                }
            }
        }
        public string TickerFontFamily
        {
            get => _tickerFontFamily;
            set
            {
                if (SetProperty(ref _tickerFontFamily, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public string TickerBadgeFontFamily
        {
            get => _tickerBadgeFontFamily;
            set
            {
                if (SetProperty(ref _tickerBadgeFontFamily, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerOpacity
        {
            get => _tickerOpacity;
            set
            {
                if (SetProperty(ref _tickerOpacity, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerSpeed
        {
            get => _tickerSpeed;
            set
            {
                if (SetProperty(ref _tickerSpeed, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public TickerAnimation TickerAnimation
        {
            get => _tickerAnimation;
            set
            {
                if (SetProperty(ref _tickerAnimation, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public TickerDirection TickerDirection
        {
            get => _tickerDirection;
            set
            {
                if (SetProperty(ref _tickerDirection, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerWidth
        {
            get => _tickerWidth;
            set
            {
                if (SetProperty(ref _tickerWidth, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerHeight
        {
            get => _tickerHeight;
            set
            {
                if (SetProperty(ref _tickerHeight, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }

        /// <summary>
        /// Writing the backing fields directly means the overlay refreshes and the save is
        /// requested once rather than once per property. It also means the TickerPosition setter's
        /// auto-enable of the ticker, and with it the Pro check, does not run. Five notifications
        /// are then raised so bindings pick up all the new values.
        /// </summary>
        public void SetTickerCustomLayout(double w, double h, double x, double y)
        {
            _tickerWidth = w;
            _tickerHeight = h;
            _tickerX = x;
            _tickerY = y;
            _tickerPosition = TickerPosition.Custom;
            
            OnPropertyChanged(nameof(TickerWidth));
            OnPropertyChanged(nameof(TickerHeight));
            OnPropertyChanged(nameof(TickerX));
            OnPropertyChanged(nameof(TickerY));
            OnPropertyChanged(nameof(TickerPosition));
            
            UpdateWatermarkOverlay();
            RequestSaveSettings();
        }
        /// <summary>
        /// Choosing Custom switches the ticker on through IsTickerEnabled, so without entitlement
        /// that prompts for activation and the ticker stays off. Any other position only
        /// re-evaluates watermark visibility. This setter does not call UpdateWatermarkOverlay
        /// itself.
        /// </summary>
        public TickerPosition TickerPosition
        {
            get => _tickerPosition;
            set
            {
                if (SetProperty(ref _tickerPosition, value))
                {
                    if (value == TickerPosition.Custom)
                    {
                        if (!IsTickerEnabled)
                        {
                            IsTickerEnabled = true;
                        }
                    }
                    else
                    {
                        HandleWatermarkVisibility();
                    }
                    RequestSaveSettings();
                }
            }
        }
        public double TickerX
        {
            get => _tickerX;
            set
            {
                if (SetProperty(ref _tickerX, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerY
        {
            get => _tickerY;
            set
            {
                if (SetProperty(ref _tickerY, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public string TickerBorderColor
        {
            get => _tickerBorderColor;
            set
            {
                if (SetProperty(ref _tickerBorderColor, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerBorderThickness
        {
            get => _tickerBorderThickness;
            set
            {
                if (SetProperty(ref _tickerBorderThickness, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public bool IsTickerShadowEnabled
        {
            get => _isTickerShadowEnabled;
            set
            {
                if (SetProperty(ref _isTickerShadowEnabled, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public string TickerBadgeColor
        {
            get => _tickerBadgeColor;
            set
            {
                if (SetProperty(ref _tickerBadgeColor, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public string TickerBadgeTextColor
        {
            get => _tickerBadgeTextColor;
            set
            {
                if (SetProperty(ref _tickerBadgeTextColor, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerFontSize
        {
            get => _tickerFontSize;
            set
            {
                if (SetProperty(ref _tickerFontSize, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerBadgeFontSize
        {
            get => _tickerBadgeFontSize;
            set
            {
                if (SetProperty(ref _tickerBadgeFontSize, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerBadgeVerticalOffset
        {
            get => _tickerBadgeVerticalOffset;
            set
            {
                if (SetProperty(ref _tickerBadgeVerticalOffset, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerMainVerticalOffset
        {
            get => _tickerMainVerticalOffset;
            set
            {
                if (SetProperty(ref _tickerMainVerticalOffset, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerBadgeWidth
        {
            get => _tickerBadgeWidth;
            set
            {
                if (SetProperty(ref _tickerBadgeWidth, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double TickerBadgeHeight
        {
            get => _tickerBadgeHeight;
            set
            {
                if (SetProperty(ref _tickerBadgeHeight, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public bool IsLogoShadowEnabled
        {
            get => _isLogoShadowEnabled;
            set
            {
                if (SetProperty(ref _isLogoShadowEnabled, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        public double LogoSize
        {
            get => _logoSize;
            set
            {
                if (SetProperty(ref _logoSize, value))
                {
                    UpdateWatermarkOverlay();
                    RequestSaveSettings();
                }
            }
        }
        /// <summary>
        /// Toolbar and webcam placement values only notify. None of these setters saves or
        /// refreshes an overlay.
        /// </summary>
        public double ToolbarX { get => _toolbarX; set => SetProperty(ref _toolbarX, value); }
        public double ToolbarY { get => _toolbarY; set => SetProperty(ref _toolbarY, value); }
        public double WebcamX { get => _webcamX; set => SetProperty(ref _webcamX, value); }
        public double WebcamY { get => _webcamY; set => SetProperty(ref _webcamY, value); }
        public double WebcamScale { get => _webcamScale; set => SetProperty(ref _webcamScale, value); }
        public Array AvailableLogoAnimations => Enum.GetValues(typeof(LogoAnimation));
        public Array AvailableLogoPositions => Enum.GetValues(typeof(LogoPosition));

        public Array AvailableTickerPositions => Enum.GetValues(typeof(TickerPosition));
        public Array AvailableTickerDirections => Enum.GetValues(typeof(TickerDirection));
        public Array AvailableTickerAnimations => Enum.GetValues(typeof(TickerAnimation));

        /// <summary>
        /// Unlike the get-only commands, these have setters, so they can be assigned or replaced
        /// after construction.
        /// </summary>
        public ICommand BrowseLogoImageCommand { get; set; }
        public ICommand SetLogoPositionCommand { get; set; }

        /// <summary>
        /// Maps any input to one of four canonical names, ignoring case. For example, "night" gives
        /// Black, "WHITE" gives Light, "studio" gives Studio, and null, blank or "Blue" gives Dark.
        /// </summary>
        private static string NormalizeThemeName(string theme)
        {
            if (string.IsNullOrWhiteSpace(theme))
                return "Dark";

            if (string.Equals(theme, "Black", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(theme, "Night", StringComparison.OrdinalIgnoreCase))
            {
                return "Black";
            }

            if (string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(theme, "White", StringComparison.OrdinalIgnoreCase))
            {
                return "Light";
            }

            if (string.Equals(theme, "Studio", StringComparison.OrdinalIgnoreCase))
            {
                return "Studio";
            }

            return "Dark";
        }

        /// <summary>
        /// Being static, the event is subscribed on the type rather than on a view-model instance.
        /// </summary>
        public static event Action<string>? ThemeChanged;
        /// <summary>
        /// The value is normalised before the comparison, so assigning "night" when the stored
        /// theme is already Black counts as no change and nothing is reapplied. On a real change
        /// the theme is applied first, then the webcam frame is updated. The theme is not saved
        /// here.
        /// </summary>
        public string ThemeName
        {
            get => _themeName;
            set
            {
                var normalized = NormalizeThemeName(value);
                if (SetProperty(ref _themeName, normalized))
                {
                    ApplyTheme(normalized);
                    UpdateWebcamFrame();
                }
            }
        }
        public string ActiveLayoutMode
        {
            get => _activeLayoutMode;
            set => SetProperty(ref _activeLayoutMode, value);
        }

        /// <summary>
        /// On change, the flag is mirrored into the static PreviewSettings, so code that reads
        /// PreviewSettings sees the same state without a reference to this view model.
        /// </summary>
        public bool IsMainPreviewEnabled
        {
            get => _isMainPreviewEnabled;
            set
            {
                if (SetProperty(ref _isMainPreviewEnabled, value))
                {
                    PeltaTix.Models.PreviewSettings.IsMainPreviewEnabled = value;
                }
            }
        }

        /// <summary>
        /// Mirrored into PreviewSettings on change, the same way as the main preview flag.
        /// </summary>
        public bool IsCardPreviewsEnabled
        {
            get => _isCardPreviewsEnabled;
            set
            {
                if (SetProperty(ref _isCardPreviewsEnabled, value))
                {
                    PeltaTix.Models.PreviewSettings.IsCardPreviewsEnabled = value;
                }
            }
        }

        /// <summary>
        /// Get-only like the command group above, so each command is created once during
        /// construction.
        /// </summary>
        public ICommand StartStopCommand { get; }
        public ICommand PauseResumeCommand { get; }
        public ICommand NavigateToDashboardCommand { get; }
        public ICommand NavigateToWebcamCommand { get; }
        public ICommand NavigateToLibraryCommand { get; }

        public ICommand PlayRecordingCommand { get; }
        public ICommand DeleteRecordingCommand { get; }
        public ICommand SetAsPrimaryCameraCommand { get; }
        public ICommand OpenInFolderCommand { get; }
        public ICommand RefreshLibraryCommand { get; }
        public ICommand OpenOutputFolderCommand { get; }
        public ICommand SelectFilterTypeCommand { get; }
        public ICommand ToggleDrawingToolsCommand { get; }
        public ICommand NavigateToSettingsCommand { get; }
        public ICommand NavigateToStreamCommand { get; }
        public ICommand StartStopStreamCommand { get; }
        public ICommand OpenPlatformDashboardCommand { get; }
        public ICommand PasteStreamKeyCommand { get; }
        public ICommand ClearStreamKeyCommand { get; }
        public ICommand ResetDefaultServerUrlCommand { get; }
        public ICommand TestStreamConnectionCommand { get; }
        public ICommand SelectPlatformCommand { get; }
        public ICommand SelectCustomFrameCommand { get; }
        public ICommand BrowseOutputFolderCommand { get; }
        public ICommand CaptureScreenshotCommand { get; }
        public ICommand SelectRegionCommand { get; }
        public ICommand ClearSelectionCommand { get; }
        public ICommand PickColorCommand { get; }
        public ICommand PickGradientColorCommand { get; }
        public ICommand AddGradientColorCommand { get; }
        public ICommand RemoveGradientColorCommand { get; }
        public ICommand ActivateLicenseCommand { get; }
        /// <summary>
        /// The dismiss commands are settable like the logo commands, so they can be assigned
        /// outside the constructor.
        /// </summary>
        public ICommand DismissLogoCommand { get; set; }
        public ICommand DismissTickerCommand { get; set; }
        public ICommand DismissWebcamCommand { get; set; }
        public ICommand InstallDriverCommand { get; }
        public ICommand OpenDriverFolderCommand { get; }
        public ICommand ResetHotkeysCommand { get; }
        public ICommand ClearLastScreenshotCommand { get; }
        public ICommand OpenLastScreenshotCommand { get; }
        public ICommand OpenLastScreenshotFolderCommand { get; }
        public ICommand ViewLastScreenshotInLibraryCommand { get; }

        /// <summary>
        /// The announcement text and the HasAnnouncement flag are set independently.
        /// HasAnnouncement is not derived from the text being non-empty.
        /// </summary>
        public string AnnouncementText
        {
            get => _announcementText;
            set => SetProperty(ref _announcementText, value);
        }

        public bool HasAnnouncement
        {
            get => _hasAnnouncement;
            set => SetProperty(ref _hasAnnouncement, value);
        }
    }
}
