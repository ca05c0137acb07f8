/*
 * The pass tab's view, built in code: the heading, the key box, the verify-and-activate button and
 * the service's answer beneath it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DradeDor.Licensing.Views;

/// <summary>
/// Builds the activation screen in code and takes every changing value by binding to whatever
/// DataContext it is given, using ActivationViewModel's property names; only the fixed labels are
/// read straight from ActivationViewModel's static members. What the owner types flows into
/// LicenceKey, and the button runs ActivateCommand. The outcome line and the ticket and unlock rows
/// follow the view model's answer, the last two through the nested Ticket and Unlocks paths.
/// </summary>
public sealed class ActivationView : UserControl
{
	public ActivationView()
	{
		var heading = new TextBlock { Text = ActivationViewModel.Heading, FontSize = 20, FontWeight = FontWeight.SemiBold };
		heading.Classes.Add("heading");
		var key = new TextBox { Name = "PART_Key", Watermark = ActivationViewModel.KeyLabel, Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
		// TwoWay so that each edit in the box is written back to LicenceKey, not only shown from
		// it.
		key.Bind(TextBox.TextProperty, new Binding(nameof(ActivationViewModel.LicenceKey)) { Mode = BindingMode.TwoWay });
		key.Bind(IsEnabledProperty, new Binding(nameof(ActivationViewModel.IsConfigured)));
		Avalonia.Automation.AutomationProperties.SetName(key, ActivationViewModel.KeyLabel);
		var activate = new Button { Name = "PART_Activate", Content = ActivationViewModel.ActivateLabel };
		activate.Classes.Add("primary");
		activate.Bind(Button.CommandProperty, new Binding(nameof(ActivationViewModel.ActivateCommand)));
		var notConfigured = new TextBlock { Text = ActivationViewModel.NotConfiguredNote, TextWrapping = TextWrapping.Wrap };
		// The "!" negates IsConfigured, so this note shows exactly when the key box above is
		// disabled.
		notConfigured.Bind(IsVisibleProperty, new Binding("!" + nameof(ActivationViewModel.IsConfigured)));
		var outcome = new TextBlock { Name = "PART_Outcome", TextWrapping = TextWrapping.Wrap };
		outcome.Bind(TextBlock.TextProperty, new Binding(nameof(ActivationViewModel.Outcome)));
		outcome.Bind(IsVisibleProperty, new Binding(nameof(ActivationViewModel.HasOutcome)));
		// Adds the "error" style class while OutcomeIsFailure is true and removes it when false.
		outcome.BindClass("error", new Binding(nameof(ActivationViewModel.OutcomeIsFailure)), null);
		var ticketName = new TextBlock { Name = "PART_TicketName", FontWeight = FontWeight.SemiBold };
		ticketName.Bind(TextBlock.TextProperty, new Binding("Ticket.Name"));
		var ticketStatus = new TextBlock { Name = "PART_TicketStatus" };
		ticketStatus.Bind(TextBlock.TextProperty, new Binding("Ticket.Spoken"));
		var ticketTip = new PassTipCard();
		// The card's DataContext is narrowed to Ticket.Tip, so its own bindings resolve against
		// the tip, not the whole view model.
		ticketTip.Bind(DataContextProperty, new Binding("Ticket.Tip"));
		var unlocksHeading = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 0) };
		unlocksHeading.Bind(TextBlock.TextProperty, new Binding("Unlocks.Heading"));
		var unlocks = new StackPanel { Spacing = 4 };
		// Each name becomes a binding path under Unlocks, so each must name a member that has
		// Title, Included and Tip.
		foreach (var row in new[] { "SceneStyles", "Repairs", "More" })
		{
			var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
			line.Bind(TextBlock.TextProperty, new Binding($"Unlocks.{row}.Title"));
			// Lines whose unlock is not included get the "quiet" class.
			line.BindClass("quiet", new Binding($"!Unlocks.{row}.Included"), null);
			ToolTip.SetTip(line, new PassTipCard { [!DataContextProperty] = new Binding($"Unlocks.{row}.Tip") });
			unlocks.Children.Add(line);
		}
		// The order of Children is the top-to-bottom order on screen.
		Content = new StackPanel
		{
			Margin = new Avalonia.Thickness(32, 24),
			Spacing = 12,
			MaxWidth = 640,
			HorizontalAlignment = HorizontalAlignment.Left,
			Children = { heading, ticketName, ticketStatus, ticketTip, key, activate, notConfigured, outcome, unlocksHeading, unlocks },
		};
	}
}
