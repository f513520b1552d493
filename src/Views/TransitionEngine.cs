/*
 * Turns a transition name into a TransitionSpec that holds motion, scale, rotation, blur, opacity,
 * shake, easing and an xfade name. Resolve looks the name up in TransitionCatalog first. If it is
 * not there, Resolve lowercases the name and infers the values from keyword substrings, testing
 * direction, easing and then family in a fixed order. Blank or unmatched names get a dissolve
 * marked IsFallback. IsActive decides whether a transition runs at all, and ApplyEasing passes a
 * spec's easing name to TransitionEasing.Apply.
 */
using System;

namespace PeltaTix.Views
{
    public readonly struct TransitionSpec
    {
        public TransitionDefinition? Definition { get; }
        public TransitionFamily Family { get; }
        public double DirX { get; }
        public double DirY { get; }
        public double Travel { get; }
        public double ScaleFrom { get; }
        public double Rotation { get; }
        public double Blur { get; }
        public double OpacityFrom { get; }
        public double Shake { get; }
        public string Easing { get; }
        public string XfadeName { get; }
        public bool IsFallback { get; }

        public TransitionSpec(
            TransitionDefinition? def,
            TransitionFamily family,
            double dirX,
            double dirY,
            double travel,
            double scaleFrom,
            double rotation,
            double blur,
            double opacityFrom,
            double shake,
            string easing,
            string xfade,
            bool isFallback)
        {
            Definition = def;
            Family = family;
            DirX = dirX;
            DirY = dirY;
            Travel = travel;
            ScaleFrom = scaleFrom;
            Rotation = rotation;
            Blur = blur;
            OpacityFrom = opacityFrom;
            Shake = shake;
            Easing = easing;
            XfadeName = xfade;
            IsFallback = isFallback;
        }

        /// <summary>
        /// These flags treat values within about 0.001 of neutral as no effect. For example,
        /// ScaleFrom 0.9995 gives MovesScale false, and OpacityFrom 0.9995 gives Fades false.
        /// </summary>
        public bool MovesPosition => Math.Abs(Travel) > 0.001 || Shake > 0.001;
        public bool MovesScale => Math.Abs(ScaleFrom - 1.0) > 0.001;
        public bool Rotates => Math.Abs(Rotation) > 0.001;
        public bool Fades => OpacityFrom < 0.999;
        public bool Blurs => Blur > 0.001;
    }

    public static class TransitionEngine
    {
        public static bool IsActive(string? type, double duration)
        {
            // A transition is active only if it lasts longer than 0.01, its name is not blank, and
            // the name is not "None" in any casing. For example, ("none", 0.5) and ("Fade", 0.005)
            // both return false.
            return duration > 0.01 && !string.IsNullOrWhiteSpace(type) && !type.Equals("None", StringComparison.OrdinalIgnoreCase);
        }

