// Stand-in for the outside library GrapeCity.Documents.Drawing (GcDocs drawing types), which cannot be had here.
// Written from the callers in src/; drawing hands on to SkiaSharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Numerics;
using SkiaSharp;

namespace GrapeCity.Documents.Drawing
{
	/// <summary>Formats an <see cref="Image"/> can hold, found from the encoded data's magic bytes.</summary>
	public enum EncodedImageFormat
	{
		/// <summary>Not one of the formats below (but decodable).</summary>
		Unknown,
		/// <summary>JPEG.</summary>
		Jpeg,
		/// <summary>PNG.</summary>
		Png,
		/// <summary>GIF.</summary>
		Gif,
		/// <summary>BMP.</summary>
		Bmp,
		/// <summary>TIFF.</summary>
		Tiff,
	}

	/// <summary>An encoded raster image: keeps its original bytes, format, pixel size and resolution.</summary>
	public class Image : IDisposable
	{
		private readonly byte[] _data;

		private Image(byte[] data, EncodedImageFormat format, int width, int height, float hRes, float vRes)
		{
			_data = data;
			EncodedFormat = format;
			Width = width;
			Height = height;
			HorizontalResolution = hRes;
			VerticalResolution = vRes;
		}

		/// <summary>Width in pixels.</summary>
		public int Width { get; }

		/// <summary>Height in pixels.</summary>
		public int Height { get; }

		/// <summary>Horizontal resolution in dpi (0 when the data does not say).</summary>
		public float HorizontalResolution { get; }

		/// <summary>Vertical resolution in dpi (0 when the data does not say).</summary>
		public float VerticalResolution { get; }

		/// <summary>The format of the original encoded data.</summary>
		public EncodedImageFormat EncodedFormat { get; }

		/// <summary>Returns a copy of the original encoded bytes.</summary>
		public byte[] GetEncodedBytes() => (byte[])_data.Clone();

		/// <summary>Creates an image from encoded data; null when the data cannot be decoded.</summary>
		public static Image FromBytes(byte[] data, int frame = 0)
		{
			if (data == null || data.Length == 0)
				return null;
			using (var codec = SKCodec.Create(new MemoryStream(data, false)))
			{
				if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
					return null;
				ReadResolution(data, out float hr, out float vr);
				return new Image((byte[])data.Clone(), Sniff(data), codec.Info.Width, codec.Info.Height, hr, vr);
			}
		}

		/// <summary>Creates an image from a stream of encoded data; null when the data cannot be decoded.</summary>
		public static Image FromStream(Stream stream, bool keepOpen = false, int frame = 0)
		{
			if (stream == null)
				return null;
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			if (!keepOpen)
				stream.Dispose();
			return FromBytes(ms.ToArray(), frame);
		}

		internal SKImage ToSKImage() => SKImage.FromEncodedData(_data);

		/// <summary>Releases the image (nothing unmanaged is held).</summary>
		public void Dispose()
		{
		}

		private static EncodedImageFormat Sniff(byte[] d)
		{
			if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF)
				return EncodedImageFormat.Jpeg;
			if (d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
				return EncodedImageFormat.Png;
			if (d.Length >= 4 && d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x38)
				return EncodedImageFormat.Gif;
			if (d.Length >= 2 && d[0] == 0x42 && d[1] == 0x4D)
				return EncodedImageFormat.Bmp;
			if (d.Length >= 4 && ((d[0] == 0x49 && d[1] == 0x49 && d[2] == 0x2A && d[3] == 0) || (d[0] == 0x4D && d[1] == 0x4D && d[2] == 0 && d[3] == 0x2A)))
				return EncodedImageFormat.Tiff;
			return EncodedImageFormat.Unknown;
		}

