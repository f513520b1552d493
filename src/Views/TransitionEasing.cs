using System;

namespace PeltaTix.Views
{
    /// <summary>
    /// One place that defines how each easing name maps from a linear [0..1]
    /// progress to the shaped progress, plus a matching FFmpeg expression
    /// fragment for the same easing name.
    /// </summary>
    public static class TransitionEasing
    {
        /// <summary>
        /// Returns the shaped progress for the named easing at linear progress
        /// <paramref name="p"/> ∈ [0..1]. Output is always clamped to [0..1] and
        /// pinned to the endpoints, so <c>Apply(easing, 0) == 0</c> and
        /// <c>Apply(easing, 1) == 1</c>. <paramref name="easing"/> matches the
        /// strings emitted by <see cref="TransitionEngine.Resolve"/>; unknown or
        /// missing names fall back to <c>smooth</c>.
        ///
        ///  - linear    : q = p                                 (no easing)
        ///  - easeIn    : q = p²                                (accelerate quadratic)
        ///  - easeOut   : q = 1 - (1-p)²                        (decelerate quadratic)
        ///  - easeInOut : q = if(p<.5, 2p², 1-(-2p+2)²/2)       (smooth in-and-out)
        ///  - bounce    : q = 1 - bounceOut(1-p)                (bounce in)
        ///  - elastic   : 2^(-10p) sin((p·10-.75)·2π/3)+1       (rubber-band)
        ///  - smooth    : q = p²(3-2p)                          (smoothstep)
        /// </summary>
        public static double Apply(string? easing, double p)
        {
            // Non-finite progress is treated as finished, so a bad time value snaps to the end
            // state instead of spreading NaN through the curve.
            if (double.IsNaN(p) || double.IsInfinity(p)) return 1.0;
            p = Math.Clamp(p, 0.0, 1.0);
            // These early returns pin the endpoints exactly. Elastic would otherwise give about
            // 1.0005 at p=1, because 2^-10·sin(9.25·2π/3) = 0.5/1024.
            if (p <= 0) return 0;
            if (p >= 1) return 1;

            double q;
            // Names are compared case-insensitively, so "easeIn" from TransitionEngine.Resolve
            // matches "easein".
            switch ((easing ?? "smooth").ToLowerInvariant())
            {
                case "linear":
                    q = p;
                    break;
                case "easein":
                    q = p * p;
                    break;
                case "easeout":
                    q = 1.0 - (1.0 - p) * (1.0 - p);
                    break;
                case "easeinout":
                    q = p < 0.5 ? 2.0 * p * p : 1.0 - Math.Pow(-2.0 * p + 2.0, 2.0) / 2.0;
                    break;
                case "bounce":
                    // Bounce-in runs bounce-out on 1-p and flips it. Example: p=0.5 takes the
                    // second segment, giving b≈0.766 and q≈0.234.
                    double t = 1 - p;
                    double b;
                    if (t < 1 / 2.75) b = 7.5625 * t * t;
                    else if (t < 2 / 2.75) { t -= 1.5 / 2.75; b = 7.5625 * t * t + 0.75; }
                    else if (t < 2.5 / 2.75) { t -= 2.25 / 2.75; b = 7.5625 * t * t + 0.9375; }
                    else { t -= 2.625 / 2.75; b = 7.5625 * t * t + 0.984375; }
                    q = 1.0 - b;
                    break;
                case "elastic":
                    // Elastic overshoots 1 early on: p=0.1 gives 0.5·sin(0.25·2π/3)+1 = 1.25,
                    // which the final clamp cuts to 1.
                    double c4 = (2.0 * Math.PI) / 3.0;
                    q = Math.Pow(2.0, -10.0 * p) * Math.Sin((p * 10.0 - 0.75) * c4) + 1.0;
                    break;
                case "smooth":
                default:
                    q = p * p * (3.0 - 2.0 * p);
                    break;
            }

            // A non-finite curve result falls back to linear progress.
            if (double.IsNaN(q) || double.IsInfinity(q)) return p;
            return Math.Clamp(q, 0.0, 1.0);
        }

        /// <summary>
        /// Returns an FFmpeg expression fragment for the same easing name as
        /// <see cref="Apply"/>, applied to the progress expression
        /// <paramref name="p"/>. Bounce and elastic are approximated with a
        /// cubic ease-out.
        /// </summary>
        public static string ToFFmpeg(string? easing, string p)
        {
            // Keep these names in step with Apply; in both methods, unknown or null names fall
            // back to smoothstep.
            switch ((easing ?? "smooth").ToLowerInvariant())
            {
                case "linear":
                    return p;
                case "easein":
                    // p is spliced in as text, so pass a single term or a parenthesized
                    // expression. Otherwise "a+b" would expand to a+b*a+b.
                    return $"({p}*{p})";
                case "easeout":
                    return $"(1.0-(1.0-{p})*(1.0-{p}))";
                case "easeinout":
                    return $"(if(lt({p},0.5), 2.0*{p}*{p}, 1.0-pow(-2.0*{p}+2.0,2.0)/2.0))";
                case "bounce":
                    return $"(1.0-(1.0-{p})*(1.0-{p})*(1.0-{p}))"; // cubic ease-out, used as a substitute for bounce
                case "elastic":
                    return $"(1.0-(1.0-{p})*(1.0-{p})*(1.0-{p}))"; // same substitute as bounce
                case "smooth":
                default:
                    return $"({p}*{p}*(3.0-2.0*{p}))";
            }
        }
    }
}
