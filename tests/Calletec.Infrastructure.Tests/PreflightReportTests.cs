/*
 * Runs the hardware preflight on a snapshot that varies only the free disk space, then reads the
 * storage row's tier and fix text.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;

namespace Calletec.Infrastructure.Tests;

/// <summary>The machine check's storage row: its tier is the one its words state.</summary>
public class PreflightReportTests
{
    /// <summary>
    /// Each threshold is pinned from both sides: 60 passes and 59 warns, while 25 still warns and
    /// 24 fails.
    /// </summary>
    [Theory]
    [InlineData(60, ResourceTier.Pass, null)]
    [InlineData(59, ResourceTier.Warn, "under 60 GB free")]
    [InlineData(25, ResourceTier.Warn, "under 60 GB free")]
    [InlineData(24, ResourceTier.Fail, "under 25 GB free")]
    public void The_storage_row_reads_the_tier_its_words_state(double freeGb, ResourceTier tier, string? words)
    {
        // There is no GPU, and the disk and the one drive report the same free space, so only
        // storage varies between cases.
        var report = PreflightReportBuilder.BuildHardware(new Krea2Profile(), new HardwareSnapshot
        {
            Gpus = [],
            NvidiaSmiAvailable = false,
            DiskPath = "/",
            DiskFreeGb = freeGb,
            DiskTotalGb = 100,
            TotalRamMb = 65_536,
            Drives = [new DriveSpaceInfo("/", freeGb, 100, IsAppDrive: true)],
        });

        // Single also fails the test if the storage row is missing or appears twice.
        var row = report.Rows.Single(row => row.Check == PreflightReportBuilder.StorageCheck);
        Assert.Equal(tier, row.Status);
        if (words is null) Assert.Null(row.Fix);
        else Assert.Contains(words, row.Fix);
    }
}
