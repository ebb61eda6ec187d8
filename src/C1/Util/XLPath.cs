/*
 * Builds a vector path as a set of figures, each a run of move, line, cubic, quadratic and close
 * segments, and replays it as parallel point and type arrays that an IRendering draws, fills or
 * clips with. Callers either open a figure with BeginFigure, extend it with AddLine, AddBezier,
 * AddQuadraticBezier or AddArc, and finish it with EndFigure, which stores a copy of the open
 * list; or they call AddRect, AddRoundRect, AddEllipse, AddPolygon or AddPie, which store a
 * complete figure directly and leave the open one alone. Line, Bezier and ArcSegment additions
 * throw unless a figure has been begun. Bounds, drawing, clipping and transforms walk the finished
 * figures first and then the open list, which Close sets to null. Curves are kept either as cubic
 * segments or as polylines sampled every six degrees.
 */
namespace C1.Util
{
    using System.Drawing;
    using System.Numerics;
    using GrapeCity.Documents.Drawing;

    /// <summary>
    /// Provides path using similar API with <see cref="GcGraphicsPath"/>.
    /// </summary>
    public partial class XLPath : IPath, System.IDisposable
    {
        /// <summary>
        /// Finished figures, each an array snapshot; EndFigure and every shape method end theirs
        /// with a CloseSegment.
        /// </summary>
        private readonly System.Collections.Generic.List<Segment[]> _figures;
        /// <summary>
        /// The figure being built; null after Close, which most readers check before use.
        /// </summary>
        private System.Collections.Generic.List<Segment> _current;
        /// <summary>
        /// Only stored and returned by FillMode; Draw and PushClip here do not pass it on.
        /// </summary>
        private FillMode _fillMode;
        /// <summary>
        /// True between BeginFigure and EndFigure, CancelFigure or Close; AddLine, AddBezier,
        /// AddQuadraticBezier and AddArc(ArcSegment) refuse to run while it is false, and
        /// AddArcPoints uses it to choose between joining and starting a subpath.
        /// </summary>
        private bool _figureStarted;

        /// <summary>
        /// Constructs a path without segments.
        /// </summary>
        public XLPath()
        {
            // Both lists start empty, so until something is added StartPoint gives PointF.Empty
            // and GetBounds a zero-size rectangle at the origin.
            this._current = new System.Collections.Generic.List<Segment>();
            this._figures = new System.Collections.Generic.List<Segment[]>();
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            _current.Clear();
            _figures.Clear();
        }

        /// <summary>
        /// Gets the start point.
        /// </summary>
        public PointF StartPoint
        {
            get
            {
                // Returns on the first iteration, so only the first finished figure's leading
                // segment counts; that segment is taken to be a MoveSegment through an 'as' cast.
                foreach (var figure in _figures)
                {
                    return (figure[0] as MoveSegment).Point;
                }

                // With no finished figures the open figure's first segment is used.
                if (_current != null && _current.Count > 0)
                {
                    return (_current[0] as MoveSegment).Point;
                }

                // An empty path reports the origin, which GetBounds then uses as its seed.
                return PointF.Empty;
            }
        }

