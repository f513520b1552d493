/*
 * Ticker placement for RecordingConfig; Bottom, the first member, is its default.
 */
namespace PeltaTix.Models
{
    public enum TickerPosition
    {
        Bottom,
        Top,
        Left,
        Right,
        Custom
    }
}
