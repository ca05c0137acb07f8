/*
 * Turns a probed HardwareSnapshot, plus model artifact statuses and runtime readiness, into
 * preflight rows, each holding a check name, a tier, a detail line and an optional fix. It also
 * folds those rows' verdicts into single tiers. The public report builders, the tier summaries and
 * MachineResourcesOf all call the same private row builders for the card, driver, C++ runtime,
 * storage, RAM, models and runtime. So a row and any tier or number taken from it follow one rule.
 * Tiers combine by taking the lower value, which the code treats as worse, except across work
 * drives, where the best drive counts. All members are static and read only their arguments and
 * one value computed once when the type initializes.
 */
using System.Globalization;
using System.Linq;
using Calletec.Core.Hardware;
using Calletec.Core.Training;
using Calletec.Runtime.Manifest;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Combines probed hardware, model artifacts, and runtime readiness into one
/// <see cref="PreflightReport" />. The input-driven half (GPU / VRAM, storage,
/// RAM) is pure so it is unit-tested directly; the model/runtime rows come from
/// the model store and provisioning state.
/// </summary>
public static class PreflightReportBuilder
{
    /// <summary>
    /// These check names become the row titles. StorageCheck is the stem that
    /// FormatStorageCheckName extends with a mount name.
    /// </summary>
    public const string GpuCheck = "GPU / VRAM";
    public const string DriverCheck = "Graphics driver";
    public const string DiskCheck = "Work-drive space";
    public const string StorageCheck = "Storage";
    public const string RamCheck = "System RAM";
    public const string RuntimeCheck = "Python runtime";
    public const string CppRuntimeCheck = "C++ runtime";
    public const string CppRuntimeName = "Microsoft Visual C++ Redistributable";
    public const string CppRuntimeDownload = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
    /// <summary>
    /// The fix text is built from CppRuntimeDownload at compile time, so changing the download
    /// constant also changes this advice.
    /// </summary>
    public const string CppRuntimeFix =
        "Install the Microsoft Visual C++ Redistributable (x64) before training here: "
        + CppRuntimeDownload;

    // Said when the NVIDIA driver answers but lists no card that can be used.
    public const string NoUsableCardDetail =
        "The NVIDIA driver found no graphics card Calletec can use.";

    // Said when no NVIDIA driver answered at all.
    public const string NoCardDetail =
        "Calletec found no NVIDIA graphics card. This computer has none, or its driver is not installed.";

    /// <summary>
    /// Used only for the single nvidia-smi failure line that CardQueryFailedRow matches exactly.
    /// Every other failed query gets the generic restart-or-reinstall advice.
    /// </summary>
    public const string WslCardNotReadFix =
        "Calletec could not read the graphics card, so it cannot say whether this computer can train. "
        + "Free space on your drives, restart the computer, then open Calletec again.";

    // The training component's CUDA wheel index, from which the driver floor is computed.
    private static readonly string TrainingCudaIndexUrl =
        RuntimeManifest.CreateDefault().GetComponent(RuntimeComponent.Training).Torch?.CudaIndexUrl.ToString()
            ?? string.Empty;

    /// <summary>
    /// Declared static readonly rather than const because it includes
    /// HardwareProbe.CppRuntimeMinimum, read at type initialization. Version.ToString(2) prints
    /// only the major and minor components.
    /// </summary>
    public static readonly string CppRuntimeMissingDetail =
        "The Microsoft Visual C++ Redistributable is not installed, or is older than "
        + "version " + HardwareProbe.CppRuntimeMinimum.ToString(2)
        + ". Training and rendering need it to start.";

