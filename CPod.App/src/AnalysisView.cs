/*
 * Shows how POD.INI's load order resolves. Clicking Analyze checks the game folder and POD.INI,
 * loads the ini and an optional stock-file index, then runs PodIniAnalysis.Run on a worker thread
 * with a cancellation token and a progress reporter. The finished report fills a summary label, a
 * list of every pod and a list of contested names. _cancel also marks whether a scan is running,
 * so progress callbacks that arrive after it has been cleared are dropped. Double-clicking a pod
 * row raises OpenPodRequested with that pod's full path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CPod.Formats.Ini;
using CPod.Formats.PodZip;

namespace CPod.App;

/// <summary>
/// Whole-load-order analysis: when POD.INI is applied, which pod provides each contested
/// game path, what is shadowed, and how much of it is stock content.
///
/// Built by hand rather than in the Designer. The controls are built once and persist
/// across analyses.
/// </summary>
public sealed class AnalysisView : UserControl
{
    /// <summary>Asked of the owner, which knows which tab to switch to.</summary>
    public event Action<string>? OpenPodRequested;

    private readonly AppSettings _settings;
    private readonly Button _analyze = new() { Text = "&Analyze", Width = 90, Height = 28 };
    private readonly Button _stop = new() { Text = "Stop", Width = 70, Height = 28, Enabled = false };
    private readonly Button _loadOrder = new() { Text = "Load Order…", Width = 110, Height = 28 };
    private readonly ProgressBar _progress = new() { Width = 200, Height = 20, Visible = false };
    private readonly Label _status = new() { AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
    private readonly Label _summary = new() { Dock = DockStyle.Top, Height = 92 };
    private readonly ListView _pods = new();
    private readonly ListView _overrides = new();
    private readonly SplitContainer _split = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Non-null only while a scan runs; Stop cancels it, and the finally block in AnalyzeAsync
    /// disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Holds the last finished report; a cancelled or failed run leaves the previous one, and the
    /// lists built from it, in place.
    /// </summary>
    private PodIniReport? _report;

    public AnalysisView(AppSettings settings)
    {
        _settings = settings;
        Dock = DockStyle.Fill;
        Build();
    }

    private void Build()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(8, 6, 8, 0),
            AutoSize = false,
        };
        bar.Controls.AddRange(new Control[] { _analyze, _stop, _loadOrder, _progress, _status });

        // A scan can be long enough to need both Stop and a real progress bar.
        _analyze.Click += async (_, _) => await AnalyzeAsync();
        // The null check covers a click that lands after the finally block has already cleared
        // _cancel.
        _stop.Click += (_, _) => _cancel?.Cancel();

        // Opens the load-order editor directly.
        _loadOrder.Click += (_, _) =>
        {
            // The editor is modal and its result is ignored: settings are saved whichever way it
            // closes.
            using var form = new PodIniForm(_settings);
            form.ShowDialog(this);
            _settings.Save();
        };

        _summary.Padding = new Padding(10, 6, 10, 6);
        _summary.Text = "Not analyzed yet.";

        _pods.Dock = DockStyle.Fill;
        _pods.View = View.Details;
        _pods.FullRowSelect = true;
        _pods.Columns.Add("#", 40, HorizontalAlignment.Right);
        _pods.Columns.Add("Pod", 240);
        _pods.Columns.Add("Size", 90, HorizontalAlignment.Right);
        _pods.Columns.Add("Files", 70, HorizontalAlignment.Right);
        _pods.Columns.Add("Tracks", 60, HorizontalAlignment.Right);
        _pods.Columns.Add("Trucks", 60, HorizontalAlignment.Right);
        _pods.Columns.Add("Stock", 90, HorizontalAlignment.Right);
        _pods.Columns.Add("Status", 150);
        _pods.DoubleClick += (_, _) =>
        {
            // Each row's Tag is the pod's full path, set in Populate; nothing is raised for
            // multiple selections.
            if (_pods.SelectedItems.Count == 1 && _pods.SelectedItems[0].Tag is string path)
                OpenPodRequested?.Invoke(path);
        };

        _overrides.Dock = DockStyle.Fill;
        _overrides.View = View.Details;
        _overrides.FullRowSelect = true;
        _overrides.Columns.Add("File", 260);
        _overrides.Columns.Add("Loaded from", 200);
        _overrides.Columns.Add("Shadowed", 80, HorizontalAlignment.Right);
        _overrides.Columns.Add("Also in", 420);

        var loadOrder = new TabPage("Pods");
        loadOrder.Controls.Add(_pods);
        var overrides = new TabPage("Overrides");
        overrides.Controls.Add(_overrides);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(loadOrder);
        tabs.TabPages.Add(overrides);

        // The fill first, then the top-docked panels; the last added sits at the very top
        Controls.Add(tabs);
        Controls.Add(_summary);
        Controls.Add(bar);
    }

    private async Task AnalyzeAsync()
    {
        string? game = _settings.GameDirectory;
        // Nothing has touched the UI yet on these early returns, so no running state needs
        // undoing.
        if (game is not { Length: > 0 } || !Directory.Exists(game))
        {
            MessageBox.Show(this,
                "The MTM2 folder isn't set, so there's no POD.INI to analyze.\n\nGame → Locate MTM2 Folder.",
                "Analyze", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // POD.INI lives at the game root. Honour an override if one is set.
        string iniPath = _settings.PodIniPath is { Length: > 0 } p && File.Exists(p)
            ? p
            : Path.Combine(game, "pod.ini");
        // Reached either with a missing override falling back to pod.ini at the game root, or with
        // that root file also missing.
        if (!File.Exists(iniPath))
        {
            MessageBox.Show(this, "No POD.INI at:\n" + iniPath, "Analyze",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        PodIni ini;
        // A load failure is reported and the scan never starts.
        try { ini = PodIni.Load(iniPath); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not read POD.INI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Optional: without it, stock content isn't measured.
        StockFileIndex? stock = null;
        // Any failure leaves stock null, which later switches the summary to the "can't be
        // measured" wording.
        if (_settings.PodZipFilesPath is { Length: > 0 } zf && File.Exists(zf))
            try { stock = StockFileIndex.Load(zf); } catch { /* leave stock content unmeasured */ }

        // A fresh source each run; it must be assigned before progress reports can arrive, since
        // the callback below tests this field.
        _cancel = new CancellationTokenSource();
        // The progress bar's maximum is the ini entry count, floored at 1 by SetRunning.
        SetRunning(true, ini.Entries.Count);
        // Progress<T> created on the UI thread posts its callbacks back to that thread, so
        // controls can be updated here.
        var progress = new Progress<AnalysisProgress>(prog =>
        {
            // A report still queued when the scan has ended would overwrite its final status.
            if (_cancel is null) return;
            // Clamped because a ProgressBar value above Maximum throws; Done 12 against Maximum 10
            // shows 10.
            _progress.Value = Math.Min(prog.Done, _progress.Maximum);
            // An empty Current name is taken as the per-pod work being done.
            _status.Text = prog.Current.Length > 0
                ? $"{prog.Done}/{prog.Total}  {prog.Current}"
                : "finishing…";
        });

        try
        {
            // The token goes to both Run and Task.Run; cancelling before the task starts makes
            // Task.Run itself end cancelled, and either way OperationCanceledException reaches the
            // catch below.
            _report = await Task.Run(() => PodIniAnalysis.Run(ini, game, stock, progress, _cancel.Token), _cancel.Token);
            // The progress text goes; Populate may put the capped-list notice in its place.
            _status.Text = "";
            Populate(_report, stock != null);
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            _status.Text = "";
            MessageBox.Show(this, ex.Message, "Analyze", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on success, cancel and error alike; with running false it leaves _status as set
            // above.
            SetRunning(false, ini.Entries.Count);
            // Clearing the field makes any late progress reports return early and turns Stop into
            // a no-op.
            _cancel?.Dispose();
            _cancel = null;
        }
    }

    private void SetRunning(bool running, int total)
    {
        _progress.Visible = running;
        _progress.Maximum = Math.Max(1, total);
        _progress.Value = 0;
        _analyze.Enabled = !running;
        _stop.Enabled = running;
        _loadOrder.Enabled = !running;
        // Cleared as a run starts, not as it ends, so the cancelled and capped-list notices stay.
        if (running) _status.Text = "";
    }

    private void Populate(PodIniReport r, bool haveStockList)
    {
        // Bytes to binary megabytes with one decimal: 1,572,864 bytes gives "1.5 MB".
        static string MB(long b) => $"{b / 1024.0 / 1024.0:N1} MB";

        // Three lines: pod counts and the mount-limit warning, shown only when EnabledPods exceeds
        // PodIniAnalysis.MaxMountedPods; file totals; then stock bytes, shadowing and scan time.
        _summary.Text =
            $"{r.PodCount:N0} pods in load order — {r.EnabledPods:N0} enabled" +
            (r.MissingPods > 0 ? $", {r.MissingPods:N0} MISSING" : "") +
            (r.UnreadablePods > 0 ? $", {r.UnreadablePods:N0} unreadable" : "") +
            (r.EnabledPods > PodIniAnalysis.MaxMountedPods ? "  •  ⚠ OVER THE GAME'S LIMIT of 500 — it will not start" : "") +
            $"\n{r.TotalFiles:N0} files  •  {MB(r.TotalBytes)}  •  " +
            $"{r.EnabledTracks:N0} of {r.Tracks:N0} tracks and {r.EnabledTrucks:N0} of {r.Trucks:N0} trucks enabled\n" +
            (haveStockList ? $"{MB(r.StockBytes)} is stock content PodZip could strip  •  "
                           : "PodZipFiles.txt not located, so stock content can't be measured  •  ") +
            $"{r.ShadowedFiles:N0} files shadowed across {r.Overrides.Count:N0} names  •  " +
            $"scanned in {r.Elapsed.TotalSeconds:N2}s";

        // Redraw is suspended while every row is rebuilt, then resumed by EndUpdate.
        _pods.BeginUpdate();
        _pods.Items.Clear();
        foreach (var p in r.Pods)
        {
            var it = new ListViewItem(p.Order.ToString());
            it.SubItems.Add(p.FileName);
            it.SubItems.Add(p.Exists ? MB(p.SizeBytes) : "");
            it.SubItems.Add(p.Readable ? p.Files.ToString("N0") : "");
            it.SubItems.Add(p.Readable && p.Tracks > 0 ? p.Tracks.ToString() : "");
            it.SubItems.Add(p.Readable && p.Trucks > 0 ? p.Trucks.ToString() : "");
            it.SubItems.Add(p.Readable && p.StockBytes > 0 ? MB(p.StockBytes) : "");
            // Precedence is missing, then unreadable with its error, then disabled; an enabled
            // readable pod shows blank.
            it.SubItems.Add(!p.Exists ? "missing" : p.Error != null ? "unreadable — " + p.Error : p.Enabled ? "" : "disabled");
            it.Tag = p.FullPath;
            // Missing and unreadable rows are red, disabled ones gray, the rest keep the default
            // color.
            if (!p.Exists || p.Error != null) it.ForeColor = Color.FromArgb(170, 30, 20);
            else if (!p.Enabled) it.ForeColor = SystemColors.GrayText;
            _pods.Items.Add(it);
        }
        _pods.EndUpdate();

        _overrides.BeginUpdate();
        _overrides.Items.Clear();
        // Cap the list rather than freeze the UI building rows nobody will scroll to. The
        // stat above still counts all of them.
        const int ListCap = 500;
        // Rows are taken in the report's own order, up to ListCap.
        foreach (var o in r.Overrides.Take(ListCap))
        {
            var it = new ListViewItem(o.Path);
            it.SubItems.Add(o.WinningPod);
            it.SubItems.Add(o.ShadowedBy.Count.ToString("N0"));
            // At most eight pod names are listed; eleven shows the first eight followed by ", +3
            // more".
            it.SubItems.Add(string.Join(", ", o.ShadowedBy.Take(8)) +
                (o.ShadowedBy.Count > 8 ? $", +{o.ShadowedBy.Count - 8} more" : ""));
            _overrides.Items.Add(it);
        }
        _overrides.EndUpdate();

        // AnalyzeAsync cleared the status just before Populate and SetRunning(false) leaves it
        // alone, so this notice stays until the next run starts.
        if (r.Overrides.Count > ListCap)
            _status.Text = $"showing the {ListCap} most-shadowed of {r.Overrides.Count:N0} names";
    }
}
