/*
 * Checks that a confirmed declared country is written to the output-mark profile and that a new
 * DeclaredCountryChoice built over it no longer needs an answer.
 */
using Calletec.Core.Rendering.OutputMark;
using Calletec.Infrastructure.OutputMark;
using DradeDor.Onboarding;
using DradeDor.Tests.Start;

namespace DradeDor.Tests.Onboarding;

/// <summary>The setup asks the country the output mark names, and a second start does not ask again.</summary>
public sealed class DeclaredCountryChoiceTests
{
    [Fact]
    public void A_confirmed_country_is_kept_and_the_next_start_no_longer_asks()
    {
        using var profile = new TempProfile();
        // No card country, no connection country and a null fallback leave nothing to preselect,
        // so an answer is needed and Confirm stays disabled.
        var choice = new DeclaredCountryChoice(new JsonOutputMarkProfile(profile), new NoPaymentCardCountry(), new NoConnectionCountry(), () => null);
        Assert.True(choice.NeedsAnswer);
        Assert.False(choice.ConfirmCommand.CanExecute(null));

        choice.SelectedCountry = DeclaredCountry.NamedFor("AT");
        choice.ConfirmCommand.Execute(null);

        // A second profile reader over the same TempProfile shows that the choice reached storage.
        var stored = new JsonOutputMarkProfile(profile);
        Assert.Equal(("AT", true), (stored.SignUpCountry, stored.CountryConfirmed));
        Assert.False(new DeclaredCountryChoice(stored, new NoPaymentCardCountry(), new NoConnectionCountry(), () => null).NeedsAnswer);
    }
}
