/*
 * Keeps the book's extern-sheet table: a list of entries, each a supporting-book index plus a
 * first and last sheet index. Positions in that table are handed out as 16-bit indexes.
 * DefinedName reads and writes name records whose formula tokens go through FormulaCodec for
 * decoding, parsing and encoding.
 */
using System;
using System.Collections.Generic;
using C1.Excel;

//--------------------------------------------------------------------
/// <exclude/>
internal struct TripleIndex
{
	public short SupBookIndex;
	public short FirstSheetIndex;
	public short LastSheetIndex;
	public TripleIndex(int supBookIdx, int firstIdx, int lastIdx)
	{
		SupBookIndex = (short)supBookIdx;
		FirstSheetIndex = (short)firstIdx;
		LastSheetIndex = (short)lastIdx;
	}
	//--------------------------------------------------------------------
	static public short GetOrAddIndex(C1XLBook book, int sheetIdx)
	{
		// Single-sheet lookups use supporting book 0 with the same first and last sheet.
		return FindOrAddTriple(book, 0, sheetIdx, sheetIdx);
	}

    static public short GetOrAddIndexPair(C1XLBook book, int firstSheetIdx, int lastSheetIdx)
    {
        return FindOrAddTriple(book, 0, firstSheetIdx, lastSheetIdx);
    }

	/// <summary>
	/// A linear search keeps entries unique. An identical existing triple returns its position;
	/// otherwise the triple is appended and its new position returned. The position and the three
	/// stored values are all cast to short.
	/// </summary>
	static public short FindOrAddTriple(C1XLBook book, int supBookIdx, int firstSheetIdx, int lastSheetIdx)
	{
		for (int ii = 0; ii < book.externSheets.Count; ii++)
		{
			TripleIndex x = book.externSheets[ii];
			if (x.SupBookIndex == supBookIdx &&
				x.FirstSheetIndex == firstSheetIdx &&
				x.LastSheetIndex == lastSheetIdx)
			{
				return (short)ii;
			}
		}
		int idx = book.externSheets.Count;
		book.externSheets.Add(new TripleIndex(supBookIdx, firstSheetIdx, lastSheetIdx));
		return (short)idx;
	}

	//--------------------------------------------------------------------
	static public TripleIndex GetTriple(C1XLBook book, int idx)
	{
		// For a null book or an index outside the table, a triple is built with book 0 and the
		// index as both sheets, so callers always get a value.
		if (book == null ||
			idx < 0 ||
			idx >= book.externSheets.Count)
		{
			return new TripleIndex(0, idx, idx);
		}
		else
		{
			return book.externSheets[idx];
		}
	}
}

//--------------------------------------------------------------------
/// <exclude/>
internal class DefinedName
{
	private short _index;
	private string _name;
	private bool _isAddIn;
	private C1XLBook _book = null;
	private Stack<ParsedToken> _tokens = new Stack<ParsedToken>();
	//-----------------------------------------------------------------
	/// <exclude/>
	public DefinedName(C1XLBook book, BiffReader br, bool isAddIn)
	{
		// Record layout read here: a 16-bit index, a 32-bit field that is skipped, the name as a
		// flagged string, then optionally a 16-bit byte count and that many formula bytes for
		// FormulaCodec.Decode.
		this.Index = br.ReadInt16();
		br.ReadInt32();
		this.Name = br.ReadFlaggedString(true);
		if (br.RemainingBytes > 0)
		{
			int sz = br.ReadUInt16();
			_tokens = FormulaCodec.Decode(br.ReadBytes(sz), book);
		}
		_isAddIn = isAddIn;
		_book = book;
	}
	//-----------------------------------------------------------------
	/// <exclude/>
	public DefinedName(C1XLBook book, string name, string formula)
	{
		// Built from formula text. Index stays 0 until set, and the name is always marked as an
		// add-in.
		_tokens = FormulaCodec.Parse(book, formula, RefMode.DefaultOptions);
		_isAddIn = true;
		this.Name = name;
		_book = book;
	}
	//-----------------------------------------------------------------
	/// <exclude/>
	public short Index
	{
		get { return _index; }
		set { _index = value; }
	}
	//-----------------------------------------------------------------
	/// <exclude/>
	public string Name
	{
		get { return _name; }
		private set { _name = value; }
	}
	//-----------------------------------------------------------------
	/// <exclude/>
	public bool IsAddIn
	{
		get { return _isAddIn; }
		private set { _isAddIn = value; }
	}
	//-----------------------------------------------------------------
	/// <exclude/>
	public C1XLBook Book
	{
		get { return _book; }
		private set { _book = value; }
	}
	//-----------------------------------------------------------------
	/// <exclude/>
	public string Formula
	{
		get
        {
			// With no tokens, as when the record carried no formula bytes, Formula is an empty
			// string rather than null.
			if (_tokens != null && _tokens.Count > 0)
			{
				return FormulaCodec.ConvertPtgTableToRString(_tokens);
			}
			return string.Empty;
		}
	}

	//-----------------------------------------------------------------
	/// <exclude/>
	public void Write(BiffWriter bw)
	{
		// Writes the index, a zero 32-bit field, the name and the encoded tokens between
		// BeginRecord and EndRecord.
		bw.BeginRecord(WorksheetFunction.DefinedNameRecord);
		bw.WriteInt16(Index);
		bw.WriteInt32(0);
		bw.WriteShortString(_name);
		byte[] addinData = FormulaCodec.GetBytes(_tokens);
		bw.WriteBytes(addinData);
		bw.EndRecord();
	}
}
