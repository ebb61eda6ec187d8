/*
 * Refers to a name by a zero-based name index and an index into the workbook's external sheet
 * table. ToString looks the name up first among external names and then among the workbook's own
 * named ranges. Sheets expands the external sheet entry into the sheets it spans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using C1.Excel;
using C1.Excel.Tokens;

internal class NameXToken : SheetRefToken
{
	private int supBookIndex;
	private int nameIndex;

	public NameXToken(C1XLBook book)
	  : base(book)
	{
		base.Class = StepKind.Reference;
		this.SupBookIndex = -1;
		this.NameIndex = -1;
	}

	public NameXToken(C1XLBook book, int supBookIndex, int nameIndex)
	  : this(book)
	{
		this.SupBookIndex = supBookIndex;
		this.NameIndex = nameIndex;
	}

	public int SupBookIndex
	{
		get
		{
			return this.supBookIndex;
		}
		set
		{
			this.supBookIndex = value;
		}
	}

	public int NameIndex
	{
		get
		{
			return this.nameIndex;
		}
		set
		{
			this.nameIndex = value;
		}
	}

	public XLSheet[] Sheets
	{
		get
		{
			List<XLSheet> list = new List<XLSheet>();
			// An index outside the table yields an empty array. Otherwise every sheet from the
			// first to the last index, inclusive, is returned.
			if (this.SupBookIndex >= 0 && this.SupBookIndex < this.Workbook.externSheets.Count)
			{
				TripleIndex entry = this.Workbook.externSheets[this.SupBookIndex];
				for (int index = entry.FirstSheetIndex; index <= entry.LastSheetIndex; index++)
					list.Add(this.Workbook.Sheets[index]);
			}
			return list.ToArray();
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
			return TokenType.NameX;
		}
	}

	public override void Read(BinaryReader reader)
	{
		base.Read(reader);
		this.SupBookIndex = reader.ReadUInt16();
		// The file stores the name index one-based; it is kept zero-based here, and Write adds the
		// 1 back.
		this.NameIndex = reader.ReadUInt16() - 1;
		reader.BaseStream.Position += 2;
	}

	public override void Write(BinaryWriter writer)
	{
		base.Write(writer);
		writer.Write((ushort)this.SupBookIndex);
		writer.Write((ushort)(this.NameIndex + 1));
		writer.Write((ushort)0);
	}

	public override string ToString()
	{
		if (this.NameIndex >= 0 && this.NameIndex < this.Workbook.externNames.Count)
		{
			DefinedName definedName = this.Workbook.externNames[this.NameIndex];
			StringBuilder stringBuilder = new StringBuilder();
			// A name whose formula is #REF! prints as the bare name. Otherwise the formula is
			// printed, prefixed by the name and ! unless SupBookIndex is -1, a value Read never
			// produces.
			if (definedName.Formula.Equals("#REF!"))
			{
				stringBuilder.Append(definedName.Name);
			}
			else
			{
				if (this.SupBookIndex != -1)
					stringBuilder.Append(definedName.Name).Append('!');
				stringBuilder.Append(definedName.Formula);
			}
			return stringBuilder.ToString();
		}
		if (this.NameIndex >= 0 && this.NameIndex < this.Workbook.NamedRanges.Count)
		{
			XLNamedRange xlNamedRange = this.Workbook.NamedRanges[this.NameIndex];
			// Falls back to the workbook's named ranges, prefixing the owning sheet's name when
			// the range's sheet index is valid. Empty ranges print nothing.
			if (!xlNamedRange.IsEmpty)
			{
				StringBuilder stringBuilder = new StringBuilder();
				if (xlNamedRange.SheetIndex >= 0 && xlNamedRange.SheetIndex < this.Workbook.Sheets.Count)
					stringBuilder.Append(this.Workbook.Sheets[xlNamedRange.SheetIndex].Name).Append('!');
				stringBuilder.Append(xlNamedRange.Name);
				return stringBuilder.ToString();
			}
		}
		return string.Empty;
	}
}
