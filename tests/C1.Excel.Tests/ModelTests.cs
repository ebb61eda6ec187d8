using System;
using System.Globalization;
using Xunit;

namespace C1.Excel.Tests
{
    /// <summary>Sheets, cells, rows and columns, ranges built in memory.</summary>
    public class ModelTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a passed licence before it
        /// creates a book.
        /// </summary>
        public ModelTests()
        {
            TestLicense.Pass();
        }

        [Fact]
        public void SheetsAreAddedFoundMovedRemovedAndCloned()
        {
            var book = TestLicense.NewBook();
            var data = book.Sheets.Add("Data");
            // The unnamed sheet inserted at the front is named Sheet3, not Sheet2, as the order
            // asserted below shows.
            book.Sheets.Insert(0);
            data[1, 1].Value = "kept";
            data.MergedCells.Add(1, 1, 2, 2);

            Assert.Equal(new[] { "Sheet3", "Sheet1", "Data" }, new[] { book.Sheets[0].Name, book.Sheets[1].Name, book.Sheets[2].Name });
            // Lookup by sheet name ignores case.
            Assert.Same(data, book.Sheets["DATA"]);
            Assert.True(book.Sheets.Contains("data"));
            Assert.Equal(2, book.Sheets.IndexOf(data));

            // Clone copies cell contents: the clone of a clone still holds "kept", and editing the
            // copy leaves the original unchanged.
            var copy = data.Clone();
            Assert.Equal("kept", copy.Clone()[1, 1].Value);
            copy.Name = "Copy";
            copy.Visible = false;
            // The clone must be renamed before it is added, because sheet names must be unique.
            book.Sheets.Add(copy);
            copy[1, 1].Value = "changed";
            Assert.Equal("kept", data[1, 1].Value);
            Assert.False(book.Sheets["Copy"].Visible);
            Assert.True(copy.MergedCells[0].Contains(copy, 2, 2));
            // The copy has its own selection list, so clearing it leaves the original's one
            // default selected range.
            copy.SelectedCells.Clear();
            Assert.Equal(1, data.SelectedCells.Count);

            book.Sheets.SelectedIndex = 1;
            book.Sheets.AddToSelected(copy);
            // Moving FirstIndex leaves the selection as it was: indexes 1 and 3.
            book.Sheets.FirstIndex = 1;
            Assert.Equal(new[] { 1, 3 }, book.Sheets.SelectedIndexes);

            book.Sheets.Remove("Sheet1");
            book.Sheets.RemoveAt(0);
            Assert.Equal(2, book.Sheets.Count);
            Assert.Same(data, book.Sheets[0]);
            // Merged ranges record the index of their sheet. Data is at 0 after the two removals,
            // so SheetFrom and SheetTo are 0, and re-inserting it at 1 updates both to 1.
            Assert.Equal((0, 0), (data.MergedCells[0].SheetFrom, data.MergedCells[0].SheetTo));
            book.Sheets.Remove(data);
            book.Sheets.Insert(1, data);
            Assert.Equal((1, 1), (data.MergedCells[0].SheetFrom, data.MergedCells[0].SheetTo));
            book.Sheets.Remove(data);
            book.Sheets.Insert(0, data);

            // The book clone rebinds its sheets and merged ranges to itself, and its cells are
            // independent of the source.
            var clone = book.Clone();
            clone.Sheets[0][1, 1].Value = "other";
            Assert.Equal("kept", book.Sheets[0][1, 1].Value);
            Assert.Equal(new[] { "Data", "Copy" }, new[] { clone.Sheets[0].Name, clone.Sheets[1].Name });
            Assert.Same(clone, clone.Sheets[0].Book);
            Assert.True(clone.Sheets[0].MergedCells[0].Contains(clone.Sheets[0], 2, 2));

            // Clear leaves exactly one default sheet named Sheet1.
            book.Clear();
            Assert.Equal(1, book.Sheets.Count);
            Assert.Equal("Sheet1", book.Sheets[0].Name);
        }

