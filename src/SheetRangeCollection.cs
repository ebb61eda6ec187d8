/// <summary>
/// Holds formula codecs for one sheet and finds which one covers a given cell, preferring the codec
/// whose shared range reports the smallest offset for it.
/// </summary>
internal class SheetRangeCollection : System.Collections.ObjectModel.Collection<FormulaCodec>
{
    internal C1.Excel.XLSheet sheet;

    internal SheetRangeCollection(C1.Excel.XLSheet owner)
    {
        this.sheet = owner;
    }

    public C1.Excel.XLSheet Sheet
    {
        get
        {
            return this.sheet;
        }
    }

    public C1.Excel.C1XLBook Book
    {
        get
        {
            if (this.sheet == null)
            {
                return null;
            }
            else
            {
                return this.sheet.Book;
            }
        }
    }

    /// <summary>
    /// Asks each codec's Shared.TryGetOffset about the cell and keeps the first index seen for each
    /// offset. Returns the index with the smallest offset, or -1 when none match. For example,
    /// offsets 5, 2, 2 at indexes 0, 1, 2 give 1.
    /// </summary>
    public int FindFirstMatch(int row, int column)
    {
        var matches = new System.Collections.Generic.Dictionary<int, int>();
        for (var index = 0; index < this.Count; index++)
        {
            var offset = default(int);
            if (this[index].Shared.TryGetOffset(row, column, out offset))
            {
                if (!matches.ContainsKey(offset))
                {
                    matches.Add(offset, index);
                }
            }
        }

        var smallest = int.MaxValue;
        foreach (var key in matches.Keys)
        {
            smallest = System.Math.Min(smallest, key);
        }

        if (smallest != int.MaxValue)
        {
            return matches[smallest];
        }

        return -1;
    }
}
