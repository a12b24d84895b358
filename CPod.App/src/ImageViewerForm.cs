/*
 * Displays a decoded Surface as a Bitmap in one of two modes that share a single PictureBox inside
 * a scrolling panel. In fit mode the picture fills the panel and scales itself. In zoom mode the
 * picture is undocked and sized to the bitmap times _zoom, and the panel scrolls it, with
 * left-drag panning. SetFit switches modes and SetZoom resizes; both refresh the toolbar label
 * through UpdateInfo, and the zoom buttons, mouse wheel, double-click and keys all go through
 * them. Saving re-encodes the original Surface, not the on-screen bitmap.
 */
using CPod.Formats.Imaging;

namespace CPod.App;

/// <summary>
/// Shows an image decoded from a pod entry, fitted to the window or zoomed, and lets it be copied
/// or saved as png, bmp or tga.
/// </summary>
public sealed class ImageViewerForm : Form
{
    private readonly Bitmap _bitmap;
    private readonly Panel _scroller;
    private readonly PictureBox _picture;
    private readonly ToolStripLabel _info = new();
    private readonly ToolStripButton _fit = new() { Text = "Fit", CheckOnClick = true, Checked = true };
    /// <summary>
    /// Kept across mode switches, so leaving fit mode restores the last zoom instead of 100%.
    /// </summary>
    private float _zoom = 1f;
    private bool _fitting = true;
    /// <summary>
    /// Together with _scrollFrom, holds the mouse point in panel coordinates and the scroll
    /// position at the start of a drag; OnMouseMove measures from these.
    /// </summary>
    private Point _dragFrom;
    private Point _scrollFrom;
    private bool _dragging;

    public ImageViewerForm(string title, Surface surface, bool dark)
    {
        _bitmap = SurfaceBitmap.ToBitmap(surface);
        Text = $"{title} — {surface.Width}x{surface.Height} {surface.Format}";
        StartPosition = FormStartPosition.CenterParent;

        // Sized to the image plus room for the toolbar and borders, capped at 80% of the working
        // area of the screen under the cursor; a 256x256 image opens at 296x346 on a screen of at
        // least 370 by 433 pixels.
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        ClientSize = new Size(
            Math.Min(surface.Width + 40, (int)(screen.Width * 0.8)),
            Math.Min(surface.Height + 90, (int)(screen.Height * 0.8)));

        _scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        _picture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Image = _bitmap, Dock = DockStyle.Fill };
        // The picture and panel stay dark in both themes, so the backdrop behind the image does
        // not follow the dark flag.
        _picture.BackColor = Color.FromArgb(32, 32, 32);
        _scroller.BackColor = Color.FromArgb(32, 32, 32);
        _scroller.Controls.Add(_picture);

        // The panel goes in before the toolbar, so it is docked last and fills only what the
        // toolbar leaves.
        Controls.Add(_scroller);
        BuildToolbar(surface);

        _picture.MouseDown += OnMouseDown;
        _picture.MouseMove += OnMouseMove;
        _picture.MouseUp += (_, _) => { _dragging = false; _picture.Cursor = Cursors.Default; };
        _picture.MouseWheel += OnWheel;
        _picture.DoubleClick += (_, _) => SetFit(!_fitting);
        KeyPreview = true;
        KeyDown += OnKeyDown;

