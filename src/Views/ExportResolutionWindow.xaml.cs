/*
 * Collects export settings in a modal dialog: resolution, CRF quality with its encoder preset and
 * audio bitrate, and frame rate. The constructor records the project canvas size and seeds
 * SelectedWidth and SelectedHeight from it. The Loaded handler then fills the project-canvas
 * item's texts and selects it. Radio handlers update the quality and fps properties as the user
 * clicks, and ExportButton_Click turns the selected list item into final dimensions before closing
 * with DialogResult true. Callers should read the Selected properties only after a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PeltaTix.Views
{
    public partial class ExportResolutionWindow : Window
    {
        /// <summary>
        /// These start at 1920×1080 but the constructor overwrites them with the project size.
        /// </summary>
        public int? SelectedWidth { get; private set; } = 1920;
        public int? SelectedHeight { get; private set; } = 1080;
        /// <summary>
        /// These defaults (CRF 16, medium, 60 fps, 320 kbps) hold until a quality or fps radio
        /// handler changes them.
        /// </summary>
        public int SelectedCrf { get; private set; } = 16;
        public string SelectedPreset { get; private set; } = "medium";
        public int SelectedFps { get; private set; } = 60;
        public int SelectedAudioBitrateKbps { get; private set; } = 320;

        private readonly int _projectWidth = 1920;
        private readonly int _projectHeight = 1080;
        private readonly string _projectAspectName = "16:9 Landscape";

        public ExportResolutionWindow() : this(1920, 1080, "16:9 Landscape")
        {
        }

        public ExportResolutionWindow(int projectWidth, int projectHeight, string projectAspectName = "16:9 Landscape")
        {
            // Non-positive sizes fall back to 1920×1080, so the orientation tests in
            // ExportButton_Click always compare positive values.
            _projectWidth = projectWidth > 0 ? projectWidth : 1920;
            _projectHeight = projectHeight > 0 ? projectHeight : 1080;
            _projectAspectName = string.IsNullOrEmpty(projectAspectName) ? "16:9 Landscape" : projectAspectName;

            // Until Export is clicked, the dimensions mirror the project canvas.
            SelectedWidth = _projectWidth;
            SelectedHeight = _projectHeight;

            InitializeComponent();

            // This work is deferred to Loaded, when the named XAML elements exist. Selecting
            // ItemProjectCanvas also raises SelectionChanged, which collapses the custom inputs.
            Loaded += (s, e) =>
            {
                if (TxtProjectCanvasTitle != null)
                {
                    TxtProjectCanvasTitle.Text = $"Match Project Canvas • {_projectAspectName}";
                }
                if (TxtProjectCanvasDesc != null)
                {
                    TxtProjectCanvasDesc.Text = $"{_projectWidth} × {_projectHeight} • Exact timeline preview frame match (Zero distortion)";
                }

                if (ItemProjectCanvas != null)
                {
                    ItemProjectCanvas.IsSelected = true;
                }
            };
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging the window from wherever this handler is attached moves it.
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

        private void QualityRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Each radio's Tag holds its CRF as text; a missing or non-numeric Tag leaves every
            // setting unchanged.
            if (sender is RadioButton rb && rb.Tag is string tagStr && int.TryParse(tagStr, out int crfVal))
            {
                SelectedCrf = crfVal;
                // CRF 14 and 16 get explicit presets, while any other parsed value takes the fast,
                // 256 kbps branch and SelectedCrf keeps that value.
                if (crfVal == 14)
                {
                    SelectedPreset = "slow";
                    SelectedAudioBitrateKbps = 320;
                    // The null checks cover Checked firing while XAML is still loading, before
                    // later named elements exist.
                    if (TxtQualityDescription != null)
                    {
                        TxtQualityDescription.Text = "Ultra Master (Lossless): CRF 14 studio archival master, slow high-precision encoding, zero pixelation, maximum crispness.";
                    }
                }
                else if (crfVal == 16)
                {
                    SelectedPreset = "medium";
                    SelectedAudioBitrateKbps = 320;
                    if (TxtQualityDescription != null)
                    {
                        TxtQualityDescription.Text = "High Quality (Recommended): CRF 16 broadcast grade, Adobe Premiere / DaVinci studio standard, razor-sharp text and edges, 320kbps audio.";
                    }
                }
                else
                {
                    SelectedPreset = "fast";
                    SelectedAudioBitrateKbps = 256;
                    if (TxtQualityDescription != null)
                    {
                        TxtQualityDescription.Text = "Balanced: CRF 19 fast export, clean text and compact web file size.";
                    }
                }
            }
        }

        private void FpsRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string tagStr && int.TryParse(tagStr, out int fpsVal))
            {
                // A non-numeric tag leaves the previous fps, which starts at 60.
                SelectedFps = fpsVal;
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var item = ResolutionsListBox.SelectedItem as ListBoxItem;
            if (item != null)
            {
                // An item without a Tag is treated as the project canvas.
                string tag = item.Tag?.ToString() ?? "ProjectCanvas";
                // Orientation comes from the project canvas, not from the list item. A 1080×1920
                // project choosing HD_720p exports 720×1280, and a square project gets 720×720.
                bool isPortrait = _projectHeight > _projectWidth;
                bool isSquare = _projectHeight == _projectWidth;

                switch (tag)
                {
                    case "ProjectCanvas":
                        SelectedWidth = _projectWidth;
                        SelectedHeight = _projectHeight;
                        break;
                    case "SD_480p":
                        if (isPortrait) { SelectedWidth = 480; SelectedHeight = 854; }
                        else if (isSquare) { SelectedWidth = 480; SelectedHeight = 480; }
                        else { SelectedWidth = 854; SelectedHeight = 480; }
                        break;
                    case "HD_720p":
                        if (isPortrait) { SelectedWidth = 720; SelectedHeight = 1280; }
                        else if (isSquare) { SelectedWidth = 720; SelectedHeight = 720; }
                        else { SelectedWidth = 1280; SelectedHeight = 720; }
                        break;
                    case "FHD_1080p":
                        if (isPortrait) { SelectedWidth = 1080; SelectedHeight = 1920; }
                        else if (isSquare) { SelectedWidth = 1080; SelectedHeight = 1080; }
                        else { SelectedWidth = 1920; SelectedHeight = 1080; }
                        break;
                    case "QHD_1440p":
                        if (isPortrait) { SelectedWidth = 1440; SelectedHeight = 2560; }
                        else if (isSquare) { SelectedWidth = 1440; SelectedHeight = 1440; }
                        else { SelectedWidth = 2560; SelectedHeight = 1440; }
                        break;
                    case "UHD_4K":
                        if (isPortrait) { SelectedWidth = 2160; SelectedHeight = 3840; }
                        else if (isSquare) { SelectedWidth = 2160; SelectedHeight = 2160; }
                        else { SelectedWidth = 3840; SelectedHeight = 2160; }
                        break;
                    case "UHD_8K":
                        if (isPortrait) { SelectedWidth = 4320; SelectedHeight = 7680; }
                        else if (isSquare) { SelectedWidth = 4320; SelectedHeight = 4320; }
                        else { SelectedWidth = 7680; SelectedHeight = 4320; }
                        break;
                    case "Custom":
                        // Odd values are rounded up to even, so 1279×721 becomes 1280×722. Zero,
                        // negative or non-numeric input shows a warning and returns without
                        // closing.
                        if (int.TryParse(TxtCustomWidth.Text, out int cw) && int.TryParse(TxtCustomHeight.Text, out int ch) && cw > 0 && ch > 0)
                        {
                            SelectedWidth = (cw % 2 == 0) ? cw : cw + 1;
                            SelectedHeight = (ch % 2 == 0) ? ch : ch + 1;
                        }
                        else
                        {
                            PXMessageBox.Show("Please enter valid width and height values (integers greater than 0).", "Invalid Custom Resolution", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        break;
                    // "Original" and any unknown tag fall back to the project size.
                    case "Original":
                    default:
                        SelectedWidth = _projectWidth;
                        SelectedHeight = _projectHeight;
                        break;
                }

                DialogResult = true;
                Close();
            }
            else
            {
                // With nothing selected, the dialog stays open.
                PXMessageBox.Show("Please select a resolution option to proceed.", "Select Resolution", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ResolutionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent, before CustomInputsPanel is
            // assigned, hence the early return.
            if (CustomInputsPanel == null)
            {
                return;
            }

            var item = ResolutionsListBox.SelectedItem as ListBoxItem;
            if (item != null && item.Tag?.ToString() == "Custom")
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
            if (sender is TextBox tb)
            {
                // Gives the focused custom size box an accent border, which LostFocus below
                // restores.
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
