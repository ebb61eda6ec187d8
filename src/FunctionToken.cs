/*
 * Defines formula tokens that render in function-call form, NAME(arg1,arg2), plus the FunctionInfo
 * record describing a function's return and argument types. FunctionToken supplies the shared
 * rendering: Text builds the argument list from child tokens, Format builds it from strings
 * already produced for the operands, and both start from the subclass's ToString name. Each
 * subclass reads and writes its own fields in the same order after the base data, and its ByteSize
 * counts those bytes. AttrToken packs several variants into an option flag byte plus a 16-bit data
 * word, and that option decides its operand count, name, size and whether jump offsets follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using C1.Excel;
using C1.Excel.Tokens;

/// <summary>
/// base class for tokens formatted like a function call
/// </summary>
internal abstract class FunctionToken:OperatorToken2
{
    public FunctionToken(C1XLBook book)
        : base(book)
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
            // Zero here; AttrToken overrides this per option flag and falls back to this value
            // when no flag matches.
            return 0;
        }
    }
    public override int OperatorCount
    {
        get
        {
            return 0;
        }
    }
    public override string Text
    {
        get
        {
            // Walks the child tokens in stored order and trims each child's trailing spaces, e.g.
            // name SUM with children 'A1' and 'B2 ' gives 'SUM(A1,B2)'; with no children only the
            // name is returned, without parentheses.
            int cnt = Children.Count;
            StringBuilder b = new StringBuilder(ToString());
            // An AttrToken carrying the space flag with exactly one child renders as ';' followed
            // by that child instead of as a call.
            if (cnt == 1 && (this is AttrToken) && (((AttrToken)this).Option & TokenDataType.space) != 0)
            {
                return string.Format(";{0}", Children[0].Text);
            }
            else if (cnt > 0)
            {
                b.Append('(');
                for (int i = 0; i < cnt; i++)
                {
                    if (i > 0)
                        b.Append(',');
                    b.Append(Children[i].Text.TrimEnd());
                }
                b.Append(')');
            }
            return b.ToString();
        }
    }
    public override string Format(string[] operands)
    {
        // Same layout as Text but built from operand strings supplied in array order; an operand
        // that is only spaces trims to nothing, so operands '1' and ' ' under SUM yield 'SUM(1,)'.
        StringBuilder b = new StringBuilder(ToString());
        if (operands.Length == 1 && (this is AttrToken) && (((AttrToken)this).Option & TokenDataType.space) != 0)
        {
            return string.Format(";{0}", operands[0]);
        }
        else if (operands.Length > 0)
        {
            b.Append('(');
            for (int i = 0; i < operands.Length; i++)
            {
                if (i > 0)
                    b.Append(',');
                b.Append(operands[i].TrimEnd());
            }
            b.Append(')');
        }
        return b.ToString();
    }
}

/// <summary>
/// reference to a shared formula
/// </summary>
internal  class SharedFormulaToken:FunctionToken
{
    /// <summary>
    /// Zero-based row and column of the referenced cell; each is serialized as an unsigned 16-bit
    /// value, so only 0..65535 round-trips.
    /// </summary>
    private int row;
    private int column;

    public SharedFormulaToken(C1XLBook book)
        : base(book)
    {
    }

    public int Row
    {
        get
        {
            return row;
        }
        set
        {
            row = value;
        }
    }

    public int Column
    {
        get
        {
            return column;
        }
        set
        {
            column = value;
        }
    }

    public override int ByteSize
    {
        get
        {
            // Two 16-bit coordinates plus one byte, the same one-byte surplus the other fixed-size
            // tokens carry (IntToken is 3 for a 2-byte value).
            return 5;
        }
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Exp;
        }
    }

    #region IFormulaSerialization Members

    public override void Read(BinaryReader reader)
    {
        // Fields follow the base token data as row then column, and Write must keep that order.
        base.Read(reader);
        row = reader.ReadUInt16();
        column = reader.ReadUInt16();
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        // The casts keep only the low 16 bits of each coordinate.
        writer.Write((ushort)row);
        writer.Write((ushort)column);
    }
    #endregion

    public override string ToString()
    {
        // The row is shown one-based, so row 4 prints as '5' after the column letters.
        return string.Format("Shared {0}{1}", CellReference.ToColumnLetters(column), this.row + 1);
    }

    internal override void OnRowsInserted(XLSheet Sheet, int offsetExcStart, int count)
    {
        // Nothing shifts without a sheet, with a negative insertion point or with a zero count.
        if (Sheet == null || offsetExcStart < 0 || count == 0)
        {
            return;
        }
        // An insertion at or above the referenced row pushes it down: row 5 with 3 rows inserted
        // at 5 becomes 8, while an insertion at 6 leaves it at 5.
        if (offsetExcStart <= row)
        {
           row += count;
        }
    }

    internal override void OnColumnsInserted(XLSheet Sheet, int offsetExcStart, int count)
    {
        if (Sheet == null || offsetExcStart < 0 || count == 0)
        {
            return;
        }
        // Same rule for columns: column 2 with one column inserted at 0 becomes 3.
        if (offsetExcStart <= column)
        {
           column += count;
        }
    }
}

/// <summary>
/// table from that we want to calculate
/// </summary>
internal  class TableToken:FunctionToken
{
    /// <summary>
    /// Encoded like SharedFormulaToken's coordinates, but this token does not adjust them when rows
    /// or columns are inserted.
    /// </summary>
    private int row;
    private int column;

    public TableToken(C1XLBook book)
        : base(book)
    {
    }

    /// <summary>
    /// row of the table
    /// </summary>
    public int Row
    {
        get
        {
            return row;
        }
        set
        {
            row = value;
        }
    }

    /// <summary>
    /// column of the table
    /// </summary>
    public int Column
    {
        get
        {
            return column;
        }
        set
        {
            column = value;
        }
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Tbl;
        }
    }

    public override int ByteSize
    {
        get
        {
            return 5;
        }
    }

    #region IFormulaSerialization Members

    public override void Read(BinaryReader reader)
    {
        base.Read(reader);
        row = reader.ReadUInt16();
        column = reader.ReadUInt16();
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write((ushort)row);
        writer.Write((ushort)column);
    }
    #endregion

    public override string ToString()
    {
        // One-based row after the column letters, as in SharedFormulaToken.
        return string.Format("Table {0}{1}", CellReference.ToColumnLetters(column), this.row + 1);
    }
}

internal  class NatFormulaToken:FunctionToken
{
    public NatFormulaToken(C1XLBook book)
        :base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.NatFmla;
        }
    }

    public override string ToString()
    {
        // A bare '?', which FunctionToken turns into '?' or '?(args)'.
        return "?";
    }
}

/// <summary>
/// Attribute
/// </summary>
internal  class AttrToken:FunctionToken
{
    /// <summary>
    /// Bit flags selecting the attribute variant; several may be set, and each member tests them in
    /// its own fixed order.
    /// </summary>
    private TokenDataType option;
    /// <summary>
    /// A 16-bit word whose meaning depends on option: under choose it is the jump-offset count
    /// minus one; under mem the low byte is a function code and the high byte a parameter count.
    /// </summary>
    private int data;
    private List<ParsedToken> operands;
    private List<int> offsets;
    private int jumpOffset = -1;

    public AttrToken(C1XLBook book)
        : base(book)
    { 
    }

    public AttrToken(C1XLBook book, TokenDataType option, int val)
        : base(book)
    {
        Option = option;
        Data = val;
    }

    public AttrToken(C1XLBook book, Stage memOption, int val)
        : base(book)
    {
        Option = TokenDataType.mem;
        // Packs the code into the low byte and val into the high byte, e.g. code 0x05 with val 3
        // gives 0x0305; the mask keeps the word to 16 bits so it fits the short that Write emits.
        Data = ((byte)memOption | (val << 8)) & 0xFFFF;
    }

    public TokenDataType Option
    {
        get
        {
            return option;
        }
        set
        {
            option = value;
        }
    }

    public int Data
    {
        get
        {
            return data;
        }
        set
        {
            data = value;
        }
    }

    internal int JumpOffset
    {
        get
        {
            return jumpOffset;
        }
        set
        {
            jumpOffset = value;
        }
    }

    /// <summary>
    /// list of jump targets
    /// </summary>
    public List<int> Offsets
    {
        get
        {
            // Returns null unless the choose flag is set, so Read must assign option before it
            // touches this list.
            if ((option & TokenDataType.choose) != 0)
            {
                if (offsets == null)
                {
                    offsets = new List<int>();
                }
                return offsets;
            }
            return null;
        }
    }

    public List<ParsedToken> Operands
    {
        get
        {
            if ((option & TokenDataType.choose) != 0)
            {
                if (this.operands == null)
                {
                    this.operands = new List<ParsedToken>();
                }
                return this.operands;
            }
            return null;
        }
    }

    internal int ParamCount
    {
        get
        {
            // An exact comparison, not a flag test: mem combined with any other bit reports zero
            // parameters, and the setter then does nothing.
            if (option == TokenDataType.mem)
            {
                return data >> 8;
            }
            return 0;
        }
        set
        {
            if (option == TokenDataType.mem)
            {
                // Replaces the high byte and keeps the function code, e.g. data 0x0305 set to 2
                // becomes 0x0205.
                Data = (value << 8) | (data & 0xFF);
            }
        }
    }

    internal Stage FunctionCode
    {
        get
        {
            return (Stage)(byte)(data & 0xFF);
        }
        set
        {
            // Replaces only the low byte and keeps the parameter count in the high byte.
            data = (byte)value | (data & (0xFF00));
        }
    }

    public override int ByteSize
    {
        get
        {
            // Four bytes cover the option byte, the 16-bit data word and one more byte; with
            // choose, data 2 means three offsets, so the size is 4 + 2 * 3 = 10.
            if ((option & TokenDataType.choose) != 0)
            {
                // number of offsets is stored in field value +1
                return 4 + 2 * (data + 1);
            }
            return 4;
        }
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Attr;
        }
    }

    public override void Read(BinaryReader reader)
    {
        base.Read(reader);
        option = (TokenDataType)reader.ReadByte();
        // Read as signed 16 bits, matching the short that Write emits.
        data = reader.ReadInt16();
        if ((option & TokenDataType.choose) != 0)
        {
            // The inclusive bound reads data + 1 offsets, the count-plus-one rule that ByteSize
            // also applies.
            for (int i = 0; i <= data; i++)
            {
                Offsets.Add(reader.ReadUInt16());
            }
        }
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write((byte)option);
        writer.Write((short)data);
        if ((option & TokenDataType.choose) != 0)
        {
            // Writes every stored offset, so the output matches ByteSize only while Offsets.Count
            // equals data + 1.
            for (int i = 0; i < Offsets.Count; i++)
            {
                writer.Write((ushort)Offsets[i]);
            }
        }
    }

    public override int OperandCount
    {
        get
        {
            // Flags are tested in priority order and a combined value takes the first match: _if
            // together with space yields 1 from the _if test.
            if ((option & TokenDataType.semi) != 0)
                return 0;
            if ((option & TokenDataType._if) != 0)
                return 1;
            if ((option & TokenDataType.choose) != 0)
                return 0;
            if ((option & TokenDataType.space) != 0)
                return 1;
            if ((option & TokenDataType.sum) != 0)
                return 1;
            if ((option & TokenDataType.baxcel) != 0)
                return 0;
            if ((option & TokenDataType.mem) != 0)
                return 0;
            else
                return base.OperandCount;
        }
    }

    public override string Text
    {
        get
        {
            // Always throws, with the kind name as the message; attribute tokens become text only
            // through Format.
            throw new FormatException( this.Kind.ToString());
        }
    }

    public override string ToString()
    {
        // Appends one name per set flag in this order; semi and space add nothing and mem adds a
        // single space, so sum alone gives 'SUM' and semi alone gives an empty string.
        StringBuilder b = new StringBuilder();
        if ((option & TokenDataType.semi) != 0)
        {
            b.Append(string.Empty);
        }
        if ((option & TokenDataType._if) != 0)
        {
            b.Append("IF");
        }
        if ((option & TokenDataType.choose) != 0)
        {
            b.Append("CHOOSE");
        }
        if ((option & TokenDataType.space) != 0)
        {
            b.Append(string.Empty);
        }
        if ((option & TokenDataType.sum) != 0)
        {
            b.Append("SUM");
        }
        if ((option & TokenDataType.baxcel) != 0)
        {
            b.Append("ATTR(baxcel)");
        }
        if ((option & TokenDataType.mem) != 0)
        {
            b.Append(' ');
        }
        return b.ToString();
    }

    public override string Format(string[] operands)
    {
        // Branches are tested in order and the first match wins.
        if ((option & TokenDataType.semi) != 0)
        {
            return string.Empty;
        }
        else if ((option & TokenDataType._if) != 0 && operands.Length == 1 && operands[0].StartsWith("SPECIAL"))
        {
            // Rewrites a single SPECIAL operand into IF form, e.g. 'SPECIAL(A1,B1)' becomes
            // 'IF(A1,B1)', and removes every 'GOTO'; any other _if case falls through to the later
            // tests.
            return operands[0].Replace("SPECIAL", "IF").Replace("GOTO", string.Empty);
        }
        else if ((option & TokenDataType.choose) != 0)
        {
            // A CHOOSE jump table renders as nothing.
            return string.Empty;
        }
        else if ((option & TokenDataType.space) != 0 && operands.Length == 1)
        {
            // A space attribute passes its one operand through unchanged.
            return operands[0];
        }
        else if ((option & TokenDataType.sum) != 0)
        {
            // Produces 'SUM(...)', because ToString returns SUM for this flag.
            return base.Format(operands);
        }
        else if ((option & TokenDataType.mem) != 0)
        {
            // Prefixes each operand with a space, so operands 'A1' and 'B1' give ' A1 B1'.
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < operands.Length; i++)
            {
                b.Append(' ');
                b.Append(operands[i]);
            }
            return b.ToString();
        }
        return base.Format(operands);
    }
}

/// <summary>
/// sheet table
/// </summary>
internal  class SheetToken:FunctionToken
{
    public SheetToken(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Sheet;
        }
    }

    public override string ToString()
    {
        return "?";
    }
}

/// <summary>
/// end of sheet table
/// </summary>
internal  class EndSheetToken:FunctionToken
{
    public EndSheetToken(C1XLBook book)
        : base(book)
    { 
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.EndSheet;
        }
    }

    public override string ToString()
    {
        return "?";
    }
}

/// <summary>
/// describes the return type and parameter types of a function
/// </summary>
internal struct FunctionInfo
{
    public bool IsVolatile;
    public FuncItemType ItemType;
    /// <summary>
    /// The signed constraint is kept as passed, and only its absolute value sizes ArgTypes, so -3
    /// and 3 both give three entries.
    /// </summary>
    public int ArgCount;
    public StepKind ReturnType;
    /// <summary>
    /// list of parameter types
    /// </summary>
    public StepKind[] ArgTypes;

    /// <summary>
    /// if all parameters share one type
    /// </summary>
    public FunctionInfo(FuncItemType ftype, string name, StepKind _retval, int _constraint, StepKind _params)
        : this(ftype, name, false, _retval, _constraint, _params)
    {
    }

    /// <summary>
    /// if parameter types are given one by one
    /// </summary>
    public FunctionInfo(FuncItemType ftype, string name, StepKind _retval, int _constraint, params StepKind[] _params)
        : this(ftype, name, false, _retval, _constraint, _params)
    {
    }

    /// <summary>
    /// if all parameters share one type
    /// </summary>
    public FunctionInfo(FuncItemType ftype, string name, bool opt, StepKind _retval, int _constraint, StepKind _params)
    {
        this.ItemType = ftype;
        this.IsVolatile = opt;
        this.ArgCount = _constraint;
        this.ReturnType = _retval;
        ArgTypes = null;
        // Zero leaves ArgTypes null; otherwise the single type is repeated |constraint| times,
        // e.g. -3 with Reference gives three Reference entries.
        if (_constraint != 0)
        {
            int cnt = Math.Abs(_constraint);
            ArgTypes = new StepKind[cnt];
            for (int i = 0; i < cnt; i++)
            {
                ArgTypes[i] = _params;
            }
        }
    }

    /// <summary>
    /// if parameter types are given one by one
    /// </summary>
    public FunctionInfo(FuncItemType ftype, string name, bool opt, StepKind _retval, int _constraint, StepKind[] _params)
    {
        this.ItemType = ftype;
        this.IsVolatile = opt;
        this.ArgCount = _constraint;
        this.ReturnType = _retval;
        // Stores the caller's array itself as ArgTypes; its length is not checked against the
        // constraint.
        this.ArgTypes = _params;
    }

    /// <summary>
    /// empty definition
    /// </summary>
    public static FunctionInfo Empty
    {
        get
        {
            // The literal zeros convert to StepKind, and the zero constraint leaves ArgTypes null;
            // IsUnknown is true for this value.
            return new FunctionInfo(FuncItemType.UNKNOWN, null, true, 0, 0, 0);
        }
    }

    /// <summary>
    /// SPECIAL function definition
    /// </summary>
    public static FunctionInfo Special
    {
        get
        {
            // Three Reference argument slots with ArgCount -3; IsSpecial is true for this value.
            return new FunctionInfo(FuncItemType.SPECIAL, "SPECIAL", true, StepKind.Reference, -3, StepKind.Reference);
        }
    }

    /// <summary>
    /// returns true, if nothing is defined
    /// </summary>
    public bool IsUnknown
    {
        get
        {
            return ItemType == FuncItemType.UNKNOWN;
        }
    }

    /// <summary>
    /// returns true, if the function is the special function, which requires a different treatment
    /// </summary>
    public bool IsSpecial
    {
        get
        {
            return ItemType == FuncItemType.SPECIAL;
        }
    }
}
