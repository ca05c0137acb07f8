/*
 * Code-behind for a user control whose constructor loads its XAML layout, then passes the control
 * to TileTips.RaiseOnKeyboardFocus.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DradeDor.Onboarding.Views;

namespace DradeDor.Sections.Machine.Views;

public partial class MachineDriveTile : UserControl
{
    public MachineDriveTile()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so the XAML-built content already exists when the
        // control is passed on.
        TileTips.RaiseOnKeyboardFocus(this);
    }
}
