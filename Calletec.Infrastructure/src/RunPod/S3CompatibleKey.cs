/*
 * An S3 key pair for a RunPod network volume's S3 API (or another S3-compatible store): the
 * access key id and its secret. Printing it never shows the secret.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>An S3 access key id and secret; <see cref="None"/> when no pair is stored.</summary>
public readonly record struct S3CompatibleKey(string? AccessKeyId, string? SecretAccessKey)
{
    /// <summary>No key.</summary>
    public static S3CompatibleKey None => default;

    /// <summary>True when both halves are present.</summary>
    public bool HasValue => !string.IsNullOrWhiteSpace(AccessKeyId) && !string.IsNullOrWhiteSpace(SecretAccessKey);

    /// <summary>The access key id alone, which names the pair without giving it away.</summary>
    public override string ToString() => HasValue ? AccessKeyId! : "(no key)";
}
