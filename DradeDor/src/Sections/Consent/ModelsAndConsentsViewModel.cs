/*
 * Keeps the consent section's rows in step with a catalogue and carries out withdrawals. The
 * catalogue is listed once at construction, and again after each Changed event; re-listings are
 * coalesced and posted to the dispatcher. Face pictures are read in the background after the words
 * and posted back, and a counter keeps a stale fill from painting over newer rows. A Withdraw
 * press goes from the row's command to AskToWithdraw's confirmation notice and then to Withdraw,
 * which saves the withdrawal and deletes the voice. Voices that could not be deleted are kept in a
 * list, retried on later withdrawals, and reported through the notice line.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using AvaloniaDispatcher = DradeDor.Navigation.AvaloniaUiDispatcher;
using DradeDor.Navigation;

namespace DradeDor.Sections.Consent;

/// <summary>
/// Renders the rows its catalogue gave it. When the catalogue cannot be
/// read again, the rows already shown stay, so the section never goes
/// blank. NotConnected() remains for an app with no consent to read.
/// </summary>
public sealed partial class ModelsAndConsentsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The line shown when a withdrawal found that the consent record had
    /// changed since the list was drawn, so nothing was withdrawn.
    /// </summary>
    public const string WithdrawFoundNothing =
        "Nothing was withdrawn, because this likeness's consent record changed after the list was drawn. The list now shows the records as they stand. Withdraw from the likeness's row there.";

    private readonly IModelConsentCatalogue? _catalogue;
    private readonly INoticeBox? _notice;
    private readonly IUiDispatcher? _dispatcher;
    /// <summary>
    /// Set only when both a catalogue and a notice box exist; rows built with null show no Withdraw
    /// button.
    /// </summary>
    private readonly Action<ModelConsentRowViewModel>? _ask;
    /// <summary>
    /// The same instance that Rows exposes; Show clears and refills it in place, so a view bound to
    /// Rows sees each re-listing without Rows itself changing.
    /// </summary>
    private readonly ObservableCollection<ModelConsentRowViewModel> _rows;
    // The outcome line last given to Say, or null.
    private string? _outcome;
    private bool _disposed;

    /// <summary>
    /// Why the latest withdrawal was not saved, together with the voices
    /// that could not be deleted, or null when there is nothing to say.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsWithdrawNotSaved))]
    private string? _withdrawNotSaved;

    /// <summary>1 while a re-listing is posted to the dispatcher, else 0.</summary>
    private int _listingPosted;

    /// <summary>Counts the face fills; only the latest one may paint.</summary>
    private int _facesListing;

    /// <summary>
    /// Shows the given rows, with no catalogue to withdraw through.
    /// </summary>
    public ModelsAndConsentsViewModel(
        IReadOnlyList<ModelConsentRow>? rows = null)
        : this(rows, catalogue: null, notice: null, connected: true)
    {
    }

    /// <summary>Renders what the catalogue lists, and lists again at each change it reports.</summary>
    public ModelsAndConsentsViewModel(
        IModelConsentCatalogue catalogue,
        INoticeBox? notice = null,
        IUiDispatcher? dispatcher = null)
        : this(
            (catalogue ?? throw new ArgumentNullException(nameof(catalogue))).List(),
            catalogue,
            notice,
            connected: true)
    {
        // Only this constructor sets a dispatcher, so the rows-only and NotConnected instances
        // never re-list and never fill faces.
        _dispatcher = dispatcher ?? new AvaloniaDispatcher();
        // The event keeps this instance reachable from the catalogue until Dispose removes the
        // handler.
        catalogue.Changed += OnCatalogueChanged;
        // Face crops are read after the words.
        FillFaces();
    }

    /// <summary>
    /// The voices the last withdrawals could not delete, each with the
    /// model name shown for it.
    /// </summary>
    private readonly List<(string LikenessId, string Name)> _voicesKept = [];

    /// <summary>The face fill's last run — the test's wait point, nothing else's.</summary>
    internal Task FacesRead { get; private set; } = Task.CompletedTask;

    private ModelsAndConsentsViewModel(
        IReadOnlyList<ModelConsentRow>? rows,
        IModelConsentCatalogue? catalogue,
        INoticeBox? notice,
        bool connected)
    {
        _catalogue = catalogue;
        _notice = notice;
        // Without both a catalogue to withdraw through and a notice box to confirm in, every row
        // is built unable to withdraw.
        _ask = catalogue is not null && notice is not null ? AskToWithdraw : null;
        var made = new ObservableCollection<ModelConsentRowViewModel>();
        foreach (var row in rows ?? [])
        {
            made.Add(new ModelConsentRowViewModel(row, _ask));
        }

        _rows = made;
        // Rows is assigned once here and never replaced; later listings change its contents only.
        Rows = _rows;
        IsConnected = connected;
    }

    /// <summary>
    /// The pending state: a consent list is not blank before the catalogue
    /// has spoken, so the section says it is still reading rather than
    /// rendering empty.
    /// </summary>
    public static ModelsAndConsentsViewModel NotConnected() =>
        new(rows: null, catalogue: null, notice: null, connected: false);

    public IReadOnlyList<ModelConsentRowViewModel> Rows { get; }

    /// <summary>Whether a catalogue has spoken.</summary>
    public bool IsConnected { get; }

    /// <summary>The pending line's gate; the NotConnected flag's.</summary>
    public bool ShowsPending => !IsConnected;

    /// <summary>
    /// The empty line's gate, read once the catalogue has spoken, so that
    /// an empty list is never confused with a list not read yet.
    /// </summary>
    public bool IsEmpty => IsConnected && Rows.Count == 0;

    /// <summary>The table's gate: rows exist to hang over their header.</summary>
    public bool HasRows => IsConnected && Rows.Count > 0;

    /// <summary>The notice's gate: there is a line about the latest withdrawal to show.</summary>
    public bool ShowsWithdrawNotSaved => WithdrawNotSaved is not null;

    /// <summary>
    /// Stops listening to the catalogue's changes.
    /// </summary>
    public void Dispose()
    {
        // Dispose may be called more than once; only the first call removes the handler.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_catalogue is not null)
        {
            _catalogue.Changed -= OnCatalogueChanged;
        }
    }

    /// <summary>Posts at most one re-listing at a time: ListAgain reads the whole list.</summary>
    private void OnCatalogueChanged(object? sender, EventArgs e)
    {
        // The first change swaps the flag from 0 to 1 and posts; changes arriving before the
        // posted action runs see 1 and return. A burst of five changes therefore yields one
        // ListAgain, which reads the whole list anyway.
        if (_dispatcher is null ||
            Interlocked.Exchange(ref _listingPosted, 1) == 1)
        {
            return;
        }

        _dispatcher.Post(() =>
        {
            // The flag is cleared before listing, so a change reported while ListAgain runs posts
            // a fresh listing instead of being dropped.
            Volatile.Write(ref _listingPosted, 0);
            ListAgain();
        });
    }

    private void ListAgain()
    {
        // A listing posted before Dispose can still run afterwards and ends here.
        if (_disposed || _catalogue is null)
        {
            return;
        }

        IReadOnlyList<ModelConsentRow> read;
        try
        {
            read = _catalogue.List();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failure is not evidence the ledger is gone: the rows stand,
            // carried over rather than re-fetched.
            List<ModelConsentRow> carried = [];
            // The rows are rebuilt from their own records with no ask action, so their Withdraw
            // buttons stay hidden until a listing succeeds again, and no face fill is started.
            carried.AddRange(_rows.Select(row => row.Row));
            Show(carried, null);
            return;
        }

        // The pictures already shown are carried over to rows whose consent
        // is still given and which read no picture in this listing, so the
        // rows don't lose their picture until the face fill paints again.
        Dictionary<string, string> found = _rows
            .Where(row => row.Row is { FacePath.Length: > 0, LikenessId.Length: > 0 })
            .GroupBy(row => row.Row.LikenessId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Row.FacePath!, StringComparer.Ordinal);
        // Only a given row that read no picture takes a carried one, and a row that read its own
        // path keeps it. If two old rows share likeness id a with paths p1 and p2, the first row's
        // p1 is carried.
        List<ModelConsentRow> listed = [];
        listed.AddRange(read.Select(row =>
            row is { Consent: PicturedConsentStatus.Given, FacePath: null } &&
            row.LikenessId is { } id && found.TryGetValue(id, out var carried)
                ? row with { FacePath = carried }
                : row));
        Show(listed, _ask);
        // The fill that follows replaces carried pictures with the store's current ones, or clears
        // them.
        FillFaces();

        // Kept voices that are gone by now need no line any more.
        var purged = _voicesKept.RemoveAll(
            kept => !HasVoice(kept.LikenessId));
        // A WithdrawFoundNothing line lasts until the next listing after the one Withdraw itself
        // runs; any other outcome is said again only when kept voices were dropped.
        if (string.Equals(_outcome, WithdrawFoundNothing, StringComparison.Ordinal))
        {
            Say(null);
        }
        else if (purged > 0)
        {
            Say(_outcome);
        }
    }

    /// <summary>
    /// Faces, after the words: the catalogue is asked off the UI thread for
    /// the pictures of the rows whose consent is given, and the answer is
    /// posted back and assigned only where it differs. A fill that a later
    /// fill overtook paints nothing.
    /// </summary>
    private void FillFaces()
    {
        if (_catalogue is null || _dispatcher is null)
        {
            return;
        }

        // A snapshot of the row objects: later painting targets these instances, even if Show has
        // since replaced them.
        ModelConsentRowViewModel[] asking = _rows
            .Where(row => row.Row is { Consent: PicturedConsentStatus.Given, LikenessId.Length: > 0 })
            .ToArray();

        // Counted before the empty check, so an earlier fill still in
        // flight paints nothing over rows that Show replaced.
        var listing = Interlocked.Increment(ref _facesListing);
        if (asking.Length == 0)
        {
            return;
        }

        // Asked once per distinct likeness: duplicated ledger rows share a
        // likeness id.
        var ids = asking.Select(row => row.Row.LikenessId).Distinct(StringComparer.Ordinal).ToArray();
        // Whether any asked row already shows a picture; when the read finds none and none is
        // shown, nothing is posted back.
        var carried = asking.Any(row => row.Row.FacePath is not null);
        // Replaced on every fill, so it always refers to the latest run.
        FacesRead = ReadFacesAsync(_catalogue, _dispatcher, listing, asking, ids, carried);
    }

    private async Task ReadFacesAsync(
        IModelConsentCatalogue catalogue,
        IUiDispatcher dispatcher,
        int listing,
        ModelConsentRowViewModel[] asking,
        string[] ids,
        bool carried)
    {
        IReadOnlyDictionary<string, string> faces;
        try
        {
            // The catalogue is read on the thread pool, and the continuation is not tied to the UI
            // thread; painting goes through dispatcher.Post instead.
            faces = await Task.Run(() => catalogue.FacesOf(ids)).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An unreadable store reads as no faces.
            faces = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        // No faces found and none shown: there is nothing to change.
        if (faces.Count == 0 && !carried)
        {
            return;
        }

        dispatcher.Post(() =>
        {
            // If this fill took number 3 and a later FillFaces raised the counter to 4, this post
            // paints nothing.
            if (_disposed || listing != Volatile.Read(ref _facesListing))
            {
                return;
            }

            // A picture is painted only where its likeness's row is still
            // given; a row that found no picture loses the one it carried.
            foreach (var row in asking)
            {
                // Checked again because the row may have been withdrawn through Become while the
                // faces were read.
                if (row.Row is { Consent: PicturedConsentStatus.Given, LikenessId: { } id })
                {
                    var face = faces.TryGetValue(id, out var path) ? path : null;
                    // Become runs only where the path actually differs, so unchanged rows raise no
                    // property notifications.
                    if (!string.Equals(face, row.Row.FacePath, StringComparison.Ordinal))
                    {
                        row.Become(row.Row with { FacePath = face });
                    }
                }
            }
        });
    }

    /// <summary>
    /// Composes the notice from the last withdrawal's outcome and the
    /// voices still kept — null when there is nothing to say.
    /// </summary>
    private void Say(string? outcome)
    {
        // Stored so that ListAgain can clear this outcome or say it again.
        _outcome = outcome;
        List<string> lines = [];
        if (outcome is not null)
        {
            lines.Add(outcome);
        }

        lines.AddRange(_voicesKept.Select(
            kept => ConsentCopy.WithdrawVoiceKept(kept.Name)));

        // One outcome and two kept voices give three lines; no outcome and no kept voices give
        // null, which hides the notice.
        WithdrawNotSaved = lines.Count == 0 ? null : string.Join('\n', lines);
    }

    private bool DeleteVoice(string likenessId)
    {
        try
        {
            // With no catalogue the voice counts as deleted.
            return _catalogue?.DeleteVoice(likenessId) ?? true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The voice could not be deleted now; it is kept and tried again.
            return false;
        }
    }

    private bool HasVoice(string likenessId)
    {
        // No catalogue or an empty id reads as no voice held.
        return _catalogue is not null && likenessId is { Length: > 0 } &&
               TryHasVoice(likenessId);

        // An unreadable voice store reads as HELD — the list keeps the
        // person's voice line rather than telling the user the voice is
        // gone.
        bool TryHasVoice(string id)
        {
            try
            {
                return _catalogue.HasVoice(id);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return true;
            }
        }
    }

    private void Show(
        IReadOnlyList<ModelConsentRow> listed,
        Action<ModelConsentRowViewModel>? ask)
    {
        _rows.Clear();
        foreach (var row in listed)
        {
            _rows.Add(new ModelConsentRowViewModel(row, ask));
        }

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasRows));
    }

    /// <summary>The one asking room: every Withdraw press comes here.</summary>
    private void AskToWithdraw(ModelConsentRowViewModel row)
    {
        // Checked again because the row may have changed since the press.
        if (_notice is null || !row.ShowsWithdraw)
        {
            return;
        }

        var heading = ConsentCopy.WithdrawHeading(row.ModelName);

        _notice.Show(Notice.Decision(
            heading,
            ConsentCopy.WithdrawBody(
                row.PersonPictured,
                row.ModelName,
                HasVoice(row.Row.LikenessId!)),
            "Withdraw consent",
            () => Withdraw(row),
            "Keep consent"));
    }

    /// <summary>
    /// Withdraws the row's consent in the catalogue, then deletes the
    /// likeness's voice; a voice that could not be deleted is kept and
    /// reported until a later delete succeeds.
    /// </summary>
    private void Withdraw(ModelConsentRowViewModel row)
    {
        if (_catalogue is null || !row.ShowsWithdraw)
        {
            return;
        }

        // ShowsWithdraw reads its gate from Row.LikenessId itself; checked
        // again because the row may have changed since.
        if (row.Row.LikenessId is not { Length: > 0 } likenessId)
        {
            return;
        }

        ModelConsentRow? settled;
        try
        {
            settled = _catalogue.Withdraw(likenessId);
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The store refused: the record still stands.
            Say("Consent was not withdrawn. Calletec could not save the withdrawal on this computer. Allow it to write to its data folder, then try again.");
            return;
        }

        if (settled is null)
        {
            // The record changed after it was read: show what the file says
            // now, then say why nothing happened.
            ListAgain();
            Say(WithdrawFoundNothing);
            return;
        }

        // Drop this likeness's kept voice, and try again to delete the
        // voices kept before.
        _voicesKept.RemoveAll(kept => string.Equals(kept.LikenessId, likenessId, StringComparison.Ordinal) || DeleteVoice(kept.LikenessId));
        var deleted = DeleteVoice(likenessId);
        if (!deleted)
        {
            // The model name is stored with the id so that the kept-voice line can name the model
            // after the row has changed.
            _voicesKept.Add((likenessId, row.ModelName));
        }

        // Clears any earlier outcome, leaving only the kept-voice lines, if any.
        Say(null);

        // The row shows the record as the withdrawal left it.
        row.Become(settled);
    }
}
