/*
 * Checks the PodZip service, which finds entries in a mod pod that a stock list names and either
 * measures, verifies, copies without, or removes them. The index is loaded from PodZipFiles.txt.
 * Estimate counts the listed entries and the bytes they occupy. The verifier compares them against
 * stock pods found in a game folder, so only entries proven identical need to be dropped. The
 * external PodZip.exe is run from a temp folder and its exclusions and output are checked against
 * the same fixture.
 */
using System.Text;
using CPod.Formats.Pod;
using CPod.Formats.PodZip;
using Xunit;

namespace CPod.Tests;

public class PodZipTests
{
    // The stock list names three paths; the mod pod holds them plus one of its own.
    private const string StockList = "ART/SAME.RAW\r\n\r\nart\\changed.raw\r\n  DATA\\GONE.TXT  \r\n";

    private static string MakePod(string path, params (string Path, string Text)[] entries)
    {
        using var a = PodArchive.Create();
        foreach (var (p, text) in entries) a.Add(p, Encoding.ASCII.GetBytes(text));
        a.Save(path);
        return path;
    }

    private static (string Pod, StockFileIndex Index) MakeMod(TempDir dir)
    {
        File.WriteAllText(dir.File("PodZipFiles.txt"), StockList);
        // Three entries are named by the list; NEW.RAW is the mod's own.
        string pod = MakePod(dir.File("mod.pod"),
            (@"ART\SAME.RAW", "stock"), (@"ART\CHANGED.RAW", "mine!!"), (@"DATA\GONE.TXT", "gone"), (@"ART\NEW.RAW", "new"));
        return (pod, StockFileIndex.Load(dir.File("PodZipFiles.txt")));
    }

    [Fact]
    public void EstimateCountsStockEntriesAndBytes()
    {
        using var dir = new TempDir();
        var (pod, index) = MakeMod(dir);
        using var a = PodArchive.Open(pod);
        PodZipEstimate e = PodZipService.Estimate(a, index);
        Assert.Equal(3, index.Count);
        // Stock bytes are 5 (stock) + 6 (mine!!) + 4 (gone) = 15.
        Assert.Equal((4, 3, 15L), (e.TotalEntries, e.StockEntries, e.StockBytes));
        Assert.Equal(new FileInfo(pod).Length, e.CurrentSize);
        // Dropping them saves their 15 payload bytes and 40 bytes for each of the 3 records.
        Assert.Equal(e.CurrentSize - 15 - 3 * 40, e.ReducedSize);
        Assert.True(e.WorthDoing);
    }

    [Fact]
    public void VerificationAndDistributionCopyKeepReplacedEntries()
    {
        using var dir = new TempDir();
        var (pod, index) = MakeMod(dir);
        Directory.CreateDirectory(dir.File("game"));
        // MAIN.POD holds SAME.RAW unchanged and CHANGED.RAW with different bytes; GONE.TXT is only
        // in other.pod.
        MakePod(dir.File("game/MAIN.POD"), (@"ART\SAME.RAW", "stock"), (@"ART\CHANGED.RAW", "stock!"));
        MakePod(dir.File("game/other.pod"), (@"DATA\GONE.TXT", "gone"));
        using var a = PodArchive.Open(pod);

        // Only the pod with a stock name is picked up, so other.pod is ignored.
        List<string> stockPods = StockContentVerifier.FindStockPods(dir.File("game")).ToList();
        Assert.Equal(["MAIN.POD"], stockPods.Select(Path.GetFileName));
        StockVerification v;
        using (var verifier = new StockContentVerifier())
        {
            verifier.Index(stockPods);
            v = verifier.Verify(a, index);
        }
        // SAME.RAW (5 bytes) is identical, CHANGED.RAW (6 bytes) is modified, and GONE.TXT cannot
        // be checked.
        Assert.Equal((1, 5L, 1, 6L, 1), (v.Identical, v.IdenticalBytes, v.Modified, v.ModifiedBytes, v.Unverified));
        // GONE.TXT has no copy in a stock pod, so it ships like the replaced one.
        Assert.Equal([@"ART\CHANGED.RAW", @"DATA\GONE.TXT"], v.ModifiedPaths);

        var keep = v.ModifiedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The keep set spares the modified and unverified entries, so only SAME.RAW is left out of
        // the copy.
        PodZipEstimate e = PodZipService.SaveDistributionCopy(a, index, dir.File("dist.pod"), keep);
        using var dist = PodArchive.Open(dir.File("dist.pod"));
        Assert.Equal([@"ART\CHANGED.RAW", @"DATA\GONE.TXT", @"ART\NEW.RAW"], dist.Entries.Select(x => x.Path));
        Assert.Equal((1, 5L, new FileInfo(dir.File("dist.pod")).Length), (e.StockEntries, e.StockBytes, e.ReducedSize));
        // The copy goes to a new file; the open archive keeps its four entries and its path, with
        // nothing unsaved.
        Assert.Equal(4, a.Entries.Count);
        Assert.Equal(pod, a.FilePath);
        Assert.False(a.IsDirty);
    }

