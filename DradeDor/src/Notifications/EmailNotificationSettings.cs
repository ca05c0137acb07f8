/*
 * What the owner chose for mail: whether it is on, the address it goes to, and which of the three
 * kinds of news (setup ready or failed, models ready, training done or stopped) it carries. Kept
 * in the settings store; Off is the state before any choice. EmailTurnOnAnswer is how an attempt
 * to turn mail on came out.
 */
namespace DradeDor.Notifications;

public sealed record EmailNotificationSettings(bool On, string? Address, bool Setup, bool Models, bool Training)
{
	/// <summary>Mail off, no address, every kind of news chosen for when it is turned on.</summary>
	public static EmailNotificationSettings Off { get; } = new(false, null, true, true, true);
}

/// <summary>How an attempt to turn mail on came out.</summary>
public enum EmailTurnOnAnswer
{
	/// <summary>Mail is on.</summary>
	On,
	/// <summary>The cloud offers no mail here.</summary>
	NotOffered,
	/// <summary>Mail needs a Calletec Cloud sign-in first.</summary>
	NeedsSignIn,
	/// <summary>No address to send to yet.</summary>
	NeedsAddress,
	/// <summary>The address is not the one the cloud is signed in with.</summary>
	AddressMismatch,
	/// <summary>The attempt was given up before it was answered.</summary>
	Withdrawn,
	/// <summary>The cloud could not be asked.</summary>
	CouldNotCheck,
}
