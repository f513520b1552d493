using System.Windows;

namespace PeltaTix.Views
{
    /// <summary>
    /// The click-through frame of RegionHighlightOverlay, shown around a picked window and moved
    /// each time it is shown. The region is in physical pixels.
    /// </summary>
    public class WindowHighlightWindow : RegionHighlightOverlay
    {
        public WindowHighlightWindow() : base(new Rect())
        {
        }

        public void Show(Rect region)
        {
            double scaleX = 1.0, scaleY = 1.0;
            var mainWindow = Application.Current?.MainWindow;
            var source = mainWindow != null ? PresentationSource.FromVisual(mainWindow) : null;
            if (source?.CompositionTarget != null)
            {
                scaleX = source.CompositionTarget.TransformToDevice.M11;
                scaleY = source.CompositionTarget.TransformToDevice.M22;
            }
            Left = region.Left / scaleX;
            Top = region.Top / scaleY;
            Width = region.Width / scaleX;
            Height = region.Height / scaleY;
            Show();
        }
    }
}
