using System.Collections.Generic;
using System.Drawing;
using System.IO;
using GrapeCity.Documents.Imaging;
using Xunit;

namespace C1.Excel.Tests
{
    /// <summary>Comments, pictures, validations, conditional formats, print settings in memory, and RTF.</summary>
    public class ObjectTests
    {
        /// <summary>
        /// Every test creates books, so each gets a passed licence first.
        /// </summary>
        public ObjectTests()
        {
            TestLicense.Pass();
        }

        /// <summary>
        /// A blank bitmap encoded as PNG; only its width and height are used.
        /// </summary>
        static byte[] Png(int width, int height)
        {
            using (var bitmap = new GcBitmap(width, height, true))
            using (var stream = new MemoryStream())
            {
                bitmap.SaveAsPng(stream);
                return stream.ToArray();
            }
        }

        [Fact]
        public void CommentsAreAddedChangedClonedAndRemoved()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var comment = sheet.Comments.Add(1, 2, "Ann", "first");
            // The final true stores the text as RTF.
            var rich = sheet.Comments.Add(3, 0, "Bob", "second", true);

            Assert.Equal(2, sheet.Comments.Count);
            Assert.Equal("Ann", comment.Author);
            Assert.Equal("first", comment.TextBox.Text);
            Assert.Same(sheet, comment.Sheet);
            Assert.StartsWith(@"{\rtf", rich.TextBox.Text);
            Assert.False(comment.IsShow);

            comment.IsShow = true;
            comment.TextBox.Text = "changed";
            Assert.True(comment.TextBox.Visible);
            // Adding at a cell that already has a comment replaces that comment. The count stays 2
            // and the new comment comes last.
            var replaced = sheet.Comments.Add(1, 2, "Cy", "again");
            Assert.Equal(2, sheet.Comments.Count);
            Assert.Same(replaced, sheet.Comments[1]);

            // The cloned sheet has its own comments bound to it, so editing their text leaves the
            // original's text unchanged.
            var copy = sheet.Clone();
            Assert.Equal(2, copy.Comments.Count);
            Assert.Same(copy, copy.Comments[0].Sheet);
            copy.Comments[0].TextBox.Text = "in copy";
            Assert.Contains("second", rich.TextBox.Text);

            sheet.Comments.Remove(replaced);
            sheet.Comments.RemoveAt(0);
            Assert.Equal(0, sheet.Comments.Count);
            Assert.Equal(2, copy.Comments.Count);
            // Inserting at a commented cell also replaces, so the count stays 2.
            var front = copy.Comments.Insert(0, new XLComment(1, 2, "Di", "front"));
            Assert.Same(front, copy.Comments[0]);
            Assert.Equal(2, copy.Comments.Count);
        }

        [Fact]
        public void PicturesArePlacedChangedClonedAndRemoved()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var bytes = Png(40, 20);
            var fromBytes = new XLPictureShape(bytes, 100, 200);
            var fromStream = new XLPictureShape(new MemoryStream(bytes), new RectangleF(0, 0, 300, 150));
            var fromBitmap = new XLPictureShape(new GcBitmap(8, 8, true));
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            // The file is deleted right after the shape is built, yet its image height is read
            // later, so the image is loaded when the shape is constructed.
            File.WriteAllBytes(path, bytes);
            try
            {
                sheet.Shapes.Add(new XLPictureShape(path, 0, 0));
            }
            finally
            {
                File.Delete(path);
            }
            sheet.Shapes.Add(fromBytes);
            sheet.Shapes.Add(fromStream);
            sheet.Shapes.Add(fromBitmap);

