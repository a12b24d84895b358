using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CPod.Formats.Pod;
using CPod.Formats.Tracks;

namespace CPod.Formats.Naming;

/// <summary>
/// One breach: what overflowed, where, and by how much. Plain data, so a
/// caller can format it however the context needs — a one-line warning for a
/// baker, a fuller report for the explorer.
/// </summary>
public sealed record NameLimitIssue(
    string Where,
    string Name,
    NameRole Role,
    int Actual,
    int Limit,
    string? Field = null
)
{
    /// <summary>What went over, in words a modder can act on.</summary>
    public string Describe() =>
        Role switch
        {
            NameRole.Asset => $"{Where}: stem is {Actual} characters, over the {Limit}-character cap.",
            NameRole.TireModelBase =>
                $"{Where}: tire base name \"{Name}\" is {Actual} characters, over {Limit} — the engine "
                + "appends up to four more characters per wheel, and the result must still fit a pod path.",
            NameRole.AnimationTexture =>
                $"{Where}: \"{Name}\" is {Actual} characters including its extension, over {Limit} — "
                + "the .ANI reader truncates at that width, and a truncated name stops matching.",
            NameRole.AnimationFrameCount =>
                $"{Where}: \"{Name}\" declares {Actual} frames; the engine keeps {Limit} and drops the rest.",
            NameRole.DuplicateEntry =>
                $"{Where}: this name appears {Actual} times in the pod (ignoring case), with different "
                + "contents. The game reads the first and never the others.",
            NameRole.ShortEntry =>
                $"{Where}: an entry name needs at least {Limit} characters; the game skips this one.",
            NameRole.DotInStem =>
                $"{Where}: \"{Name}\" has a dot inside it. The game finds this file's companions (its "
                + ".ACT, .TTY, fog .MAP or detail maps) by replacing at the first dot, so it will not find them.",
            NameRole.TrackFieldTooLong =>
                $"{Where}: {Field} \"{Name}\" is {Actual} characters; the game reads {Limit} and the cut name "
                + "is a different file.",
            NameRole.TrackFieldSpace when Limit == TrackNameTokens.NoShift =>
                $"{Where}: {Field} \"{Name}\" contains a space. The game ends the name at it, so it names "
                + "a different file.",
            NameRole.TrackFieldSpace when Field == "stadium model" =>
                $"{Where}: {Field} \"{Name}\" contains a space. The game ends the name at it, and the rest "
                + "is read in place of the backdrop header, so the backdrops are missed.",
            NameRole.TrackFieldSpace =>
                $"{Where}: {Field} \"{Name}\" contains a space. The game ends the name at it, and every field "
                + "after this one is read from the wrong place.",
            NameRole.TrackFieldEmpty =>
                $"{Where}: {Field} is an empty line. The game skips it and takes the next line's first word "
                + "as the name.",
            NameRole.TrackLabelTooLong =>
                $"{Where}: line {Name} is {Actual} characters; the game reads lines of at most {Limit}, so "
                + "everything after it is read out of step.",
            NameRole.RetailFieldTooLong =>
                $"{Where}: {Field} \"{Name}\" is {Actual} characters — fine for the current game, but it won't "
                + $"load safely in the original 1998 game, which held {Limit} (original-game check is on).",
            NameRole.TrackFieldNoDot =>
                $"{Where}: {Field} \"{Name}\" has no dot. The game splits this name at a dot to find its "
                + "files, and without one the track will not load.",
            _ => $"{Where}: {Name} exceeds {Limit}."
        };
}

/// <summary>
/// The game's name-length contract, in one place.
///
/// Every figure below is measured against the shipping executables, not taken
/// from a precedent. The project had inherited a 16-character asset cap from a
/// tool built to pass a kart-stem lint, and that figure was confirmed as wrong
/// by a Ghidra pass over TPCPOD.EXE. The longest name the shipping SCENERY.POD
/// holds is exactly 18.
///
/// These numbers belong where every pass reads them. A baker that clamps at 16
/// and an explorer that complains at 16 agree with each other and are both
/// wrong.
/// </summary>
public static class NameLimits
{
    /// <summary>
    /// The longest asset stem a pod can safely hold, in characters. Stems that
    /// end in a companion suffix are not held to it.
    /// </summary>
    public const int AssetStem = 18;

    /// <summary>The tire name's base is owned by <see cref="TrkFile.TireModelBaseName"/>;
    /// this is the ceiling a single base may reach.</summary>
    public const int TireBase = 16;

