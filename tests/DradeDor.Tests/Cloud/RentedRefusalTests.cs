/*
 * Checks `RentedRefusalCopy.For`, which turns the exception behind a rented run that did not start
 * into a refusal. The refusal carries a kind, the screen it points to, an optional override and
 * the shown text. Each test builds one fault directly, from a balance shortfall, RunPod errors or
 * an entitlement refusal, and reads back the refusal. The second argument is the card name, null
 * where the fault does not involve one.
 */
using Calletec.Core.Licensing;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using DradeDor.Sections.CloudGpu;

namespace DradeDor.Tests.Cloud;

/// <summary>What a rented run that will not begin says, as the code words it.</summary>
public sealed class RentedRefusalTests
{
    [Theory]
    [InlineData("1.20", RentedRefusalOverride.StartAnyway)]
    [InlineData("0.50", RentedRefusalOverride.None)]
    public void A_short_balance_sends_to_cloud_gpu_and_offers_start_anyway_only_when_the_estimate_is_covered(string balance, RentedRefusalOverride offered)
    {
        // The balance set against an estimate of 1.50: 1.20 is expected to still offer Start
        // anyway, and 0.50 to offer nothing.
        var fault = new InsufficientBalanceException(decimal.Parse(balance, System.Globalization.CultureInfo.InvariantCulture), 1.50m);

        var refusal = RentedRefusalCopy.For(fault, "NVIDIA GeForce RTX 4090");

        Assert.NotNull(refusal);
        Assert.Equal(RentedRefusalKind.InsufficientBalance, refusal.Kind);
        Assert.Equal(RentedRefusalDoor.CloudGpu, refusal.Door);
        Assert.Equal(offered, refusal.Override);
        // The shown text opens with the balance sentence and ends by saying nothing was lost.
        Assert.StartsWith("Training could not start. Your RunPod balance is ", refusal.Shown);
        Assert.EndsWith(" Nothing has been lost.", refusal.Shown);
    }

    [Theory]
    [InlineData("https://api.runpod.io/v2/endpoints", RentedRefusalCopy.AccountKeyNotRecognisedSentence)]
    [InlineData("https://api.runpod.ai/v2/abc/run", RentedRefusalCopy.RestrictedKeyNotRecognisedSentence)]
    [InlineData("https://elsewhere.example/v2", RentedRefusalCopy.KeyNotRecognisedSentence)]
    public void A_refused_key_is_named_by_the_host_it_was_sent_to(string url, string sentence)
    {
        // A 401 key rejection in which only the call's URL varies. Its host picks the sentence:
        // one host names the account key, one names the restricted key, and any other host gets
        // the general sentence.
        var fault = new RunPodException(RunPodFailure.KeyRejected, "Unauthorized", 401, call: new RunPodCall("GET", url));

        var refusal = RentedRefusalCopy.For(fault, null);

        Assert.NotNull(refusal);
        Assert.Equal(sentence, refusal.Sentence);
        Assert.Contains(sentence, refusal.Shown);
    }

    [Fact]
    public void A_pass_refusal_keeps_its_own_words_and_opens_the_pass()
    {
        // A refused entitlement keeps the exception's own message as the shown text and points at
        // the pass screen.
        var fault = new EntitlementRefusedException(EntitlementDecision.Refused(EntitlementRefusalReason.NotLicensed));

        var refusal = RentedRefusalCopy.For(fault, null);

        Assert.NotNull(refusal);
        Assert.Equal(RentedRefusalKind.NotEntitled, refusal.Kind);
        Assert.Equal(RentedRefusalDoor.YourPass, refusal.Door);
        Assert.Equal(fault.Message, refusal.Shown);
    }

    [Fact]
    public void Provider_words_carrying_a_key_are_not_shown()
    {
        // The provider's detail carries a key-shaped fragment. None of it may reach the shown
        // text, which instead carries the fixed bad-request sentence.
        var fault = new RunPodException(RunPodFailure.BadRequest, "Bad request", 400, detail: "key rpa_ABCDEF0123 is malformed");

        var refusal = RentedRefusalCopy.For(fault, null);

        Assert.NotNull(refusal);
        Assert.DoesNotContain("rpa_", refusal.Shown);
        Assert.Contains(RentedRefusalCopy.RunPodBadRequestSilentlySentence, refusal.Shown);
    }

    [Fact]
    public void No_card_free_offers_try_anyway_with_the_card_short_name()
    {
        // A 409 conflict is read as no card free and offers Try anyway. The shown text uses a
        // shortened form of the card name passed in.
        var fault = new RunPodException(RunPodFailure.Conflict, "Conflict", 409, detail: "no gpu available");

        var refusal = RentedRefusalCopy.For(fault, "NVIDIA GeForce RTX 4090");

        Assert.NotNull(refusal);
        Assert.Equal(RentedRefusalKind.NoCardFree, refusal.Kind);
        Assert.Equal(RentedRefusalOverride.TryAnyway, refusal.Override);
        Assert.Contains("No RTX 4090 is free on RunPod", refusal.Shown);
    }
}
