/*
 * Handles the text-styling section of a properties panel by copying values from its controls onto
 * the loaded clip. Every event handler here returns at once while `_isUpdatingUI` is set or no
 * clip is loaded. Otherwise it writes the control's value to `_loadedClip`, mirrors numbers into a
 * text label, and for most sliders calls `UpdateKeyframeIfActive` with the property name. It then
 * raises `ClipPropertyChanged` so listeners see the edited clip. Reset handlers write their
 * defaults to the clip first and then set the controls with `_isUpdatingUI` raised, so change
 * events fired by those control writes fall through the guard instead of re-entering.
 * `ApplyTextPresetStyle` copies a whole preset and then relies on `LoadClipProperties` to refresh
 * the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Xml.Serialization;
using MediaBrush = System.Windows.Media.Brush;


namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Public entry point that copies one preset from `_allTextPresets` onto the loaded clip;
        /// with no clip, or a tag that matches no preset, it returns without changing anything or
        /// raising the event.
        /// </summary>
        public void ApplyTextPresetStyle(string tag)
        {
            if (_loadedClip == null) return;

            // Tag matching ignores case, so "bold" finds a preset tagged "Bold"; if several
            // presets match, the first in the list wins.
            var selectedPreset = _allTextPresets.FirstOrDefault(x => x.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
            if (selectedPreset == null) return;

            // The preset's own tag is stored, not the caller's spelling, so the clip always holds
            // the casing found in the preset list.
            _loadedClip.TextPresetStyle = selectedPreset.Tag;
            
            // Apply the preset properties in bulk
            _isUpdatingUI = true;
            // Only colour, font style, stroke, shadow, glow and background are copied; shadow
            // direction, curve, opacity and the transform values keep whatever the clip already
            // had.
            _loadedClip.TextColor = selectedPreset.TextColor;
            _loadedClip.TextBold = selectedPreset.Bold;
            _loadedClip.TextItalic = selectedPreset.Italic;
            _loadedClip.TextUnderline = selectedPreset.Underline;

            _loadedClip.TextStroke = selectedPreset.HasStroke;
            _loadedClip.TextStrokeColor = selectedPreset.StrokeColor;
            _loadedClip.TextStrokeThickness = selectedPreset.StrokeThickness;

            _loadedClip.TextShadow = selectedPreset.HasShadow;
            _loadedClip.TextShadowColor = selectedPreset.ShadowColor;
            _loadedClip.TextShadowBlur = selectedPreset.ShadowBlur;
            _loadedClip.TextShadowDepth = selectedPreset.ShadowDepth;

            _loadedClip.TextGlow = selectedPreset.HasGlow;
            _loadedClip.TextGlowColor = selectedPreset.GlowColor;
            _loadedClip.TextGlowRadius = selectedPreset.GlowRadius;

            _loadedClip.TextBackground = selectedPreset.HasBackground;
            _loadedClip.TextBackgroundColor = selectedPreset.BackgroundColor;
            _loadedClip.TextBackgroundOpacity = selectedPreset.BackgroundOpacity;

            // Sync expansion toggles
            if (selectedPreset.HasStroke && BtnStrokeExpand != null) BtnStrokeExpand.IsChecked = true;
            // Expanders are only ever opened here: a preset without a given effect leaves that
            // toggle in whatever state the user last set.
            if (selectedPreset.HasBackground && BtnBackgroundExpand != null) BtnBackgroundExpand.IsChecked = true;
            if (selectedPreset.HasGlow && BtnGlowExpand != null) BtnGlowExpand.IsChecked = true;
            if (selectedPreset.HasShadow && BtnShadowExpand != null) BtnShadowExpand.IsChecked = true;

            // Show the active preset name
            if (TxtActivePresetName != null)
            {
                TxtActivePresetName.Text = selectedPreset.Name;
            }
            
            // The flag is lowered before the refresh and the event, so user edits made after the
            // preset is applied are handled normally again.
            _isUpdatingUI = false;

            // Sliders, checkboxes and colour boxes are not set one by one above, so this reload
            // from the clip is what brings them in line with the preset before listeners are told.
            LoadClipProperties(_loadedClip); // Refresh UI
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void PresetStyle_Click(object sender, RoutedEventArgs e)
        {
            // The preset tag comes from the clicked element's `Tag`; a sender without a string tag
            // is ignored.
            if (_isUpdatingUI || _loadedClip == null) return;
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                ApplyTextPresetStyle(tag);
            }
        }

        /// <summary>
        /// Restores scale to 100, rotation to 0 and position to the origin. The label texts use the
        /// same formats as the live handlers, for example "0.00°" matching the two-decimal rotation
        /// label. No keyframes are updated by this reset.
        /// </summary>
        private void TransformReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            _loadedClip.Scale = 100.0;
            _loadedClip.TextRotation = 0.0;
            _loadedClip.TextPositionX = 0.0;
            _loadedClip.TextPositionY = 0.0;

            // Control writes happen under the flag so slider change events routed to
            // `TextTransform_Changed` return early instead of raising a second notification.
            _isUpdatingUI = true;
            if (TextScaleSlider != null) TextScaleSlider.Value = 100.0;
            if (TextScaleText != null) TextScaleText.Text = "100%";
            if (TextRotationSlider != null) TextRotationSlider.Value = 0.0;
            if (TextRotationText != null) TextRotationText.Text = "0.00°";
            if (TxtTextPosX != null) TxtTextPosX.Text = "0";
            if (TxtTextPosY != null) TxtTextPosY.Text = "0";
            _isUpdatingUI = false;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }
        /// <summary>
        /// Shared handler for the scale and rotation sliders and the uniform-scale checkbox,
        /// dispatched by comparing the sender with each control. A sender matching no branch still
        /// raises `ClipPropertyChanged`.
        /// </summary>
        private void TextTransform_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == TextScaleSlider && TextScaleText != null)
            {
                _loadedClip.Scale = TextScaleSlider.Value;
                // The label truncates while the clip keeps the full value: a slider at 149.7
                // stores 149.7 but shows "149%".
                TextScaleText.Text = $"{(int)TextScaleSlider.Value}%";
                UpdateKeyframeIfActive("Scale", TextScaleSlider.Value);
            }
            else if (sender == TextRotationSlider && TextRotationText != null)
            {
                _loadedClip.TextRotation = TextRotationSlider.Value;
                // Rotation is shown with two decimals, so 45.5 appears as "45.50°".
                TextRotationText.Text = $"{TextRotationSlider.Value:F2}°";
                UpdateKeyframeIfActive("TextRotation", TextRotationSlider.Value);
            }
            else if (sender == ChkUniformScale)
            {
                // An indeterminate checkbox reports null, which counts as off here.
                _loadedClip.UniformScale = ChkUniformScale.IsChecked == true;
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Moves the text to fixed offsets from the centre: ±200 horizontally and ±150 vertically,
        /// with negative values for left and top. Each tag changes only one axis. An unrecognised
        /// tag leaves the position alone but still refreshes the labels, keyframes and event.
        /// </summary>
        private void CanvasAlign_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag)
            {
                switch (tag)
                {
                    case "AlignLeftCanvas": _loadedClip.TextPositionX = -200.0; break;
                    case "AlignCenterHCanvas": _loadedClip.TextPositionX = 0.0; break;
                    case "AlignRightCanvas": _loadedClip.TextPositionX = 200.0; break;
                    case "AlignTopCanvas": _loadedClip.TextPositionY = -150.0; break;
                    case "AlignCenterVCanvas": _loadedClip.TextPositionY = 0.0; break;
                    case "AlignBottomCanvas": _loadedClip.TextPositionY = 150.0; break;
                }

                // Both labels are rewritten and both axes keyframed even though only one changed;
                // for example, AlignTopCanvas sets Y to -150 and re-keys X at its current value.
                if (TxtTextPosX != null) TxtTextPosX.Text = $"{(int)_loadedClip.TextPositionX}";
                if (TxtTextPosY != null) TxtTextPosY.Text = $"{(int)_loadedClip.TextPositionY}";

                UpdateKeyframeIfActive("TextPositionX", _loadedClip.TextPositionX);
                UpdateKeyframeIfActive("TextPositionY", _loadedClip.TextPositionY);
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        /// <summary>
        /// Shared handler for the blend checkbox and the opacity slider; only the slider records a
        /// keyframe.
        /// </summary>
        private void TextBlend_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == ChkBlend)
            {
                _loadedClip.TextBlend = ChkBlend.IsChecked == true;
            }
            else if (sender == TextOpacitySlider && TextOpacityText != null)
            {
                _loadedClip.TextOpacity = TextOpacitySlider.Value;
                // Opacity is stored as the slider value and shown as a truncated percentage, so
                // 72.9 displays "72%".
                TextOpacityText.Text = $"{(int)TextOpacitySlider.Value}%";
                UpdateKeyframeIfActive("TextOpacity", TextOpacitySlider.Value);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Defaults are blend on and full opacity (100), written to the clip before the controls
        /// are synchronised.
        /// </summary>
        private void BlendReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            _loadedClip.TextBlend = true;
            _loadedClip.TextOpacity = 100.0;

            _isUpdatingUI = true;
            if (ChkBlend != null) ChkBlend.IsChecked = true;
            if (TextOpacitySlider != null) TextOpacitySlider.Value = 100.0;
            if (TextOpacityText != null) TextOpacityText.Text = "100%";
            _isUpdatingUI = false;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }
        /// <summary>
        /// Toggling the stroke checkbox sets only the on/off state; thickness changes also feed the
        /// keyframe for "TextStrokeThickness".
        /// </summary>
        private void TextStroke_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == ChkStroke)
            {
                _loadedClip.TextStroke = ChkStroke.IsChecked == true;
            }
            else if (sender == TextStrokeThicknessSlider && TextStrokeThicknessText != null)
            {
                _loadedClip.TextStrokeThickness = TextStrokeThicknessSlider.Value;
                TextStrokeThicknessText.Text = $"{(int)TextStrokeThicknessSlider.Value}";
                UpdateKeyframeIfActive("TextStrokeThickness", TextStrokeThicknessSlider.Value);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Stroke defaults are off, colour key "Black" and thickness 2, and the controls are set to
        /// match under the flag.
        /// </summary>
        private void StrokeReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            _loadedClip.TextStroke = false;
            _loadedClip.TextStrokeColor = "Black";
            _loadedClip.TextStrokeThickness = 2.0;

            _isUpdatingUI = true;
            if (ChkStroke != null) ChkStroke.IsChecked = false;
            // The combo box item is looked up by key in `AvailableColors`, so the entry selected
            // is the same pair object the box lists.
            if (CboStrokeColor != null) CboStrokeColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == "Black");
            if (TextStrokeThicknessSlider != null) TextStrokeThicknessSlider.Value = 2.0;
            if (TextStrokeThicknessText != null) TextStrokeThicknessText.Text = "2";
            _isUpdatingUI = false;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Only the colour's string key is stored on the clip, not the brush; a selection that is
        /// not a `KeyValuePair&lt;string, MediaBrush&gt;` changes nothing and raises no event.
        /// </summary>
        private void CboStrokeColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (CboStrokeColor.SelectedItem is KeyValuePair<string, MediaBrush> selectedColor)
            {
                _loadedClip.TextStrokeColor = selectedColor.Key;
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        /// <summary>
        /// Same pattern as the stroke handler: the checkbox toggles the background, and the opacity
        /// slider stores a percentage and keys "TextBackgroundOpacity".
        /// </summary>
        private void TextBackground_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == ChkBackground)
            {
                _loadedClip.TextBackground = ChkBackground.IsChecked == true;
            }
            else if (sender == TextBackgroundOpacitySlider && TextBackgroundOpacityText != null)
            {
                _loadedClip.TextBackgroundOpacity = TextBackgroundOpacitySlider.Value;
                TextBackgroundOpacityText.Text = $"{(int)TextBackgroundOpacitySlider.Value}%";
                UpdateKeyframeIfActive("TextBackgroundOpacity", TextBackgroundOpacitySlider.Value);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Background defaults are off, colour key "Black" and half opacity (50).
        /// </summary>
        private void BackgroundReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            _loadedClip.TextBackground = false;
            _loadedClip.TextBackgroundColor = "Black";
            _loadedClip.TextBackgroundOpacity = 50.0;

            _isUpdatingUI = true;
            if (ChkBackground != null) ChkBackground.IsChecked = false;
            if (CboBackgroundColor != null) CboBackgroundColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == "Black");
            if (TextBackgroundOpacitySlider != null) TextBackgroundOpacitySlider.Value = 50.0;
            if (TextBackgroundOpacityText != null) TextBackgroundOpacityText.Text = "50%";
            _isUpdatingUI = false;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Stores the chosen key as the background colour; colour changes are not keyframed.
        /// </summary>
        private void CboBackgroundColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (CboBackgroundColor.SelectedItem is KeyValuePair<string, MediaBrush> selectedColor)
            {
                _loadedClip.TextBackgroundColor = selectedColor.Key;
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        /// <summary>
        /// The glow radius slider value is stored as-is and shown truncated, so 10.8 displays "10".
        /// </summary>
        private void TextGlow_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == ChkGlow)
            {
                _loadedClip.TextGlow = ChkGlow.IsChecked == true;
            }
            else if (sender == TextGlowRadiusSlider && TextGlowRadiusText != null)
            {
                _loadedClip.TextGlowRadius = TextGlowRadiusSlider.Value;
                TextGlowRadiusText.Text = $"{(int)TextGlowRadiusSlider.Value}";
                UpdateKeyframeIfActive("TextGlowRadius", TextGlowRadiusSlider.Value);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Glow defaults are off, colour key "Red" and radius 10.
        /// </summary>
        private void GlowReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            _loadedClip.TextGlow = false;
            _loadedClip.TextGlowColor = "Red";
            _loadedClip.TextGlowRadius = 10.0;

            _isUpdatingUI = true;
            if (ChkGlow != null) ChkGlow.IsChecked = false;
            if (CboGlowColor != null) CboGlowColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == "Red");
            if (TextGlowRadiusSlider != null) TextGlowRadiusSlider.Value = 10.0;
            if (TextGlowRadiusText != null) TextGlowRadiusText.Text = "10";
            _isUpdatingUI = false;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Stores the chosen key as the glow colour, under the same type check as the other colour
        /// boxes.
        /// </summary>
        private void CboGlowColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (CboGlowColor.SelectedItem is KeyValuePair<string, MediaBrush> selectedColor)
            {
                _loadedClip.TextGlowColor = selectedColor.Key;
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        /// <summary>
        /// Shadow has three sliders, blur, depth and direction, each stored, labelled and keyed
        /// under its own property name; direction is labelled in degrees.
        /// </summary>
        private void TextShadow_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == ChkShadow)
            {
                _loadedClip.TextShadow = ChkShadow.IsChecked == true;
            }
            else if (sender == TextShadowBlurSlider && TextShadowBlurText != null)
            {
                _loadedClip.TextShadowBlur = TextShadowBlurSlider.Value;
                TextShadowBlurText.Text = $"{(int)TextShadowBlurSlider.Value}";
                UpdateKeyframeIfActive("TextShadowBlur", TextShadowBlurSlider.Value);
            }
            else if (sender == TextShadowDepthSlider && TextShadowDepthText != null)
            {
                _loadedClip.TextShadowDepth = TextShadowDepthSlider.Value;
                TextShadowDepthText.Text = $"{(int)TextShadowDepthSlider.Value}";
                UpdateKeyframeIfActive("TextShadowDepth", TextShadowDepthSlider.Value);
            }
            else if (sender == TextShadowDirectionSlider && TextShadowDirectionText != null)
            {
                _loadedClip.TextShadowDirection = TextShadowDirectionSlider.Value;
                TextShadowDirectionText.Text = $"{(int)TextShadowDirectionSlider.Value}°";
                UpdateKeyframeIfActive("TextShadowDirection", TextShadowDirectionSlider.Value);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Unlike the stroke, background and glow resets, this one turns the shadow on, with blur
        /// 8, depth 2 and direction 315.
        /// </summary>
        private void ShadowReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            _loadedClip.TextShadow = true;
            _loadedClip.TextShadowColor = "Black";
            _loadedClip.TextShadowBlur = 8.0;
            _loadedClip.TextShadowDepth = 2.0;
            _loadedClip.TextShadowDirection = 315.0;

            _isUpdatingUI = true;
            if (ChkShadow != null) ChkShadow.IsChecked = true;
            if (CboShadowColor != null) CboShadowColor.SelectedItem = AvailableColors.FirstOrDefault(x => x.Key == "Black");
            if (TextShadowBlurSlider != null) TextShadowBlurSlider.Value = 8.0;
            if (TextShadowBlurText != null) TextShadowBlurText.Text = "8";
            if (TextShadowDepthSlider != null) TextShadowDepthSlider.Value = 2.0;
            if (TextShadowDepthText != null) TextShadowDepthText.Text = "2";
            if (TextShadowDirectionSlider != null) TextShadowDirectionSlider.Value = 315.0;
            if (TextShadowDirectionText != null) TextShadowDirectionText.Text = "315°";
            _isUpdatingUI = false;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Stores the chosen key as the shadow colour.
        /// </summary>
        private void CboShadowColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (CboShadowColor.SelectedItem is KeyValuePair<string, MediaBrush> selectedColor)
            {
                _loadedClip.TextShadowColor = selectedColor.Key;
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        /// <summary>
        /// The curve amount slider keys "TextCurveAmount"; the checkbox only switches curving on or
        /// off.
        /// </summary>
        private void TextCurve_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            if (sender == ChkCurve)
            {
                _loadedClip.TextCurve = ChkCurve.IsChecked == true;
            }
            else if (sender == TextCurveAmountSlider && TextCurveAmountText != null)
            {
                _loadedClip.TextCurveAmount = TextCurveAmountSlider.Value;
                TextCurveAmountText.Text = $"{(int)TextCurveAmountSlider.Value}";
                UpdateKeyframeIfActive("TextCurveAmount", TextCurveAmountSlider.Value);
            }

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Curve defaults are off with an amount of 0.
        /// </summary>
        private void CurveReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;

            _loadedClip.TextCurve = false;
            _loadedClip.TextCurveAmount = 0.0;

            _isUpdatingUI = true;
            if (ChkCurve != null) ChkCurve.IsChecked = false;
            if (TextCurveAmountSlider != null) TextCurveAmountSlider.Value = 0.0;
            if (TextCurveAmountText != null) TextCurveAmountText.Text = "0";
            _isUpdatingUI = false;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// The item's text decides the slot. Text containing "Out" (case-sensitive) becomes the out
        /// transition and resets the in transition to "None"; any other text does the reverse, so a
        /// clip holds at most one transition. An item with null content becomes "None", takes the
        /// in branch, and leaves both set to "None".
        /// </summary>
        private void AnimList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (AnimList.SelectedItem is ListBoxItem item)
            {
                string type = item.Content?.ToString() ?? "None";
                if (type.Contains("Out"))
                {
                    _loadedClip.TransitionOutType = type;
                    _loadedClip.TransitionInType = "None";
                }
                else
                {
                    _loadedClip.TransitionInType = type;
                    _loadedClip.TransitionOutType = "None";
                }
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        /// <summary>
        /// One slider drives both transition durations at once, and the label shows one decimal, so
        /// 2 reads "2.0s". No keyframe is recorded for this value.
        /// </summary>
        private void AnimSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            _loadedClip.TransitionInDuration = e.NewValue;
            _loadedClip.TransitionOutDuration = e.NewValue;
            if (AnimSpeedText != null) AnimSpeedText.Text = $"{e.NewValue:F1}s";
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }
    }
}
