/*
 * Shows a bound sequence of log lines as one newline-joined text in a templated control. It
 * watches an observable Lines collection only while attached to the visual tree, batches its
 * changes into one rebuild on the UI thread, and each time recomputes Text and LineCount from
 * scratch. A scroll handler decides whether the view follows the tail, and every rebuild, template
 * change or return to visibility then scrolls to the end when it should. The copy button's label
 * reports the last copy and goes back to its resting words on a timer.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;

namespace DradeDor.Controls;

/// <summary>Log lines shown as one selectable text that can be selected whole and copied, and that
/// follows its newest line until the reader scrolls up.</summary>
[TemplatePart(BodyPart, typeof(SelectableTextBlock))]
[TemplatePart(ScrollPart, typeof(ScrollViewer))]
public sealed partial class LogSurface : TemplatedControl
{
	/// <summary>
	/// Template parts are looked up by these names. Any of them may be absent, and the control then
	/// skips whatever that part would do.
	/// </summary>
	public const string BodyPart = "PART_Body";
	public const string ScrollPart = "PART_Scroll";
	public const string SelectAllPart = "PART_SelectAll";
	public const string CopyPart = "PART_Copy";
	public static readonly StyledProperty<System.Collections.IEnumerable?> LinesProperty =
		AvaloniaProperty.Register<LogSurface, System.Collections.IEnumerable?>(nameof(Lines));
	public static readonly StyledProperty<TextWrapping> TextWrappingProperty =
		AvaloniaProperty.Register<LogSurface, TextWrapping>
		(
			nameof(TextWrapping), TextWrapping.Wrap
		);
	/// <summary>
	/// Text, LineCount and CopyLabel are read-only direct properties, set only by the control
	/// itself so that a template can bind to them.
	/// </summary>
	public static readonly DirectProperty<LogSurface, string> TextProperty =
		AvaloniaProperty.RegisterDirect<LogSurface, string>
		(
			nameof(Text), o => o.Text
		);
	public static readonly DirectProperty<LogSurface, int> LineCountProperty =
		AvaloniaProperty.RegisterDirect<LogSurface, int>
		(
			nameof(LineCount), o => o.LineCount
		);
	public static readonly DirectProperty<LogSurface, string> CopyLabelProperty =
		AvaloniaProperty.RegisterDirect<LogSurface, string>
		(
			nameof(CopyLabel), o => o.CopyLabel
		);
	public static readonly System.TimeSpan CopyAcknowledgement = System.TimeSpan.FromSeconds(2);
	/// <summary>
	/// Pixels of leeway at the bottom. With an extent of 1000 and a viewport of 400, an offset of
	/// 592 still counts as at the end (992 ≥ 992), but 590 does not.
	/// </summary>
	private const double StickSlack = 8;
	private const string RestingCopyLabel = "Copy everything";

	private readonly DispatcherTimer _copyAcknowledged;
	private SelectableTextBlock? _body;
	private ScrollViewer? _scroll;
	private Button? _selectAll;
	private Button? _copy;
	private INotifyCollectionChanged? _watched;
	private int _lineCount;
	private bool _rebuildPending;
	private string _text = string.Empty;
	private string _copyLabel = RestingCopyLabel;
	/// <summary>
	/// Starts true so that a fresh surface opens at its newest line.
	/// </summary>
	private bool _stickToTail = true;

	public LogSurface()
	{
		_copyAcknowledged = new()
		{
			Interval = CopyAcknowledgement
		};
		// Stopping inside the tick makes the timer fire once per copy.
		_copyAcknowledged.Tick += (_, _) =>
		{
			_copyAcknowledged.Stop();
			CopyLabel = RestingCopyLabel;
		};
	}

	public System.Collections.IEnumerable? Lines
	{
		get => GetValue(LinesProperty);
		set => SetValue(LinesProperty, value);
	}

	public TextWrapping TextWrapping
	{
		get => GetValue(TextWrappingProperty);
		set => SetValue(TextWrappingProperty, value);
	}

	public string Text
	{
		get => _text;
		private set => SetAndRaise(TextProperty, ref _text, value);
	}

	public int LineCount
	{
		get => _lineCount;
		private set => SetAndRaise(LineCountProperty, ref _lineCount, value);
	}

	public string CopyLabel
	{
		get => _copyLabel;
		private set => SetAndRaise(CopyLabelProperty, ref _copyLabel, value);
	}

	/// <summary>Selects the whole log.</summary>
	public void SelectAll()
	{
		if (_body is null)
		{
			return;
		}
		_body.SelectAll();
	}

	/// <summary>Copies the whole log to the clipboard and says on the copy button how that went.</summary>
	public async Task CopyAllAsync()
	{
		// With nothing to copy or no clipboard, the label is left as it is.
		if (Text.Length == 0 || TopLevel.GetTopLevel(this)?.Clipboard is not IClipboard clipboard)
		{
			return;
		}
		string label;
		try
		{
			// Resumes on the UI thread, because the label set below is an Avalonia property.
			await clipboard.SetTextAsync(Text).ConfigureAwait(true);
			// Counts items, not text lines: three items give "Copied 3 lines" even if one of them
			// holds a line break.
			label = LineCount == 1 ? "Copied 1 line" : Copied(LineCount);
		}
		catch (System.Exception caught) when (caught is not System.OperationCanceledException)
		{
			label = "Could not copy";
		}
		CopyLabel = label;
		// Back to the resting words after a moment.
		_copyAcknowledged.Stop();
		// Restarting rather than only starting means a second copy within two seconds keeps its
		// label for the full two seconds.
		_copyAcknowledged.Start();
	}

	protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
	{
		base.OnApplyTemplate(e);
		// Handlers come off the previous template's parts before the lookups replace them, so a
		// reapplied template leaves none behind.
		if (_scroll is not null)
		{
			_scroll.ScrollChanged -= OnScrollChanged;
		}
		if (_selectAll is not null)
		{
			_selectAll.Click -= OnSelectAllClick;
		}
		if (_copy is not null)
		{
			_copy.Click -= OnCopyClick;
		}
		_body = e.NameScope.Find<SelectableTextBlock>(BodyPart);
		_scroll = e.NameScope.Find<ScrollViewer>(ScrollPart);
		_selectAll = e.NameScope.Find<Button>(SelectAllPart);
		_copy = e.NameScope.Find<Button>(CopyPart);
		if (_scroll is not null)
		{
			_scroll.ScrollChanged += OnScrollChanged;
		}
		if (_selectAll is not null)
		{
			_selectAll.Click += OnSelectAllClick;
		}
		if (_copy is not null)
		{
			_copy.Click += OnCopyClick;
		}
		// Brings the new scroller to the end when the view is following.
		FollowTail();
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Subscriptions are dropped on detach, so reattaching has to pick up the collection again
		// and catch up on anything missed.
		Watch(Lines);
		Rebuild();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		Watch(null);
		_copyAcknowledged.Stop();
		CopyLabel = RestingCopyLabel;
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == LinesProperty)
		{
			Watch(VisualRoot is not null ? change.GetNewValue<System.Collections.IEnumerable?>() : null);
			Rebuild();
			return;
		}
		// Becoming visible always resumes following, even if the reader had scrolled up before the
		// control was hidden.
		if (change.Property == IsVisibleProperty && change.GetNewValue<bool>())
		{
			_stickToTail = true;
			FollowTail();
		}
	}

	/// <summary>
	/// Invariant formatting makes the label read the same in every culture.
	/// </summary>
	private static string Copied(int lines) => System.FormattableString.Invariant($"Copied {lines} lines");

	private void Watch(System.Collections.IEnumerable? lines)
	{
		if (_watched is not null)
		{
			_watched.CollectionChanged -= OnLinesChanged;
		}
		// Any enumerable may be bound; only an observable one is followed for changes.
		_watched = lines as INotifyCollectionChanged;
		if (_watched is not null)
		{
			_watched.CollectionChanged += OnLinesChanged;
		}
	}

	/// <remarks>Batches changes to one rebuild per dispatcher pass.</remarks>
	private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// A burst of changes in one pass posts a single background rebuild, which reads the whole
		// collection once.
		if (_rebuildPending)
		{
			return;
		}
		_rebuildPending = true;
		Dispatcher.UIThread.Post(() =>
		{
			_rebuildPending = false;
			Rebuild();
		}, DispatcherPriority.Background);
	}

	private void Rebuild()
	{
		// A null Lines gives no lines and an empty Text. A null item becomes an empty line, so it
		// still counts toward LineCount.
		string[] lines = Lines?.Cast<object>().Select(line => line?.ToString() ?? string.Empty).ToArray() ?? [];
		LineCount = lines.Length;
		// Lines are joined with the platform newline and no trailing one, so two items give one
		// break.
		Text = string.Join(System.Environment.NewLine, lines);
		FollowTail();
	}

	private void OnSelectAllClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SelectAll();

	/// <summary>
	/// The task is dropped because CopyAllAsync handles its own failures apart from cancellation.
	/// </summary>
	private void OnCopyClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _ = CopyAllAsync();

	private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
	{
		if (_scroll is not { } s)
		{
			return;
		}
		// The log follows its newest line until the reader scrolls up away from the end.
		_stickToTail = s.Offset.Y + s.Viewport.Height >= s.Extent.Height - StickSlack;
	}

	private void FollowTail()
	{
		if (_stickToTail && _scroll is not null)
		{
			// Posted at Loaded priority so the scroll happens after layout has measured the new
			// text, not against the old extent.
			Dispatcher.UIThread.Post(_scroll.ScrollToEnd, DispatcherPriority.Loaded);
		}
	}
}
