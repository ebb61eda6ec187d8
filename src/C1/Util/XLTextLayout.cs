/*
 * Lays out and draws text that is split into font-tagged ranges. CalcLinePosition walks the
 * ranges, breaks them on newlines and, with WordWrap on, at whitespace when a word would cross the
 * right edge, and fills a list of TextLine objects holding positioned TextRun pieces. Measure sums
 * that list into a size, widening it for rotation. Draw shifts the runs and lines for horizontal
 * and vertical alignment and hands each run to IRendering. The rendering's current font is shared
 * state: CalcText sets it before measuring, and DrawString sets it again for each run before
 * drawing.
 */
namespace C1.Util
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Numerics;
	using System.Text;
	using System.Drawing;
    using Excel;

    /// <summary>
    /// XLTextRange that describes a characteristics of text.
    /// </summary>
    public class XLTextRange
    {
        private string _text;
        private XLFont _font;

        /// <summary>
        /// Gets or sets the substring that belongs to this instance of a range.
        /// </summary>
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        /// <summary>
        /// Gets or sets the font applied to this instance of a range.
        /// </summary>
        public XLFont Font
        {
            get { return _font; }
            set { _font = value; }
        }
    }

    /// <summary>
    /// Ordered list of the ranges a layout draws; the owning layout is fixed when the collection is
    /// built.
    /// </summary>
    public class XLTextRangeCollection : Collection<XLTextRange>
    {
        private XLTextLayout _layout;

        internal XLTextRangeCollection(XLTextLayout layout)
        {
            Layout = layout;
        }

        public XLTextLayout Layout
        {
            get { return _layout; }
            private set { _layout = value; }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Joins the range texts with one space between them, for example "ab" and "cd" give
            // "ab cd"; no space is placed in front while the builder is still empty.
            var sb = new StringBuilder();
            foreach (var range in this)
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(range.Text);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Holds the box size, alignment, wrap flag and angle that CalcLinePosition and DrawString
    /// read, along with the ranges to lay out.
    /// </summary>
    public class XLTextLayout
    {
        private float _width;
        private float _height;
        private TextAlignType _horiz;
        private TextAlignType _vert;
        private bool _wordWrap;
        private float _angle;
        private XLTextRangeCollection _ranges;

        public XLTextLayout()
        {
            Ranges = new XLTextRangeCollection(this);
        }

        public float Width
        {
            get { return _width; }
            set { _width = value; }
        }

        public float Height
        {
            get { return _height; }
            set { _height = value; }
        }

        public TextAlignType HorizAlign
        {
            get { return _horiz; }
            set { _horiz = value; }
        }

        public TextAlignType VertAlign
        {
            get { return _vert; }
            set { _vert = value; }
        }

        /// <summary>
        /// 文字の回り込み
        /// </summary>
        public bool WordWrap
        {
            get { return _wordWrap; }
            set { _wordWrap = value; }
        }

        /// <summary>Gets or sets the text angle.</summary>
        public float Angle
        {
            get { return _angle; }
            set { _angle = value; }
        }

        public XLTextRangeCollection Ranges
        {
            get { return _ranges; }
            private set { _ranges = value; }
        }

        /// <summary>
        /// Returns the size the ranges need, as the tallest-stacked lines and the widest line,
        /// turned into a bounding box when Angle is not zero.
        /// </summary>
        public SizeF Measure(IRendering rendering)
        {
            var width = Width;
            var height = Height;

            // A zero or negative size is treated as unbounded while measuring, so the wrap test in
            // CalcText never breaks against it; the caller's values are put back afterwards.
            Width = (width > 0) ? width : float.MaxValue;
            Height = (height > 0) ? height : float.MaxValue;

            // PointF.Empty starts the layout at (0,0), so line widths and heights are read without
            // an origin offset.
            var lines = CalcLinePosition(rendering, PointF.Empty);
            var sizew = 0f;
            var sizeh = 0f;
            for (var i = 0; i < lines.Count; i++)
            {
                sizeh += lines[i].Height;
                sizew = Math.Max(sizew, lines[i].Width);
            }

            // Bounding box of the rotated block: at 90 degrees a 100 by 20 block gives cos 0 and
            // sin 1, so (100·0 + 20·1, 100·1 + 20·0) = (20, 100).
            if (Angle != 0)
            {
                var angleRad = (float)(Angle * Math.PI / 180);
                (sizew, sizeh) = ((float)(Math.Abs(sizew * Math.Cos(angleRad)) + Math.Abs(sizeh * Math.Sin(angleRad))),
                    (float)(Math.Abs(sizew * Math.Sin(angleRad)) + Math.Abs(sizeh * Math.Cos(angleRad))));
            }

            Width = width;
            Height = height;

            return new SizeF(sizew, sizeh);
        }

        /// <summary>
        /// Draws the ranges with the box's top-left corner at point, turning them about the box
        /// centre when Angle is not zero.
        /// </summary>
        public void Draw(IRendering rendering, PointF point)
        {
            var angle = Angle;
            // When rotating, the lines are laid out around (0,0) with the box centre there, so the
            // rotation below turns the text about its own centre.
            var lines = CalcLinePosition(rendering, angle != 0 ? new PointF(-Width / 2, -Height / 2) : point);

            if (Angle != 0)
            {
                var angleRad = (float)(angle * Math.PI / 180);
                // The centre of the target box; translating to it after the rotation puts the
                // rotated text back in place.
                var origin = new Vector2(point.X + Width / 2, point.Y + Height / 2);
                var trans1 = Matrix3x2.CreateRotation(angleRad);
                var trans2 = Matrix3x2.CreateTranslation(origin);
                // With System.Numerics row vectors, Multiply(trans1, trans2) rotates first and
                // then translates.
                rendering.PushTransform(Matrix3x2.Multiply(trans1, trans2));
            }

            // Every DrawString call runs between the PushTransform above and the PopTransform
            // below, so the transform applies to each run.
            DrawString(rendering, lines);

            if (angle != 0)
            {
                rendering.PopTransform();
            }
        }

        /// <summary>
        /// Builds the lines for all ranges starting at point. One LayoutState is passed by ref into
        /// CalcText so that the cursor, the current line and the line list carry from one range to
        /// the next. Consecutive ranges continue on the same line unless their text has a newline.
        /// </summary>
        private List<TextLine> CalcLinePosition(IRendering rendering, PointF point)
        {
            var textSize = 0d;
            var currentPosW = point.X;
            var currentPosH = point.Y;
            List<TextLine> lines = new List<TextLine>();

            // 仮の行を作る
            var line = new TextLine();
            // A first line always exists, so an empty Ranges collection still yields one line,
            // with height 0.
            lines.Add(line);

            LayoutState args = new LayoutState();
            args.rendering = rendering;
            args.owner = this;
            args.origin = point;
            args.cursorX = currentPosW;
            args.cursorY = currentPosH;
            args.spaceWidth = textSize;
            args.lines = lines;
            args.currentLine = line;
            foreach (var range in Ranges)
            {
                // Each '\n' starts a hard line. "a\nb" gives two segments, and the second begins a
                // new TextLine at origin.X, one current-line height lower.
                var hardLines = range.Text.Split(new[] { '\n' });
                for (var hl = 0; hl < hardLines.Length; hl++)
                {
                    if (hl > 0)
                    {
                        args.cursorY = args.cursorY + args.currentLine.Height;
                        args.cursorX = args.origin.X;

                        args.currentLine = new TextLine();
                        args.lines.Add(args.currentLine);
                    }

                    // Trimming '\r' lets "\r\n" endings behave like "\n".
                    var text = hardLines[hl].Trim(new[] { '\r' });

                    // Empty segments after the first add no run, so a blank line keeps height 0
                    // unless a later range on it adds one. The first segment is always passed in,
                    // even when empty.
                    if (text.Length > 0 || hl == 0)
                    {
                        CalcText(text, range.Font, WordWrap, ref args);
                    }

                    // Takes back the space that wrap mode adds after the last word. In non-wrap
                    // mode spaceWidth is still 0 from its start value, so nothing changes.
                    if (args.cursorX > args.origin.X)
                    {
                        args.cursorX = args.cursorX - (float)args.spaceWidth;
                    }
                }
            }

            return args.lines;
        }

        /// <summary>
        /// Applies alignment by moving run offsets and line tops, then draws every run at its final
        /// position.
        /// </summary>
        private void DrawString(IRendering rendering, List<TextLine> lines)
        {
            float totalHeight = 0;
            // Horizontal alignment runs only when Width is finite. totalHeight is also summed only
            // inside this block, and when it stays 0 the vertical alignment below is skipped.
            if (Width != float.MinValue && Width != float.MaxValue)
            {
                for (var i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    totalHeight += line.Height;

                    var lineWidth = line.Width;
                    switch (HorizAlign)
                    {
                        case TextAlignType.Center:
                            foreach (var linePart in line.runs)
                            {
                                linePart.Offset += ((Width - lineWidth) / 2);
                            }
                            break;
                        case TextAlignType.Far:
                            foreach (var linePart in line.runs)
                            {
                                linePart.Offset += Width - lineWidth;
                            }
                            break;
                        // Justify spreads the spare width over the gaps between runs and leaves
                        // the last line as laid out. With 30 spare and 4 runs the gaps are 10
                        // each, so the runs move by 0, 10, 20 and 30.
                        case TextAlignType.Justify:
                            var surplusWidth = Width - lineWidth;
                            if (surplusWidth > 0 && i < lines.Count - 1)
                            {
                                float posW = 0;
                                var count = line.runs.Count - 1;
                                var blWidth = surplusWidth / count;
                                foreach (var linePart in line.runs)
                                {
                                    linePart.Offset += posW;
                                    posW += blWidth;
                                }
                            }
                            break;
                    }
                }
            }

            if (Height != float.MinValue && Height != float.MaxValue)
            {
                // Vertical offsets use the block's total height. With Height 100 and 70 of text,
                // Center moves each line down 15 and Far moves each line down 30.
                if (totalHeight != 0)
                {
                    switch (VertAlign)
                    {
                        case TextAlignType.Center:
                            foreach (var line in lines)
                            {
                                line.Top += (Height - totalHeight) / 2;
                            }
                            break;
                        case TextAlignType.Far:
                            foreach (var line in lines)
                            {
                                line.Top += Height - totalHeight;
                            }
                            break;
                        case TextAlignType.Justify:
                            // With 30 spare and 4 lines there are 3 gaps, each 10 tall, so the
                            // tops move by 0, 10, 20 and 30. A single line is left where it is.
                            var surplusHeight = Height - totalHeight;
                            var count = lines.Count - 1;
                            if (surplusHeight > 0 && count > 0)
                            {
                                float posH = 0;
                                var blWidth = surplusHeight / count;
                                foreach (var line in lines)
                                {
                                    line.Top += posH;
                                    posH += blWidth;
                                }
                            }
                            break;
                    }
                }
            }

            // Sets each run's font before drawing it, since runs on one line can come from ranges
            // with different fonts.
            for (var i = 0; i < lines.Count; i++)
            {
                foreach (var linePart in lines[i].runs)
                {
                    rendering.SetFont(linePart.Font);
                    rendering.DrawString(linePart.Text, linePart.Offset, lines[i].Top);
                }
            }
        }

        /// <summary>
        /// Adds text to the layout at the current cursor. In wrap mode it adds one run per
        /// whitespace-separated word and starts a new line when a word would cross the right edge.
        /// Otherwise it adds a single run for the whole text. It also updates the line height and
        /// the cursor through args.
        /// </summary>
        private void CalcText(string text, XLFont font, bool wordWrap, ref LayoutState args)
        {
            // The font is set before measuring so the sizes match it. A null font keeps whatever
            // font the renderer already has.
            if (font != null)
            {
                args.rendering.SetFont(font);
            }

            double width;
            double height;
            if (wordWrap)
            {
                (width, height) = args.rendering.MeasureString(" ", 0d);
                // The measured width of one space is kept in args for the gap between words and
                // for the trailing-space correction in CalcLinePosition.
                args.spaceWidth = width;

                // Right edge in layout coordinates. When Measure makes Width float.MaxValue, this
                // edge is never reached.
                float ptXright = Width + args.origin.X;

                // An empty separator array makes Split break at any whitespace character, so
                // consecutive spaces give empty words.
                var split = text.Split(new char[0]);

                // Wrap test example: edge 100, cursor 70 and a word 40 wide give 100 - 70 - 40 =
                // -10, so the word moves to a new line starting at origin.X.
                for (var i = 0; i < split.Length; i++)
                {
                    (width, height) = args.rendering.MeasureString(split[i], 0d);

                    // 幅を超えていたら改行
                    if (ptXright - args.cursorX - width < 0)
                    {
                        // The new line sits directly below the current one, lowered by the tallest
                        // run placed on it so far.
                        args.cursorY = args.cursorY + args.currentLine.Height;
                        args.cursorX = args.origin.X;

                        args.currentLine = new TextLine();
                        args.lines.Add(args.currentLine);
                    }

                    // 描写する行オブジェクトを作る
                    TextRun lp = new TextRun
                    {
                        Width = (float)width,
                        Text = split[i],
                        Font = font,
                        Offset = args.cursorX
                    };

                    // 文字列の最大高さの設定
                    args.currentLine.Height = Math.Max((float)height, args.currentLine.Height);
                    // Top is taken from cursorY, so it stays the same for every run added to this
                    // line.
                    args.currentLine.Top = args.cursorY;
                    args.currentLine.runs.Add(lp);

                    // 次の文字列の開始位置
                    args.cursorX = args.cursorX + (float)(width + args.spaceWidth);
                }
            }
            else
            {
                // テキストサイズの取得
                (width, height) = args.rendering.MeasureString(text, 0d);

                // 描写する行オブジェクトを作る
                TextRun lp = new TextRun
                {
                    Width = (float)width,
                    Text = text,
                    Font = font,
                    Offset = args.cursorX
                };

                // 文字列の最大高さの設定
                args.currentLine.Height = Math.Max((float)height, args.currentLine.Height);
                // In non-wrap mode the whole segment is one run and never breaks, however wide it
                // is.
                args.currentLine.Top = args.cursorY;
                args.currentLine.runs.Add(lp);

                // 次の文字列の開始位置
                args.cursorX = args.cursorX + (float)width;
            }
        }

        /// <summary>
        /// One measured piece of text. Offset is its absolute x in layout coordinates and already
        /// includes the origin.
        /// </summary>
        private class TextRun
        {
            private string _text;
            private float _width;
            private XLFont _font;
            private float _offset;

            internal string Text
            {
                get { return _text; }
                set { _text = value; }
            }

            internal float Width
            {
                get { return _width; }
                set { _width = value; }
            }

            internal XLFont Font
            {
                get { return _font; }
                set { _font = value; }
            }

            internal float Offset
            {
                get { return _offset; }
                set { _offset = value; }
            }
        }

        /// <summary>
        /// One row of runs. Top is its y position and Height is the tallest run placed on it.
        /// </summary>
        private class TextLine
        {
            private float _height;
            private float _top;
            internal List<TextRun> runs = new List<TextRun>();

            internal float Height
            {
                get { return _height; }
                set { _height = value; }
            }

            internal float Top
            {
                get { return _top; }
                set { _top = value; }
            }

            /// <summary>
            /// The span from the first run's left edge to the last run's right edge, including the
            /// gaps between words.
            /// </summary>
            internal float Width
            {
                get
                {
                    float width = 0;
                    if (runs.Count > 0)
                    {
                        var pos = runs.Count - 1;
                        // Example: runs at 10 (width 30) and 50 (width 20) give 20 + 50 - 10 = 60.
                        width = runs[pos].Width + runs[pos].Offset - runs[0].Offset;
                    }
                    return width;
                }
            }
        }

        /// <summary>
        /// Layout cursor and output shared between CalcLinePosition and CalcText. Because it is a
        /// struct, it must be passed by ref for their changes to carry over.
        /// </summary>
        private struct LayoutState
        {
            public IRendering rendering;
            /// <summary>
            /// Stays 0 until a wrap-mode CalcText measures a space.
            /// </summary>
            public double spaceWidth;
            public XLTextLayout owner;
            public PointF origin;
            public float cursorX;
            public float cursorY;
            public TextLine currentLine;
            public List<TextLine> lines;
        }
    }
}
