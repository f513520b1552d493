/*
 * Bindable wrapper holding one color string, raising property-change notifications whenever Color
 * is set to a different value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PeltaTix.ViewModels
{
    public class GradientColorItem : ObservableObject
    {
        private string _color;
        public string Color
        {
            get => _color;
            set => SetProperty(ref _color, value);
        }

        public GradientColorItem(string color)
        {
            _color = color;
        }
    }
}
