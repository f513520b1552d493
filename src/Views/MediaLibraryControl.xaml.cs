/*
 * A WPF control that shows a list of path strings and reports user actions to its host through
 * events. The host fills the list with SetItems, the import button raises ImportRequested, and
 * double-clicking an entry raises PreviewRequested with that entry's text.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace PeltaTix.Views
{
    public partial class MediaLibraryControl : UserControl
    {
        public event System.Action? ImportRequested;
        public event System.Action<string>? PreviewRequested;

        private System.Collections.Generic.List<string> _items = new System.Collections.Generic.List<string>();

        public MediaLibraryControl()
        {
            InitializeComponent();
        }

        public void SetItems(System.Collections.Generic.IEnumerable<string> items)
        {
            // The items are copied into a new list, and a null argument becomes an empty list, so
            // the list is never null.
            _items = items != null ? System.Linq.Enumerable.ToList(items) : new System.Collections.Generic.List<string>();
            // Binding is skipped when the named list element is null.
            if (ItemsList != null)
            {
                ItemsList.ItemsSource = _items;
            }
        }

        public void SwitchToTab(string toolName)
        {
        }

        public System.Collections.Generic.IReadOnlyList<(string Path, double Duration, string Name, object? Thumbnail, string Tag, string SourceClipId, string Role)> GetSourceItemsSnapshot()
        {
            return System.Array.Empty<(string, double, string, object?, string, string, string)>();
        }

        private void Import_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ImportRequested?.Invoke();
        }

        private void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // If the selected item is not a string, the cast yields null, which the blank check
            // then filters out.
            var path = ItemsList.SelectedItem as string;
            if (!string.IsNullOrWhiteSpace(path))
            {
                PreviewRequested?.Invoke(path);
            }
        }
    }
}
