/*
 * Shows a short-lived visual marker at a mouse click: a borderless window that lets mouse input
 * pass through, draws one of several shapes and closes itself once its grow-and-fade animation
 * ends. A caller creates the window, sets style, color and size, positions it with MoveTo and
 * shows it. Each setter rebuilds the shape inside ContainerGrid through UpdateStyle. The Loaded
 * handler runs the one-shot pop animation on the whole grid, and looping shape animations are
 * stopped through a shared stop delegate when the shape is rebuilt or the window closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using PeltaTix.Models;

namespace PeltaTix.Views;

public partial class MouseClickOverlay : Window
{
    /// <summary>
    /// Color used for every brush and glow built by UpdateStyle; SetColor changes it only when the
    /// string parses.
    /// </summary>
    private Color _currentColor = Colors.Yellow;
    /// <summary>
    /// Base diameter in device-independent units that every shape is laid out against; the window
    /// itself is 2.5 times this after SetSize.
    /// </summary>
    private double _currentSize = 30.0;
    /// <summary>
    /// Left at the enum's default value until SetStyle is called, so the constructor's UpdateStyle
    /// draws whichever shape that value selects.
    /// </summary>
    private MouseClickStyle _currentStyle;
    /// <summary>
    /// Holds the code that stops the looping animations of the current shape, if it has any;
    /// UpdateStyle and the Closed handler call and clear it.
    /// </summary>
    private Action? _stopAnimations;

    /// <summary>
    /// Reads the window's extended style bits so they can be combined with new flags, not replaced.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    /// <summary>
    /// Writes the combined extended style back to the native window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Index passed to Get/SetWindowLong to select the extended window style.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// With WS_EX_LAYERED, makes the window ignore mouse input so clicks reach whatever lies
    /// underneath.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_LAYERED = 0x00080000;

    /// <summary>
    /// Hooks the native-handle and loaded events before showing, and draws an initial shape from
    /// the default field values.
    /// </summary>
    public MouseClickOverlay()
    {
        InitializeComponent();
        SourceInitialized += MouseClickOverlay_SourceInitialized;
        Loaded += MouseClickOverlay_Loaded;
        // Stops looping storyboards on close so RadarSweep or RippleRing animations do not keep
        // running on a closed window.
        Closed += (s, e) => { _stopAnimations?.Invoke(); _stopAnimations = null; };
        UpdateStyle();
    }

    /// <summary>
    /// Runs once the native handle exists, which is the earliest point the extended style can be
    /// changed.
    /// </summary>
    private void MouseClickOverlay_SourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // ORs the two flags into the existing style so other extended bits the window already has
        // are kept.
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_LAYERED);
    }

    /// <summary>
    /// Plays the one-shot pop on the whole ContainerGrid: scale grows from 0.2 to 1.5 while opacity
    /// falls from 0.8 to 0, both over 0.4 seconds, and then the window closes.
    /// </summary>
    private void MouseClickOverlay_Loaded(object sender, RoutedEventArgs e)
    {
        // We ensure the window closure happens even if the animation completed event fails
        var doubleAnim = new DoubleAnimation(0.2, 1.5, TimeSpan.FromSeconds(0.4)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        // Runs linearly over the same 0.4 seconds as the eased scale, so the marker is fully
        // transparent exactly as it reaches full size.
        var fadeOutAnim = new DoubleAnimation(0.8, 0.0, TimeSpan.FromSeconds(0.4));

        // The 0.5 starting scale is only shown until the animation begins; the animation's From
        // value of 0.2 takes over.
        ScaleTransform scale = new ScaleTransform(0.5, 0.5);
        // Centers the transform so the shape grows outward from the click point instead of from
        // the top-left corner.
        ContainerGrid.RenderTransformOrigin = new Point(0.5, 0.5);
        ContainerGrid.RenderTransform = scale;

        // Normal exit path; exceptions from Close are swallowed so a failure here cannot escape
        // into the dispatcher.
        fadeOutAnim.Completed += (s, ev) => 
        {
            try { Close(); } catch {}
        };

        // Fail-safe timeout
        var safetyTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(550) };
        // Fires about 150 ms after the animations' nominal end and closes the window in case
        // Completed never arrives; it stops itself so it ticks only once.
        safetyTimer.Tick += (s, ev) => 
        {
            safetyTimer.Stop();
            try { Close(); } catch {}
        };
        safetyTimer.Start();

        // The same animation object drives both axes so the shape scales uniformly.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, doubleAnim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, doubleAnim);
        ContainerGrid.BeginAnimation(UIElement.OpacityProperty, fadeOutAnim);
    }

    /// <summary>
    /// Centers the window on the given screen point; for example with a 75 by 75 window,
    /// MoveTo(100, 100) puts Left and Top at 62.5.
    /// </summary>
    public void MoveTo(double x, double y)
    {
        Left = x - (Width / 2);
        Top = y - (Height / 2);
    }

    /// <summary>
    /// Stores the new style and rebuilds the shape immediately.
    /// </summary>
    public void SetStyle(MouseClickStyle style)
    {
        _currentStyle = style;
        UpdateStyle();
    }

    /// <summary>
    /// Accepts any string ColorConverter understands, such as a #RRGGBB value or a named color;
    /// input that fails to parse is ignored and the previous color stays.
    /// </summary>
    public void SetColor(string colorHex)
    {
        try
        {
            _currentColor = (Color)ColorConverter.ConvertFromString(colorHex);
            UpdateStyle();
        }
        catch {}
    }

    /// <summary>
    /// Resizes the window to 2.5 times the shape size, for example 30 gives a 75 by 75 window, then
    /// rebuilds the shape at the new size.
    /// </summary>
    public void SetSize(double size)
    {
        _currentSize = size;
        Width = size * 2.5;
        Height = size * 2.5;
        UpdateStyle();
    }

    /// <summary>
    /// Tears down the current shape and builds the one chosen by the current style, color and size;
    /// a style value with no matching case leaves the grid empty.
    /// </summary>
    private void UpdateStyle()
    {
        // Looping animations must be detached before their elements are removed, otherwise the
        // clocks keep running on discarded shapes.
        _stopAnimations?.Invoke();
        _stopAnimations = null;
        ContainerGrid.Children.Clear();
        var brush = new SolidColorBrush(_currentColor);
        double size = _currentSize;

        // Each case adds one element or one small group to ContainerGrid, and only RadarSweep and
        // RippleRing set a stop delegate.
        switch (_currentStyle)
        {
            case MouseClickStyle.SolidCircle:
                var circle = new Ellipse { Width = size, Height = size, Fill = brush, Opacity = 0.4 };
                circle.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 5 };
                ContainerGrid.Children.Add(circle);
                break;

            case MouseClickStyle.Ring:
                var ring = new Ellipse { Width = size, Height = size, Stroke = brush, StrokeThickness = 3, Opacity = 0.8 };
                ContainerGrid.Children.Add(ring);
                break;

            case MouseClickStyle.Crosshair:
                var line = new System.Windows.Shapes.Path() { Stroke = brush, StrokeThickness = 2, Opacity = 0.8 };
                // Draws one vertical and one horizontal line through the center; invariant
                // formatting keeps decimals as dots so the path parser does not misread them in
                // cultures using a comma, e.g. size 30 gives "M 15 0 L 15 30 M 0 15 L 30 15".
                line.Data = Geometry.Parse(FormattableString.Invariant($"M {size/2} 0 L {size/2} {size} M 0 {size/2} L {size} {size/2}"));
                line.Width = size; line.Height = size;
                ContainerGrid.Children.Add(line);
                break;

            case MouseClickStyle.Square:
                // Drawn 5 units smaller than the size, so the blurred edge stays within the
                // nominal footprint.
                var rect = new Rectangle { Width = size - 5, Height = size - 5, Fill = brush, Opacity = 0.4 };
                rect.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 2 };
                ContainerGrid.Children.Add(rect);
                break;

            case MouseClickStyle.Diamond:
                // A square rotated 45 degrees about its center; its diagonal is about 1.41 times
                // its side, so it is shrunk by 10 units; sizes below 10 would give a negative
                // Width, which WPF rejects.
                var diamond = new Rectangle { Width = size - 10, Height = size - 10, Fill = brush, Opacity = 0.5, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45) };
                ContainerGrid.Children.Add(diamond);
                break;

            case MouseClickStyle.Star:
                var star = new System.Windows.Shapes.Path { Fill = brush, Opacity = 0.6, Stretch = Stretch.Fill, Width = size, Height = size };
                // The outline is written on a 0 to 100 grid and Stretch.Fill scales it to the
                // size, so it needs no size-dependent coordinates.
                star.Data = Geometry.Parse("M 50,0 L 61,35 L 98,35 L 68,57 L 79,91 L 50,70 L 21,91 L 32,57 L 2,35 L 39,35 Z");
                ContainerGrid.Children.Add(star);
                break;

            case MouseClickStyle.RadarSweep:
                var sweepGrid = new Grid { Width = size, Height = size };
                var baseRing = new Ellipse { Stroke = brush, StrokeThickness = 1.0, Opacity = 0.5 };
                var wedge = new System.Windows.Shapes.Path();
                // Horizontal gradient that is transparent up to the middle and reaches full color
                // at the right edge, giving the wedge a fading trailing side.
                var gb = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
                gb.GradientStops.Add(new GradientStop(Colors.Transparent, 0.5));
                gb.GradientStops.Add(new GradientStop(_currentColor, 1.0));
                // Quarter-circle wedge from the center up to the top edge, then a clockwise arc to
                // the right edge; for size 30 this is "M 15,15 L 15,0 A 15,15 0 0,1 30,15 Z".
                string pathData = FormattableString.Invariant($"M {size/2},{size/2} L {size/2},0 A {size/2},{size/2} 0 0,1 {size},{size/2} Z");
                wedge.Fill = gb; wedge.Opacity = 0.7; wedge.Data = Geometry.Parse(pathData);
                wedge.RenderTransformOrigin = new Point(0.5, 0.5);
                // A fresh RotateTransform so the angle can be animated on this wedge alone.
                wedge.RenderTransform = new RotateTransform();
                sweepGrid.Children.Add(baseRing);
                sweepGrid.Children.Add(wedge);
                ContainerGrid.Children.Add(sweepGrid);
                // One full turn every 1.5 seconds, repeated until stopped through the stop
                // delegate.
                var sweepAnim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.5)) { RepeatBehavior = RepeatBehavior.Forever };
                wedge.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, sweepAnim);
                // Passing null as the animation removes it from the property, ending the endless
                // rotation.
                _stopAnimations = () => wedge.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                break;

            case MouseClickStyle.GlowingOrb:
                // The white fill is replaced by the radial gradient below; the drop shadow with
                // zero depth acts as a colored glow around the orb.
                var orb = new Ellipse { Width = size, Height = size, Fill = Brushes.White, Opacity = 0.9 };
                orb.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = _currentColor, BlurRadius = 15, ShadowDepth = 0 };
                var orbGrad = new RadialGradientBrush();
                var innerCol = Color.FromArgb(200, 255, 255, 255);
                // Edge stop keeps the current hue but at alpha 50 of 255, so the orb fades from a
                // near-white center to a faint tint.
                var outerCol = Color.FromArgb(50, _currentColor.R, _currentColor.G, _currentColor.B);
                orbGrad.GradientStops.Add(new GradientStop(innerCol, 0.0));
                orbGrad.GradientStops.Add(new GradientStop(outerCol, 1.0));
                orb.Fill = orbGrad;
                ContainerGrid.Children.Add(orb);
                break;

            case MouseClickStyle.Target:
                var targetGrid = new Grid { Width = size, Height = size };
                // Ellipses without an explicit size stretch to fill the size-by-size grid, so this
                // is the full outer ring.
                targetGrid.Children.Add(new Ellipse { Stroke = brush, StrokeThickness = 2.0, Opacity = 0.8 });
                targetGrid.Children.Add(new Ellipse { Stroke = brush, StrokeThickness = 1.0, Width = size * 0.5, Height = size * 0.5, Opacity = 0.8 });
                // Added last, so the filled center dot is drawn above both rings.
                targetGrid.Children.Add(new Ellipse { Fill = brush, Width = size * 0.15, Height = size * 0.15, Opacity = 0.9 });
                ContainerGrid.Children.Add(targetGrid);
                break;

            case MouseClickStyle.RippleRing:
                var ripple = new Ellipse { Width = size, Height = size, Stroke = brush, StrokeThickness = 2, Opacity = 0.8 };
                ripple.RenderTransformOrigin = new Point(0.5, 0.5);
                // Only the ring is scaled here; this repeating pulse runs beneath the window-wide
                // pop started in the Loaded handler.
                var scaleTrans = new ScaleTransform(0.5, 0.5);
                ripple.RenderTransform = scaleTrans;
                ContainerGrid.Children.Add(ripple);
                // Each cycle scales from 0.2 to 1.5 and fades from 0.8 to 0 over one second, then
                // restarts from the beginning.
                var pulseAnim = new DoubleAnimation(0.2, 1.5, TimeSpan.FromSeconds(1.0)) { RepeatBehavior = RepeatBehavior.Forever };
                var fadeAnim = new DoubleAnimation(0.8, 0.0, TimeSpan.FromSeconds(1.0)) { RepeatBehavior = RepeatBehavior.Forever };
                scaleTrans.BeginAnimation(ScaleTransform.ScaleXProperty, pulseAnim);
                scaleTrans.BeginAnimation(ScaleTransform.ScaleYProperty, pulseAnim);
                ripple.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                // Clears all three animated properties, since any one left attached would keep its
                // clock running.
                _stopAnimations = () =>
                {
                    scaleTrans.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    scaleTrans.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    ripple.BeginAnimation(UIElement.OpacityProperty, null);
                };
                break;

            case MouseClickStyle.NeonPulse:
                var neonGrid = new Grid { Width = size, Height = size };
                // Zero shadow depth centers the shadow under the stroke, so it reads as a neon
                // glow rather than an offset shadow.
                var outerNeon = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Stroke = brush,
                    StrokeThickness = 3,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = _currentColor,
                        BlurRadius = 18,
                        ShadowDepth = 0,
                        Opacity = 0.95
                    }
                };
                // Inner disc 45 percent of the size, with a white glow so the core looks brighter
                // than the ring.
                var innerNeon = new Ellipse
                {
                    Width = size * 0.45,
                    Height = size * 0.45,
                    Fill = brush,
                    Opacity = 0.85,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.White,
                        BlurRadius = 8,
                        ShadowDepth = 0,
                        Opacity = 0.9
                    }
                };
                neonGrid.Children.Add(outerNeon);
                neonGrid.Children.Add(innerNeon);
                ContainerGrid.Children.Add(neonGrid);
                break;

            case MouseClickStyle.DualRings:
                var dualGrid = new Grid { Width = size, Height = size };
                var outerDual = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Stroke = brush,
                    StrokeThickness = 2.5,
                    Opacity = 0.9
                };
                var innerDual = new Ellipse
                {
                    Width = size * 0.55,
                    Height = size * 0.55,
                    Stroke = brush,
                    StrokeThickness = 1.5,
                    Opacity = 0.65
                };
                // Only the outer ring glows; the inner ring stays plain and dimmer for contrast.
                outerDual.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = _currentColor,
                    BlurRadius = 12,
                    ShadowDepth = 0,
                    Opacity = 0.8
                };
                dualGrid.Children.Add(outerDual);
                dualGrid.Children.Add(innerDual);
                ContainerGrid.Children.Add(dualGrid);
                break;

            case MouseClickStyle.BurstSparks:
                // A Canvas is used so each spark can be positioned by exact coordinates.
                var burstCanvas = new Canvas { Width = size, Height = size };
                double centerX = size / 2;
                double centerY = size / 2;
                double sparkRadius = size * 0.38;
                // Eight sparks spaced 45 degrees apart on a circle of radius 0.38 times the size;
                // for size 30 the radius is 11.4 and the first spark's center is at (26.4, 15).
                for (int i = 0; i < 8; i++)
                {
                    double angle = i * (Math.PI / 4.0);
                    double sparkX = centerX + Math.Cos(angle) * sparkRadius;
                    double sparkY = centerY + Math.Sin(angle) * sparkRadius;
                    var spark = new Ellipse
                    {
                        Width = 5,
                        Height = 5,
                        Fill = brush,
                        Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            Color = _currentColor,
                            BlurRadius = 8,
                            ShadowDepth = 0,
                            Opacity = 0.9
                        }
                    };
                    // Subtracting half the fixed 5-unit spark size puts the spark's center on the
                    // computed point.
                    Canvas.SetLeft(spark, sparkX - 2.5);
                    Canvas.SetTop(spark, sparkY - 2.5);
                    burstCanvas.Children.Add(spark);
                }
                var burstCenter = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = brush
                };
                // The 7-unit center dot is offset by half its size for the same reason.
                Canvas.SetLeft(burstCenter, centerX - 3.5);
                Canvas.SetTop(burstCenter, centerY - 3.5);
                burstCanvas.Children.Add(burstCenter);
                ContainerGrid.Children.Add(burstCanvas);
                break;

            case MouseClickStyle.Hexagon:
                var hex = new System.Windows.Shapes.Path
                {
                    Stroke = brush,
                    StrokeThickness = 2.5,
                    Fill = new SolidColorBrush(Color.FromArgb(40, _currentColor.R, _currentColor.G, _currentColor.B)),
                    Stretch = Stretch.Fill,
                    Width = size,
                    Height = size,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = _currentColor,
                        BlurRadius = 12,
                        ShadowDepth = 0,
                        Opacity = 0.8
                    }
                };
                // Flat-topped hexagon on a 0 to 100 grid, stretched to size by Stretch.Fill.
                hex.Data = Geometry.Parse("M 25,0 L 75,0 L 100,50 L 75,100 L 25,100 L 0,50 Z");
                ContainerGrid.Children.Add(hex);
                break;

            case MouseClickStyle.SonicWave:
                var waveGrid = new Grid { Width = size, Height = size };
                // Three concentric rings with diameters of one, two and three thirds of the size;
                // opacity falls as they grow, 0.78, 0.56 and 0.34.
                for (int w = 1; w <= 3; w++)
                {
                    double dia = size * (w / 3.0);
                    var waveRing = new Ellipse
                    {
                        Width = dia,
                        Height = dia,
                        Stroke = brush,
                        StrokeThickness = 2.0,
                        Opacity = 1.0 - (w * 0.22)
                    };
                    waveGrid.Children.Add(waveRing);
                }
                ContainerGrid.Children.Add(waveGrid);
                break;

            case MouseClickStyle.ElectricAura:
                var aura = new System.Windows.Shapes.Path
                {
                    Fill = new SolidColorBrush(Color.FromArgb(60, _currentColor.R, _currentColor.G, _currentColor.B)),
                    Stroke = brush,
                    StrokeThickness = 2,
                    Stretch = Stretch.Fill,
                    Width = size,
                    Height = size,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = _currentColor,
                        BlurRadius = 16,
                        ShadowDepth = 0,
                        Opacity = 0.95
                    }
                };
                // Jagged fourteen-point outline on a 0 to 100 grid, scaled to size the same way as
                // the star and hexagon.
                aura.Data = Geometry.Parse("M 50,0 L 62,28 L 95,15 L 78,45 L 100,65 L 70,72 L 68,100 L 45,78 L 22,95 L 30,68 L 0,55 L 28,42 L 15,10 L 42,28 Z");
                ContainerGrid.Children.Add(aura);
                break;

            case MouseClickStyle.HaloRing:
                var haloGrid = new Grid { Width = size, Height = size };
                // Thick, heavily blurred ring behind a sharp thinner ring, producing the halo.
                var haloOuter = new Ellipse
                {
                    Width = size * 0.9,
                    Height = size * 0.9,
                    Stroke = brush,
                    StrokeThickness = 6,
                    Opacity = 0.7,
                    Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 14 }
                };
                var haloInner = new Ellipse
                {
                    Width = size * 0.65,
                    Height = size * 0.65,
                    Stroke = brush,
                    StrokeThickness = 2,
                    Opacity = 0.95
                };
                haloGrid.Children.Add(haloOuter);
                haloGrid.Children.Add(haloInner);
                ContainerGrid.Children.Add(haloGrid);
                break;

            case MouseClickStyle.CrossTarget:
                var crossTargetGrid = new Grid { Width = size, Height = size };
                var outerCT = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Stroke = brush,
                    StrokeThickness = 1.5,
                    Opacity = 0.75
                };
                var innerCT = new Ellipse
                {
                    Width = size * 0.18,
                    Height = size * 0.18,
                    Fill = brush,
                    Opacity = 0.95
                };
                // Four tick segments running from each edge inward to a quarter of the size,
                // leaving the middle half open around the center dot; size 40 gives ticks from 0
                // to 10 and from 30 to 40 on each axis.
                var crosshair = new System.Windows.Shapes.Path
                {
                    Stroke = brush,
                    StrokeThickness = 2,
                    Data = Geometry.Parse(FormattableString.Invariant($"M {size * 0.5} 0 L {size * 0.5} {size * 0.25} M {size * 0.5} {size * 0.75} L {size * 0.5} {size} M 0 {size * 0.5} L {size * 0.25} {size * 0.5} M {size * 0.75} {size * 0.5} L {size} {size * 0.5}")),
                    Width = size,
                    Height = size
                };
                crossTargetGrid.Children.Add(outerCT);
                crossTargetGrid.Children.Add(crosshair);
                // Added after the crosshair so the center dot is drawn on top of it.
                crossTargetGrid.Children.Add(innerCT);
                ContainerGrid.Children.Add(crossTargetGrid);
                break;
        }
    }
}
