/*
 * Defines the infix operator tokens: a shared base renders two operands around the operator
 * symbol, and each subclass supplies only its kind and symbol. There are two renderings: Text
 * works from child tokens, which hold the right operand first, and Format works from operand
 * strings in left-to-right order. A single operand renders in prefix form, e.g. '-A1'.
 */
using System;
using C1.Excel;
using C1.Excel.Tokens;

/// <summary>
/// represents an arithmetic or comparative operator
/// </summary>
internal abstract class OperatorToken:OperatorToken2
{
    public OperatorToken(C1XLBook book)
        :base(book)
    { 
    }
    public override bool IsOperator
    {
        get { return true; }
    }
    public override int OperandCount
    {
        get
        {
            // Binary by default; Format uses this count to decide whether a full pair is present.
            return 2;
        }
    }
    public override int OperatorCount
    {
        get
        {
            return 0;
        }
    }
    public override String Text
    {
        get
        {
            int cnt = Children.Count;
            if (cnt == 2)
            {
                // Children hold the right operand at index 0, so children 'B1' and 'A1' under +
                // render as 'A1+B1'.
                return Children[1].Text + this.ToString() + Children[0].Text;
            }
            else if (cnt == 1)
            {
                // A single child gives prefix form, such as '-A1'.
                return this.ToString() + Children[0].Text;
            }
            else
            {
                // Any other child count is rejected, with the kind name as the message.
                throw new FormatException( this.Kind.ToString());
            }
        }
    }
    public override string Format(string[] operands)
    {
        // With fewer operands than OperandCount, one operand gives prefix form, and null or an
        // empty array gives the symbol alone.
        if (operands == null || operands.Length < OperandCount)
        {
            if (operands != null && operands.Length == 1)
            {
                return ToString() + operands[0];
            }
            return ToString();
        }
        // Here the left operand comes first, the reverse of Children, and any operand beyond the
        // second is ignored.
        return operands[0] + ToString() + operands[1];
    }
}

/// <summary>
/// "+" operator
/// </summary>
internal  class AddOperator:OperatorToken
{
    public AddOperator(C1XLBook book)
        :base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Add;
        }
    }

    public override string ToString()
    {
        return "+";
    }
}

/// <summary>
/// "-" operator
/// </summary>
internal  class SubtractOperator:OperatorToken
{
    public SubtractOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Sub;
        }
    }

    public override string ToString()
    {
        return "-";
    }
}

/// <summary>
/// "*" operator
/// </summary>
internal  class MultiplyOperator:OperatorToken
{
    public MultiplyOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Mul;
        }
    }

    public override string ToString()
    {
        return "*";
    }
}

/// <summary>
/// "/" operator
/// </summary>
internal  class DivideOperator:OperatorToken
{
    public DivideOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Div;
        }
    }

    public override string ToString()
    {
        return "/";
    }
}

/// <summary>
/// "^" operator
/// </summary>
internal  class PowerOperator:OperatorToken
{
    public PowerOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Power;
        }
    }

    public override string ToString()
    {
        return "^";
    }
}

/// <summary>
/// "&amp;" operator
/// </summary>
internal  class ConcatOperator:OperatorToken
{
    public ConcatOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Concat;
        }
    }

    public override int OperatorCount
    {
        get
        {
            // Concatenation is the only operator here that reports 1 instead of the inherited 0.
            return 1;
        }
    }

    public override string ToString()
    {
        return "&";
    }
}

/// <summary>
/// "&lt;" operator
/// </summary>
internal  class LessThanOperator:OperatorToken
{
    public LessThanOperator(C1XLBook book)
        :base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.LT;
        }
    }

    public override string ToString()
    {
        return "<";
    }
}

/// <summary>
/// "&lt;=" operator
/// </summary>
internal  class LessEqualOperator:OperatorToken
{
    public LessEqualOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.LE;
        }
    }

    public override string ToString()
    {
        return "<=";
    }
}

/// <summary>
/// "=" operator
/// </summary>
internal  class EqualOperator:OperatorToken
{
    public EqualOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.EQ;
        }
    }

    public override string ToString()
    {
        return "=";
    }
}

/// <summary>
/// "&gt;=" operator
/// </summary>
internal  class GreaterEqualOperator:OperatorToken
{
    public GreaterEqualOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.GE;
        }
    }

    public override string ToString()
    {
        return ">=";
    }
}

/// <summary>
/// "&gt;" operator
/// </summary>
internal  class GreaterThanOperator:OperatorToken
{
    public GreaterThanOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.GT;
        }
    }

    public override string ToString()
    {
        return ">";
    }
}

/// <summary>
/// "&lt;&gt;" operator
/// </summary>
internal  class NotEqualOperator:OperatorToken
{
    public NotEqualOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.NE;
        }
    }

    public override string ToString()
    {
        return "<>";
    }
}

/// <summary>
/// " " operator
/// </summary>
internal  class IntersectOperator:OperatorToken
{
    public IntersectOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Isect;
        }
    }

    public override string ToString()
    {
        // The symbol is a single space, so an intersection renders as 'A1:C3 B2:D4'.
        return " ";
    }
}

/// <summary>
/// "," operator
/// </summary>
internal  class UnionOperator:OperatorToken
{
    public UnionOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Union;
        }
    }

    public override string ToString()
    {
        // A comma joins references into a union, e.g. 'A1,B2'.
        return ",";
    }
}

/// <summary>
/// ":" operator
/// </summary>
internal  class RangeOperator:OperatorToken
{
    public RangeOperator(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Range;
        }
    }

    public override string ToString()
    {
        // A colon between two references gives a range such as 'A1:B2'.
        return ":";
    }
}
