/*
 * Turns the owner's last credit reading and the price of one training into a small picture: up to
 * eight squares, one for each training the balance pays for, with headline, line and tooltip text.
 * For checks four cases in order: balance not read, no price, coverage not priced, then covers one
 * training or less than one. Only the two priced cases build squares, through SquaresFor. A second
 * factory builds a picture with no squares from a plain credit figure, with a retry flag when
 * reading failed. A picture cannot change after it is built; the private constructor sets every
 * property once.
 */
using System;
using System.Collections.Generic;
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.CloudGpu
{
    // One square of the eight that show the owner's credit in terms of a training.
    //
    // `FillWidth` is the width of the part that is full, in pixels of the eight-pixel square.
    //
    // `Warns` marks squares drawn while the credit covers less than a training.
    public sealed record CloudGpuCreditSquare(double Fill, bool IsNext, bool Warns = false)
    {
        /// <summary>
        /// FillWidth scales by this side, so the fill is in the same pixel units as the square it
        /// is drawn in.
        /// </summary>
        public const double InnerSide = 8.0;

        /// <summary>
        /// Fill is clamped to 0–1, scaled and rounded to one decimal. For example 0.37 gives 2.96,
        /// which rounds to 3.0; 1.4 gives 8.0; a negative fill gives 0.
        /// </summary>
        public double FillWidth => Math.Round(Math.Clamp(Fill, 0, 1) * InnerSide, 1);
    }

    // The credit picture: a square for each training the balance covers, the next one filled with
    // however much credit is left, and the words that say what the squares say.
    //
    // There are at most `MostSquares` of them.
    public sealed class CloudGpuCreditPicture
    {
        /// <summary>
        /// SquaresFor uses this both to cap the number of full squares and to decide whether a
        /// part-filled next square still fits.
        /// </summary>
        public const int MostSquares = 8;

        /// <summary>
        /// When set, this replaces the Figure computed from the reading. Only the credits factory
        /// passes one.
        /// </summary>
        private readonly string? _figure;

        private CloudGpuCreditPicture(
            RunPodCreditReading reading,
            CloudGpuTrainingPrice? price,
            RunPodCreditCoverage? coverage,
            IReadOnlyList<CloudGpuCreditSquare> squares,
            string? headline,
            string? line,
            string? tipHeading,
            string? tipLine,
            string? tipQuiet,
            string? figure = null,
            bool canRetry = false)
        {
            Reading = reading;
            Price = price;
            Coverage = coverage;
            Squares = squares;
            Headline = headline;
            Line = line;
            TipHeading = tipHeading;
            TipLine = tipLine;
            TipQuiet = tipQuiet;
            _figure = figure;
            CanRetry = canRetry;
        }

        public RunPodCreditReading Reading { get; }

        public CloudGpuTrainingPrice? Price { get; }

        public RunPodCreditCoverage? Coverage { get; }

        // The balance as a figure, or a dash where no balance has been read.
        public string Figure => _figure ?? (Reading is { State: RunPodCreditState.Read, BalanceUsd: { } balance } ? RunPodCost.FormatAvailable(balance) : "—");

        // True only where reading the credit failed and a retry might resolve it.
        public bool CanRetry { get; }

        public IReadOnlyList<CloudGpuCreditSquare> Squares { get; }

        // No squares where there is no balance or no price to size a training against.
        public bool HasSquares => Squares.Count > 0;

        /// <summary>
        /// A null Coverage makes both this and IsLow false, so a picture that is unread or unpriced
        /// counts neither as covering a training nor as low.
        /// </summary>
        public bool CoversATraining => Coverage is { CoversOne: true };

        // Less than one training is here.
        public bool IsLow => Coverage is { IsPriced: true, CoversOne: false };

        // What the owner can do, in one sentence, where the picture can say it. Null where there is
        // no price to say it from, and then `Line` carries what the reading said instead.
        public string? Headline { get; }

        public string? Line { get; }

        // Tip copy: a title for the squares and the line that quantifies it...
        public string? TipHeading { get; }

        public string? TipLine { get; }

        // ...and the quiet sentence beneath it.
        public string? TipQuiet { get; }

        // True when the tip has any words worth hovering.
        public bool HasTip => !string.IsNullOrWhiteSpace(TipHeading) || !string.IsNullOrWhiteSpace(TipLine) || !string.IsNullOrWhiteSpace(TipQuiet);

        // The picture for the owner's last reading of the balance. `price` is null when the GPU has
        // not been priced, which must not be reported as credit that does not cover: the squares are
        // absent rather than guessed, and `whyNoPrice` says why there are none.
        public static CloudGpuCreditPicture For(RunPodCreditReading reading, CloudGpuTrainingPrice? price, string? whyNoPrice = null)
        {
            ArgumentNullException.ThrowIfNull(reading);

            // The balance counts as known only where IsRead is true and BalanceUsd has a value. A
            // reading in flight says it is reading, and any other unread state takes its reason
            // from RunPodSetupCopy.
            if (reading is not { State: RunPodCreditState.Read, BalanceUsd: { } balance })
            {
                var say = reading is { State: RunPodCreditState.InFlight }
                    ? "Reading your credit"
                    : RunPodSetupCopy.CreditUnreadReason(reading);
                return new(reading, price, coverage: null, squares: [], headline: null, say, tipHeading: null, tipLine: null, tipQuiet: null);
            }

            // With no price, the line is `whyNoPrice`, which may itself be null, leaving the
            // picture with no words at all.
            if (price is null)
            {
                return new(reading, price: null, coverage: null, squares: [], headline: null, whyNoPrice, tipHeading: null, tipLine: null, tipQuiet: null);
            }

            // The training's minutes become a TimeSpan so RunPodBalanceGuard can size one run
            // against the balance and the hourly rate.
            var coverage = RunPodBalanceGuard.Coverage(balance, TimeSpan.FromMinutes(price.Minutes), price.RatePerHour);
            // Coverage that could not be priced is handled like no price. Coverage is stored as
            // null, so IsLow stays false and no shortfall is reported.
            if (!coverage.IsPriced)
            {
                return new(reading, price, coverage: null, squares: [], headline: null, whyNoPrice, tipHeading: null, tipLine: null, tipQuiet: null);
            }

            // The squares are built once here because both outcomes below show them.
            var squares = SquaresFor(coverage);

            // The headline answers the owner, not the balance.
            if (coverage.CoversOne)
            {
                // The headline counts whole runs from the coverage, and the line gives the credit
                // one run needs on the named card.
                var headline = CloudGpuStatusCopy.Covers(coverage.WholeRuns);
                return new(reading, price, coverage, squares, headline, CloudGpuStatusCopy.EachOn(coverage.RequiredCreditUsd, price.Card),
                    tipHeading: "Trainings the credit covers",
                    tipLine: CloudGpuStatusCopy.ATrainingHere(price.Minutes, price.Card, price.RatePerHour, price.Cost),
                    tipQuiet: CloudGpuStatusCopy.EachSquare(coverage.RequiredCreditUsd));
            }

            // The quiet tooltip line tells apart credit that covers the estimate but not the
            // margin from credit that covers neither.
            return new(reading, price, coverage, squares, headline: "Less than one training", CloudGpuStatusCopy.TrainingNeeds(coverage.RequiredCreditUsd),
                tipHeading: "Less than one training",
                tipLine: CloudGpuStatusCopy.NeedsBeforeItStarts(coverage.RequiredCreditUsd, price.Cost),
                tipQuiet: coverage.CoversTheEstimateOnly
                    ? "Your credit covers the run, not the margin. Start anyway asks first."
                    : "Your credit does not cover the run.");
        }

        // Calletec Cloud credit: the figure is the balance the hosted check answered, or nothing at all.
        // `failed` offers a retry; `settled` says the check answered without an allowance, otherwise
        // the credit is still being read.
        public static CloudGpuCreditPicture ForCalletecCloudCredits(decimal? availableCredits, bool failed, bool settled)
        {
            // Failure is checked first, so a failed check shows the retry line even if a figure
            // was also passed.
            if (failed)
            {
                return new(RunPodCreditReading.NotRead, price: null, coverage: null, squares: [], headline: null,
                    "Calletec could not read your credit.", tipHeading: null, tipLine: null, tipQuiet: null, canRetry: true);
            }

            if (availableCredits is { } balance)
            {
                // No culture is passed, so the current culture formats the figure: 12.5 shows
                // "12.5" and 3 shows "3", with the machine's decimal mark.
                var figure = balance.ToString("0.##");
                // Only a balance of zero or less gets the warning line; a positive balance shows
                // the figure alone.
                var line = balance <= 0 ? "A Calletec Cloud run can't start with 0 credits." : null;
                return new(RunPodCreditReading.NotRead, price: null, coverage: null, squares: [], headline: null, line, tipHeading: null, tipLine: null, tipQuiet: null, figure: figure, canRetry: false);
            }

            // No figure yet: `settled` means the check answered with no allowance, and otherwise
            // the credit is still being read.
            return new(
                RunPodCreditReading.NotRead,
                price: null,
                coverage: null,
                squares: [],
                headline: null,
                line: settled ? "Allowance not configured yet." : "Reading your credit",
                tipHeading: null,
                tipLine: null,
                tipQuiet: null);
        }

        // A full square for each whole training, up to the most the bar stands, and the next one
        // filled with whatever is left.
        private static List<CloudGpuCreditSquare> SquaresFor(RunPodCreditCoverage coverage)
        {
            // A balance worth 10 trainings still shows only eight full squares.
            var whole = Math.Min(coverage.WholeRuns, MostSquares);
            // Every square takes the same warning flag, set when the credit does not cover one
            // training.
            var warns = !coverage.CoversOne;

            var squares = new List<CloudGpuCreditSquare>(MostSquares);
            for (var square = 0; square < whole; square++)
            {
                squares.Add(new(1.0, IsNext: false, Warns: warns));
            }

            // Eight whole trainings use all eight squares, so there is no next square to part-fill.
            if (whole < MostSquares)
            {
                // The part left over, a decimal, becomes the next square's fill, and FillWidth
                // clamps it later. For example 2 whole runs with 0.4 over gives two full squares
                // and one 3.2-pixel fill; 0 whole runs gives a single part-filled square.
                squares.Add(new((double)coverage.IntoTheNext, IsNext: true, Warns: warns));
            }

            return squares;
        }
    }
}