            Assert.Equal(4, sheet.Shapes.Count);
            Assert.Equal(20, ((XLPictureShape)sheet.Shapes[0]).Image.Height);
            Assert.Same(sheet, fromBytes.Sheet);
            Assert.Equal(40, fromBytes.Image.Width);
            // A 40×20 pixel image placed at (100, 200) gets a size of 600×300, that is 15 units
            // per pixel.
            Assert.Equal(new RectangleF(100, 200, 600, 300), fromBytes.Rectangle);
            Assert.Equal(new RectangleF(0, 0, 300, 150), fromStream.Rectangle);
            Assert.NotEqual(fromBytes.Id, fromStream.Id);

            fromStream.Brightness = 0.7f;
            fromStream.ViewType = XLPictureViewType.GrayScale;
            fromStream.Row = 3;
            Assert.Equal(0.7f, fromStream.Brightness);

            // Shapes are anchored to rows, so inserting a row at 0 moves row 3 to 4.
            sheet.Rows.Insert(0);
            Assert.Equal(4, fromStream.Row);

            var copy = sheet.Clone();
            Assert.Equal(4, copy.Shapes.Count);
            Assert.Same(copy, copy.Shapes[1].Sheet);

            Assert.True(sheet.Shapes.Remove(fromStream));
            Assert.Equal(3, sheet.Shapes.Count);
            Assert.True(sheet.Shapes.Contains(fromBytes));
            Assert.False(sheet.Shapes.Contains(fromStream));

