/*
 * Paints one worksheet cell: background fill first, then either a picture shape or the cell's
 * text. The value becomes a display string through the style's format, or through default ToString
 * when there is no format; numeric types set a flag used for default right alignment. Text is laid
 * out inside a padded, indented box and can be rotated about its centre with a pushed transform.
 * Strings starting with an RTF header are drawn as mixed-font runs through RtfConverter and
 * XLTextLayout. Fill, stroke, font and transforms are set on the Rendering shared with
 * XLSheetRendering.
 */
using C1.Excel;
using GrapeCity.Documents.Drawing;
using System;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace C1.Util
{
    public class XLCellRendering : IUsingRendering
    {
        /// <summary>
        /// Fill used when the style's background is fully transparent but the cell has a value.
        /// </summary>
        Color _defaultBackColor;
        #region ** ctor, privates and 
        internal XLCellRendering(XLCell cell, XLSheetRendering sheetRendering, Color backColor)
        {
            SheetRendering = sheetRendering;
            _defaultBackColor = backColor;
            Cell = cell;
        }

        public IRendering Rendering
        {
            get { return SheetRendering.Rendering; }
        }
        internal XLSheetRendering SheetRendering { get; private set; }
        internal SizeF SheetSize
        {
            get
            {
                return SheetRendering.PageSize;
            }
        }
        internal XLSheet Sheet
        {
            get
            {
                return this.SheetRendering.Sheet;
            }
        }
        internal C1XLBook Workbook
        {
            get
            {
                return this.Sheet.Book;
            }
        }
        internal XLCell Cell { get; private set; }
        #endregion
        /// <summary>
        /// Render cell.
        /// </summary>
        /// <param name="rc">The render bounds.</param>
        public void Render(RectangleF rc)
        {
            bool bRtfValue = false;

            object val = this.Cell.Value;
            XLStyle style = Cell.Style;
            // Without a style the workbook's default font is used, and fmt is empty so the
            // unformatted branch below is taken.
            XLFont f = (style != null) ? style.Font : this.Workbook.DefaultFont;

            string fmt = (style != null) ? style.Format : String.Empty;
            // Use cell value type. 
            if (!String.IsNullOrEmpty(fmt))
            {
                if (val != null)
                {
                    // Converting with the value's runtime type lets the later FormatXLToDotNet
                    // call produce a format that suits that type.
                    fmt = XLStyle.FormatDotNetToXL(fmt, val.GetType());
                }
                else
                {
                    fmt = XLStyle.FormatDotNetToXL(fmt);
                }
            }
            
            // A transparent stroke keeps the background rectangle from getting an outline.
            Rendering.SetStroke(Color.Transparent);
            Color c = (style != null) ? style.BackColor : Color.Transparent;
            // A cell without a style counts as transparent here, so any non-null value gets the
            // default back colour, while empty unstyled cells stay unpainted.
            if (c.A == 0 && val != null)
            {
                c = _defaultBackColor;
            }
            // With a pattern, the rectangle is always drawn. Gray patterns blend c by the given
            // percentage, and hatch patterns use c as back colour and PatternColor as fore colour.
            // Several Excel patterns share one hatch style.
            if (style != null && style.BackPattern != XLPattern.None)
            {
                switch (style.BackPattern)
                {
                    case XLPattern.Solid:
                        Rendering.SetFill(c);
                        break;
                    case XLPattern.Gray06:
                        Rendering.SetFill(XLSheetRendering.BlendWithGray(c, 6));
                        break;
                    case XLPattern.Gray12:
                        Rendering.SetFill(XLSheetRendering.BlendWithGray(c, 12));
                        break;
                    case XLPattern.Gray25:
                        Rendering.SetFill(XLSheetRendering.BlendWithGray(c, 25));
                        break;
                    case XLPattern.Gray50:
                        Rendering.SetFill(XLSheetRendering.BlendWithGray(c, 50));
                        break;
                    case XLPattern.Gray75:
                        Rendering.SetFill(XLSheetRendering.BlendWithGray(c, 75));
                        break;
                    case XLPattern.DiagonalCrosshatch:
                        Rendering.SetFill(new HatchBrush(HatchStyle.Plaid) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.DiagonalStripe:
                        Rendering.SetFill(new HatchBrush(HatchStyle.UpwardDiagonal) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.HorizontalStripe:
                        Rendering.SetFill(new HatchBrush(HatchStyle.Horizontal) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.ReverseDiagonalStripe:
                        Rendering.SetFill(new HatchBrush(HatchStyle.DashedDownwardDiagonal) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.ThickDiagonalCrosshatch:
                        Rendering.SetFill(new HatchBrush(HatchStyle.DashedDownwardDiagonal) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.ThinDiagonalCrosshatch:
                        Rendering.SetFill(new HatchBrush(HatchStyle.Plaid) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.ThinHorizontalCrosshatch:
                        Rendering.SetFill(new HatchBrush(HatchStyle.HorizontalBrick) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.ThinHorizontalStripe:
                        Rendering.SetFill(new HatchBrush(HatchStyle.Horizontal) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.ThinReverseDiagonalStripe:
                        Rendering.SetFill(new HatchBrush(HatchStyle.NarrowVertical) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.ThinVerticalStripe:
                        Rendering.SetFill(new HatchBrush(HatchStyle.NarrowHorizontal) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                    case XLPattern.VerticalStripe:
                        Rendering.SetFill(new HatchBrush(HatchStyle.WideUpwardDiagonal) { BackColor = c, ForeColor = style.PatternColor });
                        break;
                }
                Rendering.DrawRect(rc.Left, rc.Top, rc.Width, rc.Height);
            }
            else if (c.A > 0)
            {
                Rendering.SetFill(c);
                Rendering.DrawRect(rc.Left, rc.Top, rc.Width, rc.Height);
            }

            XLShape shape = null;
            bool bNumber = false;
            String str = String.Empty;
            
            if (val != null)
            {
                // With a format, integers are widened to Int64 or UInt64 and Single or Decimal to
                // Double before applying the .NET format string. Strings are shown as-is here; the
                // RTF check happens only in the unformatted branch.
                if (!String.IsNullOrEmpty(fmt))
                {
                    string sf = XLStyle.FormatXLToDotNet(fmt);
                    if ((val is Int32) || (val is Int16) || (val is Int64))
                    {
                        str = System.Convert.ToInt64(val).ToString(sf);
                        bNumber = true;
                    }
                    else if ((val is Byte) || (val is UInt32) || (val is UInt16) || (val is UInt64))
                    {
                        str = System.Convert.ToUInt64(val).ToString(sf);
                        bNumber = true;
                    }
                    else if ((val is Single) || (val is Double) || (val is Decimal))
                    {
                        str = System.Convert.ToDouble(val).ToString(sf);
                        bNumber = true;
                    }
                    else if (val is String)
                    {
                        str = val.ToString();
                    }
                    else if (val is Boolean)
                    {
                        str = val.ToString();
                    }
                    else if (val is System.DateTime)
                    {
                        var d = (System.DateTime)val;
                        // An invalid date pattern makes ToString throw, and the short date form is
                        // used instead.
                        try
                        {
                            str = d.ToString(sf);
                        }
                        catch
                        {
                            str = d.ToShortDateString();
                        }
                    }
                    else
                    {
                        // Exceptions show their message. An XLShape is drawn itself and an Image
                        // is wrapped in a picture shape; both leave str empty so the shape path
                        // below is taken.
                        var ex = val as System.Exception;
                        if (ex != null)
                        {
                            str = ex.Message;
                        }
                        else
                        {
                            var shp = val as XLShape;
                            if (shp != null)
                            {
                                shape = shp;
                            }
                            else
                            {
                                var img = val as GrapeCity.Documents.Drawing.Image;
                                if (img != null)
                                {
                                    shape = new XLPictureShape(img);
                                }
                                else
                                {
                                    str = val.ToString();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without a format, every type uses its default ToString, which depends on the
                    // current culture.
                    if ((val is Int32) || (val is Int16) || (val is Int64))
                    {
                        str = val.ToString();
                        bNumber = true;
                    }
                    else if ((val is Byte) || (val is UInt32) || (val is UInt16) || (val is UInt64))
                    {
                        str = val.ToString();
                        bNumber = true;
                    }
                    else if (val is Single)
                    {
                        str = val.ToString();
                        bNumber = true;
                    }
                    else if (val is Double)
                    {
                        str = val.ToString();
                        bNumber = true;
                    }
                    else if (val is Decimal)
                    {
                        str = ((Decimal)val).ToString();
                        bNumber = true;
                    }
                    else if (val is System.DateTime)
                    {
                        str = ((System.DateTime)val).ToString();
                    }
                    else
                    {
                        var ex = val as System.Exception;
                        if (ex != null)
                        {
                            str = ex.Message;
                        }
                        else
                        {
                            var s = val as string;
                            if (s != null)
                            {
                                // The RTF test is a case-insensitive prefix check. str takes the
                                // cell's Text only so it is non-empty and picks the text path;
                                // Draw later parses the raw value.
                                bRtfValue = s.ToLower().StartsWith("{\\rtf");
                                if (bRtfValue)
                                {
                                    str = Cell.Text;
                                }
                                else
                                {
                                    str = s;
                                }
                            }
                            else
                            {
                                str = val.ToString();
                            }
                        }
                    }
                }
            }
            // The shape is drawn only when there is no text; an empty string or empty exception
            // message draws nothing.
            if (String.IsNullOrEmpty(str))
            {
                if (shape != null)
                {
                    // rc values are multiplied by 20 to turn points into twips before converting
                    // to whole pixels.
                    int left = C1.Excel.C1XLBook.TwipsToPixels(rc.Left * 20);
                    int top = C1.Excel.C1XLBook.TwipsToPixels(rc.Top * 20);
                    int width = C1.Excel.C1XLBook.TwipsToPixels(rc.Width * 20);
                    int height = C1.Excel.C1XLBook.TwipsToPixels(rc.Height * 20);
                    shape.Rectangle = new Rectangle(left, top, width, height);
                    var ss = new PictureShapeRenderer(shape, SheetRendering);
                    ss.Render(rc);
                }
            }
            else
            {
                int iRotation = 0;
                float fWidth = rc.Width;
                // The scaled font must be set first, because the indent below measures a space in
                // it.
                Rendering.SetFont(this.SheetRendering.ScaleFont(f));
                TextAlignType horz = TextAlignType.Near;
                // Defaults are left and bottom, matching Excel's general alignment when there is
                // no style.
                TextAlignType vert = TextAlignType.Far;
                float indent = 0;
                // Padding is an eighth of the font size on each side, so an 11 pt font gives
                // 1.375.
                float fPad = f.SizeInPoints / 8;
                if (style != null)
                {
                    indent = style.Indent * 3 * (float)Rendering.MeasureString(" ", 0).Item1; // a level is three spaces wide
                    switch (style.AlignHorz)
                    {
                        case XLAlignHorz.Left:
                            horz = TextAlignType.Near;
                            break;
                        case XLAlignHorz.Center:
                            horz = TextAlignType.Center;
                            break;
                        case XLAlignHorz.Right:
                            horz = TextAlignType.Far;
                            break;
                        case XLAlignHorz.Justify:
                            horz = TextAlignType.Justify;
                            break;
                        default:
                            // General horizontal alignment puts numbers on the right and
                            // everything else on the left.
                            horz = (bNumber == true) ? TextAlignType.Far : TextAlignType.Near;
                            break;
                    }
                    switch (style.AlignVert)
                    {
                        case XLAlignVert.Top:
                            vert = TextAlignType.Near;
                            break;
                        case XLAlignVert.Center:
                            vert = TextAlignType.Center;
                            break;
                        default:
                        // Unknown vertical values fall through to bottom alignment.
                        case XLAlignVert.Bottom:
                            vert = TextAlignType.Far;
                            break;
                        case XLAlignVert.Justify:
                            vert = TextAlignType.Justify;
                            break;
                    }
                    iRotation = style.Rotation;
                }
                // Inset by the padding on all four sides and by the indent on the left only; a
                // 64-wide cell with 1.375 padding and no indent leaves 61.25.
                RectangleF rt = new RectangleF(rc.X + fPad + indent, rc.Y + fPad, fWidth - 2 * fPad - indent, rc.Height - 2 * fPad);
                if (iRotation != 0)
                {
                    // Rotation above 90 within each half turn maps to a positive angle, and other
                    // rotations to a negative one: 45 becomes -45 degrees and 135 becomes +45
                    // degrees.
                    float fAngle = (float)(((iRotation % 180 > 90) ? (iRotation % 90) : (-iRotation % 90)) * Math.PI / 180.0);
                    var center = new Vector2(
                        GraphicsRendering.ToDeviceUnits(rt.X + rt.Width / 2),
                        GraphicsRendering.ToDeviceUnits(rt.Y + rt.Height / 2));
                    var rotation = Matrix3x2.CreateRotation(fAngle);
                    var translation = Matrix3x2.CreateTranslation(center);
                    // Multiply(rotation, translation) rotates first and then moves to the box
                    // centre. The box is recentred on the origin so the text turns about its
                    // middle.
                    Rendering.PushTransform(Matrix3x2.Multiply(rotation, translation));
                    rt = new RectangleF(-rt.Width / 2, -rt.Height / 2, rt.Width, rt.Height);
                }
                bool bWrap = (style != null && style.WordWrap);
                if (bRtfValue)
                {
                    // The raw RTF string is passed, not str, so Draw parses fonts and text itself.
                    this.Draw(f, (string)val, rt, horz, vert, bWrap);
                }
                else
                {
                    // Wrapped text, or any horizontal alignment other than left, uses the boxed
                    // overload, which aligns inside rt.
                    if (bWrap)
                    {
                        Rendering.DrawString(str, rt.X, rt.Y, rt.Width, rt.Height, (byte)horz, (byte)vert);
                    }
                    else if (horz != TextAlignType.Near)
                    {
                        Rendering.DrawString(str, rt.X, rt.Y, rt.Width, rt.Height, (byte)horz, (byte)vert);
                    }
                    else if (vert != TextAlignType.Near)
                    {
                        Double y = rt.Y;
                        var sz = Rendering.MeasureString(str, 0);
                        var cy = sz.Item2;
                        cy = Math.Min(cy, f.SizeInPoints);
                        if (rt.Height > cy)
                        {
                            switch (vert)
                            {
                                case TextAlignType.Center:
                                    y += (rt.Height - cy) / 2;
                                    break;
                                case TextAlignType.Far:
                                    y += rt.Height - cy;
                                    break;
                            }
                        }
                        Rendering.DrawString(str, rt.X, (float)y);
                    }
                    else
                    {
                        Rendering.DrawString(str, rt.X, rt.Y);
                    }
                }
                // Pops the transform pushed above so later cells are not rotated.
                if (iRotation != 0)
                {
                    Rendering.PopTransform();
                }
            }
        }

        /// <summary>
        /// Splits the converter's plain text into ranges. Each FontIndexes entry gives a character
        /// position where the font switches and an index into the book's font table. Text before
        /// the first switch uses fnt, or the converter's font when fnt is null. For "Hello World"
        /// with {6: 2}, the ranges are "Hello " in fnt and "World" in fontTable[2].
        /// </summary>
        private void Draw(C1.Excel.XLFont fnt, String str, RectangleF rt, TextAlignType horz, TextAlignType vert, bool bWrap)
        {
            var converter = new RtfConverter(Workbook);
            converter.Rtf = str;
            var layout = new XLTextLayout();
            layout.HorizAlign = horz;
            layout.VertAlign = vert;
            layout.WordWrap = bWrap;
            layout.Height = rt.Height;
            layout.Width = rt.Width;
            var i = 0;
            var text = converter.PlainText;
            var fonts = converter.Book.fontTable;
            fnt = (fnt != null) ? fnt : converter.Font;
            foreach (var x in converter.FontIndexes)
            {
                // A key not past the current position adds no range but still changes the font for
                // the text that follows.
                if (x.Key > i)
                {
                    layout.Ranges.Add(new XLTextRange() { Font = fnt, Text = text.Substring(i, x.Key - i) });
                }
                i = x.Key;
                fnt = fonts[x.Value];
            }
            // The last range always runs from the last switch to the end, even when that is empty.
            layout.Ranges.Add(new XLTextRange() { Font = fnt, Text = text.Substring(i, text.Length - i) });
            layout.Draw(Rendering, rt.Location);
        }
    }
}
