using System.Diagnostics;
using System.Text;
using CPod.Formats.Imaging;
using CPod.Formats.Models;
using static CPod.App.Gl.Gl;

namespace CPod.App.Gl;

/// <summary>
/// Draws a BIN model with OpenGL on its own window: the same camera, colours and overlays as the
/// software <see cref="ModelRenderer"/> and its legend, or a driver's-eye view from inside a
/// cockpit. Where opengl32 cannot be loaded (Mono on Linux) <see cref="Available"/> stays false
/// and the control draws nothing.
/// </summary>
public sealed class GlModelControl : Control
{
    private const int CS_OWNDC = 0x20;
    // Texture coordinates are 16.16 fixed point in a 256-unit space, as in ModelRenderer.
    private const float UvScale = 1f / (256f * 65536f);

    private IntPtr _dc, _rc;
    private uint _fontLists;
    private int _ascent;
    private readonly Font _font = new("Segoe UI", 10.5f, FontStyle.Bold);
    private BinModel? _model;
    private IReadOnlyDictionary<string, Surface>? _textures;
    private Dictionary<string, uint>? _textureIds;
    private readonly Stopwatch _clock = new();

    public GlModelControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>True once a context is made on the handle; false where OpenGL cannot be had.</summary>
    public bool Available { get; private set; }
    /// <summary>The driver's GL_RENDERER string.</summary>
    public string Renderer { get; private set; } = "";
    /// <summary>Turn about the vertical axis, in degrees.</summary>
    public double Yaw { get; set; }
    /// <summary>Tilt about the horizontal axis, in degrees.</summary>
    public double Pitch { get; set; }
    public ModelDrawMode Mode { get; set; } = ModelDrawMode.Textured;
    public bool DrawVertices { get; set; }
    /// <summary>Draws back faces too instead of culling them.</summary>
    public bool DoubleSided { get; set; }
    /// <summary>The driver's eye, in model units, or null outside a cockpit.</summary>
    public (double X, double Y, double Z)? EyePoint { get; set; }
    /// <summary>Looks out from <see cref="EyePoint"/> in perspective instead of orbiting the model.</summary>
    public bool EyeView { get; set; }
    /// <summary>The horizontal field of view of the eye view.</summary>
    public double EyeFovDegrees { get; set; } = 90;
    public string TopLeftText { get; set; } = "";
    /// <summary>Gold line centred under the top line.</summary>
    public string BannerText { get; set; } = "";
    /// <summary>Legend of the play/pause button under the banner; no button when empty.</summary>
    public string ButtonText { get; set; } = "";
    public bool ButtonShowsPause { get; set; }
    public string BottomRightText { get; set; } = "";
    /// <summary>Where the play/pause button was last drawn, or empty.</summary>
    public Rectangle ButtonBounds { get; private set; }
    /// <summary>True once the overlay font is built, so the texts above are drawn.</summary>
    public bool OverlayReady { get; private set; }
    /// <summary>How long the last frame took to draw.</summary>
    public double FrameMilliseconds { get; private set; }

