using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using C1.Excel;
using C1.Excel.Tokens;

/// <summary>
/// Holds a formula and converts it between its text, its BIFF8 parsed tokens
/// (in RPN order, operands before operators) and the bytes of those tokens.
/// </summary>
/// <remarks>
/// <para>A cell formula keeps its cached value (<see cref="ISheetNamed.Value"/>) and, when it was read
/// from a FORMULA record, the SHRFMLA, ARRAY or TABLE record attached to it.</para>
/// <para>The static members work on a <see cref="Stack{T}"/> whose tokens are pushed in RPN order
/// (so <c>Peek()</c> is the last token) and on byte blobs laid out as
/// <c>[cce:u16][rgce][rgcb]</c>.</para>
/// </remarks>
internal class FormulaCodec : ISheetNamed
{
	#region ** fields

	static readonly ParsedToken[] s_noTokens = new ParsedToken[0];

	C1XLBook _book;
	XLSheet _sheet;
	string _text;
	ParsedToken[] _tokens = s_noTokens;
	ParsedToken[] _sharedTokens = s_noTokens;
	bool _isParsed;
	object _value;
	string _name;
	CellFlags _flags;
	CellRangeList _shared;
	bool _isFill;
	bool _isArray;
	bool _isTable;
	int _useCount;
	int _sourceRow;
	int _sourceCol;
	int _firstInputRow;
	int _firstInputColumn;

	#endregion

	#region ** ctors

	/// <summary>
	/// Creates a formula that holds only its text; it is compiled once a book can be reached
	/// (see <see cref="Sheet"/>).
	/// </summary>
	/// <param name="formula">Formula text, with or without the leading '='.</param>
	internal FormulaCodec(string formula)
	{
		_text = StripEquals(formula);
	}

	/// <summary>
	/// Creates an empty formula bound to a book.
	/// </summary>
	/// <param name="book">The book that resolves sheet and name references.</param>
	internal FormulaCodec(C1XLBook book)
	{
		_book = book;
	}

	/// <summary>
	/// Reads the rest of a FORMULA record (from its grbit field on) and the SHRFMLA,
	/// ARRAY or TABLE record that follows it, if any.
	/// </summary>
	/// <param name="sheet">The sheet that holds the formula cell.</param>
	/// <param name="reader">The reader, positioned at offset 14 of the FORMULA record.</param>
	internal FormulaCodec(XLSheet sheet, BiffReader reader)
	{
		_sheet = sheet;
		_book = sheet.Book;
		// The reader starts at the FORMULA grbit; the 4 bytes after it are not kept.
		_flags = (CellFlags)reader.ReadUInt16();
		reader.ReadUInt32();
		int cce = reader.ReadUInt16();
		byte[] rgce = reader.ReadBytes(cce);
		// rgcb is whatever of the record follows rgce; none gives null.
		byte[] rgcb = reader.RemainingBytes > 0 ? reader.ReadBytes(reader.RemainingBytes) : null;
		_tokens = ReadTokens(rgce, rgcb, _book).ToArray();
		_isParsed = true;

		// Only the record right after FORMULA is checked; any other type is left to the caller and
		// the formula stands alone.
		switch (reader.PeekRecordType())
		{
			case WorksheetFunction.SharedFormula:
				reader.LoadNextRecord();
				ReadSharedRange(reader);
				// A reserved byte, then the one-byte use count that ExtraData writes back.
				reader.ReadByte();
				_useCount = reader.ReadByte();
				ReadSharedTokens(reader);
				_isFill = true;
				break;
			case WorksheetFunction.Array:
				reader.LoadNextRecord();
				ReadSharedRange(reader);
				// The ARRAY flags and 4 unused bytes are skipped; ExtraData rebuilds the flags
				// from the FORMULA flags.
				reader.ReadUInt16();
				reader.ReadUInt32();
				ReadSharedTokens(reader);
				_isFill = true;
				_isArray = true;
				break;
			case WorksheetFunction.Table:
				reader.LoadNextRecord();
				ReadSharedRange(reader);
				// The TABLE flags go into the high word so the FORMULA flags read above keep the
				// low 16 bits; the Formula setter masks them off again.
				_flags |= (CellFlags)(reader.ReadUInt16() << 16);
				_firstInputRow = reader.ReadUInt16();
				_firstInputColumn = reader.ReadUInt16();
				_sourceRow = reader.ReadUInt16();
				_sourceCol = reader.ReadUInt16();
				_isTable = true;
				break;
		}
	}

	void ReadSharedRange(BiffReader reader)
	{
		int rowFirst = reader.ReadUInt16();
		int rowLast = reader.ReadUInt16();
		int colFirst = reader.ReadByte();
		int colLast = reader.ReadByte();
		// Index 0 is the first cell and 1 the last; ExtraData and UsesDefinition read them by
		// position.
		_shared = new CellRangeList(new CellReference[]
		{
			new CellReference(rowFirst, colFirst),
			new CellReference(rowLast, colLast)
		});
	}

	void ReadSharedTokens(BiffReader reader)
	{
		int cce = reader.ReadUInt16();
		byte[] rgce = reader.ReadBytes(cce);
		byte[] rgcb = reader.RemainingBytes > 0 ? reader.ReadBytes(reader.RemainingBytes) : null;
		_sharedTokens = ReadTokens(rgce, rgcb, _book).ToArray();
	}

	#endregion

	#region ** ISheetNamed

	/// <summary>
	/// Gets or sets the hyperlink of the formula cell (none by default).
	/// </summary>
	public string Name
	{
		get { return _name; }
		set { _name = value; }
	}

	/// <summary>
	/// Gets or sets the cached result of the formula.
	/// </summary>
	public object Value
	{
		get { return _value; }
		set { _value = value; }
	}

	#endregion

	#region ** object model

	/// <summary>
	/// Gets or sets the formula text (without the leading '=').
	/// </summary>
	/// <remarks>
	/// The getter returns the stored text of a formula that is not compiled yet, and otherwise
	/// builds the text from the current tokens. The setter compiles the text when a book can be
	/// reached and throws a <see cref="FormatException"/> if the text is not a valid formula.
	/// </remarks>
	internal string Formula
	{
		get
		{
			if (!_isParsed)
				return _text ?? string.Empty;
			// A PtgExp or PtgTbl member has no tokens of its own to render; its text comes from
			// the definition.
			if (_tokens.Length > 0 && (_tokens[0] is SharedFormulaToken || _tokens[0] is TableToken))
				return BuildSharedText();
			return BuildText(_tokens);
		}
		set
		{
			string text = StripEquals(value);
			C1XLBook book = Book;
			// Without a book the text is stored as is; errors in it surface only when
			// EnsureCompiled compiles it.
			if (book == null)
			{
				_text = text;
				_tokens = s_noTokens;
				_isParsed = false;
				return;
			}
			// Parse runs before any field changes, so a FormatException leaves the text, the
			// tokens and any attached definition as they were.
			Stack<ParsedToken> stack = Parse(book, text, RefMode.DefaultOptions);
			_text = text;
			_tokens = ToRpn(stack);
			_isParsed = true;
			// New text drops any SHRFMLA, ARRAY or TABLE definition this cell owned.
			_sharedTokens = s_noTokens;
			_shared = null;
			_isFill = _isArray = _isTable = false;
			_useCount = 0;
			// Keeps only the FORMULA flags of the low word, dropping the TABLE flags of the high
			// word, and clears bit 0x8 along with the shared, array and table state above.
			_flags = (CellFlags)((int)_flags & 0xFFFF & ~0x8);
			Invalidate();
		}
	}

