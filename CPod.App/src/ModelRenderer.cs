/*
 * Rasterises a BIN model into a packed BGR24 buffer. Render sizes the reused buffers, clears the
 * frame, projects every vertex with a yaw then pitch rotation, and orders faces by mean depth. It
 * then draws each face as outline edges, flat-shaded fan triangles or textured fan triangles. A
 * per-pixel depth buffer, where larger Z wins, resolves overlap for filled faces. EnsureBuffers
 * must run before Project, the sort and the fill routines, because it sizes the shared arrays they
 * index and sets the _width row stride they use.
 */
using CPod.Formats.Imaging;
using CPod.Formats.Models;
using System;
using System.Collections.Generic;

namespace CPod.App;

/// <summary>
/// Software rasteriser for BIN models. Projects, depth-sorts, and emits a packed BGR24 surface
/// that WinForms can blit. This is a proof of recovered geometry, not a game-renderer replica.
/// </summary>
public sealed class ModelRenderer
{
    /// <summary>
    /// When true, Render stamps a 5x5 marker on every projected vertex after all faces, with no
    /// depth test, so markers show through geometry.
    /// </summary>
    public bool DrawVertices { get; set; }

    /// <summary>
    /// Reused across calls and only ever grown, so after a larger render its length can exceed
    /// width*height*3; loops are bounded by the current size instead.
    /// </summary>
    private byte[] _pixels = Array.Empty<byte>();
    /// <summary>
    /// One entry per pixel, reset to negative infinity before faces are drawn; a pixel is
    /// overwritten only by a strictly larger interpolated Z.
    /// </summary>
    private double[] _depth = Array.Empty<double>();
    /// <summary>
    /// Indexed by vertex: screen X and Y in pixels, plus the rotated Z kept for depth tests and
    /// face sorting.
    /// </summary>
    private (double X, double Y, double Z)[] _projected = Array.Empty<(double, double, double)>();
    /// <summary>
    /// Face indices in draw order, permuted together with _faceDepth by the sort.
    /// </summary>
    private int[] _order = Array.Empty<int>();
    private double[] _faceDepth = Array.Empty<double>();

    /// <summary>
    /// Order matters: buffers, textures, clear, projection, sort, faces, then optional vertex
    /// markers; an empty model returns the cleared background only.
    /// </summary>
    public Surface Render(BinModel model, int width, int height, double yaw, double pitch, ModelDrawMode mode,
                          IReadOnlyDictionary<string, Surface>? textures = null)
    {
        EnsureBuffers(width, height, model.Vertices.Count, model.Faces.Count);
        PrepareTextures(textures);

        var output = new Surface(width, height, SurfaceFormat.Bgr24, _pixels, null);
        // The clear runs before the empty-model check, so even a model with no vertices yields a
        // fully painted frame.
        for (int i = 0; i < width * height * 3; i += 3)
        {
            _pixels[i] = 28;
            _pixels[i + 1] = 26;
            _pixels[i + 2] = 24;
        }

        if (model.Vertices.Count == 0)
            return output;

        // Only the first width*height depth slots are reset; slots beyond that belong to earlier
        // larger renders and are never read.
        Array.Fill(_depth, double.NegativeInfinity, 0, width * height);
        Project(model, width, height, yaw, pitch);
        SortFacesBackToFront(model);

        // Ranks run from the smallest mean Z upward, so outline mode, which has no depth test,
        // paints nearer faces over farther ones.
        for (int rank = 0; rank < model.Faces.Count; rank++)
        {
            int faceIndex = _order[rank];
            var face = model.Faces[faceIndex];
            // Points and lines with fewer than three indices are skipped in every mode.
            if (face.Indices.Length < 3)
                continue;

            // Each polygon is closed by joining its last index back to index 0.
            if (mode == ModelDrawMode.Wireframe)
            {
                for (int i = 0; i < face.Indices.Length; i++)
                {
                    var a = _projected[face.Indices[i]];
                    var b = _projected[face.Indices[(i + 1) % face.Indices.Length]];
                    DrawLine(output, a.X, a.Y, b.X, b.Y, 90, 200, 130);
                }
                continue;
            }

            // Winding only decides the shading; no face is culled.
            var p0 = _projected[face.Indices[0]];
            var p1 = _projected[face.Indices[1]];
            var p2 = _projected[face.Indices[2]];
            // Sign of the 2D cross product of the first three projected points; for p0=(0,0),
            // p1=(10,0), p2=(0,10) it is 100, so that face gets the darker shade.
            bool facing = (p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X) < 0;

            Surface? texture = null;
            // A textured face whose name is absent from the prepared set falls through to flat
            // shading rather than being skipped.
            if (mode == ModelDrawMode.Textured && face.IsTextured && _preparedTextures is not null &&
                face.TextureName is { Length: > 0 } name)
                _preparedTextures.TryGetValue(name, out texture);

            if (texture is not null)
            {
                // Fan triangulation: an n-index polygon becomes n-2 triangles (0,i,i+1), and
                // TexCoords is read at the same positions as Indices.
                for (int i = 1; i + 1 < face.Indices.Length; i++)
                    FillTexturedTriangle(output, texture,
                        _projected[face.Indices[0]], face.TexCoords[0],
                        _projected[face.Indices[i]], face.TexCoords[i],
                        _projected[face.Indices[i + 1]], face.TexCoords[i + 1],
                        shade: facing ? 1.0 : 0.65);
            }
            else
            {
                // Per-face grey from the face index, ranging 70 to 189; for face 5, 5*37=185,
                // 185%120=65, so shade 135, and a facing face becomes R175 G165 B155.
                int shade = 70 + (faceIndex * 37 % 120);
                byte r = (byte)Math.Min(255, shade + (facing ? 40 : 0));
                byte g = (byte)Math.Min(255, shade + (facing ? 30 : 0));
                byte b = (byte)Math.Min(255, shade + (facing ? 20 : 0));

                for (int i = 1; i + 1 < face.Indices.Length; i++)
                    FillTriangle(output, _projected[face.Indices[0]], _projected[face.Indices[i]], _projected[face.Indices[i + 1]], r, g, b);
            }
        }

        if (DrawVertices)
            DrawVertexPoints(output, model, width, height);

        return output;
    }

