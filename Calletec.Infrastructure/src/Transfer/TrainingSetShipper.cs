/*
 * Decides from a job request whether it names a training project or a render likeness that still
 * has to reach a rented run's store, and if so wraps that path in a Freight that knows how to
 * prepare, report and record that one kind of object. The training set is packed into a tar under
 * the staging root, while the likeness is only measured in place. Uploads go through a bounded
 * retry loop, a sink for each kind reshapes the progress, and WriteInto rewrites the request's
 * parameters with the key, hash and length. A freight must be prepared before its sink is made,
 * because the training set's sink reads what the packing produced. NoStore takes the shipper's
 * place when nothing can be sent, and refuses any request that would need sending.
 */
using System.Net.Http;
using Calletec.Core.Plans;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Sends a finished set of photographs, packed into a tar, or a render's likeness to the
/// store a rented run reads from, and replaces the local path in the request with the key
/// it was sent under.
/// </summary>
public sealed partial class TrainingSetShipper : ITrainingSetShipper
{
    /// <summary>
    /// Every progress report for the training set carries this as its Phase, whether the freight or
    /// the photograph-counting sink sets it.
    /// </summary>
    public const string PhaseName = "photographs";

    /// <summary>
    /// The render counterpart of PhaseName; it is set as the Phase of every report that
    /// LikenessSink forwards.
    /// </summary>
    public const string LikenessPhaseName = "likeness";

    /// <summary>
    /// What the screen says while a train run's storage space is set up.
    /// </summary>
    public const string PreparingStoreMessage =
        "Setting up a storage space on RunPod for your photographs and your likeness,"
        + " one that exists only for the length of the run and is deleted when your"
        + " likeness has arrived.";

    /// <summary>
    /// What the screen says while a render's storage space is set up and the likeness
    /// still has to leave for it.
    /// </summary>
    public const string PreparingStoreForRenderMessage =
        "Setting up a storage space on RunPod for your likeness and your frames, one that"
        + " stands only while you are rendering and is deleted after your last frame, at the"
        + " end you set on the Cloud GPU screen; nothing stays behind unless you ask it to.";

    /// <summary>
    /// The store a run is sent to when no store is made for it.
    /// </summary>
    private readonly IAssetTransport _fixed;
    /// <summary>
    /// When null, no store is made per run and everything goes to _fixed. The public constructor
    /// always leaves it null, which turns all three capability flags below false.
    /// </summary>
    private readonly IRentedRunStores? _stores;
    private readonly IHostingerRunStores? _hostingerStores;
    private readonly IRentedStorePlacer? _placer;
    private readonly IRentedRunStoreOwnership? _ownership;
    /// <summary>
    /// Paired with _stores in KeepsARenderStoreForTheSession; if either one is null, a render does
    /// not keep a session store.
    /// </summary>
    private readonly IRenderSessionStore? _sessions;
    /// <summary>
    /// Paired with _stores in ShipsToTheStandingStore; if either one is missing, the likeness is
    /// not sent to a standing store the user names.
    /// </summary>
    private readonly IStandingStoreRecord? _standing;
    /// <summary>
    /// At least 1, which the constructor enforces. It counts the first try, so 3 means one upload
    /// plus at most two retries.
    /// </summary>
    private readonly int _uploadAttempts;
    /// <summary>
    /// Never negative. Zero makes the retry loop go straight to the next attempt without waiting.
    /// </summary>
    private readonly TimeSpan _retryDelay;
    /// <summary>
    /// The folder the training set's tar is written into, named after the run token with a .tar
    /// extension.
    /// </summary>
    private readonly string _stagingRoot;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Produces the token that names each run's key prefix and its staged tar.
    /// </summary>
    private readonly Func<string> _tokens;

    /// <summary>How many times an upload is tried before the run stops.</summary>
    public const int UploadAttempts = 3;

    /// <summary>Long enough for a connection to wind down, short enough to be waited through.</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A copy of Calletec that cannot send has nowhere to send anything. It refuses to
    /// start a rented run rather than handing the card a path nobody will ever see.
    /// </summary>
    public static ITrainingSetShipper Unavailable { get; } = new NoStore();

