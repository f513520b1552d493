/*
 * Code-behind for the library view that asks the main view model to reload its library each time
 * the view loads.
 */
using System.Windows;
using System.Windows.Controls;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class LibraryView : UserControl
    {
        public LibraryView()
        {
            InitializeComponent();

            // Refresh whenever this view is loaded/navigated to.
            Loaded += (s, e) =>
            {
                // Does nothing when DataContext is not a MainViewModel or the command is null.
                if (DataContext is MainViewModel vm)
                    vm.RefreshLibraryCommand?.Execute(null);
            };
        }
    }
}
