/*
 * Licensed feature identifiers as constant dotted strings, grouped by prefix such as repair,
 * training and scenes. Because they are const, each value is copied into any code that uses it
 * when that code is built.
 */
namespace Calletec.Core.Licensing.Features;

/// <summary>
/// The identifiers of licensed features.
/// </summary>
public static class FeatureId
{
    public const string RepairAll = "repair.all";
    public const string RepairOne = "repair.one";
    public const string CropCloseup = "crop.closeup";
    public const string ExpressionReread = "expression.reread";
    public const string TrainingHighFidelity = "training.high-fidelity";
    public const string TrainingAdvanced = "training.advanced";
    public const string ModelsUpdate = "models.update";
    public const string SceneAdapters = "scenes.adapters";
    public const string SittingsRun = "sittings.run";
}
