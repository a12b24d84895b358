/*
 * Scans every pod listed in a PodIni, in list order, and produces a summary for each pod plus a
 * list of archive paths found in more than one enabled pod. Each pod is opened from gameDirectory,
 * and its entries are counted as tracks, trucks and stock bytes. Entries of enabled pods also
 * record their owning pod in pathOwners. After the scan, paths with two or more owners become
 * Override records, sorted by how many later pods share them.
 */
using CPod.Formats.Pod;
using CPod.Formats.PodZip;
using CPod.Formats.Tracks;

namespace CPod.Formats.Ini;

public static class PodIniAnalysis
{
    public const int MaxMountedPods = 500;

    public static PodIniReport Run(
        PodIni ini,
        string gameDirectory,
        StockFileIndex? stock = null,
        IProgress<AnalysisProgress>? progress = null,
        CancellationToken cancel = default)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var summaries = new List<PodSummary>();

        // path -> all enabled pods containing it, in load order.
        var pathOwners = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < ini.Entries.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var entry = ini.Entries[i];
            progress?.Report(new AnalysisProgress(i, ini.Entries.Count, entry.FileName));

            var path = Path.Combine(gameDirectory, entry.FileName);
            if (!File.Exists(path))
            {
                // A pod that is not on disk still gets a summary, marked as absent with zero
                // counts; the index passed is 1-based (i + 1).
                summaries.Add(new PodSummary(i + 1, entry.FileName, path, entry.Enabled, false,
                    0, 0, 0, 0, 0, null));
                continue;
            }

            // The size is read before opening so a pod that fails to open still reports it.
            var fileSize = new FileInfo(path).Length;
            try
            {
                using var pod = PodArchive.Open(path, null, PodOpenMode.Edit);
                var tracks = 0;
                var trucks = 0;
                long stockBytes = 0;
                foreach (var e in pod.Entries)
                {
                    // Because of the else-if, an entry counted as a track is never also counted as
                    // a truck.
                    if (PodContents.IsTrackPath(e.Path)) tracks++;
                    else if (PodContents.IsTruckPath(e.Path)) trucks++;
                    // With no stock index the comparison is never true, so stockBytes stays 0.
                    if (stock?.IsStock(e.Path) == true) stockBytes += e.Size;

                    // Disabled pods are still counted in their own summary but never join
                    // pathOwners, so they cannot appear in overrides.
                    if (!entry.Enabled) continue;
                    if (!pathOwners.TryGetValue(e.Path, out var owners))
                        pathOwners[e.Path] = owners = [];
                    owners.Add(entry.FileName);
                }
                summaries.Add(new PodSummary(i + 1, entry.FileName, path, entry.Enabled, true,
                    fileSize, pod.Entries.Count, tracks, trucks, stockBytes, null));
            }
            catch (Exception ex)
            {
                // An archive that fails to open or read keeps its file size but reports zero
                // entries and the exception message.
                summaries.Add(new PodSummary(i + 1, entry.FileName, path, entry.Enabled, true,
                    fileSize, 0, 0, 0, 0, ex.Message));
            }
        }

        // Worst shadowing first, so a caller showing the top N shows the risk.
        var overrides = new List<Override>();
        foreach (var (path, owners) in pathOwners)
        {
            if (owners.Count < 2) continue;
            // The first owner in load order is kept apart from the rest; e.g. a path in A, C and D
            // gives Override(path, A, [C, D]) with two ShadowedBy.
            overrides.Add(new Override(path, owners[0], owners.Skip(1).ToList()));
        }
        overrides.Sort((a, b) => b.ShadowedBy.Count.CompareTo(a.ShadowedBy.Count));

        progress?.Report(new AnalysisProgress(ini.Entries.Count, ini.Entries.Count, ""));
        watch.Stop();
        return new PodIniReport(summaries, overrides, watch.Elapsed);
    }
}
