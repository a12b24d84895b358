/*
 * Handles whole-archive operations for the main window: building an archive from a list file,
 * running long work on a background task with progress and cancellation, checking size against the
 * format limit, and keeping the title bar and capacity readout current. It also covers
 * drag-and-drop, closing, theming and several small dialogs. The fields _archive, _operation and
 * _settings are shared across these methods. UpdateUi is the common tail: SetStatus, ApplyTheme
 * and RunOperation all end in it, so any status change also refreshes the title and capacity
 * label. Any replacement of _archive is preceded by ConfirmDiscard, and the old archive is
 * disposed before the new one is assigned.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using CPod.Formats.Imaging;
using CPod.Formats.Pod;
using System.Media;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using CPod.Formats.Cockpit;
using System.Text.RegularExpressions;
using CPod.Formats.Models;
using CPod.Formats.Naming;
using CPod.Formats.Tracks;

namespace CPod.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Falls back to the literal name only when the assembly reports no name.
    /// </summary>
    private static readonly string AppName = Assembly.GetExecutingAssembly().GetName().Name ?? "C-POD26";
    private static readonly string AppVersion = "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>
    /// OrdinalIgnoreCase makes lookups case-blind, so ".INI" and ".ini" hit the same member.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".lst", ".ini", ".def", ".tdf", ".sit", ".si2", ".si3", ".six", ".siy", ".siz",
        ".trk", ".trx", ".lvl", ".tex", ".tty", ".ttz", ".ani", ".klp", ".txv", ".srf",
        ".cpt",
    };

    /// <summary>
    /// Anchored at the end and case-insensitive: "X_CP.BIN" and "X_cpw.bin" match, while
    /// "X_CPX.BIN" does not, and neither does a name with text after ".BIN".
    /// </summary>
    private static readonly Regex CockpitPartName =
        new(@"_CP(N1|N2|W|S|LP|LR|LN|L1|L2|L3|LS)?\.BIN$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Removes every ampersand, then trailing ellipsis characters, then trailing whitespace, so
    /// "&amp;Open…" becomes "Open"; null yields an empty string.
    /// </summary>
    internal static string MenuLabel(string text)
    {
        return (text ?? "").Replace("&", "").TrimEnd('…').TrimEnd();
    }

    /// <summary>
    /// Resolves every listed file before touching anything, refuses if any is missing, asks for
    /// confirmation, and only then builds and swaps in the new archive.
    /// </summary>
    private void BuildFromList(string listPath)
    {
        // Declining to discard unsaved changes ends here, before the list file is even read.
        if (!ConfirmDiscard()) return;
        try
        {
            var list = LstFile.Load(listPath);
            var resolved = list.Resolve();
            int missing = resolved.Count(r => !r.Exists);
            if (missing > 0)
            {
                // At most 12 missing paths are listed; with 15 missing, 12 lines appear followed
                // by "… and 3 more".
                string detail = string.Join(Environment.NewLine,
                    resolved.Where(r => !r.Exists).Take(12).Select(r => "  " + r.PodPath));
                if (missing > 12) detail += $"{Environment.NewLine}  … and {missing - 12} more";
                MessageBox.Show(this,
                    $"{missing} of {resolved.Count} listed files were not found under:\n{list.BaseDirectory}\n\n{detail}\n\n" +
                    "A pod built with files missing fails in-game as a fatal \"Bad texture size\", so nothing was built.",
                    "Missing files", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning here leaves the open archive, caches and list exactly as they were.
                return;
            }
            // Total byte count across all resolved entries, shown in the confirmation so the size
            // is known before building.
            long bytes = resolved.Sum(r => r.Size);
            var go = MessageBox.Show(this,
                $"Build a pod from {resolved.Count:N0} listed file(s)?\n\n" +
                $"Source: {list.BaseDirectory}\n" +
                $"Total:  {bytes:N0} bytes\n\n" +
                "The archive is assembled in memory — nothing is written until you save.",
                "Create POD from list", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (go != DialogResult.Yes) return;

            // The current archive and its caches are dropped only after both prompts pass and the
            // build succeeds, so cancelling or a failed build leaves the open archive untouched.
            var built = list.BuildArchive();
            // The old archive is disposed before its reference is replaced, and the texture
            // library and previews are reset so nothing derived from it lingers.
            _archive?.Dispose();
            InvalidateTextureLibrary();
            _previews.Clear();
            _archive = built;
            // The search is cleared before RefreshList so the new entries are not filtered by the
            // old archive's query.
            _search.Clear();
            RefreshList();
            SetStatus($"Built from {Path.GetFileName(listPath)} — {resolved.Count:N0} entries, not yet saved");
        }
        catch (Exception ex) { Error("Could not build from list", ex); }
    }

    /// <summary>
    /// Runs work on a thread-pool task. Progress reports go through Progress&lt;T&gt;, which posts
    /// them back to the context captured here, the UI thread when called from the form. Each
    /// outcome ends in its own status line.
    /// </summary>
    private async Task RunOperation(string label, Func<IProgress<PodProgress>, CancellationToken, Task> work)
    {
        // Starting another operation cancels any still running; that older call's finally block
        // then sees it has been replaced and leaves the shared controls alone.
        _operation?.Cancel();
        var operation = _operation = new CancellationTokenSource();
        var ct = operation.Token;

        _progress.Visible = true;
        _cancelButton.Visible = true;
        _progress.Value = 0;
        SetStatus(label + "…");

        var sw = Stopwatch.StartNew();
        // MinValue guarantees the first report passes the 40 ms gate.
        var lastUpdate = DateTime.MinValue;
        var progress = new Progress<PodProgress>(p =>
        {
            // A report still queued when a quick operation has already ended would overwrite its
            // final status.
            if (!_progress.Available) return;
            // Coalesce rapid reports; marshalling each one wastes more time than it saves on a 2 GB file.
            if ((DateTime.UtcNow - lastUpdate).TotalMilliseconds < 40) return;
            lastUpdate = DateTime.UtcNow;
            // Fraction is scaled and clamped before the cast, so 0.437 shows 43 and an overshoot
            // such as 1.02 shows 100.
            _progress.Value = (int)Math.Clamp(p.Fraction * 100, 0, 100);
            _statusText.Text = $"{label}: {p.Stage}";
        });

        try
        {
            // The token passed to Task.Run only stops a task that has not started yet; cancelling
            // mid-way depends on work observing ct itself.
            await Task.Run(() => work(progress, ct), ct);
            sw.Stop();
            SetStatus($"{label} — done in {Format(sw.Elapsed)}");
        }
        catch (OperationCanceledException)
        {
            SetStatus($"{label} — cancelled");
        }
        catch (PodCapacityExceededException ex)
        {
            Error("Archive too large", ex);
            SetStatus("Save refused — archive would exceed the format limit");
        }
        catch (Exception ex)
        {
            Error(label + " failed", ex);
            SetStatus($"{label} — failed");
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the progress bar and Cancel button
            // never stay visible; once a newer operation has replaced this one, they are its own.
            operation.Dispose();
            if (_operation == operation)
            {
                _progress.Visible = false;
                _cancelButton.Visible = false;
                _operation = null;
            }
            UpdateUi();
        }
    }

    /// <summary>
    /// Under one second prints whole milliseconds ("850 ms"); otherwise seconds to two decimals, so
    /// 1500 ms prints "1.50 s".
    /// </summary>
    private static string Format(TimeSpan t) => t.TotalMilliseconds < 1000
        ? $"{t.TotalMilliseconds:N0} ms" : $"{t.TotalSeconds:N2} s";

    /// <summary>
    /// Refuses what the format cannot represent, and says what to do about it.
    /// </summary>
    private bool CheckCapacity()
    {
        // With nothing open, or with warnings switched off in settings, the check passes without
        // looking at size.
        if (_archive == null || !_settings.WarnOnCapacity) return true;
        double used = _archive.CapacityUsed;
        // Below the configured threshold no prompt appears; with a 0.9 threshold, 0.85 used passes
        // silently.
        if (used < _settings.CapacityWarnThreshold) return true;

        // At or past 1.0 the refusal is final, with no option to save anyway.
        if (used >= 1)
        {
            MessageBox.Show(this,
                $"This archive would be {_archive.ProjectedSize:N0} bytes, past the {_archive.Format.MaxOffset:N0}-byte limit of {_archive.Format.Name}.\n\n" +
                "Entry offsets are signed 32-bit, so saving would produce a corrupt archive. " +
                "Split the content across multiple pods — MTM2 chains them via POD.INI load order.",
                "Archive exceeds format limit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Between the threshold and the limit the user decides; only Yes lets the save proceed.
        var ok = MessageBox.Show(this,
            $"This archive is at {used:P0} of the {_archive.Format.Name} size limit " +
            $"({_archive.ProjectedSize:N0} of {_archive.Format.MaxOffset:N0} bytes).\n\n" +
            "Save anyway?",
            "Approaching format limit", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        return ok == DialogResult.Yes;
    }

    /// <summary>
    /// Returns true when there is nothing to lose; callers treat false as "stop".
    /// </summary>
    private bool ConfirmDiscard()
    {
        if (_archive == null || !_archive.IsDirty) return true;
        var r = MessageBox.Show(this, "This archive has unsaved changes. Discard them?",
            "Unsaved changes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        return r == DialogResult.Yes;
    }

    /// <summary>
    /// With no archive, the title falls back to the bare app name and the capacity label is
    /// cleared.
    /// </summary>
    private void UpdateUi()
    {
        if (_archive == null)
        {
            Text = AppName;
            _capacity.Text = "";
            return;
        }
        string name = _archive.FilePath == null ? "Untitled" : Path.GetFileName(_archive.FilePath);
        Text = $"{AppName} — {name}{(_archive.IsDirty ? " *" : "")}";

        double pct = _archive.CapacityUsed;
        _capacity.Text = $"{_archive.Entries.Count:N0} entries  •  {_archive.ProjectedSize:N0} bytes  •  {pct:P1} of limit";
        // Red at or past the limit, orange from the warning threshold upward, default text colour
        // otherwise; 0.95 with a 0.9 threshold shows orange.
        _capacity.ForeColor = pct >= 1 ? Color.Red : pct >= _settings.CapacityWarnThreshold ? Color.Orange : SystemColors.ControlText;
    }

    /// <summary>
    /// Every status change also refreshes the title and capacity readout through UpdateUi.
    /// </summary>
    private void SetStatus(string text)
    {
        _statusText.Text = text;
        UpdateUi();
    }

    private void Error(string title, Exception ex) =>
        MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

    // ---- drag & drop ---------------------------------------------------------

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // The Copy effect is set only for file drops; any other data leaves the effect at None, so
        // the drop is refused.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            e.Effect = DragDropEffects.Copy;
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;

        // Only a single .pod file opens as an archive; several files, even all .pod, are added as
        // entries instead, and directories are filtered out by File.Exists.
        if (paths.Length == 1 && Path.GetExtension(paths[0]).Equals(".pod", StringComparison.OrdinalIgnoreCase))
            LoadArchive(paths[0]);
        else
            AddPaths(paths.Where(File.Exists));
    }

    // ---- housekeeping --------------------------------------------------------

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Cancelling the event keeps the window open with the archive intact.
        if (!ConfirmDiscard())
        {
            e.Cancel = true;
            return;
        }
        _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        // Size is recorded only in the Normal state, so a maximized or minimized size never
        // overwrites the restored dimensions.
        if (WindowState == FormWindowState.Normal)
        {
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
        }
        try
        {
            // Reading SplitterDistance can throw during startup layout; the catch keeps the
            // previously saved value.
            _settings.SplitterDistance = _split.SplitterDistance;
        }
        catch
        {
            // Still laying out at startup — keep the saved value.
        }
        try
        {
            // Stored as distance from the bottom: a 600-pixel split with its splitter at 420 saves
            // 180.
            if (_contentsStripSized && _leftSplit.Height > 0)
                _settings.ContentsPanelHeight = _leftSplit.Height - _leftSplit.SplitterDistance;
        }
        catch { }
        // Settings are saved before teardown; then the running operation is cancelled, sound is
        // stopped, and the previews, texture library and archive are disposed.
        _settings.Save();
        _operation?.Cancel();
        StopSound();
        _previews.Dispose();
        _textureLibrary?.Dispose();
        _archive?.Dispose();
    }

    private void ApplyTheme()
    {
        var back = _settings.DarkMode ? Color.FromArgb(32, 32, 32) : SystemColors.Control;
        var fore = _settings.DarkMode ? Color.Gainsboro : SystemColors.ControlText;
        var panel = _settings.DarkMode ? Color.FromArgb(24, 24, 24) : SystemColors.Window;

        BackColor = back;
        ForeColor = fore;
        // Manual colouring rather than a true dark theme: WinForms does not provide one,
        // and this keeps every control readable without pulling in a theming library.
        foreach (Control c in EnumerateControls(this))
        {
            // Only the listed types are recoloured, and types derived from Panel also take the
            // third branch; buttons and other controls keep their defaults.
            switch (c)
            {
                case ListView lv:
                    lv.BackColor = panel;
                    lv.ForeColor = fore;
                    break;
                case TextBox tb:
                    tb.BackColor = panel;
                    tb.ForeColor = fore;
                    break;
                case TabControl:
                case TabPage:
                case SplitContainer:
                case Panel:
                case Label:
                    c.BackColor = back;
                    c.ForeColor = fore;
                    break;
            }
        }
        // The menu and status strips are not in the switch above, so they are coloured here.
        if (MainMenuStrip != null)
        {
            MainMenuStrip.BackColor = back;
            MainMenuStrip.ForeColor = fore;
        }
        _status.BackColor = back;
        _status.ForeColor = fore;
        UpdateUi();
    }

    /// <summary>
    /// Recursive depth-first walk yielding each parent before its children.
    /// </summary>
    private static IEnumerable<Control> EnumerateControls(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var child in EnumerateControls(c))
                yield return child;
        }
    }

    /// <summary>
    /// Needs an open archive; after the dialog the list is refreshed only if the dialog reports a
    /// modification, while settings are saved either way.
    /// </summary>
    private void ShowPodZip()
    {
        if (_archive == null)
        {
            MessageBox.Show(this, "Open a POD archive first.", "Nothing open",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var form = new PodZipForm(_settings, _archive);
        form.ShowDialog(this);
        if (form.ArchiveModified)
        {
            RefreshList();
            SetStatus("Stock files removed — not yet saved");
        }
        _settings.Save();
    }

    private void ShowIntegration()
    {
        using var form = new IntegrationForm();
        form.ShowDialog(this);
    }

    /// <summary>
    /// Settings change only on OK; Cancel leaves them and the view untouched.
    /// </summary>
    private void ShowSettings()
    {
        using var form = new SettingsForm(_settings);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        form.Apply();
        // Load order decides which archive a name resolves to, so a change here changes
        // what the viewer and the list's texture column are shown.
        InvalidateTextureLibrary();
        ApplyTheme();
        UpdatePreview();
        SetStatus("Preferences saved");
    }

    /// <summary>
    /// Points the tool at an existing MTM2 install.
    /// </summary>
    private void LocateGameFolder()
    {
        using FolderBrowserDialog dlg = new FolderBrowserDialog
        {
            Description = "Locate your MTM2 folder (the one containing MAIN.POD and pod.ini)",
            SelectedPath = GameDirectory() ?? "",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        string path = dlg.SelectedPath;
        // GetFiles searches only the top level, and a missing folder counts as zero, so either
        // case stops at the warning.
        int count = Directory.Exists(path) ? Directory.GetFiles(path, "*.pod").Length : 0;
        if (count == 0)
        {
            MessageBox.Show(
                this,
                "No .pod files found in:\n" + path + "\n\nExpected an MTM2 install containing MAIN.POD, UI.POD and the rest.",
                "Doesn't look like an MTM2 folder",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
            return;
        }
        _settings.GameDirectory = path;
        // Captured before discovery, so the status line names an act file only when this discovery
        // filled one in, not when one was already set.
        bool pinned = !string.IsNullOrEmpty(_settings.DefaultActPath);
        _settings.RunDiscovery();
        _settings.Save();
        InvalidateTextureLibrary();
        UpdatePreview();
        string detail = pinned || string.IsNullOrEmpty(_settings.DefaultActPath)
            ? ""
            : ", and found " + Path.GetFileName(_settings.DefaultActPath);
        SetStatus($"MTM2 folder set — {count:N0} pod(s) available for texture lookup{detail}");
    }

    private void ShowPodIni()
    {
        using var form = new PodIniForm(_settings);
        form.ShowDialog(this);
        _settings.Save();
    }

    private static Icon? LoadAppIcon()
    {
        try
        {
            string exe = typeof(MainForm).Assembly.Location;
            // An empty assembly location or any extraction failure yields null, leaving the form with
            // its default icon.
            return exe.Length > 0 ? Icon.ExtractAssociatedIcon(exe) : null;
        }
        catch
        {
            return null;
        }
    }

    private void ShowShortcuts()
    {
        // Enumerate the menu rather than maintaining a second, parallel list — a shortcut added later would otherwise be silently missing here.
        var lines = new List<string>();
        // Assumes the main menu exists; the null-forgiving operator throws otherwise.
        foreach (ToolStripItem item in MainMenuStrip!.Items)
        {
            if (item is not ToolStripMenuItem top)
            {
                continue;
            }
            var items = new List<string>();
            Collect(top.DropDownItems, items);
            // A top-level menu without any shortcuts is skipped, including its heading.
            if (items.Count == 0)
            {
                continue;
            }
            lines.Add(MenuLabel(top.Text) + ":");
            lines.AddRange(items);
            lines.Add("");
        }
        lines.AddRange(new[]
        {
            "Model viewer (with a .BIN or .CPT selected):",
            "    T                     Textured",
            "    F                     Flat",
            "    W                     Wireframe",
            "    V                     Show vertices",
            "    A                     Play / pause an animation control",
            "    E                     Driver's eye / outside view (3D cockpit)",
            "    drag                  Rotate (look round, in the driver's eye)",
            "",
            "Moving entries:",
            "    Alt+Up and Alt+Down move the selected entries within the pod's own order,",
            "    which is what the game reads. Two things follow from that:",
            "",
            "      • If the list is sorted by a column, the sort is cleared first — the",
            "        pod's order is what you are editing, so it has to be what you see.",
            "      • If a filter is active, an entry moves past hidden neighbours to the",
            "        nearest visible one, so a move never looks like it did nothing.",
            "",
            "    Nothing is written until you save.",
        });

        using Form dlg = new Form
        {
            Text = "Keyboard Shortcuts",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(620, 560),
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
        };
        try
        {
            TextBox box = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9f),
                Text = string.Join("\r\n", lines),
                WordWrap = false,
            };
            Button close = new Button { Text = "Close", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right, Width = 90 };
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            // An initial position is set from the footer's width before layout; the Resize handler
            // below corrects it once real sizes arrive.
            close.Location = new Point(footer.Width - close.Width - 12, 6);
            footer.Controls.Add(close);
            // Right-anchoring alone leaves the button straddling the right edge while the
            // dialog is still laying out on first show.
            footer.Resize += (_, _) =>
            {
                close.Left = footer.Width - close.Width - 12;
            };
            dlg.Controls.Add(box);
            dlg.Controls.Add(footer);
            dlg.AcceptButton = close;
            dlg.CancelButton = close;
            // Focusing Close and collapsing the selection stops the whole text opening
            // highlighted.
            dlg.Shown += (_, _) =>
            {
                close.Focus();
                box.Select(0, 0);
            };
            dlg.ShowDialog(this);
        }
        finally
        {
            dlg?.Dispose();
        }

        // Walks submenus recursively; a submenu parent is never listed itself, and items without a
        // shortcut are skipped.
        static void Collect(ToolStripItemCollection items, List<string> into)
        {
            foreach (ToolStripItem item in items)
            {
                if (item is not ToolStripMenuItem mi)
                {
                    continue;
                }
                if (mi.HasDropDownItems)
                {
                    Collect(mi.DropDownItems, into);
                    continue;
                }
                if (mi.ShortcutKeys == Keys.None)
                {
                    continue;
                }
                // KeysConverter renders the combination as readable text, such as "Ctrl+S".
                string keys = new KeysConverter().ConvertToString(mi.ShortcutKeys) ?? "";
                // Shortcut text is padded to 21 columns so that, after the four-space indent and
                // one space, every label starts at column 26, the same column as the fixed
                // model-viewer lines. This alignment depends on the monospace font and WordWrap
                // being off.
                into.Add($"    {keys,-21} {MenuLabel(mi.Text)}");
            }
        }
    }

    /// <summary>
    /// Shows the app name, version and the settings file path in a single message box.
    /// </summary>
    private void ShowAbout()
    {
        MessageBox.Show(this,
            $"{AppName} {AppVersion} — MTM2 POD authoring tool\n\n" +
            "Successor to C-POD 1.00.0057 by BELVONOR (2002), whose icon this build still uses.\n" +
            "The original was VB6 and no source survives, so its file formats and behaviour were\n" +
            "reverse engineered from the binaries and verified against its own output.\n\n" +
            $"Settings: {AppSettings.ConfigFile}",
            $"About {AppName}", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Returns the entered text on OK, which may be empty, and null on Cancel or close; MaxLength
    /// caps how much can be typed.
    /// </summary>
    private string? Prompt(string title, string label, string initial, int maxLength)
    {
        using Form dlg = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(460, 120),
        };
        try
        {
            Label l = new Label { Text = label, Left = 12, Top = 14, Width = 430, AutoSize = false };
            TextBox tb = new TextBox { Text = initial, Left = 12, Top = 38, Width = 430 };
            tb.MaxLength = maxLength;
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 276, Top = 74, Width = 80 };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 362, Top = 74, Width = 80 };
            dlg.Controls.AddRange(new Control[] { l, tb, ok, cancel });
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            // Preselecting the initial text lets typing replace it outright.
            tb.SelectAll();
            return dlg.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
        }
        finally
        {
            dlg?.Dispose();
        }
    }
}
