/*
 * XLCell holds one worksheet cell's value and style, and reads and writes the cell records of the
 * binary workbook format. A cell stores its content in one field: either a plain value, or a
 * wrapper that adds a hyperlink name or a formula codec on top of a cached result. Value,
 * Hyperlink, Formula and FormulaData wrap and unwrap that field. Changing a formula first unshares
 * it across its shared range. On load, ReadRecord sends each record to the single-cell or
 * multi-cell reader, and both end in SetCell. On save, WriteCellRecords packs runs of blanks or
 * small integers and falls back to WriteCellDefault for a single cell.
 */
using System;
using System.Globalization;
using System.Text;
using GrapeCity.Documents.Drawing;
using GrapeCity.Documents.Imaging;

namespace C1.Excel
{
    /// <summary>
    /// Represents a cell in a XLSheet.
    /// </summary>
    public class XLCell : ICloneable
    {
        /// <summary>
        /// Explicit interface form, so callers holding an ICloneable get the same copy as the typed
        /// Clone.
        /// </summary>
        object ICloneable.Clone()
        {
        	return Clone();
        }
    
        /// <summary>
        /// Clones the current <see cref="XLCell"/>.
        /// </summary>
        /// <returns>A new <see cref="XLCell"/> object.</returns>
        public XLCell Clone()
        {
            // A null sheet clones the style with no book and drops any formula, because
            // CloneForSheet re-attaches formulas only when it is given a sheet.
            return CloneForSheet(null);
        }
        /// <summary>
        /// Copies a cell for a target sheet: a shallow member copy, then a deeper copy of the value
        /// and style, and the formula only when the target sheet has a workbook.
        /// </summary>
        internal XLCell CloneForSheet(XLSheet sheet)
        {
            // MemberwiseClone shares _val and _style with the source, so the steps below replace
            // the parts that must not be shared.
            XLCell c = (XLCell)MemberwiseClone();
            if (_val is ICloneable)
            {
                c._val = ((ICloneable)_val).Clone();
            }
            if (_style != null)
            {
                // The style is cloned against the target book (or none), so the copy does not
                // alias the source style object.
                c.Style = _style.CloneForBook(sheet != null ? sheet.Book : null);
            }
            
            // Goes through the FormulaData setter, which replaces the clone's stored object with
            // its plain Value; the formula then exists only if the block below re-attaches it.
            c.FormulaData = null;
            if (FormulaData != null && sheet != null && sheet.Workbook != null)
            {
                // The codec is cloned against the target sheet, so its references resolve there
                // and not on the source sheet.
                c.FormulaData = FormulaData.Clone(sheet);
                var book = sheet.Book;
                // The cloned codec is added to the book's formula cache unless the source codec is
                // already in that cache.
                if (book != null && !book.formulaCache.Contains(FormulaData))
                {
                    book.formulaCache.Add(c.FormulaData);
                }
            }
            return c;
        }

        /// <summary>
        /// Holds either the raw cell value or a wrapper object, an ISheetNamed or a FormulaCodec,
        /// whose own Value is the cell value. Every accessor below must check which of the two it
        /// holds.
        /// </summary>
        private object _val;
        /// <summary>
        /// Dates before this one are shifted by a day in ToDateTime and ToOADate. For example,
        /// serial 1.0 becomes the OLE date one day before the start of 1900, which is earlier than
        /// BASE_DATE, so one day is added and the result is the first day of 1900.
        /// </summary>
        private static DateTime BASE_DATE = new DateTime(1900, 3, 1);

