/*
 * Holds an open POD archive and its staged edits, and commits them by patching in place or by full
 * rewrite. Open reads the directory once and snapshots it as a baseline of paths, source offsets
 * and sizes. Every later edit mutates the live Directory only. DetectChanges compares that
 * directory against the baseline to classify the edit, and Save uses the result to choose between
 * TryPatchInPlace and FullRewrite. Both routes end in Reopen, which re-reads the file on disk and
 * takes a fresh baseline so the next comparison starts from what was actually written.
 */
using System.Buffers;

namespace CPod.Formats.Pod;

/// <summary>
/// An open POD archive — the unit an application works with.
///
/// The archive keeps its original file open and every unchanged entry reads its payload
/// straight out of it. That is what makes opening instantaneous and keeps memory flat
/// regardless of archive size: a 1.5 GB original is 1.5 GB on disk, not 1.5 GB of RAM.
///
/// Edits are recorded, not applied. <see cref="Save"/> decides how to commit them:
/// edits that leave the layout unchanged are patched in place; anything else is
/// streamed into a new file and atomically swapped over the old one, so the original
/// is never modified until the new copy is complete and flushed.
/// </summary>
public sealed class PodArchive : IDisposable
{
    private readonly IPodFormat _format;
    /// <summary>
    /// The open original; null for an archive made by Create, and briefly null while a save swaps
    /// files.
    /// </summary>
    private FileStream? _source;
    /// <summary>
    /// Snapshot of the directory as last read from disk; DetectChanges diffs against it and Reopen
    /// replaces it.
    /// </summary>
    private PodBaseline _baseline;
    private bool _disposed;

    private PodArchive(IPodFormat format, FileStream? source, PodDirectory dir,
                       PodBaseline baseline, string? path)
    {
        _format = format;
        _source = source;
        _baseline = baseline;
        Directory = dir;
        FilePath = path;
    }

    /// <summary>The live directory. Mutate through this; the archive diffs against loaded state on save.</summary>
    public PodDirectory Directory { get; }

    public IPodFormat Format => _format;

    /// <summary>The POD path, or <c>null</c> for an archive that has never been saved.</summary>
    public string? FilePath { get; private set; }

    /// <summary>The entries in on-disk order.</summary>
    public List<PodEntry> Entries => Directory.Entries;

    public string Comment
    {
        get => Directory.Comment;
        // A null comment is stored as an empty string, so the ordinal comparison in DetectChanges
        // never meets null.
        set => Directory.Comment = value ?? "";
    }

    /// <summary>What the archive would occupy if saved now.</summary>
    public long ProjectedSize => _format.ComputeTotalSize(Directory);

    /// <summary>
    /// Ratio of projected size to the format's offset limit, for example 0.75 when the projected
    /// size is three quarters of MaxOffset; it goes above 1.0 when Save would throw
    /// PodCapacityExceededException.
    /// </summary>
    public double CapacityUsed => (double)ProjectedSize / _format.MaxOffset;

    // ------------------------------------------------------------------ open / create

    private static FileShare ShareFor(PodOpenMode mode)
        => mode == PodOpenMode.Reference ? FileShare.Read : FileShare.Read | FileShare.Write | FileShare.Delete;

    /// <summary>
    /// In Reference mode other processes may only read the file; in Edit mode they may also write
    /// or delete it.
    /// </summary>
    public static PodArchive Open(string path, IPodFormat? format = null,
                                  PodOpenMode mode = PodOpenMode.Edit)
    {
        // A buffer size of 1 turns off FileStream buffering, because reads go through RandomAccess
        // on the handle rather than through the stream.
        var source = new FileStream(path, FileMode.Open, FileAccess.Read, ShareFor(mode), 1,
                                    FileOptions.RandomAccess);
        try
        {
            // Format sniffing runs only when the caller supplied no format.
            format ??= Detect(source);
            var dir = format.ReadDirectory(source.SafeFileHandle, source.Length);
            return new PodArchive(format, source, dir, SnapshotOf(dir), path);
        }
        catch
        {
            // Without this the handle would leak whenever detection or directory parsing throws.
            source.Dispose();
            throw;
        }
    }