    /// <summary>
    /// Marks each vertex with a 5x5 square centred on its rounded screen position, clipping each
    /// pixel separately so squares at the edge are partly drawn.
    /// </summary>
    private void DrawVertexPoints(Surface surface, BinModel model, int width, int height)
    {
        var span = surface.Pixels;
        for (int i = 0; i < model.Vertices.Count; i++)
        {
            var (x, y, _) = _projected[i];
            int cx = (int)Math.Round(x);
            int cy = (int)Math.Round(y);
            for (int dy = -2; dy <= 2; dy++)
            {
                int py = cy + dy;
                if (py < 0 || py >= height)
                    continue;

                for (int dx = -2; dx <= 2; dx++)
                {
                    int px = cx + dx;
                    if (px < 0 || px >= width)
                        continue;

                    int pixel = (py * width + px) * 3;
                    span[pixel] = 40;
                    span[pixel + 1] = 215;
                    span[pixel + 2] = 255;
                }
            }
        }
    }

    /// <summary>
    /// Grows each array only when it is too small, so repeated renders at the same or smaller size
    /// allocate nothing; it also records the size the fill routines use for row stride.
    /// </summary>
    private void EnsureBuffers(int width, int height, int vertices, int faces)
    {
        int needed = width * height;
        if (_pixels.Length < needed * 3)
        {
            _pixels = new byte[needed * 3];
            _depth = new double[needed];
        }
        else if (_depth.Length < needed)
        {
            _depth = new double[needed];
        }

        if (_projected.Length < vertices)
            _projected = new (double, double, double)[vertices];

        if (_order.Length < faces)
        {
            _order = new int[faces];
            _faceDepth = new double[faces];
        }

        _width = width;
        _height = height;
    }

    /// <summary>
    /// Row stride for FillTriangle, FillTexturedTriangle and DrawLine; valid only after
    /// EnsureBuffers in the current Render.
    /// </summary>
    private int _width;
    private int _height;

    // Textures are decoded to BGR24 once per texture set rather than once per face, and texture
    // coordinates are fixed-point values in a 256-unit UV space.
    private const double UvFixedPoint = 65536.0;
    private const double UvSpace = 256.0;

    /// <summary>
    /// Case-insensitive by name; indexed textures are stored converted to BGR24, others as given.
    /// </summary>
    private Dictionary<string, Surface>? _preparedTextures;
    /// <summary>
    /// The last dictionary instance passed in, compared by reference to decide whether to rebuild.
    /// </summary>
    private IReadOnlyDictionary<string, Surface>? _texturesSource;

