using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PeltaTix.Services;
using Xunit;

namespace PeltaTix.Tests
{
    public class CaptionTests : IClassFixture<MediaFixture>
    {
        private readonly MediaFixture _media;

        public CaptionTests(MediaFixture media) => _media = media;

        [Fact]
        public async Task TimelineAudioIsMixedAtClipStartsIntoMonoWavAndSilentClipsAreLeftOut()
        {
            var clips = new List<CaptionAudioClip>
            {
                new CaptionAudioClip { FilePath = _media.Video, StartSeconds = 0, DurationSeconds = 2 },
                new CaptionAudioClip { FilePath = _media.Image, StartSeconds = 1, DurationSeconds = 5 },
                new CaptionAudioClip { FilePath = _media.SilentVideo, StartSeconds = 2, DurationSeconds = 2 },
                new CaptionAudioClip { FilePath = _media.Video, StartSeconds = 3, DurationSeconds = 2 },
            };

            string wav = await WhisperCaptionService.PrepareTimelineAudioWavAsync(clips, _media.PathFor("mix"), null, 16000);

            var (rate, channels, samples) = ReadWav(wav);
            Assert.Equal(16000, rate);
            Assert.Equal(1, channels);
            Assert.InRange(samples.Length / (double)rate, 4.9, 5.1);
            Assert.True(Rms(samples, rate, 0.5, 1.5) > 500);
            Assert.True(Rms(samples, rate, 2.2, 2.8) < 50);
            Assert.True(Rms(samples, rate, 3.5, 4.5) > 500);
        }

        [Fact]
        public async Task ASingleClipStartsTheWavAtZeroWithItsTrimAndSpeed()
        {
            var clip = new CaptionAudioClip { FilePath = _media.Video, StartSeconds = 10, SourceStartSeconds = 0.5, DurationSeconds = 0.75, Speed = 2.0 };

            string wav = await WhisperCaptionService.PrepareTimelineAudioWavAsync(new[] { clip }, _media.PathFor("single"), null, 24000);

            var (rate, _, samples) = ReadWav(wav);
            Assert.Equal(24000, rate);
            Assert.InRange(samples.Length / (double)rate, 0.65, 0.85);
            Assert.True(Rms(samples, rate, 0, 0.5) > 500);
        }

        [Fact]
        public async Task ClipsWithoutAudioGiveNoWav()
        {
            var clips = new[]
            {
                new CaptionAudioClip { FilePath = _media.SilentVideo, DurationSeconds = 2 },
                new CaptionAudioClip { FilePath = _media.Image, StartSeconds = 2, DurationSeconds = 3 },
            };

            Assert.Null(await WhisperCaptionService.PrepareTimelineAudioWavAsync(clips, _media.PathFor("none"), null, 16000));
        }

        [Fact]
        public async Task WithoutAWhisperModelTheUserIsToldWhereToPutOne()
        {
            var result = await WhisperCaptionService.TranscribeAudioAsync(_media.PathFor("missing.wav"), "auto", null, CancellationToken.None);

            Assert.False(result.Success);
            Assert.Contains(WhisperCaptionService.ModelsFolder, result.ErrorMessage);
        }

        [Theory]
        [InlineData("bn", "bn")]
        [InlineData("Bengali", "bn")]
        [InlineData("Urdu (اردو)", "ur")]
        [InlineData("zh-CN", "zh")]
        [InlineData("English (en)", "en")]
        [InlineData("", "auto")]
        [InlineData("Klingon", "auto")]
        public void LanguageNamesAndCodesResolveToWhisperCodes(string input, string expected)
        {
            Assert.Equal(expected, WhisperCaptionService.ResolveLanguageCode(input));
        }

        [Theory]
        [InlineData("Hello world", "")]
        [InlineData("আমি বাংলায় গান গাই", "bn")]
        [InlineData("नमस्ते दुनिया", "hi")]
        [InlineData("مرحبا بالعالم", "ar")]
        [InlineData("ہمارے جدید ٹیوٹوریل میں خوش آمدید", "ur")]
        [InlineData("你好世界", "zh")]
        [InlineData("こんにちは世界", "ja")]
        [InlineData("안녕하세요", "ko")]
        [InlineData("OK Привет мир", "ru")]
        public void TheScriptOfCaptionTextIsDetected(string text, string expected)
        {
            Assert.Equal(expected, WhisperCaptionService.DetectScriptFromText(text));
        }

        [Theory]
        [InlineData("bn", "Nirmala UI")]
        [InlineData("Bengali", "Nirmala UI")]
        [InlineData("ja", "Yu Gothic UI")]
        [InlineData("en", "Segoe UI")]
        public void EachLanguageGetsAFontForItsScript(string language, string font)
        {
            Assert.Equal(font, WhisperCaptionService.GetFontForLanguage(language));
        }

        [Fact]
        public void LanguageDisplayNames()
        {
            Assert.Equal("Bengali", WhisperCaptionService.GetLanguageDisplayName("bn"));
            Assert.Equal("Auto-detect", WhisperCaptionService.GetLanguageDisplayName("auto"));
        }

        private static (int Rate, int Channels, short[] Samples) ReadWav(string path)
        {
            Assert.NotNull(path);
            byte[] b = File.ReadAllBytes(path);
            int pos = 12, rate = 0, channels = 0;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int len = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                }
                if (id == "data")
                {
                    var samples = new short[Math.Min(len, b.Length - pos - 8) / 2];
                    Buffer.BlockCopy(b, pos + 8, samples, 0, samples.Length * 2);
                    return (rate, channels, samples);
                }
                pos += 8 + len + (len & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        private static double Rms(short[] samples, int rate, double from, double to)
        {
            int a = (int)(from * rate), z = Math.Min(samples.Length, (int)(to * rate));
            double sum = 0;
            for (int i = a; i < z; i++) sum += (double)samples[i] * samples[i];
            return Math.Sqrt(sum / Math.Max(1, z - a));
        }
    }
}
