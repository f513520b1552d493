using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// Plays the program's short UI sounds (Resources\Sound\*.wav) by file name, without waiting
    /// for them to finish. Several sounds may overlap.
    /// </summary>
    public sealed class SoundService : IDisposable
    {
        public static SoundService Instance { get; } = new SoundService();

        private readonly List<WaveOutEvent> _playing = new List<WaveOutEvent>();
        private readonly object _lock = new object();

        private SoundService() { }

        /// <summary>
        /// volume is a gain from 0 to 1. A sound file that cannot be found is skipped silently.
        /// </summary>
        public void Play(string fileName, double volume = 1.0)
        {
            string? path = ResolvePath(fileName);
            if (path == null) return;

            var reader = new AudioFileReader(path) { Volume = (float)Math.Clamp(volume, 0.0, 1.0) };
            var output = new WaveOutEvent();
            output.Init(reader);
            output.PlaybackStopped += (s, e) =>
            {
                lock (_lock) _playing.Remove(output);
                output.Dispose();
                reader.Dispose();
            };
            lock (_lock) _playing.Add(output);
            output.Play();
        }

        private static string? ResolvePath(string fileName)
        {
            if (Path.IsPathRooted(fileName)) return File.Exists(fileName) ? fileName : null;
            foreach (var dir in new[] { Path.Combine(AppContext.BaseDirectory, "Resources", "Sound"), Path.Combine(AppContext.BaseDirectory, "Sound") })
            {
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        public void Dispose()
        {
            WaveOutEvent[] playing;
            lock (_lock)
            {
                playing = _playing.ToArray();
                _playing.Clear();
            }
            foreach (var output in playing)
            {
                try { output.Stop(); } catch { }
            }
        }
    }
}
