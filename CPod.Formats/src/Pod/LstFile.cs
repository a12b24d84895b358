using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace CPod.Formats.Pod;

/// <summary>
/// A master list: the paths to build into a POD, one per line.
/// </summary>
public sealed class LstFile
{
    /// <summary>The listed paths in file order, blank lines dropped, each
    /// normalized with <see cref="PodArchive.Normalize"/>.</summary>
    public List<string> Paths { get; } = [];

    public string? FilePath { get; private set; }

    /// <summary>
    /// Directory against which relative entry paths resolve — the list’s own
    /// folder. Returns null for a list built in memory.
    /// </summary>
    public string? BaseDirectory => FilePath is null
        ? null
        : Path.GetDirectoryName(Path.GetFullPath(FilePath));

    public static LstFile Load(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        // Checked on the raw bytes, before any decoding, so a renamed archive is refused instead
        // of parsed into garbage paths.
        if (LooksLikePod(raw))
            throw new InvalidDataException(
                $"'{Path.GetFileName(path)}' is named .lst but is actually a POD " +
                $"archive (its header reads as a POD directory). Rename it to .pod " +
                $"and open it directly.");

        // UTF-8, as Save writes it; an ASCII list reads the same.
        LstFile lst = Parse(Encoding.UTF8.GetString(raw));
        lst.FilePath = path;
        return lst;
    }

    public static LstFile Parse(string text)
    {
        var lst = new LstFile();
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            string t = line.Trim();
            // Lines that are empty or whitespace-only are dropped, so they never become entries.
            if (t.Length > 0)
                lst.Paths.Add(PodArchive.Normalize(t));
        }
        return lst;
    }

    /// <summary>
    /// A list is nothing but ASCII paths and line breaks, so bytes that open
    /// with a plausible entry count whose directory fits the file, and that
    /// hold a NUL within the first 256 bytes, mark a POD renamed to .lst.
    /// </summary>
    public static bool LooksLikePod(ReadOnlySpan<byte> data)
    {
        if (data.Length < Pod1Format.HeaderSize)
            return false;

        int count = BinaryPrimitives.ReadInt32LittleEndian(data);
        // Any four ASCII text bytes, even line breaks (0x0A0A0A0A = 168,430,090), read as a count
        // above one million, so a real list stops here.
        if (count <= 0 || count > 1_000_000)
            return false;
        // A file of exactly 84 bytes skips this fit check.
        if (Pod1Format.HeaderSize + (long)count * Pod1Format.EntrySize > data.Length && data.Length > Pod1Format.HeaderSize)
            return false;

        // A text list holds no NUL bytes, so one NUL among the first 256 bytes decides it.
        int probe = Math.Min(data.Length, 256);
        for (int i = 0; i < probe; i++)
        {
            if (data[i] == 0)
                return true;
        }
        return false;
    }

    /// <summary>Writes the paths one per CRLF-terminated line (UTF-8, no BOM) to
    /// <paramref name="path"/>, or to the file the list came from.</summary>
    public void Save(string? path = null)
    {
        // An explicit path wins, then the loaded file's path; it throws only when both are null.
        path ??= FilePath ?? throw new InvalidOperationException("No path to save the list to.");

        var sb = new StringBuilder();
        foreach (string p in Paths)
            sb.Append(p).Append("\r\n");

        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        // Later calls to Save() with no argument, and BaseDirectory, follow the new path.
        FilePath = path;
    }

    /// <summary>One resolved entry: the POD name, and the disk file behind it.</summary>
    public readonly record struct Resolved(string PodPath, string DiskPath,
                                           bool Exists, long Size);

    /// <summary>
    /// Each listed path is tried against <paramref name="baseDirectory"/> as
    /// written (separators are Windows backslashes), then by file name at the
    /// folder root.
    /// </summary>
    public List<Resolved> Resolve(string? baseDirectory = null)
    {
        // An explicit directory overrides the list's own folder.
        string dir = baseDirectory ?? BaseDirectory
            ?? throw new InvalidOperationException("No base directory to resolve against.");

        var result = new List<Resolved>(Paths.Count);
        foreach (string podPath in Paths)
        {
            var full = new FileInfo(Path.Combine(
                dir, podPath.Replace('\\', Path.DirectorySeparatorChar)));
            if (!full.Exists)
            {
                // Fallback: "data\x.bmp" missing as written but present as "x.bmp" in the base
                // folder resolves to the latter.
                var byName = new FileInfo(Path.Combine(dir, Path.GetFileName(podPath)));
                if (byName.Exists) full = byName;
            }
            // Missing files stay in the result with Exists false and Size 0, so callers can report
            // them all.
            result.Add(new Resolved(podPath, full.FullName, full.Exists,
                full.Exists ? full.Length : 0));
        }
        return result;
    }

    /// <summary>
    /// Builds an archive from every listed file; fails if any listed file is missing.
    /// </summary>
    public PodArchive BuildArchive(string? baseDirectory = null,
                                   string? comment = null)
    {
        List<Resolved> resolved = Resolve(baseDirectory);
        List<Resolved> missing = resolved.Where(r => !r.Exists).ToList();
        // The exception reports every missing file in its count but names only the first 10.
        if (missing.Count > 0)
            throw new FileNotFoundException(
                $"{missing.Count} of {resolved.Count} listed files were not found:" +
                $"{Environment.NewLine}" +
                string.Join(Environment.NewLine, missing.Take(10).Select(m => "  " + m.PodPath)) +
                (missing.Count > 10 ? $"{Environment.NewLine}  … and {missing.Count - 10} more" : ""));

        var archive = PodArchive.Create();
        // With two-letter AM/PM designators the default runs to at most 36 characters, inside the
        // 79-character comment limit.
        archive.Comment = comment ?? $"Made by C-POD {DateTime.Now:M/d/yyyy h:mm:ss tt}";
        // Entries are added in the list's own order.
        foreach (Resolved r in resolved)
            archive.Add(r.PodPath, r.DiskPath);
        return archive;
    }

    /// <summary>An archive's entries as a list.</summary>
    public static LstFile FromArchive(PodArchive archive)
    {
        var lst = new LstFile();
        foreach (PodEntry e in archive.Entries) lst.Paths.Add(e.Path);
        return lst;
    }
}
