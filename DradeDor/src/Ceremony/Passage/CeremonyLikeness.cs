/*
 * Holds the likeness lifecycle the passage advances: a completed training moves Attested to
 * Trained with the crown (a replay of an earned crown answers the crown again), and an accepted
 * first scene of a trained likeness answers the first-scene tick. The name is the identity
 * store's current one. Each ceremony is written to the ceremony store, when there is one, under
 * the current likeness's id.
 */
using Calletec.Core.Lifecycle;
using DradeDor.Likeness;

namespace DradeDor.Ceremony.Passage;

public sealed class CeremonyLikeness : ICeremonyLikeness
{
    private readonly ILikenessIdentityStore? _identities;
    private readonly ILikenessCeremonyStore? _ceremonies;
    private readonly object _gate = new();
    private LikenessLifecycle _lifecycle;

    public CeremonyLikeness(
        LikenessLifecycle lifecycle,
        ILikenessIdentityStore? identities = null,
        ILikenessCeremonyStore? ceremonies = null)
    {
        ArgumentNullException.ThrowIfNull(lifecycle);
        _lifecycle = lifecycle;
        _identities = identities;
        _ceremonies = ceremonies;
    }

    public LikenessLifecycle Lifecycle
    {
        get { lock (_gate) return _lifecycle; }
    }

    public string Name => _identities?.Current?.Name ?? string.Empty;

    public LikenessCeremony Render()
    {
        lock (_gate)
        {
            if (_lifecycle.State != LikenessState.Trained)
            {
                return LikenessCeremony.None;
            }
        }
        Remember(LikenessCeremony.FirstSceneTick);
        return LikenessCeremony.FirstSceneTick;
    }

    public LikenessCeremony CompletePassage(bool trained)
    {
        if (!trained)
        {
            return LikenessCeremony.None;
        }
        lock (_gate)
        {
            switch (_lifecycle.State)
            {
                case LikenessState.Trained:
                    break;
                case LikenessState.Attested when !_lifecycle.IsDiscarded:
                    _lifecycle = _lifecycle.Train().Lifecycle;
                    break;
                default:
                    return LikenessCeremony.None;
            }
        }
        Remember(LikenessCeremony.Crown);
        return LikenessCeremony.Crown;
    }

    private void Remember(LikenessCeremony ceremony)
    {
        if (_ceremonies is null || _identities?.Current?.Id is not { Length: > 0 } id)
        {
            return;
        }
        _ceremonies.Record(id, ceremony);
    }
}
