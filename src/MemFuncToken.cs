/*
 * Represents a 3-byte memory-function token made of the code and a 16-bit expression length. It
 * has the Value class and prints no text.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class MemFuncToken : TokenBase
{
	private int expressionLength;

	public MemFuncToken(C1XLBook book)
	  : this(book, 0)
	{
	}

	public MemFuncToken(C1XLBook book, int expressionLength)
	  : base(book)
	{
		base.Class = StepKind.Value;
		this.expressionLength = expressionLength;
	}

	public int ExpressionLength
	{
		get
		{
			return this.expressionLength;
		}
		set
		{
			this.expressionLength = value;
		}
	}

	public override int ByteSize
	{
		get
		{
			return 3;
		}
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.MemFunc;
		}
	}

	public override void Read(BinaryReader reader)
	{
		base.Read(reader);
		this.expressionLength = reader.ReadInt16();
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write(this.Code);
		// The length is cast to short, so values above 32767 wrap when written and read back as
		// negative.
		writer.Write((short)this.expressionLength);
	}

	public override string ToString()
	{
		return string.Empty;
	}
}
