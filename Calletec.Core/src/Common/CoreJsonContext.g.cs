#pragma warning disable CS8618, CS0618
namespace Calletec.Core.Common;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Never, UseStringEnumConverter = false)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Rendering.Sittings.SittingPlanRecord))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Plans.AssetReference))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Plans.PlanBudget))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Analysis.ImageAnalysis))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Evaluation.ImageEvaluation))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Evaluation.DatasetReadiness))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Training.TrainingSettings))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Common.SubjectClass))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Common.CaptionStyle))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Common.Framing))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Common.EvaluationStatus))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Calletec.Core.Lifecycle.LikenessState))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Calletec.Core.Analysis.ImageAnalysis>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.Dictionary<string, global::Calletec.Core.Plans.AssetReference>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
internal sealed partial class CoreJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;
    /// <summary>
    /// Defines the source-generated JSON serialization contract for the <see
    /// cref="bool"/> type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> _NullableBoolean;
    /// <summary>
    /// Defines the source-generated JSON serialization contract for the <see
    /// cref="bool?"/> type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean => _NullableBoolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> _Double;
    /// <summary>
    /// Defines the source-generated JSON serialization contract for the <see
    /// cref="double"/> type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double => _Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> _NullableDouble;
    /// <summary>
    /// Defines the source-generated JSON serialization contract for the <see
    /// cref="double?"/> type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> NullableDouble => _NullableDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> Create_NullableDouble(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<double>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.FaceRegion> _FaceRegion;
    /// <summary>
    /// Defines the source-generated JSON serialization contract for the <see
    /// cref="global::Calletec.Core.Analysis.FaceRegion"/> type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.FaceRegion> FaceRegion => _FaceRegion ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.FaceRegion>)Options.GetTypeInfo(typeof(global::Calletec.Core.Analysis.FaceRegion));

    private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.FaceRegion> Create_FaceRegion(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Analysis.FaceRegion>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.FaceRegion> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Calletec.Core.Analysis.FaceRegion> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Core.Analysis.FaceRegion() { X = (int)args[0], Y = (int)args[1], W = (int)args[2], H = (int)args[3] },
                PropertyMetadataInitializer = _ => FaceRegionPropInit(options),
                ConstructorParameterMetadataInitializer = FaceRegionCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Calletec.Core.Analysis.FaceRegion).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = FaceRegionSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Calletec.Core.Analysis.FaceRegion>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FaceRegionPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Calletec.Core.Analysis.FaceRegion),
            Converter = null,
            Getter = static obj => ((global::Calletec.Core.Analysis.FaceRegion)obj).X,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "X",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Calletec.Core.Analysis.FaceRegion).GetProperty("X", InstanceMemberBindingFlags, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Calletec.Core.Analysis.FaceRegion),
            Converter = null,
            Getter = static obj => ((global::Calletec.Core.Analysis.FaceRegion)obj).Y,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Y",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Calletec.Core.Analysis.FaceRegion).GetProperty("Y", InstanceMemberBindingFlags, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Calletec.Core.Analysis.FaceRegion),
            Converter = null,
            Getter = static obj => ((global::Calletec.Core.Analysis.FaceRegion)obj).W,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "W",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Calletec.Core.Analysis.FaceRegion).GetProperty("W", InstanceMemberBindingFlags, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Calletec.Core.Analysis.FaceRegion),
            Converter = null,
            Getter = static obj => ((global::Calletec.Core.Analysis.FaceRegion)obj).H,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "H",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Calletec.Core.Analysis.FaceRegion).GetProperty("H", InstanceMemberBindingFlags, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

        return properties;
    }

    private void FaceRegionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Calletec.Core.Analysis.FaceRegion? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_x, value.X);
        writer.WriteNumber(PropName_y, value.Y);
        writer.WriteNumber(PropName_w, value.W);
        writer.WriteNumber(PropName_h, value.H);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] FaceRegionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "X",
            ParameterType = typeof(int),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Y",
            ParameterType = typeof(int),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "W",
            ParameterType = typeof(int),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "H",
            ParameterType = typeof(int),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true
        }
    };

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.ImageAnalysis> _ImageAnalysis;
    /// <summary>
    /// Defines the source-generated JSON serialization contract for the <see
    /// cref="global::Calletec.Core.Analysis.ImageAnalysis"/> type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.ImageAnalysis> ImageAnalysis => _ImageAnalysis ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.ImageAnalysis>)Options.GetTypeInfo(typeof(global::Calletec.Core.Analysis.ImageAnalysis));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.ImageAnalysis> Create_ImageAnalysis(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Analysis.ImageAnalysis>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Analysis.ImageAnalysis> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Calletec.Core.Analysis.ImageAnalysis> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Core.Analysis.ImageAnalysis() { Path = (string)args[0], ThumbPath = (string?)args[1], Ok = (bool)args[2], Error = (string?)args[3], Width = (int)args[4], Height = (int)args[5], Megapixels = (double)args[6], ShortSide = (int)args[7], Aspect = (double)args[8], Format = (string?)args[9], ExifRotated = (bool)args[10], Sharpness = (double)args[11], SharpnessScope = (string?)args[12], FaceCount = (int)args[13], FaceDetectFailed = (bool)args[14], FaceW = (int)args[15], FaceH = (int)args[16], FaceX = (int)args[17], FaceY = (int)args[18], Faces = (global::System.Collections.Generic.IReadOnlyList<global::Calletec.Core.Analysis.FaceRegion>?)args[19], FaceDirection = (string?)args[20], Expression = (string?)args[21], FaceProminence = (double)args[22], SecondFaceShare = (double)args[23], HasTextOverlay = (bool?)args[24], Phash = (string?)args[25], MeanLuminance = (double)args[26], CapturedAt = (global::System.DateTime?)args[27], ColourCast = (global::System.Collections.Generic.IReadOnlyList<double>?)args[28], LookColours = (global::System.Collections.Generic.IReadOnlyList<double>?)args[29], SourceVideo = (string?)args[30], SourceAtMilliseconds = (long?)args[31], SourceFrame = (string?)args[32], Look = (string?)args[33], FaceQuality = (double?)args[34] },
                PropertyMetadataInitializer = _ => ImageAnalysisPropInit(options),
                ConstructorParameterMetadataInitializer = ImageAnalysisCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Calletec.Core.Analysis.ImageAnalysis).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = ImageAnalysisSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Calletec.Core.Analysis.ImageAnalysis>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Common.CaptionStyle> _CaptionStyle;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Common.EvaluationStatus> _EvaluationStatus;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Common.Framing> _Framing;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Common.LoraTarget> _LoraTarget;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Common.SubjectClass> _SubjectClass;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Common.TimestepSampling> _TimestepSampling;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Common.TrainingPreset> _TrainingPreset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Evaluation.CompositionCounts> _CompositionCounts;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Evaluation.Criterion> _Criterion;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Evaluation.CriterionValue> _CriterionValue;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Evaluation.DatasetReadiness> _DatasetReadiness;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Evaluation.ImageEvaluation> _ImageEvaluation;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Evaluation.ReadinessTargets> _ReadinessTargets;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Lifecycle.LikenessState> _LikenessState;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Plans.AssetReference> _AssetReference;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Plans.PlanBudget> _PlanBudget;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.CraftTuple> _CraftTuple;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.CraftTupleAxis> _CraftTupleAxis;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SceneDuplicateFace> _SceneDuplicateFace;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SceneDuplicateFace?> _NullableSceneDuplicateFace;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SceneOutcomeState> _SceneOutcomeState;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SceneOutcomeState?> _NullableSceneOutcomeState;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SittingDirectionMode> _SittingDirectionMode;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SittingDirectionMode?> _NullableSittingDirectionMode;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SittingFrameVerdict> _SittingFrameVerdict;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SittingFrameVerdict?> _NullableSittingFrameVerdict;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SittingPlanRecord> _SittingPlanRecord;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SittingRecordKind> _SittingRecordKind;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SittingStopReason> _SittingStopReason;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.SittingStopReason?> _NullableSittingStopReason;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Training.TrainingSettings> _TrainingSettings;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Calletec.Core.Plans.AssetReference>> _DictionaryStringAssetReference;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> _DictionaryStringString;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<double>> _IReadOnlyListDouble;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Calletec.Core.Analysis.FaceRegion>> _IReadOnlyListFaceRegion;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Calletec.Core.Evaluation.Criterion>> _IReadOnlyListCriterion;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Calletec.Core.Rendering.Sittings.CraftTupleAxis>> _IReadOnlyListCraftTupleAxis;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> _IReadOnlyListInt32;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> _IReadOnlyListString;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Calletec.Core.Analysis.ImageAnalysis>> _ListImageAnalysis;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> _DateTime;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?> _NullableDateTime;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> _DateTimeOffset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> _NullableDateTimeOffset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> _JsonElement;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.TimeSpan> _TimeSpan;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.TimeSpan?> _NullableTimeSpan;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> _NullableInt32;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> _Int64;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> _NullableInt64;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;
}
