/*
 * Presents one consent record as a bindable row whose properties all read straight from the record
 * it holds. A Withdraw press only hands the row to the ask action the section supplied. When the
 * section replaces the record through Become, every derived property is re-announced and the
 * command's enabled state is re-evaluated.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;

namespace DradeDor.Sections.Consent;

/// <summary>
/// One line of the section: model, consent, pictured person, voice state,
/// with WithdrawCommand where its consent can be withdrawn. The row holds
/// the record it renders, and Become replaces that record in place.
/// </summary>
public sealed partial class ModelConsentRowViewModel : ObservableObject
{
    /// <summary>Where a Withdraw press is sent; null offers no withdrawal.</summary>
    private readonly Action<ModelConsentRowViewModel>? _ask;

    public ModelConsentRowViewModel(
        ModelConsentRow row,
        Action<ModelConsentRowViewModel>? ask)
    {
        // A null record is refused at once, because every property reads through Row.
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
        _ask = ask;
    }

    /// <summary>
    /// Only Become changes the record after construction.
    /// </summary>
    public ModelConsentRow Row { get; private set; }

    public string ModelName => Row.ModelName;

    public string PersonPictured => Row.PersonPictured;

    public string ConsentLabel => Row.ConsentLabel;

    public string ConsentDateLabel => Row.ConsentDateLabel;

    public string VoiceLabel => Row.VoiceLabel;

    public string? FacePath => Row.FacePath;

    /// <summary>
    /// A path that is empty or whitespace counts as no face.
    /// </summary>
    public bool HasFace => !string.IsNullOrWhiteSpace(Row.FacePath);

    public string TrainedAtLabel => Row.TrainedAtLabel;

    /// <summary>
    /// The button's gate: there is somewhere to ask, the consent is given,
    /// and the row names the likeness it belongs to.
    /// </summary>
    public bool ShowsWithdraw =>
        _ask is not null &&
        Row.Consent == PicturedConsentStatus.Given &&
        Row.LikenessId is { Length: > 0 };

    /// <summary>The card's button — the command's automation name, per card.</summary>
    public string WithdrawName => $"Withdraw consent, {ModelName}";

    /// <summary>
    /// The card's button, which only ASKS; the section checks the gate
    /// again before it withdraws anything.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand(CanExecute = nameof(ShowsWithdraw))]
    private void Withdraw() => _ask?.Invoke(this);

    /// <summary>
    /// Replaces the row's record in place. Every notified property's value
    /// may have changed.
    /// </summary>
    internal void Become(ModelConsentRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Notifications follow the assignment, so handlers read the new record.
        Row = row;
        OnPropertyChanged(nameof(Row));
        OnPropertyChanged(nameof(ModelName));
        OnPropertyChanged(nameof(PersonPictured));
        OnPropertyChanged(nameof(ConsentLabel));
        OnPropertyChanged(nameof(ConsentDateLabel));
        OnPropertyChanged(nameof(VoiceLabel));
        OnPropertyChanged(nameof(FacePath));
        OnPropertyChanged(nameof(HasFace));
        OnPropertyChanged(nameof(TrainedAtLabel));
        OnPropertyChanged(nameof(ShowsWithdraw));
        OnPropertyChanged(nameof(WithdrawName));
        // The command's CanExecute reads ShowsWithdraw, so the button is enabled again or disabled
        // when the new record's consent or likeness id differs.
        WithdrawCommand.NotifyCanExecuteChanged();
    }
}
