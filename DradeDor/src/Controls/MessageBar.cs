/*
 * A one-message bar: a severity, an optional title, the message and an optional action button.
 * The severity is carried as a style class (information, success, caution, error) so the theme
 * colours it; the parts are built in code and follow the bar's properties.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DradeDor.Controls;

/// <summary>How a <see cref="MessageBar"/> reads.</summary>
public enum MessageSeverity
{
	Information,
	Success,
	Caution,
	Error,
}

/// <summary>
/// Every part is created once and only updated afterwards; property changes never rebuild the tree.
/// </summary>
public sealed class MessageBar : Border
{
	/// <summary>
	/// Severity defaults to Information, the first enum member, so no change notification arrives
	/// for the initial value.
	/// </summary>
	public static readonly StyledProperty<MessageSeverity> SeverityProperty =
		AvaloniaProperty.Register<MessageBar, MessageSeverity>(nameof(Severity));

	public static readonly StyledProperty<string?> TitleProperty =
		AvaloniaProperty.Register<MessageBar, string?>(nameof(Title));

	public static readonly StyledProperty<string?> MessageProperty =
		AvaloniaProperty.Register<MessageBar, string?>(nameof(Message));

	public static readonly StyledProperty<string?> ActionLabelProperty =
		AvaloniaProperty.Register<MessageBar, string?>(nameof(ActionLabel));

	public static readonly StyledProperty<ICommand?> ActionCommandProperty =
		AvaloniaProperty.Register<MessageBar, ICommand?>(nameof(ActionCommand));

	private readonly TextBlock _title = new() { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
	private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
	private readonly Button _action = new() { VerticalAlignment = VerticalAlignment.Center };

	public MessageBar()
	{
		// The "messageBar" class lets the theme style the bar itself, alongside the per-severity
		// classes.
		Classes.Add("messageBar");
		Padding = new Thickness(12, 8);
		// Only the left edge gets a border, forming a 3-pixel stripe whose brush ApplySeverity
		// picks.
		BorderThickness = new Thickness(3, 0, 0, 0);
		// The title and button start hidden because their properties start null.
		_title.IsVisible = false;
		_action.IsVisible = false;
		_action.Classes.Add("link");
		var words = new StackPanel { Spacing = 2, Children = { _title, _message } };
		var row = new DockPanel { LastChildFill = true };
		// The button is added before the text stack because LastChildFill gives all remaining
		// width to the last child.
		DockPanel.SetDock(_action, Dock.Right);
		row.Children.Add(_action);
		row.Children.Add(words);
		Child = row;
		// Called here because the default severity never reaches OnPropertyChanged.
		ApplySeverity(Severity);
	}

	public MessageSeverity Severity { get => GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
	public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
	public string? Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
	public string? ActionLabel { get => GetValue(ActionLabelProperty); set => SetValue(ActionLabelProperty, value); }
	public ICommand? ActionCommand { get => GetValue(ActionCommandProperty); set => SetValue(ActionCommandProperty, value); }

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == SeverityProperty)
		{
			ApplySeverity(change.GetNewValue<MessageSeverity>());
		}
		else if (change.Property == TitleProperty)
		{
			_title.Text = Title;
			// A null or empty title is hidden so it leaves no blank line above the message.
			_title.IsVisible = !string.IsNullOrEmpty(Title);
		}
		else if (change.Property == MessageProperty)
		{
			_message.Text = Message;
		}
		else if (change.Property == ActionLabelProperty || change.Property == ActionCommandProperty)
		{
			_action.Content = ActionLabel;
			_action.Command = ActionCommand;
			// Either property recomputes both, so the button shows only when the label is
			// non-empty and a command exists.
			_action.IsVisible = !string.IsNullOrEmpty(ActionLabel) && ActionCommand is not null;
		}
	}

	private void ApplySeverity(MessageSeverity severity)
	{
		// Each severity's lowercased name is toggled, so exactly one is on; for Caution, "caution"
		// is set while "information", "success" and "error" are cleared.
		foreach (var value in Enum.GetValues<MessageSeverity>())
		{
			Classes.Set(value.ToString().ToLowerInvariant(), value == severity);
		}
		// Information falls to the default arm and takes the accent brush.
		var key = severity switch
		{
			MessageSeverity.Error => "Brush.Signal.Error",
			MessageSeverity.Caution => "Brush.Signal.Warn",
			MessageSeverity.Success => "Brush.Signal.Good",
			_ => "Brush.Accent",
		};
		// Binding through the resource observable lets the stripe follow theme resource changes,
		// and each call replaces the previous binding.
		this[!BorderBrushProperty] = this.GetResourceObservable(key).ToBinding();
	}
}
