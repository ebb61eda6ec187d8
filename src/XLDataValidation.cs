using System;
using System.Collections.Generic;
using System.Linq;

namespace C1.Excel
{
	/// <summary>
	/// Represents data validation info in a worksheet
	/// </summary>
	public class XLDataValidation
	{
		private FormulaCodec _firstFormula;
		private FormulaCodec _secondFormula;
		private C1XLBook _book;
		private XLValidationType _validationType;
		private XLComparisonOperator _operator;
		private bool _textLookup;
		private bool _allowBlank;
		private bool _showInputMessage;
		private bool _showErrorMessage;
		private bool _hideDropDown;
		private XLErrorStyle _errorStyle;
		private string _errorTitle;
		private string _error;
		private string _promptTitle;
		private string _prompt;
		private IMEModeType _imeMode;
		private XLDataValidationRangeCollection _ranges;
		/// <summary>
		/// Intializes new intance of XLDataValidation
		/// </summary>
		/// <param name="book"></param>
		public XLDataValidation(C1XLBook book)
		{
			Ranges = new XLDataValidationRangeCollection(this);
			ValidationType = XLValidationType.None;
			Operator = XLComparisonOperator.NoComparision;
			// Ranges and the defaults are set before this check. A null book throws
			// ArgumentNullException.
			Book = book ?? throw new ArgumentNullException("book");
		}
		/// <summary>
		/// Gets the workbook that owns this validation
		/// </summary>
		public C1XLBook Book
		{
			get { return _book; }
			private set { _book = value; }
		}
		/// <summary>
		/// Gets or sets the validation type
		/// </summary>
		public XLValidationType ValidationType
		{
			get { return _validationType; }
			set { _validationType = value; }
		}
		/// <summary>
		/// Gets or sets the comparison operator
		/// </summary>
		public XLComparisonOperator Operator
		{
			get { return _operator; }
			set { _operator = value; }
		}
		/// <summary>
		/// Gets or sets the value indicating whether to look inside specified range to allocate item in a list
		/// </summary>
		public bool TextLookup
		{
			get { return _textLookup; }
			set { _textLookup = value; }
		}
		/// <summary>
		/// Gets or sets the value indicating whether allow to leave cell blank
		/// </summary>
		public bool AllowBlank
		{
			get { return _allowBlank; }
			set { _allowBlank = value; }
		}
		/// <summary>
		/// Gets or sets the value indicating whether to show input message
		/// </summary>
		public bool ShowInputMessage
		{
			get { return _showInputMessage; }
			set { _showInputMessage = value; }
		}
		/// <summary>
		/// Gets or sets the value to indicating whether to show error message
		/// </summary>
		public bool ShowErrorMessage
		{
			get { return _showErrorMessage; }
			set { _showErrorMessage = value; }
		}
		/// <summary>
		/// Gets or sets the value indicating whether to hide dropdown box
		/// </summary>
		public bool HideDropDown
		{
			get { return _hideDropDown; }
			set { _hideDropDown = value; }
		}
		/// <summary>
		/// Gets or sets the style of error message
		/// </summary>
		public XLErrorStyle ErrorStyle
		{
			get { return _errorStyle; }
			set { _errorStyle = value; }
		}
		/// <summary>
		/// Gets or sets title of error message
		/// </summary>
		public string ErrorTitle
		{
			get { return _errorTitle; }
			set { _errorTitle = value; }
		}
		/// <summary>
		/// Gets or sets text displayed in error message
		/// </summary>
		public string Error
		{
			get { return _error; }
			set { _error = value; }
		}
		/// <summary>
		/// Gets or sets title of prompt box
		/// </summary>
		public string PromptTitle
		{
			get { return _promptTitle; }
			set { _promptTitle = value; }
		}
		/// <summary>
		/// Gets or sets text displayed in prompt box
		/// </summary>
		public string Prompt
		{
			get { return _prompt; }
			set { _prompt = value; }
		}
		/// <summary>
		/// Gets or sets IME Mode
		/// </summary>
		public IMEModeType IMEMode
		{
			get { return _imeMode; }
			set { _imeMode = value; }
		}
		/// <summary>
		/// Gets or sets first formula
		/// </summary>
		public string FirstFormula
		{
			get
			{
				// An unset formula reads as an empty string rather than null.
				if (_firstFormula == null)
				{
					return string.Empty;
				}
				return _firstFormula.Formula;
			}
			set
			{
				// Each assignment parses the text against Book and replaces the whole codec.
				_firstFormula = new FormulaCodec(Book) { TokenStack = FormulaCodec.Parse(Book, value, RefMode.DefaultOptions) };
			}
		}
		/// <summary>
		/// Gets or sets second formula
		/// </summary>
		public string SecondFormula
		{
			get
			{
				if (_secondFormula == null)
				{
					return string.Empty;
				}
				return _secondFormula.Formula;
			}
			set
			{
				_secondFormula = new FormulaCodec(Book);
				_secondFormula.TokenStack = FormulaCodec.Parse(Book, value, RefMode.DefaultOptions);
			}
		}
		/// <summary>
		/// Gets the collection of XLRange that defines the area which the data validation works on
		/// </summary>
		public XLDataValidationRangeCollection Ranges
		{
			get { return _ranges; }
			private set { _ranges = value; }
		}
		/// <summary>
		/// Clones a new instance of this validation info with all the properties from this
		/// </summary>
		/// <returns>Cloned Data validation</returns>
		public XLDataValidation Clone()
		{
			// MemberwiseClone shares both formula codecs with the original. Only Ranges is
			// rebuilt, with each range cloned into a collection owned by the copy.
			var dv = (XLDataValidation)MemberwiseClone();
			dv.Ranges = new XLDataValidationRangeCollection(dv);
			foreach (var range in Ranges)
				dv.Ranges.Add(range.Clone());
			return dv;
		}