    /// <summary>
    /// With no source and an empty baseline, DetectChanges reports Layout, so the first Save always
    /// goes through FullRewrite and needs an explicit path.
    /// </summary>
    public static PodArchive Create(IPodFormat? format = null)
    {
        format ??= Pod1Format.Instance;
        var dir = new PodDirectory();
        return new PodArchive(format, null, dir, new PodBaseline(), null);
    }

    private static IPodFormat Detect(FileStream fs)
    {
        Span<byte> head = stackalloc byte[Pod1Format.HeaderSize];
        // The read may return fewer bytes than HeaderSize on a short file, so only head[..read] is
        // passed on.
        int read = RandomAccess.Read(fs.SafeFileHandle, head, 0);

        // A POD file is started by its header, and that structure is what we recognise.
        if (Pod1Format.Instance.CanRead(head[..read], fs.Length))
            return Pod1Format.Instance;

        // An unrecognised file is explained by PodDoctor, and its summary becomes the exception
        // message.
        throw new InvalidDataException(
            PodDoctor.Diagnose(fs.SafeFileHandle, fs.Length, fs.Name).Summary);
    }

    private static PodBaseline SnapshotOf(PodDirectory dir)
    {
        var items = new PodBaseline.Item[dir.Entries.Count];
        for (int i = 0; i < items.Length; i++)
        {
            var e = dir.Entries[i];
            // Entries that do not read from the original get offset -1, which IsPureReorder treats
            // as an immediate disqualifier.
            long off = e.Payload is PodSlicePayload s ? s.SourceOffset : -1;
            items[i] = new PodBaseline.Item(e.Path, off, e.Size);
        }
        return new PodBaseline { Comment = dir.Comment, Items = items };
    }

    // ------------------------------------------------------------------ staging edits

    public PodEntry Add(string podPath, string sourceFile)
    {
        // Add normalizes the path but neither validates it nor checks for an existing entry with
        // that path, so duplicates are possible; Find returns the first.
        var entry = new PodEntry(Normalize(podPath), new FilePayload(sourceFile));
        Entries.Add(entry);
        return entry;
    }

