/*
 * Base for operator tokens that report zero operators and one operand. Their text is their own
 * symbol placed before their operands.
 */
using System.Linq;
using System.Text;
using C1.Excel;

internal abstract class NaryOperatorToken : OperatorToken2
{
	public NaryOperatorToken(C1XLBook book)
		: base(book)
	{
	}

	public override int OperatorCount
	{
		get { return 0; }
	}

	public override int OperandCount
	{
		get { return 1; }
	}

	public override bool IsOperator
	{
		get { return true; }
	}

	public override string Text
	{
		get
		{
			// The token's ToString comes first, then each child's Text in order with no
			// separators.
			int len = this.Children.Count;
			StringBuilder sb = new StringBuilder(base.Text);
			for (int i = 0; i < len; i++)
			{
				sb.Append(this.Children[i].Text);
			}
			return sb.ToString();
		}
	}

	public override string Format(string[] operands)
	{
		// Same prefix layout using ready-made operand strings; an empty array gives the symbol
		// alone.
		StringBuilder sb = new StringBuilder(ToString());
		for (int i = 0; i < operands.Length; i++)
		{
			sb.Append(operands[i]);
		}
		return sb.ToString();
	}
}
