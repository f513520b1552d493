using Microsoft.Win32;
using PeltaTix.Models;
using PeltaTix.Services;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json;
using NAudio.Wave;
using PeltaTix.Controls;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {
        private string _currentProjectPath;
        private TimelineClipData _clipboardClip = null;
        private const int MaxUndoDepth = 50;

        private DispatcherTimer _undoDebounceTimer;
        private bool _pendingUndoPush = false;
        private DispatcherTimer _timelinePlaybackTimer;
        private DateTime _lastPlaybackTickTime;
        private bool _isInitialized;
        private TimelineClip _activePlaybackClip;
        /// <summary>
        /// Public so the owner can reset or preset whether the first-drop canvas prompt has already
        /// been shown.
        /// </summary>
        public bool HasPromptedCanvasAspectRatio { get; set; } = false;

        /// <summary>
        /// The flag is set before the dialog opens, so later drops won't prompt again even if the
        /// user cancels. Invoke runs the modal dialog on the UI thread and blocks the caller until
        /// it closes.
        /// </summary>
        public void PromptCanvasAspectRatioOnFirstDrop()
        {
            HasPromptedCanvasAspectRatio = true;
            this.Dispatcher.Invoke(() =>
            {
                var dlg = new PeltaTix.Views.CanvasAspectRatioWindow { Owner = Window.GetWindow(this) };
                // The canvas is changed only when the dialog is confirmed; cancelling keeps the
                // current format.
                if (dlg.ShowDialog() == true)
                {
                    SetProjectCanvasResolution(dlg.TargetWidth, dlg.TargetHeight, dlg.AspectRatioName);
                }
            });
        }

        public void SetProjectCanvasResolution(int width, int height, string name)
        {
            ProjectWidth = width;
            ProjectHeight = height;
            ProjectAspectName = name;
            // Null-conditional calls let this run before the panels exist; the width, height and
            // name are still stored.
            PreviewArea?.SetCanvasAspectRatio(width, height, name);
            PropertiesPanel?.SetStatusMessage($"Project Canvas set to {name} ({width}×{height})");
        }

        // ─── Project Canvas Format ──────────────────────────────────────────

        /// <summary>Active project canvas width in pixels (default 1920).</summary>
        public int ProjectWidth { get; private set; } = 1920;

        /// <summary>Active project canvas height in pixels (default 1080).</summary>
        public int ProjectHeight { get; private set; } = 1080;

        /// <summary>Friendly aspect ratio display name, e.g. "16:9 Landscape".</summary>
        public string ProjectAspectName { get; private set; } = "16:9 Landscape";

        // Tracks the last-known project name persisted in settings.json,
        // used to update the global default export directory on project rename.
        private string _lastProjectName = "Untitled Project";

        // ─── End Project Canvas Format ──────────────────────────────────────

        private readonly List<string> _mediaPaths = new List<string>();
        /// <summary>
        /// Each entry is a full serialized project snapshot. The top is the most recently pushed
        /// state.
        /// </summary>
        private readonly Stack<string> _undoStack = new Stack<string>();
        private readonly Stack<string> _redoStack = new Stack<string>();
        private string _lastActiveWorkspaceName = "Graphics";

        // ─── Layout / Workspace Settings ────────────────────────────────
        private VideoEditorLayoutSettings _layoutSettings = new VideoEditorLayoutSettings();

        // ─── Timeline Playback State ───────────────────────────────────
        // Timeline-local playback instead of PreviewArea's MediaPlayer (since all timeline
        // clips are rendered as static images via RenderVideoFrameToBitmap, not MP4 video).
        private bool _isTimelinePlaybackMode = true;

        /// <summary>
        /// Shared pool of MediaPlayer instances keyed by audio file path.
        /// All timeline instances share this pool so that multiple clips referencing
        /// the same audio file reuse a single MediaPlayer (and its cached decoded PCM),
        /// instead of creating per-track players with redundant Open/Close cycles per clip.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Media.MediaPlayer> _audioPlayerPool = new();

        /// <summary>
        /// Tracks the last-seen TimelineClip instance per track ID (audio tracks only).
        /// Used to detect when the playhead moves onto a <i>new</i> clip instance so that
        /// we can force a seek even when the source media position happens to be identical
        /// to the previous clip's end position.
        /// </summary>
        private readonly Dictionary<string, TimelineClip> _lastAudioClip = new();

        /// <summary>
        /// Tracks whether each audio track is currently playing.
        /// </summary>
        private readonly Dictionary<string, bool> _audioPlayingStates = new();

        /// <summary>Tracks the last seek time per track to prevent glitching during rapid scrubbing.</summary>
        private readonly Dictionary<string, DateTime> _lastAudioSeekTime = new();

        private readonly Dictionary<string, TimelineClip> _trackClipsCache = new Dictionary<string, TimelineClip>(4);
        private readonly Dictionary<string, TimelineClip> _audioClipsCache = new Dictionary<string, TimelineClip>(4);

        // Reusable list to avoid per-tick allocation in UpdateLivePreviewAtPlayhead
        private readonly List<TimelineClip> _activeClipsAtPlayhead = new List<TimelineClip>();

        // Throttle UI refresh during keyframe drag to avoid storming the render thread
        private DateTime _lastKeyframeUIRefresh = DateTime.MinValue;

        // Tracks which video/effect track IDs are covered by at least one keyframe clip
        // in _activeClipsAtPlayhead. Rebuilt per frame; eliminates O(tracks×clips) scan.
        private readonly HashSet<string> _activeVisualTrackIds = new HashSet<string>();

        // ─── End Timeline Playback State ────────────────────────────────

        public VideoEditorView()
        {
            InitializeComponent();
            // Loaded can fire more than once for a WPF control, for example when it is re-added to
            // the visual tree, so InitializeComponents must tolerate repeated runs.
            this.Loaded += (s, e) => InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Tool selection
            ToolsSidebar.ToolSelected -= ToolsSidebar_ToolSelected;
            // Each handler is removed before being added so that repeated Loaded events never
            // stack duplicate subscriptions, which would run every action twice.
            ToolsSidebar.ToolSelected += ToolsSidebar_ToolSelected;

            // Wire media library button → import dialog
            ToolsSidebar.ImportRequested -= ImportFromLibraryRequested;
            ToolsSidebar.ImportRequested += ImportFromLibraryRequested;

            // Wire sidebar drag-drop: park files for Add Track action
            ToolsSidebar.FilesDropped -= ToolsSidebar_FilesDropped;
            ToolsSidebar.FilesDropped += ToolsSidebar_FilesDropped;

            // Media library actions
            ToolsSidebar.PreviewRequested -= MediaLibrary_PreviewRequested;
            ToolsSidebar.PreviewRequested += MediaLibrary_PreviewRequested;

            ToolsSidebar.RemoveRequested -= MediaLibrary_RemoveRequested;
            ToolsSidebar.RemoveRequested += MediaLibrary_RemoveRequested;

            ToolsSidebar.InsertToTimelineRequested -= MediaLibrary_InsertToTimelineRequested;
            ToolsSidebar.InsertToTimelineRequested += MediaLibrary_InsertToTimelineRequested;

            // Properties Panel events
            PropertiesPanel.ExportRequested -= ExportButton_Click;
            PropertiesPanel.ExportRequested += ExportButton_Click;

            PropertiesPanel.ClipPropertyChanged -= PropertiesPanel_ClipPropertyChanged;
            PropertiesPanel.ClipPropertyChanged += PropertiesPanel_ClipPropertyChanged;

            // Timeline Container events
            if (TimelineTool?.InnerTimelineControl != null)
            {
                TimelineTool.InnerTimelineControl.PlayheadMoved -= Timeline_PlayheadMoved;
                TimelineTool.InnerTimelineControl.PlayheadMoved += Timeline_PlayheadMoved;

                TimelineTool.InnerTimelineControl.TimelineChanged -= Timeline_TimelineChanged;
                TimelineTool.InnerTimelineControl.TimelineChanged += Timeline_TimelineChanged;

                TimelineTool.InnerTimelineControl.SelectedClipChanged -= Timeline_SelectedClipChanged;
                TimelineTool.InnerTimelineControl.SelectedClipChanged += Timeline_SelectedClipChanged;

                TimelineTool.InnerTimelineControl.TrackAudioChanged -= Timeline_TrackAudioChanged;
                TimelineTool.InnerTimelineControl.TrackAudioChanged += Timeline_TrackAudioChanged;

                // Preview Mouse Down on TimelineContainerControl to detect focus click
                TimelineTool.InnerTimelineControl.PreviewMouseDown -= Timeline_PreviewMouseDown;
                TimelineTool.InnerTimelineControl.PreviewMouseDown += Timeline_PreviewMouseDown;
            }

            // Hook into PreviewArea's MediaPlayer position changes to synchronize playhead
            if (PreviewArea != null)
            {
                PreviewArea.PositionChanged -= PreviewArea_PositionChanged;
                PreviewArea.PositionChanged += PreviewArea_PositionChanged;

                PreviewArea.PlaybackStateChanged -= PreviewArea_PlaybackStateChanged;
                PreviewArea.PlaybackStateChanged += PreviewArea_PlaybackStateChanged;
            }

            // Initialize timeline-local playback timer for independent preview/timeline sync
            InitializeTimelinePlaybackTimer();

            // Keyboard Shortcuts
            var window = Window.GetWindow(this);
            // GetWindow returns null when the control isn't hosted in a window yet. Keyboard
            // shortcuts are then not wired on this pass.
            if (window != null)
            {
                window.PreviewKeyDown -= Window_PreviewKeyDown;
                window.PreviewKeyDown += Window_PreviewKeyDown;
            }

            // Initial media list
            RefreshMediaLibrary();

            // Save initial empty project state for undo stack
            if (!_isInitialized)
            {
                // The undo reset and layout load run only on the first Loaded. Later reloads keep
                // the existing history.
                _isInitialized = true;
                _undoStack.Clear();
                _redoStack.Clear();
                // Pushes the starting state as a baseline so the first real edit has something to
                // undo back to.
                DoPushUndoState();
                LoadLayoutSettings();
            }
        }

        /// <summary>
        /// Plain letter keys are shortcuts here (S, M, Q and others), so handling is skipped while
        /// a TextBox has focus to let typing go through, and while another page of the main
        /// window is shown in place of the editor.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ignore shortcut handling if the editor is hidden or typing text in a TextBox
            if (!IsVisible || Keyboard.FocusedElement is TextBox) return;

            // Tested as bit flags, so Ctrl stays true when Shift or Alt is also held.
            bool isControl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // The Ctrl branch takes precedence over the plain-key branch. Ctrl+Shift+Z reaches the
            // Z case and undoes, because that case ignores Shift.
            if (isControl)
            {
                switch (e.Key)
                {
                    case Key.Z:
                        ExecuteUndo();
                        e.Handled = true;
                        break;
                    case Key.Y:
                        ExecuteRedo();
                        e.Handled = true;
                        break;
                    case Key.X:
                        ExecuteCut();
                        e.Handled = true;
                        break;
                    case Key.C:
                        ExecuteCopy();
                        e.Handled = true;
                        break;
                    case Key.V:
                        ExecutePaste();
                        e.Handled = true;
                        break;
                    case Key.A:
                        TimelineTool?.InnerTimelineControl?.SelectAllClips();
                        e.Handled = true;
                        break;
                    case Key.B:
                    // B and K both split. With Shift, every track is split at the playhead instead
                    // of only the selected clip.
                    case Key.K:
                        if (isShift)
                        {
                            TimelineTool?.InnerTimelineControl?.SplitAllTracksAtPlayhead();
                        }
                        else
                        {
                            TimelineTool?.InnerTimelineControl?.SplitClipAtPlayhead();
                        }
                        e.Handled = true;
                        break;
                    case Key.R:
                        TimelineTool?.InnerTimelineControl?.PromptSpeedSelectedClip();
                        e.Handled = true;
                        break;
                    case Key.G:
                        if (isShift)
                            TimelineTool?.InnerTimelineControl?.UngroupSelectedClips();
                        else
                            TimelineTool?.InnerTimelineControl?.GroupSelectedClips();
                        e.Handled = true;
                        break;
                    case Key.D:
                        TimelineTool?.InnerTimelineControl?.DuplicateSelectedClip();
                        e.Handled = true;
                        break;
                    case Key.D0:
                    case Key.NumPad0:
                        // Ctrl+0 resets zoom to 1.0, which the two factors below return to
                        // exactly, since 1.25 × 0.8 = 1.0.
                        TimelineTool?.InnerTimelineControl?.SetZoomLevel(1.0);
                        e.Handled = true;
                        break;
                    case Key.Add:
                    case Key.OemPlus:
                        TimelineTool?.InnerTimelineControl?.ZoomByFactor(1.25);
                        e.Handled = true;
                        break;
                    case Key.Subtract:
                    case Key.OemMinus:
                        TimelineTool?.InnerTimelineControl?.ZoomByFactor(0.8);
                        e.Handled = true;
                        break;
                }
            }
            else
            {
                switch (e.Key)
                {
                    case Key.Escape:
                        if (TimelineTool?.InnerTimelineControl != null)
                        {
                            TimelineTool.InnerTimelineControl.ClearSelection();
                            e.Handled = true;
                        }
                        break;
                    case Key.Back:
                    case Key.Delete:
                        if (TimelineTool?.InnerTimelineControl != null)
                        {
                            // A selected keyframe takes priority. The clip is deleted only when no
                            // keyframe was removed, so one press never deletes both.
                            if (TimelineTool.InnerTimelineControl.DeleteSelectedKeyframe())
                            {
                                e.Handled = true;
                                break;
                            }
                            if (isShift)
                                TimelineTool.InnerTimelineControl.RippleDeleteSelectedClip();
                            else
                                TimelineTool.InnerTimelineControl.DeleteSelectedClip();
                            e.Handled = true;
                        }
                        break;
                    case Key.Space:
                        if (PreviewArea != null)
                        {
                            PreviewArea.PlayPause_Click(this, new RoutedEventArgs());
                            e.Handled = true;
                        }
                        break;
                    case Key.Add:
                    case Key.OemPlus:
                        TimelineTool?.InnerTimelineControl?.ZoomByFactor(1.25);
                        e.Handled = true;
                        break;
                    case Key.Subtract:
                    case Key.OemMinus:
                        TimelineTool?.InnerTimelineControl?.ZoomByFactor(0.8);
                        e.Handled = true;
                        break;
                    case Key.F:
                        PreviewArea?.ToggleFullScreen();
                        e.Handled = true;
                        break;
                    case Key.H:
                        if (TimelineTool?.InnerTimelineControl != null)
                            TimelineTool.InnerTimelineControl.ActiveTool = "Hand";
                        e.Handled = true;
                        break;
                    case Key.S:
                        if (TimelineTool?.InnerTimelineControl != null)
                            TimelineTool.InnerTimelineControl.ToggleSnapping();
                        e.Handled = true;
                        break;
                    case Key.M:
                        if (isShift)
                            TimelineTool?.InnerTimelineControl?.GotoNextMarker();
                        else
                            TimelineTool?.InnerTimelineControl?.AddMarkerAtCurrentPlayhead();
                        e.Handled = true;
                        break;
                    case Key.Home:
                        if (TimelineTool?.InnerTimelineControl != null)
                        {
                            TimelineTool.InnerTimelineControl.GotoStart();
                            e.Handled = true;
                        }
                        break;
                    case Key.End:
                        if (TimelineTool?.InnerTimelineControl != null)
                        {
                            TimelineTool.InnerTimelineControl.GotoEnd();
                            e.Handled = true;
                        }
                        break;
                    case Key.Q:
                        TimelineTool?.InnerTimelineControl?.RippleTrimStartToPlayhead();
                        e.Handled = true;
                        break;
                    case Key.W:
                        TimelineTool?.InnerTimelineControl?.RippleTrimEndToPlayhead();
                        e.Handled = true;
                        break;
                    case Key.OemOpenBrackets:
                        if (TimelineTool?.InnerTimelineControl != null)
                        {
                            TimelineTool.InnerTimelineControl.SelectLeftward();
                        }
                        e.Handled = true;
                        break;
                    case Key.OemCloseBrackets:
                        if (TimelineTool?.InnerTimelineControl != null)
                        {
                            TimelineTool.InnerTimelineControl.SelectRightward();
                        }
                        e.Handled = true;
                        break;
                    case Key.Left:
                        if (isShift)
                        {
                            if (TimelineTool?.InnerTimelineControl != null)
                            {
                                // Shift+Left jumps one second back, clamped at 0. From 0.4 s it
                                // goes to 0.
                                double target = Math.Max(0, TimelineTool.InnerTimelineControl.PlayheadSeconds - 1);
                                TimelineTool.InnerTimelineControl.SetPlayheadSeconds(target);
                            }
                        }
                        else
                        {
                            PreviewArea?.StepBack_Click(this, new RoutedEventArgs());
                        }
                        e.Handled = true;
                        break;
                    case Key.Right:
                        if (isShift)
                        {
                            if (TimelineTool?.InnerTimelineControl != null)
                            {
                                // Shift+Right jumps one second forward, clamped to the timeline
                                // end only when that end is positive. With playhead 9.5 and end
                                // 10, it goes to 10. With an empty timeline (end 0), no clamp
                                // applies.
                                double maxDuration = GetTimelineMaxDuration();
                                double target = TimelineTool.InnerTimelineControl.PlayheadSeconds + 1;
                                if (maxDuration > 0 && target > maxDuration)
                                    target = maxDuration;
                                TimelineTool.InnerTimelineControl.SetPlayheadSeconds(target);
                            }
                        }
                        else
                        {
                            PreviewArea?.StepForward_Click(this, new RoutedEventArgs());
                        }
                        e.Handled = true;
                        break;
                    // Plain A/V and B/C switch tools. The Ctrl versions of these keys are consumed
                    // by the branch above.
                    case Key.A:
                    case Key.V:
                        if (TimelineTool?.InnerTimelineControl != null)
                            TimelineTool.InnerTimelineControl.ActiveTool = "Select";
                        e.Handled = true;
                        break;
                    case Key.B:
                    case Key.C:
                        if (TimelineTool?.InnerTimelineControl != null)
                            TimelineTool.InnerTimelineControl.ActiveTool = "Razor";
                        e.Handled = true;
                        break;
                    case Key.D:
                        TimelineTool?.InnerTimelineControl?.ToggleSelectedClipEnabled();
                        e.Handled = true;
                        break;
                    case Key.Z:
                        // Plain Z is left unhandled so it continues to other handlers; only
                        // Shift+Z fits the sequence.
                        if (isShift)
                        {
                            TimelineTool?.InnerTimelineControl?.ZoomToFitSequence();
                            e.Handled = true;
                        }
                        break;
                    case Key.OemBackslash:
                        TimelineTool?.InnerTimelineControl?.ZoomToFitSequence();
                        e.Handled = true;
                        break;
                    case Key.Up:
                        TimelineTool?.InnerTimelineControl?.GotoPreviousCutPoint();
                        e.Handled = true;
                        break;
                    case Key.Down:
                        TimelineTool?.InnerTimelineControl?.GotoNextCutPoint();
                        e.Handled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Any timeline edit returns to timeline-driven preview, queues a debounced undo snapshot
        /// and redraws the frame at the current playhead.
        /// </summary>
        private void Timeline_TimelineChanged(object sender, EventArgs e)
        {
            _isTimelinePlaybackMode = true;
            PushUndoState();
            // Update preview at current playhead whenever clips are added, moved, edited,
            // or keyframes are created/deleted — regardless of playback state.
            if (TimelineTool?.InnerTimelineControl != null)
            {
                Timeline_PlayheadMoved(this, TimelineTool.InnerTimelineControl.PlayheadSeconds);
            }
        }

        private void Timeline_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The preview is refreshed only on the switch into timeline mode. Clicks while already
            // in that mode don't trigger a redraw.
            if (!_isTimelinePlaybackMode)
            {
                _isTimelinePlaybackMode = true;
                // Update preview at current playhead so the user sees the correct frame immediately
                if (TimelineTool?.InnerTimelineControl != null)
                {
                    Timeline_PlayheadMoved(this, TimelineTool.InnerTimelineControl.PlayheadSeconds);
                }
            }
        }

        /// <summary>
        /// Coalesces bursts of timeline changes into one undo step. The timer is started only if it
        /// isn't already running, so a new change doesn't delay it. The snapshot is taken 300 ms
        /// after the first change of a burst and includes every change made up to that tick.
        /// </summary>
        private void PushUndoState()
        {
            if (_undoDebounceTimer == null)
            {
                _undoDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(300)
                };
                _undoDebounceTimer.Tick += (s, e) =>
                {
                    // Stopped on each tick so the timer acts as a one-shot. The next PushUndoState
                    // starts it again.
                    _undoDebounceTimer.Stop();
                    if (_pendingUndoPush)
                    {
                        _pendingUndoPush = false;
                        DoPushUndoState();
                    }
                };
            }
            // Set before starting the timer. A tick that finds this false, for example after
            // FlushUndoState already pushed, does nothing.
            _pendingUndoPush = true;
            if (!_undoDebounceTimer.IsEnabled)
            {
                _undoDebounceTimer.Start();
            }
        }

        /// <summary>
        /// Pushes a pending debounced change immediately and cancels the timer, so that change is
        /// captured now instead of up to 300 ms later. If nothing is pending, nothing is pushed.
        /// </summary>
        public void FlushUndoState()
        {
            if (_undoDebounceTimer != null && _undoDebounceTimer.IsEnabled)
            {
                _undoDebounceTimer.Stop();
            }
            if (_pendingUndoPush)
            {
                _pendingUndoPush = false;
                DoPushUndoState();
            }
        }

        /// <summary>
        /// Takes the actual snapshot; PushUndoState and FlushUndoState both end here.
        /// </summary>
        private void DoPushUndoState()
        {
            var state = GetProjectStateJson();
            // Consecutive identical snapshots are collapsed by comparing the serialized strings,
            // so an edit that leaves the project unchanged adds no undo step and leaves the redo
            // stack intact.
            if (_undoStack.Count == 0 || _undoStack.Peek() != state)
            {
                // A new distinct state invalidates everything that could be redone, so redo is
                // cleared only here, not when the state is a duplicate.
                _undoStack.Push(state);
                // Clear redo stack on new user action
                _redoStack.Clear();
                
                // The cap covers the baseline snapshot pushed at initialization too, so once the
                // stack is full the oldest undo point is lost.
                if (_undoStack.Count > MaxUndoDepth)
                {
                    // Stack enumerates from the top, so Take keeps the newest MaxUndoDepth
                    // snapshots. Reverse puts the oldest first so that re-pushing rebuilds the
                    // original order. With 51 entries, only the bottom (oldest) one is dropped.
                    var stackArray = _undoStack.Take(MaxUndoDepth).Reverse().ToList();
                    _undoStack.Clear();
                    foreach (var item in stackArray) _undoStack.Push(item);
                }
            }
        }

        /// <summary>
        /// Restores all keyframeable properties on every clip in the timeline back to
        /// their saved <see cref="TimelineClip.BaseValue"/>. Called after rendering a
        /// live preview frame so that animated values are never persisted to disk.
        /// </summary>
        private void RestoreKeyframeBaseValuesForAllClips()
        {
            // Without a timeline control, nothing is restored and the snapshot proceeds with
            // whatever values the clips hold.
            var container = TimelineTool?.InnerTimelineControl;
            if (container == null) return;

            // Use the canonical ClipsList collection, which holds all top-level clips
            RestoreBaseValuesRecursive(container.ClipsList);
        }

        /// <summary>
        /// Walks nested compound clips depth-first. A null or empty CompoundClips list ends that
        /// branch.
        /// </summary>
        private static void RestoreBaseValuesRecursive(IEnumerable<TimelineClip> clips)
        {
            foreach (var clip in clips)
            {
                clip.RestoreKeyframeBaseValues();
                if (clip.CompoundClips != null && clip.CompoundClips.Count > 0)
                    RestoreBaseValuesRecursive(clip.CompoundClips);
            }
        }

        /// <summary>
        /// The order matters. Keyframed properties go back to their base values before serializing,
        /// so animated values never reach a snapshot. The preview is re-rendered only after the
        /// JSON string exists. Every undo push therefore also re-renders the preview at the
        /// playhead.
        /// </summary>
        private string GetProjectStateJson()
        {
            // Ensure no keyframes are persisted in the undo/redo stack or saved file
            RestoreKeyframeBaseValuesForAllClips();
            // MediaPaths is copied into a new list so later changes to _mediaPaths don't alter the
            // snapshot. Without a timeline control, the snapshot falls back to empty clip, marker
            // and timeline lists and "Timeline 01".
            var projectData = new ProjectData
            {
                MediaPaths = new List<string>(_mediaPaths),
                Clips = TimelineTool?.InnerTimelineControl?.GetClips() ?? new List<TimelineClipData>(),
                Markers = TimelineTool?.InnerTimelineControl?.GetMarkers() ?? new List<double>(),
                Timelines = TimelineTool?.InnerTimelineControl?.GetTimelinesSaveData() ?? new List<TimelineSaveData>(),
                ActiveTimelineName = TimelineTool?.InnerTimelineControl?.ActiveTimelineName ?? "Timeline 01"
            };
            // Duplicate detection in DoPushUndoState depends on this producing identical text for
            // identical project data.
            string json = JsonSerializer.Serialize(projectData);
            // Recompute the animated frame at the current playhead so the preview
            // always reflects the live keyframe-driven values after a file load.
            UpdateLivePreviewAtPlayhead();
            return json;
        }
    }
}
