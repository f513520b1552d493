/*
 * Drives the editor's Layout menu, the New, Open, Save and rename flow for projects, and the
 * per-workspace panel layout that is kept on disk. Layout state lives in _layoutSettings.
 * LoadLayoutSettings fills it from a JSON file in local app data, and the menu handlers change it
 * and then write it back through SaveLayoutSettings. ApplyWorkspaceLayoutConfig turns one
 * workspace config into the visibility, size and grid column of the left, right and timeline
 * panels. The swap state is later read back from LeftPanelBorder's column. Project load, save and
 * rename keep _currentProjectPath, _lastProjectName, the name box and the player title in step,
 * and they reset or push undo state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using PeltaTix.Controls;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {
        /// <summary>
        /// Runs each time the Layout submenu opens, so every check mark shows the current state
        /// rather than the last click. The custom-layout submenu is rebuilt from scratch on each
        /// opening.
        /// </summary>
        private void Menu_Layout_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Returns without touching any item when BtnMenuLayout is null; the updates below also
            // null-test each item on their own.
            if (BtnMenuLayout == null) return;

            // Workspaces
            string activeWs = GetActiveWorkspaceName();
            // Only the item whose name exactly matches the active workspace gets checked, and the
            // comparison is case-sensitive, so an active name of "audio" leaves all six unchecked.
            if (MenuLayoutWsAudio != null) MenuLayoutWsAudio.IsChecked = (activeWs == "Audio");
            if (MenuLayoutWsFilters != null) MenuLayoutWsFilters.IsChecked = (activeWs == "Filters");
            if (MenuLayoutWsText != null) MenuLayoutWsText.IsChecked = (activeWs == "Text");

            if (MenuLayoutWsEffects != null) MenuLayoutWsEffects.IsChecked = (activeWs == "Effects");
            if (MenuLayoutWsTransitions != null) MenuLayoutWsTransitions.IsChecked = (activeWs == "Transitions");
            if (MenuLayoutWsCaptions != null) MenuLayoutWsCaptions.IsChecked = (activeWs == "Captions");

            // These checks mirror the actual Visibility of each panel rather than the saved
            // config.
            if (MenuLayoutMediaBrowser != null) MenuLayoutMediaBrowser.IsChecked = (LeftPanelBorder != null && LeftPanelBorder.Visibility == Visibility.Visible);
            if (MenuLayoutProperties != null) MenuLayoutProperties.IsChecked = (RightPanelBorder != null && RightPanelBorder.Visibility == Visibility.Visible);
            if (MenuLayoutTimeline != null) MenuLayoutTimeline.IsChecked = (TimelineBorder != null && TimelineBorder.Visibility == Visibility.Visible);

            if (MenuLayoutSwap != null)
            {
                // Column 4 is where ApplyWorkspaceLayoutConfig places LeftPanelBorder when
                // LeftPanelContent is "Properties", so that column marks the swapped arrangement.
                MenuLayoutSwap.IsChecked = (LeftPanelBorder != null && Grid.GetColumn(LeftPanelBorder) == 4);
            }

            if (MenuLayoutCustomSub != null)
            {
                // With no saved custom layouts, the submenu is collapsed rather than shown empty.
                if (_layoutSettings.CustomLayouts != null && _layoutSettings.CustomLayouts.Count > 0)
                {
                    MenuLayoutCustomSub.Visibility = Visibility.Visible;
                    // The items are cleared before being re-added; without this, every opening
                    // would append another copy of each layout.
                    MenuLayoutCustomSub.Items.Clear();

                    foreach (var layout in _layoutSettings.CustomLayouts)
                    {
                        MenuItem customItem = new MenuItem
                        {
                            Header = layout.Name
                        };

                        // Each click handler captures its own layout, so clicking an item applies
                        // that item's values.
                        var targetLayout = layout;
                        customItem.Click += (s2, e2) =>
                        {
                            // Only the two widths and the timeline height are passed; a custom
                            // layout carries no visibility or swap state here.
                            SetLayoutDimensions(targetLayout.LeftWidth, targetLayout.RightWidth, targetLayout.TimelineHeight);
                        };
                        MenuLayoutCustomSub.Items.Add(customItem);
                    }
                }
                else
                {
                    MenuLayoutCustomSub.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Each workspace item passes the same name string that Menu_Layout_SubmenuOpened compares
        /// against when it sets the check marks.
        /// </summary>
        private void Menu_Layout_WsAudio_Click(object sender, RoutedEventArgs e) => SwitchToWorkspace("Audio");
        private void Menu_Layout_WsFilters_Click(object sender, RoutedEventArgs e) => SwitchToWorkspace("Filters");
        private void Menu_Layout_WsText_Click(object sender, RoutedEventArgs e) => SwitchToWorkspace("Text");
        private void Menu_Layout_WsEffects_Click(object sender, RoutedEventArgs e) => SwitchToWorkspace("Effects");
        private void Menu_Layout_WsTransitions_Click(object sender, RoutedEventArgs e) => SwitchToWorkspace("Transitions");
        private void Menu_Layout_WsCaptions_Click(object sender, RoutedEventArgs e) => SwitchToWorkspace("Captions");
        private void Menu_Layout_Save_Click(object sender, RoutedEventArgs e) => SaveCurrentPanelLayout();
        /// <summary>
        /// Passes fixed values in the same order as custom layouts use: left width 300, right width
        /// 320, timeline height 280.
        /// </summary>
        private void Menu_Layout_Reset_Click(object sender, RoutedEventArgs e) => SetLayoutDimensions(300.0, 320.0, 280.0);

        /// <summary>
        /// Toggles the left panel for the active workspace only. If no config in WorkspaceTabs
        /// matches that name, nothing changes and nothing is saved.
        /// </summary>
        private void Menu_Layout_MediaBrowser_Click(object sender, RoutedEventArgs e)
        {
            string activeWs = GetActiveWorkspaceName();
            // The name match here ignores case, unlike the check-mark comparison in
            // Menu_Layout_SubmenuOpened.
            var matchingWs = _layoutSettings.WorkspaceTabs?.Find(x => x.Name.Equals(activeWs, StringComparison.OrdinalIgnoreCase));
            if (LeftPanelBorder != null && LeftSplitter != null && LeftPanelCol != null && matchingWs != null)
            {
                // isVisible is the new state: it is true whenever the panel is not currently
                // Visible.
                bool isVisible = LeftPanelBorder.Visibility != Visibility.Visible;
                LeftPanelBorder.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                LeftSplitter.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                // Reopens at the saved width when it is positive, otherwise at 300; for example, a
                // LeftWidth of 0 reopens at 300 and a LeftWidth of 120 reopens at 120.
                LeftPanelCol.Width = isVisible ? new GridLength(matchingWs.LeftWidth > 0 ? matchingWs.LeftWidth : 300.0) : new GridLength(0);
                matchingWs.IsLeftVisible = isVisible;
                // The flag is stored on the workspace config and the whole settings file is
                // rewritten, so the next LoadLayoutSettings restores it.
                SaveLayoutSettings();
            }
        }

        private void Menu_Layout_Properties_Click(object sender, RoutedEventArgs e)
        {
            string activeWs = GetActiveWorkspaceName();
            var matchingWs = _layoutSettings.WorkspaceTabs?.Find(x => x.Name.Equals(activeWs, StringComparison.OrdinalIgnoreCase));
            if (RightPanelBorder != null && RightSplitter != null && RightPanelCol != null && matchingWs != null)
            {
                bool isVisible = RightPanelBorder.Visibility != Visibility.Visible;
                RightPanelBorder.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                RightSplitter.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                // Same rule as the left panel, with 320 as the fallback when RightWidth is not
                // positive.
                RightPanelCol.Width = isVisible ? new GridLength(matchingWs.RightWidth > 0 ? matchingWs.RightWidth : 320.0) : new GridLength(0);
                matchingWs.IsRightVisible = isVisible;
                SaveLayoutSettings();
            }
        }

        private void Menu_Layout_Timeline_Click(object sender, RoutedEventArgs e)
        {
            string activeWs = GetActiveWorkspaceName();
            var matchingWs = _layoutSettings.WorkspaceTabs?.Find(x => x.Name.Equals(activeWs, StringComparison.OrdinalIgnoreCase));
            if (TimelineBorder != null && TimelineSplitter != null && TimelineRow != null && matchingWs != null)
            {
                bool isVisible = TimelineBorder.Visibility != Visibility.Visible;
                TimelineBorder.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                TimelineSplitter.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                // The timeline reopens at its saved height only when that height is at least 330,
                // otherwise at 350; for example, 280 becomes 350.
                TimelineRow.Height = isVisible ? new GridLength(matchingWs.TimelineHeight >= 330.0 ? matchingWs.TimelineHeight : 350.0) : new GridLength(0);
                matchingWs.IsTimelineVisible = isVisible;
                SaveLayoutSettings();
            }
        }

        /// <summary>
        /// Reads the current arrangement from LeftPanelBorder's column, flips LeftPanelContent, and
        /// then re-applies the whole config, which moves both borders and both splitters.
        /// </summary>
        private void Menu_Layout_Swap_Click(object sender, RoutedEventArgs e)
        {
            string activeWs = GetActiveWorkspaceName();
            var matchingWs = _layoutSettings.WorkspaceTabs?.Find(x => x.Name.Equals(activeWs, StringComparison.OrdinalIgnoreCase));
            if (matchingWs != null && LeftPanelBorder != null)
            {
                bool isSwapped = (Grid.GetColumn(LeftPanelBorder) == 4);
                // If the panels are currently swapped, this sets "Project" to return to the normal
                // order; otherwise it sets "Properties", which ApplyWorkspaceLayoutConfig treats
                // as swapped.
                matchingWs.LeftPanelContent = isSwapped ? "Project" : "Properties";
                ApplyWorkspaceLayoutConfig(matchingWs);
                SaveLayoutSettings();
            }
        }

        private void Menu_Layout_EditWorkspaces_Click(object sender, RoutedEventArgs e)
        {
            OpenEditWorkspacesDialog();
        }

        /// <summary>
        /// Forwards the tool name to the properties panel and does nothing when PropertiesPanel is
        /// null.
        /// </summary>
        public void SetActiveToolFromTimeline(string tool)
        {
            PropertiesPanel?.SetActiveTool(tool);
        }

        private void NewProject_Click(object sender, RoutedEventArgs e)
        {
            // Resets media, timeline, preview, name and path. The undo history is cleared and one
            // state is pushed, so the empty project becomes the only undo baseline.
            _mediaPaths.Clear();
            RefreshMediaLibrary();
            TimelineTool?.InnerTimelineControl?.ClearTimeline();
            PreviewArea?.SetSource(null);
            ProjectNameText.Text = "Untitled Project";
            if (PreviewArea != null)
            {
                PreviewArea.PlayerTitleText.Text = "Untitled Project";
            }
            _lastProjectName = "Untitled Project";
            // A null path makes the next Save go through Save As.
            _currentProjectPath = null;
            _undoStack.Clear();
            _redoStack.Clear();
            PushUndoState();
            PropertiesPanel?.SetStatusMessage("New project created.");
            // Deferred to Input priority so that it runs after pending higher-priority dispatcher
            // work; the name box then ends up focused with its text selected, ready for typing a
            // name.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ProjectNameText.Focus();
                ProjectNameText.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OpenProject_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openDialog = new OpenFileDialog
            {
                Title = "Open Project",
                Filter = "PX Recorder Project|*.pxproj"
            };
            // Cancelling the dialog leaves the editor unchanged.
            if (openDialog.ShowDialog() == true)
            {
                OpenProjectFile(openDialog.FileName);
            }
        }

        /// <summary>Loads a .pxproj file into the editor, as File > Open does.</summary>
        public void OpenProjectFile(string fileName)
        {
            // Any failure while reading, parsing or loading is caught and shown in a message box.
            // Fields already changed before the exception keep their new values.
            try
            {
                string json = File.ReadAllText(fileName);
                var data = JsonSerializer.Deserialize<ProjectData>(json);
                // A JSON "null" literal deserialises to null, and in that case nothing is loaded
                // and no message is shown.
                if (data != null)
                {
                    // ResolveAllMediaPaths runs on data before the data is copied into _mediaPaths
                    // and the timeline, so those copies receive whatever it changes.
                    ResolveAllMediaPaths(data, fileName, true);
                    _undoStack.Clear();
                    _redoStack.Clear();
                    _mediaPaths.Clear();
                    if (data.MediaPaths != null)
                    {
                        _mediaPaths.AddRange(data.MediaPaths);
                    }
                    RefreshMediaLibrary();
                    if (TimelineTool?.InnerTimelineControl != null)
                    {
                        // A project with a Timelines list loads those timelines, with the saved
                        // active name or "Timeline 01" if none is stored. Otherwise a single
                        // "Timeline 01" is built from the top-level Clips and Markers; a file with
                        // only Clips gets no markers and a playhead at 0.
                        if (data.Timelines != null && data.Timelines.Count > 0)
                        {
                            TimelineTool.InnerTimelineControl.LoadTimelines(data.Timelines, data.ActiveTimelineName ?? "Timeline 01");
                        }
                        else
                        {
                            var tline = new TimelineSaveData
                            {
                                Name = "Timeline 01",
                                Clips = data.Clips ?? new List<TimelineClipData>(),
                                Markers = data.Markers ?? new List<double>(),
                                PlayheadSeconds = 0
                            };
                            TimelineTool.InnerTimelineControl.LoadTimelines(new List<TimelineSaveData> { tline }, "Timeline 01");
                        }
                    }
                    _currentProjectPath = fileName;
                    // The displayed name comes from the file name, not from the data; for example,
                    // "My Cut.pxproj" becomes "My Cut".
                    string loadedName = Path.GetFileNameWithoutExtension(fileName);
                    _lastProjectName = loadedName;
                    ProjectNameText.Text = loadedName;
                    if (PreviewArea != null)
                    {
                        PreviewArea.PlayerTitleText.Text = loadedName;
                    }
                    PropertiesPanel?.SetStatusMessage("Project loaded: " + Path.GetFileName(fileName));
                    // Both undo stacks were cleared above, so the loaded project becomes the only
                    // undo state.
                    PushUndoState();
                }
            }
            catch (Exception ex)
            {
                PXMessageBox.Show("Failed to load project: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveProject_Click(object sender, RoutedEventArgs e)
        {
            // With a known path, the project is overwritten in place; with no path, the call falls
            // through to Save As.
            if (!string.IsNullOrEmpty(_currentProjectPath))
            {
                try
                {
                    var data = BuildProjectDataForSave(_currentProjectPath);
                    string json = JsonSerializer.Serialize(data);
                    File.WriteAllText(_currentProjectPath, json);
                    string savedName = Path.GetFileNameWithoutExtension(_currentProjectPath);
                    _lastProjectName = savedName;
                    ProjectNameText.Text = savedName;
                    if (PreviewArea != null)
                    {
                        PreviewArea.PlayerTitleText.Text = savedName;
                    }
                    PropertiesPanel?.SetStatusMessage("Project saved: " + Path.GetFileName(_currentProjectPath));
                    // Called after each successful save, in both Save and Save As.
                    PeltaTix.Helpers.FileAssociationHelper.EnsureProjectFileAssociation();
                }
                catch (Exception ex)
                {
                    PXMessageBox.Show("Failed to save project: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                SaveProjectAs_Click(sender, e);
            }
        }

        private void SaveProjectAs_Click(object sender, RoutedEventArgs e)
        {
            // The default file name turns the "Untitled Project" placeholder into
            // "Untitled_Project"; any other name is used as typed.
            SaveFileDialog saveDialog = new SaveFileDialog
            {
                Title = "Save Project As",
                Filter = "PX Recorder Project|*.pxproj",
                DefaultExt = ".pxproj",
                FileName = (ProjectNameText.Text == "Untitled Project" ? "Untitled_Project" : ProjectNameText.Text)
            };
            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    var data = BuildProjectDataForSave(saveDialog.FileName);
                    string json = JsonSerializer.Serialize(data);
                    File.WriteAllText(saveDialog.FileName, json);
                    // The path and name are updated only after the write succeeds, so a failed
                    // Save As keeps the previous path.
                    _currentProjectPath = saveDialog.FileName;
                    string savedName = Path.GetFileNameWithoutExtension(saveDialog.FileName);
                    _lastProjectName = savedName;
                    ProjectNameText.Text = savedName;
                    if (PreviewArea != null)
                    {
                        PreviewArea.PlayerTitleText.Text = savedName;
                    }
                    PropertiesPanel?.SetStatusMessage("Project saved: " + Path.GetFileName(saveDialog.FileName));
                    PeltaTix.Helpers.FileAssociationHelper.EnsureProjectFileAssociation();
                }
                catch (Exception ex)
                {
                    PXMessageBox.Show("Failed to save project: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ProjectNameText_GotFocus(object sender, RoutedEventArgs e)
        {
            // Remembers the name on focus, so Escape or a rejected rename can restore it.
            _lastProjectName = ProjectNameText.Text;
            ProjectNameText.SelectAll();
        }

        private void ProjectNameText_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits by moving focus to the view, which raises LostFocus and the rename.
            // Escape restores the old text first, so the rename sees an unchanged name and returns
            // early.
            if (e.Key == Key.Enter)
            {
                this.Focus();
            }
            else if (e.Key == Key.Escape)
            {
                ProjectNameText.Text = _lastProjectName;
                this.Focus();
            }
        }

        private void ProjectNameText_LostFocus(object sender, RoutedEventArgs e)
        {
            // A rejected rename puts the previous name back into the box.
            if (!TryRenameProject(ProjectNameText.Text))
            {
                ProjectNameText.Text = _lastProjectName;
            }
        }

        /// <summary>
        /// Validates the name and accepts an unchanged name at once. For a saved project it moves
        /// the file and rewrites it at the new path; for an unsaved project it only checks for a
        /// clash on the Desktop. It then updates the UI and pushes an undo state.
        /// </summary>
        public bool TryRenameProject(string newName)
        {
            // Surrounding spaces are dropped, so " Clip " becomes "Clip".
            newName = newName.Trim();
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Rejects blank names and any name with a character that is not allowed in file names,
            // such as "a/b" on Windows.
            if (string.IsNullOrWhiteSpace(newName) || newName.Any(c => invalidChars.Contains(c)))
            {
                PXMessageBox.Show("Project name cannot be empty and must not contain invalid characters.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The comparison ignores case, so changing "Demo" to "demo" counts as no change: the
            // file is not renamed, though the box keeps the new casing.
            if (newName.Equals(_lastProjectName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A saved project is checked in its own folder; an unsaved one is checked on the
            // Desktop.
            string currentDirectory = !string.IsNullOrEmpty(_currentProjectPath)
                ? Path.GetDirectoryName(_currentProjectPath)
                : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // GetDirectoryName returns null for a root path; in that case the file work is
            // skipped, but the name still changes in memory.
            if (currentDirectory != null)
            {
                string potentialNewPath = Path.Combine(currentDirectory, newName + ".pxproj");
                // An existing file with the target name blocks the rename before File.Move is
                // tried.
                if (File.Exists(potentialNewPath))
                {
                    PXMessageBox.Show("A project with this name already exists in this folder. Please choose a different name.", "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                if (!string.IsNullOrEmpty(_currentProjectPath))
                {
                    try
                    {
                        // The file is moved first and then rewritten at the new path so that it
                        // holds the current state. If Move throws, the path is unchanged; if the
                        // write throws, _currentProjectPath already points at the moved file.
                        File.Move(_currentProjectPath, potentialNewPath);
                        _currentProjectPath = potentialNewPath;
                        var data = BuildProjectDataForSave(_currentProjectPath);
                        string json = JsonSerializer.Serialize(data);
                        File.WriteAllText(_currentProjectPath, json);
                        PropertiesPanel?.SetStatusMessage("Project renamed and saved to: " + newName + ".pxproj");
                    }
                    catch (Exception ex)
                    {
                        PXMessageBox.Show("Failed to rename project file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }

            // Reached for every accepted new name, whether or not a file was moved.
            _lastProjectName = newName;
            ProjectNameText.Text = newName;
            if (PreviewArea != null)
            {
                PreviewArea.PlayerTitleText.Text = newName;
            }
            PropertiesPanel?.SetStatusMessage("Project name changed to: " + newName);
            PushUndoState();
            return true;
        }

        /// <summary>
        /// A click anywhere outside ProjectNameText while that box has keyboard focus removes the
        /// focus, which commits the rename through LostFocus.
        /// </summary>
        private void RootGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var focusedElement = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
            TextBox? editingTextBox = null;
            
            var tb = focusedElement as System.Windows.Controls.TextBox;
            if (tb != null && tb == ProjectNameText)
            {
                editingTextBox = tb;
            }

            if (editingTextBox != null)
            {
                var source = e.OriginalSource as DependencyObject;
                bool isClickInTextBox = false;
                // Walks up the parents from the clicked element to test whether it lies inside the
                // box. Visual and Visual3D nodes use the visual tree; content elements use their
                // logical Parent, with the logical tree as a fallback. The walk ends at a null
                // parent.
                var current = source;
                while (current != null)
                {
                    if (current == editingTextBox)
                    {
                        isClickInTextBox = true;
                        break;
                    }
                    if (current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D)
                    {
                        current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                    }
                    else
                    {
                        var fce = current as System.Windows.FrameworkContentElement;
                        if (fce != null)
                        {
                            current = fce.Parent ?? System.Windows.LogicalTreeHelper.GetParent(current);
                        }
                        else
                        {
                            current = System.Windows.LogicalTreeHelper.GetParent(current);
                        }
                    }
                }

                if (!isClickInTextBox)
                {
                    // Focusing RootGrid and then clearing keyboard focus makes sure the name box
                    // gets LostFocus.
                    RootGrid.Focus();
                    System.Windows.Input.Keyboard.ClearFocus();
                }
            }
        }

        private string SettingsFilePath
        {
            get
            {
                // The file sits in a "PeltaTix" folder under the per-user local application data
                // folder.
                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeltaTix");
                return Path.Combine(appDataDir, "editor_layout_settings.json");
            }
        }

        private void LoadLayoutSettings()
        {
            // _layoutSettings is replaced only by a successful, non-null parse; any read or parse
            // error is swallowed and the current settings are kept.
            try
            {
                string path = SettingsFilePath;
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var loaded = JsonSerializer.Deserialize<VideoEditorLayoutSettings>(json);
                    if (loaded != null)
                    {
                        _layoutSettings = loaded;
                    }
                }
            }
            catch { }

            // A missing or empty tab list is replaced with six default tabs; an existing list
            // loses any "Stickers" and "Graphics" entries.
            if (_layoutSettings.WorkspaceTabs == null || _layoutSettings.WorkspaceTabs.Count == 0)
            {
                _layoutSettings.WorkspaceTabs = new List<WorkspaceItemConfig>
                {
                    new WorkspaceItemConfig { Name = "Audio", IsVisible = true },
                    new WorkspaceItemConfig { Name = "Filters", IsVisible = true },
                    new WorkspaceItemConfig { Name = "Text", IsVisible = true },
                    new WorkspaceItemConfig { Name = "Effects", IsVisible = true },
                    new WorkspaceItemConfig { Name = "Transitions", IsVisible = true },
                    new WorkspaceItemConfig { Name = "Captions", IsVisible = true }
                };
            }
            else
            {
                _layoutSettings.WorkspaceTabs.RemoveAll(x => 
                    x.Name.Equals("Stickers", StringComparison.OrdinalIgnoreCase) || 
                    x.Name.Equals("Graphics", StringComparison.OrdinalIgnoreCase));
            }

            if (_layoutSettings.WorkspaceTabs != null)
            {
                foreach (var wsConfig in _layoutSettings.WorkspaceTabs)
                {
                    // Heights below 330 are raised to 350, the same threshold
                    // ApplyWorkspaceLayoutConfig uses; for example, 280 becomes 350.
                    if (wsConfig.TimelineHeight < 330.0)
                    {
                        wsConfig.TimelineHeight = 350.0;
                    }
                }
            }

            // The tab buttons are arranged before the active workspace name is read.
            ApplyWorkspaceTabsConfig(_layoutSettings.WorkspaceTabs);

            string activeWs = GetActiveWorkspaceName();
            var matchingWs = _layoutSettings.WorkspaceTabs?.Find(x => x.Name.Equals(activeWs, StringComparison.OrdinalIgnoreCase));
            // Every workspace copies the active workspace's sizes, visibility flags and
            // LeftPanelContent, so all tabs start from one shared layout before it is applied.
            if (matchingWs != null)
            {
                foreach (var wsConfig in _layoutSettings.WorkspaceTabs)
                {
                    wsConfig.LeftWidth = matchingWs.LeftWidth;
                    wsConfig.RightWidth = matchingWs.RightWidth;
                    wsConfig.TimelineHeight = matchingWs.TimelineHeight;
                    wsConfig.IsLeftVisible = matchingWs.IsLeftVisible;
                    wsConfig.IsRightVisible = matchingWs.IsRightVisible;
                    wsConfig.IsTimelineVisible = matchingWs.IsTimelineVisible;
                    wsConfig.LeftPanelContent = matchingWs.LeftPanelContent;
                }
                ApplyWorkspaceLayoutConfig(matchingWs);
            }
            _lastActiveWorkspaceName = activeWs;
        }

        private void SaveLayoutSettings()
        {
            // Serialises the whole settings object as indented JSON and creates the folder on the
            // first save. Errors are ignored, so a failed write does not interrupt the UI.
            try
            {
                string path = SettingsFilePath;
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string json = JsonSerializer.Serialize(_layoutSettings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch { }
        }

        private void ApplyWorkspaceTabsConfig(List<WorkspaceItemConfig>? configs)
        {
            // Rebuilds WorkspacePanel in config order. Known names are placed first; unknown names
            // are skipped, and buttons absent from the list are appended after them. Graphics
            // stays collapsed and Filters stays visible whatever the config says.
            if (WorkspacePanel == null || configs == null) return;

            // The map ignores case, so a saved name of "audio" still finds WsAudio.
            var rbMap = new Dictionary<string, RadioButton>(StringComparer.OrdinalIgnoreCase);
            if (WsAudio != null) rbMap["Audio"] = WsAudio;
            if (WsGraphics != null) rbMap["Graphics"] = WsGraphics;
            if (WsText != null) rbMap["Text"] = WsText;
            if (WsEffects != null) rbMap["Effects"] = WsEffects;
            if (WsTransitions != null) rbMap["Transitions"] = WsTransitions;
            if (WsCaptions != null) rbMap["Captions"] = WsCaptions;
            if (WsFilters != null) kvp_Filters_Helper(rbMap);

            // The panel is cleared first because a button can be a child of the panel only once.
            WorkspacePanel.Children.Clear();
            foreach (var config in configs)
            {
                if (rbMap.TryGetValue(config.Name, out RadioButton? rb))
                {
                    rb.Visibility = config.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                    if (rb == WsGraphics) rb.Visibility = Visibility.Collapsed;
                    if (rb == WsFilters) rb.Visibility = Visibility.Visible;
                    WorkspacePanel.Children.Add(rb);
                }
            }

            // Appends leftovers so that no mapped button is lost; a saved list without "Captions",
            // for example, still shows Captions at the end.
            foreach (var kvp in rbMap)
            {
                if (!WorkspacePanel.Children.Contains(kvp.Value))
                {
                    kvp.Value.Visibility = Visibility.Visible;
                    if (kvp.Value == WsGraphics) kvp.Value.Visibility = Visibility.Collapsed;
                    if (kvp.Value == WsFilters) kvp.Value.Visibility = Visibility.Visible;
                    WorkspacePanel.Children.Add(kvp.Value);
                }
            }
        }

        /// <summary>
        /// Adds the "Filters" entry only when WsFilters exists.
        /// </summary>
        private void kvp_Filters_Helper(Dictionary<string, RadioButton> rbMap)
        {
            if (WsFilters != null) rbMap["Filters"] = WsFilters;
        }

        /// <summary>
        /// Each panel and its splitter share the same visibility, and a hidden panel gets zero
        /// width or height. Sizes have floors: left must exceed 150 or it becomes 300, right must
        /// exceed 200 or it becomes 320, and timeline must be at least 330 or it becomes 350; for
        /// example, a LeftWidth of 120 gives 300.
        /// </summary>
        private void ApplyWorkspaceLayoutConfig(WorkspaceItemConfig? config)
        {
            if (config == null) return;

            if (LeftPanelBorder != null && LeftSplitter != null && LeftPanelCol != null)
            {
                LeftPanelBorder.Visibility = config.IsLeftVisible ? Visibility.Visible : Visibility.Collapsed;
                LeftSplitter.Visibility = config.IsLeftVisible ? Visibility.Visible : Visibility.Collapsed;
                double leftW = config.LeftWidth > 150.0 ? config.LeftWidth : 300.0;
                LeftPanelCol.Width = config.IsLeftVisible ? new GridLength(leftW) : new GridLength(0);
            }

            if (RightPanelBorder != null && RightSplitter != null && RightPanelCol != null)
            {
                RightPanelBorder.Visibility = config.IsRightVisible ? Visibility.Visible : Visibility.Collapsed;
                RightSplitter.Visibility = config.IsRightVisible ? Visibility.Visible : Visibility.Collapsed;
                double rightW = config.RightWidth > 200.0 ? config.RightWidth : 320.0;
                RightPanelCol.Width = config.IsRightVisible ? new GridLength(rightW) : new GridLength(0);
            }

            if (TimelineBorder != null && TimelineSplitter != null && TimelineRow != null)
            {
                TimelineBorder.Visibility = config.IsTimelineVisible ? Visibility.Visible : Visibility.Collapsed;
                TimelineSplitter.Visibility = config.IsTimelineVisible ? Visibility.Visible : Visibility.Collapsed;
                double timelineH = config.TimelineHeight >= 330.0 ? config.TimelineHeight : 350.0;
                TimelineRow.Height = config.IsTimelineVisible ? new GridLength(timelineH) : new GridLength(0);
            }

            // "Properties" puts LeftPanelBorder in column 4 and RightPanelBorder in column 0, with
            // the splitters in columns 3 and 1. Any other value, including null, restores columns
            // 0 and 4 with splitters 1 and 3.
            if (LeftPanelBorder != null && RightPanelBorder != null)
            {
                if (config.LeftPanelContent == "Properties")
                {
                    Grid.SetColumn(LeftPanelBorder, 4);
                    Grid.SetColumn(RightPanelBorder, 0);
                    if (LeftSplitter != null) Grid.SetColumn(LeftSplitter, 3);
                    if (RightSplitter != null) Grid.SetColumn(RightSplitter, 1);
                }
                else
                {
                    Grid.SetColumn(LeftPanelBorder, 0);
                    Grid.SetColumn(RightPanelBorder, 4);
                    if (LeftSplitter != null) Grid.SetColumn(LeftSplitter, 1);
                    if (RightSplitter != null) Grid.SetColumn(RightSplitter, 3);
                }
            }
        }
    }
}
