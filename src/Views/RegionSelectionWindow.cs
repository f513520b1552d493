namespace PeltaTix.Views
{
    /// <summary>
    /// The drag-to-select overlay of SelectionWindow, for screenshots: SelectedRegion is in
    /// virtual-desktop DIPs, SelectionMade tells a confirmed drag from a cancel.
    /// </summary>
    public class RegionSelectionWindow : SelectionWindow
    {
        public bool SelectionMade => DialogResult == true;
    }
}
