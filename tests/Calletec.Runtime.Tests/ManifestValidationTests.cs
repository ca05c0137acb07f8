using Calletec.Runtime.Manifest;

namespace Calletec.Runtime.Tests;

public sealed class ManifestValidationTests
{
    private static readonly RuntimeManifest Default = RuntimeManifest.CreateDefault();
    private static ComponentManifest Training => Default.GetComponent(RuntimeComponent.Training);

    [Fact]
    public void The_default_manifest_and_its_embedded_locks_validate_clean()
    {
        Assert.Equal(["backend.lock", "inference.lock", "training.lock", "voice.lock"], RuntimeLocks.Embedded());
        Assert.Empty(ManifestValidator.Validate(Default));
    }

    [Theory]
    [InlineData("unpinned wheel", ManifestValidationIssueKind.DirectPackageIncomplete)]
    [InlineData("no torch policy", ManifestValidationIssueKind.TorchIndexMissing)]
    [InlineData("cpu torch policy", ManifestValidationIssueKind.TorchCpuIndex)]
    [InlineData("cpu fallback", ManifestValidationIssueKind.TorchCpuFallback)]
    [InlineData("excluded pin", ManifestValidationIssueKind.ExcludedPackagePinned)]
    [InlineData("skip on windows", ManifestValidationIssueKind.PlatformSkipOnShippedPlatform)]
    [InlineData("no packages", ManifestValidationIssueKind.EmptyComponent)]
    public void A_broken_component_is_refused_with_its_issue(string fault, ManifestValidationIssueKind expected)
    {
        var broken = fault switch
        {
            "unpinned wheel" => Training with
            {
                Packages = [new PythonPackage("musubi-tuner", "==0.3.4", DirectUrl: new Uri("https://downloads.example/musubi_tuner-0.3.4-py3-none-any.whl"))],
            },
            "no torch policy" => Training with { Torch = null },
            "cpu torch policy" => Training with { Torch = new TorchPolicy(new Uri("https://download.pytorch.org/whl/cpu")) },
            "cpu fallback" => Training with { Torch = Training.Torch! with { AllowCpuWheelFallback = true } },
            "excluded pin" => Training with { Excludes = ["accelerate"] },
            "skip on windows" => Training with
            {
                PlatformSkips = [new PlatformSkip("torch", RuntimePlatform.WindowsX64, new Uri("https://download.pytorch.org/whl/cpu"), "none")],
            },
            _ => Training with { Packages = [] },
        };

        Assert.Contains(ManifestValidator.Validate(broken), issue => issue.Kind == expected);
        var thrown = Assert.Throws<ManifestValidationException>(() => ManifestValidator.EnsureValid(broken));
        Assert.Contains(thrown.Issues, issue => issue.Kind == expected);
    }

    [Fact]
    public void A_lock_that_no_longer_answers_the_manifest_is_stale_and_a_missing_one_is_reported()
    {
        var repinned = Training with
        {
            Packages = [.. Training.Packages.Select(p => p.Name == "accelerate" ? p with { VersionSpec = "==1.7.0" } : p)],
        };

        var stale = Assert.Single(ManifestValidator.ValidateLock(Default, repinned));
        Assert.Equal(ManifestValidationIssueKind.LockStale, stale.Kind);
        Assert.Contains("accelerate==1.7.0", stale.Message);

        var missing = Assert.Single(ManifestValidator.ValidateLock(Default, Training, null));
        Assert.Equal(ManifestValidationIssueKind.LockMissing, missing.Kind);
    }

    [Theory]
    [InlineData(RuntimePlatform.OsxArm64, "darwin")]
    [InlineData(RuntimePlatform.LinuxX64, "linux")]
    public void A_skip_on_an_unshipped_platform_is_resolved_by_a_lock_entry_marked_for_that_platform(RuntimePlatform platform, string sysPlatform)
    {
        var cpu = new Uri("https://download.pytorch.org/whl/cpu");
        var skipping = Training with { PlatformSkips = [new PlatformSkip("torch", platform, cpu, "no cu130 wheel there")] };
        var lockText =
            $"torch==2.13.0 ; sys_platform == '{sysPlatform}' \\\n" +
            $"    --hash=sha256:{new string('0', 64)}\n" +
            $"    # from {cpu.AbsoluteUri}\n";

        Assert.Empty(ManifestValidator.ValidatePlatformReplacements(Default, skipping, _ => lockText));
    }
}
