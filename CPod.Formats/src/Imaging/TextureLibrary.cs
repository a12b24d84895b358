using CPod.Formats.Pod;

namespace CPod.Formats.Imaging;

/// <summary>Where a surface was found: this pod, another pod, or nowhere.</summary>
public readonly record struct TextureLookup(
    string Name,
    Surface? Surface,
    string Source,
    TextureOrigin Origin = TextureOrigin.Missing)
{
    /// <summary>
    /// Only the surface decides success. A failed lookup can still carry a Source with a "(no
    /// palette)" or "(unreadable)" suffix.
    /// </summary>
    public bool Found => Surface != null;
}

/// <summary>
/// Resolves texture and image references: the pod being edited first, then
/// any fallback pods in the order they were added. A hit outside the file
/// being edited is reported through <see cref="TextureLookup.Origin"/> rather
/// than silently treated as normal.
///
/// Entries are decoded through the codec registry; anything no codec accepts
/// is treated as a raw texture paired with an ACT palette.
/// </summary>
public sealed class TextureLibrary : IDisposable
{
    /// <summary>Default folders probed for texture references: <c>ART\</c>, then the pod root.</summary>
    public static readonly string[] TextureFolders = { "ART\\", "" };

    /// <summary>
    /// Folders probed for track art: the pod's own <c>UI\</c> before <c>ART\</c>,
    /// then the pod root.
    /// </summary>
    public static readonly string[] TrackArtFolders = { "UI\\", "ART\\", "" };

    /// <summary>
    /// Extensions tried when file identity ignores extension.
    /// </summary>
    private static readonly string[] TextureExtensions =
    {
        // .PNG ahead of .TGA: when the same base exists in both forms the
        // compressed one is the intended asset.
        ".PNG", ".TGA", ".RAW"
    };

    private readonly PodArchive? _primary;
    private readonly ActPalette? _defaultPalette;
    /// <summary>
    /// _fallbacks and _fallbackNames are indexed together, so entry i in each refers to the same
    /// pod.
    /// </summary>
    private readonly List<PodArchive> _fallbacks = new();
    private readonly List<string> _fallbackNames = new();
    /// <summary>
    /// Keys compare case-insensitively, so names differing only in case share one cached result.
    /// </summary>
    private readonly Dictionary<string, TextureLookup> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public TextureLibrary(PodArchive? primary, ActPalette? defaultPalette = null)
    {
        _primary = primary;
        _defaultPalette = defaultPalette;
    }

    public int FallbackCount => _fallbacks.Count;

    /// <summary>
    /// Reports which pod, if any, would supply a given pod-relative path. Unlike
    /// <see cref="Resolve(string)"/> this needs no codec.
    /// </summary>
    public string? WhichPodHas(string podPath)
    {
        // The primary pod wins over fallbacks, and earlier-added fallbacks win over later ones.
        if (_primary?.Find(podPath) != null) return "this pod";
        for (int i = 0; i < _fallbacks.Count; i++)
            if (_fallbacks[i].Find(podPath) != null) return _fallbackNames[i];
        return null;
    }

    /// <summary>
    /// Reads the bytes of a model entry and names the pod that supplied it.
    /// Unlike <see cref="Resolve(string)"/> this keeps the raw bytes.
    /// A name with no path component is placed under <c>MODELS\</c>.
    /// </summary>
    public (byte[] Data, string Source)? ReadModel(string name)
    {
        // Only a backslash counts as a path separator here, so a name with forward slashes still
        // gets the MODELS\ prefix.
        string path = name.Contains('\\') ? name : "MODELS\\" + name;
        PodEntry? hit = _primary?.Find(path);
        // A non-null hit implies the primary exists.
        if (hit != null) return (_primary!.Read(hit), "this pod");

        for (int i = 0; i < _fallbacks.Count; i++)
        {
            PodEntry? e = _fallbacks[i].Find(path);
            if (e != null) return (_fallbacks[i].Read(e), _fallbackNames[i]);
        }
        return null;
    }

