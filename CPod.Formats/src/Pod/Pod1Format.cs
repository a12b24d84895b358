using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CPod.Formats.Pod;

/// <summary>
/// The MTM2 external-pod format: an 84-byte header (entry count and comment),
/// 40-byte entry records, then the payloads.
/// </summary>
public sealed class Pod1Format : IPodFormat
{
    public const int HeaderSize = 84;
    public const int CommentSize = 80;
    public const int EntrySize = 40;
    public const int PathFieldSize = 32;

    /// <summary>31, not 32: the 32-byte field keeps its terminating NUL.</summary>
    public const int MaxPath = 31;
    public const int MaxComment = 79;

    public static readonly Pod1Format Instance = new();

    public string Name => "POD1 (MTM2)";
    /// <summary>
    /// Sizes and offsets are signed 32-bit fields, so no byte of the archive may lie beyond
    /// int.MaxValue.
    /// </summary>
    public long MaxOffset => int.MaxValue;
    public int MaxPathLength => MaxPath;
    public bool SupportsAppend => false;

    public bool CanRead(ReadOnlySpan<byte> probe, long fileLength)
    {
        if (probe.Length < HeaderSize || fileLength < HeaderSize)
            return false;
        int count = BinaryPrimitives.ReadInt32LittleEndian(probe);
        if (count < 0)
            return false;
        // Computed in long: 60,000,000 entries × 40 = 2,400,000,000 would overflow an int.
        return HeaderSize + (long)count * EntrySize <= fileLength;
    }

    public PodDirectory ReadDirectory(SafeFileHandle handle, long fileLength)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        ReadExact(handle, header, 0);

        int count = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (count < 0)
            throw new InvalidDataException($"POD entry count is negative ({count}); this is not a POD1 archive.");

        long dirEnd = HeaderSize + (long)count * EntrySize;
        if (dirEnd > fileLength)
            throw new InvalidDataException(
                $"POD claims {count:N0} entries needing {dirEnd:N0} bytes of directory, " +
                $"but the file is only {fileLength:N0} bytes.");

        // The comment occupies bytes 4–83, right after the 4-byte count.
        var dir = new PodDirectory { Comment = ReadAsciiZ(header.Slice(4, CommentSize)) };

        int recordsLen = count * EntrySize;
        byte[] records = ArrayPool<byte>.Shared.Rent(Math.Max(recordsLen, 1));
        try
        {
            // The pooled array may be longer than asked for; only the first recordsLen bytes are
            // records.
            Span<byte> r = records.AsSpan(0, recordsLen);
            if (recordsLen > 0)
                ReadExact(handle, r, HeaderSize);

            for (int i = 0; i < count; i++)
            {
                ReadOnlySpan<byte> rec = r.Slice(i * EntrySize, EntrySize);

                // The name ends at the first NUL inside the 32-byte field.
                string path = ReadAsciiZ(rec.Slice(0, PathFieldSize));

                // Record layout: name in bytes 0–31, size at 32, offset at 36, all little-endian.
                int size   = BinaryPrimitives.ReadInt32LittleEndian(rec.Slice(PathFieldSize));
                int offset = BinaryPrimitives.ReadInt32LittleEndian(rec.Slice(PathFieldSize + 4));

                if (size < 0 || offset < 0)
                    throw new InvalidDataException(
                        $"Entry {i} ('{path}') has a negative size/offset ({size}/{offset}). " +
                        $"The archive likely exceeded the 2 GB signed-offset limit when it was written.");
                // Added in long so a large offset plus size cannot wrap past int range and slip
                // through.
                if ((long)offset + size > fileLength)
                    throw new InvalidDataException(
                        $"Entry {i} ('{path}') runs past end of file: offset {offset:N0} + size {size:N0} " +
                        $"> length {fileLength:N0}.");

                dir.Entries.Add(new PodEntry(path, new PodSlicePayload(handle, offset, size)));
            }
        }
        finally { ArrayPool<byte>.Shared.Return(records); }

