using System.Diagnostics;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The activity names the New Likeness wizard traces under — one vocabulary, so that a
/// support view can read the screen's waits by name.
/// </summary>
internal static class NewLikenessTelemetry
{
    /// <summary>
    /// The source the screen's activities are made under. One for the whole wizard.
    /// </summary>
    public static readonly ActivitySource Source = new("Calletec.NewLikeness");

    /// <summary>The wizard's arrival work.</summary>
    public const string Arrival = "newlikeness.arrival";

    /// <summary>Examining the chosen files.</summary>
    public const string Examine = "newlikeness.examine";

    /// <summary>Fetching the chosen photographs.</summary>
    public const string Fetch = "newlikeness.fetch";

    /// <summary>Preparing a working set.</summary>
    public const string Prepare = "newlikeness.prepare";

    /// <summary>Curating what goes in.</summary>
    public const string Curate = "newlikeness.curate";

    /// <summary>Building the thumbnails for a set.</summary>
    public const string Thumbnails = "newlikeness.thumbnails";

    /// <summary>Reading the folder.</summary>
    public const string ReadFolder = "newlikeness.readfolder";

    /// <summary>
    /// The tag that carries the number of photographs an activity was made for.
    /// </summary>
    public const string PhotographsTag = "newlikeness.photographs";

    /// <summary>
    /// Opens an activity for a run — its name, and the number of photographs it is about, at start, so even
    /// a run that is cancelled or faults still names what it was for.
    /// </summary>
    /// <param name="name">Which activity.</param>
    /// <param name="photographs">The number of photographs the work is for; may be 0 when there is none.</param>
    public static Activity? StartWait(string name, int photographs) =>
        Source.StartActivity(name, ActivityKind.Internal)?.SetTag(PhotographsTag, photographs);
}
