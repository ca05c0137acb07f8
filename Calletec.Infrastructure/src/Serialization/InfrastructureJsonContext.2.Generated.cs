namespace Calletec.Infrastructure.Serialization
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated System.Text.Json metadata for the infrastructure payloads.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UseStringEnumConverter = true)]
    [JsonSerializable(typeof(global::Calletec.Core.Rendering.RenderedFrameRecord))]
    [JsonSerializable(typeof(global::Calletec.Core.Outputs.ProducedOutput))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Pipeline.PipelineAnalyzeResult))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Pipeline.PipelineCaptionResult))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Pipeline.PipelineFramesResult))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Pipeline.CaptionEntry))]
    [JsonSerializable(typeof(global::Calletec.Core.Analysis.ImageAnalysis))]
    [JsonSerializable(typeof(global::Calletec.Core.Evaluation.ImageEvaluation))]
    [JsonSerializable(typeof(global::Calletec.Core.Evaluation.DatasetReadiness))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Measurement.RenderCostSample))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Licensing.LicenceWireJson.LicenceEnvelope))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Licensing.HostBindIdentityStore.HostBindIdentityEnvelope))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.OutputMark.JsonOutputMarkProfile.OutputMarkFile))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Hardware.JsonGpuSelectionStore.PersistedChoice))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Licensing.JsonTimeAnchorStore.PersistedAnchor))]
    [JsonSerializable(typeof(global::Calletec.Core.Plans.PlanRecord))]
    [JsonSerializable(typeof(global::Calletec.Core.Rendering.Sittings.SittingPlanRecord))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Models.StagedModelReceipt))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Models.VerifiedDownloader.PartMeta))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.JsonRemoteExecutionChoiceStore.Persisted))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.JsonCloudStorageChoiceStore.PersistedStorageChoice))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.JsonRentedGpuChoiceStore.PersistedRentedGpuChoice))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.JsonRunPlaceChoiceStore.PersistedRunPlaceChoice))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.JsonRenderSessionSettingsStore.PersistedRenderSessionSettings))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.JsonRenderSessionStore.PersistedRenderSession))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.JsonStandingStoreRecord.PersistedStandingStore))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Hostinger.HostingerOAuthClientRegistrationStore.HostingerOAuthClientRegistrationPersisted))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Cloud.JsonCloudGpuProviderChoiceStore.CloudGpuProviderChoicePersisted))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteJobInput))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Transport.RemoteJobApi.RemoteStoreInput))]
    [JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Consent.PicturedConsentFile))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>))]
    internal sealed partial class InfrastructureJsonContext : JsonSerializerContext
    {
    }
}
