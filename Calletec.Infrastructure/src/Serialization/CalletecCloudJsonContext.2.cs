/*
 * Supplies System.Text.Json metadata and fast write paths for the cloud job journal's Job and
 * PendingStartRecord records, so they can be serialized without reflection-based discovery.
 * JobPropInit describes Job's eight properties to the serializer. JobCtorParamInit maps the same
 * eight names to argument positions, which is how reading fills them, because each property setter
 * throws. JobSerializeHandler writes a Job straight to a Utf8JsonWriter and hands the nested
 * FilingRecord to FilingRecordSerializeHandler. PendingStartRecord metadata is built once by
 * Create_PendingStartRecord and cached behind the PendingStartRecord accessor, unless the options
 * supply their own converter for that type.
 */
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS8605 // Unboxing a possibly null value.
#pragma warning disable CS8601 // Possible null reference assignment.

namespace Calletec.Infrastructure.Serialization
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::Calletec.Infrastructure.Cloud;

    internal sealed partial class CalletecCloudJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one JsonPropertyInfo per Job property, all bound to the given options. Every
        /// getter casts the boxed object back to Job and reads a single property. Every setter
        /// throws, because these properties are init-only. Reading therefore never goes through the
        /// setters: values arrive through the constructor-parameter path described by
        /// JobCtorParamInit, whose Name entries must match the PropertyName values here.
        /// </summary>
        private static JsonPropertyInfo[] JobPropInit(JsonSerializerOptions options)
        {
            // The length of 8 must equal the number of info blocks below, and each slot index
            // fixes that property's place in the metadata; adding a Job property means growing
            // this array and filling the new slot.
            var properties = new JsonPropertyInfo[8];

            // The AttributeProviderFactory lambdas are only invoked when attributes are asked for.
            // Each one looks up the property by name and by exact return type with no index
            // parameters, so renaming a Job property or changing its type without updating the
            // matching lookup would make it find nothing.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job),
                Converter = null,
                Getter = static (obj) => ((global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job)obj).JobId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "JobId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job).GetProperty(
                    "JobId",
                    global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                    null,
                    typeof(string),
                    global::System.Array.Empty<Type>(),
                    null)};
            // CreatePropertyInfo combines the descriptor with options, so options-level settings
            // such as naming policy and ignore rules decide how JobId finally appears.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job),
                Converter = null,
                Getter = static (obj) => ((global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job)obj).Kind,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job).GetProperty(
                    "Kind",
                    global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                    null,
                    typeof(string),
                    global::System.Array.Empty<Type>(),
                    null)};
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // StartedAt is a non-nullable DateTimeOffset. The write path below therefore always
            // emits it, even when it is default(DateTimeOffset).
            var info2 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job),
                Converter = null,
                Getter = static (obj) => ((global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job)obj).StartedAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StartedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job).GetProperty(
                    "StartedAt",
                    global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                    null,
                    typeof(global::System.DateTimeOffset),
                    global::System.Array.Empty<Type>(),
                    null)};
            // Slot 2 keeps StartedAt in the same order as Position 2 in JobCtorParamInit and the
            // third write in JobSerializeHandler.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job),
                Converter = null,
                Getter = static (obj) => ((global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job)obj).Destination,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Destination",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job).GetProperty(
                    "Destination",
                    global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                    null,
                    typeof(string),
                    global::System.Array.Empty<Type>(),
                    null)};
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            // SenderProcessId is declared as Nullable<int>, so null means the sending process was
            // not recorded, and the write path leaves the member out entirely.
            var info4 = new JsonPropertyInfoValues<global::System.Nullable<int>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job),
                Converter = null,
                Getter = static (obj) => ((global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job)obj).SenderProcessId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SenderProcessId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job).GetProperty(
                    "SenderProcessId",
                    global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                    null,
                    typeof(global::System.Nullable<int>),
                    global::System.Array.Empty<Type>(),
                    null)};
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<int>>(options, info4);

            // SenderProcessStartedAt is nullable for the same reason, and is likewise omitted when
            // null.
            var info5 = new JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job),
                Converter = null,
                Getter = static (obj) => ((global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job)obj).SenderProcessStartedAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SenderProcessStartedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job).GetProperty(
                    "SenderProcessStartedAt",
                    global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                    null,
                    typeof(global::System.Nullable<global::System.DateTimeOffset>),
                    global::System.Array.Empty<Type>(),
                    null)};
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info5);

            // Filing is a nested FilingRecord object. Its own metadata is resolved through the
            // options when this property info is created and used.
            var info6 = new JsonPropertyInfoValues<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.FilingRecord>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job),
                Converter = null,
                Getter = static (obj) => ((global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job)obj).Filing,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Filing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job).GetProperty(
                    "Filing",
                    global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                    null,
                    typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.FilingRecord),
                    global::System.Array.Empty<Type>(),
                    null)};
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.FilingRecord>(options, info6);

            // LikenessId is the last of the eight and takes slot 7, matching Position 7 in
            // JobCtorParamInit.
            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job),
                Converter = null,
                Getter = static (obj) => ((global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job)obj).LikenessId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LikenessId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job).GetProperty(
                    "LikenessId",
                    global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                    null,
                    typeof(string),
                    global::System.Array.Empty<Type>(),
                    null)};
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info7);

            // The caller keeps this array as Job's property list. A null left in any slot would
            // mean a descriptor was never filled.
            return properties;
        }

        /// <summary>
        /// Writes a Job directly to the writer without consulting property metadata, so the member
        /// order is fixed: JobId, Kind, StartedAt, Destination, SenderProcessId,
        /// SenderProcessStartedAt, Filing, LikenessId. Names come from the PropName_ fields. For
        /// example, a Job with only JobId and StartedAt set produces an object with exactly two
        /// members.
        /// </summary>
        private void JobSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.Job value)
        {
            // A null Job becomes a JSON null literal rather than an empty object, and nothing else
            // is written for it.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Each member sits in its own block so the local name __value can be reused. The
            // blocks must stay between this start and the matching WriteEndObject.
            writer.WriteStartObject();

            {
                var __value = value.JobId;
                // A null string is skipped rather than written as null. A reader therefore sees a
                // missing member, and the corresponding argument keeps its default.
                if (__value != null)
                {
                    writer.WriteString(PropName_jobId, __value);
                }
            }

            {
                var __value = value.Kind;
                if (__value != null)
                {
                    writer.WriteString(PropName_kind, __value);
                }
            }

            {
                var __value = value.StartedAt;
                // There is no null check here, because a DateTimeOffset cannot be null.
                // Utf8JsonWriter writes it as an ISO 8601 string that includes the offset.
                writer.WriteString(PropName_startedAt, __value);
            }

            {
                var __value = value.Destination;
                if (__value != null)
                {
                    writer.WriteString(PropName_destination, __value);
                }
            }

            {
                var __value = value.SenderProcessId;
                // The check on the nullable int tests HasValue, so zero is still written; only an
                // absent value is dropped.
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_senderProcessId);
                    // The value is written through the NullableInt32 metadata instead of a direct
                    // number write. The property name must be written first, because Serialize
                    // emits only the value.
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value, NullableInt32);
                }
            }

            {
                var __value = value.SenderProcessStartedAt;
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_senderProcessStartedAt);
                    // Same pattern as SenderProcessId, using the NullableDateTimeOffset metadata
                    // for the value.
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value, NullableDateTimeOffset);
                }
            }

            {
                var __value = value.Filing;
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_filing);
                    // The nested record is written by FilingRecordSerializeHandler into the same
                    // writer, directly after its property name, so it becomes this member's value.
                    FilingRecordSerializeHandler(writer, __value);
                }
            }

            {
                var __value = value.LikenessId;
                if (__value != null)
                {
                    // LikenessId follows the same null-skip rule as the other strings.
                    writer.WriteString(PropName_likenessId, __value);
                }
            }

            // Closes the object opened above. Leaving out any branch still leaves a well-formed
            // object, because every member write is independent.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes Job's eight values as creator arguments. IsMemberInitializer marks them as
        /// init-only properties assigned in an object initializer, not real constructor parameters.
        /// Position is the index into the argument array the creator receives, so it must line up
        /// with JobPropInit's slot order. Every entry except StartedAt allows null; when a member
        /// is missing, its argument keeps the type's default.
        /// </summary>
        private static JsonParameterInfoValues[] JobCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Name must match the PropertyName "JobId" used in JobPropInit so that the
                // incoming member is routed to this argument.
                Name = "JobId",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "StartedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Destination",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SenderProcessId",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SenderProcessStartedAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Filing",
                ParameterType = typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.FilingRecord),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "LikenessId",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        /// <summary>Defines the source-generated JSON serialization contract metadata for a given type.</summary>
