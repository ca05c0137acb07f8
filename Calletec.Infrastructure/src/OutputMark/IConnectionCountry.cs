namespace Calletec.Infrastructure.OutputMark;

/// <summary>The country the user's connection comes from, as far as it can be told.</summary>
public interface IConnectionCountry
{
    /// <summary>The country, or <see langword="null"/> when it cannot be told.</summary>
    string? Read();

    /// <summary>The country read without blocking; by default the same as <see cref="Read"/>.</summary>
    Task<string?> ReadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Read());
}
