/*
 * Plain data holders for speech transcription output: single timed segments with their text and
 * language, and an overall result carrying success, an error message, the detected language and
 * the segment list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Whisper.net;
using Whisper.net.Ggml;

namespace PeltaTix.Services
{
    public class CaptionSegmentResult
    {
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public string Text { get; set; } = string.Empty;
        public string Language { get; set; } = string.Empty;
        /// <summary>
        /// Floors the length at half a second, so a segment running from 3.0 to 2.8 still reports
        /// 0.5 rather than a negative value.
        /// </summary>
        public double DurationSeconds => Math.Max(0.5, EndSeconds - StartSeconds);
    }

    public class CaptionTranscribeResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string DetectedLanguage { get; set; } = "en";
        public string DetectedLanguageName { get; set; } = "English";
        public List<CaptionSegmentResult> Segments { get; set; } = new List<CaptionSegmentResult>();
    }
}
