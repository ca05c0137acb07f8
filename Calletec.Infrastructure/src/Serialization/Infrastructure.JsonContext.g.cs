#nullable enable
#pragma warning disable CS8669 // Allow for string? parameters in nullable disable context

namespace Calletec.Infrastructure.Serialization
{
    /// <remarks>
    /// This context serializes the following types:
    /// <code>
    /// global::Calletec.Core.Rendering.RenderedFrameRecord
    /// global::Calletec.Core.Outputs.ProducedOutput
    /// global::Calletec.Infrastructure.Pipeline.PipelineAnalyzeResult
    /// global::Calletec.Infrastructure.Pipeline.PipelineCaptionResult
    /// global::Calletec.Infrastructure.Pipeline.PipelineFramesResult
    /// global::Calletec.Infrastructure.Pipeline.CaptionEntry
    /// global::Calletec.Core.Analysis.ImageAnalysis
    /// global::Calletec.Core.Evaluation.ImageEvaluation
    /// global::Calletec.Core.Evaluation.DatasetReadiness
    /// global::Calletec.Infrastructure.Measurement.RenderCostSample
    /// global::Calletec.Infrastructure.Licensing.LicenceWireJson.LicenceEnvelope
    /// global::Calletec.Infrastructure.Licensing.HostBindIdentityStore.HostBindIdentityEnvelope
    /// global::Calletec.Infrastructure.OutputMark.JsonOutputMarkProfile.OutputMarkFile
    /// global::Calletec.Infrastructure.Hardware.JsonGpuSelectionStore.PersistedChoice
    /// global::Calletec.Infrastructure.Licensing.JsonTimeAnchorStore.PersistedAnchor
    /// global::Calletec.Core.Plans.PlanRecord
    /// global::Calletec.Core.Rendering.Sittings.SittingPlanRecord
    /// global::Calletec.Infrastructure.Models.StagedModelReceipt
    /// global::Calletec.Infrastructure.Models.VerifiedDownloader.PartMeta
    /// global::Calletec.Infrastructure.RunPod.JsonRemoteExecutionChoiceStore.Persisted
    /// global::Calletec.Infrastructure.RunPod.JsonCloudStorageChoiceStore.PersistedStorageChoice
    /// global::Calletec.Infrastructure.RunPod.JsonRentedGpuChoiceStore.PersistedRentedGpuChoice
    /// global::Calletec.Infrastructure.RunPod.JsonRunPlaceChoiceStore.PersistedRunPlaceChoice
    /// global::Calletec.Infrastructure.RunPod.JsonRenderSessionSettingsStore.PersistedRenderSessionSettings
    /// global::Calletec.Infrastructure.RunPod.JsonRenderSessionStore.PersistedRenderSession
    /// global::Calletec.Infrastructure.RunPod.JsonStandingStoreRecord.PersistedStandingStore
    /// global::Calletec.Infrastructure.Hostinger.HostingerOAuthClientRegistrationStore.HostingerOAuthClientRegistrationPersisted
    /// global::Calletec.Infrastructure.Cloud.JsonCloudGpuProviderChoiceStore.CloudGpuProviderChoicePersisted
    /// global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput
    /// global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput
    /// global::System.Text.Json.JsonElement
    /// global::Calletec.Infrastructure.Consent.PicturedConsentFile
    /// global::System.Collections.Generic.Dictionary&lt;string, string&gt;
    /// global::System.Collections.Generic.Dictionary&lt;string, string&gt;
    /// global::System.Collections.Generic.IReadOnlyDictionary&lt;string, string&gt;
    /// </code>
    /// </remarks>
    internal sealed partial class InfrastructureJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RemoteJobInputPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput)obj).Parameters,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parameters",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput).GetProperty("Parameters", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput)obj).EntitlementPass,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EntitlementPass",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput).GetProperty("EntitlementPass", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput)obj).Store,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Store",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput).GetProperty("Store", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput?>(options, info3);

            return properties;
        }

        private void RemoteJobInputSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var tmp = value.Kind;

                if (tmp is not null)
                {
                    writer.WriteString(PropName_kind, tmp);
                }
            }

            {
                var tmp = value.Parameters;

                if (tmp is not null)
                {
                    writer.WritePropertyName(PropName_parameters);
                    IReadOnlyDictionaryStringStringSerializeHandler(writer, tmp);
                }
            }

            {
                var tmp = value.EntitlementPass;

                if (tmp is not null)
                {
                    writer.WriteString(PropName_entitlementPass, tmp);
                }
            }

            {
                var tmp = value.Store;

                if (tmp is not null)
                {
                    writer.WritePropertyName(PropName_store);
                    RemoteStoreInputSerializeHandler(writer, tmp);
                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RemoteJobInputCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Parameters",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "EntitlementPass",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Store",
                ParameterType = typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput> RemoteStoreInput
        {
            get => _RemoteStoreInput ?? (_RemoteStoreInput = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput>)Options.GetTypeInfo(typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput> Create_RemoteStoreInput(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput>(options, out var jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput(
                        (string)args[0],
                        (string)args[1],
                        (string)args[2],
                        (string?)args[3],
                        (bool)args[4],
                        (string?)args[5],
                        (string?)args[6]),
                    PropertyMetadataInitializer = _ => RemoteStoreInputPropInit(options),
                    ConstructorParameterMetadataInitializer = RemoteStoreInputCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = RemoteStoreInputSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
