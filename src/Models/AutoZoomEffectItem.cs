/*
 * Describes one auto-zoom effect choice for display, and only IsSelected notifies bindings when it
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PeltaTix.Models
{
    public class AutoZoomEffectItem : ObservableObject
    {
        public AutoZoomEffect Effect { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Badge { get; set; } = string.Empty;
        public string BadgeColor { get; set; } = "#00D4FF"; // Default premium cyan
        public string Icon { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // SetProperty stores the value and raises PropertyChanged only when it differs from
            // the current one.
            set => SetProperty(ref _isSelected, value);
        }
    }
}
