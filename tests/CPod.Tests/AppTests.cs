using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CPod.Formats.Pod;
using Xunit;

namespace CPod.Tests;

/// <summary>The main window's jobs, through its menus as a user reaches them.</summary>
[Collection("App")]
public class AppTests
{
    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    private static string[] Paths(string pod)
    {
        using var a = PodArchive.Open(pod);
        return a.Entries.Select(e => e.Path).ToArray();
    }

    /// <summary>A cube of eight vertices and six four-cornered faces: VLIST, FACETs, EOL.</summary>
    private static byte[] Cube()
    {
        var ints = new List<int> { 2, 0, 8 };
        for (int i = 0; i < 8; i++) ints.AddRange(new[] { (i & 4) != 0 ? 1000 : -1000, (i & 2) != 0 ? 1000 : -1000, (i & 1) != 0 ? 1000 : -1000 });
        foreach (var f in new[] { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } })
            ints.AddRange(new[] { 5, 4, 0, 0, 0, 0 }.Concat(f));
        ints.Add(0);
        return ints.SelectMany(BitConverter.GetBytes).ToArray();
    }

    private static int ListCount(AppHost app) => app.Run(() => app.Control<ListView>(l => l.VirtualMode).VirtualListSize);

    [Fact]
    public void OpensThePodGivenAtStartAndSavesEdits()
    {
        using var dir = new TempDir();
        string pod = dir.Pod(("A.TXT", Ascii("a")), ("B.TXT", Ascii("b")), ("C.TXT", Ascii("c")));
        using var app = new AppHost(pod);
        Assert.Equal(3, ListCount(app));
        Assert.StartsWith("Opened test.pod", app.Status);

        app.Run(() => app.Form.SelectEntryByPath("A.TXT"));
        var prompt = app.Open<Form>(() => app.Click("Edit", "Rename"), f => f.Text == "Rename entry");
        app.Run(() =>
        {
            AppHost.Controls<TextBox>(prompt).Single().Text = @"DATA\Z.TXT";
            AppHost.Controls<Button>(prompt).First(b => b.Text == "OK").PerformClick();
        });
        app.Finish();
        app.Click("Edit", "Move Down");
        app.Run(() => app.Form.SelectEntryByPath("C.TXT"));
        app.Answer(() => app.Click("Edit", "Delete"), "Yes");
        app.Click("File", "Save");
        app.WaitUntil(() => app.Status.Contains("done"));

        Assert.Equal(new[] { "B.TXT", @"DATA\Z.TXT" }, Paths(pod));
    }

    [Fact]
    public void ReopenDiscardsEditsAndSaveListWritesTheList()
    {
        using var dir = new TempDir();
        string pod = dir.Pod(("A.TXT", Ascii("a")), (@"DATA\B.TXT", Ascii("b")));
        using var app = new AppHost(pod);
        app.Run(() => app.Form.SelectEntryByPath("A.TXT"));
        app.Answer(() => app.Click("Edit", "Delete"), "Yes");
        Assert.Equal(1, ListCount(app));

        app.Click("File", "Reopen");
        Assert.Equal(2, ListCount(app));
        Assert.EndsWith("test.pod", app.Run(() => app.Form.Text));

        // A pod that can't be opened leaves this one working.
        File.WriteAllText(dir.File("bad.pod"), "not a pod");
        app.Answer(() => app.Form.OpenOnStartup(dir.File("bad.pod")), "OK");
        app.Run(() => app.Form.SelectEntryByPath("B.TXT"));
        Assert.Equal("b", app.Run(() => app.Control<TextBox>(t => t.Multiline).Text));

        app.ChooseFile(() => app.Click("File", "Save List As"), dir.File("out.lst"));
        Assert.Equal(new[] { "A.TXT", @"DATA\B.TXT" }, LstFile.Load(dir.File("out.lst")).Paths);
    }

    [Fact]
    public void BuildFromListThatFailsKeepsThePod()
    {
        using var dir = new TempDir();
        using var app = new AppHost(dir.Pod(("A.TXT", Ascii("a"))));
        File.WriteAllText(dir.File("B.TXT"), "b");
        File.WriteAllText(dir.File("b.lst"), "B.TXT\r\n");

        // The listed file goes away while the build is being confirmed, so the build fails.
        var ask = app.Open<Form>(() => app.Form.OpenOnStartup(dir.File("b.lst")), f => f.GetType().Name == "MessageBoxForm");
        File.Delete(dir.File("B.TXT"));
        app.Run(() => AppHost.Controls<Button>(ask).First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
        var error = app.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != ask && f.Visible && f.GetType().Name == "MessageBoxForm"));
        app.Run(() => AppHost.Controls<Button>(error).First().PerformClick());
        app.Finish();

        app.Run(() => app.Form.SelectEntryByPath("A.TXT"));
        Assert.Equal("a", app.Run(() => app.Control<TextBox>(t => t.Multiline).Text));
    }

    /// <summary>Starts Edit > Extract All into <paramref name="folder"/>.</summary>
    private static void ExtractAll(AppHost app, string folder)
    {
        var options = app.Open<Form>(() => app.Click("Edit", "Extract All"), f => f.Text == "Extract All");
        app.Run(() =>
        {
            AppHost.Controls<TextBox>(options).First().Text = folder;
            AppHost.Controls<Button>(options).First(b => b.Text == "Extract").PerformClick();
        });
    }

    [Fact]
    public void AddsFilesAndExtractsAll()
    {
        using var dir = new TempDir();
        string pod = dir.Pod((@"DATA\A.TXT", Ascii("a")));
        File.WriteAllText(dir.File("NEW.TXT"), "new");
        using var app = new AppHost(pod);

        // The prompt starts on a remembered custom folder; picking from the list goes to that folder.
        (app.Settings.AskFolderOnAdd, app.Settings.LastAddFolder) = (true, "MINE");
        app.ChooseFile(() => app.Click("Edit", "Add Files"), dir.File("NEW.TXT"), finish: false);
        var ask = app.WaitFor(() => Application.OpenForms.OfType<CPod.App.AddFolderForm>().FirstOrDefault());
        app.Run(() =>
        {
            AppHost.Controls<ListBox>(ask).Single().SelectedItem = "MODELS";
            AppHost.Controls<Button>(ask).First(b => b.Text == "Add").PerformClick();
        });
        app.Finish();
        Assert.Equal(2, ListCount(app));
        Assert.Contains("*", app.Run(() => app.Form.Text));

        ExtractAll(app, dir.File("out"));
        // The report follows; a quick extraction may show it before the click's handler returns.
        var report = app.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"));
        app.Run(() => AppHost.Controls<Button>(report).First().PerformClick());
        app.Finish();
        Assert.Equal("a", File.ReadAllText(Path.Combine(dir.Path, "out", "DATA", "A.TXT")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir.Path, "out", "MODELS", "NEW.TXT")));
        Assert.Equal(new[] { @"DATA\A.TXT", @"MODELS\NEW.TXT" }, LstFile.Load(Path.Combine(dir.Path, "out", "test.lst")).Paths);
    }

    [Fact]
    public void ASecondExtractKeepsItsProgressAndCancelWhenTheFirstEnds()
    {
        using var dir = new TempDir();
        using var app = new AppHost(dir.Pod(("A.TXT", Ascii("a")), ("B.TXT", Ascii("b"))));
        // Each extraction waits on its first file, a pipe, until the test reads it; another
        // process reads it, as the app's own file sharing refuses a second handle, and gives up
        // when an extraction was cancelled before it opened the pipe.
        foreach (var folder in new[] { "one", "two" })
        {
            Directory.CreateDirectory(dir.File(folder));
            System.Diagnostics.Process.Start("mkfifo", Path.Combine(dir.Path, folder, "A.TXT"))!.WaitForExit();
        }
        string Read(string folder)
        {
            using var cat = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("timeout", $"10 cat \"{Path.Combine(dir.Path, folder, "A.TXT")}\"") { RedirectStandardOutput = true, UseShellExecute = false })!;
            return cat.StandardOutput.ReadToEnd();
        }
        var cancel = app.Run(() => app.Form.Controls.OfType<StatusStrip>().Single().Items.OfType<ToolStripButton>().Single(i => i.Text == "Cancel"));

        ExtractAll(app, dir.File("one"));
        app.Finish();
        // The second cancels the first, which ends once its file is opened for reading.
        ExtractAll(app, dir.File("two"));
        app.Finish();
        Read("one");
        app.WaitUntil(() => app.Status.EndsWith("cancelled"));
        Assert.True(app.Run(() => cancel.Available));

        // Cancel still reaches the second: its file stays empty.
        app.Run(() => cancel.PerformClick());
        Assert.Equal("", Read("two"));
        app.WaitUntil(() => !app.Run(() => cancel.Available));
    }

    [Fact]
    public void ModelViewTurnsByDragAndKeys()
    {
        using var dir = new TempDir();
        using var app = new AppHost(dir.Pod((@"MODELS\CUBE.BIN", Cube()), ("A.TXT", Ascii("a")), (@"MODELS\BAD.BIN", [])));
        var view = app.Run(() => app.Control<PictureBox>());
        string Capacity() => app.Run(() => app.Form.Controls.OfType<StatusStrip>().Single().Items[1].Text);
        byte[] Frame() => app.Run(() =>
        {
            using var copy = new Bitmap(view.Image!);
            using var stream = new MemoryStream();
            copy.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
            return stream.ToArray();
        });
        void Raise(Control target, string name, EventArgs e) => app.Run(() =>
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, new object[] { e }));
        KeyEventArgs Key(Keys key)
        {
            var e = new KeyEventArgs(key);
            Raise(app.Form, "OnKeyDown", e);
            return e;
        }

        // With no model shown the keys stay with the list.
        app.Run(() => app.Form.SelectEntryByPath("A.TXT"));
        Assert.False(Key(Keys.Down).SuppressKeyPress);

        app.Run(() => app.Form.SelectEntryByPath("CUBE"));
        Assert.StartsWith("Textured", Capacity());
        var start = Frame();
        Raise(view, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 50, 50, 0));
        Raise(view, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 90, 60, 0));
        Raise(view, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 90, 60, 0));
        var dragged = Frame();
        Assert.NotEqual(start, dragged);

        Assert.True(Key(Keys.W).SuppressKeyPress);
        Assert.StartsWith("Wireframe", Capacity());
        Key(Keys.F);
        Assert.StartsWith("Flat", Capacity());
        // A chord is the menus': Alt+W leaves the mode.
        Assert.False(Key(Keys.W | Keys.Alt).SuppressKeyPress);
        Assert.StartsWith("Flat", Capacity());
        Key(Keys.V);
        Assert.True(app.Run(() => app.Form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "&View")
            .DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text.Contains("Vertices")).Checked));
        Key(Keys.T);
        Key(Keys.V);
        // Home restores the starting angle: the first frame again.
        Key(Keys.Left);
        Key(Keys.Home);
        Assert.Equal(start, Frame());

        // A model that fails to parse replaces the cube: the keys no longer draw it.
        app.Run(() => app.Form.SelectEntryByPath("BAD"));
        Assert.False(Key(Keys.W).SuppressKeyPress);
    }
}