        public static TransitionSpec Resolve(string? type)
        {
            // A catalogue entry takes precedence over keyword inference and is never marked as
            // fallback. Find is also called for null or blank names.
            var catalogued = TransitionCatalog.Find(type);
            if (catalogued != null)
            {
                return new TransitionSpec(
                    catalogued,
                    catalogued.Family,
                    catalogued.DirX,
                    catalogued.DirY,
                    catalogued.TravelAmount,
                    catalogued.ScaleFrom,
                    catalogued.RotationDegrees,
                    catalogued.BlurAmount,
                    catalogued.OpacityFrom,
                    catalogued.ShakeAmount,
                    catalogued.Easing,
                    catalogued.XfadeName,
                    false);
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                return Fallback();
            }

            var raw = type.ToLowerInvariant();
            double dirX = 0, dirY = 0;

            // Corner names are tested before plain "left" or "right", so "Slide top-left" yields
            // (-1,-1) rather than only dirX -1. "diagonal" also maps to up-left.
            if (raw.Contains("top-left")) { dirX = -1; dirY = -1; }
            else if (raw.Contains("top-right")) { dirX = 1; dirY = -1; }
            else if (raw.Contains("bottom-left")) { dirX = -1; dirY = 1; }
            else if (raw.Contains("bottom-right")) { dirX = 1; dirY = 1; }
            else if (raw.Contains("diagonal")) { dirX = -1; dirY = -1; }
            else if (raw.Contains("left")) dirX = -1;
            else if (raw.Contains("right")) dirX = 1;
            else if (raw.Contains("up") || raw.Contains("top")) dirY = -1;
            else if (raw.Contains("down") || raw.Contains("bottom")) dirY = 1;
            else if (raw.Contains("horizontal")) dirX = -1;
            else if (raw.Contains("vertical")) dirY = -1;

            // "counter" only flips the sign of the spin rotation further down.
            var counter = raw.Contains("counter");
            var easing = "smooth";
            // Easing keywords are tested in priority order. For example, "Heavy Elastic Slide"
            // gets elastic, not easeIn.
            if (raw.Contains("elastic")) easing = "elastic";
            else if (raw.Contains("bounce")) easing = "bounce";
            else if (raw.Contains("linear")) easing = "linear";
            else if (raw.Contains("accelerated") || raw.Contains("hard") || raw.Contains("heavy")) easing = "easeIn";
            else if (raw.Contains("decelerated") || raw.Contains("soft") || raw.Contains("light")) easing = "easeOut";

            // The families are tested in this order, so the first match wins. For example, "Fade
            // Zoom" becomes a dissolve, and "bounce" or "elastic" reach the Motion family only
            // when no earlier family matched.
            if (raw.Contains("dissolve") || raw.Contains("fade"))
            {
                return new TransitionSpec(null, TransitionFamily.Dissolve, dirX, dirY, 0, 1, 0, 0, 0, 0, easing, "fade", false);
            }
            if (raw.Contains("glitch") || raw.Contains("shatter"))
            {
                return new TransitionSpec(null, TransitionFamily.Stylised, dirX, dirY, 0, 1, 0, 0, 0.30, 16, easing, null!, false);
            }
            if (raw.Contains("spin") || raw.Contains("rotate") || raw.Contains("roll"))
            {
                // A spin starts at scale 0.30 and turns a full 360 degrees, or -360 when "counter"
                // is present.
                return new TransitionSpec(null, TransitionFamily.Rotate, dirX, dirY, 0, 0.30, counter ? -360 : 360, 0, 1, 0, easing, null!, false);
            }
            if (raw.Contains("zoom") || raw.Contains("scale") || raw.Contains("stretch") || raw.Contains("flip") || raw.Contains("cube"))
            {
                return new TransitionSpec(null, TransitionFamily.Scale, dirX, dirY, 0, 0, 0, 0, 1, 0, easing, "zoomin", false);
            }
            if (raw.Contains("iris") || raw.Contains("radial") || raw.Contains("blinds") || raw.Contains("checkerboard") || raw.Contains("shutter") || raw.Contains("wave") || raw.Contains("split") || raw.Contains("reveal") || raw.Contains("page curl") || raw.Contains("peel") || raw.Contains("curl") || raw.Contains("halftone"))
            {
                // The xfade choice follows keyword priority: radial, then iris, then blinds or
                // shutter, then split, and smoothleft otherwise. For example, "Radial Iris" gives
                // "radial".
                var xf = raw.Contains("radial") ? "radial" : (raw.Contains("iris") ? "circleopen" : (raw.Contains("blinds") || raw.Contains("shutter") ? "hlslice" : (raw.Contains("split") ? "vertopen" : "smoothleft")));
                return new TransitionSpec(null, TransitionFamily.Iris, dirX, dirY, 0, 0.85, 0, 0, 0, 0, easing, xf, false);
            }
            if (raw.Contains("slide") || raw.Contains("push") || raw.Contains("pan") || raw.Contains("whip") || raw.Contains("wipe") || raw.Contains("fly") || raw.Contains("wind") || raw.Contains("bounce") || raw.Contains("elastic"))
            {
                // Motion with no direction defaults to dirX -1. The xfade name is chosen by the
                // sign of dirX, then dirY. For example, "Slide Left" (dirX -1) gives "slideright",
                // and "Slide Up" (dirY -1) gives "slidedown". Whip names add blur 24.
                if (dirX == 0 && dirY == 0) dirX = -1;
                var xf = dirX < 0 ? "slideright" : (dirX > 0 ? "slideleft" : (dirY < 0 ? "slidedown" : "slideup"));
                return new TransitionSpec(null, TransitionFamily.Motion, dirX, dirY, 1, 1, 0, raw.Contains("whip") ? 24 : 0, 1, 0, easing, xf, false);
            }

            return Fallback();
        }

        /// <summary>
        /// The fallback is a plain smooth fade with neutral motion and IsFallback set, so callers
        /// can tell the name was not recognised.
        /// </summary>
        private static TransitionSpec Fallback()
        {
            return new TransitionSpec(null, TransitionFamily.Dissolve, 0, 0, 0, 1, 0, 0, 0, 0, "smooth", "fade", true);
        }

        public static double ApplyEasing(string? type, double progress)
        {
            // This overload calls Resolve on every call. Passing an already resolved spec to the
            // overload below avoids the repeated lookup.
            return TransitionEasing.Apply(Resolve(type).Easing, progress);
        }

        public static double ApplyEasing(TransitionSpec spec, double progress)
        {
            return TransitionEasing.Apply(spec.Easing, progress);
        }
    }
}
