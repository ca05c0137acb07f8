/*
 * Gathers the families and recipes the build carries. Families builds fresh instances of both
 * families on each call. Recipes builds the image recipe from a base model profile at call time,
 * taking its key, family, name and GPU need from that profile, and marks it Shipped with no files
 * or settings, which exempts it from Krea2's file check. The static voice recipe then follows: ten
 * files, each pinned to one repository revision with its byte length, SHA-256 digest, license and
 * a single download address.
 */
using System;
using System.Collections.Generic;
using Calletec.Core.Common;
using Calletec.Core.Speech;
using Calletec.Core.Training;

namespace Calletec.Core.ModelChoice;

/// <summary>
/// The model families and recipes this build carries with it: one image recipe
/// for the chosen base model, sized by the graphics memory it needs, and the
/// voice clone recipe pinned to one repository revision.
/// </summary>
public static class ShippedModelChoice
{
    /// <summary>The key of the shipped voice recipe.</summary>
    public const string VoiceRecipeKey = "qwen3-tts-1.7b-base";

    /// <summary>The repository revision every voice download is pinned to.</summary>
    public const string VoiceRevision = "fd4b254389122332181a7c3db7f27e918eec64e3";
    /// <summary>
    /// Ends in a slash so a relative file path appended to it forms the full download address;
    /// embedding the revision makes every file resolve to the same commit.
    /// </summary>
    private const string VoiceBase =
        $"https://huggingface.co/Qwen/Qwen3-TTS-12Hz-1.7B-Base/resolve/{VoiceRevision}/";

    /// <summary>
    /// Returns a new ModelFamilies with new family instances on every call, so callers share no
    /// family objects.
    /// </summary>
    public static ModelFamilies Families() => new(new ModelFamily[] { new Krea2ModelFamily(), new Qwen3TtsModelFamily() });

    /// <summary>The recipes this build ships: the image recipe for the given
    /// base model, then the voice recipe.</summary>
    public static IReadOnlyList<ModelRecipe> Recipes(IBaseModelProfile baseModel)
    {
        // Checked first because every field of the image recipe below reads from the profile.
        ArgumentNullException.ThrowIfNull(baseModel);

        return new[]
        {
            new ModelRecipe
            {
                // The key and GPU need are derived from the profile, and its Key becomes the
                // recipe's Family, so which family validates this recipe depends on the profile
                // passed in.
                Key = ImageRecipeKeys.ShippedKey(baseModel),
                Feature = "image",
                Family = baseModel.Key,
                DisplayName = baseModel.DisplayName,
                GpuNeedMb = HardwareMath.MinTotalVramMb(baseModel),
                MinAppVersion = new Version(0, 0, 0),
                Files = Array.Empty<RecipeFile>(),
                Settings = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal),
                Shipped = true,
            },
            Voice,
        };
    }

    /// <summary>
    /// Gives each voice file one source address under the pinned revision, with the Apache-2.0
    /// license; nested paths such as speech_tokenizer/model.safetensors keep their slash in that
    /// address.
    /// </summary>
    private static RecipeFile QwenFile(string path, long length, string sha256) => new(
        path,
        length,
        sha256,
        "Apache-2.0",
        new[] { new Uri(VoiceBase + path) });

    /// <summary>The 1.7B Base voice clone, each file pinned to
    /// <see cref="VoiceRevision" /> with its length and hash.</summary>
    public static ModelRecipe Voice { get; } = new()
    {
        Key = VoiceRecipeKey,
        Feature = "voice",
        Family = Qwen3TtsModelFamily.FamilyKey,
        DisplayName = "Qwen3-TTS 1.7B Base",
        GpuNeedMb = VoiceHardware.SpeakPeakVramMb,
        MinAppVersion = new Version(0, 0, 0),
        Files = new[]
        {
            QwenFile("model.safetensors", 3857413744, "38fc7fc51c5e776e840414b6fd443962e9411b9654888fd7913e4da643cb857c"),
            QwenFile("speech_tokenizer/model.safetensors", 682293092, "836b7b357f5ea43e889936a3709af68dfe3751881acefe4ecf0dbd30ba571258"),
            QwenFile("config.json", 4494, "b4f01752d15a488abde3e1ab44723ae4f4b9e68a4037257b098b3737893cc1f9"),
            QwenFile("generation_config.json", 245, "f1b90b4513f3b34c62851049e2492d7b4c5940daf1276f89c82b8ef04127f3aa"),
            QwenFile("merges.txt", 1671839, "599bab54075088774b1733fde865d5bd747cbcc7a547c5bc12610e874e26f5e3"),
            QwenFile("preprocessor_config.json", 127, "efdde1022ea9d76928bf7a9cd53139138f5ba2e466e837f08f6105ab1af1c119"),
            QwenFile("speech_tokenizer/config.json", 2336, "ee65bb901c876664ab8707c487157aa1a6ee57c65969b28fb5ec9dc211e68167"),
            QwenFile("speech_tokenizer/preprocessor_config.json", 234, "fcb3805e597e786d4067706e602f6688524640f8d3396790e2e09b5942fcbdfb"),
            QwenFile("tokenizer_config.json", 7344, "dc3c31c3bdaedd5016382bb3cbe07323026775ad51f5a4fb564505992ae4a670"),
            QwenFile("vocab.json", 2776833, "ca10d7e9fb3ed18575dd1e277a2579c16d108e32f27439684afa0e10b1440910"),
        },
        Settings = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal),
        Shipped = true,
    };
}