    public PodEntry Add(string podPath, ReadOnlyMemory<byte> data)
    {
        var entry = new PodEntry(Normalize(podPath), new MemoryPayload(data));
        Entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Removing an entry changes the count, so DetectChanges reports Layout.
    /// </summary>
    public bool Remove(PodEntry entry) => Entries.Remove(entry);

    public int RemoveAll(Func<PodEntry, bool> predicate) => Entries.RemoveAll(e => predicate(e));

    /// <summary>
    /// Unlike Add, a rename is validated before it is assigned, so an invalid name throws and
    /// leaves the entry unchanged.
    /// </summary>
    public void Rename(PodEntry entry, string newPath)
    {
        string p = Normalize(newPath);
        Pod1Format.ValidatePath(p);
        entry.Path = p;
    }

    public bool MoveTo(PodEntry entry, int newIndex)
    {
        int from = Entries.IndexOf(entry);
        if (from < 0) return false;
        // Out-of-range targets are clamped: with five entries, MoveTo(entry at index 1, 10) clamps
        // to 4, and removal then insertion makes it the last entry.
        newIndex = Math.Clamp(newIndex, 0, Entries.Count - 1);
        // Returns false for an entry not in the list or a move to its current index, so the list
        // is left untouched.
        if (newIndex == from) return false;

        Entries.RemoveAt(from);
        Entries.Insert(newIndex, entry);
        return true;
    }

    /// <summary>
    /// The new payload is no longer a slice, so DetectChanges sees SameSizePayloads if the size
    /// matches the loaded size, and Layout otherwise.
    /// </summary>
    public void Replace(PodEntry entry, string sourceFile) => entry.Payload = new FilePayload(sourceFile);

    public void Replace(PodEntry entry, ReadOnlyMemory<byte> data) => entry.Payload = new MemoryPayload(data);

    /// <summary>Adds a file under <paramref name="podPath"/>, replacing any existing entry with the same path.</summary>
    public bool AddOrReplace(string podPath, string sourceFile)
    {
        string path = Normalize(podPath);
        Pod1Format.ValidatePath(path);
        var existing = Find(path);
        // Returns true when an existing entry was replaced and false when a new one was appended.
        if (existing != null) { Replace(existing, sourceFile); return true; }
        Add(path, sourceFile);
        return false;
    }

    public PodEntry? Find(string podPath)
    {
        string want = Normalize(podPath);
        // Matching ignores case, so "Data\\A.BIN" finds "data\\a.bin".
        return Entries.FirstOrDefault(e => string.Equals(e.Path, want, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Backslash-separated, no leading separator — POD's own convention.</summary>
    public static string Normalize(string podPath) => podPath.Replace('/', '\\').TrimStart('\\');

    // ------------------------------------------------------------------ change detection

    public PodChange DetectChanges()
    {
        // Create-made archives have no file to patch, so every save counts as a layout change.
        if (_source == null) return PodChange.Layout; // nothing to patch in place; everything is new

        PodChange changes = PodChange.None;
        if (!string.Equals(Directory.Comment, _baseline.Comment, StringComparison.Ordinal))
            changes |= PodChange.Comment;

        // Any added or removed entry shifts the directory, which cannot be patched, so the scan
        // stops here.
        if (Entries.Count != _baseline.Items.Count)
            return changes | PodChange.Layout;

        // A pure reorder gets its own answer rather than falling through to a full rewrite.
        if (IsPureReorder(out bool renamed))
        {
            changes |= PodChange.Order;
            if (renamed) changes |= PodChange.Names;
            return changes;
        }

        // Past this point the count is equal, so entries are compared by position with the
        // baseline item at the same index.
        for (int i = 0; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            var loaded = _baseline.Items[i];
            // An entry counts as untouched only while it still reads the same slice of the
            // original at the same size.
            bool unchanged = entry.Payload is PodSlicePayload s
                          && s.SourceOffset == loaded.Offset
                          && entry.Size == loaded.Size;
            if (!unchanged)
            {
                // A slice that moved still holds another entry's slot, so writing it over its own
                // would overwrite data a record still points at.
                if (entry.Size == loaded.Size && entry.Payload is not PodSlicePayload)
                    changes |= PodChange.SameSizePayloads;      // patchable in place
                else
                    return changes | PodChange.Layout;           // shifts everything after it
            }
            // Compared ordinally, so a case-only rename still counts as a name change.
            if (!string.Equals(entry.Path, loaded.Path, StringComparison.Ordinal))
                changes |= PodChange.Names;
        }
        return changes;
    }

    // Offsets are not unique — duplicate entries can share one — so the comparison is a
    // multiset over (offset, size), never a lookup per entry.
    private bool IsPureReorder(out bool renamed)
    {
        renamed = false;
        // Counts of each (offset, size) pair in the baseline; duplicates raise the count instead
        // of colliding.
        var loaded = new Dictionary<(long, long), int>(_baseline.Items.Count);
        foreach (var b in _baseline.Items)
        {
            // A baseline item with offset -1 was not read from disk, so no reorder of on-disk
            // slots can describe it.
            if (b.Offset < 0) return false;
            var key = (b.Offset, b.Size);
            loaded[key] = loaded.GetValueOrDefault(key) + 1;
        }

        bool moved = false;
        for (int i = 0; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            if (entry.Payload is not PodSlicePayload slice) return false;

            var key = (slice.SourceOffset, entry.Size);
            // Each current slice consumes one baseline occurrence. For baseline offsets [100, 200,
            // 300] and entries [200, 100, 300], all three keys match and the map empties.
            if (!loaded.TryGetValue(key, out int left) || left == 0) return false;
            if (left == 1) loaded.Remove(key);
            else loaded[key] = left - 1;

            // Having every slice somewhere in the baseline is not enough; at least one must sit at
            // a different index than before.
            if (slice.SourceOffset != _baseline.Items[i].Offset) moved = true;
        }
        if (!moved || loaded.Count > 0) return false; // not a permutation, or nothing actually moved

        // A reorder may also carry renames: compare the set of names regardless of order.
        renamed = !Entries.Select(e => e.Path).OrderBy(p => p, StringComparer.Ordinal)
                          .SequenceEqual(_baseline.Items.Select(b => b.Path).OrderBy(p => p, StringComparer.Ordinal),
                                         StringComparer.Ordinal);
        return true;
    }

    /// <summary>
    /// Recomputed on each read, including the reorder scan, so it costs a full pass over the
    /// entries.
    /// </summary>
    public bool IsDirty => DetectChanges() != PodChange.None;

    // ------------------------------------------------------------------ save

    /// <param name="targetPath">null = overwrite in place (requires the archive to already live at a path).</param>
    /// <remarks>
    /// On a capacity problem this throws before the file on disk has been modified.
    /// </remarks>
    public void Save(string? targetPath = null, IProgress<PodProgress>? progress = null,
                     CancellationToken ct = default)
    {
        // A null target falls back to the current path; for an archive that was never saved, both
        // are null and this throws.
        targetPath ??= FilePath ?? throw new InvalidOperationException(
            "This archive has never been saved; a target path is required.");

        // Only an open source can be patched; paths are compared as full paths ignoring case, so a
        // relative path to the same file still counts as the same file.
        bool sameFile = _source != null &&
                        string.Equals(Path.GetFullPath(targetPath), Path.GetFullPath(FilePath!),
                                      StringComparison.OrdinalIgnoreCase);
        long projected = ProjectedSize;
        // Checked before any backup, patch or temporary file, so a capacity failure leaves the
        // disk unchanged.
        if (projected > _format.MaxOffset)
            throw new PodCapacityExceededException(projected, _format.MaxOffset, _format.Name);

        // A layout change cannot be patched into place at all.
        if (sameFile)
        {
            PodChange change = DetectChanges();
            // Saving unchanged content to its own path returns without touching the file.
            if (change == PodChange.None)
            {
                progress?.Report(new PodProgress("No changes", 1, 1));
                return;
            }

            if ((change & PodChange.Layout) == 0)
            {
                // A patch alters the only copy, so the backup must be copied before the patch, not
                // moved afterwards.
                if (KeepBackup) CopyBackup(targetPath, progress, ct);
                progress?.Report(new PodProgress("Patching", 0, 1));

                // The source stream is held open for every unchanged payload, so it is
                // released first.
                _source!.Dispose();
                _source = null;
                try
                {
                    // A false return means the format declined to patch, which is distinct from a
                    // failure, which throws.
                    if (_format.TryPatchInPlace(targetPath, Directory, _baseline, change, ct))
                    {
                        // Reopen restores the source handle and resets the baseline to the patched
                        // content.
                        Reopen(targetPath);
                        progress?.Report(new PodProgress("Saved", 1, 1));
                        return;
                    }
                }
                catch
                {
                    // The handle was already released, so it is restored before rethrowing;
                    // otherwise the archive would be left without a source.
                    Reopen(targetPath);
                    throw;
                }
                // The patch declined; fall back to a full rewrite.
                Reopen(targetPath);
            }
        }

        // Reached for layout changes, a different target path, an archive with no source, or a
        // declined patch.
        FullRewrite(targetPath, progress, ct);
    }

    /// <summary>
    /// Whether a same-path save keeps the previous archive at <see cref="BackupPathFor"/>.
    /// Off by default: a copy is a second POD-sized file on disk.
    /// </summary>
    public bool KeepBackup { get; set; }

    /// <summary>The backup the app keeps beside the archive when <see cref="KeepBackup"/> is set.</summary>
    public static string BackupPathFor(string path) => path + ".bak";

    /// <summary>
    /// Used only on the patch route; FullRewrite moves the old file aside instead of copying it.
    /// </summary>
    private static void CopyBackup(string targetPath, IProgress<PodProgress>? progress,
                                   CancellationToken ct)
    {
        // First save ever: there is nothing to back up.
        if (!File.Exists(targetPath)) return;

        ct.ThrowIfCancellationRequested();
        // Reported, because copying a large archive can take long enough to look like a hang.
        progress?.Report(new PodProgress("Backing up", 0, 1));
        // An earlier backup is overwritten, so only one previous generation is kept.
        File.Copy(targetPath, BackupPathFor(targetPath), overwrite: true);
    }

    /// <summary>
    /// Writes the whole archive to a temporary file beside the target and then moves it over the
    /// target.
    /// </summary>
    private void FullRewrite(string targetPath, IProgress<PodProgress>? progress,
                             CancellationToken ct)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(targetPath))!;
        // Creates the target's folder if it does not exist yet.
        System.IO.Directory.CreateDirectory(dir);

        // The temporary file lives beside the destination so the final MoveFile stays on
        // one volume and is an atomic rename rather than a copy.
        string tmp = Path.Combine(dir, $".cpod-{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails rather than clobber an existing file; the 1 MiB buffer suits one
            // long sequential write.
            using (var dest = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                                             FileShare.None, 1 << 20, FileOptions.SequentialScan))
            {
                // The old source is still open throughout the write and is released only once the
                // new copy is complete.
                _format.Write(dest, Directory, progress, ct);
                // Forced to disk before the swap, so the rename never exposes a file whose data is
                // still only in cache.
                dest.Flush(flushToDisk: true);
            }

            // The source must be closed before the move can replace or rename the file it holds.
            _source?.Dispose();
            _source = null;

            // Out of the way rather than overwritten.
            if (KeepBackup && File.Exists(targetPath))
            {
                string backup = BackupPathFor(targetPath);
                // Any stale backup is cleared first because this File.Move does not overwrite.
                TryDelete(backup);
                File.Move(targetPath, backup);
            }
            // The target is replaced by the finished temporary file in a single move.
            File.Move(tmp, targetPath, overwrite: true);
        }
        catch
        {
            // The temporary file is removed on any failure, including cancellation thrown from
            // Write.
            TryDelete(tmp);
            // The old file is still intact — Reopen it so the archive is usable again.
            if (_source == null && FilePath != null && File.Exists(FilePath)) Reopen(FilePath);
            throw;
        }

        // Re-reading also turns every added or replaced entry into a slice of the new file.
        Reopen(targetPath);
        progress?.Report(new PodProgress("Saved", 1, 1));
    }

    private void Reopen(string path)
    {
        _source?.Dispose();
        // This reopen shares read access only, even for an archive first opened in Edit mode.
        _source = new FileStream(path, FileMode.Open, FileAccess.Read,
                                 FileShare.Read, 1, FileOptions.RandomAccess);
        FilePath = path;

        // Re-read so entries saved by this pass point at the *new* file, and the baseline
        // is once again a true description of what is on disk.
        var fresh = _format.ReadDirectory(_source.SafeFileHandle, _source.Length);
        // The existing Directory object is refilled rather than replaced because the property is
        // get-only and callers may hold it; PodEntry instances held from before the save are no
        // longer in the list.
        Directory.Comment = fresh.Comment;
        Directory.Entries.Clear();
        Directory.Entries.AddRange(fresh.Entries);
        _baseline = SnapshotOf(Directory);
    }

    // ------------------------------------------------------------------ read / extract

    public byte[] Read(PodEntry entry)
    {
        // The buffer is sized from entry.Size, and ReadExactly throws if the payload yields fewer
        // bytes.
        var buf = new byte[entry.Size];
        using var s = entry.Payload.OpenRead();
        s.ReadExactly(buf);
        return buf;
    }

    public void Extract(PodEntry entry, string destinationFile)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(destinationFile));
        // Creates the destination's parent folders, if any, before the file is opened.
        if (dir != null) System.IO.Directory.CreateDirectory(dir);

