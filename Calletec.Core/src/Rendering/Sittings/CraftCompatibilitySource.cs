/*
 * Records where a compatibility fact was cited from, as a label plus a positive line number, and
 * prints it as "label:line" using the invariant culture. A label is accepted in one of two forms:
 * a sub-table written as "11" and a letter from 'a' to 'g', or a requirement label starting "FR-".
 * EnsureValid applies both label checks and the line check, and it throws instead of returning a
 * verdict. IsSectionEleven uses only the sub-table check, so it is false for a requirement label
 * that is otherwise valid.
 */
using System.Globalization;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// Where one of the compatibility research's facts was taken from, in full enough to turn to it: the
/// brief's sub-table, and the document line the brief printed the value on.
/// </summary>
/// <param name="SubTable">Sub-table 11a through 11g, or a requirement label such as FR-C11.</param>
/// <param name="BriefLine">The brief line the value is reported on.</param>
public sealed record CraftCompatibilitySource(string SubTable, int BriefLine)
{
    /// <summary>Whether this is one of the research brief's sub-tables, as distinct from a requirement
    /// table it does not carry.</summary>
    public bool IsSectionEleven => IsSubTableLabel(SubTable);

    /// <inheritdoc/>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{SubTable}:{BriefLine}");

    /// <summary>
    /// Refuses a citation that points at no sub-table this suite carries and at no requirement either,
    /// or at a line that is not a line.
    /// </summary>
    public void EnsureValid()
    {
        // A label needs to pass only one of the two shapes. For example, "11h" fails both: its
        // letter is past 'g', and it lacks the "FR-" prefix.
        if (!IsSubTableLabel(SubTable) && !IsRequirementLabel(SubTable))
        {
            throw new InvalidOperationException(
                $"The compatibility source \"{SubTable}\" is neither one of the research brief's " +
                "sub-tables, 11a through 11g, nor a requirement label such as FR-C11. A verdict " +
                "that cannot be cited cannot be reviewed against what it was transcribed from.");
        }

        if (BriefLine <= 0)
        {
            throw new InvalidOperationException(
                $"The compatibility source \"{SubTable}\" names line {BriefLine.ToString(CultureInfo.InvariantCulture)}, which is not a line of any document.");
        }
    }

    // Sub-table labels are "11" followed by one letter from 'a' through 'g'.
    private static bool IsSubTableLabel(string value)
        => value.Length == 3 && value[0] == '1' && value[1] == '1' && value[2] >= 'a' && value[2] <= 'g';

    // FR-C11, FR-EN2c, FR-V5: "FR-" followed by at least one ASCII letter, digit or dot.
    private static bool IsRequirementLabel(string value)
    {
        // The length floor rejects a bare "FR-" with nothing after the prefix. The ordinal
        // comparison is case-sensitive, so "fr-C11" is refused.
        if (value.Length < 4 || !value.StartsWith("FR-", StringComparison.Ordinal))
        {
            return false;
        }

        // Scanning starts after the prefix. For "FR-EN2c" the characters E, N, 2 and c all pass. A
        // hyphen, a space or a non-ASCII letter returns false.
        foreach (var letter in value.AsSpan(3))
        {
            if (!char.IsAsciiLetterOrDigit(letter) && letter != '.')
            {
                return false;
            }
        }

        return true;
    }
}
