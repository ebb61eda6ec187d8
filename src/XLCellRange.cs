using System.Collections.Generic;
using System.Linq;
using System.Text;
using GrapeCity.Documents.Imaging;
using System;
using System.Runtime.InteropServices;
using System.Globalization;

namespace C1.Excel
{
	/// <summary>
	/// Represents a rectangular cell reference.
	/// </summary>
	/// <remarks>
	/// <para>References can be either absolute or relative. If references are set to relative 
	/// and cell formulas are copied to a new location, the
	/// references within the formulas are changed to reflect the new location.</para>
	/// <para>References are relative by default, but XLCellRange has the possibility of a fine-grained
	/// configuration, with each border separately (columns or rows). When this class is constructed
	/// from a string which has form such as "A1", all coordinates are relative. Sheet name can be provided
	/// too; in this case it will be set to -1. There are also constructors with a set of reference
	/// type parameters that allow to specify types of the references to each border.</para>
	/// <para>Rows and columns are zero-indexed until converted into string. So, adding 1 to A1 does not
	/// produce B2, but B1.</para>
	/// </remarks>
	public class XLCellRange : ICloneable
	{
		private C1XLBook _book;
		private XLReferenceType _rowFromRef;
		private XLReferenceType _colFromRef;
		private XLReferenceType _rowToRef;
		private XLReferenceType _colToRef;
		private int _sheetFrom;
		private int _sheetTo;
		private int _rowFrom;
		private int _colFrom;
		private int _rowTo;
		private int _colTo;
		private XLRangeType _rangeType;
		private int[] _offsetArgs;

		/// <summary>
		/// Creates an instance of XLCellRange class. All the reference points are set to -1 and all 
		/// reference types are set to XLReferenceType.Relative by default.
		/// </summary>
		public XLCellRange()
		{
			_colFromRef = XLReferenceType.Relative;
			_colToRef = XLReferenceType.Relative;
			_rowFromRef = XLReferenceType.Relative;
			_rowToRef = XLReferenceType.Relative;
			_sheetFrom = -1;
			_sheetTo = -1;
			_rowFrom = 0;
			_rowTo = -1;
			_colFrom = 0;
			_colTo = -1;
		}

		/// <summary>
		/// Creates an instance of XLCellRange class and initialized it with absolute <paramref name="rowFrom"/>, 
		/// <paramref name="rowTo"/>, <paramref name="colFrom"/> and <paramref name="colTo"/> coordinates.
		/// </summary>
		/// <param name="rowFrom">Initial row to reference.</param>
		/// <param name="rowTo">Final row to reference.</param>
		/// <param name="colFrom">Initial column to reference.</param>
		/// <param name="colTo">Final column to reference.</param>
		/// <remarks>
		/// <para>If <paramref name="rowFrom"/> is greater than <paramref name="rowTo"/> the values in <paramref name="rowFrom"/> 
		/// and <paramref name="rowTo"/> are swapped. Similarly when the value specified for <paramref name="colFrom"/> 
		/// is greater than the corresponding value in <paramref name="colTo"/>, the two values are swapped to ensure 
		/// that the left column is specified before the right.</para>
		/// <para>The constructor sets the sheet reference to -1.</para>
		/// </remarks>
		public XLCellRange(int rowFrom, int rowTo, int colFrom, int colTo)
			: this(0, -1, rowFrom, rowTo, colFrom, colTo, XLReferenceType.Relative, XLReferenceType.Relative, XLReferenceType.Relative, XLReferenceType.Relative)
		{
		}

		/// <summary>
		/// Creates an instance of XLCellRange class and initialized it with absolute <paramref name="rowFrom"/>, <paramref name="rowTo"/>, <paramref name="colFrom"/> and <paramref name="colTo"/> coordinates.
		/// </summary>
		/// <param name="sheet">The sheet the reference is related to.</param>
		/// <param name="rowFrom">Initial row to reference.</param>
		/// <param name="rowTo">Final row to reference.</param>
		/// <param name="colFrom">Initial column to reference.</param>
		/// <param name="colTo">Final column to reference.</param>
		/// <remarks>
		/// <para>If <paramref name="rowFrom"/> is greater than <paramref name="rowTo"/> the values in <paramref name="rowFrom"/> 
		/// and <paramref name="rowTo"/> are swapped. Similarly when the value specified for <paramref name="colFrom"/> 
		/// is greater than the corresponding value in <paramref name="colTo"/>, the two values are swapped to ensure 
		/// that the left column is specified before the right.</para>
		/// </remarks>
		public XLCellRange(XLSheet sheet, int rowFrom, int rowTo, int colFrom, int colTo)
			: this(sheet, rowFrom, rowTo, colFrom, colTo,
				XLReferenceType.Relative, XLReferenceType.Relative,
				XLReferenceType.Relative, XLReferenceType.Relative)
		{
		}

