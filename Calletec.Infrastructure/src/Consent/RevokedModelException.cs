/*
 * The exception a refused local render throws; its default sentence is also what the cloud path
 * returns for a withdrawal.
 */
using System;

namespace Calletec.Infrastructure.Consent;

public sealed class RevokedModelException : InvalidOperationException
{
    /// <summary>
    /// Shared by the local and cloud refusal paths, so a withdrawal reads the same wherever it is
    /// caught.
    /// </summary>
    public const string Sentence = "Consent for this likeness was withdrawn, so Calletec will not render with it.";

    public RevokedModelException()
        : base(Sentence)
    {
    }

    public RevokedModelException(string message)
        : base(message)
    {
    }

    public RevokedModelException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
