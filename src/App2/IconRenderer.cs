/*
 * Renders a square status icon as packed ARGB pixels. ResolveState turns the enabled, running and
 * presenting flags plus a status string into a PresentationState. RenderPixels picks a coverage
 * sampler for that state from IconShapes, supersamples each pixel 8×8 and turns the coverage into
 * alpha over the state's colour. IconShapes lays out a rounded frame, a head-and-shoulders figure
 * or a triangle with a bar and dot cut out, on a 16-unit grid scaled to the size. PathBuilder
 * flattens lines, curves and arcs into the vertex lists that Polygon hit-tests.
 */
namespace App2;

internal static class IconRenderer
{
	public const int FrameMs = 300;
	/// <summary>
	/// Head height in grid units used for the Live figure.
	/// </summary>
	private const double InWindowY = 6.5;
	/// <summary>
	/// Head heights for the three Starting frames; the frame index is clamped into this range, and
	/// StepCount reports 3 to match.
	/// </summary>
	private static readonly double[] StartingY = [11.2, 9.6, 8.0];

	/// <summary>
	/// The checks run in a fixed order: disabled wins over any status, a failure status wins over
	/// the action statuses, and only then do the flags choose the state.
	/// </summary>
	public static PresentationState ResolveState(bool enabled, bool running, bool presenting, string status)
	{
		if (!enabled)
		{
			return PresentationState.Paused;
		}

		if (status == Resources.Strings.cn())
		{
			return PresentationState.Failed;
		}

		if (status == Resources.Strings.cO() || status == Resources.Strings.co() || status == Resources.Strings.cP())
		{
			return PresentationState.Action;
		}

		return presenting ? PresentationState.Presenting : running ? PresentationState.Live : PresentationState.Starting;
	}

	public static int StepCount(PresentationState state) => state == PresentationState.Starting ? 3 : 1;
	/// <summary>
	/// Returns 24-bit RGB with no alpha; RenderPixels adds the alpha. Live, Presenting and Starting
	/// share one green that varies with dark.
	/// </summary>
	public static uint ColorFor(PresentationState state, bool dark) => state switch
	{
		PresentationState.Live or PresentationState.Presenting or PresentationState.Starting => dark ? 0x23B35Au : 0x1E8A4Cu,
		PresentationState.Action => 0xF0A020u,
		PresentationState.Failed => 0xFF453Au,
		_ => dark ? 0xFFFFFFu : 0x1C1C1Cu,
	};

