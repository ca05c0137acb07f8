/*
 * The app's single modal notice slot as its callers see it: what stands in it, how to put a notice
 * up or take it down, and the change signal the window follows.
 */
namespace DradeDor.Controls;

/// <summary>The slot notices are shown in; <see cref="NoticeBox"/> is the app's one.</summary>
public interface INoticeBox
{
	/// <summary>The notice on show, or <see langword="null" /> when there is none.</summary>
	NoticeViewModel? Current { get; }

	/// <summary>Puts <paramref name="notice"/> in the slot, replacing whatever was there.</summary>
	void Show(Notice notice);

	/// <summary>Empties the slot.</summary>
	void Close();

	/// <summary>Raised on the UI dispatcher whenever the slot's notice changes.</summary>
	event EventHandler? Changed;
}
