/*
 * The technical record: plain-text files, one per event worth keeping, in one folder under the app
 * data root, beside the crash reports and the startup log. Each file opens with a short header
 * (kind and the UTC time it was recorded), a blank line, then the lines the caller gave.
 */
using System.Globalization;
using System.Text;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Diagnostics;

/// <summary>Keeps the technical detail behind a plain sentence the owner was shown.</summary>
public interface ITechnicalRecord
{
    /// <summary>The folder the records are written to.</summary>
    string FolderPath { get; }

    /// <summary>
    /// Writes one record of <paramref name="kind"/> holding <paramref name="lines"/>; returns its
    /// path, or null when it could not be written.
    /// </summary>
    string? Write(string kind, IReadOnlyList<string> lines);
}

/// <summary>The <see cref="ITechnicalRecord"/> kept in files under the app data root.</summary>
public sealed class TechnicalRecord : ITechnicalRecord
{
    /// <summary>The folder's name under the data root.</summary>
    internal const string FolderName = "logs";

    internal const string RecordedPrefix = "Recorded (UTC): ";

    private readonly TimeProvider _clock;

    public TechnicalRecord(IAppDataPaths paths, TimeProvider? clock = null)
        : this(FolderFor(paths), clock)
    {
    }

    internal TechnicalRecord(string folder, TimeProvider? clock)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        FolderPath = folder;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The record folder for a data root; crash reports and the startup log live there too.</summary>
    public static string FolderFor(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return FolderFor(paths.Root);
    }

    /// <summary>The record folder under <paramref name="root"/>.</summary>
    public static string FolderFor(string root) => Path.Combine(root, FolderName);

    public string FolderPath { get; }

    public string? Write(string kind, IReadOnlyList<string> lines)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentNullException.ThrowIfNull(lines);
        var now = _clock.GetUtcNow();
        var text = new StringBuilder()
            .Append("Calletec technical record").Append('\n')
            .Append("Kind: ").Append(kind).Append('\n')
            .Append(RecordedPrefix).Append(now.ToString("o", CultureInfo.InvariantCulture)).Append('\n')
            .Append('\n');
        foreach (var line in lines)
        {
            text.Append(line).Append('\n');
        }
        try
        {
            Directory.CreateDirectory(FolderPath);
            var path = Path.Combine(FolderPath, FileNameFor(kind, now));
            File.WriteAllText(path, text.ToString());
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Names sort by time within a kind: <c>kind-yyyyMMddTHHmmssfffZ-xxxx.log</c>.
    /// </summary>
    internal static string FileNameFor(string kind, DateTimeOffset at)
        => string.Create(CultureInfo.InvariantCulture,
            $"{kind}-{at.UtcDateTime:yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid().ToString("N")[..4]}.log");
}
