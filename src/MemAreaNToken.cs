/*
 * A MemAreaToken variant that differs only in reporting the MemAreaN kind.
 */
using C1.Excel;
using C1.Excel.Tokens;

internal class MemAreaNToken : MemAreaToken
{
	public MemAreaNToken(C1XLBook book)
	  : base(book)
	{
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.MemAreaN;
		}
	}
}