		/// <summary>
		/// This acts only on a List validation whose first formula is a single non-empty string
		/// token. Any other shape leaves TextLookup unchanged.
		/// </summary>
		internal void EnableTextLookupForList()
		{
			if (ValidationType == XLValidationType.List &&
				_firstFormula != null && _firstFormula.Tokens.Length == 1)
			{
				var token = _firstFormula.Tokens[0] as StringToken;
				if (token != null && token.Value.Length > 0)
				{
					TextLookup = true;
					token.Value = token.Value;
				}
			}
		}

		/// <summary>
		/// rgb holds only the token bytes. Their count comes from the record, not from a prefix in
		/// the array.
		/// </summary>
		private static FormulaCodec ParseFormula(C1XLBook book, byte[] rgb)
		{
			Stack<ParsedToken> ptgStack = FormulaCodec.Decode(rgb, book);
			FormulaCodec xlFormula = new FormulaCodec(book);

			// here is trick. the DV formula must be in a reverse order
			// to parse the element in the right order.
			// ex: ABC, DF, ... in REF
			// ex: 1,2,3 ... in list
			List<ParsedToken> ptgInOrder = new List<ParsedToken>();
			foreach (ParsedToken ptgElement in ptgStack.ToArray())
			{
				ptgInOrder.Insert(0, ptgElement);
			}
			xlFormula.Tokens = ptgInOrder.ToArray();
			return xlFormula;
		}
		/// <summary>
		/// Reads in record order: option bits, four strings, then each formula as size, unused word
		/// and body, then the ranges. The option bits are decoded last because they were read up
		/// front.
		/// </summary>
		internal void ReadRecord(BiffReader reader)
		{
			int opts = reader.ReadInt32();
			// Strings are stored with a trailing NUL. It is trimmed here and appended again in
			// WriteRecord.
			PromptTitle = reader.ReadString().TrimEnd('\0');
			ErrorTitle = reader.ReadString().TrimEnd('\0');

			Prompt = reader.ReadString().TrimEnd('\0');
			Error = reader.ReadString().TrimEnd('\0');
			ushort cbFirst = reader.ReadUInt16();
			var unused_1 = reader.ReadUInt16();
			// A zero size means no body follows, so the codec stays null and the formula reads
			// back as empty.
			if (cbFirst > 0)
				_firstFormula = ParseFormula(Book, reader.ReadBytes(cbFirst));
			ushort cbSecond = reader.ReadUInt16();
			var unused_2 = reader.ReadUInt16();
			if (cbSecond > 0)
				_secondFormula = ParseFormula(Book, reader.ReadBytes(cbSecond));
			int nRanges = reader.ReadUInt16();
			for (int i = 0; i < nRanges; i++)
			{
				Ranges.Add(new XLRange(reader));
			}

			//Fill in Data validation info
			ValidationType = (XLValidationType)(byte)(opts & 0xF);
			// Option bits: 0-3 type, 4-6 error style, 7 text lookup, 8 allow blank, 9 hide
			// drop-down, 18 input message, 19 error message, 20-23 operator.
			ErrorStyle = (XLErrorStyle)(byte)((opts & 0x70) >> 4);
			TextLookup = (opts & 0x080) != 0;
			AllowBlank = (opts & 0x100) != 0;
			HideDropDown = (opts & 0x200) != 0;
			ShowInputMessage = (opts & 0x40000) != 0;
			ShowErrorMessage = (opts & 0x80000) != 0;
			Operator = (XLComparisonOperator)(byte)((opts & 0xF00000) >> 20);
		}
		internal void WriteRecord(BiffWriter recorder)
		{
			recorder.BeginRecord(WorksheetFunction.DV);
			int options = (byte)ValidationType;
			options |= ((byte)ErrorStyle << 4);
			if (TextLookup)
				options |= 0x80;
			if (AllowBlank)
				options |= 0x100;
			if (HideDropDown)
				options |= 0x200;
			if (ShowInputMessage)
				options |= 0x40000;
			if (ShowErrorMessage)
				options |= 0x80000;
			options |= ((byte)Operator << 20);
			recorder.WriteInt32(options);
			// A null title or text concatenates as an empty string, so only the NUL is written.
			recorder.WriteString(PromptTitle + "\0");
			recorder.WriteString(ErrorTitle + "\0");
			recorder.WriteString(Prompt + "\0");
			recorder.WriteString(Error + "\0");
			WriteFormulaRecord(recorder, _firstFormula?.TokenBytes, 0);
			WriteFormulaRecord(recorder, _secondFormula?.TokenBytes, 1);
			recorder.WriteUInt16((ushort)Ranges.Count);
			foreach (var range in Ranges)
			{
				range.WriteRecord(recorder);
			}
			recorder.EndRecord();
		}

