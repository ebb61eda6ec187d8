/*
 * Abstract base adding operand and operator counts and operand-based formatting to parsed tokens.
 */
using System.Diagnostics.CodeAnalysis;
using C1.Excel;

internal abstract class OperatorToken2 : ParsedToken
{
	public abstract int OperandCount { get; }

	public abstract int OperatorCount { get; }

	public abstract string Format(string[] operands);

	public OperatorToken2(C1XLBook book)
		: base(book)
	{
	}
}