	/// <summary>
	/// Gets or sets the tokens of the formula in RPN order.
	/// </summary>
	/// <remarks>
	/// The tokens are the live objects: changes made to them show in <see cref="Formula"/> and
	/// <see cref="TokenBytes"/>. A formula that holds only text is compiled first when a book can
	/// be reached; otherwise the array is empty.
	/// </remarks>
	internal ParsedToken[] Tokens
	{
		get
		{
			EnsureCompiled();
			return _tokens;
		}
		set
		{
			// The array is kept, not copied, so later edits by the caller show in this formula.
			_tokens = value ?? s_noTokens;
			_isParsed = true;
			Invalidate();
		}
	}

	/// <summary>
	/// Gets or sets the tokens as a stack pushed in RPN order.
	/// </summary>
	internal Stack<ParsedToken> TokenStack
	{
		// Stack(IEnumerable) pushes in order, so Peek() returns the last RPN token.
		get { return new Stack<ParsedToken>(Tokens); }
		set { Tokens = ToRpn(value); }
	}

	/// <summary>
	/// Gets the tokens of the attached SHRFMLA or ARRAY definition (empty when there is none).
	/// </summary>
	internal ParsedToken[] SharedTokens
	{
		get { return _sharedTokens; }
	}

	/// <summary>
	/// Gets the byte blob (<c>[cce][rgce][rgcb]</c>) of the current tokens,
	/// or null when the formula cannot be compiled.
	/// </summary>
	internal byte[] TokenBytes
	{
		get
		{
			EnsureCompiled();
			// Null also when the text is empty and was never compiled.
			return _isParsed ? GetBytes(_tokens) : null;
		}
	}

