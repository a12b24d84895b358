/*
 * Drives the CPod desktop app end to end through AppHost. Each test writes a pod of hand-built
 * entries into a TempDir, opens the app on it, selects entries and clicks menus and dialogs. It
 * then checks the status text, the dialogs' controls, or the pod reopened with PodArchive after a
 * save. The helpers above the tests build those entries as bytes: an 8x8 Bgr24 picture and its
 * BMP, MRGL model streams with one triangle per texture, and a keyframe control model. Tests reach
 * controls inside app.Run or inside actions handed to AppHost, and they wait on status text before
 * checking the results of background work.
 */
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CPod.App;
using CPod.Formats.Imaging;
using CPod.Formats.Models;
using CPod.Formats.Pod;
using CPod.Formats.Tracks;
using Xunit;

namespace CPod.Tests;

/// <summary>
/// xUnit never runs tests of one collection in parallel, so these tests run one after another with
/// any other class marked App.
/// </summary>
[Collection("App")]
public class AppToolsTests
{
    /// <summary>
    /// Situation-file text as CRLF lines; both race-type tests store it as WORLD\MUDPIT.SIT, and
    /// the conversion test expects it to parse back with RaceType.Rally.
    /// </summary>
    private const string Sit = "mudlvl\r\nRace Track Name\r\nMud Pit\r\nTrack Race Type\r\n2\r\n";

    /// <summary>
    /// Encoding.ASCII turns any character outside ASCII into '?', so these helpers suit only plain
    /// ASCII content.
    /// </summary>
    private static byte[] Text(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>An 8x8 picture in four colours.</summary>
    private static Surface Picture()
    {
        // Three bytes per pixel with no row padding: 8 × 8 × 3 = 192 bytes.
        var pixels = new byte[8 * 8 * 3];
        // Pixel i gets blue (i % 4) × 60 and green (i / 16) × 70, with red fixed at 200, in B, G,
        // R byte order; pixel 21, for example, is blue 60, green 70, red 200. Green changes every
        // 16 pixels, that is every two rows, and no value passes 210, so the byte casts never
        // wrap.
        for (int i = 0; i < 64; i++) (pixels[i * 3], pixels[i * 3 + 1], pixels[i * 3 + 2]) = ((byte)(i % 4 * 60), (byte)(i / 16 * 70), 200);
        return new Surface(8, 8, SurfaceFormat.Bgr24, pixels);
    }

    /// <summary>
    /// Tests compare pixels decoded from converted files with a fresh Picture(), so each format
    /// they round-trip must give back these exact bytes.
    /// </summary>
    private static byte[] Bmp() => BmpCodec.Encode(Picture());

    /// <summary>
    /// PadRight fills with NULs up to 16 characters but never shortens, so a name over 16
    /// characters would overrun its fixed slot.
    /// </summary>
    private static byte[] Name(string name) => Encoding.ASCII.GetBytes(name.PadRight(16, '\0'));

    /// <summary>A triangle per texture: VLIST, then TEXTURE and FACET_TMAP for each, then EOL.</summary>
    private static byte[] Model(params string[] textures)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // After the opcode come 0 and 3, then nine ints giving the three points that the facets
        // below index as 0, 1 and 2.
        foreach (int v in new[] { (int)MrglOp.Vlist, 0, 3, 0, 0, 0, 100, 0, 0, 0, 100, 0 }) w.Write(v);
        foreach (var texture in textures)
        {
            // Each texture name sits in its own 16-byte slot, so Model("WALL", "ROOF") yields two
            // separate references, and renaming one leaves the other in place.
            w.Write((int)MrglOp.Texture); w.Write(0); w.Write(Name(texture));
            w.Write((int)MrglOp.FacetTmap); w.Write(3); w.Write(new byte[16]);
            // Three (index, 0, 0) triples that refer to points 0, 1 and 2 of the VLIST.
            for (int i = 0; i < 3; i++) { w.Write(i); w.Write(0); w.Write(0); }
        }
        // The trailing zero int is the EOL that closes the stream.
        w.Write(0);
        return stream.ToArray();
    }

