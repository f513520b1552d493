/*
 * Keeps the main view model's licensing, device-ban and update state in step with local key checks
 * and server heartbeats. It also manages the overlay windows, the camera and microphone lists, and
 * shutdown. License outcomes from CheckLicenseOnlineAsync and ProcessHeartbeatResponse end in
 * RevokeLicenseAsync or EnforceDeviceBan, which clear the Pro fields, raise property-change
 * notifications and save settings on the UI thread. Device lists are read through AForge
 * DirectShow on a worker thread and then applied on the dispatcher, where the bound collections
 * are rebuilt and the saved selection is reconciled. Window fields hold one reference each and are
 * set back to null when their window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Services;
using PeltaTix.Views;
using PeltaTix.Views.Annotations;
using System.Windows;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Shows the auto-update window. If one is already open, it is brought forward instead.
        /// </summary>
        private void ShowUpdateModalOnce(UpdateCheckResult updateResult)
        {
            // Dispatcher.Invoke runs synchronously, so a caller on a background thread waits until
            // the window is shown or activated.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // The same lock guards the Closed handler below, so a window closing cannot clear
                // _activeUpdateWindow while this block is reading or replacing it. Monitor locks
                // are re-entrant, so the handler running on this same UI thread does not deadlock.
                lock (_updateWindowLock)
                {
                    // Already open → just bring the existing one forward.
                    if (_activeUpdateWindow != null && _activeUpdateWindow.IsLoaded)
                    {
                        // The return exits only the dispatcher lambda. If Activate throws, the
                        // empty catch lets execution fall through, and a fresh window replaces the
                        // stale reference.
                        try { _activeUpdateWindow.Activate(); return; } catch { }
                    }

                    // If anything in this attempt throws, for example assigning the owner, the
                    // catch block below repeats the setup without an owner so the update prompt is
                    // still shown.
                    try
                    {
                        var updateModal = new UpdateWindow(updateResult);
                        _activeUpdateWindow = updateModal;
                        // The Closed handler clears the field so that the next heartbeat that
                        // reports an update opens a new window instead of trying to activate a
                        // closed one.
                        updateModal.Closed += (s, e) =>
                        {
                            lock (_updateWindowLock)
                            {
                                _activeUpdateWindow = null;
                            }
                        };

                        // An owner is assigned only when the main window exists and has loaded;
                        // otherwise the update window opens unowned.
                        if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow.IsLoaded)
                        {
                            updateModal.Owner = System.Windows.Application.Current.MainWindow;
                        }
                        updateModal.Show();
                    }
                    catch
                    {
                        // This is the second attempt: the same construction and Closed wiring,
                        // with no Owner assignment. A failure here is swallowed and no window
                        // appears.
                        try
                        {
                            var updateModal = new UpdateWindow(updateResult);
                            _activeUpdateWindow = updateModal;
                            updateModal.Closed += (s, e) =>
                            {
                                lock (_updateWindowLock)
                                {
                                    _activeUpdateWindow = null;
                                }
                            };
                            updateModal.Show();
                        }
                        catch { }
                    }
                }
            });
        }


        /// <summary>
        /// This method is called with each heartbeat result. It applies, in order, the ban state, a
        /// server-side expiry change, the announcement banner and update detection, all on the UI
        /// thread. A null response is ignored and leaves every property unchanged.
        /// </summary>
        private void ProcessHeartbeatResponse(OnlineLicenseService.HeartbeatResponse hb)
        {
            if (hb == null) return;

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // --- 1) Check if device is banned ---
                if (hb.IsBanned)
                {
                    // A ban ends processing at this point, so the expiry, announcement and update
                    // steps are skipped for a banned device.
                    EnforceDeviceBan(hb.BanReason);
                    return;
                }
                else if (IsDeviceBanned)
                {
                    // A previously banned device that the server no longer reports as banned is
                    // unbanned here. SaveSettings is called directly so the cleared flag is
                    // persisted.
                    IsDeviceBanned = false;
                    BanReason = null;
                    SaveSettings();
                }

                // --- 2) License expiration sync: pick up renewals / extensions from admin ---
                if (hb.IsPro && hb.ExpiresAt.HasValue && IsProVersion)
                {
                    // The expiry date is only copied when both the server and the local state say
                    // Pro, so a heartbeat cannot grant Pro by itself; it can only move an existing
                    // expiry date.
                    if (LicenseExpiryDate != hb.ExpiresAt.Value)
                    {
                        LicenseExpiryDate = hb.ExpiresAt.Value;
                        RequestSaveSettings();
                    }
                }

                // --- 3) Announcement (general notice) sync ---
                if (!string.IsNullOrWhiteSpace(hb.Announcement))
                {
                    // The text is always refreshed, but the banner flag is raised only if the user
                    // has not dismissed it during this session. A blank announcement clears both
                    // the text and the flag.
                    var announcement = hb.Announcement.Trim();
                    AnnouncementText = announcement;
                    if (!_isAnnouncementDismissedThisSession)
                    {
                        HasAnnouncement = true;
                    }
                }
                else
                {
                    AnnouncementText = "";
                    HasAnnouncement = false;
                }

                // --- 4) Update detection: a returned version string is compared with the current one;
                // without a version string the server's update flag is used. ---
                bool updateAvailable = false;
                if (!string.IsNullOrWhiteSpace(hb.LatestVersion))
                {
                    // A returned version string takes precedence. For example, if the current
                    // version is older than " 2.1.0 " trimmed to "2.1.0", the result is true. If
                    // IsNewerVersion reports that the current version is not older, the result is
                    // false even when the server's HasUpdate flag is set.
                    updateAvailable = UpdateService.IsNewerVersion(UpdateService.CurrentVersion, hb.LatestVersion.Trim());
                }
                else if (hb.HasUpdate)
                {
                    updateAvailable = true;
                }

                // The update properties are filled and the window is requested only when a version
                // string came back; in every other case HasUpdateAvailable is set to false.
                if (updateAvailable && !string.IsNullOrWhiteSpace(hb.LatestVersion))
                {
                    HasUpdateAvailable = true;
                    UpdateLatestVersion = hb.LatestVersion.Trim();
                    // A blank download URL or blank release notes from the server fall back to
                    // built-in defaults, so the update window always has values to display.
                    UpdateDownloadUrl = !string.IsNullOrWhiteSpace(hb.DownloadUrl) ? hb.DownloadUrl.Trim() : "https://updates.example/downloads/PXStudio_Setup.exe";
                    UpdateReleaseNotes = !string.IsNullOrWhiteSpace(hb.ReleaseNotes)
                        ? hb.ReleaseNotes
                        : "New DirectX 11 4K 60FPS screen capture engine, multi-camera phone webcam bridge, studio broadcast hub with Rumble & RTMP live streaming, and high-fidelity audio mixer.";

                    // Show the update window unless one is already open
                    ShowUpdateModalOnce(new UpdateCheckResult
                    {
                        HasUpdate = true,
                        CurrentVersion = UpdateService.CurrentVersion,
                        LatestVersion = UpdateLatestVersion,
                        DownloadUrl = UpdateDownloadUrl,
                        ReleaseNotes = UpdateReleaseNotes,
                        Mandatory = hb.Mandatory
                    });
                }
                else
                {
                    HasUpdateAvailable = false;
                }
            });
        }

        /// <summary>
        /// Turns off both the ticker and the template studio, refreshes the watermark overlay so it
        /// reflects that, and queues a settings save. Any exception is swallowed, so the flags may
        /// stay partly changed.
        /// </summary>
        private void CloseTemplate()
        {
            try
            {
                IsTickerEnabled = false;
                IsTemplateStudioEnabled = false;
                UpdateWatermarkOverlay();
                RequestSaveSettings();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores the position as given, without validation. NaN or infinite values are turned into
        /// -1 later by NormalizeTemplateStudioSettings.
        /// </summary>
        public void SetTemplateCustomLayout(double x, double y)
        {
            TemplateX = x;
            TemplateY = y;
        }

        private bool HasVisibleOverlayContent()
        {
            // Returns true when at least one of the logo, webcam or ticker overlays is switched
            // on.
            return IsLogoEnabled || IsWebcamEnabled || IsTickerEnabled;
        }

        /// <summary>
        /// Matching ignores case and returns the canonical spelling: "half" becomes "Half". Null,
        /// empty and any other text become "Auto".
        /// </summary>
        private static string NormalizeTemplateWidthMode(string value)
        {
            if (string.Equals(value, "Half", StringComparison.OrdinalIgnoreCase))
            {
                return "Half";
            }

            if (string.Equals(value, "Full", StringComparison.OrdinalIgnoreCase))
            {
                return "Full";
            }

            return "Auto";
        }

        private static double NormalizeTemplatePercent(double value)
        {
            // NaN and infinities become 0, and other values are clamped into the 0–100 range. For
            // example, 120 gives 100 and -5 gives 0.
            return double.IsNaN(value) || double.IsInfinity(value)
                ? 0d
                : Math.Clamp(value, 0d, 100d);
        }

        private static double NormalizeTemplatePixelSize(double value, double minValue)
        {
            // Invalid or non-positive sizes become -1, which NormalizeTemplateStudioSettings
            // treats as "no explicit pixel size". Positive sizes are raised to at least minValue;
            // for example, width 100 with a minimum of 150 gives 150.
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0d
                ? -1d
                : Math.Max(minValue, value);
        }

        private static double NormalizeTemplateCoordinate(double value)
        {
            // Only NaN and infinities are replaced, with -1. Negative finite coordinates pass
            // through unchanged.
            return double.IsNaN(value) || double.IsInfinity(value)
                ? -1d
                : value;
        }

        /// <summary>
        /// Each template setting is repaired in place, and then any explicit pixel size overrides
        /// the relative sizing. For example, width 100 becomes 150, which is greater than 0, so the
        /// mode is forced to "Auto" and the width percent to 0. A width of 0 becomes -1, and the
        /// normalized mode and percent are kept.
        /// </summary>
        private void NormalizeTemplateStudioSettings()
        {
            TemplateWidthMode = NormalizeTemplateWidthMode(TemplateWidthMode);
            TemplateWidthPercent = NormalizeTemplatePercent(TemplateWidthPercent);
            TemplateHeightPercent = NormalizeTemplatePercent(TemplateHeightPercent);
            TemplateWidth = NormalizeTemplatePixelSize(TemplateWidth, 150d);
            TemplateHeight = NormalizeTemplatePixelSize(TemplateHeight, 40d);
            // A bad scale falls back to 1; unlike the pixel sizes, a scale has no minimum.
            TemplateScale = double.IsNaN(TemplateScale) || double.IsInfinity(TemplateScale) || TemplateScale <= 0d
                ? 1d
                : TemplateScale;
            TemplateX = NormalizeTemplateCoordinate(TemplateX);
            TemplateY = NormalizeTemplateCoordinate(TemplateY);

            // This check has to follow the pixel-size normalization, because only after it is -1
            // reliably "unset" and a positive value reliably a usable size.
            if (TemplateWidth > 0d)
            {
                TemplateWidthMode = "Auto";
                TemplateWidthPercent = 0d;
            }

            if (TemplateHeight > 0d)
            {
                TemplateHeightPercent = 0d;
            }
        }

        /// <summary>
        /// Clears the Pro license on the UI thread, pushes the trial start back, recomputes feature
        /// flags and persists the result before telling the user. The caller awaits the dispatcher
        /// operation, so everything, including the message box, has run when the task completes.
        /// </summary>
        public async System.Threading.Tasks.Task RevokeLicenseAsync(string message)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsProVersion = false;
                LicenseKey = string.Empty;
                LicenseExpiryDate = null;

                // Reset trial start to a long time ago
                InstallDate = DateTime.Now.AddDays(-30);

                // UpdateProFeatures runs after the license fields change, so derived state is
                // recomputed from the cleared values. The explicit notifications that follow cover
                // computed properties that bindings would not otherwise re-read.
                UpdateProFeatures();

                OnPropertyChanged(nameof(IsProVersion));
                OnPropertyChanged(nameof(LicenseKey));
                OnPropertyChanged(nameof(LicenseExpiryDate));
                OnPropertyChanged(nameof(IsProFeaturesEnabled));
                OnPropertyChanged(nameof(IsTrialActive));
                OnPropertyChanged(nameof(ShowBuyProMenu));
                OnPropertyChanged(nameof(ShouldShowTimeRemaining));
                OnPropertyChanged(nameof(TimeRemainingTitle));
                OnPropertyChanged(nameof(TimeRemainingButtonText));

                // The revoked state is saved before the message box is shown. A failure to display
                // the message therefore cannot leave Pro still persisted.
                SaveSettings();

                try
                {
                    PXMessageBox.Show(message, "License Revoked", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            });
        }

        /// <summary>
        /// Marks the device as banned, stops any active recording or stream, removes the Pro
        /// license, and moves the install date a year back; it then saves and warns the user. The
        /// ban is lifted only by a heartbeat that no longer reports it. Called from
        /// ProcessHeartbeatResponse inside its own dispatcher call, Invoke runs this inline on the
        /// same thread.
        /// </summary>
        public void EnforceDeviceBan(string reason)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IsDeviceBanned = true;
                // A blank reason from the server is replaced with a generic message, so BanReason
                // is never empty while a ban is in force.
                BanReason = !string.IsNullOrWhiteSpace(reason) ? reason : "This device has been restricted by the administrator.";

                if (IsRecording)
                {
                    // The start/stop methods toggle the current state, so each one is called only
                    // when its activity is running, which makes the call a stop. Failures are
                    // ignored so the license fields are still cleared.
                    try { StartStopRecording(); } catch { }
                }
                if (IsStreaming)
                {
                    try { StartStopStreaming(); } catch { }
                }

                IsProVersion = false;
                LicenseKey = string.Empty;
                LicenseExpiryDate = null;

                // Reset trial start to an old date so the trial is expired too
                InstallDate = DateTime.Now.AddDays(-365);

                UpdateProFeatures();

                OnPropertyChanged(nameof(IsProVersion));
                OnPropertyChanged(nameof(LicenseKey));
                OnPropertyChanged(nameof(LicenseExpiryDate));
                OnPropertyChanged(nameof(IsProFeaturesEnabled));
                OnPropertyChanged(nameof(IsTrialActive));
                OnPropertyChanged(nameof(IsDeviceBanned));

                SaveSettings();

                try
                {
                    PXMessageBox.Show($"Access Denied: This workstation has been blocked from using PX Recorder Pro by the administrator.\n\nReason: {BanReason}", "Workstation Restricted", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
            });
        }

        /// <summary>
        /// Checks run in a fixed order: ban, Pro flag, key presence, local key validation, local
        /// expiry, a 30-day cooldown, then the online service. The first failure revokes the
        /// license or bans the device. Non-Pro and already-banned installs return without any work.
        /// Any exception in these steps ends the check silently without changing
        /// LastLicenseCheckDate, so the next call tries again.
        /// </summary>
        public async System.Threading.Tasks.Task CheckLicenseOnlineAsync(bool force = false)
        {
            if (IsDeviceBanned) return; // Already enforced
            if (!IsProVersion) return;
            if (string.IsNullOrEmpty(LicenseKey))
            {
                await RevokeLicenseAsync("No valid license key found. Pro features have been disabled.");
                return;
            }

            try
            {
                var hardwareId = HardwareIdHelper.GetHardwareId();
                bool isValid;
                DateTime expiry;

                // Signed keys are checked against the hardware ID by SignedLicense; other keys go
                // through LicenseManager. Both must pass before the expiry and online steps are
                // reached.
                if (SignedLicense.IsSignedKey(LicenseKey))
                {
                    isValid = SignedLicense.TryValidate(LicenseKey, hardwareId, out expiry, out _);
                }
                else
                {
                    isValid = LicenseManager.ValidateLicenseKey(LicenseKey, hardwareId);
                }

                if (!isValid)
                {
                    await RevokeLicenseAsync("Your license key is invalid for this machine. Pro features have been disabled.");
                    return;
                }

                // Check expiration
                if (LicenseExpiryDate.HasValue)
                {
                    // Both sides are compared in UTC. An expiry at exactly the current instant
                    // already counts as expired.
                    if (LicenseExpiryDate.Value.ToUniversalTime() <= DateTime.UtcNow)
                    {
                        await RevokeLicenseAsync("Your license has expired. Please renew your subscription to continue using Pro features.");
                        return;
                    }
                }

                // Cooldown check (30 days) if not forced
                if (!force && LastLicenseCheckDate.HasValue)
                {
                    // This applies only when force is false. For example, with the last check 10
                    // days ago, 10 is less than 30 and the method returns before contacting the
                    // server; at 30 days or more the online check runs.
                    if ((DateTime.UtcNow - LastLicenseCheckDate.Value.ToUniversalTime()).TotalDays < 30)
                    {
                        return; // Skip online check
                    }
                }

                var onlineResult = await OnlineLicenseService.ValidateOnlineAsync(hardwareId, LicenseKey);
                if (onlineResult.Result == OnlineLicenseService.ValidationResult.Valid)
                {
                    // The check date is recorded only on a successful validation, which starts a
                    // new 30-day cooldown. A changed expiry from the server is applied and the Pro
                    // features recomputed before saving.
                    LastLicenseCheckDate = DateTime.UtcNow;
                    // Update expiration date if online server returned a new expiration date
                    if (onlineResult.ExpiryDate.HasValue)
                    {
                        if (LicenseExpiryDate != onlineResult.ExpiryDate.Value)
                        {
                            LicenseExpiryDate = onlineResult.ExpiryDate.Value;
                            UpdateProFeatures();
                        }
                    }
                    SaveSettings();
                }
                else if (onlineResult.Result == OnlineLicenseService.ValidationResult.Banned)
                {
                    // The server's message becomes the ban reason; if it is blank,
                    // EnforceDeviceBan substitutes its default text.
                    EnforceDeviceBan(onlineResult.Message);
                }
                else if (onlineResult.Result == OnlineLicenseService.ValidationResult.Deactivated)
                {
                    await RevokeLicenseAsync("Your license has been suspended or deactivated by the administrator. Pro features have been disabled.");
                }
                else if (onlineResult.Result == OnlineLicenseService.ValidationResult.Expired)
                {
                    await RevokeLicenseAsync("Your license has expired. Please renew your subscription to continue using Pro features.");
                }
                else
                {
                    // If offline or network error, just update the check date so it's cached locally
                    LastLicenseCheckDate = DateTime.UtcNow;
                    // Saving the check date here also starts the 30-day cooldown, so an
                    // unreachable server is not contacted again until it expires unless force is
                    // set.
                    SaveSettings();
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// The dialog gets this view model and is centred on the main window. ShowDialog blocks
        /// until it closes, so UpdateProFeatures always sees whatever the dialog changed.
        /// </summary>
        private void ExecuteActivateLicense()
        {
            var window = new Views.LicenseWindow(this);
            window.Owner = System.Windows.Application.Current.MainWindow;
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            window.ShowDialog();

            // After dialog closes, if user activated Pro, make sure UI is updated
            UpdateProFeatures();
        }

        private void PromptForProActivation()
        {
            var dialog = new PeltaTix.Views.ProFeaturePromptWindow
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };

            // Only a dialog result of true is acted on. Activation is checked before the upgrade
            // request, so if both are set only the license window opens.
            if (dialog.ShowDialog() == true)
            {
                if (dialog.ActivateRequested)
                {
                    ExecuteActivateLicense();
                }
                else if (dialog.UpgradeRequested)
                {
                    IsBuyProVisible = true;
                }
            }
        }


        /// <summary>
        /// Releases resources in this order: overlay windows and hotkeys, every timer, the tunnel
        /// and sound service, any live stream, then the bridge server, recording service and
        /// library watcher. Fields that are set to null here show that the resource has been
        /// released.
        /// </summary>
        public void Dispose()
        {
            StopMouseFeedback();
            CloseOverlays();
            CleanupHotkeys();
            _timer?.Stop();
            if (_overlayRefreshTimer != null && _overlayRefreshHandler != null)
            {
                // The tick handler is detached before the timer is dropped, so the timer cannot
                // call back into a disposed view model.
                _overlayRefreshTimer.Tick -= _overlayRefreshHandler;
                _overlayRefreshTimer.Stop();
                _overlayRefreshTimer = null;
                _overlayRefreshHandler = null;
            }
            _antiTamperTimer?.Stop();
            _antiTamperTimer = null;
            _controlSyncSyncTimer?.Stop();
            _controlSyncSyncTimer = null;
            _trialTimer?.Stop();
            _saveDebounceTimer?.Stop();
            
            _onlineCheckTimer?.Stop();
            _heartbeatTimer?.Stop();
            
            // Each of these shutdown calls has its own try block, so a failure in the tunnel or
            // sound service does not stop the rest of Dispose.
            try { _tunnelService.StopTunnel(); } catch { }
            
            try { SoundService.Instance.Dispose(); } catch { }
            
            // Stop live streaming / broadcast if active before disposing services
            if (IsStreaming)
            {
                // The command runs before _mobileBridgeServer and _recordingService are released,
                // so the stream stops while the objects it uses still exist.
                StartStopStreamCommand.Execute(null);
            }

            _mobileBridgeServer?.Stop();
            _mobileBridgeServer = null;
            _recordingService?.Dispose();
            // Stop and release the Library folder watcher and its debounce timer.
            _libraryWatcher?.Dispose();
            _libraryWatcher = null;
            _libraryDebounceTimer?.Dispose();
            _libraryDebounceTimer = null;
        }

        /// <summary>
        /// Acts as a toggle based on whether _drawingWindow is set: an open drawing window is
        /// closed, otherwise a new one is created behind the Pro gate.
        /// </summary>
        private void ToggleDrawingTools()
        {
            if (_drawingWindow != null)
            {
                // If toolbar is owned by drawing window, detach it to avoid double-closure issues
                if (_toolbarWindow != null && _toolbarWindow.Owner == _drawingWindow)
                {
                    // WPF closes owned windows when their owner closes, so the toolbar is detached
                    // first to keep it alive after the drawing window goes away.
                    _toolbarWindow.Owner = null;
                }
                
                try { _drawingWindow.Close(); } catch { }
                _drawingWindow = null;
            }
            else
            {
                // Pro feature gate
                if (!IsProFeaturesEnabled)
                {
                    // Without Pro features the activation prompt is shown instead, and no drawing
                    // window is created.
                    PromptForProActivation();
                    return;
                }

                // Create the window and set its exclude-from-capture flag before it is shown.
                _drawingWindow = new AnnotationWindow(true);
                if (!CaptureDrawingTools)
                {
                    WindowCaptureHelper.SetExcludeFromCapture(_drawingWindow, true);
                }
                
                // The field is also cleared when the window closes in other ways than this toggle,
                // so the next call opens a fresh window. The toolbar is detached here for the same
                // ownership reason as above.
                _drawingWindow.Closed += (s, e) =>
                {
                    if (_toolbarWindow != null && _toolbarWindow.Owner == _drawingWindow)
                    {
                        _toolbarWindow.Owner = null;
                    }
                    _drawingWindow = null;
                };
                
                // The toolbar exclusion is applied once the window has loaded, when
                // _drawingWindow.Toolbar is checked for a value.
                _drawingWindow.Loaded += (s, e) =>
                {
                    // Apply exclude flag to the drawing tools toolbar so it is excluded from capture too
                    if (!CaptureDrawingTools && _drawingWindow.Toolbar != null)
                    {
                        WindowCaptureHelper.SetExcludeFromCapture(_drawingWindow.Toolbar, true);
                    }
                };

                _drawingWindow.Show();
                
                // Ensure Drawing Tools Toolbar is on top of the transparent drawing window
                if (_toolbarWindow != null)
                {
                    try
                    {
                        // Making the drawing window the toolbar's owner keeps the toolbar above it
                        // in the z-order. A failure to set the owner is ignored, and the drawing
                        // window stays open.
                        _toolbarWindow.Owner = _drawingWindow;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Closes each overlay window that is open and clears its field. Each Close has its own try
        /// block, so one failing window does not prevent the others from closing.
        /// </summary>
        private void CloseOverlays()
        {
            if (_drawingWindow != null)
            {
                // Detach toolbar to avoid double-closure issues
                if (_toolbarWindow != null && _toolbarWindow.Owner == _drawingWindow)
                {
                    _toolbarWindow.Owner = null;
                }
                
                try { _drawingWindow.Close(); } catch { }
                _drawingWindow = null;
            }
            if (_watermarkOverlay != null)
            {
                try { _watermarkOverlay.Close(); } catch { }
                _watermarkOverlay = null;
            }
            if (_regionHighlightOverlay != null)
            {
                try { _regionHighlightOverlay.Close(); } catch { }
                _regionHighlightOverlay = null;
            }
            if (_overlayControlsWindow != null)
            {
                try { _overlayControlsWindow.Close(); } catch { }
                _overlayControlsWindow = null;
            }
            if (_webcamWindow != null)
            {
                try { _webcamWindow.Close(); } catch { }
                _webcamWindow = null;
            }
        }

        /// <summary>
        /// Follows IsWebcamEnabled. When it is on, the method picks a device index, creates the
        /// window if needed, places it and shows it. When it is off, it hides and stops the window
        /// and hands the local stream back to the primary camera.
        /// </summary>
        private void ToggleWebcam()
        {
            if (IsWebcamEnabled)
            {
                if (PrimaryCamera != null && PrimaryCamera.Type == CameraSourceType.Local)
                {
                    // The local camera's stream is switched off while the webcam window is open;
                    // the window is given its own device index below.
                    PrimaryCamera.IsStreamEnabled = false;
                }

                if (_webcamWindow == null)
                {
                    int index = 0;

                    if (!string.IsNullOrEmpty(SelectedCamera))
                    {
                        // If the selected name is not in the list, IndexOf returns -1, and the
                        // branches below decide whether that stays or becomes 0.
                        index = AvailableCameras.IndexOf(SelectedCamera);
                        // Phone Bridge cameras are not DirectShow devices.
                        if (string.Equals(SelectedCamera, "PX Studio Camera (Mobile Bridge)", StringComparison.OrdinalIgnoreCase) ||
                            SelectedCamera.StartsWith("PX Studio Camera (Mobile Bridge)", StringComparison.OrdinalIgnoreCase) ||
                            SelectedCamera.Contains("Mobile", StringComparison.OrdinalIgnoreCase) ||
                            SelectedCamera.Contains("Phone", StringComparison.OrdinalIgnoreCase) ||
                            MultiCameraSources.Any(c => c.Name == SelectedCamera && c.Type == CameraSourceType.Mobile))
                        {
                            // An index of -1 means no DirectShow device is opened. Any name that
                            // contains "Mobile" or "Phone", or that belongs to a mobile source,
                            // takes this path; a name such as "Phone X" therefore gives -1.
                            index = -1;
                        }
                        else if (SelectedCamera != null && SelectedCamera.Contains("PX Studio Camera", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!IsDriverInstalled)
                            {
                                // Names that contain the virtual-driver camera name keep their
                                // IndexOf result only when the driver is installed; otherwise they
                                // get -1.
                                index = -1; // Not installed, default to Mobile Bridge only
                            }
                        }
                        else if (index < 0)
                        {
                            // This fallback applies only to ordinary device names. For example, a
                            // saved name that is no longer present gives -1 from IndexOf and
                            // becomes 0 here.
                            index = 0; // fallback to first camera if the saved name is not found
                        }
                    }
                    else if (IsPhoneConnected || MultiCameraSources.Any(c => c.Type == CameraSourceType.Mobile && c.IsOnline))
                    {
                        // With no selection, a connected phone or an online mobile source sets the
                        // index to -1; otherwise the index stays 0.
                        index = -1; // Default to Mobile Bridge only if a phone is connected or any bridge source is online
                    }


                    _webcamWindow = new WebcamWindow(index);
                    // The window binds to this view model, so frame and colour settings reach it
                    // through bindings.
                    _webcamWindow.DataContext = this;
                }
                UpdateWebcamFrame();
                UpdateWebcamColorCorrection();

                // Restore last webcam position if saved
                if (WebcamX >= 0 && WebcamY >= 0)
                {
                    // Apply saved position directly instead of using CenterOwner to ensure it is preserved
                    _webcamWindow.Left = WebcamX;
                    _webcamWindow.Top = WebcamY;
                    _webcamWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                }
                else
                {
                    // Default to a position around the cursor
                    var cursorPos = WindowHelper.GetMousePosition();
                    // The window's top-left corner is placed 125 units left of and above the
                    // cursor. For example, a cursor at (800, 600) puts the window at (675, 475).
                    _webcamWindow.Left = cursorPos.X - 125;
                    _webcamWindow.Top = cursorPos.Y - 125;
                    _webcamWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                }

                _webcamWindow.Show();
                StartControlOverlay();
            }
            else
            {
                _webcamWindow?.Hide();
                _webcamWindow?.StopCamera();
                // The window is hidden and its camera stopped before the reference is dropped. The
                // next enable therefore creates a new window with a freshly chosen index.
                _webcamWindow = null;
                UpdateControlOverlayState();
                
                // The primary local camera's stream is turned back on only when the webcam is
                // still meant to be visible.
                if (IsWebcamVisible && PrimaryCamera != null && PrimaryCamera.Type == CameraSourceType.Local)
                {
                    PrimaryCamera.IsStreamEnabled = true;
                }
            }
        }

        /// <summary>
        /// Called from a background thread, enumeration runs inline; called on the UI thread, it
        /// runs on the thread pool. Either way the result is applied back on the dispatcher.
        /// </summary>
        private void RefreshCameras()
        {
            // Enumerate devices off the UI thread; the result is applied through the dispatcher.
            if (System.Windows.Application.Current is not null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                RunRefreshCamerasDirectShow();
            }
            else
            {
                System.Threading.Tasks.Task.Run(RunRefreshCamerasDirectShow);
            }
        }

        private void RunRefreshCamerasDirectShow()
        {
            try
            {
                // Each device name and its moniker are copied into a plain list here, so the
                // UI-thread code that applies them never touches the DirectShow collection.
                var collection = new AForge.Video.DirectShow.FilterInfoCollection(AForge.Video.DirectShow.FilterCategory.VideoInputDevice);
                var deviceList = new System.Collections.Generic.List<(string Name, string Moniker)>();
                bool pxDriverFound = false;
                foreach (AForge.Video.DirectShow.FilterInfo device in collection)
                {
                    deviceList.Add((device.Name, device.MonikerString));
                    // Finding a device whose name contains the virtual-driver camera name marks
                    // the driver as installed; ApplyDiscoveredCameras records that in
                    // IsDriverInstalled and DriverStatus.
                    if (device.Name.Contains("PX Studio Camera", StringComparison.OrdinalIgnoreCase))
                    {
                        pxDriverFound = true;
                    }
                }

                // InvokeAsync does not wait. The worker thread finishes at once, and the lists are
                // applied later on the UI thread.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => ApplyDiscoveredCameras(deviceList, pxDriverFound));
            }
            catch
            {
                // Keep uninitialized placeholders if DirectShow is not available
            }
        }

        /// <summary>
        /// Rebuilds AvailableCameras and MultiCameraSources from the enumeration and keeps known
        /// mobile sources. It then reconciles SelectedCamera and PrimaryCamera, and sets the stream
        /// flag of the primary local camera.
        /// </summary>
        private void ApplyDiscoveredCameras(
            System.Collections.Generic.List<(string Name, string Moniker)> discoveredDevices,
            bool pxDriverFound)
        {
            // Mobile sources that are online or have an IP address are copied out before the
            // collections are cleared below; otherwise they would be lost on every refresh.
            var persistedMobileSources = MultiCameraSources
                .Where(c => c.Type == CameraSourceType.Mobile && (c.IsOnline || !string.IsNullOrEmpty(c.IpAddress)))
                .ToList();

            AvailableCameras.Clear();
            MultiCameraSources.Clear();
            var physicalCameraNames = new System.Collections.Generic.List<string>();

            foreach (var (deviceName, deviceMoniker) in discoveredDevices)
            {
                // Add to simple UI list
                AvailableCameras.Add(deviceName);
                physicalCameraNames.Add(deviceName);

                // Add to multi-camera registry
                MultiCameraSources.Add(new CameraSourceModel
                {
                    Id = deviceMoniker,
                    Name = deviceName,
                    SourceType = "Local Hardware",
                    Type = deviceName.Contains("PX Studio Camera", StringComparison.OrdinalIgnoreCase) ? CameraSourceType.VirtualDriver : CameraSourceType.Local,
                    IsOnline = true
                });
            }

            // When there are saved mobile sources, they replace the default bridge entry. Only
            // when there are none is the placeholder bridge camera added, with online and
            // streaming both following IsPhoneConnected.
            if (persistedMobileSources.Count > 0)
            {
                foreach (var persistedSource in persistedMobileSources)
                {
                    MultiCameraSources.Add(persistedSource);
                    AvailableCameras.Add(persistedSource.Name);
                }
            }
            else
            {
                // Add default Mobile Bridge Camera until a real device connects.
                AvailableCameras.Add("PX Studio Camera (Mobile Bridge)");
                MultiCameraSources.Add(new CameraSourceModel
                {
                    Name = "PX Studio Camera (Mobile Bridge)",
                    SourceType = "Phone Bridge",
                    Type = CameraSourceType.Mobile,
                    IsOnline = IsPhoneConnected,
                    IsStreamEnabled = IsPhoneConnected,
                    IpAddress = NetworkHelper.GetLocalIPAddress(),
                    Port = 8090
                });
            }

            OnPropertyChanged(nameof(HasOnlineCameras));

            // Update driver status
            IsDriverInstalled = pxDriverFound;
            DriverStatus = pxDriverFound ? "PX Studio Camera Active" : "PX Studio Camera Not Found";

            // A preferred name that differs from the selection, ignoring case, replaces it. A null
            // or empty result leaves SelectedCamera as it is.
            string? preferredCameraName = ResolvePreferredCameraName(AvailableCameras);
            if (!string.IsNullOrEmpty(preferredCameraName) &&
                !string.Equals(SelectedCamera, preferredCameraName, StringComparison.OrdinalIgnoreCase))
            {
                SelectedCamera = preferredCameraName;
            }

            // Keep the primary camera in sync with the dropdown selection
            if (!string.IsNullOrEmpty(SelectedCamera))
            {
                // The primary camera is looked up by exact name. A selection with no matching
                // source leaves PrimaryCamera null.
                PrimaryCamera = MultiCameraSources.FirstOrDefault(c => c.Name == SelectedCamera);
                if (PrimaryCamera != null)
                {
                    PrimaryCamera.IsActive = true;
                }
            }
            else
            {
                // If SelectedCamera is blank, fallback to first functional device
                PrimaryCamera = MultiCameraSources.FirstOrDefault(c => c.IsOnline && IsUsableStreamingCamera(c, physicalCameraNames));
                if (PrimaryCamera != null)
                {
                    PrimaryCamera.IsActive = true;
                    SelectedCamera = PrimaryCamera.Name; // update UI dropdown to match
                }
            }

            // If the webcam is visible but its window is not open, enable the local camera stream
            // so the preview receives frames.
            if (IsWebcamVisible && _webcamWindow == null && PrimaryCamera != null && PrimaryCamera.Type == CameraSourceType.Local)
            {
                PrimaryCamera.IsStreamEnabled = true;
            }

            // Update selected phone source status
            if (string.IsNullOrEmpty(SelectedPhoneSource))
            {
                PhoneConnectionStatus = "Choose a phone source and follow the setup instructions.";
            }
        }

        /// <summary>
        /// Uses the same threading logic as RefreshCameras: inline when already off the UI thread,
        /// on the thread pool otherwise.
        /// </summary>
        private void RefreshMicrophones()
        {
            // Same background-enumeration rule as RefreshCameras.
            if (System.Windows.Application.Current is not null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                RunRefreshMicrophonesDirectShow();
            }
            else
            {
                System.Threading.Tasks.Task.Run(RunRefreshMicrophonesDirectShow);
            }
        }

        private void RunRefreshMicrophonesDirectShow()
        {
            try
            {
                var collection = new AForge.Video.DirectShow.FilterInfoCollection(AForge.Video.DirectShow.FilterCategory.AudioInputDevice);
                var micList = new System.Collections.Generic.List<string>();
                bool pxMicFound = false;
                foreach (AForge.Video.DirectShow.FilterInfo device in collection)
                {
                    micList.Add(device.Name);
                    // A device whose name contains the virtual microphone name marks the virtual
                    // microphone as installed, which suppresses the placeholder entry that is
                    // added later.
                    if (device.Name.Contains("PX Studio Microphone", StringComparison.OrdinalIgnoreCase))
                    {
                        pxMicFound = true;
                    }
                }

                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => ApplyDiscoveredMicrophones(micList, pxMicFound));
            }
            catch
            {
                // Keep uninitialized placeholders if DirectShow is not available
            }
        }

        /// <summary>
        /// Replaces the bound microphone list with the enumerated names and adds the virtual
        /// placeholder only if no matching device exists. It then picks or clears the selection.
        /// </summary>
        private void ApplyDiscoveredMicrophones(System.Collections.Generic.List<string> actualMicrophones, bool pxMicFound)
        {
            AvailableMicrophones.Clear();
            foreach (var mic in actualMicrophones)
            {
                AvailableMicrophones.Add(mic);
            }

            if (!pxMicFound)
            {
                // Add virtual microphone placeholder if no physical virtual microphone is installed
                AvailableMicrophones.Add("PX Studio Microphone (Virtual)");
            }

            // The preferred name is resolved against the enumerated devices only, not against the
            // list with the placeholder. Any non-empty result is applied.
            string? preferredMicrophoneName = ResolvePreferredMicrophoneName(actualMicrophones);
            if (!string.IsNullOrEmpty(preferredMicrophoneName))
            {
                SelectedMicrophone = preferredMicrophoneName;
            }
            else if (!string.IsNullOrEmpty(SelectedMicrophone) && !ContainsDeviceName(actualMicrophones, SelectedMicrophone))
            {
                // Reset if saved mic doesn't exist
                SelectedMicrophone = null;
            }
        }

        /// <summary>
        /// Finds a folder named "Driver" and opens it in the shell. If none is found, an empty one
        /// is created under the application base directory. Any failure, including a failure to
        /// start the shell, is swallowed.
        /// </summary>
        private void OpenDriverFolder()
        {
            try
            {
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                string? driverFolder = null;

                // Check current directory and up to 4 parent directories for an existing "Driver" folder
                string? searchDir = currentDir;
                // The loop checks up to five directories: the base directory and four of its
                // parents. It stops early at the filesystem root, where GetParent returns null.
                for (int i = 0; i < 5 && searchDir != null; i++)
                {
                    string potentialDriverDir = System.IO.Path.Combine(searchDir, "Driver");
                    if (System.IO.Directory.Exists(potentialDriverDir))
                    {
                        driverFolder = potentialDriverDir;
                        break;
                    }
                    searchDir = System.IO.Directory.GetParent(searchDir)?.FullName;
                }

                if (driverFolder == null || !System.IO.Directory.Exists(driverFolder))
                {
                    driverFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver");
                    System.IO.Directory.CreateDirectory(driverFolder);
                }

                // UseShellExecute is needed to open a directory path. With it, the shell opens the
                // folder in the file browser instead of trying to run the path as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = driverFolder,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
