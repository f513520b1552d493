/*
 * Defines the saved shape of a video-editor project. ProjectData holds the media list, clips,
 * markers and named timelines. TimelineSaveData holds one timeline's clips, markers and playhead
 * position. TimelineClipData is a flat record of every setting of one clip, with property
 * initializers giving a new clip its starting values. Its Clone method gives a copy its own lists,
 * so that editing the copy does not change the original's peaks, keyframes or nested clips.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NAudio.Wave;
using PeltaTix.Core;
using System.Windows.Shell;
using Microsoft.VisualBasic;
using System.Net.Http;
using System.Windows.Media.Effects;
using NAudio.Dsp;
namespace PeltaTix.Views
{
    public partial class VideoEditorView : UserControl
    {
    }

    /// <summary>
    /// Project root record. None of its lists or its timeline name has an initializer, so each is
    /// null until assigned, and code that reads a project must check before iterating. It carries
    /// top-level Clips and Markers as well as a Timelines list, and ActiveTimelineName is a plain
    /// string rather than an index into Timelines.
    /// </summary>
    public class ProjectData
    {
        public List<string> MediaPaths { get; set; }
        public List<TimelineClipData> Clips { get; set; }
        public List<double> Markers { get; set; }
        public List<TimelineSaveData> Timelines { get; set; }
        public string ActiveTimelineName { get; set; }
    }

    /// <summary>
    /// Unlike ProjectData, both lists start empty and Name starts as an empty string. A timeline
    /// built without them can still be iterated without null checks. PlayheadSeconds defaults to 0.
    /// </summary>
    public class TimelineSaveData
    {
        public string Name { get; set; } = "";
        public List<TimelineClipData> Clips { get; set; } = new();
        public List<double> Markers { get; set; } = new();
        public double PlayheadSeconds { get; set; }
    }

    #region SAVING HELPERS

    /// <summary>
    /// Each clip's settings are stored as flat properties rather than nested objects. The
    /// initializers set what a newly created clip starts with, for example Track "V1", Volume 100,
    /// Speed 1.0 and text colour "#FFFFFF".
    /// </summary>
    public class TimelineClipData
    {
        // identity
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string Track { get; set; } = "V1";
        public bool IsEnabled { get; set; } = true;

        // transform / time
        public double StartSeconds { get; set; }
        public double DurationSeconds { get; set; }
        public double OriginalDuration { get; set; }
        public double SourceStartSeconds { get; set; }


        // audio
        public double Volume { get; set; } = 100;
        public string AudioEffectName { get; set; } = "None";
        public double ReverbMix { get; set; } = 30;
        public double ReverbRoomSize { get; set; } = 50;
        public double CompThreshold { get; set; } = -20;
        public double CompRatio { get; set; } = 4;
        public double EchoDelayMs { get; set; } = 300;
        public double EchoDecay { get; set; } = 0.4;
        public string SpeedCurveType { get; set; } = "Linear";

        /// <summary>
        /// Unlike most string properties here, GroupId has no initializer, so it is null for a clip
        /// that belongs to no group.
        /// </summary>
        public string GroupId { get; set; }

        // Přechody
        public string TransitionInType { get; set; } = "None";
        public string TransitionOutType { get; set; } = "None";

        public bool IsMirrored { get; set; }
        public bool IsAnimatedText { get; set; } // special flag

        // Efekt
        public string EffectName { get; set; } = "None";
        public double EffectDuration { get; set; } = -1;

        public double AudioEffectDuration { get; set; } = -1;
        public double AudioPan { get; set; }
        public double AudioEffectParam1 { get; set; }
        public double AudioEffectParam2 { get; set; }
        public double AudioEffectParam3 { get; set; }
        public bool EqEnabled { get; set; }
        public double EqLow { get; set; }
        public double EqMid { get; set; }
        public double EqHigh { get; set; }
        public bool ReverbEnabled { get; set; }
        public bool CompEnabled { get; set; }
        public double PitchShiftSemi { get; set; }
        public double BassBoost { get; set; }
        public double TrebleBoost { get; set; }
        public bool EchoEnabled { get; set; }
        public bool NoiseReductionEnabled { get; set; }
        public double NoiseReductionDb { get; set; }

        /// <summary>
        /// These three start at 100, while the grading values below start at 0. A default clip
        /// therefore has full saturation, scale and opacity and no colour adjustment.
        /// </summary>
        public double Saturation { get; set; } = 100;
        public double Scale { get; set; } = 100;
        public double Opacity { get; set; } = 100;

        /// <summary>
        /// Clone copies this list into a new List. Adding or removing peaks on a copy leaves the
        /// original's list untouched.
        /// </summary>
        public List<AudioPeak> RecordedPeaks { get; set; } = new List<AudioPeak>();

        public double FadeInDuration { get; set; }
        public double FadeOutDuration { get; set; }
        public double TransitionInDuration { get; set; }
        public double TransitionOutDuration { get; set; }
        public double EffectStartOffset { get; set; }
        public double AudioEffectStartOffset { get; set; }

        public bool HslEnabled { get; set; } = true;
        public bool CurvesAllEnabled { get; set; } = true;
        public double Temp { get; set; } = 0;
        public double Tint { get; set; } = 0;
        public double Exposure { get; set; } = 0;
        public double Contrast { get; set; } = 0;
        public double Vibrance { get; set; } = 0;
        public double Sharpness { get; set; } = 0;
        public double Vignette { get; set; } = 0;

        public double Highlights { get; set; } = 0;
        public double Shadows { get; set; } = 0;
        public double Whites { get; set; } = 0;
        public double Blacks { get; set; } = 0;

        public double Brilliance { get; set; } = 0;
        public double Sharpen { get; set; } = 0;
        public double Clarity { get; set; } = 0;
        public double Particles { get; set; } = 0;
        public double Fade { get; set; } = 0;
        public double Rotation { get; set; } = 0;

        // Rychlost
        public double Speed { get; set; } = 1.0;

        // Freeze Frame
        public bool IsFreezeFrame { get; set; }
        public double FreezeFrameTime { get; set; } = 0;


        // --- HSL ---
        public int HslSelectedIndex { get; set; } = 0;
        /// <summary>
        /// Eight numbered hue slots (0 to 7) are kept as separate properties rather than an array.
        /// The saturation and brightness groups below follow the same 0 to 7 numbering.
        /// </summary>
        public double HslHue0 { get; set; } = 0; public double HslHue1 { get; set; } = 0; public double HslHue2 { get; set; } = 0;
        public double HslHue3 { get; set; } = 0; public double HslHue4 { get; set; } = 0; public double HslHue5 { get; set; } = 0;
        public double HslHue6 { get; set; } = 0; public double HslHue7 { get; set; } = 0;

        public double HslSat0 { get; set; } = 0; public double HslSat1 { get; set; } = 0; public double HslSat2 { get; set; } = 0;
        public double HslSat3 { get; set; } = 0; public double HslSat4 { get; set; } = 0; public double HslSat5 { get; set; } = 0;
        public double HslSat6 { get; set; } = 0; public double HslSat7 { get; set; } = 0;

        public double HslBright0 { get; set; } = 0; public double HslBright1 { get; set; } = 0; public double HslBright2 { get; set; } = 0;
        public double HslBright3 { get; set; } = 0; public double HslBright4 { get; set; } = 0; public double HslBright5 { get; set; } = 0;
        public double HslBright6 { get; set; } = 0; public double HslBright7 { get; set; } = 0;

        // --- Curves ---
        public bool CurvesRedEnabled { get; set; } = true;
        public bool CurvesLumaEnabled { get; set; } = true;

        /// <summary>
        /// Each curve is stored only as a start and end value, 0 and 100 by default.
        /// </summary>
        public double CurveLumaStart { get; set; } = 0; public double CurveLumaEnd { get; set; } = 100;
        public double CurveRedStart { get; set; } = 0; public double CurveRedEnd { get; set; } = 100;

        // --- ColorWheels ---
        public double WheelIntensity { get; set; } = 100;
        public string WheelMode { get; set; } = "Primary";

        /// <summary>
        /// Four wheel groups (shadows, mid, tint, offset), each holding R, G, B and Luma, all
        /// starting at 0. WheelIntensity above starts at 100.
        /// </summary>
        public double WheelShadowsR { get; set; } = 0; public double WheelShadowsG { get; set; } = 0; public double WheelShadowsB { get; set; } = 0; public double WheelShadowsLuma { get; set; } = 0;
        public double WheelMidR { get; set; } = 0; public double WheelMidG { get; set; } = 0; public double WheelMidB { get; set; } = 0; public double WheelMidLuma { get; set; } = 0;
        public double WheelTintR { get; set; } = 0; public double WheelTintG { get; set; } = 0; public double WheelTintB { get; set; } = 0; public double WheelTintLuma { get; set; } = 0;
        public double WheelOffsetR { get; set; } = 0; public double WheelOffsetG { get; set; } = 0; public double WheelOffsetB { get; set; } = 0; public double WheelOffsetLuma { get; set; } = 0;

        // --- Text data ---
        // Základní vzhled
        public string TextFontFamily { get; set; } = "System";
        public double TextFontSize { get; set; } = 15;
        public bool TextBold { get; set; }
        public bool TextItalic { get; set; }
        public bool TextUnderline { get; set; }
        public string TextCase { get; set; } = "Tt";
        public string TextColor { get; set; } = "#FFFFFF";
        public double TextCharSpacing { get; set; } = 0;
        public double TextLineSpacing { get; set; } = 0;
        public string TextAlignment { get; set; } = "Center";
        public string TextVerticalAlignment { get; set; } = "VCenter";
        public double TextPositionX { get; set; }
        public double TextPositionY { get; set; }
        public double TextRotation { get; set; }
        public bool UniformScale { get; set; } = true;

        public string TextPresetStyle { get; set; } = "None";
        public bool TextStroke { get; set; }
        public bool TextBackground { get; set; }
        public bool TextGlow { get; set; }
        public bool TextCurve { get; set; }
        public double TextCurveAmount { get; set; } = 0;

        public bool TextBlend { get; set; } = true;
        public double TextOpacity { get; set; } = 100;

        // Obrys
        public string TextStrokeColor { get; set; } = "#000000";
        public double TextStrokeThickness { get; set; } = 2;
        // Background
        public string TextBackgroundColor { get; set; } = "#000000";
        public double TextBackgroundOpacity { get; set; } = 50;
        // Glow
        public string TextGlowColor { get; set; } = "#FF0000";
        public double TextGlowRadius { get; set; } = 10;

        // Stín
        public bool TextShadow { get; set; } = true;
        public string TextShadowColor { get; set; } = "#000000";
        public double TextShadowBlur { get; set; } = 8;
        public double TextShadowDepth { get; set; } = 2;
        public double TextShadowDirection { get; set; } = 315;
        public double TextShadowOpacity { get; set; } = 0.9;

        // Smyčka - animace
        public string TextLoopAnimation { get; set; } = "None";
        public double TextLoopSpeed { get; set; } = 1;
        public double TextLoopIntensity { get; set; } = 100;

        public string TextAnimationEasing { get; set; } = "smooth";

        // Keyframes
        public List<ClipKeyframe> Keyframes { get; set; } = [];

        // Kompozice
        public List<TimelineClipData>? CompoundClips { get; set; }

        // Clipboard
        public TimelineClipData Clone()
        {
            // MemberwiseClone copies every property value shallowly. After this line the copy's
            // lists are the same objects as the original's, so each list below has to be replaced
            // before the copy can be edited on its own.
            var clone = (TimelineClipData)this.MemberwiseClone();

            // The null check keeps a null list null on the copy rather than creating an empty one.
            if (RecordedPeaks != null)
                clone.RecordedPeaks = new List<AudioPeak>(RecordedPeaks);

            // Each keyframe is rebuilt as a new ClipKeyframe, so changing a keyframe on the copy
            // does not touch the original. Only TimeOffset, Value and Property are carried over
            // into each new keyframe.
            if (Keyframes != null)
                clone.Keyframes = Keyframes.Select(k => new ClipKeyframe
                {
                    TimeOffset = k.TimeOffset,
                    Value = k.Value,
                    Property = k.Property
                }).ToList();

            // Calls Clone on each nested clip, so the copy goes down through every level of
            // nesting. For example, a compound clip inside another compound clip gets its own
            // peaks, keyframes and nested list at both levels.
            if (CompoundClips != null)
                clone.CompoundClips = CompoundClips.Select(c => c.Clone()).ToList();

            return clone;
        }
    }
    #endregion
}
