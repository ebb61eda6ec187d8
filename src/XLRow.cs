/*
 * Holds the settings of one worksheet row together with the row's cells, stored in a list indexed
 * by column position with null for empty positions. Height is kept as a raw 16-bit value without
 * conversion, and the boolean states share one flags field accessed through bit masks. The row
 * collection assigns the owning sheet on insert. Cloning either detaches the copy or rebinds it
 * and its cells to another sheet.
 */
using System;
using System.Collections.Generic;

namespace C1.Excel
{
  public class XLRow : ICloneable
  {
    internal XLSheet sheet;
    internal ushort height;
    private PriorityLevel flags;
    internal XLStyle style;
    internal ushort outlineLevel;
    /// <summary>
    /// Null until a cell or column insert creates it, and it may be shorter than the column count.
    /// The column collection inserts and removes entries here so that positions stay aligned with
    /// columns.
    /// </summary>
    internal List<XLCell> cells;

        public XLRow()
        {
        }

        object System.ICloneable.Clone()
        {
            return this.Clone();
        }

        /// <summary>
        /// Copies the cells through CloneForSheet on the current sheet, then detaches the row so
        /// that its Sheet and Book are null.
        /// </summary>
        public XLRow Clone()
        {
            XLRow row = this.CloneForSheet(this.sheet);
            row.sheet = null;
            return row;
        }

        /// <summary>
        /// Shallow copy of the row's own fields, shared style included, with a new cell list. Each
        /// cell is cloned for the target sheet and null slots are kept, so every cell stays at its
        /// column position.
        /// </summary>
        internal XLRow CloneForSheet(XLSheet sheet)
        {
            XLRow row = (XLRow)this.MemberwiseClone();
            row.sheet = sheet;
            if (this.cells != null)
            {
                row.cells = new List<XLCell>();
                foreach (XLCell item in this.cells)
                {
                    if (item == null)
                    {
                        row.cells.Add(null);
                    }
                    else
                    {
                        row.cells.Add(item.CloneForSheet(sheet));
                    }
                }
            }
            return row;
        }

        public bool Visible
        {
            get
            {
                return !this.Hidden;
            }
            set
            {
                // Showing a zero-height row clears the height-set flag, so Height reports -1
                // instead of 0.
                if (value && this.height == 0)
                    this.HeightSet = false;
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
        
        public int Height
        {
            get
            {
                // -1 means no explicit height.
                if (!this.HeightSet)
                    return -1;
                return (int)this.height;
            }
            set
            {
                // Only -1 clears the flag; any other negative value marks the height as set and
                // stores 0, so assigning -5 later reads back as 0. Values above 65535 are cut to
                // 16 bits.
                this.HeightSet = value != -1;
                this.height = (value < 0 ? (ushort)0 : (ushort)value);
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

        public bool IsCustomHeight
        {
            get
            {
                // True when the custom-height bit or the height-set bit is on, since the unsigned
                // height always passes the first test. The setter changes only the custom-height
                // bit, so the getter can still return true after false is assigned.
                return (int)this.height >= 0 && (this.CustomHeightFlag || this.HeightSet);
            }
            set
            {
                this.CustomHeightFlag = value;
            }
        }
        
        public bool IsSubtotal
        {
            get
            {
                return this.outlineLevel > 0;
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
        
        /// <summary>
        /// Counts list slots, null ones included, not cells that hold values.
        /// </summary>
        public int CellCount
        {
            get
            {
                if (this.cells == null)
                    return 0;
                return this.cells.Count;
            }
        }

        /// <summary>
        /// Returns null both for an empty slot and for a position past the end of the list. A
        /// negative index makes the List indexer throw.
        /// </summary>
        public XLCell GetCell(int colIndex)
        {
            if (this.cells == null || colIndex >= this.cells.Count)
                return null;
            return this.cells[colIndex];
        }

        /// <summary>
        /// Mirrors the custom-height option bit of a row record, which ReadRows sets and WriteRow
        /// combines with the height comparison.
        /// </summary>
        internal bool CustomHeightFlag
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
        /// Set by Height's setter, or by a row record whose height differs from the sheet default.
        /// </summary>
        internal bool HeightSet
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
