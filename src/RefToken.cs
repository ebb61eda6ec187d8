/*
 * Represents a single cell reference as a row and a column, each flagged relative or absolute. It
 * parses reference text and prints itself back through CellReference, and reads and writes a
 * 5-byte form. It shifts its position when rows or columns are inserted, and Relocate converts it
 * into a RefNToken of offsets. AreaToken builds on it as the first corner of a range.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class RefToken : TokenBase
{
	private int row;
	private int column;
	private XLReferenceType rowType;
	private XLReferenceType columnType;

	public RefToken(C1XLBook book)
	  : base(book)
	{
		this.Row = -1;
		this.Column = -1;
		this.RowType = XLReferenceType.Relative;
		this.ColumnType = XLReferenceType.Relative;
		base.Class = StepKind.Value;
	}

	public RefToken(C1XLBook book, string reference)
	  : base(book)
	{
		CellReference cellReference = new CellReference(reference, book.ReferenceMode);
		this.Row = cellReference.Row;
		this.Column = cellReference.Column;
		this.RowType = cellReference.RowType;
		this.ColumnType = cellReference.ColumnType;
		base.Class = StepKind.Value;
	}

	public int Row
	{
		get
		{
			return this.row;
		}
		set
		{
			this.row = value;
		}
	}

	public int Column
	{
		get
		{
			return this.column;
		}
		set
		{
			this.column = value;
		}
	}

	public XLReferenceType RowType
	{
		get
		{
			return this.rowType;
		}
		set
		{
			this.rowType = value;
		}
	}

	public XLReferenceType ColumnType
	{
		get
		{
			return this.columnType;
		}
		set
		{
			this.columnType = value;
		}
	}

	public override int ByteSize
	{
		get
		{
			return 5;
		}
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.Ref;
		}
	}

	public override void Read(BinaryReader reader)
	{
		base.Read(reader);
		this.Row = reader.ReadUInt16();
		// The second word packs the column in its low 14 bits, the row's reference type in bit 15
		// and the column's in bit 14.
		ushort value = reader.ReadUInt16();
		this.Column = value & 16383;
		this.RowType = (XLReferenceType)(byte)((value & 32768) >> 15);
		this.ColumnType = (XLReferenceType)(byte)((value & 16384) >> 14);
	}

	public override void Write(BinaryWriter writer)
	{
		base.Write(writer);
		writer.Write((ushort)this.Row);
		int value = this.Column;
		if (this.RowType == XLReferenceType.Relative)
			value |= 32768;
		if (this.ColumnType == XLReferenceType.Relative)
			value |= 16384;
		writer.Write((ushort)value);
	}

	public override string ToString()
	{
		return new CellReference(this.Row, this.Column, this.RowType, this.ColumnType).ToString();
	}

	internal override void OnRowsInserted(XLSheet sheet, int row, int count)
	{
		// Only positions at or after the insertion point move: inserting 2 rows at row 3 moves row
		// 5 to 7 but leaves row 2. A negative count moves them back.
		if (sheet == null || row < 0 || count == 0 || row > this.row)
			return;
		this.row += count;
	}

	internal override void OnColumnsInserted(XLSheet sheet, int column, int count)
	{
		if (sheet == null || column < 0 || count == 0 || column > this.column)
			return;
		this.column += count;
	}

	/// <summary>
	/// Converts to offsets from the formula cell. An equal position gives 0. The plain difference
	/// is used when the cell is at or past (row, column) or when row is at least half the maximum;
	/// otherwise the offset wraps. With MaxRows 100, Row 3 and row 10 give 100 + 3 - 10 = 93.
	/// </summary>
	public RefToken Relocate(int row, int column)
	{
		RefNToken token = new RefNToken(base.Workbook);
		token.Row = this.Row;
		token.Column = this.Column;
		token.RowType = this.RowType;
		token.ColumnType = this.ColumnType;
		if (token.RowType == XLReferenceType.Relative)
		{
			int maxRows = base.Workbook.MaxRows;
			token.Row = this.Row == row ? 0 : (row <= this.Row || row >= maxRows / 2 ? this.Row - row : maxRows + this.Row - row);
		}
		if (token.ColumnType == XLReferenceType.Relative)
		{
			int maxColumns = base.Workbook.MaxColumns;
			token.Column = this.Column == column ? 0 : (column <= this.Column || column >= maxColumns / 2 ? this.Column - column : maxColumns + this.Column - column);
		}
		token.Class = base.Class;
		return token;
	}
}
