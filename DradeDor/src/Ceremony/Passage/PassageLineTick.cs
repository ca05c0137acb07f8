/*
 * A tick on the passage line: its position and size flag.
 */
namespace DradeDor.Ceremony.Passage;

public sealed record PassageLineTick(
    double At,
    bool Small);
