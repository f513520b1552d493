/*
 * Builds the caption pipeline around a timeline. Clip audio is mixed by an ffmpeg process into one
 * mono WAV, and that file is transcribed either by a local Whisper ggml model or by Gemini's
 * generateContent endpoint, which gets it as base64 WAV parts. Both transcription paths return
 * CaptionTranscribeResult segments, and Gemini can then rewrite their text in place in batches.
 * Every language input passes through ResolveLanguageCode, so the code tables, display names and
 * font choice all share the same Whisper codes. The Gemini API key is kept as a text file under
 * DataFolder, and translation reads it from there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PeltaTix.Helpers;
using Whisper.net;

namespace PeltaTix.Services
{
    /// <summary>The part of a timeline clip that the caption audio mix reads.</summary>
    public class CaptionAudioClip
    {
        /// <summary>
        /// Path of the media file whose audio stream is mixed; it is quoted into the ffmpeg command
        /// line.
        /// </summary>
        public string FilePath { get; set; } = "";
        /// <summary>
        /// Position of the clip on the timeline; with several clips it becomes the clip's delay in
        /// the mix.
        /// </summary>
        public double StartSeconds { get; set; }
        /// <summary>
        /// Length the clip occupies on the timeline, after speed is applied.
        /// </summary>
        public double DurationSeconds { get; set; }
        /// <summary>
        /// Offset into the source file where reading begins, passed to ffmpeg as -ss before the
        /// input.
        /// </summary>
        public double SourceStartSeconds { get; set; }
        /// <summary>
        /// Playback rate; the mix treats zero or negative values as 1.0.
        /// </summary>
        public double Speed { get; set; } = 1.0;
    }

    /// <summary>
    /// Auto-captions: mixes the timeline's audio into a mono WAV with ffmpeg, transcribes it with a
    /// local Whisper ggml model or with Google Gemini, and translates caption text with Gemini.
    /// </summary>
    public static class WhisperCaptionService
    {
        private const string GeminiModel = "gemini-2.5-flash";
        /// <summary>
        /// The key is sent in the x-goog-api-key header, not in this URL.
        /// </summary>
        private const string GeminiEndpoint = "https://generativelanguage.googleapis.com/v1beta/models/" + GeminiModel + ":generateContent";
        // Inline audio must keep the whole request under 20 MB, so longer audio goes in parts.
        private const int GeminiChunkSeconds = 240;
        /// <summary>
        /// One client is shared by all Gemini calls; the five-minute timeout covers uploads of
        /// whole audio parts.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Lives under the roaming application data folder; models and the API key file sit beneath
        /// it.
        /// </summary>
        public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder");
        public static string ModelsFolder => Path.Combine(DataFolder, "Models");
        private static string ApiKeyFile => Path.Combine(DataFolder, "google_api_key.txt");

        // Whisper's languages: code and English name.
        private static readonly Dictionary<string, string> _languages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "English", ["zh"] = "Chinese", ["de"] = "German", ["es"] = "Spanish", ["ru"] = "Russian", ["ko"] = "Korean",
            ["fr"] = "French", ["ja"] = "Japanese", ["pt"] = "Portuguese", ["tr"] = "Turkish", ["pl"] = "Polish", ["ca"] = "Catalan",
            ["nl"] = "Dutch", ["ar"] = "Arabic", ["sv"] = "Swedish", ["it"] = "Italian", ["id"] = "Indonesian", ["hi"] = "Hindi",
            ["fi"] = "Finnish", ["vi"] = "Vietnamese", ["he"] = "Hebrew", ["uk"] = "Ukrainian", ["el"] = "Greek", ["ms"] = "Malay",
            ["cs"] = "Czech", ["ro"] = "Romanian", ["da"] = "Danish", ["hu"] = "Hungarian", ["ta"] = "Tamil", ["no"] = "Norwegian",
            ["th"] = "Thai", ["ur"] = "Urdu", ["hr"] = "Croatian", ["bg"] = "Bulgarian", ["lt"] = "Lithuanian", ["la"] = "Latin",
            ["mi"] = "Maori", ["ml"] = "Malayalam", ["cy"] = "Welsh", ["sk"] = "Slovak", ["te"] = "Telugu", ["fa"] = "Persian",
            ["lv"] = "Latvian", ["bn"] = "Bengali", ["sr"] = "Serbian", ["az"] = "Azerbaijani", ["sl"] = "Slovenian", ["kn"] = "Kannada",
            ["et"] = "Estonian", ["mk"] = "Macedonian", ["br"] = "Breton", ["eu"] = "Basque", ["is"] = "Icelandic", ["hy"] = "Armenian",
            ["ne"] = "Nepali", ["mn"] = "Mongolian", ["bs"] = "Bosnian", ["kk"] = "Kazakh", ["sq"] = "Albanian", ["sw"] = "Swahili",
            ["gl"] = "Galician", ["mr"] = "Marathi", ["pa"] = "Punjabi", ["si"] = "Sinhala", ["km"] = "Khmer", ["sn"] = "Shona",
            ["yo"] = "Yoruba", ["so"] = "Somali", ["af"] = "Afrikaans", ["oc"] = "Occitan", ["ka"] = "Georgian", ["be"] = "Belarusian",
            ["tg"] = "Tajik", ["sd"] = "Sindhi", ["gu"] = "Gujarati", ["am"] = "Amharic", ["yi"] = "Yiddish", ["lo"] = "Lao",
            ["uz"] = "Uzbek", ["fo"] = "Faroese", ["ht"] = "Haitian Creole", ["ps"] = "Pashto", ["tk"] = "Turkmen", ["nn"] = "Nynorsk",
            ["mt"] = "Maltese", ["sa"] = "Sanskrit", ["lb"] = "Luxembourgish", ["my"] = "Myanmar", ["bo"] = "Tibetan", ["tl"] = "Tagalog",
            ["mg"] = "Malagasy", ["as"] = "Assamese", ["tt"] = "Tatar", ["haw"] = "Hawaiian", ["ln"] = "Lingala", ["ha"] = "Hausa",
            ["ba"] = "Bashkir", ["jw"] = "Javanese", ["su"] = "Sundanese", ["yue"] = "Cantonese"
        };

        /// <summary>
        /// Alternative language names, each mapped to a code that is a key of _languages, so any
        /// code resolved through them can be looked up in _languages.
        /// </summary>
        private static readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["bangla"] = "bn", ["farsi"] = "fa", ["mandarin"] = "zh", ["filipino"] = "tl", ["burmese"] = "my", ["castilian"] = "es",
            ["flemish"] = "nl", ["panjabi"] = "pa", ["pushto"] = "ps", ["sinhalese"] = "si", ["moldavian"] = "ro", ["valencian"] = "ca"
        };

        /// <summary>
        /// Turns a language code, name or combo-box text ("Bengali", "bn", "zh-CN", "Urdu (اردو)") into
        /// Whisper's code. Empty, "Auto-detect ..." and anything unrecognised give "auto".
        /// </summary>
        public static string ResolveLanguageCode(string language)
        {
            // Null also lands here, so callers may pass an unset language.
            if (string.IsNullOrWhiteSpace(language)) return "auto";
            string text = language.Trim();
            // Any text containing "auto", in any case and anywhere in the string, selects
            // auto-detection before any table lookup.
            if (text.Contains("auto", StringComparison.OrdinalIgnoreCase)) return "auto";
            // The table's comparer ignores case, so "EN" matches and is returned lowercased as
            // "en".
            if (_languages.ContainsKey(text)) return text.ToLowerInvariant();

            // A region suffix is cut off: "zh-CN" or "pt_BR" give "zh" and "pt". A dash at
            // position 0 is ignored.
            int dash = text.IndexOfAny(new[] { '-', '_' });
            if (dash > 0 && _languages.ContainsKey(text.Substring(0, dash))) return text.Substring(0, dash).ToLowerInvariant();

            // Names first (the longest that appears as whole words), then a bare code among the words.
            string padded = " " + new string(text.Select(ch => char.IsLetter(ch) ? char.ToLowerInvariant(ch) : ' ').ToArray()) + " ";
            // Non-letters become spaces, so names match only as whole words. "Urdu (اردو)" pads to
            // contain " urdu " and gives "ur". When several names match, the longest wins:
            // "Norwegian Nynorsk" gives "no", not "nn".
            var byName = _languages.Select(l => (Name: l.Value, Code: l.Key)).Concat(_aliases.Select(a => (Name: a.Key, Code: a.Value)))
                .Where(l => padded.Contains(" " + l.Name.ToLowerInvariant() + " "))
                .OrderByDescending(l => l.Name.Length)
                .FirstOrDefault();
            // A default tuple has a null Code, which means no name matched.
            if (byName.Code != null) return byName.Code;

            // As a last resort, the first word that is itself a code is used: "Language: de"
            // splits into "language" and "de" and gives "de".
            string code = padded.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(w => _languages.ContainsKey(w));
            return code ?? "auto";
        }

        /// <summary>
        /// Returns the English name, or "Auto-detect". The indexer cannot miss, because
        /// ResolveLanguageCode only returns "auto" or a key of _languages.
        /// </summary>
        public static string GetLanguageDisplayName(string languageCode)
        {
            string code = ResolveLanguageCode(languageCode);
            if (code == "auto") return "Auto-detect";
            return _languages[code];
        }

        /// <summary>
        /// The language whose script most of the text's letters are written in, for picking a font;
        /// "" for Latin text or text without letters. Arabic script with Urdu-only letters gives "ur",
        /// Han text with kana gives "ja".
        /// </summary>
        public static string DetectScriptFromText(string text)
        {
            // Null and empty text skip the scan.
            if (string.IsNullOrEmpty(text)) return "";
            var counts = new Dictionary<string, int>();
            bool hasKana = false, hasUrduLetters = false;
            foreach (char ch in text)
            {
                // Only letters are counted, so digits, spaces and punctuation do not affect the
                // majority.
                if (!char.IsLetter(ch)) continue;
                string script = ScriptOf(ch);
                // Null means Latin or an unmapped block; such letters are not counted, so
                // mostly-Latin text with a few Greek letters still gives "el".
                if (script == null) continue;
                // Hiragana and katakana are counted as "zh" by ScriptOf, and this flag turns a Han
                // majority into "ja".
                if (ch >= '\u3040' && ch <= '\u30FF') hasKana = true;
                // Any one of the listed letters marks the whole Arabic-script text as Urdu.
                if ("ٹڈڑںےۓہھ".IndexOf(ch) >= 0) hasUrduLetters = true;
                counts[script] = counts.TryGetValue(script, out int n) ? n + 1 : 1;
            }
            if (counts.Count == 0) return "";

            // The script with the most letters wins; "ar" and "zh" are then refined by the flags.
            string top = counts.OrderByDescending(c => c.Value).First().Key;
            if (top == "zh" && hasKana) return "ja";
            if (top == "ar" && hasUrduLetters) return "ur";
            return top;
        }

        /// <summary>
        /// Maps a character to a code by Unicode block. The checks rely on their order: each early
        /// "&lt;=" test only holds because every lower range has already returned.
        /// </summary>
        private static string ScriptOf(char ch)
        {
            // Everything below Greek, including all Latin, is reported as no script.
            if (ch < '\u0370') return null;
            if (ch <= '\u03FF') return "el";
            // Covers Cyrillic and its supplement; every Cyrillic letter counts as "ru".
            if (ch <= '\u052F') return "ru";
            if (ch <= '\u058F') return "hy";
            if (ch <= '\u05FF') return "he";
            // After Hebrew, everything up to U+077F counts as "ar"; the presentation forms are
            // caught further down.
            if (ch <= '\u077F') return "ar";
            if (ch >= '\u0900' && ch <= '\u097F') return "hi";
            if (ch >= '\u0980' && ch <= '\u09FF') return "bn";
            if (ch >= '\u0A00' && ch <= '\u0A7F') return "pa";
            if (ch >= '\u0A80' && ch <= '\u0AFF') return "gu";
            // "or" is not a key of _languages, which is why GetFontForLanguage lets it through
            // separately.
            if (ch >= '\u0B00' && ch <= '\u0B7F') return "or";
            if (ch >= '\u0B80' && ch <= '\u0BFF') return "ta";
            if (ch >= '\u0C00' && ch <= '\u0C7F') return "te";
            if (ch >= '\u0C80' && ch <= '\u0CFF') return "kn";
            if (ch >= '\u0D00' && ch <= '\u0D7F') return "ml";
            if (ch >= '\u0D80' && ch <= '\u0DFF') return "si";
            if (ch >= '\u0E00' && ch <= '\u0E7F') return "th";
            if (ch >= '\u0E80' && ch <= '\u0EFF') return "lo";
            if (ch >= '\u0F00' && ch <= '\u0FFF') return "bo";
            if (ch >= '\u1000' && ch <= '\u109F') return "my";
            if (ch >= '\u10A0' && ch <= '\u10FF') return "ka";
            // Jamo, compatibility Jamo and precomposed syllables all count as Korean.
            if ((ch >= '\u1100' && ch <= '\u11FF') || (ch >= '\u3130' && ch <= '\u318F') || (ch >= '\uAC00' && ch <= '\uD7AF')) return "ko";
            if (ch >= '\u1200' && ch <= '\u137F') return "am";
            if (ch >= '\u1780' && ch <= '\u17FF') return "km";
            // Kana is included here together with the CJK ideograph blocks; DetectScriptFromText
            // tells Japanese apart afterwards.
            if ((ch >= '\u3040' && ch <= '\u30FF') || (ch >= '\u3400' && ch <= '\u9FFF') || (ch >= '\uF900' && ch <= '\uFAFF')) return "zh";
            if (ch >= '\uFB50' && ch <= '\uFEFF') return "ar";
            // Blocks between the listed ranges, for example U+0780 to U+08FF, are not mapped.
            return null;
        }

        /// <summary>A Windows font that draws the language's script; Segoe UI for the rest.</summary>
        public static string GetFontForLanguage(string languageCode)
        {
            // Null becomes "", which resolves to "auto" and so falls to Segoe UI.
            string code = (languageCode ?? "").Trim().ToLowerInvariant();
            // Codes known as they are skip resolution, so names and combo-box texts such as
            // "Japanese" are resolved first, while "or", which ResolveLanguageCode would turn into
            // "auto", keeps its Indic font.
            if (code != "or" && !_languages.ContainsKey(code)) code = ResolveLanguageCode(languageCode);
            switch (code)
            {
                case "bn": case "as": case "hi": case "mr": case "ne": case "sa": case "pa": case "gu": case "or":
                case "ta": case "te": case "kn": case "ml": case "si":
                    return "Nirmala UI";
                case "zh": return "Microsoft YaHei";
                case "yue": return "Microsoft JhengHei";
                case "ja": return "Yu Gothic UI";
                case "ko": return "Malgun Gothic";
                case "th": case "lo": case "km": return "Leelawadee UI";
                case "my": return "Myanmar Text";
                case "bo": return "Microsoft Himalaya";
                case "am": return "Ebrima";
                default: return "Segoe UI";
            }
        }

        /// <summary>
        /// Write errors are swallowed, so a failed save leaves the previous key, or none, in place
        /// without telling the caller.
        /// </summary>
        public static void SaveGoogleApiKey(string apiKey)
        {
            try
            {
                Directory.CreateDirectory(DataFolder);
                File.WriteAllText(ApiKeyFile, apiKey ?? "");
            }
            catch { }
        }

        public static string GetSavedGoogleApiKey()
        {
            // Trimmed so that a trailing newline from hand editing does not end up in the request
            // header; read errors give "".
            try { return File.Exists(ApiKeyFile) ? File.ReadAllText(ApiKeyFile).Trim() : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Mixes the clips' audio into a mono 16-bit WAV at sampleRate. Each clip is trimmed to its
        /// source range, sped up or slowed down like on the timeline, and placed at its timeline start;
        /// a single clip starts the WAV at 0. Clips without an audio stream are left out. Returns null
        /// when no clip has audio or ffmpeg fails.
        /// </summary>
        public static async Task<string> PrepareTimelineAudioWavAsync(IEnumerable<CaptionAudioClip> clips, string outputDir, IProgress<string> progress, int sampleRate = 16000)
        {
            // Throws rather than returning null, so callers can tell a missing ffmpeg from a
            // timeline with no audio.
            string ffmpegPath = FFmpegHelper.GetFFmpegPath();
            if (ffmpegPath == null) throw new FileNotFoundException("ffmpeg.exe was not found. Put ffmpeg.exe beside PeltaTix.exe.");

            var clipList = clips.ToList();
            // With several clips, delays are measured from timeline zero, so silence before the
            // first clip stays in the WAV and caption times match the timeline; a lone clip is
            // shifted to start at 0.
            double origin = clipList.Count == 1 ? clipList[0].StartSeconds : 0;

            var withAudio = new List<CaptionAudioClip>();
            foreach (var clip in clipList)
            {
                // Probes each file in turn; clips left out here are not given an input index, so
                // the filter labels below count only clips with audio.
                if (await FFmpegHelper.HasAudioAsync(clip.FilePath)) withAudio.Add(clip);
            }
            if (withAudio.Count == 0) return null;

            progress?.Report($"Mixing timeline audio ({withAudio.Count} clip{(withAudio.Count == 1 ? "" : "s")})...");

            // Invariant culture keeps decimal points in the arguments, since a comma would break
            // ffmpeg's parsing of "1,5".
            var inv = CultureInfo.InvariantCulture;
            var args = new StringBuilder("-hide_banner -nostdin -y");
            var filters = new List<string>();
            for (int i = 0; i < withAudio.Count; i++)
            {
                var clip = withAudio[i];
                double speed = clip.Speed > 0 ? clip.Speed : 1.0;
                // Reads DurationSeconds × speed of source, which the speed filter brings back to
                // the timeline length: a 5 s clip at speed 2 reads 10 s from the file.
                args.Append($" -ss {clip.SourceStartSeconds.ToString(inv)} -t {(clip.DurationSeconds * speed).ToString(inv)} -i \"{clip.FilePath}\"");

                string speedFilter = FFmpegHelper.BuildAudioSpeedFilter(speed);
                // Truncated to whole milliseconds and clamped at 0: a clip at 12.5 s gives
                // adelay=12500|12500, one delay per stereo channel.
                int delayMs = (int)Math.Max(0, (clip.StartSeconds - origin) * 1000);
                // Every input is converted to 48 kHz stereo first, so amix receives inputs in a
                // single format.
                filters.Add($"[{i}:a]aformat=sample_rates=48000:channel_layouts=stereo"
                    + (string.IsNullOrEmpty(speedFilter) ? "" : "," + speedFilter)
                    + (delayMs > 0 ? $",adelay={delayMs}|{delayMs}" : "")
                    + $"[a{i}]");
            }
            // A single input is passed through unchanged, because amix needs at least two inputs;
            // duration=longest keeps the mix going until the last clip ends.
            filters.Add(withAudio.Count == 1
                ? "[a0]anull[mix]"
                : string.Concat(Enumerable.Range(0, withAudio.Count).Select(i => $"[a{i}]")) + $"amix=inputs={withAudio.Count}:duration=longest:dropout_transition=0[mix]");

            Directory.CreateDirectory(outputDir);
            string wavPath = Path.Combine(outputDir, "timeline_audio.wav");
            // The mix is downmixed and resampled only at the output, to mono 16-bit PCM at
            // sampleRate, which is what Whisper and SplitWav read.
            args.Append($" -filter_complex \"{string.Join(";", filters)}\" -map \"[mix]\" -ac 1 -ar {sampleRate} -c:a pcm_s16le \"{wavPath}\"");

            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = args.ToString(),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                if (process == null) return null;
                // stderr is drained before waiting, since ffmpeg writes a lot of progress output
                // there and a full pipe would stall it.
                await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0) return null;
            }

            // A file of 44 bytes or less holds only the standard WAV header and no samples.
            if (!File.Exists(wavPath) || new FileInfo(wavPath).Length <= 44) return null;
            progress?.Report("Timeline audio ready.");
            return wavPath;
        }

        /// <summary>
        /// Transcribes a 16 kHz WAV with the first ggml model found in ModelsFolder. Without a model the
        /// result fails with a message telling where to put one.
        /// </summary>
        public static async Task<CaptionTranscribeResult> TranscribeAudioAsync(string wavPath, string language, IProgress<(double Percentage, string StatusText)> progress, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(ModelsFolder);
            // With several models, the alphabetically first file name is used, ignoring case.
            string modelPath = Directory.GetFiles(ModelsFolder, "ggml-*.bin").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (modelPath == null)
            {
                return new CaptionTranscribeResult
                {
                    Success = false,
                    ErrorMessage = "No Whisper model found. Download a ggml model (for example ggml-base.bin from https://huggingface.co/ggerganov/whisper.cpp) "
                        + $"and put it in \"{ModelsFolder}\", or enter a Google Gemini API key."
                };
            }

            // "auto" is handed to Whisper as is, so the model detects the language itself.
            string code = ResolveLanguageCode(language);
            progress?.Report((20, $"Loading Whisper model {Path.GetFileName(modelPath)}..."));

            try
            {
                var result = new CaptionTranscribeResult { Success = true };
                // The processor and the WAV stream are disposed before the factory that built
                // them, in reverse order of creation.
                using (var factory = WhisperFactory.FromPath(modelPath))
                await using (var processor = factory.CreateBuilder()
                    .WithLanguage(code)
                    .WithProgressHandler(p => progress?.Report((20 + p * 0.75, $"Transcribing speech... {p}%")))
                    .Build())
                using (var wav = File.OpenRead(wavPath))
                {
                    await foreach (var segment in processor.ProcessAsync(wav, cancellationToken))
                    {
                        string text = segment.Text?.Trim();
                        // Segments with no text after trimming are dropped.
                        if (string.IsNullOrEmpty(text)) continue;
                        result.Segments.Add(new CaptionSegmentResult
                        {
                            StartSeconds = segment.Start.TotalSeconds,
                            EndSeconds = segment.End.TotalSeconds,
                            Text = text,
                            Language = segment.Language
                        });
                    }
                }

                string detected = ResolveLanguageCode(result.Segments.Select(s => s.Language).FirstOrDefault(l => !string.IsNullOrEmpty(l)));
                // A requested language wins; otherwise the first language Whisper reported for a
                // segment; otherwise "en", so DetectedLanguage is never "auto".
                result.DetectedLanguage = code != "auto" ? code : detected != "auto" ? detected : "en";
                result.DetectedLanguageName = GetLanguageDisplayName(result.DetectedLanguage);
                progress?.Report((100, $"{result.Segments.Count} captions recognised."));
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, becomes a failed result instead of
                // propagating to the caller.
                return new CaptionTranscribeResult { Success = false, ErrorMessage = "Whisper failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Transcribes a 16-bit PCM WAV with Google Gemini, in parts of GeminiChunkSeconds. With a
        /// concrete language the captions are written in that language.
        /// </summary>
        public static async Task<CaptionTranscribeResult> TranscribeWithGoogleGeminiAsync(string wavPath, string language, string apiKey, IProgress<(double Percentage, string StatusText)> progress, CancellationToken cancellationToken)
        {
            string code = ResolveLanguageCode(language);
            // Asks for JSON holding the spoken language and timed segments. The indexer is safe
            // because code is "auto" or a key of _languages.
            string instruction = "Transcribe the speech in this audio into subtitles. "
                + (code == "auto" ? "Write each subtitle in the language that is spoken. " : $"Write the subtitles in {_languages[code]}, translating if another language is spoken. ")
                + "Answer only with JSON: {\"language\":\"<ISO 639-1 code of the spoken language>\",\"segments\":[{\"start\":<seconds>,\"end\":<seconds>,\"text\":\"...\"}]}. "
                + "Keep each subtitle short (at most about 10 words); times are seconds from the start of this audio.";

            try
            {
                var result = new CaptionTranscribeResult { Success = true };
                // The whole WAV is loaded into memory and split into parts of at most four
                // minutes, each with its own header.
                var chunks = SplitWav(File.ReadAllBytes(wavPath), GeminiChunkSeconds);
                string detected = null;
                for (int i = 0; i < chunks.Count; i++)
                {
                    // Progress moves in steps of 75/n per part, starting at 20 %.
                    progress?.Report((20 + 75.0 * i / chunks.Count, $"Google Gemini: transcribing part {i + 1} of {chunks.Count}..."));
                    var audioPart = new JsonObject { ["inline_data"] = new JsonObject { ["mime_type"] = "audio/wav", ["data"] = Convert.ToBase64String(chunks[i].Wav) } };
                    JsonNode answer = await AskGeminiForJsonAsync(apiKey, instruction, audioPart, cancellationToken);

                    // Only the first part that names a language sets it; later parts cannot change
                    // it.
                    detected ??= answer?["language"]?.GetValue<string>();
                    foreach (var seg in answer?["segments"]?.AsArray() ?? new JsonArray())
                    {
                        string text = seg?["text"]?.GetValue<string>()?.Trim();
                        if (string.IsNullOrEmpty(text)) continue;
                        result.Segments.Add(new CaptionSegmentResult
                        {
                            StartSeconds = chunks[i].OffsetSeconds + seg["start"].GetValue<double>(),
                            EndSeconds = chunks[i].OffsetSeconds + seg["end"].GetValue<double>(),
                            Text = text,
                            Language = code == "auto" ? detected : code
                        });
                    }
                }

                string detectedCode = ResolveLanguageCode(detected);
                // Same fallback as the Whisper path: requested, then reported, then "en".
                result.DetectedLanguage = code != "auto" ? code : detectedCode != "auto" ? detectedCode : "en";
                result.DetectedLanguageName = GetLanguageDisplayName(result.DetectedLanguage);
                progress?.Report((100, $"{result.Segments.Count} captions recognised."));
                return result;
            }
            catch (Exception ex)
            {
                // A segment missing "start" or "end", bad JSON or an HTTP error all end here as a
                // failed result.
                return new CaptionTranscribeResult { Success = false, ErrorMessage = "Google Gemini failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Translates the segments' text in place with Google Gemini and the saved API key, in batches.
        /// </summary>
        public static async Task<List<CaptionSegmentResult>> TranslateSegmentsBatchAsync(List<CaptionSegmentResult> segments, string targetLanguage, string sourceLanguage, IProgress<(double Percentage, string StatusText)> progress)
        {
            string apiKey = GetSavedGoogleApiKey();
            // Unlike transcription, the key comes from the saved file, and a missing key throws
            // rather than returning a failure.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("Translation uses Google Gemini: enter your Gemini API key in the Captions panel first.");

            string target = GetLanguageDisplayName(targetLanguage);
            // With an unknown or auto source, the prompt leaves out the "from ..." clause.
            string source = ResolveLanguageCode(sourceLanguage) == "auto" ? "" : $" from {GetLanguageDisplayName(sourceLanguage)}";
            // 100 segments give batches at 0, 40 and 80 of sizes 40, 40 and 20; the second reports
            // 20 + 75 × 40 / 100 = 50 %.
            const int batchSize = 40;
            for (int start = 0; start < segments.Count; start += batchSize)
            {
                var batch = segments.Skip(start).Take(batchSize).ToList();
                progress?.Report((20 + 75.0 * start / segments.Count, $"Translating captions to {target} ({start + batch.Count}/{segments.Count})..."));

                string instruction = $"Translate each of these subtitles{source} into {target}. Answer only with a JSON array of {batch.Count} strings, in the same order.";
                // The texts go as one JSON array string, and Gemini is asked for an array of the
                // same length in the same order.
                var textPart = new JsonObject { ["text"] = JsonSerializer.Serialize(batch.Select(s => s.Text).ToList()) };
                var translated = (await AskGeminiForJsonAsync(apiKey, instruction, textPart, CancellationToken.None))?.AsArray();
                // A count mismatch throws, and nothing is rolled back, so earlier batches stay
                // translated.
                if (translated == null || translated.Count != batch.Count)
                    throw new InvalidOperationException("Google Gemini returned an unexpected translation.");

                for (int i = 0; i < batch.Count; i++)
                {
                    string text = translated[i]?.GetValue<string>()?.Trim();
                    // An empty translation keeps the original text and language of that segment.
                    if (!string.IsNullOrEmpty(text))
                    {
                        // The caller's segment objects are changed in place; the returned list is
                        // the same list that was passed in.
                        batch[i].Text = text;
                        batch[i].Language = ResolveLanguageCode(targetLanguage);
                    }
                }
            }
            progress?.Report((100, $"Captions translated to {target}."));
            return segments;
        }

        /// <summary>
        /// Sends the instruction and content as two parts of one user turn, asks for a JSON
        /// response and parses the model's text reply into a node.
        /// </summary>
        private static async Task<JsonNode> AskGeminiForJsonAsync(string apiKey, string instruction, JsonNode content, CancellationToken cancellationToken)
        {
            var body = new JsonObject
            {
                ["contents"] = new JsonArray(new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = instruction }, content) }),
                ["generationConfig"] = new JsonObject { ["response_mime_type"] = "application/json" }
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, GeminiEndpoint)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("x-goog-api-key", apiKey);

            using var response = await _http.SendAsync(request, cancellationToken);
            string json = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // On failure the API's error message is preferred, with the HTTP reason phrase as
                // fallback.
                string message = JsonNode.Parse(json)?["error"]?["message"]?.GetValue<string>();
                throw new HttpRequestException($"{(int)response.StatusCode} {message ?? response.ReasonPhrase}");
            }

            // Only the first part of the first candidate is read; if it is missing, "" is parsed,
            // which throws.
            string text = JsonNode.Parse(json)?["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.GetValue<string>() ?? "";
            text = text.Trim();
            // A reply wrapped in a Markdown code fence loses its first line (the fence and any
            // language tag) and its trailing backticks and line breaks.
            if (text.StartsWith("```"))
                text = text.Substring(text.IndexOf('\n') + 1).TrimEnd('`', ' ', '\n', '\r');
            return JsonNode.Parse(text);
        }

        /// <summary>Splits a PCM WAV into WAVs of at most chunkSeconds each, with their start offsets.</summary>
        private static List<(byte[] Wav, double OffsetSeconds)> SplitWav(byte[] wav, int chunkSeconds)
        {
            // Walk the RIFF chunks for "fmt " and "data".
            int pos = 12, fmtPos = -1, dataPos = -1, dataLen = 0;
            // Chunks begin at 12, after "RIFF", the size and "WAVE"; each has an 8-byte id and
            // length header, and odd lengths are padded by one byte.
            while (pos + 8 <= wav.Length)
            {
                string id = Encoding.ASCII.GetString(wav, pos, 4);
                int len = BitConverter.ToInt32(wav, pos + 4);
                if (id == "fmt ") fmtPos = pos + 8;
                // The data length is clamped to the bytes actually present, so a header whose size
                // field is too large still splits.
                if (id == "data") { dataPos = pos + 8; dataLen = Math.Min(len, wav.Length - dataPos); break; }
                pos += 8 + len + (len & 1);
            }
            if (fmtPos < 0 || dataPos < 0) throw new InvalidDataException("The audio file is not a PCM WAV.");

            // Fields are read at their offsets in the PCM fmt chunk: channels at 2, rate at 4,
            // byte rate at 8, block align at 12, bits at 14.
            short channels = BitConverter.ToInt16(wav, fmtPos + 2);
            int sampleRate = BitConverter.ToInt32(wav, fmtPos + 4);
            int byteRate = BitConverter.ToInt32(wav, fmtPos + 8);
            short blockAlign = BitConverter.ToInt16(wav, fmtPos + 12);
            short bits = BitConverter.ToInt16(wav, fmtPos + 14);

            var parts = new List<(byte[] Wav, double OffsetSeconds)>();
            // Part size is rounded down to whole sample frames: 16 kHz mono 16-bit has byteRate
            // 32000 and blockAlign 2, so 240 s gives 7,680,000 bytes.
            int chunkBytes = byteRate * chunkSeconds / blockAlign * blockAlign;
            for (int offset = 0; offset < dataLen; offset += chunkBytes)
            {
                int len = Math.Min(chunkBytes, dataLen - offset);
                using var ms = new MemoryStream();
                // Disposing the writer flushes it before ToArray, and leaveOpen keeps the stream
                // usable after that.
                using (var w = new BinaryWriter(ms, Encoding.ASCII, true))
                {
                    // Writes a standard 44-byte PCM header with the source's format fields and
                    // this part's data length.
                    w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + len); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short)1); w.Write(channels); w.Write(sampleRate); w.Write(byteRate); w.Write(blockAlign); w.Write(bits);
                    w.Write(Encoding.ASCII.GetBytes("data")); w.Write(len); w.Write(wav, dataPos + offset, len);
                }
                // The offset is in data bytes, so dividing by byteRate gives seconds: 0, 240, 480
                // and so on.
                parts.Add((ms.ToArray(), (double)offset / byteRate));
            }
            return parts;
        }
    }
}
