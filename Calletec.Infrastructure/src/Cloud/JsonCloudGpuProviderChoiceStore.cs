/*
 * Keeps the chosen cloud GPU supplier in settings/cloud-gpu-provider.json under the app data root
 * and remembers it in memory. Every read or write takes one lock, first calls EnsureCurrent to
 * reload the file if it has changed, and reports the choice through EffectivePick, which hides a
 * Hostinger choice while Hostinger is not connected. Writes must pass CanSelect and go through
 * AtomicTextFile.TryReplace, and memory is updated only after that. Changed is raised after the
 * lock is released, and only when the effective supplier differs.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Persistent nullable supplier selection for cloud GPU work.
/// </summary>
public sealed class JsonCloudGpuProviderChoiceStore : ICloudGpuProviderChoiceStore
{
    const string FileName = "cloud-gpu-provider.json";

    readonly IAppDataPaths _paths;
    readonly IHostingerOAuthTokenStore _hostingerTokens;
    readonly IHostingerRemoteWithdrawStore? _withdraw;
    readonly IHostingerCredentialStore? _credentials;

    /// <summary>
    /// The stored choice as last read or written; it can hold hostinger while disconnected, because
    /// EffectivePick does the filtering.
    /// </summary>
    string? _selected;

    /// <summary>
    /// The file generation the remembered value was read from or written as.
    /// </summary>
    FileStampCache _readFrom;

    // Guards the remembered choice and the file.
    readonly Lock _gate = new();

    /// <summary>
    /// When withdraw or credentials is null, CanSelect skips that check.
    /// </summary>
    public JsonCloudGpuProviderChoiceStore(
        IAppDataPaths paths,
        IHostingerOAuthTokenStore hostingerTokens,
        IHostingerRemoteWithdrawStore? withdraw = null,
        IHostingerCredentialStore? credentials = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(hostingerTokens);
        _paths = paths;
        _hostingerTokens = hostingerTokens;
        _withdraw = withdraw;
        _credentials = credentials;
    }

    public string? SelectedProviderId
    {
        get
        {
            using (_gate.EnterScope())
            {
                EnsureCurrent();
                return EffectivePick();
            }
        }
        // The setter discards the result, so a refused value is dropped without notice.
        set => TrySetSelectedProviderId(value);
    }

    /// <summary>
    /// Raised when a write changes the effective supplier.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>Reads, checks and writes the choice under one holding of the
    /// gate; returns whether the choice landed.</summary>
    public bool TrySetSelectedProviderId(string? providerId)
    {
        bool changed;
        bool wrote;
        using (_gate.EnterScope())
        {
            EnsureCurrent();
            // Whitespace and runpod become null and other ids are trimmed; for example, "
            // hostinger " becomes hostinger.
            string? next = Normalize(providerId);
            // A cleared choice reaches CanSelect as an empty string, which it always accepts, so
            // clearing is never refused here.
            if (!CanSelect(next ?? string.Empty))
            {
                return false;
            }
            // The file was read and already holds this choice.
            if (_readFrom.Holds && string.Equals(_selected, next, StringComparison.Ordinal))
            {
                return true;
            }
            // Comparing effective picks before and after the save means a failed save leaves
            // _selected as it was and reports no change.
            string? before = EffectivePick();
            wrote = TrySave(next);
            changed = !string.Equals(before, EffectivePick(), StringComparison.Ordinal);
        }
        RaiseChangedWhen(changed);
        // Returns whether the file took the write, which can be true even when the effective
        // supplier stayed the same.
        return wrote;
    }

    /// <summary>Whether the provider may be chosen; an empty value (no
    /// supplier) always may.</summary>
    public bool CanSelect(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId)) return true;
        // The ordinal comparisons are case-sensitive and nothing is trimmed here, so a value such
        // as " hostinger" passed in directly falls through to the final refusal.
        if (providerId == "runpod") return false;
        if (providerId == "hostinger")
        {
            // Withdrawn Hostinger access cannot be chosen again.
            if (_withdraw?.IsWithdrawn == true) return false;
            // An id that is refused here stays stored and readable once the connection returns,
            // because EffectivePick only hides it.
            if (!_hostingerTokens.IsConnected) return false;
            // Setup must be complete when a credential store is present.
            return _credentials?.IsSetupComplete ?? true;
        }
        // Every id other than none and hostinger is refused.
        return false;
    }

    /// <summary>
    /// Forgets the supplier only if the stored choice is Hostinger.
    /// </summary>
    public void ClearHostingerSelection()
    {
        bool changed;
        using (_gate.EnterScope())
        {
            EnsureCurrent();
            // Checks the stored value, not the effective one, so a Hostinger choice is also
            // cleared while Hostinger is disconnected.
            if (!string.Equals(_selected, "hostinger", StringComparison.Ordinal))
            {
                return;
            }
            // The save result is ignored; if the write fails, _selected keeps hostinger.
            TrySave(null);
            changed = EffectivePick() != "hostinger";
        }
        RaiseChangedWhen(changed);
    }

    /// <summary>
    /// Raised outside the gate. A listener that throws is logged rather
    /// than failing the caller.
    /// </summary>
    void RaiseChangedWhen(bool changed)
    {
        // Copying the delegate first means subscriptions that change during the loop do not alter
        // this round of calls.
        EventHandler? handler = Changed;
        if (!changed || handler is null)
        {
            return;
        }
        // Each listener is called on its own, so one that throws does not stop the others.
        foreach (EventHandler invocation in handler.GetInvocationList().Cast<EventHandler>())
        {
            try
            {
                invocation(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "cloud GPU supplier: a listener of a change that landed failed: {0}: {1}",
                    ex.GetType().Name, ex.Message);
            }
        }
    }

    string? EffectivePick()
    {
        // The stored hostinger is kept rather than cleared, so reconnecting makes it the effective
        // choice again without a new write.
        if (string.Equals(_selected, "hostinger", StringComparison.Ordinal)
            && !_hostingerTokens.IsConnected)
        {
            return null;
        }
        return _selected;
    }

    /// <summary>
    /// The path is Root/settings/cloud-gpu-provider.json, built again on every call.
    /// </summary>
    public string FilePath() => Path.Combine(_paths.Root, "settings", FileName);

    void EnsureCurrent()
    {
        string path = FilePath();
        // When _readFrom.StillDescribes the path, the remembered value is used and the file is not
        // read.
        if (_readFrom.StillDescribes(path))
        {
            return;
        }
        RecordRead read = AtomicTextFile.TryRead(path);
        // A failed read knows nothing, so the current memory stands and the
        // next call asks again.
        if (read.Outcome is RecordReadOutcome.Failed)
        {
            return;
        }
        // _selected is replaced only when _readFrom.Took accepts the read; any outcome other than
        // Read, for example a missing file, sets it to null.
        if (_readFrom.Took(read))
        {
            _selected = read.Outcome == RecordReadOutcome.Read ? Parse(read.Text) : null;
        }
    }

    static string? Normalize(string? providerId)
        => string.IsNullOrWhiteSpace(providerId) || providerId == "runpod"
            ? null
            : providerId.Trim();

    /// <summary>
    /// Malformed JSON or a blank id gives null; a value that is read is only trimmed, and it is not
    /// checked with CanSelect or Normalize.
    /// </summary>
    static string? Parse(string text)
    {
        try
        {
            CloudGpuProviderChoicePersisted? persisted = JsonSerializer.Deserialize(text,
                InfrastructureJsonContext.Default.CloudGpuProviderChoicePersisted);
            return string.IsNullOrWhiteSpace(persisted?.SelectedProviderId)
                ? null
                : persisted.SelectedProviderId.Trim();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes the choice; the remembered value changes only after
    /// the file accepts it. The caller holds the gate.</summary>
    bool TrySave(string? selected)
    {
        // Serialises through the source-generated InfrastructureJsonContext, with null written
        // when there is no supplier.
        string json = JsonSerializer.Serialize(
            new CloudGpuProviderChoicePersisted(selected),
            InfrastructureJsonContext.Default.CloudGpuProviderChoicePersisted);
        // If the replace fails, memory and _readFrom are left alone, so the next EnsureCurrent
        // still judges the file on its own.
        if (!AtomicTextFile.TryReplace(FilePath(), json))
        {
            return false;
        }
        _selected = selected;
        // _readFrom receives the path and the written text, keeping the file stamp in step with
        // the new _selected.
        _readFrom.Wrote(FilePath(), json);
        return true;
    }

    /// <summary>
    /// The whole file is a JSON object with a single SelectedProviderId property.
    /// </summary>
    internal sealed record CloudGpuProviderChoicePersisted(string? SelectedProviderId);
}
