/*
 * The kinds of value a criterion can hold, and the reasons selection gave for keeping or setting
 * aside each photograph.
 */
namespace Calletec.Core.Evaluation;

public enum CriterionValueKind
{
    Null,
    Number,
    Text,
    Bool,
}

/// <summary>
/// Why a photograph was kept or set aside during selection.
/// </summary>
public enum SelectionReason
{
    KeptForVariety,
    KeptOnScore,
    SetAsideNearDuplicate,
    BelowMinimum,
    Unframed,
    PlacesFilled,
    LookFilled,
}
