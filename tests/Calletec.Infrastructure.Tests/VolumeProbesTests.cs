using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Tests;

public sealed class VolumeProbesTests
{
    [Fact]
    public void A_mount_whose_root_is_only_a_string_prefix_of_the_path_does_not_hold_it()
    {
        var parent = Directory.CreateTempSubdirectory("calletec-volumes-").FullName;
        var ro = Directory.CreateDirectory(Path.Combine(parent, "ro")).FullName;
        DriveInfo[] drives = [new(parent), new(ro)];

        Assert.Equal(parent, DriveInfoFreeSpaceProbe.Drive(Path.Combine(parent, "root2", "Calletec Data"), drives)?.Name);
        Assert.Equal(ro, DriveInfoFreeSpaceProbe.Drive(ro, drives)?.Name);
    }
}