		/// <summary>
		/// Creates an instance of XLCellRange class and initialized it with absolute <paramref name="rowFrom"/>, 
		/// <paramref name="rowTo"/>, <paramref name="colFrom"/> and <paramref name="colTo"/> coordinates and 
		/// with an exactly defined reference types.
		/// </summary>
		/// <param name="sheet">The sheet the reference is related to.</param>
		/// <param name="rowFrom">Initial row to reference.</param>
		/// <param name="rowTo">Final row to reference.</param>
		/// <param name="colFrom">Initial column to reference.</param>
		/// <param name="colTo">Final column to reference.</param>
		/// <param name="rowFromRef">Initial row type.</param>
		/// <param name="rowToRef">Final row type.</param>
		/// <param name="colFromRef">Initial column type.</param>
		/// <param name="colToRef">Final column type.</param>
		/// <remarks>
		/// <para>If <paramref name="rowFrom"/> is greater than <paramref name="rowTo"/> the values in <paramref name="rowFrom"/> 
		/// and <paramref name="rowTo"/> are swapped. Similarly when the value specified for <paramref name="colFrom"/> 
		/// is greater than the corresponding value in <paramref name="colTo"/>, the two values are swapped to ensure 
		/// that the left column is specified before the right.</para>
		/// </remarks>
		public XLCellRange(XLSheet sheet, int rowFrom, int rowTo, int colFrom, int colTo,
			XLReferenceType rowFromRef, XLReferenceType rowToRef,
			XLReferenceType colFromRef, XLReferenceType colToRef)
			: this(0, -1, rowFrom, rowTo, colFrom, colTo,
				rowFromRef, rowToRef, colFromRef, colToRef)
		{
			// After the chained constructor, the sheet indices are replaced by this sheet's
			// position. A sheet without a book gets index 0 and no size checks. The checks run
			// after Normalize, so they test the larger, swapped value.
			if (sheet != null)
			{
				if (sheet.Book != null)
				{
					_book = sheet.Book;
					_sheetFrom = _sheetTo = _book.Sheets.IndexOf(sheet);
					if (_rowTo >= _book.MaxRows)
						throw new ArgumentException(string.Format(ExceptionMessages.MaxRowsExceeded, _book.MaxRows - 1));
					if (_colTo >= _book.MaxColumns)
						throw new ArgumentException(string.Format(ExceptionMessages.MaxColumnsExceeded, _book.MaxColumns - 1));
				}
				else
					_sheetFrom = _sheetTo = 0;
			}
		}

		/// <summary>
		/// Creates instance of XLCellRange class which refers to a rectangle defined by 
		/// <paramref name="row"/>, <paramref name="col"/> for cell and <paramref name="rowRef"/>, 
		/// <paramref name="colRef"/> for referencing type.
		/// </summary>
		/// <param name="ws">Worksheet which is used in reference.</param>
		/// <param name="row">Single row zero-indexed number.</param>
		/// <param name="col">Single column zero-indexed number.</param>
		/// <param name="rowRef">Row reference type.</param>
		/// <param name="colRef">Column reference type.</param>
		public XLCellRange(XLSheet ws, int row, int col, XLReferenceType rowRef, XLReferenceType colRef)
			: this(ws, row, row, col, col, rowRef, rowRef, colRef, colRef)
		{
		}

		/// <summary>
		/// Creates an instance of XLCellRange class and initialized it with absolute <paramref name="rowFrom"/>, 
		/// <paramref name="rowTo"/>, <paramref name="colFrom"/> and <paramref name="colTo"/> coordinates and 
		/// with an exactly defined reference types.
		/// </summary>
		/// <param name="sheetFrom">The first sheet the reference is related to.</param>
		/// <param name="sheetTo">The last sheet the reference is related to.</param>
		/// <param name="rowFrom">Initial row to reference.</param>
		/// <param name="rowTo">Final row to reference.</param>
		/// <param name="colFrom">Initial column to reference.</param>
		/// <param name="colTo">Final column to reference.</param>
		/// <param name="rowFromRef">Initial row type.</param>
		/// <param name="rowToRef">Final row type.</param>
		/// <param name="colFromRef">Initial column type.</param>
		/// <param name="colToRef">Final column type.</param>
		/// <remarks>
		/// <para>If <paramref name="rowFrom"/> is greater than <paramref name="rowTo"/> the values in <paramref name="rowFrom"/> 
		/// and <paramref name="rowTo"/> are swapped. Similarly when the value specified for <paramref name="colFrom"/> 
		/// is greater than the corresponding value in <paramref name="colTo"/>, the two values are swapped to ensure 
		/// that the left column is specified before the right.</para>
		/// </remarks>
		public XLCellRange(
			int sheetFrom, int sheetTo,
			int rowFrom, int rowTo,
			int colFrom, int colTo,
			XLReferenceType rowFromRef, XLReferenceType rowToRef,
			XLReferenceType colFromRef, XLReferenceType colToRef)
		{
			// Rejected only when both are negative. A single negative start is accepted and
			// replaced by Normalize.
			if (rowFrom < 0 && colFrom < 0)
				throw new ArgumentException(ExceptionMessages.NegativeCellRangeIndex);
			// Sheet indices must fit in a short.
			if (sheetFrom > short.MaxValue || sheetTo > short.MaxValue)
				throw new ArgumentException(ExceptionMessages.MaxSheetsExceeded);

			_rowFromRef = rowFromRef;
			_colFromRef = colFromRef;
			_rowToRef = rowToRef;
			_colToRef = colToRef;

			_sheetFrom = sheetFrom;
			_sheetTo = sheetTo;
			_rowFrom = rowFrom;
			_rowTo = rowTo;
			_colFrom = colFrom;
			_colTo = colTo;

			Normalize();
		}

		/// <summary>
		/// Creates an instance of XLCellRange class with absolute references to the rectangle 
		/// <paramref name="rowFrom"/>, <paramref name="colFrom"/> - <paramref name="rowTo"/>, <paramref name="colTo"/>
		/// on the sheets <paramref name="sheetFrom"/> to <paramref name="sheetTo"/>.
		/// </summary>
		/// <param name="sheetFrom">The index of the first sheet the reference is related to.</param>
		/// <param name="sheetTo">The index of the last sheet the reference is related to.</param>
		/// <param name="rowFrom">Initial row to reference.</param>
		/// <param name="rowTo">Final row to reference.</param>
		/// <param name="colFrom">Initial column to reference.</param>
		/// <param name="colTo">Final column to reference.</param>
		internal XLCellRange(int sheetFrom, int sheetTo, int rowFrom, int rowTo, int colFrom, int colTo)
			: this(sheetFrom, sheetTo, rowFrom, rowTo, colFrom, colTo,
				XLReferenceType.Absolute, XLReferenceType.Absolute,
				XLReferenceType.Absolute, XLReferenceType.Absolute)
		{
		}

