/*
 * Code-behind that declares the three styled properties the markup binds to by element name, then
 * loads that markup in the constructor. Percent feeds the fill's scale converter, IsIndeterminate
 * picks which row is visible, and Fraction fills the caption, which stays hidden while it is null
 * or empty.
 */
using DradeDor.Navigation;
using DradeDor.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Controls
{
    // A slim progress bar. A known percentage scales the fill across the rail; an unknown one
    // shows the engine's indeterminate strip instead, swapped for a still rail when the OS
    // asks for reduced motion. An optional fraction caption sits underneath.
    public sealed partial class HonestProgressBar : UserControl
    {
        /// <summary>
        /// Registered with no default or validation, so it starts at 0 and any value reaches the
        /// converter as set.
        /// </summary>
        public static readonly StyledProperty<double> PercentProperty =
            AvaloniaProperty.Register<HonestProgressBar, double>(nameof(Percent));

        /// <summary>
        /// Defaults to false, so the known-progress rail shows until a caller sets this.
        /// </summary>
        public static readonly StyledProperty<bool> IsIndeterminateProperty =
            AvaloniaProperty.Register<HonestProgressBar, bool>(nameof(IsIndeterminate));

        /// <summary>
        /// Starts null, which keeps the caption hidden.
        /// </summary>
        public static readonly StyledProperty<string?> FractionProperty =
            AvaloniaProperty.Register<HonestProgressBar, string?>(nameof(Fraction));

        public double Percent { get => GetValue(PercentProperty); set => SetValue(PercentProperty, value); }
        public bool IsIndeterminate { get => GetValue(IsIndeterminateProperty); set => SetValue(IsIndeterminateProperty, value); }
        public string? Fraction { get => GetValue(FractionProperty); set => SetValue(FractionProperty, value); }

        public HonestProgressBar() => InitializeComponent();

        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
