/*
 * Why an update was refused: the index could not be read or is older than what is installed, the
 * offer was overtaken by a newer index, a package's hash is not the one the index signs, the
 * signature does not verify, or an install was asked for a release the gate never proved.
 */
namespace DradeDor.Update;

/// <summary>Why an update may not go ahead.</summary>
public enum UpdateRefusal
{
    IndexUnreadable,
    IndexOlderThanInstalled,
    OfferOvertaken,
    PackageHashMismatch,
    SignatureInvalid,
    NotProven,
}

/// <summary>Thrown where an update is refused; the install does not start.</summary>
public sealed class UpdateRefusedException(UpdateRefusal refusal, string? detail = null)
    : Exception(detail is null ? $"The update was refused: {refusal}." : $"The update was refused: {refusal}. {detail}")
{
    public UpdateRefusal Refusal { get; } = refusal;

    public string? Detail { get; } = detail;
}
