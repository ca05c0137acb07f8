/*
 * A likeness's lifecycle as an immutable value: Draft, then Attested once consent is sealed, then
 * Trained, and finally Retired. Each transition returns the next lifecycle with the ceremony the
 * step calls for (None where it calls for none); a step from the wrong state throws.
 */
namespace Calletec.Core.Lifecycle;

/// <summary>The result of one transition: the lifecycle after it and the ceremony to hold.</summary>
public sealed record LikenessStep(LikenessLifecycle Lifecycle, LikenessCeremony Ceremony);

/// <summary>Where a likeness stands.</summary>
public sealed record LikenessLifecycle
{
    private LikenessLifecycle(LikenessState state, bool discarded = false)
    {
        State = state;
        IsDiscarded = discarded;
    }

    public LikenessState State { get; }

    /// <summary>Whether the draft was thrown away before it was attested.</summary>
    public bool IsDiscarded { get; }

    public static LikenessLifecycle NewDraft() => new(LikenessState.Draft);

    /// <summary>Consent sealed: Draft to Attested, with the consent-seal ceremony.</summary>
    public LikenessStep Attest() => Step(LikenessState.Draft, LikenessState.Attested, LikenessCeremony.ConsentSeal);

    /// <summary>Training finished: Attested to Trained, with the crown.</summary>
    public LikenessStep Train() => Step(LikenessState.Attested, LikenessState.Trained, LikenessCeremony.Crown);

    /// <summary>Retired from any state but Retired, with the retirement ceremony.</summary>
    public LikenessStep Retire()
    {
        if (State == LikenessState.Retired)
            throw new InvalidOperationException("The likeness is already retired.");
        return new(new LikenessLifecycle(LikenessState.Retired), LikenessCeremony.Retirement);
    }

    /// <summary>Throws the draft away; only a draft can be discarded, with no ceremony.</summary>
    public LikenessStep DiscardDraft()
    {
        if (State != LikenessState.Draft)
            throw new InvalidOperationException($"Only a draft can be discarded; this likeness is {State}.");
        return new(new LikenessLifecycle(LikenessState.Draft, discarded: true), LikenessCeremony.None);
    }

    private LikenessStep Step(LikenessState from, LikenessState to, LikenessCeremony ceremony)
    {
        if (State != from || IsDiscarded)
            throw new InvalidOperationException($"A likeness that is {State} cannot become {to}.");
        return new(new LikenessLifecycle(to), ceremony);
    }
}
