/*
 * Runs the main window's archive commands: race-type and tire conversion of a track's situation
 * file, version-record checks, preview menu actions, texture and frame lists, clipboard and
 * default-app copies, save, reopen, extraction, viewing loose images and building a truck pod from
 * a .TRK directory. Most commands read the open `_archive` and the current selection, and return
 * at once when either is missing. Edits change only the in-memory archive through Replace, Add or
 * RemoveAll, then refresh the preview, list and status; nothing reaches disk until SaveAsync runs.
 * Failures are caught and passed to Error, so no command throws into the UI loop.
 */
using System.Diagnostics;
using System.Text;
using CPod.Formats.Imaging;
using CPod.Formats.Models;
using CPod.Formats.Pod;
using CPod.Formats.Tracks;

namespace CPod.App;

public sealed partial class MainForm : Form
{
    /// <summary>Sets a track's race type in its situation file, as <see cref="ConvertTires"/> does
    /// its tires.</summary>
    private void ConvertRaceType(RaceType type, PodEntry? target = null)
    {
        // An explicit target takes precedence over the selection. With neither a target nor a
        // selection, or with no open archive, the command does nothing.
        var entry = target ?? SelectedEntries().FirstOrDefault();
        if (entry is null || _archive is null) return;
        try
        {
            var sit = SitFile.Parse(_archive.Read(entry));
            // False means the parser found no race-type line.
            if (!sit.SetRaceType(type))
            {
                MessageBox.Show(this, entry.Path + " has no race-type line, so it isn't a track.",
                    "Convert race type", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Replace changes only the in-memory archive. It comes before UpdatePreview and
            // RefreshList so that both show the rewritten bytes.
            _archive.Replace(entry, sit.ToBytes());
            UpdatePreview();
            RefreshList();
            SetStatus($"{entry.Path}: race type {type} — not yet saved");
        }
        catch (Exception ex)
        {
            Error("Could not convert race type", ex);
        }
    }

    /// <summary>The selected track's version record against its files, one line for the text
    /// preview.</summary>
    private string VersionSummary(PodEntry entry) => VersionSummary(VersionReport(entry));

    /// <summary>
    /// Inspect checks every track in the archive on each call, and the report is matched on an
    /// exact, case-sensitive path. Null means no report names this entry, which the summary shows
    /// as unreadable.
    /// </summary>
    private TrackVersionReport? VersionReport(PodEntry entry)
        => TrackVersionCheck.Inspect(_archive!).FirstOrDefault(r => r.TrackPath == entry.Path);

    /// <summary>
    /// There are three outcomes: no report reads as unreadable, a report without a record reads as
    /// legacy, and a record either agrees or lists each finding's detail joined by "; ".
    /// </summary>
    private static string VersionSummary(TrackVersionReport? report)
    {
        if (report is null) return "  Version record: unreadable";
        if (!report.HasRecord) return "  Version record: none (taken as legacy)";
        return report.Agrees
            ? $"  Version record: {report.RecordPath} agrees with the track's files"
            : $"  Version record: {report.RecordPath} — " + string.Join("; ", report.Findings.Select(f => f.Detail));
    }

    /// <summary>Reports the selected track's version findings and offers to correct the record.</summary>
    private void CheckVersionRecord()
    {
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null || _archive is null) return;
        try
        {
            var report = VersionReport(entry);
            // Trim removes the two-space indent the summary carries for the text preview.
            var summary = VersionSummary(report).Trim();
            // Only a record that exists and disagrees leads to the correction question. Every
            // other case is just shown.
            if (report is null || !report.HasRecord || report.Agrees)
            {
                MessageBox.Show(this, summary, "Check version record", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, summary + "\n\nCorrect the record to match the track's files?",
                    "Check version record", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // RecordPath and the found entry are asserted non-null because HasRecord was true
            // above.
            var record = _archive.Find(report.RecordPath!)!;
            // Reconcile returns the rewritten record and the names of what changed. The bytes
            // replace the record even when that list is empty, and the status then reports that
            // nothing could be corrected.
            var (bytes, changed) = TrackVersionCheck.Reconcile(TrackVersion.Parse(_archive.Read(record)), report);
            _archive.Replace(record, bytes);
            UpdatePreview();
            RefreshList();
            SetStatus(changed.Count == 0
                ? $"{report.RecordPath}: nothing the record can correct"
                : $"{report.RecordPath}: {string.Join(", ", changed)} — not yet saved");
        }
        catch (Exception ex)
        {
            Error("Could not check the version record", ex);
        }
    }

    /// <summary>Shows the preview's image at full size in the image viewer.</summary>
    private void ShowEnlarged()
    {
        // _enlarge is the preview's image producer. It is null when the preview holds no image, so
        // the command does nothing.
        if (_enlarge is null) return;
        try
        {
            // _enlarge() is called inside the try, so a failing decode is reported instead of
            // opening the viewer. The title falls back to "Preview" when nothing is selected.
            using var viewer = new ImageViewerForm(SelectedEntries().FirstOrDefault()?.Path ?? "Preview", _enlarge(), _settings.DarkMode);
            viewer.ShowDialog(this);
        }
        catch (Exception ex) { Error("Cannot enlarge the preview", ex); }
    }

    /// <summary>
    /// A second name for ShowEnlarged, so both can be wired to handlers.
    /// </summary>
    private void EnlargePreview() => ShowEnlarged();

    /// <summary>The preview's menu, shared with the model view: what its hints name, and the
    /// selection's image actions. Only the items that apply are shown.</summary>
    private ContextMenuStrip BuildPreviewContextMenu()
    {
        var menu = new ContextMenuStrip();
        var enlarge = Item("&Enlarge", Keys.None, delegate { ShowEnlarged(); });
        var saveImage = Item("Save &Image As…", Keys.None, delegate { SaveSelectionAsImage(); });
        var saveRaw = Item("Save as &RAW + ACT…", Keys.None, delegate { SaveSelectionAsRaw(); });
        var textures = Item("&Textures…", Keys.None, delegate { ShowTextureList(); });
        var parts = Item("Cockpit &Parts…", Keys.None, delegate { ShowCockpitParts(); });
        menu.Items.AddRange(new ToolStripItem[] { enlarge, saveImage, saveRaw, textures, parts });
        // Availability is worked out again each time the menu opens, because the selection, model
        // and cockpit state change between openings.
        menu.Opening += (_, e) =>
        {
            var entry = SelectedEntries().FirstOrDefault();
            var extension = Path.GetExtension(entry?.Path ?? "").ToLowerInvariant();
            // "Image" means the preview shows a picture, not a model, and can produce it at full
            // size.
            bool image = _model is null && _enlarge is not null;
            enlarge.Available = saveImage.Available = image;
            // With no selection the extension is "", so the pattern fails before entry! reaches
            // IsHeightMapEntry. For example, "track.bmp" with an image shown offers RAW + ACT
            // unless it is a height map.
            saveRaw.Available = image && extension is ".bmp" or ".png" or ".tga" && !IsHeightMapEntry(entry!);
            // The same short-circuit protects entry! here. The Textures item needs a .bin model
            // that is neither a cockpit nor a faceless keyframe control.
            textures.Available = _model is not null && _cockpit is null && extension == ".bin" && !IsKeyframeControl(entry!);
            parts.Available = _cockpit is not null;
            // Cancelling when no item is available keeps an empty menu from opening.
            e.Cancel = !menu.Items.Cast<ToolStripItem>().Any(i => i.Available);
        };
        return menu;
    }

    /// <summary>Opens Batch Convert for the open pod and its selection.</summary>
    private void BatchConvert()
    {
        if (_archive is null) return;
        // ToList takes a snapshot of the selection, so the dialog works on the entries chosen when
        // it opened.
        using var dialog = new BatchConvertForm(_archive, SelectedEntries().ToList(), _settings);
        dialog.ShowDialog(this);
    }

    /// <summary>Converts the selected image to a RAW texture and its ACT palette, to the default
    /// palette when one is set, and saves both.</summary>
    private void SaveSelectionAsRaw()
    {
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null || _archive is null) return;
        try
        {
            // The default palette is used only when a path is set and that file exists. Otherwise
            // null is passed and the converter chooses; its choice is reported through
            // conversion.Strategy.
            var target = _settings.DefaultActPath is { } act && File.Exists(act) ? ActPalette.Load(act) : null;
            // Conversion runs before the save dialog, so an entry that cannot be decoded fails
            // before the user is asked for a file name.
            var conversion = TextureConverter.ToRawAct(DecodeEntryToSurface(entry), target);
            using var dialog = new SaveFileDialog
            {
                Filter = "RAW texture and palette (*.raw)|*.raw",
                FileName = Path.ChangeExtension(Path.GetFileName(entry.Path), ".raw"),
                InitialDirectory = _settings.LastExtractDirectory ?? "",
            };
            // Cancelling here discards the finished conversion and writes nothing.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            File.WriteAllBytes(dialog.FileName, conversion.Raw);
            // The palette goes beside the RAW file with the same base name, e.g. C:\out\rock.raw
            // and C:\out\rock.act.
            conversion.Palette.Save(Path.ChangeExtension(dialog.FileName, ".act"));
            // Any validation warnings are added to the status, joined by "; ".
            SetStatus($"Saved {Path.GetFileName(dialog.FileName)} and its .act ({conversion.Strategy})" +
                      (conversion.Validation.HasWarnings ? " — " + string.Join("; ", conversion.Validation.Warnings) : ""));
        }
        catch (Exception ex) { Error("Could not save as RAW + ACT", ex); }
    }

    /// <summary>The selected model's textures; renames made there replace the entry.</summary>
    private void ShowTextureList()
    {
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null || _archive is null) return;
        try
        {
            var bytes = _archive.Read(entry);
            // Every texture name the model uses is resolved through the shared texture library.
            // The results go to the dialog in `lookups`.
            EnsureTextureLibrary().ResolveAll(BinModel.Parse(bytes).TextureNames, out var lookups);
            using var dialog = new TextureListForm(entry.Path, bytes, lookups, _settings.DarkMode);
            dialog.ShowDialog(this);
            // EditedBytes stays null when the dialog produced nothing to store. The entry is then
            // left untouched.
            if (dialog.EditedBytes is null) return;
            _archive.Replace(entry, dialog.EditedBytes);
            UpdatePreview();
            RefreshList();
            SetStatus($"{entry.Path}: {dialog.RenamedCount} texture reference(s) renamed — not yet saved");
        }
        catch (Exception ex) { Error("Could not list the textures", ex); }
    }

    /// <summary>A control model with no faces of its own and a keyframe cycle, the test
    /// LoadKeyframeSequence applies.</summary>
    private bool IsKeyframeControl(PodEntry entry)
    {
        try
        {
            // Requires an open archive. Any read or parse failure counts as "not a keyframe
            // control", so such an entry can still be offered the Textures item.
            var model = BinModel.Parse(_archive!.Read(entry));
            return model.Faces.Count == 0 && model.Keyframe is not null;
        }
        catch { return false; }
    }

    /// <summary>The frames of the selected keyframe control, each resolved as the game would.</summary>
    private void ShowFrameList()
    {
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null || _archive is null) return;
        try
        {
            // A model without a keyframe cycle closes the command silently.
            if (BinModel.Parse(_archive.Read(entry)).Keyframe is not { } animation) return;
            var library = EnsureTextureLibrary();
            var frames = new List<FrameEntry>();
            foreach (var name in animation.Frames)
            {
                // Frames are numbered from 1 in cycle order. Each starts with no source and zero
                // counts, which the list shows as not found.
                var frame = new FrameEntry(frames.Count + 1, name, null, 0, 0, 0, 0);
                // A frame that cannot be read or parsed is listed as not found.
                try
                {
                    if (library.ReadModel(name) is var (data, source))
                    {
                        var model = BinModel.Parse(data);
                        // The record is copied with the resolved pod source, counts and byte size
                        // of the frame model.
                        frame = frame with { Source = source, Vertices = model.Vertices.Count, Faces = model.Faces.Count,
                                             Textures = model.TextureNames.Count, Bytes = data.Length };
                    }
                }
                catch (Exception) { }
                // Every name in the cycle gets exactly one row, so a missing frame keeps its
                // position and number.
                frames.Add(frame);
            }
            using var dialog = new FrameListForm(entry.Path, animation, frames, _settings.DarkMode);
            dialog.ShowDialog(this);
        }
        catch (Exception ex) { Error("Could not list the frames", ex); }
    }

