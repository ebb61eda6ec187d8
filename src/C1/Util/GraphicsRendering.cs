namespace C1.Util
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Numerics;
    using C1.Excel;
    using GrapeCity.Documents.Drawing;
    using GrapeCity.Documents.Imaging;

    /// <summary>
    /// Implements <see cref="IRendering"/> over a <see cref="GcGraphics"/> (a bitmap or an SVG).
    /// Coordinates are passed to the graphics unchanged (one unit = one point, see <see cref="ToDeviceUnits"/>).
    /// </summary>
    public class GraphicsRendering : IFlowRendering, IRendering, System.IDisposable
    {
        /// <summary>
        /// Stroke state is applied only when a pen is built at draw time. Changing it never affects
        /// shapes already drawn.
        /// </summary>
        private Color _strokeColor = Color.Black;
        private float _strokeWidth = 1f;
        private DashStyle _dashStyle = DashStyle.Solid;
        private float[] _dashPattern;
        private object _fill;
        private XLFont _font;
        /// <summary>
        /// Mirrors every clip pushed on the graphics, so ClipRect can be read back. Each push and
        /// pop must touch both stacks to keep them in step.
        /// </summary>
        private readonly Stack<RectangleF> _clipRects = new Stack<RectangleF>();

        /// <summary>
        /// Creates a new instance of the <see cref="GraphicsRendering"/> drawing on the specified graphics.
        /// </summary>
        /// <param name="graphics">The <see cref="GcGraphics"/> to draw on.</param>
        [System.CLSCompliant(false)]
        public GraphicsRendering(GcGraphics graphics)
        {
            Graphics = graphics;
        }

        /// <summary>
        /// Gets the graphics drawn on (null after <see cref="Dispose"/>).
        /// </summary>
        [System.CLSCompliant(false)]
        public GcGraphics Graphics { get; private set; }

        /// <summary>
        /// Gets or sets the licence key handed to the graphics libraries.
        /// </summary>
        public static string LicenseKey { get; set; }

        /// <summary>
        /// Converts a length in points to device units (the identity: device units are points).
        /// </summary>
        /// <param name="value">The length in points.</param>
        public static float ToDeviceUnits(float value) => value;

        /// <summary>
        /// Releases the graphics.
        /// </summary>
        public virtual void Dispose()
        {
            // Graphics is set to null afterwards, so a second call does nothing. Any other member
            // that uses Graphics after this fails.
            Graphics?.Dispose();
            Graphics = null;
        }

        /// <summary>
        /// Gets the current clipping rectangle.
        /// </summary>
        public virtual RectangleF ClipRect =>
            _clipRects.Count > 0 ? _clipRects.Peek() : new RectangleF(0, 0, Graphics.Width, Graphics.Height);

        /// <summary>
        /// Sets the stroke: a <see cref="Color"/> (transparent means no stroke) or a <see cref="Pen"/>.
        /// </summary>
        public virtual void SetStroke(object brush)
        {
            switch (brush)
            {
                case Pen pen:
                    _strokeColor = pen.Color;
                    _strokeWidth = pen.Width;
                    _dashStyle = pen.DashStyle;
                    _dashPattern = pen.DashPattern;
                    break;
                // A plain colour resets the dash to solid but keeps the current width.
                case Color color:
                    _strokeColor = color;
                    _dashStyle = DashStyle.Solid;
                    _dashPattern = null;
                    break;
                default:
                    // Anything other than a pen or a colour, null included, turns the stroke off.
                    // The dash settings are kept.
                    _strokeColor = Color.Transparent;
                    break;
            }
        }

        /// <summary>
        /// Sets the stroke thickness.
        /// </summary>
        public virtual void SetStrokeThickness(double thickness)
        {
            _strokeWidth = (float)thickness;
        }

        /// <summary>
        /// Sets the dash pattern of the stroke in stroke widths (null for a solid stroke).
        /// </summary>
        public virtual void SetStrokePattern(double[] pattern)
        {
            // An empty pattern counts as solid, like null.
            if (pattern == null || pattern.Length == 0)
            {
                _dashStyle = DashStyle.Solid;
                _dashPattern = null;
            }
            else
            {
                _dashStyle = DashStyle.Custom;
                _dashPattern = System.Array.ConvertAll(pattern, v => (float)v);
            }
        }

        /// <summary>
        /// Sets the fill: a <see cref="Color"/> (transparent means no fill) or a <see cref="HatchBrush"/>.
        /// </summary>
        public virtual void SetFill(object brush)
        {
            switch (brush)
            {
                // A fully transparent colour is stored as no fill, so filling is skipped instead
                // of painting nothing.
                case Color color when color.A > 0:
                    _fill = color;
                    break;
                case HatchBrush hatch:
                    _fill = hatch;
                    break;
                // Unknown brush types clear the fill rather than keep the previous one.
                default:
                    _fill = null;
                    break;
            }
        }

        /// <summary>
        /// Sets the <see cref="XLFont"/> of the text drawn next (null is ignored).
        /// </summary>
        public virtual void SetFont(object font)
        {
            // Anything that is not an XLFont, null included, leaves the current font in place.
            if (font is XLFont xlFont)
            {
                _font = xlFont;
            }
        }

        /// <summary>
        /// Applies a <see cref="Matrix3x2"/> inside the current transformation.
        /// </summary>
        public virtual void PushTransform(object transform)
        {
            // A non-matrix argument still pushes the identity, so every push keeps a matching
            // PopTransform.
            Graphics.PushTransform(transform is Matrix3x2 matrix ? matrix : Matrix3x2.Identity);
        }

        /// <summary>
        /// Restores the transformation before the last <see cref="PushTransform"/>.
        /// </summary>
        public virtual void PopTransform()
        {
            Graphics.PopTransform();
        }

        /// <summary>
        /// Clips to a rectangle.
        /// </summary>
        public virtual void PushClipRect(double x, double y, double w, double h)
        {
            var rect = new RectangleF((float)x, (float)y, (float)w, (float)h);
            _clipRects.Push(rect);
            Graphics.PushClip(rect);
        }

        /// <summary>
        /// Clips to a rectangle.
        /// </summary>
        public virtual void PushClipRect(RectangleF rectangle)
        {
            PushClipRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        /// <summary>
        /// Clips to a path given as points and <see cref="X1PathPointType"/> types.
        /// </summary>
        public virtual void PushClipPath(double[] xs, double[] ys, byte[] types)
        {
            // Re-pushes the enclosing rectangle to keep both stacks the same depth. While a path
            // clip is active, ClipRect reports that rectangle, not the path bounds.
            _clipRects.Push(ClipRect);
            using (var path = CreatePath(xs, ys, types, true))
            {
                Graphics.PushClip(path);
            }
        }

        /// <summary>
        /// Restores the clipping before the last PushClipRect or <see cref="PushClipPath"/>.
        /// </summary>
        public virtual void PopClip()
        {
            // The graphics clip is popped even when the mirror stack is already empty.
            if (_clipRects.Count > 0)
            {
                _clipRects.Pop();
            }
            Graphics.PopClip();
        }

        /// <summary>
        /// Draws a line with the stroke.
        /// </summary>
        public virtual void DrawLine(double x1, double y1, double x2, double y2)
        {
            var pen = CreatePen();
            if (pen != null)
            {
                Graphics.DrawLine(new PointF((float)x1, (float)y1), new PointF((float)x2, (float)y2), pen);
            }
        }

        /// <summary>
        /// Draws connected lines with the stroke.
        /// </summary>
        public virtual void DrawLines(double[] xs, double[] ys)
        {
            var pen = CreatePen();
            // Fewer than two points, or a transparent stroke, draws nothing.
            if (pen != null && xs.Length > 1)
            {
                var types = new byte[xs.Length];
                // Only the points after the first are marked Line; the first keeps the default
                // value.
                for (var i = 1; i < types.Length; i++)
                {
                    types[i] = (byte)X1PathPointType.Line;
                }
                using (var path = CreatePath(xs, ys, types, false))
                {
                    Graphics.DrawPath(path, pen);
                }
            }
        }

        /// <summary>
        /// Fills a rectangle with the fill, then outlines it with the stroke.
        /// </summary>
        public virtual void DrawRect(double x, double y, double w, double h)
        {
            var rect = new RectangleF((float)x, (float)y, (float)w, (float)h);
            // The fill goes first so the outline stays on top of it.
            switch (_fill)
            {
                case Color color:
                    Graphics.FillRectangle(rect, color);
                    break;
                case HatchBrush hatch:
                    Graphics.FillRectangle(rect, hatch);
                    break;
            }
            var pen = CreatePen();
            if (pen != null)
            {
                Graphics.DrawRectangle(rect, pen);
            }
        }

        /// <summary>
        /// Draws a rectangle with rounded corners.
        /// </summary>
        public virtual void DrawRoundRect(double x, double y, double w, double h, double rx = 0d, double ry = 0d)
        {
            using (var path = new XLPath())
            {
                path.AddRoundRect(new RectangleF((float)x, (float)y, (float)w, (float)h), new SizeF((float)rx, (float)ry));
                path.Draw(this);
            }
        }

        /// <summary>
        /// Draws a closed polygon.
        /// </summary>
        public virtual void DrawPolygon(double[] xs, double[] ys)
        {
            using (var path = new XLPath())
            {
                path.AddPolygon(ToPoints(xs, ys));
                path.Draw(this);
            }
        }

        /// <summary>
        /// Draws an ellipse.
        /// </summary>
        public virtual void DrawEllipse(double cx, double cy, double rx, double ry)
        {
            using (var path = new XLPath())
            {
                // Centre and radii become a bounding box: cx 10 with rx 4 gives x 6 and width 8.
                path.AddEllipse(new RectangleF((float)(cx - rx), (float)(cy - ry), (float)(2 * rx), (float)(2 * ry)));
                path.Draw(this);
            }
        }

        /// <summary>
        /// Draws an elliptical arc with the stroke; angles in degrees, clockwise from the x axis.
        /// </summary>
        public virtual void DrawArc(double cx, double cy, double rx, double ry, double angle, double sweep)
        {
            var points = ArcPoints(cx, cy, rx, ry, angle, sweep);
            var xs = new double[points.Count];
            var ys = new double[points.Count];
            for (var i = 0; i < points.Count; i++)
            {
                xs[i] = points[i].X;
                ys[i] = points[i].Y;
            }
            // Drawn as an open polyline, so an arc is stroked and never filled.
            DrawLines(xs, ys);
        }

        /// <summary>
        /// Draws a pie segment; angles in degrees, clockwise from the x axis.
        /// </summary>
        public virtual void DrawPieSegment(double cx, double cy, double rx, double ry, double angle, double sweep)
        {
            var points = ArcPoints(cx, cy, rx, ry, angle, sweep);
            // The centre is put first, so the polygon runs out to the arc and closes back through
            // the centre.
            points.Insert(0, new PointF((float)cx, (float)cy));
            using (var path = new XLPath())
            {
                path.AddPolygon(points.ToArray());
                path.Draw(this);
            }
        }

        /// <summary>
        /// Draws a segment of a ring; angles in degrees, clockwise from the x axis.
        /// </summary>
        public virtual void DrawDonutSegment(double cx, double cy, double rx, double ry, double innerRx, double innerRy, double angle, double sweep)
        {
            var points = ArcPoints(cx, cy, rx, ry, angle, sweep);
            var inner = ArcPoints(cx, cy, innerRx, innerRy, angle, sweep);
            // The inner arc runs backwards, so the outline goes out along the outer arc and
            // returns along the inner one. This forms one ring-shaped polygon.
            inner.Reverse();
            points.AddRange(inner);
            using (var path = new XLPath())
            {
                path.AddPolygon(points.ToArray());
                path.Draw(this);
            }
        }

        /// <summary>
        /// Fills a path with the fill, then outlines it with the stroke.
        /// </summary>
        /// <param name="xs">X coordinates of the points.</param>
        /// <param name="ys">Y coordinates of the points.</param>
        /// <param name="types">The <see cref="X1PathPointType"/> of each point.</param>
        /// <param name="close">Whether to close the last figure.</param>
        public virtual void DrawPath(double[] xs, double[] ys, byte[] types, bool close)
        {
            using (var path = CreatePath(xs, ys, types, close))
            {
                switch (_fill)
                {
                    case Color color:
                        Graphics.FillPath(path, color);
                        break;
                    case HatchBrush hatch:
                        Graphics.FillPath(path, hatch);
                        break;
                }
                var pen = CreatePen();
                if (pen != null)
                {
                    Graphics.DrawPath(path, pen);
                }
            }
        }

        /// <summary>
        /// Draws an <see cref="Image"/> or a <see cref="GcBitmap"/> scaled into a rectangle.
        /// </summary>
        public virtual void DrawImage(object source, double x, double y, double w, double h)
        {
            // Sources other than Image or GcBitmap draw nothing.
            var image = source as Image;
            if (source is GcBitmap bitmap)
            {
                // A GcBitmap is encoded as PNG and decoded back before drawing.
                image = SvgRendering.ToImage(bitmap);
            }
            if (image != null)
            {
                Graphics.DrawImage(image, new RectangleF((float)x, (float)y, (float)w, (float)h));
            }
        }

        /// <summary>
        /// Measures a string with the current font; with a width above 0 the text wraps at that width.
        /// </summary>
        /// <returns>The width and the height of the text.</returns>
        public virtual (double, double) MeasureString(string s, double width = 0d)
        {
            // Null measures like an empty string: one line tall.
            s = s ?? string.Empty;
            if (width > 0)
            {
                var layout = new XLTextLayout { Width = (float)width, WordWrap = true };
                layout.Ranges.Add(new XLTextRange { Font = CurrentFont, Text = s });
                var size = layout.Measure(this);
                return (size.Width, size.Height);
            }

            var format = CreateTextFormat();
            // Each line is measured alone and the widest one wins. Trimming '\r' makes CRLF text
            // measure the same as LF text.
            var lines = s.Split('\n');
            double w = 0;
            foreach (var line in lines)
            {
                w = System.Math.Max(w, Graphics.MeasureString(line.TrimEnd('\r'), format).Width);
            }
            // Height is one line spacing per line: 3 lines at 14.4 give 43.2.
            return (w, LineSpacing(format) * lines.Length);
        }

        /// <summary>
        /// Draws a string with the current font; (x, y) is the top-left corner of the first line.
        /// </summary>
        public virtual void DrawString(string s, double x, double y)
        {
            if (string.IsNullOrEmpty(s))
            {
                return;
            }
            var format = CreateTextFormat();
            var font = format.Font;
            // The ascent turns the top-left y into a baseline. Size 12 with an ascender of 800 in
            // a 1000-unit em gives 9.6.
            var ascent = format.FontSize * font.HorizontalAscender / font.UnitsPerEm;
            var lineSpacing = LineSpacing(format);
            var lines = s.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // Line i sits i line spacings below the first baseline.
                var baseline = new PointF((float)x, (float)(y + ascent + i * lineSpacing));
                Graphics.DrawString(lines[i].TrimEnd('\r'), format, baseline);
            }
        }

        /// <summary>
        /// Draws a string wrapped and aligned in a rectangle.
        /// </summary>
        /// <param name="horz">The horizontal <see cref="TextAlignType"/>.</param>
        /// <param name="vert">The vertical <see cref="TextAlignType"/>.</param>
        public virtual void DrawString(string s, double x, double y, double w, double h, byte horz = 0, byte vert = 0)
        {
            var layout = new XLTextLayout
            {
                Width = (float)w,
                Height = (float)h,
                HorizAlign = (TextAlignType)horz,
                VertAlign = (TextAlignType)vert,
                WordWrap = true,
            };
            layout.Ranges.Add(new XLTextRange { Font = CurrentFont, Text = s ?? string.Empty });
            layout.Draw(this, new PointF((float)x, (float)y));
        }

        /// <summary>
        /// The default font is created once and kept, so later calls reuse it.
        /// </summary>
        private XLFont CurrentFont => _font ?? (_font = new XLFont("Arial", 11f));

        private Pen CreatePen()
        {
            // A transparent stroke gives no pen, and callers skip the outline.
            if (_strokeColor.A == 0)
            {
                return null;
            }
            return new Pen(_strokeColor, _strokeWidth) { DashStyle = _dashStyle, DashPattern = _dashPattern };
        }

        private GrapeCity.Documents.Text.TextFormat CreateTextFormat()
        {
            var font = CurrentFont;
            return new GrapeCity.Documents.Text.TextFormat
            {
                Font = font,
                FontSize = font.FontSize,
                ForeColor = font.Color == Color.FromArgb(254, 255, 255, 255) ? Color.Black : font.Color,
                FontBold = font.Bold,
                FontItalic = font.Italic,
                Underline = font.Underline != XLUnderlineStyle.None,
                Strikethrough = font.Strikeout,
            };
        }

        /// <summary>
        /// Converts font units to points: size 12 with a line spacing of 1200 in a 1000-unit em
        /// gives 14.4.
        /// </summary>
        private static float LineSpacing(GrapeCity.Documents.Text.TextFormat format) =>
            format.FontSize * format.Font.HorizontalLineSpacing / format.Font.UnitsPerEm;

        // decodes points typed by X1PathPointType (CloseSubpath flags the last point of a closed figure)
        private GcGraphicsPath CreatePath(double[] xs, double[] ys, byte[] types, bool close)
        {
            var path = Graphics.CreatePath();
            // Points beyond the shortest of the three arrays are ignored.
            var count = System.Math.Min(types.Length, System.Math.Min(xs.Length, ys.Length));
            var open = false;
            for (var i = 0; i < count; i++)
            {
                var p = new PointF((float)xs[i], (float)ys[i]);
                // Only the low seven bits choose the segment kind. The close flag is tested
                // separately below.
                switch ((X1PathPointType)(types[i] & 0x7F))
                {
                    case X1PathPointType.Start:
                        // A new Start ends any open figure as open, never closed.
                        if (open)
                        {
                            path.EndFigure(FigureEnd.Open);
                        }
                        path.BeginFigure(p);
                        open = true;
                        break;
                    case X1PathPointType.Line:
                        path.AddLine(p);
                        break;
                    case X1PathPointType.QBezier:
                        // A quadratic curve uses the next point as its end and skips it. When that
                        // point is missing, the curve is dropped.
                        if (i + 1 < count)
                        {
                            path.AddQuadraticBezier(p, new PointF((float)xs[i + 1], (float)ys[i + 1]));
                            i += 1;
                        }
                        break;
                    case X1PathPointType.Bezier:
                        // A cubic curve uses the next two points. When fewer remain, the curve is
                        // dropped.
                        if (i + 2 < count)
                        {
                            path.AddBezier(p, new PointF((float)xs[i + 1], (float)ys[i + 1]), new PointF((float)xs[i + 2], (float)ys[i + 2]));
                            i += 2;
                        }
                        break;
                }
                // Read after the index has moved past a curve's points, so the close flag counts
                // on the last point of the segment.
                if ((types[i] & (byte)X1PathPointType.CloseSubpath) != 0 && open)
                {
                    path.EndFigure(FigureEnd.Closed);
                    open = false;
                }
            }
            if (open)
            {
                // A figure left open by its types closes only when the caller asks for it.
                path.EndFigure(close ? FigureEnd.Closed : FigureEnd.Open);
            }
            return path;
        }

        private static PointF[] ToPoints(double[] xs, double[] ys)
        {
            var points = new PointF[System.Math.Min(xs.Length, ys.Length)];
            for (var i = 0; i < points.Length; i++)
            {
                points[i] = new PointF((float)xs[i], (float)ys[i]);
            }
            return points;
        }

        // points of an elliptical arc, at most 6 degrees apart
        private static List<PointF> ArcPoints(double cx, double cy, double rx, double ry, double angle, double sweep)
        {
            // One step per 6 degrees, at least one. A 90-degree sweep gives 15 steps and 16
            // points; a zero sweep gives two equal points.
            var steps = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Abs(sweep) / 6));
            var points = new List<PointF>(steps + 1);
            for (var i = 0; i <= steps; i++)
            {
                // A negative sweep walks the angle backwards from the start.
                var a = (angle + sweep * i / steps) * System.Math.PI / 180;
                points.Add(new PointF((float)(cx + rx * System.Math.Cos(a)), (float)(cy + ry * System.Math.Sin(a))));
            }
            return points;
        }
    }

    /// <summary>
    /// Conversions between <see cref="Image"/>, <see cref="GcBitmap"/> and encoded data, and image colour changes.
    /// </summary>
    public static class SvgRendering
    {
        /// <summary>
        /// Encodes a bitmap as a PNG <see cref="Image"/>.
        /// </summary>
        [System.CLSCompliant(false)]
        public static Image ToImage(this GcBitmap bitmap)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                // The bitmap passes through PNG bytes, so the Image holds an encoded copy, not a
                // live view of the pixels.
                bitmap.SaveAsPng(stream);
                return Image.FromBytes(stream.ToArray(), 0);
            }
        }

        /// <summary>
        /// Creates an <see cref="Image"/> from encoded data (null when it cannot be decoded).
        /// </summary>
        [System.CLSCompliant(false)]
        public static Image ToImage(this byte[] data) => Image.FromBytes(data, 0);

        /// <summary>
        /// Creates an <see cref="Image"/> from a stream of encoded data (null when it cannot be decoded).
        /// </summary>
        [System.CLSCompliant(false)]
        public static Image ToImage(this System.IO.Stream stream) => Image.FromStream(stream, true, 0);

        /// <summary>
        /// Creates an <see cref="Image"/> from an image file (null when it cannot be decoded).
        /// </summary>
        [System.CLSCompliant(false)]
        public static Image ToImage(this string fileName) => Image.FromBytes(System.IO.File.ReadAllBytes(fileName), 0);

        /// <summary>
        /// Decodes an <see cref="Image"/> into a <see cref="GcBitmap"/>.
        /// </summary>
        [System.CLSCompliant(false)]
        public static GcBitmap ToGcBitmap(this Image image)
        {
            var bitmap = new GcBitmap();
            bitmap.Load(image.GetEncodedBytes());
            return bitmap;
        }

        /// <summary>
        /// Makes a black and white copy of an image (luma of 128 and above becomes white).
        /// </summary>
        [System.CLSCompliant(false)]
        public static Image ToBlackWhiteImage(Image image) => MapPixels(image, luma => luma >= 128 ? 255 : 0);

        /// <summary>
        /// Makes a grayscale copy of an image.
        /// </summary>
        [System.CLSCompliant(false)]
        public static Image ToGrayscaleImage(Image image) => MapPixels(image, luma => luma);

        /// <summary>
        /// Transforms a point by a matrix.
        /// </summary>
        public static PointF Transform(this Matrix3x2 matrix, PointF point)
        {
            // Uses the System.Numerics row-vector form: x' = x·M11 + y·M21 + M31.
            var v = Vector2.Transform(new Vector2(point.X, point.Y), matrix);
            return new PointF(v.X, v.Y);
        }

        /// <summary>
        /// Works on a decoded copy, so the source image is never changed. The map must return 0 to
        /// 255, so each channel fits one byte.
        /// </summary>
        private static Image MapPixels(Image image, System.Func<int, int> map)
        {
            using (var bitmap = image.ToGcBitmap())
            {
                for (var y = 0; y < bitmap.PixelHeight; y++)
                {
                    for (var x = 0; x < bitmap.PixelWidth; x++)
                    {
                        var argb = bitmap[x, y];
                        // Weights red, green and blue at 0.299, 0.587 and 0.114. Pure red gives
                        // 76, which is black in ToBlackWhiteImage; pure green gives 150, which is
                        // white.
                        var luma = (int)System.Math.Round(0.299 * ((argb >> 16) & 0xFF) + 0.587 * ((argb >> 8) & 0xFF) + 0.114 * (argb & 0xFF));
                        var v = (uint)map(luma);
                        // Alpha is kept, and the mapped value goes into all three colour channels.
                        bitmap[x, y] = (argb & 0xFF000000) | (v << 16) | (v << 8) | v;
                    }
                }
                return bitmap.ToImage();
            }
        }
    }
}
