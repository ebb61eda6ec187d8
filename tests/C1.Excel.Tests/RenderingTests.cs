using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using C1.Util;
using GrapeCity.Documents.Drawing;
using SkiaSharp;
using Xunit;

namespace C1.Excel.Tests
{
    /// <summary>
    /// Rendering sheets to SVG and bitmaps and the fonts it measures with.
    /// Page units are points; margins of half an inch put cell A1 at (36, 36).
    /// </summary>
    public class RenderingTests
    {
        const float W = 300, H = 200;
        static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

        public RenderingTests()
        {
            TestLicense.Pass();
        }

        static XLSheet NewSheet(C1XLBook book)
        {
            var sheet = book.Sheets[0];
            var ps = sheet.PrintSettings;
            ps.MarginLeft = ps.MarginRight = ps.MarginTop = ps.MarginBottom = 0.5;
            return sheet;
        }

        static float Num(string list) => float.Parse(list.Split(',')[0].Trim(), CultureInfo.InvariantCulture);

        static XElement Text(XDocument doc, string s) => doc.Descendants(Svg + "text").Single(t => t.Value.Trim() == s);

        static float[] Matrix(XElement e) =>
            e.Attribute("transform").Value.Split('(', ')')[1].Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void SvgHoldsTextsBorderAndPictureWhereTheSheetPutsThem()
        {
            var book = TestLicense.NewBook();
            var sheet = NewSheet(book);
            sheet[1, 0].Value = "Hello";
            sheet[2, 1].Value = "Boxed";
            var style = new XLStyle(book) { BorderBottom = XLLineStyle.Thick, BorderColorBottom = Color.Red };
            sheet[2, 1].Style = style;
            byte[] png;
            using (var bmp = new SKBitmap(40, 20))
            {
                bmp.Erase(SKColors.Green);
                using var data = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100);
                png = data.ToArray();
            }
            sheet.Shapes.Add(new XLPictureShape(SvgRendering.ToImage(png), 0, 0, 600, 300));

            using var svg = new SvgGraphicsRendering(W, H);
            var rendering = new XLSheetRendering(sheet, svg);
            rendering.Layout(W, H);
            Assert.Equal(float.MaxValue, rendering.Render(new RectangleF(0, 0, W, H), 0));
            var doc = XDocument.Parse(svg.ToText());

            // texts: in their rows and columns, row 1 below the 20 pt picture row's top, column B right of column A
            var hello = Text(doc, "Hello");
            var boxed = Text(doc, "Boxed");
            Assert.InRange(Num(hello.Attribute("x").Value), 36f, 40f);
            Assert.True(Num(boxed.Attribute("x").Value) > Num(hello.Attribute("x").Value) + 20);
            Assert.True(Num(boxed.Attribute("y").Value) > Num(hello.Attribute("y").Value) + 10);

            // the bottom border of B3: a red horizontal line just below the text's baseline, starting at its left
            var border = doc.Descendants(Svg + "path").Single(p => (string)p.Attribute("stroke") == "red");
            var d = border.Attribute("d").Value.TrimStart('M').Split('L').Select(pt => pt.Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
            Assert.Equal(d[0][1], d[1][1]);
            Assert.InRange(d[0][1] - Num(boxed.Attribute("y").Value), 0f, 5f);
            Assert.InRange(Num(boxed.Attribute("x").Value) - d[0][0], 0f, 3f);

            // the picture: 40 x 20 pixels drawn at A1 as 600 x 300 twips = 30 x 15 pt
            var image = doc.Descendants(Svg + "image").Single();
            Assert.Equal("40", image.Attribute("width").Value);
            var m = Matrix(doc.Descendants(Svg + "use").Single());
            Assert.Equal(new[] { 0.75f, 0f, 0f, 0.75f, 36f, 36f }, m);
        }

        [Fact]
        public void BitmapShowsTheCellFillAtTheCellPixels()
        {
            var book = TestLicense.NewBook();
            var sheet = NewSheet(book);
            var fill = Color.FromArgb(255, 0, 128, 255);
            sheet[0, 0].Style = new XLStyle(book) { BackColor = fill };

            using var bitmap = new BitmapGraphicsRendering((int)W, (int)H);
            var rendering = new XLSheetRendering(sheet, bitmap);
            rendering.Layout(W, H);
            rendering.Render(new RectangleF(0, 0, W, H), 0);

            Assert.Equal(fill.ToArgb(), (int)bitmap.Bitmap[40, 40]);
            Assert.Equal(0u, bitmap.Bitmap[30, 30] >> 24);
        }

