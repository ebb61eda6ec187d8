/*
 * Represents a rectangular cell range as two corners, the first inherited from RefToken and the
 * last kept here, each with its own relative or absolute flags. It can be built from reference
 * text and read from or written to a 9-byte binary form. It prints as first:last and shifts when
 * rows or columns are inserted. Relocate converts it into an AreaNToken holding offsets from a
 * formula cell.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class AreaToken : RefToken
{
	private int lastRow;
	private int lastColumn;
	private XLReferenceType lastRowType;
	private XLReferenceType lastColumnType;

	public AreaToken(C1XLBook book)
	  : base(book)
	{
		this.LastRow = -1;
		this.LastColumn = -1;
		this.LastRowType = XLReferenceType.Relative;
		this.LastColumnType = XLReferenceType.Relative;
	}

	public AreaToken(C1XLBook book, string reference)
	  : base(book)
	{
		// The first two entries of the parsed list supply the first and last corners; text that
		// yields fewer entries makes the indexing throw.
		CellRangeList rangeList = new CellRangeList(reference, book.ReferenceMode);
		this.Row = rangeList.Ranges[0].Row;
		this.Column = rangeList.Ranges[0].Column;
		this.RowType = rangeList.Ranges[0].RowType;
		this.ColumnType = rangeList.Ranges[0].ColumnType;
		this.LastRow = rangeList.Ranges[1].Row;
		this.LastColumn = rangeList.Ranges[1].Column;
		this.LastRowType = rangeList.Ranges[1].RowType;
		this.LastColumnType = rangeList.Ranges[1].ColumnType;
		// Only ranges of more than one cell whose first corner is relative on both axes switch to
		// the Reference class. Otherwise the Value class set by the RefToken constructor stays.
		if (this.TotalCells <= 1 || this.RowType != XLReferenceType.Relative || this.ColumnType != XLReferenceType.Relative)
			return;
		base.Class = StepKind.Reference;
	}

	public int LastRow
	{
		get
		{
			return this.lastRow;
		}
		set
		{
			this.lastRow = value;
		}
	}

	public int LastColumn
	{
		get
		{
			return this.lastColumn;
		}
		set
		{
			this.lastColumn = value;
		}
	}

	public XLReferenceType LastRowType
	{
		get
		{
			return this.lastRowType;
		}
		set
		{
			this.lastRowType = value;
		}
	}

	public XLReferenceType LastColumnType
	{
		get
		{
			return this.lastColumnType;
		}
		set
		{
			this.lastColumnType = value;
		}
	}

	/// <summary>
	/// Counts cells between inclusive corners: rows 0 to 2 and columns 0 to 1 give 3 * 2 = 6.
	/// </summary>
	public int TotalCells
	{
		get
		{
			return (this.LastRow - this.Row + 1) * (this.LastColumn - this.Column + 1);
		}
	}

	/// <summary>
	/// One code byte plus four 16-bit fields, matching what Read consumes and Write emits.
	/// </summary>
	public override int ByteSize
	{
		get
		{
			return 9;
		}
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.Area;
		}
	}

	public override void Read(BinaryReader reader)
	{
		// Consumes the code byte directly. Each column word carries the column in its low 14 bits,
		// the row's reference type in bit 15 and the column's in bit 14.
		reader.ReadByte();
		this.Row = reader.ReadUInt16();
		this.LastRow = reader.ReadUInt16();
		ushort first = reader.ReadUInt16();
		ushort last = reader.ReadUInt16();
		this.Column = first & 16383;
		this.LastColumn = last & 16383;
		this.RowType = (XLReferenceType)(byte)((first & 32768) >> 15);
		this.ColumnType = (XLReferenceType)(byte)((first & 16384) >> 14);
		this.LastRowType = (XLReferenceType)(byte)((last & 32768) >> 15);
		this.LastColumnType = (XLReferenceType)(byte)((last & 16384) >> 14);
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write(this.Code);
		ushort first = 0;
		ushort last = 0;
		// Flags are set only for relative parts and then OR-ed with the column number, so a column
		// must fit in the low 14 bits to leave the flags intact.
		if (this.RowType == XLReferenceType.Relative)
			first |= 32768;
		if (this.ColumnType == XLReferenceType.Relative)
			first |= 16384;
		if (this.LastRowType == XLReferenceType.Relative)
			last |= 32768;
		if (this.LastColumnType == XLReferenceType.Relative)
			last |= 16384;
		writer.Write((ushort)this.Row);
		writer.Write((ushort)this.LastRow);
		first |= (ushort)this.Column;
		last |= (ushort)this.LastColumn;
		writer.Write(first);
		writer.Write(last);
	}

	public override string ToString()
	{
		CellReference first = new CellReference(this.Row, this.Column, this.RowType, this.ColumnType);
		CellReference last = new CellReference(this.LastRow, this.LastColumn, this.LastRowType, this.LastColumnType);
		return first.ToString() + ":" + last.ToString();
	}

	internal override void OnRowsInserted(XLSheet sheet, int row, int count)
	{
		if (sheet == null || row < 0 || count == 0)
			return;
		base.OnRowsInserted(sheet, row, count);
		// The base call has already moved the first corner. The last corner moves when lastRow is
		// at least row plus any negative count: row 5 with count -2 tests against 3, so a LastRow
		// of 4 becomes 2.
		if (row + (count < 0 ? count : 0) > this.lastRow)
			return;
		this.lastRow += count;
	}

	internal override void OnColumnsInserted(XLSheet sheet, int column, int count)
	{
		if (sheet == null || column < 0 || count == 0)
			return;
		base.OnColumnsInserted(sheet, column, count);
		// Same rule for columns: the last column moves when it is at least column plus any
		// negative count.
		if (column + (count < 0 ? count : 0) > this.lastColumn)
			return;
		this.lastColumn += count;
	}

	/// <summary>
	/// Converts absolute corners into an AreaNToken of offsets from the formula cell at (row,
	/// column). A relative part equal to that cell becomes 0, and a part at or past it becomes the
	/// plain difference. A part before it wraps to the maximum plus the difference, except where
	/// the branch conditions keep the plain negative difference. With MaxRows 100, Row 3 and row 10
	/// give 100 + 3 - 10 = 93, which AreaNToken.Relocate turns back into 3.
	/// </summary>
	public AreaToken Relocate(int row, int column)
	{
		AreaNToken token = new AreaNToken(this.Workbook);
		token.Row = this.Row;
		token.Column = this.Column;
		token.LastRow = this.LastRow;
		token.LastColumn = this.LastColumn;
		token.RowType = this.RowType;
		token.ColumnType = this.ColumnType;
		token.LastRowType = this.LastRowType;
		token.LastColumnType = this.LastColumnType;
		if (token.RowType == XLReferenceType.Relative)
		{
			int maxRows = this.Workbook.MaxRows;
			token.Row = this.Row == row ? 0 : (row <= this.Row || this.Row >= maxRows - row ? this.Row - row : maxRows + this.Row - row);
		}
		if (token.ColumnType == XLReferenceType.Relative)
		{
			int maxColumns = this.Workbook.MaxColumns;
			token.Column = this.Column == column ? 0 : (column <= this.Column || this.Column >= maxColumns - column ? this.Column - column : maxColumns + this.Column - column);
		}
		if (token.LastRowType == XLReferenceType.Relative)
		{
			int maxRows = this.Workbook.MaxRows;
			token.LastRow = this.LastRow == row ? 0 : (row <= this.LastRow || row >= maxRows / 2 ? this.LastRow - row : maxRows + this.LastRow - row);
		}
		if (token.LastColumnType == XLReferenceType.Relative)
		{
			int maxColumns = this.Workbook.MaxColumns;
			token.LastColumn = this.LastColumn == column ? 0 : (column <= this.LastColumn || column >= maxColumns / 2 ? this.LastColumn - column : maxColumns + this.LastColumn - column);
		}
		token.Class = base.Class;
		return token;
	}
}
