using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Runtime;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Tests.Start;
using Microsoft.Extensions.DependencyInjection;

namespace DradeDor.Tests.Onboarding;

/// <summary>The setup screen's steps: the data root it settles and the tools it installs through uv.</summary>
public sealed class PreparingStepsTests
{
    private sealed class Picker(string? folder) : IFolderPicker
    {
        public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken = default) => Task.FromResult(folder);
    }

    /// <summary>
    /// Reports a set number of free bytes, so each test chooses between enough room and too little.
    /// </summary>
    private sealed class Room(long bytes) : IFreeSpaceProbe
    {
        public long? GetAvailableFreeBytes(string path) => bytes;

        public string? GetVolumeRoot(string path) => "/";
    }

    private sealed class App(string directory) : IAppInstallLocation
    {
        public string AppDirectory => directory;
    }

    /// <summary>
    /// Builds the data-root step with the given store, free space and picked folder; the app
    /// directory is app/bin inside the profile.
    /// </summary>
    private static DataRootStep DataRootOn(TempProfile profile, IDataRootStore store, long freeBytes, string? picked = null) =>
        new(new Picker(picked), store, new Room(freeBytes), new HardlinkProbe(), new App(Path.Combine(profile.Root, "app", "bin")));

    [Fact]
    public void The_default_data_root_is_made_with_its_folders_and_kept_for_the_next_start()
    {
        using var profile = new TempProfile();
        var store = new JsonDataRootStore(profile);
        var step = DataRootOn(profile, store, 500_000_000_000);
        step.Initialize();

        // CommitChosenRoot makes the root and answers whether Next may follow.
        Assert.True(step.CommitChosenRoot().CanAdvance);
        Assert.True(step.Leave(WizardDirection.Forward).IsAllowed);

        // The default root sits beside the app's bin folder, under the same parent.
        var root = Path.Combine(profile.Root, "app", "CalletecWork");
        Assert.Equal(root, store.Current!.Root);
        Assert.True(Directory.Exists(Path.Combine(root, "runtime")));
        Assert.True(Directory.Exists(Path.Combine(root, "models")));
        Assert.True(Directory.Exists(Path.Combine(root, "projects")));
        // A second store over the same profile proves the root was written to disk.
        Assert.Equal(root, new JsonDataRootStore(profile).Current!.Root);
    }

    [Fact]
    public void A_drive_short_of_room_holds_the_data_root_with_the_room_it_needs()
    {
        using var profile = new TempProfile();
        // 1 GB free is too little here, so the root must be held.
        var step = DataRootOn(profile, new JsonDataRootStore(profile), 1_000_000_000);
        step.Initialize();

        var held = step.CommitChosenRoot();
        Assert.False(held.CanAdvance);
        Assert.Contains("free", held.Reason);
    }

    [Fact]
    public async Task A_chosen_folder_holding_other_files_keeps_the_work_in_a_folder_of_its_own()
    {
        using var profile = new TempProfile();
        var picked = Directory.CreateDirectory(Path.Combine(profile.Root, "Documents")).FullName;
        // A file already in the folder makes it non-empty.
        File.WriteAllText(Path.Combine(picked, "letter.txt"), "mine");
        var store = new JsonDataRootStore(profile);
        var step = DataRootOn(profile, store, 500_000_000_000, picked);
        step.Initialize();

        // ChooseCommand asks the picker, which returns the folder made above.
        await step.ChooseCommand.ExecuteAsync(null);
        Assert.True(step.Leave(WizardDirection.Forward).IsAllowed);

        // The work goes into a subfolder of the picked one, leaving the existing file beside it.
        Assert.Equal(Path.Combine(picked, "Calletec Data"), store.Current!.Root);
    }

    [Fact]
    public async Task The_tools_install_through_uv_makes_each_planned_environment()
    {
        using var profile = new TempProfile();
        var runtimeRoot = Path.Combine(profile.Root, "runtime");
        var services = new ServiceCollection();
        services.AddSingleton(new RuntimeOptions { RuntimeRoot = runtimeRoot, UvExecutable = UvStandIn() });
        services.AddCalletecRuntime();
        // Registered after the runtime services. In this container the last registration wins, so
        // this runner with these options is the one resolved.
        services.AddSingleton<IUvRunner>(sp => new ProcessUvRunner(sp.GetRequiredService<RuntimeOptions>()));
        using var provider = services.BuildServiceProvider();
        // The installer resolves the runtime only when asked for it and plans only the backend
        // component.
        var installer = new PythonRuntimeInstaller(
            () => provider.GetRequiredService<IPythonRuntime>(), profile,
            runtimeRoot: () => runtimeRoot, components: () => [RuntimeComponent.Backend]);
        var step = new RuntimeInstallStep(installer, profile, new JobActivityViewModel(), new InlineUiDispatcher(), TimeProvider.System);

        step.Enter(WizardDirection.Forward);
        var outcome = await step.EnsureInstalledAsync();

        // uv made the environment and took every locked package, the direct reference too.
        var env = Path.Combine(runtimeRoot, "envs", "backend");
        Assert.True(File.Exists(Path.Combine(env, "bin", "python")));
        var installed = File.ReadAllLines(Path.Combine(env, "uv-stand-in-installed.txt"));
        Assert.Contains(installed, line => line.StartsWith("trustmark @ ", StringComparison.Ordinal));
        Assert.Contains("pillow==13.0.0", installed);
        // Whatever the confirmation finds on this machine, a failed install leaves its record and a
        // finished one none.
        var record = Path.Combine(profile.Root, "setup", "provision-failure.log");
        Assert.Equal(!outcome.Succeeded, File.Exists(record));
        Assert.Equal(!outcome.Succeeded, step.HasFailed);
    }

    private static string UvStandIn()
    {
        // Walks up from the test output folder until a stubs/uv/uv file is found, so the stub is
        // located wherever the tests are built.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var uv = Path.Combine(dir.FullName, "stubs", "uv", "uv");
            if (File.Exists(uv)) return uv;
        }

        // Reached only when no folder up to the root holds the stub.
        throw new FileNotFoundException("stubs/uv/uv");
    }
}
