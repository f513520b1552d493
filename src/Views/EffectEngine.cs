/*
 * Turns a free-text effect preset name into an EffectSpec made of a kind, an intensity multiplier
 * and an optional RGB tint offset. Resolve lowercases the name and makes three independent passes
 * over it. ResolveIntensity finds the multiplier from descriptive words, a color keyword chain
 * picks the tint, and an ordered keyword chain picks the kind. Some kinds add their own tint, but
 * only when no color word matched. Scale and Num help turn a spec into clamped numeric parameters
 * and culture-independent text.
 */
using System;
using System.Globalization;

namespace PeltaTix.Views
{
    /// <summary>
    /// Resolve yields None only for inactive names; an active name with no recognized effect
    /// keyword becomes TintOnly.
    /// </summary>
    public enum EffectKind
    {
        None,
        TintOnly,
        Grayscale,
        Mirror,
        Glitch,
        VHS,
        Scanlines,
        Thermal,
        ZoomBlur,
        MotionBlur,
        Shake,
        Prism,
        OilPainting,
        EdgeDetect,
        Vignette,
        Contrast,
        Posterize,
        Pixelate,
        Threshold,
        Invert,
        Solarize,
        Halftone,
        Duotone,
        Anamorphic,
        Fisheye,
        Sketch,
        Exposure,
        Shadows,
        Highlights,
        Sharpen,
        Glow,
        Sepia,
        Vintage,
        Blur,
        Noise,
        Saturation,
        Brightness,
        Warm,
        Cool
    }

    /// <summary>
    /// The tint fields are all zero whenever Resolve sets HasTint to false.
    /// </summary>
    public readonly struct EffectSpec
    {
        public EffectKind Kind { get; }
        /// <summary>
        /// Variant multiplier (0.4 .. 2.0) parsed from the preset name.
        /// 1.0 = plain name; words like Subtle/Soft lower it; Strong/Extreme raise it.
        /// </summary>
        public double Intensity { get; }
        /// <summary>
        /// Resolve produces per-channel offsets between -0.15 and 0.25, where negative values pull
        /// a channel down.
        /// </summary>
        public double TintR { get; }
        public double TintG { get; }
        public double TintB { get; }
        public bool HasTint { get; }

        public EffectSpec(EffectKind kind, double intensity, double r, double g, double b, bool hasTint)
        {
            Kind = kind;
            Intensity = intensity;
            TintR = r;
            TintG = g;
            TintB = b;
            HasTint = hasTint;
        }
    }

