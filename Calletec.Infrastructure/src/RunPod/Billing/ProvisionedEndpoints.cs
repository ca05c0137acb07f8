namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>The endpoints a plan's spend is counted on: the training and the rendering one, where known.</summary>
public sealed record ProvisionedEndpoints(string? TrainingEndpointId, string? RenderingEndpointId);
