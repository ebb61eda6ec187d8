/*
 * Refers to a workbook defined name by its one-based position in NamedRanges. The index is read
 * and written as a 2-byte value followed by two zero bytes.
 */
using System;
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class NameToken : TokenBase
{
	private int index;

	public NameToken(C1XLBook book)
	  : this(book, -1, StepKind.Reference)
	{
	}

	public NameToken(C1XLBook book, int index)
	  : this(book, index, StepKind.Reference)
	{
	}

	public NameToken(C1XLBook book, int index, StepKind stepKind)
	  : base(book)
	{
		this.Index = index;
		base.Class = stepKind;
	}

	public int Index
	{
		get
		{
			// Clamps to between 1 and the name count whenever a workbook is set: with 3 names, -1
			// gives 1 and 9 gives 3; with no names it gives 1.
			if (this.Workbook != null)
				return Math.Max(1, Math.Min(this.index, this.Workbook.NamedRanges.Count));
			return this.index;
		}
		set
		{
			this.index = value;
		}
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.Name;
		}
	}

	public override int ByteSize
	{
		get
		{
			return 5;
		}
	}

	public override void Read(BinaryReader reader)
	{
		base.Read(reader);
		this.Index = reader.ReadUInt16();
		reader.BaseStream.Position += 2;
	}

	public override void Write(BinaryWriter writer)
	{
		base.Write(writer);
		writer.Write((ushort)this.Index);
		writer.Write((ushort)0);
	}

	public override string ToString()
	{
		// Uses the raw field rather than the clamped Index, so an out-of-range index prints as
		// empty text. Hidden names drop their first six characters.
		if (this.index > 0 && this.index <= this.Workbook.NamedRanges.Count)
		{
			XLNamedRange xlNamedRange = this.Workbook.NamedRanges[this.index - 1];
			string text = xlNamedRange.Name;
			if (xlNamedRange.IsHiddenName)
				text = text.Substring(6);
			return XLCellRange.QuoteSheetName(text, true);
		}
		return string.Empty;
	}
}
