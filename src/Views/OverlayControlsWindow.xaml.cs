using System.Windows;
using System.Windows.Controls;
using PeltaTix.Helpers;

namespace PeltaTix.Views
{
    /// <summary>
    /// The small on-screen controls of the overlays: a transparent window over the whole desktop
    /// that keeps a close button at the corner of the logo, the ticker and the webcam bubble. It
    /// is kept out of recordings.
    /// </summary>
    public partial class OverlayControlsWindow : Window
    {
        public OverlayControlsWindow()
        {
            InitializeComponent();
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            SourceInitialized += (s, e) => WindowCaptureHelper.SetExcludeFromCapture(this, true);
        }

        /// <summary>
        /// Places each close button at the top-right corner of its element, or hides it while the
        /// element or its window is not on screen.
        /// </summary>
        public void UpdatePositions(Window? logoWindow, FrameworkElement? logoElement,
            Window? tickerWindow, FrameworkElement? tickerElement,
            Window? webcamWindow, FrameworkElement? webcamElement)
        {
            Place(LogoCloseButton, logoWindow, logoElement);
            Place(TickerCloseButton, tickerWindow, tickerElement);
            Place(WebcamCloseButton, webcamWindow, webcamElement);
        }

        private void Place(Button button, Window? window, FrameworkElement? element)
        {
            if (window == null || element == null || !window.IsVisible || !element.IsVisible
                || PresentationSource.FromVisual(element) == null || PresentationSource.FromVisual(this) == null)
            {
                button.Visibility = Visibility.Collapsed;
                return;
            }
            Point corner = PointFromScreen(element.PointToScreen(new Point(element.ActualWidth, 0)));
            Canvas.SetLeft(button, corner.X - button.Width / 2);
            Canvas.SetTop(button, corner.Y - button.Height / 2);
            button.Visibility = Visibility.Visible;
        }
    }
}
