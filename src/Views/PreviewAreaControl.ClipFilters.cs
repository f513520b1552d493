/*
 * Turns a timeline clip's settings into what the preview shows. Scale, mirror, rotation and
 * opacity go to the player transforms. Each grading value becomes a tinted or gradient overlay
 * with a computed opacity. A named effect, resolved through EffectEngine, then repaints some of
 * those overlays or requests a blur. The order matters: reset the player effect and overlays,
 * apply transforms, apply the thirteen grading overlays, layer the timed effect on top, then
 * decide whether the HSL/curves/wheels shader may take the player effect. Text clips go to
 * SetTextOverlay instead, and a null clip only resets the preview.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Linq;
using PeltaTix.Models;
using PeltaTix.Services;
using System.Security.Cryptography;
using System.Windows.Media.Effects;

namespace PeltaTix.Views;

public partial class PreviewAreaControl : UserControl
{
    /// <summary>
    /// A negative playheadSeconds, including the default -1, means the current playhead is fetched
    /// later. That time only matters for the effect timing window. Grading and transforms depend on
    /// the clip alone.
    /// </summary>
    public void ApplyClipFilters(TimelineClip? clip, double playheadSeconds = -1)
    {
        // Maps a signed tint component to a byte centred on mid grey: 128 + shift × 400, clamped
        // to 0..255. Shift 0.1 gives 168, shift 0 gives 128, and shift -0.5 gives -72, which
        // clamps to 0.
        byte Ch(double shift) => (byte)Math.Clamp(128d + shift * 400d, 0, 255);

        // Only hides the overlay and leaves its Background and Opacity as they were. Later steps
        // must set those again before making it visible. A null overlay is skipped.
        static void ClearEffectOverlay(UIElement? overlay)
        {
            if (overlay != null)
                overlay.Visibility = Visibility.Collapsed;
        }

        // Determine if it's a Text asset scratch track (T1, T2, T3)
        bool isTextAsset = clip != null && (clip.Track.StartsWith("T") || clip.IsAnimatedText);
        // A clip counts as text when its Track name starts with "T" or it is flagged as animated
        // text. Such clips take the text path and return before any grading, effect or shader
        // work. A null clip is never treated as text, so it falls through to the reset below.
        if (isTextAsset)
        {
            SetTextOverlay(clip!, playheadSeconds);
            return;
        }

        // With no clip, transforms and player opacity go back to identity and all grading overlays
        // are hidden. Nothing else runs.
        if (clip == null)
        {
            // Reset filters to default on the main PreviewPlayer
            if (PlayerScale != null)
            {
                // Scale 1.0 with a positive ScaleX also undoes any mirror from a previous clip.
                PlayerScale.ScaleX = 1.0;
                PlayerScale.ScaleY = 1.0;
            }
            if (PlayerRotation != null)
            {
                PlayerRotation.Angle = 0.0;
            }
            PreviewPlayer.Opacity = 1.0;

            // The overlays are only collapsed here. Their brushes and opacities stay from the last
            // clip until a later call assigns them again.
            ClearEffectOverlay(ColorOverlay);
            ClearEffectOverlay(ExposureOverlay);
            ClearEffectOverlay(VignetteOverlay);
            ClearEffectOverlay(ContrastOverlay);
            ClearEffectOverlay(SaturationOverlay);
            ClearEffectOverlay(HighlightsOverlay);
            ClearEffectOverlay(ShadowsOverlay);
            ClearEffectOverlay(WhitesOverlay);
            ClearEffectOverlay(BlacksOverlay);
            ClearEffectOverlay(BrillianceOverlay);
            ClearEffectOverlay(ClarityOverlay);
            ClearEffectOverlay(SharpenOverlay);
            ClearEffectOverlay(FadeOverlay);
            return;
        }

        // Clear the player effect and every grading overlay.
        try
        {
            // SetPlayerEffectSafely is only called when an effect is actually attached. Any
            // exception from this reset block is swallowed, so the rest of the method still runs.
            if (PlayerViewportGrid.Effect != null)
            {
                SetPlayerEffectSafely(null);
            }
            // All overlays start hidden so that nothing from a previously shown clip lingers. Each
            // grading section below then decides visibility from this clip alone.
            ClearEffectOverlay(ColorOverlay);
            ClearEffectOverlay(ExposureOverlay);
            ClearEffectOverlay(VignetteOverlay);
            ClearEffectOverlay(ContrastOverlay);
            ClearEffectOverlay(SaturationOverlay);
            ClearEffectOverlay(HighlightsOverlay);
            ClearEffectOverlay(ShadowsOverlay);
            ClearEffectOverlay(WhitesOverlay);
            ClearEffectOverlay(BlacksOverlay);
            ClearEffectOverlay(BrillianceOverlay);
            ClearEffectOverlay(ClarityOverlay);
            ClearEffectOverlay(SharpenOverlay);
            ClearEffectOverlay(FadeOverlay);
        }
        catch { }

        // Set scale and rotation on the main PreviewPlayer
        if (PlayerScale != null)
        {
            // Scale is a percentage. 150 gives 1.5, and a mirrored clip gets ScaleX -1.5, which
            // flips horizontally while ScaleY stays 1.5.
            double sFactor = clip.Scale / 100.0;
            PlayerScale.ScaleX = clip.IsMirrored ? -sFactor : sFactor;
            PlayerScale.ScaleY = sFactor;
        }
        if (PlayerRotation != null)
        {
            PlayerRotation.Angle = clip.Rotation;
        }
        // Opacity is also a percentage, so 100 maps to fully opaque and 40 to 0.4.
        PreviewPlayer.Opacity = clip.Opacity / 100.0;

        // 1. Exposure
        if (ExposureOverlay != null)
        {
            // Values within ±0.05 of zero count as neutral and leave the overlay hidden.
            if (Math.Abs(clip.Exposure) < 0.05)
            {
                ExposureOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                ExposureOverlay.Visibility = Visibility.Visible;
                if (clip.Exposure > 0)
                {
                    ExposureOverlay.Background = Brushes.White;
                    // Positive exposure lays white over the image, growing linearly until 5 and
                    // then capping at 0.6. Exposure 2.5 gives 0.3.
                    ExposureOverlay.Opacity = Math.Min(0.6, (clip.Exposure / 5) * 0.6);
                }
                else
                {
                    ExposureOverlay.Background = Brushes.Black;
                    // Negative exposure uses black with a higher 0.8 cap. Exposure -10 gives
                    // min(0.8, 1.6) = 0.8.
                    ExposureOverlay.Opacity = Math.Min(0.8, (Math.Abs(clip.Exposure) / 5) * 0.8);
                }
            }
        }

        // 2. Color: white balance (Temp/Tint) and color wheels
        if (ColorOverlay != null)
        {
            // WheelIntensity is a percentage that scales the combined wheel weights. Offset weighs
            // 0.4, Mid 0.3, Shadows 0.15 and Tint 0.15, so the weights sum to 1.
            double wIntensity = clip.WheelIntensity / 100.0;
            // Example: WheelOffsetR 0.1 with the others zero and intensity 100 gives appliedR =
            // 0.1 × 0.4 × 1 = 0.04.
            double appliedR = (clip.WheelOffsetR * 0.4 + clip.WheelMidR * 0.3 + clip.WheelShadowsR * 0.15 + clip.WheelTintR * 0.15) * wIntensity;
            double appliedG = (clip.WheelOffsetG * 0.4 + clip.WheelMidG * 0.3 + clip.WheelShadowsG * 0.15 + clip.WheelTintG * 0.15) * wIntensity;
            double appliedB = (clip.WheelOffsetB * 0.4 + clip.WheelMidB * 0.3 + clip.WheelShadowsB * 0.15 + clip.WheelTintB * 0.15) * wIntensity;
            double appliedL = (clip.WheelOffsetLuma * 0.4 + clip.WheelMidLuma * 0.3 + clip.WheelShadowsLuma * 0.15 + clip.WheelTintLuma * 0.15) * wIntensity;

            // White balance counts once Temp or Tint reaches 1 in magnitude. Smaller values are
            // treated as zero.
            bool hasWb = Math.Abs(clip.Temp) >= 1.0 || Math.Abs(clip.Tint) >= 1.0;
            // The luma term uses a much larger threshold, 0.5, than the colour channels, 0.005.
            // Luma values are treated as coming on a wider scale than the RGB wheel components.
            bool hasWheels = Math.Abs(appliedR) > 0.005 || Math.Abs(appliedG) > 0.005 || Math.Abs(appliedB) > 0.005 || Math.Abs(appliedL) > 0.5;

            if (!hasWb && !hasWheels)
            {
                ColorOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorOverlay.Visibility = Visibility.Visible;
                // The tint colour starts at mid grey and every adjustment below shifts channels
                // away from 128. The int casts truncate toward zero at each step.
                int r = 128;
                int g = 128;
                int b = 128;

                // Temp
                if (clip.Temp > 0)
                {
                    // Warm temperature pushes red hardest, green half as much, and pulls blue.
                    // Temp 20 gives r 172, g 150, b 108.
                    r += (int)(clip.Temp * 2.2);
                    g += (int)(clip.Temp * 1.1);
                    b -= (int)(clip.Temp * 1.0);
                }
                else if (clip.Temp < 0)
                {
                    // Cool temperature mirrors the warm case with blue pushed hardest. Temp -20
                    // gives b 172, g 144, r 108.
                    b += (int)(Math.Abs(clip.Temp) * 2.2);
                    g += (int)(Math.Abs(clip.Temp) * 0.8);
                    r -= (int)(Math.Abs(clip.Temp) * 1.0);
                }

                // Tint
                if (clip.Tint > 0)
                {
                    // Positive tint adds red and blue and removes green, giving a magenta cast.
                    // Negative tint below does the opposite toward green.
                    r += (int)(clip.Tint * 1.6);
                    b += (int)(clip.Tint * 1.6);
                    g -= (int)(clip.Tint * 1.1);
                }
                else if (clip.Tint < 0)
                {
                    g += (int)(Math.Abs(clip.Tint) * 1.9);
                    r -= (int)(Math.Abs(clip.Tint) * 0.85);
                    b -= (int)(Math.Abs(clip.Tint) * 0.85);
                }

                // Wheel gains and luma lift
                if (hasWheels)
                {
                    // Every channel gets the same luma lift of appliedL × 0.8 on top of its own
                    // gain. appliedR 0.04 adds (int)5.6 = 5 to red when luma is zero.
                    r += (int)(appliedR * 140 + appliedL * 0.8);
                    g += (int)(appliedG * 140 + appliedL * 0.8);
                    b += (int)(appliedB * 140 + appliedL * 0.8);
                }

                // The intermediate ints can leave 0..255, for example Temp 100 pushes red to 348.
                // Clamping here keeps the byte conversion from wrapping.
                byte rByte = (byte)Math.Clamp(r, 0, 255);
                byte gByte = (byte)Math.Clamp(g, 0, 255);
                byte bByte = (byte)Math.Clamp(b, 0, 255);
                ColorOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(rByte, gByte, bByte));
                
                // Overlay opacity follows the strength of the white balance and wheel adjustments
                double techStrength = Math.Max(Math.Abs(clip.Temp), Math.Abs(clip.Tint));
                // Wheel strength is the largest weighted RGB term. Luma adds to the colour itself
                // but not to opacity.
                double wheelStrength = Math.Max(Math.Max(Math.Abs(appliedR), Math.Abs(appliedG)), Math.Abs(appliedB));
                // Opacity is held between 0.12 and 0.72. Temp 20 alone gives 0.2 × 0.6 = 0.12.
                // Temp 50 gives 0.3. A wheel strength of 1.0 with Temp 100 would reach 1.02 and be
                // capped at 0.72.
                double dynamicOpacity = Math.Clamp((techStrength / 100.0) * 0.6 + (wheelStrength * 0.42), 0.12, 0.72);
                ColorOverlay.Opacity = dynamicOpacity;
            }
        }

        // 3. Vignette (-100..100)
        if (VignetteOverlay != null)
        {
            // Positive vignette darkens the edges with a black ring. Negative vignette uses the
            // same gradient shape in white to brighten them.
            if (Math.Abs(clip.Vignette) < 1.0)
            {
                VignetteOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                VignetteOverlay.Visibility = Visibility.Visible;
                if (clip.Vignette > 0)
                {
                    // The ring stays fully transparent out to 20% of the radius. It then ramps to
                    // alpha 204 at the edge, and RadiusX/RadiusY of 0.75 extend it past the
                    // element's bounds.
                    VignetteOverlay.Background = new RadialGradientBrush
                    {
                        Center = new System.Windows.Point(0.5, 0.5),
                        RadiusX = 0.75,
                        RadiusY = 0.75,
                        GradientOrigin = new System.Windows.Point(0.5, 0.5)
                    };
                    ((RadialGradientBrush)VignetteOverlay.Background).GradientStops = new GradientStopCollection
                    {
                        new GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 0.2),
                        new GradientStop(System.Windows.Media.Color.FromArgb(204, 0, 0, 0), 1.0)
                    };
                    // Opacity tracks the slider as a fraction of 100 with a 0.95 ceiling. Vignette
                    // 50 gives 0.5, and 100 gives 0.95.
                    VignetteOverlay.Opacity = Math.Min(0.95, clip.Vignette / 100.0);
                }
                else
                {
                    VignetteOverlay.Background = new RadialGradientBrush
                    {
                        Center = new System.Windows.Point(0.5, 0.5),
                        RadiusX = 0.75,
                        RadiusY = 0.75,
                        GradientOrigin = new System.Windows.Point(0.5, 0.5)
                    };
                    ((RadialGradientBrush)VignetteOverlay.Background).GradientStops = new GradientStopCollection
                    {
                        new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.2),
                        new GradientStop(System.Windows.Media.Color.FromArgb(204, 255, 255, 255), 1.0)
                    };
                    VignetteOverlay.Opacity = Math.Min(0.95, Math.Abs(clip.Vignette) / 100.0);
                }
            }
        }

        // 4. Contrast (-100..100)
        if (ContrastOverlay != null)
        {
            // Lower contrast is faked with a flat grey wash. Higher contrast uses a radial
            // gradient that keeps the centre clear and darkens toward the edges.
            if (Math.Abs(clip.Contrast) < 1.0)
            {
                ContrastOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                ContrastOverlay.Visibility = Visibility.Visible;
                if (clip.Contrast < 0)
                {
                    // Fade: 50% grey
                    ContrastOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128));
                    // Contrast -60 gives 0.6 × 0.5 = 0.3. The grey never exceeds half opacity.
                    ContrastOverlay.Opacity = Math.Clamp(Math.Abs(clip.Contrast) / 100.0 * 0.5, 0.0, 0.5);
                }
                else
                {
                    // Pop: focus inner contrast
                    ContrastOverlay.Background = new RadialGradientBrush
                    {
                        Center = new System.Windows.Point(0.5, 0.5),
                        RadiusX = 0.85,
                        RadiusY = 0.85
                    };
                    ((RadialGradientBrush)ContrastOverlay.Background).GradientStops = new GradientStopCollection
                    {
                        new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.0),
                        new GradientStop(System.Windows.Media.Color.FromArgb((byte)Math.Clamp(clip.Contrast * 1.5, 20, 220), 0, 0, 0), 1.0)
                    };
                    // The gradient's edge alpha is Contrast × 1.5, clamped to 20..220. The whole
                    // overlay's opacity is scaled to 0.05..0.65. Contrast 40 gives edge alpha 60
                    // and opacity 0.26.
                    ContrastOverlay.Opacity = Math.Clamp(clip.Contrast / 100.0 * 0.65, 0.05, 0.65);
                }
            }
        }

        // 5. Saturation (default 100)
        if (SaturationOverlay != null)
        {
            // Saturation is centred on 100, so anything from 99.01 to 100.99 counts as unchanged.
            if (Math.Abs(clip.Saturation - 100.0) < 1.0)
            {
                SaturationOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                SaturationOverlay.Visibility = Visibility.Visible;
                // At 5 or below the image is nearly covered by grey at 0.95 to approximate
                // monochrome.
                if (clip.Saturation <= 5.0)
                {
                    // Monochrome
                    SaturationOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128));
                    SaturationOverlay.Opacity = 0.95;
                }
                else if (clip.Saturation < 100.0)
                {
                    // Desaturate down to 0
                    double fraction = (100.0 - clip.Saturation) / 100.0;
                    SaturationOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128));
                    // Between 5 and 100 the grey grows with the distance from 100. Saturation 40
                    // gives fraction 0.6 and opacity 0.51.
                    SaturationOverlay.Opacity = Math.Clamp(fraction * 0.85, 0.0, 0.9);
                }
                else
                {
                    // Vibrance
                    double fraction = (clip.Saturation - 100.0) / 100.0;
                    SaturationOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 210, 80));
                    // Above 100 a warm yellow wash stands in for added vibrance, held to 0.4.
                    // Saturation 150 gives 0.15, and 300 would give 0.6, capped at 0.4.
                    SaturationOverlay.Opacity = Math.Clamp(fraction * 0.3, 0.0, 0.4);
                }
            }
        }

        // 6. Highlights (-100..100)
        if (HighlightsOverlay != null)
        {
            // Highlights, Shadows, Whites, Blacks and Brilliance follow one pattern below. There
            // is a dead zone under 1. A brighter or darker flat colour is chosen by sign, with
            // opacity linear in |value|/100 up to a per-slider cap. Highlights 50 gives white at
            // 0.175.
            if (Math.Abs(clip.Highlights) < 1.0)
            {
                HighlightsOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                HighlightsOverlay.Visibility = Visibility.Visible;
                if (clip.Highlights > 0)
                {
                    HighlightsOverlay.Background = Brushes.White;
                    HighlightsOverlay.Opacity = Math.Min(0.35, (clip.Highlights / 100.0) * 0.35);
                }
                else
                {
                    HighlightsOverlay.Background = Brushes.Black;
                    HighlightsOverlay.Opacity = Math.Min(0.4, (Math.Abs(clip.Highlights) / 100.0) * 0.4);
                }
            }
        }

        // 7. Shadows (-100..100)
        if (ShadowsOverlay != null)
        {
            // Shadows lift with light grey capped at 0.3, and crush with near-black capped at 0.5.
            // Shadows -100 gives 0.5.
            if (Math.Abs(clip.Shadows) < 1.0)
            {
                ShadowsOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                ShadowsOverlay.Visibility = Visibility.Visible;
                if (clip.Shadows > 0)
                {
                    ShadowsOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
                    ShadowsOverlay.Opacity = Math.Min(0.3, (clip.Shadows / 100.0) * 0.3);
                }
                else
                {
                    ShadowsOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 15, 15));
                    ShadowsOverlay.Opacity = Math.Min(0.5, (Math.Abs(clip.Shadows) / 100.0) * 0.5);
                }
            }
        }

        // 8. Whites (-100..100)
        if (WhitesOverlay != null)
        {
            // Whites use pure white or black, with slightly different caps for each direction: 0.4
            // and 0.45.
            if (Math.Abs(clip.Whites) < 1.0)
            {
                WhitesOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                WhitesOverlay.Visibility = Visibility.Visible;
                if (clip.Whites > 0)
                {
                    WhitesOverlay.Background = Brushes.White;
                    WhitesOverlay.Opacity = Math.Min(0.4, (clip.Whites / 100.0) * 0.4);
                }
                else
                {
                    WhitesOverlay.Background = Brushes.Black;
                    WhitesOverlay.Opacity = Math.Min(0.45, (Math.Abs(clip.Whites) / 100.0) * 0.45);
                }
            }
        }

        // 9. Blacks (-100..100)
        if (BlacksOverlay != null)
        {
            // Raising blacks washes in dark grey (40,40,40) rather than white. This lifts the
            // darkest tones only a little, capped at 0.35.
            if (Math.Abs(clip.Blacks) < 1.0)
            {
                BlacksOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                BlacksOverlay.Visibility = Visibility.Visible;
                if (clip.Blacks > 0)
                {
                    BlacksOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40));
                    BlacksOverlay.Opacity = Math.Min(0.35, (clip.Blacks / 100.0) * 0.35);
                }
                else
                {
                    BlacksOverlay.Background = Brushes.Black;
                    BlacksOverlay.Opacity = Math.Min(0.55, (Math.Abs(clip.Blacks) / 100.0) * 0.55);
                }
            }
        }

        // 10. Brilliance (-100..100)
        if (BrillianceOverlay != null)
        {
            // Brilliance uses a warm off-white when positive and a bluish near-black when
            // negative. Its caps, 0.25 and 0.4, are the smallest of the tonal sliders.
            if (Math.Abs(clip.Brilliance) < 1.0)
            {
                BrillianceOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                BrillianceOverlay.Visibility = Visibility.Visible;
                if (clip.Brilliance > 0)
                {
                    BrillianceOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 245, 230));
                    BrillianceOverlay.Opacity = Math.Min(0.25, (clip.Brilliance / 100.0) * 0.25);
                }
                else
                {
                    BrillianceOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 20, 25));
                    BrillianceOverlay.Opacity = Math.Min(0.4, (Math.Abs(clip.Brilliance) / 100.0) * 0.4);
                }
            }
        }

        // 11. Clarity (-100..100)
        if (ClarityOverlay != null)
        {
            // Clarity draws the same darkening edge gradient whatever its sign, so only the
            // magnitude matters.
            if (Math.Abs(clip.Clarity) < 1.0)
            {
                ClarityOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                ClarityOverlay.Visibility = Visibility.Visible;
                // The gradient's edge alpha is |Clarity| × 0.9, capped at 100. Clarity -50 gives
                // alpha 45.
                ClarityOverlay.Background = new RadialGradientBrush
                {
                    Center = new System.Windows.Point(0.5, 0.5),
                    RadiusX = 0.70,
                    RadiusY = 0.70
                };
                ((RadialGradientBrush)ClarityOverlay.Background).GradientStops = new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.0),
                    new GradientStop(System.Windows.Media.Color.FromArgb((byte)Math.Min(100, Math.Abs(clip.Clarity) * 0.9), 10, 10, 10), 1.0)
                };
                // Opacity reaches its 0.35 cap at Clarity 35. Beyond that only the edge alpha
                // keeps growing.
                ClarityOverlay.Opacity = Math.Min(0.35, Math.Abs(clip.Clarity) / 100.0);
            }
        }

        // 12. Sharpen (0..100)
        if (SharpenOverlay != null)
        {
            if (Math.Abs(clip.Sharpen) < 1.0)
            {
                SharpenOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                SharpenOverlay.Visibility = Visibility.Visible;
                SharpenOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
                // Sharpen is approximated by a faint white wash. Sharpen 50 gives 0.06, and 100
                // gives the 0.12 cap.
                SharpenOverlay.Opacity = Math.Min(0.12, (clip.Sharpen / 100.0) * 0.12);
            }
        }

        // 13. Fade/Lift (0..100)
        if (FadeOverlay != null)
        {
            if (Math.Abs(clip.Fade) < 1.0)
            {
                FadeOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                FadeOverlay.Visibility = Visibility.Visible;
                FadeOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 60, 60));
                // Fade lifts the image with dark grey (60,60,60). Fade 100 gives the 0.45 cap.
                FadeOverlay.Opacity = Math.Min(0.45, (clip.Fade / 100.0) * 0.45);
            }
        }

        // Called once before any effect or shader is chosen, so each pass starts from no effect on
        // the track players. The blur and HSL calls below then only add what this clip needs.
        ClearEffectsOnAllTrackPlayers();

        // --- NEW EFFECTS SYSTEM INTEGRATION ---
        // Turn off scanlines fallback overlay
        if (ScanlinesOverlay != null)
            ScanlinesOverlay.Visibility = Visibility.Collapsed;

        // The playhead is only looked up when the caller did not supply one.
        if (playheadSeconds < 0)
            playheadSeconds = GetCurrentPlayheadSeconds();

        // Effect timing is measured from the clip's start. A clip at 10 s viewed at playhead 13.5
        // s is at 3.5 s relative.
        double clipRelativePlayhead = playheadSeconds - clip.StartSeconds;
        // A non-null _demoEffectName takes priority over the clip's own EffectName.
        string effectNameValue = _demoEffectName ?? clip.EffectName;
        // The effect must be known to EffectEngine. It must also be in the demo state or inside
        // its window. With EffectStartOffset 2 and EffectDuration 3, relative times 2 to 5
        // inclusive are active, so 3.5 qualifies. EffectDuration -1 keeps it active from the
        // offset onward.
        bool isGraphicsEffectActive = EffectEngine.IsActive(effectNameValue) &&
                                      (_demoEffectName != null ||
                                       (clipRelativePlayhead >= clip.EffectStartOffset &&
                                       (clip.EffectDuration == -1 || clipRelativePlayhead <= (clip.EffectStartOffset + clip.EffectDuration))));

        bool shaderEffectApplied = false;
        if (isGraphicsEffectActive)
        {
            // The resolved spec supplies the effect kind, a strength multiplier and an optional
            // RGB tint.
            EffectSpec spec = EffectEngine.Resolve(effectNameValue);
            double intensityScale = spec.Intensity;
            // Wash repaints ColorOverlay with a flat colour. It replaces whatever white balance or
            // wheel tint the grading step left there. The requested opacity is multiplied by the
            // spec's intensity and clamped to 0..0.95. Sepia's 0.45 at intensity 1.5 becomes
            // 0.675.
            void Wash(byte wr, byte wg, byte wb, double opacity)
            {
                if (ColorOverlay == null) return;
                ColorOverlay.Visibility = Visibility.Visible;
                ColorOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(wr, wg, wb));
                ColorOverlay.Opacity = Math.Clamp(opacity * intensityScale, 0.0, 0.95);
            }

            // Every case below writes to overlays after grading has already set them. Any overlay
            // an effect touches loses its grading appearance for this frame, while untouched
            // overlays keep their grading.
            switch (spec.Kind)
            {
                case EffectKind.Grayscale:
                    if (SaturationOverlay != null) { SaturationOverlay.Visibility = Visibility.Visible; SaturationOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128)); SaturationOverlay.Opacity = 0.98; }
                    // Grayscale covers the frame with grey at 0.98 and adds a black layer whose
                    // opacity scales with intensity within 0.1..0.6.
                    if (ContrastOverlay != null) { ContrastOverlay.Visibility = Visibility.Visible; ContrastOverlay.Background = Brushes.Black; ContrastOverlay.Opacity = Math.Clamp(0.35 * intensityScale, 0.1, 0.6); }
                    break;

                case EffectKind.Glitch:
                    Wash(0, 240, 255, 0.35);
                    if (ExposureOverlay != null) { ExposureOverlay.Visibility = Visibility.Visible; ExposureOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 128)); ExposureOverlay.Opacity = 0.25; }
                    break;

                // Scanlines is only ever shown by effects. It is hidden before this switch on
                // every pass, so it disappears as soon as the effect window ends.
                case EffectKind.VHS:
                    if (ScanlinesOverlay != null) { ScanlinesOverlay.Visibility = Visibility.Visible; ScanlinesOverlay.Opacity = Math.Clamp(0.45 * intensityScale, 0.2, 0.8); }
                    Wash(70, 110, 230, 0.20);
                    break;

                case EffectKind.Scanlines:
                    if (ScanlinesOverlay != null) { ScanlinesOverlay.Visibility = Visibility.Visible; ScanlinesOverlay.Opacity = Math.Clamp(0.65 * intensityScale, 0.3, 0.9); }
                    Wash(20, 255, 120, 0.12);
                    break;

                case EffectKind.Thermal:
                    Wash(255, 70, 0, 0.55);
                    if (ExposureOverlay != null) { ExposureOverlay.Visibility = Visibility.Visible; ExposureOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(138, 43, 226)); ExposureOverlay.Opacity = 0.35; }
                    break;

                case EffectKind.ZoomBlur:
                    // Blur radii scale with intensity and are clamped per effect. Zoom blur at
                    // intensity 1 asks for 18, and at intensity 0.1 the floor of 3 applies.
                    ApplyBlurToAllPlayers(Math.Clamp(18 * intensityScale, 3, 50));
                    if (ExposureOverlay != null) { ExposureOverlay.Visibility = Visibility.Visible; ExposureOverlay.Background = Brushes.White; ExposureOverlay.Opacity = 0.12; }
                    break;

                case EffectKind.MotionBlur:
                    ApplyBlurToAllPlayers(Math.Clamp(14 * intensityScale, 2, 40));
                    Wash(200, 230, 255, 0.10);
                    break;

                case EffectKind.Shake:
                    if (ExposureOverlay != null) { ExposureOverlay.Visibility = Visibility.Visible; ExposureOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)); ExposureOverlay.Opacity = 0.15; }
                    break;

                case EffectKind.Prism:
                    Wash(180, 80, 240, 0.28);
                    if (ExposureOverlay != null) { ExposureOverlay.Visibility = Visibility.Visible; ExposureOverlay.Background = Brushes.White; ExposureOverlay.Opacity = 0.18; }
                    break;

                case EffectKind.Sepia:
                    Wash(112, 66, 20, 0.45);
                    break;

                case EffectKind.Vintage:
                    Wash(185, 120, 45, 0.40);
                    // Vintage and the Vignette and Fisheye cases only change visibility and
                    // opacity on VignetteOverlay. The overlay keeps whatever Background it last
                    // held.
                    if (VignetteOverlay != null) { VignetteOverlay.Visibility = Visibility.Visible; VignetteOverlay.Opacity = 0.45; }
                    break;

                case EffectKind.Blur:
                    ApplyBlurToAllPlayers(Math.Clamp(15 * intensityScale, 2, 60));
                    break;

                case EffectKind.Vignette:
                    if (VignetteOverlay != null) { VignetteOverlay.Visibility = Visibility.Visible; VignetteOverlay.Opacity = Math.Clamp(0.85 * intensityScale, 0.1, 1.0); }
                    break;

                case EffectKind.Invert:
                    Wash(245, 245, 245, 0.75);
                    break;

                case EffectKind.Solarize:
                    Wash(240, 240, 240, 0.65);
                    break;

                // Brightness, Exposure and Shadows all use the same white lift, with opacity 0.35
                // × intensity held to 0.05..0.8.
                case EffectKind.Brightness:
                case EffectKind.Exposure:
                case EffectKind.Shadows:
                    if (ExposureOverlay != null) { ExposureOverlay.Visibility = Visibility.Visible; ExposureOverlay.Background = Brushes.White; ExposureOverlay.Opacity = Math.Clamp(0.35 * intensityScale, 0.05, 0.8); }
                    break;

                case EffectKind.Highlights:
                    if (ExposureOverlay != null) { ExposureOverlay.Visibility = Visibility.Visible; ExposureOverlay.Background = Brushes.Black; ExposureOverlay.Opacity = Math.Clamp(0.25 * intensityScale, 0.05, 0.7); }
                    break;

                case EffectKind.Warm:
                    Wash(255, 175, 40, 0.32);
                    break;

                case EffectKind.Cool:
                    Wash(50, 150, 255, 0.30);
                    break;

                case EffectKind.Glow:
                    ApplyBlurToAllPlayers(Math.Clamp(6 * intensityScale, 2, 20));
                    if (ExposureOverlay != null) { ExposureOverlay.Visibility = Visibility.Visible; ExposureOverlay.Background = Brushes.White; ExposureOverlay.Opacity = Math.Clamp(0.22 * intensityScale, 0.05, 0.5); }
                    Wash(255, 230, 240, 0.15);
                    break;

                case EffectKind.Noise:
                case EffectKind.Halftone:
                    Wash(128, 128, 128, 0.12);
                    break;

                // Mirror is passed to ApplyPreviewMirror separately from the clip's own IsMirrored
                // scale flip.
                case EffectKind.Mirror:
                    ApplyPreviewMirror(true);
                    break;

                case EffectKind.Pixelate:
                    ApplyBlurToAllPlayers(Math.Clamp(8 * intensityScale, 2, 25));
                    Wash(180, 100, 240, 0.12);
                    break;

                case EffectKind.Posterize:
                    Wash(251, 113, 133, 0.25);
                    if (ContrastOverlay != null) { ContrastOverlay.Visibility = Visibility.Visible; ContrastOverlay.Background = Brushes.Black; ContrastOverlay.Opacity = 0.35; }
                    break;

                case EffectKind.OilPainting:
                    ApplyBlurToAllPlayers(Math.Clamp(4 * intensityScale, 1, 12));
                    Wash(128, 128, 128, 0.08);
                    break;

                case EffectKind.EdgeDetect:
                case EffectKind.Sketch:
                    if (SaturationOverlay != null) { SaturationOverlay.Visibility = Visibility.Visible; SaturationOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128)); SaturationOverlay.Opacity = 0.9; }
                    Wash(236, 72, 153, 0.35);
                    break;

                case EffectKind.Sharpen:
                    if (SharpenOverlay != null) { SharpenOverlay.Visibility = Visibility.Visible; SharpenOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)); SharpenOverlay.Opacity = Math.Clamp(0.2 * intensityScale, 0.05, 0.4); }
                    if (ContrastOverlay != null) { ContrastOverlay.Visibility = Visibility.Visible; ContrastOverlay.Background = Brushes.Black; ContrastOverlay.Opacity = 0.18; }
                    break;

                case EffectKind.Contrast:
                case EffectKind.Saturation:
                case EffectKind.Anamorphic:
                    if (SharpenOverlay != null) { SharpenOverlay.Visibility = Visibility.Visible; SharpenOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)); SharpenOverlay.Opacity = Math.Clamp(0.1 * intensityScale, 0.02, 0.25); }
                    break;

                case EffectKind.Fisheye:
                    if (VignetteOverlay != null) { VignetteOverlay.Visibility = Visibility.Visible; VignetteOverlay.Opacity = Math.Clamp(0.7 * intensityScale, 0.2, 0.95); }
                    break;

                case EffectKind.Duotone:
                    if (SaturationOverlay != null) { SaturationOverlay.Visibility = Visibility.Visible; SaturationOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128)); SaturationOverlay.Opacity = 0.8; }
                    // Duotone tints with the spec's colour only when it has one. Otherwise it is
                    // just the 0.8 grey desaturation.
                    if (spec.HasTint)
                    {
                        // Each tint component goes through Ch, so a zero component stays at 128
                        // and positive components brighten that channel.
                        Wash(Ch(spec.TintR), Ch(spec.TintG), Ch(spec.TintB), 0.30);
                    }
                    break;

                case EffectKind.Threshold:
                    if (SaturationOverlay != null) { SaturationOverlay.Visibility = Visibility.Visible; SaturationOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128)); SaturationOverlay.Opacity = 0.95; }
                    break;

                // Unlisted kinds only show something when the spec carries a tint. Otherwise the
                // active effect leaves the preview as grading set it.
                default:
                    if (spec.HasTint)
                    {
                        Wash(Ch(spec.TintR), Ch(spec.TintG), Ch(spec.TintB), 0.30);
                    }
                    break;
            }
        }
        // Blur-family effects own the player effect, so the HSL/curves/wheels
        // shader below is skipped while one of them is active.
        if (isGraphicsEffectActive)
        {
            // Kinds in this list have already requested a blur through ApplyBlurToAllPlayers.
            // Marking the shader as applied keeps the HSL pass from taking the player effect.
            EffectKind spKind = EffectEngine.Resolve(effectNameValue).Kind;
            shaderEffectApplied =
                spKind is EffectKind.Blur or EffectKind.ZoomBlur or EffectKind.MotionBlur or EffectKind.Glow or EffectKind.Pixelate or EffectKind.OilPainting;
        }

        // A pending transition blur also takes over the player effect.
        if (_pendingTransitionBlur > 0.15)
        {
            // Transition blur values of 0.15 or less are ignored. Larger values are clamped to
            // 0.5..60, so 80 becomes 60. It also blocks the HSL shader for this pass.
            ApplyBlurToAllPlayers(Math.Clamp(_pendingTransitionBlur, 0.5, 60d));
            shaderEffectApplied = true;
        }

        // The HSL/curves/wheels shader only runs when no blur took the player effect in this pass.
        if (!shaderEffectApplied)
        {
            // Any non-zero hue, saturation or brightness in the eight bands counts, but only while
            // HSL is enabled.
            bool hasHsl = clip.HslEnabled && (clip.HslHue0 != 0 || clip.HslHue1 != 0 || clip.HslHue2 != 0 || clip.HslHue3 != 0 || clip.HslHue4 != 0 || clip.HslHue5 != 0 || clip.HslHue6 != 0 || clip.HslHue7 != 0 || clip.HslSat0 != 0 || clip.HslSat1 != 0 || clip.HslSat2 != 0 || clip.HslSat3 != 0 || clip.HslSat4 != 0 || clip.HslSat5 != 0 || clip.HslSat6 != 0 || clip.HslSat7 != 0 || clip.HslBright0 != 0 || clip.HslBright1 != 0 || clip.HslBright2 != 0 || clip.HslBright3 != 0 || clip.HslBright4 != 0 || clip.HslBright5 != 0 || clip.HslBright6 != 0 || clip.HslBright7 != 0);
            // Curves need the master switch and at least one of the luma or red curves.
            bool hasCurves = clip.CurvesAllEnabled && (clip.CurvesLumaEnabled || clip.CurvesRedEnabled);
            // Any non-zero wheel component triggers the shader, even one below the overlay
            // thresholds used for ColorOverlay.
            bool hasWheels = clip.WheelShadowsR != 0 || clip.WheelShadowsG != 0 || clip.WheelShadowsB != 0 || clip.WheelShadowsLuma != 0 || clip.WheelMidR != 0 || clip.WheelMidG != 0 || clip.WheelMidB != 0 || clip.WheelMidLuma != 0 || clip.WheelTintR != 0 || clip.WheelTintG != 0 || clip.WheelTintB != 0 || clip.WheelTintLuma != 0 || clip.WheelOffsetR != 0 || clip.WheelOffsetG != 0 || clip.WheelOffsetB != 0 || clip.WheelOffsetLuma != 0;

            if (hasHsl || hasCurves || hasWheels)
            {
                // The high word of RenderCapability.Tier is the WPF rendering tier. Only tiers 1
                // and 2, which have hardware acceleration, build the shader.
                if (System.Windows.Media.RenderCapability.Tier >> 16 > 0)
                {
                    // HSL bands are zeroed when HSL is disabled because the shader can be built
                    // for curves or wheels alone. Curve endpoints are divided by 100, so 75
                    // becomes 0.75. CurvesFlags carries the three curve switches as 1 or 0.
                    var shaderEffect = new HslEffect
                    {
                        HslHue0_3 = new Point4D(clip.HslEnabled ? clip.HslHue0 : 0, clip.HslEnabled ? clip.HslHue1 : 0, clip.HslEnabled ? clip.HslHue2 : 0, clip.HslEnabled ? clip.HslHue3 : 0),
                        HslHue4_7 = new Point4D(clip.HslEnabled ? clip.HslHue4 : 0, clip.HslEnabled ? clip.HslHue5 : 0, clip.HslEnabled ? clip.HslHue6 : 0, clip.HslEnabled ? clip.HslHue7 : 0),
                        HslSat0_3 = new Point4D(clip.HslEnabled ? clip.HslSat0 : 0, clip.HslEnabled ? clip.HslSat1 : 0, clip.HslEnabled ? clip.HslSat2 : 0, clip.HslEnabled ? clip.HslSat3 : 0),
                        HslSat4_7 = new Point4D(clip.HslEnabled ? clip.HslSat4 : 0, clip.HslEnabled ? clip.HslSat5 : 0, clip.HslEnabled ? clip.HslSat6 : 0, clip.HslEnabled ? clip.HslSat7 : 0),
                        HslBright0_3 = new Point4D(clip.HslEnabled ? clip.HslBright0 : 0, clip.HslEnabled ? clip.HslBright1 : 0, clip.HslEnabled ? clip.HslBright2 : 0, clip.HslEnabled ? clip.HslBright3 : 0),
                        HslBright4_7 = new Point4D(clip.HslEnabled ? clip.HslBright4 : 0, clip.HslEnabled ? clip.HslBright5 : 0, clip.HslEnabled ? clip.HslBright6 : 0, clip.HslEnabled ? clip.HslBright7 : 0),
                        WheelShadows = new Point4D(clip.WheelShadowsR, clip.WheelShadowsG, clip.WheelShadowsB, clip.WheelShadowsLuma),
                        WheelMid = new Point4D(clip.WheelMidR, clip.WheelMidG, clip.WheelMidB, clip.WheelMidLuma),
                        WheelTint = new Point4D(clip.WheelTintR, clip.WheelTintG, clip.WheelTintB, clip.WheelTintLuma),
                        WheelOffset = new Point4D(clip.WheelOffsetR, clip.WheelOffsetG, clip.WheelOffsetB, clip.WheelOffsetLuma),
                        WheelIntensity = new Point4D(clip.WheelIntensity, 0, 0, 0),
                        CurvesParams = new Point4D(clip.CurveLumaStart / 100.0, clip.CurveLumaEnd / 100.0, clip.CurveRedStart / 100.0, clip.CurveRedEnd / 100.0),
                        CurvesFlags = new Point4D(clip.CurvesAllEnabled ? 1 : 0, clip.CurvesLumaEnabled ? 1 : 0, clip.CurvesRedEnabled ? 1 : 0, 0)
                    };

                    // The same shader instance is handed to ApplyHslToAllPlayers rather than only
                    // to the main player.
                    ApplyHslToAllPlayers(shaderEffect);
                }
                else
                {
                    // On tier 0 the effect-clearing call runs again, leaving the track players
                    // without a shader.
                    ClearEffectsOnAllTrackPlayers();
                }
            }
        }
    }
}
