namespace PeltaTix.Models
{
    /// <summary>
    /// Timeline track states. The audio mixer reads a mute or solo button's Tag as a TrackState;
    /// Locked disables both buttons of that track.
    /// </summary>
    public static class TimelineToolDiag
    {
        public enum TrackState
        {
            Normal,
            Locked
        }
    }
}
