using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;
using Calletec.Core.Lifecycle;
using Calletec.Core.Plans;
using Calletec.Core.Rendering.Sittings;
using Calletec.Core.Training;
using System.Text.Json.Serialization;

namespace Calletec.Core.Common;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    UseStringEnumConverter = false)]
[JsonSerializable(typeof(SittingPlanRecord))]
[JsonSerializable(typeof(AssetReference))]
[JsonSerializable(typeof(PlanBudget))]
[JsonSerializable(typeof(ImageAnalysis))]
[JsonSerializable(typeof(ImageEvaluation))]
[JsonSerializable(typeof(DatasetReadiness))]
[JsonSerializable(typeof(TrainingSettings))]
[JsonSerializable(typeof(SubjectClass))]
[JsonSerializable(typeof(CaptionStyle))]
[JsonSerializable(typeof(Framing))]
[JsonSerializable(typeof(EvaluationStatus))]
[JsonSerializable(typeof(LikenessState))]
[JsonSerializable(typeof(System.Collections.Generic.List<ImageAnalysis>))]
[JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, string>))]
[JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, AssetReference>))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
internal sealed partial class CoreJsonContext : JsonSerializerContext;
