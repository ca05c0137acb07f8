/*
 * A user control whose layout is loaded from its XAML when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace DradeDor.Wizard.Views;

public partial class TrainSettingsView : UserControl {
    public TrainSettingsView() {
        InitializeComponent();
    }

    /// <summary>
    /// Loading builds this control's content from XAML, so child controls exist only after it runs.
    /// </summary>
    private void InitializeComponent() {
        AvaloniaXamlLoader.Load(this);
    }
}