        // A single pooled 1 MiB buffer is used for the copy and always returned, even if the copy
        // throws.
        var arr = ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            // FileMode.Create overwrites an existing destination file.
            using var dest = new FileStream(destinationFile, FileMode.Create, FileAccess.Write,
                                            FileShare.None, 1 << 16, FileOptions.SequentialScan);
            entry.Payload.CopyTo(dest, arr);
        }
        finally { ArrayPool<byte>.Shared.Return(arr); }
    }

    public enum ExtractLayout
    {
        /// <summary>Recreate the POD folder tree under the destination.</summary>
        PreserveDirectories,
        /// <summary>Everything into one folder; colliding names are disambiguated, never overwritten.</summary>
        Flat,
    }

    /// <summary>
    /// What <see cref="ExtractAll"/> produced, including which files were renamed and why.
    /// A flat extraction that silently renamed its collisions would hand back files under
    /// names that no longer match anything — worse than not extracting them at all.
    /// </summary>
    public sealed record ExtractResult(int Files, long Bytes, IReadOnlyList<string> Renamed);

    /// <summary>
    /// Extracts every entry, in the order chosen by ExtractMany rather than directory order.
    /// </summary>
    public ExtractResult ExtractAll(string destinationDir, ExtractLayout layout = ExtractLayout.PreserveDirectories,
                                    IProgress<PodProgress>? progress = null, CancellationToken ct = default)
        => ExtractMany(Entries, destinationDir, layout, progress, ct);

    public ExtractResult ExtractMany(IEnumerable<PodEntry> entries, string destinationDir,
                                     ExtractLayout layout = ExtractLayout.PreserveDirectories,
                                     IProgress<PodProgress>? progress = null, CancellationToken ct = default)
    {
        // Visits each payload slice by ascending offset, so extraction reads the POD
        // front-to-back.
        var list = entries.OrderBy(static e => e.Payload is PodSlicePayload s ? s.SourceOffset : long.MaxValue).ToList();
        // The progress total is the sum of sizes of the entries that will be visited, so the final
        // report reaches done == total.
        long totalBytes = list.Sum(static e => e.Size);
        long done = 0;
        int files = 0;
        // Case-insensitive, so that names differing only in case do not overwrite one another on
        // case-insensitive file systems.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var renamed = new List<string>();

        System.IO.Directory.CreateDirectory(destinationDir);
        var arr = ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            foreach (var entry in list)
            {
                ct.ThrowIfCancellationRequested();

                string outPath;
                if (layout == ExtractLayout.Flat)
                {
                    // Flat mode keeps only the file name, so collisions are expected and resolved
                    // here.
                    string name = Path.GetFileName(entry.Path);
                    if (!taken.Add(name))
                    {
                        // The first fallback folds the folder into the name: a second "b.txt" from
                        // "maps\\b.txt" becomes "maps_b.txt". If that is taken too, numbered names
                        // follow: "b_2.txt", "b_3.txt", and so on.
                        string dir = Path.GetDirectoryName(entry.Path)?.Replace('\\', '_') ?? "";
                        string alt = dir.Length > 0 ? dir + "_" + name : name;
                        int n = 2;
                        while (!taken.Add(alt))
                            alt = $"{Path.GetFileNameWithoutExtension(name)}_{n++}{Path.GetExtension(name)}";
                        // Each rename is recorded as "old -> new" so the caller can report it.
                        renamed.Add(entry.Path + " -> " + alt);
                        name = alt;
                    }
                    outPath = Path.Combine(destinationDir, name);
                }
                else
                {
                    // With PreserveDirectories, POD separators become platform separators under
                    // the destination.
                    outPath = Path.Combine(destinationDir,
                        entry.Path.Replace('\\', Path.DirectorySeparatorChar));
                    // A rooted or parent-directory entry path would write outside the destination folder.
                    if (!Imaging.BatchConverter.IsInsideDirectory(destinationDir, outPath))
                        throw new InvalidDataException($"{entry.Path} points outside the destination folder.");
                    // Every intermediate folder of the entry path is created on demand.
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                }

                // FileMode.Create overwrites an existing file at that path; only Flat mode guards
                // against collisions among this run's entries.
                using (var dest = new FileStream(outPath, FileMode.Create, FileAccess.Write,
                                                 FileShare.None, 1 << 16, FileOptions.SequentialScan))
                {
                    // Cancellation is passed into the copy, so a large entry can also be
                    // interrupted while it is being copied.
                    entry.Payload.CopyTo(dest, arr, ct);
                }

                files++;
                done += entry.Size;
                progress?.Report(new PodProgress("Extracting " + entry.Path, done, totalBytes));
            }
        }
        finally { ArrayPool<byte>.Shared.Return(arr); }

        // Bytes is the sum of entry sizes written, not the size measured on disk.
        return new ExtractResult(files, done, renamed);
    }

    /// <summary>Write a .lst for this archive.</summary>
    public void WriteListFile(string path) => LstFile.FromArchive(this).Save(path);

    // ------------------------------------------------------------------ lifecycle

    private static void TryDelete(string path)
    {
        // Errors are swallowed so that cleanup never hides the exception that triggered it.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    public void Dispose()
    {
        // Repeated calls do nothing; payloads and the Directory object stay untouched.
        if (_disposed) return;
        _disposed = true;
        _source?.Dispose();
        _source = null;
    }
}
