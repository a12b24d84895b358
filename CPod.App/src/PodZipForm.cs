/*
 * Builds a dialog that finds entries in an open pod archive whose paths appear in a stock-file
 * list. It can check their content against the game's own pods, then remove them in one of three
 * ways: into a new distribution copy, from the in-memory archive, or by running an external PodZip
 * executable. LoadIndex reads the list and computes an estimate once, and UpdateSummary and the
 * list view then read the shared fields _index, _estimate, _verification and _modifiedPaths. A
 * successful verification replaces the path-only view: replaced entries are marked and kept out of
 * removal by export and in-place stripping. Long operations run between SetBusy(true) and
 * SetBusy(false).
 */
using CPod.Formats.Pod;
using CPod.Formats.PodZip;


namespace CPod.App;

/// <summary>
/// Shows which entries in an archive ship unchanged from the base game, and
/// lets the modder drop just those before distributing.
/// </summary>
public sealed class PodZipForm : Form
{
    private readonly AppSettings _settings;
    private readonly PodArchive _archive;

    /// <summary>
    /// Null until LoadIndex reads the stock list successfully; verify, export and in-place
    /// stripping return early while it is null.
    /// </summary>
    private StockFileIndex? _index;
    /// <summary>
    /// Path-only estimate computed once in LoadIndex; its WorthDoing flag decides in SetBusy
    /// whether the four action buttons are re-enabled.
    /// </summary>
    private PodZipEstimate? _estimate;
    /// <summary>
    /// Null means only path matching has been done; once VerifyAsync sets it, the summary, the
    /// list's third column and the in-place removal counts switch to content-verified figures.
    /// </summary>
    private StockVerification? _verification;
    /// <summary>
    /// Stock-path entries whose content differs from the game's copy, compared case-insensitively;
    /// these rows are painted red and kept by export and in-place stripping.
    /// </summary>
    private HashSet<string>? _modifiedPaths;

    private readonly Label _summary = new();
    private readonly ListView _list = new();
    private readonly Button _verify = new();
    private readonly Button _export = new();
    private readonly Button _reduce = new();
    private readonly Button _runPodZip = new();
    private readonly Button _locate = new();
    private readonly TextBox _log = new();
    private readonly ProgressBar _progress = new();
    /// <summary>
    /// Archive entries whose paths are in the stock index, largest first; the virtual list reads
    /// its rows from here by index.
    /// </summary>
    private List<PodEntry>? _stock;

    /// <summary>
    /// Set after ReduceInProcess removes entries, so the owner can tell that the in-memory archive
    /// changed and needs saving.
    /// </summary>
    public bool ArchiveModified { get; private set; }

