/*
 * Holds the timeline control's shared pieces: the change notice that edits raise, the hand-scroll
 * and razor-lasso gestures that start on clips, ruler and playhead drawing, snapping, selection,
 * track reordering, and the entry points for the clip menus and presets. Most members convert
 * units and then hand off to fuller methods in the control's other parts, such as SplitSingleClip,
 * ApplyAudioEffectPreset or the PropertiesPanel of the enclosing VideoEditorView. Times are kept
 * in seconds and turned into pixels by multiplying by _pixelsPerSecond times _zoomLevel, so
 * changing either one moves every drawn position. Edits call RaiseTimelineChanged before they
 * change clips and RedrawClips afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    /// <summary>
    /// The members the other partial files call under these names: change notification, ruler and
    /// playhead drawing, selection, clipboard, snapping, track moves, clip-drag state and the
    /// clip-menu presets, mostly joined to the fuller methods the other parts already hold.
    /// </summary>
    public partial class TimelineContainerControl
    {
        // ── Change notification ──
        private bool _isModified;
        /// <summary>
        /// Another name for RaiseTimelineChanged. Invoking it has the same effect as raising the
        /// change directly.
        /// </summary>
        private Action ProjectDirty => RaiseTimelineChanged;

        /// <summary>
        /// Called at the start of an edit, before any clip is changed. Listeners therefore hear
        /// about a change that is still being made.
        /// </summary>
        public void RaiseTimelineChanged()
        {
            // Clears the cached end of the content, storing -1, before notifying. The cached value
            // then never describes a timeline older than the change listeners are told about.
            _cachedMaxContentEndSeconds = -1;
            TimelineChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both public names only redraw the clips. Neither one reloads any data.
        /// </summary>
        public void RenderTimeline() => RedrawClips();
        /// <summary>
        /// Same behaviour as RenderTimeline: a plain redraw of the clips.
        /// </summary>
        public void RefreshTimelineClips() => RedrawClips();

        /// <summary>
        /// The second argument is a style name and is ignored. The message goes to the nearest
        /// VideoEditorView's properties panel, and nothing happens when the control has no such
        /// parent.
        /// </summary>
        private void SetStatus(string message, string _)
        {
            FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage(message);
        }

        /// <summary>Status-line sink for the clip drag code.</summary>
        private sealed class TimelineNotifier
        {
            /// <summary>
            /// Keeps the owning control so that notices reach its status line.
            /// </summary>
            private readonly TimelineContainerControl _owner;
            /// <summary>
            /// One notifier belongs to one control and is never moved to another.
            /// </summary>
            public TimelineNotifier(TimelineContainerControl owner) => _owner = owner;
            /// <summary>
            /// Style and duration are accepted for the drag code's use but dropped. Only the
            /// message text reaches SetStatus.
            /// </summary>
            public void ShowToast(string message, string style, int durationMs) => _owner.SetStatus(message, style);
            /// <summary>
            /// A waveform update is only a full clip redraw here.
            /// </summary>
            public void UpdateWaveform() => _owner.RedrawClips();
        }
        /// <summary>
        /// Backing field for _statusNotifier. It stays null until the notifier is first needed.
        /// </summary>
        private TimelineNotifier? _notifier;
        /// <summary>
        /// Created on first read and then reused, so all status notices from clip drags pass
        /// through one instance.
        /// </summary>
        private TimelineNotifier _statusNotifier => _notifier ??= new TimelineNotifier(this);

        // ── Clip drag state used by DrawClipVisual ──
        private readonly Dictionary<TimelineClip, double> _dragOffsetStarts = new();
        /// <summary>
        /// Where a clip drag began. It is null while no clip drag is in progress.
        /// </summary>
        private Point? _clipDragStart;
        /// <summary>
        /// The clip under the pointer during a drag. Null when no drag is active.
        /// </summary>
        private TimelineClip? _activeDragClip;
        /// <summary>
        /// True while the playhead scrubber is being dragged.
        /// </summary>
        private bool _isDraggingScrubber;
        /// <summary>
        /// Set by a clip's mouse-down handler. While true, ClipGesture_MouseMove scrolls the view,
        /// and ClipGesture_MouseUp or Escape clears it.
        /// </summary>
        private bool _isDraggingHandScroll;
        /// <summary>
        /// The pointer's starting point in screen coordinates. ClipGesture_MouseMove compares it
        /// with screen points, so it must be stored in screen coordinates as well.
        /// </summary>
        private Point _handScrollMouseStart;
        /// <summary>
        /// Horizontal scroll offset at the start of the gesture. Each move sets the offset as this
        /// value minus the total pointer travel, not by adding steps.
        /// </summary>
        private double _handScrollStartOffsetX;
        /// <summary>
        /// Vertical scroll offset at the start of the gesture, used the same way as the horizontal
        /// one.
        /// </summary>
        private double _handScrollStartOffsetY;
        /// <summary>
        /// True while a razor lasso is being drawn across a track.
        /// </summary>
        private bool _isRazorDrawing;
        /// <summary>
        /// X in canvas pixels where the lasso began. At mouse-up it becomes one of the two cut
        /// times.
        /// </summary>
        private double _razorDrawStartX;
        /// <summary>
        /// Latest X of the lasso, updated on every move while the left button is held.
        /// </summary>
        private double _razorDrawCurrentX;
        /// <summary>
        /// Y of the track row the lasso started on. The gesture code here does not read it.
        /// </summary>
        private double _razorDrawTrackY;
        /// <summary>
        /// The lasso rectangle starts collapsed and ignores hit testing, so it never takes mouse
        /// events from the clips under it.
        /// </summary>
        private readonly Border _razorLassoRect = new Border { BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        /// <summary>
        /// The transition border currently marked as selected, or null.
        /// </summary>
        private Border? ActiveTransitionBorder;
        /// <summary>
        /// Another name for _activeTool, kept for the drag code.
        /// </summary>
        private string _selectedTool => _activeTool;
        /// <summary>
        /// Rebuilt from _clips on every read, so it only ever lists clips that currently have a
        /// visual border. Keep reads out of tight loops.
        /// </summary>
        private Dictionary<TimelineClip, Border> _clipBorderMap =>
            _clips.Where(c => c.VisualBorder != null).ToDictionary(c => c, c => c.VisualBorder);

        // ── Keyframe and fade drag state shared by every handle ──
        private Point _dragStartPoint;
        /// <summary>
        /// Volume at the start of a volume-handle drag, kept so the drag can apply a change
        /// relative to it.
        /// </summary>
        private double _origVol;
        /// <summary>
        /// Fade-in length at the start of a fade-handle drag.
        /// </summary>
        private double _origFadeInDur;
        /// <summary>
        /// Fade-out length at the start of a fade-handle drag.
        /// </summary>
        private double _origFadeOutDur;
        /// <summary>
        /// Time offset of a keyframe when its drag began.
        /// </summary>
        private double _origKfTime;
        /// <summary>
        /// Value of a keyframe when its drag began.
        /// </summary>
        private double _origKfValue;

        /// <summary>
        /// Raised with the effect name and the drop point.
        /// </summary>
        public event Action<string, Point>? EffectDropped;
        public event Action<string, Point>? FilterDropped;
        public event Action<string, Point>? TransitionDropped;
        /// <summary>
        /// Given the drop point and the text of a dropped text clip. It decides where the clip
        /// should go.
        /// </summary>
        public Action<Point, string>? TextClipDropTargetResolver { get; set; }

        /// <summary>
        /// Pointer positions are measured against the tracks grid. That grid is the coordinate
        /// space for the lasso and the hand scroll.
        /// </summary>
        private UIElement GetCanvasRoot() => TracksCanvasGrid;
        /// <summary>
        /// 0 when the scroll viewer is not there yet, so callers can always add the value without a
        /// null check.
        /// </summary>
        private double HorizontalScrollOffset => MainScrollViewer?.HorizontalOffset ?? 0;
        /// <summary>
        /// 0 when the scroll viewer is not there yet, the same as the horizontal offset.
        /// </summary>
        private double VerticalScrollOffset => MainScrollViewer?.VerticalOffset ?? 0;

        /// <summary>
        /// Ends the hand-scroll and razor-lasso gestures that a clip starts. Both are seen here
        /// even when the clip marks the event handled.
        /// </summary>
        private void InitializeClipGestures()
        {
            // Must run only once: a WPF element can have just one parent, so adding the lasso a
            // second time would fail.
            SelectionOverlayCanvas.Children.Add(_razorLassoRect);
            // handledEventsToo is true, so moves still arrive here after a clip's own handler
            // marks them handled.
            AddHandler(MouseMoveEvent, new MouseEventHandler(ClipGesture_MouseMove), true);
            // Registered the same way, so a gesture always ends, even when a clip handles the
            // button release.
            AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(ClipGesture_MouseUp), true);
        }

        /// <summary>
        /// Only acts while the left button is held. Releasing the button outside the window makes
        /// both branches do nothing until mouse-up clears the flags.
        /// </summary>
        private void ClipGesture_MouseMove(object sender, MouseEventArgs e)
        {
            // Hand scroll takes priority. Only one of the two gestures is meant to be active at a
            // time.
            if (_isDraggingHandScroll && e.LeftButton == MouseButtonState.Pressed)
            {
                // Converted to screen coordinates, which stay fixed while the canvas scrolls under
                // the pointer. Using canvas coordinates would feed each scroll step back into the
                // next one.
                var p = GetCanvasRoot().PointToScreen(e.GetPosition(GetCanvasRoot()));
                // The view moves against the pointer. Example: start offset 500 and the pointer
                // moves 120 px right, so the offset becomes 380 and the content follows the hand.
                MainScrollViewer.ScrollToHorizontalOffset(_handScrollStartOffsetX - (p.X - _handScrollMouseStart.X));
                MainScrollViewer.ScrollToVerticalOffset(_handScrollStartOffsetY - (p.Y - _handScrollMouseStart.Y));
            }
            else if (_isRazorDrawing && e.LeftButton == MouseButtonState.Pressed)
            {
                // The lasso follows the pointer in canvas pixels, the same space as
                // _razorDrawStartX.
                _razorDrawCurrentX = e.GetPosition(GetCanvasRoot()).X;
                // The left edge is the smaller of the two X values, so a drag to the left still
                // gives a valid rectangle.
                Canvas.SetLeft(_razorLassoRect, Math.Min(_razorDrawStartX, _razorDrawCurrentX));
                // The lasso begins below the ruler and covers the track area.
                Canvas.SetTop(_razorLassoRect, RulerHeight);
                // Width is the absolute distance, so it is never negative in either drag
                // direction.
                _razorLassoRect.Width = Math.Abs(_razorDrawCurrentX - _razorDrawStartX);
                // Clamped at 0 so the height stays valid while the playhead height is still
                // smaller than the ruler.
                _razorLassoRect.Height = Math.Max(0, PlayheadTotalHeight - RulerHeight);
            }
        }

        /// <summary>
        /// Both gestures are checked independently, so one release ends whichever one is running.
        /// </summary>
        private void ClipGesture_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the hand scroll, gives up the mouse capture and restores the default cursor.
            if (_isDraggingHandScroll)
            {
                _isDraggingHandScroll = false;
                ReleaseMouseCapture();
                // A null Cursor lets the control use its inherited cursor again.
                Cursor = null;
            }
            // When the lasso ends, its two edges become cuts on the track under the pointer.
            if (_isRazorDrawing)
            {
                _isRazorDrawing = false;
                // Clears capture for the whole application, not just this control.
                Mouse.Capture(null);
                _razorLassoRect.Visibility = Visibility.Collapsed;
                // The track is found from where the button was released, not from where the lasso
                // started.
                string? track = GetTrackNameAtMouseY(e.GetPosition(MainScrollViewer));
                // Pixels per second at the current zoom. It turns lasso pixels into seconds.
                double pps = _pixelsPerSecond * _zoomLevel;
                // Example: pps 100 with a lasso from 620 to 310 px gives a = 3.1 s and b = 6.2 s.
                double a = Math.Min(_razorDrawStartX, _razorDrawCurrentX) / pps;
                double b = Math.Max(_razorDrawStartX, _razorDrawCurrentX) / pps;
                // Nothing is cut when the pointer is over no track or the track is locked. The
                // lasso is still hidden.
                if (track != null && !IsTrackLocked(track))
                {
                    // Raised before the clips change, the same as in the other edits.
                    RaiseTimelineChanged();
                    // Distinct drops the second cut when the lasso has no width. A zero-width
                    // lasso therefore cuts once.
                    foreach (double cut in new[] { a, b }.Distinct())
                    {
                        // A cut must be more than 0.05 s inside the clip, so both pieces are
                        // longer than that. Because the right piece from cut a is added before cut
                        // b is looked up, cut b can fall inside that new piece.
                        var target = _clips.FirstOrDefault(c => c.Track == track && cut > c.StartSeconds + 0.05 && cut < c.StartSeconds + c.DurationSeconds - 0.05);
                        // SplitSingleClip returns the right piece, and the caller must add it to
                        // _clips. It is added only when the result is not null.
                        if (target != null && SplitSingleClip(target, cut) is { } right) _clips.Add(right);
                    }
                    RedrawClips();
                }
            }
        }

        /// <summary>Track whose row contains the given point (relative to the main scroll viewer).</summary>
        private string? GetTrackNameAtMouseY(Point pointInScrollViewer)
        {
            // Adding the vertical scroll turns a viewport Y into a content Y, the space the canvas
            // tops are measured in.
            double y = pointInScrollViewer.Y + (MainScrollViewer?.VerticalOffset ?? 0);
            foreach (var kvp in _trackCanvases)
            {
                var canvas = kvp.Value;
                // Hidden track canvases are skipped, so a collapsed row can never match.
                if (canvas.Visibility != Visibility.Visible) continue;
                // Each canvas's top is measured against TracksCanvasGrid at call time, so it
                // reflects the current row order after MoveTrack.
                double top = canvas.TranslatePoint(new Point(0, 0), TracksCanvasGrid).Y;
                // The range includes the top and excludes the bottom, so a Y on a shared edge
                // belongs to the lower row only.
                if (y >= top && y < top + canvas.ActualHeight) return kvp.Key;
            }
            return null;
        }

        /// <summary>
        /// Ignored while the control is hidden, so an Escape in another view leaves the timeline
        /// state alone.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The editor window handles the editing shortcuts; Escape here also drops the
            // timeline's own transient state.
            if (e.Key != Key.Escape || !IsVisible) return;
            // Cancels a running lasso or hand scroll without cutting, and releases the capture
            // they hold.
            if (_isRazorDrawing || _isDraggingHandScroll)
            {
                _isRazorDrawing = _isDraggingHandScroll = false;
                _razorLassoRect.Visibility = Visibility.Collapsed;
                Mouse.Capture(null);
            }
            // Escape always drops a selected transition, even when no gesture was running.
            DeselectTransition();
        }

        // ── Ruler and playhead ──
        private void DrawRuler()
        {
            // Does nothing until the template parts exist.
            if (RulerCanvas == null || MainScrollViewer == null) return;
            double pps = _pixelsPerSecond * _zoomLevel;
            // A zero or negative scale would make the tick loop below run forever or divide by
            // zero.
            if (pps <= 0) return;
            // The visual and its host are made once and then redrawn in place. The host does not
            // take hit tests, so the ruler canvas still gets clicks.
            if (_rulerDrawingVisual == null)
            {
                _rulerDrawingVisual = new DrawingVisual();
                _rulerVisualHost = new VisualHost(_rulerDrawingVisual) { IsHitTestVisible = false };
                RulerCanvas.Children.Add(_rulerVisualHost);
                _rulerVisualDirty = true;
            }
            double viewStart = MainScrollViewer.HorizontalOffset;
            double viewWidth = MainScrollViewer.ViewportWidth > 0 ? MainScrollViewer.ViewportWidth : ActualWidth;
            // Redraws only when marked dirty or when the zoom or viewport width changed since the
            // last draw.
            if (!_rulerVisualDirty && _lastRulerZoom == _zoomLevel && _lastRulerWidth == viewWidth) return;
            _rulerVisualDirty = false;
            _lastRulerZoom = _zoomLevel;
            _lastRulerWidth = viewWidth;

            // Major ticks at least 80 px apart, four minor ticks between them.
            double[] steps = { 0.1, 0.25, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1800, 3600 };
            // Picks the smallest step at least 80 px wide. Example: at pps 50, 1 s is 50 px and
            // too narrow, 2 s is 100 px, so major ticks fall every 2 s and minor ticks every 0.4
            // s.
            double major = steps.FirstOrDefault(s => s * pps >= 80);
            // FirstOrDefault gives 0 when even 3600 s is narrower than 80 px, and the largest step
            // is used in that case.
            if (major <= 0) major = steps[^1];
            // A fifth of the major step. This is why every fifth minor index is a major tick
            // below.
            double minor = major / 5.0;

            // Theme brushes are used when the resources exist, with gray fallbacks otherwise.
            var tickBrush = TryFindResource("PPro_TextMutedBrush") as Brush ?? Brushes.Gray;
            var textBrush = TryFindResource("PPro_TextSecondaryBrush") as Brush ?? Brushes.LightGray;
            var pen = new Pen(tickBrush, 1);
            // Frozen because the pen is reused for every tick and never changed.
            pen.Freeze();
            var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // Text is measured at the monitor's DPI so labels render at the right size.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            using (var dc = _rulerDrawingVisual.RenderOpen())
            {
                // Index of the first minor tick at or before the left edge of the viewport. Ticks
                // are numbered from time 0.
                long first = (long)Math.Floor(viewStart / pps / minor);
                // Index of the last minor tick at or after the right edge, so ticks cut by either
                // edge are still drawn.
                long last = (long)Math.Ceiling((viewStart + viewWidth) / pps / minor);
                // Clamped at 0 so no ticks appear at negative times.
                for (long i = Math.Max(0, first); i <= last; i++)
                {
                    double t = i * minor;
                    // Rounded to a whole pixel and shifted by half a pixel, which puts a 1 px line
                    // on one pixel column instead of blurring it across two.
                    double x = Math.Round(t * pps) + 0.5;
                    // Every fifth minor tick is a major one. Major ticks are 10 px tall, minor
                    // ones 4 px, and both are drawn up from the ruler's bottom edge.
                    bool isMajor = i % 5 == 0;
                    dc.DrawLine(pen, new Point(x, isMajor ? RulerHeight - 10 : RulerHeight - 4), new Point(x, RulerHeight));
                    if (isMajor)
                    {
                        // For sub-second steps a tenths digit from the fraction is appended.
                        // Example: t = 2.5 gives (2.5 % 1) * 10 = 5.
                        string label = major < 1 ? $"{FormatSeconds(t)}.{(int)Math.Round((t % 1) * 10)}" : FormatSeconds(t);
                        var ft = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, textBrush, dpi);
                        // The label sits 3 px right of its tick, at the top of the ruler.
                        dc.DrawText(ft, new Point(x + 3, 0));
                    }
                }
            }
        }

        /// <summary>
        /// Seconds times pixels per second times zoom. Example: 4 s at 100 pps and zoom 1.5 gives x
        /// = 600.
        /// </summary>
        public void UpdatePlayheadPosition()
        {
            // Does nothing until both playhead parts exist.
            if (PlayheadLine == null || PlayheadHead == null) return;
            double x = _playheadSeconds * _pixelsPerSecond * _zoomLevel;
            Canvas.SetLeft(PlayheadLine, x);
            // The line is resized on every call so it follows track additions and height changes.
            PlayheadLine.Height = PlayheadTotalHeight;
            Canvas.SetLeft(PlayheadHead, x);
        }

        /// <summary>Mirror of GotoNextMarker: the last marker before the playhead, wrapping to the last one.</summary>
        public void GotoPreviousMarker()
        {
            // Scans from the end of the list and stops at the first marker more than 0.01 s before
            // the playhead. Sitting on a marker does not count as having passed it.
            for (int i = _markers.Count - 1; i >= 0; i--)
            {
                if (_markers[i] < _playheadSeconds - 0.01)
                {
                    // Example: markers 2, 5 and 9 with the playhead at 5.005 jumps to 2, because 5
                    // is within 0.01 s of the playhead.
                    SetPlayheadSeconds(_markers[i]);
                    return;
                }
            }
            // When no marker qualifies, it wraps to the last marker in the list. With no markers
            // nothing moves.
            if (_markers.Count > 0)
                SetPlayheadSeconds(_markers[_markers.Count - 1]);
        }

        // ── Numbered-track reads of the properties panel's mixer (audio tracks A1, A2, ...) ──
        public string MuteSoloColPrefix => "A";
        /// <summary>
        /// Track numbers are turned into names with the A prefix. Example: 2 reads the mixer row
        /// A2.
        /// </summary>
        public double GetTrackVolumeDb(int trackNumber) => GetTrackVolume(MuteSoloColPrefix + trackNumber);
        /// <summary>
        /// Calls the string overload of the same name with the built track name.
        /// </summary>
        public double GetTrackBalance(int trackNumber) => GetTrackBalance(MuteSoloColPrefix + trackNumber);
        /// <summary>
        /// Calls the string overload, again with the name built from the prefix.
        /// </summary>
        public bool IsTrackMuted(int trackNumber) => IsTrackMuted(MuteSoloColPrefix + trackNumber);
        /// <summary>
        /// Uses IsTrackSolo with the built track name.
        /// </summary>
        public bool IsTrackSoloed(int trackNumber) => IsTrackSolo(MuteSoloColPrefix + trackNumber);

        // ── Snapping ──
        private Rectangle? _snapGuide;

        /// <summary>
        /// Switching snapping off also hides a guide left visible by a drag.
        /// </summary>
        public void ToggleSnapping()
        {
            IsSnappingEnabled = !IsSnappingEnabled;
            if (!IsSnappingEnabled) HideSnapGuide();
            SetStatus(IsSnappingEnabled ? "Snapping enabled." : "Snapping disabled.", "");
        }

        /// <summary>
        /// The guide is created on first use and then shown and moved on each call. It is taken
        /// from PlayheadCanvas only in the sense that it needs that canvas to exist.
        /// </summary>
        private void ShowSnapGuide(double seconds)
        {
            // The guide cannot be shown before PlayheadCanvas exists.
            if (PlayheadCanvas == null) return;
            if (_snapGuide == null)
            {
                // A 1 px wide rectangle that does not take hit tests, so it never catches clicks
                // meant for the clips under it.
                _snapGuide = new Rectangle { Width = 1, Fill = new SolidColorBrush(Color.FromRgb(255, 215, 0)), IsHitTestVisible = false };
                PlayheadCanvas.Children.Add(_snapGuide);
            }
            // Its height is reset on each show to follow the current height of the track area.
            _snapGuide.Height = PlayheadTotalHeight;
            // Placed with the same seconds-to-pixels conversion as the playhead.
            Canvas.SetLeft(_snapGuide, seconds * _pixelsPerSecond * _zoomLevel);
            _snapGuide.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only collapses the guide, so the next ShowSnapGuide reuses it.
        /// </summary>
        private void HideSnapGuide()
        {
            // Does nothing when the guide was never created.
            if (_snapGuide != null) _snapGuide.Visibility = Visibility.Collapsed;
        }

        /// <summary>Edges a moved or trimmed clip snaps to: playhead, markers and the other clips' edges.</summary>
        private IEnumerable<double> SnapTargets(TimelineClip exclude)
        {
            // Time 0 is always a target, so a clip can snap to the start of the timeline.
            yield return 0;
            yield return _playheadSeconds;
            // Every marker is a target, in list order.
            foreach (var m in _markers) yield return m;
            foreach (var c in _clips)
            {
                // && binds tighter than ||: a clip is skipped when it is the moving clip itself,
                // or when both it and the moving clip are selected. Selected clips that move
                // together do not snap to each other.
                if (c == exclude || _selectedClips.Contains(c) && _selectedClips.Contains(exclude)) continue;
                yield return c.StartSeconds;
                // Both edges of every other clip are targets, so clips can butt up against each
                // other from either side.
                yield return c.StartSeconds + c.DurationSeconds;
            }
        }

        /// <summary>
        /// Snaps the start, or else the end, of a clip to the nearest target within 10 px.
        /// snapPosition is the time where the guide line belongs.
        /// </summary>
        private double SnapClipStart(double start, double duration, TimelineClip clip, out double? snapPosition)
        {
            // Stays null when nothing is within range. The caller should then hide the guide.
            snapPosition = null;
            // The 10 px reach is turned into seconds at the current zoom. Example: at 100 pps and
            // zoom 1 the reach is 0.1 s.
            double threshold = 10.0 / (_pixelsPerSecond * _zoomLevel);
            // Only distances strictly below the best so far replace it. On a tie the earlier
            // target in SnapTargets order wins.
            double best = threshold;
            double result = start;
            foreach (double t in SnapTargets(clip))
            {
                double dStart = Math.Abs(start - t);
                // Start snap. Example: start 4.93 with a target at 5 is 0.07 s away, under 0.1, so
                // the result becomes 5.
                if (dStart < best) { best = dStart; result = t; snapPosition = t; }
                double dEnd = Math.Abs(start + duration - t);
                // End snap moves the start so the end lands on t. It is skipped when that would
                // put the start below 0. snapPosition is t, the end, not the new start.
                if (dEnd < best && t - duration >= 0) { best = dEnd; result = t - duration; snapPosition = t; }
            }
            // Clamped at 0 so no path can return a negative start.
            return Math.Max(0, result);
        }

        /// <summary>
        /// Like SnapClipStart, but for a single edge being trimmed. snapped is null when no target
        /// is within 10 px.
        /// </summary>
        private double SnapTrimPoint(double time, TimelineClip clip, out double? snapped)
        {
            snapped = null;
            double threshold = 10.0 / (_pixelsPerSecond * _zoomLevel);
            double best = threshold;
            double result = time;
            foreach (double t in SnapTargets(clip))
            {
                double d = Math.Abs(time - t);
                // Strictly closer targets win, so on a tie the earlier target is kept.
                if (d < best) { best = d; result = t; snapped = t; }
            }
            // Not clamped: the time is returned as given or as the target it snapped to.
            return result;
        }

        // ── Selection ──
        private void AddClipToSelection(TimelineClip clip)
        {
            // Adding the same clip twice has no effect on the list.
            if (!_selectedClips.Contains(clip)) _selectedClips.Add(clip);
            // The first clip added becomes the primary selection through the SelectedClip setter.
            // Later clips only refresh the selection styles.
            if (_selectedClip == null) SelectedClip = clip;
            else UpdateVisualSelectionStyles();
        }

        /// <summary>
        /// Removing a clip that is not selected just refreshes the styles.
        /// </summary>
        private void RemoveClipSelection(TimelineClip clip)
        {
            _selectedClips.Remove(clip);
            // When the primary clip is removed, the first remaining clip takes its place, or null
            // when none is left.
            if (_selectedClip == clip) SelectedClip = _selectedClips.FirstOrDefault();
            else UpdateVisualSelectionStyles();
        }

        /// <summary>
        /// Clears the list before changing the primary clip, so the setter sees an empty selection.
        /// </summary>
        private void DeselectAllClips()
        {
            _selectedClips.Clear();
            if (_selectedClip != null) SelectedClip = null;
            else UpdateVisualSelectionStyles();
        }

        // ── Clipboard, delete, split ──
        public void CopySelectedClips() => CopySelectedClipsToClipboard();
        /// <summary>
        /// Forwards to the single-clip cut method.
        /// </summary>
        public void CutSelectedClips() => CutSelectedClip();
        public void PasteClips() => PasteClipboardClips();

        /// <summary>
        /// ripple picks the delete that closes the gap left behind. Otherwise the plain delete is
        /// used.
        /// </summary>
        public void DeleteSelectedClips(bool ripple = false)
        {
            if (ripple) RippleDeleteSelectedClip();
            else DeleteSelectedClip();
        }

        /// <summary>
        /// Splits at the playhead through the control's own split method.
        /// </summary>
        public void SplitSelectedClipAtPlayhead() => SplitClipAtPlayhead();

        /// <summary>Razor cut of the selected clips at a pixel position of the timeline.</summary>
        private void SplitClipsAtPosition(double xPixels)
        {
            // Pixels to seconds. Example: 300 px at 100 pps and zoom 1 gives 3 s.
            double sec = xPixels / (_pixelsPerSecond * _zoomLevel);
            // Only selected, unlocked clips with the cut more than 0.05 s inside both edges are
            // split.
            var targets = _selectedClips.Where(c => !IsTrackLocked(c.Track) && sec > c.StartSeconds + 0.05 && sec < c.StartSeconds + c.DurationSeconds - 0.05).ToList();
            // When nothing qualifies, the timeline is neither marked changed nor redrawn.
            if (targets.Count == 0) return;
            RaiseTimelineChanged();
            // Each right piece is added to _clips after the split. The list was built before the
            // loop, so new pieces are not cut again.
            foreach (var c in targets) if (SplitSingleClip(c, sec) is { } right) _clips.Add(right);
            RedrawClips();
            // The count covers the clips the cut was tried on. It may exceed the number of actual
            // splits if SplitSingleClip returns null.
            SetStatus($"Split {targets.Count} clip(s) at {FormatSeconds(sec)}.", "");
        }

        /// <summary>
        /// Splits the clip drawn by the given border: at splitT when given, otherwise at the
        /// playhead, or at the middle of the clip when the playhead lies outside it.
        /// </summary>
        private void OnClipSplitRequested(Border clipBorder, int tickMs = 0, double? splitT = null)
        {
            // Does nothing when the border carries no clip or the clip's track is locked.
            if (clipBorder?.DataContext is not TimelineClip clip || IsTrackLocked(clip.Track)) return;
            double end = clip.StartSeconds + clip.DurationSeconds;
            double at = splitT ?? _playheadSeconds;
            // A cut within 0.05 s of an edge moves to the middle of the clip. Example: clip from
            // 10 s lasting 4 s with the playhead at 20 cuts at 12.
            if (at <= clip.StartSeconds + 0.05 || at >= end - 0.05) at = clip.StartSeconds + clip.DurationSeconds / 2.0;
            // Rounds to the tick grid. Example: tickMs 40 and at 12.013 gives round(300.3) = 300,
            // so the cut is at 12.0 s.
            if (tickMs > 0) at = Math.Round(at * 1000.0 / tickMs) * tickMs / 1000.0;
            // Checked again because rounding can push a cut back within 0.05 s of an edge. In that
            // case nothing is split.
            if (at <= clip.StartSeconds + 0.05 || at >= end - 0.05) return;
            RaiseTimelineChanged();
            if (SplitSingleClip(clip, at) is { } right) _clips.Add(right);
            RedrawClips();
        }

        // ── Tracks ──
        public void MoveTrack(string trackName, bool up)
        {
            // Unknown track names are ignored.
            if (!_trackCanvases.TryGetValue(trackName, out var canvas)) return;
            int row = Grid.GetRow(canvas);
            // Up means the row above, row minus 1.
            int targetRow = up ? row - 1 : row + 1;
            // A missing neighbour gives the default entry, whose Key is null.
            var other = _trackCanvases.FirstOrDefault(k => k.Key != trackName && Grid.GetRow(k.Value) == targetRow).Key;
            // A track only swaps with a neighbour of the same type, so video and audio blocks
            // never mix.
            if (other == null || !GetTracksOfSameType(trackName).Contains(other))
            {
                SetStatus("Track " + GetTrackDisplayName(trackName) + " cannot move further.", "");
                return;
            }
            RaiseTimelineChanged();
            // The two canvases swap rows, and the two headers follow below.
            Grid.SetRow(canvas, targetRow);
            Grid.SetRow(_trackCanvases[other], row);
            if (_headerBorders.TryGetValue(trackName, out var h1)) Grid.SetRow(h1, targetRow);
            if (_headerBorders.TryGetValue(other, out var h2)) Grid.SetRow(h2, row);
            // Row definitions stay in place, so heights and the row lookups follow the tracks.
            var tracksRows = TracksCanvasGrid.RowDefinitions;
            // Header rows are handled the same way as track rows, so headers stay level with their
            // tracks.
            var headerRows = TrackHeadersGrid.RowDefinitions;
            (tracksRows[row].Height, tracksRows[targetRow].Height) = (tracksRows[targetRow].Height, tracksRows[row].Height);
            (headerRows[row].Height, headerRows[targetRow].Height) = (headerRows[targetRow].Height, headerRows[row].Height);
            // _canvasRows and _headerRows must point at the row each track now occupies. Otherwise
            // later height changes would resize the wrong row.
            _canvasRows[trackName] = tracksRows[targetRow];
            _canvasRows[other] = tracksRows[row];
            _headerRows[trackName] = headerRows[targetRow];
            _headerRows[other] = headerRows[row];
            RedrawClips();
        }

        /// <summary>
        /// Adds video tracks until the count is reached. Asking for fewer than exist removes none.
        /// </summary>
        private void EnsureVideoTrackCount(int count)
        {
            // Each AddTrack call must grow _videoTracks, or this loop would not end.
            while (_videoTracks.Count < count)
                AddTrack("Video");
        }

        /// <summary>
        /// Adds dropped files to the track of the given canvas. With insertRipple the clips from
        /// the drop point on move right by the total length of the new media first.
        /// </summary>
        private async Task StartIngestAsync(IList<string> files, Canvas trackCanvas, double startSeconds, bool insertRipple)
        {
            // Looks up the track name by its canvas. It is null when the canvas belongs to no
            // track.
            string? track = _trackCanvases.FirstOrDefault(k => k.Value == trackCanvas).Key;
            // The ripple shift only happens with a known track. Otherwise the media is added
            // without moving anything.
            if (insertRipple && track != null)
            {
                double total = 0;
                foreach (var f in files)
                {
                    // Images count as 5 s. Other files are measured with FFmpegHelper, one at a
                    // time, in order.
                    double d = SupportedVideoFormats.IsImageFile(f) ? 5.0 : await FFmpegHelper.GetDurationSecondsAsync(f);
                    // A zero or failed length also counts as 5 s. Example: a 12.4 s video plus an
                    // image shifts later clips by 17.4 s.
                    total += d > 0 ? d : 5.0;
                }
                RaiseTimelineChanged();
                // Clips starting at the drop point or up to 0.01 s before it move as well, so a
                // clip that starts exactly there is pushed right.
                foreach (var c in _clips.Where(c => c.Track == track && c.StartSeconds >= startSeconds - 0.01))
                    c.StartSeconds += total;
            }
            // Runs for every drop, with or without the ripple shift.
            await AddMediaBatchToTimelineAsync(files, startSeconds, track);
        }

        // ── Text clips ──
        private bool IsTextClip(TimelineClip clip) =>
            clip != null && (clip.IsAnimatedText || _textTracks.Contains(clip.Track) || clip.Track.StartsWith("T"));

        /// <summary>Default clip colour of each track kind, looked up by track name.</summary>
        private sealed class TrackColorMap
        {
            /// <summary>
            /// Chosen by the track name's first letter. An empty name gets its own colour, and any
            /// other letter gets the last case.
            /// </summary>
            public Color this[string track] => track.Length == 0 ? Color.FromRgb(59, 130, 246) : track[0] switch
            {
                'T' => Color.FromRgb(124, 58, 237),
                'P' => Color.FromRgb(234, 88, 12),
                'A' => Color.FromRgb(26, 74, 42),
                _ => Color.FromRgb(30, 64, 175)
            };
        }
        /// <summary>
        /// Kept for the whole life of the control. It has no state of its own.
        /// </summary>
        private readonly TrackColorMap _trackColors = new();

        public TimelineClip CreateTextClip(string name, Color color, double startSeconds, double duration, string enterAnimation, string exitAnimation, string text, string track)
        {
            // Raised before the clip exists, the same as in other edits.
            RaiseTimelineChanged();
            // A track that is not a text track is replaced by the first text track, or by T1 when
            // there is none.
            if (!_textTracks.Contains(track))
                track = _textTracks.FirstOrDefault() ?? "T1";
            // The name is the text when there is any text, otherwise the given name.
            var clip = new TimelineClip
            {
                Name = string.IsNullOrEmpty(text) ? name : text,
                Track = track,
                StartSeconds = FindNonOverlappingStart(track, Math.Max(0, startSeconds), duration, null),
                DurationSeconds = duration,
                Background = new SolidColorBrush(color),
                TextFontFamily = "Segoe UI",
                TextFontSize = 36,
                TextColor = "White",
                IsAnimatedText = true,
                TransitionInType = string.IsNullOrEmpty(enterAnimation) ? "None" : enterAnimation,
                TransitionInDuration = string.IsNullOrEmpty(enterAnimation) || enterAnimation == "None" ? 0 : 0.5,
                TransitionOutType = string.IsNullOrEmpty(exitAnimation) ? "None" : exitAnimation,
                TransitionOutDuration = string.IsNullOrEmpty(exitAnimation) || exitAnimation == "None" ? 0 : 0.5
            };
            // Added to the list before the redraw, so the redraw includes it.
            _clips.Add(clip);
            // The new clip becomes the sole primary selection.
            SelectedClip = clip;
            RedrawClips();
            // Its properties are loaded into the panel straight away, so the text can be edited at
            // once.
            FindParent<VideoEditorView>(this)?.PropertiesPanel?.LoadClipProperties(clip);
            return clip;
        }

        /// <summary>
        /// Default is passed on as None.
        /// </summary>
        private void ApplyTextPreset(TimelineClip clip, string preset) =>
            SetTextAnimationPreset(clip, preset == "Default" ? "None" : preset);

        private void ApplyTextAlignment(TimelineClip clip, string alignment) => AlignTextClip(clip, alignment);

        // ── Keyframes ──
        private void AddKeyframeAtPlayhead(TimelineClip clip, string property, double? value = null)
        {
            // Does nothing for a null clip or a locked track.
            if (clip == null || IsTrackLocked(clip.Track)) return;
            // Both clip edges count as inside, so a playhead exactly on the start or end is
            // accepted.
            if (_playheadSeconds < clip.StartSeconds || _playheadSeconds > clip.StartSeconds + clip.DurationSeconds)
            {
                SetStatus("Move the playhead over the clip to add a keyframe.", "");
                return;
            }
            // Position is keyed as its two axes, the names the preview and export read.
            if (property == "Position")
            {
                // For Position the given value is not used. Each axis gets its own keyframe, added
                // by AddKeyframeToClip with only the clip and property name.
                AddKeyframeToClip(clip, "TextPositionX");
                AddKeyframeToClip(clip, "TextPositionY");
                return;
            }
            // The optional value is passed through. null leaves the choice of value to
            // AddKeyframeToClip.
            AddKeyframeToClip(clip, property, null, value);
        }

        private void AddVolumeKeyframeAtPlayhead(TimelineClip clip) => AddKeyframeAtPlayhead(clip, "Volume");
        private void AddAudioPanKeyframeAtPlayhead(TimelineClip clip) => AddKeyframeAtPlayhead(clip, "AudioPan");
        private void AddAudioEqKeyframeAtPlayhead(TimelineClip clip) => AddKeyframeAtPlayhead(clip, "EqMid");
        /// <summary>
        /// Mix is the only audio keyframe here given an explicit value, 100.
        /// </summary>
        private void AddAudioMixKeyframeAtPlayhead(TimelineClip clip) => AddKeyframeAtPlayhead(clip, "AudioEffectMix", 100.0);
        private void AddAudioReverbKeyframeAtPlayhead(TimelineClip clip) => AddKeyframeAtPlayhead(clip, "ReverbMix");
        private void AddAudioPitchKeyframeAtPlayhead(TimelineClip clip) => AddKeyframeAtPlayhead(clip, "PitchShiftSemi");

        /// <summary>
        /// Every audio property that ClearClipAudioKeyframes removes. Keyframes for other
        /// properties are kept.
        /// </summary>
        private static readonly string[] AudioKeyframeProperties = { "Volume", "AudioPan", "EqLow", "EqMid", "EqHigh", "AudioEffectMix", "ReverbMix", "PitchShiftSemi", "NoiseReductionDb", "CompRatio" };

        private void ClearClipAudioKeyframes(TimelineClip clip)
        {
            if (clip == null) return;
            // Raised even when the clip has no audio keyframes to remove.
            RaiseTimelineChanged();
            clip.Keyframes.RemoveAll(k => AudioKeyframeProperties.Contains(k.Property));
            RedrawClips();
            // The properties panel is refreshed so its keyframe buttons match what is left.
            UpdateKeyframeProperties();
        }

        /// <summary>
        /// Finds the owning clip by searching every clip's keyframe list.
        /// </summary>
        private TimelineClip? FindKeyframeClip(ClipKeyframe kf) => _clips.FirstOrDefault(c => c.Keyframes.Contains(kf));

        private void DeleteClipKeyframe(ClipKeyframe kf)
        {
            var clip = FindKeyframeClip(kf);
            // A keyframe no clip owns is ignored, and the timeline is not marked changed.
            if (clip == null) return;
            RaiseTimelineChanged();
            clip.Keyframes.Remove(kf);
            // The selection is cleared when it pointed at the removed keyframe, so it never refers
            // to a keyframe that is gone.
            if (_selectedKeyframe == kf) { _selectedKeyframe = null; _selectedKeyframeClip = null; }
            RedrawClips();
            UpdateKeyframeProperties();
        }

        private void SetClipKeyframeValue(ClipKeyframe kf, double value)
        {
            // Only keyframes that still belong to a clip can be changed.
            if (FindKeyframeClip(kf) == null) return;
            RaiseTimelineChanged();
            kf.Value = value;
            RedrawClips();
            UpdateKeyframeProperties();
        }

        /// <summary>
        /// Refreshes both the keyframed control values and the keyframe buttons in the panel.
        /// Nothing happens without an enclosing editor.
        /// </summary>
        private void UpdateKeyframeProperties()
        {
            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.RefreshKeyframedControlValues();
            editor?.PropertiesPanel?.RefreshAllKeyframeButtons();
        }

        /// <summary>Selects the keyframe of the grid's clip nearest the click, within 6 px.</summary>
        private void OnTimelineClipMouseDown(Grid? clipGrid, MouseButtonEventArgs e)
        {
            // Only grids whose DataContext is a clip are handled.
            if (clipGrid?.DataContext is not TimelineClip clip) return;
            double pps = _pixelsPerSecond * _zoomLevel;
            // The click X inside the clip becomes a time offset from the clip's start.
            double t = e.GetPosition(clipGrid).X / pps;
            // Nearest keyframe by time, across every property.
            var kf = clip.Keyframes.OrderBy(k => Math.Abs(k.TimeOffset - t)).FirstOrDefault();
            // Example: at 100 pps, 6 px is 0.06 s, so a keyframe 0.08 s away is not picked.
            if (kf == null || Math.Abs(kf.TimeOffset - t) * pps > 6.0) return;
            _selectedKeyframe = kf;
            _selectedKeyframeClip = clip;
            // Also makes the keyframe's clip the primary selection. The event is not marked
            // handled, so the clip's own handlers still run.
            if (_selectedClip != clip) SelectedClip = clip;
        }

        private static string FormatDbSimple(double volumePct) => FormatDecibels(volumePct);
        /// <summary>
        /// Both names format the same way through FormatDecibels.
        /// </summary>
        private static string GetVolLabel(double volumePct) => FormatDecibels(volumePct);

        // ── Clip presets ──
        private void ApplyAudioVolume(TimelineClip clip, double volumePercent) => SetClipVolume(clip, volumePercent);

        /// <summary>peakLinear is a linear amplitude, 1.0 being 0 dB.</summary>
        private void NormalizeAudioClip(TimelineClip clip, double peakLinear) =>
            NormalizeClipAudio(clip, 20.0 * Math.Log10(Math.Max(1e-6, peakLinear)));

        /// <summary>
        /// Both lengths are passed through unchanged.
        /// </summary>
        private void ApplyClipFades(TimelineClip clip, double fadeIn, double fadeOut) => SetClipFades(clip, fadeIn, fadeOut);
        private void ApplyPanPreset(TimelineClip clip, double pan) => SetClipPan(clip, pan);
        private void ClearAudioFxPreset(TimelineClip clip) => ApplyAudioEffectPreset(clip, "None");

        /// <summary>
        /// Menu preset keys are mapped to effect names. Two presets also pass extra numbers on to
        /// ApplyAudioEffectPreset.
        /// </summary>
        private void ApplyAudioDspEffectPreset(TimelineClip clip, string preset)
        {
            switch (preset)
            {
                case "VocalClarity": ApplyAudioEffectPreset(clip, "Vocal Clarity"); break;
                case "NoiseSuppression": ApplyAudioEffectPreset(clip, "Noise Suppression"); break;
                case "HallReverb": ApplyAudioEffectPreset(clip, "Cathedral Reverb"); break;
                case "WarmRoomReverb": ApplyAudioEffectPreset(clip, "Studio Reverb", 25.0, 35.0); break;
                case "Echo300msDelay": ApplyAudioEffectPreset(clip, "Echo / Delay", 300.0, 0.4); break;
                case "CompLimLeveler": ApplyAudioEffectPreset(clip, "Compressor & Limiter"); break;
                case "DeepMalePitch": ApplyAudioEffectPreset(clip, "Deep Voice"); break;
                case "HeliumPitch": ApplyAudioEffectPreset(clip, "Helium Voice"); break;
                case "PresenceHighEQ": ApplyAudioEffectPreset(clip, "Treble Boost"); break;
                case "ResonantLowEQ": ApplyAudioEffectPreset(clip, "Bass Boost"); break;
                // An unknown key removes the effect, the same as choosing None.
                default: ApplyAudioEffectPreset(clip, "None"); break;
            }
        }

        /// <summary>Limits the clip's audio effect to the given length from the playhead; 0 means the whole clip.</summary>
        private void ApplyAudioScope_Click(TimelineClip clip, double seconds)
        {
            // Zero or negative covers the whole clip, and a positive length is measured from the
            // playhead.
            if (seconds <= 0) SetAudioEffectFullDuration(clip);
            else SetAudioEffectAtPlayhead(clip, seconds);
        }

        private void SetAudioScopeIn_Click(TimelineClip clip)
        {
            if (clip == null) return;
            // Playhead position inside the clip, clamped to the clip's length.
            double offset = Math.Clamp(_playheadSeconds - clip.StartSeconds, 0, clip.DurationSeconds);
            // The current scope's end. A scope length of 0 means the whole clip, so the end is
            // then the clip's end.
            double oldEnd = clip.AudioEffectDuration > 0 ? clip.AudioEffectStartOffset + clip.AudioEffectDuration : clip.DurationSeconds;
            // Keeps the old end and moves only the start. At least 0.1 s is kept. Example: clip at
            // 10 s lasting 8 s, playhead 13, scope 1 to 5 gives start 3 and length 3.
            SetAudioEffectScope(clip, offset, Math.Max(0.1, oldEnd - offset));
        }

        private void SetAudioScopeOut_Click(TimelineClip clip)
        {
            if (clip == null) return;
            // The new end is the playhead's position inside the clip, clamped to the clip.
            double end = Math.Clamp(_playheadSeconds - clip.StartSeconds, 0, clip.DurationSeconds);
            // A playhead before the old start pulls the start back to it, and the 0.1 s minimum
            // applies.
            double start = Math.Min(clip.AudioEffectStartOffset, end);
            SetAudioEffectScope(clip, start, Math.Max(0.1, end - start));
        }

        private void ApplyImageFilterPreset(TimelineClip clip, string preset)
        {
            if (clip == null) return;
            // Menu keys are mapped to the panel's preset names. Unknown keys are passed through
            // unchanged.
            string name = preset switch
            {
                "CinematicTealOrange" => "Teal Orange",
                "FilmNoir" => "Film Noir",
                "GoldenHour" => "Golden Hour",
                "NordicCold" => "Nordic Cold",
                "Retro70s" => "Retro 70s",
                _ => preset
            };
            // Applied at strength 1.0. Nothing happens without an editor parent.
            FindParent<VideoEditorView>(this)?.PropertiesPanel?.ApplyFilterPresetByName(clip, name, 1.0);
        }

        /// <summary>Sets a still transform: scale as a factor of 1, offsets in canvas units, rotation in degrees.</summary>
        private void ApplyImagePreset(TimelineClip clip, double scale, double offsetX, double offsetY, double rotation)
        {
            if (clip == null) return;
            RaiseTimelineChanged();
            // Keyframes for the same properties are removed first, so the new still values are not
            // overridden by animation.
            clip.Keyframes.RemoveAll(k => k.Property == "Scale" || k.Property == "TextPositionX" || k.Property == "TextPositionY" || k.Property == "Rotation");
            // Stored as a percentage. Example: 1.25 becomes 125 and the status reads 125%.
            clip.Scale = scale * 100.0;
            clip.TextPositionX = offsetX;
            clip.TextPositionY = offsetY;
            clip.Rotation = rotation;
            RefreshAfterTransform($"Transform set to {scale * 100:0}%.");
        }

        /// <summary>Animates scale (factors of 1) and position from the clip's start to its end.</summary>
        private void ApplyKenBurnsPreset(TimelineClip clip, double startScale, double endScale, double startX, double startY, double endX, double endY)
        {
            if (clip == null) return;
            // When start and end match on every axis, the static motion preset is used instead of
            // keyframes.
            if (startScale == endScale && startX == endX && startY == endY)
            {
                ApplyKenBurnsMotion(clip, "Static");
                return;
            }
            RaiseTimelineChanged();
            clip.Keyframes.RemoveAll(k => k.Property == "Scale" || k.Property == "TextPositionX" || k.Property == "TextPositionY");
            // Keyframes sit at offset 0 and at the clip's full length, so the motion spans the
            // whole clip.
            double d = clip.DurationSeconds;
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "Scale", Value = startScale * 100.0 });
            clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "Scale", Value = endScale * 100.0 });
            // An axis gets keyframes only when at least one of its ends is non-zero.
            if (startX != 0 || endX != 0)
            {
                clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "TextPositionX", Value = startX });
                clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "TextPositionX", Value = endX });
            }
            if (startY != 0 || endY != 0)
            {
                clip.Keyframes.Add(new ClipKeyframe { TimeOffset = 0.0, Property = "TextPositionY", Value = startY });
                clip.Keyframes.Add(new ClipKeyframe { TimeOffset = d, Property = "TextPositionY", Value = endY });
            }
            RefreshAfterTransform("Ken Burns motion applied.");
        }

        /// <summary>
        /// Redraws, refreshes the preview and the keyframed controls, flushes the undo state, and
        /// then shows the status.
        /// </summary>
        private void RefreshAfterTransform(string status)
        {
            RedrawClips();
            var editor = FindParent<VideoEditorView>(this);
            editor?.PreviewArea?.ForceRefreshRender();
            editor?.PropertiesPanel?.RefreshKeyframedControlValues();
            editor?.FlushUndoState();
            SetStatus(status, "");
        }

        private void ResetClipColorGrading(TimelineClip clip) => ResetClipColor(clip);

        /// <summary>
        /// Presets are a transition type followed by In or Out. Example: FadeIn gives Fade at the
        /// start, and FadeOut gives Fade at the end.
        /// </summary>
        private void ApplyTransitionPreset(TimelineClip clip, string preset)
        {
            if (clip == null) return;
            bool isIn = preset.EndsWith("In");
            string type = preset.Substring(0, preset.Length - (isIn ? 2 : 3));
            // Added with a length of 1.0.
            AddTransitionToClip(clip, type, isIn, 1.0);
        }

        private void ChangeClipSpeed(TimelineClip clip, double speed) => SetClipSpeed(clip, speed);

        /// <summary>
        /// Selects the clip first, because the toggle acts on the selected clip.
        /// </summary>
        private void ToggleClipEnable(TimelineClip clip)
        {
            if (clip == null) return;
            SelectedClip = clip;
            ToggleSelectedClipEnabled();
        }

        private void FreezeFrameAtPlayhead(TimelineClip clip)
        {
            // A null clip keeps the current selection and freezes whatever is selected.
            if (clip != null) SelectedClip = clip;
            FreezeSelectedClipAtPlayhead();
        }

        // ── Panels and dialogs the clip menus open ──
        private TimelineClip? MenuClip => _selectedClip;

        private void AudioMasteringEditor_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) FocusAudioEffectsPanel(c); }
        private void AudioMixer_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) FocusTrackMixer(c); }
        private void ShowVstHostWindow(TimelineClip clip) => FocusAudioPlugins(clip);
        private void EditAudioProperty_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) PromptAdjustVolume(c); }
        private void ApplyClipFade_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) PromptFadeInOut(c); }
        private void EnhanceAudio_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) PromptEnhanceAudio(c); }
        private void ColorGrading_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) FocusColorGrading(c); }
        private void ApplyImageFilter_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) FocusActiveFXPanel(c); }
        private void RemoveBackground_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) PromptRemoveBackground(c); }
        private void UpscaleVideo_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) PromptEnhanceVisuals(c); }
        private void FlipImageHorizontal_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) FlipClipHorizontal(c); }
        private void RotateImage90_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) RotateClip(c, 90); }
        private void Rotate270_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) RotateClip(c, 270); }
        private void OpenClipPropertiesPanel_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) PromptChangeClipDuration(c); }
        private void OpenImagePropertiesPanel_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) FocusTransformProperties(c); }
        private void OpenTextEditor_Click(object sender, RoutedEventArgs e) { if (MenuClip is { } c) FocusTextProperties(c); }
        private void CreateCompoundClip_Click(object sender, RoutedEventArgs e) => CreateCompoundClip();
        private void DecomposeCompoundClip_Click(object sender, RoutedEventArgs e) => DecomposeCompoundClip();
        private void ShowSpeedControlDialog() => PromptSpeedSelectedClip();
        private void ShowSceneCutDetectionDialog(TimelineClip clip) => PromptSplitScenes(clip);
        private void ShowAudioExtractionMuxingDialog(TimelineClip clip) => ExtractAudioFromClip(clip);
        private void ShowAutoCaptionsDialog(TimelineClip clip) => PromptGenerateCaptions(clip);
        private void ShowSpeechToTextDialog(TimelineClip clip) => PromptTranscript(clip);

        /// <summary>
        /// Finds the clip from the menu that raised the event, not from the selection.
        /// </summary>
        private void RemoveAudioEffectFromClipMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ApplyAudioEffectPreset(clip, "None");
        }

        /// <summary>
        /// Applies the named effect to the menu's clip. It does nothing when the menu has no clip.
        /// </summary>
        private void MenuAudioEffect(object sender, string effectName)
        {
            if (TryGetClipFromMenuOwner(sender) is TimelineClip clip) ApplyAudioEffectPreset(clip, effectName);
        }

        private void ClipMenu_AudioBass_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Bass Boost");
        private void ClipMenu_AudioTreble_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Treble Boost");
        private void ClipMenu_AudioReverb_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Studio Reverb");
        private void ClipMenu_AudioComp_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Compressor & Limiter");
        private void ClipMenu_AudioDenoise_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Noise Suppression");
        private void ClipMenu_AudioEnhance_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Vocal Clarity");
        private void ClipMenu_AudioNone_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "None");
        private void VidMenu_AudioBass_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Bass Boost");
        private void VidMenu_AudioTreble_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Treble Boost");
        private void VidMenu_AudioReverb_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Studio Reverb");
        private void VidMenu_AudioComp_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Compressor & Limiter");
        private void VidMenu_AudioDenoise_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Noise Suppression");
        private void VidMenu_AudioEnhance_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "Vocal Clarity");
        private void VidMenu_AudioNone_Click_Impl(object sender, RoutedEventArgs e) => MenuAudioEffect(sender, "None");

        /// <summary>
        /// Like the audio items, these find the clip from the menu owner and do nothing when there
        /// is none.
        /// </summary>
        private void ClipMenu_ColorGrade_Click_Impl(object sender, RoutedEventArgs e) { if (TryGetClipFromMenuOwner(sender) is TimelineClip c) FocusColorGrading(c); }
        private void ClipMenu_TextProps_Click_Impl(object sender, RoutedEventArgs e) { if (TryGetClipFromMenuOwner(sender) is TimelineClip c) FocusTextProperties(c); }
        private void ClipMenu_TransformProps_Click_Impl(object sender, RoutedEventArgs e) { if (TryGetClipFromMenuOwner(sender) is TimelineClip c) FocusTransformProperties(c); }
    }
}
