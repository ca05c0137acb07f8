/*
 * Wires a licence entitlement gate with an empty in-memory store, a verifier that throws if
 * called, and a fixed clock and machine id. It then attaches the watch to a work shell with one
 * tab in each list. With no licence stored, RepairAll is locked. The watch's ShowPass command is
 * expected to switch the shell to its pass tab.
 */
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Licensing.Features;
using Calletec.Core.Licensing.Keygen;
using Calletec.Infrastructure.Licensing;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Sections.Home;
using DradeDor.Sections.Work;

namespace DradeDor.Tests.Work;

/// <summary>Behind the licence check: a locked feature's "See your pass" opens the shell's pass tab.</summary>
public sealed class WorkShellPassTests
{
    private sealed class NoLicenceToVerify : ILicenceVerifier
    {
        public LicenceVerification Verify(KeygenLicenceFile file, string machineFingerprint, DateTimeOffset nowUtc) =>
            throw new InvalidOperationException("no licence to verify");
    }

    private sealed class Clock : ITrustedClock
    {
        public DateTimeOffset UtcNow => new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    }

    private sealed class ThisMachine : IMachineFingerprint
    {
        public string Current => "test-machine";
    }

    [Fact]
    public void See_your_pass_on_a_locked_feature_opens_the_pass_tab()
    {
        var store = new InMemoryLicenceStore();
        var gate = new LicenceEntitlementGate(store, new NoLicenceToVerify(), new Clock(), new ThisMachine(), OwnMachineFreeTier.On);
        using var watch = new EntitlementWatch(gate, store);
        using var activity = new ActivityAreaViewModel(new InlineUiDispatcher());
        var pass = new object();
        // The pass tab sits in the second tab list, and its content is the pass object.
        var shell = new WorkShellViewModel(
            [new WorkTab("new-likeness", "New likeness", () => new object(), () => true, "")],
            [new WorkTab(WorkShellViewModel.PassTabId, "Your pass", () => pass, () => true, "")],
            new StatusAreaViewModel(), activity, new RunInFlight(), new HomeViewModel(TimeProvider.System));
        // The shell reaches the watch only through WorkShellPassSurface, which ShowPass then
        // drives.
        watch.Attach(new WorkShellPassSurface(shell));

        Assert.False(watch.ForFeature(FeatureId.RepairAll).IsAvailable);
        watch.ShowPass.Execute(null);

        Assert.Equal(WorkShellViewModel.PassTabId, shell.Current?.Id);
    }
}
