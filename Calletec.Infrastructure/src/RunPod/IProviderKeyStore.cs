/*
 * The provider keys this install holds for RunPod: the account (provisioning) key, the
 * restricted run key and the S3 key pair for the network volumes. Keys are read when a call is
 * made, never captured, so a key saved or removed takes effect at once.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>Whether a key of one kind is stored, and the fingerprint that names it.</summary>
/// <param name="State">How the stored key read.</param>
/// <param name="Fingerprint">The key's visible fingerprint; empty when none is stored.</param>
public sealed record ProviderKeyPresence(ProviderKeyReadState State, string Fingerprint)
{
    public bool IsSet => State == ProviderKeyReadState.Present;
}

public interface IProviderKeyStore
{
    /// <summary>The RunPod API key of the kind, or <see cref="RunPodApiKey.None"/>.</summary>
    RunPodApiKey GetRunPod(ProviderKeyKind kind);

    /// <summary>The S3 key pair, or <see cref="S3CompatibleKey.None"/>.</summary>
    S3CompatibleKey GetS3();

    /// <summary>How the key of the kind reads, without handing it out.</summary>
    ProviderKeyReadState ReadState(ProviderKeyKind kind);

    /// <summary>Whether the key of the kind is stored, and its fingerprint.</summary>
    ProviderKeyPresence Presence(ProviderKeyKind kind);

    /// <summary>True once the account and run keys are stored and the setup check has passed.</summary>
    bool IsSetupComplete { get; }

    /// <summary>Stores a RunPod key of the kind; false when it could not be stored.</summary>
    bool Save(ProviderKeyKind kind, RunPodApiKey key);

    /// <summary>Stores the S3 key pair; false when it could not be stored.</summary>
    bool SaveS3(S3CompatibleKey key);

    /// <summary>Records that the setup check passed (or no longer holds).</summary>
    bool MarkSetupComplete(bool complete);

    /// <summary>Removes the key of the kind; removing none is not an error.</summary>
    void Remove(ProviderKeyKind kind);
}
