using System.Collections.Generic;
using System.Text.Json.Serialization;
using DradeDor.Ceremony.Passage;
using DradeDor.Likeness;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudRegion;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Scenes;
using DradeDor.Sections.Settings;
using DradeDor.Update;
using DradeDor.Wizard;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;

namespace DradeDor.Serialization;

// Source-generated JSON serialization context for the app's persisted types,
// so serialization does not depend on reflection metadata.
//
// Defaults: property names are written in camelCase, output is indented,
// no property is ignored by default, and enums are written as numbers.
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	WriteIndented = true,
	DefaultIgnoreCondition = JsonIgnoreCondition.Never,
	UseStringEnumConverter = false)]
[JsonSerializable(typeof(LikenessCeremonyRecord))]
[JsonSerializable(typeof(Likeness.LikenessIdentity))]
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
