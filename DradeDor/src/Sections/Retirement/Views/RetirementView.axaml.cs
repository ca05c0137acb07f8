/*
 * Loads the markup and relays the nameplate's Extinguished event to the view model's Extinguish
 * method.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Retirement.Views;

public partial class RetirementView : UserControl
{
    private RetirementNameplate? _nameplate;

    public RetirementView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        _nameplate = this.FindControl<RetirementNameplate>("Nameplate");
        if (_nameplate is not null)
            _nameplate.Extinguished += OnNameplateExtinguished;
    }

    /// <summary>
    /// Ignored when DataContext is not a RetirementViewModel.
    /// </summary>
    private void OnNameplateExtinguished(object? sender, EventArgs e) =>
        (DataContext as RetirementViewModel)?.Extinguish();
}
