/*
 * A single-cell reference that names a sheet inside a formula, kept as sheet index, row, column,
 * per-axis reference types and an extern index used when writing. Read and Write use a 7-byte
 * record: code, a sheet-related index, row, and a column word carrying two reference-type bits.
 * The insertion callbacks shift the sheet, row and column so the reference follows its cell.
 * UpdateReferenceType derives the token's value class from the target cell while the class is
 * still None.
 */
using System;

using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using C1.Excel;
using C1.Excel.Tokens;

internal class Ref3dToken : SheetRefToken
{
	int m_sheetIndex;
	int m_row;
	int m_column;
	XLReferenceType m_rowRefType;
	XLReferenceType m_columnRefType;
	/// <summary>
	/// Written in place of the sheet index; Read maps the stored index to a sheet and leaves this
	/// field as it was.
	/// </summary>
	short m_externIndex;

	public Ref3dToken(C1XLBook book)
		: base(book)
	{
		m_sheetIndex = -1;
		m_row = -1;
		m_column = -1;
		m_rowRefType = XLReferenceType.Relative;
		m_columnRefType = XLReferenceType.Relative;
		// Because a class is set here, UpdateReferenceType does nothing for tokens made this way.
		this.Class = StepKind.Reference;
	}

	public Ref3dToken(C1XLBook book, string sheetName, string address)
		: base(book)
	{
		m_sheetIndex = book.Sheets.IndexOf(sheetName);
		// An unknown sheet name throws rather than leaving an index of -1.
		if (m_sheetIndex == -1)
			throw new IndexOutOfRangeException(sheetName);

		CellReference cellRef = new CellReference(address, book.ReferenceMode);
		m_row = cellRef.Row;
		m_column = cellRef.Column;
		m_rowRefType = cellRef.RowType;
		m_columnRefType = cellRef.ColumnType;
		// The class is still None here, so it is derived from the target cell.
		this.UpdateReferenceType();
	}

	public int SheetIndex
	{
		get { return m_sheetIndex; }
		set
		{
			m_sheetIndex = value;
		}
	}

	public int Row
	{
		get { return m_row; }
		set
		{
			m_row = value;
		}
	}
	
	public int Column
	{
		get { return m_column; }
		set
		{
			m_column = value;
		}
	}

	public XLReferenceType RowReferenceType
	{
		get { return m_rowRefType; }
		set
		{
			m_rowRefType = value;
		}
	}

	public XLReferenceType ColumnReferenceType
	{
		get { return m_columnRefType; }
		set
		{
			m_columnRefType = value;
		}
	}

	internal short ExternIndex
	{
		get { return m_externIndex; }
		set 
		{ 
			m_externIndex = value; 
		}
	}


	public override int ByteSize
	{
		get 
		{
			// One code byte plus three 2-byte fields.
			return 7;
		}
	}

	public override TokenType Kind
	{
		get { return TokenType.Ref3d; }
	}

	public override void Read(BinaryReader reader)
	{
		base.Read(reader);
		m_sheetIndex = TripleIndex.GetTriple(this.Workbook, reader.ReadUInt16()).FirstSheetIndex;
		m_row = reader.ReadUInt16();
		ushort value = reader.ReadUInt16();
		// Example: 0xC003 gives column 3 with both reference-type bits set.
		m_column = value & 0x3fff;
		m_rowRefType = (XLReferenceType)((value & 0x8000) >> 15);
		m_columnRefType = (XLReferenceType)((value & 0x4000) >> 14);
	}

	public override void Write(BinaryWriter writer)
	{
		this.UpdateReferenceType();
		base.Write(writer);
		writer.Write(m_externIndex);

		ushort value = 0x0000;
		if (m_rowRefType == XLReferenceType.Relative)
			value |= 0x8000;
		if (m_columnRefType == XLReferenceType.Relative)
			value |= 0x4000;
		// Mirrors Read: the row, then the column word with the relative flags in bits 15 and 14.
		writer.Write((ushort)m_row);
		value |= (ushort)m_column;
		writer.Write(value);
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		if (m_sheetIndex >= 0)
		{
			XLSheet sheet = this.Workbook.Sheets[m_sheetIndex];
			sb.Append(XLCellRange.QuoteSheetName(sheet.Name, true));
			sb.Append('!');
		}
		CellReference cellRef = new CellReference(m_row, m_column, m_rowRefType, m_columnRefType);
		sb.Append(cellRef.ToString());
		return sb.ToString();
	}

	internal override void OnSheetInserted(XLSheet sheet, int delta)
	{
		if (sheet == null || delta == 0)
			return;
		// Example: index 2 with one sheet inserted at index 1 gives 3; a sheet inserted at index 3
		// leaves it at 2.
		if (this.Workbook.Sheets.IndexOf(sheet) <= m_sheetIndex)
			m_sheetIndex += delta;
	}

	internal override void OnRowsInserted(XLSheet sheet, int row, int delta)
	{
		if (sheet == null || row < 0 || delta == 0)
			return;
		if (this.Workbook.Sheets.IndexOf(sheet) != m_sheetIndex)
			return;
		// Example: row 5 with 3 rows inserted at row 5 becomes 8; with rows inserted at row 6 it
		// stays 5.
		if (row <= m_row)
			m_row += delta;
	}

	internal override void OnColumnsInserted(XLSheet sheet, int column, int delta)
	{
		if (sheet == null || column < 0 || delta == 0)
			return;
		if (this.Workbook.Sheets.IndexOf(sheet) != m_sheetIndex)
			return;
		if (column <= m_column)
			m_column += delta;
	}

	protected void UpdateReferenceType()
	{
		// Runs only while the class is unresolved; Reference is the fallback, and it is kept when
		// the sheet index is out of range.
		if (this.Class != StepKind.None) return;
		this.Class = StepKind.Reference;
		XLSheet sheet = null;
		if (m_sheetIndex >= 0 && m_sheetIndex < this.Workbook.Sheets.Count)
			sheet = this.Workbook.Sheets[m_sheetIndex];
		XLCell cell = sheet != null ? sheet.GetCell(m_row, m_column) : null;
		if (cell != null && cell.FormulaData != null)
		{
			StepKind cls = StepKind.None;
			ParsedToken[] formula = cell.FormulaData.Tokens;
			// The first top-level token whose class differs from the running one sets that class,
			// and its descendants are skipped. Any later token of another class, None included,
			// forces Reference. A SharedFormulaToken whose class equals the running one makes the
			// result Value.
			for (int i = 0; i < formula.Length; i++)
			{
				if (formula[i].Class == cls)
				{
					if (formula[i] is SharedFormulaToken)
						cls = StepKind.Value;
				}
				else
				{
					if (cls != StepKind.None)
					{
						cls = StepKind.Reference;
						break;
					}
					cls = formula[i].Class;
					i += formula[i].NodeCount;
				}
			}
			this.Class = cls != StepKind.None ? cls : StepKind.Reference;
		}
		else if (cell != null && cell.Value != null)
		{
			// A cell holding a plain value gives Value; so does an existing sheet with no cell at
			// that position.
			this.Class = StepKind.Value;
		}
		else if (sheet != null && cell == null)
		{
			this.Class = StepKind.Value;
		}
	}
}
