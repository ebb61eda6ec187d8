using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xunit;
using Image = GrapeCity.Documents.Drawing.Image;

namespace C1.Excel.Tests
{
    /// <summary>
    /// XLS (BIFF8) save and load of the whole model, through a file and through a stream.
    /// </summary>
    public class XlsTests
    {
        public XlsTests()
        {
            TestLicense.Pass();
        }

        #region helpers
        // saves the book as .xls and loads it into a new book, through a temp file or a memory stream
        static C1XLBook RoundTrip(C1XLBook book, bool viaStream)
        {
            var loaded = TestLicense.NewBook();
            if (viaStream)
            {
                using (var ms = new MemoryStream())
                {
                    book.Save(ms, FileFormat.Biff8);
                    ms.Position = 0;
                    loaded.Load(ms, FileFormat.Biff8);
                }
                return loaded;
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xls");
            try
            {
                book.Save(path);
                loaded.Load(path);
            }
            finally
            {
                File.Delete(path);
            }
            return loaded;
        }

        static byte[] MakeImage(SKEncodedImageFormat format, SKColor color, int width, int height)
        {
            using (var bitmap = new SKBitmap(width, height))
            {
                bitmap.Erase(color);
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(format, 90))
                {
                    return data.ToArray();
                }
            }
        }

        static string Rgb(Color c) => $"{c.R},{c.G},{c.B}";
        #endregion

