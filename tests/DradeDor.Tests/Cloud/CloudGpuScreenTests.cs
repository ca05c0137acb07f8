/*
 * Drives the cloud card of `CloudGpuViewModel` through hand-made fakes. An opt-in store and a
 * session raise `Changed` when flipped, allowances report available and held credits, a checkout
 * returns a fixed URI, and a link launcher records what it opens. The first test builds the screen
 * directly, with most dependencies null, and steps through turning on, signing in, refreshing and
 * buying. The second resolves the screen from the section registrations with a real on-disk job
 * journal. It expects recording or clearing a journal entry to move the held-credit line with no
 * further refresh call.
 */
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections;
using DradeDor.Sections.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace DradeDor.Tests.Cloud;

/// <summary>The Cloud GPU screen's Calletec Cloud card: on, signed in, credits, and buying more.</summary>
public sealed class CloudGpuScreenTests
{
    /// <summary>
    /// Starts opted out. `SetOptedIn` raises `Changed` so a listening screen can react to the
    /// switch.
    /// </summary>
    private sealed class OptIn : ICalletecCloudOptInStore
    {
        public bool IsOptedIn { get; private set; }

        public event EventHandler? Changed;

        public void SetOptedIn(bool optedIn)
        {
            IsOptedIn = optedIn;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The public `IsSignedIn` setter raises nothing; only `SignIn` and `SignOut` raise `Changed`.
    /// `AccountId` is null whenever the session is signed out.
    /// </summary>
    private sealed class Session : ICalletecCloudSession
    {
        public bool IsSignedIn { get; set; }

        public event EventHandler? Changed;

        public string? AccountId => IsSignedIn ? "acct-1" : null;

        public void SignOut()
        {
            IsSignedIn = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void SignIn()
        {
            IsSignedIn = true;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reports a fixed balance with nothing held.
    /// </summary>
    private sealed class Allowance(decimal credits) : ICalletecCloudAllowance
    {
        public Task<CalletecCloudAllowanceSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new CalletecCloudAllowanceSnapshot(credits, 0m));
    }

    /// <summary>The account as the service keeps it: a job holds its price until it ends, then it is spent.</summary>
    private sealed class Account : ICalletecCloudAllowance
    {
        public decimal Credits { get; set; } = 20m;

        public decimal Held { get; set; }

        /// <summary>
        /// Available credits are `Credits` minus `Held`, so the default 20 with 6 held reads as 14.
        /// </summary>
        public Task<CalletecCloudAllowanceSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new CalletecCloudAllowanceSnapshot(Credits - Held, Held));
    }

    /// <summary>
    /// Points the app data paths at a temporary folder so the journal writes under it.
    /// </summary>
    private sealed class DataRoot(string root) : Calletec.Infrastructure.Journal.IAppDataPaths
    {
        public string Root => root;
        public string JournalPath => Path.Combine(root, "journal");
        public string JournalDatabasePath => Path.Combine(root, "journal.db");
    }

    /// <summary>
    /// Always answers with the same URI, which the first test expects to be the only link opened.
    /// </summary>
    private sealed class Checkout : ICalletecCloudCreditCheckout
    {
        public Task<Uri> StartAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new Uri("http://127.0.0.1:8791/checkout/abc"));
    }

    /// <summary>
    /// Records each opened URI. `Open`, `TryOpen` and `TryOpenAsync` all record, and the try forms
    /// report success.
    /// </summary>
    private sealed class Links : ILinkLauncher
    {
        public List<Uri> Opened { get; } = [];

        public void Open(Uri uri) => Opened.Add(uri);

        public Task<bool> TryOpenAsync(Uri uri) => Task.FromResult(TryOpen(uri));

        public bool TryOpen(Uri uri)
        {
            Opened.Add(uri);
            return true;
        }
    }

    /// <summary>
    /// Positional constructor call. The arguments fill the reading mode, link launcher, dispatcher,
    /// opt-in, allowance, session and checkout slots; every other dependency is null, with one flag
    /// set to false.
    /// </summary>
    private static CloudGpuViewModel Screen(OptIn optIn, Session session, Links links, decimal credits) => new(
        new ReadingModeViewModel(new ReadingModeSettings()), null, links, null, null, null, null, null, null, new InlineUiDispatcher(),
        null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
        optIn, null, null, new Allowance(credits), null, false, null, null, session, null, new Checkout(), null, null);

    [Fact]
    public async Task Turned_on_and_signed_in_it_shows_the_credits_and_buying_opens_the_checkout_only()
    {
        var optIn = new OptIn();
        var session = new Session();
        var links = new Links();
        var screen = Screen(optIn, session, links, 0m);

        // Before opting in, the screen offers to turn the cloud on. Once on but signed out, it
        // shows sign-in and cannot buy yet.
        Assert.True(screen.CanTurnOnCalletecCloud);
        screen.TurnOnCalletecCloudCommand.Execute(null);
        Assert.True(screen.IsCalletecCloudOn);
        Assert.True(screen.ShowCalletecCloudSignIn);
        Assert.False(screen.CanBuyCredits);

        session.SignIn();
        // The refresh is awaited so the allowance snapshot has been read before the credit figures
        // are checked.
        await screen.RefreshCalletecCloudAsync();

        Assert.False(screen.ShowCalletecCloudSignIn);
        Assert.True(screen.ShowCreditFigure);
        Assert.Equal("0", screen.Credit.Figure);
        Assert.Equal("A Calletec Cloud run can't start with 0 credits.", screen.Credit.Line);
        Assert.True(screen.BuyCreditsIsPrimary);
        // A zero balance makes buying the primary action, and the screen reports having no
        // credits.
        Assert.True(await screen.ReadsNoCalletecCloudCreditsAsync());

        await screen.BuyCreditsCommand.ExecuteAsync(null);

        // Buying is expected to open exactly the checkout link and nothing else.
        Assert.Equal([new Uri("http://127.0.0.1:8791/checkout/abc")], links.Opened);
        Assert.True(screen.ShowBuyCreditsOutcome);
        // Nothing is paid here: the credits stay as the service last reported them.
        Assert.Equal("0", screen.Credit.Figure);
    }

    [Fact]
    public async Task A_cloud_job_ending_turns_its_held_credits_into_spent_ones_on_the_screen()
    {
        // Temporary folder for the journal, removed in the finally block even if an assert fails.
        var root = Directory.CreateTempSubdirectory("cloud-held-").FullName;
        try
        {
            var optIn = new OptIn();
            var session = new Session();
            var account = new Account();
            var services = new ServiceCollection();
            services.AddSingleton<IUiDispatcher>(new InlineUiDispatcher());
            services.AddSingleton<ICalletecCloudOptInStore>(optIn);
            services.AddSingleton<ICalletecCloudSession>(session);
            services.AddSingleton<ICalletecCloudAllowance>(account);
            services.AddSingleton<ICalletecCloudJobJournal>(new JsonCalletecCloudJobJournal(new DataRoot(root)));
            // Resolved from the section registrations so the screen is wired to the same journal
            // and account singletons the test holds.
            services.AddCalletecSections();
            using var provider = services.BuildServiceProvider();
            var screen = provider.GetRequiredService<CloudGpuViewModel>();
            var journal = provider.GetRequiredService<ICalletecCloudJobJournal>();
            // Opted in and signed in before the first refresh so the card reads the account.
            optIn.SetOptedIn(true);
            session.SignIn();
            await screen.RefreshCalletecCloudAsync();

            // A training starts: the service holds its price and the start is journalled.
            account.Held = 6m;
            // No refresh follows this record, yet the held line is expected at once. The figure
            // reads 20 minus 6 held, which is 14.
            journal.Record(new CalletecCloudJournalEntry("job-1", "train-pipeline", DateTimeOffset.UtcNow));
            Assert.True(screen.ShowHeldLine);
            Assert.Equal("14", screen.Credit.Figure);

            // It ends: the service spends what it held, and the watch clears the journal.
            account.Credits = 14m;
            account.Held = 0m;
            // After the end the figure is still 14, now as spent credits, and clearing the entry
            // is expected to hide the held line.
            journal.Clear("job-1");

            Assert.False(screen.ShowHeldLine);
            Assert.Equal("14", screen.Credit.Figure);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