	public static uint[] RenderPixels(PresentationState state, int frame, int size, bool dark)
	{
		IconShapes shapes = new(size);
		Func<double, double, double> sample;

		sample = state switch
		{
			PresentationState.Live => shapes.MakeStartingSampler(InWindowY),
			PresentationState.Starting => shapes.MakeStartingSampler(StartingY[Math.Clamp(frame, 0, StartingY.Length - 1)]),
			PresentationState.Presenting => shapes.MakePresentingSampler(),
			PresentationState.Paused => shapes.BaseSampler(),
			_ => shapes.MakeActionSampler(),
		};

		uint color = ColorFor(state, dark);
		uint[] pixels = new uint[size * size];

		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				double coverage = 0;
				// Each output pixel takes 64 point samples at sub-pixel centres, which antialiases
				// the edges.
				for (int sy = 0; sy < 8; sy++)
				{
					for (int sx = 0; sx < 8; sx++)
					{
						coverage += sample(x + (sx + 0.5) / 8, y + (sy + 0.5) / 8);
					}
				}

				// For example, 48 of 64 samples covered gives 0.75 and an alpha of 191. Shaded
				// regions return fractional coverage, so they come out as partial alpha.
				uint alpha = (uint)Math.Round(255 * Math.Clamp(coverage / 64, 0, 1));
				// A pixel with no coverage stays 0 rather than carrying colour bits at zero alpha.
				pixels[y * size + x] = alpha == 0 ? 0 : (alpha << 24) | color;
			}
		}

		return pixels;
	}

	private sealed class IconShapes
	{
		/// <summary>
		/// Pixels per grid unit; size 32 gives 2.
		/// </summary>
		private readonly double _p;
		private readonly Polygon _outer, _inner;
		private readonly double _innerTop, _innerBottom;

		public IconShapes(int size)
		{
			_p = size / 16.0;
			// Icons of 16 px or smaller get a one-pixel border; size 32 gives round(3) = 3.
			int border = size <= 16 ? 1 : (int)Math.Round(1.5 * _p);
			double left = Math.Round(0.5 * _p);
			double top = Math.Round(1 * _p);
			double bottom = Math.Round(13.1 * _p);
			double radius = 3.15 * _p;
			// The inner rectangle is the outer one inset by the border, with a corner radius of at
			// least 0.6 units; the ring between them is the frame.
			_outer = Polygon.RoundedRect(left, top, size - left, bottom, radius);
			_inner = Polygon.RoundedRect(left + border, top + border, size - left - border, bottom - border, Math.Max(radius - border, 0.6 * _p));
			_innerTop = top + border;
			_innerBottom = bottom - border;
		}

		private double Shade(double y, bool dim)
		{
			// t runs from 0 at the inner top to 1 at the inner bottom, so the background gets
			// lighter toward the bottom; dim gives 0.10 to 0.34 and normal gives 0.18 to 0.62.
			double t = Math.Clamp((y - _innerTop) / (_innerBottom - _innerTop), 0, 1);
			return dim ? 0.10 + 0.24 * t : 0.18 + 0.44 * t;
		}

		private bool InFrame(double x, double y) => _outer.Contains(x, y) && !_inner.Contains(x, y);

		public Func<double, double, double> BaseSampler() => SampleBase;

		/// <summary>
		/// Tests run in priority order: frame, then outside the inner area, then the figure, then a
		/// clear halo within gap of the figure, and finally the shaded background.
		/// </summary>
		public Func<double, double, double> MakeStartingSampler(double headY)
		{
			Polygon shape = BuildPerson(8.0, headY, 0.88);
			// The halo is at least one pixel wide, so the figure never touches the shading.
			double gap = Math.Max(1.0, Math.Round(_p));
			
			return (x, y) =>
		{
			if (InFrame(x, y))
			{
				return 1;
			}

			if (!_inner.Contains(x, y))
			{
				return 0;
			}

			if (shape.Contains(x, y))
			{
				return 1;
			}

			if (shape.ContainsWithin(x, y, gap))
			{
				return 0;
			}

			return Shade(y, false);
		};
		}

		public Func<double, double, double> MakePresentingSampler()
		{
			// Here the figure is tested before the frame, so the figure and its halo can cut
			// across the border.
			Polygon shape = BuildPerson(7.0, 8.4, 1);
			double gap = Math.Max(1.0, Math.Round(1.15 * _p));
			
			return (x, y) =>
		{
			if (shape.Contains(x, y))
			{
				return 1;
			}

			if (shape.ContainsWithin(x, y, gap))
			{
				return 0;
			}

			return InFrame(x, y) ? 1 : _inner.Contains(x, y) ? Shade(y, false) : 0.0;
		};
		}

		public Func<double, double, double> MakeActionSampler()
		{
			// Stroke is at least one pixel; size 16 gives round(1.33) = 1.
			int stroke = Math.Max(1, (int)Math.Round(1.33 * _p));
			// An odd stroke moves the centre by half a pixel so the bar edges land on pixel
			// boundaries; for size 16 the centre is 7.5 and the bar spans 7 to 8.
			double centerX = Math.Round(8 * _p) - (stroke % 2 == 1 ? 0.5 : 0);
			double width = 9 * _p;
			// 0.867 is close to √3/2, so the triangle is almost equilateral.
			double height = 0.867 * width;
			double baseY = Math.Round(11 * _p);
			double apexY = baseY - height;
			Polygon triangle = Polygon.RoundedTriangle(centerX, apexY, width, baseY, 0.6 * _p);
			// The height is split into 7.8 units, which place the bar and the dot.
			double unit = height / 7.8;
			double barTop = Math.Round(apexY + 2.6 * unit);
			double barBottom = Math.Round(apexY + 4.8 * unit);
			double dotTop = barBottom + Math.Max(1.0, Math.Round(0.9 * unit));
			double dotBottom = dotTop + stroke;
			// Rounded caps are used only when the stroke is wider than two pixels.
			Polygon bar = Polygon.RoundedRect(centerX - stroke / 2.0, barTop, centerX + stroke / 2.0, barBottom, stroke > 2 ? stroke / 2.0 : 0);
			Polygon dot = Polygon.RoundedRect(centerX - stroke / 2.0, dotTop, centerX + stroke / 2.0, dotBottom, stroke > 2 ? stroke / 2.0 : 0);
			double gap = Math.Max(1.0, Math.Round(0.7 * _p));
			
			return new Func<double, double, double>((x, y) =>
		{
			if (InFrame(x, y))
			{
				return 1;
			}

			if (!_inner.Contains(x, y))
			{
				return 0;
			}

			if (triangle.Contains(x, y))
			{
				// The bar and the dot are holes punched into the filled triangle.
				return (bar.Contains(x, y) || dot.Contains(x, y)) ? 0 : 1;
			}

			if (triangle.ContainsWithin(x, y, gap))
			{
				return 0;
			}

			return Shade(y, false);
		});
		}

		private Polygon BuildPerson(double centerX, double headY, double scale)
		{
			// Head diameter is at least 3 pixels.
			double headSize = Math.Max(3.0, Math.Round(4.5 * scale * _p));
			double headRadius = headSize / 2;
			// Odd sizes are centred on a half pixel and even sizes on a whole pixel, so the
			// circle's edges fall on pixel boundaries.
			static double Snap(double value, double size) => size % 2 != 0 ? Math.Floor(value) + 0.5 : Math.Round(value);
			double cx = Snap(centerX * _p, headSize);
			double cy = Snap(headY * _p, headSize);
			double neck = Math.Max(1.0, Math.Round(2.3 * scale * _p));
			
			// The neck width gets the same parity as the head, so both centre the same way.
			if ((neck - headSize) % 2 != 0)
			{
				neck++;
			}
			
			// Keeping neckHalf below the radius keeps the square root in angle positive.
			double neckHalf = Math.Min(neck / 2, headRadius - 0.25);
			double flare = 0.55 * scale * _p;
			double shoulderY = Math.Round(cy + 3.3 * scale * _p);
			double halfWidth = Math.Round(cx + 4.1 * scale * _p) - cx;
			double sideY = cy + 7.6 * scale * _p;
			// angle locates the points where the neck lines meet the circle, at cx ± neckHalf, cy
			// + sin(angle)·r.
			double angle = Math.Atan2(Math.Sqrt(headRadius * headRadius - neckHalf * neckHalf), neckHalf);
			PathBuilder path = new();

			// The outline starts 4 units below sideY, and the closing edge back to this point
			// forms the bottom.
			path.MoveTo(cx - halfWidth, sideY + 4 * _p);
			path.LineTo(cx - halfWidth, sideY);
			path.CubicTo(cx - halfWidth, cy + 4.8 * scale * _p, cx - 2.7 * scale * _p, shoulderY, cx - neckHalf - flare, shoulderY);
			path.QuadTo(cx - neckHalf, shoulderY, cx - neckHalf, shoulderY - flare);
			path.LineTo(cx - neckHalf, cy + Math.Sin(angle) * headRadius);
			// The arc sweeps from π−angle up over the top to 2π+angle, which is the whole circle
			// except the gap between the neck lines.
			path.ArcTo(cx, cy, headRadius, (Math.PI - angle), angle + (2 * Math.PI));
			path.LineTo(cx + neckHalf, shoulderY - flare);
			path.QuadTo(cx + neckHalf, shoulderY, cx + neckHalf + flare, shoulderY);
			path.CubicTo(cx + 2.7 * scale * _p, shoulderY, cx + halfWidth, cy + 4.8 * scale * _p, cx + halfWidth, sideY);
			path.LineTo(cx + halfWidth, sideY + 4 * _p);

			return path.Build();
		}

		private double SampleBase(double x, double y)
		{
			return InFrame(x, y) ? 1 : _inner.Contains(x, y) ? Shade(y, true) : 0.0;
		}
	}
	/// <summary>
	/// A closed polygon whose last vertex joins the first, with a cached bounding box for fast
	/// rejection.
	/// </summary>
	internal sealed class Polygon
	{
		private double[] _xs, _ys;
		private readonly double _minX, _maxX, _minY, _maxY;

		public Polygon(double[] xs, double[] ys)
		{
			_xs = xs;
			_ys = ys;
			_minX = Enumerable.Min(_xs);
			_maxX = Enumerable.Max(_xs);
			_minY = Enumerable.Min(_ys);
			_maxY = Enumerable.Max(_ys);
		}

		/// <summary>
		/// Uses the nonzero winding rule, so self-overlapping paths still count as filled.
		/// </summary>
		public bool Contains(double x, double y)
		{
			if (x < _minX || x > _maxX || y < _minY || y > _maxY)
			{
				return false;
			}
			
			int winding = 0;
			// j trails i, so every edge is visited, including the closing edge from the last
			// vertex to the first.
			for (int i = 0, j = _xs.Length - 1; i < _xs.Length; j = i++)
			{
				double x0 = _xs[j], y0 = _ys[j], x1 = _xs[i], y1 = _ys[i];
				
				// An edge crossing the sample row upward adds one when the point lies on one side
				// of it, and a downward crossing subtracts one for the other side.
				if (y0 <= y)
				{
					if (y1 > y && Cross(x0, y0, x1, y1, x, y) > 0)
					{
						winding++;
					}
				}
				else if (y1 <= y && Cross(x0, y0, x1, y1, x, y) < 0)
				{
					winding--;
				}
			}
			
			return winding != 0;
		}

		/// <summary>
		/// True when the point is inside or closer than distance to any edge; comparing squared
		/// values avoids square roots.
		/// </summary>
		public bool ContainsWithin(double x, double y, double distance)
		{
			if (x < _minX - distance || x > _maxX + distance || y < _minY - distance || y > _maxY + distance)
			{
				return false;
			}
			
			if (Contains(x, y))
			{
				return true;
			}
			
			double limit = distance * distance;
			for (int i = 0, j = _xs.Length - 1; i < _xs.Length; j = i++)
			{
				if (DistanceSquared(_xs[j], _ys[j], _xs[i], _ys[i], x, y) < limit)
				{
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Z-component of AB × AP; its sign says which side of the line AB the point P lies on.
		/// </summary>
		private static double Cross(double ax, double ay, double bx, double by, double px, double py) => (bx - ax) * (py - ay) - (px - ax) * (by - ay);

		private static double DistanceSquared(double ax, double ay, double bx, double by, double px, double py)
		{
			double dx = bx - ax, dy = by - ay;
			double lengthSquared = dx * dx + dy * dy;
			// t projects P onto the segment and is clamped to the endpoints. For A(0,0), B(2,0)
			// and P(3,1), t = 1.5 clamps to 1, giving a squared distance of 2; a zero-length
			// segment uses A.
			double t = lengthSquared == 0 ? 0 : Math.Clamp(((px - ax) * dx + (py - ay) * dy) / lengthSquared, 0, 1);
			
			return (ax + t * dx - px) * (ax + t * dx - px) + (ay + t * dy - py) * (ay + t * dy - py);
		}

		public static Polygon RoundedRect(double left, double top, double right, double bottom, double radius)
		{
			// The radius is capped at half the shorter side so opposite arcs cannot cross.
			radius = Math.Min(radius, Math.Min(right - left, bottom - top) / 2);
			PathBuilder path = new();

			if (radius <= 0)
			{
				path.MoveTo(left, top);
				path.LineTo(right, top);
				path.LineTo(right, bottom);
				path.LineTo(left, bottom);
				
				return path.Build();
			}
			
			// Goes clockwise on screen (y down): top edge, then the top-right arc from −π/2 to 0,
			// and so on around.
			path.MoveTo(left + radius, top);
			path.LineTo(right - radius, top);
			path.ArcTo(right - radius, top + radius, radius, -Math.PI / 2, 0);
			path.LineTo(right, bottom - radius);
			path.ArcTo(right - radius, bottom - radius, radius, 0, Math.PI / 2);
			path.LineTo(left + radius, bottom);
			path.ArcTo(left + radius, bottom - radius, radius, Math.PI / 2, Math.PI);
			path.LineTo(left, top + radius);
			path.ArcTo(left + radius, top + radius, radius, Math.PI, Math.PI * 1.5);
			
			return path.Build();
		}

		/// <summary>
		/// Each corner is replaced by an arc tangent to both edges it joins.
		/// </summary>
		public static Polygon RoundedTriangle(double apexX, double apexY, double width, double baseY, double radius)
		{
			System.ValueTuple<double, double>[] points =
			[
				new(apexX, apexY),
				new(apexX + width / 2, baseY),
				new(apexX - width / 2, baseY)
			];
			
			PathBuilder path = new();
			for (int i = 0; i < 3; i++)
			{
				System.ValueTuple<double, double> prev = points[(i + 2) % 3];
				double prevX = prev.Item1, prevY = prev.Item2;
				System.ValueTuple<double, double> current = points[i];
				double curX = current.Item1, curY = current.Item2;
				System.ValueTuple<double, double> next = points[(i + 1) % 3];
				double nextX = next.Item1, nextY = next.Item2;
				
				double inX = prevX - curX, inY = prevY - curY;
				double outX = nextX - curX, outY = nextY - curY;
				double inLength = Math.Sqrt(inX * inX + inY * inY);
				double outLength = Math.Sqrt(outX * outX + outY * outY);
				
				inX /= inLength;
				inY /= inLength;
				outX /= outLength;
				outY /= outLength;
				
				// Half the interior angle; for an equilateral corner this is 30°.
				double halfAngle = Math.Acos(Math.Clamp(inX * outX + inY * outY, -1, 1)) / 2;
				// Tangent distance from the corner is r / tan(half), about 1.73r at 30°.
				double offset = radius / Math.Tan(halfAngle);
				double startX = curX + inX * offset, startY = curY + inY * offset, endX = curX + outX * offset, endY = curY + outY * offset;
				
				double bisectorX = inX + outX, bisectorY = inY + outY;
				double bisectorLength = Math.Sqrt(bisectorX * bisectorX + bisectorY * bisectorY);
				// The arc centre lies on the bisector at r / sin(half), which is 2r at 30°.
				double centerX = curX + bisectorX / bisectorLength * (radius / Math.Sin(halfAngle)), centerY = curY + bisectorY / bisectorLength * (radius / Math.Sin(halfAngle));
				
				double startAngle = Math.Atan2(startY - centerY, startX - centerX), endAngle = Math.Atan2(endY - centerY, endX - centerX);
				// Makes the arc sweep toward increasing angles.
				while (endAngle < startAngle)
				{
					endAngle += 2 * Math.PI;
				}
				
				// The first corner opens the path, later corners join with straight edges, and the
				// polygon closes the last edge.
				if (i == 0)
				{
					path.MoveTo(startX, startY);
				}
				else
				{
					path.LineTo(startX, startY);
				}
				
				path.ArcTo(centerX, centerY, radius, startAngle, endAngle);
			}
			
			return path.Build();
		}
	}

	/// <summary>
	/// Collects one open list of vertices; MoveTo only appends a point, so only one contour is
	/// supported.
	/// </summary>
	private sealed class PathBuilder
	{
		private readonly List<double> _x = [], _y = [];

		private double LastX => _x[^1];
		private double LastY => _y[^1];

		public void MoveTo(double x, double y)
		{
			_x.Add(x);
			_y.Add(y);
		}

		public void LineTo(double x, double y)
		{
			_x.Add(x);
			_y.Add(y);
		}

		/// <summary>
		/// Flattens the Bézier into 24 segments starting from the last point, so a point must
		/// already exist.
		/// </summary>
		public void CubicTo(double c1x, double c1y, double c2x, double c2y, double x, double y)
		{
			double startX = LastX, startY = LastY;
			for (int k = 1; k <= 24; k++)
			{
				double t = k / 24.0, u = 1 - t;
				LineTo(u * u * u * startX + 3 * u * u * t * c1x + 3 * u * t * t * c2x + t * t * t * x, u * u * u * startY + 3 * u * u * t * c1y + 3 * u * t * t * c2y + t * t * t * y);
			}
		}

		public void QuadTo(double cx, double cy, double x, double y)
		{
			double startX = LastX, startY = LastY;
			for (int k = 1; k <= 8; k++)
			{
				double t = k / 8.0, u = 1 - t;
				LineTo(u * u * startX + 2 * u * t * cx + t * t * x, u * u * startY + 2 * u * t * cy + t * t * y);
			}
		}

		public void ArcTo(double cx, double cy, double radius, double startAngle, double endAngle)
		{
			// Uses about one step per 1/64 turn, with at least 4; a quarter turn gives 16 steps
			// and 17 points, including the start point.
			int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(endAngle - startAngle) / ((2 * Math.PI) / 64)));
			for (int k = 0; k <= steps; k++)
			{
				double angle = startAngle + (endAngle - startAngle) * k / steps;
				LineTo(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle));
			}
		}

		public Polygon Build() => new(_x.ToArray(), _y.ToArray());
	}
}
