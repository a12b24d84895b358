/*
 * Converts a list of named image sources into one or more output formats inside one output folder,
 * and returns a report with an item for each source and output. Run decodes each source once
 * through TextureCodecs. For each requested output it builds a path with OutputPath and checks it
 * with IsInsideDirectory. It then rejects any path another source already claimed in this run, and
 * writes either an encoded image or a raw/.act pair through TextureConverter. Exceptions from
 * reading, decoding and writing are caught per source and per output, so one bad file does not
 * stop the batch, and the report totals are counted from the collected items at the end.
 */
namespace CPod.Formats.Imaging;

/// <summary>The formats a batch can write.</summary>
public enum BatchOutput { Png, Bmp, Tga, RawAct }

/// <summary>What became of one source and output.</summary>
public enum BatchStatus { Converted, Skipped, Exists, Failed, Unsupported }

/// <summary>
/// Read is called once per source, inside the try block, so an exception it throws becomes a Failed
/// item for that source.
/// </summary>
public sealed record BatchSource(string Name, Func<byte[]> Read);

/// <summary>
/// Message holds the reason for a status other than Converted, or the joined converter warnings for
/// a raw output; Strategy is set only for RawAct conversions.
/// </summary>
public sealed record BatchItem(
    string Source,
    BatchOutput Output,
    string? Path,
    BatchStatus Status,
    string? Message,
    PaletteStrategy? Strategy = null);

public sealed record BatchProgress(int Done, int Total, string Current);

public sealed record BatchReport(
    IReadOnlyList<BatchItem> Items,
    int Converted,
    int Skipped,
    int Failed,
    long BytesWritten,
    TimeSpan Elapsed)
{
    public bool AnyFailed => Failed > 0;
}

public static class BatchConverter
{
    public static BatchReport Run(
        IReadOnlyList<BatchSource> sources,
        IReadOnlyList<BatchOutput> outputs,
        string outputDirectory,
        ActPalette? targetPalette = null,
        bool overwrite = false,
        bool preserveFolders = false,
        IProgress<BatchProgress>? progress = null,
        CancellationToken cancel = default)
    {
        // An empty output list is rejected up front because skipped and failed decodes are
        // recorded against outputs[0].
        if (outputs.Count == 0)
            throw new ArgumentException("No output formats selected.", nameof(outputs));

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var items = new List<BatchItem>();
        long written = 0;
        Directory.CreateDirectory(outputDirectory);
        // One matcher is built per run and reused for every raw output; with no target palette it
        // stays null and the other ToRawAct overload is used.
        var matcher = targetPalette == null ? null : new PaletteMatcher(targetPalette, ColorMetric.Euclidean);
        // Keys are full output paths compared case-insensitively, so Red.png and red.png from two
        // sources count as the same file.
        var seenPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var png = new PngCodec();
        var tga = new TgaCodec();

        // A file that is not an image is not a failure: counting it as
        // Skipped lets a folder of mixed files convert cleanly.
        for (var i = 0; i < sources.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var source = sources[i];
            // Done is the number of sources finished before this one, so the first report is 0 of
            // Total.
            progress?.Report(new BatchProgress(i, sources.Count, source.Name));

            Surface surface;
            try
            {
                var bytes = source.Read();
                // Find is checked first so an unrecognised file is recorded as Skipped rather than
                // surfacing as a decode exception.
                if (TextureCodecs.Find(source.Name, bytes) == null)
                {
                    // One item stands for the whole source, so it is filed under the first output
                    // format only.
                    items.Add(new BatchItem(source.Name, outputs[0], null, BatchStatus.Skipped,
                        "not an image this tool can decode"));
                    continue;
                }
                surface = TextureCodecs.Decode(bytes, source.Name);
            }
            catch (Exception ex)
            {
                items.Add(new BatchItem(source.Name, outputs[0], null, BatchStatus.Failed, ex.Message));
                continue;
            }

            foreach (var output in outputs)
            {
                cancel.ThrowIfCancellationRequested();
                var path = OutputPath(outputDirectory, source.Name, output, preserveFolders);

                // Checked before any write so a name with '..' segments cannot place files above
                // outputDirectory.
                if (!IsInsideDirectory(outputDirectory, path))
                {
                    items.Add(new BatchItem(source.Name, output, path, BatchStatus.Failed,
                        "name points outside the output folder"));
                    continue;
                }

                // Flat output can collapse two sources onto one name; the second
                // would silently overwrite the first's countable result.
                if (seenPaths.TryGetValue(path, out var firstSource))
                {
                    items.Add(new BatchItem(source.Name, output, path, BatchStatus.Failed,
                        $"'{firstSource}' already wrote this file — tick \"keep pod folders\" to keep them apart"));
                    continue;
                }

                // Existing files are reported as Exists; such items appear in Items but in none of
                // the report's three counts.
                if (!overwrite && File.Exists(path))
                {
                    items.Add(new BatchItem(source.Name, output, path, BatchStatus.Exists, "already exists"));
                    continue;
                }
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                    // The path is claimed before writing, so it stays taken for later sources even
                    // if the write below throws.
                    seenPaths[path] = source.Name;

                    // Raw .act is the only format where the .ACT is a second file.
                    if (output == BatchOutput.RawAct)
                    {
                        // With a target palette the shared matcher is passed; without one the
                        // converter is given the Euclidean metric and Mtm2ReservedStart directly.
                        var conv = matcher == null
                            ? TextureConverter.ToRawAct(surface, null, ColorMetric.Euclidean, false, TextureConverter.Mtm2ReservedStart)
                            : TextureConverter.ToRawAct(surface, matcher, false);
                        // The palette goes beside the raw file with the same base name, e.g.
                        // out\red.raw and out\red.act.
                        var actPath = System.IO.Path.ChangeExtension(path, ".act");
                        File.WriteAllBytes(path, conv.Raw);
                        File.WriteAllBytes(actPath, conv.Palette.Bytes.ToArray());
                        // BytesWritten counts both files of the pair.
                        written += conv.Raw.Length + conv.Palette.Bytes.Length;

                        string? warn = conv.Validation.HasWarnings
                            ? string.Join("; ", conv.Validation.Warnings)
                            : null;
                        items.Add(new BatchItem(source.Name, output, path, BatchStatus.Converted, warn, conv.Strategy));
                        continue;
                    }

                    // RawAct has already continued above, so the default arm here handles Png.
                    var bytesOut = output switch
                    {
                        BatchOutput.Bmp => BmpCodec.Encode(surface),
                        BatchOutput.Tga => tga.Encode(surface),
                        _ => png.Encode(surface),
                    };
                    File.WriteAllBytes(path, bytesOut);
                    written += bytesOut.Length;
                    items.Add(new BatchItem(source.Name, output, path, BatchStatus.Converted, null));
                }
                catch (Exception ex)
                {
                    items.Add(new BatchItem(source.Name, output, path, BatchStatus.Failed, ex.Message));
                }
            }
        }

