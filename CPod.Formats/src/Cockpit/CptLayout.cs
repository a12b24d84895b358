using System.Globalization;
using System.Text;

namespace CPod.Formats.Cockpit;

/// <summary>
/// A .CPT: where a vehicle's 3D cockpit parts stand. The file is Latin-1 text, one entry per line:
/// a keyword (any case) and its fields, split by spaces, tabs or commas. Blank lines and lines
/// starting with ';' are skipped. Distances are game feet, angles degrees, models bare MODELS\ names.
/// <code>
/// cab        TRUCK_CP.BIN
/// speedo     TRUCK_CPN1.BIN  px py pz  ax ay az  offset degreesPerMph
/// tach       TRUCK_CPN2.BIN  px py pz  ax ay az  offset degreesPerRpm
/// wheel      TRUCK_CPW.BIN   px py pz  ax ay az  degreesPerSteeringDegree
/// shifter    TRUCK_CPS.BIN   px py pz  ax ay az  P R N 1 2 3 (one angle per gear)
/// lamp       N TRUCK_CPLN.BIN    (one line per gear; no model: a flat square)
/// shiftlight TRUCK_CPLS.BIN      (no model: a flat square)
/// shiftrpm   6500
/// eye        x y z
/// fov        degrees
/// mirror     cx cy cz width height
/// </code>
/// </summary>
public sealed class CptLayout
{
    /// <summary>A lamp slot; a null <paramref name="Model"/> is drawn by the game as a flat square.</summary>
    public sealed record Lamp(string? Model);

    /// <summary>The six gear slots, in lamp and shifter order.</summary>
    public static IReadOnlyList<string> Gears { get; } = ["P", "R", "N", "1", "2", "3"];

    /// <summary>The eye when the layout gives none: 3.5 ft above the cab's origin.</summary>
    private static readonly CptVec DefaultEye = new(0, 3.5, 0);

    private readonly List<string> _problems = [];
    private readonly Lamp?[] _lamps = new Lamp?[6];

    public string? Cab { get; private set; }
    public CptPart? Speedo { get; private set; }
    public CptPart? Tach { get; private set; }
    public CptPart? Wheel { get; private set; }
    public CptPart? Shifter { get; private set; }
    public IReadOnlyList<Lamp?> GearLamps => _lamps;
    public Lamp? ShiftLight { get; private set; }
    /// <summary>The rpm above which the shift light comes on; null when absent (the game uses 6500).</summary>
    public double? ShiftRpm { get; private set; }
    public CptVec? Eye { get; private set; }
    public CptVec EffectiveEye => Eye ?? DefaultEye;
    /// <summary>The field of view in degrees, or null when the layout gives none.</summary>
    public double? Fov { get; private set; }
    public (CptVec Centre, double W, double H)? Mirror { get; private set; }

    /// <summary>What is wrong with the file: lines that were ignored, and a missing cab.</summary>
    public IReadOnlyList<string> Problems => _problems;

    /// <summary>False when the game would not use the cockpit: it names no cab.</summary>
    public bool Usable => Cab is not null;

    public static CptLayout Parse(byte[] data)
    {
        var layout = new CptLayout();
        var lines = Encoding.Latin1.GetString(data).Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            var f = lines[n].Split([' ', '\t', ',', '\r'], StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith(";")) continue;
            if (layout.Read(f) is { } problem)
                layout._problems.Add($"Line {n + 1}: {f[0]} {problem}; ignored.");
        }
        if (layout.Cab is null) layout._problems.Insert(0, "It names no cab model.");
        return layout;
    }

    /// <summary>Every model the layout names, with its role, as the game looks it up.</summary>
    public IEnumerable<(string Role, string Model)> Models()
    {
        if (Cab is { } cab) yield return ("cab", cab);
        if (Speedo is { } speedo) yield return ("speedometer needle", speedo.Model);
        if (Tach is { } tach) yield return ("tachometer needle", tach.Model);
        if (Wheel is { } wheel) yield return ("steering wheel", wheel.Model);
        if (Shifter is { } shifter) yield return ("gear lever", shifter.Model);
        for (int i = 0; i < 6; i++)
            if (_lamps[i]?.Model is { } lamp) yield return ($"gear lamp {Gears[i]}", lamp);
        if (ShiftLight?.Model is { } light) yield return ("shift light", light);
    }

    // One line; the reason it was ignored, or null.
    private string? Read(string[] f)
    {
        string? model = f.Length > 1 ? f[1] : null;
        var numbers = Numbers(f, 1);
        switch (f[0].ToLowerInvariant())
        {
            case "cab":
                if (model is null) return "names no model";
                Cab = model;
                return null;
            case "speedo": return Part(f, 2, p => Speedo = p);
            case "tach": return Part(f, 2, p => Tach = p);
            case "wheel": return Part(f, 1, p => Wheel = p);
            case "shifter": return Part(f, 6, p => Shifter = p);
            case "lamp":
                int gear = Gears.ToList().FindIndex(g => g.Equals(model, StringComparison.OrdinalIgnoreCase));
                if (gear < 0) return "names no gear of " + string.Join(" ", Gears);
                _lamps[gear] = new Lamp(f.Length > 2 ? f[2] : null);
                return null;
            case "shiftlight":
                ShiftLight = new Lamp(model);
                return null;
            case "shiftrpm":
                if (numbers is not [var rpm]) return "needs one number";
                ShiftRpm = rpm;
                return null;
            case "eye":
                if (numbers is not [var x, var y, var z]) return "needs three numbers";
                Eye = new CptVec(x, y, z);
                return null;
            case "fov":
                if (numbers is not [var fov]) return "needs one number";
                Fov = fov;
                return null;
            case "mirror":
                if (numbers is not [var cx, var cy, var cz, var w, var h]) return "needs five numbers";
                Mirror = (new CptVec(cx, cy, cz), w, h);
                return null;
            default:
                return "is not a cockpit entry";
        }
    }

    // A moving part: model, pivot, axis, then exactly the values it needs.
    private static string? Part(string[] f, int values, Action<CptPart> set)
    {
        if (f.Length < 2 || Numbers(f, 2) is not { } v || v.Length != 6 + values)
            return $"needs a model, a pivot, an axis and {values} value(s)";
        set(new CptPart(f[1], v.Skip(6).ToArray(), new CptVec(v[3], v[4], v[5]), new CptVec(v[0], v[1], v[2])));
        return null;
    }

    // The fields from one index on as numbers, or null when one is not a number.
    private static double[]? Numbers(string[] f, int from)
    {
        var result = new double[Math.Max(0, f.Length - from)];
        for (int i = 0; i < result.Length; i++)
            if (!double.TryParse(f[from + i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]))
                return null;
        return result;
    }
}