		// dpi from PNG pHYs, JPEG JFIF APP0 or the BMP info header; 0 when absent
		private static void ReadResolution(byte[] d, out float h, out float v)
		{
			h = v = 0;
			switch (Sniff(d))
			{
				case EncodedImageFormat.Png:
					for (int p = 8; p + 12 <= d.Length;)
					{
						int len = (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
						if (len < 0)
							break;
						string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
						if (type == "pHYs" && len >= 9 && p + 17 <= d.Length && d[p + 16] == 1)
						{
							uint x = (uint)((d[p + 8] << 24) | (d[p + 9] << 16) | (d[p + 10] << 8) | d[p + 11]);
							uint y = (uint)((d[p + 12] << 24) | (d[p + 13] << 16) | (d[p + 14] << 8) | d[p + 15]);
							h = (float)Math.Round(x * 0.0254, 2);
							v = (float)Math.Round(y * 0.0254, 2);
							return;
						}
						if (type == "IDAT" || type == "IEND")
							return;
						p += 12 + len;
					}
					break;
				case EncodedImageFormat.Jpeg:
					if (d.Length >= 18 && d[2] == 0xFF && d[3] == 0xE0 && d[6] == 'J' && d[7] == 'F' && d[8] == 'I' && d[9] == 'F')
					{
						int unit = d[13], x = (d[14] << 8) | d[15], y = (d[16] << 8) | d[17];
						if (unit == 1) { h = x; v = y; }
						else if (unit == 2) { h = x * 2.54f; v = y * 2.54f; }
					}
					break;
				case EncodedImageFormat.Bmp:
					if (d.Length >= 46 && BitConverter.ToInt32(d, 14) >= 40)
					{
						h = (float)Math.Round(BitConverter.ToInt32(d, 38) * 0.0254, 2);
						v = (float)Math.Round(BitConverter.ToInt32(d, 42) * 0.0254, 2);
					}
					break;
			}
		}
	}

	/// <summary>Line dash styles.</summary>
	public enum DashStyle
	{
		/// <summary>Solid line.</summary>
		Solid,
		/// <summary>Dashes.</summary>
		Dash,
		/// <summary>Dots.</summary>
		Dot,
		/// <summary>Dash, dot.</summary>
		DashDot,
		/// <summary>Dash, dot, dot.</summary>
		DashDotDot,
		/// <summary><see cref="Pen.DashPattern"/> gives the dashes.</summary>
		Custom,
	}

	/// <summary>A pen: colour, width and dash.</summary>
	public class Pen
	{
		/// <summary>Creates a solid pen.</summary>
		public Pen(Color color, float width = 1)
		{
			Color = color;
			Width = width;
		}

		/// <summary>Pen colour.</summary>
		public Color Color { get; set; }

		/// <summary>Pen width.</summary>
		public float Width { get; set; }

		/// <summary>Dash style.</summary>
		public DashStyle DashStyle { get; set; }

		/// <summary>Dash and gap lengths in pen widths (used with <see cref="DashStyle.Custom"/>).</summary>
		public float[] DashPattern { get; set; }

		internal SKPaint ToPaint()
		{
			var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = GcGraphics.ToSK(Color), StrokeWidth = Width };
			float[] pattern = null;
			switch (DashStyle)
			{
				case DashStyle.Dash: pattern = new float[] { 3, 1 }; break;
				case DashStyle.Dot: pattern = new float[] { 1, 1 }; break;
				case DashStyle.DashDot: pattern = new float[] { 3, 1, 1, 1 }; break;
				case DashStyle.DashDotDot: pattern = new float[] { 3, 1, 1, 1, 1, 1 }; break;
				case DashStyle.Custom: pattern = DashPattern; break;
			}
			if (pattern != null && pattern.Length > 0)
			{
				float unit = Width > 0 ? Width : 1;
				int n = pattern.Length % 2 == 0 ? pattern.Length : pattern.Length * 2;
				var intervals = new float[n];
				for (int i = 0; i < n; i++)
					intervals[i] = Math.Max(pattern[i % pattern.Length] * unit, 0.01f);
				paint.PathEffect = SKPathEffect.CreateDash(intervals, 0);
			}
			return paint;
		}
	}

	/// <summary>Hatch patterns.</summary>
	public enum HatchStyle
	{
		/// <summary>Horizontal lines.</summary>
		Horizontal,
		/// <summary>Lines from bottom-left to top-right.</summary>
		UpwardDiagonal,
		/// <summary>Dashed lines from top-left to bottom-right.</summary>
		DashedDownwardDiagonal,
		/// <summary>Horizontal bricks.</summary>
		HorizontalBrick,
		/// <summary>Close vertical lines.</summary>
		NarrowVertical,
		/// <summary>Close horizontal lines.</summary>
		NarrowHorizontal,
		/// <summary>Wide lines from bottom-left to top-right.</summary>
		WideUpwardDiagonal,
		/// <summary>Plaid.</summary>
		Plaid,
	}

