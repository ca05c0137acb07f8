// Machine-generated: System.Text.Json source-generation context.
// ReSharper disable all
#nullable disable

namespace Calletec.Core.Common
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Collections.Immutable;
    using Calletec.Core.Rendering.Sittings;
    using Calletec.Core.Plans;
    using Calletec.Core.Analysis;
    using Calletec.Core.Evaluation;
    using Calletec.Core.Training;
    using Calletec.Core.Lifecycle;

    /// <summary>
    /// Single source-generated JSON context for every document Calletec writes or
    /// reads: camelCase names, null values written, indented.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        UseStringEnumConverter = false,
        WriteIndented = true)]
    [JsonSerializable(typeof(global::Calletec.Core.Rendering.Sittings.SittingPlanRecord))]
    [JsonSerializable(typeof(global::Calletec.Core.Plans.AssetReference))]
    [JsonSerializable(typeof(global::Calletec.Core.Plans.PlanBudget))]
    [JsonSerializable(typeof(global::Calletec.Core.Analysis.ImageAnalysis))]
    [JsonSerializable(typeof(global::Calletec.Core.Evaluation.ImageEvaluation))]
    [JsonSerializable(typeof(global::Calletec.Core.Evaluation.DatasetReadiness))]
    [JsonSerializable(typeof(global::Calletec.Core.Training.TrainingSettings))]
    [JsonSerializable(typeof(global::Calletec.Core.Evaluation.SubjectClass))]
    [JsonSerializable(typeof(global::Calletec.Core.Evaluation.CaptionStyle))]
    [JsonSerializable(typeof(global::Calletec.Core.Evaluation.Framing))]
    [JsonSerializable(typeof(global::Calletec.Core.Evaluation.EvaluationStatus))]
    [JsonSerializable(typeof(global::Calletec.Core.Lifecycle.LikenessState))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Calletec.Core.Analysis.ImageAnalysis>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, global::Calletec.Core.Plans.AssetReference>))]
    [JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class CoreJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        // Writes an ImageAnalysis straight to the writer, bypassing per-property metadata lookups,
        // so the JSON key order is exactly the order of the calls below. Reordering, adding or
        // removing a call changes the document shape that readers of saved analyses see. Every
        // property is written on every call except the four source and look fields further down,
        // which are left out when null.
        private void ImageAnalysisSerializeHandler(Utf8JsonWriter writer, global::Calletec.Core.Analysis.ImageAnalysis? value)
        {
            // A null analysis becomes the JSON literal null rather than an empty object, so a list
            // of analyses can hold null entries that survive a round trip.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Core fields come first. String fields such as ThumbPath, Error and Format go through
            // WriteString, which writes a JSON null for a null string. The key is therefore always
            // present, matching the include-empty-values setting.
            writer.WriteStartObject();
            writer.WriteString(PropName_path, value.Path);
            writer.WriteString(PropName_thumbPath, value.ThumbPath);
            // Ok and Error travel together in the same record, so a failed analysis still produces
            // a complete object: the numeric fields are written with whatever values the record
            // holds, for example width 0 and height 0.
            writer.WriteBoolean(PropName_ok, value.Ok);
            writer.WriteString(PropName_error, value.Error);
            // Integers and doubles are written as plain JSON numbers. Utf8JsonWriter rejects a
            // double that is NaN or infinite by throwing, so a non-finite Megapixels, Aspect,
            // Sharpness or similar value stops the whole write rather than producing invalid JSON.
            writer.WriteNumber(PropName_width, value.Width);
            writer.WriteNumber(PropName_height, value.Height);
            writer.WriteNumber(PropName_megapixels, value.Megapixels);
            writer.WriteNumber(PropName_shortSide, value.ShortSide);
            writer.WriteNumber(PropName_aspect, value.Aspect);
            writer.WriteString(PropName_format, value.Format);
            writer.WriteBoolean(PropName_exifRotated, value.ExifRotated);
            writer.WriteNumber(PropName_sharpness, value.Sharpness);
            writer.WriteString(PropName_sharpnessScope, value.SharpnessScope);
            // FaceCount, FaceDetectFailed and the FaceW, FaceH, FaceX and FaceY box are written as
            // separate scalar keys alongside the full faces list below. The single box and the
            // list are stored independently, so both appear in the output.
            writer.WriteNumber(PropName_faceCount, value.FaceCount);
            writer.WriteBoolean(PropName_faceDetectFailed, value.FaceDetectFailed);
            writer.WriteNumber(PropName_faceW, value.FaceW);
            writer.WriteNumber(PropName_faceH, value.FaceH);
            writer.WriteNumber(PropName_faceX, value.FaceX);
            writer.WriteNumber(PropName_faceY, value.FaceY);
            // The faces list has its own handler. WritePropertyName must come first so that the
            // handler writes only the array value, or its own null, in the value position.
            writer.WritePropertyName(PropName_faces);
            IReadOnlyListFaceRegionSerializeHandler(writer, value.Faces);
            writer.WriteString(PropName_faceDirection, value.FaceDirection);
            writer.WriteString(PropName_expression, value.Expression);
            writer.WriteNumber(PropName_faceProminence, value.FaceProminence);
            writer.WriteNumber(PropName_secondFaceShare, value.SecondFaceShare);
            // HasTextOverlay is a nullable bool, so it goes through the NullableBoolean type info
            // instead of WriteBoolean. It yields true, false or null, keeping an unknown result
            // distinct from false.
            writer.WritePropertyName(PropName_hasTextOverlay);
            JsonSerializer.Serialize(writer, value.HasTextOverlay, NullableBoolean);
            writer.WriteString(PropName_phash, value.Phash);
            writer.WriteNumber(PropName_meanLuminance, value.MeanLuminance);
            // CapturedAt is a nullable DateTime written through NullableDateTime. A value becomes
            // an ISO 8601 string and a missing capture time becomes null.
            writer.WritePropertyName(PropName_capturedAt);
            JsonSerializer.Serialize(writer, value.CapturedAt, NullableDateTime);
            // ColourCast and LookColours are both lists of doubles and share one list handler.
            // Each is written as a JSON array of numbers, or null when the list is null.
            writer.WritePropertyName(PropName_colourCast);
            IReadOnlyListDoubleSerializeHandler(writer, value.ColourCast);
            writer.WritePropertyName(PropName_lookColours);
            IReadOnlyListDoubleSerializeHandler(writer, value.LookColours);
            {
                // Unlike every field above, SourceVideo is skipped entirely when null rather than
                // written as null. An analysis of a still photo then has no sourceVideo key at
                // all, so readers must treat a missing key the same as null. The property is read
                // once into a local so that the test and the write see the same value.
                var __v = value.SourceVideo;
                if (__v is not null)
                {
                    writer.WriteString(PropName_sourceVideo, __v);
                }
            }

            {
                // The same omit-when-null rule applies to the frame offset. When present, the long
                // is written through NullableInt64; for example, 1500 becomes
                // "sourceAtMilliseconds": 1500.
                var __v = value.SourceAtMilliseconds;
                if (__v is not null)
                {
                    writer.WritePropertyName(PropName_sourceAtMilliseconds);
                    JsonSerializer.Serialize(writer, __v, NullableInt64);
                }
            }

            {
                // SourceFrame is also left out when null, so the three source fields appear only
                // for records that carry a video origin.
                var __v = value.SourceFrame;
                if (__v is not null)
                {
                    writer.WriteString(PropName_sourceFrame, __v);
                }
            }

            {
                // Look follows the same omit-when-null rule, while the lookColours array above is
                // always written, even when Look is absent.
                var __v = value.Look;
                if (__v is not null)
                {
                    writer.WriteString(PropName_look, __v);
                }
            }

            // FaceQuality is the last key and goes back to the always-written rule: a null
            // nullable double is written as JSON null rather than omitted.
            writer.WritePropertyName(PropName_faceQuality);
            JsonSerializer.Serialize(writer, value.FaceQuality, NullableDouble);
            // Closes the object that was opened before Path. Every path through this method that
            // writes a start object reaches this line, because no step in between returns early.
            writer.WriteEndObject();
        }

        // Describes the 35 init-only members that reading fills in when building an ImageAnalysis.
        // Position is the index in the argument array collected while parsing, so positions must
        // run from 0 to 34 without gaps and match the creator's argument indices.
        // IsMemberInitializer marks each entry as a property set through an object initializer,
        // not a real constructor parameter.
        private static JsonParameterInfoValues[] ImageAnalysisCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Path is the only reference-typed entry whose IsNullable is false. Every other
                // string, list and nullable value-type entry is flagged as accepting null.
                Name = "Path",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ThumbPath",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Ok",
                ParameterType = typeof(bool),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Error",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Width",
                ParameterType = typeof(int),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Height",
                ParameterType = typeof(int),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Megapixels",
                ParameterType = typeof(double),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ShortSide",
                ParameterType = typeof(int),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Aspect",
                ParameterType = typeof(double),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Format",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ExifRotated",
                ParameterType = typeof(bool),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Sharpness",
                ParameterType = typeof(double),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "SharpnessScope",
                ParameterType = typeof(string),
                Position = 12,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceCount",
                ParameterType = typeof(int),
                Position = 13,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceDetectFailed",
                ParameterType = typeof(bool),
                Position = 14,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceW",
                ParameterType = typeof(int),
                Position = 15,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceH",
                ParameterType = typeof(int),
                Position = 16,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceX",
                ParameterType = typeof(int),
                Position = 17,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceY",
                ParameterType = typeof(int),
                Position = 18,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Faces",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Calletec.Core.Analysis.FaceRegion>),
                Position = 19,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceDirection",
                ParameterType = typeof(string),
                Position = 20,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Expression",
                ParameterType = typeof(string),
                Position = 21,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceProminence",
                ParameterType = typeof(double),
                Position = 22,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "SecondFaceShare",
                ParameterType = typeof(double),
                Position = 23,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "HasTextOverlay",
                ParameterType = typeof(bool?),
                Position = 24,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Phash",
                ParameterType = typeof(string),
                Position = 25,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "MeanLuminance",
                ParameterType = typeof(double),
                Position = 26,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "CapturedAt",
                ParameterType = typeof(DateTime?),
                Position = 27,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ColourCast",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<double>),
                Position = 28,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "LookColours",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<double>),
                Position = 29,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "SourceVideo",
                ParameterType = typeof(string),
                Position = 30,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "SourceAtMilliseconds",
                ParameterType = typeof(long?),
                Position = 31,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "SourceFrame",
                ParameterType = typeof(string),
                Position = 32,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Look",
                ParameterType = typeof(string),
                Position = 33,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FaceQuality",
                ParameterType = typeof(double?),
                Position = 34,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };

        // Public accessor for CaptionStyle metadata. It is resolved once through Options and then
        // cached in the backing field, so later calls return the same instance.
        public JsonTypeInfo<global::Calletec.Core.Evaluation.CaptionStyle> CaptionStyle
        {
            // Options.GetTypeInfo walks the options' resolver chain, which ends up calling
            // Create_CaptionStyle below. The cast is needed because GetTypeInfo returns the
            // non-generic JsonTypeInfo.
            get => _CaptionStyle ??= (JsonTypeInfo<global::Calletec.Core.Evaluation.CaptionStyle>)Options.GetTypeInfo(typeof(global::Calletec.Core.Evaluation.CaptionStyle));
        }

        // Builds CaptionStyle metadata in two steps. A converter for the enum registered on the
        // options at runtime wins if present; otherwise the built-in enum converter is used.
        private JsonTypeInfo<global::Calletec.Core.Evaluation.CaptionStyle> Create_CaptionStyle(JsonSerializerOptions options)
        {
            // Checks the options for a runtime custom converter for this enum. If one exists,
            // jsonTypeInfo already wraps it and the default branch is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Evaluation.CaptionStyle>(
                options, out JsonTypeInfo<global::Calletec.Core.Evaluation.CaptionStyle> jsonTypeInfo))
            {
                // The context sets UseStringEnumConverter to false, so the built-in enum converter
                // writes CaptionStyle as its underlying integer. Saved documents hold numbers,
                // which means renumbering or reordering the enum's members changes the meaning of
                // files already written.
                jsonTypeInfo = (JsonTypeInfo<global::Calletec.Core.Evaluation.CaptionStyle>)JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Evaluation.CaptionStyle>(options, JsonMetadataServices.GetEnumConverter<global::Calletec.Core.Evaluation.CaptionStyle>(options));
            }
            // Records this context as the resolver that produced the metadata in both branches,
            // including when a runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // EvaluationStatus uses the same lazy, cache-once accessor as CaptionStyle, so the first
        // read triggers Create_EvaluationStatus through Options.
        public JsonTypeInfo<global::Calletec.Core.Evaluation.EvaluationStatus> EvaluationStatus
        {
            get => _EvaluationStatus ??= (JsonTypeInfo<global::Calletec.Core.Evaluation.EvaluationStatus>)Options.GetTypeInfo(typeof(global::Calletec.Core.Evaluation.EvaluationStatus));
        }

        private JsonTypeInfo<global::Calletec.Core.Evaluation.EvaluationStatus> Create_EvaluationStatus(JsonSerializerOptions options)
        {
            // A runtime converter on the options takes priority here as well. Otherwise the status
            // is stored as an integer, so a stored status depends on the enum's numeric values
            // staying fixed.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Evaluation.EvaluationStatus>(
                options, out JsonTypeInfo<global::Calletec.Core.Evaluation.EvaluationStatus> jsonTypeInfo))
            {
                jsonTypeInfo = (JsonTypeInfo<global::Calletec.Core.Evaluation.EvaluationStatus>)JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Evaluation.EvaluationStatus>(options, JsonMetadataServices.GetEnumConverter<global::Calletec.Core.Evaluation.EvaluationStatus>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Framing follows the same cached accessor pattern. Its value is written as an integer
        // unless the options carry a custom converter.
        public JsonTypeInfo<global::Calletec.Core.Evaluation.Framing> Framing
        {
            get => _Framing ??= (JsonTypeInfo<global::Calletec.Core.Evaluation.Framing>)Options.GetTypeInfo(typeof(global::Calletec.Core.Evaluation.Framing));
        }

        private JsonTypeInfo<global::Calletec.Core.Evaluation.Framing> Create_Framing(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Evaluation.Framing>(
                options, out JsonTypeInfo<global::Calletec.Core.Evaluation.Framing> jsonTypeInfo))
            {
                // Falls back to the built-in numeric enum converter for Framing when no runtime
                // converter was found.
                jsonTypeInfo = (JsonTypeInfo<global::Calletec.Core.Evaluation.Framing>)JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Evaluation.Framing>(options, JsonMetadataServices.GetEnumConverter<global::Calletec.Core.Evaluation.Framing>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // LoraTarget is another enum handled by the same two-step creation, so a stored target is
        // an integer tied to the enum's member values.
        public JsonTypeInfo<global::Calletec.Core.Training.LoraTarget> LoraTarget
        {
            get => _LoraTarget ??= (JsonTypeInfo<global::Calletec.Core.Training.LoraTarget>)Options.GetTypeInfo(typeof(global::Calletec.Core.Training.LoraTarget));
        }

        private JsonTypeInfo<global::Calletec.Core.Training.LoraTarget> Create_LoraTarget(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Training.LoraTarget>(
                options, out JsonTypeInfo<global::Calletec.Core.Training.LoraTarget> jsonTypeInfo))
            {
                jsonTypeInfo = (JsonTypeInfo<global::Calletec.Core.Training.LoraTarget>)JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Training.LoraTarget>(options, JsonMetadataServices.GetEnumConverter<global::Calletec.Core.Training.LoraTarget>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // SubjectClass is an enum listed directly among the serializable types. Like the others it
        // is written as a number by default.
        public JsonTypeInfo<global::Calletec.Core.Evaluation.SubjectClass> SubjectClass
        {
            get => _SubjectClass ??= (JsonTypeInfo<global::Calletec.Core.Evaluation.SubjectClass>)Options.GetTypeInfo(typeof(global::Calletec.Core.Evaluation.SubjectClass));
        }

        private JsonTypeInfo<global::Calletec.Core.Evaluation.SubjectClass> Create_SubjectClass(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Evaluation.SubjectClass>(
                options, out JsonTypeInfo<global::Calletec.Core.Evaluation.SubjectClass> jsonTypeInfo))
            {
                jsonTypeInfo = (JsonTypeInfo<global::Calletec.Core.Evaluation.SubjectClass>)JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Evaluation.SubjectClass>(options, JsonMetadataServices.GetEnumConverter<global::Calletec.Core.Evaluation.SubjectClass>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // TimestepSampling metadata is also resolved lazily and cached on first access.
        public JsonTypeInfo<global::Calletec.Core.Training.TimestepSampling> TimestepSampling
        {
            get => _TimestepSampling ??= (JsonTypeInfo<global::Calletec.Core.Training.TimestepSampling>)Options.GetTypeInfo(typeof(global::Calletec.Core.Training.TimestepSampling));
        }

        private JsonTypeInfo<global::Calletec.Core.Training.TimestepSampling> Create_TimestepSampling(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Training.TimestepSampling>(
                options, out JsonTypeInfo<global::Calletec.Core.Training.TimestepSampling> jsonTypeInfo))
            {
                // Without a runtime converter, TimestepSampling is read and written as its
                // underlying integer.
                jsonTypeInfo = (JsonTypeInfo<global::Calletec.Core.Training.TimestepSampling>)JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Training.TimestepSampling>(options, JsonMetadataServices.GetEnumConverter<global::Calletec.Core.Training.TimestepSampling>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // TrainingPreset uses the same cached accessor, so presets in saved training settings are
        // stored by number.
        public JsonTypeInfo<global::Calletec.Core.Training.TrainingPreset> TrainingPreset
        {
            get => _TrainingPreset ??= (JsonTypeInfo<global::Calletec.Core.Training.TrainingPreset>)Options.GetTypeInfo(typeof(global::Calletec.Core.Training.TrainingPreset));
        }

        private JsonTypeInfo<global::Calletec.Core.Training.TrainingPreset> Create_TrainingPreset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Training.TrainingPreset>(
                options, out JsonTypeInfo<global::Calletec.Core.Training.TrainingPreset> jsonTypeInfo))
            {
                // Numeric enum converter fallback for TrainingPreset; the same rule on stable
                // member values applies.
                jsonTypeInfo = (JsonTypeInfo<global::Calletec.Core.Training.TrainingPreset>)JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Training.TrainingPreset>(options, JsonMetadataServices.GetEnumConverter<global::Calletec.Core.Training.TrainingPreset>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Accessor for CompositionCounts metadata, a four-integer object rather than an enum. It
        // is cached after the first resolution through Options.
        public JsonTypeInfo<global::Calletec.Core.Evaluation.CompositionCounts> CompositionCounts
        {
            get => _CompositionCounts ??= (JsonTypeInfo<global::Calletec.Core.Evaluation.CompositionCounts>)Options.GetTypeInfo(typeof(global::Calletec.Core.Evaluation.CompositionCounts));
        }

        // Builds CompositionCounts object metadata unless a runtime converter for the type is
        // registered. The properties are init-only, so the object can only be created from the
        // collected arguments, never created empty and then filled.
        private JsonTypeInfo<global::Calletec.Core.Evaluation.CompositionCounts> Create_CompositionCounts(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Evaluation.CompositionCounts>(
                options, out JsonTypeInfo<global::Calletec.Core.Evaluation.CompositionCounts> jsonTypeInfo))
            {
                // ObjectCreator is null because the type is never created empty. Reading gathers
                // all four values into an argument array and builds the object once at the end.
                JsonObjectInfoValues<global::Calletec.Core.Evaluation.CompositionCounts> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Core.Evaluation.CompositionCounts
                    {
                        // Each cast unboxes an argument slot whose index must match the position
                        // given in CompositionCountsCtorParamInit. A key missing from the JSON
                        // leaves its slot at the int default, so {"medium":3} reads as Closeup 0,
                        // Medium 3, Full 0, Unknown 0.
                        Closeup = (int)args[0],
                        Medium = (int)args[1],
                        Full = (int)args[2],
                        Unknown = (int)args[3],
                    },
                    PropertyMetadataInitializer = _ => CompositionCountsPropInit(options),
                    ConstructorParameterMetadataInitializer = CompositionCountsCtorParamInit,
                    ConstructorAttributeProviderFactory = 
                    static () => typeof(global::Calletec.Core.Evaluation.CompositionCounts).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CompositionCountsSerializeHandler,
                };

                // Combines the creator, the property and parameter metadata and the fast-path
                // SerializeHandler into one type info for the options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling means the options' own number handling applies, so under
                // default options counts must appear as JSON numbers, not quoted strings.
                jsonTypeInfo.NumberHandling = null;
            }
            // Tags the metadata with this context whichever branch produced it, matching the enum
            // creators above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Returns one JsonPropertyInfo per count, in the order Closeup, Medium, Full, Unknown.
        // That order matches the serialize handler below and the argument positions used by the
        // creator.
        private static JsonPropertyInfo[] CompositionCountsPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of members added below. A fifth property
            // would need both this size and the creator's argument list to grow.
            var properties = new JsonPropertyInfo[4];
            // Closeup metadata. The getter casts the boxed object back to CompositionCounts. The
            // setter always throws, because an init-only property cannot be assigned after
            // creation and reading sets it through the creator instead.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Evaluation.CompositionCounts),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Evaluation.CompositionCounts)obj).Closeup,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Closeup",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Evaluation.CompositionCounts).GetProperty("Closeup", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // PropertyName holds the member name and JsonPropertyName is null, so the camelCase
            // naming policy turns "Closeup" into the JSON key "closeup".
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Medium metadata mirrors Closeup: a typed int getter, a setter that throws, and a key
            // derived by camelCase, "medium".
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Evaluation.CompositionCounts),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Evaluation.CompositionCounts)obj).Medium,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Medium",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Evaluation.CompositionCounts).GetProperty("Medium", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 1 holds Medium, keeping the array order aligned with argument index 1 in the
            // creator.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Full metadata, with the same init-only rules. Its JSON key becomes "full".
            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Evaluation.CompositionCounts),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Evaluation.CompositionCounts)obj).Full,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Full",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Evaluation.CompositionCounts).GetProperty("Full", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 2 holds Full, matching args[2] in the creator.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Unknown metadata, the last of the four counts. Its key becomes "unknown".
            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Evaluation.CompositionCounts),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Evaluation.CompositionCounts)obj).Unknown,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Unknown",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Evaluation.CompositionCounts).GetProperty("Unknown", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 3 holds Unknown, matching args[3], which completes the four-entry array.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // The returned array is used when the type info's properties are first needed, through
            // the PropertyMetadataInitializer set above.
            return properties;
        }
        // Fast-path writer for CompositionCounts that writes the four counts in a fixed order.
        // With the options' indentation, counts of 5, 2, 0 and 1 become an object with the keys
        // closeup, medium, full and unknown holding those numbers.
        private void CompositionCountsSerializeHandler(Utf8JsonWriter writer, global::Calletec.Core.Evaluation.CompositionCounts? value)
        {
            // A null CompositionCounts becomes the JSON literal null, not an object of zeros, so
            // an absent breakdown stays distinct from an empty one.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // All four counts are always written, including zeros, so a reader sees every key even
            // for an empty dataset.
            writer.WriteStartObject();
            writer.WriteNumber(PropName_closeup, value.Closeup);
            writer.WriteNumber(PropName_medium, value.Medium);
            writer.WriteNumber(PropName_full, value.Full);
            writer.WriteNumber(PropName_unknown, value.Unknown);
            writer.WriteEndObject();
        }
    }
}