    public static class EffectEngine
    {
        public static bool IsActive(string? name)
        {
            // Null, empty, whitespace and "None" in any letter case count as inactive; any other
            // text is active, even if it contains no recognized keyword.
            return !string.IsNullOrWhiteSpace(name) && !name.Equals("None", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses descriptive words in an effect name into a [0.4 .. 2.0] multiplier:
        /// lighter words (Subtle/Faded/Bleached, Light/Soft/Classic) lower it, heavier words
        /// (Moody/Dark/Cinematic, Strong/Dramatic/Deep/Vibrant, Ultra/Extreme) raise it.
        /// Any other words leave it at 1.0.
        /// </summary>
        public static double ResolveIntensity(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return 1.0;
            }

            string lower = name.ToLowerInvariant();
            // Splitting on these separators turns names like "Soft/Warm" or "Ultra-Glow" into
            // separate words, and drops '&' and parentheses.
            string[] words = lower.Split(new[] { ' ', '\t', '/', '-', '&', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            // Words are checked in name order and the first recognized one decides, so "Subtle
            // Dramatic Glow" gives 0.4, not 1.5.
            foreach (string word in words)
            {
                switch (word.Trim())
                {
                    case "subtle":
                    case "faded":
                    case "bleached":
                        return 0.4;
                    case "light":
                    case "soft":
                    case "classic":
                        return 0.70;
                    case "ultra":
                    case "extreme":
                        return 2.0;
                    case "strong":
                    case "dramatic":
                    case "deep":
                    case "vibrant":
                        return 1.50;
                    case "moody":
                    case "dark":
                    case "cinematic":
                        return 1.20;
                }
            }
            // A name with no recognized word, such as "Golden Hour", keeps the neutral 1.0.
            return 1.0;
        }

        public static EffectSpec Resolve(string? name)
        {
            // Inactive names get a neutral spec: kind None, intensity 1.0 and no tint.
            if (!IsActive(name))
            {
                return new EffectSpec(EffectKind.None, 1.0, 0, 0, 0, false);
            }

            // IsActive has already rejected null here. Lowercasing makes every keyword test below
            // case-insensitive, while ResolveIntensity lowercases on its own.
            string n = name!.ToLowerInvariant();
            double intensity = ResolveIntensity(name);

            // --- colorettes / tints ---
            double tr = 0, tg = 0, tb = 0;
            bool hasTint = false;
            // Color words are plain substring tests checked in this order, and only the first
            // match sets a tint, so a name containing both "gold" and "blue" is tinted yellow.
            if (n.Contains("red") || n.Contains("ruby"))
            {
                tr = 0.25; tg = -0.05; tb = -0.05; hasTint = true;
            }
            else if (n.Contains("orange") || n.Contains("bronze") || n.Contains("copper"))
            {
                tr = 0.25; tg = 0.10; tb = -0.10; hasTint = true;
            }
            else if (n.Contains("yellow") || n.Contains("gold") || n.Contains("amber"))
            {
                tr = 0.20; tg = 0.20; tb = -0.15; hasTint = true;
            }
            else if (n.Contains("lime") || n.Contains("green") || n.Contains("emerald"))
            {
                tr = -0.10; tg = 0.25; tb = -0.05; hasTint = true;
            }
            else if (n.Contains("teal") || n.Contains("cyan"))
            {
                tr = -0.15; tg = 0.15; tb = 0.20; hasTint = true;
            }
            else if (n.Contains("blue") || n.Contains("sapphire"))
            {
                tr = -0.10; tg = -0.02; tb = 0.25; hasTint = true;
            }
            else if (n.Contains("purple") || n.Contains("amethyst") || n.Contains("magenta") || n.Contains("pink"))
            {
                tr = 0.20; tg = -0.08; tb = 0.22; hasTint = true;
            }
            else if (n.Contains("silver") || n.Contains("charcoal"))
            {
                tr = 0.0; tg = 0.0; tb = 0.05; hasTint = true;
            }

            // --- effect kind ---
            EffectKind kind = EffectKind.TintOnly;

            // Kind keywords are also substring tests in a fixed order, and the first matching
            // branch wins. This is why "Motion Blur" becomes MotionBlur before the generic "blur"
            // test is reached, and "Dreamy Glow Vignette" becomes Vignette because vignette is
            // checked before glow.
            if (n.Contains("black & white") || n.Contains("grayscale") || n.Contains("greyscale") ||
                n.Contains("monochrome") || n.Contains("film noir"))
            {
                kind = EffectKind.Grayscale;
            }
            else if (n.Contains("mirror"))
            {
                kind = EffectKind.Mirror;
            }
            else if (n.Contains("rgb glitch") || n.Contains("glitch"))
            {
                kind = EffectKind.Glitch;
            }
            else if (n.Contains("vhs tape") || n.Contains("vhs"))
            {
                kind = EffectKind.VHS;
            }
            else if (n.Contains("crt scanlines") || n.Contains("scanlines"))
            {
                kind = EffectKind.Scanlines;
            }
            else if (n.Contains("thermal heatmap") || n.Contains("thermal"))
            {
                kind = EffectKind.Thermal;
            }
            else if (n.Contains("radial zoom blur") || n.Contains("zoom blur"))
            {
                kind = EffectKind.ZoomBlur;
            }
            else if (n.Contains("motion streak blur") || n.Contains("motion blur") || n.Contains("speed blur"))
            {
                kind = EffectKind.MotionBlur;
            }
            else if (n.Contains("camera shake") || n.Contains("shake jitter") || n.Contains("shake"))
            {
                kind = EffectKind.Shake;
            }
            else if (n.Contains("prism rainbow flare") || n.Contains("prism flare") || n.Contains("prism rainbow") || n.Contains("prism"))
            {
                kind = EffectKind.Prism;
                // Branches with a built-in color fill the tint only when no color word matched, so
                // "Blue Prism" keeps the blue offsets.
                if (!hasTint)
                {
                    tr = 0.18; tg = -0.05; tb = 0.25; hasTint = true;
                }
            }
            else if (n.Contains("oil painting"))
            {
                kind = EffectKind.OilPainting;
            }
            else if (n.Contains("edge detect neon") || n.Contains("edge detect") || n.Contains("neon edges") || n.Contains("outline"))
            {
                kind = EffectKind.EdgeDetect;
            }
            else if (n.Contains("action punch") || n.Contains("bleach bypass"))
            {
                kind = EffectKind.Contrast;
                // Only "action punch" adds a warm tint; "bleach bypass" stays untinted unless a
                // color word matched.
                if (!hasTint && n.Contains("action punch"))
                {
                    tr = 0.20; tg = 0.05; tb = -0.10; hasTint = true;
                }
            }
            else if (n.Contains("contrast"))
            {
                kind = EffectKind.Contrast;
            }
            else if (n.Contains("pop art comic") || n.Contains("pop art") || n.Contains("posterize"))
            {
                kind = EffectKind.Posterize;
            }
            else if (n.Contains("8-bit pixelate") || n.Contains("pixelate"))
            {
                kind = EffectKind.Pixelate;
            }
            else if (n.Contains("threshold"))
            {
                kind = EffectKind.Threshold;
            }
            else if (n.Contains("invert negative") || n.Contains("negative") || n.Contains("invert"))
            {
                kind = EffectKind.Invert;
            }
            else if (n.Contains("solarize"))
            {
                kind = EffectKind.Solarize;
            }
            else if (n.Contains("halftone"))
            {
                kind = EffectKind.Halftone;
            }
            else if (n.Contains("cyberpunk neon") || n.Contains("cyber neon") || n.Contains("cyberpunk"))
            {
                kind = EffectKind.Duotone;
                // For "Deep Cyberpunk", no color word matches, so this sets 0.22/-0.08/0.22, and
                // ResolveIntensity returns 1.5 for "deep".
                if (!hasTint)
                {
                    tr = 0.22; tg = -0.08; tb = 0.22; hasTint = true;
                }
            }
            else if (n.Contains("teal & orange") || n.Contains("teal orange") || n.Contains("duotone") || n.Contains("tritone"))
            {
                kind = EffectKind.Duotone;
                // Plain "duotone" or "tritone" gives kind Duotone with whatever tint the color
                // pass found, possibly none.
                if (!hasTint && (n.Contains("teal & orange") || n.Contains("teal orange")))
                {
                    tr = 0.20; tg = 0.05; tb = 0.15; hasTint = true;
                }
            }
            else if (n.Contains("wave warp") || n.Contains("anamorphic"))
            {
                kind = EffectKind.Anamorphic;
            }
            else if (n.Contains("fisheye lens cam") || n.Contains("fisheye lens") || n.Contains("fisheye"))
            {
                kind = EffectKind.Fisheye;
            }
            else if (n.Contains("sketch"))
            {
                kind = EffectKind.Sketch;
            }
            else if (n.Contains("exposure"))
            {
                kind = EffectKind.Exposure;
            }
            else if (n.Contains("shadows"))
            {
                kind = EffectKind.Shadows;
            }
            else if (n.Contains("highlights"))
            {
                kind = EffectKind.Highlights;
            }
            else if (n.Contains("hdr sharpen") || n.Contains("sharpen"))
            {
                kind = EffectKind.Sharpen;
            }
            else if (n.Contains("dramatic vignette") || n.Contains("vignette"))
            {
                kind = EffectKind.Vignette;
            }
            else if (n.Contains("dreamy glow bloom") || n.Contains("glow bloom") || n.Contains("dreamy glow") || n.Contains("bloom") || n.Contains("glow"))
            {
                kind = EffectKind.Glow;
            }
            else if (n.Contains("sepia"))
            {
                kind = EffectKind.Sepia;
            }
            else if (n.Contains("vintage 8mm film") || n.Contains("vintage 8mm") || n.Contains("8mm home movie") ||
                     n.Contains("8mm") || n.Contains("pastel mood") || n.Contains("vintage") || n.Contains("retro") || n.Contains("lomo"))
            {
                kind = EffectKind.Vintage;
                // "pastel mood" is checked before "8mm", so a name containing both gets the pastel
                // tint.
                if (!hasTint && n.Contains("pastel mood"))
                {
                    tr = 0.12; tg = 0.06; tb = 0.18; hasTint = true;
                }
                else if (!hasTint && n.Contains("8mm"))
                {
                    tr = 0.20; tg = 0.08; tb = -0.10; hasTint = true;
                }
            }
            else if (n.Contains("gaussian lens blur") || n.Contains("lens blur") || n.Contains("tilt-shift") || n.Contains("lens") || n.Contains("blur"))
            {
                // "lens" alone maps to Blur, but "fisheye lens" never gets here because the
                // Fisheye branch comes first.
                kind = EffectKind.Blur;
            }
            else if (n.Contains("noise") || n.Contains("grain"))
            {
                kind = EffectKind.Noise;
            }
            else if (n.Contains("vibrant boost") || n.Contains("saturation"))
            {
                kind = EffectKind.Saturation;
            }
            else if (n.Contains("brighten") || n.Contains("brightness"))
            {
                kind = EffectKind.Brightness;
            }
            else if (n.Contains("golden sunset") || n.Contains("golden hour") || n.Contains("warm"))
            {
                kind = EffectKind.Warm;
                // Trace for "Golden Hour": "gold" sets the yellow tint 0.20/0.20/-0.15, this
                // branch sets the kind to Warm, and the warm default is skipped because hasTint is
                // already true. Intensity stays 1.0.
                if (!hasTint)
                {
                    tr = 0.22; tg = 0.12; tb = -0.15; hasTint = true;
                }
            }
            else if (n.Contains("cold steel arctic") || n.Contains("cold arctic") || n.Contains("nordic frost") || n.Contains("cool"))
            {
                kind = EffectKind.Cool;
                if (!hasTint)
                {
                    tr = -0.12; tg = 0.02; tb = 0.20; hasTint = true;
                }
            }

            // Kinds without a built-in tint keep the color pass's result, so "Emerald Glow" is
            // Glow carrying the green offsets -0.10/0.25/-0.05.
            return new EffectSpec(kind, intensity, tr, tg, tb, hasTint);
        }

        /// <summary>
        /// Scales a base magnitude by the variant multiplier and clamps the result to [min, max].
        /// </summary>
        public static double Scale(double baseValue, double intensity, double min, double max)
        {
            // For example, base 10 with intensity 2.0 and range [0, 15] gives 15, while intensity
            // 0.4 gives 4. Math.Clamp throws when min exceeds max.
            return Math.Clamp(baseValue * intensity, min, max);
        }

        public static string Num(double v)
        {
            // InvariantCulture keeps '.' as the decimal separator in any locale. The "0.###"
            // format rounds to three decimals and drops trailing zeros, so 2.0 gives "2" and
            // 1.23456 gives "1.235".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
