using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace C1.Excel
{
	/// <summary>
	/// Describes the fill pattern formatting in a style or conditional format.
	/// </summary>
	[SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
	public sealed class XLPatternFormatting
	{
		XLPattern _pattern;
		Color _backColor;
		Color _patternColor;

        /// <summary>
        /// Initializes a new instance of the <see cref="XLPatternFormatting"/> class.
        /// </summary>
        public XLPatternFormatting()
        { }

        /// <summary>
        /// Gets or sets the fill pattern.
        /// </summary>
        public XLPattern Pattern
        {
            get { return _pattern; }
            set { _pattern = value; }
        }

        /// <summary>
        /// Gets or sets the background color.
        /// </summary>
        public System.Drawing.Color BackColor
        {
            get { return _backColor; }
            set { _backColor = value; }
        }

        /// <summary>
        /// Gets or sets the 'fill pattern' color.
        /// </summary>
        public System.Drawing.Color ForeColor
        {
            get { return _patternColor; }
            set { _patternColor = value; }
        }

        internal void Read(BiffReader reader)
		{
			ushort patternBits = reader.ReadUInt16();
			ushort colorBits = reader.ReadUInt16();

			// The pattern occupies the top six bits (10–15) of the first word.
			Pattern	= (XLPattern)(short)((patternBits & 0xFC00) >> 10);
			// The background color index sits in bits 7–13 and the foreground index in bits 0–6 of
			// the second word.
			int backColor = (colorBits & 0x3F80) >> 7;
			int patternColor = colorBits & 0x007F;
            // Index 0 is read as fully transparent white (alpha 0) rather than looked up, for both
            // colors.
            BackColor = backColor > 0 ? XLStyle.ColorFromIndex(backColor) : System.Drawing.Color.FromArgb(0, 255, 255, 255);
            ForeColor = patternColor > 0 ? XLStyle.ColorFromIndex(patternColor) : System.Drawing.Color.FromArgb(0, 255, 255, 255);
        }

        internal void Write(BiffWriter writer)
		{
			// A transparent back color is written as index 65 and a transparent fore color as
			// index 64. Any other color is written as its palette index.
			int back = XLStyle.IsTransparent(BackColor) ? 65 : XLStyle.IndexFromColor(BackColor);
			int fore = XLStyle.IsTransparent(ForeColor) ? 64 : XLStyle.IndexFromColor(ForeColor);
			// Mirrors Read: the pattern goes back into bits 10–15 and the low ten bits stay zero.
			ushort patternBits = (ushort)((short)Pattern << 10);
			ushort colorBits = (ushort)fore;
			// The back index is shifted into bits 7–13 next to the fore index in bits 0–6, the
			// same layout Read decodes.
			colorBits |= (ushort)(back << 7);

			writer.WriteUInt16(patternBits);
			writer.WriteUInt16(colorBits);
		}
    }
}