        [Fact]
        public void AutomaticColoursAreDrawnBlack()
        {
            // the font read back from an .xls has the automatic colour (index 64)
            var book = TestLicense.NewBook();
            NewSheet(book)[0, 0].Value = "WWWW";
            var loaded = TestLicense.NewBook();
            using (var ms = new System.IO.MemoryStream())
            {
                book.Save(ms, FileFormat.Biff8);
                ms.Position = 0;
                loaded.Load(ms, FileFormat.Biff8);
            }
            // a border with a line style and no colour
            var bordered = TestLicense.NewBook();
            NewSheet(bordered)[1, 1].Style = new XLStyle(bordered) { BorderLeft = XLLineStyle.Thin, BorderTop = XLLineStyle.Thin, BorderRight = XLLineStyle.Thin, BorderBottom = XLLineStyle.Thin };

            foreach (var sheet in new[] { loaded.Sheets[0], bordered.Sheets[0] })
            {
                using var bitmap = new BitmapGraphicsRendering((int)W, (int)H);
                var rendering = new XLSheetRendering(sheet, bitmap);
                rendering.Layout(W, H);
                rendering.Render(new RectangleF(0, 0, W, H), 0);
                var dark = 0;
                for (var y = 0; y < H; y++)
                    for (var x = 0; x < W; x++)
                        if (Color.FromArgb((int)bitmap.Bitmap[x, y]) is var c && c.A > 64 && c.R < 100 && c.G < 100 && c.B < 100)
                            dark++;
                Assert.True(dark > 10);
            }
        }

        [Fact]
        public void RowPageBreakRendersTwoPages()
        {
            var book = TestLicense.NewBook();
            var sheet = NewSheet(book);
            sheet[0, 0].Value = "first";
            sheet[3, 0].Value = "second";
            sheet.Rows[2].PageBreak = true; // the last row of page 1

            var texts = new string[2];
            float offset = 0;
            for (var page = 0; page < 2; page++)
            {
                using var svg = new SvgGraphicsRendering(W, H);
                var rendering = new XLSheetRendering(sheet, svg);
                rendering.Layout(W, H);
                offset = rendering.Render(new RectangleF(0, 0, W, H), offset);
                Assert.Equal(page == 1, offset == float.MaxValue);
                texts[page] = svg.ToText();
            }
            Assert.Contains("first", texts[0]);
            Assert.DoesNotContain("second", texts[0]);
            Assert.Contains("second", texts[1]);
            Assert.DoesNotContain("first", texts[1]);
        }

        [Fact]
        public void PathPieFillsItsQuadrant()
        {
            using var bitmap = new BitmapGraphicsRendering(100, 100);
            using var path = new XLPath();
            path.AddPie(new RectangleF(10, 10, 80, 80), 0, 90);
            path.Fill(bitmap.BitmapGraphics, Color.Red);

            Assert.Equal(Color.Red.ToArgb(), (int)bitmap.Bitmap[70, 30]);
            Assert.Equal(0u, bitmap.Bitmap[30, 70]);
        }

        [Fact]
        public void EmbeddedFontMeasuresAndWrapsText()
        {
            var font = XLFont.GetResourceFont("Arial");
            Assert.Equal("Liberation Sans", font.FontFamilyName);

            // a font no machine has falls back to the embedded one
            var xlFont = new XLFont("No Such Font", 10);
            var size = xlFont.GetMeasure("Hello");
            Assert.InRange(size.Width, 15f, 40f);

            using var svg = new SvgGraphicsRendering(W, H);
            var layout = new XLTextLayout { Width = 40, WordWrap = true };
            layout.Ranges.Add(new XLTextRange { Font = xlFont, Text = "one two three four" });
            var wrapped = layout.Measure(svg);
            var line = svg.MeasureString("one");
            Assert.True(wrapped.Width <= 40);
            Assert.Equal(3, (int)Math.Round(wrapped.Height / line.Item2));
        }

        // renders every page of the sheet, in page order
        static XDocument[] Pages(XLSheet sheet)
        {
            var pages = new System.Collections.Generic.List<XDocument>();
            float offset = 0;
            while (offset != float.MaxValue && pages.Count < 20)
            {
                using var svg = new SvgGraphicsRendering(W, H);
                var rendering = new XLSheetRendering(sheet, svg);
                rendering.Layout(W, H);
                offset = rendering.Render(new RectangleF(0, 0, W, H), offset);
                pages.Add(XDocument.Parse(svg.ToText()));
            }
            return pages.ToArray();
        }

