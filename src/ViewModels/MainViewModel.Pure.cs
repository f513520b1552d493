/*
 * Exposes the main window's settings and state as bindable properties that raise change
 * notifications through SetProperty, and reacts to changes by pushing values into live
 * collaborators: the recording service, its auto-zoom engine, and the toolbar and drawing windows.
 * Apart from the webcam Pro gate, setters with side effects run them only when SetProperty reports
 * a change, and then usually persist through RequestSaveSettings or SaveSettings. Streaming shows
 * one server URL and key pair while per-platform keys are stored separately. ApplyPlatformPreset
 * loads a platform's pair and SaveKeyForPlatform writes edits back, so switching platforms
 * restores each platform's saved key. Auto-zoom effects are kept as a list of display items whose
 * selection flags follow SelectedAutoZoomEffect.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Services;

namespace PeltaTix.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Opening the video editor closes every other panel flag listed below, which keeps the
        /// panels mutually exclusive from this side; setting it to false only hides the editor and
        /// shows no other panel.
        /// </summary>
        public bool IsVideoEditorVisible
        {
            get => _isVideoEditorVisible;
            set
            {
                // The && evaluates SetProperty first, so the value is always stored and notified,
                // and the other panels are cleared only on a false-to-true change.
                if (SetProperty(ref _isVideoEditorVisible, value) && value)
                {
                    IsDashboardVisible = false;
                    IsWebcamVisible = false;
                    IsLibraryVisible = false;
                    IsSettingsVisible = false;
                    IsStreamVisible = false;
                    IsScreenshotVisible = false;
                    IsAboutVisible = false;
                    IsHelpVisible = false;
                    IsBuyProVisible = false;
                }
            }
        }
        /// <summary>
        /// Both keys are held and notified like plain text; these setters do not persist settings.
        /// </summary>
        public string AiVideoApiKey { get => _aiVideoApiKey; set => SetProperty(ref _aiVideoApiKey, value); }
        public string AiAudioApiKey { get => _aiAudioApiKey; set => SetProperty(ref _aiAudioApiKey, value); }

        /// <summary>
        /// A microphone change updates the toolbar's mute indicator, which takes the inverse flag,
        /// and reconfigures recording audio. SetAudioAsync receives both the microphone and the
        /// system-audio flags, so it always gets the full pair.
        /// </summary>
        public bool IsMicEnabled
        {
            get => _isMicEnabled;
            set
            {
                if (SetProperty(ref _isMicEnabled, value))
                {
                    _toolbarWindow?.SetMicMuted(!value);
                    // The returned task is discarded, so the setter does not wait for the audio
                    // change; with no recording service, nothing is called.
                    _ = _recordingService?.SetAudioAsync(value, IsSystemAudioEnabled);
                }
            }
        }

        public bool IsSystemAudioEnabled
        {
            get => _isSystemAudioEnabled;
            set
            {
                // Mirrors IsMicEnabled by passing the current microphone flag with the new
                // system-audio flag.
                if (SetProperty(ref _isSystemAudioEnabled, value)) _ = _recordingService?.SetAudioAsync(IsMicEnabled, value);
            }
        }

        public bool StartMinimized
        {
            get => _startMinimized;
            set => SetProperty(ref _startMinimized, value);
        }

        /// <summary>
        /// When CaptureToolbar is false, the toolbar window is excluded from screen capture, and
        /// true removes the exclusion. If no toolbar window exists yet, only the setting is saved.
        /// </summary>
        public bool CaptureToolbar
        {
            get => _captureToolbar;
            set
            {
                if (SetProperty(ref _captureToolbar, value))
                {
                    if (_toolbarWindow != null)
                    {
                        // The flag is inverted at the call because the helper takes an exclude
                        // flag, not an include flag.
                        WindowCaptureHelper.SetExcludeFromCapture(_toolbarWindow, !value);
                    }
                    RequestSaveSettings();
                }
            }
        }

        public bool CaptureDrawingTools
        {
            get => _captureDrawingTools;
            set
            {
                if (SetProperty(ref _captureDrawingTools, value))
                {
                    if (_drawingWindow != null)
                    {
                        WindowCaptureHelper.SetExcludeFromCapture(_drawingWindow, !value);
                        // The drawing toolbar is a separate window and needs its own exclusion
                        // call; it may be null even when the drawing window exists.
                        if (_drawingWindow.Toolbar != null)
                        {
                            WindowCaptureHelper.SetExcludeFromCapture(_drawingWindow.Toolbar, !value);
                        }
                    }
                    RequestSaveSettings();
                }
            }
        }

        /// <summary>
        /// Every setting from here through ScreenshotDelaySeconds follows one pattern: store,
        /// notify, then RequestSaveSettings. There is no range check, so a zero or negative fps,
        /// bitrate or delay is stored as given.
        /// </summary>
        public string VideoFormat
        {
            get => _videoFormat;
            set
            {
                if (SetProperty(ref _videoFormat, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        public string ScreenshotFormat
        {
            get => _screenshotFormat;
            set
            {
                if (SetProperty(ref _screenshotFormat, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        public bool ShowCountdown
        {
            get => _showCountdown;
            set
            {
                if (SetProperty(ref _showCountdown, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        public int RecordingFps
        {
            get => _recordingFps;
            set
            {
                if (SetProperty(ref _recordingFps, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        public int RecordingBitrate
        {
            get => _recordingBitrate;
            set
            {
                if (SetProperty(ref _recordingBitrate, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        public bool IsHardwareEncodingEnabled
        {
            get => _isHardwareEncodingEnabled;
            set
            {
                if (SetProperty(ref _isHardwareEncodingEnabled, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        public bool CaptureMouseCursor
        {
            get => _captureMouseCursor;
            set
            {
                if (SetProperty(ref _captureMouseCursor, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        public int ScreenshotDelaySeconds
        {
            get => _screenshotDelaySeconds;
            set
            {
                if (SetProperty(ref _screenshotDelaySeconds, value))
                {
                    RequestSaveSettings();
                }
            }
        }

        /// <summary>
        /// The four LastCapturedScreenshot properties describe the latest capture for display. Each
        /// is set on its own and raises its own notification, and none of them saves settings.
        /// </summary>
        public string? LastCapturedScreenshotPath
        {
            get => _lastCapturedScreenshotPath;
            set => SetProperty(ref _lastCapturedScreenshotPath, value);
        }

        public System.Windows.Media.Imaging.BitmapImage? LastCapturedScreenshotThumbnail
        {
            get => _lastCapturedScreenshotThumbnail;
            set => SetProperty(ref _lastCapturedScreenshotThumbnail, value);
        }

        public string? LastCapturedScreenshotName
        {
            get => _lastCapturedScreenshotName;
            set => SetProperty(ref _lastCapturedScreenshotName, value);
        }

        public DateTime? LastCapturedScreenshotTime
        {
            get => _lastCapturedScreenshotTime;
            set => SetProperty(ref _lastCapturedScreenshotTime, value);
        }

        public bool IsWebcamEnabled
        {
            get => _isWebcamEnabled;
            set
            {
                // Feature Gate: Webcam Preview is a Pro Feature
                if (value && !IsProFeaturesEnabled)
                {
                    // The Pro prompt runs on every attempt to enable the webcam without Pro, even
                    // when the value is already false.
                    PromptForProActivation();
                    // Raising PropertyChanged without changing the field makes a bound toggle read
                    // the still-false value back, so the control switches off again after the
                    // prompt.
                    OnPropertyChanged(nameof(IsWebcamEnabled));
                    return;
                }

                // Turning the webcam off is never gated; ToggleWebcam runs on every real change in
                // either direction.
                if (SetProperty(ref _isWebcamEnabled, value))
                {
                    ToggleWebcam();
                }
            }
        }

        public WebcamFrameType SelectedFrameType
        {
            get => _selectedFrameType;
            set
            {
                // Both the frame type and the custom frame path redraw the webcam frame through
                // UpdateWebcamFrame when they change.
                if (SetProperty(ref _selectedFrameType, value))
                {
                    UpdateWebcamFrame();
                }
            }
        }

        public string CustomFramePath
        {
            get => _customFramePath;
            set
            {
                if (SetProperty(ref _customFramePath, value))
                {
                    UpdateWebcamFrame();
                }
            }
        }

        public string StreamPlatform
        {
            get => _streamPlatform;
            set
            {
                // A platform change first loads that platform's URL and key through
                // ApplyPlatformPreset, then requests a save. Because the preset writes backing
                // fields, the StreamServerUrl and StreamKey setters and their side effects do not
                // run during the switch.
                if (SetProperty(ref _streamPlatform, value))
                {
                    ApplyPlatformPreset(value);
                    RequestSaveSettings();
                }
            }
        }

        public string StreamServerUrl
        {
            get => _streamServerUrl;
            set
            {
                if (SetProperty(ref _streamServerUrl, value))
                {
                    // The typed URL is copied to CustomServerUrl only in Custom mode, and
                    // ApplyPlatformPreset reads it back when Custom is selected again. For preset
                    // platforms, an edited URL is replaced by the preset on the next switch.
                    if (_streamPlatform == "Custom")
                        CustomServerUrl = value;

                    // IsStreamConfigValid and the status text are computed from the URL and key
                    // and have no setters, so their changes must be raised by hand.
                    OnPropertyChanged(nameof(IsStreamConfigValid));
                    OnPropertyChanged(nameof(StreamValidationStatusText));
                    RequestSaveSettings();
                }
            }
        }

        public string StreamKey
        {
            get => _streamKey;
            set
            {
                if (SetProperty(ref _streamKey, value))
                {
                    // Stores the edited key under the current platform so ApplyPlatformPreset can
                    // restore it. For example, if a key is typed on one platform, switching away
                    // and back brings the same key back.
                    SaveKeyForPlatform(_streamPlatform, value);

                    OnPropertyChanged(nameof(IsStreamConfigValid));
                    OnPropertyChanged(nameof(StreamValidationStatusText));
                    RequestSaveSettings();
                }
            }
        }

        /// <summary>
        /// Valid means the URL and the key both contain non-whitespace text; the URL's format is
        /// not checked.
        /// </summary>
        public bool IsStreamConfigValid => !string.IsNullOrWhiteSpace(StreamServerUrl) && !string.IsNullOrWhiteSpace(StreamKey);

        public string StreamValidationStatusText
        {
            get
            {
                // Checks run in priority order: an active stream wins over missing fields, and a
                // missing URL is reported before a missing key.
                if (IsStreaming) return $"Broadcasting Live on {_streamPlatform}";
                if (string.IsNullOrWhiteSpace(StreamServerUrl)) return "Please specify an RTMP/RTMPS Server URL";
                if (string.IsNullOrWhiteSpace(StreamKey)) return $"Stream Key required for {_streamPlatform}";
                return $"Ready to Broadcast on {_streamPlatform}";
            }
        }

        public string PlatformDashboardUrl
        {
            get
            {
                // Returns an empty string for Custom and for any name without an arm. Three alias
                // spellings share one arm here and in the next two properties.
                return _streamPlatform switch
                {
                    "YouTube" => "https://studio.youtube.com/channel/UC/livestreaming",
                    "Facebook" => "https://www.facebook.com/live/producer/",
                    "Twitter" or "X" or "Twitter / X" => "https://studio.x.com/producer",
                    "TikTok" => "https://www.tiktok.com/live/creators/",
                    "Rumble" => "https://rumble.com/live-stream/new",
                    "LinkedIn" => "https://www.linkedin.com/video/livestream/",
                    _ => string.Empty
                };
            }
        }

        public string PlatformDisplayName
        {
            get
            {
                // Names without an arm fall through unchanged, so the raw platform string is
                // shown.
                return _streamPlatform switch
                {
                    "YouTube" => "YouTube Live",
                    "Facebook" => "Facebook Live",
                    "Twitter" or "X" or "Twitter / X" => "Twitter / X",
                    "TikTok" => "TikTok Live",
                    "Rumble" => "Rumble Live",
                    "LinkedIn" => "LinkedIn Live",
                    "Custom" => "Custom RTMP",
                    _ => _streamPlatform
                };
            }
        }

        public string PlatformHelpText
        {
            get
            {
                // Unlike the dashboard URL, names without an arm get a generic help message.
                return _streamPlatform switch
                {
                    "YouTube" => "Copy your Stream Key from YouTube Live Studio.",
                    "Facebook" => "Secure RTMPS. Copy your Stream Key from Live Producer.",
                    "Twitter" or "X" or "Twitter / X" => "Copy your Stream Key from X Media Studio Producer.",
                    "TikTok" => "Paste your Server URL and Stream Key from TikTok Studio.",
                    "Rumble" => "Copy your Stream URL and Stream Key from Rumble Live Studio.",
                    "LinkedIn" => "Copy your Stream Key from LinkedIn Live Events.",
                    "Custom" => "Enter custom RTMP/RTMPS server endpoint and key (Supports Twitch, Kick, X, TikTok, or any RTMP server).",
                    _ => "Copy your stream key from your creator dashboard."
                };
            }
        }

        /// <summary>
        /// Writes the URL and key backing fields directly, then raises notifications for every
        /// property derived from them. A platform with no case label leaves both fields as they
        /// were but still raises all the notifications. For Custom, a null or empty CustomServerUrl
        /// becomes an empty URL, so validation reports the missing server.
        /// </summary>
        public void ApplyPlatformPreset(string platform)
        {
            switch (platform)
            {
                case "YouTube":
                    _streamServerUrl = "rtmp://a.rtmp.youtube.com/live2";
                    _streamKey = YouTubeStreamKey;
                    break;
                case "Facebook":
                    _streamServerUrl = "rtmps://live-api-s.facebook.com:443/rtmp/";
                    _streamKey = FacebookStreamKey;
                    break;
                case "Twitter":
                case "X":
                case "Twitter / X":
                    _streamServerUrl = "rtmps://va.pscp.tv:443/x/";
                    _streamKey = TwitterStreamKey;
                    break;
                case "TikTok":
                    _streamServerUrl = "rtmp://live-push.tiktok.com/live/";
                    _streamKey = TikTokStreamKey;
                    break;
                case "Rumble":
                    _streamServerUrl = "rtmp://live.rumble.com/live/";
                    _streamKey = RumbleStreamKey;
                    break;
                case "LinkedIn":
                    _streamServerUrl = "rtmps://1-live-cdn.linkedin.com:443/live/";
                    _streamKey = LinkedInStreamKey;
                    break;
                case "Custom":
                    _streamServerUrl = !string.IsNullOrEmpty(CustomServerUrl) ? CustomServerUrl : "";
                    _streamKey = CustomStreamKey;
                    break;
            }

            // These notifications replace the ones the setters would have raised, since the fields
            // were written directly; dropping one leaves that binding showing the previous
            // platform's value.
            OnPropertyChanged(nameof(StreamServerUrl));
            OnPropertyChanged(nameof(StreamKey));
            OnPropertyChanged(nameof(PlatformDisplayName));
            OnPropertyChanged(nameof(PlatformHelpText));
            OnPropertyChanged(nameof(PlatformDashboardUrl));
            OnPropertyChanged(nameof(IsStreamConfigValid));
            OnPropertyChanged(nameof(StreamValidationStatusText));
        }

        /// <summary>
        /// Routes a key to the per-platform property that matches the name. It has labels for two
        /// names that ApplyPlatformPreset has no case for, and a name with no label drops the key.
        /// </summary>
        public void SaveKeyForPlatform(string platform, string key)
        {
            switch (platform)
            {
                case "YouTube": YouTubeStreamKey = key; break;
                case "Facebook": FacebookStreamKey = key; break;
                case "Twitter": case "X": case "Twitter / X": TwitterStreamKey = key; break;
                case "Twitch": TwitchStreamKey = key; break;
                case "TikTok": TikTokStreamKey = key; break;
                case "Kick": KickStreamKey = key; break;
                case "Rumble": RumbleStreamKey = key; break;
                case "LinkedIn": LinkedInStreamKey = key; break;
                case "Custom": CustomStreamKey = key; break;
            }
        }

        public bool IsStreaming
        {
            get => _isStreaming;
            set => SetProperty(ref _isStreaming, value);
        }

        /// <summary>
        /// The clipboard flag and the two sound flags call SaveSettings rather than
        /// RequestSaveSettings.
        /// </summary>
        public bool CopyToClipboard
        {
            get => _copyToClipboard;
            set
            {
                if (SetProperty(ref _copyToClipboard, value))
                {
                    SaveSettings();
                }
            }
        }

        public bool PlayCaptureSound
        {
            get => _playCaptureSound;
            set
            {
                if (SetProperty(ref _playCaptureSound, value))
                {
                    SaveSettings();
                }
            }
        }

        public bool PlayRecordingSound
        {
            get => _playRecordingSound;
            set
            {
                if (SetProperty(ref _playRecordingSound, value))
                {
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Each mouse-click feedback setting saves and then calls UpdateMouseFeedback after the
        /// field is already stored, so that method sees the new value.
        /// </summary>
        public bool IsMouseClickSoundEnabled
        {
            get => _isMouseClickSoundEnabled;
            set
            {
                if (SetProperty(ref _isMouseClickSoundEnabled, value))
                {
                    SaveSettings();
                    UpdateMouseFeedback();
                }
            }
        }

        public bool IsMouseClickVisualEnabled
        {
            get => _isMouseClickVisualEnabled;
            set
            {
                if (SetProperty(ref _isMouseClickVisualEnabled, value))
                {
                    SaveSettings();
                    UpdateMouseFeedback();
                }
            }
        }

        public string MouseClickColor
        {
            get => _mouseClickColor;
            set
            {
                if (SetProperty(ref _mouseClickColor, value))
                {
                    SaveSettings();
                    UpdateMouseFeedback();
                }
            }
        }

        /// <summary>
        /// Volume uses RequestSaveSettings and plays a throttled preview instead of calling
        /// UpdateMouseFeedback.
        /// </summary>
        public double MouseClickVolume
        {
            get => _mouseClickVolume;
            set
            {
                if (SetProperty(ref _mouseClickVolume, value))
                {
                    RequestSaveSettings();
                    TriggerVolumePreview();
                }
            }
        }

        /// <summary>
        /// Plays the click sound at the new volume while the value changes, at most once every 120
        /// ms. With changes at 0, 50 and 130 ms, the sound plays at 0 and 130. Nothing plays while
        /// the click sound is off or the volume is zero or below.
        /// </summary>
        private void TriggerVolumePreview()
        {
            if (!IsMouseClickSoundEnabled || MouseClickVolume <= 0) return;
            if ((System.DateTime.Now - _lastVolumePreviewTime).TotalMilliseconds >= 120)
            {
                _lastVolumePreviewTime = System.DateTime.Now;
                // The volume is divided by 100 before playback, so a setting of 75 plays at 0.75.
                PlaySound("Mouse Click.wav", MouseClickVolume / 100.0);
            }
        }

        public MouseClickStyle MouseClickStyle
        {
            get => _mouseClickStyle;
            set
            {
                if (SetProperty(ref _mouseClickStyle, value))
                {
                    SaveSettings();
                    UpdateMouseFeedback();
                }
            }
        }

        /// <summary>
        /// Enum.GetValues builds a new array on each read, holding every MouseClickStyle value
        /// sorted by its underlying value.
        /// </summary>
        public System.Array AvailableMouseClickStyles => System.Enum.GetValues(typeof(MouseClickStyle));


        /// <summary>
        /// An alias that forwards both get and set to IsRecordlyAutoZoomEnabled, so it has no field
        /// or notification of its own.
        /// </summary>
        public bool IsAutoZoomEnabled
        {
            get => IsRecordlyAutoZoomEnabled;
            set => IsRecordlyAutoZoomEnabled = value;
        }

        public bool IsRecordlyAutoZoomEnabled
        {
            get => _isRecordlyAutoZoomEnabled;
            set
            {
                if (SetProperty(ref _isRecordlyAutoZoomEnabled, value))
                {
                    // The alias change is raised here because the alias has no setter work of its
                    // own. The flag is then saved and pushed to the recording service and the
                    // toolbar, either of which may be absent.
                    OnPropertyChanged(nameof(IsAutoZoomEnabled));
                    SaveSettings();
                    _recordingService?.SetAutoZoomEnabled(value);
                    _toolbarWindow?.SetAutoZoomEnabled(value);
                }
            }
        }

        public double AutoZoomFactor
        {
            get => _autoZoomFactor;
            set
            {
                if (SetProperty(ref _autoZoomFactor, value))
                {
                    SaveSettings();
                    // Each of the four settings from here through AutoZoomFollowCursor passes all
                    // five engine values read from the fields, not just its own, because
                    // UpdateConfig takes the whole configuration. Nothing is sent when the service
                    // or its engine is null.
                    _recordingService?.AutoZoomEngine?.UpdateConfig(_autoZoomFactor, _autoZoomSpeed, _autoZoomIdleResetSeconds, _autoZoomFollowCursor, _selectedAutoZoomEffect);
                }
            }
        }

        public double AutoZoomSpeed
        {
            get => _autoZoomSpeed;
            set
            {
                if (SetProperty(ref _autoZoomSpeed, value))
                {
                    SaveSettings();
                    _recordingService?.AutoZoomEngine?.UpdateConfig(_autoZoomFactor, _autoZoomSpeed, _autoZoomIdleResetSeconds, _autoZoomFollowCursor, _selectedAutoZoomEffect);
                }
            }
        }

        public double AutoZoomIdleResetSeconds
        {
            get => _autoZoomIdleResetSeconds;
            set
            {
                if (SetProperty(ref _autoZoomIdleResetSeconds, value))
                {
                    SaveSettings();
                    _recordingService?.AutoZoomEngine?.UpdateConfig(_autoZoomFactor, _autoZoomSpeed, _autoZoomIdleResetSeconds, _autoZoomFollowCursor, _selectedAutoZoomEffect);
                }
            }
        }

        public bool AutoZoomFollowCursor
        {
            get => _autoZoomFollowCursor;
            set
            {
                if (SetProperty(ref _autoZoomFollowCursor, value))
                {
                    SaveSettings();
                    _recordingService?.AutoZoomEngine?.UpdateConfig(_autoZoomFactor, _autoZoomSpeed, _autoZoomIdleResetSeconds, _autoZoomFollowCursor, _selectedAutoZoomEffect);
                }
            }
        }

        /// <summary>
        /// This setting is only saved; it is not part of the UpdateConfig call, so a running engine
        /// does not receive it from this setter.
        /// </summary>
        public bool AutoZoomShowClickRipple
        {
            get => _autoZoomShowClickRipple;
            set
            {
                if (SetProperty(ref _autoZoomShowClickRipple, value))
                {
                    SaveSettings();
                }
            }
        }

        public AutoZoomEffect SelectedAutoZoomEffect
        {
            get => _selectedAutoZoomEffect;
            set
            {
                if (SetProperty(ref _selectedAutoZoomEffect, value))
                {
                    // The list items' IsSelected flags are refreshed before saving. The effect
                    // reaches the engine through SetEffect, not through UpdateConfig.
                    UpdateAutoZoomEffectSelection();
                    SaveSettings();
                    _recordingService?.AutoZoomEngine?.SetEffect(value);
                }
            }
        }

        /// <summary>
        /// These two commands have private setters, so they can be assigned anywhere in this class.
        /// The other commands are get-only and can be assigned only in a constructor or
        /// initializer.
        /// </summary>
        public System.Windows.Input.ICommand SelectAutoZoomEffectCommand { get; private set; }
        public System.Windows.Input.ICommand SetAutoZoomPresetCommand { get; private set; }

        /// <summary>
        /// Rebuilds the ten effect cards in display order. Clear runs first so a repeat call does
        /// not create duplicates, and the final UpdateAutoZoomEffectSelection marks the card that
        /// matches the current effect. An enum value without a card can still be selected, but no
        /// card will show it.
        /// </summary>
        private void InitializeAutoZoomEffects()
        {
            AutoZoomEffects.Clear();
            // Badge colors are hex color strings, and Icon holds a single glyph character for the
            // view to render.
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.SmoothSpring,
                Name = "Smooth Spring",
                Badge = "DEFAULT",
                BadgeColor = "#00D4FF",
                Icon = "\uE768",
                Description = "Critically damped natural spring glide with organic deceleration."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.CinematicGlide,
                Name = "Cinematic Glide",
                Badge = "CINEMATIC",
                BadgeColor = "#A78BFA",
                Icon = "\uE790",
                Description = "Smooth S-curve cinematic camera movement with gentle ease-in-out."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.PunchInSnap,
                Name = "Punch-In Snap",
                Badge = "SNAPPY",
                BadgeColor = "#F59E0B",
                Icon = "\uE749",
                Description = "Fast, high-energy snap zoom with crisp micro-settle for tech demos."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.ElasticBounce,
                Name = "Elastic Bounce",
                Badge = "PLAYFUL",
                BadgeColor = "#EC4899",
                Icon = "\uE787",
                Description = "Dynamic playful bounce upon reaching the clicked region."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.WhipPan,
                Name = "Whip Pan",
                Badge = "SPEED RAMP",
                BadgeColor = "#EF4444",
                Icon = "\uE8B7",
                Description = "Rapid speed ramp across distant screen parts with smooth braking."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.GentleDrift,
                Name = "Gentle Drift",
                Badge = "SOFT",
                BadgeColor = "#10B981",
                Icon = "\uE706",
                Description = "Ultra-soft floating camera glide with long, dreamy cushion."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.PulseFocus,
                Name = "Pulse Focus",
                Badge = "FOCUS",
                BadgeColor = "#3B82F6",
                Icon = "\uE7E8",
                Description = "Smooth zoom with a subtle double focus breath to highlight targets."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.CurvedArcDolly,
                Name = "Curved Arc Dolly",
                Badge = "ORBIT",
                BadgeColor = "#8B5CF6",
                Icon = "\uE786",
                Description = "Sweeps along an elegant curved arc trajectory instead of straight line."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.StagedStep,
                Name = "Staged Step",
                Badge = "STAGED",
                BadgeColor = "#14B8A6",
                Icon = "\uE8EE",
                Description = "Two-stage push: frames context area then locks firmly into detail."
            });
            AutoZoomEffects.Add(new AutoZoomEffectItem
            {
                Effect = AutoZoomEffect.DirectSwift,
                Name = "Direct Swift",
                Badge = "LINEAR",
                BadgeColor = "#6366F1",
                Icon = "\uE72A",
                Description = "Clean constant-velocity glide with bevelled acceleration."
            });

            UpdateAutoZoomEffectSelection();
        }

        /// <summary>
        /// Leaves exactly one card selected when the current effect has a card, and none when it
        /// does not.
        /// </summary>
        private void UpdateAutoZoomEffectSelection()
        {
            foreach (var item in AutoZoomEffects)
            {
                item.IsSelected = item.Effect == _selectedAutoZoomEffect;
            }
        }

        /// <summary>
        /// Accepts three parameter shapes: the card item, the enum value, or the effect's name as
        /// text. Enum.TryParse is case-sensitive here and also accepts numeric text, so "2" selects
        /// underlying value 2. Null or unparsable input changes nothing.
        /// </summary>
        private void SelectAutoZoomEffect(object? param)
        {
            if (param is AutoZoomEffectItem item)
            {
                SelectedAutoZoomEffect = item.Effect;
            }
            else if (param is AutoZoomEffect effect)
            {
                SelectedAutoZoomEffect = effect;
            }
            else if (param is string str && System.Enum.TryParse<AutoZoomEffect>(str, out var effectVal))
            {
                SelectedAutoZoomEffect = effectVal;
            }
        }

        public System.Windows.Input.ICommand CaptureFullScreenCommand { get; }
        public System.Windows.Input.ICommand CaptureRegionCommand { get; }
        public System.Windows.Input.ICommand CaptureWindowCommand { get; }

        /// <summary>
        /// Status text and color are separate properties, and setting one does not update the
        /// other.
        /// </summary>
        public string StreamStatusText
        {
            get => _streamStatusText;
            set => SetProperty(ref _streamStatusText, value);
        }

        public Brush StreamStatusColor
        {
            get => _streamStatusColor;
            set => SetProperty(ref _streamStatusColor, value);
        }

        // --- Driver Diagnostics ---
        public string DriverStatus
        {
            get => _driverStatus;
            set => SetProperty(ref _driverStatus, value);
        }

        /// <summary>
        /// The driver properties are plain notifying holders with no side effects. The installing
        /// and installed flags are independent, and nothing here keeps them consistent.
        /// </summary>
        public bool IsDriverInstalled
        {
            get => _isDriverInstalled;
            set => SetProperty(ref _isDriverInstalled, value);
        }

        public bool IsDriverInstalling
        {
            get => _isDriverInstalling;
            set => SetProperty(ref _isDriverInstalling, value);
        }



        public System.Windows.Input.ICommand RefreshCamerasCommand { get; }
        public System.Windows.Input.ICommand RefreshMicrophonesCommand { get; }
        public System.Windows.Input.ICommand TogglePhoneMicCommand { get; }

        // --- Stream Configuration ---
        public bool StreamScreen
        {
            get => _streamScreen;
            set => SetProperty(ref _streamScreen, value);
        }

        public bool StreamCamera
        {
            get => _streamCamera;
            set => SetProperty(ref _streamCamera, value);
        }

        public bool IsStreamVideoSource
        {
            get => _isStreamVideoSource;
            set => SetProperty(ref _isStreamVideoSource, value);
        }

        /// <summary>
        /// Exposes the backing collection itself, so adding or removing items raises
        /// collection-change events without any property notification.
        /// </summary>
        public ObservableCollection<string> StreamVideoPlaylist => _streamVideoPlaylist;

        public bool IsStreamLoop
        {
            get => _isStreamLoop;
            set => SetProperty(ref _isStreamLoop, value);
        }

        public bool IsStreamRandom
        {
            get => _isStreamRandom;
            set => SetProperty(ref _isStreamRandom, value);
        }

        /// <summary>
        /// Changing the resolution resets StreamBitrate to that tier's default and overwrites any
        /// bitrate typed earlier; picking index 2, for instance, sets "6000".
        /// </summary>
        public int StreamResolutionIndex
        {
            get => _streamResolutionIndex;
            set
            {
                if (SetProperty(ref _streamResolutionIndex, value))
                {
                    UpdateDefaultStreamBitrate(value);
                }
            }
        }

        /// <summary>
        /// Indices outside 0 to 4 match no case, so the current bitrate is kept for any other
        /// resolution choice.
        /// </summary>
        private void UpdateDefaultStreamBitrate(int index)
        {
            switch (index)
            {
                case 0: StreamBitrate = "100000"; break; // 4K UHD
                case 1: StreamBitrate = "40000"; break;  // 1440p QHD
                case 2: StreamBitrate = "6000"; break;  // 1080p Full HD
                case 3: StreamBitrate = "4000"; break;  // 720p HD
                case 4: StreamBitrate = "1500"; break;  // 480p SD
            }
        }

        /// <summary>
        /// The bitrate is kept as text and is not parsed or validated in this file.
        /// </summary>
        public string StreamBitrate
        {
            get => _streamBitrate;
            set => SetProperty(ref _streamBitrate, value);
        }

        public int StreamFpsIndex
        {
            get => _streamFpsIndex;
            set => SetProperty(ref _streamFpsIndex, value);
        }

        /// <summary>
        /// Custom fps, width and height are held exactly as typed, and nothing in this file parses
        /// them.
        /// </summary>
        public string StreamCustomFps
        {
            get => _streamCustomFps;
            set => SetProperty(ref _streamCustomFps, value);
        }

        public string StreamCustomWidth
        {
            get => _streamCustomWidth;
            set => SetProperty(ref _streamCustomWidth, value);
        }

        public string StreamCustomHeight
        {
            get => _streamCustomHeight;
            set => SetProperty(ref _streamCustomHeight, value);
        }

        public bool IsStreamZeroLatency
        {
            get => _isStreamZeroLatency;
            set => SetProperty(ref _isStreamZeroLatency, value);
        }

        public int StreamEncoderIndex
        {
            get => _streamEncoderIndex;
            set => SetProperty(ref _streamEncoderIndex, value);
        }

        public int StreamAudioBitrateIndex
        {
            get => _streamAudioBitrateIndex;
            set => SetProperty(ref _streamAudioBitrateIndex, value);
        }

        public bool StreamAudioEnabled
        {
            get => _streamAudioEnabled;
            set => SetProperty(ref _streamAudioEnabled, value);
        }

        public bool StreamDesktopAudio
        {
            get => _streamDesktopAudio;
            set => SetProperty(ref _streamDesktopAudio, value);
        }

        // --- Live Stream Stats ---
        public string StreamLiveFps
        {
            // Live stats and the duration are preformatted strings; nothing in this file computes
            // them.
            get => _streamLiveFps;
            set => SetProperty(ref _streamLiveFps, value);
        }

        public string StreamLiveBitrate
        {
            get => _streamLiveBitrate;
            set => SetProperty(ref _streamLiveBitrate, value);
        }

        public string StreamLiveDroppedFrames
        {
            get => _streamLiveDroppedFrames;
            set => SetProperty(ref _streamLiveDroppedFrames, value);
        }

        public string StreamLiveDroppedPercent
        {
            get => _streamLiveDroppedPercent;
            set => SetProperty(ref _streamLiveDroppedPercent, value);
        }

        public string StreamDuration
        {
            get => _streamDuration;
            set => SetProperty(ref _streamDuration, value);
        }

        public string StreamHealthStatus
        {
            get => _streamHealthStatus;
            set => SetProperty(ref _streamHealthStatus, value);
        }

        public Brush StreamHealthBrush
        {
            get => _streamHealthBrush;
            set => SetProperty(ref _streamHealthBrush, value);
        }

        /// <summary>
        /// Unlike the other stream options, desktop audio volume requests a settings save when it
        /// changes.
        /// </summary>
        public double StreamDesktopAudioVolume
        {
            get => _streamDesktopAudioVolume;
            set
            {
                if (SetProperty(ref _streamDesktopAudioVolume, value))
                {
                    RequestSaveSettings();
                }
            }
        }
    }
}