		/// <summary>
		/// Creates an instance of XLCellRange class and initializes it with a certain sheet and a string 
		/// that contains a range reference in A1 mode.
		/// </summary>
		/// <param name="sheet">The sheet containing the reference string.</param>
		/// <param name="reference">A string in A1 mode the XLCellRange object to represent.</param>
		/// <remarks>
		/// <para>String does not need to specify the sheet reference, but if it is present sheet will be 
		/// set to -1.</para>
		/// </remarks>
		public XLCellRange(XLSheet sheet, string reference)
			: this(sheet.Book, reference.IndexOf('!') != -1 ? reference : $"{sheet.Name}!{reference}")
		{
		}

		/// <summary>
		/// Creates an instance of XLCellRange class and initializes it with a string 
		/// that contains a range reference in A1 mode.
		/// </summary>
		/// <param name="book">The <see cref="C1XLBook"/> containing the reference string.</param>
		/// <param name="reference">A string in A1 mode the XLCellRange object to represent.</param>
		/// <remarks>
		/// <para>String must specify the sheet reference.</para>
		/// <para>Also supports references with defined name of cell or cell range.</para>
		/// </remarks>
		public XLCellRange(C1XLBook book, string reference)
			: this()
		{
			_book = book;

			string coords = reference.Trim();

			string cr;
			// The wrappers are recognised only as exact, case-sensitive prefixes, and only when
			// the text also ends with ')'.
			var indirect = "INDIRECT(";
			var offset = "OFFSET(";

			if (coords.StartsWith(indirect) && coords.EndsWith(")"))
			{
				coords = coords.Substring(indirect.Length, coords.Length - indirect.Length - 1);
				_rangeType = XLRangeType.Indirect;
			}
			else if (coords.StartsWith(offset) && coords.EndsWith(")"))
			{
				coords = coords.Substring(offset.Length, coords.Length - offset.Length - 1);
				_rangeType = XLRangeType.Offset;

				var args = new List<int>();

				// The first comma-separated part is the reference; the rest are integer arguments.
				// An argument that does not parse as an int is dropped, so it will not appear in
				// ToString.
				var offsetParts = coords.Split(new[] { ',' });
				for (int i = 1; i < offsetParts.Length; i++)
				{
					int result;
					if (int.TryParse(offsetParts[i], out result))
					{
						args.Add(result);
					}
				}
				_offsetArgs = args.ToArray();
				coords = offsetParts[0];
			}

			// The reference part is whatever follows the last '!'. Everything before it is the
			// sheet part, so a quoted sheet name containing '!' still splits correctly. Example:
			// "'A!B'!C3" gives "C3" and "'A!B'".
			var arrangements = coords.Split(new[] { '!' });
			if (arrangements.Length == 1)
			{
				cr = arrangements[0];
			}
			else
			{
				cr = arrangements[arrangements.Length - 1];
				var sheetrefs = coords.Substring(0, coords.Length - cr.Length - 1).Split(new[] { ':' });
				if (sheetrefs.Length == 1)
				{
					_sheetTo = _sheetFrom = book.Sheets.IndexOf(sheetrefs[0].Trim('\''));
				}
				else
				{
					_sheetFrom = book.Sheets.IndexOf(sheetrefs[0].Trim('\''));
					// This goes through the SheetTo setter, so Normalize runs while rows and
					// columns still hold the defaults (0, -1). That leaves them unchanged, and the
					// assignments below replace them anyway.
					SheetTo = book.Sheets.IndexOf(sheetrefs[1].Trim('\''));
				}
			}

			var parts = cr.Trim().Split(new[] { ':' });
			if (parts.Length == 1)
			{
				// A defined name is tried before the text is parsed as a cell address. A name
				// equal to an address's text therefore takes precedence.
				XLCellRange named = GetNamedReference(parts);

				if (named != null)
				{
					// Copies the sheet indices of the named range as well, replacing any parsed
					// from a sheet prefix above.
					SetValues(named);
				}
				else
				{
					var coord = new CellReference(parts[0].Trim(), book.ReferenceMode);
					_colToRef = _colFromRef = coord.ColumnType;
					_rowToRef = _rowFromRef = coord.RowType;
					_colTo = _colFrom = coord.Column;
					_rowTo = _rowFrom = coord.Row;
				}
				// Returns before Normalize. A single cell needs no reordering, and a named range
				// is taken with its bounds as stored.
				return;
			}
			else
			{
				XLCellRange named = GetNamedReference(new[] { parts[0] });
				if (named != null)
				{
					SetValues(named);
				}
				else
				{
					var coord = new CellReference(parts[0].Trim(), book.ReferenceMode);
					_colToRef = _colFromRef = coord.ColumnType;
					_rowToRef = _rowFromRef = coord.RowType;
					_colTo = _colFrom = coord.Column;
					_rowTo = _rowFrom = coord.Row;
				}
				// When the second part is a name, the bounds grow to cover it instead of replacing
				// the To border. The To border's reference types then stay those of the first
				// part.
				named = GetNamedReference(new[] { parts[1] });
				if (named != null)
				{
					Union(named);
				}
				else
				{
					var coord = new CellReference(parts[1].Trim(), book.ReferenceMode);
					_colToRef = coord.ColumnType;
					_rowToRef = coord.RowType;
					_colTo = coord.Column;
					_rowTo = coord.Row;
				}
			}
			Normalize();
		}

        #region ** ICloneable Interface Implementation
        
        object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// Creates a new instance as copy of the current one.
		/// </summary>
		/// <returns>New reference.</returns>
		public XLCellRange Clone()
		{
			return CloneForBook(null);
		}
        #endregion

        #region ** methods

