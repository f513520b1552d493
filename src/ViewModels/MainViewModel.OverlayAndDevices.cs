/*
 * Partial view-model code that links device capture and the on-screen overlay to the bound UI.
 * Microphone buffers from an NAudio capture are scaled in place by the volume setting and written
 * to a connected pipe. Their peak level is then posted back to the UI thread.
 * StopMicAudioStreaming clears the connection flag before releasing the pipe and the capture, so
 * late callbacks drop out. Overlay changes go through UpdateWatermarkOverlay, a 30 ms debounce
 * that ends in one guarded async rebuild; the rebuild sizes the overlay to the recording area,
 * whose size the template position getters then reuse for centring. Camera selection keeps
 * PrimaryCamera and SelectedCamera in step, and the remaining properties notify the derived status
 * text, colours and server address they feed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Wave;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Views;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        #region Direct Audio Capture & IPC (NAudio → PX Studio)

        /// <summary>
        /// Runs for every captured buffer. It returns at once unless the pipe is flagged and
        /// actually connected and a stream is running and not stopping, so nothing is written
        /// during teardown. Samples are scaled in place in e.Buffer, so the same bytes are both
        /// sent down the pipe and measured for the peak.
        /// </summary>
        private void StreamMicAudioCapture_DataAvailable(object? sender, WaveInEventArgs e)
        {
            try
            {
                if (!_streamMicAudioPipeConnected || _streamMicAudioPipe == null || !_streamMicAudioPipe.IsConnected || _isStoppingStream || !IsStreaming)
                    return;

                // Volume is a percentage mapped to a gain clamped to 0..2, and mute forces 0. For
                // example, StreamMicVolume 150 gives 1.5, and 250 is clamped to 2.0.
                float vol = IsStreamMicMuted ? 0f : (float)Math.Clamp(StreamMicVolume / 100.0, 0.0, 2.0);
                float peak = 0f;

                // The encoding is read from the capture's format. Any encoding other than IEEE
                // float goes to the second branch, which reads the bytes as 16-bit little-endian
                // samples.
                bool isFloat = _streamMicAudioCapture?.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat;
                if (isFloat)
                {
                    // Steps one 4-byte float at a time. The bound stops before a trailing partial
                    // sample, and a buffer under 4 bytes is left untouched. Float samples are not
                    // clamped, so the peak can exceed 1 at gains above 1.
                    for (int i = 0; i <= e.BytesRecorded - 4; i += 4)
                    {
                        float val = BitConverter.ToSingle(e.Buffer, i) * vol;
                        byte[] b = BitConverter.GetBytes(val);
                        e.Buffer[i] = b[0];
                        e.Buffer[i + 1] = b[1];
                        e.Buffer[i + 2] = b[2];
                        e.Buffer[i + 3] = b[3];
                        float absVal = Math.Abs(val);
                        if (absVal > peak) peak = absVal;
                    }
                }
                else
                {
                    for (int i = 0; i <= e.BytesRecorded - 2; i += 2)
                    {
                        // Rebuilds the signed sample from the low byte and then the high byte. The
                        // short cast restores the sign, so bytes 0x00, 0x80 give -32768.
                        short sample = (short)(e.Buffer[i + 1] << 8 | e.Buffer[i]);
                        int amplified = (int)(sample * vol);
                        // Scaling can leave the 16-bit range, so the result is clamped. For
                        // example, 30000 at gain 1.5 is 45000, which becomes 32767 and gives a
                        // peak of 32767/32768, just under 1.
                        int clamped = Math.Clamp(amplified, short.MinValue, short.MaxValue);
                        e.Buffer[i] = (byte)(clamped & 0xFF);
                        e.Buffer[i + 1] = (byte)((clamped >> 8) & 0xFF);
                        float absVal = Math.Abs(clamped) / 32768f;
                        if (absVal > peak) peak = absVal;
                    }
                }

                // Only BytesRecorded bytes of the buffer are written, since the buffer may be
                // larger. The flush hands each chunk to the reader without waiting for more.
                _streamMicAudioPipe.Write(e.Buffer, 0, e.BytesRecorded);
                _streamMicAudioPipe.Flush();

                // Caps the meter value at 1, which matters for the unclamped float branch.
                double peakVal = Math.Min(1.0, peak);
                if (IsStreaming && !_isStoppingStream)
                {
                    // The peak is posted with BeginInvoke so the capture thread does not wait on
                    // the UI thread. The state is checked again inside because the stream may stop
                    // before the posted call runs.
                    System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
                    {
                        if (IsStreaming && !_isStoppingStream)
                            StreamMicPeak = peakVal;
                    });
                }
            }
            catch
            {
                // Any failure, such as a broken pipe, clears the connection flag so every later
                // callback returns at the first check instead of failing again.
                _streamMicAudioPipeConnected = false;
            }
        }

        /// <summary>
        /// Clears the connection flag when the capture stops, so DataAvailable writes nothing
        /// further.
        /// </summary>
        private void StreamMicAudioCapture_RecordingStopped(object? sender, StoppedEventArgs e)
        {
            _streamMicAudioPipeConnected = false;
        }

        private void StopMicAudioStreaming()
        {
            // The flag is cleared first so a callback already running on the capture thread
            // returns at its guard rather than writing to a pipe being disposed.
            _streamMicAudioPipeConnected = false;
            _streamMicAudioPipeName = null;

            try
            {
                if (_streamMicAudioPipe != null)
                {
                    // Each release has its own catch, so a failing Dispose still lets the field be
                    // nulled and the capture step run.
                    try { _streamMicAudioPipe.Dispose(); } catch { }
                    _streamMicAudioPipe = null;
                }
            } catch { }

            try
            {
                if (_streamMicAudioCapture != null)
                {
                    // The capture is copied to a local and the field is nulled at once. The
                    // disposal task below then keeps its own reference while the field is free for
                    // a new capture.
                    var cap = _streamMicAudioCapture;
                    _streamMicAudioCapture = null;
                    // Handlers are removed before StopRecording, so the stop that follows no
                    // longer calls back into this view-model.
                    cap.DataAvailable -= StreamMicAudioCapture_DataAvailable;
                    cap.RecordingStopped -= StreamMicAudioCapture_RecordingStopped;
                    try { cap.StopRecording(); } catch { }
                    
                    // Dispose native handles on background thread
                    _ = Task.Run(() =>
                    {
                        try { cap.Dispose(); } catch { }
                    });
                }
            } catch { }
        }
        #endregion

        #region Overlay & Device Management

        /// <summary>
        /// Setting a new camera moves the PropertyChanged subscription from the old object to the
        /// new one. It marks only the new one active among MultiCameraSources and syncs
        /// SelectedCamera to its name. SelectedCamera's setter switches PrimaryCamera only when the
        /// found camera differs from _primaryCamera, which is already updated here, so the two
        /// setters do not loop.
        /// </summary>
        public CameraSourceModel? PrimaryCamera
        {
            get => _primaryCamera;
            set
            {
                // The old handler is removed before SetProperty even when the new value is null.
                // Assigning the same camera again keeps the existing subscription.
                if (_primaryCamera != null && _primaryCamera != value)
                {
                    _primaryCamera.PropertyChanged -= PrimaryCamera_PropertyChanged;
                }

                if (SetProperty(ref _primaryCamera, value) && value != null)
                {
                    value.PropertyChanged += PrimaryCamera_PropertyChanged;
                    foreach (var cam in MultiCameraSources)
                    {
                        cam.IsActive = (cam == value);
                    }

                    if (SelectedCamera != value.Name)
                    {
                        SelectedCamera = value.Name;
                    }

                    // A camera with no frame yet leaves any earlier preview image in place. The
                    // explicit notifications below cover the getter's fallback to the camera's
                    // frame.
                    if (value.LiveFrame != null)
                    {
                        StudioWebcamPreview = value.LiveFrame;
                    }

                    OnPropertyChanged(nameof(StudioWebcamPreview));
                    OnPropertyChanged(nameof(IsLivePreviewActive));
                    OnPropertyChanged(nameof(StandbySubtitleText));
                }
            }
        }

        /// <summary>
        /// Forwards new frames from the primary camera as changes to the preview and the live flag,
        /// because StudioWebcamPreview reads the camera's LiveFrame when no override is stored.
        /// </summary>
        private void PrimaryCamera_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CameraSourceModel.LiveFrame))
            {
                OnPropertyChanged(nameof(StudioWebcamPreview));
                OnPropertyChanged(nameof(IsLivePreviewActive));
            }
        }

        public string ActiveTemplate
        {
            get => _activeTemplate;
            set 
            { 
                var val = "Premium Ticker";
                if (SetProperty(ref _activeTemplate, val)) 
                {
                    HandleWatermarkVisibility();
                    OnPropertyChanged(nameof(IsTemplateStudioEnabled));
                    OnPropertyChanged(nameof(IsPremiumTickerSelected));
                    OnPropertyChanged(nameof(IsTemplateGeometryVisible));
                    OnPropertyChanged(nameof(IsTickerVisible));
                }
            }
        }
        /// <summary>
        /// The per-genre template flags are constant false, so those template views stay hidden
        /// whatever template is active.
        /// </summary>
        public bool IsFootballTemplateVisible => false;
        public bool IsCricketTemplateVisible => false;
        public bool IsNewsTemplateVisible => false;
        public bool IsGamingTemplateVisible => false;
        public bool IsTalkShowTemplateVisible => false;
        public bool IsMarketTemplateVisible => false;

        public bool IsTickerVisible => IsTickerEnabled;
        public bool IsPremiumTickerSelected => true;
        public bool IsTemplateGeometryVisible => false;
        /// <summary>
        /// Setting it writes IsTickerEnabled and then also raises a notification under this
        /// property's own name.
        /// </summary>
        public bool IsTemplateStudioEnabled 
        { 
            get => IsTickerEnabled; 
            set 
            { 
                IsTickerEnabled = value; 
                OnPropertyChanged(nameof(IsTemplateStudioEnabled)); 
            }
        }

        /// <summary>
        /// A non-negative TemplateX is used as is. A negative one means auto-centre in the
        /// recording area, falling back to the primary screen width, with a width of 800 and scale
        /// 1 when those are unset. Example: area 1920, width 800 and scale 1.5 give 1200 wide, so X
        /// = (1920 - 1200) / 2 = 360. A template wider than the area is pinned at 0.
        /// </summary>
        public double TemplatePositionX
        {
            get
            {
                if (TemplateX >= 0) return TemplateX;
                double screenWidth = RecordingAreaWidth > 0 ? RecordingAreaWidth : SystemParameters.PrimaryScreenWidth;
                double w = (TemplateWidth > 0 ? TemplateWidth : 800) * (TemplateScale > 0 ? TemplateScale : 1.0);
                return Math.Max(0, (screenWidth - w) / 2.0);
            }
            set
            {
                // Only real changes are stored and announced. Assigning the computed centred value
                // therefore writes it into TemplateX, which fixes the position from then on.
                if (TemplateX != value)
                {
                    TemplateX = value;
                    OnPropertyChanged(nameof(TemplatePositionX));
                }
            }
        }

        /// <summary>
        /// Same scheme as TemplatePositionX on the vertical axis, with a default height of 200. For
        /// example, area 1080, height 200 and scale 1 give Y = 440.
        /// </summary>
        public double TemplatePositionY
        {
            get
            {
                if (TemplateY >= 0) return TemplateY;
                double screenHeight = RecordingAreaHeight > 0 ? RecordingAreaHeight : SystemParameters.PrimaryScreenHeight;
                double h = (TemplateHeight > 0 ? TemplateHeight : 200) * (TemplateScale > 0 ? TemplateScale : 1.0);
                return Math.Max(0, (screenHeight - h) / 2.0);
            }
            set
            {
                if (TemplateY != value)
                {
                    TemplateY = value;
                    OnPropertyChanged(nameof(TemplatePositionY));
                }
            }
        }

        public ICommand ResetTemplatePositionCommand { get; }
        /// <summary>
        /// Setting -1 on both axes brings back auto-centring in the position getters. The overlay
        /// is then rebuilt through the debounce and the settings are saved.
        /// </summary>
        private void ResetTemplatePosition()
        {
            TemplateX = -1;
            TemplateY = -1;
            TemplateScale = 1.0;
            TickerPosition = TickerPosition.Bottom;
            TickerX = 0.5;
            TickerY = 0.95;
            UpdateWatermarkOverlay();
            RequestSaveSettings();
        }

        /// Whether a template is currently being dragged on the overlay.
        public bool IsTemplateDragging { get; set; } = false;

        public void UpdateWatermarkOverlay()
        {
            // Debounce: coalesce rapid-fire updates (e.g. during drag) into
            // one overlay rebuild every 30 ms instead of per mouse-move event.
            if (_overlayRefreshTimer == null)
            {
                // The timer and its handler are created once on first use and kept in fields.
                // Background priority lets the rebuild run after higher-priority input and render
                // work.
                _overlayRefreshTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background);
                _overlayRefreshTimer.Interval = TimeSpan.FromMilliseconds(30);
                _overlayRefreshHandler = (s, ev) =>
                {
                    // The timer stops on its first tick, so each burst of calls yields a single
                    // rebuild.
                    _overlayRefreshTimer.Stop();
                    ExecuteUpdateWatermarkOverlay();
                };
                _overlayRefreshTimer.Tick += _overlayRefreshHandler;
            }
            _overlayRefreshTimer.Stop();
            _overlayRefreshTimer.Start();
        }

        private async void ExecuteUpdateWatermarkOverlay()
        {
            // The flag spans the awaited config preparation, so a call arriving meanwhile returns
            // without doing anything. The finally block clears it even after an exception.
            if (_isUpdatingOverlay) return;
            _isUpdatingOverlay = true;
            try
            {
                if (_watermarkOverlay == null)
                {
                    // The overlay window is created lazily once and bound to this view-model, so
                    // its bindings read the template and ticker properties here.
                    _watermarkOverlay = new WatermarkOverlay();
                    _watermarkOverlay.DataContext = this;
                }

                // When no config is returned nothing is shown or hidden, and the overlay keeps its
                // last state.
                var config = await PrepareRecordingConfigAsync(true);
                if (config != null)
                {
                    // Starts from the screen rectangle for the mode. In Region mode, a non-empty
                    // CustomSelectedRect replaces it.
                    var rect = WindowHelper.GetScreenRect(config.Mode);
                    if (config.Mode == RecordingMode.Region)
                    {
                        if (!CustomSelectedRect.IsEmpty)
                        {
                            rect = CustomSelectedRect;
                        }
                    }
                    // In Window mode it covers the recorded window, whose bounds are in physical
                    // pixels while the overlay is placed in DIPs.
                    else if (config.Mode == RecordingMode.Window && SelectedWindow.Handle != IntPtr.Zero)
                    {
                        // Without a main window or presentation source the identity matrix is
                        // used, so the rectangle is passed on unscaled.
                        var source = Application.Current?.MainWindow != null ? PresentationSource.FromVisual(Application.Current.MainWindow) : null;
                        rect = Rect.Transform(GetPreviewRect(), source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity);
                    }
                    
                    _watermarkOverlay.UpdateConfig(config, rect.X, rect.Y, rect.Width, rect.Height);
                    
                    // Track recording area width/height for default centering
                    RecordingAreaWidth = rect.Width;
                    RecordingAreaHeight = rect.Height;
                    
                    // The overlay is shown only when there is something to draw and hidden
                    // otherwise. Show is skipped when the overlay is already visible.
                    if (HasVisibleOverlayContent())
                    {
                        if (!_watermarkOverlay.IsVisible)
                        {
                            _watermarkOverlay.Show();
                        }
                    }
                    else
                    {
                        _watermarkOverlay.Hide();
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                _isUpdatingOverlay = false;
            }
        }
        #endregion

        public ICommand CloseTemplateCommand { get; }

        public PeltaTix.Models.WifiNetworkInfo? SelectedWifiNetwork
        {
            get => _selectedWifiNetwork;
            set => SetProperty(ref _selectedWifiNetwork, value);
        }
        public System.Windows.Input.ICommand RefreshWindowsCommand { get; }

        /// <summary>
        /// A new camera name clears the stored preview override, so the preview falls back to that
        /// camera's live frame, and makes the matching camera primary. With the webcam enabled, an
        /// open webcam window is stopped, closed and released before ToggleWebcam runs. Otherwise,
        /// if the webcam is visible and the primary is a local webcam, streaming stays on for that
        /// webcam alone.
        /// </summary>
        public string? SelectedCamera
        {
            get => _selectedCamera;
            set
            {
                if (SetProperty(ref _selectedCamera, value))
                {
                    // Written to the field directly, so no notification fires here; the
                    // notifications at the end cover it.
                    _studioWebcamPreview = null;
                    var cam = MultiCameraSources.FirstOrDefault(c => c.Name == value);
                    if (cam != null && cam != _primaryCamera)
                    {
                        PrimaryCamera = cam;
                    }

                    if (IsWebcamEnabled)
                    {
                        if (_webcamWindow != null)
                        {
                            _webcamWindow.Hide();
                            _webcamWindow.StopCamera();
                            _webcamWindow.Close();
                            _webcamWindow = null;
                            ToggleWebcam();
                        }
                    }
                    else if (IsWebcamVisible && PrimaryCamera != null && PrimaryCamera.Type == CameraSourceType.LocalWebcam)
                    {
                        // Only one local webcam streams at a time: every other local webcam is
                        // switched off before the primary is switched on.
                        foreach (var c in MultiCameraSources.Where(x => x.Type == CameraSourceType.LocalWebcam && x != PrimaryCamera))
                        {
                            c.IsStreamEnabled = false;
                        }
                        PrimaryCamera.IsStreamEnabled = true;
                    }
                    OnPropertyChanged(nameof(StudioWebcamPreview));
                    OnPropertyChanged(nameof(IsLivePreviewActive));
                    OnPropertyChanged(nameof(StandbySubtitleText));
                }
            }
        }
        public ObservableCollection<string> AvailableMicrophones
        {
            get => _availableMicrophones;
            set => SetProperty(ref _availableMicrophones, value);
        }

        public string? SelectedMicrophone
        {
            get => _selectedMicrophone;
            set => SetProperty(ref _selectedMicrophone, value);
        }

        /// <summary>
        /// IsPhoneConnected and SelectedPhoneSource both feed the phone button text and colour, so
        /// each of them notifies both.
        /// </summary>
        public bool IsPhoneConnected
        {
            get => _isPhoneConnected;
            set
            {
                if (SetProperty(ref _isPhoneConnected, value))
                {
                    OnPropertyChanged(nameof(PhoneActionButtonContent));
                    OnPropertyChanged(nameof(PhoneConnectionStatusColor));
                }
            }
        }
        /// <summary>
        /// With no selected source the text is Not Connected, whatever IsPhoneConnected says. A
        /// connected source gives Disconnect Phone, and one not yet connected gives Connecting...,
        /// each with its matching colour from the next property.
        /// </summary>
        public string PhoneActionButtonContent => SelectedPhoneSource == null ? "Not Connected" : (IsPhoneConnected ? "Disconnect Phone" : "Connecting...");
        public string PhoneConnectionStatusColor => SelectedPhoneSource == null ? "#FF5555" : (IsPhoneConnected ? "#00FF88" : "#FFBB00");

        public string? PhoneConnectionStatus
        {
            get => _phoneConnectionStatus;
            set => SetProperty(ref _phoneConnectionStatus, value);
        }

        /// <summary>
        /// The mic status text and colour follow this flag, so a change notifies both.
        /// </summary>
        public bool IsPhoneMicEnabled
        {
            get => _isPhoneMicEnabled;
            set
            {
                if (SetProperty(ref _isPhoneMicEnabled, value))
                {
                    OnPropertyChanged(nameof(PhoneMicStatus));
                    OnPropertyChanged(nameof(PhoneMicStatusColor));
                }
            }
        }

        public string PhoneMicStatus => IsPhoneMicEnabled ? "Microphone Active" : "Microphone Offline";
        public string PhoneMicStatusColor => IsPhoneMicEnabled ? "#00FF88" : "#FF5555";

        public string? WifiPairingPayload
        {
            get => _wifiPairingPayload;
            set => SetProperty(ref _wifiPairingPayload, value);
        }

        public ImageSource? WifiPairingQrImage
        {
            get => _wifiPairingQrImage;
            set
            {
                if (SetProperty(ref _wifiPairingQrImage, value))
                {
                    OnPropertyChanged(nameof(HasWifiPairingImage));
                }
            }
        }

        /// <summary>
        /// Reads the field, so it changes only through WifiPairingQrImage's setter, which notifies
        /// it.
        /// </summary>
        public bool HasWifiPairingImage => _wifiPairingQrImage != null;

        public string? WifiScannerStatus
        {
            get => _wifiScannerStatus;
            set => SetProperty(ref _wifiScannerStatus, value);
        }

        public bool IsWifiScannerVisible
        {
            get => _isWifiScannerVisible;
            set => SetProperty(ref _isWifiScannerVisible, value);
        }

        /// <summary>
        /// A changed code is pushed to the bridge server when one exists. While the server is null,
        /// the code is only stored here.
        /// </summary>
        public string? PhonePairingCode
        {
            get => _phonePairingCode;
            set
            {
                if (SetProperty(ref _phonePairingCode, value))
                {
                    if (_mobileBridgeServer != null)
                    {
                        _mobileBridgeServer.PairingCode = value;
                    }
                }
            }
        }

        public string? SelectedPhoneSource
        {
            get => _selectedPhoneSource;
            set
            {
                if (SetProperty(ref _selectedPhoneSource, value))
                {
                    OnPropertyChanged(nameof(PhoneActionButtonContent));
                    OnPropertyChanged(nameof(PhoneConnectionStatusColor));
                }
            }
        }

        /// <summary>
        /// Each colour-correction setting reapplies the correction only when its value actually
        /// changes.
        /// </summary>
        public double WebcamBrightness
        {
            get => _webcamBrightness;
            set { if (SetProperty(ref _webcamBrightness, value)) UpdateWebcamColorCorrection(); }
        }

        public double WebcamContrast
        {
            get => _webcamContrast;
            set { if (SetProperty(ref _webcamContrast, value)) UpdateWebcamColorCorrection(); }
        }

        public double WebcamSaturation
        {
            get => _webcamSaturation;
            set { if (SetProperty(ref _webcamSaturation, value)) UpdateWebcamColorCorrection(); }
        }

        public double WebcamTemperature
        {
            get => _webcamTemperature;
            set { if (SetProperty(ref _webcamTemperature, value)) UpdateWebcamColorCorrection(); }
        }

        /// <summary>
        /// A colour change notifies EffectiveBorderBrush and redraws the frame. Thickness and glow
        /// only redraw the frame.
        /// </summary>
        public string? WebcamBorderColor
        {
            get => _webcamBorderColor;
            set
            {
                if (SetProperty(ref _webcamBorderColor, value))
                {
                    OnPropertyChanged(nameof(EffectiveBorderBrush));
                    UpdateWebcamFrame();
                }
            }
        }

        public double WebcamBorderThickness
        {
            get => _webcamBorderThickness;
            set { if (SetProperty(ref _webcamBorderThickness, value)) UpdateWebcamFrame(); }
        }

        public double WebcamGlowIntensity
        {
            get => _webcamGlowIntensity;
            set { if (SetProperty(ref _webcamGlowIntensity, value)) UpdateWebcamFrame(); }
        }

        /// <summary>
        /// Blank or Theme uses the theme accent. Otherwise a 6- or 8-character value without a
        /// leading # gets one added, so FF8800 becomes #FF8800, while other strings such as colour
        /// names are parsed as given. A value that fails to parse falls back to the accent. A
        /// parsed brush is frozen, which makes it usable across threads.
        /// </summary>
        public System.Windows.Media.Brush EffectiveBorderBrush
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_webcamBorderColor) && 
                    !string.Equals(_webcamBorderColor, "Theme", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string formatted = _webcamBorderColor.Trim();
                        if (!formatted.StartsWith("#"))
                        {
                            if (formatted.Length == 6 || formatted.Length == 8)
                            {
                                formatted = "#" + formatted;
                            }
                        }

                        var colorObj = System.Windows.Media.ColorConverter.ConvertFromString(formatted);
                        if (colorObj is System.Windows.Media.Color col)
                        {
                            var brush = new System.Windows.Media.SolidColorBrush(col);
                            brush.Freeze();
                            return brush;
                        }
                    }
                    catch { }
                }
                
                // Falls back to the PrimaryAccentBrush resource, and to a fixed colour when there
                // is no application or no such resource.
                return System.Windows.Application.Current?.TryFindResource("PrimaryAccentBrush") as System.Windows.Media.Brush 
                    ?? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#00D4FF")!;
            }
        }

        public ICommand RefreshWifiNetworksCommand { get; }
        public ICommand ConnectViaWifiNetworkCommand { get; }
        public ICommand OpenWifiSettingsCommand { get; }
        public ImageSource? StudioWebcamPreview
        {
            // A stored image overrides the primary camera's live frame; a null override falls
            // through to that frame.
            get => _studioWebcamPreview ?? PrimaryCamera?.LiveFrame;
            set
            {
                if (SetProperty(ref _studioWebcamPreview, value))
                {
                    OnPropertyChanged(nameof(IsLivePreviewActive));
                }
            }
        }

        public bool IsLivePreviewActive => StudioWebcamPreview != null;

        public string StandbySubtitleText
        {
            get
            {
                // An empty selection counts as mobile, as does any name containing either listed
                // text, ignoring case.
                bool isMobile = string.IsNullOrEmpty(SelectedCamera) ||
                                SelectedCamera.Contains("Mobile", StringComparison.OrdinalIgnoreCase) ||
                                SelectedCamera.Contains("PX Studio Camera", StringComparison.OrdinalIgnoreCase);

                return isMobile ? "WAITING FOR MOBILE..." : "WAITING FOR CAMERA...";
            }
        }
        
        public bool IsGlobalInternetTunnelEnabled
        {
            get => _isGlobalInternetTunnelEnabled;
            set
            {
                if (SetProperty(ref _isGlobalInternetTunnelEnabled, value))
                {
                    // The tunnel task is started without awaiting it, so the setter returns at
                    // once and the status properties update as the task runs.
                    _ = ToggleGlobalTunnelAsync(value);
                }
            }
        }

        public string? GlobalTunnelUrl
        {
            get => _globalTunnelUrl;
            private set => SetProperty(ref _globalTunnelUrl, value);
        }

        public bool IsTunnelConnecting
        {
            get => _isTunnelConnecting;
            private set => SetProperty(ref _isTunnelConnecting, value);
        }

        public string? TunnelStatusMessage
        {
            get => _tunnelStatusMessage;
            private set => SetProperty(ref _tunnelStatusMessage, value);
        }

        /// <summary>
        /// Uses the tunnel URL only while the tunnel is enabled and has an address. Otherwise it
        /// returns the local IP on port 8090, the same port passed to StartTunnelAsync. Being
        /// computed, it is notified by name from ToggleGlobalTunnelAsync.
        /// </summary>
        public string MobileServerUrl
        {
            get
            {
                if (IsGlobalInternetTunnelEnabled && !string.IsNullOrEmpty(GlobalTunnelUrl))
                {
                    return GlobalTunnelUrl;
                }
                return $"http://{NetworkHelper.GetLocalIPAddress()}:{8090}";
            }
        }

        /// <summary>
        /// Enabling shows a connecting state, awaits the tunnel start, then stores either the URL
        /// or a failure message. Disabling stops the tunnel and clears the URL. In both cases the
        /// closing notifications run and the pairing details are refreshed.
        /// </summary>
        public async Task ToggleGlobalTunnelAsync(bool enable)
        {
            if (enable)
            {
                IsTunnelConnecting = true;
                TunnelStatusMessage = "Connecting to global Cloudflare network...";
                OnPropertyChanged(nameof(TunnelStatusMessage));
                OnPropertyChanged(nameof(IsTunnelConnecting));

                string? url = await _tunnelService.StartTunnelAsync(8090, 30);
                IsTunnelConnecting = false;

                // A null or empty URL counts as failure. The URL is then cleared so
                // MobileServerUrl falls back to the local address, and the message uses LastError,
                // or Timeout when that is null.
                if (!string.IsNullOrEmpty(url))
                {
                    GlobalTunnelUrl = url;
                    TunnelStatusMessage = "🌐 Worldwide Remote Tunnel Active";
                }
                else
                {
                    GlobalTunnelUrl = null;
                    TunnelStatusMessage = "Tunnel failed: " + (_tunnelService.LastError ?? "Timeout");
                }
            }
            else
            {
                _tunnelService.StopTunnel();
                GlobalTunnelUrl = null;
                IsTunnelConnecting = false;
                TunnelStatusMessage = "Local Wi-Fi Only";
            }

            OnPropertyChanged(nameof(IsTunnelConnecting));
            OnPropertyChanged(nameof(TunnelStatusMessage));
            OnPropertyChanged(nameof(GlobalTunnelUrl));
            OnPropertyChanged(nameof(MobileServerUrl));

            // Regenerate the Wi-Fi pairing details so they point to the current server address
            if (SelectedWifiNetwork != null)
            {
                ConnectViaWifiNetwork(SelectedWifiNetwork);
            }
            else
            {
                _ = RefreshWifiNetworksAsync();
            }
        }

        public ICommand CopyPairingCodeCommand { get; }
        public ICommand CopyPairingPayloadCommand { get; }
        public ICommand ConnectPhoneCommand { get; }
        public ICommand DisconnectPhoneCommand { get; }
        public ICommand ToggleWebcamCommand { get; }
        public ICommand RefreshPhoneSourcesCommand { get; }
        public ICommand OpenPhoneSetupGuideCommand { get; }
        public ICommand ApplyColorPresetCommand { get; }
        public ICommand ResetColorCorrectionsCommand { get; }
        public ICommand SelectBorderColorCommand { get; }
        public ICommand ResetBorderStylingCommand { get; }
        public ICommand PairPhoneCommand { get; }
        public ICommand OpenDriverDownloadCommand { get; }

        public ICommand SelectFrameTypeCommand { get; }
        public System.Windows.Input.ICommand CopyServerAddressCommand { get; }
        public System.Windows.Input.ICommand ExecuteAdbForwardCommand { get; }
        public System.Windows.Input.ICommand InstallPhoneApkCommand { get; }
        public System.Windows.Input.ICommand OpenApkFolderCommand { get; }

        /// <summary>
        /// Computed on every read from MultiCameraSources: true when any mobile source is online.
        /// </summary>
        public bool HasConnectedPhone
        {
            get
            {
                return MultiCameraSources.Any(c => c.Type == CameraSourceType.Mobile && c.IsOnline);
            }
        }

        /// <summary>
        /// The button label and glyph both follow IsPaused.
        /// </summary>
        public string PauseResumeButtonText => IsPaused ? "Resume" : "Pause";

        public string PauseResumeButtonIcon => IsPaused ? "\uE768" : "\uE769";
    }
}
