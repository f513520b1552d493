/*
 * Ticker direction for RecordingConfig; RTL, the first member, is its default.
 */
namespace PeltaTix.Models
{
    public enum TickerDirection
    {
        RTL,
        LTR
    }
}
