/*
 * Handles the editor's menu commands, its undo and redo, and its reaction to resizing and
 * unloading. BuildProjectDataForSave turns live timeline state into a ProjectData snapshot whose
 * media paths are relative to the project folder. RestoreProjectState loads a JSON snapshot back
 * into the media library and timeline, and ExecuteUndo and ExecuteRedo move these JSON states
 * between _undoStack and _redoStack. Cut, copy and paste go through both the timeline's own
 * clipboard and the single _clipboardClip field. Most menu handlers forward to
 * TimelineTool.InnerTimelineControl or PreviewArea through null-conditional calls, so they do
 * nothing while either is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PeltaTix.Services;
using PeltaTix.Views;
using NAudio.Wave;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {
        /// <summary>
        /// Builds the snapshot written on save. Keyframe base values are restored first so that the
        /// collected clips hold base values, and the live preview is refreshed afterwards. The
        /// FilePath of each clip returned by the timeline is rewritten in place to a path relative
        /// to the project folder.
        /// </summary>
        private ProjectData BuildProjectDataForSave(string projectFilePath)
        {
            // With no project path, projectDir stays empty, and MakeRelativePath then returns
            // every path unchanged.
            string projectDir = !string.IsNullOrEmpty(projectFilePath) ? System.IO.Path.GetDirectoryName(projectFilePath) ?? string.Empty : string.Empty;

            // Restore the base keyframe values on all clips before collecting them
            RestoreKeyframeBaseValuesForAllClips();

            var data = new ProjectData
            {
                MediaPaths = _mediaPaths.Select(p => MakeRelativePath(projectDir, p)).ToList(),
                Clips = TimelineTool?.InnerTimelineControl?.GetClips() ?? new List<TimelineClipData>(),
                Markers = TimelineTool?.InnerTimelineControl?.GetMarkers() ?? new List<double>(),
                Timelines = TimelineTool?.InnerTimelineControl?.GetTimelinesSaveData() ?? new List<TimelineSaveData>(),
                ActiveTimelineName = TimelineTool?.InnerTimelineControl?.ActiveTimelineName ?? "Timeline 01"
            };

            // Convert all FilePaths in all timelines to relative paths
            if (data.Timelines != null)
            {
                // Null timelines, null clip lists and null clips are skipped, so a partly filled
                // timeline list still saves.
                foreach (var tl in data.Timelines)
                {
                    if (tl?.Clips != null)
                    {
                        foreach (var clip in tl.Clips)
                        {
                            if (clip != null)
                            {
                                clip.FilePath = MakeRelativePath(projectDir, clip.FilePath);
                            }
                        }
                    }
                }
            }
            else if (data.Clips != null)
            {
                // This branch covers the top-level Clips list, which is only converted when
                // Timelines is null.
                foreach (var clip in data.Clips)
                {
                    if (clip != null)
                    {
                        clip.FilePath = MakeRelativePath(projectDir, clip.FilePath);
                    }
                }
            }

            // Refresh the live preview at the playhead
            UpdateLivePreviewAtPlayhead();
            
            return data;
        }

        private static string MakeRelativePath(string baseDir, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(baseDir)) return path;
            try
            {
                // The trailing separator makes Uri treat baseDir as a folder and not as a file
                // name; see AppendSlash.
                Uri baseUri = new Uri(AppendSlash(baseDir));
                Uri fileUri = new Uri(path);
                // Paths of different schemes, such as a web URL against a file folder, can't be
                // related, so they are kept absolute.
                if (baseUri.Scheme != fileUri.Scheme) return path;
                Uri relUri = baseUri.MakeRelativeUri(fileUri);
                // MakeRelativeUri can still return an absolute URI when the two locations share
                // nothing, and such a result is kept as the original path.
                if (relUri.IsAbsoluteUri) return path;
                // The relative URI is percent-escaped, so a space would appear as %20; unescaping
                // restores the file-system spelling before the slashes are turned into the
                // platform separator.
                string relPath = Uri.UnescapeDataString(relUri.ToString());
                relPath = relPath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                // An empty relative result falls back to the bare file name, so the method never
                // returns an empty string for a non-empty path.
                return relPath.Length > 0 ? relPath : System.IO.Path.GetFileName(path);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Without a trailing separator Uri resolves against the parent folder. "C:\Proj" would
        /// then act as a file inside "C:\", and "C:\Proj\media\a.mp4" would come out as
        /// "Proj\media\a.mp4". Null or empty input is returned as is.
        /// </summary>
        private static string AppendSlash(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return dir;
            if (!dir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && !dir.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
            {
                return dir + System.IO.Path.DirectorySeparatorChar;
            }
            return dir;
        }

        /// <summary>
        /// Loads one JSON snapshot, as saved by undo or redo, into the editor. TimelineChanged is
        /// detached for the whole load so the handler does not run for changes the load itself
        /// makes, and the finally block reattaches it even when loading throws. Any exception is
        /// swallowed, so bad JSON leaves the editor as it was after the last step that succeeded.
        /// </summary>
        private void RestoreProjectState(string json)
        {
            try
            {
                if (TimelineTool?.InnerTimelineControl != null)
                    TimelineTool.InnerTimelineControl.TimelineChanged -= Timeline_TimelineChanged;

                // A JSON literal null gives a null result and nothing is changed; malformed JSON
                // throws and reaches the empty catch.
                var data = JsonSerializer.Deserialize<ProjectData>(json);
                if (data != null)
                {
                    // Paths are resolved against the current project path before _mediaPaths is
                    // refilled, so the library and timeline get paths resolved by that call and
                    // not the stored relative ones.
                    ResolveAllMediaPaths(data, _currentProjectPath ?? string.Empty, false);

                    // Replaces the media list instead of merging, so media imported after the
                    // snapshot was taken disappear from the library.
                    _mediaPaths.Clear();
                    if (data.MediaPaths != null) _mediaPaths.AddRange(data.MediaPaths);

                    RefreshMediaLibrary();

                    // Load Timelines
                    if (TimelineTool?.InnerTimelineControl != null)
                    {
                        // Snapshots without a timeline list, or with an empty one, use the older
                        // single-timeline form. Their top-level clips and markers are wrapped into
                        // one timeline named "Timeline 01" with the playhead at 0.
                        if (data.Timelines != null && data.Timelines.Count > 0)
                        {
                            TimelineTool.InnerTimelineControl.LoadTimelines(data.Timelines, data.ActiveTimelineName ?? "Timeline 01");
                        }
                        else
                        {
                            // Fallback legacy parsing
                            var legacyTl = new TimelineSaveData
                            {
                                Name = "Timeline 01",
                                Clips = data.Clips ?? new List<TimelineClipData>(),
                                Markers = data.Markers ?? new List<double>(),
                                PlayheadSeconds = 0
                            };
                            TimelineTool.InnerTimelineControl.LoadTimelines(new List<TimelineSaveData> { legacyTl }, "Timeline 01");
                        }
                        // Calls the playhead handler directly with the loaded position so
                        // everything tied to the playhead matches the restored timeline.
                        Timeline_PlayheadMoved(this, TimelineTool.InnerTimelineControl.PlayheadSeconds);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                if (TimelineTool?.InnerTimelineControl != null)
                    TimelineTool.InnerTimelineControl.TimelineChanged += Timeline_TimelineChanged;
            }
        }

        /// <summary>
        /// The top of _undoStack is the current state, so undo needs at least two entries: one to
        /// move to the redo stack and one to restore. With [S0, S1, S2] (top S2), S2 moves to redo
        /// and S1 is restored but stays on the stack. The bottom entry is never popped here.
        /// </summary>
        public void ExecuteUndo()
        {
            if (_undoStack.Count > 1)
            {
                var current = _undoStack.Pop();
                _redoStack.Push(current);
                var prev = _undoStack.Peek();
                RestoreProjectState(prev);
                PropertiesPanel?.SetStatusMessage("Undo executed.");
            }
            else
            {
                PropertiesPanel?.SetStatusMessage("Nothing to undo.");
            }
        }

        /// <summary>
        /// The popped state is pushed back onto _undoStack, so it becomes the current top that the
        /// next undo will move off again.
        /// </summary>
        public void ExecuteRedo()
        {
            if (_redoStack.Count > 0)
            {
                var next = _redoStack.Pop();
                _undoStack.Push(next);
                RestoreProjectState(next);
                PropertiesPanel?.SetStatusMessage("Redo executed.");
            }
            else
            {
                PropertiesPanel?.SetStatusMessage("Nothing to redo.");
            }
        }

        /// <summary>
        /// Copies into both clipboards before deleting, because deleting removes the selection that
        /// CopySelectedClipsToClipboard reads. With no timeline the method returns silently without
        /// a status message.
        /// </summary>
        private void ExecuteCut()
        {
            var timeline = TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                var clip = timeline.GetSelectedClipData();
                if (clip != null)
                {
                    _clipboardClip = clip;
                    timeline.CopySelectedClipsToClipboard();
                    timeline.DeleteSelectedClip();
                    PropertiesPanel?.SetStatusMessage("Cut: Clip copied to clipboard and removed.");
                }
                else
                {
                    PropertiesPanel?.SetStatusMessage("Cut failed: No clip selected.");
                }
            }
        }

        /// <summary>
        /// Like cut but without deleting. _clipboardClip holds one selected clip, and the
        /// timeline's own clipboard holds the whole selection.
        /// </summary>
        private void ExecuteCopy()
        {
            var timeline = TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                var clip = timeline.GetSelectedClipData();
                if (clip != null)
                {
                    _clipboardClip = clip;
                    timeline.CopySelectedClipsToClipboard();
                    PropertiesPanel?.SetStatusMessage("Copy: Clip copied to clipboard.");
                }
                else
                {
                    PropertiesPanel?.SetStatusMessage("Copy failed: No clip selected.");
                }
            }
        }

        /// <summary>
        /// Prefers the timeline's clipboard, which can hold several clips, and falls back to the
        /// single _clipboardClip.
        /// </summary>
        private void ExecutePaste()
        {
            var timeline = TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                if (timeline.HasClipboardClips)
                {
                    timeline.PasteClipboardClips();
                    PropertiesPanel?.SetStatusMessage("Paste: Clip pasted at playhead.");
                }
                else if (_clipboardClip != null)
                {
                    timeline.PasteClip(_clipboardClip);
                    PropertiesPanel?.SetStatusMessage("Paste: Clip pasted at playhead.");
                }
                else
                {
                    PropertiesPanel?.SetStatusMessage("Paste failed: Clipboard is empty.");
                }
            }
        }
        /// <summary>
        /// Depth-first, pre-order search of the visual tree that returns the first descendant of
        /// type T. Each child is tested before its own children, and a child's whole subtree is
        /// searched before the next sibling. parent itself is never tested, and a null parent or no
        /// match returns null.
        /// </summary>
        public static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                    return t;
                var result = FindChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        private void VideoEditorView_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Stops the playback timer and preview and saves the workspace layout when the view leaves
        /// the tree. All of it runs in one try, so an exception in an earlier step skips the later
        /// ones. For example, a failing layout save leaves the player running.
        /// </summary>
        private void VideoEditorView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _timelinePlaybackTimer?.Stop();
                PreviewArea?.PausePlayback();
                SaveActiveWorkspaceLayoutState();
                
                if (PreviewArea != null)
                {
                    PreviewArea.Player.Stop();
                }
            }
            catch { }
        }

        /// <summary>
        /// Adapts side panels and the toolbar to the new width at 900, 1150 and 1400 pixels.
        /// </summary>
        private void VideoEditorView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var w = e.NewSize.Width;
            
            // Responsive panel dimensions
            if (w < 900)
            {
                // Below 900 each side panel takes 20% of the width, but at least 100. At 800 that
                // gives 160, and at 400 the 80 is raised to 100.
                if (LeftPanelCol != null) LeftPanelCol.Width = new GridLength(Math.Max(100, w * 0.2));
                if (RightPanelCol != null) RightPanelCol.Width = new GridLength(Math.Max(100, w * 0.2));
            }
            else
            {
                // At 900 or more only panels narrower than 200 are reset, to 280 and 300, so wider
                // sizes chosen by the user are kept. An Auto GridLength has Value 1 and would also
                // be reset here.
                if (LeftPanelCol != null && LeftPanelCol.Width.Value < 200) LeftPanelCol.Width = new GridLength(280);
                if (RightPanelCol != null && RightPanelCol.Width.Value < 200) RightPanelCol.Width = new GridLength(300);
            }

            // Toolbar adaptation by width
            if (ToolbarGrid != null)
            {
                // The widest tier shows everything with full labels and the largest padding; each
                // narrower tier below gives up space step by step.
                if (w >= 1400)
                {
                    // Wide layout: show project name, workspace buttons with full names, and actions.
                    if (ColActions != null) ColActions.Width = GridLength.Auto;
                    if (ColProjectName != null) ColProjectName.Width = GridLength.Auto;
                    if (ColWorkspace != null) ColWorkspace.Width = GridLength.Auto;
                    if (ProjectNameText != null) ProjectNameText.Visibility = Visibility.Visible;
                    if (WorkspacePanel != null) WorkspacePanel.Visibility = Visibility.Visible;
                    if (ActionsPanel != null) ActionsPanel.Visibility = Visibility.Visible;
                    if (WsAudio != null) WsAudio.Content = "Audio";
                    if (WsGraphics != null) WsGraphics.Content = "Graphics";
                    if (WsText != null) WsText.Content = "Text";
                    if (WsEffects != null) WsEffects.Content = "Effects";
                    if (WsTransitions != null) WsTransitions.Content = "Transitions";
                    if (WsCaptions != null) WsCaptions.Content = "Captions";
                    if (WsFilters != null) WsFilters.Content = "Filters";
                    if (BtnExport != null)
                    {
                        BtnExport.Content = "Export";
                        BtnExport.Padding = new Thickness(12, 5, 12, 5);
                    }
                    SetMenuButtonsPadding(new Thickness(10, 5, 10, 5));
                }
                else if (w >= 1150)
                {
                    // Wide based layout: hide project name only, show workspace buttons, actions, workspace.
                    if (ColProjectName != null) ColProjectName.Width = new GridLength(0);
                    // From 1150 to 1399 the project name column is set to zero width and its text
                    // collapsed; workspace buttons keep their full labels.
                    if (ProjectNameText != null) ProjectNameText.Visibility = Visibility.Collapsed;
                    
                    if (ColWorkspace != null) ColWorkspace.Width = GridLength.Auto;
                    if (ColActions != null) ColActions.Width = GridLength.Auto;
                    if (WorkspacePanel != null) WorkspacePanel.Visibility = Visibility.Visible;
                    if (ActionsPanel != null) ActionsPanel.Visibility = Visibility.Visible;

                    if (WsAudio != null) WsAudio.Content = "Audio";
                    if (WsGraphics != null) WsGraphics.Content = "Graphics";
                    if (WsText != null) WsText.Content = "Text";
                    if (WsEffects != null) WsEffects.Content = "Effects";
                    if (WsTransitions != null) WsTransitions.Content = "Transitions";
                    if (WsCaptions != null) WsCaptions.Content = "Captions";
                    if (WsFilters != null) WsFilters.Content = "Filters";
                    if (BtnExport != null)
                    {
                        BtnExport.Content = "Export";
                        BtnExport.Padding = new Thickness(10, 5, 10, 5);
                    }
                    SetMenuButtonsPadding(new Thickness(8, 5, 8, 5));
                }
                else if (w >= 900)
                {
                    // Medium based layout: hide project name only, compact workspace buttons and actions.
                    if (ColProjectName != null) ColProjectName.Width = new GridLength(0);
                    // From 900 to 1149 the project name is hidden, and workspace buttons switch to
                    // two-letter labels with tighter padding.
                    if (ProjectNameText != null) ProjectNameText.Visibility = Visibility.Collapsed;

                    if (ColWorkspace != null) ColWorkspace.Width = GridLength.Auto;
                    if (ColActions != null) ColActions.Width = GridLength.Auto;
                    if (WorkspacePanel != null) WorkspacePanel.Visibility = Visibility.Visible;
                    if (ActionsPanel != null) ActionsPanel.Visibility = Visibility.Visible;

                    // These short labels stay on the buttons until a tier of at least 1150 sets
                    // the full names again.
                    if (WsAudio != null) WsAudio.Content = "Au";
                    if (WsGraphics != null) WsGraphics.Content = "Gr";
                    if (WsText != null) WsText.Content = "Tx";
                    if (WsEffects != null) WsEffects.Content = "Fx";
                    if (WsTransitions != null) WsTransitions.Content = "Tr";
                    if (WsCaptions != null) WsCaptions.Content = "Cp";
                    if (WsFilters != null) WsFilters.Content = "Ft";
                    if (BtnExport != null)
                    {
                        BtnExport.Content = "Export";
                        BtnExport.Padding = new Thickness(6, 4, 6, 4);
                    }
                    SetMenuButtonsPadding(new Thickness(6, 4, 6, 4));
                }
                else
                {
                    // Narrow based layout: hide project name, workspace and actions, keep only the menus
                    if (ColProjectName != null) ColProjectName.Width = new GridLength(0);
                    // Below 900 only the menus remain. Workspace buttons and Export are not
                    // relabelled here, because their panels are collapsed.
                    if (ProjectNameText != null) ProjectNameText.Visibility = Visibility.Collapsed;

                    // The column width is zeroed and the panel collapsed together so that neither
                    // keeps space in the toolbar.
                    if (ColWorkspace != null) ColWorkspace.Width = new GridLength(0);
                    if (WorkspacePanel != null) WorkspacePanel.Visibility = Visibility.Collapsed;

                    if (ColActions != null) ColActions.Width = new GridLength(0);
                    if (ActionsPanel != null) ActionsPanel.Visibility = Visibility.Collapsed;

                    SetMenuButtonsPadding(new Thickness(5, 4, 5, 4));
                }
            }
        }

        /// <summary>
        /// Applies one padding to all eight top-level menu buttons, skipping any that is null.
        /// </summary>
        private void SetMenuButtonsPadding(Thickness padding)
        {
            if (BtnMenuFile != null) BtnMenuFile.Padding = padding;
            if (BtnMenuEdit != null) BtnMenuEdit.Padding = padding;
            if (BtnMenuClip != null) BtnMenuClip.Padding = padding;
            if (BtnMenuSequence != null) BtnMenuSequence.Padding = padding;
            if (BtnMenuPlayback != null) BtnMenuPlayback.Padding = padding;
            if (BtnMenuMarkers != null) BtnMenuMarkers.Padding = padding;
            if (BtnMenuView != null) BtnMenuView.Padding = padding;
            if (BtnMenuLayout != null) BtnMenuLayout.Padding = padding;
        }
        /// <summary>
        /// File menu items call the same handlers as the matching toolbar buttons, so both take one
        /// code path.
        /// </summary>
        private void Menu_NewProject_Click(object sender, RoutedEventArgs e) => NewProject_Click(sender, e);
        private void Menu_OpenProject_Click(object sender, RoutedEventArgs e) => OpenProject_Click(sender, e);
        private void Menu_Import_Click(object sender, RoutedEventArgs e) => ImportFileButton_Click(sender, e);
        private void Menu_SaveProject_Click(object sender, RoutedEventArgs e) => SaveProject_Click(sender, e);
        private void Menu_SaveProjectAs_Click(object sender, RoutedEventArgs e) => SaveProjectAs_Click(sender, e);

        private void Menu_Undo_Click(object sender, RoutedEventArgs e) => ExecuteUndo();
        private void Menu_Redo_Click(object sender, RoutedEventArgs e) => ExecuteRedo();
        private void Menu_Cut_Click(object sender, RoutedEventArgs e) => ExecuteCut();
        private void Menu_Copy_Click(object sender, RoutedEventArgs e) => ExecuteCopy();
        private void Menu_Paste_Click(object sender, RoutedEventArgs e) => ExecutePaste();
        /// <summary>
        /// Delete and ripple delete act on the timeline's selection and do nothing when no timeline
        /// is present.
        /// </summary>
        private void Menu_Delete_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.DeleteSelectedClip();
        private void Menu_RippleDelete_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.RippleDeleteSelectedClip();

        private void Menu_Duplicate_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.DuplicateSelectedClip();
        private void Menu_Split_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.SplitClipAtPlayhead();
        private void Menu_CloseGaps_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.CloseAllGaps(null);
        private void Menu_SelectAll_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.SelectAllClips();
        private void Menu_Deselect_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.ClearSelection();
        private void Menu_FreezeFrame_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.FreezeSelectedClipAtPlayhead();
        private void Menu_ExtractAudio_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.ExtractAudioFromSelectedClip();
        private void Menu_ToggleMute_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.ToggleSelectedClipEnabled();
        private void Menu_Group_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.GroupSelectedClips();
        private void Menu_Ungroup_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.UngroupSelectedClips();
        /// <summary>
        /// Needs a selected clip; without one a message asks for a selection and nothing else
        /// happens.
        /// </summary>
        private void Menu_SpeedCurves_Click(object sender, RoutedEventArgs e)
        {
            var clip = TimelineTool?.InnerTimelineControl?.SelectedClip;
            if (clip != null) TimelineTool?.InnerTimelineControl?.PromptSpeedCurve(clip);
            else PXMessageBox.Show("Please select a clip on the timeline first.", "Clip", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Same selection rule as speed curves; the selected clip is passed to FitClipToCanvas with
        /// true.
        /// </summary>
        private void Menu_FitToScreen_Click(object sender, RoutedEventArgs e)
        {
            var clip = TimelineTool?.InnerTimelineControl?.SelectedClip;
            if (clip != null) TimelineTool?.InnerTimelineControl?.FitClipToCanvas(clip, true);
            else PXMessageBox.Show("Please select a clip on the timeline first.", "Clip", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Sets the snapping check mark from the timeline each time the menu opens. It shows
        /// checked when there is no timeline.
        /// </summary>
        private void Menu_Sequence_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (MenuItemSnapping != null)
                MenuItemSnapping.IsChecked = TimelineTool?.InnerTimelineControl?.IsSnappingEnabled ?? true;
        }

        /// <summary>
        /// Modal dialog owned by the hosting window. The canvas changes only when ShowDialog
        /// returns true; cancelling or closing it leaves the resolution as it was.
        /// </summary>
        private void Menu_CanvasSettings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CanvasAspectRatioWindow();
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                SetProjectCanvasResolution(dialog.TargetWidth, dialog.TargetHeight, dialog.AspectRatioName);
            }
        }

        private void Menu_AddTrack_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.PromptAddTrack();
        private void Menu_CleanTracks_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.RemoveEmptyTracks();
        private void Menu_Snapping_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.ToggleSnapping();
        private void Menu_ClearTimeline_Click(object sender, RoutedEventArgs e)
        {
            // Clearing asks for confirmation first, and only an explicit Yes clears the timeline.
            var res = PXMessageBox.Show("Are you sure you want to clear all clips from the timeline?", "Clear Timeline", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res == MessageBoxResult.Yes)
            {
                TimelineTool?.InnerTimelineControl?.ClearTimeline();
            }
        }

        /// <summary>
        /// Syncs the Playback menu with the preview each time it opens: the play or pause header
        /// and icon, the loop check mark, and the quality options.
        /// </summary>
        private void Menu_Playback_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            bool isPlaying = PreviewArea?.IsPlaying ?? false;
            if (MenuItemPlayPause != null)
            {
                MenuItemPlayPause.Header = isPlaying ? "Pause" : "Play";
                if (MenuItemPlayPauseIcon != null)
                    MenuItemPlayPauseIcon.Text = isPlaying ? "\uE769" : "\uE768";
            }

            if (MenuItemLoop != null)
                MenuItemLoop.IsChecked = PreviewArea?.IsLooping ?? false;

            // Quality defaults to "Full" without a preview. A value other than the three known
            // names leaves all three options unchecked.
            string quality = PreviewArea?.CurrentPlaybackQuality ?? "Full";
            if (MenuQualityFull != null) MenuQualityFull.IsChecked = quality == "Full";
            if (MenuQualityHalf != null) MenuQualityHalf.IsChecked = quality == "Half";
            if (MenuQualityQuarter != null) MenuQualityQuarter.IsChecked = quality == "Quarter";
        }

        private void Menu_PlayPause_Click(object sender, RoutedEventArgs e) => PreviewArea?.PlayPause_Click(sender, e);
        private void Menu_StepForward_Click(object sender, RoutedEventArgs e) => PreviewArea?.StepForward_Click(sender, e);
        private void Menu_StepBackward_Click(object sender, RoutedEventArgs e) => PreviewArea?.StepBack_Click(sender, e);
        private void Menu_GoToStart_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.GotoStart();
        private void Menu_GoToEnd_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.GotoEnd();
        private void Menu_Loop_Click(object sender, RoutedEventArgs e) => PreviewArea?.Loop_Click(sender, e);
        private void Menu_MuteAudio_Click(object sender, RoutedEventArgs e) => PreviewArea?.Mute_Click(sender, e);
        private void Menu_QualityFull_Click(object sender, RoutedEventArgs e) => PreviewArea?.SetPlaybackQuality("Full");
        private void Menu_QualityHalf_Click(object sender, RoutedEventArgs e) => PreviewArea?.SetPlaybackQuality("Half");
        private void Menu_QualityQuarter_Click(object sender, RoutedEventArgs e) => PreviewArea?.SetPlaybackQuality("Quarter");

        private void Menu_AddMarker_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.AddMarkerAtCurrentPlayhead();
        private void Menu_NextMarker_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.GotoNextMarker();
        private void Menu_PrevMarker_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.GotoPreviousMarker();
        private void Menu_ClearMarkers_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicit Yes removes the markers.
            var res = PXMessageBox.Show("Remove all timeline markers?", "Clear Markers", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                TimelineTool?.InnerTimelineControl?.ClearAllMarkers();
            }
        }

        /// <summary>
        /// Syncs the safe-margin and grid check marks with the preview; both show unchecked when
        /// there is no preview.
        /// </summary>
        private void Menu_View_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (MenuViewSafeMargins != null)
                MenuViewSafeMargins.IsChecked = PreviewArea?.IsSafeMarginsVisible ?? false;
            if (MenuViewGrid != null)
                MenuViewGrid.IsChecked = PreviewArea?.IsGridVisible ?? false;
        }

        /// <summary>
        /// Zoom in and zoom out use reciprocal factors (1.25 × 0.8 = 1.0).
        /// </summary>
        private void Menu_ZoomIn_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.ZoomByFactor(1.25);
        private void Menu_ZoomOut_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.ZoomByFactor(0.8);
        /// <summary>
        /// Reset sets the zoom level to 1.0 directly instead of applying a factor.
        /// </summary>
        private void Menu_ResetZoom_Click(object sender, RoutedEventArgs e) => TimelineTool?.InnerTimelineControl?.SetZoomLevel(1.0);
        private void Menu_SafeMargins_Click(object sender, RoutedEventArgs e) => PreviewArea?.ToggleSafeMargins();
        private void Menu_Grid_Click(object sender, RoutedEventArgs e) => PreviewArea?.ToggleGrid();
        private void Menu_Fullscreen_Click(object sender, RoutedEventArgs e) => PreviewArea?.ToggleFullScreen();
    }
}
