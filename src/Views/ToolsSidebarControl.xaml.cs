/*
 * Code-behind for a media-library sidebar. It keeps the full MediaItem list and derives a filtered
 * view from the active type filter and search text. That view is bound to both a list and a grid,
 * whose visibility is toggled. Most user actions do not change the library here; they raise events
 * carrying file paths (import, remove, preview, insert, files dropped, tool selected) for the
 * owner to handle. Sorting reorders the full list and then refilters. SetMediaItems replaces
 * everything and rebuilds each MediaItem, which restarts thumbnail loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Media;

namespace PeltaTix.Views
{
    public partial class ToolsSidebarControl : UserControl
    {
        /// <summary>
        /// The source every filter and sort starts from; it is replaced wholesale by SetMediaItems
        /// and by each sort.
        /// </summary>
        private List<MediaItem> _allItems = new();
        private List<MediaItem> _filteredItems = new();
        /// <summary>
        /// Either "All" or a value compared exactly against MediaType, so a value matching no type
        /// leaves the view empty.
        /// </summary>
        private string _activeFilter = "All";
        private string _searchText = "";

        public ToolsSidebarControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Duplicate paths are kept as separate items, and each item begins its own thumbnail load.
        /// </summary>
        public void SetMediaItems(IEnumerable<string> filePaths)
        {
            _allItems = filePaths.Select(p => new MediaItem(p)).ToList();
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Named XAML elements can still be null while InitializeComponent runs and fires
            // handlers; in that case nothing is updated yet.
            if (ItemsList == null || ItemsGrid == null || EmptyState == null || ItemCountText == null) return;

            _filteredItems = _allItems.Where(item =>
            {
                // The type match is exact and case-sensitive, while the search is a
                // case-insensitive substring match on the file name. A blank search matches every
                // item.
                bool matchesFilter = _activeFilter == "All" || item.MediaType == _activeFilter;
                bool matchesSearch = string.IsNullOrWhiteSpace(_searchText)
                    || item.FileName.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
                return matchesFilter && matchesSearch;
            }).ToList();

            // Both views share the same freshly built list, so switching views keeps the current
            // filter.
            ItemsList.ItemsSource = _filteredItems;
            ItemsGrid.ItemsSource = _filteredItems;

            EmptyState.Visibility = _filteredItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // One result gives "1 item"; zero or several give, for example, "0 items".
            ItemCountText.Text = $"{_filteredItems.Count} item{(_filteredItems.Count != 1 ? "s" : "")}";
        }

        /// <summary>
        /// The radio button's Tag supplies the filter name, which is also forwarded through
        /// ToolSelected.
        /// </summary>
        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string filter)
            {
                _activeFilter = filter;
                ApplyFilter();
                ToolSelected?.Invoke(filter);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchBox == null) return;
            _searchText = SearchBox.Text;
            ApplyFilter();
        }

        /// <summary>
        /// Only visibility changes; both views keep the same items and filter.
        /// </summary>
        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            BtnListView.IsChecked = true;
            BtnGridView.IsChecked = false;
            ItemsList.Visibility = Visibility.Visible;
            ItemsGrid.Visibility = Visibility.Collapsed;
        }

        private void GridView_Click(object sender, RoutedEventArgs e)
        {
            BtnGridView.IsChecked = true;
            BtnListView.IsChecked = false;
            ItemsList.Visibility = Visibility.Collapsed;
            ItemsGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds a new menu on every click. Sorting reorders _allItems, so the order survives
        /// later filter and search changes until SetMediaItems replaces the list.
        /// </summary>
        private void Sort_Click(object sender, RoutedEventArgs e)
        {
            var contextMenu = new ContextMenu();

            contextMenu.Style = TryFindResource("ModernContextMenuStyle") as Style;

            var byName = new MenuItem { Header = "Sort by Name" };
            var byType = new MenuItem { Header = "Sort by Type" };
            var byDate = new MenuItem { Header = "Sort by Date" };
            var bySize = new MenuItem { Header = "Sort by Size" };

            byName.Click += (s, _) => { _allItems = _allItems.OrderBy(i => i.FileName).ToList(); ApplyFilter(); };
            byType.Click += (s, _) => { _allItems = _allItems.OrderBy(i => i.MediaType).ThenBy(i => i.FileName).ToList(); ApplyFilter(); };
            // Newest first; a file whose time cannot be read gets DateTime.MinValue and sorts
            // last.
            byDate.Click += (s, _) => { _allItems = _allItems.OrderByDescending(i => { try { return System.IO.File.GetLastWriteTime(i.FilePath); } catch { return DateTime.MinValue; } }).ToList(); ApplyFilter(); };
            // Largest first; a file that cannot be read counts as 0 bytes and sorts last.
            bySize.Click += (s, _) => { _allItems = _allItems.OrderByDescending(i => { try { return new System.IO.FileInfo(i.FilePath).Length; } catch { return 0L; } }).ToList(); ApplyFilter(); };

            contextMenu.Items.Add(byName);
            contextMenu.Items.Add(byType);
            contextMenu.Items.Add(byDate);
            contextMenu.Items.Add(bySize);

            // The menu opens only when the sender is a Button, because it is anchored to that
            // button.
            if (sender is Button btn)
            {
                contextMenu.PlacementTarget = btn;
                contextMenu.IsOpen = true;
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            ImportRequested?.Invoke();
        }

        /// <summary>
        /// The path comes from the button's Tag; _allItems is not modified here, so removal relies
        /// on the event's handler.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string pathToRemove && !string.IsNullOrWhiteSpace(pathToRemove))
            {
                RemoveRequested?.Invoke(pathToRemove);
            }
        }

        /// <summary>
        /// Raised with filter names from the radio buttons and SwitchToTab, and with the MediaType
        /// of a newly selected list item.
        /// </summary>
        public event ToolSelectedEventHandler? ToolSelected;
        public delegate void ToolSelectedEventHandler(string toolName);
        public event Action? ImportRequested;
        public event Action<string[]>? FilesDropped;
        public event Action<string>? PreviewRequested;
        public event Action<string>? RemoveRequested;

        private void InsertButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string pathToAdd && !string.IsNullOrWhiteSpace(pathToAdd))
            {
                InsertToTimelineRequested?.Invoke(pathToAdd);
            }
        }

        private void InsertToTimeline_Click(object sender, RoutedEventArgs e)
        {
            var item = GetContextMediaItem(sender);
            if (item != null && !string.IsNullOrWhiteSpace(item.FilePath))
                InsertToTimelineRequested?.Invoke(item.FilePath);
        }

        private void PreviewItem_Click(object sender, RoutedEventArgs e)
        {
            var item = GetContextMediaItem(sender);
            if (item != null && !string.IsNullOrWhiteSpace(item.FilePath))
                PreviewRequested?.Invoke(item.FilePath);
        }

        private void RevealInExplorer_Click(object sender, RoutedEventArgs e)
        {
            var item = GetContextMediaItem(sender);
            if (item != null && !string.IsNullOrWhiteSpace(item.FilePath) && System.IO.File.Exists(item.FilePath))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{item.FilePath}\"",
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        private void RemoveFromMenu_Click(object sender, RoutedEventArgs e)
        {
            var item = GetContextMediaItem(sender);
            if (item != null && !string.IsNullOrWhiteSpace(item.FilePath))
                RemoveRequested?.Invoke(item.FilePath);
        }

        public event Action<string>? InsertToTimelineRequested;

        /// <summary>
        /// Prefers the menu item's own data. Otherwise it falls back to the list selection first
        /// and then the grid selection, and returns null when there is none.
        /// </summary>
        private MediaItem? GetContextMediaItem(object sender)
        {
            if (sender is MenuItem item && item.DataContext is MediaItem mediaItem)
                return mediaItem;

            // Fallback: the menu item's DataContext is not always the media item, so use the current selection
            var selectedList = ItemsList?.SelectedItem as MediaItem;
            if (selectedList != null) return selectedList;

            var selectedGrid = ItemsGrid?.SelectedItem as MediaItem;
            if (selectedGrid != null) return selectedGrid;

            return null;
        }

        /// <summary>
        /// Clearing the selection leaves the caption and filter untouched.
        /// </summary>
        private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ItemsList.SelectedItem is MediaItem selectedItem)
            {
                SelectedItemText.Text = "• " + selectedItem.FileName;
                ToolSelected?.Invoke(selectedItem.MediaType);
            }
        }

        // Drag and drop
        private void MediaArea_DragOver(object sender, DragEventArgs e)
        {
            // Accepts only file drops, as a copy; marking the event handled stops other elements
            // from overriding the effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Dropped paths are forwarded unfiltered by type; an empty or missing array raises
        /// nothing.
        /// </summary>
        private void MediaArea_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                    FilesDropped?.Invoke(files);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Recorded relative to the window root on mouse down, and compared in ItemsList_MouseMove
        /// to decide when a drag begins.
        /// </summary>
        private Point _dragStartPoint;

        private void ItemsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void ItemsList_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only once the pointer moves past the system drag threshold from the
            // press point, so plain clicks do not start drags.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point mousePos = e.GetPosition(null);
                Vector diff = _dragStartPoint - mousePos;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Works with any ListBox-derived sender; other senders are ignored.
                    var listBox = sender as ListBox;
                    if (listBox != null)
                    {
                        var selectedItem = listBox.SelectedItem as MediaItem;
                        // If nothing is selected yet, this walks up the visual tree from the
                        // element under the pointer to its ListBoxItem and selects that item's
                        // MediaItem.
                        if (selectedItem == null)
                        {
                            var dep = e.OriginalSource as DependencyObject;
                            while (dep != null && dep != listBox)
                            {
                                if (dep is ListBoxItem lbItem)
                                {
                                    if (lbItem.DataContext is MediaItem mItem)
                                    {
                                        selectedItem = mItem;
                                        listBox.SelectedItem = mItem;
                                        break;
                                    }
                                }
                                dep = VisualTreeHelper.GetParent(dep);
                            }
                        }

                        if (selectedItem != null && !string.IsNullOrWhiteSpace(selectedItem.FilePath))
                        {
                            // Sets the path both as text and as a single-file drop list, so
                            // targets reading either format receive it.
                            var dataObject = new DataObject(DataFormats.Text, selectedItem.FilePath);
                            string[] files = new[] { selectedItem.FilePath };
                            dataObject.SetData(DataFormats.FileDrop, files);
                            // DoDragDrop blocks until the drop completes or is cancelled.
                            DragDrop.DoDragDrop(listBox, dataObject, DragDropEffects.Copy);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the current selection, not the element under the pointer.
        /// </summary>
        private void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsList.SelectedItem is MediaItem item)
            {
                PreviewRequested?.Invoke(item.FilePath);
            }
        }

        /// <summary>
        /// Same as the list view: the grid's current selection is previewed.
        /// </summary>
        private void ItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsGrid.SelectedItem is MediaItem item)
            {
                PreviewRequested?.Invoke(item.FilePath);
            }
        }

        /// <summary>
        /// "Search", matched case-insensitively, only focuses the search box. Any other name
        /// becomes the filter verbatim and is compared case-sensitively with MediaType.
        /// </summary>
        public void SwitchToTab(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName)) return;

            // Handle search by focusing the search box if requested
            if (SearchBox != null && toolName.Equals("Search", StringComparison.OrdinalIgnoreCase))
            {
                SearchBox.Focus();
                return;
            }

            // Default behavior: set filter
            _activeFilter = toolName;
            ApplyFilter();
        }
    }
}
