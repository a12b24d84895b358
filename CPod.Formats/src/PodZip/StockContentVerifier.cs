using CPod.Formats.Pod;

namespace CPod.Formats.PodZip;

/// <summary>
/// Compares a pod's stock-path entries byte for byte with the copies in the game's stock pods,
/// which it holds open until disposed.
/// </summary>
public sealed class StockContentVerifier : IDisposable
{
    private readonly List<PodArchive> _pods = [];
    private readonly Dictionary<string, PodEntry> _stock = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The stock pods (<see cref="StockFileIndex.ProtectedPods"/>) in the game folder.</summary>
    public static IEnumerable<string> FindStockPods(string gameDir)
        => Directory.EnumerateFiles(gameDir).Where(StockFileIndex.IsProtectedPod);

    /// <summary>Opens the stock pods for reference. Where two hold a path, the first one listed wins.</summary>
    public void Index(IEnumerable<string> pods)
    {
        foreach (string path in pods)
        {
            PodArchive pod = PodArchive.Open(path, null, PodOpenMode.Reference);
            _pods.Add(pod);
            foreach (PodEntry e in pod.Entries)
                if (!_stock.ContainsKey(e.Path)) _stock[e.Path] = e;
        }
    }

    public StockVerification Verify(PodArchive archive, StockFileIndex index)
    {
        int identical = 0, modified = 0, unverified = 0;
        long identicalBytes = 0, modifiedBytes = 0;
        List<string> modifiedPaths = [];
        foreach (PodEntry e in archive.Entries)
        {
            switch (Match(e, index))
            {
                case StockMatch.Identical: identical++; identicalBytes += e.Size; break;
                case StockMatch.Modified: modified++; modifiedBytes += e.Size; modifiedPaths.Add(e.Path); break;
                // With no stock copy to fall back on, an unverified entry ships like a modified one.
                case StockMatch.Unverified: unverified++; modifiedPaths.Add(e.Path); break;
            }
        }
        return new(identical, identicalBytes, modified, modifiedBytes, unverified, modifiedPaths);
    }

    private StockMatch Match(PodEntry entry, StockFileIndex index)
    {
        if (!index.IsStock(entry.Path)) return StockMatch.NotStock;
        if (!_stock.TryGetValue(PodArchive.Normalize(entry.Path), out PodEntry? stock)) return StockMatch.Unverified;
        return SameBytes(entry, stock) ? StockMatch.Identical : StockMatch.Modified;
    }

    private static bool SameBytes(PodEntry a, PodEntry b)
    {
        if (a.Size != b.Size) return false;
        using Stream x = a.Payload.OpenRead(), y = b.Payload.OpenRead();
        byte[] bx = new byte[1 << 16], by = new byte[1 << 16];
        int n;
        while ((n = x.Read(bx, 0, bx.Length)) > 0)
        {
            y.ReadExactly(by, 0, n);
            if (!bx.AsSpan(0, n).SequenceEqual(by.AsSpan(0, n))) return false;
        }
        return true;
    }

    public void Dispose()
    {
        foreach (PodArchive pod in _pods) pod.Dispose();
        _pods.Clear();
        _stock.Clear();
    }
}
