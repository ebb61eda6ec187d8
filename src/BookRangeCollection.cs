/// <summary>
/// Gathers the formula codecs of a workbook's cells and keeps their references in step when rows,
/// columns or sheets are inserted. CollectCellsExcept rebuilds the list from the sheets. InsertRows
/// and InsertColumns call it first, then shift tokens and shared-formula positions for codecs on
/// the affected sheet. NotifySheetChanged works on whatever the list already holds. Every codec
/// these three methods touch is then marked Fixed and invalidated.
/// </summary>
internal class BookRangeCollection : System.Collections.ObjectModel.Collection<FormulaCodec>
{
    /// <summary>
    /// Owning workbook whose Sheets are scanned; set once at construction.
    /// </summary>
    internal C1.Excel.C1XLBook workbook;

    internal BookRangeCollection(C1.Excel.C1XLBook book)
    {
        this.workbook = book;
    }

    public C1.Excel.C1XLBook Book
    {
        get
        {
            return this.workbook;
        }
    }

    /// <summary>
    /// Clears the list, then adds the FormulaData of each non-null cell on every sheet other than
    /// excluded, compared by reference; passing null includes all sheets. A codec with no sheet is
    /// given the sheet it was found on, so later per-sheet filters can match it.
    /// </summary>
    internal void CollectCellsExcept(C1.Excel.XLSheet excluded)
    {
        this.Clear();
        for (var sheetIndex = 0; sheetIndex < this.workbook.Sheets.Count; sheetIndex++)
        {
            var sheet = this.workbook.Sheets[sheetIndex];
            if (((object)sheet != (object)excluded))
            {
                for (var rowIndex = 0; rowIndex < sheet.Rows.Count; rowIndex++)
                {
                    var row = sheet.Rows[rowIndex];
                    if (row != null)
                    {
                        var cellCount = (row.cells != null) ? row.cells.Count : 0;
                        if (cellCount != 0)
                        {
                            for (var cellIndex = 0; cellIndex < cellCount; cellIndex++)
                            {
                                var cell = row.cells[cellIndex];
                                if (cell != null && cell.FormulaData != null)
                                {
                                    if (cell.FormulaData.Sheet == null)
                                    {
                                        cell.FormulaData.Sheet = sheet;
                                    }
                                    this.Add(cell.FormulaData);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does not recollect, so it relies on an earlier CollectCellsExcept. Each codec's plain and
    /// shared tokens are told of the sheet change with delta, then the codec is marked Fixed and
    /// invalidated.
    /// </summary>
    internal void NotifySheetChanged(C1.Excel.XLSheet sheet, int delta)
    {
        if (this.workbook.Sheets.IndexOf(sheet) >= this.workbook.Sheets.Count)
        {
            return;
        }

        for (var i = 0; i < this.Count; i++)
        {
            foreach (var token in this[i].Tokens)
            {
                token.OnSheetInserted(sheet, delta);
            }

            foreach (var token in this[i].SharedTokens)
            {
                token.OnSheetInserted(sheet, delta);
            }

            this[i].Flags |= CellFlags.Fixed;
            this[i].Invalidate();
        }
    }

    internal void InsertRows(C1.Excel.XLSheet sheet, int index, int count)
    {
        // Recollecting comes before the range check, so the list is refreshed even when the
        // insertion point lies past the last row and nothing is shifted.
        this.CollectCellsExcept(null);
        if (index >= sheet.Rows.Count)
        {
            return;
        }

        for (var i = 0; i < this.Count; i++)
        {
            // Only codecs on the sheet being changed, or with no sheet, are adjusted.
            if ((this[i].Sheet == null || ((object)sheet == (object)this[i].Sheet)))
            {
                foreach (var token in this[i].Tokens)
                {
                    token.OnRowsInserted(sheet, index, count);
                }

                foreach (var token in this[i].SharedTokens)
                {
                    token.OnRowsInserted(sheet, index, count);
                }

                if (this[i].IsShared)
                {
                    if (this[i].IsFill)
                    {
                        // Fill ranges at or after the insertion row move down by count. With index
                        // 3 and count 2, a range at row 3 becomes row 5, while one at row 2 stays.
                        foreach (var reference in this[i].Shared.Ranges)
                        {
                            if (index <= reference.Row)
                            {
                                reference.Row += count;
                            }
                        }
                    }

                    // The shared formula's source row shifts by the same rule, so it stays aligned
                    // with its ranges.
                    if (index <= this[i].SourceRow)
                    {
                        this[i].SourceRow += count;
                    }
                }

                this[i].Flags |= CellFlags.Fixed;
                this[i].Invalidate();
            }
        }
    }

    internal void InsertColumns(C1.Excel.XLSheet sheet, int index, int count)
    {
        // Same order as InsertRows: refresh first, then return if index is not below the current
        // column count.
        this.CollectCellsExcept(null);
        if (index >= sheet.Columns.Count)
        {
            return;
        }

        for (var i = 0; i < this.Count; i++)
        {
            if ((this[i].Sheet == null || ((object)sheet == (object)this[i].Sheet)))
            {
                foreach (var token in this[i].Tokens)
                {
                    token.OnColumnsInserted(sheet, index, count);
                }

                foreach (var token in this[i].SharedTokens)
                {
                    token.OnColumnsInserted(sheet, index, count);
                }

                if (this[i].IsShared)
                {
                    if (this[i].IsFill)
                    {
                        // Ranges at or right of the insertion column move right by count. With
                        // index 1 and count 4, column 1 becomes 5 and column 0 stays.
                        foreach (var reference in this[i].Shared.Ranges)
                        {
                            if (index <= reference.Column)
                            {
                                reference.Column += count;
                            }
                        }
                    }

                    // The source column follows the same rule as the ranges.
                    if (index <= this[i].SourceCol)
                    {
                        this[i].SourceCol += count;
                    }
                }

                this[i].Flags |= CellFlags.Fixed;
                this[i].Invalidate();
            }
        }
    }
}
