using System;
using System.Text;
using System.Drawing;
using System.Globalization;

namespace C1.Excel
{
	/// <summary>
	/// Defines the style of a <see cref="XLSheet"/> cell.
	/// </summary>
	/// <remarks>
	///<para>Styles may be composed from the fully-qualified definition in one step
	///or cascaded through a series of attribute assignments.</para>
	///
	/// <para>Each style belongs to a
	/// <see cref="C1XLBook"/> and should 
	/// not be transferred between workbooks.</para>
	/// </remarks>
	public class XLStyle : ICloneable
	{
		/// <summary>
		/// These palette indexes get fixed colors in ColorFromIndex and are matched back in
		/// IndexFromColor; 64 and 65 are what WriteBinary writes for an absent fill.
		/// </summary>
		internal const int DarkBlueIndex = 65;
		internal const int WhiteIndex = 64;
		internal const int InfoBackgroundIndex = 80;
		internal const int BlackIndex = 32767;

		private C1XLBook _book;
		internal XLFont font;
		internal System.Drawing.Color fillColor;
		internal System.Drawing.Color solidFillColor;
		internal XLPattern pattern;
		private string _format;
		/// <summary>
		/// The low seven bits hold the indent and bit 7 the date-format flag.
		/// </summary>
		private byte _indent;
		private short _fontIndex;
		internal short formatIndex;
		/// <summary>
		/// Bit 0 is locked, bit 2 inverted, bit 3 quote prefix, and bits 4-15 the parent style id.
		/// </summary>
		private ushort _flags;
		private byte _rotated;
		private byte _applyFlags;
		private XLAlignHorz _alignhorz;
		private XLAlignVert _alignvert;
		private bool _shrink;
		private bool _justified;
		private bool _wordwrap;
		private XLReadingDirection _direction;
		private XLLineStyle _borderLeft;
		private XLLineStyle _borderRight;
		private XLLineStyle _borderTop;
		private XLLineStyle _borderBottom;
		private System.Drawing.Color _borderColorLeft;
		private System.Drawing.Color _borderColorRight;
		private System.Drawing.Color _borderColorTop;
		private System.Drawing.Color _borderColorBottom;
		private XLDiagonalFlags _diagonal;
		private XLLineStyle _stylediag;
		private System.Drawing.Color _colordiag;

		internal static bool MatchesIndexedColor(System.Drawing.Color a, System.Drawing.Color b)
		{
			// Alpha 254 marks a palette-indexed color; b's alpha is ignored, so only a's tag and
			// the RGB values must agree.
			return a.A == 254
				&& a.R == b.R && a.G == b.G && a.B == b.B;
		}

		internal static System.Drawing.Color ToIndexedColor(System.Drawing.Color a)
		{
			// Alpha 0xFE tags the color as palette-indexed, keeping it distinct from the opaque
			// 0xFF color with the same RGB.
			return System.Drawing.Color.FromArgb(0xFE, a.R, a.G, a.B);
		}

		/// <summary>
		/// Gets the color for an index of the legacy color palette.
		/// </summary>
		public static System.Drawing.Color ColorFromIndex(int index)
		{
			// The special indexes are resolved before the table lookup and come back tagged as
			// indexed colors.
			if (index == WhiteIndex)
			{
				return ToIndexedColor(
					System.Drawing.Color.FromArgb(0xFF, 255, 255, 255));
			}
			if (index == DarkBlueIndex)
			{
				return ToIndexedColor(
					System.Drawing.Color.FromArgb(0xFF, 0x00, 0x41, 0x7F));
			}
			if (index == BlackIndex)
			{
				return ToIndexedColor(
					System.Drawing.Color.FromArgb(0xFF, 0, 0, 0));
			}
			if (index == InfoBackgroundIndex)
			{
				return ToIndexedColor(
					System.Drawing.Color.FromArgb(0xFF, 255, 255, 224));
			}
			// Index 0 yields transparent white, which the rest of the class treats as no color.
			if (index == 0)
			{
				return System.Drawing.Color.FromArgb(0, 255, 255, 255);
			}
			
			// Indexes past the table give opaque black rather than failing.
			if (index >= s_colors.Length)
			{
				return System.Drawing.Color.FromArgb(255, 0, 0, 0);
			}
			// Entries keep red in bits 0-7 and blue in bits 16-23; 0x123456 unpacks to R=0x56,
			// G=0x34, B=0x12.
			int result = s_colors[index];
			return System.Drawing.Color.FromArgb(255,
				(byte)(result & 0x000000FF),
				(byte)((result & 0x0000FF00)>>8),
				(byte)((result & 0x00FF0000)>>16));
		}

		/// <summary>
		/// Gets the index of the legacy color palette that comes closest to a color.
		/// </summary>
		public static short IndexFromColor(System.Drawing.Color color)
		{
			
			// If this exception type is raised here, it is swallowed and matching continues with
			// the nearest-color search.
			try
			{
				// The four special indexes are recognized only in their indexed form, with alpha
				// 254 and an exact RGB match.
				if (MatchesIndexedColor(color,
					System.Drawing.Color.FromArgb(0xFF, 255, 255, 255)))
				{
					return WhiteIndex;
				}
				if (MatchesIndexedColor(color,
					System.Drawing.Color.FromArgb(0xFF, 0x00, 0x41, 0x7F)))
				{
					return DarkBlueIndex;
				}
				if (MatchesIndexedColor(color,
					System.Drawing.Color.FromArgb(0xFF, 0, 0, 0)))
				{
					return BlackIndex;
				}
				if (MatchesIndexedColor(color,
					System.Drawing.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xE0)))
				{
					return InfoBackgroundIndex;
				}
			}
			catch (System.UnauthorizedAccessException)
			{}
			
			// Fully transparent colors map to the white index before any nearest-color search.
			if (IsTransparent(color))
			{
				return WhiteIndex;
			}
			
			// shade is zero for pure grays and grows as the channels spread apart; for
			// (200,100,50) it is 150+50+100 = 300.
			int shade = Math.Abs(color.R - color.B)
				+ Math.Abs(color.B - color.G)
				+ Math.Abs(color.R - color.G);
			// If no candidate passes the filter, index 0 is returned.
			int resultIndex = 0;
			int magnitude = int.MaxValue;
			// Only palette entries 8 through 64 are scanned; the loop stops early on an exact
			// match or once a candidate scores a distance of 0.
			int lastIndex = 64;
			for (int i = 8;
				magnitude > 0 && i <= lastIndex;
				++i)
			{
				System.Drawing.Color scan = ColorFromIndex(i);
				int rd = Math.Abs(color.R - scan.R);
				int gd = Math.Abs(color.G - scan.G);
				int bd = Math.Abs(color.B - scan.B);
				if (rd == 0 && gd == 0 && bd == 0)
				{ // Perfect match
					resultIndex = i;
					break;
				}
				int deltamagnitude = Math.Abs(rd - gd)
					+ Math.Abs(gd - bd) + Math.Abs(rd - bd);
				// Scaling by 1 + shade makes uneven channel offsets cost more for strongly tinted
				// inputs; a gray input (shade 0) keeps the raw value.
				deltamagnitude *=  1 + shade;
				// A near-gray input (shade 2 or less) only considers candidates whose offsets from
				// it are almost uniform, so it is not mapped to a tinted entry.
				if (shade > 2 || deltamagnitude <= 20)
				{
					// sd and ds add a penalty only when the input or the candidate is an exact
					// gray; for two non-grays their product is 1.
					int sd = (color.R == color.G && color.G == color.B) ? (1 + deltamagnitude) << 3 : 1;
					int ds = (scan.R == scan.G && scan.G == scan.B) ? (1 + deltamagnitude) << 3 : 1;
					int dmin = Math.Min(scan.R, Math.Min(scan.G, scan.B));
					int dmax = Math.Max(scan.R, Math.Max(scan.G, scan.B));
					int scanval = (dmin + dmax)/2, scansat = dmax - dmin;
					dmin = Math.Min(color.R, Math.Min(color.G, color.B));
					dmax = Math.Max(color.R, Math.Max(color.G, color.B));
					int colorval = Math.Abs((dmin + dmax)/2 - scanval), colorsat = Math.Abs(dmax - dmin - scansat);
					
					// The product term is 0 whenever any one channel matches; the other terms are
					// squared channel differences, lightness and saturation differences, and the
					// gray penalties.
					int distance = rd*gd*bd + rd*rd + gd*gd + bd*bd
						+ colorval*colorval + colorsat*colorsat
						+ sd*ds + deltamagnitude;
					
					if (distance < magnitude)
					{
						magnitude = distance;
						resultIndex = i;
					}
				}
			}
			return (short)resultIndex;
		}

		/// <summary>
		/// "X8" prints all 32 bits, so opaque red gives "FFFF0000".
		/// </summary>
		internal static string ToArgbHex(System.Drawing.Color a)
		{
			return a.ToArgb().ToString("X8");
		}

		internal static string ToRgbHex(System.Drawing.Color a)
		{
			return string.Format("{0:X2}{1:X2}{2:X2}", a.R, a.G, a.B);
		}

		internal static int PackArgb(System.Drawing.Color a)
		{
			// Alpha lands in the sign bit, so any alpha of 128 or more packs to a negative number.
			return unchecked(a.A << 24 | a.R << 16 | a.G << 8 | a.B);
		}

		internal static string ToExcelColorName(System.Drawing.Color a)
		{
			int index = IndexFromColor(a);
			// The named forms are used only when the color round-trips exactly through its palette
			// index.
			if (a == ColorFromIndex(index))
			{
				switch(index)
				{
				case WhiteIndex:
				case DarkBlueIndex:
					return "window [65]";
				case BlackIndex:
					return "windowText [64]";
				case InfoBackgroundIndex:
					return "infoBackground [80]";
				}
			}
			if (MatchesIndexedColor(a, System.Drawing.Color.DarkBlue))
			{
				return "buttonFace [67]";
			}
			// Opaque colors become lowercase "#rrggbb": (255,0,0) gives "#ff0000".
			if (a.A == 255)
			{
				return string.Format("#{0:X2}{1:X2}{2:X2}", a.R, a.G, a.B).ToLower();
			}
			return "infoBackground [80]";
		}

