/*
 * Turns a component's manifest entry and its embedded lock into the ordered uv runs that build its
 * environment: install the pinned managed Python, create the environment, install the torch family
 * from the index the lock took it from (one run per index), then install everything else. Every
 * install reads a requirements list rendered verbatim from the lock, with hashes required and no
 * dependency resolution of its own, so the environment holds exactly what the lock holds. A torch
 * package the manifest skips on this platform is taken from the lock entry that replaces it.
 */
using System.Runtime.InteropServices;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime.Provisioning;

/// <summary>One planned uv run and the purpose it serves.</summary>
public sealed record UvPlanStep(UvStepPurpose Purpose, UvInvocation Invocation);

/// <summary>The uv runs of one provision, repair or resume, in order.</summary>
public sealed record UvPlan(IReadOnlyList<UvPlanStep> Steps);

public static class UvPlanner
{
    /// <summary>The requirements list each install step reads, written inside the environment directory.</summary>
    public const string RequirementsFileName = "calletec-requirements.txt";

    /// <summary>The platform this process runs on, as the manifest names platforms.</summary>
    public static RuntimePlatform HostPlatform =>
        OperatingSystem.IsWindows() ? RuntimePlatform.WindowsX64
        : OperatingSystem.IsMacOS() && RuntimeInformation.OSArchitecture == Architecture.Arm64 ? RuntimePlatform.OsxArm64
        : RuntimePlatform.LinuxX64;

    /// <summary>
    /// The requirement a pin stands for: <c>name==version</c> for an index package, or
    /// <c>name @ url --hash=sha256:digest</c> for a hosted wheel. Locks record their inputs in this form.
    /// </summary>
    public static string RequirementSpec(PythonPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!package.IsDirect)
        {
            return package.Name + package.VersionSpec;
        }

        var spec = $"{package.Name} @ {package.DirectUrl!.AbsoluteUri}";
        return string.IsNullOrWhiteSpace(package.ContentHash) ? spec : $"{spec} --hash=sha256:{package.ContentHash}";
    }

    /// <summary>
    /// Plans the runs for one component. A repair recreates the environment and reinstalls every
    /// package; provision and resume keep what is already there.
    /// </summary>
    public static UvPlan BuildPlan(
        RuntimeManifest manifest,
        ComponentManifest component,
        ResolvedEnvironment resolved,
        RuntimeOptions options,
        PlanKind kind)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(options);

        var lockText = RuntimeLocks.Read(component.LockId)
            ?? throw new ManifestValidationException(ManifestValidator.ValidateLock(manifest, component, null));
        var locked = RuntimeLocks.Parse(lockText);
        var environment = resolved.EnvironmentVariables;
        var workingDirectory = string.IsNullOrWhiteSpace(options.RuntimeRoot) ? null : options.RuntimeRoot;
        var repair = kind == PlanKind.Repair;

        var steps = new List<UvPlanStep>
        {
            new(UvStepPurpose.PythonInstall,
                new UvInvocation(["python", "install", manifest.PythonVersion], environment, workingDirectory)),
            new(UvStepPurpose.CreateVenv,
                new UvInvocation(
                    ["venv", resolved.EnvironmentDirectory, "--python", manifest.PythonVersion, repair ? "--clear" : "--allow-existing"],
                    environment,
                    workingDirectory)),
        };

        // The torch family comes from its own index; a package skipped on this platform is taken
        // from the lock entry that replaces it there.
        var torch = new List<RuntimeLockEntry>();
        var rest = new List<RuntimeLockEntry>();
        foreach (var entry in locked.Entries)
        {
            if (!RuntimeManifest.TorchFamily.Contains(entry.Name, StringComparer.OrdinalIgnoreCase))
            {
                rest.Add(entry);
                continue;
            }

            var skip = component.PlatformSkips.FirstOrDefault(s =>
                s.Platform == HostPlatform && ManifestValidator.SameDistribution(s.Package, entry.Name));
            if (skip is null)
            {
                torch.Add(entry);
            }
            else if (ManifestValidator.FindPlatformReplacement(manifest, component, skip, RuntimeLocks.Read) is { } replacement
                     && !torch.Contains(replacement.Entry))
            {
                torch.Add(replacement.Entry);
            }
        }

        var torchGroups = torch.GroupBy(entry => entry.Index, StringComparer.Ordinal).ToList();
        for (var i = 0; i < torchGroups.Count; i++)
        {
            var file = Path.Combine(resolved.EnvironmentDirectory, $"calletec-torch-{i + 1}.txt");
            steps.Add(new UvPlanStep(
                UvStepPurpose.InstallTorch,
                Install(resolved, environment, workingDirectory, repair, file,
                    RuntimeLocks.RenderRequirements(component.LockId, torchGroups[i]), "--index-url", torchGroups[i].Key)));
        }

        if (rest.Count > 0)
        {
            var file = Path.Combine(resolved.EnvironmentDirectory, RequirementsFileName);
            steps.Add(new UvPlanStep(
                UvStepPurpose.InstallPackages,
                Install(resolved, environment, workingDirectory, repair, file,
                    RuntimeLocks.RenderRequirements(component.LockId, rest))));
        }

        return new UvPlan(steps);
    }

    private static UvInvocation Install(
        ResolvedEnvironment resolved,
        IReadOnlyDictionary<string, string> environment,
        string? workingDirectory,
        bool reinstall,
        string requirementsPath,
        string requirements,
        params string[] extra)
    {
        List<string> arguments =
            ["pip", "install", "--python", resolved.InterpreterPath, "--require-hashes", "--no-deps", .. extra];
        if (reinstall)
        {
            arguments.Add("--reinstall");
        }

        arguments.AddRange(["-r", requirementsPath]);
        return new UvInvocation(arguments, environment, workingDirectory)
        {
            InputFiles = [new UvInputFile(requirementsPath, requirements)],
        };
    }
}
