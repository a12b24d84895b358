/*
 * Builds the main window of a pod-archive editor and wires its menus, its list's right-click menu,
 * list search and the list's default action on a selection. The constructor stores the settings,
 * sizes the window, builds the body, status bar and menu bar, then hooks drag-and-drop, closing
 * and model interaction before theming and refreshing the UI. Menu items are plain handlers that
 * call the form's operations, several of them async for long work. The list context menu is built
 * once; its Opening handler hides or shows items from the current selection, reading and parsing a
 * track's data when needed to offer conversions. FindNext and the context menu both treat a row
 * index in _list as an index into _visible, so the two must stay in step.
 */
using System.ComponentModel;
using System.Diagnostics;
using CPod.App.Gl;
using CPod.Formats.Audio;
using CPod.Formats.Cockpit;
using CPod.Formats.Pod;
using CPod.Formats.Models;
using CPod.Formats.Imaging;
using CPod.Formats.Text;
using CPod.Formats.Tracks;

namespace CPod.App;

public sealed partial class MainForm : Form
{
    private readonly AppSettings _settings;
    private PodArchive _archive;
    private bool _contentsStripSized;
    private AnalysisView? _analysis;
    private CancellationTokenSource? _operation;
    private readonly PreviewCache _previews = new(24);
    /// <summary>
    /// Entries currently shown in the list, in row order; FindNext and the search status use a
    /// ListView row index directly as an index here.
    /// </summary>
    private List<PodEntry> _visible = new();
    private readonly SplitContainer _leftSplit = new();
    private readonly ListView _contents = new();
    private readonly TabControl _mainTabs = new();
    private readonly ListView _list = new();
    private readonly TextBox _search = new();
    private readonly SplitContainer _split = new();
    private readonly TabControl _tabs = new();
    private readonly PictureBox _image = new();
    private readonly TextBox _text = new();
    private readonly Label _textHeader = new();
    private readonly Label _imageInfo = new();
    private string _modelNote = "";
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _statusText = new();
    private readonly ToolStripProgressBar _progress = new();
    private readonly ToolStripStatusLabel _capacity = new();
    private readonly ToolStripButton _cancelButton = new();
    /// <summary>
    /// Starts at -1, which is outside every column index.
    /// </summary>
    private int _sortColumn = -1;
    private bool _sortDescending;
    /// <summary>
    /// Together with the following fields, this holds the Text tab's state for one entry at a time.
    /// </summary>
    private PodEntry _editEntry;          // the entry the Text tab is showing
    private EditableText _editText;       // its parsed, editable form
    private string _textSummary;
    private string _textReadOnlyReason;   // set when the entry is shown read-only
    private string _editError;          // why the box cannot be edited, if it cannot

    // Edits made in the Text tab.
    private readonly Dictionary<PodEntry, (IPayloadSource Original, byte[] Saved)> _textEdits = new();
    private PodArchive _textEditsArchive;

