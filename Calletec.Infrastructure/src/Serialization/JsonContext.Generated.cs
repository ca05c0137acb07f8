/*
 * Supplies System.Text.Json metadata and a direct write path for the plan and rendering record
 * types, so these types are read and written through this context's precomputed descriptions. Each
 * public type-info property asks Options for the metadata of one type on first use and caches it.
 * Each Create_ method builds that metadata, and a converter registered on the options for the type
 * takes precedence over the setup the method would otherwise use. Enums get a text converter,
 * their Nullable forms wrap it, and records get object metadata. The PlanRecord write handler
 * emits properties in a fixed order, omits absent ones, and hands nested values to their own
 * handlers or type infos.
 */
namespace Calletec.Infrastructure.Serialization
{
    using global::Calletec.Core.Rendering;
    using global::Calletec.Core.Rendering.Sittings;
    using global::Calletec.Core.Planning;
    using global::Calletec.Core.Plans;
    using global::Calletec.Core.Analysis;
    using global::Calletec.Core.Outputs;
    using global::Calletec.Core.Evaluation;
    using global::Calletec.Infrastructure.Consent;
    using global::Calletec.Infrastructure.Licensing;
    using global::Calletec.Infrastructure.Hardware;
    using global::Calletec.Infrastructure.Cloud;
    using global::Calletec.Infrastructure.Hostinger;
    using global::Calletec.Infrastructure.Measurement;
    using global::Calletec.Infrastructure.Models;
    using global::Calletec.Infrastructure.OutputMark;
    using global::Calletec.Infrastructure.Pipeline;
    using global::Calletec.Infrastructure.RunPod;
    using global::Calletec.Infrastructure.Transport.RemoteJobApi;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    
    internal sealed partial class InfrastructureJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Writes one PlanRecord as a single JSON object. Kind always comes first, and the optional
        /// members follow in the order of the checks below, ending with the stop reason. Each
        /// optional member is emitted only when it holds a value. A record that sets only Kind,
        /// PlanId and State therefore produces exactly three properties and nothing for the other
        /// fourteen.
        /// </summary>
        private void PlanRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Calletec.Core.Plans.PlanRecord? value)
        {
            // A null record becomes the JSON literal null rather than an empty object, and the
            // method returns before any property is written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            // Every later write lands inside this object, so no path that passes this line may
            // return before the closing call at the end.
            writer.WriteStartObject();
    
            // Kind is the only member written unconditionally, because it is a non-nullable enum
            // with no empty state to skip. It goes through the PlanRecordKind type info, which
            // writes it as text unless the options supply another converter.
            writer.WritePropertyName(PropName_kind);
            JsonSerializer.Serialize(writer, value.Kind, PlanRecordKind);
            // Strings are tested only against null. An empty string is still written as an empty
            // JSON string.
            if (value.PlanId != null)
            {
                writer.WriteString(PropName_planId, value.PlanId);
            }
    
            if (value.PlanKind != null)
            {
                writer.WriteString(PropName_planKind, value.PlanKind);
            }
    
            // Nullable value members are tested with HasValue, and the whole Nullable is then
            // passed to the nullable type info, whose converter unwraps it. A missing CreatedUtc
            // produces no property at all rather than a property set to null.
            if (value.CreatedUtc.HasValue)
            {
                writer.WritePropertyName(PropName_createdUtc);
                JsonSerializer.Serialize(writer, value.CreatedUtc, NullableDateTimeOffset);
            }
    
            // Only an absent count is skipped. A StepCount of 0 has a value and is written as 0.
            if (value.StepCount.HasValue)
            {
                writer.WritePropertyName(PropName_stepCount);
                JsonSerializer.Serialize(writer, value.StepCount, NullableInt32);
            }
    
            // Index follows the same rule: zero or a negative number is written, and only an
            // absent value is left out.
            if (value.Index.HasValue)
            {
                writer.WritePropertyName(PropName_index);
                JsonSerializer.Serialize(writer, value.Index, NullableInt32);
            }
    
            if (value.Capability != null)
            {
                writer.WriteString(PropName_capability, value.Capability);
            }
    
            // The property name is written first, so the dictionary handler must write exactly one
            // JSON value after it. A non-null but empty map is still written.
            if (value.Scalars != null)
            {
                writer.WritePropertyName(PropName_scalars);
                IReadOnlyDictionaryStringStringSerializeHandler(writer, value.Scalars);
            }
    
            // Asset references are written by their own dictionary handler under the same
            // one-value rule. An empty map is kept, and a null map is omitted.
            if (value.Assets != null)
            {
                writer.WritePropertyName(PropName_assets);
                IReadOnlyDictionaryStringAssetReferenceSerializeHandler(writer, value.Assets);
            }
    
            // Budget is written inline by its own object handler rather than through
            // JsonSerializer, so it follows that handler's property order and skipping rules.
            if (value.Budget != null)
            {
                writer.WritePropertyName(PropName_budget);
                PlanBudgetSerializeHandler(writer, value.Budget);
            }
    
            // State uses the nullable step-outcome type info. That wraps the step-outcome enum
            // converter, so a set state appears as the same text a plain StepOutcomeState would.
            if (value.State.HasValue)
            {
                writer.WritePropertyName(PropName_state);
                JsonSerializer.Serialize(writer, value.State, NullableStepOutcomeState);
            }
    
            // FailureText is written only when not null, so a record whose state is set but has no
            // failure text gets no failureText property.
            if (value.FailureText != null)
            {
                writer.WriteString(PropName_failureText, value.FailureText);
            }
    
            // StartedUtc, CompletedUtc and HeartbeatUtc share one nullable date-time type info, so
            // all three use the same text format when present.
            if (value.StartedUtc.HasValue)
            {
                writer.WritePropertyName(PropName_startedUtc);
                JsonSerializer.Serialize(writer, value.StartedUtc, NullableDateTimeOffset);
            }
    
            if (value.CompletedUtc.HasValue)
            {
                writer.WritePropertyName(PropName_completedUtc);
                JsonSerializer.Serialize(writer, value.CompletedUtc, NullableDateTimeOffset);
            }
    
            // WorkerVersion is skipped only when absent. A version of 0 is written.
            if (value.WorkerVersion.HasValue)
            {
                writer.WritePropertyName(PropName_workerVersion);
                JsonSerializer.Serialize(writer, value.WorkerVersion, NullableInt32);
            }
    
            if (value.HeartbeatUtc.HasValue)
            {
                writer.WritePropertyName(PropName_heartbeatUtc);
                JsonSerializer.Serialize(writer, value.HeartbeatUtc, NullableDateTimeOffset);
            }
    
            // StopReason is the last optional member written. It goes through the nullable
            // stop-reason type info, so a set reason appears as enum text.
            if (value.StopReason.HasValue)
            {
                writer.WritePropertyName(PropName_stopReason);
                JsonSerializer.Serialize(writer, value.StopReason, NullablePlanStopReason);
            }
    
            // Closes the object opened at the top. This keeps the writer's depth balanced so that
            // the caller can go on writing after this record.
            writer.WriteEndObject();
        }
    
        /// <summary>
        /// Describes the seventeen values collected when a PlanRecord is read, one per settable
        /// member. Position is the slot each value takes in the argument array passed to the
        /// record's creator, so positions 0 through 16 must stay unique and match the creator's
        /// indices. IsMemberInitializer marks every entry as set through an object initializer
        /// rather than passed to a constructor.
        /// </summary>
        private static JsonParameterInfoValues[] PlanRecordCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Kind is the only entry with IsNullable false. Every other entry is a string, a
                // dictionary, a budget or a Nullable value, matching the members the write handler
                // may omit.
                Name = "Kind",
                ParameterType = typeof(global::Calletec.Core.Plans.PlanRecordKind),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "PlanId",
                ParameterType = typeof(global::System.String),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "PlanKind",
                ParameterType = typeof(global::System.String),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "CreatedUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "StepCount",
                ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Index",
                ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Capability",
                ParameterType = typeof(global::System.String),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Scalars",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Assets",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::Calletec.Core.Plans.AssetReference>),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Budget",
                ParameterType = typeof(global::Calletec.Core.Plans.PlanBudget),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(global::System.Nullable<global::Calletec.Core.Plans.StepOutcomeState>),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "FailureText",
                ParameterType = typeof(global::System.String),
                Position = 11,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "StartedUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 12,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "CompletedUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 13,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "WorkerVersion",
                ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                Position = 14,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "HeartbeatUtc",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 15,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "StopReason",
                ParameterType = typeof(global::System.Nullable<global::Calletec.Core.Plans.PlanStopReason>),
                Position = 16,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };

        /// <summary>
        /// Reads the PlanRecordKind metadata from Options the first time and stores it in
        /// _PlanRecordKind; later reads return the stored instance. The cast holds because
        /// GetTypeInfo is asked for exactly this type. The write handler uses this property for
        /// every record's Kind.
        /// </summary>
        public JsonTypeInfo<global::Calletec.Core.Plans.PlanRecordKind> PlanRecordKind => _PlanRecordKind ??= (JsonTypeInfo<global::Calletec.Core.Plans.PlanRecordKind>)Options.GetTypeInfo(typeof(global::Calletec.Core.Plans.PlanRecordKind));

        /// <remarks>
        /// Type has <see cref="JsonTypeInfo.CustomConverter"/> populated, root type metadata will be resolved using the current options instance.
        /// </remarks>
        private JsonTypeInfo<global::Calletec.Core.Plans.PlanRecordKind> Create_PlanRecordKind(JsonSerializerOptions options)
        {
            // When the options hold a runtime converter for this enum, that metadata is used as
            // is. Only when there is none is the text-enum setup below built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Plans.PlanRecordKind>(options, out JsonTypeInfo<global::Calletec.Core.Plans.PlanRecordKind>? jsonTypeInfo))
            {
                // Makes the enum read and write as its member name text rather than its underlying
                // number.
                JsonConverter converter = new JsonStringEnumConverter<global::Calletec.Core.Plans.PlanRecordKind>();
                // JsonStringEnumConverter<T> is a converter factory, so it is expanded here into
                // the concrete converter for this type. The final true asks for a check that the
                // result can convert the type.
                converter = ExpandConverter(typeof(global::Calletec.Core.Plans.PlanRecordKind), converter, options, true);
                // Value metadata leaves the enum wholly to the converter, with no per-property
                // metadata.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Plans.PlanRecordKind>(options, converter);
            }
    
            // Set on both the runtime-converter path and the fallback path, so the metadata always
            // records this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for the plain stop-reason enum. The nullable form below builds on
        /// whatever converter the options resolve for this type.
        /// </summary>
        public JsonTypeInfo<global::Calletec.Core.Plans.PlanStopReason> PlanStopReason => _PlanStopReason ??= (JsonTypeInfo<global::Calletec.Core.Plans.PlanStopReason>)Options.GetTypeInfo(typeof(global::Calletec.Core.Plans.PlanStopReason));

        /// <remarks>
        /// Type has <see cref="JsonTypeInfo.CustomConverter"/> populated, root type metadata will be resolved using the current options instance.
        /// </remarks>
        private JsonTypeInfo<global::Calletec.Core.Plans.PlanStopReason> Create_PlanStopReason(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Plans.PlanStopReason>(options, out JsonTypeInfo<global::Calletec.Core.Plans.PlanStopReason>? jsonTypeInfo))
            {
                // Stop reasons are written as member-name text, the same as the other enums in
                // this context.
                JsonConverter converter = new JsonStringEnumConverter<global::Calletec.Core.Plans.PlanStopReason>();
                converter = ExpandConverter(typeof(global::Calletec.Core.Plans.PlanStopReason), converter, options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Plans.PlanStopReason>(options, converter);
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for an optional stop reason. PlanRecord.StopReason is written through
        /// it.
        /// </summary>
        public JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Plans.PlanStopReason>> NullablePlanStopReason => _NullablePlanStopReason ??= (JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Plans.PlanStopReason>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::Calletec.Core.Plans.PlanStopReason>));

        /// <remarks>
        /// Type has <see cref="JsonTypeInfo.CustomConverter"/> populated, root type metadata will be resolved using the current options instance.
        /// </remarks>
        private JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Plans.PlanStopReason>> Create_NullablePlanStopReason(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::Calletec.Core.Plans.PlanStopReason>>(options, out JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Plans.PlanStopReason>>? jsonTypeInfo))
            {
                // Wraps the PlanStopReason converter that the options resolve. A present value is
                // therefore written as the same text as a plain stop reason, and reading JSON null
                // gives an empty value.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::Calletec.Core.Plans.PlanStopReason>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::Calletec.Core.Plans.PlanStopReason>>(options, converter);
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for the plain step-outcome enum. Its converter is also the one the
        /// nullable step-outcome form wraps.
        /// </summary>
        public JsonTypeInfo<global::Calletec.Core.Plans.StepOutcomeState> StepOutcomeState => _StepOutcomeState ??= (JsonTypeInfo<global::Calletec.Core.Plans.StepOutcomeState>)Options.GetTypeInfo(typeof(global::Calletec.Core.Plans.StepOutcomeState));

        /// <remarks>
        /// Type has <see cref="JsonTypeInfo.CustomConverter"/> populated, root type metadata will be resolved using the current options instance.
        /// </remarks>
        private JsonTypeInfo<global::Calletec.Core.Plans.StepOutcomeState> Create_StepOutcomeState(JsonSerializerOptions options)
        {
            // A runtime converter registered for StepOutcomeState replaces the text setup below
            // and, through the nullable wrapper, also changes how PlanRecord.State is written.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Plans.StepOutcomeState>(options, out JsonTypeInfo<global::Calletec.Core.Plans.StepOutcomeState>? jsonTypeInfo))
            {
                JsonConverter converter = new JsonStringEnumConverter<global::Calletec.Core.Plans.StepOutcomeState>();
                converter = ExpandConverter(typeof(global::Calletec.Core.Plans.StepOutcomeState), converter, options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Plans.StepOutcomeState>(options, converter);
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for an optional step outcome. PlanRecord.State is written through it.
        /// </summary>
        public JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Plans.StepOutcomeState>> NullableStepOutcomeState => _NullableStepOutcomeState ??= (JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Plans.StepOutcomeState>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::Calletec.Core.Plans.StepOutcomeState>));

        /// <remarks>
        /// Type has <see cref="JsonTypeInfo.CustomConverter"/> populated, root type metadata will be resolved using the current options instance.
        /// </remarks>
        private JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Plans.StepOutcomeState>> Create_NullableStepOutcomeState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::Calletec.Core.Plans.StepOutcomeState>>(options, out JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Plans.StepOutcomeState>>? jsonTypeInfo))
            {
                // The wrapper defers to whatever converter the options give for StepOutcomeState,
                // so a set state and a plain state share one text form.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::Calletec.Core.Plans.StepOutcomeState>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::Calletec.Core.Plans.StepOutcomeState>>(options, converter);
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for the likeness verdict enum, which is written as text like the plan
        /// enums.
        /// </summary>
        public JsonTypeInfo<global::Calletec.Core.Rendering.IdentityScoreVerdict> IdentityScoreVerdict => _IdentityScoreVerdict ??= (JsonTypeInfo<global::Calletec.Core.Rendering.IdentityScoreVerdict>)Options.GetTypeInfo(typeof(global::Calletec.Core.Rendering.IdentityScoreVerdict));

        /// <remarks>
        /// Type has <see cref="JsonTypeInfo.CustomConverter"/> populated, root type metadata will be resolved using the current options instance.
        /// </remarks>
        private JsonTypeInfo<global::Calletec.Core.Rendering.IdentityScoreVerdict> Create_IdentityScoreVerdict(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Rendering.IdentityScoreVerdict>(options, out JsonTypeInfo<global::Calletec.Core.Rendering.IdentityScoreVerdict>? jsonTypeInfo))
            {
                // Verdicts are written by member name, so renaming an enum member changes the
                // stored text.
                JsonConverter converter = new JsonStringEnumConverter<global::Calletec.Core.Rendering.IdentityScoreVerdict>();
                converter = ExpandConverter(typeof(global::Calletec.Core.Rendering.IdentityScoreVerdict), converter, options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Calletec.Core.Rendering.IdentityScoreVerdict>(options, converter);
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for an optional verdict, matching RenderedFrameRecord.IdentityVerdict,
        /// which may be unset.
        /// </summary>
        public JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Rendering.IdentityScoreVerdict>> NullableIdentityScoreVerdict => _NullableIdentityScoreVerdict ??= (JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Rendering.IdentityScoreVerdict>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::Calletec.Core.Rendering.IdentityScoreVerdict>));

        /// <remarks>
        /// Type has <see cref="JsonTypeInfo.CustomConverter"/> populated, root type metadata will be resolved using the current options instance.
        /// </remarks>
        private JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Rendering.IdentityScoreVerdict>> Create_NullableIdentityScoreVerdict(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::Calletec.Core.Rendering.IdentityScoreVerdict>>(options, out JsonTypeInfo<global::System.Nullable<global::Calletec.Core.Rendering.IdentityScoreVerdict>>? jsonTypeInfo))
            {
                // Wraps the verdict converter that the options resolve, so a set verdict is
                // written as the same text as a plain one.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::Calletec.Core.Rendering.IdentityScoreVerdict>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::Calletec.Core.Rendering.IdentityScoreVerdict>>(options, converter);
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for rendered-frame entries. The first read resolves it through Options,
        /// and later reads reuse the stored instance.
        /// </summary>
        public JsonTypeInfo<global::Calletec.Core.Rendering.RenderedFrameRecord> RenderedFrameRecord => _RenderedFrameRecord ??= (JsonTypeInfo<global::Calletec.Core.Rendering.RenderedFrameRecord>)Options.GetTypeInfo(typeof(global::Calletec.Core.Rendering.RenderedFrameRecord));

        /// <remarks>
        /// Type is a POCO type with a parameterless constructor, root type metadata will be resolved using the current options instance.
        /// </remarks>
        private JsonTypeInfo<global::Calletec.Core.Rendering.RenderedFrameRecord> Create_RenderedFrameRecord(JsonSerializerOptions options)
        {
            // A runtime converter for RenderedFrameRecord on the options replaces the object
            // metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Rendering.RenderedFrameRecord>(options, out JsonTypeInfo<global::Calletec.Core.Rendering.RenderedFrameRecord>? jsonTypeInfo))
            {
                // ObjectCreator is null, so reading always builds the record through the
                // parameterized creator on the next line. That creator fills every member with an
                // object initializer from a buffered argument array.
                var objectInfo = new JsonObjectInfoValues<global::Calletec.Core.Rendering.RenderedFrameRecord>
                {
                    // Each args index must match the Position given by
                    // RenderedFrameRecordCtorParamInit, or values land in the wrong member or the
                    // casts throw. Path is args[0], CompletedUtc args[3], NeedsOwnerCheck args[4]
                    // and Checkpoint args[8]. FaceCount, IdentityVerdict and IdentityScore are
                    // cast to Nullable types.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Core.Rendering.RenderedFrameRecord() { Path = ((global::System.String)args[0]!), Prompt = ((global::System.String)args[1]!), JobId = ((global::System.String)args[2]!), CompletedUtc = ((global::System.DateTimeOffset)args[3]!), NeedsOwnerCheck = ((global::System.Boolean)args[4]!), FaceCount = ((global::System.Nullable<global::System.Int32>)args[5]!), IdentityVerdict = ((global::System.Nullable<global::Calletec.Core.Rendering.IdentityScoreVerdict>)args[6]!), IdentityScore = ((global::System.Nullable<global::System.Double>)args[7]!), Checkpoint = ((global::System.String)args[8]!) },
                    PropertyMetadataInitializer = _ => RenderedFrameRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = RenderedFrameRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = RenderedFrameRecordSerializeHandler
                };
    
                // Combines the creator, the property and parameter initializers and the write
                // handler into object metadata. Property metadata is built through
                // RenderedFrameRecordPropInit with the same options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Calletec.Core.Rendering.RenderedFrameRecord>(options, objectInfo);
                // No number handling is set for the type itself, so FaceCount and IdentityScore
                // follow the handling configured on the options.
                jsonTypeInfo.NumberHandling = null;
            }
    
            // The object metadata, or the runtime-converter metadata, is marked as coming from
            // this context before it is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
