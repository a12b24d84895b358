/*
 * Builds the main window's controls and wires their events. The left side holds a filter box, a
 * virtual file list and a contents strip of items scanned from the open archive. The right side
 * holds image/model and text preview tabs, and all of it sits in an Archive tab beside an Install
 * Analysis tab. Each rebuild of the contents strip runs stem-collision, name-limit and
 * world-v6/checkpoint checks in that order; these recolour rows, set tooltips and post a status
 * line. Splitter sizes are restored from _settings and saved back as the user drags them.
 */
using CPod.App.Gl;
using CPod.Formats.Naming;
using CPod.Formats.Pod;
using CPod.Formats.Tracks;

namespace CPod.App;

public sealed partial class MainForm : Form
{
    private void BuildBody()
    {
        // The virtual list stores no rows; OnRetrieveVirtualItem builds each row on demand from
        // _visible.
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.VirtualMode = true;
        _list.HideSelection = false;
        _list.MultiSelect = true;
        _list.Dock = DockStyle.Fill;
        _list.Columns.Add("Name", 260);
        _list.Columns.Add("Size", 90, HorizontalAlignment.Right);
        _list.Columns.Add("Offset", 100, HorizontalAlignment.Right);
        _list.Columns.Add("Type", 60);
        _list.RetrieveVirtualItem += OnRetrieveVirtualItem;
        _list.SelectedIndexChanged += (_, _) => UpdatePreview();
        _list.ColumnClick += OnColumnClick;
        _list.ContextMenuStrip = BuildListContextMenu();
        _list.MouseDown += OnListMouseDown;
        _list.DoubleClick += (_, _) => DefaultActionForSelection();

        _image.Dock = DockStyle.Fill;
        _image.SizeMode = PictureBoxSizeMode.Zoom;
        _image.BackColor = Color.FromArgb(32, 32, 32);
        _image.ContextMenuStrip = BuildPreviewContextMenu();
        _image.DoubleClick += (_, _) => EnlargePreview();
        _imageInfo.Dock = DockStyle.Bottom;
        _imageInfo.Height = 46;
        _imageInfo.TextAlign = ContentAlignment.MiddleLeft;
        _imageInfo.Padding = new Padding(6, 0, 6, 0);

        // Sits in front of the image panel and takes over while a model is selected.
        _gl.Dock = DockStyle.Fill;
        _gl.Visible = false;
        // The model view reuses the image menu, so right-click gives the same actions whichever of
        // the two is showing.
        _gl.ContextMenuStrip = _image.ContextMenuStrip;

        TabPage imageTab = new("Image");
        // WinForms docks the last-added control first, so _imageInfo takes the bottom strip and
        // _gl and _image fill what remains.
        imageTab.Controls.Add(_gl);
        imageTab.Controls.Add(_image);
        imageTab.Controls.Add(_imageInfo);

        _text.Multiline = true;
        _text.ReadOnly = true;
        _text.ScrollBars = ScrollBars.Both;
        _text.WordWrap = false;
        _text.Dock = DockStyle.Fill;
        _text.Font = new Font(FontFamily.GenericMonospace, 9f);
        // TextBox caps at 32,767 characters by default.
        _text.MaxLength = 0;
        _text.TextChanged += (_, _) => KeepTextEdit();
        _text.ContextMenuStrip = BuildTextContextMenu();

        _textHeader.Dock = DockStyle.Top;
        _textHeader.AutoSize = true;
        _textHeader.Padding = new Padding(4, 4, 4, 6);
        _textHeader.Font = new Font(FontFamily.GenericMonospace, 9f);

        TabPage textTab = new("Text");
        // The fill control is added before the top-docked header so the header claims its space
        // first.
        textTab.Controls.Add(_text);
        textTab.Controls.Add(_textHeader);

        _tabs.Dock = DockStyle.Fill;
        _tabs.TabPages.Add(imageTab);
        _tabs.TabPages.Add(textTab);

        Panel filterPanel = new() { Dock = DockStyle.Top, Height = 28, Padding = new Padding(0, 2, 0, 4) };
        Label filterLabel = new() { Text = "Filter:", Dock = DockStyle.Left, Width = 46, TextAlign = ContentAlignment.MiddleLeft };
        _search.Dock = DockStyle.Fill;
        _search.BorderStyle = BorderStyle.FixedSingle;
        // The list is refreshed on every keystroke in the filter box.
        _search.TextChanged += (_, _) => RefreshList();
        filterPanel.Controls.Add(_search);
        filterPanel.Controls.Add(filterLabel);

        BuildContentsPanel();

        // The contents strip sits at the bottom of the left panel; its height is
        // restored once from the settings, after that the user's splitter is saved.
        _leftSplit.Dock = DockStyle.Fill;
        _leftSplit.Orientation = Orientation.Horizontal;
        _leftSplit.Panel1.Controls.Add(_list);
        _leftSplit.Panel2.Controls.Add(_contents);
        _leftSplit.Panel2MinSize = 48;
        // Fixing Panel2 keeps the contents strip's height when the window resizes, so only the
        // file list grows or shrinks.
        _leftSplit.FixedPanel = FixedPanel.Panel2;

        _split.Dock = DockStyle.Fill;
        _split.Orientation = Orientation.Vertical;
        _split.Panel1.Controls.Add(_leftSplit);
        // filterPanel is added after _leftSplit so it docks to the top first and the split fills
        // the space below it.
        _split.Panel1.Controls.Add(filterPanel);
        _split.Panel2.Controls.Add(_tabs);

        TabPage archiveTab = new("Archive");
        archiveTab.Controls.Add(_split);

        _analysis = new AnalysisView(_settings);
        _analysis.OpenPodRequested += path =>
        {
            LoadArchive(path);
            _mainTabs.SelectedIndex = 0; // switch to the Archive tab once the pod's open
        };
        TabPage analysisTab = new("Install Analysis");
        analysisTab.Controls.Add(_analysis);

        _mainTabs.Dock = DockStyle.Fill;
        _mainTabs.TabPages.Add(archiveTab);
        _mainTabs.TabPages.Add(analysisTab);
        Controls.Add(_mainTabs);

        _leftSplit.SizeChanged += (_, _) =>
        {
            // This runs only until one sizing succeeds and waits for a height of at least 240,
            // which keeps the clamp's upper bound (Height − 140) at 100 or more. For example,
            // Height 600 with a saved 300 gives clamp(300, 48, 460) = 300 and SplitterDistance
            // 300; a saved 1000 gives 460 and a distance of 140.
            if (_contentsStripSized || _leftSplit.Height < 240)
            {
                return;
            }
            int wanted = Math.Clamp(_settings.ContentsPanelHeight, 48, _leftSplit.Height - 140);
            try
            {
                // If the setter throws, the flag stays false and the next size change tries again.
                _leftSplit.SplitterDistance = _leftSplit.Height - wanted;
                _contentsStripSized = true;
            }
            catch
            {
            }
        };
        _leftSplit.SplitterMoved += (_, _) =>
        {
            // Nothing is saved before the first sizing, so layout passes during startup can't
            // overwrite the stored height; a zero height is skipped as well.
            if (_contentsStripSized && _leftSplit.Height > 0)
            {
                _settings.ContentsPanelHeight = _leftSplit.Height - _leftSplit.SplitterDistance;
            }
        };
        _split.HandleCreated += (_, _) =>
        {
            // Math.Max keeps the upper bound at 220 or more, so Clamp never gets max < min. With
            // Width 300 a saved 500 becomes 220; with Width 1200 it stays 500. A value the control
            // rejects is dropped by the empty catch.
            int wanted = Math.Clamp(_settings.SplitterDistance, 200, Math.Max(220, _split.Width - 200));
            try
            {
                _split.SplitterDistance = wanted;
            }
            catch
            {
            }
        };
    }

