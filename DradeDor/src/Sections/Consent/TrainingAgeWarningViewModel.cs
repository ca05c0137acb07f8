/*
 * Decides whether the age warning shows and whether training may start, from the chosen place and
 * a cloud age screen. Training on this computer always passes. Every other place passes only when
 * the screen reports that every photograph is screened, and a missing screen fails. The screen
 * here asks a shipper factory once, lazily, and passes only for an age-screened shipper that
 * screens every photograph.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Infrastructure.Transfer;
using TrainingPlace = Calletec.Core.Consent.PicturedTrainingPlace;

namespace DradeDor.Sections.Consent;

/// <summary>
/// The age warning and the place the training runs. Training on this
/// computer may always start; cloud training may start only once the
/// cloud screen says every photograph is screened.
/// </summary>
public sealed partial class TrainingAgeWarningViewModel : ObservableObject
{
    /// <summary>
    /// Changing the place re-announces both IsShown and PermitsStart.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShown))]
    [NotifyPropertyChangedFor(nameof(PermitsStart))]
    private TrainingPlace _place;

    /// <summary>
    /// Setting or replacing the screen re-announces PermitsStart, since a null screen blocks every
    /// place but this computer.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PermitsStart))]
    private ICloudAgeScreen? _cloudScreen;

    /// <param name="place">The place the training starts at.</param>
    /// <param name="cloudScreen">The cloud's age screening, when known.</param>
    public TrainingAgeWarningViewModel(
        TrainingPlace place = TrainingPlace.ThisComputer,
        ICloudAgeScreen? cloudScreen = null)
    {
        // The backing fields are assigned directly, so construction raises no notifications.
        _place = place;
        _cloudScreen = cloudScreen;
    }

    /// <summary>
    /// The start button's gate at the chosen place.
    /// </summary>
    public bool PermitsStart => PermitsStartAt(Place);

    /// <summary>
    /// The start gate at a given place: this computer always; anywhere
    /// else only once the cloud screen screens every photograph.
    /// </summary>
    public bool PermitsStartAt(TrainingPlace place) => place switch
    {
        TrainingPlace.ThisComputer => true,
        _ => CloudScreen?.ScreensEveryPhotograph == true,
    };

    /// <summary>
    /// Whether the warning is visible; it is shown at every place.
    /// </summary>
    public bool IsShown => Place switch
    {
        TrainingPlace.ThisComputer => true,
        TrainingPlace.Cloud => true,
        _ => true,
    };
}

/// <summary>
/// Reads the cloud screening from the training shipper: true only when it
/// is the age-screened shipper and that shipper screens every photograph.
/// The shipper is asked once, when the answer is first read.
/// </summary>
public sealed class ShippingCloudAgeScreen : ICloudAgeScreen
{
    /// <summary>
    /// The factory runs on the first read only, and its answer is kept for this instance's
    /// lifetime; a later change in the shipper is not seen.
    /// </summary>
    private readonly Lazy<bool> _screens;

    /// <param name="shipper">
    /// Gives the training shipper to ask. Any shipper that is not the
    /// age-screened one screens nothing here.
    /// </param>
    public ShippingCloudAgeScreen(
        Func<ITrainingSetShipper> shipper) =>
        _screens = new Lazy<bool>(() =>
            shipper() is AgeScreenedTrainingSetShipper { ScreensEveryPhotograph: true });

    /// <summary>
    /// The first read invokes the factory and may therefore be slower than later reads.
    /// </summary>
    public bool ScreensEveryPhotograph => _screens.Value;
}

/// <summary>Whether the training set shipped to a rented card is screened for age, photograph by photograph.</summary>
public interface ICloudAgeScreen
{
    /// <summary>True when every photograph shipped is age-screened.</summary>
    bool ScreensEveryPhotograph { get; }
}