        private XLStyle _style;
        /// <summary>
        /// Gets or sets an object representing the cell value.
        /// </summary>
        public object Value
        {
            // Callers never see the wrapper: when one is present, they get its inner value.
            get
            {
                ISheetNamed hl = _val as ISheetNamed;
                return hl == null ? _val : hl.Value;
            }
            // When a wrapper exists, the new value goes inside it, so the hyperlink name or
            // formula stays attached and only its cached result changes.
            set
            {
                ISheetNamed hl = _val as ISheetNamed;
                if (hl != null)
                {
                    if (_val is FormulaCodec)
                    {
                        // formula is being overridden: deference shared cells
                        UnshareFormula(FormulaData);
                    }
                    hl.Value = value;
                }
                else
                {
                    _val = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="XLStyle"/> used to format the cell.
        /// </summary>
        public XLStyle Style
        {
            // Plain reference assignment: the same XLStyle can be shared by many cells, and
            // changing it affects all of them.
            get
            {
                return _style;
            }
            set
            {
                _style = value;
            }
        }

        /// <summary>
        /// Gets or sets the hyperlink associated with the cell.
        /// </summary>
        public string Hyperlink
        {
            // Only a wrapped value carries a link, so a plain value yields null.
            get
            {
                ISheetNamed hl = _val as ISheetNamed;
                return hl == null ? null : hl.Name;
            }
            // Setting an empty link unwraps the cell back to its inner value. A non-empty link
            // either renames the existing wrapper or wraps the current value.
            set
            {
                ISheetNamed hl = _val as ISheetNamed;
                if (hl != null)
                {
                    // Removing the link keeps the value the wrapper held, so the cell keeps
                    // showing its content.
                    if (string.IsNullOrEmpty(value))
                    {
                        _val = hl.Value;
                    }
                    else
                    {
                        hl.Name = value;
                    }
                }
                else if (!string.IsNullOrEmpty(value))
                {
                    _val = new NamedProperty { Name = value, Value = _val != null ? _val : value };
                }
            }
        }

        /// <summary>
        /// Gets or sets the content of this cell as a formula (cell formulas must start with "=" character).
        /// Returns an empty string if the cell's value is not a formula.
        /// </summary>
        public string Formula
        {
            // A cell without a codec reports string.Empty rather than null.
            get { return FormulaData == null ? string.Empty : FormulaData.Formula; }
            // Leading '=' and space characters are stripped, so "= SUM(A1)" is stored as
            // "SUM(A1)". Text that becomes empty, such as "=", removes the formula and keeps the
            // current value.
            set 
            {
                // un-share our formula
                UnshareFormula(FormulaData);
                // set new value
                string f = value.TrimStart('=', ' ');
                // A new codec is not parsed here; WriteCellDefault compiles it later, when
                // IsParsed is false.
                FormulaData = string.IsNullOrEmpty(f) ? null : new FormulaCodec(f);
            }
        }

        /// <summary>
        /// The codec is the stored object itself, not a separate field, so setting it replaces
        /// _val.
        /// </summary>
        internal FormulaCodec FormulaData
        {
            get {
                // A cell without a formula, or with a hyperlink wrapper, yields null.
                return _val as FormulaCodec;
            }
            set
            {
                // Clearing keeps the cached result: Value unwraps the codec, and that result
                // becomes the plain stored value.
                if (value == null)
                {
                    // un-share our formula
                    _val = Value;
                    return;
                }
                // set new value
                value.Value = Value;
                _val = value;
            }
        }

        // make sure we don't leave any shared formulas in ranges we're about to overwrite.
        private void UnshareFormula(FormulaCodec sf)
        {
            // A negative SharedId marks a formula that is not shared, so there is nothing to
            // detach.
            if (sf == null || sf.SharedId < 0) 
                return;

            // Ranges[0] and Ranges[1] are the inclusive top-left and bottom-right corners. Every
            // other cell in that rectangle loses its formula but keeps its cached value, through
            // the FormulaData setter.
            if (sf.Shared != null)
            {
                // this is a range formula: we need to replace all cells in range but this one 
                // with the value or converted formula.
                CellReference[] rc = sf.Shared.Ranges;
                // A range from row 2 to row 4 and column 1 to column 1 visits three cells, and
                // skips this one.
                for (int r = rc[0].Row; r <= rc[1].Row; r++)
                {
                    for (int c = rc[0].Column; c <= rc[1].Column; c++)
                    {
                        // The sheet indexer is used, and the null check guards against an empty
                        // slot.
                        XLCell cell = sf.Sheet[r, c];
                        if (cell != null && cell != this)
                        {
                            // Setting null here goes through the setter, which turns the other
                            // cell's codec into its cached value.
                            cell.FormulaData = null;
                        }
                    }
                }
            }
            // remove this from pending shared formula fixups
            sf.Sheet.SharedFormulas.Remove(sf);
        }

        /// <summary>
        /// Sets the cell value and style.
        /// </summary>
        /// <param name="value">A new cell value.</param>
        /// <param name="style">A new cell style.</param>
        public void SetValue(object value, XLStyle style)
        {
            // strip apostrophe and set quote prefix flag
            if (style != null && value != null && value.ToString().StartsWith("'"))
            {
                // For example, "'007" is stored as "007" and QuotePrefix is set. The flag is
                // written on the style object that was passed in, so every cell sharing that style
                // is affected. Without a style the apostrophe is kept.
                value = value.ToString().Substring(1);
                // A value that does not start with an apostrophe leaves QuotePrefix untouched, so
                // a flag set earlier on the shared style remains.
                style.QuotePrefix = true;
            }

            // Value is assigned before Style. If the cell holds a formula, the Value setter
            // unshares that formula first.
            Value = value;
            Style = style;
        }

        /// <summary>
        /// Gets the <see cref="string"/> representation of this value.
        /// </summary>
        /// <remarks>
        /// The value returned by this property always has invariant formatting. 
        /// </remarks>
        public string Text
        {
            // Converts by type in a fixed order: text types through GetTextValue, errors by
            // message, null as empty, then dates, floating types and integral types with invariant
            // culture. Any other type gives an empty string.
            get
            {
                object val = Value;
                if (val is string || val is StringBuilder || val is Enum)
                {
                    // GetTextValue calls back into Text only for types that are not text, so the
                    // two never loop.
                    return GetTextValue();
                }
                Exception ex = val as Exception;
                if (ex != null)
                {
                    // Cell errors are stored as Exception objects, so their text is the error code
                    // string, such as "#DIV/0!".
                    return ex.Message;
                }
                if (val == null)
                {
                    return string.Empty;
                }
                if (val is DateTime)
                {
                    // The "d" format under the invariant culture gives a fixed short date that
                    // does not depend on the machine's locale.
                    return ((DateTime)val).ToString("d", CultureInfo.InvariantCulture);
                }
                if (val is double || val is float || val is decimal)
                {
                    // G15 cuts off noise digits: 0.1 + 0.2, stored as 0.30000000000000004, prints
                    // as "0.3".
                    return Convert.ToDouble(val).ToString("G15", CultureInfo.InvariantCulture);
                }
                if (val is bool || val is byte || val is sbyte || val is short || val is ushort || val is int || val is uint || val is long || val is ulong)
                {
                    return Convert.ToDouble(val).ToString(CultureInfo.InvariantCulture);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the text of the cell, keeping rich text as RTF.
        /// </summary>
        internal string PlainText 
        {
            get {
                // Same as the text path of Text, except that RTF content is returned as RTF when
                // it contains font entries.
                return GetTextValue(true);
            }
        }

        /// <summary>
        /// Sets the raw cell content.
        /// </summary>
        /// <param name="value"></param>
        internal void SetRawContent(object value)
        {
            // Stores the object as is. It skips the wrapper handling and the formula unsharing
            // that the Value setter performs.
            _val = value;
        }

        /// <summary>
        /// RTF is recognised only by the "{\rtf" prefix. The conversion uses a fresh, empty book,
        /// so it cannot reach the cell's own book styles.
        /// </summary>
        private string GetTextValue(bool keepRtf = false)
        {
            object val = Value;
            if (val is string || val is StringBuilder || val is Enum)
            {
                // StringBuilder and Enum values are turned into text through ToString, just as
                // strings are.
                string txt = val != null ? val.ToString() : string.Empty;
                if (txt.StartsWith("{\\rtf")) // convert rich text from RTF if necessary
                {
                    RtfConverter rt = new RtfConverter(new C1XLBook()) { Rtf = txt };
                    if (!keepRtf)
                        return rt.PlainText;
                    // With keepRtf, the RTF from the converter is returned only if it found fonts.
                    // Otherwise the original text is returned unchanged.
                    if (rt.FontIndexes.Count > 0) // return raw RTF
                        return rt.Rtf;
                }
                return txt;
            }
            // Values that are not text use the invariant rules of Text.
            return Text; // invariant formatting
        }

        /// <summary>
        /// Record types not listed here are ignored, and the reader is left where it was.
        /// </summary>
        internal static void ReadRecord(XLSheet sheet, BiffReader reader)
        {
            switch (reader.RecordType)
            {
                case WorksheetFunction.Formula:
                case WorksheetFunction.LabelSst:
                case WorksheetFunction.Blank:
                case WorksheetFunction.Number:
                case WorksheetFunction.Label:
                case WorksheetFunction.BoolErr:
                case WorksheetFunction.RK:
                    ReadSingleCell(sheet, reader);
                    break;
                case WorksheetFunction.MulRK:
                case WorksheetFunction.MulBlank:
                    ReadMultipleCells(sheet, reader);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Every single-cell record starts with a row, a column and a style index. The value bytes
        /// after them depend on the record type.
        /// </summary>
        private static void ReadSingleCell(XLSheet sheet, BiffReader reader)
        {
            C1XLBook book = sheet.Book;
            // The sheet indexer in SetCell addresses the cell with these values as zero-based
            // indexes.
            int row = reader.ReadUInt16();
            int col = reader.ReadUInt16();
            int xf = reader.ReadIndex();
            object val = null;
            FormulaCodec sf = null;

            switch (reader.RecordType)
            {
                case WorksheetFunction.Label:
                    val = reader.ReadString();
                    break;
                case WorksheetFunction.LabelSst:
                    int sst = reader.ReadInt32();
                    // An index outside the shared string table leaves the value null, so the cell
                    // is still created with its style.
                    if (sst > -1 && sst < book.sharedStrings.UniqueCount)
                    {
                        val = book.sharedStrings[sst];
                    }
                    break;
                case WorksheetFunction.Number:
                    val = reader.ReadDouble();
                    break;
                case WorksheetFunction.RK:
                    val = reader.ReadRk();
                    break;
                case WorksheetFunction.Formula:
                    // Result block layout: a type byte, one skipped byte, a value byte, three
                    // skipped bytes, then a two-byte marker. The eight bytes hold either a double
                    // or a typed result.
                    byte resultType = reader.ReadByte(); reader.ReadByte();
                    byte resultValue = reader.ReadByte();
                    reader.ReadBytes(3);
                    ushort more = reader.ReadUInt16();
                    // Any marker other than 0xffff means the eight bytes are an IEEE double, so
                    // the reader rewinds to the start of the block, just after the three 2-byte
                    // header fields, and rereads them as a number.
                    if (more != 0xffff)
                    {
                        reader.StreamPosition = 6;
                        val = reader.ReadDouble();
                    }
                    else
                    {
                        switch (resultType)
                        {
                            // Type 0 is a string result. Its text comes in a following String
                            // record, and the empty string stays only if that record is missing.
                            case 0:
                                val = string.Empty;
                                break;
                            case 1:
                                val = resultValue != 0;
                                break;
                            case 2:
                                // Types 1 and 2 use the value byte: as a boolean flag, or as an
                                // error code mapped by ToErrorException.
                                val = ToErrorException(resultValue);
                                break;
                            case 3:
                                val = null;
                                break;
                        }
                    }
                    // The codec reads the formula tokens from the rest of the record, which is why
                    // the result block must be consumed first.
                    sf = new FormulaCodec(sheet, reader);
                    if (sf.IsShared)
                    {
                        // Shared formulas keep their anchor cell. Fill-type ones are queued on the
                        // sheet so their shared ranges can be resolved after all cells are read.
                        sf.SourceRow = row;
                        sf.SourceCol = col;
                        if (sf.IsFill)
                            sheet.SharedFormulas.Add(sf);
                    }
                    else if (sf.IsTable)
                        sheet.TableFormulas.Add(sf);
                    // This test repeats the string condition because val may already hold a number
                    // from the branch above.
                    if (more == 0xffff && resultType == 0)
                    {
                        // string follows in the next record
                        reader.LoadNextRecord();
                        if (reader.RecordType == WorksheetFunction.String)
                        {
                            val = reader.ReadString();
                        }
                    }
                    break;
                case WorksheetFunction.BoolErr:
                    byte bits = reader.ReadByte();
                    // The second byte selects the meaning: 0 means the first byte is a boolean,
                    // anything else means it is an error code.
                    if (reader.ReadByte() == 0)
                    {
                        val = bits != 0;
                    }
                    else
                    {
                        val = ToErrorException(bits);
                    }
                    break;
                case WorksheetFunction.Blank:
                    // Blank cells still go through SetCell, so the style of a formatted empty cell
                    // is kept.
                    break;
                default:
                    // Types not listed create no cell at all.
                    return;
            }
            SetCell(sheet, row, col, xf, val, sf);
        }

        /// <summary>
        /// One record covers a run of adjacent cells in a row, starting at col. Each cell has its
        /// own style index, and MulRK cells also carry an RK number.
        /// </summary>
        private static void ReadMultipleCells(XLSheet sheet, BiffReader reader)
        {
            int row = reader.ReadUInt16();
            int col = reader.ReadUInt16();
            bool isBlank = false;
            double[] values = null;
            int count;
            ushort[] xfIndexes;
            switch (reader.RecordType)
            {
                case WorksheetFunction.MulBlank:
                    // The record has 6 bytes of fixed fields (row, first column, last column) plus
                    // 2 bytes per cell. A 12-byte MulBlank therefore holds 3 cells.
                    count = (reader.RecordLength - 6) / 2;
                    xfIndexes = new ushort[count];
                    for (int i = 0; i < count; i++)
                    {
                        xfIndexes[i] = reader.ReadIndex();
                    }
                    isBlank = true;
                    break;
                case WorksheetFunction.MulRK:
                    // Each MulRK cell takes 6 bytes, a 2-byte index and a 4-byte RK value, so a
                    // 24-byte record holds 3 cells.
                    count = (reader.RecordLength - 6) / 6;
                    xfIndexes = new ushort[count];
                    values = new double[count];
                    for (int i = 0; i < count; i++)
                    {
                        xfIndexes[i] = reader.ReadIndex();
                        values[i] = reader.ReadRk();
                    }
                    break;
                default:
                    return;
            }
            // Reads the last column field. The count already gives the run length, so the value is
            // not needed.
            reader.ReadInt16();
            object value = null;
            for (int j = 0; j < count; j++)
            {
                if (values != null)
                {
                    value = values[j];
                }
                // A blank cell with style index 0 carries nothing, so no cell is created for it.
                if (isBlank && value == null && xfIndexes[j] == 0)
                {
                    continue;
                }
                // The cells are placed from col onward, one per index: col, col+1, and so on.
                SetCell(sheet, row, col + j, xfIndexes[j], value, null);
            }
        }

        /// <summary>
        /// Shared path for every reader. It resolves the style, turns date-formatted numbers into
        /// DateTime, and fills or creates the cell.
        /// </summary>
        private static void SetCell(XLSheet sheet, int row, int col, int xf, object val, FormulaCodec sf)
        {
            C1XLBook book = sheet.Book;
            // A style index past the end of the style table leaves the cell unstyled, with no
            // error.
            var style = xf < book.styleTable.Count ? book.styleTable[xf] : null;
            var number = val as double?;
            // Only doubles are converted. Booleans, strings, errors and null pass through
            // unchanged.
            if (number != null && style != null && style.Format != null && style.IsDateFormat)
            {
                try
                {
                    // If the conversion throws, for instance on a serial outside the range
                    // DateTime accepts, the raw number is kept.
                    val = ToDateTime(number.Value, book.date1904);
                }
                catch
                {
                    // just in case our detection didn't work
                }
            }

            XLCell cell = sheet[row, col];
            // Value is set before FormulaData, so the FormulaData setter copies this value in as
            // the formula's cached result.
            cell.Value = val;
            cell.Style = style;

            // When KeepFormulas is off, setting null keeps only the cached result and drops the
            // formula.
            if (sf != null)
                cell.FormulaData = book.KeepFormulas ? sf : null;
        }

        /// <summary>
        /// Attempt to write RK or multiple cell blank
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="writer"></param>
        /// <param name="row"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        internal static int WriteCellRecords(XLSheet sheet, BiffWriter writer, int row, int col)
        {
            // Blank runs are tried first, then runs of RK integers, then a single cell. The
            // returned count tells the caller how many columns were written, so it can skip past
            // them.
            int blankCount = FindMulBlanks(sheet, row, col);
            // Runs of length 1 are not packed. A lone blank or RK cell goes through
            // WriteCellDefault.
            if (blankCount > 1)
            {
                writer.BeginRecord(WorksheetFunction.MulBlank);
                writer.WriteInt16((short)row);
                writer.WriteInt16((short)col);
                for (int i = 0; i < blankCount; i++)
                {
                    XLCell cmBlank = sheet.GetCell(row, col + i);
                    // Style index fallback: cell style, then row style, then column style. An
                    // index of 0 from AddStyle counts as unresolved.
                    int xf = cmBlank != null ? sheet.Book.AddStyle(cmBlank.Style) : 0;
                    if (xf == 0)
                    {
                        xf = sheet.Book.AddStyle(sheet.Rows[row].Style);
                    }
                    if (xf == 0)
                    {
                        xf = sheet.Book.AddStyle(sheet.Columns[col + i].Style);
                    }
                    writer.WriteUInt16((ushort)xf);
                }
                // Last column of the run. For col 3 and 3 blanks, this is 5.
                writer.WriteInt16((short)(col + blankCount - 1));
                writer.EndRecord();
                return blankCount;
            }
            int rkCount = FindRkCells(sheet, row, col);
            if (rkCount > 1)
            {
                writer.BeginRecord(WorksheetFunction.MulRK);
                writer.WriteInt16((short)row);
                writer.WriteInt16((short)col);
                for (int i = 0; i < rkCount; i++)
                {
                    // The cell is non-null here, because FindRkCells stops at the first missing
                    // cell.
                    XLCell cRK = sheet.GetCell(row, col + i);
                    int xf = cRK != null ? sheet.Book.AddStyle(cRK.Style) : 0;
                    if (xf == 0)
                    {
                        xf = sheet.Book.AddStyle(sheet.Rows[row].Style);
                    }
                    if (xf == 0)
                    {
                        xf = sheet.Book.AddStyle(sheet.Columns[col + i].Style);
                    }
                    writer.WriteUInt16((ushort)xf);
                    // isRkCell already checked that the value round-trips through the two-bit
                    // shift, so this encoding is exact. The low bits 2 mark an integer RK.
                    int rk = ((int)Convert.ToDouble(cRK.Value) << 2) | 2;
                    writer.WriteInt32(rk);
                }
                writer.WriteInt16((short)(col + rkCount - 1));
                writer.EndRecord();
                return rkCount;
            }
            WriteCellDefault(sheet, writer, row, col);
            return 1;
        }

        /// <summary>
        /// Counts consecutive cells from col whose stored object is null, or that do not exist. It
        /// returns 0 if the cell at col already holds something.
        /// </summary>
        private static int FindMulBlanks(XLSheet sheet, int row, int col)
        {
            int c;
            for (c = col; c < sheet.Columns.Count; c++)
            {
                XLCell cMB = sheet.GetCell(row, c);
                // The check is on _val rather than Value, so a cell holding any wrapper is never
                // counted as blank.
                if (cMB != null && cMB._val != null)
                {
                    break;
                }
            }
            return c - col;
        }

        /// <summary>
        /// Counts consecutive cells from col that hold RK-encodable numbers without a formula or a
        /// hyperlink. A missing cell ends the run.
        /// </summary>
        private static int FindRkCells(XLSheet sheet, int row, int col)
        {
            int c;
            for (c = col; c < sheet.Columns.Count; c++)
            {
                XLCell cRK = sheet.GetCell(row, c);
                // Cells with a hyperlink need their own Hyperlink record from WriteCellDefault, so
                // they are kept out of MulRK runs.
                if (cRK == null || !cRK.isRkCell || cRK.Hyperlink != null)
                {
                    break;
                }
            }
            return c - col;
        }

        /// <summary>
        /// True only for numeric values without a formula whose numeric value is an integer that
        /// fits the RK integer form.
        /// </summary>
        private bool isRkCell
        {
            get
            {
                if (this.FormulaData != null) return false;
                object val = this.Value;
                return (val is byte || val is sbyte || val is short || val is ushort || val is int || val is uint || val is long || val is ulong || val is float || val is double || val is decimal) && isRkValue(Convert.ToDouble(val));
            }
        }
        
        /// <summary>
        /// The value must survive a left shift by two and an arithmetic shift back. For example, 5
        /// becomes 22 and then 5 again, so it passes; -3 becomes -10 and then -3, so it passes. 5.5
        /// fails because the cast drops the fraction, and 2^30 fails because the shift overflows to
        /// 0.
        /// </summary>
        private static bool isRkValue(double d)
        {
            int num = (int)d << 2 | 2;
            return d == num >> 2;
        }

        /// <summary>
        /// Writes a full record for one cell, preceded by a Hyperlink record when the cell carries
        /// a link. Missing rows or cells write nothing.
        /// </summary>
        private static void WriteCellDefault(XLSheet sheet, BiffWriter writer, int row, int col)
        {
            XLRow rowObj = sheet.Rows[row];
            if (rowObj.cells == null || col >= rowObj.cells.Count) 
                return;
            XLCell cObj = rowObj.cells[col];
            if (cObj == null) 
                return;
            if (cObj.Hyperlink != null && cObj.Hyperlink.Length > 0)
            {
                // The link rectangle grows right while neighbouring cells carry the same link.
                // Each absorbed cell has its link cleared so it is not written a second time.
                int cLink = 1;
                for (int c = col + 1; c < sheet.Columns.Count; c++)
                {
                    if (!cObj.Hyperlink.Equals(sheet[row, c].Hyperlink)) break;
                    // Clearing a link unwraps the neighbour back to its inner value, so its
                    // content is still written normally.
                    sheet[row, c].Hyperlink = null;
                    cLink++;
                }
                int rLink = 1;
                // The rectangle grows down only when every cell across the full width of the
                // current row matches the link. A partial match stops the growth.
                for (int r = row + 1; r < sheet.Rows.Count; r++)
                {
                    int matches = 0;
                    for (int c = col; c < col + cLink; c++)
                    {
                        if (cObj.Hyperlink.Equals(sheet[r, c].Hyperlink))
                        {
                            matches++;
                        }
                    }
                    if (matches != cLink) break;
                    for (int c = col; c < col + cLink; c++)
                        sheet[r, c].Hyperlink = null;
                    rLink++;
                }
                // One record covers the rectangle from (row, col), spanning rLink rows and cLink
                // columns.
                var link = new HyperlinkRecord(row, col, rLink, cLink, cObj.Hyperlink);
                writer.BeginRecord(WorksheetFunction.Hyperlink);
                link.Write(writer);
                writer.EndRecord();
            }

            object val = cObj.Value;

            // Empty-looking values, and images or shapes (which are not written as cell values
            // here), are skipped entirely when there is no style or formula. With a style, they
            // fall through to a Blank record below.
            if ((val == null || val == DBNull.Value || val.Equals(string.Empty) || val is Image || val is GcBitmap || val is XLShape) && 
                cObj.Style == null && cObj.FormulaData == null)
            {
                return;
            }

            int xf = sheet.Book.AddStyle(cObj.Style);
            if (xf == 0)
            {
                xf = sheet.Book.AddStyle(sheet.Rows[row].Style);
            }
            if (xf == 0)
            {
                xf = sheet.Book.AddStyle(sheet.Columns[col].Style);
            }

            // If the formula tokens are null, this block does not return, and the cell is written
            // below using only its cached value.
            if (cObj.FormulaData != null)
            {
                if (cObj.FormulaData.Sheet == null)
                {
                    cObj.FormulaData.Sheet = sheet;
                }
                // Assigning the formula text to itself makes the codec compile it into tokens.
                if (!cObj.FormulaData.IsParsed)
                {
                    // re-assign the formula text so it gets compiled
                    try
                    {
                        cObj.FormulaData.Formula = cObj.FormulaData.Formula;
                    }
                    catch (Exception)
                    {
                        // A formula that fails to compile is removed, keeping the cached value,
                        // and the exception then propagates to the caller.
                        cObj.FormulaData = null;
                        throw;
                    }
                }
                byte[] tokens = cObj.FormulaData.TokenBytes;
                if (tokens != null)
                {
                    writer.BeginRecord(WorksheetFunction.Formula);
                    writer.WriteUInt16((ushort)row);
                    writer.WriteUInt16((ushort)col);
                    writer.WriteUInt16((ushort)xf);
                    // The 8-byte result block mirrors ReadSingleCell. Typed results end in 0xffff,
                    // while numbers and dates are written as a plain double.
                    if (val is string)
                    {
                        writer.WriteByte(0);
                        writer.WriteByte(0);
                        writer.WriteInt32(0);
                        writer.WriteUInt16(0xffff);
                    }
                    else if (val is bool)
                    {
                        bool b = (bool)val;
                        writer.WriteByte(1);
                        writer.WriteByte(0);
                        writer.WriteByte((byte)(b ? 1 : 0));
                        writer.WriteInt16(0);
                        writer.WriteByte(0);
                        writer.WriteUInt16(0xffff);
                    }
                    else
                    {
                        Exception fex = val as Exception;
                        if (fex != null)
                        {
                            writer.WriteByte(2);
                            writer.WriteByte(0);
                            writer.WriteByte(ToErrorCode(fex));
                            writer.WriteInt16(0);
                            writer.WriteByte(0);
                            writer.WriteUInt16(0xffff);
                        }
                        else if (val == null)
                        {
                            writer.WriteByte(3);
                            writer.WriteByte(0);
                            writer.WriteInt32(0);
                            writer.WriteUInt16(0xffff);
                        }
                        else if (val is DateTime)
                        {
                            writer.WriteDouble(ToOADate((DateTime)val));
                        }
                        else
                        {
                            writer.WriteDouble(Convert.ToDouble(val));
                        }
                    }
                    // Unless calculation is manual, the always-recalculate flag is added. Only the
                    // low 8 bits go into this record.
                    CellFlags cellFlags = cObj.FormulaData.Flags;
                    if (sheet.Book != null && sheet.Book.CalculationMode != CalculationMode.Manual)
                    {
                        cellFlags |= CellFlags.AlwaysRecalc;
                    }
                    ushort flags = (ushort)((int)cellFlags & 0xff);
                    writer.WriteUInt16(flags);
                    writer.WriteInt32(0);
                    writer.WriteBytes(tokens);
                    writer.EndRecord();

                    byte[] extra = cObj.FormulaData.ExtraData;
                    if (extra != null)
                    {
                        // Extra data from the codec follows as an Array record or a SharedFormula
                        // record, as the codec's IsArray flag chooses.
                        writer.BeginRecord(cObj.FormulaData.IsArray ? WorksheetFunction.Array : WorksheetFunction.SharedFormula);
                        writer.WriteBytes(extra);
                        writer.EndRecord();
                    }
                    else if (cObj.FormulaData.IsTable)
                    {
                        writer.BeginRecord(WorksheetFunction.Table);
                        CellReference[] ranges = cObj.FormulaData.Shared.Ranges;
                        writer.WriteUInt16((ushort)ranges[0].Row);
                        // A one-element range is written with the same row and column for both
                        // ends.
                        writer.WriteUInt16((ushort)(ranges.Length > 1 ? ranges[1].Row : ranges[0].Row));
                        writer.WriteByte((byte)ranges[0].Column);
                        writer.WriteByte((byte)(ranges.Length > 1 ? ranges[1].Column : ranges[0].Column));
                        // For the Table record, the flags bits above 16 are merged into the low
                        // flags already written.
                        flags |= (ushort)((int)cObj.FormulaData.Flags >> 16);
                        writer.WriteUInt16(flags);
                        writer.WriteUInt16((ushort)cObj.FormulaData.FirstInputRow);
                        writer.WriteUInt16((ushort)cObj.FormulaData.FirstInputColumn);
                        writer.WriteUInt16((ushort)cObj.FormulaData.SourceRow);
                        writer.WriteUInt16((ushort)cObj.FormulaData.SourceCol);
                        writer.EndRecord();
                    }

                    // A string result needs a following String record, because the result block
                    // above only marks the type.
                    if (val is string)
                    {
                        // cached text of the formula result
                        writer.BeginRecord(WorksheetFunction.String);
                        writer.WriteString((string)val);
                        writer.EndRecord();
                    }
                    return;
                }
            }

            // Reached for empty or non-cell values that carry a style, or a formula without
            // tokens. A Blank record keeps the formatting.
            if (val == null || val == DBNull.Value || val.Equals(string.Empty) || val is Image || val is GcBitmap || val is XLShape)
            {
                writer.BeginRecord(WorksheetFunction.Blank);
                writer.WriteUInt16((ushort)row);
                writer.WriteUInt16((ushort)col);
                writer.WriteUInt16((ushort)xf);
                writer.EndRecord();
                return;
            }
            string str = val as string;
            if (str != null)
            {
                // Strings already in the shared string table are written by index. Others are
                // written inline in a Label record.
                int sstIndex = sheet.Book.sharedStrings.FindIndex(str);
                if (sstIndex > -1)
                {
                    writer.BeginRecord(WorksheetFunction.LabelSst);
                    writer.WriteUInt16((ushort)row);
                    writer.WriteUInt16((ushort)col);
                    writer.WriteUInt16((ushort)xf);
                    writer.WriteInt32(sstIndex);
                }
                else
                {
                    writer.BeginRecord(WorksheetFunction.Label);
                    writer.WriteUInt16((ushort)row);
                    writer.WriteUInt16((ushort)col);
                    writer.WriteUInt16((ushort)xf);
                    writer.WriteString(str);
                }
                writer.EndRecord();
                return;
            }
            
            if (val is byte || val is sbyte || val is short || val is ushort || val is int || val is uint || val is long || val is ulong || val is float || val is double || val is decimal)
            {
                // A float within decimal range goes through decimal first, so the double is built
                // from decimal's form of the float, not from a direct widening.
                if (val is float && Math.Abs((float)val) < (float)decimal.MaxValue)
                {
                    val = Convert.ToDecimal(val);
                }
                double d = Convert.ToDouble(val);
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    // Non-finite numbers become error cells. NaN uses code 42, which
                    // ToErrorException reads back as "#N/A!", and infinity uses code 7, read back
                    // as "#DIV/0!".
                    int errorCode = double.IsNaN(d) ? 42 : 7;
                    writer.BeginRecord(WorksheetFunction.BoolErr);
                    writer.WriteUInt16((ushort)row);
                    writer.WriteUInt16((ushort)col);
                    writer.WriteUInt16((ushort)xf);
                    writer.WriteByte((byte)errorCode);
                    writer.WriteByte(1);
                    writer.EndRecord();
                    return;
                }
                else if (isRkValue(d))
                {
                    int rk = ((int)d << 2) | 2;
                    writer.BeginRecord(WorksheetFunction.RK);
                    writer.WriteUInt16((ushort)row);
                    writer.WriteUInt16((ushort)col);
                    writer.WriteUInt16((ushort)xf);
                    writer.WriteInt32(rk);
                    writer.EndRecord();
                    return;
                }
                else
                {
                    writer.BeginRecord(WorksheetFunction.Number);
                    writer.WriteUInt16((ushort)row);
                    writer.WriteUInt16((ushort)col);
                    writer.WriteUInt16((ushort)xf);
                    writer.WriteDouble(d);
                    writer.EndRecord();
                    return;
                }
            }
            if (val is bool)
            {
                bool b = (bool)val;
                writer.BeginRecord(WorksheetFunction.BoolErr);
                writer.WriteUInt16((ushort)row);
                writer.WriteUInt16((ushort)col);
                writer.WriteUInt16((ushort)xf);
                writer.WriteByte((byte)(b ? 1 : 0));
                writer.WriteByte(0);
                writer.EndRecord();
                return;
            }
            if (val is DateTime)
            {
                // Dates are stored as serial numbers. The cell style decides how they are shown.
                writer.BeginRecord(WorksheetFunction.Number);
                writer.WriteUInt16((ushort)row);
                writer.WriteUInt16((ushort)col);
                writer.WriteUInt16((ushort)xf);
                writer.WriteDouble(ToOADate((DateTime)val));
                writer.EndRecord();
                return;
            }

            Exception ex = val as Exception;
            if (ex != null)
            {
                writer.BeginRecord(WorksheetFunction.BoolErr);
                writer.WriteUInt16((ushort)row);
                writer.WriteUInt16((ushort)col);
                writer.WriteUInt16((ushort)xf);
                writer.WriteByte(ToErrorCode(ex));
                writer.WriteByte(1);
                writer.EndRecord();
                return;
            }
            XLStyle cellStyle = cObj.Style;
            // Other IFormattable values are written as text formatted with the style's format
            // string. Values of unknown type become an empty label.
            if (val is IFormattable && cellStyle != null && cellStyle.Format != null && cellStyle.Format.Length > 0)
                val = ((IFormattable)val).ToString(cellStyle.Format, CultureInfo.InvariantCulture);
            else
            {
                if(val is StringBuilder || val is Enum)
                    val = val.ToString();
                else
                    val = string.Empty;
            }
            writer.BeginRecord(WorksheetFunction.Label);
            writer.WriteUInt16((ushort)row);
            writer.WriteUInt16((ushort)col);
            writer.WriteUInt16((ushort)xf);
            writer.WriteString((string)val);
            writer.EndRecord();
        }

        /// <summary>
        /// Every code not listed, and 42, maps to "#N/A!". Messages made here are parsed again by
        /// ToErrorCode on save.
        /// </summary>
        internal static Exception ToErrorException(byte errorCode)
        {
            switch ((int)errorCode)
            {
                case 0:
                    return new Exception("#NULL!");
                case 7:
                    return new Exception("#DIV/0!");
                case 15:
                    return new Exception("#VALUE!");
                case 23:
                    return new Exception("#REF!");
                case 29:
                    return new Exception("#NAME?");
                case 36:
                    return new Exception("#NUM!");
                case 42:
                    return new Exception("#N/A!");
                default:
                    return new Exception("#N/A!");
            }
        }

        /// <summary>
        /// Matching is by substring in the order shown, with the first match winning. A message
        /// containing both "VALUE" and "NULL" yields 0, and an unrecognised message yields 42.
        /// </summary>
        internal static byte ToErrorCode(Exception ex)
        {
            string s = ex.Message.ToUpper();
            if (s.IndexOf("NULL") >= 0) return 0;
            if (s.IndexOf("DIV") >= 0) return 7;
            if (s.IndexOf("VALUE") >= 0) return 15;
            if (s.IndexOf("REF") >= 0) return 23;
            if (s.IndexOf("NAME") >= 0) return 29;
            if (s.IndexOf("NUM") >= 0) return 36;
            return 42; // default
        }

        /// <summary>
        /// In 1904 mode, serials that decode to year 1904 or later are shifted forward by four
        /// years and one day. Results before BASE_DATE are then moved one day later.
        /// </summary>
        internal static DateTime ToDateTime(double d, bool basedate1904)
        {
            DateTime dt = DateTime.FromOADate(d);
            if (basedate1904 && dt.Year >= 1904)
            {
                dt = dt.AddYears(4);
                dt = dt.AddDays(1.0);
            }
            if (dt < BASE_DATE)
            {
                dt = dt.AddDays(1.0);
            }
            return dt;
        }

        /// <summary>
        /// Inverse of the early-date shift in ToDateTime: dates before BASE_DATE lose one day.
        /// Serials of 1.0 or less are left as they are.
        /// </summary>
        internal static double ToOADate(DateTime dt)
        {
            double d = dt.ToOADate();
            if (dt < BASE_DATE && d > 1.0)
            {
                d -= 1.0;
            }
            return d;
        }
    }
}
