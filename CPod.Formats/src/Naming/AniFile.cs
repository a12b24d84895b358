using System.Text;

namespace CPod.Formats.Naming;

/// <summary>
/// A texture animation list (.ANI): the animation count on line 1, then per animation a
/// <c>baseName frameCount</c> line followed by one frame texture name a line.
/// </summary>
public sealed class AniFile
{
    /// <summary>One animated texture: the count is as declared, the frames as listed.</summary>
    public sealed record Entry(string BaseName, int FrameCount, IReadOnlyList<string> Frames);

    public IReadOnlyList<Entry> Entries { get; }

    private AniFile(IReadOnlyList<Entry> entries) => Entries = entries;

    /// <summary>Reads the list; throws <see cref="InvalidDataException"/> on what it cannot read.</summary>
    public static AniFile Parse(byte[] bytes)
    {
        string[] lines = Encoding.Latin1.GetString(bytes).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        if (lines.Length == 0 || !int.TryParse(lines[0], out _))
            throw new InvalidDataException("An .ANI starts with its animation count.");

        var entries = new List<(string Base, int Count, List<string> Frames)>();
        foreach (string line in lines.Skip(1))
        {
            string[] words = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
            // A name with a number after it starts an animation; a lone name is one of its frames.
            if (words.Length >= 2 && int.TryParse(words[1], out int count))
                entries.Add((words[0], count, []));
            else if (entries.Count > 0 && words.Length == 1)
                entries[^1].Frames.Add(words[0]);
            else
                throw new InvalidDataException($"Unreadable .ANI line \"{line}\".");
        }
        return new(entries.Select(e => new Entry(e.Base, e.Count, e.Frames)).ToList());
    }
}