        static XElement[] Texts(XDocument doc) => doc.Descendants(Svg + "text").Where(t => t.Value.Trim().Length > 0).ToArray();

        static string[][] PageTexts(XLSheet sheet) => Pages(sheet).Select(d => Texts(d).Select(t => t.Value.Trim()).ToArray()).ToArray();

        [Fact]
        public void PrintTitlesRepeatOnEveryPageAndSkipNoContent()
        {
            // two title rows, the first taller than the rest, over rows that take several pages
            var book = TestLicense.NewBook();
            var sheet = NewSheet(book);
            sheet[0, 0].Value = "Title";
            sheet[1, 0].Value = "Sub";
            sheet.Rows[0].Height = 600;
            for (var r = 2; r <= 30; r++)
                sheet[r, 0].Value = "r" + r;
            sheet.SetRangeToRepeat(0, 1);
            var pages = PageTexts(sheet);
            Assert.True(pages.Length >= 3);
            Assert.All(pages, p => Assert.Equal(new[] { "Title", "Sub" }, p.Take(2)));
            Assert.Equal(Enumerable.Range(2, 29).Select(r => "r" + r), pages.SelectMany(p => p.Skip(2)));
            foreach (var page in Pages(sheet))
                Assert.True(Texts(page).Max(t => Num(t.Attribute("y").Value)) <= H - 36 + 1); // no row below the bottom margin

            // the title rows keep their own heights: the rows below them are one row height apart
            var first = Pages(sheet)[0];
            Assert.InRange(Num(Text(first, "r2").Attribute("y").Value) - Num(Text(first, "Sub").Attribute("y").Value), 13f, 16f);

            // on a single page the titles come once
            book = TestLicense.NewBook();
            sheet = NewSheet(book);
            sheet[0, 0].Value = "T";
            sheet[1, 0].Value = "x";
            sheet[0, 1].Value = "y";
            sheet.SetRangeToRepeat(0, 0);
            Assert.Equal(new[] { "T", "y", "x" }, PageTexts(sheet).Single());
            sheet.SetRangeToRepeat(-1, -1, 0, 0);
            Assert.Equal(new[] { "T", "x", "y" }, PageTexts(sheet).Single());

            // one title column beside columns that take several pages, the first of them wider
            book = TestLicense.NewBook();
            sheet = NewSheet(book);
            sheet[0, 0].Value = "Head";
            sheet.Columns[1].Width = 1200;
            for (var c = 1; c <= 16; c++)
                sheet[0, c].Value = "c" + c;
            sheet.SetRangeToRepeat(-1, -1, 0, 0);
            pages = PageTexts(sheet);
            Assert.True(pages.Length >= 3);
            Assert.All(pages, p => Assert.Equal("Head", p[0]));
            Assert.Equal(Enumerable.Range(1, 16).Select(c => "c" + c), pages.SelectMany(p => p.Skip(1)));
            first = Pages(sheet)[0];
            Assert.InRange(Num(Text(first, "c2").Attribute("x").Value) - Num(Text(first, "c1").Attribute("x").Value), 59f, 61f);
        }

        [Fact]
        public void PagesGoDownThenOverWhenSomePagesAreEmpty()
        {
            // three pages across, but only the first band of rows reaches the right-hand pages
            var book = TestLicense.NewBook();
            var sheet = NewSheet(book);
            sheet[0, 0].Value = "a";
            sheet[0, 10].Value = "far";
            sheet[20, 0].Value = "b";
            var pages = PageTexts(sheet).Select(p => string.Join(",", p));
            Assert.Equal(new[] { "a", "", "b", "", "far" }, pages);

            // the first row of a later band of rows holds the only cell on its right-hand page
            book = TestLicense.NewBook();
            sheet = NewSheet(book);
            sheet[0, 0].Value = "a";
            sheet[8, 10].Value = "late";
            Assert.Contains("late", PageTexts(sheet).SelectMany(p => p));
        }

        class FontLog : SvgGraphicsRendering
        {
            public readonly System.Collections.Generic.List<XLFont> Fonts = new System.Collections.Generic.List<XLFont>();
            public FontLog() : base(W, H) { }
            public override void SetFont(object font)
            {
                Fonts.Add(font as XLFont);
                base.SetFont(font);
            }
        }

