/*
 * Shows a two-row radio choice between the RunPod and Hostinger providers and keeps it in step
 * with an ICloudGpuProviderChoiceStore, which holds the only real answer. A row's IsSelected
 * setter never stores its own state; it hands the click to Select, which writes to the store,
 * reads the stored answer back, and repaints every row through Redraw and Show. When the store
 * refuses, a put-back is queued behind the pending UI work so the radio buttons return to the
 * standing answer after the binding has finished writing, and an optional notice explains why. The
 * onChanged callback runs only after a write the store confirms.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Controls;
using DradeDor.Navigation;
using Calletec.Infrastructure.Cloud;

namespace DradeDor.Sections.CloudGpu;

/// <summary>
/// The choice of which cloud GPU provider rented runs use. The answer is kept by
/// <see cref="ICloudGpuProviderChoiceStore"/>; RunPod's answer is stored as <c>null</c>.
/// </summary>
public sealed class CloudGpuProviderChoiceViewModel : ObservableObject
{
    /// <summary>Internal so a test can check the card's words without retyping the sentence.</summary>
    internal const string ChoiceNotSavedRefusal =
        "Calletec could not save which cloud provider rented runs should use, so the one shown is still in use. Allow it to write to its settings folder, then choose again.";

    /// <summary>
    /// The single source of the answer: rows are painted from it on construction, on Refresh and
    /// after every Select, and never from their own state.
    /// </summary>
    private readonly ICloudGpuProviderChoiceStore _store;
    private readonly Action? _onChanged;
    private readonly INoticeBox? _notice;

    /// <param name="store">Where the answer is kept.</param>
    /// <param name="onChanged">Runs once after a new answer has been kept.</param>
    /// <param name="notice">Where to say that the answer could not be kept; optional.</param>
    public CloudGpuProviderChoiceViewModel(
        ICloudGpuProviderChoiceStore store,
        Action? onChanged = null,
        INoticeBox? notice = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store; _onChanged = onChanged; _notice = notice;
        // Both rows must exist before Redraw at the end of the constructor, because Redraw paints
        // RunPod and Hostinger directly.
        RunPod = new CloudGpuProviderOptionViewModel(this, CloudGpuProviderOption.RunPod);
        Hostinger = new CloudGpuProviderOptionViewModel(this, CloudGpuProviderOption.Hostinger);
        // The collection holds the same two instances as the RunPod and Hostinger properties, so
        // painting either one is seen through Options as well.
        Options = new ObservableCollection<CloudGpuProviderOptionViewModel>([RunPod, Hostinger]);
        Redraw();
    }

    /// <summary>Whether the question is shown at all: only when Hostinger can be selected.</summary>
    public bool IsVisible => _store.CanSelect(CloudGpuProviderOption.Hostinger.Id);

    /// <summary>The question the card asks.</summary>
    public static string Question => "Which cloud provider should rented runs use?";

    /// <summary>The policy sentence the card shows.</summary>
    public static string PolicySentence =>
        "You can connect, remove, or change cloud GPU providers at any time. Calletec makes no uptime guarantee. You hold your own account with each provider. Rented runs are best effort, subject to whichever providers you have connected.";

    /// <summary>The "Owner account" row, which is RunPod.</summary>
    public CloudGpuProviderOptionViewModel RunPod { get; }

    /// <summary>The Hostinger row.</summary>
    public CloudGpuProviderOptionViewModel Hostinger { get; }

    /// <summary>Both rows, in the order the card paints them.</summary>
    public ObservableCollection<CloudGpuProviderOptionViewModel> Options { get; }

    /// <summary>Re-reads the answer and repaints from it.</summary>
    public void Refresh() => Redraw();

    /// <summary>One of the two rows, chosen, and written down. Called only by a row.</summary>
    internal void Select(CloudGpuProviderOptionViewModel option)
    {
        // RunPod's answer is stored as null, not as its id.
        var providerId = option.Id == "runpod" ? null : option.Id;

        // Choosing the answer already kept writes nothing.
        if (string.Equals(_store.SelectedProviderId, providerId, StringComparison.Ordinal)) { Redraw(); return; }

        // The store says through its return whether the answer was written; the answer it keeps
        // now is read back rather than assumed.
        var chosen = _store.TrySetSelectedProviderId(providerId) &&
            SameProvider(_store.SelectedProviderId, providerId);
        // Repaints from what the store holds now, so an accepted write lights the new row and a
        // refused one keeps the old row lit in the view model.
        Redraw();

        // A refused answer is shown as refused by putting the rows back once the binding has written.
        if (!chosen)
        {
            // The radio control can still show the clicked row after Redraw, because a refused
            // click leaves the row values unchanged and raises no notice. For example, with RunPod
            // stored, a refused click on Hostinger leaves RunPod true and Hostinger false, and the
            // queued PutBack forces both rows to be announced again.
            AfterTheBoxesWrite(PutBack);
            _notice?.Show(Notice.DeadEnd("That did not go through", ChoiceNotSavedRefusal));
            return;
        }

        // Not reached on a repeated choice or a refused write, so the callback fires only for a
        // new answer the store confirms it holds.
        _onChanged?.Invoke();
    }

    /// <summary>Whether two provider ids name the one answer.</summary>
    /// <param name="stored">What the store says now.</param>
    /// <param name="asked">What the owner chose.</param>
    private static bool SameProvider(string? stored, string? asked) =>
        IsRunPod(stored) ? IsRunPod(asked) : string.Equals(stored, asked, StringComparison.Ordinal);

    /// <summary>Whether a provider id is RunPod's: <c>null</c>, empty or <c>"runpod"</c>.</summary>
    private static bool IsRunPod(string? providerId) => string.IsNullOrEmpty(providerId) || providerId == "runpod";

    /// <summary>Walks the rows back to what they showed, landing on the standing answer.</summary>
    private void PutBack()
    {
        // Rows showing false come first, so the standing row is handled last and ends checked.
        // With RunPod true and Hostinger false: Hostinger is shown true then false, then RunPod
        // false then true. Each row therefore raises two real changes and ends at the value it
        // already had.
        foreach (var (option, standing) in Options
                     .Select(option => (option, standing: option.IsSelected))
                     .OrderBy(carried => carried.standing) // false first
                     .ToList())
        {
            option.Show(!standing);
            option.Show(standing);
        }
    }

    /// <summary>
    /// Runs <paramref name="putBack"/> after the pending UI work when on the UI thread, and at once otherwise.
    /// </summary>
    private static void AfterTheBoxesWrite(Action putBack)
    {
        // CheckAccess decides the path: on the UI thread the put-back is posted to run after the
        // current binding work, and on any other thread it runs at once.
        var uiDispatcher = new AvaloniaUiDispatcher();
        if (uiDispatcher.CheckAccess()) uiDispatcher.Post(putBack);
        else putBack();
    }

    /// <summary>Paints the stored answer onto the rows and refreshes <see cref="IsVisible"/>.</summary>
    private void Redraw()
    {
        // Raised on every repaint because CanSelect is asked of the store each time and its answer
        // can differ between refreshes.
        OnPropertyChanged(nameof(IsVisible));

        var selected = _store.SelectedProviderId;
        // A null, empty or "runpod" answer lights RunPod. An unknown id such as "other" lights
        // neither row, because the next line matches Hostinger's id exactly.
        RunPod.Show(string.IsNullOrEmpty(selected) || selected == CloudGpuProviderOption.RunPod.Id);
        Hostinger.Show(string.Equals(selected, CloudGpuProviderOption.Hostinger.Id, StringComparison.Ordinal));
    }
}

/// <summary>One of the two answers on offer: the owner's RunPod account, or Hostinger.</summary>
public sealed record CloudGpuProviderOption
{
    /// <summary>
    /// The constructor is private, so RunPod and Hostinger below are the only instances.
    /// </summary>
    private CloudGpuProviderOption(string id, string label)
    {
        Id = id;
        Label = label;
    }

    /// <summary>The row's value.</summary>
    public string Id { get; }

    /// <summary>The word on the row.</summary>
    public string Label { get; }

    /// <summary>Rented time on the owner's own RunPod account.</summary>
    public static CloudGpuProviderOption RunPod { get; } = new("runpod", "Owner account");

    /// <summary>The Hostinger option.</summary>
    public static CloudGpuProviderOption Hostinger { get; } = new("hostinger", "Hostinger");
}

/// <summary>One row. See <see cref="CloudGpuProviderChoiceViewModel"/>.</summary>
public sealed class CloudGpuProviderOptionViewModel : ObservableObject
{
    private readonly CloudGpuProviderChoiceViewModel _owner;
    /// <summary>
    /// Written only through Show; the IsSelected setter never assigns it.
    /// </summary>
    private bool _isSelected;

    internal CloudGpuProviderOptionViewModel(CloudGpuProviderChoiceViewModel owner, CloudGpuProviderOption option)
    {
        _owner = owner;
        Id = option.Id;
        Label = option.Label;
    }

    /// <summary>The row's value: <c>"runpod"</c> or <c>"hostinger"</c>.</summary>
    public string Id { get; }

    /// <summary>The word on the row.</summary>
    public string Label { get; }

    /// <summary>
    /// Whether this row is the card's answer. Setting it to true asks the owner to select this row;
    /// the stored answer is painted back through <see cref="Show"/>.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // A radio button cannot be switched off, only moved; choosing it again does nothing.
            if (!value || _isSelected) return;

            _owner.Select(this);
        }
    }

    /// <summary>Paints this row's answer. Also the way each row is put back when a change is refused.</summary>
    internal void Show(bool selected)
    {
        // SetProperty takes the caller's name, which here is Show, so the IsSelected notice is
        // raised separately, and only when the value actually changed.
        if (SetProperty(ref _isSelected, selected)) OnPropertyChanged(nameof(IsSelected));
    }
}
