/*
 * The stamp a training run's output name carries, minted from when the run began, so two runs of
 * one likeness never share state folders: the base name, an underscore and the stamp
 * ("ann_20261218T121314Z"). IsMintedStamp accepts exactly the minted form.
 */
namespace Calletec.Core.Training;

public static class TrainingRunStamp
{
    private const string Format = "yyyyMMdd'T'HHmmss'Z'";

    /// <summary>The stamp for a run begun at the given time, in UTC to the second.</summary>
    public static string Mint(DateTimeOffset begunUtc)
        => begunUtc.UtcDateTime.ToString(Format, CultureInfo.InvariantCulture);

    /// <summary>Whether the text is a stamp <see cref="Mint"/> could have made.</summary>
    public static bool IsMintedStamp(ReadOnlySpan<char> stamp)
        => stamp.Length == 16
           && DateTime.TryParseExact(stamp, Format, CultureInfo.InvariantCulture,
               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out _);

    public static bool IsMintedStamp(string? stamp) => stamp is not null && IsMintedStamp(stamp.AsSpan());
}