        /// <summary>
        /// Gets the end point.
        /// </summary>
        public PointF EndPoint
        {
            get
            {
                // Only the open figure is consulted; finished figures never supply an end point.
                if (_current != null && _current.Count > 0)
                {
                    // The last segment's own end is returned: Point for a move or line, EndPoint
                    // for either curve.
                    var segment = _current[_current.Count - 1];
                    switch (segment)
                    {
                        case MoveSegment start:
                            return start.Point;
                        case LineSegment line:
                            return line.Point;
                        case CubicSegment bezier:
                            return bezier.EndPoint;
                        case QuadraticSegment qbezier:
                            return qbezier.EndPoint;
                    }
                }

                // Reached when the open list is null or empty or ends in a CloseSegment, which
                // AddArc(RectangleF, ...) appends when no figure was begun.
                throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Gets a value that represents if path is closed.
        /// </summary>
        public bool IsClosed => _current == null;

        /// <summary>
        /// Gets a value that represents if path figure is started.
        /// </summary>
        public bool FigureStarted => _figureStarted;

        /// <summary>
        /// Gets a value that represents if path figure has segments.
        /// </summary>
        public bool FigureHasSegments => _current.Count > 0;

        /// <summary>
        /// Specifies how the interior of the path is determined.
        /// </summary>
        [System.CLSCompliant(false)]
        public void SetFillMode(FillMode fillMode)
        {
            _fillMode = fillMode;
        }

        /// <summary>
        /// Starts a new figure.
        /// </summary>
        /// <param name="point">A point that represents the start point.</param>
        public void BeginFigure(PointF point)
        {
            // Appends to whatever the open list already holds, so two BeginFigure calls without
            // EndFigure give one list with two MoveSegments.
            _current.Add(new MoveSegment { Point = point });
            _figureStarted = true;
        }

        /// <summary>
        /// Ends a figure.
        /// </summary>
        /// <param name="closed">Specify whether to close the figure.</param>
        public void EndFigure(bool closed)
        {
            // The marker is stored even when closed is false; AppendPathData turns it into a flag
            // on the last point only when Closed is true.
            _current.Add(new CloseSegment { Closed = closed });

            // ToArray copies the list, so the Clear below does not empty the stored figure; the
            // segment objects inside are shared, not copied.
            _figures.Add(_current.ToArray());

            _current.Clear();
            _figureStarted = false;
        }

        /// <summary>
        /// Ends a figure.
        /// </summary>
        [System.CLSCompliant(false)]
        public void EndFigure(FigureEnd figureEnd)
        {
            // Any FigureEnd value other than Closed counts as open.
            EndFigure(figureEnd == FigureEnd.Closed);
        }

        /// <summary>
        /// Cancels the current figure.
        /// </summary>
        public void CancelFigure()
        {
            // Discards every segment gathered since the last EndFigure; finished figures are
            // untouched.
            _current.Clear();
            _figureStarted = false;
        }

        /// <summary>
        /// Closes the path.
        /// </summary>
        public void Close()
        {
            // Drops the open list with any segments still in it, so they are no longer drawn,
            // bounded or transformed, and IsClosed turns true.
            _current = null;
            _figureStarted = false;
        }

        /// <summary>
        /// Calculates the smallest rectangle that encloses the path.
        /// </summary>
        public RectangleF GetBounds()
        {
            // Seeding with StartPoint keeps an empty path at a zero-size rectangle at the origin
            // instead of starting from extreme values.
            var s = StartPoint;
            var left = s.X;
            var top = s.Y;
            var right = s.X;
            var bottom = s.Y;
            // Control points count as well as end points, so a curve's box is that of its control
            // polygon, which contains the curve but can be larger. Example: AddRect of
            // (10,20,30,40) gives left 10, top 20, right 40, bottom 60, returned as (10,20,30,40).
            foreach (var figure in _figures)
            {
                UpdateBounds(figure, ref left, ref top, ref right, ref bottom);
            }

            if (_current != null)
            {
                UpdateBounds(_current, ref left, ref top, ref right, ref bottom);
            }

            return new RectangleF(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Gets the smallest rectangle that enclose path using a specified transformation.
        /// </summary> 
        public RectangleF GetBounds(Matrix3x2 worldTransform)
        {
            // Transforms the stored points in place, measures them, then maps them back with the
            // inverse.
            this.TransformBy(worldTransform);
            var bounds = GetBounds();
            // Only when the matrix has an inverse are the points restored; a singular matrix, such
            // as a zero scale, leaves them transformed, and float round trips can move points
            // slightly.
            if (Matrix3x2.Invert(worldTransform, out var inverse))
            {
                this.TransformBy(inverse); // the path keeps its own points
            }
            return bounds;
        }

        /// <summary>
        /// Appends an arc segment.
        /// </summary>
        /// <param name="arcSegment">Specify an <see cref="ArcSegment"/>.</param>
        [System.CLSCompliant(false)]
        public void AddArc(ArcSegment arcSegment)
        {
            // The arc continues the open figure from its current end point.
            if (!_figureStarted)
            {
                throw new System.ArgumentOutOfRangeException();
            }

            var rxx = arcSegment.Size.Width;
            var ryy = arcSegment.Size.Height;
            // Converts degrees to radians.
            var rotation = 0.017453292519943295 * arcSegment.RotationAngle;
            var turn = Matrix3x2.CreateRotation((float)rotation);
            // back undoes the ellipse rotation, so the arc is solved as if the ellipse axes were
            // the x and y axes.
            Matrix3x2.Invert(turn, out var back);
            var start = back.Transform(EndPoint); // both ends on the axes of the ellipse
            var end = back.Transform(arcSegment.Point);
            // sa1 and sa2 are half the vector between the two ends, each component divided by its
            // radius, so their length is the sine of half the angle the chord spans once the
            // ellipse is scaled to a unit circle.
            var sa1 = (start.X - end.X) / (2 * rxx);
            var sa2 = (end.Y - start.Y) / (2 * ryy);

            var clockwise = arcSegment.SweepDirection == SweepDirection.Clockwise;
            var sign = clockwise ? 1 : -1;

            // half the sweep of the shorter arc, from the chord
            var half = sign * System.Math.Asin(System.Math.Min(1, System.Math.Sqrt(sa1 * sa1 + sa2 * sa2)));
            // startAngle is the parameter angle of the start point; Min(1, ...) above keeps Asin
            // defined when the radii are too small to span the chord. Example: from (0,0) to (2,0)
            // with both radii 1, no rotation, clockwise: sa1 = -1, sa2 = 0, half = π/2, startAngle
            // = atan2(-1, 0) - π/2 = -π, so the center comes out as (1, 0).
            var startAngle = System.Math.Atan2(sign * sa1, sign * sa2) - half;

            // The center lies one radius back from the start point along the start angle, per
            // axis.
            var cx = (float)(start.X - rxx * System.Math.Cos(startAngle));
            var cy = (float)(start.Y - ryy * System.Math.Sin(startAngle));

            // Bounding box of the unrotated ellipse, from which AddArcPoints takes its center and
            // radii.
            var rect = new RectangleF(cx - rxx, cy - ryy, 2 * rxx, 2 * ryy);
            // sa and sweep are true angles of the two ends around the center, the kind GetArcPoint
            // samples by, rather than the parametric startAngle.
            var sa = System.Math.Atan2(start.Y - cy, start.X - cx);
            var sweep = System.Math.Atan2(end.Y - cy, end.X - cx) - sa;
            // A sweep whose sign disagrees with the direction goes the long way round by adding a
            // full turn. In the example above the end sits at angle 0 and the start at ±π, and the
            // clockwise sweep ends as +π: half a turn through the point above the center, since y
            // grows downward.
            if (clockwise != sweep > 0)
            {
                sweep += sign * 2 * System.Math.PI;
            }

            // angles grow downward from the x axis, as the points of an arc that is not clockwise take them
            var first = _current.Count;
            // Converts to degrees; with a figure open, AddArcPoints joins the arc to the current
            // end with a line and adds no CloseSegment.
            this.AddArcPoints(rect, (float)(180.0 / System.Math.PI * sa), (float)(180.0 / System.Math.PI * sweep), false, false);
            // GetRange returns a new list holding the same segment objects, so rotating them by
            // turn updates the open figure, and only the arc's own segments move.
            TransformSegments(turn, _current.GetRange(first, _current.Count - first));
        }

        /// <summary>
        /// Appends a line segment.
        /// </summary>
        /// <param name="pointTo">Specify the end point of the line segment.</param>
        public void AddLine(PointF pointTo)
        {
            // Lines need a figure begun with BeginFigure.
            if (!_figureStarted)
            {
                throw new System.ArgumentOutOfRangeException();
            }

            _current.Add(new LineSegment { Point = pointTo });
        }

        /// <summary>
        /// Appends a Bézier spline segment.
        /// </summary>
        /// <param name="p1">Specify the second control point of the path.</param>
        /// <param name="p2">Specify the third control point of the path.</param>
        /// <param name="endPoint">Specify the end point of the path.</param>
        public void AddBezier(PointF p1, PointF p2, PointF endPoint)
        {
            // A first control point equal to the end point is refused, as is a call with no figure
            // begun.
            if (!_figureStarted || p1 == endPoint)
            {
                throw new System.ArgumentOutOfRangeException();
            }

            _current.Add(new CubicSegment { FirstControl = p1, SecondControl = p2, EndPoint = endPoint });
        }

        /// <summary>
        /// Appends a quadratic spline segment.
        /// </summary>
        /// <param name="p1">Specify the control point of the path.</param>
        /// <param name="endPoint">Specify the end point of the path.</param>
        public void AddQuadraticBezier(PointF p1, PointF endPoint)
        {
            // As with AddBezier, a control point equal to the end point is refused.
            if (!_figureStarted || p1 == endPoint)
            {
                throw new System.ArgumentOutOfRangeException();
            }

            _current.Add(new QuadraticSegment { Control = p1, EndPoint = endPoint });
        }

        /// <summary>
        /// Draws the current path using the specified object.
        /// </summary>
        /// <param name="pen">The <see cref="GrapeCity.Documents.Drawing.Pen"/> that determines the color and style of the path.</param>
        [System.CLSCompliant(false)]
        public void Draw(GcGraphics graphics, GrapeCity.Documents.Drawing.Pen pen)
        {
            // A temporary GraphicsRendering wraps the caller's graphics; the transparent fill
            // leaves only the pen's outline visible.
            var rendering = new GraphicsRendering(graphics);
            rendering.SetStroke(pen);
            rendering.SetFill(Color.Transparent);
            Draw(rendering);
        }

        /// <summary>
        /// Fills the interior of the current path.
        /// </summary>
        /// <param name="graphics">The <see cref="GcGraphics"/>.</param>
        /// <param name="color">A <see cref="System.Drawing.Color"/> that represents color of the brush.</param>
        [System.CLSCompliant(false)]
        public void Fill(GcGraphics graphics, Color color)
        {
            // Mirror of Draw(GcGraphics, Pen): a transparent stroke with the given fill colour.
            var rendering = new GraphicsRendering(graphics);
            rendering.SetStroke(Color.Transparent);
            rendering.SetFill(color);
            Draw(rendering);
        }

        /// <summary>
        /// Draws the current path.
        /// </summary>
        public void Draw(IRendering rendering)
        {
            foreach (var figure in _figures)
            {
                double[] x, y;
                byte[] types;
                // A figure with no points returns false, so the last-element read below never
                // meets an empty array.
                if (TryGetPathData(figure, out x, out y, out types))
                {
                    // Each finished figure is its own DrawPath call; the last argument depends
                    // only on the final point's type byte, which AppendPathData changes only for a
                    // figure ending in a closed CloseSegment.
                    rendering.DrawPath(x, y, types, types[types.Length - 1] > 80);
                }
            }

            {
                double[] x, y;
                byte[] types;
                // The open figure is drawn as one more path unless Close has set it to null.
                if (_current != null && TryGetPathData(_current.ToArray(), out x, out y, out types))
                {
                    rendering.DrawPath(x, y, types, types[types.Length - 1] > 80);
                }
            }
        }

        /// <summary>
        /// Updates clipping region of the rendering.
        /// </summary>
        public void PushClip(IRendering rendering)
        {
            // Unlike Draw, all figures, finished and open, go into one set of arrays, so the clip
            // is a single path made of several subpaths.
            var x = new System.Collections.Generic.List<double>();
            var y = new System.Collections.Generic.List<double>();
            var t = new System.Collections.Generic.List<byte>();
            foreach (var p in _figures)
            {
                AppendPathData(p, x, y, t);
            }

            if (_current != null)
            {
                AppendPathData(_current.ToArray(), x, y, t);
            }

            // Each call pushes one clip onto the rendering and PopClip removes it, so the two
            // calls are paired.
            rendering.PushClipPath(x.ToArray(), y.ToArray(), t.ToArray());
        }

        /// <summary>
        /// Restores clipping region of the rendering.
        /// </summary>
        public void PopClip(IRendering rendering)
        {
            rendering.PopClip();
        }

        /// <summary>
        /// A CloseSegment matches no case and adds nothing to the bounds.
        /// </summary>
        private static void UpdateBounds(System.Collections.Generic.IEnumerable<Segment> segments, ref float left, ref float top, ref float right,
            ref float bottom)
        {
            foreach (var p in segments)
            {
                switch (p)
                {
                    case MoveSegment startFigure:
                        ExpandBounds(ref left, ref top, ref right, ref bottom, startFigure.Point);
                        break;
                    case LineSegment line:
                        ExpandBounds(ref left, ref top, ref right, ref bottom, line.Point);
                        break;
                    case CubicSegment bezier:
                        ExpandBounds(ref left, ref top, ref right, ref bottom, bezier.FirstControl, bezier.SecondControl, bezier.EndPoint);
                        break;
                    case QuadraticSegment qbezier:
                        ExpandBounds(ref left, ref top, ref right, ref bottom, qbezier.Control, qbezier.EndPoint);
                        break;
                }
            }
        }

        /// <summary>
        /// Widens the running extremes in place by each point given, one to three per segment.
        /// </summary>
        private static void ExpandBounds(ref float left, ref float top, ref float right, ref float bottom, params PointF[] points)
        {
            foreach (var p in points)
            {
                left = System.Math.Min(left, p.X);
                top = System.Math.Min(top, p.Y);
                right = System.Math.Max(right, p.X);
                bottom = System.Math.Max(bottom, p.Y);
            }
        }

        /// <summary>
        /// Turns segments into parallel coordinate and type lists with one entry per point, so a
        /// cubic adds three points and a quadratic two, each tagged with its curve type.
        /// </summary>
        private static void AppendPathData(Segment[] segments, System.Collections.Generic.List<double> xs,
            System.Collections.Generic.List<double> ys, System.Collections.Generic.List<byte> types)
        {
            for (var i = 0; i < segments.Length; i++)
            {
                var p = segments[i];
                switch (p)
                {
                    case MoveSegment startFigure:
                        xs.Add(startFigure.Point.X);
                        ys.Add(startFigure.Point.Y);
                        types.Add((byte)X1PathPointType.Start);
                        break;
                    case LineSegment line:
                        xs.Add(line.Point.X);
                        ys.Add(line.Point.Y);
                        types.Add((byte)X1PathPointType.Line);
                        break;
                    case CubicSegment bezier:
                        xs.Add(bezier.FirstControl.X);
                        ys.Add(bezier.FirstControl.Y);
                        xs.Add(bezier.SecondControl.X);
                        ys.Add(bezier.SecondControl.Y);
                        xs.Add(bezier.EndPoint.X);
                        ys.Add(bezier.EndPoint.Y);
                        types.Add((byte)X1PathPointType.Bezier);
                        types.Add((byte)X1PathPointType.Bezier);
                        types.Add((byte)X1PathPointType.Bezier);
                        break;
                    case QuadraticSegment qbezier:
                        xs.Add(qbezier.Control.X);
                        ys.Add(qbezier.Control.Y);
                        xs.Add(qbezier.EndPoint.X);
                        ys.Add(qbezier.EndPoint.Y);
                        types.Add((byte)X1PathPointType.QBezier);
                        types.Add((byte)X1PathPointType.QBezier);
                        break;
                    case CloseSegment endFigure:
                        // The close flag is OR-ed onto the last point already in the list.
                        // types.Count is the length of the whole list, which in PushClip already
                        // holds earlier figures' points; a figure on its own needs at least three
                        // points, such as a move and two lines, to be marked.
                        if (types.Count > 2 && endFigure.Closed)
                        {
                            types[types.Count - 1] |= (byte)X1PathPointType.CloseSubpath;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Builds the arrays for one figure; the result is true only when there is at least one
        /// point and all three arrays have equal length.
        /// </summary>
        private static bool TryGetPathData(Segment[] segments, out double[] xs, out double[] ys, out byte[] types)
        {
            var x = new System.Collections.Generic.List<double>();
            var y = new System.Collections.Generic.List<double>();
            var t = new System.Collections.Generic.List<byte>();
            AppendPathData(segments, x, y, t);
            types = t.ToArray();
            xs = x.ToArray();
            ys = y.ToArray();
            return xs.Length > 0 && xs.Length == ys.Length && types.Length == ys.Length;
        }

        /// <summary>
        /// Rewrites every stored point in place with no copy, which is why GetBounds(Matrix3x2)
        /// maps them back with the inverse.
        /// </summary>
        internal void TransformBy(Matrix3x2 matrix)
        {
            foreach (var figure in _figures)
            {
                TransformSegments(matrix, figure);
            }

            if (_current != null)
            {
                TransformSegments(matrix, _current);
            }
        }

        /// <summary>
        /// Mutates the segment objects directly; close markers carry no point and are left as they
        /// are.
        /// </summary>
        private void TransformSegments(Matrix3x2 matrix, System.Collections.Generic.IEnumerable<Segment> segments)
        {
            foreach (var p in segments)
            {
                switch (p)
                {
                    case MoveSegment startFigure:
                        startFigure.Point = matrix.Transform(startFigure.Point);
                        break;
                    case LineSegment line:
                        line.Point = matrix.Transform(line.Point);
                        break;
                    case CubicSegment bezier:
                        bezier.FirstControl = matrix.Transform(bezier.FirstControl);
                        bezier.SecondControl = matrix.Transform(bezier.SecondControl);
                        bezier.EndPoint = matrix.Transform(bezier.EndPoint);
                        break;
                    case QuadraticSegment qbezier:
                        qbezier.Control = matrix.Transform(qbezier.Control);
                        qbezier.EndPoint = matrix.Transform(qbezier.EndPoint);
                        break;
                }
            }
        }

        /// <summary>
        /// Get the <see cref="FillMode"/>.
        /// </summary>
        [System.CLSCompliant(false)]
        public FillMode FillMode => _fillMode;

        /// <summary>
        /// Appends a <see cref="RectangleF"/>.
        /// </summary>
        public void AddRect(RectangleF rc)
        {
            // Corners run top-left, top-right, bottom-right, bottom-left, and the closed
            // CloseSegment ends the figure with no explicit line back. Example: rc (0,0,10,5)
            // gives (0,0), (10,0), (10,5), (0,5).
            var data = new System.Collections.Generic.List<Segment>
            {
                new MoveSegment { Point = rc.Location },
                new LineSegment { Point = new PointF(rc.Right, rc.Y), },
                new LineSegment { Point = new PointF(rc.Right, rc.Bottom), },
                new LineSegment { Point = new PointF(rc.X, rc.Bottom) },
                new CloseSegment { Closed = true },
            };
            // Goes straight into the finished figures: no BeginFigure is needed and the open
            // figure is not touched.
            _figures.Add(data.ToArray());
        }

        /// <summary>
        /// Appends a round rectangle.
        /// </summary>
        public void AddRoundRect(RectangleF rc, SizeF sz)
        {
            // The width is the horizontal inset at the left and right corners and the height the
            // vertical inset at the top and bottom ones.
            AddRoundRect(rc, sz.Width, sz.Height, sz.Width, sz.Height);
        }

        /// <summary>
        /// Appends a round rectangle.
        /// </summary>
        public void AddRoundRect(RectangleF rc, float left, float top, float right, float bottom)
        {
            // All insets zero gives a plain rectangle.
            if (left == 0f && top == 0f && right == 0f && bottom == 0f)
            {
                AddRect(rc);
                return;
            }

            // Each corner is one cubic whose first control point equals its start and whose second
            // is the rectangle corner itself. Example: rc (0,0,100,50) with left and right 10, top
            // and bottom 5: start (0,5), curve to (10,0) pulled toward (0,0), line to (90,0),
            // curve to (100,5), line to (100,45), curve to (90,50), line to (10,50), curve to
            // (0,45), then close.
            var data = new System.Collections.Generic.List<Segment>
            {
                new MoveSegment
                {
                    Point = new PointF(rc.X, rc.Y + top),
                },
                new CubicSegment
                {
                    FirstControl = new PointF(rc.X, rc.Y + top),
                    SecondControl = new PointF(rc.X, rc.Y),
                    EndPoint = new PointF(rc.X + left, rc.Y),
                },
                new LineSegment
                {
                    Point = new PointF(rc.Right - right, rc.Y),
                },
                new CubicSegment
                {
                    FirstControl = new PointF(rc.Right - right, rc.Y),
                    SecondControl = new PointF(rc.Right, rc.Y),
                    EndPoint = new PointF(rc.Right, rc.Y + top),
                },
                new LineSegment
                {
                    Point = new PointF(rc.Right, rc.Bottom - bottom),
                },
                new CubicSegment
                {
                    FirstControl = new PointF(rc.Right, rc.Bottom - bottom),
                    SecondControl = new PointF(rc.Right, rc.Bottom),
                    EndPoint = new PointF(rc.Right - right, rc.Bottom),
                },
                new LineSegment
                {
                    Point = new PointF(rc.X + left, rc.Bottom),
                },
                new CubicSegment
                {
                    FirstControl = new PointF(rc.X + left, rc.Bottom),
                    SecondControl = new PointF(rc.X, rc.Bottom),
                    EndPoint = new PointF(rc.X, rc.Bottom - bottom),
                },
                new CloseSegment { Closed = true },
            };
            _figures.Add(data.ToArray());
        }

        /// <summary>
        /// Appends an ellipse. 
        /// </summary>
        public void AddEllipse(RectangleF rc)
        {
            //https://stackoverflow.com/questions/2172798/how-to-draw-an-oval-in-html5-canvas
            var x = (rc.Left + rc.Right) / 2;
            // Center and radii come from the rectangle; four quarter curves run from the right
            // point to the bottom, left and top points and back, with y growing downward.
            var y = (rc.Top + rc.Bottom) / 2;
            var rx = (rc.Right - rc.Left) / 2;
            var ry = (rc.Bottom - rc.Top) / 2;
            // 0.5523 is the usual factor for approximating a quarter ellipse with one cubic: each
            // control point sits that fraction of a radius along the tangent. Example: rc
            // (0,0,20,10) gives center (10,5), rx 10, ry 5; the first curve leaves (20,5) toward
            // (20,7.76) and reaches (10,10) from (15.52,10).
            var data = new System.Collections.Generic.List<Segment>
            {
                new MoveSegment
                {
                    Point = new PointF(x + rx, y),
                },
                new CubicSegment
                {
                    FirstControl = new PointF(x + rx, y + ry * 0.5523f),
                    SecondControl = new PointF(x + rx * 0.5523f, y + ry),
                    EndPoint = new PointF(x, y + ry),
                },
                new CubicSegment
                {
                    FirstControl = new PointF(x - rx * 0.5523f, y + ry),
                    SecondControl = new PointF(x - rx, y + ry * 0.5523f),
                    EndPoint = new PointF(x - rx, y),
                },
                new CubicSegment
                {
                    FirstControl = new PointF(x - rx, y - ry * 0.5523f),
                    SecondControl = new PointF(x - rx * 0.5523f, y - ry),
                    EndPoint = new PointF(x, y - ry),
                },
                new CubicSegment
                {
                    FirstControl = new PointF(x + rx * 0.5523f, y - ry),
                    SecondControl = new PointF(x + rx, y - ry * 0.5523f),
                    EndPoint = new PointF(x + rx, y),
                },
                new CloseSegment { Closed = true },
            };
            _figures.Add(data.ToArray());
        }

        /// <summary>
        /// Appends a polygon. 
        /// </summary>
        public void AddPolygon(PointF[] points)
        {
            // points[0] is read without a length check, so an empty array throws; a single point
            // gives a figure of just a move and a close.
            var data = new System.Collections.Generic.List<Segment>
            {
                new MoveSegment
                {
                    Point = points[0],
                },
            };
            for (var i = 1; i < points.Length; i++)
            {
                data.Add(new LineSegment { Point = points[i] });
            }
            data.Add(new CloseSegment { Closed = true });
            _figures.Add(data.ToArray());
        }

        /// <summary>
        /// Appends a pie.
        /// </summary>
        public void AddPie(RectangleF rc, float startAngle, float sweepAngle)
        {
            // The pie is its own closed figure: the center, a line out to the arc start, the
            // sampled arc, then closing back to the center.
            AddArcPoints(rc, startAngle, sweepAngle, true);
        }

        /// <summary>
        /// Appends an arc.
        /// </summary>
        public void AddArc(RectangleF rc, float startAngle, float sweepAngle, bool clockwise = true)
        {
            // Unlike AddPie, the arc goes into the open figure, joined by a line if a figure was
            // begun, otherwise as its own open subpath there.
            AddArcPoints(rc, startAngle, sweepAngle, false, clockwise);
        }

        private void AddArcPoints(RectangleF rect, float startAngle, float sweepAngle, bool pie = false, bool clockwise = true)
        {
            // A pie builds a separate list for the finished figures; an arc writes straight into
            // the open list.
            var pts = pie ? new System.Collections.Generic.List<Segment>() : _current;
            // Read once on entry, the flag decides both the first segment and the closing marker;
            // this method never changes _figureStarted.
            var figureStarted = _figureStarted;
            var cx = (rect.Left + rect.Right) / 2;
            var cy = (rect.Top + rect.Bottom) / 2;
            var rx = rect.Width / 2;
            var ry = rect.Height / 2;
            // Sampling step in degrees: the arc becomes a polyline with a point every six degrees
            // plus one at the exact end angle.
            var angleStep = 6f;
            PointF pt;
            var endAngle = startAngle + sweepAngle;
            // Negative sweeps step backwards.
            var da = endAngle < startAngle ? -angleStep : angleStep;
            if (pie)
            {
                pts.Add(new MoveSegment
                {
                    Point = new PointF(cx, cy),
                });
            }
            else
            {
                // The arc's first point, at the start angle, is added here, and the loop skips
                // startAngle so it is not added twice.
                pt = this.GetArcPoint(rx, ry, startAngle, clockwise);
                if (figureStarted)
                {
                    pts.Add(new LineSegment
                    {
                        Point = new PointF(cx + pt.X, cy + pt.Y),
                    });
                }
                else
                {
                    pts.Add(new MoveSegment
                    {
                        Point = new PointF(cx + pt.X, cy + pt.Y),
                    });
                }
            }

            var finished = false;
            // Example: start 0, sweep 20 adds 0 before the loop, then 6, 12, 18; at 24 the angle
            // passes 20, is clamped to 20 and the loop ends, giving 0, 6, 12, 18, 20. A pie adds
            // the 0 point inside the loop instead, as the line out from the center.
            for (var angle = startAngle; !finished; angle += da)
            {
                if (pie || angle != startAngle)
                {
                    if (da > 0 && angle > endAngle || da < 0 && angle < endAngle)
                    {
                        // The final point lands exactly on the end angle; finished stops the loop
                        // after the increment that follows.
                        angle = endAngle;
                        finished = true;
                    }

                    pt = this.GetArcPoint(rx, ry, angle, clockwise);
                    pts.Add(new LineSegment
                    {
                        Point = new PointF(cx + pt.X, cy + pt.Y),
                    });
                }
            }

            // With no figure begun the arc closes its own subpath, Closed being true only for a
            // pie, and _figureStarted stays false, so later AddLine calls still throw; inside a
            // begun figure no marker is added and EndFigure supplies one.
            if (pie || !figureStarted)
            {
                pts.Add(new CloseSegment { Closed = pie });
            }

            // Only a pie becomes a finished figure; an arc stays in the open list.
            if (pie)
            {
                _figures.Add(pts.ToArray());
            }
        }

        /// <summary>
        /// Returns the offset from the ellipse center to where a ray at angle degrees from the
        /// positive x axis meets the ellipse, not the parametric point. Without clockwise, y is
        /// positive below 180, downward on a y-down surface; clockwise negates y. Example: rx 20,
        /// ry 10, angle 45: x = 1, x1 = 0.05, y1 = 0.1, len ≈ 0.1118, result ≈ (8.94, 8.94), on the
        /// ellipse since 0.2 + 0.8 = 1.
        /// </summary>
        private PointF GetArcPoint(float radiusX, float radiusY, float angle, bool clockwise)
        {
            // Brings the angle into 0..360 by whole turns; 360 itself is kept rather than mapped
            // to 0.
            for (; angle < 0; angle += 360)
            {
            }

            for (; angle > 360; angle -= 360)
            {
            }

            int yd = clockwise ? -1 : 1;

            // Exactly 0 is handled apart because its tangent is zero and would divide by zero
            // below.
            if (angle == 0)
            {
                return new PointF(radiusX, 0);
            }

            // Above 180 the ray points into the other half-plane, so xd negates both components of
            // the direction vector.
            int xd = angle > 180 ? -1 : 1;

            // x and xd form the vector (cot a, 1) times xd along the ray; dividing by len scales
            // it onto the ellipse, because (x/len/rx)² + (xd/len/ry)² = 1.
            var x = (float)(xd / System.Math.Tan(angle / 180 * System.Math.PI));
            var x1 = x / radiusX;
            var y1 = xd / radiusY;
            var len = (float)System.Math.Sqrt(x1 * x1 + y1 * y1);
            return new PointF(x / len, yd * (xd / len));
        }

        /// <summary>
        /// Figure start, also a pen-up move when one list holds several subpaths; all segment types
        /// are mutable classes so transforms can rewrite their points in place.
        /// </summary>
        private class MoveSegment : Segment
        {
            private PointF _point;

            public PointF Point
            {
                get => this._point;
                set => this._point = value;
            }
        }

        /// <summary>
        /// End marker with no point; Closed decides whether AppendPathData flags the last point as
        /// closing.
        /// </summary>
        private class CloseSegment : Segment
        {
            private bool _closed;

            public bool Closed
            {
                get => this._closed;
                set => this._closed = value;
            }
        }

        /// <summary>
        /// Straight line from the previous end to Point.
        /// </summary>
        private class LineSegment : Segment
        {
            private PointF _point;

            public PointF Point
            {
                get => this._point;
                set => this._point = value;
            }
        }

        /// <summary>
        /// Cubic curve from the previous end through two control points to EndPoint.
        /// </summary>
        private class CubicSegment : Segment
        {
            private PointF _firstControl;
            private PointF _secondControl;
            private PointF _endPoint;

            public PointF FirstControl
            {
                get => this._firstControl;
                set => this._firstControl = value;
            }

            public PointF SecondControl
            {
                get => this._secondControl;
                set => this._secondControl = value;
            }

            public PointF EndPoint
            {
                get => this._endPoint;
                set => this._endPoint = value;
            }
        }

        /// <summary>
        /// Quadratic curve from the previous end through one control point to EndPoint.
        /// </summary>
        private class QuadraticSegment : Segment
        {
            private PointF _control;
            private PointF _endPoint;

            public PointF Control
            {
                get => this._control;
                set => this._control = value;
            }

            public PointF EndPoint
            {
                get => this._endPoint;
                set => this._endPoint = value;
            }
        }
    }
}
