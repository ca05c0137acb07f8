using Calletec.Runtime.Manifest;

namespace Calletec.Runtime.Resolution;

public sealed record ResolvedEnvironment(
    RuntimeComponent Component,
    string InterpreterPath,
    string EnvironmentDirectory,
    IReadOnlyDictionary<string, string> EnvironmentVariables,
    bool IsDevMode,
    /// <summary>
    /// The runtime root's directory for the component's placed scripts &#8212; null for a component
    /// without any. A dev-mode interpreter's environment is not the folder spelled from the root,
    /// so the precheck asks for this instead of deriving the location from the interpreter's path.
    /// </summary>
    string? ScriptsDirectory = null);
