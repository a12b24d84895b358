using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CPod.Formats.Tracks;

/// <summary>One light from a .TRK, in the file's own order.</summary>
public sealed record TruckLight(
    int Index,
    string Type,
    string Position,
    string Heading,
    string Cone,
    string SourceBitmap,    // also an asset reference
    string Blink)
{
    /// <summary>The last comma field of the cone line - also a texture reference (null when the cone has fewer than four fields).</summary>
    public string? ConeTexture
    {
        get
        {
            var fields = Cone.Split(',');
            // "a, b, c, glow" gives "glow".
            return fields.Length < 4 ? null : fields[^1].Trim();
        }
    }
}

/// <summary>
/// A .TRK truck definition - a flat list of text records, each value on the line after its label.
///
/// Lines are held in their own order, so a parse-and-reserialize on a CRLF .TRK that has not been
/// touched returns the file byte for byte. <see cref="CockpitName"/> names the 3D cockpit, read by
/// <see cref="CPod.Formats.Cockpit.TrkCockpitSection"/>.
/// </summary>
public sealed class TrkFile
{
    readonly List<string> _lines = [];
    readonly List<string> _waveFiles = [];
    readonly List<TruckLight> _lights = [];

    /// <summary>The file's own lines - unedited files round-trip exactly.</summary>
    public IReadOnlyList<string> Lines => _lines;

    /// <summary>"truckName" - null when the file lacks one.</summary>
    public string? TruckName { get; private set; }
    /// <summary>Text before " truckName" on its own line, trimmed, or "" when that line is exactly "truckName".</summary>
    public string Signature { get; private set; } = "";
    public string? TruckModelBaseName { get; private set; }
    public string? TireModelBaseName { get; private set; }
    public string? AxleModelName { get; private set; }
    public string? ShockTextureName { get; private set; }
    public string? BarTextureName { get; private set; }
    /// <summary>The instrument cluster the file names.</summary>
    public string? InstrumentCluster { get; private set; }
    public IReadOnlyList<string> WaveFiles => _waveFiles;
    public IReadOnlyList<TruckLight> Lights => _lights;
    /// <summary>The 3D cockpit, if any.</summary>
    public string? CockpitName { get; private set; }

    public int TruckNameLineIndex { get; private set; } = -1;

    public static TrkFile Parse(string text)
    {
        var file = new TrkFile();
        // CRLF becomes LF before splitting, and ToText rejoins with CRLF. An LF-only file
        // therefore comes back as CRLF, and a lone CR stays inside its line. A trailing newline
        // leaves an empty last line, which the join restores.
        file._lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
        file.Interpret();
        // The cockpit section is read from the original text rather than ToText().
        file.CockpitName = Cockpit.TrkCockpitSection.ReadName(Encoding.Latin1.GetBytes(text));
        return file;
    }

    public static TrkFile Parse(byte[] bytes) => Parse(Encoding.Latin1.GetString(bytes));

    /// <summary>
    /// True when a line reads as "truckName" on its own or as the signature followed by
    /// " truckName", compared case-sensitively.
    /// </summary>
    public static bool IsTruckNameLabel(string label)
    {
        string trimmed = label.Trim();
        return trimmed.Equals("truckName", StringComparison.Ordinal)
            || trimmed.EndsWith(" " + "truckName", StringComparison.Ordinal);
    }

    /// <summary>
    /// "Is this a .TRK?" - the first line must end within 64 bytes, hold printable ASCII only,
    /// and be a <see cref="IsTruckNameLabel"/> line.
    /// </summary>
    public static bool IsTrk(ReadOnlySpan<byte> probe)
    {
        int end = probe.Length;
        for (int i = 0; i < Math.Min(probe.Length, 64); i++)
            if (probe[i] is (byte)'\n' or (byte)'\r') { end = i; break; }
        // end starts at probe.Length, so only a probe longer than 64 bytes with no break fails
        // here. A shorter probe with no break is checked whole as the first line.
        if (end > 64) return false;              // no line break within the first 64 bytes

        var head = probe[..end];
        foreach (byte b in head)
            if (b < 32 || b > 126) return false; // printable ASCII only

        return IsTruckNameLabel(Encoding.ASCII.GetString(probe[..end]));
    }