    /// <summary>
    /// The longest name an .ANI entry may carry, extension included; the .ANI
    /// reader truncates past it.
    /// </summary>
    public const int AnimationName = 15;

    /// <summary>
    /// The longest texture base name, in characters: the 31-character buffer less
    /// the "ART\" prefix, the longest companion suffix and a typical extension.
    /// </summary>
    public static int TextureBase => 31 - "ART\\".Length - CompanionSuffixes.Max(s => s.Length) - TypicalExtension;

    /// <summary>
    /// The companion suffixes the loader tries, in the order it tries them.
    /// </summary>
    public static readonly string[] CompanionSuffixes =
        [
            "_MASK",
            "_WMSK",
            "_WDTL",
            "_DTL",
            "_AO",
            "_N",
        ];

    /// <summary>
    /// With the longest suffix at 5 characters ("_MASK", "_WMSK", "_WDTL"), TextureBase works out
    /// to 31 - 4 - 5 - 4 = 18 and AnimationStem to 15 - 4 = 11.
    /// </summary>
    private const int TypicalExtension = 4;

    /// <summary>
    /// The longest animation texture stem: an .ANI name less a typical extension.
    /// </summary>
    public static int AnimationStem => AnimationName - TypicalExtension;

    /// <summary>
    /// The shortest name an entry may carry, in characters. Below this the game
    /// skips the entry outright.
    /// </summary>
    public const int MinEntryLength = 4;

    /// <summary>The companion suffix a stem ends with, or null when it carries none.</summary>
    public static string? CompanionSuffixOf(string stem) =>
        CompanionSuffixes.FirstOrDefault(s => stem.EndsWith(s, StringComparison.OrdinalIgnoreCase) && stem.Length > s.Length);

