/*
 * Holds a single-cell reference whose relative parts are offsets from the formula cell. It uses
 * the RefToken layout, adjusts offsets for BIFF8 on write, and Relocate turns it back into an
 * absolute RefToken.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class RefNToken : RefToken
{
	public RefNToken(C1XLBook book)
	  : base(book)
	{
	}

	public RefNToken(C1XLBook book, string reference)
	  : base(book, reference)
	{
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.RefN;
		}
	}

	public override void Write(BinaryWriter writer)
	{
		int row = this.Row;
		int column = this.Column;
		// As in AreaNToken.Write, offsets beyond the Excel2003 limits are reduced by the gap
		// between the Excel2007 and Excel2003 limits, then restored after writing.
		if (this.FileFormat == FileFormat.Biff8)
		{
			if (this.Row > C1XLBook.MaxRowsFor(CompatibilityMode.Excel2003))
				this.Row = this.Row - (C1XLBook.MaxRowsFor(CompatibilityMode.Excel2007) - C1XLBook.MaxRowsFor(CompatibilityMode.Excel2003));
			if (this.Column > C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2003))
				this.Column -= C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2007) - C1XLBook.MaxColumnsFor(CompatibilityMode.Excel2003);
		}
		base.Write(writer);
		this.Row = row;
		this.Column = column;
	}

	// the offsets are relative to the formula cell, which moves with inserted rows and columns
	internal override void OnRowsInserted(XLSheet sheet, int row, int count)
	{
	}

	internal override void OnColumnsInserted(XLSheet sheet, int column, int count)
	{
	}

	/// <summary>
	/// Offset 0 yields the formula cell, offsets of at least half the maximum wrap as negative, and
	/// others are added. With MaxColumns 20 and column 5, offset 18 gives 5 + 18 - 20 = 3.
	/// </summary>
	public RefToken Relocate(int row, int column)
	{
		RefToken token = new RefToken(this.Workbook);
		token.Row = this.Row;
		token.Column = this.Column;
		token.RowType = this.RowType;
		token.ColumnType = this.ColumnType;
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
		token.Class = this.Class;
		return token;
	}
}
