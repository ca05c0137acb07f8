/*
 * Supplies System.Text.Json with compile-time metadata for each listed type. The source generator
 * completes this partial class, adding one typed metadata property per entry, named by its
 * TypeInfoPropertyName. Callers pass those properties to the serializer instead of relying on
 * reflection, so a type left off this list cannot be handled through this context.
 */
namespace Calletec.Infrastructure.Serialization
{
    using global::Calletec.Infrastructure.Cloud;
    using global::System.Text.Json.Serialization;

    // These options apply to every listed type. Case-insensitive matching only affects reading.
    // WhenWritingNull drops only properties whose value is null, while zero, false and empty
    // strings are still written.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(JsonCalletecCloudOptInStore.Record), TypeInfoPropertyName = "OptInRecord")]
    [JsonSerializable(typeof(JsonCalletecCloudTierSelectionStore.Record), TypeInfoPropertyName = "TierSelectionRecord")]
    [JsonSerializable(typeof(CalletecSecureCloudOptionsLoader.FileRecord), TypeInfoPropertyName = "SecureCloudOptionsFile")]
    [JsonSerializable(typeof(CalletecCloudLocalCatalogReader.TierCatalogDto), TypeInfoPropertyName = "TierCatalog")]
    [JsonSerializable(typeof(CalletecCloudLocalCatalogReader.IslandCatalogRootDto), TypeInfoPropertyName = "IslandCatalogRoot")]
    [JsonSerializable(typeof(CalletecCloudLocalCatalogReader.IslandCatalogDto), TypeInfoPropertyName = "IslandCatalog")]
    [JsonSerializable(typeof(CalletecSecureCloudControlPlaneClient.StartJobBody), TypeInfoPropertyName = "StartJobBody")]
    [JsonSerializable(typeof(CalletecSecureCloudControlPlaneClient.CalletecSecureCloudJobDto), TypeInfoPropertyName = "JobDto")]
    [JsonSerializable(typeof(CalletecCloudTrainingStart.TrainingStartInput), TypeInfoPropertyName = "TrainingStartInput")]
    [JsonSerializable(typeof(CalletecCloudTrainingStart.TrainingPlanWire), TypeInfoPropertyName = "TrainingPlanWire")]
    [JsonSerializable(typeof(JsonCalletecCloudTrainLaneStore.Record), TypeInfoPropertyName = "TrainLaneRecord")]
    [JsonSerializable(typeof(JsonCalletecCloudJobJournal.FileRecord), TypeInfoPropertyName = "CloudJobJournalRecord")]
    [JsonSerializable(typeof(CalletecCloudTrainLanePlane.QuoteDto), TypeInfoPropertyName = "TrainLaneQuoteDto")]
    [JsonSerializable(typeof(CalletecCloudTrainLanePlane.JobDto), TypeInfoPropertyName = "TrainLaneJobDto")]
    [JsonSerializable(typeof(CalletecCloudTrainLanePlane.FastLaneDto), TypeInfoPropertyName = "TrainLaneFastLaneDto")]
    [JsonSerializable(typeof(CalletecCloudTrainLanePlane.EstimateDto), TypeInfoPropertyName = "EstimateDto")]
    internal sealed partial class CalletecCloudJsonContext : JsonSerializerContext
    {
    }
}
