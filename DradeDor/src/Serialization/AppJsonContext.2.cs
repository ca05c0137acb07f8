using System.Collections.Generic;
using System.Text.Json.Serialization;
using DradeDor.Likeness;
using DradeDor.Ceremony.Passage;
using DradeDor.Sections.Scenes;
using DradeDor.Wizard;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Settings;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudRegion;
using DradeDor.Update;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;

namespace DradeDor.Serialization;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    UseStringEnumConverter = false)]
[JsonSerializable(typeof(LikenessCeremonyRecord))]
[JsonSerializable(typeof(LikenessIdentity))]
[JsonSerializable(typeof(ChosenVersionRecord))]
[JsonSerializable(typeof(PassageRecord))]
[JsonSerializable(typeof(JobId))]
[JsonSerializable(typeof(FinishedScene))]
[JsonSerializable(typeof(ScenesViewModel.CalletecCloudRenderInput))]
[JsonSerializable(typeof(PersistedDraft))]
[JsonSerializable(typeof(PersistedDraftImage))]
[JsonSerializable(typeof(List<PersistedDraftImage>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(RetirementRecord))]
[JsonSerializable(typeof(ReconciliationWatermark))]
[JsonSerializable(typeof(PipelineAnalyzeResult))]
[JsonSerializable(typeof(PipelineCaptionResult))]
[JsonSerializable(typeof(JsonConsentRecord.PersistedConsent))]
[JsonSerializable(typeof(JsonSettingsStore.PersistedSettings))]
[JsonSerializable(typeof(JsonComputeIntentStore.PersistedIntent))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Dictionary<string, CloudAgreementAcceptance>))]
[JsonSerializable(typeof(ReleaseIndexPackageDocument))]
[JsonSerializable(typeof(List<ReleaseIndexPackageDocument>))]
internal sealed partial class AppJsonContext : JsonSerializerContext;
