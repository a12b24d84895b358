/*
 * Explains, for a dialog, why a file failed to open as a POD1 archive. Diagnose runs three tests
 * in turn: a size floor, a comparison of the first bytes against a labelled table of magic
 * numbers, and a sampled entropy estimate of the file's contents. ReadableShare reads up to 256
 * evenly spaced 2 KiB windows and counts those whose byte entropy, from Entropy, falls below the
 * threshold. That share decides between an unsupported-but-readable file, high-entropy data and
 * corruption, and is reported as IntactPercent.
 */
using Microsoft.Win32.SafeHandles;

namespace CPod.Formats.Pod;

/// <summary>A diagnosis of a file that is not a POD this build can open, with what to do about it.</summary>
/// <param name="Kind">What was recognised about the file.</param>
/// <param name="Summary">A plain-language explanation suitable for a dialog.</param>
/// <param name="IntactPercent">How much of the file still reads as data, in percent.</param>
public sealed record PodDiagnosis(PodRejection Kind, string Summary, double IntactPercent)
{
    /// <summary>
    /// The summary alone is what users see, so it doubles as the string form.
    /// </summary>
    public override string ToString() => Summary;
}

/// <summary>
/// The caller-side half of refused-input handling: explains a file that is not a POD this
/// build opens, in a way the user can act on, rather than collapsing every case into
/// "error: invalid POD":
///
/// 1. **Recognised, but not POD1** — POD2 through POD5 use the .POD extension too, so this
///    names the format instead of implying a corrupt POD1.
/// 2. **Another format entirely** — ZIP, RAR, and the rest are identified by magic bytes.
/// 3. **Unreadable or damaged** — the share of the file that still reads as data tells an
///    unsupported format, compressed or encrypted data, and a damaged POD apart.
///
/// This only runs on a path that has already failed to open, so it never slows the normal
/// case.
/// </summary>
public static class PodDoctor
{
    /// <summary>At most this many 2KiB windows are sampled, across a file of any size.</summary>
    private const int Samples = 256;
    /// <summary>
    /// Every window must be read in full; a short read ends sampling.
    /// </summary>
    private const int WindowSize = 2048;

    /// <summary>Bits per byte at or above which a window reads as compressed or random rather than data.</summary>
    private const double HighEntropy = 6.5;
    /// <summary>Share of readable windows above which the file counts as readable.</summary>
    private const double IslandFloor = 0.5;

    // Recognised magic bytes.
    private static readonly (string Name, byte[] Magic)[] KnownFormats =
    [
        ("a POD2 archive (a later Terminal Reality game — this build reads POD1 only)", "POD2"u8.ToArray()),
        ("a POD3 archive (a later Terminal Reality game — this build reads POD1 only)", "POD3"u8.ToArray()),
        ("a POD4 archive (a later Terminal Reality game — this build reads POD1 only)", "POD4"u8.ToArray()),
        ("a POD5 archive (a later Terminal Reality game — this build reads POD1 only)", "POD5"u8.ToArray()),
        ("a ZIP archive",                   [ 0x50, 0x4B, 0x03, 0x04 ]),
        ("a ZIP archive (empty)",           [ 0x50, 0x4B, 0x05, 0x06 ]),
        ("a RAR archive",                   "Rar!"u8.ToArray()),
        ("a 7-Zip archive",                 [ 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C ]),
        ("a gzip stream",                   [ 0x1F, 0x8B ]),
        ("a Microsoft cabinet",             "MSCF"u8.ToArray()),
        ("a Windows executable",            "MZ"u8.ToArray()),
        ("a bitmap",                        "BM"u8.ToArray()),
        ("a PNG image",                     [ 137, 0x50, 0x4E, 0x47 ]),
        ("a RIFF file (WAV or AVI)",        "RIFF"u8.ToArray()),
    ];

