/*
 * Builds the fixed list of voice model files the engine downloads, covering speech recognition,
 * word alignment and speaker verification. Each family helper (Whisper, Aligner, Embedder)
 * supplies its local folder, its pinned Hugging Face download base and its licence. It then hands
 * off to File, which assembles one required descriptor with its expected length and SHA-256 hash.
 * A changed revision alters every download address in its family, so that family's lengths and
 * hashes must be measured again.
 */
namespace Calletec.Infrastructure.Models;

/// <summary>
/// The Hugging Face repositories the voice engine reads. Each file is listed
/// with its exact length and hash.
/// <para>
/// Revisions are pinned: a repository's <c>main</c> branch moves when its
/// maintainer republishes a card or a credit, and the hashes then refuse
/// every subscriber. The hashes were measured on those revisions.
/// </para>
/// </summary>
public static class VoiceModelArtifacts
{
    // ----- Whisper (transcript per recording) -------------------------------

    public const string WhisperDirectory = "voice/whisper-large-v3-turbo";
    /// <summary>
    /// Appears in every Whisper download address and in TranscriberLabel, so changing it also
    /// changes the transcriber recorded with each version.
    /// </summary>
    public const string WhisperRevision = "41f01f3fe87f28c78e2fbf8b568835947dd65ed9";
    /// <summary>
    /// The checkpoint the transcript comes from, recorded with each version
    /// that trusts one, because a new checkpoint does not read an earlier
    /// version's transcripts the way it read that version.
    /// </summary>
    public const string TranscriberLabel =
        "openai/whisper-large-v3-turbo@" + WhisperRevision;

    /// <summary>
    /// A constant built only from constants; it ends in '/', so each file path is simply appended,
    /// e.g. this base plus "config.json".
    /// </summary>
    private const string WhisperBase =
        "https://huggingface.co/openai/whisper-large-v3-turbo/resolve/" +
        WhisperRevision + "/";

    /// <summary>
    /// Every entry is required and belongs to the "voice" component. The ids are distinct. Names
    /// like config.json recur, but only under different directories, so each FileName stays unique.
    /// </summary>
    public static IReadOnlyList<ModelArtifactDescriptor> All { get; } =
    [
        // Speech recognition (MIT). Writes the exact words of a reference
        // clip, which Qwen3-TTS needs along with the audio.
        Whisper(
            "voice-whisper-config",
            "config.json",
            description:
                "Whisper large-v3-turbo model settings (MIT).",
            length: 1256,
            sha256: "c5b526b3e3cd64cd8940dabb45e8ba726629e22d8ed389c29b552f9140daf04a"),
        Whisper(
            "voice-whisper-generation-config",
            "generation_config.json",
            description:
                "Whisper large-v3-turbo decoding settings (MIT).",
            length: 3772,
            sha256: "cce11bfe3aaa6ae9e072ea2637caaec8795e68d9b67e655a5af16ee509681a4c"),
        Whisper(
            "voice-whisper-model",
            "model.safetensors",
            description:
                "Whisper large-v3-turbo weights (MIT): writes the reference " +
                "clip's exact words, which Qwen3-TTS needs.",
            length: 1_617_824_864,
            sha256: "542566a422ae4f3fd23f1ba11add198fca01bbf82e66e6a2857b3f608b1eb9d1"),
        Whisper(
            "voice-whisper-preprocessor",
            "preprocessor_config.json",
            description:
                "Whisper large-v3-turbo input settings (MIT).",
            length: 340,
            sha256: "7ccc62c6f2765af1f3b46c00c9b5894426835a05021c8b9c01eecb6dfb542711"),
        Whisper(
            "voice-whisper-tokenizer",
            "tokenizer.json",
            description:
                "Whisper large-v3-turbo tokenizer (MIT).",
            length: 2_710_337,
            sha256: "297b13372ac43916285644fb9687add3cc62ee2a1adb60da3dc25cc94c1871fd"),
        Whisper(
            "voice-whisper-tokenizer-config",
            "tokenizer_config.json",
            description:
                "Whisper large-v3-turbo tokenizer settings (MIT).",
            length: 282_843,
            sha256: "844b642c73a91359722f47b35705f7174686df33d252695d8572cf9ac03a6389"),

        // Word alignment (Apache-2.0). Places each word of the transcript
        // in time.
        Aligner(
            "voice-aligner-config",
            "config.json",
            description: "wav2vec2-base-960h model settings (Apache-2.0).",
            length: 1596,
            sha256: "d3ec255c063d9f95057b553b19c20135b259875834a4fe9deb218a6be25b4cf3"),
        Aligner(
            "voice-aligner-preprocessor",
            "preprocessor_config.json",
            description: "wav2vec2-base-960h input settings (Apache-2.0).",
            length: 159,
            sha256: "b225d617c025463b9e157e06afea8b90dc7078fc70b013c533328423e0486b4a"),
        Aligner(
            "voice-aligner-special-tokens",
            "special_tokens_map.json",
            description: "wav2vec2-base-960h special tokens (Apache-2.0).",
            length: 85,
            sha256: "bb7068de1150661a10b55f9e4b12a0e77af8bf91f5e45e1b58afaf1d0e17f675"),
        Aligner(
            "voice-aligner-tokenizer-config",
            "tokenizer_config.json",
            description: "wav2vec2-base-960h tokenizer settings (Apache-2.0).",
            length: 163,
            sha256: "dc790594f5bc351a4311c6624f40acd95850d4aaf2a5cb3c656c9b610720b608"),
        Aligner(
            "voice-aligner-vocab",
            "vocab.json",
            description: "wav2vec2-base-960h letters (Apache-2.0).",
            length: 291,
            sha256: "19727f8944fe6459fc3f240ae2c198395b740f6a029bd23e06656266b83bcf64"),
        Aligner(
            "voice-aligner-model",
            "model.safetensors",
            description:
                "wav2vec2-base-960h weights (Apache-2.0): places each word " +
                "of a recording's transcript.",
            length: 377_607_901,
            sha256: "8aa76ab2243c81747a1f832954586bc566090c83a0ac167df6f31f0fa917d74a"),

        // Speaker verification (Apache-2.0).
        // Tells one voice from another in a recording.
        Embedder(
            "voice-embedder-config",
            "config.json",
            description:
                "wav2vec2-base-superb-sv model settings (Apache-2.0).",
            length: 58502,
            sha256: "cf5a286243d8eda8d80c7d5bc9a4f8fda70d58be8f4d4ad0cf2326b324943016"),
        Embedder(
            "voice-embedder-preprocessor",
            "preprocessor_config.json",
            description:
                "wav2vec2-base-superb-sv input settings (Apache-2.0).",
            length: 215,
            sha256: "99272fe8ccfab114b68b478681ea47ee3a1ce62bb788cb92dd6e4f69fb1f1da2"),
        Embedder(
            "voice-embedder-model",
            "pytorch_model.bin",
            description:
                "wav2vec2-base-superb-sv weights (Apache-2.0): tells one " +
                "voice in a recording from another.",
            length: 404_494_903,
            sha256: "dca2df146a2340fa99af66baee448b42560e73f2e4f10dc507eb5982987e0f7a"),
    ];

