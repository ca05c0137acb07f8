// Source-generation context for the Calletec.Infrastructure.Cloud records.

using System.Text.Json.Serialization;

using Calletec.Infrastructure.Cloud;

namespace Calletec.Infrastructure.Serialization;

// One source-gen context for the cloud records: camel-case naming, case-insensitive reads,
// non-indented writes, write-null-omission.

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
// OptIn store file record.
[JsonSerializable(typeof(JsonCalletecCloudOptInStore.Record), TypeInfoPropertyName = "OptInRecord")]
// TierSelection store file record.
[JsonSerializable(typeof(JsonCalletecCloudTierSelectionStore.Record), TypeInfoPropertyName = "TierSelectionRecord")]
// Secure Cloud options-file record.
[JsonSerializable(typeof(CalletecSecureCloudOptionsLoader.FileRecord), TypeInfoPropertyName = "SecureCloudOptionsFile")]
// Catalog record set.
[JsonSerializable(typeof(CalletecCloudLocalCatalogReader.TierCatalogDto), TypeInfoPropertyName = "TierCatalog")]
[JsonSerializable(typeof(CalletecCloudLocalCatalogReader.IslandCatalogRootDto), TypeInfoPropertyName = "IslandCatalogRoot")]
[JsonSerializable(typeof(CalletecCloudLocalCatalogReader.IslandCatalogDto), TypeInfoPropertyName = "IslandCatalog")]
// Control-plane wire DTOs.
[JsonSerializable(typeof(CalletecSecureCloudControlPlaneClient.StartJobBody), TypeInfoPropertyName = "StartJobBody")]
[JsonSerializable(typeof(CalletecSecureCloudControlPlaneClient.CalletecSecureCloudJobDto), TypeInfoPropertyName = "JobDto")]
// Training start contract.
[JsonSerializable(typeof(CalletecCloudTrainingStart.TrainingStartInput), TypeInfoPropertyName = "TrainingStartInput")]
[JsonSerializable(typeof(CalletecCloudTrainingStart.TrainingPlanWire), TypeInfoPropertyName = "TrainingPlanWire")]
// Train-lane registration store.
[JsonSerializable(typeof(JsonCalletecCloudTrainLaneStore.Record), TypeInfoPropertyName = "TrainLaneRecord")]
// Job journal file record.
[JsonSerializable(typeof(JsonCalletecCloudJobJournal.FileRecord), TypeInfoPropertyName = "CloudJobJournalRecord")]
// Train-lane plane DTOs.
[JsonSerializable(typeof(CalletecCloudTrainLanePlane.QuoteDto), TypeInfoPropertyName = "TrainLaneQuoteDto")]
[JsonSerializable(typeof(CalletecCloudTrainLanePlane.JobDto), TypeInfoPropertyName = "TrainLaneJobDto")]
[JsonSerializable(typeof(CalletecCloudTrainLanePlane.FastLaneDto), TypeInfoPropertyName = "TrainLaneFastLaneDto")]
[JsonSerializable(typeof(CalletecCloudTrainLanePlane.EstimateDto), TypeInfoPropertyName = "EstimateDto")]
internal sealed partial class CalletecCloudJsonContext : JsonSerializerContext
{
}
