/*
 * Editing actions for the timeline control: toggling and updating keyframes at the playhead,
 * folding clips into a compound clip and unfolding them again, building the right-click menu for
 * an empty track area, and inserting text or media clips. Every action reads and changes the
 * shared `_clips` list, the selected clip and `_playheadSeconds`. Most of these methods call
 * RaiseTimelineChanged before they change anything and RedrawClips once the change is made. The
 * track menu turns a click position into seconds and passes that time, with the track name, to the
 * insert, paste and gap methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using PeltaTix.ViewModels;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : System.Windows.Controls.UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Turns a keyframe on or off at the playhead for a named property group. A keyframe counts
        /// as present when it lies within 0.15 s of the playhead offset. Grouped properties
        /// ("TextPosition", "Transform", "TextShadow", "Hsl") are toggled together: if any member
        /// has a keyframe there, all members are removed from that spot; otherwise one keyframe per
        /// member is added, holding the clip's current value.
        /// </summary>
        public void ToggleKeyframeAtPlayhead(TimelineClip clip, string property)
        {
            // RaiseTimelineChanged fires before any keyframe is touched, so it always comes first,
            // whichever branch runs below.
            RaiseTimelineChanged();
            // The playhead is converted to a clip-relative offset and clamped to [0,
            // DurationSeconds]. For example, a clip starting at 10 s and lasting 5 s gives 7 → 5
            // with the playhead at 17 s, and −2 → 0 with it at 8 s.
            double timeOffset = Math.Max(0, Math.Min(clip.DurationSeconds, _playheadSeconds - clip.StartSeconds));

            if (property == "TextPosition")
            {
                bool hasX = clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextPositionX");
                bool hasY = clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextPositionY");
                // X and Y are handled as one unit, so finding either one removes both, and adding
                // always writes both.
                if (hasX || hasY)
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && (k.Property == "TextPositionX" || k.Property == "TextPositionY"));
                }
                else
                {
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextPositionX, Property = "TextPositionX" });
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextPositionY, Property = "TextPositionY" });
                }
            }
            else if (property == "Transform")
            {
                // Scale, Rotation, Position Joint
                bool has = clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && 
                    (k.Property == "Scale" || k.Property == "TextRotation" || k.Property == "TextPositionX" || k.Property == "TextPositionY"));
                // The Transform group overlaps the TextPosition group. Toggling Transform off also
                // removes any position keyframes that were set on their own at this spot.
                if (has)
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && 
                        (k.Property == "Scale" || k.Property == "TextRotation" || k.Property == "TextPositionX" || k.Property == "TextPositionY"));
                }
                else
                {
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.Scale, Property = "Scale" });
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextRotation, Property = "TextRotation" });
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextPositionX, Property = "TextPositionX" });
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextPositionY, Property = "TextPositionY" });
                }
            }
            else if (property == "TextBlend")
            {
                // The UI name "TextBlend" maps to the single stored property "TextOpacity". The
                // next few branches follow the same pattern, each with its own stored property.
                if (clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextOpacity"))
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextOpacity");
                }
                else
                {
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextOpacity, Property = "TextOpacity" });
                }
            }
            else if (property == "TextStroke")
            {
                // "TextStroke" is stored as "TextStrokeThickness"; only the thickness is
                // keyframed.
                if (clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextStrokeThickness"))
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextStrokeThickness");
                }
                else
                {
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextStrokeThickness, Property = "TextStrokeThickness" });
                }
            }
            else if (property == "TextBackground")
            {
                // "TextBackground" keys only the background opacity.
                if (clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextBackgroundOpacity"))
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextBackgroundOpacity");
                }
                else
                {
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextBackgroundOpacity, Property = "TextBackgroundOpacity" });
                }
            }
            else if (property == "TextGlow")
            {
                // "TextGlow" keys only the glow radius.
                if (clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextGlowRadius"))
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextGlowRadius");
                }
                else
                {
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextGlowRadius, Property = "TextGlowRadius" });
                }
            }
            else if (property == "TextShadow")
            {
                bool has = clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && 
                    (k.Property == "TextShadowBlur" || k.Property == "TextShadowDepth" || k.Property == "TextShadowDirection"));
                // The three shadow values are toggled together, so a shadow keyframe spot always
                // holds blur, depth and direction unless they were edited separately elsewhere.
                if (has)
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && 
                        (k.Property == "TextShadowBlur" || k.Property == "TextShadowDepth" || k.Property == "TextShadowDirection"));
                }
                else
                {
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextShadowBlur, Property = "TextShadowBlur" });
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextShadowDepth, Property = "TextShadowDepth" });
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextShadowDirection, Property = "TextShadowDirection" });
                }
            }
            else if (property == "TextCurve")
            {
                // "TextCurve" keys the curve amount only.
                if (clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextCurveAmount"))
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == "TextCurveAmount");
                }
                else
                {
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = clip.TextCurveAmount, Property = "TextCurveAmount" });
                }
            }
            else if (property == "Hsl")
            {
                // Toggle HSL secondary correction keyframes of current segment
                int idx = clip.HslSelectedIndex;
                // Property names are built from the selected HSL segment index, so each segment
                // keeps its own keyframe set. With index 2, the names are "HslHue2", "HslSat2" and
                // "HslBright2".
                string pValHue = $"HslHue{idx}";
                string pValSat = $"HslSat{idx}";
                string pValBright = $"HslBright{idx}";
                bool has = clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && 
                    (k.Property == pValHue || k.Property == pValSat || k.Property == pValBright));
                if (has)
                {
                    clip.Keyframes.RemoveAll(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && 
                        (k.Property == pValHue || k.Property == pValSat || k.Property == pValBright));
                }
                else
                {
                    // These dynamic names have no direct clip property, so their current values
                    // are read through GetClipPropertyValue.
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = GetClipPropertyValue(clip, pValHue), Property = pValHue });
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = GetClipPropertyValue(clip, pValSat), Property = pValSat });
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = GetClipPropertyValue(clip, pValBright), Property = pValBright });
                }
            }
            else
            {
                // Single property toggle
                var existing = clip.Keyframes.FirstOrDefault(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == property);
                // Any other property name is toggled by itself. Only the first match within
                // tolerance is removed, and the new value comes from GetClipPropertyValue.
                if (existing != null)
                {
                    clip.Keyframes.Remove(existing);
                }
                else
                {
                    double val = GetClipPropertyValue(clip, property);
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = val, Property = property });
                }
            }
            // The redraw runs after every branch, so keyframe markers on the clip reflect the
            // toggle at once.
            RedrawClips();
        }

        /// <summary>
        /// Writes an edited property value into the keyframe at the playhead, but only when that
        /// property is already animated, meaning it has at least one keyframe somewhere on the
        /// clip. Properties without keyframes are left alone, so the caller's normal property
        /// assignment still applies. This method does not call RaiseTimelineChanged.
        /// </summary>
        public void UpdateKeyframeValueIfActive(TimelineClip clip, string property, double value)
        {
            if (clip.Keyframes == null) return;
            double timeOffset = Math.Max(0, Math.Min(clip.DurationSeconds, _playheadSeconds - clip.StartSeconds));
            // This check is what limits the method to animated properties. Without it, every value
            // edit would start creating keyframes.
            if (clip.Keyframes.Any(k => k.Property == property))
            {
                // The same 0.15 s tolerance as ToggleKeyframeAtPlayhead decides whether the
                // playhead is "on" an existing keyframe.
                var kMatch = clip.Keyframes.FirstOrDefault(k => Math.Abs(k.TimeOffset - timeOffset) < 0.15 && k.Property == property);
                if (kMatch != null)
                {
                    kMatch.Value = value;
                }
                else
                {
                    // If the property is animated but the playhead sits between keyframes, a new
                    // keyframe is added at the playhead. That makes the edit behave like
                    // auto-keying.
                    clip.Keyframes.Add(new ClipKeyframe { TimeOffset = timeOffset, Value = value, Property = property });
                }
                RedrawClips();
            }
        }

        /// <summary>
        /// Replaces the selected clip, or its whole group when it has a GroupId, with one compound
        /// clip. The compound spans from the earliest member start to the latest member end. The
        /// members are moved into the compound's CompoundClips, with start times rebased to zero.
        /// </summary>
        public void CreateCompoundClip()
        {
            if (_selectedClip == null) return;
            RaiseTimelineChanged();

            List<TimelineClip> members = new();
            if (!string.IsNullOrEmpty(_selectedClip.GroupId))
            {
                // Group membership is taken from the whole timeline, across all tracks, not just
                // the selected clip's track.
                members = _clips.Where(c => c.GroupId == _selectedClip.GroupId).ToList();
            }
            else
            {
                members.Add(_selectedClip);
            }

            // Stops an empty group from producing a compound with no members.
            if (members.Count == 0) return;

            // Example: members at 4–6 s and 5–9 s give minStart 4, maxEnd 9 and duration 5.
            double minStart = members.Min(c => c.StartSeconds);
            double maxEnd = members.Max(c => c.StartSeconds + c.DurationSeconds);
            double duration = maxEnd - minStart;

            List<TimelineClip> nested = new();
            foreach (var m in members)
            {
                _clips.Remove(m);
                // Continuing the example, the members end up with starts of 0 and 1, relative to
                // the compound's own start of 4. DecomposeCompoundClip reverses this.
                m.StartSeconds -= minStart;
                nested.Add(m);
            }

            // The compound sits on the selected clip's track, even if other group members were on
            // other tracks.
            var compound = new TimelineClip
            {
                Name = "Compound Clip",
                StartSeconds = minStart,
                DurationSeconds = duration,
                OriginalDuration = duration,
                Track = _selectedClip.Track,
                Background = new SolidColorBrush(Color.FromRgb(64, 48, 96)),
                Accent = new SolidColorBrush(Color.FromRgb(96, 72, 144)),
                IsEnabled = true,
                CompoundClips = nested
            };

            _clips.Add(compound);
            // Selecting through the SelectedClip property, rather than the field, lets whatever
            // that property triggers run for the new compound.
            SelectedClip = compound;
            RedrawClips();

            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage($"Created Compound Clip with {nested.Count} nested clips.");
        }

        /// <summary>
        /// Reverses CreateCompoundClip. The compound is removed and each nested clip is put back on
        /// the timeline, shifted by the compound's start. For example, a compound at 4 s with
        /// nested starts of 0 and 1 restores clips at 4 s and 5 s. The nested clips keep their own
        /// Track values.
        /// </summary>
        public void DecomposeCompoundClip()
        {
            if (_selectedClip == null || _selectedClip.CompoundClips == null) return;
            RaiseTimelineChanged();

            var nested = _selectedClip.CompoundClips;
            var offset = _selectedClip.StartSeconds;

            _clips.Remove(_selectedClip);
            foreach (var c in nested)
            {
                c.StartSeconds += offset;
                _clips.Add(c);
            }
            // The first restored clip becomes selected. If the compound held no clips, the
            // selection becomes null.
            SelectedClip = nested.FirstOrDefault();
            RedrawClips();

            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.SetStatusMessage($"Decomposed Compound Clip into {nested.Count} clips.");
        }
        /// <summary>
        /// Builds and opens a context menu when an empty part of a track canvas is right-clicked.
        /// The items depend on the track's letter prefix, on whether the clipboard holds anything,
        /// and on any gap found around the click.
        /// </summary>
        private void TrackCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas canvas)
            {
                // Check if right clicking on a clip - let clip bubble up first
                var originalSource = e.OriginalSource as DependencyObject;
                // The handler walks up the visual tree from the clicked element toward the canvas.
                // If it meets a clip's Border (DataContext is a TimelineClip), it returns without
                // setting Handled, which leaves the clip's own handler to show the clip menu.
                while (originalSource != null && originalSource != canvas)
                {
                    if (originalSource is Border b && b.DataContext is TimelineClip)
                    {
                        return; // Right click on clip handles its own menu
                    }
                    originalSource = VisualTreeHelper.GetParent(originalSource);
                }

                string trackName = "";
                // The track name is found by a reverse lookup in `_trackCanvases`. A canvas that
                // is not registered there gets no menu.
                foreach (var kvp in _trackCanvases)
                {
                    if (kvp.Value == canvas)
                    {
                        trackName = kvp.Key;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(trackName)) return;

                // Handled is set only once the click is known to be on empty track space.
                e.Handled = true;
                var contextMenu = new System.Windows.Controls.ContextMenu();
                contextMenu.Style = TryFindResource("ModernContextMenuStyle") as System.Windows.Style;

                var pos = e.GetPosition(canvas);
                double pps = _pixelsPerSecond * _zoomLevel;
                // Pixels become seconds through the zoomed scale. For example, 100 px/s at zoom 2
                // is 200 px/s, so X = 500 maps to 2.5 s.
                double clickSeconds = pos.X / pps;

                // Add item
                if (trackName.StartsWith("T"))
                {
                    // Each menu lambda captures trackName and clickSeconds. The action therefore
                    // uses the position of this right-click, not the playhead.
                    var addTextItem = new MenuItem { Header = "Add Text Clip" };
                    addTextItem.Click += (s, ev) => AddTextClipAt(trackName, clickSeconds);
                    contextMenu.Items.Add(addTextItem);
                }
                else if (trackName.StartsWith("P"))
                {
                    var addPictureItem = new MenuItem { Header = "Add Picture Clip..." };
                    addPictureItem.Click += (s, ev) => PromptAddPictureClipAt(trackName, clickSeconds);
                    contextMenu.Items.Add(addPictureItem);
                }
                else if (trackName.StartsWith("V"))
                {
                    // Video and audio tracks both go through PromptAddMediaClipAt. That method
                    // picks the file filter from the track prefix.
                    var addVideoItem = new MenuItem { Header = "Add Video / Media..." };
                    addVideoItem.Click += (s, ev) => PromptAddMediaClipAt(trackName, clickSeconds);
                    contextMenu.Items.Add(addVideoItem);
                }
                else if (trackName.StartsWith("A"))
                {
                    var addAudioItem = new MenuItem { Header = "Add Audio Clip..." };
                    addAudioItem.Click += (s, ev) => PromptAddMediaClipAt(trackName, clickSeconds);
                    contextMenu.Items.Add(addAudioItem);
                }

                // Virtual solid matte generations for V and P layers
                if (trackName.StartsWith("V") || trackName.StartsWith("P"))
                {
                    // Solid mattes are offered only on video and picture tracks.
                    var solidsMenu = new MenuItem { Header = "Insert Solid / Color Matte" };
                    
                    var blackMatte = new MenuItem { Header = "Black Solid (1080p)" };
                    blackMatte.Click += (s, ev) => InsertColorMatte(trackName, clickSeconds, Colors.Black, "Black Solid");
                    solidsMenu.Items.Add(blackMatte);
                    
                    var whiteMatte = new MenuItem { Header = "White Solid (1080p)" };
                    whiteMatte.Click += (s, ev) => InsertColorMatte(trackName, clickSeconds, Colors.White, "White Solid");
                    solidsMenu.Items.Add(whiteMatte);
                    
                    var greenMatte = new MenuItem { Header = "Green Screen Matte" };
                    greenMatte.Click += (s, ev) => InsertColorMatte(trackName, clickSeconds, Color.FromRgb(0, 255, 0), "Green Screen Matte");
                    solidsMenu.Items.Add(greenMatte);

                    contextMenu.Items.Add(solidsMenu);
                }

                if (_clipboardClip != null || _clipboardClips.Count > 0)
                {
                    var pasteItem = new MenuItem { Header = "Paste Clip Here", InputGestureText = "Ctrl+V" };
                    // A single clipboard clip is pasted at the clicked track and time. A
                    // multi-clip clipboard goes through PasteClipboardClips, which takes no
                    // position from this menu.
                    pasteItem.Click += (s, ev) => 
                    {
                        if (_clipboardClip != null) PasteClipAt(trackName, clickSeconds);
                        else PasteClipboardClips();
                    };
                    contextMenu.Items.Add(pasteItem);
                }

                contextMenu.Items.Add(new Separator());

                // Gap Operations context submenu
                var sortedTrackClips = _clips.Where(c => c.Track == trackName)
                                              .OrderBy(c => c.StartSeconds)
                                              .ToList();

                TimelineClip? precedingClip = null;
                TimelineClip? followingClip = null;
                // Clips are scanned in start order. "Preceding" ends up as the last clip ending at
                // or before the click (with 0.05 s slack). "Following" is the first later clip
                // starting at or after the click. A clip that spans the click matches neither test
                // and is skipped.
                foreach (var c in sortedTrackClips)
                {
                    if (c.StartSeconds + c.DurationSeconds <= clickSeconds + 0.05)
                        precedingClip = c;
                    else if (c.StartSeconds >= clickSeconds - 0.05)
                    {
                        followingClip = c;
                        break;
                    }
                }

                // With no clip before the click, the gap is measured from time 0.
                double gapStart = precedingClip != null
                    ? (precedingClip.StartSeconds + precedingClip.DurationSeconds)
                    : 0;
                // A gap is offered only if it is wider than 0.02 s. For example, a preceding clip
                // ending at 3 s and a following clip starting at 5 s give "Ripple Delete This Gap
                // (2.00s)".
                if (followingClip != null && followingClip.StartSeconds > gapStart + 0.02)
                {
                    double detectedGap = followingClip.StartSeconds - gapStart;
                    var closeThisGapItem = new MenuItem { Header = $"Ripple Delete This Gap ({detectedGap:F2}s)" };
                    // CloseGapAt receives the click time, not the computed gap bounds, so it
                    // locates the gap on its own.
                    closeThisGapItem.Click += (s, ev) => CloseGapAt(trackName, clickSeconds);
                    contextMenu.Items.Add(closeThisGapItem);
                }

                var closeTrackGapsItem = new MenuItem { Header = $"Close All Gaps on Track ({trackName})" };
                closeTrackGapsItem.Click += (s, ev) => CloseAllGaps(trackName);
                contextMenu.Items.Add(closeTrackGapsItem);

                var closeAllGapsItem = new MenuItem { Header = "Close All Gaps in Sequence" };
                // Passing null to CloseAllGaps applies it to every track rather than one named
                // track.
                closeAllGapsItem.Click += (s, ev) => CloseAllGaps(null);
                contextMenu.Items.Add(closeAllGapsItem);

                contextMenu.Items.Add(new Separator());

                // Markers and Operations
                var addMarkerTrackItem = new MenuItem { Header = "Add Marker at Playhead", InputGestureText = "M" };
                addMarkerTrackItem.Click += (s, ev) => AddMarkerAtCurrentPlayhead();
                contextMenu.Items.Add(addMarkerTrackItem);

                var splitAllTracksItem = new MenuItem { Header = "Split All Tracks at Playhead", InputGestureText = "Ctrl+Shift+B" };
                splitAllTracksItem.Click += (s, ev) => SplitAllTracksAtPlayhead();
                contextMenu.Items.Add(splitAllTracksItem);

                var zoomFitSeqItem = new MenuItem { Header = "Zoom to Fit Entire Sequence", InputGestureText = "Shift+Z" };
                zoomFitSeqItem.Click += (s, ev) => ZoomToFitSequence();
                contextMenu.Items.Add(zoomFitSeqItem);

                var selectAllTrackItem = new MenuItem { Header = $"Select All Clips on {trackName}" };
                selectAllTrackItem.Click += (s, ev) => SelectAllClipsOnTrack(trackName);
                contextMenu.Items.Add(selectAllTrackItem);

                // Setting IsOpen shows the menu immediately. It has no PlacementTarget set here.
                contextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Inserts a 5-second text clip with default styling at the given time. It then selects the
        /// clip, moves the playhead onto it, and opens it for editing in the properties panel and
        /// the preview.
        /// </summary>
        public void AddTextClipAt(string trackName, double startSeconds)
        {
            RaiseTimelineChanged();
            
            // Auto-place text tracks if row doesn't exist
            if (string.IsNullOrEmpty(trackName) || !_textTracks.Contains(trackName))
            {
                // An unknown or empty track name falls back to the first text track. When no text
                // track exists, one is created. "T1" is used only if creating the track still
                // leaves the list empty.
                if (_textTracks.Count > 0)
                {
                    trackName = _textTracks[0];
                }
                else
                {
                    AddTrack("Text", null);
                    trackName = _textTracks.Count > 0 ? _textTracks[0] : "T1";
                }
            }

            var clip = new TimelineClip
            {
                Name = "New Text",
                StartSeconds = Math.Max(0, startSeconds),
                DurationSeconds = 5.0,
                Track = trackName,
                TextFontFamily = "Segoe UI",
                TextFontSize = 36,
                TextColor = "White",
                TextOpacity = 100,
                TextBold = false,
                TextItalic = false,
                TextUnderline = false,
                TextAlignment = "Center",
                TextVerticalAlignment = "VCenter",
                TextPositionX = 0.0,
                TextPositionY = 0.0,
                Scale = 100.0,
                TextRotation = 0.0,
                IsEnabled = true,
                IsAnimatedText = true,
                TransitionInType = "None",
                TransitionInDuration = 0,
                TransitionOutType = "None",
                TransitionOutDuration = 0
            };
            _clips.Add(clip);
            SelectedClip = clip;
            // The playhead is moved to the clip start so the preview overlay below shows the new
            // text.
            SetPlayheadSeconds(clip.StartSeconds);
            RedrawClips();
            
            var editor = FindParent<VideoEditorView>(this);
            if (editor != null)
            {
                // These calls come after SelectedClip is set and the clips are redrawn, so the
                // panel loads the clip that is now selected.
                editor.PropertiesPanel?.LoadClipProperties(clip);
                editor.PreviewArea?.SetTextOverlay(clip, clip.StartSeconds);
                editor.PropertiesPanel?.FocusTextEditor();
            }
        }

        /// <summary>
        /// Adds a media file as a clip on the given track. The clip colours are chosen from the
        /// track prefix ("A" audio, "P" picture, anything else video). For video and audio files
        /// the duration is probed; other files get 5 s. Because the method is async void, callers
        /// return as soon as the probe starts, and the clip is added only after the probe
        /// completes.
        /// </summary>
        public async void AddMediaToTrackAt(string filePath, string trackName, double startSec)
        {
            RaiseTimelineChanged();
            var bgBrush = new SolidColorBrush(Color.FromRgb(42, 90, 160)); // Video stripe color
            var accentBrush = new SolidColorBrush(Color.FromRgb(74, 126, 199));
            if (trackName.StartsWith("A"))
            {
                bgBrush = new SolidColorBrush(Color.FromRgb(26, 74, 42)); // Audio stripe color
                accentBrush = new SolidColorBrush(Color.FromRgb(63, 173, 91));
            }
            else if (trackName.StartsWith("P"))
            {
                bgBrush = new SolidColorBrush(Color.FromRgb(58, 96, 32)); // Picture track color
                accentBrush = new SolidColorBrush(Color.FromRgb(90, 144, 64));
            }

            bool durationProbeFailed = false;
            double insertDur = 5.0;
            bool isAudioOnlyFile = SupportedVideoFormats.IsAudioFile(filePath);
            
            // Probing video clips, audio clips, and media dynamically
            if (SupportedVideoFormats.IsVideoFile(filePath) || isAudioOnlyFile)
            {
                // A probe result of 0 or less counts as failure. The clip then gets 10 s, and a
                // warning is shown once it has been added.
                double d = await FFmpegHelper.GetDurationSecondsAsync(filePath);
                if (d > 0)
                {
                    insertDur = d;
                }
                else
                {
                    // Diagnostic Fallback: 10-second default if probe fails
                    insertDur = 10.0;
                    durationProbeFailed = true;
                }
            }

            // The start actually used comes from InsertMediaWithSmartRipple, so it may differ from
            // startSec.
            double effectiveStart = InsertMediaWithSmartRipple(trackName, startSec, insertDur);

            // OriginalDuration is set equal to the inserted duration.
            var clip = new TimelineClip
            {
                Name = System.IO.Path.GetFileName(filePath),
                StartSeconds = effectiveStart,
                DurationSeconds = insertDur,
                OriginalDuration = insertDur,
                FilePath = filePath,
                Track = trackName,
                Background = bgBrush,
                Accent = accentBrush,
                IsEnabled = true,
                TransitionInType = "None",
                TransitionInDuration = 0,
                TransitionOutType = "None",
                TransitionOutDuration = 0,
                EffectName = "None",
                EffectStartOffset = 0,
                EffectDuration = -1
            };
            _clips.Add(clip);
            SelectedClip = clip;
            RedrawClips();

            // On a failed probe, the status warning appears only after the clip is already on the
            // timeline.
            if (durationProbeFailed)
            {
                var editor = FindParent<VideoEditorView>(this);
                editor?.PropertiesPanel?.SetStatusMessage("Warning: media duration could not be determined, imported with 10s fallback.");
            }
        }

        /// <summary>
        /// Opens a file picker filtered for audio on "A" tracks and for video on every other track,
        /// then inserts the chosen file at the clicked time.
        /// </summary>
        private void PromptAddMediaClipAt(string trackName, double clickSeconds)
        {
            var dialog = new OpenFileDialog
            {
                Filter = trackName.StartsWith("A") ? SupportedVideoFormats.AudioOnlyFilter : SupportedVideoFormats.VideoOnlyFilter
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no selection.
            if (dialog.ShowDialog() == true)
            {
                // AddMediaToTrackAt is async void, so this call returns before the duration probe
                // finishes and before the clip appears.
                AddMediaToTrackAt(dialog.FileName, trackName, clickSeconds);
            }
        }
    }
}
