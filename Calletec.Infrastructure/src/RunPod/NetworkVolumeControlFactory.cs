namespace Calletec.Infrastructure.RunPod;

/// <summary>Builds the network-volume API for a key.</summary>
public delegate IRunPodNetworkVolumeApi NetworkVolumeControlFactory(RunPodApiKey key);
