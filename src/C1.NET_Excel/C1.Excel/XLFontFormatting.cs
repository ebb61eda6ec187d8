using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Text;

namespace C1.Excel
{
	/// <summary>
	/// Describes the font formatting in a style or conditional format.
	/// </summary>
	[SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
	public sealed class XLFontFormatting
	{
		byte[] _fontRawData;
		private string _fontName;
		private int _fontHeight;
		private byte _fontCharSet;
		private XLFontScript _escapement;
		private XLUnderlineStyle _underline;
		private XLFontScript _font_escapement;
		private XLUnderlineStyle _font_underline;
		private int _fontWeight;
		private int _fontFamily;
		private Color _fontColor;

		private PatternFlags _flags;
		private AlignFlags _fontColorStyle;

		/// <summary>
		/// Initializes a new instance of the <see cref="XLFontFormatting"/> class.
		/// </summary>
		public XLFontFormatting()
		{
            FontHeight = -1;
            FontWeight = 0x190;
            FontColorStyle = AlignFlags.Unmodified;
		}

		internal string FontName
		{
			get { return _fontName; }
			set { _fontName = value; }
		}
		/// <summary>
		/// Gets or sets the font height (in points).
		/// </summary>
		public int FontHeight
		{
			get { return _fontHeight; }
			set { _fontHeight = value; }
		}

		/// <summary>
		/// Gets or sets the font charset.
		/// </summary>
		public byte FontCharSet
		{
			get { return _fontCharSet; }
			set { _fontCharSet = value; }
		}

		/// <summary>
		/// Gets or sets the font script (superscript or subscript).
		/// </summary>
		public XLFontScript Escapement
		{
			get	{ return _escapement; }
			set	{ _escapement = value; }
		}

		/// <summary>
		/// Gets or sets the underline style.
		/// </summary>
		public XLUnderlineStyle Underline
		{
			get { return _underline; }
			set	{ _underline = value; }
		}

		internal XLFontScript BiffEscapement
		{
			get { return _font_escapement; }
			set { _font_escapement = value; }
		}

		internal XLUnderlineStyle BiffUnderline
		{
			get { return _font_underline; }
			set	{ _font_underline = value; }
		}

		/// <summary>
		/// Gets or sets the font weight.
		/// </summary>
		public int FontWeight 
		{
			get	{ return _fontWeight; }
			set	{ _fontWeight = value; }
		}

		internal int FontFamily
		{
			get	{ return _fontFamily; }
			set	{ _fontFamily = value; }
		}

        /// <summary>
        /// Gets or sets the font color.
        /// </summary>
        public Color FontColor
        {
            get { return _fontColor; }
            set { _fontColor = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the font weight is bold.
        /// The getter checks if the FontWeight is greater or equal to 700.
        /// </summary>
        /// <preliminary />
        public bool Bold 
		{
			get
			{
				return FontWeight >= 700;
			}
			set
			{
				FontWeight = value ? 700 : 400;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the font is italic.
		/// </summary>
		/// <preliminary />
		public bool Italic
		{
			get { return (_flags & PatternFlags.Italic) != 0; }
			set
			{
				if (value) _flags |= PatternFlags.Italic;
				else _flags &= ~PatternFlags.Italic;
			}
		}

        /// <summary>
        /// Gets or sets a value indicating whether the font is strikeout.
        /// </summary>
        /// <preliminary />
        public bool Strikeout 
		{
			get
			{
				return (_flags & PatternFlags.Strikeout) != 0;
			}
			set
			{
				if (value) _flags |= PatternFlags.Strikeout;
				else _flags &= ~PatternFlags.Strikeout;
			}
		}

		byte[] FontRawData
		{
			get
			{
				if (_fontRawData == null) 
				{
					return new byte[64];
				}
				if (_fontRawData.Length != 64)
				{
					byte[] old = _fontRawData;
					_fontRawData = new byte[64];
					Array.Copy(old, 0, _fontRawData, 0, Math.Min(64, old.Length));
				}
				return _fontRawData;
			}
			set
			{
				_fontRawData = value;
			}
		}

		PatternFlags Flags 
		{
			get { return _flags; }
			set	{ _flags = value; }
		}

		AlignFlags FontColorStyle 
		{
			get	{ return _fontColorStyle; }
			set	{ _fontColorStyle = value; }
		}

		internal void Read(BiffReader reader)
		{
			FontRawData = reader.ReadBytes(64);
			FontHeight = reader.ReadInt32();
			Flags = (PatternFlags)(byte)reader.ReadInt32();
			FontWeight = reader.ReadUInt16();

			int e = reader.ReadUInt16();
			int u = reader.ReadInt32();
			XLFontScript script = (e < 0 || e > 9) ? XLFontScript.None : (XLFontScript)e;
			XLUnderlineStyle style = (u < 0 || u > 9) ? XLUnderlineStyle.None : (XLUnderlineStyle)u;

			Escapement = (XLFontScript)(byte)script;
			Underline = (XLUnderlineStyle)(byte)style;

			int colorIndex = reader.ReadInt32();
			reader.ReadInt32();
			FontColorStyle = (AlignFlags)(byte)reader.ReadInt32();

			if (colorIndex >= 0)
			{
				FontColor = XLStyle.ColorFromIndex(colorIndex);
			}
			else
				FontColor = Color.FromArgb(0, 255, 255, 255);


			BiffEscapement = (XLFontScript)(byte)reader.ReadUInt32();
			BiffUnderline = (XLUnderlineStyle)(byte)reader.ReadInt32();
			FontFamily = reader.ReadInt32();
			reader.ReadInt32();
			reader.ReadInt32();
			reader.ReadInt32();
			reader.ReadUInt16();
		}

		internal void Write(BiffWriter writer)
		{
			writer.WriteBytes(FontRawData);
			writer.WriteInt32(FontHeight);
			writer.WriteInt32((byte)Flags);
			writer.WriteUInt16((ushort)FontWeight);
			writer.WriteUInt16((ushort)((byte)Escapement == 0 ? 255 : (byte)Escapement));
			writer.WriteInt32((byte)Underline == 0 ? 255 : (byte)Underline);
			int colorIndex = XLStyle.IsTransparent(FontColor) ? -1 : XLStyle.IndexFromColor(FontColor);
			writer.WriteInt32(colorIndex);
			writer.WriteInt32(0); // reserved
			writer.WriteInt32((sbyte)(byte)FontColorStyle);
			writer.WriteInt32((byte)BiffEscapement);
			writer.WriteInt32((byte)BiffUnderline);
			writer.WriteInt32(FontFamily);
			writer.WriteInt32(1); // reserved
			writer.WriteInt32(0); // reserved
			writer.WriteInt32(0); // reserved

			writer.WriteInt16(1);
		}
	}
}
