/*
 * One frame of the run's night: its size in pixels, the dawn (0 night to 1 day), the seconds the
 * sea and the twinkle are at, the horizon's height as a fraction from the top, and whether the
 * stars twinkle (not under reduced motion).
 */
namespace DradeDor.Ceremony.Passage.Views;

public readonly record struct RunSkyFrame(
    double Width,
    double Height,
    double Dawn,
    double Seconds,
    double Horizon = RunSkyScene.Horizon,
    bool Twinkles = true);
