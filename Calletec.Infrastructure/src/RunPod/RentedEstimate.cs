/*
 * Estimates how long a submitted job will run, so the ledger can take it before it is sent. `For`
 * routes on the request kind: training, rendering, or a fixed short length for anything else.
 * Training reads the project file named in the parameters and resolves its base model through an
 * optional `IBaseModelCatalogue`. It plans the steps, then times them at the chosen card's
 * measured pace, or at the slowest measured card with no more memory than the pool names, and adds
 * the model fetch on top. Whatever cannot be planned or paced takes the execution ceiling. A
 * render takes `ShortWork` plus a fetch sized from its likeness bytes.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Calletec.Core.Project;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.RunPod.Provision;
using Calletec.Infrastructure.Transfer;
using Microsoft.Extensions.DependencyInjection;

namespace Calletec.Infrastructure.RunPod;

/// <summary>What a submission tells the ledger it will run for — before it goes anywhere.</summary>
public sealed record RentedRunEstimate(TimeSpan Duration, RentedEstimateBasis? Basis = null);

/// <summary>
/// The length a rented submission is estimated to run: measured from the work and
/// the chosen card, not guessed on the host's box. What the machine does — the steps a project
/// will run, the hardware their speed is measured on — lives in Core. This assembles the
/// one submission a ledger entry is taken for.
/// </summary>
public static class RentedSubmissionEstimate
{
    /// <summary>
    /// Keys read from `request.Parameters`. A missing or unreadable value never throws here; it
    /// turns the estimate into the ceiling, or leaves the planner without a VRAM figure.
    /// </summary>
    private const string ProjectParameter = "project";
    private const string FreeVramMbParameter = "freeVramMb";

    /// <summary>
    /// What a submission the machine cannot measure is taken for: its hard ceiling.
    /// </summary>
    public static TimeSpan UnplannableTrainingFallback => RunPodLimits.CalletecExecutionTimeout;

    /// <summary>
    /// What a render the machine cannot size stands for — part of its measure rather than a
    /// stand-in for it.
    /// </summary>
    public static TimeSpan ShortWork { get; } = TimeSpan.FromMinutes(30);

    public static RentedRunEstimate For(IServiceProvider services, JobRequest request)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(request);
        // The kinds are compared ordinally, so case matters: "Render" or "TRAIN-PIPELINE" falls
        // through to `ShortWork` like any other kind.
        if (string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal))
            return TrainingOnTheChosenCard(services, request);
        if (string.Equals(request.Kind, "render", StringComparison.Ordinal))
            return RenderingWithTheFetch(services, request);
        // A merge, an upscale: little against the ledger a night — a short one.
        return new RentedRunEstimate(ShortWork);
    }

    /// <summary>
    /// The length a render is estimated to run: <see cref="ShortWork"/>, plus the fetch behind
    /// it when there was one to measure.
    /// </summary>
    public static RentedRunEstimate Rendering(RentedModelFetch? fetch) =>
        new(ShortWork + TimeSpan.FromMinutes(fetch?.Minutes ?? 0));

    /// <summary>Bytes of a render's likeness: the shipment size read off its wire parameters, the
    /// checkpoint's size on disk for a submission the machine never transferred; 0 where the
    /// parameters name neither.</summary>
    public static long LikenessBytesOf(JobRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A shipment read from the wire parameters wins over a local checkpoint path, since a
        // shipped render may have no file on this machine.
        if (RenderShipmentParameters.TryRead(request.Parameters, out var shipped)) return shipped.Length;
        // An absent or blank checkpoint parameter counts as zero bytes, and the fetch is then
        // sized from the model alone.
        if (!request.Parameters.TryGetValue("checkpoint", out var checkpoint)
            || string.IsNullOrWhiteSpace(checkpoint))
            return 0;
        // A bad path, a denied read, or a missing file all give 0, so sizing a likeness never
        // fails the submission.
        try
        {
            var file = new FileInfo(checkpoint);
            return file.Exists ? file.Length : 0;
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException
                                            or ArgumentException or NotSupportedException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A training pass of <paramref name="totalSteps"/> steps on the chosen card: the promised
    /// time the measured pace buys, and the line a promise made on something else leaves blank.
    /// <paramref name="fetch"/>: the model's weights the place pass puts on the box, added on
    /// top as a floor — a run that comes to be placed does not take less for the fetch still
    /// to come.
    /// </summary>
    public static RentedRunEstimate TrainingOn(RentedGpuChoice? choice, int totalSteps, RentedModelFetch? fetch = null)
    {
        // Fewer than one step throws. The private caller only passes the positive totals
        // `PlanSteps` returns.
        ArgumentOutOfRangeException.ThrowIfLessThan(totalSteps, 1);
        // No card chosen: the ceiling, with a basis that records only the step count.
        if (choice is null)
            return new RentedRunEstimate(
                UnplannableTrainingFallback,
                new RentedEstimateBasis(RentedPaceSource.NoCardChosen, totalSteps));
        var shortName = ShortName(choice.Card);
        // An exact match in the measured table comes first. The basis then names the same card as
        // both chosen and pace-setting, with its seconds per step and the fetch.
        var measured = HardwareMath.MeasuredCardFor(choice.Card);
        if (measured is not null)
            return new RentedRunEstimate(
                AtPace(measured.SecondsPerStep, totalSteps, fetch),
                new RentedEstimateBasis(
                    RentedPaceSource.MeasuredCard,
                    totalSteps,
                    choice.Pool,
                    choice.Card,
                    shortName,
                    PoolMemoryGb(choice.Pool),
                    measured.SecondsPerStep,
                    PaceCardName: measured.ShortName,
                    PaceMemoryGb: measured.MemoryGb,
                    Fetch: fetch));
        // When the card itself is unmeasured, the pool's name is read for its memory. A pool with
        // no number in it cannot be classed, so it takes the ceiling.
        var poolMemoryGb = PoolMemoryGb(choice.Pool);
        if (poolMemoryGb is null)
            return new RentedRunEstimate(
                UnplannableTrainingFallback,
                new RentedEstimateBasis(RentedPaceSource.NoPoolParsed, totalSteps, choice.Pool, choice.Card, shortName));
        // The pace is borrowed from the slowest measured card whose memory is at or below the
        // pool's. With none that small, the basis records `ClassOutsideTheTable` along with the
        // memory it read.
        var classBound = HardwareMath.SlowestMeasuredCardAtOrBelow(poolMemoryGb.Value);
        if (classBound is null)
            return new RentedRunEstimate(
                UnplannableTrainingFallback,
                new RentedEstimateBasis(
                    RentedPaceSource.ClassOutsideTheTable,
                    totalSteps,
                    choice.Pool,
                    choice.Card,
                    shortName,
                    poolMemoryGb));
        // `ClassBound` basis: the chosen card and pool are kept beside the borrowed card's name,
        // memory and pace, so the ledger can show whose speed was used.
        return new RentedRunEstimate(
            AtPace(classBound.SecondsPerStep, totalSteps, fetch),
            new RentedEstimateBasis(
                RentedPaceSource.ClassBound,
                totalSteps,
                choice.Pool,
                choice.Card,
                shortName,
                poolMemoryGb,
                classBound.SecondsPerStep,
                PaceCardName: classBound.ShortName,
                PaceMemoryGb: classBound.MemoryGb,
                Fetch: fetch));
    }

    /// <summary>The card memory a pool names: the first positive whole number among its
    /// underscore-separated parts; null where it names none.</summary>
    public static int? PoolMemoryGb(string? pool)
    {
        if (string.IsNullOrWhiteSpace(pool)) return null;
        // Example: "X_24_PRO" splits into "X", "24" and "PRO", and 24 is returned.
        // `NumberStyles.None` rejects signs and spaces, and the `> 0` check skips "0", so "0_48"
        // gives 48.
        foreach (var part in pool.Split('_', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var memoryGb) && memoryGb > 0)
                return memoryGb;
        }
        return null;
    }

    /// <summary>The work a render overlaps with is the model it will use — measured where the
    /// machine knows it, the rule's own floor where it does not.</summary>
    private static RentedRunEstimate RenderingWithTheFetch(IServiceProvider services, JobRequest request)
    {
        // Without a registered catalogue, the render is estimated as `ShortWork` with no fetch.
        if (services.GetService<IBaseModelCatalogue>() is not { } catalogue)
            return Rendering(null);
        IBaseModelProfile profile;
        try
        {
            // An absent "baseModel" leaves the value null. The catalogue alone decides what that
            // resolves to or whether it throws.
            request.Parameters.TryGetValue("baseModel", out var baseModel);
            profile = catalogue.Resolve(baseModel, BaseModelUse.Rendering);
        }
        catch (InvalidOperationException)
        {
            return Rendering(null);
        }
        try
        {
            // The registry record for the resolved profile and the likeness size feed the fetch
            // estimate. A failure there also falls back to `ShortWork` alone.
            return Rendering(ModelFetchEstimate.ForRendering(ModelRegistry.For(profile), LikenessBytesOf(request)));
        }
        catch (InvalidOperationException)
        {
            return Rendering(null);
        }
    }

    /// <summary>The long work is read the way the host will read it when it runs: the recorded
    /// project against the model it names, plus the card's reported VRAM a submission may
    /// carry. Without a plannable project the run is taken for its hard ceiling.</summary>
    private static RentedRunEstimate TrainingOnTheChosenCard(IServiceProvider services, JobRequest request)
    {
        // Any gap in the plan (file, catalogue, model, settings, images or steps) gives the
        // ceiling without a basis.
        if (PlanSteps(services, request) is not ({ } totalSteps, var profile))
        {
            return new RentedRunEstimate(UnplannableTrainingFallback);
        }
        // Both a missing store registration and an empty choice give a null choice, which
        // `TrainingOn` turns into the `NoCardChosen` ceiling.
        var choice = services.GetService<IRentedGpuChoiceStore>()?.Choice;
        // Beside its pace the model's weights are what this submission will put on the box,
        // read off the record the profile was built from.
        var fetch = ModelFetchEstimate.ForTraining(ModelRegistry.For(profile));
        return TrainingOn(choice, totalSteps, fetch);
    }

    /// <summary>The pass a recorded project will take: images the project will train, the model
    /// its record names, the free VRAM a submission may carry. Null where the record, the
    /// model or the plan cannot say.</summary>
    private static (int Steps, IBaseModelProfile Profile)? PlanSteps(IServiceProvider services, JobRequest request)
    {
        // The project must be a path to an existing file. The check does not cover every failure,
        // so the read below still catches I/O errors.
        if (!request.Parameters.TryGetValue(ProjectParameter, out var path)
            || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        LikenessProject project;
        try
        {
            // Exception types outside the listed ones propagate to the caller of `For`.
            project = LikenessProject.FromJson(File.ReadAllText(path));
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException
                                            or NotSupportedException or JsonException or ArgumentException)
        {
            return null;
        }
        if (services.GetService<IBaseModelCatalogue>() is not { } catalogue) return null;
        IBaseModelProfile profile;
        try
        {
            // The model comes from the project's own record, not from the request, so the host and
            // the estimate plan against the same model.
            profile = catalogue.Resolve(project.BaseModelKey, BaseModelUse.Training);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        TrainingSettings settings;
        try
        {
            settings = TrainingSettings.FromConfig(project.Training);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        // Only included images count. With none, no plan is attempted.
        var images = project.Images.Count(image => image.Include);
        if (images < 1) return null;
        // The free VRAM a submission carries is passed through, and may be null.
        var plan = TrainingPlanner.Plan(profile, images, settings, ParseFreeVramMb(request));
        // The profile is returned with the steps so the caller can size the model fetch. A plan of
        // zero steps counts as unplannable.
        return plan.TotalSteps > 0 ? (plan.TotalSteps, profile) : null;
    }

    /// <summary>
    /// Example: if the helper gives 40 minutes and the fetch 6, the result is 46 minutes. If the
    /// helper gives null, the result is the ceiling and the fetch is dropped.
    /// </summary>
    private static TimeSpan AtPace(double secondsPerStep, int totalSteps, RentedModelFetch? fetch) =>
        HardwareMath.RentedEstimateMinutesAtPace(secondsPerStep, totalSteps) is { } minutes
            ? TimeSpan.FromMinutes(minutes + (fetch?.Minutes ?? 0))
            : UnplannableTrainingFallback;

    /// <summary>The card's name free of the vendor qualifier — "RTX 4060 Ti", not "NVIDIA RTX
    /// 4060 Ti" — where the measured table knows the card.</summary>
    private static string ShortName(string card)
    {
        var measured = HardwareMath.MeasuredCardFor(card);
        if (measured is not null) return measured.ShortName;
        var trimmed = card.Trim();
        const string Vendor = "NVIDIA ";
        // The prefix check ignores case and the remainder is trimmed again: "nvidia  RTX 4060 Ti"
        // gives "RTX 4060 Ti". A name without the prefix comes back trimmed only.
        return trimmed.StartsWith(Vendor, StringComparison.OrdinalIgnoreCase) && trimmed.Length > Vendor.Length
            ? trimmed[Vendor.Length..].Trim()
            : trimmed;
    }

    /// <summary>
    /// An absent or non-numeric value gives null rather than an error, so the planner plans without
    /// a VRAM figure.
    /// </summary>
    private static int? ParseFreeVramMb(JobRequest request) =>
        request.Parameters.TryGetValue(FreeVramMbParameter, out var raw)
        && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var freeVramMb)
            ? freeVramMb
            : null;
}