		/// <summary>
		/// name must not be null.
		/// </summary>
		internal static System.Drawing.Color ParseColor(string name)
		{
			// Only the first space-separated token counts, so "window [65]" parses as "window".
			string color = name.Split(' ')[0];
			if (color.StartsWith("#"))
			{
				// Parse failures are swallowed and fall through to the name lookup.
				try
				{
					if (color.Length == 7)
					{
						return System.Drawing.Color.FromArgb(255,
							(byte)(int.Parse(color.Substring(1, 2), NumberStyles.HexNumber)),
							(byte)(int.Parse(color.Substring(3, 2), NumberStyles.HexNumber)),
							(byte)(int.Parse(color.Substring(5, 2), NumberStyles.HexNumber)));
					}
					// "#rgb" scales decimal digits from 0-9 to 0-255: "#909" is (255,0,255), and a
					// digit 5 gives 141.
					if (color.Length == 4)
					{
						return System.Drawing.Color.FromArgb(255,
							(byte)(255 * int.Parse(color.Substring(1, 1)) / 9),
							(byte)(255 * int.Parse(color.Substring(2, 1)) / 9),
							(byte)(255 * int.Parse(color.Substring(3, 1)) / 9));
					}
				}
				catch
				{
				}
			}
			switch (color)
			{
			case "black":
				return System.Drawing.Color.FromArgb(255, 0, 0, 0);
			case "white":
				return System.Drawing.Color.FromArgb(255, 255, 255, 255);
			case "red":
				return System.Drawing.Color.FromArgb(255, 255, 0, 0);
			case "blue":
				return System.Drawing.Color.FromArgb(255, 0, 0, 255);
			case "yellow":
				return System.Drawing.Color.FromArgb(255, 255, 255, 0);
			case "fuchsia":
				return System.Drawing.Color.FromArgb(255, 255, 0, 255);
			case "aqua":
				return System.Drawing.Color.FromArgb(255, 0, 255, 255);
			case "green":
				return System.Drawing.Color.FromArgb(255, 0, 255, 0);
			case "gray":
				return System.Drawing.Color.FromArgb(255, 128, 128, 128);
			case "window":
				return ToIndexedColor(System.Drawing.Color.FromArgb(0xFF, 255, 255, 255));
			case "windowText":
				return ToIndexedColor(System.Drawing.Color.FromArgb(0xFF, 0, 0, 0));
			case "infoBackground":
				return ToIndexedColor(System.Drawing.Color.FromArgb(0xFF, 255, 255, 224));
			case "buttonFace":
				return ToIndexedColor(System.Drawing.Color.FromArgb(0xFF, 0, 0, 224));
			default:
				// The text after '#' is read as one hex number with red in bits 16-23, so "#FFF"
				// becomes (0,15,255).
				if (name.StartsWith("#"))
				{
					int rgb = 0;
					if (int.TryParse(name.Substring(1), NumberStyles.HexNumber,
						CultureInfo.InvariantCulture, out rgb))
					{
						return System.Drawing.Color.FromArgb(0xFF,
							(byte)((rgb & 0x00FF0000) >> 16),
							(byte)((rgb & 0x0000FF00) >> 8),
							(byte)(rgb & 0x000000FF));
					}
				}
				// Unknown names fall back to the indexed (255,255,224) color.
				return ToIndexedColor(System.Drawing.Color.FromArgb(0xFF, 255, 255, 224));
			}
		}

		internal static System.Drawing.Color GetDefaultPaletteColor(int index)
		{
			return GetPaletteColor(index, defaultPalette);
		}

		internal static System.Drawing.Color GetPaletteColor(int index, System.Drawing.Color[] colors)
		{
			// Out-of-range indexes, negative ones included, give opaque white.
			if (index >= 0 && index < colors.Length)
			{
				return colors[index];
			}
			return System.Drawing.Color.FromArgb(255, 255, 255, 255);
		}

		internal static System.Drawing.Color ApplyTint(System.Drawing.Color color, double tint)
		{
			// Zero and NaN tints return the color unchanged.
			if (tint == 0 || double.IsNaN(tint))
			{
				return color;
			}
			byte alpha = color.A, red = color.R, green = color.G, blue = color.B;
			
			if (tint > 0)
			{
				// A positive tint blends toward 255 with the factor rounded to two decimals:
				// channel 100 at tint 0.5 gives 100*0.5 + 127.5 = 177.5, rounded to 178.
				double td = Math.Round(1 - tint, 2);
				red = (byte)Math.Round(((double)red * td) + (255 * (1 - td)));
				green = (byte)Math.Round(((double)green * td) + (255 * (1 - td)));
				blue = (byte)Math.Round(((double)blue * td) + (255 * (1 - td)));
			}
			else
			{
				// A negative tint scales all four channels, alpha included: tint -0.25 turns alpha
				// 255 into 191.
				double td = Math.Round(1 + tint, 2);
				alpha = (byte)Math.Round(alpha * td);
				red = (byte)Math.Round(red * td);
				green = (byte)Math.Round(green * td);
				blue = (byte)Math.Round(blue * td);
			}
			return System.Drawing.Color.FromArgb(alpha, red, green, blue);
		}



		// * CONSTRUCTOR

		/// <summary>
		/// Initializes a new <see cref="XLStyle"/> object in the context of the given <see cref="C1XLBook"/>.
		/// </summary>
		/// <param name="book">Parent book.</param>
		public XLStyle(C1XLBook book)
		{
			// A null book is rejected because fonts, formats and color indexes all come from it.
			if (book == null)
			{
				throw new ArgumentException(ExceptionMessages.InvalidStyleCtorParameter);
			}
			_book = book;
			Locked = true;
			// Seeded before UpdateApplyFlags because SetApplyFlag changes nothing unless
			// HasApplyFlag(Flag1) is true.
			_applyFlags = 1;
			font = _book.baseFont;
			this.UpdateApplyFlags();
			this.InitColors();
		}

		// * INTERNAL CONSTRUCTOR

		// this is the Biff record constructor:
		internal XLStyle(C1XLBook book, BiffReader reader)
		{
			// Fields are read in exactly the order WriteBinary writes them; changing either side
			// breaks the round trip.
			_book = book;
			_fontIndex = reader.ReadInt16();
			formatIndex = reader.ReadInt16();
			_flags = reader.ReadUInt16();
			byte alignment = reader.ReadByte();
			_rotated = reader.ReadByte();
			// _indent is cleared before Format is assigned, so the date flag the Format setter
			// stores in bit 7 is the only bit set when the Indent setter later keeps it.
			_indent = 0;
			byte textOptions = reader.ReadByte();
			_applyFlags = reader.ReadByte();
			int borders = reader.ReadInt32();
			int bordersAndPattern = reader.ReadInt32();

			short colors = reader.ReadInt16();

			font = _fontIndex < _book.fontTable.Count
				? _book.fontTable[_fontIndex] : _book.baseFont;
			if (_book.builtinFormatNames.ContainsKey(formatIndex))
			{
				this.Format = _book.builtinFormatNames[formatIndex];
			}

			// The alignment byte holds horizontal alignment in bits 0-2, word wrap in bit 3 and
			// vertical alignment in bits 4-5.
			this._alignhorz = (XLAlignHorz)(alignment & 0x07);
			this._alignvert = (XLAlignVert)((alignment & 0x30) >> 4);
			this._wordwrap = (alignment & 0x08) != 0;
			// textOptions holds indent in bits 0-3, shrink in bit 4, justify in bit 5 and reading
			// direction in bits 6-7; a zero byte leaves all four at their defaults.
			if (textOptions != 0)
			{
				this.Indent = (byte)(textOptions & 0x0F);
				this._shrink = (textOptions & 0x10) != 0;
				this.IsJustified = (textOptions & 0x20) != 0;
				this._direction = (XLReadingDirection)((textOptions & 0xC0) >> 6);
			}

			// Bits 0-6 hold the solid fill index and bits 7-13 the pattern color index; WhiteIndex
			// and DarkBlueIndex read back as transparent, mirroring WriteBinary's defaults. 0x20C0
			// gives 64 and 65, so both come back transparent.
			int colorIndex = colors & 0x7F;
			solidFillColor = (colorIndex != WhiteIndex)
				? _book.IndexToColor(colorIndex)
				: System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
			colorIndex = (colors & 0x3F80) >> 7;
			fillColor = (colorIndex != DarkBlueIndex)
				? _book.IndexToColor(colorIndex)
				: System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
			// The pattern sits in the top six bits of bordersAndPattern.
			pattern = (XLPattern)(bordersAndPattern >> 26);

			// borders packs four 4-bit line styles (left, right, top, bottom), the left and right
			// color indexes at bits 16 and 23, and the diagonal flags in bits 30-31.
			this.BorderLeft = (XLLineStyle)(borders & 0x00F);
			this.BorderRight = (XLLineStyle)((borders & 0x0F0) >> 4);
			this.BorderTop = (XLLineStyle)((borders & 0xF00) >> 8);
			this.BorderBottom = (XLLineStyle)((borders & 0xF000) >> 12);
			// Border colors are read only for sides that have a line style, so color bits of empty
			// sides are ignored.
			if ((byte)this.BorderLeft != 0)
			{
				this.BorderColorLeft = _book.IndexToColor((borders & 0x7F0000) >> 16);
			}
			if ((byte)this.BorderRight != 0)
			{
				this.BorderColorRight = _book.IndexToColor((borders & 0x3F800000) >> 23);
			}
			if ((byte)this.BorderTop != 0)
			{
				// bordersAndPattern holds the top color in bits 0-6, bottom in 7-13, diagonal
				// color in 14-20 and diagonal style in 21-24.
				this.BorderColorTop = _book.IndexToColor(bordersAndPattern & 0x7F);
			}
			if ((byte)this.BorderBottom != 0)
			{
				this.BorderColorBottom = _book.IndexToColor((bordersAndPattern & 0x3F80) >> 7);
			}
			this.Diagonal = (XLDiagonalFlags)((borders >> 30) & 0x03);
			this.DiagonalStyle = (XLLineStyle)((bordersAndPattern & 0x01E00000) >> 21);
			if ((byte)this.DiagonalStyle != 0)
			{
				this.DiagonalColor = _book.IndexToColor((bordersAndPattern & 0x001FC000) >> 14);
			}

			// Without a resolvable parent style the record's values are kept as read.
			if (ParentStyle == null)
			{
				return;
			}

			// A locked style takes the parent's fill when the parent has a visible background and
			// either Flag1 is set without Fill, or the pattern is 0.
			if (this.Locked)
			{
				if (ParentStyle != null
					&& !IsTransparent(ParentStyle.BackColor)
					&& (HasApplyFlag(StyleApplyFlags.Flag1) && !HasApplyFlag(StyleApplyFlags.Fill)
					|| pattern == 0))
				{
					this.fillColor = ParentStyle.fillColor;
					this.solidFillColor = ParentStyle.solidFillColor;
					this.pattern = ParentStyle.pattern;
				}
			}
			else
			{
				// An unlocked style drops each attribute group whose apply bit is clear, resetting
				// it to transparent, null or Undefined.
				if (!HasApplyFlag(StyleApplyFlags.Fill) || pattern == 0)
				{
					this.fillColor = System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
					this.solidFillColor = System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
				}
				if (!HasApplyFlag(StyleApplyFlags.Font))
				{
					this.Font = null;
					this.ForeColor = System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
				}
				if (!HasApplyFlag(StyleApplyFlags.Alignment))
				{
					this.AlignHorz = XLAlignHorz.Undefined;
					this.AlignVert = XLAlignVert.Undefined;
				}
			}

		}

		// BIFF8 XF record constructor
		internal XLStyle(C1XLBook book, int font, int format, int flags, int misc)
		{
			_book = book;
			_flags = (ushort)flags;
			formatIndex = (short)format;
			_fontIndex = (short)font;
			_applyFlags = (byte)misc;
			// When the record is marked inverted or carries no apply bits at all, the bits are
			// flipped; the two lowest bits are then always cleared. misc 0 becomes 0xFF and then
			// 0xFC.
			if (this.IsInverted || _applyFlags == 0)
			{
				_applyFlags = (byte)~_applyFlags;
			}
			_applyFlags &= 0xFC;
			
			// A font index past the font table falls back to the book's base font; a null result
			// leaves font unset.
			XLFont indexedFont = _fontIndex < _book.fontTable.Count ? _book.fontTable[_fontIndex] : _book.baseFont;
			if (indexedFont != null)
			{
				this.font = indexedFont;
			}
			if (_book.builtinFormatNames.ContainsKey((short)format))
			{
				this.Format = _book.builtinFormatNames[(short)format];
			}
			this.InitColors();
			this.UpdateApplyFlags();
		}

