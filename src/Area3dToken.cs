/*
 * A rectangular cell area inside a parsed formula that can span several sheets, extending the
 * single-cell 3D reference with an end sheet and a far corner. The base class keeps the first
 * sheet, the first corner and their reference types; this class adds the end sheet, last row, last
 * column and their types. The token is built from an address string or read from an 11-byte binary
 * record. It is written back in the same layout and rendered as text. When sheets, rows or columns
 * are inserted, it shifts through the base callbacks and then its own.
 */
using System;

using System.Linq;
using System.Text;
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class Area3dToken : Ref3dToken
{
	/// <summary>
	/// Last sheet of the span; -1 until set, and equal to SheetIndex for a single-sheet area.
	/// </summary>
	int m_endSheetIndex;
	/// <summary>
	/// Far corner of the area; the near corner is the base Row and Column.
	/// </summary>
	int m_lastRow;
	int m_lastColumn;
	XLReferenceType m_lastRowRefType;
	XLReferenceType m_lastColumnRefType;
	
	public Area3dToken(C1XLBook book)
		: base(book)
	{
		Row = -1;
		Column = -1;
		m_endSheetIndex = -1;
		RowReferenceType = XLReferenceType.Relative;
		ColumnReferenceType = XLReferenceType.Relative;
	}

	/// <summary>
	/// Takes either Sheet!A1:B2, whose far corner comes from a second range if CellRangeList yields
	/// one, or Sheet1!A1:Sheet2!B2, whose part after the colon sets the end sheet and far corner.
	/// Without a colon or a sheet name, nothing is set here.
	/// </summary>
	public Area3dToken(C1XLBook book, string address)
		: base(book)
	{
		CellRangeList cellRef;
		string sheetName;

		int colon = address.IndexOf(':');
		if (colon > 0)
		{
			string tmpAddress = address.Substring(colon + 1);
			bool hasSheet2 = tmpAddress.IndexOf('!') > 0;
			// Keep only the first corner so the sheet-qualified second part is parsed on its own
			// below.
			if (hasSheet2)
				address = address.Substring(0, colon);
			if (TryParse(book, address, out sheetName, out cellRef))
			{
				SheetIndex = m_endSheetIndex = book.Sheets.IndexOf(sheetName);
				Row = cellRef.Ranges[0].Row;
				Column = cellRef.Ranges[0].Column;
				RowReferenceType = cellRef.Ranges[0].RowType;
				ColumnReferenceType = cellRef.Ranges[0].ColumnType;
				if (cellRef.Ranges.Length > 1)
				{
					m_lastRow = cellRef.Ranges[1].Row;
					m_lastColumn = cellRef.Ranges[1].Column;
					m_lastRowRefType = cellRef.Ranges[1].RowType;
					m_lastColumnRefType = cellRef.Ranges[1].ColumnType;
				}
			}
			if (hasSheet2 && TryParse(book, tmpAddress, out sheetName, out cellRef))
			{
				m_endSheetIndex = book.Sheets.IndexOf(sheetName);
				m_lastRow = cellRef.Ranges[0].Row;
				m_lastColumn = cellRef.Ranges[0].Column;
				m_lastRowRefType = cellRef.Ranges[0].RowType;
				m_lastColumnRefType = cellRef.Ranges[0].ColumnType;
			}
		}

		// Multi-cell areas whose first-corner types are both relative get the reference class;
		// Count uses the far corner, which stays 0 if never set.
		if (Count > 1 && RowReferenceType == XLReferenceType.Relative && ColumnReferenceType == XLReferenceType.Relative)
			this.Class = StepKind.Reference;
	}

	/// <summary>
	/// Splits on '!' and returns true only when a non-empty sheet name comes before it; cellRef is
	/// still built on false, but callers ignore it then.
	/// </summary>
	bool TryParse(C1XLBook book, string address, out string sheetName, out CellRangeList cellRef)
	{
		string[] sheetAddress = address.Split('!');
		sheetName = String.Empty;
		if (sheetAddress.Length == 1)
			cellRef = new CellRangeList(sheetAddress[0], book.ReferenceMode);
		else
		{
			sheetName = sheetAddress[0];
			cellRef = new CellRangeList(sheetAddress[1], book.ReferenceMode);
		}
		return !String.IsNullOrEmpty(sheetName);
	}

	public int EndSheetIndex
	{
		get { return m_endSheetIndex; }
		set
		{
			m_endSheetIndex = value;
		}
	}

	public int LastRow
	{
		get { return m_lastRow; }
		set
		{
			m_lastRow = value;
		}
	}

	public int LastColumn
	{
		get { return m_lastColumn; }
		set
		{
			m_lastColumn = value;
		}
	}

	public XLReferenceType LastRowReferenceType
	{
		get { return m_lastRowRefType; }
		set
		{
			m_lastRowRefType = value;
		}
	}

	public XLReferenceType LastColumnReferenceType
	{
		get { return m_lastColumnRefType; }
		set
		{
			m_lastColumnRefType = value;
		}
	}


	public int Count
	{
		get 
		{
			// Example: Row 2, LastRow 4, Column 1, LastColumn 3 gives 3 * 3 = 9 cells.
			return (m_lastRow - Row + 1) * (m_lastColumn - Column + 1);
		}
	}

	public override int ByteSize
	{
		get
		{
			// One code byte, a 2-byte extern index, then four 2-byte fields: 1 + 2 + 8 = 11.
			return 11;
		}
	}

	public override TokenType Kind
	{
		get { return TokenType.Area3d; }
	}

	public override void Read(BinaryReader reader)
	{
		this.SetClass(reader.ReadByte());

		// The stored index maps to a sheet span, which gives both the first and the end sheet.
		TripleIndex xti = TripleIndex.GetTriple(this.Workbook, reader.ReadUInt16());
		this.SheetIndex = xti.FirstSheetIndex;
		this.EndSheetIndex = xti.LastSheetIndex;
		Row = reader.ReadUInt16();
		m_lastRow = reader.ReadUInt16();
		// Both rows come first, then the two column words; each word keeps its column in the low
		// 14 bits and its row and column reference types in bits 15 and 14.
		ushort value = reader.ReadUInt16();
		ushort value1 = reader.ReadUInt16();
		Column = value & 0x3fff;
		m_lastColumn = value1 & 0x3fff;
		RowReferenceType = (XLReferenceType)((value & 0x8000) >> 15);
		ColumnReferenceType = (XLReferenceType)((value & 0x4000) >> 14);
		m_lastRowRefType = (XLReferenceType)((value1 & 0x8000) >> 15);
		m_lastColumnRefType = (XLReferenceType)((value1 & 0x4000) >> 14);
	}

	public override void Write(BinaryWriter writer)
	{
		// Resolve the class first, because Code embeds it.
		this.UpdateReferenceType();

		writer.Write(this.Code);
		// The extern index goes to the stream, not the sheet indices.
		writer.Write((ushort)ExternIndex);

		ushort value = 0x0000;
		ushort value1 = 0x0000;
		if (RowReferenceType == XLReferenceType.Relative)
			value |= 0x8000;
		if (ColumnReferenceType == XLReferenceType.Relative)
			value |= 0x4000;
		if (m_lastRowRefType == XLReferenceType.Relative)
			value1 |= 0x8000;
		if (m_lastColumnRefType == XLReferenceType.Relative)
			value1 |= 0x4000;
		writer.Write((ushort)Row);
		// The far corner is cut to 16 bits, then clamped to the workbook's last row and last
		// column.
		writer.Write((ushort)Math.Min(this.Workbook.MaxRows - 1, (int)(ushort)m_lastRow));
		value |= (ushort)Column;
		value1 |= (ushort)Math.Min(this.Workbook.MaxColumns - 1, (int)(ushort)m_lastColumn);
		writer.Write(value);
		writer.Write(value1);
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		// Yields for example Sheet1:Sheet3!A1:B2, or Sheet1!A1:B2 when both sheet indices match;
		// there is no prefix when SheetIndex is -1.
		if (SheetIndex != -1)
		{
			sb.Append(XLCellRange.QuoteSheetName(this.Workbook.Sheets[SheetIndex].Name, true));
			if (m_endSheetIndex != SheetIndex)
			{
				sb.Append(':');
				sb.Append(XLCellRange.QuoteSheetName(this.Workbook.Sheets[m_endSheetIndex].Name, true));
			}
			sb.Append('!');
		}
		CellReference cellRef = new CellReference(Row, Column, RowReferenceType, ColumnReferenceType);
		sb.Append(cellRef.ToString());
		sb.Append(':');
		cellRef = new CellReference(m_lastRow, m_lastColumn, m_lastRowRefType, m_lastColumnRefType);
		sb.Append(cellRef.ToString());
		return sb.ToString();
	}

	internal override void OnSheetInserted(XLSheet sheet, int delta)
	{
		if (sheet == null || delta == 0)
			return;
		// Shift the end sheet when the new sheet lands at or before it; the base call shifts the
		// first sheet the same way.
		if (this.Workbook.Sheets.IndexOf(sheet) <= m_endSheetIndex)
			m_endSheetIndex += delta;
		base.OnSheetInserted(sheet, delta);
	}

	internal override void OnRowsInserted(XLSheet sheet, int row, int delta)
	{
		if (sheet == null || row < 0 || delta == 0)
			return;
		int sheetIndex = this.Workbook.Sheets.IndexOf(sheet);
		// Insertions on sheets outside the span are ignored.
		if (sheetIndex < SheetIndex ||
			sheetIndex > m_endSheetIndex)
			return;

		// The base moves the first row only when this is the span's first sheet; the last row
		// moves for any sheet in the span. Example: rows 3 to 8 with 2 rows inserted at row 5 on
		// the first sheet become rows 3 to 10.
		base.OnRowsInserted(sheet, row, delta);
		if (row <= m_lastRow)
			m_lastRow += delta;
	}

	internal override void OnColumnsInserted(XLSheet sheet, int column, int delta)
	{
		if (sheet == null || column < 0 || delta == 0)
			return;
		int sheetIndex = this.Workbook.Sheets.IndexOf(sheet);
		if (sheetIndex < SheetIndex ||
			sheetIndex > m_endSheetIndex)
			return;

		// Columns follow the same rule as rows above.
		base.OnColumnsInserted(sheet, column, delta);
		if (column <= m_lastColumn)
			m_lastColumn += delta;
	}
}
