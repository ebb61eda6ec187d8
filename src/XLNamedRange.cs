using System;
using System.Collections.Generic;
using System.Text;

namespace C1.Excel
{
	/// <summary>
	/// Represents a name of cell range, that has some meaning for an application. For example, a print area is a named cell range.
	/// </summary>
	public class XLNamedRange : ICloneable
	{
		// identifiers of the built-in names
		enum BuiltInName : byte
		{
			/// <summary>
			/// Byte ids stored in the NAME record for built-in names.
			/// </summary>
			ConsolidateArea = 1,
			AutoOpen = 2,
			AutoClose = 3,
			Database = 4,
			Criteria = 5,
			PrintArea = 6,
			PrintTitles = 7,
			Recorder = 8,
			DataForm = 9,
			AutoActivate = 10,
			AutoDeactivate = 11,
			SheetTitle = 12,
			FilterDatabase = 13
		}

		internal C1XLBook owningBook;
		Stack<ParsedToken> tokens;
		List<XLCellRange> cellRanges;
		OptionFlags flags;
		string name;
		string menuText;
		string description;
		string helpTopic;
		string statusBarText;
		string comment;
		internal int sheetIndexValue;
		byte shortcut;
		internal byte builtInId;
		internal byte[] rawData;

		internal XLNamedRange(C1XLBook book, string name, XLCellRange[] refer)
		{
			owningBook = book;
			// Name must be set before the loop because its setter raises the BuiltIn flag that
			// IsBuiltInName reads below.
			Name = name;
			cellRanges = new List<XLCellRange>();
			foreach (XLCellRange cr in refer)
			{
				// Non-default ranges are forced to absolute references on every edge.
				if (!cr.IsDefault)
				{
					cr.RowFromRef = XLReferenceType.Absolute;
					cr.RowToRef = XLReferenceType.Absolute;
					cr.ColumnFromRef = XLReferenceType.Absolute;
					cr.ColumnToRef = XLReferenceType.Absolute;
				}
				cr.Book = book;
				// A built-in name on a single sheet takes that sheet's one-based position as its
				// scope, so the third sheet gives 3.
				if (IsBuiltInName && cr.Sheets.Count == 1)
				{
					int index = book.Sheets.IndexOf(cr.Sheets[0]);
					if (index != -1)
					{
						SheetIndex = index + 1;
					}
				}
				cellRanges.Add(cr);
			}
			tokens = ToTokens(book, cellRanges);
		}

		internal XLNamedRange(C1XLBook book, string name, Stack<ParsedToken> refer)
		{
			owningBook = book;
			Name = name;
			cellRanges = new List<XLCellRange>();
			// The Tokens setter rebuilds cellRanges, so the list has to exist first.
			Tokens = refer;
		}

