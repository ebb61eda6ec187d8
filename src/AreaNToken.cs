/*
 * Holds a rectangular reference whose relative parts are offsets from the formula's own cell, not
 * absolute positions. It reuses the AreaToken layout and constructors. Write temporarily shrinks
 * wrapped offsets for the BIFF8 grid. Relocate turns the offsets back into absolute coordinates
 * for a given cell, the reverse direction of AreaToken.Relocate. Row and column insertion leave
 * the token unchanged.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class AreaNToken : AreaToken
{
	public AreaNToken(C1XLBook book)
	  : base(book)
	{
	}

	public AreaNToken(C1XLBook book, string reference)
	  : base(book, reference)
	{
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.AreaN;
		}
	}

	public override void Write(BinaryWriter writer)
	{
		// For BIFF8, each part above the Excel2003 limit is reduced by the gap between the
		// Excel2007 and Excel2003 limits. An offset stored as the Excel2007 size plus a negative
		// delta therefore becomes the Excel2003 size plus the same delta. The original values are
		// put back after base.Write, so the token itself keeps its values.
		int row = this.Row;
		int column = this.Column;
		int lastRow = this.LastRow;
		int lastColumn = this.LastColumn;
		if (this.FileFormat == FileFormat.Biff8)
		{
			if (this.Row > C1XLBook.MaxRowsFor(CompatibilityMode.Excel2003))
				this.Row = this.Row - (C1XLBook.MaxRowsFor(CompatibilityMode.Excel2007) - C1XLBook.MaxRowsFor(CompatibilityMode.Excel2003));
			if (this.Column > C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2003))
				this.Column = this.Column - (C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2007) - C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2003));
			if (this.LastRow > C1XLBook.MaxRowsFor(CompatibilityMode.Excel2003))
				this.LastRow = this.LastRow - (C1XLBook.MaxRowsFor(CompatibilityMode.Excel2007) - C1XLBook.MaxRowsFor(CompatibilityMode.Excel2003));
			if (this.LastColumn > C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2003))
				this.LastColumn -= C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2007) - C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2003);
		}
		base.Write(writer);
		this.Row = row;
		this.Column = column;
		this.LastRow = lastRow;
		this.LastColumn = lastColumn;
	}

	// the offsets are relative to the formula cell, which moves with inserted rows and columns
	internal override void OnRowsInserted(XLSheet sheet, int row, int count)
	{
	}

	internal override void OnColumnsInserted(XLSheet sheet, int column, int count)
	{
	}

	/// <summary>
	/// Builds an absolute AreaToken for a formula at (row, column). An offset of 0 gives that cell,
	/// an offset of at least half the workbook maximum counts as negative and wraps back, and any
	/// other offset is added. With MaxRows 100 and row 10, offset 93 gives 10 + 93 - 100 = 3, and
	/// offset 4 gives 14. Absolute parts are copied unchanged.
	/// </summary>
	public AreaToken Relocate(int row, int column)
	{
		AreaToken token = new AreaToken(this.Workbook);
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
			token.Row = this.Row == 0 ? row : (this.Row >= maxRows / 2 ? row + this.Row - maxRows : row + this.Row);
		}
		if (token.ColumnType == XLReferenceType.Relative)
		{
			int maxColumns = this.Workbook.MaxColumns;
			token.Column = this.Column == 0 ? column : (this.Column >= maxColumns / 2 ? column + this.Column - maxColumns : column + this.Column);
		}
		if (token.LastRowType == XLReferenceType.Relative)
		{
			int maxRows = this.Workbook.MaxRows;
			token.LastRow = this.LastRow == 0 ? row : (this.LastRow >= maxRows / 2 ? row + this.LastRow - maxRows : row + this.LastRow);
		}
		if (token.LastColumnType == XLReferenceType.Relative)
		{
			int maxColumns = this.Workbook.MaxColumns;
			token.LastColumn = this.LastColumn == 0 ? column : (this.LastColumn >= maxColumns / 2 ? column + this.LastColumn - maxColumns : column + this.LastColumn);
		}
		token.Class = this.Class;
		return token;
	}
}