        /// <summary>
        /// MemberwiseClone is a shallow copy, so the offsets array is shared between the copies.
        /// Clone passes null, so a clone has no book, and its ToString has no sheet prefix.
        /// </summary>
        internal XLCellRange CloneForBook(C1XLBook book)
        {
	        var res = (XLCellRange)MemberwiseClone();
            res._book = book;
            return res;
        }
        
        /// <summary>
        /// Returns a string representing the object.
        /// </summary>
        /// <returns>String representing the object.
        /// </returns>
        public override string ToString()
        {
            // An empty range yields "" with no sheet prefix or INDIRECT/OFFSET wrapper.
            if (RowCount < 1 && ColumnCount < 1)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();

            // A sheet prefix is written only with a book and a valid sheet pair; otherwise the
            // bare address is returned.
            if (Book != null && SheetCount > 0 && _sheetFrom >= 0)
            {
                var sheetCollection = Book.Sheets;
                if (_sheetFrom < sheetCollection.Count)
                {
                    if (SheetFrom != SheetTo)
                    {
                        builder.Append(QuoteSheetName(sheetCollection[_sheetFrom].Name))
                            .Append(':')
                            .Append(QuoteSheetName(sheetCollection[_sheetTo].Name));
                    }
                    else
                    {
                        builder.Append(QuoteSheetName(sheetCollection[_sheetFrom].Name));
                    }

                    // An empty sheet name quotes to "", so no '!' is added for it.
                    if (builder.Length > 0)
                        builder.Append('!');
                }
            }

            builder.Append(BuildString(false));
            
            // The wrappers are applied after the sheet prefix, giving for example
            // "OFFSET(Sheet1!A1,1,2)" with the offsets after the reference.
            switch (_rangeType)
            {
                case XLRangeType.Indirect:
                    builder.Insert(0, "INDIRECT(");
                    builder.Append(')');
                    break;
                case XLRangeType.Offset:
                    builder.Insert(0, "OFFSET(");
                    for (int i = 0; i < Offsets.Length; i++)
                    {
                        builder.Append(',');
                        builder.Append(Offsets[i]);
                    }
                    builder.Append(')');
                    break;
            }

            return builder.ToString();
		}

		internal string FormatFullReference()
		{
			return BuildString(true);
		}

		private string BuildString(bool fullReference)
		{
			var strFrom = new StringBuilder();
			var strTo = new StringBuilder();

			var strAll = new StringBuilder();

			if (RowFrom != RowTo || ColumnFrom != ColumnTo)
			{
				// range
				int row = (RowCount > 0 && RowCount != Book?.MaxRows ? RowFrom : -1);
				int col = (ColumnCount > 0 && ColumnCount != Book?.MaxColumns ? ColumnFrom : -1);

				var coord = CreateCoordinates(row, col, RowFromRef, ColumnFromRef, Book, fullReference);
				strAll.Append(coord.ToString()).Append(':');
				// With fullReference the To border always keeps its real row and column. A -1 left
				// on the From border is then clamped to 0 by CreateCoordinates.
				row = (fullReference || RowCount != Book?.MaxRows ? RowTo : -1);
				col = (fullReference || ColumnCount != Book?.MaxColumns ? ColumnTo : -1);
				coord = CreateCoordinates(row, col, RowToRef, ColumnToRef, Book, fullReference);
				strAll.Append(coord.ToString());
			}
			else
			{
				// cell
				int row = RowCount > 0 ? RowFrom : -1;
				int col = ColumnCount > 0 && ColumnCount != (Book != null ? Book.MaxColumns : 256) ? ColumnFrom : -1;
				var coord = CreateCoordinates(row, col, RowFromRef, ColumnFromRef, Book, fullReference);
				strAll.Append(coord.ToString());
			}
			return strAll.ToString();
		}

		private static CellReference CreateCoordinates(int row, int col, XLReferenceType rowType, XLReferenceType colType, C1XLBook book = null, bool ensureBookRanges = false)
		{
			// Clamps into the sheet limits, or 0..65535 rows and 0..255 columns without a book.
			// Example: row -1 becomes 0.
			if (ensureBookRanges)
			{
				row = Math.Min(Math.Max(0, row), book != null ? book.MaxRows - 1 : 65535);
				col = Math.Min(Math.Max(0, col), book != null ? book.MaxColumns - 1 : 255);
			}

			return new CellReference(row, col, rowType, colType)
			{
				Mode = book != null ? book.ReferenceMode : XLReferenceMode.A1
			};
		}

		#endregion

		#region ** properties

		/// <summary>
		/// Indicates whether this reference is empty.
		/// </summary>
		/// <remarks>
		/// <para>Reference is considered empty when it has
		/// no rows AND no columns.</para>
		/// </remarks>
		public bool IsEmpty
		{
			get
			{
				// A range with rows but no columns, or the reverse, is not empty.
				return (RowCount < 1 && ColumnCount < 1);
			}
		}

		/// <summary>
		/// Represents the zero-indexed row number for the top border of the XLCellRange.
		/// </summary>
		public int RowFrom
		{
			get
			{
				return _rowFrom;
			}
		}

		/// <summary>
		/// Represents the zero-indexed column number for the left border of the XLCellRange.
		/// </summary>
		public int ColumnFrom
		{
			get
			{
				return _colFrom;
			}
		}

		/// <summary>
		/// Gets the number of rows in a range.
		/// </summary>
		/// <remarks>
		/// If either of the row references is -1, gets 0.
		/// </remarks>
		public int RowCount
		{
			get
			{
				// The default bounds (0, -1) give a count of 0.
				if (_rowTo < 0 || _rowFrom < 0)
				{
					return 0;
				}
				return _rowTo - _rowFrom + 1;
			}
		}

