/*
 * The plain names of what setup brings: each model file's name and what it does, the part a file
 * belongs to (files that only work together, such as a text encoder with its tokenizer, are one
 * part on the list), the list group a part stands in ("picture-models" for what training and
 * rendering run on, "photo-checks" for the small tools), and the wording for the files only a
 * marked picture needs (the EU output mark).
 */
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>Names, parts and groups of the model files setup brings.</summary>
internal static class SetupPartNames
{
    private const string TextEncoderPart = "text-encoder";
    private const string OutputMarkPart = "output-mark";
    private const string OverlayTextPart = "overlay-text";

    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["dit-raw"] = "Learning model",
        ["vae"] = "Image decoder",
        ["text-encoder-bf16"] = "Text reader",
        ["dit-turbo-bf16"] = "Picture model",
        ["text-encoder-tokenizer"] = "Text reader's word list",
        ["text-encoder-tokenizer-config"] = "Text reader's settings",
        ["expression-ferplus"] = "Expression reader",
        [ModelHydrator.FaceDetectorArtifactId] = "Face finder",
        [ModelHydrator.FaceEmbedderArtifactId] = "Face matcher",
        ["output-filter-opennsfw"] = "Picture filter",
        ["person-mask-pphumanseg"] = "Person cutout",
        [ModelHydrator.TextDetectorArtifactId] = "Overlay text finder",
        [ModelHydrator.PersonSegmenterArtifactId] = "Person outline",
        [ModelHydrator.InpainterArtifactId] = "Text remover",
        ["face-quality-ediffiqa"] = "Face usability check",
        [ModelHydrator.AgeEstimatorArtifactId] = "Age check",
        ["trustmark-q-config"] = "Picture mark settings",
        ["trustmark-q-encoder"] = "Picture mark writer",
        ["trustmark-q-decoder"] = "Picture mark reader",
    };

    private static readonly Dictionary<string, (string Name, string Does)> Parts = new(StringComparer.Ordinal)
    {
        [TextEncoderPart] = ("Text reader", "Reads what you ask for, so the picture model knows what to make."),
        [OutputMarkPart] = ("EU picture mark", "Marks each picture Calletec makes as made by a machine, as the EU asks."),
        [OverlayTextPart] = ("Overlay text removal", "Finds text laid over a video's frames and paints it out, keeping the person."),
    };

    /// <summary>The file's plain name.</summary>
    public static string For(ModelArtifactDescriptor artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if (Names.TryGetValue(artifact.Id, out var name)) return name;
        // A file this list does not name is called by its description's first words, else its id.
        var description = artifact.Description;
        int cut = description.IndexOfAny(['(', ':', '.']);
        var head = (cut > 0 ? description[..cut] : description).Trim();
        return head.Length > 0 ? head : artifact.Id;
    }

    /// <summary>The part the file belongs to: its own id unless it only works with others.</summary>
    public static string PartOf(ModelArtifactDescriptor artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        var id = artifact.Id;
        if (id.StartsWith("text-encoder", StringComparison.Ordinal)) return TextEncoderPart;
        if (IsOnlyForMarkedPictures(artifact)) return OutputMarkPart;
        if (id is ModelHydrator.TextDetectorArtifactId or ModelHydrator.PersonSegmenterArtifactId or ModelHydrator.InpainterArtifactId)
            return OverlayTextPart;
        return id;
    }

    /// <summary>The name of a part; a part of one file is named by that file.</summary>
    public static string ForPart(string id, ModelArtifactDescriptor lead) =>
        Parts.TryGetValue(id, out var part) ? part.Name : For(lead);

    /// <summary>What a part does, in a sentence; a part of one file says what that file does.</summary>
    public static string WhatThePartDoes(string id, ModelArtifactDescriptor lead) =>
        Parts.TryGetValue(id, out var part) ? part.Does : WhatItDoes(lead);

    /// <summary>The list group a part (or a file standing alone) belongs to.</summary>
    public static string GroupOf(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return id.StartsWith("dit-", StringComparison.Ordinal)
            || id == "vae"
            || id.StartsWith(TextEncoderPart, StringComparison.Ordinal)
            ? "picture-models"
            : "photo-checks";
    }

    /// <summary>What the file does, from its description: the words after its name, as a sentence; empty when it has none.</summary>
    public static string WhatItDoes(ModelArtifactDescriptor artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        var description = artifact.Description.Trim();
        int colon = description.IndexOf(": ", StringComparison.Ordinal);
        var does = (colon >= 0 ? description[(colon + 2)..] : description).Trim();
        if (does.Length == 0) return string.Empty;
        does = char.ToUpperInvariant(does[0]) + does[1..];
        return does.EndsWith('.') ? does : does + ".";
    }

    /// <summary>Whether the file is needed only for pictures that carry the output mark.</summary>
    public static bool IsOnlyForMarkedPictures(ModelArtifactDescriptor artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        return artifact.Id.StartsWith("trustmark-", StringComparison.Ordinal);
    }

    /// <summary>The row caption of a mark file fetched in the background; <paramref name="marksPictures"/> null while unknown.</summary>
    public static string MarkedPicturesCaption(bool? marksPictures) => marksPictures switch
    {
        true => "For marking your pictures",
        false => "Only if your pictures are marked",
        null => "For marked pictures",
    };

    /// <summary>The tooltip note of the mark files (one or, with <paramref name="several"/>, more) until they are here.</summary>
    public static string MarkedPicturesNote(bool? marksPictures, bool several)
    {
        var these = several ? "These are" : "This one is";
        return marksPictures switch
        {
            true => $"{these} needed to mark your first picture, so nothing else waits for {(several ? "them" : "it")}.",
            false => $"{these} only needed if your pictures are to be marked; yours are not, so nothing waits for {(several ? "them" : "it")}.",
            null => $"{these} only needed if your pictures are to be marked, so nothing waits for {(several ? "them" : "it")}.",
        };
    }
}