    /// <summary>
    /// Only the handle is read; the name contributes just its file-name part to the messages.
    /// </summary>
    public static PodDiagnosis Diagnose(SafeFileHandle handle, long length, string name)
    {
        string file = Path.GetFileName(name);

        // Below a header this cannot be any format in the series, damaged or not.
        if (length < Pod1Format.HeaderSize)
        {
            return new PodDiagnosis(PodRejection.TooSmall,
                $"'{file}' is {length:N0} bytes. An empty POD is {Pod1Format.HeaderSize} bytes of " +
                $"header, so there is not enough here to be one.", 0);
        }

        // Sixteen bytes cover the longest magic in the table; read can be smaller on short files,
        // and the length check below guards that.
        Span<byte> head = stackalloc byte[16];
        int read = RandomAccess.Read(handle, head, 0);
        // Entries are tried in table order and the first matching prefix wins.
        foreach (var (format, magic) in KnownFormats)
        {
            if (read >= magic.Length && head[..magic.Length].SequenceEqual(magic))
            {
                // A recognised format is reported as fully intact, since its content was never
                // measured.
                return new PodDiagnosis(PodRejection.OtherFormat,
                    $"'{file}' is {format}, not a POD1 archive.", IntactPercent: 100);
            }
        }

        // Only reached when no magic matched, so the sampling cost is paid only by unidentified
        // files.
        double intact = ReadableShare(handle, length);
        // More than half the windows reading as data points to an unknown format rather than
        // damage.
        if (intact > IslandFloor)
        {
            return new PodDiagnosis(PodRejection.Unrecognised,
                $"'{file}' does not begin with a POD directory, and it matches no format this " +
                $"build knows. Its contents are otherwise readable, so this is more likely an " +
                $"unsupported format than a damaged file.", intact * 100);
        }

        if (intact * 100 < IslandFloor)
        {
            return new PodDiagnosis(PodRejection.NotData,
                $"'{file}' is high-entropy from beginning to end, with no readable structure " +
                $"anywhere in it. That is compressed or encrypted data rather than a damaged POD.",
                intact * 100);
        }

        // Everything not classified above is reported as corruption; for example, a share of 0.125
        // is shown as "12.5%".
        string pct = $"{intact * 100:N1}%";
        return new PodDiagnosis(PodRejection.Corrupted,
            $"'{file}' appears to be CORRUPTED rather than a different format. Only about " +
            $"{pct} of it still looks like real data — the rest, including the header " +
            $"and directory at the start of the file, has been overwritten. " +
            $"Fragments survive, but an archive cannot be rebuilt without its directory: " +
            $"nothing records which files it held or where they began. If you have a " +
            $"backup or a PodZipped copy, use that.", intact * 100);
    }

    /// <summary>
    /// Fraction of sampled 2KiB windows that read as data (entropy below
    /// <see cref="HighEntropy"/>). A file with nothing to sample counts as fully readable.
    /// </summary>
    private static double ReadableShare(SafeFileHandle handle, long length)
    {
        int sampled = 0, readable = 0;
        var window = new byte[WindowSize];
        // The step spreads samples over the whole file, but never closer than one window. A 10 MiB
        // file gives 10,485,760 / 256 = 40,960 bytes between windows; a 4 KiB file gives a step of
        // 2,048 and two windows.
        long step = Math.Max(WindowSize, length / Samples);

        // Stops at the last whole window or at 256 samples, whichever comes first.
        for (long offset = 0; offset + WindowSize <= length && sampled < Samples; offset += step)
        {
            int n = RandomAccess.Read(handle, window, offset);
            if (n < WindowSize) break;
            sampled++;
            if (Entropy(window, n) < HighEntropy) readable++;
        }

        // A file too short for one window yields 1.0, which is counted as readable.
        return sampled == 0 ? 1.0 : (double)readable / sampled;
    }

    /// <summary>
    /// Shannon entropy in bits per byte, from 0 when every byte is identical to 8 when all 256
    /// values occur equally often.
    /// </summary>
    private static double Entropy(byte[] data, int length)
    {
        Span<int> counts = stackalloc int[256];
        for (int i = 0; i < length; i++) counts[data[i]]++;

        double bits = 0;
        foreach (int c in counts)
        {
            // Values that never occur are skipped because their term is zero and Log2(0) is
            // undefined.
            if (c == 0) continue;
            double p = (double)c / length;
            bits -= p * Math.Log2(p);
        }
        return bits;
    }
}
