using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace CPod.App;

/// <summary>
/// Persisted configuration. The original stored these in the registry under
/// "VB and VBA Program Settings\ElraTiaPodFileInfo\Startup". Here they live in a JSON file and the
/// tools are located from the old registry values, the game directory and the folders above
/// the executable.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Most recent first, at most ten, with no duplicates ignoring case.
    /// </summary>
    public List<string> RecentFiles { get; set; } = new();

    public string? DefaultActPath { get; set; }
    public string? PodZipPath { get; set; }
    public string? PodZipFilesPath { get; set; }
    public string? TextEditorPath { get; set; }
    public string? PodIniPath { get; set; }
    public string? GameDirectory { get; set; }

    public bool WarnOnCapacity { get; set; } = true;
    public bool KeepBackupOnSave { get; set; } = true;
    public bool AskFolderOnAdd { get; set; } = true;
    public double CapacityWarnThreshold { get; set; } = 0.85;

    /// <summary>Dark game-themed skin (View menu).</summary>
    public bool DarkMode { get; set; }

    /// <summary>Set off by View → Refresh (F5).</summary>
    public bool FloppySpeed { get; set; }

    /// <summary>Check injections against the retail game's own load limits.</summary>
    public bool CheckRetailLimits { get; set; }

    public string? LastOpenDirectory { get; set; }
    public string? LastAddFolder { get; set; }
    public string? LastExtractDirectory { get; set; }
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 800;
    public bool WindowMaximized { get; set; }
    public int SplitterDistance { get; set; } = 520;
    public int ContentsPanelHeight { get; set; } = 140;

    /// <summary>
    /// Nulls are left out on write. On read, any property absent from the file keeps its
    /// initializer default.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    [JsonIgnore]
    public static string ConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CPod");

    [JsonIgnore]
    public static string ConfigFile => Path.Combine(ConfigDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A file holding JSON null deserializes to null, so it gets fresh defaults too.
            if (File.Exists(ConfigFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ConfigFile), Options) ?? new AppSettings();
        }
        catch { /* corrupt settings file — start fresh rather than refuse to run */ }

        // Discovery runs only when no settings file loaded. With a saved file, unknown paths wait
        // for RunDiscovery.
        var settings = new AppSettings();
        settings.MigrateFromOriginal();
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigDirectory);
            // The folder is created first, because WriteAllText does not create missing
            // directories.
            File.WriteAllText(ConfigFile, JsonSerializer.Serialize(this, Options));
        }
        catch { /* read-only environment — settings just won't persist this session */ }
    }

    public void AddRecent(string path)
    {
        // Remove and re-insert moves a reopened path to the top instead of listing it twice.
        // Matching ignores case, as Windows paths do.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        while (RecentFiles.Count > 10) RecentFiles.RemoveAt(RecentFiles.Count - 1);
    }

    /// <summary>Run discovery again for any path that is still unknown.</summary>
    public void RunDiscovery() => MigrateFromOriginal();

    /// <summary>
    /// Fill in any tool path that is still unknown, from the registry the original stored it
    /// in (so an existing install picks up where it left off), then from the game directory
    /// and the folders above the executable.
    /// </summary>
    private void MigrateFromOriginal()
    {
        // ??= keeps any value already set. Registry values come first, so they beat files found on
        // disk.
        TryRegistry("DefaultActPath", v => DefaultActPath ??= v);
        TryRegistry("PodZipPath", v => PodZipPath ??= v);
        TryRegistry("PodZipFilesPath", v => PodZipFilesPath ??= v);
        TryRegistry("TextEdPath", v => TextEditorPath ??= v);

        // Because of ??=, the first directory that holds a file supplies it. Later directories
        // only fill gaps.
        foreach (string dir in SearchDirectories())
        {
            DefaultActPath ??= FirstExisting(dir, "METALCR2.ACT", "Metalcr2.act");
            PodZipFilesPath ??= FirstExisting(dir, "PodZipFiles.txt");
            PodZipPath ??= FirstExisting(dir, "PodZip.exe", "PODZIP.EXE");
        }

        // notepad.exe is on every Windows machine; Options lets the user point at something better.
        TextEditorPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe");
    }

    private static void TryRegistry(string valueName, Action<string> apply)
    {
        // Several registry keys are read in turn; the first one holding the value wins.
        foreach (string sub in new[] { "C-POD", "ElraTiaPodFileInfo", @"C-POD.INI" })
        {
            // Each key has its own try, so one key failing to open doesn't stop the rest.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\VB and VBA Program Settings\" + sub + @"\Startup");
                // A blank or whitespace value counts as absent, so the next key is tried. The
                // first hit stops the loop.
                if (key?.GetValue(valueName) is string v && !string.IsNullOrWhiteSpace(v))
                {
                    apply(v);
                    break;
                }
            }
            catch { /* registry unavailable — fall through to filesystem discovery */ }
        }
    }

    private IEnumerable<string> SearchDirectories()
    {
        if (GameDirectory is { Length: > 0 } && Directory.Exists(GameDirectory))
        {
            yield return GameDirectory;
            yield return Path.Combine(GameDirectory, "Art");
            yield return Path.Combine(GameDirectory, "C-Pod");
        }

        // The exe's own folder, then a bounded walk of up to six levels above it.
        yield return AppContext.BaseDirectory;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The walk stops at the drive root, so a shallow install yields fewer than six parents.
        for (int i = 0; i < 6 && dir?.Parent != null; i++)
        {
            dir = dir.Parent;
            yield return dir.FullName;
        }

        // The working folder, when it differs from the exe's folder.
        string cwd = Directory.GetCurrentDirectory();
        if (!string.Equals(cwd, AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
            yield return cwd;
    }

    /// <summary>
    /// Names are tried in the order given. Returns null when none exists.
    /// </summary>
    private static string? FirstExisting(string directory, params string[] names)
    {
        foreach (string name in names)
        {
            string candidate = Path.Combine(directory, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
