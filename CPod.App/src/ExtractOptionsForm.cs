/*
 * Asks for an extraction folder and layout in a modal dialog; the caller reads Folder,
 * SelectedLayout and WriteListFile once it closes. Choosing the flat layout unticks and disables
 * the .LST option through UpdateHint. An OK with a blank folder is refused by resetting
 * DialogResult, which keeps the dialog open.
 */
using System.Windows.Forms;
using System.Drawing;
using CPod.Formats.Pod;

namespace CPod.App;

/// <summary>
/// Asks where to extract and how to lay the files out: either recreating the POD's folders,
/// which can be rebuilt from a .LST, or everything in one folder.
/// </summary>

public sealed class ExtractOptionsForm : Form
{
    /// <summary>
    /// Returns the raw text, which may be untrimmed; the OK handler only rejects empty or
    /// whitespace-only text.
    /// </summary>
    public string Folder => _folder.Text;
    /// <summary>
    /// There are only two radios, so anything but Flat means PreserveDirectories.
    /// </summary>
    public PodArchive.ExtractLayout SelectedLayout => _flat.Checked ? PodArchive.ExtractLayout.Flat : PodArchive.ExtractLayout.PreserveDirectories;
    /// <summary>
    /// When the option isn't offered, the checkbox is hidden but still ticked, so the result is
    /// false. Its Visible can't tell: it is false for every control once the dialog has closed.
    /// </summary>
    public bool WriteListFile => _offerListFile && _writeList.Checked;

    private readonly RadioButton _preserve = new();
    private readonly RadioButton _flat = new();
    private readonly CheckBox _writeList = new();
    private readonly TextBox _folder = new();
    private readonly Label _hint = new();
    /// <summary>
    /// Holds the constructor's offerListFile so WriteListFile can still answer after the dialog has
    /// closed.
    /// </summary>
    private readonly bool _offerListFile;

    public ExtractOptionsForm(AppSettings settings, int entryCount, long totalBytes, string title = "Extract All", bool offerListFile = true)
    {
        Text = title;
        ClientSize = new Size(560, 290);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;

        // The N0 format adds group separators, so 1234567 bytes shows as "1,234,567 bytes" in an
        // English culture.
        var summary = new Label { Text = $"{entryCount:N0} entries  •  {totalBytes:N0} bytes", Left = 14, Top = 12, Width = 520, AutoSize = false };
        var folderLabel = new Label { Text = "Destination folder:", Left = 14, Top = 40, Width = 140, AutoSize = true };
        _folder.Left = 14; _folder.Top = 60; _folder.Width = 430;
        _folder.Text = settings.LastExtractDirectory ?? "";
        var browse = new Button { Text = "Browse…", Left = 452, Top = 58, Width = 82, Height = 26 };
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = _folder.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
        };

        var layoutBox = new GroupBox { Text = "Layout", Left = 14, Top = 96, Width = 520, Height = 96 };
        _preserve.Text = "Recreate the POD's folders (ART\\, MODELS\\, SOUND\\ …)";
        _preserve.Left = 12; _preserve.Top = 22; _preserve.Width = 490; _preserve.Checked = true;
        _flat.Text = "Everything into one folder";
        _flat.Left = 12; _flat.Top = 46; _flat.Width = 490;
        _hint.Left = 32; _hint.Top = 68; _hint.Width = 480; _hint.Height = 22;
        _hint.ForeColor = SystemColors.GrayText;
        _preserve.CheckedChanged += (_, _) => UpdateHint();
        _flat.CheckedChanged += (_, _) => UpdateHint();
        layoutBox.Controls.AddRange(new Control[] { _preserve, _flat, _hint });

        _writeList.Text = "Also write a .LST build list (lets you rebuild the pod after editing)";
        _writeList.Left = 14; _writeList.Top = 200; _writeList.Width = 520; _writeList.Checked = true;
        // The chained assignment stores the flag and sets the checkbox's visibility in one step.
        _writeList.Visible = _offerListFile = offerListFile;

        var ok = new Button { Text = "Extract", DialogResult = DialogResult.OK, Left = 372, Top = 240, Width = 80 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 458, Top = 240, Width = 80 };
        // The button sets the form's DialogResult before Click handlers run, so setting it back to
        // None below stops the dialog from closing.
        ok.Click += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(_folder.Text))
            {
                MessageBox.Show(this, "Choose a destination folder.", "No folder",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.None;
            }
        };

        Controls.AddRange(new Control[] { summary, folderLabel, _folder, browse, layoutBox, _writeList, ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
        // Called once here so the hint text and the .LST checkbox match the starting layout,
        // Preserve.
        UpdateHint();
    }

    /// <summary>
    /// Returning to Preserve re-enables the .LST checkbox but leaves it unticked if Flat had
    /// cleared it.
    /// </summary>
    private void UpdateHint()
    {
        if (_flat.Checked)
        {
            _hint.Text = "Same-named files from different folders are renamed. Not rebuildable from a .LST.";
            _writeList.Enabled = false;
            _writeList.Checked = false;
        }
        else
        {
            _hint.Text = "Rebuildable: a .LST resolves its paths against this tree.";
            _writeList.Enabled = true;
        }
    }
}
