/*
 * Operator token with an empty symbol, so its text is just its operands joined together.
 */
using System;
using C1.Excel;
using C1.Excel.Tokens;

internal class NoToken : NaryOperatorToken
{
	public NoToken(C1XLBook book)
		: base(book)
	{
	}

	public override TokenType Kind
	{
		get { return TokenType.No; }
	}

	public override string ToString()
	{
		return String.Empty;
	}
}