    private readonly ModelRenderer _renderer = new();
    private readonly GlModelControl _gl = new();
    /// <summary>
    /// Starting rotation of the model view, which dragging changes per the controls hint.
    /// </summary>
    private double _yaw = 35, _pitch = 22;
    private ModelDrawMode _drawMode = ModelDrawMode.Textured;
    private BinModel _model;
    private Dictionary<string, Surface> _modelTextures;
    private bool _drawVertices;
    private ToolStripMenuItem _drawVertsItem;
    private int _keyframeIndex;
    private bool _keyframePlaying;
    private System.Windows.Forms.Timer _keyframeTimer;
    private string _keyframeBanner = "";
    private double _keyframeSecondsPerFrame;
    private readonly List<BinModel> _keyframeModels = new();
    private readonly List<Dictionary<string, Surface>> _keyframeTextures = new();
    private readonly List<string> _keyframeNames = new();
    private Rectangle _softButtonBounds = Rectangle.Empty;
    private CptLayout _cockpitLayout;
    /// <summary>
    /// Shown with a loaded model; the cockpit hint below adds E for the driver's eye and offers
    /// parts rather than the texture list.
    /// </summary>
    private const string ModelControlsHint = "Drag to rotate   •   T textured   •   F flat   •   W wireframe   •   V vertices   •   right-click for the texture list";
    private const string CockpitControlsHint = "Drag to rotate   •   E driver's eye   •   T textured   •   F flat   •   W wireframe   •   right-click for the parts";
    private CockpitAssembly _cockpit;
    private string _cockpitBanner = "";
    private bool _eyeView;
    private double _orbitYaw, _orbitPitch;
    private string _modelInfo = "";
    private List<TextureLookup> _textureDetails = new();
    private TextureLibrary _textureLibrary;
    private readonly Stopwatch _frameClock = new();
    private double _frameMs;
    private int _frameCount;
    /// <summary>
    /// Kept as fields so the context menu's Opening handler can change their visibility on each
    /// right click.
    /// </summary>
    private ToolStripMenuItem _ctxListen, _ctxStop, _ctxOpenText, _ctxSaveImage, _ctxSaveRaw, _ctxTextures,
        _ctxFrames, _ctxRaceType, _ctxOpenDefault, _ctxSmallTires, _ctxBigTires, _ctxVersion;

    /// <summary>
    /// A non-null player is what makes Stop Playing appear in the list's context menu.
    /// </summary>
    private System.Media.SoundPlayer _soundPlayer;
    private MemoryStream _soundStream;
    private (string Key, DecodedAudio Audio)? _decoded;
    private readonly object _decodedLock = new();
    private Func<Surface> _enlarge;

    public MainForm(AppSettings settings)
    {
        _settings = settings;
        Text = AppName;
        Icon = LoadAppIcon();
        Width = settings.WindowWidth;
        Height = settings.WindowHeight;
        StartPosition = FormStartPosition.CenterScreen;
        AllowDrop = true;
        if (settings.WindowMaximized) WindowState = FormWindowState.Maximized;

        BuildBody();
        BuildStatusBar();
        BuildMenu();

        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;
        FormClosing += OnFormClosing;
        WireModelInteraction();
        ApplyTheme();
        UpdateUi();
        // Reading Handle forces the OpenGL control's window handle to be created at load, so
        // Available and Renderer can be checked and the renderer reported at once.
        Load += delegate { _ = _gl.Handle; if (_gl.Available) SetStatus("OpenGL: " + _gl.Renderer); };
    }

    // ------------------------------------------------------------------ menus

