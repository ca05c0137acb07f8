/*
 * Keeps the control's :dimmed pseudo-class in step with an inheritable attached Dimmed flag, so
 * the view's styles can swap the track and reading brushes. The class is set once after loading
 * and updated on every later change.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace DradeDor.Onboarding.Views;

public partial class MachineGaugeView : UserControl
{
  /// <summary>
  /// Inherits is true, so Dimmed set on an ancestor reaches this view and its descendants.
  /// </summary>
  public static readonly AttachedProperty<bool> DimmedProperty =
    AvaloniaProperty.RegisterAttached<MachineGaugeView, Control, bool>(
      "Dimmed", false, true, BindingMode.OneWay);

  private const string DimmedPseudoClass = ":dimmed";

  public static bool GetDimmed(Control element)
  {
    ArgumentNullException.ThrowIfNull(element);
    return element.GetValue(DimmedProperty);
  }

  public static void SetDimmed(Control element, bool value)
  {
    ArgumentNullException.ThrowIfNull(element);
    element.SetValue(DimmedProperty, value);
  }

  public MachineGaugeView()
  {
    InitializeComponent();
    // OnPropertyChanged reports only changes, so the starting value must be applied here.
    PseudoClasses.Set(DimmedPseudoClass, GetValue(DimmedProperty));
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);
    if (change.Property == DimmedProperty)
    {
      PseudoClasses.Set(DimmedPseudoClass, change.GetNewValue<bool>());
    }
  }

  private void InitializeComponent()
    => AvaloniaXamlLoader.Load(this);
}
