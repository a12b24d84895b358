using CPod.Formats.Pod;

namespace CPod.Formats.Tracks;

/// <summary>
///     Tracks whose file stems collide once the game's own name handling has
///     had its way with them — the detection half of the "Problem stem"
///     feature.
///     <para />
///     The loader keeps only a fixed-length prefix of each track name, so
///     tracks whose stems share that prefix can shadow one another.
/// </summary>
public static class StemCollision
{
    /// <summary>The number of stem characters the UI compares.</summary>
    public const int UiPrefixLength = 7;

    /// <summary>All the collisions in an archive, largest groups first.</summary>
    public static List<StemCollisionGroup> Find(PodArchive archive) =>
        Find(archive.Entries.Where(e => PodContents.IsTrackPath(e.Path)).Select(e => e.Path));

    /// <summary>
    ///     All the collisions among the given paths — the pure core, so the
    ///     detection is testable without an archive. Caseless: prefixes that
    ///     differ only in case fall into one group. Stems shorter than the
    ///     prefix are skipped.
    /// </summary>
    public static List<StemCollisionGroup> Find(IEnumerable<string> trackPaths)
    {
        // Keys compare caselessly. A group's Prefix keeps the casing of the first path seen.
        Dictionary<string, List<string>> byPrefix = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in trackPaths)
        {
            string stem = Path.GetFileNameWithoutExtension(path);
            // Stems shorter than 7 characters cannot share a truncated prefix with a different
            // stem, so they are skipped; one of exactly 7 is the prefix of the longer stems.
            if (stem.Length < UiPrefixLength)
                continue;
            // "mudpit01" and "mudpit02" both give "mudpit0" and fall into one group.
            string prefix = stem[..UiPrefixLength];
            if (!byPrefix.TryGetValue(prefix, out List<string>? group))
                byPrefix[prefix] = group = [];
            group.Add(path);
        }

        // Only prefixes held by two or more tracks are reported.
        return byPrefix
            .Where(kv => kv.Value.Count > 1)
            .Select(kv => new StemCollisionGroup(kv.Key, kv.Value))
            .OrderByDescending(c => c.Tracks.Count)
            .ToList();
    }

    /// <summary>Tracks whose stem ends in 'S' or 'T', in either case.</summary>
    public static bool LosesTrailingLetter(string trackPath)
    {
        string stem = Path.GetFileNameWithoutExtension(trackPath);
        // The pattern 'S' or 'T' or 's' or 't' binds as one test on the last character; the length
        // check guards an empty stem.
        return stem.Length > 0 && stem[^1] is 'S' or 'T' or 's' or 't';
    }

    /// <summary>
    ///     Track names with a dot in the stem ("polarisbasez3.4"). The engine
    ///     appends the data-file extensions itself, so such a stem can make a
    ///     lookup miss a file that is there.
    /// </summary>
    public static bool HasDotInStem(string trackPath) =>
        Path.GetFileNameWithoutExtension(trackPath).Contains('.');
}
