/*
 * Holds at most one notice view model and lets any thread replace it or clear it atomically.
 * Listeners hear of each change through Changed, which is posted to the UI dispatcher, so they
 * should read Current when it fires rather than assume which change caused it.
 */
using System;
using System.Threading;
using DradeDor.Motion;
using DradeDor.Navigation;

namespace DradeDor.Controls;

/// <summary>The single slot notices are shown in. Showing a notice replaces whatever was there;
/// every change is announced on the UI dispatcher.</summary>
public sealed class NoticeBox : INoticeBox
{
	private readonly IUiDispatcher _dispatcher;
	private readonly bool _reducedMotion;
	private NoticeViewModel? _current;
	public NoticeBox(IUiDispatcher dispatcher, IMotionSettings? motion = null)
	{
		ArgumentNullException.ThrowIfNull(dispatcher);
		_dispatcher = dispatcher;
		_reducedMotion = motion?.ReducedMotion ?? false;
	}

	/// <summary>The notice on show, or <see langword="null" /> when there is none.</summary>
	public NoticeViewModel? Current => Volatile.Read(ref _current);

	/// <summary>Puts <paramref name="notice"/> in the slot, replacing whatever was there. Safe from
	/// any thread.</summary>
	public void Show(Notice notice)
	{
		ArgumentNullException.ThrowIfNull(notice);
		// Each view model gets a close action that only dismisses that same view model, together
		// with the reduced-motion flag read once at construction.
		NoticeViewModel? created = null;
		created = new(notice, () => CloseIfCurrent(created!), _reducedMotion);
		Interlocked.Exchange(ref _current, created);
		Announce();
	}

	/// <summary>Empties the slot. Calling it when nothing is shown does nothing.</summary>
	public void Close()
	{
		// Only the call that actually took a notice out announces, so two closes racing each other
		// raise Changed once.
		if (Interlocked.Exchange(ref _current, null) is null)
		{
			return;
		}
		Announce();
	}

	private void CloseIfCurrent(NoticeViewModel viewModel)
	{
		if (ReferenceEquals(Interlocked.CompareExchange(ref _current, null, viewModel), viewModel))
		{
			Announce();
		}
	}

	private void Announce() => _dispatcher.Post(() => Changed?.Invoke(this, EventArgs.Empty));

	/// <summary>Raised on the UI dispatcher whenever the slot's notice changes.</summary>
	public event EventHandler? Changed;
}
