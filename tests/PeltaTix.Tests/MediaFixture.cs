using System;
using System.Diagnostics;
using System.IO;

namespace PeltaTix.Tests
{
    /// <summary>Small media made by ffmpeg for the tests: a 2 s clip with a tone, a still image and a silent clip.</summary>
    public sealed class MediaFixture : IDisposable
    {
        /// <summary>
        /// A new folder per fixture instance, so test classes running in parallel never share or
        /// overwrite each other's media.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "peltatix-tests-" + Guid.NewGuid().ToString("N"));
        public string Video => Path.Combine(Dir, "clip.mp4");
        public string SilentVideo => Path.Combine(Dir, "silent.mp4");
        public string Image => Path.Combine(Dir, "still.png");

        public MediaFixture()
        {
            Directory.CreateDirectory(Dir);
            // The lavfi sources never end on their own. -t 2 caps the output at 2 s, which the
            // render tests expect (1.8–2.2 s), and the clip keeps its audio.
            Ffmpeg($"-f lavfi -i testsrc=size=320x240:rate=30 -f lavfi -i sine=frequency=440 -t 2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{Video}\"");
            Ffmpeg($"-f lavfi -i testsrc2=size=320x240:rate=30 -t 2 -c:v libx264 -pix_fmt yuv420p \"{SilentVideo}\"");
            Ffmpeg($"-f lavfi -i color=c=red:size=320x240 -frames:v 1 \"{Image}\"");
        }

        public string PathFor(string name) => Path.Combine(Dir, name);

        public static void Ffmpeg(string args)
        {
            // -y lets a rerun overwrite existing outputs.
            using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + args) { UseShellExecute = false });
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + args);
        }

        public void Dispose()
        {
            // Cleanup failures are ignored so they never fail a test run.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
