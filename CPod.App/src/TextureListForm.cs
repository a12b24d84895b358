/*
 * Shows every texture reference parsed from a model's bytes, how each one resolved when the model
 * was opened, and lets them be renamed. The constructor parses the bytes and builds the controls,
 * then `Populate` fills the rows and the summary. `RenameSelected` prompts for a new name and
 * validates it. It then rewrites `_bytes` through `BinModel`, reparses `_model`, records
 * `EditedBytes` and `RenamedCount`, and repopulates. The lookups are never refreshed, so a renamed
 * reference shows as not checked. Copy and save share the text from `ListText`.
 */
using System.Drawing;
using System.Windows.Forms;
using CPod.Formats.Imaging;
using CPod.Formats.Models;

namespace CPod.App;

/// <summary>
/// Lists the textures a .bin model refers to and renames them in place.
/// </summary>
/// <remarks>
/// Rename writes over the old name in its fixed 16-byte field rather than moving anything,
/// so a model's length never changes.
/// </remarks>
public sealed class TextureListForm : Form
{
    private readonly string _entryPath;
    /// <summary>
    /// Picks the colour palette in `OriginColor` and `ApplyTheme`.
    /// </summary>
    private readonly bool _dark;
    /// <summary>
    /// Resolved textures, matched to references by name without regard to case.
    /// </summary>
    private readonly IReadOnlyList<TextureLookup> _lookups;

    private readonly ListView _list = new();
    private readonly Button _rename = new();
    private readonly Label _summary = new();
    /// <summary>
    /// The current model bytes, replaced by each rename. `_model` is always reparsed from them
    /// straight after.
    /// </summary>
    private byte[] _bytes;
    private BinModel _model;

    public TextureListForm(
        string entryPath,
        byte[] modelBytes,
        IReadOnlyList<TextureLookup> lookups,
        bool dark)
    {
        _entryPath = entryPath;
        _bytes = modelBytes;
        _model = BinModel.Parse(modelBytes);
        _dark = dark;
        _lookups = lookups;

        Text = "Textures — " + Path.GetFileName(entryPath);
        ClientSize = new Size(760, 420);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MinimumSize = new Size(560, 300);

        BuildList();
        BuildButtons();
        Populate();
        ApplyTheme();
    }

    /// <summary>The edited model bytes once a rename has happened; null if nothing changed.</summary>
    public byte[]? EditedBytes { get; private set; }

    /// <summary>Number of references renamed, so the caller can say how many to save.</summary>
    public int RenamedCount { get; private set; }

    private void BuildList()
    {
        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.HideSelection = false;
        _list.Columns.Add("Slot", 55, HorizontalAlignment.Right);
        _list.Columns.Add("Texture", 170);
        _list.Columns.Add("Resolves from", 330);
        _list.Columns.Add("Name at", 100, HorizontalAlignment.Right);

        // A double-click does the same as the Rename button, including its single-selection guard.
        _list.DoubleClick += (_, _) => RenameSelected();
        // Rename is enabled only while exactly one row is selected.
        _list.SelectedIndexChanged += (_, _) => _rename.Enabled = _list.SelectedIndices.Count == 1;
        Controls.Add(_list);
    }

