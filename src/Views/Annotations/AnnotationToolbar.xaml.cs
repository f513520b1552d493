/*
 * Floating toolbar that drives an AnnotationWindow overlay: each button handler forwards to the
 * parent's SetTool, CycleColor, Undo, ClearAll or Close, and the public methods expose the same
 * actions to outside callers. The colour swatch mirrors the parent through its ColorChanged event.
 * Tool toggles are kept mutually exclusive by remembering the one checked button in _activeButton.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PeltaTix.Views.Annotations
{
    public partial class AnnotationToolbar : Window
    {
        private readonly AnnotationWindow _parent;
        /// <summary>
        /// The single checked tool toggle, so SelectTool can uncheck it when another tool is
        /// picked.
        /// </summary>
        private ToggleButton? _activeButton;

        public AnnotationToolbar(AnnotationWindow parent)
        {
            InitializeComponent();
            _parent = parent;
            
            // Sync with parent
            _parent.ColorChanged += (s, color) => SetColorInternal(color);
            // The event only reports later changes, so the swatch is filled once here with the
            // parent's current colour.
            SetColorInternal(_parent.ActiveColor);
        }

        private void SetColorInternal(Color c)
        {
            ColorIndicator.Fill = new SolidColorBrush(c); 
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Tool_Click(object sender, RoutedEventArgs e)
        {
            var btn = (ToggleButton)sender;
            // A button without a tooltip yields "None", which SelectTool treats as the cursor.
            string tool = btn.ToolTip?.ToString() ?? "None";
            
            // If tooltip is "Pen (Ctrl+Alt+1)", extract "Pen". 
            if (tool.Contains(" ")) tool = tool.Split(' ')[0]; 
            
            // The toggle has already flipped by the time Click runs, so unchecking the active tool
            // falls back to Cursor and re-checks CursorBtn.
            if (btn.IsChecked == true)
            {
                SelectTool(tool);
            }
            else
            {
                // If user un-clicks, default to Cursor (None)
                SelectTool("Cursor");
            }
        }

        public void SelectTool(string toolName)
        {
            // Normalize input
            if (toolName.Contains(" ")) toolName = toolName.Split(' ')[0];

            // Unknown names map to null and take the fallback branch below.
            ToggleButton? btn = toolName switch
            {
                "Cursor" or "None" => CursorBtn,
                "Pen" => PenBtn,
                "Highlighter" => HighlighterBtn,
                "Rectangle" => RectBtn,
                "Circle" => CircleBtn,
                "Arrow" => ArrowBtn,
                "Line" => LineBtn,
                "Text" => TextBtn,
                "Eraser" => EraserBtn,
                _ => null
            };

            if (btn != null)
            {
                // Uncheck others
                if (_activeButton != null && _activeButton != btn)
                {
                    _activeButton.IsChecked = false;
                }
                
                btn.IsChecked = true;
                _activeButton = btn;
                
                // Update parent
                _parent.SetTool(btn == CursorBtn ? "None" : toolName);
            }
            else
            {
                // Fallback: Default to Cursor (None) if something weird happens
                if (_activeButton != null)
                {
                    _activeButton.IsChecked = false;
                    _activeButton = null;
                }
                // An unmatched name such as "Blur" leaves only the cursor checked and the parent
                // with no tool.
                CursorBtn.IsChecked = true;
                _activeButton = CursorBtn;
                _parent.SetTool("None");
            }
        }

        private void Color_Click(object sender, MouseButtonEventArgs e)
        {
            ToggleColor();
        }

        public void ToggleColor()
        {
            _parent?.CycleColor();
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            PerformUndo();
        }

        public void PerformUndo()
        {
            _parent.Undo();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            PerformClear();
        }

        public void PerformClear()
        {
            _parent.ClearAll();
        }

        private void Screenshot_Click(object sender, RoutedEventArgs e)
        {
            // Trigger Main Window Capture Region
            if (Application.Current?.MainWindow?.DataContext is ViewModels.MainViewModel vm)
            {
                vm.CaptureRegionCommand.Execute(null);
            }
        }

        private void StopRecording_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current?.MainWindow?.DataContext is ViewModels.MainViewModel vm)
            {
                // The toolbar and overlay close only when a recording was actually running and has
                // just been told to stop.
                if (vm.IsRecording)
                {
                    vm.StartStopCommand.Execute(null);
                    CloseToolbar();
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseToolbar();
        }

        public void CloseToolbar()
        {
            // The overlay is closed before the toolbar, so both windows go away together.
            _parent.Close(); // Kill overlay
            Close(); // Kill toolbar
        }
    }
}
