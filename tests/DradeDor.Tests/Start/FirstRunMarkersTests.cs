/*
 * Tests FirstRunMarkers, which writes, checks and clears named marker files in a setup folder
 * under the profile root. Clearing a marker that is missing is not an error. Marker names that
 * would reach outside the setup folder, such as with ".." or a path separator, make Write throw
 * ArgumentException.
 */
using DradeDor.FirstRun;

namespace DradeDor.Tests.Start;

public sealed class FirstRunMarkersTests
{
    [Fact]
    public void A_written_marker_exists_under_setup_until_cleared()
    {
        using var profile = new TempProfile();

        Assert.False(FirstRunMarkers.Exists(profile, FirstRunMarkers.RuntimeReady));
        FirstRunMarkers.Write(profile, FirstRunMarkers.RuntimeReady);

        Assert.True(FirstRunMarkers.Exists(profile, FirstRunMarkers.RuntimeReady));
        // RuntimeReady maps to the file ".runtime-ready" directly under root/setup.
        Assert.Equal(Path.Combine(profile.Root, "setup", ".runtime-ready"),
            FirstRunMarkers.PathFor(profile, FirstRunMarkers.RuntimeReady));

        FirstRunMarkers.Clear(profile, FirstRunMarkers.RuntimeReady);
        Assert.False(FirstRunMarkers.Exists(profile, FirstRunMarkers.RuntimeReady));
        // Clearing a marker that is not there is no fault.
        FirstRunMarkers.Clear(profile, FirstRunMarkers.RuntimeReady);
    }

    [Theory]
    [InlineData("../.runtime-ready")]
    [InlineData("setup/.runtime-ready")]
    [InlineData("..")]
    public void A_name_that_reaches_out_of_the_setup_folder_is_refused(string name)
    {
        using var profile = new TempProfile();

        // These names hold ".." or a folder separator, and Write throws before writing anything.
        Assert.Throws<ArgumentException>(() => FirstRunMarkers.Write(profile, name));
    }
}
