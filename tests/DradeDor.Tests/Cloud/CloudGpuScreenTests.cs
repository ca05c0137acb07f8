using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Settings;

namespace DradeDor.Tests.Cloud;

/// <summary>The Cloud GPU screen's Calletec Cloud card: on, signed in, credits, and buying more.</summary>
public sealed class CloudGpuScreenTests
{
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

    private sealed class Allowance(decimal credits) : ICalletecCloudAllowance
    {
        public Task<CalletecCloudAllowanceSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new CalletecCloudAllowanceSnapshot(credits, 0m));
    }

    private sealed class Checkout : ICalletecCloudCreditCheckout
    {
        public Task<Uri> StartAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new Uri("http://127.0.0.1:8791/checkout/abc"));
    }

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

        Assert.True(screen.CanTurnOnCalletecCloud);
        screen.TurnOnCalletecCloudCommand.Execute(null);
        Assert.True(screen.IsCalletecCloudOn);
        Assert.True(screen.ShowCalletecCloudSignIn);
        Assert.False(screen.CanBuyCredits);

        session.SignIn();
        await screen.RefreshCalletecCloudAsync();

        Assert.False(screen.ShowCalletecCloudSignIn);
        Assert.True(screen.ShowCreditFigure);
        Assert.Equal("0", screen.Credit.Figure);
        Assert.Equal("A Calletec Cloud run can't start with 0 credits.", screen.Credit.Line);
        Assert.True(screen.BuyCreditsIsPrimary);
        Assert.True(await screen.ReadsNoCalletecCloudCreditsAsync());

        await screen.BuyCreditsCommand.ExecuteAsync(null);

        Assert.Equal([new Uri("http://127.0.0.1:8791/checkout/abc")], links.Opened);
        Assert.True(screen.ShowBuyCreditsOutcome);
        // Nothing is paid here: the credits stay as the service last reported them.
        Assert.Equal("0", screen.Credit.Figure);
    }
}
