/*
 * Fixed motion settings chosen at construction, where reduced motion turns the motion scale from 1
 * to 0.
 */
namespace DradeDor.Motion;

public sealed class DefaultMotionSettings : IMotionSettings
{
    public DefaultMotionSettings()
        : this(false)
    {
    }

    public DefaultMotionSettings(bool reducedMotion)
    {
        ReducedMotion = reducedMotion;
    }

    public bool ReducedMotion { get; }

    public double MotionScale => ReducedMotion ? 0d : 1d;
}
