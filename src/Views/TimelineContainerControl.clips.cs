/*
 * Builds the on-screen element for one timeline clip and attaches all of its mouse, drag-and-drop
 * and context-menu behaviour. DrawClipVisual looks up the clip's track canvas and converts start
 * and duration to pixels with the zoomed pixels-per-second rate. It then stacks a themed Border
 * holding a content preview (live voiceover waveform, video thumbnails, audio waveform or image
 * tiles), an optional effect bar, transition overlays with resize grips and keyframe dots. Left
 * clicks are routed by the active tool to razor splitting or lasso, hand scrolling, or selection
 * and dragging through ClipBody_MouseLeftButtonDown; on release, a group drag is snapped to a
 * half-second grid, checked against selected clips that are not moving, applied to every clip in
 * _dragOffsetStarts, and the timeline is redrawn. The code reads and writes shared control state
 * such as the selection sets, drag flags, _dragOffsetStarts and _clipCount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PeltaTix.Helpers;
using PeltaTix.Services;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl
    {
        /// <summary>
        /// Draws one clip on its track canvas and wires its handlers. It returns without drawing
        /// anything when the clip's Track name has no canvas in _trackCanvases. Each call adds a
        /// new element to the track and increments _clipCount without removing any element drawn
        /// earlier for the same clip.
        /// </summary>
        private void DrawClipVisual(TimelineClip clip)
        {
            Canvas? track = null;
            if (_trackCanvases.TryGetValue(clip.Track, out var t))
            {
                track = t;
            }

            // Without a track canvas there is nothing to place the clip on, so nothing is drawn
            // and no handlers are attached.
            if (track == null) return;

            // Pixels per timeline second at the current zoom. For example, 50 px/s at zoom 2 gives
            // 100, so a clip starting at 3 s and lasting 1.5 s lands at x = 300 and is 150 px
            // wide.
            double effectivePPS = _pixelsPerSecond * _zoomLevel;
            double x = clip.StartSeconds * effectivePPS;
            double width = clip.DurationSeconds * effectivePPS;
            // An unset WPF Height is NaN, and NaN > 0 is false, so a track without an explicit
            // positive height falls back to 40 px.
            double height = track.Height > 0 ? track.Height : 40;

            // A clip counts as selected if it is in the multi-selection set or is the single
            // selected clip. This drives the thicker border and the selected border brush.
            bool isSelected = _selectedClips.Contains(clip) || _selectedClip == clip;
            // The body is 2 px narrower than its time span but never under 4 px, so very short
            // clips stay clickable. Together with the x + 1 placement below, this leaves a 1 px
            // gap at each end. Disabled clips are drawn at 40 % opacity, and the cursor reflects
            // the current tool.
            var clipBody = new Border
            {
                Width = Math.Max(width - 2, 4),
                Height = height - 4,
                BorderThickness = isSelected ? new Thickness(2) : new Thickness(1),
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true,
                Cursor = ActiveTool == "Razor" ? Cursors.Cross : (ActiveTool == "Hand" ? Cursors.Hand : Cursors.SizeWE),
                Opacity = clip.IsEnabled ? 1.0 : 0.4,
                DataContext = clip
            };

            // The track-name prefix chooses the theme brushes, and the first match wins. A-tracks
            // are audio, P-tracks or exactly V2 are image, T-tracks are text, and every other
            // track keeps the video brushes.
            string bgKey = "VideoClipBackgroundBrush";
            string accentKey = "VideoClipAccentBrush";
            if (clip.Track.StartsWith("A"))
            {
                bgKey = "AudioClipBackgroundBrush";
                accentKey = "AudioClipAccentBrush";
            }
            else if (clip.Track.StartsWith("P") || clip.Track == "V2")
            {
                bgKey = "ImageClipBackgroundBrush";
                accentKey = "ImageClipAccentBrush";
            }
else if (clip.Track.StartsWith("T"))
{
    bgKey = "TextClipBackgroundBrush";
    accentKey = "TextClipAccentBrush";
}

// SetResourceReference keeps the brush tied to the resource key, so swapping the resource in the
// theme recolours existing clips without redrawing them.
clipBody.SetResourceReference(Border.BackgroundProperty, bgKey);

// A selected clip uses the shared selection border brush instead of its type accent brush.
if (isSelected)
{
    clipBody.SetResourceReference(Border.BorderBrushProperty, "ClipSelectedBorderBrush");
}
else
{
    clipBody.SetResourceReference(Border.BorderBrushProperty, accentKey);
}

            // The title is trimmed with an ellipsis rather than wrapped, so long names never
            // change the badge height.
            var textBlock = new TextBlock
            {
                Text = GetClipDisplayTitle(clip),
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(4, 1, 4, 1),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The foreground is also a resource reference, so the label follows theme changes like
            // the body.
            textBlock.SetResourceReference(TextBlock.ForegroundProperty, "PPro_TextPrimaryBrush");

            // Calculate dynamic left offset for text if there is a transition In handle (Text clips should NOT shift)
            double textLeft = 4;
            // The label moves 6 px past the transition-in overlay, using the same width clamp as
            // that overlay below: at least 10 px and at most width − 10. For example, a 1 s
            // transition at 100 px/s on a 300 px clip gives a 100 px overlay, so the label starts
            // at 106.
            if (clip.TransitionInDuration > 0 && clip.TransitionInType != "None" && !IsTextClip(clip))
            {
                double inWidth = clip.TransitionInDuration * effectivePPS;
                double drawnInWidth = Math.Max(10, Math.Min(inWidth, width - 10));
                textLeft = drawnInWidth + 6;
            }

            // Wrap textBlock inside a Border badge with a complementary backdrop and border line
            var labelBadge = new Border
            {
                Tag = "ClipLabelBadge",
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(textLeft, 2, 4, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
                BorderThickness = new Thickness(1),
                Child = textBlock
            };
            // The badge gets its own raised surface and border brushes so the title stays readable
            // over thumbnails and waveforms.
            labelBadge.SetResourceReference(Border.BackgroundProperty, "PPro_SurfaceRaisedBrush");
            labelBadge.SetResourceReference(Border.BorderBrushProperty, "PPro_BorderBrush");
            // Z-index 50 keeps the badge above the preview canvases added before it in the same
            // grid. Because it is not hit-test visible, clicks on the title still reach the clip
            // body.
            Panel.SetZIndex(labelBadge, 50);

            // Texture Mapping inside clip background based on extension/track
            string filePath = clip.FilePath;
            // Audio is recognised either by extension or by any A-track, while video and image
            // detection rely only on the file extension.
            bool isAudioFile = SupportedVideoFormats.IsAudioFile(filePath) || clip.Track.StartsWith("A");
            bool isVideoFile = SupportedVideoFormats.IsVideoFile(filePath);
            bool isImageFile = SupportedVideoFormats.IsImageFile(filePath);

            // overlapGrid layers everything inside the body. Children added later draw on top:
            // content first, then the effect bar, transition overlays, resize grips and keyframe
            // dots.
            var overlapGrid = new Grid { ClipToBounds = true };
            var contentGrid = new Grid { Margin = new Thickness(0) };

            // The clip currently being recorded takes priority over any file-type branch. It draws
            // _voiceoverPeaks and passes fixed values 100.0, 1.0 and 0.0 and a null clip instead
            // of the clip's own volume, speed, source start and the clip itself.
            if (_isRecordingVoiceover && clip == _recordingVoiceoverClip)
            {
                // The live preview is at least 64 px wide, even when the recorded clip is still
                // shorter on screen; ClipToBounds on the outer grids cuts off any overflow.
                double previewW = Math.Max(width - 6, 64);

                // Container for live recording preview
                var previewContainer = new Grid();

                // Live scrolling preview
                var livePreview = new Canvas
                {
                    Width = previewW,
                    Height = height - 6,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                previewContainer.Children.Add(livePreview);

                // labelBadge is added in exactly one branch because a WPF element may have only
                // one parent. Adding it after the preview puts it on top.
                previewContainer.Children.Add(labelBadge);
                contentGrid.Children.Add(previewContainer);

                // The waveform is drawn right away into livePreview, 2 px shorter than the body so
                // it sits inside the border.
                DrawRealtimeWaveform(livePreview, _voiceoverPeaks, previewW, height - 6, 100.0, 1.0, 0.0, null);
            }
            else if (isVideoFile && System.IO.File.Exists(clip.FilePath))
            {
                // Professional video timeline preview: render a crisp distinct thumbnail per frame
                double tileH = height - 4;
                // The thumbnail strip is at least one tile height wide, so even a tiny clip gets
                // room for a frame. GetThumbCount decides how many frames fit into contentW.
                double contentW = Math.Max(width - 6, tileH);
                int thumbCount = GetThumbCount(clip, contentW);

                var thumbCanvas = new Canvas
                {
                    Width = contentW,
                    Height = height - 4,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ClipToBounds = true
                };
                // The thumbnail canvas is added before the badge so the title draws above the
                // frames.
                contentGrid.Children.Add(thumbCanvas);
                contentGrid.Children.Add(labelBadge);
                // Thumbnails fill thumbCanvas asynchronously after this method has returned. The
                // requested frame height is height − 6, 2 px less than the canvas.
                LoadVideoThumbnailsAsync(clip, thumbCanvas, thumbCount, VideoThumbFrameWidth, (int)(height - 6));
            }
            else if (isAudioFile && System.IO.File.Exists(clip.FilePath))
            {
                // The audio preview is at least 64 px wide. The height is truncated to an int
                // because the bitmap waveform fallback needs whole pixels.
                double drawW = Math.Max(width - 6, 64);
                int drawH = (int)(height - 6);

                var audioPreviewGrid = new Grid();

                // Draw actual audio waveform
                if ((clip.RecordedPeaks == null || clip.RecordedPeaks.Count == 0))
                {
                    // If the clip has no peaks of its own but extraction already produced peaks
                    // for the same file path, those are put on the clip. This lets the vector
                    // branch below be used without extracting again.
                    if (_audioPeaksCache.TryGetValue(clip.FilePath, out var cachedPeaks) && cachedPeaks.Count > 0)
                    {
                        clip.RecordedPeaks = cachedPeaks;
                    }
                }

                // The vector waveform honours the clip's volume, speed and source start offset, so
                // trimmed, sped-up or quieter clips show the matching part and level of the
                // signal.
                if (clip.RecordedPeaks != null && clip.RecordedPeaks.Count > 0)
                {
                    var waveformCanvas = new Canvas
                    {
                        Width = drawW,
                        Height = height - 6,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    // The canvas goes in first and the badge second, so the title overlays the
                    // waveform.
                    audioPreviewGrid.Children.Add(waveformCanvas);
                    audioPreviewGrid.Children.Add(labelBadge);
                    contentGrid.Children.Add(audioPreviewGrid);

                    DrawRealtimeWaveform(waveformCanvas, clip.RecordedPeaks, drawW, height - 6, clip.Volume, clip.Speed, clip.SourceStartSeconds, clip);
                }
                else
                {
                    // Without peaks, a raster waveform image is stretched to fill the clip at 85 %
                    // opacity.
                    var waveImg = new Image
                    {
                        Stretch = Stretch.Fill,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Opacity = 0.85
                    };
                    // Nearest-neighbour scaling keeps the waveform bars hard-edged instead of
                    // blurred when the bitmap is stretched to a different width.
                    RenderOptions.SetBitmapScalingMode(waveImg, BitmapScalingMode.NearestNeighbor);

                    audioPreviewGrid.Children.Add(waveImg);
                    audioPreviewGrid.Children.Add(labelBadge);
                    contentGrid.Children.Add(audioPreviewGrid);

                    // Both calls start asynchronous work. The bitmap fills waveImg, while peak
                    // extraction runs separately; a later draw that finds peaks on the clip or in
                    // _audioPeaksCache takes the vector branch above.
                    LoadAudioWaveformAsync(clip, waveImg, (int)drawW, drawH);
                    EnsurePeaksExtractedAsync(clip);
                }
            }
            else if (isImageFile && System.IO.File.Exists(clip.FilePath))
            {
                // Any exception while laying out image tiles is swallowed, and the clip falls back
                // to showing only its label.
                try
                {
                    // Image tiles get at least 10 px of width. UpdateImageThumbnailsLayout fills
                    // thumbsCanvas for the given width and height.
                    double contentW = Math.Max(width - 6, 10);
                    var thumbsCanvas = new Canvas
                    {
                        Width = contentW,
                        Height = height - 6,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        ClipToBounds = true
                    };
                    UpdateImageThumbnailsLayout(thumbsCanvas, clip, contentW, height - 6);

                    var imageGrid = new Grid();
                    imageGrid.Children.Add(thumbsCanvas);
                    imageGrid.Children.Add(labelBadge);
                    contentGrid.Children.Add(imageGrid);
                }
                catch
                {
                    // Fallback for a failed image layout: the badge is the only content, so the
                    // clip still shows its title.
                    contentGrid.Children.Add(labelBadge);
                }
            }
            else
            {
                // This branch is reached when the file does not exist on disk or matches none of
                // the media types; only the title badge is shown.
                contentGrid.Children.Add(labelBadge);
            }

            // Content sits at the bottom of the overlay stack. The effect bar, transitions and
            // keyframe dots are added on top of it.
            overlapGrid.Children.Add(contentGrid);

            // Add Visual Effect Indicator if there's an effect
            if (clip.EffectName != "None")
            {
                // Always sanitize effect bounds against current clip duration on draw
                if (clip.EffectStartOffset > clip.DurationSeconds)
                    clip.EffectStartOffset = 0;
                // An EffectDuration of −1 means the effect spans the whole clip and is left alone.
                // Otherwise its end is pulled back to the clip end: with a 5 s clip, offset 3 and
                // duration 4, the duration becomes 2. These writes change the model while drawing.
                if (clip.EffectDuration != -1 && (clip.EffectStartOffset + clip.EffectDuration) > clip.DurationSeconds)
                    clip.EffectDuration = clip.DurationSeconds - clip.EffectStartOffset;

                // The 16 px effect strip hugs the bottom of the clip, 5 px in from the left. It
                // stays hit-test visible so its indicator can be dragged.
                var effectCanvas = new Canvas
                {
                    Height = 16,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(5, 0, 0, 2),
                    IsHitTestVisible = true
                };

                // The bar starts at the effect offset in pixels. Its width is at least 4 px and at
                // most the space left after effectX. For example, on a 300 px clip an effect
                // starting at 250 px and 100 px long is cut to 50 px; if effectX passes the clip
                // end, the Min goes negative and the Max restores 4.
                double effectX = clip.EffectStartOffset * effectivePPS;
                double effectDuration = clip.EffectDuration == -1 ? clip.DurationSeconds : clip.EffectDuration;
                double effectW = effectDuration * effectivePPS;
                effectW = Math.Max(4, Math.Min(effectW, width - effectX));

                // The tooltip describes the drag gestures that SetupEffectDragEvents wires below.
                var effectIndicator = new Border
                {
                    Height = 14,
                    Width = effectW,
                    Background = new SolidColorBrush(Color.FromRgb(155, 93, 229)), // #9B5DE5
                    CornerRadius = new CornerRadius(2),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(123, 44, 191)),
                    ToolTip = $"Effect: {clip.EffectName} (Drag center to move, edges to resize)"
                };

                var headerGrid = new Grid();
                var effectNameText = new TextBlock
                {
                    Text = "fx: " + clip.EffectName,
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 1),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // Both grips are purely visual and not hit-test visible, so presses fall through
                // to effectIndicator, where the drag handlers decide between moving and resizing.
                var leftHandle = new Border
                {
                    Width = 3,
                    Height = 8,
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 0, 0),
                    IsHitTestVisible = false
                };
                var rightHandle = new Border
                {
                    Width = 3,
                    Height = 8,
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(1),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 2, 0),
                    IsHitTestVisible = false
                };
                headerGrid.Children.Add(effectNameText);
                headerGrid.Children.Add(leftHandle);
                headerGrid.Children.Add(rightHandle);

                effectIndicator.Child = headerGrid;

                // The indicator is positioned inside the effect canvas, so the offset is relative
                // to the clip's content.
                Canvas.SetLeft(effectIndicator, effectX);
                Canvas.SetTop(effectIndicator, 0);

                effectCanvas.Children.Add(effectIndicator);

                // Wire drag events
                SetupEffectDragEvents(effectIndicator, clip, effectivePPS);

                // The effect canvas is added after the content so the bar is drawn over the
                // preview.
                overlapGrid.Children.Add(effectCanvas);
            }

            // All layered content becomes the single child of the clip body.
            clipBody.Child = overlapGrid;

            // The body sits 1 px right of the exact start time and 2 px below the track top. The
            // drop code below subtracts that 1 px when turning Canvas.GetLeft back into seconds.
            Canvas.SetLeft(clipBody, x + 1);
            Canvas.SetTop(clipBody, 2);
            // The body is appended to the track canvas; DrawClipVisual never removes earlier
            // children.
            track.Children.Add(clipBody);
            
            // Store visual reference for real-time playback tracking
            clip.VisualBorder = clipBody;

            // Per-clip flag captured by the mouse-up handler. When it is true at a short click,
            // the selection collapses to just this clip, and it is set back to false after short
            // clicks and after releases that involve no drag.
            bool clearOthersOnMouseUp = false;

            // 1. Mouse Handlers
            clipBody.MouseLeftButtonDown += (s, e) =>
            {
                // Any press on the body clears the active transition overlay, so
                // transition-specific actions stop applying.
                ActiveTransitionBorder = null;

                // Press point in canvas-root coordinates, which is the space the lasso, hand
                // scroll and drag code share.
                var p = e.GetPosition(GetCanvasRoot());

                // The Razor tool either cuts selected clips or starts a lasso, depending on
                // whether anything is selected.
                if (ActiveTool == "Razor")
                {
                    // With clips selected, the razor cuts at the pointer's X. The X is measured on
                    // the track's parent canvas when there is one, and otherwise in canvas-root
                    // coordinates.
                    if (_selectedClips.Count > 0)
                    {
                        Canvas? timelineCan = track?.Parent as Canvas;
                        Point tp = p;
                        if (timelineCan != null)
                        {
                            tp = e.GetPosition(timelineCan);
                        }
                        SplitClipsAtPosition(tp.X);
                        e.Handled = true;
                    }
                    else
                    {
                        // With nothing selected, a razor press starts a lasso. Scrubber dragging
                        // stops, and the press X becomes both the start and current X. The lasso
                        // top is the pointer Y minus its Y inside the body, which gives the body's
                        // top edge in root coordinates.
                        _isDraggingScrubber = false;
                        _isRazorDrawing = true;
                        _razorDrawTrackY = p.Y - e.GetPosition(clipBody).Y;
                        _razorDrawStartX = p.X;
                        _razorDrawCurrentX = p.X;
                        if (clipBody != null)
                        {
                            // Capturing the mouse keeps move and release events coming to this
                            // body while the lasso is dragged beyond it.
                            clipBody.CaptureMouse();
                        }
                        // The lasso begins with zero width and a translucent red fill, then grows
                        // as the pointer moves.
                        _razorLassoRect.Width = 0;
                        _razorLassoRect.Visibility = Visibility.Visible;
                        _razorLassoRect.Background = new SolidColorBrush(Color.FromRgb(240, 100, 100)) { Opacity = 0.2 };
                        _razorLassoRect.BorderBrush = new SolidColorBrush(Color.FromRgb(240, 100, 100)) { Opacity = 0.8 };
                        Canvas? timelineCan = track?.Parent as Canvas;
                        if (timelineCan != null)
                        {
                            // The lasso is positioned only when the track has a parent canvas,
                            // matching the check used for razor splits.
                            Canvas.SetLeft(_razorLassoRect, p.X);
                            Canvas.SetTop(_razorLassoRect, _razorDrawTrackY);
                        }
                        e.Handled = true;
                    }
                }
                else if (ActiveTool == "Hand")
                {
                    // The Hand tool cancels any pending clip drag so the press does not also move
                    // the clip.
                    _isDraggingClip = false;
                    _clipDragStart = null;

                    _isDraggingHandScroll = true;
                    // The press point is stored in screen coordinates together with both scroll
                    // offsets. The reference point therefore does not shift as the content scrolls
                    // under the pointer, and the control itself captures the mouse.
                    _handScrollMouseStart = GetCanvasRoot().PointToScreen(p);
                    _handScrollStartOffsetX = HorizontalScrollOffset;
                    _handScrollStartOffsetY = VerticalScrollOffset;
                    
                    this.Cursor = Cursors.Hand;
                    this.CaptureMouse();
                    e.Handled = true;
                }
                else
                {
                    // Selection, keyframe clicks, double-click, and move or edge trim through
                    // UpdateClipDragPosition and FinalizeClipDrag.
                    ClipBody_MouseLeftButtonDown(clip, clipBody, track, height, effectivePPS, e);
                }
            };

            // Right press handling. Shift toggles this clip in the selection and cancels any drag,
            // marking the event handled. Without Shift, an unselected clip becomes the only
            // selection, while pressing an already-selected clip keeps the current group intact.
            clipBody.PreviewMouseRightButtonDown += (s, e) =>
            {
                var p = e.GetPosition(GetCanvasRoot());
                
                bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                bool wasAlreadySelected = _selectedClips.Contains(clip) || _selectedClip == clip;

                if (isShift)
                {
                    if (wasAlreadySelected)
                    {
                        RemoveClipSelection(clip);
                    }
                    else
                    {
                        AddClipToSelection(clip);
                    }
                    _isDraggingClip = false;
                    _clipDragStart = null;
                    e.Handled = true;
                }
                else
                {
                    if (!wasAlreadySelected)
                    {
                        DeselectAllClips();
                        AddClipToSelection(clip);
                    }
                }
            };

            clipBody.MouseMove += (s, e) =>
            {
                // When the right button is down, or a clip drag is in progress with the left
                // button down, nothing happens here. A drag flag that is still set after the left
                // button was released elsewhere is cleared.
                if (_isDraggingClip && e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
                {
                    // Already handling drop checks
                }
                else if (_isDraggingClip && e.LeftButton == MouseButtonState.Released)
                {
                    _isDraggingClip = false;
                }
            };

            // _activeDragClip, when set, is the clip that led the drag; otherwise this clip is
            // used. Everything below acts only when a drag was started and its start point was
            // recorded.
            clipBody.MouseLeftButtonUp += (s, e) =>
            {
                var localClipToCheck = _activeDragClip ?? clip;
                if (_isDraggingClip && _clipDragStart.HasValue)
                {
                    _isDraggingClip = false;

                    var currentP = e.GetPosition(GetCanvasRoot());
                    // diff is the horizontal pointer travel in root pixels since the drag began.
                    double diff = currentP.X - _clipDragStart.Value.X;

                    double localPPS = _pixelsPerSecond * _zoomLevel;
                    // The default target time is the body's current left edge, minus the 1 px
                    // placement offset, divided by px/s.
                    double t = (Canvas.GetLeft(clipBody) - 1) / localPPS;
                    double deltaSec = diff / localPPS;

                    // Records which button finished the gesture, because the split requests below
                    // pass different arguments for right and left releases.
                    bool isRightButton = e.ChangedButton == MouseButton.Right;
                    if (_dragOffsetStarts.Count > 0 && _dragOffsetStarts.ContainsKey(localClipToCheck))
                    {
                        // Dragged! Keep the group selected for convenience.
                        clearOthersOnMouseUp = false;
                    }

                    // For a clip in the drag group, the new start is its start recorded when the
                    // drag began plus the pointer travel. For example, 4 s plus 130 px at 100 px/s
                    // gives 5.3 s.
                    if (_dragOffsetStarts.Count > 0 && _dragOffsetStarts.ContainsKey(localClipToCheck))
                    {
                        t = _dragOffsetStarts[localClipToCheck] + deltaSec;
                    }

                    // Negative times are clamped to 0 before snapping.
                    if (t < 0) t = 0;
                    // Snapping doubles, rounds and halves. 5.3 becomes 10.6, then 11, then 5.5.
                    // Math.Round rounds midpoints to even, so 5.25 becomes 10.5, then 10, then
                    // 5.0.
                    t = Math.Round(t * 2.0) / 2.0; // Snap to 0.5s grid for 1-click Ripple tuning

                    // Travel of 5 px or less counts as a click and is handled by the final else
                    // branch.
                    if (Math.Abs(diff) > 5)
                    {
                        // Set only when an obstacle is too far away to pull the drop back to it.
                        // When set, it triggers the red flash and the split request instead of the
                        // plain refresh.
                        double? collidedTarget = null;

                        if (_dragOffsetStarts.Count > 0 && _dragOffsetStarts.ContainsKey(localClipToCheck))
                        {
                            // requestedDelta is the lead clip's snapped move. Above 0.02 s it is
                            // treated as a move right, below 0 as a move left, and between those
                            // values no obstacle check runs.
                            double requestedDelta = t - _dragOffsetStarts[localClipToCheck];
                            if (requestedDelta > 0.02)
                            {
                                // Only selected clips that are not moving with the drag count as
                                // obstacles. Unselected clips on the same track are not checked
                                // here.
                                var others = _selectedClips.Where(c => !_dragOffsetStarts.ContainsKey(c)).ToList();

                                double minDelta = double.MaxValue;
                                bool hasConflict = false;
                                double conflictTargetStart = 0;

                                // For each dragged clip, find the nearest obstacle on its track
                                // that starts at or after its original end, within 10 ms. The
                                // whole group shares one delta, so the smallest gap across the
                                // group limits the move; a clip ending at 6 s with an obstacle at
                                // 6.1 s gives a gap of 0.1.
                                foreach (var selClip in _dragOffsetStarts.Keys)
                                {
                                    double origStart = _dragOffsetStarts[selClip];
                                    double origEnd = origStart + selClip.DurationSeconds;
                                    string clipTrack = selClip.Track;
                                    
                                    var waiting = others.Where(o => o.Track == clipTrack && o.StartSeconds >= origEnd - 0.01).ToList();
                                    // Diagnostic output only; it does not affect the result.
                                    if (others.Count > 0)
                                    {
                                        var before = string.Join(", ", others.Select(o => $"[{o.Track}: {o.Name}@{o.StartSeconds:F2}]"));
                                        System.Diagnostics.Debug.WriteLine($"  >> Others present ({others.Count}): {before}");
                                    }

                                    if (waiting.Any())
                                    {
                                        double nextStart = waiting.Min(o => o.StartSeconds);
                                        double gap = nextStart - origEnd;
                                        if (gap < minDelta)
                                        {
                                            minDelta = gap;
                                            hasConflict = true;
                                            conflictTargetStart = nextStart;
                                        }
                                    }
                                }

                                System.Diagnostics.Debug.WriteLine($"  >> Conflict resolution result: HasConflict={hasConflict}, MinGap={minDelta:F3}s, RequestedDelta={requestedDelta:F3}s");

                                if (hasConflict)
                                {
                                    // A gap under 0.2 s locks the move to the gap rounded to half
                                    // seconds. A 0.1 s gap rounds to 0, so the clip keeps its
                                    // start and butts against its neighbour. A gap of 10 ms or
                                    // less also shows a conflict toast naming the obstacle.
                                    if (minDelta < 0.2)
                                    {
                                        double clampedDeltaSec = Math.Round(Math.Max(0, minDelta) * 2.0) / 2.0;
                                        double clampedT = Math.Round((_dragOffsetStarts[localClipToCheck] + clampedDeltaSec) * 2.0) / 2.0;
                                        t = Math.Max(0, clampedT);

                                        System.Diagnostics.Debug.WriteLine($"  >> Collision magnetic lock applied! Jumped clip {localClipToCheck.Name} to P={t:F2}s");
                                        
                                        if (Math.Abs(minDelta) <= 0.01)
                                        {
                                            // The toast looks up the obstacle again on the lead
                                            // clip's own track, falling back to "next clip" when
                                            // none matches there.
                                            _statusNotifier?.ShowToast($"Clip '{localClipToCheck.Name}' conflicts with '{(others.FirstOrDefault(o => o.Track == localClipToCheck.Track && o.StartSeconds >= _dragOffsetStarts[localClipToCheck] + localClipToCheck.DurationSeconds - 0.01)?.Name ?? "next clip")}'.", "", 3000);
                                        }
                                    }
                                    else
                                    {
                                        // When the gap is 0.2 s or more, t keeps the requested
                                        // snapped time. The obstacle's start is stored in
                                        // collidedTarget, and a toast reports the lack of space.
                                        collidedTarget = conflictTargetStart;
                                        System.Diagnostics.Debug.WriteLine($"  >> Collision detected! Gap is large ({minDelta:F2}s). Preventing drop without pushing.");
                                        _statusNotifier?.ShowToast($"No space available. Clip '{localClipToCheck.Name}' requires at least {localClipToCheck.DurationSeconds:F2}s space.", "", 3000);
                                    }
                                }
                                else if (requestedDelta <= 0.2)
                                {
                                    // With no obstacle and a move of at most 0.2 s, the delta
                                    // always rounds to 0, because 0.2 doubled is 0.4, which rounds
                                    // to 0. The clip's start is then just re-rounded onto the
                                    // grid.
                                    double d = Math.Round(Math.Max(0, requestedDelta) * 2.0) / 2.0;
                                    double jumpedT = Math.Round((_dragOffsetStarts[localClipToCheck] + d) * 2.0) / 2.0;
                                    t = Math.Max(0, jumpedT);
                                    System.Diagnostics.Debug.WriteLine($"  >> Magnetic {(others.Any() ? "clamp" : "spring-snap")} applied! Jumped clip {localClipToCheck.Name} to P={t:F2}s");

                                    // The toast fires only when that re-rounded start equals the
                                    // requested time within 1 ms. For example, recorded 4.9 and
                                    // requested 5.0 give delta 0.1, and 4.9 re-rounds to 5.0, so
                                    // the toast appears.
                                    if (others.Any() && Math.Abs(t - (_dragOffsetStarts[localClipToCheck] + requestedDelta)) < 0.001)
                                    {
                                        double orig = _dragOffsetStarts[localClipToCheck];
                                        double end = orig + localClipToCheck.DurationSeconds;
                                        var blocker = others.Where(o => o.Track == localClipToCheck.Track && o.StartSeconds >= end - 0.01).OrderBy(o => o.StartSeconds).FirstOrDefault();
                                        _statusNotifier?.ShowToast($"Clip '{localClipToCheck.Name}' was snap-pushed about '{blocker?.Name ?? "next clip"}'.", "", 3000);
                                    }
                                }
                                else
                                {
                                    // Normal move clear of next clips
                                    double finalDelta = Math.Round((t - _dragOffsetStarts[localClipToCheck]) * 2.0) / 2.0;
                                    // Rounding the delta first and then the sum keeps t on the
                                    // half-second grid even when the recorded start was off it.
                                    // For example, recorded 4.3 and t 6.5 give delta 2.2 → 2.0,
                                    // and the sum 6.3 → 6.5.
                                    double finalT = Math.Round((_dragOffsetStarts[localClipToCheck] + finalDelta) * 2.0) / 2.0;
                                    t = Math.Max(0, finalT);
                                }
                            }
                            else if (requestedDelta < 0)
                            {
                                // Mirror of the rightward check. Obstacles are the other selected
                                // clips on the same track that end at or before the dragged clip's
                                // original start, within 10 ms. maxDelta keeps the largest gap,
                                // which is the one closest to zero; a start of 5 s with an
                                // obstacle ending at 4.9 s gives −0.1.
                                var others = _selectedClips.Where(c => !_dragOffsetStarts.ContainsKey(c)).ToList();

                                double maxDelta = double.MinValue;
                                bool hasBlocker = false;
                                double blockerTargetEnd = 0;

                                foreach (var selClip in _dragOffsetStarts.Keys)
                                {
                                    double origStart = _dragOffsetStarts[selClip];
                                    string clipTrack = selClip.Track;
                                    
                                    var prevs = others.Where(o => o.Track == clipTrack && o.StartSeconds + o.DurationSeconds <= origStart + 0.01).ToList();
                                    if (prevs.Any())
                                    {
                                        double prevEnd = prevs.Max(o => o.StartSeconds + o.DurationSeconds);
                                        double clampDelta = prevEnd - origStart;
                                        if (clampDelta > maxDelta)
                                        {
                                            maxDelta = clampDelta;
                                            hasBlocker = true;
                                            blockerTargetEnd = prevEnd;
                                        }
                                    }
                                }

                                if (hasBlocker)
                                {
                                    // A leftward gap smaller than 0.2 s clamps to Min(0, gap)
                                    // rounded. −0.1 doubles to −0.2, which rounds to 0, so the
                                    // clip keeps its start.
                                    if (maxDelta > -0.2)
                                    {
                                        double clampedDeltaSec = Math.Round(Math.Min(0, maxDelta) * 2.0) / 2.0;
                                        double clampedT = Math.Round((_dragOffsetStarts[localClipToCheck] + clampedDeltaSec) * 2.0) / 2.0;
                                        t = Math.Max(0, clampedT);
                                        System.Diagnostics.Debug.WriteLine($"  >> Leftward magnetic snap lock applied! Clamped clip {localClipToCheck.Name} to P={t:F2}s");
                                    }
                                    else
                                    {
                                        // For a larger leftward gap, t keeps the requested snapped
                                        // time. The blocker's end is stored in collidedTarget, and
                                        // the no-space toast is shown.
                                        collidedTarget = blockerTargetEnd;
                                        System.Diagnostics.Debug.WriteLine($"  >> Leftward collision detected! Gap is large ({Math.Abs(maxDelta):F2}s). Clamping to blocker end {blockerTargetEnd:F2}s.");
                                        _statusNotifier?.ShowToast($"No space available. Clip '{localClipToCheck.Name}' requires at least {localClipToCheck.DurationSeconds:F2}s space.", "", 3000);
                                    }
                                }
                                else
                                {
                                    // With no blocker, a leftward move of at most 0.2 s rounds to
                                    // a zero delta. Larger moves are re-rounded onto the
                                    // half-second grid just as on the right side.
                                    if (requestedDelta >= -0.2)
                                    {
                                        double d = Math.Round(Math.Min(0, requestedDelta) * 2.0) / 2.0;
                                        double jumpedT = Math.Round((_dragOffsetStarts[localClipToCheck] + d) * 2.0) / 2.0;
                                        t = Math.Max(0, jumpedT);
                                    }
                                    else
                                    {
                                        double finalDelta = Math.Round((t - _dragOffsetStarts[localClipToCheck]) * 2.0) / 2.0;
                                        double finalT = Math.Round((_dragOffsetStarts[localClipToCheck] + finalDelta) * 2.0) / 2.0;
                                        t = Math.Max(0, finalT);
                                    }
                                }
                            }

                            // A single delta, taken from the lead clip, moves the whole group, so
                            // spacing inside the selection is kept.
                            var deltaSecGroup = t - _dragOffsetStarts[localClipToCheck];

                            // Clamp group-wide move: ensure NO clip in the selection crosses below T=0
                            double minOrig = _dragOffsetStarts.Values.Min();
                            // For example, an earliest recorded start of 1 s and a delta of −3 s
                            // would give −2. The delta is raised to −1 so that clip lands exactly
                            // at 0.
                            if (minOrig + deltaSecGroup < 0)
                            {
                                deltaSecGroup = -minOrig;
                                t = 0;
                            }

                            foreach (var kvp in _dragOffsetStarts)
                            {
                                // Starts are rebuilt from the recorded originals rather than from
                                // current values, so intermediate positions set during the drag do
                                // not accumulate.
                                kvp.Key.StartSeconds = kvp.Value + deltaSecGroup;
                            }
                        }
                        else
                        {
                            // Non-multi select (shouldn't happen if we populated dictionary)
                            localClipToCheck.StartSeconds = Math.Max(0, t);
                        }

                        // The conflict flash is drawn next to the first dragged clip found in
                        // _clipBorderMap while the group is enumerated.
                        if (collidedTarget.HasValue)
                        {
                            Border? targetBorder = null;
                            foreach (var kvp in _dragOffsetStarts)
                            {
                                if (_clipBorderMap.TryGetValue(kvp.Key, out var b))
                                {
                                    targetBorder = b;
                                    break;
                                }
                            }

                            if (targetBorder != null)
                            {
                                double localPPS2 = _pixelsPerSecond * _zoomLevel;
                                double oldLeft = Canvas.GetLeft(targetBorder);
                                // The strip starts at the border's right edge for rightward travel
                                // or its left edge otherwise, and runs to the obstacle time in
                                // pixels, never below zero. For example, an obstacle at 8 s at 100
                                // px/s and a right edge at 650 px give a 150 px strip.
                                double dropX = oldLeft + (diff >= 0 ? targetBorder.ActualWidth : 0);
                                double conflictWidth = Math.Max(0, collidedTarget.Value * localPPS2 - dropX);
                                var conflictRect = new Border
                                {
                                    Width = conflictWidth,
                                    Height = targetBorder.Height,
                                    Background = new SolidColorBrush(Color.FromArgb(90, 220, 53, 69)),
                                    BorderBrush = new SolidColorBrush(Color.FromArgb(200, 220, 53, 69)),
                                    BorderThickness = new Thickness(1),
                                    CornerRadius = new CornerRadius(2),
                                    IsHitTestVisible = false,
                                    Opacity = 0
                                };
                                Canvas.SetLeft(conflictRect, dropX);
                                Canvas.SetTop(conflictRect, Canvas.GetTop(targetBorder));
                                // Z-index 200 puts the strip above the clip bodies on the same
                                // track canvas, and it ignores hit tests so it never blocks
                                // clicks.
                                Panel.SetZIndex(conflictRect, 200);
                                ((Canvas)targetBorder.Parent).Children.Add(conflictRect);
                                // Opacity goes from 0 to 0.85 in 0.12 s and back, three times, for
                                // about 0.72 s. The strip then removes itself from the same
                                // canvas.
                                var flashAnim = new DoubleAnimation(0.0, 0.85, TimeSpan.FromSeconds(0.12))
                                {
                                    AutoReverse = true,
                                    RepeatBehavior = new RepeatBehavior(3)
                                };
                                flashAnim.Completed += (_, __) => ((Canvas)targetBorder.Parent).Children.Remove(conflictRect);
                                conflictRect.BeginAnimation(FrameworkElement.OpacityProperty, flashAnim);

                                // A right release calls OnClipSplitRequested with its defaults. A
                                // left release also passes tickMs 10 and the collision time as
                                // splitT.
                                if (isRightButton)
                                {
                                    OnClipSplitRequested(targetBorder);
                                }
                                else
                                {
                                    OnClipSplitRequested(targetBorder, tickMs: 10, splitT: collidedTarget.Value);
                                }
                            }

                            // Both outcomes redraw all clips from the updated model, refresh the
                            // waveform and stop the event here.
                            RefreshTimelineClips();
                            _statusNotifier?.UpdateWaveform();
                            e.Handled = true;
                            return;
                        }
                        else
                        {
                            RefreshTimelineClips();
                            _statusNotifier?.UpdateWaveform();
                            e.Handled = true;
                            return;
                        }
                    }
                    else
                    {
                        // Short click! If we clicked an already-selected clip, deselect others (clear multi-selection to that single clip)
                        if (clearOthersOnMouseUp)
                        {
                            // The selection collapses to this clip only when the flag asks for it.
                            DeselectAllClips();
                            AddClipToSelection(clip);
                        }

                        // A short click also calls OnClipSplitRequested with the clicked body. The
                        // left button adds tickMs 10, and neither button passes a split time.
                        if (isRightButton)
                        {
                            OnClipSplitRequested((Border)s);
                        }
                        else
                        {
                            OnClipSplitRequested((Border)s, tickMs: 10);
                        }
                        // The flag is reset so the next click starts clean.
                        clearOthersOnMouseUp = false;
                        e.Handled = true;
                        return;
                    }
                }

                // Reached when no drag was active; the flag is reset here as well.
                clearOthersOnMouseUp = false;
            };

            // Transition In Handle
            if (clip.TransitionInDuration > 0 && clip.TransitionInType != "None" && !IsTextClip(clip))
            {
                // The overlay width is the transition time in pixels, at least 10 px and at most
                // width − 10. On a 15 px clip, Min gives at most 5 and Max raises it to 10.
                double inWidth = clip.TransitionInDuration * effectivePPS;
                double drawnInWidth = Math.Max(10, Math.Min(inWidth, width - 10));

                // The overlay is highlighted only when this clip's In transition is the selected
                // transition.
                bool isTransInSelected = _selectedTransitionClip == clip && _selectedTransitionType == "In";

                // The gradient fades from opaque at the clip's left edge to nearly clear:
                // orange-gold when selected, purple otherwise.
                var transBorderIn = new Border
                {
                    Tag = "TransBorderIn",
                    Width = drawnInWidth,
                    Height = height - 4,
                    Background = new LinearGradientBrush()
                    {
                        StartPoint = new Point(0, 0.5),
                        EndPoint = new Point(1, 0.5),
                        GradientStops = isTransInSelected 
                            ? new GradientStopCollection
                            {
                                new GradientStop(Color.FromArgb(187, 255, 170, 0), 0.0),
                                new GradientStop(Color.FromArgb(51, 255, 215, 0), 1.0)
                            }
                            : new GradientStopCollection
                            {
                                new GradientStop(Color.FromArgb(119, 142, 68, 173), 0.0),
                                new GradientStop(Color.FromArgb(17, 187, 119, 255), 1.0)
                            }
                    },
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(2, 0, 0, 2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Cursor = Cursors.Hand,
                    ToolTip = $"Transition In: {clip.TransitionInType} ({clip.TransitionInDuration:F1}s)"
                };
                // Clicking the overlay marks it as the active transition border before the shared
                // In handler runs.
                transBorderIn.MouseLeftButtonDown += (s, ev) =>
                {
                    ActiveTransitionBorder = s as Border;
                    TransIn_MouseDown(clip, s, ev);
                };

                // Clip badges inside inner Canvas
                var fxTextInInner = new TextBlock
                {
                    Text = clip.TransitionInType.Length > 0 ? clip.TransitionInType : "T",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(4, 0, 0, 2),
                    Opacity = 0.95
                };
                // The translate transform is the target of the scrolling animation that reveals
                // names too long for the overlay.
                var fxTransformInInner = new TranslateTransform();
                fxTextInInner.RenderTransform = fxTransformInInner;

                var innerCanvasIn = new Canvas 
                { 
                    ClipToBounds = true, 
                    Height = 14, 
                    Width = drawnInWidth,
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                innerCanvasIn.Children.Add(fxTextInInner);
                transBorderIn.Child = innerCanvasIn;

                // Calculate overflow and start scrolling animation
                fxTextInInner.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Measuring with unlimited space gives the label's natural width. The room is the
                // overlay width minus 6, at least 10 px.
                double desiredWidthIn = fxTextInInner.DesiredSize.Width;
                double availableWidthIn = Math.Max(10, drawnInWidth - 6);

                if (desiredWidthIn > availableWidthIn)
                {
                    // The label slides from 2 px to minus the overflow minus 4, at 12 px/s but
                    // never faster than 2 s per leg. For example, a 70 px label in 40 px of room
                    // gives a shift of −34 and a leg of Max(2, 2.83) = 2.83 s, with a 1 s pause
                    // first, reversing forever.
                    double shiftAmountIn = -(desiredWidthIn - availableWidthIn + 4);
                    double scrollDurationIn = Math.Max(2.0, Math.Abs(shiftAmountIn) / 12.0);

                    var scrollAnimIn = new DoubleAnimation
                    {
                        From = 2,
                        To = shiftAmountIn,
                        Duration = TimeSpan.FromSeconds(scrollDurationIn),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(1.0) // Initial pause before scrolling starts
                    };
                    fxTransformInInner.BeginAnimation(TranslateTransform.XProperty, scrollAnimIn);
                }

                // The overlay is added above the content and effect bar, anchored to the clip's
                // left edge.
                overlapGrid.Children.Add(transBorderIn);

                // Edge handle for resizing Transition In duration
                var inHandleBorder = new Border
                {
                    Tag = "InHandleBorder",
                    Width = 6,
                    Height = height - 4,
                    Background = isTransInSelected 
                        ? new SolidColorBrush(Color.FromArgb(68, 255, 176, 32))
                        : Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(1),
                    Cursor = Cursors.SizeWE,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(Math.Max(0, drawnInWidth - 3), 0, 0, 0),
                    ToolTip = $"Drag to resize Transition In ({clip.TransitionInDuration:F1}s)"
                };
                // Z-index 100 keeps the 6 px grip above the overlay. Its margin centres it on the
                // overlay's right edge, 3 px to each side.
                Panel.SetZIndex(inHandleBorder, 100);
                overlapGrid.Children.Add(inHandleBorder);

                // Drag state lives in locals captured by the handlers below. There is one set per
                // drawn clip, and every redraw creates fresh ones.
                bool isDraggingIn = false;
                Point inDragStart = new Point();
                double inStartDur = clip.TransitionInDuration;

                // Hover shading applies only when the grip is neither being dragged nor showing
                // its selected colour, so it never overwrites those states.
                inHandleBorder.MouseEnter += (s, ev) =>
                {
                    if (!isDraggingIn && !isTransInSelected)
                    {
                        inHandleBorder.Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
                    }
                };
                inHandleBorder.MouseLeave += (s, ev) =>
                {
                    if (!isDraggingIn && !isTransInSelected)
                    {
                        inHandleBorder.Background = Brushes.Transparent;
                    }
                };

                // A press records the pointer in track coordinates and the current duration, then
                // captures the mouse so moves outside the 6 px grip still resize.
                inHandleBorder.MouseLeftButtonDown += (s, ev) =>
                {
                    isDraggingIn = true;
                    inDragStart = ev.GetPosition(track);
                    inStartDur = clip.TransitionInDuration;
                    inHandleBorder.Background = new SolidColorBrush(Color.FromArgb(102, 255, 176, 32));
                    inHandleBorder.CaptureMouse();
                    ev.Handled = true;
                };

                // On release the duration is rounded to tenths: 1.37 becomes 1.4. All clips are
                // then redrawn and the project is marked modified.
                inHandleBorder.MouseLeftButtonUp += (s, ev) =>
                {
                    if (isDraggingIn)
                    {
                        isDraggingIn = false;
                        clip.TransitionInDuration = Math.Round(clip.TransitionInDuration * 10.0) / 10.0;
                        inHandleBorder.ReleaseMouseCapture();
                        RefreshTimelineClips();
                        _isModified = true;
                        ev.Handled = true;
                    }
                };

                // Dragging right lengthens the transition. The new width is the start width plus
                // dx, clamped to [10, width − 10] px, and the duration is then clamped to [0.5 s,
                // half the clip]. For example, 1 s at 100 px/s on a 5 s clip with dx +300 gives
                // 400 px = 4 s, which is cut to 2.5 s.
                inHandleBorder.MouseMove += (s, ev) =>
                {
                    if (isDraggingIn)
                    {
                        var currentP = ev.GetPosition(track);
                        double dx = currentP.X - inDragStart.X;
                        double newWidth = Math.Max(10, Math.Min(inStartDur * effectivePPS + dx, width - 10));
                        double newDur = newWidth / effectivePPS;
                        newDur = Math.Max(0.5, Math.Min(newDur, clip.DurationSeconds / 2.0));

                        clip.TransitionInDuration = newDur;

                        // Live feedback update
                        transBorderIn.Width = Math.Max(10, Math.Min(newDur * effectivePPS, width - 10));
                        // The grip follows the overlay's new right edge during the drag; the full
                        // redraw happens only on release.
                        inHandleBorder.Margin = new Thickness(Math.Max(0, transBorderIn.Width - 3), 0, 0, 0);
                        ev.Handled = true;
                    }
                };
            }

            // Transition Out Handle
            if (clip.TransitionOutDuration > 0 && clip.TransitionOutType != "None" && !IsTextClip(clip))
            {
                // Mirror of the In overlay, anchored to the clip's right edge with the same 10 px
                // to width − 10 clamp.
                double outWidth = clip.TransitionOutDuration * effectivePPS;
                double drawnOutWidth = Math.Max(10, Math.Min(outWidth, width - 10));

                // The Out overlay is highlighted only when this clip's Out transition is selected.
                bool isTransOutSelected = _selectedTransitionClip == clip && _selectedTransitionType == "Out";

                var transBorderOut = new Border
                {
                    Tag = "TransBorderOut",
                    Width = drawnOutWidth,
                    Height = height - 4,
                    Background = new LinearGradientBrush()
                    {
                        StartPoint = new Point(0, 0.5),
                        EndPoint = new Point(1, 0.5),
                        GradientStops = isTransOutSelected 
                            ? new GradientStopCollection
                            {
                                new GradientStop(Color.FromArgb(51, 255, 215, 0), 0.0),
                                new GradientStop(Color.FromArgb(187, 255, 170, 0), 1.0)
                            }
                            : new GradientStopCollection
                            {
                                new GradientStop(Color.FromArgb(17, 187, 119, 255), 0.0),
                                new GradientStop(Color.FromArgb(119, 142, 68, 173), 1.0)
                            }
                    },
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(0, 2, 2, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Cursor = Cursors.Hand,
                    ToolTip = $"Transition Out: {clip.TransitionOutType} ({clip.TransitionOutDuration:F1}s)"
                };
                // Clicking marks this overlay as the active transition border, then delegates to
                // the shared Out handler.
                transBorderOut.MouseLeftButtonDown += (s, ev) =>
                {
                    ActiveTransitionBorder = s as Border;
                    TransOut_MouseDown(clip, s, ev);
                };

                // Clip badges inside inner Canvas
                var fxTextOutInner = new TextBlock
                {
                    Text = clip.TransitionOutType.Length > 0 ? clip.TransitionOutType : "T",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 4, 2),
                    Opacity = 0.95
                };
                var fxTransformOutInner = new TranslateTransform();
                // The transform carries the same ping-pong scroll as the In label.
                fxTextOutInner.RenderTransform = fxTransformOutInner;

                var innerCanvasOut = new Canvas 
                { 
                    ClipToBounds = true, 
                    Height = 14, 
                    Width = drawnOutWidth,
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                innerCanvasOut.Children.Add(fxTextOutInner);
                transBorderOut.Child = innerCanvasOut;

                // Calculate overflow and start scrolling animation
                fxTextOutInner.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Same overflow rule as the In label. The label is right-aligned, so the scroll
                // starts from the right side.
                double desiredWidthOut = fxTextOutInner.DesiredSize.Width;
                double availableWidthOut = Math.Max(10, drawnOutWidth - 6);

                if (desiredWidthOut > availableWidthOut)
                {
                    double shiftAmountOut = -(desiredWidthOut - availableWidthOut + 4);
                    double scrollDurationOut = Math.Max(2.0, Math.Abs(shiftAmountOut) / 12.0);

                    var scrollAnimOut = new DoubleAnimation
                    {
                        From = 2,
                        To = shiftAmountOut,
                        Duration = TimeSpan.FromSeconds(scrollDurationOut),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(1.0)
                    };
                    fxTransformOutInner.BeginAnimation(TranslateTransform.XProperty, scrollAnimOut);
                }

                // The Out overlay is added after the In overlay, so it draws on top if the two
                // meet on a short clip.
                overlapGrid.Children.Add(transBorderOut);

                // Edge handle for resizing Transition Out duration
                var outHandleBorder = new Border
                {
                    Tag = "OutHandleBorder",
                    Width = 6,
                    Height = height - 4,
                    Background = isTransOutSelected 
                        ? new SolidColorBrush(Color.FromArgb(68, 255, 176, 32))
                        : Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(1),
                    Cursor = Cursors.SizeWE,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, Math.Max(0, drawnOutWidth - 3), 0),
                    ToolTip = $"Drag to resize Transition Out ({clip.TransitionOutDuration:F1}s)"
                };
                // The grip is centred on the Out overlay's left edge by a right margin of overlay
                // width minus 3.
                Panel.SetZIndex(outHandleBorder, 100);
                overlapGrid.Children.Add(outHandleBorder);

                // Drag state for the Out grip, captured per drawn clip exactly like the In grip.
                bool isDraggingOut = false;
                Point outDragStart = new Point();
                double outStartDur = clip.TransitionOutDuration;

                outHandleBorder.MouseEnter += (s, ev) =>
                {
                    if (!isDraggingOut && !isTransOutSelected)
                    {
                        outHandleBorder.Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255));
                    }
                };
                outHandleBorder.MouseLeave += (s, ev) =>
                {
                    if (!isDraggingOut && !isTransOutSelected)
                    {
                        outHandleBorder.Background = Brushes.Transparent;
                    }
                };

                // The press stores the start point and duration and captures the mouse for the
                // resize drag.
                outHandleBorder.MouseLeftButtonDown += (s, ev) =>
                {
                    isDraggingOut = true;
                    outDragStart = ev.GetPosition(track);
                    outStartDur = clip.TransitionOutDuration;
                    outHandleBorder.Background = new SolidColorBrush(Color.FromArgb(102, 255, 176, 32));
                    outHandleBorder.CaptureMouse();
                    ev.Handled = true;
                };

                // The release rounds to tenths, redraws all clips and marks the project modified,
                // as on the In side.
                outHandleBorder.MouseLeftButtonUp += (s, ev) =>
                {
                    if (isDraggingOut)
                    {
                        isDraggingOut = false;
                        clip.TransitionOutDuration = Math.Round(clip.TransitionOutDuration * 10.0) / 10.0;
                        outHandleBorder.ReleaseMouseCapture();
                        RefreshTimelineClips();
                        _isModified = true;
                        ev.Handled = true;
                    }
                };

                // The Out overlay grows leftward, so negative dx lengthens it. For example, 1 s at
                // 100 px/s with dx −50 gives 150 px = 1.5 s, under the same [0.5 s, half clip]
                // limit.
                outHandleBorder.MouseMove += (s, ev) =>
                {
                    if (isDraggingOut)
                    {
                        var currentP = ev.GetPosition(track);
                        double dx = currentP.X - outDragStart.X;
                        double newWidth = Math.Max(10, Math.Min(outStartDur * effectivePPS - dx, width - 10));
                        double newDur = newWidth / effectivePPS;
                        newDur = Math.Max(0.5, Math.Min(newDur, clip.DurationSeconds / 2.0));

                        clip.TransitionOutDuration = newDur;

                        // Live feedback update
                        transBorderOut.Width = Math.Max(10, Math.Min(newDur * effectivePPS, width - 10));
                        outHandleBorder.Margin = new Thickness(0, 0, Math.Max(0, transBorderOut.Width - 3), 0);
                        ev.Handled = true;
                    }
                };
            }

            // --- 3. Colored Translucent Keyframe Dots ---
            RedrawKeyframeDots(clip, overlapGrid, Math.Max(width - 2, 4), height, effectivePPS);

            // Drag n drop handling on timeline clip
            clipBody.AllowDrop = true;
            // Only effect, filter, transition and animated-text payloads are accepted as copies.
            // Other payloads are left unhandled for parent elements.
            clipBody.DragOver += (s, e) =>
            {
                if (e.Data.GetDataPresent("VideoEditorEffect") || e.Data.GetDataPresent("VideoEditorFilter") || e.Data.GetDataPresent("VideoEditorTransition") || e.Data.GetDataPresent("AnimatedTextTemplate"))
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                }
            };

            // Animated-text templates are handled first and always stop here. Effects, filters and
            // transitions are forwarded only when _selectedTool is "Menu", together with the drop
            // point in root coordinates.
            clipBody.Drop += (s, e) =>
            {
                // Check for Text clip drops onto a filter clip
                if (e.Data.GetDataPresent("AnimatedTextTemplate"))
                {
                    // The resolver is invoked only when it exists and the payload is a string
                    // template name.
                    if (TextClipDropTargetResolver != null && e.Data.GetData("AnimatedTextTemplate") is string templateName)
                    {
                        var p = e.GetPosition(GetCanvasRoot());
                        TextClipDropTargetResolver?.Invoke(p, templateName);
                        e.Handled = true;
                    }
                    return;
                }

                // Each payload raises its own event with the dropped name and root-space point,
                // and the event is marked handled only when the payload is a string.
                if (_selectedTool == "Menu" && e.Data.GetDataPresent("VideoEditorEffect"))
                {
                    if (e.Data.GetData("VideoEditorEffect") is string effectName)
                    {
                        var p = e.GetPosition(GetCanvasRoot());
                        EffectDropped?.Invoke(effectName, p);
                        e.Handled = true;
                    }
                }
                else if (_selectedTool == "Menu" && e.Data.GetDataPresent("VideoEditorFilter"))
                {
                    if (e.Data.GetData("VideoEditorFilter") is string filterName)
                    {
                        var p = e.GetPosition(GetCanvasRoot());
                        FilterDropped?.Invoke(filterName, p);
                        e.Handled = true;
                    }
                }
                else if (_selectedTool == "Menu" && e.Data.GetDataPresent("VideoEditorTransition"))
                {
                    if (e.Data.GetData("VideoEditorTransition") is string transitionName)
                    {
                        var p = e.GetPosition(GetCanvasRoot());
                        TransitionDropped?.Invoke(transitionName, p);
                        e.Handled = true;
                    }
                }
            };

            // Contextual menu
            clipBody.ContextMenuOpening += (s, e) =>
            {
                // Opening the menu clears the active transition and rebuilds the menu from the
                // clip's current state.
                ActiveTransitionBorder = null;

                ((FrameworkElement)s).ContextMenu = BuildClipContextMenu(clip);
            };
            // A menu is also built when the clip is drawn, so the body has one before it is first
            // opened.
            clipBody.ContextMenu = BuildClipContextMenu(clip);

            // Counts drawn clip visuals.
            _clipCount++;
        }
    }
}
