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

public class MachineDriveTile : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::Avalonia.Controls.Panel PART_Host;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::Avalonia.Controls.Border PART_Tile;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::DradeDor.Sections.Machine.Views.ReadingHeaderPanel PART_Header;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::Avalonia.Controls.TextBlock PART_Name;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::DradeDor.Sections.Machine.Views.MachineStatusView PART_Status;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::Avalonia.Controls.Grid PART_PathLine;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::Avalonia.Controls.TextBlock PART_Path;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::Avalonia.Controls.TextBlock PART_Free;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::DradeDor.Onboarding.Views.MachineGaugeView PART_Gauge;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    internal global::Avalonia.Controls.TextBlock PART_MarkSentence;

    public MachineDriveTile()
    {
        InitializeComponent();
        TileTips.RaiseOnKeyboardFocus(this);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0"), ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        
        var nameScope = this.FindNameScope();
        this.PART_Host = nameScope?.Find<global::Avalonia.Controls.Panel>("PART_Host")!;
        this.PART_Tile = nameScope?.Find<global::Avalonia.Controls.Border>("PART_Tile")!;
        this.PART_Header = nameScope?.Find<global::DradeDor.Sections.Machine.Views.ReadingHeaderPanel>("PART_Header")!;
        this.PART_Name = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PART_Name")!;
        this.PART_Status = nameScope?.Find<global::DradeDor.Sections.Machine.Views.MachineStatusView>("PART_Status")!;
        this.PART_PathLine = nameScope?.Find<global::Avalonia.Controls.Grid>("PART_PathLine")!;
        this.PART_Path = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PART_Path")!;
        this.PART_Free = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PART_Free")!;
        this.PART_Gauge = nameScope?.Find<global::DradeDor.Onboarding.Views.MachineGaugeView>("PART_Gauge")!;
        this.PART_MarkSentence = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PART_MarkSentence")!;
    }
}
