/*
 * Turns one timeline clip into an FFmpeg video filter chain and renders text clips to transparent
 * PNG images. BuildClipFilters adds filter strings to a list in a fixed order: effect, effect
 * tint, fades, vignette, mirror, opacity, then transition motion with rotation, scale and
 * position. It joins them with commas. It gets effect and transition details from EffectEngine,
 * TransitionEngine and TransitionEasing, and turns keyframes into expressions with
 * BuildFFmpegKeyframeExpression. RenderTextClipToPng builds a WPF visual on the dispatcher thread
 * and uses GetBrushFromColorName for the text colour. RenderTypewriterClipToVideoAsync passes its
 * work on to the animated-text renderer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using PeltaTix.Services;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {
        /// <summary>
        /// Builds the comma-joined video filter chain for one clip, or returns null when no filter
        /// was added. The output size defaults to 1920×1080 when no target is given. With isOverlay
        /// set, alpha is kept and the clip is not fitted and padded to the frame. Fades and
        /// rotations then work on transparency, and only scale and rotation are applied at the end.
        /// With suppressTransitionMotion set, all transition-driven fades, motion, shake and blur
        /// are skipped, and only the clip's own settings remain.
        /// </summary>
        private string BuildClipFilters(
            TimelineClip clip,
            int? targetWidth = null,
            int? targetHeight = null,
            double startOffset = 0,
            bool isOverlay = false,
            bool suppressTransitionMotion = false)
        {
            var filters = new List<string>();
            int w = targetWidth ?? 1920;
            int h = targetHeight ?? 1080;
            // FFmpeg's per-frame time in seconds, relative to the clip start. It is used by every
            // timed expression except the opacity geq, which needs T.
            string timeExpr = "t";

            // 0. Apply Clip Effects
            if (!string.IsNullOrEmpty(clip.EffectName) && clip.EffectName != "None")
            {
                var effectFilters = new List<string>();
                string enableClause = "";
                
                // A time window is used when the effect starts after 0.01 s or its duration is
                // above -0.5. A negative duration runs the window to the clip end. For example,
                // start 2 with duration 3 gives between(t,2,5), and start 2 with duration -1 on a
                // 10 s clip gives between(t,2,10). Start 0 with a negative duration leaves the
                // clause empty, so the effect covers the whole clip. Numbers use the invariant
                // culture, so a comma decimal separator never breaks the filter syntax.
                if (clip.EffectStartOffset > 0.01 || clip.EffectDuration > -0.5)
                {
                    double st = clip.EffectStartOffset;
                    double et = clip.EffectDuration < 0 ? clip.DurationSeconds : (clip.EffectStartOffset + clip.EffectDuration);
                    enableClause = $":enable='between(t,{st.ToString(System.Globalization.CultureInfo.InvariantCulture)},{et.ToString(System.Globalization.CultureInfo.InvariantCulture)})'";
                }

                // An effect name whose spec has Kind None adds nothing here, not even the tint
                // below.
                var spec = EffectEngine.Resolve(clip.EffectName);
                if (spec.Kind != EffectKind.None)
                {
                    // Only some cases scale with intensity: Blur, the brightness group,
                    // Highlights, Noise, Contrast, Saturation, Vignette and Pixelate. Each of
                    // these clamps its result, so large or tiny intensities stay in a fixed range.
                    double intensity = spec.Intensity;
                    switch (spec.Kind)
                    {
                        // Grayscale and Threshold give the same output: desaturation plus a
                        // contrast boost with a small brightness drop.
                        case EffectKind.Grayscale:
                        case EffectKind.Threshold:
                            effectFilters.Add("hue=s=0");
                            effectFilters.Add("eq=contrast=1.35:brightness=-0.05");
                            break;
                        case EffectKind.Glitch:
                            effectFilters.Add("rgbashift=rh=8:bv=-8:edge=smear");
                            break;
                        case EffectKind.VHS:
                            effectFilters.Add("drawgrid=w=iw:h=3:t=1:c=black@0.45");
                            effectFilters.Add("noise=alls=15:allf=t");
                            effectFilters.Add("colorbalance=bs=0.15:bm=0.1");
                            break;
                        case EffectKind.Scanlines:
                            effectFilters.Add("drawgrid=w=iw:h=4:t=1:c=black@0.55");
                            effectFilters.Add("colorbalance=gs=0.1:gm=0.08");
                            break;
                        case EffectKind.Thermal:
                            effectFilters.Add("pseudocolor=preset=inferno");
                            break;
                        case EffectKind.ZoomBlur:
                            effectFilters.Add("gblur=sigma=12:steps=2");
                            break;
                        case EffectKind.MotionBlur:
                            effectFilters.Add("gblur=sigma=16:steps=1");
                            break;
                        case EffectKind.Shake:
                            // Shake is built as a crop whose x and y offsets move frame by frame
                            // with the frame number n. It is added straight to filters and not to
                            // effectFilters, so it never gets the enable suffix. The time window
                            // is instead placed inside the x and y expressions with if(). Outside
                            // the window the offsets stay at 16, which keeps the crop centred.
                            string shakeEnable = "";
                            if (!string.IsNullOrEmpty(enableClause))
                            {
                                double st = clip.EffectStartOffset;
                                double et = clip.EffectDuration < 0 ? clip.DurationSeconds : (clip.EffectStartOffset + clip.EffectDuration);
                                string condition = $"between(t,{st.ToString(System.Globalization.CultureInfo.InvariantCulture)},{et.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
                                shakeEnable = $"16+if({condition},8*sin(n*1.5),0)";
                            }
                            else
                            {
                                shakeEnable = "16+8*sin(n*1.5)";
                            }
                            // The vertical offset swings 16±6 with a different frequency from the
                            // horizontal 16±8. Both ranges stay inside the 32-pixel crop margin,
                            // so the crop never leaves the frame.
                            string shakeExprY = "16+6*cos(n*1.2)";
                            if (!string.IsNullOrEmpty(enableClause))
                            {
                                double st = clip.EffectStartOffset;
                                double et = clip.EffectDuration < 0 ? clip.DurationSeconds : (clip.EffectStartOffset + clip.EffectDuration);
                                string condition = $"between(t,{st.ToString(System.Globalization.CultureInfo.InvariantCulture)},{et.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
                                shakeExprY = $"16+if({condition},6*cos(n*1.2),0)";
                            }
                            // The 32-pixel-smaller crop is scaled back to exactly w×h and rounded
                            // down to even dimensions. It is then padded to w×h with an even
                            // centred offset, so the output size matches the other clips whether
                            // or not the shake is active.
                            filters.Add($"crop=w=in_w-32:h=in_h-32:x='{shakeEnable}':y='{shakeExprY}',scale={w}:{h}:flags=lanczos,scale=trunc(iw/2)*2:trunc(ih/2)*2,pad={w}:{h}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black");
                            break;
                        case EffectKind.Prism:
                            effectFilters.Add("colorbalance=rs=0.18:gs=-0.05:bs=0.25:rm=0.12:gm=0.1:bm=-0.1");
                            effectFilters.Add("eq=brightness=0.05:saturation=1.3");
                            break;
                        case EffectKind.Sepia:
                            effectFilters.Add("colorchannelmixer=.393:.769:.189:.349:.686:.168:.272:.534:.131");
                            break;
                        case EffectKind.Blur:
                            // For example, intensity 1 gives boxblur=15:1, intensity 0.1 is raised
                            // to 2, and intensity 3 (45) is capped at 40. The cast truncates after
                            // clamping.
                            int blurSigma = (int)Math.Clamp(15 * intensity, 2, 40);
                            effectFilters.Add($"boxblur={blurSigma}:1");
                            break;
                        case EffectKind.Invert:
                        case EffectKind.Solarize:
                            effectFilters.Add("negate");
                            break;
                        case EffectKind.Brightness:
                        case EffectKind.Exposure:
                        case EffectKind.Shadows:
                            // For example, intensity 1 gives brightness 0.18 and intensity 5 (0.9)
                            // is capped at 0.6. Exposure and Shadows produce exactly the same
                            // filter as Brightness.
                            effectFilters.Add("eq=brightness=" + EffectEngine.Num(Math.Clamp(0.18 * intensity, 0.05, 0.6)));
                            break;
                        case EffectKind.Highlights:
                            // This darkens by the mirror of the brightness rule: intensity 1 gives
                            // -0.15, and the range is -0.6 to -0.05.
                            effectFilters.Add("eq=brightness=" + EffectEngine.Num(Math.Clamp(-0.15 * intensity, -0.6, -0.05)));
                            break;
                        case EffectKind.Glow:
                            effectFilters.Add("boxblur=5:1");
                            effectFilters.Add("eq=brightness=0.08:saturation=1.25");
                            break;
                        case EffectKind.Warm:
                            effectFilters.Add("colorbalance=rs=0.25:gs=0.1:bs=-0.18:rm=0.18:gm=0.06:bm=-0.12");
                            effectFilters.Add("eq=saturation=1.2");
                            break;
                        case EffectKind.Cool:
                            effectFilters.Add("colorbalance=rs=-0.18:gs=0.02:bs=0.24:rm=-0.12:gm=0.04:bm=0.18");
                            break;
                        case EffectKind.Vintage:
                            effectFilters.Add("colorchannelmixer=.393:.769:.189:.349:.686:.168:.272:.534:.131");
                            effectFilters.Add("noise=alls=18:allf=t");
                            effectFilters.Add("vignette=angle=0.4");
                            break;
                        case EffectKind.Noise:
                            // For example, intensity 1 gives noise strength 15 and intensity 0.2
                            // is raised to 5. The t+u flags make the noise change each frame and
                            // spread it uniformly.
                            int noiseAlls = (int)Math.Clamp(15 * intensity, 5, 40);
                            effectFilters.Add($"noise=alls={noiseAlls}:allf=t+u");
                            break;
                        case EffectKind.Contrast:
                            // For example, intensity 1 gives contrast 1.35 and intensity 2 (2.7)
                            // is capped at 2.0.
                            effectFilters.Add("eq=contrast=" + EffectEngine.Num(Math.Clamp(1.35 * intensity, 1.1, 2.0)));
                            break;
                        case EffectKind.Saturation:
                            // For example, intensity 1 gives saturation 1.5, and the range is 1.1
                            // to 2.5.
                            effectFilters.Add("eq=saturation=" + EffectEngine.Num(Math.Clamp(1.5 * intensity, 1.1, 2.5)));
                            break;
                        case EffectKind.Sharpen:
                            effectFilters.Add("unsharp=5:5:1.5:5:5:0.0");
                            effectFilters.Add("eq=contrast=1.15");
                            break;
                        case EffectKind.Vignette:
                            // For example, intensity 1 gives a vignette angle of 0.6 radians, and
                            // the range is 0.2 to 0.95.
                            effectFilters.Add("vignette=angle=" + EffectEngine.Num(Math.Clamp(0.6 * intensity, 0.2, 0.95)));
                            break;
                        case EffectKind.Mirror:
                            effectFilters.Add("hflip");
                            break;
                        case EffectKind.Pixelate:
                            // For example, intensity 0.5 gives 8-pixel blocks, and the range is 4
                            // to 32.
                            int pixSize = (int)Math.Clamp(16 * intensity, 4, 32);
                            effectFilters.Add($"pixelize=w={pixSize}:h={pixSize}");
                            break;
                        case EffectKind.Posterize:
                            // Each 8-bit channel value is rounded down to a multiple of 64, which
                            // leaves four levels: 0, 64, 128 and 192. For example, 200 becomes 192
                            // and 63 becomes 0. The saturation boost then strengthens the banded
                            // colours.
                            effectFilters.Add("lutrgb=r='trunc(val/64)*64':g='trunc(val/64)*64':b='trunc(val/64)*64'");
                            effectFilters.Add("eq=saturation=1.5");
                            break;
                        case EffectKind.EdgeDetect:
                            // Canny on the luma plane alone keeps the clip's pixel format, so
                            // frames outside the enable window keep their colours; hue=s=0
                            // greys the edges inside it.
                            effectFilters.Add("edgedetect=low=0.1:high=0.3:mode=canny:planes=y");
                            effectFilters.Add("hue=s=0");
                            break;
                        case EffectKind.Halftone:
                            effectFilters.Add("noise=alls=25:allf=t");
                            effectFilters.Add("eq=contrast=1.25");
                            break;
                        case EffectKind.Duotone:
                            effectFilters.Add("colorbalance=rs=0.22:gs=0.04:bs=-0.12:rm=-0.1:gm=0.08:bm=0.22");
                            effectFilters.Add("eq=contrast=1.2");
                            break;
                        case EffectKind.Anamorphic:
                            // lenscorrection runs in rgb24, and the format is converted back to
                            // yuv420p for the rest of the chain. An overlay stays in yuva420p
                            // throughout, so it keeps its transparent area.
                            effectFilters.Add(isOverlay ? "format=yuva420p" : "format=rgb24");
                            effectFilters.Add("lenscorrection=cx=0.5:cy=0.5:k1=-0.12:k2=0.04");
                            effectFilters.Add(isOverlay ? "format=yuva420p" : "format=yuv420p");
                            break;
                        case EffectKind.Fisheye:
                            // Same format round trip as Anamorphic, but with positive k1 and k2
                            // instead of a negative k1.
                            effectFilters.Add(isOverlay ? "format=yuva420p" : "format=rgb24");
                            effectFilters.Add("lenscorrection=cx=0.5:cy=0.5:k1=0.25:k2=0.1");
                            effectFilters.Add(isOverlay ? "format=yuva420p" : "format=yuv420p");
                            break;
                        case EffectKind.OilPainting:
                            effectFilters.Add("boxblur=4:1");
                            effectFilters.Add("unsharp=5:5:1.5:5:5:0.0");
                            break;
                        case EffectKind.Sketch:
                            // Same luma edge pass as EdgeDetect, then negate inverts the greyed
                            // edge image.
                            effectFilters.Add("edgedetect=low=0.1:high=0.3:mode=canny:planes=y");
                            effectFilters.Add("hue=s=0");
                            effectFilters.Add("negate");
                            break;
                        // TintOnly adds no filter of its own, so only the tint block below changes
                        // the picture.
                        case EffectKind.TintOnly:
                            // Nothing extra
                            break;
                    }

                    // The same enable clause is joined to every part of the effect so all of
                    // them switch on and off together. A filter without options takes it after
                    // '=' (hflip=enable=...), and format, which has no timeline support, takes none.
                    foreach (var effectFilter in effectFilters)
                    {
                        // For example, with the window between(t,2,5), "eq=contrast=1.15" becomes
                        // "eq=contrast=1.15:enable='between(t,2,5)'".
                        filters.Add(enableClause.Length == 0 || effectFilter.StartsWith("format=") ? effectFilter
                            : effectFilter + (effectFilter.Contains('=') ? enableClause : "=" + enableClause.Substring(1)));
                    }

                    // The tint goes after the effect's own filters as a colorbalance shadow shift.
                    // It takes the enable clause directly because it always has options.
                    if (spec.HasTint)
                    {
                        filters.Add($"colorbalance=rs={EffectEngine.Num(spec.TintR)}:gs={EffectEngine.Num(spec.TintG)}:bs={EffectEngine.Num(spec.TintB)}{enableClause}");
                    }
                }
            }

            // 1. Build Cinematic Fade Filters
            string alphaParam = isOverlay ? ":alpha=1" : "";

            // Check for fade transitions that apply to opacity
            bool hasTransitionFadeIn = false;
            // A transition only forces a fade when the engine says it is active and its spec
            // fades. The transition type alone is not enough.
            if (!suppressTransitionMotion && TransitionEngine.IsActive(clip.TransitionInType, clip.TransitionInDuration))
            {
                var spec = TransitionEngine.Resolve(clip.TransitionInType);
                if (spec.Fades)
                {
                    hasTransitionFadeIn = true;
                }
            }

            bool hasTransitionFadeOut = false;
            if (!suppressTransitionMotion && TransitionEngine.IsActive(clip.TransitionOutType, clip.TransitionOutDuration))
            {
                var spec = TransitionEngine.Resolve(clip.TransitionOutType);
                if (spec.Fades)
                {
                    hasTransitionFadeOut = true;
                }
            }

            // An explicit fade longer than 0.01 s takes priority over the transition duration.
            // Overlays get alpha=1, so they fade to transparent instead of to black.
            if (clip.FadeInDuration > 0.01 || hasTransitionFadeIn)
            {
                double fadeDur = clip.FadeInDuration > 0.01 ? clip.FadeInDuration : clip.TransitionInDuration;
                filters.Add($"fade=t=in:st=0:d={fadeDur.ToString(System.Globalization.CultureInfo.InvariantCulture)}{alphaParam}");
            }
            if (clip.FadeOutDuration > 0.01 || hasTransitionFadeOut)
            {
                double fadeDur = clip.FadeOutDuration > 0.01 ? clip.FadeOutDuration : clip.TransitionOutDuration;
                // The fade-out ends at the clip end. For example, an 8 s clip with a 1.5 s fade
                // gives st=6.5. A fade longer than the clip starts at 0.
                double fadeSt = Math.Max(0, clip.DurationSeconds - fadeDur);
                filters.Add($"fade=t=out:st={fadeSt.ToString(System.Globalization.CultureInfo.InvariantCulture)}:d={fadeDur.ToString(System.Globalization.CultureInfo.InvariantCulture)}{alphaParam}");
            }

            // 2. Vignette filter
            if (clip.Vignette > 0.01)
            {
                // Maps Vignette 0–100 to an angle from π/2 down to 0.1 radians. For example, 50
                // gives 1.5708 − 0.5×1.4708 ≈ 0.835, and 100 gives 0.1.
                double angleVal = Math.PI / 2.0 - (clip.Vignette / 100.0 * (Math.PI / 2.0 - 0.1));
                filters.Add($"vignette=angle=" + angleVal.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // 3. Mirror (instant flip horizontal)
            if (clip.IsMirrored)
            {
                // Whole-clip flip with no time window, separate from the Mirror effect above.
                filters.Add("hflip");
            }

            // Build filters for opacity
            string opacityProp = clip.Track == "T1" ? "TextOpacity" : "Opacity";
            // Track T1 always uses TextOpacity. Other tracks use Opacity, but fall back to
            // TextOpacity when Opacity is exactly 100. The keyframe property name follows the same
            // split.
            double baseOpacity = clip.Track == "T1" ? clip.TextOpacity : (clip.Opacity != 100 ? clip.Opacity : clip.TextOpacity);
            bool hasOpacityKeyframes = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == opacityProp);

            // The opacity filter is skipped when there are no opacity keyframes and the base is at
            // least 99.9, so a fully opaque clip gets no extra pass.
            if (hasOpacityKeyframes || baseOpacity < 99.9)
            {
                // The expression only feeds geq, whose time variable is T rather than t.
                string expr = BuildFFmpegKeyframeExpression(clip.Keyframes, opacityProp, baseOpacity, 0.01, "T", opacityProp == "Opacity" ? "TextOpacity" : "Opacity");
                if (isOverlay)
                {
                    if (hasOpacityKeyframes)
                    {
                        // Keyframed opacity on an overlay multiplies each pixel's existing alpha
                        // by the expression and leaves the colour unchanged, so transparent areas
                        // stay transparent.
                        filters.Add($"format=rgba,geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a='alpha(X,Y)*({expr})'");
                    }
                    else
                    {
                        // A constant overlay opacity only needs the alpha channel scaled. For
                        // example, 40 gives aa=0.4.
                        filters.Add($"format=rgba,colorchannelmixer=aa=" + (baseOpacity / 100.0).ToString("0.####", CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    if (hasOpacityKeyframes)
                    {
                        // A non-overlay clip has no alpha, so keyframed opacity is shown by
                        // multiplying the colour channels toward black.
                        filters.Add($"geq=r='r(X,Y)*({expr})':g='g(X,Y)*({expr})':b='b(X,Y)*({expr})'");
                    }
                    else
                    {
                        // For example, opacity 40 gives "0.4" for rr, gg and bb. The format allows
                        // at most four decimals and drops trailing zeros.
                        string av = (baseOpacity / 100.0).ToString("0.####", CultureInfo.InvariantCulture);
                        filters.Add($"colorchannelmixer=rr={av}:gg={av}:bb={av}");
                    }
                }
            }

            // 4. Transition Motion Properties (Scale, Rotation, Slide Shake, and Blur)
            string? scaleLeadExpr = null;
            string? rotLeadExpr = null;
            string? posXLeadExpr = null;
            string? posYLeadExpr = null;
            string? shakeXLeadExpr = null;
            string? shakeYLeadExpr = null;
            // The sigma and the duration of the blur applied at the start of the clip. Zero means
            // no start blur.
            double blurSigmaLead = 0;
            double blurDurLead = 0;

            // Intro motion: each expression below applies only while t is below the transition
            // duration, and then falls to its neutral value (1.0 for scale, 0.0 for offsets and
            // rotation).
            if (!suppressTransitionMotion && TransitionEngine.IsActive(clip.TransitionInType, clip.TransitionInDuration))
            {
                double dur = clip.TransitionInDuration;
                string durStr = dur.ToString(CultureInfo.InvariantCulture);
                var spec = TransitionEngine.Resolve(clip.TransitionInType);
                // Linear progress from 0 at t=0 to 1 at the end of the transition, clamped at both
                // ends. The easing function then reshapes it.
                var linearProg = $"min(1.0, max(0.0, {timeExpr}/{durStr}))";
                var prog = TransitionEasing.ToFFmpeg(spec.Easing, linearProg);

                if (spec.MovesScale)
                {
                    // Scale grows from ScaleFrom to 1 as the eased progress goes from 0 to 1. For
                    // example, with ScaleFrom 0.8 the factor is 0.8 at t=0 and 1.0 at the end. It
                    // is later multiplied into the keyframed scale.
                    scaleLeadExpr = $"if(lt({timeExpr},{durStr}), {spec.ScaleFrom.ToString(CultureInfo.InvariantCulture)}+({(1.0 - spec.ScaleFrom).ToString(CultureInfo.InvariantCulture)})*{prog}, 1.0)";
                }

                if (spec.Rotates)
                {
                    // Rotation starts at the spec's signed angle in degrees and unwinds to 0 as
                    // the progress reaches 1.
                    rotLeadExpr = $"if(lt({timeExpr},{durStr}), {(spec.Rotation < 0 ? "-1.0" : "1.0")}*(1.0-{prog})*{Math.Abs(spec.Rotation).ToString(CultureInfo.InvariantCulture)}, 0.0)";
                }

                // Slide offsets are only built for non-overlay clips. Travel is a fraction of the
                // frame width for X and of the frame height for Y.
                if (spec.MovesPosition && Math.Abs(spec.Travel) > 0.001 && !isOverlay)
                {
                    // X offset: shift clip off-frame, easing it back in
                    if (spec.DirX != 0)
                    {
                        string dirXStr = (-spec.DirX).ToString(CultureInfo.InvariantCulture);
                        double travelVal = spec.Travel;
                        // The start offset is the opposite of DirX. For example, with DirX 1,
                        // Travel 1 and w 1920, X starts at -1920 px and eases to 0. Because the
                        // crop below subtracts this offset, a negative value places the picture to
                        // the left.
                        posXLeadExpr = $"if(lt({timeExpr},{durStr}), ({dirXStr})*(1.0-{prog})*{w}*{travelVal.ToString(CultureInfo.InvariantCulture)}, 0.0)";
                    }

                    // Y offset: shift clip off-frame, easing it back in
                    if (spec.DirY != 0)
                    {
                        string dirYStr = (-spec.DirY).ToString(CultureInfo.InvariantCulture);
                        double travelVal = spec.Travel;
                        posYLeadExpr = $"if(lt({timeExpr},{durStr}), ({dirYStr})*(1.0-{prog})*{h}*{travelVal.ToString(CultureInfo.InvariantCulture)}, 0.0)";
                    }
                }

                // The shake amplitude is in pixels. It uses the un-eased linear progress, and the
                // 150 rad/s sine and cosine make a fast circular jitter.
                if (spec.Shake > 0.001)
                {
                    double shakeVal = spec.Shake;
                    // Linear decay of shake
                    shakeXLeadExpr = $"if(lt({timeExpr},{durStr}), sin({timeExpr}*150.0)*{shakeVal.ToString(CultureInfo.InvariantCulture)}*(1.0-{linearProg}), 0.0)";
                    shakeYLeadExpr = $"if(lt({timeExpr},{durStr}), cos({timeExpr}*150.0)*{shakeVal.ToString(CultureInfo.InvariantCulture)}*(1.0-{linearProg}), 0.0)";
                }

                if (spec.Blurs)
                {
                    blurSigmaLead = spec.Blur;
                    // The start blur lasts as long as the transition but never longer than the
                    // clip.
                    blurDurLead = Math.Min(dur, clip.DurationSeconds);
                }
            }

            string posXTrailExpr = null;
            string posYTrailExpr = null;
            string shakeXTrailExpr = null;
            string shakeYTrailExpr = null;
            string scaleTrailExpr = null;
            string rotTrailExpr = null;
            double blurSigmaTrail = 0;
            double blurDurTrail = 0;
            double blurStartTrail = 0;

            // Outro motion: each expression applies only after outStart (the clip duration minus
            // the transition duration, at least 0). It runs through the intro effect's values in
            // reverse, ending at the transformed state.
            if (!suppressTransitionMotion && TransitionEngine.IsActive(clip.TransitionOutType, clip.TransitionOutDuration))
            {
                double dur = clip.TransitionOutDuration;
                string durStr = dur.ToString(CultureInfo.InvariantCulture);
                string outStartStr = Math.Max(0, clip.DurationSeconds - dur).ToString(CultureInfo.InvariantCulture);
                var spec = TransitionEngine.Resolve(clip.TransitionOutType);
                // Here the linear progress falls from 1 at outStart to 0 at the clip end. For
                // example, on a 10 s clip with a 1 s outro, t=9.5 gives 0.5.
                var linearProg = $"min(1.0, max(0.0, ({clip.DurationSeconds.ToString(CultureInfo.InvariantCulture)}-{timeExpr})/{durStr}))";
                var prog = TransitionEasing.ToFFmpeg(spec.Easing, linearProg);

                if (spec.MovesScale)
                {
                    // With the falling progress, scale goes from 1 at outStart to ScaleFrom at the
                    // clip end.
                    scaleTrailExpr = $"if(gt({timeExpr},{outStartStr}), {spec.ScaleFrom.ToString(CultureInfo.InvariantCulture)}+({(1.0 - spec.ScaleFrom).ToString(CultureInfo.InvariantCulture)})*{prog}, 1.0)";
                }

                if (spec.Rotates)
                {
                    // The sign is the opposite of the intro's. Because (1-prog) grows from 0 to 1,
                    // the clip turns away from 0 by the spec's angle, in the other direction from
                    // the intro.
                    rotTrailExpr = $"if(gt({timeExpr},{outStartStr}), {(spec.Rotation < 0 ? "1.0" : "-1.0")}*(1.0-{prog})*{Math.Abs(spec.Rotation).ToString(CultureInfo.InvariantCulture)}, 0.0)";
                }

                if (spec.MovesPosition && Math.Abs(spec.Travel) > 0.001 && !isOverlay)
                {
                    // Trail out X shift off-frame
                    if (spec.DirX != 0)
                    {
                        string dirXStr = spec.DirX.ToString(CultureInfo.InvariantCulture);
                        double travelVal = spec.Travel;
                        // The outro offset uses DirX itself, not its opposite. For example, with
                        // DirX 1, Travel 1 and w 1920, X moves from 0 at outStart to 1920 px at
                        // the clip end.
                        posXTrailExpr = $"if(gt({timeExpr},{outStartStr}), ({dirXStr})*(1.0-{prog})*{w}*{travelVal.ToString(CultureInfo.InvariantCulture)}, 0.0)";
                    }

                    // Trail out Y shift off-frame
                    if (spec.DirY != 0)
                    {
                        string dirYStr = spec.DirY.ToString(CultureInfo.InvariantCulture);
                        double travelVal = spec.Travel;
                        posYTrailExpr = $"if(gt({timeExpr},{outStartStr}), ({dirYStr})*(1.0-{prog})*{h}*{travelVal.ToString(CultureInfo.InvariantCulture)}, 0.0)";
                    }
                }

                // The same jitter as the intro, but the amplitude grows from 0 at outStart to its
                // full value at the clip end, because 1-linearProg rises there.
                if (spec.Shake > 0.001)
                {
                    double shakeVal = spec.Shake;
                    shakeXTrailExpr = $"if(gt({timeExpr},{outStartStr}), sin({timeExpr}*150.0)*{shakeVal.ToString(CultureInfo.InvariantCulture)}*(1.0-{linearProg}), 0.0)";
                    shakeYTrailExpr = $"if(gt({timeExpr},{outStartStr}), cos({timeExpr}*150.0)*{shakeVal.ToString(CultureInfo.InvariantCulture)}*(1.0-{linearProg}), 0.0)";
                }

                if (spec.Blurs)
                {
                    blurSigmaTrail = spec.Blur;
                    blurDurTrail = Math.Min(dur, clip.DurationSeconds);
                    // The end blur covers the last part of the clip. For example, a 10 s clip with
                    // a 0.8 s outro starts blurring at 9.2 s.
                    blurStartTrail = Math.Max(0, clip.DurationSeconds - blurDurTrail);
                }
            }

            // Build filters for rotation
            string rotProp = clip.Track == "T1" ? "TextRotation" : "Rotation";
            // The base rotation follows the opacity rule: T1 uses TextRotation, and other tracks
            // use Rotation unless it is 0, in which case they use TextRotation.
            double baseRot = clip.Track == "T1" ? clip.TextRotation : (clip.Rotation != 0 ? clip.Rotation : clip.TextRotation);
            bool hasRotKeyframes = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == rotProp);
            // The expression is built even when nothing rotates. The last argument names the other
            // rotation property for the keyframe builder, and the intro and outro angles are added
            // to the keyframed value.
            string rotExpr = BuildFFmpegKeyframeExpression(clip.Keyframes, rotProp, baseRot, 1.0, timeExpr, rotProp == "Rotation" ? "TextRotation" : "Rotation");
            if (!string.IsNullOrEmpty(rotLeadExpr)) rotExpr = $"({rotExpr})+({rotLeadExpr})";
            if (!string.IsNullOrEmpty(rotTrailExpr)) rotExpr = $"({rotExpr})+({rotTrailExpr})";

            // The rotate pass is needed when there are keyframes, a base angle above 0.01°, or any
            // transition rotation.
            bool hasRotation = hasRotKeyframes || Math.Abs(baseRot) > 0.01 || !string.IsNullOrEmpty(rotLeadExpr) || !string.IsNullOrEmpty(rotTrailExpr);

            // Build filters for scale
            double baseScale = clip.Scale;
            double posX = clip.TextPositionX;
            double posY = clip.TextPositionY;

            bool hasScaleKeyframes = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Scale");
            bool hasPosXKeyframes = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "PositionX" || k.Property == "TextPositionX");
            bool hasPosYKeyframes = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "PositionY" || k.Property == "TextPositionY");

            // The keyframed scale is percent-based (factor 0.01). The transition factors multiply
            // it, so keyframes and transitions combine.
            string scaleExpr = BuildFFmpegKeyframeExpression(clip.Keyframes, "Scale", baseScale, 0.01, timeExpr, null);
            if (!string.IsNullOrEmpty(scaleLeadExpr)) scaleExpr = $"({scaleExpr})*({scaleLeadExpr})";
            if (!string.IsNullOrEmpty(scaleTrailExpr)) scaleExpr = $"({scaleExpr})*({scaleTrailExpr})";

            // The scale pass is skipped only when the scale is 100% with no keyframes and no
            // transition scale.
            bool hasScale = hasScaleKeyframes || Math.Abs(baseScale - 100.0) > 0.01 || !string.IsNullOrEmpty(scaleLeadExpr) || !string.IsNullOrEmpty(scaleTrailExpr);

            // Calculate compositing offset expressions in pixels
            string posXExprRaw = BuildFFmpegKeyframeExpression(clip.Keyframes, "PositionX", posX, 1.0, timeExpr, "TextPositionX");
            // Position values are converted to pixels at w/800. For example, posX 100 at w 1920
            // gives 240 px.
            string posXExpr = $"({posXExprRaw})*{w}/800";
            if (!string.IsNullOrEmpty(posXLeadExpr)) posXExpr = $"({posXExpr})+({posXLeadExpr})";
            if (!string.IsNullOrEmpty(posXTrailExpr)) posXExpr = $"({posXExpr})+({posXTrailExpr})";
            // Shake is added on top of the keyframed and sliding offsets, so it moves with them.
            if (!string.IsNullOrEmpty(shakeXLeadExpr)) posXExpr = $"({posXExpr})+({shakeXLeadExpr})";
            if (!string.IsNullOrEmpty(shakeXTrailExpr)) posXExpr = $"({posXExpr})+({shakeXTrailExpr})";

            string posYExprRaw = BuildFFmpegKeyframeExpression(clip.Keyframes, "PositionY", posY, 1.0, timeExpr, "TextPositionY");
            string posYExpr = $"({posYExprRaw})*{w}/800";
            if (!string.IsNullOrEmpty(posYLeadExpr)) posYExpr = $"({posYExpr})+({posYLeadExpr})";
            if (!string.IsNullOrEmpty(posYTrailExpr)) posYExpr = $"({posYExpr})+({posYTrailExpr})";
            if (!string.IsNullOrEmpty(shakeYLeadExpr)) posYExpr = $"({posYExpr})+({shakeYLeadExpr})";
            if (!string.IsNullOrEmpty(shakeYTrailExpr)) posYExpr = $"({posYExpr})+({shakeYTrailExpr})";

            // Any keyframe, base offset above 0.01, slide or shake counts as a position offset.
            bool hasPositionOffset = hasPosXKeyframes || hasPosYKeyframes || Math.Abs(posX) > 0.01 || Math.Abs(posY) > 0.01
                                    || !string.IsNullOrEmpty(posXLeadExpr) || !string.IsNullOrEmpty(posXTrailExpr)
                                    || !string.IsNullOrEmpty(posYLeadExpr) || !string.IsNullOrEmpty(posYTrailExpr)
                                    || !string.IsNullOrEmpty(shakeXLeadExpr) || !string.IsNullOrEmpty(shakeXTrailExpr)
                                    || !string.IsNullOrEmpty(shakeYLeadExpr) || !string.IsNullOrEmpty(shakeYTrailExpr);

            // Non-overlay path: the clip is fitted to the frame first, and rotation, scale or
            // offset and blur then work on a fixed w×h image.
            if (!isOverlay)
            {
                // Ensure even dimensions for source videos and resize to the target size
                filters.Add($"scale={w}:{h}:force_original_aspect_ratio=decrease:flags=lanczos,scale=trunc(iw/2)*2:trunc(ih/2)*2,pad={w}:{h}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black,setsar=1");

                if (hasRotation)
                {
                    // Rotation runs in rgb24 with a black fill, keeps the output at w×h and
                    // converts degrees to radians. It then returns to yuv420p for the filters that
                    // follow.
                    filters.Add($"format=rgb24,rotate='({rotExpr})*3.14159/180':c=black:ow={w}:oh={h},format=yuv420p");
                }

                if (hasScale || hasPositionOffset)
                {
                    // Any time-varying scale or offset needs per-frame expressions. Otherwise a
                    // cheaper path with precomputed whole-number sizes is used.
                    if (hasScaleKeyframes || hasPosXKeyframes || hasPosYKeyframes || !string.IsNullOrEmpty(scaleLeadExpr) || !string.IsNullOrEmpty(scaleTrailExpr) || !string.IsNullOrEmpty(posXLeadExpr) || !string.IsNullOrEmpty(posXTrailExpr) || !string.IsNullOrEmpty(posYLeadExpr) || !string.IsNullOrEmpty(posYTrailExpr) || !string.IsNullOrEmpty(shakeXLeadExpr) || !string.IsNullOrEmpty(shakeXTrailExpr) || !string.IsNullOrEmpty(shakeYLeadExpr) || !string.IsNullOrEmpty(shakeYTrailExpr))
                    {
                        // The 4× canvas gives room for scales up to 400% and large offsets while
                        // the crop stays the same size.
                        int wPad = w * 4;
                        int hPad = h * 4;

                        if (hasScale)
                        {
                            // Each frame's scale is rounded down to even, kept at least 16 pixels,
                            // and capped at 4× the frame, so it always fits the 4× pad.
                            filters.Add($"scale=w='min({w}*4, max(16, trunc({w}*({scaleExpr})/2)*2))':h='min({h}*4, max(16, trunc({h}*({scaleExpr})/2)*2))':flags=lanczos:eval=frame");
                        }

                        filters.Add($"pad={wPad}:{hPad}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black");
                        // The crop takes a w×h window from the canvas centre, moved against the
                        // offset and clamped to the canvas. For example, at w 1920 the centre is
                        // (7680−1920)/2 = 2880, and an offset of 240 gives x 2640.
                        filters.Add($"crop={w}:{h}:x='trunc(clip((in_w-{w})/2-({posXExpr}), 0, in_w-{w})/2)*2':y='trunc(clip((in_h-{h})/2-({posYExpr}), 0, in_h-{h})/2)*2'");
                    }
                    else
                    {
                        // The constant case: sizes are rounded to even and floored at 16. For
                        // example, Scale 150 at 1920×1080 gives 2880×1620.
                        double scaleVal = baseScale / 100.0;
                        int sw = Math.Max(16, (int)Math.Round(w * scaleVal / 2.0) * 2);
                        int sh = Math.Max(16, (int)Math.Round(h * scaleVal / 2.0) * 2);
                        int xOff = (int)Math.Round(posX * w / 800.0);
                        int yOff = (int)Math.Round(posY * w / 800.0);
                        // The canvas is the larger of the scaled size and the frame, plus two
                        // frames of margin. For example, 2880 + 3840 = 6720.
                        int canvasW = Math.Max(sw, w) + w * 2;
                        int canvasH = Math.Max(sh, h) + h * 2;
                        // The crop x is the canvas centre minus the pixel offset, rounded down to
                        // even by integer division. For example, (6720−1920)/2 = 2400, and with
                        // xOff 240 this gives 2160.
                        int cx = Math.Clamp(((canvasW - w) / 2 - xOff) / 2 * 2, 0, (canvasW - w) / 2 * 2);
                        int cy = Math.Clamp(((canvasH - h) / 2 - yOff) / 2 * 2, 0, (canvasH - h) / 2 * 2);
                        filters.Add($"scale={sw}:{sh}:flags=lanczos,pad={canvasW}:{canvasH}:trunc((ow-iw)/4)*2:trunc((oh-ih)/4)*2:color=black,crop={w}:{h}:{cx}:{cy}");
                    }
                }

                // When both ends blur with the same sigma, one gblur is used. The two conditions
                // are added together as a logical OR. For example, a 10 s clip gives
                // enable='lt(t,0.5)+gte(t,9.2)'.
                if (blurSigmaLead > 0.01 && blurDurLead > 0.01 && blurSigmaTrail > 0.01 && blurDurTrail > 0.01 && Math.Abs(blurSigmaLead - blurSigmaTrail) < 0.001)
                {
                    string blurDurStrLead = blurDurLead.ToString("0.###", CultureInfo.InvariantCulture);
                    string blurStartTrailStr = blurStartTrail.ToString("0.###", CultureInfo.InvariantCulture);
                    string blurSigmaStr = blurSigmaLead.ToString("0.###", CultureInfo.InvariantCulture);
                    filters.Add($"gblur=sigma={blurSigmaStr}:steps=1:enable='lt({timeExpr},{blurDurStrLead})+gte({timeExpr},{blurStartTrailStr})'");
                }
                else
                {
                    // Otherwise each end gets its own gblur with its own sigma and time window.
                    if (blurSigmaLead > 0.01 && blurDurLead > 0.01)
                    {
                        string blurDurStrLead = blurDurLead.ToString("0.###", CultureInfo.InvariantCulture);
                        string blurSigmaStr = blurSigmaLead.ToString("0.###", CultureInfo.InvariantCulture);
                        filters.Add($"gblur=sigma={blurSigmaStr}:steps=1:enable='lt({timeExpr},{blurDurStrLead})'");
                    }

                    if (blurSigmaTrail > 0.01 && blurDurTrail > 0.01)
                    {
                        string blurStartTrailStr = blurStartTrail.ToString("0.###", CultureInfo.InvariantCulture);
                        string blurSigmaStr = blurSigmaTrail.ToString("0.###", CultureInfo.InvariantCulture);
                        filters.Add($"gblur=sigma={blurSigmaStr}:steps=1:enable='gte({timeExpr},{blurStartTrailStr})'");
                    }
                }

                // The chain ends in square pixels and yuv420p, whatever the filters before it did.
                filters.Add("setsar=1,format=yuv420p");
            }
            else
            {
                // Overlay: apply scale and rotation
                if (hasScale)
                {
                    // Overlays scale from their own input size (iw, ih) instead of the frame size.
                    // The same 16-pixel minimum and 4× cap apply.
                    filters.Add($"scale=w='min({w}*4, max(16, trunc(iw*({scaleExpr})/2)*2))':h='min({h}*4, max(16, trunc(ih*({scaleExpr})/2)*2))':flags=lanczos:eval=frame");
                }

                if (hasRotation)
                {
                    // c=none leaves the rotated corners transparent instead of black, and rgba is
                    // kept for compositing.
                    filters.Add($"format=rgba,rotate='({rotExpr})*3.14159/180':c=none:ow={w}:oh={h},format=rgba");
                }
            }

            // A clip with no settings produces no chain, so the caller gets null instead of an
            // empty string.
            if (filters.Count == 0) return null;
            return string.Join(",", filters);
        }

        /// <summary>
        /// Resolves a colour name to a brush, and returns the default for null, empty or
        /// unparseable input.
        /// </summary>
        private System.Windows.Media.Brush GetBrushFromColorName(string? colorName, System.Windows.Media.Brush defaultBrush)
        {
            if (string.IsNullOrEmpty(colorName)) return defaultBrush;
            // Matching ignores case for the ten listed names. For example, "RED" gives
            // Brushes.Red.
            string name = colorName.ToLower();
            switch (name)
            {
                case "white": return System.Windows.Media.Brushes.White;
                case "black": return System.Windows.Media.Brushes.Black;
                case "red": return System.Windows.Media.Brushes.Red;
                case "green": return System.Windows.Media.Brushes.Green;
                case "blue": return System.Windows.Media.Brushes.Blue;
                case "yellow": return System.Windows.Media.Brushes.Yellow;
                case "orange": return System.Windows.Media.Brushes.Orange;
                case "purple": return System.Windows.Media.Brushes.Purple;
                case "pink": return System.Windows.Media.Brushes.Pink;
                case "cyan": return System.Windows.Media.Brushes.Cyan;
                default:
                    try
                    {
                        // Any other string, such as a hex value, goes to BrushConverter. If it
                        // throws or returns no brush, the default is used.
                        var bc = new System.Windows.Media.BrushConverter();
                        return (bc.ConvertFromString(colorName) as System.Windows.Media.Brush) ?? defaultBrush;
                    }
                    catch { return defaultBrush; }
            }
        }

        /// <summary>
        /// Draws one text clip onto a transparent width×height image and writes it as a PNG in
        /// tempDir. It returns the file path.
        /// </summary>
        private string RenderTextClipToPng(TimelineClip clip, int width, int height, string tempDir, int index)
        {
            // The index is padded to three digits. For example, index 7 gives
            // text_overlay_007.png.
            string pngPath = System.IO.Path.Combine(tempDir, $"text_overlay_{index:D3}.png");
            // Invoke blocks until the delegate finishes on the dispatcher thread, so the PNG
            // exists on disk before the path is returned.
            this.Dispatcher.Invoke(() =>
            {
                // The bitmap has the output size at 96 DPI with premultiplied BGRA, so untouched
                // pixels stay transparent.
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                // Draw completely transparent background for each clip overlay
                var canvas = new System.Windows.Controls.Canvas
                {
                    Width = width,
                    Height = height,
                    Background = System.Windows.Media.Brushes.Transparent
                };

                // 1. Apply rotation and scale transform on the border
                var textTransform = new System.Windows.Media.TransformGroup();
                // Rotation is added before scale, and each is only added when it differs from
                // neutral by more than 1e-4.
                if (Math.Abs(clip.TextRotation) > 1e-4)
                    textTransform.Children.Add(new System.Windows.Media.RotateTransform(clip.TextRotation));
                if (Math.Abs(clip.Scale - 100.0) > 1e-4)
                    textTransform.Children.Add(new System.Windows.Media.ScaleTransform(clip.Scale / 100.0, clip.Scale / 100.0));

                // 2. Build the text visual
                System.Windows.Controls.Border outerBorder;
                System.Windows.Controls.TextBlock textBlock;

                var anim = TextAnimationEngine.Resolve(clip.TextLoopAnimation);
                // Both branches wrap the text in the same rounded, padded border, with the clip's
                // opacity and the transform applied about the centre. They differ only in the text
                // element class.
                if (anim.Kind == TextAnimKind.Typewriter)
                {
                    var bg = new System.Windows.Controls.Border
                    {
                        Background = clip.TextBackgroundColor != null ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(clip.TextBackgroundColor!)) : System.Windows.Media.Brushes.Transparent,
                        CornerRadius = new System.Windows.CornerRadius(8),
                        Padding = new System.Windows.Thickness(15, 10, 15, 10),
                        Opacity = clip.TextOpacity / 100.0,
                        RenderTransform = textTransform,
                        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                        Tag = "PreviewTextOverlay"
                    };

                    textBlock = new System.Windows.Controls.TextBlock
                    {
                        Text = clip.Name,
                        FontFamily = new System.Windows.Media.FontFamily(clip.TextFontFamily),
                        FontSize = clip.TextFontSize,
                        Foreground = GetBrushFromColorName(clip.TextColor, System.Windows.Media.Brushes.White),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextAlignment = System.Windows.TextAlignment.Center
                    };

                    // textBlock keeps the inner element so both branches leave the same variables
                    // set.
                    bg.Child = textBlock;
                    outerBorder = bg;
                }
                else
                {
                    var typeText = new PeltaTix.Controls.TypewriterTextBlock
                    {
                        Text = clip.Name,
                        FontFamily = new System.Windows.Media.FontFamily(clip.TextFontFamily),
                        FontSize = clip.TextFontSize,
                        Foreground = GetBrushFromColorName(clip.TextColor, System.Windows.Media.Brushes.White),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextAlignment = System.Windows.TextAlignment.Center,
                        IsTyping = true
                    };

                    textBlock = typeText;

                    var bg = new System.Windows.Controls.Border
                    {
                        Background = clip.TextBackgroundColor != null ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(clip.TextBackgroundColor!)) : System.Windows.Media.Brushes.Transparent,
                        CornerRadius = new System.Windows.CornerRadius(8),
                        Padding = new System.Windows.Thickness(15, 10, 15, 10),
                        Opacity = clip.TextOpacity / 100.0,
                        RenderTransform = textTransform,
                        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                        Tag = "PreviewTextOverlay"
                    };

                    bg.Child = typeText;
                    outerBorder = bg;
                }

                // 3. Apply font metrics and update the border layout
                System.Windows.Documents.TextElement.SetFontFamily(outerBorder, new System.Windows.Media.FontFamily(clip.TextFontFamily));
                System.Windows.Documents.TextElement.SetFontSize(outerBorder, clip.TextFontSize);
                // Inherited font settings are set on the border before the layout pass, so
                // DesiredSize reflects them.
                outerBorder.UpdateLayout();

                // The box is at least 200×60, even when the measured size is smaller.
                double textWidth = Math.Max(200, outerBorder.DesiredSize.Width);
                double textHeight = Math.Max(60, outerBorder.DesiredSize.Height);

                // 4. Enlarge the text box for output widths below 1920
                if (width < 1920)
                {
                    // For example, a 200×60 box becomes 300×90 at widths below 1920. At 1920 and
                    // above it keeps its measured size.
                    textWidth *= 1.5;
                    textHeight *= 1.5;
                }

                // 5. Center the box on the text position offsets
                double centerX = ((clip.TextPositionX + 400.0) / 800.0) * width;
                // TextPositionX spans -400 to 400 across the width, and TextPositionY spans -225
                // to 225 across the height, so 0,0 is the centre. For example, X 200 at width 1280
                // gives centerX 960.
                double centerY = ((clip.TextPositionY + 225.0) / 450.0) * height;
                double left = centerX - textWidth / 2.0;
                double top = centerY - textHeight / 2.0;

                // Fixing the size means Arrange places exactly the computed box.
                outerBorder.Width = textWidth;
                outerBorder.Height = textHeight;
                canvas.Children.Add(outerBorder);

                // Measure and Arrange place the border at left and top on the canvas without a
                // window. Parts that fall outside the bitmap are cut off.
                outerBorder.Measure(new System.Windows.Size(width, height));
                outerBorder.Arrange(new System.Windows.Rect(left, top, (double)textWidth, (double)textHeight));

                // FileMode.Create replaces any earlier file with the same index.
                rtb.Render(canvas);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                using (var fs = new System.IO.FileStream(pngPath, System.IO.FileMode.Create))
                {
                    encoder.Save(fs);
                }
            });
            return pngPath;
        }

        /// <summary>
        /// Delegates to the animated-text renderer, passing the fixed value 30 as its last
        /// argument.
        /// </summary>
        private async Task<string?> RenderTypewriterClipToVideoAsync(TimelineClip clip, int width, int height, string tempDir, int index)
        {
            return await RenderAnimatedTextClipToVideoAsync(clip, width, height, tempDir, index, 30);
        }
    }
}