    /// <summary>
    /// Caching is by reference: passing the same dictionary instance again reuses the prepared set
    /// even if its contents have changed. Null clears it. Names differing only in case collapse to
    /// one key, and the later one wins.
    /// </summary>
    private void PrepareTextures(IReadOnlyDictionary<string, Surface>? textures)
    {
        if (ReferenceEquals(textures, _texturesSource))
            return;

        _texturesSource = textures;
        _preparedTextures = null;
        if (textures is null)
            return;

        _preparedTextures = new Dictionary<string, Surface>(textures.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, surface) in textures)
            _preparedTextures[name] = surface.Format == SurfaceFormat.Indexed8 ? surface.ToBgr24() : surface;
    }

    /// <summary>
    /// Centres the model's bounding box on the view, rotates by yaw and pitch, and maps X and Y to
    /// pixels at a single uniform scale.
    /// </summary>
    private void Project(BinModel model, int width, int height, double yaw, double pitch)
    {
        var (min, max) = model.Bounds();
        double cx = (min.X + max.X) / 2.0, cy = (min.Y + max.Y) / 2.0, cz = (min.Z + max.Z) / 2.0;
        // Largest box extent; a zero-size model such as one vertex becomes 1 to avoid dividing by
        // zero. At 800x600 with size 10, scale is 600*0.38/5 = 45.6 pixels per unit.
        double size = Math.Max(Math.Max(max.X - min.X, max.Y - min.Y), max.Z - min.Z);
        if (size <= 0)
            size = 1;

        // Fit the largest extent to roughly 76% of the shorter view dimension so angled poses do not clip.
        double scale = Math.Min(width, height) * 0.38 / (size / 2.0);
        // Yaw and pitch come in degrees.
        yaw *= Math.PI / 180;
        pitch *= Math.PI / 180;
        double cosY = Math.Cos(yaw), sinY = Math.Sin(yaw), cosP = Math.Cos(pitch), sinP = Math.Sin(pitch);

        for (int i = 0; i < model.Vertices.Count; i++)
        {
            var v = model.Vertices[i];
            // Z is negated after centring, flipping the model's depth axis before rotation.
            double x = v.X - cx, y = v.Y - cy, z = -(v.Z - cz);

            // Yaw rotates about the vertical axis first; at yaw 90, x1 = z and z1 = -x.
            double x1 = x * cosY + z * sinY;
            double z1 = -x * sinY + z * cosY;
            // Pitch then tilts the yawed point about the horizontal axis.
            double y2 = y * cosP - z1 * sinP;
            double z2 = y * sinP + z1 * cosP;

            // Screen Y subtracts, so positive Y2 points up. Z2 is kept only for depth.
            _projected[i] = (width / 2.0 + x1 * scale, height / 2.0 - y2 * scale, z2);
        }
    }

    /// <summary>
    /// Scores each face by the mean Z of its vertices (0 for a face with no indices). Array.Sort
    /// then reorders _order by that key in ascending order, and equal depths have no guaranteed
    /// order.
    /// </summary>
    private void SortFacesBackToFront(BinModel model)
    {
        var faces = model.Faces;
        int count = faces.Count;
        for (int i = 0; i < count; i++)
        {
            var indices = faces[i].Indices;
            double sum = 0;
            for (int j = 0; j < indices.Length; j++)
                sum += _projected[indices[j]].Z;
            _faceDepth[i] = indices.Length > 0 ? sum / indices.Length : 0;
            _order[i] = i;
        }

        Array.Sort(_faceDepth, _order, 0, count);
    }

    /// <summary>
    /// Fills a triangle by testing every pixel centre in its screen bounding box, clipped to the
    /// surface, against barycentric weights from Edge.
    /// </summary>
    private void FillTriangle(Surface s, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) c,
                              byte r, byte g, byte bl)
    {
        int minX = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
        int maxX = Math.Min(s.Width - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
        int minY = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
        int maxY = Math.Min(s.Height - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));

        double area = Edge(a, b, c);
        // Near-zero area means collinear points; returning here also avoids dividing by zero.
        if (Math.Abs(area) < 1.0e-9)
            return;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                var p = (X: x + 0.5, Y: y + 0.5, Z: 0.0);
                double w0 = Edge(b, c, p) / area;
                double w1 = Edge(c, a, p) / area;
                double w2 = Edge(a, b, p) / area;
                // Dividing by the signed area makes the weights positive inside for either
                // winding, which is why back-facing triangles still fill.
                if (w0 < 0 || w1 < 0 || w2 < 0)
                    continue;

                // Z is interpolated linearly in screen space; equal depth keeps the earlier pixel.
                double z = w0 * a.Z + w1 * b.Z + w2 * c.Z;
                int index = y * _width + x;
                if (z <= _depth[index])
                    continue;

                _depth[index] = z;
                int offset = index * 3;
                // Bytes are stored as B, G, R.
                _pixels[offset] = bl;
                _pixels[offset + 1] = g;
                _pixels[offset + 2] = r;
            }
        }
    }

    /// <summary>
    /// Same coverage and depth test as FillTriangle, but each covered pixel samples the texture at
    /// the interpolated UV, wraps it, and optionally darkens the sample by shade.
    /// </summary>
    private void FillTexturedTriangle(Surface s, Surface tex,
                                      (double X, double Y, double Z) a, (int U, int V) ta,
                                      (double X, double Y, double Z) b, (int U, int V) tb,
                                      (double X, double Y, double Z) c, (int U, int V) tc,
                                      double shade)
    {
        int minX = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
        int maxX = Math.Min(s.Width - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
        int minY = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
        int maxY = Math.Min(s.Height - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));

        double area = Edge(a, b, c);
        if (Math.Abs(area) < 1.0e-9)
            return;

        var texels = tex.Pixels;
        int texWidth = tex.Width, texHeight = tex.Height, stride = tex.PixelStride;

        // Hoist the per-vertex UV scaling out of the pixel loop, converting fixed-point UVs to texels.
        double uScale = texWidth / (UvSpace * UvFixedPoint), vScale = texHeight / (UvSpace * UvFixedPoint);
        // UVs become texel units here; U of 128*65536 on a 256-wide texture gives u0 = 128.
        double u0 = ta.U * uScale, v0 = ta.V * vScale;
        double u1 = tb.U * uScale, v1 = tb.V * vScale;
        double u2 = tc.U * uScale, v2 = tc.V * vScale;

        // A shade of 1.0 copies texels unchanged and skips the per-channel multiply.
        bool direct = shade >= 0.999;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                var p = (X: x + 0.5, Y: y + 0.5, Z: 0.0);
                double w0 = Edge(b, c, p) / area;
                double w1 = Edge(c, a, p) / area;
                double w2 = Edge(a, b, p) / area;
                if (w0 < 0 || w1 < 0 || w2 < 0)
                    continue;

                double depth = w0 * a.Z + w1 * b.Z + w2 * c.Z;
                int index = y * _width + x;
                if (depth <= _depth[index])
                    continue;

                _depth[index] = depth;

                // Casting truncates toward zero; the wrap then maps negatives into range, so u=-3
                // on a 64-wide texture gives -3, then 61, then 61.
                int u = (int)(w0 * u0 + w1 * u1 + w2 * u2);
                int v = (int)(w0 * v0 + w1 * v1 + w2 * v2);
                u = ((u % texWidth) + texWidth) % texWidth;
                v = ((v % texHeight) + texHeight) % texHeight;

                // Sampling uses the texture's own PixelStride and copies its first three bytes
                // into B, G, R.
                int sampleOffset = (v * texWidth + u) * stride;
                int offset = index * 3;
                if (direct)
                {
                    _pixels[offset] = texels[sampleOffset];
                    _pixels[offset + 1] = texels[sampleOffset + 1];
                    _pixels[offset + 2] = texels[sampleOffset + 2];
                }
                else
                {
                    // Back-facing faces are darkened; a channel of 200 at 0.65 becomes 130.
                    _pixels[offset] = (byte)(texels[sampleOffset] * shade);
                    _pixels[offset + 1] = (byte)(texels[sampleOffset + 1] * shade);
                    _pixels[offset + 2] = (byte)(texels[sampleOffset + 2] * shade);
                }
            }
        }
    }

    /// <summary>
    /// Twice the signed area of triangle abc in screen X and Y; Z is ignored.
    /// </summary>
    private static double Edge((double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>
    /// Steps along the longer axis one pixel at a time. For (0,0) to (10,4), steps=10, dx=1 and
    /// dy=0.4, giving 11 rounded points.
    /// </summary>
    private void DrawLine(Surface s, double x0, double y0, double x1, double y1, byte r, byte g, byte b)
    {
        int steps = (int)Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
        // A zero-length line still plots its single point.
        if (steps <= 0) steps = 1;

        double dx = (x1 - x0) / steps;
        double dy = (y1 - y0) / steps;

        // Direct buffer writes, skipping points that fall outside the surface.
        for (int i = 0; i <= steps; i++)
        {
            int x = (int)Math.Round(x0 + dx * i);
            int y = (int)Math.Round(y0 + dy * i);
            if (x < 0 || y < 0 || x >= s.Width || y >= s.Height)
                continue;

            int offset = (y * _width + x) * 3;
            _pixels[offset] = b;
            _pixels[offset + 1] = g;
            _pixels[offset + 2] = r;
        }
    }
}
