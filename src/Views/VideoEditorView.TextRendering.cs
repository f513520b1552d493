/*
 * Renders a timeline text clip off-screen with WPF, either as one still PNG or as a stream of raw
 * animated frames. Both methods build the same visual tree: a styled TextBlock inside a Border,
 * centred in a transparent Grid the size of the output frame. Sizes are given in units of an
 * 800-pixel-wide design and multiplied by a scale factor. The still path applies the clip's
 * transforms once, lays the tree out, renders it and encodes a PNG. The animated path builds the
 * tree once, then for each frame changes the text, transforms and opacity, renders into one reused
 * bitmap and writes its Pbgra32 pixels to a stream. Measure, Arrange and UpdateLayout must run
 * before each Render, or the bitmap shows stale or empty layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using PeltaTix.Services;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace PeltaTix.Views
{
    public partial class VideoEditorView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Produces a single transparent PNG of the clip's text at its static position, scale and
        /// rotation, width by height pixels, written to pngPath; keyframes and transitions are not
        /// used here.
        /// </summary>
        private void GenerateTextPngLayer(TimelineClip clip, int width, int height, string pngPath)
        {
            // Design sizes are based on an 800-pixel-wide frame, so a 1920-wide output gives 2.4,
            // and a 28 font becomes 67.2 pixels.
            double scaleFactor = width / 800.0;
            string text = clip.Name ?? "";
            // TextCase codes pick the case; any other value, including null, leaves the text as
            // typed.
            if (clip.TextCase == "TT")
            {
                text = text.ToUpper();
            }
            else if (clip.TextCase == "tt")
            {
                text = text.ToLower();
            }
            else if (clip.TextCase == "Tt")
            {
                // The text is lowercased first because ToTitleCase leaves words that are already
                // all capitals unchanged.
                text = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLower());
            }

            // A non-positive TextFontSize falls back to 28 design units, so zero or negative sizes
            // never reach WPF.
            double fontSize = (clip.TextFontSize > 0 ? clip.TextFontSize : 28.0) * scaleFactor;
            // The font is the clip's family unless it is empty, "System" or "Segoe UI". In those
            // cases a script detected from the text picks a font, and Segoe UI is the last
            // fallback. MaxWidth at 92% of the frame forces wrapping before the edges.
            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = text,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                FontFamily = new System.Windows.Media.FontFamily(!string.IsNullOrEmpty(clip.TextFontFamily) && clip.TextFontFamily != "System" && clip.TextFontFamily != "Segoe UI"
                    ? clip.TextFontFamily
                    : !string.IsNullOrEmpty(PeltaTix.Services.WhisperCaptionService.DetectScriptFromText(text))
                        ? PeltaTix.Services.WhisperCaptionService.GetFontForLanguage(PeltaTix.Services.WhisperCaptionService.DetectScriptFromText(text))
                        : "Segoe UI"),
                FontSize = fontSize,
                FontWeight = clip.TextBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                FontStyle = clip.TextItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                TextDecorations = clip.TextUnderline ? System.Windows.TextDecorations.Underline : null,
                Foreground = GetBrushFromColorName(clip.TextColor, System.Windows.Media.Brushes.White),
                MaxWidth = width * 0.92
            };

            // A non-zero spacing switches to BlockLineHeight so every line is exactly LineHeight
            // tall. With font 28, spacing -40 and scale 1, the sum is -12 and Math.Max keeps it at
            // 1, so LineHeight never reaches zero or below.
            if (clip.TextLineSpacing != 0)
            {
                textBlock.LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight;
                textBlock.LineHeight = Math.Max(1.0, fontSize + clip.TextLineSpacing * scaleFactor);
            }
            else
            {
                textBlock.LineStackingStrategy = System.Windows.LineStackingStrategy.MaxHeight;
            }

            // Any alignment other than "Left" or "Right", including null, centres the text.
            if (clip.TextAlignment == "Left")
            {
                textBlock.TextAlignment = System.Windows.TextAlignment.Left;
            }
            else if (clip.TextAlignment == "Right")
            {
                textBlock.TextAlignment = System.Windows.TextAlignment.Right;
            }
            else
            {
                textBlock.TextAlignment = System.Windows.TextAlignment.Center;
            }

            System.Windows.Media.TextOptions.SetTextRenderingMode(textBlock, System.Windows.Media.TextRenderingMode.Auto);
            System.Windows.Media.TextOptions.SetTextFormattingMode(textBlock, System.Windows.Media.TextFormattingMode.Ideal);
            System.Windows.Media.TextOptions.SetTextHintingMode(textBlock, System.Windows.Media.TextHintingMode.Auto);
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(textBlock, System.Windows.Media.BitmapScalingMode.HighQuality);
            System.Windows.Media.RenderOptions.SetEdgeMode(textBlock, System.Windows.Media.EdgeMode.Unspecified);

            // Padding exists only when a background box is drawn, so text without a background
            // sits with no inset.
            double padXVal = clip.TextBackground ? 14.0 * scaleFactor : 0.0;
            double padYVal = clip.TextBackground ? 6.0 * scaleFactor : 0.0;
            // TextOpacity is a percentage, so 75 gives an Opacity of 0.75 on the whole box,
            // background included.
            var border = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new System.Windows.Thickness(padXVal, padYVal, padXVal, padYVal),
                Opacity = clip.TextOpacity / 100.0,
                Child = textBlock,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            // The same text options are set on the Border as on the TextBlock, and ClearType
            // hinting is enabled on the Border.
            System.Windows.Media.TextOptions.SetTextRenderingMode(border, System.Windows.Media.TextRenderingMode.Auto);
            System.Windows.Media.TextOptions.SetTextFormattingMode(border, System.Windows.Media.TextFormattingMode.Ideal);
            System.Windows.Media.TextOptions.SetTextHintingMode(border, System.Windows.Media.TextHintingMode.Auto);
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(border, System.Windows.Media.BitmapScalingMode.HighQuality);
            System.Windows.Media.RenderOptions.SetEdgeMode(border, System.Windows.Media.EdgeMode.Unspecified);
            System.Windows.Media.RenderOptions.SetClearTypeHint(border, System.Windows.Media.ClearTypeHint.Enabled);

            // The brush is cloned before its Opacity is changed so the shared brush is not
            // altered; the predefined Brushes fallback is frozen and would throw if changed
            // directly.
            if (clip.TextBackground)
            {
                var borderBrush = GetBrushFromColorName(clip.TextBackgroundColor, System.Windows.Media.Brushes.Black).Clone();
                borderBrush.Opacity = clip.TextBackgroundOpacity / 100.0;
                border.Background = borderBrush;
                // The corner radius scales with the frame, so 6 design units become 14.4 pixels at
                // 1920 wide.
                border.CornerRadius = new System.Windows.CornerRadius(6.0 * scaleFactor);
            }

            // Only one Effect can be attached, so glow wins over stroke and stroke wins over
            // shadow when several flags are set.
            if (clip.TextGlow)
            {
                // If the named brush is not a SolidColorBrush, the ?? fallback supplies red,
                // because an effect needs a plain Color.
                var glowClr = (GetBrushFromColorName(clip.TextGlowColor, System.Windows.Media.Brushes.Red) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Red;
                textBlock.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = glowClr,
                    BlurRadius = clip.TextGlowRadius * scaleFactor,
                    ShadowDepth = 0,
                    Opacity = 1.0
                };
            }
            else if (clip.TextStroke)
            {
                // The stroke is approximated by a zero-depth blurred shadow whose radius is 1.5
                // times the thickness, with a minimum of 1. Thickness 2 at scale 1 gives a radius
                // of 3.
                var strokeClr = (GetBrushFromColorName(clip.TextStrokeColor, System.Windows.Media.Brushes.Black) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Black;
                textBlock.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = strokeClr,
                    BlurRadius = Math.Max(1.0, clip.TextStrokeThickness * 1.5 * scaleFactor),
                    ShadowDepth = 0,
                    Opacity = 1.0
                };
            }
            else if (clip.TextShadow)
            {
                // The shadow colour falls back to black the same way, and the blur and depth are
                // scaled to the frame.
                var shadowClr = (GetBrushFromColorName(clip.TextShadowColor, System.Windows.Media.Brushes.Black) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Black;
                textBlock.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = shadowClr,
                    BlurRadius = clip.TextShadowBlur * scaleFactor,
                    ShadowDepth = clip.TextShadowDepth * scaleFactor,
                    Direction = clip.TextShadowDirection,
                    Opacity = clip.TextShadowOpacity
                };
            }

            // Scale is a percentage, so 150 gives 1.5 on both axes.
            double scaleValue = clip.Scale / 100.0;
            var scaleTransform = new System.Windows.Media.ScaleTransform(scaleValue, scaleValue);
            var rotateTransform = new System.Windows.Media.RotateTransform(clip.TextRotation);
            var translateTransform = new System.Windows.Media.TranslateTransform(clip.TextPositionX * scaleFactor, clip.TextPositionY * scaleFactor);

            // The order is scale, then rotate, then translate, so the position offset is applied
            // in frame pixels and is itself neither scaled nor rotated.
            var transformGroup = new System.Windows.Media.TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(rotateTransform);
            transformGroup.Children.Add(translateTransform);

            // A centre origin makes scaling and rotation pivot on the middle of the text box
            // rather than its top-left corner.
            border.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            border.RenderTransform = transformGroup;

            // The Grid fixes the frame size and centres the Border, so TextPositionX and
            // TextPositionY act as offsets from the frame centre.
            var gridWrapper = new Grid
            {
                Width = width,
                Height = height,
                Background = System.Windows.Media.Brushes.Transparent
            };
            gridWrapper.Children.Add(border);

            // Make sure measure/arrange is complete before screenshot
            gridWrapper.Measure(new System.Windows.Size(width, height));
            // Layout runs explicitly because the tree is never shown in a window, so nothing else
            // would measure or arrange it.
            gridWrapper.Arrange(new System.Windows.Rect(0, 0, width, height));
            gridWrapper.UpdateLayout();

            // Render to PNG
            var renderBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            renderBitmap.Render(gridWrapper);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderBitmap));
            // `using var` keeps the file open until the end of the method, after Save has written
            // it.
            using var fileStream = File.Create(pngPath);
            encoder.Save(fileStream);
        }

        /// <summary>
        /// Streams totalFrames raw frames of the animated text into inStream. elements are the
        /// typewriter reveal units. pixelBuffer must hold at least stride times height bytes, and
        /// every frame writes its full length with no header, so the reader must know the size and
        /// the BGRA premultiplied format.
        /// </summary>
        private void GenerateTextDynamicFrames(TimelineClip clip, double scaleFactor, string fullText, List<string> elements, int width, int height,
            double duration, int fps, byte[] pixelBuffer, int stride, Stream inStream)
        {
            // Setup TextBlock and styles
            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = fullText,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                FontFamily = new System.Windows.Media.FontFamily(!string.IsNullOrEmpty(clip.TextFontFamily) && clip.TextFontFamily != "System" && clip.TextFontFamily != "Segoe UI"
                    ? clip.TextFontFamily
                    : !string.IsNullOrEmpty(PeltaTix.Services.WhisperCaptionService.DetectScriptFromText(fullText))
                        ? PeltaTix.Services.WhisperCaptionService.GetFontForLanguage(PeltaTix.Services.WhisperCaptionService.DetectScriptFromText(fullText))
                        : "Segoe UI"),
                FontSize = clip.TextFontSize > 0 ? clip.TextFontSize * scaleFactor : 28.0 * scaleFactor,
                FontWeight = clip.TextBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                FontStyle = clip.TextItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                TextDecorations = clip.TextUnderline ? System.Windows.TextDecorations.Underline : null,
                Foreground = GetBrushFromColorName(clip.TextColor, System.Windows.Media.Brushes.White),
                MaxWidth = width * 0.92
            };

            // The line height uses the same 28 fallback and clamp as the still PNG path.
            if (clip.TextLineSpacing != 0)
            {
                textBlock.LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight;
                textBlock.LineHeight = Math.Max(1.0, (clip.TextFontSize > 0 ? clip.TextFontSize : 28.0) * scaleFactor + (clip.TextLineSpacing * scaleFactor));
            }
            else
            {
                textBlock.LineStackingStrategy = System.Windows.LineStackingStrategy.MaxHeight;
            }

            // The rendering options match the still PNG path so that both paths rasterize text
            // alike.
            System.Windows.Media.TextOptions.SetTextRenderingMode(textBlock, System.Windows.Media.TextRenderingMode.Auto);
            System.Windows.Media.TextOptions.SetTextFormattingMode(textBlock, System.Windows.Media.TextFormattingMode.Ideal);
            System.Windows.Media.TextOptions.SetTextHintingMode(textBlock, System.Windows.Media.TextHintingMode.Auto);
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(textBlock, System.Windows.Media.BitmapScalingMode.HighQuality);
            System.Windows.Media.RenderOptions.SetEdgeMode(textBlock, System.Windows.Media.EdgeMode.Unspecified);

            if (clip.TextAlignment == "Left")
            {
                textBlock.TextAlignment = System.Windows.TextAlignment.Left;
            }
            else if (clip.TextAlignment == "Right")
            {
                textBlock.TextAlignment = System.Windows.TextAlignment.Right;
            }
            else
            {
                textBlock.TextAlignment = System.Windows.TextAlignment.Center;
            }

            // The padding, background, corner radius and effect setup that follow match the still
            // PNG path exactly.
            double padXVal = clip.TextBackground ? 14.0 * scaleFactor : 0.0;
            double padYVal = clip.TextBackground ? 6.0 * scaleFactor : 0.0;
            var border = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new System.Windows.Thickness(padXVal, padYVal, padXVal, padYVal),
                Opacity = clip.TextOpacity / 100.0,
                Child = textBlock,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            System.Windows.Media.TextOptions.SetTextRenderingMode(border, System.Windows.Media.TextRenderingMode.Auto);
            System.Windows.Media.TextOptions.SetTextFormattingMode(border, System.Windows.Media.TextFormattingMode.Ideal);
            System.Windows.Media.TextOptions.SetTextHintingMode(border, System.Windows.Media.TextHintingMode.Auto);
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(border, System.Windows.Media.BitmapScalingMode.HighQuality);
            System.Windows.Media.RenderOptions.SetEdgeMode(border, System.Windows.Media.EdgeMode.Unspecified);
            System.Windows.Media.RenderOptions.SetClearTypeHint(border, System.Windows.Media.ClearTypeHint.Enabled);

            if (clip.TextBackground)
            {
                var borderBrush = GetBrushFromColorName(clip.TextBackgroundColor, System.Windows.Media.Brushes.Black).Clone();
                borderBrush.Opacity = clip.TextBackgroundOpacity / 100.0;
                border.Background = borderBrush;
                border.CornerRadius = new System.Windows.CornerRadius(6.0 * scaleFactor);
            }

            if (clip.TextGlow)
            {
                var glowClr = (GetBrushFromColorName(clip.TextGlowColor, System.Windows.Media.Brushes.Red) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Red;
                textBlock.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = glowClr,
                    BlurRadius = clip.TextGlowRadius * scaleFactor,
                    ShadowDepth = 0,
                    Opacity = 1.0
                };
            }
            else if (clip.TextStroke)
            {
                var strokeClr = (GetBrushFromColorName(clip.TextStrokeColor, System.Windows.Media.Brushes.Black) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Black;
                textBlock.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = strokeClr,
                    BlurRadius = Math.Max(1.0, clip.TextStrokeThickness * 1.5 * scaleFactor),
                    ShadowDepth = 0,
                    Opacity = 1.0
                };
            }
            else if (clip.TextShadow)
            {
                var shadowClr = (GetBrushFromColorName(clip.TextShadowColor, System.Windows.Media.Brushes.Black) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Black;
                textBlock.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = shadowClr,
                    BlurRadius = clip.TextShadowBlur * scaleFactor,
                    ShadowDepth = clip.TextShadowDepth * scaleFactor,
                    Direction = clip.TextShadowDirection,
                    Opacity = clip.TextShadowOpacity
                };
            }

            // The transforms start as identity and are updated in place each frame, so the visual
            // tree is built only once.
            var scaleTransform = new System.Windows.Media.ScaleTransform(1.0, 1.0);
            var rotateTransform = new System.Windows.Media.RotateTransform(0.0);
            var translateTransform = new System.Windows.Media.TranslateTransform(0.0, 0.0);

            var transformGroup = new System.Windows.Media.TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(rotateTransform);
            transformGroup.Children.Add(translateTransform);

            border.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            border.RenderTransform = transformGroup;

            var gridWrapper = new Grid
            {
                Width = width,
                Height = height,
                Background = System.Windows.Media.Brushes.Transparent
            };
            gridWrapper.Children.Add(border);
            // A first layout pass lets the per-frame UpdateLayout calls work from a measured tree.
            gridWrapper.Measure(new System.Windows.Size(width, height));
            gridWrapper.Arrange(new System.Windows.Rect(0, 0, width, height));
            gridWrapper.UpdateLayout();

            // One render target is reused for every frame and cleared before each render.
            var rTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

            // Frames cover the duration rounded up, with a minimum of 2. For example, 2.5 s at 30
            // fps gives 75 frames and 0.01 s gives 2. Frames past the end see timeLeft clamped to
            // 0.
            int totalFrames = (int)Math.Ceiling(duration * fps);
            if (totalFrames < 2)
            {
                totalFrames = 2;
            }

            for (int f = 0; f < totalFrames; f++)
            {
                // Time is measured from the clip start, so frame 45 at 30 fps is 1.5 s.
                double relativeTime = (double)f / fps;
                double timeLeft = Math.Max(0.0, duration - relativeTime);

                // 1. Reset layout on every frame
                textBlock.Text = fullText;

                // The typewriter needs at least one element, otherwise the full text stays.
                if (clip.TransitionInType == "Typewriter" && elements.Count > 0)
                {
                    // Without an explicit in-duration the reveal takes max(0.6, min(0.85·d,
                    // d−0.2)). For d = 4 that is 3.4 s; for d = 0.5 it is 0.6 s. Only tiny
                    // explicit durations of 0.05 s or less reach the 0.5 s override.
                    double typewriterDur = clip.TransitionInDuration > 0 ? clip.TransitionInDuration : Math.Max(0.6, Math.Min(duration * 0.85, duration - 0.2));
                    if (typewriterDur <= 0.05)
                    {
                        typewriterDur = 0.5;
                    }

                    double revealFrac = Math.Clamp(relativeTime / typewriterDur, 0.0, 1.0);
                    // The count rounds to the nearest element, so 10 elements at 34% show 3.
                    // Elements are joined with no separator, so they must carry their own spacing.
                    int show = (int)Math.Round(revealFrac * elements.Count);
                    string shown = string.Concat(elements.Take(show));
                    // A block cursor trails the text while the reveal is incomplete, except during
                    // the first 0.05 s, so the opening frame shows nothing at all.
                    if (revealFrac < 1.0 && relativeTime > 0.05)
                    {
                        shown += "▌";
                    }

                    textBlock.Text = shown;
                }

                // opMul and scMul come from the in-transition, opacityValue from the
                // out-transition, dX and dY are offsets in frame pixels, and deltaRotVal is in
                // degrees; all are combined after the loop animation.
                double opMul = 1.0;
                double scMul = 1.0;
                double dY = 0.0;
                double dX = 0.0;
                double opacityValue = 1.0;
                double deltaRotVal = 0.0;

                // In-transitions apply only while the time is below their duration, with p rising
                // from 0 to 1.
                if (clip.TransitionInDuration > 0 && !string.IsNullOrEmpty(clip.TransitionInType) && clip.TransitionInType != "None" &&
                    relativeTime < clip.TransitionInDuration)
                {
                    double p = Math.Clamp(relativeTime / clip.TransitionInDuration, 0.0, 1.0);
                    switch (clip.TransitionInType)
                    {
                        // The typewriter effect is handled by the text itself above, so it adds no
                        // motion or fade here.
                        case "Typewriter":
                            opMul = 1.0;
                            break;
                        case "Fade In":
                        case "Fade":
                            opMul = p;
                            break;
                        case "Movie Down":
                        case "Movie Scroll Down":
                        case "Movie Scroll":
                            // The text starts 75% of the frame height above the centre (negative Y
                            // is up) and drops in. At height 1080 and p = 0.5, dY is −405. It
                            // reaches full opacity at p ≈ 0.56.
                            dY = -(1.0 - p) * (height * 0.75);
                            opMul = Math.Clamp(p * 1.8, 0.0, 1.0);
                            break;
                        case "Movie Scroll Up":
                        case "Movie Credits":
                        case "Movie Up":
                            dY = (1.0 - p) * (height * 0.75);
                            opMul = Math.Clamp(p * 1.8, 0.0, 1.0);
                            break;
                        case "Marquee Left":
                        case "Right to Left":
                        case "R to L":
                            // The text starts 80% of the frame width to the right and slides left
                            // into place.
                            dX = (1.0 - p) * (width * 0.8);
                            opMul = Math.Clamp(p * 1.6, 0.0, 1.0);
                            break;
                        case "Left to Right":
                        case "Marquee Right":
                        case "L to R":
                            dX = -(1.0 - p) * (width * 0.8);
                            opMul = Math.Clamp(p * 1.6, 0.0, 1.0);
                            break;
                        case "Corner Rise SW":
                        case "Corner SW":
                            // The corner entries start 360 by 240 design units off toward the
                            // named corner. SW means left (negative X) and below (positive Y).
                            dX = -(1.0 - p) * 360.0 * scaleFactor;
                            dY = (1.0 - p) * 240.0 * scaleFactor;
                            opMul = Math.Clamp(p * 1.6, 0.0, 1.0);
                            break;
                        case "Corner Drop NW":
                        case "Corner NW":
                            dX = -(1.0 - p) * 360.0 * scaleFactor;
                            dY = -(1.0 - p) * 240.0 * scaleFactor;
                            opMul = Math.Clamp(p * 1.6, 0.0, 1.0);
                            break;
                        case "Corner In NE":
                        case "Corner NE":
                            dX = (1.0 - p) * 360.0 * scaleFactor;
                            dY = -(1.0 - p) * 240.0 * scaleFactor;
                            opMul = Math.Clamp(p * 1.6, 0.0, 1.0);
                            break;
                        case "Corner In SE":
                        case "Corner SE":
                            dX = (1.0 - p) * 360.0 * scaleFactor;
                            dY = (1.0 - p) * 240.0 * scaleFactor;
                            opMul = Math.Clamp(p * 1.6, 0.0, 1.0);
                            break;
                        case "Slide Left":
                        case "Slide Right":
                            // Slide Left enters from the right (+300) and Slide Right from the
                            // left (−300).
                            dX = (clip.TransitionInType == "Slide Right" ? -1 : 1) * (1.0 - p) * 300.0 * scaleFactor;
                            opMul = Math.Clamp(p * 1.5, 0.0, 1.0);
                            break;
                        case "Slide Up":
                        case "Fly Up":
                            dY = (1.0 - p) * 150.0 * scaleFactor;
                            opMul = Math.Clamp(p * 1.5, 0.0, 1.0);
                            break;
                        case "Slide Down":
                        case "Bounce Slide Down":
                            dY = -(1.0 - p) * 150.0 * scaleFactor;
                            opMul = Math.Clamp(p * 1.5, 0.0, 1.0);
                            break;
                        case "Zoom In":
                        case "Zoom Pop":
                            // A quarter sine eases the scale from 0.1 up to 1, fast at first and
                            // slowing at the end.
                            scMul = 0.1 + 0.9 * Math.Sin(p * Math.PI * 0.5);
                            opMul = p;
                            break;
                        case "Bounce":
                        case "Bounce Drop":
                            double bFactor = Math.Sin(p * Math.PI * 0.5);
                            // A cosine oscillation damped by 1 − sin gives a bounce. At p = 0 the
                            // text sits 140 units below; at p = 1 the offset is 0.
                            dY = (1.0 - bFactor) * 140.0 * scaleFactor * Math.Cos(p * Math.PI * 2.5);
                            opMul = p;
                            break;
                        case "Glitch Slide":
                        case "Cyber Glitch":
                        case "Glitch":
                        case "Glitch Shatter":
                            // Random jitter shrinks as p grows and stops at p ≥ 0.8. Because it
                            // draws from _rnd, two renders of the same clip differ.
                            double gFactor = p;
                            if (gFactor < 0.8)
                            {
                                dX = (_rnd.NextDouble() * 2.0 - 1.0) * 22.0 * scaleFactor * (1.0 - gFactor);
                                dY = (_rnd.NextDouble() * 2.0 - 1.0) * 12.0 * scaleFactor * (1.0 - gFactor);
                            }

                            opMul = Math.Clamp(p * 1.3, 0.0, 1.0);
                            break;
                        case "Spin In":
                        case "Spin Zoom":
                            // The text grows from nothing while unwinding one full turn, from 360°
                            // down to 0°.
                            scMul = p;
                            deltaRotVal = (1.0 - p) * 360.0;
                            opMul = p;
                            break;
                        case "Elastic Zoom":
                            // A cubic ease-out takes the scale from 0.3 to 1 with no overshoot.
                            double eFactor = 1.0 - Math.Pow(1.0 - p, 3.0);
                            scMul = 0.3 + 0.7 * eFactor;
                            opMul = p;
                            break;
                        default:
                            // Any other name is resolved through TransitionEngine. Each effect
                            // runs from its start value to rest as the eased progress rises, and a
                            // non-positive Travel counts as 1.
                            if (TransitionEngine.IsActive(clip.TransitionInType, clip.TransitionInDuration))
                            {
                                TransitionSpec inSpec = TransitionEngine.Resolve(clip.TransitionInType);
                                double eased = TransitionEngine.ApplyEasing(inSpec, p);
                                double inverse = 1.0 - eased;
                                if (inSpec.Fades)
                                {
                                    opMul = inSpec.OpacityFrom + (1.0 - inSpec.OpacityFrom) * eased;
                                }
                                if (inSpec.MovesScale)
                                {
                                    scMul = inSpec.ScaleFrom + (1.0 - inSpec.ScaleFrom) * eased;
                                }
                                if (inSpec.Rotates)
                                {
                                    deltaRotVal = inSpec.Rotation * inverse;
                                }
                                if (inSpec.MovesPosition)
                                {
                                    dX = inSpec.DirX * inverse * 300.0 * scaleFactor * (inSpec.Travel <= 0 ? 1.0 : inSpec.Travel);
                                    dY = inSpec.DirY * inverse * 200.0 * scaleFactor * (inSpec.Travel <= 0 ? 1.0 : inSpec.Travel);
                                }
                            }
                            break;
                    }
                }

                // 3.3 Out Transitions
                if (clip.TransitionOutDuration > 0 && !string.IsNullOrEmpty(clip.TransitionOutType) && clip.TransitionOutType != "None" &&
                    timeLeft < clip.TransitionOutDuration)
                {
                    // For out-transitions p falls from 1 to 0 as the clip ends. With a 1 s
                    // out-duration on a 5 s clip at t = 4.5, p = 0.5. These cases assign dX and
                    // dY, replacing any in-transition offset.
                    double p = Math.Clamp(timeLeft / clip.TransitionOutDuration, 0.0, 1.0);
                    switch (clip.TransitionOutType)
                    {
                        // Fade Out, Slide Left and Slide Right all fade out over the same period
                        // as they move.
                        case "Fade Out":
                            opacityValue = p;
                            break;
                        case "Slide Right":
                        case "Slide Left":
                            // Slide Right leaves toward the right, up to +300 design units at the
                            // end, and Slide Left leaves toward the left.
                            dX = (clip.TransitionOutType == "Slide Right" ? 1 : -1) * (1.0 - p) * 300.0 * scaleFactor;
                            opacityValue = p;
                            break;
                        case "Fly Up":
                            // Negative Y moves the text up, so it rises 150 design units while
                            // fading.
                            dY = -(1.0 - p) * 150.0 * scaleFactor;
                            opacityValue = p;
                            break;
                        default:
                            // Any other out type, including unknown names, fades out.
                            opacityValue = p;
                            break;
                    }
                }

                // 3.4 Animation Loop Modifiers
                if (!string.IsNullOrEmpty(clip.TextLoopAnimation) && clip.TextLoopAnimation != "None")
                {
                    // The speed is in cycles per second, defaulting to 1. The intensity is a
                    // percentage, defaulting to 0.5 when it is 0 or below.
                    double speed = clip.TextLoopSpeed > 0 ? clip.TextLoopSpeed : 1.0;
                    double intensity = clip.TextLoopIntensity > 0 ? clip.TextLoopIntensity / 100.0 : 0.5;
                    double angle = relativeTime * speed * 2.0 * Math.PI;

                    // Matching is by substring in a fixed order and the first hit wins, so "Wave
                    // Float" is treated as float.
                    string loopLow = clip.TextLoopAnimation.ToLowerInvariant();
                    if (loopLow.Contains("float") || loopLow.Contains("drift"))
                    {
                        // Loop motions add to the transition offsets instead of replacing them.
                        dY += Math.Sin(angle) * 12.0 * intensity * scaleFactor;
                        dX += Math.Cos(angle * 0.5) * 8.0 * intensity * scaleFactor;
                    }
                    else if (loopLow.Contains("pulse") || loopLow.Contains("heartbeat"))
                    {
                        // The pulse swings the scale by ±12% times the intensity, and heartbeat
                        // does so at twice the rate.
                        scMul *= 1.0 + Math.Sin(angle * (loopLow.Contains("heartbeat") ? 2.0 : 1.0)) * 0.12 * intensity;
                    }
                    else if (loopLow.Contains("shake") || loopLow.Contains("shiver"))
                    {
                        // The shake moves only horizontally, at eight times the base rate.
                        dX += Math.Sin(angle * 8.0) * 8.0 * intensity * scaleFactor;
                    }
                    else if (loopLow.Contains("bob") || loopLow.Contains("wave"))
                    {
                        dY += Math.Sin(angle * 2.0) * 14.0 * intensity * scaleFactor;
                    }
                    else if (loopLow.Contains("tilt") || loopLow.Contains("swing") || loopLow.Contains("pendulum"))
                    {
                        // The tilt swings ±10° times the intensity, once per cycle.
                        deltaRotVal += Math.Sin(angle) * 10.0 * intensity;
                    }
                    else if (loopLow.Contains("wiggle") || loopLow.Contains("jiggle"))
                    {
                        deltaRotVal += Math.Sin(angle * 5.0) * 6.0 * intensity;
                        dX += Math.Cos(angle * 4.0) * 5.0 * intensity * scaleFactor;
                    }
                    else if (loopLow.Contains("bounce"))
                    {
                        // The absolute sine times a negative value makes the text hop only upward,
                        // never below its rest position.
                        dY += Math.Abs(Math.Sin(angle * 1.5)) * -16.0 * intensity * scaleFactor;
                    }
                }

                // Calculate interpolated transform values
                double curX = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "TextPositionX" || k.Property == "PositionX")
                    ? clip.GetInterpolatedValue(relativeTime, "TextPositionX", clip.TextPositionX)
                    : clip.TextPositionX;
                double curY = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "TextPositionY" || k.Property == "PositionY")
                    ? clip.GetInterpolatedValue(relativeTime, "TextPositionY", clip.TextPositionY)
                    : clip.TextPositionY;
                double curScale = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Scale")
                    ? clip.GetInterpolatedValue(relativeTime, "Scale", clip.Scale)
                    : clip.Scale;
                double curRotation = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "TextRotation" || k.Property == "Rotation")
                    ? clip.GetInterpolatedValue(relativeTime, "TextRotation", clip.TextRotation)
                    : clip.TextRotation;
                double curOpacity = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == "Opacity" || k.Property == "TextOpacity")
                    ? clip.GetInterpolatedValue(relativeTime, "TextOpacity", clip.TextOpacity)
                    : clip.TextOpacity;

                // The keyframed percent scale is multiplied by the transition and loop factor, so
                // 120 with scMul 0.5 gives 0.6.
                scaleTransform.ScaleX = (curScale / 100.0) * scMul;
                scaleTransform.ScaleY = (curScale / 100.0) * scMul;
                rotateTransform.Angle = curRotation + deltaRotVal;

                // The position is in design units and is scaled, while dX and dY are already in
                // frame pixels.
                translateTransform.X = curX * scaleFactor + dX;
                translateTransform.Y = curY * scaleFactor + dY;
                // The opacity is the product of the keyframed percentage and both transition
                // factors, clamped. For example, 80 × 0.5 × 1 gives 0.4.
                border.Opacity = Math.Clamp((curOpacity / 100.0) * opMul * opacityValue, 0.0, 1.0);

                // Render
                gridWrapper.UpdateLayout();
                // Clear is required because Render draws over existing content, so earlier frames
                // would otherwise show through.
                rTarget.Clear();
                rTarget.Render(gridWrapper);

                // The copy fills the buffer with premultiplied BGRA rows of the given stride, then
                // the full buffer goes to the stream as one frame.
                rTarget.CopyPixels(pixelBuffer, stride, 0);
                inStream.Write(pixelBuffer, 0, pixelBuffer.Length);
            }
        }
    }
}
