/*
 * Editing handlers for timeline clips, shared by the timeline container: context-menu wiring,
 * moving a clip to another track, dragging a clip's effect-range marker, drawing the volume
 * envelope, and adding keyframes, fades and audio-effect ranges. Most handlers change the clip,
 * then ask the parent VideoEditorView to flush undo state, redraw the clips and raise the
 * timeline-changed notification. A duration of -1 for the visual or audio effect range means the
 * effect covers the whole clip. Volume values run from 0 to 200 and map linearly onto the vertical
 * space of the envelope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PeltaTix.Helpers;
using PeltaTix.Models;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Each menu item gets a lambda that ignores the sender and event args and acts on the
        /// current selection.
        /// </summary>
        private void SetupSharedContextMenus()
        {
            Menu_DecomposeCompound.Click += (s, e) => DecomposeCompoundClip();
            Menu_CreateCompound.Click += (s, e) => CreateCompoundClip();
            Menu_SelectAllClips.Click += (s, e) => SelectAllClips();
            
            Menu_DeleteClip.Click += (s, e) => DeleteSelectedClip();
            Menu_RippleDeleteGap.Click += (s, e) => RippleDeleteSelectedClip();
        }

        private void MoveClipToTrack(TimelineClip clip, string capturedTrack)
        {
            // A locked target track stops the move before anything is changed; the user only sees
            // a status message.
            if (IsTrackLocked(capturedTrack))
            {
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Track " + GetTrackDisplayName(capturedTrack) + " is locked!");
                return;
            }

            // The change notification is raised before the track and start are updated, not after.
            RaiseTimelineChanged();
            clip.Track = capturedTrack;
            // The clip keeps its duration, but its start is searched again on the new track, so it
            // can shift away from its old time; the clip itself is passed in along with the start
            // and duration.
            clip.StartSeconds = FindNonOverlappingStart(capturedTrack, clip.StartSeconds, clip.DurationSeconds, clip);
            RedrawClips();
            FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("Moved clip to " + GetTrackDisplayName(capturedTrack) + ".");
        }

        private void ToggleClipMute(TimelineClip clip, bool isVidMuted)
        {
            // The flag is the current mute state, so the volume flips: a muted clip goes back to
            // 100, any other clip drops to 0.
            SetClipVolume(clip, isVidMuted ? 100 : 0);
        }

        private void AttachEffectMarkerDrag(Border markerBorder, TimelineClip clip, double effectivePPS)
        {
            // These locals are captured by all four handlers below and act as shared drag state
            // for this one marker; an empty dragMode means no drag is in progress.
            string dragMode = "";
            Point dragStartPoint = default;
            double startOffset = 0;
            double startDuration = 0;

            // This hover handler only changes the cursor while idle: the 6-pixel zones at each end
            // show a resize cursor, and the middle shows a hand.
            markerBorder.MouseMove += (s, e) =>
            {
                if (dragMode != "") return;
                Point pos = e.GetPosition(markerBorder);
                if (pos.X < 6 || pos.X > markerBorder.ActualWidth - 6)
                    markerBorder.Cursor = Cursors.SizeWE;
                else
                    markerBorder.Cursor = Cursors.Hand;
            };

            markerBorder.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                markerBorder.CaptureMouse();
                dragStartPoint = e.GetPosition(RulerCanvas);
                startOffset = clip.EffectStartOffset;
                // The -1 full-duration sentinel is resolved here, so on a 10 s clip an unset
                // duration counts as 10 s for the drag math.
                startDuration = clip.EffectDuration == -1 ? clip.DurationSeconds : clip.EffectDuration;

                Point pos = e.GetPosition(markerBorder);
                // The mode is fixed once, from where the press landed, and stays the same until
                // release.
                if (pos.X < 6) dragMode = "LeftEdge";
                else if (pos.X > markerBorder.ActualWidth - 6) dragMode = "RightEdge";
                else dragMode = "Move";
            };

            markerBorder.MouseMove += (s, e) =>
            {
                if (dragMode == "") return;
                Point pos = e.GetPosition(RulerCanvas);
                // Positions are measured on RulerCanvas and not on the marker, because the marker
                // moves during the drag and its own coordinates would shift under the pointer.
                double deltaSeconds = (pos.X - dragStartPoint.X) / effectivePPS;

                if (dragMode == "Move")
                {
                    // Move keeps the range inside the clip. Example: a 10 s clip with a 4 s effect
                    // starting at 2 s, dragged +7 s, stops at min(10-4, 9) = 6.
                    clip.EffectStartOffset = Math.Max(0, Math.Min(clip.DurationSeconds - startDuration, startOffset + deltaSeconds));
                }
                else if (dragMode == "LeftEdge")
                {
                    // The right end stays at startOffset + startDuration, and the left edge cannot
                    // come closer than 0.5 s to it. Example: offset 2 and duration 4 give a limit
                    // of 5.5, so a +5 s drag ends at 5.5 with a duration of 0.5.
                    double maxOffset = startOffset + startDuration - 0.5;
                    double newOffset = Math.Max(0, Math.Min(maxOffset, startOffset + deltaSeconds));
                    double newDuration = startDuration - (newOffset - startOffset);
                    clip.EffectStartOffset = newOffset;
                    clip.EffectDuration = Math.Max(0.5, newDuration);
                }
                else if (dragMode == "RightEdge")
                {
                    // Right-edge drags keep the offset and limit the duration to between 0.5 s and
                    // the rest of the clip after the offset.
                    double maxDuration = clip.DurationSeconds - startOffset;
                    clip.EffectDuration = Math.Max(0.5, Math.Min(maxDuration, startDuration + deltaSeconds));
                }

                Canvas.SetLeft(markerBorder, clip.EffectStartOffset * effectivePPS);
                // A width of at least 4 pixels keeps very short ranges visible and grabbable.
                markerBorder.Width = Math.Max(4, clip.EffectDuration * effectivePPS);
                // Listeners are notified on every move sample, but undo state is only flushed on
                // release.
                RaiseTimelineChanged();

                var view = FindParent<VideoEditorView>(this);
                view?.PropertiesPanel?.SetStatusMessage($"Effect Timing: {clip.EffectStartOffset:F2}s - {clip.EffectStartOffset + clip.EffectDuration:F2}s");
                view?.UpdateLivePreviewAtPlayhead();
            };

            markerBorder.MouseLeftButtonUp += (s, e) =>
            {
                if (dragMode == "") return;
                // Release ends the drag: the undo snapshot is flushed once for the whole gesture,
                // and a full redraw rebuilds the marker from the final clip values.
                markerBorder.ReleaseMouseCapture();
                dragMode = "";
                var view = FindParent<VideoEditorView>(this);
                view?.FlushUndoState();
                RedrawClips();
                view?.UpdateLivePreviewAtPlayhead();
            };
        }

        private void ResetClipEffectToFullDuration(TimelineClip clip)
        {
            clip.EffectStartOffset = 0;
            // Setting the -1 sentinel makes the effect cover the whole clip again; the effect name
            // is kept.
            clip.EffectDuration = -1;
            var view = FindParent<VideoEditorView>(this);
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
            view?.UpdateLivePreviewAtPlayhead();
            view?.PropertiesPanel?.SetStatusMessage("Effect '" + clip.EffectName + "' set to full clip duration.");
        }

        private void RemoveClipEffect(TimelineClip clip)
        {
            // The name is captured before it is overwritten so that the status message can still
            // show it.
            string removedEffect = clip.EffectName;
            clip.EffectName = "None";
            clip.EffectStartOffset = 0;
            clip.EffectDuration = -1;
            var view = FindParent<VideoEditorView>(this);
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
            view?.UpdateLivePreviewAtPlayhead();
            view?.PropertiesPanel?.SetStatusMessage("Effect '" + removedEffect + "' removed from clip.");
        }

        private void ReportAudioExtractionProgress(VideoEditorView? view, double percent)
        {
            UpdateAudioExtractionLoading(percent);
            view?.PropertiesPanel?.SetStatusMessage($"Extracting audio from video... {percent:0}%");
        }

        /// <summary>
        /// Builds the envelope line and a filled area under it. Y is bottomY - clamp(volume/200, 0,
        /// 1) * availH; for example, volume 100 with bottomY 50 and availH 40 gives y = 30.
        /// </summary>
        private void UpdateVolumeEnvelope(TimelineClip clip, List<ClipKeyframe> volKfs, Polyline? volPolyline, Polygon? envPolygon, Polyline? hitPolyline, double bottomY, double availH, double width, double effectivePPS)
        {
            // Nothing is drawn if the line or fill shape is missing; the hit polyline is optional.
            if (volPolyline == null || envPolygon == null) return;

            var linePoints = new PointCollection();
            var fillPoints = new PointCollection();
            // The fill starts and ends at bottomY at the two edges, which closes the polygon under
            // the line.
            fillPoints.Add(new Point(0, bottomY));

            if (volKfs.Count > 0)
            {
                // The values at time 0 and at the clip end are interpolated, so the line spans the
                // full width even when the first keyframe comes after the start or the last one
                // before the end.
                double startVolume = clip.GetInterpolatedValue(0, "Volume", clip.Volume);
                double startY = bottomY - Math.Clamp(startVolume / 200, 0, 1) * availH;
                linePoints.Add(new Point(0, startY));
                fillPoints.Add(new Point(0, startY));

                foreach (var kf in volKfs.OrderBy(k => k.TimeOffset))
                {
                    // Keyframes are drawn in time order, and their x is clamped so that
                    // out-of-range times sit on the clip edges.
                    double x = Math.Max(0, Math.Min(width, kf.TimeOffset * effectivePPS));
                    double y = bottomY - Math.Clamp(kf.Value / 200, 0, 1) * availH;
                    linePoints.Add(new Point(x, y));
                    fillPoints.Add(new Point(x, y));
                }

                double endVolume = clip.GetInterpolatedValue(clip.DurationSeconds, "Volume", clip.Volume);
                double endY = bottomY - Math.Clamp(endVolume / 200, 0, 1) * availH;
                linePoints.Add(new Point(width, endY));
                fillPoints.Add(new Point(width, endY));
            }
            else
            {
                // With no volume keyframes the envelope is a flat line at the clip's base volume.
                double y = bottomY - Math.Clamp(clip.Volume / 200, 0, 1) * availH;
                linePoints.Add(new Point(0, y));
                linePoints.Add(new Point(width, y));
                fillPoints.Add(new Point(0, y));
                fillPoints.Add(new Point(width, y));
            }

            fillPoints.Add(new Point(width, bottomY));
            volPolyline.Points = linePoints;
            envPolygon.Points = fillPoints;
            // The hit polyline shares the same point collection, so its clickable area matches the
            // visible line.
            if (hitPolyline != null) hitPolyline.Points = linePoints;
        }

        private static void HighlightVolumeEnvelope(Polyline? volPolyline)
        {
            if (volPolyline != null) volPolyline.StrokeThickness = 2.6;
        }

        private void AddVolumeKeyframeAtMouse(TimelineClip clip, IInputElement relativeTo, double bottomY, double availH, double effectivePPS)
        {
            Point pos = Mouse.GetPosition(relativeTo);
            // This is the reverse of the envelope mapping. The time is clamped to the clip length.
            double time = Math.Max(0, Math.Min(clip.DurationSeconds, pos.X / effectivePPS));
            // The value is rounded to one decimal, and anything within 4 of 100 snaps to 100. For
            // example, 97.3 becomes 100, which makes the unity level easy to hit.
            double value = Math.Round(Math.Clamp((bottomY - pos.Y) / availH * 200, 0, 200), 1);
            if (Math.Abs(value - 100) < 4) value = 100;
            AddKeyframeToClip(clip, "Volume", time, value);
        }

        private void AddPanKeyframeAtMouse(TimelineClip clip, IInputElement relativeTo, double effectivePPS)
        {
            Point pos = Mouse.GetPosition(relativeTo);
            double time = Math.Max(0, Math.Min(clip.DurationSeconds, pos.X / effectivePPS));
            // Only the time comes from the mouse; the pan keyframe stores the clip's current
            // AudioPan value.
            AddKeyframeToClip(clip, "AudioPan", time, clip.AudioPan);
        }

        /// <summary>
        /// The base volume and every given volume keyframe are set to the same level, which
        /// flattens the envelope while keeping its keyframes.
        /// </summary>
        private void SetClipVolumeLevel(TimelineClip clip, List<ClipKeyframe> volKfs, double level)
        {
            clip.Volume = level;
            foreach (var kf in volKfs)
            {
                kf.Value = level;
            }
            var view = FindParent<VideoEditorView>(this);
            view?.PropertiesPanel?.RefreshKeyframedControlValues();
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
        }

        private void ApplyDefaultFadeIn(TimelineClip clip)
        {
            // A fixed 1-second fade is set, and the properties panel is refreshed so its controls
            // show the new value.
            clip.FadeInDuration = 1;
            var view = FindParent<VideoEditorView>(this);
            view?.PropertiesPanel?.RefreshKeyframedControlValues();
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
        }

        private void ApplyDefaultFadeOut(TimelineClip clip)
        {
            clip.FadeOutDuration = 1;
            var view = FindParent<VideoEditorView>(this);
            view?.PropertiesPanel?.RefreshKeyframedControlValues();
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
        }

        private void ClearVolumeKeyframes(TimelineClip clip)
        {
            // Only Volume keyframes are removed, and the keyframe buttons are refreshed as well as
            // the values.
            clip.Keyframes.RemoveAll(k => k.Property == "Volume");
            var view = FindParent<VideoEditorView>(this);
            view?.PropertiesPanel?.RefreshKeyframedControlValues();
            view?.PropertiesPanel?.RefreshAllKeyframeButtons();
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
        }

        private void SetAudioEffectFullDuration(TimelineClip clip)
        {
            clip.AudioEffectStartOffset = 0;
            clip.AudioEffectDuration = -1;
            var view = FindParent<VideoEditorView>(this);
            // Rendering runs asynchronously; its completion callback moves the reload onto the UI
            // thread with Dispatcher.Invoke. Undo flush and redraw happen right away without
            // waiting for the render.
            AudioEffectsEngine.RenderProcessedAudioAsync(clip, p =>
            {
                Dispatcher.Invoke(() => view?.ReloadProcessedAudio(clip));
            });
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
        }

        private void RemoveAudioEffect(TimelineClip clip)
        {
            clip.AudioEffectName = "None";
            clip.AudioEffectStartOffset = 0;
            clip.AudioEffectDuration = -1;
            var view = FindParent<VideoEditorView>(this);
            // After removal the processed audio is reloaded directly, with no new render started.
            view?.ReloadProcessedAudio(clip);
            view?.PropertiesPanel?.RefreshKeyframedControlValues();
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
        }

        private void SetAudioEffectAtPlayhead(TimelineClip clip, double maxLength)
        {
            // The offset is the playhead's position inside the clip, clamped to the clip. Example:
            // a clip at 10 s lasting 8 s, with the playhead at 13 s and maxLength 5, gives offset
            // 3 and duration min(5, 8-3) = 5. A playhead before the clip gives offset 0.
            double offset = Math.Max(0, Math.Min(clip.DurationSeconds, _playheadSeconds - clip.StartSeconds));
            clip.AudioEffectStartOffset = offset;
            clip.AudioEffectDuration = Math.Min(maxLength, clip.DurationSeconds - offset);
            var view = FindParent<VideoEditorView>(this);
            AudioEffectsEngine.RenderProcessedAudioAsync(clip, p =>
            {
                Dispatcher.Invoke(() => view?.ReloadProcessedAudio(clip));
            });
            view?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
        }
    }
}
