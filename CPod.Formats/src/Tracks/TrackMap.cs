using CPod.Formats.Imaging;

namespace CPod.Formats.Tracks;

/// <summary>
/// Draws the course layout of a race .SIT as a small image for the preview pane.
///
/// The map is drawn from the course records held in the .SIT, not from the
/// track mesh, so it needs no art data.
///
/// The projection is plain parallel (x, z). The vertical axis is not used.
///
/// Orientation has x to the right and z up on screen. The map is never
/// rotated or mirrored.
/// </summary>
public static class TrackMap
{
	/// <param name="Background">behind everything</param>
	/// <param name="Course">the racing line</param>
	/// <param name="Checkpoint">every position in course order after the start</param>
	/// <param name="Start">the grid</param>
	public sealed record Style((byte R, byte G, byte B) Background,
		(byte R, byte G, byte B) Course,
		(byte R, byte G, byte B) Checkpoint,
		(byte R, byte G, byte B) Start)
	{
		public static readonly Style Classic = new(
			(255, 255, 255), (20, 20, 20), (0, 40, 220), (220, 20, 20));

		public static readonly Style Dark = new(
			(28, 26, 24), (210, 210, 210), (90, 130, 255), (255, 80, 70));
	}

	public static bool CanRender(SitFile sit) => sit.Course.Count > 0;

	/// <summary>
	/// True when the gap from the last leg back to the first is no wider than
	/// twice the widest gap between consecutive legs, so the course closes
	/// into a lap.
	/// </summary>
	public static bool ClosesIntoLap(SitFile sit)
	{
		// Fewer than three legs never count as a lap, so a short course is drawn open.
		if (sit.Course.Count < 3) { return false; }
		var gap = 0.0;
		for (var i = 0; i + 1 < sit.Course.Count; ++i)
		{
			gap = Math.Max(gap, Gap(sit.Course[i].End, sit.Course[i + 1].Start));
		}
		var last = sit.Course[^1];
		// The 1E-6 floor lets a course whose legs all meet exactly still close when its end
		// returns to its start. Example: a widest joining gap of 2.0 accepts a closing gap of up
		// to 4.0.
		return Gap(last.End, sit.Course[0].Start) <= Math.Max(gap * 2.0, 1E-6);
	}

	/// <summary>
	/// Measured in the (x, z) plane only, matching the projection, so a height difference never
	/// opens a gap.
	/// </summary>
	static double Gap(SitFile.Point3 a, SitFile.Point3 b)
	{
		var dx = a.X - b.X;
		var dz = a.Z - b.Z;
		return Math.Sqrt((dx * dx) + (dz * dz));
	}

