/*
 * Offers the folder choice to the UI. PickAsync shows the picker, ChooseAsync picks and commits,
 * Choose commits a given folder, and Preview gives the same answer without writing anything.
 * Choose and Preview both let WhereAPickedFolderKeepsWork redirect the folder first and then ask
 * DataRootChoice.Evaluate. Only Choose goes on to TryPersist. On any refusal the result reports
 * the current root, or an empty string when none is set.
 */
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>Holds a caller to the same rules wherever one is asked for.</summary>
public sealed class DataRootLocation(
  IFolderPicker picker,
  IDataRootStore store,
  IHardlinkProbe hardlinks,
  IAppInstallLocation appLocation) : IDataRootLocation
{
  public const string PickerTitle = "Choose where Calletec keeps its work";

  private readonly IFolderPicker _picker = picker ?? throw new ArgumentNullException(nameof(picker));
  private readonly IDataRootStore _store = store ?? throw new ArgumentNullException(nameof(store));
  private readonly IHardlinkProbe _hardlinks = hardlinks ?? throw new ArgumentNullException(nameof(hardlinks));
  private readonly IAppInstallLocation _appLocation = appLocation ?? throw new ArgumentNullException(nameof(appLocation));

  /// <summary>
  /// Null until a root has been committed.
  /// </summary>
  public string? Current => _store.Current?.Root;

  public DataRootLocationResult Choose(string folder)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(folder);
    // Passing the current root means re-picking it skips the subfolder redirect.
    var (worked, alreadyTaken) = DataRootChoice.WhereAPickedFolderKeepsWork(folder, _store.Current?.Root);
    folder = worked;
    if (alreadyTaken is not null)
      return new DataRootLocationResult(false, _store.Current?.Root ?? string.Empty, alreadyTaken);
    var standing = _store.Current?.Root ?? string.Empty;
    var (layout, refusal) = DataRootChoice.Evaluate(folder, _store, _hardlinks, _appLocation);
    if (refusal is not null)
      return new DataRootLocationResult(false, standing, refusal);
    // The layout is non-null here because Evaluate returns one whenever its refusal is null.
    var accessRefusal = DataRootChoice.TryPersist(layout!, _store);
    return accessRefusal is null
      ? new DataRootLocationResult(true, layout!.Root)
      : new DataRootLocationResult(false, standing, accessRefusal);
  }

  public async Task<DataRootLocationResult?> ChooseAsync(CancellationToken cancellationToken = default)
  {
    var folder = await PickAsync(cancellationToken);
    // A cancelled or blank pick gives null rather than a refusal.
    return string.IsNullOrWhiteSpace(folder) ? null : Choose(folder);
  }

  public Task<string?> PickAsync(CancellationToken cancellationToken = default) =>
    _picker.PickFolderAsync(PickerTitle, cancellationToken);

  /// <remarks>
  ///   Mutates nothing: the same refusal checks as Choose, answered before anything is
  ///   persisted.
  /// </remarks>
  public DataRootLocationResult Preview(string folder)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(folder);
    var (worked, alreadyTaken) = DataRootChoice.WhereAPickedFolderKeepsWork(folder, _store.Current?.Root);
    folder = worked;
    if (alreadyTaken is not null)
      return new DataRootLocationResult(false, _store.Current?.Root ?? string.Empty, alreadyTaken);
    var standing = _store.Current?.Root ?? string.Empty;
    var (layout, refusal) = DataRootChoice.Evaluate(folder, _store, _hardlinks, _appLocation);
    return refusal is null && layout is not null
      ? new DataRootLocationResult(true, layout.Root)
      : new DataRootLocationResult(false, standing, refusal);
  }
}