	/// <summary>A brush painting a hatch pattern of ForeColor over BackColor.</summary>
	public class HatchBrush
	{
		/// <summary>Creates a hatch brush.</summary>
		public HatchBrush(HatchStyle hatchStyle)
		{
			HatchStyle = hatchStyle;
			ForeColor = Color.Black;
			BackColor = Color.White;
		}

		/// <summary>The pattern.</summary>
		public HatchStyle HatchStyle { get; }

		/// <summary>Colour of the pattern lines.</summary>
		public Color ForeColor { get; set; }

		/// <summary>Colour behind the pattern.</summary>
		public Color BackColor { get; set; }

		// true where the 8x8 tile shows ForeColor
		internal bool IsFore(int x, int y)
		{
			switch (HatchStyle)
			{
				case HatchStyle.Horizontal: return y == 0;
				case HatchStyle.UpwardDiagonal: return (x + y) % 8 == 7;
				case HatchStyle.DashedDownwardDiagonal: return y < 4 && x == y;
				case HatchStyle.HorizontalBrick: return y == 0 || y == 4 || (y < 4 ? x == 0 : x == 4);
				case HatchStyle.NarrowVertical: return x % 2 == 0;
				case HatchStyle.NarrowHorizontal: return y % 2 == 0;
				case HatchStyle.WideUpwardDiagonal: return (x + y) % 8 >= 5;
				case HatchStyle.Plaid: return y < 4 ? (x + y) % 2 == 0 : x < 4;
			}
			return false;
		}

		internal SKShader CreateShader()
		{
			var bmp = new SKBitmap(8, 8);
			for (int y = 0; y < 8; y++)
				for (int x = 0; x < 8; x++)
					bmp.SetPixel(x, y, GcGraphics.ToSK(IsFore(x, y) ? ForeColor : BackColor));
			return SKShader.CreateBitmap(bmp, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
		}
	}

	/// <summary>How a path's interior is decided.</summary>
	public enum FillMode
	{
		/// <summary>Even-odd rule.</summary>
		Alternate,
		/// <summary>Non-zero winding rule.</summary>
		Winding,
	}

	/// <summary>How a figure ends.</summary>
	public enum FigureEnd
	{
		/// <summary>Left open.</summary>
		Open,
		/// <summary>Closed back to its start.</summary>
		Closed,
	}

	/// <summary>Direction of an arc.</summary>
	public enum SweepDirection
	{
		/// <summary>Clockwise.</summary>
		Clockwise,
		/// <summary>Counter-clockwise.</summary>
		CounterClockwise,
	}

	/// <summary>An elliptical arc segment.</summary>
	public struct ArcSegment
	{
		/// <summary>End point of the arc.</summary>
		public PointF Point { get; set; }

		/// <summary>Radii of the arc.</summary>
		public SizeF Size { get; set; }

		/// <summary>Rotation of the ellipse, in degrees.</summary>
		public float RotationAngle { get; set; }

		/// <summary>Sweep direction.</summary>
		public SweepDirection SweepDirection { get; set; }
	}

	/// <summary>A path that figures can be added to.</summary>
	public interface IPath
	{
	}

	/// <summary>A graphics path over an SKPathBuilder.</summary>
	public class GcGraphicsPath : IPath, IDisposable
	{
		private SKPathBuilder _builder = new SKPathBuilder();
		private bool _open;

		/// <summary>Fill mode of the path.</summary>
		public FillMode FillMode
		{
			get => _builder.FillType == SKPathFillType.EvenOdd ? FillMode.Alternate : FillMode.Winding;
			set => _builder.FillType = value == FillMode.Alternate ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
		}

		/// <summary>Starts a new figure at a point.</summary>
		public void BeginFigure(PointF point)
		{
			if (_open)
				EndFigure(FigureEnd.Open);
			_builder.MoveTo(point.X, point.Y);
			_open = true;
		}

