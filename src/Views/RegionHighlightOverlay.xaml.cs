/*
 * Places a window over a given screen rectangle and makes it ignore the mouse, so it can mark a
 * region without blocking clicks on what lies beneath. The constructor converts the rectangle from
 * device pixels to WPF units using the main window's DPI scale, and the extended window styles are
 * added once the native handle exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace PeltaTix.Views
{
    public partial class RegionHighlightOverlay : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_LAYERED = 0x00080000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public RegionHighlightOverlay(Rect region)
        {
            InitializeComponent();

            this.SourceInitialized += RegionHighlightOverlay_SourceInitialized;

            // Scale and position
            var mainWindow = Application.Current?.MainWindow;
            var source = mainWindow != null ? PresentationSource.FromVisual(mainWindow) : null;
            if (source?.CompositionTarget != null)
            {
                // M11 and M22 are the device-per-unit scale factors; at 150% scaling, a region
                // starting at pixel 300 gets Left 200.
                double dpiX = source.CompositionTarget.TransformToDevice.M11;
                double dpiY = source.CompositionTarget.TransformToDevice.M22;
                
                this.Left = region.Left / dpiX;
                this.Top = region.Top / dpiY;
                this.Width = region.Width / dpiX;
                this.Height = region.Height / dpiY;
            }
            else
            {
                // Without a main window to read the DPI from, the rectangle is used unscaled, as
                // if the scale were 1.
                this.Left = region.Left;
                this.Top = region.Top;
                this.Width = region.Width;
                this.Height = region.Height;
            }
        }

        private void RegionHighlightOverlay_SourceInitialized(object? sender, EventArgs e)
        {
            // SourceInitialized is the first point where the window has a native handle to
            // restyle; WS_EX_TRANSPARENT together with WS_EX_LAYERED lets mouse input pass through
            // to windows below, and OR-ing keeps the existing styles.
            var hwnd = new WindowInteropHelper(this).Handle;
            var extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_TRANSPARENT | WS_EX_LAYERED);
        }
    }
}
