using System;
using System.Collections.Generic;

using C1.Excel;

/// <summary>
/// Deduplicated string table. Each key in itemIndexMapping maps to that item's position in items.
/// </summary>
internal class SharedStringTable
{
    /// <summary>
    /// Counts every Add, duplicates included. Load overwrites it with the stored total.
    /// </summary>
    internal int ReferenceCount;
    private readonly C1.Excel.C1XLBook book;
    private Dictionary<string, int> itemIndexMapping = new Dictionary<string, int>();
    private List<object> items = new List<object>();

    public SharedStringTable(C1.Excel.C1XLBook book)
    {
        this.book = book;
    }

    /// <summary>
    /// Gets the number of distinct entries contained in the table.
    /// </summary>
    public int UniqueCount
    {
        get
        {
            return items.Count;
        }
    }

    /// <summary>
    /// Gets the total number of entries added, including repeated ones.
    /// </summary>
    public int TotalCount
    {
        get
        {
            return ReferenceCount;
        }
    }

    /// <summary>
    /// Gets the <see cref="Object"/> in the specified index.
    /// </summary>
    public object this[int index]
    {
        get
        {
            return items[index];
        }
    }

    /// <summary>
    /// Clears all items in the table.
    /// </summary>
    public void Reset()
    {
        ReferenceCount = 0;
        items.Clear();
        itemIndexMapping.Clear();
    }

    /// <summary>
    /// Adds an item into the table.
    /// </summary>
    /// <param name="item">The item to be added.</param>
    public void Add(object item)
    {
        string key;
        // Rich text is keyed by its Rtf markup and anything else by ToString. A null item throws.
        RtfConverter converter = item as RtfConverter;
        if (converter != null)
        {
            key = converter.Rtf;
        }
        else
        {
            key = item.ToString();
        }

        if (!itemIndexMapping.ContainsKey(key))
        {
            // UniqueCount is read before items.Add, so it is the position the new item takes. The
            // first item gets 0.
            itemIndexMapping.Add(key, this.UniqueCount);
            items.Add(item);
        }

        ReferenceCount++;
    }

    /// <summary>
    /// Gets the index of the entry with the specified value.
    /// </summary>
    /// <param name="key">The specified value.</param>
    /// <returns>The index of the entry.</returns>
    public int FindIndex(string key)
    {
        // Throws KeyNotFoundException for a key that was never added.
        return itemIndexMapping[key];
    }

    /// <summary>
    /// Loads <see cref="SharedStringTable"/> from the specified BIFF8 stream.
    /// </summary>
    /// <param name="stm">The specified BIFF8 stream.</param>
    internal void Load(BiffReader stm)
    {
        // Clearing first makes loaded indices start at 0.
        this.Reset();

        ReferenceCount = stm.ReadInt32();
        int count = stm.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string key = stm.ReadStringWithBook(book);
            // A repeated key in the stream remaps to the later position, yet both entries stay in
            // items.
            itemIndexMapping[key] = this.UniqueCount;
            items.Add(key);
        }
    }

    /// <summary>
    /// Saves <see cref="SharedStringTable"/> to the BIFF8 stream.
    /// </summary>
    /// <param name="stm">The specified BIFF8 stream.</param>
    internal void Save(BiffWriter stm)
    {
        stm.BeginRecord(WorksheetFunction.Sst);

        // Write total entry count
        stm.WriteInt32(ReferenceCount);

        // Write distinct entry count
        stm.WriteInt32(this.UniqueCount);

        // Items are written in index order, so indices from FindIndex still hold after a reload.
        for (int i = 0; i < this.UniqueCount; i++)
        {
            stm.WriteValue(book, this[i]);
        }

        stm.EndRecord();
    }
}

internal class StyleCollection : System.Collections.ObjectModel.Collection<XLStyle>
{
    private Dictionary<string, int> keyIndexMapping;

    internal StyleCollection()
    {
        keyIndexMapping = new Dictionary<string, int>();
    }

    /// <summary>
    /// Gets the index of the style with the specified key, or -1 if not found.
    /// </summary>
    public int IndexOfKey(string key)
    {
        if (keyIndexMapping.ContainsKey(key))
        {
            return keyIndexMapping[key];
        }

        return -1;
    }

    protected override void InsertItem(int index, XLStyle item)
    {
        string key = item.CacheKey;
        base.InsertItem(index, item);
        // The first style with a given CacheKey keeps the mapping. Later styles with the same key
        // are not mapped.
        if (!keyIndexMapping.ContainsKey(key))
        {
            keyIndexMapping.Add(key, index);
        }
    }

    protected override void SetItem(int index, XLStyle item)
    {
        // The old item's key is dropped before the new key is mapped to this slot.
        string key = Items[index].CacheKey;
        if (keyIndexMapping.ContainsKey(key))
        {
            keyIndexMapping.Remove(key);
        }

        base.SetItem(index, item);
        keyIndexMapping.Add(item.CacheKey, index);
    }

    protected override void RemoveItem(int index)
    {
        string key = Items[index].CacheKey;
        base.RemoveItem(index);
        if (keyIndexMapping.ContainsKey(key))
        {
            keyIndexMapping.Remove(key);
        }
    }

    protected override void ClearItems()
    {
        base.ClearItems();
        // The key map must be emptied along with the items, or IndexOfKey would return stale
        // positions.
        keyIndexMapping.Clear();
    }
}
