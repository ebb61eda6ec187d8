using System;
using System.Drawing;
using System.Text;
using System.Reflection;
using C1.Zip;
using GrapeCity.Documents.Text;

namespace C1.Excel
{
	/// <summary>
	/// Represents a Font used in the workbook
	/// </summary>
	public class XLFont
	{
		// font info
		private string _fontName;
		private float _fontSize;
		private byte _charSet;
		internal Color colorValue;
		private XLFontScript _script;
		private XLUnderlineStyle _underline;
		private StyleFlags _style;
		private string _xlString;
		private int _fontFamily;
		private string _fontScheme;
		/// <summary>
		/// Initializes a new instance of XLFont
		/// </summary>
		/// <param name="fontName"></param>
		/// <param name="fontSize"></param>
		public XLFont(string fontName, float fontSize)
			: this(fontName, fontSize, false, false, false, XLFontScript.None, XLUnderlineStyle.None, Color.FromArgb(0, 0, 0, 0))
		{ }
		/// <summary>
		/// Initializes a new instance of XLFont
		/// </summary>
		/// <param name="fontName"></param>
		/// <param name="fontSize"></param>
		/// <param name="color"></param>
		public XLFont(string fontName, float fontSize, Color color)
			: this(fontName, fontSize, false, false, false, XLFontScript.None, XLUnderlineStyle.None, color) { }
		/// <summary>
		/// Initializes a new instance of XLFont
		/// </summary>
		/// <param name="fontName"></param>
		/// <param name="fontSize"></param>
		/// <param name="bold"></param>
		/// <param name="italic"></param>
		public XLFont(string fontName, float fontSize, bool bold, bool italic)
			: this(fontName, fontSize, bold, italic, false, XLFontScript.None, XLUnderlineStyle.None, Color.FromArgb(0, 0, 0, 0))
		{ }
		/// <summary>
		/// Initializes a new instance of XLFont
		/// </summary>
		/// <param name="fontName"></param>
		/// <param name="fontSize"></param>
		/// <param name="bold"></param>
		/// <param name="italic"></param>
		/// <param name="color"></param>
		public XLFont(string fontName, float fontSize, bool bold, bool italic, Color color)
			: this(fontName, fontSize, bold, italic, false, XLFontScript.None, XLUnderlineStyle.None, color) { }
		/// <summary>
		/// Initializes a new instance of XLFont
		/// </summary>
		/// <param name="fontName"></param>
		/// <param name="fontSize"></param>
		/// <param name="bold"></param>
		/// <param name="italic"></param>
		/// <param name="strikeout"></param>
		/// <param name="fs">font script</param>
		/// <param name="us">underline style</param>
		/// <param name="color"> font color </param>
		/// <param name="charSet"> character set number </param>
		public XLFont(string fontName, float fontSize, bool bold, bool italic, bool strikeout, XLFontScript fs, XLUnderlineStyle us, Color color, byte charSet = 0)
		{
			_fontName = fontName;
			_fontSize = fontSize;
			if (bold)
				this._style |= StyleFlags.Bold;
			if (italic)
				this._style |= StyleFlags.Italic;
			if (strikeout)
				this._style |= StyleFlags.Strikeout;
			_script = fs;
			_underline = us;
			colorValue = color; // transparent number 0 or ptg alpha index
			_charSet = charSet;
		}
		internal XLFont(BiffReader reader)
		{
			short dyHeight = reader.ReadInt16();
			short grbit = reader.ReadInt16();
			short ico = reader.ReadInt16();
			short bls = reader.ReadInt16();
			short sss = reader.ReadInt16();
			byte uls = reader.ReadByte();
			byte bFamily = reader.ReadByte();
			byte bCharSet = reader.ReadByte();
			reader.ReadByte();
			string name = reader.ReadFlaggedString(true);

			if ((grbit & 0x0001) != 0)
				this._style |= StyleFlags.Bold;
			if ((grbit & 0x0002) != 0)
				this._style |= StyleFlags.Italic;
			if ((grbit & 0x0004) != 0)
				this._underline = XLUnderlineStyle.Single;
			if ((grbit & 0x0008) != 0)
				this._style |= StyleFlags.Strikeout;
			if (bls >= 700)
				this._style |= StyleFlags.Bold;
			switch (uls)
			{
				case 0:
					break;
				case 2:
				case 3:
					this._underline = XLUnderlineStyle.Double;
					break;
				case 4:
					this._underline = XLUnderlineStyle.SingleAccounting;
					break;
				case 8:
					this._underline = XLUnderlineStyle.DoubleAccounting;
					break;
				case 5:
				case 6:
				case 7:
				default:
					this._underline = XLUnderlineStyle.Single;
					break;
			}

			this._script = (XLFontScript)(byte)sss;
			this.Color = XLStyle.ColorFromIndex(ico);
			this.FontSize = Math.Max(0.1f, dyHeight / 20.0f);
			_fontFamily = bFamily;
			_charSet = bCharSet;
			_fontName = name;
		}
		/// <summary>
		/// Gets the font name
		/// </summary>
		public string FontName
		{
			get
			{
				return _fontName;
			}
		}
		internal int FontFamily
		{
			get { return _fontFamily; }
			set { _fontFamily = value; }
		}
		internal string FontScheme
		{
			get { return _fontScheme; }
			set { _fontScheme = value; }
		}
		/// <summary>
		/// Gets the font size
		/// </summary>
		public float FontSize
		{
			get { return _fontSize; }
			internal set { _fontSize = value; }
		}

