/*
 * Sorts face feature vectors into people greedily, in the order given. Each face is scaled to unit
 * length and joins the first existing group whose summed vector is close enough by cosine;
 * otherwise it starts a new group. A group's vector is the running sum of its members' unit
 * vectors, so earlier faces shape where later ones go, and reordering the input can change the
 * grouping. Groups come back in the order of their first face, each listing its indices in
 * ascending order.
 */
namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// The people across recordings, told apart by their face features in the order given.
/// </summary>
internal static class PeopleAcrossRecordings
{
    /// <summary>The least similarity for a face to join a group.</summary>
    private const double SameFaceThreshold = 0.363;

    /// <summary>
    /// Each group of the faces the way they are given, each group the index of the faces
    /// gathered in it.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<int>> Group(IReadOnlyList<IReadOnlyList<float>> features)
    {
        ArgumentNullException.ThrowIfNull(features);

        List<List<int>> groups = [];
        List<double[]> representatives = [];

        for (int index = 0; index < features.Count; index++)
        {
            var normalized = Unit(features[index]);
            // A missing or empty feature gets a group of its own with an empty representative,
            // which the length check below always skips, so no later face joins it.
            if (normalized is null)
            {
                groups.Add([index]);
                representatives.Add(Array.Empty<double>());
                continue;
            }

            var joined = false;
            for (var group = 0; group < representatives.Count; group++)
            {
                var representative = representatives[group];
                // Vectors of different lengths are never compared.
                if (representative.Length != normalized.Length)
                {
                    continue;
                }

                // Cosine of the face against the group's summed vector.
                var norm = Math.Sqrt(representative.Sum(value => value * value));
                double similarity = 0;
                for (var value = 0; value < normalized.Length; value++)
                {
                    similarity += (representative[value] / (norm == 0 ? 1 : norm)) * normalized[value];
                }
                // A face whose similarity to this group is 0.30 moves on to the next group; at
                // 0.40 it joins this one and the search stops.
                if (similarity < SameFaceThreshold)
                {
                    continue;
                }

                groups[group].Add(index);
                for (var value = 0; value < normalized.Length; value++)
                {
                    representative[value] += normalized[value];
                }
                joined = true;
                break;
            }

            if (!joined)
            {
                groups.Add([index]);
                representatives.Add((double[])normalized.Clone());
            }
        }

        return groups;
    }

    /// <summary>The vector scaled to unit length, or <see langword="null"/> when there is none.</summary>
    private static double[]? Unit(IReadOnlyList<float>? feature)
    {
        if (feature is null || feature.Count == 0)
        {
            return null;
        }

        double[] unit = new double[feature.Count];
        double length = 0;
        for (var value = 0; value < unit.Length; value++)
        {
            unit[value] = feature[value];
            length += unit[value] * unit[value];
        }

        length = Math.Sqrt(length);
        // An all-zero vector stays all zeros instead of being divided by zero. Its similarity to
        // every group is then 0, so it starts a group of its own.
        if (length > 0)
        {
            for (var value = 0; value < unit.Length; value++)
            {
                unit[value] /= length;
            }
        }

        return unit;
    }
}
