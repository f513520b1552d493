using System.Windows;
using System.Windows.Input;

namespace PeltaTix.Views
{
    /// <summary>
    /// Shown when a Pro-only feature is switched on without a Pro license or trial. It only reports
    /// the user's choice; the caller opens activation or the Buy Pro page.
    /// </summary>
    public partial class ProFeaturePromptWindow : Window
    {
        public bool ActivateRequested { get; private set; }
        public bool UpgradeRequested { get; private set; }

        public ProFeaturePromptWindow()
        {
            InitializeComponent();
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            ActivateRequested = true;
            DialogResult = true;
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            UpgradeRequested = true;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }
    }
}
