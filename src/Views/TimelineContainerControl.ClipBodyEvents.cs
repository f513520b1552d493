/*
 * Handles the pointer and drag-drop events raised on a timeline clip's body, its transition grips
 * and its badges, and turns them into keyframe edits, splits, selection changes, drags, transition
 * resizes and volume changes. The clip-body left-button-down handler checks the gestures in a
 * fixed order: a modifier-click volume keyframe, then a double-click that routes to a properties
 * panel, then the active tool (razor split, or select plus the start of a drag). Mouse-down
 * records start state in shared fields (`_isDraggingClip`, the `_dragStart*` values, the
 * transition-drag fields) and captures the mouse. The matching move and up handlers read only that
 * recorded state, so they do nothing until a mouse-down has started a drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PeltaTix.Helpers;

namespace PeltaTix.Views;

public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
{
    /// <summary>
    /// Set when a plain click lands on a clip that is already selected, so the whole selection can
    /// still be dragged; it is passed to FinalizeClipDrag on mouse-up and then cleared.
    /// </summary>
    private bool _clearOthersOnMouseUp;
    /// <summary>
    /// Transition-In resize state. The start position and starting duration are recorded once at
    /// grip mouse-down, and each move recomputes the duration from the total offset rather than
    /// adding small steps.
    /// </summary>
    private bool _isDraggingInTrans;
    private Point _dragInStartPos;
    private double _dragInStartDur;
    /// <summary>
    /// Transition-Out resize state, kept apart from the In fields so each grip tracks its own drag.
    /// </summary>
    private bool _isDraggingOutTrans;
    private Point _dragOutStartPos;
    private double _dragOutStartDur;

    /// <summary>
    /// The order of the branches matters: the keyframe gesture and the double-click both return
    /// early, so neither one also starts a split or a drag. The razor split uses the effectivePPS
    /// passed in, while the keyframe and double-click offsets use _pixelsPerSecond * _zoomLevel.
    /// </summary>
    private void ClipBody_MouseLeftButtonDown(TimelineClip clip, Border clipBody, Canvas track, double height, double effectivePPS, MouseButtonEventArgs e)
    {
        // Marked handled at once so that handlers beneath the clip body do not also act on the
        // same click.
        e.Handled = true;

        if (ActiveTool == "Razor")
        {
            // Instantly move playhead/blue line to click coordinates.
            Point clickPos = e.GetPosition(RulerCanvas);
            // In razor mode the playhead moves to the click before any other branch runs,
            // including the keyframe branch that returns early.
            SetPlayheadAt(clickPos.X);
        }

        // The keyframe selection is cleared on every click, so only the keyframe branch below
        // leaves a keyframe selected.
        _selectedKeyframe = null;
        _selectedKeyframeClip = null;

        // Alt + Click or Ctrl + Click on an audio or waveform clip creates a volume keyframe instantly
        bool isAudioTrack = clip.Track.StartsWith("A");
        // A clip gets waveform treatment if it sits on a track whose name starts with "A", if it
        // has recorded peaks, or if its file is a video file.
        bool isWaveformTrack = isAudioTrack || (clip.RecordedPeaks != null && clip.RecordedPeaks.Count > 0) || Helpers.SupportedVideoFormats.IsVideoFile(clip.FilePath);
        // Either Alt or Ctrl is enough to trigger the keyframe gesture.
        bool keyframeModifierHeld = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt || (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        // On a locked track the modifier-click skips keyframe creation and falls through to normal
        // click handling.
        if (isWaveformTrack && keyframeModifierHeld && !IsTrackLocked(clip.Track))
        {
            Point innerPos = e.GetPosition(clipBody);
            double ppsPos = _pixelsPerSecond * _zoomLevel;
            // Converts the click X into seconds within the clip and clamps it to [0, duration].
            // For example, with 100 px/s at zoom 2 (200 px/s), X = 300 gives 1.5 s.
            double clickOffset = Math.Max(0.0, Math.Min(clip.DurationSeconds, innerPos.X / ppsPos));

            // Calculate float volume coordinate (0.0 to 200.0) from mouse Y
            double waveTopPad = 6.0;
            // The wave area is at least 18 px tall, so mutableWaveH is never below 12. This keeps
            // the division on the next lines away from zero on very short clips.
            double waveHeight = Math.Max(waveTopPad + 12.0, height - 8.0);
            double mutableWaveH = waveHeight - waveTopPad;

            // Maps Y linearly onto volume, with the bottom of the wave area at 0 and the 6 px top
            // pad at 200. For height 58, waveHeight is 50 and mutableWaveH is 44, so Y = 28 gives
            // (22 / 44) * 200 = 100.
            double val = (waveHeight - innerPos.Y) / mutableWaveH * 200.0;
            // Values outside the wave area are clamped to [0, 200] and then rounded to one decimal
            // place.
            double canvasVol = Math.Round(Math.Clamp(val, 0.0, 200.0), 1);

            // Snap to 100% (default gain)
            if (Math.Abs(canvasVol - 100.0) < 4.0) canvasVol = 100.0;

            // Check if a volume keyframe already exists near this click time
            var existingKey = clip.Keyframes.FirstOrDefault(k => k.Property == "Volume" && Math.Abs(k.TimeOffset - clickOffset) < 0.15);
            // A Volume keyframe within 0.15 s of the click is overwritten instead of adding a
            // near-duplicate. The first match in list order wins.
            if (existingKey != null)
            {
                existingKey.Value = canvasVol;
                _selectedKeyframe = existingKey;
            }
            else
            {
                var newKey = new ClipKeyframe { Property = "Volume", TimeOffset = clickOffset, Value = canvasVol };
                clip.Keyframes.Add(newKey);
                _selectedKeyframe = newKey;
            }
            _selectedKeyframeClip = clip;
            // The list is replaced with a copy sorted by TimeOffset, because a new key is appended
            // at the end no matter where it falls in time.
            clip.Keyframes = clip.Keyframes.OrderBy(k => k.TimeOffset).ToList();

            // Refresh inspector keyframe controls
            var videoVM = FindParent<VideoEditorView>(this);
            // The inspector is refreshed so its keyframed values and keyframe buttons reflect the
            // new or changed key.
            videoVM?.PropertiesPanel?.RefreshKeyframedControlValues();
            videoVM?.PropertiesPanel?.RefreshAllKeyframeButtons();
            videoVM?.PropertiesPanel?.SetStatusMessage($"Volume keyframe set to {canvasVol:F0}% at {clickOffset:F2}s");

            videoVM?.FlushUndoState();
            RedrawClips();
            RaiseTimelineChanged();
            return;
        }

        // Double click on text clips -> open popup editor vs Video/Audio/Image -> select properties
        if (e.ClickCount == 2)
        {
            // On a double-click, text clips open the popup editor. Audio, photo and other clips
            // each route to a different panel.
            bool isText = IsTextClip(clip);
            if (isText)
            {
                // Every double-click branch replaces the selection with only this clip, even when
                // the clip belongs to a group.
                _selectedClips.Clear();
                _selectedClips.Add(clip);
                SelectedClip = clip;
                UpdateVisualSelectionStyles();
                SetPlayheadSeconds(clip.StartSeconds);
                
                var videoVM = FindParent<VideoEditorView>(this);
                videoVM?.PropertiesPanel?.ShowTextEditPopup(clip);
            }
            else if (!isText && (isAudioTrack || (!string.IsNullOrEmpty(clip.FilePath) && SupportedVideoFormats.IsAudioFile(clip.FilePath))))
            {
                _selectedClips.Clear();
                _selectedClips.Add(clip);
                SelectedClip = clip;
                UpdateVisualSelectionStyles();

                // Auto-move playhead under cursor so waveform preview is live!
                var clipBody2 = clipBody;
                // The playhead is placed under the cursor inside the audio clip, using the same
                // pixel-to-seconds clamp as the keyframe branch.
                var innerPos = e.GetPosition(clipBody2);
                double ppsPos = _pixelsPerSecond * _zoomLevel;
                double clickOffset = Math.Max(0.0, Math.Min(clip.DurationSeconds, innerPos.X / ppsPos));
                SetPlayheadSeconds(clip.StartSeconds + clickOffset);

                var videoVM = FindParent<VideoEditorView>(this);
                videoVM?.PropertiesPanel?.ShowAudioProperties(clip);
                videoVM?.PropertiesPanel?.SetStatusMessage($"Audio clip '{clip.Name}' loaded for Audio FX & Mastering.");
            }
            else if (!isText && (clip.Track.StartsWith("P") || (!string.IsNullOrEmpty(clip.FilePath) && SupportedVideoFormats.IsImageFile(clip.FilePath))))
            {
                // This branch covers tracks whose names start with "P" and any clip whose file is
                // an image.
                _selectedClips.Clear();
                _selectedClips.Add(clip);
                SelectedClip = clip;
                UpdateVisualSelectionStyles();
                
                SetPlayheadSeconds(clip.StartSeconds);
                FocusTransformProperties(clip);

                var videoVM = FindParent<VideoEditorView>(this);
                videoVM?.PropertiesPanel?.SetStatusMessage($"Photo '{clip.Name}' loaded for Framing & Motion.");
            }
            else
            {
                // Any clip that is not text, audio or photo lands here and gets the transform
                // properties.
                _selectedClips.Clear();
                _selectedClips.Add(clip);
                SelectedClip = clip;
                UpdateVisualSelectionStyles();
                
                FocusTransformProperties(clip);
                var videoVM = FindParent<VideoEditorView>(this);
                videoVM?.PropertiesPanel?.SetStatusMessage($"Video '{clip.Name}' loaded for Editing & Properties.");
            }
            // Returning here means a double-click never also splits a clip or starts a drag.
            return;
        }

        if (ActiveTool == "Razor")
        {
            // The position is taken relative to the track canvas, so X / effectivePPS is a time on
            // the timeline rather than an offset within the clip.
            Point rp = e.GetPosition(track);
            double splitSeconds = rp.X / effectivePPS;
            
            if (IsSnappingEnabled)
            {
                // The snap range is 10 px expressed in seconds. At 50 px/s that is 0.2 s.
                double snapThreshold = 10.0 / effectivePPS;
                // The playhead takes priority for snapping, and only when it lies strictly inside
                // the clip. Markers are tried only if the playhead did not snap, and the first
                // marker in list order that is in range wins.
                if (Math.Abs(splitSeconds - _playheadSeconds) < snapThreshold && _playheadSeconds > clip.StartSeconds && _playheadSeconds < clip.StartSeconds + clip.DurationSeconds)
                {
                    splitSeconds = _playheadSeconds;
                }
                else
                {
                    foreach (var marker in _markers)
                    {
                        if (Math.Abs(splitSeconds - marker) < snapThreshold && marker > clip.StartSeconds && marker < clip.StartSeconds + clip.DurationSeconds)
                        {
                            splitSeconds = marker;
                            break;
                        }
                    }
                }
            }

            // A split must leave more than 0.05 s on each side. A clip at 10 s lasting 4 s can
            // only be split strictly between 10.05 and 13.95.
            if (splitSeconds > clip.StartSeconds + 0.05 && splitSeconds < clip.StartSeconds + clip.DurationSeconds - 0.05)
            {
                RaiseTimelineChanged();
                // For a grouped clip, two fresh ids are generated and passed to every split below.
                // Ungrouped clips get null for both.
                string? splitGroupId = string.IsNullOrEmpty(clip.GroupId) ? null : Guid.NewGuid().ToString();
                string? rightGroupId = string.IsNullOrEmpty(clip.GroupId) ? null : Guid.NewGuid().ToString();

                var targets = new List<TimelineClip> { clip };
                if (!string.IsNullOrEmpty(clip.GroupId))
                {
                    // Group siblings are split at the same time only if that time falls inside
                    // them with the same 0.05 s margin and their track is unlocked. ToList takes a
                    // snapshot, so adding the new pieces to _clips inside the loop below does not
                    // disturb this query.
                    var siblings = _clips.Where(c => c != clip && c.GroupId == clip.GroupId &&
                                                     splitSeconds > c.StartSeconds + 0.05 &&
                                                     splitSeconds < c.StartSeconds + c.DurationSeconds - 0.05 &&
                                                     !IsTrackLocked(c.Track)).ToList();
                    targets.AddRange(siblings);
                }

                TimelineClip? newActiveClip = null;
                foreach (var target in targets)
                {
                    // SplitSingleClip may return null. Only the non-null pieces returned are added
                    // to the timeline.
                    var second = SplitSingleClip(target, splitSeconds, splitGroupId, rightGroupId);
                    if (second != null)
                    {
                        _clips.Add(second);
                        // The last piece produced becomes the selection. With a group, that may be
                        // a sibling's piece rather than one from the clicked clip.
                        newActiveClip = second;
                    }
                }

                // If no target was split, nothing is redrawn and no status message is shown.
                if (newActiveClip != null)
                {
                    SelectedClip = newActiveClip;
                    RedrawClips();
                    var videoVM = FindParent<VideoEditorView>(this);
                    videoVM?.PropertiesPanel?.SetStatusMessage($"Split clip '{clip.Name}' at {FormatSeconds(splitSeconds)}.");
                }
            }
        }
        else if (ActiveTool == "Select")
        {
            // Ctrl toggles the clip in the selection. Removing the primary clip promotes the last
            // remaining selected clip, or null when none are left.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (_selectedClips.Contains(clip))
                {
                    _selectedClips.Remove(clip);
                    if (_selectedClip == clip)
                        SelectedClip = _selectedClips.LastOrDefault();
                }
                else
                {
                    _selectedClips.Add(clip);
                    SelectedClip = clip;
                }
                UpdateVisualSelectionStyles();
            }
            else if (!_selectedClips.Contains(clip))
            {
                // Clicking an unselected clip replaces the selection with that clip, or with every
                // member of its group.
                _selectedClips.Clear();
                if (!string.IsNullOrEmpty(clip.GroupId))
                {
                    var members = _clips.Where(c => c.GroupId == clip.GroupId).ToList();
                    foreach (var m in members) _selectedClips.Add(m);
                }
                else
                {
                    _selectedClips.Add(clip);
                }
                SelectedClip = clip;
                UpdateVisualSelectionStyles();
            }
            else
            {
                // Clicking inside an existing selection keeps it intact so the whole set can be
                // dragged. Any narrowing is left to FinalizeClipDrag on mouse-up.
                _clearOthersOnMouseUp = true;
            }

            RaiseTimelineChanged();
            // A drag starts after every select-tool click, including a Ctrl toggle.
            _isDraggingClip = true;
            // Both the pointer position in the scroll viewer and its horizontal scroll offset are
            // recorded, so later drag updates can be measured against both.
            _dragStartMousePos = e.GetPosition(MainScrollViewer);
            _dragStartScrollOffset = MainScrollViewer.HorizontalOffset;

            // Track start positions & tracks for all selected clips
            _dragStartClipsSeconds.Clear();
            // Start times are keyed by clip for the whole selection. Group members are added even
            // when they are not selected, for example after a Ctrl toggle removed them, so the
            // group still moves together.
            foreach (var c in _selectedClips) _dragStartClipsSeconds[c] = c.StartSeconds;

            if (!string.IsNullOrEmpty(clip.GroupId))
            {
                foreach (var c in _clips)
                {
                    if (c.GroupId == clip.GroupId && !_dragStartClipsSeconds.ContainsKey(c))
                        _dragStartClipsSeconds[c] = c.StartSeconds;
                }
            }

            // The primary clip's start, duration and source start are recorded separately for trim
            // drags, which change only that clip's edges.
            _dragStartClipSeconds = clip.StartSeconds;
            _dragStartClipDuration = clip.DurationSeconds;
            _dragStartClipSourceStart = clip.SourceStartSeconds;
            _dragStartTrack = clip.Track;
            _dragStartClipTracks.Clear();
            foreach (var c in _selectedClips) _dragStartClipTracks[c] = c.Track;

            var clipBodyDrag = clipBody;
            var pos = e.GetPosition(clipBodyDrag);
            // 10 px hot zones at each edge choose the trim mode, matching the cursor zones in
            // MouseMove. On a 200 px body, X < 10 trims left, X > 190 trims right, and anything
            // else moves. On bodies narrower than 20 px the left check runs first, so left trim
            // wins where the zones overlap.
            if (pos.X < 10)
                _clipDragMode = ClipDragMode.TrimLeft;
            else if (pos.X > clipBodyDrag.ActualWidth - 10)
                _clipDragMode = ClipDragMode.TrimRight;
            else
                _clipDragMode = ClipDragMode.Move;

            // Capturing the mouse keeps move and up events arriving at this body even after the
            // pointer leaves it during the drag.
            clipBodyDrag.CaptureMouse();
            
            if (Parent != null)
            {
                var videoVM = FindParent<VideoEditorView>(this);
                if (videoVM != null)
                {
                    videoVM.PropertiesPanel?.SetClipInfo(clip.Name, $"{clip.Track} track • {clip.DurationSeconds:F1}s duration");
                }
                
                // If audio clip, automatically load Audio Effects & Mastering Panel properties
                bool isAudio = clip.Track.StartsWith("A") || (!string.IsNullOrEmpty(clip.FilePath) && SupportedVideoFormats.IsAudioFile(clip.FilePath));
                if (isAudio && videoVM != null)
                {
                    videoVM.PropertiesPanel?.ShowAudioProperties(clip);
                }
            }
        }
    }

    /// <summary>
    /// A right-click inside the current multi-selection keeps it, so context-menu actions can apply
    /// to all selected clips. The clicked clip still becomes the primary one, and
    /// SelectedClipChanged is raised explicitly.
    /// </summary>
    private void ClipBody_MouseRightButtonDown(TimelineClip clip, MouseButtonEventArgs e)
    {
        // Smart multi-selection: if right-clicking outside of current selection, reset to the clicked clip
        if (!_selectedClips.Contains(clip))
        {
            _selectedClips.Clear();
            _selectedClips.Add(clip);
        }
        SelectedClip = clip;
        UpdateVisualSelectionStyles();
        SelectedClipChanged?.Invoke(this, _selectedClip);
    }

    private void ClipBody_MouseMove(TimelineClip clip, object s, MouseEventArgs e)
    {
        if (ActiveTool == "Select")
        {
            // While a drag is active, only events for the primary clip or a selected clip update
            // positions. Auto-scroll is checked after each update.
            if (_isDraggingClip && (_selectedClip == clip || _selectedClips.Contains(clip)))
            {
                e.Handled = true;
                var pos = e.GetPosition(MainScrollViewer);
                UpdateClipDragPosition(pos);
                CheckAutoScroll(pos);
            }
            else if (!_isDraggingClip && s is Border edgeBorder)
            {
                var pos = e.GetPosition(edgeBorder);
                // With no drag active, hovering within 10 px of either edge shows the resize
                // cursor, matching the trim zones chosen on mouse-down.
                if (pos.X < 10 || pos.X > edgeBorder.ActualWidth - 10)
                {
                    edgeBorder.Cursor = Cursors.SizeWE;
                }
                else
                {
                    edgeBorder.Cursor = Cursors.Arrow;
                }
            }
        }
    }

    private void ClipBody_MouseLeftButtonUp(TimelineClip clip, object s, MouseButtonEventArgs e)
    {
        // Only a drag started by the select tool is finalized. The keep-selection flag is consumed
        // here and reset, so the next click starts clean.
        if (ActiveTool == "Select" && _isDraggingClip)
        {
            e.Handled = true;
            FinalizeClipDrag(e.GetPosition(MainScrollViewer), clip, _clearOthersOnMouseUp);
            _clearOthersOnMouseUp = false;
        }
    }

    private void TransIn_MouseDown(TimelineClip clip, object s, MouseButtonEventArgs e)
    {
        // Marked handled so that clicking a transition strip does not also reach the clip body and
        // start a selection or drag.
        SelectTransition(clip, "In");
        e.Handled = true;
    }

    private void TransOut_MouseDown(TimelineClip clip, object s, MouseButtonEventArgs e)
    {
        SelectTransition(clip, "Out");
        e.Handled = true;
    }

    /// <summary>
    /// The data formats are tested in a fixed order and only the first one present is considered.
    /// If its payload is empty or of the wrong type, nothing happens and no other format is tried.
    /// </summary>
    private void ClipBody_Drop(TimelineClip clip, Border clipBody, object s, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("AnimatedTextTemplate"))
        {
            if (e.Data.GetData("AnimatedTextTemplate") is AnimatedTextTemplate template)
            {
                var videoVM = FindParent<VideoEditorView>(this);
                // A template is applied in place only to clips on a track whose name starts with
                // "T" or clips already marked as animated text. Any other target asks the
                // properties panel to insert the template.
                if (clip.Track.StartsWith("T") || clip.IsAnimatedText)
                {
                    // Newlines in the preview text become spaces so the clip name stays on one
                    // line.
                    clip.Name = template.PreviewText.Replace("\n", " ");
                    clip.TextColor = template.Accent;
                    clip.IsAnimatedText = true;
                    clip.TransitionInType = template.TransitionIn;
                    clip.TransitionInDuration = 0.8;
                    // Only the weights Bold, Black and ExtraBold count as bold. Every other weight
                    // turns bold off.
                    clip.TextBold = template.FontWeight == "Bold" || template.FontWeight == "Black" || template.FontWeight == "ExtraBold";
                    clip.TextItalic = template.FontStyle == "Italic";
                    
                    // A duration such as "2.5s" has its "s" stripped and is parsed with the
                    // invariant culture, giving 2.5. A blank, unparsable or non-positive value
                    // leaves the clip's duration unchanged.
                    if (!string.IsNullOrEmpty(template.Duration) && double.TryParse(template.Duration.Replace("s", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedDur) && parsedDur > 0)
                    {
                        clip.DurationSeconds = parsedDur;
                        clip.OriginalDuration = parsedDur;
                    }
                    
                    _selectedClips.Clear();
                    _selectedClips.Add(clip);
                    SelectedClip = clip;
                    SetPlayheadSeconds(clip.StartSeconds);
                    RedrawClips();
                    
                    // Each panel call is guarded separately, because the editor view can be
                    // missing when this control is not inside one.
                    if (videoVM != null) videoVM.PreviewArea?.SetTextOverlay(clip, clip.StartSeconds);
                    if (videoVM != null) videoVM.PropertiesPanel?.LoadClipProperties(clip);
                    if (videoVM != null) videoVM.PropertiesPanel?.ShowTextEditPopup(clip);
                    if (videoVM != null) videoVM.PropertiesPanel?.SetStatusMessage($"Applied '{template.Name}' to text clip.");
                }
                else
                {
                    videoVM?.PropertiesPanel?.InsertAnimatedTemplate(template);
                }
                e.Handled = true;
                return;
            }
        }
        else if (e.Data.GetDataPresent("VideoEditorEffect"))
        {
            string effect = e.Data.GetData("VideoEditorEffect") as string ?? "";
            if (!string.IsNullOrEmpty(effect))
            {
                RaiseTimelineChanged();
                Point innerPos = e.GetPosition(clipBody);
                // Dropping on the left half of the clip body targets its start and dropping on the
                // right half targets its end. This flag is passed on to ApplyEffectToClip.
                bool isLeft = innerPos.X < clipBody.ActualWidth / 2.0;
                ApplyEffectToClip(clip, effect, isLeft);
                e.Handled = true;
                return;
            }
        }
        else if (e.Data.GetDataPresent("VideoEditorFilter"))
        {
            string filter = e.Data.GetData("VideoEditorFilter") as string ?? "";
            if (!string.IsNullOrEmpty(filter))
            {
                RaiseTimelineChanged();
                var videoVM = FindParent<VideoEditorView>(this);
                // The named filter preset is applied through the properties panel at a strength of
                // 1.0.
                videoVM?.PropertiesPanel?.ApplyFilterPresetByName(clip, filter, 1.0);
                e.Handled = true;
                return;
            }
        }
        else if (e.Data.GetDataPresent("VideoEditorTransition"))
        {
            string trans = e.Data.GetData("VideoEditorTransition") as string ?? "";
            if (!string.IsNullOrEmpty(trans))
            {
                RaiseTimelineChanged();
                Point innerPos = e.GetPosition(clipBody);
                bool isLeft = innerPos.X < clipBody.ActualWidth / 2.0;
                // The default transition length is 1 s, capped at half the clip. A 1.5 s clip gets
                // 0.75 s.
                double defaultDur = Math.Min(1.0, clip.DurationSeconds / 2.0);

                if (isLeft)
                {
                    clip.TransitionInType = trans;
                    clip.TransitionInDuration = defaultDur;
                }
                else
                {
                    clip.TransitionOutType = trans;
                    clip.TransitionOutDuration = defaultDur;
                }

                RedrawClips();
                // After the redraw, the side that was just set is selected so its controls are
                // shown.
                SelectTransition(clip, isLeft ? "In" : "Out");
                var videoVM = FindParent<VideoEditorView>(this);
                videoVM?.PropertiesPanel?.SetStatusMessage($"Transition '{trans}' applied to {(isLeft ? "start (In)" : "end (Out)")} of clip.");
                e.Handled = true;
            }
        }
    }

    private void ClipBody_ContextMenu_Requested(TimelineClip clip, Border clipBody, object s, ContextMenuEventArgs e)
    {
        // The menu is rebuilt every time it is requested, so it always reflects the clip's current
        // state.
        clipBody.ContextMenu = BuildClipContextMenu(clip);
    }

    private void DragGrip_MouseEnter(bool isTransInSelected, object s, MouseEventArgs e)
    {
        // The hover highlight is white at alpha 51 of 255. It is skipped when the transition is
        // selected so the selected styling is not overwritten.
        if (!isTransInSelected)
        {
            ((Border)s).Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
        }
    }

    private void DragGrip_MouseLeave(bool isTransInSelected, object s, MouseEventArgs e)
    {
        if (!isTransInSelected)
        {
            ((Border)s).Background = Brushes.Transparent;
        }
    }

    private void DragGrip_MouseLeftButtonDown(Border handleBorder, Border transBorderIn, double effectivePPS, double width, double height, TimelineClip clip, object s, MouseButtonEventArgs e)
    {
        // On a locked track the grip ignores the click and leaves the event unhandled.
        if (IsTrackLocked(clip.Track)) return;
        SelectTransition(clip, "In");
        _isDraggingInTrans = true;
        _dragInStartPos = e.GetPosition(MainScrollViewer);
        _dragInStartDur = clip.TransitionInDuration;
        handleBorder.CaptureMouse();
        e.Handled = true;
    }

    private void DragGrip_MouseLeftButtonUp(Border handleBorder, TimelineClip clip, object s, MouseButtonEventArgs e)
    {
        // The flag is cleared and capture released before the redraw, so the clip is redrawn from
        // the final stored duration.
        if (_isDraggingInTrans)
        {
            _isDraggingInTrans = false;
            handleBorder.ReleaseMouseCapture();
            RedrawClips();
            e.Handled = true;
        }
    }

    private void DragGrip_MouseMove(Border handleBorder, Border transBorderIn, double effectivePPS, double width, double height, TimelineClip clip, object s, MouseEventArgs e)
    {
        if (_isDraggingInTrans)
        {
            var pos = e.GetPosition(MainScrollViewer);
            // Dragging right lengthens the In transition. The result is clamped to [0.1 s, half
            // the clip]. At 100 px/s with a starting duration of 1.0, a +50 px drag gives 1.5,
            // which a 2 s clip caps to 1.0.
            double deltaX = pos.X - _dragInStartPos.X;
            double deltaDur = deltaX / effectivePPS;
            
            clip.TransitionInDuration = Math.Max(0.1, Math.Min(clip.DurationSeconds / 2.0, _dragInStartDur + deltaDur));
            
            // The strip's width is clamped to between 10 px and the clip width minus 10, whatever
            // the stored duration. The grip sits 3 px inside the strip's right edge.
            double newWidth = Math.Max(10.0, Math.Min(clip.TransitionInDuration * effectivePPS, width - 10.0));
            transBorderIn.Width = newWidth;
            handleBorder.Margin = new Thickness(Math.Max(0, newWidth - 3.0), 0, 0, 0);
            
            // The duration text box may be absent, so it is updated only when present.
            if (TxtTransDuration != null)
            {
                TxtTransDuration.Text = $"{clip.TransitionInDuration:F1}s";
            }
            
            handleBorder.ToolTip = $"Drag to resize Transition In ({clip.TransitionInDuration:F1}s)";
            transBorderIn.ToolTip = $"Transition In: {clip.TransitionInType} ({clip.TransitionInDuration:F1}s)";
            e.Handled = true;
        }
    }

    private void DragGripOut_MouseEnter(bool isTransOutSelected, object s, MouseEventArgs e)
    {
        if (!isTransOutSelected)
        {
            ((Border)s).Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
        }
    }

    private void DragGripOut_MouseLeave(bool isTransOutSelected, object s, MouseEventArgs e)
    {
        if (!isTransOutSelected)
        {
            ((Border)s).Background = Brushes.Transparent;
        }
    }

    private void DragGripOut_MouseLeftButtonDown(Border handleBorder, Border transBorderOut, double effectivePPS, double width, double height, TimelineClip clip, object s, MouseButtonEventArgs e)
    {
        // Same lock rule as the In grip: locked tracks ignore the press entirely.
        if (IsTrackLocked(clip.Track)) return;
        SelectTransition(clip, "Out");
        _isDraggingOutTrans = true;
        _dragOutStartPos = e.GetPosition(MainScrollViewer);
        _dragOutStartDur = clip.TransitionOutDuration;
        handleBorder.CaptureMouse();
        e.Handled = true;
    }

    private void DragGripOut_MouseLeftButtonUp(Border handleBorder, TimelineClip clip, object s, MouseButtonEventArgs e)
    {
        if (_isDraggingOutTrans)
        {
            _isDraggingOutTrans = false;
            handleBorder.ReleaseMouseCapture();
            RedrawClips();
            e.Handled = true;
        }
    }

    private void DragGripOut_MouseMove(Border handleBorder, Border transBorderOut, double effectivePPS, double width, double height, TimelineClip clip, object s, MouseEventArgs e)
    {
        if (_isDraggingOutTrans)
        {
            var pos = e.GetPosition(MainScrollViewer);
            // The delta is reversed compared with the In grip, because the Out strip grows
            // leftward from the clip's end. Dragging left lengthens it, with the same [0.1 s, half
            // the clip] clamp.
            double deltaX = _dragOutStartPos.X - pos.X;
            double deltaDur = deltaX / effectivePPS;
            
            clip.TransitionOutDuration = Math.Max(0.1, Math.Min(clip.DurationSeconds / 2.0, _dragOutStartDur + deltaDur));
            
            double newWidth = Math.Max(10.0, Math.Min(clip.TransitionOutDuration * effectivePPS, width - 10.0));
            transBorderOut.Width = newWidth;
            // The grip is positioned from the right with a right margin, mirroring the left margin
            // used for the In grip.
            handleBorder.Margin = new Thickness(0, 0, Math.Max(0, newWidth - 3.0), 0);
            
            if (TxtTransDuration != null)
            {
                TxtTransDuration.Text = $"{clip.TransitionOutDuration:F1}s";
            }
            
            handleBorder.ToolTip = $"→ Drag to resize Transition Out ({clip.TransitionOutDuration:F1}s)";
            transBorderOut.ToolTip = $"Transition Out: {clip.TransitionOutType} ({clip.TransitionOutDuration:F1}s)";
            e.Handled = true;
        }
    }

    private void FXBadge_MouseDown(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Each badge handler only forwards the clip to its panel-focusing helper.
        FocusActiveFXPanel(clip);
    }

    private void VolumeBadge_MouseDown(TimelineClip clip, object s, RoutedEventArgs e)
    {
        FocusAudioEffectsPanel(clip);
    }

    private void MixerBadge_MouseDown(TimelineClip clip, object s, RoutedEventArgs e)
    {
        FocusTrackMixer(clip);
    }

    private void FXRackBorder_MouseDown(TimelineClip clip, object s, RoutedEventArgs e)
    {
        FocusAudioPlugins(clip);
    }

    private void BtnVolume_Click(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Opens a prompt for entering the volume instead of applying a fixed change.
        PromptAdjustVolume(clip);
    }

    private void VolMenu_100_Click(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Sets the volume to exactly 100. Every other menu item multiplies the current volume, so
        // repeated clicks compound.
        SetClipVolume(clip, 100);
    }

    private void VolMenu_125_Click(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Multiplies by 1.4125, so a volume of 100 becomes 141.25.
        SetClipVolume(clip, clip.Volume * 1.4125);
    }

    private void VolMenu_200_Click(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Doubles the current volume, so 100 becomes 200 and a second click gives 400.
        SetClipVolume(clip, clip.Volume * 2.0);
    }

    private void VolMenu_400_Click(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Multiplies by 3.98, so 100 becomes 398.
        SetClipVolume(clip, clip.Volume * 3.98);
    }

    private void VolMenu_Minus3dB_Click(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Multiplies by 0.7079, so 100 becomes 70.79.
        SetClipVolume(clip, clip.Volume * 0.7079);
    }

    private void VolMenu_Minus6dB_Click(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Halves the current volume, so 100 becomes 50.
        SetClipVolume(clip, clip.Volume * 0.5);
    }

    private void VolMenu_Minus12dB_Click(TimelineClip clip, object s, RoutedEventArgs e)
    {
        // Quarters the current volume, so 100 becomes 25.
        SetClipVolume(clip, clip.Volume * 0.25);
    }
}
