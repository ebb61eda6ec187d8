/*
 * Represents a memory-area token carrying a reserved 32-bit value and an expression length. It
 * round-trips both through a 7-byte form and adds no text to the printed formula.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class MemAreaToken : TokenBase
{
	private int reserved;
	private int expressionLength;

	public MemAreaToken(C1XLBook book)
	  : base(book)
	{
		base.Class = StepKind.Value;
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
			return 7;
		}
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.MemArea;
		}
	}

	public override void Read(BinaryReader reader)
	{
		base.Read(reader);
		// The reserved value is kept so Write can emit it back unchanged.
		this.reserved = reader.ReadInt32();
		this.expressionLength = reader.ReadInt16();
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write(this.Code);
		writer.Write(this.reserved);
		writer.Write((short)this.expressionLength);
	}

	public override string ToString()
	{
		return string.Empty;
	}
}