		private void InitColors()
		{
			solidFillColor = System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
			fillColor = System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
			AlignVert = XLAlignVert.Undefined;
			AlignHorz = XLAlignHorz.Undefined;
		}

		internal XLStyle ParentStyle
		{
			get
			{
				// Bits 4-15 of _flags hold the parent style id; 0xFFF or an id beyond the style
				// table means no parent. _flags 0x0031 gives id 3.
				int id = (_flags >> 4) & 0xFFF;
				return (id != 0xFFF && id < _book.styleTable.Count) ? _book.styleTable[id] : null;
			}
		}

		internal bool IsInverted
		{
			get { return (_flags & 0x0004) != 0; }
			set
			{
				if (value)
				{
					_flags |= 0x0004;
				}
				else
				{
					_flags &= unchecked((ushort)~0x0004);
				}
			}
		}

		internal bool IsDateFormat
		{
			get { return (_indent & 0x80) != 0; }
			set
			{
				if (value)
				{
					_indent |= 0x80;
				}
				else
				{
					_indent &= unchecked((byte)~0x80);
				}
			}
		}

		internal C1XLBook OwnerBook { get { return _book; } }

		internal short GetFontIndex()
		{
			return _fontIndex;
		}

		internal short GetFormatIndex()
		{
			return formatIndex;
		}

		
		/// <summary>
		/// Format and font indexes belong to one book's tables, so a moved style re-derives its
		/// apply bits and re-registers its format and font in the new book.
		/// </summary>
		internal void Rebind(C1XLBook newbook)
		{
			_book = newbook;
			_applyFlags = 1;
			this.UpdateApplyFlags();
			this.UpdateFormatIndex();
			this.UpdateFontIndex();
		}

		/// <summary>
		/// Recomputes the apply bits from the current attributes; the two lowest bits are always
		/// cleared on exit, after every SetApplyFlag call has run.
		/// </summary>
		private void UpdateApplyFlags()
		{
			this.SetApplyFlag(StyleApplyFlags.Flag7, true);
			this.SetApplyFlag(StyleApplyFlags.Format, false);
			if (!string.IsNullOrEmpty(this.Format))
			{
				this.SetApplyFlag(StyleApplyFlags.Format, true);
			}
			this.SetApplyFlag(StyleApplyFlags.Font, false);
			if (font != null && !_book.baseFont.Equals(font))
			{
				this.SetApplyFlag(StyleApplyFlags.Font, true);
			}
			this.SetApplyFlag(StyleApplyFlags.Alignment, false);
			if (AlignHorz != XLAlignHorz.Undefined || AlignVert != XLAlignVert.Undefined || WordWrap)
			{
				this.SetApplyFlag(StyleApplyFlags.Alignment, true);
			}
			if (Indent > 0 || ShrinkToFit || IsJustified || (byte)Direction != 0)
			{
				this.SetApplyFlag(StyleApplyFlags.Alignment, true);
			}
			this.SetApplyFlag(StyleApplyFlags.Fill, !IsTransparent(solidFillColor) || !IsTransparent(fillColor));
			_applyFlags &= 0xFC;
		}

		private void UpdateFormatIndex()
		{
			short fmt = -1;
			string format = this.Format;
			// An empty format leaves formatIndex unchanged.
			if (string.IsNullOrEmpty(format))
			{
				return;
			}
			short highest = 0;
			foreach (short i in _book.builtinFormatNames.Keys)
			{
				highest = Math.Max(highest, i);
				// An existing entry is reused only when it is in the user range or one of the
				// listed built-in ids, or when the style already holds a built-in index.
				if ((i >= C1XLBook.FirstUserFormatIndex || i == 1 || i == 2 || i == 9 || i == 10 || i == 11 || i == 14)
					 || (formatIndex > 0 && formatIndex < C1XLBook.FirstUserFormatIndex))
				{
					if (_book.builtinFormatNames[i].Equals(format))
					{
						fmt = i;
						break;
					}
				}
			}
			// With no match, a new id is taken past both the user range start and the highest key
			// seen, and it is registered in the book: a highest key of 170 above the range start
			// gives 171.
			if (fmt < 0)
			{
				fmt = (short)Math.Max(C1XLBook.FirstUserFormatIndex, highest + 1);
				_book.builtinFormatNames[fmt] = format;
			}
			if (fmt >= 0)
			{
				formatIndex = fmt;
			}
		}

		private void UpdateFontIndex()
		{
			short fontIndex = -1;
			System.Drawing.Color color = this.ForeColor;
			XLFont current = font;
			if (current == null)
			{
				current = _book.baseFont.CopyFont();
			}
			// A transparent text color is replaced by the back color when that is transparent too,
			// otherwise by indexed white.
			if (IsTransparent(color))
			{
				color = IsTransparent(BackColor)
					? BackColor : ToIndexedColor(System.Drawing.Color.White);
			}
			// The color is set on current before its Key is looked up, so the match includes the
			// color.
			current.Color = color;
			fontIndex = (short)_book.fontTable.IndexOfKey(current.Key);
			if (fontIndex < 0)
			{
				// An unmatched font is appended, and its index is the table count before the add.
				XLFont newFont = current.WithColor(color);
				fontIndex = (short)_book.fontTable.Count;
				_book.fontTable.Add(newFont);
			}
			if (fontIndex >= 0)
			{
				_fontIndex = fontIndex;
			}
		}

		internal void SetApplyFlag(StyleApplyFlags flag, bool value)
		{
			// Apply bits change only while Flag1 is set; otherwise this is a no-op.
			if (this.HasApplyFlag(StyleApplyFlags.Flag1))
			{
				if (value)
				{
					_applyFlags |= (byte)flag;
				}
				else
				{
					_applyFlags &= (byte)~(byte)flag;
				}
			}
		}

		internal bool HasApplyFlag(StyleApplyFlags flag)
		{
			return (_applyFlags & (byte)flag) != 0;
		}

		internal void WriteBinary(BiffWriter stream)
		{
			// format
			this.SetApplyFlag(StyleApplyFlags.Flag7, true);
			this.SetApplyFlag(StyleApplyFlags.Format, false);
			if (!string.IsNullOrEmpty(this.Format))
			{
				this.SetApplyFlag(StyleApplyFlags.Format, true);
			}
			// font
			this.SetApplyFlag(StyleApplyFlags.Font, false);
			if (font != null)
			{
				this.SetApplyFlag(StyleApplyFlags.Font, true);
			}
			// alignment
			byte alignment = 0x20;
			this.SetApplyFlag(StyleApplyFlags.Alignment, false);
			if (AlignHorz != XLAlignHorz.Undefined || AlignVert != XLAlignVert.Undefined || WordWrap)
			{
				this.SetApplyFlag(StyleApplyFlags.Alignment, true);
				alignment = (byte)(WordWrap ? 8 : 0);
				// Undefined alignment is written as General horizontally and Bottom vertically,
				// since the record has no undefined value.
				XLAlignHorz horz = AlignHorz != XLAlignHorz.Undefined ? AlignHorz : XLAlignHorz.General;
				alignment |= (byte)(((byte)horz) & 0x07);
				XLAlignVert vert = AlignVert != XLAlignVert.Undefined ? AlignVert : XLAlignVert.Bottom;
				alignment |= (byte)(((byte)vert << 4) & 0x30);
			}
			byte textOptions = 0;
			if (Indent > 0 || ShrinkToFit || IsJustified || (byte)Direction != 0)
			{
				this.SetApplyFlag(StyleApplyFlags.Alignment, true);
				textOptions = (byte)(Indent & 0x0F);
				textOptions |= (byte)(this.ShrinkToFit ? 0x10 : 0);
				textOptions |= (byte)(this.IsJustified ? 0x20 : 0);
				textOptions |= (byte)(((byte)this.Direction) << 6);
			}
			// 64 and 65 are the no-color defaults that the reading constructor turns back into
			// transparent.
			int back = WhiteIndex, pattcolor = DarkBlueIndex, colors = 0;
			this.SetApplyFlag(StyleApplyFlags.Fill, false);
			if (!IsTransparent(solidFillColor))
			{
				this.SetApplyFlag(StyleApplyFlags.Fill, true);
				back = _book.ColorToIndex(solidFillColor);
			}
			if (!IsTransparent(fillColor))
			{
				this.SetApplyFlag(StyleApplyFlags.Fill, true);
				pattcolor = _book.ColorToIndex(fillColor);
			}
			// back goes in bits 0-6 and pattcolor in bits 7-13: back 10 with pattcolor 65 gives 10
			// | 0x2080 = 0x208A.
			colors = ((back & 0x7F) | (pattcolor << 7 & 0x3F80));
			int bordersAndPattern = (int)pattern << 26;
			this.UpdateBorderApplyFlag();
			#region borders
			var borderColorDiagonal = DiagonalColor;
			var borderColorTop = BorderColorTop;
			var borderColorLeft = BorderColorLeft;
			var borderColorRight = BorderColorRight;
			var borderColorBottom = BorderColorBottom;

			// A side with a line style but no color is written in opaque black; only the local
			// copies change, so the style keeps its transparent colors.
			if ((byte)this.BorderLeft != 0 && IsTransparent(borderColorLeft))
				borderColorLeft = System.Drawing.Color.FromArgb(0xFF, 0, 0, 0);
			if ((byte)this.BorderRight != 0 && IsTransparent(borderColorRight))
				borderColorRight = System.Drawing.Color.FromArgb(0xFF, 0, 0, 0);
			if ((byte)this.BorderTop != 0 && IsTransparent(borderColorTop))
				borderColorTop = System.Drawing.Color.FromArgb(0xFF, 0, 0, 0);
			if ((byte)this.BorderBottom != 0 && IsTransparent(borderColorBottom))
				borderColorBottom = System.Drawing.Color.FromArgb(0xFF, 0, 0, 0);
			if ((byte)this.Diagonal != 0 && (byte)this.DiagonalStyle != 0 && IsTransparent(borderColorDiagonal))
				borderColorDiagonal = System.Drawing.Color.FromArgb(0xFF, 0, 0, 0);

			int borders = 0;
			borders |= (int)(byte)this.BorderLeft;
			borders |= ((int)(byte)this.BorderRight) << 4;
			borders |= ((int)(byte)this.BorderTop) << 8;
			borders |= ((int)(byte)this.BorderBottom) << 12;
			// Left and right indexes are shifted without a mask, so ColorToIndex must return
			// values below 128 or they spill into neighboring fields.
			if (!IsTransparent(borderColorLeft))
				borders |= _book.ColorToIndex(borderColorLeft) << 16;
			if (!IsTransparent(borderColorRight))
				borders |= _book.ColorToIndex(borderColorRight) << 23;
			if (!IsTransparent(borderColorTop))
				bordersAndPattern |= _book.ColorToIndex(borderColorTop) & 0x7F;
			if (!IsTransparent(borderColorBottom))
				bordersAndPattern |= _book.ColorToIndex(borderColorBottom) << 7;

			borders |= (int)this.Diagonal << 30;
			bordersAndPattern |= ((int)(byte)DiagonalStyle) << 21;
			if (!IsTransparent(borderColorDiagonal))
				bordersAndPattern |= _book.ColorToIndex(borderColorDiagonal) << 14;
			#endregion borders

			// XF record
			stream.BeginRecord(WorksheetFunction.XF);
			// Field order must match the BIFF reading constructor.
			stream.WriteInt16(_fontIndex);
			stream.WriteInt16(formatIndex);
			stream.WriteUInt16(_flags);
			stream.WriteByte(alignment);
			// Rotation goes through its getter, so Fill and Selection alignments write 0.
			stream.WriteByte((byte)this.Rotation);
			stream.WriteByte(textOptions);
			stream.WriteByte(_applyFlags);
			stream.WriteInt32(borders);
			stream.WriteInt32(bordersAndPattern);
			stream.WriteInt16((short)colors);
			stream.EndRecord();
		}

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		/// <summary>
		/// Makes a copy of this <see cref="XLStyle"/>.
		/// </summary>
		/// <returns>A copy of this <see cref="XLStyle"/>.</returns>
		public XLStyle Clone()
		{
			return this.CloneForBook(_book);
		}