		// Public name defined within workbook.
		internal XLNamedRange(C1XLBook book, BiffReader br)
		{
			owningBook = book;
			cellRanges = new List<XLCellRange>();

			// The fixed header before the name is 15 bytes, plus one built-in id byte below.
			flags = (OptionFlags)br.ReadInt16();
			shortcut = br.ReadByte(); // keyboard shortcut
			int cch = br.ReadByte();
			int cce = br.ReadInt16();

			br.ReadInt16();

			// BIFF8X - index to Sheet that has local scope
			sheetIndexValue = br.ReadInt16();

			// string length information (optional)
			int cchCust = br.ReadByte();		// custom menu text
			int cchDesc = br.ReadByte();		// description text
			int cchHelp = br.ReadByte();		// help topic text
			int cchStatus = br.ReadByte();		// status bar text
			bool fStr = br.ReadByte() > 0;		// !fStr - 0: compressed, 1: uncompressed

			// create name
			if ((flags & OptionFlags.BuiltIn) != 0)
			{
				// the name is built-in
				builtInId = br.ReadByte(); // built-in type
				this.name = null;

				switch (builtInId)
				{
					case (byte)BuiltInName.PrintArea:
					case (byte)BuiltInName.PrintTitles:
						// Only print area and print titles have their formula decoded. Other
						// built-ins keep their bytes unchanged so they can be written back.
						this.tokens = FormulaCodec.Decode(br.ReadBytes(cce), book);
						break;
					default:
						// The header fields read so far total 16 bytes, so this reads the rest of
						// the record; only the first cce bytes are kept.
						byte[] mask = br.ReadBytes(br.RecordSize - 16);

						// Copy only possible 'itab' bytes of BIFF8 named reference formula (the other bytes are not used)
						this.rawData = new byte[cce];
						Array.Copy(mask, 0, this.rawData, 0, cce);
						break;
				}
			}
			else
			{
				// the name is defined by user
				name = br.DecodeString(fStr, cch);

				// refers to
				try
				{
					// A formula that fails to decode leaves tokens null, so no ranges are built
					// for this name.
					this.tokens = FormulaCodec.Decode(br.ReadBytes(cce), book);
				}
				catch (Exception)
				{
					this.tokens = null;
				}

				// additional fields - optional
				if (cchCust > 0)
				{
					menuText = br.DecodeString(fStr, cchCust);
				}

				if (cchDesc > 0)
				{
					description = br.DecodeString(fStr, cchDesc);
				}

				if (cchHelp > 0)
				{
					helpTopic = br.DecodeString(fStr, cchHelp);
				}

				if (cchStatus > 0)
				{
					statusBarText = br.DecodeString(fStr, cchStatus);
				}
			}

			// convert formula to range
			if (tokens != null)
			{
				if (tokens.Count > 0)
				{
					cellRanges.AddRange(ToCellRanges(tokens));
				}
				else
				{
					// An empty formula still gets one default range, which lets IsNameOnly report
					// true.
					cellRanges.Add(new XLCellRange());
				}
			}
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// Copy self.
		/// </summary>
		/// <returns>The copy of the instance.</returns>
		public XLNamedRange Clone()
		{
			// Cloning with a null book leaves the copy unattached to any workbook.
			return CloneToBook(null);
		}

		#region Clone
		internal XLNamedRange CloneToBook(C1XLBook book)
		{
			XLNamedRange newName = (XLNamedRange)this.MemberwiseClone();

			// clone array
			if (tokens != null)
			{
				newName.tokens = new Stack<ParsedToken>();
				// Enumerating a Stack yields the top first, so pushing in reverse keeps the
				// original order.
				foreach (ParsedToken form in System.Linq.Enumerable.Reverse(tokens))
				{
					newName.tokens.Push(form.CloneFor(book));
				}
			}

			// clone ranges
			newName.cellRanges = new List<XLCellRange>();
			foreach (XLCellRange cr in cellRanges)
			{
				newName.cellRanges.Add(cr.CloneForBook(book));
			}
			newName.owningBook = book;
			return newName;
		}
		#endregion

		/// <summary>
		/// Gets a value indicating whether the named range is empty.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				return Name.Length == 0 || AllRangesEmpty();
			}
		}

		/// <summary>
		/// Gets a value indicating whether the range contains only name.
		/// </summary>
		public bool IsNameOnly
		{
			get
			{
				return Name.Length > 0 && AllRangesNameOnly();
			}
		}

