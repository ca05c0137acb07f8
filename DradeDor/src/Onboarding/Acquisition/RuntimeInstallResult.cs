namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// The outcome of a runtime install: whether it succeeded, the error when it did not,
/// and the path of its record.
/// </summary>
public sealed record RuntimeInstallResult(bool Succeeded, string? Error, string? RecordPath = null);
