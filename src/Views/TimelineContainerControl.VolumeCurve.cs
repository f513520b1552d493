/*
 * Builds the interactive audio overlays drawn on a timeline clip: a draggable effect-region bar
 * with two resize handles, a volume envelope with fade handles and keyframe diamonds, and keyframe
 * diamonds for speed. Each drawing method adds its shapes to the clip's canvas and hooks mouse
 * handlers whose drag state lives in local variables captured by the lambdas. Every gesture
 * follows the same order: a press checks the track lock, sets a drag flag and captures the mouse;
 * each move writes the new value into the TimelineClip and updates the shapes in place; the
 * release clears the flag, releases capture and commits through FlushUndoState, RedrawClips and
 * RaiseTimelineChanged. Volume is drawn on a 0–200 scale and speed on a 0–400 scale, both measured
 * upward from bottomY over availH pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Threading;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.ViewModels;

namespace PeltaTix.Views;

public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
{
    /// <summary>
    /// Resets the clip's audio effect to "None", with offset 0 and duration -1. The region drag
    /// below treats a non-positive duration as having no set length and uses 1 s in its start
    /// bound.
    /// </summary>
    private void ClearEffectOnClip(TimelineClip clip)
    {
        clip.AudioEffectName = "None";
        clip.AudioEffectStartOffset = 0;
        clip.AudioEffectDuration = -1;

        // The processed-audio reload, panel refresh and undo snapshot run only when an enclosing
        // editor is found. The redraw and the change event run either way.
        VideoEditorView? parentEditor = FindParent<VideoEditorView>(this);
        if (parentEditor != null)
        {
            parentEditor.ReloadProcessedAudio(clip);
            parentEditor.PropertiesPanel?.RefreshKeyframedControlValues();
            parentEditor.FlushUndoState();
        }
        RedrawClips();
        RaiseTimelineChanged();
    }

    /// <summary>
    /// Wires three drag gestures onto the effect region: moving the whole bar, trimming its start
    /// with the left handle, and trimming its end with the right handle. Seconds are converted from
    /// pixels with effectivePPS. Each press records the clip's values at that moment, so every move
    /// is computed from that fixed origin plus the total mouse offset, and errors do not accumulate
    /// across events.
    /// </summary>
    private void AttachEffectRegionDrag(Border effBar, Border leftHandle, Border rightHandle, Canvas clipBody, Canvas kfsCanvas, TimelineClip clip, double effectivePPS)
    {
        // Separate flags and origins for each gesture, shared by that gesture's press, move and
        // release lambdas for the lifetime of these handlers.
        bool isDraggingEffBar = false;
        Point effDragStart = default;
        double origEffStart = 0;
        bool isDraggingLeft = false;
        Point leftDragStart = default;
        double origLeftStart = 0;
        double origLeftDur = 0;
        bool isDraggingRight = false;
        Point rightDragStart = default;
        double origRightDur = 0;

        effBar.MouseLeftButtonDown += (s3, e3) =>
        {
            if (IsTrackLocked(clip.Track)) return;
            isDraggingEffBar = true;
            // Positions are taken against the same canvas in press and move, so the delta is a
            // pure horizontal offset in that canvas's pixels.
            effDragStart = e3.GetPosition(clipBody ?? kfsCanvas);
            origEffStart = clip.AudioEffectStartOffset;
            effBar.CaptureMouse();
            e3.Handled = true;
        };

        leftHandle.MouseLeftButtonDown += (s3, e3) =>
        {
            if (IsTrackLocked(clip.Track)) return;
            isDraggingLeft = true;
            leftDragStart = e3.GetPosition(clipBody ?? kfsCanvas);
            origLeftStart = clip.AudioEffectStartOffset;
            origLeftDur = clip.AudioEffectDuration;
            leftHandle.CaptureMouse();
            e3.Handled = true;
        };

        rightHandle.MouseLeftButtonDown += (s3, e3) =>
        {
            if (IsTrackLocked(clip.Track)) return;
            isDraggingRight = true;
            rightDragStart = e3.GetPosition(clipBody ?? kfsCanvas);
            origRightDur = clip.AudioEffectDuration;
            rightHandle.CaptureMouse();
            e3.Handled = true;
        };

        effBar.MouseMove += (s3, e3) =>
        {
            if (isDraggingEffBar && e3.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e3.GetPosition(clipBody ?? kfsCanvas);
                double delta = (pos.X - effDragStart.X) / effectivePPS;
                // The latest start keeps the region inside the clip. For a 10 s clip with a 3 s
                // effect, maxStart is 7. A non-positive duration counts as 1 s, giving 9. The
                // outer Max keeps the bound at 0 for clips shorter than the region.
                double maxStart = Math.Max(0, clip.DurationSeconds - (clip.AudioEffectDuration > 0 ? clip.AudioEffectDuration : 1.0));
                // The start is clamped into 0..maxStart. With origEffStart 2 and a drag of +120 px
                // at 40 PPS (+3 s), the start becomes 5.
                double newStart = Math.Max(0, Math.Min(maxStart, origEffStart + delta));
                clip.AudioEffectStartOffset = newStart;
                // Only the bar's position is updated during the move. The processed audio is
                // re-rendered on release, through CommitRegionEdit.
                Canvas.SetLeft(effBar, newStart * effectivePPS);
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage($"Audio effect '{clip.AudioEffectName}' region moved to {newStart:F2}s");
                e3.Handled = true;
            }
        };

        // Ends a region edit. The completion callback goes through Dispatcher.Invoke so that
        // ReloadProcessedAudio runs on the UI thread. The undo flush and redraw happen right away
        // and do not wait for the render.
        void CommitRegionEdit(VideoEditorView? view)
        {
            AudioEffectsEngine.RenderProcessedAudioAsync(clip, p =>
            {
                Dispatcher.Invoke(() => { view?.ReloadProcessedAudio(clip); });
            });
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
        }

        effBar.MouseLeftButtonUp += (s3, e3) =>
        {
            if (isDraggingEffBar)
            {
                isDraggingEffBar = false;
                effBar.ReleaseMouseCapture();
                var view = FindParent<VideoEditorView>(this);
                // Only the whole-bar move refreshes the keyframed panel values before committing.
                // The handle releases go straight to the commit.
                view?.PropertiesPanel?.RefreshKeyframedControlValues();
                CommitRegionEdit(view);
                e3.Handled = true;
            }
        };

        leftHandle.MouseMove += (s3, e3) =>
        {
            if (isDraggingLeft && e3.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e3.GetPosition(clipBody ?? kfsCanvas);
                double delta = (pos.X - leftDragStart.X) / effectivePPS;
                // The region's right edge stays fixed at origLeftStart + origLeftDur, and the
                // start may come no closer than 0.2 s to it. Example: start 2, duration 3, a drag
                // of +1 s gives start 3 and duration 2. A drag of +5 s stops at start 4.8 with
                // duration 0.2.
                double newStart = Math.Max(0, Math.Min(origLeftStart + origLeftDur - 0.2, origLeftStart + delta));
                // The duration is derived from the fixed right edge, so the region shrinks or
                // grows from the left only. Max(0.2) keeps the minimum length.
                double newDur = Math.Max(0.2, origLeftStart + origLeftDur - newStart);
                clip.AudioEffectStartOffset = newStart;
                clip.AudioEffectDuration = newDur;
                Canvas.SetLeft(effBar, newStart * effectivePPS);
                // The bar is drawn at least 32 px wide so it stays grabbable. A 0.2 s region at 50
                // PPS would otherwise be only 10 px.
                effBar.Width = Math.Max(32, newDur * effectivePPS);
                e3.Handled = true;
            }
        };

        leftHandle.MouseLeftButtonUp += (s3, e3) =>
        {
            if (isDraggingLeft)
            {
                isDraggingLeft = false;
                leftHandle.ReleaseMouseCapture();
                CommitRegionEdit(FindParent<VideoEditorView>(this));
                e3.Handled = true;
            }
        };

        rightHandle.MouseMove += (s3, e3) =>
        {
            if (isDraggingRight && e3.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e3.GetPosition(clipBody ?? kfsCanvas);
                double delta = (pos.X - rightDragStart.X) / effectivePPS;
                // The end may not pass the clip's end: with a 10 s clip and start 4, the duration
                // is capped at 6. It may also not drop below 0.2 s. The start is left untouched.
                double newDur = Math.Max(0.2, Math.Min(clip.DurationSeconds - clip.AudioEffectStartOffset, origRightDur + delta));
                clip.AudioEffectDuration = newDur;
                effBar.Width = Math.Max(32, newDur * effectivePPS);
                e3.Handled = true;
            }
        };

        rightHandle.MouseLeftButtonUp += (s3, e3) =>
        {
            if (isDraggingRight)
            {
                isDraggingRight = false;
                rightHandle.ReleaseMouseCapture();
                CommitRegionEdit(FindParent<VideoEditorView>(this));
                e3.Handled = true;
            }
        };
    }

    /// <summary>
    /// Draws the volume envelope as three shapes that share one point list: a thin visible line, a
    /// wide transparent hit line and a translucent fill. It then adds fade-in and fade-out handles
    /// and one draggable diamond per volume keyframe. With no keyframes, dragging the line changes
    /// clip.Volume. With keyframes, clicking the line adds or edits a keyframe instead.
    /// </summary>
    private void DrawVolumeCurve(Canvas clipBody, Canvas kfsCanvas, TimelineClip clip, double width, double bottomY, double availH, double effectivePPS)
    {
        // Captured by the handlers below. Keyframe drags change these same objects, so re-sorting
        // this list gives the current order.
        var volKfs = clip.Keyframes.Where(k => k.Property == "Volume").ToList();

        double initialVol = clip.GetInterpolatedValue(0, "Volume", clip.Volume);
        // 0–200% maps to 0..availH above bottomY. With bottomY 50 and availH 40, a volume of 100
        // gives y = 50 − 0.5·40 = 30. Values outside 0–200 are clamped to the top or bottom edge.
        double initialY = bottomY - (Math.Clamp(initialVol / 200.0, 0, 1) * availH);
        var linePoints = new PointCollection();
        linePoints.Add(new Point(0, initialY));
        var polyLinePoints = new PointCollection();
        // The fill starts at the bottom-left corner and ends at the bottom-right corner, which
        // closes the envelope into an area under the line.
        polyLinePoints.Add(new Point(0, bottomY));
        polyLinePoints.Add(new Point(0, initialY));

        // The line runs from the interpolated value at time 0, through the keyframes in time
        // order, to the interpolated value at the clip's end, so it spans the full width even when
        // keyframes sit inside the clip.
        foreach (var kf in volKfs.OrderBy(k => k.TimeOffset))
        {
            double px = kf.TimeOffset * effectivePPS;
            double py = bottomY - (Math.Clamp(kf.Value / 200.0, 0, 1) * availH);
            linePoints.Add(new Point(px, py));
            polyLinePoints.Add(new Point(px, py));
        }

        double finalVol = clip.GetInterpolatedValue(clip.DurationSeconds, "Volume", clip.Volume);
        double finalY = bottomY - (Math.Clamp(finalVol / 200.0, 0, 1) * availH);
        linePoints.Add(new Point(width, finalY));
        polyLinePoints.Add(new Point(width, finalY));
        polyLinePoints.Add(new Point(width, bottomY));

        // The visible line ignores hit tests, so clicks pass through to the wider transparent line
        // underneath.
        var volPolyline = new Polyline
        {
            Points = linePoints,
            Stroke = new SolidColorBrush(Color.FromArgb(230, 220, 180, 250)),
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        };
        clipBody.Children.Add(volPolyline);

        // The 14 px transparent stroke gives a wide grab zone along the same points as the visible
        // line.
        var hitPolyline = new Polyline
        {
            Points = linePoints,
            Stroke = Brushes.Transparent,
            StrokeThickness = 14,
            Cursor = Cursors.Hand,
            ToolTip = $"Volume: {clip.Volume:F0}% ({GetVolLabel(clip.Volume)})\nDrag line to adjust | Double-click or Ctrl+click to add keyframe at this time"
        };
        clipBody.Children.Add(hitPolyline);

        // The fill is added after the hit line and would sit above it, so it must stay hit-test
        // invisible or it would swallow clicks on the line.
        var envPolygon = new Polygon
        {
            Points = polyLinePoints,
            Fill = new SolidColorBrush(Color.FromArgb(25, 200, 150, 250)),
            IsHitTestVisible = false
        };
        clipBody.Children.Add(envPolygon);

        // Set only in the no-keyframe branch of the press handler below, when the whole line is
        // dragged.
        bool isDraggingVolLine = false;

        hitPolyline.MouseEnter += (s2, e2) =>
        {
            if (volPolyline != null && !isDraggingVolLine)
                volPolyline.StrokeThickness = 1.8;
        };

        // A double-click, a Ctrl or Alt click, or any click when volume keyframes already exist
        // creates or updates a keyframe at the clicked spot. Only a plain click on a curve without
        // keyframes starts a level drag of the whole line.
        hitPolyline.MouseLeftButtonDown += (s2, e2) =>
        {
            if (IsTrackLocked(clip.Track)) return;
            var pos = e2.GetPosition(clipBody ?? kfsCanvas);
            bool isDoubleClick = e2.ClickCount >= 2;
            bool isModifierClick = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control ||
                                   (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

            if (isDoubleClick || isModifierClick || volKfs.Count > 0)
            {
                // The click's X is turned into a time offset clamped to the clip: 120 px at 40 PPS
                // gives 3 s.
                double clickOffset = Math.Max(0, Math.Min(clip.DurationSeconds, pos.X / effectivePPS));
                // Inverse of the drawing mapping: with bottomY 50 and availH 40, a click at y 30
                // gives (20/40)·200 = 100, rounded to one decimal and clamped to 0–200.
                double val = Math.Round(Math.Clamp(((bottomY - pos.Y) / availH) * 200.0, 0, 200), 1);

                // Values within 4 of 100 snap to 100, so 97.5 becomes 100. Unlike the drags, a
                // click has no snapping at 0 or 200.
                if (Math.Abs(val - 100.0) < 4.0) val = 100.0;

                // A volume keyframe within 0.15 s of the click is overwritten rather than adding a
                // near-duplicate next to it.
                var existingKf = clip.Keyframes.FirstOrDefault(k => k.Property == "Volume" && Math.Abs(k.TimeOffset - clickOffset) < 0.15);
                if (existingKf != null)
                {
                    existingKf.Value = val;
                }
                else
                {
                    var kf = new ClipKeyframe { Property = "Volume", TimeOffset = clickOffset, Value = val };
                    clip.Keyframes.Add(kf);
                }

                // Both keyframe refreshes run so the panel's values and its keyframe buttons
                // reflect the new or changed keyframe before the undo snapshot is taken.
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.PropertiesPanel?.RefreshAllKeyframeButtons();
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
                e2.Handled = true;
                return;
            }

            isDraggingVolLine = true;
            hitPolyline.CaptureMouse();
            e2.Handled = true;
        };

        hitPolyline.MouseMove += (s2, e2) =>
        {
            if (isDraggingVolLine && e2.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e2.GetPosition(clipBody ?? kfsCanvas);
                // Same pixel-to-percent mapping as the click, with snapping near the middle and
                // both ends. 3 becomes 0, 98 becomes 100, and 197 becomes 200.
                double val = Math.Round(Math.Clamp(((bottomY - pos.Y) / availH) * 200.0, 0, 200), 1);

                // Magnetic snapping for 100% or 0% or 200%
                if (Math.Abs(val - 100.0) < 4.0) val = 100.0;
                else if (val < 4.0) val = 0.0;
                else if (val > 196.0) val = 200.0;

                // This changes the clip's base volume, which is what the flat line shows when
                // there are no keyframes.
                clip.Volume = val;
                // The shapes are reshaped to a flat line at the new level right away. The full
                // redraw waits for the release.
                UpdatePolylineVisuals();
                hitPolyline.ToolTip = $"Volume: {val:F0}% ({GetVolLabel(val)})";
                var parentEditor = FindParent<VideoEditorView>(this);
                if (parentEditor != null)
                {
                    parentEditor.PropertiesPanel?.RefreshKeyframedControlValues();
                    // Live playback audio is updated on every move, so the level change is heard
                    // while dragging.
                    parentEditor.UpdateLivePlaybackAudio();
                }
                RaiseTimelineChanged();
                e2.Handled = true;
            }
        };

        hitPolyline.MouseLeftButtonUp += (s2, e2) =>
        {
            if (isDraggingVolLine)
            {
                isDraggingVolLine = false;
                hitPolyline.ReleaseMouseCapture();
                var parentEditor = FindParent<VideoEditorView>(this);
                // The undo snapshot is taken once on release, not on every move.
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
                e2.Handled = true;
            }
        };

        // Fade-in handle
        var fadeInHandle = new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = Brushes.White,
            Cursor = Cursors.SizeWE,
            ToolTip = $"Fade In: {clip.FadeInDuration:F1}s"
        };
        // The fade handles sit at the height of the base clip.Volume, not at the interpolated
        // envelope value.
        double startY = bottomY - (Math.Clamp(clip.Volume / 200.0, 0, 1) * availH);
        // The 3.5 px offset centres the 7 px handle on the point where the fade ends.
        Canvas.SetLeft(fadeInHandle, clip.FadeInDuration * effectivePPS - 3.5);
        Canvas.SetTop(fadeInHandle, startY - 3.5);
        clipBody.Children.Add(fadeInHandle);

        bool isDraggingFadeIn = false;
        fadeInHandle.MouseLeftButtonDown += (s2, e2) =>
        {
            if (IsTrackLocked(clip.Track)) return;
            isDraggingFadeIn = true;
            fadeInHandle.CaptureMouse();
            e2.Handled = true;
        };
        fadeInHandle.MouseMove += (s2, e2) =>
        {
            if (isDraggingFadeIn && e2.LeftButton == MouseButtonState.Pressed && clipBody != null)
            {
                var pos = e2.GetPosition(clipBody);
                // The fade length is the mouse's distance from the clip's left edge in seconds,
                // capped at 48% of the duration: a 10 s clip allows at most 4.8 s.
                double fade = Math.Max(0, Math.Min(clip.DurationSeconds * 0.48, pos.X / effectivePPS));
                // The stored value is rounded to 0.1 s, and it is what the tooltip shows.
                clip.FadeInDuration = Math.Round(fade, 1);
                fadeInHandle.ToolTip = $"Fade In: {clip.FadeInDuration:F1}s";
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.UpdateLivePlaybackAudio();
                // A full redraw happens on every move here, unlike the volume-line drag, which
                // reshapes the existing shapes in place.
                RedrawClips();
                RaiseTimelineChanged();
                e2.Handled = true;
            }
        };
        fadeInHandle.MouseLeftButtonUp += (s2, e2) =>
        {
            if (isDraggingFadeIn)
            {
                isDraggingFadeIn = false;
                fadeInHandle.ReleaseMouseCapture();
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
                e2.Handled = true;
            }
        };

        // Fade-out handle
        var fadeOutHandle = new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = Brushes.White,
            Cursor = Cursors.SizeWE,
            ToolTip = $"Fade Out: {clip.FadeOutDuration:F1}s"
        };
        double endY = bottomY - (Math.Clamp(clip.Volume / 200.0, 0, 1) * availH);
        // The fade-out handle is placed back from the right edge: with width 400, a fade of 2 s
        // and 40 PPS, its centre is at 320.
        Canvas.SetLeft(fadeOutHandle, width - clip.FadeOutDuration * effectivePPS - 3.5);
        Canvas.SetTop(fadeOutHandle, endY - 3.5);
        clipBody.Children.Add(fadeOutHandle);

        bool isDraggingFadeOut = false;
        fadeOutHandle.MouseLeftButtonDown += (s2, e2) =>
        {
            if (IsTrackLocked(clip.Track)) return;
            isDraggingFadeOut = true;
            fadeOutHandle.CaptureMouse();
            e2.Handled = true;
        };
        fadeOutHandle.MouseMove += (s2, e2) =>
        {
            if (isDraggingFadeOut && e2.LeftButton == MouseButtonState.Pressed && clipBody != null)
            {
                var pos = e2.GetPosition(clipBody);
                // The fade-out is measured from the clip's right edge, with the same 48% cap and
                // the same 0.1 s rounding as the fade-in.
                double fade = Math.Max(0, Math.Min(clip.DurationSeconds * 0.48, (width - pos.X) / effectivePPS));
                clip.FadeOutDuration = Math.Round(fade, 1);
                fadeOutHandle.ToolTip = $"Fade Out: {clip.FadeOutDuration:F1}s";
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.UpdateLivePlaybackAudio();
                RedrawClips();
                RaiseTimelineChanged();
                e2.Handled = true;
            }
        };
        fadeOutHandle.MouseLeftButtonUp += (s2, e2) =>
        {
            if (isDraggingFadeOut)
            {
                isDraggingFadeOut = false;
                fadeOutHandle.ReleaseMouseCapture();
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
                e2.Handled = true;
            }
        };

        // Draw interactive diamond keyframes
        foreach (var kf in volKfs)
        {
            // Each diamond is centred on its keyframe's time and level using the same 0–200
            // mapping as the line. The 4.5 offsets centre the 9 px shape.
            double x = kf.TimeOffset * effectivePPS;
            double kfY = bottomY - (Math.Clamp(kf.Value / 200.0, 0, 1) * availH);

            var kfDot = new Path
            {
                Width = 9,
                Height = 9,
                Data = Geometry.Parse("M 0,4.5 L 4.5,0 L 9,4.5 L 4.5,9 Z"),
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(109, 40, 217)),
                StrokeThickness = 1.1,
                Cursor = Cursors.SizeAll,
                ToolTip = $"Volume: {kf.Value:F0}% ({GetVolLabel(kf.Value)}) at {kf.TimeOffset:F2}s\nDrag in 2D (Left/Right = Time, Up/Down = Volume Level)"
            };
            Canvas.SetLeft(kfDot, x - 4.5);
            Canvas.SetTop(kfDot, kfY - 4.5);
            clipBody.Children.Add(kfDot);

            bool isDraggingKf = false;
            // A keyframe drag moves it in two dimensions: X sets the time within the clip, and Y
            // sets the level with the same snapping as the line drag.
            kfDot.MouseMove += (s2, e2) =>
            {
                if (isDraggingKf && e2.LeftButton == MouseButtonState.Pressed && clipBody != null)
                {
                    var pos = e2.GetPosition(clipBody);
                    double newTime = Math.Max(0, Math.Min(clip.DurationSeconds, pos.X / effectivePPS));
                    double newVal = Math.Round(Math.Clamp(((bottomY - pos.Y) / availH) * 200.0, 0, 200), 1);

                    if (Math.Abs(newVal - 100.0) < 4.0) newVal = 100.0;
                    else if (newVal < 4.0) newVal = 0.0;
                    else if (newVal > 196.0) newVal = 200.0;

                    // The keyframe object is edited in place, so clip.Keyframes and the captured
                    // volKfs list both see the new values without being rebuilt.
                    kf.TimeOffset = newTime;
                    kf.Value = newVal;

                    double newX = newTime * effectivePPS;
                    double newY = bottomY - (Math.Clamp(newVal / 200.0, 0, 1) * availH);
                    Canvas.SetLeft(kfDot, newX - 5);
                    Canvas.SetTop(kfDot, newY - 5);

                    string label = GetVolLabel(newVal);
                    kfDot.ToolTip = $"Volume: {newVal:F0}% ({label}) at {newTime:F2}s\nDrag in 2D (Left/Right = Time, Up/Down = Volume Level)";

                    // The envelope is rebuilt from all volume keyframes, re-sorted by time,
                    // because the dragged keyframe may have passed a neighbour. All three shapes
                    // then receive the new points.
                    if (volPolyline != null && envPolygon != null)
                    {
                        var pLinePoints = new PointCollection();
                        var pPolyLinePoints = new PointCollection();
                        pPolyLinePoints.Add(new Point(0, bottomY));
                        double startPos = clip.GetInterpolatedValue(0, "Volume", clip.Volume);
                        double startPosY = bottomY - (Math.Clamp(startPos / 200.0, 0, 1) * availH);
                        pLinePoints.Add(new Point(0, startPosY));
                        pPolyLinePoints.Add(new Point(0, startPosY));

                        foreach (var fKf in volKfs.OrderBy(k => k.TimeOffset))
                        {
                            double fx = fKf.TimeOffset * effectivePPS;
                            double fy = bottomY - (Math.Clamp(fKf.Value / 200.0, 0, 1) * availH);
                            pLinePoints.Add(new Point(fx, fy));
                            pPolyLinePoints.Add(new Point(fx, fy));
                        }

                        double endPos = clip.GetInterpolatedValue(clip.DurationSeconds, "Volume", clip.Volume);
                        double endPosY = bottomY - (Math.Clamp(endPos / 200.0, 0, 1) * availH);
                        pLinePoints.Add(new Point(width, endPosY));
                        pPolyLinePoints.Add(new Point(width, endPosY));
                        pPolyLinePoints.Add(new Point(width, bottomY));

                        volPolyline.Points = pLinePoints;
                        envPolygon.Points = pPolyLinePoints;
                        if (hitPolyline != null) hitPolyline.Points = pLinePoints;
                    }

                    var parentEditor = FindParent<VideoEditorView>(this);
                    if (parentEditor != null)
                    {
                        // The clip's keyframed values are re-evaluated at the current playhead
                        // before the panel refresh, so the panel shows the effect of the drag.
                        clip.ApplyInterpolatedKeyframes(_playheadSeconds);
                        parentEditor.PropertiesPanel?.RefreshKeyframedControlValues();
                        parentEditor.UpdateLivePlaybackAudio();
                    }
                    RaiseTimelineChanged();
                    e2.Handled = true;
                }
            };
            kfDot.MouseLeftButtonDown += (s2, e2) =>
            {
                if (IsTrackLocked(clip.Track)) return;
                _selectedKeyframe = kf;
                _selectedKeyframeClip = clip;
                // Pressing a diamond also selects it and moves the playhead to its absolute time:
                // a clip starting at 12 s with a keyframe at 1.5 s moves it to 13.5 s.
                SetPlayheadSeconds(clip.StartSeconds + kf.TimeOffset);
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.PropertiesPanel?.RefreshAllKeyframeButtons();
                isDraggingKf = true;
                kfDot.CaptureMouse();
                RedrawClips();
                e2.Handled = true;
            };
            kfDot.MouseLeftButtonUp += (s2, e2) =>
            {
                if (isDraggingKf)
                {
                    isDraggingKf = false;
                    kfDot.ReleaseMouseCapture();
                    var parentEditor = FindParent<VideoEditorView>(this);
                    if (parentEditor != null)
                    {
                        clip.ApplyInterpolatedKeyframes(_playheadSeconds);
                        parentEditor.PropertiesPanel?.RefreshKeyframedControlValues();
                        parentEditor.FlushUndoState();
                    }
                    RedrawClips();
                    RaiseTimelineChanged();
                    e2.Handled = true;
                }
            };

            // Right-click menu for this keyframe. Every entry ends with the same refresh, undo
            // snapshot, redraw and change event.
            var cmKf = new ContextMenu();
            var deleteItem = new MenuItem { Header = "❌ Delete Keyframe" };
            deleteItem.Click += (ms, me) =>
            {
                // If the deleted keyframe was the selected one, the selection is cleared as well,
                // so nothing keeps pointing at the removed keyframe.
                clip.Keyframes.Remove(kf);
                if (_selectedKeyframe == kf)
                {
                    _selectedKeyframe = null;
                    _selectedKeyframeClip = null;
                }
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.PropertiesPanel?.RefreshAllKeyframeButtons();
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
            };
            cmKf.Items.Add(deleteItem);
            cmKf.Items.Add(new Separator());

            // This entry sets the keyframe's value to 100.
            var repeatItem = new MenuItem { Header = "🔄 Repeat Last Value" };
            repeatItem.Click += (ms, me) =>
            {
                kf.Value = 100.0;
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
            };
            cmKf.Items.Add(repeatItem);

            // This entry sets the keyframe's value to 0.
            var instantJumpItem = new MenuItem { Header = "↪ Instant Jump Value" };
            instantJumpItem.Click += (ms, me) =>
            {
                kf.Value = 0.0;
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
            };
            cmKf.Items.Add(instantJumpItem);

            // This entry sets the keyframe's value to 50.
            var linearRampItem = new MenuItem { Header = "📈 Linear Ramp From Last Value" };
            linearRampItem.Click += (ms, me) =>
            {
                kf.Value = 50.0;
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
            };
            cmKf.Items.Add(linearRampItem);

            // This entry sets the keyframe's value to 200, the top of the volume scale.
            var constantItem = new MenuItem { Header = "─ Apply Constant Value of 200.00%" };
            constantItem.Click += (ms, me) =>
            {
                kf.Value = 200.0;
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
            };
            cmKf.Items.Add(constantItem);

            kfDot.ContextMenu = cmKf;
        }

        // Used only by the no-keyframe line drag: it draws a flat line at clip.Volume across the
        // full width and closes the fill under it. A fresh point collection is assigned to all
        // three shapes.
        void UpdatePolylineVisuals()
        {
            double y = bottomY - Math.Clamp(clip.Volume / 200.0, 0, 1) * availH;
            var pts = new PointCollection { new Point(0, y), new Point(width, y) };
            volPolyline.Points = pts;
            hitPolyline.Points = pts;
            envPolygon.Points = new PointCollection { new Point(0, bottomY), new Point(0, y), new Point(width, y), new Point(width, bottomY) };
        }
    }

    /// <summary>
    /// Draws a draggable diamond for each speed keyframe, with selection, a time-only drag and a
    /// delete menu. No line or fill is drawn for speed.
    /// </summary>
    private void DrawSpeedCurve(Canvas clipBody, TimelineClip clip, double width, double bottomY, double availH, double effectivePPS)
    {
        var spdKfs = clip.Keyframes.Where(k => k.Property == "Speed").ToList();

        // Draw interactive speed keyframes
        foreach (var kf in spdKfs)
        {
            double x = kf.TimeOffset * effectivePPS;
            // Speed uses a 0–400 scale: a value of 200 sits halfway up availH, and values above
            // 400 are drawn at the top edge.
            double kfY = bottomY - (Math.Clamp(kf.Value / 400.0, 0, 1) * availH);

            var kfDot = new Path
            {
                Width = 9,
                Height = 9,
                Data = Geometry.Parse("M 0,4.5 L 4.5,0 L 9,4.5 L 4.5,9 Z"),
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(220, 110, 30)),
                StrokeThickness = 1.1,
                Cursor = Cursors.SizeAll,
                ToolTip = $"Speed: {kf.Value:F1}x at {kf.TimeOffset:F2}s"
            };
            Canvas.SetLeft(kfDot, x - 4.5);
            Canvas.SetTop(kfDot, kfY - 4.5);
            clipBody.Children.Add(kfDot);

            bool isDraggingKf = false;
            kfDot.MouseMove += (s2, e2) =>
            {
                if (isDraggingKf && e2.LeftButton == MouseButtonState.Pressed && clipBody != null)
                {
                    var pos = e2.GetPosition(clipBody);
                    // Only the time changes while dragging, clamped to 0..clip duration. The
                    // diamond keeps its height and the value is untouched.
                    double newTime = pos.X / effectivePPS;
                    kf.TimeOffset = Math.Max(0, Math.Min(clip.DurationSeconds, newTime));
                    Canvas.SetLeft(kfDot, kf.TimeOffset * effectivePPS - 4.5);

                    var parentEditor = FindParent<VideoEditorView>(this);
                    if (parentEditor != null)
                    {
                        // The clip's keyframed values are re-evaluated at the playhead on each
                        // move. Unlike the volume drag, live playback audio is not updated here.
                        clip.ApplyInterpolatedKeyframes(_playheadSeconds);
                        parentEditor.PropertiesPanel?.RefreshKeyframedControlValues();
                    }
                    RaiseTimelineChanged();
                    e2.Handled = true;
                }
            };
            // As with volume, a press selects the keyframe and moves the playhead to
            // clip.StartSeconds + TimeOffset before the drag starts.
            kfDot.MouseLeftButtonDown += (s2, e2) =>
            {
                if (IsTrackLocked(clip.Track)) return;
                _selectedKeyframe = kf;
                _selectedKeyframeClip = clip;
                SetPlayheadSeconds(clip.StartSeconds + kf.TimeOffset);
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.PropertiesPanel?.RefreshAllKeyframeButtons();
                isDraggingKf = true;
                kfDot.CaptureMouse();
                RedrawClips();
                e2.Handled = true;
            };
            kfDot.MouseLeftButtonUp += (s2, e2) =>
            {
                if (isDraggingKf)
                {
                    isDraggingKf = false;
                    kfDot.ReleaseMouseCapture();
                    var parentEditor = FindParent<VideoEditorView>(this);
                    if (parentEditor != null)
                    {
                        clip.ApplyInterpolatedKeyframes(_playheadSeconds);
                        parentEditor.PropertiesPanel?.RefreshKeyframedControlValues();
                        parentEditor.FlushUndoState();
                    }
                    RedrawClips();
                    RaiseTimelineChanged();
                    e2.Handled = true;
                }
            };

            // The speed keyframe menu has only the delete entry, which clears the selection if it
            // pointed at this keyframe.
            var cmKf = new ContextMenu();
            var deleteItem = new MenuItem { Header = "❌ Delete Keyframe" };
            deleteItem.Click += (ms, me) =>
            {
                clip.Keyframes.Remove(kf);
                if (_selectedKeyframe == kf)
                {
                    _selectedKeyframe = null;
                    _selectedKeyframeClip = null;
                }
                var parentEditor = FindParent<VideoEditorView>(this);
                parentEditor?.PropertiesPanel?.RefreshKeyframedControlValues();
                parentEditor?.PropertiesPanel?.RefreshAllKeyframeButtons();
                parentEditor?.FlushUndoState();
                RedrawClips();
                RaiseTimelineChanged();
            };
            cmKf.Items.Add(deleteItem);
            kfDot.ContextMenu = cmKf;
        }
    }
}
