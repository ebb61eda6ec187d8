using System;
using System.Collections.Generic;
using System.Collections;

namespace C1.Excel
{
	/// <summary>
	/// Represents a collection of <see cref="XLCellRange"/> objects.
	/// </summary>
    /// <remarks>
    /// Unlike most collections, XLCellRangeCollections have a value 
    /// that changes as cells in different workbook sheets are selected.
    /// This value is the index of the currently selected <see cref="XLCellRange"/>, 
    /// returned by the <see cref="ActiveIndex"/> property.
    /// </remarks>
	public class XLCellRangeCollection : IEnumerable
	{
		#region object model

        /// <summary>
        /// Gets the number of cell ranges in the collection.
        /// </summary>
        public int Count { get { return _ranges.Count; } }

        /// <summary>
        /// Removes all elements from the collection.
        /// </summary>
        public void Clear()
        {
            _ranges.Clear();
        }

        /// <summary>
        /// Determines whether an element is in the collection.
        /// </summary>
        /// <param name="cr">Cell range to test.</param>
        /// <returns>True if <paramref name="cr"/> is in the collection.</returns>
        public bool Contains(XLCellRange cr)
        {
            return _ranges.Contains(cr);
        }

        /// <summary>
        /// Gets the <see cref="XLSheet"/> object the cell ranges refer to.
        /// </summary>
        public XLSheet Sheet
        {
            get { return _parent as XLSheet; }
        }

        /// <summary>
        /// Gets the <see cref="C1XLBook"/> object the cell ranges refer to.
        /// </summary>
        public C1XLBook Book
        {
            // Works for either owner type, and gives null when a sheet-owned collection's sheet
            // has no book.
            get { return _parent as C1XLBook ?? (_parent as XLSheet != null ? (_parent as XLSheet).Book : null); }
        }

        /// <summary>
        /// Searches for the specified <see cref="XLCellRange"/> and returns the zero-based index of the first occurrence within the entire collection. 
        /// </summary>
        /// <param name="cr">The cell range to search for.</param>
        /// <returns>The zero-based index of the first occurrence of <paramref name="cr"/> within the entire collection, if found; otherwise, –1.</returns>
        public int IndexOf(XLCellRange cr)
        {
            return _ranges.IndexOf(cr);
        }

        /// <summary>
        /// Removes the first occurrence of a specific cell range from the collection. 
        /// </summary>
        /// <param name="cr">The cell range to remove from the collection.</param>
        public void Remove(XLCellRange cr)
        {
            _ranges.Remove(cr);
        }

        /// <summary>
        /// Removes the cell range at the specified index of the collection. 
        /// </summary>
        /// <param name="index">The zero-based index of the cell range to remove.</param>
        public void RemoveAt(int index)
        {
            // Throws if index is outside 0 to Count - 1.
            _ranges.RemoveAt(index);
        }

        /// <summary>
        /// Inserts a cell range to the end of the collection.
        /// This operation causes all lower-indexed elements to be shifted up by one.
        /// </summary>
        /// <param name="cr">The cell range to insert.</param>
        /// <returns>The inserted cell range.</returns>
        public XLCellRange Add(XLCellRange cr)
        {
            // Goes through Insert, so empty ranges are rejected and merges are adjusted the same
            // way.
            return Insert(Count, cr);
        }

        /// <summary>
        /// Creates a cell range on the owner sheet and adds it to the end of the collection.
        /// </summary>
        /// <param name="rowIndex">The index of the first row in the range.</param>
        /// <param name="colIndex">The index of the first column in the range.</param>
        /// <param name="rowCount">The number of rows in the range.</param>
        /// <param name="colCount">The number of columns in the range.</param>
        /// <returns>The added cell range, or null if the range is empty.</returns>
        public XLCellRange Add(int rowIndex, int colIndex, int rowCount, int colCount)
        {
            // A zero or negative row or column count yields no range, and null is returned rather
            // than throwing.
            if (rowCount <= 0 || colCount <= 0)
            {
                return null;
            }
            // Row and column ends are inclusive, so rowIndex 2 with rowCount 3 gives rows 2 to 4.
            XLCellRange cr = new XLCellRange(rowIndex, rowIndex + rowCount - 1, colIndex, colIndex + colCount - 1);
            // The new range covers only the owning sheet, so SheetFrom and SheetTo both take that
            // sheet's position in the book.
            int sheetIndex = Book.Sheets.IndexOf(Sheet);
            cr.SheetFrom = cr.SheetTo = sheetIndex;
            cr.Book = Book;
            return Add(cr);
        }

        /// <summary>
        /// Gets the range object at a particular index within the collection.
        /// </summary>
        public XLCellRange this[int index]
        {
            get { return _ranges[index]; }
        }
        #endregion

        #region ** collection management
        /// <summary>
        /// Only the sheet constructor can set skipUpdate; book-owned collections always run the
        /// automatic updates.
        /// </summary>
        internal XLCellRangeCollection(XLSheet parent, bool skipUpdate = false)
        {
            _bypassUpdate = skipUpdate;
            _ranges = new List<XLCellRange>();
            _parent = parent;
        }

