using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace C1.Excel.Tests
{
    public class CsvTests
    {
        public CsvTests()
        {
            // xUnit creates a new instance for every test, so the licence is passed before each
            // test runs.
            TestLicense.Pass();
        }

        static C1XLBook SampleBook()
        {
            var book = new C1XLBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Value = "a;b";
            sheet[0, 1].Value = "say \"hi\"";
            // A value with a line break has to be quoted in the CSV, and it is expected to load
            // back with WordWrap set.
            sheet[0, 2].Value = "first" + Environment.NewLine + "second";
            sheet[1, 0].Value = 12.5;
            sheet[1, 2].Value = new DateTime(2024, 2, 29, 13, 45, 0);
            return book;
        }

        static void AssertSameText(XLSheet expected, XLSheet actual)
        {
            // Only the first 2 rows and 3 columns are compared, the cells SampleBook fills; cell
            // [1,1] is left empty.
            for (int row = 0; row < 2; row++)
                for (int col = 0; col < 3; col++)
                    Assert.Equal(expected.GetFormattedText(row, col), actual.GetFormattedText(row, col));
        }

        [Fact]
        public void FileRoundTripKeepsSeparatorsQuotesLineBreaksNumbersAndDates()
        {
            // A unique temp name keeps parallel runs apart, and the finally block removes the file
            // even when an assert fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                var book = SampleBook();
                // The values contain ";", so with ";" as separator the writer must quote them for
                // them to load back unchanged.
                book.ListSeparator = ";";
                book.Save(path);

                var loaded = new C1XLBook();
                loaded.ListSeparator = ";";
                loaded.Load(path);

                AssertSameText(book.Sheets[0], loaded.Sheets[0]);
                // A cell that was never set comes back as null, not as an empty string.
                Assert.Null(loaded.Sheets[0][1, 1].Value);
                Assert.True(loaded.Sheets[0][0, 2].Style.WordWrap);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(";")]
        [InlineData("\t")]
        public void LoadDetectsTheSeparator(string separator)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                // The quoted field "b,c" holds a comma, so detection must choose the separator
                // actually used rather than ",". The empty middle field of the second line must
                // load as null.
                File.WriteAllText(path, string.Join(separator, "a", "\"b,c\"", "d") + "\n" + string.Join(separator, "1", "", "3"));
                var book = new C1XLBook();
                book.Sheets[0].LoadCsv(path);

                var sheet = book.Sheets[0];
                Assert.Equal(separator, book.ListSeparator);
                Assert.Equal("b,c", sheet[0, 1].Value);
                Assert.Equal("d", sheet[0, 2].Value);
                Assert.Null(sheet[1, 1].Value);
                Assert.Equal("3", sheet[1, 2].Value);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task StreamRoundTripUsesUtf8ForUnicodeText()
        {
            var book = SampleBook();
            book.ListSeparator = ",";
            book.UseDefaultCsvEncoding = false;
            // This value contains the "," separator, so it must be quoted.
            book.Sheets[0][1, 1].Value = "日本語, テキスト";
            var saved = new MemoryStream();
            await book.Sheets[0].SaveCsvAsync(saved);
            byte[] bytes = saved.ToArray();
            // With UseDefaultCsvEncoding off, the output must start with the UTF-8 preamble.
            Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);

            var loaded = new C1XLBook();
            // No separator is set on this book, so "," has to be detected from the data.
            loaded.Load(new MemoryStream(bytes), FileFormat.Csv);

            Assert.Equal(",", loaded.ListSeparator);
            AssertSameText(book.Sheets[0], loaded.Sheets[0]);

            // The synchronous SaveCsv must also write the preamble, even when the first cell is
            // non-ASCII and row 1 is empty.
            var first = new C1XLBook();
            first.UseDefaultCsvEncoding = false;
            first.Sheets[0][0, 0].Value = "日本語";
            first.Sheets[0][2, 0].Value = "x";
            var firstSaved = new MemoryStream();
            first.Sheets[0].SaveCsv(firstSaved);
            Assert.Equal(Encoding.UTF8.GetPreamble(), firstSaved.ToArray()[..3]);
        }
    }
}
