/*
 * Keeps the provider keys in one file under the app-data settings folder, each value protected by
 * the platform's secret protector, so the file alone gives nothing away. Every read goes to the
 * file, so a key saved by another window is seen at once. A file that cannot be read or decrypted
 * reads as Unreadable; a value that decrypts but is no key reads as NotAKey.
 */
using System.Text;
using System.Text.Json;
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.RunPod;

public sealed class ProtectedProviderKeyStore : IProviderKeyStore
{
    /// <summary>The key file's name under the settings folder.</summary>
    public const string FileName = "provider-keys.json";

    /// <summary>
    /// RunPod keys are stored under their kind's name; the S3 key is split across these two
    /// entries, and the setup flag is protected like a key.
    /// </summary>
    private const string S3IdEntry = "ArtifactS3.Id";
    private const string S3SecretEntry = "ArtifactS3.Secret";
    private const string SetupEntry = "SetupComplete";

    private readonly string _path;
    private readonly ISecretProtector _protector;
    /// <summary>
    /// The lock covers only file access; decrypting happens outside it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// A null paths throws before Path.Combine runs.
    /// </summary>
    public ProtectedProviderKeyStore(IAppDataPaths paths, ISecretProtector protector)
        : this(Path.Combine((paths ?? throw new ArgumentNullException(nameof(paths))).Root, "settings", FileName), protector)
    {
    }

    public ProtectedProviderKeyStore(string path, ISecretProtector protector)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(protector);
        _path = path;
        _protector = protector;
    }

    /// <summary>
    /// Gives None when the entry is absent, unreadable, blank, or not a parseable RunPod key.
    /// </summary>
    public RunPodApiKey GetRunPod(ProviderKeyKind kind) =>
        Read(kind.ToString(), out var text) == ProviderKeyReadState.Present
        && RunPodApiKey.TryParse(text, out var key)
            ? key
            : RunPodApiKey.None;

    /// <summary>
    /// Both halves must be present, otherwise None; beyond being non-blank, the halves are not
    /// checked.
    /// </summary>
    public S3CompatibleKey GetS3() =>
        Read(S3IdEntry, out var id) == ProviderKeyReadState.Present
        && Read(S3SecretEntry, out var secret) == ProviderKeyReadState.Present
            ? new S3CompatibleKey(id, secret)
            : S3CompatibleKey.None;

    public ProviderKeyReadState ReadState(ProviderKeyKind kind)
    {
        if (kind == ProviderKeyKind.ArtifactS3)
        {
            var id = Read(S3IdEntry, out _);
            // The S3 state is the id's state unless that is Present, then the secret's: an id
            // present with no secret reads as Absent.
            return id != ProviderKeyReadState.Present ? id : Read(S3SecretEntry, out _);
        }

        var state = Read(kind.ToString(), out var text);
        // A RunPod entry that decrypts but does not parse reads as NotAKey.
        return state == ProviderKeyReadState.Present && !RunPodApiKey.TryParse(text, out _)
            ? ProviderKeyReadState.NotAKey
            : state;
    }

    public ProviderKeyPresence Presence(ProviderKeyKind kind)
    {
        var state = ReadState(kind);
        // A fingerprint is given only when the state is Present; an S3 key uses its ToString.
        var fingerprint = state != ProviderKeyReadState.Present
            ? string.Empty
            : kind == ProviderKeyKind.ArtifactS3 ? GetS3().ToString() : GetRunPod(kind).Fingerprint;
        return new ProviderKeyPresence(state, fingerprint);
    }

    /// <summary>
    /// Setup counts as complete only when the flag decrypts to exactly "true" and both the
    /// Provisioning and Restricted keys read as Present.
    /// </summary>
    public bool IsSetupComplete =>
        Read(SetupEntry, out var text) == ProviderKeyReadState.Present
        && string.Equals(text, "true", StringComparison.Ordinal)
        && ReadState(ProviderKeyKind.Provisioning) == ProviderKeyReadState.Present
        && ReadState(ProviderKeyKind.Restricted) == ProviderKeyReadState.Present;

    public bool Save(ProviderKeyKind kind, RunPodApiKey key)
    {
        // Rejects the S3 kind and an empty key; the S3 key has its own SaveS3.
        if (kind == ProviderKeyKind.ArtifactS3 || !key.HasValue)
            throw new ArgumentException("Only a RunPod API key of the account or run kind is saved here.", nameof(key));
        // A changed key has not been checked yet.
        return Write(entries =>
        {
            entries[kind.ToString()] = Protect(key.Reveal());
            entries.Remove(SetupEntry);
        });
    }

    public bool SaveS3(S3CompatibleKey key)
    {
        if (!key.HasValue)
            throw new ArgumentException("Both halves of the S3 key are needed.", nameof(key));
        return Write(entries =>
        {
            // Both halves are trimmed before protecting, so stored values carry no surrounding
            // whitespace.
            entries[S3IdEntry] = Protect(key.AccessKeyId!.Trim());
            entries[S3SecretEntry] = Protect(key.SecretAccessKey!.Trim());
        });
    }

    public bool MarkSetupComplete(bool complete) =>
        Write(entries =>
        {
            if (complete)
                entries[SetupEntry] = Protect("true");
            else
                entries.Remove(SetupEntry);
        });

    /// <summary>
    /// The write result is discarded. Removing a RunPod key also clears the setup flag; removing
    /// the S3 key does not.
    /// </summary>
    public void Remove(ProviderKeyKind kind) =>
        Write(entries =>
        {
            if (kind == ProviderKeyKind.ArtifactS3)
            {
                entries.Remove(S3IdEntry);
                entries.Remove(S3SecretEntry);
            }
            else
            {
                entries.Remove(kind.ToString());
                entries.Remove(SetupEntry);
            }
        });

    private ProviderKeyReadState Read(string entry, out string? text)
    {
        text = null;
        Dictionary<string, string>? entries;
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                    return ProviderKeyReadState.Absent;
                // A file holding the JSON literal null deserializes to null, which is handled
                // below as Absent.
                entries = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return ProviderKeyReadState.Unreadable;
            }
        }

        if (entries is null || !entries.TryGetValue(entry, out var stored))
            return ProviderKeyReadState.Absent;
        try
        {
            // A stored value is the Base64 of the protected UTF-8 bytes; bad Base64 or a failed
            // unprotect reads as Unreadable.
            text = Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(stored)));
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return ProviderKeyReadState.Unreadable;
        }

        // Text that decrypts to blank or whitespace is NotAKey.
        return string.IsNullOrWhiteSpace(text) ? ProviderKeyReadState.NotAKey : ProviderKeyReadState.Present;
    }

    private string Protect(string value) =>
        Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(value)));

    private bool Write(Action<Dictionary<string, string>> change)
    {
        lock (_gate)
        {
            try
            {
                // The existing entries are loaded first so other keys survive. If that file is not
                // valid JSON, the JsonException makes Write return false, so a damaged file is
                // never overwritten.
                var entries = File.Exists(_path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new()
                    : new Dictionary<string, string>();
                change(entries);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temporary = _path + ".tmp";
                // Serialized to a sibling .tmp file and then moved over the original, so readers
                // in other windows never see a half-written file.
                File.WriteAllText(temporary, JsonSerializer.Serialize(entries));
                File.Move(temporary, _path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return false;
            }
        }
    }
}
