using System.Text;

namespace CPod.Formats.Tracks;

/// <summary>
/// A truck's .TTY / .TTZ: a tire-to-surface friction table.
///
/// <para>Line 1 is the entry count. Every line after it is
/// <c>texture,code</c> — the texture under the wheel, and the grip code that
/// surface gives.</para>
///
/// <para>All other lines are kept verbatim, so an edited table writes back
/// everything it read.</para>
/// </summary>
public sealed class TtyFile
{
    /// <summary>
    /// The last two digits of a surface code on 128px tires.
    /// </summary>
    public const int SmallTiresCode = 15;

    /// <summary>All lines, verbatim: the comment block is not ours to lose.</summary>
    private readonly List<string> _lines = [];
    /// <summary>Every texture→code row the game would load, in order.</summary>
    private readonly List<Surface> _surfaces = [];

    /// <summary>The entry count on line 1, or -1 when it is not there.</summary>
    public int DeclaredCount { get; private set; } = -1;

    /// <summary>Every line, verbatim.</summary>
    public IReadOnlyList<string> Lines => _lines;

    /// <summary>The rows the engine would build its grip list from, in file order.</summary>
    public IReadOnlyList<Surface> Surfaces => _surfaces;

    /// <summary>A table whose every surface runs on 128px tires.</summary>
    public bool IsSmallTires => _surfaces.Count > 0 &&
        _surfaces.All(s => s.Code % 100 == SmallTiresCode);

    /// <summary>Reads a .TTY's bytes as ASCII text.</summary>
    public static TtyFile Parse(byte[] bytes) => Parse(Encoding.ASCII.GetString(bytes));

    /// <summary>Parses plain text. No decryption — .TTZ-to-.TTY is the disk layer's job.</summary>
    public static TtyFile Parse(string text)
    {
        var t = new TtyFile();
        // A trailing newline leaves an empty last line, which is kept so ToText writes it back.
        t._lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));

        // An unparsable first line leaves DeclaredCount at -1. It is never checked against the row
        // count.
        if (t._lines.Count > 0 && int.TryParse(t._lines[0].Trim(), out int n))
            t.DeclaredCount = n;

        // Starting at 1 keeps the count line from being read as a row.
        for (int i = 1; i < t._lines.Count; i++)
        {
            var line = t._lines[i];
            // The last comma splits the line, so a texture name containing commas stays whole. A
            // comma at position 0 means there is no texture.
            int comma = line.LastIndexOf(',');
            if (comma <= 0) continue;
            if (!int.TryParse(line[(comma + 1)..].Trim(), out int code)) continue;
            // The texture is kept untrimmed, exactly as written.
            t._surfaces.Add(new Surface(line[..comma], code, i));
        }

        return t;
    }

    /// <summary>
    /// A copy with every surface row on 128px-tire codes; lines are joined by
    /// CRLF, with none after the last.
    /// </summary>
    public byte[] ToSmallTires()
    {
        // This works on a copy; this table's own lines are left unchanged.
        var lines = new List<string>(_lines);
        // Hundreds are kept and the last two digits replaced: 1203 becomes 1215.
        foreach (var s in _surfaces) lines[s.LineIndex] = $"{s.Texture},{(s.Code / 100) * 100 + SmallTiresCode}";

        // Exactly one CRLF between lines; the last row ends the file.
        return Encoding.ASCII.GetBytes(string.Join("\r\n", lines));
    }

    /// <summary>Back to text, so the edited table can be compressed into a .TTZ again.</summary>
    public string ToText() => string.Join("\r\n", _lines);

    /// <summary><c>Tire.TTY</c> → <c>Tire.TTZ</c>, by extension alone.</summary>
    public static string TtzPathFor(string ttyPath)
    {
        // The case of the extension is kept: "tire.tty" becomes "tire.ttz". Mixed case falls
        // through to ".TTZ".
        if (ttyPath.EndsWith(".TTY", StringComparison.Ordinal))
            return ttyPath[..^1] + "Z";

        if (ttyPath.EndsWith(".tty", StringComparison.Ordinal))
            return ttyPath[..^1] + "z";

        return Path.ChangeExtension(ttyPath, ".TTZ");
    }

    /// <summary>
    /// These are case-insensitive, unlike TtzPathFor.
    /// </summary>
    public static bool IsTty(string path) => path.EndsWith(".TTY", StringComparison.OrdinalIgnoreCase);
    public static bool IsTtz(string path) => path.EndsWith(".TTZ", StringComparison.OrdinalIgnoreCase);

    /// <summary>One texture→friction row, and the line it is on.</summary>
    public sealed record Surface(string Texture, int Code, int LineIndex);
}
