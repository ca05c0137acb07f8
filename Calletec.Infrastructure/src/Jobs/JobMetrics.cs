/*
 * Publishes job counts and durations on the shared Calletec.Jobs meter. JobService binds the
 * running-jobs gauge to its own per-kind snapshot and records each ending; the rented backends
 * record entitlement refusals. Every measurement carries its kind under "job.kind".
 */
using System.Diagnostics.Metrics;
using Calletec.Telemetry;

namespace Calletec.Infrastructure.Jobs;

public sealed class JobMetrics : IDisposable
{
    private readonly Meter _meter;
    private readonly Counter<long> _completed;
    private readonly Histogram<double> _duration;
    private readonly Counter<long> _entitlement;
    private Func<IEnumerable<Measurement<int>>>? _active;

    public JobMetrics(IMeterFactory? meterFactory = null)
    {
        _meter = meterFactory?.Create(TelemetryNames.JobsMeter) ?? new Meter(TelemetryNames.JobsMeter);
        _completed = _meter.CreateCounter<long>("calletec.jobs.completed", description: "Jobs that reached an end, by kind and state.");
        _duration = _meter.CreateHistogram<double>("calletec.jobs.duration", unit: "s", description: "Running time of finished jobs.");
        _entitlement = _meter.CreateCounter<long>("calletec.jobs.entitlement", description: "Entitlement decisions on gated jobs, by kind and reason.");
        _meter.CreateObservableGauge(
            "calletec.jobs.active",
            () => Volatile.Read(ref _active)?.Invoke() ?? [],
            description: "Jobs running now, by kind.");
    }

    /// <summary>The source of the per-kind running counts; the last binding wins.</summary>
    public void BindActiveProvider(Func<IEnumerable<Measurement<int>>> active)
    {
        ArgumentNullException.ThrowIfNull(active);
        Volatile.Write(ref _active, active);
    }

    public void RecordCompletion(string kind, JobState state, double? durationSeconds)
    {
        var kindTag = new KeyValuePair<string, object?>("job.kind", kind);
        _completed.Add(1, kindTag, new KeyValuePair<string, object?>("job.state", state.ToString()));
        if (durationSeconds is { } seconds)
        {
            _duration.Record(seconds, kindTag);
        }
    }

    /// <summary>Counts one entitlement decision on a gated job, tagged with its kind and reason.</summary>
    public void RecordEntitlement(string kind, Calletec.Core.Licensing.EntitlementDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        _entitlement.Add(1,
            new KeyValuePair<string, object?>("job.kind", kind),
            new KeyValuePair<string, object?>("entitlement.reason", decision.Reason.ToString()));
    }

    public void Dispose() => _meter.Dispose();
}
