/*
 * Handles three jobs for the preview area. It recovers from media load failures by swapping a
 * track's player to a proxy .mp4. It sizes the project canvas frame and its safe-area guides to
 * fit the monitor area at the project aspect ratio. It also draws an interactive transform box
 * over the selected clip. The selected clip is set by SetSelectedClip or
 * TextOverlay_MouseLeftButtonDown and kept in _selectedClipForTransform. Dragging the box or a
 * corner handle changes the clip's TextPositionX/Y or Scale. NotifyClipTransformChanged then
 * pushes those values to the live visuals, and the box is redrawn. On mouse up, undo state is
 * flushed. Positions are stored in units of an 800-wide reference canvas and multiplied by canvas
 * width / 800 to get pixels.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Threading;
using AForge.Video.DirectShow;
using NAudio.Wave;
using PeltaTix.Models;
using PeltaTix.Helpers;
using PeltaTix.Services;
using PeltaTix.Controls;
using PeltaTix.Views;


namespace PeltaTix.Views
{
    public partial class PreviewAreaControl : UserControl
    {
        /// <summary>
        /// Finds the track key of the failing MediaElement: first the three fixed players, then
        /// _dynamicPlayers by reference. If that track has a real loaded path, it requests a proxy
        /// file and switches the player to it once ready. In every other case, and on any
        /// exception, the player is hidden.
        /// </summary>
        private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        try
        {
            if (sender is MediaElement me)
            {
                // If no player matches, matchedTrack stays null, the proxy branch is skipped and
                // the player is just hidden.
                string? matchedTrack = null;
                if (me == Player_V1) matchedTrack = "V1";
                else if (me == Player_V2) matchedTrack = "V2";
                else if (me == Player_P1) matchedTrack = "P1";
                else
                {
                    foreach (var kvp in _dynamicPlayers)
                    {
                        if (kvp.Value == me) { matchedTrack = kvp.Key; break; }
                    }
                }

                if (matchedTrack != null && _trackLoadedPaths.TryGetValue(matchedTrack, out string? filePath) && !string.IsNullOrEmpty(filePath))
                {
                    // Values starting with "__" are the pending/failed markers written below, so a
                    // failure while a proxy is pending or after one has failed does not start
                    // another build. Paths containing "Proxies" are treated as proxies already and
                    // are not proxied again.
                    if (!filePath.StartsWith("__") && !filePath.Contains("Proxies"))
                    {
                        string originalPath = filePath;
                        var proxiesDir = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "PX Recoder", "Proxies");
                        // The proxy file name is the helper's hash of the source path, so the same
                        // source always maps to the same file under the per-user ApplicationData
                        // "PX Recoder\Proxies" folder.
                        var proxyPath = System.IO.Path.Combine(proxiesDir, PeltaTix.Helpers.FFmpegHelper.GetFilePathHash(originalPath) + ".mp4");

                        // The pending marker is stored before the async work starts. The
                        // continuation checks it so it does not overwrite a track that was
                        // reloaded with another file in the meantime.
                        string pendingMark = "__proxy_pending__:" + originalPath;
                        _trackLoadedPaths[matchedTrack] = pendingMark;
                        // Clearing Source drops the failed media while the proxy is being
                        // produced.
                        me.Source = null;

                        // The task is deliberately not awaited. The continuation runs on the
                        // default (thread-pool) scheduler, so every UI change inside it goes
                        // through Dispatcher.InvokeAsync.
                        _ = PeltaTix.Helpers.FFmpegHelper.GetOrCreateProxyAsync(originalPath, proxyPath).ContinueWith(t =>
                        {
                            // A faulted or cancelled proxy task is treated the same as a null
                            // result: ready becomes null and the failure branch runs.
                            string? ready = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                                ? t.Result
                                : null;
                            Dispatcher.InvokeAsync(() =>
                            {
                                // Stale-result guard: if the track's entry is missing or no longer
                                // equals this exact pending marker, another load has replaced it
                                // and the result is dropped.
                                if (!_trackLoadedPaths.TryGetValue(matchedTrack, out var cur) || cur != pendingMark)
                                    return;

                                if (ready == null)
                                {
                                    // Mark as failed to stop infinite fallback retry loops
                                    _trackLoadedPaths[matchedTrack] = "__proxy_failed__:" + originalPath;
                                    me.Visibility = Visibility.Hidden;
                                    UpdateEmptyOverlayVisibility();
                                    return;
                                }
                                // On success the proxy path replaces the marker, so a later
                                // failure of the proxy itself hits the "Proxies" check above
                                // instead of looping.
                                _trackLoadedPaths[matchedTrack] = ready;
                                me.Source = new Uri(ready);
                                me.Visibility = Visibility.Visible;
                                // Playing and immediately pausing at zero volume makes the element
                                // open the new source without audible sound. The previous volume
                                // is then restored, and any exception here is swallowed.
                                try
                                {
                                    double prev = me.Volume;
                                    me.Volume = 0;
                                    me.Play();
                                    me.Pause();
                                    me.Volume = prev;
                                }
                                catch { }
                                UpdateEmptyOverlayVisibility();
                            });
                        }, System.Threading.Tasks.TaskScheduler.Default);
                        // Returning here skips both the hide below and the trailing overlay
                        // update; the dispatcher callback performs that update once the proxy
                        // outcome is known.
                        return;
                    }
                }
                me.Visibility = Visibility.Hidden;
            }
        }
        catch { }
        // Reached after hiding the player, or after an exception, but not on the proxy path, which
        // returned early.
        UpdateEmptyOverlayVisibility();
    }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSafeMargins();
        }

        /// <summary>
        /// Positions the two guide rectangles inside SafeMarginCanvas. For example, on a 1000×500
        /// canvas the action rect sits at (100, 50) and measures 800×400, and the title rect sits
        /// at (200, 100) and measures 600×300. Before layout, or when any element is missing,
        /// nothing is changed.
        /// </summary>
        private void UpdateSafeMargins()
        {
            if (SafeMarginCanvas == null || ActionSafeRect == null || TitleSafeRect == null) return;

            double width = SafeMarginCanvas.ActualWidth;
            double height = SafeMarginCanvas.ActualHeight;

            if (width <= 0 || height <= 0) return;

            // Action Safe: 80% (equivalent to 10% margin on all sides)
            double actionLeft = width * 0.1;
            double actionTop = height * 0.1;
            Canvas.SetLeft(ActionSafeRect, actionLeft);
            Canvas.SetTop(ActionSafeRect, actionTop);
            ActionSafeRect.Width = width - (actionLeft * 2);
            ActionSafeRect.Height = height - (actionTop * 2);

            // Title Safe: 60% (equivalent to 20% margin on all sides)
            double titleLeft = width * 0.2;
            double titleTop = height * 0.2;
            Canvas.SetLeft(TitleSafeRect, titleLeft);
            Canvas.SetTop(TitleSafeRect, titleTop);
            TitleSafeRect.Width = width - (titleLeft * 2);
            TitleSafeRect.Height = height - (titleTop * 2);
        }

        /// <summary>
        /// Clamps each dimension to at least 100 so that UpdateCanvasFrameLayout never divides by
        /// zero or works with a degenerate aspect. The title text still shows the values passed in,
        /// so 50×1080 is stored as 100×1080 but displayed as 50×1080.
        /// </summary>
        public void SetCanvasAspectRatio(int targetWidth, int targetHeight, string name)
        {
            // Guard against extreme volatility/division errors
            this.CanvasWidth = Math.Max(100, targetWidth);
            this.CanvasHeight = Math.Max(100, targetHeight);
            this.AspectRatioName = name;
            
            if (TxtAspectName != null)
            {
                // A null name becomes an empty string in the label, although AspectRatioName keeps
                // the null.
                TxtAspectName.Text = name ?? "";
            }
            if (PlayerTitleText != null)
            {
                PlayerTitleText.Text = $"Project Canvas • {name} ({targetWidth}×{targetHeight})";
            }

            // Force immediate layout update
            UpdateCanvasFrameLayout();
        }

        private void MonitorOuterContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCanvasFrameLayout();
        }

        /// <summary>
        /// Letterboxes the canvas frame inside MonitorOuterContainer at CanvasWidth:CanvasHeight
        /// and then applies the zoom. Example: an outer size of 1032×632 gives 1000×600 available,
        /// and 16:9 gives an aspect of 1.778. Since 1000/600 = 1.667 is not wider, the frame is
        /// width-limited at 1000×562.5, and a zoom of 1.5 makes it 1500×843.75.
        /// </summary>
        public void UpdateCanvasFrameLayout()
        {
            if (MonitorOuterContainer == null || CanvasFrameBorder == null) return;

            double outerWidth = MonitorOuterContainer.ActualWidth;
            double outerHeight = MonitorOuterContainer.ActualHeight;

            // A container of 20 px or less is treated as not yet laid out, and the current frame
            // size is kept.
            if (outerWidth <= 20 || outerHeight <= 20) return;

            double targetAspect = (double)CanvasWidth / CanvasHeight;

            // 32 px is removed from each dimension as padding, and the available space never drops
            // below 100 so a tiny container still yields a usable frame.
            double availableWidth = Math.Max(100, outerWidth - 32);
            double availableHeight = Math.Max(100, outerHeight - 32);

            double frameWidth, frameHeight;

            if (availableWidth / availableHeight > targetAspect)
            {
                frameHeight = availableHeight;
                frameWidth = frameHeight * targetAspect;
            }
            else
            {
                frameWidth = availableWidth;
                frameHeight = frameWidth / targetAspect;
            }

            // A zoom level of zero or less is treated as 1 so the frame never collapses; the 50 px
            // floor below covers any remaining tiny sizes.
            double zoomM = _zoomLevel > 0 ? _zoomLevel : 1.0;
            CanvasFrameBorder.Width = Math.Max(50, frameWidth * zoomM);
            CanvasFrameBorder.Height = Math.Max(50, frameHeight * zoomM);

            if (TransformOverlayCanvas != null)
            {
                // The overlay canvas is kept the same size as the frame because the transform box
                // coordinates and the drag scale factor are computed from this canvas's Width.
                TransformOverlayCanvas.Width = CanvasFrameBorder.Width;
                TransformOverlayCanvas.Height = CanvasFrameBorder.Height;
            }

            // Update safe zones dynamically
            UpdateSafeMargins();

            // The box is only refreshed when a clip is selected; with none, the overlay is left as
            // it is.
            if (_selectedClipForTransform != null)
            {
                UpdateTransformBoundingBox();
            }
        }

        /// <summary>
        /// Inside a VideoEditorView, the dialog is owned by the editor's window and the chosen size
        /// goes through the editor's SetProjectCanvasResolution. Without an editor ancestor, the
        /// size is applied to this control alone.
        /// </summary>
        private void BtnAspectPicker_Click(object sender, RoutedEventArgs e)
        {
            var editorView = FindParent<PeltaTix.Views.VideoEditorView>(this);
            if (editorView != null)
            {
                var win = new CanvasAspectRatioWindow
                {
                    Owner = Window.GetWindow(editorView)
                };
                if (win.ShowDialog() == true)
                {
                    editorView.SetProjectCanvasResolution(win.TargetWidth, win.TargetHeight, win.AspectRatioName);
                }
            }
            else
            {
                var win = new CanvasAspectRatioWindow();
                if (win.ShowDialog() == true)
                {
                    SetCanvasAspectRatio(win.TargetWidth, win.TargetHeight, win.AspectRatioName);
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree recursively and returns the first ancestor of type T, or null
        /// at the root. The starting element itself is never tested. Several mouse handlers call
        /// this on every event, so each call repeats the walk.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null) return null;

            if (parentObject is T parent)
                return parent;
            else
                return FindParent<T>(parentObject);
        }

        /// <summary>
        /// Returns pixel dimensions only for image files, reading just the first frame's header
        /// with DelayCreation and closing the stream afterwards. Successful results are cached per
        /// path. Videos, unreadable files and errors return (0, 0) uncached, so they are retried on
        /// the next call, and the caller then falls back to the player's natural size.
        /// </summary>
        private (double Width, double Height) GetMediaDimensions(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return (0, 0);
            // A cached entry is only trusted when both sides are positive; otherwise the file is
            // decoded again.
            if (_mediaDimensionsCache.TryGetValue(filePath, out var cached) && cached.Width > 0 && cached.Height > 0) return cached;

            try
            {
                if (PeltaTix.Helpers.SupportedVideoFormats.IsImageFile(filePath))
                {
                    // Non-locking read-only image scan
                    using (var fs = System.IO.File.OpenRead(filePath))
                    {
                        var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                        if (decoder.Frames.Count > 0)
                        {
                            var frame = decoder.Frames[0];
                            var dims = ((double)frame.PixelWidth, (double)frame.PixelHeight);
                            _mediaDimensionsCache[filePath] = dims;
                            return dims;
                        }
                    }
                }
            }
            catch { }

            // Fallback to zero (so the caller uses the natural video size)
            return (0, 0);
        }

        /// <summary>
        /// Passing null clears the overlay, because UpdateTransformBoundingBox removes the box when
        /// no clip is selected.
        /// </summary>
        public void SetSelectedClip(TimelineClip? clip)
        {
            _selectedClipForTransform = clip;
            UpdateTransformBoundingBox();
        }

        /// <summary>
        /// Rebuilds or repositions the selection box for _selectedClipForTransform. Text clips are
        /// sized from measured text, and media clips from their fitted natural size. The box is
        /// centred at canvas centre plus the clip offset, and the existing grid is reused when
        /// still present so an active mouse capture survives.
        /// </summary>
        public void UpdateTransformBoundingBox()
        {
            var canvas = TransformOverlayCanvas;
            if (canvas == null) return;

            // No box is drawn for a missing or disabled clip, or for any clip whose track name
            // starts with "A".
            if (_selectedClipForTransform == null || !_selectedClipForTransform.IsEnabled || _selectedClipForTransform.Track.StartsWith("A"))
            {
                canvas.Children.Clear();
                _transformOverlayGrid = null;
                return;
            }

            // Canvas size comes from the first usable source: the frame's actual size, then its
            // explicit size (skipping NaN), then the overlay's actual size, and finally 800×450.
            // Values of 10 or less count as not yet laid out.
            double canvasW = CanvasFrameBorder != null && CanvasFrameBorder.ActualWidth > 10 ? CanvasFrameBorder.ActualWidth :
                             (CanvasFrameBorder != null && !double.IsNaN(CanvasFrameBorder.Width) && CanvasFrameBorder.Width > 10 ? CanvasFrameBorder.Width : 
                             (canvas.ActualWidth > 10 ? canvas.ActualWidth : 800));
             
            double canvasH = CanvasFrameBorder != null && CanvasFrameBorder.ActualHeight > 10 ? CanvasFrameBorder.ActualHeight :
                             (CanvasFrameBorder != null && !double.IsNaN(CanvasFrameBorder.Height) && CanvasFrameBorder.Height > 10 ? CanvasFrameBorder.Height : 
                             (canvas.ActualHeight > 10 ? canvas.ActualHeight : 450));

            // Width and Height are only written when they differ, which avoids re-triggering
            // layout on every drag step.
            if (canvas.Width != canvasW) canvas.Width = canvasW;
            if (canvas.Height != canvasH) canvas.Height = canvasH;

            double boxWidth, boxHeight, boxLeft, boxTop;
            // Text clips (track starting with "T", or animated text) rotate by TextRotation; every
            // other clip uses Rotation.
            double effectiveRotation = _selectedClipForTransform.Track.StartsWith("T") || _selectedClipForTransform.IsAnimatedText
                ? _selectedClipForTransform.TextRotation : _selectedClipForTransform.Rotation;

            if (_selectedClipForTransform.Track.StartsWith("T") || _selectedClipForTransform.IsAnimatedText)
            {
                // Converts stored 800-reference offsets to pixels. For example, on a 1600-wide
                // canvas the factor is 2, so a TextPositionX of 50 places the centre 100 px right
                // of the canvas centre.
                double dynScaleV = canvasW > 0 ? canvasW / 800.0 : 1.0;
                // Scale is a percentage. The floor of 0.1 keeps a zero or negative Scale from
                // collapsing the box.
                double scaleVal = Math.Max(0.1, _selectedClipForTransform.Scale / 100.0);
                double posX = _selectedClipForTransform.TextPositionX * dynScaleV;
                double posY = _selectedClipForTransform.TextPositionY * dynScaleV;
                string text = !string.IsNullOrEmpty(_selectedClipForTransform.Name) ? _selectedClipForTransform.Name : "New Text";

                double fSize = (_selectedClipForTransform.TextFontSize > 0) ? _selectedClipForTransform.TextFontSize : 28.0;
                // An empty font, "System" or "Segoe UI" is replaced by the font the caption
                // service picks for the script it detects in the text, or by "Segoe UI" when no
                // script is detected.
                string fFam = (string.IsNullOrEmpty(_selectedClipForTransform.TextFontFamily) || _selectedClipForTransform.TextFontFamily == "System" || _selectedClipForTransform.TextFontFamily == "Segoe UI") 
                    ? (!string.IsNullOrEmpty(WhisperCaptionService.DetectScriptFromText(text)) ? WhisperCaptionService.GetFontForLanguage(WhisperCaptionService.DetectScriptFromText(text)) : "Segoe UI") 
                    : _selectedClipForTransform.TextFontFamily;

                double pixelsPerDip = 1.0;
                // DPI lookup failures and non-positive results fall back to 1.0, which
                // FormattedText requires to be positive.
                try { pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { pixelsPerDip = 1.0; }
                if (pixelsPerDip <= 0) pixelsPerDip = 1.0;

                var typeface = new Typeface(new FontFamily(fFam),
                    _selectedClipForTransform.TextItalic ? FontStyles.Italic : FontStyles.Normal,
                    _selectedClipForTransform.TextBold ? FontWeights.Bold : FontWeights.Normal,
                    FontStretches.Normal);

                var formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, fSize, Brushes.White, pixelsPerDip);
                // Text wraps at 90% of the canvas width but never narrower than 160, so long names
                // grow taller rather than wider.
                formattedText.MaxTextWidth = Math.Max(160, canvasW * 0.9);
                if (_selectedClipForTransform.TextLineSpacing != 0)
                {
                    // Line height is set only for a non-zero spacing, as font size plus spacing,
                    // and never below 1.
                    formattedText.LineHeight = Math.Max(1, fSize + _selectedClipForTransform.TextLineSpacing);
                }

                double textBoxW = formattedText.WidthIncludingTrailingWhitespace;
                double textBoxH = formattedText.Height;
                if (_selectedClipForTransform.TextBackground)
                {
                    // A text background adds 28 px of width and 12 px of height to the measured
                    // size.
                    textBoxW += 28;
                    textBoxH += 12;
                }

                // Prefer the measured size of the live text overlay when it is shown
                if (TextOverlayBorder != null && TextOverlayBorder.Visibility == Visibility.Visible)
                {
                    // UpdateLayout flushes pending layout so ActualWidth reflects the current
                    // text. If the border still reports zero size, it is measured with unlimited
                    // space and the larger of the measured and computed sizes is kept.
                    TextOverlayBorder.UpdateLayout();
                    if (TextOverlayBorder.ActualWidth > 0 && TextOverlayBorder.ActualHeight > 0)
                    {
                        textBoxW = TextOverlayBorder.ActualWidth;
                        textBoxH = TextOverlayBorder.ActualHeight;
                    }
                    else
                    {
                        TextOverlayBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        if (TextOverlayBorder.DesiredSize.Width > 0 && TextOverlayBorder.DesiredSize.Height > 0)
                        {
                            textBoxW = Math.Max(textBoxW, TextOverlayBorder.DesiredSize.Width);
                            textBoxH = Math.Max(textBoxH, TextOverlayBorder.DesiredSize.Height);
                        }
                    }

                    // The overlay's live transforms win over the clip's stored values: the last
                    // Translate, Scale and Rotate in the group are used. The translate is already
                    // in pixels, so it replaces posX and posY directly, and scales of 0.05 or less
                    // are ignored.
                    if (TextOverlayBorder.RenderTransform is TransformGroup tg)
                    {
                        var tgTrans = tg.Children.OfType<TranslateTransform>().LastOrDefault();
                        if (tgTrans != null)
                        {
                            posX = tgTrans.X;
                            posY = tgTrans.Y;
                        }
                        var tgScale = tg.Children.OfType<ScaleTransform>().LastOrDefault();
                        if (tgScale != null && tgScale.ScaleX > 0.05)
                        {
                            scaleVal = tgScale.ScaleX;
                        }
                        var tgRot = tg.Children.OfType<RotateTransform>().LastOrDefault();
                        if (tgRot != null)
                        {
                            effectiveRotation = tgRot.Angle;
                        }
                    }
                }

                // Example: text measured at 200×40 with scale 1.5 gives a box of 200×1.5+16 = 316
                // by 40×1.5+12 = 72. The box never shrinks below 60×36.
                boxWidth = Math.Max(60, textBoxW * scaleVal + 16);
                boxHeight = Math.Max(36, textBoxH * scaleVal + 12);

                double centerX = canvasW / 2.0 + posX;
                double centerY = canvasH / 2.0 + posY;

                boxLeft = centerX - boxWidth / 2.0;
                boxTop = centerY - boxHeight / 2.0;
            }
            else
            {
                // Natural size comes from the image header first, then from PreviewPlayer when it
                // has video. Failing both, the canvas aspect is used so the box fills the frame.
                double naturalW = 0;
                double naturalH = 0;
                
                if (!string.IsNullOrWhiteSpace(_selectedClipForTransform.FilePath))
                {
                    var dims = GetMediaDimensions(_selectedClipForTransform.FilePath);
                    naturalW = dims.Width;
                    naturalH = dims.Height;
                }
                
                if (naturalW <= 0 || naturalH <= 0)
                {
                    if (PreviewPlayer != null && PreviewPlayer.HasVideo && PreviewPlayer.NaturalVideoWidth > 0)
                    {
                        naturalW = PreviewPlayer.NaturalVideoWidth;
                        naturalH = PreviewPlayer.NaturalVideoHeight;
                    }
                }

                // Fits the media inside the canvas. Example: on an 800×450 canvas (aspect 1.778),
                // a 1000×1000 image (aspect 1) is height-limited to 450×450, and a Scale of 50
                // gives a 225×225 box.
                double ar = (naturalW > 0 && naturalH > 0) ? naturalW / naturalH : (canvasW / canvasH);
                double containerAR = canvasW / canvasH;

                double baseWInCanvasUnits, baseHInCanvasUnits;
                if (ar > containerAR)
                {
                    baseWInCanvasUnits = canvasW;
                    baseHInCanvasUnits = canvasW / ar;
                }
                else
                {
                    baseHInCanvasUnits = canvasH;
                    baseWInCanvasUnits = canvasH * ar;
                }

                // Scale is not floored here as it is for text; only the 20 px minimum below keeps
                // the box visible.
                double logoMultiplier = _selectedClipForTransform.Scale / 100.0;

                boxWidth = Math.Max(20, baseWInCanvasUnits * logoMultiplier);
                boxHeight = Math.Max(20, baseHInCanvasUnits * logoMultiplier);

                double dynamicScale = canvasW / 800.0;
                // Media clips reuse TextPositionX/Y as their offset, with the same 800-reference
                // scaling as text.
                double centerX = canvasW / 2.0 + (_selectedClipForTransform.TextPositionX * dynamicScale);
                double centerY = canvasH / 2.0 + (_selectedClipForTransform.TextPositionY * dynamicScale);

                boxLeft = centerX - boxWidth / 2.0;
                boxTop = centerY - boxHeight / 2.0;
            }


            // Reuse existing grid instance if possible to prevent chaotic ResizeHandle re-attach bounds sizing
            if (_transformOverlayGrid != null && canvas.Children.Contains(_transformOverlayGrid))
            {
                // The reuse path only updates size, rotation and position; the handles and mouse
                // handlers attached at creation stay in place.
                _transformOverlayGrid.Width = boxWidth;
                _transformOverlayGrid.Height = boxHeight;
                _transformOverlayGrid.RenderTransformOrigin = new Point(0.5, 0.5);
                // Rotation is applied around the box centre because the origin is (0.5, 0.5).
                _transformOverlayGrid.RenderTransform = new RotateTransform(effectiveRotation);
                Canvas.SetLeft(_transformOverlayGrid, boxLeft);
                Canvas.SetTop(_transformOverlayGrid, boxTop);
                return;
            }

            // Otherwise create fresh
            canvas.Children.Clear();
            // The background has an alpha of 1, so it is non-null and practically invisible, which
            // lets clicks anywhere inside the box reach the grid and start a drag.
            var grid = new Grid
            {
                Width = boxWidth,
                Height = boxHeight,
                Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255)),
                Cursor = Cursors.SizeAll,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(effectiveRotation)
            };
            _transformOverlayGrid = grid;

            // The outline ignores hit testing so presses pass through to the grid beneath it.
            var border = new Border
            {
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D2FF")),
                BorderThickness = new Thickness(1.5),
                IsHitTestVisible = false
            };
            grid.Children.Add(border);

            // Scale Handles
            AddScaleHandle(grid, System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top, Cursors.SizeNWSE);
            AddScaleHandle(grid, System.Windows.HorizontalAlignment.Right, System.Windows.VerticalAlignment.Top, Cursors.SizeNESW);
            AddScaleHandle(grid, System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Bottom, Cursors.SizeNESW);
            AddScaleHandle(grid, System.Windows.HorizontalAlignment.Right, System.Windows.VerticalAlignment.Bottom, Cursors.SizeNWSE);

            // Mouse Drag overlay functionality
            grid.MouseDown += TransformGrid_MouseDown;
            // The grid handlers move the clip; the handles mark their own presses as handled, so a
            // corner press does not also start a move.
            grid.MouseMove += TransformGrid_MouseMove;
            grid.MouseUp += TransformGrid_MouseUp;

            Canvas.SetLeft(grid, boxLeft);
            Canvas.SetTop(grid, boxTop);
            canvas.Children.Add(grid);
        }

        /// <summary>
        /// Adds one 10×10 corner handle whose negative margin pushes it partly outside the box.
        /// Press captures the mouse and records the start mouse position, position and scale. Move
        /// computes Scale from those start values, so the result is absolute from the press rather
        /// than accumulated. Release ends capture and commits undo.
        /// </summary>
        private void AddScaleHandle(Grid container, System.Windows.HorizontalAlignment hAlign, System.Windows.VerticalAlignment vAlign, Cursor cursor)
        {
            var handle = new Border
            {
                Width = 10,
                Height = 10,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D2FF")),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = hAlign,
                VerticalAlignment = vAlign,
                Cursor = cursor,
                Margin = new Thickness(-4) // push outside the border
            };

            handle.MouseDown += (s, e) =>
            {
                // Does nothing without a selected clip or overlay canvas, so no capture starts.
                if (_selectedClipForTransform == null || TransformOverlayCanvas == null) return;
                _isScalingCanvasClip = true;
                handle.CaptureMouse();

                _canvasDragStartMousePos = e.GetPosition(TransformOverlayCanvas);
                _canvasDragStartPosX = _selectedClipForTransform.TextPositionX;
                _canvasDragStartPosY = _selectedClipForTransform.TextPositionY;
                _canvasDragStartScale = _selectedClipForTransform.Scale;

                e.Handled = true;
            };

            handle.MouseMove += (s, e) =>
            {
                if (!_isScalingCanvasClip || _selectedClipForTransform == null || TransformOverlayCanvas == null) return;
                var cur = e.GetPosition(TransformOverlayCanvas);
                double dx = cur.X - _canvasDragStartMousePos.X;
                double dy = cur.Y - _canvasDragStartMousePos.Y;

                // Determine diagonal delta based on actual dragging handle alignment
                double signX = hAlign == System.Windows.HorizontalAlignment.Right ? 1.0 : -1.0;
                double signY = vAlign == System.Windows.VerticalAlignment.Bottom ? 1.0 : -1.0;

                // The drag is projected onto the handle's outward diagonal and averaged. Example:
                // dragging the bottom-right handle by dx=20, dy=10 gives delta 15 and grows the
                // clip. The same motion on the top-left handle gives -15 and shrinks it.
                double delta = (dx * signX + dy * signY) / 2.0;

                if (_selectedClipForTransform.Track.StartsWith("T") || _selectedClipForTransform.IsAnimatedText)
                {
                    double startSize = _selectedClipForTransform.TextFontSize > 0 ? _selectedClipForTransform.TextFontSize : 28.0;
                    // Larger fonts scale more slowly. At size 28 the divisor is clamped to 100,
                    // giving 200/100×2.5 = 5, so delta 15 adds 75%. At size 200 the factor is 2.5.
                    // The result is clamped to 10–800 and rounded.
                    double fontAdjust = (200.0 / Math.Max(100, startSize)) * 2.5;
                    _selectedClipForTransform.Scale = Math.Round(Math.Max(10.0, Math.Min(800.0, _canvasDragStartScale + (delta * fontAdjust))), 0);

                    // Instantly snap TextRotation and box coordinates to zero when hovering scale to prompt cleanliness alignment
                    _selectedClipForTransform.TextRotation = 0;
                    // Text offsets and both rotation fields are reset to zero on every scale step,
                    // so scaling recentres the text.
                    _selectedClipForTransform.TextPositionX = 0;
                    _selectedClipForTransform.TextPositionY = 0;
                    _selectedClipForTransform.Rotation = 0;
                }
                else
                {
                    // Instant vector state scaling for logos/PiP images directly mapped to the dedicated Scale property
                    double newScale = _canvasDragStartScale + (delta / 2.0);

                    // Example: a start of 100 and delta 15 gives 107.5, which Math.Round rounds to
                    // the even 108. The result stays within 10–800.
                    _selectedClipForTransform.Scale = Math.Round(Math.Max(10.0, Math.Min(800.0, newScale)), 0);
                }

                // The visuals are updated first and the box redrawn second. The redraw reuses the
                // grid, so this handle stays in the tree and keeps its mouse capture.
                NotifyClipTransformChanged();
                UpdateTransformBoundingBox();
                e.Handled = true;
            };

            handle.MouseUp += (s, e) =>
            {
                // Only a release that ends an active scale commits; stray mouse-ups are ignored.
                if (_isScalingCanvasClip)
                {
                    _isScalingCanvasClip = false;
                    handle.ReleaseMouseCapture();
                    var editorView = FindParent<VideoEditorView>(this);
                    // The undo state is flushed before the timeline-changed event is raised.
                    editorView?.FlushUndoState();
                    editorView?.TimelineTool?.InnerTimelineControl?.RaiseTimelineChanged();
                    // A final redraw snaps the box to the rounded values that were stored.
                    UpdateTransformBoundingBox(); // Re-synchronize the drawn bounding box snap to mathematical coordinates
                    e.Handled = true;
                }
            };

            container.Children.Add(handle);
        }

        /// <summary>
        /// Starts a move drag by recording the mouse position in overlay coordinates and the clip's
        /// offsets at press time. It is ignored while a corner scale is in progress.
        /// </summary>
        private void TransformGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_selectedClipForTransform == null || TransformOverlayCanvas == null || _isScalingCanvasClip) return;

            _isDraggingCanvasPosition = true;
            _transformOverlayGrid?.CaptureMouse();
            _canvasDragStartMousePos = e.GetPosition(TransformOverlayCanvas);
            _canvasDragStartPosX = _selectedClipForTransform.TextPositionX;
            _canvasDragStartPosY = _selectedClipForTransform.TextPositionY;
            e.Handled = true;
        }

        private void TransformGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDraggingCanvasPosition && _selectedClipForTransform != null && TransformOverlayCanvas != null)
            {
                var currentPos = e.GetPosition(TransformOverlayCanvas);
                double deltaX = currentPos.X - _canvasDragStartMousePos.X;
                double deltaY = currentPos.Y - _canvasDragStartMousePos.Y;

                // Map canvas pixels back to internal 800-width reference points
                double dynScale = TransformOverlayCanvas.Width > 0 ? TransformOverlayCanvas.Width / 800.0 : 1.0;
                // Converts the pixel delta back to reference units. Example: on a 1600-wide canvas
                // the factor is 2, so dragging 100 px right from X 10 gives 60, rounded to one
                // decimal. A NaN or zero Width falls back to a factor of 1.
                _selectedClipForTransform.TextPositionX = Math.Round(_canvasDragStartPosX + (deltaX / dynScale), 1);
                _selectedClipForTransform.TextPositionY = Math.Round(_canvasDragStartPosY + (deltaY / dynScale), 1);

                NotifyClipTransformChanged();
                UpdateTransformBoundingBox();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Releases both possible capture owners, because a drag can start on the grid or, through
        /// TextOverlay_MouseLeftButtonDown, on the text overlay border.
        /// </summary>
        private void TransformGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingCanvasPosition)
            {
                _isDraggingCanvasPosition = false;
                _transformOverlayGrid?.ReleaseMouseCapture();
                TextOverlayBorder?.ReleaseMouseCapture();

                // Push state history on mouse up commit
                var editorView = FindParent<VideoEditorView>(this);
                // Undo is committed once per drag, here, rather than on every move.
                editorView?.FlushUndoState();

                // Force undo-history & dirty indicator update by triggering full state capture
                editorView?.TimelineTool?.InnerTimelineControl?.RaiseTimelineChanged();

                e.Handled = true;
            }
        }

        /// <summary>
        /// Picks the already-selected text clip, or else the first text clip whose range includes
        /// the playhead (both ends inclusive). It then selects that clip in the timeline and
        /// properties panel and starts a move drag. Without an editor timeline, or when no text
        /// clip is found, nothing happens.
        /// </summary>
        public void TextOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var editorView = FindParent<VideoEditorView>(this);
            var timeline = editorView?.TimelineTool?.InnerTimelineControl;
            if (timeline == null) return;

            var clip = _selectedClipForTransform != null && (_selectedClipForTransform.Track.StartsWith("T") || _selectedClipForTransform.IsAnimatedText)
                ? _selectedClipForTransform
                : timeline.Clips.FirstOrDefault(c => (c.Track.StartsWith("T") || c.IsAnimatedText) && 
                        timeline.PlayheadSeconds >= c.StartSeconds && 
                        timeline.PlayheadSeconds <= c.StartSeconds + c.DurationSeconds);

            if (clip != null)
            {
                timeline.SelectedClip = clip;
                _selectedClipForTransform = clip;
                UpdateTransformBoundingBox();

                if (editorView != null)
                {
                    editorView.PropertiesPanel?.LoadClipProperties(clip);
                }

                // The box was just rebuilt, so the grid normally exists and receives the drag
                // moves. The text border captures the mouse only when no grid was created.
                _isDraggingCanvasPosition = true;
                if (_transformOverlayGrid != null)
                {
                    _transformOverlayGrid.CaptureMouse();
                }
                else
                {
                    TextOverlayBorder?.CaptureMouse();
                }
                _canvasDragStartMousePos = e.GetPosition(TransformOverlayCanvas);
                _canvasDragStartPosX = clip.TextPositionX;
                _canvasDragStartPosY = clip.TextPositionY;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pushes the selected clip's current transform to the live preview and properties panel.
        /// It needs a VideoEditorView ancestor and does nothing without one. The playhead time
        /// comes from the timeline, or from the clip start when no timeline is found.
        /// </summary>
        private void NotifyClipTransformChanged()
        {
            if (_selectedClipForTransform == null) return;

            var editorView = FindParent<VideoEditorView>(this);
            if (editorView != null)
            {
                // Synchronize properties panel titles & layout
                editorView.PropertiesPanel?.SetClipInfo(_selectedClipForTransform.Name,
                    $"{_selectedClipForTransform.Track} track • Scale: {_selectedClipForTransform.Scale:F0}%");

                var timeline = editorView.TimelineTool?.InnerTimelineControl;
                double playheadSeconds = timeline?.PlayheadSeconds ?? _selectedClipForTransform.StartSeconds;

                // Text clips are redrawn through SetTextOverlay, and the panel's position and
                // scale sliders are synced to the new values.
                if (_selectedClipForTransform.Track.StartsWith("T") || _selectedClipForTransform.IsAnimatedText)
                {
                    // Reposition live WPF UIElement texts directly in real-time!
                    SetTextOverlay(_selectedClipForTransform, playheadSeconds);

                    // Properties slider panels
                    editorView.PropertiesPanel?.SyncTextPosition(_selectedClipForTransform.TextPositionX, _selectedClipForTransform.TextPositionY);
                    editorView.PropertiesPanel?.SyncTextScale(_selectedClipForTransform.Scale);
                }
                else
                {
                    // Ensure the underlying player/image filters and sizes are updated
                    ApplyClipFilters(_selectedClipForTransform, playheadSeconds);
                    // Looks up the track's own scale, translate and rotate transforms, choosing
                    // the image or video variant by file type; any that return null are skipped.
                    string track = _selectedClipForTransform.Track;
                    bool isImage = PeltaTix.Helpers.SupportedVideoFormats.IsImageFile(_selectedClipForTransform.FilePath);

                    // Synchronize the track's transforms directly
                    var scaleT = GetTrackScaleTransform(track, isImage);
                    var translateT = GetTrackTranslateTransform(track, isImage);
                    var rotateT = GetTrackRotateTransform(track, isImage);

                    double dynS = TransformOverlayCanvas != null && TransformOverlayCanvas.Width > 0 ? TransformOverlayCanvas.Width / 800.0 : 1.0;

                    if (scaleT != null)
                    {
                        double scale = _selectedClipForTransform.Scale / 100.0;
                        // Mirroring negates only the X scale. For example, a Scale of 150 with
                        // mirroring gives ScaleX -1.5 and ScaleY 1.5.
                        scaleT.ScaleX = _selectedClipForTransform.IsMirrored ? -scale : scale;
                        scaleT.ScaleY = scale;
                    }
                    if (translateT != null)
                    {
                        // Offsets use the same 800-reference conversion as dragging, so the visual
                        // and the box stay aligned.
                        translateT.X = _selectedClipForTransform.TextPositionX * dynS;
                        translateT.Y = _selectedClipForTransform.TextPositionY * dynS;
                    }
                    if (rotateT != null)
                    {
                        rotateT.Angle = _selectedClipForTransform.Rotation;
                    }

                    // special: also update track player explicit player scale/translate for video background
                    if (PlayerScale != null)
                    {
                        // These player and picture transforms are set for every non-text clip,
                        // whatever its track, in addition to the per-track transforms above.
                        double pScale = _selectedClipForTransform.Scale / 100.0;
                        PlayerScale.ScaleX = _selectedClipForTransform.IsMirrored ? -pScale : pScale;
                        PlayerScale.ScaleY = pScale;
                    }
                    if (PlayerTranslate != null)
                    {
                        PlayerTranslate.X = _selectedClipForTransform.TextPositionX * dynS;
                        PlayerTranslate.Y = _selectedClipForTransform.TextPositionY * dynS;
                    }
                    if (PictureTranslate != null)
                    {
                        PictureTranslate.X = _selectedClipForTransform.TextPositionX * dynS;
                        PictureTranslate.Y = _selectedClipForTransform.TextPositionY * dynS;
                    }
                }
            }
        }
    }
}
