using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace DradeDor.Serialization;

/// <summary>
/// Source-generated serializer context for the App wire shapes.
/// </summary>
[JsonSerializable(typeof(DradeDor.Likeness.LikenessCeremonyRecord))]
[JsonSerializable(typeof(DradeDor.Likeness.LikenessIdentity))]
[JsonSerializable(typeof(DradeDor.Likeness.ChosenVersionRecord))]
[JsonSerializable(typeof(DradeDor.Ceremony.Passage.PassageRecord))]
[JsonSerializable(typeof(Calletec.Infrastructure.Jobs.JobId))]
[JsonSerializable(typeof(DradeDor.Sections.Scenes.FinishedScene))]
[JsonSerializable(typeof(DradeDor.Sections.Scenes.ScenesViewModel.CalletecCloudRenderInput))]
[JsonSerializable(typeof(DradeDor.Wizard.PersistedDraft))]
[JsonSerializable(typeof(DradeDor.Wizard.PersistedDraftImage))]
[JsonSerializable(typeof(List<DradeDor.Wizard.PersistedDraftImage>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(DradeDor.Sections.Retirement.RetirementRecord))]
[JsonSerializable(typeof(DradeDor.Sections.Scenes.ReconciliationWatermark))]
[JsonSerializable(typeof(Calletec.Infrastructure.Pipeline.PipelineAnalyzeResult))]
[JsonSerializable(typeof(Calletec.Infrastructure.Pipeline.PipelineCaptionResult))]
[JsonSerializable(typeof(DradeDor.Onboarding.JsonConsentRecord.PersistedConsent))]
[JsonSerializable(typeof(DradeDor.Sections.Settings.JsonSettingsStore.PersistedSettings))]
[JsonSerializable(typeof(DradeDor.Onboarding.Acquisition.JsonComputeIntentStore.PersistedIntent))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Dictionary<string, DradeDor.Sections.CloudRegion.CloudAgreementAcceptance>))]
[JsonSerializable(typeof(DradeDor.Update.ReleaseIndexPackageDocument))]
[JsonSerializable(typeof(List<DradeDor.Update.ReleaseIndexPackageDocument>))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    UseStringEnumConverter = false)]
internal sealed partial class AppJsonContext : JsonSerializerContext
{
}
