/*
 * One ceremony a likeness went through (the crown, the first-scene tick) and when it first did.
 */
using Calletec.Core.Lifecycle;

namespace DradeDor.Likeness;

public sealed record LikenessCeremonyRecord(string LikenessId, LikenessCeremony Ceremony, DateTimeOffset AtUtc);
