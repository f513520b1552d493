/*
 * Shows a ticker, a logo and one of six broadcast templates in a transparent WPF window laid over
 * a recording area, and lets the user drag or resize them in place. UpdateConfig sizes the window
 * to the area and then runs UpdateTickerUI, UpdateLogoUI and UpdateTemplatesUI from one
 * RecordingConfig. Ticker text is split on bracket tags and drawn into a frozen DrawingGroup,
 * which a DrawingBrush scrolls by animating the shared MainBrushTrans. A 50 ms poll of the cursor
 * switches WS_EX_TRANSPARENT off only near a visible item or during a drag, so clicks elsewhere
 * reach the windows beneath. The mouse handlers write the final positions and sizes to the
 * MainViewModel and ask it to save settings; _parentWidth/_parentHeight bound every clamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using PeltaTix.Models;
using PeltaTix.ViewModels;

// Define aliases to fix CS0104 ambiguity in WPF
using MatrixTransform = System.Windows.Media.MatrixTransform;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using SkewTransform = System.Windows.Media.SkewTransform;
using Transform = System.Windows.Media.Transform;
using TranslateTransform = System.Windows.Media.TranslateTransform;

namespace PeltaTix.Views;

/// <summary>
/// Transparent click-through overlay that renders the ticker, the logo and the broadcast templates
/// over the recording area. Items become interactive while the cursor hovers over them.
/// </summary>
public partial class WatermarkOverlay : Window
{
    #region Win32 API

    /// <summary>
    /// Win32 declarations for reading and writing a window's extended style word; GWL_EXSTYLE is
    /// the index that selects that word rather than the basic style.
    /// </summary>
    private static class Win32
    {
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// The three flags used here are standard Win32 extended styles: layered (per-pixel
        /// transparent windows), transparent (the window is skipped by mouse hit testing, so clicks
        /// fall through) and tool window (kept out of the taskbar and Alt+Tab).
        /// </summary>
        public const int WS_EX_LAYERED = 0x80000;
        public const int WS_EX_TRANSPARENT = 0x20;
        public const int WS_EX_TOOLWINDOW = 0x80;

        /// <summary>
        /// Reads the current extended style so UpdateWindowExStyle can change only the flags it
        /// cares about and keep every other bit as it was.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
    }

    /// <summary>
    /// Same layout as the Win32 POINT structure, two 32-bit integers in screen pixels; sequential
    /// layout is needed for the out parameter to marshal correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    /// <summary>
    /// Polled by UpdateAutoInteraction because a window with WS_EX_TRANSPARENT gets no mouse
    /// messages, so WPF mouse events cannot tell when the cursor comes near an item.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    #endregion

    #region Fields

    /// <summary>
    /// Configured logo opacity; ScaledOpacity multiplies every animated opacity by it, and
    /// StopLogoAnimations restores the border to it.
    /// </summary>
    private double _logoOpacity = 1.0;
    /// <summary>
    /// Side length of the square logo in DIPs; ApplyLogoPosition clamps with it and the drag
    /// handler uses it while ActualWidth is still zero.
    /// </summary>
    private double _logoBaseSize = 120.0;
    /// <summary>
    /// Set to a new Storyboard by ApplyLogoAnimation and stopped by StopLogoAnimations and on
    /// close; the logo animations themselves are attached through BeginAnimation in AnimateTo and
    /// AnimateFrames, not added to it.
    /// </summary>
    private Storyboard? _logoStoryboard;
    /// <summary>
    /// Created lazily by EnsureHitTestTimerRunning; stopped and dropped when the window closes.
    /// </summary>
    private DispatcherTimer? _hitTestTimer;
    /// <summary>
    /// Result of the last cursor poll; comparing against it means SetWindowLong runs only when the
    /// cursor enters or leaves a zone, not on every 50 ms tick.
    /// </summary>
    private bool _isMouseOverActiveZone;

    // Ticker drag/resize state
    private bool _isDraggingTicker;
    /// <summary>
    /// True from a press on a template until release; while it or any other drag flag is set, the
    /// poll is skipped and UpdateWindowExStyle keeps the window clickable.
    /// </summary>
    private bool _isDraggingTemplateSmooth;
    /// <summary>
    /// Storyboard fetched from the window resources by ApplyTickerAnimation; stopped before another
    /// is started and when the ticker stops.
    /// </summary>
    private Storyboard? _tickerFXStoryboard;
    /// <summary>
    /// Compared by SyncTickerAnimation to decide whether the scroll must restart and the ticker
    /// effect be reapplied.
    /// </summary>
    private TickerAnimation _lastTickerAnimation;

    // Logo drag state
    private bool _isDragging;

    // Ticker drag & resize state
    private bool _isResizingTicker;
    /// <summary>
    /// Bit mask of the ticker edges under the cursor, set while hovering: 1 left, 2 right, 4 top, 8
    /// bottom. A press with 0 moves the ticker; anything else resizes it. Example: within 12 DIPs
    /// of the top-left corner gives 1 | 4 = 5.
    /// </summary>
    private int _tickerResizeDir;
    /// <summary>
    /// Shared by the logo and ticker drags: the logo drag moves it to the current point on every
    /// move, while the ticker drag keeps the press point and applies the total delta.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Ticker size and canvas position captured at press, so each move computes size and position
    /// from these plus the total delta instead of accumulating rounding error.
    /// </summary>
    private double _tickerStartWidth, _tickerStartHeight;
    private double _tickerStartLeft, _tickerStartTop;

    /// <summary>
    /// Recording area size in DIPs, set by UpdateConfig with the window size as fallback; every
    /// percentage, centring and clamp in this class is measured against it.
    /// </summary>
    private double _parentWidth;
    private double _parentHeight;

    // Performance caching state
    private string? _currentLogoImagePath;
    /// <summary>
    /// Frozen bitmap reused while LogoImagePath is unchanged, so repeated config updates do not
    /// reload the image from disk.
    /// </summary>
    private BitmapSource? _cachedLogoImage;
    /// <summary>
    /// Once a Custom logo position has been applied, later config updates stop repositioning the
    /// logo so a dragged placement is not snapped back; cleared when the logo is disabled or a
    /// preset position is chosen.
    /// </summary>
    private bool _logoCustomPositionSet;
    /// <summary>
    /// Maps each template element to the name also used as RecordingConfig.ActiveTemplate;
    /// UpdateTemplatesUI applies these names as tooltips.
    /// </summary>
    private readonly Dictionary<FrameworkElement, string> _templateTooltipMap = new();
    private TickerDirection _lastTickerDirection;
    private double _lastTickerSpeed;
    /// <summary>
    /// Composite string of the ticker style fields from the last GenerateTickerVisuals run; an
    /// unchanged value while scrolling skips the rebuild.
    /// </summary>
    private string? _lastTickerStylesHash;
    /// <summary>
    /// Last ticker text that started a scroll; a different text changes the cycle length, so the
    /// scroll is restarted.
    /// </summary>
    private string? _lastMainUI;
    /// <summary>
    /// True once SyncTickerAnimation has started the marquee, false after StopTickerAnimations;
    /// false forces visuals to be rebuilt and the scroll restarted on the next update.
    /// </summary>
    private bool _isScrolling;

    // Template drag state
    private Point _dragStartTemplate;
    /// <summary>
    /// Template canvas position at press time; the drag adds the total pointer delta to it and
    /// treats an unset (NaN) position as 0.
    /// </summary>
    private double _templateStartLeft;
    private double _templateStartTop;

    #endregion

    #region Constructor

    /// <summary>
    /// Wires window lifetime events, resize-thumb drag notifications and template tooltip names;
    /// nothing is shown until UpdateConfig runs.
    /// </summary>
    public WatermarkOverlay()
    {
        InitializeComponent();
        // SourceInitialized is the first point at which the window has an HWND, which
        // SetWindowLong needs.
        SourceInitialized += WatermarkOverlay_SourceInitialized;
        Closed += WatermarkOverlay_Closed;

        // Listen to Template Thumb drag events to manage IsTemplateDragging and IsInteractive properties
        AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(Thumb_DragStarted));
        // Thumb drag events bubble, so handling them on the window catches start and completion
        // from every template's resize thumbs without wiring each thumb.
        AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(Thumb_DragCompleted));

        // Initialize tooltip mapping for templates
        _templateTooltipMap = new Dictionary<FrameworkElement, string>();
        // These names must match the strings switched on in UpdateTemplatesUI; a template whose
        // element is missing simply gets no entry.
        if (FootballTemplate != null) _templateTooltipMap[FootballTemplate] = "Football";
        if (CricketTemplate != null) _templateTooltipMap[CricketTemplate] = "Cricket";
        if (NewsTemplate != null) _templateTooltipMap[NewsTemplate] = "News Studio";
        if (GamingTemplate != null) _templateTooltipMap[GamingTemplate] = "Gaming Pro";
        if (TalkShowTemplate != null) _templateTooltipMap[TalkShowTemplate] = "Talk Show";
        if (MarketTemplate != null) _templateTooltipMap[MarketTemplate] = "Market Ticker";
    }

    /// <summary>
    /// Stops the refresh and hit-test timers and both storyboards so no tick or animation keeps
    /// running against a closed window.
    /// </summary>
    private void WatermarkOverlay_Closed(object? sender, EventArgs e)
    {
        if (_refreshDebounceTimer != null)
        {
            _refreshDebounceTimer.Tick -= (s, ev) =>
            {
                _refreshDebounceTimer.Stop();
                DoRefreshVisuals();
            };
            // Stopping and dropping the timer ends pending debounced refreshes; a later
            // RefreshAllVisuals call would create a fresh one.
            _refreshDebounceTimer.Stop();
            _refreshDebounceTimer = null;
        }
        if (_hitTestTimer != null)
        {
            _hitTestTimer.Stop();
            _hitTestTimer = null;
        }

        // Errors from stopping are swallowed so closing always reaches the end of the handler.
        try { _logoStoryboard?.Stop(this); } catch { }
        try { _tickerFXStoryboard?.Stop(); } catch { }
        _logoStoryboard = null;
        _tickerFXStoryboard = null;
    }

    /// <summary>
    /// Can be called any number of times: the timer is built once and started only if it is not
    /// already running.
    /// </summary>
    private void EnsureHitTestTimerRunning()
    {
        if (_hitTestTimer == null)
        {
            // Render priority keeps the poll ahead of lower-priority dispatcher work; 50 ms gives
            // about 20 checks a second.
            _hitTestTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _hitTestTimer.Tick += (s, e) => UpdateAutoInteraction();
        }
        if (!_hitTestTimer.IsEnabled)
        {
            _hitTestTimer.Start();
        }
    }

    /// <summary>
    /// Applies the style as soon as the handle exists; with no hover and no drag the window starts
    /// in click-through mode, then polling begins.
    /// </summary>
    private void WatermarkOverlay_SourceInitialized(object? sender, EventArgs e)
    {
        UpdateWindowExStyle();
        EnsureHitTestTimerRunning();
    }

    /// <summary>
    /// Automatically re-enables WS_EX_TRANSPARENT when cursor is outside active UI zones
    /// to ensure smooth clicks-through, and disables it when cursor is over an active item (Ticker, Logo, or Template).
    /// </summary>
    private void UpdateAutoInteraction()
    {
        // During any drag the style is left alone, so the window cannot flip to click-through
        // while the user is still dragging, even if the pointer leaves the padded box.
        if (_isDraggingTemplateSmooth || _isDragging || _isDraggingTicker || _isResizingTicker)
            return;

        // If the cursor position cannot be read, the current mode is kept until the next tick.
        if (!GetCursorPos(out POINT pt))
            return;

        bool isOverActive = false;

        try
        {
            // Converts the physical screen point into this window's DIP coordinates, which also
            // accounts for DPI scaling; failures land in the catch below and count as not over an
            // item.
            Point localPt = PointFromScreen(new Point(pt.X, pt.Y));

            // The array may contain null entries; the loop skips them along with hidden and
            // unloaded elements.
            FrameworkElement[] activeElements =
            {
                TickerBorder!, 
                LogoImageBorder!, 
                FootballTemplate!, 
                CricketTemplate!, 
                NewsTemplate!, 
                GamingTemplate!, 
                TalkShowTemplate!, 
                MarketTemplate!
            };

            foreach (var el in activeElements)
            {
                // IsLoaded is checked because TransformToAncestor throws for an element not
                // connected to this window's visual tree.
                if (el != null && el.Visibility == Visibility.Visible && el.IsLoaded)
                {
                    // Takes the element's top-left in window coordinates and builds an
                    // axis-aligned box from its ActualWidth and ActualHeight.
                    Point elPos = el.TransformToAncestor(this).Transform(new Point(0, 0));
                    double elW = el.ActualWidth;
                    double elH = el.ActualHeight;
                    // Grows every box by 40 DIPs on each side so the window becomes clickable just
                    // before the cursor reaches an item. Example: an element at (100,100) sized
                    // 200×50 catches x from 60 to 340 and y from 60 to 190.
                    double padding = 40.0; // 40 pixel hover buffer

                    if (localPt.X >= elPos.X - padding && localPt.X <= elPos.X + elW + padding &&
                        localPt.Y >= elPos.Y - padding && localPt.Y <= elPos.Y + elH + padding)
                    {
                        isOverActive = true;
                        break;
                    }
                }
            }
        }
        catch
        {
            // Safe fail
        }

        // Only a change of state touches the window style.
        if (_isMouseOverActiveZone != isOverActive)
        {
            _isMouseOverActiveZone = isOverActive;
            UpdateWindowExStyle();
        }
    }

    /// <summary>
    /// Chooses between clickable and click-through from the hover flag and the four drag flags;
    /// called by the poll and directly when a drag starts or ends.
    /// </summary>
    private void UpdateWindowExStyle()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle, so nothing is changed.
        if (hwnd == IntPtr.Zero) return;

        int style = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
        // Clickable mode clears WS_EX_TRANSPARENT; both branches keep WS_EX_LAYERED and
        // WS_EX_TOOLWINDOW set and leave every other bit as read.
        if (_isMouseOverActiveZone || _isDraggingTemplateSmooth || _isDragging || _isDraggingTicker || _isResizingTicker)
        {
            // Clickable mode: Removes WS_EX_TRANSPARENT but keeps WS_EX_LAYERED and WS_EX_TOOLWINDOW
            Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, (style & ~Win32.WS_EX_TRANSPARENT) | Win32.WS_EX_LAYERED | Win32.WS_EX_TOOLWINDOW);
        }
        else
        {
            // Fully transparent click-through mode
            Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, style | Win32.WS_EX_TRANSPARENT | Win32.WS_EX_LAYERED | Win32.WS_EX_TOOLWINDOW);
        }
    }

    #endregion

    #region Public Update

    /// <summary>
    /// Entry point for a new configuration; x, y, w and h place the overlay over the recording area
    /// in DIPs.
    /// </summary>
    public void UpdateConfig(RecordingConfig config, double x, double y, double w, double h)
    {
        // The area size is stored before the three UI updates because they all read _parentWidth
        // and _parentHeight.
        _parentWidth = w;
        _parentHeight = h;

        Left = x;
        Top = y;
        // A zero or negative size falls back to the primary screen, and the stored area size then
        // falls back to that window size, so later maths never divides or clamps against zero.
        Width = w > 0 ? w : SystemParameters.PrimaryScreenWidth;
        Height = h > 0 ? h : SystemParameters.PrimaryScreenHeight;

        if (_parentWidth <= 0) _parentWidth = Width;
        if (_parentHeight <= 0) _parentHeight = Height;

        // Ticker first, then logo, because the logo's bottom presets depend on whether the ticker
        // is enabled, not on its laid-out size; templates last.
        UpdateTickerUI(config);
        UpdateLogoUI(config);
        UpdateTemplatesUI(config);

        // Reasserted on every update so the overlay stays above other topmost windows that may
        // have taken its place.
        Topmost = true;

        // Coalesces this refresh with the one UpdateTickerUI already requested.
        RefreshAllVisuals();
    }

    /// <summary>
    /// Immediately applies fixed width/height of all news templates based on templates panel inputs.
    /// </summary>
    public void SyncTemplateSizes()
    {
        // Does nothing unless DataContext is a MainViewModel.
        if (DataContext is MainViewModel vm)
        {
            // Only the listed properties come from the view model; UpdateTemplatesUI also reads
            // TemplateHeightPercent, TemplateX and TemplateY, which here take whatever
            // RecordingConfig's initializer gives them.
            var tempConfig = new RecordingConfig
            {
                ActiveTemplate = vm.ActiveTemplate ?? string.Empty,
                TemplateWidthMode = vm.TemplateWidthMode,
                TemplateWidthPercent = vm.TemplateWidthPercent,
                TemplateScale = vm.TemplateScale,
                TemplateWidth = vm.TemplateWidth,
                TemplateHeight = vm.TemplateHeight
            };
            // Runs the full template update, so visibility, thumbs and tooltips are refreshed
            // along with the sizes.
            UpdateTemplatesUI(tempConfig);
        }
    }

    #endregion

    #region Templates Implementation

    /// <summary>
    /// Fires for a drag on any Thumb inside this window, since the handler is registered at window
    /// level.
    /// </summary>
    private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.IsTemplateDragging = true;
        }
    }

    /// <summary>
    /// Clears the view model flag set in Thumb_DragStarted when the thumb is released.
    /// </summary>
    private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.IsTemplateDragging = false;
        }
    }

    /// <summary>
    /// Treats the first child of a Panel root that is neither a Button nor a Thumb as the template
    /// content that gets sized and scaled; returns null for a non-Panel root or when no such child
    /// exists.
    /// </summary>
    private FrameworkElement? GetTemplateContentElement(FrameworkElement templateRoot)
    {
        if (templateRoot is not Panel panel)
            return null;

        return panel.Children
            .OfType<FrameworkElement>()
            .FirstOrDefault(child =>
                child is not Button &&
                child is not Thumb);
    }

    /// <summary>
    /// Returns the laid-out size once both dimensions are positive, otherwise the size from the
    /// last measure pass.
    /// </summary>
    private Size GetTemplateLayoutSize(FrameworkElement templateRoot)
    {
        if (templateRoot.ActualWidth > 0 && templateRoot.ActualHeight > 0)
        {
            return new Size(templateRoot.ActualWidth, templateRoot.ActualHeight);
        }

        return templateRoot.DesiredSize;
    }

    /// <summary>
    /// Touches only Thumbs that are direct children of a Panel root; deeper thumbs keep their
    /// visibility.
    /// </summary>
    private static void SetTemplateThumbVisibility(FrameworkElement template, Visibility visibility)
    {
        if (template is not Panel panel)
            return;

        foreach (var thumb in panel.Children.OfType<Thumb>())
        {
            thumb.Visibility = visibility;
        }
    }
    /// <summary>
    /// Shows the template named by config.ActiveTemplate, sizes and scales its content, sets
    /// resize-thumb visibility, centres it on first use and refreshes tooltips.
    /// </summary>
    private void UpdateTemplatesUI(RecordingConfig config)
    {
        // All six template elements must exist; otherwise the method leaves everything as it is.
        if (FootballTemplate == null || CricketTemplate == null ||
            NewsTemplate == null || GamingTemplate == null ||
            TalkShowTemplate == null || MarketTemplate == null)
        {
            return;
        }


        // Exact, case-sensitive names; an empty or unknown name yields null, which hides all
        // templates below.
        FrameworkElement? activeTemplate = config.ActiveTemplate switch
        {
            "Football" => FootballTemplate,
            "Cricket" => CricketTemplate,
            "News Studio" => NewsTemplate,
            "Gaming Pro" => GamingTemplate,
            "Talk Show" => TalkShowTemplate,
            "Market Ticker" => MarketTemplate,
            _ => null
        };


        // Collapsing all six first leaves at most one template visible, which GetActiveTemplate
        // and GetTemplateRoot rely on.
        FootballTemplate.Visibility = Visibility.Collapsed;
        CricketTemplate.Visibility = Visibility.Collapsed;
        NewsTemplate.Visibility = Visibility.Collapsed;
        GamingTemplate.Visibility = Visibility.Collapsed;
        TalkShowTemplate.Visibility = Visibility.Collapsed;
        MarketTemplate.Visibility = Visibility.Collapsed;


        if (activeTemplate != null)
        {
            activeTemplate.Visibility = Visibility.Visible;

            FrameworkElement? content = GetTemplateContentElement(activeTemplate);

            // The root's own transforms are cleared; scaling is applied to the content instead.
            activeTemplate.RenderTransform = Transform.Identity;
            activeTemplate.LayoutTransform = Transform.Identity;

            // Floors of 150 and 40 match the minimum size enforced by ResizeThumb_DragDelta.
            // Example: a 100 DIP wide area still allows 150.
            double maxW = Math.Max(150, _parentWidth);
            double maxH = Math.Max(40, _parentHeight);
            double targetWidth = double.NaN;

            // A null mode counts as Auto.
            string mode = config.TemplateWidthMode ?? "Auto";

            // Mode width: Full uses the whole area, Half half of it, Custom and Auto only a
            // positive percentage; any other mode leaves NaN, meaning no fixed width. Example:
            // Auto with 25 percent of 1920 gives 480.
            if (string.Equals(mode, "Full", StringComparison.OrdinalIgnoreCase))
            {
                targetWidth = _parentWidth;
            }
            else if (string.Equals(mode, "Half", StringComparison.OrdinalIgnoreCase))
            {
                targetWidth = _parentWidth / 2.0;
            }
            else if (string.Equals(mode, "Custom", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(mode, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                if (config.TemplateWidthPercent > 0)
                {
                    targetWidth = _parentWidth * (config.TemplateWidthPercent / 100.0);
                }
            }

            // A scale of zero or less falls back to 1.
            double scale = config.TemplateScale > 0 ? config.TemplateScale : 1.0;

            if (content != null)
            {
                double targetContentWidth = double.NaN;

                // Content width priority: explicit TemplateWidth, then TemplateWidthPercent, then
                // the mode width, each capped at maxW. Example: TemplateWidth 3000 in a 1920 area
                // gives 1920; none set leaves NaN so the content sizes itself.
                if (config.TemplateWidth > 0)
                {
                    targetContentWidth = Math.Min(config.TemplateWidth, maxW);
                }
                else if (config.TemplateWidthPercent > 0)
                {
                    targetContentWidth = Math.Min(_parentWidth * (config.TemplateWidthPercent / 100.0), maxW);
                }
                else if (!double.IsNaN(targetWidth))
                {
                    targetContentWidth = Math.Min(targetWidth, maxW);
                }

                // Height uses an explicit pixel value first, then a percentage of the area, capped
                // at maxH; otherwise NaN.
                double targetContentHeight = double.NaN;

                if (config.TemplateHeight > 0)
                {
                    targetContentHeight = Math.Min(config.TemplateHeight, maxH);
                }
                else if (config.TemplateHeightPercent > 0)
                {
                    targetContentHeight = Math.Min(_parentHeight * (config.TemplateHeightPercent / 100.0), maxH);
                }

                // The root is left to size itself around the scaled content.
                activeTemplate.Width = double.NaN;
                activeTemplate.Height = double.NaN;

                content.Width = targetContentWidth;
                content.Height = targetContentHeight;

                // A LayoutTransform rather than a RenderTransform makes layout include the scale,
                // so the root's ActualWidth and ActualHeight used by drag clamping reflect the
                // scaled size.
                content.LayoutTransform = new ScaleTransform(scale, scale);
                content.RenderTransformOrigin = new Point(0, 0);

                // For the news template, a Border inside the content stack gets the mode width
                // directly: the second Border if there is one, else the first.
                if (activeTemplate == NewsTemplate &&
                    content is StackPanel newsStack)
                {
                    Border? newsBox = newsStack.Children
                                          .OfType<Border>()
                                          .Skip(1)
                                          .FirstOrDefault()
                                      ?? newsStack.Children
                                          .OfType<Border>()
                                          .FirstOrDefault();

                    if (newsBox != null)
                    {
                        // NaN mode width clears the local Width so the Border falls back to its
                        // style or automatic size.
                        if (!double.IsNaN(targetWidth))
                        {
                            newsBox.Width = targetWidth;
                        }
                        else
                        {
                            newsBox.ClearValue(WidthProperty);
                        }
                    }
                }
            }

            // Resize thumbs are shown only in Auto mode with neither a percentage nor an explicit
            // pixel width.
            bool showThumbs = string.Equals(mode, "Auto", StringComparison.OrdinalIgnoreCase) &&
                              config.TemplateWidthPercent <= 0 &&
                              config.TemplateWidth <= 0;

            // Only the active template can show thumbs; the other five always get theirs
            // collapsed.
            try
            {
                SetTemplateThumbVisibility(
                    FootballTemplate,
                    ReferenceEquals(FootballTemplate, activeTemplate) && showThumbs
                        ? Visibility.Visible
                        : Visibility.Collapsed);

                SetTemplateThumbVisibility(
                    CricketTemplate,
                    ReferenceEquals(CricketTemplate, activeTemplate) && showThumbs
                        ? Visibility.Visible
                        : Visibility.Collapsed);

                SetTemplateThumbVisibility(
                    NewsTemplate,
                    ReferenceEquals(NewsTemplate, activeTemplate) && showThumbs
                        ? Visibility.Visible
                        : Visibility.Collapsed);

                SetTemplateThumbVisibility(
                    GamingTemplate,
                    ReferenceEquals(GamingTemplate, activeTemplate) && showThumbs
                        ? Visibility.Visible
                        : Visibility.Collapsed);

                SetTemplateThumbVisibility(
                    TalkShowTemplate,
                    ReferenceEquals(TalkShowTemplate, activeTemplate) && showThumbs
                        ? Visibility.Visible
                        : Visibility.Collapsed);

                SetTemplateThumbVisibility(
                    MarketTemplate,
                    ReferenceEquals(MarketTemplate, activeTemplate) && showThumbs
                        ? Visibility.Visible
                        : Visibility.Collapsed);
            }
            catch (Exception)
            {
                // This can be safely ignored during initial setup
            }

            // A negative TemplateX or TemplateY means the template has not been placed yet, and
            // that axis is centred. Example: a 1920×1080 area with the 400×80 fallback size gives
            // 760 and 500.
            if (config.TemplateX < 0 || config.TemplateY < 0)
            {
                // This reads the main window's view model, not this window's DataContext.
                var vm = Application.Current?.MainWindow?.DataContext as MainViewModel;

                if (vm != null)
                {
                    // Before layout ActualWidth and ActualHeight are 0, so explicit config sizes
                    // are used, then 400×80.
                    double actualW = activeTemplate.ActualWidth > 0
                        ? activeTemplate.ActualWidth
                        : config.TemplateWidth > 0
                            ? config.TemplateWidth
                            : 400;

                    double actualH = activeTemplate.ActualHeight > 0
                        ? activeTemplate.ActualHeight
                        : config.TemplateHeight > 0
                            ? config.TemplateHeight
                            : 80;

                    double cx = Math.Max(0, (_parentWidth - actualW) / 2.0);
                    double cy = Math.Max(0, (_parentHeight - actualH) / 2.0);

                    // Only the axis that was negative is overwritten, so a placed axis keeps its
                    // value.
                    if (config.TemplateX < 0)
                        vm.TemplateX = cx;

                    if (config.TemplateY < 0)
                        vm.TemplateY = cy;
                }
            }

            try
            {
                // Tooltips are reapplied on every update from the map built in the constructor.
                foreach (var kvp in _templateTooltipMap)
                {
                    if (kvp.Key != null)
                    {
                        ToolTipService.SetToolTip(kvp.Key, kvp.Value);
                    }
                }

                // The active template's tooltip is set again from config.ActiveTemplate, which is
                // the same string the switch matched.
                if (!string.IsNullOrEmpty(config.ActiveTemplate))
                {
                    ToolTipService.SetToolTip(activeTemplate, config.ActiveTemplate);
                }
            }
            catch (Exception)
            {
                // This can be safely ignored
            }
        }
        else
        {
            // Clear thumb visibility for all templates when none are active
            try
            {
                // With no active template every template's thumbs are collapsed.
                foreach (var tmpl in new FrameworkElement[] { FootballTemplate, GamingTemplate, TalkShowTemplate, MarketTemplate, CricketTemplate, NewsTemplate })
                {
                    SetTemplateThumbVisibility(tmpl, Visibility.Collapsed);
                }
            }
            catch (Exception) { }
        }

        // The logo tooltip is set whether or not a template is active.
        if (LogoImageBorder != null)
        {
            ToolTipService.SetToolTip(LogoImageBorder, "Logo");
        }
    }



    #endregion

    #region Ticker & Logo Setup


    /// <summary>
    /// Shows or hides the ticker, rebuilds its visuals when the style hash changes, positions it,
    /// applies background, opacity, border and shadow, and syncs the scroll.
    /// </summary>
    private void UpdateTickerUI(RecordingConfig config)
    {
        // A null config or a missing TickerContainer leaves the ticker unchanged.
        if (config == null || TickerContainer == null) return;

        // Disabling stops the scroll and clears _isScrolling, so enabling again rebuilds visuals
        // and restarts the scroll.
        if (!config.IsTickerEnabled)
        {
            TickerBorder!.Visibility = Visibility.Collapsed;
            StopTickerAnimations();
            return;
        }

        TickerBorder!.Visibility = Visibility.Visible;

        // Ensure primary elements get shown (copy element is toggled on/off dynamically)
        if (MainRibbon != null) MainRibbon.Visibility = Visibility.Visible;
        // The visible crawl is MainRibbon's DrawingBrush; the MainUI and MainUICopy text blocks
        // are filled by GenerateTickerVisuals but kept collapsed here.
        if (MainUI != null) MainUI.Visibility = Visibility.Collapsed;
        if (MainUICopy != null) MainUICopy.Visibility = Visibility.Collapsed;

        // Style fields joined into one key. Background colours enter only by count, which is
        // enough because the background is reapplied below on every call; direction and speed are
        // left out because SyncTickerAnimation tracks them itself.
        string currentHash = $"{config.TickerBadge}|{config.TickerMain}|{config.TickerFontSize}|{config.TickerBadgeFontSize}|{config.TickerBadgeColor}|{config.TickerBadgeTextColor}|{config.TickerFontFamily}|{config.TickerBadgeFontFamily}|{config.TickerBadgeVerticalOffset}|{config.TickerMainVerticalOffset}|{Math.Round(config.TickerHeight)}|{Math.Round(config.TickerWidth)}|{config.TickerBadgeWidth}|{config.TickerBadgeHeight}|{config.TickerBorderThickness}|{config.TickerBorderColor}|{config.TickerBackgroundColors?.Count ?? 0}";

        // Rebuilds when the key changed or the ticker is not scrolling, such as the first update
        // after enabling.
        if (_lastTickerStylesHash != currentHash || !_isScrolling)
        {
            GenerateTickerVisuals(config, currentHash);
        }

        // Position is set before the background and animation are applied.
        ApplyTickerPosition(config);

        // Apply dynamic color background by parsing the configured RGBA strings array
        try
        {
            // One colour gives a solid brush; several give a left-to-right gradient with evenly
            // spaced stops; none gives the built-in two-stop gradient. A colour that fails to
            // parse jumps to the catch and leaves the previous background.
            if (config.TickerBackgroundColors != null && config.TickerBackgroundColors.Count > 0)
            {
                if (config.TickerBackgroundColors.Count == 1)
                {
                    TickerBorder.Background = (Brush)new BrushConverter().ConvertFromString(config.TickerBackgroundColors[0])!;
                }
                else
                {
                    var gradBrush = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(1, 0)
                    };
                    // This branch has at least two colours, so the divisor is at least 1. Example:
                    // three colours get stops at 0, 0.5 and 1.
                    double step = 1.0 / (config.TickerBackgroundColors.Count - 1);
                    for (int i = 0; i < config.TickerBackgroundColors.Count; i++)
                    {
                        gradBrush.GradientStops.Add(
                            new GradientStop((Color)ColorConverter.ConvertFromString(config.TickerBackgroundColors[i])!, i * step)
                        );
                    }
                    TickerBorder.Background = gradBrush;
                }
            }
            else
            {
                // Standard Broadcast focus red gradient
                var defaultGrad = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0.5),
                    EndPoint = new Point(1, 0.5)
                };
                // Default stops at both ends of the bar when no colours are configured.
                defaultGrad.GradientStops.Add(new GradientStop(Color.FromRgb(185, 28, 28), 0.0));
                defaultGrad.GradientStops.Add(new GradientStop(Color.FromRgb(153, 27, 27), 1.0));
                TickerBorder.Background = defaultGrad;
            }
            // Always make the grid background transparent so the composited DrawingBrush shines
            TickerMainGrid.Background = Brushes.Transparent;
        }
        catch
        {
            // The grid is made transparent even when parsing failed so the border background shows
            // through.
            TickerMainGrid.Background = Brushes.Transparent;
        }

        // Opacity applies to the whole border, badge and ribbon included.
        TickerBorder.Opacity = config.TickerOpacity;

        // Apply dynamic border stylings
        TickerBorder.BorderThickness = new Thickness(config.TickerBorderThickness);
        try
        {
            // A null colour defaults to the string shown; a colour that fails to parse keeps the
            // previous border brush.
            TickerBorder.BorderBrush = (Brush)new BrushConverter().ConvertFromString(config.TickerBorderColor ?? "#FFFFFF")!;
        }
        catch { }

        // The shadow is toggled through its opacity, so the effect stays attached either way.
        TickerShadow.Opacity = config.IsTickerShadowEnabled ? 0.4 : 0.0;

        // Apply dynamic crawling animation layout marquee hardware translateX offsets
        SyncTickerAnimation(config);

        // Scanline scrolling style for high fidelity TV broadcasting quality
        TextOptions.SetTextFormattingMode(MainRibbon, TextFormattingMode.Display);
        // Text and scaling options are set on the ribbon itself; GenerateTickerDrawing sets the
        // same text options on the drawing.
        TextOptions.SetTextRenderingMode(MainRibbon, TextRenderingMode.ClearType);
        RenderOptions.SetBitmapScalingMode(MainRibbon, BitmapScalingMode.HighQuality);

        // Debounced, so the refresh from UpdateConfig in the same pass merges with this one.
        RefreshAllVisuals();
    }

    /// <summary>
    /// Builds a new ticker drawing and brush for the ribbon on every call, and restarts the scroll
    /// only when direction, speed, text, effect or height changed or nothing is scrolling yet.
    /// </summary>
    private void SyncTickerAnimation(RecordingConfig config)
    {
        // Needs the brush transform, the named brush and the ribbon; without any of them nothing
        // changes.
        if (MainBrushTrans == null || MainBrush == null || MainRibbon == null) return;

        // Scroll length follows orientation: Left and Right tickers are rotated, so they span the
        // area height.
        double containerWidth = _parentWidth > 0 ? _parentWidth : SystemParameters.PrimaryScreenWidth;
        if (config.TickerPosition == TickerPosition.Left || config.TickerPosition == TickerPosition.Right)
        {
            containerWidth = _parentHeight > 0 ? _parentHeight : SystemParameters.PrimaryScreenHeight;
        }
        else if (config.TickerPosition == TickerPosition.Custom)
        {
            // Custom uses TickerWidth above 10, else 80 percent of the area width, the same rule
            // ApplyTickerPosition uses. Example: width 0 in a 1920 area gives 1536.
            containerWidth = config.TickerWidth > 10 ? config.TickerWidth : (containerWidth * 0.8);
        }

        double tickerWidth = containerWidth;

        // Zero or negative heights fall back to 50 DIPs here and in the drawing.
        double safeTickerHeight = config.TickerHeight > 0 ? config.TickerHeight : 50.0;
        // Scroll speed in DIPs per second: TickerSpeed 0 gives 20 and 1 gives 180.
        double speedFactor = 20.0 + config.TickerSpeed * 160.0;

        // Build the seamless DrawingGroup (abstraction perfectly isolated from layout engine)
        var ribbonDrawing = GenerateTickerDrawing(config, tickerWidth, out double cycleDistance, out double totalDrawingWidth);

        // Setup MainRibbon dimensions
        MainRibbon.Width = tickerWidth;
        // The ribbon is sized to the visible ticker length; GenerateTickerDrawing has just
        // returned the cycle length and the full drawing width.
        MainRibbon.Height = safeTickerHeight;
        MainRibbon.Visibility = Visibility.Visible;

        // Wrap in a DrawingBrush
        var drawingBrush = new DrawingBrush(ribbonDrawing)
        {
            TileMode = TileMode.None,
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            ViewportUnits = BrushMappingMode.Absolute,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, totalDrawingWidth, safeTickerHeight),
            Viewbox = new Rect(0, 0, totalDrawingWidth, safeTickerHeight),
            Transform = MainBrushTrans
        };
        // The brush built above maps one drawing DIP to one screen DIP at the top-left with no
        // stretching or tiling, because the repeats are already drawn into the drawing;
        // MainBrushTrans then slides it sideways.
        RenderOptions.SetBitmapScalingMode(drawingBrush, BitmapScalingMode.HighQuality);
        TextOptions.SetTextFormattingMode(drawingBrush, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(drawingBrush, TextRenderingMode.ClearType);

        // The fill is replaced on every call, so text and style changes show at once even when the
        // running scroll is kept below.
        MainRibbon.Fill = drawingBrush;

        // Setup DoubleAnimation on TranslateTransform.X
        double animDuration = cycleDistance / Math.Max(1.0, speedFactor);
        // The duration covers one cycle. Example: a 900 DIP cycle at TickerSpeed 0.5 (100 DIPs per
        // second) takes 9 seconds; Math.Max keeps the divisor at least 1 for negative speeds.
        bool isRTL = config.TickerDirection == TickerDirection.RTL;

        // Extract phase of the existing scroll offset so perfect scrolling is maintained
        double offset = MainBrushTrans.Value.OffsetX;
        // Phase is read from the transform's current offset as a fraction of a cycle, measured
        // from 0 toward -cycleDistance. Example: an offset of -450 on a 900 cycle gives 0.5.
        double phase = 0.0;
        // Cycles of 1 DIP or less keep phase 0 so the division stays meaningful.
        if (cycleDistance > 1.0)
        {
            phase = Math.Abs(offset) / cycleDistance;
            if (phase > 1.0) phase %= 1.0;
        }

        bool directionChangedFlag = _lastTickerDirection != config.TickerDirection;
        bool speedChangedFlag = Math.Abs(_lastTickerSpeed - config.TickerSpeed) > 0.001;
        bool mainUIChangedFlag = _lastMainUI != config.TickerMain;
        bool animChangedFlag = _lastTickerAnimation != config.TickerAnimation;
        // ActualHeight still holds the laid-out height from before the Height assignment above, so
        // a height change made in this call is detected here.
        bool heightChangedFlag = Math.Abs(MainRibbon.ActualHeight - safeTickerHeight) > 1.0;

        // If no material scrolling properties changed, keep the running marquee without restarting it
        if (!directionChangedFlag && !speedChangedFlag && !mainUIChangedFlag && !animChangedFlag && !heightChangedFlag && _isScrolling && MainRibbon.Fill != null)
        {
            // Nothing material changed: the running animation keeps going on the same
            // MainBrushTrans, and the new brush built above picks up its current offset.
            return;
        }

        // Adjust phase if the sliding direction has changed so both hardware and live updates are smooth
        if (directionChangedFlag)
        {
            // Phase is mirrored because RTL runs 0 to -cycle and LTR runs -cycle to 0. Example:
            // RTL at offset -300 on a 1000 cycle has phase 0.3; LTR at 0.7 of its cycle is -1000 +
            // 700 = -300, the same spot.
            phase = 1.0 - phase;
        }

        // Clear current animation
        MainBrushTrans.BeginAnimation(TranslateTransform.XProperty, null);

        // Animate from 0 -> -cycleDistance (RTL) or from -cycleDistance -> 0 (LTR)
        double fromVal = isRTL ? 0.0 : -cycleDistance;
        // The scroll removes the current animation, then moves the drawing by exactly one cycle
        // per loop; because every repeat is one cycle apart, the jump back to the start lands on
        // identical content.
        double toVal = isRTL ? -cycleDistance : 0.0;

        // Repeats forever with no AutoReverse, so the crawl always runs one way.
        var scrollAnim = new DoubleAnimation
        {
            From = fromVal,
            To = toVal,
            Duration = TimeSpan.FromSeconds(animDuration),
            RepeatBehavior = RepeatBehavior.Forever
        };

        // Preserve scroll offset phase
        scrollAnim.BeginTime = -TimeSpan.FromSeconds(animDuration * phase);

        // The negative BeginTime set above starts the loop part way through. Example: phase 0.3 of
        // a 10 second loop starts 3 seconds in.
        MainBrushTrans.BeginAnimation(TranslateTransform.XProperty, scrollAnim);

        // Track parameters for dynamic pure math updates
        _lastMainUI = config.TickerMain;
        // These values are recorded only after a restart, so the next call compares against what
        // is actually running.
        _lastTickerDirection = config.TickerDirection;
        _lastTickerSpeed = config.TickerSpeed;
        _lastTickerAnimation = config.TickerAnimation;
        // After this flag is set, the ticker effect storyboard is reapplied only when the effect
        // or the direction changed.
        _isScrolling = true;

        // Apply Ticker Animation Engine (Fade, Pulse, Elastic, Glitch, Matrix, Scanline)
        if (animChangedFlag || directionChangedFlag)
            ApplyTickerAnimation(config.TickerAnimation);
    }



    /// <summary>
    /// Shows or hides the logo, sizes it, loads its image through the cache, positions it and
    /// restarts its animation.
    /// </summary>
    private void UpdateLogoUI(RecordingConfig config)
    {
        // Disabling also clears the custom-position flag, so the logo is placed again from the
        // config when next shown.
        if (!config.IsLogoEnabled)
        {
            LogoImageBorder!.Visibility = Visibility.Collapsed;
            StopLogoAnimations();
            _logoCustomPositionSet = false;
            return;
        }

        LogoImageBorder!.Visibility = Visibility.Visible;

        // Cache opacity and size
        _logoOpacity = config.LogoOpacity;
        LogoImageBorder.Opacity = _logoOpacity;
        // A zero or negative size falls back to 120 DIPs; width and height are set equal, so the
        // logo is square.
        _logoBaseSize = config.LogoSize > 0 ? config.LogoSize : 120;

        LogoImageBorder.Width = LogoImageBorder.Height = _logoBaseSize;
        // Scale and rotation animations pivot on the centre; the Pendulum_3D case moves this
        // pivot.
        LogoImageBorder.RenderTransformOrigin = new Point(0.5, 0.5);

        // Shadow is switched through its opacity, as for the ticker.
        LogoShadow.Opacity = config.IsLogoShadowEnabled ? 0.5 : 0.0;

        // Image path caching optimization
        try
        {
            // A bitmap is loaded only when the path changes or nothing is cached; an empty path
            // clears both the image and the cache.
            if (!string.IsNullOrEmpty(config.LogoImagePath))
            {
                if (_currentLogoImagePath != config.LogoImagePath || _cachedLogoImage == null)
                {
                    _cachedLogoImage = null;

                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(config.LogoImagePath, UriKind.RelativeOrAbsolute);
                    // OnLoad reads the whole image during EndInit, so the file is not held open
                    // afterwards; Freeze makes the bitmap immutable so it can be reused as the
                    // cached source.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();

                    _cachedLogoImage = bmp;
                    _currentLogoImagePath = config.LogoImagePath;
                }
                LogoImage!.Source = _cachedLogoImage;
            }
            else
            {
                LogoImage!.Source = null;
                _cachedLogoImage = null;
                _currentLogoImagePath = null;
            }
        }
        catch (Exception)
        {
            // A bad path or unreadable file clears the image and the cache, so the next update
            // tries to load again.
            LogoImage!.Source = null;
            _cachedLogoImage = null;
            _currentLogoImagePath = null;
        }

        // Presets are reapplied on every update; Custom is applied once. Example: the first update
        // in Custom places the logo from LogoX and LogoY and sets the flag, and later updates
        // leave a dragged position alone.
        if (config.LogoPosition != LogoPosition.Custom || !_logoCustomPositionSet)
        {
            _logoCustomPositionSet = config.LogoPosition == LogoPosition.Custom;
            ApplyLogoPosition(config);
        }

        // Restarts the animation on every update, which also resets all logo transforms.
        ApplyLogoAnimation(config.LogoAnimation);
    }

    #endregion

    #region Ticker Visual Composition

    /// <summary>
    /// The outer capturing group makes Regex.Split keep each tag and each diamond glyph as its own
    /// array element between the text pieces; lazy matching keeps one tag from swallowing the next,
    /// and IgnoreCase accepts lower-case tags.
    /// </summary>
    private static readonly Regex _tickerTagRegex = new Regex(
        @"(\[COLOR:.*?\]|\[/COLOR\]|\[B\]|\[/B\]|\[I\]|\[/I\]|\[U\]|\[/U\]|\[MARK:.*?\]|\[/MARK\]|\[SIZE:.*?\]|\[/SIZE\]|\[FONT:.*?\]|\[/FONT\]|◆|⬥)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Parses the tagged text into measured runs, repeats them enough times to cover the ticker
    /// plus a cycle, and returns the frozen drawing with the length of one cycle and of the whole
    /// drawing.
    /// </summary>
    private DrawingGroup GenerateTickerDrawing(RecordingConfig config, double containerWidth, out double cycleDistance, out double totalDrawingWidth)
    {
        // Defaults returned when the text is empty; the empty group is returned unfrozen.
        cycleDistance = 1000.0;
        totalDrawingWidth = 2000.0;
        var group = new DrawingGroup();

        // Empty or whitespace-only text gives a blank drawing.
        string rawMain = (config.TickerMain ?? "").Trim();
        if (string.IsNullOrEmpty(rawMain))
        {
            return group;
        }

        // Replace dynamic time & date markers
        string currentTime = DateTime.Now.ToString("h:mm tt");
        // Time and date are substituted when the drawing is built, so they stay fixed until the
        // next rebuild; [LIVE] becomes a COLOR tag and goes through the same parser.
        string currentDate = DateTime.Now.ToString("dd MMM yyyy");
        rawMain = rawMain.Replace("[TIME]", currentTime, StringComparison.OrdinalIgnoreCase);
        rawMain = rawMain.Replace("[DATE]", currentDate, StringComparison.OrdinalIgnoreCase);
        rawMain = rawMain.Replace("[LIVE]", "[COLOR:#FF3B30]● LIVE[/COLOR]", StringComparison.OrdinalIgnoreCase);

        // Newlines, semicolons and pipes all separate items; each item has its runs of whitespace
        // collapsed to one space and empty items are dropped.
        var segments = rawMain.Split(new[] { "\r\n", "\r", "\n", ";", "|" }, StringSplitOptions.RemoveEmptyEntries);
        var cleanSegments = new List<string>();
        foreach (var seg in segments)
        {
            var cleanSeg = Regex.Replace(seg.Trim(), @"\s+", " ");
            if (!string.IsNullOrEmpty(cleanSeg)) cleanSegments.Add(cleanSeg);
        }

        // Items are joined with the padded separator and one more is appended so the end of a
        // cycle is spaced from the start of the next. Example: "A;B" becomes A, separator, B,
        // separator. If every item was empty (text ";;;"), the raw text is used.
        string fullTextToParse = cleanSegments.Count > 0 ? string.Join("    ◆    ", cleanSegments) : rawMain;
        fullTextToParse += "    ◆    ";

        // FormattedText needs the window's pixels-per-DIP to lay out glyphs at the monitor's DPI.
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double tickerHeight = config.TickerHeight > 0 ? config.TickerHeight : 50.0;

        TextOptions.SetTextFormattingMode(group, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(group, TextRenderingMode.ClearType);

        // Split the string once using regex
        var splitList = _tickerTagRegex.Split(fullTextToParse);

        // Two passes inside one drawing context: first every run is measured and given its x
        // offset, then all runs are drawn once per repeat.
        using (var dc = group.Open())
        {
            // Each entry holds a measured run, its x offset within one cycle and its optional
            // highlight brush.
            var measureRuns = new List<(FormattedText Ft, double X, Brush? Bg)>();
            double totalWidth = 0.0;

            // Initial formatting state
            Brush currentColor = Brushes.White;
            // Starting state: white text, bold on, italic and underline off, and the configured
            // size or 20 with the configured family or Segoe UI.
            Brush? currentBackground = null;
            bool isBold = true; // Bold is default
            bool isItalic = false;
            bool isUnderline = false;
            double currentFontSize = config.TickerFontSize > 0 ? config.TickerFontSize : 20;
            string defaultFamily = config.TickerFontFamily ?? "Segoe UI";
            var currentFontFamily = new FontFamily(defaultFamily);

            foreach (var part in splitList)
            {
                if (string.IsNullOrEmpty(part)) continue;

                // Tag tests use an upper-cased copy so [color:...] works like [COLOR:...]; values
                // are cut from the original part.
                string lowerPart = part.ToUpper();

                // Tag parsing and state updates
                if (lowerPart.StartsWith("[COLOR:"))
                {
                    // Strips the 7-character opening "[COLOR:" and the closing bracket. A value
                    // the converter rejects keeps the previous colour.
                    string val = part.Substring(7, part.Length - 8).Trim();
                    try { currentColor = (Brush)new BrushConverter().ConvertFromString(val)!; }
                    catch { }
                    continue;
                }
                else if (lowerPart == "[/COLOR]")
                {
                    currentColor = Brushes.White;
                    continue;
                }
                else if (lowerPart == "[B]")
                {
                    isBold = true;
                    continue;
                }
                else if (lowerPart == "[/B]")
                {
                    isBold = false;
                    continue;
                }
                else if (lowerPart == "[I]")
                {
                    isItalic = true;
                    continue;
                }
                else if (lowerPart == "[/I]")
                {
                    isItalic = false;
                    continue;
                }
                else if (lowerPart.StartsWith("[MARK:"))
                {
                    // MARK, SIZE and FONT openers are 6 characters long, hence the offset 6 and
                    // length minus 7. A rejected MARK value keeps the previous highlight.
                    string val = part.Substring(6, part.Length - 7).Trim();
                    try { currentBackground = (Brush)new BrushConverter().ConvertFromString(val)!; }
                    catch { }
                    continue;
                }
                else if (lowerPart == "[/MARK]")
                {
                    currentBackground = null;
                    continue;
                }
                else if (lowerPart == "[U]")
                {
                    isUnderline = true;
                    continue;
                }
                else if (lowerPart == "[/U]")
                {
                    isUnderline = false;
                    continue;
                }
                else if (lowerPart.StartsWith("[SIZE:"))
                {
                    string val = part.Substring(6, part.Length - 7).Trim();
                    // Parsed with the current culture; a value that fails to parse keeps the
                    // current size.
                    if (double.TryParse(val, out double newSize))
                    {
                        currentFontSize = newSize;
                    }
                    continue;
                }
                else if (lowerPart == "[/SIZE]")
                {
                    // This resets to the configured size, with the same 20 fallback used at the
                    // start.
                    currentFontSize = config.TickerFontSize > 0 ? config.TickerFontSize : 20;
                    // Closing tags reset to the starting values rather than to the value before
                    // the matching opener, so nested tags of one kind do not restore the outer
                    // one.
                    continue;
                }
                else if (lowerPart.StartsWith("[FONT:"))
                {
                    // If creating the family throws, the previous family stays.
                    string val = part.Substring(6, part.Length - 7).Trim();
                    try { currentFontFamily = new FontFamily(val); }
                    catch { }
                    continue;
                }
                else if (lowerPart == "[/FONT]")
                {
                    currentFontFamily = new FontFamily(defaultFamily);
                    continue;
                }

                // Measure style formats
                var style = isItalic ? FontStyles.Italic : FontStyles.Normal;
                // Each text part gets its own typeface from the current style flags.
                var weight = isBold ? FontWeights.Bold : FontWeights.Normal;
                var typeface = new Typeface(currentFontFamily, style, weight, FontStretches.Normal);

                // The reference comparison with Brushes.White makes separators gold only while no
                // COLOR tag is active; inside a COLOR tag they take the tag's colour.
                Brush brushToUse = currentColor;
                if (part.Trim() == "◆" || part.Trim() == "⬥")
                {
                    // If a native ◆ is found and the current color is default White, colorize it to Gold
                    if (currentColor == Brushes.White)
                    {
                        brushToUse = new SolidColorBrush(Color.FromRgb(255, 184, 0));
                    }
                }

                // Runs are always laid out left to right with the invariant culture.
                var ft = new FormattedText(
                    part,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    currentFontSize,
                    brushToUse,
                    pixelsPerDip);

                // Underline is set as a decoration on the measured text, so it is drawn with the
                // run.
                if (isUnderline)
                    ft.SetTextDecorations(TextDecorations.Underline);

                // X offsets accumulate widths including trailing spaces, so the padding around
                // separators counts. Example: widths 120 and 40 place runs at 0 and 120, and the
                // next at 160.
                measureRuns.Add((ft, totalWidth, currentBackground));
                totalWidth += ft.WidthIncludingTrailingWhitespace;
            }

            // A cycle is at least 150 DIPs so very short text still moves a visible distance per
            // loop.
            cycleDistance = Math.Max(totalWidth, 150.0);
            // Enough copies to span the ticker (or 800 DIPs, whichever is larger) plus two more,
            // so the drawing still covers the view after scrolling one full cycle. Example: a 1920
            // ticker and a 700 cycle give ceil(2.74) + 2 = 5 copies, a 3500 DIP drawing.
            int repeatsCount = Math.Max(2, (int)Math.Ceiling(Math.Max(containerWidth, 800.0) / cycleDistance) + 2);
            totalDrawingWidth = repeatsCount * cycleDistance;

            // To prevent clipping at the left or right container edges, 
            // draw a completely transparent background for the composited visual canvas boundary.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, totalDrawingWidth, tickerHeight + 20.0));

            // The transparent rectangle drawn above pins the drawing bounds from 0,0 across every
            // copy and 20 DIPs below the bar, so space before the first glyph is not trimmed. Each
            // copy is then drawn one cycle further right.
            for (int r = 0; r < repeatsCount; r++)
            {
                double runOffset = r * cycleDistance;
                foreach (var item in measureRuns)
                {
                    // Centres each run vertically in the bar, then applies the configured offset.
                    // Example: bar 50, text height 26, offset 2 gives y 14.
                    double textY = ((tickerHeight - item.Ft.Height) / 2.0) + config.TickerMainVerticalOffset;

                    // Draw background highlight behind the text if specified
                    if (item.Bg != null)
                    {
                        // The highlight is 1.3 times the text height, centred on it. Example:
                        // height 26 gives 33.8, starting 3.9 above the text.
                        double highlightHeight = item.Ft.Height * 1.3;
                        double highlightWidth = item.Ft.WidthIncludingTrailingWhitespace;
                        double highlightY = textY - ((highlightHeight - item.Ft.Height) / 2.0);

                        dc.DrawRectangle(item.Bg, null,
                            new Rect(item.X + runOffset, highlightY, highlightWidth, highlightHeight));
                    }

                    dc.DrawText(item.Ft, new Point(item.X + runOffset, textY));
                }
            }
        }

        // Freezing makes the drawing immutable before it is handed to the brush.
        group.Freeze();
        return group;
    }


    /// <summary>
    /// Applies the badge styling, rebuilds the ribbon through SyncTickerAnimation, and refills the
    /// MainUI and MainUICopy text blocks with the same tagged text.
    /// </summary>
    private void GenerateTickerVisuals(RecordingConfig config, string styleHash)
    {
        // The key is stored first so UpdateTickerUI sees these styles as applied.
        _lastTickerStylesHash = styleHash;

        // Badge
        BadgeUI!.FontSize = config.TickerBadgeFontSize > 0 ? config.TickerBadgeFontSize : 18;
        // Badge text always uses the heaviest weight; its size falls back to 18 when not set.
        BadgeUI.FontFamily = new FontFamily(config.TickerBadgeFontFamily ?? "Segoe UI");
        BadgeUI.FontWeight = FontWeights.Black;
        BadgeUI.Text = (config.TickerBadge ?? "").Trim();

        // Hide the badge if its text is blank or whitespace
        BadgeBorder!.Visibility = string.IsNullOrWhiteSpace(config.TickerBadge) ? Visibility.Collapsed : Visibility.Visible;

        // Apply explicit badge dimensions
        BadgeBorder.Width = config.TickerBadgeWidth > 0 ? config.TickerBadgeWidth : double.NaN;
        // Explicit badge sizes apply only when positive; otherwise NaN lets the badge size itself.
        // The badge is collapsed when its text is blank.
        BadgeBorder.Height = config.TickerBadgeHeight > 0 ? config.TickerBadgeHeight : double.NaN;
        // Without an explicit height the badge stretches to the bar height; with one it is centred
        // in the bar.
        BadgeBorder.VerticalAlignment = config.TickerBadgeHeight > 0 ? VerticalAlignment.Center : VerticalAlignment.Stretch;

        // Apply vertical offsets using RenderTransform on badge text
        BadgeUI.RenderTransform = new TranslateTransform(0, config.TickerBadgeVerticalOffset);

        // If the background colour fails to parse, the text colour line is skipped too and both
        // keep their previous values.
        try
        {
            BadgeBorder.Background = (Brush)new BrushConverter().ConvertFromString(config.TickerBadgeColor ?? "#B91C1C")!;
            BadgeUI.Foreground = (Brush)new BrushConverter().ConvertFromString(config.TickerBadgeTextColor ?? "#FFFFFF")!;
        }
        catch { }
        // Rebuilds the ribbon drawing and, when needed, restarts the scroll before the text blocks
        // are refilled.
        SyncTickerAnimation(config);

        // Both blocks are cleared first so runs are not appended to old content.
        MainUI!.Inlines.Clear();
        MainUICopy!.Inlines.Clear();

        // Same token substitution as GenerateTickerDrawing, evaluated again here.
        string raw = (config.TickerMain ?? "").Trim();
        raw = raw.Replace("[TIME]", DateTime.Now.ToString("h:mm tt"), StringComparison.OrdinalIgnoreCase);
        raw = raw.Replace("[DATE]", DateTime.Now.ToString("dd MMM yyyy"), StringComparison.OrdinalIgnoreCase);
        raw = raw.Replace("[LIVE]", "[COLOR:#FF3B30]● LIVE[/COLOR]", StringComparison.OrdinalIgnoreCase);

        // Same item splitting and whitespace collapsing as the drawing; the query is lazy and runs
        // again for Any and for Join.
        var segments = raw.Split(new[] { "\r\n", "\r", "\n", ";", "|" }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(p => Regex.Replace(p.Trim(), @"\s+", " "))
                          .Where(p => !string.IsNullOrEmpty(p));

        // When there are items, the last one gets a trailing separator as in the drawing;
        // otherwise the raw text is used as it is.
        string fullRaw = segments.Any() ? string.Join("    ◆    ", segments) + "    ◆    " : raw;

        if (!string.IsNullOrEmpty(fullRaw))
        {
            ParseAndAddInlines(MainUI, fullRaw, Brushes.White);
            ParseAndAddInlines(MainUICopy, fullRaw, Brushes.White);
        }
    }

    /// <summary>
    /// Adds one Run per text part with the tag state applied; if anything throws, the whole text is
    /// appended as a single plain Run after whatever runs were already added.
    /// </summary>
    private void ParseAndAddInlines(TextBlock tb, string text, Brush defaultBrush)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            var parts = _tickerTagRegex.Split(text);
            Brush currentBrush = defaultBrush;
            Brush? currentBg = null;
            // Unlike the drawing, bold starts off here, and size and family start from the text
            // block's own values.
            bool bold = false, italic = false, underline = false;
            double fontSize = tb.FontSize;
            FontFamily fontFamily = tb.FontFamily;

            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;
                // Upper-cased copy for case-insensitive tag tests, as in GenerateTickerDrawing.
                var low = part.ToUpper();

                if (low.StartsWith("[COLOR:"))
                {
                    // Same opener length arithmetic as the drawing parser: 7 for COLOR, 6 for the
                    // others.
                    string val = part.Substring(7, part.Length - 8).Trim();
                    try { currentBrush = (Brush)new BrushConverter().ConvertFromString(val)!; } catch { }
                    continue;
                }
                if (low == "[/COLOR]") { currentBrush = defaultBrush; continue; }
                if (low.StartsWith("[MARK:"))
                {
                    string val = part.Substring(6, part.Length - 7).Trim();
                    try { currentBg = (Brush)new BrushConverter().ConvertFromString(val)!; } catch { }
                    continue;
                }
                if (low == "[/MARK]") { currentBg = null; continue; }
                if (low.StartsWith("[SIZE:"))
                {
                    string val = part.Substring(6, part.Length - 7).Trim();
                    if (double.TryParse(val, out double s)) fontSize = s;
                    continue;
                }
                // Closing SIZE and FONT tags go back to the text block's own values, not the
                // configured ticker ones.
                if (low == "[/SIZE]") { fontSize = tb.FontSize; continue; }
                if (low.StartsWith("[FONT:"))
                {
                    string val = part.Substring(6, part.Length - 7).Trim();
                    try { fontFamily = new FontFamily(val); } catch { }
                    continue;
                }
                if (low == "[/FONT]") { fontFamily = tb.FontFamily; continue; }
                // Tag order here differs from the drawing parser, but each tag still maps to the
                // same flag.
                if (low == "[B]") { bold = true; continue; }
                if (low == "[/B]") { bold = false; continue; }
                if (low == "[I]") { italic = true; continue; }
                if (low == "[/I]") { italic = false; continue; }
                if (low == "[U]") { underline = true; continue; }
                if (low == "[/U]") { underline = false; continue; }

                // Separators turn gold only while the brush is still the default passed in,
                // mirroring the drawing parser.
                var run = new Run(part)
                {
                    Foreground = (part.Trim() == "◆" || part.Trim() == "⬥") && currentBrush == defaultBrush ? new SolidColorBrush(Color.FromRgb(255, 184, 0)) : currentBrush,
                    FontSize = fontSize,
                    FontFamily = fontFamily
                };
                if (bold) run.FontWeight = FontWeights.Bold;
                if (italic) run.FontStyle = FontStyles.Italic;
                if (underline) run.TextDecorations = TextDecorations.Underline;
                if (currentBg != null) run.Background = currentBg;

                // Bold, italic, underline and highlight are set only when active, so runs
                // otherwise inherit from the text block.
                tb.Inlines.Add(run);
            }
        }
        catch { tb.Inlines.Add(new Run(text)); }
    }


    #endregion

    #region Animation & Position


    /// <summary>
    /// Returns every logo transform to identity; used after animations are removed so a new
    /// animation starts from neutral values.
    /// </summary>
    private void ResetLogoTransforms()
    {
        if (LogoScale != null) { LogoScale.ScaleX = 1.0; LogoScale.ScaleY = 1.0; }
        if (LogoRot != null) LogoRot.Angle = 0.0;
        if (LogoTrans != null) { LogoTrans.X = 0.0; LogoTrans.Y = 0.0; }
        if (LogoSkew != null) { LogoSkew.AngleX = 0.0; LogoSkew.AngleY = 0.0; }
    }

    /// <summary>
    /// Places LogoBlurWrapper on the canvas from a preset corner or the custom coordinates, always
    /// keeping the square logo inside the area.
    /// </summary>
    private void ApplyLogoPosition(RecordingConfig config)
    {
        // Width and height both come from _logoBaseSize since the logo is square.
        double logoSize = _logoBaseSize > 0 ? _logoBaseSize : 120;
        double safeLogoHeight = _logoBaseSize > 0 ? _logoBaseSize : 120;

        double targetX, targetY;

        // Custom positions are clamped to the area so a saved position outside it still shows the
        // whole logo.
        if (config.LogoPosition == LogoPosition.Custom)
        {
            targetX = Math.Max(0, Math.Min(config.LogoX, _parentWidth - logoSize));
            targetY = Math.Max(0, Math.Min(config.LogoY, _parentHeight - safeLogoHeight));
        }
        else
        {
            // When the ticker is enabled, bottom presets rise 55 DIPs, whatever edge the ticker is
            // on.
            double bottomOffset = config.IsTickerEnabled ? 55 : 0;

            switch (config.LogoPosition)
            {
                case LogoPosition.TopLeft:
                    targetX = 30.0;
                    targetY = 30.0;
                    break;

                case LogoPosition.TopRight:
                    targetX = _parentWidth - logoSize - 30.0;
                    targetY = 30.0;
                    break;

                case LogoPosition.BottomLeft:
                    targetX = 30.0;
                    targetY = _parentHeight - safeLogoHeight - 30.0 - bottomOffset;
                    break;

                // Covers BottomRight and any other value. Example: a 1920×1080 area, 120 DIP logo
                // and ticker on give x 1770 and y 1080 - 120 - 30 - 55 = 875.
                default:
                    targetX = _parentWidth - logoSize - 30.0;
                    targetY = _parentHeight - safeLogoHeight - 30.0 - bottomOffset;
                    break;
            }

            // If the area is smaller than the logo, Min yields a negative value and Max pulls it
            // back to 0.
            targetX = Math.Max(0, Math.Min(targetX, _parentWidth - logoSize));
            targetY = Math.Max(0, Math.Min(targetY, _parentHeight - safeLogoHeight));
        }

        // The wrapper is moved, not the border; the drag handlers read and move the same wrapper.
        Canvas.SetLeft(LogoBlurWrapper, targetX);
        Canvas.SetTop(LogoBlurWrapper, targetY);
    }

    /// <summary>
    /// Scales an animation's 0-to-1 opacity by the configured opacity and clamps to 0 to 1.
    /// Example: configured 0.8 and a frame of 0.7 give 0.56.
    /// </summary>
    private double ScaledOpacity(double normalizedValue) =>
        Math.Max(0, Math.Min(1.0, normalizedValue * _logoOpacity));

    /// <summary>
    /// Stops anything running, then starts one or more independent forever-repeating animations on
    /// the logo's scale, rotate, translate and skew transforms or its opacity. Tracks in one case
    /// can have different durations, so they drift in and out of step.
    /// </summary>
    private void ApplyLogoAnimation(LogoAnimation anim)
    {
        // Stopping first resets every transform, so no property keeps a value from the previous
        // animation.
        StopLogoAnimations();
        if (anim == LogoAnimation.None) return;

        // Reset on every call because Pendulum_3D moves the pivot to the top edge.
        LogoImageBorder!.RenderTransformOrigin = new Point(0.5, 0.5);
        LogoImageBorder.Opacity = _logoOpacity;

        _logoStoryboard = new Storyboard();
        switch (anim)
        {
            // AnimateTo's default AutoReverse makes a 0.9 second grow followed by a 0.9 second
            // shrink.
            case LogoAnimation.Pulse:
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 1.0, 1.15, 0.9);
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 1.0, 1.15, 0.9);
                AnimateTo(LogoImageBorder, UIElement.OpacityProperty, ScaledOpacity(1.0), ScaledOpacity(0.7), 0.9);
                break;

            // Two quick beats in the first third of a 1.5 second loop, then rest at normal size.
            case LogoAnimation.HeartBeat:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.5, (0.0, 1.0), (0.08, 1.35), (0.16, 1.0), (0.25, 1.2), (0.33, 1.0), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.5, (0.0, 1.0), (0.08, 1.35), (0.16, 1.0), (0.25, 1.2), (0.33, 1.0), (1.0, 1.0));
                break;

            // Without AutoReverse, going 0 to 360 and restarting at 0 turns continuously, because
            // 0 and 360 degrees look the same.
            case LogoAnimation.Rotate:
                AnimateTo(LogoRot!, RotateTransform.AngleProperty, 0.0, 360.0, 5, autoRev: false);
                break;

            case LogoAnimation.Spin:
                AnimateTo(LogoRot!, RotateTransform.AngleProperty, 0.0, 360.0, 0.7, autoRev: false);
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 0.95, 1.05, 0.35);
                break;

            // Keyframe loops restart at the first frame; these start and end on the same value, so
            // the loop has no visible jump.
            case LogoAnimation.Fade:
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 3,
                   (0.0, ScaledOpacity(1.0)),
                   (0.3, ScaledOpacity(0.05)),
                   (0.7, ScaledOpacity(1.0)),
                   (1.0, ScaledOpacity(1.0)));
                break;

            // Opacity is 0 at both ends of the loop, which hides the jump of the vertical offset
            // from -10 back to 10.
            case LogoAnimation.Dissolve:
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 3,
                   (0.0, 0.0),
                   (0.25, ScaledOpacity(1.0)),
                   (0.75, ScaledOpacity(1.0)),
                   (1.0, 0.0));
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 3,
                   (0.0, 10), (0.25, 0), (0.75, 0), (1.0, -10));
                break;

            // Vertical squash and stretch are timed against the hop offsets within the same 1.2
            // second loop.
            case LogoAnimation.Bounce:
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 1.2,
                   (0.0, 0), (0.30, -22), (0.55, 0), (0.75, -10), (0.90, 0), (1.0, 0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.2,
                   (0.0, 1), (0.28, 0.80), (0.55, 1.15), (0.75, 1.0), (1.0, 1.0));
                break;

            // The slide-in cases move out again in the last 15 percent and fade at the end, so
            // each loop replays the entrance.
            case LogoAnimation.SlideInLeft:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 2,
                   (0.0, -70), (0.30, 5), (0.45, 0), (0.85, 0), (1.0, -70));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.25, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.SlideInRight:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 2,
                   (0.0, 70), (0.30, -5), (0.45, 0), (0.85, 0), (1.0, 70));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.25, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.SlideInUp:
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 2,
                   (0.0, 60), (0.30, -5), (0.45, 0), (0.85, 0), (1.0, 60));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.25, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.SlideInDown:
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 2,
                   (0.0, -60), (0.30, 5), (0.45, 0), (0.85, 0), (1.0, -60));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.25, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.ZoomIn:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 2,
                   (0.0, 0.0), (0.35, 1.2), (0.50, 1.0), (0.85, 1.0), (1.0, 0.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 2,
                   (0.0, 0.0), (0.35, 1.2), (0.50, 1.0), (0.85, 1.0), (1.0, 0.0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.20, ScaledOpacity(1.0)), (0.85, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.ZoomOut:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 2,
                   (0.0, 2.0), (0.40, 0.9), (0.50, 1.0), (0.85, 1.0), (1.0, 2.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 2,
                   (0.0, 2.0), (0.40, 0.9), (0.50, 1.0), (0.85, 1.0), (1.0, 2.0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.20, ScaledOpacity(1.0)), (0.85, ScaledOpacity(1.0)), (1.0, 0));
                break;

            // Passing through a negative scale mirrors the logo, so the loop shows its back side
            // halfway.
            case LogoAnimation.FlipX:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.8,
                   (0.0, 1.0), (0.25, 0.0), (0.50, -1.0), (0.75, 0.0), (1.0, 1.0));
                break;

            case LogoAnimation.FlipY:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.8,
                   (0.0, 1.0), (0.25, 0.0), (0.50, -1.0), (0.75, 0.0), (1.0, 1.0));
                break;

            case LogoAnimation.Wobble:
                AnimateFrames(LogoRot!, RotateTransform.AngleProperty, 1.2,
                   (0.0, 0), (0.10, 14), (0.25, -11), (0.40, 8), (0.55, -5), (0.75, 2), (1.0, 0));
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 1.2,
                   (0.0, 0), (0.10, -8), (0.30, 6), (0.50, -4), (0.70, 2), (1.0, 0));
                break;

            case LogoAnimation.Shake:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 0.6,
                   (0.0, 0), (0.10, -10), (0.20, 10), (0.30, -10), (0.40, 10),
                   (0.50, -6), (0.60, 6), (0.75, -4), (1.0, 0));
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 0.6,
                   (0.0, 0), (0.15, -3), (0.45, 3), (0.75, -2), (1.0, 0));
                break;

            case LogoAnimation.Swing:
                AnimateFrames(LogoRot!, RotateTransform.AngleProperty, 2,
                   (0.0, 0), (0.20, 25), (0.45, -18), (0.65, 12), (0.80, -7), (0.90, 3), (1.0, 0));
                break;

            case LogoAnimation.Tada:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.2,
                   (0.0, 1.0), (0.10, 0.85), (0.20, 1.15), (0.90, 1.15), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.2,
                   (0.0, 1.0), (0.10, 0.85), (0.20, 1.15), (0.90, 1.15), (1.0, 1.0));
                AnimateFrames(LogoRot!, RotateTransform.AngleProperty, 1.2,
                   (0.0, 0), (0.15, -5), (0.30, 5), (0.45, -5), (0.60, 5), (0.75, -3), (1.0, 0));
                break;

            case LogoAnimation.Jello:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.4,
                   (0.0, 1.0), (0.10, 1.40), (0.20, 0.70), (0.35, 1.20),
                   (0.50, 0.88), (0.65, 1.05), (0.85, 0.98), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.4,
                   (0.0, 1.0), (0.10, 0.70), (0.20, 1.40), (0.35, 0.85),
                   (0.50, 1.15), (0.65, 0.95), (0.85, 1.02), (1.0, 1.0));
                break;

            case LogoAnimation.Flash:
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 0.8,
                   (0.0, ScaledOpacity(1.0)), (0.20, 0.0), (0.40, ScaledOpacity(1.0)),
                   (0.60, 0.0), (0.80, ScaledOpacity(1.0)), (1.0, ScaledOpacity(1.0)));
                break;

            case LogoAnimation.RubberBand:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.3,
                   (0.0, 1.0), (0.20, 1.50), (0.35, 0.70), (0.50, 1.25), (0.70, 0.90), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.3,
                   (0.0, 1.0), (0.20, 0.70), (0.35, 1.30), (0.50, 0.85), (0.70, 1.05), (1.0, 1.0));
                break;

            // Scale and offset snap from off-screen in the first 15 percent of the loop.
            case LogoAnimation.LightSpeedIn:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 2,
                   (0.0, 130), (0.15, 0), (0.85, 0), (1.0, 130));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 2,
                   (0.0, 2.5), (0.15, 1.0), (0.85, 1.0), (1.0, 2.5));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.12, ScaledOpacity(1.0)), (0.85, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.LightSpeedOut:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 1.5,
                   (0.0, 0), (0.50, 0), (0.85, -130), (1.0, -130));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 1.5,
                   (0.0, ScaledOpacity(1.0)), (0.50, ScaledOpacity(1.0)), (0.85, 0), (1.0, 0));
                break;

            case LogoAnimation.RollIn:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 2,
                   (0.0, -100), (0.40, 0), (0.85, 0), (1.0, -100));
                AnimateFrames(LogoRot!, RotateTransform.AngleProperty, 2,
                   (0.0, -360), (0.40, 0), (0.85, 0), (1.0, -360));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.20, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.RollOut:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 1.5,
                   (0.0, 0), (0.50, 0), (0.90, 100), (1.0, 100));
                AnimateFrames(LogoRot!, RotateTransform.AngleProperty, 1.5,
                   (0.0, 0), (0.50, 0), (0.90, 360), (1.0, 360));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 1.5,
                   (0.0, ScaledOpacity(1.0)), (0.50, ScaledOpacity(1.0)), (0.85, 0), (1.0, 0));
                break;

            case LogoAnimation.Drop:
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 1.8,
                   (0.0, -90), (0.35, 0), (0.55, -15), (0.70, 0),
                   (0.85, -5), (0.92, 0), (1.0, 0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 1.8,
                   (0.0, 0), (0.20, ScaledOpacity(1.0)), (0.75, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.Pop:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 2,
                   (0.0, 0), (0.25, 1.30), (0.40, 0.90), (0.50, 1.0), (0.85, 1.0), (1.0, 0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 2,
                   (0.0, 0), (0.25, 1.30), (0.40, 0.90), (0.50, 1.0), (0.85, 1.0), (1.0, 0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.20, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.GlitchEffect:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 0.5,
                   (0.0, 0.0), (0.10, -9.0), (0.15, 7.0), (0.20, -5.0), (0.25, 9.0),
                   (0.30, -3.0), (0.35, 0.0), (1.0, 0.0));
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 0.5,
                   (0.0, 0.0), (0.10, 3.0), (0.15, -6.0), (0.25, 2.0), (0.35, 0.0), (1.0, 0.0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 0.5,
                   (0.0, ScaledOpacity(1.0)), (0.10, ScaledOpacity(0.4)), (0.15, ScaledOpacity(1.0)),
                   (0.25, ScaledOpacity(0.2)), (0.30, ScaledOpacity(1.0)), (1.0, ScaledOpacity(1.0)));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 0.5,
                   (0.0, 1.0), (0.10, 1.05), (0.20, 0.96), (0.30, 1.0), (1.0, 1.0));
                break;

            case LogoAnimation.MatrixRain:
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 0.4,
                   (0.0, 0), (0.05, 3), (0.10, 0), (0.15, 5), (0.20, 0), (1.0, 0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 0.3,
                   (0.0, ScaledOpacity(1.0)), (0.15, ScaledOpacity(0.15)), (0.30, ScaledOpacity(0.90)),
                   (0.50, ScaledOpacity(0.35)), (0.70, ScaledOpacity(1.0)), (1.0, ScaledOpacity(1.0)));
                break;

            case LogoAnimation.NeonFlicker:
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 0.7,
                   (0.0, ScaledOpacity(1.0)), (0.05, ScaledOpacity(0.05)), (0.10, ScaledOpacity(1.0)),
                   (0.20, ScaledOpacity(0.05)), (0.25, ScaledOpacity(1.0)), (0.30, ScaledOpacity(0.60)),
                   (0.40, ScaledOpacity(1.0)), (0.50, ScaledOpacity(0.05)), (0.55, ScaledOpacity(1.0)),
                   (1.0, ScaledOpacity(1.0)));
                break;

            case LogoAnimation.Ripple:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.5,
                   (0.0, 1.0), (0.15, 1.20), (0.35, 0.85), (0.50, 1.12),
                   (0.65, 0.93), (0.80, 1.05), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.5,
                   (0.0, 1.0), (0.15, 0.85), (0.35, 1.20), (0.50, 0.93),
                   (0.65, 1.12), (0.80, 0.97), (1.0, 1.0));
                break;

            // Vertical bob every 1 second and tilt every 1.4 seconds, each eased and reversed, so
            // the two motions do not line up.
            case LogoAnimation.Wave:
                AnimateTo(LogoTrans!, TranslateTransform.YProperty,
                   -12, 12, 1, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoRot!, RotateTransform.AngleProperty,
                   -5, 5, 1.4, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.Sparkle:
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 1.0,
                   (0.0, ScaledOpacity(1.0)), (0.10, ScaledOpacity(0.8)), (0.20, ScaledOpacity(1.0)),
                   (0.35, ScaledOpacity(0.35)), (0.45, ScaledOpacity(1.0)), (0.60, ScaledOpacity(0.65)),
                   (0.75, ScaledOpacity(1.0)), (0.90, ScaledOpacity(0.85)), (1.0, ScaledOpacity(1.0)));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.0,
                   (0.0, 1.0), (0.20, 1.10), (0.40, 0.93), (0.60, 1.06), (0.80, 0.97), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.0,
                   (0.0, 1.0), (0.20, 0.93), (0.40, 1.10), (0.60, 0.97), (0.80, 1.04), (1.0, 1.0));
                break;

            case LogoAnimation.Fire:
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 0.6,
                   (0.0, 0), (0.20, -5), (0.40, -2), (0.60, -7), (0.80, -3), (1.0, 0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 0.4,
                   (0.0, 1.0), (0.25, 1.05), (0.50, 0.96), (0.75, 1.04), (1.0, 1.0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 0.5,
                   (0.0, ScaledOpacity(1.0)), (0.30, ScaledOpacity(0.82)), (0.60, ScaledOpacity(1.0)),
                   (0.80, ScaledOpacity(0.88)), (1.0, ScaledOpacity(1.0)));
                break;

            // Offset and scale end away from their start values, but opacity reaches 0 at the loop
            // end, so the restart is not seen.
            case LogoAnimation.Smoke:
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 3,
                   (0.0, 0), (0.50, -25), (1.0, -25));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 3,
                   (0.0, 1.0), (0.50, 1.4), (1.0, 1.7));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 3,
                   (0.0, 1.0), (0.50, 1.4), (1.0, 1.7));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 3,
                   (0.0, ScaledOpacity(1.0)), (0.40, ScaledOpacity(0.60)), (0.70, ScaledOpacity(0.25)), (1.0, 0));
                break;

            case LogoAnimation.Explosion:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.2,
                   (0.0, 1.0), (0.20, 2.8), (0.45, 0.0), (0.65, 0.0), (0.80, 1.2), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.2,
                   (0.0, 1.0), (0.20, 2.8), (0.45, 0.0), (0.65, 0.0), (0.80, 1.2), (1.0, 1.0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 1.2,
                   (0.0, ScaledOpacity(1.0)), (0.15, ScaledOpacity(1.0)),
                   (0.38, 0), (0.65, 0), (0.80, ScaledOpacity(1.0)), (1.0, ScaledOpacity(1.0)));
                break;

            case LogoAnimation.Implosion:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.2,
                   (0.0, 1.0), (0.35, 1.0), (0.50, 0.0), (0.65, 0.0), (0.85, 1.25), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.2,
                   (0.0, 1.0), (0.35, 1.0), (0.50, 0.0), (0.65, 0.0), (0.85, 1.25), (1.0, 1.0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 1.2,
                   (0.0, ScaledOpacity(1.0)), (0.35, ScaledOpacity(1.0)),
                   (0.50, 0), (0.65, 0), (0.85, ScaledOpacity(1.0)), (1.0, ScaledOpacity(1.0)));
                break;

            case LogoAnimation.Stretch:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.3,
                   (0.0, 1.0), (0.30, 1.9), (0.50, 1.0), (0.80, 1.0), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.3,
                   (0.0, 1.0), (0.30, 0.5), (0.50, 1.0), (0.80, 1.0), (1.0, 1.0));
                break;

            case LogoAnimation.Squash:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 1.3,
                   (0.0, 1.0), (0.30, 0.3), (0.50, 1.1), (0.65, 1.0), (0.80, 1.0), (1.0, 1.0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 1.3,
                   (0.0, 1.0), (0.30, 1.7), (0.50, 0.95), (0.65, 1.0), (0.80, 1.0), (1.0, 1.0));
                break;

            case LogoAnimation.FlyIn:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 2.5,
                   (0.0, -100), (0.30, 5), (0.45, 0), (0.85, 0), (1.0, -100));
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 2.5,
                   (0.0, -60), (0.30, 3), (0.45, 0), (0.85, 0), (1.0, -60));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 2.5,
                   (0.0, 0.2), (0.35, 1.1), (0.50, 1.0), (0.85, 1.0), (1.0, 0.2));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 2.5,
                   (0.0, 0.2), (0.35, 1.1), (0.50, 1.0), (0.85, 1.0), (1.0, 0.2));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2.5,
                   (0.0, 0), (0.25, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.FlyOut:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 2,
                   (0.0, 0), (0.50, 0), (0.85, 100), (1.0, 100));
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 2,
                   (0.0, 0), (0.50, 0), (0.85, 60), (1.0, 60));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, ScaledOpacity(1.0)), (0.50, ScaledOpacity(1.0)), (0.85, 0), (1.0, 0));
                break;

            case LogoAnimation.Float:
                AnimateTo(LogoTrans!, TranslateTransform.YProperty,
                   -12, 12, 2.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoRot!, RotateTransform.AngleProperty,
                   -2, 2, 3.2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.Hover:
                AnimateTo(LogoTrans!, TranslateTransform.YProperty,
                   0, -16, 1.2, ease: new QuadraticEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty,
                   1, 1.05, 1.2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty,
                   1, 1.05, 1.2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.Blink:
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 3,
                   (0.0, ScaledOpacity(1.0)), (0.03, 0), (0.08, ScaledOpacity(1.0)),
                   (0.55, ScaledOpacity(1.0)), (0.58, 0), (0.63, ScaledOpacity(1.0)),
                   (1.0, ScaledOpacity(1.0)));
                break;

            case LogoAnimation.Reveal:
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 2.5,
                   (0.0, 50), (0.30, 0), (0.80, 0), (1.0, 50));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 2.5,
                   (0.0, 0), (0.28, 1.10), (0.42, 1.0), (0.80, 1.0), (1.0, 0));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2.5,
                   (0.0, 0), (0.22, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            // Starts at -90 and ends at 90; opacity 0 at both ends hides the jump back on each
            // loop.
            case LogoAnimation.Swipe:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 2,
                   (0.0, -90), (0.30, 0), (0.75, 0), (1.0, 90));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2,
                   (0.0, 0), (0.20, ScaledOpacity(1.0)), (0.75, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.Wipe:
                AnimateFrames(LogoScale!, ScaleTransform.ScaleXProperty, 2.5,
                   (0.0, 0), (0.30, 1.1), (0.43, 1.0), (0.80, 1.0), (1.0, 0));
                AnimateFrames(LogoScale!, ScaleTransform.ScaleYProperty, 2.5,
                   (0.0, 0), (0.30, 1.1), (0.43, 1.0), (0.80, 1.0), (1.0, 0));
                AnimateFrames(LogoRot!, RotateTransform.AngleProperty, 2.5,
                   (0.0, 90), (0.30, 0), (0.80, 0), (1.0, 90));
                AnimateFrames(LogoImageBorder, UIElement.OpacityProperty, 2.5,
                   (0.0, 0), (0.25, ScaledOpacity(1.0)), (0.80, ScaledOpacity(1.0)), (1.0, 0));
                break;

            case LogoAnimation.SwingRightLeft_3D:
                AnimateTo(LogoSkew!, SkewTransform.AngleXProperty, -15, 15, 1.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoTrans!, TranslateTransform.XProperty, -10, 10, 1.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.ZoomInOut_3D:
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 0.4, 1.6, 2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 0.4, 1.6, 2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            // Animates the vertical scale from 1 to -1 and back, mirroring the logo top to bottom.
            case LogoAnimation.FlipX_3D:
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 1.0, -1.0, 1.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.FlipY_3D:
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 1.0, -1.0, 1.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.Tumble_3D:
                AnimateTo(LogoRot!, RotateTransform.AngleProperty, 0, 360, 3, autoRev: false);
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 0.3, 1.2, 1.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 0.3, 1.2, 1.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.WobbleDepth_3D:
                AnimateTo(LogoSkew!, SkewTransform.AngleYProperty, -10, 10, 1.0, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoRot!, RotateTransform.AngleProperty, -5, 5, 1.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 0.8, 1.1, 1.2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 0.8, 1.1, 1.2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.FloatSpin_3D:
                AnimateTo(LogoTrans!, TranslateTransform.YProperty, -20, 20, 2.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoRot!, RotateTransform.AngleProperty, 0, 360, 4, autoRev: false);
                AnimateTo(LogoSkew!, SkewTransform.AngleXProperty, -5, 5, 2.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.Breathe_3D:
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 0.95, 1.05, 3, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 0.95, 1.05, 3, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.Pendulum_3D:
                // The pivot moves to the top centre so the rotation swings from the top edge; the
                // next ApplyLogoAnimation call moves it back to the centre.
                LogoImageBorder.RenderTransformOrigin = new Point(0.5, 0.0);
                AnimateTo(LogoRot!, RotateTransform.AngleProperty, -30, 30, 1.2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.ElasticPop_3D:
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 0.2, 1.2, 1.5, ease: new ElasticEase { EasingMode = EasingMode.EaseOut, Oscillations = 2, Springiness = 5 });
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 0.2, 1.2, 1.5, ease: new ElasticEase { EasingMode = EasingMode.EaseOut, Oscillations = 2, Springiness = 5 });
                break;

            case LogoAnimation.Vibrate:
                AnimateFrames(LogoTrans!, TranslateTransform.XProperty, 0.25, (0.0, 0), (0.2, 2), (0.4, -2), (0.6, 1.5), (0.8, -1.5), (1.0, 0));
                AnimateFrames(LogoTrans!, TranslateTransform.YProperty, 0.25, (0.0, 0), (0.25, -1.5), (0.5, 1.5), (0.75, -1), (1.0, 0));
                break;

            case LogoAnimation.CinematicFade:
                AnimateTo(LogoImageBorder, UIElement.OpacityProperty, ScaledOpacity(1.0), ScaledOpacity(0.35), 3.5, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.Rotate_3D:
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 1.0, -1, 2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoSkew!, SkewTransform.AngleYProperty, -10, 10, 2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.Twist_3D:
                AnimateTo(LogoSkew!, SkewTransform.AngleXProperty, -20, 20, 2.2, ease: new CubicEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoSkew!, SkewTransform.AngleYProperty, -15, 15, 1.8, ease: new CubicEase { EasingMode = EasingMode.EaseInOut });
                break;

            case LogoAnimation.SkewBounce_3D:
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 0.85, 1.15, 0.8, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoSkew!, SkewTransform.AngleXProperty, -12, 12, 0.8, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;

            // Any animation value without a case gets a gentle eased bob and slight scale.
            default:
                AnimateTo(LogoTrans!, TranslateTransform.YProperty,
                   0, -8, 2, ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleXProperty, 1.0, 1.04, 2,
                   ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                AnimateTo(LogoScale!, ScaleTransform.ScaleYProperty, 1.0, 1.04, 2,
                   ease: new SineEase { EasingMode = EasingMode.EaseInOut });
                break;
        }
    }

    /// <summary>
    /// Removes every logo animation, stops the storyboard, resets the transforms and restores the
    /// configured opacity.
    /// </summary>
    private void StopLogoAnimations()
    {
        // BeginAnimation with null removes the animation so the property falls back to its base
        // value, which ResetLogoTransforms then sets to neutral.
        LogoScale?.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        LogoScale?.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        LogoRot?.BeginAnimation(RotateTransform.AngleProperty, null);
        LogoTrans?.BeginAnimation(TranslateTransform.XProperty, null);
        LogoTrans?.BeginAnimation(TranslateTransform.YProperty, null);
        LogoSkew?.BeginAnimation(SkewTransform.AngleXProperty, null);
        LogoSkew?.BeginAnimation(SkewTransform.AngleYProperty, null);
        LogoImageBorder?.BeginAnimation(UIElement.OpacityProperty, null);
        // Each stop call is wrapped separately so one failure does not skip the others.
        try { _logoStoryboard?.Stop(LogoImageBorder); } catch { }
        try { _logoStoryboard?.Stop(this); } catch { }
        try { _logoStoryboard?.Stop(); } catch { }

        _logoStoryboard = null;
        // Done after the animations are removed, because values set while an animation runs are
        // hidden by it.
        ResetLogoTransforms();
        if (LogoImageBorder != null) LogoImageBorder.Opacity = _logoOpacity;
    }

    #endregion

    #region Ticker Position & Animation

    /// <summary>
    /// Places and sizes TickerBorder for the configured edge, or at a proportional position in
    /// Custom mode.
    /// </summary>
    private void ApplyTickerPosition(RecordingConfig config)
    {
        var pos = config.TickerPosition;

        // Every call starts from unrotated, top-left, full-width, then the switch overrides what
        // its edge needs.
        TickerRotation!.Angle = 0.0;
        TickerBorder!.VerticalAlignment = VerticalAlignment.Top;
        TickerBorder.HorizontalAlignment = HorizontalAlignment.Left;

        // Zero or negative height falls back to 50 DIPs, as in SyncTickerAnimation.
        double safeTickerHeight = config.TickerHeight > 0 ? config.TickerHeight : 50.0;
        TickerBorder.Height = safeTickerHeight;
        Canvas.SetLeft(TickerBorder, 0.0);
        Canvas.SetTop(TickerBorder, 0.0);
        TickerBorder.Width = _parentWidth > 0 ? _parentWidth : double.NaN;

        switch (pos)
        {
            // Bottom: top is the area height minus the bar height. Example: 1080 - 50 = 1030.
            case TickerPosition.Bottom:
                TickerBorder.Width = _parentWidth > 0 ? _parentWidth : double.NaN;
                Canvas.SetTop(TickerBorder, _parentHeight - safeTickerHeight);
                break;

            case TickerPosition.Top:
                TickerBorder.Width = _parentWidth > 0 ? _parentWidth : double.NaN;
                Canvas.SetTop(TickerBorder, 0.0);
                break;

            // Side tickers are laid out as horizontal bars as long as the area is tall and then
            // rotated; this method sets only the angle, not the rotation centre, and uses the raw
            // TickerHeight with no fallback.
            case TickerPosition.Left:
                TickerBorder.Width = _parentHeight > 0 ? _parentHeight : Height;
                TickerBorder.Height = config.TickerHeight;
                TickerRotation.Angle = 270;
                Canvas.SetLeft(TickerBorder, 0.0);
                Canvas.SetTop(TickerBorder, 0.0);
                break;

            case TickerPosition.Right:
                TickerBorder.Width = _parentHeight > 0 ? _parentHeight : Height;
                TickerBorder.Height = config.TickerHeight;
                TickerRotation.Angle = 90;
                // Right: left edge is the area width minus the bar height.
                Canvas.SetLeft(TickerBorder, _parentWidth - config.TickerHeight);
                Canvas.SetTop(TickerBorder, 0.0);
                break;

            // Fallback area of 1920×1080 when the size is unknown; width above 10 or 80 percent of
            // the area, height above 10 or 60.
            case TickerPosition.Custom:
                double cw = _parentWidth > 0 ? _parentWidth : 1920;
                double ch = _parentHeight > 0 ? _parentHeight : 1080;
                TickerBorder.Width = config.TickerWidth > 10 ? config.TickerWidth : cw * 0.8;
                TickerBorder.Height = config.TickerHeight > 10 ? config.TickerHeight : 60;

                // TickerX and TickerY are fractions of the free space, the form
                // TickerBorder_MouseLeftButtonUp stores. Example: area 1920, bar 1536 and TickerX
                // 0.5 give left 192.
                double dx = (cw - TickerBorder.Width) * config.TickerX;
                double dy = (ch - TickerBorder.Height) * config.TickerY;

                Canvas.SetLeft(TickerBorder, dx);
                Canvas.SetTop(TickerBorder, dy);

                // Custom mode keeps at least a half-DIP border on the bar.
                if (TickerBorder.BorderThickness.Left < 0.5)
                {
                    TickerBorder.BorderThickness = new Thickness(0.5);
                }
                break;
        }
    }


    /// <summary>
    /// Puts MainUI's named transforms and opacity back to neutral and centres its pivot.
    /// </summary>
    private void ResetTickerTransforms()
    {
        if (MainUIScale != null) { MainUIScale.ScaleX = 1.0; MainUIScale.ScaleY = 1.0; }
        if (MainUIRot != null) MainUIRot.Angle = 0.0;
        if (MainUITrans != null) { MainUITrans.X = 0.0; MainUITrans.Y = 0.0; }
        if (MainUISkew != null) { MainUISkew.AngleX = 0.0; MainUISkew.AngleY = 0.0; }
        if (MainUI != null) { MainUI.RenderTransformOrigin = new Point(0.5, 0.5); MainUI.Opacity = 1.0; }
    }
    /// <summary>
    /// Used by ApplyTickerAnimation before a new effect starts.
    /// </summary>
    private void ResetFXTransforms() => ResetTickerTransforms();

    /// <summary>
    /// Hides the ribbon and text blocks, removes the scroll animation and effect storyboard, and
    /// resets the text transforms.
    /// </summary>
    private void StopTickerAnimations()
    {
        // Clearing this flag forces UpdateTickerUI to rebuild visuals and restart the scroll when
        // the ticker is shown again.
        _isScrolling = false;
        if (MainUI != null)
        {
            MainUI.Visibility = Visibility.Collapsed;
        }
        if (MainUICopy != null)
        {
            MainUICopy.Visibility = Visibility.Collapsed;
        }
        if (MainRibbon != null)
        {
            MainRibbon.Visibility = Visibility.Collapsed;
        }
        // Removing the animation returns the scroll offset to its base value.
        MainBrushTrans?.BeginAnimation(TranslateTransform.XProperty, null);
        if (_tickerFXStoryboard != null)
        {
            _tickerFXStoryboard.Stop();
            _tickerFXStoryboard = null;
        }
        ResetTickerTransforms();
    }

    /// <summary>
    /// Starts the ticker effect storyboard stored in the window resources for the chosen animation.
    /// </summary>
    private void ApplyTickerAnimation(TickerAnimation anim)
    {
        // Any running effect is stopped and the transforms reset before another starts.
        if (_tickerFXStoryboard != null)
        {
            _tickerFXStoryboard.Stop();
            _tickerFXStoryboard = null;
        }
        ResetFXTransforms();

        // Each effect maps to a resource key; other values, None among them, start no effect.
        string? resourceKey = anim switch
        {
            TickerAnimation.Fade => "TickerFade",
            TickerAnimation.Pulse => "TickerPulse",
            TickerAnimation.Elastic => "TickerElastic",
            TickerAnimation.Glitch => "TickerGlitch",
            TickerAnimation.Matrix => "TickerMatrix",
            TickerAnimation.Scanline => "TickerScan",
            _ => null
        };

        // If the key is not found in Resources, no effect runs.
        if (resourceKey != null && Resources.Contains(resourceKey))
        {
            _tickerFXStoryboard = (Storyboard)Resources[resourceKey];
            // The effect is forced to repeat forever whatever the resource storyboard specifies.
            _tickerFXStoryboard.RepeatBehavior = RepeatBehavior.Forever;
            _tickerFXStoryboard.Begin();
        }
    }



    #endregion

    #region Visual Refresh

    /// <summary>
    /// Debounces rapid visual refresh calls from real-time config changes.
    /// Coalesces multiple InvalidateVisual calls within a short timer window.
    /// </summary>
    private DispatcherTimer? _refreshDebounceTimer;

    /// <summary>
    /// Debounce: the first call starts a 16 ms timer, later calls while it runs do nothing, and the
    /// tick runs DoRefreshVisuals once. Example: three updates within 5 ms give a single refresh.
    /// </summary>
    private void RefreshAllVisuals()
    {
        // Timer and handler are created once; the handler stops the timer before refreshing so the
        // next call can start it again.
        if (_refreshDebounceTimer == null)
        {
            _refreshDebounceTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(16) // ~60fps coalesce window
            };
            _refreshDebounceTimer.Tick += (s, e) =>
            {
                _refreshDebounceTimer.Stop();
                DoRefreshVisuals();
            };
        }

        // A running timer already has a refresh pending, so nothing more is needed.
        if (!_refreshDebounceTimer.IsEnabled)
        {
            _refreshDebounceTimer.Start();
        }
    }

    /// <summary>
    /// Asks the window and its main ticker and logo elements to redraw; exceptions are swallowed so
    /// a refresh cannot break an update.
    /// </summary>
    private void DoRefreshVisuals()
    {
        try
        {
            this.InvalidateVisual();
            if (TickerBorder != null) TickerBorder.InvalidateVisual();
            if (MainUI != null) MainUI.InvalidateVisual();
            if (MainRibbon != null) MainRibbon.InvalidateVisual();
            if (MainUICopy != null) MainUICopy.InvalidateVisual();
            if (BadgeBorder != null) BadgeBorder.InvalidateVisual();
            if (TickerContainer != null) TickerContainer.InvalidateVisual();
            if (TickerMainGrid != null) TickerMainGrid.InvalidateVisual();
            if (LogoImageBorder != null) LogoImageBorder.InvalidateVisual();
            if (MainGrid != null) MainGrid.InvalidateVisual();
        }
        catch (Exception)
        {
            // This can be safely ignored during initial setup
        }
    }

    #endregion

    #region Interactive Logo


    /// <summary>
    /// Starts a logo drag from the point in MainGrid coordinates; capture keeps moves coming even
    /// when the cursor leaves the logo.
    /// </summary>
    private void LogoImageBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Setting this flag also stops the poll from switching the window back to click-through
        // mid-drag.
        _isDragging = true;
        _dragStart = e.GetPosition(MainGrid);
        LogoImageBorder!.CaptureMouse();
    }

    /// <summary>
    /// Moves the logo by the change since the previous move, clamped so the whole logo stays inside
    /// the area.
    /// </summary>
    private void LogoImageBorder_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;

        // A move with the button up means the release was missed, for example after capture loss;
        // the drag ends without writing the position to the view model.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _isDragging = false;
            LogoImageBorder!.ReleaseMouseCapture();
            UpdateWindowExStyle();
            EnsureHitTestTimerRunning();
            return;
        }

        Point current = e.GetPosition(MainGrid);
        double dx = current.X - _dragStart.X;
        double dy = current.Y - _dragStart.Y;
        // Resetting the start point makes each move add only its own delta.
        _dragStart = current;

        // The wrapper already has canvas coordinates, because ApplyLogoPosition runs before the
        // logo is shown.
        double newLeft = Canvas.GetLeft(LogoBlurWrapper!) + dx;
        double newTop = Canvas.GetTop(LogoBlurWrapper!) + dy;

        // Layout size is used when known, otherwise the configured base size.
        double logoW = LogoImageBorder!.ActualWidth > 0 ? LogoImageBorder.ActualWidth : _logoBaseSize;
        double logoH = LogoImageBorder.ActualHeight > 0 ? LogoImageBorder.ActualHeight : _logoBaseSize;

        // Example: area 1920, logo 120 and a target left of 1850 give 1800.
        newLeft = Math.Max(0, Math.Min(newLeft, _parentWidth - logoW));
        newTop = Math.Max(0, Math.Min(newTop, _parentHeight - logoH));

        Canvas.SetLeft(LogoBlurWrapper!, newLeft);
        Canvas.SetTop(LogoBlurWrapper!, newTop);
    }

    /// <summary>
    /// Ends the logo drag and stores the final position in the view model as a Custom position.
    /// </summary>
    private void LogoImageBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging)
        {
            _isDragging = false;
            LogoImageBorder!.ReleaseMouseCapture();

            // Without a MainViewModel the logo stays where it was dropped but nothing is stored.
            if (DataContext is MainViewModel vm)
            {
                vm.LogoX = Canvas.GetLeft(LogoBlurWrapper!);
                vm.LogoY = Canvas.GetTop(LogoBlurWrapper!);
                vm.LogoPosition = LogoPosition.Custom;
                // Setting this flag stops the next UpdateLogoUI from reapplying the config
                // position over the dragged one.
                _logoCustomPositionSet = true;
            }
        }
    }
    #endregion

    #region Ticker Resize/Drag

    /// <summary>
    /// Starts a ticker move or resize on press; the bar can be dragged only in Custom position when
    /// a MainViewModel is present, and without one the drag is allowed.
    /// </summary>
    private void TickerBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var vm = DataContext as MainViewModel;
        if (vm != null && vm.TickerPosition != TickerPosition.Custom)
        {
            return;
        }

        // Geometry is captured at press so every move works from these starting values plus the
        // total delta.
        _dragStart = e.GetPosition(MainGrid);
        _tickerStartWidth = TickerBorder!.ActualWidth;
        _tickerStartHeight = TickerBorder.ActualHeight;
        _tickerStartLeft = Canvas.GetLeft(TickerBorder);
        _tickerStartTop = Canvas.GetTop(TickerBorder);

        // The edge mask left by the last hover decides between resizing and moving.
        if (_tickerResizeDir != 0)
            _isResizingTicker = true;
        else
            _isDraggingTicker = true;

        TickerBorder.CaptureMouse();
        // Switches to clickable right away instead of waiting for the next poll.
        UpdateWindowExStyle();
        EnsureHitTestTimerRunning();
    }

    /// <summary>
    /// While hovering in Custom mode this sets the edge mask, border and cursor; during a ticker
    /// drag or resize it moves or resizes the bar.
    /// </summary>
    private void TickerBorder_MouseMove(object sender, MouseEventArgs e)
    {
        // Reads the main window's view model, while the press handler uses this window's
        // DataContext.
        var vm = Application.Current?.MainWindow?.DataContext as MainViewModel;
        if (vm != null && vm.TickerPosition == TickerPosition.Custom && !_isDragging && !_isResizingTicker)
        {
            Point pos = e.GetPosition(TickerBorder!);
            double w = TickerBorder!.ActualWidth;
            double h = TickerBorder.ActualHeight;
            // Edges count within 12 DIPs. Example: on an 800 wide bar, x at most 12 sets left and
            // x at least 788 sets right.
            int threshold = 12;

            // Recomputed on every hover move; the border is also reset from the view model with a
            // half-DIP minimum.
            _tickerResizeDir = 0;
            if (pos.X <= threshold) _tickerResizeDir |= 1;
            if (pos.X >= w - threshold) _tickerResizeDir |= 2;
            if (pos.Y <= threshold) _tickerResizeDir |= 4;
            if (pos.Y >= h - threshold) _tickerResizeDir |= 8;

            double customThickness = vm.TickerBorderThickness;
            if (customThickness < 0.5) customThickness = 0.5;
            TickerBorder.BorderThickness = new Thickness(customThickness);
            try
            {
                TickerBorder.BorderBrush = (Brush)new BrushConverter().ConvertFromString(vm.TickerBorderColor ?? "#FFFFFF")!;
            }
            catch { }

            // Single edges get horizontal or vertical arrows; 5 (left and top) and 10 (right and
            // bottom) get one diagonal, 6 and 9 the other; 0 and any other mix get the move
            // cursor.
            if (_tickerResizeDir == 1 || _tickerResizeDir == 2)
                TickerBorder.Cursor = Cursors.SizeWE;
            else if (_tickerResizeDir == 4 || _tickerResizeDir == 8)
                TickerBorder.Cursor = Cursors.SizeNS;
            else if (_tickerResizeDir == 5 || _tickerResizeDir == 10)
                TickerBorder.Cursor = Cursors.SizeNWSE;
            else if (_tickerResizeDir == 6 || _tickerResizeDir == 9)
                TickerBorder.Cursor = Cursors.SizeNESW;
            else
                TickerBorder.Cursor = Cursors.SizeAll;
        }

        // Only hover handling happens when no drag or resize is active.
        if (!_isDraggingTicker && !_isResizingTicker) return;

        // A move with the button up ends the drag without saving anything.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _isDraggingTicker = false;
            _isResizingTicker = false;
            TickerBorder!.ReleaseMouseCapture();
            UpdateWindowExStyle();
            EnsureHitTestTimerRunning();
            return;
        }

        // Delta is measured from the press point, not from the previous move.
        Point current = e.GetPosition(MainGrid);
        double dx = current.X - _dragStart.X;
        double dy = current.Y - _dragStart.Y;

        if (_isDraggingTicker)
        {
            double newLeft = _tickerStartLeft + dx;
            double newTop = _tickerStartTop + dy;

            // The moved bar is clamped so it stays fully inside the area.
            newLeft = Math.Max(0, Math.Min(newLeft, _parentWidth - TickerBorder!.ActualWidth));
            newTop = Math.Max(0, Math.Min(newTop, _parentHeight - TickerBorder.ActualHeight));

            Canvas.SetLeft(TickerBorder!, newLeft);
            Canvas.SetTop(TickerBorder, newTop);
        }
        else if (_isResizingTicker)
        {
            // Starts from the press geometry; a left or top edge moves that edge and changes the
            // size by the opposite amount, keeping the far edge fixed. Example: left 100, width
            // 600 and a pointer move of -50 give left 50, width 650.
            double newW = _tickerStartWidth;
            double newH = _tickerStartHeight;
            double newLeft = _tickerStartLeft;
            double newTop = _tickerStartTop;

            // If both horizontal bits are set, the left edge wins; top wins over bottom the same
            // way.
            if ((_tickerResizeDir & 1) != 0)
            {
                newW = _tickerStartWidth - (current.X - _dragStart.X);
                newLeft = _tickerStartLeft + (current.X - _dragStart.X);
            }
            else if ((_tickerResizeDir & 2) != 0)
            {
                newW = _tickerStartWidth + (current.X - _dragStart.X);
            }

            if ((_tickerResizeDir & 4) != 0)
            {
                newH = _tickerStartHeight - (current.Y - _dragStart.Y);
                newTop = _tickerStartTop + (current.Y - _dragStart.Y);
            }
            else if ((_tickerResizeDir & 8) != 0)
            {
                newH = _tickerStartHeight + (current.Y - _dragStart.Y);
            }

            // Minimum size of 40×20 DIPs.
            newW = Math.Max(40, newW);
            newH = Math.Max(20, newH);

            // Pulling past the left or top edge pins it at 0 and takes the overshoot off the size.
            // Example: left -30 with width 700 becomes left 0 with width 670.
            if (newLeft < 0.0)
            {
                newW += newLeft;
                newLeft = 0.0;
            }
            if (newTop < 0.0)
            {
                newH += newTop;
                newTop = 0.0;
            }

            // The new size and position are set on the bar directly; the view model is updated
            // only on release.
            TickerBorder!.Width = newW;
            TickerBorder.Height = newH;
            Canvas.SetLeft(TickerBorder, newLeft);
            Canvas.SetTop(TickerBorder, newTop);
        }

        // Marked handled so parent elements do not process the move.
        e.Handled = true;
    }

    /// <summary>
    /// Ends a ticker drag or resize and stores the result in the view model in the proportional
    /// form ApplyTickerPosition reads.
    /// </summary>
    private void TickerBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDraggingTicker || _isResizingTicker)
        {
            _isDraggingTicker = false;
            _isResizingTicker = false;
            TickerBorder!.ReleaseMouseCapture();
            UpdateWindowExStyle();
            EnsureHitTestTimerRunning();

            // Without a MainViewModel the bar keeps its new geometry but nothing is stored.
            if (DataContext is MainViewModel vm)
            {
                double currentWidth = TickerBorder.ActualWidth;
                double currentHeight = TickerBorder.ActualHeight;
                double currentLeft = Canvas.GetLeft(TickerBorder);
                double currentTop = Canvas.GetTop(TickerBorder);

                // Free space on each axis is the range the position is a fraction of.
                double maxLeftRange = _parentWidth - currentWidth;
                double maxTopRange = _parentHeight - currentHeight;

                // Example: area 1920, width 1536 and left 192 give 0.5. With no free space the
                // fractions default to 0.5 across and 0.95 down.
                double xProportion = maxLeftRange > 0 ? currentLeft / maxLeftRange : 0.5;
                double yProportion = maxTopRange > 0 ? currentTop / maxTopRange : 0.95;

                // Size and fractions go to the view model in one call, then a settings save is
                // requested.
                vm.SetTickerCustomLayout(currentWidth, currentHeight, xProportion, yProportion);
                vm.RequestSaveSettings();
            }
        }
        e.Handled = true;
    }
    #endregion

    #region Badge Animation

    /// <summary>
    /// Starts an endless opacity animation on the badge: Pulse goes between 1 and 0.8 each second,
    /// FadeInOut between 0.4 and 1 every two seconds; other values leave it static.
    /// </summary>
    private void ApplyBadgeAnimation(BadgeAnimation animation)
    {
        if (BadgeBorder == null) return;

        // Removes any current opacity animation and render transform first so switching animations
        // starts from a plain badge.
        BadgeBorder.BeginAnimation(UIElement.OpacityProperty, null);
        BadgeBorder.RenderTransform = null;

        switch (animation)
        {
            case BadgeAnimation.Pulse:
                var pulseAnim = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.8,
                    Duration = TimeSpan.FromSeconds(1.0),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                BadgeBorder.BeginAnimation(UIElement.OpacityProperty, pulseAnim);
                break;

            case BadgeAnimation.FadeInOut:
                var fadeAnim = new DoubleAnimation
                {
                    From = 0.4,
                    To = 1.0,
                    Duration = TimeSpan.FromSeconds(2.0),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                BadgeBorder.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                break;
        }
    }

    #endregion

    #region Template Drag & Resize Handling

    /// <summary>
    /// Retrieves the currently active template visual container element (if any).
    /// </summary>
    private FrameworkElement? GetActiveTemplate()
    {
        // Checks the templates in a fixed order; UpdateTemplatesUI leaves at most one visible, so
        // the order only matters if another path makes several visible.
        if (FootballTemplate?.Visibility == Visibility.Visible) return FootballTemplate;
        if (CricketTemplate?.Visibility == Visibility.Visible) return CricketTemplate;
        if (NewsTemplate?.Visibility == Visibility.Visible) return NewsTemplate;
        if (GamingTemplate?.Visibility == Visibility.Visible) return GamingTemplate;
        if (TalkShowTemplate?.Visibility == Visibility.Visible) return TalkShowTemplate;
        if (MarketTemplate?.Visibility == Visibility.Visible) return MarketTemplate;
        return null;
    }

    /// <summary>
    /// Locates the root template element matching the event sender or any of its visual parents.
    /// </summary>
    private FrameworkElement? GetTemplateRoot(object source)
    {
        // Walks up from the event source, using the visual tree for visuals and the logical tree
        // for content elements such as text runs, until it reaches one of the six template roots.
        DependencyObject? d = source as DependencyObject;
        while (d != null)
        {
            if (d is FrameworkElement fe)
            {
                if (fe == FootballTemplate || fe == CricketTemplate || fe == NewsTemplate ||
                    fe == GamingTemplate || fe == TalkShowTemplate || fe == MarketTemplate)
                {
                    return fe;
                }
            }
            // Visual parents are used where they exist because the routed source is usually a
            // visual inside the template.
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            {
                d = VisualTreeHelper.GetParent(d);
            }
            else if (d is FrameworkContentElement fce)
            {
                d = fce.Parent ?? LogicalTreeHelper.GetParent(d);
            }
            else
            {
                d = LogicalTreeHelper.GetParent(d);
            }
        }
        // If the walk never reaches a template root, the visible template is returned instead, so
        // events from elsewhere still map to it.
        return GetActiveTemplate();
    }

    /// <summary>
    /// Clamps value into [min, max]; NaN or infinite values and an inverted range all give min.
    /// Example: Clamp(500, 0, 300) gives 300.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        // NaN would otherwise pass through Math.Min and Math.Max unchanged.
        if (double.IsNaN(value) || double.IsInfinity(value)) return min;
        if (max < min) return min;
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Close template handler utilizing PreviewMouseLeftButtonDown to override parent border MouseDown handling.
    /// </summary>
    private void CloseTemplate_PreviewClick(object sender, MouseButtonEventArgs e)
    {
        // Marking the tunnelling event handled stops the template's own MouseLeftButtonDown from
        // starting a drag on the close button.
        DoCloseTemplate();
        e.Handled = true;
    }

    /// <summary>
    /// Secondary close click handler for fallback mouse events (e.g. keyboard interaction).
    /// </summary>
    private void CloseTemplate_Click(object? sender, RoutedEventArgs? e)
    {
        // Null-tolerant, so it can also be called directly with no event.
        DoCloseTemplate();
        if (e != null && e.RoutedEvent != null)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Core implementation of disabling overlays and falling back to toolbar mode.
    /// </summary>
    private void DoCloseTemplate()
    {
        // Turns off the ticker and template studio in the view model, hides the ticker and three
        // templates at once, stops the scroll, then asks the view model to update the overlay and
        // save.
        if (DataContext is MainViewModel vm)
        {
            vm.IsTickerEnabled = false;
            vm.IsTemplateStudioEnabled = false;

            // Hidden directly so the overlay clears at once instead of waiting for the next
            // configuration update.
            if (TickerBorder != null) TickerBorder.Visibility = Visibility.Collapsed;
            StopTickerAnimations();

            if (FootballTemplate != null) FootballTemplate.Visibility = Visibility.Collapsed;
            if (CricketTemplate != null) CricketTemplate.Visibility = Visibility.Collapsed;
            if (NewsTemplate != null) NewsTemplate.Visibility = Visibility.Collapsed;

            // The view model refresh is requested after the view model flags are changed.
            vm.UpdateWatermarkOverlay();
            vm.RequestSaveSettings();
        }
    }

    /// <summary>
    /// Handles mouse scrolling events over templates to scale them in 5% steps, down to a minimum of 10%.
    /// </summary>
    private void Template_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel up enlarges the template scale in 0.05 steps while it stays within 1.5 times the
        // area width; wheel down shrinks it to no less than 0.1.
        if (DataContext is MainViewModel vm)
        {
            // Steps are rounded to two decimals when stored, so repeated steps do not collect
            // floating point drift.
            double scaleStep = 0.05;
            double newScale = vm.TemplateScale;

            if (e.Delta > 0)
            {
                newScale += scaleStep;
            }
            else
            {
                newScale = Math.Max(0.1, newScale - scaleStep);
            }

            // Growth is limited using the explicit template width, or 800 when none is set.
            // Example: a 1920 area allows 800 × scale up to 2880, so a step to 3.65 (2920) is
            // refused.
            if (e.Delta > 0)
            {
                double availableW = vm.RecordingAreaWidth > 0 ? vm.RecordingAreaWidth : SystemParameters.PrimaryScreenWidth;

                double baseWidth = 800.0;
                if (vm.TemplateWidth > 0) baseWidth = vm.TemplateWidth;

                if (baseWidth * newScale <= availableW * 1.5)
                {
                    // A refused step leaves the scale unchanged.
                    vm.TemplateScale = Math.Round(newScale, 2);
                }
            }
            else
            {
                vm.TemplateScale = Math.Round(newScale, 2);
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// Handles click on a template void: double click toggles width mode, otherwise enables drag handling.
    /// </summary>
    private void Template_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on the template body start a drag; a double press cycles the width mode instead.
        var root = GetTemplateRoot(sender);
        if (root == null) return;

        // Presses that land inside a Button or Thumb of the template are left to those controls so
        // close and resize work.
        var original = e.OriginalSource as DependencyObject;
        if (original != null)
        {
            DependencyObject? check = original;
            while (check != null && check != root)
            {
                if (check is Button || check is Thumb)
                    return;
                if (check is Visual || check is System.Windows.Media.Media3D.Visual3D)
                    check = VisualTreeHelper.GetParent(check);
                else
                    check = LogicalTreeHelper.GetParent(check);
            }
        }

        // Double press cycles Full to Half to Auto to Full; Full and Half also move the template
        // to the top-left, and Auto clears the percentage and sets TemplateWidth to -1, which
        // UpdateTemplatesUI treats as no explicit width.
        if (e.ClickCount == 2)
        {
            if (DataContext is MainViewModel vm)
            {
                if (vm.TemplateWidthMode == "Full")
                {
                    vm.TemplateWidthMode = "Half";
                    vm.TemplateWidthPercent = 50.0;
                    vm.TemplateX = 0;
                    vm.TemplateY = 0;
                }
                else if (vm.TemplateWidthMode == "Half")
                {
                    vm.TemplateWidthMode = "Auto";
                    vm.TemplateWidthPercent = 0;
                    vm.TemplateWidth = -1;
                }
                else
                {
                    vm.TemplateWidthMode = "Full";
                    vm.TemplateWidthPercent = 100;
                    vm.TemplateX = 0;
                    vm.TemplateY = 0;
                }
            }
            e.Handled = true;
            return;
        }

        // The first press of a double press also reaches this point, so it starts a drag that its
        // release ends.
        _isDraggingTemplateSmooth = true;
        UpdateWindowExStyle();
        EnsureHitTestTimerRunning();
        _dragStartTemplate = e.GetPosition(MainGrid);
        // A template never placed on the canvas has NaN coordinates, treated as 0.
        double curLeft = Canvas.GetLeft(root);
        double curTop = Canvas.GetTop(root);
        _templateStartLeft = double.IsNaN(curLeft) ? 0.0 : curLeft;
        _templateStartTop = double.IsNaN(curTop) ? 0.0 : curTop;
        // Capture on the root keeps moves arriving while the pointer runs ahead of the template.
        root.CaptureMouse();
        e.Handled = true;
    }



    /// <summary>
    /// Drags the template over the main grid background directly chasing the mouse.
    /// </summary>
    private void Template_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves the template by the total delta since the press, clamped to the area, by writing
        // TemplateX and TemplateY to the view model; this method does not set the canvas position
        // itself.
        if (!_isDraggingTemplateSmooth) return;

        // A move with the button up ends the drag without a save.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _isDraggingTemplateSmooth = false;
            if (sender is UIElement uIElement) uIElement.ReleaseMouseCapture();
            UpdateWindowExStyle();
            EnsureHitTestTimerRunning();
            return;
        }

        var root = GetTemplateRoot(sender);
        if (root == null) return;

        // Delta is measured from the press point in MainGrid coordinates.
        Point cur = e.GetPosition(MainGrid);
        double dx = cur.X - _dragStartTemplate.X;
        double dy = cur.Y - _dragStartTemplate.Y;

        // Treating the size as at least 1 keeps the range sensible before layout. Example: area
        // 1920 and template 600 allow left from 0 to 1320.
        double maxLeft = Math.Max(0, _parentWidth - Math.Max(1.0, root.ActualWidth));
        double maxTop = Math.Max(0, _parentHeight - Math.Max(1.0, root.ActualHeight));

        double targetLeft = _templateStartLeft + dx;
        double targetTop = _templateStartTop + dy;

        double clampedLeft = Clamp(targetLeft, 0.0, maxLeft);
        double clampedTop = Clamp(targetTop, 0.0, maxTop);

        // Without a MainViewModel nothing moves.
        if (DataContext is MainViewModel vm)
        {
            vm.TemplateX = clampedLeft;
            vm.TemplateY = clampedTop;
        }



        // The move cursor is shown during the drag and set back to a hand on release.
        root.Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    /// <summary>
    /// Adjusts width and height of the template upon corner thumb drag deltas.
    /// </summary>
    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Resizes the template from a corner thumb by changing the view model's explicit width,
        // height and position, then sets the root size and requests a save.
        var thumb = sender as Thumb;
        var root = GetTemplateRoot(sender);
        if (root == null || thumb == null) return;

        // Any resize switches to Auto with no percentages, so the explicit pixel size governs.
        if (DataContext is MainViewModel vm)
        {
            vm.TemplateWidthMode = "Auto";
            vm.TemplateWidthPercent = 0;
            vm.TemplateHeightPercent = 0;

            // An unset size is seeded from the laid-out size so the first delta is applied to what
            // is on screen.
            if (vm.TemplateWidth <= 0) vm.TemplateWidth = root.ActualWidth;
            if (vm.TemplateHeight <= 0) vm.TemplateHeight = root.ActualHeight;

            // Dynamically adjust width and height based on handle alignment
            if (thumb.HorizontalAlignment == HorizontalAlignment.Right)
            {
                // Right and bottom handles grow with the drag; left and top handles grow against
                // it and move the template by the size change so the opposite edge stays fixed.
                vm.TemplateWidth = Math.Max(150, vm.TemplateWidth + e.HorizontalChange);
            }
            else if (thumb.HorizontalAlignment == HorizontalAlignment.Left)
            {
                // Example: width 400 and a left drag of -30 give width 430 and move TemplateX 30
                // to the left.
                double oldW = vm.TemplateWidth;
                vm.TemplateWidth = Math.Max(150, vm.TemplateWidth - e.HorizontalChange);
                vm.TemplateX += (oldW - vm.TemplateWidth);
            }

            // Both minimums, 150 wide and 40 tall, match the floors in UpdateTemplatesUI.
            if (thumb.VerticalAlignment == VerticalAlignment.Bottom)
            {
                vm.TemplateHeight = Math.Max(40, vm.TemplateHeight + e.VerticalChange);
            }
            else if (thumb.VerticalAlignment == VerticalAlignment.Top)
            {
                double oldH = vm.TemplateHeight;
                vm.TemplateHeight = Math.Max(40, vm.TemplateHeight - e.VerticalChange);
                vm.TemplateY += (oldH - vm.TemplateHeight);
            }

            // Clamp dimensions to parent canvas boundaries
            vm.TemplateWidth = Math.Min(vm.TemplateWidth, Math.Max(150, _parentWidth));
            // Size is capped to the area (never below the minimums), then the position is clamped
            // so the template fits.
            vm.TemplateHeight = Math.Min(vm.TemplateHeight, Math.Max(40, _parentHeight));

            // Validate position is still within canvas
            double maxX = Math.Max(0, _parentWidth - vm.TemplateWidth);
            // Free space left for the position after the new size; the clamps below keep the
            // template inside it.
            double maxY = Math.Max(0, _parentHeight - vm.TemplateHeight);
            vm.TemplateX = Clamp(vm.TemplateX, 0, maxX);
            vm.TemplateY = Clamp(vm.TemplateY, 0, maxY);



            // The root is sized directly so the change shows before the next configuration update.
            root.Width = vm.TemplateWidth;
            root.Height = vm.TemplateHeight;

            // A save is requested on every drag delta.
            vm.RequestSaveSettings();
        }
    }
    #endregion

    /// <summary>
    /// Ends a template drag, releases capture, restores the hand cursor and requests one save for
    /// the whole drag.
    /// </summary>
    private void Template_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Releases that do not end a template drag are left unhandled.
        if (_isDraggingTemplateSmooth)
        {
            var root = GetTemplateRoot(sender);
            _isDraggingTemplateSmooth = false;

            if (root != null)
            {
                root.ReleaseMouseCapture();
                // Sets back the cursor used during the drag.
                root.Cursor = Cursors.Hand;

                if (DataContext is MainViewModel vm)
                {
                    // Saving only at release keeps the drag from requesting a save on every move.
                    vm.RequestSaveSettings();
                }
            }

            e.Handled = true;
        }
    }

    #region Live Accelerated Animation Helpers

    /// <summary>
    /// Creates and applies an isolated, endlessly repeating DoubleAnimation directly
    /// to a DependencyProperty without rebuilding entire animation chains.
    /// </summary>
    internal static void AnimateTo(DependencyObject target, DependencyProperty prop, double? from, double to, double sec,
        bool autoRev = true, IEasingFunction? ease = null)
    {
        // Builds an endless DoubleAnimation; with AutoReverse on (the default) one full
        // back-and-forth takes twice sec. Starting a new animation on the property replaces the
        // one running there, and targets that are not IAnimatable are ignored.
        var anim = new DoubleAnimation
        {
            To = to,
            Duration = TimeSpan.FromSeconds(sec),
            AutoReverse = autoRev,
            RepeatBehavior = RepeatBehavior.Forever
        };
        // A null from starts the animation at the property's current value.
        if (from.HasValue) anim.From = from.Value;
        // No easing means linear movement.
        if (ease != null) anim.EasingFunction = ease;
        (target as IAnimatable)?.BeginAnimation(prop, anim);
    }

    /// <summary>
    /// Applies an endlessly repeating linear keyframe animation to the target property.
    /// </summary>
    internal static void AnimateFrames(DependencyObject target, DependencyProperty prop, double sec,
        params (double t, double v)[] frames)
    {
        // Builds an endless linear keyframe animation; each t is a fraction of the duration.
        // Example: sec 2 with frame (0.30, 5) reaches 5 at 0.6 s. With no AutoReverse the loop
        // restarts at the first frame.
        var kf = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(sec),
            RepeatBehavior = RepeatBehavior.Forever
        };
        // Frames are added in the given order, so callers list them by time.
        foreach (var (t, v) in frames)
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(v, KeyTime.FromPercent(t)));
        (target as IAnimatable)?.BeginAnimation(prop, kf);
    }

    #endregion
}
