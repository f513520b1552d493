/*
 * Handles the timeline's pointer and tab logic: it commits clip drags, selects clips with a
 * marquee, positions the playhead with snapping, and manages several timeline tabs. All of it
 * works on the same working state: `_clips`, `_markers`, `_selectedClip`, `_selectedClips` and
 * `_playheadSeconds`. `SwitchToTimeline` saves that state into the outgoing `TimelineState` and
 * then loads the incoming one, and the tab strip is rebuilt from `_timelines` after every change.
 * Most toolbar and menu handlers either set the active tool or forward to the parent
 * `VideoEditorView`, which is found by walking up from this control.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using PeltaTix.Core;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Ends a clip drag that was started elsewhere. When the pointer barely moved, the gesture
        /// is treated as a click that resets the selection; otherwise the move or trim is
        /// committed. Once past the guard, every call resets the drag mode, redraws and flushes the
        /// editor's undo state, so the whole gesture becomes one undo step.
        /// </summary>
        private void FinalizeClipDrag(Point currentMousePos, TimelineClip triggerClip = null, bool clearOthers = false)
        {
            // The flag is cleared before capture is released, so a nested call made during the
            // release finds it false and returns at once.
            if (!_isDraggingClip) return;
            _isDraggingClip = false;
            // A failed capture release is swallowed so that the auto-scroll and snap-guide cleanup
            // below still runs.
            try { Mouse.Capture(null); } catch { }
            _autoScrollSpeed = 0;
            StopAutoScrollTimer();
            HideSnapGuide();

            // An explicit trigger clip takes precedence over the current primary selection.
            var clip = triggerClip ?? _selectedClip;
            if (clip != null)
            {
                // Distance is measured in pixels from where the drag began. For example, a move of
                // 3 px right and 2 px down gives sqrt(13) ≈ 3.6, which is under the 4 px limit and
                // so counts as a click.
                var dragDist = Math.Sqrt(Math.Pow(currentMousePos.X - _dragStartMousePos.X, 2) + Math.Pow(currentMousePos.Y - _dragStartMousePos.Y, 2));
                // The click path runs only when the caller passes `clearOthers`. It replaces the
                // selection with the clip, or with every clip sharing its non-empty `GroupId`, and
                // sets the `SelectedClip` property rather than the field.
                if (dragDist < 4 && clearOthers)
                {
                    _selectedClips.Clear();
                    if (!string.IsNullOrEmpty(clip.GroupId))
                    {
                        foreach (var c in _clips.Where(c => c.GroupId == clip.GroupId).ToList())
                        {
                            _selectedClips.Add(c);
                        }
                    }
                    else
                    {
                        _selectedClips.Add(clip);
                    }
                    SelectedClip = clip;
                }
                else
                {
                    if (_clipDragMode == ClipDragMode.Move)
                    {
                        // In a multi-clip move where the dragged clip is part of the selection,
                        // only the dragged clip's position is resolved against overlaps.
                        if (_selectedClips.Count > 1 && _selectedClips.Contains(clip))
                        {
                            var oldStart = clip.StartSeconds;
                            var resolvedStart = FindNonOverlappingStart(clip.Track, oldStart, clip.DurationSeconds, clip);
                            // The shift the dragged clip needed is applied to every selected clip,
                            // which keeps their spacing. If the clip at 10 s resolves to 12 s,
                            // each selected clip moves by +2 s.
                            var deltaStart = resolvedStart - oldStart;

                            if (deltaStart != 0)
                            {
                                var minStart = _selectedClips.Min(c => c.StartSeconds);
                                // The shared shift is limited so the earliest selected clip stops
                                // at 0. With an earliest start of 1 s and a shift of -3 s, the
                                // shift becomes -1 s.
                                if (minStart + deltaStart < 0)
                                {
                                    deltaStart = -minStart;
                                }

                                foreach (var multiClip in _selectedClips)
                                {
                                    multiClip.StartSeconds += deltaStart;
                                }
                            }
                        }
                        else
                        {
                            // For a single clip, the start is replaced by whatever
                            // `FindNonOverlappingStart` returns for the clip's track and duration.
                            // The clip itself is passed as the last argument.
                            clip.StartSeconds = FindNonOverlappingStart(
                                clip.Track,
                                clip.StartSeconds,
                                clip.DurationSeconds,
                                clip);

                            // Other clips in the same group copy the resolved start, so the whole
                            // group stays aligned.
                            if (!string.IsNullOrEmpty(clip.GroupId))
                            {
                                foreach (var other in _clips)
                                {
                                    if (other != clip && other.GroupId == clip.GroupId)
                                    {
                                        other.StartSeconds = clip.StartSeconds;
                                    }
                                }
                            }
                        }
                    }
                    else if (_clipDragMode == ClipDragMode.TrimLeft || _clipDragMode == ClipDragMode.TrimRight)
                    {
                        // After a trim, each transition is capped at half the new duration. For a
                        // 3 s clip, a 2 s fade-in becomes 1.5 s.
                        clip.TransitionInDuration = Math.Min(clip.TransitionInDuration, clip.DurationSeconds / 2.0);
                        clip.TransitionOutDuration = Math.Min(clip.TransitionOutDuration, clip.DurationSeconds / 2.0);
                        // An effect that now runs past the clip's end is shortened to end there,
                        // with a floor of 0.5 s. For example, with a duration of 4 s, an offset of
                        // 3 s and an effect of 2 s, the effect becomes 1 s.
                        if (clip.EffectDuration > 0 && (clip.EffectStartOffset + clip.EffectDuration > clip.DurationSeconds))
                        {
                            clip.EffectDuration = Math.Max(0.5, clip.DurationSeconds - clip.EffectStartOffset);
                        }

                        // Grouped clips take the trimmed clip's start, duration and source start,
                        // then cap their own transitions against that duration.
                        if (!string.IsNullOrEmpty(clip.GroupId))
                        {
                            foreach (var other in _clips)
                            {
                                if (other != clip && other.GroupId == clip.GroupId)
                                {
                                    other.StartSeconds = clip.StartSeconds;
                                    other.DurationSeconds = clip.DurationSeconds;
                                    other.SourceStartSeconds = clip.SourceStartSeconds;
                                    other.TransitionInDuration = Math.Min(other.TransitionInDuration, other.DurationSeconds / 2.0);
                                    other.TransitionOutDuration = Math.Min(other.TransitionOutDuration, other.DurationSeconds / 2.0);
                                }
                            }
                        }
                    }
                }
            }

            _clipDragMode = ClipDragMode.None;
            RedrawClips();
            FindParent<VideoEditorView>(this)?.FlushUndoState();
        }

        /// <summary>
        /// Takes a marquee rectangle in `TracksCanvasGrid` coordinates and selects the clips it
        /// touches. Only clips that have a visual border and whose track has a registered canvas
        /// are tested.
        /// </summary>
        private void UpdateSelectionFromMarquee(double x, double y, double w, double h)
        {
            Rect marqueeRect = new Rect(x, y, w, h);
            List<TimelineClip> found = new List<TimelineClip>();

            double ppS = _pixelsPerSecond * _zoomLevel;

            foreach (var clip in _clips)
            {
                if (clip.VisualBorder != null && _trackCanvases.TryGetValue(clip.Track, out var canvas))
                {
                    try
                    {
                        // The clip's border is mapped into grid space so that scrolling and row
                        // layout are already accounted for. If the two visuals share no common
                        // ancestor, `TransformToVisual` throws and the catch estimates the
                        // rectangle instead.
                        var transform = clip.VisualBorder.TransformToVisual(TracksCanvasGrid);
                        var relPos = transform.Transform(new Point(0, 0));
                        Rect clipRect = new Rect(relPos.X, relPos.Y, clip.VisualBorder.ActualWidth, clip.VisualBorder.ActualHeight);
                        if (marqueeRect.IntersectsWith(clipRect))
                        {
                            found.Add(clip);
                        }
                    }
                    catch
                    {
                        // The fallback rebuilds the rectangle from time and fixed row offsets. At
                        // 50 px/s and 2× zoom, a clip starting at 2 s gets a left edge of 200 px.
                        // Track names not listed below use a top of 0 and a height of 40.
                        double left = clip.StartSeconds * ppS;
                        double width = clip.DurationSeconds * ppS;
                        double top = 0;
                        double height = 40;
                        if (clip.Track == "T1") { top = 20; height = 36; }
                        else if (clip.Track == "P1") { top = 56; height = 36; }
                        else if (clip.Track == "V2") { top = 92; height = 40; }
                        else if (clip.Track == "V1") { top = 132; height = 40; }
                        else if (clip.Track == "A1") { top = 174; height = 40; }
                        else if (clip.Track == "A2") { top = 214; height = 40; }

                        Rect clipRect = new Rect(left, top, width, height);
                        if (marqueeRect.IntersectsWith(clipRect))
                        {
                            found.Add(clip);
                        }
                    }
                }
            }

            // Holding Ctrl adds the hit clips to the existing selection without removing any.
            // Without Ctrl, the selection is replaced by exactly the clips that were hit.
            bool additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (additive)
            {
                foreach (var f in found)
                {
                    if (!_selectedClips.Contains(f))
                    {
                        _selectedClips.Add(f);
                    }
                }
            }
            else
            {
                _selectedClips.Clear();
                _selectedClips.AddRange(found);
            }

            // The last clip in the selection list becomes the primary clip. The field is set
            // directly, so the mute icon and `SelectedClipChanged` are updated here, and only when
            // the primary clip actually changes.
            var newSelected = _selectedClips.LastOrDefault();
            if (_selectedClip != newSelected)
            {
                _selectedClip = newSelected;
                UpdateTimelineMuteIcon();
                SelectedClipChanged?.Invoke(this, _selectedClip);
            }
            RedrawClips();
        }

        /// <summary>
        /// Returns the latest clip end, with a floor of 300 s so that an empty or short timeline
        /// still has five minutes of range. Clips ending at 120 s give 300; a clip ending at 450 s
        /// gives 450.
        /// </summary>
        private double GetMaxTimelineDuration()
        {
            double maxDur = 0;
            for (int i = 0; i < _clips.Count; i++)
            {
                var endSec = _clips[i].StartSeconds + _clips[i].DurationSeconds;
                if (endSec > maxDur)
                    maxDur = endSec;
            }
            if (maxDur < 300) maxDur = 300;
            return maxDur;
        }

        /// <summary>
        /// Converts a pixel x position to seconds and clamps it to [0, max duration]. At 100 px/s
        /// and 1.5× zoom, x = 600 gives 4 s.
        /// </summary>
        private void SetPlayheadAt(double xPixels)
        {
            double pps = _pixelsPerSecond * _zoomLevel;
            var maxDur = GetMaxTimelineDuration();
            double sec = Math.Max(0, Math.Min(xPixels / pps, maxDur));

            if (IsSnappingEnabled)
            {
                // The snap threshold is 10 px expressed in seconds; at 150 px/s that is about
                // 0.067 s.
                double snapThreshold = 10 / pps;
                double snappedSec = sec;
                double minDelta = snapThreshold;
                double? snapX = null;

                // Snap candidates are tested in this order: zero, markers, then the starts and
                // ends of enabled clips. Because `minDelta` shrinks and the comparison is strict,
                // the closest candidate wins, and on an exact tie the earlier candidate is kept.
                if (Math.Abs(sec - 0) < minDelta)
                {
                    minDelta = Math.Abs(sec - 0);
                    snappedSec = 0;
                    snapX = 0;
                }

                foreach (var marker in _markers)
                {
                    double d = Math.Abs(sec - marker);
                    if (d < minDelta)
                    {
                        minDelta = d;
                        snappedSec = marker;
                        snapX = marker;
                    }
                }

                foreach (var clip in _clips)
                {
                    if (!clip.IsEnabled) continue;
                    double d1 = Math.Abs(sec - clip.StartSeconds);
                    if (d1 < minDelta)
                    {
                        minDelta = d1;
                        snappedSec = clip.StartSeconds;
                        snapX = clip.StartSeconds;
                    }
                    double end = clip.StartSeconds + clip.DurationSeconds;
                    double d2 = Math.Abs(sec - end);
                    if (d2 < minDelta)
                    {
                        minDelta = d2;
                        snappedSec = end;
                        snapX = end;
                    }
                }
                sec = snappedSec;
                
                // The snap guide is shown only while the playhead is being dragged. A plain click
                // still snaps but shows no guide.
                if (snapX.HasValue && _isDraggingPlayhead)
                {
                    ShowSnapGuide(snapX.Value);
                }
                else
                {
                    HideSnapGuide();
                }
            }
            else
            {
                HideSnapGuide();
            }

            // The position is committed before the visual update and the `PlayheadMoved` event, so
            // listeners read the final value.
            _playheadSeconds = sec;
            UpdatePlayheadPosition();
            PlayheadMoved?.Invoke(this, _playheadSeconds);
        }

        /// <summary>
        /// Sets the playhead from code. It applies the same clamping as `SetPlayheadAt` but no
        /// snapping, and it leaves the snap guide as it is.
        /// </summary>
        public void SetPlayheadSeconds(double seconds)
        {
            var maxDur = GetMaxTimelineDuration();
            _playheadSeconds = Math.Max(0, Math.Min(seconds, maxDur));
            UpdatePlayheadPosition();
            PlayheadMoved?.Invoke(this, _playheadSeconds);
        }

        /// <summary>
        /// Each tool button carries its tool name in `Tag`. The name is set locally through
        /// `ActiveTool` and then mirrored to the parent editor.
        /// </summary>
        private void TimelineTool_Click(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton btn && btn.Tag is string toolTag)
            {
                ActiveTool = toolTag;
                if (FindParent<VideoEditorView>(this) is { } editorView)
                {
                    editorView.SetActiveToolFromTimeline(toolTag);
                }
            }
        }

        private void UpdateToolUI()
        {
            // Named elements may still be null early in the control's life, so the method does
            // nothing until both exist.
            if (BtnSelectDropdown == null || MainScrollViewer == null) return;
            BtnSelectDropdown.IsChecked = false;
            // Only the "Hand" tool changes the cursor; every other tool uses the arrow.
            MainScrollViewer.Cursor = (_activeTool == "Hand" ? Cursors.Hand : Cursors.Arrow);
            RedrawClips();
        }

        /// <summary>
        /// Replaces all timelines with one empty "Timeline 01" and makes it active. It does not
        /// touch the working clip, marker or playhead fields, so callers must reset those
        /// themselves.
        /// </summary>
        private void InitializeDefaultTimeline()
        {
            _timelines.Clear();
            var t1 = new TimelineState
            {
                Name = "Timeline 01",
                Clips = new List<TimelineClip>(),
                Markers = new List<double>(),
                SelectedClip = null,
                PlayheadSeconds = 0
            };
            _timelines.Add(t1);
            _activeTimeline = t1;
            UpdateTimelineTabsUI();
        }

        /// <summary>
        /// Swaps the working state for another timeline's saved state. Passing null or the already
        /// active timeline does nothing.
        /// </summary>
        private void SwitchToTimeline(TimelineState target)
        {
            if (target == null || target == _activeTimeline) return;

            if (_activeTimeline != null)
            {
                // The outgoing state is saved as new lists, so later edits to `_clips` and
                // `_markers` do not change it. The `TimelineClip` objects themselves are shared by
                // reference.
                _activeTimeline.Clips = new List<TimelineClip>(_clips);
                _activeTimeline.Markers = new List<double>(_markers);
                _activeTimeline.SelectedClip = _selectedClip;
                _activeTimeline.PlayheadSeconds = _playheadSeconds;
            }

            _activeTimeline = target;

            _clips.Clear();
            _clips.AddRange(_activeTimeline.Clips);

            _markers.Clear();
            _markers.AddRange(_activeTimeline.Markers);

            // Only the saved primary clip is restored, so a multi-clip selection comes back as
            // that single clip.
            _selectedClip = _activeTimeline.SelectedClip;
            _selectedClips.Clear();
            if (_selectedClip != null)
            {
                _selectedClips.Add(_selectedClip);
            }

            // The saved playhead is clamped again against the incoming timeline's length, using
            // the clips that were just loaded.
            _playheadSeconds = Math.Max(0, Math.Min(_activeTimeline.PlayheadSeconds, GetMaxTimelineDuration()));

            // The thumbnail, waveform and image caches are emptied before the loaded clips are
            // redrawn.
            _videoThumbImageCache.Clear();
            _waveformImageCache.Clear();
            _imageClipCache.Clear();

            RedrawClips();
            DrawMarkers();
            UpdatePlayheadPosition();
            UpdateTimelineTabsUI();

            // Listeners are notified only after the new timeline's state and visuals are fully in
            // place.
            RaiseTimelineChanged();
            SelectedClipChanged?.Invoke(this, _selectedClip);
        }

        /// <summary>
        /// Removes a timeline and asks for confirmation when it has clips. For the active timeline,
        /// the live `_clips` list is counted, because its saved `Clips` list may be stale.
        /// </summary>
        private void DeleteTimeline(TimelineState target)
        {
            if (target == null) return;

            if ((target == _activeTimeline ? _clips.Count : target.Clips.Count) > 0)
            {
                var result = PXMessageBox.Show($"Are you sure you want to delete '{target.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return;
            }

            // The index is read before removal so that a neighbour can be picked. Deleting index 2
            // of 3 picks index 1; deleting index 0 picks the timeline that shifts into index 0.
            int index = _timelines.IndexOf(target);
            _timelines.Remove(target);

            if (target == _activeTimeline)
            {
                if (_timelines.Count > 0)
                {
                    var switchToTarget = _timelines[Math.Min(index, _timelines.Count - 1)];
                    _activeTimeline = null; // bypass saving deleted state
                    SwitchToTimeline(switchToTarget);
                }
                else
                {
                    // When the last timeline is deleted, a fresh default is created and the
                    // working state is cleared here, because `InitializeDefaultTimeline` leaves it
                    // as it was.
                    InitializeDefaultTimeline();
                    _clips.Clear();
                    _markers.Clear();
                    _selectedClip = null;
                    _selectedClips.Clear();
                    _playheadSeconds = 0;
                    RedrawClips();
                    DrawMarkers();
                    UpdatePlayheadPosition();
                    RaiseTimelineChanged();
                }
            }
            else
            {
                // Deleting an inactive timeline leaves the working state untouched and only
                // rebuilds the tabs.
                UpdateTimelineTabsUI();
            }
        }

        /// <summary>
        /// Rebuilds every tab from `_timelines` on each call, with each tab's `Tag` holding its
        /// `TimelineState`. The active tab shows a highlight, an icon, a semi-bold name and a
        /// permanent close button; inactive tabs reveal their close button only on hover. Brushes
        /// are set by resource reference, so they follow the current resource values.
        /// </summary>
        private void UpdateTimelineTabsUI()
        {
            if (TimelineTabsPanel == null) return;
            TimelineTabsPanel.Children.Clear();

            foreach (var t in _timelines)
            {
                bool isActive = (t == _activeTimeline);

                var tabBorder = new Border
                {
                    Padding = new Thickness(8, 0, 8, 0),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 63)),
                    BorderThickness = new Thickness(0, 0, 1, 0),
                    Tag = t,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 0, 0)
                };

                tabBorder.MouseDown += (s, e) =>
                {
                    if (e.ChangedButton == MouseButton.Left)
                    {
                        // The timeline is read from the tab's `Tag` and not from a captured
                        // variable. A left click on the active tab is ignored by
                        // `SwitchToTimeline`.
                        var clickedTimeline = (s as Border)?.Tag as TimelineState;
                        if (clickedTimeline != null)
                        {
                            SwitchToTimeline(clickedTimeline);
                        }
                    }
                };

                var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

                if (isActive)
                {
                    tabBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceHighlightBrush");

                    var iconText = new TextBlock
                    {
                        Text = "\uE718",
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 4, 0)
                    };
                    iconText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryAccentBrush");
                    panel.Children.Add(iconText);

                    var text = new TextBlock
                    {
                        Text = t.Name,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    panel.Children.Add(text);

                    var closeBtn = new Border
                    {
                        Width = 14,
                        Height = 14,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(6, 0, 0, 0),
                        Background = Brushes.Transparent,
                        Cursor = Cursors.Hand,
                        ToolTip = "Delete Timeline"
                    };
                    var closeText = new TextBlock
                    {
                        Text = "\uE711",
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 8,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    closeText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                    closeBtn.Child = closeText;

                    // Hovering the close button swaps its background and glyph brushes, and
                    // leaving restores them.
                    closeBtn.MouseEnter += (s, ev) => 
                    {
                        closeBtn.SetResourceReference(Border.BackgroundProperty, "SurfaceHighlightBrush");
                        closeText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    };
                    closeBtn.MouseLeave += (s, ev) => 
                    {
                        closeBtn.Background = Brushes.Transparent;
                        closeText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                    };
                    closeBtn.MouseDown += (s, ev) =>
                    {
                        // Marking the event handled stops it bubbling to the tab's own
                        // `MouseDown`, which would otherwise try to switch to the timeline being
                        // deleted.
                        ev.Handled = true;
                        DeleteTimeline(t);
                    };
                    panel.Children.Add(closeBtn);
                }
                else
                {
                    tabBorder.Background = Brushes.Transparent;

                    var text = new TextBlock
                    {
                        Text = t.Name,
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    text.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                    panel.Children.Add(text);

                    var closeBtn = new Border
                    {
                        Width = 14,
                        Height = 14,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(6, 0, 0, 0),
                        Background = Brushes.Transparent,
                        Cursor = Cursors.Hand,
                        ToolTip = "Delete Timeline",
                        Visibility = Visibility.Collapsed
                    };
                    var closeText = new TextBlock
                    {
                        Text = "\uE711",
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 8,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    closeText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                    closeBtn.Child = closeText;

                    closeBtn.MouseEnter += (s, ev) => 
                    {
                        closeBtn.SetResourceReference(Border.BackgroundProperty, "SurfaceHighlightBrush");
                        closeText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                    };
                    closeBtn.MouseLeave += (s, ev) => 
                    {
                        closeBtn.Background = Brushes.Transparent;
                        closeText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                    };
                    closeBtn.MouseDown += (s, ev) =>
                    {
                        ev.Handled = true;
                        DeleteTimeline(t);
                    };
                    panel.Children.Add(closeBtn);

                    // The inactive tab's close button appears only while the pointer is over that
                    // tab.
                    tabBorder.MouseEnter += (s, ev) => { closeBtn.Visibility = Visibility.Visible; };
                    tabBorder.MouseLeave += (s, ev) => { closeBtn.Visibility = Visibility.Collapsed; };
                }

                tabBorder.Child = panel;
                TimelineTabsPanel.Children.Add(tabBorder);
            }
        }

        /// <summary>
        /// Picks the first "Timeline NN" name not already in use, where the D2 format pads to two
        /// digits. With "Timeline 01" and "Timeline 02" taken, the new name is "Timeline 03". The
        /// new timeline is then added and switched to, which saves the current one first.
        /// </summary>
        private void BtnNewTimeline_Click(object sender, RoutedEventArgs e)
        {
            string name;
            int counter = 1;
            do
            {
                name = $"Timeline {counter:D2}";
                counter++;
            } while (_timelines.Any(t => t.Name == name));

            var newTimeline = new TimelineState
            {
                Name = name,
                Clips = new List<TimelineClip>(),
                Markers = new List<double>(),
                SelectedClip = null,
                PlayheadSeconds = 0
            };

            _timelines.Add(newTimeline);
            SwitchToTimeline(newTimeline);

            FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage($"New timeline '{name}' created.");
        }

        private void BtnNewTimelineDropdown_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The context menu is opened by code. Removing the `Closed` handler before adding it
            // keeps exactly one subscription across repeated clicks, and that handler unchecks the
            // toggle when the menu closes.
            if (BtnNewTimelineDropdown.ContextMenu != null)
            {
                BtnNewTimelineDropdown.ContextMenu.PlacementTarget = BtnNewTimelineDropdown;
                BtnNewTimelineDropdown.ContextMenu.Closed -= NewTimelineContextMenu_Closed;
                BtnNewTimelineDropdown.ContextMenu.Closed += NewTimelineContextMenu_Closed;
                BtnNewTimelineDropdown.ContextMenu.IsOpen = true;
            }
        }

        private void NewTimelineContextMenu_Closed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (BtnNewTimelineDropdown != null)
            {
                BtnNewTimelineDropdown.IsChecked = false;
            }
        }

        /// <summary>
        /// Each add-track handler passes its fixed type string to `AddTrack`.
        /// </summary>
        private void AddVideoTrack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddTrack("Video");
        }

        private void AddAudioTrack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddTrack("Audio");
        }

        private void AddTextTrack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddTrack("Text");
        }

        private void AddPictureTrack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AddTrack("Picture");
        }

        private void BtnSelectDropdown_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Same pattern as the new-timeline dropdown: one `Closed` handler that unchecks the
            // toggle button.
            if (BtnSelectDropdown.ContextMenu != null)
            {
                BtnSelectDropdown.ContextMenu.PlacementTarget = BtnSelectDropdown;
                BtnSelectDropdown.ContextMenu.Closed -= SelectDropdownContextMenu_Closed;
                BtnSelectDropdown.ContextMenu.Closed += SelectDropdownContextMenu_Closed;
                BtnSelectDropdown.ContextMenu.IsOpen = true;
            }
        }

        private void SelectDropdownContextMenu_Closed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (BtnSelectDropdown != null)
            {
                BtnSelectDropdown.IsChecked = false;
            }
        }

        private void SelectToolMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // "SelectLeftward" and "SelectRightward" run a one-off selection action; every other
            // tag becomes the active tool and updates the dropdown icon.
            if (sender is MenuItem menuItem && menuItem.Tag is string toolTag)
            {
                if (toolTag == "SelectLeftward") { SelectLeftward(); }
                else if (toolTag == "SelectRightward") { SelectRightward(); }
                else { ActiveTool = toolTag; UpdateSelectDropdownIcon(toolTag); }
            }
        }

        /// <summary>
        /// Only the "Select" and "Razor" tools have an icon here; other tool names leave the
        /// current icon in place.
        /// </summary>
        private void UpdateSelectDropdownIcon(string tool)
        {
            if (BtnSelectDropdownIcon == null) return;
            if (tool == "Select")
            {
                BtnSelectDropdownIcon.Data = TryFindResource("IconCursor") as Geometry;
            }
            else if (tool == "Razor")
            {
                BtnSelectDropdownIcon.Data = TryFindResource("IconRazor") as Geometry;
            }
        }

        /// <summary>
        /// Play and pause are delegated to the preview area's own handler, so both buttons toggle
        /// the same playback.
        /// </summary>
        private void BtnTimelinePlayPause_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FindParent<VideoEditorView>(this)?.PreviewArea?.PlayPause_Click(sender, e);
        }

        /// <summary>
        /// Stores the playback flag and switches between two glyphs in the icon font.
        /// </summary>
        public void UpdatePlaybackButtonState(bool isPlaying)
        {
            _isPlayingTimeline = isPlaying;
            if (TimelinePlayPauseIcon != null)
            {
                TimelinePlayPauseIcon.Text = isPlaying ? "\uE769" : "\uE768";
            }
        }

        /// <summary>
        /// Selects every clip that starts at or before the playhead, replacing the current
        /// selection, and makes the latest-starting one primary. With the playhead at 10 s and
        /// clips at 2, 8 and 12 s, the clips at 2 and 8 s are selected and the one at 8 s is
        /// primary. A clip starting exactly at the playhead matches both directions.
        /// </summary>
        public void SelectLeftward()
        {
            RaiseTimelineChanged();
            var playhead = _playheadSeconds;
            var clipsFound = _clips.Where(c => c.StartSeconds <= playhead).ToList();
            if (clipsFound.Count > 0)
            {
                _selectedClips.Clear();
                foreach (var c in clipsFound)
                {
                    _selectedClips.Add(c);
                }
                SelectedClip = clipsFound.OrderByDescending(c => c.StartSeconds).First();
                RedrawClips();
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage($"Selected {clipsFound.Count} clip(s) to the left of playhead.");
            }
            else
            {
                // When no clip matches, the selection is left unchanged and only a status message
                // is shown.
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("No clips found to the left of playhead.");
            }
        }

        /// <summary>
        /// The mirror of `SelectLeftward`: it selects clips starting at or after the playhead and
        /// makes the earliest-starting one primary.
        /// </summary>
        public void SelectRightward()
        {
            RaiseTimelineChanged();
            var playhead = _playheadSeconds;
            var clipsFound = _clips.Where(c => c.StartSeconds >= playhead).ToList();
            if (clipsFound.Count > 0)
            {
                _selectedClips.Clear();
                foreach (var c in clipsFound)
                {
                    _selectedClips.Add(c);
                }
                SelectedClip = clipsFound.OrderBy(c => c.StartSeconds).First();
                RedrawClips();
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage($"Selected {clipsFound.Count} clip(s) to the right of playhead.");
            }
            else
            {
                FindParent<VideoEditorView>(this)?.PropertiesPanel?.SetStatusMessage("No clips found to the right of playhead.");
            }
        }

        /// <summary>
        /// Undo and redo are handled by the parent editor; if no editor is found, the buttons do
        /// nothing.
        /// </summary>
        private void BtnToolbarUndo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FindParent<VideoEditorView>(this)?.ExecuteUndo();
        }

        private void BtnToolbarRedo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FindParent<VideoEditorView>(this)?.ExecuteRedo();
        }
    }
}
