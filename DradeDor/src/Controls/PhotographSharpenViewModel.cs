/*
 * The viewer's sharpen controls for the photograph on show: where the attempt stands, the original
 * picture and faces to compare with, a command that makes the sharpened copy, and whether training
 * takes the copy. A copy already being made is waited for once the controls exist; answers that
 * land after Dispose are dropped.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Controls;

public sealed partial class PhotographSharpenViewModel : ObservableObject, IDisposable
{
	private readonly IImageViewerSharpening _set;
	private bool _disposed;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(State), nameof(IsOffered), nameof(IsSharpening), nameof(IsReady), nameof(IsFailed), nameof(Problem), nameof(TrainsSharpened))]
	[NotifyCanExecuteChangedFor(nameof(SharpenCommand))]
	private PhotographSharpen _attempt;

	[ObservableProperty]
	private IImage? _before;

	[ObservableProperty]
	private IReadOnlyList<Rect> _beforeFaces;

	public PhotographSharpenViewModel(IImageViewerSharpening set, PhotographSharpen attempt, IReadOnlyList<Rect>? faces, IImage? picture)
	{
		ArgumentNullException.ThrowIfNull(set);
		ArgumentNullException.ThrowIfNull(attempt);
		_set = set;
		_attempt = attempt;
		_before = picture;
		_beforeFaces = faces ?? Array.Empty<Rect>();
		if (attempt.State == PhotographSharpenState.Sharpening)
		{
			_ = LandAsync(_set.WhenMadeAsync(attempt.BeforePath));
		}
	}

	public PhotographSharpenState State => Attempt.State;
	public bool IsOffered => State == PhotographSharpenState.Offered;
	public bool IsSharpening => State == PhotographSharpenState.Sharpening;
	public bool IsReady => State == PhotographSharpenState.Ready;
	public bool IsFailed => State == PhotographSharpenState.Failed;
	public string? Problem => Attempt.Problem;

	/// <summary>Whether training takes the sharpened copy; only a ready copy can be taken.</summary>
	public bool TrainsSharpened
	{
		get => Attempt.TrainsSharpened;
		set
		{
			if (_disposed || !IsReady || value == Attempt.TrainsSharpened)
			{
				return;
			}
			_set.ChooseSharpened(Attempt.BeforePath, value);
			Attempt = _set.SharpenOf(Attempt.BeforePath) ?? Attempt with { TrainsSharpened = value };
		}
	}

	/// <summary>The original picture and faces the sharpened copy is compared with.</summary>
	public void TakeBefore(IImage? picture, IReadOnlyList<Rect>? faces)
	{
		Before = picture;
		BeforeFaces = faces ?? Array.Empty<Rect>();
	}

	private bool CanSharpen() => !_disposed && (IsOffered || IsFailed);

	[RelayCommand(CanExecute = nameof(CanSharpen))]
	private Task Sharpen()
	{
		Attempt = Attempt with { State = PhotographSharpenState.Sharpening, Problem = null };
		return LandAsync(_set.MakeSharpenedAsync(Attempt.BeforePath));
	}

	private async Task LandAsync(Task<PhotographSharpen?> making)
	{
		PhotographSharpen? landed;
		try
		{
			landed = await making.ConfigureAwait(true);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			landed = Attempt with { State = PhotographSharpenState.Failed, Problem = exception.Message };
		}
		if (!_disposed && landed is not null)
		{
			Attempt = landed;
		}
	}

	public void Dispose() => _disposed = true;
}
