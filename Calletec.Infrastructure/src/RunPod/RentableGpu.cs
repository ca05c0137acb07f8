/*
 * One card RunPod will rent out: its catalogue id and name, its memory and what an hour of it
 * costs, when the catalogue priced it.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>A card that can be rented, with what it costs this hour.</summary>
/// <param name="Id">RunPod's id for the card.</param>
/// <param name="Name">The card's name as RunPod lists it.</param>
/// <param name="MemoryInGb">The card's memory.</param>
/// <param name="PricePerHour">What an hour of it costs; null when the catalogue gave no price.</param>
public sealed record RentableGpu(string Id, string Name, double MemoryInGb, decimal? PricePerHour);
