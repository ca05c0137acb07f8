/*
 * The JSON settings the analysis and evaluation documents are written and read with: those of
 * CalletecJson, indented.
 */
namespace Calletec.Core.Evaluation;

public static class EvaluationJson
{
    public static JsonSerializerOptions Options { get; } = CalletecJson.Build(indented: true);
}
