/*
 * Declares the contract for a store that tracks which Likeness the app is bound to, along with the
 * event data it publishes around changes. Handlers of the before-change event can call Refuse on
 * the shared arguments, and a refusal is reported through a dedicated IOException subtype. Callers
 * that catch IOException therefore still see it but can tell it apart. Implementations must supply
 * Current, Adopt, StartNew and Forget. Every other member has a default that treats Current as the
 * only Likeness the store knows, so each default reads Current and compares ids ordinally,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DradeDor.Likeness;

/// <summary>What is about to happen to the Likeness: subscribers may <see cref="Refuse"/> the change.</summary>
public sealed class LikenessChangingEventArgs : EventArgs
{
    /// <summary>
    /// Both ids are stored exactly as given, with no null or format check, so handlers see whatever
    /// the raiser passed.
    /// </summary>
    public LikenessChangingEventArgs(string likenessId, string currentId)
    {
        LikenessId = likenessId;
        CurrentId = currentId;
    }

    public string LikenessId { get; }
    public string CurrentId { get; }
    /// <summary>
    /// This starts false and only Refuse sets it, with nothing resetting it, so once any handler
    /// refuses, a later handler sharing the same arguments cannot undo it.
    /// </summary>
    public bool Refused { get; private set; }

    public void Refuse() => Refused = true;
}

/// <summary>
/// Thrown when a subscriber refused the change. A type separate from the change's own failures.
/// </summary>
public sealed class LikenessChangeRefusedException : IOException
{
    /// <summary>
    /// These are the three usual exception constructors, each forwarding unchanged to IOException.
    /// </summary>
    public LikenessChangeRefusedException()
    {
    }

    public LikenessChangeRefusedException(string message) : base(message)
    {
    }

    public LikenessChangeRefusedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// The Likeness's name has changed. A listener reads the new name here.
/// </summary>
public sealed class LikenessRenamedEventArgs : EventArgs
{
    /// <summary>
    /// Name carries the new name as the raiser passed it, with no trimming done here.
    /// </summary>
    public LikenessRenamedEventArgs(string likenessId, string name)
    {
        LikenessId = likenessId;
        Name = name;
    }

    public string LikenessId { get; }
    public string Name { get; }
}

/// <summary>
/// The set of likenesses has changed. Carries what the operation did, the Likeness it is about,
/// and what Current was before and is now.
/// </summary>
public sealed class LikenessesChangedEventArgs : EventArgs
{
    /// <summary>
    /// StartedWith is not a constructor parameter, so it stays null unless an object initializer
    /// sets it.
    /// </summary>
    public LikenessesChangedEventArgs(LikenessChange change, string likenessId, string previousId, string currentId)
    {
        Change = change;
        LikenessId = likenessId;
        PreviousId = previousId;
        CurrentId = currentId;
    }

    /// <summary>What the operation did.</summary>
    public LikenessChange Change { get; }

    /// <summary>The Likeness the change is about.</summary>
    public string LikenessId { get; }

    /// <summary>What Current was before the operation.</summary>
    public string PreviousId { get; }

    /// <summary>What Current is now.</summary>
    public string CurrentId { get; }

    /// <summary>
    /// The parts a new Likeness was begun with, or null when the change began none.
    /// </summary>
    public LikenessParts? StartedWith { get; init; }
}

/// <summary>
/// Which Likeness the running app is bound to, and how that may change.
/// </summary>
public interface ILikenessIdentityStore
{
    /// <summary>
    /// The Likeness the app is currently bound to.
    /// </summary>
    LikenessIdentity Current { get; }

    /// <summary>Adopt the Likeness presenting <paramref name="name"/>.</summary>
    LikenessIdentity Adopt(string name);

    /// <summary>
    /// Begin a new Likeness presenting <paramref name="name"/>.
    /// </summary>
    LikenessIdentity StartNew(string name);

    /// <summary>
    /// This has no default body, so every implementation must supply it along with Current, Adopt
    /// and StartNew.
    /// </summary>
    bool Forget(string likenessId);

    /// <summary>
    /// Begin a new Likeness made of exactly <paramref name="parts"/>. <see cref="LikenessParts.None"/>
    /// throws. The default serves a store with no component mark to write, so
    /// <c>StartNewWithParts(name, LikenessParts.Pictures)</c> is <see cref="StartNew"/>, and any other
    /// flag is not supported.
    /// </summary>
    LikenessIdentity StartNewWithParts(string name, LikenessParts parts)
    {
        // Bits outside All are cleared before matching, so a value holding only such bits counts
        // as None and throws ArgumentOutOfRangeException. Any combination other than Pictures
        // alone, such as Pictures with a second part, reaches the last arm and throws
        // NotSupportedException.
        return (parts & LikenessParts.All) switch
        {
            LikenessParts.None => throw new ArgumentOutOfRangeException(nameof(parts), parts,
                "A likeness is made with at least one part."),
            LikenessParts.Pictures => StartNew(name),
            _ => throw new NotSupportedException("This likeness store keeps no parts but Pictures."),
        };
    }

    /// <summary>
    /// What the Likeness is made of. A store with no component mark keeps none but the pictures.
    /// </summary>
    LikenessParts PartsOf(string likenessId) => LikenessParts.Pictures;

    /// <summary>
    /// Add a part to the named Likeness. A store with no mark keeps no parts: nothing to add toward.
    /// </summary>
    bool AddPart(string likenessId, LikenessParts part) => false;

    /// <summary>
    /// The chosen Name a Likeness presents, or null when the store keeps none for it.
    /// </summary>
    string? NameOf(string likenessId)
    {
        // Current is read once into a local so every check sees the same identity. An id of "ABC"
        // matches "abc", and an empty Name yields null just as no match does.
        var current = Current;
        return current is not null
            && !string.IsNullOrEmpty(current.Name)
            && string.Equals(current.Id, likenessId, StringComparison.OrdinalIgnoreCase)
            ? current.Name
            : null;
    }

    /// <summary>
    /// Set a Likeness's chosen Name.
    /// </summary>
    /// <param name="likenessId">The Likeness to rename.</param>
    /// <param name="name">The new Name; trimmed, and an empty one is refused.</param>
    /// <returns>
    /// False when the name is empty, that Likeness is not the current one, another Likeness presents
    /// the name, or Adopt gave back another Likeness.
    /// </returns>
    /// <remarks>
    /// The default holds one current identity, so a rename applies only to the current identity.
    /// </remarks>
    bool Rename(string likenessId, string name)
    {
        // A null name becomes empty and surrounding spaces are dropped, so " Ann " becomes "Ann",
        // while a name of only spaces becomes empty and returns false.
        var trimmed = name?.Trim() ?? string.Empty;
        var current = Current;
        if (trimmed.Length == 0 || current is null
            || !string.Equals(current.Id, likenessId, StringComparison.OrdinalIgnoreCase)
            || Names.Any(named => !string.Equals(named.Key, likenessId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(named.Value, trimmed, StringComparison.Ordinal)))
        {
            return false;
        }

        // The new name is applied by calling Adopt with it. Adopt binds to the Likeness presenting
        // the name, so a name another Likeness presents is refused above, and the rename holds only
        // when Adopt gave back this same identity.
        return string.Equals(Adopt(trimmed).Id, likenessId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Raised after a rename is stored.</summary>
    event EventHandler<LikenessRenamedEventArgs>? Renamed { add { } remove { } }

    /// <summary>
    /// The names the store keeps, by Likeness id. The default lists only the current identity, and
    /// only when it has a Name.
    /// </summary>
    IReadOnlyDictionary<string, string> Names
    {
        // A new case-insensitive dictionary is built on every read, so callers cannot change the
        // store through it. It holds one entry when Current has a non-empty Name and is empty
        // otherwise.
        get
        {
            var current = Current;
            return current is not null && !string.IsNullOrEmpty(current.Name)
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [current.Id] = current.Name }
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Select the Likeness <paramref name="likenessId"/> as the one the app is bound to now.
    /// </summary>
    /// <param name="likenessId">The Likeness to select.</param>
    bool Choose(string likenessId)
    {
        // The default holds one current identity, so a selectable choice is exactly Current.
        var current = Current;
        // Nothing is changed here: the result is true only when the id equals Current's id
        // ignoring case, and false when Current is null.
        return current is not null && string.Equals(current.Id, likenessId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The set-change notification, raised after <see cref="Current"/> names its result.
    /// </summary>
    event EventHandler<LikenessesChangedEventArgs>? LikenessesChanged { add { } remove { } }

    /// <summary>Raised before a change; subscribed handlers may Refuse.</summary>
    event EventHandler<LikenessChangingEventArgs>? LikenessChanging { add { } remove { } }

    /// <summary>
    /// Was <paramref name="likenessId"/> retired? The default keeps no record and answers false.
    /// </summary>
    bool WasRetired(string likenessId) => false;

    /// <summary>
    /// When <paramref name="likenessId"/> was created, or null when no such moment is known.
    /// </summary>
    DateTimeOffset? CreatedOf(string likenessId)
    {
        // DateTimeOffset.MinValue is treated as no known creation time, so an identity carrying it
        // yields null just like a non-matching id.
        var current = Current;
        return current is not null
            && string.Equals(current.Id, likenessId, StringComparison.OrdinalIgnoreCase)
            && current.CreatedUtc != DateTimeOffset.MinValue
            ? current.CreatedUtc
            : null;
    }
}
