/*
 * Data holders for audio peak samples by time and clip keyframes, whose property defaults to
 * Opacity.
 */
namespace PeltaTix.Views
{
    public struct AudioPeak
    {
        public float Value { get; set; }
        public double TimeSeconds { get; set; }
    }

    public class ClipKeyframe
    {
        public double TimeOffset { get; set; }
        public double Value { get; set; }
        public string Property { get; set; } = "Opacity";
    }
}
