/*
 * Implements a transparent annotation overlay spanning the whole virtual desktop, on which the
 * user draws ink, shapes, arrows and text over the screen. The selected tool string decides both
 * how the InkCanvas behaves and how the preview mouse handlers react, so SetTool must run before
 * drawing takes effect. A shape is built across mouse down, move and up in _tempShape, while ink
 * strokes arrive through StrokeCollected. Each finished or erased item is pushed onto one shared
 * history stack that Undo pops in reverse order. Key presses are routed to the toolbar, with
 * user-configured shortcuts checked before fixed fallback keys.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PeltaTix.Views.Annotations
{
    public partial class AnnotationWindow : Window
    {
        /// <summary>
        /// One undo step. Undo removes whichever of these members are set, or puts back an element
        /// that the eraser removed.
        /// </summary>
        private class ActionInfo
        {
            /// <summary>
            /// Set only for entries pushed by the shape eraser; Undo then adds Element back instead
            /// of removing it.
            /// </summary>
            public bool Erased { get; set; }
            public Stroke? Stroke { get; set; }
            public UIElement? Element { get; set; }
            /// <summary>
            /// Holds the line of an arrow, so that undoing the arrow removes both its head polygon
            /// and its shaft.
            /// </summary>
            public UIElement? SecondaryElement { get; set; }
        }

        /// <summary>
        /// One of "None", "Pen", "Highlighter", "Eraser", "Text", "Rectangle", "Circle", "Arrow" or
        /// "Line"; any other value falls into the cursor branch of SetTool and is ignored by the
        /// mouse handlers' tool-specific branches.
        /// </summary>
        private string _currentTool = "None";
        private Color _currentColor = Colors.Red;
        public Color ActiveColor => _currentColor;
        private double _currentThickness = 4.0;
        private Point _startPoint;
        /// <summary>
        /// The shape being dragged; it is non-null only between mouse down and mouse up of a shape
        /// tool, and Canvas_MouseMove does nothing while it is null.
        /// </summary>
        private Shape? _tempShape;
        private AnnotationToolbar? _toolbar;
        public AnnotationToolbar? Toolbar => _toolbar;
        /// <summary>
        /// Last-in first-out, so Undo always reverses the most recent stroke, shape, text or shape
        /// erasure.
        /// </summary>
        private Stack<ActionInfo> _history = new();

        public AnnotationWindow(bool showToolbar = true)
        {
            InitializeComponent();
            
            // Covers every monitor: the virtual screen origin can be negative when a monitor sits
            // left of or above the primary one.
            this.Left = SystemParameters.VirtualScreenLeft;
            this.Top = SystemParameters.VirtualScreenTop;
            this.Width = SystemParameters.VirtualScreenWidth;
            this.Height = SystemParameters.VirtualScreenHeight;
            
            // With a null background, empty areas of the window give no hit-test result, so clicks
            // there are not caught by this window's background.
            this.Background = null;
            this.IsHitTestVisible = true;
            
            AnnotationCanvas.DefaultDrawingAttributes.Color = _currentColor;
            AnnotationCanvas.DefaultDrawingAttributes.Width = _currentThickness;
            AnnotationCanvas.DefaultDrawingAttributes.Height = _currentThickness;
            AnnotationCanvas.DefaultDrawingAttributes.FitToCurve = true;
            
            AnnotationCanvas.StrokeCollected += (s, e) =>
            {
                // Ink strokes go straight into InkCanvas.Strokes, so only the Stroke member is set
                // and Undo removes the stroke from that collection.
                _history.Push(new ActionInfo { Stroke = e.Stroke });
            };
            
            // The toolbar is made on Loaded rather than in the constructor because WPF rejects an
            // Owner that has not yet been shown.
            this.Loaded += (s, e) => {
                if (showToolbar)
                {
                    _toolbar = new AnnotationToolbar(this);
                    _toolbar.Owner = this;
                    _toolbar.Show();
                }
                this.Focus();
            };
            
            // Preview (tunnelling) events run before the InkCanvas's own mouse handling, which
            // lets the eraser and shape code mark the event handled first.
            AnnotationCanvas.PreviewMouseDown += Canvas_MouseDown;
            AnnotationCanvas.MouseMove += Canvas_MouseMove;
            AnnotationCanvas.PreviewMouseUp += Canvas_MouseUp;
            
            this.KeyDown += Window_KeyDown;
        }

        /// <summary>
        /// Creating the toolbar only when it is null keeps repeated calls from opening a second
        /// toolbar; hiding closes and drops it, which also disables Window_KeyDown.
        /// </summary>
        public void SetToolbarVisible(bool visible)
        {
            if (visible)
            {
                if (_toolbar == null)
                {
                    _toolbar = new AnnotationToolbar(this);
                    _toolbar.Owner = this;
                    _toolbar.Show();
                }
            }
            else
            {
                _toolbar?.Close();
                _toolbar = null;
            }
        }

        public event EventHandler<string>? ToolChanged;

        public void SetTool(string tool)
        {
            _currentTool = tool;
            
            bool isInteracting = tool != "None";
            // In cursor mode the canvas stops taking clicks at all.
            AnnotationCanvas.IsHitTestVisible = isInteracting;
            
            // To intercept mouse clicks, InkCanvas needs a non-null Background even if transparent
            AnnotationCanvas.Background = isInteracting ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) : null;
            
            // Reset to None first so that Text and shape tools do not lay down ink; only Pen and
            // Highlighter switch to Ink and only Eraser to EraseByStroke.
            AnnotationCanvas.EditingMode = InkCanvasEditingMode.None;

            if (tool == "Pen")
            {
                AnnotationCanvas.EditingMode = InkCanvasEditingMode.Ink;
                AnnotationCanvas.DefaultDrawingAttributes.IsHighlighter = false;
                AnnotationCanvas.DefaultDrawingAttributes.Color = _currentColor;
                AnnotationCanvas.DefaultDrawingAttributes.Width = _currentThickness;
                AnnotationCanvas.DefaultDrawingAttributes.Height = _currentThickness;
                AnnotationCanvas.Cursor = System.Windows.Input.Cursors.Pen;
            }
            else if (tool == "Highlighter")
            {
                AnnotationCanvas.EditingMode = InkCanvasEditingMode.Ink;
                AnnotationCanvas.DefaultDrawingAttributes.IsHighlighter = true;
                // The highlighter keeps the chosen hue but uses alpha 160 of 255 and a fixed
                // 20-pixel tip, ignoring the current thickness.
                AnnotationCanvas.DefaultDrawingAttributes.Color = Color.FromArgb(160, _currentColor.R, _currentColor.G, _currentColor.B);
                AnnotationCanvas.DefaultDrawingAttributes.Width = 20;
                AnnotationCanvas.DefaultDrawingAttributes.Height = 20;
                AnnotationCanvas.Cursor = System.Windows.Input.Cursors.Pen;
            }
            else if (tool == "Eraser")
            {
                // EraseByStroke removes whole ink strokes through the InkCanvas itself; shapes and
                // text boxes are child elements and are erased in Canvas_MouseDown.
                AnnotationCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
                AnnotationCanvas.Cursor = System.Windows.Input.Cursors.Hand;
            }
            else if (tool == "Text")
            {
                AnnotationCanvas.Cursor = System.Windows.Input.Cursors.IBeam;
            }
            else if (tool == "Rectangle" || tool == "Circle" || tool == "Arrow" || tool == "Line")
            {
                AnnotationCanvas.Cursor = System.Windows.Input.Cursors.Cross;
            }
            else // "None" (Cursor Mode)
            {
                AnnotationCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
            }
            
            // Raised after the canvas is configured, so handlers see the new cursor and editing
            // mode.
            ToolChanged?.Invoke(this, tool);
        }

        public event EventHandler<Color>? ColorChanged;

        public void SetColor(Color color)
        {
            _currentColor = color;
            
            // Preserve highlighter alpha if active
            if (_currentTool == "Highlighter")
            {
                // Alpha 160 is reapplied here because the highlighter's colour is derived, not the
                // plain colour.
                AnnotationCanvas.DefaultDrawingAttributes.Color = Color.FromArgb(160, color.R, color.G, color.B);
            }
            else
            {
                AnnotationCanvas.DefaultDrawingAttributes.Color = color;
            }
            
            ColorChanged?.Invoke(this, color);
        }

        /// <summary>
        /// Steps to the next colour in a fixed palette of eight; after Pink it wraps to Red via the
        /// modulo.
        /// </summary>
        public void CycleColor()
        {
            Color[] cp = { 
                Colors.Red, Colors.Yellow, Colors.Cyan, Colors.Lime, 
                Colors.Magenta, Colors.White, Colors.Orange, Colors.Pink 
            };
            // A colour not in the palette yields -1 from IndexOf, so (−1 + 1) % 8 = 0 picks Red.
            int idx = Array.IndexOf(cp, _currentColor);
            SetColor(cp[(idx + 1) % cp.Length]);
        }

        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Pen and Highlighter are drawn by the InkCanvas itself, and in cursor mode there is
            // nothing to do, so the event is left alone.
            if (_currentTool == "None" || _currentTool == "Pen" || _currentTool == "Highlighter") return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            Point p = e.GetPosition(AnnotationCanvas);

            if (_currentTool == "Eraser")
            {
                // Shape erasing: the hit visual may be a nested part of an element, such as the
                // inner parts of a TextBox template.
                var hitTestResults = VisualTreeHelper.HitTest(AnnotationCanvas, p);
                if (hitTestResults?.VisualHit != null)
                {
                    DependencyObject current = hitTestResults.VisualHit;
                    // Climbs the visual tree from the hit visual until it reaches a direct child
                    // of the canvas, which is the element that can be removed and later restored
                    // by Undo.
                    while (current != null && current != AnnotationCanvas)
                    {
                        if (current is FrameworkElement fe && AnnotationCanvas.Children.Contains(fe))
                        {
                            AnnotationCanvas.Children.Remove(fe);
                            _history.Push(new ActionInfo { Element = fe, Erased = true });
                            e.Handled = true;
                            break;
                        }
                        current = VisualTreeHelper.GetParent(current);
                    }
                }
                return;
            }

            _startPoint = p;
            // Marking the event handled keeps the InkCanvas from processing the press while a
            // shape or text box is being placed.
            e.Handled = true;
            
            if (_currentTool == "Rectangle")
            {
                _tempShape = new Rectangle { Stroke = new SolidColorBrush(_currentColor), StrokeThickness = _currentThickness };
                InkCanvas.SetLeft(_tempShape, _startPoint.X);
                InkCanvas.SetTop(_tempShape, _startPoint.Y);
            }
            else if (_currentTool == "Circle")
            {
                _tempShape = new Ellipse { Stroke = new SolidColorBrush(_currentColor), StrokeThickness = _currentThickness };
                InkCanvas.SetLeft(_tempShape, _startPoint.X);
                InkCanvas.SetTop(_tempShape, _startPoint.Y);
            }
            else if (_currentTool == "Line" || _currentTool == "Arrow")
            {
                // A line starts with both ends at the press point and is stretched by moving X2/Y2
                // only.
                _tempShape = new Line { 
                    Stroke = new SolidColorBrush(_currentColor), 
                    StrokeThickness = _currentThickness,
                    X1 = _startPoint.X,
                    Y1 = _startPoint.Y,
                    X2 = _startPoint.X,
                    Y2 = _startPoint.Y
                };
            }
            else if (_currentTool == "Text")
            {
                // Text places an editable box at once; no drag shape is made, so _tempShape stays
                // null.
                CreateText(_startPoint);
                return;
            }

            // The preview shape is added on press so it is visible while dragging; Canvas_MouseUp
            // decides whether it stays.
            if (_tempShape != null) AnnotationCanvas.Children.Add(_tempShape);
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (_tempShape == null) return;

            Point p = e.GetPosition(AnnotationCanvas);
            
            // Rectangles and ellipses are normalised so dragging in any direction works: from a
            // start of (100, 100) to (40, 160), x = 40, y = 100, w = 60, h = 60.
            if (_tempShape is Rectangle || _tempShape is Ellipse)
            {
                double x = Math.Min(_startPoint.X, p.X);
                double y = Math.Min(_startPoint.Y, p.Y);
                double w = Math.Abs(_startPoint.X - p.X);
                double h = Math.Abs(_startPoint.Y - p.Y);
                InkCanvas.SetLeft(_tempShape, x);
                InkCanvas.SetTop(_tempShape, y);
                _tempShape.Width = w;
                _tempShape.Height = h;
            }
            else if (_tempShape is Line l)
            {
                l.X2 = p.X;
                l.Y2 = p.Y;
            }
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_tempShape != null)
            {
                // Drags that make a tiny shape are treated as stray clicks and removed without a
                // history entry.
                bool isSmallElement = false;
                if (_tempShape is Rectangle || _tempShape is Ellipse)
                {
                    // Both sides must be under 3 pixels, so a 2 × 50 rectangle is kept.
                    if (_tempShape.Width < 3.0 && _tempShape.Height < 3.0) isSmallElement = true;
                }
                else if (_tempShape is Line l && Math.Sqrt(Math.Pow(l.X2 - l.X1, 2) + Math.Pow(l.Y2 - l.Y1, 2)) < 4.0)
                {
                    isSmallElement = true;
                }

                if (isSmallElement)
                {
                    AnnotationCanvas.Children.Remove(_tempShape);
                    _tempShape = null;
                    return;
                }

                if (_currentTool == "Arrow" && _tempShape is Line lineArrow)
                {
                    // For arrows the history entry is pushed by CreateArrowHead together with the
                    // line, so no separate entry is pushed here.
                    CreateArrowHead(lineArrow);
                }
                else
                {
                    _history.Push(new ActionInfo { Element = _tempShape });
                }
                // Clearing the field ends the drag, so later mouse moves no longer resize this
                // shape.
                _tempShape = null;
            }
        }
        
        /// <summary>
        /// Draws a filled triangle at the line's end point, pointing along the line's direction,
        /// and records head and shaft as one undo step.
        /// </summary>
        private void CreateArrowHead(Line line)
        {
            double angle = Math.Atan2(line.Y2 - line.Y1, line.X2 - line.X1);
            // Head length based on current thickness
            double headLength = Math.Max(14.0, _currentThickness * 3.2); 
            double headWidth = Math.PI / 6.0; // 30 degrees
            
            // The two back corners lie headLength behind the tip, 30 degrees either side of the
            // shaft: for a line from (0, 0) to (100, 0), angle 0 gives p1 ≈ (87.9, 7) and p2 ≈
            // (87.9, −7).
            Point p1 = new Point(
                line.X2 - headLength * Math.Cos(angle - headWidth),
                line.Y2 - headLength * Math.Sin(angle - headWidth)
            );
            Point p2 = new Point(
                line.X2 - headLength * Math.Cos(angle + headWidth),
                line.Y2 - headLength * Math.Sin(angle + headWidth)
            );
            
            Polygon poly = new Polygon {
                Fill = line.Stroke,
                Points = new PointCollection { new Point(line.X2, line.Y2), p1, p2 }
            };
            AnnotationCanvas.Children.Add(poly);
            _history.Push(new ActionInfo { Element = poly, SecondaryElement = line });
        }

        public double ActiveThickness => _currentThickness;

        public void SetThickness(double thickness)
        {
            // Clamped to 1–40, so AdjustThickness(2) at 40 stays at 40 and AdjustThickness(−2) at
            // 2 gives 1.
            _currentThickness = Math.Clamp(thickness, 1.0, 40.0);
            AnnotationCanvas.DefaultDrawingAttributes.Width = _currentThickness;
            AnnotationCanvas.DefaultDrawingAttributes.Height = _currentThickness;
        }

        public void AdjustThickness(double delta)
        {
            SetThickness(_currentThickness + delta);
        }

        /// <summary>
        /// Adds a focused, bordered text box at the click point; when it loses focus it is either
        /// removed if blank or turned into a borderless read-only label and recorded for Undo.
        /// </summary>
        private void CreateText(Point p)
        {
            TextBox txt = new TextBox {
                Background = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
                Foreground = new SolidColorBrush(_currentColor),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(1.5),
                BorderBrush = new SolidColorBrush(_currentColor), // Active indication border
                MinWidth = 120,
                AcceptsReturn = true,
                CaretBrush = Brushes.White,
                Padding = new Thickness(6, 4, 6, 4),
                IsHitTestVisible = true
            };
            InkCanvas.SetLeft(txt, p.X);
            InkCanvas.SetTop(txt, p.Y);
            AnnotationCanvas.Children.Add(txt);
            
            // Defer focus to ensure element visual tree is ready
            this.Dispatcher.BeginInvoke(new Action(() => {
                txt.Focus();
                System.Windows.Input.Keyboard.Focus(txt);
            }), System.Windows.Threading.DispatcherPriority.Input);
            
            txt.LostFocus += (s, ev) => {
                // Blank or whitespace-only text leaves nothing behind and adds no history entry.
                if (string.IsNullOrWhiteSpace(txt.Text))
                {
                    AnnotationCanvas.Children.Remove(txt);
                }
                else
                {
                    txt.BorderThickness = new Thickness(0);
                    txt.Background = Brushes.Transparent;
                    txt.IsReadOnly = true;
                    _history.Push(new ActionInfo { Element = txt });
                }
            };
        }

        /// <summary>
        /// Reverses one history entry: removes a stroke, removes or restores an element, and
        /// removes an arrow's line; an empty history makes this a no-op.
        /// </summary>
        public void Undo()
        {
            if (_history.Count == 0) return;
            var lastAction = _history.Pop();
            
            if (lastAction.Stroke != null)
                AnnotationCanvas.Strokes.Remove(lastAction.Stroke);
            if (lastAction.Element != null)
            {
                if (lastAction.Erased)
                    AnnotationCanvas.Children.Add(lastAction.Element);
                else
                    AnnotationCanvas.Children.Remove(lastAction.Element);
            }
            if (lastAction.SecondaryElement != null)
                AnnotationCanvas.Children.Remove(lastAction.SecondaryElement);
        }
        
        /// <summary>
        /// Clears strokes, all child elements and the history together, so Undo cannot restore
        /// anything made before the clear.
        /// </summary>
        public void ClearAll()
        {
            AnnotationCanvas.Strokes.Clear();
            AnnotationCanvas.Children.Clear();
            _history.Clear();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Without a toolbar no shortcut is handled, since every action here goes through the
            // toolbar except thickness changes.
            if (_toolbar == null) return;

            // If focus is inside a TextBox, keys pass through to it
            if (e.OriginalSource is TextBox || Keyboard.FocusedElement is TextBox)
            {
                if (e.Key == Key.Enter)
                {
                    Keyboard.ClearFocus();
                    e.Handled = true;
                }
                return;
            }

            // Cancel current tool / return to Cursor
            if (e.Key == Key.Enter)
            {
                if (_currentTool != "None")
                    _toolbar.SelectTool("None");
                else
                    _toolbar.CloseToolbar();
                
                e.Handled = true;
                return;
            }

            // Check dynamic user preferences from MainViewModel
            var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as PeltaTix.ViewModels.MainViewModel;
            if (mainVm != null)
            {
                if (IsMatching(e.Key, mainVm.CanvasPenKey, mainVm.CanvasPenModifiers)) { _toolbar.SelectTool("Pen"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasHighlighterKey, mainVm.CanvasHighlighterModifiers)) { _toolbar.SelectTool("Highlighter"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasRectKey, mainVm.CanvasRectModifiers)) { _toolbar.SelectTool("Rectangle"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasCircleKey, mainVm.CanvasCircleModifiers)) { _toolbar.SelectTool("Circle"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasArrowKey, mainVm.CanvasArrowModifiers)) { _toolbar.SelectTool("Arrow"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasLineKey, mainVm.CanvasLineModifiers)) { _toolbar.SelectTool("Line"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasTextKey, mainVm.CanvasTextModifiers)) { _toolbar.SelectTool("Text"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasEraserKey, mainVm.CanvasEraserModifiers)) { _toolbar.SelectTool("Eraser"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasCursorKey, mainVm.CanvasCursorModifiers)) { _toolbar.SelectTool("None"); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasUndoKey, mainVm.CanvasUndoModifiers)) { _toolbar.PerformUndo(); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasClearKey, mainVm.CanvasClearModifiers)) { _toolbar.PerformClear(); e.Handled = true; return; }
                if (IsMatching(e.Key, mainVm.CanvasColorKey, mainVm.CanvasColorModifiers)) { _toolbar.ToggleColor(); e.Handled = true; return; }
            }

            // Default Fallbacks (where custom shortcut is unassigned or unmatched)
            switch (e.Key)
            {
                case Key.D1: case Key.NumPad1: _toolbar.SelectTool("Pen"); e.Handled = true; break;
                case Key.D2: case Key.NumPad2: _toolbar.SelectTool("Highlighter"); e.Handled = true; break;
                case Key.D3: case Key.NumPad3: _toolbar.SelectTool("Rectangle"); e.Handled = true; break;
                case Key.D4: case Key.NumPad4: _toolbar.SelectTool("Circle"); e.Handled = true; break;
                case Key.D5: case Key.NumPad5: _toolbar.SelectTool("Arrow"); e.Handled = true; break;
                case Key.D6: case Key.NumPad6: _toolbar.SelectTool("Line"); e.Handled = true; break;
                case Key.D7: case Key.NumPad7: _toolbar.SelectTool("Text"); e.Handled = true; break;
                case Key.D8: case Key.NumPad8: _toolbar.SelectTool("Eraser"); e.Handled = true; break;
                case Key.D9: case Key.NumPad9: _toolbar.SelectTool("None"); e.Handled = true; break;
                case Key.Z:
                    // Undo needs Control, whereas C clears with or without modifiers, so Ctrl+C
                    // also clears.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        _toolbar.PerformUndo(); 
                        e.Handled = true;
                    }
                    break;
                case Key.C:
                    _toolbar.PerformClear();
                    e.Handled = true;
                    break;
                case Key.Oem3:
                    _toolbar.ToggleColor();
                    e.Handled = true;
                    break;
                // Up and down arrows change thickness by 2 within the 1–40 clamp of SetThickness.
                case Key.Up: AdjustThickness(2); e.Handled = true; break;
                case Key.Down: AdjustThickness(-2); e.Handled = true; break;
            }
        }
        
        /// <summary>
        /// Matches a pressed key against a configured shortcut; Key.None means no shortcut is
        /// assigned and never matches.
        /// </summary>
        private static bool IsMatching(Key key, Key targetKey, ModifierKeys targetModifiers)
        {
            if (targetKey == Key.None) return false;
            if (key != targetKey) return false;

            // A shortcut with no modifiers requires that none be held, so plain P does not fire on
            // Ctrl+P.
            if (targetModifiers == ModifierKeys.None)
            {
                return Keyboard.Modifiers == ModifierKeys.None;
            }
            else
            {
                // With modifiers set, all of them must be held but extra ones are allowed: a Ctrl
                // shortcut also fires on Ctrl+Shift.
                return (Keyboard.Modifiers & targetModifiers) == targetModifiers;
            }
        }
    }
}
