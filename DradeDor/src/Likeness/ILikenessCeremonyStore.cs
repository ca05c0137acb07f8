/*
 * Which ceremonies each likeness has been through. FileLikenessCeremonyStore is the implementation.
 */
using Calletec.Core.Lifecycle;

namespace DradeDor.Likeness;

public interface ILikenessCeremonyStore
{
    /// <summary>The ceremonies kept for <paramref name="likenessId"/>, oldest first.</summary>
    IReadOnlyList<LikenessCeremonyRecord> Of(string likenessId);

    /// <summary>Keeps the first time <paramref name="likenessId"/> went through <paramref name="ceremony"/>.</summary>
    void Record(string likenessId, LikenessCeremony ceremony);
}
