/*
 * The states of a likeness, and a separate list of named ceremonies that starts at None.
 */
namespace Calletec.Core.Lifecycle;

public enum LikenessCeremony
{
    None,
    ConsentSeal,
    Crown,
    FirstSceneTick,
    Retirement,
}

public enum LikenessState
{
    Draft,
    Attested,
    Trained,
    Retired,
}
