/*
 * Exception that carries manifest issues; its message joins the text of every issue.
 */
namespace Calletec.Runtime.Manifest;

public sealed class ManifestValidationException : Exception
{
    public IReadOnlyList<ManifestValidationIssue> Issues { get; }

    public ManifestValidationException(IReadOnlyList<ManifestValidationIssue> issues)
        : base(Format(issues))
    {
        Issues = issues;
    }

    private static string Format(IReadOnlyList<ManifestValidationIssue> issues)
    {
        // Format runs inside the base-constructor call, so a null list is rejected before Issues
        // is assigned.
        ArgumentNullException.ThrowIfNull(issues);
        // Issues "A" and "B" give "Invalid runtime manifest: A; B".
        return "Invalid runtime manifest: " + string.Join("; ", issues.Select(i => i.Message));
    }

    public ManifestValidationException(string message)
        : base(message)
    {
        // Message-only constructors leave Issues empty rather than null.
        Issues = [];
    }

    public ManifestValidationException()
        : base("The runtime manifest is invalid.")
    {
        Issues = [];
    }
}