		/// <summary>
		/// Gets the number of columns in a range.
		/// </summary>
		/// <remarks>
		/// If either of the column references is -1, return 0.
		/// </remarks>
		public int ColumnCount
		{
			get
			{
				if (_colTo < 0 || _colFrom < 0)
				{
					return 0;
				}
				return _colTo - _colFrom + 1;
			}
		}

		/// <summary>
		/// Gets the number of worksheets to cover.
		/// </summary>
		/// <remarks>
		/// If either of the worksheet references is -1, gets 0.
		/// </remarks>
		public int SheetCount
		{
			get
			{
				if (_sheetTo < 0 || _sheetFrom < 0)
				{
					return 0;
				}
				return _sheetTo - _sheetFrom + 1;
			}
		}

		/// <summary>
		/// Represents the zero-indexed row number for the bottom border of the XLCellRange.
		/// </summary>
		public int RowTo
		{
			get
			{
				return _rowTo;
			}
			// Setting RowTo runs Normalize, which can swap the borders. Example: rows 3..5 with
			// RowTo set to -1 become rows 0..3.
			set
			{
				_rowTo = value;
				Normalize();
			}
		}

		/// <summary>
		/// Represents the zero-indexed column number for the right border of the XLCellRange.
		/// </summary>
		public int ColumnTo
		{
			get
			{
				return _colTo;
			}
			set
			{
				_colTo = value;
				Normalize();
			}
		}

		/// <summary>
		/// Represents the reference type for the top border of the XLCellRange.
		/// </summary>
		/// <remarks>
		/// If this property is set to XLReferenceType.Relative and the cell formula is
		/// copied to a new location, this reference is changed to reflect the new location.
		/// </remarks>
		public XLReferenceType RowFromRef
		{
			get
			{
				return _rowFromRef;
			}
			internal set
			{
				_rowFromRef = value;
			}
		}

		/// <summary>
		/// Represents the reference type for the left border of the XLCellRange.
		/// </summary>
		/// <remarks>
		/// If this property is set to XLReferenceType.Relative and the cell formula is
		/// copied to a new location, this reference is changed to reflect the new location.
		/// </remarks>
		public XLReferenceType ColumnFromRef
		{
			get
			{
				return _colFromRef;
			}
			internal set
			{
				_colFromRef = value;
			}
		}

		/// <summary>
		/// Represents the reference type for the bottom border of the XLCellRange.
		/// </summary>
		/// <remarks>
		/// If this property is set to XLReferenceType.Relative and the cell formula is
		/// copied to a new location, this reference is changed to reflect the new location.
		/// </remarks>
		public XLReferenceType RowToRef
		{
			get
			{
				return _rowToRef;
			}
			internal set
			{
				_rowToRef = value;
			}
		}

		/// <summary>
		/// Represents the reference type for the right border of the XLCellRange.
		/// </summary>
		/// <remarks>
		/// If this property is set to XLReferenceType.Relative and the cell formula is
		/// copied to a new location, this reference is changed to reflect the new location.
		/// </remarks>
		public XLReferenceType ColumnToRef
		{
			get
			{
				return _colToRef;
			}
			internal set
			{
				_colToRef = value;
			}
		}

		/// <summary>
		/// Represents the workbook the XLCellRange belongs to.
		/// </summary>
		public C1XLBook Book
		{
			get
			{
				return _book;
			}
			internal set
			{
				_book = value;
			}
		}

		/// <summary>
		/// Represents the the reference type of the XLCellRange.
		/// </summary>
		public XLRangeType RangeType
		{
			get
			{
				return _rangeType;
			}
			set
			{
				_rangeType = value;
			}
		}

		internal int[] Offsets
		{
			get
			{
				return _offsetArgs ?? Array.Empty<int>();
			}
			set
			{
				_offsetArgs = value;
			}
		}

		/// <summary>
		/// Represents the worksheet index this XLCellRange refers to.
		/// </summary>
		public int SheetFrom
		{
			get
			{
				return _sheetFrom;
			}
			internal set
			{
				_sheetFrom = value;
			}
		}

		/// <summary>
		/// Represents the worksheet index this XLCellRange refers to.
		/// </summary>
		public int SheetTo
		{
			get
			{
				return _sheetTo;
			}
			// Unlike SheetFrom, this setter runs Normalize, so assigning SheetTo below SheetFrom
			// swaps the pair.
			set
			{
				_sheetTo = value;
				Normalize();
			}
		}

		/// <summary>
		/// Gets a collection of <see cref="XLSheet"/> objects that are within the range specified by <see cref="SheetFrom"/> and <see cref="SheetTo"/>.
		/// </summary>
		public IReadOnlyList<XLSheet> Sheets
		{
			get
			{
				var list = new List<XLSheet>();
				// Negative sheet indices give an empty list.
				if (Book != null && _sheetFrom >= 0 && _sheetTo >= 0)
				{
					for (var i = _sheetFrom; i <= _sheetTo; i++)
						list.Add(Book.Sheets[i]);
				}
				return list;
			}
		}

