using CPod.Formats.Pod;

namespace CPod.Formats.Tracks;

/// <summary>One world format v6 problem with a track.</summary>
/// <param name="Track">the track's situation file</param>
/// <param name="Where">the entry the problem sits in</param>
/// <param name="Refused">the engine refuses the track, rather than loading it otherwise than meant</param>
public sealed record WorldV6Finding(string Track, string Where, WorldV6Issue Issue, string Detail, bool Refused);

/// <summary>
/// Sets each enabled track's world v6 keys (<see cref="TxvV6"/>) against its situation file,
/// its level and the height map it names.
/// </summary>
public static class WorldV6Check
{
    /// <summary>The formatVersion a record must declare for its world v6 keys to be read.</summary>
    public const int FormatVersion = 6;

    public static List<WorldV6Finding> Inspect(PodArchive archive)
    {
        var findings = new List<WorldV6Finding>();
        var levels = new List<(string Track, string? Level, bool V6)>();
        foreach (PodEntry e in archive.Entries.Where(e => PodContents.IsTrackPath(e.Path) && !PodContents.IsDisabledPath(e.Path)))
        {
            string where = TrackVersion.PathForTrack(e.Path);
            TxvV6? v6 = archive.Find(where) is { } record ? TxvV6.Read(TrackVersion.Parse(archive.Read(record))) : null;
            bool declared = v6?.FormatVersion == FormatVersion, si3 = PodContents.IsV6TrackPath(e.Path);
            levels.Add((e.Path, SitFile.Parse(archive.Read(e)).LevelFile, declared));
            void Add(WorldV6Issue issue, string detail, bool refused, string? at = null) =>
                findings.Add(new(e.Path, at ?? where, issue, detail, refused));

            if (!declared)
            {
                if (si3 || v6?.AnyV6Key == true)
                    Add(WorldV6Issue.NotDeclaredV6, si3
                        ? $"a .SI3 situation file needs {TrackVersion.FormatVersionKey}={FormatVersion} in {where}"
                        : $"the world v6 keys are ignored without {TrackVersion.FormatVersionKey}={FormatVersion}", si3);
                continue;
            }
            if (v6!.BadKey is { } bad)
                Add(WorldV6Issue.BadKey, bad == TxvV6.HeightMapKey
                    ? $"a {v6.WorldCells}-cell world needs a {TxvV6.HeightMapKey}"
                    : $"{bad} has a value the engine does not accept", true);
            if (string.IsNullOrEmpty(v6.HeightMap))
            {
                if (v6.HasStepOrBase)
                    Add(WorldV6Issue.StepWithoutMap, $"{TxvV6.StepKey} and {TxvV6.BaseKey} scale no height map", false);
                continue;
            }
            string mapPath = MapPath(v6.HeightMap!);
            if (Load(archive, mapPath, out string why) is not { } map)
                Add(WorldV6Issue.HeightMapUnusable, $"the height map {mapPath} {why}", true, mapPath);
            else if (map.Side != v6.WorldCells)
                Add(WorldV6Issue.GridSize, $"the height map is {map.Side}x{map.Side}, the world {v6.WorldCells} cells", true, mapPath);
        }

        // A level read by both kinds of track is terrain one of them cannot mean.
        foreach (var v6 in levels.Where(l => l.V6 && !string.IsNullOrEmpty(l.Level)))
            foreach (var classic in levels.Where(l => !l.V6 && string.Equals(l.Level, v6.Level, StringComparison.OrdinalIgnoreCase)))
            {
                findings.Add(new(classic.Track, classic.Track, WorldV6Issue.ClassicOnV6Level,
                    $"its level {v6.Level} is the world v6 terrain of {Path.GetFileName(v6.Track)}", false));
                findings.Add(new(v6.Track, v6.Track, WorldV6Issue.LevelSharedWithClassic,
                    $"its level {v6.Level} is also read by the classic track {Path.GetFileName(classic.Track)}", false));
            }
        return findings;
    }

    /// <summary>The step and base of the record that names this height map, or null when none does.</summary>
    public static (int Step, int Base)? ScaleFor(PodArchive archive, string heightMapPath)
    {
        foreach (PodEntry e in archive.Entries.Where(e => TrackVersion.IsVersionRecord(e.Path)))
        {
            TxvV6 v6 = TxvV6.Read(TrackVersion.Parse(archive.Read(e)));
            if (!string.IsNullOrEmpty(v6.HeightMap)
                && MapPath(v6.HeightMap!).Equals(PodArchive.Normalize(heightMapPath), StringComparison.OrdinalIgnoreCase))
                return (v6.Step, v6.Base);
        }
        return null;
    }

    /// <summary>A bare name is looked for in DATA, where height maps ride.</summary>
    private static string MapPath(string name) =>
        name.IndexOfAny(['\\', '/']) >= 0 ? PodArchive.Normalize(name) : @"DATA\" + name;

    private static HeightMap? Load(PodArchive archive, string path, out string why)
    {
        why = "is not in the pod";
        if (archive.Find(path) is not { } entry) return null;
        why = "is not a square 16-bit height map";
        byte[] bytes = archive.Read(entry);
        try { return path.EndsWith(".PNG", StringComparison.OrdinalIgnoreCase) ? HeightMap.FromPng(bytes) : HeightMap.TryFromRaw(path, bytes); }
        catch (InvalidDataException) { return null; }
    }
}
