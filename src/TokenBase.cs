/*
 * Abstract base for the tokens here, passing the workbook on to ParsedToken.
 */
using C1.Excel;

internal abstract class TokenBase : ParsedToken
{
	public TokenBase(C1XLBook book)
	  : base(book)
	{
	}
}
