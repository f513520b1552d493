namespace PeltaTix.Models
{
    public enum RecordingMode
    {
        FullScreen,
        FullScreenNoTaskbar,
        Region,
        Window,
        PickRegion,
        PickWindow,
        // The capture-mode code spells full screen this way; it is the same mode.
        Fullscreen = FullScreen
    }
}
