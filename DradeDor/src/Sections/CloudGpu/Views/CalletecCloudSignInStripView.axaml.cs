/*
 * Hosts the email sign-in strip, whose markup binds to a CalletecCloudSignInStrip data context.
 * Two styled properties restyle it from outside, and leaving the visual tree cancels that strip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.CloudGpu.Views;

/// <summary>
/// The sign-in strip for the Calletec Cloud account: it asks for an email address, waits while
/// the emailed link is opened on another device, and then shows the signed-in line or the outcome.
/// </summary>
public partial class CalletecCloudSignInStripView : UserControl
{
	/// <summary>
	/// Defaults to false; when true, the send button gets the primary class.
	/// </summary>
	public static readonly StyledProperty<bool> SendIsPrimaryProperty =
		AvaloniaProperty.Register<CalletecCloudSignInStripView, bool>(nameof(SendIsPrimary), false);

	/// <summary>
	/// When true, the card styles apply and the waiting ring shows; failures then show in an error
	/// bar, and the signed-in row is hidden.
	/// </summary>
	public static readonly StyledProperty<bool> AsCardProperty =
		AvaloniaProperty.Register<CalletecCloudSignInStripView, bool>(nameof(AsCard), false);

	public bool SendIsPrimary
	{
		get => GetValue(SendIsPrimaryProperty);
		set => SetValue(SendIsPrimaryProperty, value);
	}

	public bool AsCard
	{
		get => GetValue(AsCardProperty);
		set => SetValue(AsCardProperty, value);
	}

	public CalletecCloudSignInStripView()
	{
		InitializeComponent();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		(DataContext as CalletecCloudSignInStrip)?.Cancel();
	}
}
