/*
 * A button that puts a path (or any text) on the clipboard: Path is what is copied, Label what the
 * button reads. After a copy the label reads "Copied" for a moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace DradeDor.Controls;

public sealed class CopyPathButton : Button
{
	public const string DefaultLabel = "Copy";
	public const string CopiedLabel = "Copied";

	public static readonly StyledProperty<string?> PathProperty =
		AvaloniaProperty.Register<CopyPathButton, string?>(nameof(Path));

	public static readonly StyledProperty<string> LabelProperty =
		AvaloniaProperty.Register<CopyPathButton, string>(nameof(Label), DefaultLabel);

	public CopyPathButton()
	{
		Content = DefaultLabel;
	}

	protected override Type StyleKeyOverride => typeof(Button);

	public string? Path { get => GetValue(PathProperty); set => SetValue(PathProperty, value); }
	public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

	/// <summary>Puts <paramref name="text"/> on the clipboard of <paramref name="visual"/>'s window.</summary>
	public static async Task<bool> PutOnClipboardAsync(Visual visual, string text)
	{
		if (TopLevel.GetTopLevel(visual)?.Clipboard is not { } clipboard)
		{
			return false;
		}
		await clipboard.SetTextAsync(text).ConfigureAwait(true);
		return true;
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == LabelProperty)
		{
			Content = Label;
		}
		else if (change.Property == PathProperty)
		{
			IsEnabled = !string.IsNullOrEmpty(Path);
		}
	}

	protected override async void OnClick()
	{
		base.OnClick();
		if (Path is not { Length: > 0 } path || !await PutOnClipboardAsync(this, PathSoftBreaks.Strip(path)).ConfigureAwait(true))
		{
			return;
		}
		Content = CopiedLabel;
		DispatcherTimer.RunOnce(() => Content = Label, TimeSpan.FromSeconds(2));
	}
}
