/*
 * Builds, in code, the sidebar entry for one navigation group, with every binding resolved against
 * the group as DataContext. A panel that follows the group's IsVisible holds a bordered tab
 * button, then two lists over the same Children collection. The first list shows step items while
 * the group is selected, and the second shows working-seat items while HasWorkingSeats is true.
 * The tab's command comes from the enclosing ItemsControl, and the seat list is registered in the
 * caller's name scope so it can be looked up by name.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DradeDor;
using DradeDor.Gates;
using DradeDor.LaunchSeat;
using DradeDor.Navigation;
using DradeDor.Options;
using DradeDor.Routes;
using DradeDor.Sections.Account;
using DradeDor.Sections.AutoBackup;
using DradeDor.Sections.Backup;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.CloudGpu.Views;
using DradeDor.Sections.History;
using DradeDor.Sections.Home;
using DradeDor.Sections.Prep;
using DradeDor.Sections.Work;
using DradeDor.Sections.X86Compat;
using DradeDor.Services;
using DradeDor.Telemetry;
using DradeDor.Updates;
using DradeDor.ViewModels;
using DradeDor.Workspaces;
using Calletec.Runtime;
using Calletec.Core;
using Calletec.Core.Ids;
using Calletec.Data.Tasks;
using Calletec.X86Backup;
using Calletec.X86Backup.Service;

namespace DradeDor.Sections.Work.Views;

public partial class WorkShellView : UserControl
{
    public WorkShellView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Every call registers the name WorkingSeatList in scope, so each group needs its own scope.
    /// </summary>
    private Control BuildNavGroup(INameScope scope)
    {
        var panel = new StackPanel();
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var border = new Border();
        panel.Children.Add(border);

        var tabButton = new Button();
        border.Child = tabButton;
        tabButton.Classes.Add("navEntry");
        tabButton.Classes.Add("tab");
        // The selected and shut classes follow IsSelected and IsLocked, which leaves styles to
        // decide how the tab looks.
        tabButton.BindClass("selected", new Binding("IsSelected"), null);
        tabButton.BindClass("shut", new Binding("IsLocked"), null);
        tabButton.Bind(ToolTip.TipProperty, new Binding("LockedReason"));
        // Keeps the LockedReason tooltip readable even when the button is disabled.
        ToolTip.SetShowOnDisabled(tabButton, true);
        KeyboardTip.SetRaisesOnFocus(tabButton, true);
        tabButton.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        tabButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("Key") { StringFormat = "Tab.{0}" });
        tabButton.Bind(AutomationProperties.HelpTextProperty, new Binding("Description"));
        // The button's own DataContext is the group, so the command is read from the DataContext
        // of the nearest ancestor ItemsControl.
        tabButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectNodeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty Binding passes the group itself to SelectNodeCommand.
        tabButton.Bind(Button.CommandParameterProperty, new Binding());
        tabButton.Bind(ContentControl.ContentProperty, new Binding());
        // If the NavEntryContent resource is missing, the cast gives null and the content falls
        // back to default presentation.
        tabButton.ContentTemplate = this.FindResource("NavEntryContent") as IDataTemplate;

        var stepList = new ItemsControl();
        panel.Children.Add(stepList);
        stepList.Classes.Add("stepList");
        // Both lists bind the same Children, so one node can appear under both templates at once.
        stepList.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        stepList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        stepList.ItemTemplate = new FuncDataTemplate<WizardNode>((_, itemScope) => BuildStepItem(itemScope));

        var seatList = new ItemsControl();
        panel.Children.Add(seatList);
        seatList.Name = "WorkingSeatList";
        // Controls built in code are not in the XAML name scope, so the list is registered
        // explicitly.
        scope.Register("WorkingSeatList", seatList);
        seatList.Classes.Add("stepList");
        seatList.Bind(Visual.IsVisibleProperty, new Binding("HasWorkingSeats"));
        seatList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        seatList.ItemTemplate = new FuncDataTemplate<WizardNode>((_, itemScope) => BuildWorkingSeatItem(itemScope));

        return panel;
    }
}
