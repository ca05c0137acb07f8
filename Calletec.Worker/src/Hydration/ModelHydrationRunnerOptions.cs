/*
 * Holds two optional settings for the model cache root: a fixed path and a function that returns
 * one.
 */
namespace Calletec.Worker.Hydration;

/// <summary>Where hydrated models are cached.</summary>
public sealed class ModelHydrationRunnerOptions
{
    public string? ModelsRoot { get; init; }

    public Func<string>? ModelsRootForJob { get; init; }
}
