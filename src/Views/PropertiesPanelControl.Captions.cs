/*
 * Turns the timeline's spoken audio into caption clips on track T1, and translates those captions
 * in place. The generate handler picks the media clips and has WhisperCaptionService build a WAV
 * from them. It transcribes that WAV through Google Gemini when an API key is found, or otherwise
 * through the local path, then replaces every T1 clip with styled text clips and fills the caption
 * edit list. The translate handler reads T1 text clips back as segments, batch-translates them and
 * writes the text and a language font back onto the same clips by index. Both handlers share the
 * progress grid, status text and language combo, and each turns both buttons off while it runs and
 * back on in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Threading;
using PeltaTix.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Wave;
using System.Timers;
using System.Runtime.InteropServices;
using PeltaTix.Services;

namespace PeltaTix.Views
{
    public partial class PropertiesPanelControl : UserControl
    {
        /// <summary>
        /// Cdecl delegate shape for a native entry point that receives a host callback pointer and
        /// returns a pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr VstPluginMainDelegate(IntPtr hostCallback);

        /// <summary>
        /// Cdecl dispatcher shape; the argument order and types must match the native signature
        /// exactly, or marshalling passes garbage.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr VstDispatcherDelegate(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt);

        /// <summary>
        /// Sequential layout marshals the fields in the order they are declared, so reordering them
        /// or changing their types shifts every later offset; the IntPtr fields are 4 or 8 bytes
        /// depending on process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AEffect
        {
            public int magic;
            public IntPtr dispatcher;
            public IntPtr process;
            public IntPtr setParameter;
            public IntPtr getParameter;
            public int numPrograms;
            public int numParams;
            public int numInputs;
            public int numOutputs;
            public int flags;
            public IntPtr resvd1;
            public IntPtr resvd2;
            public int initialDelay;
            public int realQualities;
            public int offQualities;
            public float ioRatio;
            public IntPtr objectPtr;
            public IntPtr user;
            public int uniqueID;
            public int version;
            public IntPtr processReplacing;
            public IntPtr processDoubleReplacing;
        }
        /// <summary>
        /// Generates captions for the selected media clip, or for all media clips when no suitable
        /// clip is selected, and replaces the T1 track with them.
        /// </summary>
        private async void BtnGenerateCaptions_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently, with no status message, if any of the required named controls is
            // missing.
            if (TranscribeProgressGrid == null || TranscribeProgressBar == null || TranscribeStatusText == null || CaptionsEditList == null || BtnGenerateCaptions == null) return;

            // The timeline is reached through the enclosing editor view; a null at any step ends
            // the handler with a status message.
            var editorView = FindParent<VideoEditorView>(this);
            var timeline = editorView?.TimelineTool?.InnerTimelineControl;
            if (timeline == null)
            {
                SetStatusMessage("Timeline not found.");
                return;
            }

            TimelineClip? targetMedia = null;
            if (timeline.SelectedClip != null)
            {
                // A selected clip is used only if its track starts with A, V or P and its file
                // exists on disk; otherwise the handler falls back to scanning the whole timeline.
                if ((timeline.SelectedClip.Track.StartsWith("A") || timeline.SelectedClip.Track.StartsWith("V") || timeline.SelectedClip.Track.StartsWith("P")) &&
                    !string.IsNullOrWhiteSpace(timeline.SelectedClip.FilePath) && System.IO.File.Exists(timeline.SelectedClip.FilePath))
                {
                    targetMedia = timeline.SelectedClip;
                }
            }

            double sequenceOffset = 0;
            List<TimelineClip> audioClips;
            if (targetMedia != null)
            {
                audioClips = new List<TimelineClip> { targetMedia };
                // Segment times are added to this offset; for example, with the clip at 12.0 s a
                // segment at 3.5 s becomes a caption at 15.5 s.
                sequenceOffset = targetMedia.StartSeconds;
            }
            else
            {
                var mediaClips = timeline.ClipsList
                    .Where(c => (c.Track.StartsWith("A") || c.Track.StartsWith("V") || c.Track.StartsWith("P")) && !string.IsNullOrWhiteSpace(c.FilePath) && System.IO.File.Exists(c.FilePath))
                    .OrderBy(c => c.StartSeconds)
                    .ToList();
                    
                // The early exit needs both lists to be empty, so a timeline that has clips but
                // none that qualify passes an empty list on to audio preparation.
                if (mediaClips.Count == 0 && timeline.ClipsList.Count == 0)
                {
                    SetStatusMessage("No audio or video clips found on timeline. Please add or select media clips first.");
                    return;
                }
                audioClips = mediaClips;
                
                // One clip shifts captions by its start time; with several clips, for example at 5
                // s and 20 s, the offset is 0 and segment times are used as they are.
                sequenceOffset = audioClips.Count == 1 ? audioClips[0].StartSeconds : 0;
            }

            // The UI is locked before the try block so that the finally block always unlocks it,
            // whether or not an error occurs.
            TranscribeProgressGrid.Visibility = Visibility.Visible;
            if (DetectedLangBanner != null) DetectedLangBanner.Visibility = Visibility.Collapsed;
            BtnGenerateCaptions.IsEnabled = false;
            if (BtnTranslateCaptions != null) BtnTranslateCaptions.IsEnabled = false;

            try
            {
                var selectedLangItem = CaptionLanguageSelect?.SelectedItem as ComboBoxItem;
                // The item's Tag holds a language code; when it is blank, the Content text is
                // used, and "auto" when there is none.
                string langCode = selectedLangItem?.Tag?.ToString() ?? "";
                string targetLanguage = langCode;
                if (string.IsNullOrWhiteSpace(targetLanguage))
                {
                    targetLanguage = selectedLangItem?.Content?.ToString() ?? "auto";
                }

                var selectedAnimItem = CaptionAnimationSelect?.SelectedItem as ComboBoxItem;
                string animType = selectedAnimItem?.Content?.ToString() ?? "Typewriter";
                string captionTransitionIn = "Typewriter";
                // The animation is chosen by substring checks in the order Fade, Pop, Slide,
                // Static, so the first match wins; anything else stays Typewriter.
                if (animType.Contains("Fade")) captionTransitionIn = "Fade In";
                else if (animType.Contains("Pop")) captionTransitionIn = "Pop Up";
                else if (animType.Contains("Slide")) captionTransitionIn = "Slide Up";
                else if (animType.Contains("Static")) captionTransitionIn = "None";

                TranscribeStatusText.Text = "Extracting timeline audio track (16kHz Mono)...";
                TranscribeProgressBar.Value = 10;

                string exportDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PeltaTix_Captions");
                System.IO.Directory.CreateDirectory(exportDir);

                // Math.Max keeps the bar from moving backwards: at 40, a report of 30 leaves it at
                // 40 while the status text still changes.
                Progress<(double Percentage, string StatusText)> progress = new Progress<(double Percentage, string StatusText)>(p =>
                {
                    TranscribeProgressBar.Value = Math.Max(TranscribeProgressBar.Value, p.Percentage);
                    TranscribeStatusText.Text = p.StatusText;
                });

                bool useCloud = false;
                string cloudApiKey = "";

                // A key typed in the box takes priority over the saved key, and any non-blank key
                // selects the cloud path.
                string rawPwd = CaptionGoogleApiKeyBox?.Password?.Trim() ?? "";
                cloudApiKey = rawPwd;
                if (string.IsNullOrEmpty(cloudApiKey))
                {
                    cloudApiKey = WhisperCaptionService.GetSavedGoogleApiKey();
                }

                if (!string.IsNullOrWhiteSpace(cloudApiKey))
                {
                    useCloud = true;
                }

                // The cloud path gets 24000 Hz audio and the local path 16000 Hz, even though the
                // status text above always says 16kHz.
                string prepareWavPath = await WhisperCaptionService.PrepareTimelineAudioWavAsync(
                    audioClips.Select(c => new CaptionAudioClip { FilePath = c.FilePath, StartSeconds = c.StartSeconds, DurationSeconds = c.DurationSeconds, SourceStartSeconds = c.SourceStartSeconds, Speed = c.Speed }),
                    exportDir,
                    new Progress<string>(s => TranscribeStatusText.Text = s),
                    useCloud ? 24000 : 16000
                );

                // An empty path or a missing file becomes an exception, which the catch block
                // turns into a status message.
                if (string.IsNullOrEmpty(prepareWavPath) || !System.IO.File.Exists(prepareWavPath))
                {
                    throw new InvalidOperationException("Could not extract audio track from media. Please ensure media has active audio.");
                }

                CaptionTranscribeResult result;
                if (useCloud)
                {
                    result = await WhisperCaptionService.TranscribeWithGoogleGeminiAsync(
                        prepareWavPath,
                        targetLanguage,
                        cloudApiKey,
                        progress,
                        CancellationToken.None);
                }
                else
                {
                    result = await WhisperCaptionService.TranscribeAudioAsync(
                        prepareWavPath,
                        targetLanguage,
                        progress,
                        CancellationToken.None);
                }

                // Failure or zero segments throws, using the service's message when it gave one.
                if (!result.Success || result.Segments.Count == 0)
                {
                    throw new InvalidOperationException(result.ErrorMessage ?? "No clear speech was recognized in the audio track.");
                }

                // Remove existing captions on T1
                var existingT1Clips = timeline.ClipsList.Where(c => c.Track == "T1").ToList();
                // Old captions are removed only after transcription succeeds, so a failure leaves
                // them in place; ToList takes a snapshot so the collection isn't changed while it
                // is being enumerated.
                foreach (var tc in existingT1Clips) timeline.ClipsList.Remove(tc);

                var captionFontSize = CaptionSizeSlider?.Value ?? 24.0;
                var captionColor = GetSelectedCaptionColor();
                var captionBgOpacity = CaptionBgOpacitySlider?.Value ?? 60.0;

                // An explicit, non-auto Tag code wins. Otherwise the detected language is used
                // when the text is empty or contains "Auto", and a named language is resolved to a
                // code; for example, Tag "" with Content "French" resolves "French".
                var actualLangCode = (string.IsNullOrEmpty(langCode) || langCode.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    ? ((string.IsNullOrEmpty(targetLanguage) || targetLanguage.Contains("Auto", StringComparison.OrdinalIgnoreCase))
                        ? result.DetectedLanguage
                        : WhisperCaptionService.ResolveLanguageCode(targetLanguage))
                    : langCode;

                string fontFamily = WhisperCaptionService.GetFontForLanguage(actualLangCode);
                string languageName = WhisperCaptionService.GetLanguageDisplayName(actualLangCode);

                var captionsList = new List<CaptionItem>();

                foreach (var seg in result.Segments)
                {
                    double captionSeqStart = sequenceOffset + seg.StartSeconds;
                    // Each caption lasts at least 0.3 s, and start and duration are rounded to two
                    // decimals below.
                    double captionDur = Math.Max(0.3, seg.DurationSeconds);

                    // Typewriter in-time is min(0.85·d, max(0.5, d−0.2)): d=2.0 gives min(1.7,
                    // 1.8)=1.7 and d=0.3 gives 0.255; other transitions use 0.5, and only Static
                    // ("None") sets IsAnimatedText false.
                    var clip = new TimelineClip
                    {
                        Name = seg.Text,
                        Track = "T1",
                        StartSeconds = Math.Round(captionSeqStart, 2),
                        DurationSeconds = Math.Round(captionDur, 2),
                        TextFontFamily = fontFamily,
                        TextFontSize = captionFontSize,
                        TextColor = captionColor,
                        TextBackground = true,
                        TextBackgroundColor = "#000000",
                        TextBackgroundOpacity = captionBgOpacity,
                        TextAlignment = "Center",
                        TextVerticalAlignment = "Bottom",
                        TextPositionY = 180,
                        TransitionInType = captionTransitionIn,
                        TransitionInDuration = (captionTransitionIn == "Typewriter") ? Math.Min(captionDur * 0.85, Math.Max(0.5, captionDur - 0.2)) : 0.5,
                        IsAnimatedText = captionTransitionIn != "None"
                    };

                    timeline.ClipsList.Add(clip);
                    // LinkedClip keeps a reference to the timeline clip, so edits made through the
                    // list item can reach that clip.
                    captionsList.Add(new CaptionItem
                    {
                        Timecode = $"{FormatSecondsToTimecode(clip.StartSeconds)} - {FormatSecondsToTimecode(clip.StartSeconds + clip.DurationSeconds)}",
                        Text = seg.Text,
                        LinkedClip = clip
                    });
                }

                // The timeline is notified and redrawn once, after all clips are added, rather
                // than once per clip.
                timeline.RaiseTimelineChanged();
                timeline.RedrawClips();

                CaptionsEditList.ItemsSource = captionsList;

                if (DetectedLangBanner != null && DetectedLangBannerText != null)
                {
                    // The count shown is the number of segments turned into clips.
                    DetectedLangBannerText.Text = $"Language: {languageName} (Font: {fontFamily}) | {captionsList.Count} captions generated";
                    DetectedLangBanner.Visibility = Visibility.Visible;
                }

                SetStatusMessage($"Language: {languageName} (Font: {fontFamily}) | {captionsList.Count} auto captions added to T1 track.");
            }
            catch (Exception ex)
            {
                // Any exception, including the ones thrown above, ends up here as a status message
                // instead of escaping the async void handler.
                SetStatusMessage("Caption generation failed: " + ex.Message);
            }
            finally
            {
                TranscribeProgressGrid.Visibility = Visibility.Collapsed;
                BtnGenerateCaptions.IsEnabled = true;
                if (BtnTranslateCaptions != null) BtnTranslateCaptions.IsEnabled = true;
            }
        }

        /// <summary>
        /// Translates the text of the existing T1 captions into the language selected in the combo,
        /// keeping their timing.
        /// </summary>
        private async void BtnTranslateCaptions_Click(object sender, RoutedEventArgs e)
        {
            var editorView = FindParent<VideoEditorView>(this);
            var timeline = editorView?.TimelineTool?.InnerTimelineControl;
            if (timeline == null) return;

            // T1 clips with IsAnimatedText are picked up, as are captions generated with the
            // Static style, where IsAnimatedText is false; media dropped on T1 has a file path
            // and is left out.
            var t1Clips = timeline.ClipsList
                .Where(c => c.Track == "T1" && (c.IsAnimatedText || string.IsNullOrEmpty(c.FilePath)))
                .OrderBy(c => c.StartSeconds)
                .ToList();

            // Nothing is locked before this check, so an empty track needs no cleanup.
            if (t1Clips.Count == 0)
            {
                SetStatusMessage("No captions found on T1 track to translate. Please generate captions first.");
                return;
            }

            var selectedLang = CaptionLanguageSelect?.SelectedItem as ComboBoxItem;
            string targetLangCode = selectedLang?.Tag?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(targetLangCode))
            {
                // The fallback chain is Tag, then Content, then "bn"; after resolving, "auto" is
                // replaced by "bn" because translation needs a concrete target.
                targetLangCode = selectedLang?.Content?.ToString() ?? "bn";
            }

            targetLangCode = WhisperCaptionService.ResolveLanguageCode(targetLangCode);
            if (targetLangCode == "auto") targetLangCode = "bn";

            string fontFamily = WhisperCaptionService.GetFontForLanguage(targetLangCode);
            string languageName = WhisperCaptionService.GetLanguageDisplayName(targetLangCode);

            // Unlike generation, this path has no null check on the progress controls before using
            // them.
            TranscribeProgressGrid.Visibility = Visibility.Visible;
            if (BtnGenerateCaptions != null) BtnGenerateCaptions.IsEnabled = false;
            if (BtnTranslateCaptions != null) BtnTranslateCaptions.IsEnabled = false;
            TranscribeProgressBar.Value = 20;
            TranscribeStatusText.Text = $"Translating captions to {languageName}...";

            try
            {
                // Segments are built in the same start-time order as t1Clips, so index i links
                // each segment back to its clip.
                var timelineSegments = t1Clips.Select(c => new CaptionSegmentResult
                {
                    Text = c.Name,
                    StartSeconds = c.StartSeconds,
                    EndSeconds = c.StartSeconds + c.DurationSeconds
                }).ToList();

                var progress = new Progress<(double Percentage, string StatusText)>(p =>
                {
                    TranscribeProgressBar.Value = Math.Max(TranscribeProgressBar.Value, p.Percentage);
                    TranscribeStatusText.Text = p.StatusText;
                });

                // The source language is passed as "auto"; translated text is read back from the
                // same segment objects afterwards.
                await WhisperCaptionService.TranslateSegmentsBatchAsync(
                    timelineSegments,
                    targetLangCode,
                    "auto",
                    progress);

                var captionsList = new List<CaptionItem>();
                // The loop stops at the shorter of the two lists, so any clips beyond the returned
                // segments keep their old text.
                for (int i = 0; i < t1Clips.Count && i < timelineSegments.Count; i++)
                {
                    var clip = t1Clips[i];
                    clip.Name = timelineSegments[i].Text;
                    // Only the text and font change; start and duration stay as they were, so the
                    // timing is kept.
                    clip.TextFontFamily = fontFamily;

                    captionsList.Add(new CaptionItem
                    {
                        Timecode = $"{FormatSecondsToTimecode(clip.StartSeconds)} - {FormatSecondsToTimecode(clip.StartSeconds + clip.DurationSeconds)}",
                        Text = clip.Name,
                        LinkedClip = clip
                    });
                }

                timeline.RaiseTimelineChanged();
                timeline.RedrawClips();

                // The edit list is rebuilt from the updated clips, with fresh timecodes computed
                // from their unchanged times.
                if (CaptionsEditList != null)
                {
                    CaptionsEditList.ItemsSource = captionsList;
                }

                if (DetectedLangBanner != null && DetectedLangBannerText != null)
                {
                    // The count reported is every T1 clip picked up, even if the loop stopped
                    // earlier.
                    DetectedLangBannerText.Text = $"Language: {languageName} (Font: {fontFamily}) | {t1Clips.Count} captions translated";
                    DetectedLangBanner.Visibility = Visibility.Visible;
                }

                SetStatusMessage($"Language: {languageName} (Font: {fontFamily}) | {t1Clips.Count} captions successfully translated.");
            }
            catch (Exception ex)
            {
                SetStatusMessage("Translation failed: " + ex.Message);
            }
            finally
            {
                // Both buttons and the progress grid are restored whether translation succeeded or
                // threw.
                TranscribeProgressGrid.Visibility = Visibility.Collapsed;
                if (BtnGenerateCaptions != null) BtnGenerateCaptions.IsEnabled = true;
                if (BtnTranslateCaptions != null) BtnTranslateCaptions.IsEnabled = true;
            }
        }
    }
}
