/*
 * Ticker animation styles for RecordingConfig; Fade, the first member, is its default.
 */
namespace PeltaTix.Models
{
    public enum TickerAnimation
    {
        Fade,
        Elastic,
        Pulse,
        Glitch,
        Matrix,
        Scanline
    }
}
