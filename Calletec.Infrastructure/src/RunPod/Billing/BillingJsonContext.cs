using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.RunPod.Billing
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(ServerlessBillingPage))]
    [JsonSerializable(typeof(ServerlessBillingRecord))]
    [JsonSerializable(typeof(ServerlessBillingMetadata))]
    [JsonSerializable(typeof(ServerlessBillingQueryEcho))]
    [JsonSerializable(typeof(ServerlessBillingTotals))]
    [JsonSerializable(typeof(IReadOnlyList<ServerlessBillingRecord>))]
    internal sealed partial class BillingJsonContext : JsonSerializerContext
    {
    }
}
