/*
 * Builds one wizard step's dot, whose answered and current style classes follow its bound pair's
 * IsAnswered and IsCurrent values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;

namespace DradeDor.Ceremony.Views;

/// <summary>
/// Version Compare wizard.
/// </summary>
public partial class VersionCompareWizard : UserControl
{
    enum PointerPress { None, Armed, Void }

    static Control BuildPair()
    {
        var dot = new Ellipse { Classes = { "pairDot" } };
        // Both bindings resolve against the dot's inherited data context, so each dot must sit
        // under an item exposing these properties.
        dot.BindClass("answered", new Binding("IsAnswered"), null);
        dot.BindClass("current", new Binding("IsCurrent"), null);
        return dot;
    }
}
