/*
 * The parts of the work shell that WorkShellView.Layout builds and no other part defines: the spacing
 * the title and activity rows share, the content of a rail entry (icon and label), the rail's
 * sizer, a toast, and the rename/delete menu a likeness group opens on a context request.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DradeDor.Navigation;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Sections.Work.Views;

public partial class WorkShellView
{
    /// <summary>The step between the title's rows and between the screen and the activity row.</summary>
    private const double PaneKeyStep = 8;

    /// <summary>The room a screen's arrival draws into past its right edge, and under the title.</summary>
    private const double ArrivalRise = 24;

    /// <summary>A rail entry's content: its icon, then its label.</summary>
    private static IDataTemplate BuildNavEntryContent() => new FuncDataTemplate<WorkTab>((_, _) =>
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var icon = new Path
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(Path.DataProperty, new Binding(nameof(WorkTab.Icon)) { Converter = NavIconConverter.Instance });
        icon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Avalonia.Controls.Presenters.ContentPresenter) },
        });
        icon.Bind(IsVisibleProperty, new Binding(nameof(WorkTab.Icon)) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        line.Children.Add(icon);
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding(nameof(WorkTab.Label)));
        line.Children.Add(label);
        return line;
    });

    /// <summary>
    /// The rail's sizer: a drag resizes the pane and keeps the width once it ends; Left and Right
    /// step it, Home puts it back.
    /// </summary>
    private void WireSizer(Avalonia.Controls.Primitives.Thumb sizer)
    {
        // Without a PaneSizer theme the thumb gets a plain face, so there is something to drag.
        if (sizer.Theme is null)
            sizer.Template = new FuncControlTemplate<Avalonia.Controls.Primitives.Thumb>((thumb, _) =>
                new Border { Background = thumb.Background ?? Brushes.Transparent });
        sizer.Focusable = true;
        sizer.DragDelta += (_, e) =>
        {
            if (DataContext is WorkShellViewModel shell) shell.ResizePane(shell.PaneWidth + e.Vector.X);
        };
        sizer.DragCompleted += (_, _) => (DataContext as WorkShellViewModel)?.CommitPaneWidth();
        sizer.KeyDown += (_, e) =>
        {
            if (DataContext is not WorkShellViewModel shell) return;
            if (e.Key == Key.Home) shell.ResetPaneWidth();
            else if (e.Key is Key.Left or Key.Right)
            {
                shell.ResizePane(shell.PaneWidth + (e.Key == Key.Left ? -PaneKeyStep : PaneKeyStep));
                shell.CommitPaneWidth();
            }
            else return;
            e.Handled = true;
        };
    }

    /// <summary>One toast of the status area: its message, marked as a warning or an error.</summary>
    private static Control BuildToast()
    {
        var toast = new Border
        {
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        toast.Classes.Add("toast");
        toast.BindClass("warn", new Binding(nameof(ToastViewModel.IsWarn)), null!);
        toast.BindClass("error", new Binding(nameof(ToastViewModel.IsError)), null!);
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding(nameof(ToastViewModel.Message)));
        toast.Child = message;
        return toast;
    }

    /// <summary>
    /// A context request on a likeness group opens its menu: rename and delete, through the shell's
    /// group commands.
    /// </summary>
    private void OnGroupContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control header || header.DataContext is not LikenessGroup group
            || DataContext is not WorkShellViewModel shell)
            return;
        var rename = new MenuItem
        {
            Header = WorkShellViewModel.RenameLikenessLabel,
            Command = shell.RenameGroupCommand,
            CommandParameter = group,
        };
        var delete = new MenuItem
        {
            Header = WorkShellViewModel.DeleteLikenessLabel,
            Command = shell.DeleteGroupCommand,
            CommandParameter = group,
        };
        var menu = new ContextMenu { ItemsSource = new[] { rename, delete } };
        menu.Open(header);
        e.Handled = true;
    }
}
