/*
 * Declares a user control whose styled Inline flag, read by its markup, switches between a stacked
 * and a one-line layout; the constructor loads that markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DradeDor.Onboarding.Views;
using DradeDor.Themes;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeDor.Sections.Machine.Views;

public partial class MachineReadingView : UserControl
{
    /// <summary>
    /// Defaults to false, so the stacked layout shows unless set.
    /// </summary>
    public static readonly StyledProperty<bool> InlineProperty =
        AvaloniaProperty.Register<MachineReadingView, bool>(nameof(Inline), false);

    public bool Inline
    {
        get => GetValue(InlineProperty);
        set => SetValue(InlineProperty, value);
    }

    public MachineReadingView()
    {
        InitializeComponent();
    }
}
