/*
 * A photograph whose format the location stripper cannot rewrite, so it may not leave the
 * computer: missing data is not permission.
 */
namespace Calletec.Infrastructure.Transport;

public sealed class PhotographNotStrippableException : InvalidOperationException
{
    public PhotographNotStrippableException(string message)
        : base(message)
    {
    }
}
