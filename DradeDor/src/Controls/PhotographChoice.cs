/*
 * The three places a photograph under review can stand from the viewer, and the option row the
 * viewer offers for each: chosen, live, advised and its tip are refreshed by the view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Controls;

/// <summary>What a photograph under review is to the next run.</summary>
public enum PhotographChoice
{
	Train,
	SetAside,
	TakeOut,
}

/// <summary>One choice the viewer offers for the photograph on show.</summary>
public sealed partial class PhotographChoiceOption(PhotographChoice choice, string label) : ObservableObject
{
	public PhotographChoice Choice { get; } = choice;
	public string Label { get; } = label;

	[ObservableProperty]
	private bool _isChosen;

	[ObservableProperty]
	private bool _isLive;

	[ObservableProperty]
	private bool _isAdvised;

	[ObservableProperty]
	private PhotographTipCard? _tip;
}
