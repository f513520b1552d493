/*
 * Renders a clip's audio effects into cached WAV files by running FFmpeg on a generated filter
 * graph, and plays the result for auditioning. HasActiveAudioEffects decides whether any
 * processing is needed at all. GetEffectStateKey hashes the clip's effect settings and enabled
 * track plugin slots into the cache name fx_<hash>.wav, so changed settings select a different
 * file. GetProcessedAudioPath only looks for an existing cache file. RenderProcessedAudioAsync
 * also builds the graph with BuildAudioFilterGraph, runs FFmpeg in the background and shares one
 * in-flight task per output path under _lock. AuditionClipAsync plays the cached, freshly rendered
 * or source file through one shared MediaPlayer on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PeltaTix.Views;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// Professional Audio FX Renderer that pre-renders clip and track audio-processing plugin pipelines
    /// using FFmpeg complex filter graphs into temporary high-fidelity cache files.
    /// </summary>
    public static class AudioEffectsEngine
    {
        /// <summary>
        /// Cache folder under the user's temp path, set once by the static constructor; every fx_
        /// and tmp_ file lives here.
        /// </summary>
        private static readonly string _cacheDir;
        /// <summary>
        /// Maps a cache output path to its running render, so concurrent requests with identical
        /// settings join one FFmpeg run instead of writing the same file twice. Only read or
        /// written while holding _lock.
        /// </summary>
        private static readonly Dictionary<string, Task<string>> _inFlightTasks = new();
        private static readonly object _lock = new();
        /// <summary>
        /// Incremented once per time-bounded graph to give each its own stream labels; read and
        /// written only through Interlocked.
        /// </summary>
        private static int _regionGraphCount;
        /// <summary>
        /// Created lazily on the UI thread and reused, so starting a new audition stops the one
        /// already playing.
        /// </summary>
        private static MediaPlayer? _auditionPlayer;

        static AudioEffectsEngine()
        {
            _cacheDir = Path.Combine(Path.GetTempPath(), "PeltaTix", "AudioFXCache");
            try
            {
                // A failure here is swallowed; renders then find no output file and return null
                // instead of throwing.
                if (!Directory.Exists(_cacheDir)) Directory.CreateDirectory(_cacheDir);
            }
            catch { }

            // Background cleanup on startup for orphaned files (files older than 48 hours)
            Task.Run(() =>
            {
                try
                {
                    if (Directory.Exists(_cacheDir))
                    {
                        // Anything not written for two days is deleted, covering both finished fx_
                        // files and leftover tmp_ files. A failure on one file, such as one still
                        // open, is ignored so the sweep continues.
                        var cutoff = DateTime.UtcNow.AddDays(-2);
                        foreach (var file in Directory.EnumerateFiles(_cacheDir, "*.*"))
                        {
                            try
                            {
                                var fi = File.GetLastWriteTimeUtc(file);
                                if (fi < cutoff) File.Delete(file);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Checks if a clip has any active audio effects or plugins assigned.
        /// </summary>
        public static bool HasActiveAudioEffects(TimelineClip? clip)
        {
            // Without a source path there is nothing to process.
            if (clip == null || string.IsNullOrWhiteSpace(clip.FilePath)) return false;

            string effectName = (clip.AudioEffectName ?? "").Trim();
            // Any effect name counts except "None" or one containing "Bypass", case-insensitively.
            // A name that matches no branch in BuildAudioFilterGraph still counts here; rendering
            // it then yields an empty graph and the source path.
            if (!string.IsNullOrEmpty(effectName) && !effectName.Equals("None", StringComparison.OrdinalIgnoreCase) && !effectName.Contains("Bypass", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Small thresholds treat near-zero settings as off, e.g. an EQ band at 0.05 dB does
            // not trigger a render.
            if (clip.EqEnabled &&
                (Math.Abs(clip.EqLow) > 0.1 || Math.Abs(clip.EqMid) > 0.1 || Math.Abs(clip.EqHigh) > 0.1))
                return true;

            if (clip.BassBoost > 0.1 || clip.TrebleBoost > 0.1)
                return true;

            if (clip.ReverbEnabled && clip.ReverbMix > 5)
                return true;

            // Compression only counts with a threshold below -1 dB and a ratio above 1.1, so a 1:1
            // ratio is treated as off.
            if (clip.CompEnabled && clip.CompThreshold < -1.0 && clip.CompRatio > 1.1)
                return true;

            if (Math.Abs(clip.PitchShiftSemi) > 0.05)
                return true;

            if (clip.EchoEnabled && clip.EchoDelayMs > 15 && clip.EchoDecay > 0.05)
                return true;

            if (clip.NoiseReductionEnabled && clip.NoiseReductionDb > 1.0)
                return true;

            // Enabled track plugin slots count too, excluding the "(None)" placeholder.
            var slots = PropertiesPanelControl.GetTrackPluginSlots(clip.Track);
            if (slots != null && slots.Any(s => s.IsEnabled && s.PluginName != "(None)"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Generates a unique cryptographic identifier string based on current clip state & audio parameters.
        /// </summary>
        public static string GetEffectStateKey(TimelineClip clip)
        {
            // Fields are joined with '|' and numbers are formatted with the invariant culture at
            // fixed precision, so the key does not depend on locale. Values that round alike share
            // a key and a cache file: 2.96 and 3.04 both become "3.0".
            var sb = new StringBuilder();
            sb.Append(clip.FilePath).Append('|');
            sb.Append(clip.AudioEffectName ?? "").Append('|');
            sb.Append(clip.AudioEffectParam1.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.AudioEffectParam2.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.EqEnabled).Append('|');
            sb.Append(clip.EqLow.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.EqMid.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.EqHigh.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.BassBoost.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.TrebleBoost.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.ReverbEnabled).Append('|');
            sb.Append(clip.ReverbMix.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.ReverbRoomSize.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.CompEnabled).Append('|');
            sb.Append(clip.CompThreshold.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.CompRatio.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.PitchShiftSemi.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.EchoEnabled).Append('|');
            sb.Append(clip.EchoDelayMs.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.EchoDecay.ToString("F2", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.NoiseReductionEnabled).Append('|');
            sb.Append(clip.NoiseReductionDb.ToString("F1", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.AudioEffectStartOffset.ToString("F2", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(clip.AudioEffectDuration.ToString("F2", CultureInfo.InvariantCulture)).Append('|');

            // Slots are appended in enumeration order, each with its parameters, so reordering
            // slots or changing a parameter gives a new key. Volume and Speed are not part of the
            // key; the audition player applies them at playback.
            var slots = PropertiesPanelControl.GetTrackPluginSlots(clip.Track);
            if (slots != null)
            {
                foreach (var slot in slots.Where(x => x.IsEnabled && x.PluginName != "(None)"))
                {
                    sb.Append(slot.PluginName).Append(':');
                    foreach (var kv in slot.Parameters)
                    {
                        sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("F1", CultureInfo.InvariantCulture)).Append(';');
                    }
                }
            }

            // MD5 only turns the long state string into a fixed 32-character hex name for the
            // cache file.
            using var md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Returns the processed cache file path if it exists and is up-to-date, else null.
        /// </summary>
        public static string? GetProcessedAudioPath(TimelineClip clip)
        {
            // Returns null without hashing when nothing would be processed.
            if (!HasActiveAudioEffects(clip)) return null;

            string key = GetEffectStateKey(clip);
            string fileName = $"fx_{key}.wav";
            string fullPath = Path.Combine(_cacheDir, fileName);

            // A file of 1024 bytes or less is treated as absent. On a hit the path and key are
            // also stored on the clip.
            if (File.Exists(fullPath) && new FileInfo(fullPath).Length > 1024)
            {
                clip.ProcessedAudioPath = fullPath;
                clip.ProcessedAudioCacheKey = key;
                return fullPath;
            }

            return null;
        }

        /// <summary>
        /// Constructs a combined high-quality FFmpeg filter graph including offset/duration boundary gating.
        /// </summary>
        public static string BuildAudioFilterGraph(TimelineClip clip)
        {
            // Filters are collected in order and joined with commas into one chain, so their
            // position sets the processing order.
            var filters = new List<string>();
            // The name is lowercased for substring matching. The first matching branch wins, and
            // the equalizer test, which matches any name containing "eq", comes before all others.
            string name = (clip.AudioEffectName ?? "").ToLowerInvariant().Trim();

            // 1. Specialized active plugin on clip
            if (!string.IsNullOrEmpty(name) && name != "none" && !name.Contains("bypass"))
            {
                // This branch uses the clip's EQ values whether or not EqEnabled is set.
                if (name.Contains("equalizer") || name.Contains("eq"))
                {
                    double low = clip.EqLow;
                    double mid = clip.EqMid;
                    double high = clip.EqHigh;
                    filters.Add($"bass=g={low.ToString("0.#", CultureInfo.InvariantCulture)}:f=100,equalizer=f=1000:t=q:w=1:g={mid.ToString("0.#", CultureInfo.InvariantCulture)},treble=g={high.ToString("0.#", CultureInfo.InvariantCulture)}:f=8000");
                }
                else if (name.Contains("bass boost"))
                {
                    // Gain falls back from BassBoost to AudioEffectParam1 to 6 dB, each used only
                    // above 0.1; the frequency is AudioEffectParam2 above 20 Hz, otherwise 120 Hz.
                    double gain = clip.BassBoost > 0.1 ? clip.BassBoost : (clip.AudioEffectParam1 > 0.1 ? clip.AudioEffectParam1 : 6.0);
                    double freq = clip.AudioEffectParam2 > 20 ? clip.AudioEffectParam2 : 120.0;
                    filters.Add($"bass=g={gain.ToString("0.#", CultureInfo.InvariantCulture)}:f={freq.ToString("0.#", CultureInfo.InvariantCulture)}:w=0.6");
                }
                else if (name.Contains("treble boost"))
                {
                    double gain = clip.TrebleBoost > 0.1 ? clip.TrebleBoost : (clip.AudioEffectParam1 > 0.1 ? clip.AudioEffectParam1 : 6.0);
                    // AudioEffectParam2 is used only above 1000 Hz, otherwise 6000 Hz.
                    double freq = clip.AudioEffectParam2 > 1000 ? clip.AudioEffectParam2 : 6000.0;
                    filters.Add($"treble=g={gain.ToString("0.#", CultureInfo.InvariantCulture)}:f={freq.ToString("0.#", CultureInfo.InvariantCulture)}:w=0.6");
                }
                else if (name.Contains("reverb"))
                {
                    // Mix 50% gives out-gain 0.5; 5% clamps up to 0.15. Room size 100 gives taps
                    // of 80 and 120 ms; anything under 20 gives the floor taps of 20 and 30 ms.
                    double wetDecay = Math.Clamp(clip.ReverbMix / 100.0, 0.15, 0.85);
                    double roomSize = Math.Max(20, clip.ReverbRoomSize);
                    int d1 = Math.Max(20, (int)(roomSize * 0.8));
                    int d2 = Math.Max(30, (int)(roomSize * 1.2));
                    filters.Add($"aecho=0.8:{wetDecay.ToString("0.##", CultureInfo.InvariantCulture)}:{d1}|{d2}:0.4|0.3");
                }
                else if (name.Contains("echo") || name.Contains("delay"))
                {
                    // Defaults are 300 ms and 0.4; the delay is truncated to whole milliseconds.
                    double delay = clip.EchoDelayMs > 10 ? clip.EchoDelayMs : 300.0;
                    double decay = clip.EchoDecay > 0.05 ? clip.EchoDecay : 0.4;
                    filters.Add($"aecho=0.8:0.9:{(int)delay}:{decay.ToString("0.##", CultureInfo.InvariantCulture)}");
                }
                else if (name.Contains("compressor"))
                {
                    // The threshold is used only when negative, otherwise -20 dB; the ratio only
                    // above 1, otherwise 4.
                    double thresh = clip.CompThreshold < 0 ? clip.CompThreshold : -20.0;
                    double ratio = clip.CompRatio > 1 ? clip.CompRatio : 4.0;
                    filters.Add($"acompressor=threshold={thresh.ToString("0.#", CultureInfo.InvariantCulture)}dB:ratio={ratio.ToString("0.#", CultureInfo.InvariantCulture)}:attack=20:release=250");
                }
                else if (name.Contains("noise"))
                {
                    // Reduction is clamped to 1..45 dB; a setting of 1 or less falls back to 18
                    // dB.
                    double nrDb = clip.NoiseReductionDb > 1 ? Math.Clamp(clip.NoiseReductionDb, 1, 45) : 18;
                    filters.Add("afftdn=nr=" + nrDb.ToString("0.#", CultureInfo.InvariantCulture) + ":nf=-35");
                }
                else if (name.Contains("vocal") || name.Contains("voice") || name.Contains("speech") || name.Contains("clarity"))
                {
                    filters.Add("highpass=f=85,equalizer=f=220:t=q:w=1.2:g=1.5,equalizer=f=3200:t=q:w=1.4:g=3.5,treble=g=2.0:f=10000,deesser=i=0.4:f=0.5,acompressor=threshold=-18dB:ratio=2.5:attack=15:release=180");
                }
                else if (name.Contains("pitch"))
                {
                    // PitchShiftSemi takes precedence; AudioEffectParam1 is used only when it is
                    // exactly zero. Under 0.05 semitones no filter is added.
                    double semi = clip.PitchShiftSemi != 0 ? clip.PitchShiftSemi : (double)clip.AudioEffectParam1;
                    if (Math.Abs(semi) > 0.05)
                    {
                        // Pitch is shifted by relabelling the sample rate, then restoring duration
                        // with atempo, computed against a fixed 44100 base that the input is first
                        // resampled to. For +12 semitones: speedMul 2.0, asetrate=88200,
                        // atempo=0.5, then aresample back to 44100.
                        double speedMul = Math.Pow(2, semi / 12.0);
                        // For -12 semitones speedMul is 0.5, so asetrate=22050 and atempo=2.
                        double tempoInv = 1.0 / speedMul;
                        int sampleRate = (int)(44100 * speedMul);
                        filters.Add($"aresample=44100,asetrate={sampleRate},atempo={tempoInv.ToString("0.####", CultureInfo.InvariantCulture)},aresample=44100");
                    }
                }
                else if (name.Contains("high-pass"))
                {
                    filters.Add("highpass=f=300");
                }
                else if (name.Contains("low-pass"))
                {
                    filters.Add("lowpass=f=3000");
                }
                else if (name.Contains("limiter"))
                {
                    filters.Add("alimiter=limit=0.95:level=true");
                }
                else if (name.Contains("chorus") || name.Contains("flanger"))
                {
                    filters.Add("chorus=0.7:0.9:55:0.4:0.25:2");
                }
                else if (name.Contains("de-esser"))
                {
                    filters.Add("deesser=i=0.5:f=0.5");
                }
            }

            // 2. Native Clip DSP Effects
            if (clip.EqEnabled && !name.Contains("equalizer") && !name.Contains("eq"))
            {
                // The native DSP stages below are skipped when the named effect already produced
                // the same kind of filter, so a stage is not applied twice.
                filters.Add($"bass=g={clip.EqLow.ToString("0.#", CultureInfo.InvariantCulture)}:f=100,equalizer=f=1000:t=q:w=1:g={clip.EqMid.ToString("0.#", CultureInfo.InvariantCulture)},treble=g={clip.EqHigh.ToString("0.#", CultureInfo.InvariantCulture)}:f=8000");
            }

            if (clip.ReverbEnabled && !name.Contains("reverb"))
            {
                // The floor here is 0.1 rather than the 0.15 of the named reverb, so a 5% mix
                // gives 0.1.
                double wetDecay = Math.Clamp(clip.ReverbMix / 100.0, 0.1, 0.85);
                double roomSize = Math.Max(20, clip.ReverbRoomSize);
                int d1 = Math.Max(20, (int)(roomSize * 0.8));
                int d2 = Math.Max(30, (int)(roomSize * 1.2));
                filters.Add($"aecho=0.8:{wetDecay.ToString("0.##", CultureInfo.InvariantCulture)}:{d1}|{d2}:0.4|0.3");
            }

            if (clip.CompEnabled && !name.Contains("compressor"))
            {
                // Unlike the named compressor, raw values are used here with no fallback defaults.
                filters.Add($"acompressor=threshold={clip.CompThreshold.ToString("0.#", CultureInfo.InvariantCulture)}dB:ratio={clip.CompRatio.ToString("0.#", CultureInfo.InvariantCulture)}:attack=20:release=250");
            }

            if (Math.Abs(clip.PitchShiftSemi) > 0.05 && !name.Contains("pitch"))
            {
                double speedMul = Math.Pow(2, clip.PitchShiftSemi / 12.0);
                double tempoInv = 1.0 / speedMul;
                int sampleRate = (int)(44100 * speedMul);
                filters.Add($"aresample=44100,asetrate={sampleRate},atempo={tempoInv.ToString("0.####", CultureInfo.InvariantCulture)},aresample=44100");
            }

            // The extra 1 dB check matches HasActiveAudioEffects, and the clamp keeps the value in
            // 1..45.
            if (clip.NoiseReductionEnabled && clip.NoiseReductionDb > 1.0 && !name.Contains("noise"))
            {
                double nrDb = Math.Clamp(clip.NoiseReductionDb, 1, 45);
                filters.Add("afftdn=nr=" + nrDb.ToString("0.#", CultureInfo.InvariantCulture) + ":nf=-35");
            }

            if (clip.BassBoost > 0.1 && !name.Contains("bass boost"))
            {
                // Fixed at 120 Hz; only the gain comes from the clip.
                filters.Add("bass=g=" + clip.BassBoost.ToString("0.#", CultureInfo.InvariantCulture) + ":f=120:w=0.6");
            }

            if (clip.TrebleBoost > 0.1 && !name.Contains("treble boost"))
            {
                filters.Add("treble=g=" + clip.TrebleBoost.ToString("0.#", CultureInfo.InvariantCulture) + ":f=6000:w=0.6");
            }

            // The same thresholds as HasActiveAudioEffects decide whether the echo is added.
            if (clip.EchoEnabled && clip.EchoDelayMs > 15 && clip.EchoDecay > 0.05 && !name.Contains("echo") && !name.Contains("delay"))
            {
                filters.Add($"aecho=0.8:0.9:{(int)clip.EchoDelayMs}:{clip.EchoDecay.ToString("0.##", CultureInfo.InvariantCulture)}");
            }

            // 3. Track Plugin Slots
            var slots = PropertiesPanelControl.GetTrackPluginSlots(clip.Track);
            // Slots are applied in order. EQ, reverb, compressor and pitch slots are skipped when
            // matching text already appears in an earlier filter, and the reverb test "aecho=0.8:"
            // also matches echo filters. Delay and echo slots are not checked this way.
            if (slots != null)
            {
                foreach (var kv in slots.Where(s => s.IsEnabled && s.PluginName != "(None)"))
                {
                    string pName = kv.PluginName.ToLowerInvariant();
                    // The plugin name is matched with "eq" as a substring, as for clip effect
                    // names.
                    if (pName.Contains("eq") && !filters.Any(f => f.Contains("equalizer=f=1000")))
                    {
                        double low = kv.Parameters.TryGetValue("Low Gain (dB)", out var v1) ? v1 : 0;
                        double mid = kv.Parameters.TryGetValue("Mid Gain (dB)", out var v2) ? v2 : 0;
                        double high = kv.Parameters.TryGetValue("High Gain (dB)", out var v3) ? v3 : 0;
                        filters.Add($"bass=g={low.ToString("0.#", CultureInfo.InvariantCulture)}:f=100,equalizer=f=1000:t=q:w=1:g={mid.ToString("0.#", CultureInfo.InvariantCulture)},treble=g={high.ToString("0.#", CultureInfo.InvariantCulture)}:f=8000");
                    }
                    else if (pName.Contains("reverb") && !filters.Any(f => f.Contains("aecho=0.8:")))
                    {
                        // The default mix of 30% gives out-gain 0.3, with fixed taps at 40 and 50
                        // ms.
                        double mix = kv.Parameters.TryGetValue("Dry/Wet Mix (%)", out var v1) ? v1 : 30;
                        double wetDecay = Math.Clamp(mix / 100.0, 0.1, 0.85);
                        filters.Add("aecho=0.8:" + wetDecay.ToString("0.##", CultureInfo.InvariantCulture) + ":40|50:0.4|0.3");
                    }
                    else if (pName.Contains("delay") || pName.Contains("echo"))
                    {
                        double delayMs = kv.Parameters.TryGetValue("Delay Time (ms)", out var v1) ? v1 : 250;
                        // Feedback is given in percent and divided by 100, so 40 becomes 0.4.
                        double feedback = kv.Parameters.TryGetValue("Feedback (%)", out var v2) ? v2 / 100.0 : 0.4;
                        filters.Add($"aecho=0.8:0.9:{(int)delayMs}:{feedback.ToString("0.##", CultureInfo.InvariantCulture)}");
                    }
                    else if (pName.Contains("compressor") && !filters.Any(f => f.Contains("acompressor=")))
                    {
                        double thresh = kv.Parameters.TryGetValue("Threshold (dB)", out var v1) ? v1 : -20;
                        double ratio = kv.Parameters.TryGetValue("Ratio (1:N)", out var v2) ? v2 : 4;
                        // A ratio of 1 or less is replaced by 4, and attack is 15 ms here against
                        // 20 for the clip compressor.
                        filters.Add($"acompressor=threshold={thresh.ToString("0.#", CultureInfo.InvariantCulture)}dB:ratio={(ratio > 1 ? ratio : 4).ToString("0.#", CultureInfo.InvariantCulture)}:attack=15:release=250");
                    }
                    else if (pName.Contains("soundgoodizer"))
                    {
                        filters.Add("volume=1.2,bass=g=3:f=100:w=0.6,treble=g=2.5:f=7500:w=0.6,acompressor=threshold=-16dB:ratio=3:attack=10:release=150");
                    }
                    else if (pName.Contains("limiter"))
                    {
                        filters.Add("alimiter=limit=0.95:level=true");
                    }
                    else if (pName.Contains("pitch") || pName.Contains("auto-tune"))
                    {
                        double semi = kv.Parameters.TryGetValue("Pitch Shift (Semitones)", out var v1) ? v1 : 0;
                        if (Math.Abs(semi) > 0.05)
                        {
                            // Only one pitch stage is allowed, so a slot shift is dropped when the
                            // clip already shifts pitch.
                            if (!filters.Any(f => f.Contains("asetrate=")))
                            {
                                double speedMul = Math.Pow(2, semi / 12.0);
                                double tempoInv = 1.0 / speedMul;
                                int sampleRate = (int)(44100 * speedMul);
                                filters.Add($"aresample=44100,asetrate={sampleRate},atempo={tempoInv.ToString("0.####", CultureInfo.InvariantCulture)},aresample=44100");
                            }
                        }
                    }
                    else if (pName.Contains("stereo") || pName.Contains("imager"))
                    {
                        filters.Add("extrastereo=m=1.3");
                    }
                }
            }

            // 4. Dynamic Gain Protection
            if (filters.Count > 0)
            {
                // Every non-empty chain ends with a limiter at 0.98 unless one is already present;
                // an empty chain gets none.
                bool hasLimiter = filters.Any(f => f.Contains("alimiter"));
                if (!hasLimiter)
                {
                    filters.Add("alimiter=limit=0.98:level=false");
                }
            }

            // 5. Custom Effect Segment Boundary Trimming / Gating
            bool isTimeBounded = clip.AudioEffectStartOffset > 0.01 || (clip.AudioEffectDuration > 0.01 && clip.AudioEffectDuration < clip.DurationSeconds - 0.05);
            // A region applies when it starts more than 0.01 s in, or has a duration ending more
            // than 0.05 s before the clip's end. For a 10 s clip with offset 0 and duration 9.97
            // it does not, and the plain chain is returned.
            if (!isTimeBounded || filters.Count == 0)
            {
                return string.Join(",", filters);
            }

            double offset = Math.Max(0, clip.AudioEffectStartOffset);
            // A duration of 0 or less runs the region to the clip's end; offset 2 with duration 3
            // gives between(t,2,5).
            double end = clip.AudioEffectDuration > 0 ? (offset + clip.AudioEffectDuration) : clip.DurationSeconds;

            // The effects run on a copy of the audio that is muted outside the region, while the
            // untouched audio is muted inside it, and amix adds both back. This also works for
            // filters without timeline support (chorus, acompressor, aresample, aecho). Labels are
            // numbered per graph, so several clips can share one filter_complex. The padded copy
            // goes first and duration=shortest ends at the untouched audio, so the clip keeps its
            // length whether the effect lags (atempo) or runs on (echo tail).
            string eStart = offset.ToString("0.###", CultureInfo.InvariantCulture);
            string eEnd = end.ToString("0.###", CultureInfo.InvariantCulture);
            string region = $"between(t,{eStart},{eEnd})";
            // Interlocked keeps label numbers distinct when several renders build graphs at once
            // on pool threads.
            int n = System.Threading.Interlocked.Increment(ref _regionGraphCount);
            // The string starts with asplit and has no input or output label, so the caller
            // supplies the input and appends its own output label.
            return $"asplit=2[fxdry{n}][fxwet{n}];[fxwet{n}]{string.Join(",", filters)},volume=0:enable='not({region})',apad[fxin{n}];" +
                   $"[fxdry{n}]volume=0:enable='{region}'[fxout{n}];[fxin{n}][fxout{n}]amix=inputs=2:duration=shortest:dropout_transition=0:normalize=0";
        }

        /// <summary>
        /// Dispatches a background FFmpeg job to bake WAV pipelines, staying responsive on the GUI thread.
        /// </summary>
        public static Task<string?> RenderProcessedAudioAsync(TimelineClip? clip, Action<string?>? onComplete = null)
        {
            // onComplete is called synchronously with null when the source is missing.
            if (clip == null || string.IsNullOrWhiteSpace(clip.FilePath) || !File.Exists(clip.FilePath))
            {
                onComplete?.Invoke(null);
                return Task.FromResult<string?>(null);
            }

            // With no effects the stale cache fields are cleared, and the source path is both
            // reported and returned.
            if (!HasActiveAudioEffects(clip))
            {
                clip.ProcessedAudioPath = null;
                clip.ProcessedAudioCacheKey = null;
                onComplete?.Invoke(clip.FilePath);
                return Task.FromResult<string?>(clip.FilePath);
            }

            string key = GetEffectStateKey(clip);
            string outPath = Path.Combine(_cacheDir, $"fx_{key}.wav");

            // A cache hit completes synchronously, calling onComplete on the caller's thread.
            if (File.Exists(outPath) && new FileInfo(outPath).Length > 1024)
            {
                clip.ProcessedAudioPath = outPath;
                clip.ProcessedAudioCacheKey = key;
                onComplete?.Invoke(outPath);
                return Task.FromResult<string?>(outPath);
            }

            // The check and the insert below happen under one lock, so only one task is created
            // per output path.
            lock (_lock)
            {
                if (_inFlightTasks.TryGetValue(outPath, out var existingTask))
                {
                    if (onComplete != null)
                    {
                        // A joining caller is notified on a pool thread only if the shared render
                        // succeeds with a path; on failure its callback never runs.
                        existingTask.ContinueWith(t =>
                        {
                            if (t.Status == TaskStatus.RanToCompletion && !string.IsNullOrEmpty(t.Result))
                            {
                                clip.ProcessedAudioPath = t.Result;
                                clip.ProcessedAudioCacheKey = key;
                                onComplete(t.Result);
                            }
                        }, TaskScheduler.Default);
                    }
                    return existingTask;
                }

                // The render runs on the thread pool, keeping the calling thread free.
                var task = Task.Run(async () =>
                {
                    try
                    {
                        string ff = FFmpegHelper.GetFFmpegPath();
                        // Without an FFmpeg executable the render yields null.
                        if (string.IsNullOrEmpty(ff) || !File.Exists(ff)) return null;

                        string filtersGraph = BuildAudioFilterGraph(clip);
                        // An empty graph, such as an unrecognized effect name, returns the source
                        // path and writes no cache file.
                        if (string.IsNullOrEmpty(filtersGraph)) return clip.FilePath;

                        // FFmpeg writes to a unique temp name that is moved into place afterwards,
                        // so the cache checks never see a half-written fx_ file.
                        string tempOut = Path.Combine(_cacheDir, $"tmp_{Guid.NewGuid():N}.wav");

                        // A region-scoped graph splits and mixes the audio itself.
                        string fullFilterComplex = $"[0:a]aformat=channel_layouts=stereo,{filtersGraph}[out]";

                        // ArgumentList passes each value as its own argument, so paths with spaces
                        // need no quoting. The output is 16-bit PCM at 44100 Hz.
                        var psi = new ProcessStartInfo
                        {
                            FileName = ff,
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        foreach (string arg in new[] { "-y", "-i", clip.FilePath, "-filter_complex", fullFilterComplex, "-map", "[out]", "-c:a", "pcm_s16le", "-ar", "44100", tempOut })
                        {
                            psi.ArgumentList.Add(arg);
                        }

                        using var proc = Process.Start(psi);
                        // Success is judged below by the output file's size, not by FFmpeg's exit
                        // code.
                        if (proc != null) await proc.WaitForExitAsync();

                        if (File.Exists(tempOut) && new FileInfo(tempOut).Length > 1024)
                        {
                            try
                            {
                                // An older cache file with the same name is replaced by the new
                                // render.
                                if (File.Exists(outPath)) File.Delete(outPath);
                                File.Move(tempOut, outPath);
                            }
                            catch
                            {
                                // If the move fails the temp file is returned instead; it stays
                                // under its tmp_ name until the startup sweep removes it.
                                outPath = tempOut;
                            }

                            clip.ProcessedAudioPath = outPath;
                            clip.ProcessedAudioCacheKey = key;
                            return outPath;
                        }
                    }
                    catch
                    {
                        // silently fallback
                    }
                    finally
                    {
                        // Because the outer method holds _lock until after the task is stored,
                        // this removal cannot run before the insertion below.
                        lock (_lock)
                        {
                            _inFlightTasks.Remove(outPath);
                        }
                    }

                    // Failures and exceptions both end here with null, and callbacks are not
                    // invoked for a null result.
                    return null;
                });

                // Stored while the lock is still held, so a concurrent caller for the same path
                // finds this task.
                _inFlightTasks[outPath] = task;

                if (onComplete != null)
                {
                    // The first caller's callback also runs on a pool thread and only for a
                    // non-empty result.
                    task.ContinueWith(t =>
                    {
                        if (t.Status == TaskStatus.RanToCompletion && !string.IsNullOrEmpty(t.Result))
                        {
                            clip.ProcessedAudioPath = t.Result;
                            clip.ProcessedAudioCacheKey = key;
                            onComplete(t.Result);
                        }
                    }, TaskScheduler.Default);
                }

                return task;
            }
        }

        /// <summary>
        /// High-fidelity playback of clip with cached active FX chain.
        /// </summary>
        public static async Task AuditionClipAsync(TimelineClip clip, double startSeconds = 0, Action<bool>? onPlaybackState = null)
        {
            if (clip == null || string.IsNullOrWhiteSpace(clip.FilePath)) return;

            // A cached render is preferred; otherwise a render is awaited, joining one already
            // running for the same settings.
            string? targetPath = GetProcessedAudioPath(clip);
            if (string.IsNullOrEmpty(targetPath) || !File.Exists(targetPath))
            {
                string? rendered = await RenderProcessedAudioAsync(clip);
                targetPath = rendered;
            }

            // If rendering failed or FFmpeg is missing, the unprocessed source is played.
            if (string.IsNullOrEmpty(targetPath) || !File.Exists(targetPath))
            {
                targetPath = clip.FilePath;
            }

            // MediaPlayer is a WPF dispatcher object, so it is created and driven on the UI
            // thread; Invoke blocks until that work is done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _auditionPlayer ??= new MediaPlayer();
                // Stopping first ends any earlier audition before the new file opens.
                _auditionPlayer.Stop();
                _auditionPlayer.Open(new Uri(targetPath));
                // Clip volume is on a 0-100 scale; 150 clamps to 1.0 and negative values to 0.
                _auditionPlayer.Volume = Math.Clamp(clip.Volume / 100.0, 0.0, 1.0);
                // Speed is applied at playback rather than baked into the render.
                _auditionPlayer.SpeedRatio = clip.Speed;

                double seek = Math.Max(0, startSeconds);
                _auditionPlayer.Position = TimeSpan.FromSeconds(seek);
                _auditionPlayer.Play();
                // Reported as playing right after Play is called; nothing in this class reports
                // false.
                onPlaybackState?.Invoke(true);
            });
        }

        /// <summary>
        /// Stops audition playback.
        /// </summary>
        public static void StopAudition()
        {
            // Does nothing when no audition has ever created the player.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _auditionPlayer?.Stop();
            });
        }
    }
}
