/*
 * Base for every formula token: it holds the owning workbook, a value class and the child tokens,
 * and defines the byte encoding. ReadToken reads the leading byte and takes the class from its top
 * three bits and the token type from its low six. It then creates the matching subclass, rewinds
 * one byte and lets that subclass's Read parse the whole record, code byte included. Write emits
 * Code, which subclasses follow with their own data. The insertion callbacks let reference tokens
 * shift their positions.
 */
using System;
using System.Collections.Generic;

using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal abstract class ParsedToken
{
	C1XLBook m_book;
	/// <summary>
	/// None means unresolved; Ref3dToken.UpdateReferenceType acts only while it holds None.
	/// </summary>
	StepKind m_class = StepKind.None;
	/// <summary>
	/// Operand subtrees used by Text and NodeCount.
	/// </summary>
	List<ParsedToken> m_children = new List<ParsedToken>();

	public abstract TokenType Kind { get; }

	public ParsedToken(C1XLBook book)
	{
		m_book = book;
	}

	public virtual string Text
	{
		get { return ToString(); }
	}

	public virtual int ByteSize
	{
		get { return 1; }
	}
	
	public virtual bool IsOperator
	{
		get { return false; }
	}

	public List<ParsedToken> Children
	{
		get { return m_children; }
	}

	/// <summary>
	/// Counts all descendants but not this token. Example: two leaf children give 2; if one of them
	/// has a child, 3.
	/// </summary>
	public int NodeCount
	{
		get
		{
			int total = 0;
			foreach (ParsedToken op in Children)
			{
				total += op.NodeCount;
				total++;
			}
			return total;
		}
	}

	public StepKind Class
	{
		get { return m_class; }
		set
		{
			if (m_class == value)
				return;
			m_class = value;
		}
	}

	public C1XLBook Workbook
	{
		get { return m_book; }
	}

	internal byte Code
	{
		// Class goes in bits 5 to 7, and only the low 5 bits of Kind are kept. Example: class 2
		// with kind 0x3A gives 0x5A.
		get { return (byte)(((byte)Class << 5) | ((byte)Kind & 0x1F)); }
	}

	internal FileFormat FileFormat
	{
		get { return FileFormat.Biff8; }
	}

	internal void SetClass(byte classId)
	{
		// Keeps the top three bits only; 0x5A gives class 2.
		Class = (StepKind)(classId >> 5);
	}

	public virtual void Read(BinaryReader reader)
	{
		// Consumes only the leading code byte; subclasses either call this first or read the byte
		// themselves.
		SetClass(reader.ReadByte());
	}

	public virtual void Write(BinaryWriter writer)
	{
		writer.Write(Code);
	}

	public ParsedToken CloneFor(C1XLBook book)
	{
		// Shallow copy: the clone shares the Children list with the original, so adding a child to
		// one shows in both.
		ParsedToken token = (ParsedToken)MemberwiseClone();
		token.m_book = book;
		return token;
	}

	public static ParsedToken ReadToken(BinaryReader reader, C1XLBook book)
	{
		ParsedToken token = null;
		byte classId = reader.ReadByte();
		StepKind valClass = (StepKind)(classId >> 5);
		// When bit 6 is set, bit 5 is forced on before the low six bits are kept, undoing the
		// masking in Code. Example: 0x5A becomes 0x7A, giving type 0x3A.
		TokenType tokenCode = (TokenType)(((classId & 0x40) != 0 ? classId | 0x20 : classId) & 0x3F);
		switch (tokenCode)
		{
			case TokenType.No:
				token = new NoToken(book);
				break;
			case TokenType.Exp:
				token = new SharedFormulaToken(book);
				break;
			case TokenType.Tbl:
				long pos = reader.BaseStream.Position;
				byte[] bs = new byte[40];
				reader.Read(bs, 0, 40);
				reader.BaseStream.Position = pos;
				token = new TableToken(book);
				break;
			case TokenType.Add:
				token = new AddOperator(book);
				break;
			case TokenType.Sub:
				token = new SubtractOperator(book);
				break;
			case TokenType.Mul:
				token = new MultiplyOperator(book);
				break;
			case TokenType.Div:
				token = new DivideOperator(book);
				break;
			case TokenType.Power:
				token = new PowerOperator(book);
				break;
			case TokenType.Concat:
				token = new ConcatOperator(book);
				break;
			case TokenType.LT:
				token = new LessThanOperator(book);
				break;
			case TokenType.LE:
				token = new LessEqualOperator(book);
				break;
			case TokenType.EQ:
				token = new EqualOperator(book);
				break;
			case TokenType.GE:
				token = new GreaterEqualOperator(book);
				break;
			case TokenType.GT:
				token = new GreaterThanOperator(book);
				break;
			case TokenType.NE:
				token = new NotEqualOperator(book);
				break;
			case TokenType.Isect:
				token = new IntersectOperator(book);
				break;
			case TokenType.Union:
				token = new UnionOperator(book);
				break;
			case TokenType.Range:
				token = new RangeOperator(book);
				break;
			case TokenType.Uplus:
				token = new UnaryPlusToken(book);
				break;
			case TokenType.Uminus:
				token = new UnaryMinusToken(book);
				break;
			case TokenType.Percent:
				token = new PercentToken(book);
				break;
			case TokenType.Paren:
				token = new ParenToken(book);
				break;
			case TokenType.MissArg:
				token = new MissingArgToken(book);
				break;
			case TokenType.Str:
				token = new StringToken(book);
				break;
			case TokenType.NatFmla:
				token = new NatFormulaToken(book);
				break;
			case TokenType.Attr:
				token = new AttrToken(book);
				break;
			case TokenType.Sheet:
				token = new SheetToken(book);
				break;
			case TokenType.EndSheet:
				token = new EndSheetToken(book);
				break;
			case TokenType.Err:
				token = new ErrorToken(book);
				break;
			case TokenType.Bool:
				token = new BoolToken(book);
				break;
			case TokenType.Int:
				token = new IntToken(book);
				break;
			case TokenType.Num:
				token = new NumberToken(book);
				break;
			case TokenType.Array:
				token = new ArrayToken(book);
				break;
			case TokenType.Func:
				token = new FuncToken(book);
				break;
			case TokenType.FuncVar:
				token = new FuncVarToken(book);
				break;
			case TokenType.Name:
				token = new NameToken(book);
				break;
			case TokenType.Ref:
				token = new RefToken(book);
				break;
			case TokenType.Area:
				token = new AreaToken(book);
				break;
			case TokenType.MemArea:
				token = new MemAreaToken(book);
				break;
			case TokenType.MemErr:
				token = new MemErrToken(book);
				break;
			case TokenType.MemFunc:
				token = new MemFuncToken(book);
				break;
			case TokenType.RefErr:
				token = new RefErrToken(book);
				break;
			case TokenType.AreaErr:
				token = new AreaErrToken(book);
				break;
			case TokenType.RefN:
				token = new RefNToken(book);
				break;
			case TokenType.AreaN:
				token = new AreaNToken(book);
				break;
			case TokenType.MemAreaN:
				token = new MemAreaNToken(book);
				break;
			case TokenType.NameX:
				token = new NameXToken(book);
				break;
			case TokenType.Ref3d:
				token = new Ref3dToken(book);
				break;
			case TokenType.Area3d:
				token = new Area3dToken(book);
				break;
			case TokenType.RefErr3d:
				token = new RefErr3dToken(book);
				break;
			case TokenType.AreaErr3d:
				token = new Area3dErrorToken(book);
				break;
		}
		// Unknown codes return null, with the code byte already consumed.
		if (token != null)
		{
			// Step back so the token's own Read consumes the code byte again.
			reader.BaseStream.Position--;
			token.Class = valClass;
			token.Read(reader);
		}
		return token;
	}

	/// <summary>
	/// Default no-op; reference tokens override these callbacks to keep their positions valid after
	/// insertions.
	/// </summary>
	internal virtual void OnSheetInserted(XLSheet sheet, int delta)
	{

	}

	internal virtual void OnRowsInserted(XLSheet sheet, int row, int delta)
	{
	}

	internal virtual void OnColumnsInserted(XLSheet sheet, int column, int delta)
	{
	}
}
