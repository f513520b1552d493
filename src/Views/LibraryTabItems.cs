using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace PeltaTix.Views
{
    /// <summary>Represents a single color + film-look preset.</summary>
    public class ColorPreset
    {
        public string Name { get; set; } = "";
        public double Temp { get; set; }
        public double Tint { get; set; }
        public double Saturation { get; set; }
        public double Exposure { get; set; }
        public double Contrast { get; set; }
        public double Highlights { get; set; }
        public double Shadows { get; set; }
        public double Whites { get; set; }
        public double Blacks { get; set; }
        public double Brilliance { get; set; }
        public double Sharpen { get; set; }
        public double Clarity { get; set; }
        public double Particles { get; set; }
        public double Fade { get; set; }
        public double Vignette { get; set; }

        // HSL
        public bool HslEnabled { get; set; }
        public int HslSelectedIndex { get; set; }
        /// <summary>
        /// The three HSL arrays start with eight zeroed entries each. HslSelectedIndex is only a
        /// usable index while it stays within 0 to 7 and the arrays keep that length.
        /// </summary>
        public double[] HslHue { get; set; } = new double[8];
        public double[] HslSat { get; set; } = new double[8];
        public double[] HslBright { get; set; } = new double[8];

        // Curves
        public bool CurvesAllEnabled { get; set; }
        public bool CurvesLumaEnabled { get; set; }
        public bool CurvesRedEnabled { get; set; }
        public double CurveLumaStart { get; set; }
        public double CurveLumaEnd { get; set; }
        public double CurveRedStart { get; set; }
        public double CurveRedEnd { get; set; }

        // Color Wheels
        public string WheelMode { get; set; } = "Primary";
        public double WheelIntensity { get; set; }
        public double WheelShadowsR { get; set; }
        public double WheelShadowsG { get; set; }
        public double WheelShadowsB { get; set; }
        public double WheelShadowsLuma { get; set; }
        public double WheelMidR { get; set; }
        public double WheelMidG { get; set; }
        public double WheelMidB { get; set; }
        public double WheelMidLuma { get; set; }
        public double WheelTintR { get; set; }
        public double WheelTintG { get; set; }
        public double WheelTintB { get; set; }
        public double WheelTintLuma { get; set; }
        public double WheelOffsetR { get; set; }
        public double WheelOffsetG { get; set; }
        public double WheelOffsetB { get; set; }
        public double WheelOffsetLuma { get; set; }
    }

    public class MotionGraphicsTemplate
    {
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Duration { get; set; } = "";
    }

    public class CaptionItem
    {
        public string Timecode { get; set; } = "";
        public string Text { get; set; } = "";
        /// <summary>
        /// Null means the caption is not attached to any timeline clip.
        /// </summary>
        public TimelineClip? LinkedClip { get; set; }
    }

    /// <summary>
    /// Effects tab card item — dedicated model with INotifyPropertyChanged so
    /// card colours refresh live when the user switches between dark / light
    /// themes. Uses AppBackgroundColor luminance to detect Light Mode.
    ///
    /// CONSTRUCTION CONTRACT: use object initializers with NO constructor
    /// arguments, e.g. `new EffectCardItem { Name = "...", GradA = "#1E293B" }`
    /// — never `new EffectCardItem("...")`. Same rule as FilterPresetItem.
    /// </summary>
    public class EffectCardItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Light mode is detected only when AppBackgroundColor is stored as a Color and every
        /// channel exceeds 200. For example, #F8FAFC (248, 250, 252) counts as light, but (255,
        /// 255, 180) does not. A missing Application, a missing key, or a brush stored under that
        /// key all fall back to dark mode.
        /// </summary>
        private static bool IsLightMode()
        {
            var bg = Application.Current?.Resources["AppBackgroundColor"];
            if (bg is System.Windows.Media.Color c)
                return c.R > 200 && c.G > 200 && c.B > 200;
            return false;
        }

        public string Name { get; set; } = "";
        public string Category { get; set; } = "";

        /// <summary>
        /// Segoe MDL2 / Fluent icon glyph code.
        /// </summary>
        public string IconGlyph { get; set; } = "\uE790";

        /// <summary>
        /// Short category abbreviation rendered on the colored badge.
        /// </summary>
        public string BadgeText { get; set; } = "FX";

        public string GradA { get; set; } = "#1E293B";
        public string GradB { get; set; } = "#0F172A";
        public string Accent { get; set; } = "#6366F1";
        public string Tooltip { get; set; } = "";

        /// <summary>
        /// In light mode GradA is never parsed. In dark mode it must be a string ColorConverter
        /// accepts, otherwise this getter throws when the binding reads it.
        /// </summary>
        public Color GradColorA => IsLightMode()
            ? Color.FromRgb(248, 250, 252)
            : (Color)ColorConverter.ConvertFromString(GradA);
        public Color GradColorB => IsLightMode()
            ? Color.FromRgb(237, 242, 247)
            : (Color)ColorConverter.ConvertFromString(GradB);
        public Color AccentColor => (Color)ColorConverter.ConvertFromString(Accent);
        /// <summary>
        /// Each read builds a new brush from the current Accent string, so a bad Accent throws here
        /// as well as in AccentColor.
        /// </summary>
        public SolidColorBrush AccentBrush => new SolidColorBrush(AccentColor);

        /// <summary>
        /// On the near-white light gradient a white glyph would barely show, so light mode uses the
        /// item's accent. Dark mode keeps white.
        /// </summary>
        public Brush IconBrush => IsLightMode() ? AccentBrush : Brushes.White;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Only the theme-derived properties are raised here. Name, GradA, Accent and the other
        /// plain setters raise nothing, so changing them after the card is bound does not reach the
        /// UI.
        /// </summary>
        public void NotifyThemeChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GradColorA)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GradColorB)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconBrush)));
        }
    }

    /// <summary>
    /// THEME-AWARE FilterPreset card data model.
    ///
    /// This model uses INotifyPropertyChanged so the card visuals (icon
    /// container, border) can refresh when the user toggles between
    /// Dark / Light mode.
    ///
    /// All visual-mode-specific properties (GradColorA, GradColorB, IconBrush)
    /// read the AppBackgroundColor resource at access time and adapt
    /// automatically. Call NotifyThemeChanged() after every theme switch to
    /// fire PropertyChanged for the derived properties without re-creating the
    /// underlying data model.
    ///
    /// CONSTRUCTION CONTRACT: Always use object initializers with NO constructor
    /// arguments, e.g. `new FilterPresetItem { Name = "...", GradA = "#..." }`.
    /// Never call a custom constructor like `new FilterPresetItem("...")` —
    /// that would fail to compile because no such constructor exists.
    /// </summary>
    public class FilterPresetItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName only fills in the name when this is called from inside a property. All
        /// calls in this class pass nameof explicitly, which also works from NotifyThemeChanged.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public string Name { get; set; } = "";
        /// <summary>
        /// The default category here is "Cinematic", while the other card types default to an empty
        /// string or "In".
        /// </summary>
        public string Category { get; set; } = "Cinematic";
        /// <summary>
        /// Segoe MDL2 / Fluent icon glyph code.
        /// </summary>
        public string IconGlyph { get; set; } = "\uE790";
        /// <summary>
        /// Short category abbreviation rendered on the colored badge.
        /// </summary>
        public string BadgeText { get; set; } = "LUT";
        public string GradA { get; set; } = "#0B253A"; // Cyber Noir: Dark Blue
        public string GradB { get; set; } = "#2C1B10"; // Cyber Noir: Orange Amber
        public string Accent { get; set; } = "#F59E0B";
        public string Description { get; set; } = "";
        public double Saturation { get; set; } = 100;

        // Slider values grouped under Temp/Tint card
        public double Temp { get; set; }
        public double Tint { get; set; }

        // Slider values grouped under Tone card
        public double Exposure { get; set; }
        public double Contrast { get; set; }
        public double Highlights { get; set; }
        public double Shadows { get; set; }
        public double Whites { get; set; }
        public double Blacks { get; set; }
        public double Brilliance { get; set; }

        // Slider values grouped under Presence card
        public double Clarity { get; set; }
        public double Sharpen { get; set; }

        // Slider values grouped under Overlay/Effects card
        public double Fade { get; set; }
        public double Vignette { get; set; }

        /// <summary>
        /// BorderThicknessValue and SelectionBorderBrush are computed from _isSelected and have no
        /// setters. This setter is the only place that tells bindings they changed.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                    OnPropertyChanged(nameof(BorderThicknessValue));
                    OnPropertyChanged(nameof(SelectionBorderBrush));
                }
            }
        }

        /// <summary>
        /// The border grows from 1 to 2.5 on selection, so the card's inner space shrinks by 1.5 on
        /// each side while it is selected.
        /// </summary>
        public Thickness BorderThicknessValue =>
            _isSelected ? new Thickness(2.5) : new Thickness(1);

        /// <summary>
        /// A selected card uses fixed cyan (0, 220, 255) instead of Accent. An unselected card
        /// falls back to its own accent at full opacity.
        /// </summary>
        public Brush SelectionBorderBrush =>
            _isSelected ? new SolidColorBrush(Color.FromRgb(0x00, 0xDC, 0xFF)) : AccentBrush;

        /// <summary>True when the UI is in Light Mode. Computed from the luminance
        /// of the AppBackgroundColor resource.</summary>
        private static bool IsLightMode()
        {
            var bg = System.Windows.Application.Current?.Resources["AppBackgroundColor"];
            if (bg is System.Windows.Media.Color c)
                return c.R > 200 && c.G > 200 && c.B > 200;
            return false;
        }

        /// <summary>GradA starting color — switches between the Dark Mode hex and a
        /// near-white Light Mode value.</summary>
        public System.Windows.Media.Color GradColorA
        {
            get
            {
                if (IsLightMode())
                    return System.Windows.Media.Color.FromRgb(248, 250, 252); // Slate-50
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(GradA);
            }
        }

        /// <summary>GradB ending color — a Light-Mode tint, falling back to the
        /// per-item GradB in Dark Mode.</summary>
        public System.Windows.Media.Color GradColorB
        {
            get
            {
                if (IsLightMode())
                    return System.Windows.Media.Color.FromRgb(237, 242, 247); // Slate-100
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(GradB);
            }
        }

        public System.Windows.Media.Color AccentColor =>
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Accent);
        /// <summary>
        /// Each read builds a new brush, so SelectionBorderBrush for an unselected card is always a
        /// fresh instance parsed from Accent.
        /// </summary>
        public SolidColorBrush AccentBrush => new SolidColorBrush(AccentColor);

        /// <summary>Glyph color — in Light Mode the per-item Accent, in Dark Mode
        /// white.</summary>
        public Brush IconBrush => IsLightMode() ? AccentBrush : System.Windows.Media.Brushes.White;

        /// <summary>Call after every theme switch. Fires PropertyChanged on every
        /// theme-derived property so bindings re-evaluate without re-creating the
        /// underlying data model.</summary>
        public void NotifyThemeChanged()
        {
            // Each call raises one name, so a binding re-reads each derived colour separately.
            OnPropertyChanged(nameof(GradColorA));
            OnPropertyChanged(nameof(GradColorB));
            OnPropertyChanged(nameof(IconBrush));
            OnPropertyChanged(nameof(SelectionBorderBrush));
        }
    }

    /// <summary>Transition/Effect Card data item for the Effects panel.
    ///
    /// THEME-AWARE: implements INotifyPropertyChanged so card colours update
    /// when the user switches between Dark / Light themes. Call
    /// NotifyThemeChanged() after every theme switch so the gradient and
    /// border brushes re-evaluate without rebuilding the item list.
    ///
    /// CONSTRUCTION CONTRACT: use object initializers with NO constructor
    /// arguments, e.g. `new TransitionCardItem { Name = "...", GradA = "#..." }`
    /// — never `new TransitionCardItem("...")`. Same construction rule as
    /// FilterPresetItem and EffectCardItem.</summary>
    public class TransitionCardItem : INotifyPropertyChanged
    {
        private bool _isActive;

        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        /// <summary>
        /// Segoe MDL2 / Fluent icon glyph code.
        /// </summary>
        public string IconGlyph { get; set; } = "\uE895";
        /// <summary>
        /// Short category abbreviation rendered on the colored badge.
        /// </summary>
        public string BadgeText { get; set; } = "DISSOLVE";
        public string GradA { get; set; } = "#102436";
        public string GradB { get; set; } = "#0A0E14";
        public string Accent { get; set; } = "#00D4FF";
        public string Tooltip { get; set; } = "";

        /// <summary>
        /// Border, thickness and badge all read _isActive, so each one is raised here. Any new
        /// property that depends on _isActive needs its own notification inside this block, or the
        /// card keeps its old look.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                    OnPropertyChanged(nameof(BorderBrush));
                    OnPropertyChanged(nameof(BorderThicknessValue));
                    OnPropertyChanged(nameof(ActiveBadgeVisibility));
                }
            }
        }

        private static bool IsLightMode()
        {
            // Same test as the other card types: all three channels must exceed 200, and anything
            // else, including a missing resource, means dark.
            var bg = Application.Current?.Resources["AppBackgroundColor"];
            if (bg is Color c)
                return c.R > 200 && c.G > 200 && c.B > 200;
            return false;
        }

        /// <summary>
        /// In light mode GradA is never parsed. In dark mode it must be a colour string
        /// ColorConverter accepts.
        /// </summary>
        public Color GradColorA => IsLightMode()
            ? Color.FromRgb(248, 250, 252) // Slate-50
            : (Color)ColorConverter.ConvertFromString(GradA);

        public Color GradColorB => IsLightMode()
            ? Color.FromRgb(237, 242, 247) // Slate-100
            : (Color)ColorConverter.ConvertFromString(GradB);

        public Color AccentColor =>
            (Color)ColorConverter.ConvertFromString(Accent);

        public SolidColorBrush AccentBrush => new SolidColorBrush(AccentColor);

        /// <summary>
        /// Alpha 34 of 255 gives roughly 13% opacity over the accent hue, so the default #00D4FF
        /// becomes #2200D4FF.
        /// </summary>
        public SolidColorBrush SubtleAccentBrush =>
            new SolidColorBrush(Color.FromArgb(34, AccentColor.R, AccentColor.G, AccentColor.B));

        /// <summary>
        /// An active card always gets the fixed cyan border, whatever Accent is. An inactive card
        /// keeps its own accent at alpha 56 (about 22%), so the default accent gives #3800D4FF.
        /// </summary>
        public SolidColorBrush BorderBrush => _isActive
            ? new SolidColorBrush(Color.FromRgb(0x00, 0xD4, 0xFF))
            : new SolidColorBrush(Color.FromArgb(56, AccentColor.R, AccentColor.G, AccentColor.B));

        /// <summary>
        /// The thickness is a plain double rather than a Thickness, so it applies to all four sides
        /// once the binding converts it.
        /// </summary>
        public double BorderThicknessValue => _isActive ? 2.0 : 1.0;

        public Visibility ActiveBadgeVisibility =>
            _isActive ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// There is no CallerMemberName here, so every caller must pass the property name, normally
        /// with nameof.
        /// </summary>
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Call after every theme switch — refreshes the bound gradient
        /// and border brushes for this transition card without rebuilding the
        /// item list.</summary>
        public void NotifyThemeChanged()
        {
            OnPropertyChanged(nameof(GradColorA));
            OnPropertyChanged(nameof(GradColorB));
            OnPropertyChanged(nameof(BorderBrush));
        }
    }

    /// <summary>Text Animation Card item.
    /// THEME-AWARE: implements INotifyPropertyChanged so card colours switch
    /// between Dark / Light themes — matches the FilterPresetItem /
    /// TransitionCardItem pattern.</summary>
    public class TextAnimationCardItem : INotifyPropertyChanged
    {
        private bool _isActive;

        public string Name { get; set; } = "";
        /// <summary>
        /// Only In, Out and Loop are listed as categories, but nothing here enforces that.
        /// </summary>
        public string Category { get; set; } = "In"; // In, Out, Loop
        /// <summary>
        /// Segoe MDL2 / Fluent icon glyph code.
        /// </summary>
        public string IconGlyph { get; set; } = "\uE895";
        /// <summary>
        /// Short category abbreviation rendered on the colored badge.
        /// </summary>
        public string BadgeText { get; set; } = "IN";
        public string GradA { get; set; } = "#102436";
        public string GradB { get; set; } = "#0A0E14";
        public string Accent { get; set; } = "#00D4FF";
        public string Tooltip { get; set; } = "";

        /// <summary>
        /// All three derived visuals depend on _isActive and are raised only from this setter.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                    OnPropertyChanged(nameof(BorderBrush));
                    OnPropertyChanged(nameof(BorderThicknessValue));
                    OnPropertyChanged(nameof(ActiveBadgeVisibility));
                }
            }
        }

        private static bool IsLightMode()
        {
            var bg = Application.Current?.Resources["AppBackgroundColor"];
            if (bg is Color c)
                return c.R > 200 && c.G > 200 && c.B > 200;
            return false;
        }

        /// <summary>
        /// In light mode GradA is never parsed. In dark mode it must be a colour string
        /// ColorConverter accepts.
        /// </summary>
        public Color GradColorA => IsLightMode()
            ? Color.FromRgb(248, 250, 252) // Slate-50
            : (Color)ColorConverter.ConvertFromString(GradA);

        public Color GradColorB => IsLightMode()
            ? Color.FromRgb(237, 242, 247) // Slate-100
            : (Color)ColorConverter.ConvertFromString(GradB);

        public Color AccentColor =>
            (Color)ColorConverter.ConvertFromString(Accent);

        public SolidColorBrush AccentBrush => new SolidColorBrush(AccentColor);

        public SolidColorBrush SubtleAccentBrush =>
            new SolidColorBrush(Color.FromArgb(34, AccentColor.R, AccentColor.G, AccentColor.B));

        public SolidColorBrush BorderBrush => _isActive
            ? new SolidColorBrush(Color.FromRgb(0x00, 0xD4, 0xFF))
            : new SolidColorBrush(Color.FromArgb(56, AccentColor.R, AccentColor.G, AccentColor.B));

        /// <summary>
        /// The thickness is a plain double rather than a Thickness, so it applies to all four sides
        /// once the binding converts it.
        /// </summary>
        public double BorderThicknessValue => _isActive ? 2.0 : 1.0;

        public Visibility ActiveBadgeVisibility =>
            _isActive ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Call after every theme switch — refreshes bound gradient
        /// and border brushes without rebuilding the item list.</summary>
        public void NotifyThemeChanged()
        {
            OnPropertyChanged(nameof(GradColorA));
            OnPropertyChanged(nameof(GradColorB));
            OnPropertyChanged(nameof(BorderBrush));
        }
    }

    /// <summary>Animated Text Template item. Card colours and the preview
    /// text colour are read from the current theme at access time.</summary>
    public class AnimatedTextTemplate
    {
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Duration { get; set; } = "4.0s";
        public string TransitionIn { get; set; } = "Fade";
        public string FontWeight { get; set; } = "Bold";
        public string FontStyle { get; set; } = "Normal";
        public string PreviewText { get; set; } = "Sample";
        public string AnimIcon { get; set; } = "🎬 Anim";
        public string GradA { get; set; } = "#1A1A2E";   // dark navy
        public string GradB { get; set; } = "#16213E";
        public string Accent { get; set; } = "#4F9CF9";

        /// <summary>
        /// This type raises no PropertyChanged. After a theme switch, its gradient colours and
        /// PreviewForeground only change when a binding reads them again, for example when the
        /// items are rebuilt.
        /// </summary>
        private static bool IsLightMode()
        {
            var bg = Application.Current?.Resources["AppBackgroundColor"];
            if (bg is Color c)
                return c.R > 200 && c.G > 200 && c.B > 200;
            return false;
        }

        /// <summary>
        /// The light pair here, white to (241, 245, 249), differs from the (248, 250, 252) to (237,
        /// 242, 247) pair the other card types use.
        /// </summary>
        public Color GradColorA => IsLightMode()
            ? Color.FromRgb(255, 255, 255)         // pure white card bg
            : (Color)ColorConverter.ConvertFromString(GradA);

        public Color GradColorB => IsLightMode()
            ? Color.FromRgb(241, 245, 249)         // Slate-100 gradient end
            : (Color)ColorConverter.ConvertFromString(GradB);

        public Color AccentColor =>
            (Color)ColorConverter.ConvertFromString(Accent);

        public SolidColorBrush AccentBrush => new SolidColorBrush(AccentColor);

        /// <summary>Preview text foreground — white in Dark mode, dark slate
        /// in Light mode so the demo text is legible on the pale card
        /// background.</summary>
        public string PreviewForeground => IsLightMode() ? "#0F172A" : "White";

        /// <summary>Preview text font size. Fixed at 13.</summary>
        public int PreviewFontSize => 13;

        /// <summary>Preview text font weight — drives the on-card demo
        /// sample. ExtraBold/Black map to Bold; Thin/Light fall back to
        /// Normal.</summary>
        public string PreviewFontWeight
        {
            // Matching is case-sensitive. Any other value, such as "SemiBold" or "black", passes
            // through unchanged.
            get => FontWeight == "Black" || FontWeight == "ExtraBold" ? "Bold"
                 : FontWeight == "Thin" || FontWeight == "Light" ? "Normal"
                 : FontWeight;
        }

        /// <summary>Preview text font style — passthrough of FontStyle.</summary>
        public string PreviewFontStyle => FontStyle;

        /// <summary>
        /// With the defaults and an empty Name this gives "  ·  Fade  ·  4.0s". Each separator is a
        /// middle dot with two spaces on each side.
        /// </summary>
        public string Tooltip => $"{Name}  ·  {TransitionIn}  ·  {Duration}";
    }
}
