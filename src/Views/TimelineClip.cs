/*
 * TimelineClip holds the editing state of one clip on a timeline: placement in seconds, track,
 * visual and audio adjustments, text styling and property keyframes. GetInterpolatedValue
 * evaluates one property's keyframes by linear interpolation. ApplyInterpolatedKeyframes writes
 * those values onto the clip through TimelineContainerControl.SetClipPropertyValue, after first
 * saving each animated property's rest value in a private map. Until RestoreKeyframeBaseValues
 * writes the saved values back and drops the map, HasKeyframePreviewApplied reports true, and
 * NoteAuthoredPropertyWrite lets edits made in that window replace the saved rest value. Clone
 * returns a copy with its own peak, keyframe and compound-clip lists and no preview map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeltaTix.Views;

public class TimelineClip
{
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string Track { get; set; } = "V1";
    public double StartSeconds { get; set; }
    public double DurationSeconds { get; set; }
    /// <summary>
    /// Derived on each read rather than stored, so it follows any change to start or duration; a
    /// clip starting at 2 with duration 3 ends at 5.
    /// </summary>
    public double EndSeconds => StartSeconds + DurationSeconds;
    public double OriginalDuration { get; set; }
    public double SourceStartSeconds { get; set; }
    /// <summary>
    /// Clone copies this reference with MemberwiseClone, so a clone points at the same Border until
    /// it is reassigned.
    /// </summary>
    public Border VisualBorder { get; set; }

    /// <summary>Grouping id shared by clips added together. Null for standalone.</summary>
    public string GroupId { get; set; }
    public bool IsMirrored { get; set; }
    public bool IsAnimatedText { get; set; }
    public bool IsMuted { get; set; }
    public double AudioPan { get; set; }
    public double AudioEffectParam1 { get; set; }
    public double AudioEffectParam2 { get; set; }
    public double AudioEffectParam3 { get; set; }

    // ── equalizer ──
    public bool EqEnabled { get; set; }
    public double EqLow { get; set; }
    public double EqMid { get; set; }
    public double EqHigh { get; set; }

    // ── chainable audio FX (stack with the primary effect) ──
    public bool ReverbEnabled { get; set; }
    public bool CompEnabled { get; set; }
    public double PitchShiftSemi { get; set; }
    public double BassBoost { get; set; }
    public double TrebleBoost { get; set; }
    public bool EchoEnabled { get; set; }
    public bool NoiseReductionEnabled { get; set; }
    public double NoiseReductionDb { get; set; }

    /// <summary>Cached WAV produced by the offline effect+EQ renderer for the export path.</summary>
    public string ProcessedAudioPath { get; set; }
    public string ProcessedAudioCacheKey { get; set; }

    /// <summary>Seconds at which the primary effect starts.</summary>
    public double AudioEffectStartOffset { get; set; }

    /// <summary>
    /// A negative duration, such as the default of -1, makes the effect active at every offset;
    /// otherwise the window is widened by 0.05 s on each side, so start 2 and duration 3 give true
    /// from 1.95 through 5.05.
    /// </summary>
    public bool IsAudioEffectActiveAt(double timeOffset)
    {
        if (AudioEffectDuration < 0) return true;
        double end = AudioEffectStartOffset + AudioEffectDuration;
        return timeOffset >= AudioEffectStartOffset - 0.05 && timeOffset <= end + 0.05;
    }

    /// <summary>
    /// Any AudioEffectMix keyframe takes over completely and the start/duration window is then
    /// ignored; keyframes (0, 0) and (2, 100) give 50 at offset 1, with results clamped to 0..100.
    /// Without such keyframes, the mix is all or nothing: 100 inside the window and 0 outside it.
    /// </summary>
    public double GetAudioEffectMixAt(double timeOffset)
    {
        if (Keyframes?.Any(k => k.Property == "AudioEffectMix") == true)
            return Math.Clamp(GetInterpolatedValue(timeOffset, "AudioEffectMix", 100), 0, 100);

        return IsAudioEffectActiveAt(timeOffset) ? 100 : 0;
    }
    public double FadeInDuration { get; set; }
    public double FadeOutDuration { get; set; }
    public double TransitionInDuration { get; set; }
    public double TransitionOutDuration { get; set; }
    public double EffectStartOffset { get; set; }
    /// <summary>
    /// Clone copies this list by cloning each child recursively, so nested clips are not shared
    /// between copies.
    /// </summary>
    public List<TimelineClip> CompoundClips { get; set; }
    public double RenderedWidth { get; set; }
    public double RenderedHeight { get; set; }
    public double Temp { get; set; }
    public double Tint { get; set; }
    public double Exposure { get; set; }
    public double Contrast { get; set; }
    public double Vibrance { get; set; }
    public double Sharpness { get; set; }
    public double Vignette { get; set; }
    public double Highlights { get; set; }
    public double Shadows { get; set; }
    public double Whites { get; set; }
    public double Blacks { get; set; }
    public double Brilliance { get; set; }
    public double Sharpen { get; set; }
    public double Clarity { get; set; }
    public double Particles { get; set; }
    public double Fade { get; set; }
    public double Rotation { get; set; }
    public bool IsFreezeFrame { get; set; }
    public double FreezeFrameTime { get; set; }

    // ── Advanced Color Grading ──
    // HSL Qualifier — per-hue targeting
    public bool HslEnabled { get; set; }
    public int HslSelectedIndex { get; set; }
    public double HslHue0 { get; set; }
    public double HslHue1 { get; set; }
    public double HslHue2 { get; set; }
    public double HslHue3 { get; set; }
    public double HslHue4 { get; set; }
    public double HslHue5 { get; set; }
    public double HslHue6 { get; set; }
    public double HslHue7 { get; set; }
    public double HslSat0 { get; set; }
    public double HslSat1 { get; set; }
    public double HslSat2 { get; set; }
    public double HslSat3 { get; set; }
    public double HslSat4 { get; set; }
    public double HslSat5 { get; set; }
    public double HslSat6 { get; set; }
    public double HslSat7 { get; set; }
    public double HslBright0 { get; set; }
    public double HslBright1 { get; set; }
    public double HslBright2 { get; set; }
    public double HslBright3 { get; set; }
    public double HslBright4 { get; set; }
    public double HslBright5 { get; set; }
    public double HslBright6 { get; set; }
    public double HslBright7 { get; set; }
    // Curves
    public bool CurvesAllEnabled { get; set; }
    public bool CurvesLumaEnabled { get; set; }
    public bool CurvesRedEnabled { get; set; }
    public double CurveLumaStart { get; set; }
    public double CurveLumaEnd { get; set; } = 100;
    public double CurveRedStart { get; set; }
    public double CurveRedEnd { get; set; } = 100;
    // Color Wheels
    public double WheelShadowsR { get; set; }
    public double WheelShadowsG { get; set; }
    public double WheelShadowsB { get; set; }
    public double WheelShadowsLuma { get; set; }
    public double WheelMidR { get; set; }
    public double WheelMidG { get; set; }
    public double WheelMidB { get; set; }
    public double WheelMidLuma { get; set; }
    public double WheelTintR { get; set; }
    public double WheelTintG { get; set; }
    public double WheelTintB { get; set; }
    public double WheelTintLuma { get; set; }
    public double WheelOffsetR { get; set; }
    public double WheelOffsetG { get; set; }
    public double WheelOffsetB { get; set; }
    public double WheelOffsetLuma { get; set; }
    public double WheelIntensity { get; set; } = 100;
    public string WheelMode { get; set; } = "Primary";

    /// <summary>
    /// Clone gives the copy a new list that holds the same elements.
    /// </summary>
    public List<AudioPeak> RecordedPeaks { get; set; } = new();
    public double Volume { get; set; } = 100;
    public string AudioEffectName { get; set; } = "None";
    public double ReverbMix { get; set; } = 30;
    public double ReverbRoomSize { get; set; } = 50;
    public double CompThreshold { get; set; } = -20;
    public double CompRatio { get; set; } = 4;
    public double EchoDelayMs { get; set; } = 300;
    public double EchoDecay { get; set; } = 0.4;
    /// <summary>
    /// IsAudioEffectActiveAt treats any negative value, not only -1, as covering the whole clip.
    /// </summary>
    public double AudioEffectDuration { get; set; } = -1; // -1 = The entire clip
    public string SpeedCurveType { get; set; } = "Linear";
    public string TransitionInType { get; set; } = "None";
    public string TransitionOutType { get; set; } = "None";
    public string EffectName { get; set; } = "None";
    public double EffectDuration { get; set; } = -1; // -1 = The entire clip
    /// <summary>
    /// Each keyframe is matched by its Property string, and its TimeOffset is relative to
    /// StartSeconds, because ApplyInterpolatedKeyframes subtracts StartSeconds from the playhead
    /// before evaluating.
    /// </summary>
    public List<ClipKeyframe> Keyframes { get; set; } = new();
    public SolidColorBrush Background { get; set; } = Brushes.Blue;
    public SolidColorBrush Accent { get; set; } = Brushes.LightBlue;
    public double Saturation { get; set; } = 100;
    public double Scale { get; set; } = 100;
    public double Opacity { get; set; } = 100;
    public double Speed { get; set; } = 1.0;
    public bool IsEnabled { get; set; } = true;

    // ── Advanced Text Settings ──
    public string TextFontFamily { get; set; } = "System";
    public double TextFontSize { get; set; } = 15;
    public bool TextBold { get; set; } = false;
    public bool TextItalic { get; set; } = false;
    public bool TextUnderline { get; set; } = false;
    public string TextCase { get; set; } = "Tt";
    public string TextColor { get; set; } = "#FFFFFF";
    public string TextAlignment { get; set; } = "Center";
    public string TextVerticalAlignment { get; set; } = "VCenter";
    public string TextPresetStyle { get; set; } = "None";
    public bool UniformScale { get; set; } = true;
    public bool TextBlend { get; set; } = true;
    public double TextOpacity { get; set; } = 100;
    public double TextCharSpacing { get; set; } = 0;
    public double TextLineSpacing { get; set; } = 0;
    public double TextPositionX { get; set; } = 0;
    public double TextPositionY { get; set; } = 0;
    public double TextRotation { get; set; } = 0;
    
    public bool TextStroke { get; set; } = false;
    public string TextStrokeColor { get; set; } = "#000000";
    public double TextStrokeThickness { get; set; } = 2;

    public bool TextBackground { get; set; } = false;
    public string TextBackgroundColor { get; set; } = "#000000";
    public double TextBackgroundOpacity { get; set; } = 50;

    public bool TextGlow { get; set; } = false;
    public string TextGlowColor { get; set; } = "#FF0000";
    public double TextGlowRadius { get; set; } = 10;

    public bool TextShadow { get; set; } = true;
    public string TextShadowColor { get; set; } = "#000000";
    public double TextShadowBlur { get; set; } = 8;
    public double TextShadowDepth { get; set; } = 2;
    public double TextShadowDirection { get; set; } = 315;
    public double TextShadowOpacity { get; set; } = 0.9;

    public bool TextCurve { get; set; } = false;
    public double TextCurveAmount { get; set; } = 0;

    public string TextLoopAnimation { get; set; } = "None";
    public double TextLoopSpeed { get; set; } = 1.0;
    public double TextLoopIntensity { get; set; } = 100;
    public string TextAnimationEasing { get; set; } = "smooth";

    /// <summary>
    /// Filters the keyframes to one property, sorts them by time, holds the first value before the
    /// first frame and the last value after the last frame, and interpolates linearly between the
    /// two frames around the offset. With frames (1, 10) and (3, 30), offset 2 gives 20, offset 0
    /// gives 10 and offset 5 gives 30. The default is returned when there are no keyframes for the
    /// property.
    /// </summary>
    public double GetInterpolatedValue(double timeOffset, string property, double defaultValue)
    {
        if (Keyframes == null || Keyframes.Count == 0) return defaultValue;
        var propFrames = Keyframes.Where(k => k.Property == property).OrderBy(k => k.TimeOffset).ToList();
        if (propFrames.Count == 0) return defaultValue;
        if (timeOffset <= propFrames[0].TimeOffset) return propFrames[0].Value;
        if (timeOffset >= propFrames[^1].TimeOffset) return propFrames[^1].Value;

        for (int i = 0; i < propFrames.Count - 1; i++)
        {
            var k1 = propFrames[i];
            var k2 = propFrames[i + 1];
            if (timeOffset >= k1.TimeOffset && timeOffset <= k2.TimeOffset)
            {
                // t runs from 0 at k1 to 1 at k2, so the result moves in a straight line from
                // k1.Value to k2.Value.
                double t = (timeOffset - k1.TimeOffset) / (k2.TimeOffset - k1.TimeOffset);
                return k1.Value + t * (k2.Value - k1.Value);
            }
        }
        // Reached only when no pair brackets the offset, which the earlier range checks leave for
        // inputs such as NaN that fail every comparison.
        return defaultValue;
    }

    /// <summary>
    /// Null while no preview is active; otherwise maps each animated property name to the rest
    /// value it had before the first keyframe write.
    /// </summary>
    Dictionary<string, double> _keyframeBaseValues;

    /// <summary>True while a keyframe tick is writing interpolated values to this clip.</summary>
    internal bool IsApplyingKeyframes { get; private set; }

    /// <summary>True while a live keyframe tick holds interpolated preview values on this clip.</summary>
    public bool HasKeyframePreviewApplied => _keyframeBaseValues != null && _keyframeBaseValues.Count > 0;

    /// <summary>
    /// While a track is animated, UI edits become the new rest values for that property.
    /// Keyframes then continue to drive motion relative to the authored base.
    /// </summary>
    internal void NoteAuthoredPropertyWrite(string property, double value)
    {
        // Only properties already captured in the map are updated, and writes made by the keyframe
        // pass itself are skipped so that interpolated values never become the rest value.
        if (IsApplyingKeyframes || _keyframeBaseValues == null || !_keyframeBaseValues.ContainsKey(property))
            return;
        _keyframeBaseValues[property] = value;
    }

    /// <summary>Restores rest values after a live keyframe preview pass.</summary>
    public void RestoreKeyframeBaseValues()
    {
        if (_keyframeBaseValues == null) return;
        // The field is cleared before the writes, so HasKeyframePreviewApplied is false during
        // them and NoteAuthoredPropertyWrite, if reached from the setter, returns at its null
        // check instead of changing the map being iterated.
        var baseValues = _keyframeBaseValues;
        _keyframeBaseValues = null;
        foreach (var kvp in baseValues)
            TimelineContainerControl.SetClipPropertyValue(this, kvp.Key, kvp.Value);
    }

    /// <summary>
    /// Interpolates between surrounding keyframes and writes values to the unified Clip object.
    /// </summary>
    public void ApplyInterpolatedKeyframes(double playheadSeconds)
    {
        if (Keyframes == null || Keyframes.Count == 0) return;

        // Clip start 10, duration 4: playhead 9.97 gives -0.03, which is accepted and clamped to
        // 0, while playhead 14.1 gives 4.1, which is past 4.05 and returns early, leaving the
        // values last written in place.
        double relativeOffset = playheadSeconds - StartSeconds;
        // Allow up to 0.05s preroll so keyframes at the very start are active.
        if (relativeOffset < -0.05 || relativeOffset > DurationSeconds + 0.05) return;

        // The offset is clamped so that preroll and postroll evaluate exactly at the clip's first
        // or last instant.
        double timeOffset = Math.Max(0, Math.Min(DurationSeconds, relativeOffset));

        // Each distinct property is evaluated once per tick, even when it has many keyframes.
        foreach (string prop in Keyframes.Select(k => k.Property).Distinct().ToList())
        {
            double baseValue;

            // Capture the base rest-state of the property on first evaluation.
            if (_keyframeBaseValues == null) _keyframeBaseValues = new Dictionary<string, double>();
            // The rest value is read only on the first tick for a property and then reused, so
            // later ticks never capture an interpolated value as the base. It also serves as the
            // default passed to GetInterpolatedValue.
            if (!_keyframeBaseValues.TryGetValue(prop, out baseValue))
            {
                baseValue = TimelineContainerControl.GetClipPropertyValue(this, prop);
                _keyframeBaseValues[prop] = baseValue;
            }

            double interpolatedValue = GetInterpolatedValue(timeOffset, prop, baseValue);

            // The flag is raised only around the setter call, so NoteAuthoredPropertyWrite can
            // tell this write apart from a user edit; finally clears it even if the setter throws.
            IsApplyingKeyframes = true;
            try
            {
                TimelineContainerControl.SetClipPropertyValue(this, prop, interpolatedValue);
            }
            finally
            {
                IsApplyingKeyframes = false;
            }
        }
    }

    public TimelineClip Clone()
    {
        var clone = (TimelineClip)this.MemberwiseClone();
        // The copy gets the rest values back and no preview base map is carried over.
        // MemberwiseClone would otherwise leave both clips sharing one dictionary.
        clone.RestoreKeyframeBaseValues();
        // A new list, so adding or removing peaks on one clip does not change the other.
        if (this.RecordedPeaks != null) clone.RecordedPeaks = new List<AudioPeak>(this.RecordedPeaks);
        // Keyframes are rebuilt one by one, so editing a keyframe on the copy does not move the
        // original's.
        if (this.Keyframes != null)
            clone.Keyframes = this.Keyframes.Select(k => new ClipKeyframe { TimeOffset = k.TimeOffset, Value = k.Value, Property = k.Property }).ToList();
        if (this.CompoundClips != null)
            clone.CompoundClips = this.CompoundClips.Select(c => c.Clone()).ToList();
        return clone;
    }
}