        [Theory, InlineData(false), InlineData(true)]
        public void SheetsKeepNamesVisibilityAndSelection(bool viaStream)
        {
            var book = TestLicense.NewBook();
            book.Sheets[0].Name = "First";
            book.Sheets.Add("Hidden").Visible = false;
            book.Sheets.Add("Third");
            book.Sheets.SelectedIndex = 2;

            var loaded = RoundTrip(book, viaStream);

            Assert.Equal(new[] { "First", "Hidden", "Third" }, Enumerable.Range(0, loaded.Sheets.Count).Select(i => loaded.Sheets[i].Name));
            Assert.True(loaded.Sheets[0].Visible);
            Assert.False(loaded.Sheets[1].Visible);
            Assert.Equal(2, loaded.Sheets.SelectedIndex);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void CellValuesOfEveryKind(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            string longText = new string('x', 9000) + "\u00e9\u4e2d";
            var date = new DateTime(2024, 2, 29, 13, 30, 0);
            var dateStyle = new XLStyle(book) { Format = "yyyy-mm-dd hh:mm" };
            sheet[0, 0].Value = "text";
            sheet[0, 1].Value = "Gr\u00fc\u00dfe \u4e16\u754c";
            sheet[1, 0].Value = 12.5;
            sheet[1, 1].Value = 42;
            sheet[1, 2].Value = 7;
            sheet[1, 3].Value = -3;
            sheet[2, 0].Value = true;
            sheet[2, 1].Value = false;
            sheet[3, 0].SetValue(date, dateStyle);
            sheet[4, 0].Value = new Exception("#DIV/0!");
            sheet[5, 0].Value = longText;
            sheet[6, 3].Value = 1e-10;
            sheet[6, 4].Value = float.NaN;

            var loaded = RoundTrip(book, viaStream).Sheets[0];

            Assert.Equal("text", loaded[0, 0].Value);
            Assert.Equal("Gr\u00fc\u00dfe \u4e16\u754c", loaded[0, 1].Value);
            Assert.Equal(12.5, loaded[1, 0].Value);
            Assert.Equal(42.0, Convert.ToDouble(loaded[1, 1].Value));
            Assert.Equal(7.0, Convert.ToDouble(loaded[1, 2].Value));
            Assert.Equal(-3.0, Convert.ToDouble(loaded[1, 3].Value));
            Assert.Equal(true, loaded[2, 0].Value);
            Assert.Equal(false, loaded[2, 1].Value);
            Assert.Equal(date, loaded[3, 0].Value);
            Assert.Equal("#DIV/0!", Assert.IsAssignableFrom<Exception>(loaded[4, 0].Value).Message);
            Assert.Equal(longText, loaded[5, 0].Value);
            Assert.Equal(1e-10, loaded[6, 3].Value);
            Assert.IsAssignableFrom<Exception>(loaded[6, 4].Value);
            Assert.Null(loaded[0, 5].Value);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void StylesFontsFormatsAndPalette(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var custom = Enumerable.Range(0, 56).Select(i => Color.FromArgb(i * 4, 255 - i * 4, (i * 37) % 256)).ToList();
            custom[2] = Color.FromArgb(255, 0, 0); // the standard red at its standard index
            book.Palette = custom;
            var sheet = book.Sheets[0];
            var style = new XLStyle(book)
            {
                Font = new XLFont("Arial", 14, true, true),
                ForeColor = custom[3],
                BackColor = custom[20],
                Format = "0.00%",
                AlignHorz = XLAlignHorz.Right,
                AlignVert = XLAlignVert.Center,
                WordWrap = true,
                Locked = false,
                BorderBottom = XLLineStyle.Thick,
                BorderColorBottom = custom[2],
                BorderTop = XLLineStyle.Thin,
                BorderColorTop = custom[5],
            };
            sheet[0, 0].SetValue(0.25, style);
            sheet[1, 0].SetValue(1234.5, new XLStyle(book) { Format = "#,##0.000 \"units\"" });

            var loaded = RoundTrip(book, viaStream);
            var s = loaded.Sheets[0][0, 0].Style;

            Assert.Equal("Arial", s.Font.FontName);
            Assert.Equal(14, s.Font.FontSize);
            Assert.True(s.Font.Bold);
            Assert.True(s.Font.Italic);
            Assert.Equal(Rgb(custom[3]), Rgb(s.ForeColor));
            Assert.Equal(Rgb(custom[20]), Rgb(s.BackColor));
            Assert.Equal("0.00%", s.Format);
            Assert.Equal(XLAlignHorz.Right, s.AlignHorz);
            Assert.Equal(XLAlignVert.Center, s.AlignVert);
            Assert.True(s.WordWrap);
            Assert.False(s.Locked);
            Assert.Equal(XLLineStyle.Thick, s.BorderBottom);
            Assert.Equal(Rgb(custom[2]), Rgb(s.BorderColorBottom));
            Assert.Equal(Rgb(custom[5]), Rgb(s.BorderColorTop));
            Assert.Equal("#,##0.000 \"units\"", loaded.Sheets[0][1, 0].Style.Format);
            Assert.Equal(custom.Select(Rgb), loaded.Palette.Skip(loaded.Palette.Count - 56).Select(Rgb));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void RowsAndColumnsKeepSizesFlagsAndStyles(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var rowStyle = new XLStyle(book) { Font = new XLFont("Courier New", 9) };
            var colStyle = new XLStyle(book) { Font = new XLFont("Verdana", 11) };
            sheet[6, 6].Value = 1;
            sheet.Rows[1].Height = 600;
            sheet.Rows[2].Visible = false;
            sheet.Rows[3].OutlineLevel = 2;
            sheet.Rows[4].PageBreak = true;
            sheet.Rows[5].Style = rowStyle;
            sheet.Columns[1].Width = 3000;
            sheet.Columns[2].Visible = false;
            sheet.Columns[3].OutlineLevel = 1;
            sheet.Columns[4].PageBreak = true;
            sheet.Columns[5].Style = colStyle;

            var loaded = RoundTrip(book, viaStream).Sheets[0];

            Assert.Equal(600, loaded.Rows[1].Height);
            Assert.False(loaded.Rows[2].Visible);
            Assert.True(loaded.Rows[1].Visible);
            Assert.Equal(2, loaded.Rows[3].OutlineLevel);
            Assert.True(loaded.Rows[4].PageBreak);
            Assert.False(loaded.Rows[3].PageBreak);
            Assert.Equal("Courier New", loaded.Rows[5].Style.Font.FontName);
            Assert.InRange(loaded.Columns[1].Width, 2950, 3050);
            Assert.False(loaded.Columns[2].Visible);
            Assert.Equal(1, loaded.Columns[3].OutlineLevel);
            Assert.True(loaded.Columns[4].PageBreak);
            Assert.Equal("Verdana", loaded.Columns[5].Style.Font.FontName);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void FrozenPanesMergedAndSelectedCells(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Value = "merged";
            sheet.Rows.Frozen = 2;
            sheet.Columns.Frozen = 1;
            sheet.MergedCells.Add(new XLCellRange(0, 1, 0, 2));
            sheet.MergedCells.Add(new XLCellRange(5, 7, 3, 3));
            sheet.SelectedCells.Clear();
            sheet.SelectedCells.Add(new XLCellRange(3, 4, 1, 2));
            sheet.SelectedCells.Add(new XLCellRange(8, 8, 5, 6));

            var loaded = RoundTrip(book, viaStream).Sheets[0];

            Assert.Equal(2, loaded.Rows.Frozen);
            Assert.Equal(1, loaded.Columns.Frozen);
            Assert.Equal(new[] { "Sheet1!A1:C2", "Sheet1!D6:D8" }, loaded.MergedCells.Cast<XLCellRange>().Select(r => r.ToString()));
            Assert.Equal(new[] { "Sheet1!B4:C5", "Sheet1!F9:G9" }, loaded.SelectedCells.Cast<XLCellRange>().Select(r => r.ToString()));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void FormulasAndNamedRanges(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var other = book.Sheets.Add("Other");
            sheet[0, 0].Value = 1;
            sheet[1, 0].Value = 2;
            other[0, 0].Value = 5;
            sheet[2, 0].Formula = "SUM(A1:A2)*2";
            sheet[3, 0].Formula = "IF(A1>0,\"yes\",\"no\")";
            sheet[4, 0].Formula = "Other!A1+Total";
            book.NamedRanges.Add("Total", new XLCellRange(sheet, 0, 1, 0, 0));
            sheet.SetRangeToRepeat(0, 1, 0, 0);
            book.NamedRanges.Add("Print_Area", new XLCellRange(sheet, 0, 9, 0, 3));

            var loaded = RoundTrip(book, viaStream);
            var s = loaded.Sheets[0];

            Assert.Equal("SUM(A1:A2)*2", s[2, 0].Formula);
            Assert.Equal("IF(A1>0,\"yes\",\"no\")", s[3, 0].Formula);
            Assert.Equal("Other!A1+Total", s[4, 0].Formula);
            var name = loaded.NamedRanges[loaded.NamedRanges.IndexOf("Total")];
            Assert.Equal("Sheet1!$A$1:$A$2", name.CellRange.ToString());
            Assert.Equal("Sheet1!$A$1:$D$10", loaded.NamedRanges[loaded.NamedRanges.IndexOf("Print_Area0")].Refers);
            Assert.True(s.GetRangeToRepeat(out int rowFrom, out int rowTo, out int colFrom, out int colTo));
            Assert.Equal((0, 1, 0, 0), (rowFrom, rowTo, colFrom, colTo));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void CommentsPlainAndRtf(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[1, 1].Value = "x";
            sheet.Comments.Add(1, 1, "Ann", "plain note").IsShow = true;
            sheet.Comments.Add(4, 2, "Bob", "rich note", true);

            var loaded = RoundTrip(book, viaStream).Sheets[0];

            Assert.Equal(2, loaded.Comments.Count);
            var plain = loaded.Comments[0];
            Assert.Equal((1, 1, "Ann"), (plain.RowIndex, plain.ColumnIndex, plain.Author));
            Assert.Contains("plain note", plain.TextBox.Text);
            Assert.True(plain.IsShow);
            var rich = loaded.Comments[1];
            Assert.Equal((4, 2, "Bob"), (rich.RowIndex, rich.ColumnIndex, rich.Author));
            Assert.StartsWith("{\\rtf", rich.TextBox.Text);
            Assert.Contains("rich note", rich.TextBox.Text);
            Assert.False(rich.IsShow);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void PicturesFromPngJpegAndCellValue(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            byte[] png = MakeImage(SKEncodedImageFormat.Png, SKColors.Red, 8, 6);
            byte[] jpeg = MakeImage(SKEncodedImageFormat.Jpeg, SKColors.Blue, 10, 4);
            sheet.Shapes.Add(new XLPictureShape(png, 100, 200, 1500, 900));
            sheet.Shapes.Add(new XLPictureShape(jpeg, 3000, 1200, 1000, 400));
            sheet[5, 2].Value = Image.FromBytes(MakeImage(SKEncodedImageFormat.Png, SKColors.Green, 5, 5));
            sheet.Comments.Add(0, 0, "Ann", "beside the pictures");

            var loaded = RoundTrip(book, viaStream).Sheets[0];

            var pictures = loaded.Shapes.Cast<XLShape>().OfType<XLPictureShape>().ToList();
            Assert.Equal(3, pictures.Count);
            Assert.Equal((8, 6), (pictures[0].Image.Width, pictures[0].Image.Height));
            Assert.Equal((10, 4), (pictures[1].Image.Width, pictures[1].Image.Height));
            Assert.Equal((5, 2), (pictures[2].Row, pictures[2].Column));
            Assert.Equal((5, 5), (pictures[2].Image.Width, pictures[2].Image.Height));
            Assert.Equal(2, sheet.Shapes.Count);
            Assert.DoesNotContain(Assert.Single(loaded.Comments.Cast<XLComment>()).TextBox.Id, pictures.Select(p => p.Id));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void HyperlinksValidationsAndConditionalFormats(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Value = "site";
            sheet[0, 0].Hyperlink = "https://example.com/page";
            sheet[1, 0].Value = "mail";
            sheet[1, 0].Hyperlink = "mailto:someone@example.com";
            sheet[6, 0].Hyperlink = sheet[6, 1].Hyperlink = sheet[7, 0].Hyperlink = "https://example.com/two";

            var validation = new XLDataValidation(book)
            {
                ValidationType = XLValidationType.Whole,
                Operator = XLComparisonOperator.Between,
                FirstFormula = "1",
                SecondFormula = "10",
                ShowErrorMessage = true,
                ErrorTitle = "Bad",
                Error = "From 1 to 10",
                Prompt = "Type a number",
            };
            validation.Ranges.Add(new XLRange(2, 1, 4, 1));
            sheet.DataValidations.Add(validation);

            var format = new XLConditionalFormatting();
            var rule = new XLConditionalFormattingRule
            {
                Type = XLConditionalFormattingType.CellIs,
                Operator = XLConditionalFormattingOperator.GreaterThan,
                FirstFormula = "5",
            };
            rule.Font = new XLFontFormatting { Bold = true };
            rule.Pattern = new XLPatternFormatting { BackColor = Color.FromArgb(255, 0, 0) };
            rule.Border = new XLBorderFormatting { Diagonal = XLDiagonalFlags.Backward, DiagonalStyle = XLLineStyle.Dashed, DiagonalColor = XLStyle.ColorFromIndex(40) };
            format.Rules.Add(rule);
            format.Ranges.Add(new XLRange(0, 3, 9, 3));
            sheet.ConditionalFormattings.Add(format);

            var loaded = RoundTrip(book, viaStream).Sheets[0];

            Assert.Equal("https://example.com/page", loaded[0, 0].Hyperlink);
            Assert.Equal("site", loaded[0, 0].Value);
            Assert.Equal("mailto:someone@example.com", loaded[1, 0].Hyperlink);
            Assert.Equal("https://example.com/two", loaded[6, 1].Hyperlink);
            Assert.Equal("https://example.com/two", loaded[7, 0].Hyperlink);
            Assert.Equal("https://example.com/two", sheet[6, 1].Hyperlink); // the saved book keeps its links
            var v = Assert.Single(loaded.DataValidations);
            Assert.Equal(XLValidationType.Whole, v.ValidationType);
            Assert.Equal(XLComparisonOperator.Between, v.Operator);
            Assert.Equal(("1", "10"), (v.FirstFormula, v.SecondFormula));
            Assert.Equal(("Bad", "From 1 to 10", "Type a number"), (v.ErrorTitle, v.Error, v.Prompt));
            Assert.Equal("B3:B5", Assert.Single(v.Ranges).ToString());
            var f = Assert.Single(loaded.ConditionalFormattings);
            var r = Assert.Single(f.Rules);
            Assert.Equal(XLConditionalFormattingType.CellIs, r.Type);
            Assert.Equal(XLConditionalFormattingOperator.GreaterThan, r.Operator);
            Assert.Equal("5", r.FirstFormula);
            Assert.True(r.Font.Bold);
            Assert.Equal(Rgb(Color.FromArgb(255, 0, 0)), Rgb(r.Pattern.BackColor));
            Assert.Equal((XLDiagonalFlags.Backward, XLLineStyle.Dashed), (r.Border.Diagonal, r.Border.DiagonalStyle));
            Assert.Equal(Rgb(XLStyle.ColorFromIndex(40)), Rgb(r.Border.DiagonalColor));
            Assert.Equal("D1:D10", Assert.Single(f.Ranges).ToString());
        }

        [Theory, InlineData(false), InlineData(true)]
        public void PrintSettingsWithHeaderPictures(bool viaStream)
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Value = 1;
            var ps = sheet.PrintSettings;
            ps.Landscape = true;
            ps.PaperKind = 9;
            ps.MarginLeft = 1.25;
            ps.MarginTop = 0.5;
            ps.PrintGridlines = true;
            ps.PrintHeaders = true;
            ps.CenterHorizontal = true;
            ps.ScalingFactor = 80;
            ps.Header = "&LLeft&CPage &P";
            ps.Footer = "&RRight";
            ps.HeaderPictureLeft = Image.FromBytes(MakeImage(SKEncodedImageFormat.Png, SKColors.Orange, 7, 3));
            ps.FooterPictureCenter = Image.FromBytes(MakeImage(SKEncodedImageFormat.Jpeg, SKColors.Gray, 4, 9));

            var lp = RoundTrip(book, viaStream).Sheets[0].PrintSettings;

            Assert.True(lp.Landscape);
            Assert.Equal(9, lp.PaperKind);
            Assert.Equal(1.25, lp.MarginLeft);
            Assert.Equal(0.5, lp.MarginTop);
            Assert.True(lp.PrintGridlines);
            Assert.True(lp.PrintHeaders);
            Assert.True(lp.CenterHorizontal);
            Assert.Equal(80, lp.ScalingFactor);
            Assert.StartsWith("&LLeft", lp.Header);
            Assert.Contains("&CPage &P", lp.Header);
            Assert.Contains("&RRight", lp.Footer);
            var left = Assert.IsType<XLPictureShape>(lp.HeaderPictureLeft);
            Assert.Equal((7, 3), (left.Image.Width, left.Image.Height));
            var center = Assert.IsType<XLPictureShape>(lp.FooterPictureCenter);
            Assert.Equal((4, 9), (center.Image.Width, center.Image.Height));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void DocumentProperties(bool viaStream)
        {
            var book = TestLicense.NewBook();
            book.Author = "Jane Doe";
            book.Sheets[0][0, 0].Value = 1;

            var loaded = RoundTrip(book, viaStream);

            Assert.Equal("Jane Doe", loaded.Author);
        }

        [Fact]
        public void SummaryInformationCarriesTheAuthor()
        {
            var book = TestLicense.NewBook();
            book.Author = "Jane Doe";
            book.Sheets[0][0, 0].Value = 1;
            using (var ms = new MemoryStream())
            {
                book.Save(ms);
                ms.Position = 0;
                using (var file = new CompoundFile(ms))
                using (var reader = new BinaryReader(file.Entries["\u0005SummaryInformation"].Content))
                {
                    var set = new PropertySetStream(book);
                    set.Read(reader);
                    // FMTID_SummaryInformation, and PIDSI_AUTHOR = 4
                    Assert.Equal(new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9"), new Guid(set.Sections[0].FormatId));
                    Assert.Contains(set.Sections[0].Entries, e => e.Id == 4 && e.Value.ToString().TrimEnd('\0') == "Jane Doe");
                }
            }
        }

        [Fact]
        public async Task AsyncRoutesAndProgress()
        {
            var book = TestLicense.NewBook();
            book.Sheets[0][0, 0].Value = "async";
            book.Sheets.Add("Two")[1, 1].Value = 3.5;
            var saveProgress = new List<float>();
            book.Progress += (s, e) => saveProgress.Add(e.Percent);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xls");
            try
            {
                await book.SaveAsync(path, FileFormat.Biff8);
                var loaded = TestLicense.NewBook();
                await loaded.LoadAsync(path);
                Assert.Equal("async", loaded.Sheets[0][0, 0].Value);
                Assert.Equal(3.5, loaded.Sheets["Two"][1, 1].Value);

                var watched = TestLicense.NewBook();
                var loadProgress = new List<float>();
                watched.Progress += (s, e) => loadProgress.Add(e.Percent);
                using (var fs = File.OpenRead(path))
                    await watched.LoadAsync(fs);
                Assert.Contains(loadProgress, p => p > 1 && p < 100);
                Assert.Equal(100f, loadProgress.Last());
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Contains(saveProgress, p => p > 1 && p < 100);
            Assert.Equal(100f, saveProgress.Last());

            using (var ms = new MemoryStream())
            {
                await book.SaveAsync(ms, FileFormat.Biff8);
                ms.Position = 0;
                var again = TestLicense.NewBook();
                await again.LoadAsync(ms);
                Assert.Equal(3.5, again.Sheets["Two"][1, 1].Value);
                Assert.True(ms.CanRead); // the caller's stream stays open, as with Load
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void OpaqueBiff8KeepsDrawingsAsRecords(bool viaStream)
        {
            var book = TestLicense.NewBook();
            book.Sheets[0][0, 0].Value = "kept";
            book.Sheets[0].Shapes.Add(new XLPictureShape(MakeImage(SKEncodedImageFormat.Png, SKColors.Red, 6, 6), 100, 100, 800, 800));
            var first = new MemoryStream();
            book.Save(first);

            var opaque = TestLicense.NewBook();
            var second = new MemoryStream();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xls");
            try
            {
                if (viaStream)
                {
                    first.Position = 0;
                    opaque.Load(first, FileFormat.OpaqueBiff8);
                    Assert.Equal(0, opaque.Sheets[0].Shapes.Count);
                    opaque.Save(second, FileFormat.OpaqueBiff8);
                }
                else
                {
                    File.WriteAllBytes(path, first.ToArray());
                    opaque.Load(path, FileFormat.OpaqueBiff8);
                    Assert.Equal(0, opaque.Sheets[0].Shapes.Count);
                    opaque.Save(path, FileFormat.OpaqueBiff8);
                    second = new MemoryStream(File.ReadAllBytes(path));
                }
            }
            finally
            {
                File.Delete(path);
            }

            var loaded = TestLicense.NewBook();
            second.Position = 0;
            loaded.Load(second);
            Assert.Equal("kept", loaded.Sheets[0][0, 0].Value);
            var picture = Assert.IsType<XLPictureShape>(Assert.Single(loaded.Sheets[0].Shapes.Cast<XLShape>()));
            Assert.Equal(6, picture.Image.Width);
        }

        [Fact]
        public void LazyLoadGivesTheSameContentAsFullLoad()
        {
            var book = TestLicense.NewBook();
            book.Sheets[0][0, 0].Value = "one";
            book.Sheets[0][2, 1].Value = 2.5;
            book.Sheets[0].Comments.Add(0, 0, "Ann", "note");
            var second = book.Sheets.Add("Second");
            second[3, 3].Value = true;
            second.MergedCells.Add(new XLCellRange(0, 1, 0, 1));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xls");
            try
            {
                book.Save(path);
                var full = TestLicense.NewBook();
                full.Load(path);
                var lazy = TestLicense.NewBook();
                lazy.Load(path, false);

                Assert.Null(lazy.Sheets[0][0, 0].Value);
                for (int i = 0; i < lazy.Sheets.Count; i++)
                    lazy.Sheets[i].Load(path, i == lazy.Sheets.Count - 1);

                Assert.False(lazy.IsLoading);
                Assert.Equal(full.Sheets.Count, lazy.Sheets.Count);
                Assert.Equal(full.Sheets[0][0, 0].Value, lazy.Sheets[0][0, 0].Value);
                Assert.Equal(full.Sheets[0][2, 1].Value, lazy.Sheets[0][2, 1].Value);
                Assert.Equal(full.Sheets[0].Comments[0].Author, lazy.Sheets[0].Comments[0].Author);
                Assert.Equal(full.Sheets[1][3, 3].Value, lazy.Sheets[1][3, 3].Value);
                Assert.Equal(full.Sheets[1].MergedCells[0].ToString(), lazy.Sheets[1].MergedCells[0].ToString());
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void LoadingSomethingElseGivesTheLibraryError(bool viaStream)
        {
            byte[] notAWorkbook = System.Text.Encoding.ASCII.GetBytes(new string('z', 2048));
            var book = TestLicense.NewBook();
            if (viaStream)
            {
                var ex = Assert.Throws<FormatException>(() => book.Load(new MemoryStream(notAWorkbook)));
                Assert.Equal(ExceptionMessages.FailedToCreateStream, ex.Message);
                return;
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xls");
            try
            {
                File.WriteAllBytes(path, notAWorkbook);
                var ex = Assert.Throws<FormatException>(() => book.Load(path));
                Assert.Equal(ExceptionMessages.FailedToCreateStream, ex.Message);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ChartSubstreamInTheGlobalsIsSkipped()
        {
            var book = TestLicense.NewBook();
            book.Sheets[0][0, 0].Value = "after the chart";
            var saved = new MemoryStream();
            book.Save(saved);
            var wb = new MemoryStream();
            using (var file = new CompoundFile(new MemoryStream(saved.ToArray())))
                file.Entries["Workbook"].Content.CopyTo(wb);
            byte[] bytes = wb.ToArray();

            // a chart BOF and its EOF right after the globals BOF; the sheet offsets move with them
            byte[] chart = bytes.Take(20).Concat(new byte[] { 0x0A, 0, 0, 0 }).ToArray();
            chart[6] = 0x20;
            bytes = bytes.Take(20).Concat(chart).Concat(bytes.Skip(20)).ToArray();
            for (int pos = 0; pos + 4 <= bytes.Length; pos += 4 + BitConverter.ToUInt16(bytes, pos + 2))
            {
                if (BitConverter.ToUInt16(bytes, pos) == 0x85)
                    BitConverter.GetBytes(BitConverter.ToInt32(bytes, pos + 4) + chart.Length).CopyTo(bytes, pos + 4);
            }
            Array.Resize(ref bytes, CompoundFile.CeilingDivide(bytes.Length, 512) * 512);
            var xls = new MemoryStream();
            using (var root = new CompoundFile())
            {
                root.AddEntry("Root Entry", SelectionKind.RootStorage).Child = 1;
                root.AddEntry("Workbook", SelectionKind.Stream).Content = new MemoryStream(bytes);
                root.Entries.RefreshOrdering(false);
                root.Save(xls);
            }

            xls.Position = 0;
            var loaded = TestLicense.NewBook();
            Assert.True(Task.Run(() => loaded.Load(xls, FileFormat.Biff8)).Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("after the chart", loaded.Sheets[0][0, 0].Value);
        }

        [Fact]
        public void CompoundFileStreamsAndPropertySets()
        {
            // a small stream left at its end by its writer is saved whole
            var saved = new MemoryStream();
            using (var root = new CompoundFile())
            {
                root.AddEntry("Root Entry", SelectionKind.RootStorage).Child = 1;
                var small = new MemoryStream();
                small.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
                root.AddEntry("Small", SelectionKind.Stream).Content = small;
                root.Entries.RefreshOrdering(false);
                root.Save(saved);
            }
            using (var file = new CompoundFile(new MemoryStream(saved.ToArray())))
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, ((MemoryStream)file.Entries["Small"].Content).ToArray());

            // saving a loaded file to a path keeps its entries readable and the caller's stream open
            var book = TestLicense.NewBook();
            book.Sheets[0][0, 0].Value = "kept";
            for (int i = 1; i < 500; i++)
                book.Sheets[0][i, 0].Value = i;
            var xls = new MemoryStream();
            book.Save(xls);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xls");
            try
            {
                using (var file = new CompoundFile(xls))
                {
                    long length = Assert.IsType<SubStream>(file.Entries["Workbook"].Content).Length;
                    file.Save(path);
                    Assert.True(xls.CanRead);
                    var content = file.Entries["Workbook"].Content;
                    content.Position = 0;
                    var copy = new MemoryStream();
                    content.CopyTo(copy);
                    Assert.Equal(length, copy.Length);
                }
                var loaded = TestLicense.NewBook();
                loaded.Load(path);
                Assert.Equal("kept", loaded.Sheets[0][0, 0].Value);
            }
            finally
            {
                File.Delete(path);
            }

            // a sub-range reads only its own bytes, seeks from its end and may stand at its end
            var sub = new SubStream(new MemoryStream(Enumerable.Range(0, 10).Select(i => (byte)i).ToArray()), 2, 5);
            var buffer = new byte[10];
            sub.Position = 0;
            Assert.Equal(5, sub.Read(buffer, 0, 10));
            Assert.Equal(new byte[] { 2, 3, 4, 5, 6 }, buffer.Take(5));
            Assert.Equal(3, sub.Seek(-2, SeekOrigin.End) - 2);
            Assert.Equal(3, sub.Position);
            sub.Position = sub.Length;
            Assert.Equal(0, sub.Read(buffer, 0, 10));

            // loaded property sets with vectors and multi-byte strings are written back as read
            book.Author = "J\u00f6rg \u65e5\u672c\u8a9e";
            Func<PropertySetStream, byte[]> write = set =>
            {
                var ms = new MemoryStream();
                set.Write(new BinaryWriter(ms));
                return ms.ToArray();
            };
            Func<PropertySetStream, byte[], PropertySetStream> read = (set, bytes) =>
            {
                set.Read(new BinaryReader(new MemoryStream(bytes)));
                return set;
            };
            var summary = read(new PropertySetStream(book), write(new PropertySetStream(book)));
            Assert.Contains(summary.Sections[0].Entries, e => e.Id == 4 && e.Value.ToString() == book.Author + "\0");
            byte[] document = write(new WorkbookWriter(book));
            foreach (var set in new[] { read(new PropertySetStream(book), write(read(new PropertySetStream(book), document))),
                read(new WorkbookWriter(book), write(read(new WorkbookWriter(book), document))) })
            {
                var pairs = (List<object>)set.Sections[0].Entries.Single(e => e.Id == 12).Value;
                Assert.Equal(new object[] { "Sheets", 1 }, pairs.Select(v => v is System.Text.StringBuilder ? v.ToString() : v));
            }
        }

        [Fact]
        public void RecordsStringsAndLinks()
        {
            // a record inserted after a type goes past that record and its continuations
            var records = new RecordSequence();
            records.Add(new RecordEntry(WorksheetFunction.Theme, new byte[1]));
            records.Add(new RecordEntry(WorksheetFunction.MsoDrawingGroup, new byte[2]));
            records.Add(new RecordEntry(WorksheetFunction.Continue, new byte[3]));
            records.Add(new RecordEntry(WorksheetFunction.BookExt, new byte[4]));
            records.InsertAfterType(WorksheetFunction.HFPicture, new byte[5], WorksheetFunction.MsoDrawingGroup);
            Assert.Equal(new[] { WorksheetFunction.Theme, WorksheetFunction.MsoDrawingGroup, WorksheetFunction.Continue, WorksheetFunction.HFPicture, WorksheetFunction.BookExt },
                records.Cast<RecordEntry>().Select(r => r.RecordType));

            // a first record followed by an embedded substream is dropped with it
            var stream = new MemoryStream(new byte[] { 0xEC, 0, 1, 0, 7, 0x09, 0x08, 2, 0, 0, 6, 0x0A, 0, 0, 0 });
            var reader = new BiffReader(stream);
            reader.LoadNextRecord();
            var sequence = new RecordSequence();
            sequence.ReadRecord(reader);
            Assert.Empty(sequence);
            Assert.Equal(WorksheetFunction.Eof, reader.RecordType);

            // flagged strings with a one- or two-byte length, and which strings compress
            Assert.Equal("ab", new BiffReader(new MemoryStream(new byte[] { 2, 0, 0, (byte)'a', (byte)'b' }), WorksheetFunction.Label).ReadFlaggedString(false));
            Assert.Equal("ab", new BiffReader(new MemoryStream(new byte[] { 2, 0, (byte)'a', (byte)'b' }), WorksheetFunction.Label).ReadFlaggedString(true));
            Assert.True(BiffWriter.CanCompress("plain"));
            Assert.False(BiffWriter.CanCompress("\u65e5\u672c"));

            // an empty string keeps its option byte; empty rich text is written as a space
            var book = TestLicense.NewBook();
            var written = new MemoryStream();
            var writer = new BiffWriter(written);
            writer.BeginRecord(WorksheetFunction.Label);
            writer.WriteString("");
            writer.WriteValue(book, new RtfConverter(book));
            writer.WriteString("z");
            writer.EndRecord();
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, (byte)' ', 1, 0, 0, (byte)'z' }, written.ToArray().Skip(4).Take(11));

            // a file moniker with no Unicode part gives the path without its terminator
            byte[] link = HyperlinkRecord.ToBytes(@"docs\a.txt");
            link = link.Take(link.Length - 30).Concat(new byte[4]).ToArray(); // cut the 10-character Unicode part
            var hyperlink = new HyperlinkRecord(new BiffReader(new MemoryStream(new byte[8].Concat(link).ToArray()), WorksheetFunction.Hyperlink));
            Assert.Equal(@"file:///docs\a.txt", hyperlink.Address);

            // a picture whose image index is zero has no image
            var picture = new XLPictureShape(MakeImage(SKEncodedImageFormat.Png, SKColors.Red, 4, 4), 0, 0, 500, 500);
            book.Sheets[0].Shapes.Add(picture);
            picture.ParseProperties(new Dictionary<ushort, int> { { 0x0104, 0 } });

            // a drawing with a repeated property id and a size-only anchor before any shape still reads the picture after them
            byte[] png = MakeImage(SKEncodedImageFormat.Png, SKColors.Green, 3, 3);
            var drawing = new MemoryStream();
            var w = new BinaryWriter(drawing);
            w.Write((ushort)0x23); w.Write((ushort)0xF00B); w.Write(12); w.Write((ushort)0x7F); w.Write(1); w.Write((ushort)0x7F); w.Write(1);
            w.Write((ushort)0); w.Write((ushort)0xF010); w.Write(8); w.Write(10); w.Write(20);
            w.Write((ushort)0x6E0); w.Write((ushort)0xF01E); w.Write(17 + png.Length); w.Write(new byte[17]); w.Write(png);
            int images = book.images.Count;
            typeof(DrawingLoader).GetMethod("ParseOfficeDrawing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(new DrawingLoader(new RecordSequence(), book.Sheets[0]), new object[] { new BiffReader(new MemoryStream(drawing.ToArray()), WorksheetFunction.MsoDrawing), false });
            Assert.Equal(images + 1, book.images.Count);

            // a comment whose first run starts past character 0 declares every run it writes
            book.Sheets[0].Comments.Add(0, 0, "Ann", @"{\rtf1\ansi plain \b bold\b0}");
            var xls = new MemoryStream();
            book.Save(xls);
            xls.Position = 0;
            var wb = new MemoryStream();
            using (var file = new CompoundFile(xls))
                file.Entries["Workbook"].Content.CopyTo(wb);
            byte[] bytes = wb.ToArray();
            var found = new List<(int Type, int Start, int Length)>();
            for (int pos = 0; pos + 4 <= bytes.Length; pos += 4 + BitConverter.ToUInt16(bytes, pos + 2))
                found.Add((BitConverter.ToUInt16(bytes, pos), pos + 4, BitConverter.ToUInt16(bytes, pos + 2)));
            int txo = found.FindIndex(r => r.Type == 0x01B6);
            Assert.Equal(found[txo + 2].Length, BitConverter.ToUInt16(bytes, found[txo].Start + 12));

            // a shape without an id takes one after the comments'
            var other = TestLicense.NewBook();
            var unnumbered = new XLPictureShape(png, 100, 100, 800, 800);
            other.Sheets[0].Shapes.Add(unnumbered).shapeId = -1;
            other.Sheets[0].Comments.Add(3, 3, "Ann", "note");
            var reloaded = RoundTrip(other, true).Sheets[0];
            var comment = Assert.Single(reloaded.Comments.Cast<XLComment>());
            Assert.DoesNotContain(comment.TextBox.Id, reloaded.Shapes.Cast<XLShape>().OfType<XLPictureShape>().Select(s => s.Id));
        }
    }
}
