namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// The values <see cref="RenderCostMeasurement.Source"/> may take, kept here so
/// the migration's default and the code that names a real measurement can never
/// disagree about what a string means.
/// </summary>
public static class RenderCostSources
{
    /// <summary>Taken from the render clock itself.</summary>
    public const string Measured = "measured";
}
