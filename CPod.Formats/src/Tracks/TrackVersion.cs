namespace CPod.Formats.Tracks;

/// <summary>
/// CPod's own record of how a track was built, kept as key=value lines in a
/// DATA entry that travels with the track's situation file.
/// </summary>
public sealed class TrackVersion
{
	public const string FormatVersionKey = "formatVersion";
	public const string LegacyFallbackKey = "legacyFallback";
	public const string HdTexturesKey = "hdTextures";
	public const string ToolKey = "tool";
	public const string ToolVersionKey = "toolVersion";
	public const string BuiltKey = "built";

	readonly List<string> _lines = new();

	public IReadOnlyList<string> Lines => _lines;

	/// <summary>
	/// Bytes outside ASCII decode as '?'. Lines are kept verbatim, so comments and unknown keys
	/// survive a round trip.
	/// </summary>
	public static TrackVersion Parse(byte[] bytes) => Parse(System.Text.Encoding.ASCII.GetString(bytes));

	public static TrackVersion Parse(string text)
	{
		var v = new TrackVersion();
		// CRLF is folded to LF here and written back as CRLF by ToText; a lone CR stays inside its
		// line.
		v._lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
		return v;
	}

	/// <summary>Value of <paramref name="key"/> with its surrounding whitespace
	/// trimmed, or null.</summary>
	public string? this[string key]
	{
		get
		{
			var i = IndexOf(key);
			if (i < 0) { return null; }
			var eq = _lines[i].IndexOf('=');
			// The value is everything after the first '=', so a value may itself contain '='.
			return _lines[i][(eq + 1)..].Trim();
		}
	}

	int IndexOf(string key)
	{
		for (var i = 0; i < _lines.Count; ++i)
		{
			var line = _lines[i].TrimStart();
			if (line.Length == 0 || line[0] == '#') { continue; }
			var eq = line.IndexOf('=');
			// Keys match case-insensitively after trimming. A line starting with '=' has no key,
			// and among duplicates the first one wins.
			if (eq > 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) { return i; }
		}
		return -1;
	}

	public int? FormatVersion => Int(FormatVersionKey);
	/// <summary>True unless legacyFallback is a literal 0.</summary>
	public bool LegacyFallback => Int(LegacyFallbackKey) != 0;
	/// <summary>
	/// Only a literal 1 enables it; absent or unreadable is false.
	/// </summary>
	public bool HdTextures => Int(HdTexturesKey) == 1;
	public string? Tool => this[ToolKey];

	int? Int(string key) => int.TryParse(this[key], out var n) ? n : null;

	/// <summary>Set <paramref name="key"/> in place, keeping indentation, or
	/// append before the trailing blank lines.</summary>
	public void Set(string key, string value)
	{
		var i = IndexOf(key);
		if (i >= 0)
		{
			var indent = _lines[i][..(_lines[i].Length - _lines[i].TrimStart().Length)];
			// The whole line is rewritten with the key spelled as passed, so its casing may
			// change.
			_lines[i] = indent + key + "=" + value;
			return;
		}
		var at = _lines.Count;
		// Appending before trailing blanks keeps the final newline last. Example: parsing "" gives
		// one empty line, and Set("tool", "x") then makes "tool=x\r\n".
		while (at > 0 && _lines[at - 1].Trim().Length == 0) { --at; }
		_lines.Insert(at, key + "=" + value);
	}

	public void Set(string key, bool value) => Set(key, value ? "1" : "0");

	public string ToText() => string.Join("\r\n", _lines);
	public byte[] ToBytes() => System.Text.Encoding.ASCII.GetBytes(ToText());

	/// <summary>The DATA entry a track's version travels under: DATA\{name}.TXV,
	/// keyed by the situation file name.</summary>
	public static string PathForTrack(string situationPath)
		=> @"DATA\" + Path.GetFileNameWithoutExtension(situationPath) + ".TXV";

	/// <summary>
	/// Matches on the extension alone, in any case.
	/// </summary>
	public static bool IsVersionRecord(string path)
		=> path.EndsWith(".TXV", StringComparison.OrdinalIgnoreCase);
}

/// <param name="Detail">the recorded value, or the problem's human reason</param>
/// <param name="Field">the record key the finding needs, where it is one of
/// TrackVersion's own keys. Other findings point at a folder rather than a key
/// a writer could set, so it is empty.</param>
public sealed record VersionFinding(VersionIssue Issue, string Detail,
	string Field);