		/// <summary>
		/// rgb starts with a two-byte little-endian formula size, followed by the token bytes.
		/// Example: {3, 0, a, b, c} writes size 3, then a, b, c. A null array, or one shorter than
		/// two bytes, writes size 0 and no body.
		/// </summary>
		private void WriteFormulaRecord(BiffWriter recorder ,byte[] rgb, int unused)
		{
			if (rgb == null || rgb.Length < 2)
			{
				recorder.WriteUInt16((ushort)0);
				// The second word carries the caller's value: 0 for the first formula and 1 for
				// the second.
				recorder.WriteUInt16((ushort)unused);
				return;
			}
			// cbfmla (2 bytes): An unsigned integer that specifies the size, in bytes, of the formula
			int cbfmla = ((int)rgb[1] << 8) | rgb[0];
			// unused (2 bytes)
			recorder.WriteUInt16((ushort)cbfmla);
			recorder.WriteUInt16((ushort)unused);
			for (int i = 0; i < cbfmla; i++)
			{
				// rgce (variable): An array of bytes that specifies the rule formula as defined in [MS-OI29500] section 3.1.2.1.
				// REF: http://msdn.microsoft.com/en-us/library/dd908047(v=office.12)
				recorder.WriteByte(rgb[i + 2]);
			}
		}
	}
}
