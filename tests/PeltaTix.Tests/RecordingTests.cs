using System.Linq;
using System.Threading.Tasks;
using PeltaTix.Helpers;
using PeltaTix.Models;
using PeltaTix.Services;
using Xunit;

namespace PeltaTix.Tests
{
    public class RecordingTests : IClassFixture<MediaFixture>
    {
        private readonly MediaFixture _media;

        public RecordingTests(MediaFixture media) => _media = media;

        [Fact]
        public async Task AutoZoomZoomsTowardAClickBacksOutWhenIdleAndRendersOntoTheVideo()
        {
            // A 320x240 area at 100,50 on screen; zoom 2x, back out after 1 s without activity.
            var engine = new AutoZoomEngine(100, 50, 320, 240, () => 0) { IsEnabled = true };
            engine.UpdateConfig(2.0, 0.5, 1.0, false, AutoZoomEffect.DirectSwift);

            engine.Update(0.0, 0, 0);
            // (500, 500) lies outside the area x 100–420, y 50–290, so the click is rejected.
            Assert.False(engine.Click(500, 500, 0.1));
            Assert.True(engine.Click(180, 110, 0.1));
            for (int i = 2; i <= 20; i++) engine.Update(i * 0.1, 180, 110);

            var kfs = engine.Keyframes;
            var peak = kfs.OrderByDescending(k => k.Zoom).First();
            Assert.Equal(2.0, peak.Zoom, 2);
            // (180 − 100) / 320 = 0.25 and (110 − 50) / 240 = 0.25, as fractions of the area.
            Assert.Equal(0.25, peak.CenterX, 2);
            Assert.Equal(0.25, peak.CenterY, 2);
            Assert.True(peak.Time < 1.2);
            // After a second with no activity the last keyframe is back at no zoom.
            Assert.Equal(1.0, kfs.Last().Zoom, 3);

            engine.IsEnabled = false;
            // A disabled engine ignores clicks even inside the area.
            Assert.False(engine.Click(180, 110, 2.1));

            string output = _media.PathFor("zoomed.mp4");
            // Keyframes from screen time are applied to the 2 s test clip. Size, duration and
            // audio must come through unchanged.
            var result = await AutoZoomEngine.ApplyAsync(_media.Video, output, kfs, 320, 240, 30);
            Assert.True(result.Success, result.Details);
            var info = await FFmpegHelper.GetVideoInfoAsync(output);
            Assert.Equal("320x240", info.Resolution);
            Assert.InRange(await FFmpegHelper.GetDurationSecondsAsync(output), 1.8, 2.2);
            Assert.True(await FFmpegHelper.HasAudioAsync(output));
        }

        [Fact]
        public async Task AutoZoomRendersARecordingWithHundredsOfKeyframes()
        {
            // 40 s of following a moving cursor logs a keyframe about every 0.1 s.
            var engine = new AutoZoomEngine(0, 0, 320, 240, () => 0) { IsEnabled = true };
            engine.UpdateConfig(2.0, 0.5, 1.0, true, AutoZoomEffect.DirectSwift);
            Assert.True(engine.Click(160, 120, 0));
            // 800 updates 0.05 s apart make 40 s, with the cursor swinging ±100 px horizontally.
            for (int i = 1; i <= 800; i++) engine.Update(i * 0.05, 160 + 100 * System.Math.Sin(i * 0.1), 120);

            var kfs = engine.Keyframes;
            // Over 300 keyframes checks that rendering copes with a long keyframe list.
            Assert.True(kfs.Count > 300);
            string output = _media.PathFor("zoomed-long.mp4");
            var result = await AutoZoomEngine.ApplyAsync(_media.Video, output, kfs, 320, 240, 30);
            Assert.True(result.Success, result.Details);
        }
    }
}
