/*
 * Checks how a pod archive is created, edited and saved, and how it is refused when damaged. After
 * an edit, DetectChanges reports what kind of change it was. Renames, reorders and same-size
 * replacements are patched into the existing file, while a size change rewrites the whole file,
 * with an optional backup. Extraction, list files and concurrent reads from one open archive are
 * covered as well. Every test works inside a TempDir that is deleted on dispose.
 */
using System.Text;
using CPod.Formats.Pod;
using Xunit;

namespace CPod.Tests;

public class PodArchiveTests
{
    /// <summary>
    /// Builds and saves a pod of ASCII entries with a comment, disposes it, and returns its path
    /// for the test to reopen.
    /// </summary>
    private static string MakePod(TempDir dir, params (string Path, string Text)[] entries)
    {
        string pod = dir.File("test.pod");
        using var a = PodArchive.Create();
        a.Comment = "made by a test";
        foreach (var (path, text) in entries) a.Add(path, Encoding.ASCII.GetBytes(text));
        a.Save(pod);
        return pod;
    }

    /// <summary>
    /// Finds an entry by path and reads it as ASCII.
    /// </summary>
    private static string Text(PodArchive a, string path) => Encoding.ASCII.GetString(a.Read(a.Find(path)!));

    [Fact]
    public void CreateAddSaveAndReopen()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("disk.txt"), "from disk");
        string pod = dir.File("new.pod");
        using (var a = PodArchive.Create())
        {
            a.Comment = "hello";
            a.Add("DATA/DISK.TXT", dir.File("disk.txt"));
            a.Add(@"ART\MEM.RAW", new byte[] { 1, 2, 3 });
            a.Save(pod);
            // A path added with forward slashes is stored with backslashes.
            Assert.Equal(@"DATA\DISK.TXT", a.Entries[0].Path);
            // After Save, the entry that was read from disk is read from the saved pod instead.
            Assert.Equal("from disk", Text(a, @"DATA\DISK.TXT")); // now read from the saved file
        }
        // 84 bytes come before the records, then 40 bytes for each of the 2 records, then 9 bytes
        // of "from disk" and 3 payload bytes.
        Assert.Equal(84 + 2 * 40 + 9 + 3, new FileInfo(pod).Length);
        using var b = PodArchive.Open(pod);
        Assert.Equal("hello", b.Comment);
        // Find ignores letter case.
        Assert.Equal(new byte[] { 1, 2, 3 }, b.Read(b.Find(@"art\mem.raw")!));
        // An archive that has just been opened has no unsaved changes.
        Assert.False(b.IsDirty);
    }

    [Fact]
    public void RenameReorderAndSameSizeReplaceArePatchedInPlace()
    {
        using var dir = new TempDir();
        string pod = MakePod(dir, ("A.TXT", "aaaa"), ("B.TXT", "bbbb"), ("C.TXT", "cccc"));
        byte[] before = File.ReadAllBytes(pod);
        using (var a = PodArchive.Open(pod))
        {
            a.Rename(a.Find("A.TXT")!, "DATA/Z.TXT");
            a.MoveTo(a.Find("C.TXT")!, 0);
            // A rename plus a move changes only names and order, not payloads.
            Assert.Equal(PodChange.Order | PodChange.Names, a.DetectChanges());
            a.Save();
            a.Replace(a.Find("B.TXT")!, Encoding.ASCII.GetBytes("BBBB"));
            // Replacing four bytes with four bytes counts as a same-size payload change.
            Assert.Equal(PodChange.SameSizePayloads, a.DetectChanges());
            a.Save();
            Assert.Equal(new[] { "C.TXT", @"DATA\Z.TXT", "B.TXT" }, a.Entries.Select(e => e.Path));
        }
        byte[] after = File.ReadAllBytes(pod);
        // The length stays the same because every save here patched the file in place.
        Assert.Equal(before.Length, after.Length);
        // The payloads stay where they were; only B's bytes and the records changed.
        Assert.Equal(Encoding.ASCII.GetBytes("aaaaBBBBcccc"), after.Skip(after.Length - 12));
        // An in-place save leaves no backup.
        Assert.False(File.Exists(PodArchive.BackupPathFor(pod)));

        // A move together with a same-size replace keeps every entry's own bytes.
        using (var a = PodArchive.Open(pod))
        {
            a.MoveTo(a.Find("B.TXT")!, 0);
            a.Replace(a.Find("C.TXT")!, Encoding.ASCII.GetBytes("CCCC"));
            // The record moved to the front and the replaced payload have to stay paired, so each
            // entry still reads its own bytes.
            a.Save();
        }
        using var b = PodArchive.Open(pod);
        Assert.Equal(new[] { "B.TXT=BBBB", "C.TXT=CCCC", @"DATA\Z.TXT=aaaa" }, b.Entries.Select(e => e.Path + "=" + Text(b, e.Path)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SizeChangeRewritesTheWholeFile(bool keepBackup)
    {
        using var dir = new TempDir();
        string pod = MakePod(dir, ("A.TXT", "aaaa"), ("B.TXT", "bbbb"));
        byte[] before = File.ReadAllBytes(pod);
        using (var a = PodArchive.Open(pod))
        {
            a.KeepBackup = keepBackup;
            // Four bytes become eleven, seven more, which changes the layout and forces a full
            // rewrite.
            a.Replace(a.Find("A.TXT")!, Encoding.ASCII.GetBytes("longer text"));
            Assert.Equal(PodChange.Layout, a.DetectChanges());
            a.Save();
            Assert.Equal("longer text", Text(a, "A.TXT"));
            Assert.Equal("bbbb", Text(a, "B.TXT"));
        }
        Assert.Equal(before.Length + 7, new FileInfo(pod).Length);
        // A backup exists only when KeepBackup is set, and it holds the file's bytes from before
        // the save.
        Assert.Equal(keepBackup, File.Exists(PodArchive.BackupPathFor(pod)));
        if (keepBackup) Assert.Equal(before, File.ReadAllBytes(PodArchive.BackupPathFor(pod)));
        // The full rewrite leaves no temporary file behind.
        Assert.Empty(Directory.GetFiles(dir.Path, "*.tmp"));
    }

    [Fact]
    public void CapacityIsRefusedBeforeTheFileIsTouched()
    {
        using var dir = new TempDir();
        string pod = MakePod(dir, ("A.TXT", "aaaa"));
        // SetLength makes a file of int.MaxValue bytes without writing them; adding it pushes the
        // pod past its size limit.
        using (var big = new FileStream(dir.File("big.bin"), FileMode.Create)) big.SetLength(int.MaxValue); // sparse
        byte[] before = File.ReadAllBytes(pod);
        using var a = PodArchive.Open(pod);
        a.Add("BIG.BIN", dir.File("big.bin"));
        // The limit is checked at Save, before writing, so the pod on disk stays byte-for-byte
        // unchanged.
        var ex = Assert.Throws<PodCapacityExceededException>(() => a.Save());
        Assert.Equal(int.MaxValue, ex.Max);
        Assert.Equal(before, File.ReadAllBytes(pod));
    }

    [Fact]
    public void ExtractAllPreservesFoldersOrFlattensWithRenames()
    {
        using var dir = new TempDir();
        string pod = MakePod(dir, (@"ART\X.RAW", "one"), (@"DATA\X.RAW", "two"), ("TOP.TXT", "top"));
        using var a = PodArchive.Open(pod);

        // By default, extraction recreates the entries' folders.
        var tree = a.ExtractAll(dir.File("tree"));
        Assert.Equal(3, tree.Files);
        Assert.Equal("two", File.ReadAllText(Path.Combine(dir.Path, "tree", "DATA", "X.RAW")));

        var flat = a.ExtractAll(dir.File("flat"), PodArchive.ExtractLayout.Flat);
        // Flattening keeps the first X.RAW as it is and renames the clashing one with its folder
        // joined by an underscore.
        Assert.Equal(new[] { @"DATA\X.RAW -> DATA_X.RAW" }, flat.Renamed);
        Assert.Equal("one", File.ReadAllText(Path.Combine(dir.Path, "flat", "X.RAW")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(dir.Path, "flat", "DATA_X.RAW")));

        // An entry path that climbs out of the destination is refused, and nothing lands beside it.
        using var up = PodArchive.Open(MakePod(dir, (@"..\UP.TXT", "up")));
        // The ..\ entry is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => up.ExtractAll(dir.File("up")));
        Assert.False(File.Exists(dir.File("UP.TXT")));
    }

    [Fact]
    public void ListFileIsWrittenAndBuildsTheArchiveBack()
    {
        using var dir = new TempDir();
        string pod = MakePod(dir, (@"DATA\A.TXT", "aaaa"), ("B.TXT", "bb"));
        using var a = PodArchive.Open(pod);
        // Extracting beside the list file puts the files it names where BuildArchive reads them
        // from.
        a.ExtractAll(dir.Path);
        a.WriteListFile(dir.File("test.lst"));

        var lst = LstFile.Load(dir.File("test.lst"));
        Assert.Equal(new[] { @"DATA\A.TXT", "B.TXT" }, lst.Paths);
        using var rebuilt = lst.BuildArchive();
        Assert.Equal("aaaa", Text(rebuilt, @"DATA\A.TXT"));
        // A pod file is not accepted as a list file.
        Assert.Throws<InvalidDataException>(() => LstFile.Load(pod));
    }

    [Fact]
    public void CorruptFileIsRefusedWithADiagnosis()
    {
        using var dir = new TempDir();
        string zip = dir.File("zip.pod");
        // The ZIP local-header signature followed by zeros is identified by name in the error.
        File.WriteAllBytes(zip, [0x50, 0x4B, 0x03, 0x04, .. new byte[200]]);
        var ex = Assert.Throws<InvalidDataException>(() => PodArchive.Open(zip));
        Assert.Contains("a ZIP archive", ex.Message);

        string noise = dir.File("noise.pod");
        var bytes = new byte[64 * 1024];
        // A fixed seed makes the noise the same on every run.
        new Random(1).NextBytes(bytes);
        bytes[3] = 0x7F; // a huge entry count: no directory fits
        File.WriteAllBytes(noise, bytes);
        ex = Assert.Throws<InvalidDataException>(() => PodArchive.Open(noise));
        // Unreadable noise is diagnosed as possibly compressed or encrypted.
        Assert.Contains("compressed or encrypted", ex.Message);
    }

    [Fact]
    public void SlicesOfOneFileReadConcurrently()
    {
        using var dir = new TempDir();
        var entries = Enumerable.Range(0, 16).Select(i => ($"E{i}.TXT", new string((char)('a' + i), 5000))).ToArray();
        using var a = PodArchive.Open(MakePod(dir, entries));
        // Sixty-four parallel reads, four for each entry, check that concurrent reads on one open
        // archive each get their own entry's bytes.
        Parallel.For(0, 64, i =>
        {
            var (path, text) = entries[i % 16];
            Assert.Equal(text, Text(a, path));
        });
    }
}
