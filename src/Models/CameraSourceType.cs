namespace PeltaTix.Models;

/// <summary>
/// Where a camera's frames come from. The callers name a PC camera Local, LocalWebcam or System, and
/// the "PX Studio Camera" driver VirtualDriver, Preset or Virtual (it shows the phone's frames), so
/// those names are one value each.
/// </summary>
public enum CameraSourceType
{
    Local,
    LocalWebcam = Local,
    System = Local,
    VirtualDriver,
    Preset = VirtualDriver,
    Virtual = VirtualDriver,
    Mobile
}
