/*
 * Job kind names for photograph and model hydration, plus the forKind parameter key used by model
 * hydration requests.
 */
namespace Calletec.Worker.Hydration;

public static class PhotographHydrationJobKinds
{
    public const string Hydrate = "photographs-hydrate";
}

public static class ModelHydrationJobKinds
{
    public const string Hydrate = "models-hydrate";
}

public static class ModelHydrationParameters
{
    public const string ForKind = "forKind";
}
