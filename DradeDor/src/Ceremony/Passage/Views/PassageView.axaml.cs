/*
 * Code-behind for a UserControl that loads its markup and then hands itself to
 * RunTips.RaiseOnKeyboardFocus.
 */
namespace DradeDor.Ceremony.Passage.Views;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using DradeDor.Sections.Machine.Views;

public partial class PassageView : UserControl {
   /// <summary>
   /// Public constant chart minimum height of 150, readable without an instance.
   /// </summary>
   public const double ChartMinHeight = 150d;
   public PassageView() {
      InitializeComponent();
      // Runs after the markup is loaded, so RunTips receives the fully built control.
      RunTips.RaiseOnKeyboardFocus(this);
   }

   /// <summary>
   /// Loads the paired .axaml markup into this instance at runtime.
   /// </summary>
   private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
