namespace PeltaTix.Views
{
    /// <summary>
    /// SelectionWindow in window-picking mode: hover a window and click it. SelectedRegion is the
    /// window's bounds in physical pixels.
    /// </summary>
    public class WindowPicker : SelectionWindow
    {
        public WindowPicker()
        {
            IsWindowPicker = true;
        }

        public bool SelectionMade => DialogResult == true;
    }
}
