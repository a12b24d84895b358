using System.Globalization;
using System.Text;

namespace CPod.Formats.Tracks;

/// <summary>
///     A track's *.sit — the ASCII file of race parameters that rides in that
///     track's own .pod.
///     <para>
///         It is parsed for the track's labelled fields, the race type, the
///         course polyline, the checkpoint gates and the file's section names.
///     </para>
/// </summary>
public sealed class SitFile
{
    private readonly List<CourseLeg> _course = [];
    private readonly List<Point3> _checkpoints = [];
    private readonly List<(string Name, int Line)> _sections = [];

    /// <summary>The file exactly as read — line by line, so <see cref="ToBytes" /> reproduces it.</summary>
    private readonly List<string> _lines = [];

    /// <summary>
    ///     Max checkpoints the engine will accept. Over it, the load rejects
    ///     the track ("Too many checkpoints on this sit").
    /// </summary>
    public const int EngineMaxCheckpoints = 100;

    /// <summary>
    ///     The retail MTM2 and CP3 checkpoint cap. A track over it still loads
    ///     in this engine, so this check is opt-in.
    /// </summary>
    public const int RetailMaxCheckpoints = 20;

    /// <summary>Every line of the file, in order.</summary>
    public IReadOnlyList<string> Lines => _lines;

    /// <summary>The first line of the file: the stem of the level file that holds the terrain.</summary>
    public string? LevelFile { get; private set; }

    /// <summary>Display name.</summary>
    public string? TrackName { get; private set; }

    /// <summary>Geography label.</summary>
    public string? Locale { get; private set; }

    public string? Coordinates { get; private set; }
    public string? LogoBmp { get; private set; }
    public string? MapBmp { get; private set; }
    public string? FlyByAvi { get; private set; }
    public string? AnnouncerWav { get; private set; }
    public string? DescriptionTxt { get; private set; }

    /// <summary>The race-type field; <see cref="RaceType.Unknown" /> when absent or not a known value.</summary>
    public RaceType RaceType { get; private set; } = RaceType.Unknown;

    /// <summary>Index of the line holding the race-type value, or -1.</summary>
    public int RaceTypeLineIndex { get; private set; } = -1;

    /// <summary>Index of the race-type label line ("Race" / "[ST]"), or -1.</summary>
    public int RaceTypeLabelIndex { get; private set; } = -1;

    /// <summary>Declared number of course segments, or -1 if absent.</summary>
    public int CourseSegments { get; private set; } = -1;

    /// <summary>Index of the line holding the course count and direction, or -1.</summary>
    public int CourseCountLineIndex { get; private set; } = -1;

    /// <summary>The count on the row after the "Boxes" section header, or -1 if absent.</summary>
    public int BoxCount { get; private set; } = -1;

    /// <summary>
    ///     Small-tires flag. It lives in the race-type LABEL ("[ST]" in place
    ///     of "Race"). Parsed from the label; <see cref="SetSmallTires" /> edits it.
    /// </summary>
    public bool IsSmallTires { get; private set; }

    /// <summary>Course direction value from the course count row, or -1 if absent.</summary>
    public int CourseDirection { get; private set; } = -1;

    /// <summary>
    ///     The track's course polyline: start→end waypoint pairs in file
    ///     order, bounded by the declared segment count.
    /// </summary>
    public IReadOnlyList<CourseLeg> Course => _course;

    /// <summary>Checkpoint gate positions.</summary>
    public IReadOnlyList<Point3> Checkpoints => _checkpoints;

    /// <summary>How many checkpoint gates were read from the Boxes section.</summary>
    public int CheckpointCount => _checkpoints.Count;

