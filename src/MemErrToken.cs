/*
 * Represents a memory-error token of seven bytes: the code, four ignored bytes and a 16-bit
 * expression length. It prints as ERR#.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class MemErrToken : TokenBase
{
	private int expressionLength;

	public MemErrToken(C1XLBook book)
	  : base(book)
	{
		// Stays -1 until Read fills it, and is written as -1 if never read.
		this.expressionLength = -1;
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
			return TokenType.MemErr;
		}
	}

	public override void Read(BinaryReader reader)
	{
		base.Read(reader);
		reader.BaseStream.Position += 4;
		this.expressionLength = reader.ReadInt16();
	}

	public override void Write(BinaryWriter writer)
	{
		base.Write(writer);
		writer.Write(0);
		writer.Write((short)this.expressionLength);
	}

	public override string ToString()
	{
		return "ERR#";
	}
}