		/// <summary>
		/// Represents the text value of the cell range.
		/// </summary>
		/// <remarks>If the range is not single cell, <see cref="string.Join"/> will be used.</remarks>
		public object Value
		{
			get
			{
				if (Book == null)
					return null;
				var sheets = Sheets;
				var sheetsCount = sheets.Count;
				if (sheetsCount == 0)
					return null;
				if (sheetsCount == 1 && RowCount == 1 && ColumnCount == 1)
				{
					var cell = sheets[0].GetCell(_rowFrom, _colFrom);
					if (cell == null)
						return null;
					return cell.Value;
				}
				// A merged range reads only its top-left cell.
				if (sheetsCount == 1 && sheets[0].MergedCells.Contains(this))
				{
					return sheets[0][_rowFrom, _colFrom].Value;
				}
				// Values are joined with '\n', and embedded newlines are converted to '\n'. Cells
				// that GetCell does not return are skipped. A returned cell with a null, shape or
				// bitmap value still adds a separator.
				var builder = new StringBuilder();
				foreach (var xlSheet in sheets)
				{
					for (var i = _rowFrom; i <= _rowTo; i++)
					{
						for (var j = _colFrom; j <= _colTo; j++)
						{
							var cell = xlSheet.GetCell(i, j);
							if (cell != null)
							{
								if (builder.Length > 0)
									builder.Append('\n');
								var style = cell.Style;
								var value = cell.Value;
								if (value != null && !(value is XLShape || value is GcBitmap))
								{
									if (value is string)
										builder.Append(((string)value).Replace(Environment.NewLine, "\n"));
									else if (value is double || value is float)
									{
										// a "$" format is written with the invariant culture's currency symbol
										if (style != null && style.Format.IndexOf("$") > -1)
											builder.Append(Convert.ToDouble(value).ToString("c", CultureInfo.InvariantCulture));
										else if (style != null && style.Format.IndexOf(CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol) > -1)
											builder.Append(Convert.ToDouble(value).ToString("c", CultureInfo.CurrentCulture));
										else if (style != null && style.Format.IndexOf(CultureInfo.CurrentUICulture.NumberFormat.CurrencySymbol) > -1)
											builder.Append(Convert.ToDouble(value).ToString("c", CultureInfo.CurrentUICulture));
										else
											builder.Append(Convert.ToDouble(value).ToString("f"));
									}
									else
										builder.Append(value.ToString());
								}
							}
						}
					}
				}
				return builder.ToString();
			}
			set
			{
				if (Book == null)
					return;
				var sheets = Sheets;
				var sheetsCount = sheets.Count;
				if (sheetsCount == 0)
					return;
				// A merged range writes only its top-left cell.
				if (sheetsCount == 1 && sheets[0].MergedCells.Contains(this))
				{
					sheets[0][_rowFrom, _colFrom].Value = value;
					return;
				}
				// loadingFlag is raised for the whole bulk write and lowered after it.
				Book.loadingFlag = true;
				foreach (var sheet in sheets)
				{
					for (var i = _rowFrom; i <= _rowTo; i++)
					{
						for (var j = _colFrom; j <= _colTo; j++)
						{
							sheet[i, j].Value = value;
						}
					}
				}
				Book.loadingFlag = false;
			}
		}

		/// <summary>
		/// Represents the the style of the cell range.
		/// </summary>
		public XLStyle Style
		{
			get
			{
				if (Book == null)
					return null;
				var sheets = Sheets;
				var sheetsCount = sheets.Count;
				if (sheetsCount == 0)
					return null;
				if (sheetsCount == 1 && sheets[0].MergedCells.Contains(this))
				{
					return sheets[0][_rowFrom, _colFrom].Style;
				}
				// The first returned cell seeds the result, and later non-null styles are merged
				// into it. A null seed is replaced by the next cell's style.
				XLStyle res = null;
				foreach (var xlSheet in sheets)
				{
					for (var i = _rowFrom; i <= _rowTo; i++)
					{
						for (var j = _colFrom; j <= _colTo; j++)
						{
							var cell = xlSheet.GetCell(i, j);
							if (cell != null)
							{
								if (res == null)
									res = cell.Style;
								else
								{
									var style = cell.Style;
									if (style != null)
										res = style.MergeStyle(res, false);
								}
							}
						}
					}
				}
				return res;
			}
			set
			{
				if (Book == null)
					return;
				var sheets = Sheets;
				if (sheets.Count == 0)
					return;
				// Merged ranges are not special-cased here, so every cell of the range gets the
				// style.
				Book.loadingFlag = true;
				foreach (var sheet in sheets)
				{
					for (var i = _rowFrom; i <= _rowTo; i++)
					{
						for (var j = _colFrom; j <= _colTo; j++)
						{
							sheet[i, j].Style = value;
						}
					}
				}
				Book.loadingFlag = false;
			}
		}

		#endregion

		#region ** public methods