    /// <summary>
    /// Opens other pods as read-only references so that references living in
    /// another pod still resolve. The pod being edited is skipped.
    /// </summary>
    public void AddFallbackPods(IEnumerable<string> podPaths)
    {
        foreach (string path in podPaths)
        {
            if (IsPrimary(path)) continue;
            try
            {
                // Both lists are appended only after Open succeeds, so a pod that fails to open
                // adds to neither and they stay aligned.
                _fallbacks.Add(PodArchive.Open(path, mode: PodOpenMode.Reference));
                _fallbackNames.Add(Path.GetFileName(path));
            }
            catch
            {
                // An unreadable pod should not stop the others from opening.
            }
        }
    }

    private bool IsPrimary(string path)
    {
        string? primary = _primary?.FilePath;
        if (primary == null) return false;
        try
        {
            return string.Equals(
                Path.GetFullPath(path), Path.GetFullPath(primary),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that cannot be normalised is not treated as the primary, so it is still
            // attempted as a fallback.
            return false;
        }
    }

    /// <summary>
    /// Resolves a reference against the default texture folders with stem probing.
    /// </summary>
    public TextureLookup Resolve(string name) =>
        Resolve(name, TextureFolders, probeStem: true);

    /// <summary>
    /// Resolves a reference against a custom folder list and stem-probe policy.
    /// </summary>
    public TextureLookup Resolve(string name, string[] folders, bool probeStem = true)
    {
        // The key combines folders, probe policy and name. Folders {"ART\\", ""} with probing and
        // "sky.raw" give "ART\\||*|sky.raw". Misses are cached too, and AddFallbackPods does not
        // clear this cache.
        string key = string.Join("|", folders) + (probeStem ? "|*|" : "||") + name;
        if (_cache.TryGetValue(key, out TextureLookup hit)) return hit;
        TextureLookup result = Search(name, folders, probeStem);
        _cache[key] = result;
        return result;
    }

    private TextureLookup Search(string name, string[] folders, bool probeStem)
    {
        if (_primary != null)
        {
            TextureLookup local = TryFrom(_primary, name, "this pod",
                TextureOrigin.ThisPod, folders, probeStem);
            // A pod where the entry exists but has no palette or fails to decode does not stop the
            // search; later pods are still tried.
            if (local.Found) return local;
        }
        for (int i = 0; i < _fallbacks.Count; i++)
        {
            TextureLookup other = TryFrom(_fallbacks[i], name,
                _fallbackNames[i], TextureOrigin.OtherPod, folders, probeStem);
            if (other.Found) return other;
        }
        // Per-pod failure details are not kept; an exhausted search always reports "not found"
        // with Origin Missing.
        return new TextureLookup(name, null, "not found");
    }

    /// <summary>
    /// Finds an archive entry for a reference. In each folder, when probing,
    /// the reference's filename stem is tried with each texture extension
    /// first, then the exact name. <c>proving-grounds.RAW</c> and
    /// <c>PROVING-GROUNDS.PNG</c> are one texture, so identity ignores extension.
    /// </summary>
    private static PodEntry? FindByStem(PodArchive pod, string name, string[] folders, bool probe)
    {
        // The stem drops any directory part of the name, while the exact-name probe below keeps
        // the whole name.
        string stem = Path.GetFileNameWithoutExtension(name);

        foreach (var folder in folders)
        {
            // A name such as ".RAW" has an empty stem and is only tried by exact name.
            if (probe && stem.Length > 0)
            {
                // Preference order is the extension order, never entry size.
                foreach (string ext in TextureExtensions)
                {
                    PodEntry? hit = pod.Find(folder + stem + ext);
                    if (hit != null) return hit;
                }
            }

            // The exact name is tried only after every extension, so "sky.raw" resolves to SKY.PNG
            // when both exist in the same folder.
            PodEntry? exact = pod.Find(folder + name);
            if (exact != null) return exact;
        }

        return null;
    }

    private TextureLookup TryFrom(PodArchive pod, string name, string source,
        TextureOrigin origin, string[] folders, bool probeStem)
    {
        try
        {
            PodEntry? entry = FindByStem(pod, name, folders, probeStem);
            if (entry == null) return new TextureLookup(name, null, source);

            byte[] data = pod.Read(entry);
            ITextureCodec? codec = TextureCodecs.Find(entry.Path, data);

            if (codec != null)
                return new TextureLookup(name, codec.Decode(data), source, origin);

            // Raw textures carry no palette of their own: pair with the
            // same-named .ACT, falling back to the default palette.
            string actPath = Path.ChangeExtension(entry.Path, ".ACT");
            PodEntry? actEntry = pod.Find(actPath);
            // Only a 768-byte ACT (256 RGB triples) is used. Any other size falls back to the
            // default palette.
            ActPalette? palette = actEntry != null && actEntry.Size == ActPalette.FileSize
                ? new ActPalette(pod.Read(actEntry))
                : _defaultPalette;

            if (palette == null)
                return new TextureLookup(name, null, source + " (no palette)");

            return new TextureLookup(name,
                RawActCodec.Decode(data, palette), source, origin);
        }
        catch
        {
            // Any read, codec or decode exception ends up here, so one bad entry never throws out
            // of a lookup.
            return new TextureLookup(name, null, source + " (unreadable)");
        }
    }

    /// <summary>
    /// Resolves a set of references, returning the decoded surfaces and the
    /// lookup details for every reference, including unresolved ones.
    /// </summary>
    public Dictionary<string, Surface?> ResolveAll(
        IEnumerable<string> names, out List<TextureLookup> details,
        string[]? folders = null, bool probeStem = true)
    {
        folders ??= TextureFolders;
        details = new List<TextureLookup>();
        var surfaces = new Dictionary<string, Surface?>(
            StringComparer.OrdinalIgnoreCase);

        foreach (string name in names)
        {
            TextureLookup lookup = Resolve(name, folders, probeStem);
            details.Add(lookup);
            // Unresolved names appear only in details. A repeated name adds one details entry per
            // occurrence but only one dictionary key.
            if (lookup.Surface != null) surfaces[name] = lookup.Surface;
        }

        return surfaces;
    }


    /// <summary>
    /// Pods listed as enabled and present in the game directory's <c>pod.ini</c>,
    /// or else every <c>*.pod</c> file there, protected stock pods first.
    /// </summary>
    public static IEnumerable<string> DiscoverGamePods(string gameDirectory)
    {
        // This is an iterator, so nothing is checked until the sequence is enumerated.
        if (!Directory.Exists(gameDirectory)) yield break;

        // The pod.ini load list takes precedence over whatever files are
        // sitting in the directory.
        string podIni = Path.Combine(gameDirectory, "pod.ini");
        if (File.Exists(podIni))
        {
            List<string> fromIni;
            try
            {
                // A parse failure is treated as an empty list and falls through to the directory
                // scan.
                fromIni = Ini.PodIni.Load(podIni).Entries
                    .Where(e => e.Enabled && e.Exists)
                    .Select(e => Path.Combine(gameDirectory, e.FileName))
                    .ToList();
            }
            catch { fromIni = new(); }

            // An ini that lists no enabled, existing pods also falls back to scanning the
            // directory.
            if (fromIni.Count > 0)
            {
                foreach (var p in fromIni) yield return p;
                yield break;
            }
        }

        // Fallback: every pod the directory holds, protected stock pods first.
        var all = Directory.EnumerateFiles(gameDirectory, "*.pod").ToList();
        // The two passes keep the enumeration order within each group.
        foreach (var p in all.Where(p => PodZip.StockFileIndex.ProtectedPods.Contains(Path.GetFileName(p))))
            yield return p;
        foreach (var p in all.Where(p => !PodZip.StockFileIndex.ProtectedPods.Contains(Path.GetFileName(p))))
            yield return p;
    }

    public void Dispose()
    {
        // Only fallbacks opened by this library are disposed. The primary archive stays with its
        // owner.
        foreach (var f in _fallbacks) f.Dispose();
        _fallbacks.Clear();
        _fallbackNames.Clear();
        _cache.Clear();
    }
}
