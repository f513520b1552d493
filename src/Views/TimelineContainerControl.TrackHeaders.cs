/*
 * Wires the timeline's six fixed track rows to lookup tables and event handlers, and handles
 * scrolling, zooming, track header toggles and track renaming. OnLoaded fills the key-to-element
 * dictionaries (canvases, header rows, canvas rows, header borders), and every later method finds
 * a track's visuals through those keys. The hide, lock and mute toggles write per-key flags and
 * then call UpdateTrackVisualState, which restyles the row and redraws clips. Renaming moves every
 * key-based entry, the header's tagged children and each clip's Track value to the new key, so all
 * lookups keep working afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Indexer assignment overwrites any earlier entry, so running this again on a later
            // Loaded event does not throw on existing keys.
            _trackCanvases["T1"] = TrackT1Canvas;
            _trackCanvases["P1"] = TrackP1Canvas;
            _trackCanvases["V2"] = TrackV2Canvas;
            _trackCanvases["V1"] = TrackV1Canvas;
            _trackCanvases["A1"] = TrackA1Canvas;
            _trackCanvases["A2"] = TrackA2Canvas;

            _headerRows["T1"] = RowT1;
            _headerRows["P1"] = RowP1;
            _headerRows["V2"] = RowV2;
            _headerRows["V1"] = RowV1;
            _headerRows["A1"] = RowA1;
            _headerRows["A2"] = RowA2;

            _canvasRows["T1"] = CanvasRowT1;
            _canvasRows["P1"] = CanvasRowP1;
            _canvasRows["V2"] = CanvasRowV2;
            _canvasRows["V1"] = CanvasRowV1;
            _canvasRows["A1"] = CanvasRowA1;
            _canvasRows["A2"] = CanvasRowA2;

            _headerBorders["T1"] = HeaderBorderT1;
            _headerBorders["P1"] = HeaderBorderP1;
            _headerBorders["V2"] = HeaderBorderV2;
            _headerBorders["V1"] = HeaderBorderV1;
            _headerBorders["A1"] = HeaderBorderA1;
            _headerBorders["A2"] = HeaderBorderA2;

            // Each handler is removed before it is added, so repeated Loaded events leave exactly
            // one subscription per canvas instead of stacking duplicate handlers.
            foreach (var canvas in _trackCanvases.Values)
            {
                canvas.DragOver -= TrackCanvas_DragOver;
                canvas.DragOver += TrackCanvas_DragOver;
                canvas.Drop -= TrackCanvas_Drop;
                canvas.Drop += TrackCanvas_Drop;
                canvas.MouseLeftButtonDown -= TrackCanvas_MouseLeftButtonDown;
                canvas.MouseLeftButtonDown += TrackCanvas_MouseLeftButtonDown;
                canvas.MouseRightButtonDown -= TrackCanvas_MouseRightButtonDown;
                canvas.MouseRightButtonDown += TrackCanvas_MouseRightButtonDown;
            }

            // Attach right-click context menu to all track headers
            string[] headerKeys = { "T1", "P1", "V2", "V1", "A1", "A2" };
            foreach (var key in headerKeys)
            {
                // A key missing from _headerBorders is skipped, and so is a header that is not a
                // Border.
                if (_headerBorders.TryGetValue(key, out var border))
                {
                    // Only Border headers get a context menu
                    if (border is Border b)
                    {
                        // Create context menu with the track name in the rename entry
                        var menu = new ContextMenu();
                        // TryFindResource returns null when the style is not found, so the menu
                        // falls back to its default look.
                        menu.Style = TryFindResource("ModernContextMenuStyle") as Style;

                        // Each menu's lambdas look up the header's current key, so they still
                        // reach the track after a rename.
                        string tn = key;
                        var renameItem = new MenuItem { Header = "Rename Track (" + tn + ")..." };
                        renameItem.Click += (s, ev) => PromptRenameTrack(CurrentTrackKey(b, tn));
                        menu.Items.Add(renameItem);

                        var moveUpItem = new MenuItem { Header = "Move Track Up" };
                        moveUpItem.Click += (s, ev) => MoveTrack(CurrentTrackKey(b, tn), true);
                        menu.Items.Add(moveUpItem);

                        var moveDownItem = new MenuItem { Header = "Move Track Down" };
                        moveDownItem.Click += (s, ev) => MoveTrack(CurrentTrackKey(b, tn), false);
                        menu.Items.Add(moveDownItem);

                        b.ContextMenu = menu;
                    }
                }
            }

            // Initialize the default timeline tab if no timelines exist
            if (_timelines.Count == 0)
            {
                // The timeline state is set up before the ruler, playhead and clips are drawn
                // below.
                InitializeDefaultTimeline();
            }
            else
            {
                UpdateTimelineTabsUI();
            }

            // Initial layout update
            UpdateZoomSliderBounds(true);
            // These calls redraw from the current zoom and scroll state. The horizontal scroll is
            // reset to the start before clips are redrawn.
            DrawRuler();
            UpdatePlayheadPosition();
            MainScrollViewer?.ScrollToHorizontalOffset(0);
            RedrawClips();
            UpdateToolUI();

            // Subscribe to Preview KeyDown on window
            var win = Window.GetWindow(this);
            // GetWindow returns null while the control is not in a window, and then keyboard
            // shortcuts are not hooked.
            if (win != null)
            {
                win.PreviewKeyDown -= Window_PreviewKeyDown;
                win.PreviewKeyDown += Window_PreviewKeyDown;
            }

            // Subscribe to SizeChanged on the user control to automatically update zoom slider bounds and track alignments
            this.SizeChanged -= OnControlSizeChanged;
            this.SizeChanged += OnControlSizeChanged;

            // Make clicks on the scrollbar tracks jump straight to the clicked position
            if (MainScrollViewer != null)
            {
                // Template parts exist only once the template is applied, so this call lets
                // FindName locate the scrollbars on the first load.
                MainScrollViewer.ApplyTemplate();
                var hScrollBar = MainScrollViewer.Template?.FindName("PART_HorizontalScrollBar", MainScrollViewer) as ScrollBar;
                if (hScrollBar != null)
                {
                    hScrollBar.PreviewMouseLeftButtonDown -= ScrollBar_PreviewMouseLeftButtonDown;
                    hScrollBar.PreviewMouseLeftButtonDown += ScrollBar_PreviewMouseLeftButtonDown;
                }

                var vScrollBar = MainScrollViewer.Template?.FindName("PART_VerticalScrollBar", MainScrollViewer) as ScrollBar;
                if (vScrollBar != null)
                {
                    vScrollBar.PreviewMouseLeftButtonDown -= ScrollBar_PreviewMouseLeftButtonDown;
                    vScrollBar.PreviewMouseLeftButtonDown += ScrollBar_PreviewMouseLeftButtonDown;
                }

                MainScrollViewer.LayoutUpdated -= MainScrollViewer_LayoutUpdated;
                MainScrollViewer.LayoutUpdated += MainScrollViewer_LayoutUpdated;
            }
            ResetScrollBarThumbSize();

            // Populate transition combo box presets
            PopulateComboBoxTransitions();
        }

        /// <summary>
        /// A resize changes the viewport width, so the zoom limits, ruler and clip layout are
        /// recalculated from the new size.
        /// </summary>
        private void OnControlSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateZoomSliderBounds(true);
            DrawRuler();
            RedrawClips();
            ResetScrollBarThumbSize();
        }

        private void ResetScrollBarThumbSize()
        {
            // Thumb sizes are left at their defaults so the scrollbars stay draggable.
        }

        private void MainScrollViewer_LayoutUpdated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Replaces the scrollbar's page-by-page click with a jump, so the thumb's centre lands on
        /// the clicked point. Clicks on the thumb or the arrow buttons keep their standard
        /// behaviour.
        /// </summary>
        private void ScrollBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ScrollBar scrollBar)
            {
                // The named template part is tried first, then the ScrollBar.Track property. The
                // result can still be null, and the code below allows for that.
                var track = scrollBar.Template?.FindName("PART_Track", scrollBar) as Track ?? scrollBar.Track;

                // Let normal thumb drag behavior act if clicked directly on the thumb
                if (track?.Thumb != null)
                {
                    // The click point is taken relative to the thumb, so a point inside
                    // 0..ActualWidth by 0..ActualHeight means the press landed on the thumb.
                    var posInThumb = e.GetPosition(track.Thumb);
                    if (posInThumb.X >= 0 && posInThumb.X <= track.Thumb.ActualWidth &&
                        posInThumb.Y >= 0 && posInThumb.Y <= track.Thumb.ActualHeight)
                    {
                        return;
                    }
                }

                // Walks up from the visual that was hit. A RepeatButton inside the Track is a page
                // region and still jumps. One outside the Track is an arrow button and keeps its
                // normal step.
                DependencyObject current = scrollBar.InputHitTest(e.GetPosition(scrollBar)) as DependencyObject;
                // Also let normal behavior act if the click originated on any child of the thumb (like a grip drawing)
                // or on an arrow button, a RepeatButton outside the track.
                while (current != null)
                {
                    if (current is Thumb || (current is RepeatButton && track?.IsAncestorOf(current) != true))
                    {
                        return;
                    }
                    current = VisualTreeHelper.GetParent(current);
                }

                // Mark as handled to override standard ScrollBar page-scrolling behavior
                e.Handled = true;

                // An empty range (Maximum not above Minimum) has no position to jump to, and the
                // event stays handled, so nothing happens.
                double minimum = scrollBar.Minimum;
                double maximum = scrollBar.Maximum;
                if (maximum <= minimum) return;

                var pos = e.GetPosition(scrollBar);

                // Determine canonical track dimensions
                if (track == null) track = scrollBar.Track;

                // Get thumb dimensions
                double thumbSize = 42.0; // Default thumb size
                // The thumb's length along the scroll axis sets how much of the bar the thumb
                // centre can travel.
                if (track?.Thumb != null)
                {
                    thumbSize = scrollBar.Orientation == Orientation.Horizontal
                        ? track.Thumb.ActualWidth
                        : track.Thumb.ActualHeight;
                }

                // A thumb that has not been measured yet reports 0, so fixed fallback lengths are
                // used.
                if (thumbSize <= 0) thumbSize = scrollBar.Orientation == Orientation.Horizontal ? 42.0 : 32.0;

                if (scrollBar.Orientation == Orientation.Horizontal)
                {
                    double trackSize = scrollBar.ActualWidth;
                    // The whole scrollbar width is the travel length. If it is no longer than the
                    // thumb, there is nowhere for the thumb to move.
                    if (trackSize <= thumbSize) return;

                    // Calculate mouse fraction proportional to trackable mouse space
                    double fraction = (pos.X - (thumbSize / 2.0)) / (trackSize - thumbSize);
                    // Example: width 500, thumb 40, click at x 270 gives (270 - 20) / 460 ≈ 0.543,
                    // so with range 0..1000 the new value is about 543. Clicks within half a thumb
                    // of either end clamp to 0 or 1.
                    fraction = Math.Max(0, Math.Min(1.0, fraction));

                    double newValue = minimum + (fraction * (maximum - minimum));
                    // The viewer is scrolled directly as well, because handling the event stops
                    // the scrollbar's own scroll command from running.
                    scrollBar.SetCurrentValue(ScrollBar.ValueProperty, newValue);
                    MainScrollViewer?.ScrollToHorizontalOffset(newValue);
                }
                else
                {
                    double trackSize = scrollBar.ActualHeight;
                    if (trackSize <= thumbSize) return;

                    // Same centring formula on the vertical axis, using the click's Y and the
                    // bar's height.
                    double fraction = (pos.Y - (thumbSize / 2.0)) / (trackSize - thumbSize);
                    fraction = Math.Max(0, Math.Min(1.0, fraction));

                    double newValue = minimum + (fraction * (maximum - minimum));
                    scrollBar.SetCurrentValue(ScrollBar.ValueProperty, newValue);
                    MainScrollViewer?.ScrollToVerticalOffset(newValue);
                }
            }
        }

        /// <summary>
        /// Runs on every scroll change. The ruler repaints each time, while clip redraws are
        /// limited for horizontal moves.
        /// </summary>
        private void MainScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Sync headers scrollviewer vertical offset
            if (HeadersScrollViewer != null && MainScrollViewer != null)
            {
                // Keeps the header column lined up with the track rows when the main viewer
                // scrolls vertically.
                HeadersScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset);
            }

            // Mark ruler visual content dirty so the render queue repaints it
            _rulerVisualDirty = true;
            DrawRuler();

            // Debounce dynamic horizontal redraw of clip locations when scrolling to keep high fluidity
            if (Math.Abs(e.HorizontalChange) > 0.01)
            {
                // Changes of 0.01 px or less count as no horizontal move. _lastScrollRedrawOffset
                // changes only when clips are redrawn, so small steps add up. Example: last redraw
                // at 0, scroll to 50 waits for the timer, scroll to 130 redraws at once.
                double currentOffset = MainScrollViewer?.HorizontalOffset ?? 0;

                // Redraw at once after large jumps, otherwise debounce
                if (Math.Abs(currentOffset - _lastScrollRedrawOffset) > 120.0)
                {
                    _lastScrollRedrawOffset = currentOffset;
                    RedrawClips();
                }
                else
                {
                    // The timer is created on first use and then reused, so the Tick handler is
                    // attached only once.
                    if (_scrollDebounceTimer == null)
                    {
                        _scrollDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(75.0) };
                        // The tick stops the timer so it fires once per burst of scrolling, then
                        // records the offset it redrew at.
                        _scrollDebounceTimer.Tick += (s, ev) =>
                        {
                            _scrollDebounceTimer?.Stop();
                            if (MainScrollViewer != null)
                            {
                                _lastScrollRedrawOffset = MainScrollViewer.HorizontalOffset;
                                _rulerVisualDirty = true;
                                RedrawClips();
                            }
                        };
                    }
                    // Stop then Start restarts the 75 ms countdown, so the redraw happens 75 ms
                    // after the last small scroll step.
                    _scrollDebounceTimer.Stop();
                    _scrollDebounceTimer.Start();
                }
            }

            ResetScrollBarThumbSize();
        }

        /// <summary>
        /// Handles wheel input over the header column by moving both viewers to the same clamped
        /// vertical offset.
        /// </summary>
        private void HeadersScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolling over the track headers should scroll the timeline
            if (MainScrollViewer != null)
            {
                // Marked handled even when there is nothing to scroll, so a wheel over the headers
                // never scrolls the headers by itself.
                e.Handled = true;
                // The event is handled here, so the main scroll viewer is scrolled manually.
                if (MainScrollViewer.ScrollableHeight > 0)
                {
                    // Compute normalized scroll change using mouse wheel delta
                    double delta = -e.Delta * 0.5;

                    // A standard 120-unit wheel notch moves 60 px. Wheel up (positive Delta)
                    // lowers the offset. The result is clamped to 0..ScrollableHeight.
                    double newY = MainScrollViewer.VerticalOffset + delta;
                    newY = Math.Max(0, Math.Min(MainScrollViewer.ScrollableHeight, newY));
                    MainScrollViewer.ScrollToVerticalOffset(newY);
                    HeadersScrollViewer.ScrollToVerticalOffset(newY);
                }
            }
        }

        /// <summary>
        /// A middle-button press starts a pan. The start point and horizontal offset are saved as
        /// the reference for later pan movement.
        /// </summary>
        private void MainScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.MiddleButton == MouseButtonState.Pressed && MainScrollViewer != null)
            {
                // Capturing the mouse keeps pointer events coming to the viewer while the pointer
                // is outside it during a pan.
                _isMiddleButtonPanning = true;
                _middlePanStartPoint = e.GetPosition(this);
                _middlePanStartOffset = MainScrollViewer.HorizontalOffset;
                MainScrollViewer.CaptureMouse();
                this.Cursor = Cursors.Hand;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Chooses the wheel's action in priority order: Ctrl or Alt zooms, Shift scrolls sideways,
        /// and otherwise it scrolls vertically, or horizontally when there is no vertical overflow.
        /// </summary>
        private void MainScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (MainScrollViewer == null) return;

            // 1. Ctrl+Wheel or Alt+Wheel: Zoom In/Out
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                e.Handled = true;
                // Effective pixels per second at the current zoom. Example: 100 pps at zoom 2
                // gives 200, so offset 1000 plus cursor x 200 is 6 seconds.
                double currentZoomedPps = _pixelsPerSecond * _zoomLevel;
                
                // Get mouse position relative to the ScrollViewer viewport
                Point pos = e.GetPosition(MainScrollViewer);
                
                // Calculate absolute time under cursor BEFORE applying zoom
                double absTime = (MainScrollViewer.HorizontalOffset + pos.X) / currentZoomedPps;
                
                // Calculate 15% zoom multiplier based on scroll direction (up = zoom in, down = zoom out)
                double zoomMultiplier = e.Delta > 0 ? (1.15) : (1.0 / 1.15);
                
                // Each notch changes zoom by a factor of 1.15 whatever the size of Delta. The time
                // under the cursor and its viewport x are passed along with the new level.
                SetZoomLevel(_zoomLevel * zoomMultiplier, absTime, pos.X);
                return;
            }

            // 2. Shift+Wheel: Horizontal Scroll
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                // A 120-unit notch moves 90 px. The offset is not clamped here.
                double delta = -e.Delta * 0.75; // Scroll 0.75px per wheel delta unit
                MainScrollViewer.ScrollToHorizontalOffset(MainScrollViewer.HorizontalOffset + delta);
                return;
            }

            // 3. Normal Wheel: Vertical Scroll
            // If vertical content doesn't fill the panel, map wheel to horizontal scroll!
            if (MainScrollViewer.ScrollableHeight > 0)
            {
                e.Handled = true;
                // A 120-unit notch moves 60 px, clamped so the offset stays within the scrollable
                // height.
                double deltaY = -e.Delta * 0.5; // 0.5 pixels per wheel delta unit
                double newY = MainScrollViewer.VerticalOffset + deltaY;
                newY = Math.Max(0, Math.Min(MainScrollViewer.ScrollableHeight, newY));
                
                MainScrollViewer.ScrollToVerticalOffset(newY);
                
                // Sync headers scrollviewer
                HeadersScrollViewer?.ScrollToVerticalOffset(newY);
            }
            else
            {
                // Timeline is short: scroll horizontally when mouse wheel is rolled
                e.Handled = true;
                // Same 0.75 px per delta unit as Shift+Wheel, so a short timeline scrolls sideways
                // at the same speed.
                double deltaX = -e.Delta * 0.75;
                MainScrollViewer.ScrollToHorizontalOffset(MainScrollViewer.HorizontalOffset + deltaX);
            }
        }

        // Track Control events
        private void TrackToggleHide_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the track key. An empty or missing Tag changes nothing.
            if (sender is ToggleButton tb)
            {
                var trackName = tb.Tag?.ToString() ?? "";
                if (!string.IsNullOrEmpty(trackName))
                {
                    // A checked hide button means visible, so the stored flag is the inverse of
                    // IsChecked. A null IsChecked counts as not hidden.
                    _hiddenTracks[trackName] = tb.IsChecked == false;
                    UpdateTrackVisualState(trackName);
                }
            }
        }

        private void TrackToggleLock_Click(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton tb)
            {
                var trackName = tb.Tag?.ToString() ?? "";
                if (!string.IsNullOrEmpty(trackName))
                {
                    // Checked means locked here, the opposite sense from the hide toggle.
                    _lockedTracks[trackName] = tb.IsChecked == true;
                    UpdateTrackVisualState(trackName);
                }
            }
        }

        private void TrackToggleMute_Click(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton tb)
            {
                var trackName = tb.Tag?.ToString() ?? "";
                if (!string.IsNullOrEmpty(trackName))
                {
                    // Checked means muted. A null IsChecked counts as not muted.
                    _mutedTracks[trackName] = tb.IsChecked == true;
                    UpdateTrackVisualState(trackName);
                }
            }
        }

        /// <summary>
        /// Returns the first ToggleButton under the track's header that is tagged with the key and
        /// whose Name does not contain "Lock". For audio tracks this same button shows the mute
        /// state.
        /// </summary>
        private ToggleButton? FindHideToggleButton(string trackName)
        {
            if (_headerBorders.TryGetValue(trackName, out var headerBorder))
            {
                if (headerBorder is Border b)
                {
                    return FindVisualChild<ToggleButton>(b, tb =>
                        tb.Tag?.ToString() == trackName &&
                        (tb.Name == null || !tb.Name.Contains("Lock"))
                    );
                }
            }
            return null;
        }

        /// <summary>
        /// The six built-in keys get fixed titles. Any other key is named from its first letter
        /// plus the rest of the key, so "V3" gives "Video 3" and "X9" gives "Track 9".
        /// </summary>
        private string GetTrackDisplayName(string trackName)
        {
            if (string.IsNullOrEmpty(trackName)) return "";
            if (trackName == "T1") return "Captions";
            if (trackName == "P1") return "Picture";
            if (trackName == "V2") return "Video 2";
            if (trackName == "V1") return "Main Video";
            if (trackName == "A1") return "Audio 1";
            if (trackName == "A2") return "Audio 2";

            // The six fixed keys are handled above, so any key reaching here has at least one
            // character.
            char prefix = trackName[0];
            string typeName = prefix switch
            {
                'T' => "Text",
                'P' => "Picture",
                'V' => "Video",
                'A' => "Audio",
                _ => "Track"
            };
            return typeName + " " + trackName.Substring(1);
        }

        /// <summary>
        /// Sets the header title by looking for a TextBlock tagged "TrackTitle". If there is none,
        /// it sets the first direct TextBlock child of a StackPanel whose font size is at least 11.
        /// Nothing changes if neither is found.
        /// </summary>
        private void UpdateTrackHeaderDisplayName(string trackName, string newDisplayName)
        {
            if (_headerBorders.TryGetValue(trackName, out var headerElement))
            {
                if (headerElement is Border b)
                {
                    // Find TextBlock with Tag == "TrackTitle"
                    var titleBlock = FindVisualChild<TextBlock>(b, t => t.Tag?.ToString() == "TrackTitle");
                    if (titleBlock != null)
                    {
                        titleBlock.Text = newDisplayName;
                    }
                    else
                    {
                        // Fallback: first TextBlock inside a StackPanel with FontSize of at least 11
                        var stack = FindVisualChild<StackPanel>(b, null);
                        if (stack != null)
                        {
                            foreach (var child in stack.Children)
                            {
                                if (child is TextBlock tb && tb.FontSize >= 11)
                                {
                                    tb.Text = newDisplayName;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the stored hide, lock and mute flags to the track's canvas, row heights, header
        /// and icon, then redraws clips.
        /// </summary>
        private void UpdateTrackVisualState(string trackName)
        {
            bool isHidden = IsTrackHidden(trackName);
            bool isLocked = IsTrackLocked(trackName);
            bool isMuted = IsTrackMuted(trackName);

            if (_trackCanvases.TryGetValue(trackName, out var canvas))
            {
                // Hidden tracks stay in the layout and are only dimmed, so row positions do not
                // shift when a track is hidden.
                canvas.Opacity = isHidden ? 0.35 : 1.0;
                canvas.Visibility = Visibility.Visible;
                // Disabling the canvas stops it receiving input, which blocks the drag, drop and
                // click handlers attached in OnLoaded while the track is locked.
                canvas.IsEnabled = !isLocked;
            }

            if (_headerRows.TryGetValue(trackName, out var headerRow) && _canvasRows.TryGetValue(trackName, out var canvasRow))
            {
                // Only keys starting with "V" get the taller 48 px row. Picture, text and audio
                // rows are 40 px. The header and canvas rows are set together so they stay
                // aligned.
                var h = trackName.StartsWith("V") ? 48.0 : 40.0;
                headerRow.Height = new GridLength(h);
                canvasRow.Height = new GridLength(h);
            }

            if (_headerBorders.TryGetValue(trackName, out var header))
            {
                header.Visibility = Visibility.Visible;
                header.Opacity = isHidden ? 0.5 : 1.0;
            }

            // Update Eye/Mute icons
            var btnHide = FindHideToggleButton(trackName);
            // The icon only changes when the button's content is a TextBlock.
            if (btnHide != null)
            {
                if (btnHide.Content is TextBlock t)
                {
                    // Audio keys show the mute state with a red glyph when muted. All other tracks
                    // show the hidden state.
                    if (trackName.StartsWith("A"))
                    {
                        t.Text = isMuted ? "\uE74F" : "\uE767"; // Volume Mute / Volume
                        t.Foreground = isMuted ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : (Brush)TryFindResource("PPro_TextPrimaryBrush");
                    }
                    else
                    {
                        t.Text = isHidden ? "\uE890" : "\uE7B3"; // Hidden / Visible
                        t.Foreground = isHidden ? (Brush)TryFindResource("PPro_TextMutedBrush") : (Brush)TryFindResource("PPro_TextPrimaryBrush");
                    }
                }
            }

            RedrawClips();
        }

        /// <summary>
        /// Opens a modal dialog. OK with an empty, unchanged or already used name does nothing and
        /// leaves the dialog open, and closing the window cancels.
        /// </summary>
        public void PromptRenameTrack(string trackName)
        {
            // The dialog does not open for an empty key.
            if (string.IsNullOrEmpty(trackName)) return;

            // Build a small rename dialog owned by the current window
            var win = new Window
            {
                Title = "Rename Track " + trackName,
                Width = 300,
                Height = 140,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                Background = TryFindResource("PPro_BackgroundBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black,
                Foreground = System.Windows.Media.Brushes.White,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize
            };

            var stack = new StackPanel { Margin = new Thickness(15) };
            var label = new TextBlock { Text = "New Name:", Margin = new Thickness(0, 0, 0, 4), Foreground = System.Windows.Media.Brushes.White };
            // The text box starts with the current key, so confirming without editing counts as
            // unchanged and is ignored.
            var txt = new TextBox { Text = trackName, Style = TryFindResource("PPro_EditableTextBoxStyle") as System.Windows.Style, Margin = new Thickness(0, 0, 0, 15) };

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var okBtn = new Button { Content = "OK", Width = 80, Height = 25, Style = TryFindResource("PPro_ExportButtonStyle") as System.Windows.Style };

            // The OK handler captures the old key and the dialog's controls. It only acts when the
            // trimmed name is non-empty, differs from the old key and is not already a canvas key.
            okBtn.Click += (s, e) =>
            {
                var newTrackName = txt.Text.Trim();
                if (!string.IsNullOrEmpty(newTrackName) && newTrackName != trackName && !_trackCanvases.ContainsKey(newTrackName))
                {
                    // Called before any dictionary is changed.
                    RaiseTimelineChanged();

                    // Update _trackCanvases
                    if (_trackCanvases.TryGetValue(trackName, out var canvas))
                    {
                        // Each dictionary entry is removed and added again under the new key. This
                        // keeps the same element or flag, so nothing is rebuilt.
                        _trackCanvases.Remove(trackName);
                        _trackCanvases[newTrackName] = canvas;
                    }

                    // Update the track list the renamed track belongs to
                    if (_textTracks.Contains(trackName))
                    {
                        _textTracks.Remove(trackName);
                        _textTracks.Add(newTrackName);
                    }
                    else if (_pictureTracks.Contains(trackName))
                    {
                        _pictureTracks.Remove(trackName);
                        _pictureTracks.Add(newTrackName);
                    }
                    else if (_videoTracks.Contains(trackName))
                    {
                        _videoTracks.Remove(trackName);
                        _videoTracks.Add(newTrackName);
                    }
                    else if (_audioTracks.Contains(trackName))
                    {
                        _audioTracks.Remove(trackName);
                        _audioTracks.Add(newTrackName);
                    }

                    // Update dictionary states
                    if (_lockedTracks.TryGetValue(trackName, out var lockedState))
                    {
                        _lockedTracks.Remove(trackName);
                        _lockedTracks[newTrackName] = lockedState;
                    }
                    if (_hiddenTracks.TryGetValue(trackName, out var hiddenState))
                    {
                        _hiddenTracks.Remove(trackName);
                        _hiddenTracks[newTrackName] = hiddenState;
                    }
                    if (_mutedTracks.TryGetValue(trackName, out var mutedState))
                    {
                        _mutedTracks.Remove(trackName);
                        _mutedTracks[newTrackName] = mutedState;
                    }

                    // Row and header entries move too, so UpdateTrackVisualState and the context
                    // menu's CurrentTrackKey can still find the track.
                    if (_headerRows.TryGetValue(trackName, out var headerRow))
                    {
                        _headerRows.Remove(trackName);
                        _headerRows[newTrackName] = headerRow;
                    }

                    if (_canvasRows.TryGetValue(trackName, out var canvasRow))
                    {
                        _canvasRows.Remove(trackName);
                        _canvasRows[newTrackName] = canvasRow;
                    }

                    // The loop retags one child per pass until none carries the old key. It ends
                    // because each match is changed, and the check above ensures the new key
                    // differs from the old one.
                    if (_headerBorders.TryGetValue(trackName, out var headerBorder))
                    {
                        _headerBorders.Remove(trackName);
                        _headerBorders[newTrackName] = headerBorder;
                        // The header's buttons carry the key in their Tag.
                        while (FindVisualChild<FrameworkElement>(headerBorder, t => t.Tag as string == trackName) is { } tagged)
                            tagged.Tag = newTrackName;
                    }

                    // Clips store their track by key, so each clip on the old key is moved to the
                    // new key.
                    foreach (var clip in _clips)
                    {
                        if (clip.Track == trackName)
                            clip.Track = newTrackName;
                    }

                    // Update the header title
                    UpdateTrackHeaderDisplayName(newTrackName, newTrackName);
                    // The header title is set to the new key itself, not to a GetTrackDisplayName
                    // title. Clips are then redrawn and the dialog closes.
                    RedrawClips();
                    win.Close();
                }
            };

            btnPanel.Children.Add(okBtn);
            stack.Children.Add(label);
            stack.Children.Add(txt);
            stack.Children.Add(btnPanel);

            win.Content = stack;
            // ShowDialog blocks until the window closes. Closing it without a valid OK leaves
            // every table unchanged.
            win.ShowDialog();
        }

        /// <summary>The key the header is filed under now; the given key when it is not filed.</summary>
        private string CurrentTrackKey(FrameworkElement header, string key) =>
            _headerBorders.FirstOrDefault(p => p.Value == header).Key ?? key;

        /// <summary>
        /// Picture tracks report 'V', so they are grouped with video tracks. An empty key gives
        /// '\0'.
        /// </summary>
        private char GetTrackTypePrefix(string trackName)
        {
            if (string.IsNullOrEmpty(trackName)) return '\0';
            char prefix = trackName[0];
            if (prefix == 'P') return 'V';
            return prefix;
        }

        /// <summary>
        /// The 'V' case returns a new combined list, video keys first and then picture keys. The
        /// 'T' and 'A' cases return the live field lists, so changing their result changes the
        /// track lists themselves.
        /// </summary>
        private List<string> GetTracksOfSameType(string trackName)
        {
            char prefix = GetTrackTypePrefix(trackName);
            // A '\0' or unknown prefix gives an empty new list.
            return prefix switch
            {
                'T' => _textTracks,
                'V' => _videoTracks.Concat(_pictureTracks).ToList(),
                'A' => _audioTracks,
                _ => new List<string>()
            };
        }
    }
}
