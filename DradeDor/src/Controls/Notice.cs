/*
 * Describes one notice as an immutable value: a heading, a body, a failure flag and one or two
 * labelled buttons with optional actions. The four static factories are the only ways to make one,
 * and each fixes which buttons exist and whether dismissing runs the way-out. WithPath and
 * WithGoOnFocused return altered copies, so a notice already handed to the box never changes under
 * it.
 */
namespace DradeDor.Controls;

/// <summary>One message the notice box puts on screen, with the buttons the person looking at it
/// can press: its words, whether it reports a failure, and what its one or two buttons do.</summary>
///
/// <remarks>Built through <see cref="Answer"/>, <see cref="DeadEnd"/>, <see cref="Decision"/> or
/// <see cref="Choice"/>; the constructor stays private so no other combination can be made.</remarks>
public sealed class Notice
{
	/// <summary>The way-out label used when a caller doesn't name one.</summary>
	public const string DefaultWayOut = "OK";

	/// <summary>
	/// Every factory passes through here, so the three checks below hold for every notice: heading,
	/// body and way-out label are never null, empty or whitespace. The go-on label and action are
	/// checked only by the factories that set them.
	/// </summary>
	private Notice
	(
		string heading,
		string body,
		bool isFailure,
		string wayOutLabel,
		System.Action? wayOut,
		string? goOnLabel,
		System.Action? goOn,
		bool escapeRunsWayOut = true,
		bool goOnIsPrimary = false
	)
	{
		System.ArgumentException.ThrowIfNullOrWhiteSpace(heading);
		System.ArgumentException.ThrowIfNullOrWhiteSpace(body);
		System.ArgumentException.ThrowIfNullOrWhiteSpace(wayOutLabel);
		Heading = heading;
		Body = body;
		IsFailure = isFailure;
		WayOutLabel = wayOutLabel;
		WayOut = wayOut;
		GoOnLabel = goOnLabel;
		GoOn = goOn;
		EscapeRunsWayOut = escapeRunsWayOut;
		GoOnIsPrimary = goOnIsPrimary;
	}

	public string Heading { get; }
	public string Body { get; }

	/// <summary>An optional path the notice links to; set through <see cref="WithPath"/>.</summary>
	public string? Path { get; private init; }

	/// <summary>Whether the notice carries a <see cref="Path"/>.</summary>
	public bool HasPath => Path is not null;

	/// <summary>Whether the notice reports something that failed.</summary>
	public bool IsFailure { get; }

	/// <summary>The notice's buttons: <see cref="WayOutLabel"/> runs <see cref="WayOut"/> if there is
	/// one; <see cref="GoOnLabel"/> runs <see cref="GoOn"/> on a notice that asks something.</summary>
	public string WayOutLabel { get; }
	/// <summary>
	/// Null on Answer and DeadEnd, and on Decision when no wayOut is given.
	/// </summary>
	public System.Action? WayOut { get; }
	public string? GoOnLabel { get; }
	/// <summary>
	/// Null exactly for notices made by Answer or DeadEnd; Decision and Choice always set it, and
	/// the With copies carry it over.
	/// </summary>
	public System.Action? GoOn { get; }

	/// <summary>Whether dismissing the notice runs its <see cref="WayOut"/>.</summary>
	public bool EscapeRunsWayOut { get; }

	/// <summary>Whether the go-on button is the primary answer.</summary>
	public bool GoOnIsPrimary { get; }

	/// <summary>Whether the go-on button takes keyboard focus when the notice is shown.</summary>
	public bool GoOnTakesFocus { get; private init; }

	/// <summary>The same notice with its go-on button taking focus when shown.</summary>
	/// <exception cref="System.InvalidOperationException">The notice has no go-on.</exception>
	public Notice WithGoOnFocused()
	{
		// Answer and DeadEnd have no go-on, so calling this on them throws; notices from Decision
		// and Choice always pass.
		if (GoOn is null)
		{
			throw new System.InvalidOperationException("Only a box with a go-on can take focus on it.");
		}
		// The copy goes back through the checking constructor and carries Path over, so calling
		// WithPath and then WithGoOnFocused keeps both.
		return new(Heading, Body, IsFailure, WayOutLabel, WayOut, GoOnLabel, GoOn, EscapeRunsWayOut, GoOnIsPrimary)
		{
			Path = Path,
			GoOnTakesFocus = true
		};
	}

	/// <summary>The same notice linking to <paramref name="path"/>.</summary>
	public Notice WithPath(string path)
	{
		System.ArgumentException.ThrowIfNullOrWhiteSpace(path);
		// GoOnTakesFocus is carried over the same way, so the two With methods can be chained in
		// either order.
		return new(Heading, Body, IsFailure, WayOutLabel, WayOut, GoOnLabel, GoOn, EscapeRunsWayOut, GoOnIsPrimary)
		{
			Path = path,
			GoOnTakesFocus = GoOnTakesFocus
		};
	}

	/// <summary>A plain message with a single button and nothing to run.</summary>
	public static Notice Answer(string heading, string body) =>
		new(heading, body, false, DefaultWayOut, null, null, null);

	/// <summary>A failure with a single button and nothing to run.</summary>
	public static Notice DeadEnd(string heading, string body) =>
		new(heading, body, true, DefaultWayOut, null, null, null);

	/// <summary>A question with a go-on that runs <paramref name="goOn"/> and a way-out that runs
	/// <paramref name="wayOut"/> if given.</summary>
	public static Notice Decision
	(
		string heading,
		string body,
		string goOnLabel,
		System.Action goOn,
		string wayOutLabel,
		System.Action? wayOut = null,
		bool goOnIsPrimary = false
	)
	{
		System.ArgumentException.ThrowIfNullOrWhiteSpace(goOnLabel);
		System.ArgumentNullException.ThrowIfNull(goOn);
		// The way-out label is checked by the constructor. Escape keeps its default here, so
		// dismissing runs wayOut when there is one.
		return new(heading, body, false, wayOutLabel, wayOut, goOnLabel, goOn, goOnIsPrimary: goOnIsPrimary);
	}

	/// <summary>A choice between two actions, each with its own button; dismissing the notice runs
	/// neither.</summary>
	public static Notice Choice
	(
		string heading,
		string body,
		string firstLabel,
		System.Action first,
		string secondLabel,
		System.Action second,
		bool goOnIsPrimary = false
	)
	{
		System.ArgumentException.ThrowIfNullOrWhiteSpace(firstLabel);
		System.ArgumentNullException.ThrowIfNull(first);
		System.ArgumentNullException.ThrowIfNull(second);
		// The first action becomes the go-on and the second the way-out, so secondLabel is checked
		// by the constructor as the way-out label. Turning escape off is what makes dismissing run
		// neither action.
		return new(heading, body, false, secondLabel, second, firstLabel, first, escapeRunsWayOut: false, goOnIsPrimary: goOnIsPrimary);
	}
}
