using PeltaTix.Views;
using Xunit;

namespace PeltaTix.Tests
{
    public class EngineRuleTests
    {
        [Fact]
        public void TransitionNamesResolveByKeywordWithTheFirstGroupWinning()
        {
            Assert.False(TransitionEngine.IsActive("None", 1));
            Assert.False(TransitionEngine.IsActive("Fade", 0.01));

            var zoomFade = TransitionEngine.Resolve("zoom fade xyz");
            Assert.Equal(TransitionFamily.Dissolve, zoomFade.Family);

            var slide = TransitionEngine.Resolve("slide top-right elastic xyz");
            Assert.Equal(TransitionFamily.Motion, slide.Family);
            Assert.Equal((1.0, -1.0), (slide.DirX, slide.DirY));
            Assert.Equal("elastic", slide.Easing);
            Assert.Equal("slideleft", slide.XfadeName);

            Assert.Equal(-360, TransitionEngine.Resolve("counter spin xyz").Rotation);
            Assert.Equal(-360, TransitionEngine.Resolve("counter clockwise spin").Rotation);
            Assert.Equal(360, TransitionEngine.Resolve("clockwise spin").Rotation);
            Assert.True(TransitionEngine.Resolve("qqq").IsFallback);
        }

        [Fact]
        public void EasingsArePinnedAtTheEndsAndShapeTheMiddle()
        {
            foreach (var e in new[] { "linear", "easeIn", "easeOut", "easeInOut", "bounce", "elastic", "smooth", null })
            {
                Assert.Equal(0, TransitionEasing.Apply(e, 0));
                Assert.Equal(1, TransitionEasing.Apply(e, 1));
            }
            Assert.Equal(0.25, TransitionEasing.Apply("easeIn", 0.5), 6);
            Assert.Equal(0.75, TransitionEasing.Apply("EASEOUT", 0.5), 6);
            Assert.Equal(1, TransitionEasing.Apply("smooth", double.NaN));
            Assert.Equal("(t*t)", TransitionEasing.ToFFmpeg("easeIn", "t"));
        }

        [Fact]
        public void EffectNamesGiveKindTintAndIntensity()
        {
            Assert.Equal(EffectKind.None, EffectEngine.Resolve("none").Kind);
            Assert.Equal(0.70, EffectEngine.ResolveIntensity("Soft Extreme"));
            Assert.Equal(1.0, EffectEngine.ResolveIntensity("Darkroom"));

            var glitch = EffectEngine.Resolve("Cyberpunk Glitch");
            Assert.Equal(EffectKind.Glitch, glitch.Kind);

            var ruby = EffectEngine.Resolve("Ruby Amber");
            Assert.True(ruby.HasTint);
            Assert.Equal(0.25, ruby.TintR);
        }
    }
}
