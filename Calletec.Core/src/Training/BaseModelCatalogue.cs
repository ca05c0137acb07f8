/*
 * The base models this build trains and renders on, the first being the head a new likeness
 * takes. A likeness recorded before its model was recorded (no key) resolves to the head; a key
 * this build does not know is refused with a sentence the owner can read.
 */
namespace Calletec.Core.Training;

/// <summary>The base model catalogue.</summary>
public sealed class BaseModelCatalogue : IBaseModelCatalogue
{
    private const string UnknownModelPrefix = "This likeness was made with a base model this version of Calletec does not have (";
    private const string UnknownModelSuffix = "). Update Calletec to train or render it.";

    public BaseModelCatalogue(IEnumerable<IBaseModelProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        Profiles = [.. profiles];
        if (Profiles.Count == 0)
            throw new ArgumentException("A base model catalogue needs at least one profile.", nameof(profiles));
        if (Profiles.Select(p => p.Key).Distinct(StringComparer.Ordinal).Count() != Profiles.Count)
            throw new ArgumentException("Two base model profiles share a key.", nameof(profiles));
    }

    public IReadOnlyList<IBaseModelProfile> Profiles { get; }

    public IBaseModelProfile Head => Profiles[0];

    /// <summary>The profile a key names; the head for no key.</summary>
    /// <exception cref="InvalidOperationException">The key names no profile of this build.</exception>
    public IBaseModelProfile? Resolve(string? key, BaseModelUse use)
    {
        if (string.IsNullOrWhiteSpace(key)) return Head;
        return Profiles.FirstOrDefault(p => string.Equals(p.Key, key.Trim(), StringComparison.Ordinal))
               ?? throw new InvalidOperationException(UnknownModelMessage(key.Trim()));
    }

    public static string UnknownModelMessage(string key) => UnknownModelPrefix + key + UnknownModelSuffix;

    public static bool IsUnknownModelMessage(string? message)
        => message is not null
           && message.StartsWith(UnknownModelPrefix, StringComparison.Ordinal)
           && message.EndsWith(UnknownModelSuffix, StringComparison.Ordinal);
}

/// <summary>Krea 2, the image model likenesses train and render on.</summary>
public sealed class Krea2Profile : IBaseModelProfile
{
    public string Key => "krea2";

    public string DisplayName => "Krea 2";

    /// <summary>
    /// Trained in fp8 at a 1024 edge: about 18 GB with every block on the card; each of the 48
    /// transformer blocks swapped to host memory frees about 270 MB, and up to 40 may be swapped.
    /// </summary>
    public BaseModelVram Vram { get; } = new()
    {
        BaselineResolution = 1024,
        MainBlocks = 48,
        MaxSwapBlocks = 40,
        ZeroSwapVramMb = 18_000,
        PerBlockMb = 270,
        ActivationMbAtBaseline = 3_000,
        ComfortVramMb = 24_576,
    };

    public IReadOnlyList<BaseModelArtifactRole> RequiredArtifacts { get; } =
    [
        new("dit-raw", "Krea 2 raw transformer, the weights training adapts"),
        new("vae", "Image autoencoder"),
        new("text-encoder-bf16", "Text encoder"),
    ];
}
