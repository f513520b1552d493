using PeltaTix.Helpers;
using Xunit;

namespace PeltaTix.Tests
{
    public class SupportedVideoFormatsTests
    {
        [Fact]
        public void MediaKindsComeFromPathOrExtension()
        {
            Assert.True(SupportedVideoFormats.IsVideoFile(@"C:\clips\a.MP4"));
            Assert.True(SupportedVideoFormats.IsAudioFile(".wav"));
            Assert.False(SupportedVideoFormats.IsImageFile("a.mp4"));
        }
    }
}
