/*
 * One star of a likeness's constellation: its place in the unit square, its radius and its
 * twinkle phase (drawn after every position, so it is set once the star is placed).
 */
namespace DradeDor.Ceremony.Constellation;

public struct StarPoint(double x, double y, double radius)
{
    public double X { get; } = x;

    public double Y { get; } = y;

    public double Radius { get; } = radius;

    public double Phase { get; set; }
}
