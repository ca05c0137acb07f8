/*
 * Three grades for an evaluation band, numbered in the order Fail, Min, Ideal. The string enum
 * converter writes them to JSON by name, so renaming a member changes the text that gets stored.
 */
using System.Text.Json.Serialization;

namespace Calletec.Core.Common;

/// <summary>
/// Whether a counted evaluation band passed -- the single definition everything that grades
/// a band uses, so the console's verdict and the report a person reads beside it cannot disagree.
/// </summary>
/// <remarks>
/// Min is the budget and ideal is the target. Fail is below min.
/// </remarks>
[JsonConverter(typeof(JsonStringEnumConverter<EvaluationStatus>))]
public enum EvaluationStatus
{
    Fail,
    Min,
    Ideal,
}
