/*
 * The runners this process has brought up on Hostinger servers: an endpoint id (hostinger-<vm>)
 * to the address its runner answers on. The lifecycle records a runner when it is up and forgets
 * it when the server is stood down; the provider reaches a runner through it.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Calletec.Infrastructure.Hostinger;

public sealed class HostingerRunnerRegistry
{
    private readonly ConcurrentDictionary<string, Uri> _runners = new(StringComparer.Ordinal);

    public static string EndpointIdFor(int virtualMachineId) => "hostinger-" + virtualMachineId.ToString(CultureInfo.InvariantCulture);

    public void Record(string endpointId, Uri runner) => _runners[endpointId] = runner;

    public void Forget(string endpointId) => _runners.TryRemove(endpointId, out _);

    public bool TryGet(string endpointId, out Uri runner) => _runners.TryGetValue(endpointId, out runner!);

    public IReadOnlyCollection<string> EndpointIds => [.. _runners.Keys];
}
