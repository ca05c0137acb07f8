#pragma warning disable
namespace Calletec.Infrastructure.Serialization
{
    internal sealed partial class CalletecCloudJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] JobDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ReservedCredits",
                ParameterType = typeof(decimal),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "TerminalReason",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ResultHandle",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "LikenessUploadUrl",
                ParameterType = typeof(string),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "PhotographsUploadUrl",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "GpuUtilPercent",
                ParameterType = typeof(double?),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "ProgressAtMs",
                ParameterType = typeof(long?),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "AwaitingDelivery",
                ParameterType = typeof(bool),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Hold",
                ParameterType = typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.HoldDto),
                Position = 11,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract for the <see cref="global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody> StartJobBody
        {
            get => _StartJobBody ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody>)Options.GetTypeInfo(typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody> Create_StartJobBody(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody((string)args[0], (string)args[1], (global::System.Nullable<global::System.Text.Json.JsonElement>)args[2], (string)args[3], (string)args[4], (int)args[5], (string)args[6]),
                    PropertyMetadataInitializer = _ => StartJobBodyPropInit(options),
                    ConstructorParameterMetadataInitializer = StartJobBodyCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(string), typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), typeof(string), typeof(string), typeof(int), typeof(string) }, null),
                    SerializeHandler = StartJobBodySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] StartJobBodyPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody).GetProperty("Kind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody)obj).Tier,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tier",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody).GetProperty("Tier", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Text.Json.JsonElement>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody)obj).Input,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Input",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody).GetProperty("Input", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody)obj).Placement,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Placement",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody).GetProperty("Placement", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody)obj).Lane,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Lane",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody).GetProperty("Lane", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody)obj).ContractVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContractVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody).GetProperty("ContractVersion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody),
                Converter = null,
                Getter = static obj => ((global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody)obj).RenderChoice,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RenderChoice",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody).GetProperty("RenderChoice", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            return properties;
        }

        private void StartJobBodySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Calletec.Infrastructure.Cloud.CalletecSecureCloudControlPlaneClient.StartJobBody? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_Kind = value.Kind;
            if (__value_Kind != null)
            {
                writer.WriteString(PropName_kind, __value_Kind);
            }
            var __value_Tier = value.Tier;
            if (__value_Tier != null)
            {
                writer.WriteString(PropName_tier, __value_Tier);
            }

            var __value_Input = value.Input;
            if (__value_Input.HasValue)
            {
                writer.WritePropertyName(PropName_input);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Input, NullableJsonElement);
            }

            var __value_Placement = value.Placement;
            if (__value_Placement != null)
            {
                writer.WriteString(PropName_placement, __value_Placement);
            }
            var __value_Lane = value.Lane;
            if (__value_Lane != null)
            {
                writer.WriteString(PropName_lane, __value_Lane);
            }

            writer.WriteNumber(PropName_contractVersion, value.ContractVersion);
            var __value_RenderChoice = value.RenderChoice;
            if (__value_RenderChoice != null)
            {
                writer.WriteString(PropName_renderChoice, __value_RenderChoice);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] StartJobBodyCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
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
                Name = "Tier",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Input",
                ParameterType = typeof(global::System.Nullable<global::System.Text.Json.JsonElement>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Placement",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Lane",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "ContractVersion",
                ParameterType = typeof(int),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = 1,
                IsNullable = false
            },
            new()
            {
                Name = "RenderChoice",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };
        
        /// <summary>
        /// Defines the source generated JSON serialization contract for the <see cref="global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord> SecureCloudOptionsFile
        {
            get => _SecureCloudOptionsFile ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord>)Options.GetTypeInfo(typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord> Create_SecureCloudOptionsFile(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord() { BaseUrl = (string)args[0], BearerToken = (string)args[1] },
                    PropertyMetadataInitializer = _ => SecureCloudOptionsFilePropInit(options),
                    ConstructorParameterMetadataInitializer = SecureCloudOptionsFileCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SecureCloudOptionsFileSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Calletec.Infrastructure.Cloud.CalletecSecureCloudOptionsLoader.FileRecord>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
