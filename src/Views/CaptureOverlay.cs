using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PeltaTix.Views
{
    /// <summary>
    /// A short white flash over the area just captured, as a shutter cue. It closes itself.
    /// </summary>
    public class CaptureOverlay : Window
    {
        public CaptureOverlay()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            IsHitTestVisible = false;
            Content = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xD4, 0xFF)),
                BorderThickness = new Thickness(3)
            };
        }

        /// <summary>
        /// rect is in device pixels; the DPI scale of reference (or of the primary screen when it
        /// has no presentation source) turns it into WPF units.
        /// </summary>
        public void ShowAt(Rect rect, Window? reference)
        {
            double scaleX = 1.0, scaleY = 1.0;
            var source = reference != null ? PresentationSource.FromVisual(reference) : null;
            if (source?.CompositionTarget != null)
            {
                scaleX = source.CompositionTarget.TransformToDevice.M11;
                scaleY = source.CompositionTarget.TransformToDevice.M22;
            }
            Left = rect.X / scaleX;
            Top = rect.Y / scaleY;
            Width = Math.Max(1, rect.Width / scaleX);
            Height = Math.Max(1, rect.Height / scaleY);

            var fade = new DoubleAnimation(0.6, 0.0, TimeSpan.FromMilliseconds(350));
            fade.Completed += (s, e) => Close();
            Show();
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
