/*
 * Supplies System.Text.Json with prebuilt metadata for rendered-frame records and the style tuple
 * type, so reading and writing need no reflection except a lazy attribute lookup. For
 * RenderedFrameRecord, three parts work together. A property table describes each of the nine
 * members for reading. A parameter table lists the same nine in the same order, so a record is
 * created in one step with all its init-only values. A serialize handler writes the object
 * straight to a Utf8JsonWriter. For CraftTuple, a cached accessor asks the options for its type
 * info, which Create_CraftTuple builds unless a runtime converter takes over. Index i in the
 * property table and Position i in the parameter table must describe the same member.
 */
#nullable enable

namespace Calletec.Infrastructure.Serialization
{
    internal sealed partial class InfrastructureJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one metadata entry per record member in declaration order. Slots 0 to 8 line up
        /// with the Position values in RenderedFrameRecordCtorParamInit, so adding or removing a
        /// member means renumbering both tables and resizing this array.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RenderedFrameRecordPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length of 9 must equal the number of entries filled below. An index past 8
            // throws, and every slot must hold an entry before the array is returned.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];
            // Path is read through a getter that casts the boxed instance to the record type. The
            // setter always throws because the member is init-only. On reading, the value reaches
            // the record through the matching parameter entry marked IsMemberInitializer, not
            // through this setter.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).Path,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
            // Required means a JSON object without Path makes deserialization fail instead of
            // producing a record with a default Path. Path, Prompt, JobId and CompletedUtc are the
            // only required members in this table.
            properties[0].IsRequired = true;
            // Marks Path as non-nullable for both getting and setting. When the options respect
            // nullable annotations, a JSON null for Path is rejected; otherwise these flags are
            // not enforced.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Prompt follows the same pattern as Path: required, non-nullable on both sides, and
            // init-only, so its setter also throws.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).Prompt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Prompt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("Prompt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // JobId is the third required, non-nullable string and sits at index 2 in both tables.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).JobId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "JobId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("JobId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // CompletedUtc is a value type, so it carries no nullability flags. It is still
            // required, so an object missing it fails rather than reading as the default
            // DateTimeOffset.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).CompletedUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CompletedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("CompletedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            });
            properties[3].IsRequired = true;
            // NeedsOwnerCheck is not marked required. An object without it still reads, and the
            // flag takes bool's default of false.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).NeedsOwnerCheck,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NeedsOwnerCheck",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("NeedsOwnerCheck", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });
            // FaceCount is int? and optional on read. An absent property leaves it null, which
            // stays distinct from an explicit count of 0.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).FaceCount,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FaceCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("FaceCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            });
            // IdentityVerdict is a nullable IdentityScoreVerdict. With Converter null, its JSON
            // form comes from whatever converter the options resolve for that type.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Calletec.Core.Rendering.IdentityScoreVerdict?>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).IdentityVerdict,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IdentityVerdict",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("IdentityVerdict", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Calletec.Core.Rendering.IdentityScoreVerdict?), global::System.Array.Empty<global::System.Type>(), null),
            });
            // IdentityScore is double? and optional. NumberHandling null means the options' number
            // handling applies; with default options the score must be a JSON number, not a quoted
            // string.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).IdentityScore,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IdentityScore",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("IdentityScore", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            });
            // Checkpoint is the only string member with no required flag and no non-nullable
            // flags, so it may be missing or null in the JSON.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Core.Rendering.RenderedFrameRecord),
                Converter = null,
                Getter = static obj => ((global::Calletec.Core.Rendering.RenderedFrameRecord)obj).Checkpoint,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Checkpoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.RenderedFrameRecord).GetProperty("Checkpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
            // The returned array is used as-is; its order is the order members are matched on
            // read.
            return properties;
        }

        /// <summary>
        /// Writes the record directly using the precomputed PropName_ values instead of walking the
        /// property table. Its member order and omission rules therefore need to stay in step with
        /// the tables in this class.
        /// </summary>
        private void RenderedFrameRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Calletec.Core.Rendering.RenderedFrameRecord? value)
        {
            // A null record becomes a JSON null rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Each string member is written only when non-null; a null string leaves the property
            // out entirely rather than writing a JSON null.
            writer.WriteStartObject();
            var __value_Path = value.Path;
            if (__value_Path is not null)
            {
                writer.WriteString(PropName_path, __value_Path);
            }

            var __value_Prompt = value.Prompt;
            if (__value_Prompt is not null)
            {
                writer.WriteString(PropName_prompt, __value_Prompt);
            }

            var __value_JobId = value.JobId;
            if (__value_JobId is not null)
            {
                writer.WriteString(PropName_jobId, __value_JobId);
            }

            // CompletedUtc and NeedsOwnerCheck are value types and are always written. The
            // DateTimeOffset goes out as a JSON string, and a false flag still appears as false.
            writer.WriteString(PropName_completedUtc, value.CompletedUtc);
            writer.WriteBoolean(PropName_needsOwnerCheck, value.NeedsOwnerCheck);
            // Nullable values are written only when HasValue. For example, FaceCount 3 gives the
            // property with value 3, while a null FaceCount leaves the property out.
            var __value_FaceCount = value.FaceCount;
            if (__value_FaceCount.HasValue)
            {
                // The property name is written first so the following Serialize call supplies only
                // the value into the open object.
                writer.WritePropertyName(PropName_faceCount);
                // The value goes through the cached NullableInt32 type info, so whatever converter
                // the options hold for int? formats it.
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_FaceCount, NullableInt32);
            }

            var __value_IdentityVerdict = value.IdentityVerdict;
            if (__value_IdentityVerdict.HasValue)
            {
                writer.WritePropertyName(PropName_identityVerdict);
                // The verdict is serialized through its type info, so its JSON shape, such as name
                // or number, depends on the converter resolved for the enum.
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_IdentityVerdict, NullableIdentityScoreVerdict);
            }

            var __value_IdentityScore = value.IdentityScore;
            if (__value_IdentityScore.HasValue)
            {
                writer.WritePropertyName(PropName_identityScore);
                // With default options, a NaN or infinite score cannot be written as a JSON number
                // and the write throws.
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_IdentityScore, NullableDouble);
            }

            var __value_Checkpoint = value.Checkpoint;
            if (__value_Checkpoint is not null)
            {
                // Checkpoint is written last, matching its index 8 in the property table.
                writer.WriteString(PropName_checkpoint, __value_Checkpoint);
            }

            // Closes the object opened above; every property write between the two calls stays
            // inside this one object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the nine values the record is created from, one per member. Position is the
        /// index into the argument array and must equal the property-table index for the same
        /// member.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RenderedFrameRecordCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // IsMemberInitializer true means each value is applied as an init-only member
                // assignment when the record is created, which is why the property setters can
                // throw without breaking reads. The first five entries are IsNullable false and
                // the last four true; Checkpoint is nullable here even though it is a string,
                // matching its lack of non-nullable flags.
                Name = "Path",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Prompt",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "JobId",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CompletedUtc",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "NeedsOwnerCheck",
                ParameterType = typeof(bool),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "FaceCount",
                ParameterType = typeof(int?),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "IdentityVerdict",
                ParameterType = typeof(global::Calletec.Core.Rendering.IdentityScoreVerdict?),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "IdentityScore",
                ParameterType = typeof(double?),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Checkpoint",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Fetches the type info once and caches it in _CraftTuple. The lookup goes through
        /// Options, so the options' resolver chain decides what comes back. The ??= is not locked,
        /// so simultaneous first reads may each call GetTypeInfo, and the field keeps one of the
        /// results.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.CraftTuple> CraftTuple => _CraftTuple ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.CraftTuple>)Options.GetTypeInfo(typeof(global::Calletec.Core.Rendering.Sittings.CraftTuple));

        /// <summary>
        /// Builds CraftTuple metadata for the given options when that type is first resolved.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.CraftTuple> Create_CraftTuple(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a runtime converter for CraftTuple, that converter's type info
            // is used and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Core.Rendering.Sittings.CraftTuple>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Core.Rendering.Sittings.CraftTuple> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Calletec.Core.Rendering.Sittings.CraftTuple>
                {
                    // ObjectCreator is null, so there is no parameterless creation. Reading always
                    // builds the tuple through the one-argument constructor, passing the
                    // deserialized axis list from args[0] cast to IReadOnlyList<CraftTupleAxis>.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Core.Rendering.Sittings.CraftTuple((global::System.Collections.Generic.IReadOnlyList<global::Calletec.Core.Rendering.Sittings.CraftTupleAxis>)args[0]),
                    PropertyMetadataInitializer = _ => CraftTuplePropInit(options),
                    ConstructorParameterMetadataInitializer = CraftTupleCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Calletec.Core.Rendering.Sittings.CraftTuple).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.Collections.Generic.IReadOnlyList<global::Calletec.Core.Rendering.Sittings.CraftTupleAxis>) }, null),
                    SerializeHandler = CraftTupleSerializeHandler,
                };
                // Creates the object type info from these values. NumberHandling null then leaves
                // number handling to the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Calletec.Core.Rendering.Sittings.CraftTuple>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs on both paths, converter or object metadata, so the returned type info always
            // records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
