using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PeltaTix.Views
{
    /// <summary>
    /// A frame around the picked capture region that the user can drag by its edge and resize by
    /// its grip. The inside is see-through and passes clicks on. RegionChanged follows every move
    /// and resize; SelectedRegion is the frame's current area in WPF units.
    /// </summary>
    public class RegionBorderWindow : Window
    {
        public event EventHandler? RegionChanged;

        public Rect SelectedRegion => new Rect(Left, Top, Width, Height);

        public RegionBorderWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = null;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            WindowStartupLocation = WindowStartupLocation.Manual;
            MinWidth = 20;
            MinHeight = 20;

            var border = new Border
            {
                BorderBrush = Brushes.Red,
                BorderThickness = new Thickness(3),
                Cursor = Cursors.SizeAll
            };
            border.MouseLeftButtonDown += (s, e) =>
            {
                try { DragMove(); } catch { }
            };
            Content = border;

            LocationChanged += (s, e) => RegionChanged?.Invoke(this, EventArgs.Empty);
            SizeChanged += (s, e) => RegionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
