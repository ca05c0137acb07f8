namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// What a first rented run spent just getting ready, measured while it ran.
/// </summary>
public sealed record RentedModelFetch(long Bytes, TimeSpan Duration, long BytesPerSecond)
{
    /// <summary>Whole minutes, rounded up.</summary>
    public int Minutes => (int)Math.Ceiling(Duration.TotalMinutes);

    /// <summary>Whole gigabytes, rounded to the nearest.</summary>
    public int Gigabytes => (int)Math.Round(Bytes / 1e9, MidpointRounding.AwayFromZero);

    /// <summary>Whole megabytes per second, rounded to the nearest.</summary>
    public int MegabytesPerSecond => (int)Math.Round(BytesPerSecond / 1e6, MidpointRounding.AwayFromZero);
}
