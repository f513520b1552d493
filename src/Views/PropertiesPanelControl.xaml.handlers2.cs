/*
 * Handles user input for the HSL, colour-curves and colour-wheel sections of a properties panel.
 * Each handler writes the change onto the loaded clip and then raises ClipPropertyChanged with
 * that clip. The value-change handlers return early while _isUpdatingUI is set or no clip is
 * loaded, so filling controls in code does not write values back. Drags on the curves and wheels
 * follow one pattern: mouse-down sets a flag or tag field and captures the mouse, mouse-move reads
 * that state, and mouse-up clears it. The keyframe helpers walk up the visual tree to the
 * enclosing VideoEditorView to reach the timeline and playhead, and restyle keyframe buttons as
 * filled or hollow diamonds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl
    {
        /// <summary>
        /// One handler serves three sliders, told apart by comparing sender by reference. The value
        /// goes into the field for the band chosen by HslSelectedIndex: with index 3, the
        /// saturation slider writes HslSat3 and passes "HslSat3" to the keyframe update. An index
        /// outside 0–7 writes no field, but the keyframe call and the event still run with that
        /// index in the name.
        /// </summary>
        private void HslSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Controls set from code while _isUpdatingUI is true also raise ValueChanged, and this
            // guard keeps those changes from writing back into the clip.
            if (_isUpdatingUI || _loadedClip == null) return;

            int idx = _loadedClip.HslSelectedIndex;
            if (sender == HslHueSlider)
            {
                // The label shows the value cut to an integer, so 12.7 displays as "12".
                if (HslHueText != null) HslHueText.Text = ((int)e.NewValue).ToString();
                switch(idx)
                {
                    case 0: _loadedClip.HslHue0 = e.NewValue; break;
                    case 1: _loadedClip.HslHue1 = e.NewValue; break;
                    case 2: _loadedClip.HslHue2 = e.NewValue; break;
                    case 3: _loadedClip.HslHue3 = e.NewValue; break;
                    case 4: _loadedClip.HslHue4 = e.NewValue; break;
                    case 5: _loadedClip.HslHue5 = e.NewValue; break;
                    case 6: _loadedClip.HslHue6 = e.NewValue; break;
                    case 7: _loadedClip.HslHue7 = e.NewValue; break;
                }
                // The name is built the same way that HasKeyframeAtPlayhead and
                // UpdateButtonKeyframeVisualState rebuild it from the selected band, so the
                // timeline and the buttons refer to the same keyframe property.
                UpdateKeyframeIfActive($"HslHue{idx}", e.NewValue);
            }
            else if (sender == HslSatSlider)
            {
                if (HslSatText != null) HslSatText.Text = ((int)e.NewValue).ToString();
                switch(idx)
                {
                    case 0: _loadedClip.HslSat0 = e.NewValue; break;
                    case 1: _loadedClip.HslSat1 = e.NewValue; break;
                    case 2: _loadedClip.HslSat2 = e.NewValue; break;
                    case 3: _loadedClip.HslSat3 = e.NewValue; break;
                    case 4: _loadedClip.HslSat4 = e.NewValue; break;
                    case 5: _loadedClip.HslSat5 = e.NewValue; break;
                    case 6: _loadedClip.HslSat6 = e.NewValue; break;
                    case 7: _loadedClip.HslSat7 = e.NewValue; break;
                }
                UpdateKeyframeIfActive($"HslSat{idx}", e.NewValue);
            }
            else if (sender == HslBrightSlider)
            {
                if (HslBrightText != null) HslBrightText.Text = ((int)e.NewValue).ToString();
                switch(idx)
                {
                    case 0: _loadedClip.HslBright0 = e.NewValue; break;
                    case 1: _loadedClip.HslBright1 = e.NewValue; break;
                    case 2: _loadedClip.HslBright2 = e.NewValue; break;
                    case 3: _loadedClip.HslBright3 = e.NewValue; break;
                    case 4: _loadedClip.HslBright4 = e.NewValue; break;
                    case 5: _loadedClip.HslBright5 = e.NewValue; break;
                    case 6: _loadedClip.HslBright6 = e.NewValue; break;
                    case 7: _loadedClip.HslBright7 = e.NewValue; break;
                }
                UpdateKeyframeIfActive($"HslBright{idx}", e.NewValue);
            }

            // Raised once per change, even when sender matched none of the three sliders.
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// The button Tag has the form "HslHue|5": a slider key and a signed step. The step is
        /// parsed with the invariant culture so that "0.5" reads the same in every locale. The new
        /// value is clamped to the slider's range, so a slider at 98 with maximum 100 and step 5
        /// ends at 100. Setting Value raises HslSlider_ValueChanged, which does the actual write to
        /// the clip.
        /// </summary>
        private void HslSpinButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.RepeatButton btn && btn.Tag is string tag)
            {
                var parts = tag.Split('|');
                // A tag with no '|' or with more than one is ignored, and so is a step that does
                // not parse.
                if (parts.Length == 2)
                {
                    string prop = parts[0];
                    if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double delta))
                    {
                        System.Windows.Controls.Slider target = null;
                        switch (prop)
                        {
                            case "HslHue": target = HslHueSlider; break;
                            case "HslSat": target = HslSatSlider; break;
                            case "HslBright": target = HslBrightSlider; break;
                        }

                        // An unknown key leaves target null, so nothing changes.
                        if (target != null)
                        {
                            target.Value = Math.Max(target.Minimum, Math.Min(target.Maximum, target.Value + delta));
                        }
                    }
                }
            }
        }

        // --- COLOR CURVES ---
        private void CurvesCheck_Click(object sender, RoutedEventArgs e)
        {
            // All three check boxes are read whatever was clicked, so one handler can serve every
            // check box and the clip always matches the whole group.
            if (_isUpdatingUI || _loadedClip == null) return;
            // Comparing with true turns an unchecked or indeterminate (null) state into false.
            if (CurvesAllCheck != null) _loadedClip.CurvesAllEnabled = CurvesAllCheck.IsChecked == true;
            if (CurvesLumaCheck != null) _loadedClip.CurvesLumaEnabled = CurvesLumaCheck.IsChecked == true;
            if (CurvesRedCheck != null) _loadedClip.CurvesRedEnabled = CurvesRedCheck.IsChecked == true;

            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Start 0 and end 100 are the ends of the value range the curve canvas displays. The curve
        /// is redrawn before the event so the view and the listeners see the same state.
        /// </summary>
        private void CurvesResetLuma_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null) return;
            _loadedClip.CurveLumaStart = 0;
            _loadedClip.CurveLumaEnd = 100;
            UpdateCurvesVisuals(_loadedClip);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        private void CurvesResetRed_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null) return;
            _loadedClip.CurveRedStart = 0;
            _loadedClip.CurveRedEnd = 100;
            UpdateCurvesVisuals(_loadedClip);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// The canvas maps a curve value of 0–100 to Y 140–0 at 1.4 px per unit, with Y flipped so
        /// higher values sit higher. The start handle is at X 0 and the end handle at X 140. A
        /// press within 15 px of a handle on both axes grabs it: with CurveLumaStart 25 the start
        /// handle is at Y 105, so a press at (5, 100) grabs it. The start handle is tested first
        /// and wins when both are within reach.
        /// </summary>
        private void LumaCurve_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_loadedClip == null || LumaCurveCanvas == null) return;
            var pt = e.GetPosition(LumaCurveCanvas);
            double startY = 140 - (_loadedClip.CurveLumaStart * 1.4);
            double endY = 140 - (_loadedClip.CurveLumaEnd * 1.4);

            if (Math.Abs(pt.X - 0) < 15 && Math.Abs(pt.Y - startY) < 15)
            {
                _isDraggingLumaStart = true;
                // Capturing the mouse keeps move and up events coming while the pointer leaves the
                // small canvas during a drag.
                LumaCurveCanvas.CaptureMouse();
            }
            else if (Math.Abs(pt.X - 140) < 15 && Math.Abs(pt.Y - endY) < 15)
            {
                _isDraggingLumaEnd = true;
                LumaCurveCanvas.CaptureMouse();
            }
        }

        /// <summary>
        /// Y is clamped to 0–140 before it is turned back into a value, so the stored value stays
        /// within 0–100. Y 70 gives 50, and Y −20 clamps to 0 and gives 100.
        /// </summary>
        private void LumaCurve_MouseMove(object sender, MouseEventArgs e)
        {
            if (_loadedClip == null || LumaCurveCanvas == null) return;
            // Moves with no handle grabbed are ignored, so a plain hover changes nothing.
            if (!_isDraggingLumaStart && !_isDraggingLumaEnd) return;

            var pt = e.GetPosition(LumaCurveCanvas);
            double clampedY = Math.Max(0, Math.Min(140, pt.Y));
            double val = (140 - clampedY) / 1.4;

            // Mouse-down sets at most one of the two flags, and the else branch keeps a drag
            // moving a single handle.
            if (_isDraggingLumaStart) _loadedClip.CurveLumaStart = val;
            else if (_isDraggingLumaEnd) _loadedClip.CurveLumaEnd = val;

            UpdateCurvesVisuals(_loadedClip);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Uses the same 140 px layout, 1.4 px-per-unit scale and 15 px grab radius as the luma
        /// curve, applied to the red curve values.
        /// </summary>
        private void RedCurve_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_loadedClip == null || RedCurveCanvas == null) return;
            var pt = e.GetPosition(RedCurveCanvas);
            double startY = 140 - (_loadedClip.CurveRedStart * 1.4);
            double endY = 140 - (_loadedClip.CurveRedEnd * 1.4);

            if (Math.Abs(pt.X - 0) < 15 && Math.Abs(pt.Y - startY) < 15)
            {
                _isDraggingRedStart = true;
                RedCurveCanvas.CaptureMouse();
            }
            else if (Math.Abs(pt.X - 140) < 15 && Math.Abs(pt.Y - endY) < 15)
            {
                _isDraggingRedEnd = true;
                RedCurveCanvas.CaptureMouse();
            }
        }

        /// <summary>
        /// Same Y-to-value conversion and clamping as LumaCurve_MouseMove, writing the red curve's
        /// start or end.
        /// </summary>
        private void RedCurve_MouseMove(object sender, MouseEventArgs e)
        {
            if (_loadedClip == null || RedCurveCanvas == null) return;
            if (!_isDraggingRedStart && !_isDraggingRedEnd) return;

            var pt = e.GetPosition(RedCurveCanvas);
            double clampedY = Math.Max(0, Math.Min(140, pt.Y));
            double val = (140 - clampedY) / 1.4;

            if (_isDraggingRedStart) _loadedClip.CurveRedStart = val;
            else if (_isDraggingRedEnd) _loadedClip.CurveRedEnd = val;

            UpdateCurvesVisuals(_loadedClip);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// A single mouse-up handler serves both curve canvases. It clears the flags of whichever
        /// curve was dragging and releases capture on that canvas, so the next move is ignored.
        /// </summary>
        private void Curve_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingLumaStart || _isDraggingLumaEnd)
            {
                _isDraggingLumaStart = false;
                _isDraggingLumaEnd = false;
                if (LumaCurveCanvas != null) LumaCurveCanvas.ReleaseMouseCapture();
            }
            if (_isDraggingRedStart || _isDraggingRedEnd)
            {
                _isDraggingRedStart = false;
                _isDraggingRedEnd = false;
                if (RedCurveCanvas != null) RedCurveCanvas.ReleaseMouseCapture();
            }
        }

        // --- COLOR WHEELS ---
        private void Wheel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // With no clip loaded, the wheel falls back to the timeline's selected clip, then the
            // first clip whose Track starts with "V", then the first clip. The result is kept in
            // _loadedClip, so later handlers in this panel also use it.
            if (_loadedClip == null) _loadedClip = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl?.SelectedClip ??
                                                    FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl?.Clips?.FirstOrDefault(c => c.Track.StartsWith("V")) ??
                                                    FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl?.Clips?.FirstOrDefault();
            if (_loadedClip == null) return;
            if (sender is Canvas canvas && canvas.Tag is string tag)
            {
                // The tag of the pressed wheel is stored so that moves over other wheel canvases
                // are ignored until mouse-up.
                _activeWheelTag = tag;
                canvas.CaptureMouse();
                // The colour is applied on the press itself, so a click with no movement also sets
                // it.
                UpdateWheelFromMouse(canvas, e.GetPosition(canvas));
            }
        }

        private void Wheel_MouseMove(object sender, MouseEventArgs e)
        {
            // _activeWheelTag is null unless a wheel was pressed, so moves without a press change
            // nothing.
            if (_loadedClip == null || _activeWheelTag == null) return;
            if (sender is Canvas canvas && canvas.Tag is string tag && tag == _activeWheelTag)
            {
                UpdateWheelFromMouse(canvas, e.GetPosition(canvas));
            }
        }

        private void Wheel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas canvas)
            {
                canvas.ReleaseMouseCapture();
            }
            // Clearing the tag ends the drag even when the up event arrives from a canvas other
            // than the pressed one.
            _activeWheelTag = null;
        }

        /// <summary>
        /// The wheel is treated as centred at (43, 43) with a 38 px radius. The pointer offset is
        /// pulled onto the rim when it lies outside, so strength stays within 0–1. Red, green and
        /// blue come from cosines of the angle at 0°, +120° and −120°. A point on the right rim
        /// (81, 43) gives angle 0 and strength 1, so r = 1 and g = b = −0.5. The centre gives zero
        /// for all three.
        /// </summary>
        private void UpdateWheelFromMouse(Canvas canvas, Point pt)
        {
            if (_loadedClip == null) return;
            
            double x = pt.X - 43;
            double y = pt.Y - 43;
            double dist = Math.Sqrt(x * x + y * y);
            
            // dist > 38 implies dist is not zero, so these divisions are always defined.
            if (dist > 38)
            {
                x = (x / dist) * 38;
                y = (y / dist) * 38;
                dist = 38;
            }
            
            // Y is negated because screen Y grows downward; this makes the angle run
            // counter-clockwise from the right, as in maths convention.
            double angle = Math.Atan2(-y, x); 
            double strength = dist / 38.0;

            // Red is at 0 degrees.
            double r = strength * Math.Cos(angle);
            double g = strength * Math.Cos(angle - Math.PI * 2.0 / 3.0);
            double b = strength * Math.Cos(angle + Math.PI * 2.0 / 3.0);

            // The canvas Tag chooses the wheel. An unknown tag writes no fields, but the thumbs
            // and texts are still refreshed and the event is still raised.
            if (canvas.Tag as string == "Shadows")
            {
                _loadedClip.WheelShadowsR = r;
                _loadedClip.WheelShadowsG = g;
                _loadedClip.WheelShadowsB = b;
            }
            else if (canvas.Tag as string == "Mid")
            {
                _loadedClip.WheelMidR = r;
                _loadedClip.WheelMidG = g;
                _loadedClip.WheelMidB = b;
            }
            else if (canvas.Tag as string == "Tint")
            {
                _loadedClip.WheelTintR = r;
                _loadedClip.WheelTintG = g;
                _loadedClip.WheelTintB = b;
            }
            else if (canvas.Tag as string == "Offset")
            {
                _loadedClip.WheelOffsetR = r;
                _loadedClip.WheelOffsetG = g;
                _loadedClip.WheelOffsetB = b;
            }
            
            UpdateWheelThumbs(_loadedClip);
            UpdateWheelTexts(_loadedClip);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// The slider's Tag chooses which wheel's luma is set. The event is raised for any string
        /// tag, including one that matches no wheel.
        /// </summary>
        private void WheelLuma_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            if (sender is Slider slider && slider.Tag is string tag)
            {
                switch (tag)
                {
                    case "Shadows": _loadedClip.WheelShadowsLuma = e.NewValue; break;
                    case "Mid": _loadedClip.WheelMidLuma = e.NewValue; break;
                    case "Tint": _loadedClip.WheelTintLuma = e.NewValue; break;
                    case "Offset": _loadedClip.WheelOffsetLuma = e.NewValue; break;
                }
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        // The luma arrows sit in the wheel's row; the wheel's luma slider is the Slider below that row.
        private void WheelLumaLeft_Click(object sender, RoutedEventArgs e)
        {
            // Changing Value here raises WheelLuma_ValueChanged, which writes the clip. The slider
            // coerces the value into its own range.
            if (GetWheelLumaSlider(sender) is Slider slider) slider.Value -= slider.SmallChange;
        }

        private void WheelLumaRight_Click(object sender, RoutedEventArgs e)
        {
            if (GetWheelLumaSlider(sender) is Slider slider) slider.Value += slider.SmallChange;
        }

        /// <summary>
        /// Climbs two logical Parent levels from the arrow button to the wheel's Panel and returns
        /// that panel's first Slider. If the layout differs, it returns null and the arrow click
        /// does nothing.
        /// </summary>
        private static Slider GetWheelLumaSlider(object sender)
        {
            var wheel = ((sender as FrameworkElement)?.Parent as FrameworkElement)?.Parent as Panel;
            return wheel?.Children.OfType<Slider>().FirstOrDefault();
        }

        /// <summary>
        /// Zeroes the colour and luma of the wheel named by the button's Tag. The matching luma
        /// slider is set to 0 as well so the control shows the reset value; that raises
        /// WheelLuma_ValueChanged, which writes 0 again.
        /// </summary>
        private void WheelReset_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedClip == null) return;
            if (sender is Button btn && btn.Tag is string tag)
            {
                switch (tag)
                {
                    case "Shadows":
                        _loadedClip.WheelShadowsR = 0; _loadedClip.WheelShadowsG = 0; _loadedClip.WheelShadowsB = 0; _loadedClip.WheelShadowsLuma = 0;
                        if (WheelShadowsLumaSlider != null) WheelShadowsLumaSlider.Value = 0;
                        break;
                    case "Mid":
                        _loadedClip.WheelMidR = 0; _loadedClip.WheelMidG = 0; _loadedClip.WheelMidB = 0; _loadedClip.WheelMidLuma = 0;
                        if (WheelMidLumaSlider != null) WheelMidLumaSlider.Value = 0;
                        break;
                    case "Tint":
                        _loadedClip.WheelTintR = 0; _loadedClip.WheelTintG = 0; _loadedClip.WheelTintB = 0; _loadedClip.WheelTintLuma = 0;
                        if (WheelTintLumaSlider != null) WheelTintLumaSlider.Value = 0;
                        break;
                    case "Offset":
                        _loadedClip.WheelOffsetR = 0; _loadedClip.WheelOffsetG = 0; _loadedClip.WheelOffsetB = 0; _loadedClip.WheelOffsetLuma = 0;
                        if (WheelOffsetLumaSlider != null) WheelOffsetLumaSlider.Value = 0;
                        break;
                }
                UpdateWheelThumbs(_loadedClip);
                UpdateWheelTexts(_loadedClip);
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        // --- COLOR WHEELS NEW CONTROLS ---
        private void WheelModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            // The item's Content is cast to a string and stored as the mode name, so each item's
            // Content is expected to be text.
            if (WheelModeCombo.SelectedItem is ComboBoxItem item)
            {
                _loadedClip.WheelMode = (string)item.Content;
                ClipPropertyChanged?.Invoke(this, _loadedClip);
            }
        }

        /// <summary>
        /// The clip is written first and then the label, keyframe and event follow, so the keyframe
        /// update and listeners see the new intensity.
        /// </summary>
        private void WheelIntensitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingUI || _loadedClip == null) return;
            _loadedClip.WheelIntensity = e.NewValue;
            if (WheelIntensityText != null)
                WheelIntensityText.Text = ((int)e.NewValue).ToString();
            UpdateKeyframeIfActive("WheelIntensity", e.NewValue);
            ClipPropertyChanged?.Invoke(this, _loadedClip);
        }

        /// <summary>
        /// Uses the same "key|step" tag format, invariant parsing and clamping as
        /// HslSpinButton_Click; "WheelIntensity" is the only key it recognises. The write happens
        /// in WheelIntensitySlider_ValueChanged.
        /// </summary>
        private void WheelSpinButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.RepeatButton btn && btn.Tag is string tag)
            {
                var parts = tag.Split('|');
                if (parts.Length == 2)
                {
                    string prop = parts[0];
                    if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double delta))
                    {
                        System.Windows.Controls.Slider target = null;
                        if (prop == "WheelIntensity") target = WheelIntensitySlider;

                        if (target != null)
                        {
                            target.Value = Math.Max(target.Minimum, Math.Min(target.Maximum, target.Value + delta));
                        }
                    }
                }
            }
        }

        // --- ANIMATION KEYFRAME HELPERS ---
        private void UpdateKeyframeIfActive(string propertyName, double value)
        {
            // Does nothing when the panel is not inside a VideoEditorView or that view has no
            // timeline control; otherwise it hands the clip, property name and value to the
            // timeline.
            if (_loadedClip == null) return;
            var timeline = FindParent<VideoEditorView>(this)?.TimelineTool?.InnerTimelineControl;
            timeline?.UpdateKeyframeValueIfActive(_loadedClip, propertyName, value);
        }

        /// <summary>
        /// Walks up the visual tree recursively and returns the nearest ancestor of type T, never
        /// the child itself. It returns null at the root, and the recursion depth equals the depth
        /// of the tree.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            if (parent is T typedParent) return typedParent;
            return FindParent<T>(parent);
        }

        /// <summary>
        /// Returns 0 when no enclosing timeline is found, which places the playhead at the start of
        /// the timeline for the checks below.
        /// </summary>
        private double GetPlayheadSeconds()
        {
            var parentView = FindParent<VideoEditorView>(this);
            if (parentView?.TimelineTool?.InnerTimelineControl != null)
            {
                return parentView.TimelineTool.InnerTimelineControl.PlayheadSeconds;
            }
            return 0;
        }

        /// <summary>
        /// The playhead is turned into an offset from the clip start and must lie within the clip,
        /// with 0.01 s to spare at each end. A keyframe matches when it is within 0.15 s of that
        /// offset. With a clip starting at 10 s and the playhead at 12.1 s, the offset is 2.1, so a
        /// keyframe at 2.0 matches. Group names stand for several keyframe properties; "Transform",
        /// for example, covers Scale, TextRotation and both text position axes.
        /// </summary>
        private bool HasKeyframeAtPlayhead(TimelineClip clip, string property)
        {
            double playhead = GetPlayheadSeconds();
            double offset = playhead - clip.StartSeconds;
            
            bool inrange = offset >= -0.01 && offset <= clip.DurationSeconds + 0.01;
            if (!inrange) return false;

            if (property == "TextPosition")
            {
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && (k.Property == "TextPositionX" || k.Property == "TextPositionY"));
            }
            if (property == "Transform")
            {
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && (k.Property == "Scale" || k.Property == "TextRotation" || k.Property == "TextPositionX" || k.Property == "TextPositionY"));
            }
            if (property == "TextBlend")
            {
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && k.Property == "TextOpacity");
            }
            if (property == "TextStroke")
            {
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && k.Property == "TextStrokeThickness");
            }
            if (property == "TextBackground")
            {
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && k.Property == "TextBackgroundOpacity");
            }
            if (property == "TextGlow")
            {
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && k.Property == "TextGlowRadius");
            }
            if (property == "TextShadow")
            {
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && (k.Property == "TextShadowBlur" || k.Property == "TextShadowDepth" || k.Property == "TextShadowDirection"));
            }
            if (property == "TextCurve")
            {
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && k.Property == "TextCurveAmount");
            }
            // "Hsl" covers all three channels of the selected band only, so keyframes on other
            // bands do not count.
            if (property == "Hsl")
            {
                int idx = clip.HslSelectedIndex;
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && (k.Property == $"HslHue{idx}" || k.Property == $"HslSat{idx}" || k.Property == $"HslBright{idx}"));
            }
            // Per-channel names get the selected band index added, matching the names
            // HslSlider_ValueChanged sends to the timeline.
            if (property == "HslHue" || property == "HslSat" || property == "HslBright")
            {
                string realProp = property + clip.HslSelectedIndex.ToString();
                return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && k.Property == realProp);
            }

            // Any other name is matched exactly against the keyframe property.
            return clip.Keyframes.Any(k => Math.Abs(k.TimeOffset - offset) < 0.15 && k.Property == property);
        }

        /// <summary>
        /// There are three looks. A filled blue diamond means a keyframe at the playhead. A hollow
        /// blue diamond means the property has keys elsewhere. A hollow dim diamond at 0.75 opacity
        /// means it has no keys. Only the HSL channel names are resolved here, so for group names
        /// such as "Transform" the any-keys test compares the group name itself with keyframe
        /// properties.
        /// </summary>
        private void UpdateButtonKeyframeVisualState(Button btn, TimelineClip clip, string property)
        {
            if (btn == null || clip == null) return;

            string realProp = property;
            if (property == "HslHue" || property == "HslSat" || property == "HslBright")
            {
                realProp = property + clip.HslSelectedIndex.ToString();
            }

            bool hasKey = HasKeyframeAtPlayhead(clip, property);
            bool hasAnyKeys = clip.Keyframes != null && clip.Keyframes.Any(k => k.Property == realProp);

            // Falls back to a fixed blue when the theme resource is missing. Both brushes are
            // created again on every call.
            var blueBrush = TryFindResource("PPro_BlueBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(56, 189, 248)); 
            var dimBrush = new SolidColorBrush(Color.FromRgb(102, 102, 119)); 

            // The font is set on every call so the diamond glyphs draw from a symbol font, with
            // Segoe UI as the fallback.
            btn.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol, Segoe UI");
            btn.FontSize = 11;

            if (hasKey)
            {
                btn.Content = "◆";
                btn.Foreground = blueBrush;
                btn.Opacity = 1.0;
            }
            else if (hasAnyKeys)
            {
                btn.Content = "◇";
                btn.Foreground = blueBrush;
                btn.Opacity = 1.0;
            }
            else
            {
                btn.Content = "◇";
                btn.Foreground = dimBrush;
                btn.Opacity = 0.75;
            }
        }

        /// <summary>
        /// Returns without touching the buttons when the clip has no keyframes, so in that case the
        /// buttons keep their last look. Otherwise every cached button whose Tag is a string is
        /// restyled, and the tag is used as the property name.
        /// </summary>
        public void RefreshAllKeyframeButtons()
        {
            if (_loadedClip == null || _loadedClip.Keyframes == null || _loadedClip.Keyframes.Count == 0)
                return;

            if (_cachedKeyframeButtons != null)
            {
                for (int i = 0; i < _cachedKeyframeButtons.Count; i++)
                {
                    var btn = _cachedKeyframeButtons[i];
                    if (btn.Tag is string tag)
                        UpdateButtonKeyframeVisualState(btn, _loadedClip, tag);
                }
            }
        }

        /// <summary>
        /// Searches the visual tree recursively. A Button with a non-empty string Tag is restyled
        /// only if it currently shows a diamond glyph, and its children are not searched. Other
        /// elements, including untagged buttons, are searched further. A null _loadedClip makes
        /// each restyle return without changes.
        /// </summary>
        private void FindAndRefreshKeyframeButtons(DependencyObject parent)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is Button btn)
                {
                    string tag = btn.Tag as string;
                    if (tag != null && !string.IsNullOrEmpty(tag))
                    {
                        string content = btn.Content?.ToString() ?? "";
                        if (content == "◇" || content == "◆")
                        {
                            UpdateButtonKeyframeVisualState(btn, _loadedClip, tag);
                        }
                        continue;
                    }
                }
                FindAndRefreshKeyframeButtons(child);
            }
        }
    }
}
