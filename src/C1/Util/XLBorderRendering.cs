/*
 * Draws a cell's four edge borders and an optional diagonal from an XLStyle onto the rendering
 * surface owned by XLSheetRendering. Render tests each side and passes DrawLine the line styles of
 * the two sides that meet its ends. DrawLine uses those styles' scaled widths to stretch straight
 * lines past their corners. Edge colours go through GetColor, which maps some values to black and,
 * in black-and-white mode, to pure black or white. Pens and line widths come from
 * XLSheetRendering, and each line sets the shared stroke before drawing.
 */
using C1.Excel;
using GrapeCity.Documents.Drawing;
using System;
using System.Drawing;

namespace C1.Util
{
    public class XLBorderRendering : IUsingRendering
    {
        #region ** ctor, privates and 
        /// <summary>
        /// Style may be null, in which case Render draws nothing.
        /// </summary>
        internal XLBorderRendering(XLStyle style, XLSheetRendering sheetRendering)
        {
            SheetRendering = sheetRendering;
            Style = style;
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

        internal XLStyle Style { get; private set; }
        #endregion
        #region IUsingRendering 成员
        /// <summary>
        /// Render border use rectangle.
        /// </summary>
        /// <param name="rc">Rectangle to render.</param>
        public void Render(RectangleF rc)
        {
            XLStyle style = Style;
            if (style != null)
            {
                // The left edge runs top to bottom, so the top border's style goes with its start
                // point and the bottom border's with its end point; the other sides follow the
                // same pattern.
                if (style.BorderLeft != XLLineStyle.None)
                    DrawLine(rc.Location,
                        new PointF(rc.Left, rc.Bottom),
                        style.BorderLeft, GetColor(style.BorderColorLeft),
                        style.BorderTop,
                        style.BorderBottom);
                if (style.BorderTop != XLLineStyle.None)
                    DrawLine(rc.Location,
                        new PointF(rc.Right, rc.Top),
                        style.BorderTop, GetColor(style.BorderColorTop),
                        style.BorderLeft,
                        style.BorderRight);
                if (style.BorderRight != XLLineStyle.None)
                    DrawLine(new PointF(rc.Right, rc.Top),
                        new PointF(rc.Right, rc.Bottom),
                        style.BorderRight, GetColor(style.BorderColorRight),
                        style.BorderTop,
                        style.BorderBottom);
                if (style.BorderBottom != XLLineStyle.None)
                    DrawLine(new PointF(rc.Left, rc.Bottom),
                        new PointF(rc.Right, rc.Bottom),
                        style.BorderBottom, GetColor(style.BorderColorBottom),
                        style.BorderLeft,
                        style.BorderRight);

                // Backward runs top-left to bottom-right and Forward bottom-left to top-right;
                // both use the diagonal style and colour unchanged.
                if (style.Diagonal == XLDiagonalFlags.Backward)
                    DrawDiagLine(new PointF(rc.Left, rc.Top),
                        new PointF(rc.Right, rc.Bottom),
                        style.DiagonalStyle, style.DiagonalColor);
                if (style.Diagonal == XLDiagonalFlags.Forward)
                    DrawDiagLine(new PointF(rc.Left, rc.Bottom),
                        new PointF(rc.Right, rc.Top),
                        style.DiagonalStyle, style.DiagonalColor);
            }
        }
        #endregion
        private void DrawDiagLine(PointF p1, PointF p2, XLLineStyle lineStyle, Color color)
        {
            // Passing None for both neighbours gives DrawLine no corner widths of its own to
            // extend by.
            DrawLine(p1, p2, lineStyle, color, XLLineStyle.None, XLLineStyle.None);
        }
        /// <summary>
        /// xlLineStyle1 and xlLineStyle2 are the neighbouring styles at p1 and p2; their scaled
        /// widths are asked for with false and true respectively.
        /// </summary>
        private void DrawLine(PointF p1, PointF p2, XLLineStyle xlLineStyle, Color foreColor, XLLineStyle xlLineStyle1, XLLineStyle xlLineStyle2)
        {
            float width = SheetRendering.GetScaledLineWidth(xlLineStyle1, 2, false);
            float width2 = SheetRendering.GetScaledLineWidth(xlLineStyle2, 2, true);

            float x1 = p1.X;
            float y1 = p1.Y;
            float x2 = p2.X;
            float y2 = p2.Y;
            // Ends are stretched only when the far-end width exceeds 1. Then both ends move
            // outward: for a top-to-bottom line with width 1.5 and width2 2, y1 drops by 1.5 and
            // y2 grows by 2. A reversed line swaps which end gets which width.
            if (width2 > 1)
            {
                if (x1 == x2)
                {
                    if (y1 < y2)
                    {
                        y1 -= width;
                        y2 += width2;
                    }
                    else
                    {
                        y1 += width2;
                        y2 -= width;
                    }
                }
                if (y1 == y2)
                {
                    if (x1 < x2)
                    {
                        x1 -= width;
                        x2 += width2;
                    }
                    else
                    {
                        x1 += width2;
                        x2 -= width;
                    }
                }
            }
            // The stroke stays set on the shared Rendering after this call, so later drawing
            // inherits it unless it sets its own.
            GrapeCity.Documents.Drawing.Pen pen = SheetRendering.CreatePen(xlLineStyle, foreColor);
            Rendering.SetStroke(pen);
            Rendering.DrawLine(x1, y1, x2, y2);
        }
        /// <summary>
        /// Colours named "Window", the exact ARGB (254, 255, 255, 255) and transparent colours
        /// become black before any other step, so they are never grayed.
        /// </summary>
        private Color GetColor(Color c)
        {
            if (c.Name.Equals("Window"))
            {
                return Color.Black;
            }
            if (c == Color.FromArgb(254, 255, 255, 255) || XLStyle.IsTransparent(c))
            {
                return Color.Black;
            }
            if (SheetRendering.BlackAndWhite)
            {
                // Weighted gray is then snapped to 0 or 255: (200, 100, 50) gives 124, and 124/255
                // rounds to 0, so the border turns black; alpha is kept.
                int gray = (int)((c.R * 0.3) + (c.G * 0.59) + (c.B * 0.11));
                gray = (int)(Math.Round(gray / 255d) * 255d);
                return Color.FromArgb(c.A, gray, gray, gray);
            }
            // Four specific alpha-254 RGB values are swapped for named colours; any other colour
            // is rebuilt from its own ARGB components.
            if (c.A == 254)
            {
                if (c.R == 255 && c.G == 255 && c.B == 255)
                {
                    return Color.White;
                }
                else if (c.R == 255 && c.G == 65 && c.B == 127)
                {
                    return Color.Indigo;
                }
                else if (c.R == 0 && c.G == 0 && c.B == 0)
                {
                    return Color.Black;
                }
                else if (c.R == 255 && c.G == 255 && c.B == 224)
                {
                    return Color.LightYellow;
                }
            }
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }
    }
}
