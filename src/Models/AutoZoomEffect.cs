/*
 * Easing styles AutoZoomEngine uses to shape and time each zoom change; RecordingConfig starts at
 * SmoothSpring.
 */
namespace PeltaTix.Models
{
    public enum AutoZoomEffect
    {
        SmoothSpring,
        CinematicGlide,
        PunchInSnap,
        ElasticBounce,
        WhipPan,
        GentleDrift,
        PulseFocus,
        CurvedArcDolly,
        StagedStep,
        DirectSwift
    }
}
