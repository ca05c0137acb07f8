/*
 * Reads WorkDriveInventory through a data root store with a fixed layout and a probe that returns
 * a fixed free byte count and remembers the path it was asked about. The reading is then fed to
 * MachineDriveViewModel. With a chosen root, the models folder is measured. Without one the app
 * folder is used, and unknown free space shows a dash and no status.
 */
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Machine;

namespace DradeDor.Tests.Machine;

public sealed class WorkDriveReadingTests
{
    private sealed class Roots(DataRootLayout? layout) : IDataRootStore
    {
        public DataRootLayout? Current => layout;

        /// <summary>
        /// Saving is never expected while reading.
        /// </summary>
        public void Save(DataRootLayout layout) => throw new NotSupportedException();
    }

    private sealed class Space(long? free) : IFreeSpaceProbe
    {
        /// <summary>
        /// The last path measured, so a test can see which folder was read.
        /// </summary>
        public string? Asked { get; private set; }

        public long? GetAvailableFreeBytes(string path)
        {
            Asked = path;
            return free;
        }

        public string? GetVolumeRoot(string path) => "/";
    }

    [Fact]
    public void The_drive_read_is_the_models_folder_and_a_short_drive_reads_too_small()
    {
        var layout = DataRootLayout.For("/work-data", "/big-disk/models");
        // 1L << 20 is 1,048,576 bytes free, which the view model reads as too small.
        var space = new Space(1L << 20);
        var reading = new WorkDriveInventory(new Roots(layout), new AppDataPaths("/app"), space).Read();

        var drive = new MachineDriveViewModel();
        drive.Read(reading);

        // The probe measured the models folder, not the work-data root.
        Assert.Equal("/big-disk/models", space.Asked);
        Assert.Equal("/big-disk/models", drive.FullPath);
        Assert.Equal("Too small", drive.Status.Word);
        Assert.NotEqual("—", drive.Figure);
    }

    [Fact]
    public void Without_a_chosen_root_the_app_folder_is_read_and_an_unknown_free_space_shows_a_dash()
    {
        var reading = new WorkDriveInventory(new Roots(null), new AppDataPaths("/app"), new Space(null)).Read();

        var drive = new MachineDriveViewModel();
        drive.Read(reading);

        Assert.Equal("/app", reading.Path);
        Assert.Equal("—", drive.Figure);
        // With free space unknown, no status is shown at all.
        Assert.Equal(MachineStatus.None, drive.Status);
    }
}
