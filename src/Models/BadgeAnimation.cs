/*
 * Badge animation for the ticker in RecordingConfig; Pulse, the first member, is its default.
 */
namespace PeltaTix.Models
{
    public enum BadgeAnimation
    {
        Pulse,
        FadeInOut
    }
}