		/// <summary>
		/// Gets a value indicating whether the range contains built-in name.
		/// </summary>
		public bool IsBuiltInName
		{
			get
			{
				return (flags & OptionFlags.BuiltIn) != 0;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the range contains C1-defined hidden name.
		/// </summary>
		public bool IsHiddenName
		{
			get
			{
				// The length check requires at least one character after the "_xlfn." prefix.
				return Name.Length > 6 && Name.StartsWith("_xlfn.") && (flags & OptionFlags.Hidden) != 0;
			}
		}

		/// <summary>
		/// Gets or sets the book containing the named range.
		/// </summary>
		public C1XLBook Book
		{
			get
			{
				return owningBook;
			}
			internal set
			{
				owningBook = value;
			}
		}

		/// <summary>
		/// Gets or sets an array of formula tokens specifying the contents of the named range.
		/// </summary>
		internal Stack<ParsedToken> Tokens
		{
			get
			{
				return tokens;
			}
			set
			{
				// Only a different stack instance rebuilds the ranges; reassigning the same one
				// does nothing.
				if (tokens != value)
				{
					tokens = value;

					// update ranges
					cellRanges.Clear();
					cellRanges.AddRange(ToCellRanges(tokens));
				}
			}
		}

		/// <summary>
		/// Gets or sets the cell range containing the named range.
		/// </summary>
		/// <remarks>
		/// The default value is nullptr (Nothing in VB).
		/// </remarks>
		public XLCellRange CellRange
		{
			get
			{
				// Returns the first range only, attaching it to the owning book on the way.
				foreach (XLCellRange cr in cellRanges)
				{
					cr.Book = owningBook;
					return cr;
				}
				return null;
			}
		}

		/// <summary>
		/// Gets the array of cell ranges containing the named range. EXCEL does not support this.
		/// </summary>
		/// <remarks>
		/// The default value is nullptr (Nothing in VB).
		/// </remarks>
		public IReadOnlyList<XLCellRange> CellRanges
		{
			get
			{
				foreach (XLCellRange cr in cellRanges)
				{
					cr.Book = owningBook;
				}
				return cellRanges;
			}
		}

		/// <summary>
		/// Gets or sets the name of the named range, which is the identifying text string that Microsoft Excel uses to refer to the range.
		/// The default value is String::Empty.
		/// </summary>
		public string Name
		{
			get
			{
				if (!IsBuiltInName)
				{
					if (name == null)
					{
						return String.Empty;
					}
					return name;
				}

				// Built-in names are never stored as text; they are rebuilt from builtInId and the
				// ranges.
				return BuildBuiltInName();
			}
			set
			{
				// A recognised print area or print titles name sets the BuiltIn flag and leaves
				// name null. Any other value, including other built-in texts, is kept as plain
				// text. The flag is never cleared here.
				if (name != value && value != null)
				{
					name = null;

					// trying to parse name
					int id = GetBuiltInId(value);
					if (id > 0)
					{
						// built-in name found
						flags |= OptionFlags.BuiltIn;
						builtInId = (byte)id;
						return;
					}
				}
				name = value;
			}
		}

		internal string MenuText
		{
			get
			{
				return menuText == null ? String.Empty : menuText;
			}
			set
			{
				menuText = value;
			}
		}

		internal string Description
		{
			get
			{
				return description == null ? String.Empty : description;
			}
			set
			{
				description = value;
			}
		}

		internal string HelpTopic
		{
			get
			{
				return helpTopic == null ? String.Empty : helpTopic;
			}
			set
			{
				helpTopic = value;
			}
		}

		internal string StatusBarText
		{
			get
			{
				return statusBarText == null ? String.Empty : statusBarText;
			}
			set
			{
				statusBarText = value;
			}
		}

		/// <summary>
		/// Gets or sets the text of a comment associated with the named range. EXCEL does not support this.
		/// The default value is String::Empty.
		/// </summary>
		public string Comment
		{
			get
			{
				return comment == null ? String.Empty : comment;
			}
			set
			{
				comment = value;
			}
		}

		/// <summary>
		/// Gets the formula that the named range refers to, in A1-style notation or R1C1-style notation. EXCEL does not support this.
		/// The default value is String::Empty.
		/// </summary>
		public string Refers
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				foreach (XLCellRange range in CellRanges)
				{
					if (sb.Length > 0)
					{
						sb.Append(',');
					}
					string refers = range.ToString();
					sb.Append(refers);
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Determines whether the specified cell belongs to range or not (with providing the sheet).
		/// </summary>
		/// <param name="sheet">The cell sheet.</param>
		/// <param name="row">The cell row.</param>
		/// <param name="col">The cell column.</param>
		/// <returns>true if parameters represent existing cell, false otherwise.</returns>
		public bool Contains(XLSheet sheet, int row, int col)
		{
			foreach (XLCellRange range in cellRanges)
			{
				if (range.Contains(sheet, row, col))
				{
					return true;
				}
			}
			return false;
		}

		// BIFF8X only, provide additional info (not sure about Biff12)
		internal OptionFlags Flags
		{
			get
			{
				return flags;
			}
			set
			{
				flags = value;
			}
		}

		internal int SheetIndex
		{
			get
			{
				if (sheetIndexValue > 0 && cellRanges.Count > 0)
				{
					// Int32.MinValue marks that no non-empty range was found, in which case the
					// stored value is returned.
					int max = Int32.MinValue;
					foreach (XLCellRange range in cellRanges)
					{
						if (!range.IsEmpty)
						{
							// The result comes from the last non-empty range, as SheetFrom + 1 and
							// never below 0.
							max = Math.Max(0, range.SheetFrom + 1);
						}
					}
					// check whether at least one name was found
					if (max >= 0)
					{
						return max;
					}
				}
				return sheetIndexValue;
			}
			set
			{
				sheetIndexValue = value;
			}
		}

		internal bool IsValid																	// #231 - external references
		{
			// The checks run in this order: ranges with the VbProcedure flag, name-only and hidden
			// names all pass before the emptiness test.
			get
			{
				// clear OXLDefinedName
				if (Name == String.Empty)
				{
					return false;
				}

				// all the definitions sent in NAMEBIN record
				if (cellRanges.Count > 0 && (Flags & OptionFlags.VbProcedure) != 0)
				{
					return true;
				}

				// name only defenition
				if (IsNameOnly)
				{
					return true;
				}

				// hidden name - C1-defined
				if (IsHiddenName)
				{
					return true;
				}

				// don't use empty definition
				if (AllRangesEmpty())
				{
					return false;
				}

				// check cell ranges
				foreach (XLCellRange range in cellRanges)
				{
					// SCENARIO #1: check logical sheets indexes (internal binding)
					if (range.SheetFrom < 0 || range.SheetFrom >= owningBook.Sheets.Count) return false;
					// Like SheetFrom above, SheetTo must index an existing sheet of the owning
					// book.
					if (range.SheetTo < 0 || range.SheetTo >= owningBook.Sheets.Count) return false;
				}
				return true;
			}

		}

		internal void SetCellRanges(XLCellRange[] ranges)
		{
			cellRanges.Clear();
			cellRanges.AddRange(ranges);
		}

		internal bool AllRangesEmpty()
		{
			foreach (XLCellRange range in cellRanges)
			{
				if (!range.IsEmpty)
				{
					return false;
				}
			}
			return true;
		}

		internal bool AllRangesNameOnly()
		{
			if (cellRanges.Count == 0)
			{
				return false;
			}
			foreach (XLCellRange range in cellRanges)
			{
				if (!range.IsDefault)
				{
					return false;
				}
			}
			return true;
		}

		// sheet has just removed
		internal bool RemoveSheetRef(XLSheet ws)
		{
			if (ws == null || ws.Book != owningBook)
			{
				return false;
			}

			// Returns true only when a range lies solely on the removed sheet. A range on later
			// sheets shifts down one.
			int index = owningBook.Sheets.IndexOf(ws);
			// Every branch except the final decrement returns, so later ranges are reached only
			// after a multi-sheet range has been shortened.
			foreach (XLCellRange range in cellRanges)
			{
				// workbook or another sheet contains the builtInName
				if (index > range.SheetTo)
				{
					return false;
				}

				// workbook or another sheet contains the builtInName
				if (index < range.SheetFrom)
				{
					--range.SheetFrom;
					--range.SheetTo;
					return false;
				}

				// check if a cell range belong to specific sheet only
				if (range.SheetCount == 1)
				{
					return true;
				}

				// otherwise modify definition
				--range.SheetTo;
			}

			return false;
		}

		internal void WriteTo(BiffWriter bw)
		{
			// For cce, stored tokens are used when there are no ranges, otherwise raw built-in
			// bytes; name-only gives zero; all other cases use tokens rebuilt from the ranges.
			Stack<ParsedToken> form = null;
			int cce;

			// BIFF2-BIFF7 there are ref3d to ref3d definitions
			// BIFF8 there is one formula for local scope and one for global scope
			if (cellRanges.Count == 0)
			{
				if (tokens != null && tokens.Count > 0)
				{
					// BIFF2-BIFF7 whole formula section to write
					form = tokens;
					cce = FormulaCodec.GetSize(form);
				}
				else
				{
					// BIFF8 local or global part is empty
					cce = rawData != null ? rawData.Length : 0;
				}
			}
			else if (IsNameOnly)
			{
				// BIFF8 definitions with no formula
				cce = 0;
			}
			else
			{
				// BIFF8 whole formula section to write
				form = ToTokens(owningBook, cellRanges);
				cce = FormulaCodec.GetSize(form);
			}

			// write NAME (18h)
			bw.BeginRecord(WorksheetFunction.Lbl);
			bw.WriteInt16((short)flags);
			bw.WriteByte(shortcut);																	// keyboard shortcut

			// definition body
			bw.WriteByte((byte)(name != null ? name.Length : 1));									// pass name only to calc lengths
			// The length byte above is 1 for built-in names, which have no text but one id byte.
			// One compression flag, decided by the name, is used for every string in this record.
			bool fHighByte = false;
			if (!string.IsNullOrEmpty(name))
			{
				fHighByte = !BiffWriter.CanCompress(name);
			}
			bw.WriteInt16((short)cce);
			bw.WriteUInt16(0);
			bw.WriteUInt16((ushort)SheetIndex);
			bw.WriteByte((byte)MenuText.Length);
			bw.WriteByte((byte)Description.Length);
			bw.WriteByte((byte)HelpTopic.Length);
			bw.WriteByte((byte)StatusBarText.Length);
			bw.WriteByte((byte)(fHighByte ? 1 : 0));

			if (IsBuiltInName)
			{
				bw.WriteByte(builtInId);
				switch (builtInId)
				{
					case (byte)BuiltInName.PrintArea:
					case (byte)BuiltInName.PrintTitles:

						byte[] form2 = FormulaCodec.GetBytes(form);
						// Output is written from offset 2; the length already went into the cce
						// field.
						bw.WriteByteRange(form2, 2, form2.Length - 2);
						break;
					default:
						bw.WriteBytes(rawData);
						break;
				}
			}
			else
			{
				// string value
				bw.WriteEncodedString(name, fHighByte);

				// formula
				if (cce > 0)
				{
					byte[] form2 = FormulaCodec.GetBytes(form);
					bw.WriteByteRange(form2, 2, form2.Length - 2);
				}

				// write string data
				if (MenuText.Length > 0)
				{
					bw.WriteEncodedString(menuText, fHighByte);
				}

				if (Description.Length > 0)
				{
					bw.WriteEncodedString(description, fHighByte);
				}

				if (HelpTopic.Length > 0)
				{
					bw.WriteEncodedString(helpTopic, fHighByte);
				}

				if (StatusBarText.Length > 0)
				{
					bw.WriteEncodedString(statusBarText, fHighByte);
				}
			}
			bw.EndRecord();                                         // NAME

			// write the comment text of the name
			if (!string.IsNullOrEmpty(comment))
			{
				// The comment goes in a separate record after NAME. The name is repeated with the
				// NAME record's compression flag, while the comment gets its own.
				bw.BeginRecord(WorksheetFunction.NameComment);
				bw.WriteUInt16(0x894);
				bw.WriteInt32(0);
				bw.WriteInt32(0);
				bw.WriteUInt16(0);
				bw.WriteUInt16((ushort)Name.Length);
				bw.WriteUInt16((ushort)comment.Length);
				bw.WriteByte((byte)(fHighByte ? 1 : 0));
				bw.WriteEncodedString(name, fHighByte);
				fHighByte = !BiffWriter.CanCompress(comment);
				bw.WriteByte((byte)(fHighByte ? 1 : 0));
				bw.WriteEncodedString(comment, fHighByte);
				bw.EndRecord();
			}
		}

		internal string BuildBuiltInName()
		{
			string defSheet = string.Empty;
			foreach (XLCellRange range in cellRanges)
			{
				// The suffix is the zero-based SheetFrom of the first single-sheet range, so
				// "Print_Area" on sheet index 2 gives "Print_Area2". With no such range, the bare
				// text is returned.
				if (range != null && range.SheetCount == 1)
				{
					defSheet = range.SheetFrom.ToString();
					break;
				}
			}
			return GetBuiltInNameText(builtInId) + defSheet;
		}

		/// <summary>
		/// Parses the specified string to create an array of cell ranges.
		/// Returns null in case of errors.
		/// </summary>
		/// <param name="book">The book parameter serves two purposes.
		/// First – it specifies distinctly if the references (ranges) are internal or external (VBA usecase).
		/// Second – the book provides sheets in case of absolute 3D references (e.g. "Sheet1:Sheet3!A2:D4").
		/// If the book is nullptr (Nothing in VB) then the function interprets all the references as internal.
		/// </param>
		/// <param name="refers">A A1-style string treated as a refernce</param>
		public static XLCellRange[] ParseRefers(C1XLBook book, string refers)
		{
			try
			{
				// Any parse or conversion failure returns null instead of throwing.
				return ToCellRanges(FormulaCodec.Parse(book, refers, RefMode.SharedValue));
			}
			catch (Exception)
			{
				return null;
			}
		}

		// generates formula record for the range
		internal static Stack<ParsedToken> ToTokens(C1XLBook book, IEnumerable<XLCellRange> ranges)
		{
			ParsedToken obj = null;

			// create body for a new formula
			Stack<ParsedToken> form = new Stack<ParsedToken>();

			// fill the EXCEL hierarchy formula
			foreach (XLCellRange range in ranges)
			{
				// means internal or external 
				if (range.SheetCount > 1 || range.RowCount > 1 || range.ColumnCount > 1)
				{
					// Multi-sheet or multi-cell ranges become an area token, and single cells a
					// reference token. Both are filled through Ref3dToken, which the area token
					// derives from.
					obj = new Area3dToken(book)
					{
						EndSheetIndex = range.SheetCount > 1 ? range.SheetTo : range.SheetFrom,
						LastRow = range.RowTo,
						LastRowReferenceType = XLReferenceType.Absolute,
						LastColumn = range.ColumnTo,
						LastColumnReferenceType = XLReferenceType.Absolute
					};
				}
				else
				{
					obj = new Ref3dToken(book);
				}

				((Ref3dToken)obj).SheetIndex = range.SheetFrom;
				((Ref3dToken)obj).Row = range.RowFrom;
				((Ref3dToken)obj).RowReferenceType = XLReferenceType.Absolute;
				((Ref3dToken)obj).Column = range.ColumnFrom;
				((Ref3dToken)obj).ColumnReferenceType = XLReferenceType.Absolute;
				((Ref3dToken)obj).ExternIndex = range.ExtraIndex;

				// INDIRECT and OFFSET stop the loop, so any later ranges are not encoded.
				if (range.RangeType == XLRangeType.Indirect)
				{
					// add the INDIRECT function
					form.Push(new AttrToken(book, TokenDataType.semi, 0)); // boolean, a1 style reference by default
					// Tokens are in postfix order: the arguments first, the function last.
					form.Push(obj);												// the first ref argument
					form.Push(new FuncVarToken(book, "INDIRECT", 1));
					break;
				}
				else if (range.RangeType == XLRangeType.Offset)
				{
					// add the OFFSET function
					form.Push(obj);												// the first ref argument
					for (int i = 0; i < range.Offsets.Length; i++)
					{
						form.Push(new IntToken(book, range.Offsets[i]));     // second (..5) args - numeric params	
					}
					// The argument count is the reference plus the offsets, so two offsets give
					// three arguments.
					form.Push(new FuncVarToken(book, "OFFSET", range.Offsets.Length + 1));				// target function with the reference and 2 (..4) numeric arguments
					break;
				}
				else
				{
					// stack can't be empty for the REF (UNION) binary operator
					form.Push(obj);

					// From the second range on, each reference is followed by a union operator, so
					// A, B, C becomes A B union C union.
					if (form.Count > 1)
					{
						form.Push(new UnionOperator(book));				// add comma between refs
						FormulaCodec.InsertMemFunc(book, form, 0, StepKind.Reference);				// add the UNION function	add the REF class token
					}

					// generate DateTime base
					if (range.Value is DateTime)
					{
						form.Peek().Class = StepKind.Reference;
					}
				}
			}
			return form;
		}

		// parses refers string to the set of ranges
		internal static XLCellRange[] ToCellRanges(Stack<ParsedToken> form)
		{
			List<XLCellRange> ranges = new List<XLCellRange>();
			// The reference nearest the top of the stack, which is the last one in the formula,
			// keeps Formula unless a function set another type; all others get Default.
			XLRangeType rangeType = XLRangeType.Formula;
			List<int> offsets = new List<int>();

			// ToArray lists the top of the stack first, in reverse push order, so ranges and
			// offsets are inserted at the front to restore it. A function token is met before its
			// reference, which sets rangeType for that reference.
			foreach (ParsedToken obj in form.ToArray())
			{
				// A string token, an error or any function other than INDIRECT or OFFSET yields no
				// ranges.
				if (obj is StringToken) // erText
				{
					return Array.Empty<XLCellRange>();
				}

				// workbook or external sheet
				if (obj is IntToken)												// to calculate the OFFSET offset :)
				{
					offsets.Insert(0, ((IntToken)obj).Value);							// int value
				}
				else if (obj is FuncVarToken && ((FuncVarToken)obj).FunctionName.Equals("INDIRECT"))
				{
					rangeType = XLRangeType.Indirect;
				}
				else if (obj is FuncVarToken && ((FuncVarToken)obj).FunctionName.Equals("OFFSET"))
				{
					rangeType = XLRangeType.Offset;
				}
				else if (obj is FuncVarToken)											// some other function
				{
					return Array.Empty<XLCellRange>();
				}
				else if (obj is ErrorToken)
				{
					return Array.Empty<XLCellRange>();
				}
				else if (obj is Area3dToken)											// external range
				{
					int sheetFrom = ((Ref3dToken)obj).SheetIndex;
					int sheetTo = ((Area3dToken)obj).EndSheetIndex;
					int rowFrom = ((Ref3dToken)obj).Row;
					int colFrom = ((Ref3dToken)obj).Column;
					int rowTo = ((Area3dToken)obj).LastRow;
					int colTo = ((Area3dToken)obj).LastColumn;

					XLCellRange range = new XLCellRange(sheetFrom, sheetTo, rowFrom, rowTo, colFrom, colTo)
					{
						Offsets = offsets.ToArray(), 
						RangeType = rangeType, 
						Book = obj.Workbook
					};
					ranges.Insert(0, range);
					// The type resets after each reference, so only the one inside the function is
					// marked.
					rangeType = XLRangeType.Default;
				}
				else if (obj is Ref3dToken)											// internal definition
				{
					int sheet = ((Ref3dToken)obj).SheetIndex, row = ((Ref3dToken)obj).Row, col = ((Ref3dToken)obj).Column;
					XLCellRange range = new XLCellRange(sheet, sheet, row, row, col, col)
					{
						Offsets = offsets.ToArray(),
						RangeType = rangeType,
						Book = obj.Workbook
					};

					ranges.Insert(0, range);
					rangeType = XLRangeType.Default;
				}
			}

			return ranges.ToArray();
		}

		// translate builtin names
		internal static string GetBuiltInNameText(int idBuiltInName)
		{
			switch (idBuiltInName)
			{
				case (byte)BuiltInName.ConsolidateArea:
					return "Consolidate_Area";
				case (byte)BuiltInName.AutoOpen:
					return "Auto_Open";
				case (byte)BuiltInName.AutoClose:
					return "Auto_Close";
				case (byte)BuiltInName.Database:
					return "Database";
				case (byte)BuiltInName.Criteria:
					return "Criteria";
				case (byte)BuiltInName.PrintArea:
					return "Print_Area";
				case (byte)BuiltInName.PrintTitles:
					return "Print_Titles";
				case (byte)BuiltInName.Recorder:
					return "Recorder";
				case (byte)BuiltInName.DataForm:
					return "Data_Form";
				case (byte)BuiltInName.AutoActivate:
					return "Auto_Activate";
				case (byte)BuiltInName.AutoDeactivate:
					return "Auto_Deactivate";
				case (byte)BuiltInName.SheetTitle:
					return "Sheet_Title";
				case (byte)BuiltInName.FilterDatabase:
					return "_FilterDatabase";
				default:
					// Ids outside 1 to 13 yield "Unknown".
					return "Unknown";
			}
		}

		// parses name to detect builtin names
		internal static int GetBuiltInId(string name)
		{
			if (!string.IsNullOrEmpty(name))
			{
				// Only the text after the first dot is tested, so "Sheet1.Print_Area" tests
				// "Print_Area". Matching is by prefix, so "Print_Area2" matches too.
				string[] strs = name.Split('.');
				string simpleName = strs.Length > 1 ? strs[1] : strs[0];
				if (!string.IsNullOrEmpty(simpleName))
				{
					for (int i = 1; i <= (byte)BuiltInName.FilterDatabase; i++)
					{
						if (simpleName.StartsWith(GetBuiltInNameText(i)))
						{
							// false positive matching s2.ExcelBuiltInNames.Database etc.
							if (i != (byte)BuiltInName.PrintArea && i != (byte)BuiltInName.PrintTitles)
							{
								// Other built-in texts return 0, and -1 means no match; the Name
								// setter treats both as plain names.
								return 0;
							}
							return i;
						}
					}
				}
			}
			return -1;
		}
	}
}
