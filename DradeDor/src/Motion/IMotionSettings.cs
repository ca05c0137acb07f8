/*
 * The motion preference the shell reads once: whether the owner asked for reduced motion, and the
 * scale every animation's length is multiplied by (0 when motion is reduced).
 */
namespace DradeDor.Motion;

/// <summary>The motion settings every animated surface reads.</summary>
public interface IMotionSettings
{
    /// <summary>True when the OS or the owner asked for reduced motion.</summary>
    bool ReducedMotion { get; }

    /// <summary>The factor animation lengths are multiplied by; 0 when motion is reduced.</summary>
    double MotionScale { get; }
}
