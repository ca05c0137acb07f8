/*
 * Reads a fault that may have crossed the worker pipe. A fault raised in this process is found by
 * its type anywhere along its inner exceptions; one raised in the worker arrives as a
 * RemoteInvocationException whose error data names the worker-side type and its causes. RunPod
 * facts also survive as the wire tail RunPodFault stamps onto a message.
 */
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Provision;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace DradeDor.Sections.CloudGpu;

/// <summary>What a fault says about where and as what it was raised.</summary>
public static class RemoteFault
{
    /// <summary>A worker-side cause of a remote fault: its type name and message.</summary>
    public sealed record Cause(string? TypeName, string? Message);

    /// <summary>Whether the fault, one of its inner faults, or the worker-side fault behind it is a <typeparamref name="T" />.</summary>
    public static bool WasRaisedAs<T>(Exception fault) where T : Exception
    {
        ArgumentNullException.ThrowIfNull(fault);
        foreach (var current in Chain(fault))
        {
            if (current is T)
                return true;
            if (RemoteTypeName(current) is { } name
                && (name == typeof(T).FullName || RemoteCauses(current).Any(c => c.TypeName == typeof(T).FullName)))
                return true;
        }
        return false;
    }

    /// <summary>The worker-side type of a fault that came over the pipe, or null for a local one.</summary>
    public static string? RemoteTypeName(Exception fault) =>
        fault is RemoteInvocationException { DeserializedErrorData: CommonErrorData data } ? data.TypeName : null;

    /// <summary>The worker-side inner faults of a fault that came over the pipe, outermost first.</summary>
    public static IEnumerable<Cause> RemoteCauses(Exception fault)
    {
        var data = fault is RemoteInvocationException { DeserializedErrorData: CommonErrorData d } ? d.Inner : null;
        while (data is not null)
        {
            yield return new Cause(data.TypeName, data.Message);
            data = data.Inner;
        }
    }

    /// <summary>The RunPod facts the fault carries, as an exception or as a stamped message.</summary>
    public static RunPodFault? RunPod(Exception fault)
    {
        ArgumentNullException.ThrowIfNull(fault);
        foreach (var current in Chain(fault))
        {
            if (current is RunPodException runPod)
                return runPod.Fault;
            if (RunPodFault.Read(current.Message) is { } stamped)
                return stamped;
        }
        return null;
    }

    /// <summary>The endpoint refusal the fault carries, or null.</summary>
    public static RentedEndpointUnavailableException? EndpointRefusal(Exception fault) =>
        Chain(fault).OfType<RentedEndpointUnavailableException>().FirstOrDefault();

    /// <summary>
    /// Whether a refused balance covers the run's estimate, only not the margin held above it.
    /// </summary>
    public static bool BalanceCoversEstimate(Exception fault) =>
        Chain(fault).OfType<InsufficientBalanceException>().FirstOrDefault() is { } refused
        && refused.AvailableBalance > 0m
        && refused.AvailableBalance >= refused.RequiredCredit / (1m + (decimal)RunPodBalanceGuard.DefaultMarginFraction);

    private static IEnumerable<Exception> Chain(Exception fault)
    {
        for (var current = fault; current is not null; current = current.InnerException)
        {
            yield return current;
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions.SelectMany(Chain))
                    yield return inner;
                yield break;
            }
        }
    }
}