		/// <summary>Adds a line to a point.</summary>
		public void AddLine(PointF point) => _builder.LineTo(point.X, point.Y);

		/// <summary>Adds a cubic Bézier.</summary>
		public void AddBezier(PointF p1, PointF p2, PointF end) => _builder.CubicTo(p1.X, p1.Y, p2.X, p2.Y, end.X, end.Y);

		/// <summary>Adds a quadratic Bézier.</summary>
		public void AddQuadraticBezier(PointF p1, PointF end) => _builder.QuadTo(p1.X, p1.Y, end.X, end.Y);

		/// <summary>Ends the current figure.</summary>
		public void EndFigure(FigureEnd end)
		{
			if (end == FigureEnd.Closed)
				_builder.Close();
			_open = false;
		}

		// a snapshot of the figures so far (the caller disposes it)
		internal SKPath Snapshot() => _builder.Snapshot();

		/// <summary>Releases the path.</summary>
		public void Dispose()
		{
			_builder?.Dispose();
			_builder = null;
		}
	}

	/// <summary>
	/// Common base of the bitmap and SVG graphics: draws on an SKCanvas. Coordinates are the canvas's own units,
	/// inside the pushed transforms and clips.
	/// </summary>
	public abstract class GcGraphics : IDisposable
	{
		private readonly List<object> _states = new List<object>();
		private int _baseSave;

		/// <summary>Creates graphics over a canvas of the given size.</summary>
		protected GcGraphics(float width, float height)
		{
			Width = width;
			Height = height;
		}

		/// <summary>The canvas drawn on (set by the derived class).</summary>
		protected SKCanvas Canvas { get; private set; }

		/// <summary>Sets the canvas to draw on.</summary>
		protected void SetCanvas(SKCanvas canvas)
		{
			Canvas = canvas;
			_baseSave = canvas.Save();
		}

		/// <summary>Width of the drawing surface.</summary>
		public float Width { get; }

		/// <summary>Height of the drawing surface.</summary>
		public float Height { get; }

		internal static SKColor ToSK(Color c) => new SKColor(c.R, c.G, c.B, c.A);

		/// <summary>Creates an empty path.</summary>
		public GcGraphicsPath CreatePath() => new GcGraphicsPath();

		/// <summary>Outlines a path.</summary>
		public void DrawPath(GcGraphicsPath path, Pen pen)
		{
			using (var paint = pen.ToPaint())
			using (var p = path.Snapshot())
				Canvas.DrawPath(p, paint);
		}

		/// <summary>Fills a path with a colour.</summary>
		public void FillPath(GcGraphicsPath path, Color color)
		{
			using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = ToSK(color) })
			using (var p = path.Snapshot())
				Canvas.DrawPath(p, paint);
		}

