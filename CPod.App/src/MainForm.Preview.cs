/*
 * Lists the open pod's entries and previews the one selected. RefreshList rebuilds _visible by
 * filtering and then sorting the archive's entries, and list indices always refer to _visible, so
 * SelectedEntries and MoveSelection map them back to entries through it. UpdatePreview picks one
 * Show method by extension or by sniffing the bytes; each fills the image or text tab and sets
 * _enlarge, and any exception ends on the image tab. Text edits are encoded by KeepTextEdit and
 * written with Replace, while TextEdits keeps each entry's first payload and bytes so
 * RevertTextEdits can put them back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CPod.Formats.Audio;
using CPod.Formats.Imaging;
using CPod.Formats.Pod;
using CPod.Formats.Text;
using CPod.Formats.Tracks;

namespace CPod.App;

public sealed partial class MainForm : Form
{
	/// <summary>
	/// Rebuilds _visible, the list that the virtual ListView reads by index, so VirtualListSize
	/// must be set to its count whenever it changes.
	/// </summary>
	private void RefreshList()
	{
		if (_archive is null)
		{
			_visible = new List<PodEntry>();
			_list.VirtualListSize = 0;
			_list.Invalidate();
			RefreshContents();
			return;
		}

		IEnumerable<PodEntry> entries = _archive.Entries;

		// The filter is a trimmed, case-insensitive substring test on the path, so " tex " matches
		// "TEXTURES\a.bmp".
		string filter = _search.Text.Trim();
		if (filter.Length > 0)
			entries = entries.Where(e => e.Path.Contains(filter, StringComparison.OrdinalIgnoreCase));

		// In column 2, entries without a PodSlicePayload sort as long.MaxValue: last when
		// ascending, first when descending. Any other column value, such as -1, keeps the pod's
		// own order.
		entries = _sortColumn switch
		{
			0 => _sortDescending ? entries.OrderByDescending(e => e.Path) : entries.OrderBy(e => e.Path),
			1 => _sortDescending ? entries.OrderByDescending(e => e.Size) : entries.OrderBy(e => e.Size),
			2 => _sortDescending
				? entries.OrderByDescending(e => (e.Payload as PodSlicePayload)?.SourceOffset ?? long.MaxValue)
				: entries.OrderBy(e => (e.Payload as PodSlicePayload)?.SourceOffset ?? long.MaxValue),
			3 => _sortDescending ? entries.OrderByDescending(e => Path.GetExtension(e.Path)) : entries.OrderBy(e => Path.GetExtension(e.Path)),
			_ => entries
		};

		_visible = entries.ToList();
		_list.VirtualListSize = _visible.Count;
		_list.Invalidate();
		RefreshContents();
		UpdateUi();
	}

	/// <summary>
	/// A negative direction moves up and a positive one moves down; the scan steps by direction
	/// itself, so -1 and +1 cross one neighbour.
	/// </summary>
	private void MoveSelection(int direction)
	{
		if (_archive is null)
			return;

		// Sorted by any column the ordering shown is not where these entries
		// sit, so lift the view off the sort first.
		List<PodEntry> selected = SelectedEntries().ToList();
		if (selected.Count == 0)
			return;

		if (_sortColumn >= 0)
		{
			_sortColumn = -1;
			_sortDescending = false;
			RefreshList();
			SetStatus("Sorted view cleared — reordering acts on the pod's own order");
		}

		// Moving up handles the lowest index first and moving down the highest first, so the
		// leading entry moves before those behind it, which then skip it as part of movingGroup.
		// Entries no longer in the archive (index -1) are dropped.
		List<(PodEntry Entry, int Index)> ordered = selected
			.Select(e => (Entry: e, Index: _archive.Entries.IndexOf(e)))
			.Where(x => x.Index >= 0)
			.OrderBy(x => direction < 0 ? x.Index : -x.Index)
			.ToList();
		HashSet<PodEntry> inView = new(_visible);
		HashSet<PodEntry> movingGroup = new(selected);
		int moved = 0;
		foreach (var (entry, _) in ordered)
		{
			// Cross the nearest entry that is visible and not part of our own
			// selection.
			int from = _archive.Entries.IndexOf(entry);
			int destination = -1;
			// Entries hidden by the search filter and other selected entries are skipped; if no
			// visible, unselected entry lies that way, destination stays -1 and the entry is not
			// moved.
			for (int i = from + direction; i >= 0 && i < _archive.Entries.Count; i += direction)
			{
				PodEntry candidate = _archive.Entries[i];
				if (movingGroup.Contains(candidate) || !inView.Contains(candidate))
					continue;
				destination = i;
				break;
			}

			// Only moves that MoveTo accepts are counted, so a selection already at the edge
			// reports "Already at the top" or "Already at the bottom".
			if (destination >= 0 && _archive.MoveTo(entry, destination))
				moved++;
		}

		if (moved == 0)
		{
			SetStatus(direction < 0 ? "Already at the top" : "Already at the bottom");
			return;
		}

		// View indices change after a move, so the selection is rebuilt by finding each moved
		// entry in the new _visible.
		RefreshList();
		_list.SelectedIndices.Clear();
		foreach (PodEntry entry in selected)
		{
			int index = _visible.IndexOf(entry);
			if (index >= 0)
				_list.SelectedIndices.Add(index);
		}
		if (_list.SelectedIndices.Count > 0)
			_list.EnsureVisible(_list.SelectedIndices[0]);

		SetStatus($"Moved {moved} {(moved == 1 ? "entry" : "entries")} {(direction < 0 ? "up" : "down")} " +
				  "— save to write the new order");
	}

	/// <summary>
	/// Skips indices outside _visible, which can happen when SelectedIndices still holds positions
	/// from a longer list.
	/// </summary>
	private IEnumerable<PodEntry> SelectedEntries()
	{
		foreach (int index in _list.SelectedIndices)
			if (index >= 0 && index < _visible.Count)
				yield return _visible[index];
	}

	/// <summary>
	/// Only the first selected entry is previewed. The branch order matters: .cpt and audio come
	/// before the text sniff, and IsTextEntry excludes .act, .raw and .bin so that those reach
	/// their own viewers.
	/// </summary>
	private void UpdatePreview()
	{
		PodEntry? entry = SelectedEntries().FirstOrDefault();
		if (entry is null || _archive is null)
			return;

		string ext = Path.GetExtension(entry.Path).ToLowerInvariant();
		// Cleared first so a preview that throws cannot enlarge the previous entry's picture; each
		// Show method sets its own.
		_enlarge = null;

		try
		{
			if (ext == ".cpt")
			{
				ShowCockpit(entry);
			}
			else if (GameAudio.IsAudio(entry.Path))
			{
				ShowAudio(entry);
			}
			else if (IsTextEntry(entry, ext))
			{
				ShowText(entry);
			}
			else if (ext == ".act")
			{
				ShowPalette(entry);
			}
			else if (ext == ".raw")
			{
				ShowRaw(entry);
			}
			else if (ext == ".bin")
			{
				ShowModel(entry);
			}
			else
			{
				ShowImage(entry);
			}
		}
		catch (Exception ex)
		{
			// Any failure shows its message on the image tab instead of the previous preview, and
			// drops a previous model so the model keys no longer draw it.
			ShowModelSurface(false);
			_image.Image = null;
			_imageInfo.Text = $"Cannot preview: {ex.Message}";
			_tabs.SelectedIndex = 0;
		}
	}

	private bool IsTextEntry(PodEntry entry, string ext)
	{
		if (TextExtensions.Contains(ext))
			return true;

		// .act/.raw are palettes and indexed textures, not text.
		if (ext is ".act" or ".raw" or ".bin" or ".wav" or ".mp3" or ".ogg")
			return false;

		// Sniffing reads the whole entry, so only entries of 1 to 1,048,576 bytes are tried; a
		// read that throws counts as not text.
		if (_archive is null || entry.Size == 0 || entry.Size > 1024 * 1024)
			return false;

		try
		{
			byte[] bytes = _archive.Read(entry);
			// Bytes that a texture codec recognises are treated as an image even if they look
			// printable.
			if (TextureCodecs.Find(entry.Path, bytes) != null)
				return false;

			return LooksLikeText(bytes);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Checks at most the first 4096 bytes. Any zero byte rejects them; printable ASCII 32–126 plus
	/// tab, LF and CR count. The integer percentage must reach 95: 95 of 100 passes, 94 of 100
	/// fails, and an empty span fails.
	/// </summary>
	private static bool LooksLikeText(ReadOnlySpan<byte> bytes)
	{
		int sample = Math.Min(bytes.Length, 4096);
		int printable = 0;

		for (int i = 0; i < sample; i++)
		{
			byte b = bytes[i];

			if (b == 0)
				return false;

			if (b >= 32 && b < 127 || b is 9 or 10 or 13)
				printable++;
		}

		return sample > 0 && printable * 100 / sample >= 95;
	}

	private void ShowText(PodEntry entry)
	{
		byte[] bytes = _archive!.Read(entry);
		EditableText? edit = EditableText.TryOpen(bytes, out string? unsupported);

		// Cleared before _text.Text is assigned, so no entry counts as the one being edited while
		// the box is filled.
		_editEntry = null;
		_editText = null;
		// Without an editor the bytes are shown as Latin-1 with line ends made CRLF: "\n" becomes
		// "\r\n", and a source "\r\n" that turned into "\r\r\n" collapses back to "\r\n".
		_text.Text = edit?.Display ?? System.Text.Encoding.Latin1.GetString(bytes).Replace("\n", "\r\n").Replace("\r\r", "\r");
		_text.ReadOnly = edit is null;
		_editEntry = edit is null ? null : entry;
		_editText = edit;
		_editError = null;
		_textSummary = Summarise(entry, bytes);
		_textReadOnlyReason = edit is null ? unsupported : null;
		UpdateTextHeader();
		_text.SelectionStart = 0;
		_text.SelectionLength = 0;

		// Track files also put their art on the image pane, but the text tab stays selected.
		ShowTrackArt(entry, bytes);
		_tabs.SelectedIndex = 1;
	}

	// The Text tab carries the file's type summary too — its info strip has no
	// room to spare, and that is where everyone looks when asking "what is this".
	private void UpdateTextHeader()
	{
		// Precedence: a read-only reason first, then an edit recorded for this entry, then plain
		// editable.
		string info = _textReadOnlyReason is not null
			? $"Read-only: {_textReadOnlyReason}."
			: _editEntry is not null && TextEdits.ContainsKey(_editEntry)
				? "EDITED — kept in memory; File → Save writes it, right-click → Revert Text Edits undoes it."
				: "Editable — changes are kept in memory until File → Save.";

		_textHeader.Text = _textSummary is null ? info : $"{_textSummary.TrimEnd()}{Environment.NewLine}{info}";
	}

	/// <summary>
	/// Maps each edited entry to the payload it had before its first kept edit and the bytes read
	/// from that payload.
	/// </summary>
	private Dictionary<PodEntry, (IPayloadSource Original, byte[] Saved)> TextEdits
	{
		get
		{
			// Edits are archive bytes read from this session's files, so a
			// different archive has different ones and must not answer here.
			if (!ReferenceEquals(_textEditsArchive, _archive))
			{
				_textEdits.Clear();
				_textEditsArchive = _archive;
			}
			return _textEdits;
		}
	}

	// Keeps the edited text in memory rather than only on screen.
	private void KeepTextEdit()
	{
		PodEntry? entry = _editEntry;
		if (entry is null || _editText is null || _archive is null)
			return;

		// Encode returns null with a problem when the text cannot be stored; then nothing is
		// written and _editError holds the message.
		byte[]? bytes = _editText.Encode(_text.Text, out string? problem);
		if (bytes is null)
		{
			_editError = $"{entry.Path}: {problem}";
			SetStatus($"⚠ Not kept — {problem}. Remove it before saving.");

			return;
		}

		_editError = null;

		// The first kept edit remembers the bytes the entry held; keeping an edit
		// back to those exact bytes drops the edit rather than recording a change
		// of nothing.
		Dictionary<PodEntry, (IPayloadSource Original, byte[] Saved)> edits = TextEdits;
		if (!edits.TryGetValue(entry, out var record))
		{
			// Read before Replace below, so the recorded bytes are the entry's content before any
			// edit.
			record = (entry.Payload, _archive.Read(entry));
			edits[entry] = record;
		}

		if (bytes.AsSpan().SequenceEqual(record.Saved))
		{
			entry.Payload = record.Original;
			edits.Remove(entry);
		}
		else
		{
			// Only the payload changes; record.Original keeps the earlier source for
			// RevertTextEdits.
			_archive.Replace(entry, bytes);
		}

		_list.Invalidate();
		UpdateUi();
		UpdateTextHeader();
	}

	private ContextMenuStrip BuildTextContextMenu()
	{
		ContextMenuStrip menu = new();
		ToolStripMenuItem undo = Item("&Undo", Keys.None, (_, _) => _text.Undo());
		ToolStripMenuItem cut = Item("Cu&t", Keys.None, (_, _) => _text.Cut());
		ToolStripMenuItem copy = Item("&Copy", Keys.None, (_, _) => _text.Copy());
		ToolStripMenuItem paste = Item("&Paste", Keys.None, (_, _) => _text.Paste());
		ToolStripMenuItem delete = Item("&Delete", Keys.None, (_, _) => _text.SelectedText = "");
		ToolStripMenuItem selectAll = Item("Select &All", Keys.None, (_, _) => _text.SelectAll());
		ToolStripMenuItem revert = Item("Re&vert Text Edits", Keys.None, (_, _) => RevertTextEdits(_editEntry));
		undo.ShortcutKeyDisplayString = "Ctrl+Z";
		cut.ShortcutKeyDisplayString = "Ctrl+X";
		copy.ShortcutKeyDisplayString = "Ctrl+C";
		paste.ShortcutKeyDisplayString = "Ctrl+V";
		delete.ShortcutKeyDisplayString = "Del";
		selectAll.ShortcutKeyDisplayString = "Ctrl+A";

		menu.Items.AddRange(new ToolStripItem[]
		{
			undo, new ToolStripSeparator(), cut, copy, paste, delete,
			new ToolStripSeparator(), selectAll, new ToolStripSeparator(), revert
		});

		// Enabled states are worked out each time the menu opens, from the box's current read-only
		// flag, selection, undo state and clipboard.
		menu.Opening += (_, _) =>
		{
			bool editable = !_text.ReadOnly;
			bool hasSelection = _text.SelectionLength > 0;
			undo.Enabled = editable && _text.CanUndo;
			cut.Enabled = editable && hasSelection;
			copy.Enabled = hasSelection;
			paste.Enabled = editable && Clipboard.ContainsText();
			delete.Enabled = editable && hasSelection;
			selectAll.Enabled = _text.TextLength > 0;
			revert.Enabled = _editEntry is not null && TextEdits.ContainsKey(_editEntry);
		};

		return menu;
	}

	/// <summary>
	/// With no entry given, the first selected one is used; nothing happens unless TextEdits holds
	/// a record for it.
	/// </summary>
	private void RevertTextEdits(PodEntry? entry = null)
	{
		entry ??= SelectedEntries().FirstOrDefault();
		if (entry is null || !TextEdits.Remove(entry, out var edit))
			return;

		entry.Payload = edit.Original;
		_editError = null;
		_list.Invalidate();
		UpdateUi();
		// Reloads the preview so the text box shows the restored bytes instead of the edited ones.
		UpdatePreview();
		SetStatus($"Reverted {entry.Path} to its saved text");
	}

	// Insert and Delete belong to the box being typed in while one has focus,
	// not to the form's shortcuts.
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		bool typing = FocusedControl() is TextBoxBase
			&& keyData is Keys.Insert or Keys.Delete;

		// Returning false leaves the key unhandled here, so it reaches the focused text box.
		return typing ? false : base.ProcessCmdKey(ref msg, keyData);
	}

	/// <summary>
	/// For track files, resolves the logo and map images named in the track through the texture
	/// library and adds a rendered course map when the track has one. All pieces are laid side by
	/// side on the image tab; any failure goes to ClearTrackArt.
	/// </summary>
	private void ShowTrackArt(PodEntry entry, byte[] bytes)
	{
		if (!PodContents.IsTrackPath(entry.Path))
			return;

		try
		{
			SitFile track = SitFile.Parse(bytes);
			List<string> names = new[] { track.LogoBmp, track.MapBmp }
				.Where(n => !string.IsNullOrEmpty(n))
				.Select(n => n!)
				.ToList();
			List<Surface> parts = new();
			List<TextureLookup> lookups = new();
			if (names.Count > 0)
			{
				Dictionary<string, Surface> found = EnsureTextureLibrary().ResolveAll(names, out lookups, TextureLibrary.TrackArtFolders, false);
				// Keeps only the names that resolved, in logo-then-map order.
				parts.AddRange(names.Where(found.ContainsKey).Select(n => found[n]));
			}

			if (TrackMap.CanRender(track))
				parts.Add(TrackMap.Render(track, 560, 460, _settings.DarkMode ? TrackMap.Style.Dark : TrackMap.Style.Classic, 18, 5));

			if (parts.Count == 0)
			{
				ClearTrackArt(entry, names.Count == 0
					? "the track names no logo or map, and has no course to plot"
					: $"{string.Join(" and ", names)} not in this pod or any installed pod");
				return;
			}

			ShowModelSurface(false);
			Surface composed = SurfaceLayout.SideBySide(parts, SurfaceLayout.PreviewBackdrop, 8);
			// Enlarging shows the same composed surface, not a downscaled copy.
			_enlarge = () => composed;
			_image.Image = SurfaceBitmap.ToBitmap(composed);

			string course;
			if (!TrackMap.CanRender(track))
			{
				course = "no course";
			}
			else
			{
				string? warning = track.CheckpointWarning(_settings.CheckRetailLimits);
				course = $"{track.CourseSegments} segments  •  {track.CheckpointCount} checkpoints"
						 + (warning is null ? "" : $"\n⚠ {warning}");
			}

			// The hint depends on GameDirectory: without one, installed pods could not be
			// searched.
			List<string> missing = lookups.Where(l => !l.Found).Select(l => l.Name).ToList();
			string notFound = missing.Count == 0
				? ""
				: $"\nnot found: {string.Join(", ", missing)}" + (GameDirectory() is null
					? " — set Game → Locate MTM2 Folder to search the installed pods"
					: " — not in this pod or any installed pod");
			_imageInfo.Text = $"{entry.Path} — {track.TrackName?.Trim()}  •  {course}{notFound}";
		}
		catch (Exception ex)
		{
			ClearTrackArt(entry, ex.Message);
		}
	}

	private void ClearTrackArt(PodEntry entry, string why)
	{
		ShowModelSurface(false);
		_image.Image = null;
		_imageInfo.Text = $"{entry.Path}\nNo track art shown — {why}.";
	}

	/// <summary>
	/// Builds a boxed summary for truck entries, found by path or by content, and for track
	/// entries, found by path only. It returns null for other files or when parsing throws, so the
	/// header then shows just the edit status. Names are left-aligned in 16 characters.
	/// </summary>
	private string? Summarise(PodEntry entry, byte[] bytes)
	{
		try
		{
			IEnumerable<(string Name, string Value)>? rows = null;
			string title = "";
			string footer = "";
			if (PodContents.IsTruckPath(entry.Path) || TrkFile.IsTrk(bytes))
			{
				TrkFile truck = TrkFile.Parse(bytes);
				rows = truck.Summary();
				title = PodContents.IsDisabledPath(entry.Path) ? "TRUCK DEFINITION (disabled)" : "TRUCK DEFINITION";
				List<string> assets = truck.ReferencedAssets().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
				if (assets.Count > 0)
					footer = $"  Referenced assets ({assets.Count}): {string.Join(", ", assets)}";
			}
			else if (PodContents.IsTrackPath(entry.Path))
			{
				rows = SitFile.Parse(bytes).Summary();
				title = PodContents.IsDisabledPath(entry.Path) ? "TRACK (disabled)" : "TRACK";
				footer = VersionSummary(entry);
			}

			if (rows is null)
				return null;

			System.Text.StringBuilder builder = new();
			builder.AppendLine($"── {title} ────────────────────────────────────────────");
			foreach (var (name, value) in rows)
				builder.AppendLine($"  {name,-16} {value}");

			if (footer.Length > 0)
				builder.AppendLine(footer);

			builder.AppendLine("──────────────────────────────────────────────────────");
			return builder.ToString();
		}
		catch
		{
			return null;
		}
	}

	private void ShowImage(PodEntry entry)
	{
		ShowModelSurface(false);
		_enlarge = () => DecodeEntryToSurface(entry);

		// Cached bitmaps are keyed by path and size; the info text is kept in the bitmap's Tag and
		// restored on a hit.
		string cacheKey = $"{entry.Path}|{entry.Size}";
		if (_previews.TryGet(cacheKey, out Bitmap? cached))
		{
			_image.Image = cached;
			_imageInfo.Text = cached!.Tag as string;
			_tabs.SelectedIndex = 0;
			return;
		}

		byte[] bytes = _archive!.Read(entry);
		// A PNG under DATA\ is first tried as a height map; InvalidDataException means it is not
		// one, and it falls through to the texture codecs.
		if (entry.Path.StartsWith("DATA\\", StringComparison.OrdinalIgnoreCase)
			&& entry.Path.EndsWith(".PNG", StringComparison.OrdinalIgnoreCase))
		{
			HeightMap? heights = null;
			try { heights = HeightMap.FromPng(bytes); } catch (InvalidDataException) { }

			if (heights != null)
			{
				ShowHeightMap(entry, heights);
				return;
			}
		}

		ITextureCodec? codec = TextureCodecs.Find(entry.Path, bytes);

		if (codec is null)
		{
			_image.Image = null;
			_imageInfo.Text = $"{entry.Path} — no preview available ({entry.Size:N0} bytes)";
			_tabs.SelectedIndex = 0;
			return;
		}

		System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
		string? qualityWarning = null;
		// BMP files go through BmpCodec directly so that its quality warning can be shown.
		Surface surface = BmpCodec.IsBmp(bytes)
			? BmpCodec.Decode(bytes, out qualityWarning)
			: codec.Decode(bytes);

		// Downscaled to fit 1600x1200 for display, while the info line reports the full decoded
		// size and the timing includes decode, scaling and conversion.
		Surface scaled = SurfaceBitmap.Downscale(surface, 1600, 1200);
		Bitmap bitmap = SurfaceBitmap.ToBitmap(scaled);
		stopwatch.Stop();

		_previews.Add(cacheKey, bitmap);

		_image.Image = bitmap;
		_imageInfo.Text = $"{entry.Path}\n{surface.Width}x{surface.Height} {surface.Format}  •  {codec.Name}  •  {entry.Size:N0} bytes  •  decoded in {stopwatch.Elapsed.TotalMilliseconds:N1} ms"
						  + (qualityWarning is null ? "" : $"\n⚠ {qualityWarning}");
		// Kept with the cached picture, which shows it again when the entry is selected later.
		bitmap.Tag = _imageInfo.Text;
		_tabs.SelectedIndex = 0;
	}

	private void ShowRaw(PodEntry entry)
	{
		ShowModelSurface(false);
		_enlarge = () => DecodeEntryToSurface(entry);

		byte[] bytes = _archive!.Read(entry);
		// Height maps are tried first; otherwise the bytes are read as a square indexed image.
		HeightMap? heights = HeightMap.TryFromRaw(entry.Path, bytes);
		if (heights is not null)
		{
			ShowHeightMap(entry, heights);
			return;
		}

		int dimension = RawActCodec.InferDimension(bytes.Length);
		if (dimension < 0)
		{
			_image.Image = null;
			_imageInfo.Text = $"{entry.Path} — {bytes.Length:N0} bytes is not a perfect square, " +
							  "so the dimensions can't be determined.";
			_tabs.SelectedIndex = 0;
			return;
		}

		// Uses the matching palette when one is found, otherwise a grayscale ramp.
		ActPalette palette = FindPaletteFor(entry) ?? Grayscale();
		Bitmap bitmap = SurfaceBitmap.ToBitmap(SurfaceBitmap.Downscale(RawActCodec.Decode(bytes, palette), 1600, 1200));
		_image.Image = bitmap;
		_imageInfo.Text = $"{entry.Path}\n{dimension}x{dimension} indexed  •  {bytes.Length:N0} bytes  •  " +
						  $"palette: {PaletteSourceLabel(entry)}";
		_tabs.SelectedIndex = 0;
	}

	private void ShowHeightMap(PodEntry entry, HeightMap heights)
	{
		// When WorldV6Check supplies a scale, both the preview and the enlarged view use the
		// rescaled heights.
		if (WorldV6Check.ScaleFor(_archive!, entry.Path) is { } scale)
			heights = heights.WithScale(scale.Step, scale.Base);

		ShowModelSurface(false);
		_enlarge = () => heights.ToSurface();
		_image.Image = SurfaceBitmap.ToBitmap(SurfaceBitmap.Downscale(heights.ToSurface(), 1600, 1200));
		_imageInfo.Text = $"{entry.Path}\n{heights.Describe()}  •  {entry.Size:N0} bytes";
		_tabs.SelectedIndex = 0;
	}
}
