/*
 * Code-behind for a WPF timeline control. It keeps the clip list, the single and multi selection,
 * and the selected keyframe and transition. It also holds the per-track and master audio mixer
 * state, zoom and playhead values, and caches for thumbnails and waveforms. Mixer setters store a
 * value, raise TrackAudioChanged and then RaiseTimelineChanged; solo and mute also call
 * RedrawClips. CreateAudioSnapshot copies that mixer state into a TimelineAudioSnapshot. The
 * constructor wires up gestures, menus, load and unload handlers, and a theme listener. OnUnloaded
 * removes the ruler and marker visual hosts, drops the decoded image caches and stops any
 * voiceover recording in progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using FrameworkControls = System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfPanel = System.Windows.Controls.Panel;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        public event EventHandler<double>? PlayheadMoved;
        public event EventHandler? TimelineChanged;
        public event EventHandler<TimelineClip?>? SelectedClipChanged;

        /// <summary>
        /// The primary selected clip. It is kept in step with _selectedClips only through the
        /// SelectedClip setter.
        /// </summary>
        private TimelineClip? _selectedClip;
        /// <summary>
        /// The SelectedClip setter assigns this and _selectedTransitionType together, with the type
        /// set to "In" or "Out", or clears both through DeselectTransition.
        /// </summary>
        private TimelineClip? _selectedTransitionClip;
        private string? _selectedTransitionType;
        private TimelineClip? _lastAnimatedClip;
        private string? _lastAnimatedType;
        private bool _isUpdatingCboTransType;

        /// <summary>
        /// Set together with _selectedKeyframeClip. DeleteSelectedKeyframe acts only when both are
        /// non-null.
        /// </summary>
        private ClipKeyframe? _selectedKeyframe;
        private TimelineClip? _selectedKeyframeClip;

        /// <summary>
        /// Removes the selected keyframe from its owning clip's Keyframes. It then refreshes the
        /// keyframed values and keyframe buttons of the enclosing VideoEditorView's properties
        /// panel, flushes that editor's undo state, clears the keyframe selection, redraws and
        /// raises the timeline-changed notification. It returns true whenever both selection fields
        /// were set, and false with no side effects otherwise.
        /// </summary>
        public bool DeleteSelectedKeyframe()
        {
            if (_selectedKeyframe != null && _selectedKeyframeClip != null)
            {
                // The result of Remove is not checked, so the method still reports true if the
                // keyframe was no longer in the list.
                _selectedKeyframeClip.Keyframes.Remove(_selectedKeyframe);

                // Refresh properties panel immediately
                var videoEditor = FindParent<VideoEditorView>(this);
                // With no VideoEditorView ancestor, the panel refresh and undo flush are skipped,
                // but the deletion and redraw still happen.
                if (videoEditor?.PropertiesPanel != null)
                {
                    videoEditor.PropertiesPanel.RefreshKeyframedControlValues();
                    videoEditor.PropertiesPanel.RefreshAllKeyframeButtons();
                }
                videoEditor?.FlushUndoState();

                // Clearing both fields means a second call returns false and does not remove
                // anything again.
                _selectedKeyframe = null;
                _selectedKeyframeClip = null;
                RedrawClips();
                RaiseTimelineChanged();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Despite the name, this recomputes the cache right away rather than only marking it
        /// stale. It takes the largest StartSeconds + DurationSeconds over enabled clips and
        /// ignores disabled ones. For example, a clip at 2 s lasting 3 s and one at 4 s lasting 5 s
        /// give 9. With no enabled clips the cached value is 0.
        /// </summary>
        public void InvalidateMaxContentDuration()
        {
            double maxEnd = 0;
            for (int i = 0; i < _clips.Count; i++)
            {
                var clip = _clips[i];
                if (clip.IsEnabled)
                {
                    double end = clip.StartSeconds + clip.DurationSeconds;
                    if (end > maxEnd)
                        maxEnd = end;
                }
            }
            _cachedMaxContentEndSeconds = maxEnd;
        }

        /// <summary>
        /// A negative cache means it has never been computed, so it is filled lazily. After that
        /// the stored value, including 0 for an empty timeline, is returned until
        /// InvalidateMaxContentDuration runs again.
        /// </summary>
        public double GetMaxContentEndSeconds()
        {
            if (_cachedMaxContentEndSeconds < 0)
                InvalidateMaxContentDuration();
            return _cachedMaxContentEndSeconds;
        }

        // ── Voiceover Recording State ──
        private WaveInEvent? _voiceoverWaveIn;
        private WaveFileWriter? _voiceoverWriter;
        private string? _voiceoverFilePath;
        private bool _isRecordingVoiceover;
        private double _voiceoverStartSeconds;
        /// <summary>
        /// The clip for a recording in progress. OnUnloaded removes it from _clips if the control
        /// unloads while still recording.
        /// </summary>
        private TimelineClip? _recordingVoiceoverClip;
        private DateTime _voiceoverStartTime;
        private int _voiceoverCallbackCount;
        private readonly List<AudioPeak> _voiceoverPeaks = new();

        // ── Selection state ──
        private readonly List<TimelineClip> _clips = new();
        /// <summary>
        /// The SelectedClip setter replaces this list with the single new clip only if that clip is
        /// not already in it, so picking a member of a multi-selection keeps the whole group.
        /// </summary>
        private readonly List<TimelineClip> _selectedClips = new();
        private bool _isSelecting;
        private Point _selectionStartPoint;

        // ── Clip dragging ──
        private bool _isDraggingClip;
        private bool _isExtractingAudio = false;
        private bool _isPlayingTimeline;
        private Point _dragStartMousePos;
        private double _dragStartClipSeconds;
        /// <summary>
        /// Per-clip start times taken when a drag begins, so several selected clips can move by the
        /// same offset.
        /// </summary>
        private readonly Dictionary<TimelineClip, double> _dragStartClipsSeconds = new();
        private double _lastScrollRedrawOffset;
        private DispatcherTimer? _scrollDebounceTimer;
        private string _dragStartTrack = "";
        /// <summary>
        /// Per-clip starting tracks, the multi-clip counterpart of _dragStartTrack.
        /// </summary>
        private readonly Dictionary<TimelineClip, string> _dragStartClipTracks = new();
        private ClipDragMode _clipDragMode;
        private double _dragStartClipDuration;
        private double _dragStartClipSourceStart;
        private double _dragStartScrollOffset;
        private DispatcherTimer? _autoScrollTimer;
        private double _autoScrollSpeed;

        // ── Zoom ──
        private double _zoomLevel = 1.0;          // 1.0 = fit-all
        private double _pixelsPerSecond = 100.0;
        private const double MaxZoomLevel = 8.0;
        private const double AbsoluteMinZoomLevel = 0.001;
        private const double TimelineFitPaddingPixels = 24.0;
        private string _activeTool = "Select";

        /// <summary>
        /// The setter stores the value and always calls UpdateToolUI, even when the tool name has
        /// not changed.
        /// </summary>
        public string ActiveTool
        {
            get => _activeTool;
            set
            {
                _activeTool = value;
                UpdateToolUI();
            }
        }

        /// <summary>
        /// -1 marks the cache as not yet computed. GetMaxContentEndSeconds tests for any negative
        /// value.
        /// </summary>
        private double _cachedMaxContentEndSeconds = -1;

        public bool IsSnappingEnabled { get; set; } = true;
        private bool _isUpdatingZoomSlider;

        // ── Playhead ──
        private double _playheadSeconds = 0;
        public double PlayheadSeconds => _playheadSeconds;
        private bool _isDraggingPlayhead;
        private readonly List<double> _markers = new();
        /// <summary>
        /// Comments are keyed by the exact double marker time, so a lookup only hits when the same
        /// double value is used.
        /// </summary>
        private readonly Dictionary<double, string> _markerComments = new();

        // ── Tracks ──
        private int _clipCount;
        private readonly Dictionary<string, Canvas> _trackCanvases = new();
        private readonly Dictionary<string, RowDefinition> _headerRows = new();
        private readonly Dictionary<string, RowDefinition> _canvasRows = new();
        private readonly Dictionary<string, FrameworkElement> _headerBorders = new();

        // ── Video thumbnails ──
        private const int VideoThumbFrameWidth = 120;
        private readonly Dictionary<string, List<string>> _videoThumbCache = new();
        private readonly Dictionary<string, string> _waveformCache = new();
        /// <summary>
        /// Thumbnail files go in a fixed subfolder of the user's temp directory.
        /// </summary>
        private string _thumbCacheDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PeltaTix_Thumbs");

        // ── Decoded image cache (perf: avoids re-decoding full images in GDI re-renders) ──
        private readonly Dictionary<string, List<ImageSource>> _videoThumbImageCache = new();
        /// <summary>
        /// These decoded-image caches are cleared in OnUnloaded. The path-based caches
        /// _videoThumbCache and _waveformCache are not.
        /// </summary>
        private readonly Dictionary<string, ImageSource> _waveformImageCache = new();
        private readonly Dictionary<string, ImageSource> _imageClipCache = new();
        /// <summary>
        /// Keyed by string with the pending Task&lt;string&gt; as the value.
        /// </summary>
        private readonly Dictionary<string, Task<string>> _generatingStrips = new();

        // ── Track pan ──
        private bool _isPanning;
        private double _panStartMouseX;
        private double _panStartScrollOffset;
        private bool _isMiddleButtonPanning;
        private Point _middlePanStartPoint;
        private double _middlePanStartOffset;

        // ── Clipboard ──
        private TimelineClip? _clipboardClip;
        private readonly List<TimelineClip> _clipboardClips = new();

        // ── Multi-timeline state ──
        private readonly List<TimelineState> _timelines = new();
        private TimelineState? _activeTimeline;
        private double _lastRulerZoom = -1;
        private double _lastRulerWidth = -1;

        // ── Ruler and marker visuals ──
        private DrawingVisual? _rulerDrawingVisual;
        private VisualHost? _rulerVisualHost;
        private DrawingVisual? _markersDrawingVisual;
        private VisualHost? _markersVisualHost;
        private bool _rulerVisualDirty = true;
        private bool _markersVisualDirty = true;

        /// <summary>
        /// Static, so every instance of the control shares one list.
        /// </summary>
        private static List<string>? _allTransitions;
        private bool _isHdQualityEnabled = true;

        // ── Audio Mixer State ──
        private readonly Dictionary<string, bool> _lockedTracks = new();
        /// <summary>
        /// In all of these track-flag dictionaries, a missing key reads as false through the Is…
        /// accessors.
        /// </summary>
        private readonly Dictionary<string, bool> _hiddenTracks = new();
        private readonly Dictionary<string, bool> _mutedTracks = new();
        private readonly Dictionary<string, bool> _soloTracks = new();
        /// <summary>
        /// Default track names. GetAllAudioTracks reads _audioTracks, but V1 and V2 are hard-coded
        /// there rather than taken from _videoTracks.
        /// </summary>
        private readonly List<string> _textTracks = new() { "T1" };
        private readonly List<string> _pictureTracks = new() { "P1" };
        private readonly List<string> _videoTracks = new() { "V1", "V2" };
        private readonly List<string> _audioTracks = new() { "A1", "A2" };
        public event Action? TrackAudioChanged;

        /// <summary>
        /// Each access builds a new set from the entries flagged true, so changing the returned set
        /// does not change the control's state.
        /// </summary>
        public HashSet<string> SoloTracks => new(_soloTracks.Where(kv => kv.Value).Select(kv => kv.Key));
        public HashSet<string> MutedTracks => new(_mutedTracks.Where(kv => kv.Value).Select(kv => kv.Key));

        /// <summary>Returns true if any track has Solo enabled.</summary>
        public bool HasAnySoloTrack() => _soloTracks.Values.Any(v => v);
        public bool IsTrackSolo(string trackName) => _soloTracks.TryGetValue(trackName, out var v) && v;

        /// <summary>
        /// Null or empty names are ignored. There is no equality check, so the events and redraw
        /// fire even when the flag is unchanged.
        /// </summary>
        public void SetTrackSolo(string trackName, bool isSolo)
        {
            if (string.IsNullOrEmpty(trackName)) return;
            _soloTracks[trackName] = isSolo;
            TrackAudioChanged?.Invoke();
            RaiseTimelineChanged();
            RedrawClips();
        }
        /// <summary>
        /// Volumes are in dB. GetTrackVolume returns 0.0 for unknown or empty track names.
        /// </summary>
        private readonly Dictionary<string, double> _trackVolumes = new();
        private readonly Dictionary<string, double> _trackBalances = new();
        private double _masterVolumeDb = 0.0;
        /// <summary>
        /// Like the balance and mute setters below, this raises both notifications on every
        /// assignment without comparing against the old value.
        /// </summary>
        public double MasterVolumeDb
        {
            get => _masterVolumeDb;
            set
            {
                _masterVolumeDb = value;
                TrackAudioChanged?.Invoke();
                RaiseTimelineChanged();
            }
        }

        private double _masterBalance = 0.0;
        public double MasterBalance
        {
            get => _masterBalance;
            set
            {
                _masterBalance = value;
                TrackAudioChanged?.Invoke();
                RaiseTimelineChanged();
            }
        }

        private bool _masterMuted = false;
        public bool MasterMuted
        {
            get => _masterMuted;
            set
            {
                _masterMuted = value;
                TrackAudioChanged?.Invoke();
                RaiseTimelineChanged();
            }
        }

        /// <summary>
        /// Returns V1 and V2 first, then each name in _audioTracks not already present. With the
        /// defaults this gives V1, V2, A1, A2. A duplicate V1 entry in _audioTracks would be
        /// skipped.
        /// </summary>
        public List<string> GetAllAudioTracks()
        {
            var result = new List<string> { "V1", "V2" };
            foreach (var a in _audioTracks)
            {
                if (!result.Contains(a))
                    result.Add(a);
            }
            return result;
        }
        public bool IsTrackLocked(string trackName) => _lockedTracks.TryGetValue(trackName, out var v) && v;
        public bool IsTrackHidden(string trackName) => _hiddenTracks.TryGetValue(trackName, out var v) && v;
        public bool IsTrackMuted(string trackName) => _mutedTracks.TryGetValue(trackName, out var v) && v;
        public double GetTrackVolume(string trackName)
        {
            if (string.IsNullOrEmpty(trackName)) return 0.0;
            return _trackVolumes.TryGetValue(trackName, out var v) ? v : 0.0;
        }
        public double GetTrackBalance(string trackName)
        {
            if (string.IsNullOrEmpty(trackName)) return 0.0;
            return _trackBalances.TryGetValue(trackName, out var v) ? v : 0.0;
        }
        public void SetTrackVolume(string trackName, double volumeDb)
        {
            if (string.IsNullOrEmpty(trackName)) return;
            _trackVolumes[trackName] = volumeDb;
            TrackAudioChanged?.Invoke();
            RaiseTimelineChanged();
        }
        public void SetTrackBalance(string trackName, double balance)
        {
            if (string.IsNullOrEmpty(trackName)) return;
            _trackBalances[trackName] = balance;
            TrackAudioChanged?.Invoke();
            RaiseTimelineChanged();
        }
        public void SetTrackMuted(string trackName, bool isMuted)
        {
            if (string.IsNullOrEmpty(trackName)) return;
            _mutedTracks[trackName] = isMuted;
            TrackAudioChanged?.Invoke();
            RaiseTimelineChanged();
            RedrawClips();
        }
        /// <summary>
        /// Track names come from the track canvases plus any non-empty extra names, merged
        /// case-insensitively. Adding "a1" when a canvas "A1" exists keeps just the first-inserted
        /// "A1". HasSolo is computed from every solo flag, including tracks that are not listed in
        /// this snapshot.
        /// </summary>
        public TimelineAudioSnapshot CreateAudioSnapshot(IEnumerable<string>? additionalTracks = null)
        {
            var snapshot = new TimelineAudioSnapshot
            {
                MasterVolumeDb = MasterVolumeDb,
                MasterBalance = MasterBalance,
                MasterMuted = MasterMuted,
                HasSolo = HasAnySoloTrack()
            };
            var trackNames = new HashSet<string>(_trackCanvases.Keys, StringComparer.OrdinalIgnoreCase);
            if (additionalTracks != null)
                foreach (var track in additionalTracks)
                    if (!string.IsNullOrEmpty(track))
                        trackNames.Add(track);
            foreach (var track in trackNames)
            {
                snapshot.TrackVolumes[track] = GetTrackVolume(track);
                snapshot.TrackBalances[track] = GetTrackBalance(track);
                if (IsTrackMuted(track))
                    snapshot.MutedTracks.Add(track);
                if (IsTrackSolo(track))
                    snapshot.SoloTracks.Add(track);
            }
            return snapshot;
        }

        // ── Helpers ──
        private static System.Windows.Media.SolidColorBrush CreateFrozenSolidBrush(System.Windows.Media.Color color)
        {
            // A frozen brush is immutable, which lets WPF share it and use it from other threads.
            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The gradient runs top to bottom (0,0 to 0,1), and the opacity applies to the whole
        /// brush, not per stop.
        /// </summary>
        private static System.Windows.Media.LinearGradientBrush CreateFrozenGradient((System.Windows.Media.Color Color, double Offset)[] stops, double opacity)
        {
            var gb = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1),
                Opacity = opacity
            };
            foreach (var s in stops)
                gb.GradientStops.Add(new System.Windows.Media.GradientStop(s.Color, s.Offset));
            gb.Freeze();
            return gb;
        }
        private const double TrackT1Height = 36, TrackP1Height = 36, TrackV1Height = 40, TrackA1Height = 40, TrackA2Height = 40, RulerHeight = 20;

        /// <summary>
        /// Assigning the same clip does nothing. A non-null clip with both an In and an Out
        /// transition selects "In": In 0.5 s "Fade" with Out 1 s "Wipe" opens the panel for "In".
        /// Setting null clears the whole multi-selection and any transition selection. In every
        /// changed case, styles and the mute icon are refreshed before SelectedClipChanged fires.
        /// </summary>
        public TimelineClip? SelectedClip
        {
            get => _selectedClip;
            set
            {
                if (_selectedClip != value)
                {
                    _selectedClip = value;
                    if (_selectedClip != null)
                    {
                        if (!_selectedClips.Contains(_selectedClip))
                        {
                            _selectedClips.Clear();
                            _selectedClips.Add(_selectedClip);
                        }
                        // A transition counts only when its duration is positive and its type is
                        // not the literal "None".
                        bool hasIn = _selectedClip.TransitionInDuration > 0 && _selectedClip.TransitionInType != "None";
                        bool hasOut = _selectedClip.TransitionOutDuration > 0 && _selectedClip.TransitionOutType != "None";
                        if (hasIn || hasOut)
                        {
                            string type = hasIn ? "In" : "Out";
                            _selectedTransitionClip = _selectedClip;
                            _selectedTransitionType = type;
                            ShowTransitionControllerPanel(_selectedClip, type);
                        }
                        else
                        {
                            DeselectTransition();
                        }
                    }
                    else
                    {
                        _selectedClips.Clear();
                        DeselectTransition();
                    }
                    UpdateVisualSelectionStyles();
                    UpdateTimelineMuteIcon();
                    SelectedClipChanged?.Invoke(this, _selectedClip);
                }
            }
        }

        public List<TimelineClip> SelectedClips => _selectedClips;
        public List<TimelineClip> ClipsList => _clips;

        // ── Public API for ProgramMonitorView ──
        public List<TimelineClip> Clips => _clips;
        /// <summary>
        /// Matches over the half-open range [start, start + duration). A clip from 2 s to 5 s is
        /// not returned at exactly 5 s. If clips overlap, the first one in list order wins, and the
        /// track id must match exactly.
        /// </summary>
        public TimelineClip? GetClipAt(string trackId, double seconds) =>
            _clips.FirstOrDefault(c => c.Track == trackId && seconds >= c.StartSeconds && seconds < c.StartSeconds + c.DurationSeconds);

        /// <summary>
        /// Sums only rows with absolute heights, so star- or auto-sized rows add 0. When the grid
        /// is missing or has no rows, 254 is returned.
        /// </summary>
        private double PlayheadTotalHeight
        {
            get
            {
                if (TracksCanvasGrid != null && TracksCanvasGrid.RowDefinitions.Count > 0)
                {
                    double total = 0;
                    foreach (var row in TracksCanvasGrid.RowDefinitions)
                        total += row.Height.IsAbsolute ? row.Height.Value : 0;
                    return total;
                }
                return 254;
            }
        }

        /// <summary>
        /// The static ThemeChanged event holds only a weak reference to this control, so the
        /// subscription alone does not keep the control alive. The lambda itself stays subscribed.
        /// </summary>
        public TimelineContainerControl()
        {
            InitializeComponent();
            SetupSharedContextMenus();
            InitializeClipGestures();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            var weakSelf = new WeakReference<TimelineContainerControl>(this);
            PeltaTix.ViewModels.MainViewModel.ThemeChanged += theme =>
            {
                if (!weakSelf.TryGetTarget(out var self)) return;
                // The work is posted to the control's dispatcher. The ruler is always marked
                // dirty, but it is redrawn immediately only if the control is currently loaded.
                self.Dispatcher.InvokeAsync(() =>
                {
                    self._rulerVisualDirty = true;
                    if (self.IsLoaded)
                        self.DrawRuler();
                });
            };
        }

        /// <summary>
        /// Undoes load-time wiring by detaching the layout handler and removing both visual hosts,
        /// then nulls their fields. It releases decoded image caches. If a voiceover is recording,
        /// it tears down the recorder and drops the unfinished clip without raising a
        /// timeline-changed notification.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (MainScrollViewer != null)
                MainScrollViewer.LayoutUpdated -= MainScrollViewer_LayoutUpdated;

            if (_rulerVisualHost != null && RulerCanvas != null)
            {
                RulerCanvas.Children.Remove(_rulerVisualHost);
                _rulerVisualHost = null;
                _rulerDrawingVisual = null;
            }
            if (_markersVisualHost != null && PlayheadCanvas != null)
            {
                PlayheadCanvas.Children.Remove(_markersVisualHost);
                _markersVisualHost = null;
                _markersDrawingVisual = null;
            }

            _videoThumbImageCache.Clear();
            _waveformImageCache.Clear();
            _imageClipCache.Clear();

            if (_isRecordingVoiceover)
            {
                // The input device is stopped and disposed before the writer is disposed. Any
                // exception is swallowed so the state reset below still runs.
                try
                {
                    if (_voiceoverWaveIn != null)
                    {
                        _voiceoverWaveIn.StopRecording();
                        _voiceoverWaveIn.Dispose();
                        _voiceoverWaveIn = null;
                    }
                    if (_voiceoverWriter != null)
                    {
                        _voiceoverWriter.Dispose();
                        _voiceoverWriter = null;
                    }
                }
                catch
                {
                }
                if (DotVoiceoverRecording != null)
                    DotVoiceoverRecording.Visibility = Visibility.Collapsed;
                _isRecordingVoiceover = false;
                // Only the in-memory clip is removed. _voiceoverFilePath and any file already
                // written are left as they are.
                if (_recordingVoiceoverClip != null)
                {
                    _clips.Remove(_recordingVoiceoverClip);
                    _recordingVoiceoverClip = null;
                }
            }
        }
    }
}
