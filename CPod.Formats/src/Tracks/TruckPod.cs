using CPod.Formats.Audio;
using CPod.Formats.Models;
using CPod.Formats.Pod;

namespace CPod.Formats.Tracks;

/// <summary>One file one truck needs — exists or not, with how heavy it is.</summary>
/// <remarks>
/// Returned by <c>TruckPod.Manifest</c> rather than made into the archive directly,
/// because the caller wants to show it first and say what is missing, not hand
/// back a quietly smaller .pod.
/// </remarks>
public readonly record struct TruckFile(string PodPath, string DiskPath, string Why, bool Exists, long Size, bool Required);

/// <summary>
/// The .TRK is a small text file that does *not* contain the truck. It
/// names its models, textures, sounds and cockpit, and the game opens each one.
/// Packing "the .trk" alone therefore packs nothing but the definition file.
///
/// <para>This computes the closure, resolves each name to the file the game
/// would actually open, and says which ones are missing.</para>
/// </summary>
public static class TruckPod
{
    private const int DetailLevels = 3;

    /// <summary>
    /// 1, 2 or 3, from the opening signature line.
    /// </summary>
    public static int VersionOf(string signatureLine)
    {
        // v3 is a dotted number: "3.210".
        if (signatureLine.Contains('.')) return 3;
        if (signatureLine.Contains('2')) return 2;
        return 1;
    }