    /// <summary>A control model: one KEYFRAME record naming its frames, then EOL.</summary>
    private static byte[] Keyframes(params string[] frames)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // The header carries the frame count passed in, not the number of filled slots.
        foreach (int v in new[] { (int)MrglOp.KeyFrame, 0, frames.Length, 6554, 0, 0 }) w.Write(v);
        // Always 20 slots of 16 bytes, 320 bytes in all; frames past the twentieth are dropped and
        // unused slots are NUL padding. With 18 frames, slots 18 and 19 stay padding.
        for (int i = 0; i < 20; i++) w.Write(Name(i < frames.Length ? frames[i] : ""));
        w.Write(0);
        return stream.ToArray();
    }

    [Fact]
    public void ModelWalkReadsEveryKeyframeSlotAndKeepsABrokenBranchIncomplete()
    {
        // F1.BIN to F18.BIN; expecting exactly these 18 back, in order, shows that the parser
        // keeps the used slots and leaves the two padded ones out.
        string[] frames = Enumerable.Range(1, 18).Select(i => $"F{i}.BIN").ToArray();
        Assert.Equal(frames, BinModel.Parse(Keyframes(frames)).Keyframe!.Frames);

        // MRGL_ORDER with one branch to EOL and one to an opcode outside the known range.
        int[] order = [(int)MrglOp.Order, 0, 0, 0, 0, 28, 32, 0, 99];
        // BitConverter writes each int in the machine's byte order, which gives 36 bytes with int
        // k at byte 4k. The branch targets 28 and 32 therefore land on the 0 (EOL) at index 7 and
        // on the 99 at index 8. One branch ends cleanly and the walk stops at byte 32 on the
        // other.
        BinModel model = BinModel.Parse(order.SelectMany(BitConverter.GetBytes).ToArray());
        Assert.False(model.Complete);
        Assert.StartsWith("Stopped at byte 32", model.ParseNote);
    }

    /// <summary>
    /// Waiting for "done" in the status means the pod is reopened only after the save reports
    /// finished.
    /// </summary>
    private static void Save(AppHost app)
    {
        app.Click("File", "Save");
        app.WaitUntil(() => app.Status.Contains("done"));
    }

    private static void Close(AppHost app, Form form) => app.Run(form.Close);

    /// <summary>
    /// The preview is the PictureBox that carries a context menu; the menu tests below open and
    /// click that same menu.
    /// </summary>
    private static PictureBox Preview(AppHost app) => app.Control<PictureBox>(p => p.ContextMenuStrip is not null);

    [Fact]
    public void DoubleClickAndEnlargePreviewShowTheImage()
    {
        using var dir = new TempDir();
        // Two images, so the sequence GRASS, SKY, GRASS comes back to one already shown.
        using var app = new AppHost(dir.Pod((@"ART\GRASS.BMP", Bmp()), (@"ART\SKY.BMP", Bmp())));
        // Back to an image seen before: its picture comes from the cache, with its own description.
        foreach (var entry in new[] { "GRASS", "SKY", "GRASS" }) app.Run(() => app.Form.SelectEntryByPath(entry));
        // The description must name GRASS again, not SKY, showing that the cached picture keeps
        // its own text.
        Assert.StartsWith(@"ART\GRASS.BMP", app.Run(() => app.Control<Label>(l => l.Text.StartsWith(@"ART\")).Text));

        // OnDoubleClick is protected, so reflection raises the preview's DoubleClick without real
        // mouse input.
        var onDoubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var viewer = app.Open<ImageViewerForm>(() => onDoubleClick.Invoke(Preview(app), [EventArgs.Empty]));
        Assert.Contains("8x8", app.Run(() => viewer.Text));
        // The picture's panel starts below the toolbar, not under it.
        var (strip, scroller, picture) = app.Run(() => (AppHost.Controls<ToolStrip>(viewer).Single(), AppHost.Controls<Panel>(viewer).Single(), AppHost.Controls<PictureBox>(viewer).Single()));
        // Equal edges mean the scroll panel begins exactly at the toolbar's bottom edge.
        Assert.Equal(app.Run(() => strip.Bottom), app.Run(() => scroller.Top));
        // Zoomed in, a drag pans as far as the mouse goes, though the picture moves under it: after
        // 10 px up the picture is 10 px higher, so 5 px further the mouse is at 35 on it. All in one
        // go, so the real pointer's events don't come between.
        static void Raise(Control target, string name, EventArgs e) =>
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, [e]);
        // The expected 15 is the 10 px of the first move plus the 5 px of the second. The value is
        // negated because WinForms reports AutoScrollPosition as negative offsets.
        Assert.Equal(15, app.Run(() =>
        {
            // The zoom comes from seven Keys.Add presses sent to the viewer form, not to the
            // picture.
            for (int i = 0; i < 7; i++) Raise(viewer, "OnKeyDown", new KeyEventArgs(Keys.Add));
            Raise(picture, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 40, 40, 0));
            Raise(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 40, 30, 0));
            Raise(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 40, 35, 0));
            return -scroller.AutoScrollPosition.Y;
        }));
        Close(app, viewer);
        // View, Enlarge opens the last selected entry, GRASS, so the title names that file.
        viewer = app.Open<ImageViewerForm>(() => app.Click("View", "Enlarge"));
        Assert.Contains("GRASS.BMP", app.Run(() => viewer.Text));
        Close(app, viewer);
    }

    [Fact]
    public void PreviewMenuOffersAndRunsTheSelectionsActions()
    {
        using var dir = new TempDir();
        using var app = new AppHost(dir.Pod((@"ART\GRASS.BMP", Bmp()), (@"MODELS\HUT.BIN", Model("WALL")),
            (@"TRUCK\CAB.CPT", Text("cab HUT.BIN\r\n"))));
        // Available is read only after the menu has been shown for this selection, and "&"
        // mnemonics are stripped so the texts compare plainly.
        string[] Offered(string entry) => app.Run(() =>
        {
            app.Form.SelectEntryByPath(entry);
            var menu = Preview(app).ContextMenuStrip!;
            menu.Show(app.Form, 0, 0);
            var offered = menu.Items.Cast<ToolStripItem>().Where(i => i.Available).Select(i => i.Text.Replace("&", "")).ToArray();
            menu.Close();
            return offered;
        });

        Assert.Equal(["Enlarge", "Save Image As…", "Save as RAW + ACT…"], Offered("GRASS"));
        Assert.Equal(["Textures…"], Offered("HUT"));
        // Clicking the one item available on HUT opens its texture list.
        var list = app.Open<TextureListForm>(() => Preview(app).ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Available).PerformClick());
        Close(app, list);
        Assert.Equal(["Cockpit Parts…"], Offered("CAB.CPT"));
        // The cockpit action ends in a message box, and answering it OK lets the test go on.
        app.Answer(() => Preview(app).ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Available).PerformClick(), "OK");
        // Reselecting GRASS brings back the image menu, where item 0 is Enlarge, as the first
        // check listed.
        Offered("GRASS");
        var viewer = app.Open<ImageViewerForm>(() => Preview(app).ContextMenuStrip!.Items[0].PerformClick());
        Close(app, viewer);
    }

    [Fact]
    public void BatchConvertWritesEveryFormatForTheChosenScope()
    {
        using var dir = new TempDir();
        // README.TXT is not an image, so the run writes files only for GRASS and SKY.
        using var app = new AppHost(dir.Pod((@"ART\GRASS.BMP", Bmp()), (@"ART\SKY.BMP", Bmp()), ("README.TXT", Text("x"))));
        app.Run(() => app.Form.SelectEntryByPath("GRASS"));
        var form = app.Open<BatchConvertForm>(() => app.Click("Tools", "Batch"));
        string output = dir.File("out");
        app.Run(() =>
        {
            // PNG is not ticked here, yet PNG files are still expected in the output.
            foreach (var box in AppHost.Controls<CheckBox>(form).Where(b => b.Text is "BMP" or "TGA" or "RAW + ACT")) box.Checked = true;
            // GRASS is selected, but the user picks the whole pod.
            AppHost.Controls<RadioButton>(form).Single(b => b.Text.StartsWith("Every")).PerformClick();
            AppHost.Controls<TextBox>(form).Single().Text = output;
            AppHost.Controls<Button>(form).Single(b => b.Text == "&Convert").PerformClick();
        });
        // Ten files are 2 images × 5 files: BMP, TGA, PNG, RAW and its ACT palette.
        app.WaitUntil(() => Directory.Exists(output) && Directory.GetFiles(output).Length == 10);
        Close(app, form);

        // Ordinal order compares character codes, so GRASS.act comes before GRASS.bmp and each
        // GRASS file comes before SKY.
        Assert.Equal(["GRASS.act", "GRASS.bmp", "GRASS.png", "GRASS.raw", "GRASS.tga", "SKY.act", "SKY.bmp", "SKY.png", "SKY.raw", "SKY.tga"],
            Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        // Getting the exact source pixels back from the PNG shows that conversion loses nothing
        // for this picture.
        Assert.Equal(Picture().Pixels, TextureCodecs.Decode(File.ReadAllBytes(Path.Combine(output, "GRASS.png"))).ToBgr24().Pixels);
    }

    [Fact]
    public void BatchConvertCancelStopsTheRunAndKeepsTheDialog()
    {
        using var dir = new TempDir();
        // Two hundred images keep the run busy long enough for Cancel, clicked in the same app.Run
        // right after Convert, to arrive mid-run.
        using var app = new AppHost(dir.Pod(Enumerable.Range(0, 200).Select(i => ($@"ART\T{i}.BMP", Bmp())).ToArray()));
        var form = app.Open<BatchConvertForm>(() => app.Click("Tools", "Batch"));
        Button Named(string text) => AppHost.Controls<Button>(form).Single(b => b.Text == text);
        app.Run(() =>
        {
            foreach (var box in AppHost.Controls<CheckBox>(form).Where(b => b.Text is "BMP" or "TGA" or "RAW + ACT")) box.Checked = true;
            AppHost.Controls<TextBox>(form).Single().Text = dir.File("out");
            Named("&Convert").PerformClick();
            Named("Cancel").PerformClick();
        });
        // A button titled Close appears once the run has stopped.
        app.WaitUntil(() => app.Run(() => AppHost.Controls<Button>(form).Any(b => b.Text == "Close")));
        Assert.True(app.Run(() => form.Visible));
        // The last label on the form holds the run's outcome.
        Assert.StartsWith("Cancelled", app.Run(() => AppHost.Controls<Label>(form).Last().Text));

        // Idle, the button closes the dialog.
        app.Run(() => Named("Close").PerformClick());
        app.Finish();
        Assert.True(app.Run(() => form.IsDisposed));
    }

    [Fact]
    public void SaveAsRawAndActWritesBothFiles()
    {
        using var dir = new TempDir();
        using var app = new AppHost(dir.Pod((@"ART\GRASS.BMP", Bmp())));
        app.Run(() => app.Form.SelectEntryByPath("GRASS"));
        // ChooseFile answers the save dialog with grass.raw; the palette is written beside it as
        // grass.act, which the check below loads.
        app.ChooseFile(() => app.ClickList("Save as RAW"), dir.File("grass.raw"));
        app.WaitUntil(() => app.Status.StartsWith("Saved grass.raw"));

        var back = TextureConverter.FromRawAct(File.ReadAllBytes(dir.File("grass.raw")), ActPalette.Load(dir.File("grass.act")));
        Assert.Equal(Picture().Pixels, back.ToBgr24().Pixels);
    }

    [Fact]
    public void TexturesRenamesAReferenceInAModel()
    {
        using var dir = new TempDir();
        // The path is kept so that the saved pod can be reopened after the app is disposed.
        string pod = dir.Pod((@"MODELS\HUT.BIN", Model("WALL", "ROOF")));
        using (var app = new AppHost(pod))
        {
            app.Run(() => app.Form.SelectEntryByPath("HUT"));
            var list = app.Open<TextureListForm>(() => app.ClickList("Textures"));
            var prompt = app.Open<Form>(() =>
            {
                // Item 0 is WALL, the first texture Model writes, which the final check expects to
                // read BRICK.
                AppHost.Controls<ListView>(list).Single().Items[0].Selected = true;
                AppHost.Controls<Button>(list).Single(b => b.Text == "&Rename…").PerformClick();
            }, f => f.Text == "Rename texture");
            app.Run(() =>
            {
                AppHost.Controls<TextBox>(prompt).Single().Text = "BRICK";
                AppHost.Controls<Button>(prompt).Single(b => b.Text == "OK").PerformClick();
            });
            app.WaitUntil(() => !prompt.Visible);
            Close(app, list);
            // Exactly one reference is renamed, because WALL occurs once in the model.
            app.WaitUntil(() => app.Status.Contains("1 texture reference(s) renamed"));
            Save(app);
        }
        using var saved = PodArchive.Open(pod);
        Assert.Equal(["BRICK", "ROOF"], BinModel.Parse(saved.Read(saved.Find(@"MODELS\HUT.BIN")!)).TextureNames);
    }

    [Fact]
    public void AnimationFramesListsAKeyframeControlsFrames()
    {
        using var dir = new TempDir();
        // WAVE2.BIN is left out of the pod so that the second row shows the missing-frame text.
        using var app = new AppHost(dir.Pod((@"MODELS\WAVE.BIN", Keyframes("WAVE1.BIN", "WAVE2.BIN")), (@"MODELS\WAVE1.BIN", Model("WATER"))));
        app.Run(() => app.Form.SelectEntryByPath("WAVE.BIN"));
        var frames = app.Open<FrameListForm>(() => app.ClickList("Animation"));
        var rows = app.Run(() => AppHost.Controls<ListView>(frames).Single().Items.Cast<ListViewItem>()
            .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(5).Select(s => s.Text))).ToArray());
        Close(app, frames);

        // Only the first five columns are compared; the missing frame shows dashes where the found
        // one shows 3 and 1.
        Assert.Equal(["1|WAVE1.BIN|this pod|3|1", "2|WAVE2.BIN|NOT FOUND in this pod or your load order|—|—"], rows);
    }

    [Fact]
    public void ConvertRaceTypeRewritesTheSituationFile()
    {
        using var dir = new TempDir();
        string pod = dir.Pod((@"WORLD\MUDPIT.SIT", Text(Sit)));
        using (var app = new AppHost(pod))
        {
            app.Run(() => app.Form.SelectEntryByPath("MUDPIT"));
            // The second text picks Rally from the conversion's choices.
            app.ClickList("Convert Race Type", "Rally");
            Assert.Contains("race type Rally", app.Status);
            Save(app);
        }
        using var saved = PodArchive.Open(pod);
        Assert.Equal(RaceType.Rally, SitFile.Parse(saved.Read(saved.Find(@"WORLD\MUDPIT.SIT")!)).RaceType);
    }

    [Fact]
    public void CheckVersionRecordReportsAndCorrectsTheRecord()
    {
        using var dir = new TempDir();
        // Besides the situation file, the pod holds one RAW and a TXV record with hdTextures=1.
        string pod = dir.Pod((@"WORLD\MUDPIT.SIT", Text(Sit)), (@"ART\MUD.RAW", Text("x")),
            (@"DATA\MUDPIT.TXV", Text("formatVersion=2\r\nlegacyFallback=1\r\nhdTextures=1\r\n")));
        using (var app = new AppHost(pod))
        {
            app.Run(() => app.Form.SelectEntryByPath("MUDPIT.SIT"));
            // Answering Yes applies the check's correction, which the status then reports as
            // hdTextures=0.
            app.Answer(() => app.ClickList("Check Version"), "Yes");
            app.WaitUntil(() => app.Status.Contains("hdTextures=0"));
            Save(app);
        }
        using var saved = PodArchive.Open(pod);
        // After the save, Inspect finds exactly one record, and that record agrees with the pod.
        Assert.True(Assert.Single(TrackVersionCheck.Inspect(saved)).Agrees);
    }

    [Fact]
    public void WindowsIntegrationAssociatesAndRemovesPod()
    {
        // No pod is needed to reach Tools, Windows.
        using var app = new AppHost();
        var form = app.Open<IntegrationForm>(() => app.Click("Tools", "Windows"));
        // CheckBox.OnClick is protected; invoking it toggles the box as a user click would.
        var onClick = typeof(CheckBox).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        CheckBox Box() => AppHost.Controls<CheckBox>(form).Single(b => b.Text.StartsWith("Open .pod"));
        app.Run(() => onClick.Invoke(Box(), [EventArgs.Empty]));
        // The box and the real shell association must turn on together, and the second click must
        // turn both off.
        Assert.True(app.Run(() => Box().Checked) && ShellIntegration.IsAssociated());
        app.Run(() => onClick.Invoke(Box(), [EventArgs.Empty]));
        Assert.False(app.Run(() => Box().Checked) || ShellIntegration.IsAssociated());
        Close(app, form);
    }
}