    /// <summary>
    ///     The checkpoint-count verdict, or null when the count is in bounds.
    ///     The engine fails at load past <see cref="EngineMaxCheckpoints" />;
    ///     with <paramref name="checkRetail" />, past <see cref="RetailMaxCheckpoints" />
    ///     is reported too.
    /// </summary>
    public string? CheckpointWarning(bool checkRetail)
    {
        // The engine limit is checked first, so it wins over the retail message. Exactly 100
        // passes.
        if (CheckpointCount > EngineMaxCheckpoints)
            return $"{CheckpointCount} checkpoints: the engine holds {EngineMaxCheckpoints} " +
                   "and exits at load (\"Too many checkpoints on this sit\")";
        // This fires for 21 to 100 gates, and only when checkRetail is set.
        if (checkRetail && CheckpointCount > RetailMaxCheckpoints)
            return $"{CheckpointCount} checkpoints: fine in this engine, but retail MTM2 and CP3 " +
                   $"stop at {RetailMaxCheckpoints}";
        return null;
    }

    /// <summary>
    ///     Every "*** NAME ***" section the file declares, in order, with the
    ///     line it starts on.
    /// </summary>
    public IReadOnlyList<(string Name, int Line)> Sections => _sections;

    // ------------------------------------------ parsing

    public static SitFile Parse(string text)
    {
        SitFile sit = new();
        // CRLF is folded to LF before splitting, so each entry holds no line break. A lone CR
        // stays in the line text. A final line break leaves an empty last entry, so "a\r\nb\r\n"
        // comes back from ToText with its trailing CRLF.
        sit._lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));

        if (sit._lines.Count > 0)
            sit.LevelFile = sit._lines[0].Trim();

        // Every line from 1 up to the last but one is tried as a label, with the next line as its
        // value. When a label appears twice, the later one wins.
        for (int i = 1; i < sit._lines.Count - 1; i++)
        {
            // Normalize drops leading '!', '@' and '*' and lowercases, so "!Race Track Name"
            // matches "race track name".
            string label = Normalize(sit._lines[i]);
            string value = sit._lines[i + 1].Trim();
            switch (label)
            {
                case "race track name":
                    sit.TrackName = value;
                    break;
                case "race track locale":
                    sit.Locale = value;
                    break;
                // Both spellings are accepted, including the misspelt one.
                case "track longtitude, latitude":
                case "track longitude, latitude":
                    sit.Coordinates = value;
                    break;
                case "track logo .bmp file":
                    sit.LogoBmp = value;
                    break;
                case "track map .bmp file":
                    sit.MapBmp = value;
                    break;
                case "track fly-by .avi file":
                    sit.FlyByAvi = value;
                    break;
                case "track announcer .wav file":
                    sit.AnnouncerWav = value;
                    break;
                case "track description .txt file":
                    sit.DescriptionTxt = value;
                    break;
                case "track race type":
                case "track [st] type": // the small-tire label variant
                    sit.RaceTypeLabelIndex = i;
                    sit.RaceTypeLineIndex = i + 1;
                    // The label, not the value, carries the small-tire flag. SetSmallTires swaps
                    // the label to this variant, so a re-parse reads the flag back.
                    sit.IsSmallTires = label == "track [st] type";
                    // The value must be an integer that is a defined RaceType member; "7x" or an
                    // undefined number gives Unknown.
                    sit.RaceType = int.TryParse(value, out int t) && Enum.IsDefined(typeof(RaceType), t)
                        ? (RaceType)t
                        : RaceType.Unknown;
                    break;
            }
        }

        // This runs after the label pass and reads the same _lines.
        sit.ReadSections();
        return sit;
    }

    private void ReadSections()
    {
        for (int i = 0; i < _lines.Count; i++)
        {
            string row = _lines[i].Trim();
            // "*** Boxes ***" is recorded as ("Boxes", i). The name is the trimmed text between
            // the markers.
            if (row.StartsWith("*** ") && row.EndsWith(" ***"))
                _sections.Add((row[4..^4].Trim(), i));

            // This is an exact, case-sensitive match. A value row of "12,1" gives 12 segments in
            // direction 1. If the count does not parse, CourseCountLineIndex stays -1 and
            // ReadCourse reads nothing, though the direction may still be set.
            if (row == "c1Count,course_direction" && i + 1 < _lines.Count)
            {
                string[] parts = _lines[i + 1].Split(',');
                if (parts.Length >= 1 && int.TryParse(parts[0].Trim(), out int count))
                {
                    CourseSegments = count;
                    CourseCountLineIndex = i + 1;
                }

                if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out int direction))
                    CourseDirection = direction;
            }
        }

        // Only the first Boxes section counts. Its first row is the object count, and its gates
        // are read up to the next section header.
        foreach ((string name, int line) in _sections)
        {
            if (!name.Equals("Boxes", StringComparison.OrdinalIgnoreCase))
                continue;

            if (line + 1 < _lines.Count && int.TryParse(_lines[line + 1].Trim(), out int boxes))
                BoxCount = boxes;

            ReadCheckpoints(line + 1, NextSectionAfter(line));
            break;
        }

        ReadCourse();
    }

    /// <summary>
    /// _sections is in ascending line order, so the first later entry is the next section. The file
    /// end stands in when there is none.
    /// </summary>
    private int NextSectionAfter(int line)
    {
        foreach ((string _, int section) in _sections)
            if (section > line) return section;
        return _lines.Count;
    }

    /// <summary>
    ///     Pair up the course polyline waypoints: `cstart` = segment start,
    ///     `cend` = segment end, each followed by its point row.
    /// </summary>
    private void ReadCourse()
    {
        // No legs are read without a parsed count row or with a count of 0 or below.
        if (CourseCountLineIndex < 0 || CourseSegments <= 0)
            return;

        // Bound to the declared count: pairs past it are not read.
        Point3? pending = null;
        // The bound stops one line early so the point row after a marker always exists. The scan
        // is not limited to a section.
        for (int i = CourseCountLineIndex + 1; i < _lines.Count - 1 && _course.Count < CourseSegments; i++)
        {
            string row = _lines[i].Trim();
            // A later cstart replaces an unpaired one. A cstart with an unparsable point clears
            // pending. A cend with no pending start or a bad point is skipped and leaves pending
            // as it was.
            if (row.Equals("cstart", StringComparison.OrdinalIgnoreCase))
                pending = ParsePoint(_lines[i + 1]);
            else if (row.Equals("cend", StringComparison.OrdinalIgnoreCase) && pending is { } start
                                       && ParsePoint(_lines[i + 1]) is { } end)
            {
                _course.Add(new CourseLeg(start, end));
                pending = null;
            }
        }
    }

    /// <summary>
    ///     Checkpoint gates are the ipos triples whose !type row leads with 6.
    ///     Other !type values are excluded.
    /// </summary>
    private void ReadCheckpoints(int from, int to)
    {
        Point3? ipos = null;
        // The loop ends one line early so _lines[i + 1] stays in range.
        for (int i = from; i < Math.Min(to, _lines.Count) - 1; i++)
        {
            string row = _lines[i].Trim();
            if (row.Equals("ipos", StringComparison.OrdinalIgnoreCase))
            {
                ipos = ParsePoint(_lines[i + 1]);
            }
            else if (row.StartsWith("!type", StringComparison.OrdinalIgnoreCase))
            {
                string[] types = _lines[i + 1].Split(',');
                if (ipos is Point3 point && types.Length > 0
                                         && int.TryParse(types[0].Trim(), out int t) && t == 6)
                    _checkpoints.Add(point);
                // The reset after every !type means an ipos pairs only with the next !type row,
                // whatever its value.
                ipos = null;
            }
        }
    }

    /// <summary>
    /// At least three comma fields are needed, and extra fields are ignored. The invariant culture
    /// makes "10.5, -2, 300" parse as (10.5, -2, 300) under any locale.
    /// </summary>
    private static Point3? ParsePoint(string line)
    {
        string[] parts = line.Split(',');
        return parts.Length >= 3
               && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
               && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
               && double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double z)
            ? new Point3(x, y, z)
            : null;
    }

    /// <summary>
    /// ASCII decoding turns every byte above 0x7F into '?', and ToBytes writes that '?' back, so
    /// such bytes do not survive a round trip.
    /// </summary>
    public static SitFile Parse(byte[] bytes) => Parse(Encoding.ASCII.GetString(bytes));

    /// <summary>Lowercased, with the prefix sigils some files use removed.</summary>
    private static string Normalize(string label) =>
        label.Trim().TrimStart('!', '@', '*').Trim().ToLowerInvariant();

    // ------------------------------------------ editing

    /// <summary>
    ///     Set the race type in place, on the race-type value line. False when
    ///     the file has no race-type line.
    /// </summary>
    public bool SetRaceType(RaceType type)
    {
        if (RaceTypeLineIndex < 0 || RaceTypeLineIndex >= _lines.Count)
            return false;
        // The whole line is replaced by the bare integer, so any other text on it is dropped.
        _lines[RaceTypeLineIndex] = ((int)type).ToString();
        RaceType = type;
        return true;
    }

    /// <summary>
    ///     Set the small-tires ([ST]) flag: swaps the label's "Race"/"[ST]"
    ///     words on the race-type row. Equal width — no other byte of the file
    ///     moves. False when the file has no race-type label or the state is
    ///     unchanged.
    /// </summary>
    public bool SetSmallTires(bool small)
    {
        if (RaceTypeLabelIndex < 0 || RaceTypeLabelIndex >= _lines.Count)
            return false;
        if (small == IsSmallTires)
            return false;

        string line = _lines[RaceTypeLabelIndex];
        string from = small ? "Race" : "[ST]";
        string to = small ? "[ST]" : "Race";
        // The search is caseless and takes the first occurrence. "Track Race Type" becomes "Track
        // [ST] Type". Both words are four characters, so the line length is unchanged.
        int at = line.IndexOf(from, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return false;

        // Text around the swapped word is kept as it was.
        _lines[RaceTypeLabelIndex] = line[..at] + to + line[(at + from.Length)..];
        IsSmallTires = small;
        return true;
    }

    /// <summary>The whole file as text, lines joined with CRLF.</summary>
    public string ToText() => string.Join("\r\n", _lines);

    /// <summary>The file as ASCII bytes, what goes back into the pod entry's payload.</summary>
    public byte[] ToBytes() => Encoding.ASCII.GetBytes(ToText());

    /// <summary>Human-readable lines for the inspector panel.</summary>
    public IEnumerable<(string Label, string Value)> Summary()
    {
        if (TrackName is { Length: > 0 }) yield return ("Track", TrackName);
        if (Locale is { Length: > 0 }) yield return ("Locale", Locale);
        yield return ("Race type", (RaceType == RaceType.Unknown ? "unknown" : RaceType.ToString())
                                   + (IsSmallTires ? "  [ST] small tires" : ""));
        if (CourseSegments >= 0) yield return ("Segments", CourseSegments.ToString());
        // The row is shown only when the Boxes count row parsed, though CheckpointCount comes from
        // the gate scan.
        if (BoxCount >= 0) yield return ("Checkpoints", CheckpointCount.ToString());
        // "N0" uses the current culture's group separator, e.g. 12345 → "12,345" under en-US.
        if (BoxCount >= 0) yield return ("Objects", BoxCount.ToString("N0"));
        if (LevelFile is { Length: > 0 }) yield return ("Level", LevelFile);
        if (LogoBmp is { Length: > 0 }) yield return ("Logo", LogoBmp);
        if (MapBmp is { Length: > 0 }) yield return ("Map", MapBmp);
        if (Coordinates is { Length: > 0 }) yield return ("Coordinates", Coordinates);
        if (AnnouncerWav is { Length: > 0 }) yield return ("Announcer", AnnouncerWav);
        if (DescriptionTxt is { Length: > 0 }) yield return ("Description", DescriptionTxt);
    }

    /// <summary>A labelled row in the .sit.</summary>
    public sealed record Field(string Label, string Value, int LineIndex);

    public readonly record struct Point3(double X, double Y, double Z);

    /// <summary>A polyline segment: start point to end point.</summary>
    public readonly record struct CourseLeg(Point3 Start, Point3 End);
}