#pragma warning disable CA1859 // Use concrete types when possible for improved performance
        public JsonTypeInfo<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord> PendingStartRecord
#pragma warning restore CA1859
        {
            // On first access this resolves the metadata through Options, which ends up calling
            // Create_PendingStartRecord or a converter from the options, and stores it in
            // _PendingStartRecord. Later reads return the cached instance.
            get => _PendingStartRecord ??= (JsonTypeInfo<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord>)Options.GetTypeInfo(typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord));
        }

        /// <summary>
        /// Produces PendingStartRecord metadata for the given options. Reading builds the record
        /// from three arguments, and writing uses PendingStartRecordSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord> Create_PendingStartRecord(JsonSerializerOptions options)
        {
            // If the options register a custom converter for PendingStartRecord, the info built
            // around that converter is used, and all the object metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord>(options, out JsonTypeInfo<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord>
                {
                    // With no parameterless creator supplied, every read goes through the
                    // argument-based creator, as init-only properties require.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord
                    {
                        // The indices 0, 1 and 2 must match the positions given by
                        // PendingStartRecordCtorParamInit. The SentAt cast unboxes, which works
                        // because a missing member leaves its argument as the type's default
                        // rather than null.
                        Start = (string)args[0],
                        Key = (string)args[1],
                        SentAt = (global::System.DateTimeOffset)args[2]
                    },
                    PropertyMetadataInitializer = _ => PendingStartRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = PendingStartRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord).GetConstructor(
                        global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance,
                        null,
                        global::System.Array.Empty<Type>(),
                        null),
                    SerializeHandler = PendingStartRecordSerializeHandler
                };
#pragma warning disable CA1869 // Cache and reuse 'JsonSerializerOptions' instances.
                // Combines the descriptors with options into the final typed metadata object.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Calletec.Infrastructure.Cloud.JsonCalletecCloudJobJournal.PendingStartRecord>(options, objectInfo);
#pragma warning restore CA1869 // Cache and reuse 'JsonSerializerOptions' instances.
                // No type-level number handling is set, so any numeric members follow whatever the
                // options specify.
                jsonTypeInfo.NumberHandling = default;
            }
            // Both branches, converter-based and object-based, are stamped with this context as
            // their source before being returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8601 // Possible null reference assignment.
#pragma warning restore CS0219 // Variable is assigned but its value is never used
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS8605 // Unboxing a possibly null value.
