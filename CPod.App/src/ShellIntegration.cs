using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CPod.App;

/// <summary>
/// Where a shortcut to this program can be placed.
/// </summary>
public enum ShortcutTarget
{
    Desktop,
    /// <summary>The Send To menu: right-click a .pod, then Send to.</summary>
    SendTo,
    StartMenuPrograms,
}

/// <summary>
/// Windows integration: file association, send-to and Start-menu shortcuts.
///
/// Invariants:
///   - Everything here is per-user (HKEY_CURRENT_USER / the user's own profile). No elevation,
///     and nothing one user runs changes what another sees.
///   - RemoveShortcut refuses to touch a shortcut that points at something else, and
///     RemoveAssociation only removes the .pod entry when it names this program. An association
///     or a shortcut is shared state; this program only removes what it can prove it owns.
///   - If the executable path cannot be determined, a method that would write it throws instead
///     of writing a dangling path.
/// </summary>
public static class ShellIntegration
{
    private const string ProgId = "CPod.Archive";
    private const string Extension = ".pod";

    /// <summary>The program to associate with .pod.</summary>
    public static string ExecutablePath =>
        typeof(ShellIntegration).Assembly.Location is { Length: > 0 } own ? own : throw new InvalidOperationException(
            "Could not determine this program's own path, so a shortcut or file association " +
            "would point nowhere. Shell integration is unavailable in this environment.");

