/*
 * Edits a POD.INI load order in a WinForms dialog. The file is loaded through PodIni, and its
 * entries are shown as checkable rows whose index matches the entry index. Checkbox toggles,
 * moves, appending unlisted pods and removing missing ones all change the in-memory PodIni. After
 * each structural change, RebuildList regenerates every row and the summary from it. Nothing
 * reaches disk until Save, which writes the file and then reloads it from its path.
 */
using CPod.Formats.Ini;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CPod.App;

/// <summary>
/// Edits <c>POD.INI</c> — the load order MTM2 actually consumes. Reopens the last-used file when it
/// still exists; otherwise asks the user to locate it.
///
/// Everything written here goes through <see cref="PodIni.Save"/>.
/// </summary>
public sealed class PodIniForm : Form
{
    /// <summary>
    /// PodIniPath is read at construction and by Browse, and written after every successful load.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Null until a load succeeds; every handler returns early while it is null.
    /// </summary>
    private PodIni? _ini;

    private readonly ListView _list = new();
    private readonly Label _summary = new();
    private readonly Button _up = new();
    private readonly Button _down = new();
    private readonly Button _addUnlisted = new();
    private readonly Button _removeMissing = new();
    private readonly Button _save = new();
    /// <summary>
    /// Shown only when the header's declared count differs from the listed entries.
    /// </summary>
    private readonly Label _drift = new();

    public PodIniForm(AppSettings settings)
    {
        _settings = settings;
        Text = "MTM2 Load Order (POD.INI)";
        ClientSize = new Size(760, 620);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(560, 400);

        BuildUi();

        // Browse is deferred to Shown so the file dialog opens over the visible form rather than
        // during construction.
        if (_settings.PodIniPath is { } known && File.Exists(known))
            LoadIni(known);
        else
            Shown += (_, _) => Browse();
    }

    private void BuildUi()
    {
        _list.View = View.Details;
        _list.CheckBoxes = true;
        _list.FullRowSelect = true;
        _list.HideSelection = false;
        _list.Dock = DockStyle.Fill;
        _list.Columns.Add("#", 44, HorizontalAlignment.Right);
        _list.Columns.Add("Pod", 380);
        _list.Columns.Add("Size", 90, HorizontalAlignment.Right);
        _list.Columns.Add("Status", 140);
        // Copies a row's checkbox into the entry at the same index, relying on rows and entries
        // sharing order.
        _list.ItemChecked += (_, e) =>
        {
            if (_ini is null)
                return;

            int i = e.Item.Index;
            if (i >= 0 && i < _ini.Entries.Count)
                _ini.Entries[i].Enabled = e.Item.Checked;
            UpdateSummary();
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(6)
        };

        Configure(_up, "Move Up", (_, _) => MoveSelected(-1));
        Configure(_down, "Move Down", (_, _) => MoveSelected(1));
        Configure(_addUnlisted, "Add Unlisted…", (_, _) => AddUnlisted());
        Configure(_removeMissing, "Remove Missing", (_, _) => RemoveMissing());
        Configure(_save, "Save", (_, _) => SaveIni());
        _save.Width = 90;

        buttons.Controls.AddRange(new Control[] { _up, _down, _addUnlisted, _removeMissing, _save });

        _summary.Dock = DockStyle.Top;
        _summary.Height = 34;
        _summary.Padding = new Padding(8, 8, 8, 0);

        _drift.Dock = DockStyle.Top;
        _drift.Height = 30;
        _drift.Padding = new Padding(8, 4, 8, 0);
        _drift.ForeColor = Color.DarkOrange;
        _drift.Visible = false;

        var findButton = new Button
        {
            Text = "Open POD.INI…",
            Dock = DockStyle.Top,
            Height = 30
        };
        findButton.Click += (_, _) => Browse();

        Controls.Add(_list);
        Controls.Add(_drift);
        Controls.Add(_summary);
        Controls.Add(findButton);
        Controls.Add(buttons);

        // Docking order matters: controls added later are laid out first, so Bottom goes before Top/Fill.
    }

    /// <summary>
    /// Gives each button the same 120x30 size and attaches its click handler.
    /// </summary>
    private static void Configure(Button b, string text, EventHandler onClick)
    {
        b.Text = text;
        b.Width = 120;
        b.Height = 30;
        b.Click += onClick;
    }

