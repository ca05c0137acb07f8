/*
 * The small values the likeness store and registry speak in: who a likeness is (id, name, when it
 * was made), which parts it has, how far each part and the whole likeness have got, and what a
 * change to the set of likenesses did.
 */
namespace DradeDor.Likeness;

/// <summary>One likeness as the app is bound to it: its stable id, the name it presents and when it was begun.</summary>
public sealed record LikenessIdentity(string Id, string Name, DateTimeOffset CreatedUtc);

/// <summary>The parts a likeness can have.</summary>
[Flags]
public enum LikenessParts
{
	None = 0,
	Pictures = 1,
	Voice = 2,
	All = Pictures | Voice,
}

/// <summary>Where one part of a likeness has got to.</summary>
public enum LikenessPartState
{
	None,
	Training,
	Ready,
}

/// <summary>How far a whole likeness has got.</summary>
public enum LikenessProgress
{
	Empty,
	Training,
	Ready,
	Trained,
}

/// <summary>What an operation on the set of likenesses did.</summary>
public enum LikenessChange
{
	Started,
	Selected,
	PartsChanged,
	Forgotten,
}