        // A final report with Done equal to Total and an empty name marks completion.
        progress?.Report(new BatchProgress(sources.Count, sources.Count, ""));
        watch.Stop();
        return new BatchReport(
            items,
            items.Count(x => x.Status == BatchStatus.Converted),
            items.Count(x => x.Status == BatchStatus.Skipped),
            items.Count(x => x.Status == BatchStatus.Failed),
            written,
            watch.Elapsed);
    }

    /// <summary>
    /// Png is also the fallback for any value not listed.
    /// </summary>
    public static string Extension(BatchOutput output) => output switch
    {
        BatchOutput.Bmp => ".bmp",
        BatchOutput.Tga => ".tga",
        BatchOutput.RawAct => ".raw",
        _ => ".png",
    };

    /// <summary>
    /// In flat mode only the file name survives: on Windows, 'trucks/red.bmp' written as Png
    /// becomes root\red.png, while preserveFolders gives root\trucks\red.png; the extension is
    /// replaced either way.
    /// </summary>
    private static string OutputPath(string root, string sourceName, BatchOutput output, bool preserveFolders)
    {
        // Backslash separators, no leading separator.
        var name = sourceName.Replace('/', '\\').TrimStart('\\');
        var relative = preserveFolders ? name : System.IO.Path.GetFileName(name);
        return System.IO.Path.Combine(root, System.IO.Path.ChangeExtension(relative, Extension(output)));
    }

    internal static bool IsInsideDirectory(string root, string path)
    {
        var fullRoot = System.IO.Path.GetFullPath(root);
        // A trailing separator is added so that a sibling such as C:\outer does not pass a plain
        // prefix match against C:\out; the comparison ignores case.
        if (!System.IO.Path.EndsInDirectorySeparator(fullRoot))
            fullRoot += System.IO.Path.DirectorySeparatorChar;
        return System.IO.Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }
}
