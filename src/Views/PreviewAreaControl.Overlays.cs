/*
 * Renders the editor preview's overlay layer: a picture overlay, one styled and animated text
 * overlay, and the placeholder shown when nothing is on screen, plus the media-opened and
 * media-ended handlers for the main and per-track players. The text path works in stages. It
 * builds the display string, applies font and layout, computes in, out and loop animation terms,
 * then folds them into one opacity and one scale, rotate and translate group. Every setter
 * finishes by calling UpdateEmptyOverlayVisibility, so the placeholder tracks the combined state
 * of all visuals.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using PeltaTix.Models;

namespace PeltaTix.Views
{
    public partial class PreviewAreaControl : UserControl
    {
        /// <summary>
        /// Shows the placeholder only when the main player has no source and every overlay, track
        /// player and track image is hidden. A null element counts as hidden, so a partly built
        /// template still yields a correct result.
        /// </summary>
        public void UpdateEmptyOverlayVisibility()
        {
            // Without the placeholder element there is nothing to toggle, so the check is skipped.
            if (EmptyOverlay == null) return;

            bool isEmpty = (PreviewPlayer == null || PreviewPlayer.Source == null) &&
                           (PictureOverlay == null || PictureOverlay.Visibility != Visibility.Visible) &&
                           (TextOverlay == null || TextOverlay.Visibility != Visibility.Visible) &&
                           (Player_V1 == null || Player_V1.Visibility != Visibility.Visible) &&
                           (Player_V2 == null || Player_V2.Visibility != Visibility.Visible) &&
                           (Player_P1 == null || Player_P1.Visibility != Visibility.Visible) &&
                           (Image_V1 == null || Image_V1.Visibility != Visibility.Visible) &&
                           (Image_V2 == null || Image_V2.Visibility != Visibility.Visible) &&
                           (Image_P1 == null || Image_P1.Visibility != Visibility.Visible);

            EmptyOverlay.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Makes paused players repaint after a visual change. Any exception is ignored, so a
        /// player in a bad state cannot break the caller.
        /// </summary>
        public void ForceRefreshRender()
        {
            try
            {
                // Nudge every visible player so the renderer repaints its current frame
                // without a position seek.
                if (PreviewPlayer != null)
                {
                    double orig = PreviewPlayer.Opacity;
                    PreviewPlayer.Opacity = Math.Max(0.01, Math.Min(1.0, orig)); // Slight layout delta kick
                    PreviewPlayer.Opacity = orig;
                }

                // Each track player that is visible, has a source, and sits in a non-playing state
                // gets a muted Play then Pause. That makes the paused element draw its frame at
                // the current position; the previous volume is restored afterwards.
                foreach (var id in GetAllTrackIds())
                {
                    var player = GetTrackPlayer(id);
                    if (player != null && player.Visibility == Visibility.Visible && !_isPlaying && player.Source != null)
                    {
                        // With ScrubbingEnabled, a paused MediaElement renders frames when its
                        // position changes, which the paused preview depends on.
                        player.ScrubbingEnabled = true;
                        double origVol = player.Volume;
                        player.Volume = 0;
                        player.Play();
                        player.Pause();
                        player.Volume = origVol;
                    }
                }
                // Re-evaluated here because the nudged players may now count as visible content.
                UpdateEmptyOverlayVisibility();
            }
            catch { }
        }

        /// <summary>
        /// Shows the clip's image with its opacity, scale, mirroring and rotation, or hides the
        /// overlay when there is no usable file. The decoded bitmap is cached by path in
        /// _loadedPicturePath, so repeated calls for the same clip only update the transforms.
        /// </summary>
        public void SetPictureOverlay(TimelineClip? clip)
        {
            if (PictureOverlay == null) return;

            // A null clip, empty path or missing file clears the source and the cached path.
            // Because the cache is cleared, the next valid clip is always decoded again.
            if (clip == null || string.IsNullOrEmpty(clip.FilePath) || !File.Exists(clip.FilePath))
            {
                PictureOverlay.Visibility = Visibility.Collapsed;
                PictureOverlay.Source = null;
                _loadedPicturePath = null;
                UpdateEmptyOverlayVisibility();
                return;
            }

            try
            {
                if (_loadedPicturePath != clip.FilePath)
                {
                    // OnLoad decodes the whole image during EndInit, so the file is not read
                    // lazily later. Freezing makes the bitmap immutable, which lets WPF share it
                    // without change tracking.
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(clip.FilePath);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    if (bitmap.CanFreeze) bitmap.Freeze();

                    PictureOverlay.Source = bitmap;
                    _loadedPicturePath = clip.FilePath;
                }

                // Clip values are percentages, so an Opacity of 75 gives 0.75 and a Scale of 150
                // gives a 1.5 factor.
                PictureOverlay.Opacity = clip.Opacity / 100.0;

                if (PictureScale != null)
                {
                    double sc = clip.Scale / 100.0;
                    // Mirroring is a negative horizontal scale. For example, Scale 80 with
                    // IsMirrored gives ScaleX -0.8 and ScaleY 0.8.
                    PictureScale.ScaleX = clip.IsMirrored ? -sc : sc;
                    PictureScale.ScaleY = sc;
                }

                if (PictureRotation != null)
                {
                    PictureRotation.Angle = clip.Rotation;
                }

                PictureOverlay.Visibility = Visibility.Visible;
            }
            catch
            {
                // On a decode or URI failure the overlay is hidden and the cache cleared, so the
                // same path is retried on the next call rather than treated as loaded.
                PictureOverlay.Visibility = Visibility.Collapsed;
                PictureOverlay.Source = null;
                _loadedPicturePath = null;
            }
            UpdateEmptyOverlayVisibility();
        }

        /// <summary>
        /// Renders a text clip at a playhead time. It derives the string, applies typography and an
        /// optional background, then computes animation terms for the intro, outro and loop. Those
        /// terms are applied as opacity and a transform on the border, or on the text itself when
        /// there is no border. A negative playheadSeconds skips every animation and leaves the
        /// static layout.
        /// </summary>
        public void SetTextOverlay(TimelineClip? clip, double playheadSeconds = 0)
        {
            if (TextOverlay == null) return;

            // An empty name means nothing to draw. The loaded-text markers reset to null and -1 so
            // later callers can tell that no text is shown.
            if (clip == null || string.IsNullOrEmpty(clip.Name))
            {
                if (TextOverlayBorder != null) TextOverlayBorder.Visibility = Visibility.Collapsed;
                TextOverlay.Visibility = Visibility.Collapsed;
                TextOverlay.Text = string.Empty;
                _loadedTextName = null;
                _loadedTextOpacity = -1;
                UpdateEmptyOverlayVisibility();
                return;
            }
            
            string displayedText = clip.Name ?? "";
            // "TT" gives upper case, "tt" lower case and "Tt" title case. Title case lowercases
            // first because TextInfo.ToTitleCase leaves all-caps words unchanged.
            if (clip.TextCase == "TT") displayedText = displayedText.ToUpper();
            else if (clip.TextCase == "tt") displayedText = displayedText.ToLower();
            else if (clip.TextCase == "Tt") displayedText = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(displayedText.ToLower());

            TextOverlay.Text = displayedText;
            
            // An unset, "System" or "Segoe UI" font is replaced by a script-specific one. If
            // WhisperCaptionService.DetectScriptFromText returns an empty script, Segoe UI stays;
            // otherwise GetFontForLanguage picks the font for that script. An explicitly chosen
            // font is kept as is.
            string bestFont = string.IsNullOrEmpty(clip.TextFontFamily) || clip.TextFontFamily == "System" || clip.TextFontFamily == "Segoe UI" 
                ? (string.IsNullOrEmpty(Services.WhisperCaptionService.DetectScriptFromText(displayedText)) ? "Segoe UI" : Services.WhisperCaptionService.GetFontForLanguage(Services.WhisperCaptionService.DetectScriptFromText(displayedText)))
                : clip.TextFontFamily;

            TextOverlay.FontFamily = new System.Windows.Media.FontFamily(bestFont);
            // A size of 0 or less falls back to 28.
            TextOverlay.FontSize = clip.TextFontSize > 0 ? clip.TextFontSize : 28;
            if (clip.TextLineSpacing != 0)
            {
                TextOverlay.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                // Line height is font size plus spacing, floored at 1. Size 28 with spacing 6
                // gives 34, while spacing -40 gives -12, clamped to 1.
                TextOverlay.LineHeight = Math.Max(1.0, (clip.TextFontSize > 0 ? clip.TextFontSize : 28) + clip.TextLineSpacing);
            }
            else
            {
                // MaxHeight restores the default stacking, where each line is sized from its
                // content.
                TextOverlay.LineStackingStrategy = LineStackingStrategy.MaxHeight;
            }
            
            TextOverlay.FontWeight = clip.TextBold ? FontWeights.Bold : FontWeights.Normal;
            TextOverlay.FontStyle = clip.TextItalic ? FontStyles.Italic : FontStyles.Normal;
            TextOverlay.TextDecorations = clip.TextUnderline ? System.Windows.TextDecorations.Underline : null;
            // The colour name is resolved by GetBrushFromColorName, and an unknown or empty name
            // falls back to white.
            TextOverlay.Foreground = GetBrushFromColorName(clip.TextColor, System.Windows.Media.Brushes.White);

            // Any alignment value other than "Left" or "Right", including null, centres the text.
            if (clip.TextAlignment == "Left") TextOverlay.TextAlignment = TextAlignment.Left;
            else if (clip.TextAlignment == "Right") TextOverlay.TextAlignment = TextAlignment.Right;
            else TextOverlay.TextAlignment = TextAlignment.Center;

            TextOverlay.HorizontalAlignment = HorizontalAlignment.Center;
            TextOverlay.VerticalAlignment = VerticalAlignment.Center;
            TextOverlay.Margin = new Thickness(0);

            // Bound max width
            double canvasWidth = CanvasFrameBorder != null && CanvasFrameBorder.ActualWidth > 50 
                ? CanvasFrameBorder.ActualWidth : 800.0;
            // Wrapping width is 92% of the frame, with at least 160 px. A frame of 1000 px gives
            // 920. A frame of 50 px or less, or a missing frame, uses 800 and gives 736.
            TextOverlay.MaxWidth = Math.Max(160, canvasWidth * 0.92);

            if (clip.TextBackground)
            {
                // The named colours can be shared frozen brushes from Brushes, which cannot be
                // modified. Cloning gives a private brush whose Opacity can be set without
                // touching the shared one.
                var bg = GetBrushFromColorName(clip.TextBackgroundColor, System.Windows.Media.Brushes.Black).Clone();
                bg.Opacity = clip.TextBackgroundOpacity / 100.0;
                // With a border, the padded rounded background goes on the border and the inner
                // text stays transparent. Without one, the background and a slightly narrower
                // padding go on the text block itself.
                if (TextOverlayBorder != null)
                {
                    TextOverlayBorder.Background = bg;
                    TextOverlayBorder.Padding = new Thickness(14, 6, 14, 6);
                    TextOverlayBorder.CornerRadius = new CornerRadius(6);
                    TextOverlay.Background = System.Windows.Media.Brushes.Transparent;
                    TextOverlay.Padding = new Thickness(0);
                }
                else
                {
                    TextOverlay.Background = bg;
                    TextOverlay.Padding = new Thickness(12, 6, 12, 6);
                }
            }
            else
            {
                // Turning the background off resets both elements, so no padding or fill from an
                // earlier styled clip remains.
                if (TextOverlayBorder != null)
                {
                    TextOverlayBorder.Background = System.Windows.Media.Brushes.Transparent;
                    TextOverlayBorder.Padding = new Thickness(0);
                }
                TextOverlay.Background = System.Windows.Media.Brushes.Transparent;
                TextOverlay.Padding = new Thickness(0);
            }

            // Animation math variables
            double timeIn = playheadSeconds >= clip.StartSeconds ? Math.Max(0, playheadSeconds - clip.StartSeconds) : 0;
            // timeIn is the seconds elapsed since the clip start, 0 before it. timeOut is the
            // seconds left until the clip end, 0 once past it. A clip starting at 10 s lasting 5
            // s, at playhead 13 s, gives timeIn 3 and timeOut 2.
            double timeOut = Math.Max(0, clip.StartSeconds + clip.DurationSeconds - playheadSeconds);

            // Special per-character typewriter dynamic rendering!
            if (clip.TransitionInType == "Typewriter" || (clip.Track == "T1" && clip.TransitionInType == "Typewriter"))
            {
                // Typewriter reveals a growing prefix of the text. Without an explicit
                // in-duration, typing takes 85% of the clip, capped at duration minus 0.2 and
                // floored at 0.6. A 4 s clip types over 3.4 s, so at timeIn 1.7 ten elements show
                // five plus the caret.
                if (playheadSeconds >= 0)
                {
                    double totalTyping = clip.TransitionInDuration > 0 ? clip.TransitionInDuration : Math.Max(0.6, Math.Min(clip.DurationSeconds * 0.85, clip.DurationSeconds - 0.2));
                    // Guards against a near-zero typing span, which would turn the progress ratio
                    // into a jump or a division by zero.
                    if (totalTyping <= 0.05) totalTyping = 0.5;
                    
                    double progressRatio = Math.Clamp(timeIn / totalTyping, 0, 1.0);
                    
                    // Split into visual text elements/characters
                    var textElements = new System.Collections.Generic.List<string>();
                    // Splits on text elements rather than chars, so surrogate pairs and combining
                    // marks appear whole instead of as broken halves.
                    var tee = System.Globalization.StringInfo.GetTextElementEnumerator(displayedText);
                    while (tee.MoveNext()) textElements.Add(tee.GetTextElement());
                    
                    if (textElements.Count > 0)
                    {
                        // Rounds to the nearest element. With 7 elements at progress 0.5, 3.5
                        // rounds to 4 under the default banker's rounding, which rounds halves to
                        // even.
                        int visibleLen = (int)Math.Round(progressRatio * textElements.Count);
                        string visibleText = string.Concat(textElements.Take(visibleLen));
                        
                        // Append neat blinking text cursor caret if actively typing!
                        if (progressRatio < 1.0 && timeIn > 0.05)
                        {
                            // The caret shows only mid-typing. It stays hidden in the first 0.05 s
                            // and once all text is revealed.
                            visibleText += "▌";
                        }
                        TextOverlay.Text = visibleText;
                    }
                }
            }

            // Neutral animation terms: two opacity factors, offsets in pixels, a scale factor and
            // a rotation in degrees. The in, out and loop stages each overwrite or add to these
            // before they are applied.
            double opacityMult = 1.0;
            double outOpacityMult = 1.0;
            double animXOffset = 0;
            double animYOffset = 0;
            double scaleMult = 1.0;
            double animRotationOffset = 0;

            if (playheadSeconds >= 0)
            {
                // ── ANIMATION IN LOGIC ──
                if (clip.TransitionInDuration > 0 && !string.IsNullOrEmpty(clip.TransitionInType) && clip.TransitionInType != "None" && timeIn < clip.TransitionInDuration)
                {
                    // ratio runs from 0 at the clip start to 1 when the intro ends. Each case
                    // eases from an offset or reduced state toward the neutral one as ratio
                    // reaches 1.
                    double ratio = Math.Clamp(timeIn / clip.TransitionInDuration, 0, 1.0);
                    switch (clip.TransitionInType)
                    {
                        case "Typewriter":
                            // The reveal is done by the typewriter block above, so the intro only
                            // keeps full opacity.
                            opacityMult = 1.0; // Visible characters are already typing out block by block!
                            break;
                        case "Fade In":
                        case "Fade":
                            opacityMult = ratio;
                            break;
                        case "Movie Down":
                        case "Movie Scroll Down":
                        case "Movie Scroll":
                            // Movement starts at 75% of the overlay canvas height, or 320 px when
                            // the canvas has no height. The negative sign starts the text above
                            // its resting place. Opacity reaches 1 at ratio 0.56 because of the
                            // 1.8 factor.
                            animYOffset = -(1.0 - ratio) * (TransformOverlayCanvas != null && TransformOverlayCanvas.Height > 0 ? TransformOverlayCanvas.Height * 0.75 : 320);
                            opacityMult = Math.Clamp(ratio * 1.8, 0, 1.0); // Crisp quick opacity delta instead of delayed start!
                            break;
                        case "Movie Scroll Up":
                        case "Movie Credits":
                        case "Movie Up":
                            // Same travel as the downward variant but starting below the resting
                            // place.
                            animYOffset = (1.0 - ratio) * (TransformOverlayCanvas != null && TransformOverlayCanvas.Height > 0 ? TransformOverlayCanvas.Height * 0.75 : 320);
                            opacityMult = Math.Clamp(ratio * 1.8, 0, 1.0);
                            break;
                        case "Marquee Left":
                        case "Right to Left":
                        case "R to L":
                            // Starts 80% of the canvas width to the right, or 460 px without a
                            // width, and moves left to rest.
                            animXOffset = (1.0 - ratio) * (TransformOverlayCanvas != null && TransformOverlayCanvas.Width > 0 ? TransformOverlayCanvas.Width * 0.8 : 460);
                            opacityMult = Math.Clamp(ratio * 1.6, 0, 1.0);
                            break;
                        case "Left to Right":
                        case "Marquee Right":
                        case "L to R":
                            // Mirror of the right-to-left case: starts to the left and moves
                            // right.
                            animXOffset = -(1.0 - ratio) * (TransformOverlayCanvas != null && TransformOverlayCanvas.Width > 0 ? TransformOverlayCanvas.Width * 0.8 : 460);
                            opacityMult = Math.Clamp(ratio * 1.6, 0, 1.0);
                            break;
                        case "Corner Rise SW":
                        case "Corner SW":
                            // Corner entries use fixed distances of 360 px horizontally and 240 px
                            // vertically, with signs choosing the starting corner. SW starts left
                            // and below, since positive Y points down.
                            animXOffset = -(1.0 - ratio) * 360;
                            animYOffset = (1.0 - ratio) * 240;
                            opacityMult = Math.Clamp(ratio * 1.6, 0, 1.0);
                            break;
                        case "Corner Drop NW":
                        case "Corner NW":
                            animXOffset = -(1.0 - ratio) * 360;
                            animYOffset = -(1.0 - ratio) * 240;
                            opacityMult = Math.Clamp(ratio * 1.6, 0, 1.0);
                            break;
                        case "Corner In NE":
                        case "Corner NE":
                            animXOffset = (1.0 - ratio) * 360;
                            animYOffset = -(1.0 - ratio) * 240;
                            opacityMult = Math.Clamp(ratio * 1.6, 0, 1.0);
                            break;
                        case "Corner In SE":
                        case "Corner SE":
                            animXOffset = (1.0 - ratio) * 360;
                            animYOffset = (1.0 - ratio) * 240;
                            opacityMult = Math.Clamp(ratio * 1.6, 0, 1.0);
                            break;
                        case "Slide Left":
                        case "Slide Right":
                            // Slide Left starts 300 px to the right, with dir 1, and moves left.
                            // Slide Right starts 300 px to the left, with dir -1.
                            int dir = (clip.TransitionInType == "Slide Right") ? -1 : 1;
                            animXOffset = dir * (1.0 - ratio) * 300;
                            opacityMult = Math.Clamp(ratio * 1.5, 0, 1.0);
                            break;
                        case "Slide Up":
                        case "Fly Up":
                            // Positive Y starts the text below, so it rises 150 px into place.
                            animYOffset = (1.0 - ratio) * 150;
                            opacityMult = Math.Clamp(ratio * 1.5, 0, 1.0);
                            break;
                        case "Slide Down":
                        case "Bounce Slide Down":
                            animYOffset = -(1.0 - ratio) * 150;
                            opacityMult = Math.Clamp(ratio * 1.5, 0, 1.0);
                            break;
                        case "Zoom In":
                        case "Zoom Pop":
                            // Sine ease-out from 10% to full size. At ratio 0.5 the scale is 0.1 +
                            // 0.9 × 0.707, about 0.74.
                            scaleMult = 0.1 + 0.9 * Math.Sin(ratio * Math.PI * 0.5);
                            opacityMult = ratio;
                            break;
                        case "Bounce":
                        case "Bounce Drop":
                            double easeBounce = Math.Sin(ratio * Math.PI * 0.5);
                            // A cosine oscillation damped by the eased ratio. At ratio 0 the
                            // offset is 140 px down; it swings around the rest position and is 0
                            // at ratio 1.
                            animYOffset = (1.0 - easeBounce) * 140 * Math.Cos(ratio * Math.PI * 2.5);
                            opacityMult = ratio;
                            break;
                        case "Glitch Slide":
                        case "Cyber Glitch":
                        case "Glitch":
                        case "Glitch Shatter":
                            double glitchJitter = ratio;
                            // Random jitter runs only for the first 80% of the intro and shrinks
                            // as ratio grows. At ratio 0.5 X lies within ±11 px and Y within ±6
                            // px. It changes on every call because _rnd is sampled each time.
                            if (glitchJitter < 0.8)
                            {
                                animXOffset = (_rnd.NextDouble() * 2.0 - 1.0) * 22.0 * (1.0 - glitchJitter);
                                animYOffset = (_rnd.NextDouble() * 2.0 - 1.0) * 12.0 * (1.0 - glitchJitter);
                            }
                            opacityMult = Math.Clamp(ratio * 1.3, 0, 1.0);
                            break;
                        case "Spin In":
                        case "Spin Zoom":
                            // Grows from zero size while unwinding one full turn, 360 degrees down
                            // to 0.
                            scaleMult = ratio;
                            animRotationOffset = (1.0 - ratio) * 360;
                            opacityMult = ratio;
                            break;
                        case "Elastic Zoom":
                            // Cubic ease-out: ratio 0.5 gives 0.875, so the scale is 0.3 + 0.7 ×
                            // 0.875 = 0.9125.
                            double elasticRatio = 1.0 - Math.Pow(1.0 - ratio, 3);
                            scaleMult = 0.3 + 0.7 * elasticRatio;
                            opacityMult = ratio;
                            break;
                        default:
                            // Any other transition resolves through the TransitionEngine.
                            if (TransitionEngine.IsActive(clip.TransitionInType, clip.TransitionInDuration))
                            {
                                // The resolved style decides which terms apply. Each animated
                                // value moves from its From value to neutral along the eased
                                // progress. A Travel of 0 or less counts as 1, so DirX 1 at rem
                                // 0.5 with Travel 2 gives an X offset of 300 px.
                                var ts = TransitionEngine.Resolve(clip.TransitionInType);
                                double progress = TransitionEngine.ApplyEasing(ts, ratio);
                                double rem = 1.0 - progress;
                                if (ts.Fades) opacityMult = ts.OpacityFrom + (1.0 - ts.OpacityFrom) * progress;
                                if (ts.MovesScale) scaleMult = ts.ScaleFrom + (1.0 - ts.ScaleFrom) * progress;
                                if (ts.Rotates) animRotationOffset = ts.Rotation * rem;
                                if (ts.MovesPosition)
                                {
                                    animXOffset = ts.DirX * rem * 300.0 * (ts.Travel <= 0 ? 1.0 : ts.Travel);
                                    animYOffset = ts.DirY * rem * 200.0 * (ts.Travel <= 0 ? 1.0 : ts.Travel);
                                }
                            }
                            break;
                    }
                }

                // ── ANIMATION OUT LOGIC ──
                if (clip.TransitionOutDuration > 0 && !string.IsNullOrEmpty(clip.TransitionOutType) && clip.TransitionOutType != "None" && timeOut < clip.TransitionOutDuration)
                {
                    // ratio here is the share of the outro still remaining: 1 when it starts and 0
                    // at the clip end. A 1 s outro with 0.25 s left gives 0.25. The outro sets its
                    // offsets outright, replacing any intro offset when the two overlap.
                    double ratio = Math.Clamp(timeOut / clip.TransitionOutDuration, 0, 1.0);
                    switch (clip.TransitionOutType)
                    {
                        case "Fade Out":
                            outOpacityMult = ratio;
                            break;
                        case "Slide Right":
                        case "Slide Left":
                            // Slide Right leaves toward the right, up to 300 px, and Slide Left
                            // toward the left, both fading out together.
                            int dir = (clip.TransitionOutType == "Slide Right") ? 1 : -1;
                            animXOffset = dir * (1.0 - ratio) * 300;
                            outOpacityMult = ratio;
                            break;
                        case "Fly Up":
                            // Moves up to 150 px upward as it fades.
                            animYOffset = -(1.0 - ratio) * 150;
                            outOpacityMult = ratio;
                            break;
                        default:
                            // Any other outro name fades, so an unrecognised type still disappears
                            // smoothly.
                            outOpacityMult = ratio;
                            break;
                    }
                }
            }

            // ── PERSISTENT LOOP ANIMATION DRIVER (Float / Drift / Pulse / Heartbeat / Shake / Bob / Wave / Tilt / Swing / Wiggle / Bounce) ──
            if (!string.IsNullOrEmpty(clip.TextLoopAnimation) && clip.TextLoopAnimation != "None" && playheadSeconds >= 0)
            {
                // Speed is cycles per second and defaults to 1. Intensity is a percentage that
                // defaults to 0.5 when unset or 0 or less. t is the phase in radians since the
                // clip start, so at speed 1, 0.25 s in, t is π/2.
                double spd = clip.TextLoopSpeed > 0 ? clip.TextLoopSpeed : 1.0;
                double intensity = clip.TextLoopIntensity > 0 ? (clip.TextLoopIntensity / 100.0) : 0.5;
                double t = (playheadSeconds - clip.StartSeconds) * spd * Math.PI * 2.0;
                // Names are matched by substring in a fixed order, and the first match wins.
                // "Bounce Float" therefore floats, and the bounce branch is only reached when no
                // earlier keyword matches. Loop terms are added on top of the in and out terms.
                string pattern = clip.TextLoopAnimation.ToLowerInvariant();

                if (pattern.Contains("float") || pattern.Contains("drift"))
                {
                    // At intensity 0.5 this gives a vertical sway of ±6 px and a half-speed
                    // horizontal drift of ±4 px.
                    animYOffset += Math.Sin(t) * 12.0 * intensity;
                    animXOffset += Math.Cos(t * 0.5) * 8.0 * intensity;
                }
                else if (pattern.Contains("pulse") || pattern.Contains("heartbeat"))
                {
                    // Scales by up to ±12% times intensity. Heartbeat pulses at twice the phase
                    // rate.
                    scaleMult *= 1.0 + (Math.Sin(t * (pattern.Contains("heartbeat") ? 2.0 : 1.0)) * 0.12 * intensity);
                }
                else if (pattern.Contains("shake") || pattern.Contains("shiver"))
                {
                    animXOffset += Math.Sin(t * 8.0) * 8.0 * intensity;
                }
                else if (pattern.Contains("bob") || pattern.Contains("wave"))
                {
                    animYOffset += Math.Sin(t * 2.0) * 14.0 * intensity;
                }
                else if (pattern.Contains("tilt") || pattern.Contains("swing") || pattern.Contains("pendulum"))
                {
                    animRotationOffset += Math.Sin(t) * 10.0 * intensity;
                }
                else if (pattern.Contains("wiggle") || pattern.Contains("jiggle"))
                {
                    animRotationOffset += Math.Sin(t * 5.0) * 6.0 * intensity;
                    animXOffset += Math.Cos(t * 4.0) * 5.0 * intensity;
                }
                else if (pattern.Contains("bounce"))
                {
                    // Only upward hops: the absolute sine keeps the offset between 0 and -16 px
                    // times intensity.
                    animYOffset += Math.Abs(Math.Sin(t * 1.5)) * -16.0 * intensity;
                }
            }

            // Apply opacity
            TextOverlay.Opacity = (clip.TextOpacity / 100.0) * opacityMult * outOpacityMult;

            // Apply stroke/glow/shadow effects
            if (clip.TextGlow)
            {
                // Only one effect is shown, with glow taking precedence over stroke and stroke
                // over shadow. Glow and stroke are both zero-depth drop shadows. An existing
                // effect is kept when its values match within small tolerances, so per-frame calls
                // do not create a new effect object each time.
                var colorBrush = GetBrushFromColorName(clip.TextGlowColor, System.Windows.Media.Brushes.Red) as System.Windows.Media.SolidColorBrush;
                var nextColor = colorBrush?.Color ?? System.Windows.Media.Colors.Red;
                var existing = TextOverlay.Effect as System.Windows.Media.Effects.DropShadowEffect;
                if (existing == null || existing.Color != nextColor || Math.Abs(existing.BlurRadius - clip.TextGlowRadius) >= 0.1 || existing.ShadowDepth != 0)
                {
                    TextOverlay.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = nextColor, BlurRadius = clip.TextGlowRadius, ShadowDepth = 0, Opacity = 1.0
                    };
                }
            }
            else if (clip.TextStroke)
            {
                var colorBrush = GetBrushFromColorName(clip.TextStrokeColor, System.Windows.Media.Brushes.Black) as System.Windows.Media.SolidColorBrush;
                var nextColor = colorBrush?.Color ?? System.Windows.Media.Colors.Black;
                // The stroke is approximated by blur radius, 1.5 times the thickness with a
                // minimum of 1. Thickness 2 gives a radius of 3.
                double th = Math.Max(1.0, clip.TextStrokeThickness * 1.5);
                var existing = TextOverlay.Effect as System.Windows.Media.Effects.DropShadowEffect;
                if (existing == null || existing.Color != nextColor || Math.Abs(existing.BlurRadius - th) >= 0.1 || existing.ShadowDepth != 0)
                {
                    TextOverlay.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = nextColor, BlurRadius = th, ShadowDepth = 0, Opacity = 1.0
                    };
                }
            }
            else if (clip.TextShadow)
            {
                var colorBrush = GetBrushFromColorName(clip.TextShadowColor, System.Windows.Media.Brushes.Black) as System.Windows.Media.SolidColorBrush;
                var nextColor = colorBrush?.Color ?? System.Windows.Media.Colors.Black;
                var existing = TextOverlay.Effect as System.Windows.Media.Effects.DropShadowEffect;
                // The shadow is replaced when any of colour, blur, depth, direction or opacity
                // differs from the clip. It uses a looser 0.05 tolerance for opacity because that
                // value is in the 0–1 range.
                if (existing == null || existing.Color != nextColor || Math.Abs(existing.BlurRadius - clip.TextShadowBlur) >= 0.1 || Math.Abs(existing.ShadowDepth - clip.TextShadowDepth) >= 0.1 || Math.Abs(existing.Direction - clip.TextShadowDirection) >= 0.1 || Math.Abs(existing.Opacity - clip.TextShadowOpacity) >= 0.05)
                {
                    TextOverlay.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = nextColor,
                        BlurRadius = clip.TextShadowBlur,
                        ShadowDepth = clip.TextShadowDepth,
                        Direction = clip.TextShadowDirection,
                        Opacity = clip.TextShadowOpacity
                    };
                }
            }
            else if (TextOverlay.Effect != null)
            {
                // With no effect flags set, any leftover effect from an earlier clip is removed.
                TextOverlay.Effect = null;
            }

            // Apply transform scale, rotate, and translate
            var transformGroup = new System.Windows.Media.TransformGroup();
            
            // Scale combines clip.Scale with the animation scale multiplier
            double combinedScale = (clip.Scale / 100.0) * scaleMult;
            // Uniform scale: clip Scale 120 with an animation factor of 0.5 gives 0.6.
            var scaleTransform = new System.Windows.Media.ScaleTransform(combinedScale, combinedScale);
            transformGroup.Children.Add(scaleTransform);
            
            // The rotation is the static text rotation plus the animated offset.
            var rotateTransform = new System.Windows.Media.RotateTransform(clip.TextRotation + animRotationOffset);
            transformGroup.Children.Add(rotateTransform);
            
            // Stored positions are scaled from an 800 px reference width to the overlay canvas. On
            // a 1600 px canvas, TextPositionX 100 becomes 200 px. Animation offsets are added
            // unscaled.
            double scaleCorr = TransformOverlayCanvas != null && TransformOverlayCanvas.Width > 0 ? (TransformOverlayCanvas.Width / 800.0) : 1.0;
            var translateTransform = new System.Windows.Media.TranslateTransform(clip.TextPositionX * scaleCorr + animXOffset, clip.TextPositionY * scaleCorr + animYOffset);
            // The group order is scale, then rotate, then translate. Translation comes last, so
            // offsets move the rotated text along screen axes instead of along its own rotated
            // axes.
            transformGroup.Children.Add(translateTransform);
            
            if (TextOverlayBorder != null)
            {
                // Scaling and rotation pivot on the element's centre. Only the outer element
                // carries the transform, so the background box and the text move together.
                TextOverlayBorder.RenderTransformOrigin = new Point(0.5, 0.5);
                TextOverlayBorder.RenderTransform = transformGroup;
                TextOverlayBorder.Visibility = Visibility.Visible;
                TextOverlay.RenderTransform = null; // Untransform inner text to avoid double transformation offsets!
            }
            else
            {
                TextOverlay.RenderTransformOrigin = new Point(0.5, 0.5);
                TextOverlay.RenderTransform = transformGroup;
            }

            _loadedTextName = clip.Name;
            _loadedTextOpacity = clip.Opacity;
            TextOverlay.Visibility = Visibility.Visible;
            UpdateEmptyOverlayVisibility();

            // Reference equality: the bounding box refreshes only when this exact clip object is
            // the one selected for transforming.
            if (_selectedClipForTransform == clip)
            {
                UpdateTransformBoundingBox();
            }
        }

        /// <summary>
        /// Resolves a colour name to a brush, falling back to defaultBrush when the name is empty
        /// or unparseable. Listed names are matched case-insensitively, and some of them map to
        /// fixed RGB values rather than to Brushes entries. Any other string goes to BrushConverter
        /// unchanged, so hex forms such as "#FF8800" and WPF named colours also work.
        /// </summary>
        private System.Windows.Media.Brush GetBrushFromColorName(string colorName, System.Windows.Media.Brush defaultBrush)
        {
            if (string.IsNullOrEmpty(colorName)) return defaultBrush;
            string c = colorName.ToLower();
            switch (c)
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
                case "gold": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 215, 0));
                case "lime": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(57, 255, 20));
                case "emerald": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                case "amber": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                case "coral": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 113, 133));
                case "magenta": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 20, 147));
                case "violet": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 92, 246));
                case "teal": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 212, 191));
                case "silver": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));
                case "navy": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 58, 138));
                case "crimson": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
                case "sky blue": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
                case "lavender": return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 132, 252));
                default:
                    // A string BrushConverter cannot parse throws, and that exception maps to the
                    // default. A null conversion result also maps to the default.
                    try { return new System.Windows.Media.BrushConverter().ConvertFromString(colorName) as System.Windows.Media.Brush ?? defaultBrush; }
                    catch { return defaultBrush; }
            }
        }

        /// <summary>
        /// Runs when any player finishes opening media. For the main player it syncs the frame rate
        /// and the total timecode. For a track player it applies a queued seek, or else schedules a
        /// preview refresh while paused.
        /// </summary>
        private void Player_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement me) me.ScrubbingEnabled = true;

            // NaturalDuration has no TimeSpan for sources without a known length, such as streams,
            // so those skip the timecode setup.
            if (sender == PreviewPlayer && PreviewPlayer.NaturalDuration.HasTimeSpan)
            {
                // Active loaded asset framerate syncing for SMPTE timecode preview
                try
                {
                    if (PreviewPlayer.Source != null && PreviewPlayer.Source.IsFile)
                    {
                        string filePath = PreviewPlayer.Source.LocalPath;
                        // The probed frame rate is used only when it lies between 1 and 480 fps.
                        // Otherwise _timecodeFps keeps its earlier value, and any probe exception
                        // is ignored.
                        double actualFps = PeltaTix.Helpers.FFmpegHelper.GetVideoFrameRate(filePath, 30.0);
                        if (actualFps >= 1.0 && actualFps <= 480.0)
                        {
                            _timecodeFps = actualFps;
                        }
                    }
                }
                catch { }

                // TotalTime mirrors the displayed text, so both stay in the same timecode format.
                TotalTimecode.Text = FormatTimecode(PreviewPlayer.NaturalDuration.TimeSpan);
                TotalTime = TotalTimecode.Text;
            }
            else if (sender is MediaElement trackPlayer)
            {
                trackPlayer.ScrubbingEnabled = true;
                string? trackId = null;
                // The three fixed players map to their track ids directly. Other players are found
                // by searching _dynamicPlayers, and a player found in neither place leaves trackId
                // null.
                if (trackPlayer == Player_V1) trackId = "V1";
                else if (trackPlayer == Player_V2) trackId = "V2";
                else if (trackPlayer == Player_P1) trackId = "P1";
                else
                {
                    foreach (var kv in _dynamicPlayers)
                    {
                        if (kv.Value == trackPlayer)
                        {
                            trackId = kv.Key;
                            break;
                        }
                    }
                }

                // A seek requested before the media opened is applied now and removed from
                // _pendingTrackSeeks, so it runs only once.
                if (trackId != null && _pendingTrackSeeks.TryGetValue(trackId, out double seekSec))
                {
                    _pendingTrackSeeks.Remove(trackId);
                    try
                    {
                        trackPlayer.Position = TimeSpan.FromSeconds(seekSec);
                        // While paused, a muted Play then Pause makes the element draw the frame
                        // at the new position.
                        if (!_isPlaying)
                        {
                            double origVol = trackPlayer.Volume;
                            trackPlayer.Volume = 0;
                            trackPlayer.Play();
                            trackPlayer.Pause();
                            trackPlayer.Volume = origVol;
                        }
                    }
                    catch { }
                }
                else if (!_isPlaying)
                {
                    // Force a WYSIWYG structural refresh
                    var videoEditor = FindParent<VideoEditorView>(this);
                    if (videoEditor != null)
                    {
                        // Deferred to Loaded priority so layout settles first. _isPlaying is
                        // checked again inside the callback because playback may have started
                        // before it runs.
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                        {
                            if (!_isPlaying)
                                videoEditor.UpdateLivePreviewAtPlayhead();
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Only the main player's end matters. With _isLooping it rewinds to zero and keeps
        /// playing; otherwise it stops through PausePlayback.
        /// </summary>
        private void Player_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender != PreviewPlayer) return;
            if (_isLooping)
            {
                PreviewPlayer.Position = TimeSpan.Zero;
                PreviewPlayer.Play();
            }
            else
            {
                PausePlayback();
            }
        }
    }
}
