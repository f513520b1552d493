using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// Plays the program's short UI sounds (Resources\Sound\*.wav) without waiting for them to
    /// finish. Several sounds may overlap.
    /// </summary>
    public sealed class SoundService : IDisposable
    {
        public static SoundService Instance { get; } = new SoundService();

        private readonly List<WaveOutEvent> _playing = new List<WaveOutEvent>();
        private readonly object _lock = new object();

        private SoundService() { }

        /// <summary>
        /// Plays the sound file at path; volume is a gain from 0 to 1.
        /// </summary>
        public void Play(string path, double volume = 1.0)
        {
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
