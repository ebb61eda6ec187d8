/*
 * Holds the layout settings of one worksheet column: a raw width, a style, an outline level and a
 * set of flag bits. It also holds a link to the owning sheet, which the column collection fills in
 * when it inserts the column. The page break, collapsed, hidden, custom-width and width-set states
 * all live in the single flags field and are read and written through bit masks. Width is kept
 * raw, as read from and written to column records, and the public Width converts it through the
 * book's TwipsPerChar, so that conversion works only while the column belongs to a sheet in a
 * book.
 */
using System;
using System.Collections.Generic;

namespace C1.Excel
{
  public class XLColumn : ICloneable
  {
    /// <summary>
    /// Set by XLColumnCollection.Insert; null for a detached column, which makes Book null and
    /// Width report -1.
    /// </summary>
    internal XLSheet sheet;
    /// <summary>
    /// Raw width exchanged with column records; Width divides it by 256 and scales it by
    /// TwipsPerChar.
    /// </summary>
    internal ushort width;
    /// <summary>
    /// One field for all boolean states; each property below sets or clears only its own bit.
    /// </summary>
    private PriorityLevel flags;
    internal XLStyle style;
    internal ushort outlineLevel;

        public XLColumn()
        {
        }

        object System.ICloneable.Clone()
        {
            return this.Clone();
        }
        
        /// <summary>
        /// Shallow copy, so the style reference is shared with the source; the sheet link is
        /// cleared so the copy reports no sheet and no book until a collection inserts it.
        /// </summary>
        public XLColumn Clone()
        {
            XLColumn col = (XLColumn)this.MemberwiseClone();
            col.sheet = null;
            return col;
        }

        /// <summary>
        /// Also returns this column's cell from every row of its sheet, one entry per row, with
        /// null where a row has no cell at this position. The entries are the sheet's own cell
        /// objects, and XLColumnCollection.Insert(index, col, cells) clones each non-null one. For
        /// a detached column the array is empty.
        /// </summary>
        public XLColumn Clone(out XLCell[] cells)
        {
            XLColumn col = (XLColumn)this.MemberwiseClone();
            List<XLCell> cellList = new List<XLCell>();
            if (this.Sheet != null)
            {
                // The column's position is also the index into each row's cell list, since the
                // collection inserts and removes row cells at the same index as columns.
                int colIndex = this.Sheet.Columns.IndexOf(this);
                for (int rowIndex = 0; rowIndex < this.Sheet.Rows.Count; ++rowIndex)
                {
                    XLRow row = this.Sheet.Rows[rowIndex];
                    if (row != null && row.cells != null && colIndex < row.cells.Count)
                        cellList.Add(row.cells[colIndex]);
                    else
                        cellList.Add(null);
                }
            }
            cells = cellList.ToArray();
            col.sheet = null;
            return col;
        }

        public bool Visible
        {
            get
            {
                return !this.Hidden;
            }
            set
            {
                // Showing a column whose raw width is 0 clears the width-set flag, so unless the
                // custom-width bit is on, Width reports -1 rather than 0.
                if (value && (int)this.width == 0)
                    this.WidthSet = false;
                this.Hidden = !value;
            }
        }
        
        public bool PageBreak
        {
            get
            {
                return (this.flags & PriorityLevel.PageBreak) != 0;
            }
            set
            {
                if (value)
                {
                    this.flags |= PriorityLevel.PageBreak;
                    return;
                }
                this.flags &= ~PriorityLevel.PageBreak;
            }
        }
        
        public int Width
        {
            get
            {
                // Reports -1 when neither flag is set or the column has no book. Example with a
                // TwipsPerChar of 120: a raw width of 2560 gives 2560 * 120 / 256 = 1200.
                if ((this.WidthSet || this.CustomWidth) && this.Book != null)
                    return (int)Math.Round((double)(this.width * this.Book.TwipsPerChar / 256f), 0);
                return -1;
            }
            set
            {
                // Every assignment first clears the flag, so a negative value, or any value on a
                // detached column, leaves no explicit width; otherwise 1200 with TwipsPerChar 120
                // stores 1200 * 256 / 120 = 2560.
                this.WidthSet = false;
                if (value >= 0 && this.Book != null)
                {
                    this.width = (ushort)Math.Round((double)(value * 256f / this.Book.TwipsPerChar), 0);
                    this.WidthSet = true;
                }
            }
        }
        
        public XLStyle Style
        {
            get
            {
                return this.style;
            }
            set
            {
                this.style = value;
            }
        }
        
        public XLSheet Sheet
        {
            get
            {
                return this.sheet;
            }
        }
        
        public C1XLBook Book
        {
            get
            {
                if (this.sheet == null)
                    return null;
                return this.sheet.Book;
            }
        }
        
        public bool IsSubtotal
        {
            get
            {
                return (int)this.outlineLevel > 0;
            }
        }
        
        public int OutlineLevel
        {
            get
            {
                return (int)this.outlineLevel;
            }
            set
            {
                // No range check: the value is cut to 16 bits, so -1 is stored as 65535.
                this.outlineLevel = (ushort)value;
            }
        }
        
        public bool Collapsed
        {
            get
            {
                return (this.flags & PriorityLevel.Collapsed) != 0;
            }
            set
            {
                if (value)
                {
                    this.flags |= PriorityLevel.Collapsed;
                    return;
                }
                this.flags &= ~PriorityLevel.Collapsed;
            }
        }

        internal bool Hidden
        {
            get
            {
                return (this.flags & PriorityLevel.Hidden) != 0;
            }
            set
            {
                if (value)
                {
                    this.flags |= PriorityLevel.Hidden;
                    return;
                }
                this.flags &= ~PriorityLevel.Hidden;
            }
        }
        
        /// <summary>
        /// Mirrors the custom-width option bit of a column record; ReadColumns sets it, and
        /// WriteColumns sets it when the width differs from the sheet default.
        /// </summary>
        internal bool CustomWidth
        {
            get
            {
                return (this.flags & PriorityLevel.CustomSize) != 0;
            }
            set
            {
                if (value)
                {
                    this.flags |= PriorityLevel.CustomSize;
                    return;
                }
                this.flags &= ~PriorityLevel.CustomSize;
            }
        }
        
        /// <summary>
        /// Marks an explicit width; ReadColumns sets it when the stored width differs from the
        /// sheet default, and Width's setter sets it on success.
        /// </summary>
        internal bool WidthSet
        {
            get
            {
                return (this.flags & PriorityLevel.SizeSet) != 0;
            }
            set
            {
                if (value)
                {
                    this.flags |= PriorityLevel.SizeSet;
                    return;
                }
                this.flags &= ~PriorityLevel.SizeSet;
            }
        }
    }
}
