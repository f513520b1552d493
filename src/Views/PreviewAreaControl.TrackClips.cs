/*
 * Drives a layered WPF preview in which UpdateTrackClip is called per track with the clip under
 * the playhead. For each call it picks a MediaElement layer for video or an Image layer for
 * stills, and computes volume, pan, transition offset, scale, rotation, blur and opacity. Video
 * layers are seeked frame by frame while scrubbing, or left playing and resynced on drift during
 * playback. Per-track dictionaries keyed by track ID hold the loaded path, play state, last seek
 * time and target source position, so repeated calls reopen media or seek only when something
 * changed. Video prefers a transcoded proxy file: if none exists, creation starts in the
 * background and the result is swapped in on the dispatcher once it is built. A separate
 * single-source path (LoadSource, the 33 ms position timer and the dedicated seek bar handlers)
 * previews one file, and seek-bar drags move the timeline playhead instead whenever the composite
 * timeline reports a positive duration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PeltaTix.Views
{
    /// <summary>
    /// User control for the preview player area.
    /// </summary>
    public partial class PreviewAreaControl : System.Windows.Controls.UserControl
    {
        private double _zoomLevel = 1.0;

        private double _loadedTextOpacity = -1;

        // --- Parallel multi-track layer system ---
        // Track last executed seek time to prevent micro-seeking stutter in video
        private readonly Dictionary<string, DateTime> _lastTrackSeekTime = new();
        // Track last requested manual seek position across tracks
        private readonly Dictionary<string, double> _pendingTrackSeeks = new();
        // Bindable total time string
        public string TotalTime { get; set; } = "00:00:00:00";

        private double _masterVolume = 1.0;
        /// <summary>
        /// Frame rate used by FormatTimecode; values below 1 are ignored there and 30 is used
        /// instead.
        /// </summary>
        private double _timecodeFps = 30.0;
        private string _currentPlaybackQuality = "Full";
        private string _currentZoomLevel = "Fit";
        private double _currentAspectRatio = 16.0 / 9.0;

        /// <summary>
        /// Gets/sets the canvas width in pixels.
        /// </summary>
        public int CanvasWidth { get; private set; } = 1920;

        /// <summary>
        /// Gets/sets the canvas height in pixels.
        /// </summary>
        public int CanvasHeight { get; private set; } = 1080;

        /// <summary>
        /// Gets/sets the aspect ratio name (e.g., "16:9 Landscape").
        /// </summary>
        public string AspectRatioName { get; private set; } = "16:9 Landscape";

        /// <summary>
        /// Keys are compared ignoring case, so two spellings of the same path that differ only in
        /// letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, (double Width, double Height)> _mediaDimensionsCache = new Dictionary<string, (double Width, double Height)>(StringComparer.OrdinalIgnoreCase);

        private double _demoDurationSeconds = 1.6;

        public PreviewAreaControl()
        {
            InitializeComponent();
            // The timer must exist before any LoadSource call, since LoadSource starts and stops
            // it.
            InitializeTimer();
            SizeChanged += OnSizeChanged;
        }

        private void InitializeTimer()
        {
            // 33 ms gives roughly 30 updates per second, matching the default 30 fps timecode.
            _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _positionTimer.Tick += (s, e) =>
            {
                // Nothing is updated until the media has reported a duration, which also keeps the
                // division below from using an unknown length.
                if (PreviewPlayer.NaturalDuration.HasTimeSpan)
                {
                    TimeSpan position = PreviewPlayer.Position;
                    TimeSpan duration = PreviewPlayer.NaturalDuration.TimeSpan;
                    UpdateTimecode(position, duration);
                    if (duration.TotalSeconds > 0)
                    {
                        // Passes a 0–1 fraction; for example 15 s into a 60 s file gives 0.25.
                        UpdateSeekBar(position.TotalSeconds / duration.TotalSeconds);
                    }
                    PositionChanged?.Invoke(this, position);
                }
            };
        }

        /// <summary>
        /// Updates a retained track layer based on the current playhead and the intersecting timeline clip.
        /// </summary>
        /// <param name="trackId">The track ID (e.g. "Track_0")</param>
        /// <param name="clip">The current timeline clip intersecting the playhead on this track, or null to blank it out</param>
        /// <param name="playheadSeconds">The current playhead position in seconds</param>
        /// <param name="isPlaying">Whether global preview playback is active</param>
        /// <param name="modeSwitched">Whether preview mode changed (Scrub ↔ Playback) this frame</param>
        public void UpdateTrackClip(string trackId, TimelineClip clip, double playheadSeconds, bool isPlaying, bool modeSwitched, bool isTrackMuted = false)
        {
            // Both layers must exist for the track; if either lookup returns null the call does
            // nothing, so unknown track IDs are ignored.
            var player = GetTrackPlayer(trackId);
            var image  = GetTrackImage(trackId);
            if (player == null || image == null) return;

            // A disabled clip is treated exactly like an empty gap: both layers are hidden, the
            // video is paused, the still is released and the track is marked not playing.
            if (clip == null || !clip.IsEnabled)
            {
                // Hide this track's layer — no clip under the playhead
                player.Visibility = Visibility.Collapsed;
                image.Visibility  = Visibility.Collapsed;
                // Pause is wrapped in try/catch because it is called on every gap frame regardless
                // of what the player currently holds.
                if (player.CanPause) { try { player.Pause(); } catch { } }
                image.Source = null;
                _trackPlayingStates[trackId] = false;  // Mark as inactive
                UpdateEmptyOverlayVisibility();

                // Reset any transform state on this track
                var tx = GetTrackTranslateTransform(trackId, false);
                if (tx != null) { tx.X = 0; tx.Y = 0; }
                var itx = GetTrackTranslateTransform(trackId, true);
                if (itx != null) { itx.X = 0; itx.Y = 0; }
                return;
            }

            string path = clip.FilePath;
            // Unlike the gap case, a missing file also clears the player source and stores an
            // empty loaded path, so when the file appears later the path comparison fails and it
            // is loaded fresh.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                player.Visibility = Visibility.Collapsed;
                image.Visibility  = Visibility.Collapsed;
                player.Source = null;
                image.Source  = null;
                _trackLoadedPaths[trackId] = string.Empty;
                _trackPlayingStates[trackId] = false;
                UpdateEmptyOverlayVisibility();
                return;
            }

            string ext = Path.GetExtension(path).ToLower();
            bool isVideo = Helpers.SupportedVideoFormats.IsVideoFile(path);

            // Determine base volume and fade factor in 0-1 range
            double cvVol = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Volume")
                ? clip.GetInterpolatedValue(playheadSeconds - clip.StartSeconds, "Volume", clip.Volume)
                : clip.Volume;
            // Clip volume is kept on a 0–100 scale, possibly from the Volume keyframes at the
            // clip-relative time; 80 becomes 0.8.
            double baseVol = cvVol / 100.0;
            double fadeVol = 1.0;
            // Fade-in ramps linearly over its duration: with FadeInDuration 2 and the playhead 1 s
            // into the clip, fadeVol becomes 0.5.
            if (clip.FadeInDuration > 0 && (playheadSeconds - clip.StartSeconds) < clip.FadeInDuration)
                fadeVol *= Math.Max(0, Math.Min(1, (playheadSeconds - clip.StartSeconds) / clip.FadeInDuration));
            // Fade-out uses the time left until the clip end; with 0.5 s left of a 2 s fade the
            // factor is 0.25, and when both fades overlap the two factors multiply.
            if (clip.FadeOutDuration > 0 && ((clip.StartSeconds + clip.DurationSeconds) - playheadSeconds) < clip.FadeOutDuration)
                fadeVol *= Math.Max(0, Math.Min(1, ((clip.StartSeconds + clip.DurationSeconds) - playheadSeconds) / clip.FadeOutDuration));

            // Dynamic transition render state — scrub/playback-independent. Resolves the
            // clip's chosen transition into opacity/offset/scale/rotation/blur overrides
            // via TransitionEngine.
            double transOpacity = 1.0, transOutOpacity = 1.0;
            double transOffsetX = 0, transOffsetY = 0;
            double transScale = 1.0;
            double transRotation = 0;
            double transBlur = 0;

            // Capture the natural preview canvas bounds so transitions can displace (slide/push/zoom)
            // across the whole frame instead of a vanishingly small 800x600 fallback.
            double transCanvasW = 800d, transCanvasH = 600d;
            if (ActualWidth > 100) transCanvasW = ActualWidth;
            if (ActualHeight > 100) transCanvasH = ActualHeight;

            // The in-transition applies only while the playhead is within TransitionInDuration of
            // the clip start.
            bool inOn = TransitionEngine.IsActive(clip.TransitionInType, clip.TransitionInDuration)
                        && (playheadSeconds - clip.StartSeconds) < clip.TransitionInDuration;
            if (inOn)
            {
                // p runs 0→1 across the in-transition; at 0.25 s into a 1 s transition p is 0.25,
                // and the easing result decides how far the effect has settled.
                double p = Math.Clamp((playheadSeconds - clip.StartSeconds) / clip.TransitionInDuration, 0, 1);
                TransitionSpec spec = TransitionEngine.Resolve(clip.TransitionInType);
                double eased = TransitionEngine.ApplyEasing(spec, p);
                double remaining = 1.0 - eased;

                if (spec.MovesPosition && Math.Abs(spec.Travel) > 0.001)
                {
                    // Offset shrinks as eased approaches 1: with eased 0.25, DirX 1, Travel 1 and
                    // an 800 px canvas, the clip starts 600 px to the side and slides to 0.
                    transOffsetX = spec.DirX * remaining * transCanvasW * spec.Travel;
                    transOffsetY = spec.DirY * remaining * transCanvasH * spec.Travel;
                }
                if (spec.MovesScale) transScale = spec.ScaleFrom + (1.0 - spec.ScaleFrom) * eased;
                if (spec.Rotates)    transRotation = spec.Rotation * remaining;
                if (spec.Fades)
                {
                    // Opacity rises from the spec's OpacityFrom to 1; with OpacityFrom 0 and eased
                    // 0.25 it is 0.25.
                    transOpacity = spec.OpacityFrom + (1.0 - spec.OpacityFrom) * eased;
                }
                if (spec.Shake > 0.001)
                {
                    // Shake amplitude decays with remaining, and the different sine and cosine
                    // frequencies keep the X and Y jitter from moving in lockstep; Y is damped to
                    // 70%.
                    double sh = spec.Shake * remaining;
                    transOffsetX += Math.Sin(p * 150.0) * sh;
                    transOffsetY += Math.Cos(p * 137.0) * sh * 0.7;
                }
                // Sin(eased·π) is 0 at both ends and peaks at eased 0.5, so blur appears only
                // mid-transition.
                if (spec.Blurs) transBlur = spec.Blur * Math.Sin(eased * Math.PI);
            }

            // The out-transition applies while the time left in the clip is shorter than
            // TransitionOutDuration.
            bool outOn = TransitionEngine.IsActive(clip.TransitionOutType, clip.TransitionOutDuration)
                         && ((clip.StartSeconds + clip.DurationSeconds) - playheadSeconds) < clip.TransitionOutDuration;
            if (outOn)
            {
                double remainingTime = (clip.StartSeconds + clip.DurationSeconds) - playheadSeconds;
                // Here p is the fraction of the out-transition still remaining, so it falls from 1
                // to 0 as the clip end approaches: 0.25 s left of a 1 s transition gives p 0.25.
                double p = Math.Clamp(remainingTime / clip.TransitionOutDuration, 0, 1);
                TransitionSpec spec = TransitionEngine.Resolve(clip.TransitionOutType);
                double eased = TransitionEngine.ApplyEasing(spec, p);
                double remaining = 1.0 - eased;

                if (spec.MovesPosition && Math.Abs(spec.Travel) > 0.001)
                {
                    // Outgoing content exits toward the OPPOSITE direction of its declared travel.
                    transOffsetX = -spec.DirX * remaining * transCanvasW * spec.Travel;
                    transOffsetY = -spec.DirY * remaining * transCanvasH * spec.Travel;
                }
                if (spec.MovesScale) transScale = spec.ScaleFrom + (1.0 - spec.ScaleFrom) * eased;
                if (spec.Rotates)    transRotation = -spec.Rotation * remaining;
                if (spec.Fades)
                {
                    transOutOpacity = spec.OpacityFrom + (1.0 - spec.OpacityFrom) * eased;
                }
                if (spec.Shake > 0.001)
                {
                    double sh = spec.Shake * remaining;
                    transOffsetX += Math.Sin(p * 150.0) * sh;
                    transOffsetY += Math.Cos(p * 137.0) * sh * 0.7;
                }
                // Blur takes the larger of the in and out values instead of adding them.
                if (spec.Blurs) transBlur = Math.Max(transBlur, spec.Blur * Math.Sin(eased * Math.PI));
            }

            // Stored in a field shared by all tracks, so the value left is the one from the most
            // recent UpdateTrackClip call.
            _pendingTransitionBlur = transBlur;

            // Apply accumulated transition offset to the appropriate translate slot.
            var offsetTx = GetTrackTranslateTransform(trackId, !isVideo);
            if (offsetTx != null)
            {
                offsetTx.X = transOffsetX;
                offsetTx.Y = transOffsetY;
            }

            if (isVideo)
            {
                // --- Video: render via MediaElement ---
                image.Visibility  = Visibility.Collapsed;
                image.Source      = null;

                string loadedPath;
                // TryGetValue leaves loadedPath null for a track that has never loaded anything,
                // which then differs from any real path.
                _trackLoadedPaths.TryGetValue(trackId, out loadedPath);
                string finalPath = path;

                // Route to heavy-duty proxy instantly if available to prevent main thread stutter
                try {
                    string proxyPath = Helpers.FFmpegHelper.GetProxyPathForFile(path);
                    // A proxy already on disk is used straight away in place of the original.
                    if (File.Exists(proxyPath)) {
                        finalPath = proxyPath;
                    } else {
                        // Kick off background transcoding
                        string originalPath = path;
                        // The continuation runs on a thread-pool scheduler, so the swap is posted
                        // back through the Dispatcher; a faulted or cancelled task yields null
                        // instead of reading Result.
                        Helpers.FFmpegHelper.GetOrCreateProxyAsync(path, proxyPath).ContinueWith(t => {
                            string built = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
                            if (!string.IsNullOrEmpty(built) && File.Exists(built)) {
                                Dispatcher.BeginInvoke(new Action(() => {
                                    HotSwapProxyAcrossTracks(originalPath, built);
                                }));
                            }
                        }, System.Threading.Tasks.TaskScheduler.Default);
                    }
                } catch { }

                // Load source only if path changed (expensive stream open/NAS read)
                // Skip loading if still transcoding so we don't oscillate back to original unoptimized file
                if (loadedPath != "__proxy_pending__:" + path && loadedPath != "__proxy_failed__:" + path) {
                    // Reopens the media only when the resolved path differs from what this track
                    // last loaded or the player lost its source, because opening a stream is
                    // costly.
                    if (loadedPath != finalPath || player.Source == null) {
                        player.ScrubbingEnabled = true;
                        player.Source = new Uri(finalPath);
                        _trackLoadedPaths[trackId] = finalPath;
                        _trackPlayingStates[trackId] = false;               // New source → needs Play()
                        
                        // Remember the target source position for the freshly loaded media.
                        if (clip != null) {
                            // Source position = SourceStartSeconds + time into clip × Speed; for
                            // SourceStart 5, clip start 10, playhead 12 and speed 1.5 it is 8.
                            double initPos = clip.SourceStartSeconds + (playheadSeconds - clip.StartSeconds) * clip.Speed;
                            _pendingTrackSeeks[trackId] = initPos;
                        }
                    }
                }

                // Apply audio mix
                double tVol = 0.0, tBal = 0.0, mBal = 0.0, mVol = 1.0;
                var innerTimeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
                if (innerTimeline != null)
                {
                    tVol = innerTimeline.GetTrackVolume(trackId);
                    tBal = innerTimeline.GetTrackBalance(trackId);
                    mBal = innerTimeline.MasterBalance;
                    // Master and track volumes are in decibels and converted to linear gain: 0 dB
                    // is 1.0 and −6 dB is about 0.5.
                    mVol = Math.Pow(10.0, innerTimeline.MasterVolumeDb / 20.0);
                }
                double tGain = Math.Pow(10.0, tVol / 20.0);
                double cp = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "AudioPan")
                    ? clip.GetInterpolatedValue(playheadSeconds - clip.StartSeconds, "AudioPan", clip.AudioPan)
                    : clip.AudioPan;
                // Track balance, clip pan (possibly keyframed) and master balance are summed on a
                // ±100 scale and clamped, so 30 + 50 + 40 = 120 becomes a full-right pan of 1.0.
                double totalBal = tBal + cp + mBal;
                double totalPan = Math.Clamp(totalBal / 100.0, -1.0, 1.0);

                // All gain factors multiply and are clamped to the 0–1 range MediaElement accepts;
                // a muted track is forced to 0.
                player.Volume      = isTrackMuted || clip == null || !clip.IsEnabled ? 0 : Math.Clamp(baseVol * fadeVol * tGain * mVol * MasterVolumeFactor, 0.0, 1.0);
                player.Balance     = totalPan;
                player.SpeedRatio  = clip.Speed;
                // Clip opacity (0–100) is scaled by both transition opacities, so a clip at 80
                // halfway through a fade-in at 0.5 shows at 0.4.
                player.Opacity     = (clip.Opacity / 100.0) * transOpacity * transOutOpacity;

                // Apply clip rotation + scale transforms to the MediaElement
                var videoScale     = GetTrackScaleTransform (trackId, false);
                var videoRotate    = GetTrackRotateTransform(trackId, false);
                var videoTranslate = GetTrackTranslateTransform(trackId, false);
                
                // Scale positional transforms from base 800-unit coordinates to the actual UI overlay width
                double posMultiplier = TransformOverlayCanvas != null && TransformOverlayCanvas.Width > 0
                                       ? TransformOverlayCanvas.Width / 800.0
                                       : 1.0;

                if (videoScale != null)
                {
                    double finalScale = (clip.Scale / 100.0) * transScale;
                    // Mirroring is a negative horizontal scale, so it combines with the clip scale
                    // and transition zoom without an extra transform.
                    videoScale.ScaleX = clip.IsMirrored ? -finalScale : finalScale;
                    videoScale.ScaleY = finalScale;
                }
                if (videoRotate != null)
                {
                    videoRotate.Angle = clip.Rotation + transRotation;
                }
                if (videoTranslate != null)
                {
                    videoTranslate.X = (clip.TextPositionX * posMultiplier) + transOffsetX;
                    videoTranslate.Y = (clip.TextPositionY * posMultiplier) + transOffsetY;
                }

                player.Visibility = Visibility.Visible;

                if (clip.IsFreezeFrame)
                {
                    // Static Freeze Frame: pin playback cursor to source timestamp, suspend decoding
                    player.ScrubbingEnabled = true;
                    // Seeks only when more than 10 ms away from the frozen time, so repeated calls
                    // on the same clip don't keep re-seeking the decoder.
                    if (Math.Abs(player.Position.TotalSeconds - clip.FreezeFrameTime) > 0.010)
                    {
                        player.Position = TimeSpan.FromSeconds(clip.FreezeFrameTime);
                    }
                    player.Pause();
                    _trackPlayingStates[trackId] = false;
                }
                else
                {
                    // Same mapping as the initial position above, recomputed each call so it
                    // follows the playhead and clip speed.
                    double targetPos = clip.SourceStartSeconds + (playheadSeconds - clip.StartSeconds) * clip.Speed;
                    _pendingTrackSeeks[trackId] = targetPos;

                    // Drive playhead: seek to the exact frame while scrubbing; during playback resync only on drift
                    if (!isPlaying)
                    {
                        double diff = Math.Abs(player.Position.TotalSeconds - targetPos);
                        // Seeks when off by more than 5 ms, on a mode switch, when the track has
                        // no recorded state, or when it was last playing, so leaving playback
                        // always lands on the exact frame.
                        if (diff > 0.005 || modeSwitched || !_trackPlayingStates.TryGetValue(trackId, out var isCurrentlyPlaying) || isCurrentlyPlaying)
                        {
                            player.ScrubbingEnabled = true;
                            bool shouldSeekNow = true;
                            if (_lastTrackSeekTime.TryGetValue(trackId, out var lastSeekTime))
                            {
                                // Throttle rapid seeks on the actual video track to half of frame budget (~25ms)
                                // to prevent video decoder overload and eliminate redundant frame-by-frame jitter
                                if ((DateTime.Now - lastSeekTime).TotalMilliseconds < 25 && diff < 0.5)
                                {
                                    shouldSeekNow = false;
                                }
                            }
                            if (shouldSeekNow)
                            {
                                player.Position = TimeSpan.FromSeconds(targetPos);
                                _lastTrackSeekTime[trackId] = DateTime.Now;
                            }
                        }
                        // A track still marked playing is paused after positioning so scrubbing
                        // shows a still frame.
                        if (_trackPlayingStates.TryGetValue(trackId, out var wasPlaying) && wasPlaying)
                        {
                            try { player.Pause(); } catch { }
                            _trackPlayingStates[trackId] = false;
                        }
                    }
                    else
                    {
                        // Synchronize playback in parallel tracks
                        if (Math.Abs(player.Position.TotalSeconds - targetPos) > 0.15 || modeSwitched || !_trackPlayingStates.TryGetValue(trackId, out var wasPlaying) || !wasPlaying)
                        {
                            player.Position = TimeSpan.FromSeconds(targetPos);
                        }
                        // Play is called only on the transition into the playing state, tracked in
                        // the dictionary, not on every frame.
                        if (!_trackPlayingStates.TryGetValue(trackId, out var isCurrentlyPlaying) || !isCurrentlyPlaying)
                        {
                            player.Play();
                            _trackPlayingStates[trackId] = true;
                        }
                    }
                }
            }
            else
            {
                // --- Image: render via static Image ---
                player.Visibility = Visibility.Collapsed;
                // A video that played on this track before the still appeared is paused so its
                // audio stops.
                if (player.CanPause) { try { player.Pause(); } catch { } }
                _trackPlayingStates[trackId] = false;
                string loadedPath;
                _trackLoadedPaths.TryGetValue(trackId, out loadedPath);
                // Images are decoded only when the path differs from the last one recorded for the
                // track.
                if (loadedPath != path)
                {
                    try
                    {
                        var bmi = new BitmapImage();
                        bmi.BeginInit();
                        bmi.UriSource   = new Uri(path);
                        // Only the width is set, so height scales with the source aspect ratio
                        // during decode.
                        bmi.DecodePixelWidth = 1920; // Cap memory footprint (media scaling will size it up properly anyway)
                        // OnLoad reads the whole file during EndInit so the file is not held open
                        // afterwards, and the frozen bitmap can be shared across threads.
                        bmi.CacheOption = BitmapCacheOption.OnLoad;
                        bmi.EndInit();
                        if (bmi.CanFreeze) bmi.Freeze();
                        image.Source = bmi;
                        _trackLoadedPaths[trackId] = path;
                    }
                    catch
                    {
                        image.Source = null;
                        // The failing path is still recorded, so a file that cannot be decoded is
                        // not retried on every call and the layer stays blank.
                        _trackLoadedPaths[trackId] = path;
                    }
                }

                // Same opacity formula as the video layer.
                image.Opacity = (clip.Opacity / 100.0) * transOpacity * transOutOpacity;

                // Apply clip scale/rotation transforms to the Image (scaling everything that displaces visually)
                var imgScale     = GetTrackScaleTransform (trackId, true);
                var imgRotate    = GetTrackRotateTransform(trackId, true);
                var imgTranslate = GetTrackTranslateTransform(trackId, true);
                
                double posMultiplierImg = TransformOverlayCanvas != null && TransformOverlayCanvas.Width > 0
                                          ? TransformOverlayCanvas.Width / 800.0
                                          : 1.0;

                if (imgScale != null)
                {
                    double finalScale = (clip.Scale / 100.0) * transScale;
                    imgScale.ScaleX = clip.IsMirrored ? -finalScale : finalScale;
                    imgScale.ScaleY = finalScale;
                }
                if (imgRotate != null)
                {
                    imgRotate.Angle = clip.Rotation + transRotation;
                }
                if (imgTranslate != null)
                {
                    imgTranslate.X = (clip.TextPositionX * posMultiplierImg) + transOffsetX;
                    imgTranslate.Y = (clip.TextPositionY * posMultiplierImg) + transOffsetY;
                }

                image.Visibility = Visibility.Visible;
            }

            // Runs after either branch so the empty overlay reflects the layer that was just
            // shown.
            UpdateEmptyOverlayVisibility();
        }

        public void SetSource(Uri uri)
        {
            // Same as LoadSource with autoPlay set, so the source starts playing right away.
            LoadSource(uri, true);
        }

        /// <summary>
        /// For local video files the source is switched to a hashed proxy file under the roaming
        /// application data folder when one exists, otherwise proxy creation starts and the player
        /// keeps the original until then.
        /// </summary>
        public void LoadSource(Uri uri, bool autoPlay = false)
        {
            if (uri != null && uri.IsFile)
            {
                string origPath = uri.LocalPath;
                string ext = System.IO.Path.GetExtension(origPath).ToLower();
                bool isVid = Helpers.SupportedVideoFormats.IsVideoFile(origPath);
                if(isVid){
                    try{
                        string fileHash = Helpers.FFmpegHelper.GetFilePathHash(origPath);
                        string appDataDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PX Recoder", "Proxies");
                        string proxyPath = System.IO.Path.Combine(appDataDir, fileHash + ".mp4");
                        if (System.IO.File.Exists(proxyPath)) {
                            uri = new Uri(proxyPath);
                        } else {
                            string originalPath = origPath;
                            Helpers.FFmpegHelper.GetOrCreateProxyAsync(origPath, proxyPath).ContinueWith(t => {
                                string built = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
                                if (!string.IsNullOrEmpty(built) && System.IO.File.Exists(built)) {
                                    Dispatcher.BeginInvoke(new Action(() => {
                                        try {
                                            // The swap is skipped if the user has since loaded
                                            // something else, comparing paths while ignoring case.
                                            if (PreviewPlayer.Source == null || !PreviewPlayer.Source.IsFile) return;
                                            if (!string.Equals(PreviewPlayer.Source.LocalPath, originalPath, StringComparison.OrdinalIgnoreCase)) return;
                                            
                                            // Position and play state are captured before the
                                            // source change and restored after, so the viewer
                                            // stays at the same time.
                                            TimeSpan currentPos = PreviewPlayer.Position;
                                            bool wasPlaying = _isPlaying;
                                            PreviewPlayer.Source = new Uri(built);
                                            PreviewPlayer.Position = currentPos;
                                            if (wasPlaying) PreviewPlayer.Play(); else PreviewPlayer.Pause();
                                        } catch { }
                                    }));
                                }
                            }, System.Threading.Tasks.TaskScheduler.Default);
                        }
                    } catch { }
                }
            }

            if (PreviewPlayer.Source != uri)
            {
                PreviewPlayer.Source = uri;
            }

            // A null uri only pauses; the play icon, indicator and timer are left as they were.
            if (uri != null)
            {
                if (autoPlay)
                {
                    PreviewPlayer.Play();
                    _isPlaying = true;
                    if (PlayPauseIcon != null) PlayPauseIcon.Text = "\uE769";
                    if (PlayingIndicator != null) PlayingIndicator.Visibility = Visibility.Visible;
                    // The position timer runs only while playing, so timecode and seek bar stop
                    // updating when paused.
                    _positionTimer?.Start();
                }
                else
                {
                    PreviewPlayer.Pause();
                    _isPlaying = false;
                    if (PlayPauseIcon != null) PlayPauseIcon.Text = "\uE768";
                    if (PlayingIndicator != null) PlayingIndicator.Visibility = Visibility.Collapsed;
                    _positionTimer?.Stop();
                }
            }
            else
            {
                PreviewPlayer.Pause();
            }

            UpdateEmptyOverlayVisibility();
        }

        /// <summary>
        /// Writes the given text as-is, without the frame formatting FormatTimecode applies.
        /// </summary>
        public void UpdateTimeText(string current)
        {
            CurrentTimecode.Text = current;
        }

        private void UpdateTimecode(TimeSpan current, TimeSpan total)
        {
            CurrentTimecode.Text = FormatTimecode(current);
            TotalTimecode.Text = FormatTimecode(total);
        }

        public void UpdateTimelineTimecode(double currentSeconds, double totalDurationSeconds)
        {
            // Skipped during a seek-bar drag so timeline updates don't fight the position the user
            // is dragging to.
            if (!_isSeeking)
            {
                CurrentTimecode.Text = FormatTimecode(TimeSpan.FromSeconds(Math.Max(0, currentSeconds)));
                TotalTimecode.Text = FormatTimecode(TimeSpan.FromSeconds(Math.Max(0, totalDurationSeconds)));

                // A zero or negative total puts the seek bar at the start, avoiding a division by
                // zero.
                if (totalDurationSeconds > 0)
                {
                    UpdateSeekBar(Math.Clamp(currentSeconds / totalDurationSeconds, 0, 1));
                }
                else
                {
                    UpdateSeekBar(0);
                }
            }
        }

        /// <summary>
        /// Produces HH:MM:SS:FF where the last field is a frame number from the millisecond part:
        /// at 30 fps, 500 ms gives frame 15.
        /// </summary>
        private string FormatTimecode(TimeSpan t)
        {
            double fps = (_timecodeFps >= 1.0) ? _timecodeFps : 30.0;
            // Truncation plus the cap below keep the frame field in range; at 30 fps, 999 ms gives
            // 29.97, truncated to 29, and the cap is 29.
            int ms = (int)(t.Milliseconds * fps / 1000.0);
            int maxFrames = (int)Math.Round(fps) - 1;
            if (maxFrames < 0) maxFrames = 0;
            if (ms > maxFrames) ms = maxFrames;
            // Hours come from TotalHours, so durations over a day show 24 and above instead of
            // wrapping.
            return $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}:{ms:D2}";
        }

        private void SeekOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The first click of a double-click already toggled playback, because it arrives
            // earlier with ClickCount 1.
            if (e.ClickCount == 2)
            {
                ToggleFullScreen();
                e.Handled = true;
                return;
            }

            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                PlayPause_Click(sender, e);
                e.Handled = true;
            }
        }

        private void SeekOverlay_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Empty handler to satisfy XAML event bindings
        }

        private void SeekOverlay_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Empty handler to satisfy XAML event bindings
        }



        private void DedicatedSeekBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A zero-width track would make the ratio below undefined, so the press is ignored
            // until layout has sized it.
            if (ModernSeekTrack == null || ModernSeekTrack.ActualWidth <= 0) return;
            var parentView = FindParent<VideoEditorView>(this);
            bool hasTracks = parentView?.TimelineTool?.InnerTimelineControl != null &&
                             parentView.GetTimelineMaxDuration() > 0;
            // Seeking needs either a timeline with duration or a single source with a known
            // duration; with neither the press is ignored.
            if (!hasTracks && (PreviewPlayer.Source == null || !PreviewPlayer.NaturalDuration.HasTimeSpan)) return;

            // Remembers whether playback was running so the release handler can resume it after
            // the drag.
            _wasPlayingBeforeSeek = _isPlaying;
            if (_isPlaying) PausePlayback();

            _isSeeking = true;
            try { PreviewPlayer.ScrubbingEnabled = true; } catch {}
            // Capturing the mouse keeps move and up events coming here even when the pointer
            // leaves the bar mid-drag.
            DedicatedSeekBarArea.CaptureMouse();
            
            var p = e.GetPosition(ModernSeekTrack);
            SeekToDedicatedBarPosition(p);
            e.Handled = true;
        }

        private void DedicatedSeekBar_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (ModernSeekTrack == null || ModernSeekTrack.ActualWidth <= 0) return;
            var p = e.GetPosition(ModernSeekTrack);
            
            // The hover timecode follows the pointer whether or not a drag is in progress.
            UpdateSeekHover(p);
            
            if (_isSeeking)
            {
                SeekToDedicatedBarPosition(p);
                e.Handled = true;
            }
        }

        private void DedicatedSeekBar_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isSeeking)
            {
                // Clearing the flag lets UpdateTimelineTimecode write the timecode again.
                _isSeeking = false;
                DedicatedSeekBarArea.ReleaseMouseCapture();
                try { PreviewPlayer.ScrubbingEnabled = true; } catch {}
                // Playback resumes only if it was running when the drag began.
                if (_wasPlayingBeforeSeek) PlayPlayback();
                e.Handled = true;
            }
        }

        private void DedicatedSeekBar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The bar is drawn 7 tall while hovered and 5 otherwise.
            if (ModernSeekTrack != null) ModernSeekTrack.Height = 7;
            if (ModernSeekFill != null) ModernSeekFill.Height = 7;
            if (SeekHoverPopup != null) SeekHoverPopup.Visibility = Visibility.Visible;
        }

        private void DedicatedSeekBar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (ModernSeekTrack != null) ModernSeekTrack.Height = 5;
            if (ModernSeekFill != null) ModernSeekFill.Height = 5;
            // The popup stays visible while a drag is active even if the pointer leaves the bar.
            if (SeekHoverPopup != null && !_isSeeking) SeekHoverPopup.Visibility = Visibility.Collapsed;
        }

        private void UpdateSeekHover(Point pos)
        {
            if (SeekHoverPopup == null || SeekHoverTimecode == null || ModernSeekTrack == null || ModernSeekTrack.ActualWidth <= 0) return;
            // The pointer's fraction of the bar width, clamped to 0–1 so positions outside the bar
            // map to its ends.
            double seekPercent = Math.Clamp(pos.X / ModernSeekTrack.ActualWidth, 0, 1);

            // Use composite timeline duration when tracks are active
            double totalSecs;
            var parentView = FindParent<VideoEditorView>(this);
            // The timeline duration takes priority over a single source, matching the branch order
            // in SeekToDedicatedBarPosition.
            if (parentView?.TimelineTool?.InnerTimelineControl != null && parentView.GetTimelineMaxDuration() > 0)
                totalSecs = parentView.GetTimelineMaxDuration();
            else if (PreviewPlayer.Source != null && PreviewPlayer.NaturalDuration.HasTimeSpan)
                totalSecs = PreviewPlayer.NaturalDuration.TimeSpan.TotalSeconds;
            else
                totalSecs = 0;

            double timeSecs = seekPercent * totalSecs;
            SeekHoverTimecode.Text = FormatTimecode(TimeSpan.FromSeconds(timeSecs));
            // Centers the popup on the pointer by shifting 35 px left and keeps it inside the bar:
            // on a 500-wide bar, x 10 gives 0 and x 490 gives 430.
            Canvas.SetLeft(SeekHoverPopup, Math.Max(0, Math.Min(pos.X - 35, ModernSeekTrack.ActualWidth - 70)));
        }

        private void SeekToDedicatedBarPosition(Point position)
        {
            if (ModernSeekTrack == null || ModernSeekTrack.ActualWidth <= 0) return;
            double ratio = Math.Clamp(position.X / ModernSeekTrack.ActualWidth, 0, 1);
            // The bar fill moves immediately, before any player or timeline responds.
            UpdateSeekBar(ratio);

            // Timeline-driven seek: when a composite timeline is active, scrub across all tracks
            var parentWindow = FindParent<VideoEditorView>(this);
            var innerTimeline = parentWindow?.TimelineTool?.InnerTimelineControl;
            // With a timeline active, seeking goes through the timeline playhead, which is
            // expected to drive the per-track layers through UpdateTrackClip.
            if (innerTimeline != null && parentWindow.GetTimelineMaxDuration() > 0)
            {
                double maxMs = parentWindow.GetTimelineMaxDuration();
                double newSec = ratio * maxMs;
                innerTimeline.SetPlayheadSeconds(newSec);
                CurrentTimecode.Text = FormatTimecode(TimeSpan.FromSeconds(newSec));
                TotalTimecode.Text = FormatTimecode(TimeSpan.FromSeconds(maxMs));
            }
            else
            {
                // Without a timeline, the seek needs the single player's duration; unknown
                // durations leave the position unchanged after the fill moved.
                if (PreviewPlayer.Source == null || !PreviewPlayer.NaturalDuration.HasTimeSpan) return;
                double totalSecs = PreviewPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                TimeSpan newPos = TimeSpan.FromSeconds(ratio * totalSecs);
                PreviewPlayer.Position = newPos;
                // Track players are moved to the same absolute time as the main player, and
                // PositionChanged reports the new position to listeners.
                SeekAllTrackPlayers(newPos);
                CurrentTimecode.Text = FormatTimecode(newPos);
                PositionChanged?.Invoke(this, newPos);
            }
        }

        private void SeekToMousePosition(Point position)
        {
            // Kept as a pass-through so both seek paths share one implementation.
            SeekToDedicatedBarPosition(position);
        }

        /// <summary>Gets the MediaElement player control.</summary>
        public MediaElement Player => PreviewPlayer;

        /// <summary>Gets whether playback is active.</summary>
        public bool IsPlaying => _isPlaying;

        /// <summary>Gets whether looping is enabled.</summary>
        public bool IsLooping => _isLooping;
        /// <summary>
        /// Muting yields 0 without changing the stored master volume, so unmuting restores the
        /// previous level.
        /// </summary>
        public double MasterVolumeFactor => _isMuted ? 0.0 : _masterVolume;
    }
}
