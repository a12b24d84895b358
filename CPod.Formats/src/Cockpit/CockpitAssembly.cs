using CPod.Formats.Models;

namespace CPod.Formats.Cockpit;

/// <summary>Where one piece of the instrument panel stands in a pose.</summary>
public sealed record CockpitPose(
    double Mph = 0,
    double Rpm = 0,
    /// <summary>The steering wheel's rotation, in degrees (−: left).</summary>
    double Steering = 0,
    /// <summary>0-based gear; 5 = 6th (Corvette) / neutral (Viper).</summary>
    int Gear = 2)
{
    /// <summary>
    /// All readings zero, and gear index 2.
    /// </summary>
    public static readonly CockpitPose Rest = new();
}

/// <summary>What one part of the assembled cockpit is, and whether it is a
/// real model or the game's own flat square.</summary>
public sealed record CockpitPiece(
    string Role,
    string Model,
    /// <summary>The file that supplied the geometry, or null when the part is
    /// not modelled in this .CPT (the game draws a flat square for it too).</summary>
    string? Source,
    bool Drawn,
    /// <summary>Why a part is not drawn, or what a lit part means.</summary>
    string Note);

/// <summary>
/// A vehicle's interior, assembled the way the game draws it: the default
/// instrument panel with every modelled part moved into place, the needles
/// turned to the pose and the lamps lit.
/// </summary>
/// <remarks>
/// The game's own cockpit model README is explicit that this is how it is
/// put together:
/// <blockquote>If your panel uses the default needle models, it will draw the
/// default needle instead. If your cockpit .cpt is missing a default component
/// model referenced in the .cpt file, it will draw a flat square in its place.
/// The default shift light and tachometer diamond are not .mod files.</blockquote>
/// Most Corvette panels ship no drawable geometry of their own, so for those
/// this <i>is</i> what a cockpit is.
/// </remarks>
public sealed class CockpitAssembly
{
    public CockpitAssembly() { }

    /// <summary>Game feet are 256 engine units; a .MOD counts in units.</summary>
    public const double UnitsPerFoot = 256.0;

    /// <summary>The assembled model, in the coordinates the game draws it in
    /// (eye height already added). Frame the camera with it as the game would.</summary>
    public required BinModel Model { get; init; }

    /// <summary>Every part the game places, whether drawn or not -- which is
    /// what the editor needs in order to show what is missing and why.</summary>
    public required IReadOnlyList<CockpitPiece> Pieces { get; init; }

    /// <summary>Where the driver's eye ends up, in the same coordinates as the
    /// model -- the .CPT's own eye, cleared by the vehicle class when there is
    /// no drawn hood. Set the camera inside the car with it.</summary>
    public required (double X, double Y, double Z) Eye { get; init; }

    /// <summary>How many parts in this cockpit have no source file of
    /// their own.</summary>
    public int Missing => Pieces.Count(p => p.Source is null);

    /// <summary>Assemble a vehicle's interior.</summary>
    /// <param name="read">Reads a .MOD from the game's own VFS by its bare
    /// name, returning its bytes and the name it resolved to; one failure to
    /// find a model must not stop the rest of the panel being built.</param>
    public static CockpitAssembly Build(CptLayout layout,
        Func<string, (byte[] Bytes, string Resolved)?> read, CockpitPose? pose = null)
    {
        pose ??= CockpitPose.Rest;
        var merged = new BinModel();
        var pieces = new List<CockpitPiece>();
        // Case-insensitive, so one file named in several slots loads once. Failures are cached too
        // and are never retried.
        var cache = new Dictionary<string, (BinModel? Model, string? Source, string? Problem)>(
            StringComparer.OrdinalIgnoreCase);

        static Vec3 Identity(Vec3 v) => v;

        // ---- loading, remembering the first time each file is wanted ----
        (BinModel? Model, string? Source, string? Problem) Resolve(string name)
        {
            if (cache.TryGetValue(name, out var hit)) return hit;
            try
            {
                var raw = read(name);
                // A null read means not found.
                if (raw is null) return cache[name] = (null, null, null);
                var m = BinModel.Parse(raw.Value.Bytes);
                // A model with no faces is not one, and is not counted as drawn.
                var r = m.Faces.Count > 0 ? (m, raw.Value.Resolved, (string?)null)
                                          : (null, raw.Value.Resolved, "has no faces");
                return cache[name] = r;
            }
            catch (Exception ex) { return cache[name] = (null, null, ex.Message); }
        }

        void Add(string role, string model, Func<Vec3, Vec3> transform,
                 bool drawn, string? note = null)
        {
            var (part, source, problem) = Resolve(model);
            if (part is null)
            {
                // Say *why*: the game falls back to its own part, and others
                // fail on the file itself.
                string why = problem ?? (source is null
                    ? "not found; the game uses the default cockpit's part instead"
                    : "could not be read");
                // Every failure records no source, so Missing counts it.
                pieces.Add(new CockpitPiece(role, model, problem is null ? source : null, false, why));
                return;
            }
            // Undrawn parts, such as unlit lamps, are still loaded and listed, but are not merged
            // into the model.
            if (drawn) Append(merged, part, transform);
            pieces.Add(new CockpitPiece(role, model, source, drawn, note));
        }

        // ---- the frame ----
        if (layout.Cab is { } cab)
            Add("cab", cab, Identity, true);

        // ---- the parts that move ----
        if (layout.Speedo is { } speedo)
            Add("speedometer needle", speedo.Model,
                PartTransform(speedo, speedo.Values[0] + pose.Mph * speedo.Values[1]),
                drawn: true, note: $"at {pose.Mph:0} mph");
        // Angle is the offset plus the reading times the degrees per unit. For example, Values
        // {-120, 2} at 60 gives 0°. Needle Values need at least two entries.
        if (layout.Tach is { } tach)
            Add("tachometer needle", tach.Model,
                PartTransform(tach, tach.Values[0] + pose.Rpm * tach.Values[1]),
                drawn: true, note: $"at {pose.Rpm:0} rpm");
        if (layout.Wheel is { } wheel)
            Add("steering wheel", wheel.Model,
                PartTransform(wheel, pose.Steering * wheel.Values[0]),
                drawn: true);

        // Clamped so an out-of-range gear cannot index past the six lamps or the shifter's six
        // Values. For example, 9 becomes 5.
        int gear = Math.Clamp(pose.Gear, 0, 5);
        if (layout.Shifter is { } shifter)
            Add("gear lever", shifter.Model,
                PartTransform(shifter, shifter.Values[gear]),
                drawn: true, note: $"in {CptLayout.Gears[gear]}");

        // ---- the gear lamps and the shift light ----
        for (int i = 0; i < 6; i++)
            if (layout.GearLamps[i] is { } lamp)
            {
                // Slots without a model are listed with "the .CPT" as their source, so they do not
                // count as Missing.
                var slot = $"gear lamp {CptLayout.Gears[i]}";
                if (lamp.Model is { } lampModel)
                    Add(slot, lampModel, Identity, drawn: i == gear,
                        note: i == gear ? "lit" : "unlit");
                else
                    // Nothing to draw, and nothing to load: the game draws
                    // a flat square in the slot.
                    pieces.Add(new CockpitPiece(slot, "(flat square)", "the .CPT", false,
                        "drawn by the game as a flat square, not a model"));
            }

        // The shift light comes on above its rpm threshold; a still life has
        // one pose, so it is either on or off.
        if (layout.ShiftLight is { } shiftLight)
        {
            // Falls back to 6500 rpm when the layout names no threshold. The light is on only
            // strictly above it.
            var level = layout.ShiftRpm ?? 6500;
            bool lit = pose.Rpm > level;
            if (shiftLight.Model is { } shiftModel)
                Add("shift light", shiftModel, Identity, drawn: lit,
                    note: lit ? "lit" : $"unlit below {level:0} rpm");
            else
                pieces.Add(new CockpitPiece("shift light", "(flat square)", "the .CPT", false,
                    "drawn by the game as a flat square, not a model"));
        }

        // Feet become engine units. For example, 3.5 ft becomes 896.
        var eye = layout.EffectiveEye;
        return new CockpitAssembly
        {
            Model = merged,
            Pieces = pieces,
            Eye = (eye.X * UnitsPerFoot, eye.Y * UnitsPerFoot, eye.Z * UnitsPerFoot),
        };
    }

