/*
 * Lets the user edit a timeline clip's fade durations, speed and speed curve in modal dialogs,
 * reads and writes a clip's numeric settings by string name, and records keyframes. Each dialog is
 * built in code on a window from CreateDarkDialog, and only its OK handler changes the clip. That
 * handler calls RaiseTimelineChanged first and then writes the slider values. GetClipPropertyValue
 * and SetClipPropertyValue accept the same set of names, including the same aliases.
 * AddKeyframeToClip uses the getter to capture a value at the playhead, keeps the keyframe list
 * ordered by time, then redraws and asks the parent editor to refresh and flush its undo state.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeltaTix.Views
{
    public partial class TimelineContainerControl : UserControl, ITimelineAudioContext
    {
        /// <summary>
        /// Both sliders are capped at the smaller of 5 seconds and half the clip length, so the two
        /// fades together cannot exceed the clip. For example, a 6 s clip gives a cap of 3 s and a
        /// 20 s clip gives 5 s. A WPF Slider coerces Value into its range, so a stored fade longer
        /// than the cap is shown at the cap, and pressing OK writes that capped value back.
        /// </summary>
        public void PromptFadeInOut(TimelineClip clip)
        {
            var win = CreateDarkDialog("Fade In / Out Durations", 320, 200);
            var panel = new StackPanel { Margin = new Thickness(15) };

            panel.Children.Add(new TextBlock { Text = $"Fade In Duration (seconds): {clip.FadeInDuration:F1}s", Margin = new Thickness(0, 0, 0, 5), Foreground = Brushes.White });
            var sliderIn = new Slider { Minimum = 0, Maximum = Math.Min(5, clip.DurationSeconds / 2), Value = clip.FadeInDuration, Margin = new Thickness(0, 0, 0, 15) };
            // This takes the last child of the panel, which is the TextBlock added just above,
            // because the slider has not been added yet. If the two Add calls were swapped, this
            // would pick up the wrong element and the `as` cast would give null, and the null
            // check would then silently stop the label from updating.
            var labelIn = panel.Children[panel.Children.Count - 1] as TextBlock;
            // This keeps the label text in step with the slider while it is dragged, using one
            // decimal place, such as 1.5s. The clip itself is not touched until OK.
            sliderIn.ValueChanged += (s, e) => { if (labelIn != null) labelIn.Text = $"Fade In Duration (seconds): {sliderIn.Value:F1}s"; };
            panel.Children.Add(sliderIn);

            panel.Children.Add(new TextBlock { Text = $"Fade Out Duration (seconds): {clip.FadeOutDuration:F1}s", Margin = new Thickness(0, 0, 0, 5), Foreground = Brushes.White });
            var sliderOut = new Slider { Minimum = 0, Maximum = Math.Min(5, clip.DurationSeconds / 2), Value = clip.FadeOutDuration, Margin = new Thickness(0, 0, 0, 15) };
            var labelOut = panel.Children[panel.Children.Count - 1] as TextBlock;
            sliderOut.ValueChanged += (s, e) => { if (labelOut != null) labelOut.Text = $"Fade Out Duration (seconds): {sliderOut.Value:F1}s"; };
            panel.Children.Add(sliderOut);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnOk = new Button { Content = "OK", Width = 75, Height = 25, Margin = new Thickness(0, 0, 10, 0), Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)), Foreground = Brushes.White };
            var btnCancel = new Button { Content = "Cancel", Width = 75, Height = 25, Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)), Foreground = Brushes.White };

            // This is the only path that changes the clip. RaiseTimelineChanged runs before the
            // new durations are assigned.
            btnOk.Click += (s, e) =>
            {
                RaiseTimelineChanged();
                clip.FadeInDuration = sliderIn.Value;
                clip.FadeOutDuration = sliderOut.Value;
                win.DialogResult = true;
                win.Close();
            };
            // Cancel, like closing the window with its frame button, leaves the clip exactly as it
            // was, because no value has been written yet.
            btnCancel.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);
            panel.Children.Add(btnPanel);

            win.Content = panel;
            // ShowDialog blocks until one of the handlers closes the window. The DialogResult it
            // returns is not read here.
            win.ShowDialog();
        }

        /// <summary>
        /// Speed can range from 0.1x to 10x. On OK the clip's duration is rescaled so that the same
        /// span of source content still fits, and the chosen curve name is stored as plain text.
        /// </summary>
        public void PromptSpeedCurve(TimelineClip clip)
        {
            var win = CreateDarkDialog("Speed & Curves", 300, 200);
            var panel = new StackPanel { Margin = new Thickness(15) };

            panel.Children.Add(new TextBlock { Text = $"Speed: {clip.Speed:F2}x", Margin = new Thickness(0, 0, 0, 5), Foreground = Brushes.White });
            // The 0.1 minimum keeps the new speed positive, which is why the rescale below never
            // divides by zero when the value comes from this slider.
            var sliderSpeed = new Slider { Minimum = 0.1, Maximum = 10.0, Value = clip.Speed, Margin = new Thickness(0, 0, 0, 15) };
            var labelSpeed = panel.Children[panel.Children.Count - 1] as TextBlock;
            sliderSpeed.ValueChanged += (s, e) => { if (labelSpeed != null) labelSpeed.Text = $"Speed: {sliderSpeed.Value:F2}x"; };
            panel.Children.Add(sliderSpeed);

            panel.Children.Add(new TextBlock { Text = "Speed Curve Type:", Margin = new Thickness(0, 0, 0, 5), Foreground = Brushes.White });
            var comboCurve = new ComboBox { Margin = new Thickness(0, 0, 0, 15), Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)), Foreground = Brushes.Black };
            comboCurve.Items.Add("Linear");
            comboCurve.Items.Add("EaseIn");
            comboCurve.Items.Add("EaseOut");
            comboCurve.Items.Add("EaseInOut");
            // Items are plain strings, so an item is selected only when the stored curve name
            // equals one of the four. Any other stored name, or null, leaves nothing selected.
            comboCurve.SelectedItem = clip.SpeedCurveType;
            panel.Children.Add(comboCurve);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnOk = new Button { Content = "OK", Width = 75, Height = 25, Margin = new Thickness(0, 0, 10, 0), Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)), Foreground = Brushes.White };
            var btnCancel = new Button { Content = "Cancel", Width = 75, Height = 25, Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)), Foreground = Brushes.White };

            btnOk.Click += (s, e) =>
            {
                RaiseTimelineChanged();
                double oldSpeed = clip.Speed;
                double newSpeed = sliderSpeed.Value;
                // The timeline duration scales inversely with speed. For example, a 10 s clip at
                // 1x changed to 2x becomes 10 × 1 / 2 = 5 s. The rescale is skipped when either
                // speed is not positive, or when the change is no larger than 1e-4, so that tiny
                // slider drift does not slowly shift the duration.
                if (oldSpeed > 0 && newSpeed > 0 && Math.Abs(newSpeed - oldSpeed) > 1e-4)
                    clip.DurationSeconds = (clip.DurationSeconds * oldSpeed) / newSpeed;
                // Speed is assigned only after oldSpeed has been used in the rescale above.
                // Setting it first would make the ratio 1 and leave the duration unchanged.
                clip.Speed = newSpeed;
                // An empty selection falls back to "Linear", so the clip never ends up with a null
                // curve name.
                clip.SpeedCurveType = comboCurve.SelectedItem as string ?? "Linear";
                win.DialogResult = true;
                win.Close();
            };
            btnCancel.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);
            panel.Children.Add(btnPanel);

            win.Content = panel;
            win.ShowDialog();
        }

        /// <summary>
        /// Maps a property name to the clip's current value. An unknown name returns 0, which
        /// cannot be told apart from a real zero, so callers that need to detect bad names must
        /// check them themselves. The list of names has to stay in step with SetClipPropertyValue.
        /// </summary>
        public static double GetClipPropertyValue(TimelineClip clip, string property)
        {
            switch (property)
            {
                case "TextFontSize": return clip.TextFontSize;
                case "Scale": return clip.Scale;
                case "TextPositionX": return clip.TextPositionX;
                case "TextPositionY": return clip.TextPositionY;
                case "TextRotation": return clip.TextRotation;
                case "TextOpacity": return clip.TextOpacity;
                case "TextStrokeThickness": return clip.TextStrokeThickness;
                case "TextBackgroundOpacity": return clip.TextBackgroundOpacity;
                case "TextGlowRadius": return clip.TextGlowRadius;
                case "TextShadowBlur": return clip.TextShadowBlur;
                case "TextShadowDepth": return clip.TextShadowDepth;
                case "TextShadowDirection": return clip.TextShadowDirection;
                case "TextCurveAmount": return clip.TextCurveAmount;
                case "Volume": return clip.Volume;
                case "AudioPan": return clip.AudioPan;
                // "Speed" and "AudioSpeed" both read the single Speed value, so audio and video
                // speed cannot differ.
                case "Speed":
                case "AudioSpeed": return clip.Speed;
                case "FadeInDuration": return clip.FadeInDuration;
                case "FadeOutDuration": return clip.FadeOutDuration;
                case "EqLow": return clip.EqLow;
                case "EqMid": return clip.EqMid;
                case "EqHigh": return clip.EqHigh;
                case "BassBoost": return clip.BassBoost;
                case "TrebleBoost": return clip.TrebleBoost;
                // "Denoise" is an alias that reads the same field as "NoiseReductionDb".
                case "Denoise":
                case "NoiseReductionDb": return clip.NoiseReductionDb;
                // "Compressor" is an alias for CompThreshold. It returns the threshold, not the
                // ratio.
                case "CompThreshold":
                case "Compressor": return clip.CompThreshold;
                case "CompRatio": return clip.CompRatio;
                case "ReverbMix": return clip.ReverbMix;
                case "ReverbRoomSize": return clip.ReverbRoomSize;
                case "PitchShiftSemi": return clip.PitchShiftSemi;
                case "EchoDelayMs": return clip.EchoDelayMs;
                case "EchoDecay": return clip.EchoDecay;
                case "Opacity": return clip.Opacity;
                case "Rotation": return clip.Rotation;
                case "Temp": return clip.Temp;
                case "Tint": return clip.Tint;
                case "Exposure": return clip.Exposure;
                case "Contrast": return clip.Contrast;
                case "Saturation": return clip.Saturation;
                case "Vignette": return clip.Vignette;
                case "Highlights": return clip.Highlights;
                case "Shadows": return clip.Shadows;
                case "Whites": return clip.Whites;
                case "Blacks": return clip.Blacks;
                case "Brilliance": return clip.Brilliance;
                case "Sharpen": return clip.Sharpen;
                case "Clarity": return clip.Clarity;
                case "Particles": return clip.Particles;
                case "Fade": return clip.Fade;
                case "WheelIntensity": return clip.WheelIntensity;
                case "HslHue0": return clip.HslHue0;
                case "HslHue1": return clip.HslHue1;
                case "HslHue2": return clip.HslHue2;
                case "HslHue3": return clip.HslHue3;
                case "HslHue4": return clip.HslHue4;
                case "HslHue5": return clip.HslHue5;
                case "HslHue6": return clip.HslHue6;
                case "HslHue7": return clip.HslHue7;
                case "HslSat0": return clip.HslSat0;
                case "HslSat1": return clip.HslSat1;
                case "HslSat2": return clip.HslSat2;
                case "HslSat3": return clip.HslSat3;
                case "HslSat4": return clip.HslSat4;
                case "HslSat5": return clip.HslSat5;
                case "HslSat6": return clip.HslSat6;
                case "HslSat7": return clip.HslSat7;
                case "HslBright0": return clip.HslBright0;
                case "HslBright1": return clip.HslBright1;
                case "HslBright2": return clip.HslBright2;
                case "HslBright3": return clip.HslBright3;
                case "HslBright4": return clip.HslBright4;
                case "HslBright5": return clip.HslBright5;
                case "HslBright6": return clip.HslBright6;
                case "HslBright7": return clip.HslBright7;
                // Any unrecognised name, including null, falls through to here.
                default: return 0;
            }
        }

        /// <summary>
        /// Writes a value to the clip by name, using the same names and aliases as
        /// GetClipPropertyValue. An unknown name changes no property.
        /// </summary>
        public static void SetClipPropertyValue(TimelineClip clip, string property, double value)
        {
            // This runs for every call before the switch, including calls with names that the
            // switch does not handle.
            clip.NoteAuthoredPropertyWrite(property, value);
            switch (property)
            {
                case "TextFontSize": clip.TextFontSize = value; break;
                case "Scale": clip.Scale = value; break;
                case "TextPositionX": clip.TextPositionX = value; break;
                case "TextPositionY": clip.TextPositionY = value; break;
                case "TextRotation": clip.TextRotation = value; break;
                case "TextOpacity": clip.TextOpacity = value; break;
                case "TextStrokeThickness": clip.TextStrokeThickness = value; break;
                case "TextBackgroundOpacity": clip.TextBackgroundOpacity = value; break;
                case "TextGlowRadius": clip.TextGlowRadius = value; break;
                case "TextShadowBlur": clip.TextShadowBlur = value; break;
                case "TextShadowDepth": clip.TextShadowDepth = value; break;
                case "TextShadowDirection": clip.TextShadowDirection = value; break;
                case "TextCurveAmount": clip.TextCurveAmount = value; break;
                case "Volume": clip.Volume = value; break;
                case "AudioPan": clip.AudioPan = value; break;
                // Unlike the OK handler in PromptSpeedCurve, setting Speed here does not rescale
                // DurationSeconds.
                case "Speed":
                case "AudioSpeed": clip.Speed = value; break;

                case "FadeInDuration": clip.FadeInDuration = value; break;
                case "FadeOutDuration": clip.FadeOutDuration = value; break;

                case "EqLow": clip.EqLow = value; break;
                case "EqMid": clip.EqMid = value; break;
                case "EqHigh": clip.EqHigh = value; break;
                case "BassBoost": clip.BassBoost = value; break;
                case "TrebleBoost": clip.TrebleBoost = value; break;
                case "Denoise":
                case "NoiseReductionDb": clip.NoiseReductionDb = value; break;
                case "CompThreshold":
                case "Compressor": clip.CompThreshold = value; break;
                case "CompRatio": clip.CompRatio = value; break;
                case "ReverbMix": clip.ReverbMix = value; break;
                case "ReverbRoomSize": clip.ReverbRoomSize = value; break;
                case "PitchShiftSemi": clip.PitchShiftSemi = value; break;
                case "EchoDelayMs": clip.EchoDelayMs = value; break;
                case "EchoDecay": clip.EchoDecay = value; break;

                case "Opacity": clip.Opacity = value; break;
                case "Rotation": clip.Rotation = value; break;
                case "Temp": clip.Temp = value; break;
                case "Tint": clip.Tint = value; break;
                case "Exposure": clip.Exposure = value; break;
                case "Contrast": clip.Contrast = value; break;
                case "Saturation": clip.Saturation = value; break;
                case "Vignette": clip.Vignette = value; break;
                case "Highlights": clip.Highlights = value; break;
                case "Shadows": clip.Shadows = value; break;
                case "Whites": clip.Whites = value; break;
                case "Blacks": clip.Blacks = value; break;
                case "Brilliance": clip.Brilliance = value; break;
                case "Sharpen": clip.Sharpen = value; break;
                case "Clarity": clip.Clarity = value; break;
                case "Particles": clip.Particles = value; break;
                case "Fade": clip.Fade = value; break;
                case "WheelIntensity": clip.WheelIntensity = value; break;
                case "HslHue0": clip.HslHue0 = value; break;
                case "HslHue1": clip.HslHue1 = value; break;
                case "HslHue2": clip.HslHue2 = value; break;
                case "HslHue3": clip.HslHue3 = value; break;
                case "HslHue4": clip.HslHue4 = value; break;
                case "HslHue5": clip.HslHue5 = value; break;
                case "HslHue6": clip.HslHue6 = value; break;
                case "HslHue7": clip.HslHue7 = value; break;
                case "HslSat0": clip.HslSat0 = value; break;
                case "HslSat1": clip.HslSat1 = value; break;
                case "HslSat2": clip.HslSat2 = value; break;
                case "HslSat3": clip.HslSat3 = value; break;
                case "HslSat4": clip.HslSat4 = value; break;
                case "HslSat5": clip.HslSat5 = value; break;
                case "HslSat6": clip.HslSat6 = value; break;
                case "HslSat7": clip.HslSat7 = value; break;
                case "HslBright0": clip.HslBright0 = value; break;
                case "HslBright1": clip.HslBright1 = value; break;
                case "HslBright2": clip.HslBright2 = value; break;
                case "HslBright3": clip.HslBright3 = value; break;
                case "HslBright4": clip.HslBright4 = value; break;
                case "HslBright5": clip.HslBright5 = value; break;
                case "HslBright6": clip.HslBright6 = value; break;
                case "HslBright7": clip.HslBright7 = value; break;
            }
        }

        /// <summary>
        /// Creates a keyframe for one property, or updates an existing one, at a given offset
        /// within the clip. When no offset is given, the current playhead position is used. When no
        /// value is given, the value comes from the clip's current setting.
        /// </summary>
        public void AddKeyframeToClip(TimelineClip clip, string property, double? offsetSeconds = null, double? overrideValue = null)
        {
            RaiseTimelineChanged();
            // The offset is relative to the clip start and clamped to the range 0 to the clip's
            // duration. For example, with the clip starting at 10 s and lasting 5 s, a playhead at
            // 12 s gives 2, a playhead at 20 s gives 10 and is clamped to 5, and a playhead at 8 s
            // gives -2 and is clamped to 0.
            double offset = Math.Max(0, Math.Min(clip.DurationSeconds, offsetSeconds ?? (_playheadSeconds - clip.StartSeconds)));
            // A keyframe for the same property lying within 0.1 s is treated as the same point, so
            // clicking twice near 2.0 s and 2.05 s updates one keyframe instead of adding a
            // second. The existing keyframe keeps its own TimeOffset and only its value changes.
            var existing = clip.Keyframes.FirstOrDefault(k => Math.Abs(k.TimeOffset - offset) < 0.1 && k.Property == property);
            // With no override value, whatever the clip currently holds is captured. An unknown
            // property name would therefore store 0.
            double val = overrideValue ?? GetClipPropertyValue(clip, property);
            if (existing != null)
                existing.Value = val;
            else
                clip.Keyframes.Add(new ClipKeyframe { TimeOffset = offset, Value = val, Property = property });
            // The list is rebuilt and sorted by time after every add, so other code can rely on
            // keyframes appearing in time order. OrderBy is stable, so keyframes of different
            // properties at equal times keep their relative order.
            clip.Keyframes = clip.Keyframes.OrderBy(k => k.TimeOffset).ToList();
            RedrawClips();
            // When the control is not inside a VideoEditorView, this is null and the refresh and
            // undo steps below are skipped, but the keyframe is still stored.
            var editor = FindParent<VideoEditorView>(this);
            editor?.PropertiesPanel?.RefreshKeyframedControlValues();
            editor?.PropertiesPanel?.RefreshAllKeyframeButtons();
            // The undo state is flushed last, after the keyframe has been written and the view
            // refreshed.
            editor?.FlushUndoState();
        }
    }
}