        internal XLCellRangeCollection(C1XLBook parent)
        {
            _ranges = new List<XLCellRange>();
            _parent = parent;
        }

        object _parent;	// the C1XLBook or the XLSheet that owns this XLCellRangeCollection
        List<XLCellRange> _ranges;	// the list of ranges in this XLCellRangeCollection
        int _index;		// the index of the active cell range
        bool _bypassUpdate = false; // do not do automatic updates for this collection (used for defined names)

        // IEnumerable members
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _ranges.GetEnumerator();
        }

        /// <summary>
        /// Gets or sets the index of the active cell range.
        /// </summary>
        public int ActiveIndex 
        { 
            // Clamped to the valid range when read. With _index 5 and Count 3 this gives 2, and an
            // empty collection gives 0.
            get { return Math.Max(0, Math.Min(_index, Count - 1)); }
            set
            {
                // The raw value is stored unclamped, so it can point past the end until more
                // ranges are added.
                if (_index != value)
                {
                    _index = value;
                }
            }
        }

        /// <summary>
        /// Inserts a cell range into the collection at the specified index. 
        /// </summary>
        /// <param name="index">The index of the collection at which the range should be inserted.</param>
        /// <param name="cr">The cell range to insert.</param>
        /// <returns>The inserted cell range.</returns>
        public XLCellRange Insert(int index, XLCellRange cr)
        {
            // Empty ranges are never stored, so Add and Insert can return null.
            if (cr.IsEmpty) return null;

            // hook up cell range, validate
            if (_parent is C1XLBook)
            {
                cr.Book = (C1XLBook)_parent;
            }
            else if (_parent is XLSheet)
            {
                // If the owning sheet has no book, the range keeps sheet index -1, which later
                // skips the corner-cell creation.
                int sheetIndex = -1;
                C1XLBook book = ((XLSheet)_parent).Book;
                if (book != null)
                {
                    cr.Book = book;
                    sheetIndex = book.Sheets.IndexOf((XLSheet)_parent);
                }
                cr.SheetTo = cr.SheetFrom = sheetIndex;
            }

            // A new merged range replaces the merges it overlaps. Those it fully contains are
            // dropped, and the rest are trimmed in place.
            if (Sheet != null && Sheet.MergedCells == this)
            {
                List<XLCellRange> rangesToRemove = new List<XLCellRange>();
                int lastIndex = Sheet.MergedCells.Count - 1;
                bool intersect = false;

                for (int i = lastIndex; i >= 0; i--)
                {
                    XLCellRange testRange = Sheet.MergedCells[i];
                    if (testRange.Intersects(cr))
                    {
                        intersect = true;
                        if (cr.Contains(testRange))
                        {
                            rangesToRemove.Add(testRange);
                        }
                        else
                        {
                            // Subtract changes the existing range object itself, so it stays in
                            // the list in its reduced form.
                            testRange.Subtract(cr);
                            
                            // A merge reduced to a single cell no longer merges anything, so it is
                            // removed.
                            if (testRange.ColumnCount <= 1 && testRange.RowCount <= 1)
                                rangesToRemove.Add(testRange);
                        }
                    }
                    else if (!intersect && testRange.RowFrom <= cr.RowTo)
                    {
                        // sheet is ordered by merged ranges, we can reduce number of iterations
                        intersect = true;
                    }
                    else if (intersect && lastIndex > 65535)
                    {
                        // The early exit applies only to collections with more than 65535 merges.
                        // Once overlap has been seen, the scan stops at a range ending more than
                        // 50 rows above the new one.
                        if (cr.RowFrom - testRange.RowTo > 50) 
							break;

                    }
                }

                foreach (var range in rangesToRemove)
                {
                    // Each removal before the insertion point shifts later items down, so index
                    // moves with them. With index 3 and a removal at 1, index becomes 2, and Add
                    // still appends at the end.
                    if (_ranges.IndexOf(range) < index)
                        index--;
                    _ranges.Remove(range);
                }
            }

            // The corner cell is not created for ranges spanning every row or every column, or for
            // collections built with skipUpdate.
            if (_bypassUpdate == false &&  cr.Book != null && cr.SheetFrom >= 0 && cr.SheetTo >= 0 && cr.RowCount != Book.MaxRows && cr.ColumnCount != Book.MaxColumns)
            {
                for (int i = cr.SheetFrom; i <= cr.SheetTo; i++)
                {
                    _ = Book.Sheets[i][cr.RowTo, cr.ColumnTo]; // create a cell at the lower right corner so the range won't go away on the next iteration
                }
            }
            // List.Insert throws if index is negative or greater than Count.
            _ranges.Insert(index, cr);

            // done
            return cr;
        }

        // clone and adjust for a sheet
        internal XLCellRangeCollection CopyForSheet(XLSheet sheet)
        {
            // Ranges go straight into the new list and skip Insert, so no merge trimming or cell
            // creation runs. The copy keeps the bypass flag.
            XLCellRangeCollection copy = new XLCellRangeCollection(sheet, _bypassUpdate);
            foreach (XLCellRange cr in this)
            {
                copy._ranges.Add(cr.CloneForBook(sheet.Book));
            }

            return copy;
        }
        #endregion
	}
}
