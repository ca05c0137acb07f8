/*
 * Describes the CUDA version, data-center and data-center stock records to System.Text.Json so
 * that they can be read and written without runtime reflection. For each record, a cached public
 * type-info property asks Options for metadata. A Create_ method builds that metadata from three
 * parts: a constructor delegate, a per-property initializer and a constructor-parameter table. A
 * serialize handler then writes the object straight to a Utf8JsonWriter. Unless a runtime
 * converter is registered, reading rebuilds records only through their constructors, filling the
 * argument array in the parameter tables' Position order. Writing uses the handlers, which share
 * the context's PropName_ fields. CS0618 is silenced for the whole file so that obsolete members
 * can be referenced.
 */
#pragma warning disable CS0618 // Type or member is obsolete
namespace Calletec.Infrastructure.RunPod
{
    using global::Calletec.Infrastructure.RunPod.Model;
    using global::StreamJsonRpc;
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Net.Http.Json;
    using global::System.Reflection;
    using global::System.Text;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using static global::System.Text.Json.JsonSerializer;
    internal sealed partial class RunPodJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one CUDA version record as a JSON object, or a JSON null when the record itself
        /// is null. Version is left out entirely when it is null rather than written as null, while
        /// Available is always written because a bool cannot be missing. For example, a record with
        /// a null Version and Available true produces an object holding only the available flag.
        /// </summary>
        private void RunPodCudaVersionSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Calletec.Infrastructure.RunPod.Model.RunPodCudaVersion? value)
        {
            // Checking for null first means a null record becomes the single token null and no
            // object is started. Without it, the property reads below would throw.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }writer.WriteStartObject();
            {
                // The value is copied into a local so the getter runs once, and the same value is
                // both checked and written.
                var __value_Version = value.Version;
                if (__value_Version != null)
                {
                    writer.WriteString(PropName_version, __value_Version);
                }
            }
            // Written without a guard, since a bool always has a value. A false flag still appears
            // in the output.
            writer.WriteBoolean(PropName_available, value.Available);
            {
                // Closes the object opened after the null check. Every non-null path must reach
                // this call, or the writer is left inside an unfinished object.
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Parameter table for the CUDA version constructor. Position tells the serializer which
        /// slot of the argument array each matched JSON value fills. Neither parameter has a
        /// default, so a property missing from the input leaves its slot at the type's default:
        /// null for Version and false for Available.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RunPodCudaVersionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Matched against the incoming JSON property names to choose the slot. IsNullable
                // false marks Version as a non-nullable string, which the serializer can check
                // when nullable annotations are enforced.
                Name = "Version",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },

            new()
            {
                Name = "Available",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
        };

        /// <summary>
        /// Public entry point for data-center metadata. It resolves through Options the first time
        /// and caches the result in _RunPodDataCenter, so later reads skip the lookup.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter> RunPodDataCenter
        {
            // The ??= is not locked, so two threads reading first at the same time may both
            // resolve, and the last write is kept. The cast holds because the type passed to
            // GetTypeInfo is the same type.
            get => _RunPodDataCenter ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter>)Options.GetTypeInfo(typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter));
        }

        /// <summary>
        /// Builds the full metadata for a data-center record, or returns converter-based metadata
        /// when the options supply a converter for this type. In both cases the result is tagged
        /// with this context as its originating resolver.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter> Create_RunPodDataCenter(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When a runtime converter for the type is found, jsonTypeInfo already comes from it
            // and the object description below is skipped. That converter then handles both
            // reading and writing.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter>(options, out JsonTypeInfo<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter> jsonTypeInfo))
            {
                // Describes how the serializer creates, inspects and writes a data-center record,
                // combining the delegates and tables of this type.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter>
                {
                    // There is no parameterless creator, so reading always goes through the
                    // five-argument constructor. The casts follow the parameter table's Position
                    // order. For example, args[3] holds the boxed GlobalNetwork bool and is
                    // unboxed here, and args[4] is the list of volume type names.
                    ObjectCreator = null
                        ,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter((string)args[0], (string?)args[1], (string?)args[2], (bool)args[3], (global::System.Collections.Generic.IReadOnlyList<string>)args[4]),
                    PropertyMetadataInitializer = _ => RunPodDataCenterPropInit(options),
                    ConstructorParameterMetadataInitializer = RunPodDataCenterCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(bool), typeof(global::System.Collections.Generic.IReadOnlyList<string>) }, null),
                    SerializeHandler = RunPodDataCenterSerializeHandler
                };

                // Turns the description into a JsonTypeInfo. The property initializer and the
                // parameter table are handed over as delegates that the serializer calls when it
                // needs them.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null leaves the number-handling choice to the options rather than setting one
                // for this type.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches, so converter-based and generated metadata alike report this
            // context as their source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the six property descriptions for a data-center record. The first five pair with
        /// constructor parameters of the same names, so that incoming values reach the constructor.
        /// The sixth is output only.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RunPodDataCenterPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size must equal the number of descriptions filled in below. An unfilled slot
            // would stay null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            // Id is read through the getter for writing. Its setter always throws, because values
            // arrive through the constructor's Id parameter instead.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo binds the description to these options. The two flags that follow
            // then adjust the nullability it was created with.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marks Id as never null on either side, matching the non-nullable constructor
            // parameter. When nullable annotations are enforced, a JSON null for Id can then be
            // rejected.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Name and Region, described next, are nullable strings. Their flags are left at their
            // defaults, so null is accepted on read, and the write handler simply omits them when
            // they are null.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // No nullability flags are set here, in contrast to Id. That is what allows Name to be
            // null.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter)obj).Region,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Region",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter).GetProperty("Region", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // GlobalNetwork is a plain bool, so no nullability flag applies. A missing value
            // reaches the constructor as false.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter)obj).GlobalNetwork,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GlobalNetwork",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter).GetProperty("GlobalNetwork", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // NetworkVolumeTypes is exposed as a read-only list of strings. Reading supplies it
            // through constructor parameter four.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter)obj).NetworkVolumeTypes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NetworkVolumeTypes",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter).GetProperty("NetworkVolumeTypes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The flags that follow mark the list as non-nullable in both directions, matching its
            // constructor parameter.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            // SupportsNetworkVolumes has a null setter and no constructor parameter. It is written
            // on output, but any value found in incoming JSON is never applied to the record.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter)obj).SupportsNetworkVolumes,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SupportsNetworkVolumes",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter).GetProperty("SupportsNetworkVolumes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The last of the six slots. Its index must stay below the array length set above.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // The array order here is the order of the metadata properties, while the write
            // handler fixes its own write order separately.
            return properties;
        }

        /// <summary>
        /// Writes a data-center record. Id, Name, Region and the volume type list are each left out
        /// when null. The two bools are always written. The list is written as its own JSON array
        /// by the string-list handler. For example, a record with a null Region and an empty list
        /// writes every property except region, and gives the list as an empty array.
        /// </summary>
        private void RunPodDataCenterSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenter? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }writer.WriteStartObject();
            {
                // Id is declared non-nullable, yet it is still checked here, so a null Id is
                // dropped from the output instead of being written as null.
                var __value_Id = value.Id;
                if (__value_Id != null)
                {
                    writer.WriteString(PropName_id, __value_Id);
                }
            }
            {
                var __value_Name = value.Name;
                if (__value_Name != null)
                {
                    writer.WriteString(PropName_name, __value_Name);
                }
            }
            {
                var __value_Region = value.Region;
                if (__value_Region != null)
                {
                    writer.WriteString(PropName_region, __value_Region);
                }
            }
            // Always written. Its position between the region and the volume list sets the order
            // of properties in the output.
            writer.WriteBoolean(PropName_globalNetwork, value.GlobalNetwork);
            {
                // The list is read once into a local, so the same instance is both checked and
                // written.
                var __value_NetworkVolumeTypes = value.NetworkVolumeTypes;
                if (__value_NetworkVolumeTypes != null)
                {
                    // The property name has to be written before the array, because the nested
                    // handler writes only the value.
                    writer.WritePropertyName(PropName_networkVolumeTypes);
                    // The list is handed to the shared string-list writer. An empty list gives an
                    // empty array, not an omitted property.
                    IReadOnlyListStringSerializeHandler(writer, __value_NetworkVolumeTypes);
                }
            }
            // The output-only flag is always written, even though reading ignores it.
            writer.WriteBoolean(PropName_supportsNetworkVolumes, value.SupportsNetworkVolumes);
            {
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Parameter table for the data-center constructor, listed in the order the creator
        /// delegate indexes args. None has a default, so a missing property leaves its slot at null
        /// or false.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RunPodDataCenterCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Id is non-nullable here. Name and Region, next, are marked nullable, and that
                // decides which of them may legally be null when read.
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },

            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },

            new()
            {
                Name = "Region",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },

            new()
            {
                Name = "GlobalNetwork",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },

            new()
            {
                Name = "NetworkVolumeTypes",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
        };

        /// <summary>
        /// Cached public entry point for stock metadata, resolved through Options on first read.
        /// Like the data-center property, it has no locking.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock> RunPodDataCenterStock
        {
            get => _RunPodDataCenterStock ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock>)Options.GetTypeInfo(typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock));
        }

        /// <summary>
        /// Builds stock metadata in the same way as the data-center version: converter-based info
        /// when the options provide a converter, otherwise a constructor-driven description. The
        /// result is tagged with this context either way.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock> Create_RunPodDataCenterStock(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock>(options, out JsonTypeInfo<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock>
                {
                    // There is no parameterless creator, so stock records are built only through
                    // their three-argument constructor. Id and Name are cast from args[0] and
                    // args[1], and Availability from args[2].
                    ObjectCreator = null
                        ,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock((string)args[0], (string)args[1], (global::Calletec.Infrastructure.RunPod.Model.RunPodAvailability)args[2]),
                    PropertyMetadataInitializer = _ => RunPodDataCenterStockPropInit(options),
                    ConstructorParameterMetadataInitializer = RunPodDataCenterStockCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), new global::System.Type[] { typeof(string), typeof(string), typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodAvailability) }, null),
                    SerializeHandler = RunPodDataCenterStockSerializeHandler
                };

                // The cast of args[2] means the availability slot must hold a RunPodAvailability
                // value when the constructor runs.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the three stock properties. All of them pair with constructor parameters, and
        /// every setter throws, so reading depends on the constructor alone.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RunPodDataCenterStockPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size matches the three descriptions filled below.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // Id on a stock record is non-nullable, and this is marked right after its info is
            // created.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Both flags are set to false so that Id is treated as non-nullable when read and when
            // written.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Name is typed as a non-nullable string, but unlike Id no nullability flags are set
            // on it. The write handler also skips it when it is null.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Availability is typed as RunPodAvailability, and its own metadata decides how it is
            // converted.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Calletec.Infrastructure.RunPod.Model.RunPodAvailability>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock)obj).Availability,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Availability",
                JsonPropertyName = null
                ,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock).GetProperty("Availability", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, default(global::System.Reflection.Binder), typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodAvailability), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The last slot is filled. Returning the array hands all three descriptions to the
            // serializer.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes a stock record. Id and Name are left out when null. Availability is always
        /// written, and is passed through its own type info rather than written inline.
        /// </summary>
        private void RunPodDataCenterStockSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Calletec.Infrastructure.RunPod.Model.RunPodDataCenterStock? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }writer.WriteStartObject();
            {
                // A null Id is omitted from the output rather than written as a JSON null.
                var __value_Id = value.Id;
                if (__value_Id != null)
                {
                    writer.WriteString(PropName_id, __value_Id);
                }
            }
            {
                // The same omit-on-null rule applies to Name.
                var __value_Name = value.Name;
                if (__value_Name != null)
                {
                    writer.WriteString(PropName_name, __value_Name);
                }
            }
            // The name is written before the value, because Serialize with a writer writes only
            // the value itself.
            writer.WritePropertyName(PropName_availability);
            // Serializing through the RunPodAvailability type info lets that metadata decide how
            // the value appears. Any converter it carries is applied here as well.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Availability, RunPodAvailability);
            {
                // Closes the object. Every non-null path ends here.
                writer.WriteEndObject();
            }
        }
    }
}
#pragma warning restore CS0618 // Type or member is obsolete