    private void BuildButtons()
    {
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 8, 10, 10),
            AutoSize = true,
        };

        var close = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true };
        var copy = new Button { Text = "&Copy", AutoSize = true };
        var save = new Button { Text = "&Save List…", AutoSize = true };
        _rename.Text = "&Rename…";
        _rename.AutoSize = true;
        _rename.Enabled = false;

        _rename.Click += (_, _) => RenameSelected();
        copy.Click += (_, _) => CopyList();
        save.Click += (_, _) => SaveList();

        // Right-to-left flow puts Close at the far right, then Rename, Save and Copy going left.
        buttons.Controls.AddRange([close, _rename, save, copy]);

        _summary.Dock = DockStyle.Top;
        _summary.Padding = new Padding(12, 10, 12, 10);
        _summary.AutoSize = false;
        _summary.Height = 58;

        // WinForms docks the controls added last first, so the bottom buttons and the top summary
        // take their space before the list added in `BuildList` fills what is left.
        Controls.Add(buttons);
        Controls.Add(_summary);
        // Both Enter and Escape close the dialog with OK.
        AcceptButton = close;
        CancelButton = close;
    }

    private void Populate()
    {
        var selected = _list.SelectedIndices.Count == 1 ? _list.SelectedIndices[0] : -1;
        _list.BeginUpdate();
        _list.Items.Clear();

        foreach (var reference in _model.TextureReferences)
        {
            var lookup = _lookups.FirstOrDefault(l =>
                string.Equals(l.Name, reference.Name, StringComparison.OrdinalIgnoreCase));
            // With no lookup, or one with an empty name, the row counts as unchecked. This
            // happens, for example, to a name introduced by a rename.
            var checkedOk = lookup is { Name.Length: > 0 };
            var origin = checkedOk ? lookup!.Origin : TextureOrigin.Missing;

            // Shows the lookup's source when a surface was loaded, and prefixes it with "missing"
            // when none was.
            var describe = !checkedOk
                ? "not checked (renamed since the model was opened)"
                : lookup!.Surface is not null ? lookup.Source : "missing — " + lookup.Source;

            var item = new ListViewItem(reference.Slot.ToString());
            item.SubItems.Add(reference.Name.Length > 0 ? reference.Name : "(empty)");
            item.SubItems.Add(describe);
            item.SubItems.Add($"0x{reference.NameOffset:X}");
            // The tag carries the reference so that renaming and the summary pass can recover it
            // from the row.
            item.Tag = reference;
            // Unchecked rows keep the list's own text colour.
            if (checkedOk) item.ForeColor = OriginColor(origin);

            _list.Items.Add(item);
        }

        _list.EndUpdate();
        if (selected >= 0 && selected < _list.Items.Count) _list.Items[selected].Selected = true;

        // Names that differ only in case count once, so "Wall" and "WALL" make one distinct
        // texture.
        var distinct = _model.TextureReferences.Select(r => r.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var foreign = 0;
        var missing = 0;
        // A second pass counts references, not distinct names. A reference from another pod is
        // counted only as foreign, even if it was not found.
        foreach (ListViewItem item in _list.Items)
        {
            if (item.Tag is not TextureReference reference) continue;
            var lookup = _lookups.FirstOrDefault(l =>
                string.Equals(l.Name, reference.Name, StringComparison.OrdinalIgnoreCase));
            if (lookup is not { Name.Length: > 0 }) continue;
            if (lookup.Origin == TextureOrigin.OtherPod) foreign++;
            else if (!lookup.Found) missing++;
        }

        var notes = new List<string>();
        if (foreign > 0) notes.Add($"{foreign} from another pod");
        if (missing > 0) notes.Add($"{missing} missing");

        _summary.Text =
            $"{_entryPath} — {_model.TextureReferences.Count} reference(s), {distinct} distinct texture(s)"
            + (notes.Count > 0 ? $"  ({string.Join(", ", notes)})" : "")
            + "."
            + (RenamedCount > 0 ? $"\n{RenamedCount} reference(s) renamed. Save the archive to write the change." : "\nRenaming rewrites a fixed 16-byte field, so the model's size never changes.");
    }

    /// <summary>
    /// Any origin other than these two uses the ordinary text colour of the current theme.
    /// </summary>
    private Color OriginColor(TextureOrigin origin) => origin switch
    {
        TextureOrigin.OtherPod => _dark ? Color.FromArgb(240, 190, 90) : Color.FromArgb(150, 95, 0),
        TextureOrigin.Missing => _dark ? Color.FromArgb(255, 130, 120) : Color.FromArgb(170, 30, 20),
        _ => _dark ? Color.Gainsboro : SystemColors.WindowText,
    };

    private int LimitFor(TextureReference reference)
    {
        // The field is 16 bytes however much of it the names use, and a name that already
        // fills it cannot be made longer. A name bound more than once is checked against the
        // tightest of its bindings, because the rename rewrites all of them at once.
        var bindings = _model.TextureReferences
            .Where(r => string.Equals(r.Name, reference.Name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // For example, if a name is bound twice with limits 16 and 12, the limit is 12. With no
        // bindings found, the reference's own limit applies.
        return bindings.Count == 0
            ? reference.MaxNameLength
            : bindings.Min(r => r.MaxNameLength);
    }

    private void RenameSelected()
    {
        if (_list.SelectedIndices.Count != 1) return;
        if (_list.SelectedItems[0].Tag is not TextureReference reference) return;

        // Counted before the prompt, without regard to case, to decide whether to ask about
        // renaming every binding.
        var bound = _model.TextureReferences.Count(r =>
            string.Equals(r.Name, reference.Name, StringComparison.OrdinalIgnoreCase));

        // The prompt caps the typed length at the limit.
        var entered = Prompt.Show(
            this,
            "Rename texture",
            $"Rename '{reference.Name}' to:",
            reference.Name,
            LimitFor(reference));
        if (entered is null) return;

        var newName = entered.Trim();
        // The comparison is ordinal, so a change of case only, such as "wall" to "Wall", still
        // goes ahead.
        if (newName.Length == 0 || newName.Equals(reference.Name, StringComparison.Ordinal)) return;

        try
        {
            // A name that `ValidateTextureName` rejects throws `ArgumentException`. Its message is
            // shown and nothing is changed.
            BinModel.ValidateTextureName(newName, LimitFor(reference));
        }
        catch (ArgumentException error)
        {
            MessageBox.Show(this, error.Message, "Rename texture", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A name bound only once is renamed without asking.
        var renameAll = true;
        if (bound > 1)
        {
            var answer = MessageBox.Show(
                this,
                $"'{reference.Name}' is bound {bound} times in this model.\n\n" +
                $"Yes — rename all {bound} references\n" +
                $"No — rename only the one at 0x{reference.NameOffset:X}\n\n" +
                "Renaming just one leaves the model referencing two different textures.",
                "Rename texture",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            // Yes renames every binding, and No renames only the selected one.
            renameAll = answer == DialogResult.Yes;
        }

        try
        {
            int renamed;
            if (renameAll)
            {
                (_bytes, renamed) = BinModel.RenameTexture(_bytes, reference.Name, newName);
            }
            else
            {
                // Renaming just this binding always counts as one.
                _bytes = BinModel.RenameTextureAt(_bytes, reference, newName);
                renamed = 1;
            }

            // Reparsing refreshes the names and offsets that `Populate` and `LimitFor` read.
            // `RenamedCount` accumulates across renames: renaming a name bound three times and
            // then a single reference gives four.
            _model = BinModel.Parse(_bytes);
            EditedBytes = _bytes;
            RenamedCount += renamed;
            Populate();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Rename texture", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private string ListText()
    {
        var lines = new List<string>
        {
            $"{_entryPath} — {_model.TextureReferences.Count} texture reference(s)",
            "",
        };
        // Each line holds the slot right-aligned in four columns, the name padded to 16
        // characters, and the name offset as eight hex digits.
        lines.AddRange(_model.TextureReferences.Select(r =>
            $"{r.Slot,4}  {r.Name,-16}  0x{r.NameOffset:X8}"));
        return string.Join(Environment.NewLine, lines);
    }

    private void CopyList()
    {
        // Nothing is copied when the model has no texture references.
        if (_model.TextureReferences.Count == 0) return;
        Clipboard.SetText(ListText());
    }

    private void SaveList()
    {
        using var save = new SaveFileDialog
        {
            Title = "Save texture list",
            FileName = Path.GetFileNameWithoutExtension(_entryPath) + "-textures.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = "txt",
        };
        // Cancelling the dialog writes nothing.
        if (save.ShowDialog(this) != DialogResult.OK) return;
        try { File.WriteAllText(save.FileName, ListText()); }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Save texture list", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ApplyTheme()
    {
        // The light theme keeps the system colours.
        if (!_dark) return;
        var surface = Color.FromArgb(32, 32, 32);
        var text = Color.Gainsboro;
        BackColor = surface;
        ForeColor = text;
        _list.BackColor = Color.FromArgb(24, 24, 24);
        _list.ForeColor = text;
    }
}

/// <summary>
/// Minimal single-line input box.
/// </summary>
internal static class Prompt
{
    /// <summary>
    /// Returns the text untrimmed, or null if the dialog is cancelled or closed. `maxLength` both
    /// caps the text box and fills in the note.
    /// </summary>
    public static string? Show(IWin32Window owner, string title, string label, string initial, int maxLength)
    {
        using var dialog = new Form
        {
            Text = title,
            ClientSize = new Size(400, 130),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
        };

        var caption = new Label { Text = label, Left = 12, Top = 14, Width = 376, AutoEllipsis = true };
        var value = new TextBox
        {
            Left = 12,
            Top = 40,
            Width = 376,
            Text = initial,
            MaxLength = maxLength,
        };
        var note = new Label
        {
            Left = 12,
            Top = 68,
            Width = 376,
            Text = $"At most {maxLength} characters.",
            ForeColor = SystemColors.GrayText,
        };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 232, Top = 92, Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 313, Top = 92, Width = 75 };

        dialog.Controls.AddRange([caption, value, note, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // Selecting the initial text means typing replaces it.
        value.SelectAll();

        return dialog.ShowDialog(owner) == DialogResult.OK ? value.Text : null;
    }
}
