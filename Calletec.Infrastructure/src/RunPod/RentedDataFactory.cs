namespace Calletec.Infrastructure.RunPod;

/// <summary>Builds the data API for a rented endpoint.</summary>
public delegate IRunPodDataApi RentedDataFactory(string endpointId);
