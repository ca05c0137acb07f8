/*
 * Whether the tools are installed: every runtime component the recorded intent needs on this host
 * verifies through the installer. The components are read afresh on each ask, so a new answer to
 * where training runs changes what must be there.
 */
using DradeDor.FirstRun;
using Calletec.Runtime.Manifest;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>The tools' presence, verified by the installer.</summary>
public sealed class RuntimeInstallPresence : IRuntimePresence
{
    private readonly IComputeIntentStore _intent;
    private readonly IRuntimeInstaller _installer;
    private readonly Func<RuntimePlatform> _host;
    private readonly Func<IReadOnlyList<RuntimeComponent>> _components;

    public RuntimeInstallPresence(
        IComputeIntentStore intent,
        IRuntimeInstaller installer,
        Func<RuntimePlatform> host,
        Func<IReadOnlyList<RuntimeComponent>> components)
    {
        _intent = intent ?? throw new ArgumentNullException(nameof(intent));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _components = components ?? throw new ArgumentNullException(nameof(components));
    }

    public bool IsPresent
    {
        get
        {
            // Nothing is asked before the intent is answered and the host is one the manifest serves.
            if (_intent.Current == ComputeIntent.Unanswered || !Enum.IsDefined(_host()))
            {
                return false;
            }

            var wanted = _components();
            var verification = Task.Run(() => _installer.VerifyComponentsAsync(CancellationToken.None)).GetAwaiter().GetResult();
            if (verification.Checks.Count == 0)
            {
                return verification.Verified;
            }

            return wanted.All(component => verification.Checks.Any(check => check.Component == component && check.Verified));
        }
    }
}
