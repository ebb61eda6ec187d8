using System;
using System.Collections;
using System.Collections.Generic;

namespace C1.Excel
{
  public class XLColumnCollection : IEnumerable
  {
    #region Private Fields

    private XLSheet sheet;
    private List<XLColumn> columns;
    private ushort frozen;

    #endregion Private Fields

    #region Constructor

    internal XLColumnCollection(XLSheet sheet)
    {
      this.sheet = sheet;
      columns = new List<XLColumn>();
    }

    #endregion Constructor

    #region Public Properties
    /// <summary>
    /// Returns column collection enumerator.
    /// </summary>
    /// <returns>The instance of IEnumerator.</returns>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable)columns).GetEnumerator();
    }

    /// <summary>
    /// Gets column count.
    /// </summary>
    public int Count
    {
      get
      {
        return columns.Count;
      }
    }

    /// <summary>
    /// Gets the book.
    /// </summary>
    public C1XLBook Book
    {
      get
      {
        return sheet.Book;
      }
    }

    /// <summary>
    /// Gets the sheet.
    /// </summary>
    public XLSheet Sheet
    {
      get
      {
        return sheet;
      }
    }

    #endregion Public Properties

    #region Methods

    /// <summary>
    /// Clears collection.
    /// </summary>
    public void Clear()
    {
      foreach (XLRow item in sheet.Rows)
        item.cells = null;
      columns.Clear();
      this.frozen = 0;
    }

    /// <summary>
    /// Adds one column to the collection.
    /// </summary>
    /// <returns>Added column.</returns>
    public XLColumn Add()
    {
      return Insert(Count);
    }

    /// <summary>
    /// Adds one column to the collection.
    /// </summary>
    /// <param name="col">Column to add</param>
    /// <returns>Added column.</returns>
    public XLColumn Add(XLColumn col)
    {
      return Insert(Count, col);
    }

    /// <summary>
    /// Inserts one column.
    /// </summary>
    /// <param name="index">Zero-based index of the inserting column.</param>
    /// <returns>Inserted column.</returns>
    public XLColumn Insert(int index)
    {
      return Insert(index, new XLColumn());
    }

    /// <summary>
    /// Reutrns true if a column contains in the collection.
    /// </summary>
    /// <param name="col">Checked column</param>
    /// <returns>True if a column contains in the collection, false otherwise.</returns>
    public bool Contains(XLColumn col)
    {
      return columns.Contains(col);
    }

    /// <summary>
    /// Returns zero-based index of the column.
    /// </summary>
    /// <param name="col">Checked column.</param>
    /// <returns>Zero-based index of the column in case column contains in the collection, -1 otherwise.</returns>
    public int IndexOf(XLColumn col)
    {
      return columns.IndexOf(col);
    }

    /// <summary>
    /// Removes the column at the specified index.
    /// </summary>
    /// <param name="index">Zero-based index of the removing column.</param>
    /// <returns>Removed column.</returns>
    public XLColumn RemoveAt(int index)
    {
      if (index < 0 || index >= Count)
      {
        columns.RemoveAt(index);
      }
      return Remove(this[index]);
    }

    /// <summary>
    /// Inserts a column at specified index.
    /// </summary>
    /// <param name="index">Zero-based index of specified index.</param>
    /// <param name="col">Inserting column object.</param>
    /// <returns>Inserted column.</returns>
    public XLColumn Insert(int index, XLColumn col)
    {
      return Insert(index, col, null);
    }

    /// <summary>
    /// Inserts a column at specified index.
    /// </summary>
    /// <param name="index">Zero-based index of specified index.</param>
    /// <param name="col">Inserting column object.</param>
    /// <param name="cells">Cells content.</param>
    /// <returns>Inserted column.</returns>
    public XLColumn Insert(int index, XLColumn col, XLCell[] cells)
    {
      C1XLBook book = this.Book;
      int num = book != null ? book.MaxColumns : 256;
      if (this.Count >= num)
      {
        throw new ArgumentException(string.Format(ExceptionMessages.MaxColumnsExceeded, num));
      }
      if (col.sheet != null && col.sheet.Columns.Contains(col))
      {
        throw new ArgumentException(ExceptionMessages.ColumnBelongsToOtherSheet);
      }
      if (book != null && !book.loadingFlag)
      {
        // Defined names
        book.NamedRanges.AfterInsertColumn(sheet, index, 1);
        // Merged cells.
        foreach (XLCellRange cellRange in sheet.MergedCells)
        {
          cellRange.AdjustColumns(sheet, index, 1);
        }
        // Formulas.
        book.formulaCache.InsertColumns(sheet, index, 1);
        // Conditional formattings.
        sheet.ConditionalFormattings.OnColumnsInserted(sheet, index, 1);
      }
      int num1 = cells == null ? 0 : cells.Length;
      for (int index1 = 0; index1 < Math.Max(num1, sheet.Rows.Count); ++index1)
      {
        XLCell cell = null;
        if (index1 < num1 && cells[index1] != null)
          cell = cells[index1].Clone();
        XLRow row = sheet.Rows[index1];
        if (row.cells == null) row.cells = new List<XLCell>();
        while (row.cells.Count <= index)
          row.cells.Add(null);
        row.cells.Insert(index, cell);
      }
      col.sheet = sheet;
      columns.Insert(index, col);
      return col;
    }

