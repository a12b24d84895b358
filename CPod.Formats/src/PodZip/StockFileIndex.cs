using CPod.Formats.Pod;

namespace CPod.Formats.PodZip;

/// <summary>
/// The entry paths that ship with the base game, as the PodZip tool's PodZipFiles.txt lists them
/// (one path per line).
/// </summary>
public sealed class StockFileIndex
{
    private readonly HashSet<string> _paths;

    private StockFileIndex(HashSet<string> paths) => _paths = paths;

    /// <summary>The stock pods by file name, case-insensitive. PodZip refuses to process these.</summary>
    public static HashSet<string> ProtectedPods { get; } =
        new(StringComparer.OrdinalIgnoreCase) { "main.pod", "ui.pod", "sound.pod" };

    /// <summary>How many stock paths are known.</summary>
    public int Count => _paths.Count;

    /// <summary>Reads PodZipFiles.txt; blank lines are skipped and each path is normalized.</summary>
    public static StockFileIndex Load(string path) => new(File.ReadAllLines(path)
        .Select(l => l.Trim())
        .Where(l => l.Length > 0)
        .Select(PodArchive.Normalize)
        .ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>Whether the entry path is a stock path, ignoring case and slash direction.</summary>
    public bool IsStock(string podPath) => _paths.Contains(PodArchive.Normalize(podPath));

    /// <summary>Whether the file is one of the stock pods.</summary>
    public static bool IsProtectedPod(string path) => ProtectedPods.Contains(Path.GetFileName(path));
}