        return dir;
    }

    public long ComputeTotalSize(PodDirectory dir)
    {
        // Directory plus payloads: two 100-byte entries give 84 + 80 + 200 = 364 bytes.
        long total = HeaderSize + (long)dir.Entries.Count * EntrySize;
        foreach (var e in dir.Entries)
            total += e.Size;
        return total;
    }

    public void Write(Stream destination, PodDirectory dir, IProgress<PodProgress>? progress, CancellationToken ct)
    {
        int count = dir.Entries.Count;

        // Validation before the first byte is written, so a throw here leaves
        // the destination as the caller found it.
        ValidateComment(comment: dir.Comment);
        foreach (PodEntry e in dir.Entries)
            ValidatePath(e.Path);

        long total = ComputeTotalSize(dir);
        // Checked before anything is written, together with the validation above.
        if (total > MaxOffset)
            throw new PodCapacityExceededException(total, MaxOffset, Name);
        // The first payload starts right after the directory: three entries put it at 84 + 120 =
        // 204.
        long offset = HeaderSize + (long)count * EntrySize;

        // Cannot overflow: total, which includes this length, is already known to be at most
        // int.MaxValue.
        int headerLen = HeaderSize + count * EntrySize;
        byte[] header = new byte[headerLen];
        BinaryPrimitives.WriteInt32LittleEndian(header, count);
        WriteAsciiZ(header.AsSpan(4, CommentSize), dir.Comment, CommentSize);

        for (int i = 0; i < count; i++)
        {
            PodEntry e = dir.Entries[i];
            Span<byte> rec = header.AsSpan(HeaderSize + i * EntrySize, EntrySize);
            // 31-char cap, NUL included (see MaxPath).
            WriteAsciiZ(rec.Slice(0, PathFieldSize), e.Path, PathFieldSize);
            // Checked, so a size past int range throws rather than being written as a negative
            // number.
            BinaryPrimitives.WriteInt32LittleEndian(rec.Slice(PathFieldSize), checked((int)e.Size));
            // Offsets accumulate from the end of the directory.
            BinaryPrimitives.WriteInt32LittleEndian(rec.Slice(PathFieldSize + 4), checked((int)offset));
            offset += e.Size;
        }

        // Payloads must follow in exactly the order the offsets were accumulated above.
        destination.Write(header);
        progress?.Report(new PodProgress("Writing index", 0, total));

        // One 1 MiB buffer is reused for every payload copy.
        byte[] buf = ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            // Progress counts the directory bytes too, so the last report reaches total.
            long written = headerLen; // header already written

            for (int i = 0; i < count; i++)
            {
                // A cancellation between entries leaves the destination holding the directory and
                // the payloads copied so far.
                ct.ThrowIfCancellationRequested();
                PodEntry e = dir.Entries[i];

                e.Payload.CopyTo(destination, buf, ct);
                written += e.Size;
                progress?.Report(new PodProgress($"Writing {e.Path}", written, total));
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    public bool TryPatchInPlace(string path, PodDirectory dir, PodBaseline baseline,
        PodChange changes, CancellationToken ct)
    {
        if (changes.HasFlag(PodChange.Layout))
            return false;                 // size/offset fields change → full rebuild

        // Returns without ever opening the file.
        if (changes == PodChange.None)
            return true;                  // nothing changed; nothing to write

        // Same invariants the writer enforces.
        if (dir.Entries.Count != baseline.Items.Count)
            return false;
        // Validated before the file is opened, so a rejected name or comment leaves it untouched.
        ValidateComment(dir.Comment);
        foreach (PodEntry e in dir.Entries)
            ValidatePath(e.Path);

        // Other readers may keep the file open during the patch; other writers may not.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        SafeFileHandle handle = fs.SafeFileHandle;

        if (changes.HasFlag(PodChange.Comment))
        {
            Span<byte> comment = stackalloc byte[CommentSize];
            WriteAsciiZ(comment, dir.Comment, CommentSize);
            // The comment field begins at offset 4, after the entry count.
            RandomAccess.Write(handle, comment, 4);
        }

        // Names and order both live in the entry records; write the records
        // as one buffer rather than poking the file per field.
        if (changes.HasFlag(PodChange.Names) || changes.HasFlag(PodChange.Order))
        {
            int dirBytes = dir.Entries.Count * EntrySize;
            byte[] recBuf = ArrayPool<byte>.Shared.Rent(Math.Max(dirBytes, 1));
            try
            {
                Span<byte> region = recBuf.AsSpan(0, dirBytes);
                // True whenever Order is set, with or without Names; every record then takes its
                // offset from the payload's own slice.
                bool reordered = changes.HasFlag(PodChange.Order);

                for (int i = 0; i < dir.Entries.Count; i++)
                {
                    PodEntry e = dir.Entries[i];
                    long size;
                    long offset;

                    if (reordered)
                    {
                        // The payload stays where it already is on disk; a payload
                        // that is not a disk slice has no offset to write.
                        if (e.Payload is not PodSlicePayload slice)
                            return false;

                        size = e.Size;
                        offset = slice.SourceOffset;
                    }
                    else
                    {
                        // Rename only: size and offset come from the baseline,
                        // never from e.Size.
                        size = baseline.Items[i].Size;
                        offset = baseline.Items[i].Offset;
                    }

                    Span<byte> rec = region.Slice(i * EntrySize, EntrySize);
                    WriteAsciiZ(rec.Slice(0, PathFieldSize), e.Path, PathFieldSize);
                    BinaryPrimitives.WriteInt32LittleEndian(rec.Slice(PathFieldSize),  checked((int)size));
                    BinaryPrimitives.WriteInt32LittleEndian(rec.Slice(PathFieldSize + 4), checked((int)offset));
                }

                // With no entries there are no records to write.
                if (dirBytes > 0)
                    RandomAccess.Write(handle, region, HeaderSize);
            }
            finally { ArrayPool<byte>.Shared.Return(recBuf); }
        }

        if (changes.HasFlag(PodChange.SameSizePayloads))
        {
            byte[] buf = ArrayPool<byte>.Shared.Rent(1 << 20);
            try
            {
                for (int i = 0; i < dir.Entries.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    PodEntry e = dir.Entries[i];
                    PodBaseline.Item bi = baseline.Items[i];

                    // Already in place, or a reorder's record already points at it where it stands.
                    if (e.Payload is PodSlicePayload s && (s.SourceOffset == bi.Offset || changes.HasFlag(PodChange.Order)))
                        continue;

                    // A payload that moved must fill exactly its old extent; otherwise the patch
                    // returns false.
                    if (e.Size != bi.Size)
                        return false;   // not actually same-size — fall back to rebuild

                    using Stream src = e.Payload.OpenRead();
                    // New bytes overwrite the old payload at the offset the directory already
                    // records.
                    long dst = bi.Offset;
                    int read;
                    while ((read = src.Read(buf)) > 0)
                    {
                        RandomAccess.Write(handle, buf.AsSpan(0, read), dst);
                        dst += read;
                    }
                }
            }
            finally { ArrayPool<byte>.Shared.Return(buf); }
        }

        fs.Flush(flushToDisk: true);   // patch must be durable, same as a rebuild
        return true;
    }

    // ---- byte-level helpers ----

    /// <summary>
    /// Rejects a comment the 80-byte field cannot hold together with its terminating NUL.
    /// </summary>
    public static void ValidateComment(string comment)
    {
        // 79 characters plus the terminating NUL fill the 80-byte field.
        if (comment.Length > MaxComment)
            throw new ArgumentException(
                $"POD1 comments are limited to {MaxComment} characters (80-byte null-terminated " +
                $"field); this one is {comment.Length}.", nameof(comment));
    }

    /// <summary>Path-field rules shared by the writers: a path must fit NUL-terminated in
    /// 32 bytes, must not be blank, and characters a byte field cannot carry are refused
    /// rather than substituted.</summary>
    public static void ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("POD entry path cannot be empty.", nameof(path));
        if (path.Length > MaxPath)
            throw new ArgumentException(
                $"POD1 entry paths are limited to {MaxPath} characters (32-byte null-terminated field); " +
                $"'{path}' is {path.Length}.", nameof(path));
        foreach (char c in path)
        {
            // A NUL would end the name early when it is read back; other control characters are
            // refused along with it.
            if (c < 0x20 || c == 0x7F)
                throw new ArgumentException(
                    $"POD entry path '{path}' contains control character U+{(int)c:X4}.", nameof(path));
            // Characters up to U+00FF map to one byte each and read back unchanged through
            // Latin-1.
            if (c > 0xFF)
                throw new ArgumentException(
                    $"POD entry path '{path}' contains '{c}' (U+{(int)c:X4}), which a POD1 byte " +
                    $"field cannot hold.", nameof(path));
        }
    }

    private static string ReadAsciiZ(ReadOnlySpan<byte> field)
    {
        int nul = field.IndexOf((byte)0);
        if (nul < 0) nul = field.Length;
        // Latin-1 maps each byte to the same code point, so names round-trip with WriteAsciiZ.
        return Encoding.Latin1.GetString(field[..nul]);
    }

    private static void WriteAsciiZ(Span<byte> field, string value, int size)
    {
        // More than size-1 characters means the terminating NUL would be dropped
        // and the next byte field corrupted. Oversize values are rejected, never truncated.
        if (value.Length > size - 1)
            throw new ArgumentException(
                $"'{value}' is {value.Length} characters and will not fit a {size}-byte " +
                $"null-terminated field. Nothing was written.", nameof(value));

        // Rejected, never substituted.
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] > 0xFF)
                throw new ArgumentException(
                    $"'{value}' contains '{value[i]}' (U+{(int)value[i]:X4}) at position {i}, which " +
                    $"a POD1 byte field cannot hold. Nothing was written.", nameof(value));
        }

        // Zeroing the whole field supplies the terminator and padding, and clears stale bytes left
        // in pooled buffers such as recBuf.
        field[..size].Clear();
        for (int i = 0; i < value.Length; i++)
            field[i] = (byte)value[i];
    }

    private static void ReadExact(SafeFileHandle handle, Span<byte> buffer, long offset)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            // RandomAccess.Read may return fewer bytes than requested; it returns 0 at end of
            // file, which becomes an error here.
            int n = RandomAccess.Read(handle, buffer[total..], offset + total);
            if (n <= 0)
                throw new EndOfStreamException($"Unexpected end of POD at offset {offset + total}.");
            total += n;
        }
    }
}
