using Calletec.Core.Common;
using DradeDor.Wizard;

namespace DradeDor.Tests.NewLikeness;

public sealed class IntakeTests
{
    /// <summary>
    /// Writes seven bytes that begin with the JPEG marker bytes. The fourth byte is the caller's,
    /// so two files differ in content only when that byte differs.
    /// </summary>
    private static string Write(string folder, string name, byte content)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, [0xFF, 0xD8, 0xFF, content, 1, 2, 3]);
        return path;
    }

    [Fact]
    public async Task A_chosen_folder_is_copied_under_the_intake_root_and_examined_by_the_worker()
    {
        using var root = new TempRoot();
        var chosen = Directory.CreateDirectory(Path.Combine(root.Folder, "chosen")).FullName;
        // Bytes 0 to 5 make six photographs whose contents differ, so none is folded into another
        // as a duplicate.
        for (byte i = 0; i < 6; i++)
        {
            Write(chosen, $"photo{i}.jpg", i);
        }
        // The text file sits beside the photographs, and the count of six below shows it is not
        // read as one.
        File.WriteAllText(Path.Combine(chosen, "notes.txt"), "not a photograph");
        var jobs = new AnalyzingJobApi();
        var intake = new PhotographIntake(jobs, root);

        var read = await new JobProjectImportService(intake)
            .ImportFolderAsync(chosen, SubjectClass.Person, 1024, null, CancellationToken.None);

        Assert.Equal(6, read.Count);
        // The whole folder goes to the worker as a single analyze job, not one job per photograph.
        var analyze = Assert.Single(jobs.Submitted);
        Assert.Equal("analyze", analyze.Kind);
        // The worker examines the copies, never the person's own files.
        Assert.All(read, image => Assert.StartsWith(intake.IntakeRoot!, image.Path, StringComparison.Ordinal));
        Assert.All(read, image => Assert.True(File.Exists(image.Path)));
        // The six originals are still in the chosen folder afterwards, so intake copies rather
        // than moves.
        Assert.Equal(6, Directory.GetFiles(chosen, "*.jpg").Length);
        // Each copy records the file it came from, so deleting the likeness can give the copies back.
        Assert.All(read, image => Assert.True(PhotographCopies.CopiedFromAFile(root.Current!.ProjectsRoot, image.Path)));
    }

    [Fact]
    public async Task The_same_bytes_land_once_and_an_unreadable_file_is_named()
    {
        using var root = new TempRoot();
        var a = Write(root.Folder, "a.jpg", 7);
        var missing = Path.Combine(root.Folder, "gone.jpg");
        var intake = new PhotographIntake(new AnalyzingJobApi(), root);

        // The same path is passed twice alongside a path that does not exist. Intake still
        // completes, names only the missing file by its file name, and leaves one copy in the
        // intake root.
        var outcome = await intake.IntakeAllAsync(SubjectClass.Person, 1024, [a, a, missing], null, CancellationToken.None);

        Assert.Equal(IntakeEnd.Completed, outcome.End);
        Assert.Equal(["gone.jpg"], outcome.Faulted);
        Assert.Single(Directory.GetFiles(intake.IntakeRoot!));
    }

    [Fact]
    public async Task Without_a_data_root_nothing_is_taken_in()
    {
        // NoRoot has no current layout, so there is no intake root and intake throws rather than
        // returning an outcome.
        var intake = new PhotographIntake(new AnalyzingJobApi(), new NoRoot());

        Assert.Null(intake.IntakeRoot);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            intake.IntakeAllAsync(SubjectClass.Person, 1024, ["x.jpg"], null, CancellationToken.None));
    }

    [Fact]
    public async Task A_stopped_read_ends_as_stopped_with_nothing_examined()
    {
        using var root = new TempRoot();
        var a = Write(root.Folder, "a.jpg", 1);
        // Cancel runs while the read is still in flight. The outcome is Stopped with no
        // photographs, not an exception.
        var intake = new PhotographIntake(new AnalyzingJobApi { Hangs = true }, root);
        using var stop = new CancellationTokenSource();

        var reading = intake.IntakeAllAsync(SubjectClass.Person, 1024, [a], null, stop.Token);
        stop.Cancel();
        var outcome = await reading;

        Assert.Equal(IntakeEnd.Stopped, outcome.End);
        Assert.Empty(outcome.Photographs);
    }

    /// <summary>
    /// A data-root store that never has a layout; Save keeps nothing.
    /// </summary>
    private sealed class NoRoot : DradeDor.Onboarding.Acquisition.IDataRootStore
    {
        public DradeDor.Onboarding.Acquisition.DataRootLayout? Current => null;

        public void Save(DradeDor.Onboarding.Acquisition.DataRootLayout layout) { }
    }
}