    /// <summary>
    /// Opens in the folder of the remembered path; with no remembered path, GetDirectoryName
    /// returns null and the empty string is used. Cancelling changes nothing.
    /// </summary>
    private void Browse()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "POD.INI|pod.ini|All Files (*.*)|*.*",
            Title = "Locate MTM2's POD.INI",
            InitialDirectory = Path.GetDirectoryName(_settings.PodIniPath) ?? ""
        };

        if (dlg.ShowDialog(this) == DialogResult.OK)
            LoadIni(dlg.FileName);
    }

    /// <summary>
    /// The settings path is updated only after the parse succeeds; on failure the previous _ini and
    /// list stay as they were.
    /// </summary>
    private void LoadIni(string path)
    {
        try
        {
            _ini = PodIni.Load(path);
            _settings.PodIniPath = path;
            RebuildList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not read POD.INI", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Discards and recreates every row, so any selection is lost; BeginUpdate and EndUpdate batch
    /// the redraw. A 5,242,880-byte pod shows as 5.0 MB, and a missing one shows a dash in red.
    /// </summary>
    private void RebuildList()
    {
        if (_ini is null)
            return;

        _list.BeginUpdate();
        _list.Items.Clear();

        for (int i = 0; i < _ini.Entries.Count; i++)
        {
            var entry = _ini.Entries[i];
            var item = new ListViewItem(new[]
            {
                (i + 1).ToString(),
                entry.FileName,
                entry.Exists ? $"{entry.SizeBytes / 1024.0 / 1024.0:N1} MB" : "—",
                entry.Exists ? "" : "FILE MISSING"
            })
            {
                Checked = entry.Enabled
            };

            if (!entry.Exists)
                item.ForeColor = Color.IndianRed;

            _list.Items.Add(item);
        }

        _list.EndUpdate();

        if (_ini.HeaderDrift != 0)
        {
            _drift.Text = $"Header says {_ini.DeclaredCountOnLoad} but {_ini.Entries.Count} pods are listed. " +
                          $"Saving will correct it to {_ini.Entries.Count}. " +
                          $"(MTM2 tolerates a count that's too high, which is why this goes unnoticed.)";
            _drift.Visible = true;
        }
        else
        {
            _drift.Visible = false;
        }

        UpdateSummary();
    }

    /// <summary>
    /// Recomputes the counts on every call. For example, 12 of 15 enabled with 2 missing reads "12
    /// of 15 pods enabled  •  2 missing from disk". Add and Remove are enabled only when they have
    /// work to do.
    /// </summary>
    private void UpdateSummary()
    {
        if (_ini is null)
            return;

        int enabled = _ini.Entries.Count(e => e.Enabled);
        int missing = _ini.Entries.Count(e => !e.Exists);
        int unlisted = _ini.UnlistedPods().Count();

        _summary.Text = $"{enabled} of {_ini.Entries.Count} pods enabled" +
                        (missing > 0 ? $"  •  {missing} missing from disk" : "") +
                        (unlisted > 0 ? $"  •  {unlisted} pods on disk not in the load order" : "");

        _removeMissing.Enabled = missing > 0;
        _addUnlisted.Enabled = unlisted > 0;
        _save.Enabled = true;
    }

    /// <summary>
    /// Moves only the first selected row. Moving row 0 up gives target -1, which does nothing.
    /// Because RebuildList clears the selection, the moved row is reselected and scrolled into view
    /// afterwards.
    /// </summary>
    private void MoveSelected(int delta)
    {
        if (_ini is null || _list.SelectedIndices.Count == 0)
            return;

        int index = _list.SelectedIndices[0];
        int target = index + delta;
        if (target < 0 || target >= _ini.Entries.Count)
            return;

        _ini.Move(index, target);
        RebuildList();

        _list.Items[target].Selected = true;
        _list.Items[target].EnsureVisible();
        _list.Focus();
    }

    /// <summary>
    /// Names are appended in sorted order after confirmation, and the preview lists at most 20.
    /// With 25 unlisted, 20 names are shown followed by "… and 5 more".
    /// </summary>
    private void AddUnlisted()
    {
        if (_ini is null)
            return;

        var unlisted = _ini.UnlistedPods().OrderBy(n => n).ToList();
        if (unlisted.Count == 0)
            return;

        string preview = string.Join(Environment.NewLine, unlisted.Take(20));
        if (unlisted.Count > 20)
            preview += $"{Environment.NewLine}… and {unlisted.Count - 20} more";

        var answer = MessageBox.Show(this,
            $"Append {unlisted.Count} pod(s) to the end of the load order?\n\n{preview}",
            "Add unlisted pods",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (answer != DialogResult.Yes)
            return;

        foreach (var name in unlisted)
            _ini.Add(name);

        RebuildList();
    }

    /// <summary>
    /// ToList snapshots the missing entries before the loop removes them from Entries. Only the
    /// load-order entries are removed, and the message wording picks "entry" for exactly one.
    /// </summary>
    private void RemoveMissing()
    {
        if (_ini is null)
            return;

        var missing = _ini.MissingFiles().ToList();
        if (missing.Count == 0)
            return;

        var answer = MessageBox.Show(this,
            $"Remove {missing.Count} entr{(missing.Count == 1 ? "y" : "ies")} whose pod file " +
            $"is not on disk?\n\nThe files themselves are not touched.",
            "Remove missing",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

        if (answer != DialogResult.Yes)
            return;

        foreach (var entry in missing)
            _ini.Entries.Remove(entry);

        RebuildList();
    }

    /// <summary>
    /// Reloading after Save rebuilds the rows and drift banner from the file as written. If either
    /// step throws, the error is shown and _ini keeps its previous object.
    /// </summary>
    private void SaveIni()
    {
        if (_ini is null)
            return;

        try
        {
            _ini.Save();
            _ini = PodIni.Load(_ini.FilePath);
            RebuildList();

            MessageBox.Show(this,
                $"Load order saved.\n\n{_ini.Entries.Count} pods.",
                "Saved",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not save POD.INI", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
