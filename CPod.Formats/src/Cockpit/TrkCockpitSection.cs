using System.Text;

namespace CPod.Formats.Cockpit;

/// <summary>
/// The cockpit section of a .TRK: like the file's other records, a "Cockpit" label line with the
/// .CPT's name (under DATA\) on the line after it.
/// </summary>
public static class TrkCockpitSection
{
    private const string Label = "Cockpit";

    /// <summary>The cockpit file the .TRK names, or null when it names none (no label, or a blank
    /// value).</summary>
    public static string? ReadName(byte[] trk)
    {
        var lines = Encoding.Latin1.GetString(trk).Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length - 1; i++)
            if (lines[i].Trim() == Label)
                return lines[i + 1].Trim() is { Length: > 0 } name ? name : null;
        return null;
    }
}
