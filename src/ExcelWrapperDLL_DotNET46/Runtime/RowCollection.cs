using System;
using System.Collections;
using System.Collections.Generic;

namespace C1.Excel
{
  public class XLRowCollection : IEnumerable
  {
    #region Private Fields

    private XLSheet sheet;
    private List<XLRow> rows;
    private int frozen;

    #endregion Private Fields

    #region Constructor

    internal XLRowCollection(XLSheet sheet)
    {
      this.sheet = sheet;
      rows = new List<XLRow>();
    }

    #endregion Constructor

    #region Public Properties

    /// <summary>
    /// Returns row collection enumerator.
    /// </summary>
    /// <returns>The instance of IEnumerator.</returns>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable)rows).GetEnumerator();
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
    /// Gets row count.
    /// </summary>
    public int Count
    {
      get
      {
        return rows.Count;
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

    #endregion

    #region Methods

    /// <summary>
    /// Clears collection.
    /// </summary>
    public void Clear()
    {
      rows.Clear();
      this.frozen = 0;
    }

    /// <summary>
    /// Adds one row.
    /// </summary>
    /// <returns>Added row.</returns>
    public XLRow Add()
    {
      return Insert(this.Count);
    }

    /// <summary>
    /// Adds row to the collection.
    /// </summary>
    /// <param name="row">Row to add</param>
    /// <returns>Added row.</returns>
    public XLRow Add(XLRow row)
    {
      return Insert(this.Count, row);
    }

    /// <summary>
    /// Inserts new row.
    /// </summary>
    /// <param name="index">Zero-based index of the inserting row</param>
    /// <returns>Inserted row.</returns>
    public XLRow Insert(int index)
    {
      return Insert(index, new XLRow());
    }

    /// <summary>
    /// Returns true if row contains in the collection.
    /// </summary>
    /// <param name="row">Checked row.</param>
    /// <returns>True if row contains in the collection, false otherwise.</returns>
    public bool Contains(XLRow row)
    {
      return rows.Contains(row);
    }

    /// <summary>
    /// Returns zero-based index of the row.
    /// </summary>
    /// <param name="row">Checked row.</param>
    /// <returns>Zero-based index of the row in case contains row in the collection, -1 otherwise.</returns>
    public int IndexOf(XLRow row)
    {
      return rows.IndexOf(row);
    }

    /// <summary>
    /// Removes row at the specified index.
    /// </summary>
    /// <param name="index">Zero-based index of the removing row.</param>
    /// <returns>Removed row.</returns>
    public XLRow RemoveAt(int index)
    {
      if (index < 0 || index >= Count)
      {
        rows.RemoveAt(index);
      }
      return Remove(this[index]);
    }

    /// <summary>
    /// Inserts new row at the specified index.
    /// </summary>
    /// <param name="index">Zero-based index of the inserting row.</param>
    /// <param name="row">Inserting row.</param>
    /// <returns>Inserted row.</returns>
    public XLRow Insert(int index, XLRow row)
    {
      C1XLBook book = this.Book;
      int maxRowCount = book != null ? book.MaxRows : 65536;
      if (this.Count >= maxRowCount)
      {
        throw new ArgumentException(string.Format(ExceptionMessages.MaxRowsExceeded, maxRowCount));
      }
      if (row.sheet != null && row.sheet.Rows.Contains(row))
      {
        throw new ArgumentException(row.sheet != this.sheet ? ExceptionMessages.RowBelongsToOtherSheet : ExceptionMessages.RowAlreadyInSheet);
      }
      if (book != null && !book.loadingFlag)
      {
        // Defined names
        book.NamedRanges.AfterInsertRow(sheet, index, 1);
        // Merged cells.
        foreach (XLCellRange cellRange in sheet.MergedCells)
        {
          cellRange.AdjustRows(sheet, index, 1);
        }
        // Formulas.
        book.formulaCache.InsertRows(sheet, index, 1);
        // Conditional formattings.
        sheet.ConditionalFormattings.OnRowsInserted(sheet, index, 1);
        // Shapes
        foreach (XLShape shape in sheet.Shapes)
        {
          if (shape.rowIndex >= index)
            shape.rowIndex++;
        }
        // Comments
        foreach (XLComment obj in sheet.Comments)
        {
          if (obj.rowIndex >= index)
            obj.rowIndex++;
        }
      }

      row.sheet = sheet;

      if (row.cells != null)
      {
        int count = row.cells.Count;
        while (count > 0)
        {
          if (row.cells[count - 1] == null)
          {
            count--;
            continue;
          }
          break;
        }
        while (sheet.ColumnCollection.Count < count)
          sheet.ColumnCollection.Add();
      }

      rows.Insert(index, row);

      return row;
    }

    /// <summary>
    /// Removes row.
    /// </summary>
    /// <param name="row">Removing row.</param>
    /// <returns>Removed row.</returns>
    public XLRow Remove(XLRow row)
    {
      C1XLBook book = this.Book;
      int index = this.IndexOf(row);
      if (book != null)
      {
        // Defined names.
        book.NamedRanges.AfterInsertRow(this.sheet, index + 1, -1);
      }
      for (int index1 = 0; index1 < row.CellCount; ++index1)
      {
        if (row.cells != null && row.cells[index1] != null)
        {
          FormulaCodec formula = row.cells[index1].FormulaData;
          if (formula != null && book.formulaCache.Contains(formula))
            book.formulaCache.Remove(formula);
        }
      }

      // Merged cells.
      List<XLCellRange> changedMergedCells = new List<XLCellRange>();
      foreach (XLCellRange item_0 in sheet.MergedCells)
      {
        if (item_0.SheetCount == 1 && item_0.RowFrom == index && item_0.RowTo == index)
          changedMergedCells.Add(item_0);
        else
          item_0.AdjustRows(sheet, index + 1, -1);
      }
      foreach (XLCellRange range in changedMergedCells)
        sheet.MergedCells.Remove(range);

      if (book != null)
      {
        // Formulas.
        book.formulaCache.InsertRows(sheet, index + 1, -1);
        // CF.
        sheet.ConditionalFormattings.OnRowsInserted(sheet, index + 1, -1);
        // Shapes
        foreach (XLShape shape in sheet.Shapes)
        {
          if (shape.rowIndex > index)
            shape.rowIndex--;
        }

        // Comments
        foreach (XLComment obj in sheet.Comments)
        {
          if (obj.rowIndex > index)
            obj.rowIndex--;
        }
      }
      rows.Remove(row);

      return row;
    }

    /// <summary>
    /// Gets row at the specified index.
    /// </summary>
    /// <param name="index">Zero-based index.</param>
    /// <returns>XLRow object.</returns>
    public XLRow this[int index]
    {
      get
      {
        // growing the collection inserts nothing: nothing below moves
        bool loading = Book != null && Book.loadingFlag;
        if (Book != null) Book.loadingFlag = true;
        while (this.Count <= index)
          this.Add();
        if (Book != null) Book.loadingFlag = loading;
        return rows[index];
      }
    }

    /// <summary>
    /// Gets and sets number of fixed rows (aka "freeze pane" or "split view" feature).
    /// </summary>
    public int Frozen
    {
      get
      {
        return frozen;
      }
      set
      {
        frozen = Math.Max(0, value);
      }
    }

    #endregion

    #region Internal Methods

    internal XLRowCollection CloneForSheet(XLSheet sheet)
    {
      var result = new XLRowCollection(sheet);
      result.Frozen = Frozen;
      for (var i = 0; i < Count; i++)
      {
        var clone = this[i].CloneForSheet(sheet);
        result.rows.Add(clone);
      }
      return result;
    }

    internal void ReadRows(BiffReader reader)
    {
      var num1 = reader.ReadUInt16();
      reader.ReadUInt16();
      reader.ReadUInt16();
      var num2 = reader.ReadUInt16();
      reader.ReadInt32();
      var num3 = reader.ReadUInt16();
      var num4 = reader.ReadIndex();
      var row = sheet.Rows[num1];
      if ((num2 & 32768) == 0)
      {
        row.height = num2;
        row.HeightSet = num2 != sheet.DefaultRowHeightValue;
      }
      row.outlineLevel = (ushort)(num3 & 15);
      row.Collapsed = (num3 & 16) > 0;
      row.Hidden = (num3 & 32) > 0;
      row.IsCustomHeight = (num3 & 64) > 0;
      if ((num3 & 128) != 0)
      {
        if (num4 > 0 && num4 < this.sheet.Book.styleTable.Count)
        {
          row.Style = this.sheet.Book.styleTable[(int)num4];
        }
        else
        {
          num4 = (ushort)((uint)num4 & 4095U);
          if (num4 > 0 && (int)num4 < this.sheet.Book.styleTable.Count)
            row.Style = this.sheet.Book.styleTable[(int)num4];
        }
      }
    }

    internal void WriteRows(BiffWriter writer)
    {
      for (int index = 0; index < this.Count; ++index)
        this.WriteRow(writer, index);
    }

    internal void WriteRow(BiffWriter writer, int index)
    {
      XLRow row = this.sheet.Rows[index];
      int count1 = this.sheet.Columns.Count;
      if (count1 == 0 && row.Style == null && row.Height < 0 && row.Visible)
        return;
      bool isCustomHeight = row.IsCustomHeight;
      int val1 = (int)this.sheet.DefaultRowHeightValue | 32768;
      if (isCustomHeight && (int)row.height != (int)this.sheet.DefaultRowHeightValue)
      {
        val1 = (int)row.height & 32767;
      }
      else if (this.sheet.DefaultRowHeightValue != byte.MaxValue)
      {
        val1 &= 32767;
        isCustomHeight = true;
      }
      else
        isCustomHeight = false;
      int val2 = 256;
      if (row.Hidden)
        val2 |= 32;
      if (row.Collapsed)
        val2 |= 16;
      if (isCustomHeight)
        val2 |= 64;
      if (row.style != null)
        val2 |= 128;
      if ((int)row.outlineLevel > 0)
        val2 |= (int)row.outlineLevel;
      int xfByStyle = this.sheet.Book.AddStyle(row.Style);
      if (val2 == (int)this.sheet.StoredDefaultRowHeight && (int)row.height <= 0)
        return;
      writer.BeginRecord(WorksheetFunction.Row);
      writer.WriteUInt16((ushort)index);
      writer.WriteUInt16(0);
      writer.WriteUInt16((ushort)count1);
      writer.WriteUInt16((ushort)val1);
      writer.WriteUInt32(0U);
      writer.WriteUInt16((ushort)val2);
      writer.WriteUInt16((ushort)xfByStyle);
      writer.EndRecord();
    }
    #endregion
  }
}
