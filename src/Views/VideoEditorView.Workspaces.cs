/*
 * Keeps the editor's panel layout in step across workspace tabs and feeds imported media into the
 * library and the timeline. Layout edits go into _layoutSettings.WorkspaceTabs and are then
 * persisted through SaveLayoutSettings. Before a workspace switch applies the target tab's stored
 * config, the live grid sizes and visibilities are first copied into every tab. Media arrives by
 * drag-drop, the file dialog or an external call, is de-duplicated against _mediaPaths, refreshes
 * the library and is appended to the timeline. Removal drops it from the list, from timeline clips
 * and from the preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PeltaTix.Services;
using PeltaTix.Helpers;
using System.Text.Json;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {
        /// <summary>
        /// Applies pixel sizes to the two side columns and the timeline row, skipping any grid part
        /// that is null, then writes the same values into every workspace tab before persisting.
        /// For example, (300, 320, 280) leaves every tab storing 300/320/280, so a later workspace
        /// switch restores these sizes rather than older per-tab ones.
        /// </summary>
        private void SetLayoutDimensions(double leftWidth, double rightWidth, double timelineHeight)
        {
            if (LeftPanelCol != null)
            {
                LeftPanelCol.Width = new GridLength(leftWidth);
            }
            if (RightPanelCol != null)
            {
                RightPanelCol.Width = new GridLength(rightWidth);
            }
            if (TimelineRow != null)
            {
                TimelineRow.Height = new GridLength(timelineHeight);
            }

            // Bake these dimensions into all workspaces so switching never resets them
            foreach (var ws in _layoutSettings.WorkspaceTabs)
            {
                ws.LeftWidth = leftWidth;
                ws.RightWidth = rightWidth;
                ws.TimelineHeight = timelineHeight;
            }
            // Persisting after the loop means the saved settings already contain the values
            // written into the tabs.
            SaveLayoutSettings();
        }

        /// <summary>
        /// Copies the live grid sizes, panel visibilities and left-panel content into every entry
        /// of WorkspaceTabs, not just one, then persists the settings.
        /// </summary>
        private void SaveActiveWorkspaceLayoutStateWithName(string wsName)
        {
            // Capture exact current absolute widths and heights
            double leftW = (LeftPanelCol != null && LeftPanelCol.Width.GridUnitType == GridUnitType.Pixel) ? LeftPanelCol.Width.Value : -1;
            // A size is captured only when its unit is Pixel; Star or Auto sizing, or a missing
            // grid part, yields -1, which the loop below treats as "keep the stored value".
            double rightW = (RightPanelCol != null && RightPanelCol.Width.GridUnitType == GridUnitType.Pixel) ? RightPanelCol.Width.Value : -1;
            double timelineH = (TimelineRow != null && TimelineRow.Height.GridUnitType == GridUnitType.Pixel) ? TimelineRow.Height.Value : -1;

            // Only Visibility.Visible counts as shown; Hidden, Collapsed or a null border all
            // record false.
            bool isLeftVisible = LeftPanelBorder != null && LeftPanelBorder.Visibility == Visibility.Visible;
            bool isRightVisible = RightPanelBorder != null && RightPanelBorder.Visibility == Visibility.Visible;
            bool isTimelineVisible = TimelineBorder != null && TimelineBorder.Visibility == Visibility.Visible;

            // The left panel's content is inferred from the border's grid column: column 0 means
            // "Project" and any other column means "Properties"; "Project" is also kept when the
            // border is null.
            string leftContent = "Project";
            if (LeftPanelBorder != null)
            {
                leftContent = Grid.GetColumn(LeftPanelBorder) == 0 ? "Project" : "Properties";
            }

            foreach (var ws in _layoutSettings.WorkspaceTabs)
            {
                // Only positive sizes overwrite, so a -1 or a zero size leaves the tab's existing
                // value alone, while visibility flags and left content are always overwritten.
                if (leftW > 0) ws.LeftWidth = leftW;
                if (rightW > 0) ws.RightWidth = rightW;
                if (timelineH > 0) ws.TimelineHeight = timelineH;
                ws.IsLeftVisible = isLeftVisible;
                ws.IsRightVisible = isRightVisible;
                ws.IsTimelineVisible = isTimelineVisible;
                ws.LeftPanelContent = leftContent;
            }

            SaveLayoutSettings();
        }

        private void SaveActiveWorkspaceLayoutState()
        {
            // Resolves the checked workspace radio button to a name, then passes it to the save
            // routine.
            string wsName = GetActiveWorkspaceName();
            SaveActiveWorkspaceLayoutStateWithName(wsName);
        }

        /// <summary>
        /// Asks for a layout name and, on confirmation with a non-blank name, stores the current
        /// sizes as a custom layout.
        /// </summary>
        private void SaveCurrentPanelLayout()
        {
            var parentWin = Window.GetWindow(this);
            var saveDialog = new SaveLayoutWindow { Owner = parentWin };

            if (saveDialog.ShowDialog() == true)
            {
                string name = saveDialog.LayoutName;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Reads Value whatever the unit type is; the 300/320/280 fallbacks apply only
                    // when the grid part itself is null.
                    double lw = LeftPanelCol != null ? LeftPanelCol.Width.Value : 300;
                    double rw = RightPanelCol != null ? RightPanelCol.Width.Value : 320;
                    double th = TimelineRow != null ? TimelineRow.Height.Value : 280;

                    // Remove existing config with same name
                    _layoutSettings.CustomLayouts.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                    // Save it
                    _layoutSettings.CustomLayouts.Add(new SavedLayoutConfig
                    {
                        Name = name,
                        LeftWidth = lw,
                        RightWidth = rw,
                        TimelineHeight = th
                    });

                    // Persisting happens before the status message, so the message appears only
                    // after the write has been issued.
                    SaveLayoutSettings();
                    PropertiesPanel?.SetStatusMessage($"Layout '{name}' saved successfully.");
                }
            }
        }

        /// <summary>
        /// Edits workspace tabs through a dialog that works on copies, so cancelling leaves
        /// _layoutSettings unchanged.
        /// </summary>
        private void OpenEditWorkspacesDialog()
        {
            var parentWin = Window.GetWindow(this);
            var originalTabs = new List<WorkspaceItemConfig>();
            foreach (var t in _layoutSettings.WorkspaceTabs)
            {
                // Stickers and Graphics tabs (case-insensitive) are kept out of the dialog, and
                // any that come back in its result are removed again after it closes.
                if (t.Name.Equals("Stickers", StringComparison.OrdinalIgnoreCase) ||
                    t.Name.Equals("Graphics", StringComparison.OrdinalIgnoreCase))
                    continue;

                originalTabs.Add(new WorkspaceItemConfig
                {
                    Name = t.Name,
                    IsVisible = t.IsVisible,
                    LeftWidth = t.LeftWidth,
                    RightWidth = t.RightWidth,
                    TimelineHeight = t.TimelineHeight,
                    IsLeftVisible = t.IsLeftVisible,
                    IsRightVisible = t.IsRightVisible,
                    IsTimelineVisible = t.IsTimelineVisible,
                    LeftPanelContent = t.LeftPanelContent
                });
            }

            var dialog = new EditLayoutsWindow(originalTabs)
            {
                Owner = parentWin
            };

            if (dialog.ShowDialog() == true)
            {
                // The dialog's list replaces the settings list wholesale rather than being merged
                // into it.
                _layoutSettings.WorkspaceTabs = dialog.WorkspaceConfigs;
                _layoutSettings.WorkspaceTabs.RemoveAll(x =>
                    x.Name.Equals("Stickers", StringComparison.OrdinalIgnoreCase) ||
                    x.Name.Equals("Graphics", StringComparison.OrdinalIgnoreCase));

                // Saving happens before the height clamp below, so the persisted file keeps the
                // dialog's heights until the next save.
                SaveLayoutSettings();

                if (_layoutSettings.WorkspaceTabs != null)
                {
                    foreach (var w in _layoutSettings.WorkspaceTabs)
                    {
                        // Heights under 330 are raised to 350 for the applied layout, e.g. 280
                        // becomes 350, while 330 itself stays 330.
                        if (w.TimelineHeight < 330)
                            w.TimelineHeight = 350;
                    }
                }

                ApplyWorkspaceTabsConfig(_layoutSettings.WorkspaceTabs);
                PropertiesPanel?.SetStatusMessage("Workspace layout customized.");
            }
        }

        private void Menu_Layout_Click(object sender, RoutedEventArgs e)
        {
            if (BtnMenuLayout != null)
            {
                // The submenu-opened handler runs first so its contents are prepared before the
                // open state is toggled.
                Menu_Layout_SubmenuOpened(sender, e);
                BtnMenuLayout.IsSubmenuOpen = !BtnMenuLayout.IsSubmenuOpen;
            }
        }

        private string GetActiveWorkspaceName()
        {
            // Buttons are checked in a fixed order and the first checked one wins; both WsGraphics
            // and WsFilters report "Filters", which is also the result when none is checked.
            if (WsAudio != null && WsAudio.IsChecked == true) return "Audio";
            if (WsGraphics != null && WsGraphics.IsChecked == true) return "Filters";
            if (WsText != null && WsText.IsChecked == true) return "Text";
            if (WsEffects != null && WsEffects.IsChecked == true) return "Effects";
            if (WsTransitions != null && WsTransitions.IsChecked == true) return "Transitions";
            if (WsCaptions != null && WsCaptions.IsChecked == true) return "Captions";
            if (WsFilters != null && WsFilters.IsChecked == true) return "Filters";

            return "Filters"; // default
        }

        /// <summary>
        /// Saves the current layout, checks the matching radio button, then applies the target
        /// tab's stored layout if one exists.
        /// </summary>
        public void SwitchToWorkspace(string wsName)
        {
            // Auto-save current layout state before switching workspace
            SaveActiveWorkspaceLayoutState();

            // Find the radio button corresponding to this workspace
            RadioButton targetRb = null;
            // These comparisons are case-sensitive, unlike the Find below, and "Graphics" selects
            // the Filters button; a name with no button is passed straight to the properties panel
            // instead.
            if (wsName == "Audio") targetRb = WsAudio;
            else if (wsName == "Graphics") targetRb = WsFilters;
            else if (wsName == "Text") targetRb = WsText;
            else if (wsName == "Effects") targetRb = WsEffects;
            else if (wsName == "Transitions") targetRb = WsTransitions;
            else if (wsName == "Captions") targetRb = WsCaptions;
            else if (wsName == "Filters") targetRb = WsFilters;

            if (targetRb != null)
            {
                targetRb.IsChecked = true;
            }
            else
            {
                PropertiesPanel?.SwitchWorkspace(wsName);
            }

            // Find and apply the saved Grid row/col dimensions and panel visibilities
            var cfg = _layoutSettings.WorkspaceTabs.Find(x => x.Name.Equals(wsName, StringComparison.OrdinalIgnoreCase));
            // A name with no entry in WorkspaceTabs leaves the grid as it is.
            if (cfg != null)
            {
                ApplyWorkspaceLayoutConfig(cfg);
            }
        }

        /// <summary>
        /// Handles workspace radio buttons, deriving the workspace name from the control name by
        /// stripping a "Ws" prefix, e.g. WsAudio becomes "Audio".
        /// </summary>
        private void Workspace_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio)
            {
                string ws = radio.Name;
                if (ws.StartsWith("Ws"))
                    ws = ws.Substring(2);

                // If switching from a different workspace, save the old workspace's
                // current panel widths/visibility BEFORE loading the new one's layout
                if (!string.IsNullOrEmpty(_lastActiveWorkspaceName) &&
                    !_lastActiveWorkspaceName.Equals(ws, StringComparison.OrdinalIgnoreCase))
                {
                    // Skipped on the first selection, when no name is tracked, and on reselecting
                    // the same name (case-insensitive). Because the save writes into every tab,
                    // the config found below already holds these values.
                    SaveActiveWorkspaceLayoutStateWithName(_lastActiveWorkspaceName);
                }
                // The tracked name is updated only after the previous layout has been saved, so
                // that save still sees the old workspace's name.
                _lastActiveWorkspaceName = ws;

                // Find and apply the saved Grid row/col dimensions and panel visibilities
                var cfg = _layoutSettings.WorkspaceTabs.Find(x => x.Name.Equals(ws, StringComparison.OrdinalIgnoreCase));
                if (cfg != null)
                {
                    ApplyWorkspaceLayoutConfig(cfg);
                }

                // The properties panel is switched after the layout is applied, using the stripped
                // name.
                PropertiesPanel?.SwitchWorkspace(ws);
            }
        }

        private void ToolsSidebar_ToolSelected(string toolName)
        {
            // Blank or whitespace tool names are ignored.
            if (string.IsNullOrWhiteSpace(toolName)) return;
            PropertiesPanel?.ShowPropertiesForTool(toolName);
        }

        private void ImportFromLibraryRequested()
        {
            // Open the file-import dialogue
            ImportFileButton_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Adds dropped files that exist on disk and are not already in _mediaPaths (List.Contains,
        /// which is case-sensitive), refreshes the library, then appends only the new files to the
        /// timeline in one awaited batch.
        /// </summary>
        private async void ToolsSidebar_FilesDropped(string[] files)
        {
            if (files == null || files.Length == 0) return;

            // Prompt for canvas aspect ratio on first asset upload/drop
            if (!HasPromptedCanvasAspectRatio)
            {
                // The aspect-ratio prompt runs before any file is added.
                PromptCanvasAspectRatioOnFirstDrop();
            }

            var uniqueFiles = new List<string>();
            foreach (var f in files)
            {
                // Each accepted file is added to _mediaPaths immediately, so a path dropped twice
                // in one batch is taken once.
                if (File.Exists(f) && !_mediaPaths.Contains(f))
                {
                    _mediaPaths.Add(f);
                    uniqueFiles.Add(f);
                }
            }

            // The library is refreshed even when every file was skipped.
            RefreshMediaLibrary();

            if (uniqueFiles.Count > 0)
            {
                var timeline = TimelineTool?.InnerTimelineControl;
                if (timeline != null)
                {
                    await timeline.AddMediaBatchToTimelineAsync(uniqueFiles);
                }
            }

            // Reports new versus total files; for example, dropping 3 files of which 1 is already
            // known reports "Imported 2".
            PropertiesPanel?.SetStatusMessage($"Imported {uniqueFiles.Count} file(s) via Drag & Drop. Total: {_mediaPaths.Count}");
        }

        /// <summary>
        /// Loads a single library file into the preview outside timeline playback.
        /// </summary>
        private void MediaLibrary_PreviewRequested(string filePath)
        {
            try
            {
                if (PreviewArea != null)
                {
                    // When previewing a standalone raw asset, bypass timeline trimming logic
                    _isTimelinePlaybackMode = false;
                    _activePlaybackClip = null;

                    // Track clips are cleared before the new source is set, so only the raw file
                    // shows.
                    PreviewArea.ClearAllTrackClips();
                    PreviewArea.SetSource(new Uri(filePath));
                    PropertiesPanel?.SetStatusMessage($"Loaded: {Path.GetFileName(filePath)}");
                }
            }
            catch { }
        }

        private void MediaLibrary_RemoveRequested(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;

            // Removal here is case-insensitive, so every casing of the path is dropped, while the
            // add paths compare case-sensitively.
            _mediaPaths.RemoveAll(p => string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase));

            // The count falls back to 0 when there is no timeline, which selects the shorter
            // status message below.
            int removedClipsCount = TimelineTool?.InnerTimelineControl?.RemoveClipsByFilePath(filePath) ?? 0;

            RefreshMediaLibrary();

            // Clear preview if the preview area is currently playing the deleted file
            if (PreviewArea != null && _activePlaybackClip != null &&
                string.Equals(_activePlaybackClip.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                // The preview is cleared only when the active playback clip's path matches,
                // compared case-insensitively.
                PreviewArea.SetSource(null);
                _activePlaybackClip = null;
            }

            if (removedClipsCount > 0)
            {
                PropertiesPanel?.SetStatusMessage($"Removed \"{Path.GetFileName(filePath)}\" and {removedClipsCount} clip(s) from the timeline.");
            }
            else
            {
                PropertiesPanel?.SetStatusMessage($"Removed \"{Path.GetFileName(filePath)}\" from the project.");
            }
        }

        private void MediaLibrary_InsertToTimelineRequested(string filePath)
        {
            // Files that no longer exist on disk are ignored.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;

            var timeline = TimelineTool?.InnerTimelineControl;
            if (timeline != null)
            {
                // The clip is placed at the current playhead, and the status shows it with two
                // decimals, e.g. 12.5 becomes "12.50s".
                double currentPlayhead = timeline.PlayheadSeconds;
                timeline.AddMediaToTimelineAt(filePath, currentPlayhead, null);
                PropertiesPanel?.SetStatusMessage($"Inserted \"{Path.GetFileName(filePath)}\" onto timeline at {currentPlayhead:F2}s.");
            }
        }

        /// <summary>
        /// Adds the file to the library only if it is new, but calls AddMediaToTimeline on every
        /// call, even for a path already in the library.
        /// </summary>
        public void OpenMediaInEditor(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            // Add to library and timeline
            if (!_mediaPaths.Contains(filePath))
            {
                _mediaPaths.Add(filePath);
                RefreshMediaLibrary();
            }

            TimelineTool?.InnerTimelineControl?.AddMediaToTimeline(filePath);
            PropertiesPanel?.SetStatusMessage($"Loaded '{Path.GetFileName(filePath)}' into editor timeline.");
        }

        private async void ImportFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Multi-select dialog filtered by the supported formats; unlike drag-drop, no
            // File.Exists check follows.
            var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = SupportedVideoFormats.ImportFilter };
            if (dlg.ShowDialog() == true)
            {
                // Prompt for canvas aspect ratio on first asset upload
                if (!HasPromptedCanvasAspectRatio)
                {
                    PromptCanvasAspectRatioOnFirstDrop();
                }

                var uniqueFiles = new List<string>();
                foreach (var f in dlg.FileNames)
                {
                    // Files already in _mediaPaths are skipped, so only new ones reach the batch
                    // timeline add.
                    if (!_mediaPaths.Contains(f))
                    {
                        _mediaPaths.Add(f);
                        uniqueFiles.Add(f);
                    }
                }

                RefreshMediaLibrary();

                if (uniqueFiles.Count > 0)
                {
                    var timeline = TimelineTool?.InnerTimelineControl;
                    if (timeline != null)
                    {
                        await timeline.AddMediaBatchToTimelineAsync(uniqueFiles);
                    }
                }

                // The status reports the newly added count alongside the library total.
                PropertiesPanel?.SetStatusMessage($"Imported {uniqueFiles.Count} file(s). Total: {_mediaPaths.Count}");
            }
        }
    }
}
