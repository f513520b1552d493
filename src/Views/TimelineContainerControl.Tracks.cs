/*
 * Saves and restores the editor's timeline tabs and their clips, and adds, removes and reorders
 * track rows at run time. The working lists `_clips`, `_markers`, `_selectedClip` and
 * `_playheadSeconds` hold the live copy of the active tab, and each entry in `_timelines` holds a
 * snapshot that is synced only when saving or loading. Each track is a pair of rows, one in
 * `TrackHeadersGrid` and one in `TracksCanvasGrid`, kept at the same row index and tracked in
 * dictionaries keyed by the track name. The first letter of a key (T, P, V, otherwise audio)
 * decides which type list it belongs to, both when tracks are restored and when they are removed.
 * Rows are ordered text, then picture, then video, with audio inserted just above the grid's last
 * row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Xml.Linq;
using NAudio.Wave;
using PeltaTix.Core;
using WpfCursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using Clipboard = System.Windows.Clipboard;
using IOPath = System.IO.Path;


using Whisper.net;
using PeltaTix.Helpers;
namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Returns serializable save data for all timeline tabs.
        /// </summary>
        public List<TimelineSaveData> GetTimelinesSaveData()
        {
            // The working lists are the live state of the active tab, so they are copied back into
            // its snapshot first; otherwise the active tab would be saved with whatever it held
            // when it was last switched to or loaded.
            if (_activeTimeline != null)
            {
                // New lists are created so later edits to `_clips` and `_markers` do not change
                // the snapshot.
                _activeTimeline.Clips = new List<TimelineClip>(_clips);
                _activeTimeline.Markers = new List<double>(_markers);
                // The selected clip is kept in the snapshot but is not part of the save data built
                // below.
                _activeTimeline.SelectedClip = _selectedClip;
                _activeTimeline.PlayheadSeconds = _playheadSeconds;
            }

            var savedList = new List<TimelineSaveData>();
            foreach (var state in _timelines)
            {
                // Clips go through `ToClipData`, and markers are copied into a fresh list so the
                // save data does not share the snapshot's list.
                savedList.Add(new TimelineSaveData
                {
                    Name = state.Name,
                    Clips = state.Clips.Select(c => ToClipData(c)).ToList(),
                    Markers = new List<double>(state.Markers),
                    PlayheadSeconds = state.PlayheadSeconds
                });
            }
            return savedList;
        }

        /// <summary>
        /// Gets the name of the currently active timeline tab.
        /// </summary>
        public string ActiveTimelineName => _activeTimeline?.Name ?? "Timeline 01";

        /// <summary>
        /// Loads multiple timelines and restores the specified active timeline tab at once.
        /// </summary>
        public void LoadTimelines(List<TimelineSaveData> timelinesData, string activeTimelineName)
        {
            // Every existing tab is discarded. Track rows are not removed here; missing ones are
            // only added as clips refer to them.
            _timelines.Clear();
            _activeTimeline = null;

            foreach (var tData in timelinesData)
            {
                var restoredClips = new List<TimelineClip>();
                foreach (var cd in tData.Clips)
                {
                    // A track named in the save data that does not exist yet is created under that
                    // exact key, with its type taken from the first letter. Example: "P3" becomes
                    // a Picture track, and "X1" or "A5" become Audio.
                    if (!_trackCanvases.ContainsKey(cd.Track))
                    {
                        AddTrack(cd.Track.StartsWith("T") ? "Text" : cd.Track.StartsWith("P") ? "Picture" : cd.Track.StartsWith("V") ? "Video" : "Audio", cd.Track);
                    }
                    // The whole file path is passed to the format checks.
                    string ext = cd.FilePath;
                    bool isAudio = PeltaTix.Helpers.SupportedVideoFormats.IsAudioFile(ext);
                    // Blue is the default for video and any other file type. Audio switches to
                    // green and images to olive, so the brushes only depend on the file type.
                    SolidColorBrush defaultFill = new(Color.FromRgb(42, 90, 160));
                    SolidColorBrush defaultStroke = new(Color.FromRgb(74, 126, 199));
                    if (isAudio)
                    {
                        defaultFill = new SolidColorBrush(Color.FromRgb(26, 74, 42));
                        defaultStroke = new SolidColorBrush(Color.FromRgb(63, 173, 91));
                    }
                    else if (PeltaTix.Helpers.SupportedVideoFormats.IsImageFile(ext))
                    {
                        defaultFill = new SolidColorBrush(Color.FromRgb(58, 96, 32));
                        defaultStroke = new SolidColorBrush(Color.FromRgb(90, 144, 64));
                    }

                    var clip = FromClipData(cd, defaultFill, defaultStroke);
                    restoredClips.Add(clip);

                    // Audio clips saved without recorded peaks have their waveform peaks extracted
                    // again. The loop does not wait for this, so clips can be drawn before their
                    // peaks exist.
                    if (isAudio)
                    {
                        if (clip.RecordedPeaks == null || clip.RecordedPeaks.Count == 0)
                        {
                            EnsurePeaksExtractedAsync(clip);
                        }
                    }
                }

                // The selection is never restored, while the playhead is taken from the save data
                // here and clamped later.
                var state = new TimelineState
                {
                    Name = tData.Name,
                    Clips = restoredClips,
                    Markers = new List<double>(tData.Markers),
                    SelectedClip = null,
                    PlayheadSeconds = tData.PlayheadSeconds
                };
                _timelines.Add(state);

                // Names are compared exactly. If several tabs share the requested name, the last
                // one wins because the assignment repeats.
                if (state.Name == activeTimelineName)
                {
                    _activeTimeline = state;
                }
            }

            // If the requested name is not found, the first tab becomes active.
            if (_activeTimeline == null && _timelines.Count > 0)
            {
                _activeTimeline = _timelines[0];
            }

            if (_activeTimeline != null)
            {
                // The active snapshot is copied into the working lists, which the drawing code
                // uses.
                _clips.Clear();
                _clips.AddRange(_activeTimeline.Clips);
                _markers.Clear();
                _markers.AddRange(_activeTimeline.Markers);
                _selectedClip = _activeTimeline.SelectedClip;
                // Clamps the saved playhead to the range from 0 to the timeline's maximum
                // duration. Example: 125.0 s with a 90 s maximum becomes 90, and -3 becomes 0.
                _playheadSeconds = Math.Max(0.0, Math.Min(_activeTimeline.PlayheadSeconds, GetMaxTimelineDuration()));
            }
            else
            {
                // When the save data has no tabs at all, the default timeline is set up instead.
                InitializeDefaultTimeline();
            }

            RedrawClips();
            DrawMarkers();
            UpdatePlayheadPosition();
            UpdateTimelineTabsUI();
            // Listeners are told the clamped playhead position, not the value that was saved.
            PlayheadMoved?.Invoke(this, _playheadSeconds);
        }

        /// <summary>
        /// Loads clips from a list of TimelineClipData.
        /// </summary>
        public void LoadClips(List<TimelineClipData> clipDataList)
        {
            // Replaces only the working lists of the current tab. `_timelines` and the active
            // snapshot stay as they were until the next save syncs them. Markers are cleared and
            // the playhead is left unchanged.
            _clips.Clear();
            // Goes through the `SelectedClip` property rather than the field, as the other
            // clearing paths here do.
            SelectedClip = null;
            _markers.Clear();

            foreach (var cd in clipDataList)
            {
                if (!_trackCanvases.ContainsKey(cd.Track))
                {
                    // Missing tracks are created with the type taken from the first letter of the
                    // key, as in `LoadTimelines`.
                    AddTrack(cd.Track.StartsWith("T") ? "Text" : cd.Track.StartsWith("P") ? "Picture" : cd.Track.StartsWith("V") ? "Video" : "Audio", cd.Track);
                }
                // Uses the same colour rules as `LoadTimelines`: blue by default, green for audio,
                // olive for images. Unlike there, no peak extraction is started.
                string ext = cd.FilePath;
                SolidColorBrush defaultFill = new(Color.FromRgb(42, 90, 160));
                SolidColorBrush defaultStroke = new(Color.FromRgb(74, 126, 199));
                if (PeltaTix.Helpers.SupportedVideoFormats.IsAudioFile(ext))
                {
                    defaultFill = new SolidColorBrush(Color.FromRgb(26, 74, 42));
                    defaultStroke = new SolidColorBrush(Color.FromRgb(63, 173, 91));
                }
                else if (PeltaTix.Helpers.SupportedVideoFormats.IsImageFile(ext))
                {
                    defaultFill = new SolidColorBrush(Color.FromRgb(58, 96, 32));
                    defaultStroke = new SolidColorBrush(Color.FromRgb(90, 144, 64));
                }

                // Audio clips loaded here keep whatever peaks their data holds, since extraction
                // is not started.
                _clips.Add(FromClipData(cd, defaultFill, defaultStroke));
            }
            RedrawClips();
            DrawMarkers();
        }

        /// <summary>
        /// Clears all clips and markers.
        /// </summary>
        public void ClearTimeline()
        {
            // The change is raised before anything is cleared. Tracks themselves stay; only clips,
            // markers, selection and the per-file thumbnail, waveform and image caches are
            // emptied.
            RaiseTimelineChanged();
            _clips.Clear();
            SelectedClip = null;
            _markers.Clear();
            _videoThumbCache.Clear();
            _waveformCache.Clear();
            _videoThumbImageCache.Clear();
            _waveformImageCache.Clear();
            _imageClipCache.Clear();
            // Clearing `_generatingStrips` forgets which files were marked as having strips
            // generated.
            _generatingStrips.Clear();
            RedrawClips();
            DrawMarkers();
        }

        /// <summary>
        /// Removes timeline clips that use the specified media file.
        /// Returns the number of removed clips.
        /// </summary>
        public int RemoveClipsByFilePath(string filePath)
        {
            // A null, empty or whitespace-only path returns 0 without raising a change.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return 0;
            }

            // Paths match ignoring case, so "C:\A.mp4" and "c:\a.MP4" both match. The matches are
            // copied into a list because `_clips` is changed inside the loop.
            var matchingClips = _clips
                .Where(c => string.Equals(c.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // When nothing matches, the method returns without raising a change or redrawing.
            if (matchingClips.Count == 0)
            {
                return 0;
            }

            // Raised once, before any clip is removed, however many clips match.
            RaiseTimelineChanged();

            foreach (var clip in matchingClips)
            {
                _clips.Remove(clip);
                // A removed clip is dropped from the multi-selection as well as from the single
                // selection, so neither keeps a clip that is no longer on the timeline.
                _selectedClips.Remove(clip);
                if (ReferenceEquals(_selectedClip, clip))
                {
                    SelectedClip = null;
                }
            }

            // Cache entries are removed using the path exactly as passed in.
            _videoThumbCache.Remove(filePath);
            _waveformCache.Remove(filePath);
            _videoThumbImageCache.Remove(filePath);
            _waveformImageCache.Remove(filePath);
            _imageClipCache.Remove(filePath);
            _generatingStrips.Remove(filePath);

            RedrawClips();
            // The count comes from the list of matches made before removal. Example: three clips
            // using the file gives 3.
            return matchingClips.Count;
        }

        /// <summary>
        /// Opens the add track context menu.
        /// </summary>
        public void PromptAddTrack()
        {
            // The menu has no placement target and is opened at once. Each item calls `AddTrack`
            // with only a type, so the name is generated automatically.
            var contextMenu = new ContextMenu { Style = TryFindResource("ModernContextMenuStyle") as Style };
            var textTrackMenuItem = new MenuItem { Header = "Add Text Track" };
            var pictureTrackMenuItem = new MenuItem { Header = "Add Picture Track" };
            var videoTrackMenuItem = new MenuItem { Header = "Add Video Track" };
            var audioTrackMenuItem = new MenuItem { Header = "Add Audio Track" };

            textTrackMenuItem.Click += (s, e) => AddTrack("Text");
            pictureTrackMenuItem.Click += (s, e) => AddTrack("Picture");
            videoTrackMenuItem.Click += (s, e) => AddTrack("Video");
            audioTrackMenuItem.Click += (s, e) => AddTrack("Audio");

            contextMenu.Items.Add(textTrackMenuItem);
            contextMenu.Items.Add(pictureTrackMenuItem);
            contextMenu.Items.Add(videoTrackMenuItem);
            contextMenu.Items.Add(audioTrackMenuItem);
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Adds a new text, picture, video or audio track dynamically.
        /// </summary>
        public void AddTrack(string type, string customName = null)
        {
            // Raised before the name is checked, so it also fires when a custom name that already
            // exists makes the method return early.
            RaiseTimelineChanged();
            
            // Default names are the type letter plus the current count of that type plus one.
            // Example: two video tracks give "V3".
            string trackName = customName ?? (type switch 
            {
                "Text" => $"T{_textTracks.Count + 1}",
                "Picture" => $"P{_pictureTracks.Count + 1}",
                "Video" => $"V{_videoTracks.Count + 1}",
                _ => $"A{_audioTracks.Count + 1}"
            });

            // A custom name that already exists adds nothing. A generated name that collides is
            // replaced by the lowest free number from 2 upward. Example: audio tracks A1, A2 and
            // A4 give a count of 3, so "A4" collides and the search settles on "A3".
            if (_trackCanvases.ContainsKey(trackName))
            {
                if (customName != null) return;
                char prefix = trackName[0];
                int i = 2;
                while (_trackCanvases.ContainsKey($"{prefix}{i}")) i++;
                trackName = $"{prefix}{i}";
            }

            // Sets the row where the new track goes. Text always goes in row 1, so each new text
            // track sits above the older ones. Picture goes after every text track, video after
            // text and picture, and audio just above the last row.
            int targetRow;
            if (type == "Text")
            {
                // Example: with T1 in row 1, adding T2 puts T2 in row 1 and moves T1 to row 2.
                targetRow = 1;
                _textTracks.Add(trackName);
            }
            else if (type == "Picture")
            {
                targetRow = 1 + _textTracks.Count;
                _pictureTracks.Add(trackName);
            }
            else if (type == "Video")
            {
                targetRow = 1 + _textTracks.Count + _pictureTracks.Count;
                _videoTracks.Add(trackName);
            }
            else
            {
                // The count is read before the new row is inserted, so audio lands just above the
                // grid's final row and after the audio tracks already there.
                targetRow = TracksCanvasGrid.RowDefinitions.Count - 1;
                _audioTracks.Add(trackName);
            }

            // Shift existing controls down
            ShiftGridRows(TrackHeadersGrid, targetRow, 1);
            // Children at or below the target row are moved down in both grids before the row is
            // inserted. This keeps the new row empty and keeps the header and canvas grids aligned
            // row for row.
            ShiftGridRows(TracksCanvasGrid, targetRow, 1);

            // Create physical row definitions
            var headerRowDef = new RowDefinition { Height = new GridLength(type == "Video" ? 48 : 40) };
            // Video rows are 48 high and the others 40, the same heights used for the canvas
            // below.
            var canvasRowDef = new RowDefinition { Height = new GridLength(type == "Video" ? 48 : 40) };

            // Insert row definitions
            TrackHeadersGrid.RowDefinitions.Insert(targetRow, headerRowDef);
            TracksCanvasGrid.RowDefinitions.Insert(targetRow, canvasRowDef);

            // Update overlay spans
            int totalRows = TracksCanvasGrid.RowDefinitions.Count;
            // The overlays are stretched over the new row count so selection and playhead drawing
            // covers every track.
            if (SelectionOverlayCanvas != null)
                Grid.SetRowSpan(SelectionOverlayCanvas, totalRows);
            if (PlayheadCanvas != null)
                Grid.SetRowSpan(PlayheadCanvas, totalRows);

            // The dictionaries are keyed by the track name.
            _headerRows[trackName] = headerRowDef;
            _canvasRows[trackName] = canvasRowDef;

            // 1. Create Header UI
            var headerBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 63)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4, 0, 4, 0)
            };
            // Resource references are used rather than fixed brushes, so the header follows later
            // resource changes.
            headerBorder.SetResourceReference(Border.BackgroundProperty, type == "Video" ? "PPro_PanelHeaderBrush" : "PPro_SurfaceBrush");
            headerBorder.SetResourceReference(Border.BorderBrushProperty, "PPro_BorderBrush");
            _headerBorders[trackName] = headerBorder;

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Toggle Mute/Hide
            var toggleMuteBtn = new ToggleButton
            {
                IsChecked = true,
                Style = TryFindResource("PPro_ToggleButtonStyle") as Style,
                Width = 18,
                Height = 18,
                Padding = new Thickness(0),
                Tag = trackName,
                Content = new TextBlock { Text = type == "Audio" ? "\uE767" : "\uE7B3", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 9 }
            };
            // Audio tracks get a mute toggle and every other type a hide toggle. Both start
            // checked, and the Tag holds the key the track had when it was created.
            if (type == "Audio")
                toggleMuteBtn.Click += TrackToggleMute_Click;
            else
                toggleMuteBtn.Click += TrackToggleHide_Click;
            Grid.SetColumn(toggleMuteBtn, 0);
            headerGrid.Children.Add(toggleMuteBtn);

            // Track Name & icon
            var headerText = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            string trackIconGlyph = type switch
            {
                "Text" => "\uE8D2",
                "Picture" => "\uE724",
                "Video" => "\uE714",
                _ => "\uE8D6"
            };
            // Picks the icon colour resource: video, audio and picture each have their own brush,
            // and text falls to the blue default.
            string trackIconResource = type switch
            {
                "Video" => "PPro_TextPrimaryBrush",
                "Audio" => "PPro_TextSecondaryBrush",
                "Picture" => "PPro_OrangeBrush",
                _ => "PPro_BlueBrush"
            };
            var trackIcon = new TextBlock
            {
                Text = trackIconGlyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Margin = new Thickness(0, 0, 4, 0)
            };
            trackIcon.SetResourceReference(TextBlock.ForegroundProperty, trackIconResource);
            headerText.Children.Add(trackIcon);

            // The header shows the display name, while the lambdas and Tags below use the key,
            // which a rename updates.
            var nameTextBlock = new TextBlock
            {
                Text = GetTrackDisplayName(trackName),
                FontSize = type == "Video" ? 12 : 11,
                FontWeight = FontWeights.Bold
            };
            nameTextBlock.SetResourceReference(TextBlock.ForegroundProperty, type == "Video" ? "PPro_TextPrimaryBrush" : "PPro_TextSecondaryBrush");
            headerText.Children.Add(nameTextBlock);
            Grid.SetColumn(headerText, 1);
            headerGrid.Children.Add(headerText);

            // Toggle Lock
            var toggleLockBtn = new ToggleButton
            {
                Style = TryFindResource("PPro_ToggleButtonStyle") as Style,
                Width = 18,
                Height = 18,
                Tag = trackName,
                Content = new TextBlock { Text = "\uE72E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 9 }
            };
            // Lock state is handled by `TrackToggleLock_Click`, which is told which track it is
            // for through the Tag.
            toggleLockBtn.Click += TrackToggleLock_Click;
            Grid.SetColumn(toggleLockBtn, 2);
            headerGrid.Children.Add(toggleLockBtn);

            // Delete Track Button (X)
            var deleteTrackBtn = new Button
            {
                Style = TryFindResource("PPro_ToolbarIconStyle") as Style,
                Width = 18,
                Height = 18,
                Padding = new Thickness(0),
                Margin = new Thickness(2, 0, 0, 0),
                Tag = trackName,
                Content = new TextBlock 
                { 
                    Text = "\uE74D", 
                    FontFamily = new FontFamily("Segoe MDL2 Assets"), 
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 102, 102))
                },
                ToolTip = "Delete Track"
            };
            // Looks up the header's current key, so deleting still targets this track after a rename.
            deleteTrackBtn.Click += (s, e) => DeleteTrack(CurrentTrackKey(headerBorder, trackName));
            // The delete button sits in the last, auto-sized column, after the lock toggle.
            Grid.SetColumn(deleteTrackBtn, 3);
            headerGrid.Children.Add(deleteTrackBtn);

            headerBorder.Child = headerGrid;
            // The header takes the same row index as the canvas placed below.
            Grid.SetRow(headerBorder, targetRow);
            Grid.SetColumn(headerBorder, 0);
            TrackHeadersGrid.Children.Add(headerBorder);

            // Track right-click context menu
            var trackMenu = new ContextMenu { Style = TryFindResource("ModernContextMenuStyle") as Style };
            // The menu header text is built from the key at creation time. The actions below look
            // up the current key when clicked.
            var renameBtn = new MenuItem { Header = "Rename Track (" + trackName + ")..." };
            renameBtn.Click += (s, e) => PromptRenameTrack(CurrentTrackKey(headerBorder, trackName));
            var moveUpBtn = new MenuItem { Header = "Move Track Up" };
            moveUpBtn.Click += (s, e) => MoveTrack(CurrentTrackKey(headerBorder, trackName), true);
            var moveDownBtn = new MenuItem { Header = "Move Track Down" };
            moveDownBtn.Click += (s, e) => MoveTrack(CurrentTrackKey(headerBorder, trackName), false);
            
            trackMenu.Items.Add(renameBtn);
            trackMenu.Items.Add(moveUpBtn);
            trackMenu.Items.Add(moveDownBtn);
            
            // The context menu is attached to the header border only. The canvas has its own
            // right-click handler.
            headerBorder.ContextMenu = trackMenu;

            // 2. Create Canvas UI
            var canvas = new Canvas
            {
                MinWidth = 0,
                Height = type == "Video" ? 48 : 40,
                AllowDrop = true
            };
            // Drag-and-drop and mouse handling are wired per canvas, so each track receives its
            // own drops and clicks.
            canvas.DragOver += TrackCanvas_DragOver;
            canvas.Drop += TrackCanvas_Drop;
            canvas.MouseLeftButtonDown += TrackCanvas_MouseLeftButtonDown;
            canvas.MouseRightButtonDown += TrackCanvas_MouseRightButtonDown;

            canvas.SetResourceReference(Panel.BackgroundProperty, type switch
            {
                "Text" => "SurfaceBrush",
                "Picture" => "VideoTrackV2Brush",
                "Video" => "VideoTrackV1Brush",
                _ => "AudioTrackA1Brush"
            });

            Grid.SetRow(canvas, targetRow);
            Grid.SetColumn(canvas, 1);
            TracksCanvasGrid.Children.Add(canvas);
            // Registering the canvas in `_trackCanvases` is what later code uses to find the track
            // and to test whether it exists.
            _trackCanvases[trackName] = canvas;

            // Applies the lock, hide or mute state for the new key, then redraws so clips can
            // appear on the new row.
            UpdateTrackVisualState(trackName);
            RedrawClips();
        }

        /// <summary>
        /// Moves every child whose row is at or after `startRow` by `amount`. It is called with +1
        /// before a row is inserted and with -1, starting one row below, after a row is removed.
        /// Example: removing row 3 moves the children in rows 4 and 5 to rows 3 and 4.
        /// </summary>
        private void ShiftGridRows(Grid grid, int startRow, int amount)
        {
            foreach (UIElement el in grid.Children)
            {
                int r = Grid.GetRow(el);
                if (r >= startRow)
                {
                    Grid.SetRow(el, r + amount);
                }
            }
        }

        /// <summary>
        /// Removes every custom track that holds no clips, without asking first.
        /// </summary>
        public void RemoveEmptyTracks()
        {
            // Names are gathered first and removed afterwards, because removing entries from
            // `_trackCanvases` while enumerating it would throw.
            var tracksToRemove = new List<string>();
            foreach (var kvp in _trackCanvases)
            {
                string tName = kvp.Key;
                // These six default names are never removed, even when empty.
                if (tName == "V1" || tName == "V2" || tName == "P1" || tName == "T1" || tName == "A1" || tName == "A2") continue;
                
                bool hasClips = false;
                foreach (var clip in _clips)
                {
                    if (clip.Track == tName) { hasClips = true; break; }
                }
                if (!hasClips)
                {
                    tracksToRemove.Add(tName);
                }
            }

            // When nothing qualifies, a status message is shown and no change is raised.
            if (tracksToRemove.Count == 0)
            {
                var view = FindParent<VideoEditorView>(this);
                view?.PropertiesPanel?.SetStatusMessage("No empty custom tracks to remove.");
                return;
            }

            RaiseTimelineChanged();

            foreach (var tName in tracksToRemove)
            {
                var canvas = _trackCanvases[tName];
                // The row is read from the canvas on each pass, so earlier removals and their row
                // shifts are already taken into account.
                int row = Grid.GetRow(canvas);

                // Remove Canvas
                TracksCanvasGrid.Children.Remove(canvas);
                _trackCanvases.Remove(tName);

                // Remove Header
                UIElement headerElement = null;
                // The header is found as the first header child in the same row, relying on header
                // and canvas rows staying aligned.
                foreach (UIElement el in TrackHeadersGrid.Children)
                {
                    if (Grid.GetRow(el) == row)
                    {
                        headerElement = el;
                        break;
                    }
                }
                if (headerElement != null)
                    TrackHeadersGrid.Children.Remove(headerElement);

                // Remove row definition
                TrackHeadersGrid.RowDefinitions.RemoveAt(row);
                TracksCanvasGrid.RowDefinitions.RemoveAt(row);

                // Shift rows in grids
                ShiftGridRows(TrackHeadersGrid, row + 1, -1);
                ShiftGridRows(TracksCanvasGrid, row + 1, -1);

                // Update overlays only row span, not column span
                int totalRows = TracksCanvasGrid.RowDefinitions.Count;
                if (SelectionOverlayCanvas != null)
                    Grid.SetRowSpan(SelectionOverlayCanvas, totalRows);
                if (PlayheadCanvas != null)
                    Grid.SetRowSpan(PlayheadCanvas, totalRows);

                // Cleanup tracking dictionaries
                _headerRows.Remove(tName);
                _canvasRows.Remove(tName);
                _headerBorders.Remove(tName);
                // Lock, hide and mute state for the name is removed too, so a track added later
                // under the same name starts fresh.
                _lockedTracks.Remove(tName);
                _hiddenTracks.Remove(tName);
                _mutedTracks.Remove(tName);
                // The type list is chosen by the first letter, matching how `AddTrack` names
                // tracks.
                if (tName.StartsWith("T")) _textTracks.Remove(tName);
                else if (tName.StartsWith("P")) _pictureTracks.Remove(tName);
                else if (tName.StartsWith("V")) _videoTracks.Remove(tName);
                else _audioTracks.Remove(tName);
            }

            RedrawClips();
            var viewRef = FindParent<VideoEditorView>(this);
            viewRef?.PropertiesPanel?.SetStatusMessage($"Removed {tracksToRemove.Count} empty track(s).");
        }

        /// <summary>
        /// Deletes one track and its clips after asking for confirmation. The name is expected to
        /// be the current key.
        /// </summary>
        public void DeleteTrack(string trackName)
        {
            // Default tracks are refused with a status message, before the track is even checked
            // to exist.
            if (trackName == "V1" || trackName == "V2" || trackName == "P1" || trackName == "T1" || trackName == "A1" || trackName == "A2") 
            {
                var view = FindParent<VideoEditorView>(this);
                view?.PropertiesPanel?.SetStatusMessage("Cannot delete default tracks.");
                return;
            }

            // An unknown name returns silently, without a prompt.
            if (!_trackCanvases.ContainsKey(trackName)) return;

            // Anything but Yes cancels, and nothing has changed by that point.
            if (PXMessageBox.Show($"Are you sure you want to delete track '{trackName}' and all its clips?", "Delete Track", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Raised before the clips and the row are removed.
            RaiseTimelineChanged();

            // Remove clips on this track
            var clipsToRemove = _clips.Where(c => c.Track == trackName).ToList();
            foreach (var clip in clipsToRemove)
            {
                _clips.Remove(clip);
                _selectedClips.Remove(clip);
                if (ReferenceEquals(_selectedClip, clip))
                    SelectedClip = null;
            }

            // Remove track canvases and headers
            var canvas = _trackCanvases[trackName];
            // The row is read from the canvas because the index may have shifted since the track
            // was added.
            int row = Grid.GetRow(canvas);

            // Remove Canvas
            TracksCanvasGrid.Children.Remove(canvas);
            _trackCanvases.Remove(trackName);

            // Remove Header
            UIElement headerElement = null;
            foreach (UIElement el in TrackHeadersGrid.Children)
            {
                if (Grid.GetRow(el) == row)
                {
                    headerElement = el;
                    break;
                }
            }
            if (headerElement != null)
                TrackHeadersGrid.Children.Remove(headerElement);

            // Remove row definition
            TrackHeadersGrid.RowDefinitions.RemoveAt(row);
            TracksCanvasGrid.RowDefinitions.RemoveAt(row);

            // Shift rows in grids
            ShiftGridRows(TrackHeadersGrid, row + 1, -1);
            ShiftGridRows(TracksCanvasGrid, row + 1, -1);

            // Update overlays only row span, not column span
            int totalRows = TracksCanvasGrid.RowDefinitions.Count;
            if (SelectionOverlayCanvas != null)
                Grid.SetRowSpan(SelectionOverlayCanvas, totalRows);
            if (PlayheadCanvas != null)
                Grid.SetRowSpan(PlayheadCanvas, totalRows);

            // Cleanup tracking dictionaries
            _headerRows.Remove(trackName);
            _canvasRows.Remove(trackName);
            _headerBorders.Remove(trackName);
            _lockedTracks.Remove(trackName);
            _hiddenTracks.Remove(trackName);
            _mutedTracks.Remove(trackName);
            if (trackName.StartsWith("T")) _textTracks.Remove(trackName);
            else if (trackName.StartsWith("P")) _pictureTracks.Remove(trackName);
            else if (trackName.StartsWith("V")) _videoTracks.Remove(trackName);
            else _audioTracks.Remove(trackName);

            RedrawClips();
            var viewRef = FindParent<VideoEditorView>(this);
            viewRef?.PropertiesPanel?.SetStatusMessage($"Track '{trackName}' deleted.");
        }

        /// <summary>
        /// Gets the selected clip's data.
        /// </summary>
        public TimelineClipData GetSelectedClipData()
        {
            // Returns null when nothing is selected. Only the single selected clip is converted,
            // not the multi-selection.
            if (_selectedClip == null) return null;
            return ToClipData(_selectedClip);
        }
    }
}
