using System.Globalization;
using Avalonia.Data.Converters;
using DradeDor.Ceremony.Passage;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Sections.Work.Views;

/// <summary>
/// Passes on only the screens whose title carries steps or a run header, so the title's step host
/// shows nothing for any other screen.
/// </summary>
public sealed class OnlyTheStepsScreenConverter : IValueConverter
{
    public static OnlyTheStepsScreenConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is WizardShellViewModel { Wizard.CurrentStep: PassageStep { Header: { } header } } ? header
        : value is IScreenWithSteps or CloudGpuViewModel or VoiceViewModel or CalletecCloudRunViewModel ? value : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
