namespace Calletec.Runtime.Manifest;

using System.Text;

/// <summary>Structural rules that must hold before a manifest may be shipped.</summary>
public static class ManifestValidator
{

    /// <summary>
    ///     Every rule for every component of <paramref name="manifest"/>: the component's own<br/>
    ///     structure, its lock, and the locks behind its platform replacements.
    /// </summary>
    /// <param name="manifest">
    ///     The manifest to check.
    /// </param>
    /// <returns>The issues found.</returns>
    public static IReadOnlyList<ManifestValidationIssue> Validate(RuntimeManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var issues = new List<ManifestValidationIssue>();

        // Issues from all three checks accumulate in one list across all components, so a failing
        // component never hides the problems of the ones after it.
        foreach(var component in manifest.Components)
        {
            // The structure rules come first and need no lock; ValidateLock and
            // ValidatePlatformReplacements each read the lock text themselves, here through
            // RuntimeLocks.Read.
            issues.AddRange(Validate(component));
            issues.AddRange(ValidateLock(manifest, component));
            issues.AddRange(ValidatePlatformReplacements(manifest, component, RuntimeLocks.Read));
        }

        return issues;
    }

    /// <summary>
    ///     Everything the host can receive from this packaging pipeline: a manifest<br/>
    ///     baked into a build is by definition one of these. Each entry is handled<br/>
    ///     by the package tooling, as proved on a machine of that platform.
    /// </summary>
    /// <param name="platform">
    ///     The platform to check.
    /// </param>
    /// <returns>
    ///     True when the platform is shippable.
    /// </returns>
    public static bool IsShipped(RuntimePlatform platform) =>

        platform is RuntimePlatform.WindowsX64;

    /// <summary>
    ///     Whether a skip for a shipped platform names a replacement that can<br/>
    ///     actually be received: the replacement index must hold a preparation lock<br/>
    ///     that resolves the skipped package, at the exact version this component<br/>
    ///     pins, for that platform, carrying hashes. Otherwise the manifest answers<br/>
    ///     "this package is ready" with something the host has nothing to install —<br/>
    ///     a wheel the sync stage would look for by name and not find.
    /// </summary>
    /// <param name="manifest">
    ///     The manifest the component belongs to.
    /// </param>
    /// <param name="component">
    ///     The component carrying the skips to check.
    /// </param>
    /// <param name="readLock">
    ///     Reads the lock with the given id; a delegate rather than a method of its<br/>
    ///     own, so the callers that already hold locks in memory are not made to<br/>
    ///     round them through disk.
    /// </param>
    public static IReadOnlyList<ManifestValidationIssue> ValidatePlatformReplacements(RuntimeManifest manifest, ComponentManifest component, Func<string, string?> readLock)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(readLock);

        var issues = new List<ManifestValidationIssue>();

        foreach(var skip in component.PlatformSkips)
        {
            // Only skips that name a replacement on an unshipped platform are searched here; a
            // skip with no replacement, or one on a shipped platform, is already reported by
            // ValidatePlatformSkips.
            if(skip.ReplacementIndex is null || IsShipped(skip.Platform))
            {
                continue;
            }

            // Each unresolvable skip yields one PlatformReplacementNotLocked issue, and the loop
            // goes on so every skip of the component is checked.
            if(FindPlatformReplacement(manifest, component, skip, readLock) is null)
            {
                issues.Add(new ManifestValidationIssue(
                       ManifestValidationIssueKind.PlatformReplacementNotLocked,
                       component.Component,
                       $"Component '{component.Component}' replaces {skip.Package} on {skip.Platform} from {skip.ReplacementIndex.AbsoluteUri}, and no lock carries {skip.Package} at its pinned " +
                       $"version from that index for that platform, so the replacement has no hashed file."));
            }
        }

