/*
 * Click feedback shapes; RecordingConfig keeps one beside IsMouseClickVisualEnabled and
 * MouseClickColor, starting at Ring, the first member.
 */
namespace PeltaTix.Models
{
    public enum MouseClickStyle
    {
        Ring,
        RippleRing,
        SolidCircle,
        DualRings,
        HaloRing,
        Crosshair,
        CrossTarget,
        Target,
        Square,
        Diamond,
        Hexagon,
        Star,
        GlowingOrb,
        NeonPulse,
        RadarSweep,
        SonicWave,
        BurstSparks,
        ElectricAura
    }
}