		/// <summary>
		/// Gets whether the font is bold
		/// </summary>
		public bool Bold
		{
			get { return (_style & StyleFlags.Bold) != 0; }
			internal set
			{
				if (value)
					_style |= StyleFlags.Bold;
				else
					_style &= (~StyleFlags.Bold);
			}
		}
		/// <summary>
		/// Gets whether the font is italic
		/// </summary>
		public bool Italic
		{
			get { return (_style & StyleFlags.Italic) != 0; }

			internal set
			{
				if (value)
					_style |= StyleFlags.Italic;
				else
					_style &= (~StyleFlags.Italic);
			}
		}

		/// <summary>
		/// Gets whether the font has strikethrough
		/// </summary>
		public bool Strikeout
		{
			get { return (_style & StyleFlags.Strikeout) != 0; }
			internal set
			{
				if (value)
					_style |= StyleFlags.Strikeout;
				else
					_style &= (~StyleFlags.Strikeout);
			}
		}

		/// <summary>
		/// Gets whether the font is vertical
		/// </summary>
		public bool Vertical
		{
			get
			{
				return _fontName.StartsWith("@");
			}
		}

		/// <summary>
		/// Gets the underline style of the font
		/// </summary>
		public XLUnderlineStyle Underline
		{
			get { return _underline; }
			internal set { _underline = value; }
		}

		/// <summary>
		/// Gets the script of the font
		/// </summary>
		public XLFontScript Script
		{
			get { return _script; }
			internal set { _script = value; }
		}

