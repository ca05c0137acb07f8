using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Sections.CloudGpu.Views;

/// <summary>The Calletec Cloud tiers as radio rows; InRow when it sits inside a settings row.</summary>
public partial class CalletecCloudTierPickerView : UserControl
{
    public static readonly StyledProperty<bool> InRowProperty =
        AvaloniaProperty.Register<CalletecCloudTierPickerView, bool>(nameof(InRow));

    public CalletecCloudTierPickerView()
    {
        InitializeComponent();
    }

    public bool InRow
    {
        get => GetValue(InRowProperty);
        set => SetValue(InRowProperty, value);
    }
}
