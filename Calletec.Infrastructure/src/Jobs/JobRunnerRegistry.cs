/*
 * Maps job kinds to runners by ordinal key; when built with a source factory, the first Register
 * or TryGet merges every source once under a lock, and a write to an existing kind replaces its
 * runner.
 */
using System.Collections.Concurrent;
using Calletec.Infrastructure.Pipeline;

namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// 分发注册表的默认实现：内部一份 <c>ConcurrentDictionary</c>，用 ordinal 比较字符串键。
/// 读（<see cref="TryGet"/>）走无锁读快照，写（<see cref="Register"/>）走 dict 自带
/// 的原子 add/update。
/// </summary>
/// <remarks>
/// <para>
/// 实例由 <see cref="JobRunnerRegistryServiceCollectionExtensions"/> 注册为单例；
/// 宿主代码不应直接 <c>new</c>。
/// </para>
/// </remarks>
public sealed class JobRunnerRegistry : IJobRunnerRegistry
{
    private readonly ConcurrentDictionary<string, JobRunner> _runners = new(StringComparer.Ordinal);

    private readonly Func<IEnumerable<IJobRunnerSource>>? _sourcesFactory;
    private readonly Lock _gate = new();
    /// <summary>
    /// Volatile so the unlocked check sees the flag only after the merge under the lock has
    /// completed.
    /// </summary>
    private volatile bool _initialized;

    /// <summary>构造默认实例，不注入 source；调用方需自行 <see cref="Register"/> 所有 runner。</summary>
    public JobRunnerRegistry()
    {
    }

    /// <summary>构造带 DI source 的实例。首次被访问时由 <paramref name="sourcesFactory"/> 的结果合并所有 runner。</summary>
    public JobRunnerRegistry(Func<IEnumerable<IJobRunnerSource>> sourcesFactory)
    {
        ArgumentNullException.ThrowIfNull(sourcesFactory);
        _sourcesFactory = sourcesFactory;
    }

    /// <inheritdoc />
    public void Register(string kind, JobRunner runner)
    {
        ArgumentException.ThrowIfNullOrEmpty(kind);
        ArgumentNullException.ThrowIfNull(runner);
        // Merging the sources first means a runner added by hand replaces a source's runner for
        // that kind, not the other way round.
        EnsureInitialized();
        _runners[kind] = runner;
    }

    /// <inheritdoc />
    public bool TryGet(string kind, out JobRunner runner)
    {
        ArgumentException.ThrowIfNullOrEmpty(kind);
        EnsureInitialized();
        return _runners.TryGetValue(kind, out runner!);
    }

    private void EnsureInitialized()
    {
        if (_sourcesFactory is null || _initialized)
            return;

        // A source that registers back into this registry re-enters here on the thread holding the
        // lock; returning keeps the sources from running again.
        if (_gate.IsHeldByCurrentThread)
            return;

        using (_gate.EnterScope())
        {
            if (_initialized)
                return;

            var sources = _sourcesFactory();
            foreach (var source in sources)
                source.RegisterInto(this);

            // Set only after every source finishes; if one throws, the next call runs the factory
            // again.
            _initialized = true;
        }
    }
}
