/*
 * Writes one launch record to the startup log when the host starts. The profile resolution and the
 * override set come through delegates that are called inside StartAsync. The public constructor
 * therefore reads the default profile resolution and the environment only when the host starts,
 * while tests can inject either source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Infrastructure.Journal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Diagnostics;

/// <summary>
/// Writes this process's startup record early, *ahead of* the services that do the real work at
/// start-up.
/// </summary>
/// <remarks>
/// <para>
/// It is registered at the head of each process's own hosted-service registrations, so it is the
/// first hosted service the host starts.
/// </para>
/// <para>
/// Recording the launch inside its own start — rather than in the constructor — touches the disk
/// only when the host actually starts.
/// </para>
/// </remarks>
internal sealed class StartupLaunchRecord : IHostedService
{
    private readonly IStartupLog _log;
    private readonly Func<ProfileResolution?> _profile;
    private readonly Func<HonouredOverrideSet> _honoured;

    public StartupLaunchRecord(IStartupLog log)
        : this(log, () => AppDataPaths.FirstDefaultResolution, HonouredOverrideSet.CurrentlySet)
    {
    }

    /// <summary>
    /// This overload supplies an empty override set, so its record says no override is honoured.
    /// </summary>
    internal StartupLaunchRecord(IStartupLog log, Func<ProfileResolution?> profile)
        : this(log, profile, static () => default)
    {
    }

    /// <param name="profile">
    /// Deferred, so the profile is resolved only when the host starts, not when it is built.
    /// </param>
    internal StartupLaunchRecord(
        IStartupLog log, Func<ProfileResolution?> profile, Func<HonouredOverrideSet> honoured)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(honoured);
        _log = log;
        _profile = profile;
        _honoured = honoured;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The profile delegate is called first, then the override delegate, on the host's start
        // thread, so this record is written before StartAsync returns.
        _log.RecordLaunch(_profile(), _honoured());
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
