/*
 * How a RunPod read is retried: how many attempts in all, and how long to wait before each
 * repeat. Only transient failures are repeated; the wait doubles from the base delay, a
 * Retry-After RunPod sent is honoured, and every wait is capped. Writes are never retried: the
 * transport sends them once whatever the policy says.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>The bounded retry a RunPod read goes through.</summary>
/// <param name="MaxAttempts">Attempts in all, the first included; one means no retry.</param>
/// <param name="BaseDelay">The wait before the first repeat; each later wait doubles it.</param>
/// <param name="MaxDelay">The longest any single wait may be, Retry-After included.</param>
public sealed record RunPodRetryPolicy(int MaxAttempts, TimeSpan BaseDelay, TimeSpan MaxDelay)
{
    /// <summary>Three attempts, half a second then a second apart, never more than ten seconds.</summary>
    public static RunPodRetryPolicy Default { get; } =
        new(3, TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(10));

    /// <summary>One attempt and no repeat.</summary>
    public static RunPodRetryPolicy None { get; } = new(1, TimeSpan.Zero, TimeSpan.Zero);

    /// <summary>Whether a read that failed on attempt <paramref name="attempt"/> (1-based) is repeated.</summary>
    public bool ShouldRetry(RunPodException failure, int attempt)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return failure.IsTransient && attempt < MaxAttempts;
    }

    /// <summary>The wait before the repeat that follows attempt <paramref name="attempt"/> (1-based).</summary>
    public TimeSpan DelayBefore(int attempt, TimeSpan? retryAfter = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(attempt, 1);
        var backoff = BaseDelay * Math.Pow(2, attempt - 1);
        var wait = retryAfter is { } asked && asked > backoff ? asked : backoff;
        return wait > MaxDelay ? MaxDelay : wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
    }
}
