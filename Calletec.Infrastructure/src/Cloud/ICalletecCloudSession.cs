/*
 * Defines the app's single-account cloud sign-in and the event args type that carries a signed-in
 * address. Email sign-in takes two calls: StartEmailSignInAsync returns a pending sign-in, which
 * is then passed to FinishEmailSignInAsync. An implementation that overrides neither gets
 * NotSupportedException from both, and its Account stays null.
 */
namespace Calletec.Infrastructure.Cloud;

/// <summary>In-app secure cloud sign-in (single account model).</summary>
public interface ICalletecCloudSession
{
    bool IsSignedIn { get; }
    event EventHandler? Changed;

    string? AccountId { get; }

    void SignOut();

    /// <summary>Throws when this session cannot sign in by email.</summary>
    Task<CalletecCloudPendingSignIn?> StartEmailSignInAsync(
        string email, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("This session cannot sign in by email.");

    Task FinishEmailSignInAsync(CalletecCloudPendingSignIn pending,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("This session cannot sign in by email.");

    /// <summary>The email address the session's access token claims, when
    /// known.</summary>
    string? Account => null;
}

/// <summary>Carries the signed-in address to subscribers.</summary>
public sealed class CalletecCloudSignedInAddressEventArgs : EventArgs
{
    /// <summary>
    /// The address may be null, and subscribers receive it exactly as given.
    /// </summary>
    public CalletecCloudSignedInAddressEventArgs(string? address)
        => Address = address;

    public string? Address { get; }
}
