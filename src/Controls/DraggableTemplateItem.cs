/*
 * Holds a position and size as four doubles. Every set raises PropertyChanged with the property's
 * name, so bound views follow the change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PeltaTix.Controls
{
    public class DraggableTemplateItem : INotifyPropertyChanged
    {
        private double _x;
        private double _y;
        private double _width;
        private double _height;

        public double X { get => _x; set { _x = value; OnPropertyChanged(); } }
        public double Y { get => _y; set { _y = value; OnPropertyChanged(); } }
        public double Width { get => _width; set { _width = value; OnPropertyChanged(); } }
        public double Height { get => _height; set { _height = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass nothing. The
        /// event fires even when the new value equals the old one.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
