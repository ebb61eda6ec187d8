/*
 * Error form of the 3D reference, with the same storage and binary layout but its own kind code
 * and a question mark as text.
 */
using C1.Excel;
using C1.Excel.Tokens;

internal class RefErr3dToken : Ref3dToken
{
	public RefErr3dToken(C1XLBook book)
		: base(book)
	{
	}

	public RefErr3dToken(C1XLBook book, string sheetName, string address)
		: base(book, sheetName, address)
	{
	}

	public override TokenType Kind
	{
		get { return TokenType.RefErr3d; }
	}

	public override string ToString()
	{
		return "?";
	}
}
