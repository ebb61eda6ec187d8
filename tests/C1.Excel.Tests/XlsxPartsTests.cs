using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using GrapeCity.Documents.Imaging;
using SkiaSharp;
using Xunit;
using Image = GrapeCity.Documents.Drawing.Image;

namespace C1.Excel.Tests
{
    /// <summary>
    /// XLSX round trips of the sheet parts the reader maps and its error path.
    /// </summary>
    public class XlsxPartsTests
    {
        public XlsxPartsTests()
        {
            // xUnit builds a new instance of the class for every test, so this runs before each
            // one.
            TestLicense.Pass();
        }

        // saves as .xlsx, loads into a new book; the package is handed to inspect before the file is deleted
        private static C1XLBook RoundTrip(C1XLBook book, Action<ZipArchive> inspect = null)
        {
            // A fresh GUID name ("N" gives 32 hex digits, no dashes) keeps tests that run in
            // parallel from sharing a temp file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                book.Save(path);
                // The package is inspected after Save and before Load.
                if (inspect != null)
                {
                    // The archive is disposed before the file is loaded and deleted, so it holds
                    // no handle on the file by then.
                    using (var zip = ZipFile.OpenRead(path))
                        inspect(zip);
                }
                var loaded = TestLicense.NewBook();
                loaded.Load(path);
                return loaded;
            }
            finally
            {
                // This runs even when Save or Load throws. File.Delete does not throw for a file
                // that was never created, so it cannot hide the first exception.
                File.Delete(path);
            }
        }

        /// <summary>
        /// Builds a one-colour image of the given size. The format sets which encoded bytes the
        /// library receives.
        /// </summary>
        private static Image MakeImage(int width, int height, SKEncodedImageFormat format)
        {
            using (var bmp = new SKBitmap(width, height))
            {
                // Every pixel gets the same known colour, so the image content is fully defined
                // before encoding.
                bmp.Erase(new SKColor(10, 120, 200));
                using (var data = SKImage.FromBitmap(bmp).Encode(format, 90))
                    return Image.FromBytes(data.ToArray(), 0);
            }
        }

        [Fact]
        public void HeaderPictureComesBackWithItsSize()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Value = 1;
            // Only the left header picture is set, so any picture that comes back must have come
            // from this slot.
            sheet.PrintSettings.HeaderPictureLeft = MakeImage(30, 20, SKEncodedImageFormat.Png);

            var loaded = RoundTrip(book);
            var ps = loaded.Sheets[0].PrintSettings;

