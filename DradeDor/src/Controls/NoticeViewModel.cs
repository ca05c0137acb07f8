/*
 * One notice as the window shows it: the notice's words and buttons, and the three ways a person
 * answers it (go on, way out, Escape). Every answer first takes the notice out of the box, then
 * runs the notice's action, so an action that shows a new notice keeps it on screen. A notice is
 * answered once; later presses do nothing.
 */
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Controls;

/// <summary>The view model the notice layer draws for one <see cref="Notice"/>.</summary>
public sealed partial class NoticeViewModel
{
	private readonly Action _close;
	private bool _answered;

	public NoticeViewModel(Notice notice, Action close, bool reducedMotion)
	{
		ArgumentNullException.ThrowIfNull(notice);
		ArgumentNullException.ThrowIfNull(close);
		Notice = notice;
		_close = close;
		ReducedMotion = reducedMotion;
	}

	public Notice Notice { get; }
	public bool ReducedMotion { get; }
	public string Heading => Notice.Heading;
	public string Body => Notice.Body;
	public bool IsFailure => Notice.IsFailure;
	public string? Path => Notice.Path;
	public bool HasPath => Notice.HasPath;
	public string WayOutLabel => Notice.WayOutLabel;
	public string? GoOnLabel => Notice.GoOnLabel;
	public bool HasGoOn => Notice.GoOn is not null;
	public bool GoOnIsPrimary => Notice.GoOnIsPrimary;
	public bool WayOutIsPrimary => !HasGoOn || !Notice.GoOnIsPrimary;
	public bool GoOnTakesFocus => Notice.GoOnTakesFocus;

	/// <summary>The go-on button: closes the notice and runs its go-on.</summary>
	[RelayCommand]
	public void GoOn() => Answer(Notice.GoOn);

	/// <summary>The way-out button: closes the notice and runs its way-out, if any.</summary>
	[RelayCommand]
	public void WayOut() => Answer(Notice.WayOut);

	/// <summary>Escape: closes the notice, running the way-out only when the notice says so.</summary>
	[RelayCommand]
	public void Dismiss() => Answer(Notice.EscapeRunsWayOut ? Notice.WayOut : null);

	private void Answer(Action? action)
	{
		if (_answered)
		{
			return;
		}
		_answered = true;
		_close();
		action?.Invoke();
	}
}