    // ---------------------------------------------------------------- transforms

    /// <summary>
    /// A piece turned about its axis and moved to its pivot (game feet ->
    /// engine units).
    /// </summary>
    public static Func<Vec3, Vec3> PartTransform(CptPart part, double degrees)
    {
        // Rotates about the origin first, then moves to the pivot. Coordinates are rounded to
        // whole engine units.
        var m = AxisMatrix(part.Axis, degrees);
        double px = part.Pivot.X * UnitsPerFoot, py = part.Pivot.Y * UnitsPerFoot, pz = part.Pivot.Z * UnitsPerFoot;
        return v => new Vec3(
            (int)Math.Round(m[0] * v.X + m[1] * v.Y + m[2] * v.Z + px),
            (int)Math.Round(m[3] * v.X + m[4] * v.Y + m[5] * v.Z + py),
            (int)Math.Round(m[6] * v.X + m[7] * v.Y + m[8] * v.Z + pz));
    }

    /// <summary>
    /// The rotation about an arbitrary axis -- the rotation matrix about a
    /// unit axis, as an axis-angle product (Rodrigues). Unit-normalised here
    /// because the .CPT's axis components are whatever its authors typed.
    /// </summary>
    public static double[] AxisMatrix(CptVec axis, double degrees)
    {
        double len = axis.Length;
        // A zero axis has no rotation to give, and an angle that is huge or
        // not a number must not reach the trig.
        if (!(len > 1e-6) || !(Math.Abs(degrees) <= 1e6)) return new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        double x = axis.X / len, y = axis.Y / len, z = axis.Z / len;
        // Reduced to [-180, 180] before radians. For example, 370 becomes 10.
        double t = Math.IEEERemainder(degrees, 360d) * Math.PI / 180d;
        double s = Math.Sin(t), c = Math.Cos(t), o = 1 - c;
        return new[]
        {
            c + o * x * x,     s * z + o * x * y, -s * y + o * x * z,
            -s * z + o * x * y, c + o * y * y,     s * x + o * y * z,
             s * y + o * x * z, -s * x + o * y * z, c + o * z * z,
        };
    }

    private static void Append(BinModel into, BinModel part, Func<Vec3, Vec3> transform)
    {
        // Part indices shift past the vertices already merged. For example, with 120 present, a
        // part's index 0 becomes 120.
        int offset = into.Vertices.Count;
        foreach (var v in part.Vertices) into.Vertices.Add(transform(v));
        foreach (var f in part.Faces)
            into.Faces.Add(new BinFace
            {
                Op = f.Op, A = f.A, B = f.B, C = f.C, D = f.D,
                Indices = f.Indices.Select(i => i + offset).ToArray(),
                TexCoords = f.TexCoords, TextureName = f.TextureName,
            });
        // Duplicate texture names are skipped without regard to case.
        foreach (var t in part.TextureNames)
            if (!into.TextureNames.Contains(t, StringComparer.OrdinalIgnoreCase))
                into.TextureNames.Add(t);
    }
}
