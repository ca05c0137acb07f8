/*
 * The paths a training command names: the dataset config, where versions are saved and under
 * what name; and, for a run taken up again, the saved state it continues from.
 */
namespace Calletec.Worker.Training;

public sealed record ArgvPaths(string DatasetConfig, string OutputDirectory, string OutputName);

public sealed record ResumePlan(string StateDirectory);
