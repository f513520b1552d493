/*
 * A full-virtual-desktop overlay that returns a capture target in one of three modes, chosen by
 * IsWindowPicker and IsFixedSize. The Loaded handler reads those flags to set the instructions and
 * to preload the window list, so the caller must set them before the window loads. In picker mode
 * MouseMove hit-tests the cursor against the window list and remembers the hovered window, and
 * MouseDown commits it. Fixed-size mode keeps a preview box centred on the cursor and commits on
 * click; free mode draws a rectangle from MouseDown to MouseUp. A commit sets DialogResult true
 * and Escape sets it false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using PeltaTix.Helpers;

namespace PeltaTix.Views;

/// <summary>
/// UI dialog to drag-select Region Recording boundary.
/// Constrains capture borders onto specific screen coordinate vectors.
/// </summary>
public partial class SelectionWindow : Window
{
    /// <summary>
    /// Anchor of a free-mode drag in window-local DIPs; set on MouseDown, measured against in
    /// MouseMove and MouseUp.
    /// </summary>
    private Point _startPoint;
    /// <summary>
    /// True only between a free-mode press and release; gates drawing in MouseMove and the commit
    /// in MouseUp.
    /// </summary>
    private bool _isSelecting = false;
    /// <summary>
    /// Filled once in Loaded in picker mode; stays null if loading throws, and then MouseMove never
    /// finds a window.
    /// </summary>
    private List<PeltaTix.Helpers.WindowHelper.WindowInfo> _openWindows;
    /// <summary>
    /// Last window under the cursor as found by MouseMove, or default when the cursor is over none.
    /// </summary>
    private PeltaTix.Helpers.WindowHelper.WindowInfo _hoveredWindow;

    /// <summary>
    /// Units depend on the mode: the picked window's own Rect in picker mode, DPI-scaled pixels in
    /// the picker fallback, desktop DIPs in fixed and free modes.
    /// </summary>
    public Rect SelectedRegion { get; private set; }
    /// <summary>
    /// Set only when a hovered window is picked; the fallback and other modes leave it zero and the
    /// title empty.
    /// </summary>
    public IntPtr SelectedWindowHandle { get; private set; }
    public string SelectedWindowTitle { get; private set; } = string.Empty;
    /// <summary>
    /// Checked before IsFixedSize everywhere, so if both are true the picker behaviour wins.
    /// </summary>
    public bool IsWindowPicker { get; set; } = false;

    public bool IsFixedSize { get; set; } = false;
    /// <summary>
    /// In DIPs; used directly for the box size and for centring it on the cursor.
    /// </summary>
    public Size FixedSize { get; set; }

    public SelectionWindow()
    {
        InitializeComponent();
        
        // Match virtual desktop spanning coordinates
        this.Cursor = System.Windows.Input.Cursors.Cross;
        // With the overlay's origin at the virtual screen origin, adding Left/Top to a
        // window-local point gives a desktop coordinate, which every mode relies on.
        this.Left = SystemParameters.VirtualScreenLeft;
        this.Top = SystemParameters.VirtualScreenTop;
        this.Width = SystemParameters.VirtualScreenWidth;
        this.Height = SystemParameters.VirtualScreenHeight;
        
        // The mode flags are assigned after construction (for example by an object initializer),
        // so reading them here would still see the defaults.
        this.Loaded += SelectionWindow_Loaded;
    }

    /// <summary>
    /// Scale from DIPs to physical pixels; for example 1.5 at 144 DPI maps 100 DIPs to 150 pixels.
    /// They stay at 1.0 if GetDpi throws or reports a non-positive value.
    /// </summary>
    private double _dpiScaleX = 1.0;
    private double _dpiScaleY = 1.0;

    private void SelectionWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var dpiInfo = VisualTreeHelper.GetDpi(this);
            if (dpiInfo.DpiScaleX > 0) _dpiScaleX = dpiInfo.DpiScaleX;
            if (dpiInfo.DpiScaleY > 0) _dpiScaleY = dpiInfo.DpiScaleY;
        }
        catch { }

        if (IsWindowPicker)
        {
            InstructionText.Text = "Hover over any window and Click to capture it. Press ESC to cancel.";
            InstructionIcon.Text = "\uE737";

            try
            {
                // Taken once, so windows opened or moved after the overlay loads are not reflected
                // while it is open.
                _openWindows = PeltaTix.Helpers.WindowHelper.GetOpenWindows();
            }
            catch { }
        }
        else if (IsFixedSize)
        {
            // The box is sized here but is not positioned until the first MouseMove.
            SelectionBorder.Width = FixedSize.Width;
            SelectionBorder.Height = FixedSize.Height;
            SelectionBorder.Visibility = Visibility.Visible;
            SizeBadge.Visibility = Visibility.Visible;
            SizeText.Text = $"{FixedSize.Width} × {FixedSize.Height} (Fixed)";

            InstructionText.Text = "Move box to target area and Click to confirm. Press ESC to cancel.";
        }
        else
        {
            InstructionText.Text = "Click and drag to select region. Press ESC to cancel.";
            InstructionIcon.Text = "\uE722";
        }
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            if (IsWindowPicker)
            {
                // The fallback runs only while _hoveredWindow has a zero handle. MouseMove resets
                // it when the cursor is over no window, so a click on an empty area takes the
                // fallback.
                if (_hoveredWindow.Handle != IntPtr.Zero)
                {
                    SelectedWindowHandle = _hoveredWindow.Handle;
                    SelectedWindowTitle = _hoveredWindow.Title;
                    SelectedRegion = new Rect(
                        _hoveredWindow.Rect.Left, 
                        _hoveredWindow.Rect.Top, 
                        _hoveredWindow.Rect.Width, 
                        _hoveredWindow.Rect.Height);

                    // Setting DialogResult throws unless the window was opened with ShowDialog;
                    // the catch lets Close still run when it was shown modelessly.
                    try { DialogResult = true; } catch { }
                    Close();
                }
                else
                {
                    // Default fallback: select custom-centered 500x400 target region
                    var pos = e.GetPosition(this);
                    // Turns the window-local DIP position into a desktop DIP position.
                    double screenX = pos.X + this.Left;
                    double screenY = pos.Y + this.Top;

                    double physW = 500;
                    double physH = 400;

                    // Centres a 500×400 pixel box on the cursor in physical pixels, clamped only
                    // at zero. For example, desktop (400,300) at scale 1.5 becomes (600,450),
                    // giving origin (350,250).
                    double fallbackX = Math.Max(0, (screenX * _dpiScaleX) - physW / 2.0);
                    double fallbackY = Math.Max(0, (screenY * _dpiScaleY) - physH / 2.0);

                    SelectedRegion = new Rect(
                        fallbackX,
                        fallbackY,
                        physW,
                        physH);

                    try { DialogResult = true; } catch { }
                    Close();
                }
            }
            else if (IsFixedSize)
            {
                // Center the fixed-size preview box where clicked
                var pos = e.GetPosition(this);
                // For example, FixedSize 640×360 and a click at local (1000,500) give x=680 and
                // y=320. Left/Top are then added, with no DPI scaling.
                double x = pos.X - FixedSize.Width / 2.0;
                double y = pos.Y - FixedSize.Height / 2.0;

                SelectedRegion = new Rect(x + Left, y + Top, FixedSize.Width, FixedSize.Height);
                
                try { DialogResult = true; } catch { }
                Close();
            }
            else
            {
                // Begins a free drag with a zero-size border at the press point; MouseMove then
                // grows it.
                _isSelecting = true;
                _startPoint = e.GetPosition(this);
                SelectionBorder.Visibility = Visibility.Visible;
                SizeBadge.Visibility = Visibility.Visible;
                
                Canvas.SetLeft(SelectionBorder, _startPoint.X);
                Canvas.SetTop(SelectionBorder, _startPoint.Y);
                SelectionBorder.Width = 0;
                SelectionBorder.Height = 0;
            }
        }
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(this);

        if (IsWindowPicker)
        {
            // Converts to physical pixels so the cursor can be compared with the window
            // rectangles.
            double screenX = pos.X + this.Left;
            double screenY = pos.Y + this.Top;

            double physX = screenX * _dpiScaleX;
            double physY = screenY * _dpiScaleY;

            bool found = false;
            if (_openWindows != null)
            {
                // The first match in list order wins, so the list order decides between
                // overlapping windows. Windows of 50 pixels or less in either dimension are
                // skipped.
                foreach (var w in _openWindows)
                {
                    if (w.Rect.Width > 50 && w.Rect.Height > 50 && 
                        physX >= w.Rect.Left && physX <= w.Rect.Right &&
                        physY >= w.Rect.Top && physY <= w.Rect.Bottom)
                    {
                        _hoveredWindow = w;
                        found = true;

                        // Inverse conversion, from physical pixels back to window-local DIPs; for
                        // example, a left edge of 300 at scale 1.5 with Left 0 gives 200.
                        double borderX = (w.Rect.Left / _dpiScaleX) - this.Left;
                        double borderY = (w.Rect.Top / _dpiScaleY) - this.Top;
                        double borderW = w.Rect.Width / _dpiScaleX;
                        double borderH = w.Rect.Height / _dpiScaleY;

                        Canvas.SetLeft(SelectionBorder, borderX);
                        Canvas.SetTop(SelectionBorder, borderY);
                        // Keeps the highlight at least 10 DIPs wide and high.
                        SelectionBorder.Width = Math.Max(10, borderW);
                        SelectionBorder.Height = Math.Max(10, borderH);
                        SelectionBorder.Visibility = Visibility.Visible;

                        SizeText.Text = $"{w.Title} ({w.Rect.Width} × {w.Rect.Height})";
                        SizeBadge.Visibility = Visibility.Visible;
                        // Places the badge 8 DIPs inside the highlight's top-left corner, never
                        // closer than 10 to the overlay edge.
                        Canvas.SetLeft(SizeBadge, Math.Max(10, borderX + 8));
                        Canvas.SetTop(SizeBadge, Math.Max(10, borderY + 8));
                        break;
                    }
                }
            }

            if (!found)
            {
                // Clearing this makes a click here take the fallback in MouseDown.
                _hoveredWindow = default;
                SelectionBorder.Visibility = Visibility.Collapsed;
                SizeBadge.Visibility = Visibility.Collapsed;
            }
        }
        else if (IsFixedSize)
        {
            // Uses the same centring arithmetic as MouseDown, so the committed rectangle matches
            // the preview. The badge sits 32 DIPs above the box, with its top no less than 10.
            double x = pos.X - FixedSize.Width / 2.0;
            double y = pos.Y - FixedSize.Height / 2.0;
            Canvas.SetLeft(SelectionBorder, x);
            Canvas.SetTop(SelectionBorder, y);
            Canvas.SetLeft(SizeBadge, x);
            Canvas.SetTop(SizeBadge, Math.Max(10, y - 32));
        }
        else if (_isSelecting)
        {
            // Normalises a drag in any direction; for example, a start of (300,200) and a cursor
            // at (100,250) give x=100, y=200, w=200, h=50.
            double x = Math.Min(pos.X, _startPoint.X);
            double y = Math.Min(pos.Y, _startPoint.Y);
            double w = Math.Abs(pos.X - _startPoint.X);
            double h = Math.Abs(pos.Y - _startPoint.Y);

            Canvas.SetLeft(SelectionBorder, x);
            Canvas.SetTop(SelectionBorder, y);
            SelectionBorder.Width = w;
            SelectionBorder.Height = h;

            // The badge shows the size scaled to physical pixels, although the border itself is in
            // DIPs.
            SizeText.Text = $"{Math.Round(w * _dpiScaleX)} × {Math.Round(h * _dpiScaleY)}";
            SizeBadge.Visibility = Visibility.Visible;
            Canvas.SetLeft(SizeBadge, x);
            Canvas.SetTop(SizeBadge, Math.Max(10, y - 32));
        }
    }

    private void Window_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only a free-mode drag that began in MouseDown commits here; the other modes commit on
        // press.
        if (_isSelecting && !IsFixedSize && !IsWindowPicker)
        {
            _isSelecting = false;
            var pos = e.GetPosition(this);

            double x = Math.Min(pos.X, _startPoint.X);
            double y = Math.Min(pos.Y, _startPoint.Y);
            double w = Math.Abs(pos.X - _startPoint.X);
            double h = Math.Abs(pos.Y - _startPoint.Y);

            // Convert local selection coordinates back to visual desktop offset coordinates
            SelectedRegion = new Rect(
                x + Left,
                y + Top,
                w,
                h
            );

            // A selection of 10 DIPs or less in either dimension is discarded and the overlay
            // stays open for another drag. SelectedRegion still holds the small rectangle.
            if (w > 10 && h > 10)
            {
                try { DialogResult = true; } catch { }
                Close();
            }
            else
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                SizeBadge.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels in every mode, including in the middle of a drag.
        if (e.Key == Key.Escape)
        {
            try { DialogResult = false; } catch { }
            Close();
        }
    }
}