        /// <summary>
        /// Each case is rejected both by the Name setter and by Add. The last case is 34 characters
        /// long.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("a:b")]
        [InlineData("a/b")]
        [InlineData("[x]")]
        [InlineData("what?")]
        [InlineData("0123456789012345678901234567890123")]
        public void InvalidSheetNameIsRejected(string name)
        {
            var book = TestLicense.NewBook();
            Assert.Throws<ArgumentException>(() => book.Sheets[0].Name = name);
            Assert.Throws<ArgumentException>(() => book.Sheets.Add(name));
        }

        [Fact]
        public void SheetNameInUseIsRejected()
        {
            var book = TestLicense.NewBook();
            var second = book.Sheets.Add("Second");
            // The clash check ignores case, so SHEET1 collides with the existing Sheet1.
            Assert.Throws<ArgumentException>(() => second.Name = "SHEET1");
            Assert.Throws<ArgumentException>(() => book.Sheets.Add("second"));
            Assert.Throws<ArgumentException>(() => book.Sheets.Add(second));
            // An unknown name throws IndexOutOfRangeException rather than returning null.
            Assert.Throws<IndexOutOfRangeException>(() => book.Sheets["none"]);
            Assert.Throws<IndexOutOfRangeException>(() => book.Sheets.Remove("none"));
        }

        [Fact]
        public void CellsHoldValuesOfEachKind()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var date = new DateTime(2024, 2, 29, 13, 45, 0);
            sheet[0, 0].Value = "text";
            sheet[0, 1].Value = 1234.0;
            sheet[0, 2].Value = true;
            sheet[0, 3].Value = date;
            // An Exception value marks an error cell, and its message becomes the displayed text.
            sheet[0, 4].Value = new Exception("#DIV/0!");
            sheet[0, 5].Value = null;
            var style = new XLStyle(book);
            // The leading apostrophe is stripped from the value and recorded as QuotePrefix on the
            // cell's style.
            sheet[1, 0].SetValue("'0042", style);
            sheet[2, 0].Value = "C1";
            sheet[2, 0].Hyperlink = "https://example.com/";

            Assert.Equal("text", sheet[0, 0].Text);
            // A whole double shows no decimals: 1234.0 becomes "1234".
            Assert.Equal("1234", sheet[0, 1].Text);
            Assert.Equal(true, sheet.GetCell(0, 2).Value);
            Assert.Equal(date, sheet[0, 3].Value);
            Assert.Equal("#DIV/0!", sheet[0, 4].Text);
            Assert.Null(sheet[0, 5].Value);
            // GetCell returns null for a cell that was never set.
            Assert.Null(sheet.GetCell(7, 7));
            Assert.Equal("0042", sheet[1, 0].Value);
            Assert.True(sheet[1, 0].Style.QuotePrefix);
            Assert.Equal("C1", sheet[2, 0].Value);
            Assert.Equal("https://example.com/", sheet[2, 0].Hyperlink);

