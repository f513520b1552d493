/*
 * Lets the user pick a canvas size from a list of presets or type a custom width and height, then
 * hands the result back through read-only properties once the dialog closes. The caller can call
 * PreselectTag to highlight the current preset before showing the window. Choosing the Custom
 * preset shows the width and height inputs. Apply turns the selected item's Tag into a width,
 * height and display name, and ends the dialog with a true result; Cancel ends it with false and
 * leaves every property unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PeltaTix.Views
{
    public partial class CanvasAspectRatioWindow : Window
    {
        /// <summary>
        /// These defaults are what the caller reads if the dialog is cancelled or closed without
        /// Apply.
        /// </summary>
        public int TargetWidth { get; private set; } = 1920;
        public int TargetHeight { get; private set; } = 1080;
        public string AspectRatioName { get; private set; } = "16:9 Landscape";
        public string AspectRatioTag { get; private set; } = "16:9_FHD";

        public CanvasAspectRatioWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selects the first list item whose Tag text matches tag exactly, case included; if
        /// nothing matches, the current selection stays as it is.
        /// </summary>
        public void PreselectTag(string tag)
        {
            if (AspectPresetsListBox == null) return;

            // The loop casts every item to ListBoxItem, so the list may only contain ListBoxItem
            // entries; any other item type throws here.
            foreach (ListBoxItem item in AspectPresetsListBox.Items)
            {
                if (item.Tag?.ToString() == tag)
                {
                    AspectPresetsListBox.SelectedItem = item;
                    break;
                }
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so the window is moved only
            // when this event reports the button as pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (AspectPresetsListBox.SelectedItem is ListBoxItem selectedItem)
            {
                // A missing tag becomes "16:9_FHD", which no case below names, so it reaches the
                // default case and gives 1920x1080.
                var tag = selectedItem.Tag?.ToString() ?? "16:9_FHD";
                // The tag is stored before the switch, so a tag the switch does not know is kept
                // as it is while the size falls back to 1920x1080.
                AspectRatioTag = tag;

                switch (tag)
                {
                    case "9:16_FHD":
                        TargetWidth = 1080;
                        TargetHeight = 1920;
                        AspectRatioName = "9:16 Portrait";
                        break;
                    case "1:1_Square":
                        TargetWidth = 1080;
                        TargetHeight = 1080;
                        AspectRatioName = "1:1 Square";
                        break;
                    case "4:5_Feed":
                        TargetWidth = 1080;
                        TargetHeight = 1350;
                        AspectRatioName = "4:5 Feed";
                        break;
                    case "4:3_Standard":
                        TargetWidth = 1440;
                        TargetHeight = 1080;
                        AspectRatioName = "4:3 Standard";
                        break;
                    case "21:9_Cinematic":
                        TargetWidth = 2560;
                        TargetHeight = 1080;
                        AspectRatioName = "21:9 Ultrawide";
                        break;
                    case "Custom":
                        // Both fields must parse as whole numbers above zero: "1280" and "720"
                        // give 1280x720 named "Custom (1280x720)", while "0", "-5" or "abc" show a
                        // warning.
                        if (int.TryParse(TxtCustomWidth.Text, out int w) && 
                            int.TryParse(TxtCustomHeight.Text, out int h) && 
                            w > 0 && h > 0)
                        {
                            TargetWidth = w;
                            TargetHeight = h;
                            AspectRatioName = $"Custom ({w}x{h})";
                        }
                        else
                        {
                            PXMessageBox.Show("Please enter valid positive numbers for Width and Height.", "Invalid Custom Size", MessageBoxButton.OK, MessageBoxImage.Warning);
                            // Returning here keeps the dialog open so the user can fix the
                            // numbers; AspectRatioTag already holds "Custom" at this point.
                            return;
                        }
                        break;
                    default:
                        TargetWidth = 1920;
                        TargetHeight = 1080;
                        AspectRatioName = "16:9 Landscape";
                        break;
                }
                // Setting DialogResult to true is what makes ShowDialog return true to the caller.
                DialogResult = true;
                Close();
            }
            else
            {
                PXMessageBox.Show("Please select an aspect ratio preset.", "Select Preset", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void AspectPresetsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This handler can run before the panel field is assigned, so it does nothing until
            // the panel exists.
            if (CustomInputsPanel == null) return;

            if (AspectPresetsListBox.SelectedItem is ListBoxItem selectedItem &&
                selectedItem.Tag?.ToString() == "Custom")
            {
                CustomInputsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                CustomInputsPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void TxtCustom_GotFocus(object sender, RoutedEventArgs e)
        {
            // Gives a focused size box a highlight border; the LostFocus handler below puts back
            // the normal border color.
            if (sender is TextBox tb)
            {
                tb.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D2FF"));
            }
        }

        private void TxtCustom_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                tb.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A3A42"));
            }
        }
    }
}
