/*
 * Tests FileSystemDiskReclaim.Plan for the Models scope over a data root in a per-test temporary
 * folder. The Roots store hands it a fixed layout. The plan lists which files it would remove and
 * their total bytes, counts what it leaves in place, and refuses outright when the models folder
 * also holds the projects folder.
 */
using Calletec.Infrastructure.Journal;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Settings;

namespace DradeDor.Tests.Settings;

public sealed class ReclaimPlanTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dradedor-reclaim-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Save throws, so planning is shown to read the layout and never store one.
    /// </summary>
    private sealed class Roots(DataRootLayout layout) : IDataRootStore
    {
        public DataRootLayout? Current => layout;

        public void Save(DataRootLayout layout) => throw new NotSupportedException();
    }

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void The_models_plan_lists_the_models_and_their_bytes_and_leaves_the_rest()
    {
        var layout = DataRootLayout.For(Path.Combine(_root, "data"));
        Directory.CreateDirectory(layout.ModelsRoot);
        // The 10-byte ".calletec.json" file is the one the plan takes; notes.txt is a file it
        // keeps.
        File.WriteAllBytes(Path.Combine(layout.ModelsRoot, "base.safetensors.calletec.json"), new byte[10]);
        File.WriteAllText(Path.Combine(layout.ModelsRoot, "notes.txt"), "mine");
        var reclaim = new FileSystemDiskReclaim(new Roots(layout), new AppDataPaths(Path.Combine(_root, "app")), new RecursiveDirectorySizeProbe());

        var plan = reclaim.Plan(ReclaimScope.Models);

        Assert.False(plan.IsRefused);
        Assert.Equal([Path.Combine(layout.ModelsRoot, "base.safetensors.calletec.json")], plan.Targets);
        // 10 is the length of the single target, so only targets count toward Bytes.
        Assert.Equal(10, plan.Bytes);
        // The kept notes.txt is the one item left in place.
        Assert.Equal(1, plan.LeftInPlace);
    }

    [Fact]
    public void A_models_folder_that_holds_the_likenesses_is_refused_with_nothing_to_remove()
    {
        // The models folder chosen as the data root itself holds the projects folder.
        var data = Path.Combine(_root, "data");
        // Passing the data folder as both arguments puts the models root at the data root itself,
        // so ProjectsRoot lies inside the models folder.
        var layout = DataRootLayout.For(data, data);
        Directory.CreateDirectory(layout.ProjectsRoot);
        File.WriteAllBytes(Path.Combine(data, "base.safetensors.calletec.json"), new byte[10]);
        var reclaim = new FileSystemDiskReclaim(new Roots(layout), new AppDataPaths(Path.Combine(_root, "app")), new RecursiveDirectorySizeProbe());

        var plan = reclaim.Plan(ReclaimScope.Models);

        Assert.True(plan.IsRefused);
        // A refused plan lists no targets even though a matching 10-byte file is present.
        Assert.Empty(plan.Targets);
        Assert.Contains("your likenesses", plan.Refusal);
    }
}
