/*
 * Modal dialog that asks for a layout name. Save trims and checks the text, stores it in
 * LayoutName and closes with DialogResult true, while Cancel closes with false. Enter and Escape
 * in the text box call those same two handlers, and the window can be dragged by its body.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PeltaTix.Views
{
    public partial class SaveLayoutWindow : Window
    {
        /// <summary>
        /// Stays empty unless Save succeeds, so callers should read it only after a true dialog
        /// result.
        /// </summary>
        public string LayoutName { get; private set; } = string.Empty;

        public SaveLayoutWindow()
        {
            InitializeComponent();
            NameInput.Focus();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is not down, hence the check before calling it.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var name = NameInput.Text.Trim();
            // A name of only spaces trims to empty, so "   " shows the warning and the dialog
            // stays open with LayoutName unchanged.
            if (string.IsNullOrEmpty(name))
            {
                PXMessageBox.Show(
                    "Please enter a valid layout name.",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            LayoutName = name;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void NameInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SaveButton_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                CancelButton_Click(this, new RoutedEventArgs());
            }
        }
    }
}
