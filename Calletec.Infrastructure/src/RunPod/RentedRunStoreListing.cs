namespace Calletec.Infrastructure.RunPod;

/// <summary>One of this app's volumes as the account lists it.</summary>
/// <param name="Store">The store the volume is.</param>
/// <param name="Name">The volume's name on the account.</param>
/// <param name="Gigabytes">The volume's size.</param>
public sealed record RentedRunStoreListing(RentedRunStore Store, string Name, int Gigabytes)
{
    /// <summary>The install tag the name carries; null for an untagged name.</summary>
    public string? Install => RentedRunStore.InstallOf(Name);
}