        return issues;
    }

    /// <summary>
    ///     The lock that resolves a skip's replacement, and the entry it took<br/>
    ///     that package from — the same <c>find</c> the sync stage runs, so the<br/>
    ///     manifest and the host can never disagree about which wheel stands in.
    /// </summary>
    /// <param name="manifest">
    ///     The manifest the component belongs to.
    /// </param>
    /// <param name="component">
    ///     The component carrying the skip.
    /// </param>
    /// <param name="skip">
    ///     The skip whose replacement is sought.
    /// </param>
    /// <param name="readLock">
    ///     Reads a lock by id.
    /// </param>
    /// <returns>
    ///     The lock the replacement is in and the entry, or <c>null</c> when<br/>
    ///     nothing carries it.
    /// </returns>
    public static (string LockId, RuntimeLockEntry Entry)? FindPlatformReplacement(RuntimeManifest manifest, ComponentManifest component, PlatformSkip skip, Func<string, string?> readLock)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(skip);
        ArgumentNullException.ThrowIfNull(readLock);

        // The skipped package must also be pinned by this component, because its pinned version is
        // what the replacement entry has to match; names match after canonicalisation, so
        // "Torch_Vision" finds "torchvision".
        var pinned = component.Packages.FirstOrDefault(p => SameDistribution(p.Name, skip.Package));

        // Without a pin, a replacement index or an exact "==" spec there is no single version to
        // look for, so nothing can answer; a spec of ">=2.0" returns null here.
        if(pinned is null || skip.ReplacementIndex is null || !pinned.VersionSpec.StartsWith("==", StringComparison.Ordinal))
        {
            return null;
        }

        // Drops the two-character operator: "==2.5.1" becomes "2.5.1".
        var version = pinned.VersionSpec[2..];
        // Locks record an entry's index as a string, so the Uri's AbsoluteUri form is what an
        // entry's Index must equal, compared ordinally.
        var index = skip.ReplacementIndex.AbsoluteUri;

        // Every component's lock is searched, not only this component's, and each distinct lock id
        // is read once; the first matching entry in manifest order is returned.
        foreach(var lockId in manifest.Components.Select(c => c.LockId).Distinct(StringComparer.Ordinal))
        {
            var text = readLock(lockId);

            // A lock the reader cannot supply is passed over rather than reported; ValidateLock
            // reports missing locks separately.
            if(text is null)
            {
                continue;
            }

            var locked = RuntimeLocks.Parse(text);

            // A lock that parsed with problems is not used as a source of replacements, even when
            // it holds a matching entry.
            if(locked.Problems.Count > 0)
            {
                continue;
            }

            foreach(var entry in locked.Entries)
            {
                // All five must hold on the same entry: same canonical name, exactly the
                // replacement index, at least one hash, a marker for the skipped platform, and a
                // version PinMatches accepts for the pinned one.
                if(SameDistribution(entry.Name, skip.Package) &&
                   string.Equals(entry.Index, index, StringComparison.Ordinal) &&
                   entry.HashCount > 0 &&
                   MarkedFor(entry.Marker, skip.Platform) &&
                   ManagedPythonRuntime.PinMatches(entry.Version, version))
                {
                    return (lockId, entry);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true only when the entry carries a marker containing the sys_platform test of
    /// <paramref name="platform"/> ('darwin', 'linux' or 'win32'); a null marker gives false.
    /// </summary>
    private static bool MarkedFor(string? marker, RuntimePlatform platform)
    {
        // A platform marker is what keeps the replacement off Intel macs and everywhere else;
        // without one the OR in uv's markers would pull a second, incompatible copy in beside
        // the normal build.
        return marker is not null &&
               marker.Contains(platform switch
               {
                   RuntimePlatform.OsxArm64 => "sys_platform == 'darwin'",
                   RuntimePlatform.LinuxX64 => "sys_platform == 'linux'",
                   _ => "sys_platform == 'win32'",
               }, StringComparison.Ordinal);
    }

    /// <summary>
    ///     Whether the lock a component pins carries what the manifest asks — same inputs,<br/>
    ///     excludes and index urls, the package and version of every pin, and a hash.
    /// </summary>
    /// <param name="manifest">
    ///     The manifest.
    /// </param>
    /// <param name="component">
    ///     The component to compare.
    /// </param>
    /// <returns>
    ///     The problems found — empty when the lock still answers the manifest.
    /// </returns>
    public static IReadOnlyList<ManifestValidationIssue> ValidateLock(RuntimeManifest manifest, ComponentManifest component)
    {
        ArgumentNullException.ThrowIfNull(component);

        // A null result from RuntimeLocks.Read is passed through unchanged, and the overload below
        // turns it into a LockMissing issue.
        return ValidateLock(manifest, component, RuntimeLocks.Read(component.LockId));
    }

    /// <summary>
    ///     Whether a resolved lock carries what the manifest asks — the same inputs,<br/>
    ///     excludes and index urls, and the package and version of every pin.<br/>
    ///     <br/>
    ///     The lock is how a manifest becomes a venv, so a lock that disagrees with<br/>
    ///     its manifest names packages the manifest no longer asks for, or none of<br/>
    ///     the ones it does. It is resolved on the machine that builds the editor,<br/>
    ///     to the hashes of exactly that platform's artefacts, and the host re-checks<br/>
    ///     it before handing anything to uv. This method is that check;<br/>
    ///     <see cref="ManagedPythonRuntime"/> reuses it<br/>
    ///     over the embedded, decompressed locks.
    /// </summary>
    /// <param name="manifest">
    ///     The manifest.
    /// </param>
    /// <param name="component">
    ///     The component to compare.
    /// </param>
    /// <param name="lockText">
    ///     The lock text already in hand — embedded assets, or one fixture per component.
    /// </param>
    /// <returns>
    ///     The problems found — empty when the lock still answers the manifest.
    /// </returns>
    public static IReadOnlyList<ManifestValidationIssue> ValidateLock(RuntimeManifest manifest, ComponentManifest component, string? lockText)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(component);

        var component_ = component.Component;

        // With no lock text there is nothing to compare, so exactly one LockMissing issue is
        // returned and no other check runs.
        if(lockText is null)
        {
            return new[] { new ManifestValidationIssue(
                       ManifestValidationIssueKind.LockMissing,
                       component_,
                       $"Component '{component_}' installs from '{component.LockId}', and this build carries no such lock. " + RegenerateHint(manifest)) };
        }

        // Parse problems seed the list, so they are reported together with the comparisons below
        // instead of cutting them short.
        var locked = RuntimeLocks.Parse(lockText);
        var problems = new List<string>(locked.Problems);

        if(!string.Equals(locked.Component, component_.ToString(), StringComparison.Ordinal))
        {
            problems.Add($"it locks component '{locked.Component ?? "<none>"}', not '{component_}'");
        }

        // An exact string comparison, so a lock resolved for "3.12.4" is stale against a manifest
        // pinning "3.12".
        if(!string.Equals(locked.PythonVersion, manifest.PythonVersion, StringComparison.Ordinal))
        {
            problems.Add("it was resolved for Python " + (locked.PythonVersion ?? "<none>") +
                         ", and the manifest pins " + manifest.PythonVersion);
        }

        CompareInputs(component, locked, problems);
        CompareExcludes(component, locked, problems);

        // The host resolves the torch-family pulls against the CUDA index: the manifest's
        // torch policy, or the CPU index a backend declares instead of one
        // — the two are mutually exclusive, as the tests already guarantee.
        var usesTorch = component.Packages.Any(p => IsTorchFamily(p.Name));
        // At most one torch index is expected. A torch component with a CUDA policy expects that
        // policy's URL as CudaIndex and null as CpuIndex; a component naming a CPU index expects
        // the reverse; a component without torch expects both null.
        var useCpu = component.CpuTorchIndex is not null;
        var expectedTorchIndex = usesTorch && !useCpu ? component.Torch?.CudaIndexUrl.AbsoluteUri : null;
        var expectedCpuIndex = useCpu ? component.CpuTorchIndex!.AbsoluteUri : null;

        // Two nulls compare equal here, so a lock without a CUDA index passes for a component that
        // names none.
        if(!string.Equals(locked.CudaIndex, expectedTorchIndex, StringComparison.Ordinal))
        {
            problems.Add("it took the torch family from " + (locked.CudaIndex ?? "no CUDA index") +
                         ", and the manifest names " + (expectedTorchIndex ?? "none"));
        }

        if(!string.Equals(locked.CpuIndex, expectedCpuIndex, StringComparison.Ordinal))
        {
            problems.Add("it took the CPU torch family from " + (locked.CpuIndex ?? "no CPU index") +
                         ", and the manifest names " + (expectedCpuIndex ?? "none"));
        }

        // Passes whichever torch index applies, or null when the component uses neither, so
        // CompareEntries checks entry origins against one index.
        CompareEntries(component, locked, expectedTorchIndex ?? expectedCpuIndex, useCpu, problems);

        // Returns a shared empty array, so callers can test Count without allocating.
        if(problems.Count == 0)
        {
            return Array.Empty<ManifestValidationIssue>();
        }

        // All problems for the component are joined with "; " into one LockStale issue, followed
        // by the regeneration hint.
        return new[] { new ManifestValidationIssue(
                   ManifestValidationIssueKind.LockStale,
                   component_,
                   $"The {component_} component's lock '{component.LockId}' does not match the manifest: " +
                   string.Join("; ", problems) + ". " + RegenerateHint(manifest)) };
    }

    private static void CompareInputs(ComponentManifest component, RuntimeLock locked, List<string> problems)
    {
        // Each pin is rendered with the same RequirementSpec the planner uses, so inputs compare
        // as exact strings; a changed version spec therefore shows as one missing input plus one
        // extra input.
        var wanted = component.Packages.Select(Provisioning.UvPlanner.RequirementSpec).ToHashSet(StringComparer.Ordinal);
        var got = locked.Inputs.ToHashSet(StringComparer.Ordinal);

        // Both differences are sorted ordinally, so the message is identical from run to run
        // regardless of hash-set order.
        foreach(var spec in wanted.Except(got).Order(StringComparer.Ordinal))
        {
            problems.Add($"the manifest asks for '{spec}' and the lock was not resolved with it");
        }

        foreach(var spec in got.Except(wanted).Order(StringComparer.Ordinal))
        {
            problems.Add($"the lock was resolved with '{spec}', which the manifest no longer asks for");
        }
    }

    private static void CompareExcludes(ComponentManifest component, RuntimeLock locked, List<string> problems)
    {
        // Both sides are canonicalised, so "Foo_Bar" excluded in the manifest matches "foo-bar"
        // recorded in the lock.
        var wanted = component.Excludes.Select(CanonicalName).ToHashSet(StringComparer.Ordinal);
        var got = locked.Excludes.Select(CanonicalName).ToHashSet(StringComparer.Ordinal);

        // Order and duplicates are ignored; any difference reports both full sets, sorted, in one
        // problem.
        if(!wanted.SetEquals(got))
        {
            problems.Add($"it was resolved excluding [{string.Join(", ", got.Order(StringComparer.Ordinal))}] and the manifest " +
                         $"excludes [{string.Join(", ", wanted.Order(StringComparer.Ordinal))}]");
        }
    }

    private static void CompareEntries(ComponentManifest component, RuntimeLock locked, string? torchIndex, bool cpuTorch, List<string> problems)
    {
        // An empty lock is reported once, and the per-package and per-entry rules are skipped
        // because every one of them would fail.
        if(locked.Entries.Count == 0)
        {
            problems.Add("it lists no packages");
            return;
        }

        // Entries are grouped under their canonical name because one distribution may be listed
        // more than once, and every entry under a name is checked against the pin.
        var byName = locked.Entries
                           .GroupBy(e => CanonicalName(e.Name), StringComparer.Ordinal)
                           .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        foreach(var package in component.Packages)
        {
            var key = CanonicalName(package.Name);

            // A pinned package absent from the lock is reported, and its remaining checks are
            // skipped.
            if(!byName.TryGetValue(key, out var entries))
            {
                problems.Add($"it does not install {package.Name} at all");
                continue;
            }

            // For a hosted wheel, every locked entry of that name must carry a requirement line
            // that, once trimmed, equals the planner's spec exactly; the message quotes the
            // entry's first line.
            if(package.IsDirect)
            {
                var expected = Provisioning.UvPlanner.RequirementSpec(package);

                foreach(var entry in entries)
                {
                    if(!entry.RequirementLines.Any(line => string.Equals(line.Trim(), expected, StringComparison.Ordinal)))
                    {
                        problems.Add($"it installs {entry.Name} as '{entry.RequirementLines[0].Trim()}' and the manifest pins '{expected}'");
                    }
                }
            }

            // Only exact "==" pins are checked against versions, entry by entry through
            // PinMatches; range specs are left to the inputs comparison.
            if(package.VersionSpec.StartsWith("==", StringComparison.Ordinal))
            {
                var pinned = package.VersionSpec[2..];

                foreach(var entry in entries.Where(e => !ManagedPythonRuntime.PinMatches(e.Version, pinned)))
                {
                    problems.Add($"it installs {entry.Name}=={entry.Version} and the manifest pins {package.Name}{package.VersionSpec}");
                }
            }
        }

        // An excluded name that still appears among the entries is reported once, whichever
        // spelling the lock used.
        foreach(var excluded in component.Excludes)
        {
            if(byName.ContainsKey(CanonicalName(excluded)))
            {
                problems.Add($"it installs {excluded}, which the manifest excludes");
            }
        }

        // Every entry, pinned or transitive, must carry a hash and must come from the index its
        // family allows.
        foreach(var entry in locked.Entries)
        {
            if(entry.HashCount == 0)
            {
                problems.Add($"{entry.Name}=={entry.Version} carries no hash");
            }

            // A CUDA torch build is a CUDA-only package; resolved against the shared
            // index it takes the CPU wheel, and the backend then reports a CPU-only PyTorch while
            // the machine has a working GPU. The manifest answers this with a second, CPU index,
            // and the lock must carry what it names there.
            var isTorchFamily = IsTorchFamily(entry.Name);

            // Only with the CPU index chosen is a CUDA-only artefact an error; under the CUDA
            // policy such entries are expected.
            if(cpuTorch && IsCudaArtifact(entry))
            {
                problems.Add($"{entry.Name}=={entry.Version} is a CUDA package; the backend torch pin is the CPU index");
            }

            // Names the index only for the messages below; the comparison itself uses torchIndex.
            var onlyIndex = cpuTorch ? "CPU index" : "CUDA index";

            // Torch-family entries must come from exactly torchIndex, and every other entry must
            // have a recorded index that differs from it. With the CUDA policy, torch from the
            // default index fails, and so does numpy from the CUDA index or with no index
            // recorded. With torchIndex null, a torch-family entry fails whenever it has any
            // recorded index.
            if(isTorchFamily && !string.Equals(entry.Index, torchIndex, StringComparison.Ordinal))
            {
                problems.Add($"{entry.Name} came from {entry.Index ?? "an unrecorded index"}, not the {onlyIndex}");
            }
            else if(!isTorchFamily && (entry.Index is null || string.Equals(entry.Index, torchIndex, StringComparison.Ordinal)))
            {
                problems.Add($"{entry.Name} came from {entry.Index ?? "an unrecorded index"}; only the torch family may come from the {onlyIndex}");
            }
        }
    }

    /// <summary>
    ///     A package that only a CUDA wheel index carries, which no CPU index names:
    ///     a distribution on the nvidia- footprint, or a pin with a local CUDA tag.
    /// </summary>
    /// <param name="entry">
    ///     The locked entry.
    /// </param>
    /// <returns>
    ///     Whether the entry is CUDA-only.
    /// </returns>
    private static bool IsCudaArtifact(RuntimeLockEntry entry)
    {
        // Any one signal is enough: an "nvidia-" name prefix in any case, a "+cu<digit>" local
        // version tag, or an index URL containing "/whl/cu".
        return entry.Name.StartsWith("nvidia-", StringComparison.OrdinalIgnoreCase) ||
               CudaLocalTag(entry.Version) ||
               entry.Index?.Contains("/whl/cu", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool CudaLocalTag(string version)
    {
        // Traced on "2.5.1+cu124": "+cu" is found at 5, the character at 8 is '1', so true;
        // "2.5.1+cpu" has no "+cu" and "1.0+cuda" fails the digit test.
        var plus = version.IndexOf("+cu", StringComparison.OrdinalIgnoreCase);

        return plus >= 0 && plus + 3 < version.Length && char.IsAsciiDigit(version[plus + 3]);
    }

    /// <summary>
    /// Membership in RuntimeManifest.TorchFamily ignores case but not separators, unlike the
    /// canonical-name comparisons elsewhere in this class.
    /// </summary>
    private static bool IsTorchFamily(string name) =>

        RuntimeManifest.TorchFamily.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     A direct reference needs an immutable revision and the bytes it must contain;
    ///     both are hexadecimal, and a forty that is not lower-case hex is a git tag wearing a revision's clothes.
    /// </summary>
    /// <param name="value">
    ///     The value.
    /// </param>
    /// <param name="length">
    ///     The required length.
    /// </param>
    /// <returns>True when <paramref name="value"/> is lower-case hexadecimal of <paramref name="length"/>.</returns>
    private static bool IsLowerHex(string? value, int length) =>

        value is not null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string RegenerateHint(RuntimeManifest manifest)
    {
        // The hint carries the manifest's uv version, so regenerated locks come from the same uv
        // the host runs.
        return "Regenerate the locks with `python .github/scripts/lock-runtime-components.py --uv <uv " +
               manifest.UvVersion + ">` and commit them.";
    }

    /// <summary>Structural rules that apply to one component.</summary>
    /// <param name="component">
    ///     The component.
    /// </param>
    /// <returns>The issues found.</returns>
    public static IReadOnlyList<ManifestValidationIssue> Validate(ComponentManifest component)
    {
        ArgumentNullException.ThrowIfNull(component);

        var issues = new List<ManifestValidationIssue>();

        // An empty component is reported, but the remaining rules still run and may add their own
        // issues.
        if(component.Packages.Count == 0)
        {
            issues.Add(new ManifestValidationIssue(
                          ManifestValidationIssueKind.EmptyComponent,
                          component.Component,
                          $"Component '{component.Component}' declares no packages."));
        }

        foreach(var package in component.Packages)
        {
            // Packages resolved from an index need none of the hosted-wheel fields, so only direct
            // references are checked.
            if(!package.IsDirect)
            {
                continue;
            }

            var revision = IsLowerHex(package.SourceRevision, 40);
            var contentHash = IsLowerHex(package.ContentHash, 64);
            // The URL must contain the revision between slashes, for example ".../<40 hex
            // digits>/pkg.whl"; a revision that only appears in a file name does not count.
            var pathIsPinned = revision && package.DirectUrl.AbsoluteUri.Contains("/" + package.SourceRevision + "/", StringComparison.Ordinal);

            // All four requirements fold into one DirectPackageIncomplete issue per package, so
            // the message lists them all rather than naming which failed.
            if(!revision || !contentHash || !pathIsPinned || !package.VersionSpec.StartsWith("==", StringComparison.Ordinal))
            {
                issues.Add(new ManifestValidationIssue(
                              ManifestValidationIssueKind.DirectPackageIncomplete,
                              component.Component,
                              $"Hosted wheel '{package.Name}' in '{component.Component}' needs an exact version, a 64-digit sha256, " +
                              $"a 40-digit revision, and a URL whose path contains that revision."));
            }
        }

        foreach(var excluded in component.Excludes)
        {
            // Matching is by canonical name, so excluding "Foo.Bar" conflicts with a pin on
            // "foo-bar".
            if(component.Packages.Any(p => SameDistribution(p.Name, excluded)))
            {
                issues.Add(new ManifestValidationIssue(
                              ManifestValidationIssueKind.ExcludedPackagePinned,
                              component.Component,
                              $"Component '{component.Component}' both pins and excludes '{excluded}'; the exclusion " +
                              $"would override the pin away and the package would never be installed."));
            }
        }

        // Skip and torch rules are appended after the package rules, so issue order follows the
        // order of the checks.
        issues.AddRange(ValidatePlatformSkips(component));
        issues.AddRange(ValidateTorch(component));

        return issues;
    }

    /// <summary>
    ///     Skipping a pin for a platform is a decision, and a decision names its index:
    ///     a skip without a replacement index or without a stated reason has dropped a package
    ///     and left nothing in its place, which is not an exception but a gap that will read as one.
    /// </summary>
    /// <param name="component">
    ///     The component.
    /// </param>
    /// <returns>The issues found.</returns>
    public static IReadOnlyList<ManifestValidationIssue> ValidatePlatformSkips(ComponentManifest component)
    {
        ArgumentNullException.ThrowIfNull(component);

        var issues = new List<ManifestValidationIssue>();

        // The three tests below are independent, so one skip can raise up to three issues.
        foreach(var skip in component.PlatformSkips)
        {
            // A reason of only whitespace counts as none, and the message tells which of the two
            // is lacking, preferring the missing replacement.
            if(skip.ReplacementIndex is null || string.IsNullOrWhiteSpace(skip.Reason))
            {
                issues.Add(new ManifestValidationIssue(
                              ManifestValidationIssueKind.PlatformSkipWithoutReplacement,
                              component.Component,
                              $"Component '{component.Component}' skips {skip.Package} on {skip.Platform} " +
                              $"{(skip.ReplacementIndex is null ? "with nothing in its place" : "without saying why")}; " +
                              $"a skip names the index its replacement installs from, and why."));
            }

            // A skip exists because some platform has shipped wheels for the pin and this one has none. Calletec
            // ships on Windows x64, where the CUDA index serves every pin; a "skip" there is not a
            // platform decision but a pin with no artefact there, and it would leave the host resolving a
            // different universe from the one the CI lock was resolved in and verified against — the same field
            // fails on the name-resolution platforms and not on the platforms it was carried from. A pin
            // that does not hold on a shipped platform is a pin to move to one that does.
            if(IsShipped(skip.Platform))
            {
                issues.Add(new ManifestValidationIssue(
                              ManifestValidationIssueKind.PlatformSkipOnShippedPlatform,
                              component.Component,
                              $"Component '{component.Component}' skips {skip.Package} on {skip.Platform}, which Calletec " +
                              $"ships on. Its lock is resolved for that platform, so a pin with no artefact there is a pin to move, not one to skip."));
            }

            // A skip names a torch-family package the component actually pins. A skip for a package the manifest
            // never asked for excuses nothing and says so; bounding the skippable set to the torch family
            // is what keeps an unplannable pin from skipping its way past validation.
            if(!IsTorchFamily(skip.Package) || !component.Packages.Any(p => SameDistribution(p.Name, skip.Package)))
            {
                issues.Add(new ManifestValidationIssue(
                              ManifestValidationIssueKind.PlatformSkipUnplannable,
                              component.Component,
                              $"Component '{component.Component}' skips {skip.Package}, which it does not pin or which is " +
                              $"outside the torch family; only the torch step installs from another index."));
            }
        }

        return issues;
    }

    /// <summary>Package names compare ignoring separators and case (PEP 503).</summary>
    /// <param name="left">
    ///     One package name.
    /// </param>
    /// <param name="right">
    ///     The other.
    /// </param>
    /// <returns>True when both name the same distribution.</returns>
    public static bool SameDistribution(string left, string right) =>

        string.Equals(CanonicalName(left), CanonicalName(right), StringComparison.Ordinal);

    /// <summary>PEP 503 normalisation: runs of `-`, `_`, `.` collapse to one hyphen, lower-cased.</summary>
    /// <param name="name">
    ///     The distribution name.
    /// </param>
    /// <returns>The canonical name.</returns>
    public static string CanonicalName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var builder = new StringBuilder(name.Length);
        var lastWasSeparator = false;

        // Surrounding whitespace is trimmed first, so " Foo" and "foo" canonicalise alike.
        foreach(var raw in name.Trim())
        {
            // A separator is only remembered, not written, so a run of them such as "__." becomes
            // a single hyphen.
            if(raw is '-' or '.' or '_')
            {
                lastWasSeparator = true;
                continue;
            }

            // The hyphen is written only before the next kept character, so trailing separators
            // are dropped: "Foo__Bar." becomes "foo-bar".
            if(lastWasSeparator)
            {
                builder.Append('-');
                lastWasSeparator = false;
            }

            builder.Append(char.ToLowerInvariant(raw));
        }

        return builder.ToString();
    }

    /// <summary>Validates <paramref name="component" /> and throws when it is not valid.</summary>
    /// <param name="component">
    ///     The component.
    /// </param>
    public static void EnsureValid(ComponentManifest component)
    {
        // Applies only the structural rules of one component; locks and platform replacements are
        // not checked here.
        var issues = Validate(component);

        if(issues.Count > 0)
        {
            throw new ManifestValidationException(issues);
        }
    }

    /// <summary>
    ///     torch components pull torch, torchvision and torchaudio from PyTorch's CUDA index.<br/>
    ///     Everything else would build a CPU tree.
    /// </summary>
    /// <param name="component">
    ///     The component.
    /// </param>
    /// <returns>The issues found.</returns>
    public static IReadOnlyList<ManifestValidationIssue> ValidateTorch(ComponentManifest component)
    {
        ArgumentNullException.ThrowIfNull(component);

        // CPU-PyTorch divergence. A component may name a CPU index for the torch family
        // instead of the CUDA-only pin policy — but only the backend may: the next most expensive
        // engine, and the one that cannot move. Training and inference stay on the
        // CUDA index, so a component pinning both would be two universes in one venv.
        var usesTorch = component.Packages.Any(p => RuntimeManifest.TorchFamily.Contains(p.Name, StringComparer.OrdinalIgnoreCase));

        // A CPU index sends the component down its own rules and returns their result, so the CUDA
        // checks below never run for it.
        if(component.CpuTorchIndex is not null)
        {
            return ValidateCpuTorch(component, usesTorch);
        }

        // A component that names neither a CPU index nor any torch-family package has no torch
        // rules to satisfy.
        if(!usesTorch)
        {
            return Array.Empty<ManifestValidationIssue>();
        }

        var issues = new List<ManifestValidationIssue>();

        // Returns at once, because the index and fallback checks below need a torch policy to
        // read.
        if(component.Torch is null)
        {
            issues.Add(new ManifestValidationIssue(
                          ManifestValidationIssueKind.TorchIndexMissing,
                          component.Component,
                          $"Component '{component.Component}' pulls torch but pins no CUDA wheel index; " +
                          $"uv would resolve the cpu-tagged wheel."));

            return issues;
        }

        // A non-CUDA URL and an allowed CPU fallback are reported independently, so one policy can
        // raise both issues.
        if(!IsCudaWheelIndex(component.Torch.CudaIndexUrl))
        {
            issues.Add(new ManifestValidationIssue(
                          ManifestValidationIssueKind.TorchCpuIndex,
                          component.Component,
                          $"Component '{component.Component}' torch index '{component.Torch.CudaIndexUrl}' is not a " +
                          $"download.pytorch.org/whl/cuNNN CUDA index (a cpu index would install torch+cpu)."));
        }

        if(component.Torch.AllowCpuWheelFallback)
        {
            issues.Add(new ManifestValidationIssue(
                          ManifestValidationIssueKind.TorchCpuFallback,
                          component.Component,
                          $"Component '{component.Component}' permits the torch cpu wheel fallback; it must be forbidden."));
        }

        return issues;
    }

    private static List<ManifestValidationIssue> ValidateCpuTorch(ComponentManifest component, bool usesTorch)
    {
        var issues = new List<ManifestValidationIssue>();

        // The four conditions are checked independently, so one misconfigured component can
        // collect several TorchCpuIndex or TorchIndexMissing issues.
        if(component.Component != RuntimeComponent.Backend)
        {
            issues.Add(new ManifestValidationIssue(
                          ManifestValidationIssueKind.TorchCpuIndex,
                          component.Component,
                          $"Component '{component.Component}' pins the CPU torch index. Only the backend may: " +
                          $"training and inference stay on the CUDA index."));
        }

        if(component.Torch is not null)
        {
            issues.Add(new ManifestValidationIssue(
                          ManifestValidationIssueKind.TorchCpuIndex,
                          component.Component,
                          $"Component '{component.Component}' pins both a CUDA torch policy and the CPU index."));
        }

        // The null-forgiving operator holds because this method is reached only when CpuTorchIndex
        // is set.
        if(!IsCpuWheelIndex(component.CpuTorchIndex!))
        {
            issues.Add(new ManifestValidationIssue(
                          ManifestValidationIssueKind.TorchCpuIndex,
                          component.Component,
                          $"Component '{component.Component}' CPU torch index '{component.CpuTorchIndex}' is not " +
                          $"https://download.pytorch.org/whl/cpu."));
        }

        // A CPU index with no torch-family pin is reported even on the backend, since the index
        // would steer nothing.
        if(!usesTorch)
        {
            issues.Add(new ManifestValidationIssue(
                          ManifestValidationIssueKind.TorchIndexMissing,
                          component.Component,
                          $"Component '{component.Component}' pins the CPU torch index but no torch-family package."));
        }

        return issues;
    }

    /// <summary>Whether <paramref name="url" /> is the CPU wheel index.</summary>
    /// <param name="url">
    ///     The index url.
    /// </param>
    /// <returns>True for download.pytorch.org/whl/cpu.</returns>
    public static bool IsCpuWheelIndex(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        // The host is compared ignoring case, and one or more trailing slashes are trimmed from
        // the path, so "/whl/cpu/" also matches; any query string is not looked at.
        return url.Host.Equals("download.pytorch.org", StringComparison.OrdinalIgnoreCase) &&
               url.AbsolutePath.TrimEnd('/').Equals("/whl/cpu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether <paramref name="url" /> is the CUDA wheel index on PyTorch's site.</summary>
    /// <param name="url">
    ///     The index url.
    /// </param>
    /// <returns>True for download.pytorch.org/whl/cuNNN.</returns>
    public static bool IsCudaWheelIndex(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        // Only PyTorch's own download host qualifies; a mirror with the same path is rejected.
        if(!url.Host.Equals("download.pytorch.org", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var path = url.AbsolutePath;

        // A CPU path is rejected first, so its "/whl/c" prefix can never be mistaken for a CUDA
        // path.
        if(path.Contains("/whl/cpu", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var marker = path.IndexOf("/whl/cu", StringComparison.OrdinalIgnoreCase);

        if(marker < 0)
        {
            return false;
        }

        var versionStart = marker + "/whl/cu".Length;

        // "/whl/cu124" puts the marker at 0 and versionStart at 7, where '1' is a digit, so true;
        // "/whl/cuda" and a bare "/whl/cu" are false.
        return versionStart < path.Length && char.IsDigit(path[versionStart]);
    }
}