    /// <param name="trkPath">The .trk.</param>
    /// <param name="baseDirectory">
    /// The game directory that holds TRUCK, MODELS, ART, SOUND and DATA.
    /// <c>null</c> to derive it from where the .trk sits.
    /// </param>
    public static List<TruckFile> Manifest(string trkPath, string? baseDirectory = null)
    {
        // The full path is needed so BaseDirectoryFor can see the folder name even when trkPath is
        // relative.
        string fullPath = Path.GetFullPath(trkPath);
        string root = baseDirectory ?? BaseDirectoryFor(fullPath);
        var trk = TrkFile.Parse(File.ReadAllBytes(fullPath));
        // An empty .trk has no signature line and is read as version 1.
        int version = trk.Lines.Count > 0 ? VersionOf(trk.Lines[0]) : 1;
        var files = new List<TruckFile>();
        // Case-insensitive, so "ART\Rock.RAW" and "art\rock.raw" are listed once, under whichever
        // reason came first.
        var seen  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The definition itself.
        Add(@"TRUCK\" + Path.GetFileName(fullPath), "the truck definition", files, seen, root);

        // Models live under MODELS\, always — not where the .trk says.
        var models = new List<(string pod, string why)>();

        void Model(string? name, string why, bool required = true)
        {
            // Blank names are skipped rather than listed as missing.
            if (string.IsNullOrWhiteSpace(name)) return;
            // A bare name gets ".bin": "cab" becomes MODELS\cab.bin.
            if (!Path.HasExtension(name)) name += ".bin";
            string pod = @"MODELS\" + name;
            Add(pod, why, files, seen, root, required);
            models.Add((pod, why));
        }

        Model(trk.TruckModelBaseName, "truckModelBaseName");

        // Detail levels are numbered models beside the base name; those that
        // exist ride along, but none is required.
        string? tmb = trk.TruckModelBaseName;
        if (tmb?.Length > 0)
        {
            string stem = Path.GetFileNameWithoutExtension(tmb);
            // With DetailLevels at 3 this tries suffixes 1 then 0, so "truck.bin" looks for
            // truck1.bin and truck0.bin.
            for (int lod = DetailLevels - 2; lod >= 0; lod--)
            {
                string cand = $"{stem}{lod}.bin";
                // When the full name is absent and the stem is longer than seven characters, a
                // seven-character stem plus the digit is tried: "monstertruck" gives monster1.bin.
                if (!File.Exists(Path.Combine(root, "MODELS", cand)) && stem.Length > 7)
                {
                    string alt = stem[..7] + lod + ".bin";
                    if (File.Exists(Path.Combine(root, "MODELS", alt))) cand = alt;
                }
                // Only detail levels found on disk are listed; an absent one is never reported as
                // missing.
                if (!File.Exists(Path.Combine(root, "MODELS", cand))) continue;
                string pod = @"MODELS\" + cand;
                string why = $"detail level {lod}";
                Add(pod, why, files, seen, root, required: false);
                models.Add((pod, why));
            }
        }

        if (trk.TireModelBaseName is { Length: > 0 })
        {
            if (version == 1)
            {
                Model(trk.TireModelBaseName, "tireModelBaseName");
            }
            else
            {
                // v2/v3 name one model per wheel position.
                string[] positions = version == 3
                    ? WheelsV3
                    : WheelsV2;
                // The base name loses its extension and Model adds ".bin": "tire.bin" gives
                // tire16fl.bin, tire16fr.bin and so on.
                foreach (string position in positions)
                    Model(Path.GetFileNameWithoutExtension(trk.TireModelBaseName) + position,
                          $"tireModelBaseName + {position}");
            }
        }

        // v1 has no axle model.
        if (version >= 2) Model(trk.AxleModelName, "axleModelName");

        Art(trk.ShockTextureName, "shockTextureName", files, seen, root);
        Art(trk.BarTextureName,   "barTextureName",   files, seen, root);

        // A music-only file is still listed, and its reason carries the warning for the caller to
        // show.
        foreach (string wave in trk.WaveFiles)
            Add(@"SOUND\" + wave, GameAudio.IsMusicOnly(wave)
                    ? "Wave File — WARNING: the game refuses .mp3/.ogg as an engine sound; use a .wav"
                    : "Wave File", files,
                seen, root);

        // Each light names a source bitmap and a cone texture.
        foreach (TruckLight light in trk.Lights)
        {
            // Shown one-based, so Index 0 reads as "light 1".
            Art(light.SourceBitmap, $"light {light.Index + 1} source bitmap", files, seen, root);
            Art(light.ConeTexture,  $"light {light.Index + 1} cone texture",  files, seen, root);
        }

        // The interior, named by the truck's Cockpit section.
        string? cockpit = trk.CockpitName;
        // This runs before the model scans below, so cockpit models also get their textures and
        // .SRF files listed.
        if (cockpit != null)
        {
            string podPath = @"DATA\" + cockpit;
            Add(podPath, "the truck's Cockpit section", files, seen, root);

            // What that file opens belongs to the manifest too: its models, per mount.
            string disk = Path.Combine(root, podPath);
            // The cockpit is parsed only when it exists inside the game directory; otherwise its
            // entry alone reports it.
            if (IsUnder(root, disk) && File.Exists(disk))
            {
                var layout = Cockpit.CptLayout.Parse(File.ReadAllBytes(disk));
                foreach ((string mount, string bin) in layout.Models())
                    Model(bin, $"cockpit {mount}, named by {cockpit}");
            }
        }

        // What the models themselves reference.
        foreach ((string pod, string _) in models)
        {
            string disk = Path.Combine(root, pod);
            if (!IsUnder(root, disk) || !File.Exists(disk)) continue;
            BinModel model;
            // A model that fails to parse stays in the manifest; only its texture names go
            // unlisted.
            try { model = BinModel.Parse(File.ReadAllBytes(disk)); }
            catch (Exception) { continue; }
            foreach (string tx in model.TextureNames)
                Art(tx, $"used by {Path.GetFileName(pod)}", files, seen, root);
        }

        // Surface types ride under the model's own name, when present.
        foreach ((string pod, string _) in models)
        {
            // MODELS\truck.bin is checked as MODELS\truck.SRF.
            string srf = Path.ChangeExtension(pod, ".SRF");
            if (File.Exists(Path.Combine(root, srf)))
                Add(srf, $"surface types for {Path.GetFileName(pod)}", files, seen, root,
                    required: false);
        }

        return files;
    }

    /// <summary>
    /// The directory a .TRK's names resolve against: the folder it sits in, or
    /// the one above when that folder is TRUCK.
    /// </summary>
    public static string BaseDirectoryFor(string trkPath)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(trkPath));
        // Only a root path has no parent directory.
        if (dir == null) return Directory.GetCurrentDirectory();
        if (!Path.GetFileName(dir).Equals("TRUCK", StringComparison.OrdinalIgnoreCase))
            return dir;
        // C:\Game\TRUCK\x.trk resolves against C:\Game.
        return Path.GetDirectoryName(dir) ?? dir;
    }

    /// <summary>The manifest's loadable part, as a .pod.</summary>
    public static PodArchive BuildArchive(IEnumerable<TruckFile> manifest)
    {
        var archive = PodArchive.Create();
        // Missing entries stay in the manifest for reporting but are never packed.
        foreach (var file in manifest.Where(f => f.Exists))
            archive.Add(file.PodPath, file.DiskPath);
        return archive;
    }

    private static readonly string[] TextureExtensions = [".PNG", ".TGA", ".RAW"];

    private static readonly string[] WheelsV2 = ["16l", "16r", "10l", "10r", "08l", "08r"];
    private static readonly string[] WheelsV3 = ["16fl", "16fr", "16rl", "16rr"];

    private static void Add(string podPath, string why, List<TruckFile> files, HashSet<string> seen,
        string root, bool required = true)
    {
        // Slashes are normalised before the duplicate check, so "ART/a.png" and "ART\a.png" count
        // once.
        podPath = podPath.Replace('/', '\\');
        if (!seen.Add(podPath)) return;

        string disk = Path.Combine(root, podPath);
        var info = new FileInfo(disk);
        // A name that climbs out of the game directory is listed as missing with size 0, so
        // BuildArchive never packs it.
        bool exists = IsUnder(root, disk) && info.Exists;
        files.Add(new TruckFile(podPath, disk, why, exists, exists ? info.Length : 0, required));
    }

    // Whether a resolved path stays within the game directory.
    private static bool IsUnder(string root, string disk)
    {
        // An empty root means the current directory.
        string baseDir = Path.GetFullPath(root.Length == 0 ? "." : root);
        string rel = Path.GetRelativePath(baseDir, Path.GetFullPath(disk));
        // "..", or a path starting with "..\", lies above the base. A rooted result means a
        // different drive.
        return rel != ".."
            && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(rel);
    }

    // A texture name resolves to whichever ART files the game could load for it;
    // each is listed as found or missing.
    private static void Art(string? name, string why, List<TruckFile> files, HashSet<string> seen, string root)
    {
        if (string.IsNullOrWhiteSpace(name)) return;

        // A .txt is taken exactly as named.
        if (System.IO.Path.GetExtension(name).Equals(".txt", StringComparison.OrdinalIgnoreCase))
        {
            // A .txt is never tried under other extensions, and it is reported as missing if
            // absent.
            Add(@"ART\" + name, why, files, seen, root);
            return;
        }

        // Otherwise the stem is tried with each texture extension, in a fixed
        // order; every one present is packed.
        string stem = Path.GetFileNameWithoutExtension(name);
        bool found = false;
        // All of .PNG, .TGA and .RAW that exist are packed, each under the same reason.
        foreach (string e in TextureExtensions)
        {
            string podPath = @"ART\" + stem + e;
            if (File.Exists(Path.Combine(root, podPath)))
            {
                Add(podPath, why, files, seen, root);
                found = true;
            }
        }
        // Nothing found: report the name itself, with .RAW when it has no extension.
        if (!found)
        {
            // "rock" is reported as ART\rock.RAW. "rock.bmp" is reported as written.
            string raw = Path.HasExtension(name) ? name : name + ".RAW";
            Add(@"ART\" + raw, why, files, seen, root);
        }
        // A .RAW needs its same-stem .ACT palette.
        if (File.Exists(Path.Combine(root, "ART", stem + ".RAW")))
            Add(@"ART\" + stem + ".ACT", why + " (palette)", files, seen, root);
        // Companion maps ride under the stem plus a known suffix.
        foreach (string suffix in Naming.NameLimits.CompanionSuffixes)
            foreach (string e in TextureExtensions)
            {
                var podPath = @"ART\" + stem + suffix + e;
                if (File.Exists(Path.Combine(root, podPath)))
                    Add(podPath, $"{suffix} map for {stem}", files, seen, root);
            }
    }
}