            // A picture may also be stored as a cell value.
            sheet[0, 0].Value = new XLPictureShape(bytes);
            Assert.IsType<XLPictureShape>(sheet[0, 0].Value);
            sheet.Background = new GcBitmap(4, 4, true);
            Assert.Equal(4, sheet.Background.PixelWidth);
        }

        [Fact]
        public void DataValidationsAreAddedChangedClonedAndRemoved()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var rule = new XLDataValidation(book)
            {
                ValidationType = XLValidationType.Whole,
                Operator = XLComparisonOperator.Between,
                FirstFormula = "1",
                SecondFormula = "10",
                ShowErrorMessage = true,
                ErrorTitle = "Bad",
                Error = "1 to 10",
                Prompt = "Enter a number",
            };
            rule.Ranges.Add(new XLRange("B2:B9"));
            sheet.DataValidations.Add(rule);

            Assert.Equal(1, sheet.DataValidations.Count);
            Assert.Equal("1", rule.FirstFormula);
            Assert.Equal("10", rule.SecondFormula);
            Assert.Equal("B2:B9", rule.Ranges.ToString());

            rule.Operator = XLComparisonOperator.GreaterThan;
            // The cloned rule has its own Ranges, so adding D1 to it leaves the original with one
            // range.
            var copy = sheet.Clone();
            var copied = copy.DataValidations[0];
            copied.Ranges.Add(new XLRange("D1"));
            Assert.Equal(XLComparisonOperator.GreaterThan, copied.Operator);
            Assert.Equal(1, rule.Ranges.Count);

            sheet.DataValidations.Remove(rule);
            Assert.Equal(0, sheet.DataValidations.Count);
        }

        [Fact]
        public void ConditionalFormatsAreAddedMovedClonedAndRemoved()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            sheet[9, 9].Value = 1;
            var cf = new XLConditionalFormatting();
            cf.Ranges.Add(new XLRange("C3:D5"));
            cf.Rules.Add(new XLConditionalFormattingRule
            {
                Type = XLConditionalFormattingType.CellIs,
                Operator = XLConditionalFormattingOperator.GreaterThan,
                FirstFormula = "5",
                Font = new XLFontFormatting { Bold = true, FontColor = Color.Red },
                Pattern = new XLPatternFormatting { Pattern = XLPattern.Solid, BackColor = Color.Yellow },
                Border = new XLBorderFormatting { BottomBorder = XLLineStyle.Thin },
            });
            sheet.ConditionalFormattings.Add(cf);

            // One inserted row and one inserted column move C3:D5 to D4:E6.
            sheet.Rows.Insert(0);
            sheet.Columns.Insert(0);
            Assert.Equal("D4:E6", cf.Ranges[0].ToString());

            var copy = sheet.Clone();
            var copied = copy.ConditionalFormattings[0];
            Assert.NotSame(cf, copied);
            Assert.Equal("D4:E6", copied.Ranges[0].ToString());
            Assert.True(copied.Rules[0].Font.Bold);
            Assert.Equal(XLConditionalFormattingOperator.GreaterThan, copied.Rules[0].Operator);

            sheet.ConditionalFormattings.Remove(cf);
            Assert.Equal(0, sheet.ConditionalFormattings.Count);
            Assert.Equal(1, copy.ConditionalFormattings.Count);
        }

        [Fact]
        public void PrintSettingsAreKeptAndCloned()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var ps = sheet.PrintSettings;
            Assert.False(ps.Landscape);
            Assert.Equal(9, ps.PaperKind);

            ps.Landscape = true;
            ps.PaperKind = 8;
            ps.MarginLeft = 0.5;
            ps.Header = "&CTitle";
            ps.FitPagesAcross = 1;
            ps.PrintGridlines = true;
            ps.StartPage = 3;
            // Setting a left header picture adds "&L&G" before the existing header text, giving
            // "&L&G&CTitle".
            ps.HeaderPictureLeft = new XLPictureShape(Png(10, 10));

            var copy = sheet.Clone();
            copy.PrintSettings.Landscape = false;
            Assert.True(ps.Landscape);
            Assert.Equal(8, copy.PrintSettings.PaperKind);
            Assert.Equal(0.5, copy.PrintSettings.MarginLeft);
            Assert.Equal("&L&G&CTitle", copy.PrintSettings.Header);
            // Setting FitPagesAcross turns AutoScale on, and setting ScalingFactor turns it off
            // again.
            Assert.True(copy.PrintSettings.AutoScale);
            Assert.True(copy.PrintSettings.PrintGridlines);
            Assert.Equal(3, copy.PrintSettings.StartPage);
            Assert.NotNull(copy.PrintSettings.HeaderPictureLeft);
            ps.ScalingFactor = 50;
            Assert.False(ps.AutoScale);
        }

        [Fact]
        public void RtfTextIsBuiltFromRunsAndKeptAsCellAndCommentText()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var rtf = book.GetRtf(
                new KeyValuePair<string, XLFont>("Bold ", new XLFont("Arial", 12, true, false)),
                new KeyValuePair<string, XLFont>("plain", null));

            Assert.StartsWith(@"{\rtf", rtf);
            Assert.Contains(@"\b", rtf);
            sheet[0, 0].Value = rtf;
            // Text drops the RTF markup, while Value keeps the RTF string as it was given.
            Assert.Equal("Bold plain", sheet[0, 0].Text);
            Assert.Equal(rtf, sheet[0, 0].Value);

            var comment = sheet.Comments.Add(0, 0, "Ann", rtf);
            Assert.Equal(rtf, comment.TextBox.Text);

            // the dashes, bullet and quotes the writer puts as control words come back as text
            sheet[1, 0].Value = book.GetRtf(new KeyValuePair<string, XLFont>("a\x0097b\x0096c\x0095d\x0091e\x0092f", new XLFont("Arial", 12, true, false)));
            Assert.Equal("a\x0097b\x0096c\x0095d\x0091e\x0092f", sheet[1, 0].Text);

            // each style of a stylesheet keeps its own formatting
            var styled = new RtfConverter(book) { Rtf = @"{\rtf1{\fonttbl{\f0\fnil Arial;}}{\stylesheet{\s1\b Strong;}{\s2\i Slanted;}}\pard\s1 one\s2 two\par}" };
            var runs = new List<(bool, bool)>();
            // FontIndexes maps runs to entries in the book's font table. There is one run for each
            // style applied.
            foreach (int index in styled.FontIndexes.Values)
                runs.Add((book.fontTable[index].Bold, book.fontTable[index].Italic));
            Assert.Equal(new[] { (true, false), (false, true) }, runs);
        }
    }
}
