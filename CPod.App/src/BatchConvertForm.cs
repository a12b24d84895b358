/*
 * Collects the options for a batch image conversion and runs BatchConverter on a worker thread.
 * The options are the scope, the output formats, the palette mode for RAW + ACT, the folder, and
 * the folder and overwrite flags. RunAsync reads every chosen entry's bytes on the UI thread,
 * wraps each in a BatchSource and loads the default ACT palette when it is needed. It then hands
 * everything to BatchConverter.Run through Task.Run, while a Progress callback updates the bar and
 * status line. SetRunning locks the options for the run and turns Close into Cancel, using
 * _cancel, which exists only while a run is in progress. UpdateEnabled keeps Convert and the
 * palette radios in step with the ticked formats.
 */
using CPod.Formats.Imaging;
using CPod.Formats.Pod;

namespace CPod.App;

/// <summary> GUI for <see cref="BatchConverter"/>. </summary>

public sealed class BatchConvertForm : Form
{
    private readonly PodArchive _archive;
    private readonly IReadOnlyList<PodEntry> _selected;
    private readonly AppSettings _settings;
    /// <summary>
    /// Non-null only from just before SetRunning(true) until RunAsync's finally block; the Close
    /// button's handler relies on this to tell a run from idle.
    /// </summary>
    private CancellationTokenSource? _cancel;