    /// <summary>
    /// Rewrite a track's race-type label between big-tires and small-tires format.
    /// </summary>
    private void ConvertTires(bool small, PodEntry? target = null)
    {
        var entry = target ?? SelectedEntries().FirstOrDefault();
        if (entry is null || _archive is null) return;

        try
        {
            var sit = SitFile.Parse(_archive.Read(entry));
            // A negative label index means the parser found no race-type line.
            if (sit.RaceTypeLabelIndex < 0)
            {
                MessageBox.Show(this, entry.Path + " has no race-type line, so it isn't a track.",
                    "Convert tires", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Asking for the format the track already has only sets the status; nothing changes.
            if (sit.IsSmallTires == small)
            {
                SetStatus($"{entry.Path} is already {(small ? "small" : "big")}-tires format");
                return;
            }

            var baseName = Path.GetFileNameWithoutExtension(entry.Path);
            // The surface table is matched by base name only, ignoring case and directory. For
            // example, TRACKS\MUD.SIT pairs with any MUD.TTY in the archive.
            var tty = _archive.Entries.FirstOrDefault(e =>
                TtyFile.IsTty(e.Path) &&
                Path.GetFileNameWithoutExtension(e.Path).Equals(baseName, StringComparison.OrdinalIgnoreCase));

            // A [ST] track without a .TTZ table can't load; refuse rather than
            // produce a broken track.
            if (tty is null && small)
            {
                MessageBox.Show(this,
                    $"No {baseName}.TTY surface table in this pod, so the small-tires table can't be built.\n\n" +
                    "The track would be marked [ST] without the data the game needs, which is worse than not converting it.",
                    "Convert tires", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The .TTZ path comes from the .TTY's path. It is empty only when there is no .TTY,
            // which the check above allows only when converting back to big tires.
            var ttzPath = tty is not null ? TtyFile.TtzPathFor(tty.Path) : "";
            // An existing small-tires table is found by the same base-name rule. It is overwritten
            // when going small and removed when going big.
            var existingTtz = _archive.Entries.FirstOrDefault(e =>
                TtyFile.IsTtz(e.Path) &&
                Path.GetFileNameWithoutExtension(e.Path).Equals(baseName, StringComparison.OrdinalIgnoreCase));

            var what = small
                ? $"Mark {Path.GetFileName(entry.Path)} as small-tires and add {Path.GetFileName(ttzPath)}?"
                : $"Return {Path.GetFileName(entry.Path)} to big-tires format" +
                  (existingTtz is not null ? $" and remove {Path.GetFileName(existingTtz.Path)}?" : "?");
            if (MessageBox.Show(this,
                    $"{what}\n\n" +
                    $"Track: {sit.TrackName}\nRace type: {sit.RaceType} (unchanged)\n\n" +
                    "Nothing is written until you save the archive.",
                    "Convert tires", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // False means the label could not be rewritten, and the archive has not yet been
            // touched.
            if (!sit.SetSmallTires(small))
            {
                MessageBox.Show(this, "The race-type label could not be rewritten.",
                    "Convert tires", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _archive.Replace(entry, sit.ToBytes());

            if (small)
            {
                // tty is non-null here because the small case returned above when it was missing.
                // The new table is derived from the .TTY's current contents.
                var table = TtyFile.Parse(_archive.Read(tty!)).ToSmallTires()!;
                if (existingTtz is not null)
                    _archive.Replace(existingTtz, table);
                else
                    _archive.Add(ttzPath, table);
            }
            else if (existingTtz is not null)
            {
                // Matching by reference removes exactly this entry, even if another entry shares
                // its path.
                _archive.RemoveAll(e => ReferenceEquals(e, existingTtz));
            }

            UpdatePreview();
            RefreshList();
            SetStatus($"{entry.Path}: {(small ? "small" : "big")}-tires format — not yet saved");
        }
        catch (Exception ex)
        {
            Error("Could not convert tires", ex);
        }
    }

    private void CopySelectedPaths()
    {
        // Paths are copied one per line, in selection order, as stored in the archive.
        var paths = SelectedEntries().Select(e => e.Path).ToList();
        if (paths.Count == 0) return;

        Clipboard.SetText(string.Join(Environment.NewLine, paths));
        SetStatus($"Copied {paths.Count} path(s)");
    }

    private void CopySelectedFiles()
    {
        var entries = SelectedEntries().ToList();
        if (entries.Count == 0 || _archive is null) return;

        try
        {
            // WinForms takes file drops by path, not bytes, so each entry is
            // staged under the real archive-relative layout. Name collisions
            // are avoided by keeping the path as-is.
            var list = new System.Collections.Specialized.StringCollection();
            // The total is the sum of the entries' listed sizes, shown in the status.
            long total = 0;
            foreach (var entry in entries)
            {
                list.Add(StageForClipboard(entry));
                total += entry.Size;
            }

            // Every entry has been written to disk before the drop list is set, because Explorer
            // reads the files when the user pastes.
            Clipboard.SetFileDropList(list);
            SetStatus($"Copied {entries.Count} file(s), {total:N0} bytes — " +
                      "paste into Explorer. The copies live in your temp folder.");
        }
        catch (Exception ex)
        {
            Error("Could not copy the file(s)", ex);
        }
    }

    private string StageForClipboard(PodEntry entry)
    {
        // Staged copies share one fixed folder under the user's temp directory, which
        // OpenInDefaultApp also uses.
        var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CPod", "clipboard"));
        // Forward slashes become backslashes, and leading separators are trimmed so that
        // Path.Combine treats the entry path as relative rather than rooted.
        var relative = entry.Path.Replace('/', '\\').TrimStart('\\');
        var dest = Path.GetFullPath(Path.Combine(root, relative));
        // After normalisation the destination must lie below the root. Appending the separator
        // stops a sibling such as "clipboard2" from passing the prefix test. For example,
        // "..\x.txt" resolves to ...\CPod\x.txt and throws.
        if (!dest.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{entry.Path} points outside the clipboard folder.");
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // A later copy of the same entry overwrites the earlier staged file.
        File.WriteAllBytes(dest, _archive!.Read(entry));
        return dest;
    }

    /// <summary>
    /// Hand a temp copy of the selected entry to Windows' associated application.
    /// Edits to the copy don't save back into the archive.
    /// </summary>
    private void OpenInDefaultApp()
    {
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null || _archive is null) return;

        try
        {
            // UseShellExecute makes Windows pick the program from the file's extension. The file
            // opened is the staged temp copy.
            Process.Start(new ProcessStartInfo(StageForClipboard(entry)) { UseShellExecute = true });
            SetStatus($"Opened {entry.Path} in its default app (a temp copy — edits don't save back)");
        }
        catch (Exception ex)
        {
            Error("Could not open in the default app", ex);
        }
    }

    /// <summary>
    /// Decode an image entry to a surface.
    /// </summary>
    private Surface? DecodeEntryToSurface(PodEntry entry)
    {
        // Requires an open archive.
        var bytes = _archive!.Read(entry);
        var ext = Path.GetExtension(entry.Path).ToLowerInvariant();

        if (ext == ".raw")
        {
            // A heightmap RAW renders as terrain. Genuinely headerless RAW (a
            // raw palette-indexed image) still takes the sidecar-ACT path.
            var map = HeightMap.TryFromRaw(entry.Path, bytes);
            if (map is not null)
                return map.ToSurface();

            // Without a matching palette the indices are shown in grayscale.
            var palette = FindPaletteFor(entry) ?? Grayscale();
            return RawActCodec.Decode(bytes, palette);
        }
        if (ext == ".act")
            return PaletteSwatches(new ActPalette(bytes));
        // Every other extension goes to TextureCodecs, which is given the path along with the
        // bytes.
        return TextureCodecs.Decode(bytes, entry.Path);
    }

    // --- comment ------------------------------------------------------------

    private void EditComment()
    {
        if (_archive is null) return;
        // Prompt returns null on cancel and limits input to Pod1Format.MaxComment characters.
        var value = this.Prompt("Archive comment", "Comment (maximum 79 characters):",
            _archive.Comment, Pod1Format.MaxComment);
        if (value is null) return;
        _archive.Comment = value;
        UpdateUi();
        SetStatus("Comment changed — not yet saved");
    }

    // --- save / extract -----------------------------------------------------

    private async Task SaveAsync(string? target)
    {
        if (_archive is null) return;
        // An archive that has never had a file goes through Save As. That calls back here with a
        // target, so the two cannot loop.
        if (target is null && _archive.FilePath is null)
        {
            await SaveAsAsync();
            return;
        }

        // A failed capacity check stops the save before anything is written.
        if (!CheckCapacity()) return;

        // A pending text-edit error blocks the whole save until the text is fixed.
        if (_editError is not null)
        {
            MessageBox.Show(this,
                "Not saved.\n\n" + _editError + "\n\nRemove it from the text, then save.",
                "Text cannot be stored", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The Layout flag only chooses the progress caption here; Save itself is given just the
        // target, progress and token.
        var mode = (_archive.DetectChanges() & PodChange.Layout) != 0
            ? "rebuilding" : "patching in place";
        // The backup setting is copied to the archive before Save so that it applies to this save.
        _archive.KeepBackup = _settings.KeepBackupOnSave;

        await RunOperation("Saving (" + mode + ")", (progress, ct) =>
        {
            _archive.Save(target, progress, ct);
            return Task.CompletedTask;
        });

        // Pending text edits are cleared only when the archive came out clean. If the save did not
        // complete, they are kept.
        if (!_archive.IsDirty)
            TextEdits.Clear();

        RefreshList();

        if (_archive.FilePath is not null)
            _settings.AddRecent(_archive.FilePath);

        if (_settings.KeepBackupOnSave)
        {
            var path = _archive.FilePath;
            // The backup message appears only when the backup file is actually on disk.
            if (path is not null && File.Exists(PodArchive.BackupPathFor(path)))
                SetStatus("Saved. Previous version kept as " + Path.GetFileName(PodArchive.BackupPathFor(path)));
        }
    }

    private async Task SaveAsAsync()
    {
        if (_archive is null) return;

        using var dlg = new SaveFileDialog
        {
            Filter = "POD Files (*.pod)|*.pod|All Files (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        await SaveAsync(dlg.FileName);
    }

    /// <summary>Opens the archive's own file again, dropping every edit since it was saved.</summary>
    private Task ReopenAsync()
    {
        // An archive with no file path, such as a truck pod built in memory, cannot be reopened.
        if (_archive?.FilePath is not { } path) return Task.CompletedTask;
        // The menu item says the changes are discarded, so nothing is asked.
        _archive.Dispose();
        _archive = null;
        // The archive is disposed and nulled first, so LoadArchive starts from an empty state.
        LoadArchive(path);
        return Task.CompletedTask;
    }

    /// <summary>Writes the archive's entry paths as a build list where the user picks.</summary>
    private void SaveListAs(object? sender, EventArgs e)
    {
        if (_archive is null) return;
        using var dlg = new SaveFileDialog
        {
            Filter = "Build lists (*.lst)|*.lst|All Files (*.*)|*.*",
            FileName = Path.ChangeExtension(Path.GetFileName(_archive.FilePath ?? "Untitled.pod"), ".lst"),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _archive.WriteListFile(dlg.FileName);
            SetStatus("List saved as " + dlg.FileName);
        }
        catch (Exception ex) { Error("Could not save the list", ex); }
    }

    // --- extraction ---------------------------------------------------------

    private async Task ExtractSelectedAsync()
    {
        var selected = SelectedEntries().ToList();
        if (selected.Count == 0 || _archive is null) return;

        // A single file goes to a save dialog instead of the folder options.
        if (selected.Count == 1)
        {
            await ExtractOneAsync(selected[0]);
            return;
        }

        using var options = new ExtractOptionsForm(_settings, selected.Count,
            selected.Sum(e => e.Size), $"Extract {selected.Count:N0} Selected Files", false);
        if (options.ShowDialog(this) != DialogResult.OK) return;

        var folder = options.Folder;
        var layout = options.SelectedLayout;
        // The chosen folder is stored and saved before extraction starts, so it is kept even if
        // the extract fails.
        _settings.LastExtractDirectory = folder;
        _settings.Save();

        // result stays null unless the operation body finished. The report is then skipped.
        PodArchive.ExtractResult? result = null;
        await RunOperation($"Extracting {selected.Count:N0} file(s)", (progress, ct) =>
        {
            result = _archive.ExtractMany(selected, folder, layout, progress, ct);
            return Task.CompletedTask;
        });

        if (result is null) return;

        var report = new StringBuilder();
        report.AppendLine($"Extracted {result.Files:N0} file(s), {result.Bytes:N0} bytes.");
        report.AppendLine();
        report.AppendLine(folder);
        if (result.Renamed.Count > 0)
        {
            report.AppendLine();
            report.AppendLine($"{result.Renamed.Count} file(s) renamed to avoid collisions in the flat layout:");
            // At most ten renamed files are listed; the rest are only counted.
            foreach (var renamed in result.Renamed.Take(10))
                report.AppendLine("  " + renamed);
            if (result.Renamed.Count > 10)
                report.AppendLine($"  … and {result.Renamed.Count - 10} more");
        }

        MessageBox.Show(this, report.ToString(), "Extract complete",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Save one entry to wherever the user pointed, rather than through the
    /// folder picker used for several files.
    /// </summary>
    private async Task ExtractOneAsync(PodEntry entry)
    {
        if (_archive is null) return;

        var name = Path.GetFileName(entry.Path);
        var ext = Path.GetExtension(name);
        using var dlg = new SaveFileDialog
        {
            Title = "Extract file",
            FileName = name,
            InitialDirectory = _settings.LastExtractDirectory ?? "",
            Filter = ext.Length > 1
                ? $"{ext.TrimStart('.').ToUpperInvariant()} files (*{ext})|*{ext}|All files (*.*)|*.*"
                : "All files (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var target = dlg.FileName;
        var dir = Path.GetDirectoryName(target);
        // GetDirectoryName returns null for a root path. The last folder is then left as it was.
        if (dir is not null)
        {
            _settings.LastExtractDirectory = dir;
            _settings.Save();
        }

        var extracted = false;
        await RunOperation("Extracting " + name, (progress, ct) =>
        {
            // One file offers no partial progress, so cancellation is checked once before the
            // extract and completion is reported once after it.
            ct.ThrowIfCancellationRequested();
            _archive.Extract(entry, target);
            extracted = true;
            progress.Report(new PodProgress(entry.Path, entry.Size, entry.Size));
            return Task.CompletedTask;
        });

        // The status is set only if the extract finished, so a failed or cancelled extract reports
        // nothing, even over an older file of that name.
        if (extracted)
            SetStatus($"Extracted {Path.GetFileName(target)} to {dir}");
    }

    private async Task ExtractAllAsync()
    {
        if (_archive is null) return;

        // The total byte count is only shown in the options form.
        var total = _archive.Entries.Sum(e => e.Size);
        using var options = new ExtractOptionsForm(_settings, _archive.Entries.Count, total,
            "Extract All", true);
        if (options.ShowDialog(this) != DialogResult.OK) return;

        var folder = options.Folder;
        var layout = options.SelectedLayout;
        var writeList = options.WriteListFile;
        _settings.LastExtractDirectory = folder;
        _settings.Save();

        PodArchive.ExtractResult? result = null;
        string? listPath = null;

        await RunOperation($"Extracting {_archive.Entries.Count:N0} file(s)", (progress, ct) =>
        {
            result = _archive.ExtractAll(folder, layout, progress, ct);
            if (writeList)
            {
                // Name the list after the archive, or podinfo.lst when it has no file.
                var archiveName = _archive.FilePath is { } p
                    ? Path.GetFileNameWithoutExtension(p) : "podinfo";
                // The list is written into the extraction folder after all files are out.
                listPath = Path.Combine(folder, archiveName + ".lst");
                _archive.WriteListFile(listPath);
            }
            return Task.CompletedTask;
        });

        if (result is null) return;

        var report = new StringBuilder();
        report.AppendLine($"Extracted {result.Files:N0} file(s), {result.Bytes:N0} bytes.");
        report.AppendLine();
        report.AppendLine(folder);
        if (listPath is not null)
        {
            report.AppendLine();
            report.AppendLine($"Build list: {Path.GetFileName(listPath)}");
            report.AppendLine("Open it with File → Open to rebuild the pod after editing.");
        }
        if (result.Renamed.Count > 0)
        {
            report.AppendLine();
            report.AppendLine($"{result.Renamed.Count} file(s) renamed to avoid collisions in the flat layout:");
            foreach (var renamed in result.Renamed.Take(10))
                report.AppendLine("  " + renamed);
            if (result.Renamed.Count > 10)
                report.AppendLine($"  … and {result.Renamed.Count - 10} more");
        }

        MessageBox.Show(this, report.ToString(), "Extract complete",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // --- loose files --------------------------------------------------------

    /// <summary>
    /// Open an image that isn't inside a pod, so it can be checked without
    /// packing it first.
    /// </summary>
    /// <returns>False when the file isn't an image this can show, so the caller
    /// can fall through to its message.</returns>
    private bool ShowLooseFile(string path)
    {
        // Only these five extensions are offered to the viewer. Anything else returns false
        // without reading the file.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var isImage = ext == ".raw" || ext == ".bmp" || ext == ".png" || ext == ".tga" || ext == ".act";
        if (!isImage) return false;

        try
        {
            var bytes = File.ReadAllBytes(path);
            Surface surface;
            if (ext == ".raw")
            {
                // The palette is expected beside the RAW with the same base name. Grayscale is
                // used when that file does not exist.
                var act = Path.ChangeExtension(path, ".ACT");
                var palette = File.Exists(act) ? ActPalette.Load(act) : Grayscale();
                surface = RawActCodec.Decode(bytes, palette);
            }
            else if (ext == ".act")
            {
                surface = PaletteSwatches(new ActPalette(bytes));
            }
            else
            {
                // A file that no codec recognises returns false, so the caller shows its own
                // message.
                var codec = TextureCodecs.Find(path, bytes);
                if (codec is null) return false;
                surface = codec.Decode(bytes);
            }

            using (var viewer = new ImageViewerForm(Path.GetFileName(path), surface, _settings.DarkMode))
                viewer.ShowDialog(this);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Path.GetFileName(path) + " could not be read as an image.\n\n" + ex.Message,
                "Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // True here means the file was handled: the error has already been shown, so the
            // caller must not show another.
            return true;
        }
    }

    // --- truck POD ----------------------------------------------------------

    /// <summary>
    /// Build a truck pod straight from the unpacked directory a .TRK sits in.
    /// </summary>
    private void BuildFromTruck(string trkPath)
    {
        // The user must agree to drop unsaved changes before anything else happens.
        if (!ConfirmDiscard()) return;

        try
        {
            // The manifest lists every file the .TRK names, with its pod path, whether it exists
            // on disk, its size and a reason text.
            var manifest = TruckPod.Manifest(trkPath, null);
            var missing = manifest.Where(f => !f.Exists).ToList();

            // A stock file not on disk may still be in a pod this game has — then it
            // can stay referenced rather than be copied.
            var elsewhere = new List<TruckFile>();
            var gone = new List<TruckFile>();
            if (missing.Count > 0)
            {
                var library = EnsureTextureLibrary();
                foreach (var file in missing)
                {
                    // A file found only in "this pod" is counted as gone, because the current
                    // archive is replaced by the build.
                    var pod = library.WhichPodHas(file.PodPath);
                    if (pod is not null && pod != "this pod")
                        elsewhere.Add(file);
                    else
                        gone.Add(file);
                }
            }

            // Only files present on disk are packed and counted.
            var present = manifest.Where(f => f.Exists).ToList();
            var total = present.Sum(f => f.Size);

            var message = new StringBuilder();
            message.AppendLine($"Build a truck pod from {Path.GetFileName(trkPath)}?");
            message.AppendLine();
            message.AppendLine($"Source: {TruckPod.BaseDirectoryFor(trkPath)}");
            message.AppendLine($"Packing: {present.Count:N0} files, {total:N0} bytes");
            if (elsewhere.Count > 0)
            {
                message.AppendLine();
                message.AppendLine($"{elsewhere.Count} file(s) are stock and already in your load order, " +
                                   "so they are left out — which is what makes this a podzipped truck:");
                foreach (var file in elsewhere.Take(6))
                    message.AppendLine("    " + file.PodPath);
                if (elsewhere.Count > 6)
                    message.AppendLine($"    … and {elsewhere.Count - 6} more");
            }
            if (gone.Count > 0)
            {
                message.AppendLine();
                message.AppendLine($"⚠ {gone.Count} file(s) are neither on disk nor in any pod you " +
                                   "have. These are usually typos, and the truck will fail in game:");
                foreach (var file in gone.Take(8))
                    message.AppendLine($"    {file.PodPath}   ({file.Why})");
                if (gone.Count > 8)
                    message.AppendLine($"    … and {gone.Count - 8} more");
            }

            // Engine sounds in a .mp3/.ogg build fine and still can't load.
            var badSounds = manifest.Where(f => f.Why.Contains("WARNING", StringComparison.Ordinal)).ToList();
            if (badSounds.Count > 0)
            {
                message.AppendLine();
                message.AppendLine("⚠ The game plays .mp3 and .ogg as music only, and refuses them as a truck's engine sound. Convert these to .wav:");
                foreach (var file in badSounds)
                    message.AppendLine("    " + file.PodPath);
            }

            // Stray files are reported only. They never change what gets packed.
            var stray = UnreferencedFiles(TruckPod.BaseDirectoryFor(trkPath), manifest);
            if (stray.Count > 0)
            {
                message.AppendLine();
                message.AppendLine($"{stray.Count} file(s) in that folder are not named by this " +
                                   "truck and will NOT be packed — extras, or a second wheel set:");
                foreach (var s in stray.Take(6))
                    message.AppendLine("    " + s);
                if (stray.Count > 6)
                    message.AppendLine($"    … and {stray.Count - 6} more");
            }

            message.AppendLine();
            message.Append("The archive is assembled in memory — nothing is written until you save.");
            // A warning icon marks missing files or unusable sounds; otherwise the question icon
            // is used.
            var icon = gone.Count > 0 || badSounds.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question;
            if (MessageBox.Show(this, message.ToString(), "Create truck POD",
                    MessageBoxButtons.YesNo, icon) != DialogResult.Yes) return;

            // The old archive and the texture library are dropped before the new archive is
            // assigned. The library was filled from the old load order during the check above.
            // Built first, so a failed build leaves the current one in place.
            var built = TruckPod.BuildArchive(manifest);
            _archive?.Dispose();
            InvalidateTextureLibrary();
            _previews.Clear();
            _archive = built;
            // The new archive has no file yet, so saving it goes through Save As.
            _archive.Comment = "Made by " + AppName + " " + AppVersion;

            // The search is cleared so the new archive's list is not filtered by the old query.
            _search.Clear();
            RefreshList();

            var suffix = gone.Count > 0 ? $", {gone.Count} MISSING" : "";
            SetStatus($"Built {Path.GetFileName(trkPath)} — {present.Count:N0} entries{suffix}, not yet saved");
        }
        catch (Exception ex)
        {
            Error("Could not build the truck pod", ex);
        }
    }

    /// <summary>Files in a truck directory that its .TRK does not name.</summary>
    private static List<string> UnreferencedFiles(string root, IEnumerable<TruckFile> manifest)
    {
        // Referenced paths are compared ignoring case.
        var referenced = new HashSet<string>(manifest.Select(f => f.PodPath),
            StringComparer.OrdinalIgnoreCase);

        var stray = new List<string>();
        // Only these four top-level folders are scanned, and not recursively, so files in
        // subfolders or other folders are never reported.
        foreach (var area in new[] { "MODELS", "ART", "SOUND", "TRUCK" })
        {
            var dir = Path.Combine(root, area);
            if (!Directory.Exists(dir)) continue;

            foreach (var file in Directory.EnumerateFiles(dir))
            {
                // A file counts as referenced only if the manifest names it in exactly this
                // "AREA\name" form, e.g. "ART\CAB.RAW".
                var podPath = area + "\\" + Path.GetFileName(file);
                if (!referenced.Contains(podPath))
                    stray.Add(podPath);
            }
        }
        return stray;
    }
}
