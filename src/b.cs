internal class BookRangeCollection : System.Collections.ObjectModel.Collection<FormulaCodec>
{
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
                                    this.Add(cell.FormulaData);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    internal void NotifySheetChanged(C1.Excel.XLSheet sheet, int index)
    {
        if (this.workbook.Sheets.IndexOf(sheet) >= this.workbook.Sheets.Count)
        {
            return;
        }

        for (var i = 0; i < this.Count; i++)
        {
            foreach (var token in this[i].ac)
            {
                token.OnSheetInserted(sheet, index);
            }

            foreach (var token in this[i].ad)
            {
                token.OnSheetInserted(sheet, index);
            }

            this[i].i_ |= CellFlags.a;
            this[i].g_ = null;
        }
    }

    internal void InsertRows(C1.Excel.XLSheet sheet, int index, int count)
    {
        if (index >= sheet.Rows.Count)
        {
            return;
        }

        for (var i = 0; i < this.Count; i++)
        {
            if ((this[i].aa == null || ((object)sheet == (object)this[i].aa)))
            {
                foreach (var token in this[i].ac)
                {
                    token.OnRowsInserted(sheet, index, count);
                }

                foreach (var token in this[i].ad)
                {
                    token.OnRowsInserted(sheet, index, count);
                }

                if (this[i].k_)
                {
                    if (this[i].y)
                    {
                        foreach (var reference in this[i].ae.c)
                        {
                            if (index <= reference.Row)
                            {
                                reference.Row += count;
                            }
                        }
                    }

                    if (index <= this[i].ah)
                    {
                        this[i].ah += count;
                    }
                }

                this[i].i_ |= CellFlags.a;
                this[i].g_ = null;
            }
        }
    }

    internal void InsertColumns(C1.Excel.XLSheet sheet, int index, int count)
    {
        if (index >= sheet.Columns.Count)
        {
            return;
        }

        for (var i = 0; i < this.Count; i++)
        {
            if ((this[i].aa == null || ((object)sheet == (object)this[i].aa)))
            {
                foreach (var token in this[i].ac)
                {
                    token.OnColumnsInserted(sheet, index, count);
                }

                foreach (var token in this[i].ad)
                {
                    token.OnColumnsInserted(sheet, index, count);
                }

                if (this[i].k_)
                {
                    if (this[i].y)
                    {
                        foreach (var reference in this[i].ae.c)
                        {
                            if (index <= reference.Column)
                            {
                                reference.Column += count;
                            }
                        }
                    }

                    if (index <= this[i].ai)
                    {
                        this[i].ai += count;
                    }
                }

                this[i].i_ |= CellFlags.a;
                this[i].g_ = null;
            }
        }
    }
}
