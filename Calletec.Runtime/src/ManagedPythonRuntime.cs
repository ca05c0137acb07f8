/*
 * Provisions, resumes, repairs and verifies per-component Python environments from the manifest. A
 * run validates the component definition, resolves its environment and verifies it first. It then
 * executes the planner's uv steps in order and records a stamp of the manifest and lock digests.
 * After that it places the backend scripts and the pinned trainer source, and verifies once more.
 * Verification checks manifest rules, the interpreter's major.minor, package presence and pins,
 * excluded packages, scripts and trainer source, and compares the recorded stamp with a freshly
 * computed SHA-256 digest. Stamp-only drift can be reconciled by rewriting the stamp and verifying
 * again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;
using Calletec.Runtime.Serialization;

namespace Calletec.Runtime;

/// <summary>
/// Keeps no mutable state between calls: every operation looks up the component definition and
/// resolves its environment again, so results always reflect the current manifest and disk.
/// </summary>
public sealed class ManagedPythonRuntime : IPythonRuntime
{
    private readonly RuntimeManifest _manifest;
    private readonly RuntimeOptions _options;
    private readonly IRuntimeResolver _resolver;
    private readonly IUvRunner _uv;
    private readonly IEnvironmentInspector _inspector;
    private readonly IEnvironmentRecorder _recorder;

    public ManagedPythonRuntime(
        RuntimeManifest manifest,
        RuntimeOptions options,
        IRuntimeResolver resolver,
        IUvRunner uv,
        IEnvironmentInspector inspector,
        IEnvironmentRecorder recorder)
    {
        // Every collaborator is required; a missing one fails here rather than on first use.
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(uv);
        ArgumentNullException.ThrowIfNull(inspector);
        ArgumentNullException.ThrowIfNull(recorder);

        _manifest = manifest;
        _options = options;
        _resolver = resolver;
        _uv = uv;
        _inspector = inspector;
        _recorder = recorder;
    }

    /// <summary>
    /// Reported by verification when backend scripts are required but absent: Inference gets the
    /// render message, every other component gets this one.
    /// </summary>
    public const string MissingPipelineScriptMessage = "The photograph pipeline script is not on this machine.";

    public const string MissingRenderScriptMessage = "The render script is not on this machine.";

    public ResolvedEnvironment Resolve(RuntimeComponent component) => _resolver.Resolve(component);

    /// <summary>
    /// Places backend scripts for every component in RuntimeComponents.ForOwners, each into its own
    /// resolved scripts directory; it installs and verifies nothing.
    /// </summary>
    public void EnsureBackendScripts()
    {
        foreach (var component in RuntimeComponents.ForOwners)
        {
            var resolved = _resolver.Resolve(component);
            BackendScripts.Ensure(component, resolved.ScriptsDirectory);
        }
    }

    /// <summary>
    /// The overloads without a progress sink pass null, so uv output is not streamed live.
    /// </summary>
    public Task<ProvisionResult> ProvisionAsync(
        RuntimeComponent component,
        CancellationToken cancellationToken = default)
        => RunPlanAsync(component, PlanKind.Provision, null, cancellationToken);

    public Task<ProvisionResult> ProvisionAsync(
        RuntimeComponent component,
        IProgress<string>? liveOutput,
        CancellationToken cancellationToken = default)
        => RunPlanAsync(component, PlanKind.Provision, liveOutput, cancellationToken);

    public Task<ProvisionResult> ResumeAsync(
        RuntimeComponent component,
        IProgress<string>? liveOutput,
        CancellationToken cancellationToken = default)
        => RunPlanAsync(component, PlanKind.Resume, liveOutput, cancellationToken);

    public Task<ProvisionResult> RepairAsync(
        RuntimeComponent component,
        CancellationToken cancellationToken = default)
        => RunPlanAsync(component, PlanKind.Repair, null, cancellationToken);

    public Task<ProvisionResult> RepairAsync(
        RuntimeComponent component,
        IProgress<string>? liveOutput,
        CancellationToken cancellationToken = default)
        => RunPlanAsync(component, PlanKind.Repair, liveOutput, cancellationToken);

    /// <summary>
    /// Shared body of provision, resume and repair. Pre-checks may short-circuit or upgrade the
    /// plan kind; then steps run until the first failure, the stamp is recorded, scripts and
    /// trainer source are placed, and a final verification decides success.
    /// </summary>
    private async Task<ProvisionResult> RunPlanAsync(
        RuntimeComponent component,
        PlanKind kind,
        IProgress<string>? liveOutput,
        CancellationToken cancellationToken)
    {
        var definition = _manifest.GetComponent(component);
        ManifestValidator.EnsureValid(definition);
        var resolved = _resolver.Resolve(component);

        // In dev mode nothing is installed or stamped: the result reports success with the second
        // flag set and an empty step list.
        if (resolved.IsDevMode)
        {
            return new ProvisionResult(component, true, true, []);
        }

        // Set only on the Provision path; it makes a failed step eligible for one fallback to a
        // Repair plan.
        var lockMissing = false;

        // Provision verifies first, so an environment that already passes returns
        // AlreadyProvisioned without running any uv step.
        if (kind == PlanKind.Provision)
        {
            var verified = await VerifyAsync(component, cancellationToken).ConfigureAwait(false);
            if (verified.IsValid)
            {
                return new ProvisionResult(component, true, false, [])
                {
                    AlreadyProvisioned = true,
                };
            }

            // True when verification found an installed environment (no NotProvisioned issue),
            // even though it failed for other reasons; a missing environment leaves it false and
            // disables the Repair fallback.
            lockMissing = !verified.Issues.Any(issue => issue.Kind == VerifyIssueKind.NotProvisioned);
            // An excluded package being present, or a stamp naming a different lock, switches the
            // planner to a Repair plan for this run.
            if (verified.Issues.Any(issue => issue.Kind == VerifyIssueKind.ExcludedPackagePresent))
            {
                kind = PlanKind.Repair;
            }

            if (verified.IsOutOfDate)
            {
                kind = PlanKind.Repair;
            }
        }

        // Resume also returns early when the environment already verifies, but it never switches
        // plan kind.
        if (kind == PlanKind.Resume)
        {
            var verified = await VerifyAsync(component, cancellationToken).ConfigureAwait(false);
            if (verified.IsValid)
            {
                return new ProvisionResult(component, true, false, [])
                {
                    AlreadyProvisioned = true,
                };
            }
        }

        // The plan depends on the manifest, the definition, the resolved paths, the options and
        // the possibly upgraded kind.
        var plan = UvPlanner.BuildPlan(_manifest, definition, resolved, _options, kind);
        var steps = new List<UvStepResult>(plan.Steps.Count);

        // Steps run strictly in order and every attempted step is kept, so a failed result shows
        // exactly how far the run got.
        foreach (var step in plan.Steps)
        {
            var result = await _uv.RunAsync(step.Invocation, liveOutput, cancellationToken).ConfigureAwait(false);
            steps.Add(new UvStepResult(step.Purpose, result));

            if (result.Succeeded)
            {
                continue;
            }

            // The fallback applies only to a Provision run over an existing environment, not to a
            // failed RecordDigest step, and only when the failure is classified as one a rebuild
            // can help. The recursive call runs as Repair, so it cannot fall back again.
            if (kind == PlanKind.Provision
                && lockMissing
                && step.Purpose != UvStepPurpose.RecordDigest
                && RebuildCanHelp(result))
            {
                var rebuilt = await RunPlanAsync(component, PlanKind.Repair, liveOutput, cancellationToken)
                    .ConfigureAwait(false);
                // The combined result lists this run's steps before the Repair run's steps and
                // flags recovery only when the Repair run succeeded.
                return rebuilt with
                {
                    Steps = [.. steps, .. rebuilt.Steps],
                    RecoveredFromFailure = rebuilt.Succeeded,
                };
            }

            // Any other failure stops here without recording a stamp or placing scripts.
            return new ProvisionResult(component, false, false, steps);
        }

        // The stamp is written only after every step succeeded. Cancellation still propagates; any
        // SystemException becomes a failed RecordDigest step with exit code -1 and the exception
        // message as its error text.
        try
        {
            await _recorder.RecordManifestDigestAsync(
                    component,
                    resolved,
                    CurrentStamp(_manifest, definition),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SystemException exception)
        {
            steps.Add(new UvStepResult(UvStepPurpose.RecordDigest, new UvResult(-1, string.Empty, exception.Message)));
            return new ProvisionResult(component, false, false, steps);
        }

        // Scripts are placed after the stamp is recorded, so the final verification below checks
        // them.
        BackendScripts.Ensure(component, resolved.ScriptsDirectory);

        // Trainer source is handled only for Training and only when the manifest pins a direct
        // package with a source revision; a null trainer directory skips this step silently.
        if (component == RuntimeComponent.Training && TryPinnedTrainer(out var pinnedTrainer))
        {
            var trainerDirectory = TrainerSource.DirectoryFor(_options.RuntimeRoot);
            if (trainerDirectory is not null)
            {
                var (placed, message) = TrainerSource.Ensure(
                    pinnedTrainer.SourceRevision!,
                    trainerDirectory,
                    TrainerSource.InstalledPackageDirectory(resolved, _manifest.PythonVersion),
                    cancellationToken);

                // Failure to place the trainer source is reported as a PlaceTrainerSource step,
                // using a default message when none is given.
                if (!placed)
                {
                    steps.Add(new UvStepResult(
                        UvStepPurpose.PlaceTrainerSource,
                        new UvResult(-1, string.Empty, message ?? "The trainer directory could not be placed.")));
                    return new ProvisionResult(component, false, false, steps);
                }
            }
        }

        // A run succeeds only if a fresh verification passes and the stamp names the current lock;
        // otherwise every issue message, plus the stamp message when out of date, is joined into a
        // ConfirmRecordedEnv step.
        var verifiedAfter = await VerifyAsync(component, cancellationToken).ConfigureAwait(false);
        if (!verifiedAfter.IsValid || verifiedAfter.IsOutOfDate)
        {
            var issues = string.Join(
                Environment.NewLine,
                verifiedAfter.Issues.Select(issue => issue.Message)
                    .Concat(verifiedAfter.IsOutOfDate ? [StampDoesNotNameThisLockMessage] : []));
            steps.Add(new UvStepResult(
                UvStepPurpose.ConfirmRecordedEnv,
                new UvResult(-1, string.Empty, issues)));
            return new ProvisionResult(component, false, false, steps);
        }

        return new ProvisionResult(component, true, false, steps);
    }

    /// <summary>
    /// Public verification discards the stamp-names-lock flag that only reconciliation needs.
    /// </summary>
    public async Task<VerifyResult> VerifyAsync(
        RuntimeComponent component,
        CancellationToken cancellationToken = default)
        => (await VerifyCoreAsync(component, cancellationToken).ConfigureAwait(false)).Result;

    /// <summary>
    /// Returns the verification result together with whether the recorded stamp names the current
    /// lock, which reconciliation uses to choose the lock part of a rewritten stamp.
    /// </summary>
    private async Task<(VerifyResult Result, bool StampNamesCurrentLock)> VerifyCoreAsync(
        RuntimeComponent component,
        CancellationToken cancellationToken)
    {
        var definition = _manifest.GetComponent(component);
        var issues = new List<VerifyIssue>();

        foreach (var issue in ManifestValidator.Validate(definition)
                     .Concat(ManifestValidator.ValidateLock(_manifest, definition)))
        {
            // The two TorchCpu validation kinds map to TorchCpuTrap; every other manifest issue
            // maps to ManifestInvalid.
            var kind = issue.Kind is ManifestValidationIssueKind.TorchCpuIndex
                or ManifestValidationIssueKind.TorchCpuFallback
                ? VerifyIssueKind.TorchCpuTrap
                : VerifyIssueKind.ManifestInvalid;
            issues.Add(new VerifyIssue(kind, issue.Message));
        }

        // An invalid manifest or lock ends verification before the environment is inspected at
        // all.
        if (issues.Count > 0)
        {
            return (new VerifyResult(component, false, issues), false);
        }

        var resolved = _resolver.Resolve(component);
        var installed = await _inspector.InspectAsync(component, resolved, cancellationToken).ConfigureAwait(false);

        // With no installed environment the only issue is NotProvisioned, so IsValid is always
        // false here and the stamp flag is false.
        if (installed is null)
        {
            issues.Add(new VerifyIssue(VerifyIssueKind.NotProvisioned, $"Component '{component}' is not provisioned."));
            return (new VerifyResult(component, issues.Count == 0, issues), false);
        }

        // Only major and minor are compared, so an installed 3.11.9 matches a manifest 3.11.
        if (!PythonVersionMatches(installed.PythonVersion, _manifest.PythonVersion))
        {
            issues.Add(new VerifyIssue(
                VerifyIssueKind.PythonVersionMismatch,
                $"Interpreter python {installed.PythonVersion} does not match manifest {_manifest.PythonVersion}."));
        }

        issues.AddRange(CheckPackages(definition, installed));

        // Verification also writes missing scripts before checking them, so it has side effects on
        // disk; an issue remains only if placement did not succeed.
        if (BackendScripts.IsRequired(resolved.ScriptsDirectory))
        {
            BackendScripts.Ensure(component, resolved.ScriptsDirectory);
            if (!BackendScripts.ArePresent(component, resolved.ScriptsDirectory))
            {
                issues.Add(new VerifyIssue(
                    VerifyIssueKind.MissingHostScript,
                    component == RuntimeComponent.Inference
                        ? MissingRenderScriptMessage
                        : MissingPipelineScriptMessage));
            }
        }

        // Trainer source is checked only for Training outside dev mode, with a pinned trainer and
        // a directory where the source is required, and fails when it is not present at the pinned
        // revision.
        if (component == RuntimeComponent.Training
            && !resolved.IsDevMode
            && TryPinnedTrainer(out var pinnedTrainer)
            && TrainerSource.DirectoryFor(_options.RuntimeRoot) is { } trainerDirectory
            && TrainerSource.IsRequired(trainerDirectory)
            && !TrainerSource.ArePresent(
                trainerDirectory,
                pinnedTrainer.SourceRevision!,
                TrainerSource.InstalledPackageDirectory(resolved, _manifest.PythonVersion)))
        {
            issues.Add(new VerifyIssue(
                VerifyIssueKind.MissingTrainerDirectory,
                "The trainer directory is missing, incomplete, or not at the pinned revision."));
        }

        // Dev mode skips the stamp comparison entirely, so it never reports drift or out-of-date.
        var isOutOfDate = false;
        var namesCurrentLock = false;
        if (!resolved.IsDevMode)
        {
            var currentDigest = ComputeDigest(_manifest, definition);
            var (recordedDigest, recordedLock) = ParseStamp(installed.RecordedManifestDigest);
            // A stamp names the current lock when its lock line equals the current lock digest,
            // or, for a stamp with no lock line, when its digest equals the current digest.
            namesCurrentLock = recordedDigest is not null
                && (recordedLock is null
                    ? string.Equals(recordedDigest, currentDigest, StringComparison.Ordinal)
                    : string.Equals(recordedLock, LockDigest(definition), StringComparison.Ordinal));

            // A recorded stamp that does not name the current lock is out of date; this sets a
            // flag but adds no issue, so the result can be valid and out of date at once.
            if (recordedDigest is not null && !namesCurrentLock)
            {
                isOutOfDate = true;
            }
            else if (!string.Equals(recordedDigest, currentDigest, StringComparison.Ordinal))
            {
                issues.Add(new VerifyIssue(
                    VerifyIssueKind.DigestDrift,
                    $"Recorded manifest digest '{recordedDigest ?? "<none>"}' " +
                    $"does not match current '{currentDigest}'."));
            }
        }

        return (new VerifyResult(component, issues.Count == 0, issues) { IsOutOfDate = isOutOfDate },
            namesCurrentLock);
    }

    /// <summary>
    /// Repairs a stamp whose only problem is digest drift by rewriting it and verifying again; any
    /// other failing result is returned unchanged.
    /// </summary>
    public async Task<VerifyResult> VerifyWithStampReconciliationAsync(
        RuntimeComponent component,
        CancellationToken cancellationToken = default)
    {
        var (result, namesCurrentLock) = await VerifyCoreAsync(component, cancellationToken).ConfigureAwait(false);
        if (result.IsValid || !IsStampOnlyDigestDrift(result))
        {
            return result;
        }

        var resolved = _resolver.Resolve(component);
        if (resolved.IsDevMode)
        {
            return result;
        }

        var definition = _manifest.GetComponent(component);
        // The new stamp carries the current digest; its lock part is the real lock digest only
        // when the old stamp named the current lock, otherwise UnknownLock.
        var freshStamp = FormatStamp(
            ComputeDigest(_manifest, definition),
            namesCurrentLock ? LockDigest(definition) : UnknownLock);
        try
        {
            await _recorder.RecordManifestDigestAsync(component, resolved, freshStamp, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is SystemException)
        {
            return result;
        }

        return await VerifyAsync(component, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires at least one issue, so a valid result with no issues never counts as drift.
    /// </summary>
    internal static bool IsStampOnlyDigestDrift(VerifyResult result)
        => result.Issues.Count > 0
           && result.Issues.All(issue => issue.Kind == VerifyIssueKind.DigestDrift);

    /// <summary>
    /// Compares installed packages with the definition by canonical name; yields excluded packages
    /// that are present, required packages that are missing, and exact pins that do not match.
    /// </summary>
    private static IEnumerable<VerifyIssue> CheckPackages(
        ComponentManifest definition,
        InstalledEnvironment installed)
    {
        // Keys are canonicalised so names differing only in spelling form compare equal; if two
        // installed names canonicalise alike, the later one wins.
        var installedByName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in installed.Packages)
        {
            installedByName[ManifestValidator.CanonicalName(pair.Key)] = pair.Value;
        }

        foreach (var excluded in definition.Excludes)
        {
            if (installedByName.TryGetValue(ManifestValidator.CanonicalName(excluded), out var version))
            {
                yield return new VerifyIssue(
                    VerifyIssueKind.ExcludedPackagePresent,
                    $"Package '{excluded}' is {version} but the manifest excludes it.");
            }
        }

        foreach (var package in definition.Packages)
        {
            var key = ManifestValidator.CanonicalName(package.Name);
            if (!installedByName.TryGetValue(key, out var version))
            {
                yield return new VerifyIssue(
                    VerifyIssueKind.MissingPackage,
                    $"Package '{package.Name}' is not installed.");
                continue;
            }

            // Only exact == specs are checked against the installed version; any other spec is
            // satisfied by presence alone.
            if (package.VersionSpec.StartsWith("==", StringComparison.Ordinal))
            {
                var expected = package.VersionSpec[2..];
                if (!PinMatches(version, expected))
                {
                    yield return new VerifyIssue(
                        VerifyIssueKind.PackageVersionDrift,
                        $"Package '{package.Name}' is {version} but the manifest pins {expected}.");
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive exact match, or a local-version suffix on the installed side only:
    /// installed 2.1.0+cu121 matches pin 2.1.0, but a pin containing + needs an exact match.
    /// </summary>
    public static bool PinMatches(string installed, string pinned)
    {
        if (string.Equals(installed, pinned, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (pinned.Contains('+', StringComparison.Ordinal))
        {
            return false;
        }

        var plus = installed.IndexOf('+', StringComparison.Ordinal);
        // Requires the + to follow at least one character, so an installed +abc never matches an
        // empty pin.
        return plus > 0
               && string.Equals(installed[..plus], pinned, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Computes the digest using the component's lock text as currently read from RuntimeLocks.
    /// </summary>
    public static string ComputeDigest(RuntimeManifest manifest, ComponentManifest component)
    {
        ArgumentNullException.ThrowIfNull(component);
        return ComputeDigest(manifest, component, RuntimeLocks.Read(component.LockId));
    }

    /// <summary>
    /// Uses the host platform, so the same inputs can hash differently on another platform.
    /// </summary>
    public static string ComputeDigest(RuntimeManifest manifest, ComponentManifest component, string? lockText)
        => ComputeDigest(manifest, component, lockText, UvPlanner.HostPlatform);

    /// <summary>
    /// Hashes the Python and uv versions, the component serialised as JSON and the lock's digest,
    /// one per line. For a platform that is not shipped it also adds each matching skip and its
    /// resolved replacement requirement lines. Output is 64 lowercase hex characters.
    /// </summary>
    public static string ComputeDigest(
        RuntimeManifest manifest,
        ComponentManifest component,
        string? lockText,
        RuntimePlatform platform)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(component);

        var definition = JsonSerializer.Serialize(component, RuntimeJsonContext.Default.ComponentManifest);
        var builder = new StringBuilder(
            $"{manifest.PythonVersion}\n{manifest.UvVersion}\n{definition}\nlock:{RuntimeLocks.Digest(lockText)}");

        if (!ManifestValidator.IsShipped(platform))
        {
            foreach (var skip in component.PlatformSkips.Where(s => s.Platform == platform))
            {
                builder.Append("\nskip:")
                    .Append(skip.Package)
                    .Append('|')
                    .Append(skip.ReplacementIndex?.AbsoluteUri)
                    .Append('|')
                    .Append(skip.Reason);
                // For the component's own lock id the lookup returns the lockText passed in, so
                // one call never mixes it with a fresh read of that lock.
                var replacement = ManifestValidator.FindPlatformReplacement(
                    manifest,
                    component,
                    skip,
                    id => string.Equals(id, component.LockId, StringComparison.Ordinal)
                        ? lockText
                        : RuntimeLocks.Read(id));
                if (replacement is { } resolved)
                {
                    builder.Append("\nreplacement:").Append(resolved.Item1);
                    foreach (var line in resolved.Item2.RequirementLines)
                    {
                        builder.Append('\n').Append(line);
                    }
                }
            }
        }

        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Digest of the lock text read for the component's lock id; it forms the lock part of a stamp.
    /// </summary>
    public static string LockDigest(ComponentManifest component)
    {
        ArgumentNullException.ThrowIfNull(component);
        return RuntimeLocks.Digest(RuntimeLocks.Read(component.LockId));
    }

    public static string CurrentStamp(RuntimeManifest manifest, ComponentManifest component)
    {
        ArgumentNullException.ThrowIfNull(component);
        return FormatStamp(ComputeDigest(manifest, component), LockDigest(component));
    }

    /// <summary>
    /// Builds the two-line stamp, for example digest abc with lock def gives abc, newline,
    /// lock:def. A blank digest throws; the lock digest only has to be non-null.
    /// </summary>
    public static string FormatStamp(string digest, string lockDigest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(digest);
        ArgumentNullException.ThrowIfNull(lockDigest);
        return $"{digest}\n{StampLockPrefix}{lockDigest}";
    }

    public const string StampLockPrefix = "lock:";

    public const string UnknownLock = "unknown";

    public const string StampDoesNotNameThisLockMessage =
        "The environment's recorded stamp does not name the lock this build installed.";

    /// <summary>
    /// Reads a stamp back: blank lines are skipped, the first lock: line gives the lock digest and
    /// the first other line gives the digest, and later repeats are ignored. Trimming tolerates
    /// CRLF, and an old single-line stamp yields a null lock digest.
    /// </summary>
    internal static (string? Digest, string? LockDigest) ParseStamp(string? recorded)
    {
        string? digest = null;
        string? lockDigest = null;

        if (string.IsNullOrWhiteSpace(recorded))
        {
            return (digest, lockDigest);
        }

        foreach (var line in recorded.Split('\n'))
        {
            var entry = line.Trim();
            if (entry.Length == 0)
            {
                continue;
            }

            if (entry.StartsWith(StampLockPrefix, StringComparison.Ordinal))
            {
                lockDigest ??= entry[StampLockPrefix.Length..].Trim();
            }
            else
            {
                digest ??= entry;
            }
        }

        return (digest, lockDigest);
    }

    /// <summary>
    /// A network failure (end-of-file, refused connection, timeout, unreachable network) and unwritable storage return
    /// false, so these failures end the run instead of retrying as Repair; every other cause,
    /// including unclassified ones, allows the retry.
    /// </summary>
    private static bool RebuildCanHelp(UvResult failed)
        => UvFailureReason.Classify(failed.ExitCode, failed.StandardError, failed.StandardOutput) switch
        {
            UvFailureCause.Network
                or UvFailureCause.StorageUnwritable => false,
            _ => true,
        };

    private static bool PythonVersionMatches(string installed, string manifest)
    {
        var installedParts = ParseMajorMinor(installed);
        var manifestParts = ParseMajorMinor(manifest);
        return installedParts.Major == manifestParts.Major && installedParts.Minor == manifestParts.Minor;
    }

    /// <summary>
    /// Picks the first direct Training package that has a non-blank source revision; on false the
    /// out value is null and must not be used.
    /// </summary>
    private bool TryPinnedTrainer(out PythonPackage pinnedTrainer)
    {
        foreach (var package in _manifest.GetComponent(RuntimeComponent.Training).Packages)
        {
            if (package.IsDirect && !string.IsNullOrWhiteSpace(package.SourceRevision))
            {
                pinnedTrainer = package;
                return true;
            }
        }

        pinnedTrainer = null!;
        return false;
    }

    /// <summary>
    /// An unparsable or missing major becomes -1 and a missing or unparsable minor becomes 0, so 3
    /// gives (3, 0) and two unparsable versions compare equal.
    /// </summary>
    internal static (int Major, int Minor) ParseMajorMinor(string version)
    {
        var parts = version.Split('.');
        var major = parts.Length > 0 && int.TryParse(parts[0],
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsedMajor)
            ? parsedMajor
            : -1;
        var minor = parts.Length > 1 && int.TryParse(parts[1],
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsedMinor)
            ? parsedMinor
            : 0;
        return (major, minor);
    }
}
