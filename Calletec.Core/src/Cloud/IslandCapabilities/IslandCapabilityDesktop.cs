/*
 * What the desktop is offered for an island: one row per capability, each run here or in the
 * cloud.
 */
namespace Calletec.Core.Cloud.IslandCapabilities;

/// <summary>One capability of an island and where it runs.</summary>
public sealed record IslandCapabilityDesktopRow(string CapabilityId, IslandCapabilityAvailability Availability);

/// <summary>The rows the desktop is offered for an island.</summary>
public sealed record IslandCapabilityDesktopOffer(string IslandId, IReadOnlyList<IslandCapabilityDesktopRow> Rows);