    /// <summary>
    /// Every breach in one pod: each entry's, each truck's, each animation's and
    /// each track file's.
    ///
    /// The asset names are the pod's entry stems. The animation names are a
    /// different namespace — each names a texture of one .ANI entry — and each
    /// gets the tighter cap.
    /// </summary>
    public static List<NameLimitIssue> Inspect(PodArchive archive, bool retail = false)
    {
        // Issues follow directory order, and each entry's are in check order. An empty pod yields
        // an empty list.
        var issues = new List<NameLimitIssue>();

        // An overwritten entry is invisible inside the pod: both copies sit in the
        // directory, and the reader resolves the name to the first. Counted once per
        // name, and only when the copies disagree — a repeat of identical content is
        // harmless, and says nothing the author can act on.
        var duplicates = archive
            .Entries.GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1 && CopiesDiffer(archive, g))
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // Every copy of a duplicated name passes through the loop, so this set limits the report
        // to one issue per name, filed at the first copy.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in archive.Entries)
        {
            var asset = CheckAsset(entry.Path);
            if (asset is not null)
                issues.Add(asset);

            var named = CheckEntry(entry.Path);
            if (named is not null)
                issues.Add(named);

            // The issue carries the copy count as Actual against a limit of 1. A name whose copies
            // all match is absent from the dictionary and is never reported.
            if (duplicates.TryGetValue(entry.Path, out var copies) && reported.Add(entry.Path))
                issues.Add(new NameLimitIssue(entry.Path, entry.Path, NameRole.DuplicateEntry, copies, 1));

            // Truck and animation entries skip the track checks below. The asset, entry and
            // duplicate checks above still run for every entry.
            if (PodContents.IsTruckPath(entry.Path))
            {
                InspectTruck(archive, entry, issues);
                continue;
            }

            if (entry.Path.EndsWith(".ANI", StringComparison.OrdinalIgnoreCase))
            {
                InspectAnimation(archive, entry, issues);
                continue;
            }

            // The level file is checked before IsTrackPath: it shares the track's
            // folder, so the folder test would claim it.
            if (entry.Path.EndsWith(".LVL", StringComparison.OrdinalIgnoreCase))
            {
                issues.AddRange(TrackNameTokens.InspectLvl(entry.Path, archive.Read(entry)));
                continue;
            }

            // Only the track-file check takes the original-game flag; the level-file check has no
            // such mode.
            if (PodContents.IsTrackPath(entry.Path))
                issues.AddRange(TrackNameTokens.InspectSit(entry.Path, archive.Read(entry), retail));
        }
        return issues;
    }

    /// <summary>True when the named entries do not all carry identical bytes.</summary>
    private static bool CopiesDiffer(PodArchive archive, IEnumerable<PodEntry> copies)
    {
        // Later copies are compared to the first readable one. A group whose bytes all match falls
        // through to false.
        byte[]? first = null;
        foreach (var copy in copies)
        {
            byte[] bytes;
            // A read failure counts as a difference, so the name still gets a duplicate report.
            try
            {
                bytes = archive.Read(copy);
            }
            catch (Exception)
            {
                return true; // unreadable copies are let through to the integrity report
            }

            if (first is null)
                first = bytes;
            else if (!first.AsSpan().SequenceEqual(bytes))
                return true;
        }
        return false;
    }

    /// <summary>The asset-name cap, or null when the entry is safe.</summary>
    public static NameLimitIssue? CheckAsset(string podPath)
    {
        var stem = Path.GetFileNameWithoutExtension(podPath);
        // A stem ending in a companion suffix is exempt only when it is longer than the suffix. A
        // 22-character stem ending in "_DTL" passes, while the same length without a suffix is
        // reported.
        if (stem.Length > AssetStem && CompanionSuffixOf(stem) is null)
            return new NameLimitIssue(podPath, stem, NameRole.Asset, stem.Length, AssetStem);
        return null;
    }

    /// <summary>
    /// An entry name too short to read, or with a dot inside its stem, or null when it is safe.
    /// </summary>
    public static NameLimitIssue? CheckEntry(string podPath)
    {
        // This measures the whole pod path, not the stem. A short path returns here, so it never
        // gets the dot check as well.
        if (podPath.Length < MinEntryLength)
            return new NameLimitIssue(podPath, podPath, NameRole.ShortEntry, podPath.Length, MinEntryLength);

        // Only art and track entries, whose companions the game finds by splitting at the first dot.
        var isTextureRead =
            podPath.StartsWith(@"ART\", StringComparison.OrdinalIgnoreCase)
            || PodContents.IsTrackPath(podPath);
        // GetFileNameWithoutExtension strips only the last extension, so "ART\A.B.TGA" yields the
        // stem "A.B", and that remaining dot is what gets flagged.
        var stem = Path.GetFileNameWithoutExtension(podPath);
        return isTextureRead && stem.Contains('.')
            ? new NameLimitIssue(podPath, stem, NameRole.DotInStem, 0, 0)
            : null;
    }

    private static void InspectTruck(PodArchive archive, PodEntry entry, List<NameLimitIssue> issues)
    {
        TrkFile trk;
        try
        {
            // The whole entry is read before parsing, so a read failure and a parse failure both
            // end up in the catch below.
            trk = TrkFile.Parse(archive.Read(entry));
        }
        catch (Exception)
        {
            return; // a truck that won't parse is an integrity finding, not a name one
        }

        var tire = trk.TireModelBaseName;
        // A null or empty tire name leaves nothing to measure.
        if (tire is not { Length: > 0 })
            return;

        // A tire name that already carries an extension is not a base the engine extends.
        if (Path.HasExtension(tire))
            return;

        // A 16-character base passes and a 17-character one is reported.
        if (tire.Length > TireBase)
            issues.Add(new NameLimitIssue(entry.Path, tire, NameRole.TireModelBase, tire.Length, TireBase));
    }

    private static void InspectAnimation(PodArchive archive, PodEntry entry, List<NameLimitIssue> issues)
    {
        AniFile ani;
        try
        {
            // A read or parse failure here produces no issue for the entry, just as for a truck.
            ani = AniFile.Parse(archive.Read(entry));
        }
        catch (Exception)
        {
            return; // unparsable animation is a file-integrity problem, ignore here
        }

        // Each record is judged on its own. A record declaring 10 frames gets one frame-count
        // issue, plus one issue per overlong name.
        foreach (var record in ani.Entries)
        {
            // The engine keeps eight frames; the base name and every frame name are held to AnimationName.
            if (record.FrameCount > 8)
                issues.Add(new NameLimitIssue(entry.Path, record.BaseName, NameRole.AnimationFrameCount, record.FrameCount, 8));

            // The base name is checked first, so its issue comes before any of its frames'. The
            // frame-count test above uses the declared count, whatever the length of Frames.
            foreach (var name in record.Frames.Prepend(record.BaseName))
                if (name.Length > AnimationName)
                    issues.Add(new NameLimitIssue(entry.Path, name, NameRole.AnimationTexture, name.Length, AnimationName));
        }
    }
}
