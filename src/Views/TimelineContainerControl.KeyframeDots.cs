/*
 * Builds an overlay for one timeline clip: a volume envelope, fade curves with drag handles, an
 * audio-effect region bar or badge, and diamond markers for its keyframes, each with mouse and
 * context-menu editing. RedrawKeyframeDots finds or creates a canvas tagged "KeyframesCanvas"
 * inside the clip's grid and clears it. It then adds elements in a fixed order, so later ones are
 * drawn on top and are hit first. Most edits write straight into the TimelineClip and, on release
 * or menu click, call RedrawKeyframeDots again with the same captured width, height and
 * effectivePPS, then raise ProjectDirty. Drag start points and original values live in class
 * fields shared by the handlers, while each element's is-dragging flag is a captured local.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using PeltaTix.Helpers;
using Path = System.Windows.Shapes.Path;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Rebuilds the clip's overlay from scratch on every call; effectivePPS converts seconds to
        /// pixels (x = seconds × effectivePPS). Width, height and effectivePPS are captured by
        /// every handler below, so a redraw started from a handler reuses the values of the draw
        /// that created it.
        /// </summary>
        private void RedrawKeyframeDots(TimelineClip clip, Grid? clipGrid, double width, double height, double effectivePPS)
        {
            // Without a grid there is nowhere to draw, so nothing is created or wired.
            if (clipGrid == null) return;

            // 1. Find or create our dedicated, strictly isolated Keyframe Canvas
            Canvas? kfsCanvas = null;
            // Looks up the overlay canvas by its string Tag, so repeated calls reuse one canvas
            // per grid instead of stacking new ones.
            for (int i = 0; i < clipGrid.Children.Count; i++)
            {
                if (clipGrid.Children[i] is Canvas canvas && canvas.Tag as string == "KeyframesCanvas")
                {
                    kfsCanvas = canvas;
                    break;
                }
            }

            // Clean up old, non-isolated UI elements directly inside the ClipGrid (legacy UI)
            for (int i = clipGrid.Children.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not shift the indices still to visit. Only Path
                // children placed directly in the grid with a horizontal-resize or move cursor are
                // removed; markers drawn by this method live inside the overlay canvas and are not
                // touched here.
                if (clipGrid.Children[i] is Path path)
                {
                    if (path.Cursor == Cursors.SizeWE || path.Cursor == Cursors.SizeAll)
                    {
                        clipGrid.Children.RemoveAt(i);
                    }
                }
            }

            // Create dedicated canvas if missing
            if (kfsCanvas == null)
            {
                // A null Background leaves the canvas's empty areas out of hit testing, so clicks
                // between markers still reach the clip grid underneath while the child shapes stay
                // clickable.
                kfsCanvas = new Canvas
                {
                    Tag = "KeyframesCanvas",
                    Background = null,
                    IsHitTestVisible = true
                };
                // When added, the new canvas is the grid's last child, so it is drawn above the
                // children already there.
                clipGrid.Children.Add(kfsCanvas);
            }
            else
            {
                // Clearing discards every element from the previous draw, so each call starts from
                // an empty canvas and no marker is duplicated.
                kfsCanvas.Children.Clear();
            }

            // A track identifier beginning with "A" marks an audio track; the comparison is
            // case-sensitive.
            bool isAudioTrack = clip.Track.StartsWith("A");

            // Volume keyframes are kept apart because they are drawn at a height set by their
            // value, while all other properties share one row near the bottom; both lists are
            // sorted by time.
            var volKfs = clip.Keyframes.Where(k => k.Property == "Volume").OrderBy(k => k.TimeOffset).ToList();
            var otherKfs = clip.Keyframes.Where(k => k.Property != "Volume").OrderBy(k => k.TimeOffset).ToList();

            // The envelope and fade tools appear for audio tracks, clips with recorded peaks,
            // clips that already have volume keyframes or fades, and clips whose file passes
            // SupportedVideoFormats.IsVideoFile. && binds tighter than ||, so RecordedPeaks is
            // null-checked before Count is read.
            bool isAudioBarVisual = isAudioTrack || clip.RecordedPeaks != null && clip.RecordedPeaks.Count > 0 || (volKfs.Count > 0 || clip.FadeInDuration > 0 || clip.FadeOutDuration > 0) || SupportedVideoFormats.IsVideoFile(clip.FilePath);

            double chartTop = 6;
            // The chart runs from 6 px down to 8 px above the bottom, but it is never shorter than
            // 12 px. For height 60, chartBottom is 52, availH 46 and yUnityGain 29. For height 20,
            // chartBottom is held at 18 and availH at 12.
            double chartBottom = Math.Max(chartTop + 12, height - 8);
            double availH = chartBottom - chartTop;
            double yUnityGain = chartBottom - 0.5 * availH; // 100% volume at center (50% height)

            // 2. Draw Waveform Volume Envelope on Canvas (behind keyframe markers)
            Polyline? volPolyline = null;
            // These stay null for clips without the audio visual; the local helpers declared at
            // the end test them before use.
            Polygon? envPolygon = null;
            Polyline? hitPolyline = null;

            Border? clipBorder = clip.VisualBorder;

            // Children in this block are added in paint order: baseline, filled area, visible
            // line, wide hit line, fade fills, then fade handles. Later children are drawn above
            // earlier ones.
            if (isAudioBarVisual)
            {
                // Unity Gain Baseline (100% Volume)
                var unityLine = new Line
                {
                    X1 = 0,
                    Y1 = yUnityGain,
                    X2 = width,
                    Y2 = yUnityGain,
                    Stroke = new SolidColorBrush(Color.FromArgb(50, 255, 215, 0)), // faint gold baseline
                    StrokeDashArray = new DoubleCollection { 3.0, 3.0 },
                    StrokeThickness = 1.0,
                    IsHitTestVisible = false,
                    ToolTip = "Unity Gain Baseline (0 dB / 100%)"
                };
                // The dashed 100 percent line ignores hit tests, so it never blocks the envelope
                // under the pointer.
                kfsCanvas.Children.Add(unityLine);

                // Filled volume envelope area polygon
                envPolygon = new Polygon
                {
                    Fill = new LinearGradientBrush(
                        Color.FromArgb(42, 255, 215, 0),
                        Color.FromArgb(6, 255, 215, 0),
                        new Point(0, 0), new Point(0, 1)),
                    IsHitTestVisible = false
                };
                // The polygon and polyline start empty. UpdateNativeVolPolyline sets their points
                // and hands one point collection to both the visible line and the hit line.
                kfsCanvas.Children.Add(envPolygon);

                // Volume envelope polyline
                volPolyline = new Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(255, 215, 0)),
                    StrokeThickness = 1.8,
                    StrokeLineJoin = PenLineJoin.Round,
                    IsHitTestVisible = false
                };
                kfsCanvas.Children.Add(volPolyline);

                // Wide transparent hit-test payload for interactive Volume Line Editing
                hitPolyline = new Polyline
                {
                    Stroke = Brushes.Transparent,
                    StrokeThickness = 14.0,
                    StrokeLineJoin = PenLineJoin.Round,
                    Cursor = Cursors.SizeNS,
                    IsHitTestVisible = true
                };

                // Runs before hitPolyline joins the canvas, so the lines and the filled area
                // already carry points on first display. A local function can be called before its
                // declaration, and it reads the variables assigned above.
                UpdateNativeVolPolyline();

                // Wire Drag-to-Adjust Volume Line (2D mouse gestures)
                bool isDraggingVolLine = false;
                // Hovering the 14 px transparent hit line thickens the visible 1.8 px line,
                // because the thin line itself takes no hit tests.
                hitPolyline.MouseEnter += Clip_MouseEnter;
                hitPolyline.MouseLeave += Clip_MouseLeave;
                // With no volume keyframes, the tooltip shows the clip-wide volume as a percent
                // and in decibels through FormatDbSimple.
                hitPolyline.ToolTip = volKfs.Count > 0 
                    ? "Volume Envelope (Click to add keyframe point, Right-click for audio presets)"
                    : $"Volume: {clip.Volume:F0}% ({FormatDbSimple(clip.Volume)})\nDrag Up/Down to adjust volume, Click/Double-click to add keyframe";

                // A press arms the drag and stores the start point, in control coordinates, and
                // the clip's volume in shared fields that the move and release handlers read.
                hitPolyline.MouseLeftButtonDown += (sender, e) =>
                {
                    if (hitPolyline == null) return;
                    isDraggingVolLine = true;
                    _dragStartPoint = e.GetPosition(this);
                    _origVol = clip.Volume;

                    // A double-click adds a keyframe at the pointer height without capturing the
                    // mouse. A single press captures the mouse, so moves and the release keep
                    // reaching the hit line after the pointer leaves its 14 px band.
                    if (e.ClickCount == 2)
                    {
                        AddVolumeKeyframeAtCursor();
                        e.Handled = true;
                    }
                    else
                    {
                        hitPolyline.CaptureMouse();
                        e.Handled = true;
                    }
                };

                hitPolyline.MouseMove += (sender, e) =>
                {
                    if (hitPolyline == null) return;
                    if (isDraggingVolLine)
                    {
                        var currentPoint = e.GetPosition(this);
                        double dY = _dragStartPoint.Y - currentPoint.Y; // Dragging UP increases gain
                        // Vertical travel maps to volume at 200 percent per chart height, the same
                        // scale used to place keyframe dots. With availH 46, dragging up 23 px
                        // from 100 gives 200. The result is clamped to 0–200.
                        double newVol = Math.Clamp(_origVol + (dY / Math.Max(1, availH)) * 200.0, 0, 200);
                        clip.Volume = newVol;

                        // Only the tooltip and the polyline refresh while dragging. A full redraw
                        // here would clear the canvas and remove the captured hit line in the
                        // middle of the drag.
                        int previewPct = (int)Math.Round(clip.Volume);
                        hitPolyline.ToolTip = $"Volume: {previewPct}% ({FormatDbSimple(clip.Volume)})\nDrag up/down to adjust · Ctrl+Click to add keyframe";

                        // Live native polyline update
                        UpdateNativeVolPolyline();
                    }
                    e.Handled = true;
                };

                // On release, under 4 px of total travel counts as a click and creates a keyframe.
                // Longer travel is a finished volume drag, whose value the move handler has
                // already written.
                hitPolyline.MouseLeftButtonUp += (sender, e) =>
                {
                    if (hitPolyline == null) return;
                    if (isDraggingVolLine)
                    {
                        isDraggingVolLine = false;
                        hitPolyline.ReleaseMouseCapture();
                        // Travel is measured in control coordinates, the same space the press
                        // recorded.
                        double dragDist = (_dragStartPoint - e.GetPosition(this)).Length;

                        if (dragDist < 4.0)
                        {
                            // Ctrl+Click align keyframe creation (always add keyframe!)
                            if (Keyboard.Modifiers == ModifierKeys.Control)
                            {
                                AddVolumeKeyframeAtCursor();
                            }
                            else
                            {
                                // Regular click: Add volume keyframe at the clicked X coordinate
                                double clickX = e.GetPosition(clipGrid).X;
                                // The click position in grid pixels becomes seconds: x 150 at 50
                                // px/s gives 3.0 s, clamped to the clip's duration. The keyframe
                                // value is the clip-wide volume clamped to 0–200, not the height
                                // under the pointer.
                                double clickTime = clickX / Math.Max(1, effectivePPS);

                                var kf = new ClipKeyframe
                                {
                                    TimeOffset = Math.Max(0, Math.Min(clickTime, clip.DurationSeconds)),
                                    Property = "Volume",
                                    Value = Math.Max(0, Math.Min(200, clip.Volume))
                                };

                                // Any volume keyframe within 0.05 s of the new one is removed
                                // first, so a click replaces a nearby point instead of stacking
                                // two. For example, a point at 3.03 s is replaced by a new one at
                                // 3.00 s.
                                var volKfsList = clip.Keyframes.Where(k => k.Property == "Volume" && Math.Abs(k.TimeOffset - kf.TimeOffset) <= 0.05).ToList();
                                foreach (var old in volKfsList)
                                {
                                    clip.Keyframes.Remove(old);
                                }
                                clip.Keyframes.Add(kf);
                                // The new keyframe becomes the selection, which the redraw below
                                // paints white with a red outline.
                                _selectedKeyframe = kf;
                            }
                            e.Handled = true;
                        }
                        else
                        {
                            e.Handled = true;
                        }

                        // The redraw rebuilds every marker, including a new hit line; the old
                        // handlers stay attached only to removed elements.
                        UpdateNativeVolPolyline();
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        UpdateKeyframeProperties();
                        ProjectDirty?.Invoke();
                    }
                    else
                    {
                        e.Handled = true;
                    }
                };

                // Volume Line Context Menu (right-click on the envelope)
                var volContextMenu = new ContextMenu { Style = TryFindResource("ModernContextMenuStyle") as Style };

                // Each menu action runs through local helpers that capture this clip and the
                // drawing size, so a menu always acts on the clip it was built for.
                var addVolKfMenuItem = new MenuItem { Header = "Add Volume Keyframe at Cursor" };
                addVolKfMenuItem.Click += (s, e) => AddVolumeKeyframeAtCursor();
                volContextMenu.Items.Add(addVolKfMenuItem);

                var addPanKfMenuItem = new MenuItem { Header = "Add Pan Keyframe at Cursor" };
                addPanKfMenuItem.Click += (s, e) => AddPanKeyframeAtCursor();
                volContextMenu.Items.Add(addPanKfMenuItem);
                volContextMenu.Items.Add(new Separator());

                var duckingMenuItem = new MenuItem { Header = "Audio Ducking (-6 dB / 50% for Background Music)" };
                // Presets pass a percent on the same 0–200 scale as the envelope to SetClipVolume.
                duckingMenuItem.Click += (s, e) => SetVolumePreset(50);
                volContextMenu.Items.Add(duckingMenuItem);

                var boostMenuItem = new MenuItem { Header = "Boost Dialog (+3 dB / 140%)" };
                boostMenuItem.Click += (s, e) => SetVolumePreset(140);
                volContextMenu.Items.Add(boostMenuItem);

                var normalMenuItem = new MenuItem { Header = "Reset to Normal (100% / 0 dB)" };
                normalMenuItem.Click += (s, e) => SetVolumePreset(100);
                volContextMenu.Items.Add(normalMenuItem);

                var muteMenuItem = new MenuItem { Header = "Mute Segment (0% / -∞ dB)" };
                muteMenuItem.Click += (s, e) => SetVolumePreset(0);
                volContextMenu.Items.Add(muteMenuItem);
                volContextMenu.Items.Add(new Separator());

                var fadeInMenuItem = new MenuItem { Header = "Apply Fade In (1.0s)" };
                // Each fade preset changes one side and passes the other side's current duration
                // unchanged to SetClipFades.
                fadeInMenuItem.Click += (s, e) => ApplyFadeInPreset(1.0);
                volContextMenu.Items.Add(fadeInMenuItem);

                var fadeOutMenuItem = new MenuItem { Header = "Apply Fade Out (1.0s)" };
                fadeOutMenuItem.Click += (s, e) => ApplyFadeOutPreset(1.0);
                volContextMenu.Items.Add(fadeOutMenuItem);

                // The clear item exists only when volume keyframes were present at draw time. Its
                // handler queries the clip again, so it also removes volume keyframes added after
                // the menu was built.
                if (volKfs.Count > 0)
                {
                    volContextMenu.Items.Add(new Separator());
                    var clearVolKfsMenuItem = new MenuItem { Header = "Clear All Volume Keyframes" };
                    clearVolKfsMenuItem.Click += (s, e) =>
                    {
                        var volKfsList = clip.Keyframes.Where(k => k.Property == "Volume").ToList();
                        foreach (var volKf in volKfsList)
                        {
                            clip.Keyframes.Remove(volKf);
                        }
                        UpdateNativeVolPolyline();
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        UpdateKeyframeProperties();
                        ProjectDirty?.Invoke();
                    };
                    volContextMenu.Items.Add(clearVolKfsMenuItem);
                }

                hitPolyline.ContextMenu = volContextMenu;
                // The hit line is added after the filled area and the visible line, so it sits
                // above them and receives their clicks.
                kfsCanvas.Children.Add(hitPolyline);

                // 3. Draw Fade In/Out Draggable Bezier Curves and Handles inside kfsCanvas
                double maxFadeW = width * 0.48;
                // Each fade is drawn no wider than 48% of the clip, so the two sides cannot
                // overlap. At width 500, a fade shows at most 240 px even when its duration times
                // effectivePPS is larger.
                double fadeInW = Math.Max(0, Math.Min(maxFadeW, clip.FadeInDuration * effectivePPS));
                // Fades of 0.05 s or less, or under 2 px wide, draw no fill. The handle below is
                // still added, so a zero fade can be dragged open.
                if (clip.FadeInDuration > 0.05 && fadeInW > 2)
                {
                    var fadeInFill = new StreamGeometry();
                    using (var ctx = fadeInFill.Open())
                    {
                        // The figure starts at the bottom-left corner, rises along the left edge,
                        // curves along the top to the fade end and closes back to the start,
                        // giving a shaded corner. No segment is stroked, so only the translucent
                        // fill shows.
                        ctx.BeginFigure(new Point(0, chartBottom), isFilled: true, isClosed: true);
                        ctx.LineTo(new Point(0, chartTop), isStroked: false, isSmoothJoin: false);
                        ctx.QuadraticBezierTo(new Point(fadeInW * 0.4, chartTop), new Point(fadeInW, chartTop), isStroked: false, isSmoothJoin: true);
                        ctx.LineTo(new Point(0, chartBottom), isStroked: false, isSmoothJoin: false);
                    }
                    // Freezing makes the finished geometry read-only, so WPF does not track it for
                    // changes.
                    fadeInFill.Freeze();

                    var fadeInPath = new Path
                    {
                        Data = fadeInFill,
                        Fill = new SolidColorBrush(Color.FromArgb(45, 56, 189, 248)),
                        IsHitTestVisible = false
                    };
                    kfsCanvas.Children.Add(fadeInPath);
                }

                // The handle stays at least 2 px in from the edge, so it remains reachable at zero
                // fade. With a 2 s fade at 50 px/s, its centre sits at 100 px, which gives Left 95
                // for the 10 px ellipse.
                double fadeInHandleLeft = Math.Max(2, fadeInW);
                var fadeInHandle = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                    Stroke = Brushes.White,
                    StrokeThickness = 1.2,
                    Cursor = Cursors.SizeWE,
                    ToolTip = $"Fade In: {clip.FadeInDuration:F1}s\nDrag horizontally to adjust fade-in curve"
                };
                Canvas.SetLeft(fadeInHandle, fadeInHandleLeft - 5);
                Canvas.SetTop(fadeInHandle, chartTop - 2);

                // Wire Fade In Handle dragging
                bool isDraggingFadeIn = false;
                // The press stores the shared start point and the original fade-in duration. Each
                // move computes from these rather than from the previous move, so rounding does
                // not build up.
                fadeInHandle.MouseLeftButtonDown += (sender, e) =>
                {
                    isDraggingFadeIn = true;
                    fadeInHandle.CaptureMouse();
                    _dragStartPoint = e.GetPosition(this);
                    _origFadeInDur = clip.FadeInDuration;
                    e.Handled = true;
                };
                fadeInHandle.MouseMove += (sender, e) =>
                {
                    if (isDraggingFadeIn)
                    {
                        var currentPoint = e.GetPosition(this);
                        double deltaX = currentPoint.X - _dragStartPoint.X;
                        // Moving right lengthens the fade by pixels divided by effectivePPS: +50
                        // px at 50 px/s adds 1 s. The result is held between 0 and half the clip's
                        // duration and rounded to hundredths. The handle does not move until the
                        // release redraws it.
                        double newDur = Math.Max(0, Math.Min(clip.DurationSeconds / 2, _origFadeInDur + (deltaX / Math.Max(1, effectivePPS))));
                        clip.FadeInDuration = Math.Round(newDur, 2);
                        fadeInHandle.ToolTip = $"Fade In: {clip.FadeInDuration:F1}s\nDrag horizontally to adjust fade-in curve";
                    }
                    e.Handled = true;
                };
                fadeInHandle.MouseLeftButtonUp += (sender, e) =>
                {
                    if (isDraggingFadeIn)
                    {
                        isDraggingFadeIn = false;
                        fadeInHandle.ReleaseMouseCapture();
                        // Only the release rebuilds the overlay, which moves the handle and
                        // redraws the fill at the new duration.
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        ProjectDirty?.Invoke();
                        e.Handled = true;
                    }
                };
                kfsCanvas.Children.Add(fadeInHandle);

                // Fade Out Curve
                double fadeOutW = Math.Max(0, Math.Min(maxFadeW, clip.FadeOutDuration * effectivePPS));
                // Mirrors the fade-in, measured leftward from the right edge, with the same 0.05 s
                // and 2 px thresholds.
                if (clip.FadeOutDuration > 0.05 && fadeOutW > 2)
                {
                    var fadeOutFill = new StreamGeometry();
                    using (var ctx = fadeOutFill.Open())
                    {
                        // The figure starts at the bottom-right corner, so the shaded corner grows
                        // leftward from the clip's end.
                        ctx.BeginFigure(new Point(width, chartBottom), isFilled: true, isClosed: true);
                        ctx.LineTo(new Point(width - fadeOutW, chartTop), isStroked: false, isSmoothJoin: false);
                        ctx.QuadraticBezierTo(new Point(width - fadeOutW * 0.4, chartTop), new Point(width, chartTop), isStroked: false, isSmoothJoin: true);
                        ctx.LineTo(new Point(width, chartBottom), isStroked: false, isSmoothJoin: false);
                    }
                    fadeOutFill.Freeze();

                    var fadeOutPath = new Path
                    {
                        Data = fadeOutFill,
                        Fill = new SolidColorBrush(Color.FromArgb(45, 56, 189, 248)),
                        IsHitTestVisible = false
                    };
                    kfsCanvas.Children.Add(fadeOutPath);
                }

                // Keeps the handle at least 2 px inside the right edge. With width 500 and a 100
                // px fade, its centre sits at 400.
                double fadeOutHandleLeft = Math.Min(width - 2, width - fadeOutW);
                var fadeOutHandle = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                    Stroke = Brushes.White,
                    StrokeThickness = 1.2,
                    Cursor = Cursors.SizeWE,
                    ToolTip = $"Fade Out: {clip.FadeOutDuration:F1}s\nDrag horizontally to adjust fade-out curve"
                };
                Canvas.SetLeft(fadeOutHandle, fadeOutHandleLeft - 5);
                Canvas.SetTop(fadeOutHandle, chartTop - 2);

                // Wire Fade Out Handle dragging
                bool isDraggingFadeOut = false;
                fadeOutHandle.MouseLeftButtonDown += (sender, e) =>
                {
                    isDraggingFadeOut = true;
                    fadeOutHandle.CaptureMouse();
                    _dragStartPoint = e.GetPosition(this);
                    _origFadeOutDur = clip.FadeOutDuration;
                    e.Handled = true;
                };
                fadeOutHandle.MouseMove += (sender, e) =>
                {
                    if (isDraggingFadeOut)
                    {
                        var currentPoint = e.GetPosition(this);
                        // The delta is start minus current, so dragging left lengthens the
                        // fade-out, mirroring the fade-in handle.
                        double deltaX = _dragStartPoint.X - currentPoint.X;
                        double newDur = Math.Max(0, Math.Min(clip.DurationSeconds / 2, _origFadeOutDur + (deltaX / Math.Max(1, effectivePPS))));
                        clip.FadeOutDuration = Math.Round(newDur, 2);
                        fadeOutHandle.ToolTip = $"Fade Out: {clip.FadeOutDuration:F1}s\nDrag horizontally to adjust fade-out curve";
                    }
                    e.Handled = true;
                };
                fadeOutHandle.MouseLeftButtonUp += (sender, e) =>
                {
                    if (isDraggingFadeOut)
                    {
                        isDraggingFadeOut = false;
                        fadeOutHandle.ReleaseMouseCapture();
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        ProjectDirty?.Invoke();
                        e.Handled = true;
                    }
                };
                kfsCanvas.Children.Add(fadeOutHandle);
            }

            // 3.5 Draw Localized Audio Effect Region Overlay (Resizable Spans, or Clip-wide Pill)
            if (AudioEffectsEngine.HasActiveAudioEffects(clip))
            {
                // && binds tighter than ||, so the region counts as custom when its duration lies
                // strictly between 0.05 s and the clip length, or when it starts later than 0.05
                // s. A 3 s effect on a 10 s clip gets the resizable bar. A zero duration at offset
                // 0, or a duration equal to the clip length at offset 0, gets the whole-clip
                // badge.
                bool hasCustomRegion = clip.AudioEffectDuration > 0.05 && clip.AudioEffectDuration < clip.DurationSeconds || clip.AudioEffectStartOffset > 0.05;

                if (hasCustomRegion)
                {
                    double startOffset = Math.Max(0, clip.AudioEffectStartOffset);
                    double effDur = hasCustomRegion ? clip.AudioEffectDuration : clip.DurationSeconds;
                    double leftX = startOffset * effectivePPS;
                    // The bar is at least 32 px wide, so its two 6 px grips and the label stay
                    // usable on short regions. For example, 0.2 s at 50 px/s is 10 px of time but
                    // is drawn 32 px wide.
                    double spanW = Math.Max(32, effDur * effectivePPS);

                    // 1. Main Plugin Region Bar (Acid Purple/Pink)
                    var effBar = new Border
                    {
                        Height = 16,
                        Width = spanW,
                        CornerRadius = new CornerRadius(3),
                        Background = new LinearGradientBrush(Color.FromArgb(200, 59, 27, 125), Color.FromArgb(200, 88, 28, 135), 0.0),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(168, 85, 247)),
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.SizeAll,
                        ToolTip = $"Audio Effect / Plugin Active Region: {clip.AudioEffectName}\nRange: {startOffset:F2}s - {startOffset + effDur:F2}s ({effDur:F2}s)\nDrag middle to move region | Drag left/right handles to resize | Right-click for options"
                    };

                    // Three columns hold a fixed 6 px grip at each end and a star-sized column for
                    // the label. A press on the middle label moves the region, and a press on a
                    // grip resizes it.
                    var effGrid = new Grid();
                    effGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                    effGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
                    effGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });

                    // Visual resize grips
                    var leftHandle = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
                        Cursor = Cursors.SizeWE,
                        CornerRadius = new CornerRadius(2, 0, 0, 2),
                        ToolTip = "Drag to adjust Effect Start Offset"
                    };
                    Grid.SetColumn(leftHandle, 0);
                    effGrid.Children.Add(leftHandle);

                    var textPanel = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        Margin = new Thickness(2, 0, 2, 0)
                    };
                    textPanel.Children.Add(new TextBlock
                    {
                        Text = $"✨ {clip.AudioEffectName} [{effDur:F1}s]",
                        FontSize = 9,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    Grid.SetColumn(textPanel, 1);
                    effGrid.Children.Add(textPanel);

                    var rightHandle = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
                        Cursor = Cursors.SizeWE,
                        CornerRadius = new CornerRadius(0, 2, 2, 0),
                        ToolTip = "Drag to adjust Effect Duration"
                    };
                    Grid.SetColumn(rightHandle, 2);
                    effGrid.Children.Add(rightHandle);

                    effBar.Child = effGrid;
                    Canvas.SetLeft(effBar, leftX);
                    Canvas.SetTop(effBar, 2);

                    // Main bar middle-grab drag state (translate region along track)
                    bool isDraggingEffBar = false;
                    Point effDragStart = new Point(0, 0);
                    double origEffStart = 0;
                    // The handlers are local functions, declared below, that capture this bar's
                    // own flags and start values. Each call creates fresh locals, so two bars
                    // never share drag state.
                    textPanel.MouseLeftButtonDown += EffBar_MouseLeftButtonDown;

                    // Edge resize states
                    bool isDraggingLeft = false;
                    Point leftDragStart = new Point(0, 0);
                    double origLeftStart = 0;
                    double origLeftDur = 0;
                    leftHandle.MouseLeftButtonDown += LeftHandle_MouseLeftButtonDown;

                    bool isDraggingRight = false;
                    Point rightDragStart = new Point(0, 0);
                    double origRightDur = 0;
                    rightHandle.MouseLeftButtonDown += RightHandle_MouseLeftButtonDown;

                    // Move and release for the middle drag are wired on the whole bar, because the
                    // bar, not the label, captures the mouse on press.
                    effBar.MouseMove += EffBar_MouseMove;
                    effBar.MouseLeftButtonUp += EffBar_MouseLeftButtonUp;
                    leftHandle.MouseMove += LeftHandle_MouseMove;
                    leftHandle.MouseLeftButtonUp += LeftHandle_MouseLeftButtonUp;
                    rightHandle.MouseMove += RightHandle_MouseMove;
                    rightHandle.MouseLeftButtonUp += RightHandle_MouseLeftButtonUp;

                    var effContextMenu = new ContextMenu { Style = TryFindResource("ModernContextMenuStyle") as Style };
                    var extendFullMenuItem = new MenuItem { Header = "Extend Effect to Entire Clip" };
                    // Extending sets start 0 and a duration equal to the clip, which fails the
                    // custom-region test. The redraw therefore shows the badge instead of the bar.
                    extendFullMenuItem.Click += (s, e) =>
                    {
                        clip.AudioEffectStartOffset = 0.0;
                        clip.AudioEffectDuration = clip.DurationSeconds;
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        ProjectDirty?.Invoke();
                    };
                    effContextMenu.Items.Add(extendFullMenuItem);

                    var removeEffMenuItem = new MenuItem { Header = "Remove Audio Effect" };
                    removeEffMenuItem.Click += (s, e) => RemoveAudioEffectFromClipMenuItem_Click(s, e);
                    effContextMenu.Items.Add(removeEffMenuItem);
                    effBar.ContextMenu = effContextMenu;

                    kfsCanvas.Children.Add(effBar);

                    // Bar drags measure positions on the overlay canvas and keep their start
                    // values in captured locals rather than in the shared class fields.
                    void EffBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
                    {
                        isDraggingEffBar = true;
                        effDragStart = e.GetPosition(kfsCanvas);
                        origEffStart = clip.AudioEffectStartOffset;
                        effBar.CaptureMouse();
                        e.Handled = true;
                    }
                    void EffBar_MouseMove(object sender, MouseEventArgs e)
                    {
                        if (!isDraggingEffBar) return;
                        double dx = (e.GetPosition(kfsCanvas).X - effDragStart.X) / Math.Max(1, effectivePPS);
                        // Moves the whole region without changing its length, clamped so it stays
                        // inside the clip. A 3 s effect on a 10 s clip can start anywhere from 0
                        // to 7 s. Only the bar's Left updates live; the label and tooltip refresh
                        // on release.
                        clip.AudioEffectStartOffset = Math.Clamp(origEffStart + dx, 0, Math.Max(0, clip.DurationSeconds - clip.AudioEffectDuration));
                        Canvas.SetLeft(effBar, clip.AudioEffectStartOffset * effectivePPS);
                        e.Handled = true;
                    }
                    void EffBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
                    {
                        if (!isDraggingEffBar) return;
                        isDraggingEffBar = false;
                        effBar.ReleaseMouseCapture();
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        ProjectDirty?.Invoke();
                        e.Handled = true;
                    }
                    void LeftHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
                    {
                        isDraggingLeft = true;
                        leftDragStart = e.GetPosition(kfsCanvas);
                        origLeftStart = clip.AudioEffectStartOffset;
                        origLeftDur = clip.AudioEffectDuration;
                        leftHandle.CaptureMouse();
                        e.Handled = true;
                    }
                    void LeftHandle_MouseMove(object sender, MouseEventArgs e)
                    {
                        if (!isDraggingLeft) return;
                        double dx = (e.GetPosition(kfsCanvas).X - leftDragStart.X) / Math.Max(1, effectivePPS);
                        // The start can move left to 0, or right until only 0.1 s of effect
                        // remains. The duration shrinks by the same amount, so the end stays
                        // fixed. For example, start 2 s and duration 3 s dragged +1 s give start 3
                        // s, duration 2 s, and the end is still 5 s.
                        double newStart = Math.Clamp(origLeftStart + dx, 0, origLeftStart + origLeftDur - 0.1);
                        clip.AudioEffectDuration = origLeftDur - (newStart - origLeftStart);
                        clip.AudioEffectStartOffset = newStart;
                        Canvas.SetLeft(effBar, newStart * effectivePPS);
                        // The width keeps the same 32 px minimum as the first draw.
                        effBar.Width = Math.Max(32, clip.AudioEffectDuration * effectivePPS);
                        e.Handled = true;
                    }
                    void LeftHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
                    {
                        if (!isDraggingLeft) return;
                        isDraggingLeft = false;
                        leftHandle.ReleaseMouseCapture();
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        ProjectDirty?.Invoke();
                        e.Handled = true;
                    }
                    void RightHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
                    {
                        isDraggingRight = true;
                        rightDragStart = e.GetPosition(kfsCanvas);
                        origRightDur = clip.AudioEffectDuration;
                        rightHandle.CaptureMouse();
                        e.Handled = true;
                    }
                    void RightHandle_MouseMove(object sender, MouseEventArgs e)
                    {
                        if (!isDraggingRight) return;
                        double dx = (e.GetPosition(kfsCanvas).X - rightDragStart.X) / Math.Max(1, effectivePPS);
                        // The right grip changes only the duration, from 0.1 s up to whatever
                        // remains after the start. A start of 2 s on a 10 s clip allows up to 8 s.
                        clip.AudioEffectDuration = Math.Clamp(origRightDur + dx, 0.1, clip.DurationSeconds - clip.AudioEffectStartOffset);
                        effBar.Width = Math.Max(32, clip.AudioEffectDuration * effectivePPS);
                        e.Handled = true;
                    }
                    void RightHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
                    {
                        if (!isDraggingRight) return;
                        isDraggingRight = false;
                        rightHandle.ReleaseMouseCapture();
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        ProjectDirty?.Invoke();
                        e.Handled = true;
                    }
                }
                else
                {
                    // Entire clip compact purple pill badge at top-right corner
                    var pill = new Border
                    {
                        Height = 15,
                        CornerRadius = new CornerRadius(3),
                        Background = new SolidColorBrush(Color.FromArgb(160, 50, 15, 95)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(168, 85, 247)),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(4, 0, 4, 0),
                        Cursor = Cursors.Hand,
                        ToolTip = $"Audio Effect Active: {clip.AudioEffectName}\nApplied to entire clip.\nRight-click to restrict to a custom region or remove."
                    };

                    pill.Child = new TextBlock
                    {
                        Text = $"✨ {clip.AudioEffectName}",
                        FontSize = 9,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    double textW = 85; // approx text width
                    // Right-aligns the badge by assuming an 85 px label plus a 6 px margin, and
                    // keeps it at least 2 px from the left edge. Width 300 places it at 209.
                    Canvas.SetLeft(pill, Math.Max(2, width - textW - 6)); // right aligned
                    Canvas.SetTop(pill, 2);

                    var pillContextMenu = new ContextMenu { Style = TryFindResource("ModernContextMenuStyle") as Style };

                    var restrictFullMenuItem = new MenuItem { Header = "Restrict to 3.0s Region from Playhead" };
                    // Both restrict items write a start offset above 0.05 s, so after the redraw
                    // the custom-region test passes and the resizable bar replaces this badge. The
                    // duration is capped at the clip length.
                    restrictFullMenuItem.Click += (s, e) =>
                    {
                        clip.AudioEffectStartOffset = 1.0;
                        clip.AudioEffectDuration = Math.Min(clip.DurationSeconds, 3.0);
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        ProjectDirty?.Invoke();
                    };
                    pillContextMenu.Items.Add(restrictFullMenuItem);

                    var restrict5sMenuItem = new MenuItem { Header = "Restrict to 5.0s Region from Playhead" };
                    restrict5sMenuItem.Click += (s, e) =>
                    {
                        clip.AudioEffectStartOffset = 0.5;
                        clip.AudioEffectDuration = Math.Min(clip.DurationSeconds, 5.0);
                        RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                        ProjectDirty?.Invoke();
                    };
                    pillContextMenu.Items.Add(restrict5sMenuItem);

                    var removeFullEffMenuItem = new MenuItem { Header = "Remove Audio Effect" };
                    removeFullEffMenuItem.Click += (s, e) => RemoveAudioEffectFromClipMenuItem_Click(s, e);
                    pillContextMenu.Items.Add(removeFullEffMenuItem);
                    
                    pill.ContextMenu = pillContextMenu;
                    kfsCanvas.Children.Add(pill);
                }
            }

            // 4. Draw Volume Keyframes (Gold Dots)
            foreach (var kf in volKfs) // Draw volume keyframes ON TOP of fade curves AND the hit Polyline
            {
                // Keyframe time maps to x through effectivePPS, and value maps to height on the
                // envelope's 0–200 scale. Value 100 lands on the unity line, 200 at chartTop and 0
                // at chartBottom. Values outside 0–200 are clamped for drawing only.
                double x = kf.TimeOffset * effectivePPS;
                double normalizedValue = Math.Clamp(kf.Value / 200.0, 0, 1);
                double yPos = chartBottom - (normalizedValue * availH);

                // Keyframes whose time falls outside the drawn width get no marker, but they stay
                // in the clip and still feed the envelope through its clamped points.
                if (x >= 0 && x <= width)
                {
                    const double dotSize = 11.0;
                    string dbLabel = FormatDbSimple(kf.Value);
                    bool isSel = _selectedKeyframe == kf;

                    // The path data is a 10 × 10 diamond centred on (5,5), so offsetting Left and
                    // Top by 5 centres it on the keyframe. A selected keyframe gets a white fill
                    // and a thicker red outline.
                    var dot = new Path
                    {
                        Data = Geometry.Parse("M 0,5 L 5,0 L 10,5 L 5,10 Z"),
                        Fill = isSel ? Brushes.White : new SolidColorBrush(Color.FromRgb(255, 215, 0)),
                        Stroke = isSel ? new SolidColorBrush(Color.FromRgb(255, 75, 75)) : Brushes.White,
                        StrokeThickness = isSel ? 2.0 : 1.0,
                        Width = dotSize,
                        Height = dotSize,
                        Cursor = Cursors.SizeAll,
                        ToolTip = $"Volume: {kf.Value:F0}% ({dbLabel}) at {kf.TimeOffset:F2}s\nClick to select (Press Delete to remove)\nDrag in 2D (Left/Right = Time, Up/Down = Volume Level)\nRight-click for options"
                    };

                    Canvas.SetLeft(dot, x - 5.0);
                    Canvas.SetTop(dot, yPos - 5.0);

                    // Context menu for individual volume keyframes
                    var kfContextMenu = new ContextMenu { Style = TryFindResource("ModernContextMenuStyle") as Style };
                    var deleteKfMenuItem = new MenuItem { Header = "Delete Keyframe" };
                    // Delete and the value presets act on this exact keyframe object, captured by
                    // the closure, through DeleteClipKeyframe and SetClipKeyframeValue.
                    deleteKfMenuItem.Click += (s, e) => DeleteClipKeyframe(kf);
                    kfContextMenu.Items.Add(deleteKfMenuItem);

                    var set100MenuItem = new MenuItem { Header = "Set to 100% (Unity Gain / 0 dB)" };
                    set100MenuItem.Click += (s, e) => SetClipKeyframeValue(kf, 100.0);
                    kfContextMenu.Items.Add(set100MenuItem);

                    var set0MenuItem = new MenuItem { Header = "Set to 0% (Silent / Mute)" };
                    set0MenuItem.Click += (s, e) => SetClipKeyframeValue(kf, 0.0);
                    kfContextMenu.Items.Add(set0MenuItem);

                    var set50MenuItem = new MenuItem { Header = "Set to 50% (-6 dB / Ducking)" };
                    set50MenuItem.Click += (s, e) => SetClipKeyframeValue(kf, 50.0);
                    kfContextMenu.Items.Add(set50MenuItem);

                    var set200MenuItem = new MenuItem { Header = "Set to 200% (+6 dB Boost)" };
                    set200MenuItem.Click += (s, e) => SetClipKeyframeValue(kf, 200.0);
                    kfContextMenu.Items.Add(set200MenuItem);

                    dot.ContextMenu = kfContextMenu;

                    // Wire 2D Drag-to-Edit Volume keyframes
                    bool isDraggingKf = false;
                    // Swallows moves, so the clip grid underneath does not react while the pointer
                    // is over or dragging a dot. The drag itself is applied only on release.
                    dot.MouseMove += (s, e) => e.Handled = true;
                    // Stores the start point and the keyframe's original time and value in the
                    // shared fields before capturing, so the release can compute the full
                    // two-dimensional offset.
                    dot.MouseLeftButtonDown += (s, e) =>
                    {
                        isDraggingKf = true;
                        _dragStartPoint = e.GetPosition(this);
                        _origKfTime = kf.TimeOffset;
                        _origKfValue = kf.Value;
                        dot.CaptureMouse();
                        e.Handled = true;
                    };
                    dot.MouseLeftButtonUp += (s, e) =>
                    {
                        if (isDraggingKf)
                        {
                            isDraggingKf = false;
                            dot.ReleaseMouseCapture();
                            // Under 4 px of travel is treated as a click and passed to the grid's
                            // mouse-down handler; anything farther is a move.
                            double action = (_dragStartPoint - e.GetPosition(this)).Length;
                            if (action < 4.0)
                            {
                                OnTimelineClipMouseDown(clipGrid, e); // Select keyframe
                                UpdateKeyframeProperties();
                            }
                            else
                            {
                                var finalPos = e.GetPosition(this);
                                double dX = finalPos.X - _dragStartPoint.X;
                                double dY = _dragStartPoint.Y - finalPos.Y;

                                // Horizontal travel shifts time, where +100 px at 50 px/s adds 2
                                // s, held between 0 and the clip duration. Vertical travel changes
                                // the value at 200 percent per chart height, clamped to 0–200, the
                                // same scale as the volume-line drag.
                                kf.TimeOffset = Math.Max(0, Math.Min(clip.DurationSeconds, _origKfTime + (dX / Math.Max(1, effectivePPS))));
                                kf.Value = Math.Max(0, Math.Min(200, _origKfValue + (dY / Math.Max(1, availH)) * 200.0));
                            }
                            e.Handled = true;
                            // The keyframe list is not re-sorted here. The polyline helper and the
                            // next redraw sort by time themselves, so a dot dragged past a
                            // neighbour is drawn in its new order.
                            UpdateNativeVolPolyline();
                            RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                            UpdateKeyframeProperties();
                            ProjectDirty?.Invoke();
                        }
                        else
                        {
                            e.Handled = true;
                        }
                    };

                    kfsCanvas.Children.Add(dot);
                }
            }

            // 5. Draw Other Color Keyframes (inside kfsCanvas, over waveform and fade curves)
            foreach (var kf in otherKfs)
            {
                // Non-volume keyframes are placed by time only; their value appears in the label,
                // not in the height.
                double x = kf.TimeOffset * effectivePPS;
                if (x >= 0 && x <= width)
                {
                    Brush kfBrush;
                    string kfLabel = kf.Property;
                    // The first matching branch sets the colour and label format. Every property
                    // beginning with "Eq" shares one green, and unknown properties fall back to
                    // cyan with a plain number.
                    if (kf.Property == "AudioPan") { kfBrush = new SolidColorBrush(Color.FromRgb(255, 152, 0)); kfLabel = $"Pan: {(int)kf.Value}%"; }
                    else if (kf.Property.StartsWith("Eq")) { kfBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129)); kfLabel = $"{kf.Property}: {kf.Value:F0} dB"; }
                    else if (kf.Property == "ReverbMix") { kfBrush = new SolidColorBrush(Color.FromRgb(6, 182, 212)); kfLabel = $"Reverb: {kf.Value:F0}%"; }
                    else if (kf.Property == "PitchShiftSemi") { kfBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11)); kfLabel = $"Pitch: {kf.Value:F0} st"; }
                    else if (kf.Property == "AudioEffectMix") { kfBrush = new SolidColorBrush(Color.FromRgb(168, 85, 247)); kfLabel = $"Plugin Mix: {kf.Value:F0}%"; }
                    else if (kf.Property == "NoiseReductionDb" || kf.Property == "Denoise") { kfBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246)); kfLabel = $"Denoise: {kf.Value:F0} dB"; }
                    else if (kf.Property == "CompRatio" || kf.Property == "Compressor") { kfBrush = new SolidColorBrush(Color.FromRgb(236, 72, 153)); kfLabel = $"Compressor: {kf.Value:F0}%"; }
                    else { kfBrush = Brushes.Cyan; kfLabel = $"{kf.Property}: {kf.Value:F0}"; }

                    bool isSel = _selectedKeyframe == kf;

                    var dot = new Path
                    {
                        Data = Geometry.Parse("M 0,4.5 L 4.5,0 L 9,4.5 L 4.5,9 Z"),
                        Fill = isSel ? Brushes.White : kfBrush,
                        Stroke = isSel ? new SolidColorBrush(Color.FromRgb(255, 75, 75)) : Brushes.White,
                        StrokeThickness = isSel ? 1.8 : 0.8,
                        Width = 9,
                        Height = 9,
                        Cursor = Cursors.SizeAll,
                        ToolTip = $"Keyframe: {kfLabel} at {kf.TimeOffset:F2}s\nClick to select (Press Delete to remove)\nDrag horizontally to adjust time\nRight-click for options"
                    };

                    Canvas.SetLeft(dot, x - 4.5);
                    // All non-volume markers share one row 14 px above the bottom, so keyframes of
                    // different properties at the same time overlap.
                    Canvas.SetTop(dot, height - 14); // sits at bottom of waveform area, above name

                    var kfContextMenu = new ContextMenu { Style = TryFindResource("ModernContextMenuStyle") as Style };
                    var deleteKfMenuItem = new MenuItem { Header = "Delete Keyframe" };
                    deleteKfMenuItem.Click += (s, e) => DeleteClipKeyframe(kf);
                    kfContextMenu.Items.Add(deleteKfMenuItem);
                    dot.ContextMenu = kfContextMenu;

                    bool isDraggingKf = false;
                    dot.MouseMove += (s, e) => e.Handled = true;
                    dot.MouseLeftButtonDown += (s, e) =>
                    {
                        isDraggingKf = true;
                        _dragStartPoint = e.GetPosition(this);
                        _origKfTime = kf.TimeOffset;
                        dot.CaptureMouse();
                        e.Handled = true;
                    };
                    // The release mirrors the volume dot: under 4 px it selects through the grid
                    // handler; otherwise only the time changes and the value is kept.
                    dot.MouseLeftButtonUp += (s, e) =>
                    {
                        if (isDraggingKf)
                        {
                            isDraggingKf = false;
                            dot.ReleaseMouseCapture();
                            var action = (_dragStartPoint - e.GetPosition(this)).Length;
                            if (action < 4.0) OnTimelineClipMouseDown(clipGrid, e);
                            else
                            {
                                double dX = e.GetPosition(this).X - _dragStartPoint.X;
                                kf.TimeOffset = Math.Max(0, Math.Min(clip.DurationSeconds, _origKfTime + (dX / Math.Max(1, effectivePPS))));
                            }
                            e.Handled = true;
                            RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                            UpdateKeyframeProperties();
                            ProjectDirty?.Invoke();
                        }
                        else
                        {
                            e.Handled = true;
                        }
                    };

                    kfsCanvas.Children.Add(dot);
                }
            }

            // Builds the envelope from a start point at x 0, one point per volume keyframe in time
            // order, and an end point at the clip width. The two ends take
            // clip.GetInterpolatedValue at 0 and at the clip duration, with clip.Volume as the
            // fallback. The same collection feeds the visible line and the hit line, so the
            // clickable band follows the drawn line.
            void UpdateNativeVolPolyline()
            {
                if (volPolyline == null) return;
                // Converts a value to a height on the 0–200 scale: 0 is chartBottom, 200 is
                // chartTop, and anything beyond is clamped.
                double Y(double v) => chartBottom - Math.Clamp(v / 200.0, 0, 1) * availH;
                var pts = new PointCollection { new Point(0, Y(clip.GetInterpolatedValue(0, "Volume", clip.Volume))) };
                // Queries and sorts the clip's keyframes on every call instead of using volKfs, so
                // keyframes added or moved since this draw are included. Each x is clamped to the
                // drawn width.
                foreach (var k in clip.Keyframes.Where(k => k.Property == "Volume").OrderBy(k => k.TimeOffset))
                    pts.Add(new Point(Math.Clamp(k.TimeOffset * effectivePPS, 0, width), Y(k.Value)));
                pts.Add(new Point(width, Y(clip.GetInterpolatedValue(clip.DurationSeconds, "Volume", clip.Volume))));
                volPolyline.Points = pts;
                if (hitPolyline != null) hitPolyline.Points = pts;
                if (envPolygon != null)
                {
                    // The filled area copies the line points and adds both bottom corners, giving
                    // the closed shape (0, bottom), the line points, then (width, bottom).
                    var area = new PointCollection(pts);
                    area.Insert(0, new Point(0, chartBottom));
                    area.Add(new Point(width, chartBottom));
                    envPolygon.Points = area;
                }
            }

            // Hover feedback only; both handlers do nothing when the envelope was not drawn.
            void Clip_MouseEnter(object sender, MouseEventArgs e)
            {
                if (volPolyline != null) volPolyline.StrokeThickness = 2.6;
            }

            void Clip_MouseLeave(object sender, MouseEventArgs e)
            {
                if (volPolyline != null) volPolyline.StrokeThickness = 1.8;
            }

            void AddVolumeKeyframeAtCursor() => AddEnvelopeKeyframeAtCursor("Volume");
            void AddPanKeyframeAtCursor() => AddEnvelopeKeyframeAtCursor("AudioPan");

            // Adds a keyframe for the given property at the pointer's current position over the
            // grid, so it serves both double-clicks and context-menu items opened at that spot.
            void AddEnvelopeKeyframeAtCursor(string property)
            {
                var pos = Mouse.GetPosition(clipGrid);
                // Pointer x becomes seconds clamped to the clip: 150 px at 50 px/s gives 3.0 s.
                double t = Math.Clamp(pos.X / Math.Max(1, effectivePPS), 0, clip.DurationSeconds);
                // Volume takes its value from the pointer's height on the chart scale; at the
                // unity line, y 29 with availH 46, it gives 100. Pan keeps the current
                // interpolated pan at that time, with clip.AudioPan as the fallback.
                double value = property == "Volume"
                    ? Math.Clamp((chartBottom - pos.Y) / Math.Max(1, availH) * 200.0, 0, 200)
                    : clip.GetInterpolatedValue(t, property, clip.AudioPan);
                // Applies the same 0.05 s replacement rule as the click path, but only to
                // keyframes of the same property. The stored value is rounded to one decimal.
                clip.Keyframes.RemoveAll(k => k.Property == property && Math.Abs(k.TimeOffset - t) <= 0.05);
                var kf = new ClipKeyframe { Property = property, TimeOffset = t, Value = Math.Round(value, 1) };
                clip.Keyframes.Add(kf);
                // Both the keyframe and its clip are recorded as the selection before the redraw
                // highlights it and UpdateKeyframeProperties runs.
                _selectedKeyframe = kf;
                _selectedKeyframeClip = clip;
                UpdateNativeVolPolyline();
                RedrawKeyframeDots(clip, clipGrid, width, height, effectivePPS);
                UpdateKeyframeProperties();
                ProjectDirty?.Invoke();
            }

            // Thin adapters bind the menus to this clip; SetClipVolume and SetClipFades do the
            // actual work.
            void SetVolumePreset(double volumePercent) => SetClipVolume(clip, volumePercent);
            void ApplyFadeInPreset(double seconds) => SetClipFades(clip, seconds, clip.FadeOutDuration);
            void ApplyFadeOutPreset(double seconds) => SetClipFades(clip, clip.FadeInDuration, seconds);
        }
    }
}