    private void BuildMenu()
    {
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add(Item("&New", Keys.Control | Keys.N, delegate { NewArchive(); }));
        file.DropDownItems.Add(Item("&Open…", Keys.Control | Keys.O, delegate { OpenArchive(); }));
        // Async delegates run as async void event handlers, so the menu click returns while saving
        // continues.
        file.DropDownItems.Add(Item("&Save", Keys.Control | Keys.S, async delegate { await SaveAsync(null); }));
        file.DropDownItems.Add(Item("Save &As…", Keys.None, async delegate { await SaveAsAsync(); }));
        var keepBackup = new ToolStripMenuItem("&Keep .bak Backup on Save") { CheckOnClick = true };
        // Each click writes the new choice to settings and saves them straight away.
        keepBackup.Click += delegate { _settings.KeepBackupOnSave = keepBackup.Checked; _settings.Save(); };
        // The check mark is re-read from settings every time File opens rather than kept only in
        // the menu item.
        file.DropDownOpening += delegate { keepBackup.Checked = _settings.KeepBackupOnSave; };
        file.DropDownItems.Add(keepBackup);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("&Reopen (discard changes)", Keys.None, async delegate { await ReopenAsync(); }));
        file.DropDownItems.Add(Item("Save &List As…", Keys.None, SaveListAs));
        file.DropDownItems.Add(new ToolStripSeparator());
        var recent = new ToolStripMenuItem("&Recent");
        // Rebuilds Recent from scratch: one item per path in settings, each loading its own path;
        // Recent is disabled when the list is empty.
        void FillRecent()
        {
            recent.DropDownItems.Clear();
            foreach (var path in _settings.RecentFiles)
            {
                // Each item's handler is bound to this one path, so clicking an item loads the
                // path it shows.
                var target = path;
                recent.DropDownItems.Add(Item(target, Keys.None, delegate { LoadArchive(target); }));
            }
            recent.Enabled = recent.DropDownItems.Count > 0;
        }
        file.DropDownOpening += delegate { FillRecent(); };
        // Filled once now as well, so Recent is correct before File is first opened.
        FillRecent();
        file.DropDownItems.Add(recent);
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("E&xit", Keys.None, delegate { Close(); }));

        var edit = new ToolStripMenuItem("&Edit");
        edit.DropDownItems.Add(Item("&Add Files…", Keys.Insert, delegate { AddFiles(); }));
        edit.DropDownItems.Add(Item("&Extract…", Keys.Control | Keys.E, async delegate { await ExtractSelectedAsync(); }));
        edit.DropDownItems.Add(Item("Extract &All…", Keys.None, async delegate { await ExtractAllAsync(); }));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Item("&Rename…", Keys.F2, delegate { RenameSelected(); }));
        edit.DropDownItems.Add(Item("&Delete", Keys.Delete, delegate { DeleteSelected(); }));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Hint(Item("Move &Up", Keys.Alt | Keys.Up, delegate { MoveSelection(-1); })));
        edit.DropDownItems.Add(Hint(Item("Move Do&wn", Keys.Alt | Keys.Down, delegate { MoveSelection(+1); })));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Item("Edit &Comment…", Keys.None, delegate { EditComment(); }));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Item("Pre&ferences…", Keys.Control | Keys.P, delegate { ShowSettings(); }));

        var view = new ToolStripMenuItem("&View");
        // Checked is set in the initializer before the handler is attached, so building the menu
        // does not run ApplyTheme.
        var dark = new ToolStripMenuItem("&Dark Mode") { CheckOnClick = true, Checked = _settings.DarkMode };
        dark.CheckedChanged += delegate
        {
            _settings.DarkMode = dark.Checked;
            ApplyTheme();
        };
        view.DropDownItems.Add(dark);
        view.DropDownItems.Add(Item("&Enlarge Preview", Keys.F11, delegate { ShowEnlarged(); }));
        _drawVertsItem = new ToolStripMenuItem("Show Model &Vertices") { CheckOnClick = true };
        _drawVertsItem.CheckedChanged += delegate
        {
            _drawVertices = _drawVertsItem.Checked;
            // The GL control is invalidated and the model re-rendered so the vertex toggle shows
            // at once.
            _gl.Invalidate();
            RenderModel();
        };
        view.DropDownItems.Add(_drawVertsItem);
        view.DropDownItems.Add(new ToolStripSeparator());
        view.DropDownItems.Add(Item("&Find…", Keys.Control | Keys.F, delegate { _search.Focus(); _search.SelectAll(); }));
        view.DropDownItems.Add(Item("Find &Next", Keys.F3, delegate { FindNext(); }));
        // F5 also turns off _settings.FloppySpeed before rebuilding the list.
        view.DropDownItems.Add(Item("&Refresh", Keys.F5, delegate { _settings.FloppySpeed = false; RefreshList(); SetStatus("Updated."); }));

        var tools = new ToolStripMenuItem("&Tools");
        tools.DropDownItems.Add(Item("&Batch Convert…", Keys.Control | Keys.B, delegate { BatchConvert(); }));
        tools.DropDownItems.Add(new ToolStripSeparator());
        tools.DropDownItems.Add(Item("&PodZip — stock file reduction…", Keys.Control | Keys.Shift | Keys.P, delegate { ShowPodZip(); }));
        tools.DropDownItems.Add(new ToolStripSeparator());
        tools.DropDownItems.Add(Item("&Windows Integration…", Keys.None, delegate { ShowIntegration(); }));

        var game = new ToolStripMenuItem("&Game");
        game.DropDownItems.Add(Item("&Load Order (POD.INI)…", Keys.Control | Keys.L, delegate { ShowPodIni(); }));
        game.DropDownItems.Add(new ToolStripSeparator());
        game.DropDownItems.Add(Item("Locate MTM2 &Folder…", Keys.None, delegate { LocateGameFolder(); }));

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("&Keyboard Shortcuts…", Keys.F1, delegate { ShowShortcuts(); }));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(Item("&About", Keys.None, delegate { ShowAbout(); }));

        var menu = new MenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { file, edit, view, tools, game, help });
        // Setting MainMenuStrip is what lets the form route the menu's shortcut keys, such as
        // Ctrl+O and Alt+Up.
        MainMenuStrip = menu;
        Controls.Add(menu);
    }

    /// <summary>
    /// Gives the same tooltip to the Move items in both the Edit menu and the list's context menu.
    /// </summary>
    private static ToolStripMenuItem Hint(ToolStripMenuItem item)
    {
        item.ToolTipText =
            "Moves the selected entries within the pod's own order — what the game reads.\n\n" +
            "Sorting by a column is cleared first, since that order is what you are editing.\n" +
            "Under a filter, an entry moves to the nearest visible neighbour rather than one\n" +
            "strict position, so the move is always something you can see.\n\n" +
            "Nothing is written until you save.";
        return item;
    }

    /// <summary>
    /// Only changes the shortcut text shown; the item gets no ShortcutKeys, so the keys themselves
    /// act through the Edit menu's items.
    /// </summary>
    private static ToolStripMenuItem WithKey(ToolStripMenuItem item, string keys)
    {
        item.ShortcutKeyDisplayString = keys;
        item.ShowShortcutKeys = true;
        return item;
    }


    private static ToolStripMenuItem Item(string text, Keys shortcut, EventHandler handler)
    {
        var item = new ToolStripMenuItem(text);
        // Keys.None leaves the item with no shortcut at all.
        if (shortcut != Keys.None) item.ShortcutKeys = shortcut;
        item.Click += handler;
        return item;
    }

    /// <summary>
    /// The list's own context menu, right mouse button. Built up front; on opening, only the
    /// entries that apply to the selection are shown.
    /// </summary>
    private ContextMenuStrip BuildListContextMenu()
    {
        // ShowItemToolTips lets the Move items show their Hint tooltip in this menu.
        var menu = new ContextMenuStrip { ShowItemToolTips = true };
        _ctxListen        = Item("&Listen", Keys.None, delegate { ListenToSelection(); });
        _ctxStop          = Item("&Stop Playing", Keys.None, delegate { StopSound(); SetStatus("Stopped"); });
        _ctxOpenText      = Item("&Open in Text Editor", Keys.None, delegate { OpenInTextEditor(); });
        _ctxSaveImage     = Item("Save &Image As…", Keys.None, delegate { SaveSelectionAsImage(); });
        _ctxSaveRaw       = Item("Save as &RAW + ACT…", Keys.None, delegate { SaveSelectionAsRaw(); });
        _ctxTextures      = Item("&Textures…", Keys.None, delegate { ShowTextureList(); });
        _ctxFrames        = Item("Animation &Frames…", Keys.None, delegate { ShowFrameList(); });
        _ctxOpenDefault   = Item("Open in Default &App", Keys.None, delegate { OpenInDefaultApp(); });
        _ctxVersion       = Item("Check &Version Record…", Keys.None, delegate { CheckVersionRecord(); });
        _ctxSmallTires    = Item("Convert to Small Tires [&ST]", Keys.None, delegate { ConvertTires(true, null); });
        _ctxBigTires      = Item("Convert Back to &Big Tires", Keys.None, delegate { ConvertTires(false, null); });
        _ctxRaceType      = new ToolStripMenuItem("Convert Race &Type");
        // Kept local because only the Opening handler below needs to reach it.
        var revertText    = Item("Re&vert Text Edits", Keys.None, delegate { RevertTextEdits(null); });
        menu.Items.AddRange(new ToolStripItem[]
        {
            Item("&Extract…", Keys.None, async delegate { await ExtractSelectedAsync(); }),
            new ToolStripSeparator(),
            _ctxListen, _ctxStop, _ctxOpenText, revertText, _ctxSaveImage, _ctxSaveRaw, _ctxTextures, _ctxFrames, _ctxRaceType, _ctxSmallTires, _ctxBigTires, _ctxVersion, _ctxOpenDefault,
            new ToolStripSeparator(),
            Item("Re&name…", Keys.None, delegate { RenameSelected(); }),
            Item("&Delete", Keys.None, delegate { DeleteSelected(); }),
            new ToolStripSeparator(),
            Hint(WithKey(Item("Move &Up", Keys.None, delegate { MoveSelection(-1); }), "Alt+Up")),
            Hint(WithKey(Item("Move Do&wn", Keys.None, delegate { MoveSelection(+1); }), "Alt+Down")),
            new ToolStripSeparator(),
            Item("&Copy File", Keys.None, delegate { CopySelectedFiles(); }),
            Item("Copy &Path", Keys.None, delegate { CopySelectedPaths(); }),
        });
        menu.Opening += delegate(object _, CancelEventArgs e)
        {
            // Every visibility rule below looks at the first selected entry and at whether exactly
            // one entry is selected.
            var selected = SelectedEntries().ToList();
            // Cancelling stops the menu from opening at all when nothing is selected.
            if (selected.Count == 0) { e.Cancel = true; return; }
            var first = selected[0];
            var extension = Path.GetExtension(first.Path).ToLowerInvariant();
            bool single = selected.Count == 1;
            _ctxListen.Visible    = single && Formats.Audio.GameAudio.IsAudio(first.Path);
            _ctxStop.Visible      = _soundPlayer is not null;
            _ctxOpenText.Visible  = single && IsTextEntry(first, extension);
            revertText.Visible    = single && TextEdits.ContainsKey(first);
            // Save Image is offered for .bmp, .raw, .png, .tga and .act; Save as RAW + ACT only
            // for .bmp, .png and .tga that are not height maps.
            _ctxSaveImage.Visible = single && (extension == ".bmp" || extension == ".raw" || extension == ".png" || extension == ".tga" || extension == ".act");
            _ctxSaveRaw.Visible   = single && (extension == ".bmp" || extension == ".png" || extension == ".tga") && !IsHeightMapEntry(first);
            bool isModel = single && extension == ".bin";
            // A .bin that is a keyframe control shows Animation Frames instead of Textures.
            bool keyframes = isModel && IsKeyframeControl(first);
            _ctxTextures.Visible  = isModel && !keyframes;
            _ctxFrames.Visible    = keyframes;
            _ctxOpenDefault.Visible = single;

            SitFile sit = null;
            if (single && Formats.Tracks.PodContents.IsTrackPath(first.Path))
                try { sit = Formats.Tracks.SitFile.Parse(_archive.Read(first)); } catch { }
            // Conversion also needs a non-negative RaceTypeLabelIndex, so a parsed track without
            // one offers no conversion.
            bool canConvert = sit is not null && sit.RaceTypeLabelIndex >= 0;
            // The tire items are mutually exclusive: a small-tire track offers only the way back
            // to big tires, and the reverse.
            _ctxSmallTires.Visible = canConvert && !sit.IsSmallTires;
            _ctxBigTires.Visible   = canConvert &&  sit.IsSmallTires;
            _ctxRaceType.Visible   = canConvert;
            // Check Version Record depends only on the path, so it shows even when the track could
            // not be parsed.
            _ctxVersion.Visible = single && Formats.Tracks.PodContents.IsTrackPath(first.Path);
            // Cleared on every opening so race types from an earlier right click never linger.
            _ctxRaceType.DropDownItems.Clear();
            if (canConvert)
            {
                // The entry is captured now, so a race-type item acts on the entry selected when
                // the menu opened, even if the selection changes later.
                var target = first;
                // The current race type is left out; a Circuit track, for example, is offered
                // Drag, Rally and Rumble.
                foreach (var type in new[] { Formats.Tracks.RaceType.Drag, Formats.Tracks.RaceType.Circuit,
                                             Formats.Tracks.RaceType.Rally, Formats.Tracks.RaceType.Rumble })
                    if (type != sit.RaceType)
                    {
                        var captured = type;
                        _ctxRaceType.DropDownItems.Add(Item(type.ToString(), Keys.None, delegate { ConvertRaceType(captured, target); }));
                    }
            }
        };
        return menu;
    }

    /// <summary>
    /// Selects the next entry whose path contains the search text, wrapping around the list.
    /// </summary>
    private void FindNext()
    {
        var query = _search.Text.Trim();
        // An empty or all-blank query only moves focus to the search box.
        if (query.Length == 0) { _search.Focus(); return; }
        if (_visible.Count == 0) { SetStatus("Nothing matches"); return; }

        // Continue from the current selection so repeating the find steps through the matches.
        int current = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
        // Steps 1 to Count visit every row once, ending on the current row itself, so a lone match
        // that is already selected is found again rather than reported missing.
        for (int step = 1; step <= _visible.Count; step++)
        {
            // With 5 rows and row 3 selected, the candidates are 4, 0, 1, 2, then 3.
            int candidate = (current + step + _visible.Count) % _visible.Count;
            if (_visible[candidate].Path.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                _list.SelectedIndices.Clear();
                _list.SelectedIndices.Add(candidate);
                _list.EnsureVisible(candidate);
                _list.Focus();
                // Shows the 1-based row position, e.g. a match in row 0 of 120 reads "(1 of 120)".
                SetStatus($"{_visible[candidate].Path}  ({candidate + 1} of {_visible.Count:N0})");
                return;
            }
        }
        SetStatus("No entry matches \"" + query + "\"");
    }

    /// <summary>
    /// A right click over an unselected row selects it first — matching the list itself, and
    /// otherwise the menu would act on whatever happened to be selected before.
    /// </summary>
    private void OnListMouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var hit = _list.HitTest(e.Location);
        // A click on empty space changes nothing, so the menu still opens on the existing
        // selection.
        if (hit.Item is null) return;
        // A row that is already selected leaves a multi-selection intact, so the menu then acts on
        // all selected rows.
        if (!hit.Item.Selected) { _list.SelectedIndices.Clear(); _list.SelectedIndices.Add(hit.Item.Index); }
    }

    /// <summary>
    /// Does the thing a selection does without reaching for a menu: listens to audio, opens a
    /// text entry in the editor, or otherwise updates the preview.
    /// </summary>
    private void DefaultActionForSelection()
    {
        // Only the first selected entry decides the action.
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null) return;
        var extension = Path.GetExtension(entry.Path).ToLowerInvariant();
        // Audio is tested before text, so an entry that counts as audio is played rather than
        // opened in the editor.
        if (Formats.Audio.GameAudio.IsAudio(entry.Path)) { ListenToSelection(); return; }
        if (IsTextEntry(entry, extension)) { OpenInTextEditor(); return; }
        UpdatePreview();
    }
}