            var copy = sheet[2, 0].Clone();
            copy.Value = "D1";
            Assert.Equal("C1", sheet[2, 0].Value);
            // Clearing the hyperlink keeps the cell value.
            sheet[2, 0].Hyperlink = null;
            Assert.Equal("C1", sheet[2, 0].Value);
            Assert.Null(sheet[2, 0].Hyperlink);

            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.DateTimeFormat.ShortDatePattern = "dd.MM.yyyy";
            try
            {
                // Text ignores the current culture. With a comma decimal separator and dd.MM.yyyy
                // dates, 1234.5 still shows as "1234.5" and the date as "02/29/2024".
                CultureInfo.CurrentCulture = comma;
                sheet[0, 1].Value = 1234.5;
                Assert.Equal("1234.5", sheet[0, 1].Text);
                Assert.Equal("02/29/2024", sheet[0, 3].Text);
                sheet[3, 1].Value = float.NaN;
                Assert.Equal("NaN", sheet.GetFormattedText(3, 1));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Serial day numbers: 45351 is 29 Feb 2024, and 0.5729166667 is 13.75 / 24 of a day, which
        /// is 13:45. 0.75 of a day is 18:00, which is 6 PM. A boolean shows as TRUE whatever the
        /// number format, and text passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData(0.256, "0.0%", "25.6%")]
        [InlineData(1234.5, "#,##0.00", "1,234.50")]
        [InlineData(1234.5, "0", "1235")]
        [InlineData(45351.5729166667, "yyyy-mm-dd hh:mm", "2024-02-29 13:45")]
        [InlineData(45351.0, "dd/mm/yyyy", "29/02/2024")]
        [InlineData(0.75, "h:mm AM/PM", "6:00 PM")]
        [InlineData(45351.0, "[$-411]ggge\"年\"m\"月\"d\"日\"", "令和6年2月29日")]
        [InlineData(true, "0", "TRUE")]
        [InlineData("abc", "0.00", "abc")]
        public void FormattedTextFollowsTheStyleFormat(object value, string format, string expected)
        {
            var culture = CultureInfo.CurrentCulture;
            // CurrentCulture is changed for the current thread only, and it is restored in finally
            // so later tests on that thread see the original culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var book = TestLicense.NewBook();
                var sheet = book.Sheets[0];
                sheet[0, 0].SetValue(value, new XLStyle(book) { Format = format });
                Assert.Equal(expected, sheet.GetFormattedText(0, 0));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DateValueIsFormattedByTheStyle()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var book = TestLicense.NewBook();
                var sheet = book.Sheets[0];
                sheet[0, 0].SetValue(new DateTime(2024, 2, 29, 13, 45, 0), new XLStyle(book) { Format = "d mmm yyyy h:mm" });
                Assert.Equal("29 Feb 2024 13:45", sheet.GetFormattedText(0, 0));
                // A cell that was never set formats as an empty string, not null.
                Assert.Equal(string.Empty, sheet.GetFormattedText(5, 5));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// 2019-05-01 is the first day of an era, so its year is 1. 1989-01-07 is year 64 of the
        /// era before it. "ee" pads the era year to two digits ("06"), and a single "g" prints a
        /// one-letter era mark. For 1800, "e" prints the plain year.
        /// </summary>
        [Theory]
        [InlineData("ggge年M月d日", 2019, 5, 1, "令和1年5月1日")]
        [InlineData("gge.MM.dd", 1989, 1, 7, "昭64.01.07")]
        [InlineData("gee/MM/dd", 2024, 2, 29, "R06/02/29")]
        [InlineData("yyyy/MM/dd e", 1800, 1, 2, "1800/01/02 1800")]
        public void JapaneseEraFormat(string format, int y, int m, int d, string expected)
        {
            Assert.Equal(expected, XLStyle.FormatJapaneseDateTime(format, new DateTime(y, m, d)));
        }

        [Fact]
        public void RowsAndColumnsKeepSizesAndFlags()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var style = new XLStyle(book) { BackColor = System.Drawing.Color.Yellow };
            sheet.Rows[1].Height = 600;
            sheet.Rows[2].Visible = false;
            sheet.Rows[3].OutlineLevel = 2;
            sheet.Rows[3].Collapsed = true;
            sheet.Rows[4].PageBreak = true;
            sheet.Rows[4].Style = style;
            sheet.Columns[1].Width = 3000;
            sheet.Columns[2].Visible = false;
            sheet.Columns[3].OutlineLevel = 1;
            sheet.Columns[4].PageBreak = true;
            sheet.Rows.Frozen = 1;
            sheet.Columns.Frozen = 2;
            sheet.DefaultRowHeight = 300;
            sheet.OutlinesBelow = true;

            Assert.Equal(600, sheet.Rows[1].Height);
            Assert.Null(new XLRow().GetCell(0));
            // A row whose height was never set reports -1.
            Assert.Equal(-1, sheet.Rows[0].Height);
            Assert.False(sheet.Rows[2].Visible);
            Assert.Equal(2, sheet.Rows[3].OutlineLevel);
            Assert.True(sheet.Rows[3].Collapsed);
            Assert.True(sheet.Rows[4].PageBreak);
            Assert.Same(style, sheet.Rows[4].Style);
            // Width comes back within ten units of the 3000 that was set, not exactly.
            Assert.InRange(sheet.Columns[1].Width, 2990, 3010);
            Assert.False(sheet.Columns[2].Visible);
            Assert.Equal(1, sheet.Columns[3].OutlineLevel);
            Assert.True(sheet.Columns[4].PageBreak);
            Assert.Equal(1, sheet.Rows.Frozen);
            Assert.Equal(2, sheet.Columns.Frozen);
            // The maximum is 2, from row 3; column 3's level 1 is lower.
            Assert.Equal(2, sheet.MaxOutlineLevel);
            Assert.True(sheet.OutlinesBelow);
            // GetRowHeight(2) sums rows 0 and 1: 300 (default, for row 0 whose height is unset) +
            // 600 = 900.
            Assert.Equal(300 + 600, sheet.GetRowHeight(2));
            // GetColumnWidth(2) likewise sums columns 0 and 1, with column 0 at the default width.
            Assert.Equal(sheet.DefaultColumnWidth + sheet.Columns[1].Width, sheet.GetColumnWidth(2));
        }

        [Fact]
        public void InsertingAndRemovingRowsMovesCellsAndMergedRanges()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[5, 3].Value = "d6";
            // The arguments are rows 2–4 and columns 1–2. The merged value lands in the top-left
            // cell [2,1].
            var merged = sheet.MergedCells.Add(new XLCellRange(2, 4, 1, 2));
            merged.Value = "b3";
            var comment = sheet.Comments.Add(4, 0, "me", "note");
            // Inserting a sheet ahead of this one shows that row edits follow the sheet object,
            // not its index.
            book.Sheets.Insert(0);

            sheet.Rows.Insert(1);
            Assert.Equal("b3", sheet[3, 1].Value);
            Assert.Equal("d6", sheet[6, 3].Value);
            Assert.Equal((3, 5), (merged.RowFrom, merged.RowTo));
            Assert.Equal(5, comment.RowIndex);

            // Row 4 lies inside the merge (rows 3–5), which shrinks to 3–4. Content and comments
            // below it move up by one.
            sheet.Rows.RemoveAt(4);
            Assert.Equal("d6", sheet[5, 3].Value);
            Assert.Equal((3, 4), (merged.RowFrom, merged.RowTo));
            Assert.Equal(4, comment.RowIndex);

            // Removing a row above everything shifts cells and the merge up together.
            sheet.Rows.RemoveAt(0);
            Assert.Equal("b3", sheet[2, 1].Value);
            Assert.Equal((2, 3), (merged.RowFrom, merged.RowTo));
        }