    /// <summary>Where the shortcut for <paramref name="target"/> lives, whether or not it exists.</summary>
    public static string ShortcutPath(ShortcutTarget target)
    {
        var folder = target switch
        {
            ShortcutTarget.Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ShortcutTarget.SendTo => Environment.GetFolderPath(Environment.SpecialFolder.SendTo),
            ShortcutTarget.StartMenuPrograms => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName),
            _ => throw new ArgumentOutOfRangeException(nameof(target)),
        };
        return Path.Combine(folder, AppName + ".lnk");
    }

    // The assembly name, not a string literal — so the shortcut tracks a rename. "C-POD26" only if it has none.
    private static string AppName =>
        Assembly.GetExecutingAssembly().GetName().Name ?? "C-POD26";

    public static bool ShortcutExists(ShortcutTarget target) => File.Exists(ShortcutPath(target));

    /// <summary>
    /// What an existing shortcut points at, or null if there is none or it won't open. Used so
    /// that removing a shortcut can be refused when it belongs to something else.
    /// </summary>
    public static string? ExistingShortcutTarget(ShortcutTarget target)
    {
        var path = ShortcutPath(target);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            var link = (IShellLinkW)new ShellLink();
            ((IPersistFile)link).Load(path, 0);
            // GetPath is given the buffer's own capacity, so it cannot write past it.
            var buffer = new System.Text.StringBuilder(260);
            link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);
            return buffer.ToString();
        }
        catch
        {
            // Any COM or file failure reads as no target, which ShortcutBelongsToSomethingElse
            // treats as not foreign.
            return null;
        }
    }

    public static bool ShortcutBelongsToSomethingElse(ShortcutTarget target)
    {
        var pointsAt = ExistingShortcutTarget(target);
        // A shortcut whose target is empty or unreadable counts as not foreign, so it can still be
        // removed. The match is exact apart from case, so a link to another copy of this program
        // is treated as foreign.
        return pointsAt is { Length: > 0 }
            && !string.Equals(pointsAt, ExecutablePath, StringComparison.OrdinalIgnoreCase);
    }

    public static void CreateShortcut(ShortcutTarget target)
    {
        var path = ShortcutPath(target);
        // Only the Start-menu case adds a subfolder that may not exist yet; CreateDirectory does
        // nothing for an existing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var link = (IShellLinkW)new ShellLink();
        var exe = ExecutablePath;
        link.SetPath(exe);
        link.SetWorkingDirectory(Path.GetDirectoryName(exe) ?? "");
        link.SetDescription("MTM2 POD archive tool");
        link.SetIconLocation(exe, 0);
        ((IPersistFile)link).Save(path, remember: true);
    }

    public static void RemoveShortcut(ShortcutTarget target)
    {
        var path = ShortcutPath(target);
        // A missing shortcut is not an error, so removing twice is harmless.
        if (File.Exists(path))
        {
            if (ShortcutBelongsToSomethingElse(target))
            {
                throw new InvalidOperationException(
                    $"The shortcut at\n{path}\npoints at {ExistingShortcutTarget(target)}, not this program. Leaving it alone.");
            }
            File.Delete(path);
        }

        // Tidy up the Start-menu folder we created, but only if it is empty.
        if (target == ShortcutTarget.StartMenuPrograms)
        {
            var dir = Path.GetDirectoryName(path)!;
            // Runs even when no .lnk was there, and deletes the folder only when it is empty, so
            // anything else placed in it survives.
            if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
            {
                Directory.Delete(dir);
            }
        }
    }

    /// <summary>True when .pod is associated with this program.</summary>
    public static bool IsAssociated()
    {
        try
        {
            using var current = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{Extension}");
            // Another program's ProgId on .pod means not associated, whatever this program's own
            // keys say.
            if (current?.GetValue(null) as string != ProgId)
            {
                return false;
            }
            using var cmd = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProgId}\shell\open\command");
            var value = cmd?.GetValue(null) as string;
            // Uses Contains rather than equality because the stored value is the quoted path
            // followed by the quoted "%1" argument.
            return value is not null
                && value.Contains(ExecutablePath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Claim .pod for this program by writing the standard per-user registry keys — the same
    /// mechanism installers use. Called on demand only; opening a pod never does this.
    /// </summary>
    public static void Associate()
    {
        var exe = ExecutablePath;

        // The ProgId and its command are written before .pod is pointed at it, so the extension
        // never names a ProgId that has no open command yet.
        using (var prog = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
        {
            prog.SetValue(null, "MTM2 POD Archive");
            using (var icon = prog.CreateSubKey("DefaultIcon"))
            {
                icon.SetValue(null, $"\"{exe}\",0");
            }
            using (var command = prog.CreateSubKey(@"shell\open\command"))
            {
                // Both parts are quoted so paths with spaces stay one argument. The shell replaces
                // %1 with the opened file, which Main receives in args.
                command.SetValue(null, $"\"{exe}\" \"%1\"");
            }
        }

        using (var ext = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Extension}"))
        {
            ext.SetValue(null, ProgId);
        }

        NotifyShell();
    }

    /// <summary>Remove the association — the .pod entry only if it is ours, and our ProgId.</summary>
    public static void RemoveAssociation()
    {
        try
        {
            using (var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true))
            {
                using var current = classes?.OpenSubKey(Extension);
                if (current?.GetValue(null) as string == ProgId)
                {
                    // Released before the delete so this handle is not left open on the key being
                    // removed.
                    current.Close();
                    classes!.DeleteSubKeyTree(Extension, throwOnMissingSubKey: false);
                }
                // If .pod now points at someone else, leave it alone.
            }

            using var ours = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true);
            // The ProgId is this program's own key, so it is removed whether or not .pod still
            // points at it.
            ours?.DeleteSubKeyTree(ProgId, throwOnMissingSubKey: false);
        }
        finally
        {
            // In finally so the shell is notified even when a delete throws partway through.
            NotifyShell();
        }
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    private static void NotifyShell() => SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

    // Enough of Shell Link to create one; avoids a dependency just for this.
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// Members must stay in exactly this order. COM calls go by vtable slot, so moving, dropping or
    /// inserting one makes every later call land on the wrong method. Unused members are kept for
    /// that reason.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int maxPath, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int maxArgs);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder iconPath, int iconPathLength, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relative, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>
    /// The same rule applies here: member order is the vtable layout and must not change.
    /// </summary>
    [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid classId);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, uint mode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string fileName, [MarshalAs(UnmanagedType.Bool)] bool remember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string fileName);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string fileName);
    }
}
