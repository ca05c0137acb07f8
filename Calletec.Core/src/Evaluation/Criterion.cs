/*
 * One measured check of a photograph: what was measured, the least Calletec can train on, the
 * ideal, and whether the measurement meets each. CriterionValue holds a number, text, a yes/no or
 * nothing, and CriterionValueFormatter writes it the one invariant way the review shows it.
 */
namespace Calletec.Core.Evaluation;

/// <summary>A number, text, a yes/no or nothing.</summary>
public sealed record CriterionValue
{
    public static CriterionValue Null { get; } = new();

    public CriterionValueKind Kind { get; init; }

    public double? NumberValue { get; init; }

    public string? TextValue { get; init; }

    public bool? BoolValue { get; init; }

    public static CriterionValue Number(double value) => new() { Kind = CriterionValueKind.Number, NumberValue = value };

    public static CriterionValue Text(string? value)
        => value is null ? Null : new() { Kind = CriterionValueKind.Text, TextValue = value };

    public static CriterionValue Bool(bool value) => new() { Kind = CriterionValueKind.Bool, BoolValue = value };
}

/// <summary>One check of a photograph against its minimum and its ideal.</summary>
public sealed record Criterion
{
    /// <summary>The check's key, for example "resolution" or "singleFace".</summary>
    public required string Key { get; init; }

    /// <summary>The check's name as shown.</summary>
    public string Label { get; init; } = string.Empty;

    public CriterionValue Actual { get; init; } = CriterionValue.Null;

    public CriterionValue Min { get; init; } = CriterionValue.Null;

    public CriterionValue Ideal { get; init; } = CriterionValue.Null;

    public bool MeetsMin { get; init; }

    public bool MeetsIdeal { get; init; }

    /// <summary>False where the check does not apply to this photograph (no face to size, say).</summary>
    public bool Applicable { get; init; } = true;

    public string? Note { get; init; }
}

/// <summary>Writes a criterion value as the review shows it.</summary>
public static class CriterionValueFormatter
{
    public static string Format(CriterionValue? value) => value?.Kind switch
    {
        CriterionValueKind.Number => value.NumberValue is { } number
            ? number.ToString(Math.Abs(number % 1) < 1e-9 ? "0" : "0.##", CultureInfo.InvariantCulture)
            : string.Empty,
        CriterionValueKind.Text => value.TextValue ?? string.Empty,
        CriterionValueKind.Bool => value.BoolValue == true ? "yes" : "no",
        _ => "—",
    };
}