    /// <summary>
    /// The hardware half of the report: GPU / VRAM, work-drive storage, and
    /// system RAM, with no manifest-derived artifact rows.
    /// </summary>
    public static PreflightReport BuildHardware(IBaseModelProfile profile, HardwareSnapshot hardware)
    {
        // Both arguments are dereferenced by every row builder, so null is rejected up front
        // rather than partway through building rows.
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(hardware);

        // Row order is fixed: card, driver if refused, C++ runtime if missing, storage, then RAM.
        // The card row always comes first.
        var rows = new List<PreflightRow> { GpuRow(profile, hardware) };
        // DriverRow returns null when there is no CUDA card or the driver is new enough, so a
        // driver row appears only to refuse.
        var driverRow = DriverRow(hardware);
        if (driverRow is not null)
        {
            rows.Add(driverRow);
        }

        var cppRow = CppRuntimeRow(hardware);
        if (cppRow is not null)
        {
            rows.Add(cppRow);
        }
        // With per-drive readings there is one storage row per drive. Without any, the single
        // work-drive row built from DiskFreeGb stands in for them.
        if (hardware.Drives.Count > 0)
        {
            rows.AddRange(StorageRows(hardware));
        }
        else
        {
            rows.Add(DiskRow(hardware));
        }

        rows.Add(RamRow(profile, hardware));
        return new PreflightReport(rows);
    }

    /// <summary>
    /// The tier training can run at on this machine, without a model store: the
    /// card and the RAM the block-swap spill onto. The card row already reports
    /// a too-old card, so a reading under the architecture floor refuses here
    /// rather than claiming a card Calletec will not train on.
    /// </summary>
    public static ResourceTier TrainingTier(IBaseModelProfile profile, HardwareSnapshot hardware)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(hardware);

        // The card row never refuses for low memory, because GpuPresentTier lowers that case to
        // Tight. A refusal here means no usable card, a failed query, or a card under the
        // architecture floor.
        var gpuTier = GpuRow(profile, hardware).Status;
        var driverRow = DriverRow(hardware);
        // This lowers the card tier to the driver's verdict. For example, a Comfortable card with
        // a refused driver yields Refuses.
        if (driverRow is not null && gpuTier > driverRow.Status)
        {
            gpuTier = driverRow.Status;
        }