	/// <summary>
	/// Gets the body of the SHRFMLA (or ARRAY, see <see cref="IsArray"/>) record to write after
	/// the FORMULA record of this cell, or null when no such record belongs to it.
	/// </summary>
	internal byte[] ExtraData
	{
		get
		{
			// Only the cell that read a SHRFMLA or ARRAY record writes one back; TABLE formulas
			// give null.
			if (!_isFill || _shared == null)
				return null;
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(ms))
			{
				CellReference first = _shared.Ranges[0];
				CellReference last = _shared.Ranges[1];
				writer.Write((ushort)first.Row);
				writer.Write((ushort)last.Row);
				writer.Write((byte)first.Column);
				writer.Write((byte)last.Column);
				if (_isArray)
				{
					// Only bit 0 of the FORMULA flags is carried into the ARRAY flags.
					writer.Write((ushort)((int)_flags & 0x1));
					writer.Write((uint)0);
				}
				else
				{
					// The use count is one byte: a kept count wins, else the cell count capped at
					// 255; A1:C100 gives 300, written as 255.
					int cells = (last.Row - first.Row + 1) * (last.Column - first.Column + 1);
					writer.Write((byte)0);
					writer.Write((byte)(_useCount > 0 ? _useCount : Math.Min(255, cells)));
				}
				writer.Write(GetBytes(_sharedTokens));
				writer.Flush();
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Gets whether the formula holds tokens (decoded or compiled), rather than text only.
	/// </summary>
	internal bool IsParsed
	{
		get { return _isParsed; }
	}

	/// <summary>
	/// Gets whether the tokens stand alone, i.e. the formula neither points to a shared, array
	/// nor table formula.
	/// </summary>
	internal bool IsRecalculated
	{
		get { return _isParsed && !(_tokens.Length > 0 && (_tokens[0] is SharedFormulaToken || _tokens[0] is TableToken)); }
	}

	/// <summary>
	/// Gets or sets the sheet that owns the formula.
	/// </summary>
	/// <remarks>
	/// For a formula bound to a book only, the getter returns the sheet of its first 3-D reference,
	/// or null.
	/// </remarks>
	internal XLSheet Sheet
	{
		get
		{
			if (_sheet != null || _book == null)
				return _sheet;
			foreach (ParsedToken token in _tokens)
			{
				Ref3dToken reference = token as Ref3dToken;
				// An index outside the book's sheets is passed over and the next 3-D reference
				// tried.
				if (reference != null && reference.SheetIndex >= 0 && reference.SheetIndex < _book.Sheets.Count)
					return _book.Sheets[reference.SheetIndex];
			}
			return null;
		}
		set { _sheet = value; }
	}

	/// <summary>
	/// Gets or sets the FORMULA flags (low word) and the TABLE flags (high word).
	/// </summary>
	internal CellFlags Flags
	{
		get { return _flags; }
		set { _flags = value; }
	}

	/// <summary>
	/// Gets whether the formula is a member of a shared or array formula (its first token is PtgExp).
	/// </summary>
	internal bool IsShared
	{
		get { return _tokens.Length > 0 && _tokens[0] is SharedFormulaToken; }
	}

	/// <summary>
	/// Gets whether a SHRFMLA or ARRAY record was attached to this formula, which then owns the
	/// definition (<see cref="Shared"/>, <see cref="SharedTokens"/>).
	/// </summary>
	internal bool IsFill
	{
		get { return _isFill; }
	}

	/// <summary>
	/// Gets whether the attached record is an ARRAY record.
	/// </summary>
	internal bool IsArray
	{
		get { return _isArray; }
	}

	/// <summary>
	/// Gets whether a TABLE record was attached to this formula.
	/// </summary>
	internal bool IsTable
	{
		get { return _isTable; }
	}

	/// <summary>
	/// Gets the row of the cell that holds the shared, array or table formula this formula points to,
	/// or -1 when the formula stands alone.
	/// </summary>
	internal int SharedId
	{
		get
		{
			if (_tokens.Length > 0)
			{
				SharedFormulaToken exp = _tokens[0] as SharedFormulaToken;
				if (exp != null)
					return exp.Row;
				TableToken tbl = _tokens[0] as TableToken;
				if (tbl != null)
					return tbl.Row;
			}
			return -1;
		}
	}

	/// <summary>
	/// Gets the range (first and last cell) covered by the attached SHRFMLA, ARRAY or TABLE record.
	/// </summary>
	internal CellRangeList Shared
	{
		get { return _shared; }
	}

	/// <summary>
	/// Gets or sets the row of the cell (PtgExp formulas) or the row of the column input cell (TABLE).
	/// </summary>
	internal int SourceRow
	{
		get { return _sourceRow; }
		set { _sourceRow = value; }
	}

	/// <summary>
	/// Gets or sets the column of the cell (PtgExp formulas) or the column of the column input cell (TABLE).
	/// </summary>
	internal int SourceCol
	{
		get { return _sourceCol; }
		set { _sourceCol = value; }
	}

	/// <summary>
	/// Gets the row of the row input cell of a TABLE.
	/// </summary>
	internal int FirstInputRow
	{
		get { return _firstInputRow; }
	}

	/// <summary>
	/// Gets the column of the row input cell of a TABLE.
	/// </summary>
	internal int FirstInputColumn
	{
		get { return _firstInputColumn; }
	}

	/// <summary>
	/// Creates a copy of the formula for a cell of <paramref name="sheet"/>.
	/// </summary>
	/// <param name="sheet">The sheet of the new cell.</param>
	internal FormulaCodec Clone(XLSheet sheet)
	{
		FormulaCodec clone = CloneForBook(sheet.Book);
		clone._sheet = sheet;
		// Registering the clone lets the members on that sheet find their definition in
		// BuildSharedText.
		if (clone._isFill)
			sheet.SharedFormulas.Add(clone);
		if (clone._isTable)
			sheet.TableFormulas.Add(clone);
		return clone;
	}

	/// <summary>
	/// Creates a copy of the formula whose tokens belong to <paramref name="book"/>.
	/// </summary>
	/// <param name="book">The book of the copy.</param>
	internal FormulaCodec CloneForBook(C1XLBook book)
	{
		// MemberwiseClone shares every reference field; tokens and the shared range are replaced
		// below so edits to the clone stay with it, while the cached value stays shared.
		FormulaCodec clone = (FormulaCodec)MemberwiseClone();
		clone._book = book ?? _book;
		clone._tokens = CloneTokens(_tokens, book);
		clone._sharedTokens = CloneTokens(_sharedTokens, book);
		if (_shared != null)
		{
			CellReference[] ranges = new CellReference[_shared.Ranges.Length];
			for (int i = 0; i < ranges.Length; i++)
			{
				CellReference r = _shared.Ranges[i];
				ranges[i] = new CellReference(r.Row, r.Column, r.RowType, r.ColumnType);
			}
			clone._shared = new CellRangeList(ranges);
		}
		return clone;
	}

	/// <summary>
	/// Called after tokens or ranges were changed in place.
	/// </summary>
	/// <remarks>
	/// Text and bytes are built from the current tokens on every read, so there is no cache to drop.
	/// </remarks>
	internal void Invalidate()
	{
	}

	/// <summary>
	/// Gets whether this formula is a member of the shared or array formula defined by <paramref name="def"/>.
	/// </summary>
	/// <param name="def">A formula that owns a SHRFMLA or ARRAY definition.</param>
	internal bool UsesDefinition(FormulaCodec def)
	{
		// Both must sit on the same sheet, and the PtgExp must point at the first cell of the
		// definition's range.
		if (def == null || !def._isFill || def._shared == null || def.Sheet != Sheet || !IsShared)
			return false;
		SharedFormulaToken exp = (SharedFormulaToken)_tokens[0];
		CellReference anchor = def._shared.Ranges[0];
		return exp.Row == anchor.Row && exp.Column == anchor.Column;
	}

	#endregion

	#region ** static members

	/// <summary>
	/// Decodes the rgce bytes of a formula (no rgcb) into a stack pushed in RPN order.
	/// </summary>
	/// <param name="rgce">The token bytes, exactly cce of them.</param>
	/// <param name="book">The book that resolves sheet and name references.</param>
	internal static Stack<ParsedToken> Decode(byte[] rgce, C1XLBook book)
	{
		return new Stack<ParsedToken>(ReadTokens(rgce, null, book));
	}

	/// <summary>
	/// Decodes <paramref name="cce"/> bytes of tokens read from <paramref name="reader"/>
	/// into a stack pushed in RPN order.
	/// </summary>
	/// <param name="reader">The reader positioned at the first token.</param>
	/// <param name="book">The book that resolves sheet and name references.</param>
	/// <param name="cce">The number of token bytes.</param>
	internal static Stack<ParsedToken> Decode(BinaryReader reader, C1XLBook book, int cce)
	{
		return Decode(reader.ReadBytes(cce), book);
	}

	/// <summary>
	/// Compiles formula text into a stack of tokens pushed in RPN order.
	/// </summary>
	/// <param name="book">The book that resolves sheet and name references.</param>
	/// <param name="text">The formula text, with or without the leading '='.</param>
	/// <param name="mode"><see cref="RefMode.DefaultOptions"/> for cell formulas;
	/// <see cref="RefMode.SharedValue"/> for the formula of a defined name, whose references are all 3-D.</param>
	/// <exception cref="FormatException">The text is not a valid formula, or names an unknown sheet, name or function.</exception>
	internal static Stack<ParsedToken> Parse(C1XLBook book, string text, RefMode mode)
	{
		if (book == null)
			throw new ArgumentNullException("book");
		// SharedValue makes every reference 3-D and lets a top-level comma be a union.
		FormulaParser parser = new FormulaParser(book, StripEquals(text), mode == RefMode.SharedValue);
		return new Stack<ParsedToken>(parser.Parse());
	}

	/// <summary>
	/// Gets the byte blob <c>[cce][rgce][rgcb]</c> of tokens given in RPN order.
	/// </summary>
	/// <param name="rpn">The tokens; null gives an empty formula.</param>
	internal static byte[] GetBytes(ParsedToken[] rpn)
	{
		if (rpn == null)
			return new byte[2];
		using (MemoryStream ms = new MemoryStream())
		using (BinaryWriter writer = new BinaryWriter(ms))
		{
			// Placeholder for cce, because the size is known only after PrepareForWrite has chosen
			// what each token writes.
			writer.Write((ushort)0);
			int cce = 0;
			foreach (ParsedToken token in rpn)
			{
				// PrepareForWrite sets class and extern index on the token itself, so writing also
				// changes the live tokens of the formula.
				ParsedToken written = PrepareForWrite(token);
				cce += written.ByteSize;
				written.Write(writer);
			}
			// Each token must write exactly ByteSize bytes; otherwise cce would not match the
			// bytes that follow the cce field.
			if (ms.Position - 2 != cce)
				throw new InvalidOperationException("Formula token size mismatch.");
			// rgcb follows the whole rgce, one block per array constant in token order, the order
			// ReadTokens reads it back in.
			foreach (ParsedToken token in rpn)
			{
				ArrayToken array = token as ArrayToken;
				if (array != null)
					array.WriteArray(writer);
			}
			writer.Flush();
			byte[] bytes = ms.ToArray();
			// cce is stored little-endian, e.g. 0x0123 gives 0x23, 0x01; only the low 16 bits are
			// kept.
			bytes[0] = (byte)cce;
			bytes[1] = (byte)(cce >> 8);
			return bytes;
		}
	}

	/// <summary>
	/// Gets the byte blob <c>[cce][rgce][rgcb]</c> of a stack pushed in RPN order.
	/// </summary>
	/// <param name="stack">The tokens; null gives an empty formula.</param>
	internal static byte[] GetBytes(Stack<ParsedToken> stack)
	{
		return GetBytes(stack == null ? null : ToRpn(stack));
	}

	/// <summary>
	/// Gets the size in bytes (cce) of the tokens of a stack.
	/// </summary>
	/// <param name="stack">The tokens.</param>
	internal static int GetSize(Stack<ParsedToken> stack)
	{
		// Counts rgce only, as GetBytes writes it: neither the cce field nor rgcb.
		int cce = 0;
		if (stack != null)
		{
			foreach (ParsedToken token in stack)
				cce += EncodedSize(token);
		}
		return cce;
	}

	/// <summary>
	/// Builds the text of a stack of tokens pushed in RPN order.
	/// </summary>
	/// <param name="stack">The tokens.</param>
	internal static string ConvertPtgTableToRString(Stack<ParsedToken> stack)
	{
		return BuildText(ToRpn(stack));
	}

	/// <summary>
	/// Makes the token at RPN index <paramref name="start"/> a PtgMemFunc of class <paramref name="cls"/>
	/// that spans all the tokens after it (inserting it if absent, updating it otherwise).
	/// </summary>
	/// <param name="book">The book of the tokens.</param>
	/// <param name="form">The tokens, pushed in RPN order; changed in place.</param>
	/// <param name="start">RPN index of the PtgMemFunc.</param>
	/// <param name="cls">Class of the PtgMemFunc.</param>
	internal static void InsertMemFunc(C1XLBook book, Stack<ParsedToken> form, int start, StepKind cls)
	{
		List<ParsedToken> rpn = new List<ParsedToken>(ToRpn(form));
		// A token at start is reused only if it already is a PtgMemFunc; otherwise a new one goes
		// in before it.
		MemFuncToken mem = start < rpn.Count ? rpn[start] as MemFuncToken : null;
		if (mem == null)
		{
			mem = new MemFuncToken(book);
			rpn.Insert(start, mem);
		}
		mem.Class = cls;
		// ExpressionLength covers every token after start as written; tokens of 5 and 3 bytes give
		// 8.
		int length = 0;
		for (int i = start + 1; i < rpn.Count; i++)
			length += EncodedSize(rpn[i]);
		mem.ExpressionLength = length;
		// Refilled in RPN order, so the last token is on top again.
		form.Clear();
		foreach (ParsedToken token in rpn)
			form.Push(token);
	}

	#endregion

	#region ** implementation

	C1XLBook Book
	{
		get { return _book ?? (_sheet != null ? _sheet.Book : null); }
	}

	void EnsureCompiled()
	{
		// Compiles on first use once a book can be reached; while it fails it is tried again on
		// every access.
		if (_isParsed || Book == null || string.IsNullOrEmpty(_text))
			return;
		try
		{
			Formula = _text;
		}
		catch (Exception)
		{
			// keep the text; it is reported when the formula is saved
		}
	}

	static string StripEquals(string text)
	{
		if (text == null)
			return string.Empty;
		text = text.Trim();
		// Only one '=' goes: "  = A1 " gives "A1", "==A1" gives "=A1".
		return text.StartsWith("=") ? text.Substring(1).TrimStart() : text;
	}

	static ParsedToken[] ToRpn(Stack<ParsedToken> stack)
	{
		if (stack == null)
			return s_noTokens;
		// Stack.ToArray lists the top first, so the array is reversed into RPN order.
		ParsedToken[] rpn = stack.ToArray();
		Array.Reverse(rpn);
		return rpn;
	}

	static ParsedToken[] CloneTokens(ParsedToken[] tokens, C1XLBook book)
	{
		ParsedToken[] clone = new ParsedToken[tokens.Length];
		for (int i = 0; i < tokens.Length; i++)
			clone[i] = tokens[i].CloneFor(book ?? tokens[i].Workbook);
		return clone;
	}

	// reads the tokens of rgce, then their extra data from rgcb (when given)
	static List<ParsedToken> ReadTokens(byte[] rgce, byte[] rgcb, C1XLBook book)
	{
		List<ParsedToken> tokens = new List<ParsedToken>();
		using (MemoryStream ms = new MemoryStream(rgce ?? new byte[0]))
		using (BinaryReader reader = new BinaryReader(ms))
		{
			while (ms.Position < ms.Length)
			{
				long pos = ms.Position;
				ParsedToken token = ParsedToken.ReadToken(reader, book);
				// These tokens, and any the reader cannot make, fail the whole formula instead of
				// being skipped; rgce[pos] is the first byte of that token.
				if (token == null || token is NatFormulaToken || token is SheetToken || token is EndSheetToken)
					throw new FormatException(string.Format("Unknown formula token 0x{0:X2}.", rgce[pos]));
				tokens.Add(token);
			}
			// Raised when the last token claims more bytes than rgce holds.
			if (ms.Position != ms.Length)
				throw new FormatException("Formula tokens overrun their size.");
		}
		if (rgcb != null && rgcb.Length > 0)
		{
			using (MemoryStream ms = new MemoryStream(rgcb))
			using (BinaryReader reader = new BinaryReader(ms))
			{
				foreach (ParsedToken token in tokens)
				{
					// A short rgcb leaves the remaining array constants without values.
					if (ms.Position >= ms.Length)
						break;
					if (token is ArrayToken)
						((ArrayToken)token).ReadArray(reader);
					else if (token is MemAreaToken)
					{
						// The area list is a count plus 8 bytes per area and is skipped so later
						// array constants still line up; 2 areas skip 2 + 16 bytes.
						int count = reader.ReadUInt16();
						ms.Position += 8 * count;
					}
				}
			}
		}
		return tokens;
	}

	// size of a token as GetBytes writes it
	static int EncodedSize(ParsedToken token)
	{
		// A PtgMemArea counts as 3 bytes because PrepareForWrite writes a PtgMemFunc in its place;
		// GetSize and InsertMemFunc rely on this to agree with GetBytes.
		return token is MemAreaToken ? 3 : token.ByteSize;
	}

	// fixes what the writer needs: extern sheet index, class of classed tokens, lost PtgExtraMem
	static ParsedToken PrepareForWrite(ParsedToken token)
	{
		MemAreaToken memArea = token as MemAreaToken;
		if (memArea != null)
		{
			// the area list of rgcb is not kept: write the same subexpression as PtgMemFunc
			MemFuncToken mem = new MemFuncToken(token.Workbook, memArea.ExpressionLength);
			mem.Class = token.Class == StepKind.None ? StepKind.Reference : token.Class;
			return mem;
		}
		// Tokens below 0x20 carry no class bits, so any class they hold is cleared.
		if ((byte)token.Kind < 0x20)
		{
			token.Class = StepKind.None;
		}
		else if (token.Class == StepKind.None)
		{
			// Classed tokens without a class get one: array constants Array, references and names
			// Reference, the rest Value.
			token.Class = token is ArrayToken ? StepKind.Array
				: (token is RefToken || token is Ref3dToken || token is NameToken || token is NameXToken) ? StepKind.Reference
				: StepKind.Value;
		}
		Ref3dToken reference = token as Ref3dToken;
		// The extern sheet index is rebuilt from the sheet index on every write, adding an entry
		// to the book when needed.
		if (reference != null && reference.SheetIndex >= 0 && token.Workbook != null)
		{
			Area3dToken area = token as Area3dToken;
			reference.ExternIndex = area != null
				? TripleIndex.GetOrAddIndexPair(token.Workbook, area.SheetIndex, Math.Max(area.SheetIndex, area.EndSheetIndex))
				: TripleIndex.GetOrAddIndex(token.Workbook, reference.SheetIndex);
		}
		return token;
	}

	// text of tokens in RPN order (no PtgExp/PtgTbl)
	static string BuildText(IList<ParsedToken> rpn)
	{
		Stack<string> stack = new Stack<string>();
		foreach (ParsedToken token in rpn)
		{
			if (token is OperatorToken)
			{
				// b is popped first because the right operand is on top of the stack.
				string b = Pop(stack), a = Pop(stack);
				stack.Push(token is IntersectOperator ? a + " " + b : ((OperatorToken)token).Format(new string[] { a, b }));
			}
			else if (token is NoToken)
			{
			}
			else if (token is NaryOperatorToken)
			{
				stack.Push(((NaryOperatorToken)token).Format(new string[] { Pop(stack) }));
			}
			else if (token is FunctionCallToken)
			{
				FunctionCallToken function = (FunctionCallToken)token;
				int count = function.ArgumentCount;
				if (count < 0 || count > stack.Count)
					throw new FormatException("Invalid argument count of " + function.ToString() + ".");
				string[] args = new string[count];
				// Arguments are filled from the last one back, since the last argument is on top.
				for (int i = count - 1; i >= 0; i--)
					args[i] = stack.Pop();
				string text = function.Format(args);
				// The parser maps IF and ERROR.TYPE to these members, and Format starts the text
				// with the member name, so the name is swapped back.
				if (function.FunctionType == FuncItemType.SPECIAL)
					text = "IF" + text.Substring("SPECIAL".Length);
				else if (function.FunctionType == FuncItemType.ERRORTYPE)
					text = "ERROR.TYPE" + text.Substring("ERRORTYPE".Length);
				stack.Push(text);
			}
			else if (token is AttrToken)
			{
				// PtgAttrSum is the one-argument SUM; the other attributes do not change the text
				if ((((AttrToken)token).Option & TokenDataType.sum) != 0)
					stack.Push("SUM(" + Pop(stack) + ")");
			}
			else if (token is MemFuncToken || token is MemAreaToken || token is MemErrToken)
			{
			}
			else if (token is SharedFormulaToken || token is TableToken || token is FunctionToken)
			{
				// These stand for a whole formula and are rendered by BuildSharedText, never here.
				throw new FormatException("Unexpected formula token " + token.Kind + ".");
			}
			else
			{
				stack.Push(OperandText(token));
			}
		}
		// More than one result left means operands without an operator; no tokens at all give
		// empty text.
		if (stack.Count > 1)
			throw new FormatException("Incomplete formula.");
		return stack.Count == 0 ? string.Empty : stack.Pop();
	}

	static string Pop(Stack<string> stack)
	{
		if (stack.Count == 0)
			throw new FormatException("Missing operand in formula.");
		return stack.Pop();
	}

	static string OperandText(ParsedToken token)
	{
		if (token is StringToken)
			return "\"" + ((StringToken)token).Value.Replace("\"", "\"\"") + "\"";
		if (token is ErrorToken)
			return ((ErrorToken)token).Value == 42 ? "#N/A" : token.ToString();
		if (token is MissingArgToken)
			return string.Empty;
		if (token is RefErrToken || token is RefErr3dToken || token is Area3dErrorToken || token is AreaErrToken)
			return "#REF!";
		if (token is ArrayToken)
		{
			try
			{
				return token.ToString();
			}
			catch (ArgumentOutOfRangeException)
			{
				// values are kept in rgcb, which is not available here
				return "{}";
			}
		}
		Ref3dToken reference = token as Ref3dToken;
		// A 3-D reference to a sheet index past the last sheet prints as #REF!.
		if (reference != null && token.Workbook != null && reference.SheetIndex >= token.Workbook.Sheets.Count)
			return "#REF!";
		string text = token.ToString();
		Area3dToken area3d = token as Area3dToken;
		if (area3d != null)
		{
			string lines = LinesText(area3d.Row, area3d.Column, area3d.RowReferenceType, area3d.ColumnReferenceType,
				area3d.LastRow, area3d.LastColumn, area3d.LastRowReferenceType, area3d.LastColumnReferenceType);
			// Only the part after the last '!' is replaced, so the sheet prefix stays.
			if (lines != null)
				text = text.Substring(0, text.LastIndexOf('!') + 1) + lines;
		}
		AreaToken area = token as AreaToken;
		// AreaNToken holds offsets, not rows and columns, so it is never shown as whole lines.
		if (area != null && !(token is AreaNToken))
		{
			text = LinesText(area.Row, area.Column, area.RowType, area.ColumnType,
				area.LastRow, area.LastColumn, area.LastRowType, area.LastColumnType) ?? text;
		}
		return text;
	}

	// "A:B" or "1:2" for an area over whole columns or rows, else null
	static string LinesText(int row, int col, XLReferenceType rowType, XLReferenceType colType,
		int lastRow, int lastCol, XLReferenceType lastRowType, XLReferenceType lastColType)
	{
		// 0..65535 is every row and 0..255 every column of a BIFF8 sheet; columns are checked
		// first, so an area over the whole sheet prints as columns, and rows 4..9 over all columns
		// print "5:10".
		if (row == 0 && lastRow == 65535)
			return (colType == XLReferenceType.Absolute ? "$" : string.Empty) + CellReference.ToColumnLetters(col) + ":"
				+ (lastColType == XLReferenceType.Absolute ? "$" : string.Empty) + CellReference.ToColumnLetters(lastCol);
		if (col == 0 && lastCol == 255)
			return (rowType == XLReferenceType.Absolute ? "$" : string.Empty) + (row + 1) + ":"
				+ (lastRowType == XLReferenceType.Absolute ? "$" : string.Empty) + (lastRow + 1);
		return null;
	}

	// text of a PtgExp (shared or array formula member) or PtgTbl formula
	string BuildSharedText()
	{
		XLSheet sheet = Sheet;
		SharedFormulaToken exp = _tokens[0] as SharedFormulaToken;
		if (exp != null)
		{
			// A cell that owns the definition uses it; other members look it up on the sheet by
			// this cell's position.
			FormulaCodec def = _isFill ? this : null;
			if (def == null && sheet != null)
			{
				int index = sheet.SharedFormulas.FindFirstMatch(_sourceRow, _sourceCol);
				if (index >= 0)
					def = sheet.SharedFormulas[index];
			}
			// Without a definition the text is empty rather than an error.
			if (def == null)
				return string.Empty;
			ParsedToken[] rpn = new ParsedToken[def._sharedTokens.Length];
			for (int i = 0; i < rpn.Length; i++)
			{
				ParsedToken token = def._sharedTokens[i];
				if (token is RefNToken || token is AreaNToken)
				{
					// BIFF8 offsets wrap at 65536 rows and 256 columns: make them signed, then relocate
					RefToken offsets = (RefToken)token.CloneFor(token.Workbook);
					// Only relative parts are offsets; absolute parts stay as stored. A relative
					// row stored as 65535 becomes -1, one row above the cell.
					if (offsets.RowType == XLReferenceType.Relative)
						offsets.Row = (short)offsets.Row;
					if (offsets.ColumnType == XLReferenceType.Relative)
						offsets.Column = (sbyte)offsets.Column;
					AreaNToken area = offsets as AreaNToken;
					if (area != null)
					{
						if (area.LastRowType == XLReferenceType.Relative)
							area.LastRow = (short)area.LastRow;
						if (area.LastColumnType == XLReferenceType.Relative)
							area.LastColumn = (sbyte)area.LastColumn;
						token = area.Relocate(_sourceRow, _sourceCol);
					}
					else
					{
						token = ((RefNToken)offsets).Relocate(_sourceRow, _sourceCol);
					}
				}
				rpn[i] = token;
			}
			return BuildText(rpn);
		}

		TableToken tbl = (TableToken)_tokens[0];
		FormulaCodec table = _isTable ? this : null;
		if (table == null && sheet != null)
		{
			// A member finds its TABLE by the cell its PtgTbl points to.
			int index = sheet.TableFormulas.FindMatchingIndex(tbl.Row, tbl.Column);
			if (index >= 0)
				table = sheet.TableFormulas[index];
		}
		if (table == null)
			return string.Empty;
		string first = new CellReference(table._firstInputRow, table._firstInputColumn).ToString();
		string second = new CellReference(table._sourceRow, table._sourceCol).ToString();
		// A one-input table keeps its input cell in the first pair; the row-input flag decides on
		// which side of the comma it prints.
		if (((int)table._flags & (int)CellFlags.TableTwoInputs) != 0)
			return "TABLE(" + first + "," + second + ")";
		if (((int)table._flags & (int)CellFlags.TableRowInput) != 0)
			return "TABLE(" + first + ",)";
		return "TABLE(," + first + ")";
	}

	#endregion

	#region ** parser

	// compiles formula text into tokens in RPN order (see Parse)
	class FormulaParser
	{
		enum Lex { End, Number, String, Bool, Error, Ref, Name, Function, Op, LParen, RParen, Comma, Semicolon, LBrace, RBrace }

		enum NodeKind { Operand, ValueOperator, ReferenceOperator, Unary, Paren, Function }

		class Node
		{
			public NodeKind Kind;
			public ParsedToken Token;
			public List<Node> Args = new List<Node>();
		}

		readonly C1XLBook _book;
		readonly string _text;
		readonly bool _nameContext;
		int _pos;
		Lex _lex;
		string _value;
		bool _spaceBefore;
		ParsedToken _refToken;
		bool _unionAllowed;

		public FormulaParser(C1XLBook book, string text, bool nameContext)
		{
			_book = book;
			_text = text;
			_nameContext = nameContext;
			// A comma is a union only where it cannot separate function arguments: at the top of a
			// name formula and inside parentheses.
			_unionAllowed = nameContext;
		}

		public List<ParsedToken> Parse()
		{
			List<ParsedToken> rpn = new List<ParsedToken>();
			Next();
			if (_lex == Lex.End)
				return rpn;
			// Precedence, loosest first: comparison, &, + -, * /, ^, %, sign, union, intersection,
			// ':'. Sign binds tighter than ^, so -2^2 gives 4, and ^ groups left, so 2^3^2 gives
			// 64.
			Node root = ParseComparison();
			if (_lex != Lex.End)
				throw Error("Unexpected '" + _value + "'");
			// A name formula is emitted as a reference, a cell formula as a value.
			Emit(root, _nameContext ? StepKind.Reference : StepKind.Value, rpn);
			return rpn;
		}

		#region grammar

		Node ParseComparison()
		{
			Node left = ParseConcat();
			while (_lex == Lex.Op && (_value == "=" || _value == "<>" || _value == "<" || _value == "<=" || _value == ">" || _value == ">="))
			{
				ParsedToken op = _value == "=" ? new EqualOperator(_book)
					: _value == "<>" ? new NotEqualOperator(_book)
					: _value == "<" ? new LessThanOperator(_book)
					: _value == "<=" ? new LessEqualOperator(_book)
					: _value == ">" ? (ParsedToken)new GreaterThanOperator(_book)
					: new GreaterEqualOperator(_book);
				Next();
				left = Binary(NodeKind.ValueOperator, op, left, ParseConcat());
			}
			return left;
		}

		Node ParseConcat()
		{
			Node left = ParseAdditive();
			while (_lex == Lex.Op && _value == "&")
			{
				Next();
				left = Binary(NodeKind.ValueOperator, new ConcatOperator(_book), left, ParseAdditive());
			}
			return left;
		}

		Node ParseAdditive()
		{
			Node left = ParseMultiplicative();
			while (_lex == Lex.Op && (_value == "+" || _value == "-"))
			{
				ParsedToken op = _value == "+" ? (ParsedToken)new AddOperator(_book) : new SubtractOperator(_book);
				Next();
				left = Binary(NodeKind.ValueOperator, op, left, ParseMultiplicative());
			}
			return left;
		}

		Node ParseMultiplicative()
		{
			Node left = ParsePower();
			while (_lex == Lex.Op && (_value == "*" || _value == "/"))
			{
				ParsedToken op = _value == "*" ? (ParsedToken)new MultiplyOperator(_book) : new DivideOperator(_book);
				Next();
				left = Binary(NodeKind.ValueOperator, op, left, ParsePower());
			}
			return left;
		}

		Node ParsePower()
		{
			Node left = ParsePercent();
			while (_lex == Lex.Op && _value == "^")
			{
				Next();
				left = Binary(NodeKind.ValueOperator, new PowerOperator(_book), left, ParsePercent());
			}
			return left;
		}

		Node ParsePercent()
		{
			Node node = ParseUnary();
			while (_lex == Lex.Op && _value == "%")
			{
				Next();
				node = Unary(NodeKind.Unary, new PercentToken(_book), node);
			}
			return node;
		}

		Node ParseUnary()
		{
			if (_lex == Lex.Op && (_value == "-" || _value == "+"))
			{
				ParsedToken op = _value == "-" ? (ParsedToken)new UnaryMinusToken(_book) : new UnaryPlusToken(_book);
				Next();
				return Unary(NodeKind.Unary, op, ParseUnary());
			}
			return ParseUnion();
		}

		Node ParseUnion()
		{
			Node left = ParseIntersection();
			while (_unionAllowed && _lex == Lex.Comma)
			{
				Next();
				left = Binary(NodeKind.ReferenceOperator, new UnionOperator(_book), left, ParseIntersection());
			}
			return left;
		}

		Node ParseIntersection()
		{
			Node left = ParseRange();
			// Intersection needs whitespace before the next operand and a reference on the left,
			// as in "A1:C3 B2:D4".
			while (_spaceBefore && IsReference(left) && (_lex == Lex.Ref || _lex == Lex.Name || _lex == Lex.LParen))
				left = Binary(NodeKind.ReferenceOperator, new IntersectOperator(_book), left, ParseRange());
			return left;
		}

		Node ParseRange()
		{
			Node left = ParsePrimary();
			while (_lex == Lex.Op && _value == ":")
			{
				Next();
				left = Binary(NodeKind.ReferenceOperator, new RangeOperator(_book), left, ParsePrimary());
			}
			return left;
		}

		Node ParsePrimary()
		{
			Node node;
			switch (_lex)
			{
				case Lex.Number:
					double d = double.Parse(_value, NumberStyles.Float, CultureInfo.InvariantCulture);
					// Whole numbers 0..32767 become IntToken; 3.5 or 40000 become NumberToken. A
					// minus is a separate unary token, so d is never negative here.
					node = Operand(d >= 0 && d <= 32767 && d == Math.Floor(d)
						? (ParsedToken)new IntToken(_book, (int)d)
						: new NumberToken(_book, d));
					Next();
					return node;
				case Lex.String:
					node = Operand(new StringToken(_book, _value));
					Next();
					return node;
				case Lex.Bool:
					node = Operand(new BoolToken(_book, _value == "TRUE"));
					Next();
					return node;
				case Lex.Error:
					node = Operand(new ErrorToken(_book, ErrorCode(_value)));
					Next();
					return node;
				case Lex.Ref:
					node = Operand(_refToken);
					Next();
					return node;
				case Lex.Name:
					int index = _book.NamedRanges.IndexOf(_value);
					if (index < 0)
						throw Error("Unknown name '" + _value + "'");
					// Name indexes are 1-based: the first defined name is 1.
					node = Operand(new NameToken(_book, index + 1, StepKind.Reference));
					Next();
					return node;
				case Lex.Function:
					return ParseFunction();
				case Lex.LParen:
					Next();
					bool unionAllowed = _unionAllowed;
					// Inside parentheses a comma is a union, so SUM((A1,B2)) has one argument.
					_unionAllowed = true;
					Node inner = ParseComparison();
					_unionAllowed = unionAllowed;
					Expect(Lex.RParen, ")");
					return Unary(NodeKind.Paren, new ParenToken(_book), inner);
				case Lex.LBrace:
					return ParseArray();
				case Lex.End:
					throw Error("Unexpected end of formula");
				default:
					throw Error("Unexpected '" + _value + "'");
			}
		}

		Node ParseFunction()
		{
			string name = _value.ToUpperInvariant();
			// The tokenizer left _pos on '(' after a function name, so this Next reads it.
			Next(); // '('
			Next();
			List<Node> args = new List<Node>();
			bool unionAllowed = _unionAllowed;
			_unionAllowed = false;
			if (_lex == Lex.RParen)
			{
				Next();
			}
			else
			{
				while (true)
				{
					// Empty arguments become MissingArgToken: IF(A1,,2) has three arguments, F(1,)
					// two.
					if (_lex == Lex.Comma || _lex == Lex.RParen)
						args.Add(Operand(new MissingArgToken(_book)));
					else
						args.Add(ParseComparison());
					if (_lex == Lex.Comma)
					{
						Next();
						if (_lex == Lex.RParen)
						{
							args.Add(Operand(new MissingArgToken(_book)));
							Next();
							break;
						}
						continue;
					}
					Expect(Lex.RParen, ")");
					break;
				}
			}
			_unionAllowed = unionAllowed;

			// Typing the member names SPECIAL or ERRORTYPE is rejected, so text and tokens map one
			// to one with BuildText.
			FuncItemType id = name == "IF" ? FuncItemType.SPECIAL
				: name == "ERROR.TYPE" ? FuncItemType.ERRORTYPE
				: name == "SPECIAL" || name == "ERRORTYPE" ? FuncItemType.UNKNOWN
				: FunctionCallToken.ParseItemType(name);
			FunctionInfo info = id == FuncItemType.UNKNOWN ? FunctionInfo.Empty : FunctionCallToken.InfoFor(id);
			if (info.IsUnknown)
				throw Error("Unknown function '" + name + "'");
			ParsedToken token;
			// A fixed-count function must get exactly that many arguments; IF and CHOOSE always
			// use FuncVar.
			if (info.ArgCount >= 0 && id != FuncItemType.SPECIAL && id != FuncItemType.CHOOSE)
			{
				if (args.Count != info.ArgCount)
					throw Error(string.Format("Function '{0}' takes {1} argument(s)", name, info.ArgCount));
				token = new FuncToken(_book, id.ToString());
			}
			else
			{
				token = new FuncVarToken(_book, id.ToString(), args.Count);
			}
			Node node = new Node { Kind = NodeKind.Function, Token = token };
			node.Args = args;
			return node;
		}

		Node ParseArray()
		{
			ArrayToken array = new ArrayToken(_book);
			int rows = 1, columns = 0, count = 0;
			while (true)
			{
				Next();
				bool negative = false;
				// A '-' before a number is folded into the constant.
				if (_lex == Lex.Op && _value == "-")
				{
					negative = true;
					Next();
				}
				switch (_lex)
				{
					case Lex.Number:
						array.ParseValue((negative ? "-" : string.Empty) + _value);
						break;
					case Lex.String:
					case Lex.Bool:
						array.ParseValue(_value);
						break;
					case Lex.Error:
						// The error name is passed without '#', '!' or '?', and DIV/0 as DIV:
						// "#DIV/0!" gives "DIV", "#N/A" gives "N/A".
						array.ParseValue(_value.Trim('#', '!', '?').Replace("DIV/0", "DIV"));
						break;
					default:
						throw Error("Invalid array constant");
				}
				count++;
				Next();
				if (_lex == Lex.Comma)
					continue;
				// The first row sets the column count; each later row must bring the total to rows
				// * columns. {1,2;3,4} passes; {1,2;3} has 3 values for 4 and fails.
				if (columns == 0)
					columns = count;
				else if (count != rows * columns)
					throw Error("Invalid array constant");
				if (_lex == Lex.Semicolon)
				{
					rows++;
					continue;
				}
				Expect(Lex.RBrace, "}");
				break;
			}
			array.Rows = rows;
			array.Columns = columns;
			return Operand(array);
		}

		#endregion

		#region nodes and classes

		static Node Operand(ParsedToken token)
		{
			return new Node { Kind = NodeKind.Operand, Token = token };
		}

		static Node Unary(NodeKind kind, ParsedToken token, Node operand)
		{
			Node node = new Node { Kind = kind, Token = token };
			node.Args.Add(operand);
			return node;
		}

		static Node Binary(NodeKind kind, ParsedToken token, Node left, Node right)
		{
			Node node = new Node { Kind = kind, Token = token };
			node.Args.Add(left);
			node.Args.Add(right);
			return node;
		}

		static bool IsReference(Node node)
		{
			switch (node.Kind)
			{
				case NodeKind.Operand:
					return node.Token is RefToken || node.Token is Ref3dToken || node.Token is NameToken;
				case NodeKind.ReferenceOperator:
					return true;
				case NodeKind.Paren:
					return IsReference(node.Args[0]);
				default:
					return false;
			}
		}

		// writes the tokens of node in RPN order, giving classed tokens the class of their context
		static void Emit(Node node, StepKind cls, List<ParsedToken> rpn)
		{
			switch (node.Kind)
			{
				case NodeKind.ValueOperator:
				case NodeKind.Unary:
					foreach (Node arg in node.Args)
						Emit(arg, StepKind.Value, rpn);
					break;
				case NodeKind.ReferenceOperator:
					foreach (Node arg in node.Args)
						Emit(arg, StepKind.Reference, rpn);
					break;
				case NodeKind.Paren:
					Emit(node.Args[0], cls, rpn);
					break;
				case NodeKind.Function:
					FunctionCallToken function = (FunctionCallToken)node.Token;
					FunctionInfo info = FunctionCallToken.InfoFor(function.FunctionType);
					for (int i = 0; i < node.Args.Count; i++)
						Emit(node.Args[i], ArgumentClass(function.FunctionType, info, i), rpn);
					break;
			}
			ParsedToken token = node.Token;
			// Unclassed kinds lose any class; classed tokens take the class of their context, but
			// array constants are always Array.
			if ((byte)token.Kind < 0x20)
				token.Class = StepKind.None;
			else
				token.Class = token is ArrayToken ? StepKind.Array : cls;
			rpn.Add(token);
		}

		static StepKind ArgumentClass(FuncItemType id, FunctionInfo info, int index)
		{
			// IF: the condition is a value, the branches are references.
			if (id == FuncItemType.SPECIAL)
				return index == 0 ? StepKind.Value : StepKind.Reference;
			if (info.ArgTypes == null || info.ArgTypes.Length == 0)
				return StepKind.Value;
			// Arguments past the listed types reuse the last one: with three types, argument 5
			// gets the third.
			StepKind cls = info.ArgTypes[Math.Min(index, info.ArgTypes.Length - 1)];
			return cls == StepKind.None ? StepKind.Value : cls;
		}

		static byte ErrorCode(string text)
		{
			switch (text)
			{
				case "#NULL!": return 0;
				case "#DIV/0!": return 7;
				case "#VALUE!": return 15;
				case "#REF!": return 23;
				case "#NAME?": return 29;
				case "#NUM!": return 36;
				// Any other text, "#N/A" and "#N/A!" included, gives 42.
				default: return 42;
			}
		}

		#endregion

		#region tokenizer

		static readonly System.Text.RegularExpressions.Regex s_sheet = new System.Text.RegularExpressions.Regex(
			@"\G(?:'((?:[^']|'')+)'|([A-Za-z_\\][\w.]*(?::[A-Za-z_\\][\w.]*)?))!");
		static readonly System.Text.RegularExpressions.Regex s_area = new System.Text.RegularExpressions.Regex(
			@"\G(\$?)([A-Za-z]{1,3})(\$?)(\d+):(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![\w.(!])");
		static readonly System.Text.RegularExpressions.Regex s_columns = new System.Text.RegularExpressions.Regex(
			@"\G(\$?)([A-Za-z]{1,3}):(\$?)([A-Za-z]{1,3})(?![\w.(!])");
		static readonly System.Text.RegularExpressions.Regex s_rows = new System.Text.RegularExpressions.Regex(
			@"\G(\$?)(\d+):(\$?)(\d+)(?![\w.(!])");
		static readonly System.Text.RegularExpressions.Regex s_cell = new System.Text.RegularExpressions.Regex(
			@"\G(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![\w.(!])");
		static readonly System.Text.RegularExpressions.Regex s_number = new System.Text.RegularExpressions.Regex(
			@"\G(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?");
		static readonly System.Text.RegularExpressions.Regex s_identifier = new System.Text.RegularExpressions.Regex(
			@"\G[A-Za-z_\\][\w.]*");
		static readonly System.Text.RegularExpressions.Regex s_error = new System.Text.RegularExpressions.Regex(
			@"\G(?:#NULL!|#DIV/0!|#VALUE!|#REF!|#NAME\?|#NUM!|#N/A!?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

		void Next()
		{
			int start = _pos;
			while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
				_pos++;
			// Whitespace before a lexeme is what ParseIntersection takes for the intersection
			// operator.
			_spaceBefore = _pos > start;
			_refToken = null;
			if (_pos >= _text.Length)
			{
				_lex = Lex.End;
				_value = string.Empty;
				return;
			}

			char c = _text[_pos];
			if (c == '"')
			{
				StringBuilder sb = new StringBuilder();
				int i = _pos + 1;
				while (true)
				{
					if (i >= _text.Length)
						throw Error("Unterminated string");
					if (_text[i] == '"')
					{
						if (i + 1 < _text.Length && _text[i + 1] == '"')
						{
							sb.Append('"');
							i += 2;
							continue;
						}
						break;
					}
					sb.Append(_text[i++]);
				}
				_pos = i + 1;
				Set(Lex.String, sb.ToString());
				return;
			}
			if (c == '#')
			{
				System.Text.RegularExpressions.Match m = s_error.Match(_text, _pos);
				if (!m.Success)
					throw Error("Unknown error value");
				_pos += m.Length;
				Set(Lex.Error, m.Value.ToUpperInvariant());
				return;
			}
			// References are tried before numbers and names, so "1:3" is a row range and "A1" a
			// cell.
			if (TryReference())
				return;
			c = _text[_pos];
			if (char.IsDigit(c) || (c == '.' && _pos + 1 < _text.Length && char.IsDigit(_text[_pos + 1])))
			{
				System.Text.RegularExpressions.Match m = s_number.Match(_text, _pos);
				_pos += m.Length;
				Set(Lex.Number, m.Value);
				return;
			}
			if (char.IsLetter(c) || c == '_' || c == '\\')
			{
				System.Text.RegularExpressions.Match m = s_identifier.Match(_text, _pos);
				_pos += m.Length;
				int after = _pos;
				while (after < _text.Length && char.IsWhiteSpace(_text[after]))
					after++;
				string upper = m.Value.ToUpperInvariant();
				// A word followed, after any spaces, by '(' is a function name; _pos stops at the
				// '('.
				if (after < _text.Length && _text[after] == '(')
				{
					_pos = after;
					Set(Lex.Function, m.Value);
				}
				else if (upper == "TRUE" || upper == "FALSE")
					Set(Lex.Bool, upper);
				else
					Set(Lex.Name, m.Value);
				return;
			}
			switch (c)
			{
				case '(':
					_pos++;
					Set(Lex.LParen, "(");
					return;
				case ')':
					_pos++;
					Set(Lex.RParen, ")");
					return;
				case ',':
					_pos++;
					Set(Lex.Comma, ",");
					return;
				case ';':
					_pos++;
					Set(Lex.Semicolon, ";");
					return;
				case '{':
					_pos++;
					Set(Lex.LBrace, "{");
					return;
				case '}':
					_pos++;
					Set(Lex.RBrace, "}");
					return;
				case '<':
				case '>':
					if (_pos + 1 < _text.Length && (_text[_pos + 1] == '=' || (c == '<' && _text[_pos + 1] == '>')))
					{
						Set(Lex.Op, _text.Substring(_pos, 2));
						_pos += 2;
						return;
					}
					break;
			}
			if ("+-*/^&=<>%:".IndexOf(c) >= 0)
			{
				_pos++;
				Set(Lex.Op, c.ToString());
				return;
			}
			throw Error("Unexpected character '" + c + "'");
		}

		void Set(Lex lex, string value)
		{
			_lex = lex;
			_value = value;
		}

		void Expect(Lex lex, string text)
		{
			if (_lex != lex)
				throw Error("'" + text + "' expected");
			Next();
		}

		FormatException Error(string message)
		{
			return new FormatException(string.Format("{0} at position {1} of formula '{2}'.", message, _pos, _text));
		}

		// reads [sheet!]reference at the current position into _refToken
		bool TryReference()
		{
			int pos = _pos;
			int sheetFrom = -1, sheetTo = -1;
			bool qualified = false;
			System.Text.RegularExpressions.Match m = s_sheet.Match(_text, pos);
			if (m.Success)
			{
				string names = m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : m.Groups[2].Value;
				if (_book.Sheets.IndexOf(names) >= 0)
				{
					// The whole text is tried as one sheet name first, so a quoted name holding
					// ':' is not split into a range.
					sheetFrom = sheetTo = _book.Sheets.IndexOf(names);
				}
				else
				{
					int colon = names.IndexOf(':');
					sheetFrom = _book.Sheets.IndexOf(colon > 0 ? names.Substring(0, colon) : names);
					sheetTo = colon > 0 ? _book.Sheets.IndexOf(names.Substring(colon + 1)) : sheetFrom;
					if (sheetFrom < 0 || sheetTo < 0)
						throw Error("Unknown sheet '" + names + "'");
				}
				qualified = true;
				pos += m.Length;
			}

			int row1, col1, row2, col2;
			bool rowAbs1, colAbs1, rowAbs2, colAbs2;
			bool area;
			if ((m = s_area.Match(_text, pos)).Success)
			{
				colAbs1 = m.Groups[1].Length > 0; col1 = Column(m.Groups[2].Value);
				rowAbs1 = m.Groups[3].Length > 0; row1 = int.Parse(m.Groups[4].Value) - 1;
				colAbs2 = m.Groups[5].Length > 0; col2 = Column(m.Groups[6].Value);
				rowAbs2 = m.Groups[7].Length > 0; row2 = int.Parse(m.Groups[8].Value) - 1;
				area = true;
			}
			else if ((m = s_columns.Match(_text, pos)).Success)
			{
				colAbs1 = m.Groups[1].Length > 0; col1 = Column(m.Groups[2].Value);
				colAbs2 = m.Groups[3].Length > 0; col2 = Column(m.Groups[4].Value);
				// Whole columns become absolute rows 0..65535, which LinesText prints back as
				// "A:B".
				rowAbs1 = rowAbs2 = true; row1 = 0; row2 = 65535;
				area = true;
			}
			else if ((m = s_rows.Match(_text, pos)).Success)
			{
				rowAbs1 = m.Groups[1].Length > 0; row1 = int.Parse(m.Groups[2].Value) - 1;
				rowAbs2 = m.Groups[3].Length > 0; row2 = int.Parse(m.Groups[4].Value) - 1;
				colAbs1 = colAbs2 = true; col1 = 0; col2 = 255;
				area = true;
			}
			else if ((m = s_cell.Match(_text, pos)).Success)
			{
				colAbs1 = m.Groups[1].Length > 0; col1 = Column(m.Groups[2].Value);
				rowAbs1 = m.Groups[3].Length > 0; row1 = int.Parse(m.Groups[4].Value) - 1;
				colAbs2 = rowAbs2 = false; col2 = row2 = 0;
				area = false;
			}
			else
			{
				// The sheet prefix is skipped and the name after it is then read as a plain name.
				if (qualified)
				{
					// a name qualified by its sheet
					_pos = pos;
				}
				return false;
			}
			// A row number of 0 gives -1 and is not a reference, as in "A0".
			if (row1 < 0 || (area && row2 < 0))
				return false;

			XLReferenceType rt1 = rowAbs1 ? XLReferenceType.Absolute : XLReferenceType.Relative;
			XLReferenceType ct1 = colAbs1 ? XLReferenceType.Absolute : XLReferenceType.Relative;
			XLReferenceType rt2 = rowAbs2 ? XLReferenceType.Absolute : XLReferenceType.Relative;
			XLReferenceType ct2 = colAbs2 ? XLReferenceType.Absolute : XLReferenceType.Relative;
			// Sheet-qualified references, and all of them in a name formula, are 3-D; a single
			// cell over several sheets becomes an Area3d from that cell to itself.
			if (qualified || _nameContext)
			{
				if (area || sheetTo != sheetFrom)
				{
					if (!area)
					{
						row2 = row1; col2 = col1; rt2 = rt1; ct2 = ct1;
					}
					Area3dToken token = new Area3dToken(_book);
					token.SheetIndex = sheetFrom;
					token.EndSheetIndex = sheetTo;
					token.Row = row1; token.Column = col1;
					token.RowReferenceType = rt1; token.ColumnReferenceType = ct1;
					token.LastRow = row2; token.LastColumn = col2;
					token.LastRowReferenceType = rt2; token.LastColumnReferenceType = ct2;
					_refToken = token;
				}
				else
				{
					Ref3dToken token = new Ref3dToken(_book);
					token.SheetIndex = sheetFrom;
					token.Row = row1; token.Column = col1;
					token.RowReferenceType = rt1; token.ColumnReferenceType = ct1;
					_refToken = token;
				}
			}
			else if (area)
			{
				AreaToken token = new AreaToken(_book);
				token.Row = row1; token.Column = col1; token.RowType = rt1; token.ColumnType = ct1;
				token.LastRow = row2; token.LastColumn = col2; token.LastRowType = rt2; token.LastColumnType = ct2;
				_refToken = token;
			}
			else
			{
				RefToken token = new RefToken(_book);
				token.Row = row1; token.Column = col1; token.RowType = rt1; token.ColumnType = ct1;
				_refToken = token;
			}
			_pos = pos + m.Length;
			_lex = Lex.Ref;
			_value = _text.Substring(pos, m.Length);
			return true;
		}

		static int Column(string letters)
		{
			// Column letters are case-insensitive.
			return CellReference.ColumnLettersToIndex(letters.ToUpperInvariant());
		}

		#endregion
	}

	#endregion
}
