using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;
using Calletec.Core.Outputs;
using Calletec.Core.Plans;
using Calletec.Core.Rendering;
using Calletec.Core.Rendering.Sittings;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.Licensing;
using Calletec.Infrastructure.Measurement;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transport;

namespace Calletec.Infrastructure.Serialization;
/// <summary>Source-generated JSON metadata for Infrastructure's own persisted DTOs.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(RenderedFrameRecord))]
[JsonSerializable(typeof(ProducedOutput))]
[JsonSerializable(typeof(PipelineAnalyzeResult))]
[JsonSerializable(typeof(PipelineCaptionResult))]
[JsonSerializable(typeof(PipelineFramesResult))]
[JsonSerializable(typeof(CaptionEntry))]
[JsonSerializable(typeof(ImageAnalysis))]
[JsonSerializable(typeof(ImageEvaluation))]
[JsonSerializable(typeof(DatasetReadiness))]
[JsonSerializable(typeof(RenderCostSample))]
[JsonSerializable(typeof(LicenceWireJson.LicenceEnvelope))]
[JsonSerializable(typeof(HostBindIdentityStore.HostBindIdentityEnvelope))]
[JsonSerializable(typeof(JsonOutputMarkProfile.OutputMarkFile))]
[JsonSerializable(typeof(JsonGpuSelectionStore.PersistedChoice))]
[JsonSerializable(typeof(JsonTimeAnchorStore.PersistedAnchor))]
[JsonSerializable(typeof(PlanRecord))]
[JsonSerializable(typeof(SittingPlanRecord))]
[JsonSerializable(typeof(StagedModelReceipt))]
[JsonSerializable(typeof(VerifiedDownloader.PartMeta))]
[JsonSerializable(typeof(JsonRemoteExecutionChoiceStore.Persisted))]
[JsonSerializable(typeof(JsonCloudStorageChoiceStore.PersistedStorageChoice))]
[JsonSerializable(typeof(JsonRentedGpuChoiceStore.PersistedRentedGpuChoice))]
[JsonSerializable(typeof(JsonRunPlaceChoiceStore.PersistedRunPlaceChoice))]
[JsonSerializable(typeof(JsonRenderSessionSettingsStore.PersistedRenderSessionSettings))]
[JsonSerializable(typeof(JsonRenderSessionStore.PersistedRenderSession))]
[JsonSerializable(typeof(JsonStandingStoreRecord.PersistedStandingStore))]
[JsonSerializable(typeof(HostingerOAuthClientRegistrationStore.HostingerOAuthClientRegistrationPersisted))]
[JsonSerializable(typeof(JsonCloudGpuProviderChoiceStore.CloudGpuProviderChoicePersisted))]
[JsonSerializable(typeof(RemoteJobApi.RemoteJobInput))]
[JsonSerializable(typeof(RemoteJobApi.RemoteStoreInput))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(PicturedConsentFile))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, string>))]
internal sealed partial class InfrastructureJsonContext : JsonSerializerContext
{
}
