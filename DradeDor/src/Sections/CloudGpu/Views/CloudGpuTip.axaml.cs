/*
 * Carries eleven optional strings for a hover card as styled properties, which the paired markup
 * reads by climbing to the nearest CloudGpuTip ancestor with compiled bindings. Each text block's
 * visibility is bound to its own string through StringConverters.IsNotNullOrEmpty, so a null or
 * empty string hides that part. The key–value grid works differently: Key1 alone shows or hides it
 * as a whole.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.CloudGpu.Views;

/// Hover tip card for a metric chip: headline, mono field tag, a key–value grid,
/// teaching lines and a quiet note. Each text renders only when non-empty; the
/// key–value grid shows only when its first key is set.
public partial class CloudGpuTip : UserControl
{
    /// <summary>
    /// Loads the markup first; without it the control has no content and the bindings have no
    /// targets.
    /// </summary>
    public CloudGpuTip()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Every property defaults to null, which the markup treats as hidden. A change made through
    /// SetValue updates the bound text and its visibility together.
    /// </summary>
    public static readonly StyledProperty<string?> HeadingProperty =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Heading));

    public static readonly StyledProperty<string?> MonoProperty =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Mono));

    public static readonly StyledProperty<string?> LineProperty =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Line));

    public static readonly StyledProperty<string?> Line2Property =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Line2));

    public static readonly StyledProperty<string?> QuietProperty =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Quiet));

    /// <summary>
    /// Rows two and three have no visibility check of their own. Any later key or value set while
    /// Key1 is empty never appears.
    /// </summary>
    public static readonly StyledProperty<string?> Key1Property =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Key1));

    public static readonly StyledProperty<string?> Value1Property =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Value1));

    public static readonly StyledProperty<string?> Key2Property =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Key2));

    public static readonly StyledProperty<string?> Value2Property =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Value2));

    public static readonly StyledProperty<string?> Key3Property =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Key3));

    public static readonly StyledProperty<string?> Value3Property =
        AvaloniaProperty.Register<CloudGpuTip, string?>(nameof(Value3));

    public string? Heading { get => GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }
    public string? Mono { get => GetValue(MonoProperty); set => SetValue(MonoProperty, value); }
    public string? Line { get => GetValue(LineProperty); set => SetValue(LineProperty, value); }
    public string? Line2 { get => GetValue(Line2Property); set => SetValue(Line2Property, value); }
    public string? Quiet { get => GetValue(QuietProperty); set => SetValue(QuietProperty, value); }
    public string? Key1 { get => GetValue(Key1Property); set => SetValue(Key1Property, value); }
    public string? Value1 { get => GetValue(Value1Property); set => SetValue(Value1Property, value); }
    public string? Key2 { get => GetValue(Key2Property); set => SetValue(Key2Property, value); }
    public string? Value2 { get => GetValue(Value2Property); set => SetValue(Value2Property, value); }
    public string? Key3 { get => GetValue(Key3Property); set => SetValue(Key3Property, value); }
    public string? Value3 { get => GetValue(Value3Property); set => SetValue(Value3Property, value); }

    /// <summary>
    /// Fills this instance from its paired markup, including the included CloudGpu styles.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
