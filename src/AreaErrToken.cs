/*
 * Represents an area reference that no longer points anywhere; it keeps the area layout but prints
 * as #REF!.
 */
using C1.Excel;
using C1.Excel.Tokens;

internal class AreaErrToken : AreaToken
{
	public AreaErrToken(C1XLBook book)
	  : base(book)
	{
	}

	public AreaErrToken(C1XLBook book, string reference)
	  : base(book, reference)
	{
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.AreaErr;
		}
	}

	public override string ToString()
	{
		return "#REF!";
	}
}
