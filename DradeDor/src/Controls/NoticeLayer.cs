/*
 * Shows the notice box's notice over the whole window: a scrim that takes every press, and a card
 * (NoticeOverlay) with the heading, the body, an optional path, and the notice's one or two
 * buttons. Escape dismisses it the way the notice says. While a card stands, it is marked on its
 * top level, so pages can tell (NoticeOverlay.StandsIn) that their shortcuts must wait.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DradeDor.Controls;

public sealed class NoticeLayer : Panel
{
	public static readonly StyledProperty<NoticeViewModel?> NoticeProperty =
		AvaloniaProperty.Register<NoticeLayer, NoticeViewModel?>(nameof(Notice));

	public NoticeLayer()
	{
		// The layer starts hidden, so until a notice is set the empty panel draws nothing and
		// takes no presses.
		IsVisible = false;
	}

	public NoticeViewModel? Notice { get => GetValue(NoticeProperty); set => SetValue(NoticeProperty, value); }

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property != NoticeProperty)
		{
			return;
		}
		// Every change rebuilds the layer from scratch: the old scrim and card go first, so at
		// most one card stands here, and the removed card detaches and drops its mark on the top
		// level.
		Children.Clear();
		var notice = change.GetNewValue<NoticeViewModel?>();
		IsVisible = notice is not null;
		if (notice is null)
		{
			return;
		}
		var scrim = new Border { Background = new SolidColorBrush(Colors.Black, 0.45) };
		scrim.Classes.Add("noticeScrim");
		// Presses on the scrim are marked handled, so they stop at the scrim instead of reaching
		// handlers further up the tree.
		scrim.PointerPressed += (_, e) => e.Handled = true;
		Children.Add(scrim);
		// The card is added after the scrim, so it draws above it and takes presses on itself
		// first.
		Children.Add(new NoticeOverlay(notice));
	}
}

public sealed class NoticeOverlay : Border
{
	/// <summary>
	/// The mark sits on the TopLevel and holds the card that stands there; with inherits off,
	/// StandsIn reads it only on the top level itself.
	/// </summary>
	private static readonly AttachedProperty<NoticeOverlay?> StandingProperty =
		AvaloniaProperty.RegisterAttached<NoticeOverlay, TopLevel, NoticeOverlay?>("Standing", inherits: false);

	private readonly Button _wayOut;
	private readonly Button? _goOn;
	private TopLevel? _topLevel;

	public NoticeOverlay(NoticeViewModel notice)
	{
		ArgumentNullException.ThrowIfNull(notice);
		DataContext = notice;
		Notice = notice;
		Classes.Add("notice");
		Classes.Set("failure", notice.IsFailure);
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Center;
		MaxWidth = 480;
		Padding = new Thickness(24);
		CornerRadius = new CornerRadius(8);
		// The background is bound to the resource rather than read once, so it follows the
		// resource when it changes.
		this[!BackgroundProperty] = this.GetResourceObservable("Brush.Surface.Raised").ToBinding();
		var words = new StackPanel { Spacing = 12 };
		var heading = new TextBlock { Text = notice.Heading, FontWeight = FontWeight.SemiBold, FontSize = 18, TextWrapping = TextWrapping.Wrap };
		heading.Classes.Add("heading");
		words.Children.Add(heading);
		words.Children.Add(new TextBlock { Text = notice.Body, TextWrapping = TextWrapping.Wrap });
		if (notice.Path is { } path)
		{
			words.Children.Add(new SelectableTextBlock { Text = PathSoftBreaks.DisplayForm(path), TextWrapping = TextWrapping.Wrap, Classes = { "mono" } });
		}
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
		_wayOut = new Button { Content = notice.WayOutLabel, Command = notice.WayOutCommand, Name = "PART_WayOut" };
		// WayOutIsPrimary is the opposite of GoOnIsPrimary when there is a go-on, and true when
		// there is none, so exactly one button is primary.
		_wayOut.Classes.Set("primary", notice.WayOutIsPrimary);
		buttons.Children.Add(_wayOut);
		if (notice.HasGoOn)
		{
			_goOn = new Button { Content = notice.GoOnLabel, Command = notice.GoOnCommand, Name = "PART_GoOn" };
			_goOn.Classes.Set("primary", notice.GoOnIsPrimary);
			buttons.Children.Add(_goOn);
		}
		words.Children.Add(buttons);
		Child = words;
		// Key events reach this handler only from focus inside the card, which is why the attach
		// step puts focus on a button.
		KeyDown += OnKeyDown;
	}

	public NoticeViewModel Notice { get; }

	/// <summary>Whether a notice card stands on <paramref name="visual"/>'s top level.</summary>
	public static bool StandsIn(Visual? visual) =>
		visual is not null && TopLevel.GetTopLevel(visual)?.GetValue(StandingProperty) is not null;

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// The top level is kept so that detaching can clear the mark after the card has left the
		// tree.
		_topLevel = TopLevel.GetTopLevel(this);
		_topLevel?.SetValue(StandingProperty, this);
		// The focus is posted at Loaded priority, so it lands once the buttons are laid out; it
		// goes to go-on only when the notice asks for it and that button exists, otherwise to
		// way-out.
		Dispatcher.UIThread.Post(() => (Notice.GoOnTakesFocus && _goOn is not null ? _goOn : _wayOut).Focus(NavigationMethod.Tab), DispatcherPriority.Loaded);
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		// The mark is cleared only while it still names this card, so a card that has since taken
		// the mark keeps it.
		if (_topLevel is not null && ReferenceEquals(_topLevel.GetValue(StandingProperty), this))
		{
			_topLevel.ClearValue(StandingProperty);
		}
		_topLevel = null;
	}

	private void OnKeyDown(object? sender, KeyEventArgs e)
	{
		// Escape that a child has already handled is left alone.
		if (!e.Handled && e.Key == Key.Escape)
		{
			Notice.DismissCommand.Execute(null);
			e.Handled = true;
		}
	}
}
