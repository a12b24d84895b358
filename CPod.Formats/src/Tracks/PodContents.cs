using CPod.Formats.Pod;

namespace CPod.Formats.Tracks;

/// <summary>One track or truck in a pod, as the contents strip lists it.</summary>
public sealed record PodItem(string Name, PodItemKind Kind, string Path, bool Enabled)
{
    public string Type => Kind.ToString();
    public string Status => Enabled ? "Enabled" : "Disabled";
}

/// <summary>
/// The tracks and trucks in a pod, known by the extension of their definition file. A file is
/// disabled by renaming it to its sibling extension, which the game does not load.
/// </summary>
public static class PodContents
{
    /// <summary>Each loaded extension and its disabled sibling.</summary>
    private static readonly Dictionary<string, string> DisabledSibling = new(StringComparer.OrdinalIgnoreCase)
    {
        [".SIT"] = ".SIX", [".SI2"] = ".SIY", [".SI3"] = ".SIZ", [".TRK"] = ".TRX",
    };

    /// <summary>A track's situation file, enabled or disabled.</summary>
    public static bool IsTrackPath(string path) => LoadedExtension(path) is ".SIT" or ".SI2" or ".SI3";

    /// <summary>A truck definition, enabled or disabled.</summary>
    public static bool IsTruckPath(string path) => LoadedExtension(path) == ".TRK";

    /// <summary>The HD situation file (.SI2), which a 1998 install does not list.</summary>
    public static bool IsVersionedTrackPath(string path) => LoadedExtension(path) == ".SI2";

    /// <summary>A world format v6 situation file (.SI3).</summary>
    public static bool IsV6TrackPath(string path) => LoadedExtension(path) == ".SI3";

    public static bool IsDisabledPath(string path) =>
        DisabledSibling.Values.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The sibling name with the wanted status, or the same path when it already has it.</summary>
    public static string SetEnabled(string path, bool enable)
    {
        string ext = Path.GetExtension(path), loaded = LoadedExtension(path);
        if (!DisabledSibling.TryGetValue(loaded, out string? off)) return path;
        string want = enable ? loaded : off;
        if (ext.Equals(want, StringComparison.OrdinalIgnoreCase)) return path;
        // A lower-case extension stays lower case: "mud.sit" becomes "mud.six".
        return path[..^ext.Length] + (ext == ext.ToLowerInvariant() ? want.ToLowerInvariant() : want);
    }

    /// <summary>Every track and truck in the archive, in directory order.</summary>
    public static IEnumerable<PodItem> Scan(PodArchive archive)
    {
        foreach (PodEntry e in archive.Entries)
        {
            bool track = IsTrackPath(e.Path);
            if (!track && !IsTruckPath(e.Path)) continue;
            string? name = null;
            // The display name is the file's own; an unreadable file shows its stem.
            try { name = track ? SitFile.Parse(archive.Read(e)).TrackName : TrkFile.Parse(archive.Read(e)).TruckName; }
            catch (Exception) { }
            yield return new(string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(e.Path) : name!,
                track ? PodItemKind.Track : PodItemKind.Truck, e.Path, !IsDisabledPath(e.Path));
        }
    }

    /// <summary>The extension the game loads the file under, upper case.</summary>
    private static string LoadedExtension(string path)
    {
        string ext = Path.GetExtension(path).ToUpperInvariant();
        return DisabledSibling.FirstOrDefault(p => p.Value == ext).Key ?? ext;
    }
}
