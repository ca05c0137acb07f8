/*
 * What an inspection of a provisioned environment found: the interpreter's version, the installed
 * distributions by name, and the stamp the recorder wrote there (null when none was written).
 */
namespace Calletec.Runtime.Provisioning;

public sealed record InstalledEnvironment(
    string PythonVersion,
    IReadOnlyDictionary<string, string> Packages,
    string? RecordedManifestDigest);
