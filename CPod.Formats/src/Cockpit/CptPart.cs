namespace CPod.Formats.Cockpit;

/// <summary>A point or direction in a .CPT, in game feet.</summary>
public readonly record struct CptVec(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
}

/// <summary>A cockpit part that moves: its model, turned about <paramref name="Axis"/> at
/// <paramref name="Pivot"/> by an angle its <paramref name="Values"/> give (a needle: offset and
/// degrees per unit; the wheel: degrees per degree of steering; the shifter: one angle per gear).</summary>
public sealed record CptPart(string Model, IReadOnlyList<double> Values, CptVec Axis, CptVec Pivot);