    /// <summary>The model to draw and its textures by name; the textures upload on the next paint.</summary>
    public void SetModel(BinModel model, IReadOnlyDictionary<string, Surface>? textures)
    {
        _model = model;
        if (!ReferenceEquals(textures, _textures))
        {
            _textures = textures;
            DeleteTextures();
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            // GL needs the window to keep one DC for its lifetime.
            var cp = base.CreateParams;
            cp.ClassStyle |= CS_OWNDC;
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            _dc = GetDC(Handle);
            var pfd = new PIXELFORMATDESCRIPTOR
            {
                nSize = 40,
                nVersion = 1,
                dwFlags = PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER,
                iPixelType = PFD_TYPE_RGBA,
                cColorBits = 24,
                cDepthBits = 24,
                iLayerType = PFD_MAIN_PLANE,
            };
            int format = ChoosePixelFormat(_dc, ref pfd);
            if (format == 0 || !SetPixelFormat(_dc, format, ref pfd))
                return;
            _rc = wglCreateContext(_dc);
            if (_rc == IntPtr.Zero || !wglMakeCurrent(_dc, _rc))
                return;
            Renderer = GetString(GL_RENDERER);
            Available = true;

            // Bitmap lists for the 256 ANSI characters, drawn with glCallLists.
            var font = _font.ToHfont();
            var old = SelectObject(_dc, font);
            _fontLists = glGenLists(256);
            OverlayReady = _fontLists != 0 && wglUseFontBitmapsA(_dc, 0, 256, _fontLists);
            SelectObject(_dc, old);
            DeleteObject(font);
            var family = _font.FontFamily;
            _ascent = _font.Height * family.GetCellAscent(_font.Style) / family.GetLineSpacing(_font.Style);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No Win32 OpenGL here (Mono on Linux): stay unavailable.
            Available = false;
            _dc = _rc = IntPtr.Zero;
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (_rc != IntPtr.Zero)
        {
            wglMakeCurrent(_dc, _rc);
            DeleteTextures();
            if (_fontLists != 0)
                glDeleteLists(_fontLists, 256);
            wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
            wglDeleteContext(_rc);
        }
        if (_dc != IntPtr.Zero)
            ReleaseDC(Handle, _dc);
        _dc = _rc = IntPtr.Zero;
        _fontLists = 0;
        Available = OverlayReady = false;
        base.OnHandleDestroyed(e);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
            _font.Dispose();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // GL covers every pixel; erasing first only flickers.
        if (!Available)
            base.OnPaintBackground(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (!Available)
            return;
        _clock.Restart();
        wglMakeCurrent(_dc, _rc);
        int width = Math.Max(1, ClientSize.Width), height = Math.Max(1, ClientSize.Height);
        glViewport(0, 0, width, height);
        // ModelRenderer's background, 24/26/28.
        glClearColor(24 / 255f, 26 / 255f, 28 / 255f, 1f);
        glClear(GL_COLOR_BUFFER_BIT | GL_DEPTH_BUFFER_BIT);
        if (_model is { Vertices.Count: > 0 } model)
            DrawModel(model, width, height);
        DrawOverlay(width, height);
        glFinish();
        SwapBuffers(_dc);
        _clock.Stop();
        FrameMilliseconds = _clock.Elapsed.TotalMilliseconds;
    }

    private void DrawModel(BinModel model, int width, int height)
    {
        var (min, max) = model.Bounds();
        double cx = (min.X + max.X) / 2.0, cy = (min.Y + max.Y) / 2.0, cz = (min.Z + max.Z) / 2.0;
        double size = Math.Max(Math.Max(max.X - min.X, max.Y - min.Y), max.Z - min.Z);
        if (size <= 0)
            size = 1;

        glMatrixMode(GL_PROJECTION);
        glLoadIdentity();
        if (EyeView && EyePoint is { } eye)
        {
            double near = size / 2000, half = near * Math.Tan(EyeFovDegrees * Math.PI / 360);
            glFrustum(-half, half, -half * height / width, half * height / width, near, size * 16);
            (cx, cy, cz) = eye;
        }
        else
        {
            // ModelRenderer's orthographic fit: the largest extent takes 76% of the shorter side.
            double unitsPerPixel = size / 2.0 / (Math.Min(width, height) * 0.38);
            glOrtho(-width / 2.0 * unitsPerPixel, width / 2.0 * unitsPerPixel,
                    -height / 2.0 * unitsPerPixel, height / 2.0 * unitsPerPixel, -size * 2, size * 2);
        }

        // ModelRenderer's turn: Z negated, yaw about Y, then pitch about X. The mirror keeps its
        // facing faces counter-clockwise on screen, GL's own front.
        glMatrixMode(GL_MODELVIEW);
        glLoadIdentity();
        glRotated(Pitch, 1, 0, 0);
        glRotated(Yaw, 0, 1, 0);
        glScaled(1, 1, -1);
        glTranslated(-cx, -cy, -cz);

        if (Mode == ModelDrawMode.Wireframe)
        {
            // No depth test, as in ModelRenderer: every edge shows.
            glDisable(GL_DEPTH_TEST);
            glColor3f(90 / 255f, 200 / 255f, 130 / 255f);
            foreach (var face in model.Faces)
            {
                if (face.Indices.Length < 3)
                    continue;
                glBegin(GL_LINE_LOOP);
                foreach (var index in face.Indices)
                    Vertex(model.Vertices[index]);
                glEnd();
            }
        }
        else
        {
            glEnable(GL_DEPTH_TEST);
            if (DoubleSided)
                glDisable(GL_CULL_FACE);
            else
                glEnable(GL_CULL_FACE);
            if (Mode == ModelDrawMode.Textured)
                UploadTextures();

            for (int faceIndex = 0; faceIndex < model.Faces.Count; faceIndex++)
            {
                var face = model.Faces[faceIndex];
                if (face.Indices.Length < 3)
                    continue;

                uint texture = 0;
                if (Mode == ModelDrawMode.Textured && face.IsTextured && _textureIds is not null &&
                    face.TextureName is { Length: > 0 } name)
                    _textureIds.TryGetValue(name, out texture);

                if (texture != 0)
                {
                    glEnable(GL_TEXTURE_2D);
                    glBindTexture(GL_TEXTURE_2D, texture);
                    glColor3f(1f, 1f, 1f);
                }
                else
                {
                    // ModelRenderer's per-face tone, as seen from the front.
                    int shade = 70 + (faceIndex * 37 % 120);
                    glColor3f((shade + 40) / 255f, (shade + 30) / 255f, (shade + 20) / 255f);
                }

                void Corner(int corner)
                {
                    if (texture != 0)
                        glTexCoord2f(face.TexCoords![corner].U * UvScale, face.TexCoords[corner].V * UvScale);
                    Vertex(model.Vertices[face.Indices[corner]]);
                }

                // Fan from vertex 0, as ModelRenderer triangulates.
                glBegin(GL_TRIANGLES);
                for (int i = 1; i + 1 < face.Indices.Length; i++)
                {
                    Corner(0);
                    Corner(i);
                    Corner(i + 1);
                }
                glEnd();
                if (texture != 0)
                    glDisable(GL_TEXTURE_2D);
            }
            glDisable(GL_CULL_FACE);
        }

        if (DrawVertices)
        {
            // 5-pixel points on top of everything.
            glDisable(GL_DEPTH_TEST);
            glPointSize(5f);
            glColor3f(1f, 215 / 255f, 40 / 255f);
            glBegin(GL_POINTS);
            foreach (var v in model.Vertices)
                Vertex(v);
            glEnd();
        }
    }

    private static void Vertex(Vec3 v) => glVertex3f(v.X, v.Y, v.Z);

    /// <summary>Uploads the model's textures as RGB mipmaps, once per texture set.</summary>
    private void UploadTextures()
    {
        if (_textureIds is not null || _textures is null)
            return;
        _textureIds = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        glPixelStorei(GL_UNPACK_ALIGNMENT, 1);
        foreach (var (name, surface) in _textures)
        {
            var source = surface.ToBgr24();
            var rgb = new byte[source.PixelCount * 3];
            for (int i = 0; i < rgb.Length; i += 3)
            {
                rgb[i] = source.Pixels[i + 2];
                rgb[i + 1] = source.Pixels[i + 1];
                rgb[i + 2] = source.Pixels[i];
            }

            var ids = new uint[1];
            glGenTextures(1, ids);
            glBindTexture(GL_TEXTURE_2D, ids[0]);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, (int)GL_LINEAR_MIPMAP_LINEAR);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, (int)GL_LINEAR);
            // Coordinates wrap, as ModelRenderer's sampling does.
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, (int)GL_REPEAT);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, (int)GL_REPEAT);
            gluBuild2DMipmaps(GL_TEXTURE_2D, 3, source.Width, source.Height, GL_RGB, GL_UNSIGNED_BYTE, rgb);
            _textureIds[name] = ids[0];
        }
    }

    private void DeleteTextures()
    {
        if (_textureIds is { Count: > 0 } && _rc != IntPtr.Zero)
        {
            wglMakeCurrent(_dc, _rc);
            glDeleteTextures(_textureIds.Count, _textureIds.Values.ToArray());
        }
        _textureIds = null;
    }

    /// <summary>The legend, banner, play/pause button and note, laid out as the software picture's.</summary>
    private void DrawOverlay(int width, int height)
    {
        ButtonBounds = Rectangle.Empty;
        if (!OverlayReady)
            return;
        glMatrixMode(GL_PROJECTION);
        glLoadIdentity();
        glOrtho(0, width, height, 0, -1, 1);
        glMatrixMode(GL_MODELVIEW);
        glLoadIdentity();
        glDisable(GL_DEPTH_TEST);

        int line = _font.Height;
        DrawText(TopLeftText, 8, 6, Color.FromArgb(199, 204, 209));
        int bannerTop = 6 + line + 2;
        if (BannerText.Length > 0)
            DrawText(BannerText, Math.Max(4, (width - Measure(BannerText)) / 2), bannerTop, Color.FromArgb(242, 199, 77));

        if (ButtonText.Length > 0)
        {
            const int pad = 12, gap = 9, icon = 11;
            int w = pad + icon + gap + Measure(ButtonText) + pad, h = line + 10;
            int x = Math.Max(4, (width - w) / 2), y = bannerTop + line + 4;
            SetColor(Color.FromArgb(41, 44, 48));
            FillRectangle(x, y, w, h);
            SetColor(Color.FromArgb(242, 199, 77));
            glBegin(GL_LINE_LOOP);
            glVertex3f(x, y, 0);
            glVertex3f(x + w, y, 0);
            glVertex3f(x + w, y + h, 0);
            glVertex3f(x, y + h, 0);
            glEnd();

            int gx = x + pad, gy = y + (h - icon) / 2;
            if (ButtonShowsPause)
            {
                FillRectangle(gx, gy, 4, icon);
                FillRectangle(gx + icon - 4, gy, 4, icon);
            }
            else
            {
                glBegin(GL_TRIANGLES);
                glVertex3f(gx, gy, 0);
                glVertex3f(gx, gy + icon, 0);
                glVertex3f(gx + icon, gy + icon / 2f, 0);
                glEnd();
            }
            DrawText(ButtonText, gx + icon + gap, y + 5, Color.FromArgb(242, 199, 77));
            ButtonBounds = new Rectangle(x, y, w, h);
        }

        if (BottomRightText.Length > 0)
            DrawText(BottomRightText, Math.Max(4, width - Measure(BottomRightText) - 10), height - line - 6,
                     Color.FromArgb(217, 184, 89));
    }

    private int Measure(string text) =>
        TextRenderer.MeasureText(text, _font, Size.Empty, TextFormatFlags.NoPadding).Width;

    private static void SetColor(Color c) => glColor3f(c.R / 255f, c.G / 255f, c.B / 255f);

    private static void FillRectangle(int x, int y, int w, int h)
    {
        glBegin(GL_TRIANGLES);
        glVertex3f(x, y, 0);
        glVertex3f(x + w, y, 0);
        glVertex3f(x + w, y + h, 0);
        glVertex3f(x, y, 0);
        glVertex3f(x + w, y + h, 0);
        glVertex3f(x, y + h, 0);
        glEnd();
    }

    /// <summary>Draws one line with its top at y; the font's bitmaps stand on the baseline.</summary>
    private void DrawText(string text, int x, int y, Color color)
    {
        if (text.Length == 0)
            return;
        SetColor(color);
        glRasterPos2i(x, y + _ascent);
        var bytes = Encoding.Default.GetBytes(text);
        glListBase(_fontLists);
        glCallLists(bytes.Length, GL_UNSIGNED_BYTE, bytes);
    }

    /// <summary>The last frame on screen as a top-down BGR24 surface, or null without a context.</summary>
    public Surface? CaptureFrame()
    {
        if (!Available)
            return null;
        wglMakeCurrent(_dc, _rc);
        int width = Math.Max(1, ClientSize.Width), height = Math.Max(1, ClientSize.Height);
        // Rows come bottom-up, RGB, each padded to the default pack alignment of 4.
        int rowBytes = (width * 3 + 3) & ~3;
        var raw = new byte[rowBytes * height];
        glReadBuffer(GL_FRONT);
        glReadPixels(0, 0, width, height, GL_RGB, GL_UNSIGNED_BYTE, raw);

        var pixels = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
        {
            int from = (height - 1 - y) * rowBytes, to = y * width * 3;
            for (int x = 0; x < width * 3; x += 3)
            {
                pixels[to + x] = raw[from + x + 2];
                pixels[to + x + 1] = raw[from + x + 1];
                pixels[to + x + 2] = raw[from + x];
            }
        }
        return new Surface(width, height, SurfaceFormat.Bgr24, pixels);
    }
}
