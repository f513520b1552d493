/*
 * Window that displays data from the MainViewModel passed in.
 */
using System.Windows;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class TemplatePreviewWindow : Window
    {
        public TemplatePreviewWindow(MainViewModel viewModel)
        {
            // Set before InitializeComponent, so bindings resolve as the markup loads.
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
