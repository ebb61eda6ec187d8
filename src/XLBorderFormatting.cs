using System.Drawing;

namespace C1.Excel
{
	/// <summary>
	/// Describes the border formatting in a style or conditional format.
	/// </summary>
	public sealed class XLBorderFormatting
	{
		XLLineStyle _leftBorder;
		XLLineStyle _rightBorder;
		XLLineStyle _topBorder;
		XLLineStyle _bottomBorder;
		Color _leftColor;
		Color _rightColor;
		Color _topColor;
		Color _bottomColor;
		XLDiagonalFlags _diagonal;
		XLLineStyle _diagonalStyle;
		Color _diagonalColor;

        /// <summary>
        /// Initializes a new instance of the <see cref="XLBorderFormatting"/> class.
        /// </summary>
        public XLBorderFormatting()
        { }

        /// <summary>
        /// Gets or sets the type of the left border.
        /// </summary>
        public XLLineStyle LeftBorder
        {
            get { return _leftBorder; }
            set { _leftBorder = value; }
        }

        /// <summary>
        /// Gets or sets the type of the right border.
        /// </summary>
        public XLLineStyle RightBorder
        {
            get { return _rightBorder; }
            set { _rightBorder = value; }
        }

        /// <summary>
        /// Gets or sets the type of the top border.
        /// </summary>
        public XLLineStyle TopBorder
        {
            get { return _topBorder; }
            set { _topBorder = value; }
        }

        /// <summary>
        /// Gets or sets the type of the bottom border.
        /// </summary>
        public XLLineStyle BottomBorder
        {
            get { return _bottomBorder; }
            set { _bottomBorder = value; }
        }

        /// <summary>
        /// Gets or sets the color of the left border.
        /// </summary>
        public System.Drawing.Color LeftColor
        {
            get { return _leftColor; }
            set { _leftColor = value; }
        }

        /// <summary>
        /// Gets or sets the color of the right border.
        /// </summary>
        public System.Drawing.Color RightColor
        {
            get { return _rightColor; }
            set { _rightColor = value; }
        }

        /// <summary>
        /// Gets or sets the color of the top border.
        /// </summary>
        public System.Drawing.Color TopColor
        {
            get { return _topColor; }
            set { _topColor = value; }
        }

        /// <summary>
        /// Gets or sets the color of the bottom border.
        /// </summary>
        public System.Drawing.Color BottomColor
        {
            get { return _bottomColor; }
            set { _bottomColor = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the cell has a diagonal border.
        /// </summary>
        public XLDiagonalFlags Diagonal
        {
            get { return _diagonal; }
            set { _diagonal = value; }
        }

        /// <summary>
        /// Gets or sets the type of the diagonal border.
        /// </summary>
        public XLLineStyle DiagonalStyle
        {
            get { return _diagonalStyle; }
            set { _diagonalStyle = value; }
        }

        /// <summary>
        /// Gets or sets the color of the diagonal border.
        /// </summary>
        public System.Drawing.Color DiagonalColor
        {
            get { return _diagonalColor; }
            set { _diagonalColor = value; }
        }

        /// <summary>
        /// Reads two 32-bit words. The first holds the left, right, top and bottom line styles as
        /// 4-bit fields in bits 0-15, the left and right color indexes as 7-bit fields at bits 16
        /// and 23, and the diagonal flags in bits 30-31. The second holds the top, bottom and
        /// diagonal color indexes at bits 0, 7 and 14, and the diagonal style at bit 21.
        /// </summary>
        internal void Read(BiffReader reader)
		{
			uint dataCol = reader.ReadUInt32() ;
			uint dataRow = reader.ReadUInt32();

			LeftBorder	= (XLLineStyle)(byte)((dataCol & 0x0000000F)	>> 0	);
			RightBorder = (XLLineStyle)(byte)((dataCol & 0x000000F0)	>> 4	);
			TopBorder	= (XLLineStyle)(byte)((dataCol & 0x00000F00)	>> 8	);
			BottomBorder= (XLLineStyle)(byte)((dataCol & 0x0000F000)	>> 12	);

			int indexLeft				=                 (int)	((dataCol & 0x007F0000)		>> 16	);	// left border color index
            int indexRight              =                 (int) ((dataCol & 0x3F800000)		>> 23	);	// right border color index
			int indexTop				=    (int)dataRow	&	  0x0000007F;						// top border color index
			int indexBottom				=	 ((int)dataRow	&	  0x00003F80) >> 7;					// bottom border color index

            // A zero index becomes white with alpha 0. Write emits index 0 for any color
            // XLStyle.IsTransparent accepts, so a round trip depends on that method accepting this
            // value.
            LeftColor = indexLeft > 0 ? XLStyle.ColorFromIndex(indexLeft) : System.Drawing.Color.FromArgb(0, 255, 255, 255);
            RightColor = indexRight > 0 ? XLStyle.ColorFromIndex(indexRight) : System.Drawing.Color.FromArgb(0, 255, 255, 255);
            TopColor = indexTop > 0 ? XLStyle.ColorFromIndex(indexTop) : System.Drawing.Color.FromArgb(0, 255, 255, 255);
            BottomColor = indexBottom > 0 ? XLStyle.ColorFromIndex(indexBottom) : System.Drawing.Color.FromArgb(0, 255, 255, 255);

            // The diagonal flags are the top two bits, so the shift alone isolates them without a
            // mask.
            Diagonal = (XLDiagonalFlags)(byte)(dataCol >> 30);
            DiagonalStyle = (XLLineStyle)(byte)((dataRow & 0x01E00000) >> 21);
            int indexDiag = (int)((dataRow & 0x001FC000) >> 14);
            DiagonalColor = indexDiag > 0 ? XLStyle.ColorFromIndex(indexDiag) : System.Drawing.Color.FromArgb(0, 255, 255, 255);
		}

        /// <summary>
        /// Must mirror the bit layout in Read exactly, or saved borders will not read back the
        /// same.
        /// </summary>
        internal void Write(BiffWriter writer)
        {
            int indexLeft = XLStyle.IsTransparent(LeftColor) ? 0 : XLStyle.IndexFromColor(LeftColor);
            int indexRight = XLStyle.IsTransparent(RightColor) ? 0 : XLStyle.IndexFromColor(RightColor);
            int indexTop = XLStyle.IsTransparent(TopColor) ? 0 : XLStyle.IndexFromColor(TopColor);
            int indexBottom = XLStyle.IsTransparent(BottomColor) ? 0 : XLStyle.IndexFromColor(BottomColor);
            int indexDiag = XLStyle.IsTransparent(DiagonalColor) ? 0 : XLStyle.IndexFromColor(DiagonalColor);

            uint c = (byte)LeftBorder;
            c |= (uint)(byte)RightBorder << 4;
            c |= (uint)(byte)TopBorder << 8;
            c |= (uint)(byte)BottomBorder << 12;
            // Color indexes are shifted without a mask, so IndexFromColor must return 0-127. A
            // larger value would spill into the next field. For example, index 8 gives 8 << 16 =
            // 0x00080000.
            c |= (uint)(indexLeft << 16);
            c |= (uint)(indexRight << 23);
            // Only the two low bits of Diagonal fit. Any higher bits are shifted out of the 32-bit
            // word.
            c |= (uint)(byte)Diagonal << 30;

            uint r = (uint)indexTop;
            r |= (uint)indexBottom << 7;
            r |= (uint)indexDiag << 14;
            r |= (uint)(byte)DiagonalStyle << 21;

            writer.WriteUInt32(c);
            writer.WriteUInt32(r);
        }
    }
}
