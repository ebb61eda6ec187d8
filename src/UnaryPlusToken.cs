/*
 * Unary plus token; the inherited prefix layout puts '+' before its operand text.
 */
using C1.Excel;
using C1.Excel.Tokens;

internal class UnaryPlusToken : NaryOperatorToken
{
	public UnaryPlusToken(C1XLBook book)
		: base(book)
	{
	}

	public override TokenType Kind
	{
		get { return TokenType.Uplus; }
	}

	public override string ToString()
	{
		return "+";
	}
}