		/// <summary>Fills a path with a hatch brush.</summary>
		public void FillPath(GcGraphicsPath path, HatchBrush brush)
		{
			using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = brush.CreateShader() })
			using (var p = path.Snapshot())
				Canvas.DrawPath(p, paint);
		}

		/// <summary>Draws a line.</summary>
		public void DrawLine(PointF p1, PointF p2, Pen pen)
		{
			using (var paint = pen.ToPaint())
				Canvas.DrawLine(p1.X, p1.Y, p2.X, p2.Y, paint);
		}

		/// <summary>Outlines a rectangle.</summary>
		public void DrawRectangle(RectangleF rect, Pen pen)
		{
			using (var paint = pen.ToPaint())
				Canvas.DrawRect(SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height), paint);
		}

		/// <summary>Fills a rectangle with a colour.</summary>
		public void FillRectangle(RectangleF rect, Color color)
		{
			using (var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = ToSK(color) })
				Canvas.DrawRect(SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height), paint);
		}

		/// <summary>Fills a rectangle with a hatch brush.</summary>
		public void FillRectangle(RectangleF rect, HatchBrush brush)
		{
			using (var paint = new SKPaint { Style = SKPaintStyle.Fill, Shader = brush.CreateShader() })
				Canvas.DrawRect(SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height), paint);
		}

		/// <summary>Draws an image scaled into a rectangle.</summary>
		public void DrawImage(Image image, RectangleF rect)
		{
			using (var img = image.ToSKImage())
			{
				if (img != null)
					Canvas.DrawImage(img, SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height), new SKSamplingOptions(SKFilterMode.Linear));
			}
		}

		/// <summary>Draws one line of text; <paramref name="baseline"/> is the left end of its baseline.</summary>
		public void DrawString(string text, GrapeCity.Documents.Text.TextFormat format, PointF baseline)
		{
			if (string.IsNullOrEmpty(text))
				return;
			using (var font = format.CreateSKFont())
			using (var paint = new SKPaint { IsAntialias = true, Color = ToSK(format.ForeColor) })
			{
				Canvas.DrawText(text, baseline.X, baseline.Y, SKTextAlign.Left, font, paint);
				if (format.Underline || format.Strikethrough)
				{
					float w = font.MeasureText(text);
					var m = font.Metrics;
					float thick = Math.Max(format.FontSize / 15, 0.5f);
					if (format.Underline)
						Canvas.DrawRect(SKRect.Create(baseline.X, baseline.Y + (m.UnderlinePosition ?? format.FontSize / 10), w, m.UnderlineThickness ?? thick), paint);
					if (format.Strikethrough)
						Canvas.DrawRect(SKRect.Create(baseline.X, baseline.Y + (m.StrikeoutPosition ?? -format.FontSize / 3), w, m.StrikeoutThickness ?? thick), paint);
				}
			}
		}

		/// <summary>Measures one line of text: advance width and line height (ascent + descent + gap).</summary>
		public SizeF MeasureString(string text, GrapeCity.Documents.Text.TextFormat format)
		{
			using (var font = format.CreateSKFont())
			{
				var m = font.Metrics;
				float w = string.IsNullOrEmpty(text) ? 0 : font.MeasureText(text);
				return new SizeF(w, -m.Ascent + m.Descent + m.Leading);
			}
		}

		/// <summary>Applies a transform inside the current one until <see cref="PopTransform"/>.</summary>
		public void PushTransform(Matrix3x2 m)
		{
			_states.Add(m);
			Apply(m);
		}

		/// <summary>Undoes the last <see cref="PushTransform"/>.</summary>
		public void PopTransform() => Pop(typeof(Matrix3x2));

		/// <summary>Clips to a rectangle until <see cref="PopClip"/>.</summary>
		public void PushClip(RectangleF rect)
		{
			_states.Add(rect);
			Apply(rect);
		}

		/// <summary>Clips to a path until <see cref="PopClip"/>.</summary>
		public void PushClip(GcGraphicsPath path)
		{
			var copy = path.Snapshot();
			_states.Add(copy);
			Apply(copy);
		}

		/// <summary>Undoes the last PushClip.</summary>
		public void PopClip()
		{
			for (int i = _states.Count - 1; i >= 0; i--)
			{
				if (!(_states[i] is Matrix3x2))
				{
					(_states[i] as SKPath)?.Dispose();
					_states.RemoveAt(i);
					Reapply();
					return;
				}
			}
		}

		private void Pop(Type kind)
		{
			for (int i = _states.Count - 1; i >= 0; i--)
			{
				if (_states[i].GetType() == kind)
				{
					_states.RemoveAt(i);
					Reapply();
					return;
				}
			}
		}

		private void Reapply()
		{
			Canvas.RestoreToCount(_baseSave);
			_baseSave = Canvas.Save();
			foreach (var s in _states)
				Apply(s);
		}

		private void Apply(object s)
		{
			switch (s)
			{
				case Matrix3x2 m:
					var sk = new SKMatrix(m.M11, m.M21, m.M31, m.M12, m.M22, m.M32, 0, 0, 1);
					Canvas.Concat(in sk);
					break;
				case RectangleF r:
					Canvas.ClipRect(SKRect.Create(r.X, r.Y, r.Width, r.Height), SKClipOperation.Intersect, true);
					break;
				case SKPath p:
					Canvas.ClipPath(p, SKClipOperation.Intersect, true);
					break;
			}
		}

		/// <summary>Releases the canvas.</summary>
		public virtual void Dispose()
		{
			foreach (var s in _states)
				(s as SKPath)?.Dispose();
			_states.Clear();
			Canvas?.Dispose();
			Canvas = null;
		}
	}
}