        [Fact]
        public void HeaderFontCodesKeepTheFontName()
        {
            var book = TestLicense.NewBook();
            var sheet = NewSheet(book);
            sheet[0, 0].Value = "x";
            sheet.PrintSettings.Header = "&L&\"Courier New,Italic\"&BHead";
            using var log = new FontLog();
            var rendering = new XLSheetRendering(sheet, log);
            rendering.Layout(W, H);
            rendering.Render(new RectangleF(0, 0, W, H), 0);
            var font = log.Fonts.Last(f => f != null && f.Bold);
            Assert.Equal("Courier New", font.FontName);
            Assert.True(font.Italic);
        }

        [Fact]
        public void CellIndentMovesTheText()
        {
            var book = TestLicense.NewBook();
            var sheet = NewSheet(book);
            sheet[0, 0].Value = "plain";
            sheet[1, 0].Value = "indented";
            sheet[1, 0].Style = new XLStyle(book) { AlignHorz = XLAlignHorz.Left, Indent = 2 };
            var doc = Pages(sheet)[0];
            var shift = Num(Text(doc, "indented").Attribute("x").Value) - Num(Text(doc, "plain").Attribute("x").Value);
            Assert.InRange(shift, 10f, 30f);
        }

        [Fact]
        public void PictureRotatedByHalfATurnIsUpsideDown()
        {
            // left half red, right half blue; turned by 180 degrees the blue half is on the left
            byte[] png;
            using (var bmp = new SKBitmap(40, 20))
            {
                bmp.Erase(SKColors.Red);
                for (var x = 20; x < 40; x++)
                    for (var y = 0; y < 20; y++)
                        bmp.SetPixel(x, y, SKColors.Blue);
                using var data = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100);
                png = data.ToArray();
            }
            var book = TestLicense.NewBook();
            var sheet = NewSheet(book);
            sheet.Shapes.Add(new XLPictureShape(SvgRendering.ToImage(png), 0, 0, 1200, 600) { Rotation = 180 });
            using var bitmap = new BitmapGraphicsRendering((int)W, (int)H);
            var rendering = new XLSheetRendering(sheet, bitmap);
            rendering.Layout(W, H);
            rendering.Render(new RectangleF(0, 0, W, H), 0);

            // the picture covers 60 x 30 pt from (36, 36)
            Assert.Equal(Color.Blue.ToArgb(), (int)bitmap.Bitmap[45, 40]);
            Assert.Equal(Color.Red.ToArgb(), (int)bitmap.Bitmap[85, 40]);
        }

        [Fact]
        public void TextLayoutMeasuresTurnedTextAndJustifiesTwoLines()
        {
            using var svg = new SvgGraphicsRendering(W, H);
            var layout = new XLTextLayout();
            layout.Ranges.Add(new XLTextRange { Font = new XLFont("Arial", 10), Text = "Turned text" });
            var flat = layout.Measure(svg);
            layout.Angle = 90;
            var turned = layout.Measure(svg);
            Assert.Equal(flat.Height, turned.Width, 2);
            Assert.Equal(flat.Width, turned.Height, 2);

            // two lines justified down a tall box: the second line ends at the bottom
            var two = new XLTextLayout { Width = 100, Height = 100, VertAlign = TextAlignType.Justify };
            two.Ranges.Add(new XLTextRange { Font = new XLFont("Arial", 10), Text = "one\ntwo" });
            two.Draw(svg, new PointF(0, 0));
            var doc = XDocument.Parse(svg.ToText());
            Assert.True(Num(Text(doc, "two").Attribute("y").Value) > 80);
        }

        [Fact]
        public void PathArcsAndBounds()
        {
            // an arc straight after the start of a figure reaches its end point
            using var path = new XLPath();
            path.BeginFigure(new PointF(10, 50));
            Assert.Equal(new PointF(10, 50), path.EndPoint);
            path.AddArc(new ArcSegment { Point = new PointF(90, 50), Size = new SizeF(40, 40), SweepDirection = SweepDirection.Clockwise });
            Assert.Equal(90f, path.EndPoint.X, 2);
            Assert.Equal(50f, path.EndPoint.Y, 2);
            // clockwise on the page: over the top
            var bounds = path.GetBounds();
            Assert.Equal(10f, bounds.Top, 1);
            Assert.Equal(50f, bounds.Bottom, 1);

            // bounds under a transform leave the path as it was
            var scale = System.Numerics.Matrix3x2.CreateScale(2);
            Assert.Equal(path.GetBounds(scale), path.GetBounds(scale));
            Assert.Equal(bounds, path.GetBounds());

            // a quarter arc the other way round stays in its quarter
            using var arc = new XLPath();
            arc.AddArc(new RectangleF(0, 0, 100, 100), 0, 90, false);
            Assert.InRange(arc.GetBounds().Left, 49f, 51f);
        }
    }
}