    /// <summary>
    /// Removes the specified column.
    /// </summary>
    /// <param name="col">Removing column object.</param>
    /// <returns>Removed column.</returns>
    public XLColumn Remove(XLColumn col)
    {
      C1XLBook book = this.Book;
      int index = this.IndexOf(col);
      if (book != null)
      {
        // Defined names.
        book.NamedRanges.AfterInsertColumn(sheet, index + 1, -1);
      }
      // Merged cells.
      List<XLCellRange> changedMergedCells = new List<XLCellRange>();
      foreach (XLCellRange item_0 in sheet.MergedCells)
      {
        if (item_0.SheetCount == 1 && item_0.ColumnFrom == index && item_0.ColumnTo == index)
          changedMergedCells.Add(item_0);
        else
          item_0.AdjustColumns(sheet, index + 1, -1);
      }
      foreach (XLCellRange range in changedMergedCells)
        sheet.MergedCells.Remove(range);
      if (book != null)
      {
        // Formulas.
        book.formulaCache.InsertColumns(sheet, index + 1, -1);
        // CF.
        sheet.ConditionalFormattings.OnColumnsInserted(sheet, index + 1, -1);
      }
      foreach (XLRow xlRow in sheet.Rows)
      {
        List<XLCell> cells = xlRow.cells;
        if (cells != null && index < cells.Count)
          cells.RemoveAt(index);
      }
      columns.Remove(col);

      return col;
    }

    /// <summary>
    /// Gets the colum at the specified index.
    /// </summary>
    /// <param name="index">Zero-based index.</param>
    /// <returns>XLColumn object.</returns>
    public XLColumn this[int index]
    {
      get
      {
        // growing the collection inserts nothing: nothing to the right moves
        bool loading = Book != null && Book.loadingFlag;
        if (Book != null) Book.loadingFlag = true;
        while (this.Count <= index)
          this.Add();
        if (Book != null) Book.loadingFlag = loading;
        return columns[index];
      }
    }

    /// <summary>
    /// Gets and sets number of fixed columns (aka "freeze pane" or "split view" feature).
    /// </summary>
    public int Frozen
    {
      get
      {
        return frozen;
      }
      set
      {
        frozen = (ushort)Math.Max(0, value);
      }
    }

    #endregion Methods

    #region Internal Methods

    internal XLColumnCollection CloneForSheet(XLSheet sheet)
    {
      var result = new XLColumnCollection(sheet);
      result.Frozen = Frozen;
      for (var i = 0; i < Count; i++)
      {
        var clone = this[i].Clone();
        clone.sheet = sheet;
        result.columns.Add(clone);
      }
      return result;
    }

    internal void ReadColumns(BiffReader reader)
    {
      int first = reader.ReadUInt16();
      int last = reader.ReadUInt16();
      var width = reader.ReadUInt16();
      int idx = reader.ReadIndex();
      var num = reader.ReadUInt16();
      if (last > 255) last = 255;
      if (last == 255 && first < 100 && (num == 0 && idx == 15)) return;
      XLStyle style = null;
      if (idx >= 0 && idx < this.sheet.Book.styleTable.Count)
        style = this.sheet.Book.styleTable[idx];
      for (var i = first; i <= last; i++)
      {
        var column = sheet.Columns[i];
        column.width = width;
        column.WidthSet = (int)width != sheet.DefaultColumnWidthValue;
        column.CustomWidth = (num & 2) != 0;
        column.Hidden = (num & 1) != 0;
        column.Collapsed = (num & 4096) != 0;
        column.outlineLevel = (ushort)((num & 3840) >> 8);
        column.Style = style;
      }
    }

    internal void WriteColumns(BiffWriter writer)
    {
      for (int index = 0; index < Count; index++)
      {
        var col = this[index];
        if (col.Width < 0 && col.Visible && col.Style == null && col.OutlineLevel == 0) continue;
        int val = col.Width < 0 ? (int)this.sheet.DefaultColumnWidthValue : (int)col.width;
        if (!col.CustomWidth) col.CustomWidth = ((int)val != (int)this.sheet.DefaultColumnWidthValue);
        if ((int)val >= (int)ushort.MaxValue)
          val = (int)(ushort.MaxValue - 2);
        var num = 0;
        if (col.Hidden)
          num |= 1;
        if (col.CustomWidth)
          num |= 2;
        if (col.Collapsed)
          num |= 4096;
        if (col.outlineLevel > 0)
          num |= (int)col.outlineLevel << 8;
        var xfText = this.sheet.Book.AddStyle(col.Style);
        writer.BeginRecord(WorksheetFunction.ColInfo);
        writer.WriteUInt16((ushort)index);
        writer.WriteUInt16((ushort)index);
        writer.WriteUInt16((ushort)val);
        writer.WriteUInt16((ushort)xfText);
        writer.WriteUInt16((ushort)num);
        writer.WriteUInt16((ushort)0);
        writer.EndRecord();
      }
    }

    #endregion Private Methods
  }
}
