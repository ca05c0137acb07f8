/*
 * How long a render session's store is kept once frames stop: until Calletec closes (the
 * default), until the user deletes it, or for a quiet period after the last frame. It is saved as
 * one short text ("close", "deleted" or a number of minutes) and read back with TryParse.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Calletec.Infrastructure.RunPod;

public sealed record RenderStoreLife
{
    private RenderStoreLife(bool untilDeleted, TimeSpan? quietPeriod)
    {
        IsUntilDeleted = untilDeleted;
        QuietPeriod = quietPeriod;
    }

    /// <summary>Kept while Calletec runs and deleted when it closes.</summary>
    public static RenderStoreLife UntilCalletecCloses { get; } = new(false, null);

    /// <summary>Kept until the user deletes it.</summary>
    public static RenderStoreLife UntilDeleted { get; } = new(true, null);

    /// <summary>Kept until this long has passed with no frame.</summary>
    public static RenderStoreLife AfterQuiet(TimeSpan quietPeriod)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(quietPeriod, TimeSpan.Zero);
        return new(false, quietPeriod);
    }

    public bool IsUntilDeleted { get; }

    /// <summary>The quiet period after the last frame; null for the two lives that are not timed.</summary>
    public TimeSpan? QuietPeriod { get; }

    /// <summary>The text the life is saved as.</summary>
    public string Persisted =>
        IsUntilDeleted ? "deleted"
        : QuietPeriod is { } quiet ? ((int)Math.Round(quiet.TotalMinutes)).ToString(CultureInfo.InvariantCulture)
        : "close";

    public static bool TryParse(string? text, [NotNullWhen(true)] out RenderStoreLife? life)
    {
        life = text?.Trim() switch
        {
            "close" => UntilCalletecCloses,
            "deleted" => UntilDeleted,
            { } minutes when int.TryParse(minutes, NumberStyles.None, CultureInfo.InvariantCulture, out var m) && m > 0
                => AfterQuiet(TimeSpan.FromMinutes(m)),
            _ => null,
        };
        return life is not null;
    }
}
