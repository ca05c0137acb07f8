/*
 * Produces a per-machine fingerprint: a lowercase SHA-256 hex string over a versioned prefix and
 * an identity source, computed once on the first read of Current. The source is chosen in this
 * order. An existing generated bind from HostBindIdentityStore comes first. Next is the host
 * machine id, whose digest is also remembered in a file. After that, and only when the id read
 * failed, comes that remembered digest. Last is a newly generated bind. The constructor chain only
 * adapts the reader, so a simple reader's null means absence while the production reader can also
 * report failure.
 */
using System.IO;
using System.Security.Cryptography;

using Calletec.Core.Licensing;
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// Derives the Linux machine fingerprint from the host's <c>machine-id</c>, bound under the home
/// resolved through <see cref="IAppDataPaths"/>. An already generated
/// <see cref="HostBindIdentityStore">bind</see> wins; otherwise the host id is digested and the
/// result remembered beside it. A read that failed outright reuses the remembered fingerprint
/// rather than rebinding, while an absent id falls back to a generated bind.
/// </summary>
public sealed class LinuxMachineFingerprint : IMachineFingerprint
{
    /// <summary>
    /// Part of every digested payload, so changing it changes every fingerprint this class
    /// produces.
    /// </summary>
    private const string DomainPrefix = "Calletec.Machine.v1";
    private readonly Lazy<string> _current;

    /// <summary>
    /// The file under the licensing folder that remembers a fingerprint derived from host evidence,
    /// reused when a later read of that evidence fails.
    /// </summary>
    internal const string MachineBindFileName = "machine-id-bind.txt";

    /// <summary>
    /// Reads the host evidence through <see cref="LinuxHostIdentity"/>.
    /// </summary>
    /// <param name="paths">The Calletec-owned home that roots the bind.</param>
    public LinuxMachineFingerprint(IAppDataPaths paths) : this(paths, LinuxHostIdentity.ReadMachineId)
    {
    }

    /// <summary>A seam whose reader returns <see langword="null"/> for a missing id, read as absence.</summary>
    internal LinuxMachineFingerprint(IAppDataPaths paths, Func<string?> tryReadHostId)
        : this(paths, ReadingNullAsAbsent(tryReadHostId))
    {
    }

    /// <summary>The seam the production composition exercises: detection surfaces a failed read apart from absence.</summary>
    internal LinuxMachineFingerprint(IAppDataPaths paths, Func<MachineIdRead> readHostId)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(readHostId);
        // All file and host reads are deferred until Current is first read. The default
        // thread-safe Lazy runs Compute at most once per instance, and an exception it throws is
        // cached and rethrown on every later read.
        _current = new Lazy<string>(() => Compute(paths, readHostId));
    }

    /// <inheritdoc />
    public string Current => _current.Value;

    private static Func<MachineIdRead> ReadingNullAsAbsent(Func<string?> tryReadHostId)
    {
        ArgumentNullException.ThrowIfNull(tryReadHostId);
        return () =>
        {
            var id = tryReadHostId();
            // A null from the simple reader cannot signal failure, so readers wrapped here never
            // reach the remembered-fingerprint branch in Compute.
            return id is null ? MachineIdRead.Absent : MachineIdRead.Of(id);
        };
    }

    private static string Compute(IAppDataPaths paths, Func<MachineIdRead> readHostId)
    {
        var store = new HostBindIdentityStore(paths);
        var bind = store.TryReadExisting();
        // A generated bind, once present, takes precedence even over a readable host id, so a
        // machine that fell back once keeps that fingerprint.
        if (bind is not null)
        {
            return Digest(bind);
        }

        var rememberPath = Path.Combine(paths.Root, "licensing", MachineBindFileName);
        var host = readHostId();
        if (host.Id is { } hostId)
        {
            // The digest of a readable host id is returned and remembered, so that a later failed
            // read can reuse it.
            var fingerprint = Digest(hostId);
            Remember(rememberPath, fingerprint);
            return fingerprint;
        }

        // A failed read is not absence: a fingerprint remembered from earlier host evidence is
        // reused rather than falling through to a freshly generated bind. With nothing remembered,
        // or for a believed absence, the generated bind applies.
        if (host.Unreadable && ReadRemembered(rememberPath) is { } remembered)
        {
            return remembered;
        }

        return Digest(store.GetOrCreate());
    }

    private static string Digest(string source)
    {
        // For example, source "abc" hashes the UTF-8 bytes of "Calletec.Machine.v1|abc". The
        // 32-byte hash becomes 64 lowercase hex characters, exactly the form ReadRemembered
        // accepts.
        var payload = System.Text.Encoding.UTF8.GetBytes($"{DomainPrefix}|{source}");
        return Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
    }

    private static void Remember(string path, string fingerprint)
    {
        // The write is skipped when the file already holds the same fingerprint, so repeated runs
        // on an unchanged machine leave it untouched.
        if (ReadRemembered(path) is { } existing && string.Equals(existing, fingerprint, StringComparison.Ordinal))
        {
            return;
        }

        AtomicTextFile.TryReplace(path, fingerprint);
    }

    private static string? ReadRemembered(string path)
    {
        var read = AtomicTextFile.TryRead(path);
        var text = read.Outcome is RecordReadOutcome.Read ? read.Text?.Trim() : null;
        // Only a successful read of exactly 64 lowercase hex digits after trimming is accepted. A
        // missing file, an uppercase digest or any other text all count as nothing remembered.
        return text is { Length: 64 } && text.All(char.IsAsciiHexDigitLower) ? text : null;
    }

    /// <summary>
    /// What reading the host's machine id yields: its text, a believed absence, or a read that
    /// failed outright.
    /// </summary>
    /// <param name="Id">The id text, or <see langword="null"/> when absent or unreadable.</param>
    /// <param name="Unreadable">True for a read that failed outright.</param>
    internal readonly record struct MachineIdRead(string? Id, bool Unreadable)
    {
        /// <summary>No id was found.</summary>
        public static MachineIdRead Absent => new(null, Unreadable: false);

        /// <summary>An id file exists but could not be read.</summary>
        public static MachineIdRead Failed => new(null, Unreadable: true);

        /// <summary>A successful read of the id text.</summary>
        public static MachineIdRead Of(string id) => new(id, Unreadable: false);
    }
}
