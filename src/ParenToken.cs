/*
 * Parenthesis token that wraps exactly one operand in round brackets, both from its child tree and
 * from given operand strings.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using C1.Excel;
using C1.Excel.Tokens;

internal class ParenToken : NaryOperatorToken
{
	public ParenToken(C1XLBook book)
		: base(book)
	{
	}

	public override TokenType Kind
	{
		get { return TokenType.Paren; }
	}

	public override string Text
	{
		get
		{
			// Any child count other than one throws, with the kind name as message.
			if (this.Children.Count != 1)
				throw new System.FormatException(Kind.ToString());
			return "(" + this.Children[0].Text + ")";
		}
	}

	public override string Format(string[] operands)
	{
		// Only the first operand is used; an empty array throws.
		return "(" + operands[0] + ")";
	}

	public override string ToString()
	{
		return "()";
	}
}
