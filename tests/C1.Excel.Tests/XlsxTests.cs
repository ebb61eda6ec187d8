using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace C1.Excel.Tests
{
    /// <summary>
    /// XLSX save (ImageEncoder) and load round trips.
    /// </summary>
    public class XlsxTests
    {
        public XlsxTests()
        {
            // xUnit builds a new instance of the class for every test, so this runs before each
            // one.
            TestLicense.Pass();
        }

        #region helpers
        static string TempPath(string ext)
        {
            // A fresh GUID name keeps tests that run in parallel from sharing a temp file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        }

        // saves the book as .xlsx and loads it into a new book
        static C1XLBook RoundTrip(C1XLBook book, bool keepFormulas = true)
        {
            string path = TempPath(".xlsx");
            try
            {
                book.Save(path);
                var loaded = TestLicense.NewBook();
                // KeepFormulas is set before Load, because it decides what Load keeps. With false,
                // cells get cached values and empty formulas.
                loaded.KeepFormulas = keepFormulas;
                loaded.Load(path);
                return loaded;
            }
            finally
            {
                // This runs even when Save or Load throws. Delete does not fail for a file that
                // was never written.
                File.Delete(path);
            }
        }

        // the text of every part of a saved package
        static Dictionary<string, string> Parts(byte[] package)
        {
            // ToDictionary reads every entry inside the using block. Entry streams can no longer
            // be opened once the archive is disposed.
            using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            {
                return zip.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var reader = new StreamReader(e.Open()))
                        return reader.ReadToEnd();
                });
            }
        }

        static Dictionary<string, string> SaveParts(C1XLBook book)
        {
            using (var ms = new MemoryStream())
            {
                // A stream has no extension to pick the format from, so the format is given
                // explicitly.
                book.Save(ms, FileFormat.OpenXml);
                return Parts(ms.ToArray());
            }
        }

        static Color Rgb(int r, int g, int b)
        {
            // The alpha is 255 so that ToArgb compares against the opaque colours the loaded book
            // reports.
            return Color.FromArgb(255, r, g, b);
        }
        #endregion

        // 1: workbook settings, visibility, selection, calculation and reference mode
        [Fact]
        public void Workbook_SettingsAndSheets()
        {
            var book = TestLicense.NewBook();
            book.Sheets[0].Name = "A";
            // Hiding a sheet gives visibility code 1. Code 2 is set directly on the next sheet.
            // Both must come back as {0, 1, 2, 0}.
            book.Sheets.Add("B").Visible = false;
            book.Sheets.Add("C").VisibilityCode = 2;
            book.Sheets.Add("D");
            // The selection order 3, 0 is kept as given, not sorted.
            book.Sheets.SelectedIndexes = new List<int> { 3, 0 };
            book.Sheets.FirstIndex = 0;
            book.CalculationMode = CalculationMode.Manual;
            book.date1904 = true;
            book.Author = "Ann";
            book.Sheets[0][0, 1].Value = 2.0;
            book.Sheets[0][0, 0].Formula = "B1*2";
            // This formula refers to another sheet by name, so the sheet names must load before
            // the formulas are resolved.
            book.Sheets[3][1, 1].Formula = "SUM(A!B1:B3)+1";
            // The reference mode is set after the formulas are written, and it must itself
            // round-trip.
            book.ReferenceMode = XLReferenceMode.R1C1;

            var loaded = RoundTrip(book);

            Assert.Equal(new[] { "A", "B", "C", "D" }, loaded.Sheets.Cast<XLSheet>().Select(s => s.Name));
            Assert.Equal(new byte[] { 0, 1, 2, 0 }, loaded.Sheets.Cast<XLSheet>().Select(s => s.VisibilityCode));
            Assert.Equal(new[] { 3, 0 }, loaded.Sheets.SelectedIndexes);
            Assert.Equal(0, loaded.Sheets.FirstIndex);
            Assert.Equal(CalculationMode.Manual, loaded.CalculationMode);
            Assert.Equal(XLReferenceMode.R1C1, loaded.ReferenceMode);
            Assert.True(loaded.date1904);
            Assert.Equal("Ann", loaded.Author);
            // Formula text depends on the reference mode. Both books are switched to A1 before
            // their formulas are compared.
            book.ReferenceMode = loaded.ReferenceMode = XLReferenceMode.A1;
            Assert.Equal(book.Sheets[0][0, 0].Formula, loaded.Sheets[0][0, 0].Formula);
            Assert.Equal(book.Sheets[3][1, 1].Formula, loaded.Sheets[3][1, 1].Formula);
        }

        // 2: cell values of every kind, with both date systems
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Values_RoundTrip(bool date1904)
        {
            var book = TestLicense.NewBook();
            book.date1904 = date1904;
            var sheet = book.Sheets[0];
            var date = new DateTime(2020, 2, 29, 15, 30, 0);
            // The values cover a CRLF, leading and trailing spaces, and text shaped like an XML
            // escape that must stay literal. They also include an int, a decimal, a leap-day date,
            // an error and two kinds of NaN.
            object[] values = { "héllo\r\nworld", "  pad ", "_x0041_", 3.25, 7, 0.1m, true, date, new Exception("#DIV/0!"), double.NaN, float.NaN };
            for (int i = 0; i < values.Length; i++)
                sheet[i, 0].Value = values[i];
            // The date cell gets a date number format, and it must load back as the same DateTime
            // under either date system.
            sheet[7, 0].Style = new XLStyle(book) { Format = "yyyy-mm-dd hh:mm" };

            var s = RoundTrip(book).Sheets[0];

            Assert.Equal("héllo\r\nworld", s[0, 0].Value);
            Assert.Equal("  pad ", s[1, 0].Value);
            Assert.Equal("_x0041_", s[2, 0].Value);
            Assert.Equal(3.25, s[3, 0].Value);
            // Numbers load back as double: the int 7 becomes 7.0, and below, the decimal 0.1m
            // becomes 0.1.
            Assert.Equal(7.0, s[4, 0].Value);
            Assert.Equal(0.1, s[5, 0].Value);
            Assert.Equal(true, s[6, 0].Value);
            Assert.Equal(date, s[7, 0].Value);
            // The exception keeps its error code 7. Both double and float NaN load as errors with
            // code 42.
            Assert.Equal(7, XLCell.ToErrorCode(Assert.IsAssignableFrom<Exception>(s[8, 0].Value)));
            Assert.Equal(42, XLCell.ToErrorCode(Assert.IsAssignableFrom<Exception>(s[9, 0].Value)));
            Assert.Equal(42, XLCell.ToErrorCode(Assert.IsAssignableFrom<Exception>(s[10, 0].Value)));
        }

        // 3: formulas with cached values, a string result and a name; KeepFormulas=false loads values only
        [Fact]
        public void Formulas_CachedValuesAndNames()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Value = 4.0;
            sheet[1, 0].Value = 6.0;
            sheet[2, 0].Value = 10.0;
            // The value is set first, and it is the cached result that must survive alongside the
            // formula.
            sheet[2, 0].Formula = "SUM(A1:A2)";
            sheet[3, 0].Value = "abc";
            // This formula has a string result ("ab" & "c" gives "abc"). Its cached text must come
            // back as a string.
            sheet[3, 0].Formula = "\"ab\"&\"c\"";
            // The arguments are rows 0 to 1 and column 0, so Rates is A1:A2. SUM(Rates)*2 gives (4
            // + 6) * 2 = 20.
            book.NamedRanges.Add("Rates", new XLCellRange(sheet, 0, 1, 0, 0));
            sheet[4, 0].Value = 20.0;
            sheet[4, 0].Formula = "SUM(Rates)*2";

            var s = RoundTrip(book).Sheets[0];
            Assert.Equal(sheet[2, 0].Formula, s[2, 0].Formula);
            Assert.Equal(10.0, s[2, 0].Value);
            Assert.Equal(sheet[3, 0].Formula, s[3, 0].Formula);
            Assert.Equal("abc", s[3, 0].Value);
            Assert.Equal(sheet[4, 0].Formula, s[4, 0].Formula);

            // Without KeepFormulas, the formulas come back empty but the cached values stay.
            var values = RoundTrip(book, keepFormulas: false).Sheets[0];
            Assert.Equal(string.Empty, values[2, 0].Formula);
            Assert.Equal(10.0, values[2, 0].Value);
        }

        // 4: rich text goes through the shared strings as runs
        [Fact]
        public void RichText_RunsAndFonts()
        {
            var book = TestLicense.NewBook();
            var bold = new XLFont("Arial", 10, true, false);
            var red = new XLFont("Arial", 14, false, true, Rgb(255, 0, 0));
            book.Sheets[0][0, 0].Value = book.GetRtf(new KeyValuePair<string, XLFont>("Bold", bold), new KeyValuePair<string, XLFont>("Red", red));

            var loaded = RoundTrip(book);
            var before = new RtfConverter(book) { Rtf = (string)book.Sheets[0][0, 0].Value };
            var after = new RtfConverter(loaded) { Rtf = Assert.IsType<string>(loaded.Sheets[0][0, 0].Value) };
            Assert.Equal("BoldRed", after.PlainText);
            // The keys are run start offsets. "Bold" starts at 0 and "Red" at 4, and both sets
            // must match.
            Assert.Equal(before.FontIndexes.Keys.OrderBy(k => k), after.FontIndexes.Keys.OrderBy(k => k));
            foreach (int offset in before.FontIndexes.Keys)
            {
                XLFont f1 = book.fontTable[before.FontIndexes[offset]], f2 = loaded.fontTable[after.FontIndexes[offset]];
                // Fonts are matched by bold, italic, size and colour, not by their index in the
                // font table.
                Assert.Equal((f1.Bold, f1.Italic, f1.FontSize, f1.Color.ToArgb()), (f2.Bold, f2.Italic, f2.FontSize, f2.Color.ToArgb()));
            }
        }

        // 5: cell styles: fonts, fills, borders, alignment, protection, number formats
        [Fact]
        public void Styles_RoundTrip()
        {
            var book = TestLicense.NewBook();
            var styles = new List<XLStyle>
            {
                new XLStyle(book) { Font = new XLFont("Calibri", 11, true, true, true, XLFontScript.Superscript, XLUnderlineStyle.Double, Rgb(0, 0, 255)) },
                new XLStyle(book) { BackColor = Rgb(255, 255, 0) },
                new XLStyle(book) { BackPattern = XLPattern.Gray25, PatternColor = Rgb(0, 128, 0) },
                new XLStyle(book) { BorderLeft = XLLineStyle.Thin, BorderColorLeft = Rgb(255, 0, 0), BorderBottom = XLLineStyle.Thick,
                    Diagonal = XLDiagonalFlags.Forward | XLDiagonalFlags.Backward, DiagonalStyle = XLLineStyle.Dashed },
                new XLStyle(book) { AlignHorz = XLAlignHorz.Center, AlignVert = XLAlignVert.Top, WordWrap = true, ShrinkToFit = true },
                new XLStyle(book) { AlignHorz = XLAlignHorz.Left, Indent = 3 },
                new XLStyle(book) { Rotation = 45, Direction = XLReadingDirection.RightToLeft },
                new XLStyle(book) { Rotation = 255, Locked = false },
                new XLStyle(book) { QuotePrefix = true },
                new XLStyle(book) { Format = "0.00%" },
                new XLStyle(book) { Format = "#,##0.000;[Red]-#,##0.000" },
            };
            for (int i = 0; i < styles.Count; i++)
            {
                book.Sheets[0][i, 0].Value = i;
                book.Sheets[0][i, 0].Style = styles[i];
            }

            var loaded = RoundTrip(book);
            for (int i = 0; i < styles.Count; i++)
            {
                XLStyle style = loaded.Sheets[0][i, 0].Style;
                Assert.True(styles[i].Equals(style), "style " + i);
                Assert.Equal(styles[i].QuotePrefix, style.QuotePrefix);
            }
            string xml = SaveParts(book)["xl/styles.xml"];
            // "0.00%" is built-in number format 10. It must be referenced by id, not written as a
            // custom format.
            Assert.DoesNotContain("numFmtId=\"10\" formatCode", xml);
            // A format with no built-in id is written out with its own code.
            Assert.Contains("formatCode=\"#,##0.000;[Red]-#,##0.000\"", xml);
        }

        // 6: theme colors with tint, a custom palette and indexed colors
        [Fact]
        public void ThemeAndPalette_Colors()
        {
            var book = TestLicense.NewBook();
            // The default palette is cloned, so changing theme[4] does not alter the shared static
            // array.
            Color[] theme = (Color[])XLStyle.defaultPalette.Clone();
            theme[4] = Rgb(0x12, 0x34, 0x56);
            book.SetPalette("Custom", theme);
            // The 56 colours come from indexes 8 to 63. They are rebuilt through Rgb, so they are
            // plain opaque colours.
            var palette = Enumerable.Range(0, 56).Select(i => XLStyle.ColorFromIndex(i + 8)).Select(c => Rgb(c.R, c.G, c.B)).ToList();
            // One entry differs from the defaults, so the palette has to be written and read back.
            palette[10] = Rgb(1, 2, 3);
            book.Palette = palette;
            // A theme colour with a tint of -0.25 must be saved as a theme reference plus tint, as
            // checked by theme="4" below.
            Color tinted = XLStyle.ApplyTint(book.GetColorByIndex(4), -0.25);
            Color white = XLStyle.ToIndexedColor(Rgb(255, 255, 255));
            var style = new XLStyle(book) { ForeColor = tinted, BorderLeft = XLLineStyle.Thin, BorderColorLeft = white };
            book.Sheets[0][0, 0].Value = 1;
            book.Sheets[0][0, 0].Style = style;

            Assert.Contains("theme=\"4\"", SaveParts(book)["xl/styles.xml"]);
            var loaded = RoundTrip(book);
            Assert.Equal(theme[4].ToArgb(), loaded.GetColorByIndex(4).ToArgb());
            Assert.Equal(tinted.ToArgb(), loaded.Sheets[0][0, 0].Style.ForeColor.ToArgb());
            // This uses Color.Equals rather than ToArgb, so the loaded colour must keep the
            // indexed form, not just its RGB.
            Assert.Equal(white, loaded.Sheets[0][0, 0].Style.BorderColorLeft);
            // The mask keeps only RGB, so alpha is not compared.
            Assert.Equal(book.Palette.Select(c => c.ToArgb() & 0xFFFFFF), loaded.Palette.Select(c => c.ToArgb() & 0xFFFFFF));
        }

        // 7: column widths, row heights, hidden, styled rows and columns, sheet defaults
        [Fact]
        public void ColumnsAndRows_RoundTrip()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet.DefaultRowHeight = 400;
            sheet.DefaultColumnWidth = 1500;
            sheet.Columns[1].Width = 3000;
            sheet.Columns[2].Visible = false;
            sheet.Columns[3].Style = new XLStyle(book) { BackColor = Rgb(255, 255, 0) };
            sheet.Rows[1].Height = 600;
            sheet.Rows[2].Visible = false;
            sheet.Rows[3].Style = new XLStyle(book) { AlignHorz = XLAlignHorz.Right };
            // A value far from the styled rows and columns keeps the sheet from being empty.
            sheet[5, 5].Value = "x";

            var s = RoundTrip(book).Sheets[0];
            Assert.Equal(400, s.DefaultRowHeight);
            // Column widths may come back one unit off, while row heights must match exactly.
            Assert.InRange(s.DefaultColumnWidth, 1499, 1501);
            Assert.InRange(s.Columns[1].Width, 2999, 3001);
            Assert.False(s.Columns[2].Visible);
            Assert.True(sheet.Columns[3].Style.Equals(s.Columns[3].Style));
            Assert.Equal(600, s.Rows[1].Height);
            // An explicit row height must load as a custom height.
            Assert.True(s.Rows[1].IsCustomHeight);
            Assert.False(s.Rows[2].Visible);
            Assert.True(sheet.Rows[3].Style.Equals(s.Rows[3].Style));
        }

        // 8: outline levels, collapsed flags and summary position
        [Fact]
        public void Outlines_RoundTrip()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            for (int r = 4; r <= 6; r++)
                sheet.Rows[r].OutlineLevel = 1;
            // With the summary above the detail (OutlinesBelow = false), row 3 is the summary of
            // rows 4 to 6.
            sheet.Rows[3].Collapsed = true;
            sheet.Columns[4].OutlineLevel = 2;
            sheet.Columns[5].OutlineLevel = 2;
            sheet.OutlinesBelow = false;
            sheet[0, 0].Value = 1;

            var s = RoundTrip(book).Sheets[0];
            Assert.Equal(new[] { 0, 1, 1, 1 }, Enumerable.Range(3, 4).Select(r => s.Rows[r].OutlineLevel));
            Assert.True(s.Rows[3].Collapsed);
            // The detail rows are never hidden directly. Loading the collapsed outline hides them.
            Assert.All(Enumerable.Range(4, 3), r => Assert.False(s.Rows[r].Visible));
            Assert.Equal(2, s.Columns[4].OutlineLevel);
            Assert.Equal(2, s.Columns[5].OutlineLevel);
            Assert.False(s.OutlinesBelow);
            // OutlinesRight was never set and keeps its default.
            Assert.True(s.OutlinesRight);
        }

        // 9: panes, selection and view settings
        [Fact]
        public void SheetView_RoundTrip()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet.Rows.Frozen = 2;
            sheet.Columns.Frozen = 1;
            // The default selection is cleared, so exactly the two ranges below come back.
            sheet.SelectedCells.Clear();
            // The arguments are rows 2 to 3 and columns 1 to 2, which is B3:C4.
            sheet.SelectedCells.Add(new XLCellRange(sheet, 2, 3, 1, 2));
            sheet.SelectedCells.Add(new XLCellRange(sheet, 4, 4, 4, 4));
            // Index 1 makes the single cell E5 the active range.
            sheet.SelectedCells.ActiveIndex = 1;
            sheet.ShowGridLines = sheet.ShowHeaders = sheet.ShowZeros = false;
            sheet.Scale = 150;
            sheet.ViewLayout = ViewLayout.PageBreakPreview;
            sheet.GridColorIndex = 10;
            sheet.TabColor = Rgb(255, 0, 0);
            sheet.Locked = true;
            sheet.CodeName = "Code1";
            sheet[0, 0].Value = 1;

            var s = RoundTrip(book).Sheets[0];
            Assert.Equal((2, 1), (s.Rows.Frozen, s.Columns.Frozen));
            Assert.Equal(2, s.SelectedCells.Count);
            Assert.Equal((2, 3, 1, 2), (s.SelectedCells[0].RowFrom, s.SelectedCells[0].RowTo, s.SelectedCells[0].ColumnFrom, s.SelectedCells[0].ColumnTo));
            Assert.Equal((4, 4), (s.SelectedCells[1].RowFrom, s.SelectedCells[1].ColumnFrom));
            Assert.Equal(1, s.SelectedCells.ActiveIndex);
            Assert.False(s.ShowGridLines || s.ShowHeaders || s.ShowZeros);
            Assert.Equal(150, s.Scale);
            Assert.Equal(ViewLayout.PageBreakPreview, s.ViewLayout);
            Assert.Equal(10, s.GridColorIndex);
            Assert.Equal(Rgb(255, 0, 0).ToArgb(), s.TabColor.ToArgb());
            Assert.True(s.Locked);
            Assert.Equal("Code1", s.CodeName);
        }

        // 10: merged cells and page breaks
        [Fact]
        public void MergesAndBreaks_RoundTrip()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            // With no sheet given, these are A1:C1 and B5:B8. They must come back in the same
            // order.
            sheet.MergedCells.Add(new XLCellRange(0, 0, 0, 2));
            sheet.MergedCells.Add(new XLCellRange(4, 7, 1, 1));
            sheet.Rows[9].PageBreak = true;
            sheet.Columns[3].PageBreak = true;
            sheet[0, 0].Value = "m";

            var s = RoundTrip(book).Sheets[0];
            var merges = s.MergedCells.Cast<XLCellRange>().Select(r => (r.RowFrom, r.RowTo, r.ColumnFrom, r.ColumnTo)).ToList();
            Assert.Equal(new[] { (0, 0, 0, 2), (4, 7, 1, 1) }, merges);
            Assert.True(s.Rows[9].PageBreak);
            Assert.True(s.Columns[3].PageBreak);
            // The row next to the break must not pick one up.
            Assert.False(s.Rows[8].PageBreak);
        }

        // 11: print options, margins, page setup, headers and footers
        [Fact]
        public void PrintSettings_RoundTrip()
        {
            var book = TestLicense.NewBook();
            var p = book.Sheets[0].PrintSettings;
            p.MarginLeft = 0.5; p.MarginRight = 0.6; p.MarginTop = 0.8; p.MarginBottom = 0.9; p.MarginHeader = 0.2; p.MarginFooter = 0.25;
            p.Header = "&LLeft&CCenter&RPage &P";
            p.Footer = "&CFooter";
            p.HeaderEven = "&CEven";
            p.FooterFirst = "&CFirst";
            p.Landscape = true;
            p.PaperKind = 5;
            p.ScalingFactor = 80;
            p.AutoScale = true;
            p.FitPagesAcross = 1;
            // A value of 0 for pages down must come back as 0, separate from FitPagesAcross.
            p.FitPagesDown = 0;
            p.StartPage = 3;
            p.Copies = 2;
            p.CenterHorizontal = p.CenterVertical = p.PrintGridlines = p.PrintHeaders = true;
            p.BlackAndWhite = p.DraftQuality = p.PrintPagesInRows = true;
            p.ScaleWithDocument = false;
            book.Sheets[0][0, 0].Value = 1;

            var q = RoundTrip(book).Sheets[0].PrintSettings;
            Assert.Equal((0.5, 0.6, 0.8, 0.9, 0.2, 0.25), (q.MarginLeft, q.MarginRight, q.MarginTop, q.MarginBottom, q.MarginHeader, q.MarginFooter));
            // FooterEven and HeaderFirst are never set, and they must round-trip as whatever the
            // source holds.
            Assert.Equal((p.Header, p.Footer, p.HeaderEven, p.FooterEven, p.HeaderFirst, p.FooterFirst),
                (q.Header, q.Footer, q.HeaderEven, q.FooterEven, q.HeaderFirst, q.FooterFirst));
            // PaperKind is compared as a short.
            Assert.Equal((true, (short)5, 80, true, 1, 0, 3, 2), (q.Landscape, q.PaperKind, q.ScalingFactor, q.AutoScale, q.FitPagesAcross, q.FitPagesDown, q.StartPage, q.Copies));
            Assert.True(q.CenterHorizontal && q.CenterVertical && q.PrintGridlines && q.PrintHeaders);
            Assert.True(q.BlackAndWhite && q.DraftQuality && q.PrintPagesInRows);
            Assert.False(q.ScaleWithDocument);
        }

        // 13: defined names: ranges, sheet-local, constants and the built-in print names
        [Fact]
        public void DefinedNames_RoundTrip()
        {
            var book = TestLicense.NewBook();
            var data = book.Sheets[0];
            data.Name = "Data";
            var other = book.Sheets.Add("Other");
            data[0, 0].Value = 1;
            book.NamedRanges.Add("Rates", new XLCellRange(data, 1, 4, 1, 1)).Comment = "rates";
            book.NamedRanges.Add("Local", new XLCellRange(other, 0, 0, 0, 0)).SheetIndex = 2;
            // A name that refers to a constant, built from a parsed formula rather than a range.
            book.NamedRanges.AddFromStack("Tax", FormulaCodec.Parse(book, "0.2", RefMode.DefaultOptions));
            book.NamedRanges.Add("Print_Area", new XLCellRange(data, 0, 19, 0, 3));
            // This call comes before names(book) is read, so any names it adds are also compared.
            data.SetRangeToRepeat(0, 1, 0, 0);

            var loaded = RoundTrip(book);
            Func<C1XLBook, Dictionary<string, (string, int, string)>> names = b => b.NamedRanges.Cast<XLNamedRange>()
                .ToDictionary(n => n.Name, n => (n.Refers, n.SheetIndex, n.Comment));
            // The dictionary is keyed by name and ordered, so the comparison does not depend on
            // load order.
            Assert.Equal(names(book).OrderBy(p => p.Key), names(loaded).OrderBy(p => p.Key));
            Assert.True(loaded.Sheets[0].GetRangeToRepeat(out int r1, out int r2, out int c1, out int c2));
            Assert.Equal((0, 1, 0, 0), (r1, r2, c1, c2));
        }

        // 20: document properties and customXml
        [Fact]
        public void DocumentProperties_RoundTrip()
        {
            var book = TestLicense.NewBook();
            book.DocumentTitle = "T";
            book.Author = "Bob";
            // Single quotes in the custom XML must come back unchanged.
            book.CustomXml = "<r a='1'/>";
            book.Sheets[0][0, 0].Value = 1;

            var loaded = RoundTrip(book);
            Assert.Equal(("T", "Bob", "<r a='1'/>"), (loaded.DocumentTitle, loaded.Author, loaded.CustomXml));
        }

        // 21: partial loading sheet by sheet, streams, async and the package formats
        [Fact]
        public async Task ModesAndStreams()
        {
            var book = TestLicense.NewBook();
            book.Sheets[0][0, 0].Value = "first";
            book.Sheets.Add("Two")[1, 1].Value = 2.5;
            string path = TempPath(".xlsx");
            try
            {
                await book.SaveAsync(path);
                var partial = TestLicense.NewBook();
                // A partial load reads the sheet list only. Sheets are named, but their cells stay
                // empty until each sheet loads.
                partial.Load(path, false);
                Assert.True(partial.IsLoading);
                Assert.Equal(new[] { "Sheet1", "Two" }, partial.Sheets.Cast<XLSheet>().Select(s => s.Name));
                Assert.Null(partial.Sheets[1].GetCell(1, 1));
                partial.Sheets[0].Load(path, false);
                // Passing true on the last sheet ends the loading state.
                partial.Sheets[1].Load(path, true);
                Assert.False(partial.IsLoading);
                Assert.Equal("first", partial.Sheets[0][0, 0].Value);
                Assert.Equal(2.5, partial.Sheets[1][1, 1].Value);

                var async = TestLicense.NewBook();
                await async.LoadAsync(path);
                Assert.Equal(2.5, async.Sheets[1][1, 1].Value);

                // a stream that cannot seek gets the same package as a file (core.xml holds the save time)
                var file = Parts(File.ReadAllBytes(path));
                using (var target = new MemoryStream())
                {
                    book.Save(new ForwardOnlyStream(target), FileFormat.OpenXml);
                    var streamed = Parts(target.ToArray());
                    file.Remove("docProps/core.xml");
                    streamed.Remove("docProps/core.xml");
                    // Apart from core.xml, every part must match byte for byte as text.
                    Assert.Equal(file, streamed);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(".xlsx", "spreadsheetml.sheet.main+xml")]
        [InlineData(".xltx", "spreadsheetml.template.main+xml")]
        [InlineData(".xlsm", "application/vnd.ms-excel.sheet.macroEnabled.main+xml")]
        public void PackageFormat_MainContentType(string ext, string contentType)
        {
            var book = TestLicense.NewBook();
            book.Sheets[0][0, 0].Value = 1;
            string path = TempPath(ext);
            try
            {
                book.Save(path);
                // The extension alone selects the main content type of the package.
                Assert.Contains(contentType, Parts(File.ReadAllBytes(path))["[Content_Types].xml"]);
                var loaded = TestLicense.NewBook();
                loaded.Load(path);
                Assert.Equal(1.0, loaded.Sheets[0][0, 0].Value);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Load_TextFile_ThrowsFormatException()
        {
            string path = TempPath(".xlsx");
            try
            {
                File.WriteAllText(path, "not a workbook");
                // Plain text that is not a package must fail with FormatException.
                Assert.Throws<FormatException>(() => TestLicense.NewBook().Load(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Save_TooManyColumns_Throws()
        {
            var book = TestLicense.NewBook();
            // Index 16384 is one past the last column of an .xlsx sheet, which holds 16384 columns
            // numbered 0 to 16383.
            book.Sheets[0][0, 16384].Value = 1;
            using (var ms = new MemoryStream())
                Assert.Throws<ArgumentException>(() => book.Save(ms, FileFormat.OpenXml));
        }

        // a write-only stream that cannot seek or read
        sealed class ForwardOnlyStream : Stream
        {
            readonly Stream inner;
            public ForwardOnlyStream(Stream inner) { this.inner = inner; }
            /// <summary>
            /// The writer may not read back or seek. Every member other than Write and Flush
            /// throws, so any such use fails the test.
            /// </summary>
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        }
    }
}
