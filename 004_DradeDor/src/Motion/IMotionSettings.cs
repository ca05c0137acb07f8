namespace DradeDor.Motion;

/// <summary>The desktop's motion preference, read once when the app starts.</summary>
public interface IMotionSettings
{
	/// <summary>Whether the person asked the desktop for reduced motion.</summary>
	bool ReducedMotion { get; }

	/// <summary>How far motion plays: 1 in full, 0 when reduced.</summary>
	double MotionScale { get; }
}

/// <summary>Hands out animation frames; production uses <see cref="TopLevelFrameClock"/>.</summary>
public interface IFrameClock
{
	/// <summary>Asks for one frame; false when there is nothing to ask.</summary>
	bool RequestFrame(Action<TimeSpan> onFrame);
}