		/// <summary>
		/// Checks whether the XLCellRange contains the specified cell.
		/// </summary>
		/// <param name="sheet">Sheet index to test.</param>
		/// <param name="row">Row index to test.</param>
		/// <param name="col">Column index to test.</param>
		/// <returns>True if this XLCellRange contains the specified cell, false otherwise.</returns>
		/// <remarks>
		/// <para>This function ignores the worksheets and type of the ranges when it comes to
		/// determining if a range contains another.</para>
		/// </remarks>
		public bool Contains(XLSheet sheet, int row, int col)
		{
			// The sheet is checked only when both books are known. A different book gives false;
			// otherwise the sheet is ignored.
			if (sheet != null && sheet.Book != null && Book != null)
			{
				if (sheet.Book != Book)
					return false;

				var sheetIndexToTest = sheet.Book.Sheets.IndexOf(sheet);
				if (!(_sheetFrom <= sheetIndexToTest && sheetIndexToTest <= _sheetTo))
					return false;
			}
			if (_rowFrom <= row && row <= _rowTo &&
				_colFrom <= col && col <= _colTo)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks whether the XLCellRange contains the specified XLCellRange.
		/// </summary>
		/// <param name="cr">XLCellRange to test.</param>
		/// <returns>True if this XLCellRange contains the specified cell, false otherwise.</returns>
		/// <remarks>
		/// <para>This function ignores the worksheets and ranges types when it comes to
		/// determining if a range contains another.</para>
		/// </remarks>
		public bool Contains(XLCellRange cr)
		{
			// Sheet bounds are compared only when both ranges have a book.
			if (Book != null && cr.Book != null)
			{
				if (cr.Book != Book)
					return false;

				if (_sheetFrom > cr.SheetFrom || _sheetTo < cr.SheetTo)
					return false;
			}
			if (_rowFrom <= cr.RowFrom && _rowTo >= cr.RowTo &&
				_colFrom <= cr.ColumnFrom && _colTo >= cr.ColumnTo)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks whether the XLCellRange contains the specified XLCellRange.
		/// </summary>
		/// <param name="cr">XLCellRange to test.</param>
		/// <returns>True if this XLCellRange contains the specified XLCellRange, false otherwise.</returns>
		/// <remarks>
		/// <para>This function ignores the worksheets when it comes to determining if a range
		/// intersects another.</para>
		/// </remarks>
		public bool Intersects(XLCellRange cr)
		{
			if (Book != null && cr.Book != null)
			{
				if (Book != cr.Book)
					return false;

				if (_sheetFrom > cr.SheetTo || _sheetTo < cr.SheetFrom)
					return false;
			}
			// Borders are inclusive, so ranges that share an edge row or column intersect.
			if (_rowFrom > cr.RowTo ||
				_rowTo < cr.RowFrom)
				return false;
			if (_colFrom > cr.ColumnTo ||
				_colTo < cr.ColumnFrom)
				return false;
			return true;
		}

		/// <summary>
		/// True exactly for the state the parameterless constructor produces.
		/// </summary>
		internal bool IsDefault
		{
			get
			{
				if (_rowFromRef != XLReferenceType.Relative)
					return false;
				if (_rowToRef != XLReferenceType.Relative)
					return false;
				if (_colFromRef != XLReferenceType.Relative)
					return false;
				if (_colToRef != XLReferenceType.Relative)
					return false;

				if (_sheetFrom != -1)
					return false;
				if (_sheetTo != -1)
					return false;
				if (_rowFrom != 0)
					return false;
				if (_rowTo != -1)
					return false;
				if (_colFrom != 0)
					return false;
				if (_colTo != -1)
					return false;

				return true;
			}
		}

		private short _extraIndex = -1;

		internal short ExtraIndex
		{
			get { return _extraIndex; }
			set { _extraIndex = value; }
		}

        /// <summary>
        /// Only a range confined to exactly this one sheet is shifted. Without a book, the range's
        /// own sheet stands in for the sheet index. Normalize is not called, so the borders are
        /// left as computed.
        /// </summary>
        internal void AdjustRows(XLSheet sheet, int rowFrom, int rowDelta)
        {
            if (sheet == null || rowFrom < 0 || rowDelta == 0)
                return;

            var book = _book ?? sheet.Book;
            var sheetIndex = book != null ? book.Sheets.IndexOf(sheet) : _sheetFrom;
            if (sheetIndex != _sheetFrom || sheetIndex != _sheetTo)
                return;

            // Example: inserting 2 rows at row 4 into rows 3..6 leaves the top at 3, because 4 >
            // 3. The bottom moves to 8, so the range grows.
            if (rowFrom <= _rowFrom)
                _rowFrom += rowDelta;
            if (rowFrom <= _rowTo)
            {
                _rowTo += rowDelta;
            }
            else if (rowDelta < 0)
            {
                if (rowFrom + rowDelta <= _rowTo && _rowFrom < _rowTo)
                    _rowTo += rowDelta;
            }
        }

        internal void AdjustColumns(XLSheet sheet, int colFrom, int colDelta)
        {
            if (sheet == null || colFrom < 0 || colDelta == 0)
                return;

            var book = _book ?? sheet.Book;
            var sheetIndex = book != null ? book.Sheets.IndexOf(sheet) : _sheetFrom;
            if (sheetIndex != _sheetFrom || sheetIndex != _sheetTo)
                return;

            // The same rules as AdjustRows, applied to columns.
            if (colFrom <= _colFrom)
                _colFrom += colDelta;
            if (colFrom <= _colTo)
            {
                _colTo += colDelta;
            }
            else if (colDelta < 0)
            {
                if (colFrom + colDelta <= _colTo && _colFrom < _colTo)
                    _colTo += colDelta;
            }
        }
        
        /// <summary>
        /// Each axis is trimmed on its own, and sheets are ignored. Example: rows 0..10 minus rows
        /// 3..5 give 0..2; the rows below the other range are dropped.
        /// </summary>
        internal void Subtract(XLCellRange other)
        {
            if (Book != null && other.Book != null && Book != other.Book)
                return;

            if (_rowFrom < other.RowFrom && _rowTo >= other.RowFrom)
                _rowTo = other.RowFrom - 1;

            if (_rowTo > other.RowTo && _rowFrom <= other.RowTo)
                _rowFrom = other.RowTo + 1;

            if (_colFrom < other.ColumnFrom && _colTo >= other.ColumnFrom)
                _colTo = other.ColumnFrom - 1;

            if (_colTo > other.ColumnTo && _colFrom <= other.ColumnTo)
                _colFrom = other.ColumnTo + 1;
        }

        /// <summary>
        /// Rows and columns grow to cover both ranges. Reference types are not changed.
        /// </summary>
        internal void Union(XLCellRange other)
        {
            if (Book != null && other.Book != null && Book != other.Book)
            {
                _sheetFrom = Math.Min(_sheetFrom, other.SheetFrom);
                _sheetTo = Math.Max(_sheetTo, other.SheetTo);
            }
            _rowFrom = Math.Min(_rowFrom, other.RowFrom);
            _rowTo = Math.Max(_rowTo, other.RowTo);
            _colFrom = Math.Min(_colFrom, other.ColumnFrom);
            _colTo = Math.Max(_colTo, other.ColumnTo);
        }
        
        /// <summary>
        /// Brings the range into top-left to bottom-right order. The "to" values are clamped to at
        /// least 0 only in locals used for comparison. A negative "from" takes that clamped "to",
        /// so rows (-1, 5) become (5, 5).
        /// </summary>
        internal void Normalize()
        {
            var sheetTo = _sheetTo;
            var rowTo = _rowTo;
            var colTo = _colTo;

            if (sheetTo < -1)
            {
                sheetTo = 0;
            }
            if (rowTo < 0)
            {
                rowTo = 0;
            }
            if (colTo < 0)
            {
                colTo = 0;
            }

            // A sheet index of -1 means no sheet and is left alone. Only values below -1 are
            // replaced.
            if (_sheetFrom < -1)
            {
                _sheetFrom = sheetTo;
            }
            if (_rowFrom < 0)
            {
                _rowFrom = rowTo;
            }
            if (_colFrom < 0)
            {
                _colFrom = colTo;
            }

            // Sheets are swapped whatever their reference types. The chained call with sheets (0,
            // -1) therefore ends as SheetFrom -1, SheetTo 0, which gives a SheetCount of 0 until a
            // caller overwrites both indices.
            if (_sheetFrom > sheetTo)
            {
                _sheetTo = _sheetFrom;
                _sheetFrom = sheetTo;
            }
            // Rows are swapped only when both borders share a reference type, so each border keeps
            // its absolute or relative flag. With mixed types, RowFrom may stay greater than
            // RowTo.
            if (_rowFrom > rowTo && _rowFromRef == _rowToRef)
            {
                _rowTo = _rowFrom;
                _rowFrom = rowTo;
            }
            if (_colFrom > colTo && _colFromRef == _colToRef)
            {
                _colTo = _colFrom;
                _colFrom = colTo;
            }
        }

        /// <summary>
        /// Quotes the name when any character is outside letters, '_', '.', '^' and non-leading
        /// digits, or optionally the East Asian ranges. Embedded quotes are doubled. Example: "1Q"
        /// becomes "'1Q'", and "My Sheet" becomes "'My Sheet'".
        /// </summary>
        internal static string QuoteSheetName(string name, bool allowChinaSymbols = false)
        {
	        bool result = false;
	        for (int i = 0; i < name.Length; i++)
	        {
		        char c = name[i];
		        if ((c == '_' || c == '.' || c == '^'))
			        continue;
		        if (i != 0 && '0' <= c && c <= '9')
			        continue;
		        if ('A' <= c && c <= 'Z')
			        continue;
		        if ('a' <= c && c <= 'z')
			        continue;
		        if (allowChinaSymbols && IsEastAsianChar(c))
			        continue;
                result = true;
                break;
            }

            return result ? $"\'{name.Replace("'", "\'\'")}\'" : name;
        }

        internal static bool IsEastAsianChar(char ch)
        {
	        if (ch >= 0x2E80 && ch <= 0xD7FF)
		        return true;
	        if (ch >= 0xF900 && ch <= 0xFAFF)
		        return true;
	        if (ch >= 0xFE30 && ch <= 0xFE4F)
		        return true;
	        return false;
        }

		#region internal stuff
		private void SetValues(XLCellRange other)
		{
			_sheetFrom = other.SheetFrom;
			_sheetTo = other.SheetTo;
			_colFromRef = other.ColumnFromRef;
			_colToRef = other.ColumnToRef;
			_rowFromRef = other.RowFromRef;
			_rowToRef = other.RowToRef;
			_colFrom = other.ColumnFrom;
			_colTo = other.ColumnTo;
			_rowFrom = other.RowFrom;
			_rowTo = other.RowTo;
		}

		private XLCellRange GetNamedReference(params string[] namedReferences)
		{
			XLCellRange res = null;
			var namedRanges = new List<XLNamedRange>();
            // _book must be set before this runs. Names are compared case-sensitively against the
            // trimmed text. The search stops once the number of matches equals the number of names
            // asked for.
            foreach (XLNamedRange namedRange in _book.NamedRanges)
            {
                foreach (var namedReference in namedReferences)
                {
                    if (namedRange.Name.Equals(namedReference.Trim()))
                    {
                        namedRanges.Add(namedRange);
                    }
                }
                if (namedRanges.Count == namedReferences.Length)
                    break;
            }
            if (namedRanges.Count > 0)
			{
				var ranges = new List<XLCellRange>();
				foreach (var namedRange in namedRanges)
				{
					ranges.AddRange(namedRange.CellRanges);
				}

				foreach (var range in ranges)
				{
					if (res != null)
						res.Union(range);
					else
						res = range.CloneForBook(_book);
				}
			}
			return res;
		}

		/// <summary> 
		/// Gets A1 reference of single cell using <paramref name="row"/> and <paramref name="col"/> coordinates. 
		/// </summary>
		/// <param name="rowRef">The reference row type.</param>
		/// <param name="colRef">The reference column type.</param>
		/// <param name="row">The row number.</param>
		/// <param name="col">The column number.</param>
		public static string ToA1(int row, int col, XLReferenceType rowRef = XLReferenceType.Relative, XLReferenceType colRef = XLReferenceType.Relative)
		{
			// No book is passed, so there is no clamping and the mode is A1.
			return CreateCoordinates(row, col, rowRef, colRef).ToString();
		}

		/// <summary> 
		/// Gets R1C1 reference of single cell using <paramref name="row"/> and <paramref name="col"/> coordinates. 
		/// </summary>
		/// <param name="rowRef">The reference row type.</param>
		/// <param name="colRef">The reference column type.</param>
		/// <param name="row">The row number.</param>
		/// <param name="col">The column number.</param>
		public static string ToR1C1(int row, int col, XLReferenceType rowRef = XLReferenceType.Relative, XLReferenceType colRef = XLReferenceType.Relative)
		{
			var coord = CreateCoordinates(row, col, rowRef, colRef);
			coord.Mode = XLReferenceMode.R1C1;
			return coord.ToString();
		} 
		#endregion

		#endregion
	}
}
