/*
 * Models one conditional-formatting rule and converts it to and from the body of a CF record. Read
 * takes the type, operator, two formula lengths and a flag word, then the font, border and pattern
 * blocks the flags announce, then the raw formula bytes, which CalcParsedExpression turns into
 * formula text. Write runs the same layout in reverse: CalcRPNTokenArray encodes each formula, the
 * flag word is built from which blocks are set, and the blocks follow in the same font, border,
 * pattern order. Relative references are shifted by the row and column offsets, added on read and
 * subtracted on write, so matching offsets give back the same token values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace C1.Excel
{
	/// <summary>
	/// Describes the rule applied to a cell or range. 
	/// </summary>
	public class XLConditionalFormattingRule
	{
		XLConditionalFormattingType _type;
		XLConditionalFormattingOperator _operator;

		/// <summary>
		/// Only values 0 to 3 survive a round trip, because Read extracts a two-bit field at bit 17
		/// of the flag word.
		/// </summary>
		int _priority;
		bool _stopIfTrue;
		XLFontFormatting _font;
		XLBorderFormatting _border;
		XLPatternFormatting _pattern;
		string _firstFormula;
		string _secondFormula;
		/// <summary>
		/// Parameter is neither read nor written by the record code; it only travels with the
		/// object and is shared by Clone.
		/// </summary>
		object _parameter;

        /// <summary>
        /// Initializes a new instance of the <see cref="XLConditionalFormattingRule"/> class.
        /// </summary>
        public XLConditionalFormattingRule()
        {
            // The formatting blocks stay null and Priority stays 0 until set, so a new rule is
            // empty and writes no font, border or pattern block.
            Type = XLConditionalFormattingType.CellIs;
        }

        /// <summary>
        /// Gets or sets conditional formatting type.
        /// </summary>
        public XLConditionalFormattingType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Gets or sets conditional formatting operator.
        /// </summary>
        public XLConditionalFormattingOperator Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        /// <summary>
        /// Gets or sets a priority to apply the XLConditionalFormattingRule to a cell.
        /// </summary>
        public int Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to stop applying other rules if this rule's condition is true (otherwise, all rules apply and the highest priority rule is applied).
        /// </summary>
        public bool StopIfTrue
        {
            get { return _stopIfTrue; }
            set { _stopIfTrue = value; }
        }

        /// <summary>
        /// Gets or sets the font formatting to apply to a cell if the style condition is met.
        /// </summary>
        public XLFontFormatting Font
        {
            get { return _font; }
            set { _font = value; }
        }

        /// <summary>
        /// Gets or sets the border formatting to apply to a cell if the style condition is met.
        /// </summary>
        public XLBorderFormatting Border
        {
            get { return _border; }
            set { _border = value; }
        }

        /// <summary>
        /// Gets or sets the pattern formatting to apply to a cell if the style condition is met.
        /// </summary>
        public XLPatternFormatting Pattern
        {
            get { return _pattern; }
            set { _pattern = value; }
        }

        /// <summary>
        /// Gets or sets the first comparison formula.
        /// </summary>
        public string FirstFormula
        {
            get { return _firstFormula; }
            set { _firstFormula = value; }
        }

        /// <summary>
        /// Gets or sets the second comparison formula.
        /// </summary>
        public string SecondFormula
        {
            get { return _secondFormula; }
            set { _secondFormula = value; }
        }

        /// <summary>
        /// Gets or sets a user defined object associated with the rule.
        /// </summary>
        public object Parameter
        {
            get	{ return _parameter; }
            set	{ _parameter = value; }
        }

        /// <summary>
        /// Checks whether the object is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Formulas are not considered, so a rule that has formulas but no formatting
                // blocks still counts as empty.
                return Font == null
                    && Border == null
                    && Pattern == null;
            }
        }

        /// <summary>
        /// Returns a copy of the XLConditionalFormattingRule object.
        /// </summary>
        public XLConditionalFormattingRule Clone()
		{
			// MemberwiseClone copies references, so the clone shares its Font, Border, Pattern and
			// Parameter objects with the original; changing one of them through either rule
			// affects both.
			return (XLConditionalFormattingRule)this.MemberwiseClone();
		}

		/// <summary>
		/// Turns encoded formula tokens into formula text, adding rowsOffset and colsOffset to
		/// every relative row or column while absolute parts stay as decoded. Null or empty data
		/// yields an empty string. Example: with rowsOffset 4, a relative row 3 becomes 7.
		/// </summary>
		static string CalcParsedExpression(C1XLBook book, byte[] data, int rowsOffset, int colsOffset)
		{
			if (data == null || data.Length == 0)
				return string.Empty;

			using (MemoryStream ms = new MemoryStream(data, 0, data.Length))
			using (BinaryReader reader = new BinaryReader(ms))
			{
				// The decoded tokens are adjusted in place below rather than copied.
				System.Collections.Generic.Stack<ParsedToken> tokens = FormulaCodec.Decode(reader, book, data.Length);

                var newTokenList = new System.Collections.Generic.List<ParsedToken>();

                // ToArray on a Stack lists the top element first; inserting each token at index 0
                // reverses that, so newTokenList ends up in push order, bottom of the stack first,
                // which is the order the codec is then given.
                foreach (ParsedToken token in tokens.ToArray())
                {
                    var refToken = token as RefToken;
                    if (refToken != null)
                    {
                        if (refToken.RowType == XLReferenceType.Relative)
                            refToken.Row += rowsOffset;
                        if (refToken.ColumnType == XLReferenceType.Relative)
                            refToken.Column += colsOffset;

                        // The area check sits inside the RefToken branch, so the last row and
                        // column are shifted only for tokens that also pass the RefToken cast; the
                        // 3-D branch below mirrors this with Ref3dToken and Area3dToken.
                        var areaToken = token as AreaToken;
                        if (areaToken != null)
                        {
                            if (areaToken.LastRowType == XLReferenceType.Relative)
                                areaToken.LastRow += rowsOffset;
                            if (areaToken.LastColumnType == XLReferenceType.Relative)
                                areaToken.LastColumn += colsOffset;
                        }
                    }
                    else
                    {
                        var ref3dToken = token as Ref3dToken;
                        if (ref3dToken != null)
                        {
                            if (ref3dToken.RowReferenceType == XLReferenceType.Relative)
                                ref3dToken.Row += rowsOffset;
                            if (ref3dToken.ColumnReferenceType == XLReferenceType.Relative)
                                ref3dToken.Column += colsOffset;

                            var area3dToken = token as Area3dToken;
                            if (area3dToken != null)
                            {
                                if (area3dToken.LastRowReferenceType == XLReferenceType.Relative)
                                    area3dToken.LastRow += rowsOffset;
                                if (area3dToken.LastColumnReferenceType == XLReferenceType.Relative)
                                    area3dToken.LastColumn += colsOffset;
                            }
                        }
                    }

                    newTokenList.Insert(0, token);
                }

                // Setting Tokens and then reading Formula has the codec render the adjusted tokens
                // back to text.
                return new FormulaCodec(book) { Tokens = newTokenList.ToArray() }.Formula;
            }
		}

		/// <summary>
		/// Inverse of CalcParsedExpression: parses the text into tokens, subtracts the offsets from
		/// relative parts and encodes the result. Null or empty text yields an empty array, which
		/// Write treats as no formula. Example: with rowsOffset 4, a relative row 7 is stored as 3.
		/// </summary>
		static byte[] CalcRPNTokenArray(C1XLBook book, string str, int rowsOffset, int colsOffset)
		{
            if (string.IsNullOrEmpty(str))
            	return new byte[] { };
            
            ParsedToken[] tokens = new FormulaCodec(book) { Formula = str }.Tokens;


            foreach (ParsedToken token in tokens)
            {
                var refToken = token as RefToken;
                if (refToken != null)
                {
                    if (refToken.RowType == XLReferenceType.Relative)
                        refToken.Row -= rowsOffset;
                    if (refToken.ColumnType == XLReferenceType.Relative)
                        refToken.Column -= colsOffset;

                    var areaToken = token as AreaToken;
                    if (areaToken != null)
                    {
                        if (areaToken.LastRowType == XLReferenceType.Relative)
                            areaToken.LastRow -= rowsOffset;
                        if (areaToken.LastColumnType == XLReferenceType.Relative)
                            areaToken.LastColumn -= colsOffset;
                    }
                }
                else
                {
                    var ref3dToken = token as Ref3dToken;
                    if (ref3dToken != null)
                    {
                        if (ref3dToken.RowReferenceType == XLReferenceType.Relative)
                            ref3dToken.Row -= rowsOffset;
                        if (ref3dToken.ColumnReferenceType == XLReferenceType.Relative)
                            ref3dToken.Column -= colsOffset;

                        var area3dToken = token as Area3dToken;
                        if (area3dToken != null)
                        {
                            if (area3dToken.LastRowReferenceType == XLReferenceType.Relative)
                                area3dToken.LastRow -= rowsOffset;
                            if (area3dToken.LastColumnReferenceType == XLReferenceType.Relative)
                                area3dToken.LastColumn -= colsOffset;
                        }
                    }
                }
            }

            // The first two bytes of the encoded output are dropped; the record stores each
            // formula's byte count in a separate field that Write emits.
            var bytes = FormulaCodec.GetBytes(tokens);
            byte[] result = new byte[bytes.Length - 2];
            Array.Copy(bytes, 2, result, 0, result.Length);
            return result;
        }

		/// <summary>
		/// Fields must be consumed in record order: type, operator, both formula lengths, flags,
		/// two skipped bytes, the optional blocks, then the formula bytes; reading out of order
		/// would misalign everything after it.
		/// </summary>
		internal void Read(BiffReader reader, XLSheet sheet, int rowsOffset, int colsOffset)
		{
			C1XLBook book = sheet.Book;
			Type = (XLConditionalFormattingType)reader.ReadByte();
			_operator = (XLConditionalFormattingOperator)reader.ReadByte();
			int formula1Length = reader.ReadUInt16();
			int formula2Length = reader.ReadUInt16();

			AccessFlags flags = (AccessFlags)(uint)reader.ReadInt32();
			// These two skipped bytes occupy the slot where Write puts its fixed value after the
			// flags.
			reader.ReadInt16();
			// Priority comes from bits 17 and 18 of the flag word; for example, flags 0x00040000
			// give 2.
			Priority = (int)((uint)flags & 0x00060000) >> 17;

			// Each block is created only when its flag bit is set; otherwise the property is left
			// as it was.
			if ((flags & AccessFlags.HasFont) != 0)
			{
				Font = new XLFontFormatting();
				Font.Read(reader);
			}
			if ((flags & AccessFlags.HasBorder) != 0)
			{
				Border = new XLBorderFormatting();
				Border.Read(reader);
			}
			if ((flags & AccessFlags.HasPattern) != 0)
			{
				Pattern = new XLPatternFormatting();
				Pattern.Read(reader);
			}

            // Formula bytes follow the formatting blocks, so they can only be read after the
            // flagged blocks are consumed; the lengths read earlier tell how many bytes each
            // formula takes.
            byte[] formula1Content = reader.ReadBytes(formula1Length);
            byte[] formula2Content = reader.ReadBytes(formula2Length);

			FirstFormula = CalcParsedExpression(book, formula1Content, rowsOffset, colsOffset);
			SecondFormula = CalcParsedExpression(book, formula2Content, rowsOffset, colsOffset);
		}

		/// <summary>
		/// Mirror of Read; the offsets should match those used when reading so that relative
		/// references land back on their stored values.
		/// </summary>
		internal void Write(BiffWriter writer, XLSheet sheet, int rowsOffset, int colsOffset)
		{
			C1XLBook book = sheet.Book;
			byte[] formula1Content;
			byte[] formula2Content;

            formula1Content = CalcRPNTokenArray(book, FirstFormula, rowsOffset, colsOffset);
            formula2Content = CalcRPNTokenArray(book, SecondFormula, rowsOffset, colsOffset);

            // Starts from Defaults and clears a DontUse bit only where a value is present, so
            // absent parts stay marked unused.
            AccessFlags flag = AccessFlags.Defaults;
			flag = (AccessFlags)(((uint)flag) | (((uint)Priority) << 17));
			if (Font != null)
				flag |= AccessFlags.HasFont;
			if (Border != null)
			{
				flag |= AccessFlags.HasBorder;
				// Border sides are always enabled when a Border exists, while the diagonal line is
				// enabled only if it has a nonzero style or a non-transparent color.
				flag &= (AccessFlags)~((uint)AccessFlags.DontUseBorderSides);
				if ((byte)Border.DiagonalStyle != 0 || !XLStyle.IsTransparent(Border.DiagonalColor))
					flag &= (AccessFlags)~((uint)AccessFlags.DontUseBorderLine);
			}
			if (Pattern != null)
			{
				flag |= AccessFlags.HasPattern;
				if ((short)Pattern.Pattern != 0)
					flag &= (AccessFlags)~((uint)AccessFlags.DontUsePatternStyle);
				// The pattern color is enabled only when ForeColor is neither transparent nor a
				// match for RGB 255, 255, 255.
				if (!XLStyle.IsTransparent(Pattern.ForeColor) && !XLStyle.MatchesRgbIndexed(Pattern.ForeColor, 255, 255, 255))
					flag &= (AccessFlags)~((uint)AccessFlags.DontUsePatternColor);
				if (!XLStyle.IsTransparent(Pattern.BackColor))
					flag &= (AccessFlags)~((uint)AccessFlags.DontUsePatternBackground);
			}

			writer.BeginRecord(WorksheetFunction.CF);
			// Any Type value above 2 is written as 2; for example, a Type of 5 is stored as 2, and
			// Read then returns 2.
			writer.WriteByte(Math.Min((byte)2, (byte)Type));
			writer.WriteByte((byte)Operator);
			writer.WriteUInt16((ushort)(formula1Content.Length == 0 ? 0 : formula1Content.Length));
			writer.WriteUInt16((ushort)(formula2Content.Length == 0 ? 0 : formula2Content.Length));
			writer.WriteInt32((int)(uint)flag);
			// Fixed two-byte value in the slot that Read skips after the flags.
			writer.WriteUInt16(0x8002);
			// Blocks are written only when their flag bit was set above, in the font, border,
			// pattern order Read expects; since those bits come from null checks, a null block is
			// never written.
			if ((flag & AccessFlags.HasFont) != 0)
				Font.Write(writer);
			if ((flag & AccessFlags.HasBorder) != 0)
				Border.Write(writer);
			if ((flag & AccessFlags.HasPattern) != 0)
				Pattern.Write(writer);
			// An empty formula writes no bytes, matching the zero length written for it above.
			if (formula1Content.Length != 0)
				writer.WriteByteRange(formula1Content, 0, formula1Content.Length);
			if (formula2Content.Length != 0)
				writer.WriteByteRange(formula2Content, 0, formula2Content.Length);

			writer.EndRecord();
		}
	}
}
