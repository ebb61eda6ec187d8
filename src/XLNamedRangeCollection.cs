namespace C1.Excel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a collection of defined names given to cell ranges
    /// in a <see cref="C1XLBook"/> object.
    /// </summary>
    public class XLNamedRangeCollection : IEnumerable
    {
        internal C1XLBook OwnerBook;
        private List<XLNamedRange> _namedRanges;


        #region ** object model

        internal XLNamedRangeCollection(C1XLBook book)
        {
            _namedRanges = new List<XLNamedRange>();
            OwnerBook = book;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _namedRanges.GetEnumerator();
        }

        /// <summary>
        /// Gets the number of <see cref="XLNamedRange"/> objects in the collection.
        /// </summary>
        public int Count
        {
            get { return _namedRanges.Count; }
        }

        /// <summary>
        /// Gets the <see cref="C1XLBook"/> that the collection belongs to.
        /// </summary>
        public C1XLBook Book
        {
            get { return OwnerBook; }
        }

        /// <summary>
        /// Removes all <see cref="XLNamedRange"/> objects from the collection.
        /// </summary>
        public void Clear()
        {
            // Formulas are detached while the names are still in the list. On an empty collection
            // the span is 0 to -1, which RemoveRangeFormulas treats as nothing to do.
            RemoveRangeFormulas(0, _namedRanges.Count - 1);
            _namedRanges.Clear();
        }

        /// <summary>
        /// Indicates whether an <see cref="XLNamedRange"/> object is a member of the collection.
        /// </summary>
        /// <param name="namedRange">The <see cref="XLNamedRange"/> object to search for.</param>
        /// <returns>True if the specified object is a member of the collection.</returns>
        public bool Contains(XLNamedRange namedRange)
        {
            return _namedRanges.Contains(namedRange);
        }

        /// <summary>
        ///  Indicates whether an <see cref="XLNamedRange"/> object is a member of the collection.
        /// </summary>
        /// <param name="name">The <see cref="XLNamedRange.Name"/> of the object to be searched for in the collection.</param>
        /// <returns>True if the object which name was passed in is a member of the collection.</returns>
        public bool Contains(string name)
        {
            return IndexOf(name) != -1;
        }

        /// <summary>
        /// Returns the zero-based index of the specified <see cref="XLNamedRange"/> object.
        /// </summary>
        /// <param name="nr">The <see cref="XLNamedRange"/> to locate in the collection.</param>
        public int IndexOf(XLNamedRange nr)
        {
            return _namedRanges.IndexOf(nr);
        }

        /// <summary>
        /// Returns the zero-based index of the object specified by name.
        /// </summary>
        /// <param name="name">The <see cref="XLNamedRange.Name"/> of the object to be searched for in the collection.</param>
        public int IndexOf(string name)
        {
            for (int i = 0; i < _namedRanges.Count; i++)
            {
                // The match ignores case through ToUpper, which uses the current culture. A null
                // name, or a stored name that is null, throws NullReferenceException.
                if (_namedRanges[i].Name.ToUpper().Equals(name.ToUpper()))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Removes the specified <see cref="XLNamedRange"/> object from the collection.
        /// </summary>
        /// <param name="nr">The <see cref="XLNamedRange"/> object to remove from the collection.</param>
        /// <returns>True if the object was removed from the collection; otherwise, false.</returns>
        public bool Remove(XLNamedRange nr)
        {
            int index = _namedRanges.IndexOf(nr);
            if (index != -1)
            {
                RemoveAt(index);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the object with the specified <see cref="XLNamedRange.Name"/> from the collection.
        /// </summary>
        /// <param name="name">The <see cref="XLNamedRange.Name"/> to search for and remove from the collection.</param>
        public void Remove(string name)
        {
            int index = IndexOf(name);
            if (index < 0)
            {
                // Unlike Remove(XLNamedRange), which returns false, a missing name is an error
                // here.
                throw new IndexOutOfRangeException(string.Format("Named range '{0}' not found.", name));
            }
            else
            {
                RemoveAt(index);
            }
        }

        /// <summary>
        /// Removes the object at the specified index from the collection.
        /// </summary>
        /// <param name="index">The index of the object to remove.</param>
        public void RemoveAt(int index)
        {
            // Formulas are fixed first. RemoveRangeFormulas checks the index against the current
            // list and renumbers references to later names, which only lines up before the list
            // shrinks.
            RemoveRangeFormulas(index, index);
            _namedRanges.RemoveAt(index);
        }

        /// <summary>
        /// Adds an <see cref="XLNamedRange"/> object to the end of the collection.
        /// </summary>
        /// <param name="namedRange">An <see cref="XLNamedRange"/> object to add to the collection.</param>
        /// <returns>A reference to the added object.</returns>
        public XLNamedRange Add(XLNamedRange namedRange)
        {
            // Goes through Insert so the empty and duplicate checks apply to every add.
            return this.Insert(this.Count, namedRange);
        }

        /// <summary>
        /// Adds an <see cref="XLNamedRange"/> object that represents the specified cell range to the end of the collection.
        /// </summary>
        /// <param name="name">A name to be given to the specified cell range.</param>
        /// <param name="cellRange">An <see cref="XLCellRange"/> object which will be named by the specified name.</param>
        /// <returns>A reference to the added object.</returns>
        public XLNamedRange Add(string name, XLCellRange cellRange)
        {
            return Add(name, new XLCellRange[] { cellRange });
        }

        /// <summary>
        /// Adds an <see cref="XLNamedRange"/> object that represents the specified cell ranges to the end of the collection.
        /// </summary>
        /// <param name="name">A name to be given to the specified cell range.</param>
        /// <param name="cellRanges">An array of <see cref="XLCellRange"/> objects which will be named by the specified name.</param>
        /// <returns>A reference to the added object.</returns>
        public XLNamedRange Add(string name, XLCellRange[] cellRanges)
        {
            // Bad input gives null rather than an exception. Ranges are checked and prepared in
            // the same pass. If a later range is null or empty, the earlier ones keep the Book and
            // sheet span already set on them, although nothing is added.
            if (string.IsNullOrEmpty(name) || cellRanges == null || cellRanges.Length == 0)
            {
                return null;
            }
            foreach (var cellRange in cellRanges)
            {
                if (cellRange == null || (cellRange.IsEmpty && !cellRange.IsDefault))
                {
                    return null;
                }
                cellRange.Book = OwnerBook;
                // A range with no sheet (SheetFrom -1) is widened to every sheet in the book. With
                // three sheets it becomes sheets 0 to 2. The caller's range objects are changed in
                // place.
                if (OwnerBook != null && cellRange.SheetFrom == -1 && !cellRange.IsDefault)
                {
                    cellRange.SheetFrom = 0;
                    cellRange.SheetTo = OwnerBook.Sheets.Count - 1;
                }
            }
            return Add(new XLNamedRange(OwnerBook, name, cellRanges));
        }

        internal XLNamedRange AddFromStack(string name, Stack<ParsedToken> stack)
        {
            if (string.IsNullOrEmpty(name) || stack == null || stack.Count == 0)
            {
                return null;
            }
            return Add(new XLNamedRange(OwnerBook, name, stack));
        }

        /// <summary>
        /// Adds an <see cref="XLNamedRange"/> object that represents one cell to the end of the collection.
        /// </summary>
        /// <param name="name">A name to be given to the specified cell.</param>
        /// <param name="sheet">The <see cref="XLSheet"/> which contains the specified cell.</param>
        /// <param name="rowIndex">Row index of the cell.</param>
        /// <param name="colIndex">Column index of the cell.</param>
        public XLNamedRange Add(string name, XLSheet sheet, int rowIndex, int colIndex)
        {
            return Add(name, new XLCellRange(sheet, rowIndex, rowIndex, colIndex, colIndex, 0, 0, 0, 0));
        }

        /// <summary>
        /// Adds an <see cref="XLNamedRange"/> object that represents one 3-D cell to the end of the collection.
        /// </summary>
        /// <param name="name">The name to be given to the specified cell.</param>
        /// <param name="firstSheetIndex">The index of the first <see cref="XLSheet"/> that contains the specified cell.</param>
        /// <param name="lastSheetIndex">The index of the last <see cref="XLSheet"/> that contains the specified cell.</param>
        /// <param name="rowIndex">The row index of the cell.</param>
        /// <param name="colIndex">The column index of the cell.</param>
        public XLNamedRange Add(string name, int firstSheetIndex, int lastSheetIndex, int rowIndex, int colIndex)
        {
            return Add(name, new XLCellRange(firstSheetIndex, lastSheetIndex, rowIndex, rowIndex, colIndex, colIndex, 0, 0, 0, 0));
        }

        /// <summary>
        /// Adds an <see cref="XLNamedRange"/> object that represents one cell range to the end of the collection.
        /// </summary>
        /// <param name="name">The name to be given to the specified cell range.</param>
        /// <param name="sheet">The <see cref="XLSheet"/> containing the specified cell range.</param>
        /// <param name="rowIndex">The first row index of the range.</param>
        /// <param name="colIndex">The first column index of the range.</param>
        /// <param name="rowCount">The count of rows in the range.</param>
        /// <param name="colCount">The count of columns in the range.</param>
        public XLNamedRange Add(string name, XLSheet sheet, int rowIndex, int colIndex, int rowCount, int colCount)
        {
            // Counts become inclusive last indices: rowIndex 2 with rowCount 3 covers rows 2 to 4.
            // A count of 0 gives a last index one before the first.
            return Add(name, new XLCellRange(sheet, rowIndex, rowIndex + rowCount - 1, colIndex, colIndex + colCount - 1, 0, 0, 0, 0));
        }

        /// <summary>
        /// Inserts an <see cref="XLNamedRange"/> object into the collection at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which <paramref name="namedRange"/> should be inserted.</param>
        /// <param name="namedRange">An <see cref="XLNamedRange"/> object to be inserted in the collection.</param>
        /// <returns>A reference to the object inserted in the collection.</returns>
        public XLNamedRange Insert(int index, XLNamedRange namedRange)
        {
            // An empty name is dropped with a null return unless it is built-in, name-only or
            // hidden. A duplicate throws instead.
            if (namedRange.IsEmpty)
            {
                if (!namedRange.IsBuiltInName && !namedRange.IsNameOnly && !namedRange.IsHiddenName)
                {
                    return null;
                }
            }
            if (IsDuplicate(namedRange))
            {
                throw new ArgumentException(ExceptionMessages.NamedRangeAlreadyInBook);
            }
            // The name is bound to this collection's book, whatever book it was created with.
            namedRange.owningBook = OwnerBook;
            _namedRanges.Insert(index, namedRange);
            return namedRange;
        }

        /// <summary>
        /// Gets an <see cref="XLNamedRange"/> object from the collection by its index.
        /// </summary>
        /// <param name="index">The index of the object in the collection.</param>
        public XLNamedRange this[int index]
        {
            get
            {
                // An out-of-range index yields null instead of throwing, as the string indexer
                // does for an unknown name.
                if (index >= 0 && index < this.Count)
                {
                    return _namedRanges[index];
                }
                return null;
            }
        }

        /// <summary>
        /// Gets an <see cref="XLNamedRange"/> object from the collection by its name.
        /// </summary>
        /// <param name="name">The name of the object in the collection.</param>
        public XLNamedRange this[string name]
        {
            get
            {
                int index = IndexOf(name);
                if (index != -1)
                {
                    return _namedRanges[index];
                }
                return null;
            }
        }

        #endregion

        internal bool IsDuplicate(XLNamedRange nr)
        {
            // Only names that are not built in and are scoped to a sheet (sheetIndexValue >= 0)
            // are checked. A clash needs the same name, ignoring case, on the same sheet index.
            // Built-in names and names with a negative sheet index are never reported, and the
            // same name on two different sheets is allowed.
            if (!nr.IsBuiltInName)
            {
                if (nr.sheetIndexValue >= 0)
                {
                    for (int index = 0; index < _namedRanges.Count; index++)
                    {
                        XLNamedRange prev = _namedRanges[index];
                        if (!prev.Name.ToUpper().Equals(nr.Name.ToUpper()))
                        {
                            continue;
                        }
                        if (prev.sheetIndexValue >= 0 && nr.sheetIndexValue >= 0)
                        {
                            if (prev.sheetIndexValue == nr.sheetIndexValue)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        internal XLNamedRangeCollection CloneFor(C1XLBook outer_book)
        {
            var outer_nrc = new XLNamedRangeCollection(outer_book);

            foreach (XLNamedRange nr in this)
            {
                // Adds straight to the list, bypassing Insert, so order is kept and no empty or
                // duplicate checks run on the clones.
                outer_nrc._namedRanges.Add(nr.CloneToBook(outer_book));
            }

            return outer_nrc;
        }

        internal void RemoveInvalid()
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i] == null || !this[i].IsValid)
                {
                    RemoveAt(i);
                    // Step back so the item that moved into slot i after the removal is examined
                    // too.
                    i--;
                }
            }
        }

        // RemoveRangeFormulas() must be called before the named range is removed
        private void RemoveRangeFormulas(int from, int to)
        {
            // Nothing to do without a book, or when from..to is empty or outside the list.
            if (OwnerBook == null || from > to || from < 0 || to >= _namedRanges.Count)
            {
                return;
            }

            // Formula cells are only inspected when the book keeps formulas. Otherwise removing a
            // name leaves every cell untouched.
            if (OwnerBook.KeepFormulas)
            {
                foreach (XLSheet sheet in OwnerBook.Sheets)
                {
                    // Holds the fill formulas dropped so far on this sheet. Cells are scanned row
                    // by row, so a shared cell is cleared only if its fill was dropped earlier in
                    // that scan.
                    SheetRangeCollection sharedFormulas = new SheetRangeCollection(sheet);
                    for (int i = 0; i < sheet.Rows.Count; i++)
                    {
                        XLRow row = sheet.Rows[i];
                        if (row.cells != null)
                        {
                            for (int j = 0; j < row.cells.Count; j++)
                            {
                                XLCell cell = row.cells[j];
                                if (cell != null && cell.FormulaData != null)
                                {
                                    if (cell.FormulaData.IsShared)
                                    {
                                        foreach (FormulaCodec sharedFormula in sharedFormulas)
                                        {
                                            if (cell.FormulaData.UsesDefinition(sharedFormula))
                                            {
                                                cell.FormulaData = null;
                                                break;
                                            }
                                        }
                                    }
                                    if (cell.FormulaData != null)
                                    {
                                        bool isFill = cell.FormulaData.IsFill;
                                        // Fill formulas are searched through their shared tokens,
                                        // others through their own tokens.
                                        foreach (ParsedToken p in isFill ? cell.FormulaData.SharedTokens : cell.FormulaData.Tokens)
                                        {
                                            if (p is NameToken)
                                            {
                                                // Name tokens are 1-based, so subtract 1 to get the
                                                // position in this list.
                                                int index = ((NameToken)p).Index - 1;
                                                // A formula naming a removed entry loses its whole
                                                // formula. References past the removed span move
                                                // down by its size. Removing positions 2 to 3 turns
                                                // token index 7 (position 6) into 5 (position 4).
                                                if (from <= index  && to >= index )
                                                {
                                                    if (isFill)
                                                    {
                                                        sharedFormulas.Add(cell.FormulaData);
                                                    }
                                                    cell.FormulaData = null;
                                                    // FormulaData is now null, so the token loop has to
                                                    // stop here.
                                                    break;
                                                }
                                                else if (index > to)
                                                {
                                                    ((NameToken)p).Index -= (to - from + 1);
                                                    cell.FormulaData.Invalidate();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        internal void ResetSheetCaches(XLSheet newSheet, int prevSheetIndex)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].Book.Sheets.Contains(newSheet))
                {
                    // Only the cached rawData is cleared; the cell ranges themselves are left as
                    // they are.
                    this[i].rawData = null;
                }
            }
        }

        internal void AfterInsertRow(XLSheet sheet, int index, int count)
        {
            for (int i = 0; i < this.Count; i++)
            {
                // Ranges are shifted first and rawData cleared after, so no cached form keeps the
                // old row positions.
                if (this[i].Book.Sheets.Contains(sheet))
                {
                    foreach (XLCellRange cr in this[i].CellRanges)
                    {
                        cr.AdjustRows(sheet, index, count);
                    }
                    this[i].rawData = null;
                }
            }
        }

        internal void AfterInsertColumn(XLSheet sheet, int index, int count)
        {
            for (int i = 0; i < this.Count; i++)
            {
                // Same order as for rows: adjust the ranges, then drop the cached rawData.
                if (this[i].Book.Sheets.Contains(sheet))
                {
                    foreach (XLCellRange cr in this[i].CellRanges)
                    {
                        cr.AdjustColumns(sheet, index, count);
                    }
                    this[i].rawData = null;
                }
            }
        }
    }
}
