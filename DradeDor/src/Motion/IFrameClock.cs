namespace DradeDor.Motion;

/// <summary>Hands out animation frames; production uses <see cref="TopLevelFrameClock"/>.</summary>
public interface IFrameClock
{
	/// <summary>Asks for one frame; false when there is nothing to ask.</summary>
	bool RequestFrame(Action<TimeSpan> onFrame);
}