        if (dark)
        {
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.Gainsboro;
        }
        // Only this first call passes the surface, so only the first label names the pixel format;
        // later calls show the bitmap size alone.
        UpdateInfo(surface);
    }

    private void BuildToolbar(Surface surface)
    {
        var strip = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };

        // With CheckOnClick the button toggles itself, and this handler applies the new state.
        _fit.CheckedChanged += (_, _) => SetFit(_fit.Checked);
        var actual = new ToolStripButton("100%");
        actual.Click += (_, _) => { SetFit(false); SetZoom(1f); };
        var zoomOut = new ToolStripButton("−") { ToolTipText = "Zoom out" };
        zoomOut.Click += (_, _) => { SetFit(false); SetZoom(_zoom / 1.5f); };
        var zoomIn = new ToolStripButton("+") { ToolTipText = "Zoom in" };
        zoomIn.Click += (_, _) => { SetFit(false); SetZoom(_zoom * 1.5f); };
        var save = new ToolStripButton("Save As…");
        save.Click += (_, _) => Save(surface);
        var copy = new ToolStripButton("Copy");
        // Clipboard exceptions are swallowed, so a failed copy shows no message.
        copy.Click += (_, _) => { try { Clipboard.SetImage(_bitmap); } catch { } };

        strip.Items.AddRange(new ToolStripItem[]
        {
            _fit, actual, zoomOut, zoomIn,
            new ToolStripSeparator(), save, copy,
            new ToolStripSeparator(), _info,
        });
        Controls.Add(strip);
    }

    private void SetFit(bool fit)
    {
        _fitting = fit;
        // Setting Checked raises CheckedChanged, which calls SetFit again with the same value;
        // this guard makes that nested call stop instead of looping.
        if (_fit.Checked != fit)
        {
            _fit.Checked = fit;
        }
        if (fit)
        {
            _picture.Dock = DockStyle.Fill;
            _picture.SizeMode = PictureBoxSizeMode.Zoom;
            _scroller.AutoScroll = false;
        }
        else
        {
            _picture.Dock = DockStyle.None;
            _picture.SizeMode = PictureBoxSizeMode.StretchImage;
            _scroller.AutoScroll = true;
            // Undocking leaves the picture at the size fill mode gave it, so the stored zoom is
            // reapplied to size it from the bitmap.
            SetZoom(_zoom);
        }
        UpdateInfo(null);
    }

    private void SetZoom(float zoom)
    {
        // Zoom stays between 5% and 1600%, and each side is at least one pixel; a 64-pixel-wide
        // image at 0.05 gives 3.2, which truncates to 3.
        _zoom = Math.Clamp(zoom, 0.05f, 16f);
        _picture.Size = new Size(
            Math.Max(1, (int)(_bitmap.Width * _zoom)),
            Math.Max(1, (int)(_bitmap.Height * _zoom)));
        UpdateInfo(null);
    }

    private void UpdateInfo(Surface? surface)
    {
        var detail = _fitting ? "fit to window" : $"{_zoom * 100f:N0}%";
        _info.Text = surface is not null
            ? $"{surface.Width}x{surface.Height} {surface.Format} — {detail}"
            : $"{_bitmap.Width}x{_bitmap.Height} — {detail}";
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        if (_fitting || e.Button != MouseButtons.Left)
        {
            return;
        }
        _dragging = true;
        // In the panel's coordinates: the picture moves as it scrolls, so its own would shift under
        // the mouse.
        _dragFrom = e.Location + (Size)_picture.Location;
        _scrollFrom = _scroller.AutoScrollPosition;
        _picture.Cursor = Cursors.SizeAll;
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        var at = e.Location + (Size)_picture.Location;
        // AutoScrollPosition reads back as negative offsets but is set with positive ones, hence
        // the negation: scrolled to 100 (read as -100), dragging 20 pixels left gives 100 + 20 =
        // 120, so the image follows the mouse.
        _scroller.AutoScrollPosition = new Point(
            -_scrollFrom.X - (at.X - _dragFrom.X),
            -_scrollFrom.Y - (at.Y - _dragFrom.Y));
    }

    private void OnWheel(object? sender, MouseEventArgs e)
    {
        // Each wheel step zooms by 1.25, finer than the 1.5 used by the buttons and keys, and
        // always leaves fit mode first.
        SetFit(false);
        SetZoom(e.Delta > 0 ? _zoom * 1.25f : _zoom / 1.25f);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Escape:
                Close();
                break;
            case Keys.F:
                SetFit(true);
                break;
            // D1 is the 1 key on the main keyboard and matches the 100% button.
            case Keys.D1:
                SetFit(false);
                SetZoom(1f);
                break;
            case Keys.Add or Keys.Oemplus:
                SetFit(false);
                SetZoom(_zoom * 1.5f);
                break;
            case Keys.Subtract or Keys.OemMinus:
                SetFit(false);
                SetZoom(_zoom / 1.5f);
                break;
        }
    }

    private void Save(Surface surface)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png|Windows Bitmap (*.bmp)|*.bmp|Truevision TGA (*.tga)|*.tga",
            FileName = Path.ChangeExtension(Text.Split(' ')[0], ".png"),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // The chosen file's extension, not the filter index, picks the codec; any extension
            // other than .bmp or .tga is written as PNG.
            var bytes = Path.GetExtension(dialog.FileName).ToLowerInvariant() switch
            {
                ".bmp" => BmpCodec.Encode(surface),
                ".tga" => new TgaCodec().Encode(surface),
                _ => new PngCodec().Encode(surface),
            };
            File.WriteAllBytes(dialog.FileName, bytes);
        }
        catch (Exception ex)
        {
            // Encoding or writing failures are reported here, and the viewer stays open.
            MessageBox.Show(this, ex.Message, "Save image", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The form created this bitmap from the surface and the picture box only shows it, so
            // the form releases it here.
            _bitmap.Dispose();
        }
        base.Dispose(disposing);
    }
}