	public static Surface Render(SitFile sit, int width, int height,
		Style? style = null, int margin = 18, int dotRadius = 5)
	{
		style ??= Style.Classic;
		// Sizes below 32 are raised to 32, so the surface is never empty.
		width = Math.Max(32, width);
		height = Math.Max(32, height);

		var surface = new Surface(width, height, SurfaceFormat.Bgr24, new byte[width * height * 3]);
		Fill(surface, style.Background);
		// With no legs the result is only the background; CanRender lets a caller skip that.
		if (sit.Course.Count == 0) { return surface; }

		var minX = double.MaxValue;
		var maxX = double.MinValue;
		var minZ = double.MaxValue;
		var maxZ = double.MinValue;
		void Grow(SitFile.Point3 p)
		{
			minX = Math.Min(minX, p.X);
			maxX = Math.Max(maxX, p.X);
			minZ = Math.Min(minZ, p.Z);
			maxZ = Math.Max(maxZ, p.Z);
		}
		foreach (var leg in sit.Course) { Grow(leg.Start); Grow(leg.End); }
		// Checkpoints widen the box too, so every dot lands inside the margin.
		foreach (var point in sit.Checkpoints) { Grow(point); }

		// The floor keeps the scale finite when every point shares one x or one z.
		var spanX = Math.Max(1E-6, maxX - minX);
		var spanZ = Math.Max(1E-6, maxZ - minZ);
		var innerWidth = Math.Max(1, width - margin * 2);
		var innerHeight = Math.Max(1, height - margin * 2);
		// The smaller ratio fits both axes without stretching, and the offsets then center the
		// drawing. Example: 200x200 with margin 18 leaves 164x164; spans of 100 by 50 give scale
		// 1.64, offsetX 18 and offsetY 59.
		var scale = Math.Min(innerWidth / spanX, innerHeight / spanZ);
		var offsetX = (width - spanX * scale) / 2;
		var offsetY = (height - spanZ * scale) / 2;

		// the (x, z) plane into pixel space with z up
		(int X, int Y) Project(SitFile.Point3 p)
			=> ((int)Math.Round((p.X - minX) * scale + offsetX),
				(int)Math.Round((maxZ - p.Z) * scale + offsetY));

		// every leg, joined to the start of the next; on a course that closes
		// into a lap the last leg is joined back to the first
		var closesIntoLap = ClosesIntoLap(sit);
		for (var i = 0; i < sit.Course.Count; ++i)
		{
			var leg = sit.Course[i];
			var (x0, y0) = Project(leg.Start);
			var (x1, y1) = Project(leg.End);
			DrawLine(surface, x0, y0, x1, y1, style.Course);
			var last = i + 1 == sit.Course.Count;
			if (last && !closesIntoLap) { continue; }
			// On the last leg of a lap the join wraps to leg 0.
			var next = sit.Course[last ? 0 : i + 1];
			var (x2, y2) = Project(next.Start);
			DrawLine(surface, x1, y1, x2, y2, style.Course);
		}

		// the start is drawn last so it stays visible over any checkpoint
		foreach (var point in sit.Checkpoints)
		{
			var (cx, cy) = Project(point);
			FillDot(surface, cx, cy, dotRadius, style.Checkpoint);
		}
		var (sx, sy) = Project(sit.Course[0].Start);
		FillDot(surface, sx, sy, dotRadius, style.Start);
		return surface;
	}

	// these draw in BGR byte order, which is the Bgr24 layout Surface holds
	static void Fill(Surface s, (byte R, byte G, byte B) c)
	{
		Span<byte> px = s.Pixels;
		for (var i = 0; i < px.Length; i += 3)
		{
			px[i] = c.B;
			px[i + 1] = c.G;
			px[i + 2] = c.R;
		}
	}

	static void Plot(Surface s, int x, int y, (byte R, byte G, byte B) c)
	{
		// Off-surface points are dropped, so lines and dots may run past the edge.
		if (x < 0 || y < 0 || x >= s.Width || y >= s.Height) { return; }
		// The index assumes rows packed with no padding at three bytes per pixel, as the buffer
		// built in Render is.
		var i = ((y * s.Width) + x) * 3;
		s.Pixels[i] = c.B;
		s.Pixels[i + 1] = c.G;
		s.Pixels[i + 2] = c.R;
	}

	static void DrawLine(Surface s, int x0, int y0, int x1, int y1, (byte R, byte G, byte B) c)
	{
		var dx = Math.Abs(x1 - x0);
		var sx = x0 < x1 ? 1 : -1;
		var dy = -Math.Abs(y1 - y0);
		var sy = y0 < y1 ? 1 : -1;
		// Integer Bresenham: dy is kept negative so one error term steps x, y or both, and both
		// end pixels are plotted.
		var err = dx + dy;
		while (true)
		{
			// thickened so a thin line survives a downsize
			Plot(s, x0, y0, c); Plot(s, x0 + 1, y0, c); Plot(s, x0, y0 + 1, c);
			if (x0 == x1 && y0 == y1) { break; }
			var twice = 2 * err;
			if (twice >= dy) { err += dy; x0 += sx; }
			if (twice <= dx) { err += dx; y0 += sy; }
		}
	}

	static void FillDot(Surface s, int cx, int cy, int r, (byte R, byte G, byte B) c)
	{
		for (var dy = -r; dy <= r; ++dy)
		{
			for (var dx = -r; dx <= r; ++dx)
			{
				// A disc of radius r; an r of 0 plots one pixel and a negative r plots nothing.
				if ((dx * dx) + (dy * dy) <= r * r) { Plot(s, cx + dx, cy + dy, c); }
			}
		}
	}
}
