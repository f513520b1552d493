/*
 * Logo placement held by RecordingConfig; TopRight, the first member, is its default.
 */
namespace PeltaTix.Models
{
    public enum LogoPosition
    {
        TopRight,
        TopLeft,
        BottomLeft,
        BottomRight,
        Custom
    }
}
