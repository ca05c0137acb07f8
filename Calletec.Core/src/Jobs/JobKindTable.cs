/*
 * The job kinds this build submits, each declared once with the consent rule the submission path
 * checks and whether its work may leave this computer (to a rented GPU or Calletec Cloud). A kind
 * that is not declared here is never sent.
 */
namespace Calletec.Core.Jobs;

/// <summary>One declared job kind.</summary>
/// <param name="MayLeaveThisComputer">Whether the job may run on a rented or cloud machine.</param>
public sealed record JobKindDeclaration(string Kind, JobConsentRule Consent, bool MayLeaveThisComputer);

/// <summary>The declared job kinds, by name.</summary>
public sealed class JobKindTable
{
    private readonly FrozenDictionary<string, JobKindDeclaration> _byKind;

    public JobKindTable(IEnumerable<JobKindDeclaration> declarations)
    {
        ArgumentNullException.ThrowIfNull(declarations);
        _byKind = declarations.ToFrozenDictionary(d => d.Kind, StringComparer.Ordinal);
    }

    /// <summary>The kinds this build ships.</summary>
    public static JobKindTable Shipped { get; } = new(
    [
        new("analyze", JobConsentRule.PhotographsStayOnThisComputer, false),
        new("prep", JobConsentRule.PhotographsStayOnThisComputer, false),
        new("curate", JobConsentRule.PhotographsStayOnThisComputer, false),
        new("frames", JobConsentRule.PhotographsStayOnThisComputer, false),
        new("caption", JobConsentRule.PhotographsStayOnThisComputer, false),
        new("train-pipeline", JobConsentRule.UploadNeedsPermittingRecord, true),
        new("render", JobConsentRule.LikenessMustStand, true),
        new("sittings-run", JobConsentRule.LikenessMustStand, true),
        new("models-hydrate", JobConsentRule.NoPersonPictured, true),
        new("photographs-hydrate", JobConsentRule.UploadCheckedBeforeItLeft, true),
        new("voice-prepare", JobConsentRule.LikenessCoversVoice, false),
        new("voice-speak", JobConsentRule.LikenessCoversVoice, false),
    ]);

    public IReadOnlyCollection<JobKindDeclaration> All => _byKind.Values;

    public bool TryGet(string? kind, out JobKindDeclaration declaration)
    {
        if (kind is not null && _byKind.TryGetValue(kind, out var found))
        {
            declaration = found;
            return true;
        }

        declaration = null!;
        return false;
    }

    /// <summary>The declaration of a kind; throws for a kind this build does not declare.</summary>
    /// <exception cref="InvalidOperationException">The kind is not declared.</exception>
    public JobKindDeclaration Require(string? kind)
        => TryGet(kind, out var declaration)
            ? declaration
            : throw new InvalidOperationException($"The job kind '{kind}' is not one this build declares, so it is not sent.");
}
