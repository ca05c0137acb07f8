/*
 * The app's motion as view models take it: the desktop's reduced-motion choice together with the
 * theme's timings (AppMotionTokens) turned into TimeSpans and an easing. The reduced crossfade is
 * the quick timing bounded by the theme's reduced-mode ceiling.
 */
using Avalonia.Animation.Easings;
using Avalonia.Controls;

namespace DradeDor.Motion;

public interface IAppMotion
{
	bool ReducedMotion { get; }
	TimeSpan Panel { get; }
	TimeSpan CeremonyHorizon { get; }
	Easing EntranceEasing { get; }
	TimeSpan ReducedCrossfade { get; }
}

public sealed record AppMotion(
	bool ReducedMotion,
	TimeSpan Panel,
	TimeSpan CeremonyHorizon,
	Easing EntranceEasing,
	TimeSpan ReducedCrossfade) : IAppMotion
{
	/// <summary>Reads the theme's motion tokens from <paramref name="resources"/>.</summary>
	public static AppMotion FromResources(IResourceHost? resources, IMotionSettings settings)
	{
		ArgumentNullException.ThrowIfNull(resources);
		ArgumentNullException.ThrowIfNull(settings);
		var tokens = AppMotionTokens.ReadFrom(resources);
		return new AppMotion(
			settings.ReducedMotion,
			TimeSpan.FromMilliseconds(tokens.PanelMs),
			TimeSpan.FromMilliseconds(tokens.CeremonyHorizonMs),
			SplineEasingFactory.FromToken(tokens.CurveToken),
			TimeSpan.FromMilliseconds(Math.Min(tokens.MicroMs, tokens.ReducedMaxMs)));
	}
}