    private void BuildContentsPanel()
    {
        _contents.Dock = DockStyle.Fill;
        _contents.View = View.Details;
        _contents.FullRowSelect = true;
        _contents.MultiSelect = false; // the menu acts on exactly one file
        _contents.HideSelection = false;
        _contents.Columns.Add("Name", 210);
        _contents.Columns.Add("Type", 110);
        _contents.Columns.Add("File", 190);
        _contents.Columns.Add("Status", 80);
        _contents.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            ListViewItem? hit = _contents.GetItemAt(e.X, e.Y);
            // Each row's Tag holds its archive path, and rows without one are ignored.
            if (hit?.Tag is not string path)
            {
                return;
            }
            SelectInFileList(path);
        };
        _contents.ContextMenuStrip = BuildContentsContextMenu();
        // Right-clicking on a row selects it, then the menu reads the selection.
        _contents.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            ListViewItem? hit = _contents.GetItemAt(e.X, e.Y);
            if (hit is not null)
            {
                hit.Selected = true;
            }
        };
    }

    /// <summary>Actions on the selected track or file, rebuilt each time the menu opens.</summary>
    private ContextMenuStrip BuildContentsContextMenu()
    {
        ContextMenuStrip menu = new();
        // The menu is rebuilt on every opening and cancelled, so nothing shows, when there is no
        // archive, the selection isn't exactly one row, the row has no path, or the archive no
        // longer holds that path.
        menu.Opening += (_, e) =>
        {
            menu.Items.Clear();
            if (_archive is null || _contents.SelectedItems.Count != 1)
            {
                e.Cancel = true;
                return;
            }
            if (_contents.SelectedItems[0].Tag is not string path)
            {
                e.Cancel = true;
                return;
            }
            if (_archive.Find(path) is not { } entry)
            {
                e.Cancel = true;
                return;
            }
            if (PodContents.IsTrackPath(path))
            {
                SitFile? sit = null;
                try
                {
                    // If the track file fails to parse, sit stays null and only the generic items
                    // below are offered.
                    sit = SitFile.Parse(_archive.Read(entry));
                }
                catch
                {
                }
                // Tire and race-type conversions appear only for a parsed track whose race-type
                // label index is non-negative.
                if (sit is not null && sit.RaceTypeLabelIndex >= 0)
                {
                    if (sit.IsSmallTires)
                    {
                        menu.Items.Add(Item("Convert Back to &Big Tires", Keys.None, (_, _) => ConvertTires(false, entry)));
                    }
                    else
                    {
                        menu.Items.Add(Item("Convert to Small Tires Format [&ST]", Keys.None, (_, _) => ConvertTires(true, entry)));
                    }
                    menu.Items.Add(new ToolStripSeparator());
                    // All four race types are offered except the one the track already has, so
                    // three items appear.
                    foreach (RaceType type in new[] { RaceType.Drag, RaceType.Circuit, RaceType.Rally, RaceType.Rumble })
                    {
                        if (type == sit.RaceType)
                        {
                            continue;
                        }
                        RaceType captured = type;
                        menu.Items.Add(Item($"Convert to {type}", Keys.None, (_, _) => ConvertRaceType(captured, entry)));
                    }
                    menu.Items.Add(new ToolStripSeparator());
                }
            }
            bool enabled = !PodContents.IsDisabledPath(path);
            // The label reflects the current status, and the action sets the opposite status.
            menu.Items.Add(Item(enabled ? "&Disable" : "&Enable", Keys.None, (_, _) => SetEntryEnabled(entry, !enabled)));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("&Extract…", Keys.None, async (_, _) =>
            {
                // Extraction acts on the main list's selection, so the path is selected there
                // first; this may clear the filter.
                SelectInFileList(path);
                await ExtractSelectedAsync();
            }));
            menu.Items.Add(Item("Copy &Path", Keys.None, (_, _) => Clipboard.SetText(path)));
        };
        return menu;
    }

    /// <summary>Renames the entry between its enabled and disabled sibling names.</summary>
    private void SetEntryEnabled(PodEntry entry, bool enable)
    {
        if (_archive is null)
        {
            return;
        }
        // PodContents.SetEnabled gives the sibling name for the wanted status, and an unchanged
        // path means nothing needs doing.
        string target = PodContents.SetEnabled(entry.Path, enable);
        if (string.Equals(target, entry.Path, StringComparison.Ordinal))
        {
            return; // already has that status
        }
        // The collision check ignores case and skips the entry itself, so a rename can't land on
        // another entry whose name differs only in case.
        if (_archive.Entries.Any(e => !ReferenceEquals(e, entry) && string.Equals(e.Path, target, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(
                this,
                target + " already exists in this pod, so " + Path.GetFileName(entry.Path) + " can't be renamed onto it.",
                "Toggle status",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // After the rename the list is refreshed and the row is reselected under its new name;
            // the status says the change is held in memory only.
            _archive.Rename(entry, target);
            RefreshList();
            SelectInContents(target);
            SetStatus(enable
                ? target + " — enabled, the game will load it again (not yet saved)"
                : target + " — disabled, the game will ignore it (not yet saved)");
        }
        catch (Exception ex)
        {
            Error("Could not change the status", ex);
        }
    }

    private void SelectInContents(string path)
    {
        // Paths are compared ordinally, and only the first matching row is selected.
        foreach (ListViewItem item in _contents.Items)
        {
            if (item.Tag is string itemPath && string.Equals(itemPath, path, StringComparison.Ordinal))
            {
                item.Selected = true;
                item.EnsureVisible();
                return;
            }
        }
    }

    /// <summary>Selects a file in the main list, clearing the filter first if it
    /// would hide it.</summary>
    private void SelectInFileList(string path)
    {
        // Clearing _search fires its TextChanged handler, which refreshes the list and rebuilds
        // _visible, so the lookup is repeated on the unfiltered list.
        int index = _visible.FindIndex(e => string.Equals(e.Path, path, StringComparison.Ordinal));
        if (index < 0 && _search.Text.Length > 0)
        {
            _search.Clear();
            index = _visible.FindIndex(e => string.Equals(e.Path, path, StringComparison.Ordinal));
        }
        if (index < 0)
        {
            return;
        }
        // Clearing the selection first leaves exactly this one row selected.
        _list.SelectedIndices.Clear();
        _list.SelectedIndices.Add(index);
        _list.EnsureVisible(index);
    }

    private void RefreshContents()
    {
        // BeginUpdate/EndUpdate stop the control repainting once per row added.
        _contents.BeginUpdate();
        _contents.Items.Clear();
        if (_archive is not null)
        {
            foreach (PodItem item in PodContents.Scan(_archive))
            {
                ListViewItem row = new(item.Name);
                row.SubItems.Add(item.Type);
                row.SubItems.Add(item.Path);
                row.SubItems.Add(item.Status);
                row.Tag = item.Path;
                if (!item.Enabled)
                {
                    // Disabled items are greyed, but the warning checks that follow may recolour
                    // them.
                    row.ForeColor = _settings.DarkMode ? Color.Gray : SystemColors.GrayText;
                }
                _contents.Items.Add(row);
            }
        }
        _contents.EndUpdate();
        // The checks run in this order and each overwrites ForeColor on matching rows. World-v6
        // findings therefore win the colour and append to any tooltip, while name-limit tooltips
        // replace stem-collision ones.
        WarnAboutStemCollisions();
        WarnAboutNameLimits();
        WarnAboutWorldV6();
    }

    /// <summary>
    /// Marks tracks with world-format-v6 findings or a checkpoint warning, and
    /// reports the first of them in the status bar.
    /// </summary>
    private void WarnAboutWorldV6()
    {
        if (_archive is null)
        {
            return;
        }
        List<WorldV6Finding> findings;
        try
        {
            // An exception from the inspection or from parsing any enabled track abandons every
            // world-v6 and checkpoint mark, not just the failing one.
            findings = WorldV6Check.Inspect(_archive);
            // The checkpoint count of every enabled track is checked as well.
            foreach (PodEntry entry in _archive.Entries.Where(e => PodContents.IsTrackPath(e.Path) && !PodContents.IsDisabledPath(e.Path)))
            {
                SitFile sit = SitFile.Parse(_archive.Read(entry));
                if (sit.CheckpointWarning(_settings.CheckRetailLimits) is { } warning)
                {
                    // The track path fills both path fields, and the finding counts as refused
                    // only when the count passes SitFile.EngineMaxCheckpoints.
                    findings.Add(new WorldV6Finding(
                        entry.Path, entry.Path, WorldV6Issue.TooManyCheckpoints,
                        warning, sit.CheckpointCount > SitFile.EngineMaxCheckpoints));
                }
            }
        }
        catch (Exception)
        {
            return; // a corrupt pod shouldn't cost the user the whole listing
        }
        if (findings.Count == 0)
        {
            return;
        }
        // Findings are grouped per track, ignoring case, so each row gets all of its findings in
        // one tooltip.
        Dictionary<string, List<WorldV6Finding>> byTrack = findings
            .GroupBy(f => f.Track, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        static string Describe(WorldV6Finding f) => (f.Refused ? "Refused by the engine: " : "Note: ") + f.Detail;

        foreach (ListViewItem item in _contents.Items)
        {
            if (item.Tag is string path && byTrack.TryGetValue(path, out List<WorldV6Finding>? matches))
            {
                item.ForeColor = _settings.DarkMode ? Color.FromArgb(240, 190, 90) : Color.FromArgb(150, 95, 0);
                string tooltip = string.Join("\n", matches.Select(Describe));
                // Appending keeps any tooltip an earlier check put on the row.
                item.ToolTipText = string.IsNullOrEmpty(item.ToolTipText) ? tooltip : item.ToolTipText + "\n" + tooltip;
            }
        }
        _contents.ShowItemToolTips = true;
        // The status names only the first finding, and the count is of findings, not tracks. Three
        // findings on two tracks read "(3 track format v6 issues in this pod)".
        SetStatus("⚠ " + Path.GetFileName(findings[0].Track) + ": " + Describe(findings[0])
                  + (findings.Count > 1 ? $" ({findings.Count} track format v6 issues in this pod)" : ""));
    }

    /// <summary>Marks the files that exceed a naming limit and reports the first
    /// issue in the status bar.</summary>
    private void WarnAboutNameLimits()
    {
        if (_archive is null)
        {
            return;
        }
        List<NameLimitIssue> issues = NameLimits.Inspect(_archive, _settings.CheckRetailLimits);
        if (issues.Count == 0)
        {
            return;
        }
        // Issues are grouped by their Where path, ignoring case, and matched against each row's
        // Tag.
        Dictionary<string, List<NameLimitIssue>> byWhere = issues
            .GroupBy(i => i.Where, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (ListViewItem item in _contents.Items)
        {
            if (item.Tag is string path && byWhere.TryGetValue(path, out List<NameLimitIssue>? matches))
            {
                item.ForeColor = _settings.DarkMode ? Color.FromArgb(240, 190, 90) : Color.FromArgb(150, 95, 0);
                // Assigning replaces any stem-collision tooltip set just before.
                item.ToolTipText = string.Join("\n", matches.Select(i => i.Describe()));
            }
        }
        _contents.ShowItemToolTips = true;
        SetStatus("⚠ " + issues[0].Describe() + (issues.Count > 1 ? $" ({issues.Count} naming issues in this pod)" : ""));
    }

    private void WarnAboutStemCollisions()
    {
        if (_archive is null)
        {
            return;
        }
        List<StemCollisionGroup> groups = StemCollision.Find(_archive);
        if (groups.Count == 0)
        {
            return;
        }
        // Colour the colliding track rows themselves.
        foreach (ListViewItem item in _contents.Items)
        {
            // Each row is tested against every group's track list, ignoring case.
            if (item.Tag is string path && groups.Any(g => g.Tracks.Contains(path, StringComparer.OrdinalIgnoreCase)))
            {
                item.ForeColor = _settings.DarkMode ? Color.FromArgb(240, 190, 90) : Color.FromArgb(150, 95, 0);
                item.ToolTipText = "This track shares its first 7 characters with another in this pod, so both derive the same UI\\ logo and map bitmaps. Change one stem's first 7 characters.";
            }
        }
        _contents.ShowItemToolTips = true;
        StemCollisionGroup first = groups[0];
        // Only the first group is described; with more groups the total count is appended.
        SetStatus(
            $"⚠ {first.Tracks.Count} tracks share the stem '{first.Prefix}' and will use the " +
            $"same UI logo and map" +
            (groups.Count > 1 ? $" ({groups.Count} such groups)" : ""));
    }

    private void BuildStatusBar()
    {
        _statusText.Spring = true;
        _statusText.TextAlign = ContentAlignment.MiddleLeft;
        _statusText.Text = "Ready";
        _progress.Visible = false;
        _progress.Width = 160;
        _cancelButton.Text = "Cancel";
        _cancelButton.Visible = false;
        // With no operation running, the click does nothing.
        _cancelButton.Click += (_, _) => _operation?.Cancel();
        _capacity.TextAlign = ContentAlignment.MiddleRight;
        _status.Items.AddRange(new ToolStripItem[] { _statusText, _capacity, _progress, _cancelButton });
        Controls.Add(_status);
    }

    private void OnRetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
    {
        // A virtual list must always receive an item, so an index outside _visible gets a blank
        // row rather than an exception.
        if (e.ItemIndex < 0 || e.ItemIndex >= _visible.Count)
        {
            e.Item = new ListViewItem(string.Empty);
            return;
        }
        PodEntry entry = _visible[e.ItemIndex];
        // The extension is trimmed of its dot and upper-cased, so "x.bmp" shows "BMP" and a name
        // without an extension shows an empty type.
        string type = Path.GetExtension(entry.Path).TrimStart('.').ToUpperInvariant();
        // "N0" groups digits in the current culture, so 12345 shows as "12,345" in English
        // cultures.
        e.Item = new ListViewItem(new[] { entry.Path, entry.Size.ToString("N0"), OffsetOf(entry), type });
    }

    /// <summary>Where the entry's data sits in the source pod, or "(pending)" when
    /// it doesn't come from there.</summary>
    private static string OffsetOf(PodEntry entry) =>
        entry.Payload is PodSlicePayload slice ? slice.SourceOffset.ToString("N0") : "(pending)";

    private void OnColumnClick(object? sender, ColumnClickEventArgs e)
    {
        // Clicking the same column flips the direction, and clicking a new column starts
        // ascending; the list is then refreshed.
        if (_sortColumn == e.Column)
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sortColumn = e.Column;
            _sortDescending = false;
        }
        RefreshList();
    }
}
