/*
 * A preferences dialog that copies the current AppSettings values into text boxes, check boxes and
 * a percentage box, lets the user edit them, and writes them back only when Apply runs. The
 * constructor builds every section in one scrolling column. PathRow pairs each path box with a
 * browse button and a Clear button, and Redetect fills only the blank path boxes from a freshly
 * discovered AppSettings. OK and Cancel only close the form with a DialogResult and never call
 * Apply, so the caller must call Apply for any edit to reach the settings and be saved.
 */
namespace CPod.App;

/// <summary>
/// INVARIANT: nothing here writes to an archive. It only edits AppSettings.
///   An empty path field disables the feature that needs it, so there is a Re-detect button
///   rather than leaving that to chance.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// The instance passed in. The constructor only reads it, and nothing on the form changes it
    /// until Apply writes every field back and saves.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// One box per path setting. Blank text stands for an unset path, and Apply turns it into null.
    /// </summary>
    private readonly TextBox _act = new();
    private readonly TextBox _podZip = new();
    private readonly TextBox _podZipFiles = new();
    private readonly TextBox _editor = new();
    private readonly TextBox _podIni = new();
    private readonly TextBox _gameDir = new();
    private readonly CheckBox _warnCapacity = new();
    /// <summary>
    /// Holds a percentage from 50 to 99, while the setting stores a fraction. The constructor and
    /// Apply convert between the two.
    /// </summary>
    private readonly NumericUpDown _threshold = new();
    private readonly CheckBox _dark = new();
    private readonly CheckBox _retail = new();
    private readonly CheckBox _askFolder = new();
    private readonly CheckBox _backup = new();

    public SettingsForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Preferences";
        ClientSize = new Size(720, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;

        // A single auto-scrolling column. Each Header, path row, check box and Note is appended in
        // turn, so the order of the calls below is the order on screen.
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new Padding(14, 12, 14, 12) };

        Header(host, "Paths");
        PathRow(host, "Default palette", _act, _settings.DefaultActPath,
            "Used when an image has no palette of its own, and offered as the target when converting truecolour to RAW+ACT. Normally METALCR2.ACT.",
            "Palette files (*.act)|*.act|All files (*.*)|*.*");
        PathRow(host, "MTM2 folder", _gameDir, _settings.GameDirectory,
            "Lets model textures resolve across pods the way the game does. Without it, any model referencing art it doesn't ship previews untextured.",
            folder: true);
        PathRow(host, "POD.INI", _podIni, _settings.PodIniPath,
            "The game's load order. Also used to decide which pods to search for textures, and in what order.",
            "POD.INI|pod.ini|All files (*.*)|*.*");
        PathRow(host, "PodZip.exe", _podZip, _settings.PodZipPath,
            "Only needed to run the original PodZip. Stock-file reduction works without it.",
            "PodZip|PodZip.exe;PodZipTurbo.exe|Applications (*.exe)|*.exe|All files (*.*)|*.*");
        PathRow(host, "PodZipFiles.txt", _podZipFiles, _settings.PodZipFilesPath,
            "The list of files that ship with MTM2. Without it there is no way to tell which entries in a pod are stock.",
            "PodZipFiles.txt|PodZipFiles.txt|Text files (*.txt)|*.txt|All files (*.*)|*.*");
        PathRow(host, "Text editor", _editor, _settings.TextEditorPath,
            "Used by Open in Text Editor. Text entries can also be edited in C-POD's own Text tab, where the edit is saved with the pod. Defaults to Notepad.",
            "Applications (*.exe)|*.exe|All files (*.*)|*.*");

        Header(host, "Archive limits");
        _warnCapacity.Text = "Warn when an archive approaches the format size limit";
        _warnCapacity.Checked = _settings.WarnOnCapacity;
        _warnCapacity.AutoSize = true;
        _warnCapacity.Margin = new Padding(0, 4, 0, 2);
        host.Controls.Add(_warnCapacity);

        // Indented 20 px so the threshold row reads as part of the check box above it.
        var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(20, 0, 0, 0), FlowDirection = FlowDirection.LeftToRight };
        row.Controls.Add(new Label { Text = "Warn at", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
        _threshold.Minimum = 50;
        _threshold.Maximum = 99;
        // The setting is a fraction and the box shows a percent. The value is clamped before
        // assignment because setting Value outside Minimum..Maximum throws. For example, 0.9 shows
        // as 90, while 0.3 becomes 30 and is raised to 50.
        _threshold.Value = (decimal)Math.Clamp(_settings.CapacityWarnThreshold * 100, 50, 99);
        _threshold.Width = 56;
        row.Controls.Add(_threshold);
        row.Controls.Add(new Label { Text = "% of the 2 GB POD1 ceiling", AutoSize = true, Margin = new Padding(4, 6, 0, 0) });
        host.Controls.Add(row);
        host.Controls.Add(Note("Entry offsets are signed 32-bit, so an archive cannot exceed 2 GB. Saving one that would is always refused, warning or not — a wrapped offset produces a corrupt pod with no error."));

        Header(host, "Saving");
        _backup.Text = "Keep the previous version as name.pod.bak";
        _backup.Checked = _settings.KeepBackupOnSave;
        _backup.AutoSize = true;
        host.Controls.Add(_backup);
        host.Controls.Add(Note(
            "Nothing here ever writes to a pod until you save it — every edit is held in memory until Save or Save As. This covers the other case: a save you meant to make and then regretted. " +
            "It is free when the archive is rebuilt (the old file is renamed aside) and costs one file copy when a save is small enough to be patched in place. " +
            "A track pod's .bak is a full copy of it. Also on the File menu: Keep .bak Backup on Save."));

        Header(host, "Adding files");
        _askFolder.Text = "Ask which folder (ART, MODELS, TRUCK…) files go in when adding or dropping them";
        _askFolder.Checked = _settings.AskFolderOnAdd;
        _askFolder.AutoSize = true;
        host.Controls.Add(_askFolder);
        host.Controls.Add(Note("The game finds a file by its whole pod path, ART\\FOO.PNG rather than FOO.PNG, so a file added without its folder is not found until it is renamed. Off, files are added with no folder, as before."));

        Header(host, "Compatibility");
        _retail.Text = "Also check track names against the original 1998 game";
        _retail.Checked = _settings.CheckRetailLimits;
        _retail.AutoSize = true;
        host.Controls.Add(_retail);
        host.Controls.Add(Note("C-POD checks names against the current game. The original held shorter ones — 15 characters for a track's models, truck files and sounds, 19 for backdrops — and overflowed on longer ones. Turn this on for a track that must also load in the 1998 game. Applies the next time a pod is opened."));

        Header(host, "Appearance");
        _dark.Text = "Dark mode";
        _dark.Checked = _settings.DarkMode;
        _dark.AutoSize = true;
        _dark.Margin = new Padding(3, 3, 3, 16);
        host.Controls.Add(_dark);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 6, 10, 6) };
        // Setting DialogResult lets OK and Cancel close a modal form with that result without a
        // click handler. Neither button applies anything.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 88, Height = 30 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 88, Height = 30 };
        // Re-detect has no DialogResult, so the dialog stays open after it runs.
        var redetect = new Button { Text = "Re-detect paths", Width = 130, Height = 30 };
        redetect.Click += (_, _) => Redetect();
        // A RightToLeft flow places the first added button at the right edge. Cancel ends up
        // rightmost, OK to its left, and Re-detect furthest left.
        buttons.Controls.AddRange([cancel, ok, redetect]);

        // The fill panel is added before the bottom-docked bar. Docking then lays out the bar
        // first, and the scrolling column takes only the space left above it.
        Controls.Add(host);
        Controls.Add(buttons);
        // Enter triggers OK and Escape triggers Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private static void Header(TableLayoutPanel host, string text)
    {
        // A bold label in the default UI font, with 12 px above it to separate it from the
        // previous section's note.
        host.Controls.Add(new Label
        {
            Text = text,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 4),
        });
    }

    /// <summary>A grey explanatory line under a field, word-wrapped to the column.</summary>
    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(660, 0),
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(20, 0, 0, 6),
    };

    /// <summary>
    /// Adds a label, a row with the box plus browse and Clear buttons, and a grey note. With folder
    /// true, the browse button opens a folder picker and filter is ignored. Otherwise an open-file
    /// dialog uses filter or an all-files fallback. This is an instance method so the dialogs can
    /// be shown owned by this form.
    /// </summary>
    private void PathRow(TableLayoutPanel host, string label, TextBox box, string value, string note, string? filter = null, bool folder = false)
    {
        host.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 0, 2) });

        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
        // The value may be null when a setting is unset, so it is shown as an empty box.
        box.Text = value ?? "";
        box.Width = 560;
        row.Controls.Add(box);

        var browse = new Button { Text = "…", Width = 34, Height = 24 };
        browse.Click += (_, _) =>
        {
            if (folder)
            {
                using var d = new FolderBrowserDialog { SelectedPath = box.Text };
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    box.Text = d.SelectedPath;
                }
                // Returning here keeps the file dialog below from also opening after the folder
                // picker closes.
                return;
            }
            using var f = new OpenFileDialog
            {
                Filter = filter ?? "All files (*.*)|*.*",
                FileName = box.Text,
                InitialDirectory = SafeDirectory(box.Text),
            };
            // Cancelling either dialog leaves the box as it was.
            if (f.ShowDialog(this) == DialogResult.OK)
            {
                box.Text = f.FileName;
            }
        };
        row.Controls.Add(browse);

        // An empty path means "disabled" for every one of these, so Clear has to exist.
        var clear = new Button { Text = "Clear", Width = 60, Height = 24 };
        // Clear only empties the box. The setting becomes null only when Apply runs.
        clear.Click += (_, _) => box.Text = "";
        row.Controls.Add(clear);

        host.Controls.Add(row);
        host.Controls.Add(Note(note));
    }

    /// <summary>
    /// Returns the folder part of a path only if that folder exists, and otherwise an empty string.
    /// A null result, a missing folder or an exception from a malformed path all yield an empty
    /// string. For example, C:\Games\METALCR2.ACT gives C:\Games when that folder exists.
    /// </summary>
    private static string SafeDirectory(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            return dir is not null && Directory.Exists(dir) ? dir : "";
        }
        catch
        {
            return "";
        }
    }

    private void Redetect()
    {
        // Discovery runs on a throwaway instance, so _settings and the boxes already filled are
        // untouched. Only the four boxes below are candidates. The POD.INI and MTM2 folder boxes
        // are never filled here.
        var fresh = new AppSettings();
        fresh.RunDiscovery();
        // Only a blank box is filled, so a path the user typed is never overwritten. Where
        // discovery finds nothing, the box stays empty.
        if (string.IsNullOrWhiteSpace(_act.Text)) _act.Text = fresh.DefaultActPath ?? "";
        if (string.IsNullOrWhiteSpace(_podZip.Text)) _podZip.Text = fresh.PodZipPath ?? "";
        // Without PodZipFiles.txt there is no truthful way to tell stock from custom.
        if (string.IsNullOrWhiteSpace(_podZipFiles.Text)) _podZipFiles.Text = fresh.PodZipFilesPath ?? "";
        if (string.IsNullOrWhiteSpace(_editor.Text)) _editor.Text = fresh.TextEditorPath ?? "";
        MessageBox.Show(this, "Empty paths were filled in from the usual locations.", "Re-detect",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Write the fields back into AppSettings and save them.</summary>
    public void Apply()
    {
        // Every path goes through Nullable. A box holding only spaces is saved as null, which
        // disables that feature, and a filled box is saved trimmed.
        _settings.DefaultActPath = Nullable(_act.Text);
        _settings.PodZipPath = Nullable(_podZip.Text);
        _settings.PodZipFilesPath = Nullable(_podZipFiles.Text);
        _settings.TextEditorPath = Nullable(_editor.Text);
        _settings.PodIniPath = Nullable(_podIni.Text);
        _settings.GameDirectory = Nullable(_gameDir.Text);
        _settings.WarnOnCapacity = _warnCapacity.Checked;
        // Converts the percentage back to a fraction, so 90 becomes 0.9.
        _settings.CapacityWarnThreshold = (double)_threshold.Value / 100d;
        _settings.DarkMode = _dark.Checked;
        _settings.CheckRetailLimits = _retail.Checked;
        _settings.AskFolderOnAdd = _askFolder.Checked;
        _settings.KeepBackupOnSave = _backup.Checked;
        // Save is called once, after all twelve fields have been set.
        _settings.Save();
    }

    internal static string? Nullable(string s)
    {
        // Whitespace-only or empty text gives null. Anything else is trimmed, so " C:\x.act "
        // becomes "C:\x.act".
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
