namespace Calletec.Core.ModelChoice;

/// <summary>
/// Which licences a model may ship under. Shipping a model redistributes it under its
/// own terms, so a licence that reserves that is refused.
///
/// An expression the policy cannot answer for stays refused, so a licence this build has
/// never been shown fails closed.
/// </summary>
public static class CommercialLicences
{
    /// <summary>
    /// Terms are compared ordinally after trimming, so their spelling and case must match these
    /// entries exactly.
    /// </summary>
    public static IReadOnlyList<string> Allowed { get; } = new[]
    {
        "MIT",
        "Apache-2.0",
        "BSD-2-Clause",
        "BSD-3-Clause",
        "CC0-1.0",
        "CC-BY-4.0",
        "LicenseRef-krea-2-community-license",
    };

    /// <summary>
    /// Whether <paramref name="expression"/> permits distributing a model. The expression
    /// is an SPDX expression whose terms are separated by " AND " or " OR " (single
    /// spaces, as SPDX writes them). A disjunction is permitted when any of its terms is,
    /// a conjunction only when all of its terms are, and a single term only when it is in
    /// <see cref="Allowed"/>. Blank, or any expression with grouping or a " WITH "
    /// exception: refused.
    /// </summary>
    public static bool Permit(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression)
            || expression.Contains('(', StringComparison.Ordinal)
            || expression.Contains(" WITH ", StringComparison.Ordinal))
        {
            return false;
        }

        // OR is split before AND, which makes AND bind tighter. "MIT AND X OR Apache-2.0" splits
        // into "MIT AND X", which is refused, and "Apache-2.0", which is allowed, so the whole
        // expression is permitted.
        if (expression.Contains(" OR ", StringComparison.Ordinal))
        {
            return expression.Split(" OR ").Any(term => Permit(term.Trim()));
        }

        if (expression.Contains(" AND ", StringComparison.Ordinal))
        {
            return expression.Split(" AND ").All(term => Permit(term.Trim()));
        }

        // Separators are matched in upper case only, so "MIT or Apache-2.0" reaches this line as
        // one term and is refused.
        return Allowed.Contains(expression.Trim(), StringComparer.Ordinal);
    }
}
