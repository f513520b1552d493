namespace PeltaTix.Models;

/// <summary>
/// Where a camera's frames come from. Local, LocalWebcam and System are PC cameras opened by name
/// through DirectShow; VirtualDriver and Preset are the "PX Studio Camera" driver; Mobile is a phone
/// posting to the bridge server; Virtual mirrors the latest phone frame.
/// </summary>
public enum CameraSourceType
{
    Local,
    LocalWebcam,
    System,
    VirtualDriver,
    Preset,
    Mobile,
    Virtual
}
