/*
 * Represents an invalid single-cell reference, fixed at absolute row and column 0 with the
 * Reference class, that prints as #REF!.
 */
using C1.Excel;
using C1.Excel.Tokens;

internal class RefErrToken : RefToken
{
	public RefErrToken(C1XLBook book)
	  : base(book)
	{
		this.ColumnType = XLReferenceType.Absolute;
		this.RowType = XLReferenceType.Absolute;
		this.Column = 0;
		this.Row = 0;
		base.Class = StepKind.Reference;
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.RefErr;
		}
	}

	public override string ToString()
	{
		return "#REF!";
	}
}
