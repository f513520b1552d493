/*
 * Handles pointer-driven timeline editing. It moves clips, either one clip with its linked group
 * or a multi-selection, across time and across tracks of the same type. It trims either edge
 * within source and neighbour limits, auto-scrolls while a drag nears the viewport edge, and drags
 * the playhead on the ruler. UpdateClipDragPosition turns the pointer position into a seconds
 * delta measured from the _dragStart* snapshots, which must be recorded before a drag begins. It
 * writes the result into the clip models and then moves or resizes their VisualBorder elements.
 * During a drag the auto-scroll timer calls UpdateClipDragPosition or SetPlayheadAt again on each
 * tick, so the dragged item follows the content while the view scrolls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl
    {
        /// <summary>
        /// Every value here is recomputed from the drag-start snapshots rather than added to the
        /// previous call's result. Calling it twice with the same pointer position and scroll
        /// offset therefore gives the same clip positions, which is what lets the auto-scroll timer
        /// call it repeatedly.
        /// </summary>
        private void UpdateClipDragPosition(System.Windows.Point currentMousePos)
        {
            if (_selectedClip == null) return;

            var clip = _selectedClip;
            double totalPixelsPerSecond = _pixelsPerSecond * _zoomLevel;
            
            // The pointer is measured in scroll-viewer coordinates, so scrolling moves content
            // under a still pointer and must be added back. Example: 100 px/s at zoom 2 gives 200
            // px/s; a 50 px mouse move plus 150 px of scroll is 200 px, which is +1 s.
            double scrollDelta = (MainScrollViewer.HorizontalOffset - _dragStartScrollOffset);
            double mouseDeltaX = (currentMousePos.X - _dragStartMousePos.X) + scrollDelta;
            double deltaSeconds = mouseDeltaX / totalPixelsPerSecond;

            if (_clipDragMode == ClipDragMode.Move)
            {
                string? targetTrack = GetTrackNameAtMouseY(currentMousePos);

                // The multi-clip path runs only when the grabbed clip belongs to a selection of
                // two or more. Otherwise the single-clip path runs, even if other clips are
                // selected.
                if (_selectedClips.Count > 1 && _selectedClips.Contains(clip))
                {
                    // Multi-clip move: apply same delta to all selected clips
                    double minOrigStart = double.MaxValue;
                    // Finds the earliest original start among selected clips that have a snapshot.
                    // If none has one, it stays at MaxValue and the zero clamp below never fires.
                    foreach (var sc in _selectedClips)
                    {
                        if (_dragStartClipsSeconds.TryGetValue(sc, out double orig))
                            if (orig < minOrigStart) minOrigStart = orig;
                    }
                    
                    // Clamping the shared delta keeps the spacing between clips intact. Example:
                    // earliest clip at 2 s and a drag of -3 s gives an applied delta of -2 s for
                    // every selected clip.
                    double appliedDelta = deltaSeconds;

                    // Prevent lowest clip from going before 0
                    if (minOrigStart + appliedDelta < 0)
                        appliedDelta = -minOrigStart;

                    // Snap the primary clip and shift the others by the same amount
                    if (IsSnappingEnabled)
                    {
                        // Falls back to the current start when the primary clip has no snapshot.
                        double primaryOrigStart = _dragStartClipsSeconds.TryGetValue(clip, out double pos) ? pos : clip.StartSeconds;
                        double rawPrimaryPos = primaryOrigStart + appliedDelta;
                        double snappedPrimaryPos = SnapClipStart(rawPrimaryPos, clip.DurationSeconds, clip, out double? snapPos);
                        if (snapPos.HasValue)
                        {
                            ShowSnapGuide(snapPos.Value);
                            // The delta is rederived from the snapped primary position so the
                            // other clips shift by exactly the snapped amount. The zero check
                            // repeats because a snap can pull the group further left.
                            appliedDelta = snappedPrimaryPos - primaryOrigStart;
                            
                            // Secondary boundary check after snap
                            if (minOrigStart + appliedDelta < 0)
                                appliedDelta = -minOrigStart;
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

                    // Clips with no start snapshot are left where they are.
                    foreach (var sc in _selectedClips)
                    {
                        if (_dragStartClipsSeconds.TryGetValue(sc, out double orig))
                            sc.StartSeconds = orig + appliedDelta;
                    }

                    // Multi-track move
                    if (targetTrack != null && targetTrack != clip.Track)
                    {
                        // Track moves stay within tracks of the same type prefix, and a locked
                        // target cancels the whole track move for this call.
                        char targetPrefix = GetTrackTypePrefix(targetTrack);
                        char clipPrefix = GetTrackTypePrefix(clip.Track);
                        if (targetPrefix == clipPrefix && !IsTrackLocked(targetTrack))
                        {
                            var siblingTracks = GetTracksOfSameType(clip.Track);
                            var siblingIndices = new List<(string Name, int GridRow)>();
                            foreach (var st in siblingTracks)
                            {
                                if (_trackCanvases.TryGetValue(st, out var canvas))
                                    siblingIndices.Add((st, System.Windows.Controls.Grid.GetRow(canvas)));
                            }
                            // Sorting by grid row gives the on-screen order of same-type tracks.
                            // The shift is measured from the primary's drag-start track, not its
                            // current one, so it stays correct after earlier calls have already
                            // reassigned tracks. Example: primary started at index 1 and the
                            // pointer is over index 3, so the shift is 2.
                            siblingIndices.Sort((a, b) => a.GridRow.CompareTo(b.GridRow));

                            string primaryStartTrack = _dragStartClipTracks.TryGetValue(clip, out var pst) ? pst : clip.Track;
                            int draggedIdx = siblingIndices.FindIndex(x => x.Name == primaryStartTrack);
                            int targetIdx = siblingIndices.FindIndex(x => x.Name == targetTrack);
                            int shift = targetIdx - draggedIdx;

                            foreach (var sc in _selectedClips)
                            {
                                // Each clip moves from its own original track by the same shift.
                                // Clips without a track snapshot, or whose type prefix differs
                                // from the primary's, keep their track.
                                if (!_dragStartClipTracks.TryGetValue(sc, out var origTrack)) continue;
                                if (GetTrackTypePrefix(origTrack) != clipPrefix) continue;

                                var scSiblings = GetTracksOfSameType(origTrack);
                                var scSiblingIndices = new List<(string Name, int GridRow)>();
                                foreach (var ss in scSiblings)
                                {
                                    if (_trackCanvases.TryGetValue(ss, out var cv))
                                        scSiblingIndices.Add((ss, System.Windows.Controls.Grid.GetRow(cv)));
                                }
                                scSiblingIndices.Sort((a, b) => a.GridRow.CompareTo(b.GridRow));

                                int scIdx = scSiblingIndices.FindIndex(x => x.Name == origTrack);
                                int scNewIdx = scIdx + shift;
                                // If the shifted index falls outside the sibling list, or the
                                // destination is locked, the clip keeps whatever track it
                                // currently has rather than returning to its original one.
                                if (scNewIdx >= 0 && scNewIdx < scSiblingIndices.Count)
                                {
                                    string newTrackName = scSiblingIndices[scNewIdx].Name;
                                    if (!IsTrackLocked(newTrackName))
                                        sc.Track = newTrackName;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Single clip move (with group propagation)
                    double origStart = _dragStartClipSeconds;
                    // The clip cannot start before 0 s, even before snapping.
                    double newStart = origStart + deltaSeconds;
                    if (newStart < 0) newStart = 0;

                    if (IsSnappingEnabled)
                    {
                        newStart = SnapClipStart(newStart, clip.DurationSeconds, clip, out double? snapPos);
                        if (snapPos.HasValue)
                        {
                            ShowSnapGuide(snapPos.Value);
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

                    // Clamps again because the snapped start is not checked against zero.
                    clip.StartSeconds = System.Math.Max(0, newStart);

                    // Propagate delta to group members (video+audio linked)
                    if (!string.IsNullOrEmpty(clip.GroupId))
                    {
                        foreach (var c in _clips)
                        {
                            if (c != clip && c.GroupId == clip.GroupId)
                            {
                                if (_dragStartClipsSeconds.TryGetValue(c, out double memberOrigStart))
                                {
                                    // Each group member moves by the primary's actual displacement
                                    // after clamping and snapping, applied to the member's own
                                    // snapshot. Example: primary moves from 10 s to 12.5 s, so a
                                    // member that started at 9.8 s goes to 12.3 s. A member
                                    // without a snapshot is simply aligned to the primary's start.
                                    c.StartSeconds = System.Math.Max(0, memberOrigStart + (clip.StartSeconds - origStart));
                                }
                                else
                                {
                                    c.StartSeconds = clip.StartSeconds; // fallback
                                }
                            }
                        }
                    }

                    // Single clip track move
                    if (targetTrack != null && targetTrack != clip.Track)
                    {
                        char targetPrefix = GetTrackTypePrefix(targetTrack);
                        char clipPrefix = GetTrackTypePrefix(clip.Track);
                        if (targetPrefix == clipPrefix && !IsTrackLocked(targetTrack))
                        {
                            // Group move across tracks: shift all group members
                            if (!string.IsNullOrEmpty(clip.GroupId))
                            {
                                // Here the shift is measured from the primary's current track, not
                                // a snapshot. This stays consistent across calls because every
                                // member is moved by the same shift each time. The primary's
                                // sorted sibling list is reused for all members, and members of
                                // another type prefix are skipped.
                                var siblingTracks = GetTracksOfSameType(clip.Track);
                                var siblingIndices = new List<(string Name, int GridRow)>();
                                foreach (var st in siblingTracks)
                                {
                                    if (_trackCanvases.TryGetValue(st, out var canvas))
                                        siblingIndices.Add((st, System.Windows.Controls.Grid.GetRow(canvas)));
                                }
                                siblingIndices.Sort((a, b) => a.GridRow.CompareTo(b.GridRow));
                                int draggedIdx = siblingIndices.FindIndex(x => x.Name == clip.Track);
                                int targetIdx = siblingIndices.FindIndex(x => x.Name == targetTrack);
                                int shift = targetIdx - draggedIdx;

                                foreach (var c in _clips)
                                {
                                    if (c.GroupId != clip.GroupId) continue;
                                    if (GetTrackTypePrefix(c.Track) != clipPrefix) continue;
                                    int cIdx = siblingIndices.FindIndex(x => x.Name == c.Track);
                                    int cNewIdx = cIdx + shift;
                                    if (cNewIdx >= 0 && cNewIdx < siblingIndices.Count)
                                    {
                                        string newTrackName = siblingIndices[cNewIdx].Name;
                                        if (!IsTrackLocked(newTrackName))
                                            c.Track = newTrackName;
                                    }
                                }
                            }
                            else
                            {
                                // An ungrouped clip goes straight to the track under the pointer.
                                clip.Track = targetTrack;
                            }
                        }
                    }
                }

                // ----- SHARED VISUAL SYNC BLOCK (invoked for BOTH single & multi-clip moves) -----
                List<TimelineClip> clipsToVisualSync;
                // Builds the set of clips whose visuals must follow: the selection, or the grabbed
                // clip alone, plus any members of its group. The Contains check keeps a clip from
                // being listed twice.
                if (_selectedClips.Count > 0)
                    clipsToVisualSync = new List<TimelineClip>(_selectedClips);
                else
                    clipsToVisualSync = new List<TimelineClip> { clip };

                if (!string.IsNullOrEmpty(clip.GroupId))
                {
                    foreach (var c in _clips)
                    {
                        if (c != clip && c.GroupId == clip.GroupId && !clipsToVisualSync.Contains(c))
                        {
                            clipsToVisualSync.Add(c);
                        }
                    }
                }

                foreach (var m in clipsToVisualSync)
                {
                    if (m.VisualBorder != null)
                    {
                        // The left edge gets a 1 px inset, matching the 2 px width reduction used
                        // when sizing borders, so neighbouring clips show a gap.
                        System.Windows.Controls.Canvas.SetLeft(m.VisualBorder, m.StartSeconds * totalPixelsPerSecond + 1);
                        // A border is reparented only when its track canvas has changed. It must
                        // be removed from the old canvas first because a WPF element can have only
                        // one parent panel.
                        if (_trackCanvases.TryGetValue(m.Track, out var newParent) && m.VisualBorder.Parent != newParent)
                        {
                            if (m.VisualBorder.Parent is System.Windows.Controls.Canvas oldParent)
                                oldParent.Children.Remove(m.VisualBorder);
                            
                            newParent.Children.Add(m.VisualBorder);
                            System.Windows.Controls.Canvas.SetTop(m.VisualBorder, 2);

                            // Ensure iteratively re-parented clips keep local interaction capture
                            if (m == clip && System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed && !m.VisualBorder.IsMouseCaptured)
                            {
                                // Detaching the border from its old canvas can end its mouse
                                // capture. The grabbed clip recaptures so move and release events
                                // keep reaching it, and any failure is ignored.
                                try { m.VisualBorder.CaptureMouse(); } catch { }
                            }
                        }
                    }
                }
            }
            else if (_clipDragMode == ClipDragMode.TrimLeft)
            {
                // Left trim moves the start and keeps the end fixed. The delta is rederived from
                // the possibly snapped start so every clamp below works on the snapped value.
                double newStart = _dragStartClipSeconds + deltaSeconds;

                if (IsSnappingEnabled)
                {
                    newStart = SnapTrimPoint(newStart, clip, out double? snapped);
                    if (snapped.HasValue)
                    {
                        ShowSnapGuide(snapped.Value);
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

                deltaSeconds = newStart - _dragStartClipSeconds;

                // Clips that IsStaticClip accepts have no source-range limit, and their source
                // start is pinned to 0.
                bool isStatic = IsStaticClip(clip);

                if (isStatic)
                {
                    // Static clips just trim freely against 0 and the end of the clip
                    if (deltaSeconds < -_dragStartClipSeconds)
                    {
                        deltaSeconds = -_dragStartClipSeconds;
                    }

                    // Keeps at least 0.05 s of duration. Example: a 4 s clip dragged 5 s right
                    // gets a delta of 3.95 s, so the start moves by 3.95 s and the duration
                    // becomes 0.05 s.
                    double maxTrimRight = _dragStartClipDuration - 0.05;
                    if (deltaSeconds > maxTrimRight)
                    {
                        deltaSeconds = maxTrimRight;
                    }

                    clip.StartSeconds = _dragStartClipSeconds + deltaSeconds;
                    clip.DurationSeconds = _dragStartClipDuration - deltaSeconds;
                    clip.SourceStartSeconds = 0.0;
                }
                else
                {
                    // The source start is in source time, so dividing by Speed converts it to
                    // timeline seconds. Example: source start 6 s at speed 2 lets the edge extend
                    // 3 s left, which brings the source start back to 0.
                    double maxTrimLeftOrigFile = _dragStartClipSourceStart / clip.Speed;

                    // 1. Can't drag past our source start bound
                    if (deltaSeconds < -maxTrimLeftOrigFile)
                    {
                        deltaSeconds = -maxTrimLeftOrigFile;
                    }
                    
                    // 2. Can't drag past absolute 0 on timeline
                    if (deltaSeconds < -_dragStartClipSeconds)
                    {
                        deltaSeconds = -_dragStartClipSeconds;
                    }

                    // 3. Can't drag past our end (minimum 0.05 duration)
                    double maxTrimRight = _dragStartClipDuration - 0.05;
                    if (deltaSeconds > maxTrimRight)
                    {
                        deltaSeconds = maxTrimRight;
                    }

                    clip.StartSeconds = _dragStartClipSeconds + deltaSeconds;
                    clip.DurationSeconds = _dragStartClipDuration - deltaSeconds;
                    // Moving the start by the delta advances the source by delta times speed, so
                    // the frame shown at the clip's end does not change.
                    clip.SourceStartSeconds = _dragStartClipSourceStart + (deltaSeconds * clip.Speed);
                }

                // Finds the latest end among other clips on the same track that end at or before
                // the original start. The 0.001 s tolerance absorbs floating-point error for clips
                // that touch exactly.
                double leftBoundary = 0;
                foreach (var c in _clips)
                {
                    if (c != clip && c.Track == clip.Track)
                    {
                        double cEnd = c.StartSeconds + c.DurationSeconds;
                        // Find the clip that ends exactly at or before our original start
                        if (cEnd <= _dragStartClipSeconds + 0.001 && cEnd > leftBoundary)
                        {
                            leftBoundary = cEnd;
                        }
                    }
                }

                if (clip.StartSeconds < leftBoundary)
                {
                    double diff = leftBoundary - clip.StartSeconds;
                    clip.StartSeconds = leftBoundary;
                    // Pushing the start right to the neighbour's end shortens the clip by the same
                    // amount. For non-static clips it also advances the source start so the end
                    // stays fixed.
                    clip.DurationSeconds -= diff;
                    if (!isStatic)
                    {
                        clip.SourceStartSeconds += (diff * clip.Speed);
                    }
                }

                // Apply same trim to grouped clips (video+audio sync)
                if (!string.IsNullOrEmpty(clip.GroupId))
                {
                    // Group members copy start, duration and source start exactly, so linked clips
                    // stay aligned. Their own neighbours and source limits are not checked.
                    foreach (var c in _clips)
                    {
                        if (c != clip && c.GroupId == clip.GroupId)
                        {
                            c.StartSeconds = clip.StartSeconds;
                            c.DurationSeconds = clip.DurationSeconds;
                            c.SourceStartSeconds = clip.SourceStartSeconds;
                            // Sync visual position
                            if (c.VisualBorder != null)
                            {
                                System.Windows.Controls.Canvas.SetLeft(c.VisualBorder, c.StartSeconds * totalPixelsPerSecond + 1);
                                // Width is duration in pixels minus 2, never below 4 px. Example:
                                // 0.05 s at 200 px/s gives 10 - 2 = 8 px.
                                c.VisualBorder.Width = System.Math.Max(c.DurationSeconds * totalPixelsPerSecond - 2, 4);
                            }
                        }
                    }
                }

                if (clip.VisualBorder != null)
                {
                    System.Windows.Controls.Canvas.SetLeft(clip.VisualBorder, clip.StartSeconds * totalPixelsPerSecond + 1);
                    clip.VisualBorder.Width = System.Math.Max(clip.DurationSeconds * totalPixelsPerSecond - 2, 4);
                }
            }
            else if (_clipDragMode == ClipDragMode.TrimRight)
            {
                // Right trim starts from the original end plus the pointer delta. The start itself
                // does not change.
                double newEnd = _dragStartClipSeconds + _dragStartClipDuration + deltaSeconds;

                if (IsSnappingEnabled)
                {
                    newEnd = SnapTrimPoint(newEnd, clip, out double? snapped);
                    if (snapped.HasValue)
                    {
                        ShowSnapGuide(snapped.Value);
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

                // Duration is measured from the current start, with a floor of 0.05 s.
                double newDuration = newEnd - clip.StartSeconds;

                if (newDuration < 0.05) newDuration = 0.05;

                bool isStatic = IsStaticClip(clip);

                if (!isStatic)
                {
                    // The limit is the source remaining after the source start, converted to
                    // timeline seconds. OriginalDuration is used when positive, otherwise the
                    // current duration. Example: 20 s source, 5 s source start and speed 0.5 give
                    // at most 30 s.
                    double maxDurationOrigFile = ((clip.OriginalDuration > 0 ? clip.OriginalDuration : clip.DurationSeconds) - clip.SourceStartSeconds) / clip.Speed;
                    if (maxDurationOrigFile < 0.05) maxDurationOrigFile = 0.05;

                    if (newDuration > maxDurationOrigFile) newDuration = maxDurationOrigFile;
                }
                
                clip.DurationSeconds = newDuration;

                // Finds the earliest start among other same-track clips that begin at or after the
                // original end. If no such clip exists the value stays MaxValue and no clamp is
                // applied.
                double rightBoundary = double.MaxValue;
                double clipEnd = _dragStartClipSeconds + _dragStartClipDuration;
                foreach (var c in _clips)
                {
                    if (c != clip && c.Track == clip.Track)
                    {
                        if (c.StartSeconds >= clipEnd - 0.001 && c.StartSeconds < rightBoundary)
                        {
                            rightBoundary = c.StartSeconds;
                        }
                    }
                }

                if (rightBoundary != double.MaxValue)
                {
                    if (clip.StartSeconds + clip.DurationSeconds > rightBoundary)
                    {
                        clip.DurationSeconds = System.Math.Max(0.05, rightBoundary - clip.StartSeconds);
                    }
                }

                // Apply same trim-right to grouped clips (video+audio sync)
                if (!string.IsNullOrEmpty(clip.GroupId))
                {
                    foreach (var c in _clips)
                    {
                        if (c != clip && c.GroupId == clip.GroupId)
                        {
                            // Only the duration is copied, because a right trim leaves every start
                            // unchanged.
                            c.DurationSeconds = clip.DurationSeconds;
                            if (c.VisualBorder != null)
                            {
                                c.VisualBorder.Width = System.Math.Max(c.DurationSeconds * totalPixelsPerSecond - 2, 4);
                            }
                        }
                    }
                }

                if (clip.VisualBorder != null)
                {
                    clip.VisualBorder.Width = System.Math.Max(clip.DurationSeconds * totalPixelsPerSecond - 2, 4);
                }
            }
        }

        /// <summary>
        /// Each edge has a 50 px zone where speed grows with depth, capped at 15 px per tick.
        /// Example: an 800 px viewport with the pointer at 790 gives 40 / 50 × 15 = 12 px per tick.
        /// With the pointer past the edge the cap holds at 15, and the left zone uses negative
        /// speeds.
        /// </summary>
        private void CheckAutoScroll(System.Windows.Point mousePos)
        {
            if (MainScrollViewer == null) return;

            double scrollEdgeThreshold = 50.0;
            double maxScrollSpeed = 15.0;
            double viewportWidth = MainScrollViewer.ActualWidth;

            if (mousePos.X > viewportWidth - scrollEdgeThreshold)
            {
                double distanceToEdge = mousePos.X - (viewportWidth - scrollEdgeThreshold);
                _autoScrollSpeed = System.Math.Min(maxScrollSpeed, (distanceToEdge / scrollEdgeThreshold) * maxScrollSpeed);
                StartAutoScrollTimer();
            }
            else if (mousePos.X < scrollEdgeThreshold)
            {
                double distanceToEdge = scrollEdgeThreshold - mousePos.X;
                _autoScrollSpeed = -System.Math.Min(maxScrollSpeed, (distanceToEdge / scrollEdgeThreshold) * maxScrollSpeed);
                StartAutoScrollTimer();
            }
            else
            {
                _autoScrollSpeed = 0;
                StopAutoScrollTimer();
            }
        }

        /// <summary>
        /// Creates the timer once and reuses it. Its 16 ms interval gives roughly sixty ticks a
        /// second, and it is started only if it is not already running.
        /// </summary>
        private void StartAutoScrollTimer()
        {
            if (_autoScrollTimer == null)
            {
                _autoScrollTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                _autoScrollTimer.Interval = System.TimeSpan.FromMilliseconds(16);
                _autoScrollTimer.Tick += AutoScrollTimer_Tick;
            }
            if (!_autoScrollTimer.IsEnabled)
            {
                _autoScrollTimer.Start();
            }
        }

        private void StopAutoScrollTimer()
        {
            _autoScrollTimer?.Stop();
        }

        /// <summary>
        /// When the pointer is held still no mouse-move event fires, so each tick scrolls and then
        /// replays the active drag with the current pointer position. A zero speed stops the timer,
        /// and the offset never goes below 0.
        /// </summary>
        private void AutoScrollTimer_Tick(object? sender, EventArgs e)
        {
            if (MainScrollViewer == null || _autoScrollSpeed == 0)
            {
                StopAutoScrollTimer();
                return;
            }

            double newOffset = MainScrollViewer.HorizontalOffset + _autoScrollSpeed;
            MainScrollViewer.ScrollToHorizontalOffset(System.Math.Max(0, newOffset));

            if (_isDraggingPlayhead)
            {
                // The playhead takes ruler coordinates and the clip drag takes scroll-viewer
                // coordinates, the same frames the mouse handlers pass.
                var mousePos = System.Windows.Input.Mouse.GetPosition(RulerCanvas);
                SetPlayheadAt(mousePos.X);
            }
            else if (_isDraggingClip && _selectedClip != null)
            {
                var mousePos = System.Windows.Input.Mouse.GetPosition(MainScrollViewer);
                UpdateClipDragPosition(mousePos);
            }
        }

        #region Playhead Drag

        /// <summary>
        /// Capturing the mouse keeps move and release events arriving even when the pointer leaves
        /// the ruler. Marking the event handled stops it from bubbling further.
        /// </summary>
        private void Ruler_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isDraggingPlayhead = true;
            RulerCanvas.CaptureMouse();
            var pos = e.GetPosition(RulerCanvas);
            SetPlayheadAt(pos.X);
            e.Handled = true;
        }

        private void Ruler_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDraggingPlayhead && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                var pos = e.GetPosition(RulerCanvas);
                SetPlayheadAt(pos.X);

                var scrollPos = e.GetPosition(MainScrollViewer);
                // Auto-scroll uses scroll-viewer coordinates because CheckAutoScroll compares the
                // position against the viewer's ActualWidth.
                CheckAutoScroll(scrollPos);

                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the drag by releasing capture, stopping the scroll timer and hiding the snap guide.
        /// It then raises PlayheadMoved with the final position.
        /// </summary>
        private void Ruler_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isDraggingPlayhead)
            {
                _isDraggingPlayhead = false;
                RulerCanvas.ReleaseMouseCapture();
                
                _autoScrollSpeed = 0;
                StopAutoScrollTimer();
                HideSnapGuide();

                PlayheadMoved?.Invoke(this, _playheadSeconds);
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// Does nothing if the combo box is missing. Clearing first means repeated calls rebuild
        /// the item list rather than appending duplicates.
        /// </summary>
        private void PopulateComboBoxTransitions()
        {
            if (CboTransType == null) return;
            CboTransType.Items.Clear();
            var transitions = GetAllTransitions();
            foreach (var trans in transitions)
            {
                CboTransType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = trans });
            }
        }
    }
}