    // Each label is followed by its value on the next line.
    void Interpret()
    {
        // The loop stops one short so the value line always exists; a label on the last line is
        // never read.
        for (int i = 0; i < _lines.Count - 1; i++)
        {
            string label = _lines[i].Trim();
            string value = _lines[i + 1].Trim();
            switch (label)
            {
                case var _ when IsTruckNameLabel(label):
                    TruckName = value;
                    // This is the index of the value line, not the label. If several truckName
                    // labels appear, the last one wins.
                    TruckNameLineIndex = i + 1;
                    // "ACME truckName" gives "ACME".
                    Signature = label.Length <= "truckName".Length
                        ? ""
                        : label[..^"truckName".Length].Trim();
                    // The loop's own increment then skips the value, so a value that happens to
                    // read like a label is never taken as one.
                    i++;
                    break;
                case "truckModelBaseName":
                    TruckModelBaseName = value;
                    i++;
                    break;
                case "tireModelBaseName":
                    TireModelBaseName = value;
                    i++;
                    break;
                case "axleModelName":
                    AxleModelName = value;
                    i++;
                    break;
                case "shockTextureName":
                    ShockTextureName = value;
                    i++;
                    break;
                case "barTextureName":
                    BarTextureName = value;
                    i++;
                    break;
                case "Instrument Cluster":
                    InstrumentCluster = value;
                    i++;
                    break;
                case "Wave File":                // three names on the lines after the label
                    for (int k = 1; k <= 3 && i + k < _lines.Count; k++)
                    {
                        string wave = _lines[i + k].Trim();
                        if (wave.Length > 0) _waveFiles.Add(wave);
                    }
                    // This skips the three name lines whether or not they were present or empty.
                    i += 3;
                    break;
                case "Number of Lights":
                    // The block starts two lines past the label, after the count's value line.
                    // Each light takes 12 lines, labels at even offsets and values at odd ones. A
                    // count of "2" reads lines i+2 through i+25.
                    if (int.TryParse(value, out int count)) ReadLights(i + 2, count);
                    // Adding 1 plus the block size, with the loop's own increment, lands on the
                    // first line after the lights. A non-numeric or negative count skips only the
                    // value line.
                    i += 1 + Block(value);
                    break;
                default:
                    i++;
                    break;
            }
        }
    }

    void ReadLights(int start, int count)
    {
        for (int n = 0; n < count; n++)
        {
            int b = start + n * 12;
            // All 12 lines of a light must exist; b + 11 is its last value line.
            if (b + 11 >= _lines.Count) break;   // a truncated block: keep what we have
            _lights.Add(new TruckLight(n,
                _lines[b + 1].Trim(), _lines[b + 3].Trim(), _lines[b + 5].Trim(),
                _lines[b + 7].Trim(), _lines[b + 9].Trim(), _lines[b + 11].Trim()));
        }
    }

    /// <summary>Every file this .TRK names: every asset, and the 3D cockpit.</summary>
    public IEnumerable<string> ReferencedAssets()
    {
        foreach (string? name in new[] { TruckModelBaseName, TireModelBaseName, AxleModelName, ShockTextureName, BarTextureName })
            if (!string.IsNullOrWhiteSpace(name)) yield return name!;
        foreach (string wave in _waveFiles) yield return wave;
        foreach (TruckLight light in _lights)
        {
            if (!string.IsNullOrWhiteSpace(light.SourceBitmap)) yield return light.SourceBitmap;
            string? cone = light.ConeTexture;
            // The same name can be yielded more than once, for example a bitmap shared by two
            // lights.
            if (!string.IsNullOrEmpty(cone)) yield return cone;
        }
        if (CockpitName is string cockpit) yield return cockpit;
    }

    /// <summary>
    /// Sets the truck name. Every other line survives untouched.
    /// </summary>
    public bool SetTruckName(string name)
    {
        // False when the file had no truckName label, leaving every line as it was.
        if (TruckNameLineIndex < 0 || TruckNameLineIndex >= _lines.Count) return false;
        _lines[TruckNameLineIndex] = name;
        TruckName = name;
        return true;
    }

    public string ToText() => string.Join("\r\n", _lines);
    public byte[] ToBytes() => Encoding.Latin1.GetBytes(ToText());

    /// <summary>Label/value pairs describing the .TRK, for display.</summary>
    public IEnumerable<(string Label, string Value)> Summary()
    {
        if (!string.IsNullOrEmpty(TruckName)) yield return ("Truck", TruckName);
        if (!string.IsNullOrEmpty(TruckModelBaseName)) yield return ("Body model", TruckModelBaseName);
        if (!string.IsNullOrEmpty(TireModelBaseName)) yield return ("Tire model", TireModelBaseName);
        if (!string.IsNullOrEmpty(AxleModelName)) yield return ("Axle model", AxleModelName);
        if (!string.IsNullOrEmpty(ShockTextureName)) yield return ("Shock texture", ShockTextureName);
        if (!string.IsNullOrEmpty(BarTextureName)) yield return ("Bar texture", BarTextureName);
        if (!string.IsNullOrEmpty(InstrumentCluster)) yield return ("Cluster", InstrumentCluster);
        if (_waveFiles.Count > 0) yield return ("Engine sounds", string.Join(", ", _waveFiles));
        if (_waveFiles.Any(Audio.GameAudio.IsMusicOnly))
            yield return ("WARNING", "an engine sound is .mp3/.ogg, which the game plays as music only and refuses here");
        yield return ("Lights", _lights.Count.ToString());
        yield return ("3D cockpit", CockpitName ?? "the default");
    }

    /// <summary>
    /// "3" gives 36 lines, and a negative count gives 0.
    /// </summary>
    internal static int Block(string value)
        => int.TryParse(value, out int count) ? Math.Max(0, count) * 12 : 0;
}
