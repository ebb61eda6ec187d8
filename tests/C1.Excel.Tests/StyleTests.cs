using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace C1.Excel.Tests
{
    /// <summary>Styles, fonts, colours.</summary>
    public class StyleTests
    {
        public StyleTests()
        {
            TestLicense.Pass();
        }

        [Fact]
        public void StylesAreBuiltComparedClonedAndApplied()
        {
            var book = TestLicense.NewBook();
            var sheet = book.Sheets[0];
            var style = new XLStyle(book)
            {
                Font = new XLFont("Courier New", 12, true, false),
                ForeColor = Color.Blue,
                BackColor = Color.Yellow,
                AlignHorz = XLAlignHorz.Center,
                AlignVert = XLAlignVert.Top,
                WordWrap = true,
                Rotation = 45,
                Format = "0.00",
                Locked = false,
            };
            style.SetBorderStyle(XLLineStyle.Thin);
            style.SetBorderColor(Color.Red);
            style.BorderBottom = XLLineStyle.Double;
            sheet[0, 0].Style = style;
            sheet.Columns[1].Style = style;

            var clone = style.Clone();
            Assert.Equal(style, clone);
            Assert.NotSame(style, clone);
            Assert.Equal("Courier New", clone.Font.FontName);
            Assert.True(clone.Font.Bold);
            Assert.Equal(Color.Blue.ToArgb(), clone.ForeColor.ToArgb());
            Assert.Equal(XLPattern.Solid, clone.BackPattern);
            Assert.Equal(Color.Yellow, clone.BackColor);
            Assert.Equal(XLLineStyle.Thin, clone.BorderLeft);
            Assert.Equal(XLLineStyle.Double, clone.BorderBottom);
            Assert.Equal(Color.Red, clone.BorderColorTop);
            Assert.Equal(45, clone.Rotation);
            Assert.False(clone.Locked);

            clone.AlignHorz = XLAlignHorz.Right;
            Assert.NotEqual(style, clone);
            Assert.Equal(XLAlignHorz.Center, sheet[0, 0].Style.AlignHorz);
            Assert.Same(style, sheet.Columns[1].Style);
        }

        [Theory]
        [InlineData("Format")]
        [InlineData("Font")]
        [InlineData("ForeColor")]
        [InlineData("BackColor")]
        [InlineData("Pattern")]
        [InlineData("Border")]
        [InlineData("Indent")]
        [InlineData("Locked")]
        public void StylesDifferingInOnePropertyAreNotEqual(string property)
        {
            var book = TestLicense.NewBook();
            var a = new XLStyle(book);
            var b = new XLStyle(book);
            Assert.Equal(a, b);
            switch (property)
            {
                case "Format": b.Format = "0%"; break;
                case "Font": b.Font = new XLFont("Arial", 11); break;
                case "ForeColor": b.ForeColor = Color.Green; break;
                case "BackColor": b.BackColor = Color.Green; break;
                case "Pattern": b.BackPattern = XLPattern.Gray50; break;
                case "Border": b.BorderTop = XLLineStyle.Medium; break;
                case "Indent": b.Indent = 2; break;
                case "Locked": b.Locked = false; break;
            }
            Assert.NotEqual(a, b);
        }

        [Fact]
        public void EqualFontsAreOneKeyAndTheFontTableKeepsItsIndexes()
        {
            var bold = new XLFont("Arial", 10, true, false);
            Assert.Single(new HashSet<XLFont> { bold, new XLFont("Arial", 10, true, false) });

            var fonts = new XLFontCollection();
            var tahoma = new XLFont("Tahoma", 10);
            var verdana = new XLFont("Verdana", 10);
            fonts.Add(bold);
            fonts.Add(verdana);
            fonts.Insert(1, tahoma);
            Assert.Equal(2, fonts.IndexOfKey(verdana.Key));
            fonts.RemoveAt(0);
            Assert.Equal((0, 1), (fonts.IndexOfKey(tahoma.Key), fonts.IndexOfKey(verdana.Key)));
            fonts[0] = verdana;
            Assert.Same(verdana, fonts[fonts.IndexOfKey(verdana.Key)]);
            Assert.Equal(-1, fonts.IndexOfKey(tahoma.Key));
        }

        [Fact]
        public void MergedStyleTakesTheBaseDirection()
        {
            var book = TestLicense.NewBook();
            var rtl = new XLStyle(book) { Direction = XLReadingDirection.RightToLeft };
            Assert.Equal(XLReadingDirection.RightToLeft, rtl.Merge(new XLStyle(book)).Direction);
            Assert.False(new XLStyle(book).Merge(rtl).ShrinkToFit);
        }

        [Fact]
        public void DateFormatAndIndentAreKeptTogether()
        {
            var book = TestLicense.NewBook();
            var style = new XLStyle(book) { Format = "yyyy-mm-dd", Indent = 3 };
            book.Sheets[0][0, 0].SetValue(45351.0, style);

            Assert.Equal(3, style.Indent);
            Assert.Equal("2024-02-29", book.Sheets[0].GetFormattedText(0, 0));
        }

        [Fact]
        public void ForeColorWithoutAFontTakesTheDefaultFont()
        {
            var book = TestLicense.NewBook();
            var style = new XLStyle(book) { Font = null, ForeColor = Color.Red };
            Assert.Equal(Color.Red.ToArgb(), style.ForeColor.ToArgb());
            Assert.Equal("Arial", style.Font.FontName);
            Assert.NotEqual(Color.Red.ToArgb(), book.DefaultFont.Color.ToArgb());
        }

        [Fact]
        public void PatternKeepsBothColours()
        {
            var book = TestLicense.NewBook();
            var style = new XLStyle(book) { BackColor = Color.Red };
            style.BackPattern = XLPattern.Gray25;
            style.PatternColor = Color.Blue;
            Assert.Equal(Color.Red, style.BackColor);
            Assert.Equal(Color.Blue, style.PatternColor);
            style.BackColor = Color.Transparent;
            Assert.Equal(XLPattern.None, style.BackPattern);
        }

        [Fact]
        public void DefaultFontGivesTheCharacterWidth()
        {
            var book = TestLicense.NewBook();
            Assert.Equal("Arial", book.DefaultFont.FontName);
            int arial10 = book.TwipsPerChar;
            Assert.InRange(arial10, 90, 150);

            book.DefaultFont = new XLFont("Arial", 20);
            Assert.True(book.TwipsPerChar > arial10 * 3 / 2);
            Assert.Equal(20, new XLStyle(book).Font.FontSize);
        }

        [Theory]
        [InlineData(8, 0, 0, 0)]
        [InlineData(10, 255, 0, 0)]
        [InlineData(12, 0, 0, 255)]
        [InlineData(22, 198, 199, 198)]
        [InlineData(23, 132, 134, 132)]
        public void ColourIndexConvertsBothWays(int index, int r, int g, int b)
        {
            var color = XLStyle.ColorFromIndex(index);
            Assert.Equal((r, g, b), ((int)color.R, (int)color.G, (int)color.B));
            Assert.Equal(index, XLStyle.IndexFromColor(Color.FromArgb(r, g, b)));
        }

        [Fact]
        public void NearestColourIndexIsFound()
        {
            Assert.Equal(10, XLStyle.IndexFromColor(Color.FromArgb(250, 5, 5)));
            Assert.Equal(64, XLStyle.IndexFromColor(Color.Transparent));
            var white = XLStyle.ColorFromIndex(64);
            Assert.Equal(white, XLStyle.ParseColor(XLStyle.ToExcelColorName(white)));
        }

        [Fact]
        public void CustomPaletteIsUsedForColourIndexes()
        {
            var book = TestLicense.NewBook();
            var colors = new Color[56];
            for (int i = 0; i < colors.Length; i++)
                colors[i] = XLStyle.ColorFromIndex(i + 8);
            colors[2] = Color.FromArgb(255, 1, 2, 3);
            book.Palette = colors;

            Assert.Equal(64, book.Palette.Count);
            Assert.Equal(Color.FromArgb(255, 1, 2, 3), book.Palette[10]);
            book.Sheets[0].GridColor = Color.FromArgb(255, 1, 2, 3);
            Assert.Equal(Color.FromArgb(255, 1, 2, 3), book.Sheets[0].GridColor);

            var clone = book.Clone();
            clone.Palette = null;
            Assert.Equal(0, clone.Palette.Count);
            Assert.Equal(64, book.Palette.Count);

            book.Palette = book.Palette.Take(2).ToList();
            Assert.Equal(10, book.Palette.Count);
            var accent = XLStyle.defaultPalette[4];
            book.SetPaletteColor("accent1", "Office", Color.Red);
            Assert.Equal(Color.Red, book.GetPaletteColor("accent1", "Office"));
            Assert.Equal(accent, XLStyle.defaultPalette[4]);
        }

    }

    /// <summary>Units: SetDpi is process-wide, so this runs alone.</summary>
    [CollectionDefinition("Dpi", DisableParallelization = true)]
    public class DpiCollection
    {
    }

    [Collection("Dpi")]
    public class UnitTests
    {
        [Fact]
        public void UnitsFollowTheResolution()
        {
            try
            {
                C1XLBook.SetDpi(96, 96);
                Assert.Equal(1440, C1XLBook.PixelsToTwips(96));
                Assert.Equal(96, C1XLBook.TwipsToPixels(1440));
                C1XLBook.SetDpi(192, 192);
                Assert.Equal(720, C1XLBook.PixelsToTwips(96));
                Assert.Equal(192, C1XLBook.TwipsToPixels(1440));
            }
            finally
            {
                C1XLBook.SetDpi(96, 96);
            }
        }
    }
}
