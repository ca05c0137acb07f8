/*
 * The overlay's standing parts: the names of its markup parts and the fields that hold them, the
 * constructor that loads the markup and hooks the panner and the stage, the moments it follows
 * (data context, attach, detach) to stand on its top level, watch its view model, take focus and
 * play the entrance, the wheel's zoom steps, the tip carrier the focus handlers share, and Dispose.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using DradeDor.Motion;

namespace DradeDor.Controls;

public partial class ImageViewerOverlay
{
	private const string FootPart = "PART_Foot";
	private const string PicturePart = "PART_Picture";
	private const string PhotographPart = "PART_Photograph";
	private const string PannerPart = "PART_Panner";
	private const string NoPicturePart = "PART_NoPicture";
	private const string PreviousPart = "PART_Previous";
	private const string NextPart = "PART_Next";
	private const string BarChangePart = "PART_BarChange";

	/// <summary>Below this width (before text scaling) the layer takes its compact layout.</summary>
	private const double CompactBelow = 760d;

	/// <summary>The words beside the dot on the choice the verdict suggests.</summary>
	public const string SuggestsThis = "Calletec suggests this";

	private readonly Panel? _layer;
	private readonly Control? _frame;
	private readonly Control? _picture;
	private readonly Button? _close;
	private readonly Control? _title;
	private readonly Control? _correction;
	private readonly ScrollViewer? _panner;
	private readonly Image? _original;
	private readonly Control? _magnifiedFaces;

	private TopLevel? _topLevel;
	private ImageViewerViewModel? _open;
	private ImageViewerViewModel? _crossfadedFor;
	private PhotographSharpenViewModel? _sharpen;
	private string? _sharpenFor;
	private IImageViewerSet? _sharpenWalk;
	private Control? _correctionOpener;
	/// <summary>What held the keyboard when the viewer opened: the photograph it grew from, and
	/// where focus goes back on close.</summary>
	private Control? _returnFocusTo;
	private CancellationTokenSource? _moving;
	private CancellationTokenSource? _fading;
	private bool _panning;
	private Point _grabbedAt;
	private Vector _grabbedOffset;
	private bool _landingWanted;
	private int _landingTries;
	private bool _wheelStepping;
	private int _wheelTurned;
	private DateTimeOffset _wheelAt;
	private bool _disposed;

	public ImageViewerOverlay()
	{
		// The tip card the mark chips show is built here from BuildTipCard, before the markup that
		// names it is loaded.
		Resources["TipCardTemplate"] = new FuncDataTemplate<PhotographTipCard>((_, _) => BuildTipCard());
		AvaloniaXamlLoader.Load(this);
		_layer = this.FindControl<Panel>("PART_Layer");
		_frame = this.FindControl<Control>("PART_Frame");
		_picture = this.FindControl<Control>(PicturePart);
		_close = this.FindControl<Button>("PART_Close");
		_title = this.FindControl<Control>("PART_Title");
		_correction = this.FindControl<Control>("PART_Correction");
		_panner = this.FindControl<ScrollViewer>(PannerPart);
		_original = this.FindControl<Image>("PART_Original");
		_magnifiedFaces = this.FindControl<Control>("PART_MagnifiedFaces");

		if (this.FindControl<ListBox>("PART_Choices") is { } choices)
		{
			choices.ItemTemplate = new FuncDataTemplate<PhotographChoiceOption>((_, _) => BuildChoiceRow());
		}
		if (this.FindControl<ListBox>("PART_Kinds") is { } kinds)
		{
			kinds.ItemTemplate = new FuncDataTemplate<PhotographFramingExample>((_, _) => Templates.BuildShapeOption());
		}
		if (this.FindControl<ListBox>("PART_Facings") is { } facings)
		{
			facings.ItemTemplate = new FuncDataTemplate<PhotographTrait>((_, _) => Templates.BuildText());
		}
		if (this.FindControl<Button>("PART_ZoomOut") is { } zoomOut)
		{
			zoomOut.Content = BuildZoomOutGlyph();
		}
		if (this.FindControl<Button>("PART_ZoomIn") is { } zoomIn)
		{
			zoomIn.Content = BuildZoomInGlyph();
		}
		if (this.FindControl<ItemsControl>("PART_Checks") is { } checks)
		{
			checks.ItemsPanel = new FuncTemplate<Panel?>(BuildSpacedItemsPanel);
		}
		if (_panner is not null)
		{
			_panner.AddHandler(PointerPressedEvent, OnPannerPressed, RoutingStrategies.Tunnel);
			_panner.PointerMoved += OnPannerMoved;
			_panner.PointerReleased += OnPannerReleased;
			_panner.PointerCaptureLost += OnPannerCaptureLost;
			_panner.LayoutUpdated += OnPannerLaidOut;
		}
		_frame?.AddHandler(PointerPressedEvent, OnCorrectionDismissPressed, RoutingStrategies.Bubble);
		AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
	}

	/// <summary>The crossfade under way, for a caller that waits for the frame to settle.</summary>
	internal Task Crossfade { get; private set; } = Task.CompletedTask;

	internal Animation? CrossfadeFade { get; private set; }

	internal Animation? ArrivalFade { get; private set; }

	internal Animation? ArrivalGrowth { get; private set; }

	internal Animation? DepartureFade { get; private set; }

	internal Animation? DepartureGrowth { get; private set; }

	internal Task Departing { get; private set; } = Task.CompletedTask;

	/// <summary>Whether a viewer overlay stands on <paramref name="visual"/>'s top level.</summary>
	public static bool StandsIn(Visual? visual) =>
		visual is not null && TopLevel.GetTopLevel(visual)?.GetValue(StandingProperty) is not null;

	/// <summary>How long the frame's growth takes: the panel timing, held to the reduced-mode
	/// ceiling when motion is reduced.</summary>
	private static TimeSpan GrowthTime(AppMotionTokens motion, bool reduced) =>
		TimeSpan.FromMilliseconds(reduced ? Math.Min(motion.PanelMs, motion.ReducedMaxMs) : motion.PanelMs);

	/// <summary>How a check read, in the words under its mark.</summary>
	private static string ReadingOf(PhotographCheck check) => check.Reading switch
	{
		PhotographReading.Met => "As wanted",
		PhotographReading.BelowIdeal => "Short of what is wanted",
		PhotographReading.Refused => "Calletec will not train on this",
		_ => "Not read",
	};

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		var open = DataContext as ImageViewerViewModel;
		Watch(open);
		Stand();
		ApplyResampling();
		if (open is not null)
		{
			BeginCrossfade();
			TakeFocus();
		}
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		_topLevel = TopLevel.GetTopLevel(this);
		_returnFocusTo ??= _topLevel?.FocusManager?.GetFocusedElement() as Control;
		_topLevel?.AddHandler(KeyDownEvent, OnTopLevelKeyDown, RoutingStrategies.Bubble);
		Stand();
	}

	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		BeginCrossfade();
		TakeFocus();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		_topLevel?.RemoveHandler(KeyDownEvent, OnTopLevelKeyDown);
		StandDown();
		_topLevel = null;
		// Focus goes back to what held it before the viewer opened, while that is still shown.
		if (_returnFocusTo is { IsEffectivelyVisible: true } back && TopLevel.GetTopLevel(back) is not null)
		{
			back.Focus(NavigationMethod.Tab);
		}
		_returnFocusTo = null;
		_crossfadedFor = null;
	}

	/// <summary>The wheel with Ctrl held steps the magnifier; one step per gesture pause.</summary>
	private void OnWheel(object? sender, PointerWheelEventArgs e)
	{
		if (e.Handled || (e.KeyModifiers & KeyModifiers.Control) == 0 || DataContext is not ImageViewerViewModel view || e.Delta.Y == 0)
		{
			return;
		}
		var now = DateTimeOffset.UtcNow;
		if (now - _wheelAt > WheelGesture)
		{
			_wheelTurned = 0;
		}
		_wheelAt = now;
		_wheelStepping = true;
		try
		{
			if (e.Delta.Y > 0)
			{
				view.ZoomIn();
			}
			else
			{
				view.ZoomOut();
			}
			_wheelTurned++;
		}
		finally
		{
			_wheelStepping = false;
		}
		e.Handled = true;
	}

	/// <summary>A mark or choice took the keyboard: its tip opens on the control that carries it.</summary>
	private void OnTipGotFocus(object? sender, FocusChangedEventArgs e)
	{
		if (e.Source is Control focused && TipCarrier(sender, focused) is Control carrier && ToolTip.GetTip(carrier) is not null)
		{
			ToolTip.SetIsOpen(carrier, true);
		}
	}

	/// <summary>The control whose tip belongs to the focused one: the sender when it carries a tip,
	/// else the nearest ancestor of the focused control that does.</summary>
	private static Control? TipCarrier(object? sender, Control focused)
	{
		if (sender is Control own && ToolTip.GetTip(own) is not null)
		{
			return own;
		}
		return focused.GetSelfAndVisualAncestors().OfType<Control>().FirstOrDefault(control => ToolTip.GetTip(control) is not null);
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}
		_disposed = true;
		Watch(null);
		_sharpen?.Dispose();
		_sharpen = null;
		_moving?.Cancel();
		_moving?.Dispose();
		_moving = null;
		_fading?.Cancel();
		_fading?.Dispose();
		_fading = null;
		StandDown();
	}
}
