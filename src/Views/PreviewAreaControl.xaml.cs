/*
 * Maps track ids to the preview's video players, still images and their scale, rotate and
 * translate transforms. The ids V1, V2 and P1 resolve to named elements; any other non-empty id
 * gets a MediaElement or Image built on first request, given its own transforms, inserted into
 * PlayerViewportGrid and cached in the dynamic dictionaries. The transform getters build the
 * element first when needed, so those dictionaries are filled. Seeking, clearing and proxy
 * swapping loop over GetAllTrackIds, and the proxy swap reads the per-track path and play-state
 * dictionaries to restore each player afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using PeltaTix.Services;

namespace PeltaTix.Views;

public partial class PreviewAreaControl : UserControl
{
    private bool _isPlaying = false;
    private bool _isMuted = false;
    private bool _isLooping = false;
    private bool _showSafeMargins = false;
    private System.Windows.Threading.DispatcherTimer _positionTimer = null!;

    private string? _loadedPicturePath = null;
    private string? _loadedTextName = null;

    private bool _isSeeking = false;
    private bool _wasPlayingBeforeSeek = false;
    private double _pendingTransitionBlur = 0;

    // Interactive Transform fields
    private TimelineClip? _selectedClipForTransform = null;
    private Grid? _transformOverlayGrid;
    private bool _isDraggingCanvasPosition = false;
    private bool _isScalingCanvasClip = false;
    /// <summary>
    /// Mouse position and clip position, scale and distance recorded when a canvas drag or scale
    /// starts.
    /// </summary>
    private Point _canvasDragStartMousePos;
    private double _canvasDragStartPosX;
    private double _canvasDragStartPosY;
    private double _canvasDragStartScale;
    private double _canvasDragStartDist;

    // Animated Edit Demo Preview State
    private string? _demoEffectName = null;
    private string? _demoTransitionName = null;
    private string? _demoFilterName = null;
    private AnimatedTextTemplate? _demoTemplate = null;
    private bool _isDemoActive = false;
    private System.Windows.Threading.DispatcherTimer? _demoTransitionTimer;
    private DateTime _demoStartTime;
    private System.Windows.Threading.DispatcherTimer? _liveAnimTimer;
    private DateTime _liveAnimStartTime;

    public event EventHandler<TimeSpan>? PositionChanged;
    public event EventHandler<bool>? PlaybackStateChanged;

    // ==========================================
    // MULTI-TRACK PLAYER DICTIONARIES & LOCATORS
    // ==========================================
    private readonly Dictionary<string, string?> _trackLoadedPaths = new()
    {
        { "V1", null },
        { "V2", null },
        { "P1", null }
    };

    /// <summary>
    /// Per-track play state, read by HotSwapProxyAcrossTracks to resume or pause after a source
    /// change; a missing key counts as not playing. The loaded-path dictionary above it holds the
    /// path each track last loaded, and a proxy swap matches on it.
    /// </summary>
    private readonly Dictionary<string, bool> _trackPlayingStates = new()
    {
        { "V1", false },
        { "V2", false },
        { "P1", false }
    };

    /// <summary>
    /// Holds only players created at run time for ids other than V1, V2 and P1, keyed by track id;
    /// the named players are never stored here.
    /// </summary>
    private readonly Dictionary<string, MediaElement> _dynamicPlayers = new();
    private readonly Dictionary<string, Image> _dynamicImages = new();
    private readonly Dictionary<string, ScaleTransform> _dynamicScales = new();
    private readonly Dictionary<string, RotateTransform> _dynamicRotations = new();
    private readonly Dictionary<string, TranslateTransform> _dynamicTranslates = new();
    /// <summary>
    /// Image transforms are kept apart from player transforms, so the same track id can hold two
    /// independent transform sets.
    /// </summary>
    private readonly Dictionary<string, ScaleTransform> _dynamicImgScales = new();
    private readonly Dictionary<string, RotateTransform> _dynamicImgRotations = new();
    private readonly Dictionary<string, TranslateTransform> _dynamicImgTranslates = new();

    /// <summary>
    /// The HashSet drops duplicates, so an id holding both a dynamic player and a dynamic image is
    /// returned once, and V1, V2 and P1 are always listed even with nothing loaded.
    /// </summary>
    public IEnumerable<string> GetAllTrackIds()
    {
        var ids = new HashSet<string> { "V1", "V2", "P1" };
        foreach (var key in _dynamicPlayers.Keys) ids.Add(key);
        foreach (var key in _dynamicImages.Keys) ids.Add(key);
        return ids;
    }

    /// <summary>
    /// Returns null for a null or empty id, or when PlayerViewportGrid is null; any other unknown
    /// id, such as "A2", builds and caches a new player, so a lookup can change the visual tree.
    /// </summary>
    public MediaElement? GetTrackPlayer(string trackId)
    {
        if (string.IsNullOrEmpty(trackId)) return null;
        if (trackId == "V1") return Player_V1;
        if (trackId == "V2") return Player_V2;
        if (trackId == "P1") return Player_P1;

        if (_dynamicPlayers.TryGetValue(trackId, out var existing)) return existing;

        if (PlayerViewportGrid != null)
        {
            // Manual loaded behavior leaves playback to Play and Pause calls. Scrubbing shows
            // frames while seeking, and the player starts collapsed until something makes it
            // visible.
            var mediaEl = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Close,
                ScrubbingEnabled = true,
                Stretch = System.Windows.Media.Stretch.Uniform,
                RenderTransformOrigin = new Point(0.5, 0.5),
                Visibility = Visibility.Collapsed
            };

            // Dynamic players raise open, end and failure through the control's own handlers.
            mediaEl.MediaOpened += Player_MediaOpened;
            mediaEl.MediaEnded += Player_MediaEnded;
            mediaEl.MediaFailed += Player_MediaFailed;

            var scale = new ScaleTransform(1.0, 1.0);
            var rotate = new RotateTransform(0.0);
            var translate = new TranslateTransform(0.0, 0.0);

            // A TransformGroup applies its children in order, so scaling and rotation happen first
            // around the centre set by RenderTransformOrigin, and the offset comes last. An offset
            // of 50 therefore moves 50 units on screen whatever the scale or angle.
            var tg = new TransformGroup();
            tg.Children.Add(scale);
            tg.Children.Add(rotate);
            tg.Children.Add(translate);

            mediaEl.RenderTransform = tg;

            _dynamicPlayers[trackId] = mediaEl;
            _dynamicScales[trackId] = scale;
            _dynamicRotations[trackId] = rotate;
            _dynamicTranslates[trackId] = translate;

            // Inserting at the overlay's index places the element just before TextOverlay in
            // Children, so it draws beneath the text. Without the overlay it is appended and draws
            // above the earlier children.
            var index = TextOverlay != null ? PlayerViewportGrid.Children.IndexOf(TextOverlay) : -1;
            if (index >= 0)
            {
                PlayerViewportGrid.Children.Insert(index, mediaEl);
            }
            else
            {
                PlayerViewportGrid.Children.Add(mediaEl);
            }

            return mediaEl;
        }

        return null;
    }

    /// <summary>
    /// Image counterpart of GetTrackPlayer with the same lookup and creation order. It is not
    /// hit-testable, so mouse input passes through to elements beneath it.
    /// </summary>
    private Image? GetTrackImage(string trackId)
    {
        if (string.IsNullOrEmpty(trackId)) return null;
        if (trackId == "V1") return Image_V1;
        if (trackId == "V2") return Image_V2;
        if (trackId == "P1") return Image_P1;

        if (_dynamicImages.TryGetValue(trackId, out var existing)) return existing;

        if (PlayerViewportGrid != null)
        {
            var img = new Image
            {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                Stretch = System.Windows.Media.Stretch.Uniform,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            var scale = new ScaleTransform(1.0, 1.0);
            var rotate = new RotateTransform(0.0);
            var translate = new TranslateTransform(0.0, 0.0);

            var tg = new TransformGroup();
            tg.Children.Add(scale);
            tg.Children.Add(rotate);
            tg.Children.Add(translate);

            img.RenderTransform = tg;

            _dynamicImages[trackId] = img;
            _dynamicImgScales[trackId] = scale;
            _dynamicImgRotations[trackId] = rotate;
            _dynamicImgTranslates[trackId] = translate;

            var index = TextOverlay != null ? PlayerViewportGrid.Children.IndexOf(TextOverlay) : -1;
            if (index >= 0)
            {
                PlayerViewportGrid.Children.Insert(index, img);
            }
            else
            {
                PlayerViewportGrid.Children.Add(img);
            }

            return img;
        }

        return null;
    }

    /// <summary>
    /// Named transforms are returned for V1, V2 and P1. For other ids the matching element is
    /// created first, then the dictionary is read again, and null is returned if creation did not
    /// happen.
    /// </summary>
    private ScaleTransform? GetTrackScaleTransform(string trackId, bool isImage)
    {
        if (isImage)
        {
            if (trackId == "V1") return ImageScale_V1;
            if (trackId == "V2") return ImageScale_V2;
            if (trackId == "P1") return ImageScale_P1;
            if (_dynamicImgScales.TryGetValue(trackId, out var existing)) return existing;
            GetTrackImage(trackId);
            return _dynamicImgScales.TryGetValue(trackId, out var created) ? created : null;
        }
        else
        {
            if (trackId == "V1") return Scale_V1;
            if (trackId == "V2") return Scale_V2;
            if (trackId == "P1") return Scale_P1;
            if (_dynamicScales.TryGetValue(trackId, out var existing)) return existing;
            GetTrackPlayer(trackId);
            return _dynamicScales.TryGetValue(trackId, out var created) ? created : null;
        }
    }

    private TranslateTransform? GetTrackTranslateTransform(string trackId, bool isImage)
    {
        if (isImage)
        {
            if (trackId == "V1") return ImageTranslate_V1;
            if (trackId == "V2") return ImageTranslate_V2;
            if (trackId == "P1") return ImageTranslate_P1;
            if (_dynamicImgTranslates.TryGetValue(trackId, out var existing)) return existing;
            GetTrackImage(trackId);
            // When no image could be created, PictureTranslate is returned rather than null,
            // unlike the scale and rotate getters.
            return _dynamicImgTranslates.TryGetValue(trackId, out var created) ? created : PictureTranslate;
        }
        else
        {
            if (trackId == "V1") return Translate_V1;
            if (trackId == "V2") return Translate_V2;
            if (trackId == "P1") return Translate_P1;
            if (_dynamicTranslates.TryGetValue(trackId, out var existing)) return existing;
            GetTrackPlayer(trackId);
            return _dynamicTranslates.TryGetValue(trackId, out var created) ? created : PlayerTranslate;
        }
    }

    private RotateTransform? GetTrackRotateTransform(string trackId, bool isImage)
    {
        if (isImage)
        {
            if (trackId == "V1") return ImageRotation_V1;
            if (trackId == "V2") return ImageRotation_V2;
            if (trackId == "P1") return ImageRotation_P1;
            if (_dynamicImgRotations.TryGetValue(trackId, out var existing)) return existing;
            GetTrackImage(trackId);
            return _dynamicImgRotations.TryGetValue(trackId, out var created) ? created : null;
        }
        else
        {
            if (trackId == "V1") return Rotation_V1;
            if (trackId == "V2") return Rotation_V2;
            if (trackId == "P1") return Rotation_P1;
            if (_dynamicRotations.TryGetValue(trackId, out var existing)) return existing;
            GetTrackPlayer(trackId);
            return _dynamicRotations.TryGetValue(trackId, out var created) ? created : null;
        }
    }

    /// <summary>
    /// Players with no Source are skipped. GetAllTrackIds also yields image-only ids, and
    /// GetTrackPlayer creates a collapsed player for each of them.
    /// </summary>
    public void SeekAllTrackPlayers(TimeSpan position)
    {
        foreach (var id in GetAllTrackIds())
        {
            var el = GetTrackPlayer(id);
            if (el != null && el.Source != null)
            {
                el.Position = position;
            }
        }
    }

    /// <summary>
    /// Passes a null clip, zero and false flags to UpdateTrackClip for every known id, including
    /// the always-listed V1, V2 and P1.
    /// </summary>
    public void ClearAllTrackClips()
    {
        foreach (var id in GetAllTrackIds())
        {
            UpdateTrackClip(id, null, 0, false, false, false);
        }
    }

    /// <summary>
    /// Values are clamped to the ranges a MediaElement accepts: volume 1.4 becomes 1.0 and balance
    /// -2 becomes -1.0. Unknown ids get a player created first.
    /// </summary>
    public void UpdateTrackAudioLevel(string trackId, double volume, double balance)
    {
        var el = GetTrackPlayer(trackId);
        if (el != null)
        {
            el.Volume = Math.Clamp(volume, 0.0, 1.0);
            el.Balance = Math.Clamp(balance, -1.0, 1.0);
        }
    }

    /// <summary>
    /// Moves every track still showing the original file onto its proxy while keeping the playhead
    /// and play state, then does the same for PreviewPlayer.
    /// </summary>
    private void HotSwapProxyAcrossTracks(string originalFilePath, string proxyFilePath)
    {
        if (string.IsNullOrEmpty(originalFilePath) || string.IsNullOrEmpty(proxyFilePath)) return;

        foreach (var trackId in GetAllTrackIds())
        {
            // Paths are compared without regard to case, so C:\Clip.MP4 matches c:\clip.mp4.
            // Tracks with no entry in the loaded-path dictionary are skipped.
            if (_trackLoadedPaths.TryGetValue(trackId, out var loadedPath) &&
                string.Equals(loadedPath, originalFilePath, StringComparison.OrdinalIgnoreCase))
            {
                var el = GetTrackPlayer(trackId);
                if (el != null)
                {
                    // Position and play state are read before Source is replaced, because
                    // assigning a new Source reloads the player.
                    var pos = el.Position;
                    bool isPlaying = _trackPlayingStates.TryGetValue(trackId, out var playing) && playing;

                    el.ScrubbingEnabled = true;
                    el.Source = new Uri(proxyFilePath);
                    // The recorded path now names the proxy, so a later swap for the same original
                    // no longer matches this track.
                    _trackLoadedPaths[trackId] = proxyFilePath;

                    el.Position = pos;
                    if (isPlaying) el.Play(); else el.Pause();
                }
            }
        }

        // PreviewPlayer is checked separately and follows _isPlaying instead of the per-track
        // states. The IsFile test keeps LocalPath meaningful before the comparison.
        if (PreviewPlayer != null && PreviewPlayer.Source != null)
        {
            if (PreviewPlayer.Source.IsFile && string.Equals(PreviewPlayer.Source.LocalPath, originalFilePath, StringComparison.OrdinalIgnoreCase))
            {
                var pos = PreviewPlayer.Position;
                bool isPlaying = _isPlaying;

                PreviewPlayer.Source = new Uri(proxyFilePath);
                PreviewPlayer.Position = pos;

                if (isPlaying) PreviewPlayer.Play();
                else PreviewPlayer.Pause();
            }
        }
    }
}