    /// <summary>
    /// Builds a shipper over one fixed store. Every per-run collaborator is null, so
    /// CreatesAStorePerRun and the two session flags are false, and uploads get UploadAttempts
    /// tries with RetryDelay between them.
    /// </summary>
    public TrainingSetShipper(
        IAssetTransport store,
        string stagingRoot,
        TimeProvider? clock = null,
        Func<string>? tokens = null)
        : this(
            store,
            stores: null,
            hostingerStores: null,
            placer: null,
            ownership: null,
            sessions: null,
            standing: null,
            stagingRoot,
            clock,
            tokens,
            uploadAttempts: UploadAttempts,
            retryDelay: RetryDelay)
    {
        // This runs only after the chained constructor has finished, and that constructor does not
        // check store itself, so a null store is caught here instead.
        ArgumentNullException.ThrowIfNull(store);
    }

    /// <param name="stores">
    /// Makes a store for each run and hands it back for deletion; without it the shipper
    /// sends to the one store it was given.
    /// </param>
    /// <param name="uploadAttempts">How many times an upload is tried before the run stops.</param>
    /// <param name="retryDelay">How long to wait after a failed attempt. Zero for no wait at all.</param>
    private TrainingSetShipper(
        IAssetTransport store,
        IRentedRunStores? stores,
        IHostingerRunStores? hostingerStores,
        IRentedStorePlacer? placer,
        IRentedRunStoreOwnership? ownership,
        IRenderSessionStore? sessions,
        IStandingStoreRecord? standing,
        string stagingRoot,
        TimeProvider? clock,
        Func<string>? tokens,
        int uploadAttempts,
        TimeSpan retryDelay)
    {
        // All three checks run before any field is assigned, so invalid arguments throw before the
        // object holds any state.
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        ArgumentOutOfRangeException.ThrowIfLessThan(uploadAttempts, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(retryDelay, TimeSpan.Zero);

        this._fixed = store;
        this._stores = stores;
        this._hostingerStores = hostingerStores;
        this._placer = placer;
        this._ownership = ownership;
        this._sessions = sessions;
        this._standing = standing;
        this._stagingRoot = stagingRoot;
        this._clock = clock ?? TimeProvider.System;
        // The "N" format with the invariant culture gives 32 hex digits and no hyphens, which
        // suits key prefixes and file names.
        this._tokens = tokens ?? (() => Guid.NewGuid().ToString("N", System.Globalization.CultureInfo.InvariantCulture));
        this._uploadAttempts = uploadAttempts;
        this._retryDelay = retryDelay;
    }

    /// <summary>
    /// True when this shipper holds a place to make a store, so each run has its own.
    /// False when it was built over one store it keeps.
    /// </summary>
    public bool CreatesAStorePerRun => _stores is not null;

    /// <summary>True when a render run merges its files onto a store that outlives the run.</summary>
    public bool KeepsARenderStoreForTheSession => _stores is not null && _sessions is not null;

    /// <summary>
    /// True when a render run's likeness goes to the standing store the user names for it.
    /// </summary>
    public bool ShipsToTheStandingStore => _stores is not null && _standing is not null;

    /// <summary>
    /// At most one kind of freight is shipped per call, and the training-set check runs first. A
    /// request that is neither an unsent train run nor an unsent render comes back as the same
    /// instance. A render that names merged files throws from ShipsTheLikeness before anything is
    /// uploaded.
    /// </summary>
    public Task<JobRequest> ShipAsync(
        JobRequest request,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // ShipsTheTrainingSet always sets the path when it returns true, so the added null test
        // only narrows the nullable type for the compiler.
        if (ShipsTheTrainingSet(request, out var documentPath) && documentPath is not null)
        {
            return this.ShipObjectAsync(
                request,
                new TrainingSetFreight(documentPath),
                progress,
                cancellationToken);
        }

        if (ShipsTheLikeness(request, out var likenessPath) && likenessPath is not null)
        {
            return this.ShipObjectAsync(
                request,
                new LikenessFreight(likenessPath),
                progress,
                cancellationToken);
        }

        // Requests whose parameters already record a shipment also end up here, because both
        // checks skip them.
        return Task.FromResult(request);
    }

    /// <summary>
    /// A matching length counts as already sent. For example, a 200 MB tar whose key already holds
    /// a 200 MB object is not uploaded again; any other length means it must be sent.
    /// </summary>
    private static async Task<bool> AlreadyOnTheStoreAsync(
        IAssetTransport store, string key, AssetReference asset, CancellationToken cancellationToken) =>

        // Only the length, not the hash: hashing is the very pass over the file this check
        // exists to avoid.
        await store.GetLengthAsync(key, cancellationToken).ConfigureAwait(false) == asset.Length;

    /// <summary>
    /// Sends the file over once, then up to the allowed number of times more when an
    /// attempt failed in a way another attempt can get past.
    /// </summary>
    private async Task UploadWithRetriesAsync(
        VerifiedAssetTransfer transfer,
        AssetReference asset,
        IProgress<JobProgress>? sink,
        CancellationToken cancellationToken)
    {
        // Numbers the attempt under way, starting at 1. The catch filter compares it against
        // _uploadAttempts, so the last allowed attempt is never caught.
        var attempt = 1;

        while (true)
        {
            var retry = false;

            try
            {
                // A failure on the last attempt, or one that IsWorthAnotherAttempt rejects, is not
                // caught and leaves with its original exception. Cancellation is not among the
                // retried kinds, so it ends the loop at once.
                await transfer.UploadAsync(asset, sink, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception stopped) when (attempt < _uploadAttempts && IsWorthAnotherAttempt(stopped))
            {
                // Only a flag is set here, so the wait below happens outside the catch block.
                retry = true;
            }

            if (!retry)
            {
                // A completed upload is the only way out of the loop that does not throw.
                break;
            }

            if (_retryDelay > TimeSpan.Zero)
            {
                // Waits on the injected clock, so a test clock can move past the delay. A
                // cancellation during the wait throws and ends the retries.
                await Task.Delay(_retryDelay, _clock, cancellationToken).ConfigureAwait(false);
            }

            // Traced with 3 attempts: attempt 1 fails and the loop waits, attempt 2 fails and the
            // loop waits, then attempt 3 fails and propagates because 3 < 3 is false.
            attempt++;
        }
    }

    /// <summary>
    /// True when an upload that stopped this way may succeed if tried again.
    /// </summary>
    private static bool IsWorthAnotherAttempt(Exception stopped) =>

        // A write that stopped short is exactly the case a second attempt handles, whether
        // the request stream broke with it or the server answered with a status code.
        stopped is AssetTransferIncompleteException or HttpRequestException ||

        // A verification failure names a copy that is wrong, and another attempt would
        // find it just as wrong.
        stopped is IOException and not AssetVerificationException;

    /// <summary>Deletes the rented store, ignoring a store RunPod has already let go.</summary>
    private async Task DeleteStoreQuietlyAsync(RentedRunStore store)
    {
        try
        {
            // The null-forgiving operator means this must be reached only with _stores set.
            // CancellationToken.None lets the deletion go ahead even after the run's own token was
            // cancelled. Exceptions other than the two caught below still escape.
            await _stores!.DeleteAsync(store, CancellationToken.None).ConfigureAwait(false);
        }
        catch (RunPodException)
        {
            // A store that is already gone is what an interrupted run ends up with.
        }
        catch (HttpRequestException)
        {
            // Deleting a remote temporary store is cleanup; a failed cleanup must not
            // change the run's own outcome or replace the original failure.
        }
    }

    /// <summary>True when a train run names a project that has not been sent yet.</summary>
    private static bool ShipsTheTrainingSet(JobRequest request, out string? documentPath)
    {
        // Cleared first, so every false return leaves the out value null.
        documentPath = null;

        // The kind must match "train-pipeline" exactly, ordinally. A request already marked
        // shipped is skipped. A missing or blank project is treated as nothing to send, not as an
        // error.
        if (!string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal) ||
            TrainingSetParameters.IsShipped(request.Parameters) ||
            !request.Parameters.TryGetValue("project", out var project) ||
            string.IsNullOrWhiteSpace(project))
        {
            return false;
        }

        // The project value is passed on as given; it is the document the tar is packed from.
        documentPath = project;
        return true;
    }

    /// <summary>
    /// True when a render names a likeness that has not been sent yet. A render that also
    /// merges further trained files is refused.
    /// </summary>
    private static bool ShipsTheLikeness(JobRequest request, out string? likenessPath)
    {
        likenessPath = null;

        // Same three gates as the training set, with the render kind and its "checkpoint"
        // parameter standing for the likeness path.
        if (!string.Equals(request.Kind, "render", StringComparison.Ordinal) ||
            RenderShipmentParameters.IsShipped(request.Parameters) ||
            !request.Parameters.TryGetValue("checkpoint", out var checkpoint) ||
            string.IsNullOrWhiteSpace(checkpoint))
        {
            return false;
        }

        // This check runs only once the render is known to be unsent, so a request that already
        // records its shipment is never refused here.
        if (RenderShipmentParameters.NamesMergedFiles(request.Parameters))
        {
            // Throwing here leaves ShipAsync before any freight is built, so nothing is uploaded
            // for such a render.
            throw new PhotographsNotSentException(
                "A rented render can merge only your likeness. Render on this computer to merge further trained files.");
        }

        likenessPath = checkpoint;
        return true;
    }

    /// <summary>True when the request has something to send, including a render that would be refused.</summary>
    private static bool Ships(JobRequest request)
    {
        // The checks run in the same order as in ShipAsync.
        if (ShipsTheTrainingSet(request, out _))
        {
            return true;
        }

        try
        {
            return ShipsTheLikeness(request, out _);
        }
        catch (PhotographsNotSentException)
        {
            // A render that ShipsTheLikeness would refuse still counts as having something to
            // send. NoStore therefore answers it with its own refusal rather than the merge
            // message.
            return true;
        }
    }

    /// <summary>Removes a file, treating one that is already gone as done.</summary>
    private static async Task<bool> DeleteQuietlyAsync(IAssetTransport store, string key)
    {
        try
        {
            // Returns whatever the store reports for the deletion. CancellationToken.None keeps
            // the cleanup from being skipped because a run was cancelled.
            return await store.DeleteAsync(key, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // All three caught kinds become false, the same answer the store gives when it did not
            // delete the key. Any other exception escapes.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>Removes a staged tar, treating one that is already gone as done.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            // A path that was never created is skipped. A file that is locked, or that the process
            // may not delete, stays on disk without an error.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // The file is left where it is.
        }
        catch (UnauthorizedAccessException)
        {

        }
    }

    /// <summary>
    /// The screen's line while the likeness is on its way, naming how much has been sent
    /// once there is a size to count to.
    /// </summary>
    public static string SendingLikenessMessage(long transferred, long total)
    {
        // A zero or unknown total gives the sentence without numbers, which is what LikenessSink
        // shows when the upload reports no total.
        if (total <= 0)
        {
            return "Sending your likeness to the card.";
        }

        // Keeps the count between 0 and the total even if a report overshoots or comes in
        // negative.
        var clamped = Math.Clamp(transferred, 0L, total);
        var megabytes = Megabytes(total);
        // The count goes down to a multiple of ten until the upload completes. For a total of
        // 1,500,000,000 bytes (1431 MB) with 600,000,000 sent (572 MB), the screen reads 570 of
        // 1431 MB. A nearly finished upload that rounds to 1431 still shows 1430, so 1431 of 1431
        // appears only when the upload is complete.
        var sent = clamped == total
            ? megabytes
            : Megabytes(clamped) / 10 * 10;
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Sending your likeness to the card, {sent} of {megabytes} MB.");
    }

    /// <summary>
    /// Uses 1,048,576 bytes per MB and rounds halves away from zero: 1,572,864 bytes is 1.5 and
    /// shows as 2.
    /// </summary>
    private static long Megabytes(long bytes) =>
        (long)Math.Round(bytes / 1_048_576.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Ships nothing, and says so when a request has something to send.
    /// </summary>
    private sealed class NoStore : ITrainingSetShipper
    {
        /// <summary>
        /// Never uploads anything. The request comes back unchanged only when Ships finds nothing
        /// to send.
        /// </summary>
        public Task<JobRequest> ShipAsync(JobRequest request, IProgress<JobProgress>? progress, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);

            // The wording depends on the kind alone, so a render gets the likeness sentence even
            // when it names merged files.
            return !Ships(request)
                ? Task.FromResult(request)
                : throw new PhotographsNotSentException(string.Equals(request.Kind, "render", StringComparison.Ordinal)
                    ? "This copy of Calletec cannot yet send your likeness to a rented card."
                    : "This copy of Calletec cannot yet send your photographs to a rented card.");
        }

        /// <summary>
        /// Returns false for every set of parameters, as this type never places anything on a
        /// store.
        /// </summary>
        public Task<bool> RemoveAsync(IReadOnlyDictionary<string, string> parameters, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            return Task.FromResult(false);
        }
    }

    /// <summary>One object's share of the freight this shipper carries.</summary>
    /// <remarks>
    /// The training set and the likeness go over the same store with the same rules, so a
    /// second kind of object is this plus a different pack, sink, key and request material.
    /// </remarks>
    private abstract class Freight
    {
        /// <summary>The word the screen uses for this freight in everything a user reads.</summary>
        public abstract string PhaseName { get; }

        /// <summary>The extension of the file this freight sends.</summary>
        public abstract string StagingExtension { get; }

        /// <summary>What the run's screen says while this freight's own store is being made.</summary>
        public abstract string PreparingStoreMessage { get; }
        public abstract string FailedSentence { get; }
        /// <summary>
        /// The two subclasses differ in these sentences only by naming the photographs or the
        /// likeness, and by what they say comes back from the card.
        /// </summary>
        public abstract string NoS3KeySentence { get; }
        public abstract string S3KeyRefusedSentence { get; }

        /// <summary>The key prefix this freight is sent under for a run's token.</summary>
        public abstract string PrefixFor(string token);

        /// <summary>True when this freight is carried over by a render session, so its storage timing is the session's rather than the run's.</summary>
        public abstract bool IsForASession { get; }

        /// <summary>
        /// Where this freight is kept while its session lasts. Never read for a freight
        /// that is not carried by a session.
        /// </summary>
        public abstract string SessionPrefix { get; }

        /// <summary>
        /// Packs or measures the file this freight sends.
        /// </summary>
        public abstract Task<AssetReference> PrepareAsync(string stagingRoot, string token, CancellationToken cancellationToken);

        /// <summary>Reports this freight at its own resolution: photographs on one, bytes alone on the other.</summary>
        public abstract IProgress<JobProgress> SinkFor(IProgress<JobProgress>? inner, Action touch);

        /// <summary>Records the file's place in the request, with the size and hash it must keep on the card.</summary>
        public abstract IReadOnlyDictionary<string, string> WriteInto(
            IReadOnlyDictionary<string, string> parameters, string key, AssetReference asset);

        /// <summary>The file this freight packed, set once it is prepared.</summary>
        public string? Scratch { get; protected set; }
    }

    /// <summary>A finished set of photographs, packed into a tar.</summary>
    private sealed class TrainingSetFreight : Freight
    {
        /// <summary>
        /// The project document the tar is packed from, taken from the request's "project"
        /// parameter.
        /// </summary>
        private readonly string _documentPath;
        /// <summary>
        /// Null until PrepareAsync finishes. SinkFor dereferences it, so the freight must be
        /// prepared before its sink is made.
        /// </summary>
        private PackedTrainingSet? _packed;

        public TrainingSetFreight(string documentPath) => _documentPath = documentPath;

        public override string PhaseName => TrainingSetShipper.PhaseName;
        public override string StagingExtension => ".tar";
        public override string PreparingStoreMessage => TrainingSetShipper.PreparingStoreMessage;
        public override string FailedSentence => "Your photographs could not be sent to the rented card.";

        public override string NoS3KeySentence =>
            "A rented run needs the S3 key that carries your photographs to the card and your likeness back, and none is stored on this computer.";

        public override string S3KeyRefusedSentence =>
            "RunPod refused the S3 key this computer sent, so your photographs could not be sent to the rented card.";

        public override string PrefixFor(string token) => TrainingSetShipment.PrefixFor(token);
        public override bool IsForASession => false;

        public override string SessionPrefix =>
            throw new NotSupportedException("A training run's store is the run's own, never a session's.");

        public override async Task<AssetReference> PrepareAsync(string stagingRoot, string token, CancellationToken cancellationToken)
        {
            // One tar per run token, so runs with distinct tokens never write to the same staged
            // file.
            var scratch = Path.Combine(stagingRoot, $"{token}.tar");
            // Set before packing starts, so the path of a partly written tar is known even if
            // PackAsync throws.
            Scratch = scratch;
            _packed = await TrainingSetShipment.PackAsync(_documentPath, scratch, cancellationToken).ConfigureAwait(false);
            // The asset describes the packed tar, not the project, so its length and hash are the
            // ones written into the request.
            return _packed.Asset;
        }

        /// <summary>
        /// Each sink is bound to this freight's packed set, which supplies the photograph count and
        /// the byte offsets where each photograph ends.
        /// </summary>
        public override IProgress<JobProgress> SinkFor(IProgress<JobProgress>? inner, Action touch) =>
            new ShippingSink(inner, _packed!, touch);

        /// <summary>
        /// Records the tar's key, SHA-256 and length in the parameters through
        /// TrainingSetParameters, which is what IsShipped later recognises.
        /// </summary>
        public override IReadOnlyDictionary<string, string> WriteInto(
            IReadOnlyDictionary<string, string> parameters, string key, AssetReference asset) =>
            TrainingSetParameters.With(parameters, new ShippedTrainingSet(key, asset.Sha256, asset.Length));
    }

    /// <summary>A render's likeness, already a single <c>.safetensors</c> on the user's machine.</summary>
    /// <remarks>
    /// The likeness is one file that is never packed, so there is no packing progress and
    /// no counted photographs.
    /// </remarks>
    private sealed class LikenessFreight : Freight
    {
        /// <summary>
        /// The likeness file as named by the request's "checkpoint" parameter; it is sent as it is.
        /// </summary>
        private readonly string _likenessPath;

        public LikenessFreight(string likenessPath) => _likenessPath = likenessPath;

        public override string PhaseName => TrainingSetShipper.LikenessPhaseName;
        public override string StagingExtension => ".safetensors";
        public override string PreparingStoreMessage => TrainingSetShipper.PreparingStoreForRenderMessage;

        public override string FailedSentence => "Your likeness could not be sent to the rented card.";

        public override string NoS3KeySentence =>
            "A rented render needs the S3 key that carries your likeness to the card and your frames back, and none is stored on this computer.";

        public override string S3KeyRefusedSentence =>
            "RunPod refused the S3 key this computer sent, so your likeness could not be sent to the rented card.";

        public override string PrefixFor(string token) => RenderShipment.PrefixFor(token);
        /// <summary>
        /// Marks the likeness as carried by a render session, and this is the kind on which
        /// SessionPrefix can be read.
        /// </summary>
        public override bool IsForASession => true;
        public override string SessionPrefix => "calletec/render/likeness";

        /// <summary>
        /// Only measures the file in place. No file is staged under stagingRoot, so Scratch stays
        /// null for this freight and token goes unused.
        /// </summary>
        public override Task<AssetReference> PrepareAsync(string stagingRoot, string token, CancellationToken cancellationToken) =>
            RenderShipment.MeasureAsync(_likenessPath, cancellationToken);

        public override IProgress<JobProgress> SinkFor(IProgress<JobProgress>? inner, Action touch) => new LikenessSink(inner, touch);

        public override IReadOnlyDictionary<string, string> WriteInto(
            IReadOnlyDictionary<string, string> parameters, string key, AssetReference asset)
        {
            // Besides the key, hash and length, this records a file name derived from the likeness
            // path.
            var written = RenderShipmentParameters.With(
                parameters,
                new ShippedLikeness(key, asset.Sha256, asset.Length, RenderShipment.FileNameFor(_likenessPath)));

            // A base-model key left empty is filled in from the one found beside the likeness.
            if (!written.TryGetValue("baseModel", out var fromTheUser) ||
                string.IsNullOrWhiteSpace(fromTheUser))
            {
                // A value the user gave wins. The discovered key is used only when nothing usable
                // was given, and a null discovery leaves the parameters unchanged.
                var discovered = RenderShipment.BaseModelKeyBeside(_likenessPath);

                if (discovered is not null)
                {
                    // Copies into a new ordinal dictionary rather than editing written, since the
                    // parameters are exposed only as a read-only view.
                    written = new Dictionary<string, string>(written, StringComparer.Ordinal)
                    {
                        ["baseModel"] = discovered
                    };
                }
            }

            // The same for the model recipe.
            if (!written.TryGetValue("modelRecipe", out var recipeFromTheUser) ||
                string.IsNullOrWhiteSpace(recipeFromTheUser))
            {
                var discovered = RenderShipment.ModelRecipeKeyBeside(_likenessPath);

                if (discovered is not null)
                {
                    written = new Dictionary<string, string>(written, StringComparer.Ordinal)
                    {
                        ["modelRecipe"] = discovered
                    };
                }
            }

            // Example: a request with a blank baseModel and its own modelRecipe gets baseModel
            // from beside the likeness and keeps its own modelRecipe.
            return written;
        }
    }

    /// <summary>Forwards the transfer's counters, with how many photographs are across.</summary>
    private sealed class ShippingSink(
        IProgress<JobProgress>? inner,
        PackedTrainingSet packed,
        Action touch) : IProgress<JobProgress>
    {
        public void Report(JobProgress value)
        {
            ArgumentNullException.ThrowIfNull(value);

            // One touch per counted packet, whether or not anyone is reading the counters.
            touch?.Invoke();

            // With no reader, reporting stops here, after the touch has already been made.
            if (inner is null)
            {
                return;
            }

            // Turns bytes sent into whole photographs, using the offsets at which each photograph
            // ends inside the tar.
            var sent = TrainingSetShipment.PhotographsSent(value.BytesTransferred, packed.PhotographEnds);

            // PhaseName here is the shipper's own constant, the same value the training-set
            // freight reports.
            inner.Report(new JobProgress
            {
                Phase = PhaseName,
                RentedStage = RentedRunStage.Sending,
                PhotographsSent = sent,
                PhotographsTotal = packed.PhotographCount,
                BytesTransferred = value.BytesTransferred,

                // The upload's own total when it knows one, else the packed length.
                BytesTotal = value.BytesTotal > 0 ? value.BytesTotal : packed.Asset.Length,
                BytesPerSecond = value.BytesPerSecond,
                Percent = value.Percent,
                Message = string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"Sending your photographs to the card, {sent} of {packed.PhotographCount}.")
            });
        }
    }

    /// <summary>Forwards the transfer's counters for a likeness on its way.</summary>
    private sealed class LikenessSink(IProgress<JobProgress>? inner, Action touch) : IProgress<JobProgress>
    {
        public void Report(JobProgress value)
        {
            ArgumentNullException.ThrowIfNull(value);

            // One touch per counted packet, exactly as the training set's sink does.
            touch?.Invoke();

            // Unlike the training set's sink, BytesTotal passes through unchanged. A report with
            // no total therefore reaches SendingLikenessMessage as zero and shows the plain
            // sentence.
            inner?.Report(new JobProgress
            {
                Phase = LikenessPhaseName,
                RentedStage = RentedRunStage.Sending,
                BytesTransferred = value.BytesTransferred,
                BytesTotal = value.BytesTotal,
                BytesPerSecond = value.BytesPerSecond,
                Percent = value.Percent,
                Message = SendingLikenessMessage(value.BytesTransferred, value.BytesTotal)
            });
        }
    }
}