            var pic = Assert.IsType<XLPictureShape>(ps.HeaderPictureLeft);
            Assert.Equal(30, pic.Image.Width);
            Assert.Equal(20, pic.Image.Height);
            // The header text must carry the &G code that places the picture, not just the picture
            // itself.
            Assert.Contains("&G", ps.Header);
            // The loaded picture must also be registered in the book's preview images.
            Assert.Contains(pic.Image, loaded.previewImages);
        }

        [Fact]
        public void HyperlinksKeepTargetLocationAndValue()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            book.Sheets.Add("Data");
            sheet[0, 0].Value = "web";
            // The URL has a fragment, and it must come back unchanged rather than being split off.
            sheet[0, 0].Hyperlink = "https://example.com/a#frag";
            sheet[1, 0].Value = "inside";
            // A leading "#" marks a location inside the workbook. It must survive as written, with
            // no external target.
            sheet[1, 0].Hyperlink = "#Data!B2";
            sheet[2, 0].Value = "mail";
            sheet[2, 1].Value = "mail too";
            // Two cells share one target. Each must still get it back after load.
            sheet[2, 0].Hyperlink = sheet[2, 1].Hyperlink = "mailto:x@y.z";

            var loaded = RoundTrip(book).Sheets[0];

            Assert.Equal("https://example.com/a#frag", loaded[0, 0].Hyperlink);
            Assert.Equal("#Data!B2", loaded[1, 0].Hyperlink);
            Assert.Equal("mailto:x@y.z", loaded[2, 0].Hyperlink);
            Assert.Equal("mailto:x@y.z", loaded[2, 1].Hyperlink);
            // Setting hyperlinks must not change the cell values.
            Assert.Equal(new object[] { "web", "inside", "mail", "mail too" },
                new[] { loaded[0, 0].Value, loaded[1, 0].Value, loaded[2, 0].Value, loaded[2, 1].Value });
        }

        [Fact]
        public void DataValidationsKeepEveryOption()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var list = new XLDataValidation(book)
            {
                ValidationType = XLValidationType.List,
                FirstFormula = "\"a,b,c\"",
                Prompt = "Pick one", PromptTitle = "Choice", Error = "Not in list", ErrorTitle = "Oops",
                ErrorStyle = XLErrorStyle.Warning, ShowInputMessage = true, ShowErrorMessage = true,
                AllowBlank = true, HideDropDown = true,
            };
            list.Ranges.Add(new XLRange("B2:B10"));
            var whole = new XLDataValidation(book)
            {
                ValidationType = XLValidationType.Whole, Operator = XLComparisonOperator.Between, FirstFormula = "1", SecondFormula = "10",
            };
            whole.Ranges.Add(new XLRange("C2"));
            var custom = new XLDataValidation(book) { ValidationType = XLValidationType.Custom, FirstFormula = "LEN(D2)<5" };
            custom.Ranges.Add(new XLRange("D2:D4"));
            sheet.DataValidations.Add(list);
            sheet.DataValidations.Add(whole);
            sheet.DataValidations.Add(custom);
            // This is a sheet-level flag, separate from the three validations.
            sheet.DataValidations.DisablePrompts = true;

            var loaded = RoundTrip(book).Sheets[0].DataValidations;

            Assert.True(loaded.DisablePrompts);
            // The validations load back in the order they were added, so they can be checked by
            // index.
            Assert.Equal(3, loaded.Count);
            var l = loaded[0];
            Assert.Equal(XLValidationType.List, l.ValidationType);
            Assert.Equal("\"a,b,c\"", l.FirstFormula);
            // TextLookup is never set on the list validation. A loaded list validation reports it
            // as true.
            Assert.True(l.TextLookup);
            Assert.Equal(("Pick one", "Choice", "Not in list", "Oops"), (l.Prompt, l.PromptTitle, l.Error, l.ErrorTitle));
            Assert.Equal(XLErrorStyle.Warning, l.ErrorStyle);
            Assert.True(l.ShowInputMessage && l.ShowErrorMessage && l.AllowBlank && l.HideDropDown);
            // The ranges compare as their text form, so B2:B10 must come back as one range, not as
            // separate cells.
            Assert.Equal("B2:B10", l.Ranges.ToString());
            Assert.Equal((XLValidationType.Whole, XLComparisonOperator.Between, "1", "10"),
                (loaded[1].ValidationType, loaded[1].Operator, loaded[1].FirstFormula, loaded[1].SecondFormula));
            Assert.Equal((XLValidationType.Custom, "LEN(D2)<5", "D2:D4"), (loaded[2].ValidationType, loaded[2].FirstFormula, loaded[2].Ranges.ToString()));
        }

        [Fact]
        public void ConditionalFormatsKeepRulesAndDxf()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var red = Color.FromArgb(255, 255, 0, 0);
            var yellow = Color.FromArgb(255, 255, 255, 0);
            var cf = new XLConditionalFormatting();
            cf.Ranges.Add(new XLRange("A1:A10"));
            cf.Rules.Add(new XLConditionalFormattingRule
            {
                Type = XLConditionalFormattingType.CellIs, Operator = XLConditionalFormattingOperator.GreaterThan, FirstFormula = "5",
                Priority = 1, StopIfTrue = true,
                Font = new XLFontFormatting { Bold = true, FontColor = red },
                Pattern = new XLPatternFormatting { Pattern = XLPattern.Solid, BackColor = yellow },
                Border = new XLBorderFormatting { LeftBorder = XLLineStyle.Thin, LeftColor = red },
            });
            // This rule has no font, fill or border. It checks the path of a rule with no
            // differential format.
            cf.Rules.Add(new XLConditionalFormattingRule { Type = XLConditionalFormattingType.Expression, FirstFormula = "MOD(ROW(),2)=0", Priority = 2 });
            // Top10 carries its parameter as an int, and ContainsText carries its parameter as a
            // string. Both come back boxed, as checked below.
            cf.Rules.Add(new XLConditionalFormattingRule { Type = XLConditionalFormattingType.Top10, Parameter = 3, Priority = 3 });
            cf.Rules.Add(new XLConditionalFormattingRule { Type = XLConditionalFormattingType.ContainsText, Parameter = "abc", FirstFormula = "NOT(ISERROR(SEARCH(\"abc\",A1)))", Priority = 4 });
            sheet.ConditionalFormattings.Add(cf);

            var loaded = RoundTrip(book).Sheets[0].ConditionalFormattings;

            var rules = Assert.Single(loaded).Rules;
            Assert.Equal("A1:A10", loaded[0].Ranges.ToString());
            Assert.Equal(4, rules.Count);
            var first = rules[0];
            Assert.Equal((XLConditionalFormattingType.CellIs, XLConditionalFormattingOperator.GreaterThan, "5", 1, true),
                (first.Type, first.Operator, first.FirstFormula, first.Priority, first.StopIfTrue));
            Assert.True(first.Font.Bold);
            // Colours are compared by ToArgb. Color.Equals also compares known-colour and name
            // state, which would fail for equal RGB values.
            Assert.Equal(red.ToArgb(), first.Font.FontColor.ToArgb());
            Assert.Equal(XLPattern.Solid, first.Pattern.Pattern);
            Assert.Equal(yellow.ToArgb(), first.Pattern.BackColor.ToArgb());
            Assert.Equal(XLLineStyle.Thin, first.Border.LeftBorder);
            Assert.Equal(red.ToArgb(), first.Border.LeftColor.ToArgb());
            Assert.Equal((XLConditionalFormattingType.Expression, "MOD(ROW(),2)=0", 2), (rules[1].Type, rules[1].FirstFormula, rules[1].Priority));
            // A rule saved without a format loads with a null Font, not with an empty one.
            Assert.Null(rules[1].Font);
            Assert.Equal((XLConditionalFormattingType.Top10, (object)3), (rules[2].Type, rules[2].Parameter));
            Assert.Equal((XLConditionalFormattingType.ContainsText, (object)"abc"), (rules[3].Type, rules[3].Parameter));
        }

        [Fact]
        public void CommentsKeepAuthorTextRunsAndPlace()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            // The arguments are row, column, author and text, so this comment sits at row 1,
            // column 1.
            var plain = sheet.Comments.Add(1, 1, "Ann", "Note");
            plain.IsShow = true;
            var rtf = book.GetRtf(new KeyValuePair<string, XLFont>("Bold", new XLFont("Arial", 10, true, false)),
                new KeyValuePair<string, XLFont>(" plain", null));
            sheet.Comments.Add(3, 2, "Bob", rtf);
            var placed = sheet.Comments.Add(6, 4, "Cy", "Placed");
            placed.TextBox.Rectangle = new RectangleF(300, 150, 2400, 1200);
            // This comment goes on a second sheet. The shape ids of two separate VML parts can
            // then be checked against each other. The first sheet still loads only three comments.
            book.Sheets.Add().Comments.Add(0, 0, "Di", "Second sheet");

            var loaded = RoundTrip(book, zip =>
            {
                // each VML part has its own shape ids
                var ids = zip.Entries.Where(e => e.FullName.EndsWith(".vml"))
                    .SelectMany(e => Regex.Matches(new StreamReader(e.Open()).ReadToEnd(), "_x0000_s\\d+").Select(m => m.Value)).ToList();
                // One id is expected per comment across both sheets, which gives 3 + 1 = 4.
                Assert.Equal(4, ids.Count);
                // No shape id may repeat, even across different VML parts.
                Assert.Equal(ids.Count, ids.Distinct().Count());
            }).Sheets[0].Comments;

            Assert.Equal(3, loaded.Count);
            var a = loaded[0];
            Assert.Equal(("Ann", "Note", true, 1, 1), (a.Author, a.TextBox.Text, a.IsShow, a.RowIndex, a.ColumnIndex));
            // The comment never set a fill, and it loads with the infoBackground [80] colour.
            Assert.Equal("infoBackground [80]", XLStyle.ToExcelColorName(a.TextBox.FillColor));
            var b = loaded[1];
            Assert.Equal(("Bob", false, 3, 2), (b.Author, b.IsShow, b.RowIndex, b.ColumnIndex));
            // Parses the stored rich text back into plain text and a map from run offset to font
            // index.
            var runs = new RtfConverter(loaded.Sheet.Book) { Rtf = b.TextBox.Text };
            Assert.Equal("Bold plain", runs.PlainText);
            // The key 0 is the run that starts at offset 0, which is the "Bold" run.
            Assert.True(loaded.Sheet.Book.fontTable[runs.FontIndexes[0]].Bold);
            var rect = loaded[2].TextBox.Rectangle;
            Assert.Equal(("Cy", "Placed"), (loaded[2].Author, loaded[2].TextBox.Text));
            // Position and size may each shift by up to 15 units after the round trip.
            Assert.All(new[] { rect.X - 300, rect.Y - 150, rect.Width - 2400, rect.Height - 1200 }, d => Assert.InRange(d, -15f, 15f));
        }

        [Fact]
        public void PicturesKeepGeometryLookAndMedia()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var png = MakeImage(40, 30, SKEncodedImageFormat.Png);
            var jpeg = MakeImage(16, 16, SKEncodedImageFormat.Jpeg);
            var pic = new XLPictureShape(png, new RectangleF(100, 50, 2000, 1000))
            {
                Row = 2, Column = 1, Rotation = 30, LineWidth = 20, LineColor = Color.FromArgb(255, 0, 0, 255),
                DashedLineStyle = XLShapeDashedLineStyle.Dash, LineStyle = XLShapeLineStyle.Double,
                Brightness = 0.6f, Contrast = 0.4f, ViewType = XLPictureViewType.GrayScale, Hyperlink = "https://example.com/",
            };
            pic.Name = "Logo";
            pic.AlternateText = "The logo";
            pic.leftClipFraction = 0.1;
            pic.bottomClipFraction = 0.2;
            sheet.Shapes.Add(pic);
            // This shape reuses the same PNG object as the first shape, so the media part must be
            // shared.
            sheet.Shapes.Add(new XLPictureShape(png, new RectangleF(0, 0, 600, 450)) { Row = 8, Column = 3 });
            sheet.Shapes.Add(new XLPictureShape(jpeg, new RectangleF(0, 0, 240, 240)) { Row = 12, Column = 0 });
            int media = 0;

            // Counts the media parts while the package is open. The shared PNG plus the JPEG gives
            // 2.
            var loaded = RoundTrip(book, zip => media = zip.Entries.Count(e => e.FullName.StartsWith("xl/media/")));

            var shapes = loaded.Sheets[0].Shapes;
            Assert.Equal(2, media);
            Assert.Equal(3, shapes.Count);
            // The loaded book holds one image per media part, not one per shape.
            Assert.Equal(2, loaded.images.Count);
            var p = Assert.IsType<XLPictureShape>(shapes[0]);
            Assert.Equal((2, 1, new RectangleF(100, 50, 2000, 1000)), (p.Row, p.Column, p.Rectangle));
            Assert.Equal((30f, 20, Color.FromArgb(255, 0, 0, 255).ToArgb()), (p.Rotation, p.LineWidth, p.LineColor.ToArgb()));
            Assert.Equal((XLShapeDashedLineStyle.Dash, XLShapeLineStyle.Double, XLPictureViewType.GrayScale),
                (p.DashedLineStyle, p.LineStyle, p.ViewType));
            // Brightness and contrast are floats, so they are compared within a tolerance (see
            // FloatPairComparer).
            Assert.Equal((0.6f, 0.4f), (p.Brightness, p.Contrast), new FloatPairComparer());
            Assert.Equal(("https://example.com/", "Logo", "The logo"), (p.Hyperlink, p.Name, p.AlternateText));
            // The clip fractions are rounded to five places, so small drift from the stored form
            // still passes.
            Assert.Equal((0.1, 0.2), (Math.Round(p.leftClipFraction, 5), Math.Round(p.bottomClipFraction, 5)));
            // Shapes that shared one image before saving share the same loaded Image instance.
            Assert.Same(p.Image, ((XLPictureShape)shapes[1]).Image);
            Assert.Equal((12, 0, 16), (shapes[2].Row, shapes[2].Column, ((XLPictureShape)shapes[2]).Image.Width));

            string xls = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xls");
            try
            {
                // The loaded shapes must also be writable to the binary .xls format. Only a
                // non-empty file is checked.
                loaded.Save(xls);
                Assert.True(new FileInfo(xls).Length > 0);
            }
            finally
            {
                File.Delete(xls);
            }
        }

        private sealed class FloatPairComparer : IEqualityComparer<(float, float)>
        {
            /// <summary>
            /// Each item may differ by less than 0.001. For example, 0.6f against 0.6005f is equal.
            /// </summary>
            public bool Equals((float, float) x, (float, float) y) => Math.Abs(x.Item1 - y.Item1) < 0.001 && Math.Abs(x.Item2 - y.Item2) < 0.001;

            /// <summary>
            /// Tolerance equality is not transitive, so no hash could place every pair of "equal"
            /// values in the same bucket except a constant.
            /// </summary>
            public int GetHashCode((float, float) obj) => 0;
        }

        [Fact]
        public void CellPictureAndBackgroundComeBack()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            // An image set as a cell value is not stored as a value.
            sheet[5, 5].Value = MakeImage(20, 10, SKEncodedImageFormat.Png);
            var background = new GcBitmap(4, 4, true);
            for (int i = 0; i < 16; i++)
                background[i % 4, i / 4] = 0xFF000000u | (uint)(i * 0x0F0F0F);
            sheet.Background = background;

            var loaded = RoundTrip(book).Sheets[0];

            // After load, the cell has no value, and the image is a shape instead.
            Assert.Null(loaded[5, 5].Value);
            // The cell image comes back as the only shape, anchored at its cell (5, 5).
            var pic = Assert.Single(loaded.Shapes.Cast<XLShape>());
            Assert.Equal((5, 5), (pic.Row, pic.Column));
            // Every pixel is compared exactly, so the background must round-trip without any
            // colour loss.
            Assert.Equal((4, 4), (loaded.Background.PixelWidth, loaded.Background.PixelHeight));
            for (int i = 0; i < 16; i++)
                Assert.Equal(background[i % 4, i / 4], loaded.Background[i % 4, i / 4]);
        }

        // an Excel-style package: shared formulas D1:D3 on a master, an error and an inline string
        private static void WriteExcelStylePackage(string path)
        {
            // The trailing "/" lets each relationship type be appended directly. For the r
            // namespace below, the slash is trimmed off.
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>",
                ["_rels/.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
                ["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Type=\"" + rel + "worksheet\" Target=\"/xl/worksheets/data.xml\"/></Relationships>",
                ["xl/workbook.xml"] = "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + rel.TrimEnd('/') + "\"><sheets><sheet name=\"Calc\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>",
                ["xl/worksheets/data.xml"] = "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + "<row r=\"1\"><c r=\"A1\"><v>1</v></c><c r=\"B1\"><v>10</v></c><c r=\"D1\"><f t=\"shared\" ref=\"D1:D3\" si=\"0\">A1*B1</f><v>10</v></c></row>"
                    + "<row r=\"2\"><c r=\"A2\"><v>2</v></c><c r=\"B2\"><v>20</v></c><c r=\"D2\"><f t=\"shared\" si=\"0\"/><v>40</v></c></row>"
                    + "<row r=\"3\"><c r=\"A3\" t=\"e\"><v>#DIV/0!</v></c><c r=\"B3\" t=\"inlineStr\"><is><t>x</t></is></c><c r=\"D3\" t=\"e\"><f t=\"shared\" si=\"0\"/><v>#DIV/0!</v></c></row>"
                    + "</sheetData></worksheet>",
            };
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var part in parts)
                {
                    // In Create mode, ZipArchive allows only one entry stream open at a time, so
                    // each writer is closed before the next entry is created.
                    using (var w = new StreamWriter(zip.CreateEntry(part.Key).Open()))
                        w.Write(part.Value);
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SharedFormulasOfAnExcelPackage(bool keepFormulas)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                WriteExcelStylePackage(path);
                var book = TestLicense.NewBook();
                book.KeepFormulas = keepFormulas;
                book.Load(path);

                var sheet = book.Sheets["Calc"];
                // The cached values are read from the package. For D3, the error comes back as an
                // Exception whose message is the error text.
                Assert.Equal(new object[] { 10.0, 40.0, "#DIV/0!", "x" },
                    new[] { sheet[0, 3].Value, sheet[1, 3].Value, ((Exception)sheet[2, 3].Value).Message, sheet[2, 1].Value });
                // Each follower gets the master formula shifted by its row offset: A1*B1 becomes
                // A2*B2 and then A3*B3. Without KeepFormulas, the formulas are empty. The leading
                // "=" is trimmed, so the check holds with or without one.
                Assert.Equal(keepFormulas ? new[] { "A1*B1", "A2*B2", "A3*B3" } : new[] { "", "", "" },
                    new[] { sheet[0, 3].Formula, sheet[1, 3].Formula, sheet[2, 3].Formula }.Select(f => f.TrimStart('=')));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("zip", typeof(FormatException))]
        [InlineData("ole", typeof(FormatException))]
        [InlineData("encrypted", typeof(FileLoadException))]
        public void NotAWorkbookGivesTheLibrarysError(string kind, Type error)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // A valid zip that contains no workbook part must fail with FormatException.
                if (kind == "zip")
                {
                    using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                    using (var w = new StreamWriter(zip.CreateEntry("readme.txt").Open()))
                        w.Write("a zip without a workbook");
                }
                else
                {
                    using (var ole = new CompoundFile())
                    {
                        ole.AddEntry("Root Entry", SelectionKind.RootStorage).Child = 1;
                        // The two OLE cases differ only in this stream name. A stream named
                        // EncryptedPackage gives FileLoadException, and any other name gives
                        // FormatException.
                        var entry = ole.AddEntry(kind == "ole" ? "Data" : "EncryptedPackage", SelectionKind.Stream);
                        ole.Entries.RefreshOrdering(false);
                        // The stream content is never examined by the assertions. Only the
                        // container and the name matter.
                        entry.Content = new MemoryStream(new byte[4096]);
                        ole.Save(path);
                    }
                }
                var book = TestLicense.NewBook();
                Assert.Throws(error, () => book.Load(path));
                // After a failed Load, the book must not be left in the loading state.
                Assert.False(book.IsLoading);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
