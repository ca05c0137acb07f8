/*
 * Tests DownloadGate.Decide, which looks at free space first and the connection cost second, with
 * fakes for both probes. A zero-byte download always goes. Too little room refuses without reading
 * the connection, and unknown free space counts as room enough. With room, an unmetered connection
 * goes, while a metered or unknown one asks unless the caller has already agreed. The test also
 * covers how WindowsMeteredConnection turns a cost mask into a ConnectionCost, and what it reads
 * on other systems.
 */
using Calletec.Infrastructure.Models;
using DradeDor.Sections.Settings;

namespace DradeDor.Tests.Settings;

public sealed class SettingsDownloadGateTests
{
    /// <summary>
    /// A null free value models a volume whose free space can't be read; every path reports the
    /// volume root "/vol".
    /// </summary>
    private sealed class FixedSpace(long? free) : IFreeSpaceProbe
    {
        public long? GetAvailableFreeBytes(string path) => free;

        public string? GetVolumeRoot(string path) => "/vol";
    }

    private sealed class FixedCost(ConnectionCost cost) : IMeteredConnection
    {
        /// <summary>
        /// Reads counts calls to Read, so a test can prove the connection was never consulted.
        /// </summary>
        public int Reads { get; private set; }

        public ConnectionCost Read()
        {
            Reads++;
            return cost;
        }
    }

    /// <summary>
    /// The folder is never created, so Decide must work for a download folder that does not exist
    /// yet.
    /// </summary>
    private static string Folder => Path.Combine(Path.GetTempPath(), "dradedor-gate", "not", "made");

    [Theory]
    // Nothing to fetch never blocks, even with no room and a metered line.
    [InlineData(0L, 10L, ConnectionCost.Metered, false, DownloadGateOutcome.Go)]
    // Too little room refuses before the connection is asked.
    [InlineData(5_000L, 3_000L, ConnectionCost.Unmetered, true, DownloadGateOutcome.NeedsSpace)]
    // Room enough: unmetered goes, metered or unknown asks, agreement goes.
    [InlineData(5_000L, 9_000L, ConnectionCost.Unmetered, false, DownloadGateOutcome.Go)]
    [InlineData(5_000L, 9_000L, ConnectionCost.Metered, false, DownloadGateOutcome.AskFirst)]
    [InlineData(5_000L, 9_000L, ConnectionCost.Unknown, false, DownloadGateOutcome.AskFirst)]
    [InlineData(5_000L, 9_000L, ConnectionCost.Metered, true, DownloadGateOutcome.Go)]
    public void Decides_from_room_then_connection(long needed, long free, ConnectionCost cost, bool goAhead, DownloadGateOutcome expected)
    {
        // In the second row, goAhead is true and free is 3,000 against 5,000 needed, yet the
        // outcome is NeedsSpace: agreement waives only the connection question, never the room
        // check.
        var verdict = DownloadGate.Decide(new FixedSpace(free), new FixedCost(cost), Folder, needed, goAhead);

        Assert.Equal(expected, verdict.Outcome);
    }

    [Fact]
    public void A_space_refusal_names_the_drive_and_never_reads_the_connection()
    {
        var cost = new FixedCost(ConnectionCost.Metered);

        var verdict = DownloadGate.Decide(new FixedSpace(3_000), cost, Folder, 5_000, goAhead: false);

        // The verdict carries the probe's free bytes and volume root, so the refusal can say how
        // much room the drive has.
        Assert.Equal((DownloadGateOutcome.NeedsSpace, 3_000L, "/vol"), (verdict.Outcome, verdict.FreeBytes!.Value, verdict.Drive!));
        Assert.Equal(0, cost.Reads);
    }

    [Fact]
    public void Unknown_free_space_never_blocks()
    {
        // Even long.MaxValue bytes needed goes ahead when free space is unknown.
        var verdict = DownloadGate.Decide(new FixedSpace(null), new FixedCost(ConnectionCost.Unmetered), Folder, long.MaxValue, goAhead: false);

        Assert.Equal(DownloadGateOutcome.Go, verdict.Outcome);
    }

    /// <summary>
    /// The rows show that adding 0x40000 to 0x1 turns Unmetered into Metered, so Classify checks
    /// the other bits before the 0x1 bit; a mask of 0 is Unknown.
    /// </summary>
    [Theory]
    [InlineData(0x1u, ConnectionCost.Unmetered)]
    [InlineData(0x1u | 0x40000u, ConnectionCost.Metered)]
    [InlineData(0x2u, ConnectionCost.Metered)]
    [InlineData(0x0u, ConnectionCost.Unknown)]
    public void The_network_cost_mask_classifies_restrictive_first(uint mask, ConnectionCost expected) =>
        Assert.Equal(expected, WindowsMeteredConnection.Classify(mask));

    [Fact]
    public void Off_windows_the_connection_reads_unknown()
    {
        // On Windows the test returns at once and asserts nothing.
        if (OperatingSystem.IsWindows())
        {
            return; // reads the real network list manager there
        }

        Assert.Equal(ConnectionCost.Unknown, new WindowsMeteredConnection().Read());
    }
}
