/*
 * The owner's ask for a local training run, with the agreement and age-confirmed photographs it was
 * asked under, carried from the New likeness screen to the flow that starts the run. The work
 * shell opens Training when a run is asked for.
 */
using Calletec.Infrastructure.Transport;

namespace DradeDor.Navigation;

/// <summary>The owner's ask for a local training run.</summary>
public interface IRunAsked
{
    /// <summary>True once a run has been asked for and not withdrawn.</summary>
    bool IsAsked { get; }

    /// <summary>The agreement the run was asked under; null when none was carried.</summary>
    TrainingAgreement? Agreement { get; }

    /// <summary>The photographs whose age the owner confirmed; null when none were.</summary>
    IReadOnlySet<string>? AgeConfirmedPhotographs { get; }

    /// <summary>Raised when a run is asked for or the ask is withdrawn.</summary>
    event EventHandler? Changed;

    /// <summary>Asks for a run.</summary>
    void Ask(TrainingAgreement? agreement, IReadOnlySet<string>? ageConfirmed);

    /// <summary>Withdraws the ask.</summary>
    void Withdraw();
}

/// <summary>The one ask for a run this window keeps.</summary>
public sealed class RunAsked : IRunAsked
{
    public bool IsAsked { get; private set; }

    public TrainingAgreement? Agreement { get; private set; }

    public IReadOnlySet<string>? AgeConfirmedPhotographs { get; private set; }

    public event EventHandler? Changed;

    public void Ask(TrainingAgreement? agreement, IReadOnlySet<string>? ageConfirmed)
    {
        IsAsked = true;
        Agreement = agreement;
        AgeConfirmedPhotographs = ageConfirmed;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Withdraw()
    {
        if (!IsAsked) return;
        IsAsked = false;
        Agreement = null;
        AgeConfirmedPhotographs = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
