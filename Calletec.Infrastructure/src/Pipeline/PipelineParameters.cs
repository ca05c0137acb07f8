/*
 * String keys for job parameters, shared by the screens that write them and the kinds that read
 * them. Keys are case-sensitive, and a parameter that holds several values joins them with
 * PathSeparator.
 */
namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// One vocabulary spelled once. A kind's own file reads these names and the
/// launching screen writes them, so the two can never drift apart.
/// </summary>
public static class PipelineParameters
{
    /// <summary>
    /// Folder, Video and Recursive are single-value input keys; the format of their values is not
    /// set here.
    /// </summary>
    public const string Folder = "folder";
    public const string Video = "video";
    public const string Recursive = "recursive";

    /// <summary>
    /// Paths carries several values in one string joined with PathSeparator, so no value may itself
    /// contain a newline; for example, a and b are written as "a\nb" and read back as two entries.
    /// </summary>
    public const string Paths = "paths";

    /// <summary>
    /// Out and OutDir are distinct keys, so a reader asking for one never sees a value written
    /// under the other.
    /// </summary>
    public const string Out = "out";

    /// <summary>
    /// What one person is called in a descriptor and a caption. Taken
    /// before a review starts and carried afterwards so the finding can name the same word
    /// its searches answered to.
    /// </summary>
    public const string Subject = "subject";

    /// <summary>
    /// The image size the review judges against: the platform's declared requirement, taken
    /// before a review starts rather than rediscovered unknown later. Omitted when no platform
    /// is chosen — the review then says what it will do rather than inventing a threshold.
    /// </summary>
    public const string TrainingResolution = "trainingResolution";

    /// <summary>
    /// The opt-in for the text screen's other, longer list — running it is the request,
    /// exactly as <see cref="EmotionModel"/> is for its own. Omitted otherwise, so the
    /// screen runs its default rather than being handed it by silence.
    /// </summary>
    public const string TextHeuristic = "textHeuristic";

    /// <summary>
    /// The opt-in for the read every reviewed image gets: the recipe's
    /// own weights file, named in full. Omitted when the model is not there, so the worker
    /// reports <c>unavailable</c> rather than quietly settling for the model other work uses.
    /// </summary>
    public const string EmotionModel = "emotionModel";

    /// <summary>
    /// The same opt-in as <see cref="EmotionModel"/>, for the detector and the read together
    /// rather than silently settling for one of the two — an emotion read is of a face, so the
    /// two always arrive as a pair (<c>ImageReview.FaceQuality</c>).
    /// </summary>
    public const string FaceQualityModel = "faceQualityModel";

    // Keys the smaller outputs and launchers already use. Spelling them
    // here lets the manifest reader name the same vocabulary rather than
    // restating it privately.
    public const string OutDir = "outDir";
    /// <summary>
    /// Changing any spelling here changes what both the writer and the reader use, so a value saved
    /// under the old spelling would no longer be found.
    /// </summary>
    public const string Fixes = "fixes";
    public const string Crop = "crop";
    public const string ExpectedSize = "expectedSize";
    public const string Target = "target";
    public const string AllPeople = "allPeople";
    public const string AnalysisIn = "analysisIn";
    public const string Trigger = "trigger";
    public const string Descriptor = "descriptor";
    public const string Style = "style";
    /// <summary>
    /// CaptionDir is a parameter key and is separate from the Caption job kind string.
    /// </summary>
    public const string CaptionDir = "captionDir";

    /// <summary>The separator every multi-value parameter this program writes uses.</summary>
    public const char PathSeparator = '\n';
}
