/*
 * Holds the resolver's settings: runtime root, uv command and per-component dev interpreters.
 */
using Calletec.Runtime.Manifest;

namespace Calletec.Runtime.Resolution;

public sealed class RuntimeOptions
{
    /// <summary>
    /// Must be set, since the empty default makes resolving throw.
    /// </summary>
    public string RuntimeRoot { get; init; } = string.Empty;

    public string UvExecutable { get; init; } = "uv";

    /// <summary>
    /// A non-blank entry switches that component's resolution to dev mode.
    /// </summary>
    public IReadOnlyDictionary<RuntimeComponent, string> DevInterpreters { get; init; }
        = new Dictionary<RuntimeComponent, string>();
}