        // The RAM row is only Comfortable or Tight, so RAM can pull the result down to Tight but
        // never to Refuses. Storage and the C++ runtime are not counted here.
        var ram = RamRow(profile, hardware).Status;
        return ram < gpuTier ? ram : gpuTier;
    }

    /// <summary>
    /// Whether this whole machine is ready, in one tier. <see cref="TrainingTier" />
    /// answers for the card alone; a full work drive is a check row with no card
    /// reading, so that tier keeps reading ready while the storage and the card
    /// tell opposite stories. This is the one tier that counts all of it: storage,
    /// the card, and the machine's memory.
    /// </summary>
    public static ResourceTier HardwareOverall(IBaseModelProfile profile, HardwareSnapshot hardware)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(hardware);

        // Each work drive its own verdict, the best counting: the work can be kept
        // on any drive that reads ready.
        var storageTier = hardware.Drives.Count > 0
            ? hardware.Drives.Max(drive => VolumeRefusal.StorageTier(drive.FreeGb, drive.CanKeepWork))
            : HardwareMath.DiskTier(hardware.DiskFreeGb);

        // For example, a Comfortable card with only a Tight best drive gives Tight, because the
        // lower of the two is kept.
        var cardTier = TrainingTier(profile, hardware);
        var machineTier = cardTier < storageTier ? cardTier : storageTier;

        // Training cannot start until the C++ runtime is present, so a machine
        // missing it is not reading ready; only a card verdict below this shows.
        if (CppRuntimeRow(hardware) is null || machineTier <= ResourceTier.Warn)
        {
            // A present C++ runtime leaves the tier as computed. A Tight or Refuses verdict
            // already says at least as much as the missing runtime would.
            return machineTier;
        }

        // Reached only when the runtime is missing and both card and storage read Comfortable, so
        // a missing runtime caps the machine at Tight.
        return ResourceTier.Warn;
    }

    /// <summary>
    /// The same preflight rows computed from already-probed inputs, so it is
    /// fully unit-testable without a GPU, a model store, or the provisioner.
    /// </summary>
    public static PreflightReport Build(
        IBaseModelProfile profile,
        HardwareSnapshot hardware,
        IReadOnlyList<ModelArtifactStatus> models,
        RuntimeReadiness runtime)
    {
        // The models list is walked in the order given, so model rows appear in the caller's
        // order.
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(hardware);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(runtime);

        // Unlike BuildHardware, this always uses the single work-drive row,
        // even when per-drive readings exist.
        var rows = new List<PreflightRow> { GpuRow(profile, hardware) };
        var driverRow = DriverRow(hardware);
        if (driverRow is not null)
        {
            rows.Add(driverRow);
        }

        var cppRow = CppRuntimeRow(hardware);
        if (cppRow is not null)
        {
            rows.Add(cppRow);
        }

        // DiskRow reads DiskFreeGb, DiskTotalGb and DiskPath directly, so a snapshot that left
        // them unset produces a row from those unset values.
        rows.Add(DiskRow(hardware));
        rows.Add(RamRow(profile, hardware));

        foreach (var model in models)
        {
            rows.Add(ModelRow(model));
        }

        // The runtime row is always last, after one row per model artifact.
        rows.Add(RuntimeRow(runtime));
        return new PreflightReport(rows);
    }

    private static PreflightRow? DriverRow(HardwareSnapshot hardware)
    {
        // With no CUDA card there is no driver to judge, and the card row already explains the
        // absence.
        if (!hardware.HasCudaGpu)
        {
            return null;
        }

        // The driver is read from the same card the card row reports, so the two rows always
        // describe one device.
        var card = CardTheWorkRunsOn(hardware);
        var driver = card.DriverVersion;
        // The requirement is computed from TrainingCudaIndexUrl, which is an empty string when the
        // manifest's training component has no Torch entry.
        if (!CudaDriverRequirement.RefusesTraining(driver, TrainingCudaIndexUrl))
        {
            return null;
        }

        // The driver is older than the training wheels need: the update is what
        // unblocks this machine.
        const string fix = "Update the graphics driver, then start Calletec again.";
        // When the card's architecture is unknown, the general diagnosis is replaced by a message
        // that also says the card itself cannot be checked until the driver is updated.
        if (GpuSuitability.ArchitectureFit(card.ComputeCapability) == GpuArchitectureFit.Unknown)
        {
            var statedDriver = driver.Trim();
            // The required driver major is worked out from the CUDA major version in the training
            // index URL, and is the number the user is told to reach.
            var required = CudaDriverRequirement.MinimumDriverMajor(CudaDriverRequirement.CudaMajorFromIndex(TrainingCudaIndexUrl));
            return new PreflightRow(
                DriverCheck,
                ResourceTier.Fail,
                string.Create(CultureInfo.InvariantCulture,
                    $"Your graphics driver is version {statedDriver}. Calletec needs {required} or newer to use the graphics card, and cannot check this card until the driver is updated."),
                fix);
        }

        // Both branches refuse and share the same fix; only the wording of the detail differs.
        return new PreflightRow(
            DriverCheck,
            ResourceTier.Fail,
            CudaDriverRequirement.Diagnosis(driver, TrainingCudaIndexUrl),
            fix);
    }

    private static PreflightRow? CppRuntimeRow(HardwareSnapshot hardware)
    {
        // A missing runtime is reported as Tight, not Refuses. HardwareOverall reads the row's
        // presence, not its tier, to cap the machine.
        return hardware.CppRuntimeMissing
            ? new PreflightRow(CppRuntimeCheck, ResourceTier.Warn, CppRuntimeMissingDetail, CppRuntimeFix)
            : null;
    }

    private static PreflightRow GpuRow(IBaseModelProfile profile, HardwareSnapshot hardware)
    {
        // The bar is the best card Calletec can use rather than the first one
        // nvidia-smi listed.
        if (!hardware.HasCudaGpu)
        {
            // A failed query is not an absent card, and saying so would tell a
            // machine with a graphics card that it has none.
            var failure = CardQueryFailedRow(hardware.CardQuery);
            // A failed or timed-out query returns its own row ahead of the no-card wording, so a
            // machine with a card is not told it has none.
            if (failure is not null)
            {
                return failure;
            }
            // If nvidia-smi answered, the driver exists but listed nothing usable. If it did not,
            // either there is no card or there is no driver.
            var noCardDetail = hardware.NvidiaSmiAvailable
                ? NoUsableCardDetail
                : NoCardDetail;
            // The fix shows memory in GB with one decimal place. For example, a minimum of 8192 MB
            // divides by 1024.0 to appear as "8.0 GB".
            return new PreflightRow(
                GpuCheck,
                ResourceTier.Fail,
                noCardDetail,
                string.Create(CultureInfo.InvariantCulture,
                    $"Training here needs an NVIDIA graphics card with {HardwareMath.MinTotalVramMb(profile) / 1024.0:F1} GB of memory, and is comfortable at {profile.Vram.ComfortVramMb / 1024.0:F1} GB. It cannot run on the processor or on a card of another make."));
        }

        // Reached only when a CUDA card is reported. The row then describes the best usable card,
        // or the primary card if all are too old.
        return GpuRowForPresent(profile, CardTheWorkRunsOn(hardware));
    }

    /// <summary>
    /// Why no card Calletec can use was found, when nvidia-smi said more than that.
    /// Null for a card that really is absent or one that really is too old, which
    /// keep their own wording. A query that never ran is the same answer, but it
    /// gets a reason and a fix rather than the machine's lack of a card.
    /// </summary>
    private static PreflightRow? CardQueryFailedRow(NvidiaSmiQueryReading? query)
    {
        // A snapshot with no query reading keeps the ordinary no-card wording.
        if (query is null)
        {
            return null;
        }

        // The arm that matches the exact error line must stay above the general Failed arm, or the
        // general arm would catch it first. Outcomes other than Failed and TimedOut fall through
        // to null.
        return query.Outcome switch
        {
            NvidiaSmiOutcome.Failed when query.ErrorLine == "nvidia-smi was not found, but this is WSL with a GPU device" =>
                new PreflightRow(
                    GpuCheck,
                    ResourceTier.Fail,
                    "The graphics card could not be read: nvidia-smi was not found, but this is WSL with a GPU device.",
                    WslCardNotReadFix),

            NvidiaSmiOutcome.Failed => new PreflightRow(
                GpuCheck,
                ResourceTier.Fail,
                query.ErrorLine.Length == 0
                    ? string.Create(CultureInfo.InvariantCulture, $"The graphics card query failed (nvidia-smi exit code {query.ExitCode}) and gave no reason.")
                    : string.Create(CultureInfo.InvariantCulture, $"The graphics card query failed (nvidia-smi exit code {query.ExitCode}): {query.ErrorLine}"),
                "Calletec could not read the graphics card, so it cannot say whether this computer can train. Restart the computer or reinstall the NVIDIA driver, then open Calletec again."),

            NvidiaSmiOutcome.TimedOut => new PreflightRow(
                GpuCheck,
                ResourceTier.Fail,
                "The graphics card query did not answer in time. The NVIDIA driver is not responding.",
                "Restart the computer, then open Calletec again. If it happens again, reinstall the NVIDIA driver."),

            _ => null,
        };
    }

    /// <summary>
    /// What training receives from this machine: the card the run goes on, the
    /// space its drive has, the memory the block-swap spills onto, and the memory
    /// still free on the card. Each is the same reading the preflight row states,
    /// so a level sized from these numbers and a level the user reads next to them
    /// cannot come apart. Training does not run the manifest models, so neither
    /// the store nor the runtime readiness enters this.
    /// </summary>
    public static MachineResources MachineResourcesOf(HardwareSnapshot hardware)
    {
        // Every field below comes from the snapshot alone; no model store or runtime state is
        // consulted.
        ArgumentNullException.ThrowIfNull(hardware);

        // A present card is concrete only when it can take part; found on its own
        // answer, so the rule behind the row and the rule behind the numbers
        // cannot drift apart. An old card gives no VRAM figure at all.
        var present = hardware.Gpus.Any(gpu => !GpuSuitability.IsTooOld(gpu.ComputeCapability))
            ? CardTheWorkRunsOn(hardware)
            : null;

        // Null when no card clears the architecture floor, so training gets no VRAM figure rather
        // than a too-old card's figure.
        var total = present?.TotalMb;

        // A drive with no measured size gives no figure rather than no space free.
        var disk = hardware.DiskTotalGb > 0 ? Math.Max(hardware.DiskFreeGb, 0) : (double?)null;

        // System RAM only when the probe filled it in.
        var ram = hardware.TotalRamMb > 0 ? hardware.TotalRamMb : (int?)null;

        // The card's free memory; a missing or empty reading gives none.
        var heldMb = present?.FreeMb is > 0 and var free ? free : (int?)null;

        // The arguments are positional and follow MachineResources' constructor order: VRAM total,
        // disk free, RAM, then free card memory.
        return new MachineResources(
            total,
            disk,
            ram,
            heldMb,
            // The card query failed, which is a different fact from the card
            // being absent.
            CardUnread: !hardware.HasCudaGpu && CardQueryFailedRow(hardware.CardQuery) is not null);
    }

    /// <summary>
    /// The card training runs on: the best one Calletec can use, by memory, because
    /// that is what sets model fit. A card Calletec refuses is never the work card.
    /// Falls back to the primary card only when no card can be used, and that
    /// row then refuses the machine outright.
    /// </summary>
    private static GpuInfo CardTheWorkRunsOn(HardwareSnapshot hardware)
    {
        // Cards under the architecture floor are removed before choosing by total memory, and ties
        // go to the first listed card. If none remain, MaxBy returns null and the primary card is
        // used, which GpuRowForPresent then refuses as too old.
        return hardware.Gpus
            .Where(gpu => !GpuSuitability.IsTooOld(gpu.ComputeCapability))
            .MaxBy(gpu => gpu.TotalMb)
            ?? hardware.PrimaryGpu;
    }

    /// <summary>
    /// The GPU / VRAM row for a card that is actually in the machine. Separated
    /// from <see cref="GpuRow" /> so a card Calletec refuses can be unit-tested
    /// without nvidia-smi being present.
    /// </summary>
    public static PreflightRow GpuRowForPresent(IBaseModelProfile profile, GpuInfo gpu)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(gpu);

        // The architecture floor is checked before memory, so a too-old card refuses however much
        // VRAM it has.
        if (GpuSuitability.IsTooOld(gpu.ComputeCapability))
        {
            return TooOldRow(gpu);
        }

        var tier = GpuPresentTier(profile, gpu.TotalMb);
        // The figure for memory held by other uses comes from the card's total and used readings.
        var heldMb = Calletec.Core.Training.GpuHeldMb.FromUsed(gpu.TotalMb, gpu.UsedMb);
        // A held figure under 200 MB is left out. For example, 150 MB adds nothing, while 600 MB
        // adds ", 600 MB held by other uses".
        var heldNote = heldMb < 200
            ? string.Empty
            : $", {heldMb} MB held by other uses";

        var detail = string.Create(CultureInfo.InvariantCulture,
            $"{gpu.Name}: {gpu.TotalMb} MB total VRAM{heldNote}, {gpu.FreeMb} MB free.")
            + SwapsAnywayNote(profile, gpu)
            + UnknownArchitectureNote(gpu);
        // Any non-Comfortable tier gets the block-swap advice. Since refusal for memory is lowered
        // to Tight, that advice never appears beside a memory refusal.
        var fix = tier == ResourceTier.Pass
            ? null
            : $"Below {profile.Vram.ComfortVramMb} MB of VRAM: training will fall back to aggressive block-swap and run slower.";

        return new PreflightRow(GpuCheck, tier, detail, fix);
    }

    private static string UnknownArchitectureNote(GpuInfo gpu)
    {
        // Returns an empty string for known architectures, so the detail gains a sentence only
        // when the card's fit is Unknown.
        return GpuSuitability.ArchitectureFit(gpu.ComputeCapability) == GpuArchitectureFit.Unknown
            ? $" {GpuSuitability.UnknownArchitectureWarning}"
            : string.Empty;
    }

    /// <summary>
    /// A row that names the card, so choosing among several means something. It
    /// refuses under the architecture floor, where CUDA training and rendering do
    /// not exist.
    /// </summary>
    private static PreflightRow TooOldRow(GpuInfo gpu)
    {
        // The compute capability is printed with one decimal place, such as "3.5", next to the
        // card's name and total memory.
        return new PreflightRow(
            GpuCheck,
            ResourceTier.Fail,
            string.Create(CultureInfo.InvariantCulture,
                $"{gpu.Name}: compute capability {gpu.ComputeCapability:0.0}, {gpu.TotalMb} MB total VRAM. {GpuSuitability.TooOldReason}"),
            $"{GpuSuitability.CardFloorSentence} Training and rendering cannot run on this card.");
    }

    /// <summary>
    /// Whether the model does not fit the memory and still trains. Naming that on a
    /// comfortable card alongside one that really is comfortable is the warning
    /// contradicting itself, so it is said only where it holds.
    /// </summary>
    private static string SwapsAnywayNote(IBaseModelProfile profile, GpuInfo gpu)
    {
        // Swapping is named only in the band from the comfort threshold up to, but not including,
        // the zero-swap threshold. Below comfort, the tier fix already speaks about block-swap.
        var swaps = gpu.TotalMb >= profile.Vram.ComfortVramMb
                && gpu.TotalMb < HardwareMath.ZeroSwapVramMb(profile);
        // The block count is sized off the memory still free, so the number it
        // names is the one the trainer will actually run, not the nominal card.
        var blocks = HardwareMath.RecommendedBlockSwap(
            profile, profile.Vram.BaselineResolution, availableVramMb: gpu.FreeMb);
        // Both conditions must hold. A card in the band whose free memory leads
        // RecommendedBlockSwap to return 0 or fewer blocks gets no note.
        if (!swaps || blocks <= 0)
        {
            return string.Empty;
        }

        // The quoted timing is fixed text, not measured on this machine. 9.03 divided by 5.14 is
        // about 1.757, which F1 prints as "1.8".
        return string.Create(CultureInfo.InvariantCulture,
            $" Part of the model does not fit: {blocks} of its {profile.Vram.MainBlocks} blocks are" +
            $" fetched from system memory on every step. The one timing of that cost is at" +
            $" {11} blocks, where a step took" +
            $" {9.03:F2} seconds against" +
            $" {5.14:F2} on a card holding the model whole," +
            $" about {9.03 / 5.14:F1} times longer." +
            $" {HardwareMath.ZeroSwapVramMb(profile)} MB of VRAM holds every block.");
    }

    /// <summary>
    /// How comfortable a card with <paramref name="totalMb" /> of memory is for
    /// training. Kept separate from <see cref="GpuRow" /> so the tier boundaries
    /// can be unit-tested without touching nvidia-smi.
    /// </summary>
    public static ResourceTier GpuPresentTier(IBaseModelProfile profile, int totalMb)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // HardwareMath.VramTier sets the memory thresholds for the profile. This method changes
        // only how its refusal is reported.
        var ceiling = HardwareMath.VramTier(profile, totalMb);

        // A card short of memory is tight rather than refused: block-swap spills
        // what does not fit onto system memory.
        if (ceiling == ResourceTier.Fail)
        {
            // This means GpuPresentTier never returns Refuses. Refusals of a card come only from
            // TooOldRow or the no-card rows.
            return ResourceTier.Warn;
        }

        // The memory a card has is what training fits against, and that is what
        // the tier reports. The work drive's space is the drive check's to say.
        return ceiling;
    }

    private static PreflightRow DiskRow(HardwareSnapshot hardware)
    {
        // The same DiskTier call feeds HardwareOverall when there are no per-drive readings, so
        // this row and that tier agree.
        var tier = HardwareMath.DiskTier(hardware.DiskFreeGb);
        var detail = string.Create(
            CultureInfo.InvariantCulture,
            $"{hardware.DiskPath}: {hardware.DiskFreeGb:F1} GB free of {hardware.DiskTotalGb:F1} GB.");
        // The GB limits are written into the fix text. The thresholds themselves are set by
        // DiskTier, and Comfortable gets no fix.
        var fix = tier switch
        {
            ResourceTier.Warn => "Under 60 GB free: a full RAW-model install plus latent caches may not fit. Free up space.",
            ResourceTier.Fail => "Under 25 GB free is not enough for the RAW model download and caches. Free up space.",
            _ => null,
        };

        return new PreflightRow(DiskCheck, tier, detail, fix);
    }

    internal static string FormatStorageCheckName(string mount)
    {
        // A null or empty mount throws ArgumentException, since there is nothing to name the row
        // after.
        ArgumentException.ThrowIfNullOrEmpty(mount);
        // The untrimmed mount is kept in the name. For example, on Linux "/mnt/data/" gives
        // "Storage /mnt/data/", while "/" gives just "Storage".
        return IsUnixRootMount(mount) ? StorageCheck : $"{StorageCheck} {mount}";
    }

    private static bool IsUnixRootMount(string mount)
    {
        // On Windows every drive row carries its mount name, so no row gets the bare storage
        // title.
        if (OperatingSystem.IsWindows())
        {
            return false;
        }
        // Trailing separators are trimmed so that "/" and "//" both reduce to an empty string and
        // count as the root.
        var trimmed = mount.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 || string.Equals(trimmed, "/", StringComparison.Ordinal);
    }

    private static IEnumerable<PreflightRow> StorageRows(HardwareSnapshot hardware)
    {
        var multipleDrives = hardware.Drives.Count > 1;
        // This holds only if some drive can keep work and reads Comfortable. It decides whether
        // the app drive's advice points the user elsewhere.
        var canKeepWorkDriveExists = hardware.Drives.Any(
            d => d.CanKeepWork && VolumeRefusal.StorageTier(d.FreeGb, d.CanKeepWork) == ResourceTier.Pass);

        // Rows are listed from most to least free space, whatever order the probe reported the
        // drives in.
        foreach (var drive in hardware.Drives.OrderByDescending(d => d.FreeGb))
        {
            var tier = VolumeRefusal.StorageTier(drive.FreeGb, drive.CanKeepWork);
            var appDriveNote = drive.IsAppDrive ? " Calletec runs from this drive." : string.Empty;
            var detail = string.Create(CultureInfo.InvariantCulture,
                $"{drive.FreeGb:F0} GB free of {drive.TotalGb:F0} GB.{appDriveNote}");

            // A drive that cannot keep work gets the reformat advice whatever its tier. A drive
            // that can keep work gets advice only when it is Tight or Refuses.
            var cannotKeepNote = drive.CanKeepWork
                ? tier switch
                {
                    ResourceTier.Fail =>
                        "Not an option: under 25 GB free is not enough for the RAW model download and caches.",
                    ResourceTier.Warn =>
                        "Tight for training: under 60 GB free. A full RAW-model install plus latent caches may not fit.",
                    _ => null,
                }
                : "That drive cannot keep Calletec's work. Reformat it as NTFS, or choose a folder on an NTFS volume.";

            var fix = cannotKeepNote;
            // The pointer to a ready drive is added only for the app drive, only when it is not
            // Comfortable, and only if some drive reads Comfortable.
            if (drive.CanKeepWork && drive.IsAppDrive
                && tier != ResourceTier.Pass && canKeepWorkDriveExists)
            {
                fix += " When choosing where your work is kept, pick a drive that reads ready.";
            }

            // The detail also says the drive cannot keep work, so the row's reason is visible even
            // where the fix is not shown.
            if (!drive.CanKeepWork)
            {
                detail += " That drive cannot keep Calletec's work.";
            }

            yield return new PreflightRow(FormatStorageCheckName(drive.Name), tier, detail, fix);
        }
    }

    private static PreflightRow RamRow(IBaseModelProfile profile, HardwareSnapshot hardware)
    {
        // The budget is the most host RAM block-swap may offload for this profile. Memory at or
        // above it reads Comfortable.
        var budgetMb = HardwareMath.HostSwapBudgetMb(profile);
        var enough = hardware.TotalRamMb >= budgetMb;
        // RAM is never refused. For example, 16384 MB against a 32768 MB budget reads Tight and
        // shows the advice.
        var tier = enough ? ResourceTier.Pass : ResourceTier.Warn;
        var detail = string.Create(
            CultureInfo.InvariantCulture,
            $"{hardware.TotalRamMb} MB total system RAM.");
        var refusal = string.Create(
            CultureInfo.InvariantCulture,
            $"Block-swap offloads up to {budgetMb} MB to host RAM; low RAM may stall training under heavy swap.");

        return new PreflightRow(RamCheck, tier, detail, enough ? null : refusal);
    }

    private static PreflightRow ModelRow(ModelArtifactStatus status)
    {
        var check = "Model: " + status.Artifact.Role;
        // Presence is checked before size, so a missing file is never reported as truncated.
        if (!status.Present)
        {
            // A missing required model refuses. A missing optional one is Tight and only disables
            // the features that use it.
            var tier = status.Artifact.Required ? ResourceTier.Fail : ResourceTier.Warn;
            var fix = status.Artifact.Required
                ? "Download this required model into the model store before training."
                : "Optional model absent; the features that use it are unavailable.";
            return new PreflightRow(check, tier, "Missing: " + status.Artifact.Description, fix);
        }

        // Only byte-gated artifacts are size-checked, against HardwareMath.RawModelComplete. The
        // byte count quoted in the detail is fixed text.
        if (status.ByteGated && !HardwareMath.RawModelComplete(status.SizeBytes))
        {
            var detail = string.Create(
                CultureInfo.InvariantCulture,
                $"Present but incomplete ({status.SizeBytes} bytes; a complete file is at least {26283332608L} bytes).");
            return new PreflightRow(check, ResourceTier.Fail, detail, "The download is truncated. Delete the partial file and re-download the full model.");
        }

        // A present, complete model always reads Comfortable and carries no fix.
        return new PreflightRow(check, ResourceTier.Pass, "Present: " + status.Artifact.Description);
    }

    private static PreflightRow RuntimeRow(RuntimeReadiness runtime)
    {
        // Detail from the runtime, when set, replaces the default wording in every state. Any
        // state other than Ready, NotProvisioned or Unhealthy is treated as unchecked and reads
        // Tight.
        return runtime.State switch
        {
            RuntimeState.Ready => new PreflightRow(RuntimeCheck, ResourceTier.Pass, runtime.Detail ?? "Backend environment is provisioned and healthy."),
            RuntimeState.NotProvisioned => new PreflightRow(RuntimeCheck, ResourceTier.Fail, runtime.Detail ?? "The managed python runtime is not provisioned.", "Run 'calletec runtime install' to provision the backend environment."),
            RuntimeState.Unhealthy => new PreflightRow(RuntimeCheck, ResourceTier.Warn, runtime.Detail ?? "The managed python runtime reported issues.", "Run 'calletec runtime doctor' for details, then 'calletec runtime repair'."),
            _ => new PreflightRow(RuntimeCheck, ResourceTier.Warn, runtime.Detail ?? "Runtime state was not checked.", "Run 'calletec runtime doctor' to verify the backend environment."),
        };
    }
}
