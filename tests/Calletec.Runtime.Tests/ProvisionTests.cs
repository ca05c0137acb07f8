using Calletec.Runtime.Manifest;
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime.Tests;

public sealed class ProvisionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"calletec-provision-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public async Task Provision_runs_the_locked_plan_stamps_the_environment_and_then_verifies()
    {
        var manifest = RuntimeManifest.CreateDefault();
        var options = new RuntimeOptions { RuntimeRoot = _root };
        var resolver = new RuntimeResolver(options);
        var uv = new InstallingUv(manifest, resolver);
        var runtime = new ManagedPythonRuntime(manifest, options, resolver, uv, uv, new EnvironmentDigestRecorder());

        Assert.Equal(VerifyIssueKind.NotProvisioned, Assert.Single((await runtime.VerifyAsync(RuntimeComponent.Training)).Issues).Kind);

        var result = await runtime.ProvisionAsync(RuntimeComponent.Training);

        Assert.True(result.Succeeded, string.Join("; ", result.Steps.Select(s => s.Result.StandardError)));
        Assert.Equal(
            [UvStepPurpose.PythonInstall, UvStepPurpose.CreateVenv, UvStepPurpose.InstallTorch, UvStepPurpose.InstallPackages],
            result.Steps.Select(step => step.Purpose));
        var torch = uv.Runs.Single(run => run.Arguments.Contains("--index-url"));
        Assert.Contains("https://download.pytorch.org/whl/cu130", torch.Arguments);
        Assert.Contains("torch==2.13.0+cu130", Assert.Single(torch.InputFiles).Content);
        Assert.True(TrainerSource.ArePresent(
            TrainerSource.DirectoryFor(_root), "8934cfbbb4b9bcfa8071ce209129f0c5eb5df2e6", null));
        Assert.True((await runtime.ProvisionAsync(RuntimeComponent.Training)).AlreadyProvisioned);
    }

    /// <summary>A uv that "installs" by recording what each install step's lock lines name, and inspects from that record.</summary>
    private sealed class InstallingUv(RuntimeManifest manifest, RuntimeResolver resolver) : IUvRunner, IEnvironmentInspector
    {
        private readonly Dictionary<string, string> _installed = new(StringComparer.Ordinal);
        public List<UvInvocation> Runs { get; } = [];

        public Task<UvResult> RunAsync(UvInvocation invocation, IProgress<string>? liveOutput, CancellationToken cancellationToken = default)
        {
            Runs.Add(invocation);
            foreach (var file in invocation.InputFiles)
            {
                foreach (var entry in RuntimeLocks.Parse(file.Content).Entries)
                {
                    _installed[entry.Name] = entry.Version;
                }
            }

            if (invocation.InputFiles.Count > 0)
            {
                var package = TrainerSource.InstalledPackageDirectory(resolver.Resolve(RuntimeComponent.Training), manifest.PythonVersion);
                Directory.CreateDirectory(package);
                File.WriteAllText(Path.Combine(package, "train.py"), "");
            }

            return Task.FromResult(new UvResult(0, string.Empty, string.Empty));
        }

        public Task<InstalledEnvironment> InspectAsync(RuntimeComponent component, ResolvedEnvironment resolved, CancellationToken cancellationToken = default)
            => Task.FromResult(Runs.Count == 0
                ? null!
                : new InstalledEnvironment("3.12.9", _installed, EnvironmentDigestRecorder.ReadRecorded(resolved)));
    }
}