    /// <summary>
    /// Supplies the Whisper folder, the pinned Whisper base and the MIT licence for one file.
    /// </summary>
    private static ModelArtifactDescriptor Whisper(
        string id, string path, string description, long length, string sha256) =>
        File(id, WhisperDirectory, WhisperBase, path, description,
            length, sha256, "MIT");

    /// <summary>
    /// Builds the download base from AlignerRevision on each call; the result never varies because
    /// the revision is a constant.
    /// </summary>
    private static ModelArtifactDescriptor Aligner(
        string id, string path, string description, long length, string sha256) =>
        File(id, AlignerDirectory,
            $"https://huggingface.co/facebook/wav2vec2-base-960h/resolve/{AlignerRevision}/",
            path, description, length, sha256, "Apache-2.0");

    /// <summary>
    /// Works like Aligner, but for the speaker-verification repository under EmbedderDirectory at
    /// EmbedderRevision.
    /// </summary>
    private static ModelArtifactDescriptor Embedder(
        string id, string path, string description, long length, string sha256) =>
        File(id, EmbedderDirectory,
            $"https://huggingface.co/anton-l/wav2vec2-base-superb-sv/resolve/{EmbedderRevision}/",
            path, description, length, sha256, "Apache-2.0");

    /// <summary>
    /// FileName joins directory and path with '/', e.g. "voice/wav2vec2-base-960h" and "vocab.json"
    /// give "voice/wav2vec2-base-960h/vocab.json", a relative path. Url is the base followed by the
    /// same path. Inside this class the simple name File means this method, so System.IO.File would
    /// need its full name here.
    /// </summary>
    private static ModelArtifactDescriptor File(
        string id, string directory, string baseUrl, string path,
        string description, long length, string sha256, string licence) =>
        new()
        {
            Id = id,
            FileName = directory + "/" + path,
            Description = description,
            Component = "voice",
            Required = true,
            ExpectedLength = length,
            ExpectedSha256 = sha256,
            Url = new Uri(baseUrl + path),
            Licence = licence,
        };

    /// <summary>
    /// These constants can be declared after All because constants are fixed at compile time, not
    /// by static initialisation. As static readonly fields they would still be null while All is
    /// being built.
    /// </summary>
    public const string AlignerDirectory = "voice/wav2vec2-base-960h";
    public const string EmbedderDirectory = "voice/wav2vec2-base-superb-sv";
    public const string EmbedderKind = "wav2vec2-sv";
    /// <summary>
    /// Pinned like WhisperRevision; changing either one means measuring the lengths and hashes of
    /// that repository's files again.
    /// </summary>
    public const string AlignerRevision = "22aad52d435eb6dbaf354bdad9b0da84ce7d6156";
    public const string EmbedderRevision = "eb0be47779dda10620d068ab579fca970ee7e417";
}
