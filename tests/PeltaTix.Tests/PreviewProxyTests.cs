using System.IO;
using System.Threading.Tasks;
using PeltaTix.Helpers;
using Xunit;

namespace PeltaTix.Tests
{
    /// <summary>The preview monitor's fallback when a player cannot open a file (PreviewAreaControl.Player_MediaFailed).</summary>
    public class PreviewProxyTests : IClassFixture<MediaFixture>
    {
        private readonly MediaFixture _media;

        public PreviewProxyTests(MediaFixture media) => _media = media;

        [Fact]
        public async Task AFailedSourceGetsA640WideProxyThatIsReusedAfterwards()
        {
            // The proxy is named by the hash of the source path, inside a Proxies folder.
            string proxy = Path.Combine(_media.Dir, "Proxies", FFmpegHelper.GetFilePathHash(_media.Video) + ".mp4");

            Assert.Equal(proxy, await FFmpegHelper.GetOrCreateProxyAsync(_media.Video, proxy));
            // The 320x240 source scaled to 640 wide keeps 4:3, giving 480 high.
            Assert.Equal("640x480", (await FFmpegHelper.GetVideoInfoAsync(proxy)).Resolution);
            var written = File.GetLastWriteTimeUtc(proxy);

            Assert.Equal(proxy, await FFmpegHelper.GetOrCreateProxyAsync(_media.Video, proxy));
            // An unchanged write time shows the second call reused the proxy instead of encoding
            // again.
            Assert.Equal(written, File.GetLastWriteTimeUtc(proxy));
        }

        [Fact]
        public async Task AnUnreadableSourceGivesNoProxy()
        {
            string bad = _media.PathFor("broken.mp4");
            File.WriteAllText(bad, "not a video");

            // An unreadable source returns null and leaves no partial proxy file behind.
            Assert.Null(await FFmpegHelper.GetOrCreateProxyAsync(bad, _media.PathFor("broken-proxy.mp4")));
            Assert.False(File.Exists(_media.PathFor("broken-proxy.mp4")));
        }
    }
}
