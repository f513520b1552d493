/*
 * Lays out and styles the visual parts of timeline clips. Clip titles, selection borders,
 * thumbnails, waveforms and transition overlays are all kept in step with zoom, scroll position
 * and selection. UpdateClipChildrenLayout takes a clip's new pixel width and height and works
 * through its Grid-based visual tree. It moves the label badge, refreshes the video strip, tiled
 * image or audio waveform, and resizes or removes the transition borders and handles. The methods
 * share the control's zoom fields, the thumbnail, image and peak caches, and the selection fields.
 * The selection methods change that shared state first and then call RedrawClips.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using NAudio.Wave;
using PeltaTix;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Shows a file dialog limited to image formats and passes the chosen file and the clicked
        /// time to AddMediaToTrackAt. If the dialog is cancelled, nothing is added.
        /// </summary>
        private void PromptAddPictureClipAt(string trackName, double clickSeconds)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Filter = PeltaTix.Helpers.SupportedVideoFormats.ImageOnlyFilter
            };
            if (ofd.ShowDialog() == true)
            {
                AddMediaToTrackAt(ofd.FileName, trackName, clickSeconds);
            }
        }

        /// <summary>
        /// Searches depth-first in pre-order, testing each child before going into it, so the first
        /// match in tree order wins. A child of type T that fails the filter is still searched
        /// into. Returns null when nothing matches.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent, Func<T, bool>? filter = null) where T : DependencyObject
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                T? result = child as T;
                if (result != null && (filter == null || filter(result)))
                    return result;

                var deeper = FindVisualChild<T>(child, filter);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Same depth-first walk, but it returns the first TextBlock of any kind. A clip's title
        /// must therefore be the first TextBlock in its tree for UpdateClipVisualLabel to hit it.
        /// </summary>
        private static TextBlock? FindVisualTextBlock(DependencyObject parent)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBlock tb) return tb;
                var deeper = FindVisualTextBlock(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// A grading value counts as active once it is more than 0.01 from neutral. Neutral is 0
        /// for every slider except Saturation, whose neutral is 100. For example, Saturation 99 is
        /// active but 100.005 is not. An empty effect name or "None" means no effect, and a null
        /// clip gives false.
        /// </summary>
        public static bool HasActiveFilterOrColor(TimelineClip? c)
        {
            if (c == null) return false;
            bool lutActive = Math.Abs(c.Temp) > 0.01 ||
                             Math.Abs(c.Tint) > 0.01 ||
                             Math.Abs(c.Exposure) > 0.01 ||
                             Math.Abs(c.Contrast) > 0.01 ||
                             Math.Abs(c.Saturation - 100.0) > 0.01 ||
                             Math.Abs(c.Vignette) > 0.01 ||
                             Math.Abs(c.Highlights) > 0.01 ||
                             Math.Abs(c.Shadows) > 0.01 ||
                             Math.Abs(c.Whites) > 0.01 ||
                             Math.Abs(c.Blacks) > 0.01 ||
                             Math.Abs(c.Brilliance) > 0.01 ||
                             Math.Abs(c.Clarity) > 0.01 ||
                             Math.Abs(c.Sharpen) > 0.01 ||
                             Math.Abs(c.Fade) > 0.01 ||
                             c.HslEnabled || c.CurvesAllEnabled ||
                             Math.Abs(c.WheelIntensity) > 0.01;

            bool effectActive = !string.IsNullOrEmpty(c.EffectName) && c.EffectName != "None";

            return effectActive || lutActive;
        }

        /// <summary>
        /// Uses the same tests as HasActiveFilterOrColor to pick a suffix for clip.Name. A suffix
        /// is appended only when the name does not already contain one, so repeated refreshes do
        /// not stack tags. For example, "Beach [FX]" with both an effect and grading active stays
        /// "Beach [FX]", because the combined branch skips any name already carrying a tag. A null
        /// clip gives an empty string.
        /// </summary>
        public static string GetClipDisplayTitle(TimelineClip clip)
        {
            if (clip == null) return string.Empty;
            string label = clip.Name;
            bool effectActive = !string.IsNullOrEmpty(clip.EffectName) && clip.EffectName != "None";
            bool hasLut = Math.Abs(clip.Temp) > 0.01 ||
                          Math.Abs(clip.Tint) > 0.01 ||
                          Math.Abs(clip.Exposure) > 0.01 ||
                          Math.Abs(clip.Contrast) > 0.01 ||
                          Math.Abs(clip.Saturation - 100.0) > 0.01 ||
                          Math.Abs(clip.Vignette) > 0.01 ||
                          Math.Abs(clip.Highlights) > 0.01 ||
                          Math.Abs(clip.Shadows) > 0.01 ||
                          Math.Abs(clip.Whites) > 0.01 ||
                          Math.Abs(clip.Blacks) > 0.01 ||
                          Math.Abs(clip.Brilliance) > 0.01 ||
                          Math.Abs(clip.Clarity) > 0.01 ||
                          Math.Abs(clip.Sharpen) > 0.01 ||
                          Math.Abs(clip.Fade) > 0.01 ||
                          clip.HslEnabled || clip.CurvesAllEnabled ||
                          Math.Abs(clip.WheelIntensity) > 0.01;

            if (effectActive && hasLut)
            {
                if (!label.Contains(" [FX+LUT]") && !label.Contains(" [FX]") && !label.Contains(" [LUT]"))
                    label = label + " [FX+LUT]";
            }
            else if (effectActive)
            {
                if (!label.Contains(" [FX]") && !label.Contains(" [LUT]"))
                    label = label + " [FX]";
            }
            else if (hasLut)
            {
                if (!label.Contains(" [LUT]") && !label.Contains(" [FX]"))
                    label = label + " [LUT]";
            }

            return label;
        }

        /// <summary>
        /// Writes the computed title into the first TextBlock under the clip's border. Nothing
        /// happens if the clip, its border or such a TextBlock is missing.
        /// </summary>
        public void UpdateClipVisualLabel(TimelineClip clip)
        {
            if (clip?.VisualBorder == null) return;
            var tb = FindVisualTextBlock(clip.VisualBorder);
            if (tb != null)
            {
                tb.Text = GetClipDisplayTitle(clip);
            }
        }

        /// <summary>
        /// A clip counts as selected if it is in the multi-selection set or is the single selected
        /// clip. Selected clips get a 2 px border and the others 1 px.
        /// </summary>
        public void UpdateVisualSelectionStyles()
        {
            foreach (var clip in _clips)
            {
                if (clip.VisualBorder != null)
                {
                    bool isSelected = _selectedClips.Contains(clip) || _selectedClip == clip;
                    clip.VisualBorder.BorderThickness = isSelected ? new Thickness(2) : new Thickness(1);

                    // The accent is chosen by track name, checked in order: "A…" is audio, "P…" or
                    // exactly "V2" is image, "T…" is text, and anything else keeps the video
                    // accent.
                    string accentKey = "VideoClipAccentBrush";
                    if (clip.Track.StartsWith("A"))
                        accentKey = "AudioClipAccentBrush";
                    else if (clip.Track.StartsWith("P") || clip.Track == "V2")
                        accentKey = "ImageClipAccentBrush";
                    else if (clip.Track.StartsWith("T"))
                        accentKey = "TextClipAccentBrush";

                    // SetResourceReference links the brush to a resource key rather than a fixed
                    // brush, so a later change to that resource restyles the border.
                    if (isSelected)
                    {
                        clip.VisualBorder.SetResourceReference(Border.BorderBrushProperty, "ClipSelectedBorderBrush");
                    }
                    else
                    {
                        clip.VisualBorder.SetResourceReference(Border.BorderBrushProperty, accentKey);
                    }
                }
            }
        }

        /// <summary>
        /// Assumes the clip border's Child is a Grid whose first Grid child holds the content.
        /// Transition borders and handles are found by their Tag strings. If the structure differs,
        /// the matching step is simply skipped.
        /// </summary>
        private void UpdateClipChildrenLayout(TimelineClip clip, double targetWidth, double height)
        {
            if (clip.VisualBorder == null) return;
            var grid = clip.VisualBorder.Child as Grid;
            if (grid != null)
            {
                // pps is pixels per second at the current zoom, and every seconds-to-pixels
                // conversion here uses it.
                double pps = _pixelsPerSecond * _zoomLevel;
                bool hasIn = clip.TransitionInDuration > 0 && clip.TransitionInType != "None" && !IsTextClip(clip);
                // The in-transition width is clamped to at least 10 px and at most 10 px less than
                // the clip. For example, 0.5 s at pps 100 is 50 px, but a 40 px clip caps it at
                // 30. When the clip is narrower than 20 px, Math.Max still forces 10. Text clips
                // never show transitions.
                double dIn = hasIn
                    ? Math.Max(10, Math.Min(clip.TransitionInDuration * pps, targetWidth - 10))
                    : 0.0;
                // The label starts 6 px past the transition overlay, or 4 px from the edge when
                // there is none.
                double contentLeft = hasIn ? dIn + 6.0 : 4.0;

                // Dynamically shift Label Badge
                var innerContentGrid = grid.Children.OfType<Grid>().FirstOrDefault();
                if (innerContentGrid != null)
                {
                    // The badge is matched by its Tag or by holding a TextBlock, either as a
                    // direct child or one level down in a Grid wrapper. A direct match ends the
                    // whole scan, but a match inside a wrapper only ends that wrapper's scan.
                    foreach (var child in innerContentGrid.Children)
                    {
                        if (child is Border labelBadge && (labelBadge.Tag as string == "ClipLabelBadge" || labelBadge.Child is TextBlock))
                        {
                            labelBadge.Margin = new Thickness(contentLeft, 2, 4, 2);
                            break;
                        }
                        if (child is Grid labelWrapper)
                        {
                            foreach (var lwChild in labelWrapper.Children)
                            {
                                if (lwChild is Border lwb && (lwb.Tag as string == "ClipLabelBadge" || lwb.Child is TextBlock))
                                {
                                    lwb.Margin = new Thickness(contentLeft, 2, 4, 2);
                                    break;
                                }
                            }
                        }
                    }

                    // Content width is 6 px less than the clip but never below 4 px.
                    double clipW = Math.Max(targetWidth - 6, 4.0);
                    string filePath = clip.FilePath;
                    bool isVideo = PeltaTix.Helpers.SupportedVideoFormats.IsVideoFile(filePath);
                    // A clip is treated as audio if its file is audio or its track name starts
                    // with "A". Video and image are tested first, so they take precedence.
                    bool isAudio = PeltaTix.Helpers.SupportedVideoFormats.IsAudioFile(filePath) || clip.Track.StartsWith("A");
                    bool isImage = PeltaTix.Helpers.SupportedVideoFormats.IsImageFile(filePath);

                    if (isVideo)
                    {
                        var cThumbs = innerContentGrid.Children.OfType<Canvas>().FirstOrDefault();
                        if (cThumbs != null)
                        {
                            UpdateThumbnailsLayout(cThumbs, clip, clipW);
                        }
                    }
                    else if (isImage)
                    {
                        // For images, the Canvas is looked for inside the first nested Grid, and
                        // otherwise as a direct child.
                        var cThumbs = innerContentGrid.Children.OfType<Grid>().FirstOrDefault()?.Children.OfType<Canvas>().FirstOrDefault()
                                      ?? innerContentGrid.Children.OfType<Canvas>().FirstOrDefault();
                        if (cThumbs != null)
                        {
                            UpdateImageThumbnailsLayout(cThumbs, clip, clipW, height - 6);
                        }
                    }
                    else if (isAudio)
                    {
                        var outerGrid = innerContentGrid.Children.OfType<Grid>().FirstOrDefault();
                        if (outerGrid != null)
                        {
                            // When the clip holds no peaks, it borrows a non-empty list cached for
                            // the same file path so the waveform can be drawn without extracting
                            // it again.
                            if (clip.RecordedPeaks == null || clip.RecordedPeaks.Count == 0)
                            {
                                if (_audioPeaksCache.TryGetValue(clip.FilePath, out var cached) && cached.Count > 0)
                                {
                                    clip.RecordedPeaks = cached;
                                }
                            }

                            if (clip.RecordedPeaks != null && clip.RecordedPeaks.Count > 0)
                            {
                                var cWave = outerGrid.Children.OfType<Canvas>().FirstOrDefault();
                                // On the first draw with peaks, any placeholder Image is swapped
                                // for a Canvas inserted at index 0. This places the Canvas first
                                // in the Grid's child order, beneath the later children.
                                if (cWave == null)
                                {
                                    var oldImg = outerGrid.Children.OfType<Image>().FirstOrDefault();
                                    if (oldImg != null)
                                        outerGrid.Children.Remove(oldImg);

                                    cWave = new Canvas
                                    {
                                        Width = clipW,
                                        Height = height - 6,
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                        VerticalAlignment = VerticalAlignment.Center
                                    };
                                    outerGrid.Children.Insert(0, cWave);
                                }
                                else
                                {
                                    cWave.Width = clipW;
                                    cWave.Height = height - 6;
                                }
                                DrawRealtimeWaveform(cWave, clip.RecordedPeaks, clipW, height - 6, clip.Volume, clip.Speed, clip.SourceStartSeconds, clip);
                            }
                            else
                            {
                                // Without peaks, extraction is started and an existing Image is
                                // filled with a bitmap waveform at the current integer size.
                                EnsurePeaksExtractedAsync(clip);
                                var imgWave = outerGrid.Children.OfType<Image>().FirstOrDefault();
                                if (imgWave != null)
                                {
                                    LoadAudioWaveformAsync(clip, imgWave, (int)clipW, (int)(height - 6));
                                }
                            }
                        }
                    }
                }
                // Existing in-transition parts are only resized here, never created. When the
                // transition is gone they are removed from the grid.
                var tBorderInGrid = grid.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "TransBorderIn");
                var inHandleGrid = grid.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "InHandleBorder");
                if (hasIn)
                {
                    if (tBorderInGrid != null)
                    {
                        tBorderInGrid.Width = dIn;
                        if (tBorderInGrid.Child is Canvas cIn) cIn.Width = dIn;
                    }
                    if (inHandleGrid != null)
                    {
                        // Places the handle 3 px inside the transition's right edge, and never at
                        // a negative margin.
                        inHandleGrid.Margin = new Thickness(Math.Max(0.0, dIn - 3.0), 0.0, 0.0, 0.0);
                    }
                }
                else
                {
                    if (tBorderInGrid != null) grid.Children.Remove(tBorderInGrid);
                    if (inHandleGrid != null) grid.Children.Remove(inHandleGrid);
                }

                // Same clamping as the in-transition, measured from the clip's right edge.
                bool hasOut = clip.TransitionOutDuration > 0 && clip.TransitionOutType != "None" && !IsTextClip(clip);
                double dOut = hasOut
                    ? Math.Max(10, Math.Min(clip.TransitionOutDuration * pps, targetWidth - 10))
                    : 0.0;
                var tBorderOutGrid = grid.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "TransBorderOut");
                var outHandleGrid = grid.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "OutHandleBorder");
                if (hasOut)
                {
                    if (tBorderOutGrid != null)
                    {
                        tBorderOutGrid.Width = dOut;
                        if (tBorderOutGrid.Child is Canvas cOut) cOut.Width = dOut;
                    }
                    if (outHandleGrid != null)
                    {
                        // Mirrors the in-handle: a right margin of dOut minus 3 keeps the handle 3
                        // px inside the transition's left edge.
                        outHandleGrid.Margin = new Thickness(0, 0, Math.Max(0.0, dOut - 3.0), 0);
                    }
                }
                else
                {
                    if (tBorderOutGrid != null) grid.Children.Remove(tBorderOutGrid);
                    if (outHandleGrid != null) grid.Children.Remove(outHandleGrid);
                }
            }
        }

        /// <summary>
        /// The strip cache key combines path, source start, duration, thumb count and frame width.
        /// An exact hit is used if present, and otherwise the first cached strip for the same path,
        /// which may have been built for other dimensions. Without any strip, the existing Border
        /// thumbnails are spread evenly. For example, width 300 with 4 borders gives 75 px each at
        /// 0, 75, 150 and 225.
        /// </summary>
        private void UpdateThumbnailsLayout(Canvas thumbsCanvas, TimelineClip clip, double newClipPixelWidth)
        {
            thumbsCanvas.Width = newClipPixelWidth;
            double startOffset = clip.SourceStartSeconds;
            int thumbCount = GetThumbCount(clip, newClipPixelWidth);
            int thumbWidth = VideoThumbFrameWidth;
            string singleKey = $"strip_{clip.FilePath}_{startOffset}_{clip.DurationSeconds}_{thumbCount}_{thumbWidth}";

            BitmapSource? combinedStrip = null;
            if (_videoThumbImageCache.TryGetValue(singleKey, out var stripList) && stripList != null && stripList.Count > 0)
            {
                combinedStrip = (BitmapSource)stripList[0];
            }
            else
            {
                string prefix = "strip_" + clip.FilePath + "_";
                var fallback = _videoThumbImageCache.FirstOrDefault(kvp => kvp.Key.StartsWith(prefix) && kvp.Value != null && kvp.Value.Count > 0);
                if (fallback.Value != null && fallback.Value.Count > 0)
                {
                    combinedStrip = (BitmapSource)fallback.Value[0];
                }
            }

            if (combinedStrip != null)
            {
                // Strip height comes from the laid-out height, then the set height, and falls back
                // to 36 px when neither is a positive number.
                double stripH = thumbsCanvas.ActualHeight > 0 ? thumbsCanvas.ActualHeight : thumbsCanvas.Height;
                if (double.IsNaN(stripH) || stripH <= 0) stripH = 36.0;
                PopulateThumbnailsGrid(combinedStrip, thumbsCanvas, clip, thumbCount, newClipPixelWidth, (int)stripH);
            }
            else
            {
                var thumbBorders = thumbsCanvas.Children.OfType<Border>().ToList();
                int count = thumbBorders.Count;
                if (count > 0)
                {
                    double thumbW = newClipPixelWidth / count;
                    for (int j = 0; j < count; j++)
                    {
                        var imgBorder = thumbBorders[j];
                        imgBorder.Width = thumbW;
                        Canvas.SetLeft(imgBorder, j * thumbW);
                        imgBorder.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Tiles one decoded image across the clip, building only the tiles within the viewport
        /// plus 350 px on each side. Decoded images are cached per path and height. Load errors are
        /// swallowed, and with no image the canvas keeps its children and only gets its new size.
        /// </summary>
        private void UpdateImageThumbnailsLayout(Canvas thumbsCanvas, TimelineClip clip, double clipPixelWidth, double height)
        {
            thumbsCanvas.Width = clipPixelWidth;
            thumbsCanvas.Height = height;

            string cacheKey = $"{clip.FilePath}_{height}";
            if (!_imageClipCache.TryGetValue(cacheKey, out var imgSource) || imgSource == null)
            {
                try
                {
                    if (System.IO.File.Exists(clip.FilePath))
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri(clip.FilePath);
                        // The image is decoded at track height, but never below 20 px.
                        bi.DecodePixelHeight = (int)Math.Max(20, height);
                        bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        // OnLoad reads the whole file during EndInit, and Freeze makes the bitmap
                        // read-only so it can be shared between the cache and many Image elements.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();
                        imgSource = bi;
                        _imageClipCache[cacheKey] = imgSource;
                    }
                }
                catch { }
            }

            if (imgSource == null) return;

            // Falls back to 16:9 when the source is not a BitmapSource with a known pixel height.
            double aspectRatio = 16.0 / 9.0;
            if (imgSource is BitmapSource bmpSrc && bmpSrc.PixelHeight > 0)
            {
                aspectRatio = (double)bmpSrc.PixelWidth / bmpSrc.PixelHeight;
            }

            // Tile width follows the image's aspect at track height. For example, height 30 and
            // 4:3 gives 40 px. Anything under 10 px is replaced by 40.
            double tileW = Math.Round(height * aspectRatio);
            if (tileW < 10) tileW = 40;

            double pps = _pixelsPerSecond * _zoomLevel;
            double scrollX = MainScrollViewer?.HorizontalOffset ?? 0;
            // Before the scroll viewer has been measured, a 1200 px view width is assumed.
            double viewW = MainScrollViewer != null && MainScrollViewer.ActualWidth > 0 ? MainScrollViewer.ActualWidth : 1200;

            double viewScreenX = scrollX;
            double viewScreenRight = scrollX + viewW;

            // Converts the padded viewport into clip-local pixels. For example, scroll 1000, view
            // 800 and a clip at 5 s with pps 100 (x = 500) give visibleStart = 1000 − 350 − 500 =
            // 150. visibleEnd is the clip width, capped at 1800 + 350 − 500 = 1650.
            double clipScreenX = clip.StartSeconds * pps;
            double visibleStart = Math.Max(0, viewScreenX - 350 - clipScreenX);
            double visibleEnd = Math.Min(clipPixelWidth, viewScreenRight + 350 - clipScreenX);

            // A clip wholly outside the padded view keeps no tiles.
            if (visibleStart >= visibleEnd)
            {
                thumbsCanvas.Children.Clear();
                return;
            }

            thumbsCanvas.Children.Clear();

            // Starts at a tile boundary so tiles stay aligned to the clip's start while scrolling.
            // For example, visibleStart 150 with 40 px tiles gives index 3 and starts at 120.
            double startTileIndex = Math.Floor(visibleStart / tileW);
            double curX = Math.Max(0, startTileIndex * tileW);
            double endX = Math.Min(clipPixelWidth, visibleEnd);

            while (curX < endX)
            {
                double imgWidth = tileW;
                // The last tile is narrowed so it ends exactly at the clip's right edge.
                if (curX + imgWidth > clipPixelWidth)
                {
                    imgWidth = clipPixelWidth - curX;
                }

                if (imgWidth > 0)
                {
                    var img = new Image
                    {
                        Source = imgSource,
                        Width = imgWidth,
                        Height = height,
                        Stretch = Stretch.UniformToFill,
                        SnapsToDevicePixels = true,
                        Opacity = 0.88
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    Canvas.SetLeft(img, curX);
                    Canvas.SetTop(img, 0);
                    thumbsCanvas.Children.Add(img);
                }

                curX += tileW;
            }
        }

        /// <summary>
        /// Records which clip and which transition side are selected. If the clip is not already
        /// the selected one, it becomes the sole selection through the SelectedClip property and
        /// SelectedClipChanged is raised. The panel is then shown and the clips are redrawn to
        /// reflect the new state.
        /// </summary>
        public void SelectTransition(TimelineClip clip, string type)
        {
            _selectedTransitionClip = clip;
            _selectedTransitionType = type;

            if (_selectedClip != clip)
            {
                SelectedClip = clip;
                _selectedClips.Clear();
                _selectedClips.Add(clip);
                SelectedClipChanged?.Invoke(this, _selectedClip);
            }

            ShowTransitionControllerPanel(clip, type);
            RedrawClips();
        }

        /// <summary>
        /// Does nothing when no transition is selected, which avoids a needless panel hide and
        /// redraw.
        /// </summary>
        private void DeselectTransition()
        {
            if (_selectedTransitionClip != null)
            {
                _selectedTransitionClip = null;
                _selectedTransitionType = null;
                HideTransitionControllerPanel();
                RedrawClips();
            }
        }
    }
}
