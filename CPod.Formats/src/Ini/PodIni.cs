/*
 * Reads a text list of pod file names whose first line may hold a count, keeps the names as
 * ordered entries, and writes back only the enabled ones. Load and Add call Resolve, which fills
 * Exists and SizeBytes from the list file's directory, while Move only reorders. Save writes
 * through a temporary file, and UnlistedPods compares that directory's .pod files with the
 * entries, ignoring case.
 */
namespace CPod.Formats.Ini;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public sealed class PodIniEntry(string fileName)
{
	public string FileName { get; set; } = fileName;
	public bool Enabled     { get; set; } = true;
	public bool Exists      { get; set; }
	public long SizeBytes   { get; set; }

	public override string ToString() => FileName;
}

public sealed class PodIni
{
	public List<PodIniEntry> Entries { get; } = [];
	public string? FilePath { get; private set; }

	// Declared COUNT on load, and how far it drifts from Entries.Count.
	public int DeclaredCountOnLoad { get; private set; }
	public int HeaderDrift { get; private set; }

	public static PodIni Load(string path)
	{
		var lines = File.ReadAllLines(path);
		var ini = new PodIni { FilePath = path };
		if (lines.Length == 0) return ini;

		// A first line that is not a number is kept as an entry, and HeaderDrift then stays zero.
		var hasCount = int.TryParse(lines[0].Trim(), out var declaredCount);
		ini.DeclaredCountOnLoad = hasCount ? declaredCount : 0;

		for (var i = hasCount ? 1 : 0; i < lines.Length; i++)
		{
			var entry = lines[i].Trim();
			if (entry.Length > 0) ini.Entries.Add(new PodIniEntry(entry));
		}

		// Blank lines are not counted, so a header of 3 over two names gives a drift of 1.
		if (hasCount) ini.HeaderDrift = declaredCount - ini.Entries.Count;
		ini.Resolve();
		return ini;
	}

	public void Resolve()
	{
		var dir = FilePath == null ? null : Path.GetDirectoryName(Path.GetFullPath(FilePath));
		if (dir == null) return;

		foreach (var entry in Entries)
		{
			var info = new FileInfo(Path.Combine(dir, entry.FileName));
			entry.Exists    = info.Exists;
			entry.SizeBytes = info.Exists ? info.Length : 0;
		}
	}

	public void Save(string? path = null)
	{
		path ??= FilePath ?? throw new InvalidOperationException("No path to save POD.INI to.");
		var enabled = Entries.Where(e => e.Enabled).ToList();

		var sb = new StringBuilder();
		// The count covers enabled entries only, lines end in CRLF, and the last name has no
		// trailing line break.
		sb.Append(enabled.Count).Append("\r\n");
		for (var i = 0; i < enabled.Count; i++)
		{
			sb.Append(enabled[i].FileName);
			if (i < enabled.Count - 1) sb.Append("\r\n");
		}

		var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
		// The temporary file sits beside the target, so a failed write leaves the existing file
		// untouched.
		var tmp = Path.Combine(dir, $".podini-{Guid.NewGuid():N}.tmp");

		try
		{
			File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
			File.Move(tmp, path, true);
		}
		catch
		{
			// Cleanup errors are swallowed so that the original exception is the one rethrown.
			try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
			throw;
		}

		FilePath = path;
	}

	public void Move(int fromIndex, int toIndex)
	{
		if (fromIndex < 0 || fromIndex >= Entries.Count) return;
		// A bad source index is ignored, and the target is clamped, so with three entries Move(0,
		// 10) puts the first entry last.
		toIndex = Math.Clamp(toIndex, 0, Entries.Count - 1);
		var item = Entries[fromIndex];
		Entries.RemoveAt(fromIndex);
		Entries.Insert(toIndex, item);
	}

	public void Add(string fileName, int index = -1)
	{
		var entry = new PodIniEntry(fileName);
		if (index < 0 || index >= Entries.Count) Entries.Add(entry);
		else Entries.Insert(index, entry);
		Resolve();
	}

	public IEnumerable<string> UnlistedPods()
	{
		if (FilePath == null) yield break;
		var dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
		if (dir == null || !Directory.Exists(dir)) yield break;

		var listed = Entries.Select(e => e.FileName.ToLowerInvariant()).ToHashSet();
		foreach (var path in Directory.EnumerateFiles(dir, "*.pod"))
		{
			var name = Path.GetFileName(path);
			if (!listed.Contains(name.ToLowerInvariant())) yield return name;
		}
	}

	/// <summary>
	/// Exists reflects the last Resolve, so it can be stale after files change on disk.
	/// </summary>
	public IEnumerable<PodIniEntry> MissingFiles() => Entries.Where(e => !e.Exists);
}
