/*
 * Gives each runtime component the lowercase name that spells its environment and scripts folders.
 */
using Calletec.Runtime.Manifest;

namespace Calletec.Runtime.Resolution;

public static class RuntimeComponentExtensions
{
    /// <summary>
    /// An undefined enum value throws rather than naming a folder.
    /// </summary>
    public static string WireName(this RuntimeComponent component) => component switch
    {
        RuntimeComponent.Backend => "backend",
        RuntimeComponent.Training => "training",
        RuntimeComponent.Inference => "inference",
        RuntimeComponent.Voice => "voice",
        _ => throw new ArgumentOutOfRangeException(nameof(component), component, "Unknown runtime component.")
    };
}
