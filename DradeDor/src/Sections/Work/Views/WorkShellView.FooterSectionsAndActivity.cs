/*
 * Builds in code the controls the workspace shell uses for its footer entries, section headers and
 * panels, and activity area. Footer entries and activity lines show their own item as data context
 * but reach commands on an ancestor's data context. The two activity builders register their
 * control by name in a scope the caller passes in. Styling comes from resources looked up from
 * this view, so those resources must be reachable when a builder runs.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using DradeDor.Ceremony.Passage.Views;
using DradeDor.Controls;
using DradeDor.Sections.CloudGpu.Views;
using DradeDor.Sections.Consent.Views;
using DradeDor.Sections.Library.Voice.Views;
using DradeDor.Sections.NewLikeness.Views;
using DradeDor.Sections.Scenes.Views;

namespace DradeDor.Sections.Work.Views
{
    public partial class WorkShellView : UserControl
    {
        private Button BuildFootEntry()
        {
            var button = new Button();
            button.Classes.Add("navEntry");
            button.Classes.Add("footEntry");
            // The "selected" style class follows the item's IsSelected value.
            button.BindClass("selected", new Binding("IsSelected"), null!);
            button.Bind(ToolTip.TipProperty, new Binding("UnavailableHint"));
            // Keeps the tooltip visible while the button is disabled, for example when the command
            // cannot execute.
            ToolTip.SetShowOnDisabled(button, true);
            button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            button.Bind(AutomationProperties.HelpTextProperty, new Binding("UnavailableHint"));
            // The button's own data context is the navigation item, so the command is read from
            // the enclosing ItemsControl's data context instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty binding passes the item itself, so the shared command knows which entry was
            // clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(ContentControl.ContentProperty, new Binding());
            button.ContentTemplate = (IDataTemplate?)this.FindResource("NavEntryContent");
            return button;
        }

        /// <summary>
        /// Each section builder returns a new view on every call, so no instance is shared between
        /// hosts.
        /// </summary>
        private static Control BuildNewLikenessSteps() => new NewLikenessStepsView();

        private static Control BuildCloudGpuTitle() => new CloudGpuTitleView();

        private static Control BuildScenesSteps() => new ScenesStepsView();

        private static Control BuildRunHeader() => new RunHeaderView();

        private static Control BuildVoiceTitle() => new VoiceTitleView();

        private static Control BuildCloudRunHeader() => new CalletecCloudRunHeaderView();

        private static Control BuildVoice() => new VoiceView();

        private static Control BuildAddVoice() => new AddVoiceView();

        private Border BuildActivityStill(INameScope nameScope)
        {
            var border = new Border { Name = "ActivityStill" };
            // Registering the same name twice in one scope throws, so each scope can take this
            // only once.
            nameScope.Register("ActivityStill", border);
            border.Background = (IBrush?)this.FindResource("Brush.Surface");
            border.BorderBrush = (IBrush?)this.FindResource("Brush.Divider");
            border.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            // Unboxing to CornerRadius throws if the resource is missing, so "Corner.Surface" must
            // exist.
            border.CornerRadius = (CornerRadius)this.FindResource("Corner.Surface")!;
            border.Padding = new Thickness(8d, 8d, 12d, 8d);
            border.UseLayoutRounding = true;
            var ledger = new EffortLedger();
            border.Child = ledger;
            ledger.Compact = true;
            return border;
        }

        private static Button BuildActivityLine(INameScope nameScope)
        {
            var button = new Button { Name = "ActivityLine" };
            nameScope.Register("ActivityLine", button);
            button.Classes.Add("activityLine");
            button.Bind(AutomationProperties.NameProperty, new Binding("Activity.Summary"));
            // FindAncestor starts at the parent, so the button, itself a ContentControl, is
            // skipped and the nearest enclosing ContentControl supplies the command.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenActivityCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ContentControl) }
            });
            // The ledger has no binding of its own and inherits the button's data context.
            var ledger = new EffortLedger();
            button.Content = ledger;
            ledger.Compact = true;
            return button;
        }

        private Border BuildActivityNotice()
        {
            var border = new Border();
            border.Background = (IBrush?)this.FindResource("Brush.Surface");
            border.BorderBrush = (IBrush?)this.FindResource("Brush.Divider");
            border.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            border.CornerRadius = (CornerRadius)this.FindResource("Corner.Control")!;
            border.Padding = new Thickness(12d, 8d, 12d, 8d);
            // The bottom margin of 4 separates notices stacked one above another.
            border.Margin = new Thickness(0d, 0d, 0d, 4d);
            var textBlock = new TextBlock();
            border.Child = textBlock;
            // Unboxing to double throws unless "Type.Caption" resolves to a number.
            textBlock.FontSize = (double)this.FindResource("Type.Caption")!;
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.Bind(TextBlock.TextProperty, new Binding("Message"));
            return border;
        }
    }
}
