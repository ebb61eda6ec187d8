/*
 * Unary minus token; the inherited prefix layout puts '-' before its operand text.
 */
using C1.Excel;
using C1.Excel.Tokens;

internal class UnaryMinusToken : NaryOperatorToken
{
	public UnaryMinusToken(C1XLBook book)
		: base(book)
	{
	}

	public override TokenType Kind
	{
		get { return TokenType.Uminus; }
	}

	public override string ToString()
	{
		return "-";
	}
}