		/// <summary>
		/// Gets the color of the font
		/// </summary>
		public Color Color
		{
			get
			{
				if (colorValue.ToArgb() == 0)
				{
					return Color.FromArgb(255, 0, 0, 0);
				}
				return colorValue;
			}
			set
			{
				if (colorValue != value)
				{
					colorValue = value;
					_xlStringDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets the character set number, or the codepage number of the font
		/// </summary>
		public byte CharSet
		{
			get { return _charSet; }
			internal set
			{
				if (_charSet != value)
				{
					_charSet = value;
					_xlStringDirty = true;
				}
			}
		}
		/// <summary>
		/// Gets EMF point size of font, calculated from <see cref="FontSize"/>
		/// </summary>
		public float SizeInPoints
		{
			get
			{
				var font = LoadFont();
				return FontSize * font.HorizontalHeight / font.HorizontalLineSpacing;
			}
		}

		internal GrapeCity.Documents.Text.Font resolvedFont;
		private bool _xlStringDirty = true;

		private GrapeCity.Documents.Text.Font LoadFont()
		{
			if (resolvedFont is null)
			{
				var fonts = GrapeCity.Documents.Text.FontCollection.SystemFonts;
				resolvedFont = fonts.FindFullName(this.FontName);
				if (resolvedFont is null)
				{
					var fontName = "Arial";
					switch (FontFamily)
					{
						case 1:
							fontName = "Cambria";
							break;
						case 2:
						case 3:
							fontName = "Calibri";
							break;
					}
					resolvedFont = fonts.FindFamilyName(fontName, this.Bold, this.Italic);
					if (resolvedFont is null)
						resolvedFont = GetResourceFont("Arial");
				}
			}
			return resolvedFont;
		}

		/// <summary>
		/// Loads a font embedded in the assembly resources
		/// </summary>
		/// <param name="name">The font name.</param>
		/// <returns>The font, or null when it is not found.</returns>
		[CLSCompliant(false)]
		public static GrapeCity.Documents.Text.Font GetResourceFont(string name)
		{
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"C1.Excel.Resources.{name}.zip"))
			using (C1ZipFile ZipFile = new C1ZipFile(stream)) //zip file
			{
				string fileName = name + ".ttf"; //single file
				C1ZipEntry file = ZipFile.Entries[fileName];
				if (file != null)
				{
					return GrapeCity.Documents.Text.Font.FromStream(file.OpenReader(), -1, false);
				}
			}
			return null;
		}

		/// <summary>
		/// Implicitly converts an <see cref="XLFont"/> to a <see cref="GrapeCity.Documents.Text.Font"/>
		/// </summary>
		/// <param name="xlFont">The XLSX font to convert.</param>
		/// <returns>A <see cref="GrapeCity.Documents.Text.Font"/>.</returns>
		[CLSCompliant(false)]
		public static implicit operator GrapeCity.Documents.Text.Font(XLFont xlFont)
		{
			return xlFont.LoadFont();
		}

		#region override members
		/// <inheritdoc/>
		public override int GetHashCode()
		{
			return HashCode.Combine(FontName, FontSize, FontFamily, Bold, Italic, Strikeout, Underline, Script);
		}
		/// <inheritdoc/>
		public override bool Equals(object obj)
		{
			if (!(obj is XLFont))
			{
				return false;
			}
			if (!FontName.Equals(((XLFont)obj).FontName))
			{
				return false;
			}
			if (FontSize != ((XLFont)obj).FontSize)
			{
				return false;
			}
			if (FontFamily != ((XLFont)obj).FontFamily)
			{
				return false;
			}
			if (Bold != ((XLFont)obj).Bold)
			{
				return false;
			}
			if (Italic != ((XLFont)obj).Italic)
			{
				return false;
			}
			if (Strikeout != ((XLFont)obj).Strikeout)
			{
				return false;
			}
			if (Underline != ((XLFont)obj).Underline)
			{
				return false;
			}
			if (Script != ((XLFont)obj).Script)
			{
				return false;
			}
			if (CharSet != ((XLFont)obj).CharSet)
			{
				if (CharSet > 1 || ((XLFont)obj).CharSet > 1)
				{
					return false;
				}
			}
			if (XLStyle.PackArgb(Color) != XLStyle.PackArgb(((XLFont)obj).Color))
			{
				return false;
			}
			return true;
		}
		#endregion

		private void GenerateXLString()
		{
			StringBuilder sb = new StringBuilder(FontName);
			if (FontFamily > 0)
				sb.Append(FontFamily);
			sb.Append((int)(20 * FontSize));
			sb.Append(XLStyle.ToArgbHex(Color));
			sb.Append(CharSet.ToString("x2"));
			// underline
			ushort titleValue = (ushort)((byte)Underline << 8);
			// script
			titleValue |= (ushort)((byte)Script << 4);
			// now the bottom nibble, flags
			if (Bold)
				titleValue |= 0x0001;
			if (Italic)
				titleValue |= 0x0002;
			if (Strikeout)
				titleValue |= 0x0004;
			sb.Append(titleValue);
			_xlString = sb.ToString();
			_xlStringDirty = false;
		}
		internal string Key
		{
			get
			{
				if (_xlStringDirty)
					GenerateXLString();
				return _xlString;
			}
		}

		internal void WriteRecord(BiffWriter recorder, C1XLBook book)
		{
			short fontHeight = (short)(_fontSize * 20);
			int magic = 0;
			if (Bold)
				magic |= 0x0001;
			if (Italic)
				magic |= 0x0002;
			if ((byte)Underline != 0)	//0 MEANS No underline
				magic |= 0x0004;
			if (Strikeout)
				magic |= 0x0008;

			short grbit = (short)magic;
			short color = book.ColorToIndex(colorValue);
			short boldStyle = (short)(Bold ? 0x2BC : 0x190);
			short sss = (byte)Script;
			byte underline = (byte)_underline;
			byte bFamily = (byte)FontFamily;
			byte bCharSet = 1;

			string fontName = _fontName;
			if (_fontScheme != null && _fontScheme.Equals("minor"))
            {
				switch (FontFamily)
				{
					case 1:
						fontName = "Cambria";
						break;
					case 2:
					case 3:
						fontName = "Calibri";
						break;
				}
			}

			recorder.BeginRecord(WorksheetFunction.Font);
			recorder.WriteInt16(fontHeight);
			recorder.WriteInt16(grbit);
			recorder.WriteInt16(color);
			recorder.WriteInt16(boldStyle);
			recorder.WriteInt16(sss);
			recorder.WriteByte(underline);
			recorder.WriteByte(bFamily);
			recorder.WriteByte(bCharSet);
			recorder.WriteByte((byte)0);
			recorder.WriteShortString(fontName);
			recorder.EndRecord();
		}
		internal XLFont CopyFont()
		{
			return (XLFont)MemberwiseClone();
		}

		internal XLFont WithColor(Color color)
		{
			var result = this.CopyFont();
			result.Color = color;
			return result;
		}

		internal XLFont WithName(string name)
		{
			return new XLFont(name, FontSize, Bold, Italic, Strikeout, Script, Underline, Color);
		}

		/// <summary>
		/// The real physical size of a string containing in a cell, this is used to calculated exact column width
		/// </summary>
		/// <param name="text">The string to measure</param>
		/// <returns>Exact size of the string</returns>
		public SizeF GetMeasure(string text)
		{
			var usp = LoadFont();
			int unitsPerEm = usp.UnitsPerEm;
			GrapeCity.Documents.Text.FontTables glyphIndexTable = usp.CreateFontTables(GrapeCity.Documents.Text.TableTag.cmap);
			GrapeCity.Documents.Text.FontTables glyphWidthTable = usp.CreateFontTables(GrapeCity.Documents.Text.TableTag.hmtx);
			float lineSpacing = 1000.0f * usp.HorizontalLineSpacing / unitsPerEm;
			int lineGap = 1000 * (usp.HorizontalLineSpacing - usp.HorizontalHeight) / unitsPerEm;
			int column = 0;
			float maxcolwidth = 0, sumcolwidth = 0;
			int spaceGlyphId = glyphIndexTable.MapChar(32);
			int spaceGlyphWidth = glyphWidthTable.GetGlyphWidth(spaceGlyphId);
            if (!usp.IsFixedPitch)
            {
				spaceGlyphWidth = spaceGlyphWidth * 3 / 5;
			}
			else
            {
				spaceGlyphWidth /= 2;
			}
            float maxheight = lineSpacing;
			var count = 1;
			for (int i = 0; i < text.Length; i++)
			{
				var c = text[i];
				var index = glyphIndexTable.MapChar(c);
				if (c == '\n' || c == '\r')
				{
					count++;
					maxheight += lineGap + lineSpacing;
					sumcolwidth = Math.Max(maxcolwidth, sumcolwidth);
					maxcolwidth = 0;
					if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
					{
						i++;
					}
					column = 0;
					continue;
				}
				else if (c == '\t')
				{
					int charSpace = 8 - column % 8;
					maxcolwidth += (500 + spaceGlyphWidth) * charSpace;
					column += charSpace;
					continue;
				}
				else if (c == ' ' || c == '\u00A0') // space or nb space
				{
					maxcolwidth += spaceGlyphWidth;
					++column;
					continue;
				}

				int glyphWidth = 0;
				if (IsSurrogatePairAt(text, i))
				{
					var codePoint = ToCodePoint(text[i], text[i + 1]);
					var chGlyphIndex = glyphIndexTable.MapChar(codePoint);
					if (chGlyphIndex != 0)
					{
						glyphWidth = 1000 * glyphWidthTable.GetGlyphWidth(chGlyphIndex) / unitsPerEm;
					}	
				}
				if (glyphWidth == 0)
				{
					glyphWidth = 1000 * glyphWidthTable.GetGlyphWidth(index) / unitsPerEm;
                    if (char.IsPunctuation(text, i))
                    {
						glyphWidth += usp.HorizontalLineGap;
                    }
				}
				maxcolwidth += glyphWidth <= 50 ? 1000 : glyphWidth;
				++column;
			}
			maxcolwidth = Math.Max(maxcolwidth, sumcolwidth);
			var userPixelExRate = FontSize * usp.HorizontalHeight / usp.HorizontalLineSpacing;
			int scale = 1000;
            if (Bold && !usp.FontBold)
            {
				scale = scale * 100 / 103;
			}
            if (Italic && !usp.FontItalic)
            {
				scale = scale * 100 / 102;
			}
			maxcolwidth = ((float)maxcolwidth) / scale * userPixelExRate;
			maxheight = maxheight / 1000 * userPixelExRate;
			return new SizeF(maxcolwidth, maxheight);
		}

		internal float BaselineRatio
		{
			get
			{
				var font = LoadFont();
				return (float)(font.HorizontalLineSpacing - font.MathBaseline) / (float)font.HorizontalHeight;
			}
		}

	    internal static bool IsHighSurrogate(char c)
		{
			return '\ud800' <= c && c <= '\udbff';
		}
		internal static bool IsLowSurrogate(char c)
		{
			return '\udc00' <= c && c <= '\udfff';
		}
		internal static bool IsSurrogatePairAt(string s, int position)
		{
			if (position < 0 || position > s.Length - 2)
				return false;
			return IsHighSurrogate(s[position]) && IsLowSurrogate(s[position + 1]);
		}
		internal static int ToCodePoint(char highSurrogate, char lowSurrogate)
		{
			return (((highSurrogate - '\ud800') * 0x400) + (lowSurrogate - '\udc00')) + 0x10000;
		}
		internal static int CodePointAt(string s, int index)
		{
			char highSurrogate = s[index];
			char lowSurrogate = s[index + 1];
			return ToCodePoint(highSurrogate, lowSurrogate);
		}

		internal static string FromCodePoint(int utf32)
		{
			if (utf32 >= 0x10000)
			{
				utf32 -= 0x10000;
				return new string(new char[2] {
					(char)(utf32 / 0x400 + 0xD800),
					(char)(utf32 % 0x400 + 0xDC00)
				});
			}
			else
			{
				return char.ToString((char)utf32);
			}
		}
	}
}