        [Fact]
        public void InsertingAndRemovingColumnsMovesCellsAndMergedRanges()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[1, 2].Value = "c2";
            sheet[3, 4].Value = "e4";
            var merged = sheet.MergedCells.Add(new XLCellRange(1, 2, 2, 4));
            var single = sheet.MergedCells.Add(new XLCellRange(6, 7, 0, 0));

            sheet.Columns.Insert(0);
            Assert.Equal("c2", sheet[1, 3].Value);
            Assert.Equal("e4", sheet[3, 5].Value);
            Assert.Equal((3, 5), (merged.ColumnFrom, merged.ColumnTo));
            Assert.Equal((1, 1), (single.ColumnFrom, single.ColumnTo));

            // Column 1 was the only column of the single-column merge, so the merge is dropped
            // rather than left zero-wide.
            sheet.Columns.RemoveAt(1);
            Assert.False(sheet.MergedCells.Contains(single));
            Assert.Equal((2, 4), (merged.ColumnFrom, merged.ColumnTo));
            Assert.Equal("c2", sheet[1, 2].Value);

            // Column 3 lies inside columns 2–4, so the merge narrows to 2–3, and e4 moves from
            // column 4 to 3.
            sheet.Columns.RemoveAt(3);
            Assert.Equal((2, 3), (merged.ColumnFrom, merged.ColumnTo));
            Assert.Equal("e4", sheet[3, 3].Value);
        }

        [Fact]
        public void NamedRangeMovesWithInsertedRowsAndColumns()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            // Rows 2–3 and columns 1–2 are B3:C4. One inserted row and one inserted column move it
            // to C4:D5. Replace strips any quotes around the sheet name.
            var name = book.NamedRanges.Add("Area", new XLCellRange(sheet, 2, 3, 1, 2));

            sheet.Rows.Insert(0);
            sheet.Columns.Insert(0);
            Assert.Equal("Sheet1!$C$4:$D$5", name.CellRange.ToString().Replace("'", ""));
        }

        [Fact]
        public void GrowingRowsAndColumnsMovesNothing()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Formula = "SUM(B10:C12)";
            var name = book.NamedRanges.Add("Area", new XLCellRange(sheet, 9, 11, 1, 2));

            // Changing a height or width must not shift formulas or named ranges.
            sheet.Rows[5].Height = 300;
            sheet.Columns[3].Width = 2000;
            Assert.Equal("SUM(B10:C12)", sheet[0, 0].Formula);
            Assert.Equal("Sheet1!$B$10:$C$12", name.CellRange.ToString().Replace("'", ""));
        }

        [Fact]
        public void RangesAreMadeParsedAndPrinted()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var range = new XLCellRange(sheet, "B2:D5");
            Assert.Equal((1, 4, 1, 3), (range.RowFrom, range.RowTo, range.ColumnFrom, range.ColumnTo));
            Assert.Equal("Sheet1!B2:D5", range.ToString());
            Assert.True(range.Contains(sheet, 4, 3));
            Assert.False(range.Contains(sheet, 5, 3));
            Assert.True(range.Contains(new XLCellRange(sheet, 2, 3, 2, 2)));
            // Rows 5–6 start just below rows 1–4, so there is no overlap even though the columns
            // overlap. Starting at row 4 does overlap.
            Assert.True(range.Intersects(new XLCellRange(sheet, 5, 6, 3, 4)) == false);
            Assert.True(range.Intersects(new XLCellRange(sheet, 4, 6, 3, 4)));

            // Each border keeps its own reference type, so a mix of $ and no $ prints back as it
            // was given.
            var absolute = new XLCellRange(sheet, "$A$1:B$3");
            Assert.Equal(XLReferenceType.Absolute, absolute.RowFromRef);
            Assert.Equal(XLReferenceType.Relative, absolute.ColumnToRef);
            Assert.Equal("Sheet1!$A$1:B$3", absolute.ToString());

            Assert.Equal("C5", XLCellRange.ToA1(4, 2));
            Assert.Equal("$C$5", XLCellRange.ToA1(4, 2, XLReferenceType.Absolute, XLReferenceType.Absolute));
            // R1C1 is one-based: row 4, column 2 is R5C3.
            Assert.Equal("R5C3", XLCellRange.ToR1C1(4, 2));
            Assert.Equal("$R5$C3", XLCellRange.ToR1C1(4, 2, XLReferenceType.Absolute, XLReferenceType.Absolute));
            // Row absolute, column relative gives C$7.
            Assert.Equal("Sheet1!C$7", new XLCellRange(sheet, 6, 2, XLReferenceType.Absolute, XLReferenceType.Relative).ToString());
            // The range is the OFFSET base cell B2 at (1,1). The offset arguments are not applied,
            // and the text is printed back unchanged.
            var offset = new XLCellRange(book, "OFFSET(Sheet1!B2,1,2)");
            Assert.Equal((1, 1), (offset.RowFrom, offset.ColumnFrom));
            Assert.Equal("OFFSET(Sheet1!B2,1,2)", offset.ToString());
            sheet[20, 0].Value = 1.5f;
            sheet[20, 1].Value = "x";
            // The value of a multi-cell range joins the cells' text with newlines, so it ends with
            // "\nx".
            Assert.EndsWith("\nx", (string)new XLCellRange(sheet, "A21:B21").Value);
            book.Sheets.Add("S1");
            book.Sheets.Add("S2");
            // Sheet1:S2 spans S1, so it contains a range on S1. A one-sheet range cannot contain a
            // range that spans two sheets.
            Assert.True(new XLCellRange(book, "Sheet1:S2!A1:D4").Contains(new XLCellRange(book, "S1!B2:C3")));
            Assert.False(new XLCellRange(book, "S1!A1:D4").Contains(new XLCellRange(book, "Sheet1:S1!B2:C3")));
            // Without a sheet the range prints with no prefix and still matches cells of any
            // sheet.
            Assert.Equal("B2:D3", new XLCellRange(1, 2, 1, 3).ToString());
            Assert.True(new XLCellRange(1, 2, 1, 3).Contains(sheet, 2, 3));

            sheet.MergedCells.Add(1, 1, 2, 3);
            sheet.SelectedCells.Clear();
            sheet.SelectedCells.Add(new XLCellRange(0, 9, 0, 0));
            Assert.Equal("B2:D3", sheet.MergedCells[0].ToString().Split('!')[1]);
            Assert.Equal(10, sheet.SelectedCells[0].RowCount);

            var xl = new XLRange("B2:D5");
            Assert.Equal((1, 1, 4, 3), (xl.RowFirst, xl.ColumnFirst, xl.RowLast, xl.ColumnLast));
            Assert.Equal("B2:D5", xl.ToString());
            // Reversed corners are normalized: (4,3,1,1) equals B2:D5. Parsing also accepts lower
            // case and R1C1.
            Assert.Equal(xl, new XLRange(4, 3, 1, 1));
            Assert.Equal(xl, new XLRange("b2:d5"));
            Assert.Equal(xl, new XLRange("R2C2:R5C4", XLReferenceMode.R1C1));

            // The book's reference mode switches both parsing and printing to R1C1.
            book.ReferenceMode = XLReferenceMode.R1C1;
            var r1c1 = new XLCellRange(sheet, "R2C2:R5C4");
            Assert.Equal((1, 4, 1, 3), (r1c1.RowFrom, r1c1.RowTo, r1c1.ColumnFrom, r1c1.ColumnTo));
            Assert.Equal("Sheet1!R2C2:R5C4", r1c1.ToString());
        }

        [Fact]
        public void ReferenceTypesKeepTheirBorders()
        {
            // The four reference types are stored one per border, so one relative border among
            // absolute ones is kept.
            var range = new XLCellRange(0, -1, 1, 2, 3, 4,
                XLReferenceType.Absolute, XLReferenceType.Absolute, XLReferenceType.Relative, XLReferenceType.Absolute);
            Assert.Equal(
                (XLReferenceType.Absolute, XLReferenceType.Absolute, XLReferenceType.Relative, XLReferenceType.Absolute),
                (range.RowFromRef, range.RowToRef, range.ColumnFromRef, range.ColumnToRef));
        }

        [Fact]
        public void MergingOverAMergedRangeReplacesIt()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet.MergedCells.Add(new XLCellRange(1, 2, 1, 2));
            // A merge that covers an existing merge replaces it, so the count stays 1.
            sheet.MergedCells.Add(new XLCellRange(0, 3, 0, 3));
            Assert.Equal(1, sheet.MergedCells.Count);
            Assert.Equal(4, sheet.MergedCells[0].RowCount);
            sheet.MergedCells.Insert(0, new XLCellRange(0, 4, 0, 4));
            Assert.Equal(5, sheet.MergedCells[0].RowCount);
            sheet.MergedCells.Add(new XLCellRange(10, 11, 0, 1));
            // Insert replaces a covered merge the same way: rows 10–12 take the place of rows
            // 10–11.
            sheet.MergedCells.Insert(1, new XLCellRange(10, 12, 0, 1));
            Assert.Equal(2, sheet.MergedCells.Count);
            Assert.Equal(3, sheet.MergedCells[1].RowCount);
        }
    }
}
