/*
 * Lets the user reorder workspace entries in a modal dialog that works on copies of the caller's
 * configs. Save publishes the edited order through WorkspaceConfigs and sets DialogResult true.
 * Cancel sets DialogResult false and leaves WorkspaceConfigs empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PeltaTix.Views;

namespace PeltaTix.Views
{
    public partial class EditLayoutsWindow : Window
    {
        /// <summary>
        /// Stays empty until Save, so a caller should read it only after ShowDialog returned true.
        /// </summary>
        public List<VideoEditorView.WorkspaceItemConfig> WorkspaceConfigs { get; private set; } = new List<VideoEditorView.WorkspaceItemConfig>();
        /// <summary>
        /// Bound as the list's ItemsSource, so each RemoveAt and Insert below updates the displayed
        /// order.
        /// </summary>
        private ObservableCollection<VideoEditorView.WorkspaceItemConfig> _items = new ObservableCollection<VideoEditorView.WorkspaceItemConfig>();

        public EditLayoutsWindow(List<VideoEditorView.WorkspaceItemConfig> currentConfigs)
        {
            InitializeComponent();
            // Only Name and IsVisible are copied into fresh objects, so reordering here never
            // touches the caller's list.
            foreach (var c in currentConfigs)
            {
                _items.Add(new VideoEditorView.WorkspaceItemConfig { Name = c.Name, IsVisible = c.IsVisible });
            }
            WorkspacesList.ItemsSource = _items;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging the window from wherever this handler is attached moves it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            int idx = WorkspacesList.SelectedIndex;
            // A check of idx > 0 excludes both no selection (-1) and the top item.
            if (idx > 0)
            {
                var item = _items[idx];
                _items.RemoveAt(idx);
                _items.Insert(idx - 1, item);
                // Reselecting the moved item keeps it highlighted, so repeated clicks keep moving
                // it.
                WorkspacesList.SelectedIndex = idx - 1;
            }
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            int idx = WorkspacesList.SelectedIndex;
            // Stops at the last index; with 3 items, only indexes 0 and 1 can move down.
            if (idx >= 0 && idx < _items.Count - 1)
            {
                var item = _items[idx];
                _items.RemoveAt(idx);
                _items.Insert(idx + 1, item);
                WorkspacesList.SelectedIndex = idx + 1;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps a second Save from appending duplicates.
            WorkspaceConfigs.Clear();
            foreach (var item in _items)
            {
                WorkspaceConfigs.Add(item);
            }
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
