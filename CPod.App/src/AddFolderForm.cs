using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CPod.Formats.Pod;

namespace CPod.App;

/// <summary>The folder picker that appears when a file is added: pick a folder from the list,
/// or type a custom one. A preview names where the file will actually live before it gets
/// there.</summary>
public sealed class AddFolderForm : Form
{
    /// <summary>
    /// List entry standing for the pod root. Folder turns it back into an empty string, and an
    /// empty lastFolder selects it.
    /// </summary>
    private const string NoFolder = "(no folder)";

    /// <summary>The payload folder — blank for root.</summary>
    /// <remarks>
    /// Folder trims a custom entry, strips outer slashes and turns '/' into '\': " /ART/Sub/ "
    /// gives "ART\Sub".
    /// </remarks>
    public string Folder =>
        _custom.Checked
            ? _other.Text.Trim().Trim('\\', '/').Replace('/', '\\')
            : _list.SelectedItem is string s && s != NoFolder ? s : "";

    /// <summary>Whether the caller should remember this choice.</summary>
    public bool StopAsking => _dontAsk.Checked;

    private readonly ListBox _list = new();
    private readonly TextBox _other = new();
    private readonly RadioButton _pick = new();
    private readonly RadioButton _custom = new();
    private readonly Label _preview = new();
    private readonly CheckBox _dontAsk = new();
    private readonly IReadOnlyList<string> _files;

    /// <summary>The folders offered in the pick-list.</summary>
    public static readonly string[] Folders = new[]
    {
        "ART", "MODELS", "TRUCK", "DATA", "FOG", "LEVELS", "SOUND", "UI", "WORLD",
    };

    /// <summary>
    /// files must hold at least one entry, because the preview reads files[0]. A null lastFolder
    /// selects the first listed folder.
    /// </summary>
    public AddFolderForm(IReadOnlyList<string> files, string? lastFolder)
    {
        _files = files;
        Text = files.Count == 1 ? "Add 1 file" : $"Add {files.Count} files";
        ClientSize = new Size(420, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;

        var heading = new Label
        {
            Text = "Which folder in the pod should they go in?",
            Left = 12, Top = 12, Width = 396, AutoSize = false, Height = 20,
        };

        _pick.Text = "Folder:";
        _pick.Left = 12; _pick.Top = 38; _pick.AutoSize = true;
        _pick.Checked = true;

        _list.Left = 32; _list.Top = 62; _list.Width = 376; _list.Height = 196;
        _list.IntegralHeight = false;
        _list.Items.AddRange(Folders);
        _list.Items.Add(NoFolder);
        // A lastFolder missing from the list gives -1, which selects the first entry and hands the
        // value to the Other line below.
        int last = lastFolder == null ? -1 : _list.Items.IndexOf(lastFolder.Length == 0 ? NoFolder : lastFolder);
        _list.SelectedIndex = last >= 0 ? last : 0;

        _custom.Text = "Other:";
        _custom.Left = 12; _custom.Top = 268; _custom.AutoSize = true;
        _other.Left = 80; _other.Top = 266; _other.Width = 328;
        if (lastFolder is { Length: > 0 } && last < 0)
        {
            // a folder that isn't one of the nine — remembered, but start on the custom line
            _other.Text = lastFolder;
            // Not yet in Controls, so the two radios don't uncheck each other by themselves.
            _pick.Checked = false;
            _custom.Checked = true;
        }

        _preview.Left = 12; _preview.Top = 298; _preview.Width = 396; _preview.Height = 34;
        _preview.ForeColor = SystemColors.GrayText;

        _dontAsk.Text = "Don't ask again (turn it back on in Edit → Preferences)";
        _dontAsk.Left = 12; _dontAsk.Top = 334; _dontAsk.AutoSize = true;

        var add = new Button { Text = "Add", DialogResult = DialogResult.OK, Left = 238, Top = 362, Width = 80 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 326, Top = 362, Width = 82 };

        // Picking from the list switches back to list mode, even after typing a custom folder.
        _list.SelectedIndexChanged += (_, _) => { _pick.Checked = true; UpdatePreview(); };
        _list.DoubleClick += (_, _) => { if (_list.SelectedIndex >= 0) { DialogResult = DialogResult.OK; Close(); } };
        // Only typing switches to Other, so a text change made in code leaves the mode alone.
        _other.TextChanged += (_, _) => { if (_other.Focused) _custom.Checked = true; UpdatePreview(); };
        _pick.CheckedChanged += (_, _) => UpdatePreview();
        _custom.CheckedChanged += (_, _) => UpdatePreview();
        add.Click += (_, _) =>
        {
            // an empty custom folder is refused here rather than accepted silently
            if (_custom.Checked && Folder.Length == 0)
            {
                MessageBox.Show(this, "Type a folder name, or choose one from the list.",
                    "No folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // None overrides the button's OK result, so the dialog stays open for another try.
                DialogResult = DialogResult.None;
            }
        };

        Controls.AddRange(new Control[] { heading, _pick, _list, _custom, _other, _preview, _dontAsk, add, cancel });
        AcceptButton = add;
        CancelButton = cancel;
        // The handlers fire only on change, so the first preview is built here.
        UpdatePreview();
        // Focus the list so the arrow keys change the folder straight away.
        Shown += (_, _) => _list.Focus();
    }

    private void UpdatePreview()
    {
        string folder = Folder;
        string Example(string file) => folder.Length == 0 ? Path.GetFileName(file) : folder + "\\" + Path.GetFileName(file);
        string first = Example(_files[0]);
        // The limit counts folder, separator and name together: "MODELS\" uses 7 characters,
        // leaving 24 for the file name.
        int tooLong = _files.Count(f => Example(f).Length > Pod1Format.MaxPath);
        _preview.Text = "e.g. " + first + (_files.Count > 1 ? $"  (+{_files.Count - 1} more)" : "")
            + (tooLong > 0 ? $"\n⚠ {tooLong} would be over the 31-character pod limit and will not be added" : "");
        _preview.ForeColor = tooLong > 0 ? Color.FromArgb(180, 90, 0) : SystemColors.GrayText;
    }
}