    [Fact]
    public void ReduceRemovesStockEntries()
    {
        using var dir = new TempDir();
        var (pod, index) = MakeMod(dir);
        using var a = PodArchive.Open(pod);
        // Reduce removes the three listed entries from the open archive and returns how many it
        // removed.
        Assert.Equal(3, PodZipService.Reduce(a, index));
        Assert.Equal([@"ART\NEW.RAW"], a.Entries.Select(x => x.Path));
    }

    /// <summary>
    /// MAIN.POD and sound.pod are protected in any letter case; a .bak suffix or a longer name is
    /// not.
    /// </summary>
    [Theory]
    [InlineData("MAIN.POD", true)]
    [InlineData("sound.pod", true)]
    [InlineData("ui.pod.bak", false)]
    [InlineData("mymain.pod", false)]
    public void ProtectedPodIsRecognised(string name, bool expected)
        => Assert.Equal(expected, StockFileIndex.IsProtectedPod(Path.Combine("game", name)));

    [Theory]
    [InlineData("mod.pod", true, 0)]
    [InlineData("main.pod", false, 2)] // the tool refuses a stock pod
    public async Task RunPodZipReportsExcludedFilesOrFailure(string source, bool succeeds, int exitCode)
    {
        using var dir = new TempDir();
        var (pod, _) = MakeMod(dir);
        // The failing case copies the mod to main.pod, which the tool refuses as a stock pod.
        if (!File.Exists(dir.File(source))) File.Copy(pod, dir.File(source));
        // The tool reads the PodZipFiles.txt beside it, so it runs from a copy in the temp folder.
        foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)
                     .Where(f => f.EndsWith("PodZip.exe") || Path.GetFileName(f).StartsWith("System.") || f.EndsWith("CPod.Formats.dll")))
            File.Copy(f, dir.File(Path.GetFileName(f)));
        List<string> lines = [];

        // SyncProgress collects lines as they are reported, so all of them are in the list when
        // the await completes.
        PodZipRunResult r = await PodZipService.RunPodZipAsync(dir.File("PodZip.exe"), dir.File(source), dir.File("out.pod"),
            new SyncProgress(lines.Add));

        Assert.Equal((succeeds, exitCode), (r.Succeeded, r.ExitCode));
        // On success the tool excludes the three stock files, 15 bytes; on failure it reports
        // none.
        Assert.Equal(succeeds ? (3, 15L) : (0, 0L), (r.ExcludedFiles, r.ExcludedBytes));
        // The captured output is exactly the reported lines joined with newlines.
        Assert.Equal(string.Join(Environment.NewLine, lines), r.Output.TrimEnd());
        if (succeeds)
        {
            using var result = PodArchive.Open(dir.File("out.pod"));
            Assert.Equal([@"ART\NEW.RAW"], result.Entries.Select(x => x.Path));
        }
    }

    /// <summary>
    /// Runs the callback straight away on the calling thread, unlike Progress&lt;T&gt;, which posts
    /// each report to the captured context.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
