/*
 * Keeps the properties panel's colour-grading visuals and text-clip controls in step with the
 * loaded clip. The update methods read a TimelineClip and move curve nodes and wheel thumbs and
 * refresh numeric labels. RenderColorWheelBitmaps paints every wheel background from one shared
 * frozen brush. The text handlers copy control values back into _loadedClip and raise
 * ClipPropertyChanged. Each handler returns early while _isUpdatingUI is set or no clip is loaded,
 * so filling the controls from a clip is not taken as an edit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Maps each curve value onto a 140-unit-high area with 0 at the bottom and 100 at the top,
        /// scaled by 1.4; for example a value of 50 gives y = 140 - 70 = 70.
        /// </summary>
        private void UpdateCurvesVisuals(TimelineClip clip)
        {
            double lumaStartY = 140 - (clip.CurveLumaStart * 1.4);
            double lumaEndY = 140 - (clip.CurveLumaEnd * 1.4);
            
            // A node's top is placed 3 units above its curve point.
            if (LumaNodeStart != null) Canvas.SetTop(LumaNodeStart, lumaStartY - 3);
            if (LumaNodeEnd != null) Canvas.SetTop(LumaNodeEnd, lumaEndY - 3);
            
            if (LumaCurvePath != null)
            {
                // The curve is a single straight segment from x 0 to x 140 between the start and
                // end levels, and each call replaces the whole geometry.
                var geom = new PathGeometry();
                var fig = new PathFigure { StartPoint = new Point(0, lumaStartY) };
                fig.Segments.Add(new LineSegment(new Point(140, lumaEndY), true));
                geom.Figures.Add(fig);
                LumaCurvePath.Data = geom;
            }

            // The red curve uses the same mapping and drawing as the luma curve.
            double redStartY = 140 - (clip.CurveRedStart * 1.4);
            double redEndY = 140 - (clip.CurveRedEnd * 1.4);
            
            if (RedNodeStart != null) Canvas.SetTop(RedNodeStart, redStartY - 3);
            if (RedNodeEnd != null) Canvas.SetTop(RedNodeEnd, redEndY - 3);
            
            if (RedCurvePath != null)
            {
                var geom = new PathGeometry();
                var fig = new PathFigure { StartPoint = new Point(0, redStartY) };
                fig.Segments.Add(new LineSegment(new Point(140, redEndY), true));
                geom.Figures.Add(fig);
                RedCurvePath.Data = geom;
            }
        }

        private void UpdateWheelThumbs(TimelineClip clip)
        {
            UpdateSingleWheelThumb(WheelShadowsThumb, clip.WheelShadowsR, clip.WheelShadowsG, clip.WheelShadowsB);
            UpdateSingleWheelThumb(WheelMidThumb, clip.WheelMidR, clip.WheelMidG, clip.WheelMidB);
            UpdateSingleWheelThumb(WheelTintThumb, clip.WheelTintR, clip.WheelTintG, clip.WheelTintB);
            UpdateSingleWheelThumb(WheelOffsetThumb, clip.WheelOffsetR, clip.WheelOffsetG, clip.WheelOffsetB);
        }

        /// <summary>
        /// Thumbs that were not found in the visual tree are skipped.
        /// </summary>
        private void UpdateSingleWheelThumb(Ellipse? thumb, double rVal, double gVal, double bVal)
        {
            if (thumb == null) return;

            // Projects the three channels onto a plane with red along +x, green at 120° and blue
            // at 240°, using screen y pointing down; equal R, G and B cancel to the centre. For
            // example R=1, G=0, B=0 gives x=1, y=0.
            double x = (rVal - (0.5 * gVal) - (0.5 * bVal));
            double y = ((-0.866025 * gVal) + (0.866025 * bVal));

            // 43,43 is treated as the wheel centre and 38 as the pixel length of a unit vector, so
            // pure red puts the thumb centre at 81,43. The -4 offsets then turn that centre into
            // the thumb's top-left corner.
            double px = 43 + x * 38;
            double py = 43 + y * 38;

            Canvas.SetLeft(thumb, px - 4);
            Canvas.SetTop(thumb, py - 4);
        }

        /// <summary>
        /// Paints the four wheels with the colour each point pushes, the same mapping as
        /// UpdateWheelFromMouse: red at 0°, green at 120°, blue at 240°, grey at the centre.
        /// </summary>
        private void RenderColorWheelBitmaps()
        {
            const int size = 76;
            var pixels = new byte[size * size * 4];
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    // The +0.5 samples each pixel's centre, measured from the middle of the
                    // 76-pixel square.
                    double x = px + 0.5 - size / 2.0;
                    double y = py + 0.5 - size / 2.0;
                    // Distance is divided by the 38-pixel radius and capped at 1, so the corners
                    // outside the circle keep full strength.
                    double strength = Math.Min(1.0, Math.Sqrt(x * x + y * y) / (size / 2.0));
                    // Negating y makes angles run counter-clockwise on screen, which matches the
                    // thumb placement in UpdateSingleWheelThumb.
                    double angle = Math.Atan2(-y, x);
                    int i = (py * size + px) * 4;
                    // Bgra32 stores blue first. Blue peaks at 240°, green at 120° and red at 0°.
                    // At the right edge this gives R 255, G 64, B 64, and the centre is 128 grey.
                    pixels[i] = WheelChannel(strength * Math.Cos(angle + Math.PI * 2.0 / 3.0));
                    pixels[i + 1] = WheelChannel(strength * Math.Cos(angle - Math.PI * 2.0 / 3.0));
                    pixels[i + 2] = WheelChannel(strength * Math.Cos(angle));
                    pixels[i + 3] = 255;
                }
            }
            // The stride is four bytes per pixel per row.
            var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
            var brush = new ImageBrush(bitmap);
            // The frozen brush cannot be modified and is shared by all four wheel shapes.
            brush.Freeze();
            foreach (var wheel in new[] { WheelShadowsImage, WheelMidImage, WheelTintImage, WheelOffsetImage })
            {
                if (wheel != null) wheel.Fill = brush;
            }
        }

        /// <summary>
        /// Maps -1..1 to 0..255; 0 becomes 127.5, and Math.Round's default midpoint-to-even mode
        /// turns that into 128.
        /// </summary>
        private static byte WheelChannel(double value) => (byte)Math.Round(Math.Clamp(0.5 + 0.5 * value, 0.0, 1.0) * 255);

        private void UpdateWheelTexts(TimelineClip clip)
        {
            // Invariant culture keeps a dot as the decimal separator whatever the system locale
            // is, for example 0.5 becomes "0.50".
            if (WheelShadowsRText != null) WheelShadowsRText.Text = clip.WheelShadowsR.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (WheelShadowsGText != null) WheelShadowsGText.Text = clip.WheelShadowsG.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (WheelShadowsBText != null) WheelShadowsBText.Text = clip.WheelShadowsB.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

            if (WheelMidRText != null) WheelMidRText.Text = clip.WheelMidR.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (WheelMidGText != null) WheelMidGText.Text = clip.WheelMidG.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (WheelMidBText != null) WheelMidBText.Text = clip.WheelMidB.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

            if (WheelTintRText != null) WheelTintRText.Text = clip.WheelTintR.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (WheelTintGText != null) WheelTintGText.Text = clip.WheelTintG.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (WheelTintBText != null) WheelTintBText.Text = clip.WheelTintB.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

            if (WheelOffsetRText != null) WheelOffsetRText.Text = clip.WheelOffsetR.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (WheelOffsetGText != null) WheelOffsetGText.Text = clip.WheelOffsetG.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (WheelOffsetBText != null) WheelOffsetBText.Text = clip.WheelOffsetB.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void TextSubTab_Checked(object sender, RoutedEventArgs e)
        {
            // Does nothing until both sub-panels exist. Tags other than "Text" and "Anim" leave
            // the visibility unchanged.
            if (SubPanelText == null || SubPanelAnim == null) return;

            var radioBtn = sender as System.Windows.Controls.RadioButton;
            if (radioBtn != null && radioBtn.Tag is string tag)
            {
                if (tag == "Text")
                {
                    SubPanelText.Visibility = Visibility.Visible;
                    SubPanelAnim.Visibility = Visibility.Collapsed;
                }
                else if (tag == "Anim")
                {
                    SubPanelText.Visibility = Visibility.Collapsed;
                    SubPanelAnim.Visibility = Visibility.Visible;
                    // The control may not be laid out yet, so a width of 320 is used until
                    // ActualWidth is non-zero.
                    double widthToUse = this.ActualWidth > 0 ? this.ActualWidth : 320;
                    UpdateResponsiveCardWidth(widthToUse);
                    // A second pass at Loaded priority runs after layout has measured the newly
                    // visible panel, so the card width uses the final width.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                    {
                        double finalWidth = this.ActualWidth > 0 ? this.ActualWidth : 320;
                        UpdateResponsiveCardWidth(finalWidth);
                    }));
                }
            }
        }

        private void BtnAddTextToTimeline_Click(object sender, RoutedEventArgs e)
        {
            // The timeline is reached through the ancestor VideoEditorView. The chain stops at the
            // first null and reports a status message instead of throwing.
            var videoEditor = FindParent<VideoEditorView>(this);
            var timelineControl = videoEditor?.TimelineTool?.InnerTimelineControl;
            if (timelineControl == null)
            {
                SetStatusMessage("Timeline is not available.");
                return;
            }

            double playhead = timelineControl.PlayheadSeconds;
            timelineControl.AddTextClipAt("T1", playhead);
            SetStatusMessage($"Added text clip at {playhead:F1}s.");

            // Focusing and selecting the text box's contents lets the next keystrokes replace them
            // directly.
            if (TextContentBox != null)
            {
                TextContentBox.Focus();
                TextContentBox.SelectAll();
            }
        }

        private void TextContentBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            // The typed text also becomes the clip's name and the panel header.
            _loadedClip.Name = TextContentBox.Text;
            if (ClipNameText != null) ClipNameText.Text = TextContentBox.Text;
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void CboFontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (CboFontFamily.SelectedItem is ComboBoxItem item)
            {
                // If the item's content converts to null, the font family falls back to "System".
                _loadedClip.TextFontFamily = item.Content.ToString() ?? "System";
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        private void TextFontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            _loadedClip.TextFontSize = e.NewValue;
            // The label shows the size truncated to an integer, for example 24.7 is shown as "24".
            if (TextFontSizeText != null) TextFontSizeText.Text = $"{(int)e.NewValue}";
            // Keyframe recording happens before listeners are notified, so they see the updated
            // keyframe.
            UpdateKeyframeIfActive("TextFontSize", e.NewValue);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void TextPattern_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            // All three toggles are read on every click, so any one click syncs all of them. A
            // missing button counts as unchecked.
            _loadedClip.TextBold = BtnBold?.IsChecked == true;
            _loadedClip.TextUnderline = BtnUnderline?.IsChecked == true;
            _loadedClip.TextItalic = BtnItalic?.IsChecked == true;
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void TextCase_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events go through the same logic as clicks.
            TextCase_Click(sender, e);
        }

        private void TextCase_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            // The first checked button wins. If none are checked, TextCase keeps its old value but
            // the change event is still raised.
            if (BtnCaseUpper?.IsChecked == true) _loadedClip.TextCase = "TT";
            else if (BtnCaseLower?.IsChecked == true) _loadedClip.TextCase = "tt";
            else if (BtnCaseTitle?.IsChecked == true) _loadedClip.TextCase = "Tt";
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void CboTextColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            // The colour combo's items are name-to-brush pairs, and only the name is stored on the
            // clip.
            if (CboTextColor.SelectedItem is KeyValuePair<string, Brush> kvp)
            {
                _loadedClip.TextColor = kvp.Key;
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        private void TextAlign_Checked(object sender, RoutedEventArgs e)
        {
            TextAlign_Click(sender, e);
        }

        private void TextAlign_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            // The radio button's Tag string is stored as-is as the alignment.
            if (sender is RadioButton btn && btn.Tag is string tag)
            {
                _loadedClip.TextAlignment = tag;
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        private void TextVAlign_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (sender is RadioButton btn && btn.Tag is string tag)
            {
                _loadedClip.TextVerticalAlignment = tag;
                // Vertical presets also move the text: Top sets -150, Bottom sets 150 and VCenter
                // sets 0. Any other tag keeps the current Y but still refreshes the label and
                // keyframe.
                if (tag == "Top") _loadedClip.TextPositionY = -150;
                else if (tag == "Bottom") _loadedClip.TextPositionY = 150;
                else if (tag == "VCenter") _loadedClip.TextPositionY = 0;
                if (TxtTextPosY != null) TxtTextPosY.Text = $"{(int)_loadedClip.TextPositionY}";
                UpdateKeyframeIfActive("TextPositionY", _loadedClip.TextPositionY);
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }
    }
}
