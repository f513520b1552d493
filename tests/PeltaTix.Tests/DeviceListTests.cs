using System;
using System.IO;
using System.Linq;
using AForge.Video.DirectShow;
using Xunit;

namespace PeltaTix.Tests
{
    public class DeviceListTests
    {
        [Fact]
        public void CaptureCardsListedAsVideoAndAudioAreInBothLists()
        {
            // An ffmpeg beside the app that prints a dshow device listing as ffmpeg does.
            string fake = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
            File.WriteAllText(fake, "#!/bin/sh\ncat >&2 <<'EOF'\n" +
                "[dshow @ 000001] \"Integrated Camera\" (video)\n" +
                "[dshow @ 000001]   Alternative name \"@device_pnp_cam\"\n" +
                "[dshow @ 000001] \"Game Capture HD60 S\" (video, audio)\n" +
                "[dshow @ 000001]   Alternative name \"@device_pnp_card\"\n" +
                "[dshow @ 000001] \"Microphone (Realtek Audio)\" (audio)\n" +
                "[dshow @ 000001]   Alternative name \"@device_cm_mic\"\n" +
                "dummy: Immediate exit requested\nEOF\n");
            File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            try
            {
                var video = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                var audio = new FilterInfoCollection(FilterCategory.AudioInputDevice);
                Assert.Equal(new[] { "Integrated Camera|@device_pnp_cam", "Game Capture HD60 S|@device_pnp_card" }, video.Select(d => d.Name + "|" + d.MonikerString));
                Assert.Equal(new[] { "Game Capture HD60 S|@device_pnp_card", "Microphone (Realtek Audio)|@device_cm_mic" }, audio.Select(d => d.Name + "|" + d.MonikerString));
            }
            finally
            {
                File.Delete(fake);
            }
        }
    }
}
