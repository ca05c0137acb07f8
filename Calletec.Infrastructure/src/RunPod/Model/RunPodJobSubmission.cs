namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json.Serialization;

// Result of POST /run: the new job's identifier and its handling state at submission time.
public sealed record RunPodJobSubmission(string Id, [property: JsonPropertyName("status")] RunPodJobState State);