		internal XLStyle CloneForBook(C1XLBook book)
		{
			// MemberwiseClone is shallow: the clone shares the font object, while colors and enums
			// are copied as values.
			XLStyle result = (XLStyle)MemberwiseClone();
			result._book = book;
			return result;
		}

		/// <summary>
		/// Gets or sets the <see cref="XLFont"/> defining a cell's font and text color for this style.
		/// </summary>
		public XLFont Font
		{
			get
			{
				return font;
			}
			set
			{
				// A transparent incoming font inherits the current font's visible color, which is
				// written onto the passed-in font object.
				if (value != null && IsTransparent(value.colorValue)
					&& font != null && !IsTransparent(font.colorValue))
				{
					System.Drawing.Color color = font.colorValue;
					font = value;
					font.Color = color;
					return;
				}
				font = value;
			}
		}

		/// <summary>
		/// Gets or sets a cell's text color.
		/// </summary>
		public System.Drawing.Color ForeColor
		{
			get
			{
				// A font color that is all zero counts as unset and reads as indexed black.
				if (font != null
					&& (font.Color.A != 0 || font.Color.B != 0 || font.Color.G != 0 || font.Color.R != 0))
				{
					return font.Color;
				}
				try
				{
					return ToIndexedColor(System.Drawing.Color.Black);
				}
				catch (System.UnauthorizedAccessException)
				{}
				return System.Drawing.Color.FromArgb(0xFF, 0, 0, 0);
			}
			set
			{
				// The comparison is against the effective color, so assigning indexed black to a
				// style without a font color changes nothing.
				if (ForeColor != value)
				{
					if (font == null)
					{
						// Without a font, the book's DefaultFont supplies the other font
						// attributes.
						font = _book.DefaultFont.WithColor(value);
					}
					else
					{
						font = font.WithColor(value);
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the background color of a cell.
		///
		/// This accessor cross-protects CellPattern and PatternColor.
		/// </summary>
		public System.Drawing.Color BackColor
		{
			get
			{
				// Solid fills keep their color in solidFillColor; every other pattern reads
				// fillColor.
				return this.pattern == XLPattern.Solid ? this.solidFillColor : this.fillColor;
			}
			set
			{
				// Clearing the back color drops the pattern too but leaves solidFillColor as it
				// was.
				if (IsTransparent(value))
				{
					this.fillColor = System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
					this.pattern = XLPattern.None;
				}
				else if (this.pattern > XLPattern.Solid)
				{
					// For a real pattern the back color goes to fillColor and the pattern stays;
					// otherwise the fill becomes Solid.
					this.fillColor = value;
				}
				else
				{
					this.solidFillColor = value;
					this.pattern = XLPattern.Solid;
				}
			}
		}

		/// <summary>
		/// Gets or sets a cell's pattern. A <see cref="XLPattern"/> is a pattern
		/// and color combination, used to fill-in, overlay, or block a cell's area,
		/// approximately analogous to the two drop-down lists above the grid in the
		/// MS Excel user interface.
		///
		/// This accessor cross-protects BackColor and PatternColor.
		/// </summary>
		public XLPattern BackPattern
		{
			get
			{
				return this.pattern;
			}
			set
			{
				if (value != this.pattern)
				{
					// Leaving Solid for a real pattern swaps the two colors, so the visible back
					// color moves to fillColor, where BackColor reads it for patterns.
					if (this.pattern == XLPattern.Solid)
					{
						if (value > XLPattern.Solid)
						{
							System.Drawing.Color t = this.solidFillColor;
							System.Drawing.Color b = this.fillColor;
							this.fillColor = t;
							this.solidFillColor = b;
						}
					}
					this.pattern = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets a cell's pattern color, the color used for a pattern or behind a solid fill.
		/// </summary>
		public System.Drawing.Color PatternColor
		{
			get
			{
				// Patterns at or below Solid have no separate pattern color, so transparent white
				// is reported.
				return this.pattern <= XLPattern.Solid
					? System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF)
					: this.solidFillColor;
			}
			set
			{
				this.solidFillColor = IsTransparent(value)
					? System.Drawing.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF) : value;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the style has no pattern and a black background color.
		/// </summary>
		public bool IsAutoBackColor
		{
			// With pattern 0, BackColor reads fillColor.
			get { return this.BackPattern == 0 && IsBlack(this.BackColor); }
		}
		/// <summary>
		/// Gets or sets a data format definition for this style.
		/// </summary>
		/// <remarks>
		/// The format is defined in the same way as for the Format method.</remarks>
		public string Format
		{
			get
			{
				// The getter never returns null.
				if (_format == null)
				{
					return string.Empty;
				}
				return _format;
			}
			set
			{
				_format = value;
				if (string.IsNullOrEmpty(value))
				{
					IsDateFormat = false;
				}
				else
				{
					// A format counts as a date format when it has no '0' or '#' outside quotes
					// and brackets but does have a date/time letter: "yyyy-mm-dd" does, "0.00" and
					// "#,##0 \"d\"" do not.
					IsDateFormat = (IndexOfAnyOutsideQuotes(_format, s_numbermarker) < 0)
						&& (IndexOfAnyOutsideQuotes(_format, s_datemarker) > -1);
				}
			}
		}

		/// <summary>
		/// Gets or sets the horizontal alignment of a cell relative to its range.
		/// </summary>
		public XLAlignHorz AlignHorz
		{
			get { return _alignhorz; }
			set { _alignhorz = value; }
		}

		/// <summary>
		/// Gets or sets the vertical alignment of a cell.
		/// </summary>
		public XLAlignVert AlignVert
		{
			get { return _alignvert; }
			set { _alignvert = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether a cell's contents should shrink to fit the cell.
		/// </summary>
		public bool ShrinkToFit
		{
			get { return _shrink; }
			set { _shrink = value; }
		}

		internal bool IsJustified
		{
			get { return _justified; }
			set { _justified = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether a cell's contents should wrap into multiple lines.
		/// </summary>
		public bool WordWrap
		{
			get { return _wordwrap; }
			set { _wordwrap = value; }
		}

		/// <summary>
		/// Gets or sets the indent applied to a cell's content (0..15)
		/// </summary>
		public int Indent
		{
			get
			{
				// indent only allowed with left, right alignment or default alignment
				switch (AlignHorz)
				{
				case XLAlignHorz.Left:
				case XLAlignHorz.Right:
				case XLAlignHorz.Undefined:
					{
						// Indent applies only to Left, Right and Undefined alignment; in Excel2003
						// compatibility mode it is capped at 15.
						return (_book.CompatibilityMode == CompatibilityMode.Excel2003)
							? global::System.Math.Min(15, _indent & 127) : _indent & 127;
					}
				}
				return 0;
			}
			set
			{
				// Values outside 0..255 become 0, then at most 127 is stored: 300 stores 0, 200
				// stores 127.
				if (value < 0 || value > 255)
				{
					value = 0;
				}
				// A positive indent with undefined alignment switches alignment to Left.
				if (value > 0 && AlignHorz == XLAlignHorz.Undefined)
				{
					AlignHorz = XLAlignHorz.Left;
				}
				// Bit 7 keeps the current date flag.
				_indent = (byte)((IsDateFormat ? 0x80 : 0)
					| (global::System.Math.Min(127, value) & 0x7F));
			}
		}

		/// <summary>
		/// Gets or sets the text reading direction.
		/// </summary>
		public XLReadingDirection Direction
		{
			get { return _direction; }
			set { _direction = value; }
		}

		/// <summary>
		/// Gets or sets the text rotation of cell's content in degrees.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Use values between 0 and 90 to rotate text up.
		/// </para>
		/// <para>
		/// Use values between 91 and 180 to rotate text down.
		/// </para>
		/// <para>
		/// Use value 255 to display characters stacked vertically.
		/// </para>
		/// </remarks>
		public int Rotation
		{
			get
			{
				// Fill and Selection alignments report no rotation, though the stored value is
				// kept.
				return (AlignHorz == XLAlignHorz.Fill || AlignHorz == XLAlignHorz.Selection) ? 0 : _rotated;
			}
			set
			{
				// Values outside 0..180, other than 255, become 0.
				if (value < 0 || (value > 180 && value != 255))
				{
					value = 0;
				}
				_rotated = (byte)value;
				// Any rotation assignment marks alignment as applied, even 0.
				SetApplyFlag(StyleApplyFlags.Alignment, true);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether a cell is locked.
		/// </summary>
		public bool Locked
		{
			get { return (_flags & 0x0001) != 0; }
			set
			{
				int flags = _flags & ~0x0001;
				if (value)
				{
					flags |= 0x0001;
				}
				_flags = (ushort)flags;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether an apostrophe is in front of a string.
		/// </summary>
		/// <remarks>
		/// Set <see cref="QuotePrefix"/> to <c>true</c> to display a leading apostrophe in a cell.
		/// A <see cref="QuotePrefix"/> is automatically <see cref="Locked"/> as well.
		/// </remarks>
		public bool QuotePrefix
		{
			// This is bit 3 of _flags, reported only while Locked is true; clearing Locked hides
			// the prefix without clearing the bit.
			get { return Locked && (_flags & 0x0008) != 0; }
			set
			{
				if (value != QuotePrefix)
				{
					// Setting the prefix forces Locked on.
					if (value) Locked = true;
					int flags = _flags & ~0x0008;
					if (value)
					{
						flags |= 0x0008;
					}

					_flags = (ushort)flags;
				}
			}
		}

		/// <summary>
		/// Sets all borders to a single <see cref="XLLineStyle"/>.
		/// </summary>
		/// <param name="style">The overall <see cref="XLLineStyle"/> to use for borders.</param>
		public void SetBorderStyle(XLLineStyle style)
		{
			this.BorderLeft = style;
			this.BorderTop = style;
			this.BorderRight = style;
			this.BorderBottom = style;
		}

		/// <summary>
		/// Sets the color of all borders to a single color.
		/// </summary>
		/// <param name="color">The overall color of border lines.</param>
		public void SetBorderColor(System.Drawing.Color color)
		{
			BorderColorLeft = color;
			BorderColorTop = color;
			BorderColorRight = color;
			BorderColorBottom = color;
		}

		private void UpdateBorderApplyFlag()
		{
			// The border apply bit is set when any side has a line style.
			bool allNone = this.BorderLeft == 0 && this.BorderRight == 0
				&& this.BorderTop == 0 && this.BorderBottom == XLLineStyle.None;
			this.SetApplyFlag(StyleApplyFlags.Border, !allNone);
		}

		/// <summary>
		/// Gets or sets the <see cref="XLLineStyle"/> of a cell's left border.
		/// </summary>
		public XLLineStyle BorderLeft
		{
			get { return _borderLeft; }
			set { _borderLeft = value; }
		}

		/// <summary>
		/// Gets or sets the <see cref="XLLineStyle"/> of a cell's right border.
		/// </summary>
		public XLLineStyle BorderRight
		{
			get { return _borderRight; }
			set { _borderRight = value; }
		}

		/// <summary>
		/// Gets or sets the <see cref="XLLineStyle"/> of a cell's top border.
		/// </summary>
		public XLLineStyle BorderTop
		{
			get { return _borderTop; }
			set { _borderTop = value; }
		}

		/// <summary>
		/// Gets or sets the <see cref="XLLineStyle"/> of a cell's bottom border.
		/// </summary>
		public XLLineStyle BorderBottom
		{
			get { return _borderBottom; }
			set { _borderBottom = value; }
		}

		/// <summary>
		/// Gets or sets the color of a cell's <see cref="XLStyle.BorderLeft"/> border.
		/// </summary>
		public System.Drawing.Color BorderColorLeft
		{
			get { return _borderColorLeft; }
			set { _borderColorLeft = value; }
		}

		/// <summary>
		/// Gets or sets the color of a cell's <see cref="XLStyle.BorderRight"/> border.
		/// </summary>
		public System.Drawing.Color BorderColorRight
		{
			get { return _borderColorRight; }
			set { _borderColorRight = value; }
		}

		/// <summary>
		/// Gets or sets the color of a cell's <see cref="XLStyle.BorderTop"/> border.
		/// </summary>
		public System.Drawing.Color BorderColorTop
		{
			get { return _borderColorTop; }
			set { _borderColorTop = value; }
		}

		/// <summary>
		/// Gets or sets the color of a cell's <see cref="XLStyle.BorderBottom"/> border.
		/// </summary>
		public System.Drawing.Color BorderColorBottom
		{
			get { return _borderColorBottom; }
			set { _borderColorBottom = value; }
		}

		/// <summary>
		/// Gets or sets the configuration of a cell's diagonal borders, if any.
		/// </summary>
		public XLDiagonalFlags Diagonal
		{
			get { return _diagonal; }
			set { _diagonal = value; }
		}

		/// <summary>
		/// Gets or sets the <see cref="XLLineStyle"/> of a cell's diagonal borders, if any.
		/// </summary>
		public XLLineStyle DiagonalStyle
		{
			get { return _stylediag; }
			set { _stylediag = value; }
		}

		/// <summary>
		/// Gets or sets the color of a cell's diagonal border, if any.
		/// </summary>
		public System.Drawing.Color DiagonalColor
		{
			get { return _colordiag; }
			set { _colordiag = value; }
		}

		/// <summary>
		/// Translates a .NET <see cref="T:System.Globalization.CultureInfo"/> date/time format
		/// to a string in MS Excel format suitable as a value for an <see cref="XLStyle.Format" />
		/// accessor with date/time values.
		/// </summary>
		/// <param name="fmt">.NET format string.</param>
		/// <param name="dataType">Data type of the target, used for disambiguation.</param>
		/// <returns>MS Excel style format.</returns>
		/// <example>
		/// The following example shows a date row and a style with the same format as the row,
		/// then changes the format to ISO-8601 for all dates.
		/// <code>
		/// // with roll and sheet objects:
		/// XLStyle roll1 = sheet[0, 0].Style;
		/// roll1.Format = XLStyle.FormatDotNetToXL(@"MMMM d yyyy");
		/// // make date format locale-independent:
		/// roll1.Format = XLStyle.FormatDotNetToXL(@"yyyy-MM-dd");
		/// </code>
		/// </example>
		public static string FormatDotNetToXL(string fmt, Type dataType)
		{
			return FormatDotNetToXL(fmt, dataType, global::System.Globalization.CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Translates a .NET <see cref="T:System.Globalization.CultureInfo"/> date/time format
		/// to a string in MS Excel format suitable as a value for an <see cref="XLStyle.Format" />
		/// accessor with date/time values.
		/// </summary>
		/// <param name="fmt">.NET format string.</param>
		/// <param name="dataType">Data type of the target, used for disambiguation.</param>
		/// <param name="culture">Culture context for format.</param>
		/// <returns>MS Excel style format.</returns>
		/// <example>
		/// The following example shows a date row and a style with the same format as the row,
		/// then changes the format to ISO-8601 for all dates.
		/// <code>
		/// // with roll and sheet objects:
		/// XLStyle roll1 = sheet[0, 0].Style;
		/// roll1.Format = XLStyle.FormatDotNetToXL(@"MMMM d yyyy");
		/// // make date format locale-independent:
		/// roll1.Format = XLStyle.FormatDotNetToXL(@"yyyy-MM-dd");
		/// </code>
		/// </example>
		public static string FormatDotNetToXL(string fmt, Type dataType, CultureInfo culture)
		{
			fmt = ConvertDotNetFormat(fmt, dataType, culture);
			// Skipped when the converted format already carries a "$-" tag, so the prefix is never
			// added twice.
			if (dataType == typeof(System.DateTime) && fmt.IndexOf("$-") < 0)
			{
				// The culture LCID is read once and cached in s_locale; a failure caches 0.
				if (s_locale < 0)
				{
					try { s_locale = System.Globalization.CultureInfo.CurrentCulture.LCID; }
					catch { s_locale = 0; }
				}
				switch (s_locale)
				{
				case 0x0411:
					fmt = "[$-411]" + fmt;
					break;
				default:
					break;
				}
			}
			return fmt;
		}

		/// <summary>
		/// Translates a .NET <see cref="System.Globalization.CultureInfo"/>
		/// date/time or numeric format string to a format string in MS Excel format
		/// for application to <see cref="XLStyle.Format" />.
		/// </summary>
		/// <param name="fmt">.NET format string.</param>
		/// <returns>MS Excel style format.</returns>
		/// <remarks>
		/// This method is culture sensitive.
		/// </remarks>
		/// <example>
		/// The following example shows a date row and a style with the same format as the row,
		/// then changes the format to ISO-8601 for all dates.
		/// <code>
		/// // with roll and sheet objects:
		/// XLStyle roll1 = sheet[0, 0].Style;
		/// roll1.Format = XLStyle.FormatDotNetToXL(@"MMMM d yyyy");
		/// // make date format locale-independent:
		/// roll1.Format = XLStyle.FormatDotNetToXL(@"yyyy-MM-dd");
		/// </code>
		/// </example>
		public static string FormatDotNetToXL(string fmt)
		{
			return ConvertDotNetFormat(fmt, null, System.Globalization.CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Translates a .NET <see cref="System.Globalization.CultureInfo"/>
		/// date/time or numeric format string to a format string in MS Excel format
		/// for application to <see cref="XLStyle.Format" />.
		/// </summary>
		/// <param name="fmt">.NET format string.</param>
		/// <param name="culture">Culture context for format.</param>
		/// <returns>MS Excel style format.</returns>
		/// <remarks>
		/// This method is culture sensitive.
		/// </remarks>
		/// <example>
		/// The following example shows a date row and a style with the same format as the row,
		/// then changes the format to ISO-8601 for all dates.
		/// <code>
		/// // with roll and sheet objects:
		/// XLStyle roll1 = sheet[0, 0].Style;
		/// roll1.Format = XLStyle.FormatDotNetToXL(@"MMMM d yyyy");
		/// // make date format locale-independent:
		/// roll1.Format = XLStyle.FormatDotNetToXL(@"yyyy-MM-dd");
		/// </code>
		/// </example>
		public static string FormatDotNetToXL(string fmt, CultureInfo culture)
		{
			return ConvertDotNetFormat(fmt, null, culture);
		}

		/// <summary>
		/// Translates a MS Excel format string to a .NET
		/// <see cref="System.Globalization.CultureInfo"/> date/time or numeric format string
		/// suitable for .NET value formatting.
		/// </summary>
		/// <param name="fmt">MS Excel style format.</param>
		/// <returns>Extended .NET format in current culture context.</returns>
		/// <remarks>
		/// This method is culture sensitive.
		/// </remarks>
		public static string FormatXLToDotNet(string fmt)
		{
			return FormatXLToDotNet(fmt, System.Globalization.CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Translates a MS Excel format string to a .NET
		/// <see cref="System.Globalization.CultureInfo"/> date/time or numeric format string
		/// suitable for .NET value formatting.
		/// </summary>
		/// <param name="fmt">MS Excel style format.</param>
		/// <param name="culture">Culture context.</param>
		/// <returns>Extended .NET format in given culture context.</returns>
		/// <remarks>
		/// This method is culture sensitive.
		/// </remarks>
		public static string FormatXLToDotNet(string fmt, System.Globalization.CultureInfo culture)
		{
			return FormatDotNetXL(fmt, culture);
		}

		/// <summary>
		/// Formats a date/time value with a Japanese-localized MS Excel format string,
		/// using the Japanese Emperor eras.
		/// </summary>
		/// <param name="fmt">Japanese MS Excel style format.</param>
		/// <param name="value">Data.</param>
		/// <returns>The formatted value.</returns>
		/// <remarks>
		/// This method is culture sensitive.
		/// </remarks>
		public static string FormatJapaneseDateTime(string fmt, System.DateTime value)
		{
			if (value >= JapaneseEra.FirstEraStart)
			{
				// Era ids start at 1, hence eraId - 1.
				int eraId = JapaneseEra.Calendar.GetEra(value);
				// Longer tokens are replaced first so "ggg" is not consumed as three "g" and "ee"
				// not as two "e".
				fmt = ReplaceOutsideQuotes(fmt, "ggg", JapaneseEra.Eras[eraId - 1].JapaneseName);
				fmt = ReplaceOutsideQuotes(fmt, "gg", JapaneseEra.Eras[eraId - 1].KanjiAbbreviation);
				fmt = ReplaceOutsideQuotes(fmt, "g", JapaneseEra.Eras[eraId - 1].RomanAbbreviation);
				fmt = ReplaceOutsideQuotes(fmt, "ee", JapaneseEra.Calendar.GetYear(value).ToString("00"));
				fmt = ReplaceOutsideQuotes(fmt, "e", JapaneseEra.Calendar.GetYear(value).ToString());
				return value.ToString(fmt);
			}
			// Before the first era start, era year codes fall back to a four-digit year.
			fmt = fmt.Replace("ee", "yyyy");
			fmt = fmt.Replace("e", "yyyy");
			return value.ToString(fmt);
		}

		private static string MillisecsFormatToDotNet(string a, System.Globalization.CultureInfo c)
		{
			bool wasNum = false;
			string decimalSep = c.NumberFormat.NumberDecimalSeparator;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i = 0; i < a.Length; ++i)
			{
				char ch = a[i];
				// Whitespace and punctuation are escaped with a backslash, except a leading '#'
				// and, right after a digit, '.' or the culture's decimal separator: "12:30"
				// becomes "12\:30" with a '.' separator.
				if (char.IsWhiteSpace(ch) || char.IsPunctuation(ch))
				{ // Escape special characters
					if (!(i == 0 && ch == '#')) // special
					{
						if (!wasNum)
						{
							sb.Append('\\');
						}
						else if (ch != '.')
						{
							if (decimalSep.Length != 1 || decimalSep[0] != ch)
							{
								sb.Append('\\');
							}
						}
					}
				}
				wasNum = (i == 0 && ch == '#') || char.IsDigit(ch);
				sb.Append(ch);
			}
			return sb.ToString();
		}

		private static bool IsSpecialChar(char ch, char[] special)
		{
			foreach (char s in special)
			{
				if (ch == s)
				{
					return true;
				}
			}
			return false;
		}

		private static bool DateTimeFormatTest(string a)
		{
			// At most one space is allowed; the date part takes digits, M, d, y and '/', the
			// optional time part digits, h, m, s and ':'.
			string[] pair = a.Split(' ');
			if (pair.Length > 2)
				return false;
			char[] datesp = new char[]{'M', 'd', 'y', '/'};
			for (int j = 0; j < pair[0].Length; ++j)
			{
				if (!char.IsDigit(a, j) && !IsSpecialChar(a[j], datesp))
				{
					return false;
				}
			}
			if (pair.Length == 2)
			{
				a = pair[1];
				char[] timsp = new char[]{'h', 'm', 's', ':'};
				for (int j = 0; j < a.Length; ++j)
				{
					if (!char.IsDigit(a, j) && !IsSpecialChar(a[j], timsp))
					{
						return false;
					}
				}
			}
			return true;
		}

		private static bool IsNumber(string a, System.Globalization.CultureInfo culture)
		{
			double number;
			return (a.Length > 0) && double.TryParse(a,
				System.Globalization.NumberStyles.Float, culture, out number)
				&& number != double.NaN;
		}

		private static bool NumberSemiTest(string a)
		{
			// Up to two ';' sections are allowed, each a number optionally in parentheses: "1;(2)"
			// passes, "1;;2" does not.
			string[] parts = a.Split(';');
			if (parts.Length > 2)
			{
				return false;
			}
			foreach (string part in parts)
			{
				string s = part.Trim();
				if (s.Length == 0)
				{
					return false;
				}
				if (s[0] == '(')
				{
					s = s.Substring(1).Trim(')');
				}
				if (!IsNumber(s, System.Globalization.CultureInfo.InvariantCulture))
				{
					return false;
				}
			}
			return true;
		}

		static bool FormatIsNumeric(string a, System.Globalization.CultureInfo culture)
		{
			// True only when the string is not a plain number, a number pair or a date/time
			// pattern as DateTimeFormatTest accepts it.
			return !(IsNumber(a, culture) || NumberSemiTest(a) || DateTimeFormatTest(a));
		}

		private static string ConvertDotNetFormat(string fmt, Type dataType, System.Globalization.CultureInfo culture)
		{
			System.Globalization.DateTimeFormatInfo dtf = culture.DateTimeFormat;
			// Empty input gives "" or, for DateTime targets, the culture's short date pattern.
			if (string.IsNullOrEmpty(fmt))
			{
				if (!(dataType == typeof(System.DateTime)
					|| dataType == typeof(System.DateTime?)))
				{
					return string.Empty;
				}
				return dtf.ShortDatePattern;
			}
			// A null or object type is treated as a possible date/time until a precision suffix
			// proves the format numeric.
			bool isdatetime = (dataType == null)
				|| (dataType == typeof(object))
				|| (dataType == typeof(System.DateTime))
				|| (dataType == typeof(System.DateTime?));
			System.Globalization.NumberFormatInfo nfi = culture.NumberFormat;
			int dec = nfi.NumberDecimalDigits;
			if (fmt.StartsWith("c") || fmt.StartsWith("C"))
			{
				dec = nfi.CurrencyDecimalDigits;
			}
			string decstr = string.Empty;
			if (dec > 0)
			{
				decstr = "." + new string('0', dec);
			}
			// A letter plus digits such as "N3" is split into the letter and a decimal count, and
			// the format is forced numeric: "N3" yields "#,##0.000".
			if (RXPrecision.Match(fmt).Success)
			{
				decstr = string.Empty;
				if (int.TryParse(fmt.Substring(1), out dec))
				{
					fmt = fmt.Substring(0, 1);
					isdatetime = false;
					decstr = "." + new string('0', dec);
				}
			}
			switch (fmt)
			{
			case "C":
			case "c":
				return GeneralToXLCurrency(nfi, decstr);
			case "N":
			case "n":
				return string.Format("#,##0{0}", dec > 0 ? decstr : string.Empty);
			case "P":
			case "p":
				return string.Format("0{0}%", decstr);
			case "E":
			case "e":
				// Without decimals the exponent form falls back to "000000E+000"; with invariant
				// defaults "E" gives "0.00E+00".
				return decstr.Length > 0 ? string.Format("0{0}E+00", decstr) : "000000E+000";
			case "X":
			case "x":
				return string.Empty;
			default:
				if (!isdatetime)
				{
					switch (fmt)
					{
					case "D":
					case "d":
						// "D" on numbers pads to the decimal count, with at least one digit: "D5"
						// gives "00000".
						return new string('0', Math.Max(1, dec));
					case "f":
					case "F":
						return string.Format("0{0}", decstr);
					case "g":
					case "G":
						return string.Empty;
					}
				}
				if (isdatetime)
				{
					switch (fmt)
					{
					case "D":
						fmt = dtf.LongDatePattern;
						break;
					case "d":
						fmt = dtf.ShortDatePattern;
						break;
					case "t":
						fmt = dtf.ShortTimePattern;
						break;
					case "T":
						fmt = dtf.LongTimePattern;
						break;
					case "f":
						fmt = string.Format("{0} {1}", dtf.LongDatePattern, dtf.ShortTimePattern);
						break;
					case "F":
						fmt = string.Format("{0} {1}", dtf.LongDatePattern, dtf.LongTimePattern);
						break;
					case "g":
						fmt = string.Format("{0} {1}", dtf.ShortDatePattern, dtf.ShortTimePattern);
						break;
					case "G":
						fmt = string.Format("{0} {1}", dtf.ShortDatePattern, dtf.LongTimePattern);
						break;
					case "M":
					case "m":
						fmt = dtf.MonthDayPattern;
						break;
					case "R":
					case "r":
						fmt = dtf.RFC1123Pattern;
						break;
					case "s":
						fmt = dtf.SortableDateTimePattern;
						break;
					case "u":
						fmt = dtf.UniversalSortableDateTimePattern;
						break;
					case "U":
						fmt = dtf.FullDateTimePattern;
						break;
					case "Y":
					case "y":
						fmt = dtf.YearMonthPattern;
						break;
					default:
						if (FormatIsNumeric(fmt, culture))
						{
							fmt = MillisecsFormatToDotNet(fmt, culture);
						}
						break;
					}
				} // if datetime
				if (isdatetime)
				{
					string fmtFixed = fmt.ToLower();
					// In time formats the .NET fraction specifiers become zero digits, and when an
					// AM/PM marker is present 'h' turns to 'H'.
					if (IndexOfAnyOutsideQuotes(fmtFixed, s_timemarker) > -1)
					{
						fmt = ReplaceOutsideQuotes(fmt, ".ff", ".00");
						fmt = ReplaceOutsideQuotes(fmt, ".f", ".0");
						if (fmt.IndexOf('t') > -1) fmt = ReplaceOutsideQuotes(fmt, "h", "H");
					}
					// With date markers present, M, d and y are switched to m, D and Y: invariant
					// "d" gives "MM/dd/yyyy", which becomes "mm/DD/YYYY".
					if (IndexOfAnyOutsideQuotes(fmtFixed, s_datemarker2) > -1)
					{
						fmt = ReplaceOutsideQuotes(fmt, "M", "m");
						fmt = ReplaceOutsideQuotes(fmt, "d", "D");
						fmt = ReplaceOutsideQuotes(fmt, "y", "Y");
					}
					// "tt" is replaced before "t" so the two-letter designator is not split.
					fmt = ReplaceOutsideQuotes(fmt, "tt", "AM/PM");
					fmt = ReplaceOutsideQuotes(fmt, "t", "A/P");
					// For culture LCID 0x0411 the "[$-411]" locale tag is prefixed.
					if (culture.LCID == 0x0411)
						fmt = "[$-411]" + fmt;
				}
				// restore any literal string marks
				fmt = fmt.Replace("'", "\"");
				return fmt;
			}
		}

		private static string GeneralToXLCurrency(System.Globalization.NumberFormatInfo currencyinfo, string decstr)
		{
			string sym = string.Empty;
			// A thousands group is used only when the first currency group size is positive.
			string sep = currencyinfo.CurrencyGroupSizes.Length != 0
				&& currencyinfo.CurrencyGroupSizes[0] > 0 ? "#,##0" : "0";
			sep += decstr;
			// Builds "positive;negative" with "$" as a placeholder: patterns 0 and 0 with ".00"
			// give "$#,##0.00;($#,##0.00)".
			switch (currencyinfo.CurrencyPositivePattern)
			{
			case 1:
				sym = sep + "$;";
				break;
			case 2:
				sym = "$ " + sep + ";";
				break;
			case 3:
				sym = sep + " $;";
				break;
			default:
				sym = "$" + sep + ";";
				break;
			}
			switch (currencyinfo.CurrencyNegativePattern)
			{
			case 1:
				sym = sym + "-$" + sep;
				break;
			case 2:
				sym = sym + "$-" + sep;
				break;
			case 3:
				sym = sym + "$" + sep + "-";
				break;
			case 4:
				sym = sym + "(" + sep + "$)";
				break;
			case 5:
				sym = sym + "-" + sep + "$";
				break;
			case 6:
				sym = sym + sep + "-$";
				break;
			case 7:
				sym = sym + sep + "$-";
				break;
			case 8:
				sym = sym + "-" + sep + " $";
				break;
			case 9:
				sym = sym + "-$ " + sep;
				break;
			case 10:
				sym = sym + sep + " $-";
				break;
			case 11:
				sym = sym + "$ " + sep + "-";
				break;
			case 12:
				sym = sym + "$ -" + sep;
				break;
			case 13:
				sym = sym + sep + "- $";
				break;
			case 14:
				sym = sym + "($ " + sep + ")";
				break;
			case 15:
				sym = sym + "(" + sep + " $)";
				break;
			default:
				sym = sym + "($" + sep + ")";
				break;
			}
			// Any other symbol replaces each placeholder as a quoted literal.
			if (currencyinfo.CurrencySymbol != "$")
			{
				sym = sym.Replace("$", "\"" + currencyinfo.CurrencySymbol + "\"");
			}
			return sym;
		}

		private static string FormatDotNetXL(string fmt, System.Globalization.CultureInfo culture)
		{
			// Empty and "General" in any case both map to "".
			if (string.IsNullOrEmpty(fmt) || fmt.ToUpper().Equals("GENERAL"))
			{
				return string.Empty;
			}
			// Locale tags keep only their currency text as a literal: "[$€-407]" becomes "'€'".
			fmt = RXLocale.Replace(fmt, "'$1'");
			// All remaining bracket sections, such as colors and conditions, are removed.
			fmt = RXBrackets.Replace(fmt, string.Empty);
			// A trailing fraction such as " ?/8" becomes four optional decimals.
			fmt = RXFraction.Replace(fmt, ".####");
			fmt = ReplaceOutsideQuotes(fmt, "*", string.Empty);
			fmt = ReplaceOutsideQuotes(fmt, "\\", string.Empty);
			// The two-character padding forms are removed before the bare "_", so their paired
			// character goes too.
			fmt = ReplaceOutsideQuotes(fmt, "_(", string.Empty);
			fmt = ReplaceOutsideQuotes(fmt, "_)", string.Empty);
			fmt = ReplaceOutsideQuotes(fmt, "_-", string.Empty);
			fmt = ReplaceOutsideQuotes(fmt, "_", string.Empty);
			fmt = ReplaceOutsideQuotes(fmt, "@", string.Empty);
			// 'e' means year unless the format is scientific with "E+".
			if (fmt.ToUpper().IndexOf("E+") < 0)
			{
				fmt = ReplaceOutsideQuotesEx(fmt, "e", "yyyy", true);
			}
			string lower = fmt.ToLower();
			if (IndexOfAnyOutsideQuotes(lower, s_timemarker) > -1)
			{
				// In time formats, hours become 24-hour 'H', seconds go lowercase and zero
				// fractions become 'f' specifiers.
				fmt = ReplaceOutsideQuotes(fmt, "h", "H");
				fmt = ReplaceOutsideQuotes(fmt, "S", "s");
				fmt = ReplaceOutsideQuotes(fmt, ".00", ".ff");
				fmt = ReplaceOutsideQuotes(fmt, ".0", ".f");
				if (IndexOfAnyOutsideQuotes(lower, s_datemarker2) > -1)
				{
					fmt = ReplaceOutsideQuotes(fmt, ":MM", ":mm");
					fmt = ReplaceOutsideQuotes(fmt, ":M", ":m");
				}
				else
				{
					// Without date markers every 'M' counts as minutes.
					fmt = ReplaceOutsideQuotes(fmt, "M", "m");
				}
				// The AM/PM markers are matched case-insensitively, and their presence turns hours
				// back to 12-hour 'h'.
				fmt = ReplaceOutsideQuotesEx(fmt, "am/pm", "tt", true);
				fmt = ReplaceOutsideQuotesEx(fmt, "a/p", "t", true);
				if (fmt.IndexOf('t') > -1)
				{
					fmt = ReplaceOutsideQuotes(fmt, "H", "h");
				}
				// Only the first ';' section is kept for time formats; date formats below do the
				// same.
				int sectionEnd = fmt.IndexOf(';');
				if (sectionEnd > -1)
				{
					fmt = fmt.Substring(0, sectionEnd);
				}
			}
			if (IndexOfAnyOutsideQuotes(lower, s_datemarker2) > -1)
			{
				// In date formats months go to 'M', and day and year letters go lowercase.
				fmt = ReplaceOutsideQuotes(fmt, "m", "M");
				fmt = ReplaceOutsideQuotes(fmt, "D", "d");
				fmt = ReplaceOutsideQuotes(fmt, "Y", "y");
				if (IndexOfAnyOutsideQuotes(lower, s_timemarker) > -1)
				{
					// Minutes after ':' are restored after the month conversion above.
					fmt = ReplaceOutsideQuotes(fmt, ":MM", ":mm");
					fmt = ReplaceOutsideQuotes(fmt, ":M", ":m");
				}
				int sectionEnd = fmt.IndexOf(';');
				if (sectionEnd > -1)
				{
					fmt = fmt.Substring(0, sectionEnd);
				}
			}
			// restore any literal string marks
			fmt = fmt.Replace("\"", "'");
			return fmt;
		}

		internal static string ReplaceOutsideQuotes(string fmt, string find, string replace)
		{
			return ReplaceOutsideQuotesEx(fmt, find, replace, false);
		}

		internal static string ReplaceOutsideQuotesEx(string fmt, string find, string replace, bool ignorecase)
		{
			// The quick exit applies only to case-sensitive searches; a case-insensitive search
			// always rebuilds the string.
			if (!ignorecase && fmt.IndexOf(find) < 0)
			{
				return fmt;
			}
			
			bool inquote = false;
			bool inapostrophe = false;
			bool inescape = false;
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < fmt.Length; ++i)
			{
				char c = fmt[i];
				// Text inside "…" or '…' and the one character after a backslash are copied
				// unchanged: replacing "h" in "h \"h\"" gives "H \"h\"".
				bool outsideQuotes = !inquote && !inapostrophe && !inescape;
				int len = find.Length;
				if (outsideQuotes && string.Compare(fmt, i, find, 0, len, ignorecase) == 0)
				{
					// After a match the scan resumes past it, and quote state is not updated for
					// the replaced text.
					i = i + len - 1;
					result.Append(replace);
					continue;
				}
				result.Append(c);
				// inescape lasts one character, so a doubled backslash ends escaping.
				inescape = !inescape && c == 0x5C;
				if (c == 0x27 && !inquote)
				{ 
					inapostrophe = !inapostrophe;
				}
				if (c == 0x22 && !inapostrophe)
				{ 
					inquote = !inquote;
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// String format scanner: find the first of several characters
		/// not in a quotation mark, in brackets or after an escape slash.
		/// </summary>
		/// <param name="a">The format string to test.</param>
		/// <param name="target">The search set.</param>
		/// <returns>The first instance of one of the <i>target</i> characters,
		/// or -1 in the absence of any.</returns>
		internal static int IndexOfAnyOutsideQuotes(string a, params char[] target)
		{
			bool inQuote = false;
			bool inApostrophe = false;
			bool inEscape = false;
			bool inBrace = false;
			for (int i = 0; i < a.Length; ++i)
			{
				char x = a[i];
				if (!inQuote && !inApostrophe && !inEscape && !inBrace)
				{
					foreach (char df in target)
					{
						if (x == df)
						{
							return i;
						}
					}
				}
				inEscape = !inEscape && x == 0x5C;
				if (x == 0x27 && !inQuote)
				{ 
					inApostrophe = !inApostrophe;
				}
				if (x == 0x22 && !inApostrophe)
				{ 
					inQuote = !inQuote;
				}
				// Unlike ReplaceOutsideQuotesEx, this also skips [...] sections, so the 'd' in
				// "[Red]0" is not found.
				if (x == '[' && !inQuote && !inApostrophe)
				{
					inBrace = true;
				}
				if (x == ']' && !inQuote && !inApostrophe)
				{
					inBrace = false;
				}
			}
			return -1;
		}

		#region Internal Methods
		internal static bool MatchesRgbIndexed(System.Drawing.Color test, byte r, byte g, byte b)
		{
			// Accepts both the indexed alpha 254 and opaque 255.
			return test.A >= 254 && test.R == r && test.G == g && test.B == b;
		}

		internal static bool MatchesArgb(System.Drawing.Color test, byte a, byte r, byte g, byte b)
		{
			return test.A == a && test.R == r && test.G == g && test.B == b;
		}

		internal static bool EqualsArgb(System.Drawing.Color test, System.Drawing.Color other)
		{
			return test.A == other.A && test.R == other.R && test.G == other.G && test.B == other.B;
		}

		internal static bool IsTransparentBlack(System.Drawing.Color test)
		{
			return test.A == 0 && test.R == 0 && test.G == 0 && test.B == 0;
		}

		internal static bool IsBlack(System.Drawing.Color test)
		{
			return test.A == 0xFF && test.R == 0 && test.G == 0 && test.B == 0;
		}

		internal static bool IsWhite(System.Drawing.Color test)
		{
			return test.A == 0xFF && test.R == 0xFF && test.G == 0xFF && test.B == 0xFF;
		}

		internal static bool IsTransparent(System.Drawing.Color test)
		{
			// Only alpha decides transparency; RGB is ignored.
			return test.A == 0;
		}

		/// <summary>
		/// Mix another style on top of this one to produce a new cascaded style.
		/// </summary>
		/// <param name="add">An XLStyle to cascade.</param>
		/// <returns>A clone of the style passed in, completed with the
		/// settings of this style.</returns>
		internal XLStyle Merge(XLStyle add)
		{
			return this.MergeStyle(add, true);
		}

		/// <summary>
		/// Applies a new style on top of this one, indicating whether to fill in
		/// the defaulted attributes of the new style from this one.
		/// </summary>
		/// <param name="add">An XLStyle to cascade.</param>
		/// <param name="mergeAll">Whether to fill in defaulted attributes
		/// other than the borders.</param>
		/// <returns>A clone of the new style containing properties made
		/// by a cascade of the style passed in on top of the original.</returns>
		internal XLStyle MergeStyle(XLStyle add, bool mergeAll)
		{
			// A null add returns this style itself, not a copy.
			if (add == null)
			{
				return this;
			}
			// The result starts as a copy of add, so add's explicit settings win and only
			// defaulted ones are filled from this style.
			XLStyle result = add.Clone();
			if (result.Font == null && Font != null)
			{
				result.Font = Font;
			}
			if (mergeAll && IsTransparent(result.ForeColor) && result.ForeColor != ForeColor)
			{
				result.ForeColor = ForeColor;
			}
			if (mergeAll && IsTransparent(result.fillColor) && result.fillColor != fillColor)
			{
				result.fillColor = fillColor;
			}
			if (mergeAll && (result.Format == string.Empty) && (result.Format != this.Format))
			{
				result.Format = this.Format;
			}
			if (mergeAll && (result.AlignHorz == XLAlignHorz.Undefined) && (result.AlignHorz != this.AlignHorz))
			{
				result.AlignHorz = this.AlignHorz;
			}
			if (mergeAll && (result.AlignVert == XLAlignVert.Undefined) && (result.AlignVert != this.AlignVert))
			{
				result.AlignVert = AlignVert;
			}
			// Booleans combine as OR: true in either style gives true.
			if (mergeAll && !result.ShrinkToFit && (result.ShrinkToFit != ShrinkToFit))
			{
				result.ShrinkToFit = true;
			}
			if (mergeAll && (byte)result.Direction == 0 && result.Direction != Direction)
			{
				result.Direction = Direction;
			}
			if (mergeAll && !result.WordWrap && (result.WordWrap != WordWrap))
			{
				result.WordWrap = true;
			}
			if (mergeAll && (result.Rotation == 0) && (result.Rotation != this.Rotation))
			{
				result.Rotation = this.Rotation;
			}
			if (mergeAll && (result.Indent == 0) && (result.Indent != this.Indent))
			{
				result.Indent = this.Indent;
			}
			// Borders and their colors are filled even when mergeAll is false.
			if ((byte)result.BorderLeft == 0 && result.BorderLeft != this.BorderLeft)
			{
				result.BorderLeft = BorderLeft;
			}
			if ((byte)result.BorderTop == 0 && result.BorderTop != this.BorderTop)
			{
				result.BorderTop = this.BorderTop;
			}
			if ((byte)result.BorderRight == 0 && result.BorderRight != this.BorderRight)
			{
				result.BorderRight = this.BorderRight;
			}
			if ((byte)result.BorderBottom == 0 && result.BorderBottom != this.BorderBottom)
			{
				result.BorderBottom = BorderBottom;
			}
			if (IsTransparent(result.BorderColorLeft) && result.BorderColorLeft != this.BorderColorLeft)
			{
				result.BorderColorLeft = this.BorderColorLeft;
			}
			if (IsTransparent(result.BorderColorTop) && result.BorderColorTop != this.BorderColorTop)
			{
				result.BorderColorTop = this.BorderColorTop;
			}
			if (IsTransparent(result.BorderColorRight) && result.BorderColorRight != this.BorderColorRight)
			{
				result.BorderColorRight = this.BorderColorRight;
			}
			if (IsTransparent(result.BorderColorBottom) && result.BorderColorBottom != this.BorderColorBottom)
			{
				result.BorderColorBottom = this.BorderColorBottom;
			}
			if (mergeAll && (byte)result.Diagonal == 0 && result.Diagonal != this.Diagonal)
			{
				result.Diagonal = this.Diagonal;
			}
			if (mergeAll && (byte)result.DiagonalStyle == 0 && result.DiagonalStyle != this.DiagonalStyle)
			{
				result.DiagonalStyle = this.DiagonalStyle;
			}
			if (mergeAll && IsTransparent(result.DiagonalColor) && result.DiagonalColor != this.DiagonalColor)
			{
				result.DiagonalColor = this.DiagonalColor;
			}
			if (mergeAll && (short)result.BackPattern == 0 && result.BackPattern != this.BackPattern)
			{
				result.BackPattern = this.BackPattern;
			}
			if (mergeAll && IsTransparent(result.solidFillColor) && result.solidFillColor != this.solidFillColor)
			{
				result.solidFillColor = this.solidFillColor;
			}
			if (mergeAll && !result.Locked && (result.Locked != this.Locked))
			{
				result.Locked = true;
			}
			if (mergeAll && !result.QuotePrefix && (result.QuotePrefix != this.QuotePrefix))
			{
				result.QuotePrefix = true;
			}
			return result;
		}

		/// <summary>
		/// Compare cell styles by their properties.
		/// </summary>
		/// <param name="obj">An XLStyle to test for equivalence.</param>
		/// <returns>true or false.</returns>
		public override bool Equals(object obj)
		{
			// Compares effective values through getters, so Rotation and Indent hidden by
			// alignment compare as 0; QuotePrefix and the format index are not compared.
			XLStyle style = obj as XLStyle;
			if (style == null)
			{
				return false;
			}
			if (style.font == null && this.font != null)
			{
				return false;
			}
			if (style.font != null && this.font == null)
			{
				return false;
			}
			if (style.font != null && !style.font.Equals(this.font))
			{
				return false;
			}
			if (style.ForeColor != this.ForeColor)
			{
				return false;
			}
			if (style.fillColor != this.fillColor)
			{
				return false;
			}
			if (style.AlignHorz != this.AlignHorz)
			{
				return false;
			}
			if (style.AlignVert != this.AlignVert)
			{
				return false;
			}
			if (style.Format != this.Format)
			{
				return false;
			}
			if (style.ShrinkToFit != this.ShrinkToFit)
			{
				return false;
			}
			if (style.Direction != this.Direction)
			{
				return false;
			}
			if (style.WordWrap != this.WordWrap)
			{
				return false;
			}
			if (style.Rotation != this.Rotation)
			{
				return false;
			}
			if (style.Indent != this.Indent)
			{
				return false;
			}
			if (style.BorderLeft != this.BorderLeft)
			{
				return false;
			}
			if (style.BorderTop != this.BorderTop)
			{
				return false;
			}
			if (style.BorderRight != this.BorderRight)
			{
				return false;
			}
			if (style.BorderBottom != this.BorderBottom)
			{
				return false;
			}
			if (style.BorderColorLeft != this.BorderColorLeft)
			{
				return false;
			}
			if (style.BorderColorTop != this.BorderColorTop)
			{
				return false;
			}
			if (style.BorderColorRight != this.BorderColorRight)
			{
				return false;
			}
			if (style.BorderColorBottom != this.BorderColorBottom)
			{
				return false;
			}
			if (style.Diagonal != this.Diagonal)
			{
				return false;
			}
			if (style.DiagonalStyle != this.DiagonalStyle)
			{
				return false;
			}
			if (style.DiagonalColor != this.DiagonalColor)
			{
				return false;
			}
			if (style.BackPattern != this.BackPattern)
			{
				return false;
			}
			if (style.solidFillColor != this.solidFillColor)
			{
				return false;
			}
			if (style.Locked != this.Locked)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Serves as a hash function for a particular type. <see cref="M:GetHashCode"/>
		/// is suitable for use in hashing algorithms and data structures like a hash table.
		/// </summary>
		/// <returns>An int that is the style's hash code.</returns>
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		internal string CacheKey
		{
			get
			{
				// The key is built from the font key, text and fill colors, format and flags, then
				// tagged sections for non-default values only.
				System.Text.StringBuilder b = new System.Text.StringBuilder(font != null ? font.Key : string.Empty);
				b.Append(ToArgbHex(this.ForeColor));
				b.Append(ToArgbHex(this.fillColor));
				b.Append(this.Format);
				// Flags use bit 0 for Locked, 1 WordWrap, 2 ShrinkToFit, 3 QuotePrefix, bits 4-11
				// for rotation and 12 and up for direction; rotation 90 with wrap and lock gives
				// 1443.
				short flags = (short)(((byte)Direction) << 12);
				flags |= (short)(Rotation << 4);
				if (this.QuotePrefix) flags |= 8;
				if (this.ShrinkToFit) flags |= 4;
				if (this.WordWrap) flags |= 2;
				if (this.Locked) flags |= 1;
				b.Append(flags);
				// Uses the stored indent, not the alignment-dependent Indent getter.
				int indent = _indent & 127;
				if (indent > 0)
				{
					b.Append('I').Append(indent);
				}
				if (AlignHorz != XLAlignHorz.Undefined && (byte)AlignHorz != 0)
				{
					b.Append('H').Append((int)(byte)AlignHorz);
				}
				// Bottom is left out like Undefined, matching WriteBinary writing Undefined as
				// Bottom.
				if (AlignVert != XLAlignVert.Undefined && AlignVert != XLAlignVert.Bottom)
				{
					b.Append('V').Append((int)(byte)AlignVert);
				}
				if ((byte)this.BorderLeft != 0)
				{
					b.Append('L').Append((int)(byte)this.BorderLeft);
					b.Append(ToRgbHex(this.BorderColorLeft));
				}
				if ((byte)this.BorderTop != 0)
				{
					b.Append('T').Append((int)(byte)this.BorderTop);
					b.Append(ToRgbHex(this.BorderColorTop));
				}
				if ((byte)this.BorderRight != 0)
				{
					b.Append('R').Append((int)(byte)this.BorderRight);
					b.Append(ToRgbHex(this.BorderColorRight));
				}
				if ((byte)this.BorderBottom != 0)
				{
					b.Append('B').Append((int)(byte)this.BorderBottom);
					b.Append(ToRgbHex(this.BorderColorBottom));
				}
				if ((byte)this.Diagonal != 0)
				{
					b.Append('D').Append((int)(byte)this.DiagonalStyle);
					b.Append(ToRgbHex(this.DiagonalColor));
				}
				if ((short)this.BackPattern != 0)
				{
					b.Append('P').Append((int)(short)this.BackPattern);
					b.Append(ToRgbHex(this.solidFillColor));
				}
				return b.ToString();
			}
		}

		/// <summary>
		/// Indexed by legacy palette index; each entry packs red in bits 0-7, green in 8-15 and
		/// blue in 16-23, as ColorFromIndex unpacks it.
		/// </summary>
		private static int[] s_colors = new int[] {
			0, 16777215, 255, 65280, 16711680, 65535, 16711935, 16776960,
			0, 16777215, 255, 65280, 16711680, 65535, 16711935, 16776960,
			132, 34304, 8650752, 34436, 8650884, 8685056, 13027270, 8685188,
			16752284, 6498460, 13565951, 16777166, 6488163, 8685311, 13525248, 16764878,
			8650752, 16711935, 65535, 16776960, 8650884, 132, 8685056, 16711680,
			16764672, 16777166, 13565902, 10289151, 16764828, 13541119, 16752334, 10276863,
			16736561, 13553457, 53148, 53247, 40703, 25087, 10248547, 9737876,
			6498304, 6528561, 10240, 10289, 75932, 6498460, 10233905, 3221553,
			16777215, 16777215, 0, 14609903, 0, 16777215, 10070188, 12937777,
			0, 13160660, 0, 16777215, 0, 0, 16777215, 0
		};

		/// <summary>
		/// Read through GetPaletteColor; indexes outside its 12 entries give opaque white.
		/// </summary>
		internal static System.Drawing.Color[] defaultPalette = new System.Drawing.Color[] {
			System.Drawing.Color.FromArgb(0xFF, 255, 255, 255),
			System.Drawing.Color.FromArgb(0xFF, 0, 0, 0),
			System.Drawing.Color.FromArgb(0xFF, 239, 239, 231),
			System.Drawing.Color.FromArgb(0xFF, 24, 73, 123),
			System.Drawing.Color.FromArgb(0xFF, 74, 130, 189),
			System.Drawing.Color.FromArgb(0xFF, 198, 81, 74),
			System.Drawing.Color.FromArgb(0xFF, 156, 186, 90),
			System.Drawing.Color.FromArgb(0xFF, 132, 101, 165),
			System.Drawing.Color.FromArgb(0xFF, 74, 174, 198),
			System.Drawing.Color.FromArgb(0xFF, 247, 150, 66),
			System.Drawing.Color.FromArgb(0xFF, 24, 12, 189),
			System.Drawing.Color.FromArgb(0xFF, 99, 0, 156)
		};

		private static char[] s_datemarker = new char[]
		{ 'd', 'm', 'y', 's', 'D', 'M', 'Y', 'S' };

		private static char[] s_numbermarker = new char[]
		{ '0', '#' };

		/// <summary>
		/// -1 means the culture LCID has not been read yet.
		/// </summary>
		private static int s_locale = -1;

		/// <summary>
		/// Compared against lowercased format strings.
		/// </summary>
		private static char[] s_timemarker = new char[]
		{ 's', 'a', ':' };
		private static char[] s_datemarker2 = new char[]
		{ 'd', 'y', '/' };

		#endregion Internal Methods
		#region Private Methods
		/// <summary>
		/// Captures the text between "[$" and the first '-' or ']'.
		/// </summary>
		private static System.Text.RegularExpressions.Regex RXLocale
			= new System.Text.RegularExpressions.Regex(@"\[\$([^\-\]]+)[^\]]*\]", System.Text.RegularExpressions.RegexOptions.Compiled);
		/// <summary>
		/// Matches a letter followed only by digits, such as "N2".
		/// </summary>
		private static System.Text.RegularExpressions.Regex RXPrecision
			= new System.Text.RegularExpressions.Regex(@"^[A-Za-z][0-9]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
		private static System.Text.RegularExpressions.Regex RXBrackets
			= new System.Text.RegularExpressions.Regex(@"\[[^\]]*\]", System.Text.RegularExpressions.RegexOptions.Compiled);
		private static System.Text.RegularExpressions.Regex RXFraction
			= new System.Text.RegularExpressions.Regex(@" \?+/[0-9\?]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

		#endregion Private Methods
	}
}
