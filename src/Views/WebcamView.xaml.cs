/*
 * Keeps the webcam preview's frame styling and clip shape in step with its size, the app theme and
 * the frame settings on the bound MainViewModel. Size changes, theme notifications and relevant
 * view-model property changes all end in UpdateClipping. The theme and view-model handlers are
 * stored in fields so the same delegate instances can be detached on Unloaded and reattached on
 * Loaded. UpdateClipping finds a usable size, reads the frame settings with defaults, then asks
 * WebcamFrameHelper to style the border and build the matching clip geometry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using PeltaTix.ViewModels;

namespace PeltaTix.Views
{
    public partial class WebcamView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Kept in a field because the static ThemeChanged event can only drop a handler by the
        /// same delegate instance.
        /// </summary>
        private Action<string>? _themeChangedHandler;
        /// <summary>
        /// Created on the first DataContextChanged to a MainViewModel and then reused for every
        /// later model.
        /// </summary>
        private PropertyChangedEventHandler? _vmPropertyChangedHandler;

        public WebcamView()
        {
            InitializeComponent();
            
            Loaded += (s, e) => UpdateClipping();
            StudioPreviewGrid.SizeChanged += (s, e) => UpdateClipping();
            StudioPreviewBorder.SizeChanged += (s, e) => UpdateClipping();
            
            // Subscribe to theme changes
            _themeChangedHandler = (theme) => Dispatcher.Invoke(UpdateClipping);
            MainViewModel.ThemeChanged += _themeChangedHandler;

            // Unsubscribe on unload to prevent memory leaks
            Unloaded += (s, e) =>
            {
                if (_themeChangedHandler != null) MainViewModel.ThemeChanged -= _themeChangedHandler;
                if (DataContext is MainViewModel vm) vm.PropertyChanged -= _vmPropertyChangedHandler;
            };

            // Subscribe again when the view is loaded after an unload
            Loaded += (s, e) =>
            {
                // Removing before adding leaves one subscription, even though the constructor
                // already subscribed and Loaded can fire more than once.
                if (_themeChangedHandler != null)
                {
                    MainViewModel.ThemeChanged -= _themeChangedHandler;
                    MainViewModel.ThemeChanged += _themeChangedHandler;
                }
                if (DataContext is MainViewModel vm)
                {
                    vm.PropertyChanged -= _vmPropertyChangedHandler;
                    vm.PropertyChanged += _vmPropertyChangedHandler;
                }
            };
            
            DataContextChanged += (s, e) =>
            {
                // Detaching from the previous model stops its property changes from re-clipping
                // this view.
                if (e.OldValue is MainViewModel oldVm) oldVm.PropertyChanged -= _vmPropertyChangedHandler;
                if (DataContext is MainViewModel vm)
                {
                    vm.PropertyChanged -= _vmPropertyChangedHandler;
                    vm.PropertyChanged += _vmPropertyChangedHandler ??= (sender, args) =>
                    {
                        // Only these five properties affect the frame's shape or styling, so every
                        // other notification is ignored.
                        if (args.PropertyName == nameof(MainViewModel.SelectedFrameType) || 
                            args.PropertyName == nameof(MainViewModel.CustomFramePath) ||
                            args.PropertyName == nameof(MainViewModel.WebcamBorderColor) ||
                            args.PropertyName == nameof(MainViewModel.WebcamBorderThickness) ||
                            args.PropertyName == nameof(MainViewModel.WebcamGlowIntensity))
                        {
                            Dispatcher.Invoke(UpdateClipping);
                        }
                    };
                }
                // Runs whatever the new context is, so the frame refreshes from the new model's
                // values or from the defaults.
                UpdateClipping();
            };
        }

        private void UpdateClipping()
        {
            if (StudioPreviewGrid == null || StudioPreviewBorder == null) return;
            
            double width = StudioPreviewGrid.ActualWidth;
            double height = StudioPreviewGrid.ActualHeight;

            // Before layout, ActualWidth is 0, so the border's set Width minus its side
            // thicknesses is used instead, e.g. Width 200 with thickness 4 on each side gives 192.
            if (width <= 0 || double.IsNaN(width))
            {
                var thickness = StudioPreviewBorder.BorderThickness;
                width = Math.Max(0, StudioPreviewBorder.Width - thickness.Left - thickness.Right);
            }
            if (height <= 0 || double.IsNaN(height))
            {
                var thickness = StudioPreviewBorder.BorderThickness;
                height = Math.Max(0, StudioPreviewBorder.Height - thickness.Top - thickness.Bottom);
            }

            // Nothing is styled or clipped until a positive size is known.
            if (width <= 0 || height <= 0) return;
            
            var vm = DataContext as MainViewModel;
            // With no MainViewModel, a circle frame, thickness 3.5 and glow 24 are used, with no
            // custom path or colour.
            var type = vm?.SelectedFrameType ?? PeltaTix.Models.WebcamFrameType.Circle;
            var customPath = vm?.CustomFramePath;
            var borderColor = vm?.WebcamBorderColor;
            var borderThickness = vm?.WebcamBorderThickness ?? 3.5;
            var glowIntensity = vm?.WebcamGlowIntensity ?? 24;

            Helpers.WebcamFrameHelper.ApplyFrameStyle(type, StudioPreviewBorder, StudioVectorFramePath, StudioCustomFrameOverlay, customPath, width, height, borderColor, borderThickness, glowIntensity);
            // The clip uses the same frame type and size as the styling, so the preview content is
            // cut to the frame outline.
            StudioPreviewGrid.Clip = Helpers.WebcamFrameHelper.CreateGeometry(type, width, height);
        }
    }
}
