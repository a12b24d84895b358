namespace CPod.Formats.Tracks;

/// <summary>
/// The terrain-height keys of a version 6 track record: the world size in
/// cells, the height map, and the step and base its samples are scaled by.
///
/// <para>World cells are 256 or 512. A value the game would not accept is
/// reported through <see cref="BadKey"/>, the first offending key.</para>
/// </summary>
public sealed record TxvV6(
    int? FormatVersion,
    int WorldCells,
    string? HeightMap,
    int Step,
    int Base,
    bool AnyV6Key,
    bool HasStepOrBase,
    string? BadKey)
{
    public const string WorldCellsKey = "worldCells";
    public const string HeightMapKey  = "terrainHeightMap";
    public const string StepKey      = "terrainHeightStep";
    public const string BaseKey      = "terrainHeightBase";

    public static TxvV6 Read(TrackVersion record)
    {
        // Defaults apply when a key is absent: 256 cells, step 128, base 0.
        var cells = 256;
        int step = 128, @base = 0;
        string? bad = null, map = null;
        bool any = false, stepOrBase = false;

        // A key that is present counts toward AnyV6Key even when its value is rejected.
        if (record[WorldCellsKey] is { } rawCells)
        {
            any = true;
            // Only 256 or 512 is accepted. Anything else keeps 256 and is reported.
            if (WholeInt(rawCells) is 256 or 512) cells = WholeInt(rawCells)!.Value;
            else bad ??= WorldCellsKey;
        }

        if (record[HeightMapKey] is { } rawMap) { any = true; map = rawMap; }

        if (record[StepKey] is { } rawStep)
        {
            any = stepOrBase = true;
            // Step must be a power of two from 1 to 128, so 64 passes and 96 fails.
            if (WholeInt(rawStep) is { } s && s is >= 1 and <= 128 && (s & (s - 1)) == 0) step = s;
            else bad ??= StepKey;
        }

        if (record[BaseKey] is { } rawBase)
        {
            any = stepOrBase = true;
            // Base runs 0..32767.
            if (WholeInt(rawBase) is { } b && b is >= 0 and <= 32767) @base = b;
            else bad ??= BaseKey;
        }

        // A 512-cell world needs a height map to sample.
        if (bad == null && cells == 512 && string.IsNullOrEmpty(map)) bad = HeightMapKey;

        // BadKey holds the first failure in the order worldCells, step, base. The height-map check
        // runs only when none of those failed.
        return new TxvV6(record.FormatVersion, cells, map, step, @base, any, stepOrBase, bad);
    }

    /// <summary>
    /// Strict whole-number parse — no decimals like ".5", no hex like "0x4000",
    /// no trailing dot like "128.", nothing beyond ±1,000,000.
    /// </summary>
    private static int? WholeInt(string text)
    {
        if (text.Length == 0) return null;
        // A single leading sign is allowed.
        int i = text[0] is '+' or '-' ? 1 : 0;
        // A lone "+" or "-" is not a number.
        if (i == text.Length) return null;
        // Digits only, so " 12", "1e3" and "128." are rejected.
        for (; i < text.Length; i++) if (text[i] is < '0' or > '9') return null;
        // A digit string too long for a long fails TryParse, and the range check keeps the int
        // cast exact.
        if (!long.TryParse(text, out long n) || n is < -1_000_000L or > 1_000_000L) return null;
        return (int)n;
    }
}
