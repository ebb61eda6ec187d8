using System;
using Xunit;

namespace C1.Excel.Tests
{
    public class WorkbookTests
    {
        [Fact]
        public void TwoSheetsHoldValuesOfEachKind()
        {
            var book = TestLicense.NewBook();
            var first = book.Sheets[0];
            var second = book.Sheets.Add("Data");
            first[0, 0].Value = "text";
            first[1, 0].Value = 12.5;
            first[2, 0].Value = true;
            second[3, 2].Value = new DateTime(2024, 2, 29);

            Assert.Equal(2, book.Sheets.Count);
            Assert.Same(second, book.Sheets["Data"]);
            Assert.Equal("text", first[0, 0].Value);
            Assert.Equal(12.5, first[1, 0].Value);
            Assert.Equal(true, first[2, 0].Value);
            Assert.Equal(new DateTime(2024, 2, 29), second[3, 2].Value);
            Assert.Null(first[5, 5].Value);
        }
    }
}