    public PodZipForm(AppSettings settings, PodArchive archive)
    {
        _settings = settings;
        _archive = archive;

        Text = "PodZip — stock file reduction";
        ClientSize = new Size(820, 640);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 480);
        BuildUi();
        // Must follow BuildUi because it writes to the summary label, the buttons and the virtual
        // list size created there.
        LoadIndex();
    }

    private void BuildUi()
    {
        _summary.Dock = DockStyle.Top;
        _summary.Height = 78;
        _summary.Padding = new Padding(10, 10, 10, 0);

        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        // Virtual mode builds rows on demand from _stock, so VirtualListSize has to be updated
        // whenever _stock is replaced.
        _list.VirtualMode = true;
        _list.Columns.Add("Stock file in this pod", 400);
        _list.Columns.Add("Size", 100, HorizontalAlignment.Right);
        _list.Columns.Add("vs. game", 110);
        _list.RetrieveVirtualItem += (_, e) =>
        {
            // The list needs an item for every requested index, so a request before loading or out
            // of range gets a blank row rather than none.
            if (_stock == null || e.ItemIndex < 0 || e.ItemIndex >= _stock.Count)
            {
                e.Item = new ListViewItem("");
                return;
            }

            PodEntry entry = _stock[e.ItemIndex];
            // Before verification _modifiedPaths is null, so no row is marked as replaced.
            bool modified = _modifiedPaths?.Contains(entry.Path) ?? false;
            e.Item = new ListViewItem(new[]
            {
                entry.Path,
                entry.Size.ToString("N0"),
                _verification == null ? "" : modified ? "REPLACED" : "identical"
            });
            if (modified) e.Item.ForeColor = Color.Firebrick;
        };

        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.Dock = DockStyle.Bottom;
        _log.Height = 120;
        _log.Font = new Font(FontFamily.GenericMonospace, 8.5f);
        _log.Visible = false;

        _progress.Dock = DockStyle.Bottom;
        _progress.Height = 6;
        // Marquee style because none of the background operations report a percentage; the bar
        // only shows that work is running.
        _progress.Style = ProgressBarStyle.Marquee;
        _progress.Visible = false;

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            Padding = new Padding(8),
        };

        // Async lambdas serve as click handlers so the awaited work does not block the UI; each
        // called method catches its own exceptions.
        Configure(_verify, "Verify against game…", 150, async (_, _) => await VerifyAsync());
        Configure(_export, "Save distribution copy…", 170, async (_, _) => await ExportAsync());
        Configure(_reduce, "Strip in place", 110, (_, _) => ReduceInProcess());
        Configure(_runPodZip, "PodZip.exe…", 110, async (_, _) => await RunExternalAsync());
        Configure(_locate, "Locate…", 80, (_, _) => LocatePodZip());
        _export.Font = new Font(_export.Font, FontStyle.Bold);

        Button close = new Button { Text = "Close", Width = 70, Height = 30 };
        close.Click += (_, _) => Close();

        buttons.Controls.AddRange(new Control[]
        {
            _verify, _export, _reduce, _runPodZip, _locate, close
        });

        // The Fill list is added first so the docked summary, buttons, progress bar and log claim
        // their edges before it takes the remaining space.
        Controls.Add(_list);
        Controls.Add(_log);
        Controls.Add(_progress);
        Controls.Add(buttons);
        Controls.Add(_summary);
    }

    private static void Configure(Button b, string text, int width, EventHandler onClick)
    {
        b.Text = text;
        b.Width = width;
        b.Height = 30;
        b.Click += onClick;
    }

    /// <summary>
    /// Reads the stock list, then derives the estimate and the size-sorted stock entries;
    /// LocatePodZip calls it again so a newly found list takes effect without reopening the dialog.
    /// </summary>
    private void LoadIndex()
    {
        string? path = _settings.PodZipFilesPath;
        // Locate is not disabled in either failure branch, since it is how the user supplies the
        // list.
        if (path == null || !File.Exists(path))
        {
            _summary.Text =
                "PodZipFiles.txt not found.\n\n" +
                "This is the list of files that ship with MTM2. Without it there is no way " +
                "to tell which entries are stock. Use \"Locate PodZip.exe…\" to point at your " +
                "PodZip folder, or place PodZipFiles.txt beside this program.";
            _verify.Enabled = false;
            _export.Enabled = false;
            _reduce.Enabled = false;
            _runPodZip.Enabled = false;
            return;
        }

        try
        {
            _index = StockFileIndex.Load(path);
            _estimate = PodZipService.Estimate(_archive, _index);
            // Example: a.bmp (500 bytes, stock), b.raw (2,000 bytes, stock) and mine.trk (not
            // stock) give a _stock of b.raw then a.bmp.
            _stock = _archive.Entries
                .Where(e => _index.IsStock(e.Path))
                .OrderByDescending(e => e.Size)
                .ToList();
            _list.VirtualListSize = _stock.Count;
            _list.Invalidate();
            UpdateSummary();
        }
        catch (Exception ex)
        {
            _summary.Text = "Could not read PodZipFiles.txt:\n" + ex.Message;
            _verify.Enabled = false;
            _export.Enabled = false;
            _reduce.Enabled = false;
            _runPodZip.Enabled = false;
        }
    }

    /// <summary>
    /// Checks run in order: a protected stock pod disables everything, then a pod with no stock
    /// entries, then the text depends on whether verification has run.
    /// </summary>
    private void UpdateSummary()
    {
        if (_estimate == null || _index == null) return;
        PodZipEstimate e = _estimate;

        if (_archive.FilePath != null && StockFileIndex.IsProtectedPod(_archive.FilePath))
        {
            _summary.Text =
                Path.GetFileName(_archive.FilePath) + " is one of the stock MTM2 pods.\nPodZip " +
                "refuses to process these, and stripping one would break the game. Nothing to " +
                "do here.";
            _verify.Enabled = false;
            _export.Enabled = false;
            _reduce.Enabled = false;
            _runPodZip.Enabled = false;
            return;
        }

        if (!e.WorthDoing)
        {
            _summary.Text =
                "This pod has no stock files.\n" +
                $"All {e.TotalEntries:N0} entries are original content, so there is nothing " +
                $"PodZip could remove. ({_index.Count:N0} stock files known.)";
            _verify.Enabled = false;
            _export.Enabled = false;
            _reduce.Enabled = false;
            _runPodZip.Enabled = false;
            return;
        }

        if (_verification != null)
        {
            // Only byte-identical entries are subtracted, so replaced entries count as shipping; a
            // 10,000,000-byte pod with 3,000,000 identical bytes shows about 7,000,000.
            long wouldShip = e.CurrentSize - _verification.IdenticalBytes;
            _summary.Text =
                $"{_verification.Identical:N0} entries are byte-identical to the game's own " +
                $"copies ({_verification.IdenticalBytes:N0} bytes) — a download doesn't need them.\n" +
                (_verification.Modified > 0
                    ? $"{_verification.Modified:N0} sit at stock paths but differ — YOUR versions " +
                      $"({_verification.ModifiedBytes:N0} bytes). These ship, or players would get " +
                      "the stock asset.\n"
                    : "No replaced assets found, so nothing of yours would be lost.\n") +
                $"Distribution copy: {e.CurrentSize:N0} → about {wouldShip:N0} bytes. " +
                "Content-verified against the game, not matched by path.";
        }
        else
        {
            // Figures come straight from the path-only estimate, which treats every stock-path
            // entry as removable.
            _summary.Text =
                $"{e.StockEntries:N0} of {e.TotalEntries:N0} entries reuse stock assets — " +
                $"{e.StockBytes:N0} bytes a download wouldn't need to carry.\n" +
                $"Distribution copy: {e.CurrentSize:N0} → {e.ReducedSize:N0} " +
                $"({e.ReductionFraction:P1} smaller). Players load the stock pods anyway.\n" +
                "⚠ Path match only. If this pod upgrades any stock asset in place, verify " +
                "first — otherwise your version is dropped and players see the stock one.";
        }

        _verify.Enabled = true;
        _export.Enabled = true;
        _reduce.Enabled = true;
        _runPodZip.Enabled = true;
    }

    /// <summary>
    /// Takes the folder of the configured pod ini as the game folder, otherwise asks the user;
    /// cancelling the picker leaves any earlier verification in place.
    /// </summary>
    private async Task VerifyAsync()
    {
        if (_index == null) return;

        string? gameDir = _settings.PodIniPath is { } ini ? Path.GetDirectoryName(ini) : null;
        if (gameDir == null || !Directory.Exists(gameDir))
        {
            using FolderBrowserDialog fb = new()
            {
                Description = "Locate your MTM2 install folder (the one containing main.pod)"
            };
            if (fb.ShowDialog(this) != DialogResult.OK) return;
            gameDir = fb.SelectedPath;
        }

        // Pods found here are indexed inside the background task, and the open archive is then
        // compared against them.
        List<string> stockPods = StockContentVerifier.FindStockPods(gameDir).ToList();
        if (stockPods.Count == 0)
        {
            MessageBox.Show(this,
                "No stock pods found in:\n" + gameDir +
                "\n\nExpected files like main.pod, ui.pod and sound.pod.",
                "Stock pods not found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _progress.Visible = true;
        SetBusy(true);
        try
        {
            // Indexing and comparison run on a thread-pool thread and the verifier is disposed
            // there; fields and controls are updated only after the await resumes on the UI
            // thread.
            StockVerification result = await Task.Run(() =>
            {
                using StockContentVerifier verifier = new();
                verifier.Index(stockPods);
                return verifier.Verify(_archive, _index);
            });

            _verification = result;
            // Case-insensitive, so lookups by entry.Path in the list and in ReduceInProcess match
            // whatever the letter case.
            _modifiedPaths = result.ModifiedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            _list.Invalidate();
            UpdateSummary();

            string message =
                $"Compared against {stockPods.Count} stock pod(s) in {gameDir}.\n\n" +
                $"Identical to stock : {result.Identical:N0} ({result.IdenticalBytes:N0} bytes) — safe to remove\n" +
                $"Replaced           : {result.Modified:N0} ({result.ModifiedBytes:N0} bytes) — YOUR changes\n" +
                $"Not verifiable     : {result.Unverified:N0}";
            if (result.Modified > 0)
            {
                message += "\n\nThe replaced files sit at stock paths but differ in content. PodZip " +
                           "would strip them and the game would silently fall back to the " +
                           "original versions. They are now excluded from removal here.";
            }

            MessageBox.Show(this, message, "Verification complete",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // A failure leaves _verification and _modifiedPaths as they were before this call.
            MessageBox.Show(this, ex.Message, "Verification failed",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs after success, failure or an exception, so the cursor and buttons are restored
            // in every case.
            _progress.Visible = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Writes a reduced copy to a new file and leaves the open archive untouched; if nothing has
    /// been verified, it first offers to verify.
    /// </summary>
    private async Task ExportAsync()
    {
        if (_index == null || _estimate == null) return;

        bool verified = _verification != null;

        if (!verified)
        {
            DialogResult go = MessageBox.Show(this,
                "These entries have only been matched by path, not content.\n\n" +
                "If this pod upgrades any stock asset in place, that upgrade will be dropped " +
                "from the distribution copy and players will load the stock version instead — " +
                "with no error to tell you.\n\n" +
                "Verify against the game first?",
                "Not verified", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (go == DialogResult.Cancel) return;
            if (go == DialogResult.Yes)
            {
                await VerifyAsync();
                // A failed or cancelled verification leaves _verification null here, which
                // abandons the export instead of falling back to path matching.
                if (_verification == null) return;
            }
        }

        // For example, truck.pod suggests truck-dist.pod, and an archive with no file path
        // suggests distribution.pod.
        string suggested = _archive.FilePath != null
            ? Path.GetFileNameWithoutExtension(_archive.FilePath) + "-dist.pod"
            : "distribution.pod";

        using SaveFileDialog dlg = new()
        {
            Filter = "POD Files (*.pod)|*.pod|All Files (*.*)|*.*",
            Title = "Save distribution copy as",
            FileName = suggested,
            InitialDirectory = Path.GetDirectoryName(_archive.FilePath) ?? "",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        _progress.Visible = true;
        SetBusy(true);
        try
        {
            string target = dlg.FileName;
            // Read after the optional verification, so a verification started from the prompt
            // still supplies the keep set; null when nothing was verified.
            ISet<string>? keep = _modifiedPaths;
            PodZipEstimate result = await Task.Run(() =>
                PodZipService.SaveDistributionCopy(_archive, _index, target, keep));

            MessageBox.Show(this,
                $"Distribution copy written.\n\n" +
                $"Dropped {result.StockEntries:N0} stock assets ({result.StockBytes:N0} bytes).\n" +
                $"{result.CurrentSize:N0} → {result.ReducedSize:N0} bytes " +
                $"({result.ReductionFraction:P1} smaller).\n\n" +
                (verified ? $"{_verification!.Modified:N0} replaced asset(s) were kept.\n\n" : "") +
                "Your working archive is unchanged.\n\n" + target,
                "Distribution copy saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not write distribution copy",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _progress.Visible = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Removes entries from the in-memory archive only and then closes the dialog; writing to disk
    /// is left to the owner's save.
    /// </summary>
    private void ReduceInProcess()
    {
        if (_index == null || _estimate == null) return;

        bool verified = _verification != null;
        // After verification the prompt counts only identical entries rather than every stock-path
        // entry, because replaced ones stay.
        int count = verified ? _verification!.Identical : _estimate.StockEntries;
        long bytes = verified ? _verification!.IdenticalBytes : _estimate.StockBytes;

        // After verification a zero count means no stock-path entry matched the game's copy, and
        // the message says so.
        if (count == 0)
        {
            MessageBox.Show(this, verified
                ? "Nothing to remove — every stock-path entry in this pod differs from the " +
                  "game's copy."
                : "Nothing to remove.",
                "Nothing to do", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string caveat = verified
            ? $"{_verification!.Modified:N0} replaced file(s) will be kept."
            : "These entries have NOT been checked against the game's own pods.\n\nMatching " +
              "is by path only, so any file you replaced at a stock path will be removed and " +
              "the game will silently fall back to the original. Use \"Verify against game…\" " +
              "first if this pod upgrades stock content.";

        DialogResult confirm = MessageBox.Show(this,
            $"Remove {count:N0} entries ({bytes:N0} bytes) from the open archive?\n\n" +
            caveat + "\n\n" +
            "This changes the archive in memory only — nothing is written until you save.",
            "Remove stock files", MessageBoxButtons.YesNo,
            verified ? MessageBoxIcon.Question : MessageBoxIcon.Warning);
        // Any answer but Yes, including closing the box, leaves the archive unchanged.
        if (confirm != DialogResult.Yes) return;

        // The verified branch removes stock paths minus the set that ships, replaced or unverified.
        // The unverified branch leaves the removal rule to PodZipService.Reduce.
        int removed = verified
            ? _archive.RemoveAll(e => _index.IsStock(e.Path) && !_modifiedPaths!.Contains(e.Path))
            : PodZipService.Reduce(_archive, _index);
        // Set whichever branch ran, even when removed is zero.
        ArchiveModified = true;

        MessageBox.Show(this,
            $"Removed {removed:N0} entries.\n\nSave the archive to write the change to disk.",
            "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }

    /// <summary>
    /// Stores the chosen executable and picks up PodZipFiles.txt from the same folder when it
    /// exists; otherwise the previous list path is kept.
    /// </summary>
    private void LocatePodZip()
    {
        using OpenFileDialog dlg = new()
        {
            Filter = "PodZip.exe|PodZip.exe;PodZipTurbo.exe|Applications (*.exe)|*.exe|All Files (*.*)|*.*",
            Title = "Locate PodZip.exe"
        };

        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        _settings.PodZipPath = dlg.FileName;
        string? dir = Path.GetDirectoryName(dlg.FileName);
        if (dir != null)
        {
            string filesTxt = Path.Combine(dir, "PodZipFiles.txt");
            if (File.Exists(filesTxt)) _settings.PodZipFilesPath = filesTxt;
        }
        // Settings are saved before reloading, so the new paths persist even if reading the list
        // then fails.
        _settings.Save();
        LoadIndex();
    }

    /// <summary>
    /// The external tool reads the file on disk, so the archive must have a path and no unsaved
    /// changes before the process starts.
    /// </summary>
    private async Task RunExternalAsync()
    {
        if (_archive.FilePath == null)
        {
            MessageBox.Show(this,
                "Save the archive to disk first — PodZip works on files.",
                "Not saved yet", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_archive.IsDirty)
        {
            MessageBox.Show(this,
                "The archive has unsaved changes. Save it before running PodZip, or PodZip " +
                "will process the older version on disk.",
                "Unsaved changes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string? podZip = _settings.PodZipPath;
        if (podZip == null || !File.Exists(podZip))
        {
            MessageBox.Show(this,
                "PodZip.exe hasn't been located yet. Use \"Locate PodZip.exe…\".",
                "PodZip.exe not found", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using SaveFileDialog save = new()
        {
            Filter = "POD Files (*.pod)|*.pod",
            Title = "Save PodZipped POD As",
            FileName = Path.GetFileNameWithoutExtension(_archive.FilePath) + "-podzipped.pod",
            InitialDirectory = Path.GetDirectoryName(_archive.FilePath) ?? ""
        };

        if (save.ShowDialog(this) != DialogResult.OK) return;

        _log.Visible = true;
        _log.Clear();
        _progress.Visible = true;
        SetBusy(true);

        // Created on the UI thread, this Progress posts each line back to that thread so the log
        // box can be written safely; only lines containing one of the four keywords are shown.
        Progress<string> output = new(line =>
        {
            if (line.Contains("Excluding", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("Done", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("Building", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("Unable", StringComparison.OrdinalIgnoreCase))
            {
                _log.AppendText(line + Environment.NewLine);
            }
        });

        try
        {
            PodZipRunResult result = await PodZipService.RunPodZipAsync(
                podZip, _archive.FilePath, save.FileName, output);

            _log.AppendText(Environment.NewLine);

            if (result.Succeeded)
            {
                // Both sizes are read from disk after the run: the input pod and the file PodZip
                // wrote.
                FileInfo before = new(_archive.FilePath);
                FileInfo after = new(save.FileName);

                _log.AppendText($"Excluded {result.ExcludedFiles:N0} files totalling {result.ExcludedBytes:N0} bytes{Environment.NewLine}");
                _log.AppendText($"{before.Length:N0} -> {after.Length:N0} bytes{Environment.NewLine}");

                MessageBox.Show(this,
                    $"PodZip finished.\n\n" +
                    $"Excluded {result.ExcludedFiles:N0} files ({result.ExcludedBytes:N0} bytes).\n" +
                    $"{before.Length:N0} → {after.Length:N0} bytes.\n\n" +
                    $"Written to {save.FileName}",
                    "PodZip", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                _log.AppendText($"PodZip exited with code {result.ExitCode}.{Environment.NewLine}");
                // On failure the full captured output is appended, not just the filtered lines.
                _log.AppendText(result.Output);

                MessageBox.Show(this,
                    $"PodZip exited with code {result.ExitCode} and produced no output file.",
                    "PodZip failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not run PodZip",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _progress.Visible = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Re-enabling depends on WorthDoing, so a pod with no stock entries keeps its four action
    /// buttons off; Locate follows only the busy flag.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _verify.Enabled = !busy && _estimate?.WorthDoing == true;
        _export.Enabled = !busy && _estimate?.WorthDoing == true;
        _reduce.Enabled = !busy && _estimate?.WorthDoing == true;
        _runPodZip.Enabled = !busy && _estimate?.WorthDoing == true;
        _locate.Enabled = !busy;
        UseWaitCursor = busy;
    }
}
