/*
 * The fixed star field of the run's night, drawn once from a seeded generator so every run shows
 * the same sky: three layers of stars (faint to bright), a few glows per layer, and the stars of
 * the Milky Way band. Star X is a percentage of the width; star Y a percentage in which 61 lands on
 * the horizon (Way stars are percentages of the band's length and breadth). Tint is an ARGB colour.
 */
namespace DradeDor.Ceremony.Passage.Views;

internal static class RunSkyStars
{
    public sealed record Star(double X, double Y, double Radius, double Light, uint Tint);

    public sealed record Sky(
        IReadOnlyList<IReadOnlyList<Star>> Layers,
        IReadOnlyList<IReadOnlyList<Star>> Glows,
        IReadOnlyList<Star> Way);

    private const int Seed = 61;

    private static readonly uint[] Tints = [0xFFFFFFFF, 0xFFDCE6FF, 0xFFFFF1DC, 0xFFE8ECFF];

    public static Sky TheSky { get; } = Draw();

    private static Sky Draw()
    {
        var random = new Random(Seed);
        int[] counts = [140, 60, 18];
        double[] radii = [0.6, 0.9, 1.4];
        double[] lights = [0.45, 0.7, 0.95];
        var layers = new List<IReadOnlyList<Star>>();
        var glows = new List<IReadOnlyList<Star>>();
        for (var layer = 0; layer < counts.Length; layer++)
        {
            var stars = new List<Star>(counts[layer]);
            for (var i = 0; i < counts[layer]; i++)
            {
                stars.Add(new Star(
                    random.NextDouble() * 100,
                    random.NextDouble() * 60,
                    radii[layer] * (0.8 + random.NextDouble() * 0.4),
                    lights[layer] * (0.7 + random.NextDouble() * 0.3),
                    Tints[random.Next(Tints.Length)]));
            }
            layers.Add(stars);
            glows.Add(stars.Take(layer + 1).Select(s => s with { Radius = s.Radius * 6, Light = s.Light * 0.5 }).ToList());
        }

        var way = new List<Star>(120);
        for (var i = 0; i < 120; i++)
        {
            way.Add(new Star(
                random.NextDouble() * 44,
                20 + random.NextDouble() * 60,
                0.5 + random.NextDouble() * 0.6,
                0.3 + random.NextDouble() * 0.5,
                Tints[random.Next(Tints.Length)]));
        }
        return new Sky(layers, glows, way);
    }
}
