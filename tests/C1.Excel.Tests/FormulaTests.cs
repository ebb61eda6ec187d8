using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace C1.Excel.Tests
{
    /// <summary>
    /// Formulas and named ranges: text to tokens to bytes and back, copying, moving, names.
    /// </summary>
    public class FormulaTests
    {
        public FormulaTests()
        {
            TestLicense.Pass();
        }

        // a book with Sheet1, Sheet2 and NamedRanges[0] = MyName (Sheet1!$A$1)
        static C1XLBook NewBook()
        {
            var book = TestLicense.NewBook();
            book.Sheets[0].Name = "Sheet1";
            book.Sheets.Add("Sheet2");
            book.NamedRanges.Add("MyName", book.Sheets[0], 0, 0);
            return book;
        }

        static string Hex(byte[] bytes)
        {
            // Gives bytes as spaced upper-case pairs, for example "11 00 25", the form the
            // expected hex strings use.
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        // text -> tokens -> bytes -> tokens -> text, and the bytes of the text compiled again
        [Theory]
        [InlineData("=SUM(A1:B2)*2", "SUM(A1:B2)*2", "11 00 25 00 00 01 00 00 C0 01 C0 42 01 04 00 1E 02 00 05")]
        [InlineData("MyName*2", "MyName*2", "09 00 43 01 00 00 00 1E 02 00 05")]
        [InlineData("#REF!", "#REF!", "02 00 1C 17")]
        [InlineData("1+2*3-4/2", "1+2*3-4/2", null)]
        [InlineData("-2^2%", "-2^2%", "09 00 1E 02 00 13 1E 02 00 14 07")]
        [InlineData("(1+2)*$C$3", "(1+2)*$C$3", null)]
        [InlineData("IF(A1>=0,\"a\"\"b\",B$1&\"\")", "IF(A1>=0,\"a\"\"b\",B$1&\"\")", null)]
        [InlineData("ROUND(1.5,0)+MOD(7,2)+TODAY()+NOW()+RAND()+TRUE()", "ROUND(1.5,0)+MOD(7,2)+TODAY()+NOW()+RAND()+TRUE()", null)]
        [InlineData("SUM(A:A,1:1,,TRUE)<>#N/A", "SUM(A:A,1:1,,TRUE)<>#N/A", null)]
        [InlineData("ERROR.TYPE(#DIV/0!)=2", "ERROR.TYPE(#DIV/0!)=2", null)]
        [InlineData("SUM(A1:C3 B2:B5)", "SUM(A1:C3 B2:B5)", null)]
        public void FormulaTextRoundTripsThroughTokensAndBytes(string text, string expected, string hex)
        {
            // The expected hex starts with two bytes that Decode is not given (Skip(2)). For
            // "=SUM(A1:B2)*2", "11 00" comes before the 17 bytes that follow. A leading "=" is not
            // printed back.
            var book = NewBook();
            var codec = new FormulaCodec(book) { Formula = text };
            byte[] bytes = codec.TokenBytes;
            if (hex != null)
                Assert.Equal(hex, Hex(bytes));
            Assert.Equal(expected, codec.Formula);

            var decoded = FormulaCodec.Decode(bytes.Skip(2).ToArray(), book);
            // Decode returns the tokens in reverse order of codec.Tokens, so they are compared
            // after Reverse(), by type name and Code.
            Assert.Equal(codec.Tokens.Select(t => t.GetType().Name + t.Code), decoded.Reverse().Select(t => t.GetType().Name + t.Code));
            Assert.Equal(expected, FormulaCodec.ConvertPtgTableToRString(decoded));
            // Compiling the printed text again must give exactly the same bytes.
            Assert.Equal(bytes, new FormulaCodec(book) { Formula = expected }.TokenBytes);
        }

        [Fact]
        public void SheetReferenceUsesTheExternSheetOfItsSheet()
        {
            var book = NewBook();
            var codec = new FormulaCodec(book) { Formula = "Sheet2!A1+1" };
            // The extern-sheet index depends on the book's table, so it is looked up here rather
            // than written into the expected hex.
            short xti = TripleIndex.GetOrAddIndex(book, 1);

            Assert.Equal("0B 00 5A " + Hex(BitConverter.GetBytes(xti)) + " 00 00 00 C0 1E 01 00 03", Hex(codec.TokenBytes));
            Assert.Equal("Sheet2!A1+1", codec.Formula);
            Assert.Same(book.Sheets[1], codec.Sheet);
        }

        // Excel writes a one-argument SUM as PtgAttrSum
        [Fact]
        public void AttrSumDecodesAsSum()
        {
            var book = NewBook();
            // Raw token bytes with no leading length pair, as Decode takes them.
            byte[] rgce = { 0x25, 0, 0, 1, 0, 0, 0xC0, 1, 0xC0, 0x19, 0x10, 0, 0, 0x1E, 2, 0, 0x05 };
            Assert.Equal("SUM(A1:B2)*2", FormulaCodec.ConvertPtgTableToRString(FormulaCodec.Decode(rgce, book)));
        }

        // array constants, unsigned integers, intersections, relative R1C1 and token trees print as they mean
        [Fact]
        public void ConstantsAndOperatorsPrintBack()
        {
            var book = NewBook();
            Assert.Equal("SUM({1,\"\";\"a\",#N/A})", new FormulaCodec(book) { Formula = "SUM({1,\"\";\"a\",#N/A})" }.Formula);

            Assert.Equal("40000+1", FormulaCodec.ConvertPtgTableToRString(FormulaCodec.Decode(new byte[] { 0x1E, 0x40, 0x9C, 0x1E, 1, 0, 0x03 }, book)));
            Assert.Equal("A1:C3 B2:B5", new IntersectOperator(book).Format(new[] { "A1:C3", "B2:B5" }));
            // Row 3 seen from row 1 is +2, and column 0 seen from column 1 is -1.
            Assert.Equal("R[2]C[-1]", new CellReference(3, 0).ToRelativeR1C1(1, 1));

            Assert.False(new IntToken(book, 1).IsOperator);
            Assert.Equal(1, new AttrToken(book, TokenDataType.sum, 0).OperandCount);
            var external = new FuncVarToken(book, "EXTERNAL", 3);
            ((ParsedToken)external).Children.AddRange(new ParsedToken[] { new IntToken(book, 2), new IntToken(book, 1), new NameToken(book, 1) });
            Assert.Equal("MyName(1,2)", external.Text);
        }

        [Theory]
        [InlineData("Nope!A1")]
        [InlineData("Unknown*2")]
        [InlineData("NOSUCHFUNC(1)")]
        [InlineData("ROUND(1)")]
        [InlineData("1+")]
        [InlineData("SUM(1")]
        [InlineData("\"open")]
        public void BadFormulaTextThrows(string text)
        {
            var book = NewBook();
            // The cases are: unknown sheet, unknown name, unknown function, too few arguments for
            // ROUND, a dangling operator, an unclosed parenthesis and an unclosed string.
            Assert.Throws<FormatException>(() => FormulaCodec.Parse(book, text, RefMode.DefaultOptions));
        }

        [Fact]
        public void CopyFormulaShiftsRelativeReferences()
        {
            var book = NewBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Formula = "=SUM(A2:B3)+$C$1+C$1+Sheet2!D4+MyName";

            // Copying from A1 to B3 moves relative parts by +2 rows and +1 column. $C$1 and names
            // stay, C$1 moves by column only, and the source cell is left unchanged.
            sheet.CopyFormula(0, 0, 2, 1);

            Assert.Equal("SUM(B4:C5)+$C$1+D$1+Sheet2!E6+MyName", sheet[2, 1].Formula);
            Assert.Equal("SUM(A2:B3)+$C$1+C$1+Sheet2!D4+MyName", sheet[0, 0].Formula);
        }

        [Fact]
        public void NameWithSeveralAreasHasOneMemFunc()
        {
            var book = NewBook();
            var ranges = XLNamedRange.ParseRefers(book, "Sheet1!$A$1:$B$2,Sheet1!$D$4");
            Assert.Equal(2, ranges.Length);

            var form = XLNamedRange.ToTokens(book, ranges);
            string xti = Hex(BitConverter.GetBytes(TripleIndex.GetOrAddIndex(book, 0)));
            // The size excludes the leading pair, which itself holds 22 ("16 00").
            Assert.Equal(22, FormulaCodec.GetSize(form));
            Assert.Equal("16 00 29 13 00 3B " + xti + " 00 00 01 00 00 00 01 00 3A " + xti + " 03 00 03 00 10",
                Hex(FormulaCodec.GetBytes(form)));
            Assert.Equal("Sheet1!$A$1:$B$2,Sheet1!$D$4", FormulaCodec.ConvertPtgTableToRString(form));

            form = XLNamedRange.ToTokens(book, XLNamedRange.ParseRefers(book, "Sheet1!$A$1:$B$2,Sheet1!$D$4,Sheet2!$E$5"));
            Assert.Single(form, t => t is MemFuncToken);
            // The MemFunc token is last because tokens are stored in reverse. Its own 3 bytes are
            // not counted: 22 - 3 = 19 (0x13) in the case above.
            Assert.Equal(FormulaCodec.GetSize(form) - 3, ((MemFuncToken)form.Last()).ExpressionLength);

            form = XLNamedRange.ToTokens(book, XLNamedRange.ParseRefers(book, "OFFSET(Sheet1!$A$1,1,2,3,4)"));
            Assert.Equal("OFFSET(Sheet1!$A$1,1,2,3,4)", FormulaCodec.ConvertPtgTableToRString(form));
        }

        [Fact]
        public void NamedRangesAreAddedFoundAndRemoved()
        {
            var book = NewBook();
            var sheet = book.Sheets[0];
            var area = book.NamedRanges.Add("Area", sheet, 1, 1, 3, 2);
            book.NamedRanges.Add("Both", new[] { new XLCellRange(sheet, 0, 0, 0, 0), new XLCellRange(book.Sheets[1], 4, 5, 2, 2) });

            // Lookup ignores case. MyName is at 0, so Area is at 1.
            Assert.Equal(1, book.NamedRanges.IndexOf("area"));
            Assert.Equal("Sheet1!$B$2:$C$4", area.Refers);
            Assert.Equal("Sheet1!$A$1,Sheet2!$C$5:$C$6", book.NamedRanges["Both"].Refers);
            Assert.Equal(2, book.NamedRanges["Both"].CellRanges.Count);

            book.NamedRanges.Remove("Area");
            Assert.Equal(-1, book.NamedRanges.IndexOf("Area"));
            // Removing Area moves Both down from 2 to 1.
            Assert.Equal(1, book.NamedRanges.IndexOf("Both"));

            // a name of the book is unique even when a sheet's name of the same text comes first
            book.NamedRanges.Add("Dup", sheet, 0, 0).SheetIndex = 1;
            book.NamedRanges.Add("Dup", sheet, 1, 1);
            Assert.Throws<ArgumentException>(() => book.NamedRanges.Add("Dup", sheet, 2, 2));
            Assert.Throws<ArgumentException>(() => book.NamedRanges.Add(book.NamedRanges["MyName"].Clone()));

            // a hidden name with no formula is written with an empty one
            var hidden = new XLNamedRange(book, "_xlfn.X", new Stack<ParsedToken>()) { Flags = OptionFlags.Hidden };
            book.NamedRanges.Add(hidden);
            // Writing must not throw for a name whose token stack is empty.
            hidden.WriteTo(new BiffWriter(new System.IO.MemoryStream()));

            sheet.SetRangeToRepeat(0, 1, 2, 3);
            Assert.True(sheet.GetRangeToRepeat(out int rowFrom, out int rowTo, out int colFrom, out int colTo));
            // The out arguments come back in the order rowFrom, rowTo, colFrom, colTo.
            Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { rowFrom, rowTo, colFrom, colTo });
        }

        // FORMULA A2 + the anchor's own record + FORMULA A3; the reader loads the next FORMULA as the sheet loader does
        static Func<int, FormulaCodec> FormulaReader(XLSheet sheet, byte[] formula, ushort anchorType, byte[] anchorData)
        {
            var stream = new System.IO.MemoryStream();
            void Record(ushort type, byte[] data)
            {
                // Each record is a 2-byte type, a 2-byte length and then the data.
                stream.Write(BitConverter.GetBytes(type));
                stream.Write(BitConverter.GetBytes((ushort)data.Length));
                stream.Write(data);
            }
            byte[] Formula(int row) => new byte[] { (byte)row, 0, 0, 0, 0, 0 }.Concat(formula).ToArray();
            Record(0x0006, Formula(1));
            Record(anchorType, anchorData);
            Record(0x0006, Formula(2));
            Record(0x000A, new byte[0]);
            stream.Position = 0;
            var reader = new BiffReader(stream);
            // Each call reads the next record. The first call must also consume the anchor's
            // record that follows it, or the second call would not reach the A3 FORMULA.
            return row =>
            {
                reader.LoadNextRecord();
                reader.StreamPosition = 14;
                var codec = new FormulaCodec(sheet, reader) { SourceRow = row, SourceCol = 0 };
                // Shared and table anchors are registered on the sheet the same way the sheet
                // loader does it, so members can find them.
                if (codec.IsFill)
                    sheet.SharedFormulas.Add(codec);
                if (codec.IsTable)
                    sheet.TableFormulas.Add(codec);
                return codec;
            };
        }

        // FORMULA A2 + SHRFMLA A2:A4 (RefN row -1 times 2) + FORMULA A3, as Excel writes a filled-down formula
        [Fact]
        public void SharedFormulaMembersRelocateTheDefinition()
        {
            var book = NewBook();
            var sheet = book.Sheets[0];
            byte[] exp = { 0x05, 0x00, 0x01, 0x01, 0x00, 0x00, 0x00 };
            byte[] shared = { 1, 0, 3, 0, 0, 0, 0, 3, 0x09, 0x00, 0x4C, 0xFF, 0xFF, 0x00, 0xC0, 0x1E, 0x02, 0x00, 0x05 };
            var read = FormulaReader(sheet, new byte[8].Concat(new byte[] { 8, 0, 0, 0, 0, 0 }).Concat(exp).ToArray(), 0x04BC, shared);
            var anchor = read(1);
            var member = read(2);

            Assert.True(anchor.IsShared && anchor.IsFill && member.IsShared && !member.IsFill);
            // The definition refers one row up, so the anchor in A2 shows A1*2 and the member in
            // A3 shows A2*2.
            Assert.Equal("A1*2", anchor.Formula);
            Assert.Equal("A2*2", member.Formula);
            Assert.True(member.UsesDefinition(anchor));
            Assert.Equal(shared, anchor.ExtraData);
            // Only the anchor keeps the shared record; the member keeps just its own token bytes.
            Assert.Null(member.ExtraData);
            Assert.Equal(exp, member.TokenBytes);

            // a row inserted above moves the cells; the offsets of the definition stay
            sheet[5, 5].Value = 1.0;
            sheet[1, 0].FormulaData = anchor;
            sheet[2, 0].FormulaData = member;
            // Inserting row 0 moves both cells and the references down one row, and the shared
            // range starts at row 2 instead of 1.
            sheet.Rows.Insert(0);
            Assert.Equal(("A2*2", "A3*2"), (anchor.Formula, member.Formula));
            Assert.Equal(2, anchor.Shared.Ranges[0].Row);
        }

        // FORMULA A2 + TABLE A2:A3 (input B1) + FORMULA A3, and a copy of the first cell's formula on the sheet
        [Fact]
        public void TableMembersFindTheirTable()
        {
            var book = NewBook();
            var sheet = book.Sheets[0];
            var read = FormulaReader(sheet, new byte[14].Concat(new byte[] { 5, 0, 0x02, 1, 0, 0, 0 }).ToArray(),
                0x0236, new byte[] { 1, 0, 2, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0 });
            var anchor = read(1);
            anchor.Clone(sheet);
            // Even with a clone of the anchor registered on the sheet, the member must print the
            // same TABLE formula as the anchor.
            var member = read(2);

            Assert.Equal(2, sheet.TableFormulas.Count);
            Assert.Equal("TABLE(,B1)", anchor.Formula);
            Assert.Equal("TABLE(,B1)", member.Formula);
        }

        [Fact]
        public void InsertedRowsAndColumnsMoveFormulas()
        {
            var book = NewBook();
            var sheet = book.Sheets[0];
            sheet[0, 0].Formula = "SUM(B2:B3)*MyName";
            sheet[3, 3].Value = 1.0;
            sheet.Rows.Insert(1);
            sheet.Columns.Insert(0);
            // After inserting row 1 and column 0, A1 moves to B1, and B2:B3 moves one row and one
            // column to C3:C4.
            Assert.Equal("SUM(C3:C4)*MyName", sheet[0, 1].Formula);
        }
    }
}
