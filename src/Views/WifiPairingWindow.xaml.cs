/*
 * Pairing window whose code only closes it from its close button and lets the user drag it by
 * pressing the left mouse button.
 */
using System.Windows;
using System.Windows.Input;

namespace PeltaTix.Views
{
    public partial class WifiPairingWindow : Window
    {
        public WifiPairingWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
