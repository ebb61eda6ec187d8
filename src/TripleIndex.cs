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
		return FindOrAddTriple(book, 0, sheetIdx, sheetIdx);
	}

    static public short GetOrAddIndexPair(C1XLBook book, int firstSheetIdx, int lastSheetIdx)
    {
        return FindOrAddTriple(book, 0, firstSheetIdx, lastSheetIdx);
    }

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
	private string _str;
	private bool _isPartOfTable;
	private C1XLBook _book = null;
	private Stack<ParsedToken> _table = new Stack<ParsedToken>();
	//-----------------------------------------------------------------
	/// <exclude/>
	public DefinedName(C1XLBook book, BiffReader br, bool isPartOfTable)
	{
		this.Index = br.ReadInt16();
		br.ReadInt32();
		this.Name = br.ReadFlaggedString(true);
		if (br.RemainingBytes > 0)
		{
			int sz = br.ReadUInt16();
			_table = FormulaCodec.Decode(br.ReadBytes(sz), book);
		}
		_isPartOfTable = isPartOfTable;
		_book = book;
	}
	//-----------------------------------------------------------------
	/// <exclude/>
	public DefinedName(C1XLBook book, string name, string addin)
	{
		_table = FormulaCodec.Parse(book, addin, RefMode.DefaultOptions);
		_isPartOfTable = true;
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
		get { return _str; }
		private set { _str = value; }
	}
	//-----------------------------------------------------------------
	/// <exclude/>
	public bool IsHidden
	{
		get { return _isPartOfTable; }
		private set { _isPartOfTable = value; }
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
			if (_table != null && _table.Count > 0)
			{
				return FormulaCodec.ConvertPtgTableToRString(_table);
			}
			return string.Empty;
		}
	}

	//-----------------------------------------------------------------
	/// <exclude/>
	public void Write(BiffWriter bw)
	{
		bw.BeginRecord(WorksheetFunction.DefinedNameRecord);
		bw.WriteInt16(Index);
		bw.WriteInt32(0);
		bw.WriteShortString(_str);
		byte[] addinData = FormulaCodec.GetBytes(_table);
		bw.WriteBytes(addinData);
		bw.EndRecord();
	}
}