    private readonly RadioButton _scopeSelected = new() { Text = "Selected entries", AutoSize = true };
    /// <summary>
    /// Starts checked, but Build moves the check to _scopeSelected when the caller passed a
    /// non-empty selection.
    /// </summary>
    private readonly RadioButton _scopeAll = new() { Text = "Every image in the pod", AutoSize = true, Checked = true };
    private readonly CheckBox _png = new() { Text = "PNG", AutoSize = true, Checked = true };
    private readonly CheckBox _bmp = new() { Text = "BMP", AutoSize = true };
    private readonly CheckBox _tga = new() { Text = "TGA", AutoSize = true };
    private readonly CheckBox _rawAct = new() { Text = "RAW + ACT", AutoSize = true };
    /// <summary>
    /// The text of both palette radios is filled in by Build, once the default palette's file name
    /// is known.
    /// </summary>
    private readonly RadioButton _paletteDefault = new() { AutoSize = true, Checked = true };
    private readonly RadioButton _paletteOwn = new() { AutoSize = true };
    private readonly TextBox _folder = new();
    private readonly CheckBox _preserve = new() { Text = "Keep pod folders (ART\\, MODELS\\…)", AutoSize = true };
    private readonly CheckBox _overwrite = new() { Text = "Overwrite files that already exist", AutoSize = true };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Label _status = new() { Dock = DockStyle.Fill, AutoEllipsis = true };
    private readonly Button _run = new() { Text = "&Convert", AutoSize = true };
    private readonly Button _close = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };

    public BatchConvertForm(PodArchive archive, IReadOnlyList<PodEntry> selected, AppSettings settings)
    {
        _archive = archive;
        _selected = selected;
        _settings = settings;

        Text = "Batch Convert";
        ClientSize = new Size(660, 470);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;

        // Build must come first, because ApplyTheme only recolours controls already in the tree.
        // UpdateEnabled then sets the starting state: RAW + ACT starts unticked, so both palette
        // radios begin disabled.
        Build();
        ApplyTheme();
        UpdateEnabled();
    }

    private void Build()
    {
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(14, 12, 14, 12),
        };
        content.AutoScroll = true;

        Header(content, "Source");
        // The count in the label tells the user how many entries the selected scope covers, for
        // example "Selected entries (3)".
        _scopeSelected.Text = $"Selected entries ({_selected.Count})";
        _scopeSelected.Enabled = _selected.Count > 0;
        // A non-empty selection overrides the all-pod default; radio buttons in one container
        // uncheck each other, so each group has a panel of its own and is checked once in it.
        var scope = Group(_scopeSelected, _scopeAll);
        if (_selected.Count > 0) _scopeSelected.Checked = true;
        content.Controls.Add(scope);
        content.Controls.Add(Hint("Entries that aren't images are skipped, not reported as failures — a pod is mostly models, tracks and sounds."));

        Header(content, "Emit");
        var list = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 0) };
        list.Controls.AddRange(new Control[] { _png, _bmp, _tga, _rawAct });
        // Each box gets an 18-pixel right margin so the four formats sit spaced on one row;
        // WrapContents is false, so they never wrap.
        foreach (Control box in list.Controls) box.Margin = new Padding(0, 3, 18, 3);
        content.Controls.Add(list);
        content.Controls.Add(Hint("Tick more than one to write several formats from a single decode — PNG for the truecolour pipeline and RAW + ACT for legacy authors, in one pass."));
        // Every format toggle re-runs UpdateEnabled, so Convert is disabled whenever no format is
        // ticked and the palette radios follow RAW + ACT.
        foreach (var box in new[] { _png, _bmp, _tga, _rawAct })
            box.CheckedChanged += (_, _) => UpdateEnabled();

        Header(content, "Palette (RAW + ACT only)");
        var fallback = _settings.DefaultActPath;
        // The file is checked on disk now, so a configured path whose file is missing shows "none
        // configured" and cannot be chosen.
        var actName = fallback is not null && File.Exists(fallback) ? Path.GetFileName(fallback) : "none configured";
        _paletteDefault.Text = $"Match the default palette — {actName}";
        _paletteOwn.Text = "Give each image its own generated palette";
        _paletteDefault.Enabled = _settings.DefaultActPath is not null && File.Exists(_settings.DefaultActPath);
        var palette = Group(_paletteDefault, _paletteOwn);
        // If the default palette can't be used, the own-palette radio is checked so the group
        // never has its disabled option as the selection.
        if (!_paletteDefault.Enabled) _paletteOwn.Checked = true;
        content.Controls.Add(palette);
        content.Controls.Add(Hint("Matching a fixed palette is what MTM2 art normally does, and it's faster across a batch: one match table serves every image."));

        Header(content, "Output folder");
        var folderRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 0) };
        _folder.Width = 470;
        // Prefilled with the last folder, which RunAsync updates only after a run completes
        // without error.
        _folder.Text = _settings.LastExtractDirectory ?? "";
        var browse = new Button { Text = "Browse…", AutoSize = true };
        browse.Click += (_, _) => BrowseFolder();
        folderRow.Controls.Add(_folder);
        folderRow.Controls.Add(browse);
        content.Controls.Add(folderRow);
        content.Controls.Add(_preserve);
        content.Controls.Add(_overwrite);

        // Row 0 holds the progress bar in the 100% column, which takes the width Convert and Close
        // leave. Row 1 holds the status label spanning all three columns.
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            ColumnCount = 3,
            Height = 76,
            Padding = new Padding(14, 8, 14, 10),
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(_progress, 0, 0);
        footer.Controls.Add(_run, 1, 0);
        footer.Controls.Add(_close, 2, 0);
        footer.Controls.Add(_status, 0, 1);
        footer.SetColumnSpan(_status, 3);

        // The async handler does not need its own try, because RunAsync catches cancellation and
        // every other exception from the run itself.
        _run.Click += async (_, _) => await RunAsync();
        // While idle _cancel is null and this only closes the dialog; during a run it only
        // requests cancellation, since SetRunning takes its DialogResult away meanwhile.
        _close.Click += (_, _) => _cancel?.Cancel();

        Controls.Add(content);
        Controls.Add(footer);
        // Escape acts like clicking Close, so during a run it requests cancellation instead of
        // closing the dialog.
        CancelButton = _close;
    }

    /// <summary>
    /// A fixed 600 by 34 size lets a long hint wrap onto two lines. ApplyTheme recognises hints by
    /// their GrayText colour.
    /// </summary>
    private static Label Hint(string text) => new()
    {
        Text = text,
        AutoSize = false,
        Height = 34,
        Width = 600,
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(0, 0, 0, 6),
    };

    /// <summary>
    /// One panel per call keeps each set of radios an independent group, so checking a scope radio
    /// never unchecks a palette radio.
    /// </summary>
    private static FlowLayoutPanel Group(params RadioButton[] radios)
    {
        var group = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
        group.Controls.AddRange(radios);
        return group;
    }

    private static void Header(TableLayoutPanel layout, string text)
    {
        layout.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            Margin = new Padding(0, 12, 0, 4),
        });
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Where should the converted images go?",
            SelectedPath = Directory.Exists(_folder.Text) ? _folder.Text : "",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// Formats are listed in a fixed order, PNG, BMP, TGA and then RAW + ACT, whatever order the
    /// user ticked them in.
    /// </summary>
    private List<BatchOutput> SelectedOutputs()
    {
        var list = new List<BatchOutput>();
        if (_png.Checked) list.Add(BatchOutput.Png);
        if (_bmp.Checked) list.Add(BatchOutput.Bmp);
        if (_tga.Checked) list.Add(BatchOutput.Tga);
        if (_rawAct.Checked) list.Add(BatchOutput.RawAct);
        return list;
    }

    private void UpdateEnabled()
    {
        var raw = _rawAct.Checked;
        // Only Enabled changes here, never Checked, so the user's palette choice survives RAW +
        // ACT being unticked and ticked again.
        _paletteDefault.Enabled = raw && _settings.DefaultActPath is not null && File.Exists(_settings.DefaultActPath);
        _paletteOwn.Enabled = raw;
        _run.Enabled = SelectedOutputs().Count > 0;
    }

    private async Task RunAsync()
    {
        var outputs = SelectedOutputs();
        if (outputs.Count == 0) return;
        // The trimmed path is both passed to the converter and remembered in settings.
        var folder = _folder.Text.Trim();
        if (folder.Length == 0)
        {
            MessageBox.Show(this, "Choose an output folder first.", "Batch Convert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // If the selection is empty, the run falls back to every entry in the archive even when
        // the selected scope is checked.
        var entries = _scopeSelected.Checked && _selected.Count > 0 ? _selected.ToList() : _archive.Entries.ToList();

        // Read everything up front, since the decode work runs off the UI thread.
        var sources = new List<BatchSource>(entries.Count);
        foreach (var entry in entries)
        {
            byte[] data;
            // A read that throws is handed on as a source whose read throws again, so the run
            // counts and reports the entry as failed.
            try { data = _archive.Read(entry); }
            catch (Exception ex) { sources.Add(new BatchSource(entry.Path, () => throw ex)); continue; }
            // data is declared inside the loop, so each lambda captures that entry's own bytes.
            sources.Add(new BatchSource(entry.Path, () => data));
        }
        // A failed read still adds a source, so this only fires when the chosen scope has no
        // entries at all, such as an empty pod.
        if (sources.Count == 0)
        {
            MessageBox.Show(this, "Nothing to convert.", "Batch Convert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A fixed target palette is only used when RAW + ACT output matches the default palette.
        ActPalette? targetPalette = null;
        if (_rawAct.Checked && _paletteDefault.Checked)
        {
            var path = _settings.DefaultActPath;
            if (path is not null)
            {
                // A load failure returns before SetRunning or _cancel is touched, so the dialog
                // stays idle and nothing needs undoing.
                try { targetPalette = ActPalette.Load(path); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"Could not load the default palette:\n\n{ex.Message}", "Batch Convert", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
        }

        _cancel = new CancellationTokenSource();
        SetRunning(true, sources.Count);

        // The Progress is created on the UI thread, so its callback runs there and may touch
        // controls. Done is clamped to Maximum, and an empty Current means the converter has
        // finished its items.
        var progress = new Progress<BatchProgress>(p =>
        {
            _progress.Value = Math.Min(p.Done, _progress.Maximum);
            _status.Text = p.Current.Length > 0 ? $"{p.Done}/{p.Total}  {p.Current}" : "finishing…";
        });

        try
        {
            // The token goes to both Task.Run, so a run cancelled before it starts never begins,
            // and to the converter, so it can stop between items.
            var report = await Task.Run(() => BatchConverter.Run(sources, outputs, folder, targetPalette,
                _overwrite.Checked, _preserve.Checked, progress, _cancel.Token), _cancel.Token);
            _settings.LastExtractDirectory = folder;
            ShowReport(report);
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Cancelled. Files already written were kept.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Batch Convert", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _status.Text = "Failed.";
        }
        finally
        {
            // The finally block restores the controls, then disposes and clears _cancel so the
            // Close button goes back to closing the dialog.
            SetRunning(false, sources.Count);
            _cancel?.Dispose();
            _cancel = null;
        }
    }

    private void SetRunning(bool running, int total)
    {
        _progress.Visible = running;
        // A total of 0 still gives a Maximum of 1, and the bar restarts at zero for both starting
        // and stopping.
        _progress.Maximum = Math.Max(1, total);
        _progress.Value = 0;
        _run.Enabled = !running;
        _close.Text = running ? "Cancel" : "Close";
        // DialogResult.None keeps a Close click during a run from also closing the form, so the
        // click only reaches _cancel.Cancel().
        _close.DialogResult = running ? DialogResult.None : DialogResult.Cancel;
        foreach (Control c in new Control[] { _scopeSelected, _scopeAll, _png, _bmp, _tga, _rawAct, _folder, _preserve, _overwrite })
            c.Enabled = !running;
        // The loop only re-enables the listed controls, so Convert and the palette radios are
        // worked out again from the current ticks.
        if (!running) UpdateEnabled();
    }

    private void ShowReport(BatchReport report)
    {
        // Bytes are shown in MB by dividing by 1024 twice, so 5,242,880 bytes shows as "5.0 MB".
        _status.Text = $"{report.Converted} written, {report.Skipped} skipped, {report.Failed} failed " +
                       $"— {report.BytesWritten / 1024.0 / 1024.0:N1} MB in {report.Elapsed.TotalSeconds:N1} s";

        // Unsupported items count as failures here, and converted items that carry a message count
        // as warnings. Skipped items appear only in the status line.
        var failures = report.Items.Where(i => i.Status is BatchStatus.Failed or BatchStatus.Unsupported).ToList();
        var warnings = report.Items.Where(i => i.Status == BatchStatus.Converted && !string.IsNullOrEmpty(i.Message)).ToList();
        if (failures.Count == 0 && warnings.Count == 0) return;

        var lines = new List<string>();
        if (failures.Count > 0)
        {
            lines.Add($"{failures.Count} file(s) were not written:");
            // Each list shows at most 15 items: 20 failures give 15 lines plus "… and 5 more".
            lines.AddRange(failures.Take(15).Select(i => $"  {i.Source} — {i.Message}"));
            if (failures.Count > 15) lines.Add($"  … and {failures.Count - 15} more");
        }
        if (warnings.Count > 0)
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add($"{warnings.Count} file(s) converted with warnings:");
            lines.AddRange(warnings.Take(15).Select(i => $"  {i.Source} — {i.Message}"));
            if (warnings.Count > 15) lines.Add($"  … and {warnings.Count - 15} more");
        }
        // The Warning icon appears only when something was not written; warnings alone get the
        // Information icon.
        MessageBox.Show(this, string.Join(Environment.NewLine, lines), "Batch Convert",
            MessageBoxButtons.OK, failures.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>
    /// The theme is applied only in dark mode and only once, from the constructor, so it colours
    /// just the controls Build created.
    /// </summary>
    private void ApplyTheme()
    {
        if (!_settings.DarkMode) return;
        var dark = Color.FromArgb(32, 32, 32);
        var fore = Color.Gainsboro;
        BackColor = dark;
        ForeColor = fore;
        foreach (Control c in Walk(this))
        {
            if (c is TextBox tb) { tb.BackColor = Color.FromArgb(24, 24, 24); tb.ForeColor = fore; }
            else if (c is Label l) l.ForeColor = l.ForeColor == SystemColors.GrayText ? Color.Gray : fore;
            else c.ForeColor = fore;
        }
    }

    /// <summary>
    /// Walk yields a lazy depth-first list of all descendants, each parent before its children,
    /// leaving out the root itself.
    /// </summary>
    internal static IEnumerable<Control> Walk(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var inner in Walk(c)) yield return inner;
        }
    }
}
